/*
 * Maps one goodsreceipt row to an immutable object: buying and selling prices, quantities, tax and
 * discounts as double?, identifiers and names as strings, and several nullable dates. Every column
 * but the two timestamps may be null, so arithmetic on any value needs a null check first.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace ZendeRix.Models.Sealed;

[Table("goodsreceipt")]
public sealed class Goodsreceipt
{
    [Column("account")] public string? Account { get; init; }
    [Column("Additional")] public double? Additional { get; init; }
    [Column("Alias")] public string? Alias { get; init; }
    /// <summary>
    /// BillNo and InvNo are strings, while InvId is an int?; nothing in this class ties them
    /// together.
    /// </summary>
    [Column("BillNo")] public string? BillNo { get; init; }
    [Column("InvNo")] public string? InvNo { get; init; }
    [Column("Cess")] public double? Cess { get; init; }
    /// <summary>
    /// Date, DDate, SDate, exp and mfg are five independent nullable dates; no order between them
    /// is enforced here.
    /// </summary>
    [Column("Date")] public DateTime? Date { get; init; }
    [Column("DDate")] public DateTime? DDate { get; init; }
    [Column("Discount")] public double? Discount { get; init; }
    [Column("exp")] public DateTime? Exp { get; init; }
    [Column("intersate")] public string? Intersate { get; init; }
    [Column("InvId")] public int? InvId { get; init; }
    /// <summary>
    /// Each price has a second column with the ctn suffix; both are stored, and neither is derived
    /// from the other in this class.
    /// </summary>
    [Column("ItemBuyingPrice")] public double? ItemBuyingPrice { get; init; }
    [Column("ItemBuyingPricectn")] public double? ItemBuyingPricectn { get; init; }
    [Column("Itemname")] public string? Itemname { get; init; }
    [Column("ItemSellingPrice")] public double? ItemSellingPrice { get; init; }
    [Column("ItemSellingPricectn")] public double? ItemSellingPricectn { get; init; }
    [Column("mfg")] public DateTime? Mfg { get; init; }
    [Column("Qty")] public double? Qty { get; init; }
    [Column("SDate")] public DateTime? SDate { get; init; }
    [Column("slno")] public int? Slno { get; init; }
    [Column("Supplier")] public string? Supplier { get; init; }
    [Column("Tax")] public double? Tax { get; init; }
    [Column("TotalPrice")] public double? TotalPrice { get; init; }
    [Column("Tx")] public string? Tx { get; init; }
    [Column("uid")] public string? Uid { get; init; }
    /// <summary>
    /// Typed as more_details nested in ItemsModel, a structured value held in one column.
    /// </summary>
    [Column("moredetails")] public ItemsModel.more_details? Moredetails { get; init; }
    [Column("SupplierId")] public string? SupplierId { get; init; }
    [Column("mrp")] public double? Mrp { get; init; }
    [Column("itemDiscount")] public double? ItemDiscount { get; init; }
    [Column("free")] public double? Free { get; init; }
    [Column("Notes")] public string? Notes { get; init; }
    [Column("created_at")] public DateTime CreatedAt { get; init; }
    [Column("updated_at")] public DateTime UpdatedAt { get; init; }
}
