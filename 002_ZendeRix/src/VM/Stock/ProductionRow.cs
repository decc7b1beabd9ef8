using System;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// One `preproduction` row as the production report reads it (one produced item of a
    /// production, with its batch, variant, ingredients and quality-check state).
    /// </summary>
    public class ProductionRow
    {
        public int? id { get; set; }
        public string production_id { get; set; } = string.Empty;
        public DateTime? production_date { get; set; }
        public string ItemNamePre { get; set; } = string.Empty;
        public string ItemIDPre { get; set; } = string.Empty;
        public string QuantityPre { get; set; } = string.Empty;
        public string status { get; set; } = string.Empty;
        public string total_bp { get; set; } = string.Empty;
        public string additional_cost { get; set; } = string.Empty;
        public string BatchNo { get; set; } = string.Empty;
        public string mfg { get; set; } = string.Empty;
        public string exp { get; set; } = string.Empty;
        public string VName { get; set; } = string.Empty;
        public string VCode { get; set; } = string.Empty;
        public int? VIdx { get; set; }
        /// <summary>The ingredients (moredetails prePrd) as JSON.</summary>
        public string prePrdJson { get; set; } = "[]";
        public bool StockPosted { get; set; } = true;
        public bool PendingPostProduction { get; set; }
        public string QualityCheckStatus { get; set; } = string.Empty;
        public string TinyPacksJson { get; set; } = "[]";
    }
}
