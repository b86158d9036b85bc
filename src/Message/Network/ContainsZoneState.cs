/*
 * A zone's state message: Zone in two bytes, State in four bytes high byte first, Options in one
 * and MagicNumber in two, eleven bytes in all. State 0x00010001 goes out as 00 01 00 01.
 */
using System;

namespace Advanced.Message.Network
{
    public class ContainsZoneState : NetworkMessageItem
    {
        [Flags]
        public enum ZoneOptions : byte
        {
            ostORMASK = 0x01,
            ostZUFLAG = 0x02
        }

        public ushort Zone { get; set; }
        public uint State { get; set; }
        public byte Options { get; set; }
        public ushort MagicNumber { get; set; }

        public ContainsZoneState() : base(networkMessageId.RmcZONE_STATE)
        {
        }
    }
}
