namespace ZendeRix.cs
{
    /// <summary>A row of the `syc` outbox: the statement waiting to be sent to the cloud.</summary>
    public class Syc
    {
        public int Idsyc { get; set; }
        public string? Sycsql { get; set; }
    }
}
