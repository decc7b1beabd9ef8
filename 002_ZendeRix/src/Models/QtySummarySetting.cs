namespace ZendeRix.Models
{
    /// <summary>
    /// How the stock quantity summary is rebuilt (PelbevanPref.QtySummarySettings): whether it is
    /// kept per batch and per variation, and how many items each rebuild step takes.
    /// </summary>
    public class QtySummarySetting
    {
        public bool UseBatch { get; set; }
        public bool UseVariation { get; set; }

        /// <summary>Items loaded per step of the rebuild.</summary>
        public int RebuildBatchSize { get; set; } = 1000;
    }
}
