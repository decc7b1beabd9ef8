namespace ZendeRix.Models
{
    /// <summary>One purchase (or purchase return) bill in the purchase report, with its totals.</summary>
    public class InventoryReportModel : IDisposable
    {
        public int SlNo { get; set; }
        public string InvId { get; set; } = "";
        public string InvNo { get; set; } = "";
        public string BillNo { get; set; } = "";
        public DateTime Date { get; set; }
        public string Supplier { get; set; } = "";
        public string SupplierId { get; set; } = "";
        public string ShopName { get; set; } = "";
        /// <summary>The supplier's GST number.</summary>
        public string GST { get; set; } = "";
        public string Tax { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Payment { get; set; } = "";
        public string PaymentMethod { get; set; } = "";
        public double Additional { get; set; }
        public double AddOn { get; set; }
        /// <summary>Item discounts (Disc) and the bill discount (Discount); TDiscount is both together.</summary>
        public double Disc { get; set; }
        public double Discount { get; set; }
        public double TDiscount { get; set; }
        public double Freight { get; set; }
        public double Roundoff { get; set; }
        public double TaxAmt { get; set; }
        public double CessAmt { get; set; }
        public double Cubic { get; set; }
        public double Total { get; set; }
        public double GTotal { get; set; }
        public double TotalAmount { get; set; }
        public double PaidAmt { get; set; }
        public int TotalCount { get; set; }
        public double TotalQty { get; set; }

        /// <summary>
        /// Every property is a value type or a string, so the copy shares nothing that can be
        /// changed in place.
        /// </summary>
        public InventoryReportModel ShallowCopy() => (InventoryReportModel)MemberwiseClone();

        /// <summary>
        /// Dispose releases nothing. It puts every property back to its initial value (empty
        /// strings, zeros, default date), so a disposed row reads as blank.
        /// </summary>
        public void Dispose()
        {
            SlNo = 0; InvId = ""; InvNo = ""; BillNo = ""; Date = default; Supplier = ""; SupplierId = ""; ShopName = "";
            GST = ""; Tax = ""; Reference = ""; Payment = ""; PaymentMethod = "";
            Additional = 0; AddOn = 0; Disc = 0; Discount = 0; TDiscount = 0; Freight = 0; Roundoff = 0; TaxAmt = 0; CessAmt = 0;
            Cubic = 0; Total = 0; GTotal = 0; TotalAmount = 0; PaidAmt = 0; TotalCount = 0; TotalQty = 0;
        }
    }
}
