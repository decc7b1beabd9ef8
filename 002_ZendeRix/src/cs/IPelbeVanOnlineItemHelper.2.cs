/*
 * Declares a contract that maps a UID string to a Base64 string.
 */
namespace ZendeRix.cs
{
    public interface IPelbeVanOnlineItemHelper
    {
        string GetBase64ForUID(string uid);
    }
}
