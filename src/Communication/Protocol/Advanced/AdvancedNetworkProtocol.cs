using System.Linq;
using Advanced.Message.Network;

namespace Advanced.Communication.Protocol.Advanced
{
    // A network frame: the 8 header bytes of NetworkFrame, its messages, then a 16-bit sum of all bytes before it,
    // high byte first.
    public class AdvancedNetworkProtocol : AdvancedProtocol
    {
        protected override byte[] GetBody(object message)
        {
            NetworkFrame frame = (NetworkFrame) message;
            byte[] messages = frame.Items.SelectMany(networkMessages => networkMessages.Items)
                .SelectMany(networkMessage => ((NetworkMessageItem) networkMessage.Item).ToArray()).ToArray();
            return new[]
            {
                (byte) frame.FrameType, frame.DestinationAddress, frame.ThisStation, frame.SequenceNumber, frame.SectorId,
                frame.NodeId, frame.TransmitSequenceNumber, (byte) messages.Length
            }.Concat(messages).ToArray();
        }

        protected override byte[] GetChecksum(byte[] body)
        {
            int sum = body.Sum(value => value);
            return new[] { (byte) (sum >> 8), (byte) sum };
        }
    }
}
