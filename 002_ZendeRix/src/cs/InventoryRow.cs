using System;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// One saved inventory line as PelbeVanInventoryHelper reads it back for editing; MoreDetailsJson is
    /// the line's moredetails column (batch, batch splits, batch group, bill discount allocation).
    /// </summary>
    internal sealed class InventoryRow
    {
        public string UID { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string Supplier { get; set; } = "";
        public double Qty { get; set; }
        public double ItemBuyingPrice { get; set; }
        public double ItemSellingPrice { get; set; }
        public double Tax { get; set; }
        public double Discount { get; set; }
        public double MRP { get; set; }
        public double Free { get; set; }
        public double Cess { get; set; }
        public double? itemDiscount { get; set; }
        public string Mode { get; set; } = "";
        public string SupplierId { get; set; } = "";
        public string Notes { get; set; } = "";
        public DateTime Date { get; set; }
        public string Ref { get; set; } = "";
        public string InvNo { get; set; } = "";
        public int InvId { get; set; }
        public InvetoryModel.inventoryMoreModel? MoreDetailsJson { get; set; }
    }
}
