/*
 * Turns a purchase mode into a voucher reference mode to get a numbered document number with its
 * prefix and suffix, and loads, disables and regroups purchase requisitions stored in the
 * purchaserequesition table as one row per item. LoadRequisitionList reads one row per requisition
 * number within a date range, skipping those whose moredetails Status is Disable. It then calls
 * PurchaseRequisitionSingle for each number to build a header with its item rows. LoadRequisition
 * fills a given list the same way for editing, PurchaseReqDisable marks the rows Disable and
 * writes a user log, and LoadLpo splits the rows into one list per supplier. Errors are shown or
 * logged through MessageBox2 rather than rethrown.
 */
using ClosedXML.Excel;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models.CommonModel;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static ZendeRix.Constants.Constants;
using static ZendeRix.PelbeVanBillHelper;
using static ZendeRix.ZendeRixHelper;
using static ZendeRix.PelbeVanItemHelper;
using static ZendeRix.PelbeVanPartyHelper;
using static ZendeRix.PelbeVanPrintHelper;


namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        //SET PURCHASE NO METHOD IN BILLING SCREENS
        public static async Task<(int InvNo, string InvoiceNo)> SetPurchaseNo(PurchaseMode purchaseMode)
        {
            // Unlisted modes fall to the default arm, so any mode not named here is numbered as a
            // plain purchase; for example Return maps to debitnote.
            VoucherRefMode _mode = purchaseMode switch
            {
                PurchaseMode.Return => VoucherRefMode.debitnote,
                PurchaseMode.StockAdjustment => VoucherRefMode.stockadjust,
                PurchaseMode.Damage => VoucherRefMode.damage,
                PurchaseMode.GoodsReceipt => VoucherRefMode.goodsreceipt,
                PurchaseMode.PurchaseOrder => VoucherRefMode.lpo,
                _ => VoucherRefMode.purchase,
            };
            // The numeric value and the display string share one number, so a caller can store the
            // integer and show the prefixed form without fetching twice.
            int no = ConvertToInt(await GetInvoiceNo(_mode, true));
            return (no, ApplyInvoiceNoPrefixSuffix(_mode, no.ToString()));
        }
        /// <summary>
        /// Uses the same mode mapping as SetPurchaseNo and differs only in passing false rather
        /// than true to GetInvoiceNo.
        /// </summary>
        public static async Task<(int InvNo, string InvoiceNo)> GetTempPurchaseNo(PurchaseMode purchaseMode)
        {
            VoucherRefMode _mode = purchaseMode switch
            {
                PurchaseMode.Return => VoucherRefMode.debitnote,
                PurchaseMode.StockAdjustment => VoucherRefMode.stockadjust,
                PurchaseMode.Damage => VoucherRefMode.damage,
                PurchaseMode.GoodsReceipt => VoucherRefMode.goodsreceipt,
                PurchaseMode.PurchaseOrder => VoucherRefMode.lpo,
                _ => VoucherRefMode.purchase,
            };
            int no = ConvertToInt(await GetInvoiceNo(_mode, false));
            return (no, ApplyInvoiceNoPrefixSuffix(_mode, no.ToString()));
        }

        public static async Task LoadRequisitionList(InventoryListModel _inventoryList, string datefrom = "", string dateto = "")
        {
            try
            {
                _inventoryList.Dispose();
                // Null bounds become empty strings and both values are escaped before being placed
                // in the SQL; BETWEEN includes both end dates.
                var date_range = $" Date BETWEEN '{PelbeVanDb.MEs(datefrom ?? string.Empty)}' AND '{PelbeVanDb.MEs(dateto ?? string.Empty)}' ";
                // COALESCE turns a missing Status into an empty string so those rows still match,
                // since comparing NULL with != would drop them.
                var status_check = $" AND COALESCE(moredetails->>'$.Status','') != 'Disable' ";
                // GROUP BY gives one row per requisition; only PurchaseReqNo is read from it, and
                // the full rows are fetched per number below.
                var sql = "SELECT * FROM purchaserequesition WHERE " + date_range + status_check + " GROUP BY PurchaseReqNo ORDER BY `Date`, PurchaseReqNo";
                _inventoryList.InventoryDtx.Dispose();
                await foreach (var _mass in PelbeVanDb.MySQLStreamAsync(sql, rowMapper: r => new Models.Sealed.Purchaserequesition
                {
                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                }))
                {
                    // Runs a second query for each requisition number found, so the load makes one
                    // query plus one per requisition.
                    var inventorylist = await PurchaseRequisitionSingle(_mass.PurchaseReqNo.ToString() ?? string.Empty);
                    // Serial numbers are 1-based and follow the list's current count, so the third
                    // requisition added gets 3; a null list counts as empty and gives 1.
                    inventorylist.SerialNo = (_inventoryList.invetorylists?.Count ?? 0) + 1;
                    _inventoryList.AddInventoryList(inventorylist);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Each matching row becomes one item of the returned list, and the header is built from
        /// the same rows.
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
                    // Every row overwrites the header date and numbers, so they end up holding the
                    // last row's values; rows of one requisition share the number.
                    inventorySingle.Date = DateTime.Parse(_mass.Date.ToString() ?? "0001-01-01");
                    inventorySingle.PurchaseReqNo = _mass.PurchaseReqNo ?? string.Empty;
                    inventorySingle.InvNo = _mass.PurchaseReqNo ?? string.Empty;
                    inventorySingle._invetoryitem.uid = _mass.Uid ?? string.Empty;
                    inventorySingle._invetoryitem.Itemuid = _mass.Uid ?? string.Empty;
                    inventorySingle._invetoryitem.NewItemname = _mass.Itemname ?? string.Empty;
                    inventorySingle._invetoryitem.Qty = ToDouble(_mass.Qty.ToString());
                    inventorySingle._invetoryitem.moredetails = _mass.Moredetails ?? new more_details();
                    // Supplier is taken only from the first row that supplies an id; a null
                    // SupplierId column falls back to suppId in the row's moredetails.
                    if (string.IsNullOrEmpty(inventorySingle.SupplierId))
                    {
                        inventorySingle.SupplierId = _mass.SupplierId ?? _mass.Moredetails?.suppId ?? string.Empty;
                        inventorySingle.Supplier = _mass.Supplier ?? string.Empty;
                    }
                    // A shallow copy is stored so the working item can be disposed and reused for
                    // the next row.
                    inventorySingle.AddData(inventorySingle._invetoryitem.ShallowCopy());
                    inventorySingle._invetoryitem.Dispose();
                }
                // Called once after all rows are added, unlike LoadRequisition, which calls it
                // after each row.
                inventorySingle.ChengeData();
                return inventorySingle;
            }
            catch (Exception ex)
            {
                // Errors are only logged and the partly filled object is returned, so callers
                // always get a non-null list.
                MessageBox2.GetService().Debug(ex.Message, "");
                return inventorySingle;
            }
        }

        /// <summary>
        /// Unlike PurchaseRequisitionSingle, this sets the Edit flag and does not copy the row's
        /// uid, InvNo or moredetails onto the item.
        /// </summary>
        public static async Task LoadRequisition(InvetoryList _inventoryList, string id, bool edit)
        {
            try
            {
                _inventoryList.Dispose();
                _inventoryList.Edit = edit;
                string sql = "SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '" + PelbeVanDb.MEs(id ?? string.Empty) + "'";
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
                    _inventoryList.Date = DateTime.Parse(_mass.Date.ToString() ?? "0001-01-01");
                    _inventoryList.PurchaseReqNo = _mass.PurchaseReqNo.ToString() ?? string.Empty;
                    _inventoryList._invetoryitem.Itemuid = _mass.Uid.ToString() ?? string.Empty;
                    _inventoryList._invetoryitem.NewItemname = _mass.Itemname.ToString() ?? string.Empty;
                    _inventoryList._invetoryitem.Qty = ToDouble(_mass.Qty.ToString() ?? "0");
                    if (string.IsNullOrEmpty(_inventoryList.SupplierId))
                    {
                        _inventoryList.SupplierId = _mass.SupplierId ?? _mass.Moredetails?.suppId ?? string.Empty;
                        _inventoryList.Supplier = _mass.Supplier ?? string.Empty;
                    }
                    _inventoryList.AddData(_inventoryList._invetoryitem.ShallowCopy());
                    _inventoryList._invetoryitem.Dispose();
                    // Recomputed after every row, so the list stays current while rows stream in.
                    _inventoryList.ChengeData();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        /// <summary>
        /// Returns void, so callers cannot await it; RequiDisable is set to true once the disable
        /// and the log are done.
        /// </summary>
        public static async void PurchaseReqDisable(InvetoryList? _inventoryList)
        {
            string sql;
            try
            {
                // Nothing happens for a null list, and nothing is written unless the user answers
                // Yes.
                if (_inventoryList == null) return;
                sql = "";
                if (await MessageBox2.GetService().ShowMD("Are you sure this item was Disable", " " + _inventoryList.PurchaseReqNo + " Disable?", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                {
                    // All is used only to visit every row, since the lambda always returns true
                    // and so never stops early.
                    _inventoryList.Data.All(x =>
                    {
                        x.moredetails.Status = "Disable";
                        string moredetails = JsonConvert.SerializeObject(x.moredetails, ZendeRixHelper.JsonSettings);
                        // The update is keyed by requisition number alone, so each statement
                        // writes the current row's moredetails to every row of that requisition.
                        sql = $" UPDATE purchaserequesition SET moredetails = '{PelbeVanDb.MEs(moredetails)}' WHERE PurchaseReqNo = '{PelbeVanDb.MEs(_inventoryList.PurchaseReqNo ?? string.Empty)}' ";
                        RunPurchaseReqDisableQuery(sql);
                        return true;
                    });
                    // Logs the requisition number and its total under the Disable action.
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

        /// <summary>
        /// One list is built per distinct supplier, in order of first appearance; rows with
        /// suppliers A, B, A give two lists: A with two rows and B with one.
        /// </summary>
        public static List<InvetoryList> LoadLpo(InvetoryList inventorylist)
        {
            var _InvetoryList = new List<InvetoryList>();
            try
            {
                foreach (var _item in inventorylist.Data.Select(x => x.Supplier).Distinct())
                {
                    var _model = new InvetoryList();
                    _model.Supplier = _item;
                    // Supplier names are compared with ==, so rows with a null supplier form their
                    // own group.
                    foreach (var _inventory in inventorylist.Data.Where(x => x.Supplier == _item).ToList())
                    {
                        _model.Data.Add(_inventory.ShallowCopy());
                    }
                    _InvetoryList.Add(_model.ShallowCopy());
                }
                return _InvetoryList;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
                return _InvetoryList;
            }
        }

        /// <summary>
        /// The setter returns early when the value is unchanged, so only a real change is stored.
        /// </summary>
        public static bool IsSavingGR { get => _isSavingGR; set { if (_isSavingGR == value) return ; _isSavingGR = value; } }
    }
}
