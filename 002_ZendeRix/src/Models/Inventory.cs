/*
 * Data shapes for purchase inventory. One is a preview of a saved purchase draft file, used for
 * listing drafts. InventoryDB is one purchase line holding prices, quantities, tax, discounts,
 * supplier, bill and invoice numbers, and manufacture and expiry dates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using ZendeRix.cs;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.Constants;
using static ZendeRix.Models.LargeQueryModel;

namespace ZendeRix.Models
{
    public class InventoryDraftPreview
    {
        public string FileName { get; set; } = "";      // full path to .fenroto file

        public PurchaseMode Mode { get; set; }
        public string SupplierName { get; set; } = "";
        public int ItemCount { get; set; }
        public DateTime LastModified { get; set; }
    }
    public  class InventoryDB
    {
        public int slno { get; set; }
        public DateTime Date { get; set; }

        /// <summary>
        /// DefaultValue only marks the value that serializers and designers treat as the default.
        /// It does not set the property, so the property starts at 0 for its own reasons.
        /// </summary>
        [DefaultValue(0d)]
        public  double ItemBuyingPrice { get; set; }
        [DefaultValue(0d)]
        public  double ItemSellingPrice { get; set; }
        [DefaultValue(0d)]
        public  double Qty { get; set; }
        [DefaultValue(0d)]
        public  double TotalPrice { get; set; }
        public int InvId { get; set; }
        public DateTime DDate { get; set; }
        public DateTime SDate { get; set; }
        [DefaultValue(0d)] public double Cess { get; set; }
        [DefaultValue(0d)] public double Additional { get; set; }
        [DefaultValue(0d)] public  double Discount { get; set; }
        [DefaultValue("")]public string uid { get; set; } = "";
        [DefaultValue("")] public string Itemname { get; set; } = "";
        [DefaultValue(0d)] public double ItemBuyingPricectn { get; set; }
        [DefaultValue(0d)] public double ItemSellingPricectn { get; set; }
        [DefaultValue("")] public string Supplier { get; set; } = "";
        [DefaultValue("")] public string SupplierId { get; set; } = ""; 
        [DefaultValue(0d)] public double Tax { get; set; }
        [DefaultValue("")] public string BillNo { get; set; } = "";
        [DefaultValue("")] public string InvNo { get; set; } = "";
        public DateTime mfg { get; set; }
        public DateTime exp { get; set; }
        [DefaultValue(0d)] public double mrp { get; set; }
        [DefaultValue("")] public string intersate { get; set; } = "";
        [DefaultValue("")]   public string account { get; set; } = "";
        [DefaultValue(0d)] public  double itemDiscount { get; set; }
        [DefaultValue(0d)] public  double free { get; set; }
        [DefaultValue("")] public string Ref { get; set; } = "";

        /// <summary>
        /// The initializer, not the attribute, makes Purchase the starting mode.
        /// </summary>
        [DefaultValue("")] public PurchaseMode Mode { get; set; } = PurchaseMode.Purchase;
        [DefaultValue("")] public string Notes { get; set; } = "";
        [DefaultValue("")] public string moredetails { get; set; } = "";
        /// <summary>
        /// Copies every field at once. Assigning a property on the copy later leaves the original
        /// unchanged.
        /// </summary>
        public InventoryDB ShallowCopy()
        {
            return (InventoryDB)this.MemberwiseClone();
        }
    }
}
