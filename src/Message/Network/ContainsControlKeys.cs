/*
 * Sends key bits to a node, for example 0x01, which ControlKey.GetKey gives for Control1. The
 * message is six bytes, HomeZone taking two.
 */
namespace Advanced.Message.Network
{
    public class ContainsControlKeys : NetworkMessageItem
    {
        public byte TargetNode { get; set; }
        public byte Keys { get; set; }
        public ushort HomeZone { get; set; }

        public ContainsControlKeys() : base(networkMessageId.RmcCONTROL_KEYS)
        {
        }
    }
}
