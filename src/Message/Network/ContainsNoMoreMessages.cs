/*
 * Has no fields, so on the wire it is only its id followed by length 2.
 */
namespace Advanced.Message.Network
{
    public class ContainsNoMoreMessages : NetworkMessageItem
    {
        public ContainsNoMoreMessages() : base(networkMessageId.RmcNO_MORE_MESSAGES)
        {
        }
    }
}
