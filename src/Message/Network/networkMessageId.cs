/*
 * Byte identifiers of network message types, spanning 0xd0 to 0xe5 with gaps at 0xd7–0xdd and
 * 0xe3–0xe4.
 */
namespace Advanced.Message.Network
{
    public enum networkMessageId : byte
    {
        RmcZONE_STATE = 0xd0,
        RmcEVENT_STATE = 0xd1,
        RmcZONE_TEXT = 0xd2,
        RmcANSWER_TO_SEARCH_INDEX = 0xd3,
        RmcPOINT_CV = 0xd4,
        RmcNEW_POINT_ALARM = 0xd5,
        RmcCONTROL_KEYS = 0xd6,
        RmcNO_EVENT_REQD = 0xde,
        RmcNODE_STATUS_CHANGED = 0xdf,
        RmcSPCL_VOICE_MSG = 0xe0,
        RmcNO_MORE_MESSAGES = 0xe1,
        RmcCOMMS_STATE = 0xe2,
        RmcREQUEST = 0xe5
    }
}
