namespace Advanced.Domain
{
    public static class ControlKey
    {
        // The bit in a node's key mask that an input of this visible state presses on its node's panel.
        public static byte GetKey(Point.VisibleState visibleState)
        {
            switch (visibleState)
            {
                case Point.VisibleState.Control1:
                    return 0x01;
                case Point.VisibleState.Disable:
                    return 0x02;
                case Point.VisibleState.Percentage:
                    return 0x04;
                case Point.VisibleState.Entry:
                    return 0x08;
                default:
                    return 0;
            }
        }
    }
}
