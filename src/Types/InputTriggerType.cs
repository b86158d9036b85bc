/*
 * Combinable flag bits for what triggers an input: percentage exceeded is 0x01 and threshold
 * exceeded is 0x02.
 */
using System;

namespace Advanced.Types
{
    [Flags]
    public enum InputTriggerType : byte
    {
        ttPercentageExceeded = 0x01,
        ttThresholdExceeded = 0x02
    }
}
