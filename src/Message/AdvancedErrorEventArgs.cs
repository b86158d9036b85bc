/*
 * What a simulation failure carries: a reason and a user level, which Program prints.
 */
using System;

namespace Advanced.Message
{
    public class AdvancedErrorEventArgs : EventArgs
    {
        public AdvancedErrorReason Reason { get; set; }
        public int UserLevel { get; set; }
    }
}
