/*
 * Holds one row of the business status report, with columns for every part of it: invoices, item
 * lines, expenses, receipts and payments all share this one type. Each part sets only its own
 * columns, so the others keep their defaults: "" for text, 0 for numbers, and null for the
 * nullable dates, Time and Ids.
 */
namespace ZendeRix.cs
{
    /// <summary>A row of the business status report (sales, purchases, expenses, receipts and payments of the period) as PelbeVanFinanceHelper2 reads it; each part fills the columns it has.</summary>
    public class BussinessStatusDataFlow
    {
        public double Slno { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime? InvoiceDate { get; set; }
        public string Customer { get; set; } = "";
        public double WP { get; set; }
        public double SubTotal { get; set; }
        public double TaxAmd { get; set; }
        public double Discount { get; set; }
        /// <summary>
        /// Total and FreightCharge are text, while SubTotal, TaxAmd, Discount and TotalWithFreight
        /// are numbers. Adding them together needs a parse, and an empty string has to be treated
        /// as zero.
        /// </summary>
        public string Total { get; set; } = "";
        public string FreightCharge { get; set; } = "";
        public double TotalWithFreight { get; set; }
        public string? Time { get; set; }
        public string Method { get; set; } = "";
        public string AdvanceAmount { get; set; } = "";
        public string TenderCash { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Uid { get; set; } = "";
        /// <summary>
        /// InvoiceDate and Date are separate columns that a row may fill either of, so sorting or
        /// grouping by date must read whichever one is set.
        /// </summary>
        public DateTime? Date { get; set; }
        public string ItemName { get; set; } = "";
        public double WholesalePrice { get; set; }
        public double SellingPrice { get; set; }
        public double MRP { get; set; }
        public string Supplier { get; set; } = "";
        public double Qty { get; set; }
        public double Tax { get; set; }
        public double TotalPriceWP { get; set; }
        public double TotalPriceSP { get; set; }
        public string BillNo { get; set; } = "";
        public int? Ids { get; set; }
        public string ExpenceID { get; set; } = "";
        public string PayeeName { get; set; } = "";
        public string Description { get; set; } = "";
        public string Reference { get; set; } = "";
        public string PaymentAccount { get; set; } = "";
        /// <summary>
        /// Amount and Totals default to 0, so a row that never sets them looks the same as a real
        /// zero amount when rows are counted or averaged.
        /// </summary>
        public double Amount { get; set; }
        public double Totals { get; set; }
        public string AC { get; set; } = "";
        public string VoucherNo { get; set; } = "";
        public string Narration { get; set; } = "";
        public string PaymentMethod { get; set; } = "";
        public string PaymentTo { get; set; } = "";
        public string ReceiptFrom { get; set; } = "";
        public string ReceiptAccount { get; set; } = "";
    }
}
