namespace ZendeRix.cs
{
    /// <summary>Body of a direct statement post to the cloud sync endpoint.</summary>
    public class SyncData
    {
        public string idsyc { get; set; } = "";
        public string sql { get; set; } = "";
        public string pelbevan_system_id { get; set; } = "";
    }
}
