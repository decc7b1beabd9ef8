/*
 * Maps one estimate row to an immutable object with over fifty columns, each tied to its column by
 * exact name through the Column attribute. Amounts are mostly double?, but several tax and
 * discount columns are strings, and every value except the two timestamps may be null.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("estimate")]
public sealed class Estimate
{
    [Column("advpayment")] public double? Advpayment { get; init; }
    [Column("agent")] public string? Agent { get; init; }
    [Column("AgentId")] public string? AgentId { get; init; }
    [Column("Alias")] public string? Alias { get; init; }
    [Column("Biller")] public string? Biller { get; init; }
    [Column("BillStatus")] public string? BillStatus { get; init; }
    [Column("Bundle")] public double? Bundle { get; init; }
    [Column("card")] public string? Card { get; init; }
    [Column("cardpayment")] public double? Cardpayment { get; init; }
    [Column("cashback")] public double? Cashback { get; init; }
    [Column("Cashier")] public string? Cashier { get; init; }
    [Column("ccc")] public string? Ccc { get; init; }
    /// <summary>
    /// Cess is a string, while CGST, SGST and IGST are double?, so a total across them needs a
    /// parse step for Cess.
    /// </summary>
    [Column("cess")] public string? Cess { get; init; }
    [Column("CGST")] public double? CGST { get; init; }
    [Column("code")] public string? Code { get; init; }
    [Column("Cosid")] public string? Cosid { get; init; }
    [Column("CosName")] public string? CosName { get; init; }
    [Column("cusgst")] public string? Cusgst { get; init; }
    [Column("cusother")] public string? Cusother { get; init; }
    [Column("cusProfit")] public double? CusProfit { get; init; }
    [Column("cusstate")] public string? Cusstate { get; init; }
    /// <summary>
    /// Date and datep are two separate nullable DateTime columns, and Time is held apart as a
    /// string.
    /// </summary>
    [Column("Date")] public DateTime? Date { get; init; }
    [Column("datep")] public DateTime? Datep { get; init; }
    /// <summary>
    /// Disc is a string although Total, GTotal and TaxAmd are double?.
    /// </summary>
    [Column("Disc")] public string? Disc { get; init; }
    [Column("GTotal")] public double? GTotal { get; init; }
    [Column("id")] public int? Id { get; init; }
    [Column("IGST")] public double? IGST { get; init; }
    /// <summary>
    /// InvoiceNo is a string and InvoiceNo1 an int?; they are separate columns, and neither is
    /// computed from the other in this class.
    /// </summary>
    [Column("InvoiceNo")] public string? InvoiceNo { get; init; }
    [Column("InvoiceNo1")] public int? InvoiceNo1 { get; init; }
    [Column("invoicetype")] public string? Invoicetype { get; init; }
    [Column("invvid")] public int? Invvid { get; init; }
    [Column("Item")] public string? Item { get; init; }
    [Column("ItemID")] public string? ItemID { get; init; }
    [Column("mrp")] public double? Mrp { get; init; }
    [Column("Oldcredit")] public double? Oldcredit { get; init; }
    [Column("payment")] public string? Payment { get; init; }
    [Column("placep")] public string? Placep { get; init; }
    [Column("Price")] public double? Price { get; init; }
    [Column("Qty")] public double? Qty { get; init; }
    [Column("Qtyin")] public string? Qtyin { get; init; }
    [Column("refinvoice")] public string? Refinvoice { get; init; }
    [Column("RetunAmt")] public double? RetunAmt { get; init; }
    [Column("SGST")] public double? SGST { get; init; }
    [Column("slno")] public int? Slno { get; init; }
    [Column("TaxAmd")] public double? TaxAmd { get; init; }
    [Column("Time")] public string? Time { get; init; }
    [Column("Total")] public double? Total { get; init; }
    [Column("Tx")] public string? Tx { get; init; }
    /// <summary>
    /// Vat and Tx are strings like Cess and Disc, so they too need parsing before arithmetic.
    /// </summary>
    [Column("Vat")] public string? Vat { get; init; }
    [Column("Wholesale")] public double? Wholesale { get; init; }
    /// <summary>
    /// Typed as SalesMoreDetails from ZendeRix.Models.SalesModel, a structured value held in one
    /// column.
    /// </summary>
    [Column("moredetails")] public ZendeRix.Models.SalesModel.SalesMoreDetails? Moredetails { get; init; }
    /// <summary>
    /// Both timestamps are plain DateTime, so an instance built without them holds
    /// DateTime.MinValue.
    /// </summary>
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
