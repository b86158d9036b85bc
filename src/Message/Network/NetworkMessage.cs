/*
 * Wraps one message item; Length is the byte count its ToArray gives.
 */
namespace Advanced.Message.Network
{
    public class NetworkMessage
    {
        public object Item { get; set; }

        public int Length
        {
            get { return ((NetworkMessageItem) Item).ToArray().Length; }
        }
    }
}
