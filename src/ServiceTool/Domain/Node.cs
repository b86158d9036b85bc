using Advanced.Message;

namespace ServiceTool.Domain
{
    public class Node
    {
        public enum MessageStatus
        {
            OK,
            UserLevelError
        }

        public bool IsProcessingCapability { get; set; }
        public bool CanSimulate { get; private set; }
        public int UserLevel { get; private set; }
        public int NetworkId { get; private set; }
        public byte NodeId { get; private set; }

        // The panel answers PanelCapability and StartSimulation with [status][user level][value]; status 0 is OK,
        // any other refuses at that user level. The value of a capability: bit 0 set, the panel can simulate; of
        // a started simulation: the panel's node number.
        public MessageStatus ProcessMessage(AdvancedMessage message)
        {
            UserLevel = message.Data[1];
            if (message.Data[0] != 0)
            {
                return MessageStatus.UserLevelError;
            }

            if (IsProcessingCapability)
            {
                CanSimulate = (message.Data[2] & 0x01) != 0;
            }
            else
            {
                NetworkId = message.Data[2];
                NodeId = message.Data[2];
            }

            return MessageStatus.OK;
        }
    }
}
