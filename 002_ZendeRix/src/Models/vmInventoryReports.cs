/*
 * Holds one purchase line of the purchase-by-item report as plain settable properties, with
 * strings defaulting to empty rather than null, and can duplicate itself through ShallowCopy.
 */
namespace ZendeRix.Models
{
    /// <summary>One purchase line of the purchase-by-item report, filled by PelbeVanInventoryHelper.LoadInventoryItem.</summary>
    public class vmInventoryReports
    {
        public int Slno { get; set; }
        public string ID { get; set; } = "";
        public string UID { get; set; } = "";
        public DateTime Date { get; set; }
        public double Bprice { get; set; }
        public double SellingPrice { get; set; }
        public string Supplier { get; set; } = "";
        public double Qty { get; set; }
        public double Totalpricewp { get; set; }
        public double Totalpricesp { get; set; }
        public string Billno { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Code { get; set; } = "";
        public string PartNumber { get; set; } = "";
        public double Mrp { get; set; }
        public string Description { get; set; } = "";
        public double SellingPriceWTax { get; set; }
        public double BuyingPriceWTAX { get; set; }

        /// <summary>
        /// Every member is a number, a DateTime or an immutable string, so changing a property of
        /// the copy never changes the original.
        /// </summary>
        public vmInventoryReports ShallowCopy() => (vmInventoryReports)MemberwiseClone();
    }
}
