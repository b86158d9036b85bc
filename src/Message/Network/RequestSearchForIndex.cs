/*
 * Holds the fields of a search-for-index request, which passes its stream and 1 to the base
 * constructor. Four separate condition bytes are read back as one 32-bit number.
 */
using System.IO;

namespace Advanced.Message.Network
{
    public class RequestSearchForIndex : NetworkMessageItem
    {
        public ushort Zone { get; set; }
        public ushort StartIndex { get; set; }
        public byte ConditionByte1 { get; set; }
        public byte ConditionByte2 { get; set; }
        public byte ConditionByte3 { get; set; }
        public byte ConditionByte4 { get; set; }
        public SearchDirection SearchDirection { get; set; }
        public byte RequestSupplemental { get; set; }

        public uint Condition
        {
            // ConditionByte1 is the low byte. For example, bytes 0x01, 0x02, 0x03, 0x04 give
            // 0x04030201, and the cast to uint keeps all 32 bits.
            get { return (uint) (ConditionByte1 | ConditionByte2 << 8 | ConditionByte3 << 16 | ConditionByte4 << 24); }
        }

        public RequestSearchForIndex(MemoryStream request) : base(request, 1)
        {
        }
    }
}
