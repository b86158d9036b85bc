namespace Advanced.Message.Network
{
    // A new point alarm carries the same fields as a point's current value.
    public class ContainsNewPointAlarm : ContainsPointCv
    {
        public ContainsNewPointAlarm() : base(networkMessageId.RmcNEW_POINT_ALARM)
        {
        }
    }
}
