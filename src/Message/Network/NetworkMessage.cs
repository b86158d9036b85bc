namespace Advanced.Message.Network
{
    public class NetworkMessage
    {
        public object Item { get; set; }

        public int MyLength
        {
            get { return ((NetworkMessageItem) Item).ToArray().Length; }
        }
    }
}
