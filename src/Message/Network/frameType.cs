/*
 * Frame type codes for a NetworkFrame's first byte; DtNoE is 0x01.
 */
namespace Advanced.Message.Network
{
    public enum frameType : byte
    {
        DtNoE = 0x01
    }
}
