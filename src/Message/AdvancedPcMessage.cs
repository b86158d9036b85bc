namespace Advanced.Message
{
    // One PC-protocol frame to send: [command][data length][data...], its checksum added by the protocol.
    public class AdvancedPcMessage
    {
        public byte Command { get; set; }
        public byte[] Data { get; set; }

        public AdvancedPcMessage()
        {
            Data = new byte[0];
        }
    }
}
