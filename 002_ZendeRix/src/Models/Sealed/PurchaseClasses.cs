using System;

namespace ZendeRix.Models.Sealed;

/// <summary>
/// Rows of the purchase report queries over `inventory` (one row per purchase document, with
/// its payment joined from `acctransaction`).
/// </summary>
public static class PurchaseClasses
{
    /// <summary>One purchase document of the purchase invoice report.</summary>
    public sealed class InvoiceReportRow
    {
        /// <summary>
        /// InvId and the double amounts are not nullable, so an unset value reads 0 and cannot be
        /// told apart from a real zero.
        /// </summary>
        public int InvId { get; init; }
        public string InvNo { get; init; } = "";
        public DateTime Date { get; init; }
        public string BillNo { get; init; } = "";
        public string Reference { get; init; } = "";
        public string Supplier { get; init; } = "";
        public string SupplierId { get; init; } = "";
        public string ShopName { get; init; } = "";
        public double Total { get; init; }
        public double TotalAmount { get; init; }
        public double GTotal { get; init; }
        /// <summary>
        /// Tax, AddOn, Freight, Roundoff and Discount are kept as text, unlike the numeric TaxAmt
        /// and Disc. Parse them before summing.
        /// </summary>
        public string Tax { get; init; } = "";
        public double TaxAmt { get; init; }
        public double CessAmt { get; init; }
        public double Additional { get; init; }
        public string AddOn { get; init; } = "";
        public string Freight { get; init; } = "";
        public string Roundoff { get; init; } = "";
        public string Discount { get; init; } = "";
        public double Disc { get; init; }
        /// <summary>The document discount and the line discounts together.</summary>
        public double TDiscount { get; init; }
        public string Payment { get; init; } = "";
        public string PaymentMethod { get; init; } = "";
        public double PaidAmt { get; init; }
    }

    /// <summary>One purchase return document of the purchase return list.</summary>
    public sealed class PurchaseReturnRow
    {
        public double SerialNumber { get; init; }
        /// <summary>
        /// Unlike InvoiceReportRow, the ID, counts and most amounts here are nullable. Test them
        /// for null before use.
        /// </summary>
        public int? ID { get; init; }
        public string InvNo { get; init; } = "";
        public DateTime? Date { get; init; }
        public string Ref { get; init; } = "";
        public string BillNo { get; init; } = "";
        public string Supplier { get; init; } = "";
        public string SupplierId { get; init; } = "";
        public string ShopName { get; init; } = "";
        public int? ItemCount { get; init; }
        public double? TotalQty { get; init; }
        public double? Total { get; init; }
        /// <summary>
        /// TotalAmount is text here, although it is a double in InvoiceReportRow.
        /// </summary>
        public string TotalAmount { get; init; } = "";
        /// <summary>
        /// GTotal and PaidAmt stay non-nullable, so when unset they read 0, not null.
        /// </summary>
        public double GTotal { get; init; }
        public string Tax { get; init; } = "";
        public double? TaxAmt { get; init; }
        public double? CessAmt { get; init; }
        public double? Additional { get; init; }
        public string AddOn { get; init; } = "";
        public string Freight { get; init; } = "";
        public string Roundoff { get; init; } = "";
        public string Discount { get; init; } = "";
        public double? Disc { get; init; }
        public string Payment { get; init; } = "";
        public string PaymentMethod { get; init; } = "";
        public double PaidAmt { get; init; }
        public string Narration { get; init; } = "";
    }
}
