/*
 * Parses a received PC frame from the stream the communication service raises. It copies the data
 * by its length byte and does not keep the checksum.
 */
using System;
using System.IO;

namespace Advanced.Message
{
    // One received PC-protocol frame: [command][data length][data...][checksum].
    public class AdvancedMessage
    {
        public byte Command { get; private set; }
        public byte[] Data { get; private set; }

        public AdvancedMessage(MemoryStream frame)
        {
            byte[] bytes = frame.ToArray();
            Command = bytes[0];
            // Frame 10 02 AA BB CC gives Command 0x10 and Data AA BB; a length byte beyond the
            // frame's end makes Array.Copy throw.
            Data = new byte[bytes[1]];
            Array.Copy(bytes, 2, Data, 0, Data.Length);
        }
    }
}
