using System;
using System.ComponentModel.DataAnnotations.Schema;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models.Sealed
{
    /// <summary>
    /// Each Column string must match a column name in sales_items exactly as written. A property
    /// can be renamed, but its Column string cannot.
    /// </summary>
    [Table("sales_items")]
    public sealed class SalesItems
    {
        [Column("slno")]
        public int? Slno { get; init; }

        [Column("ItemID")]
        public string? ItemID { get; init; }

        [Column("Item")]
        public string? Item { get; init; }

        [Column("Qty")]
        public double? Qty { get; init; }

        [Column("Price")]
        public double? Price { get; init; }

        [Column("Disc")]
        public double? Disc { get; init; }

        [Column("GTotal")]
        public double? GTotal { get; init; }

        [Column("Date")]
        public DateTime? Date { get; init; }

        [Column("InvoiceNo")]
        public string? InvoiceNo { get; init; }

        [Column("CosName")]
        public string? CosName { get; init; }

        [Column("Cosid")]
        public string? Cosid { get; init; }

        [Column("Wholesale")]
        public double? Wholesale { get; init; }

        [Column("Total")]
        public double? Total { get; init; }

        [Column("invoicetype")]
        public string? Invoicetype { get; init; }

        [Column("RetunAmt")]
        public double? RetunAmt { get; init; }

        [Column("Biller")]
        public string? Biller { get; init; }

        [Column("BillStatus")]
        public string? BillStatus { get; init; }

        [Column("Cashier")]
        public string? Cashier { get; init; }

        [Column("invvid")]
        public int? Invvid { get; init; }

        [Column("Time")]
        public string? Time { get; init; }

        [Column("Vat")]
        public double? Vat { get; init; }

        [Column("Bundle")]
        public double? Bundle { get; init; }

        [Column("Qtyin")]
        public string? Qtyin { get; init; }

        [Column("Tx")]
        public string? Tx { get; init; }

        [Column("AgentId")]
        public string? AgentId { get; init; }

        [Column("id")]
        public int? Id { get; init; }

        [Column("InvoiceNo1")]
        public int? InvoiceNo1 { get; init; }

        [Column("payment")]
        public string? Payment { get; init; }

        [Column("TaxAmd")]
        public double? TaxAmd { get; init; }

        [Column("cashback")]
        public double? Cashback { get; init; }

        [Column("ccc")]
        public string? Ccc { get; init; }

        [Column("code")]
        public string? Code { get; init; }

        [Column("cusProfit")]
        public double? CusProfit { get; init; }

        [Column("card")]
        public string? Card { get; init; }

        [Column("cardpayment")]
        public double? Cardpayment { get; init; }

        [Column("cusother")]
        public string? Cusother { get; init; }

        [Column("mrp")]
        public double? Mrp { get; init; }

        [Column("CGST")]
        public double? CGST { get; init; }

        [Column("cusstate")]
        public string? Cusstate { get; init; }

        [Column("IGST")]
        public double? IGST { get; init; }

        [Column("SGST")]
        public double? SGST { get; init; }

        [Column("cusgst")]
        public string? Cusgst { get; init; }

        [Column("Alias")]
        public string? Alias { get; init; }

        [Column("agent")]
        public string? Agent { get; init; }

        [Column("refinvoice")]
        public string? Refinvoice { get; init; }

        [Column("advpayment")]
        public double? Advpayment { get; init; }

        [Column("Oldcredit")]
        public double? Oldcredit { get; init; }

        /// <summary>
        /// Cess is text, while CGST, SGST and IGST are numbers, so it must be parsed before it is
        /// summed with them.
        /// </summary>
        [Column("cess")]
        public string? Cess { get; init; }

        /// <summary>
        /// A whole SalesMoreDetails object is tied to the single moredetails column.
        /// </summary>
        [Column("moredetails")]
        public SalesMoreDetails? Moredetails { get; init; }

        [Column("Ref")]
        public string? Ref { get; init; }

        /// <summary>
        /// Unlike the nullable fields, CreatedAt and UpdatedAt are plain DateTime values. When they
        /// are left unset they hold DateTime.MinValue, not null.
        /// </summary>
        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }

        /// <summary>
        /// Carries no Column attribute and starts as an empty string, so it is not null even when
        /// nothing sets it.
        /// </summary>
        public string Category { get; init; } = string.Empty;
    }
}
