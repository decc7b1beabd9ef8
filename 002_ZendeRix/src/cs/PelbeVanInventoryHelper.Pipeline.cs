using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Purchase;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// The purchase pipeline entry points the screens call: loading a saved order or goods receipt,
    /// a purchase still to be received, a saved purchase for editing, and picking an item for a
    /// purchase line or a stock adjustment.
    /// </summary>
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>The key a received quantity is matched on: item, location and GRN batch (compared without case).</summary>
        private static string ReceivedKey(string uid, string locationId, string batchNo)
            => $"{uid ?? ""}|{locationId ?? ""}|{batchNo ?? ""}";

        /// <summary>
        /// The lines of a purchase bill still to be brought into stock by a goods receipt (what the
        /// earlier receipts of it have not covered); null when nothing is left to receive.
        /// </summary>
        public static Task<InvetoryList?> LoadPurchaseForGrnAsync(string purchaseInvNo)
            => string.IsNullOrWhiteSpace(purchaseInvNo) ? Task.FromResult<InvetoryList?>(null) : BuildFromPurchaseRequestAsync(purchaseInvNo);

        /// <summary>
        /// A new item typed on a purchase line: the item editor opens prefilled from the line, and
        /// the item saved there becomes the line's item.
        /// </summary>
        public static Task AddNewItem(InventoryData inventoryData, IEnumerable<string> activeCartUids)
            => inventoryData == null ? Task.CompletedTask : OpenItemEditorAsync(inventoryData, activeCartUids ?? Enumerable.Empty<string>());

        /// <summary>Loads a saved inventory document (purchase, return, adjustment ...) into the view model for editing.</summary>
        public static Task LoadInventory(InventoryVM _vm, string InvNo, PurchaseMode mode, string table = "inventory")
            => _vm == null || string.IsNullOrWhiteSpace(InvNo) ? Task.CompletedTask : LoadInventoryForEditAsync(_vm, string.IsNullOrEmpty(table) ? "inventory" : table, InvNo, mode);

        /// <summary>
        /// Picks an item for a stock adjustment line: the line is filled as for a purchase (price,
        /// tax, variant, batch, the location holding its stock) and the stock of that place is
        /// read, so the counted quantity can be set against it.
        /// </summary>
        public static async Task SelectStockAdjItem(InventoryVM vm, ItemsMain item)
        {
            if (vm == null || item == null) return;
            await ItemSelectedInventory(item, vm);
            var t = vm.tempData;
            if (string.IsNullOrEmpty(t.InvDataMore.LocationId) && !string.IsNullOrEmpty(item.moredetails?.LocationId))
            {
                t.InvDataMore.LocationId = item.moredetails.LocationId;
                t.TempLocationId = item.moredetails.LocationId;
            }
            await OnItemBatchLocChanged(t, true);
            t.AllowPredictPurchaseAmount = true;
            t.IsItemSelected = true;
            t.ItemSearchPopup = false;
        }

        /// <summary>
        /// An item kept in batches but picked without one gets its batch: the one batch it has, or
        /// among batches with stock the one that expires first. Items without batches, or with a
        /// batch already chosen, come back as they are.
        /// </summary>
        public static ItemsMain ResolveItemWithBatch(ItemsMain item)
        {
            var md = item?.moredetails;
            if (md == null || !md.HasBatch || md.isBatch) return item;
            var batches = md.BatchList?.Where(b => !string.IsNullOrEmpty(b.BatchNo)).ToList() ?? new List<BatchDetails>();
            if (batches.Count == 0) return item;

            var pick = batches.Count == 1
                ? batches[0]
                : batches.Where(b => b.Qty > 0).OrderBy(b => b.Exp ?? DateTime.MaxValue).FirstOrDefault();
            if (pick == null) return item;

            var resolved = item.ShallowCopy();
            resolved.moredetails.Batch = pick.ShallowCopy();
            resolved.moredetails.isBatch = true;
            return resolved;
        }

        /// <summary>
        /// Loads the lines of a saved purchase order (table lpo, the default) or goods receipt
        /// (goodsreceipt) numbered list.InvNo into the list, with its supplier. With
        /// <paramref name="edit"/> the order opens in the purchase order screen afterwards.
        /// </summary>
        public static async Task PurchaseItemSelect(InvetoryList list, bool edit, string table = "", PurchasePipelineMode mode = PurchasePipelineMode.PurchaseOrder)
        {
            if (list == null || string.IsNullOrWhiteSpace(list.InvNo)) return;
            string tb = table == "goodsreceipt" || mode == PurchasePipelineMode.GoodsReceipt ? "goodsreceipt" : "lpo";

            var rows = await PelbeVanDb.MySQLSelectTAsync(
                $"SELECT `uid`, `Itemname`, `ItemBuyingPrice`, `ItemSellingPrice`, `Tax`, `mrp`, `Qty`, `Supplier`, `SupplierId`, `InvId`, `BillNo`, " +
                $"COALESCE(`moredetails`,'') AS `md` FROM `{tb}` WHERE `InvNo` = @no ORDER BY `slno`;",
                r => new
                {
                    Uid = r.SafeStr("uid"),
                    Name = r.SafeStr("Itemname"),
                    Buying = r.SafeDouble("ItemBuyingPrice"),
                    Selling = r.SafeDouble("ItemSellingPrice"),
                    Tax = r.SafeDouble("Tax"),
                    Mrp = r.SafeDouble("mrp"),
                    Qty = r.SafeDouble("Qty"),
                    Supplier = r.SafeStr("Supplier"),
                    SupplierId = r.SafeStr("SupplierId"),
                    InvId = r.SafeInt("InvId"),
                    BillNo = r.SafeStr("BillNo"),
                    Md = r.SafeStr("md"),
                }, "", new Dictionary<string, object?> { ["@no"] = list.InvNo });

            list.Data ??= new ObservableCollection<InvetoryItem>();
            list.Data.Clear();
            int slNo = 1;
            foreach (var row in rows ?? new())
            {
                var master = ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.uidx == row.Uid);
                var dt = new InvetoryItem { SearchItems = false, IsActiveItem = true, SlNo = slNo++ };
                dt.Itemuid = dt.uid = row.Uid;
                dt.NewItemname = dt.Itemname = row.Name;
                dt.Tax = row.Tax;
                dt.BuyingPriceDummy = row.Buying;
                dt.ItemSellingPrice = row.Selling;
                dt.ItemSellingPriceWithTax = ZendeRixHelper.TaxCalc(row.Selling, row.Tax, true);
                dt.MRP = row.Mrp;
                dt.Supplier = row.Supplier;
                dt.SupplierId = row.SupplierId;
                dt.barcodeD = master?.code ?? "";
                dt.Quantityin = master?.Quantityin ?? "";
                if (row.Md.IsValidJson())
                    dt.moredetails = JsonConvert.DeserializeObject<more_details>(row.Md) ?? new more_details();
                dt.Qty = row.Qty;
                // What is still to come on an order: ordered less what earlier receipts took.
                dt.UpdatedQty = Math.Max(0, Math.Round(row.Qty - (dt.moredetails?.UpdatedQty ?? 0), 4));
                dt.SearchItems = true;
                dt.ChengeAll();
                list.Data.Add(dt);

                list.Supplier = row.Supplier;
                list.SupplierId = row.SupplierId;
                if (row.InvId != 0) list.InvId = row.InvId;
            }

            if (edit && tb == "lpo" && list.Data.Count > 0)
            {
                // The order opens as itself (same number), not as a conversion to a new document.
                var vm = new PurchaseOrderVM();
                await convertToInventory(list, vm, PurchasePipelineMode.PurchaseOrder);
                vm.IsEdit = true;
                vm.invMore.InvNo = list.InvNo;
                await PelbeVanInventoryHelper2.GetService().ShowLPO(vm);
            }
        }
    }
}
