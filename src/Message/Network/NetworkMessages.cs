/*
 * Carries a batch of network messages; Items stays null until assigned.
 */
namespace Advanced.Message.Network
{
    public class NetworkMessages
    {
        public NetworkMessage[] Items { get; set; }
    }
}
