/*
 * Holds sales item columns with no Table attribute. Several properties are renamed from their
 * columns, and quantity, price and discount are kept as strings.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

public sealed class Salesitmss
{
    [Column("Date")]
    public DateTime Date { get; init; }

    [Column("Itemname")]
    public string Itemname { get; init; }

    [Column("ItemID")]
    public string ItemID { get; init; }

    [Column("Qty")]
    public string Qty { get; init; }

    /// <summary>
    /// The property keeps the lowercase name sup, the same as its column.
    /// </summary>
    [Column("sup")]
    public string sup { get; init; }

    [Column("Tax")]
    public double Tax { get; init; }

    [Column("InvId")]
    public string InvId { get; init; }

    [Column("Type")]
    public string Type { get; init; }

    /// <summary>
    /// The column name contains a space, so the attribute string must keep it exactly, while the
    /// property is CostWithTax.
    /// </summary>
    [Column("Net Amount")]
    public double CostWithTax { get; init; }

    /// <summary>
    /// The DisAmt column is exposed as Discount and held as text.
    /// </summary>
    [Column("DisAmt")]
    public string Discount { get; init; }

    [Column("invid")]
    public string InvoiceNo { get; init; }

    [Column("Price")]
    public string Price { get; init; }

    [Column("Qty")]
    public string SalesQty { get; init; }
}
