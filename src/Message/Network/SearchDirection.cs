/*
 * Direction of an index search, stored as one byte: forward is 0 and backward is 1.
 */
namespace Advanced.Message.Network
{
    public enum SearchDirection : byte
    {
        aptFORWARD,
        aptBACKWARD
    }
}
