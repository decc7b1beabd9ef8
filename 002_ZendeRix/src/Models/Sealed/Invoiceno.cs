/*
 * Holds one row of the invoiceno table: a nullable string GlobalPref, a long run of nullable int
 * columns named after document kinds, and two timestamps. Nullable ints keep a null column
 * distinct from zero. Because the setters are init-only, a changed value needs a new instance.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("invoiceno")]
public sealed class Invoiceno
{
    [Column("global_pref")] public string? GlobalPref { get; init; }
    /// <summary>
    /// The invoiceno column maps to InvoicenoVal because C# forbids a member with the same name as
    /// its enclosing type, so a property called Invoiceno would not compile.
    /// </summary>
    [Column("invoiceno")] public int? InvoicenoVal { get; init; }
    [Column("invoicenoA")] public int? InvoicenoA { get; init; }
    [Column("invoicenoA1")] public int? InvoicenoA1 { get; init; }
    [Column("invoicenoB")] public int? InvoicenoB { get; init; }
    [Column("invoicenoC")] public int? InvoicenoC { get; init; }
    [Column("invoicenoD")] public int? InvoicenoD { get; init; }
    [Column("invoicenoEstimate")] public int? InvoicenoEstimate { get; init; }
    [Column("ReturnNo")] public int? ReturnNo { get; init; }
    [Column("exchange")] public int? Exchange { get; init; }
    [Column("AccNo")] public int? AccNo { get; init; }
    [Column("Od")] public int? Od { get; init; }
    [Column("invoicenoOrder")] public int? InvoicenoOrder { get; init; }
    [Column("interbranch")] public int? Interbranch { get; init; }
    [Column("intrabranch")] public int? Intrabranch { get; init; }
    [Column("purchase")] public int? Purchase { get; init; }
    [Column("debitnote")] public int? Debitnote { get; init; }
    [Column("stockadjust")] public int? Stockadjust { get; init; }
    [Column("damage")] public int? Damage { get; init; }
    [Column("lpo")] public int? Lpo { get; init; }
    [Column("goodsreceipt")] public int? Goodsreceipt { get; init; }
    [Column("production")] public int? Production { get; init; }
    [Column("jobcard")] public int? Jobcard { get; init; }
    [Column("itemuid")] public int? ItemUid { get; init; }
    [Column("receipt")] public int? Receipt { get; init; }
    [Column("payment")] public int? Payment { get; init; }
    [Column("contra")] public int? Contra { get; init; }
    [Column("journal")] public int? Journal { get; init; }
    [Column("expense")] public int? Expense { get; init; }
    /// <summary>
    /// The timestamps are non-nullable and hold DateTime.MinValue when never set.
    /// </summary>
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
