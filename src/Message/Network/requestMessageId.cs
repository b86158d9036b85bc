/*
 * Byte identifiers of the three request kinds, numbered 1 to 3.
 */
namespace Advanced.Message.Network
{
    public enum requestMessageId : byte
    {
        RmcREQUEST_ZONE_TEXT = 0x01,
        RmcREQUEST_SEARCH_FOR_INDEX = 0x02,
        RmcREQUEST_POINT_CV_BY_INDEX = 0x03
    }
}
