/*
 * Builds a panel capability query. PrepareToSend overwrites the message's command with 0x01 and
 * its data with a two-byte payload, node first and then sector.
 */
namespace Advanced.Message.PC
{
    public class PanelCapability
    {
        public const byte Command = 0x01;

        private readonly byte nodeId;
        private readonly byte sectorId;

        // Node and sector 0, 0: the connected panel itself.
        public PanelCapability(byte nodeId, byte sectorId)
        {
            this.nodeId = nodeId;
            this.sectorId = sectorId;
        }

        public void PrepareToSend(ref AdvancedPcMessage message)
        {
            message.Command = Command;
            message.Data = new byte[] { nodeId, sectorId };
        }
    }
}
