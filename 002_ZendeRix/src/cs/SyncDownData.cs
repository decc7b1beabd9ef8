namespace ZendeRix.cs
{
    /// <summary>A statement the cloud sends down to run here.</summary>
    public class SyncDownData
    {
        public string id { get; set; } = "";
        public string query { get; set; } = "";
    }
}
