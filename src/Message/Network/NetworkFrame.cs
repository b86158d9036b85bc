namespace Advanced.Message.Network
{
    // [FrameType][DestinationAddress][ThisStation][SequenceNumber][SectorId][NodeId][TransmitSequenceNumber]
    // [length of the messages], the messages, then a 16-bit sum of all bytes before it, high byte first.
    public class NetworkFrame
    {
        public frameType FrameType { get; set; }
        public byte DestinationAddress { get; set; }
        public byte ThisStation { get; set; }
        public byte SequenceNumber { get; set; }
        public byte SectorId { get; set; }
        public byte NodeId { get; set; }
        public byte TransmitSequenceNumber { get; set; }
        public NetworkMessages[] Items { get; set; }
    }
}
