/*
 * Byte-sized sequence number whose ++ wraps instead of overflowing.
 */
namespace Advanced.Types
{
    public struct SequenceNumber
    {
        public byte Value { get; private set; }

        public SequenceNumber(byte value)
        {
            Value = value;
        }

        public static SequenceNumber operator ++(SequenceNumber sequenceNumber)
        {
            // unchecked keeps the wrap even under checked arithmetic: 255 + 1 = 256, which casts
            // to 0.
            return new SequenceNumber(unchecked((byte) (sequenceNumber.Value + 1)));
        }
    }
}
