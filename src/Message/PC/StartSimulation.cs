/*
 * Fills a message with command 0x02 and an empty but non-null data array.
 */
namespace Advanced.Message.PC
{
    public class StartSimulation
    {
        public const byte Command = 0x02;

        public void PrepareToSend(ref AdvancedPcMessage message)
        {
            message.Command = Command;
            message.Data = new byte[0];
        }
    }
}
