namespace ZendeRix.cs
{
    /// <summary>The cloud's answer to a sent outbox statement ("ban": run sqlid locally).</summary>
    public class SyncResult
    {
        public string message { get; set; } = "";
        public string sqlid { get; set; } = "";
    }
}
