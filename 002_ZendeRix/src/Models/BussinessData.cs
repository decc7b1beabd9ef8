/*
 * A flat row type with no behaviour except copying: every column is a settable property, with text
 * columns starting as empty strings and number columns at zero, so a column a row leaves unset
 * reads as "" or 0 rather than null.
 */
namespace ZendeRix.Models
{
    /// <summary>
    /// One row of the MIS status grid: a sale, purchase line, receipt, payment or expense of the
    /// period, as PelbeVanFinanceHelper2.LoadStatus fills it (each kind uses its own columns).
    /// </summary>
    public class BussinessData
    {
        /// <summary>
        /// The serial number is kept as text, separate from the integer Id below.
        /// </summary>
        public string Slno { get; set; } = "";
        public int Id { get; set; }
        public string InvoiceNo { get; set; } = "";
        public string InvoiceDate { get; set; } = "";
        public string Date { get; set; } = "";
        public string Time { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Supplier { get; set; } = "";
        public string Uid { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string BillNo { get; set; } = "";
        public string Method { get; set; } = "";
        public string Mode { get; set; } = "";
        public string AC { get; set; } = "";
        public string VoucherNO { get; set; } = "";
        public string ExpenceID { get; set; } = "";
        public string PayeeName { get; set; } = "";
        public string PaymentAccount { get; set; } = "";
        public string PaymentMethod { get; set; } = "";
        public string PaymentTo { get; set; } = "";
        public string ReceiptAccount { get; set; } = "";
        public string ReceiptFrom { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Narration { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Amounts and quantities from here down are doubles, so sums over many rows can carry
        /// small binary rounding differences.
        /// </summary>
        public double WP { get; set; }
        public double SubTotal { get; set; }
        public double Taxamd { get; set; }
        public double Tax { get; set; }
        public double Discount { get; set; }
        public double Total { get; set; }
        public double FreightCharge { get; set; }
        public double TotalWithFreight { get; set; }
        public double AdvanceAmount { get; set; }
        public double TenderCash { get; set; }
        public double Amount { get; set; }
        public double Qty { get; set; }
        public double Mrp { get; set; }
        public double WholesalePrice { get; set; }
        public double SellingPrice { get; set; }
        public double TotalPriceWP { get; set; }
        public double TotalPriceSP { get; set; }

        /// <summary>
        /// Every property is a string, int or double, so the memberwise copy shares nothing
        /// mutable, and setting a property on the copy leaves the original row unchanged.
        /// </summary>
        public BussinessData ShallowCopy() => (BussinessData)MemberwiseClone();
    }
}
