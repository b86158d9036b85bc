/*
 * A point's event state, sent with its own id. The received form skips the id and length, then
 * reads Node, Loop, Address, SubAddress and State, one byte each.
 */
using System.IO;

namespace Advanced.Message.Network
{
    public class ContainsEventState : NetworkMessageItem
    {
        public byte Node { get; set; }
        public byte Loop { get; set; }
        public byte Address { get; set; }
        public byte SubAddress { get; set; }
        public byte State { get; set; }

        public ContainsEventState() : base(networkMessageId.RmcEVENT_STATE)
        {
        }

        protected ContainsEventState(MemoryStream message) : base(message, 2)
        {
        }
    }
}
