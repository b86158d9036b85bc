namespace Advanced.Data
{
    public static class Data
    {
        // A measurement code carries its base measurement in the low nibble and a variant in the high nibble.
        public static byte GetBaseMeasurement(byte measurement)
        {
            return (byte) (measurement & 0x0F);
        }
    }
}
