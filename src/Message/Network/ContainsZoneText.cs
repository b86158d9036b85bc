/*
 * Zone in two bytes, then the name as a length byte and ASCII; "Lobby" gives a 10-byte message.
 */
namespace Advanced.Message.Network
{
    public class ContainsZoneText : NetworkMessageItem
    {
        public ushort Zone { get; set; }
        public string Text { get; set; }

        public ContainsZoneText() : base(networkMessageId.RmcZONE_TEXT)
        {
        }
    }
}
