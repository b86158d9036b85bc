using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Advanced.Communication.Protocol.Advanced
{
    // On the wire, in both protocols, a frame is STX, each frame byte as two upper-case ASCII hex digits, ETX. A
    // protocol turns a message object into the frame's bytes and checks a received frame's checksum.
    public abstract class AdvancedProtocol
    {
        private const byte STX = 0x02;
        private const byte ETX = 0x03;

        protected abstract byte[] GetBody(object message);

        protected abstract byte[] GetChecksum(byte[] body);

        public byte[] GetFrame(object message)
        {
            return AddChecksum(GetBody(message));
        }

        public byte[] AddChecksum(byte[] body)
        {
            return body.Concat(GetChecksum(body)).ToArray();
        }

        public bool IsValid(byte[] frame)
        {
            int bodyLength = frame.Length - GetChecksum(frame).Length;
            return bodyLength > 0 && AddChecksum(frame.Take(bodyLength).ToArray()).SequenceEqual(frame);
        }

        public static void Write(Stream stream, byte[] frame)
        {
            byte[] wire = Encoding.ASCII.GetBytes((char) STX + Convert.ToHexString(frame) + (char) ETX);
            stream.Write(wire, 0, wire.Length);
        }

        // The next frame's bytes, from the hex digits between STX and ETX; a frame whose digits are not hex is
        // dropped. Null at the end of the stream.
        public static byte[] Read(Stream stream)
        {
            StringBuilder digits = null;
            int next;
            while ((next = stream.ReadByte()) >= 0)
            {
                if (next == STX)
                {
                    digits = new StringBuilder();
                }
                else if (next == ETX && digits != null)
                {
                    try
                    {
                        return Convert.FromHexString(digits.ToString());
                    }
                    catch (FormatException)
                    {
                        digits = null;
                    }
                }
                else if (digits != null)
                {
                    digits.Append((char) next);
                }
            }

            return null;
        }
    }
}
