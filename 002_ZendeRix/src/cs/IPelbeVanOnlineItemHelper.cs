namespace ZendeRix.cs
{
    public interface IPelbeVanOnlineItemHelper
    {
        /// <summary>
        /// The uid is turned into Base64 text, returned as a string rather than bytes.
        /// </summary>
        string GetBase64ForUID(string uid);
    }
}
