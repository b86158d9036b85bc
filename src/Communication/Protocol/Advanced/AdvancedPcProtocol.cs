using System.Linq;
using Advanced.Message;

namespace Advanced.Communication.Protocol.Advanced
{
    // A PC frame: [command][data length][data...][checksum: the low byte of the sum of all bytes before it].
    public class AdvancedPcProtocol : AdvancedProtocol
    {
        protected override byte[] GetBody(object message)
        {
            AdvancedPcMessage pcMessage = (AdvancedPcMessage) message;
            return new[] { pcMessage.Command, (byte) pcMessage.Data.Length }.Concat(pcMessage.Data).ToArray();
        }

        protected override byte[] GetChecksum(byte[] body)
        {
            return new[] { (byte) body.Sum(value => value) };
        }
    }
}
