/*
 * Flag bits of a search-index status byte; only the top bit, 0x80, is named.
 */
using System;

namespace Advanced.Message.Network
{
    [Flags]
    public enum SearchIndexStatus : byte
    {
        ssBIT_DUFF_CALL_POINT = 0x80
    }
}
