/*
 * Holds purchase invoice columns with no Table attribute. Every numeric property is a plain double
 * and Date is a plain DateTime, so an unset value becomes 0 or DateTime.MinValue, never null.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

public sealed class PurchaseInvoice
{
    [Column("Additional")]
    public double Additional { get; init; }

    [Column("BillNo")]
    public string BillNo { get; init; }

    [Column("CessAmt")]
    public double CessAmt { get; init; }

    [Column("Date")]
    public DateTime Date { get; init; }

    [Column("Discount")]
    public double Discount { get; init; }

    /// <summary>
    /// Disc is a second discount column next to Discount, and both are kept separately.
    /// </summary>
    [Column("Disc")]
    public double Disc { get; init; }

    [Column("InvId")]
    public string InvId { get; init; }

    [Column("InvNo")]
    public string InvNo { get; init; }

    [Column("Supplier")]
    public string Supplier { get; init; }

    [Column("SupplierId")]
    public string SupplierId { get; init; }

    [Column("TaxAmt")]
    public double TaxAmt { get; init; }

    [Column("Tax")]
    public string Tax { get; init; }

    [Column("Total")]
    public double Total { get; init; }

    /// <summary>
    /// The GTotal column is exposed as TotalAmount, while the Total column keeps its own name.
    /// </summary>
    [Column("GTotal")]
    public double TotalAmount { get; init; }

    [Column("AddOn")]
    public double AddOn { get; init; }

    /// <summary>
    /// Exposed as PurchaseMode and, below, Ref as Reference. Only the Column strings must match the
    /// database.
    /// </summary>
    [Column("Mode")]
    public string PurchaseMode { get; init; }

    [Column("Ref")]
    public string Reference { get; init; }
}
