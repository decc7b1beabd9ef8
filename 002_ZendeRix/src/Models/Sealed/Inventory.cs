/*
 * Maps one row of the inventory table to a sealed object. The Table and Column attributes bind the
 * class and each property to exact table and column names, and init-only setters allow values only
 * during initialization, so an instance does not change after it is built. Every column except the
 * two timestamps is nullable, so a missing value arrives as null rather than as zero or an empty
 * date.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("inventory")]
public sealed class Inventory
{
    [Column("slno")] public int? Slno { get; init; }
    [Column("uid")] public string? Uid { get; init; }
    [Column("Date")] public DateTime? Date { get; init; }
    [Column("Itemname")] public string? Itemname { get; init; }
    [Column("ItemBuyingPrice")] public double? ItemBuyingPrice { get; init; }
    [Column("ItemSellingPrice")] public double? ItemSellingPrice { get; init; }
    [Column("Supplier")] public string? Supplier { get; init; }
    [Column("SupplierId")] public string? SupplierId { get; init; }
    [Column("Qty")] public double? Qty { get; init; }
    /// <summary>
    /// TotalPrice is a stored column of its own. Nothing here derives it from Qty and the prices,
    /// so whoever writes the row must keep them consistent.
    /// </summary>
    [Column("TotalPrice")] public double? TotalPrice { get; init; }
    [Column("BillNo")] public string? BillNo { get; init; }
    [Column("InvNo")] public string? InvNo { get; init; }
    [Column("InvId")] public int? InvId { get; init; }
    [Column("DDate")] public DateTime? DDate { get; init; }
    [Column("SDate")] public DateTime? SDate { get; init; }
    [Column("Cess")] public double? Cess { get; init; }
    [Column("Additional")] public double? Additional { get; init; }
    [Column("Discount")] public double? Discount { get; init; }
    [Column("ItemBuyingPricectn")] public double? ItemBuyingPricectn { get; init; }
    [Column("ItemSellingPricectn")] public double? ItemSellingPricectn { get; init; }
    [Column("intersate")] public string? Intersate { get; init; }
    [Column("Tax")] public double? Tax { get; init; }
    [Column("account")] public string? Account { get; init; }
    [Column("mfg")] public DateTime? Mfg { get; init; }
    [Column("exp")] public DateTime? Exp { get; init; }
    [Column("mrp")] public double? Mrp { get; init; }
    [Column("itemDiscount")] public double? ItemDiscount { get; init; }
    [Column("Ref")] public string? Ref { get; init; }
    [Column("Notes")] public string? Notes { get; init; }
    [Column("free")] public double? Free { get; init; }
    [Column("moredetails")] public InvetoryModel.inventoryMoreModel? Moredetails { get; init; }
    [Column("Mode")] public string? Mode { get; init; }
    /// <summary>
    /// CreatedAt and UpdatedAt are the only non-nullable members, so if left unset they hold
    /// default(DateTime), which is DateTime.MinValue.
    /// </summary>
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
