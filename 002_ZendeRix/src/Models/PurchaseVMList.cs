using System;

namespace ZendeRix.Models
{
    /// <summary>
    /// One purchase return document in the purchase return list: its number, date, supplier,
    /// line count and quantity, and the amounts of its total.
    /// </summary>
    public class PurchaseVMList
    {
        public int InvId { get; set; }
        public string InvNo { get; set; } = "";
        public DateTime Date { get; set; }
        public string BillNo { get; set; } = "";
        public string Supplier { get; set; } = "";
        public int ItemsCount { get; set; }
        public double ItemsQty { get; set; }
        /// <summary>The document total before the add-ons, freight and round-off.</summary>
        public double Total { get; set; }
        /// <summary>The grand total of the document.</summary>
        public double Totalamount { get; set; }
        public double Tax { get; set; }
        public double CessAmt { get; set; }
        public double AddOn { get; set; }
        public double Additional { get; set; }
        public double Freight { get; set; }
        public double Roundoff { get; set; }
        /// <summary>The document discount.</summary>
        public double Discount { get; set; }
        /// <summary>The line discounts.</summary>
        public double Disc { get; set; }
        public string Narration { get; set; } = "";

        public PurchaseVMList ShallowCopy() => (PurchaseVMList)MemberwiseClone();
    }
}
