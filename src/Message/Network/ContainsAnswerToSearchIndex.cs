/*
 * Answers a search-index request. Laid out by NetworkMessageItem as id, length, Zone and
 * StartIndex as two bytes each, four condition bytes, SearchDirection as one byte, PointIndex as
 * two bytes and Status. The message is always 14 bytes.
 */
namespace Advanced.Message.Network
{
    public class ContainsAnswerToSearchIndex : NetworkMessageItem
    {
        public ushort Zone { get; set; }
        public ushort StartIndex { get; set; }
        public byte ConditionByte1 { get; set; }
        public byte ConditionByte2 { get; set; }
        public byte ConditionByte3 { get; set; }
        public byte ConditionByte4 { get; set; }
        public SearchDirection SearchDirection { get; set; }
        public ushort PointIndex { get; set; }
        public byte Status { get; set; }

        public ContainsAnswerToSearchIndex() : base(networkMessageId.RmcANSWER_TO_SEARCH_INDEX)
        {
        }
    }
}
