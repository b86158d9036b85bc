namespace Advanced.Domain
{
    // The loop protocols that the hidden-input rule tells apart: on ReportsOutputFeedback an output device also
    // reports its own output's feedback as an input.
    public enum LoopProtocol : byte
    {
        Standard,
        ReportsOutputFeedback
    }
}
