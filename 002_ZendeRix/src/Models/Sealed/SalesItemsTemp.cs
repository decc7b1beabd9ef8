/*
 * Row shape for sales_items_temp, with one init-only property per column. Property names mostly
 * reuse the column names as they stand, including their mixed casing. Nearly every amount is a
 * nullable double, so a NULL column reads as null and not 0. Only CreatedAt and UpdatedAt are
 * non-nullable, so an instance built without them holds DateTime.MinValue.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
namespace ZendeRix.Models.Sealed;

/// <summary>Model for the <c>sales_items_temp</c> table from PELBEVAN.sql.</summary>
[Table("sales_items_temp")]
public sealed class SalesItemsTemp
{
    [Column("slno")]
    public int? Slno { get; init; }

    [Column("ItemID")]
    public string ItemID { get; init; }

    [Column("Item")]
    public string Item { get; init; }

    [Column("Qty")]
    public double? Qty { get; init; }

    [Column("Price")]
    public double? Price { get; init; }

    [Column("Disc")]
    public double? Disc { get; init; }

    /// <summary>
    /// GTotal, Total, Price, Disc and the tax amounts are stored separately. Nothing here derives
    /// one from another, so whoever builds the row must set each of them.
    /// </summary>
    [Column("GTotal")]
    public double? GTotal { get; init; }

    [Column("Date")]
    public DateTime? Date { get; init; }

    [Column("InvoiceNo")]
    public string InvoiceNo { get; init; }

    [Column("CosName")]
    public string CosName { get; init; }

    [Column("Cosid")]
    public string Cosid { get; init; }

    [Column("Wholesale")]
    public double? Wholesale { get; init; }

    [Column("Total")]
    public double? Total { get; init; }

    [Column("invoicetype")]
    public string Invoicetype { get; init; }

    [Column("RetunAmt")]
    public double? RetunAmt { get; init; }

    [Column("Biller")]
    public string Biller { get; init; }

    [Column("BillStatus")]
    public string BillStatus { get; init; }

    [Column("Cashier")]
    public string Cashier { get; init; }

    /// <summary>
    /// Invvid and InvoiceNo1 are nullable ints, whereas InvoiceNo is a string, so comparing across
    /// them needs a conversion.
    /// </summary>
    [Column("invvid")]
    public int? Invvid { get; init; }

    /// <summary>
    /// Time is kept as a string apart from the nullable Date, so combining the two needs parsing by
    /// the caller.
    /// </summary>
    [Column("Time")]
    public string Time { get; init; }

    [Column("Vat")]
    public double? Vat { get; init; }

    [Column("Bundle")]
    public double? Bundle { get; init; }

    [Column("Qtyin")]
    public string Qtyin { get; init; }

    [Column("Tx")]
    public string Tx { get; init; }

    [Column("AgentId")]
    public string AgentId { get; init; }

    [Column("InvoiceNo1")]
    public int? InvoiceNo1 { get; init; }

    [Column("payment")]
    public string Payment { get; init; }

    [Column("TaxAmd")]
    public double? TaxAmd { get; init; }

    [Column("cashback")]
    public double? Cashback { get; init; }

    [Column("ccc")]
    public string Ccc { get; init; }

    [Column("code")]
    public string Code { get; init; }

    [Column("cusProfit")]
    public double? CusProfit { get; init; }

    [Column("card")]
    public string Card { get; init; }

    [Column("cardpayment")]
    public double? Cardpayment { get; init; }

    [Column("cusother")]
    public string Cusother { get; init; }

    [Column("mrp")]
    public double? Mrp { get; init; }

    [Column("CGST")]
    public double? CGST { get; init; }

    [Column("cusstate")]
    public string Cusstate { get; init; }

    [Column("IGST")]
    public double? IGST { get; init; }

    [Column("SGST")]
    public double? SGST { get; init; }

    [Column("cusgst")]
    public string Cusgst { get; init; }

    [Column("Alias")]
    public string Alias { get; init; }

    [Column("agent")]
    public string Agent { get; init; }

    [Column("refinvoice")]
    public string Refinvoice { get; init; }

    [Column("advpayment")]
    public double? Advpayment { get; init; }

    [Column("Oldcredit")]
    public double? Oldcredit { get; init; }

    /// <summary>
    /// Cess is a string, although the other tax columns are nullable doubles.
    /// </summary>
    [Column("cess")]
    public string Cess { get; init; }

    /// <summary>
    /// Moredetails is typed as SalesMoreDetails, a class rather than a scalar. The column value
    /// therefore has to be converted to and from that type when the row is read or written.
    /// </summary>
    [Column("moredetails")]
    public ZendeRix.Models.SalesModel.SalesMoreDetails Moredetails { get; init; }

    [Column("Ref")]
    public string Ref { get; init; }

    [Column("created_at")]
    public DateTime CreatedAt { get; init; }

    [Column("updated_at")]
    public DateTime UpdatedAt { get; init; }
}
