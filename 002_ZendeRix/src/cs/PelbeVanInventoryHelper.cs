using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json;
using static Constant;
using static ZendeRix.Models.ItemsModel;

using static ZendeRix.Models.DesignationModel;
using static ZendeRix.Models.UnitConversionModel;
using ZendeRix.VM.Purchase;
using ZendeRix.VM;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>
        /// Base row filter for Goods Receipt Notes — live (non-disabled) GRNs.
        /// </summary>
        private const string GrnLiveWhere =
            "JSON_VALID(`moredetails`) AND COALESCE(`moredetails`->>'$.Status','') " +
            "!= 'Disabled'";

        // Purchase line quantity in base units: main qty and free qty, each multiplied
        // by its unit conversion factor.
        private const string PurchaseLineBaseQtySql =
            "((i.`Qty` * COALESCE(i.`moredetails`->>'$.UnitOfMain.Convert','1')) + " +
            "(i.`free` * COALESCE(i.`moredetails`->>'$.UnitOfFree.Convert','1')))";

        /// <summary>
        /// A purchase line awaits receipt when it is not disabled, is a plain purchase, is flagged
        /// to be stocked by goods receipt, and has no goods receipt reference yet.
        /// </summary>
        private const string AwaitingGrnLineWhere =
            "i.`Ref` != 'Disable' " +
            "AND i.`Mode` = 'Purchase' " +
            "AND JSON_VALID(i.`moredetails`) " +
            "AND COALESCE(i.`moredetails`->>'$.StockByGrn','') = 'true' " +
            "AND COALESCE(i.`moredetails`->>'$.GrnRef','') = ''";

        /// <summary>
        /// Modes without their own voucher series fall back to the purchase series. It passes true
        /// to GetInvoiceNo where GetTempPurchaseNo passes false. It returns the raw number and the
        /// number with prefix and suffix.
        /// </summary>
        public static async Task<(int, string)> SetPurchaseNo(PurchaseMode purchaseMode)
        {
            VoucherRefMode _mode = purchaseMode switch
            {
                PurchaseMode.Return => VoucherRefMode.debitnote,
                PurchaseMode.StockAdjustment => VoucherRefMode.stockadjust,
                PurchaseMode.Damage => VoucherRefMode.damage,
                PurchaseMode.GoodsReceipt => VoucherRefMode.goodsreceipt,
                PurchaseMode.PurchaseOrder => VoucherRefMode.lpo,
                _ => VoucherRefMode.purchase
            };

            var _tempinvoiceno = ZendeRixHelper.ConvertToInt(await ZendeRixHelper.GetInvoiceNo(_mode, true));
            return (_tempinvoiceno, ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(_mode, _tempinvoiceno.ToString()));
        }

        public static async Task<(int, string)> GetTempPurchaseNo(PurchaseMode purchaseMode)
        {
            VoucherRefMode _mode = purchaseMode switch
            {
                PurchaseMode.Return => VoucherRefMode.debitnote,
                PurchaseMode.StockAdjustment => VoucherRefMode.stockadjust,
                PurchaseMode.Damage => VoucherRefMode.damage,
                PurchaseMode.GoodsReceipt => VoucherRefMode.goodsreceipt,
                PurchaseMode.PurchaseOrder => VoucherRefMode.lpo,
                _ => VoucherRefMode.purchase
            };

            var _tempinvoiceno = ZendeRixHelper.ConvertToInt(await ZendeRixHelper.GetInvoiceNo(_mode, false));
            return (_tempinvoiceno, ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(_mode, _tempinvoiceno.ToString()));
        }

        public static async Task LoadRequisitionList(InventoryListModel _inventoryList, string datefrom = "", string dateto = "")
        {
            try
            {
                _inventoryList.Dispose();
                string dateWhere = $" Date BETWEEN '{PelbeVanDb.MEs(datefrom)}' AND '{PelbeVanDb.MEs(dateto)}' ";
                // Must match the "Disable" status text written by PurchaseReqDisable.
                string notDisable = $" AND COALESCE(moredetails->>'$.Status','') != 'Disable' ";
                // One row per requisition number; each requisition is then loaded in full by
                // PurchaseRequisitionSingle.
                string sql = "SELECT * FROM purchaserequesition WHERE " + dateWhere + notDisable + PelbeVanBranchScope.And("`outlet_id`") + " GROUP BY PurchaseReqNo ORDER BY `Date`, PurchaseReqNo";

                _inventoryList.InventoryDtx.Dispose();

                await foreach (var sdr in PelbeVanDb.MySQLStreamAsync<Purchaserequesition>(sql, r => new Purchaserequesition
                {
                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                }))
                {
                    var listData = await PurchaseRequisitionSingle(sdr.PurchaseReqNo.ToString());
                    // SerialNo is a 1-based running position in the list.
                    listData.SerialNo = (_inventoryList.invetorylists?.Count ?? 0) + 1;
                    _inventoryList.AddInventoryList(listData);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        public static async Task LoadRequisition(InvetoryList _inventoryList, string id, bool edit)
        {
            try
            {
                _inventoryList.Dispose();
                _inventoryList.Edit = edit;
                string sql1 = "SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '" + PelbeVanDb.MEs(id) + "'";
                var sdr1 = PelbeVanDb.MySQLStreamAsync<Purchaserequesition>(sql1, r => new Purchaserequesition
                {

                    Date = r.GetDateTime("Date"),
                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                    Uid = r.GetString("uid"),
                    Itemname = r.GetString("Itemname"),
                    Qty = r.GetDouble("Qty"),
                    Moredetails = ZendeRixHelper.TryDeserialize<more_details>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new more_details(),
                    Supplier = PelbeVanDb.SafeStr(r, "Supplier"),
                    SupplierId = PelbeVanDb.SafeStr(r, "SupplierId")
                });

                await foreach (var x in sdr1)
                {
                    // Header fields are overwritten by every row, so the last row streamed decides
                    // them.
                    _inventoryList.Date = DateTime.Parse(x.Date.ToString() ?? "0001-01-01");
                    _inventoryList.PurchaseReqNo = x.PurchaseReqNo.ToString() ?? "";
                    _inventoryList._invetoryitem.Itemuid = x.Uid.ToString() ?? "";
                    _inventoryList._invetoryitem.NewItemname = x.Itemname.ToString() ?? "";
                    _inventoryList._invetoryitem.Qty = ZendeRixHelper.ToDouble(x.Qty.ToString() ?? "0");
                    // The supplier is taken from the first row that supplies an id: the SupplierId
                    // column first, then moredetails.
                    if (string.IsNullOrEmpty(_inventoryList.SupplierId))
                    {
                        _inventoryList.SupplierId = x.SupplierId ?? x.Moredetails?.suppId ?? "";
                        _inventoryList.Supplier = x.Supplier ?? "";
                    }
                    // Copied before the scratch item is disposed, so the added line keeps its
                    // values.
                    _inventoryList.AddData(_inventoryList._invetoryitem.ShallowCopy());
                    _inventoryList._invetoryitem.Dispose();
                    _inventoryList.ChengeData();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        public static async void PurchaseReqDisable(InvetoryList _inventoryList)
        {
            try
            {
                if (_inventoryList is null)
                {
                    return;
                }
                string sql = "";
                MessageBoxResult pw = await MessageBox2.GetService().ShowMD("Are you sure this item was Disable", " " + _inventoryList.PurchaseReqNo + " Disable?", MessageBoxButton.YesNo, MessageBoxImage.None, false);

                if (pw == MessageBoxResult.Yes)
                {
                    // All is used only for its side effect; the lambda returns true so every line
                    // is visited.
                    _inventoryList.Data.All(x =>
                    {
                        x.moredetails.Status = "Disable";
                        var moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(x.moredetails, ZendeRixHelper.JsonSettings);
                        sql = $" UPDATE purchaserequesition SET moredetails = '{PelbeVanDb.MEs(moredetails)}' WHERE PurchaseReqNo = '{PelbeVanDb.MEs(_inventoryList.PurchaseReqNo)}' ";
                        RunPurchaseReqDisableQuery(sql);
                        return true;
                    });

                    await PelbeVanItemHelper.InsertUserLogs(_inventoryList.PurchaseReqNo, _inventoryList.totalSum, "Purchase Requisition", "purchaserequesition", "Disable");

                    _inventoryList.RequiDisable = true;
                }
            }
            catch (Exception ex)
            {

                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        private static async Task RunPurchaseReqDisableQuery(string sql)
        {
            await PelbeVanDb.MySQLWorkAsync(sql);
        }

        public static List<InvetoryList> LoadLpo(InvetoryList inventorylist)
        {
            List<InvetoryList> lpos = new();
            try
            {
                // One order per distinct supplier. Lines with a null supplier form their own
                // group.
                List<string> suppliers = inventorylist.Data.Select(x => x.Supplier).Distinct().ToList();
                foreach (var _item in suppliers)
                {
                    InvetoryList il = new();
                    il.Supplier = _item;
                    foreach (var item in inventorylist.Data.Where(x => x.Supplier == _item).ToList())
                    {
                        il.Data.Add(item.ShallowCopy());
                    }
                    lpos.Add(il.ShallowCopy());
                }
                return lpos;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
                return lpos;
            }
        }

        public static bool IsSavingGR
        {
            get
            {
                return _isSavingGR;
            }
            set
            {
                // Assigning the current value is a no-op.
                if (_isSavingGR == value) return;
                _isSavingGR = value;
            }
        }

        public static async Task<bool> SaveGoodsReceipt(InvetoryList _invetorylist, bool printAfterSave = false)
        {
            // A second save while one is running returns false without saving. The flag is cleared
            // in finally, even when the save throws.
            if (IsSavingGR) return false;
            IsSavingGR = true;
            try
            {
                return await SaveGoodsReceiptCore(_invetorylist, printAfterSave);
            }
            finally
            {
                IsSavingGR = false;
            }
        }

        // Trims the previous held qty rows to what was actually received: received qty is
        // totalled per uid, each held row keeps at most its share of it (capped by the hold
        // currently stored in stock_available), and rows left with no hold are dropped.
        internal static async Task TrimOrderHoldRelease(List<StockAvailableModel> previous,
                                                        List<StockAvailableModel> received)
        {
            // Received qty is totalled per uid; a null uid counts as "". Example: 10 received,
            // held rows of 6 and 6, each with 8 stored: the first keeps 6, the second keeps 4, and
            // a third would drop. Earlier rows in the list are served first.
            var left = received.GroupBy(r => r.UID ?? "")
                               .ToDictionary(g => g.Key, g => g.Sum(r => r.Stock_in), StringComparer.Ordinal);
            // Iterates a copy because rows are removed from previous inside the loop.
            foreach (var row in previous.Where(r => r.Stock_in_hold > 0).ToList())
            {
                var uid = row.UID ?? "";
                // The hold is read for the exact uid, location, variant and batch. A missing row
                // gives 0, so that held row is dropped.
                var stockInHold = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT COALESCE(MAX(`stock_in_hold`),0) FROM `stock_available` WHERE `uid` = '{PelbeVanDb.MEs(uid)}' " +
                    $"AND `loc_id` = '{PelbeVanDb.MEs(row.Loc_id ?? "")}' AND `variant_id` = '{PelbeVanDb.MEs(row.Variant_id ?? "")}' " +
                    $"AND `batch_id` = '{PelbeVanDb.MEs(row.Batch_id ?? "")}'"));
                // A uid absent from received gets 0 here. Math.Max keeps a negative remainder from
                // producing a negative hold.
                var hold = Math.Max(0, Math.Min(left.GetValueOrDefault(uid), Math.Min(row.Stock_in_hold, stockInHold)));
                left[uid] = left.GetValueOrDefault(uid) - hold;
                // Residues at or below 0.0001 count as zero, so floating-point leftovers do not
                // keep a hold row alive.
                if (hold > 0.0001)
                {
                    row.Stock_in_hold = hold;
                }
                else
                {
                    previous.Remove(row);
                }
            }
        }

        // Builds the stock_available row for a received GRN line; the location id gets the "LC_" prefix.
        internal static StockAvailableModel GrnStockRow(string uid, more_details? more, double qty)
        {
            var loc = more?.LocationId ?? "";
            return new StockAvailableModel
            {
                UID = uid,
                Loc_id = string.IsNullOrEmpty(loc) ? "" : loc.StartsWith("LC_") ? loc : $"LC_{loc}",
                Batch_id = more?.GrnBatchNo ?? "",
                Stock_in = qty
            };
        }

        // Keeps only the order lines that still have qty to receive: lines with nothing
        // remaining are removed, the rest get the remaining qty as their updated qty.
        // Returns false when the list is missing or nothing is left to receive.
        public static bool KeepOrderRemainingQty(InvetoryList? list)
        {
            if (list?.Data == null) return false;
            // Copied first because lines are removed from list.Data during the loop.
            var lines = list.Data.ToList();
            foreach (var x in lines)
            {
                // The remaining qty becomes the qty to receive. Zero or negative means the line is
                // fully received and is removed.
                var received = x.OrderRemainingQty;
                if (received <= 0) list.Data.Remove(x);
                else { x.UpdatedQty = received; x.QtyBool = true; }
            }
            return list.Data.Count > 0;
        }

        /// <summary>
        /// Stages an order for goods receipt: the order number becomes the previous invoice,
        /// the list is flagged as converted and gets a temporary goods receipt number.
        /// </summary>
        public static async Task PrepareOrderForGrnAsync(InvetoryList? list)
        {
            if (list == null || string.IsNullOrEmpty(list.InvNo)) return;
            // This must run before InvNo is replaced by the temporary goods receipt number below,
            // or the order number is lost.
            list._invetorymore.PrevInv = list.InvNo;
            list._invetorymore.IsConvertBill = true;
            (list.InvId, list.InvNo) = await GetTempPurchaseNo(PurchaseMode.GoodsReceipt);
        }

        public static async Task<int> CountGrnsForPurchaseAsync(string purchaseInvNo)
        {
            // A goods receipt is stored as several rows, so distinct InvNo counts receipts rather
            // than lines.
            var sql = $"SELECT COUNT(DISTINCT InvNo) FROM `goodsreceipt` " +
                      $"WHERE {GrnLiveWhere} " +
                      $"AND COALESCE(`moredetails`->>'$.GrnPurchaseRef','') = '{PelbeVanDb.MEs(purchaseInvNo)}'";
            var count = await PelbeVanDb.MySQLStringAsync(sql);
            return ZendeRixHelper.ConvertToInt(count);
        }

        // True when a live purchase already carries this bill number (returns, damage and
        // opening stock excluded), optionally ignoring one invoice.
        public static async Task<bool> PurchaseBillNoExistsAsync(string billNo, string? excludeInvNo = null)
        {
            // A blank bill number never counts as a duplicate and skips the query.
            if (string.IsNullOrWhiteSpace(billNo))
                return false;

            // Both sides are trimmed, so " 123" and "123" collide. Values go in as parameters.
            var p = new Dictionary<string, object?> { ["@bill"] = billNo.Trim() };
            var excludeClause = "";
            if (!string.IsNullOrWhiteSpace(excludeInvNo))
            {
                // Lets the invoice being checked be ignored so it does not match itself.
                excludeClause = " AND `InvNo` <> @exclude ";
                p["@exclude"] = excludeInvNo.Trim();
            }

            var exists = await PelbeVanDb.MySQLStringAsync(
                "SELECT 1 FROM `inventory` WHERE TRIM(`BillNo`) = @bill " +
                "AND IFNULL(TRIM(`BillNo`), '') <> '' AND `BillNo` <> 'Damage' AND IFNULL(`Ref`, '') NOT IN ('Disable', 'Return') " +
                "AND IFNULL(`Mode`, '') NOT IN ('Return', 'Damage', 'OpeningStock') AND IFNULL(`SupplierId`, '') <> 'OP_1' " +
                excludeClause + " LIMIT 1", p, "");
            // Any match returns "1". No match returns the "" default passed above.
            return !string.IsNullOrEmpty(exists);
        }

        /// <summary>
        /// Purchase bills whose lines are stocked by goods receipt and still have qty
        /// pending. Unfiltered by date on purpose.
        /// </summary>
        public static async Task<List<GrnPickItem>> LoadPurchasesAwaitingGrnAsync()
        {
            // received qty per purchase, summed over live goods receipts
            var received = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Received qty per purchase; keys compare without case. Grouping by Ref makes each key
            // arrive once.
            var receivedSql =
                "SELECT `moredetails`->>'$.GrnPurchaseRef' AS `Ref`, SUM(`Qty`) AS `Qty` " +
                $"FROM `goodsreceipt` WHERE {GrnLiveWhere} AND COALESCE(`moredetails`->>'$.GrnPurchaseRef','') != '' " +
                "GROUP BY `Ref`";
            await foreach (var (refNo, qty) in PelbeVanDb.MySQLStreamAsync(receivedSql, r =>
                (PelbeVanDb.SafeStr(r, "Ref"), PelbeVanDb.SafeDouble(r, "Qty"))))
                received[refNo] = qty;

            var list = new List<GrnPickItem>();
            // Pending per purchase = its base-unit line qty less what has been received.
            var sql =
                "SELECT i.`InvNo`, MAX(i.`BillNo`) AS `BillNo`, MAX(i.`Supplier`) AS `Supplier`, " +
                $"MAX(i.`Date`) AS `Date`, SUM({PurchaseLineBaseQtySql}) AS `Qty` " +
                "FROM `inventory` i " +
                $"WHERE {AwaitingGrnLineWhere}{PelbeVanBranchScope.And("i.`outlet_id`")} " +
                "GROUP BY i.`InvNo` ORDER BY MAX(i.`Date`) DESC";
            await foreach (var (invNo, bill, supplier, date, qty) in PelbeVanDb.MySQLStreamAsync(sql, r =>
                (
                    PelbeVanDb.SafeStr(r, "InvNo"),
                    PelbeVanDb.SafeStr(r, "BillNo"),
                    PelbeVanDb.SafeStr(r, "Supplier"),
                    r.IsDBNull(r.GetOrdinal("Date")) ? DateTime.MinValue : r.GetDateTime("Date"),
                    PelbeVanDb.SafeDouble(r, "Qty")
                )))
            {
                // A purchase with no receipt has 0 received. Example: Qty 5 and free 1, both with
                // convert 12, give 72; 60 received leaves 12 pending.
                var pending = qty - received.GetValueOrDefault(invNo);
                // Fully received purchases, or ones within rounding residue, are left out of the
                // pick list.
                if (pending <= 0.0001) continue;
                var billPart = string.IsNullOrWhiteSpace(bill) ? "" : $"  ·  Bill {bill}";
                list.Add(new GrnPickItem
                {
                    InvNo = invNo,
                    Title = invNo + "  ·  " + supplier,
                    Subtitle = $"{date:dd-MMM-yyyy}{billPart}  ·  {Math.Round(pending, 3)} to receive"
                });
            }
            return list;
        }

        /// <summary>
        /// Opens a saved GRN in the goods receipt window for viewing.
        /// </summary>
        public static async Task OpenGoodsReceiptAsync(string grnNo)
        {
            var invlist = new InvetoryList { InvNo = grnNo, Data = new ObservableCollection<InvetoryItem>() };
            await PurchaseItemSelect(invlist, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);
            // An empty result means the number matched no saved receipt.
            if (invlist.Data == null || invlist.Data.Count == 0)
            {
                MessageBox2.GetService().ShowN("No items found for this goods receipt note.", "", 2);
                return;
            }
            invlist._invetorymore.IsConvertBill = false;
            invlist.Edit = true;
            invlist.SavePurBool = true;
            // Saved quantities are shown as the quantities being received.
            _ = invlist.Data.All(x => { x.UpdatedQty = x.Qty; x.QtyBool = true; return true; });
            await PelbeVanInventoryHelper2.GetService().ViewGoodsReceiptWindow(invlist);
        }

        /// <summary>
        /// Loads a saved GRN into the purchase view model, filling supplier, tax, buying
        /// price and unit from the item catalogue where the lines lack them.
        /// </summary>
        public static async Task<bool> LoadGrnIntoPurchaseAsync(InventoryVM vm, string grnInvNo)
        {
            var grn = new InvetoryList { InvNo = grnInvNo };
            await PurchaseItemSelect(grn, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);
            if (grn.Data == null || grn.Data.Count == 0)
            {
                MessageBox2.GetService().ShowN("No items found for this goods receipt note.", "", 2);
                return false;
            }

            // A receipt already turned into a bill is refused, so it cannot be billed twice.
            if (grn.ConvertedLpo)
            {
                MessageBox2.GetService().ShowN("This goods receipt is already billed.", "", 2);
                return false;
            }

            var catalog = ItemsModel._itemList?.ItemList;
            foreach (var line in grn.Data)
            {
                // A positive updated qty takes precedence over the stored qty.
                if (line.UpdatedQty > 0)
                {
                    line.Qty = line.UpdatedQty;
                }

                // Lines with no catalogue match keep their values unchanged.
                var catalogItem = catalog?.FirstOrDefault(i => i.uidx == line.uid);
                if (catalogItem is null) continue;

                if (string.IsNullOrEmpty(line.Supplier)) line.Supplier = catalogItem.Supplier;
                if (line.Tax <= 0) line.Tax = catalogItem.VAT;
                if (line.BuyingPriceDummy <= 0) line.BuyingPriceDummy = catalogItem.BuyingPrice;
                if (string.IsNullOrWhiteSpace(line.moredetails.UomString)) line.moredetails.UomString = catalogItem.Quantityin;
            }

            if (string.IsNullOrEmpty(grn.SupplierId) && !string.IsNullOrEmpty(grn.Supplier))
            {
                // When no supplier matches by name, the name itself is used as the id.
                grn.SupplierId = SupplierModel._SupplierList.Supplier
                    .FirstOrDefault(s => s.Supplier == grn.Supplier)?.SupplierId ?? grn.Supplier;
            }

            // The view model is cleared first so earlier lines and stock rows do not mix with the
            // receipt.
            vm.ClearData();
            vm.PreviousStockAvailable.Clear();
            await convertToInventory(grn, vm, PurchasePipelineMode.GoodsReceipt);
            // The loaded receipt is not treated as editing an existing purchase.
            vm.IsEdit = false;
            vm.OninvMoreChanged();
            return true;
        }
    }
}
