/*
 * The failure reasons; Program prints them by name.
 */
namespace Advanced.Message
{
    public enum AdvancedErrorReason
    {
        TPSInvalid,
        UserLevelError
    }
}
