/*
 * Handles the purchasing side of the program against a MySQL database: purchase requisitions,
 * purchase orders (the lpo table), goods receipt notes (the goodsreceipt table), and purchases,
 * debit notes and damage rows in the inventory table, plus the reports built on them. Documents
 * are read into InvetoryList or InventoryVM objects, carried from one stage to the next through
 * convertToInventory and BuildFromPurchaseRequestAsync, and written back as one multi-statement
 * batch through PelbeVanDb. Loaders fill a view model's PreviousStockAvailable with the stock rows
 * a document already produced, and the save and disable paths compare or negate those rows before
 * calling UpdateStockAvailable. Shared static state is the IsSavingGR flag, which stops a second
 * goods receipt save from starting while one runs, and the _prev fields that let
 * OnItemBatchLocChanged skip repeated stock lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CollectionsGeneric = System.Collections.Generic;
using CollectionsObjectModel = System.Collections.ObjectModel;
using ZendeRix;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SupplierModel;
using static ZendeRix.Models.ItemsModel;
using CommunityToolkit.Mvvm.Input;
using System.Text;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;
using static ZendeRix.cs.PelbeVanHelper1;
using MySqlConnector;
using System.Collections.Concurrent;
using ZendeRix.Constants;
using static ZendeRix.Models.AccountsModel;
using ZendeRix.cs;
using Telegram.Bot.Types;
using System.Runtime.ExceptionServices;
using ClosedXML.Excel;
using static ZendeRix.cs.ZendeRixHelper;
using static ZendeRix.cs.PelbeVanItemHelper;
using static ZendeRix.cs.PelbeVanPrintHelper;
using CommunityToolkit.Mvvm.Messaging;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.Data;
using System.Text.Json;
using static ZendeRix.Models.ItemsModel;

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
        /// Selects purchase lines, aliased as i, that still wait for a goods receipt: rows not
        /// disabled, in Purchase mode, with valid JSON that marks them as stocked by GRN
        /// (StockByGrn is the text 'true') and with no GrnRef recorded yet. Both
        /// LoadPurchasesAwaitingGrnAsync and BuildFromPurchaseRequestAsync use it, so a change here
        /// moves both the picker list and the prefill together.
        /// </summary>
        private const string AwaitingGrnLineWhere =
            "i.`Ref` != 'Disable' " +
            "AND i.`Mode` = 'Purchase' " +
            "AND JSON_VALID(i.`moredetails`) " +
            "AND COALESCE(i.`moredetails`->>'$.StockByGrn','') = 'true' " +
            "AND COALESCE(i.`moredetails`->>'$.GrnRef','') = ''";

        /// <summary>
        /// Reserves the next voucher number for a purchase-side document. The mode is mapped to its
        /// voucher series, and GetInvoiceNo is called with true where GetTempPurchaseNo passes
        /// false. The pair holds the numeric id and the display number with the series' prefix and
        /// suffix applied to that id's text.
        /// </summary>
        public static async Task<(int, string)> SetPurchaseNo(PurchaseMode purchaseMode)
        {
            // Any mode not listed, such as Purchase or InterBranchPurchase, uses the purchase
            // series; for example StockAdjustment maps to stockadjust and PurchaseOrder to lpo.
            VoucherRefMode _mode = purchaseMode switch
            {
                PurchaseMode.Return => VoucherRefMode.debitnote,
                PurchaseMode.StockAdjustment => VoucherRefMode.stockadjust,
                PurchaseMode.Damage => VoucherRefMode.damage,
                PurchaseMode.GoodsReceipt => VoucherRefMode.goodsreceipt,
                PurchaseMode.PurchaseOrder => VoucherRefMode.lpo,
                _ => VoucherRefMode.purchase
            };

            // The returned number arrives as text and is converted to an int before the prefix and
            // suffix are applied, so both parts of the pair come from the same value.
            var _tempinvoiceno = ZendeRixHelper.ConvertToInt(await ZendeRixHelper.GetInvoiceNo(_mode, true));
            return (_tempinvoiceno, ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(_mode, _tempinvoiceno.ToString()));
        }

        /// <summary>
        /// Same mode-to-series mapping as SetPurchaseNo, but GetInvoiceNo is called with false.
        /// PrepareOrderForGrnAsync uses this number to stage an order before the goods receipt is
        /// saved.
        /// </summary>
        public static async Task<(int, string)> GetTempPurchaseNo(PurchaseMode purchaseMode)
        {
            // The mapping must stay identical to SetPurchaseNo's so a temporary number and the
            // number reserved later come from the same series.
            VoucherRefMode _mode = purchaseMode switch
            {
                PurchaseMode.Return => VoucherRefMode.debitnote,
                PurchaseMode.StockAdjustment => VoucherRefMode.stockadjust,
                PurchaseMode.Damage => VoucherRefMode.damage,
                PurchaseMode.GoodsReceipt => VoucherRefMode.goodsreceipt,
                PurchaseMode.PurchaseOrder => VoucherRefMode.lpo,
                _ => VoucherRefMode.purchase
            };

            // The numeric part is parsed from the returned text before formatting, as in
            // SetPurchaseNo.
            var _tempinvoiceno = ZendeRixHelper.ConvertToInt(await ZendeRixHelper.GetInvoiceNo(_mode, false));
            return (_tempinvoiceno, ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(_mode, _tempinvoiceno.ToString()));
        }

        /// <summary>
        /// Rebuilds the requisition list for a date range. It first reads one row per requisition
        /// number, then loads each requisition in full through PurchaseRequisitionSingle, so every
        /// listed requisition costs one extra query. Any exception is shown in an error box and the
        /// list keeps whatever was added before it.
        /// </summary>
        public static async Task LoadRequisitionList(InventoryListModel _inventoryList, string datefrom = "", string dateto = "")
        {
            try
            {
                // Clears earlier results so a reload does not append to the previous list.
                _inventoryList.Dispose();
                // Both dates are escaped with MEs and quoted as given, so the caller must pass
                // them in a form the Date column can compare against.
                string dateWhere = $" Date BETWEEN '{PelbeVanDb.MEs(datefrom)}' AND '{PelbeVanDb.MEs(dateto)}' ";
                // Requisitions whose Status in moredetails is 'Disable' are left out; a missing
                // Status counts as an empty string and is kept.
                string notDisable = $" AND COALESCE(moredetails->>'$.Status','') != 'Disable' ";
                // Grouping by PurchaseReqNo gives one row per requisition, ordered by date and
                // then number; only the number is read from each row.
                string sql = "SELECT * FROM purchaserequesition WHERE " + dateWhere + notDisable + PelbeVanBranchScope.And("`outlet_id`") + " GROUP BY PurchaseReqNo ORDER BY `Date`, PurchaseReqNo";

                // The inner data context is cleared as well as the list itself before streaming
                // starts.
                _inventoryList.InventoryDtx.Dispose();

                // Each streamed row carries just the requisition number, which is then used to
                // fetch that requisition's lines.
                await foreach (var sdr in PelbeVanDb.MySQLStreamAsync<Purchaserequesition>(sql, r => new Purchaserequesition
                {
                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                }))
                {
                    // Loads all lines and the supplier of this requisition in a second query.
                    var listData = await PurchaseRequisitionSingle(sdr.PurchaseReqNo.ToString());
                    // Serial numbers follow the current count: with two requisitions already
                    // listed, the next one gets 3.
                    listData.SerialNo = (_inventoryList.invetorylists?.Count ?? 0) + 1;
                    _inventoryList.AddInventoryList(listData);
                }
            }
            catch (Exception ex)
            {
                // Failures end the load quietly apart from this message box; nothing is rethrown.
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Loads every line of one requisition into the given InvetoryList. The list's scratch item
        /// _invetoryitem is filled for each row, a shallow copy is added, and the scratch item is
        /// cleared for the next row. The edit flag is set before loading so the list knows how it
        /// will be used.
        /// </summary>
        public static async Task LoadRequisition(InvetoryList _inventoryList, string id, bool edit)
        {
            try
            {
                // Clears the list first so lines from an earlier requisition do not remain.
                _inventoryList.Dispose();
                _inventoryList.Edit = edit;
                // The requisition number is escaped with MEs before it is quoted into the query.
                string sql1 = "SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '" + PelbeVanDb.MEs(id) + "'";
                // Each row is mapped with its moredetails JSON; a null or unreadable value becomes
                // a new more_details object, so later code can read suppId without a null check on
                // Moredetails.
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

                // Header fields are overwritten on every row, so after the loop Date and
                // PurchaseReqNo hold the values of the last row read.
                await foreach (var x in sdr1)
                {
                    // The date goes through ToString and Parse; the fallback text is only used if
                    // ToString returns null.
                    _inventoryList.Date = DateTime.Parse(x.Date.ToString() ?? "0001-01-01");
                    _inventoryList.PurchaseReqNo = x.PurchaseReqNo.ToString() ?? "";
                    _inventoryList._invetoryitem.Itemuid = x.Uid.ToString() ?? "";
                    _inventoryList._invetoryitem.NewItemname = x.Itemname.ToString() ?? "";
                    _inventoryList._invetoryitem.Qty = ZendeRixHelper.ToDouble(x.Qty.ToString() ?? "0");
                    // The supplier is taken only while the list has no SupplierId yet, so the
                    // first row that supplies one decides it.
                    if (string.IsNullOrEmpty(_inventoryList.SupplierId))
                    {
                        // The column SupplierId is preferred; the moredetails suppId is used only
                        // when that value is null.
                        _inventoryList.SupplierId = x.SupplierId ?? x.Moredetails?.suppId ?? "";
                        _inventoryList.Supplier = x.Supplier ?? "";
                    }
                    // A shallow copy is added so the scratch item can be cleared and refilled for
                    // the next row.
                    _inventoryList.AddData(_inventoryList._invetoryitem.ShallowCopy());
                    _inventoryList._invetoryitem.Dispose();
                    // ChengeData is called after every added line.
                    _inventoryList.ChengeData();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Marks a whole requisition as disabled after the user confirms. It is async void, so
        /// callers cannot await it, and any exception is caught and shown here. Returns at once for
        /// a null list.
        /// </summary>
        public static async void PurchaseReqDisable(InvetoryList _inventoryList)
        {
            try
            {
                if (_inventoryList is null)
                {
                    return;
                }
                string sql = "";
                // Nothing is changed unless the user answers Yes.
                MessageBoxResult pw = await MessageBox2.GetService().ShowMD("Are you sure this item was Disable", " " + _inventoryList.PurchaseReqNo + " Disable?", MessageBoxButton.YesNo, MessageBoxImage.None, false);

                if (pw == MessageBoxResult.Yes)
                {
                    // All is used as a loop here: the lambda returns true, so every line is
                    // visited.
                    _inventoryList.Data.All(x =>
                    {
                        // Each line's moredetails gets Status 'Disable' and is serialized with the
                        // shared JSON settings.
                        x.moredetails.Status = "Disable";
                        var moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(x.moredetails, ZendeRixHelper.JsonSettings);
                        // The UPDATE is keyed by requisition number only, so each statement
                        // rewrites moredetails on every row of the requisition, and the JSON of
                        // the last line visited is what those rows hold at the end.
                        sql = $" UPDATE purchaserequesition SET moredetails = '{PelbeVanDb.MEs(moredetails)}' WHERE PurchaseReqNo = '{PelbeVanDb.MEs(_inventoryList.PurchaseReqNo)}' ";
                        // The returned task is not awaited, so the updates are started in turn
                        // without waiting for each one to finish.
                        RunPurchaseReqDisableQuery(sql);
                        return true;
                    });

                    // A user log entry records the requisition number, its total and the Disable
                    // activity.
                    await PelbeVanItemHelper.InsertUserLogs(_inventoryList.PurchaseReqNo, _inventoryList.totalSum, "Purchase Requisition", "purchaserequesition", "Disable");

                    // RequiDisable is raised only after the log entry is written.
                    _inventoryList.RequiDisable = true;
                }
            }
            catch (Exception ex)
            {

                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Runs one statement through MySQLWorkAsync; PurchaseReqDisable calls it once per line.
        /// </summary>
        private static async Task RunPurchaseReqDisableQuery(string sql)
        {
            await PelbeVanDb.MySQLWorkAsync(sql);
        }

        /// <summary>
        /// Splits one list into one InvetoryList per distinct supplier, in the order each supplier
        /// first appears. For example, lines A (S1), B (S2) and C (S1) give two lists: S1 holding
        /// copies of A and C, and S2 holding a copy of B. On error the lists built so far are
        /// returned.
        /// </summary>
        public static List<InvetoryList> LoadLpo(InvetoryList inventorylist)
        {
            List<InvetoryList> lpos = new();
            try
            {
                // Distinct keeps the first-seen order of supplier names; a null supplier forms its
                // own group.
                List<string> suppliers = inventorylist.Data.Select(x => x.Supplier).Distinct().ToList();
                foreach (var _item in suppliers)
                {
                    InvetoryList il = new();
                    il.Supplier = _item;
                    // ToList takes a snapshot of the matching lines before copying them into the
                    // supplier's list.
                    foreach (var item in inventorylist.Data.Where(x => x.Supplier == _item).ToList())
                    {
                        il.Data.Add(item.ShallowCopy());
                    }
                    // A shallow copy of the supplier list is stored, and a fresh il is created for
                    // the next supplier.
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

        /// <summary>
        /// Static flag shared by both goods receipt save paths; while it is true, SaveGoodsReceipt
        /// and SaveGoodsRecieptAsync return false without saving.
        /// </summary>
        public static bool IsSavingGR
        {
            get
            {
                return _isSavingGR;
            }
            set
            {
                // Assigning the value it already holds does nothing.
                if (_isSavingGR == value) return;
                _isSavingGR = value;
            }
        }

        /// <summary>
        /// Entry point for saving a goods receipt. A second call made while a save is running
        /// returns false at once; otherwise the flag is raised, SaveGoodsReceiptCore does the work,
        /// and the flag is lowered in finally, so a thrown exception does not leave it set.
        /// </summary>
        public static async Task<bool> SaveGoodsReceipt(InvetoryList _invetorylist, bool printAfterSave = false)
        {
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
            // Totals received quantity per uid; for example two received rows for uid X with 4 and
            // 6 give X → 10. Null uids are grouped under an empty key.
            var left = received.GroupBy(r => r.UID ?? "")
                               .ToDictionary(g => g.Key, g => g.Sum(r => r.Stock_in), StringComparer.Ordinal);
            // The candidates are copied with ToList because rows are removed from previous inside
            // the loop; rows with no positive hold are not touched.
            foreach (var row in previous.Where(r => r.Stock_in_hold > 0).ToList())
            {
                var uid = row.UID ?? "";
                // Reads the hold currently stored for the same uid, location, variant and batch;
                // when no stock row matches, COALESCE makes it 0.
                var stockInHold = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT COALESCE(MAX(`stock_in_hold`),0) FROM `stock_available` WHERE `uid` = '{PelbeVanDb.MEs(uid)}' " +
                    $"AND `loc_id` = '{PelbeVanDb.MEs(row.Loc_id ?? "")}' AND `variant_id` = '{PelbeVanDb.MEs(row.Variant_id ?? "")}' " +
                    $"AND `batch_id` = '{PelbeVanDb.MEs(row.Batch_id ?? "")}'"));
                // The kept hold is the smallest of what is still unassigned for the uid, the row's
                // own hold and the stored hold, floored at 0. Example: X received 10, two rows
                // holding 6 and 8 with the same stored values; the first keeps 6 and leaves 4, the
                // second keeps 4 and leaves 0.
                var hold = Math.Max(0, Math.Min(left.GetValueOrDefault(uid), Math.Min(row.Stock_in_hold, stockInHold)));
                // The assigned amount is taken off the uid's balance so later rows of the same uid
                // only share what is left.
                left[uid] = left.GetValueOrDefault(uid) - hold;
                // Anything at or below 0.0001 counts as zero, so floating-point leftovers do not
                // keep a row alive; such rows are removed from previous.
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
            // The location is read from moredetails; a null more gives an empty location and
            // batch. Variant_id is not set on the returned row.
            var loc = more?.LocationId ?? "";
            // Example: a LocationId of "3" becomes "LC_3", "LC_3" stays as it is, and an empty id
            // stays empty.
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
            // A null list or a list with no Data counts as nothing left to receive.
            if (list?.Data == null) return false;
            // Iterates a snapshot because lines are removed from list.Data inside the loop.
            var lines = list.Data.ToList();
            foreach (var x in lines)
            {
                // OrderRemainingQty is taken as the quantity still to receive; for example 0
                // removes the line, and 3 sets UpdatedQty to 3 and QtyBool to true.
                var received = x.OrderRemainingQty;
                if (received <= 0) list.Data.Remove(x);
                else { x.UpdatedQty = received; x.QtyBool = true; }
            }
            // True only if at least one line remains after the removals.
            return list.Data.Count > 0;
        }

        /// <summary>
        /// Stages an order for goods receipt: the order number becomes the previous invoice,
        /// the list is flagged as converted and gets a temporary goods receipt number.
        /// </summary>
        public static async Task PrepareOrderForGrnAsync(InvetoryList? list)
        {
            // Does nothing for a null list or one with no order number.
            if (list == null || string.IsNullOrEmpty(list.InvNo)) return;
            // The order number must be copied into PrevInv before InvNo is replaced below,
            // otherwise the link to the order would be lost.
            list._invetorymore.PrevInv = list.InvNo;
            list._invetorymore.IsConvertBill = true;
            (list.InvId, list.InvNo) = await GetTempPurchaseNo(PurchaseMode.GoodsReceipt);
        }

        /// <summary>
        /// Counts distinct live goods receipt numbers whose lines point at the given purchase
        /// through GrnPurchaseRef; notes marked Disabled are left out by GrnLiveWhere.
        /// </summary>
        public static async Task<int> CountGrnsForPurchaseAsync(string purchaseInvNo)
        {
            // The purchase number is escaped with MEs before it is quoted into the query.
            var sql = $"SELECT COUNT(DISTINCT InvNo) FROM `goodsreceipt` " +
                      $"WHERE {GrnLiveWhere} " +
                      $"AND COALESCE(`moredetails`->>'$.GrnPurchaseRef','') = '{PelbeVanDb.MEs(purchaseInvNo)}'";
            var count = await PelbeVanDb.MySQLStringAsync(sql);
            // The count comes back as text and is converted to an int.
            return ZendeRixHelper.ConvertToInt(count);
        }

        // True when a live purchase already carries this bill number (returns, damage and
        // opening stock excluded), optionally ignoring one invoice.
        public static async Task<bool> PurchaseBillNoExistsAsync(string billNo, string? excludeInvNo = null)
        {
            // A blank or whitespace bill number never counts as a duplicate, and no query is run.
            if (string.IsNullOrWhiteSpace(billNo))
                return false;

            // The bill number is passed as a parameter and trimmed, and the column is trimmed too,
            // so " B12 " and "B12" match.
            var p = new Dictionary<string, object?> { ["@bill"] = billNo.Trim() };
            var excludeClause = "";
            // The exclusion lets an invoice being edited keep its own bill number without being
            // reported as a duplicate of itself.
            if (!string.IsNullOrWhiteSpace(excludeInvNo))
            {
                excludeClause = " AND `InvNo` <> @exclude ";
                p["@exclude"] = excludeInvNo.Trim();
            }

            // Rows that are blank, marked Damage, disabled or returns, in Return, Damage or
            // OpeningStock mode, or on the OP_1 supplier do not count. The default result is an
            // empty string when no row matches.
            var exists = await PelbeVanDb.MySQLStringAsync(
                "SELECT 1 FROM `inventory` WHERE TRIM(`BillNo`) = @bill " +
                "AND IFNULL(TRIM(`BillNo`), '') <> '' AND `BillNo` <> 'Damage' AND IFNULL(`Ref`, '') NOT IN ('Disable', 'Return') " +
                "AND IFNULL(`Mode`, '') NOT IN ('Return', 'Damage', 'OpeningStock') AND IFNULL(`SupplierId`, '') <> 'OP_1' " +
                excludeClause + " LIMIT 1", p, "");
            // Any non-empty result means a matching row exists.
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
            // Sums received quantity per purchase over live goods receipts that carry a
            // GrnPurchaseRef; receipts without one are ignored.
            var receivedSql =
                "SELECT `moredetails`->>'$.GrnPurchaseRef' AS `Ref`, SUM(`Qty`) AS `Qty` " +
                $"FROM `goodsreceipt` WHERE {GrnLiveWhere} AND COALESCE(`moredetails`->>'$.GrnPurchaseRef','') != '' " +
                "GROUP BY `Ref`";
            // The dictionary ignores case, so a purchase number differing only in letter case
            // finds the same received total.
            await foreach (var (refNo, qty) in PelbeVanDb.MySQLStreamAsync(receivedSql, r =>
                (PelbeVanDb.SafeStr(r, "Ref"), PelbeVanDb.SafeDouble(r, "Qty"))))
                received[refNo] = qty;

            // Purchases are added newest first, following the query's ORDER BY.
            var list = new List<GrnPickItem>();
            // Pending per purchase = its base-unit line qty less what has been received.
            var sql =
                "SELECT i.`InvNo`, MAX(i.`BillNo`) AS `BillNo`, MAX(i.`Supplier`) AS `Supplier`, " +
                $"MAX(i.`Date`) AS `Date`, SUM({PurchaseLineBaseQtySql}) AS `Qty` " +
                "FROM `inventory` i " +
                $"WHERE {AwaitingGrnLineWhere}{PelbeVanBranchScope.And("i.`outlet_id`")} " +
                "GROUP BY i.`InvNo` ORDER BY MAX(i.`Date`) DESC";
            // Each purchase row brings its bill, supplier, latest date and base-unit quantity; a
            // null date becomes DateTime.MinValue.
            await foreach (var (invNo, bill, supplier, date, qty) in PelbeVanDb.MySQLStreamAsync(sql, r =>
                (
                    PelbeVanDb.SafeStr(r, "InvNo"),
                    PelbeVanDb.SafeStr(r, "BillNo"),
                    PelbeVanDb.SafeStr(r, "Supplier"),
                    r.IsDBNull(r.GetOrdinal("Date")) ? DateTime.MinValue : r.GetDateTime("Date"),
                    PelbeVanDb.SafeDouble(r, "Qty")
                )))
            {
                // Pending is the purchase's base-unit quantity less what goods receipts recorded;
                // for example 2 boxes at a conversion of 6 (12 units) less 5 received leaves 7.
                var pending = qty - received.GetValueOrDefault(invNo);
                // Purchases with 0.0001 or less pending are fully received and are not offered.
                if (pending <= 0.0001) continue;
                // The bill part is left out of the subtitle when the purchase has no bill number.
                var billPart = string.IsNullOrWhiteSpace(bill) ? "" : $"  ·  Bill {bill}";
                // The subtitle shows the date, the bill and the pending quantity rounded to three
                // places, such as "7 to receive".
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
            // Starts from an empty list keyed by the GRN number; PurchaseItemSelect fills it from
            // the goodsreceipt table.
            var invlist = new InvetoryList { InvNo = grnNo, Data = new ObservableCollection<InvetoryItem>() };
            await PurchaseItemSelect(invlist, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);
            // A note with no lines is reported and the window is not opened.
            if (invlist.Data == null || invlist.Data.Count == 0)
            {
                MessageBox2.GetService().ShowN("No items found for this goods receipt note.", "", 2);
                return;
            }
            // The note opens as an edit of itself, not as a conversion, with saving allowed.
            invlist._invetorymore.IsConvertBill = false;
            invlist.Edit = true;
            invlist.SavePurBool = true;
            // Each line's received quantity is set to its saved quantity, so the window shows what
            // the note already records.
            _ = invlist.Data.All(x => { x.UpdatedQty = x.Qty; x.QtyBool = true; return true; });
            await PelbeVanInventoryHelper2.GetService().ViewGoodsReceiptWindow(invlist);
        }

        /// <summary>
        /// Loads a saved GRN into the purchase view model, filling supplier, tax, buying
        /// price and unit from the item catalogue where the lines lack them.
        /// </summary>
        public static async Task<bool> LoadGrnIntoPurchaseAsync(InventoryVM vm, string grnInvNo)
        {
            // Reads the saved note through the same loader as OpenGoodsReceiptAsync before turning
            // it into a purchase.
            var grn = new InvetoryList { InvNo = grnInvNo };
            await PurchaseItemSelect(grn, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);
            if (grn.Data == null || grn.Data.Count == 0)
            {
                MessageBox2.GetService().ShowN("No items found for this goods receipt note.", "", 2);
                return false;
            }

            // A note already converted into a bill is refused, so it cannot be billed twice.
            if (grn.ConvertedLpo)
            {
                MessageBox2.GetService().ShowN("This goods receipt is already billed.", "", 2);
                return false;
            }

            // When the catalogue is not loaded, the null-conditional lookup below finds nothing
            // and the lines keep their own values.
            var catalog = ItemsModel._itemList?.ItemList;
            foreach (var line in grn.Data)
            {
                // A received quantity above zero replaces the line quantity, so the purchase bills
                // what was received.
                if (line.UpdatedQty > 0)
                {
                    line.Qty = line.UpdatedQty;
                }

                // Lines whose uid has no catalogue entry are passed through unchanged.
                var catalogItem = catalog?.FirstOrDefault(i => i.uidx == line.uid);
                if (catalogItem is null) continue;

                // Only empty or non-positive values are filled in; for example a line with tax 5
                // keeps it even if the catalogue says 12.
                if (string.IsNullOrEmpty(line.Supplier)) line.Supplier = catalogItem.Supplier;
                if (line.Tax <= 0) line.Tax = catalogItem.VAT;
                if (line.BuyingPriceDummy <= 0) line.BuyingPriceDummy = catalogItem.BuyingPrice;
                if (string.IsNullOrWhiteSpace(line.moredetails.UomString)) line.moredetails.UomString = catalogItem.Quantityin;
            }

            // The supplier id is looked up by exact name; if no supplier matches, the name itself
            // is used as the id.
            if (string.IsNullOrEmpty(grn.SupplierId) && !string.IsNullOrEmpty(grn.Supplier))
            {
                grn.SupplierId = SupplierModel._SupplierList.Supplier
                    .FirstOrDefault(s => s.Supplier == grn.Supplier)?.SupplierId ?? grn.Supplier;
            }

            // The view model and its previous stock rows are cleared so nothing from an earlier
            // document mixes with this note.
            vm.ClearData();
            vm.PreviousStockAvailable.Clear();
            // Converting in GoodsReceipt mode lets lines saved with GrnStockIn carry StockByGrn
            // and the GRN number into the purchase.
            await convertToInventory(grn, vm, PurchasePipelineMode.GoodsReceipt);
            // IsEdit is set to false after conversion, overriding the value convertToInventory
            // copies from the note, so the purchase is saved as a new document.
            vm.IsEdit = false;
            vm.OninvMoreChanged();
            return true;
        }
    
        /// <summary>
        /// Builds the purchase report for the search settings. Filter fragments are assembled
        /// first, then an inner query is chosen by tax type (with an optional UNION ALL of
        /// returns), wrapped by an outer query that adds document details and summed payments, and
        /// the rows are streamed into the report model. Errors go to the debug message, not an
        /// error box.
        /// </summary>
        public static async Task LoadPurchaseReport(PurchaseReportVM ReportModel)
        {
            string range = "";
            string pymnt = "";
            string supp = "";
            string obr = "";
            string billno = "";
            try
            {
                // A multi-supplier pick is used only when "All" is not ticked and at least one
                // entry was selected.
                if ((!ReportModel.PurchaseSear.AllSupplierSelect) && (ReportModel.PurchaseSear.SelectSupplierList.Count > 0))
                {
                    // Blank entries are dropped and each value is escaped and quoted for the IN
                    // list.
                    IEnumerable<string> SupplierId = ReportModel.PurchaseSear.SelectSupplierList.Where(s => !string.IsNullOrWhiteSpace(s)) // remove blanks
                        .Select(s => $"'{PelbeVanDb.MEs(s)}'");
                    string splitedSupplistlist = string.Join(", ", SupplierId);
                    if (!string.IsNullOrEmpty(splitedSupplistlist))
                    {
                        // Each selected value is tried as both an id and a name, on the inventory
                        // row and on the joined supplier, because the selection list may hold
                        // either.
                        supp = $" AND (i.`SupplierId` IN ({splitedSupplistlist}) OR i.`Supplier` IN ({splitedSupplistlist}) OR s.`SupplierId` IN ({splitedSupplistlist}) OR s.`Supplier` IN ({splitedSupplistlist})) ";
                    }
                }
                else
                {
                    // Without a multi-pick, a single typed supplier is matched the same four ways;
                    // an empty one adds no filter.
                    if (!(string.IsNullOrEmpty(ReportModel.PurchaseSear.Supplier)))
                    {
                        string supplier = PelbeVanDb.MEs(ReportModel.PurchaseSear.Supplier);
                        supp = $" AND (i.`SupplierId` = '{supplier}' OR i.`Supplier` = '{supplier}' OR s.`SupplierId` = '{supplier}' OR s.`Supplier` = '{supplier}') ";
                    }
                    else
                        supp = "";
                }
                // Limits rows to the branch scope used for reports.
                obr = PelbeVanBranchScope.ReportAnd("i.`outlet_id`");
                if (!string.IsNullOrEmpty(ReportModel.PurchaseSear.SearchBill))
                {
                    string searchKeyword = PelbeVanDb.MEs(ReportModel.PurchaseSear.SearchBill.Trim());
                    // The search text is trimmed and must equal the bill number, the invoice id or
                    // the invoice number exactly; partial text finds nothing.
                    billno = $" AND ((i.`BillNo` = '{searchKeyword}') OR (i.`InvId` = '{searchKeyword}') OR (i.`InvNo` = '{searchKeyword}')) ";
                }
                string costCent = "";
                if (!(string.IsNullOrEmpty(ReportModel.PurchaseSear.CostCentre)))
                {
                    string costCentre = PelbeVanDb.MEs(ReportModel.PurchaseSear.CostCentre);
                    // The cost centre test reads the tt alias, the document details joined inside
                    // each inner query.
                    costCent = $" AND COALESCE(tt.`Moredetails`->>'$.cost_center','') = '" + costCentre + "'";
                }
                // Stock adjustments are excluded unless the search asks for them.
                string Stockadjust = $" AND i.`Mode` !='StockAdjustment' ";
                if (ReportModel.PurchaseSear.StockAdjustment == true)
                    Stockadjust = $"";
                // "All" in any letter case turns the payment filter off; otherwise PayX.ccc must
                // equal the chosen method.
                if (!(ReportModel.PurchaseSear.PaymentMethod.ToLower() == "all"))
                {
                    pymnt = " AND COALESCE(tt.MoreDetails->>'$.PayX.ccc') = '" + PelbeVanDb.MEs(ReportModel.PurchaseSear.PaymentMethod) + "' ";
                }
                // VAT setups report one tax amount column; other setups build a text column
                // splitting tax into SGST, CGST and IGST. Both use a date range from the start of
                // DateFrom to the last tick of DateTo, so the whole end day is included.
                if (ZendeRix.Models.Sealed.PelbevanPref._govRules.TaxType == "VAT")
                {
                    // Total is price times quantity less the line discount. GTotal scales quantity
                    // by the CftCalc dimension factor (1 when absent), removes free quantity, then
                    // adds tax on that amount.
                    range = $"SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`, i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, s.`GST` AS 'TRno', " +
                        $"ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Cess/100),2)  as 'CessAmt', " +
                        $" ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'Tax', ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+" +
                        $"((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100),2) AS 'GTotal', " +
                        $"`Discount`,sum(itemDiscount)  AS 'Disc',`Additional`,`InvId` AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc') AS 'Payment'\r\n" +
                            $"FROM `inventory` i \r\n" +
                            $"LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n" +
                            $"LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n" +
                            $"LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                        $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND  " +
                        $"'{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" +
                        $" AND i.`Mode` != 'Damage' AND `Ref` != 'Disable' \r\n" +
                        costCent + pymnt + supp + obr + billno + Stockadjust +
                        "\r\nAND (`Ref` != 'Return') and (i.`Mode` != 'Return') " +
                        " AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1'" +
                        " GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";
                    // With returns requested, return rows are appended with GrandTotal and cess
                    // negated, so they offset purchases when totals are summed.
                    if (ReportModel.PurchaseSear.ReturnItems == true)
                    {
                        range = range + $" UNION ALL \r\n" +
                        $"SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`, i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, s.`GST` AS 'TRno',ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',\r\n" +
                        "ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Cess/100) * -1,2) as 'CessAmt',  ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'Tax',\r\n" +
                        "ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1 ,2) AS 'GTotal',\r\n" +
                        $"`Discount`,SUM(`itemDiscount`)  AS 'Disc',`Additional`,`InvId` AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc') AS 'Payment'\r\n" +
                                 $"FROM `inventory` i \r\n" +
                                  $"LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n" +
                                    $"LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n" +
                                $"LEFT OUTER JOIN moredetails tt ON i.InvId = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                        $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}'" +
                                $"\r\nAND `BillNo` != 'Damage' AND `Ref` != 'Disable' " +
                        costCent + pymnt + supp + obr + billno + Stockadjust +
                        "\r\nAND (`Ref` = 'Return') AND (i.`Mode` = 'Return') and i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' " +
                        " GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";
                    }
                }
                else
                {
                    // When the details do not mark the shipment as interstate, half the tax is
                    // shown as SGST and half as CGST with IGST 0; when interstate, the full tax is
                    // IGST. For example 100 of tax shows SGST 50, CGST 50, IGST 0.
                    range = $"SELECT `Date` AS 'Date',i.`Ref`, i.`InvNo`,  i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`,\r\n" +
                                $"ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',\r\n" +
                                $"ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM(((ItemBuyingPrice*(i.Qty))-itemDiscount)*Cess/100),2) AS 'CessAmt'," +
                                $"CONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty))-itemDiscount)*Tax/100)*0.5),2), 0) ,'  CGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true'," +
                                $"ROUND(SUM((((ItemBuyingPrice*(i.Qty))-itemDiscount)*Tax/100)*0.5),2), 0) , '  IGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2), 0) )  AS 'Tax'," +
                                $"ROUND(SUM((ItemBuyingPrice*((i.Qty))-itemDiscount)+((ItemBuyingPrice*((i.Qty)))-itemDiscount)*Tax/100) ,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount',SUM(`itemDiscount`)  AS 'Disc'," +
                                $"COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment'\r\n" +
                                           $"FROM `inventory` i \r\n" +
                                             $"LEFT OUTER JOIN  supplier s ON i.SupplierId = s.SupplierId \r\n" +
                                            $"LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n" +
                                            $"LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                                $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}' AND `BillNo` != 'Damage' AND `Ref` != 'Disable'\r\n" +
                                costCent + pymnt + supp + obr + billno + Stockadjust +
                                $"\r\n AND (`Ref` != 'Return') and (i.`Mode` != 'Return') " +
                                " AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1'" +
                                " GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId` ";
                    // The non-VAT return rows mirror the purchase block with the tax split worked
                    // on quantity less free, and GTotal and cess negated.
                    if (ReportModel.PurchaseSear.ReturnItems == true)
                    {
                        range = range + $" UNION ALL \r\n" +
                                        $"SELECT `Date` AS 'Date',i.`Ref`,i.`InvNo`,  i.`BillNo`,i.`Supplier`, i.`SupplierId`,s.`ShopName`, \r\n" +
                                        $"   ROUND(SUM((ItemBuyingPrice*i.Qty)-itemDiscount),2) AS 'Total',ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2) AS 'TaxAmt',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Cess/100) * -1,2) AS 'CessAmt'," +
                                        $"    CONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0) ,'  CGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true'," +
                                        $"    ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0), '  IGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*i.Qty)-itemDiscount)*Tax/100),2), 0) )  AS 'Tax'," +
                                        $"    ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount', SUM(`itemDiscount`) AS 'Disc'," +
                                        $"COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment'\r\n" +
                                        $"FROM `inventory` i \r\n" +
                                        $"LEFT OUTER JOIN supplier s ON i.SupplierId = s.SupplierId \r\n" +
                                        $"LEFT OUTER JOIN items it ON i.`uid` = it.`uid`\r\n" +
                                        $"LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo AND tt.Table='inventory' AND tt.`mode` = 'purchase'\r\n" +
                                        $"WHERE `Date` BETWEEN '{ReportModel.PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{ReportModel.PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}' AND `BillNo` != 'Damage' AND `Ref` != 'Disable' \r\n" +
                                        costCent + pymnt + supp + obr + billno + Stockadjust +
                                        "\r\nAND (`Ref` = 'Return') and (i.`Mode` = 'Return') AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId`  ";
                    }
                }

                // TotalAmount uses the stored document Total when it is not zero, negated for
                // return references; otherwise it is GTotal plus shipment and additional charges
                // less round-off, negated. The @a variable numbers the rows from 1.
                string sqlQuery = " SELECT @a:=@a+1 AS 'serialnumber', `Date` AS 'Date', `Ref` AS 'Ref', s.`InvNo`, `IID` AS 'ID', `Total` AS 'Total', `BillNo` AS 'BillNo', `Supplier` AS 'Supplier', `SupplierId` AS 'SupplierId', \r\n" +
                                    $"`ShopName` AS 'ShopName', `TaxAmt` AS 'TaxAmt',`CessAmt` as 'CessAmt', `Additional` AS 'Additional', `Tax` AS 'Tax', COALESCE(m.moredetails->>'$.Discound', '') AS 'Discount', \r\n" +
                                    $"`Payment` AS 'Payment', `GTotal` AS 'GTotal', if(COALESCE(m.moredetails->>'$.Total', '') != 0,  CASE \r\n        WHEN ref = 'return' THEN \r\n            COALESCE(m.moredetails->>'$.Total', 0) * -1\r\n        ELSE \r\n            COALESCE(m.moredetails->>'$.Total', 0) * 1\r\n    END , ROUND((`GTotal`\r\n+ COALESCE(m.`MoreDetails`->>'$.Shipment',0) + COALESCE(m.`MoreDetails`->>'$.Additional',0)- COALESCE(m.MoreDetails->>'$.Roundoff',0)) * -1)) AS 'TotalAmount', \r\n" +
                                    $"`Disc` AS 'Disc', COALESCE(m.`MoreDetails`->>'$.Shipment',0) AS 'Freight', COALESCE(m.`MoreDetails`->>'$.Additional',0) AS 'AddOn', COALESCE(m.MoreDetails->>'$.Roundoff',0) AS 'Roundoff', \r\n" +
                                    $"IF(COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') != '', COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') , COALESCE(m.`MoreDetails`->>'$.ccc','')) AS 'PaymentMethod', COALESCE(t.PaidAmt, 0) AS 'PaidAmt' ";

                // Each row joins the details of its own kind (adjustments, returns and purchases share numbers).
                string additionalClause = " m.`mode` = CASE s.`Ref` WHEN 'Stock Adjustment' THEN 'StockAdjustment' WHEN 'Return' THEN 'PurchaseReturn' ELSE 'purchase' END";
                // Payments are summed per Reference before the join, so several payments for one
                // bill do not duplicate report rows. A bill with no payment shows PaidAmt 0; a purchase
                // takes none of the debit note legs of its number, nor an adjustment the purchase's.
                sqlQuery = $"{sqlQuery} FROM (SELECT @a:= 0) AS a, ({range}) s\r\n" +
                                    $"LEFT OUTER JOIN `moredetails` m ON s.`InvNo` = m.`RefNo` AND m.Table='inventory' AND {additionalClause}\r\n" +
                                    $"LEFT OUTER JOIN (SELECT SUM(`Amount`) AS 'PaidAmt', `Reference`, `Type`, `PelbevanRef` = 'PurchaseReturn' AS 'IsReturn' FROM acctransaction WHERE `Type`='Purchase' GROUP BY `Reference`, `Type`, `IsReturn`) t ON t.`Reference` = s.`InvNo` AND t.`IsReturn` = (s.`Ref` = 'Return') AND s.`Ref` != 'Stock Adjustment' " +
                                    $" {(ReportModel.PurchaseSear.StockAdjustment ? "" : "WHERE s.Ref != 'Stock Adjustment'")} ORDER BY  s.IID , s.Date ASC ; ";

                // Clears the report before streaming so rows from an earlier search do not remain.
                ReportModel.inventoryReportModels.Clear();
                int slno = 1;
                bool rowCount = false;
                // Rows are read into an intermediate record first, then copied into report models
                // below.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync<ZendeRix.Models.Sealed.PurchaseClasses.InvoiceReportRow>(
                    sqlQuery,
                    r => new ZendeRix.Models.Sealed.PurchaseClasses.InvoiceReportRow
                    {
                        Additional = r.GetDouble("Additional"),
                        AddOn = r["AddOn"].ToString() ?? "",
                        BillNo = r["BillNo"].ToString() ?? "",
                        Date = r.GetDateTime("Date"),
                        Disc = r.GetDouble("Disc"),
                        Discount = r["Discount"].ToString() ?? "",
                        Freight = r["Freight"].ToString() ?? "",
                        GTotal = r.GetDouble("GTotal"),
                        InvId = r.GetInt32("ID"),
                        InvNo = r["InvNo"].ToString() ?? "",
                        PaidAmt = r.GetDouble("PaidAmt"),
                        Payment = r["Payment"].ToString() ?? "",
                        PaymentMethod = r["PaymentMethod"].ToString() ?? "",
                        Reference = r["Ref"].ToString() ?? "",
                        Roundoff = r["Roundoff"].ToString() ?? "",
                        ShopName = r["ShopName"].ToString() ?? "",
                        Supplier = r["Supplier"].ToString() ?? "",
                        SupplierId = r["SupplierId"].ToString() ?? "",
                        Tax = r["Tax"].ToString() ?? "",
                        TaxAmt = r.GetDouble("TaxAmt"),
                        CessAmt = r.GetDouble("CessAmt"),
                        Total = r.GetDouble("Total"),
                        TotalAmount = r.GetDouble("TotalAmount"),
                        TDiscount = (ZendeRixHelper.ToDouble(r["Discount"].ToString() ?? "0.0") + r.GetDouble("Disc"))
                    }
                ))
                {
                    // Remembers that at least one row arrived, which decides the footer handling
                    // after the loop.
                    rowCount = true;
                    var InvReportTemp = new Models.InventoryReportModel();
                    InvReportTemp.Additional = ZendeRixHelper.ToDouble(row.Additional.ToString() ?? "0.0");
                    InvReportTemp.AddOn = ZendeRixHelper.ToDouble(row.AddOn?.ToString() ?? "0.0");
                    InvReportTemp.BillNo = row.BillNo?.ToString() ?? String.Empty;
                    // The date is turned to text and parsed back into a DateTime.
                    InvReportTemp.Date = DateTime.Parse(row.Date.ToString() ?? "0001-01-01");
                    InvReportTemp.Disc = ZendeRixHelper.ToDouble(row.Disc.ToString() ?? "0.0");
                    InvReportTemp.Discount = ZendeRixHelper.ToDouble(row.Discount?.ToString() ?? "0.0");
                    InvReportTemp.Freight = ZendeRixHelper.ToDouble(row.Freight?.ToString() ?? "0.0");
                    InvReportTemp.GTotal = ZendeRixHelper.ToDouble(row.GTotal.ToString() ?? "0.0");
                    InvReportTemp.InvId = row.InvId.ToString() ?? String.Empty;
                    InvReportTemp.InvNo = row.InvNo?.ToString() ?? String.Empty;
                    InvReportTemp.PaidAmt = ZendeRixHelper.ToDouble(row.PaidAmt.ToString() ?? "0.0");
                    InvReportTemp.Payment = row.Payment?.ToString() ?? String.Empty;
                    InvReportTemp.PaymentMethod = row.PaymentMethod?.ToString() ?? String.Empty;
                    InvReportTemp.Reference = row.Reference?.ToString() ?? String.Empty;
                    // Return rows always show "Return" as their payment method, whatever was
                    // stored.
                    if (row.Reference?.ToString() == "Return")
                    {
                        InvReportTemp.PaymentMethod = "Return";
                    }
                    InvReportTemp.Roundoff = ZendeRixHelper.ToDouble(row.Roundoff?.ToString() ?? "0.0");
                    // Serial numbers count up for every row read, including rows the check below
                    // does not add.
                    InvReportTemp.SlNo = slno++;
                    InvReportTemp.ShopName = row.ShopName?.ToString() ?? String.Empty;
                    InvReportTemp.Supplier = row.Supplier?.ToString() ?? String.Empty;
                    InvReportTemp.SupplierId = row.SupplierId?.ToString() ?? String.Empty;
                    // The supplier's GST number is read with a separate query for each row.
                    InvReportTemp.GST = await PelbeVanDb.MySQLStringAsync("SELECT GST FROM supplier WHERE `SupplierId` = '" + PelbeVanDb.MEs(InvReportTemp.SupplierId) + "'");
                    InvReportTemp.Tax = row.Tax?.ToString() ?? String.Empty;
                    InvReportTemp.TaxAmt = ZendeRixHelper.ToDouble(row.TaxAmt.ToString() ?? "0.0");
                    InvReportTemp.CessAmt = ZendeRixHelper.ToDouble(row.CessAmt.ToString() ?? "0.0");
                    InvReportTemp.Total = ZendeRixHelper.ToDouble(row.Total.ToString() ?? "0.0");
                    InvReportTemp.TotalAmount = ZendeRixHelper.ToDouble(row.TotalAmount.ToString() ?? "0.0");
                    // Total discount is the document discount plus the summed line discounts; for
                    // example 10 and 5 give 15.
                    InvReportTemp.TDiscount = (ZendeRixHelper.ToDouble(row.Discount?.ToString() ?? "0.0") + ZendeRixHelper.ToDouble(row.Disc.ToString() ?? "0.0"));
                    // The row is added only when no existing entry of its Ref has an InvId equal to
                    // this row's InvNo.
                    if (!(ReportModel.inventoryReportModels.Any(x => x.InvId == row.InvNo?.ToString() && x.Reference == InvReportTemp.Reference)))
                        ReportModel.AddInventoryReport(InvReportTemp);
                }
                // Totals are recalculated only when rows were found; otherwise the report is
                // cleared and only the footer is refreshed.
                if (rowCount == true)
                {
                    ReportModel.OnChangeTotalCalculation();
                }
                else
                {
                    ReportModel.inventoryReportModels.Clear();
                    ReportModel.RefreshFooter();
                }
            }
            catch (Exception ex)
            {
                // Failures are reported through the debug message and the report keeps what was
                // loaded.
                MessageBox2.GetService().Debug(ex.Message, "");
            }
        }

    /// <summary>
    /// Asynchronously loads inventory items from the database and populates the provided inventory list model.
    /// </summary>
    /// <remarks>This method streams inventory data from the database and merges it with item details
    /// defined in the item model. Optional filters are applied based on the provided inventory main properties,
    /// including date range, supplier, search term, and bill number. Only the most recent 5000 records within
    /// the specified date range are loaded.</remarks>
    /// <param name="InventoryMain">An object containing optional filters such as Datefrom, Dateto, Supplier, Search, and BillNumber used to
    /// query inventory records. Must not be null.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public static async Task LoadInventoryItem(InventoryListbyItems InventoryMain)
    {
        // The conditions are joined with AND; the date tests compare only the date part, so both
        // end days are included.
        var whereConditions = new List<string>
    {
        "Ref!='Disable'",                                                      // Exclude Disabled    
        $"Date(Date) >= '{InventoryMain.Datefrom:yyyy-MM-dd}'",
        $"Date(Date) <= '{InventoryMain.Dateto:yyyy-MM-dd}'",
        PelbeVanBranchScope.ReportCond("`outlet_id`")
    };

        // An empty supplier or "All" adds no supplier filter.
        if (!string.IsNullOrEmpty(InventoryMain.Supplier) && InventoryMain.Supplier != "All")
        {
            // Backslashes and single quotes are doubled before the value is quoted.
            whereConditions.Add($"Supplier = '{InventoryMain.Supplier.Replace("\\", "\\\\").Replace("'", "''")}'");
        }

        if (!string.IsNullOrEmpty(InventoryMain.Search))
        {
            // The search text must equal an item uid exactly; no partial matching is done.
            whereConditions.Add($"uid = '{InventoryMain.Search.Replace("\\", "\\\\").Replace("'", "''")}'");
        }
        if (!string.IsNullOrEmpty(InventoryMain.BillNumber))
        {
            // The bill number typed by the user is matched against the invid column, not the
            // BillNo column.
            whereConditions.Add($"invid = '{InventoryMain.BillNumber.Replace("\\", "\\\\").Replace("'", "''")}'");
        }

        string whereClause = string.Join(" AND ", whereConditions);

        // The inner query keeps at most the 5000 newest rows, leaving out Damage rows and rows
        // whose supplier is 'Stock Adjustment'; the outer query numbers them through @a.
        string query = $"SELECT @a:=@a+1 as 'slno', x.* from(" +
            $"select invid as 'ID', uid as 'UID', `Date` as 'Date', ROUND(ItemBuyingPrice,2) as 'BPrice', ROUND(ItemSellingPrice,2) as 'SellingPrice', " +
        $"Supplier, Qty, ROUND((ItemBuyingPrice * Qty),2) as 'TotalPrice(WP)', ROUND((ItemSellingPrice*Qty),2) as 'TotalPrice(SP)', " +
        $"BillNo FROM `inventory` WHERE Mode!='Damage' AND Supplier!='Stock Adjustment' AND {whereClause} " +
        "ORDER BY Date DESC LIMIT 5000)x, " +
        "(SELECT @a:= 0) AS a;";


        // Builds a uid lookup of the catalogue; ToDictionary throws if two catalogue items share
        // the same uidx.
        var itemDict = ItemsModel._itemList.ItemList.ToDictionary(x => x.uidx, x => x);

        // Results are gathered in a plain list first and handed to the bound collection only after
        // streaming ends.
        List<vmInventoryReports> tempList = new();

        // Offload to a background thread to prevent ICollectionView CollectionChanged access violation
        await Task.Run(async () =>
        {
            // Null columns become 0 for numbers, an empty string for text and DateTime.MinValue
            // for the date.
            await foreach (var inv in PelbeVanDb.MySQLStreamAsync(query, r => new Inventory
            {
                Slno = r["slno"] != DBNull.Value ? Convert.ToInt32(r["slno"]) : 0,
                InvId = r["ID"] != DBNull.Value ? Convert.ToInt32(r["ID"]) : 0,
                Uid = r["UID"]?.ToString() ?? "",
                Date = r["Date"] != DBNull.Value ? Convert.ToDateTime(r["Date"]) : DateTime.MinValue,
                ItemBuyingPrice = r["BPrice"] != DBNull.Value ? Convert.ToDouble(r["BPrice"]) : 0,
                ItemSellingPrice = r["SellingPrice"] != DBNull.Value ? Convert.ToDouble(r["SellingPrice"]) : 0,
                Supplier = r["Supplier"]?.ToString() ?? "",
                Qty = r["Qty"] != DBNull.Value ? Convert.ToDouble(r["Qty"]) : 0,
                ItemBuyingPricectn = r["TotalPrice(WP)"] != DBNull.Value ? Convert.ToDouble(r["TotalPrice(WP)"]) : 0,
                ItemSellingPricectn = r["TotalPrice(SP)"] != DBNull.Value ? Convert.ToDouble(r["TotalPrice(SP)"]) : 0,
                BillNo = r["BillNo"]?.ToString() ?? ""
            }))
            {
                // The record is mapped into the report's row type; null values from the
                // intermediate record fall back to 0 or empty.
                var _vm = new vmInventoryReports
                {
                    Slno = ZendeRixHelper.ConvertToInt(inv.Slno?.ToString() ?? string.Empty),
                    ID = inv.InvId.ToString(),
                    UID = inv.Uid,
                    Date = inv.Date ?? DateTime.MinValue,
                    Bprice = inv.ItemBuyingPrice ?? 0,
                    SellingPrice = inv.ItemSellingPrice ?? 0,
                    Supplier = inv.Supplier ?? string.Empty,
                    Qty = inv.Qty ?? 0,
                    Totalpricewp = inv.ItemBuyingPricectn ?? 0,
                    Totalpricesp = inv.ItemSellingPricectn ?? 0,
                    Billno = inv.BillNo
                };


                // Rows whose uid is not in the catalogue keep empty item details; matched rows get
                // name, code, MRP and with-tax prices worked out by TaxCalc with the item's VAT
                // rate.
                if (itemDict.TryGetValue(_vm.UID, out var item))
                {
                    _vm.ItemName = item.Name;
                    _vm.Code = item.code;
                    _vm.PartNumber = item.NameAli;
                    _vm.Mrp = item.MRP;
                    _vm.Description = item.Description;
                    _vm.SellingPriceWTax = ZendeRixHelper.TaxCalc(_vm.SellingPrice, item.VAT, true);
                    _vm.BuyingPriceWTAX = ZendeRixHelper.TaxCalc(_vm.Bprice, item.VAT, true);
                }

                tempList.Add(_vm);
            }
        });

        // The bound collection is cleared and refilled on the caller's context after the
        // background task completes.
        InventoryMain.Data.Clear();
        foreach (var item in tempList)
            InventoryMain.Adddata(item);
    }


    /// <summary>
    /// Loads a debit note through LoadInventory in Return mode, then ticks each listed purchase
    /// whose number appears in the note's ReturnPurchases.
    /// </summary>
    public static async Task LoadPurchaseReturn(PurchaseReturnVM _vm, string InvNo)
    {
        await LoadInventory(_vm, InvNo, PurchaseMode.Return);

        //update list is billno available

        if (_vm.PurchaseList.Any() && _vm.invMore.Orderx.ReturnPurchases?.Any() == true)
        {
            // All is used as a loop; every purchase in the list is checked against the saved set.
            _vm.PurchaseList.All(x =>
            {
                if (_vm.invMore.Orderx.ReturnPurchases.Contains(x.InvNo))
                {
                    x.IsSelected = true;
                }
                return true;
            });
        }
    }

    /// <summary>
    /// Re-merges per-batch rows back into a single "parent" line for legacy Return invoices.
    /// 
    /// Only sales mode loads saved batch splits as individual line items. When the invoice
    /// is in return mode we need the legacy behaviour: a single line with a merged inventory
    /// model and the full batch split list so the user can handle batches manually.
    /// </summary>
    internal static List<InventoryRow> MergeBatchGroupRows(List<InventoryRow> rows)
    {
        // Rows with an empty or missing BatchGroup stay single lines.
        bool hasGroups = rows.Any(x => !string.IsNullOrEmpty(x.MoreDetailsJson?.BatchGroup));
        // Without any grouped row the input list itself is returned unchanged.
        if (!hasGroups) return rows;

        var result = new List<InventoryRow>();
        var done = new Dictionary<string, List<InventoryRow>>();

        // Rows outside a group are copied through in order; grouped rows are collected per group.
        foreach (var row in rows)
        {
            string bg = row.MoreDetailsJson?.BatchGroup ?? "";
            if (string.IsNullOrEmpty(bg))
            {
                result.Add(row);
                continue;
            }

            // The key joins BatchGroup and UID, so two items sharing a group name still form
            // separate lines.
            string key = bg + "|" + row.UID;
            if (!done.TryGetValue(key, out var group))
            {
                done[key] = group = new List<InventoryRow>();
                // The group's first row keeps the line's position in the result and is swapped for
                // the merged row afterwards.
                result.Add(row); // insert at first occurrence → preserves order
            }
            group.Add(row);
        }

        // Reconstruct parent-child split lists
        foreach (var group in done.Values)
        {
            // The first row of the group supplies the details object that becomes the merged
            // line's details; that object is changed in place.
            var parentRow = group[0];
            var parentDetails = parentRow.MoreDetailsJson!;
            // One split per row is built from a shallow copy of the row's batch, with the quantity
            // made positive; for example stored quantities of -4 and -6 give splits of 4 and 6.
            parentDetails.BatchSplits = new CollectionsObjectModel.ObservableCollection<BatchDetails>(
                group.Select(m =>
                {
                    var b = (m.MoreDetailsJson!.Batch ?? new BatchDetails()).ShallowCopy();
                    b.Qty = Math.Abs(m.Qty);
                    return b;
                }));
            // A group of one row is not a split at all, so its split list and group name are
            // cleared.
            if (group.Count == 1)
            {
                parentDetails.BatchSplits = [];
                parentDetails.BatchGroup  = "";
            }
            // The bill discount allocations of all rows are added into the merged line.
            parentDetails.BillDiscountAlloc = group.Sum(m => m.MoreDetailsJson!.BillDiscountAlloc);

            // Quantity, free quantity and line discount are summed over the group; prices, tax and
            // the other fields come from the first row. For example rows with 4 and 6 become one
            // line with quantity 10.
            var merged = new InventoryRow
            {
                UID             = parentRow.UID,
                ItemName        = parentRow.ItemName,
                Supplier        = parentRow.Supplier,
                Qty             = group.Sum(m => m.Qty),
                ItemBuyingPrice = parentRow.ItemBuyingPrice,
                ItemSellingPrice= parentRow.ItemSellingPrice,
                Tax             = parentRow.Tax,
                Discount        = parentRow.Discount,
                MRP             = parentRow.MRP,
                Free            = group.Sum(m => m.Free),
                Cess            = parentRow.Cess,
                itemDiscount    = group.Sum(m => m.itemDiscount ?? 0),
                Mode            = parentRow.Mode,
                SupplierId      = parentRow.SupplierId,
                Notes           = parentRow.Notes,
                Date            = parentRow.Date,
                Ref             = parentRow.Ref,
                InvNo           = parentRow.InvNo,
                InvId           = parentRow.InvId,
                MoreDetailsJson = parentDetails
            };

            // The merged row replaces the group's first row at the position it already holds.
            int idx = result.IndexOf(parentRow);
            result[idx] = merged;
        }

        return result;
    }


    /// <summary>
    /// Picks the purchase unit for a converted line from the first non-blank source: the line's
    /// UomString, its unit-of-main target, the item's Quantityin read from the database, then the
    /// loaded item's Quantityin. When none is found the line is left as it was.
    /// </summary>
    private static async Task ApplyPurchaseUnitFromSourceAsync(InventoryData invTemp, InvetoryItem sourceItem, string sourceRef)
    {
        string? uom = sourceItem.moredetails?.UomString;
        if (string.IsNullOrWhiteSpace(uom))
            uom = sourceItem.invModel?.UnitOfMain?.ToUQC;
        // A source reference of "v2" or "Return", in any case, skips the database lookup step.
        bool isLegacyLookup = string.Equals(sourceRef, "v2", StringComparison.OrdinalIgnoreCase)
                              || string.Equals(sourceRef, "Return", StringComparison.OrdinalIgnoreCase);
        // The database is queried only when the earlier sources gave nothing and the line has a
        // uid to look up.
        if (string.IsNullOrWhiteSpace(uom) && !isLegacyLookup && !string.IsNullOrEmpty(invTemp.UIDSearch))
        {
            uom = await PelbeVanDb.MySQLStringAsync(
                $"SELECT Quantityin FROM items WHERE UID = '{invTemp.UIDSearch.Replace("\\", "\\\\").Replace("'", "''")}'", "", false);
        }
        if (string.IsNullOrWhiteSpace(uom))
            uom = invTemp.Item?.Quantityin;

        if (string.IsNullOrWhiteSpace(uom))
            return;

        // The chosen unit is trimmed before use.
        uom = uom.Trim();
        // The line is marked as having a selected item and takes the unit as its main unit.
        invTemp.IsItemSelected = true;
        invTemp.MainUoMString = uom;
        // The unit is copied into the line details only if no unit is stored there yet.
        if (invTemp.InventoryMore != null && string.IsNullOrWhiteSpace(invTemp.InventoryMore.UomString))
            invTemp.InventoryMore.UomString = uom;
    }

    /// <summary>
    /// Restores sales tax and the per-unit sale price of a reloaded line. Tax comes from the first
    /// of: a flagged saved tax, a positive saved tax, a rate derived from the saved inclusive and
    /// exclusive prices, or the item's VAT. For example an inclusive 118 over 100 gives 18, and
    /// with a cess of 1 the sales tax becomes 17.
    /// </summary>
    private static void RestoreInventoryLineSalesPricing(InventoryData invTemp, double savedSellingPriceExTax, bool saleInclSetting)
    {
        var more = invTemp.InvDataMore;
        if (more?.SalesTaxSaved == true)
        {
            invTemp.SalesTax = more.SalesTax;
        }
        else if (more != null && more.SalesTax > 0)
        {
            invTemp.SalesTax = more.SalesTax;
        }
        else if (more != null && more.SaleIncPrice > 0 && Math.Abs(savedSellingPriceExTax) > 0.0000001)
        {
            // The rate is rounded to six places, and the cess is taken off before the result is
            // floored at zero.
            var effTax = Math.Round((more.SaleIncPrice / savedSellingPriceExTax - 1) * 100, 6);
            invTemp.SalesTax = Math.Max(0, effTax - invTemp.cess);
        }
        else
        {
            invTemp.SalesTax = invTemp.Item.VAT;
        }

        // A saved tax-inclusive sale price is used directly and the method stops there.
        if (more?.SaleIncTax == true && more.SaleIncPrice > 0)
        {
            invTemp.SalesTaxInclPerUnit = true;
            invTemp.SaleAmtPerUnit = more.SaleIncPrice;
            return;
        }

        // A zero saved price falls back to the item's selling price.
        var sellAmt = savedSellingPriceExTax;
        if (Math.Abs(sellAmt) < 0.0000001)
            sellAmt = invTemp.Item.SellingPrice;

        // When inclusive sale prices are set globally or on the item, the price is passed through
        // TaxCalc with the tax-plus-cess rate and flagged as inclusive.
        if (saleInclSetting || invTemp.Item.SPInclTax)
        {
            invTemp.SalesTaxInclPerUnit = true;
            sellAmt = ZendeRixHelper.TaxCalc(sellAmt, invTemp.SalesTaxCessInc, true);
        }
        invTemp.SaleAmtPerUnit = sellAmt;
    }


    /// <summary>
    /// Restores a saved tax-inclusive wholesale price; lines without that flag or with a
    /// non-positive price are left unchanged.
    /// </summary>
    private static void RestoreInventoryLineWholesalePricing(InventoryData invTemp)
    {
        var more = invTemp.InvDataMore;
        if (more?.WholesaleIncTax != true || more.WholesaleIncPrice <= 0)
            return;

        // The online price is read before the inclusive flag is switched on and written back after
        // it, so the stored online amount stays the same.
        var ex = invTemp.OnlineAmtPerUnit;
        invTemp.OWTaxInclPerUnit = true;
        invTemp.OnlineAmtPerUnit = ex;
        invTemp.WholeSaleAmtPerUnit = more.WholesaleIncPrice;
    }

        /// <summary>
        /// Works out the stock held for the line's item at its chosen location, batch and variant.
        /// Calls repeating the last item, batch, variant and location are skipped through the
        /// static _prev fields, unless ReloadStock is true. The result lands in both PurchaseStock
        /// and ActualQty.
        /// </summary>
        public static async Task OnItemBatchLocChanged(InventoryData tempData, bool ReloadStock = false)
        {
            //  حماية من NULL و rapid-fire (Debounce) 
            if (tempData == null || tempData.TempSelectedItem == null)
            {
                return;
            }
        
            //  Debounce: لو القيم نفسها آخر مرة، نتجاهل 
            if (tempData.TempSelectedItem.uidx == _prevUID
                && tempData.InvDataMore.Batch.BatchNo == _prevBatchNo
                && tempData.InvDataMore.VIdx == _prevVIdx
                && !ReloadStock)
            {
                // Both tests must hold, so a different location id always reloads, even when both
                // locations are set.
                if (tempData.InvDataMore.LocationId == _prevLocationId && string.IsNullOrEmpty(tempData.InvDataMore.LocationId) == _prevLocationBool)
                {
                    return;
                }
            }

            // When ReloadStock is true the remembered values are left alone, so a forced reload
            // skips the check above and does not change what the next normal call compares
            // against.
            if (!ReloadStock)
            {
                _prevUID = tempData.TempSelectedItem.uidx;
                _prevBatchNo = tempData.InvDataMore.Batch.BatchNo;
                _prevVIdx = tempData.InvDataMore.VIdx;
                _prevLocationId = tempData.InvDataMore.LocationId;
                _prevLocationBool = string.IsNullOrEmpty(tempData.InvDataMore.LocationId);
            }

            // Fetches live stock rows for every location, batch and variant of the item; the
            // filtering happens in memory below.
            List<StockAvailableModel> curQty = await PelbeVanItemHelper.GetLiveStockAvailableForItem(tempData.TempSelectedItem.uidx);

            // --- Normalize values to match stock rows (DB has Loc_id row for this lookup; match that shape)
            string adjLocId = tempData.InvDataMore.LocationId ?? string.Empty;
            // Stock rows store locations with the "LC_" prefix, so "3" becomes "LC_3" before
            // comparing.
            if (!string.IsNullOrEmpty(adjLocId) && !adjLocId.StartsWith("LC_")) adjLocId = "LC_" + adjLocId;

            // An empty batch number means rows of every batch are counted.
            string adjBatchNo = tempData.InvDataMore.Batch?.BatchNo ?? string.Empty;

            // Variant in DB may be NULL for default, or a numeric index for variants
            string adjVariantId = tempData.InvDataMore.VIdx == 0 ? string.Empty : tempData.InvDataMore.VIdx.ToString();

            // --- Summation: compare location / batch / variant (empty batch or variant means no filter on that level)
            tempData.PurchaseStock = curQty
                .Where(x =>
                    (string.IsNullOrEmpty(adjLocId) ? string.IsNullOrEmpty(x.Loc_id) : x.Loc_id == adjLocId)
                    && (string.IsNullOrEmpty(adjBatchNo) || x.Batch_id == adjBatchNo)
                    && (string.IsNullOrEmpty(adjVariantId) || x.Variant_id == adjVariantId)
                )
                .Sum(x => (x.Stock_in - x.Stock_out) + (x.Stock_in_hold - x.Stock_out_hold));

            // Each matching row adds (in − out) + (held in − held out); a row with 10 in, 3 out, 2
            // held in and 1 held out adds 8. With no location chosen, only rows without a location
            // count.
            tempData.ActualQty = tempData.PurchaseStock;
        }


        /// <summary>
        /// Switches the line to another batch. Nothing happens when either argument is null.
        /// </summary>
        public static async Task ChangeBatch(InventoryData? invoiceData, BatchDetails? batchDetails)
        {
            if (invoiceData == null || batchDetails == null) return;

            // With the out-of-stock check enabled, a batch holding less than the line's least
            // quantity is refused with an alert and the old batch stays.
            if (SettingsModel._PelbevanSet.outofstock)
            {
                double currentStock = await PelbeVanItemHelper.GetCurrentStock(new ItemStockCheckMd(invoiceData.Item.uidx, invoiceData.InvDataMore.LocationId, batchDetails.BatchNo, invoiceData.InvDataMore.VIdx));
                
                if (currentStock < invoiceData.LeastQty)
                {   
                    MessageBox2.GetService().Alert("Insufficient stock for the selected batch", " Available stock: " + currentStock, Constants.MessageType.Notification);
                    return;
                }
            }

            // A shallow copy is stored so later edits of the line do not reach the batch object
            // passed in.
            invoiceData.InvDataMore.Batch = batchDetails.ShallowCopy();
        }


        /// <summary>
        /// Doubles backslashes and then single quotes; for example a'b becomes a''b.
        /// </summary>
        private static string EscapeMySqlLiteral(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Convert Inventory List To InventoryVM 
        /// </summary>
        /// <param name="_invList">list to convert</param>
        /// <param name="_vm">where we need to convert</param>
        /// <param name="ConvertFrom">convert from where</param>
        /// <returns></returns>
        public static async Task convertToInventory(InvetoryList _invList, InventoryVM _vm, PurchasePipelineMode ConvertFrom)
        {
            // Errors are shown in an info box and the view model keeps whatever was filled before
            // the failure.
            try
            {
                // The progress bar is shown while lines are added; it is switched off only at the
                // end of the try block.
                _vm.ProgressBar = true;
                if (_invList != null)
                {
                    // The header is copied and its number cleared so the target document gets its
                    // own number, while PrevInv and PDate keep the source's number and date.
                    _vm.invMore = _invList._invetorymore.ShallowCopy();
                    _vm.invMore.IsConvertBill = true;
                    _vm.invMore.InvId = "";
                    _vm.invMore.InvNo = "";
                    _vm.invMore.PrevInv = _invList.InvNo;
                    _vm.invMore.PDate = _invList.Date;
                    // Payment state is cleared and rebuilt from the stored payment kind.
                    _vm.invMore.PayX.Dispose();
                    _vm.PreviousStockAvailable.Clear();

                    // The kinds are tried in this order: ccc Cash, pcr Card, ccc Bank (bank name
                    // from pcr), ccc Due, ccc Part, pcr Credit, and cash otherwise. Each of Card,
                    // Bank, Due and Part adds one payment entry for the whole total, and Part
                    // records that entry as Due.
                    if (_vm.invMore.ccc == "Cash")
                    {
                        _vm.invMore.PayX.XCash = true;
                    }
                    else if (_vm.invMore.pcr == "Card")
                    {
                        _vm.invMore.PayX.XCard = true;
                        _vm.invMore.PayX.addPay.Add(new AdditionalPayment { amt = _vm.invMore.Total, ccc = "Card" });
                    }
                    else if (_vm.invMore.ccc == "Bank")
                    {
                        _vm.invMore.PayX.XBank = true;
                        _vm.invMore.PayX.BankName = _vm.invMore.pcr;
                        _vm.invMore.PayX.addPay.Add(new AdditionalPayment { amt = _vm.invMore.Total, ccc = "Bank" });
                    }
                    else if (_vm.invMore.ccc == "Due")
                    {
                        _vm.invMore.PayX.XDue = true;
                        _vm.invMore.PayX.addPay.Add(new AdditionalPayment { amt = _vm.invMore.Total, ccc = "Due" });
                    }
                    else if (_vm.invMore.ccc == "Part")
                    {
                        _vm.invMore.PayX.XPart = true;
                        _vm.invMore.PayX.addPay.Add(new AdditionalPayment { amt = _vm.invMore.Total, ccc = "Due" });
                    }
                    else if (_vm.invMore.pcr == "Credit")
                        _vm.invMore.PayX.XDue = true;
                    else
                        _vm.invMore.PayX.XCash = true;
                    // The payment total starts at the copied header total; it is set again after
                    // the lines are added.
                    _vm.invMore.PayX.invTotal = _vm.invMore.Total;

                    // A purchase order keeps its own id and number.
                    if (ConvertFrom == PurchasePipelineMode.PurchaseOrder)
                    {
                        _vm.invMore.InvId = _invList.InvId.ToString();
                        _vm.invMore.InvNo = _invList.InvNo;
                    }

                    var _supid = _invList.SupplierId;
                    // An empty SupplierId skips the lookup; the supplier list is loaded only if it
                    // holds no entries yet.
                    if (!string.IsNullOrEmpty(_supid))//only if was not created as ad-hoc
                    {
                        if (!_SupplierList.Supplier.Any())
                            await _SupplierList.LoadSupplier();
                        // A copy of the matched supplier is used so edits on the document do not
                        // change the shared list.
                        if (_SupplierList.Supplier.Where(x => x.SupplierId == _supid).Any())
                        {
                            _vm.SupplierX = _SupplierList.Supplier.Any(x => x.SupplierId == _supid) ?
                            _SupplierList.Supplier.Where(x => x.SupplierId == _supid).First().ShallowCopy() :
                            new Supplier_model();

                        }
                    }
                    // The supplier search text is always set from the source list's name.
                    _vm.SearchSupplier = _invList.Supplier;


                    // Each source line becomes one InventoryData line with its own stock rows.
                    foreach (var item in _invList.Data)
                    {
                        InventoryData invTemp = new InventoryData();
                        invTemp.AllowSearch = false;
                        invTemp.UIDSearch = item.uid;
                        // A non-child catalogue item is preferred; any item with the uid is the
                        // fallback.
                        invTemp.Item = ItemsModel._itemList.ItemList?.Where(x => x.moredetails.isChild == false).FirstOrDefault(x => x.uidx == invTemp.UIDSearch);

                        //If uid not exist in sales where ! isChild and i there isChild true
                        if (invTemp.Item == null)
                            invTemp.Item = ItemsModel._itemList.ItemList?.FirstOrDefault(x => x.uidx == invTemp.UIDSearch);

                        //create a placeholder item if it not exist
                        if (invTemp.Item == null || string.IsNullOrEmpty(invTemp.Item.Name))
                        {
                            // With no usable catalogue item, a placeholder is made that carries
                            // the line's uid and name.
                            if (invTemp.Item == null)
                                invTemp.Item = new ItemsMain();

                            if (!string.IsNullOrEmpty(invTemp.UIDSearch))
                                invTemp.Item.UID = invTemp.UIDSearch;

                            if (!string.IsNullOrEmpty(item.Itemname))
                                invTemp.Item.Name = item.Itemname;
                        }

                        // Automatic calculation is switched off while values are copied, and
                        // CalculateCost is called once after all of them are set.
                        invTemp.CalcPrevCost = true;
                        invTemp.AllowPredictPurchaseAmount = false;
                        invTemp.AllowCalcs = false;
                        // The line's Ref is passed as the unit source reference, so a Ref of "v2"
                        // or "Return" skips the database unit lookup.
                        var uom = item.Ref;

                        // The supplier id comes from the line details, else the source list, else
                        // the catalogue item.
                        string itemSuppId = item.moredetails?.suppId ?? "";
                        string supplierName = "";
                        // The name is the supplier list entry for that id, else the list's
                        // supplier, else the line's own supplier.
                        if (string.IsNullOrEmpty(itemSuppId))
                            itemSuppId = _invList.SupplierId;
                        if (string.IsNullOrEmpty(itemSuppId))
                            itemSuppId = invTemp.Item?.moredetails?.suppId ?? "";
                        if (!string.IsNullOrEmpty(itemSuppId))
                            supplierName = _SupplierList.Supplier.FirstOrDefault(s => s.SupplierId == itemSuppId)?.Supplier ?? "";
                        if (string.IsNullOrEmpty(supplierName))
                            supplierName = string.IsNullOrEmpty(_invList.Supplier) ? (item.Supplier ?? "") : _invList.Supplier;

                        // The details are deep-copied so changes on the new line do not alter the
                        // source document.
                        invTemp.InventoryMore = item.moredetails.DeepCopy(true);
                        if (!string.IsNullOrEmpty(itemSuppId))
                            invTemp.InventoryMore.suppId = itemSuppId;
                        invTemp.InvDataMore.Supplier = supplierName;

                        await ApplyPurchaseUnitFromSourceAsync(invTemp, item, uom);

                        // Purchase tax comes from the source line; sales tax from the catalogue
                        // item's VAT.
                        invTemp.PurchaseTax = item.Tax;
                        invTemp.SalesTax = invTemp.Item.VAT;
                        invTemp.SaleAmtPerUnit = item.ItemSellingPrice;
                        // A line with a positive sale price is flagged as carrying a sale price.
                        if (invTemp.SaleAmtPerUnit > 0)
                            invTemp.InvDataMore.IsSale = true;
                        // The quantity is also stored as the quantity before editing.
                        invTemp.PurchaseQty = invTemp.PrevOnEditQty = item.Qty;
                        // Tax-inclusive purchase pricing comes from settings or is forced on by
                        // the item's BPInclTax flag.
                        invTemp.PurchaseTaxIncl = _vm.InvSet.PurchaseIncl;

                        if (invTemp.Item?.BPInclTax == true)
                            invTemp.PurchaseTaxIncl = true;

                        // With inclusive pricing the buying price is run through TaxCalc with the
                        // line's tax before use.
                        double ItemBuyingPrice = item.BuyingPrice;
                        if (invTemp.PurchaseTaxIncl)
                            ItemBuyingPrice = ZendeRixHelper.TaxCalc(ItemBuyingPrice, invTemp.PurchaseTax, invTemp.PurchaseTaxIncl);

                        invTemp.PurchaseAmtUnit = ItemBuyingPrice;
                        // The amount is unit price × quantity × unit conversion; for example 50 ×
                        // 4 × 12 gives 2400.
                        invTemp.PurchaseAmt = ItemBuyingPrice * invTemp.PurchaseQty * invTemp.UoMConvert;
                        invTemp.InvDataMore.IncTax = invTemp.Item?.BPInclTax == true;
                        // The old price is per base unit, with the divisor kept at least 1; for
                        // example 600 with a conversion of 12 gives 50.
                        invTemp.OldPurchasePrice = invTemp.PurchaseAmtUnit / Math.Max(invTemp.UoMConvert, 1.0);

                        // A percent discount is applied first and its amount also copied when
                        // present; otherwise a bare amount is used, and with neither both are
                        // zero.
                        if (item.itemDiscountP > 0)
                        {
                            invTemp.DiscountPercent = item.itemDiscountP;
                            if (item.itemDiscount > 0)
                                invTemp.DiscountAmt = item.itemDiscount;
                        }
                        else if (item.itemDiscount > 0)
                            invTemp.DiscountAmt = item.itemDiscount;
                        else
                            invTemp.DiscountPercent = invTemp.DiscountAmt = 0;

                        invTemp.MRP = item.MRP;                                                                           
                        invTemp.FreeQty = item.Free;
                        invTemp.Notes = item.Notes;
                        invTemp.IsUpdateItem = true;
                        invTemp.IsNewItem = false;

                        // The post-discount price is captured as the price before editing.
                        invTemp.PrevOnEditPriceAfterDiscPerUnit = invTemp.PriceAfterDiscPerUnit;
                        invTemp.OWTaxInclPerUnit = false;
                        // Online and wholesale prices come from the catalogue and are 0 when the
                        // uid is not there.
                        invTemp.OnlineAmtPerUnit = ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).Any() ?
                                                   ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).First().SellingPrice1 :
                                                   0;
                        invTemp.WholeSaleAmtPerUnit = ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).Any() ?
                                                      ItemsModel._itemList.ItemList.Where(x => x.uidx == invTemp.UIDSearch).First().SellingPrice2 :
                                                      0;
                        // Totals for the line are computed once, after every field is filled.
                        invTemp.CalculateCost();

                        // The progress bar advances one step per line.
                        _vm.ProgressPerc += _vm.ProgressStep;

                        // A goods receipt line that already stocked in adds no previous stock
                        // rows; it is marked as stocked by GRN with the note number, location and
                        // batch.
                        if (ConvertFrom == PurchasePipelineMode.GoodsReceipt && item.moredetails?.GrnStockIn == true)
                        {
                            // Flag from GR row: item explicitly opted for additive stock.
                            invTemp.InvDataMore.StockByGrn = true;
                            invTemp.InvDataMore.GrnRef = _invList.InvNo;
                            if (!string.IsNullOrEmpty(item.moredetails.LocationId))
                                invTemp.InvDataMore.LocationId = item.moredetails.LocationId;
                            if (!string.IsNullOrEmpty(item.moredetails.GrnBatchNo))
                                invTemp.InvDataMore.Batch.BatchNo = item.moredetails.GrnBatchNo;
                        }
                        //variants and multiple code variants
                        else if (invTemp.itemVariant.Variants.Any())
                        {
                            // Single-code variants add one row carrying the variant quantity;
                            // multi-code variants with codes add one row per code; other variants
                            // add nothing.
                            foreach (var variant in invTemp.itemVariant.Variants)
                            {
                                if (variant.SingleCode)
                                {
                                    // Variant index 0 maps to an empty Variant_id and locations
                                    // get the "LC_" prefix. Goods receipt and purchase fill
                                    // Stock_in, purchase order fills Stock_in_hold, and only
                                    // Damage fills Stock_out, positive when _purchaseMode is Return and
                                    // negative otherwise.
                                    _vm.AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = invTemp.UIDSearch,
                                        Variant_id = ((variant.idx == 0) ? "" : variant.idx.ToString()),
                                        Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                        Loc_id = (string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId),
                                        Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? variant.Qty : 0,
                                        Stock_out = (ConvertFrom == PurchasePipelineMode.Damage) ? (variant.Qty * ((_vm._purchaseMode == PurchaseMode.Return) ? 1 : -1)) : 0,
                                        Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? variant.Qty : 0,
                                    });
                                }
                                else if (variant.MultiCode && variant.CodeList.Any())
                                {
                                    // Each code counts as one unit in or out.
                                    foreach (var item_ in variant.CodeList)
                                    {
                                        _vm.AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            UID = invTemp.UIDSearch,
                                            Variant_id = ((variant.idx == 0) ? "" : variant.idx.ToString()),
                                            Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                            Loc_id = (string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId),
                                            Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? 1 : 0,
                                            Stock_out = (ConvertFrom == PurchasePipelineMode.Damage) ? ((_vm._purchaseMode == PurchaseMode.Return) ? 1 : -1) : 0,
                                            Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? variant.Qty : 0,
                                        });
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Items without variants add one row for the full quantity including
                            // free quantity.
                            _vm.AddPreviousStockAvailable(new StockAvailableModel
                            {
                                UID = invTemp.UIDSearch,
                                Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                Variant_id = ((invTemp.InvDataMore.VIdx == 0) ? "" : invTemp.InvDataMore.VIdx.ToString()),
                                Loc_id = (string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId),
                                Stock_in = (ConvertFrom == PurchasePipelineMode.GoodsReceipt || ConvertFrom == PurchasePipelineMode.Purchase) ? invTemp.TotalQtyWithFree : 0,
                                Stock_out = (ConvertFrom == PurchasePipelineMode.Damage) ? (invTemp.TotalQtyWithFree * ((_vm._purchaseMode == PurchaseMode.Return) ? 1 : -1)) : 0,
                                Stock_in_hold = (ConvertFrom == PurchasePipelineMode.PurchaseOrder) ? invTemp.TotalQtyWithFree : 0,
                            });
                        }

                        // Each line is added in turn with a 10 ms pause between lines.
                        await _vm.AddData(invTemp);
                        await Task.Delay(10);
                    }

                    // After all lines, totals are recomputed and a cash payment is set to the full
                    // total before balances are worked out.
                    _vm.invMore.OnTotalChanged();
                    _vm.invMore.PayX.invTotal = _vm.invMore.Total;
                    if (_vm.invMore.PayX.XCash)
                    {
                        _vm.invMore.PayX.cash = _vm.invMore.Total;
                        _vm.invMore.PayX.CalcTotalBalance();
                    }
                    // The header's payment kind is taken back from the rebuilt payment state.
                    _vm.invMore.ccc = _vm.invMore.PayX.ccc;
                    _vm.OnDataChanged();
                    _vm.invMore.RestoreTdsTcsPercentages();

                    // The edit flag is copied from the source list.
                    _vm.IsEdit = _invList.Edit;
                    _vm.invMore.OnTotalChanged();
                    // The scratch entry line is cleared.
                    _vm.tempData.Dispose();
                }
                _vm.ProgressBar = false;
            }
            catch (Exception ex)
            {
                // Errors are shown in an info box.
                MessageBox2.GetService().ShowI(ex.Message, "", 2);
            }
        }


        /// <summary>
        /// Disable inventory
        /// </summary>
        /// <param name="invNo"></param>
        /// <param name="_type"></param>
        /// <returns></returns>
        public static async Task<bool> DisablePurchase(string invNo, string _type = "Purchase")
        {
            // Disables a purchase or debit note after confirmation: loads it to get its stock rows
            // and total, negates those rows, marks the database rows disabled, logs it, reverses
            // stock and reverses the account effects. Any exception inside returns false.
            if (await MessageBox2.GetService().ShowMD("Are you sure want Disable this?", "Confirm Disable", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
            {
                try
                {
                    // An empty number is reported after the user has confirmed.
                    if (invNo == "")
                    {
                        MessageBox2.GetService().ShowN("No " + _type + " selected");
                        return false;
                    }

                    // A fresh view model is used, so nothing open on screen is touched.
                    var _vm = new InventoryVM();
                    // A debit note (its lists pass "PurchaseReturn") is its own document: purchases
                    // and debit notes share numbers.
                    bool debitNote = _type == "PurchaseReturn";
                    // Purchases and debit notes share numbers, so the mode decides which rows of
                    // the number are loaded.
                    await LoadInventory(_vm, invNo, debitNote ? PurchaseMode.Return : PurchaseMode.Purchase, "inventory");


                    // A document that produced no stock rows is reported as empty and left
                    // enabled.
                    if (!_vm.PreviousStockAvailable.Any())
                    {
                        MessageBox2.GetService().ShowN(_type + " list is empty");
                        return false;
                    }


                    //Reset SalesQty with revert to previous state
                    if (_vm.PreviousStockAvailable.Any())
                    {
                        // Every stock field is negated; for example Stock_in 5 becomes -5, so
                        // applying the rows removes what the document added.
                        _vm.PreviousStockAvailable.All(x =>
                        {
                            x.Stock_in = (x.Stock_in != 0) ? x.Stock_in * -1.0 : 0;
                            x.Stock_out = (x.Stock_out != 0) ? x.Stock_out * -1.0 : 0;
                            x.Stock_in_hold = (x.Stock_in_hold != 0) ? x.Stock_in_hold * -1.0 : 0;
                            x.Stock_out_hold = (x.Stock_out_hold != 0) ? x.Stock_out_hold * -1.0 : 0;
                            return true;
                        });
                    }

                    // The number is escaped before being quoted into both statements.
                    var safeInvNo = MySqlConnector.MySqlHelper.EscapeString(invNo ?? "");
                    // One batch marks the inventory row (a purchase's: not the return, adjustment or
                    // damage of its number; a debit note's: its return rows) and its Purchase-type
                    // ledger rows (a purchase's: not the debit note's) as Disable.
                    var sql = $"UPDATE `inventory` SET Ref = 'Disable' WHERE `InvNo`='{safeInvNo}' AND `Mode` {(debitNote ? "= 'Return'" : "NOT IN ('Return', 'StockAdjustment', 'Damage')")}; " +
                              $"UPDATE `acctransaction` SET `PelbevanRef`='Disable' WHERE `Reference`='{safeInvNo}' AND `Type`='Purchase' AND `PelbevanRef` {(debitNote ? "=" : "!=")} 'PurchaseReturn';";

                    // The ledger lines are fetched before the UPDATE batch runs.
                    var purchaseDisableLines = await PelbeVanAccountBalanceHelper.FetchAllPurchaseAcctransactionLinesAsync(invNo, debitNote);

                    // Logging, stock reversal and balance reversal run only when the update batch
                    // succeeds.
                    if (await PelbeVanDb.MySQLWorkAsync(sql))
                    {
                        await PelbeVanItemHelper.InsertUserLogs(
                            UID: invNo,
                            Amount: _vm.invMore.Total,
                            Type: _vm._purchaseMode.ToString(),
                            Table: "inventory",
                            Activity: "Disable");

                        // The negated rows are applied to stock_available.
                        await PelbeVanItemHelper.UpdateStockAvailable(_vm.PreviousStockAvailable);

                        // Revert balance effects: re-negate the per-row debits/credits,
                        // then subtract the bill total from the supplier's payable.
                        if (purchaseDisableLines.Count > 0)
                            await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(purchaseDisableLines, -1, "", "");
                        // Only purchases take the bill total off the supplier's payable; debit
                        // notes rely on the per-line reversal alone.
                        if (!debitNote && !string.IsNullOrWhiteSpace(_vm.SupplierX?.SupplierId))
                            await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_vm.SupplierX.SupplierId, 0, -_vm.invMore.Total, 0, 0, "", "");

                        MessageBox2.GetService().ShowI($"{_type} Disabled");
                    }

                    return true;
                }
                catch
                {
                    // Any exception during the disable returns false without a message.
                    return false;
                }
            }

            return false;
        }




        /// <summary>
        /// Purchase/inventory only — do not use for Sales.
        /// Loads the variant matrix for receiving: prefer the latest purchase line (<c>itemvariant.mode = 'inventory'</c>), else the item grid (<c>mode = 'items'</c>); quantities and codes of the loaded variants are then cleared.
        /// </summary>
        /// <param name="InventoryData">Purchase line; <see cref="InventoryData.Item"/> must be set. Updates <see cref="InventoryData.itemVariant"/>.</param>
        public static async Task LoadVariant(InventoryData InventoryData)
        {
            // The uid is escaped with the MySql.Data helper before it is quoted into the queries.
            string safeUid = global::MySql.Data.MySqlClient.MySqlHelper.EscapeString(InventoryData.Item.uidx ?? "");

            // The newest purchase-line variant set for the item is tried first.
            var returnV = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM itemvariant WHERE `refno` = '" + safeUid + "' AND `mode` = 'inventory' ORDER BY `id` DESC LIMIT 1;", "", false);
            // Empty or invalid JSON leaves the current itemVariant in place.
            if (ZendeRixHelper.IsValidJson(returnV))
            {
                InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(returnV)!;
            }


            // When no purchase-line set with variants exists, the item grid's newest set is tried.
            if (InventoryData.itemVariant == null || !InventoryData.itemVariant.Variants.Any())
            {
                var returnI = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM itemvariant WHERE `refno` = '" + safeUid + "' AND `mode` = 'items' ORDER BY `id` DESC LIMIT 1;", "", false);

                if (ZendeRixHelper.IsValidJson(returnI))
                {
                    InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(returnI) ?? new ItemVariant();
                }
            }


            // Codes and quantities are cleared so receiving starts from zero for every variant.
            if (InventoryData.itemVariant!.Variants.Any())
            {
                InventoryData.itemVariant.Variants
                .All(x =>
                {
                    x.CodeList.Clear();
                    x.Qty = 0;
                    return true;
                });
            }
        }

        /// <summary>
        /// Backing field for IsSavingGR; false means no goods receipt save is running.
        /// </summary>
        private static bool _isSavingGR = false;


        /// <summary>
        /// Last item uid checked by OnItemBatchLocChanged; with the fields below it forms the
        /// debounce key.
        /// </summary>
        private static string _prevUID = "";

        /// <summary>
        /// Last batch number checked.
        /// </summary>
        private static string _prevBatchNo = "";

        /// <summary>
        /// Last variant index checked; 0 stands for no variant.
        /// </summary>
        private static int _prevVIdx = 0;

        /// <summary>
        /// Last location id checked.
        /// </summary>
        private static string _prevLocationId = "";

        /// <summary>
        /// Whether the last location was empty; starts true to match the empty starting location.
        /// </summary>
        private static bool _prevLocationBool = true;


        /// <summary>
        /// Joins the three parts with a bar; for example U1, LC_2 and B7 give "U1|LC_2|B7".
        /// </summary>
        internal static string CompositeKey(string uid, string loc, string batch)
        {
            return $"{uid}|{loc}|{batch}";
        }


        /// <summary>
        /// Loads the debit note list for the search period. The supplier filter is rebuilt from the
        /// ticked suppliers, then a query groups return rows per note, adds details and payments,
        /// and each row becomes a PurchaseVMList entry. Errors are shown in an error box.
        /// </summary>
        public static async Task PurchaseReturnLoad(ZendeRix.VM.Purchase.InventoryVMList vMList)
        {
            try
            {
                #region FilterQuery-Purchase
                string supplierFilter = "";

                if (vMList?.PurchaseSear is not null)
                {
                    // The selection is rebuilt from scratch on every load from the ticked entries.
                    vMList.PurchaseSear.SelectSupplierList.Clear();
                    vMList.PurchaseSear.AllSupplierSelect = false;
                    if (vMList.PurchaseSear.SupplierList is not null)
                    {
                        foreach (var item in vMList.PurchaseSear.SupplierList)
                        {
                            if (item.IsSelect)
                            {
                                // Ticking "All" switches supplier filtering off; other ticked
                                // entries add both their id and name.
                                if (item.Supplier == "All")
                                {
                                    vMList.PurchaseSear.AllSupplierSelect = true;
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(item.SupplierId))
                                    {
                                        vMList.PurchaseSear.AddSupplierList(item.SupplierId);
                                    }

                                    if (!string.IsNullOrEmpty(item.Supplier))
                                    {
                                        vMList.PurchaseSear.AddSupplierList(item.Supplier);
                                    }
                                }
                            }
                        }
                    }

                    // Selected values are matched as ids or names on the row and on the joined
                    // supplier, as in the purchase report.
                    if (!vMList.PurchaseSear.AllSupplierSelect && vMList.PurchaseSear.SelectSupplierList.Count > 0)
                    {
                        var quotedSupplierIds = vMList.PurchaseSear.SelectSupplierList
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => $"'{PelbeVanDb.MEs(s)}'");

                        var idCombined = string.Join(", ", quotedSupplierIds);


                        if (!string.IsNullOrEmpty(idCombined))
                        {
                            supplierFilter = $" AND (i.`SupplierId` IN ({idCombined}) OR i.`Supplier` IN ({idCombined}) OR s.`SupplierId` IN ({idCombined}) OR s.`Supplier` IN ({idCombined})) ";
                        }
                    }
                    else if (!string.IsNullOrEmpty(vMList.PurchaseSear.Supplier))
                    {
                        // Without a multi-pick, a single typed supplier filters the same four
                        // ways.
                        var mEsSID = PelbeVanDb.MEs(vMList.PurchaseSear.Supplier);
                        supplierFilter = $" AND (i.`SupplierId` = '{mEsSID}' OR i.`Supplier` = '{mEsSID}' OR s.`SupplierId` = '{mEsSID}' OR s.`Supplier` = '{mEsSID}') ";
                    }
                }




                #endregion

                // Only return rows are read. Quantities, totals and taxes are multiplied by -1 so
                // returns, stored negative, show positive; TotalAmount prefers the saved document
                // total and otherwise recomputes it from GTotal with freight, add-ons and
                // round-off.
                string purchaseQuery = $" SELECT @a:=@a+1 AS 'serialnumber',itemcount,Totalqty,`Date` AS 'Date', `Ref` AS 'Ref', s.`InvNo`, `IID` AS 'ID', `Total` AS 'Total', `BillNo` AS 'BillNo',\r\n" +
                                      $"\t\t\t\t\t\t\t  `Supplier` AS 'Supplier', `SupplierId` AS 'SupplierId', `ShopName` AS 'ShopName', `TaxAmt` AS 'TaxAmt',`CessAmt` as 'CessAmt', `Additional`\r\n" +
                                      $"\t\t\t\t\t\t\t  AS 'Additional', `Tax` AS 'Tax', COALESCE(m.moredetails->>'$.Discound', '') AS 'Discount', `Payment` AS 'Payment', `GTotal` AS 'GTotal',\r\n" +
                                      $"\t\t\t\t\t\t\t  if(COALESCE(m.moredetails->>'$.Total', '') != 0, COALESCE(m.moredetails->>'$.Total', ''), ((`GTotal`+ COALESCE(m.`MoreDetails`->>'$.Shipment',0)\r\n" +
                                      $"\t\t\t\t\t\t\t  + COALESCE(m.`MoreDetails`->>'$.Additional',0)- COALESCE(m.MoreDetails->>'$.Roundoff',0)) * -1)) AS 'TotalAmount',`Disc` AS 'Disc', \r\n" +
                                      $"\t\t\t\t\t\t\t  COALESCE(m.`MoreDetails`->>'$.Shipment',0) AS 'Freight', COALESCE(m.`MoreDetails`->>'$.Additional',0) AS 'AddOn', COALESCE(m.MoreDetails->>'$.Roundoff',0) \r\n" +
                                      $"\t\t\t\t\t\t\t  AS 'Roundoff', IF(COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') != '', COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') , COALESCE(m.`MoreDetails`->>'$.ccc','')) \r\n" +
                                      $"\t\t\t\t\t\t\t  AS 'PaymentMethod', COALESCE(t.PaidAmt, 0) AS 'PaidAmt', COALESCE(m.`MoreDetails`->>'$.More', '') AS 'Narration'  FROM (SELECT @a:= 0) AS a, ( SELECT `Date` AS 'Date',i.`Ref`,i.`InvNo`, \r\n                              i.`BillNo`,count(*) as 'itemcount', sum(i.Qty) * -1 as 'Totalqty',i.`Supplier`, i.`SupplierId`,s.`ShopName`, ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1)) - free))-itemDiscount) * -1,2) \r\n" +
                                      $"\t\t\t\t\t\t\t  AS 'Total',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Tax/100) * -1,2) AS 'TaxAmt',ROUND(SUM((ItemBuyingPrice*(i.Qty-free))*Cess/100) * -1,2) AS 'CessAmt', \r\n" +
                                      $"                              CONCAT('SGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0) , \r\n\t\t\t\t\t\t\t  " +
                                      "'\\nCGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') != 'true',ROUND(SUM((((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100)*0.5),2), 0),  \r\n" +
                                      $"\t\t\t\t\t\t\t  '\\nIGST : ', IF( COALESCE(tt.`MoreDetails`->>'$.ShipmentX.Interstate', 'false') = 'true', ROUND(SUM(((ItemBuyingPrice*(i.Qty-free))-itemDiscount)*Tax/100),2), 0) )  AS 'Tax',\r\n" +
                                      $"\t\t\t\t\t\t\t  ROUND(SUM((ItemBuyingPrice*((i.Qty) * (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free)-itemDiscount)+((ItemBuyingPrice*((i.Qty) *  \r\n" +
                                      $"\t\t\t\t\t\t\t  (COALESCE(i.moredetails->>'$.Dimen.CftCalc',1))-free))-itemDiscount)*Tax/100) * -1,2) AS 'GTotal',COALESCE(`Discount`,0) AS 'Discount', SUM(`itemDiscount`) AS 'Disc',\r\n" +
                                      $"                               COALESCE(`Additional`,0) AS 'Additional', COALESCE(`InvId`,0) AS 'IID', COALESCE(tt.MoreDetails->>'$.ccc',0) AS 'Payment' \r\n" +
                                      $"                              FROM `inventory` i LEFT OUTER JOIN supplier s ON i.SupplierId = s.SupplierId" +
                                      $"  LEFT OUTER JOIN items it ON i.`uid` = it.`uid` LEFT OUTER JOIN moredetails tt ON i.InvNo = tt.RefNo \r\n" +
                                      $"\t\t\t\t\t\t\t  AND tt.Table='inventory' AND tt.`mode` = 'purchase' WHERE Date(`Date`) BETWEEN '{vMList.Datef:yyyy-MM-dd}' AND '{vMList.Datet:yyyy-MM-dd}' AND `BillNo` != 'Damage' \r\n\t\t\t\t\t\t\t  " +
                                      $"AND `Ref` != 'Disable' AND (`Ref` = 'Return') and (i.`Mode` = 'Return') AND i.`Mode` != 'OpeningStock' AND i.`SupplierId` != 'OP_1' {supplierFilter}{PelbeVanBranchScope.ReportAnd("i.`outlet_id`")} GROUP BY `InvNo`,`BillNo`,`Date`,i.`SupplierId`  ) s \r\n\t\t\t\t\t\t\t" +
                                      $"  LEFT OUTER JOIN `moredetails` m ON s.`InvNo` = m.`RefNo` AND m.Table='inventory' AND m.`mode`='PurchaseReturn'  LEFT OUTER JOIN (SELECT SUM(`Amount`) AS 'PaidAmt', `Reference`, `Type` FROM \r\n" +
                                      $"\t\t\t\t\t\t\t  acctransaction WHERE `Type`='Purchase' GROUP BY `Reference`, `Type`) t ON t.`Reference` = s.`InvNo`  WHERE s.Ref != 'Stock Adjustment' ORDER BY  s.IID , s.Date ASC ; ";

                // Tracks whether any row arrived, to decide the empty-list handling.
                bool countRow = false;
                vMList.invList.Clear();

                // Each row is read into a record; ShopName and Narration fall back to empty text
                // when null.
                await foreach (var item in PelbeVanDb.MySQLStreamAsync(purchaseQuery, r => new Models.Sealed.PurchaseClasses.PurchaseReturnRow
                {
                    SerialNumber = r.GetDouble("SerialNumber"),
                    ItemCount = r.GetInt32("itemcount"),
                    TotalQty = r.GetDouble("Totalqty"),
                    Date = r.GetDateTime("Date"),
                    Ref = r.GetString("Ref"),
                    InvNo = r.GetString("InvNo"),
                    ID = r.GetInt32("ID"),
                    Total = r.GetDouble("Total"),
                    BillNo = r.GetString("BillNo"),
                    Supplier = r.GetString("Supplier"),
                    SupplierId = r.GetString("SupplierId"),
                    ShopName = !r.IsDBNull("ShopName") ? r.GetString("ShopName") : "",
                    TaxAmt = r.GetDouble("TaxAmt"),
                    CessAmt = r.GetDouble("CessAmt"),
                    Additional = r.GetDouble("Additional"),
                    Tax = r.GetString("Tax"),
                    Discount = r.GetString("Discount"),
                    Payment = r.GetString("Payment"),
                    GTotal = r.GetDouble("GTotal"),
                    TotalAmount = r.GetString("TotalAmount"),
                    Disc = r.GetDouble("Disc"),
                    Freight = r.GetString("Freight"),
                    AddOn = r.GetString("AddOn"),
                    Roundoff = r.GetString("Roundoff"),
                    PaymentMethod = r.GetString("PaymentMethod"),
                    PaidAmt = r.GetDouble("PaidAmt"),
                    Narration = !r.IsDBNull("Narration") ? r.GetString("Narration") : ""
                }, "", null))
                {
                    countRow = true;
                    PurchaseVMList temp = new();
                    temp.Date = item.Date ?? DateTime.MinValue;
                    temp.InvNo = item.InvNo?.ToString() ?? "";
                    temp.InvId = item.ID.GetValueOrDefault();
                    temp.Supplier = item.Supplier?.ToString() ?? string.Empty;
                    temp.ItemsCount = item.ItemCount.GetValueOrDefault();
                    temp.BillNo = item.BillNo ?? string.Empty;
                    temp.ItemsQty = item.TotalQty.GetValueOrDefault();
                    temp.Totalamount = ZendeRixHelper.ToDouble(item.TotalAmount ?? "");
                    temp.Total = item.Total.GetValueOrDefault();
                    temp.CessAmt = item.CessAmt.GetValueOrDefault();
                    temp.AddOn = ZendeRixHelper.ToDouble(item.AddOn ?? "");
                    temp.Tax = item.TaxAmt.GetValueOrDefault();
                    temp.Discount = ZendeRixHelper.ToDouble(item.Discount.ToString());
                    temp.Freight = ZendeRixHelper.ToDouble(item.Freight ?? "");
                    temp.Roundoff = ZendeRixHelper.ToDouble(item.Roundoff ?? "");
                    temp.Additional = item.Additional.GetValueOrDefault();
                    temp.Disc = item.Disc.GetValueOrDefault();
                    temp.Narration = item.Narration ?? string.Empty;
                    // A shallow copy is added, so the temporary entry is not shared.
                    vMList.AddInvList(temp.ShallowCopy());
                }

                // With no rows, the list is cleared and its totals refreshed so old figures are
                // not shown.
                if (!countRow)
                {
                    vMList.invList.Clear();
                    vMList.Totalchange();
                }
            }
            catch (Exception error)
            {
                // Errors are shown in an error box.
                MessageBox2.GetService().ShowE(error.Message);
            }

        }


        
        /// <summary>
        /// Resolves the concrete pack unit for a data row when the item master
        /// does not explicitly carry that unit.
        /// </summary>
        public static string ResolveItemBaseUnit(InventoryData data)
        {
            // Candidates are tried in order: the unit's FromUQC, its ToUQC, the line's main unit,
            // then the item's Quantityin; the first non-blank one is trimmed and returned. With
            // none, "NOS" is used.
            var u = data?.UnitOfMain;
            foreach (var c in new[] { u?.FromUQC, u?.ToUQC, data?.MainUoMString, data?.Item?.Quantityin })
                if (!string.IsNullOrWhiteSpace(c))
                    return c.Trim();
            return "NOS";
        }


        /// <summary>
        /// Pushes the line's prices, unit and tax into its item and opens the item editor. If the
        /// editor reports no change the line is left alone; otherwise the line takes the edited
        /// item, re-selects it and records what changed.
        /// </summary>
        public static async Task UpdateItemMain(InventoryData _inventoryData)
        {
            _inventoryData.Item.AvailableUoMListChange();
            // The item takes the line's ex-tax purchase and sale prices per unit.
            _inventoryData.Item.BuyingPrice = _inventoryData.PurchaseWithoutTaxPerUnit;
            _inventoryData.Item.SellingPrice = _inventoryData.SalesWithoutTaxPerUnit;
            // The base unit is resolved with the fallbacks of ResolveItemBaseUnit.
            _inventoryData.Item.Quantityin = ResolveItemBaseUnit(_inventoryData);

            // Marks the item as coming from inventory with no change yet, so the editor's
            // ChangeInInventory flag reports only edits made there.
            _inventoryData.Item.NewInventory = true;
            _inventoryData.Item.ChangeInInventory = false;
            _inventoryData.Item.moredetails.PurchaseTax = _inventoryData.PurchaseTax;
            _inventoryData.Item.VAT = _inventoryData.SalesTax;

            // Opens the item editor with no active cart uids.
            var _temp = await PelbeVanInventoryHelper2.GetService().ShowItemAdd(_inventoryData.Item, null);

            // An unchanged item leaves the line exactly as it was.
            if (!_temp.ChangeInInventory)
                return;

            // The line takes a copy of the edited item and its search fields are reset to that
            // item's name and code.
            _inventoryData.Item = _temp.ShallowCopy(true);
            _inventoryData.AllowSearch = false;
            _inventoryData.NameSearch = _inventoryData.Item.Name;
            _inventoryData.UIDSearch = _inventoryData.Item.code;
            _inventoryData.AllowCalcs = true;
            _inventoryData.AllowSearch = false;

            // Re-selecting the item refreshes the line from the edited item.
            await _inventoryData.OnItemSelected(false, true);
            // The differences FindChanges reports are stored on the line.
            _inventoryData.ChangesInItems = PelbeVanHelper1.FindChanges(_temp, _inventoryData.Item);

        }


        /// <summary>
        /// After confirmation, builds barcode labels for every line with stickers and prints them
        /// with the given layout file. Errors are shown in an error box.
        /// </summary>
        public static async Task AddBarcodeItem(InventoryVM inventoryVM, string barcodeJsonFile)
        {
            try
            {
                if (await MessageBox2.GetService().ShowMD("Barcode print", "Are you sure?\n", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // The shared barcode list is cleared first so only labels from this document
                    // are printed.
                    BarcodeModel._barcodeList.Dispose();

                    foreach (var item in inventoryVM.Data.Where(x => x.InvDataMore.Sticker > 0))
                    {
                        // The item UID is used as the label id, falling back to the line's search
                        // uid.
                        string? id = !string.IsNullOrEmpty(item.Item.UID) ? item.Item.UID : item.UIDSearch;


                        // Variant items add labels per variant: one per scanned code, or the
                        // variant quantity with the variant code when it has no codes.
                        if (item.itemVariant.Variants.Any())
                        {
                            foreach (var variant in item.itemVariant.Variants)
                            {
                                if (variant.CodeList.Any())
                                {
                                    foreach (var list in variant.CodeList)
                                    {
                                        inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), 1, list.Code, list.Code, variant.Price, variant.Name, variant.Type);

                                    }
                                }
                                else
                                {
                                    inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), variant.Qty, variant.Code, variant.Code, variant.Price, variant.Name, variant.Type);
                                }
                            }

                            // Stickers beyond the total variant quantity are printed with the item
                            // code; for example 10 stickers against variants of 3 and 4 add 3 more
                            // labels.
                            if ((item.InvDataMore.Sticker > item.itemVariant.Variants.Sum(x => x.Qty)))
                            {
                                double stq = item.InvDataMore.Sticker - item.itemVariant.Variants.Sum(x => x.Qty);
                                inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), stq, id, item.UIDSearch, item.SalesWithoutTaxPerUnit);
                            }
                            // Variant items skip the plain label call below.
                            continue;
                        }
                        // Items without variants get as many labels as stickers, priced at the
                        // ex-tax sale price.
                        inventoryVM.AddBarcodeValuesInModel(item.ShallowCopy(), item.InvDataMore.Sticker, id, item.UIDSearch, item.SalesWithoutTaxPerUnit);
                    }
                    // Labels are printed once, after every line is added.
                    inventoryVM.PrintBarcode2Tse(barcodeJsonFile);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }

        }

        
                /// <summary>
                /// Turns a purchase view model into a sales-style invoice object so invoice helpers
                /// can work on it. The supplier fills the customer fields; each line is looked up
                /// through UIDSearch, overwritten with purchase values and appended.
                /// </summary>
                public static async Task<InvoiceMainDatas> InventoryVMToInvoiceMainDataConverter(InventoryVM inventoryVM)
        {
            InvoiceMainDatas _InvoiceDtx = new()
            {
                InvoiceNo = inventoryVM.invMore.InvId,
                invDate = inventoryVM.invMore.DDate,
                invTime = inventoryVM.invMore.DDate,
                Orderx = inventoryVM.invMore.Orderx.ShallowCopy(),
                Shipmentx = inventoryVM.invMore.ShipmentX.ShallowCopy(),
                invPay = inventoryVM.invMore.PayX.ShallowCopy(),
                Customerx = new ZendeRix.Models.SalesModel.Customer
                {
                    cosid = inventoryVM.SupplierX.SupplierId,
                    cosname = inventoryVM.SupplierX.Supplier,
                    CusMob = inventoryVM.SupplierX.SupplierMob,
                    mores = new CusMoreLis
                    {
                        cusmores = new CusMores
                        {
                            email = inventoryVM.SupplierX.SupplierEmail,
                        }
                    }
                }
            };

            // A token source exists before the loop so the loop can cancel and dispose the
            // previous one each time.
            var _uidSearchCts = new CancellationTokenSource();
            var token = _uidSearchCts.Token;

            try
            {
                foreach (var _tempData in inventoryVM.Data)
                {
                    try
                    {
                        // Each line cancels and disposes the previous source and creates a new one
                        // before searching.
                        _uidSearchCts?.Cancel();
                        _uidSearchCts?.Dispose();
                        _uidSearchCts = new();
                        token = _uidSearchCts.Token;

                        await PelbeVanInvoiceHelper.UIDSearch(_InvoiceDtx, _tempData.Item.uidx, false, token);
                        // If the token is already cancelled after the search, the invoice built so
                        // far is returned.
                        if (token.IsCancellationRequested)
                            return _InvoiceDtx;

                        // The looked-up values are replaced with the ex-tax purchase price,
                        // purchase tax, quantity and discount percent.
                        _InvoiceDtx._InvoiceData.price = _tempData.PurchaseWithoutTax;
                        _InvoiceDtx._InvoiceData.Tax = _tempData.PurchaseTax;
                        _InvoiceDtx._InvoiceData.qty = _tempData.PurchaseQty;
                        _InvoiceDtx._InvoiceData.DiscountPerOnTaxable = _tempData.DiscountPercent;

                        // The filled line is appended to the invoice's line list.
                        await PelbeVanInvoiceHelper.InvoiceDataToList(_InvoiceDtx);
                    }
                    catch (OperationCanceledException)
                    {
                        // operation canceled
                    }
                }
            }
            finally
            {
                // The last token source is disposed when the loop ends, even after an early
                // return.
                _uidSearchCts?.Dispose();
            }

            return _InvoiceDtx;
        }

/// <summary>
/// Opens the item editor prefilled from a purchase line, for creating or editing an item. Zero tax
/// rates take the default tax. If the editor reports a change, the line takes the edited item as a
/// new item and re-selects it.
/// </summary>
public static async Task OpenItemEditorAsync(InventoryData _inventoryData, IEnumerable<string> activeCartUids)
{
_inventoryData.Item.Name = _inventoryData.NameSearch;
// Line breaks in the typed code are normalised before it becomes the item code.
_inventoryData.Item.code = (_inventoryData.UIDSearch ?? "").ReplaceLineEndings();
// A zero sales tax takes the default tax percent from the tax rules.
_inventoryData.Item.VAT = _inventoryData.SalesTax == 0d ? PelbevanPref._govRules.DefaultTaxPercent : _inventoryData.SalesTax;
_inventoryData.Item.BuyingPriceWtax = _inventoryData.PurchaseAmtUnit;
_inventoryData.Item.SellingPriceWtax = _inventoryData.SaleAmtPerUnit;
// A zero purchase tax also takes the default, and the item is marked as having a separate purchase
// tax.
_inventoryData.Item.moredetails.PurchaseTax = _inventoryData.PurchaseTax == 0d ? PelbevanPref._govRules.DefaultTaxPercent : _inventoryData.PurchaseTax;
_inventoryData.Item.moredetails.PurchaseTaxDiff = true;
// A new, temporary or non-edit item has its UID cleared and is flagged temporary, so the editor
// treats it as a new item.
if (!_inventoryData.Item.IsEdit || _inventoryData.Item.IsTempUID || _inventoryData.IsNewItem)
{
_inventoryData.Item.UID = null;
_inventoryData.Item.IsTempUID = true;
}
_inventoryData.Item.AvailableUoMListChange();
_inventoryData.Item.NewInventory = true;
_inventoryData.Item.ChangeInInventory = false;
// The active cart uids are passed to the editor.
ItemsMain edited = await PelbeVanInventoryHelper2.GetService().ShowItemAdd(_inventoryData.Item, activeCartUids);
// Without a change in the editor the line keeps its old item.
if (!edited.ChangeInInventory)
return;
_inventoryData.Item = edited.ShallowCopy(true);
_inventoryData.AllowSearch = false;
_inventoryData.NameSearch = _inventoryData.Item.Name;
_inventoryData.UIDSearch = _inventoryData.Item.code;
_inventoryData.AllowCalcs = true;
// The line is flagged as a new item rather than an update.
_inventoryData.IsNewItem = true;
_inventoryData.IsUpdateItem = false;
// Items without variants are selected with the flag set to true.
bool noVariants = !(_inventoryData.itemVariant?.Variants?.Any() ?? false);
await _inventoryData.OnItemSelected(noVariants, true);
}

        /// <summary>
        /// Runs the same steps as OpenItemEditorAsync: prefill the item from the line, open the
        /// editor and, on a change, adopt the edited item as a new item and re-select it.
        /// </summary>
        public async Task SimulateScan(InventoryData _inventoryData, IEnumerable<string> activeCartUids)
        {

            _inventoryData.Item.Name = _inventoryData.NameSearch;
            _inventoryData.Item.code = (_inventoryData.UIDSearch??"").ReplaceLineEndings();
            // A zero sales tax takes the default tax percent.
            _inventoryData.Item.VAT = _inventoryData.SalesTax == 0 ? PelbevanPref._govRules.DefaultTaxPercent : _inventoryData.SalesTax;
            _inventoryData.Item.BuyingPriceWtax = _inventoryData.PurchaseAmtUnit;
            _inventoryData.Item.SellingPriceWtax = _inventoryData.SaleAmtPerUnit;


            _inventoryData.Item.moredetails.PurchaseTax = _inventoryData.PurchaseTax == 0 ? PelbevanPref._govRules.DefaultTaxPercent : _inventoryData.PurchaseTax;
            _inventoryData.Item.moredetails.PurchaseTaxDiff = true;

            // The UID is cleared for new, temporary or non-edit items so the editor creates the
            // item.
            if (!_inventoryData.Item.IsEdit || _inventoryData.Item.IsTempUID || _inventoryData.IsNewItem)
            {
                _inventoryData.Item.UID = null;
                _inventoryData.Item.IsTempUID = true;
            }

            _inventoryData.Item.AvailableUoMListChange();
            _inventoryData.Item.NewInventory = true;
            _inventoryData.Item.ChangeInInventory = false;
            

            var item = await PelbeVanInventoryHelper2.GetService().ShowItemAdd(_inventoryData.Item, activeCartUids);
            // Only a change reported by the editor updates the line.
            if (item.ChangeInInventory)
            {
                _inventoryData.Item = item.ShallowCopy(true);
                _inventoryData.AllowSearch = false;
                _inventoryData.NameSearch = _inventoryData.Item.Name;
                _inventoryData.UIDSearch = _inventoryData.Item.code;
                _inventoryData.AllowCalcs = true;
                _inventoryData.IsNewItem = true;
                _inventoryData.IsUpdateItem = false;
                // The select flag is true when the line has no variants.
                await _inventoryData.OnItemSelected(_inventoryData.itemVariant?.Variants?.Any() != true, true);
            }
        }

    /// <summary>
    /// Loads a saved inventory invoice (purchase/return/damage) with its lines, variants and payment into the view model for editing.
    /// </summary>
    public static async Task LoadInventoryForEditAsync(InventoryVM _vm, string table, string InvNo, PurchaseMode mode)
    {
        // Errors go to the debug message; a failure partway leaves the view model half filled.
        try
        {
            // Clears the view model and shows progress before loading.
            _vm.Dispose();
            _vm.ProgressBar = true;
            // Items are loaded first so the catalogue lookups below find the lines' items.
            await PelbeVanItemHelper.LoadItems();

            // A return, adjustment or damage takes its own mode's lines only: all three number from 100001;
            // a purchase (its series shared by inter-branch purchases) takes none of theirs.
            string sql = $"SELECT * FROM {table} WHERE InvNo = '{PelbeVanDb.MEs(InvNo ?? "")}'" + (table != "inventory" ? "" : mode != PurchaseMode.Purchase ? " AND `Mode` = @mode" : " AND `Mode` NOT IN ('Return', 'StockAdjustment', 'Damage')");
            // Debit note details are stored under the mode name "PurchaseReturn"; other modes use
            // their enum name.
            object values = mode == PurchaseMode.Return ? "PurchaseReturn" : mode.ToString();
            string journalRs = await PelbeVanDb.MySQLStringAsync($"SELECT Moredetails FROM moredetails WHERE `Table` = '{table}' AND `RefNo` = '{PelbeVanDb.MEs(InvNo ?? "")}' AND `mode` = '{values}' ", "", false);
            // Invalid or empty details leave the cleared header in place.
            if (ZendeRixHelper.IsValidJson(journalRs))
            {
                _vm.invMore = (JsonConvert.DeserializeObject<InvetoryMore>(journalRs) ?? new InvetoryMore()).ShallowCopy();
            }

            // An empty stored number falls back to the number being loaded.
            _vm.invMore.InvNo = string.IsNullOrEmpty(_vm.invMore.InvNo) ? InvNo : _vm.invMore.InvNo;
            // Wallet payments are added up; for example entries of 20 and 30 give 50, and the
            // larger of that and TWallet is kept.
            double walletPaid = _vm.invMore.PayX.addPay
                .Where(x => string.Equals(x.ccc, "wallet", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.amt);
            _vm.invMore.PayX.LoadedWalletOnInvoice = Math.Max(walletPaid, _vm.invMore.PayX.TWallet);
            // Header charges, discount and TDS/TCS values are remembered as their values before
            // editing.
            _vm.PrevAdditional = _vm.invMore.Additional;
            _vm.PrevShipment = _vm.invMore.Shipment;
            _vm.PrevRoundoff = _vm.invMore.Roundoff;
            _vm.PrevDiscound = _vm.invMore.Discound;
            _vm.PrevTCS = _vm.invMore.TCS;
            _vm.PrevTCSAmt = _vm.invMore.TCSAmt;
            _vm.PrevTDS = _vm.invMore.TDS;
            _vm.PrevTDSAmt = _vm.invMore.TDSAmt;

            bool anyRow = false;
            InventoryRow? firstRow = null;
            var rows = new List<InventoryRow>();
            // All rows are collected first because batch groups are merged across rows before any
            // line is built.
            await foreach (var loaded in PelbeVanDb.MySQLStreamAsync(sql, r => new InventoryRow
                           {
                               UID = r.GetString("uid"),
                               ItemName = r.GetString("Itemname"),
                               Supplier = r.GetString("Supplier"),
                               Qty = r.GetDouble("Qty"),
                               ItemBuyingPrice = r.GetDouble("ItemBuyingPrice"),
                               ItemSellingPrice = r.GetDouble("ItemSellingPrice"),
                               Tax = r.GetDouble("Tax"),
                               Discount = r.GetDouble("Discount"),
                               Cess = r.GetDouble("Cess"),
                               MRP = r.GetDouble("mrp"),
                               Free = r.GetDouble("free"),
                               SupplierId = r.GetString("SupplierId"),
                               itemDiscount = r.GetDouble("itemDiscount"),
                               Notes = r.GetString("Notes"),
                               Date = r.GetDateTime("Date"),
                               Ref = r.GetString("Ref"),
                               InvNo = r.GetString("InvNo"),
                               InvId = r.GetInt32("InvId"),
                               MoreDetailsJson = ZendeRixHelper.TryDeserialize<inventoryMoreModel>(
                                   r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new inventoryMoreModel()
                           }, "", new Dictionary<string, object?> { ["@mode"] = mode.ToString() }))
            {
                rows.Add(loaded);
            }

            // Return and damage documents keep their batch rows as separate lines; other modes
            // merge them.
            if (mode != PurchaseMode.Return && mode != PurchaseMode.Damage)
                rows = MergeBatchGroupRows(rows);

            foreach (var row in rows)
            {
                anyRow = true;
                firstRow ??= row;

                var invTemp = new InventoryData();
                invTemp.AllowSearch = false;
                string _uidx = "";
                // The uid is also kept for the catalogue lookup.
                invTemp.UIDSearch = _uidx = row.UID.ToString() ?? string.Empty;
                // A copy of the catalogue item is used when one exists; otherwise the line
                // searches for the uid itself.
                if (ItemsModel._itemList.ItemList.Any(x => x.UID == _uidx))
                    invTemp.Item = ItemsModel._itemList.ItemList.First(x => x.UID == _uidx).ShallowCopy(true);
                else
                    invTemp.SearchUID();

                // Calculation is off while fields are restored; CalculateCost runs once further
                // down.
                invTemp.CalcPrevCost = true;
                invTemp.AllowPredictPurchaseAmount = false;
                invTemp.AllowCalcs = false;

                // For variant items, the variant set saved with this document is found by its
                // invId holding either the invoice number or the invoice id.
                if (invTemp.Item.moredetails.Variant.HasVariant)
                {
                    string uidEsc = PelbeVanDb.MEs(invTemp.UIDSearch);
                    string invNoEsc = PelbeVanDb.MEs(InvNo ?? "");
                    string invIdEsc = PelbeVanDb.MEs(row.InvId.ToString());
                    string prefixAll = $"`mode`='{table}' AND `refno` = '{uidEsc}' " +
                        $"AND COALESCE(`moredetails`->>'$.invId','') IN ('{invNoEsc}', '{invIdEsc}') ";

                    string? variantJson = null;
                    var sliceLinesCollection = row.MoreDetailsJson?.BatchSplits;
                    // A line split over more than one batch reads every slice's variant set, keyed
                    // by SliceId.
                    if (sliceLinesCollection is { Count: > 1 })
                    {
                        var variantsBySlice = new Dictionary<string, ItemVariant>();
                        await foreach (var jmoreSlice in PelbeVanDb.MySQLStreamAsync(
                            "SELECT `moredetails` FROM itemvariant WHERE " + prefixAll + " AND `moredetails`->>'$.SliceId' IS NOT NULL ORDER BY `id`;",
                            r => r.GetString(0), "", null))
                        {
                            var catSlice = ZendeRixHelper.TryDeserialize<ItemVariant>(jmoreSlice);
                            if (catSlice != null && !string.IsNullOrEmpty(catSlice.SliceId))
                                variantsBySlice[catSlice.SliceId] = catSlice;
                        }

                        ItemVariant? accumulatedLegacyItemVariant = null;
                        // Each split's variant quantities are rebuilt from its slice, then merged
                        // by variant index into one set; for example slice A with index 1 qty 2
                        // and slice B with index 1 qty 3 and index 2 qty 1 give index 1 qty 5 and
                        // index 2 qty 1.
                        foreach (var sp in sliceLinesCollection)
                        {
                            sp.VariantQty.Clear();
                            if (!variantsBySlice.TryGetValue(sp.BatchId ?? "", out var fromItemVariantTable))
                                continue;

                            foreach (var v in fromItemVariantTable.Variants.Where(x => x.Qty > 0))
                            {
                                sp.VariantQty.Add(new BatchVariantQty
                                {
                                    Idx = v.idx,
                                    Type = v.Type,
                                    Name = v.Name,
                                    Qty = v.Qty
                                });
                            }

                            if (accumulatedLegacyItemVariant == null)
                            {
                                // The first slice's set is used as the running total and is added
                                // to in place.
                                accumulatedLegacyItemVariant = fromItemVariantTable;
                            }
                            else
                            {
                                foreach (var v in fromItemVariantTable.Variants.Where(x => x.Qty > 0))
                                {
                                    var existing = accumulatedLegacyItemVariant.Variants.FirstOrDefault(x => x.idx == v.idx);
                                    if (existing != null) existing.Qty += v.Qty;
                                    else accumulatedLegacyItemVariant.AddVariants(v.ShallowCopy());
                                }
                            }
                        }

                        // The merged set is cleared of slice and batch identity before being
                        // serialized as the line's single set.
                        if (accumulatedLegacyItemVariant != null)
                        {
                            accumulatedLegacyItemVariant.SliceId = "";
                            accumulatedLegacyItemVariant.BatchNo = "";
                            variantJson = JsonConvert.SerializeObject(accumulatedLegacyItemVariant, ZendeRixHelper.JsonSettings);
                        }
                    }
                    else
                    {
                        // Lines without several splits use the newest set that has no slice id.
                        variantJson = await PelbeVanDb.MySQLStringAsync(
                            "SELECT `moredetails` FROM itemvariant WHERE " + prefixAll + " AND `moredetails`->>'$.SliceId' IS NULL ORDER BY `id` DESC LIMIT 1;",
                            "", false);
                    }

                    // Invalid JSON leaves the line without the saved variants.
                    if (ZendeRixHelper.IsValidJson(variantJson))
                    {
                        invTemp.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(variantJson ?? "{}") ?? new ItemVariant();
                        if (invTemp.Item.moredetails.Variant.HasVariant)
                            invTemp.Item.moredetails.ClearCodeAdvList();

                        // The item's variant type follows the first loaded variant.
                        if (invTemp.itemVariant.Variants.Any())
                        {
                            invTemp.Item.moredetails.Variant.VType = invTemp.itemVariant.Variants.First().Type;
                        }
                    }
                }

                // Ref is only read for the inventory table; other tables give empty text, which
                // does not parse.
                string refText;
                if (table != "inventory")
                    refText = "";
                else
                    refText = row.Ref.ToString() ?? "{}";
                PurchaseMode refMode = PurchaseMode.Purchase;
                // Spaces are removed and case ignored, so "Stock Adjustment" parses as
                // StockAdjustment; text that does not parse leaves the mode as it was.
                if (Enum.TryParse(refText.Replace(" ", ""), true, out refMode))
                    _vm._purchaseMode = refMode;
                // For modes other than purchase and return, the item's stored base unit is read as
                // the main unit; InvDataMore is replaced on the next step, so MainUoMString is
                // what carries this value forward.
                if (_vm._purchaseMode != PurchaseMode.Purchase && _vm._purchaseMode != PurchaseMode.Return)
                {
                    invTemp.InvDataMore.UnitOfMain = new UoMValue();
                    invTemp.InvDataMore.UnitOfMain.FromUQC = invTemp.InvDataMore.UnitOfMain.ToUQC = invTemp.MainUoMString = await PelbeVanDb.MySQLStringAsync($"SELECT Quantityin FROM items WHERE UID = '{PelbeVanDb.MEs(invTemp.UIDSearch)}'", "", false);
                }

                // The line details are taken from the saved row.
                invTemp.InvDataMore = row.MoreDetailsJson;
                // The saved FxUnit is kept aside and restored after CalculateCost.
                double savedFxUnit = invTemp.InvDataMore?.FxUnit ?? 0;

                // For a variant line, the code flags come from the loaded variant set when it has
                // them, otherwise from the catalogue variant.
                if (invTemp.InvDataMore.VIdx > 0)
                {
                    PurchaseVariants? found = invTemp.itemVariant?.Variants?.FirstOrDefault(x => x.idx == invTemp.InvDataMore.VIdx);
                    var log = PelbeVanItemHelper.FindCatalogVariant(invTemp.UIDSearch, invTemp.InvDataMore.VIdx, invTemp.InvDataMore.VCode);

                    if (found != null && (found.MultiCode || found.SingleCode))
                    {
                        invTemp.InvDataMore.MultiCode = found.MultiCode;
                        invTemp.InvDataMore.SingleCode = found.SingleCode;
                    }
                    else if (log != null)
                    {
                        invTemp.InvDataMore.MultiCode = log.MultiCode;
                        invTemp.InvDataMore.SingleCode = log.SingleCode;
                        // On a return, a multi-code variant with no codes is given the line's
                        // saved code, and its quantity is restored after AddCodeList.
                        if (mode == PurchaseMode.Return && found != null)
                        {
                            found.MultiCode = log.MultiCode;
                            found.SingleCode = log.SingleCode;
                            if (found.MultiCode && !found.CodeList.Any() && !string.IsNullOrWhiteSpace(invTemp.InvDataMore.VCode))
                            {
                                double backup = found.Qty;
                                found.AddCodeList(new PurchaseVariants.VariantCode
                                {
                                    Code = invTemp.InvDataMore.VCode
                                });
                                found.Qty = backup;
                            }
                        }
                    }
                }

                // The unit is taken from the saved target unit, else the source unit, else the
                // item's Quantityin; only a null value moves on to the next choice.
                var uomFoot = invTemp.InvDataMore?.UnitOfMain?.ToUQC;
                if (uomFoot == null)
                    uomFoot = invTemp.InvDataMore?.UnitOfMain?.FromUQC ?? invTemp.Item?.Quantityin;
                if (!string.IsNullOrWhiteSpace(uomFoot))
                {
                    invTemp.IsItemSelected = true;
                    invTemp.RefreshPurchaseUnitComboSelection(uomFoot.Trim());
                }

                // Tax and quantity come from the row; returns are stored negative and shown as
                // positive.
                invTemp.PurchaseTax = ZendeRixHelper.ToDouble(row.Tax.ToString() ?? "0");
                if (_vm._purchaseMode == PurchaseMode.Return || mode == PurchaseMode.Return)
                    invTemp.PurchaseQty = invTemp.PrevOnEditQty = Math.Abs(ZendeRixHelper.ToDouble(row.Qty.ToString() ?? "0"));
                else
                    invTemp.PurchaseQty = invTemp.PrevOnEditQty = ZendeRixHelper.ToDouble(row.Qty.ToString() ?? "0");

                // With inclusive purchase pricing set, the saved ex-tax price is run through
                // TaxCalc.
                double purTaxVal = ZendeRixHelper.ToDouble(row.ItemBuyingPrice.ToString() ?? "0");
                if (_vm.InvSet.PurchaseIncl)
                {
                    purTaxVal = ZendeRixHelper.TaxCalc(purTaxVal, invTemp.PurchaseTax, true);
                }

                invTemp.Item.Name = row.ItemName.ToString() ?? invTemp.Item.Name;
                if (string.IsNullOrEmpty(invTemp.Item.UID))
                    invTemp.Item.UID = row.UID?.ToString() ?? "";
                invTemp.NameSearch = row.ItemName?.ToString() ?? invTemp.Item.Name;
                // The selected item is kept as a separate copy.
                invTemp.TempSelectedItem = invTemp.Item.ShallowCopy(true);
                invTemp.PurchaseAmtUnit = purTaxVal;
                invTemp.PurchaseAmt = purTaxVal * invTemp.PurchaseQty * invTemp.UoMConvert;
                // A saved tax-inclusive price replaces the computed one and forces inclusive
                // pricing on the line.
                if (invTemp.InvDataMore?.IncTax == true && invTemp.InvDataMore.IncPrice > 0)
                {
                    invTemp.PurchaseTaxIncl = true;
                    invTemp.PurchaseAmtUnit = invTemp.InvDataMore.IncPrice;
                    invTemp.PurchaseAmt = invTemp.InvDataMore.IncPrice * invTemp.PurchaseQty * invTemp.UoMConvert;
                }

                // Cess is restored before sales pricing, which subtracts it when deriving the tax
                // rate.
                invTemp.cess = ZendeRixHelper.ToDouble(row.Cess.ToString() ?? "0");

                // Sales tax and sale price are restored with the fallbacks of
                // RestoreInventoryLineSalesPricing.
                RestoreInventoryLineSalesPricing(invTemp, row.ItemSellingPrice, _vm.InvSet.SaleIncl);
                invTemp.DiscountPercent = ZendeRixHelper.ToDouble(row.Discount.ToString() ?? "0");
                invTemp.MRP = ZendeRixHelper.ToDouble(row.MRP.ToString() ?? "0");
                // The saved line discount amount is rounded to two places.
                invTemp.DiscountAmt = Math.Round(ZendeRixHelper.ToDouble(row.itemDiscount.ToString() ?? "0"), 2);

                invTemp.FreeQty = ZendeRixHelper.ToDouble(row.Free.ToString() ?? string.Empty);
                invTemp.Notes = row.Notes.ToString() ?? string.Empty;
                invTemp.IsUpdateItem = false;
                invTemp.IsNewItem = false;
                invTemp.PrevOnEditPriceAfterDiscPerUnit = invTemp.PriceAfterDiscPerUnit;
                invTemp.OWTaxInclPerUnit = false;
                // Online and wholesale prices come from the catalogue, 0 when the uid is not
                // found.
                invTemp.OnlineAmtPerUnit = ItemsModel._itemList.GetItemByUid(invTemp.UIDSearch)?.SellingPrice1 ?? 0;
                invTemp.WholeSaleAmtPerUnit = ItemsModel._itemList.GetItemByUid(invTemp.UIDSearch)?.SellingPrice2 ?? 0;
                // A saved inclusive wholesale price then replaces the catalogue wholesale price.
                RestoreInventoryLineWholesalePricing(invTemp);
                invTemp.CalculateCost();

                // A saved non-zero FxUnit is put back after the recalculation and the line is
                // notified.
                if (savedFxUnit != 0 && invTemp.InvDataMore != null)
                {
                    invTemp.InvDataMore.FxUnit = savedFxUnit;
                    invTemp.NotifyFx();
                }

                // Previous stock rows are built so saving can compare against what this document
                // stocked. Damage and return modes write stock out, positive for returns and
                // negative for damage; other modes write stock in.
                if (invTemp.itemVariant.Variants.Any() && invTemp.InvDataMore.HasBatchSplits)
                {
                    bool isOut = _vm._purchaseMode == PurchaseMode.Damage || _vm._purchaseMode == PurchaseMode.Return;
                    // With batch splits, each slice writes a row for each variant quantity above
                    // zero at the slice's own location.
                    foreach (var slice in invTemp.GetBatchSlices())
                    {
                        foreach (var vq in slice.Batch.VariantQty.Where(e => e.Qty > 0))
                        {
                            _vm.AddPreviousStockAvailable(new StockAvailableModel
                            {
                                Stock_in = isOut ? 0 : vq.Qty,
                                Stock_out = isOut ? vq.Qty * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1) : 0,
                                UID = invTemp.UIDSearch,
                                Variant_id = vq.Idx != 0 ? vq.Idx.ToString() : "",
                                Batch_id = slice.Batch.BatchNo,
                                Loc_id = string.IsNullOrEmpty(invTemp.SliceLocationId(slice)) ? "" : "LC_" + invTemp.SliceLocationId(slice)
                            });
                        }
                    }
                }
                else if (invTemp.itemVariant.Variants.Any())
                {
                    // Without splits, single-code variants write their quantity and multi-code
                    // variants one unit per code.
                    bool isOut = _vm._purchaseMode == PurchaseMode.Damage || _vm._purchaseMode == PurchaseMode.Return;
                    foreach (var v in invTemp.itemVariant.Variants)
                    {
                        if (v.SingleCode)
                        {
                            _vm.AddPreviousStockAvailable(new StockAvailableModel
                            {
                                Stock_in = isOut ? 0 : v.Qty,
                                Stock_out = isOut ? v.Qty * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1) : 0,
                                UID = invTemp.UIDSearch,
                                Variant_id = v.idx != 0 ? v.idx.ToString() : "",
                                Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId
                            });
                        }
                        else if (v.MultiCode && v.CodeList.Any())
                        {
                            // Multi-code rows join the variant index and the code with a separator
                            // character; index 0 uses an empty variant id.
                            foreach (var code in v.CodeList)
                            {
                                _vm.AddPreviousStockAvailable(new StockAvailableModel
                                {
                                    Stock_in = isOut ? 0 : 1,
                                    Stock_out = isOut ? (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1) : 0,
                                    UID = invTemp.UIDSearch,
                                    Variant_id = v.idx == 0 ? "" : $"{v.idx}✰{code.Code}",
                                    Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                    Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId
                                });
                            }
                        }
                    }
                }
                else
                {
                    // Lines without variants write one row per batch slice with its slice
                    // quantity; lines stocked by a goods receipt write no stock in, because the
                    // receipt already did.
                    foreach (var slice in invTemp.GetBatchSlices())
                    {
                        double sliceQty = invTemp.BatchSliceLeastQty(slice);
                        _vm.AddPreviousStockAvailable(new StockAvailableModel
                        {
                            Batch_id = slice.Batch.BatchNo,
                            Variant_id = invTemp.InvDataMore.VIdx != 0 ? invTemp.InvDataMore.VIdx.ToString() : "",
                            Loc_id = string.IsNullOrEmpty(invTemp.SliceLocationId(slice)) ? "" : "LC_" + invTemp.SliceLocationId(slice),
                            Stock_in = _vm._purchaseMode == PurchaseMode.Damage || _vm._purchaseMode == PurchaseMode.Return || invTemp.InvDataMore.StockByGrn ? 0 : sliceQty,
                            Stock_out = _vm._purchaseMode == PurchaseMode.Damage || _vm._purchaseMode == PurchaseMode.Return ? sliceQty * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1) : 0,
                            UID = invTemp.UIDSearch
                        });
                    }
                }

                // The restored quantity and unit cost are kept as the values before editing.
                invTemp.PrevPurchaseQty = invTemp.TotalQtyWithFree;
                invTemp.PrevPurchaseCost = invTemp.PriceAfterDiscPerUnit;
                _vm.ProgressPerc += _vm.ProgressStep;
                // A shallow copy of the line is added to the view model.
                await _vm.AddData(invTemp.ShallowCopy());
            }

            // With no rows, the header steps below are skipped.
            if (!anyRow)
                return;

            // The header mode comes from the first row's Mode, with "return" normalised to
            // "Return"; this parse is case-sensitive.
            string fallbackSrc;
            if (table != "inventory")
                fallbackSrc = string.Empty;
            else
                fallbackSrc = firstRow?.Mode?.ToString() ?? string.Empty;
            string rtxt = fallbackSrc;
            if (rtxt == "return")
                rtxt = "Return";
            PurchaseMode fallbackMode2 = PurchaseMode.Purchase;
            if (Enum.TryParse(rtxt.Replace(" ", ""), out fallbackMode2))
                _vm._purchaseMode = fallbackMode2;

            // Payment state is rebuilt only for modes other than purchase, return, stock
            // adjustment and inter-branch purchase.
            if (_vm._purchaseMode != PurchaseMode.Purchase &&
                _vm._purchaseMode != PurchaseMode.Return &&
                _vm._purchaseMode != PurchaseMode.StockAdjustment &&
                _vm._purchaseMode != PurchaseMode.InterBranchPurchase)
            {
                _vm.invMore.PDate = PelbeVanHelper1.StringToDate(firstRow?.Date.ToString() ?? string.Empty, false);
                _vm.invMore.PayX.Dispose();
                if (_vm.invMore.ccc == "Cash")
                {
                    _vm.invMore.PayX.XCash = true;
                    _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment { amt = _vm.invMore.Total, ccc = "Cash" });
                }
                else if (_vm.invMore.pcr == "Card")
                {
                    _vm.invMore.PayX.XCard = true;
                    _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment { amt = _vm.invMore.Total, ccc = "Card" });
                }
                else if (_vm.invMore.ccc == "Bank")
                {
                    _vm.invMore.PayX.XBank = true;
                    _vm.invMore.PayX.BankName = _vm.invMore.pcr;
                    _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment { amt = _vm.invMore.Total, ccc = "Bank" });
                }
                else if (_vm.invMore.ccc == "Due")
                {
                    _vm.invMore.PayX.XDue = true;
                    _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment { amt = _vm.invMore.Total, ccc = "Due" });
                }
                else if (_vm.invMore.ccc == "Part")
                {
                    // A part payment with no saved entries is rebuilt from the stored due, cash,
                    // card and UPI totals, adding only the positive amounts (due only when
                    // UsePartDue is set).
                    _vm.invMore.PayX.XPart = true;
                    if (!_vm.invMore.PayX.addPay.Any())
                    {
                        if (_vm.invMore.PayX.UsePartDue)
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment { amt = _vm.invMore.PayX.TDue, ccc = "Due" });
                        if (_vm.invMore.PayX.TCash > 0)
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment { amt = _vm.invMore.PayX.TCash, ccc = "Cash" });
                        if (_vm.invMore.PayX.TCard > 0)
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment { amt = _vm.invMore.PayX.TCard, ccc = "Card" });
                        if (_vm.invMore.PayX.TUPI > 0)
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment { amt = _vm.invMore.PayX.TUPI, ccc = "UPI" });
                    }
                }
                else if (_vm.invMore.pcr == "Credit")
                {
                    _vm.invMore.PayX.XDue = true;
                }

                _vm.invMore.PayX.invTotal = _vm.invMore.Total;
            }

            // The invoice id comes from the first row.
            _vm.invMore.InvId = firstRow?.InvId.ToString() ?? "0";
            string _supid = firstRow?.SupplierId.ToString() ?? string.Empty;
            if (!string.IsNullOrEmpty(_supid))
            {
                // For inter-branch purchases the supplier is a location whose id with the "LC_"
                // prefix matches the stored id.
                if (_vm._purchaseMode == PurchaseMode.InterBranchPurchase)
                {
                    await ItemsModel._locationList.LocationList();
                    if (ItemsModel._locationList.locations.Any(x => "LC_" + x.Id == _supid))
                    {
                        var location = ItemsModel._locationList.locations.First(x => "LC_" + x.Id == _supid);
                        _vm.SupplierX = new SupplierModel.Supplier_model
                        {
                            SupplierId = "LC_" + location.Id,
                            Supplier = location.Location
                        };
                    }
                }
                else
                {
                    // Other modes reload the supplier list and take a copy of the matching
                    // supplier.
                    await SupplierModel._SupplierList.LoadSupplier();
                    if (SupplierModel._SupplierList.Supplier.Any(x => x.SupplierId == _supid))
                        _vm.SupplierX = SupplierModel._SupplierList.Supplier.First(x => x.SupplierId == _supid).ShallowCopy();
                }
            }

            // Debit notes combine their variant group lines after loading.
            if (_vm is PurchaseReturnVM returnVm)
                returnVm.CombineVariantGroupLines();

            // Final steps run in a fixed order: the edit flag, the payment kind, data and TDS/TCS
            // refresh, totals, then a sync of payments from the ledger.
            _vm.IsEdit = true;
            _vm.invMore.ccc = _vm.invMore.PayX.ccc;
            _vm.OnDataChanged();
            _vm.invMore.RestoreTdsTcsPercentages();
            _vm.invMore.OnTotalChanged();
            _vm.invMore.PayX.invTotal = _vm.invMore.Total;
            // ConfigureAwait(false) lets the rest of the method continue off the calling context.
            await ChequeLedgerSyncHelper.SyncInvPaymentFromLedgerAsync(_vm.invMore.PayX, InvNo, false).ConfigureAwait(false);
            // The wallet amount loaded on the invoice keeps the larger of its earlier value and
            // the ledger-synced wallet total.
            _vm.invMore.PayX.LoadedWalletOnInvoice = Math.Max(_vm.invMore.PayX.LoadedWalletOnInvoice, _vm.invMore.PayX.TWallet);
            _vm.tempData.Dispose();
            _vm.ProgressBar = false;
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "");
        }
    }

        /// <summary>
        /// Escapes a value with the MySqlConnector helper; null is treated as empty text.
        /// </summary>
        private static string SqlValue(string? value) => MySqlConnector.MySqlHelper.EscapeString(value ?? string.Empty);


        /// <summary>
        /// Instance loader for editing a document into the _vm field. It follows the static
        /// LoadInventoryForEditAsync but reads every row of the number without a Mode filter, does
        /// not merge batch groups, and picks one variant set per line by invId equal to the number.
        /// </summary>
        public async Task GetinventoryforEdit(string InvNo, string table, PurchaseMode mode)
        {
            try
            {
                _vm.Dispose();
                _vm.ProgressBar = true;
                await PelbeVanItemHelper.LoadItems();

                // Every row with the number is read, whatever its Mode.
                string linesSql = $"SELECT * FROM {table} WHERE InvNo = '{SqlValue(InvNo)}'";
                string qry = mode == PurchaseMode.Return ? "PurchaseReturn" : mode.ToString();
                // Details are looked up by table, number and mode name, with returns stored as
                // "PurchaseReturn".
                string mores = await PelbeVanDb.MySQLStringAsync($"SELECT Moredetails FROM moredetails WHERE `Table` = '{SqlValue(table)}' AND `RefNo` = '{SqlValue(InvNo)}' AND `mode` = '{SqlValue(qry)}' ");

                if (ZendeRixHelper.IsValidJson(mores))
                    _vm.invMore =
                        (Newtonsoft.Json.JsonConvert.DeserializeObject<Models.InvetoryModel.InvetoryMore>(mores) ??
                         new Models.InvetoryModel.InvetoryMore()).ShallowCopy();
                // An empty stored number falls back to the number being loaded.
                _vm.invMore.InvNo = _vm.invMore.InvNo == "" || string.IsNullOrEmpty(_vm.invMore.InvNo)
                    ? InvNo
                    : _vm.invMore.InvNo;
                // Wallet payments are summed and the larger of that and TWallet is kept.
                var wallet = _vm.invMore.PayX.addPay.Where(x => string.Equals(x.ccc, "wallet", StringComparison.OrdinalIgnoreCase)).Sum(x => x.amt);
                _vm.invMore.PayX.LoadedWalletOnInvoice = Math.Max(wallet, _vm.invMore.PayX.TWallet);

                // Header values are remembered as they were before editing.
                _vm.PrevAdditional = _vm.invMore.Additional;
                _vm.PrevShipment = _vm.invMore.Shipment;
                _vm.PrevRoundoff = _vm.invMore.Roundoff;
                _vm.PrevDiscound = _vm.invMore.Discound;
                _vm.PrevTCS = _vm.invMore.TCS;
                _vm.PrevTCSAmt = _vm.invMore.TCSAmt;
                _vm.PrevTDS = _vm.invMore.TDS;
                _vm.PrevTDSAmt = _vm.invMore.TDSAmt;

                bool invRowsApplied = false;
                InventoryRow? prevInvRow = null;
                // Rows are processed as they stream; the first one is kept for the header steps
                // after the loop.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                    linesSql,
                    r => new InventoryRow
                    {
                        UID = r.GetString("uid"),
                        ItemName = r.GetString("Itemname"),
                        Supplier = r.GetString("Supplier"),
                        Qty = r.GetDouble("Qty"),
                        ItemBuyingPrice = r.GetDouble("ItemBuyingPrice"),
                        ItemSellingPrice = r.GetDouble("ItemSellingPrice"),
                        Tax = r.GetDouble("Tax"),
                        Discount = r.GetDouble("Discount"),
                        Cess = r.GetDouble("Cess"),
                        MRP = r.GetDouble("mrp"),
                        Free = r.GetDouble("free"),
                        SupplierId = r.GetString("SupplierId"),
                        itemDiscount = r.GetDouble("itemDiscount"),
                        Notes = r.GetString("Notes"),
                        Date = r.GetDateTime("Date"),
                        Ref = r.GetString("Ref"),
                        InvNo = r.GetString("InvNo"),
                        InvId = r.GetInt32("InvId"),
                        MoreDetailsJson =
                            ZendeRixHelper.TryDeserialize<Models.InvetoryModel.inventoryMoreModel>(
                                r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ??
                            new Models.InvetoryModel.inventoryMoreModel()
                    }))
                {
                    invRowsApplied = true;
                    prevInvRow ??= row;
                    var invTemp = new InventoryData();
                    invTemp.AllowSearch = false;
                    string _uidx = "";
                    invTemp.UIDSearch = _uidx = row.UID.ToString() ?? string.Empty;
                    if (ItemsModel._itemList.ItemList.Any(x => x.UID == _uidx))
                        invTemp.Item = ItemsModel._itemList.ItemList.First(x => x.UID == _uidx).ShallowCopy(true);
                    else
                        invTemp.SearchUID();

                    invTemp.CalcPrevCost = true;
                    invTemp.AllowPredictPurchaseAmount = false;
                    invTemp.AllowCalcs = false;

                    if (invTemp.Item.moredetails.Variant.HasVariant)
                    {
                        // The variant set is matched by invId equal to the invoice number only.
                        string json = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT `moredetails` FROM itemvariant WHERE `mode`='{SqlValue(table)}' AND `refno` = '{SqlValue(invTemp.UIDSearch)}' AND COALESCE(`moredetails`->>'$.invId','') = '{SqlValue(InvNo)}' ");
                        if (ZendeRixHelper.IsValidJson(json))
                        {
                            invTemp.itemVariant = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.InvetoryModel.ItemVariant>(json ?? "{}") ??
                                                  new Models.InvetoryModel.ItemVariant();
                            if (invTemp.Item.moredetails.Variant.HasVariant) invTemp.Item.moredetails.ClearCodeAdvList();
                            if (invTemp.itemVariant.Variants.Any()) invTemp.Item.moredetails.Variant.VType = invTemp.itemVariant.Variants.First().Type;
                        }
                    }

                    // For the inventory table each row's Ref may switch the view model's mode;
                    // spaces are removed and case ignored.
                    string rowMode = table == "inventory" ? row.Ref.ToString() ?? "{}" : "";
                    if (Enum.TryParse<PurchaseMode>(rowMode.Replace(" ", ""), true, out var parsedRowMode))
                        _vm._purchaseMode = parsedRowMode;

                    // Modes other than purchase and return read the item's stored base unit; only
                    // MainUoMString survives the replacement of InvDataMore just after.
                    bool setPurchaseQuantityInTopUnit =
                        _vm._purchaseMode != PurchaseMode.Purchase && _vm._purchaseMode != PurchaseMode.Return;
                    if (setPurchaseQuantityInTopUnit)
                    {
                        invTemp.InvDataMore.UnitOfMain = new UoMValue();
                        invTemp.MainUoMString =
                            invTemp.InvDataMore.UnitOfMain.ToUQC =
                                invTemp.InvDataMore.UnitOfMain.FromUQC =
                                    await PelbeVanDb.MySQLStringAsync(
                                        $"SELECT Quantityin FROM items WHERE UID = '{SqlValue(invTemp.UIDSearch)}'");
                    }
                    invTemp.InvDataMore = row.MoreDetailsJson;
                    // The active unit is the saved target unit, else the source unit, else the
                    // item's Quantityin.
                    var activeUqc = invTemp.InvDataMore?.UnitOfMain?.ToUQC
                                    ?? invTemp.InvDataMore?.UnitOfMain?.FromUQC
                                    ?? invTemp.Item?.Quantityin;
                    if (!string.IsNullOrWhiteSpace(activeUqc))
                    {
                        invTemp.IsItemSelected = true;
                        invTemp.RefreshPurchaseUnitComboSelection(activeUqc.Trim());
                    }

                    invTemp.PurchaseTax = ZendeRixHelper.ToDouble($"{row.Tax}");
                    // Returns are shown with positive quantities.
                    if (_vm._purchaseMode == PurchaseMode.Return ||
                        mode == PurchaseMode.Return)
                    {
                        invTemp.PurchaseQty = invTemp.PrevOnEditQty = Math.Abs(
                            ZendeRixHelper.ToDouble($"{row.Qty}"));
                    }
                    else
                    {
                        invTemp.PurchaseQty = invTemp.PrevOnEditQty =
                            ZendeRixHelper.ToDouble($"{row.Qty}");
                    }

                    double amt = ZendeRixHelper.ToDouble($"{row.ItemBuyingPrice}");
                    // With inclusive purchase pricing, the saved price is run through TaxCalc with
                    // its default third argument.
                    if (_vm.InvSet.PurchaseIncl) amt = ZendeRixHelper.TaxCalc(amt, invTemp.PurchaseTax);

                    invTemp.Item.Name = row.ItemName.ToString() ?? invTemp.Item.Name;
                    if (string.IsNullOrEmpty(invTemp.Item.UID)) invTemp.Item.UID = row.UID?.ToString() ?? "";
                    invTemp.NameSearch = row.ItemName?.ToString() ?? invTemp.Item.Name;
                    invTemp.TempSelectedItem = invTemp.Item.ShallowCopy(true);
                    invTemp.PurchaseAmtUnit = amt;
                    invTemp.PurchaseAmt = amt * invTemp.PurchaseQty *
                                          invTemp.UoMConvert;

                    // A saved inclusive price overrides the computed one.
                    if ((invTemp.InvDataMore?.IncTax ?? false) && invTemp.InvDataMore.IncPrice > 0.0)
                    {
                        invTemp.PurchaseTaxIncl = true;
                        invTemp.PurchaseAmtUnit = invTemp.InvDataMore.IncPrice;
                        invTemp.PurchaseAmt = invTemp.InvDataMore.IncPrice * invTemp.PurchaseQty *
                                              invTemp.UoMConvert;
                    }

                    invTemp.cess = ZendeRixHelper.ToDouble($"{row.Cess}");

                    // Sales tax and sale price are restored with the same fallbacks as in the
                    // static loader.
                    RestoreInventoryLineSalesPricing(invTemp, row.ItemSellingPrice, _vm.InvSet.SaleIncl);
                    invTemp.DiscountPercent = ZendeRixHelper.ToDouble($"{row.Discount}");
                    invTemp.MRP = ZendeRixHelper.ToDouble($"{row.MRP}");
                    invTemp.DiscountAmt = Math.Round(ZendeRixHelper.ToDouble($"{row.itemDiscount}"), 2);
                    invTemp.FreeQty = ZendeRixHelper.ToDouble($"{row.Free}".ToString() ?? string.Empty);
                    invTemp.Notes = row.Notes.ToString() ?? string.Empty;

                    invTemp.IsUpdateItem = false;
                    invTemp.IsNewItem = false;
                    invTemp.PrevOnEditPriceAfterDiscPerUnit = invTemp.PriceAfterDiscPerUnit;
                    invTemp.OWTaxInclPerUnit = false;


                    // Online and wholesale prices come from the catalogue entry with the same UID,
                    // else 0.
                    invTemp.OnlineAmtPerUnit = ItemsModel._itemList.ItemList.Any(x => x.UID == invTemp.Item.UID)
                        ? ItemsModel._itemList.ItemList.First(x => x.UID == invTemp.Item.UID).SellingPrice1
                        : 0;
                    invTemp.WholeSaleAmtPerUnit = ItemsModel._itemList.ItemList.Any(x => x.UID == invTemp.Item.UID)
                        ? ItemsModel._itemList.ItemList.First(x => x.UID == invTemp.Item.UID).SellingPrice2
                        : 0;

                    invTemp.CalculateCost();
                    // Stock rows are built per variant as in the static loader, with no
                    // batch-split handling.
                    if (invTemp.itemVariant.Variants.Any())
                    {
                        foreach (var variant in invTemp.itemVariant.Variants)
                        {
                            if (variant.SingleCode)
                            {
                                _vm.AddPreviousStockAvailable(new StockAvailableModel
                                {
                                    Stock_in = _vm._purchaseMode == PurchaseMode.Damage ||
                                               _vm._purchaseMode == PurchaseMode.Return
                                        ? 0
                                        : variant.Qty,
                                    Stock_out = _vm._purchaseMode == PurchaseMode.Damage ||
                                                _vm._purchaseMode == PurchaseMode.Return
                                        ? variant.Qty * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1)
                                        : 0,
                                    UID = invTemp.UIDSearch,
                                    Variant_id = variant.idx == 0 ? "" : variant.idx.ToString(),
                                    Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                    Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId)
                                        ? ""
                                        : string.Concat("LC_", invTemp.InvDataMore.LocationId),
                                });
                            }
                            else if (variant.MultiCode && variant.CodeList.Any())
                            {
                                foreach (var code in variant.CodeList)
                                {
                                    _vm.AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        Stock_in = _vm._purchaseMode == PurchaseMode.Damage ||
                                                   _vm._purchaseMode == PurchaseMode.Return
                                            ? 0
                                            : 1,
                                        Stock_out = _vm._purchaseMode == PurchaseMode.Damage ||
                                                    _vm._purchaseMode == PurchaseMode.Return
                                            ? _vm._purchaseMode == PurchaseMode.Return ? 1 : -1
                                            : 0,
                                        UID = invTemp.UIDSearch,
                                        Variant_id = variant.idx == 0 ? "" : variant.idx + "✰" + code.Code,
                                        Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                        Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId)
                                            ? ""
                                            : string.Concat("LC_", invTemp.InvDataMore.LocationId),
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        // Lines without variants write one row for the full quantity including
                        // free; returns positive out, damage negative out.
                        _vm.AddPreviousStockAvailable(new StockAvailableModel
                        {
                            Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                            Variant_id = invTemp.InvDataMore.VIdx == 0 ? "" : invTemp.InvDataMore.VIdx.ToString(),
                            Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId)
                                ? ""
                                : string.Concat("LC_", invTemp.InvDataMore.LocationId),
                            Stock_in = _vm._purchaseMode == PurchaseMode.Damage ||
                                       _vm._purchaseMode == PurchaseMode.Return
                                ? 0
                                : invTemp.TotalQtyWithFree,
                            Stock_out = _vm._purchaseMode == PurchaseMode.Damage ||
                                        _vm._purchaseMode == PurchaseMode.Return
                                ? invTemp.TotalQtyWithFree * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1)
                                : 0,
                            UID = invTemp.UIDSearch
                        });
                    }

                    // Quantity and cost are kept as their values before editing.
                    invTemp.PrevPurchaseQty = invTemp.TotalQtyWithFree;
                    invTemp.PrevPurchaseCost = invTemp.PriceAfterDiscPerUnit;
                    #region Dispatcher

                    _vm.ProgressPerc += _vm.ProgressStep;

                    await _vm.AddData(invTemp.ShallowCopy());
                    #endregion
                }

                // Header steps run only when at least one row was read.
                if (invRowsApplied)
                {
                    // The header mode comes from the first row's Mode, with "return" normalised.
                    string headerMode = table == "inventory" ? prevInvRow?.Mode?.ToString() ?? string.Empty : string.Empty;
                    if (headerMode == "return")
                        headerMode = "Return";
                    if (Enum.TryParse<PurchaseMode>(headerMode.Replace(" ", ""), out var parsedHeaderMode))
                        _vm._purchaseMode = parsedHeaderMode;

                    // Payments are rebuilt only for modes outside purchase, return, stock
                    // adjustment and inter-branch purchase.
                    bool setDeliveryDateSameAsInvoice = _vm._purchaseMode != PurchaseMode.Purchase &&
                                                        _vm._purchaseMode != PurchaseMode.Return &&
                                                        _vm._purchaseMode != PurchaseMode.StockAdjustment &&
                                                        _vm._purchaseMode != PurchaseMode.InterBranchPurchase;
                    if (setDeliveryDateSameAsInvoice)
                    {
                        _vm.invMore.PDate =
                            PelbeVanHelper1.StringToDate((prevInvRow?.Date.ToString()) ?? string.Empty);

                        _vm.invMore.PayX.Dispose();
                        if (_vm.invMore.ccc == "Cash")
                        {
                            _vm.invMore.PayX.XCash = true;
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment()
                                { amt = _vm.invMore.Total, ccc = "Cash" });
                        }
                        else if (_vm.invMore.pcr == "Card")
                        {
                            _vm.invMore.PayX.XCard = true;
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment()
                                { amt = _vm.invMore.Total, ccc = "Card" });
                        }
                        else if (_vm.invMore.ccc == "Bank")
                        {
                            _vm.invMore.PayX.XBank = true;
                            _vm.invMore.PayX.BankName = _vm.invMore.pcr;
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment()
                                { amt = _vm.invMore.Total, ccc = "Bank" });
                        }
                        else if (_vm.invMore.ccc == "Due")
                        {
                            _vm.invMore.PayX.XDue = true;
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment()
                                { amt = _vm.invMore.Total, ccc = "Due" });
                        }
                        else if (_vm.invMore.ccc == "Part")
                        {
                            // Part payments with no entries are rebuilt from the stored totals
                            // that are above zero.
                            _vm.invMore.PayX.XPart = true;
                            if (!_vm.invMore.PayX.addPay.Any())
                            {
                                if (_vm.invMore.PayX.UsePartDue)
                                    _vm.invMore.PayX.addPay.Add(
                                        new Models.SalesModel.AdditionalPayment
                                            { amt = _vm.invMore.PayX.TDue, ccc = "Due" });
                                if (_vm.invMore.PayX.TCash > 0.0)
                                    _vm.invMore.PayX.addPay.Add(
                                        new Models.SalesModel.AdditionalPayment
                                            { amt = _vm.invMore.PayX.TCash, ccc = "Cash" });
                                if (_vm.invMore.PayX.TCard > 0.0)
                                    _vm.invMore.PayX.addPay.Add(
                                        new Models.SalesModel.AdditionalPayment
                                            { amt = _vm.invMore.PayX.TCard, ccc = "Card" });
                                if (_vm.invMore.PayX.TUPI > 0.0)
                                    _vm.invMore.PayX.addPay.Add(
                                        new Models.SalesModel.AdditionalPayment
                                            { amt = _vm.invMore.PayX.TUPI, ccc = "UPI" });
                            }
                        }
                        else if (_vm.invMore.pcr == "Credit")
                        {
                            _vm.invMore.PayX.XDue = true;
                        }

                        _vm.invMore.PayX.invTotal = _vm.invMore.Total;
                    }

                    // The invoice id comes from the first row, 0 when none.
                    _vm.invMore.InvId = $"{prevInvRow?.InvId ?? 0}";
                    var _supid = prevInvRow?.SupplierId.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(_supid))
                    {
                        // Inter-branch documents use a location as the supplier, matched by its
                        // "LC_" id.
                        if (_vm._purchaseMode == PurchaseMode.InterBranchPurchase)
                        {
                            await ItemsModel._locationList.LocationList();
                            if (ItemsModel._locationList.locations.Any(x => $"LC_{x.Id}" == _supid))
                            {
                                var _var = ItemsModel._locationList.locations.First(x => $"LC_{x.Id}" == _supid);
                                _vm.SupplierX = new Models.SupplierModel.Supplier_model()
                                    { SupplierId = $"LC_{_var.Id}", Supplier = _var.Location };
                            }
                        }
                        else
                        {
                            await Models.SupplierModel._SupplierList.LoadSupplier();
                            if (Models.SupplierModel._SupplierList.Supplier.Any(x => x.SupplierId == _supid))
                                _vm.SupplierX = Models.SupplierModel._SupplierList.Supplier
                                    .First(x => x.SupplierId == _supid).ShallowCopy();
                        }
                    }

                    // The closing steps match the static loader's, ending with the ledger payment
                    // sync and the wallet amount.
                    _vm.IsEdit = true;
                    _vm.invMore.ccc = _vm.invMore.PayX.ccc;

                    _vm.OnDataChanged();
                    _vm.invMore.RestoreTdsTcsPercentages();
                    _vm.invMore.OnTotalChanged();
                    _vm.invMore.PayX.invTotal = _vm.invMore.Total;
                    await ChequeLedgerSyncHelper.SyncInvPaymentFromLedgerAsync(_vm.invMore.PayX, InvNo, false)
                        .ConfigureAwait(false);

                    _vm.invMore.PayX.LoadedWalletOnInvoice = Math.Max(_vm.invMore.PayX.LoadedWalletOnInvoice,
                        _vm.invMore.PayX.TWallet);
                    _vm.tempData.Dispose();
                    _vm.ProgressBar = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }

        }

        /// <summary>
        /// Goods-receipt documents that are not disabled or converted, for the GRN page's "existing document"
        /// picker. Searchable by inventory number / supplier / bill.
        /// </summary>
        public static async Task<List<GrnPickItem>> GetGrnPickListAsync(string search)
        {
            // Lists goods receipt notes for the picker, optionally filtered by text against
            // number, supplier or bill.
            var rows = new List<GrnPickItem>();
            // A null search becomes empty, which lists notes without a text filter.
            search = (search ?? "").Trim();

            var parms = new Dictionary<string, object>();
            string extra = "";
            if (search.Length > 0)
            {
                extra = "AND (`InvNo` LIKE @q OR `Supplier` LIKE @q OR `BillNo` LIKE @q) ";
                // Backslash, % and _ are escaped so the text matches literally; for example 10_A
                // becomes %10\_A%.
                parms["@q"] = "%" + search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            }

            // Notes with invalid JSON are kept; valid ones marked Disabled or Converted are
            // dropped. One row per note, newest first, at most 300.
            string sqlCommand = "SELECT `InvNo`, MAX(`Supplier`) AS `Supplier`, MAX(`BillNo`) AS `BillNo`, MAX(`Date`) AS `Date`, COUNT(*) AS `Lines`, SUM(`TotalPrice`) AS `Amount` FROM `goodsreceipt` WHERE (NOT JSON_VALID(`moredetails`) OR COALESCE(`moredetails`->>'$.Status','') NOT IN ('Disabled','Converted')) " + extra + PelbeVanBranchScope.And("`outlet_id`") + " GROUP BY `InvNo` ORDER BY MAX(`Date`) DESC LIMIT 300";
            await foreach (var (Title, Subtitle, BillNo, Date, Lines, Amount)
                in PelbeVanDb.MySQLStreamAsync<(string, string, string, DateTime, double, double)>(
                    sqlCommand,
                    r => (PelbeVanDb.SafeStr(r, "InvNo"), PelbeVanDb.SafeStr(r, "Supplier"), PelbeVanDb.SafeStr(r, "BillNo"), r.IsDBNull(r.GetOrdinal("Date")) ? DateTime.MinValue : r.GetDateTime("Date"), PelbeVanDb.SafeDouble(r, "Lines"), PelbeVanDb.SafeDouble(r, "Amount")), "", parms.Count > 0 ? parms : null))
            {
                // The subtitle uses "item" for one line and "items" otherwise, such as "3 items".
                rows.Add(new GrnPickItem
                {
                    InvNo = Title,
                    Supplier = Subtitle,
                    BillNo = BillNo,
                    Date = Date,
                    Lines = (int)Lines,
                    Amount = Amount,
                    Title = Title + "  ·  " + Subtitle,
                    Subtitle = Date.ToString("dd-MMM-yyyy") + "  ·  " + Lines + " item" + (Lines == 1 ? "" : "s"),
                });
            }
            return rows;
        }


        /// <summary>
        /// Builds a goods receipt prefill from a purchase's lines still awaiting a receipt, less
        /// what earlier live receipts of that purchase already brought in per item, location and
        /// batch. Returns null when nothing remains.
        /// </summary>
        public static async Task<InvetoryList?> BuildFromPurchaseRequestAsync(string purchaseInvNo)
        {
            // Escaped once here: the request number is reused in the queries below.
            string invNo = PelbeVanDb.MEs(purchaseInvNo);

            // What this request has ALREADY been brought into stock for, per item + location + batch,
            // so the prefill only carries what is still to come.
            var alreadyStocked = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Received quantities are summed per key made by ReceivedKey from uid, location and
            // batch.
            await foreach (var (key, qty) in PelbeVanDb.MySQLStreamAsync<(string Key, double Qty)>(
                $"SELECT `uid`, COALESCE(`moredetails`->>'$.LocationId','') AS `Loc`, COALESCE(`moredetails`->>'$.GrnBatchNo','') AS `Batch`, " +
                $"SUM(`Qty`) AS `Qty` FROM `goodsreceipt` WHERE {GrnLiveWhere} AND COALESCE(`moredetails`->>'$.GrnPurchaseRef','') = '{invNo}' " +
                $"GROUP BY `uid`, `Loc`, `Batch`",
                r => (Key: ReceivedKey(PelbeVanDb.SafeStr(r, "uid"), PelbeVanDb.SafeStr(r, "Loc"), PelbeVanDb.SafeStr(r, "Batch")), Qty: PelbeVanDb.SafeDouble(r, "Qty"))))
            {
                alreadyStocked[key] = qty;
            }

            // The new list starts with no lines and saving not allowed.
            var Data = new InvetoryList
            {
                Data = new ObservableCollection<InvetoryItem>(),
                SavePurBool = false,
            };
            // The purchase number is kept as PurchaseRef; SaveGoodsReceiptCore copies it into each
            // line's GrnPurchaseRef and marks the lines Converted.
            Data._invetorymore.PurchaseRef = purchaseInvNo;

            // Serial numbers start at 1 and count only lines that are kept.
            int slNo = 1;
            // Only the lines of this request that are still awaiting a GRN.
            string sqlCommand =
                $"SELECT i.`uid`, i.`Itemname`, i.`ItemBuyingPrice`, i.`ItemSellingPrice`, i.`Tax`, i.`mrp`, i.`Supplier`, i.`SupplierId`, " +
                $"COALESCE(i.`moredetails`->>'$.LocationId','') AS `Loc`, COALESCE(i.`moredetails`->>'$.Batch.BatchNo','') AS `Batch`, {PurchaseLineBaseQtySql} AS `Qty` " +
                $"FROM `inventory` i WHERE i.`InvNo` = '{invNo}' AND {AwaitingGrnLineWhere}";

            await foreach (var row in PelbeVanDb.MySQLStreamAsync<(
                string Uid, string Name, double BuyingPrice, double SellingPrice, double Tax, double Mrp,
                string Supplier, string SupplierId, string Loc, string Batch, double Qty)>(
                sqlCommand,
                r => (
                    Uid: PelbeVanDb.SafeStr(r, "uid"),
                    Name: PelbeVanDb.SafeStr(r, "Itemname"),
                    BuyingPrice: PelbeVanDb.SafeDouble(r, "ItemBuyingPrice"),
                    SellingPrice: PelbeVanDb.SafeDouble(r, "ItemSellingPrice"),
                    Tax: PelbeVanDb.SafeDouble(r, "Tax"),
                    Mrp: PelbeVanDb.SafeDouble(r, "mrp"),
                    Supplier: PelbeVanDb.SafeStr(r, "Supplier"),
                    SupplierId: PelbeVanDb.SafeStr(r, "SupplierId"),
                    Loc: PelbeVanDb.SafeStr(r, "Loc"),
                    Batch: PelbeVanDb.SafeStr(r, "Batch"),
                    Qty: PelbeVanDb.SafeDouble(r, "Qty"))))
            {
                // Take off what previous documents of THIS request already brought in, matching the same
                // location + batch (no batch info → plain quantity).
                string key = ReceivedKey(row.Uid, row.Loc, row.Batch);
                // The received total for a key is used up line by line; for example 12 received
                // against lines of 10 and 5 covers 10 of the first and 2 of the second, leaving 3.
                double already = alreadyStocked.GetValueOrDefault(key);
                double covered = Math.Min(already, row.Qty);
                alreadyStocked[key] = already - covered;

                // The remainder is rounded to four places.
                double remaining = Math.Round(row.Qty - covered, 4);
                // Lines with nothing remaining are skipped.
                if (remaining <= 0)
                {
                    continue; // fully received, nothing to put in this document
                }

                // Track the supplier for the document; if several suppliers remain, the last one wins.
                Data.Supplier = row.Supplier;
                // Header supplier fields are overwritten by each kept line.
                Data.SupplierId = row.SupplierId;

                // The catalogue entry, if any, supplies barcode and unit.
                var master = ZendeRix.Models.ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.uidx == row.Uid);

                // SearchItems stays off while the line is filled and is switched on at the end.
                var dt = new InvetoryItem
                {
                    SearchItems = false,
                    IsActiveItem = true,
                    SlNo = slNo++,
                };
                dt.Itemuid = dt.uid = row.Uid;
                dt.NewItemname = dt.Itemname = row.Name;
                dt.Tax = row.Tax;
                dt.BuyingPriceDummy = row.BuyingPrice;
                dt.ItemSellingPrice = row.SellingPrice;
                // The with-tax selling price is worked out from the line's tax.
                dt.ItemSellingPriceWithTax = ZendeRixHelper.TaxCalc(row.SellingPrice, row.Tax, true);
                dt.MRP = row.Mrp;
                dt.Supplier = row.Supplier;
                dt.SupplierId = row.SupplierId;
                dt.barcodeD = master?.code ?? "";
                dt.Quantityin = master?.Quantityin ?? "";

                // The location and batch ride along into the GRN page.
                dt.moredetails.LocationId = row.Loc;
                // Location and batch from the purchase line are carried into the receipt line.
                dt.moredetails.GrnBatchNo = row.Batch;

                // Both the line quantity and the received quantity start at the remainder.
                dt.Qty = dt.UpdatedQty = remaining;
                dt.SearchItems = true;
                // ChengeAll runs once after all fields are set.
                dt.ChengeAll();

                Data.Data.Add(dt);
            }

            // A purchase with nothing left to receive returns null instead of an empty list.
            return Data.Data.Count > 0 ? Data : null;
        }


        /// <summary>
        /// Reload variant data for one line, using its document number to pick the right variant set.
        /// </summary>
        /// <param name="InventoryData">The inventory line.</param>
        /// <param name="purchaseInvNo">Invoice no captured on the line's document.</param>
        /// <param name="purchaseInvId">Invoice id captured on the line's document.</param>
        public static async Task LoadVariantAsync(InventoryData InventoryData, string purchaseInvNo, string purchaseInvId)
        {
            // Returns without changes when the line has no item uid.
            if (string.IsNullOrEmpty(InventoryData?.Item?.uidx)) return;

            // The uid is escaped once and reused in every query below.
            string uidx = PelbeVanDb.MEs(InventoryData.Item.uidx);

            // ========== 1. TRY MATCH BY DOCUMENT (invoice no / id) ==========
            var variantSearch = new List<string>();
            if (!string.IsNullOrWhiteSpace(purchaseInvNo))
                variantSearch.Add($"'{PelbeVanDb.MEs(purchaseInvNo)}'");
            // An id of "0" is treated as missing.
            if (!string.IsNullOrWhiteSpace(purchaseInvId) && purchaseInvId != "0")
                variantSearch.Add($"'{PelbeVanDb.MEs(purchaseInvId)}'");
            if (variantSearch.Count > 0)
            {
                // Distinct drops a repeated value when the number and id are the same text.
                string inList = string.Join(", ", variantSearch.Distinct());
                string variantJsonInv = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `moredetails` FROM itemvariant WHERE `refno` = '{uidx}' AND `mode` = 'inventory' " +
                    $"AND COALESCE(`moredetails`->>'$.invId','') IN ({inList}) " +
                    $"ORDER BY `id` DESC LIMIT 1;", "", false);

                // An exact document match with variants is kept as saved, with its codes and
                // quantities.
                if (ZendeRixHelper.IsValidJson(variantJsonInv))
                {
                    InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(variantJsonInv) ?? new ItemVariant();
                    // An exact document match keeps the scanned layout as it was saved.
                    if (InventoryData.itemVariant.Variants.Any())
                        return;
                }
            }

            // ========== 2. INVENTORY MODE ==========
            string variantJson = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `moredetails` FROM itemvariant WHERE `refno` = '{uidx}' AND `mode` = 'inventory' ORDER BY `id` DESC LIMIT 1;", "", false);

            // A valid newest set for the item replaces the line's set; the null check below covers
            // a result that deserialises to null.
            if (ZendeRixHelper.IsValidJson(variantJson))
            {
                InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(variantJson);
            }

            // ========== 3. MASTER MODE (FINAL FALLBACK) ==========
            if (InventoryData.itemVariant == null || !InventoryData.itemVariant.Variants.Any())
            {
                string itemVariantJson = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `moredetails` FROM itemvariant WHERE `refno` = '{uidx}' AND `mode` = 'items' ORDER BY `id` DESC LIMIT 1;", "", false);

                if (ZendeRixHelper.IsValidJson(itemVariantJson))
                {
                    InventoryData.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(itemVariantJson) ?? new ItemVariant();
                }
            }

            // ========== ENDS: CLEAR CHOICES ==========
            // Loaded via a fallback, not an exact document match: start without scanned codes or quantities.
            if (InventoryData.itemVariant?.Variants?.Any() == true)
            {
                // Fallback sets start with no codes and zero quantities.
                InventoryData.itemVariant.Variants.All(x =>
                {
                    x.CodeList.Clear();
                    x.Qty = 0;
                    return true;
                });
            }
        }


        /// <summary>
        /// Saves a goods receipt note in a single batch and applies the received quantities to
        /// stock by uid.
        /// </summary>
        public static async Task<bool> SaveGoodsRecieptAsync(InvetoryList _invetorylist)
        {
            // A flag guards against overlapping saves and is set before validation, so both early
            // exits below must clear it; past them, finally clears it, even when the save throws.
            if (IsSavingGR) return false;
            IsSavingGR = true;
            // Missing or empty data is refused.
            if (_invetorylist == null || _invetorylist.Data == null || _invetorylist.Data.Count == 0)
            {
                MessageBox2.GetService().ShowE("No data to save", "", 2);
                IsSavingGR = false;
                return false;
            }
            // At least one active line is required.
            if (!_invetorylist.Data.Any(x => x.IsActiveItem == true))
            {
                MessageBox2.GetService().ShowE("No active items to save", "", 2);
                IsSavingGR = false;
                return false;
            }
            try
            {
                var InsertBulk = new List<string>();
                string deleteoldor = "";

                // Checks whether the current number is already saved, to decide on a new number.
                bool isold = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("select count(*) from `goodsreceipt` where InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo) + "'")) > 0;
                // A new number is taken unless the note is being edited and either is not a
                // conversion or is already saved; for example an unsaved conversion gets a new
                // number.
                if (!(_invetorylist.Edit && (_invetorylist._invetorymore.IsConvertBill == false || isold == true)))
                {
                    (_invetorylist.InvId, _invetorylist.InvNo) = await SetPurchaseNo(PurchaseMode.GoodsReceipt);
                }
                // The check is repeated with the final number; an existing note is deleted and
                // written again within the batch.
                isold = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("select count(*) from `goodsreceipt` where InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo) + "'")) > 0;

                if (isold)
                {
                    deleteoldor = " DELETE FROM `goodsreceipt` WHERE InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo) + "' ;";
                }
                var _invetorymore = new InvetoryMore();
                var _invetrlist = new InvetoryList();
                _invetrlist.InvNo = _invetorylist.InvNo;
                _invetrlist.InvId = _invetorylist.InvId;
                _invetrlist.Date = _invetorylist.Date;
                // The header is copied into the list that is written.
                _invetrlist._invetorymore = _invetorymore = _invetorylist._invetorymore.ShallowCopy();
                // A zero GoodsId takes the invoice id.
                if (_invetrlist.GoodsId == 0)
                    _invetrlist.GoodsId = _invetorylist.InvId;

                // The intersate column stores 1 for interstate shipments and 0 otherwise.
                string tax = "0";
                if (_invetrlist._invetorymore.ShipmentX.Interstate)
                { tax = "1"; }
                string BULK_QUERY = "INSERT INTO `goodsreceipt` (`BillNo`, `Date`, `InvNo`,`InvId`, `ItemBuyingPrice`, `ItemSellingPrice`, `mrp`, `Itemname`,\r\n" +
                    "`Qty`, `SupplierId`, `Supplier`, `Tax`,`TotalPrice`,`uid`,`moredetails`,`intersate`, `Alias`) VALUES ";

                string moredetails = Newtonsoft.Json.JsonConvert.SerializeObject(_invetrlist._invetorymore, ZendeRixHelper.JsonSettings);
                // Details rows are deleted by number alone, whatever their table.
                var DELEETMOREDETAILS = $" DELETE FROM moredetails WHERE RefNo = '{PelbeVanDb.MEs(_invetrlist.InvNo)}'; ";


                var MoreDetailsX_INSERT = $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(moredetails)}', 'goodsreceipt', 'Goods Receipt Note', '{PelbeVanDb.MEs(_invetrlist.InvNo)}'); ";

                string DELETEMOREDETAILSNOTE = "";
                // A note that was not a conversion gets a second details write marked as converted
                // to Goods Receipt; it runs last in the batch, so it is the row that remains.
                if (!_invetorymore.IsConvertBill)
                {
                    _invetorymore.IsConvertBill = true;
                    _invetorymore.PrevInv = "";
                    _invetorymore.ConvertDate = DateTime.Today;
                    _invetorymore.ConvertTo = "Goods Receipt";
                    string moredetailsNote = Newtonsoft.Json.JsonConvert.SerializeObject(_invetorymore, ZendeRixHelper.JsonSettings);
                    DELETEMOREDETAILSNOTE = $" DELETE FROM moredetails WHERE  RefNo = '{PelbeVanDb.MEs(_invetrlist.InvNo)}'; ";

                    var MoreDetailsXNOTE_INSERT = $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(moredetailsNote)}', 'goodsreceipt', 'Goods Receipt Note', '{PelbeVanDb.MEs(_invetrlist.InvNo)}'); ";
                    DELETEMOREDETAILSNOTE = (DELETEMOREDETAILSNOTE + MoreDetailsXNOTE_INSERT);
                }

                // Only active lines are saved, each stamped with the note's id and number.
                foreach (var item in _invetorylist.Data.Where(x => x.IsActiveItem == true).ToList())
                {
                    item.invid = _invetorylist.InvId.ToString();
                    item.InvNo = _invetorylist.InvNo;
                    _invetrlist.Data.Add(item.ShallowCopy());
                }

                var StockAvailableAdd = new List<StockAvailableModel>();
                foreach (var GR in _invetrlist.Data)
                {
                    // A line without a number takes the previous invoice number.
                    if (string.IsNullOrEmpty(GR.InvNo))
                    {
                        GR.InvNo = _invetorymore.PrevInv;
                    }
                    // For a note converted from an order, each order line's received total grows
                    // by the matching received quantity, and its status becomes Converted once it
                    // reaches the ordered quantity; for example ordered 10, earlier 4, now 6 gives
                    // Converted, while now 3 gives PartiallyConverted.
                    if (_invetorymore.IsConvertBill && !string.IsNullOrEmpty(_invetorymore.PrevInv))
                    {
                        // Update Old LPO remaining qty

                        var query = $"Select uid,InvNo,Qty,moredetails from lpo where InvNo = '{PelbeVanDb.MEs(_invetorymore.PrevInv)}'";

                        await foreach (var row in PelbeVanDb.MySQLStreamAsync<Lpo>(query,
                            r => new Lpo
                            {
                                InvNo = r.GetString("InvNo"),
                                Uid = r.GetString("uid"),
                                Qty = r.IsDBNull("Qty") ? 0 : r.GetDouble("Qty"),
                                Moredetails = r.IsDBNull("moredetails") ? null : ZendeRixHelper.TryDeserialize<more_details>(r.GetString("moredetails")) ?? new more_details()
                            })
                        )
                        {
                            var md = row.Moredetails ?? new more_details();
                            var ConvertedQty = md.UpdatedQty;
                            var ActualQty = row.Qty ?? 0;
                            var PreviousConvertedQty = _invetrlist.Data.FirstOrDefault(x => x.uid == row.Uid.ToString())?.UpdatedQty ?? 0;
                            md.ActualQty = ActualQty;
                            md.UpdatedQty = ConvertedQty + PreviousConvertedQty;
                            md.suppId = GR.moredetails.suppId;
                            md.Status = md.UpdatedQty >= ActualQty ? "Converted" : "PartiallyConverted";
                            var updated_morexd = Newtonsoft.Json.JsonConvert.SerializeObject(md, ZendeRixHelper.JsonSettings);
                            await PelbeVanDb.MySQLWorkAsync($" UPDATE lpo SET moredetails = '{PelbeVanDb.MEs(updated_morexd)}' WHERE InvNo = '{PelbeVanDb.MEs(_invetorymore.PrevInv)}' and uid = '{PelbeVanDb.MEs(row.Uid.ToString())}'");

                        }
                        // The flag is cleared so the order is updated only on the first line.
                        _invetorymore.IsConvertBill = false;
                    }

                    var DFGJH = Newtonsoft.Json.JsonConvert.SerializeObject(GR.moredetails, ZendeRixHelper.JsonSettings);
                    // Each value is escaped before being quoted into the insert.
                    string BULK_VALUE = $"('','{_invetrlist.Date.ToString("yyyy-MM-dd")}', '{PelbeVanDb.MEs(_invetrlist.InvNo)}','{_invetrlist.GoodsId}', '{PelbeVanDb.MEs($"{GR.BuyingPrice}")}', '{PelbeVanDb.MEs($"{GR.ItemSellingPrice}")}',\r\n" +
                            $"'{PelbeVanDb.MEs($"{GR.MRP}")}', '{PelbeVanDb.MEs(GR.NewItemname)}', '{PelbeVanDb.MEs($"{GR.UpdatedQty}")}', '{PelbeVanDb.MEs(GR.moredetails.suppId)}', '{PelbeVanDb.MEs(GR.Supplier)}',\r\n" +
                            $"'{PelbeVanDb.MEs($"{GR.Tax}")}', '{PelbeVanDb.MEs($"{GR.TotalPricewithTax}")}', '{PelbeVanDb.MEs($"{GR.uid}")}', '{PelbeVanDb.MEs(DFGJH)}', '{tax}', '{PelbeVanDb.MEs(GR.Alias ?? "")}')";
                    InsertBulk.Add(BULK_VALUE);

                    // Stock rows carry only the uid and received quantity, with no location or
                    // batch.
                    StockAvailableAdd.Add(new StockAvailableModel
                    {
                        UID = GR.uid,
                        Stock_in = GR.UpdatedQty
                    });
                }
                BULK_QUERY += string.Join(", ", InsertBulk) + "; ";
                // The delete, insert and details statements run as one batch.
                if (await PelbeVanDb.MySQLWorkAsync(deleteoldor + BULK_QUERY + DELEETMOREDETAILS + MoreDetailsX_INSERT + DELETEMOREDETAILSNOTE))
                {
                    double totalInvoicePrice = _invetorylist.Data.Sum(x => x.TotalPricewithTax);
                    await PelbeVanItemHelper.InsertUserLogs(_invetrlist.InvNo, totalInvoicePrice, "Goods Receipt Note", "goodsreceipt", "Active", _invetrlist.GoodsId != 0);

                    // Previous stock rows are compared with the new ones before stock is updated.
                    if (_invetorylist.PreviousStockAvailable.Any())
                    {
                        PelbeVanItemHelper.ComparePrevStockAvailable(_invetorylist.PreviousStockAvailable, StockAvailableAdd);
                    }
                    await PelbeVanItemHelper.UpdateStockAvailable(StockAvailableAdd);

                    // Balances are refreshed for each distinct non-empty supplier id of the active
                    // lines.
                    await PelbeVanAccountBalanceHelper.RefreshBalancesAsync(_invetorylist.Data.Where(x => x.IsActiveItem == true).Select(x => x.SupplierId).Where(id => !string.IsNullOrEmpty(id)).Distinct());
                    MessageBox2.GetService().ShowS("Save Goods Receipt Note", "", 2);
                    // The list is cleared after a successful save.
                    _invetorylist.Dispose();
                    return true;
                }
                return false;
            }
            finally
            {
                IsSavingGR = false;
            }
        }

        /// <summary>
        /// Loads a requisition for converting, with a supplier per line. Suppliers are loaded first
        /// if missing; errors go to the debug message and the list built so far is returned.
        /// </summary>
        public async Task<InvetoryList> LoadPurchaseRequisition(string PurchaseReq)
        {
            var _invetorylist = new InvetoryList();
            try
            {
                if (SupplierModel._SupplierList?.Supplier == null ||
                    !SupplierModel._SupplierList.Supplier.Any())
                {
                    await SupplierModel._SupplierList.LoadSupplier();
                }

                string sql = "SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '" + MySqlConnector.MySqlHelper.EscapeString(PurchaseReq ?? string.Empty) + "' ";

                await foreach (var order in PelbeVanDb.MySQLStreamAsync(sql,r => new Purchaserequesition
                {
                    Date = r.GetDateTime("Date"),

                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                    Uid = r.GetString("uid"),
                    Itemname = r.GetString("Itemname"),
                    Qty = r.GetDouble("Qty"),

                    Moredetails = ZendeRixHelper.TryDeserialize<more_details>(
                                        r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new more_details(),
                    Supplier = PelbeVanDb.SafeStr(r, "Supplier"),
                    SupplierId = PelbeVanDb.SafeStr(r, "SupplierId")
                }))
                {
                    // Header fields are overwritten by every row; the requisition number is also
                    // used as the invoice number.
                    _invetorylist.Date = DateTime.Parse(order.Date.ToString()??"0001-01-01");
                    _invetorylist.PurchaseReqNo = order.PurchaseReqNo ?? string.Empty;
                    _invetorylist.InvNo = order.PurchaseReqNo ?? string.Empty;
                    _invetorylist._invetoryitem.uid = order.Uid ?? string.Empty;
                    _invetorylist._invetoryitem.Itemuid = order.Uid ?? string.Empty;
                    _invetorylist._invetoryitem.NewItemname = order.Itemname ?? string.Empty;
                    _invetorylist._invetoryitem.Qty = ZendeRixHelper.ToDouble(order.Qty.ToString());
                    _invetorylist._invetoryitem.moredetails = order.Moredetails ?? new more_details();

                    // The line's supplier id comes from its details first, then from the column.
                    string lineSupId = order.Moredetails?.suppId ?? order.SupplierId ?? string.Empty;

                    _invetorylist._invetoryitem.SearchItems = false;

                    if (!string.IsNullOrEmpty(lineSupId))
                    {
                        _invetorylist._invetoryitem.SupplierId = lineSupId;
                        _invetorylist._invetoryitem.moredetails.suppId = lineSupId;

                        var sup = SupplierModel._SupplierList?.Supplier?
                            .FirstOrDefault(s => s.SupplierId == lineSupId);

                        // The supplier name comes from the supplier list, else the stored name.
                        _invetorylist._invetoryitem.Supplier = sup?.Supplier ?? order.Supplier ?? string.Empty;
                    }
                    else if (!string.IsNullOrEmpty(order.Supplier))
                    {
                        _invetorylist._invetoryitem.Supplier = order.Supplier;
                    }

                    // The header supplier is set from the first line that has a supplier id.
                    if (string.IsNullOrEmpty(_invetorylist.SupplierId) && !string.IsNullOrEmpty(lineSupId))
                    {
                        _invetorylist.SupplierId = lineSupId;
                        _invetorylist.Supplier = _invetorylist._invetoryitem.Supplier ?? order.Supplier ?? string.Empty;
                    }

                    _invetorylist.AddData(_invetorylist._invetoryitem.ShallowCopy());
                    _invetorylist._invetoryitem.Dispose();
                }
                // Distinct names ignore case; for example A, a and B give "A, B", which then
                // replaces the header supplier.
                var distinctSuppliers = _invetorylist.Data?
                 .Select(x => x.Supplier)
                 .Where(s => !string.IsNullOrWhiteSpace(s))
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .ToList();

                if (distinctSuppliers != null && distinctSuppliers.Count > 0)
                {
                    _invetorylist.Supplier = string.Join(", ", distinctSuppliers);
                }
                // ChengeData runs once after all lines.
                _invetorylist.ChengeData();

            }
            catch (Exception ex)
            {
                var _MyMessageBox = MessageBox2.GetService();
                _MyMessageBox.Debug(ex.Message, "");

            }
            return _invetorylist;
        }



        /// <summary>
        /// Saves a goods receipt note: decides the number, builds details, stamps lines, updates
        /// the source order once, writes everything in one batch and, when stock is due, trims
        /// holds and updates stock. Refreshes supplier balances and prints on request.
        /// </summary>
        private static async Task<bool> SaveGoodsReceiptCore(InvetoryModel.InvetoryList _invetorylist, bool printAfterSave = false)
        {


            // Missing or empty data is refused before anything is written.
            if (_invetorylist == null || _invetorylist.Data == null || _invetorylist.Data.Count == 0)
            {
                MessageBox2.GetService().ShowE("No data to save", "", 2);
                return false;
            }
            if(!_invetorylist.Data.Any(x => { return x.IsActiveItem; }))
            {
                MessageBox2.GetService().ShowE("No active items to save", "", 2);
                return false;
            }
            List<string> data = new List<string>();
            string delete = "";
            // isedit is true when the current number is already saved.
            string checkifexist = await PelbeVanDb.MySQLStringAsync("select count(*) from `goodsreceipt` where InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo ?? "") + "'");
            bool isedit = ZendeRixHelper.ConvertToInt(checkifexist) > 0;
            string prevInv = _invetorylist._invetorymore.PrevInv ?? "";
            // A conversion counts when the header carries a previous number and the note is new or
            // still holds that number; for example an unsaved note from order PO-9 counts, while a
            // saved note of a different number does not.
            bool isconvertfromother = _invetorylist._invetorymore.IsConvertBill && !string.IsNullOrEmpty(prevInv) && (!isedit || _invetorylist.InvNo == prevInv);
            // A new number is taken for new notes, conversions, and converted notes not yet saved.
            if ((_invetorylist.Edit == false || isconvertfromother) || (_invetorylist._invetorymore.IsConvertBill == true && !isedit))
            {
                var purchaseNo = await SetPurchaseNo(PurchaseMode.GoodsReceipt);
                _invetorylist.InvId = purchaseNo.Item1;
                _invetorylist.InvNo = purchaseNo.Item2;
            }
            // The final number is checked again; if it exists, its rows are deleted in the batch.
            checkifexist = await PelbeVanDb.MySQLStringAsync("select count(*) from `goodsreceipt` where InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo ?? "") + "'");

            if (ZendeRixHelper.ConvertToInt(checkifexist) > 0)
            {
                delete = " DELETE FROM `goodsreceipt` WHERE InvNo = '" + PelbeVanDb.MEs(_invetorylist.InvNo ?? "") + "' ;";
            }
            InvetoryModel.InvetoryMore more;
            InvetoryModel.InvetoryList _invetorylistnew = new InvetoryModel.InvetoryList();
            _invetorylistnew.InvNo = _invetorylist.InvNo;
            _invetorylistnew.InvId = _invetorylist.InvId;
            _invetorylistnew.Date = _invetorylist.Date;
            // The header is copied so the changes below do not alter the caller's header.
            more = _invetorylist._invetorymore.ShallowCopy();
            _invetorylistnew._invetorymore = more;
            if (_invetorylistnew.GoodsId == 0)
            {
                _invetorylistnew.GoodsId = _invetorylist.InvId;
            }

            // The intersate column stores 1 for interstate shipments.
            string inter = "0";
            if (_invetorylistnew._invetorymore.ShipmentX.Interstate == true)
            {
                inter = "1";
            }
            // Conversions record the new number, the source number, the target and today's date.
            if (isconvertfromother)
            {
                
                more.InvNo = _invetorylistnew.InvNo;
                more.InvId = _invetorylistnew.InvId.ToString();
                more.PrevInv = prevInv;
                more.IsConvertBill = true;
                more.ConvertTo = "Goods Receipt";
                more.ConvertDate = DateTime.Today;
            }
            string sql = "INSERT INTO `goodsreceipt` (`BillNo`, `Date`, `InvNo`,`InvId`, `ItemBuyingPrice`, `ItemSellingPrice`, `mrp`, `Itemname`,\r\n" +
           "`Qty`, `SupplierId`, `Supplier`, `Tax`,`TotalPrice`,`uid`,`moredetails`,`intersate`, `Alias`, `Discount`, `itemDiscount`) VALUES " ;
            string _otherMoreDetails = JsonConvert.SerializeObject(_invetorylistnew._invetorymore, ZendeRixHelper.JsonSettings);
            // Details are deleted only within the goodsreceipt table before being written again.
            string more_det = $" DELETE FROM moredetails WHERE RefNo = '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}' AND `Table` = 'goodsreceipt'; " +
                    $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(_otherMoreDetails)}', 'goodsreceipt', 'Goods Receipt Note', '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}'); ";
            string convert = "";
            // Holds the same value as isconvertfromother; it decides the line status reset and the
            // hold trimming below.
            bool removedFromStock = isconvertfromother;
            // A note not yet marked converted gets a second details write marked as converted; it
            // runs after the first, so it is the row that remains.
            if (!more.IsConvertBill)
            {
                more.IsConvertBill = true;
                more.PrevInv ??= "";
                more.ConvertDate = DateTime.Today;
                more.ConvertTo = "Goods Receipt";
                string _moreDetails1 = JsonConvert.SerializeObject(more, ZendeRixHelper.JsonSettings);
                convert = $" DELETE FROM moredetails WHERE  RefNo = '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}' AND `Table` = 'goodsreceipt'; " +
                   $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(_moreDetails1)}', 'goodsreceipt', 'Goods Receipt Note', '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}'); ";
            }
            // New notes stock in. An edited note stocks in when a saved line already stocked in,
            // or when no saved line is Converted or PartiallyConverted; for example lines saved
            // without stock in and two Converted give false.
            bool stockInDone = true;
            if (isedit)
            {
                string invRefed = PelbeVanDb.MEs(_invetorylist.InvNo);
                // Only a receipt that already stocked in counts as stocking in.
                string g = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `goodsreceipt` WHERE InvNo = '" + invRefed
                    + "' AND JSON_VALID(moredetails) AND COALESCE(moredetails->>'$.GrnStockIn','') = 'true'");
                int prevStockIn = ZendeRixHelper.ConvertToInt(g);
                string st = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `goodsreceipt` WHERE InvNo = '" + invRefed
                    + "' AND JSON_VALID(moredetails) AND COALESCE(moredetails->>'$.Status','') IN ('Converted','PartiallyConverted')");
                int newConverted = ZendeRixHelper.ConvertToInt(st);
                stockInDone = prevStockIn > 0 || newConverted == 0;
            }
            // A note filled from a purchase carries that purchase's number here.
            string grnPurchaseRef = _invetorylist._invetorymore.PurchaseRef ?? "";

            foreach (InvetoryModel.InvetoryItem items in _invetorylist.Data.Where(x => { return x.IsActiveItem; }).ToList())
            {
                items.invid = _invetorylist.InvId.ToString();
                items.InvNo = _invetorylist.InvNo;
                // A positive received quantity replaces the line quantity.
                if (items.UpdatedQty > 0)
                {
                    items.Qty = items.UpdatedQty;
                }
                items.moredetails.GrnStockIn = stockInDone;

                // Purchase-linked lines are marked Converted with received and actual equal;
                // conversions from an order start with status and totals reset.
                if (!string.IsNullOrEmpty(grnPurchaseRef))
                {
                    items.moredetails.GrnPurchaseRef = grnPurchaseRef;
                    items.moredetails.Status = "Converted";
                    items.moredetails.ActualQty = items.moredetails.UpdatedQty = items.UpdatedQty;
                }
                else if (removedFromStock)
                {
                    items.moredetails.Status = "";
                    items.moredetails.UpdatedQty = 0;
                    items.moredetails.ActualQty = 0;
                }

                // Header supplier values replace the line's when set.
                if (!string.IsNullOrEmpty(_invetorylist.Supplier))
                {
                    items.Supplier = _invetorylist.Supplier;
                }
                if (!string.IsNullOrEmpty(_invetorylist.SupplierId))
                {
                    items.SupplierId = _invetorylist.SupplierId;
                    items.moredetails.suppId = _invetorylist.SupplierId;
                }

                // In branches that force item locations, lines without a usable location take the
                // branch location.
                if (PelbeVanBranchScope.ForcesItemLocation
                    && string.IsNullOrEmpty(PelbeVanItemHelper.NormalizeStockLocationId(items.moredetails.LocationId)))
                    items.moredetails.LocationId = PelbeVanBranchScope.ItemLocationId;

                // ChengeAll runs before the line is copied into the saved list.
                items.ChengeAll();
                _invetorylistnew.Data.Add(items.ShallowCopy());
            }
            var _stockavailable = new List<StockAvailableModel>();
            // The order update runs once, on the first line, and only for conversions.
            bool first = isconvertfromother;
            foreach (InvetoryModel.InvetoryItem replacement in _invetorylistnew.Data)
            {
                if (string.IsNullOrEmpty(replacement.InvNo))
                {
                    replacement.InvNo = more.PrevInv;
                }
                if (first)
                {
                    string sqlReplace = "Select uid,InvNo,Qty,moredetails from lpo where InvNo = '" + PelbeVanDb.MEs(prevInv) + "'";
                    var lposReplace = PelbeVanDb.MySQLStreamAsync<Lpo>(sqlReplace, r =>
                    {
                        return new Lpo()
                        {
                            InvNo = r.GetString("InvNo"),
                            Uid = r.GetString("uid"),
                            Qty = r.IsDBNull("Qty") ? 0 : r.GetDouble("Qty"),
                            Moredetails = !r.IsDBNull("moredetails") ? (ZendeRixHelper.TryDeserialize<ItemsModel.more_details>(r.GetString("moredetails")) ?? new ItemsModel.more_details()) : null
                        };
                    });
                    await foreach (var lpo in lposReplace)
                    {
                        ItemsModel.more_details m = lpo.Moredetails ?? new ItemsModel.more_details();
                        double prevUpdatedQty = m.UpdatedQty;
                        double rowQty = lpo.Qty ?? 0;
                        // The received quantity comes from the first saved line with the same uid;
                        // for example ordered 10, earlier 4, received 6 gives Converted.
                        double receivedQty = _invetorylistnew.Data.FirstOrDefault(x => { return x.uid == lpo.Uid.ToString(); })?.UpdatedQty ?? 0;
                        m.ActualQty = rowQty;
                        m.UpdatedQty = prevUpdatedQty + receivedQty;
                        m.suppId = replacement.moredetails.suppId;
                        m.Status = m.UpdatedQty >= rowQty ? "Converted" : "PartiallyConverted";
                        string sql1 = JsonConvert.SerializeObject(m, ZendeRixHelper.JsonSettings);
                        await PelbeVanDb.MySQLWorkAsync($" UPDATE lpo SET moredetails = '{PelbeVanDb.MEs(sql1)}' WHERE InvNo = '{PelbeVanDb.MEs(prevInv)}' and uid = '{PelbeVanDb.MEs(lpo.Uid.ToString())}'");

                    }
                    first = false;
                }
                // The line details are serialized into the row's moredetails column.
                string LpObillstring = JsonConvert.SerializeObject(replacement.moredetails, ZendeRixHelper.JsonSettings);

                string Val = $"('','{_invetorylistnew.Date.ToString("yyyy-MM-dd")}', '{PelbeVanDb.MEs(_invetorylistnew.InvNo ?? "")}','{_invetorylistnew.GoodsId}', '{replacement.BuyingPrice}', '{replacement.ItemSellingPrice}',\r\n" +
                    $"'{replacement.MRP}', '{PelbeVanDb.MEs(replacement.NewItemname)}', '{replacement.UpdatedQty}', '{PelbeVanDb.MEs(replacement.moredetails.suppId)}', '{PelbeVanDb.MEs(replacement.Supplier)}',\r\n" +
                    $"'{replacement.Tax}', '{replacement.TotalPricewithTax}', '{PelbeVanDb.MEs(replacement.uid ?? "")}', '{PelbeVanDb.MEs(LpObillstring)}', '{inter}', '{PelbeVanDb.MEs(replacement.Alias ?? "")}', '{replacement.itemDiscountP}', '{replacement.itemDiscount}')";
                data.Add(Val);
                // Stock rows are built only when this save stocks in.
                if (stockInDone)
                {
                    _stockavailable.Add(GrnStockRow(replacement.uid, replacement.moredetails, replacement.UpdatedQty));
                }
            }



            // Printing is asked for by the argument or by the list's own flag.
            bool print = printAfterSave || _invetorylist.PrintPurchase;
            string suppid = _invetorylist.SupplierId ?? "";
            sql += string.Join(", ", data) + "; ";

            // Delete, insert and both details writes run as one batch.
            bool saved = await PelbeVanDb.MySQLWorkAsync(delete + sql + more_det + convert);
            if (saved)
            {
                double totalGRN = _invetorylist.Data.Sum(x => { return x.TotalPricewithTax; });
                await PelbeVanItemHelper.InsertUserLogs(_invetorylistnew.InvNo, totalGRN, "Goods Receipt Note", "goodsreceipt",
                    "Active", _invetorylistnew.GoodsId != 0, "", "", "", "");
                // Stock work runs only when this save stocks in.
                if (stockInDone)
                {
                    if (removedFromStock)
                    {
                        // For conversions, the order's hold rows are trimmed to what was received
                        // before comparing.
                        await TrimOrderHoldRelease(_invetorylist.PreviousStockAvailable, _stockavailable);
                    }
                    // Previous rows are compared with the new ones so stock_available takes only
                    // the difference.
                    if (_invetorylist.PreviousStockAvailable.Any())
                    {
                        PelbeVanItemHelper.ComparePrevStockAvailable(_invetorylist.PreviousStockAvailable, _stockavailable);
                    }
                    await PelbeVanItemHelper.UpdateStockAvailable(_stockavailable);
                }
                // Balances are refreshed for each distinct non-empty supplier id of the active
                // lines.
                await PelbeVanAccountBalanceHelper.RefreshBalancesAsync(_invetorylist.Data
                    .Where(x => { return x.IsActiveItem; })
                    .Select(x => { return x.SupplierId; })
                    .Where(id => { return !string.IsNullOrEmpty(id); })
                    .Distinct());
                MessageBox2.GetService().ShowS("Save Goods Receipt Note", "", 2);
                // A missing GRN template shows a notice after a successful save; print errors go
                // to the debug message.
                if (print)
                {
                    string printData = await PelbeVanPrintHelper.GetPrintData("GRN");
                    if (string.IsNullOrWhiteSpace(printData))
                        MessageBox2.GetService().Alert("The GRN print template (GRN.json) is missing, so nothing was printed. The Goods Receipt was saved successfully.", "Print template missing", MessageType.Notification);
                    else
                        try { await PrintBulid.PrintLpoBill("GRN", SettingsModel._PelbevanSet.BillPrinter1, "goodsreceipt", _invetorylistnew.InvNo, suppid); }
                        catch (Exception printEx) { MessageBox2.GetService().Debug(printEx.Message, "Print GRN"); }
                }
                // The caller's list is cleared after saving.
                _invetorylist.Dispose();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called when an item is selected in the item search.
        /// Populates the inventory data from the selected item.
        /// </summary>
        public static async Task ItemSelectedInventory(ItemsMain _itemsMain, InventoryVM _vm)
        {
            if (_itemsMain != null)
            {
                // The item is replaced by what ResolveItemWithBatch returns before being copied
                // into the entry line.
                _itemsMain = ResolveItemWithBatch(_itemsMain);

                _vm.tempData.SelectFromList = true;
                _vm.tempData.TempSelectedItem = _itemsMain.ShallowCopy();
                _vm.tempData.Item = _vm.tempData.TempSelectedItem.ShallowCopy();
                _vm.tempData.NameSearch = _vm.tempData.TempSelectedItem.Name;
                _vm.tempData.UIDSearch = _vm.tempData.TempSelectedItem.uidx;
                _vm.tempData.AllowCalcs = true;
                _vm.tempData.HasActQty = true;
                // Purchase prices start inclusive of tax, while the saved flag follows the item's
                // BPInclTax.
                _vm.tempData.PurchaseTaxIncl = true;
                _vm.tempData.InvDataMore.IncTax = _itemsMain.BPInclTax;
                // Purchase tax is the item's separate purchase tax when it is not zero, otherwise
                // its VAT.
                _vm.tempData.PurchaseTax = _itemsMain.moredetails?.PurchaseTax != 0 ? _itemsMain.moredetails.PurchaseTax : _itemsMain.VAT;
                // A positive cost is run through TaxCalc with that tax; otherwise the item's
                // with-tax buying price is used. Either is rounded to six places.
                _vm.tempData.PurchaseAmtUnit = Math.Round(_itemsMain.cost > 0 ? ZendeRixHelper.TaxCalc(_itemsMain.cost, _vm.tempData.PurchaseTax) : _itemsMain.BuyingPriceWtax, 6);
                _vm.tempData.ActualQty = 0;
                _vm.tempData.PurchaseQty = 0;
                _vm.tempData.IsItemSelected = true;

                // Variant items copy index, name, type, code flags and the item code into the
                // line.
                if (_itemsMain.moredetails.isVariant && _itemsMain.moredetails.Variant != null)
                {
                    _vm.tempData.SaleAmtPerUnit = _vm.tempData.SalesTaxInclPerUnit ? ZendeRixHelper.TaxCalc(_itemsMain.SellingPrice, _vm.tempData.PurchaseTax) : _itemsMain.SellingPrice;
                    _vm.tempData.InvDataMore.VIdx = _itemsMain.moredetails.Variant.VIdx;
                    _vm.tempData.InvDataMore.HasVariant = true;
                    _vm.tempData.InvDataMore.VName = _itemsMain.moredetails.Variant.VName;
                    _vm.tempData.InvDataMore.VType = _itemsMain.moredetails.Variant.VType;
                    _vm.tempData.InvDataMore.SingleCode = _itemsMain.moredetails.Variant.SingleCode;
                    _vm.tempData.InvDataMore.MultiCode = _itemsMain.moredetails.Variant.MultiCode;
                    _vm.tempData.InvDataMore.VCode = _itemsMain.code;
                }
                else
                {
                    _vm.tempData.InvDataMore.VIdx = 0;
                    _vm.tempData.InvDataMore.HasVariant = false;
                }
                // Batch items copy batch number, dates, id and location; others clear the batch
                // and keep the item's HasBatch flag.
                if (_itemsMain.moredetails.isBatch && _itemsMain.moredetails.Batch != null)
                {
                    _vm.tempData.InvDataMore.Batch.BatchNo = _vm.tempData.TempBatchNo = _itemsMain.moredetails.Batch.BatchNo;
                    _vm.tempData.InvDataMore.Batch.Exp = _itemsMain.moredetails.Batch.Exp;
                    _vm.tempData.InvDataMore.Batch.Mfg = _itemsMain.moredetails.Batch.Mfg;
                    _vm.tempData.InvDataMore.Batch.BatchId = _itemsMain.moredetails.Batch.BatchId;
                    _vm.tempData.InvDataMore.IsBatch = true;
                    _vm.tempData.InvDataMore.Location = _itemsMain.Location;
                }
                else
                {
                    _vm.tempData.InvDataMore.Batch.BatchNo = _vm.tempData.TempBatchNo = "";
                    _vm.tempData.InvDataMore.Batch.Mfg = null;
                    _vm.tempData.InvDataMore.Batch.Exp = null;
                    _vm.tempData.InvDataMore.IsBatch = _itemsMain.moredetails.HasBatch;
                }

                // Variant with stock: query stock_available for this variant at a
                // branch-scoped location (only rows with stock), highest first. Otherwise default-location logic.
                if (_itemsMain.moredetails.isVariant && _itemsMain.moredetails.Variant != null)
                {
                    // For a variant, the branch location holding the most stock is chosen.
                    int variantId = _itemsMain.moredetails.Variant.VIdx;
                    string vid = variantId.ToString();
                    string stockLocQuery = $@"
                    SELECT loc_id 
                    FROM stock_available 
                    WHERE uid = '{MySqlConnector.MySqlHelper.EscapeString(_itemsMain.uidx ?? "")}' 
                    AND variant_id = '{vid}' 
                    AND stock_actual > 0 
                    AND {ZendeRix.Models.ItemsModel.LocationListModel.BranchStockLocCond("loc_id")}
                    ORDER BY stock_actual DESC 
                    LIMIT 1";

                    try
                    {
                        string locationWithStock = await PelbeVanDb.MySQLStringAsync(stockLocQuery);
                        // The location list is searched with the id as returned, then without the
                        // "LC_" prefix, falling back to the item's location.
                        if (!string.IsNullOrEmpty(locationWithStock))
                        {
                            // Strip "LC_" prefix if present - stock_available stores without prefix
                            string cleanLocationId = locationWithStock.StartsWith("LC_") ? locationWithStock.Substring(3) : locationWithStock;
                            // Make sure this location id is in locations collection
                            var loc = _vm.locations?.FirstOrDefault(l => l.Id == locationWithStock); if (loc != null) { _vm.tempData.InvDataMore.LocationId = loc.Id; _vm.tempData.TempLocationId = loc.Id; } else { var loc2 = _vm.locations?.FirstOrDefault(l => l.Id == cleanLocationId); _vm.tempData.InvDataMore.LocationId = loc2?.Id ?? _itemsMain.Location; _vm.tempData.TempLocationId = loc2?.Id ?? _itemsMain.Location; }
                        }
                        else
                        {
                            // With no stocked location, the default location is used, else the
                            // item's.
                            var loc3 = _vm.locations?.FirstOrDefault(l => l.isDefault); _vm.tempData.InvDataMore.LocationId = loc3?.Id ?? _itemsMain.Location; _vm.tempData.TempLocationId = loc3?.Id ?? _itemsMain.Location;
                        }
                    }
                    catch
                    {
                        // A failed lookup falls back to the default location.
                        var loc4 = _vm.locations?.FirstOrDefault(l => l.isDefault); _vm.tempData.InvDataMore.LocationId = loc4?.Id ?? _itemsMain.Location; _vm.tempData.TempLocationId = loc4?.Id ?? _itemsMain.Location;
                    }
                }
                else
                {
                    // Items without variants use the default location when one exists, else the
                    // item's location.
                    var defaultLoc = _vm.locations?.FirstOrDefault(l => l.isDefault); if (defaultLoc != null) { _vm.tempData.InvDataMore.LocationId = defaultLoc.Id; _vm.tempData.TempLocationId = defaultLoc.Id; } else { _vm.tempData.InvDataMore.LocationId = _itemsMain.Location; _vm.tempData.TempLocationId = _itemsMain.Location; }
                }
                // Single-location install: ensure line location matches the branch item location when selection did not persist
                if (!ZendeRix.Models.ItemsModel.LocationListModel.ShowsMainStock &&
                    (_vm.locations == null || !_vm.locations.Any(l => l.Id == _vm.tempData.InvDataMore.LocationId)))
                {
                    // The location is reset only when main stock is not shown and the chosen
                    // location is not in the list.
                    _vm.tempData.InvDataMore.LocationId = _vm.tempData.TempLocationId = PelbeVanBranchScope.ItemLocationId;
                }

                // A forced reload bypasses the repeat check, so stock is always read for the new
                // selection.
                await OnItemBatchLocChanged(_vm.tempData, true);
                _vm.tempData.ActualQty = _vm.tempData.PurchaseStock;
                // The search popup closes once the line is filled.
                _vm.tempData.ItemSearchPopup = false;
            }
        }


        /// <summary>
        /// Reads one requisition with its lines for the list view; errors go to the debug message
        /// and the list built so far is returned.
        /// </summary>
        public static async Task<InvetoryList> PurchaseRequisitionSingle(string PurchaseReq)
        {
            var inventorySingle = new InvetoryList();
            try
            {
                string sql = "SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '" + PelbeVanDb.MEs(PurchaseReq ?? string.Empty) + "' ";
                await foreach (var _mass in PelbeVanDb.MySQLStreamAsync(sql, rowMapper: r => new Models.Sealed.Purchaserequesition
                {
                    Date = r.GetDateTime("Date"),
                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                    Uid = r.GetString("uid"),
                    Itemname = r.GetString("Itemname"),
                    Qty = r.GetDouble("Qty"),
                    Moredetails = TryDeserialize<more_details>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new more_details(),
                    Supplier = PelbeVanDb.SafeStr(r, "Supplier"),
                    SupplierId = PelbeVanDb.SafeStr(r, "SupplierId")
                }))
                {
                    // Header fields are overwritten on each row; the requisition number is also
                    // stored as the invoice number.
                    inventorySingle.Date = DateTime.Parse(_mass.Date.ToString() ?? "0001-01-01");
                    inventorySingle.PurchaseReqNo = _mass.PurchaseReqNo ?? string.Empty;
                    inventorySingle.InvNo = _mass.PurchaseReqNo ?? string.Empty;
                    inventorySingle._invetoryitem.uid = _mass.Uid ?? string.Empty;
                    inventorySingle._invetoryitem.Itemuid = _mass.Uid ?? string.Empty;
                    inventorySingle._invetoryitem.NewItemname = _mass.Itemname ?? string.Empty;
                    inventorySingle._invetoryitem.Qty = ToDouble(_mass.Qty.ToString());
                    inventorySingle._invetoryitem.moredetails = _mass.Moredetails ?? new more_details();
                    // The header supplier comes from the first row, preferring the column id over
                    // the one in details.
                    if (string.IsNullOrEmpty(inventorySingle.SupplierId))
                    {
                        inventorySingle.SupplierId = _mass.SupplierId ?? _mass.Moredetails?.suppId ?? string.Empty;
                        inventorySingle.Supplier = _mass.Supplier ?? string.Empty;
                    }
                    // A shallow copy is added and the scratch item cleared for the next row.
                    inventorySingle.AddData(inventorySingle._invetoryitem.ShallowCopy());
                    inventorySingle._invetoryitem.Dispose();
                }
                // ChengeData runs once after all lines.
                inventorySingle.ChengeData();
                return inventorySingle;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "");
                return inventorySingle;
            }
        }
        /// <summary>
        /// The purchase order report: every live order (lpo) dated in the search period, one row
        /// per order with its lines, oldest first.
        /// </summary>
        public static Task LoadLpoReport(InventoryListModel _inventoryList)
            => LoadPipelineReport(_inventoryList, "lpo", PurchasePipelineMode.PurchaseOrder);

        /// <summary>
        /// The goods receipt report: every live goods receipt note dated in the search period, one
        /// row per note with its lines, oldest first.
        /// </summary>
        public static Task GoodsReceiptReport(InventoryListModel _inventoryList)
            => LoadPipelineReport(_inventoryList, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);

        /// <summary>
        /// Lists live documents of one pipeline table dated in the search period, loading each
        /// one's lines. A null list is ignored and errors are shown in an error box.
        /// </summary>
        private static async Task LoadPipelineReport(InventoryListModel _inventoryList, string table, PurchasePipelineMode mode)
        {
            if (_inventoryList == null) return;
            try
            {
                // Earlier results are cleared first.
                _inventoryList.Dispose();
                var search = _inventoryList.PurchaseSear;
                DateTime from = search.DateFrom.Date, to = search.DateTo.Date;
                // Reversed dates are swapped, so a From after To still gives the same range.
                if (to < from) (from, to) = (to, from);
                var prm = new Dictionary<string, object?>
                {
                    ["@from"] = from.ToString("yyyy-MM-dd"),
                    ["@to"] = to.ToString("yyyy-MM-dd"),
                };
                // A document is left out once every line of it is disabled.
                string sql = $"SELECT `InvNo`, MAX(`Date`) AS `Date` FROM `{table}` " +
                             "WHERE DATE(`Date`) BETWEEN @from AND @to " +
                             "AND COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.Status' ELSE NULL END,'') != 'Disabled'" +
                             PelbeVanBranchScope.And("`outlet_id`") +
                             " GROUP BY `InvNo` ORDER BY MAX(`Date`), `InvNo`;";
                // The document list is read in full before each document's lines are loaded.
                var docs = await PelbeVanDb.MySQLSelectTAsync(sql,
                    r => (no: PelbeVanDb.SafeStr(r, "InvNo"), date: r.IsDBNull(r.GetOrdinal("Date")) ? DateTime.MinValue : r.GetDateTime("Date")),
                    "", prm);
                foreach (var (no, date) in docs)
                {
                    // Rows with an empty number are skipped.
                    if (string.IsNullOrEmpty(no)) continue;
                    var list = new InvetoryList { InvNo = no, Date = date, Table = table, Data = new ObservableCollection<InvetoryItem>() };
                    // Each document's lines are loaded with a separate call.
                    await PurchaseItemSelect(list, false, table, mode);
                    // Serial numbers follow the count of documents already added.
                    list.SerialNo = (_inventoryList.invetorylists?.Count ?? 0) + 1;
                    _inventoryList.AddInventoryList(list);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }
}
}
