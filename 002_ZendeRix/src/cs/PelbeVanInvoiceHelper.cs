using System.Collections.Concurrent;
using ZendeRix.Models.SalesModel;
using System.Data.Common;
using ZendeRix.Helper;
using static ZendeRix.Models.Sales;
using ZendeRix.VM;
using static ZendeRix.cs.ZendeRixHelper;
using System.Text.Json;
using System.Text.RegularExpressions;
using PdfSharp.Fonts;
using ZendeRix.VM.Services;
using Newtonsoft.Json.Linq;
using static ZendeRix.Models.CustomerModel;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.Sealed.Accounts;
using System.Formats.Asn1;
using System.IO.Compression;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Color = System.Drawing.Color;
using System.Data;
using LiveChartsCore;
using CommunityToolkit.Mvvm.Input;
using System.Net.NetworkInformation;
using static ZendeRix.Models.AccountsModel;
using System.Text;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using RestSharp;
using SkiaSharp;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using BarcodeStandard;
using System.Collections.ObjectModel;
using System.Net.Http;
using ZendeRix.Constants;
using System.Timers;
using ZendeRix.Properties;
using Org.BouncyCastle.Crypto.Parameters;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ClosedXML.Excel;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SalesModel = ZendeRix.Models.SalesModel;
using Customer = ZendeRix.Models.SalesModel.Customer;
using System.Globalization;
namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// A line counts as open when refinvoice is NULL, empty, 'Edit' or 'delete1'. COALESCE
        /// turns NULL into '' so NULL rows match too. The spaces on both ends let this be pasted
        /// between other SQL clauses.
        /// </summary>
        public const string OpenOrderRefInvoiceWhere =
            " COALESCE(o.`refinvoice`,'') IN ('','Edit','delete1') ";
        /// <summary>
        /// Returns null when the field or its list is null or empty, or when nothing is selected.
        /// </summary>
        private static OptionsList GetSelectedNestedOption(JobCardField field)
        {
            if (field?.Listitems == null || field.Listitems.Count == 0)
            {
                return null;
            }

            var selected = field.Listitems
                .Where(opt => opt.val)
                .ToList();
            if (selected.Count == 0)
            {
                return null;
            }

            // Prefer a leaf selection (not referenced as parent by another selected row).
            var leaf = selected.FirstOrDefault(opt =>
                !selected.Any(child =>
                    child.parent.Equals(opt.Name, StringComparison.OrdinalIgnoreCase)));
            if (leaf != null)
            {
                return leaf;
            }

            // This runs only when every selected row is the parent of another selected row. The
            // deepest level wins, and ties keep list order because OrderByDescending is stable.
            return selected.OrderByDescending(opt => opt.level).FirstOrDefault();
        }


        /// <summary>
        /// Runs the print action under the render gate and returns the signature Base64 captured while printing.
        /// </summary>
        public static Task<string> PrintAndCapturePdfBase64Async(Func<Task> printAction)
        {
            // SigBase64 is cleared before printing so a signature left from an earlier print is
            // never returned. It is cleared again after reading so the next print starts empty.
            return PrintBulid.RunUnderRenderGate(async () =>
            {
                PrintDesignModel._PrintDataTablelList.SigBase64 = "";
                try
                {
                    await printAction();
                }
                catch (Exception ex)
                {
                    // Print errors are only logged, so the caller still gets whatever signature
                    // was captured before the failure, or "".
                    MessageBox2.GetService().Debug(ex.Message, "PrintAndCapturePdfBase64Async");
                }

                var userSignatureBase64 = PrintDesignModel._PrintDataTablelList.SigBase64 ?? "";
                PrintDesignModel._PrintDataTablelList.SigBase64 = "";
                return userSignatureBase64;
            });
        }

        /// <summary>
        /// Acts only when PosM is on. It clears isReserved on tables, majlis and huts on every
        /// floor and leaves selection flags alone.
        /// </summary>
        public static void ResetReservedTable()
        {
            if (SettingsModel._PelbevanSet.PosM)
            {
                if (PelbevanPref._FloorList.Data.Any(x => x.TableList.Any(a => a.isReserved)))
                {
                    // All() is used to visit every item. The lambda must return true, or All would
                    // stop at the first item.
                    PelbevanPref._FloorList.Data.SelectMany(x => x.TableList).All(x => { x.isReserved = false; return true; });
                }

                if (PelbevanPref._FloorList.Data.Any(x => x.MajlisList.Any(a => a.isReserved)))
                {
                    PelbevanPref._FloorList.Data.SelectMany(x => x.MajlisList).All(x => { x.isReserved = false; return true; });
                }

                if (PelbevanPref._FloorList.Data.Any(x => x.HutList.Any(a => a.isReserved)))
                {
                    PelbevanPref._FloorList.Data.SelectMany(x => x.HutList).All(x => { x.isReserved = false; return true; });
                }
            }
        }

        /// <summary>
        /// Returns true so it can be passed to All() as a visitor over every table.
        /// </summary>
        private static bool ClearRestFloorTableVisual(SingleTable t)
        {
            t.isReserved = false;
            t.isSelected = false;
            t.OpenFlyout = false;
            t.OrderMsg = "";
            t.OrderNo.Clear();
            t.KOT.Clear();
            return true;
        }

        /// <summary>
        /// A null or empty floor list returns early, leaving floorSelectionChange untouched. Only
        /// _listTable and the row tables are cleared here.
        /// </summary>
        private static void ClearRestFloorPlanVisuals()
        {
            if (PelbevanPref._FloorList?.Data == null || PelbevanPref._FloorList.Data.Count == 0)
            {
                return;
            }

            PelbevanPref._FloorList.floorSelectionChange = false;

            PelbevanPref._FloorList.Data.All(f =>
            {
                f.isSelected = false;
                return true;
            });

            PelbevanPref._FloorList.Data.SelectMany(f => f._listTable).All(ClearRestFloorTableVisual);
            PelbevanPref._FloorList.Data
                .SelectMany(f => f.rows)
                .SelectMany(r => r._listTable)
                .All(ClearRestFloorTableVisual);

            // After the reset the first floor is always the selected one, when any floor exists.
            var firstFloor = PelbevanPref._FloorList.Data.FirstOrDefault();
            if (firstFloor != null)
            {
                firstFloor.isSelected = true;
                PelbevanPref._FloorList.SelectedFloor = firstFloor;
            }
        }

        /// <summary>
        /// Tables on the floor itself are searched before tables inside rows, and the first match
        /// wins. An empty floorId searches every floor.
        /// </summary>
        private static SingleTable FindRestFloorTable(string tableId, string floorId)
        {
            if (PelbevanPref._FloorList?.Data == null || string.IsNullOrEmpty(tableId))
            {
                return null;
            }

            IEnumerable<SingleFloor> floors = PelbevanPref._FloorList.Data;
            if (!string.IsNullOrEmpty(floorId))
            {
                // Floor ids are matched by their ToString() text against floorId.
                floors = floors.Where(f => f.Id.ToString() == floorId);
            }

            foreach (var floor in floors)
            {
                var table = floor._listTable.FirstOrDefault(t => t.TableId == tableId);
                if (table != null)
                {
                    return table;
                }

                table = floor.rows.SelectMany(r => r._listTable).FirstOrDefault(t => t.TableId == tableId);
                if (table != null)
                {
                    return table;
                }
            }

            return null;
        }

        public static void SyncRestTableSelectionFromInvoice(InvoiceMainDatas invoiceDtx)
        {
            if (!SettingsModel._PelbevanSet.PosM || invoiceDtx == null)
            {
                return;
            }

            // Clearing first drops tables reserved for a previously shown invoice. If Flr names no
            // existing floor, the first floor stays selected. The table search then filters to
            // zero floors, so no table is reserved.
            ClearRestFloorPlanVisuals();

            if (!string.IsNullOrEmpty(invoiceDtx.Orderx.Flr))
            {
                var floor = PelbevanPref._FloorList?.Data?.FirstOrDefault(f => f.Id.ToString() == invoiceDtx.Orderx.Flr);
                if (floor != null)
                {
                    if (PelbevanPref._FloorList != null)
                    {
                        PelbevanPref._FloorList.Data.All(f =>
                        {
                            f.isSelected = false;
                            return true;
                        });
                    }

                    floor.isSelected = true;
                    if (PelbevanPref._FloorList != null)
                    {
                        PelbevanPref._FloorList.SelectedFloor = floor;
                    }
                }
            }

            foreach (var tableId in invoiceDtx.Orderx.BookingTables)
            {
                var table = FindRestFloorTable(tableId, invoiceDtx.Orderx.Flr);
                if (table != null)
                {
                    table.isReserved = true;
                }
            }

            invoiceDtx.RefreshFloorList();
        }

        public static void ClearRestTableSelection(InvoiceMainDatas invoiceDtx)
        {
            ClearRestFloorPlanVisuals();
            if (invoiceDtx != null)
            {
                invoiceDtx.Orderx.Flr = "";
                invoiceDtx.Orderx.ClearBookingTables();
                invoiceDtx.RefreshFloorList();
            }
        }

        /// <summary>
        /// Lines with zero or negative qty, and cancelled lines, do not count as cart content.
        /// </summary>
        private static bool HasRestCartLines(InvoiceMainDatas invoiceDtx)
        {
            return invoiceDtx.Data.Any(x => x.qty > 0 && !x.CancelOrder);
        }

        /// <summary>
        /// Call when Restaurant POS page becomes the active tab.
        /// Clears stale floor reservations after failed invoice loads or double-tap navigation.
        /// </summary>
        public static void OnRestPosPageOpened(InvoiceMainDatas invoiceDtx, bool showDefaultDiningView = true)
        {
            if (invoiceDtx == null)
            {
                return;
            }

            // KOT toggles are refreshed even when PosM is off.
            RefreshKotToggles(invoiceDtx);

            if (!SettingsModel._PelbevanSet.PosM)
            {
                return;
            }

            // When editing an order with booked tables, the floor plan is rebuilt from the invoice
            // and the current view is kept.
            if (invoiceDtx.editing && invoiceDtx.Orderx.BookingTables.Count > 0)
            {
                SyncRestTableSelectionFromInvoice(invoiceDtx);
                return;
            }

            // Only a new order with an empty cart resets the floor and view. Editing without
            // tables, or a new order with lines, changes nothing.
            if (!invoiceDtx.editing && !HasRestCartLines(invoiceDtx))
            {
                ClearRestTableSelection(invoiceDtx);
                invoiceDtx.UI.showCart = true;
                if (showDefaultDiningView && invoiceDtx.UI.POSTypes.TableOrder)
                {
                    if (PelbevanPref._runtime.salesSettings.DefaultShowTable)
                    {
                        invoiceDtx.ShowDiningTableViewAsync();
                    }
                    else
                    {
                        invoiceDtx.UI.ShowMenu = true;
                    }
                }
            }
        }

        public static void ApplyIncTaxPrice(InvoiceData line)
        {
            if (line?.moreDetails == null)
            {
                return;
            }

            // A zero or negative IncPrice leaves PriceincTax as it was.
            if (line.moreDetails.IncTax && line.moreDetails.IncPrice > 0)
            {
                line.PriceincTax = line.moreDetails.IncPrice;
            }
        }

        public static async Task<CurOrders> loadinvoiceTomodel(string invoiceno, string Table)
        {
            string safeInvoiceNo = MySqlHelper.EscapeString(invoiceno ?? "");
            // The table name is an identifier, so backticks are doubled instead of escaped. For
            // example, a`b becomes `a``b`.
            string safeTableName = (Table ?? "").Replace("`", "``");
            string safeTableValue = MySqlHelper.EscapeString(Table ?? "");
            string xtraquery = "";
            string query = "SELECT *,CONCAT(`Item`, ' ', COALESCE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.VName' ELSE NULL END, '')) AS 'Itemname' FROM `" + safeTableName + "` WHERE `InvoiceNo`='"+ safeInvoiceNo + "' "+xtraquery+" ";

            string moredetails = "";
            int headerRead = 0;

            var mdata = new CurOrders();
            mdata.Data.Clear();

            await foreach (var row in PelbeVanDb.MySQLStreamAsync<InvoiceItemRow>(query))
            {
                // Header fields are taken from the first row only.
                if (headerRead == 0)
                {
                    headerRead = 1;
                    var ms = PelbeVanDb.MEs(row.Invoicetype ?? "");
                    // Looks up the moredetails row for the mode derived from the invoice type. If
                    // none is found, it falls back to the newest row by id.
                    moredetails = await PelbeVanDb.MySQLStringAsync(
                        "SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + safeTableValue + "' AND `RefNo`='" + safeInvoiceNo + "' AND `mode`='" + MySqlHelper.EscapeString(ms ?? "") + "';");
                    if (string.IsNullOrEmpty(moredetails))
                    {
                        moredetails = await PelbeVanDb.MySQLStringAsync(
                            "SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + safeTableValue + "' AND `RefNo`='" + safeInvoiceNo + "' ORDER BY `id` DESC LIMIT 1;");
                    }

                    // Ref, CCC and payment amounts are read only for sales_items.
                    if (Table == "sales_items")
                    {
                        mdata.Ref = row.Ref;
                        mdata.CCC = row.Ccc;
                        mdata.cardamt = row.Cardpayment.ToDouble();
                        mdata.CashpaidTxt = row.Payment.ToDouble();
                    }

                    mdata.Customerx.cosname = row.CosName;
                    mdata.Customerx.cosid = row.Cosid;
                    mdata.invvvtxt = row.Invvid;
                    if (Enum.TryParse(row.Invoicetype, out BillMode billMode))
                    {
                        mdata.BillMode = billMode;
                    }

                    mdata.InvoiceNo = row.InvoiceNo;
                    if (ZendeRixHelper.IsValidJson(moredetails))
                        mdata.moredetails = JsonConvert.DeserializeObject<InvMoreDetails>(moredetails) ?? new InvMoreDetails();
                }

                var modata = new InvoiceData();
                modata.RefInvoice = row.Refinvoice;
                // Assigned on every row, so the header ends up with the last row's refinvoice.
                mdata.RefInvoice=row.Refinvoice;
                if (Table == "sales_items")
                {
                    // sales_items marks cancellation in Ref, and orders marks it in Refinvoice.
                    // Lines from any other table are never marked cancelled.
                    modata.CancelOrder = string.Equals(row.Ref, "delete", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(row.Ref, "delete1", StringComparison.OrdinalIgnoreCase);
                }
                else if (Table == "orders")
                {
                    modata.CancelOrder = string.Equals(row.Refinvoice, "delete", StringComparison.OrdinalIgnoreCase)
                                        || string.Equals(row.Refinvoice, "delete1", StringComparison.OrdinalIgnoreCase);
                }

                if (modata.CancelOrder)
                {
                    modata.NUE = "delete1";
                }

                modata.uid = row.ItemID;
                modata.qty = row.Qty.ToDouble();
                modata.Bundle = row.Bundle.ToDouble();
                modata.Name = row.Itemname;
                modata.Code = row.Code;
                modata.alias = row.Alias;
                modata.Tx = row.Tx;
                modata.Cess = row.Cess.ToDouble();
                modata.Tax = row.Vat.ToDouble();
                modata.MRP = row.Mrp.ToDouble();
                // UoM defaults to NOS when the row has none. The conversion factor comes from the
                // bundle value.
                modata.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? "NOS", Conv = row.Bundle.ToDouble() };
                modata.BuyingPrice = row.Wholesale.ToDouble();

                if (!ZendeRixHelper.IsValidJson(row.Moredetails))
                {
                    modata.moreDetails = new SalesMoreDetails();
                }
                else
                {
                    modata.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(row.Moredetails ?? "{}") ?? new SalesMoreDetails();
                }
                var datax = row.Price.ToDouble();
                // The stored price includes AC, Addon and the order-type surcharge, so they are
                // removed to get the base price. For example, 120 stored with 5, 10 and 5 gives
                // 100.
                modata.price = datax - (modata.moreDetails.AC + modata.moreDetails.Addon + modata.moreDetails.OrderTypeSurchargeAmt);
                // These calls run after moreDetails and the base price are set on the line.
                ApplyIncTaxPrice(modata);
                LoadItemMore(modata);
                RestoreSavedLineChildAndPrice(modata);
                PopulateQtyUnits(modata);

                modata.ApplyDiscountLimit = false;
                modata.DiscountPerOnTaxable = row.Disc.ToDouble();
                // A new uniqid is generated on every load, so reloading the same invoice gives
                // different ids.
                modata.uniqid = Guid.NewGuid().ToString("N");
                mdata.Data.Add(modata.ShallowCopy());
                modata.Dispose();

            }
            // With no rows, Total and Balance stay as on a new CurOrders.
            if (mdata.Data.Any())
            {
                // Cancelled lines are excluded. The sum is rounded to the currency's decimals with
                // midpoints away from zero, so 0.125 at 2 decimals becomes 0.13.
                mdata.moredetails.Orderx.Total = Math.Round(mdata.Data.Where(x => !x.CancelOrder).Sum(x => x.TotalAFterDiscountInline), ZendeRix.Models.Sealed.PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                // The balance is computed from the already rounded total.
                mdata.moredetails.Orderx.Balance = mdata.moredetails.Orderx.Total - mdata.moredetails.Orderx.AdvanceAmount;
            }
            return mdata;

        }


    
        public static async Task RefreshRestOrderListPreservingFiltersAsync()
        {
            var orders = SalesModelStatic._curOrders;
            // Do nothing until the order list has loaded at least once.
            if (!orders.HasLoadedOnce)
                return;

            // Copy the filters first, because ReloadRestOrderListAsync clears ordertypex before
            // restoring from this list.
            var savedTypes = orders.ordertypex?.ToList() ?? new List<string>();
            await ReloadRestOrderListAsync(
                clearTypeFilters: false,
                restoreTypeFilters: savedTypes);
        }


        public static async Task ReloadRestOrderListAsync(
            bool clearTypeFilters,
            IReadOnlyList<string> restoreTypeFilters = null)
        {
            var orders = SalesModelStatic._curOrders;
            // Clear loading guards so LoadOrderList can be invoked immediately after reset.
            orders.AlreadyLoading = false;
            orders.OrderLoadMore = false;
            orders.clearList = true;
            orders.ordertypex.Clear();
            // When clearing is requested or no list is given, the filters stay empty; blank
            // entries are dropped.
            if (!clearTypeFilters && restoreTypeFilters != null)
            {
                foreach (var t in restoreTypeFilters)
                {
                    if (!string.IsNullOrWhiteSpace(t))
                        orders.ordertypex.Add(t);
                }
            }
            await orders.LoadOrderList();
        }


        /// <summary>
        /// Non–table-service REST POS order types (home delivery, takeaway, online, etc.).
        /// </summary>
        public static bool IsNonTableRestPosOrderType(string orderType)
        {
            // A null or blank type never counts as non-table.
            if (string.IsNullOrWhiteSpace(orderType))
                return false;

            // Organisation POS rules win when present: the type must be enabled and not dine-in.
            // The fixed names below apply only without them.
            var pos = PelbevanPref._orgRules?.POS;
            if (pos != null)
            {
                return !pos.IsDineInOrderType(orderType) && pos.IsOrderTypeEnabled(orderType);
            }

            if (string.Equals(orderType.Trim(), "Table Order", StringComparison.OrdinalIgnoreCase))
                return false;

            return string.Equals(orderType, "Home Delivery", StringComparison.OrdinalIgnoreCase)
                || string.Equals(orderType, "Take Away", StringComparison.OrdinalIgnoreCase)
                || string.Equals(orderType, "Online Order", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Resolves the POS REST order type to restore filters to, preferring the invoice's
        /// order type and falling back to the runtime order type.
        /// </summary>
        public static string ResolveRestPosOrderTypeToRestore(InvoiceMainDatas invoiceDtx)
        {
            var fromInvoice = invoiceDtx.Orderx?.orderType?.Trim() ?? "";
            var fromRuntime = PelbevanPref._runtime.OrderType?.Trim() ?? "";

            if (IsNonTableRestPosOrderType(fromInvoice))
                return fromInvoice;
            if (IsNonTableRestPosOrderType(fromRuntime))
                return fromRuntime;
            // With neither value non-table, the invoice's type is returned even if it is blank or
            // table-service.
            return fromInvoice;
        }

        // Book order
        public static async Task<bool> ReloadBookOrders()
        {
            // Returns false without querying while another load is running.
            if (SalesModelStatic._BookOrder.AlreadyLoading)
            {
                return false;
            }
            SalesModelStatic._BookOrder.AlreadyLoading = true;
            try
            {
                if (SalesModelStatic._BookOrder.clearList)
                {
                    SalesModelStatic._BookOrder.Dispose();
                }
                // Paging offset is the count of rows already held, e.g. 100 loaded gives "LIMIT 100,
                // 50".
                int _ot = SalesModelStatic._BookOrder.bookData.Count;
                int Limit = 50;
                String LoadQry = "LIMIT " + _ot + ", " + Limit;
                var _which_type = "";
                if (SalesModelStatic._BookOrder.ordertypex.Any())
                {
                    var _xtyped_c = SalesModelStatic._BookOrder.ordertypex.Select(x => "'" + PelbeVanDb.MEs(x) + "'").ToList();
                    // Rows without valid JSON in MoreDetails compare as '' and drop out of a type
                    // filter.
                    _which_type = "  COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.orderType' ELSE NULL END,'') IN (" + string.Join(", ", _xtyped_c) + ") AND ";
                }
                // Grouping by InvoiceNo keeps one ref per invoice when the join matches several rows.
                var qry = "SELECT o.`InvoiceNo` AS 'Refid' FROM `orders` o LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=o.`InvoiceNo` AND m.`mode`=o.`invoicetype` AND m.`Table`='orders'\r\n                            WHERE " + _which_type + " `BillStatus` NOT IN ('Disable','Cancelled') and o.refinvoice IN ('','Edit') and `invoicetype` IN ('BookOrder','BookSale')" + PelbeVanBranchScope.And("o.`outlet_id`") + " group by InvoiceNo " + LoadQry + "; ";

                var _refRows = new List<BookingRefRow>();
                await foreach (var _refRow in PelbeVanDb.MySQLStreamAsync(qry, r => new BookingRefRow { Refid = r["Refid"] is DBNull ? "" : r["Refid"].ToString() }))
                {
                    _refRows.Add(_refRow);
                }
                SalesModelStatic._BookOrder.showMoreBtn = true;
                // An empty page hides the more button and releases the loading guard.
                if (_refRows.Count == 0)
                {
                    SalesModelStatic._BookOrder.showMoreBtn = false;
                    SalesModelStatic._BookOrder.AlreadyLoading = false;
                    return false;
                }
                // A short page means no further rows remain.
                if (_refRows.Count < Limit)
                {
                    SalesModelStatic._BookOrder.showMoreBtn = false;
                }
                foreach (var bk_no in _refRows)
                {
                    var _toquty = SalesModelStatic._BookOrder;
                    _toquty.AddBookData(await loadBookingTomodel(bk_no.Refid, "orders"));
                }
                return true;
            }
            finally
            {
                SalesModelStatic._BookOrder.AlreadyLoading = false;
            }
        }

        
        
        // #. Convert to other docs
        /// <summary>
        /// Converts an invoice from one type to another based on the provided parameters.
        /// </summary>
        /// <param name="invoiceno">The invoice number to be converted.</param>
        /// <param name="ConvertFromTable">The table from which the invoice is being converted.</param>
        /// <param name="Cinvoiceno">The invoice number in the target system.</param>
        /// <param name="ConvertToTable">The table to which the invoice is being converted.</param>
        /// <param name="printInv">Optional parameter to indicate whether to print the invoice after conversion. Default is false.</param>
        /// <param name="printKOT">Optional parameter to indicate whether to print the KOT after conversion. Default is false.</param>
        public static async Task PipeLineCovert(string invoiceno, string ConvertFromTable, string Cinvoiceno, string ConvertToTable, bool printInv = false, bool printKOT = false)
        {
            InvoiceMainDatas _InvoiceDtx = new InvoiceMainDatas();

            // --- Add items to the new invoice ---
            Boolean ck = true;
            var invoicenoSql = PelbeVanDb.MEs(invoiceno ?? "");
            // Itemname joins Item with the variant name from moredetails. A missing VName becomes
            // an empty string, so the name keeps a trailing space. The date comes back as
            // yyyy-MM-dd.
            var sqls = "SELECT *,CONCAT(`Item`, ' ', COALESCE(moredetails->>'$.VName', '')) AS 'Itemname',DATE_FORMAT(date,'%Y-%m-%d') as 'dated'  FROM ";
            await foreach (var it in PelbeVanDb.MySQLStreamAsync($"{sqls}`{ConvertFromTable}` WHERE `InvoiceNo`='{invoicenoSql}'", r => new InvoiceItemRow()
            {
                InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString()!,
                ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString()!,
                Itemname = r["Itemname"] is DBNull ? "" : r["Itemname"].ToString()!,
                Qty = r["Qty"] is DBNull ? "0" : r["Qty"].ToString()!,
                Bundle = r["Bundle"] is DBNull ? "0" : r["Bundle"].ToString()!,
                Price = r["Price"] is DBNull ? "0" : r["Price"].ToString()!,
                Disc = r["Disc"] is DBNull ? "0" : r["Disc"].ToString()!,
                Vat = r["Vat"] is DBNull ? "0" : r["Vat"].ToString()!,
                Mrp = r["mrp"] is DBNull ? "0" : r["mrp"].ToString()!,
                Qtyin = r["Qtyin"] is DBNull ? "NOS" : r["Qtyin"].ToString()!,
                Wholesale = r["Wholesale"] is DBNull ? "0" : r["Wholesale"].ToString()!,
                Code = r["code"] is DBNull ? "" : r["code"].ToString()!,
                Alias = r["Alias"] is DBNull ? "" : r["Alias"].ToString()!,
                Tx = r["Tx"] is DBNull ? "" : r["Tx"].ToString()!,
                Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()!,
                Time = r["Time"] is DBNull ? "" : r["Time"].ToString()!,
                Dated = r["dated"] is DBNull ? "" : r["dated"].ToString()!,
                GTotal = r["GTotal"] is DBNull ? "0" : r["GTotal"].ToString()!,
                InvoiceNo1 = r["InvoiceNo1"] is DBNull ? "" : r["InvoiceNo1"].ToString()!,
                RetunAmt = r["RetunAmt"] is DBNull ? "0" : r["RetunAmt"].ToString()!,
                BillStatus = r["BillStatus"] is DBNull ? "" : r["BillStatus"].ToString()!,
                Cashier = r["Cashier"] is DBNull ? "" : r["Cashier"].ToString()!,
                CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString()!,
                Cosid = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString()!,
                Invvid = r["invvid"] is DBNull ? "" : r["invvid"].ToString()!,
                Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString()!,
                AgentId = r["AgentId"] is DBNull ? "" : r["AgentId"].ToString()!,
                Ccc = r["ccc"] is DBNull ? "" : r["ccc"].ToString()!,
                CusProfit = r["cusProfit"] is DBNull ? "" : r["cusProfit"].ToString()!,
                Payment = r["payment"] is DBNull ? "" : r["payment"].ToString()!,
                Card = r["card"] is DBNull ? "" : r["card"].ToString()!,
                Cardpayment = r["cardpayment"] is DBNull ? "0" : r["cardpayment"].ToString()!,
                Cusother = r["cusother"] is DBNull ? "" : r["cusother"].ToString()!,
                Cusstate = r["cusstate"] is DBNull ? "" : r["cusstate"].ToString()!,
                Cess = r["cess"] is DBNull ? "" : r["cess"].ToString()!,
                Agent = r["agent"] is DBNull ? "" : r["agent"].ToString()!,
                Cusgst = r["cusgst"] is DBNull ? "" : r["cusgst"].ToString()!,
                Oldcredit = r["Oldcredit"] is DBNull ? "0" : r["Oldcredit"].ToString()!,
            }))
            {
                if (ck && Enum.TryParse(typeof(BillMode), it.Invoicetype, out var firstMode) && firstMode != null)
                {
                    _InvoiceDtx.BillMode = (BillMode)firstMode;
                }
                _InvoiceDtx._InvoiceData.uid =  it.ItemID;
                _InvoiceDtx._InvoiceData.qty =  it.Qty.ToDouble();
                _InvoiceDtx._InvoiceData.Name =  it.Itemname;
                _InvoiceDtx._InvoiceData.alias = it.Alias;
                _InvoiceDtx._InvoiceData.Code = it.Code;
                _InvoiceDtx._InvoiceData.Tx = it.Tx;
                _InvoiceDtx._InvoiceData.Tax =  it.Vat.ToDouble();
                _InvoiceDtx._InvoiceData.MRP =  it.Mrp.ToDouble();
                _InvoiceDtx._InvoiceData.Bundle = it.Bundle.ToDouble();
                // The unit falls back to NOS, and the conversion factor is the line's Bundle.
                _InvoiceDtx._InvoiceData.qtyin = new ZendeRix.Models.SalesModel.InvoiceDataQtyUnits { UoM = it.Qtyin ?? "NOS", Conv = it.Bundle.ToDouble() };
                // Each copied line gets a new uniqid, so it never shares one with the source line.
                _InvoiceDtx._InvoiceData.uniqid = Guid.NewGuid().ToString("N");
                _InvoiceDtx._InvoiceData.Time = it.Time;
                _InvoiceDtx._InvoiceData.BuyingPrice = it.Wholesale.ToDouble();

                if (ZendeRixHelper.IsValidJson(it.Moredetails))
                {
                    _InvoiceDtx._InvoiceData.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(it.Moredetails ?? "{}") ?? new SalesMoreDetails();
                }
                else
                {
                    _InvoiceDtx._InvoiceData.moreDetails = new SalesMoreDetails();
                }

                var price = it.Price.ToDouble();
                // Stored Price includes the AC, Addon and order-type surcharge amounts, so they
                // are removed to get the base price that the helpers below work from. For example,
                // a stored 120 with AC 10, Addon 5 and surcharge 5 gives 100.
                _InvoiceDtx._InvoiceData.price = price - (_InvoiceDtx._InvoiceData.moreDetails.AC + _InvoiceDtx._InvoiceData.moreDetails.Addon + _InvoiceDtx._InvoiceData.moreDetails.OrderTypeSurchargeAmt);
                ApplyIncTaxPrice(_InvoiceDtx._InvoiceData);
                LoadItemMore(_InvoiceDtx._InvoiceData);
                RestoreSavedLineChildAndPrice(_InvoiceDtx._InvoiceData);
                PopulateQtyUnits(_InvoiceDtx._InvoiceData);
                // The saved discount is set after the price helpers, with the limit turned off, so
                // the line keeps the discount from its source row.
                _InvoiceDtx._InvoiceData.ApplyDiscountLimit = false;
                _InvoiceDtx._InvoiceData.DiscountPerOnTaxable = it.Disc.ToDouble();

                // An estimate records no stock movement at all.
                if (ConvertToTable != "estimate")
                {
                    var _StockInOut = 0.0;
                    var _StockOutIn = 0.0;
                    var _StockOutInHold = 0.0;
                    var _StockInOutHold = 0.0;
                    var isre = _InvoiceDtx._InvoiceData.Porc == ItemsType.Rental || _InvoiceDtx._InvoiceData.moreDetails.porc == ItemsType.Rental;

                    if (ConvertToTable == "sales_items" ||ConvertToTable == "sales_items_temp")
                    {
                        if (isre)
                        {
                            // Rental lines never change actual stock, even in a sale. A return
                            // reserves stock back in, anything else reserves it out.
                            _StockOutInHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                            _StockInOutHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                        }
                        else
                        {
                            // The amount moved is qty times Bundle, in base units. For example, 3
                            // packs of 12 moves 36.
                            _StockOutIn = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                            _StockInOut = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                        }
                    }
                    else if (ConvertToTable == "orders")
                    {
                        // An order only reserves stock, through the hold fields, and never changes
                        // actual stock.
                        _StockOutInHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? 0 : _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle;
                        _StockInOutHold = (_InvoiceDtx._InvoiceData.isReturn || _InvoiceDtx.BillMode == BillMode.Return) ? _InvoiceDtx._InvoiceData.qty * _InvoiceDtx._InvoiceData.Bundle : 0;
                    }



                    // Each ingredient gets the same movement as the line, scaled by
                    // ingredient_qty. For example, selling 3 of an item that uses 0.5 of an
                    // ingredient records 1.5 out for that ingredient.
                    if (_InvoiceDtx._InvoiceData.moreDetails.InStock.Any())
                    {
                        foreach (var dtIn in _InvoiceDtx._InvoiceData.moreDetails.InStock)
                        {
                            _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel()
                            {
                                Stock_in = _StockOutIn * dtIn.ingredient_qty,
                                Stock_out = _StockInOut * dtIn.ingredient_qty,
                                Stock_in_hold = _StockInOutHold * dtIn.ingredient_qty,
                                Stock_out_hold = _StockOutInHold * dtIn.ingredient_qty,
                                UID = dtIn.ingredient_id
                            });
                        }

                        String _vidi = string.Empty;
                        if (_InvoiceDtx._InvoiceData.moreDetails.VIdx != 0)
                        {
                            if (_InvoiceDtx._InvoiceData.moreDetails.SingleCode)
                            {
                                _vidi = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}";
                            }
                            else if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                            {
                                _vidi = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}✰{_InvoiceDtx._InvoiceData.moreDetails.VCode}";
                            }
                        }

                        // For an item with ingredients, this entry is the exact opposite of the
                        // one added below for the same item, so the item's own stock nets to zero
                        // and only the ingredients move. For example, selling 2 gives Stock_in 2
                        // here and Stock_out 2 below.
                        _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel()
                        {
                            UID = _InvoiceDtx._InvoiceData.uid,
                            Variant_id = _vidi,
                            Batch_id = _InvoiceDtx._InvoiceData.moreDetails.Batch.BatchNo,
                            Loc_id = string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.moreDetails.LocationId) ? "" : "LC_" + _InvoiceDtx._InvoiceData.moreDetails.LocationId,
                            Stock_in = _StockInOut,
                            Stock_out = _StockOutIn,
                            Stock_in_hold = _StockOutInHold,
                            Stock_out_hold = _StockInOutHold
                        });
                    }

                    // This uses the same variant key format as the ingredient branch above: VIdx
                    // alone for a single code, VIdx✰VCode for multi-code. It is empty when VIdx is
                    // 0 or neither flag is set. The two keys must match so the offsetting entries
                    // land on the same stock row.
                    String _vid = string.Empty;
                    if (_InvoiceDtx._InvoiceData.moreDetails.VIdx != 0)
                    {
                        if (_InvoiceDtx._InvoiceData.moreDetails.SingleCode)
                        {
                            _vid = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}";
                        }
                        else if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                        {
                            _vid = $"{_InvoiceDtx._InvoiceData.moreDetails.VIdx}✰{_InvoiceDtx._InvoiceData.moreDetails.VCode}";
                        }
                    }

                    _InvoiceDtx.AddPreviousStockAvailable(new StockAvailableModel()
                    {
                        UID = _InvoiceDtx._InvoiceData.uid,
                        Variant_id = _vid,
                        Batch_id = _InvoiceDtx._InvoiceData.moreDetails.Batch.BatchNo,
                        Loc_id = string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.moreDetails.LocationId) ? "" : "LC_" + _InvoiceDtx._InvoiceData.moreDetails.LocationId,
                        Stock_in = _StockOutIn,
                        Stock_out = _StockInOut,
                        Stock_in_hold = _StockInOutHold,
                        Stock_out_hold = _StockOutInHold
                    });
                }


                // _InvoiceData is reused for every row, so a copy is stored for each line.
                _InvoiceDtx.AddData(_InvoiceDtx._InvoiceData.ShallowCopy(), true, true);


                // Only the first row supplies the header: agent, customer, bill mode, date and
                // source invoice number.
                if (ck)
                {
                    ck = false;
                    _InvoiceDtx.Agent = it.AgentId;
                    _InvoiceDtx.Customerx.cosname = it.CosName;
                    _InvoiceDtx.Customerx.cosid = it.Cosid;
                    _InvoiceDtx.invvvtxt = it.Invvid;

                    // If invoicetype does not match a BillMode name or value, BillMode keeps its
                    // current value.
                    if (Enum.TryParse(typeof(BillMode), it.Invoicetype, out var result))
                    {
                        if (result != null) _InvoiceDtx.BillMode = (BillMode)result;
                    }

                    _InvoiceDtx.Date = it.Dated;
                    _InvoiceDtx.InvoiceNo =  it.InvoiceNo;
                }
            }

            // --- End of add items to the new invoice ---

            if (_InvoiceDtx.Data.Count != 0)
            {
                // Nothing is converted, written or printed when the source has no rows.
                var invoicenox = "";
                var modec = "";

                var more = await PelbeVanDb.MySQLStringAsync($"SELECT  `MoreDetails` FROM `moredetails` WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'");
                var morede = new InvMoreDetails();

                if (ConvertToTable == "estimate")
                {
                    modec = "Estimate";
                    // A job card keeps JobCard as its mode in the target table rather than
                    // Estimate.
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }
                    // If no number can be issued, the method returns before anything is written,
                    // so the source document stays as it was.
                    var _inv = await  ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoEstimate, true);
                    if (string.IsNullOrEmpty(_inv))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed", "Could not generate invoice number for the new estimate. Please check your invoice number settings and try again.", MessageType.Notification);
                        return;
                    }
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoEstimate, _inv);
                    // The estimate form is set only when the stored JSON parses. Otherwise a
                    // default InvMoreDetails is written.
                    if (ZendeRixHelper.IsValidJson(more))
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}")?? new InvMoreDetails();
                        morede.Orderx.BillJson = SettingsModel._PelbevanSet.Estform;
                    }
                }
                else if (ConvertToTable == "orders")
                {
                    modec = "SalesOrder";
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }
                    var _inv = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoOrder, true);
                    if (string.IsNullOrEmpty(_inv))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed", "Could not generate invoice number for the new order. Please check your invoice number settings and try again.", MessageType.Notification);
                        return;
                    }
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoicenoOrder, _inv);
                    if (ZendeRixHelper.IsValidJson(more))
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}") ?? new InvMoreDetails();
                        morede.Orderx.BillJson = SettingsModel._PelbevanSet.Orderform;
                        morede.Orderx.PrevInvno = invoiceno;
                    }
                }
                else
                {
                    modec = "Bill1";
                    if (_InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        modec = "JobCard";
                    }
                    // A sale takes the next number of the bill counter, as a sale saved from the
                    // cart does.
                    var _inv = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoiceno, true);
                    if (string.IsNullOrEmpty(_inv))
                    {
                        MessageBox2.GetService().Alert("Invoice Number Generation Failed", "Could not generate invoice number for the new sale. Please check your invoice number settings and try again.", MessageType.Notification);
                        return;
                    }
                    invoicenox = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoiceno, _inv);
                    if (ZendeRixHelper.IsValidJson(more))
                    {
                        morede = JsonConvert.DeserializeObject<InvMoreDetails>(more ?? "{}") ?? new InvMoreDetails();
                    }


                    // The sale keeps a link back to the document it came from.
                    morede.Orderx.PrevInvno = invoiceno;

                    // When an order that came from Galnorio is converted into a sale,
                    // mark it READY there as well.
                    if (ConvertFromTable == "orders")
                    {
                        var via = morede.Orderx.Via?.Trim();
                        if (string.Equals(via, "Galnorio", StringComparison.OrdinalIgnoreCase))
                        {
                            GalnorioOrderStatus.StampOrderStatus(morede.Orderx, "READY");
                            // The push is not awaited, so the conversion goes on whatever the
                            // store replies. The local READY stamp is saved with the row at 308.
                            _ = GalnorioOrderStatus.PushOrderStatusAsync(morede.Orderx.ViaRef, "READY", "Order converted to sale in PelbeVan");
                        }
                    }
                }

                // The source moredetails row is rewritten before the batch at 331 runs, and sql2
                // copies that same row to the new document. The new document therefore gets the
                // updated BillJson, PrevInvno and READY stamp, and the two steps must keep this
                // order.
                var mor = PelbeVanDb.MEs(JsonConvert.SerializeObject(morede, JsonSettings));

                await PelbeVanDb.MySQLWorkAsync($"update `moredetails` SET `MoreDetails`='{mor}' WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'");

                var _dt = _InvoiceDtx.invDate.ToString("yyyy-MM-dd");

                // The new rows are copied on the server from the source table, not from the lines
                // built above. Only the date, both invoice numbers and invoicetype are replaced; an
                // order also gets the date in datep, which its print loader reads.
                // The in-memory lines feed only the stock entries and printing.
                string datepCol = ConvertToTable == "orders" ? ",`datep`" : "", datepVal = ConvertToTable == "orders" ? $",'{_dt}'" : "";
                var sql1 = $"INSERT INTO `{ConvertToTable}` (`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, `Date`, `InvoiceNo`," +
                           $"`InvoiceNo1`, `CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, " +
                           $"`Bundle`, `Qtyin`, `Tx`, `AgentId`, `TaxAmd`, `cashback`, `ccc`, `code`, `cusProfit`, `payment`, `card`, `cardpayment`, `cusother`, `mrp`," +
                           $"`cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`,`agent`,`cusgst`,`Oldcredit`,`moredetails`{datepCol}) " +
                           $"SELECT `slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, '{_dt}', '{invoicenox}','{invoicenox}', `CosName`, `Cosid`," +
                           $" `Wholesale`, `Total`, '{modec} ', `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`,`Bundle`,`Qtyin`,`Tx`,`AgentId`," +
                           $"`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`payment`,`card`,`cardpayment`,`cusother`,`mrp`,`cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`, " +
                           $"`agent`,`cusgst`,`Oldcredit`,`moredetails`{datepVal}  FROM `{ConvertFromTable}` WHERE `InvoiceNo` = '{invoicenoSql}'";

                // sql2 ends with its own semicolon, so sql3 can follow it directly.
                var sql2 = $"INSERT INTO `moredetails` ( `MoreDetails`, `RefNo`, `Table`, `mode`) SELECT `MoreDetails`, '{invoicenox}', '{ConvertToTable}', '{modec}' " +
                           $"FROM `moredetails`  WHERE `Table`= '{ConvertFromTable}' and `RefNo`= '{invoicenoSql}'; ";

                var sql3 = "";
                // A linked job card gets the new number and target table, matched on its jobNo.
                if (_InvoiceDtx.BillMode== BillMode.JobCard && !string.IsNullOrEmpty(morede.Orderx.JC))
                {
                    var jcSql = PelbeVanDb.MEs(morede.Orderx.JC);
                    sql3 = $"UPDATE `jobcard` SET `moredetails` = JSON_SET(moredetails, '$.invNo', '{invoicenox}', '$.table', '{ConvertToTable}') WHERE COALESCE(`moredetails`->>'$.jobNo','') = '{jcSql}';";
                }

                // The source is marked Converted and the copies are inserted in one batch. The
                // inserted invoicetype comes from modec, so the earlier update does not reach the
                // copies.
                var converted = await PelbeVanDb.MySQLWorkAsync($"update `{ConvertFromTable}` SET `invoicetype`='Converted' WHERE `InvoiceNo` = '{invoicenoSql}'; {sql1}; {sql2} {sql3}", "Converted");

                if (!converted)
                {
                    MessageBox2.GetService().ShowE("Invoice Format Error/Db Error", nameof(PipeLineCovert));
                }
                else
                {
                    await PelbeVanItemHelper.InsertUserLogs(invoiceno, morede.PayX.invTotal, "Estimate", ConvertFromTable, "Converted");
                    // --- Added "Converted" string as 5th param for MAIN DOC OLD INVICE, So the last sales didnt be missed in the count query, 5th param will be made as override doctype ---
                    await PelbeVanItemHelper.InsertUserLogs(invoicenox, morede.PayX.invTotal, modec, ConvertToTable, modec);

                    // Stock is updated only after the batch succeeds, and only when movements were
                    // recorded. Estimates record none.
                    if (_InvoiceDtx.PreviousStockAvailable.Any())
                    {
                        await PelbeVanItemHelper.UpdateStockAvailable(_InvoiceDtx.PreviousStockAvailable);

                        // Converting an order into a sale releases the reservation the order made.
                        // Each real movement is negated into the matching hold column. For
                        // example, a sale of 5 with Stock_out 5 adds -5 to Stock_out_hold. Rental
                        // lines carry only hold values, so their release is zero.
                        if (ConvertFromTable == "orders")
                        {
                            if (ConvertToTable== "sales_items" || ConvertToTable == "sales_items_temp")
                            {
                                // -- vote, we are subtracting the (_InvoiceDtx.PreviousStockAvailable.Stock_in) => equivalent to => (.Stock_in_hold) value because it was increased adding from sales order from  + RECALCULATESTOCKAVAILABLE FUNCTION -- 
                                var deductedHoldQty = new List<StockAvailableModel>();

                                foreach (var dt in _InvoiceDtx.PreviousStockAvailable)
                                {
               
                                    deductedHoldQty.Add(new StockAvailableModel()
                                    {
                                        UID = dt.UID,
                                        Variant_id = dt.Variant_id,
                                        Batch_id = dt.Batch_id,
                                        Loc_id = dt.Loc_id,
                                        Stock_in_hold = (dt.Stock_in == 0 ? 0 : (dt.Stock_in) * -1),
                                        Stock_out_hold = (dt.Stock_out == 0 ? 0 : (dt.Stock_out) * -1),
                                    });
                                }

                                await PelbeVanItemHelper.UpdateStockAvailable(deductedHoldQty);
                            }


                        }
                    }


                    // Printing happens only after a successful write.
                    _InvoiceDtx.InvoiceNo = invoicenox;
                    _InvoiceDtx.Table = ConvertToTable;
                    if (printInv)
                    {
                        await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx.editing);
                    }

                    if (printKOT)
                    {
                        // The KOT is printed only when desktop KOT printing is turned on.
                        if (SettingsModel._PelbevanSet.KotPrintOnDesktop)
                        {
                            await PrintBulid.PrintCoreKot("Order", getPosOrderTypePrinter(_InvoiceDtx), table: _InvoiceDtx.Table,
                                invoiceno: _InvoiceDtx.InvoiceNo, false, _InvoiceDtx);
                        }

                    }
                }
            }
        }




        /// <summary>
        /// Changes the status of an invoice based on the provided parameters.
        /// </summary>
        /// <param name="_status">The new status to be set for the invoice.</param>
        /// <param name="invNo">The invoice number for which the status is to be changed.</param>
        public static async Task changeStatus(string _status, string invNo)
        {
            InvMoreDetails moreDetails = new InvMoreDetails();
            string refNo = PelbeVanDb.MEs(invNo ?? "");

            // Only the orders moredetails row for this number is read and written.
            var more = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM moredetails WHERE `RefNo`='{refNo}' AND `Table`='orders';");

            // The status is applied only when the stored JSON parses. Otherwise a default object
            // is written back without it.
            if (ZendeRixHelper.IsValidJson(more))
            {
                moreDetails = JsonConvert.DeserializeObject<InvMoreDetails>(more) ?? new InvMoreDetails();
                moreDetails.Orderx.status = _status;
            }

            var st = PelbeVanDb.MEs(JsonConvert.SerializeObject(moreDetails, JsonSettings));

            await PelbeVanDb.MySQLWorkAsync($"UPDATE `moredetails` SET `MoreDetails`='{st}' WHERE `RefNo`='{refNo}' AND `Table`='orders';  ");

            // A status is pushed only for Galnorio orders that have a ViaRef and a status that
            // MapPosStatusToCloud maps. Unlike the push at 301, this one is awaited.
            if (string.Equals(moreDetails.Orderx?.Via, "Galnorio", StringComparison.OrdinalIgnoreCase))
            {
                var viaRef = moreDetails.Orderx?.ViaRef;
                if (!string.IsNullOrWhiteSpace(viaRef))
                {
                    string? cloudStatus = GalnorioOrderStatus.MapPosStatusToCloud(_status);
                    if (cloudStatus is not null)
                    {
                        await GalnorioOrderStatus.PushOrderStatusAsync(viaRef!, cloudStatus, $"Set to {_status} from PelbeVan");
                    }
                }
            }

            // These flags are reset before the order list is reloaded after the status change.
            SalesModelStatic._curOrders.AlreadyLoading = false;
            SalesModelStatic._curOrders.clearList = true;
            await ReloadOrders();
        }



        
        
        /// <summary>
        /// Searches for items based on the provided search key and updates the search results in the specified UC_itemSearchVM instance.
        /// </summary>
        /// <param name="_vmSearchItem">The UC_itemSearchVM instance to update with search results.</param>
        /// <param name="_searchKey">The search key to use for finding items.</param>
        /// <param name="mode">The type of items to include in the search results. Default is Unknown.</param>
        /// <param name="hideChild">Indicates whether to hide child items in the search results. Default is false.</param>
        /// <param name="hideVariant">Indicates whether to hide variant items in the search results. Default is false.</param>
        /// <param name="hideBatch">Indicates whether to hide batch items in the search results. Default is false.</param>
        /// <param name="hideService">Indicates whether to hide service items in the search results. Default is false.</param>
        /// <param name="hideUoM">Indicates whether to hide UoM items in the search results. Default is false.</param>
        public static async Task ItemNameSearch(UC_itemSearchVM _vmSearchItem, string _searchKey, ItemsType mode = ItemsType.Unknown, bool hideChild = false, bool hideVariant = false, bool hideBatch = false, bool hideService = false, bool hideUoM = false, bool includeZeroStock = false)
        {
            var _res = await PelbeVanItemHelper.SearchItemsMain(_searchKey, mode, hideChild, hideVariant, hideBatch, hideService, hideUoM, includeZeroStock: includeZeroStock);

            // A line can exclude its own item from the results by UID.
            if (!string.IsNullOrEmpty(_vmSearchItem.ExcludeUID))
            {
                _res = _res.Where(x => x.UID != _vmSearchItem.ExcludeUID).ToList();
            }

            // No results hides the list and leaves the previous ItemSearchList in place.
            if (_res == null || !_res.Any())
            {
                _vmSearchItem.ItemSearchShow = false;
            }
            else
            {
                // An exact UID match moves to the top. OrderByDescending is stable, so the other
                // results keep their order.
                _vmSearchItem.ItemSearchList = _res.OrderByDescending(x => x.UID == _searchKey).ToList();
                _vmSearchItem.ItemSearchShow = true;
            }
        }



        /// <summary>
        /// Asynchronously searches for items based on the provided search key and updates the search results in the specified VMSearchItemXAML instance.
        /// </summary>
        /// <param name="_vmSearchItem">The VMSearchItemXAML instance to update with search results.</param>
        /// <param name="_searchKey">The search key to use for finding items.</param>
        /// <param name="mode">The type of items to include in the search results. Default is Unknown.</param>
        /// <param name="hideChild">Indicates whether to hide child items in the search results. Default is false.</param>
        /// <param name="hideVariant">Indicates whether to hide variant items in the search results. Default is false.</param>
        /// <param name="hideBatch">Indicates whether to hide batch items in the search results. Default is false.</param>
        /// <param name="hideService">Indicates whether to hide service items in the search results. Default is false.</param>
        /// <param name="hideUoM">Indicates whether to hide UoM items in the search results. Default is false.</param>
        public static async Task<bool> ItemNameSearch(InvoiceItemSearchVM _vmSearchItem, string _searchKey, ItemsType mode = ItemsType.Unknown, bool hideChild = false, bool hideVariant = false, bool hideBatch = false, bool hideService = false, bool hideUoM = false)
        {
            var _res = await PelbeVanItemHelper.SearchItemsMain(_searchKey, mode, hideChild, hideVariant, hideBatch, hideService, hideUoM);

            // No results returns false and leaves ItemSearchList unchanged.
            if (_res == null || !_res.Any()) return false;

            _vmSearchItem.ItemSearchList = _res;
            return true;
        }

        /// <summary>
        /// Returns one row per booking invoice and date from the three tables, filtered by date
        /// range, bill status, search text and latest check event. Null column values come back as
        /// empty strings.
        /// </summary>
        public static async Task<List<BookingDataRow>> getBookings(string datefrm, string dateto, string stat = "", string search = "", string grpby = "", string checkDet = "", string type = "", bool groupBy = true)
        {
            // Null dates become empty strings, and the escaped values are compared as text against
            // columns formatted 'yyyy-MM-dd', so callers must pass that same format for BETWEEN to
            // order correctly.
            datefrm = MySqlConnector.MySqlHelper.EscapeString(datefrm ?? "");
            dateto = MySqlConnector.MySqlHelper.EscapeString(dateto ?? "");
            // grpby is spliced into ORDER BY as raw text, so anything beyond word characters,
            // backticks, dots, commas and whitespace is discarded and the default sort is used
            // instead.
            if (!Regex.IsMatch(grpby ?? "", @"^[\w`.,\s]*$")) grpby = "";

            var searchFilter = "";
            var dateFilter = "";
            // Type "UB" filters on the bill `Date`, and every other type filters on the slot
            // `start`. BETWEEN includes both ends.
            if (type == "UB") dateFilter = $" WHERE (`Date` BETWEEN '{datefrm}' AND '{dateto}') ";
            else dateFilter = $" WHERE (`start` BETWEEN '{datefrm}' AND '{dateto}') ";
            
            var sstat = "";
            // "All" and empty both mean no bill-status filter.
            if (stat != "All" && !string.IsNullOrEmpty(stat)) sstat = " AND BillStatus = '" + MySqlConnector.MySqlHelper.EscapeString(stat) + "' ";
            else sstat = "";

            // The search is a substring match on either the invoice number or the customer name.
            if (!string.IsNullOrEmpty(search)) searchFilter = $" AND (`InvoiceNo` LIKE '%{MySqlConnector.MySqlHelper.EscapeString(search)}%' OR `CosName` LIKE '%{MySqlConnector.MySqlHelper.EscapeString(search)}%' ) ";
            var sortby = "";
            // A sort is applied only when groupBy is true. When grpby is set and type is neither
            // "UB" nor "BK", no ORDER BY is added.
            if (grpby == "" && type != "UB" && groupBy) sortby = " ORDER BY `start`, `InvoiceNo` ";
            else if (grpby == "" && type == "UB" && groupBy) sortby = " ORDER BY `Date`, `InvoiceNo`, `id` DESC";
            else if (type == "UB" && groupBy)
            {
                // "date" is a keyword that maps to the type's own date column rather than a column
                // name.
                if (grpby == "date") sortby = " ORDER BY `Date`, `id` DESC";
                else sortby = " ORDER BY " + grpby + ", `id` DESC";
            }
            else if (type == "BK" && groupBy)
            {
                if (grpby == "date") sortby = " ORDER BY `start` ";
                else sortby = " ORDER BY " + grpby + " ";
            }
            else sortby = "";

            // checkDet is matched against the latest check event only, for example CIN or COUT.
            // Invoices with no check entries have a NULL status, so any non-empty checkDet leaves
            // them out.
            var checkdetFilter = "";
            if (!string.IsNullOrEmpty(checkDet)) checkdetFilter = " AND `status` = '" + MySqlConnector.MySqlHelper.EscapeString(checkDet) + "' ";


            // One query unions the orders, sales_items and estimate tables, and each branch uses
            // the same shape. The inner k subquery flattens bookingX.chk into one CIN row per cin
            // time and one COUT row per cout time, drops entries with an empty time, and keeps
            // only the entries whose time equals that invoice's latest time. So `status` is the
            // most recent check event per invoice, or NULL through the LEFT JOIN when the invoice
            // has none. The latest time is found with MAX over the raw text, which matches
            // chronological order only while times keep the zero-padded '%Y-%m-%d %H:%i:%S'
            // layout. The trailing JSON_TABLE over bookingX.slot yields one row per slot entry
            // with its start and end. The outer filter then runs on the formatted `Date` and
            // `start` columns, so an invoice is included when any one of its slots starts inside
            // the range. GROUP BY InvoiceNo, `Date` collapses the item and slot rows to one row
            // per invoice and date, and the other columns come from one of the grouped rows.
            var Qry = $@"SELECT * FROM(
SELECT `ItemID`,DATE_FORMAT(`Date`,'%Y-%m-%d') AS 'Date',`InvoiceNo`,`Item`,`Price`, `Qty`, `Disc`,`Vat`, `Bundle`, `refinvoice`,`CosName`,`Cosid`,`BillStatus`,`moredetails`,`slot`,`Mode`, `code`,`ccc`,`Time`,`table`,`invoicetype`, `Alias`,`IGST`,`SGST`,`Tx`
    ,`mrp`,`Qtyin`, `id`,`Wholesale`, DATE_FORMAT(`start`,'%Y-%m-%d') AS 'start', DATE_FORMAT(`end`,'%Y-%m-%d') AS 'end', `status` FROM ( 
    SELECT `ItemID`,`Date`,o.`InvoiceNo`,`Item`, `Price`, `Qty`, `Disc`,`Vat`, `Bundle`,refinvoice,o.`CosName`,o.`Cosid`,o.`BillStatus`,o.`moredetails`, 'Orders' AS 'Mode',`code`,`ccc`,o.`Time`,o.`invoicetype`, 
`Alias`,`IGST`,`SGST`,`Tx`, o.`id`,`mrp`,`Qtyin`,`Wholesale`,'orders' AS 'table',
    (CASE WHEN JSON_VALID(o.`moredetails`) THEN o.`moredetails`->>'$.bookingX.slot' ELSE null END) AS 'slot',`start`,`end`,k.`status` FROM `orders` o LEFT OUTER JOIN ( SELECT *, MAX(Time) AS LastCheckTime
    FROM (
    SELECT i1.* FROM (
        SELECT * FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'orders' AS 'table' FROM orders,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE null END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'orders' AS 'table' FROM orders,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE null END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) x
    ) AS i1
    WHERE i1.time = (
            SELECT MAX(i2.time) FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'orders' AS 'table' FROM orders,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE null END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'orders' AS 'table' FROM orders,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) AS i2
            WHERE 
                i2.InvoiceNo = i1.InvoiceNo
        )) AS n 
        GROUP BY InvoiceNo )k ON k.InvoiceNo = o.InvoiceNo, JSON_TABLE(CASE WHEN JSON_VALID(o.`moredetails`) THEN
    o.`moredetails`->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(20) PATH '$.start', `end` VARCHAR(20) PATH '$.end'))j
   UNION ALL 
    SELECT `ItemID`,`Date`,s.`InvoiceNo`,`Item`, `Price`, `Qty`, `Disc`,`Vat`, `Bundle`, `refinvoice`,s.`CosName`,s.`Cosid`,s.`BillStatus`,s.`moredetails`, 'Sales Items' AS 'Mode', `code`,`ccc`, s.`Time`, s.`invoicetype`,
`Alias`, `IGST`, `SGST`, `Tx`, s.`id`, `mrp`, `Qtyin`, `Wholesale`, 'sales_items' AS 'table',
    (CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails`->>'$.bookingX.slot' ELSE null END) AS 'slot', `start`, `end`, k.`status` FROM `sales_items` s LEFT OUTER JOIN ( SELECT *, MAX(Time) AS LastCheckTime
    FROM (
    SELECT i1.* FROM (
        SELECT * FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'sales_items' AS 'table' FROM sales_items,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'sales_items' AS 'table' FROM sales_items,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) x
    ) AS i1
    WHERE i1.time = (
            SELECT MAX(i2.time) FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'sales_items' AS 'table' FROM sales_items,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'sales_items' AS 'table' FROM sales_items,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) AS i2
            WHERE 
                i2.InvoiceNo = i1.InvoiceNo
        )) AS n 
        GROUP BY InvoiceNo )k ON k.InvoiceNo = s.InvoiceNo, JSON_TABLE(CASE WHEN JSON_VALID(s.`moredetails`) 
    THEN s.`moredetails`->>'$.bookingX.slot' ELSE null END, '$[*]'
    COLUMNS(`start` VARCHAR(20) path '$.start', `end` VARCHAR(20) path '$.end'))j
    UNION ALL 
    SELECT `ItemID`,`Date`,e.`InvoiceNo`,`Item`, `Price`, `Qty`, `Disc`,`Vat`, `Bundle`, `refinvoice`, e.`CosName`, e.`Cosid`, e.`BillStatus`, e.`moredetails`,
'Estimate' AS 'Mode', `code`, `ccc`, e.`Time`, e.`invoicetype`,  `Alias`, `IGST`, `SGST`, `Tx`, e.`id`, `mrp`, `Qtyin`, `Wholesale`, 'estimate' AS 'table',
    (CASE WHEN JSON_VALID(e.`moredetails`) THEN e.`moredetails`->>'$.bookingX.slot' ELSE null END) AS 'slot', `start`, `end`, k.`status` FROM `estimate` e LEFT OUTER JOIN ( SELECT *, MAX(Time) AS LastCheckTime
    FROM (
    SELECT i1.* FROM (
        SELECT * FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'estimate' AS 'table' FROM estimate,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'estimate' AS 'table' FROM estimate,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) x
    ) AS i1
    WHERE i1.time = (
            SELECT MAX(i2.time) FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'estimate' AS 'table' FROM estimate,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'estimate' AS 'table' FROM estimate,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) AS i2
            WHERE 
                i2.InvoiceNo = i1.InvoiceNo
        )) AS n 
        GROUP BY InvoiceNo )k ON k.InvoiceNo = e.InvoiceNo, JSON_TABLE(CASE WHEN JSON_VALID(e.`moredetails`) THEN
    e.`moredetails`->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(20) PATH '$.start', `end` VARCHAR(20) PATH '$.end'))j
    ) x)y
    {dateFilter + sstat + searchFilter + checkdetFilter} AND invoicetype IN ('BookOrder','BookSale', 'BookEst') AND refinvoice IN ('','Edit') AND BillStatus != 'Disable' GROUP BY InvoiceNo,`Date` {sortby} ";

            List<BookingDataRow> rows = new List<BookingDataRow>();
            // Rows are streamed from the reader and collected. Every column maps DBNull to "", so
            // no property of a returned row is null.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(Qry, reader => new BookingDataRow
            {
                ItemID = reader["ItemID"] is DBNull ? "" : reader["ItemID"].ToString(),
                Date = reader["Date"] is DBNull ? "" : reader["Date"].ToString(),
                InvoiceNo = reader["InvoiceNo"] is DBNull ? "" : reader["InvoiceNo"].ToString(),
                Item = reader["Item"] is DBNull ? "" : reader["Item"].ToString(),
                Price = reader["Price"] is DBNull ? "" : reader["Price"].ToString(),
                Qty = reader["Qty"] is DBNull ? "" : reader["Qty"].ToString(),
                Disc = reader["Disc"] is DBNull ? "" : reader["Disc"].ToString(),
                Vat = reader["Vat"] is DBNull ? "" : reader["Vat"].ToString(),
                Bundle = reader["Bundle"] is DBNull ? "" : reader["Bundle"].ToString(),
                Refinvoice = reader["refinvoice"] is DBNull ? "" : reader["refinvoice"].ToString(),
                CosName = reader["CosName"] is DBNull ? "" : reader["CosName"].ToString(),
                Cosid = reader["Cosid"] is DBNull ? "" : reader["Cosid"].ToString(),
                BillStatus = reader["BillStatus"] is DBNull ? "" : reader["BillStatus"].ToString(),
                Moredetails = reader["moredetails"] is DBNull ? "" : reader["moredetails"].ToString(),
                Slot = reader["slot"] is DBNull ? "" : reader["slot"].ToString(),
                Mode = reader["Mode"] is DBNull ? "" : reader["Mode"].ToString(),
                Code = reader["code"] is DBNull ? "" : reader["code"].ToString(),
                Ccc = reader["ccc"] is DBNull ? "" : reader["ccc"].ToString(),
                Time = reader["Time"] is DBNull ? "" : reader["Time"].ToString(),
                Table = reader["table"] is DBNull ? "" : reader["table"].ToString(),
                Invoicetype = reader["invoicetype"] is DBNull ? "" : reader["invoicetype"].ToString(),
                Alias = reader["Alias"] is DBNull ? "" : reader["Alias"].ToString(),
                IGST = reader["IGST"] is DBNull ? "" : reader["IGST"].ToString(),
                SGST = reader["SGST"] is DBNull ? "" : reader["SGST"].ToString(),
                Tx = reader["Tx"] is DBNull ? "" : reader["Tx"].ToString(),
                Mrp = reader["mrp"] is DBNull ? "" : reader["mrp"].ToString(),
                Qtyin = reader["Qtyin"] is DBNull ? "" : reader["Qtyin"].ToString(),
                Id = reader["id"] is DBNull ? "" : reader["id"].ToString(),
                Wholesale = reader["Wholesale"] is DBNull ? "" : reader["Wholesale"].ToString(),
                Start = reader["start"] is DBNull ? "" : reader["start"].ToString(),
                End = reader["end"] is DBNull ? "" : reader["end"].ToString(),
                Status = reader["status"] is DBNull ? "" : reader["status"].ToString(),
            }))
            {
                rows.Add(row);
            }

            return rows;
        }


        /// <summary>
        /// Fills the bookings view from the search filters. It passes groupBy false, so the query
        /// carries no ORDER BY and rows come back in whatever order MySQL yields them.
        /// </summary>
        public static async Task LoadBookings(BookingsWdVM invoiceModel)
        {
            invoiceModel.ShowProgressBar = true;
            string fromDate = invoiceModel.BookSearch.DateFrom.ToString("yyyy-MM-dd");
            string toDate = invoiceModel.BookSearch.DateTo.ToString("yyyy-MM-dd");
            var dataTable = await getBookings(fromDate, toDate, invoiceModel.BookSearch.BillStatus, invoiceModel.BookSearch.SearchBooking, "", invoiceModel.BookSearch.CheckDetails, 
                invoiceModel.BookSearch.BillFormat, false);
            invoiceModel.Dispose();

            if (dataTable != null && dataTable.Count > 0)
            {
                invoiceModel.ShowProgressBar = true;
                int totalRows = dataTable.Count;
                // Progress is reported about every 1% of rows. For example, 250 rows give a batch
                // of 2, while 50 rows give 0, which Math.Max raises to 1 so the modulo below never
                // divides by zero.
                int batchSize = Math.Max(1, totalRows / 100); // Update progress every 1%
                int processedRows = 0;

                foreach (var row in dataTable)
                {
                    invoiceModel.ShowProgressBar = true;
                    processedRows++;

                    if (processedRows % batchSize == 0)
                    {
                        // For example, row 150 of 300 reports 50.0.
                        double progress = (double)processedRows / totalRows * 100;
                        invoiceModel.ProgressValue = progress;
                        // The short delay yields so the progress value can be redrawn between
                        // batches.
                        await Task.Delay(1);
                    }
                    // Each row triggers a further load by invoice number and source table, awaited
                    // one at a time, so load time grows with the row count.
                    invoiceModel.AddBookData(await loadBookingTomodel(row.InvoiceNo, row.Table));
                }
                invoiceModel.ShowProgressBar = false;
            }
        }



        /// <summary>
        /// Builds the QR payload from five tagged fields. Tags 1 to 5 are seller name, tax number,
        /// timestamp, grand total and tax amount, and each field is encoded under its tag. The
        /// encoded parts are joined in tag order and the whole is converted to Base64. Reordering
        /// the concatenation changes the payload.
        /// </summary>
        public static string KsaQrDataPhase1(string shopname, string taxno, string timestamp, string gtotal, string taxamount)
        {
            var shopName = ZendeRixHelper.GetHexString(1, shopname);
            var taxNo = ZendeRixHelper.GetHexString(2, taxno);
            var timeStamp = ZendeRixHelper.GetHexString(3, timestamp);
            var grandTotal = ZendeRixHelper.GetHexString(4, gtotal);
            var taxAmount = ZendeRixHelper.GetHexString(5, taxamount);
            return ZendeRixHelper.HexToBase64(shopName + taxNo + timeStamp + grandTotal + taxAmount);
        }

        /// <summary>
        /// Extends the five fields of phase 1 with tags 6 to 9: hash, ECDSA signature, public key
        /// and certificate signature. The key and the certificate signature are passed as raw
        /// bytes, and the rest as strings.
        /// </summary>
        public static string KsaQrDataPhase2(string shopname, string taxno, string timestamp, string gtotal, string taxamount, string hashCode
            , string ECDSASignature, byte[] ECDSAPublicKey, byte[] certificateSignature)
        {
            var shopName = ZendeRixHelper.GetHexString(1, shopname);
            var taxNo = ZendeRixHelper.GetHexString(2, taxno);
            var timeStamp = ZendeRixHelper.GetHexString(3, timestamp);
            var grandTotal = ZendeRixHelper.GetHexString(4, gtotal);
            var taxAmount = ZendeRixHelper.GetHexString(5, taxamount);
            // The hashCode and ECDSASignature parameters are overwritten with their encoded form,
            // so after this point they no longer hold the caller's values.
            hashCode = ZendeRixHelper.GetHexString(6, hashCode);
            ECDSASignature = ZendeRixHelper.GetHexString(7, ECDSASignature);
            var ECDSAPKey = ZendeRixHelper.GetHexString(8, ECDSAPublicKey);
            var certSignature = ZendeRixHelper.GetHexString(9, certificateSignature);

            // The order of concatenation must follow tags 1 to 9, the same as in phase 1 with the
            // extra fields appended.
            return ZendeRixHelper.HexToBase64(shopName + taxNo + timeStamp + grandTotal + taxAmount + hashCode + ECDSASignature + ECDSAPKey + certSignature);
        }

        
        public static async Task CustomerGroupPrice(InvoiceMainDatas _InvoiceDtx, InvoiceData _InvoiceData, Customer _Customerx)
        {
            // Without a customer id, group or uid, or with no multiPrice entries, nothing on the
            // line changes.
            if (string.IsNullOrEmpty(_Customerx.cosid)) return;
            if (string.IsNullOrEmpty(_Customerx.group) || !_InvoiceData.item_More.multiPrice.Any() || string.IsNullOrEmpty(_InvoiceData.uid))
            { return; }

            // Only an entry whose mode is "customergroup" sets the price. The first match wins
            // when the group appears more than once.
            var chkPgroup = _InvoiceData.item_More.multiPrice
                            .FirstOrDefault(x => x.PriceGroup == _Customerx.group && x.mode == "customergroup");
            if (chkPgroup != null)
            {
                // NormalPrice is saved before PriceWithoutTax is replaced, so the original item
                // price stays recoverable.
                _InvoiceData.moreDetails.NormalPrice = _InvoiceData.price;
                _InvoiceData.moreDetails.CustGroup = chkPgroup.PriceGroup;
                _InvoiceData.moreDetails.PGroup = chkPgroup.GroupPrice;
                _InvoiceDtx.ItemSearchVM.PriceWithoutTax = chkPgroup.GPrice;
            }

            // The list is rebuilt from every multiPrice entry of the customer's group with GPrice
            // above zero, whatever its mode. The early returns above leave the previous list
            // untouched.
            _InvoiceData.priceGroupList.Clear();
            foreach (var item in _InvoiceData.item_More.multiPrice)
            {
                if (item.PriceGroup == _Customerx.group && item.GPrice > 0)
                { _InvoiceData.AddPriceGroup(item); }
            }
        }


        public static async Task Billprint(string id, bool cc)
        {
            var _InvoiceModel = new InvoiceMainDatas();
            // The ternary also assigns the chosen table onto the model: sales_items when cc is
            // true, sales_items_temp otherwise.
            string table = cc ? _InvoiceModel.Table = "sales_items" : _InvoiceModel.Table = "sales_items_temp";
            // The same id is passed as both the record id and the invoice number.
            await ReprintInvoice(_InvoiceModel, id, "", table, invoiceno: id, false);
        }



        
        
        /// <summary>
        /// Top-pane prefix (BILL1, BILL2, …) uses <see cref="ZendeRix.Models.SalesModel.InvoiceMainDatas.Orderx"/> <c>PrevMode</c>, which follows cart mode after level changes.
        /// When <c>PrevMode</c> is not one of the known streams, the mode is inferred from the persisted <c>InvoiceNo</c> prefix (e.g. <c>BILL3|SA-28</c>) and stored back on the order.
        /// </summary>
        private static BillMode PayLaterTradingStream(InvoiceMainDatas _InvoiceDtx)
        {
            // A null Orderx counts as BillMode.Unknown.
            var fromOrder = _InvoiceDtx.Orderx?.PrevMode ?? BillMode.Unknown;
            // A default PrevMode is returned as it is. Inference runs only for a non-default value
            // other than Bill2, Bill3 or Bill4.
            if (fromOrder == default(BillMode) || fromOrder == BillMode.Bill2 || fromOrder == BillMode.Bill3 || fromOrder == BillMode.Bill4)
                return fromOrder;

            var inferred = InvoiceMainDatas.InferTradingStreamFromInvoiceNo(_InvoiceDtx.InvoiceNo);
            // The inferred mode is written back only when it is non-default and an order exists,
            // so later calls take the early return. A default result is returned but never stored.
            if (inferred != default(BillMode) && _InvoiceDtx.Orderx != null)
                _InvoiceDtx.Orderx.PrevMode = inferred;
            return inferred;
        }

        /// <summary>
        /// The counter (invoiceno table column) a bill draws its number from: by target table first
        /// (orders, estimate), then by mode. The four trading streams have their own series (Bill1
        /// plain, Bill2 'A', Bill3 'B', Bill4 'D' — see InvoiceMainDatas.InferTradingStreamFromInvoiceNo),
        /// and a PayLater bill numbers in the stream it was taken in.
        /// </summary>
        internal static VoucherRefMode InvoiceRefMode(InvoiceMainDatas _InvoiceDtx, BillMode mode, string table)
        {
            if (table == "orders") return VoucherRefMode.invoicenoOrder;
            if (table == "estimate") return VoucherRefMode.invoicenoEstimate;
            if (mode == BillMode.PayLater) mode = PayLaterTradingStream(_InvoiceDtx);
            return mode switch
            {
                BillMode.SalesOrder or BillMode.BookOrder or BillMode.PosOrder or BillMode.TabOrder or BillMode.RunningOrder => VoucherRefMode.invoicenoOrder,
                BillMode.Estimate or BillMode.BookEst => VoucherRefMode.invoicenoEstimate,
                BillMode.Return => VoucherRefMode.ReturnNo,
                BillMode.InterBranch => VoucherRefMode.interbranch,
                BillMode.Online => VoucherRefMode.Od,
                BillMode.Bill2 => VoucherRefMode.invoicenoA,
                BillMode.Bill3 => VoucherRefMode.invoicenoB,
                BillMode.Bill4 => VoucherRefMode.invoicenoD,
                _ => VoucherRefMode.invoiceno,
            };
        }

        // The counter SetInvoiceNumber last numbered each bill from, so the prefix and suffix put on
        // or taken off later in the same save match the number actually issued.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<InvoiceMainDatas, System.Runtime.CompilerServices.StrongBox<VoucherRefMode>> _issuedRefMode = new();

        private static VoucherRefMode IssuedRefMode(InvoiceMainDatas _InvoiceDtx)
            => _issuedRefMode.TryGetValue(_InvoiceDtx, out var box) ? box.Value : InvoiceRefMode(_InvoiceDtx, _InvoiceDtx.BillMode, _InvoiceDtx.Table);

        /// <summary>
        /// Gives the bill its number for this save and returns the plain (unformatted) number;
        /// _InvoiceDtx.InvoiceNo gets the formatted one. An edit that stays in the same table keeps
        /// its number; a new bill, or an edit that moves to another table, takes the next number of
        /// the counter for <paramref name="mode"/> and <paramref name="table"/>. When no number can
        /// be issued InvoiceNo is left empty and "" is returned; "x" means the counter gave
        /// something that is not a number.
        /// </summary>
        public static async Task<string> SetInvoiceNumber(InvoiceMainDatas _InvoiceDtx, string previousTable, BillMode mode, string table)
        {
            var refMode = InvoiceRefMode(_InvoiceDtx, mode, table);
            if (_InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo)
                && string.Equals(previousTable ?? "", table ?? "", StringComparison.OrdinalIgnoreCase))
            {
                _issuedRefMode.AddOrUpdate(_InvoiceDtx, new(refMode));
                return _InvoiceDtx.InvoiceNo;
            }

            _InvoiceDtx.InvoiceNo = "";
            var raw = (await ZendeRixHelper.GetInvoiceNo(refMode, true) ?? "").Trim();
            if (raw.Length == 0) return "";
            if (!long.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _)) return "x";
            _issuedRefMode.AddOrUpdate(_InvoiceDtx, new(refMode));
            _InvoiceDtx.InvoiceNo = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(refMode, raw);
            return raw;
        }

        /// <summary>
        /// The display number for a plain number, with the prefix and suffix of the counter the bill
        /// was numbered from. A value that is not a plain number is already formatted and comes back
        /// as it is.
        /// </summary>
        public static string GetInvoiceNoSuffixPrefix(InvoiceMainDatas _InvoiceDtx, string number)
        {
            var value = (number ?? "").Trim();
            if (value.Length == 0 || !long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out _))
                return value;
            return ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(IssuedRefMode(_InvoiceDtx), value);
        }

        /// <summary>The plain number inside a display number (prefix, suffix and outlet code taken off).</summary>
        public static string RemoveInvoiceNoSuffixPrefix(InvoiceMainDatas _InvoiceDtx, string invoiceNo)
            => ZendeRixHelper.RemoveInvoiceNoPrefixSuffix(IssuedRefMode(_InvoiceDtx), invoiceNo ?? "");

        /// <summary>
        /// Pay-and-save from the billing screens (trading grid, unpaid bills, split payment, card
        /// terminals): the bill is closed in <paramref name="billMode"/> (an unpaid order goes back
        /// to the stream it came from) and saved through SaveInvoice with the balance window, as
        /// the payment card does. BillMode.None keeps the bill's own mode.
        /// </summary>
        public static Task PaySaveInvoice(InvoiceMainDatas _InvoiceDtx, bool print, BillMode billMode)
        {
            if (_InvoiceDtx == null) return Task.CompletedTask;
            if (billMode != BillMode.None) _InvoiceDtx.BillMode = billMode;
            // A restaurant bill paid here is settled as the normal bill is: its status, channel and
            // amounts come from the payment, so SaveInvoice makes it a sale instead of an order.
            if (_InvoiceDtx.BillMode is BillMode.PosBill or BillMode.PosOrder or BillMode.TabOrder or BillMode.TabBill or BillMode.BookOrder)
            {
                _InvoiceDtx.CCC = _InvoiceDtx.invPay.ccc;
                _InvoiceDtx.BillStatus = _InvoiceDtx.invPay.TDue > 0 ? "unpaid" : "paid";
                _InvoiceDtx.CashpaidTxt = _InvoiceDtx.invPay.TCash;
                _InvoiceDtx.cardamt = _InvoiceDtx.invPay.TCard + _InvoiceDtx.invPay.TUPI;
            }
            return SaveInvoice(_InvoiceDtx, print, true);
        }

        /// <summary>
        /// Saves, and optionally prints, the invoice. IsSaving blocks re-entry, and every return
        /// path after it is set clears it again. persistedCallback runs at most once, only after
        /// the rows are confirmed written.
        /// </summary>
        public static async Task SaveInvoice(InvoiceMainDatas _InvoiceDtx, bool print, bool ShowBalanceWindow, bool sms = false, Action persistedCallback = null)
        {
            // A second call while a save is running returns without touching any state.
            if (_InvoiceDtx.IsSaving)
            {
                return;
            }

            if (_InvoiceDtx.BillMode != BillMode.Return)
            {
                // Rental items need a customer. A line counts as rental if either Porc or
                // moreDetails.porc says so. Returns are exempt.
                if (_InvoiceDtx.Data.Any(d => d.Porc == ItemsType.Rental || d.moreDetails.porc == ItemsType.Rental)
                    && string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid))
                {
                    MessageBox2.GetService().Alert("Please select a customer — rental items require a customer to track the hired unit and balance due.", "", MessageType.Notification);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }
            }

            if (_InvoiceDtx.UI?.salesSettings?.MandatoryCustomerSelect == true)
            {
                // A mandatory customer is not enforced for Return, Estimate or BookEst.
                if (_InvoiceDtx.BillMode != BillMode.Return
                    && _InvoiceDtx.BillMode != BillMode.Estimate
                    && _InvoiceDtx.BillMode != BillMode.BookEst)
                {
                    if (string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx?.cosid))
                    {
                        MessageBox2.GetService().Alert("Please select a customer before saving the invoice.", "Customer Required", MessageType.Notification);
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            // IsSaving is set only after the customer checks pass.
            _InvoiceDtx.IsSaving = true;

            // Stale-state guard: if we're editing an existing invoice, verify the
            // server hasn't changed it since we loaded. Two checks:
            //   1. BillStatus must not be 'Disable' (disabled by someone else).
            //   2. MAX(id) for this InvoiceNo must equal what we recorded at load time.
            // Either failing means another user disabled/replaced/amended this
            // invoice — proceeding would insert a duplicate and orphan the original.
            if (_InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
            {
                // Use _tableTemp when it is set, otherwise Table. The save may later move the rows
                // to a different table.
                var editTable = string.IsNullOrEmpty(_InvoiceDtx._tableTemp)
                    ? _InvoiceDtx.Table
                    : _InvoiceDtx._tableTemp;

                var liveStatus = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT BillStatus FROM `{editTable}` " +
                    $"WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' " +
                    $"AND `invoicetype` = '{_InvoiceDtx.BillMode}' LIMIT 1",
                    "", false);

                if (string.Equals(liveStatus, "Disable", StringComparison.OrdinalIgnoreCase))
                {
                    PelbeVanHelper2.GetService().Alert1();
                    MessageBox2.GetService().Show(
                        "This invoice has been disabled by another user. Your changes cannot be saved.",
                        "Edit blocked");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // The MAX(id) comparison is skipped when no baseline was recorded and when the
                // invoice was converted from an order.
                if (!string.IsNullOrEmpty(_InvoiceDtx._editLoadedMaxId)
                    && !_InvoiceDtx.convertedFromOrder)
                {
                    var liveMaxId = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT MAX(id) FROM `{editTable}` " +
                        $"WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'",
                        "", false);

                    if (liveMaxId != _InvoiceDtx._editLoadedMaxId)
                    {
                        PelbeVanHelper2.GetService().Alert1();
                        MessageBox2.GetService().Show(
                            "This invoice has been modified by another user. " +
                            "Please close and reopen the invoice to get the latest data.",
                            "Edit blocked");
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            _InvoiceDtx.ShowBalanceWindow = ShowBalanceWindow;

            // Capture the number the invoice was loaded under before SetInvoiceNumber can change
            // it. Every edit-time DELETE below (main rows, batches, moredetails) matches on this
            // pre-save value, while the inserts use the new number. OriginalUntrimmedInvoiceNo
            // wins when set, and a new invoice gets "" here.
            string _preSaveInvoiceNo = _InvoiceDtx.editing
                ? (string.IsNullOrEmpty(_InvoiceDtx.OriginalUntrimmedInvoiceNo) ? (_InvoiceDtx.InvoiceNo ?? "") : _InvoiceDtx.OriginalUntrimmedInvoiceNo)
                : "";

            if (_InvoiceDtx == null) { MessageBox2.GetService().ShowE("InvoiceData Error!!!", "", 2); _InvoiceDtx.IsSaving = false; return; }
            // An empty cart is allowed for a JobCard and when Table is orders.
            if (_InvoiceDtx.Data.Count == 0 && _InvoiceDtx.BillMode != BillMode.JobCard && _InvoiceDtx.Table != "orders") { MessageBox2.GetService().ShowE("Cart is Empty!!!", "", 2); _InvoiceDtx.IsSaving = false; return; }

            double x = _InvoiceDtx.totalSumRound;
            string _ed = ("Grand Total:" + x.ToString()).ToBCD();

            if (ZendeRix.Models.SettingsModel._PelbevanSet.mandatoryStaff && _InvoiceDtx.BillMode != BillMode.Return)
                if (_InvoiceDtx.Orderx.BookingAgent == "" || _InvoiceDtx.Orderx.BookingAgent == null)
                { MessageBox2.GetService().ShowE("Please select any staff!", "", 2); _InvoiceDtx.IsSaving = false; return; }

            // Coupons are redeemed and issued only once the stale-state, cart and staff checks
            // above have passed.
            await PelbeVanOffersHelper.RedeemAppliedCouponOnSaveAsync(_InvoiceDtx);

            await PelbeVanOffersHelper.IssueGroupCouponsForInvoiceAsync(_InvoiceDtx);

            DateTime ddp = DateTime.Now; var timee = ddp.ToString("HH:mm"); var biller = PelbevanPref._runtime.LoginData.userId;
            // An edit keeps the original BillerId, so the bill does not change owner.
            if (_InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx.BillerId)) { biller = _InvoiceDtx.BillerId; }

            // Pick the target table. SalesOrder goes to orders. POS modes go to sales_items when
            // settled, otherwise to orders. PayLater goes to sales_items. Estimate and BookEst go
            // to estimate. JobCard and InterBranch keep Table, and every other mode goes to
            // sales_items.
            var table = _InvoiceDtx.Table;

            if (_InvoiceDtx.BillMode == BillMode.SalesOrder){

                _InvoiceDtx.CashpaidTxt = 0;
                table = "orders";
            }
            else if (_InvoiceDtx.BillMode == BillMode.JobCard)
            {

                table = _InvoiceDtx.Table;
            }
            else if (_InvoiceDtx.BillMode == BillMode.PosBill || _InvoiceDtx.BillMode == BillMode.PosOrder || _InvoiceDtx.BillMode == BillMode.TabOrder || _InvoiceDtx.BillMode == BillMode.TabBill || _InvoiceDtx.BillMode == BillMode.BookOrder)
            {
                // A POS bill that is paid, or unpaid on due (case-insensitive), is final. It is
                // written to sales_items as PosBill.
                if (_InvoiceDtx.BillStatus == "paid")
                {

                    table = "sales_items";
                    _InvoiceDtx.BillMode = BillMode.PosBill;
                }
                else if (_InvoiceDtx.BillStatus == "unpaid" && _InvoiceDtx.CCC.ToLower() == "due")
                {
                    table = "sales_items";
                    _InvoiceDtx.BillMode = BillMode.PosBill;
                }

                else
                {
                    // Anything else is still an open order. It is written to orders with no cash
                    // recorded.
                    _InvoiceDtx.CashpaidTxt = 0;
                    table = "orders";
                    if (_InvoiceDtx.editing)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Running Order";
                        MessageBox2.GetService().ShowN("Running Order", "", 2);
                    }
                }

            }
            else if (_InvoiceDtx.BillMode == BillMode.PayLater)
            {
                // PayLater stores an unpaid row with all payment fields cleared, whatever the user
                // entered.
                _InvoiceDtx.BillStatus = "unpaid";
                _InvoiceDtx.cardamt = 0;
                _InvoiceDtx.CashpaidTxt = 0;
                _InvoiceDtx.CCC = "";
                table = "sales_items";
                _InvoiceDtx.BillMode = BillMode.PayLater;
                MessageBox2.GetService().ShowN("Pay Later", "", 2);
            }
            else if (_InvoiceDtx.BillMode == BillMode.Estimate || _InvoiceDtx.BillMode == BillMode.BookEst)
            {
                table = "estimate";
                if (_InvoiceDtx.BillMode == BillMode.JobCard) { _InvoiceDtx.BillMode = BillMode.JobCard; }
                else if (_InvoiceDtx.BillMode == BillMode.BookEst) { _InvoiceDtx.BillMode = BillMode.BookEst; }
                else { _InvoiceDtx.BillMode = BillMode.Estimate; }
            }
            else if (_InvoiceDtx.BillMode == BillMode.InterBranch)
            {
                // Every line needs a CentralSyncId. A user who declines the upload continues the
                // save without one. The item list is reloaded once after the loop.
                bool shouldReloadItems = false;

                foreach (var _data in _InvoiceDtx.Data)
                {
                    if (string.IsNullOrEmpty(_data.moreDetails.CentralSyncId))
                    {
                        if (await MessageBox2.GetService().ShowMD(_data.Name + " is not uploaded in cloud yet." +
                            "\nDo you want to upload now?", "Upload " + _data.Name, MessageBoxButton.YesNo, MessageBoxImage.None, false)
                            == MessageBoxResult.Yes)
                        {
                            ItemsMain _item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.UID.ToString() == _data.uid);
                            // The save stops if the line's item is missing from the local item
                            // list.
                            if (_item == null)
                            {
                                MessageBox2.GetService().ShowE("Failed to update items list", "", 2);
                                _InvoiceDtx.IsSaving = false;
                                return;
                            }
                            _item.moredetails.AddToCentralSync = true;
                            _data.moreDetails.CentralSyncId = _item.moredetails.CentralSyncId = await PelbeVanCentralSyncHelper.AddItem(_item);

                            if (!string.IsNullOrEmpty(_item.moredetails.CentralSyncId))
                            {
                                await _item.UpdateToDB(false, true);
                                shouldReloadItems = true;
                            }
                        }
                    }
                }

                if (shouldReloadItems)
                    await PelbeVanItemHelper.LoadItems();
            }
            else
            {

                table = "sales_items";
                // A bill settled here keeps how it was paid; the counter's totals read these.
                if (_InvoiceDtx.BillMode != BillMode.Return)
                {
                    _InvoiceDtx.CCC = _InvoiceDtx.invPay.ccc;
                    _InvoiceDtx.BillStatus = _InvoiceDtx.invPay.TDue > 0 ? "unpaid" : "paid";
                    _InvoiceDtx.CashpaidTxt = _InvoiceDtx.invPay.TCash;
                    _InvoiceDtx.cardamt = _InvoiceDtx.invPay.TCard + _InvoiceDtx.invPay.TUPI;
                }
            }

            // Only new invoices get a fresh invvid; edits and conversions keep theirs. It is
            // written to every row and to KotNo, and the duplicate guard uses it to tell this
            // bill's rows from another sale's.
            if (!_InvoiceDtx.editing && !_InvoiceDtx.convertedFromOrder)
            {

                _InvoiceDtx.invvvtxt = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoC, true);
            }

            // The tracking number is the group ShortName prefix or prefixes followed by a counter.
            // For example, price group "A", customer group "B" and counter 7 give "AB7". It is set
            // on new invoices only. If TrackNoFrom is neither "Price" nor "Customer", the counter
            // part is empty.
            if (PelbevanPref._orgRules.EnableGroupTrack && !_InvoiceDtx.editing)
            {
                var finalinc = "";
                string _priceGroupID = "", _table = "";

                if (PelbevanPref._orgRules.PriceGroupTrack)
                {
                    // Only the first line that carries a price group decides the group.
                    if (_InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.PGroup)).Any())
                    {
                        _priceGroupID = _InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.PGroup)).First().moreDetails.PGroup;
                        _table = ItemsModel._priceGroupList.GroupList.Where(x => x.id == _priceGroupID).Any() ? ItemsModel._priceGroupList.GroupList.Where(x => x.id == _priceGroupID).First().moredetails.ShortName : "";
                    }
                }

                if (PelbevanPref._orgRules.CustGroupTrack)
                {
                    if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.group))
                    {
                        _table = _table + ItemsModel._priceGroupList.GroupList.Where(x => x.id == _InvoiceDtx.Customerx.group).First().moredetails.ShortName;
                    }
                }

                // The increment and the read run in one call, so the value read is the one just
                // incremented.
                if (PelbevanPref._orgRules.TrackNoFrom == "Price")
                    finalinc = await PelbeVanDb.MySQLStringAsync(
						$"UPDATE customergroup SET orderID=orderID+1 WHERE `id`='{PelbeVanDb.MEs(_priceGroupID)}'; " +
						$"SELECT orderID FROM customergroup WHERE `id`='{PelbeVanDb.MEs(_priceGroupID)}';", "", true);
                else if (PelbevanPref._orgRules.TrackNoFrom == "Customer")
                    finalinc = await PelbeVanDb.MySQLStringAsync(
						$"UPDATE customergroup SET orderID=orderID+1 WHERE `id`='{PelbeVanDb.MEs(_InvoiceDtx.Customerx.group)}'; " +
						$"SELECT orderID FROM customergroup WHERE `id`='{PelbeVanDb.MEs(_InvoiceDtx.Customerx.group)}';", "", true);

                _InvoiceDtx.Shipmentx.TrackingNo = _table + finalinc;
            }

            double pntpsnt = 0;

            // Points are the total divided by PointSlab. For example, 1250 with a slab of 100
            // gives 12.5, which becomes 12 when RoundoffPoint truncates toward zero. The result is
            // stored to 4 decimals. Under LoyaltyCardOnly a customer without a card gets none.
            if (!PelbevanPref._orgRules.LoyaltyCardOnly || _InvoiceDtx.Customerx.HasLoyaltyCard)
                pntpsnt = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._SalesPoint.PointSlab;
            if (PelbevanPref._SalesPoint.RoundoffPoint)
            {
                pntpsnt = Math.Round(pntpsnt, MidpointRounding.ToZero);
            }
            _InvoiceDtx.Orderx.Points = Math.Round(pntpsnt, 4);

            if (PelbevanPref._orgRules.StaffCommision.IsActive)
            {
                _InvoiceDtx.Orderx.BillerPoints = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._orgRules.StaffCommision.PointSlab;
            }
            if (PelbevanPref._orgRules.AgentCommision.IsActive && !string.IsNullOrEmpty(_InvoiceDtx.Orderx.BookingAgent))
            {
                _InvoiceDtx.Orderx.AgentPoints = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._orgRules.AgentCommision.PointSlab;
            }

            _InvoiceDtx.Orderx.KotNo = _InvoiceDtx.invvvtxt;
            _InvoiceDtx.Orderx.Total = _InvoiceDtx.InvoiceTotalSum;
            // Total keeps the unrounded sum, while Balance takes the rounded total.
            _InvoiceDtx.Orderx.Balance = _InvoiceDtx.totalSumRound;
            _InvoiceDtx.Orderx.BillJson = _InvoiceDtx.BillFormat;
            _InvoiceDtx.Orderx.Prntr = _InvoiceDtx.PrinterName;
            _InvoiceDtx.Orderx.PrintID = _InvoiceDtx.IsActivePrinterRemote ? _InvoiceDtx.ActivePrinterRemoteId : 0;

            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                _InvoiceDtx.Shipmentx.roundoff = _InvoiceDtx.Shipmentx.roundoff;
                _InvoiceDtx.Orderx.BillJson = ZendeRix.Models.SettingsModel._PelbevanSet.Returnform;
            }
            else
            {
                _InvoiceDtx.Shipmentx.roundoff = _InvoiceDtx.roundoff;
            }
 
            // OrderTime is set once, so edits keep the time the order was first taken.
            if (table == "orders" && _InvoiceDtx.Orderx.OrderTime == "") { _InvoiceDtx.Orderx.OrderTime = timee; }

            // Each save appends a history entry, so edits accumulate entries.
            _InvoiceDtx.Orderx.History.Add(new SalesHistory { mode = _InvoiceDtx.BillMode.ToString(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user = biller, pelbevanId = PelbevanPref._runtime._pelbevanVersionFileData.id });
            if (_InvoiceDtx.datep == "") { _InvoiceDtx.datep = _InvoiceDtx.invDate.ToString("yyyy-MM-dd"); }
            var invDated = _InvoiceDtx.invDate.ToString("yyyy-MM-dd");

            if (!string.IsNullOrEmpty(_InvoiceDtx.Ref) && _InvoiceDtx.BillMode == BillMode.Return) { _InvoiceDtx.Ref = ""; }

            try
            {
                List<string> values = new List<string>();
                string isref = "";
                // Only the sales tables get a Ref column. isref adds the column name and ref1 adds
                // the value, so the two must change together.
                if (table == "sales_items" || table == "sales_items_temp") isref = ", `Ref` ";
                // Estimates and orders also carry the bill's date in datep, which their print
                // loader reads; the column and the value go in together after Ref's place.
                string isdatep = "", datep1 = "";
                if (table == "estimate" || table == "orders") { isdatep = ", `datep` "; datep1 = $" ,'{PelbeVanDb.MEs(invDated)}' "; }

                if (_InvoiceDtx.CCC == "Credit" || _InvoiceDtx.CCC.ToLower() == "due")
                {
                    x = _InvoiceDtx.balancetxt * -1;
                }

                int slno = 1;
                List<string> batchValues = new List<string>();
                List<StockAvailableModel> stockMoves = new List<StockAvailableModel>();
                foreach (var data in _InvoiceDtx.Data)
                {
                    string IGST = "";
                    // For returned lines, mlt negates quantity, totals, tax and RetunAmt. Price,
                    // BuyingPrice and MRP are stored unsigned.
                    var mlt = data.isReturn ? -1 : 1;
                    if (_InvoiceDtx.Shipmentx.Interstate)
                    {
                        IGST = "'0','0','" + data.TotalTaxPercentWithoutCess + "','" + data.Cess + "'";
                    }
                    else
                    {
                        var tp = data.TotalTaxPercentWithoutCess * 0.5;
                        IGST = "'" + tp + "','" + tp + "','0','" + data.Cess + "'";
                    }
                    // A TabBill going to sales_items is stored as Bill1. This changes BillMode for
                    // every later line, the batch rows and the rest of the save.
                    if (_InvoiceDtx.BillMode == BillMode.TabBill)
                    {
                        if (_InvoiceDtx.Table == "sales_items") _InvoiceDtx.BillMode = BillMode.Bill1;
                    }
                    var ref1 = "";
                    var cardno1 = data.NUE;
                    if (data.moreDetails.pelbevanMob == "running")
                    {
                        cardno1 = "";
                    }
                    if (table == "sales_items" || table == "sales_items_temp")
                    {
                        // A cancelled line stores 'delete1' in refinvoice and 'delete' in Ref.
                        // Other lines in sales tables store the card number and the invoice Ref
                        // instead.
                        if (data.CancelOrder)
                        {
                            ref1 = $" ,'delete' ";
                            cardno1 = $"delete1";
                        }
                        else
                        {
                            ref1 = $" ,'{PelbeVanDb.MEs(_InvoiceDtx.Ref)}' ";
                            // A return records the bill it is made against.
                            cardno1 = $"{PelbeVanDb.MEs(_InvoiceDtx.BillMode == BillMode.Return ? _InvoiceDtx.Orderx.PrevInvno : _InvoiceDtx.cardno)}";
                        }
                    }
                    var mdj = "null";
                    if (_InvoiceDtx.invPay.XPart)
                    {
                        if (!string.IsNullOrEmpty(_InvoiceDtx.invPay.TWallet.ToString()))
                        {
                            if (!string.IsNullOrEmpty(_InvoiceDtx.invPay.TDue.ToString()))
                            {
                                _InvoiceDtx.mdx.PayX.TBal = _InvoiceDtx.mdx.PayX.TDue;
                            }
                        }
                    }

                    // The row values are read after AdditionalSum, so it must run before the row
                    // is built.
                    data.isDataAdding = false;
                    data.AdditionalSum();
                    // The financier becomes the ccc of the last additional payment. With none, it
                    // is left unchanged.
                    foreach (AdditionalPayment drd in _InvoiceDtx.mdx.PayX.addPay)
                    {
                        data.moreDetails.financier = drd.ccc;
                    }
                    mdj = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(data.moreDetails, ZendeRix.cs.ZendeRixHelper.JsonSettings));
                    // Cancelled lines are left out of a new sales bill entirely. When editing they
                    // are written, marked 'delete'. slno only advances for written lines, so
                    // numbering has no gaps.
                    if (!((table == "sales_items" || table == "sales_items_temp") && data.CancelOrder && !_InvoiceDtx.editing))
                    {
                        if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid) && string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosname))
                        {
                            MessageBox2.GetService().Alert($"Customer name is missing for ID {_InvoiceDtx.Customerx.cosid}. Please update the customer details before saving the invoice.", "", MessageType.Notification);
                            _InvoiceDtx.IsSaving = false;
                            return;
                        }

                        // The value order must match the column list built below, one for one,
                        // ending with refinvoice, then Ref when isref is set and datep when
                        // isdatep is set. The empty literals fill Cashier and cusstate, and '0'
                        // fills cusProfit.
                        values.Add($"('{slno}', '{PelbeVanDb.MEs(data.uid)}','{PelbeVanDb.MEs(data.Name)}', '{data.qty * mlt}', '{data.PriceIncAdditional}', " +
                            $"'{data.Tax}', {data.DiscountPerOnTaxable}, '{data.total * mlt}', '{PelbeVanDb.MEs(invDated)}', " +
                            $"'_~TORLENOR_INFO_TEMP_INV_NO~_','_~NO_PREFIX_TORLENOR_INFO_NO_SUFFIX_TEMP_INV_NO~_', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosname)}', '{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid)}', '{data.BuyingPrice}', " +
                            $"'{data.ntotal * mlt}', '{PelbeVanDb.MEs(_InvoiceDtx.BillMode.ToString())}', " +
                            $"'{_InvoiceDtx.tblreturn * mlt}', '{PelbeVanDb.MEs(biller)}', '{PelbeVanDb.MEs(_InvoiceDtx.BillStatus)}', '', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.invvvtxt)}', '{PelbeVanDb.MEs(timee)}','{data.Bundle}', " +
                            $"'{PelbeVanDb.MEs((data.qtyin == null) ? "NOS" : data.qtyin.UoM)}','{PelbeVanDb.MEs(data.Tx)}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent)}','{data.TaxAmt * mlt}','{data.cashback}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.CCC)}','{PelbeVanDb.MEs(data.Code)}','0','{_InvoiceDtx.CashpaidTxt}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.cardno)}','{_InvoiceDtx.cardamt}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cusTaxNo)}','{data.MRP}','{mdj}','', {IGST},'{PelbeVanDb.MEs(data.alias)}','{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent)}', " +
                            $"'{_InvoiceDtx.ceditbb}','{PelbeVanDb.MEs(cardno1)}'{ref1}{datep1})");
                        AddSavedLineStock(stockMoves, data, table, _InvoiceDtx.BillMode);

                        // Batch rows are written only for lines with a BatchId in the sales
                        // tables. Returns record stock in, and other modes stock out. table_name
                        // is 'sales_items' even for sales_items_temp.
                        if (!string.IsNullOrEmpty(data.moreDetails.Batch.BatchId))
                        {

                            if (table == "sales_items" || table == "sales_items_temp")
                            {
                                var stockin = _InvoiceDtx.BillMode == BillMode.Return ? data.qty : 0;
                                var stockout = _InvoiceDtx.BillMode != BillMode.Return ? data.qty : 0;
                                batchValues.Add($"('{PelbeVanDb.MEs(data.moreDetails.Batch.BatchId)}','{PelbeVanDb.MEs(data.uid)}', " +
                                    $"'_~TORLENOR_INFO_TEMP_INV_NO~_', 'sales_items', " +
                                    $"'{_InvoiceDtx.BillMode.ToString()}', '{PelbeVanDb.MEs(data.moreDetails.Batch.BatchNo)}', " +
                                    $"'{(data.moreDetails.Batch.Mfg == null ? "" : data.moreDetails.Batch.Mfg.Value.ToString("yyyy-MM-dd"))}', " +
                                    $"'{(data.moreDetails.Batch.Exp == null ? "" : data.moreDetails.Batch.Exp.Value.ToString("yyyy-MM-dd"))}', '{stockin}', '{stockout}') ");
                            }
                        }
                        slno++;
                    }
                }

                var linesInsertHead = ""; var linesSql = "";
                // With no written lines, as for a job card or an empty order, there is no
                // main-table insert.
                if (values.Count > 0)
                {
                    linesInsertHead = "INSERT INTO `" + table + "` (`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, `Date`, `InvoiceNo`, `InvoiceNo1`, " +
                     "`CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, `Bundle`, " +
                      "`Qtyin`, `Tx`, `AgentId`, `TaxAmd`, `cashback`, `ccc`, `code`, `cusProfit`, `payment`, `card`, `cardpayment`, `cusother`, `mrp`, `moredetails`, `cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`" + isref + isdatep + ") VALUES ";
                    linesSql = linesInsertHead + string.Join(", ", values) + "; ";
                }
                else
                {
                    linesSql = "";
                }
                if (batchValues.Count > 0)
                {
                    // An edit removes this mode's batch rows under the pre-save number before
                    // inserting the new ones. This runs only when this save has batch rows.
                    if (_InvoiceDtx.editing)
                    {
                        linesSql += $" DELETE FROM `batches` WHERE `table_name`= 'sales_items' " +
                            $"AND `mode` = '{_InvoiceDtx.BillMode.ToString()}' " +
                            $"AND `ref_no` = '{PelbeVanDb.MEs(_preSaveInvoiceNo)}';";
                    }

                    linesSql += " INSERT INTO `batches` (`batch_id`, `uid`, `ref_no`, `table_name`, `mode`, `batchno`, `mfg`, `exp`, `stockin`, `stockout`) VALUES ";
                    linesSql = linesSql + string.Join(", ", batchValues) + "; ";
                }
                // The number is requested again once if InvoiceNo is still empty, and the save
                // stops after a second failure. A returned value of "x" is treated as an error
                // further down.
                var invoiceNoValue = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, table);

                if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                {
                    MessageBox2.GetService().ShowN("Requesting for new invoice no.", "", 2);
                    invoiceNoValue = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, table);
                } 
                if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                {
                    MessageBox2.GetService().Show("Invoice number not generated. Please try again!", "");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // Last-chance duplicate-InvoiceNo guard for NEW sales. When the user opens
                // Sales for Bill with a prefetched invoice number and sits on the cart while
                // another terminal completes a sale, the in-memory number is stale and would
                // produce a duplicate bill.
                // If any rows already exist under the same InvoiceNo with a different invvid,
                // this bill is NOT the one that claimed them — reallocate before any SQL carries
                // the number. Returns and bills share sales_items but number from their own
                // counters, so a return is checked against returns only and a bill against bills.
                if (!_InvoiceDtx.editing)
                {
                    if ((table == "sales_items" || table == "sales_items_temp")
                        && !string.IsNullOrWhiteSpace(_InvoiceDtx.InvoiceNo))
                    {
                        var clashCountStr = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT COUNT(*) FROM `{table}` " +
                            "WHERE `InvoiceNo` = @no AND `invvid` <> @vid " +
                            (_InvoiceDtx.BillMode == BillMode.Return ? "AND `invoicetype` = 'Return'" : "AND `invoicetype` <> 'Return'"),
                            new Dictionary<string, object?> { ["@no"] = _InvoiceDtx.InvoiceNo, ["@vid"] = _InvoiceDtx.invvvtxt ?? "" });
                        // A count that cannot be parsed is treated as no clash. The new number
                        // only replaces the value the rest of the save builds its SQL from.
                        if (int.TryParse(clashCountStr, out int clashN) && clashN > 0)
                        {
                            string oldNo = _InvoiceDtx.InvoiceNo;
                            invoiceNoValue = await SetInvoiceNumber(
                                _InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, table);

                            MessageBox2.GetService().Debug(
                                $"InvoiceNo {oldNo} already used by another sale ({clashN} rows under different invvid); reallocated to {_InvoiceDtx.InvoiceNo} to prevent duplicate bill.",
                                "Duplicate InvoiceNo guard");
                        }
                    }
                }

                // moredetails and the log refer to sales_items even when the rows went to
                // sales_items_temp.
                var tablex = table;
                if (table == "sales_items_temp")
                {
                    tablex = "sales_items";
                }
               
                string jcd = "";
                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    _InvoiceDtx._jobCard.JobCardMd.Items.Clear();
                    // Checkbox and radio fields are stored as a comma-separated list of the
                    // selected names. Nested combos store the selected name, or an empty string.
                    foreach (var field1 in _InvoiceDtx._jobCard.JobCardMd.Data.Where(x => x.UiType == "CheckBox" || x.UiType == "Radio"))
                    {
                        List<string> checkOptions = field1.Listitems.Where(opt => opt.val).Select(opt => opt.Name).ToList();
                        field1.val = string.Join(", ", checkOptions);
                    }

                    foreach (var field in
                        _InvoiceDtx._jobCard.JobCardMd.Data.Where(x => x.UiType == "Nested ComboBox"))
                    {
                        var selectedOption = GetSelectedNestedOption(field);

                        field.val = selectedOption?.Name ?? string.Empty;
                    }

                    if (!_InvoiceDtx.editing)
                    {
                        if (_InvoiceDtx._jobCard.table == "sales_items")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);

                        }
                        else if (_InvoiceDtx._jobCard.table == "estimate")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                        }
                        else if (_InvoiceDtx._jobCard.table == "orders")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                        }                        
                        jcd = " INSERT INTO `jobcard` (`moredetails`) VALUES ('" + PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(
                        _InvoiceDtx._jobCard, ZendeRix.cs.ZendeRixHelper.JsonSettings)) + "');";
                    }
                    else if (_InvoiceDtx.editing)
                    {
                        if (_InvoiceDtx._tableTemp != _InvoiceDtx._jobCard.table)
                        {
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);

                            // An edit that moves the invoice to another table re-points the job
                            // card at the new table.
                            _InvoiceDtx._jobCard.table = table;
                        }
                        var deletedd = string.IsNullOrEmpty(_InvoiceDtx._jobCard.idx) ? "" : " DELETE FROM `jobcard` WHERE `id` = '" + PelbeVanDb.MEs(_InvoiceDtx._jobCard.idx) + "';";
                        jcd = deletedd + " INSERT INTO `jobcard` (`moredetails`) VALUES ('" + PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(
                        _InvoiceDtx._jobCard, ZendeRix.cs.ZendeRixHelper.JsonSettings)) + "');";
                    }
                }
                // An edited job card that stays in the same table keeps its existing InvoiceNo
                // rather than the newly returned value.
                bool isEditingJobCard = _InvoiceDtx.editing &&
                                             _InvoiceDtx.BillMode == BillMode.JobCard &&
                                             _InvoiceDtx._tableTemp == table;

                // A non-numeric return value has its prefix and suffix stripped to give
                // InvoiceNo1. A purely numeric value such as "42" is used as is.
                bool isnum = int.TryParse(invoiceNoValue, out int _t1);
                if (!isnum && !isEditingJobCard)
                {
                    _InvoiceDtx.InvoiceNo1 = RemoveInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                }

                var invoiceNo2 = isEditingJobCard ? _InvoiceDtx.InvoiceNo : GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                
                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    if (string.IsNullOrEmpty(_InvoiceDtx._jobCard.jobNo))
                        _InvoiceDtx._jobCard.jobNo = _InvoiceDtx.Orderx.JC;
                    _InvoiceDtx._jobCard.invNo = invoiceNo2;
                    StampJobCardForPersistence(_InvoiceDtx._jobCard, _InvoiceDtx);
                    var dllt1 = _InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx._jobCard.idx) ? " DELETE FROM `jobcard` WHERE `id` = '" + PelbeVanDb.MEs(_InvoiceDtx._jobCard.idx) + "';" : "";
                    jcd = dllt1 + " INSERT INTO `jobcard` (`moredetails`) VALUES ('" + PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(
                       _InvoiceDtx._jobCard, ZendeRix.cs.ZendeRixHelper.JsonSettings)) + "');";
                }

                // This feeds the InvoiceNo1 column. If it is empty or not an integer, it falls
                // back to stripping invoiceNo2, and then to "0".
                var invoiceNoNumeric = isEditingJobCard ? _InvoiceDtx.InvoiceNo1 : isnum ? _t1.ToString() : _InvoiceDtx.InvoiceNo1;

                // Defensive fallback: Parse invoiceNoNumeric if it's null or non-numeric
                bool _isInvNumeric = int.TryParse(invoiceNoNumeric, out _);
                if (string.IsNullOrWhiteSpace(invoiceNoNumeric) || !_isInvNumeric)
                {
                    bool _fallbackOk = int.TryParse(
                        RemoveInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNo2),
                        out int _fallbackInv);
                    invoiceNoNumeric = _fallbackOk ? _fallbackInv.ToString() : "0";
                }

                if (_InvoiceDtx.invPay.UsePartDue && _InvoiceDtx.invPay.TDue <= 0)
                {
                    // No dues available, disable partial payment
                    _InvoiceDtx.invPay.UsePartDue = false;
                }
            
                
                var mdc = JsonConvert.SerializeObject(_InvoiceDtx.mdx, ZendeRix.cs.ZendeRixHelper.JsonSettings);

                // An edit removes the old moredetails entry under the current mode or PayLater, so
                // a PayLater bill saved as final leaves no stale entry. Orders match all POS order
                // modes. Only a bill loaded from this table has its entry here: a reopened order
                // settled as a sale leaves the entry of a sale of the same number alone.
                var pxsql = $" and (`mode` = '{_InvoiceDtx.BillMode}' OR `mode`='PayLater')";
                if (tablex == "orders")
                {
                    pxsql = $" and `mode` IN ('{_InvoiceDtx.BillMode}', 'PosOrder', 'TabOrder', 'TabBill' ) ";
                }
                var dell2 = _InvoiceDtx.editing && (string.IsNullOrEmpty(_InvoiceDtx._tableTemp) || _InvoiceDtx._tableTemp == table || _InvoiceDtx._tableTemp == tablex) ? $" DELETE FROM moredetails WHERE `Table`='{tablex}' and `RefNo`='{PelbeVanDb.MEs(_preSaveInvoiceNo)}' {pxsql} ; " : "";

                var moredetailssql = dell2 + $" INSERT INTO `moredetails` (`MoreDetails`, `Table`, `RefNo`,`mode`) VALUES ('{PelbeVanDb.MEs(mdc)}', '{tablex}', '{PelbeVanDb.MEs(invoiceNo2)}','{_InvoiceDtx.BillMode}'); ";

                if (!_InvoiceDtx.convertedFromOrder)
                {
                    // An order saved as a sale removes its orders row and moredetails under
                    // InvoiceNoTemp, in the same call that writes the sale.
                    if (_InvoiceDtx._tableTemp == "orders" && table == "sales_items")
                    {
                        moredetailssql += $" DELETE FROM moredetails WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}' and `mode`= '{_InvoiceDtx.BillMode}'; " +
                            $"DELETE FROM `orders` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                    }
                    if (table == "sales_items" && _InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        moredetailssql += $" DELETE FROM moredetails WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' and `mode`= '{_InvoiceDtx.BillMode}'; " +
                            $"DELETE FROM `orders` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'; ";
                    }
                }

                // This check runs before anything is sent to the database, so returning here
                // writes nothing.
                if (invoiceNoValue == "x")
                {

                    MessageBox2.GetService().ShowE("Invoice Number Error!", "", 2);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // The two placeholder tokens written into every line and batch row are replaced
                // only here, once the final display number and its numeric part are known.
                linesSql = linesSql.Replace("_~TORLENOR_INFO_TEMP_INV_NO~_", invoiceNo2);
                linesSql = linesSql.Replace("_~NO_PREFIX_TORLENOR_INFO_NO_SUFFIX_TEMP_INV_NO~_", invoiceNoNumeric);
                // From here on, InvoiceNo and Table hold the new values even if the write below
                // fails.
                _InvoiceDtx.InvoiceNo = invoiceNo2;
                _InvoiceDtx.Table = table;

                ZendeRix.Models.SalesModel.SalesModelStatic._tempInvNo = invoiceNo2;
                ZendeRix.Models.SalesModel.SalesModelStatic._tempInvMode = _InvoiceDtx.BillMode;

                string _deleteMainTable = "";
                // An edit replaces the whole invoice: the loaded bill's main rows (the pre-save
                // number with its invvid, so another bill or return of that number is left alone)
                // are deleted and every line is inserted again. Row ids therefore change on each
                // save, which is why the MAX(id) baseline is re-read after a successful save.
                if (_InvoiceDtx.editing)
                {
                    _deleteMainTable = $"DELETE FROM `{table}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_preSaveInvoiceNo)}' AND `invvid` = @loadedInvvid; ";
                    // For PayLater show window saves: main row still has pre-PayLater mode, delete
                    // it by its tracked physical table + untagged InvoiceNoTemp, otherwise the save
                    // leaves a duplicate pair (old `_tableTemp` row + new `sales_items` row).
                    // Return-flow in-place rewrites edit the same row (ref_no == _preSaveInvoiceNo),
                    // so the guard skips them to avoid a secondary duplicate.
                    if (!string.IsNullOrWhiteSpace(_InvoiceDtx.InvoiceNoTemp)
                        && _InvoiceDtx.InvoiceNoTemp == _preSaveInvoiceNo
                        && _preSaveInvoiceNo != _InvoiceDtx.InvoiceNo
                        && _InvoiceDtx.BillMode != BillMode.Return)
                    {
                        var _tableForTemp = string.IsNullOrWhiteSpace(_InvoiceDtx._tableTemp)
                            ? table : _InvoiceDtx._tableTemp;
                        _deleteMainTable += $"DELETE FROM `{_tableForTemp}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                        _deleteMainTable += $"DELETE FROM `moredetails` WHERE `Table` = '{_tableForTemp}' AND `RefNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                    }
                }

                string acctransactionSql = "";
                double generatedSqlDebit = 0;
                double generatedSqlCredit = 0;
                // Estimates and PayLater get no accounting entries. The debit and credit totals
                // returned here are reused for the customer balance after the save.
                if (table != "estimate" && _InvoiceDtx.BillMode != BillMode.PayLater)
                {
                    var soldData = await GenerateAcctransactionSql(_InvoiceDtx);

                    acctransactionSql = soldData.Item1;
                    generatedSqlDebit = soldData.Item2;
                    generatedSqlCredit = soldData.Item3;
                }

                // The statement order matters. Deletes run first because they match the same
                // InvoiceNo the inserts write, and reversing them would remove the fresh rows. All
                // parts go to the server in one call.
                var dtx = _deleteMainTable + linesSql + moredetailssql + jcd + acctransactionSql;
                // Both flags are reset so the caller sees only the outcome of this save.
                _InvoiceDtx.InvoiceSaveSuccess = false;
                _InvoiceDtx.InvoiceSaveFailed = false;

                bool shouldReloadItems = false;

                shouldReloadItems = await PelbeVanDb.MySQLWorkAsync(dtx, new Dictionary<string, object?> { ["@loadedInvvid"] = _InvoiceDtx.invvvtxt ?? "" }, "");

                // Hiccup verification: if the ack was lost but the server committed,
                // trust the rows instead of retrying (retry would duplicate them).
                // If fewer rows landed than we sent, surface the partial state so an
                // admin can clean it up.
                if (!shouldReloadItems)
                {
                    bool jobCardQueued = !string.IsNullOrEmpty(jcd);
                    bool acctTxnQueued = !string.IsNullOrEmpty(acctransactionSql);
                    // The verifier is told whether job card and accounting rows were queued, so it
                    // does not expect rows that were never sent.
                    var landed = await VerifyInvoiceLandedAsync(_InvoiceDtx, table, jobCardQueued, acctTxnQueued);

                    // If no rows are found at all, neither branch runs, and the save falls through
                    // to the failure message below.
                    if (landed.AllExpectedPresent)
                    {
                        MessageBox2.GetService().Debug(
                            $"Invoice {_InvoiceDtx.InvoiceNo}: MySQLWorkAsync returned false, " +
                            $"but verification found all {landed.FoundCount} expected rows. " +
                            "Treating as a false-negative save (server committed before TCP reset).",
                            "");
                        shouldReloadItems = true;
                    }
                    else if (landed.FoundCount > 0)
                    {
                        _InvoiceDtx.InvoiceSaveFailed = true;
                        await MessageBox2.GetService().ShowMD(
                            $"Partial save detected for invoice {_InvoiceDtx.InvoiceNo}.\n\n" +
                            $"Present rows: {landed.FoundCount} / {landed.ExpectedCount}\n" +
                            $"Missing tables: {string.Join(", ", landed.MissingTables)}\n\n" +
                            $"The invoice cannot be printed until this is cleaned up. " +
                            $"Please ask an admin to either complete or remove the orphan rows for this invoice number before re-entering the bill.",
                            "Invoice partially saved", MessageBoxButton.OK, MessageBoxImage.None, false);
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }

                if (shouldReloadItems)
                {
                    _InvoiceDtx.InvoiceSaveSuccess = true;

                    // The callback is cleared after one call so it cannot run again in this save.
                    persistedCallback?.Invoke();
                    persistedCallback = null;

                    // The bill's stock, as the purchase saves do it: this save's moves go on and,
                    // when the save replaces the loaded bill (an edit, or an order or estimate
                    // turned into this bill), that bill's moves (PreviousStockAvailable) come off,
                    // so an order paid as a sale gives back the stock it held. A new bill made
                    // from a loaded one (a return from the sold bill) takes nothing off. The
                    // moves saved now are what a later save of this bill takes off.
                    var savedStockMoves = stockMoves.Select(x => x.ShallowCopy()).ToList();
                    var loadedStockMoves = _InvoiceDtx.editing || _InvoiceDtx.convertedFromOrder ? _InvoiceDtx.PreviousStockAvailable : new List<StockAvailableModel>();
                    await PelbeVanItemHelper.UpdateStockAvailable(PelbeVanItemHelper.ComparePrevStockAvailable(loadedStockMoves, stockMoves));
                    _InvoiceDtx.PreviousStockAvailable = savedStockMoves;

                    // Advance the stale-state guard's MAX(id) baseline to cover the rows
                    // we just inserted. Subsequent saves in the same edit session would
                    // otherwise compare against the front-load MAX and false-fire
                    // "modified by another user" because our own prior save's row isn't
                    // reflected.
                    if (_InvoiceDtx.editing && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                    {
                        var advTable = string.IsNullOrEmpty(_InvoiceDtx._tableTemp)
                            ? _InvoiceDtx.Table
                            : _InvoiceDtx._tableTemp;
                        _InvoiceDtx._editLoadedMaxId = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT MAX(id) FROM `{advTable}` " +
                            $"WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'",
                            "", false);
                    }

                    // When we arrived here via a conversion, the source row must be
                    // marked converted (or deleted) once the new bill has landed. A running
                    // order saved again as itself (a KOT after Open) is its own source and stays open.
                    if (shouldReloadItems && _InvoiceDtx.convertedFromOrder
                        && !(table == _InvoiceDtx.Orderx.ConvertFromTable && _InvoiceDtx.InvoiceNo == _InvoiceDtx.Orderx.ConvertFromRefNo))
                    {
                        var convertSql = "";
                        if (_InvoiceDtx.deleteConvert)
                        {
                            convertSql = $" DELETE FROM `{_InvoiceDtx.Orderx.ConvertFromTable}` WHERE `InvoiceNo` = "
                                + $"'{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = "
                                + $"'{_InvoiceDtx.Orderx.ConvertFromMode}'; "
                                + $"DELETE FROM moredetails WHERE `Table`= '{_InvoiceDtx.Orderx.ConvertFromTable}' "
                                + $"and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `mode` = "
                                + $"'{_InvoiceDtx.Orderx.ConvertFromMode}'; ";
                        }
                        else if (string.Equals(_InvoiceDtx.Orderx.ConvertFromTable, "estimate", StringComparison.OrdinalIgnoreCase))
                        {
                            // An estimate source is marked ConvertedSales with refinvoice set to
                            // today's date. Other sources keep their invoicetype.
                            convertSql = $" UPDATE `estimate` SET `refinvoice`= '{DateTime.Now:yyyy-MM-dd}', "
                                + $"`invoicetype`='ConvertedSales' WHERE `InvoiceNo` = "
                                + $"'{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = "
                                + $"'{_InvoiceDtx.Orderx.ConvertFromMode}'; ";
                        }
                        else
                        {
                            // Mark the source as converted; `invoicetype` is left untouched.
                            convertSql = $" UPDATE `{_InvoiceDtx.Orderx.ConvertFromTable}` SET `refinvoice`= '{DateTime.Now:yyyy-MM-dd}' "
                                + $"WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' "
                                + $"AND `invoicetype` = '{_InvoiceDtx.Orderx.ConvertFromMode}'; ";
                        }
                        // The conversion update runs as a separate call after the invoice has
                        // landed. If it fails, no message is shown and the new invoice stays
                        // saved.
                        var convertOk = await PelbeVanDb.MySQLWorkAsync(convertSql, "");
                        if (convertOk)
                        {
                            MessageBox2.GetService().ShowS("Converted to sales", "", 2);
                        }
                    }
                    if (shouldReloadItems)
                    {
                        if (_InvoiceDtx.Table != "estimate" && _InvoiceDtx.BillMode != BillMode.PayLater)
                        {
                            // Orders and estimates never move the customer balance. Edits
                            // recompute the balance from stored rows, and new sales apply deltas.
                            if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid) && _InvoiceDtx.Table != "orders")
                            {
                                if (_InvoiceDtx.editing)
                                {
                                    await PelbeVanAccountBalanceHelper.RecomputeStoredAndForecastForSingleAccountAsync(_InvoiceDtx.Customerx.cosid, "", "");
                                }
                                else if (_InvoiceDtx.BillMode == BillMode.Return)
                                {
                                    // On a return to the wallet, the whole return total is
                                    // credited. Otherwise the refund is capped at paid minus
                                    // already refunded. For example, a return of 500 with 300 paid
                                    // and 100 already refunded gives 200. If nothing was paid, the
                                    // full return is refunded. The refund also credits RtnAcc, or
                                    // "0" when that is blank.
                                    double _returnTotal = Math.Abs(_InvoiceDtx.totalSumRound);
                                    if (_InvoiceDtx.invPay.toWallet)
                                    {
                                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid,
                                            0, _returnTotal, 0, 0, "", "");
                                    }
                                    else
                                    {
                                        double _attributed = Math.Max(0, _InvoiceDtx.txtTotalPaid - _InvoiceDtx.txtAlreadyRefundedAmt);
                                        double _refundAmount = _InvoiceDtx.txtTotalPaid <= 0
                                            ? _returnTotal
                                            : Math.Round(Math.Min(_returnTotal, _attributed), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid,
                                            _refundAmount, _returnTotal, 0, 0, "", "");
                                        if (_refundAmount != 0)
                                        {
                                            await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(
                                                string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) ? "0" : _InvoiceDtx.Orderx.RtnAcc,
                                                0, _refundAmount, 0, 0, "", "");
                                        }
                                    }
                                }
                                else
                                {
                                    // A new sale adds the rounded total plus the generated debit,
                                    // and the generated credit, to the customer.
                                    await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid,
                                        _InvoiceDtx.totalSumRound + generatedSqlDebit, generatedSqlCredit, 0, 0, "", "");
                                }                            
                            }
                        }
                        else
                        {
                            if (_InvoiceDtx.BillMode == BillMode.PayLater && !string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid))
                            {
                                if (_InvoiceDtx.editing)
                                {
                                    await PelbeVanAccountBalanceHelper.RecomputeStoredAndForecastForSingleAccountAsync(_InvoiceDtx.Customerx.cosid, "", "");
                                }
                                else
                                {
                                    await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid,
                                        _InvoiceDtx.totalSumRound, 0, 0, 0, "", "");
                                }
                            }
                        }
                        // Fire-and-forget audit log: capture every value we need up-front
                        // so the closure never reads mutable InvoiceData state that some
                        // later editing pass might clobber.
                        var _logInvNo   = _InvoiceDtx.InvoiceNo;
                        var _logTotal   = _InvoiceDtx.totalSumRound;
                        var _logMode    = _InvoiceDtx.BillMode.ToString();
                        var _logTablex  = tablex;
                        var _logStatus  = _InvoiceDtx.BillStatus;
                        var _logEdit    = _InvoiceDtx.editing;

                        // The audit log is not awaited, and its failures are not reported here.
                        _ = Task.Run(() => PelbeVanItemHelper.InsertUserLogs(
                            _logInvNo, _logTotal, _logMode, _logTablex, _logStatus, _logEdit));

                        // Notify the Kitchen Display that the board's underlying data has advanced.
                        ZendeRix.Models.SalesModel.SalesModelStatic.KdsRefreshEvent?.Invoke();
                    }
                }
                else
                {
                    _InvoiceDtx.InvoiceSaveFailed = true;

                    await MessageBox2.GetService().ShowMD(
                        "Invoice save failed (network or database error). The invoice number has been reserved but no data was saved — please retry. Note: this may leave a gap in the invoice sequence.",
                        "Invoice save failed", MessageBoxButton.OK, MessageBoxImage.None, false);

                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                if (_InvoiceDtx.printBarcode) { await Barcodeprint(_InvoiceDtx); }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Source + "\n" + ex.InnerException + "\n" + ex.Message, "saveinvoice", 2);
                _InvoiceDtx.IsSaving = false;
                return;
            }

            // The e-invoice, sync and print steps run only after a confirmed save.
            if (!_InvoiceDtx.InvoiceSaveSuccess)
            {
                _InvoiceDtx.IsSaving = false;
                return;
            }

            if (PelbevanPref._runtime._pelbevanVersionFileData.einvoiceEnable)
            {
                if (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp")
                {
                    if (EInvoiceVMStatic._EInvoiceVM.IsIND && ZendeRix.Models.Sealed.PelbevanPref._govRules.gstinInfo.EinvoiceAllow)
                    {
                        // No customer GSTIN and no export means B2C, so avoid the request
                        if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) || _InvoiceDtx.Shipmentx.SupTyp.StartsWith("EXP"))
                        {
                            await UpdateEInvoiceIRN(_InvoiceDtx.DeepCopy());
                        }
                    }
                    if (EInvoiceVMStatic._EInvoiceVM.IsKSA)
                    {
                        if (_InvoiceDtx.Shipmentx.SupTyp == "B2C")
                        {
                            // B2C ZATCA reporting is not awaited, so printing does not wait for
                            // it. Other supply types are awaited. A deep copy keeps later changes
                            // to the invoice out of the background work.
                            _ = UpdateZatcaInfo(_InvoiceDtx.DeepCopy());
                        }
                        else
                        {
                            await UpdateZatcaInfo(_InvoiceDtx.DeepCopy());
                        }
                    }
                }    
            }

            // Standalone E-Way Bill when e-invoicing is not allowed but E-Way Bill is
            if (EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned
                && ZendeRix.Models.Sealed.PelbevanPref._govRules.gstinInfo.EwbAllow
                && !ZendeRix.Models.Sealed.PelbevanPref._govRules.gstinInfo.EinvoiceAllow
                && (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp")
                && _InvoiceDtx.Shipmentx.Distance > 0)
            {
                // Await to ensure E-waybill data is available for printing
                var ewbData = await UpdateStandaloneEWB(_InvoiceDtx.DeepCopy());
                if (ewbData != null)
                {
                    ApplyEwbToShipment(_InvoiceDtx.Shipmentx, ewbData);
                }
            }

            if (ZendeRix.Models.SettingsModel._PelbevanSet.MyInvoiceEnable)
            {
                if (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp")
                {
                    await Helper.InvoletHelper.PushInvoice(_InvoiceDtx.DeepCopy());
                }
            }

            if (_InvoiceDtx.BillMode == BillMode.InterBranch)
            {
                await PelbeVanCentralSyncHelper.AddInterBranchSale(_InvoiceDtx.invCentralSyncSummary);
            }

            if (print && _InvoiceDtx.InvoiceSaveSuccess)
            {
                try
                {
                    if (_InvoiceDtx.BillMode == BillMode.PayLater)
                    {
                        // This replaces the contents of Data. The sticker check and the stock
                        // reload below therefore see only lines with positive quantity that are
                        // not cancelled and whose NUE is not "delete1".
                        var grp = _InvoiceDtx.Data.Where(x => x.qty > 0 && x.NUE != "delete1" && !x.CancelOrder).ToList();
                        _InvoiceDtx.Data.Clear();
                        foreach (var item in grp)
                        {
                            _InvoiceDtx.Data.Add(item);
                        }
                    }

                    // The finally block guarantees this falls back to false on every path
                    // (success, throw, or early-return) so the UI is not permanently locked.
                    _InvoiceDtx.IsPrinting = true;

                    _InvoiceDtx.BillFormat = _InvoiceDtx.Orderx.BillJson;
                    if (_InvoiceDtx.BillFormat == "") _InvoiceDtx.BillFormat = ZendeRix.Models.SettingsModel._PelbevanSet.billform1;

                    bool _shouldBlockOnSince = (_InvoiceDtx.BillMode == BillMode.PayLater);

                    // Whether the counter copy is blocked depends on PWA versus desktop origin and
                    // on PayLater versus a final invoice.
                    bool _blockOnSince = _InvoiceDtx.printOriginPwa
                        ? (_shouldBlockOnSince
                            ? ZendeRix.Models.SettingsModel._PelbevanSet.BlockPayLaterCounterPwa
                            : ZendeRix.Models.SettingsModel._PelbevanSet.BlockFinalInvoiceCounterPwa)
                        : (_shouldBlockOnSince
                            ? ZendeRix.Models.SettingsModel._PelbevanSet.BlockPayLaterCounterDesktop
                            : ZendeRix.Models.SettingsModel._PelbevanSet.BlockFinalInvoiceCounterDesktop);

                    // A blocked counter print skips only this copy. The floor print below still
                    // runs.
                    if (!_blockOnSince)
                    {
                        if (await ReprintInvoice(_InvoiceDtx, _InvoiceDtx.BillFormat, _InvoiceDtx.PrinterName, "", "", false))
                            MessageBox2.GetService().ShowS("Invoice Printed", "", 2);
                        else
                            MessageBox2.GetService().ShowE("Invoice printing error", "", 2);
                    }

                    var _floorNo = FloorPrintHelper.GetFloorNo(_InvoiceDtx);

                    if (_shouldBlockOnSince)
                        await FloorPrintHelper.PayLaterAsync(_floorNo, _InvoiceDtx.BillFormat, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, null, _InvoiceDtx.printOriginPwa);
                    else
                        await FloorPrintHelper.InvoiceAsync(_floorNo, _InvoiceDtx.BillFormat, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, null, _InvoiceDtx.printOriginPwa);

                    if (ZendeRix.Models.SettingsModel._PelbevanSet.TwoPPrint)
                    {
                        await ReprintInvoice(_InvoiceDtx, _InvoiceDtx.BillFormat, ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter2, "", "", false);
                    }

                    if (_InvoiceDtx.BillMode == BillMode.PayLater
                        && _InvoiceDtx.printKOT
                        && (_InvoiceDtx.printOriginPwa
                            ? ZendeRix.Models.SettingsModel._PelbevanSet.KotPrintOnPwa
                            : ZendeRix.Models.SettingsModel._PelbevanSet.KotPrintOnDesktop)
                        && !_InvoiceDtx.RunningOrder)
                    {
                        if (ZendeRix.Models.SettingsModel._PelbevanSet.TwoWay)
                        {
                            var targets = getPosOrderTypeTargets(_InvoiceDtx);
                            foreach (var target in targets)
                            {
                                await PrintBulid.PrintCoreBill("Order", target, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx.editing);
                            }
                        }

                        await PrintBulid.PrintCoreKot(
                            "Order", "", _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx, "");
                    }

                    if (ZendeRix.Models.SettingsModel._PelbevanSet.DeliveryNote)
                    {
                        if (await MessageBox2.GetService().ShowMD("Second Bill/Packing List", "Print", MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
                        {
                            // Table stays "sales_items" after the delivery note, for the sticker
                            // check and the stock reload.
                            _InvoiceDtx.Table = "sales_items";
                            await ReprintInvoice(_InvoiceDtx, "DeliveryNote", _InvoiceDtx.PrinterName, "", "", false);
                        }
                    }

                    if (ZendeRix.Models.SettingsModel._PelbevanSet.CustCopy)
                    {
                        string templateName = FindCustomerTemplateName(_InvoiceDtx.BillMode);
                        if (!string.IsNullOrEmpty(templateName))
                        {
                            await ReprintInvoice(_InvoiceDtx, templateName, _InvoiceDtx.PrinterName, "", "", false);
                        }
                    }
                }
                catch (BadImageFormatException bix)
                {
                    MessageBox2.GetService().ShowE("Printing failed: pdfium.dll does not match this app's CPU architecture (x86 vs x64). Rebuild PelbeVan for your platform, or replace pdfium.dll in the app folder with the matching version. " + bix.Message, "Print error", 2);
                }
                catch (Exception pex)
                {
                    MessageBox2.GetService().ShowE(pex.Message, "Print error", 2);
                }
                finally
                {
                    _InvoiceDtx.IsPrinting = false;
                }
            }

            // The sticker check runs after printing, using the Table and InvoiceNo as they stand
            // then.
            if (_InvoiceDtx.Data.Where(x => x.moreDetails.StickerQty > 0).Any())
            {
                await CheckStickerPrints(_InvoiceDtx.Table, _InvoiceDtx.InvoiceNo);
            }
            await ReloadInvoiceStock(_InvoiceDtx);

            // IsSaving is cleared only after printing and the stock reload, so the screen stays
            // locked until all of these steps finish.
            _InvoiceDtx.IsSaving = false;

            _InvoiceDtx.SearchItemFocus?.Invoke();
        }

		/// <summary>
		/// Re-reads the jobcard Intake settings from <c>pelbevan_pref</c> for the
		/// invoice's selected job (or its jobcard type) and replaces the in-memory
		/// Intake so changes to preferences are reflected immediately without
		/// restarting the app.
		/// </summary>
		public static async Task RefreshJobIntakeAsync(InvoiceMainDatas _InvoiceDtx)
		{
			var jc = _InvoiceDtx?._jobCard?.JobCardMd;
			if (jc == null) return;

			// A selected job id takes priority over matching by jobcard type.
			string wherex = !string.IsNullOrEmpty(_InvoiceDtx.selectedJobId)
				? $"`id` = '{PelbeVanDb.MEs(_InvoiceDtx.selectedJobId)}'"
				: $"COALESCE(`moredetails`->>'$.jobcardtype','') = '{PelbeVanDb.MEs(jc.jobcardtype)}'";

			// Without a job id or a jobcard type there is nothing to match, so the current Intake
			// is kept and no query is sent.
			if (string.IsNullOrWhiteSpace(_InvoiceDtx.selectedJobId) && string.IsNullOrWhiteSpace(jc.jobcardtype)) return;

			string jsonx = await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(`moredetails`->>'$.Intake','') FROM `pelbevan_pref` WHERE `mode` = 'jobcard' AND {wherex} LIMIT 1;");
			// An empty result (no matching pref row) or invalid JSON replaces Intake with defaults
			// rather than keeping the old settings.
			jc.Intake = ZendeRixHelper.IsValidJson(jsonx)
				? JsonConvert.DeserializeObject<JobCardIntake>(jsonx) ?? new JobCardIntake()
				: new JobCardIntake();
		}




		/// <summary>
		/// Fills only Staff combo fields that are still empty, so values the user picked are kept.
		/// The booking agent is used first, then the invoice agent.
		/// </summary>
		public static void RestoreStaffComboFromAgent(InvoiceMainDatas invoice)
		{
			if (invoice?._jobCard?.JobCardMd?.Data == null)
				return;

			string agentName = invoice.Orderx?.BookingAgent ?? "";
			if (string.IsNullOrWhiteSpace(agentName))
				agentName = invoice.Agent ?? "";
			if (string.IsNullOrWhiteSpace(agentName))
				return;

			foreach (JobCardField fld in invoice._jobCard.JobCardMd.Data
				.Where(x => string.Equals(x.UiType, "ComboBox", StringComparison.OrdinalIgnoreCase) && string.Equals(x.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase)))
			{
				if (string.IsNullOrWhiteSpace(fld.val))
					fld.val = agentName;
			}
		}




		public static async Task<string> SelectAgentNames(string table, string invoiceno)
		{
			// Returns early only when both values are empty; if just one is empty the query still
			// runs.
			if (string.IsNullOrEmpty(table) && string.IsNullOrEmpty(invoiceno))
				return "";
			string sQuery =
				$" SELECT GROUP_CONCAT(StaffName) FROM (SELECT sr.StaffName, COALESCE(s.moredetails->>'$.AgentId', '') FROM `{table}` s\r\n" +
				$"LEFT OUTER JOIN (SELECT idstaff_register, CONCAT(fname_staff, ' ', lname_staff) AS 'StaffName' FROM staff_register)sr ON COALESCE(s.moredetails->>'$.AgentId', '') = sr.idstaff_register\r\n" +
				$"WHERE InvoiceNo = '{PelbeVanDb.MEs(invoiceno)}')x";
			return await PelbeVanDb.MySQLStringAsync(sQuery);
		}




		public static async Task JobCardUserID(JobCardMain jcSM)
		{
			// Orders are keyed by job number, and all other tables by invoice number.
			string _key = jcSM.table == "orders" ? jcSM.jobNo : jcSM.invNo;
			if (string.IsNullOrEmpty(jcSM.table) && string.IsNullOrEmpty(_key))
				return;

			string sQuery =
				$"SELECT StaffName, InvoiceNo, `id` AS 'UserId' FROM (SELECT sr.StaffName, InvoiceNo, l.`id`, " +
				$"COALESCE(s.moredetails->>'$.AgentId', '') FROM `{jcSM.table}` s " +
				$"LEFT OUTER JOIN (SELECT * FROM login) l ON l.staff_id = COALESCE(s.moredetails->>'$.AgentId', '') " +
				$"LEFT OUTER JOIN (SELECT idstaff_register, CONCAT(fname_staff, ' ', lname_staff) AS 'StaffName' FROM staff_register)sr " +
				$"ON COALESCE(s.moredetails->>'$.AgentId', '') = sr.idstaff_register WHERE COALESCE(s.moredetails->>'$.AgentId', '') != '' " +
				$"AND InvoiceNo = '{PelbeVanDb.MEs(_key)}' GROUP BY COALESCE(s.moredetails->>'$.AgentId', ''))x;";
			List<string> TechnisionName = new List<string>();

			await foreach (var (id, name) in PelbeVanDb.MySQLStreamAsync(sQuery, r => (
				r["UserId"] is DBNull ? "" : r["UserId"].ToString()!,
				r["StaffName"] is DBNull ? "" : r["StaffName"].ToString()!)))
			{
				// Ids are appended to the existing UserList.
				jcSM.UserList.Add(id);
				TechnisionName.Add(name);
			}

			// The joined names are written only when no technician name is already set.
			if (TechnisionName.Count > 0 && string.IsNullOrWhiteSpace(jcSM.TechnisionName))
				jcSM.TechnisionName = string.Join(", ", TechnisionName);
		}




		public static async Task LoadInvoiceDetails(InvoiceDetailsSingle detailsSingle, string invoiceno, string order, string Table1, string _billmodx = "", bool rfidCheck = false)
		{
			try
			{
				detailsSingle.Dispose();
				detailsSingle.Table = Table1;
				var Table = Table1;
				// Only "BookOrder" reads from `orders`; every other value reads `sales_items`.
				// Table1 is kept in detailsSingle.Table.
				if (order == "BookOrder")
					Table = "orders";
				else
					Table = "sales_items";

				if (!string.IsNullOrEmpty(Table))
				{
					string _attchMd2 = "";

					if (!string.IsNullOrEmpty(_billmodx))
					{
						_attchMd2 = " AND (`invoicetype` = '" + PelbeVanDb.MEs(_billmodx) + "' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') AND refinvoice NOT IN ('delete1','delete') ";
					}

					string sQuery = "SELECT *,CONCAT(`Item`, ' ', COALESCE(moredetails->>'$.VName', '')) AS 'Itemname', date_format(Date,'%Y-%m-%d') as 'Datef' FROM `" + Table + "` WHERE `InvoiceNo`='" + PelbeVanDb.MEs(invoiceno) + "' " + _attchMd2 + "  ";

					detailsSingle.tableTemp = Table;

					bool _firstRowDetails = true;
					await foreach (var row in PelbeVanDb.MySQLStreamAsync(sQuery, r => new InvoiceItemRow
					{
						InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString()!,
						ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString()!,
						Itemname = r["Itemname"] is DBNull ? "" : r["Itemname"].ToString()!,
						Qty = r["Qty"] is DBNull ? "0" : r["Qty"].ToString()!,
						Price = r["Price"] is DBNull ? "0" : r["Price"].ToString()!,
						Vat = r["Vat"] is DBNull ? "0" : r["Vat"].ToString()!,
						Ref = r["Ref"] is DBNull ? "" : r["Ref"].ToString()!,
						Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()!,
						CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString()!,
						Cosid = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString()!,
						Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString()!,
						BillStatus = r["BillStatus"] is DBNull ? "" : r["BillStatus"].ToString()!
					}))
					{
						// Customer, invoice number, bill mode and status come from the first row
						// only. An unknown invoicetype leaves BillMode unchanged.
						if (_firstRowDetails)
						{
							_firstRowDetails = false;
							detailsSingle.Customerx.cosid = row.Cosid;
							detailsSingle.Customerx.cosname = row.CosName;
							detailsSingle.InvoiceNo = row.InvoiceNo;
							if (Enum.TryParse(row.Invoicetype, out BillMode billMode))
								detailsSingle.BillMode = billMode;
							detailsSingle.BillStatus = row.BillStatus;
						}

						detailsSingle.InvoiceData.uid = row.ItemID;
						// maxSale starts at the saved quantity.
						detailsSingle.InvoiceData.qty = detailsSingle.InvoiceData.maxSale = ZendeRixHelper.ToDouble(row.Qty);
						detailsSingle.InvoiceData.uniqid = Guid.NewGuid().ToString("N");
						detailsSingle.InvoiceData.Name = row.Itemname;
						detailsSingle.InvoiceData.Tax = ZendeRixHelper.ToDouble(row.Vat);
						detailsSingle.InvoiceData.uniqid = Guid.NewGuid().ToString("N");
						// Rows whose Ref is "delete" or "delete1" are marked cancelled, but only
						// when reading from `sales_items`.
						if (Table == "sales_items")
							detailsSingle.InvoiceData.CancelOrder = (row.Ref == "delete") || (row.Ref == "delete1");

						PelbeVanInvoiceHelper.LoadItemMore(detailsSingle.InvoiceData);

						// Buying price is looked up only when LoadItemMore left it at 0. Any
						// ItemPricetype other than "BuyingPrice" reads the `cost` column.
						if (detailsSingle.InvoiceData.BuyingPrice == 0)
						{
							if (PelbevanPref._orgRules.ItemPricetype == "cost")
								detailsSingle.InvoiceData.BuyingPrice = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync("SELECT `cost` FROM items WHERE `UID`='" + PelbeVanDb.MEs(detailsSingle.InvoiceData.uid) + "' "));
							else if (PelbevanPref._orgRules.ItemPricetype == "BuyingPrice")
								detailsSingle.InvoiceData.BuyingPrice = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync("SELECT `BuyingPrice` FROM items WHERE `UID`='" + PelbeVanDb.MEs(detailsSingle.InvoiceData.uid) + "' "));
							else
								detailsSingle.InvoiceData.BuyingPrice = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync("SELECT `cost` FROM items WHERE `UID`='" + PelbeVanDb.MEs(detailsSingle.InvoiceData.uid) + "' "));
							// With tax-inclusive pricing, the looked-up cost is passed through
							// TaxCalc using the item's total tax percent.
							if (PelbevanPref._orgRules.TaxInc)
							{
								detailsSingle.InvoiceData.BuyingPrice = ZendeRixHelper.TaxCalc(detailsSingle.InvoiceData.BuyingPrice, detailsSingle.InvoiceData.TotalTaxPercent, true);
							}
						}

						if (ZendeRixHelper.IsValidJson(row.Moredetails))
							detailsSingle.InvoiceData.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(row.Moredetails ?? "{}") ?? new SalesMoreDetails();

						detailsSingle.InvoiceData.AdditionalSum();
						detailsSingle.InvoiceData.TxLoad();
						detailsSingle.InvoiceData.Porc = detailsSingle.InvoiceData.moreDetails.porc;

						double amountorig = ZendeRixHelper.ToDouble(row.Price);
						// Stored Price includes the AC, add-on and order-type surcharge from
						// moredetails, so they are subtracted to get the base price. For example,
						// a Price of 120 with AC 10, Addon 5 and surcharge 5 gives 100. This must
						// run after moreDetails is read.
						detailsSingle.InvoiceData.price = amountorig - (detailsSingle.InvoiceData.moreDetails.AC + detailsSingle.InvoiceData.moreDetails.Addon + detailsSingle.InvoiceData.moreDetails.OrderTypeSurchargeAmt);

						// The row is added as a copy, and then the shared InvoiceData is reset for
						// the next row. Reversing these two calls would add an emptied item.
						detailsSingle.AddInvoice(detailsSingle.InvoiceData.ShallowCopy());
						detailsSingle.InvoiceData.Dispose1();
					}

					// For each item booked into the current slot that has no check-in entry for
					// it, a copy of the whole invoice is passed to the booking screen. This
					// happens only for BookOrder or BookSale, and once per matching item.
					if (rfidCheck)
					{
						await PelbeVanInvoiceHelper.LoadAllCustomer();
						foreach (InvoiceData items in detailsSingle.Data)
						{
							if (items.moreDetails.bookingX.slot.Where(z => z.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Count() > 0)
							{
								if (items.moreDetails.bookingX.chk.Where(y => y.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId.ToString()).Count() == 0)
								{
									if (detailsSingle.BillMode == BillMode.BookOrder || detailsSingle.BillMode == BillMode.BookSale)
									{
										PelbevanPref._runtime.bookingWelcomeVM.AddInvoiceDetails(detailsSingle.ShallowCopy());
										PelbevanPref._runtime.bookingWelcomeVM.inputchange();
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Rows added before an error stay loaded.
				MessageBox2.GetService().ShowE(ex.Message);

			}
		}



		/// <summary>
		/// Loads only the shipment, order and payment blocks, not item lines. Errors go to debug
		/// output only.
		/// </summary>
		public static async Task LoadBookingHistory(InvoiceMainDatas InvoiceDtx, string _invno, string table, string _billmodx)
		{
			try
			{
				InvoiceDtx.Dispose();
				string _invnox1 = _invno;
				string _attchMd1 = "";
				if (!string.IsNullOrEmpty(_billmodx))
				{
					_attchMd1 = " AND (`mode` = '" + PelbeVanDb.MEs(_billmodx) + "'  or `mode` = 'TabBill') ";
				}

				string _moredx = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(table) + "' and `RefNo`='" + PelbeVanDb.MEs(_invnox1) + "' " + _attchMd1 + " ;");
				if (ZendeRixHelper.IsValidJson(_moredx))
				{
					InvMoreDetails m = JsonConvert.DeserializeObject<InvMoreDetails>(_moredx) ?? new InvMoreDetails();
					InvoiceDtx.Shipmentx = m.Shipmentx.ShallowCopy();
					InvoiceDtx.Orderx = m.Orderx.ShallowCopy();
					InvoiceDtx.invPay = m.PayX.ShallowCopy();
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug(ex.Message);
			}
		}

		public static async Task LoadInvoiceSingle(InvoiceMainDatas _InvoiceDtx, string invoiceno, string invoicetype, string table)
		{
			try
			{
				// Clears the previous invoice before loading so no lines or header values carry
				// over.
				_InvoiceDtx.Dispose();
				string _attchMd1 = "";
				string _attchMd2 = "";
				if (!string.IsNullOrEmpty(invoicetype))
				{
					_attchMd1 = " AND (`mode` = '" + PelbeVanDb.MEs(invoicetype) + "'  or `mode` = 'TabBill') ";
					_attchMd2 = " AND (`invoicetype` = '" + PelbeVanDb.MEs(invoicetype) + "' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') AND refinvoice NOT IN ('delete1','delete') ";
				}
				// When a type is given, TabBill and Converted rows also match, and rows marked
				// delete or delete1 are excluded.
				string sQuery = "SELECT *, date_format(Date,'%Y-%m-%d') as 'Datef' FROM `" + table + "` WHERE `InvoiceNo`='" + PelbeVanDb.MEs(invoiceno) + "' " + _attchMd2 + "  ";
				
				string _moredx = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(table) + "' and `RefNo`='" + PelbeVanDb.MEs(invoiceno) + "' " + _attchMd1 + " ;");
				if (ZendeRixHelper.IsValidJson(_moredx))
				{
					InvMoreDetails m = JsonConvert.DeserializeObject<InvMoreDetails>(_moredx) ?? new InvMoreDetails();
					_InvoiceDtx.Shipmentx = m.Shipmentx.ShallowCopy();
					_InvoiceDtx.Orderx = m.Orderx.ShallowCopy();
					_InvoiceDtx.invPay = m.PayX.ShallowCopy();
					// Wallet settlement and due read straight off the saved bill,
					// with negative values clamped to zero.
					_InvoiceDtx.invPay.LoadedWalletOnInvoice = Math.Max(0, m.PayX.TWallet);
					_InvoiceDtx.LoadedDueOnInvoice = Math.Max(0, m.PayX.TDue);
					// The persisted moredetails below therefore carry ShowPartPayment as false.
					m.PayX.ShowPartPayment = false; //reset fulll partreset, it should come settled	
					if (table == "orders")
					{
						// Online order sitting in ACCEPTED, staff is opening it to fix
						// items/price on the POS. Mark it PREPARING both locally and
						// upstream before the item rows get loaded.
						if (string.Equals(_InvoiceDtx.Orderx.Via?.Trim(),
								"Galnorio", StringComparison.OrdinalIgnoreCase)
							&& string.Equals(_InvoiceDtx.Orderx.status?.Trim(),
								"ACCEPTED", StringComparison.OrdinalIgnoreCase))
						{
							Helper.GalnorioOrderStatus.StampOrderStatus(_InvoiceDtx.Orderx,
								"PREPARING");
							// Refreshes m with the stamped order so the saved moredetails hold the
							// new status.
							m.Orderx = _InvoiceDtx.Orderx.ShallowCopy();
							Helper.GalnorioOrderStatus.PersistMoredetailsAsync(invoiceno, table,
								invoicetype ?? "SalesOrder", m);
							Helper.GalnorioOrderStatus.PushOrderStatusAsync(_InvoiceDtx.Orderx.ViaRef,
								"PREPARING", "Order opened for editing in PelbeVan");
						}
					}
				}
				// Header fields are set from the first item row only. If there are no rows, they
				// keep their values from Dispose.
				bool _kotFirst = true;

				await foreach (var row in PelbeVanDb.MySQLStreamAsync(sQuery, r => new InvoiceItemRow
				{
					InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString()!,
					ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString()!,
					Item = r["Item"] is DBNull ? "" : r["Item"].ToString()!,
					Price = r["Price"] is DBNull ? "0" : r["Price"].ToString()!,
					Qty = r["Qty"] is DBNull ? "0" : r["Qty"].ToString()!,
					Vat = r["Vat"] is DBNull ? "0" : r["Vat"].ToString()!,
					Qtyin = r["Qtyin"] is DBNull ? "NOS" : r["Qtyin"].ToString()!,
					Bundle = r["Bundle"] is DBNull ? "0" : r["Bundle"].ToString()!,
					Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()!,
					CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString()!,
					Cosid = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString()!,
					Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString()!,
					Date = r["Date"] is DBNull ? "" : r["Date"].ToString()!,
					Ccc = r["ccc"] is DBNull ? "" : r["ccc"].ToString()!
				}))
				{
					if (_kotFirst)
					{
						_kotFirst = false;
						_InvoiceDtx.InvoiceNo = row.InvoiceNo;
						if (Enum.TryParse(row.Invoicetype, out BillMode billMode))
							_InvoiceDtx.BillMode = billMode;
						_InvoiceDtx.Table = table;
						_InvoiceDtx.Customerx.cosname = row.CosName;
						_InvoiceDtx.Customerx.cosid = row.Cosid;
						// A missing date becomes 0001-01-01. A date that cannot be parsed throws
						// and is reported by the catch below.
						_InvoiceDtx.invDate = DateTime.Parse(string.IsNullOrEmpty(row.Date) ? "0001-01-01" : row.Date);
						_InvoiceDtx.CCC = row.Ccc;
					}
					_InvoiceDtx._InvoiceData.uid = row.ItemID;
					_InvoiceDtx._InvoiceData.Name = row.Item;
					_InvoiceDtx._InvoiceData.price = ZendeRixHelper.ToDouble(row.Price);
					_InvoiceDtx._InvoiceData.qty = ZendeRixHelper.ToDouble(row.Qty);
					_InvoiceDtx._InvoiceData.Tax = ZendeRixHelper.ToDouble(row.Vat);

					// A null unit reads as "NOS", and Bundle becomes the conversion factor.
					_InvoiceDtx._InvoiceData.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? "NOS", Conv = ZendeRixHelper.ToDouble(row.Bundle) };

					string jsonlit = row.Moredetails;
					if (ZendeRixHelper.IsValidJson(jsonlit))
					{
						_InvoiceDtx._InvoiceData.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(jsonlit) ?? new SalesMoreDetails();
					}
					else
					{
						_InvoiceDtx._InvoiceData.moreDetails = new SalesMoreDetails();
					}
					_InvoiceDtx.AddData(_InvoiceDtx._InvoiceData.ShallowCopy(), true, true);
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().ShowE(ex.Message);
			}
		}

        
        /// <summary>
        /// Rebuilds the active-booking view from the database after a restart or reload. Errors end
        /// up in a message box and are not rethrown, so callers can't tell whether the rebuild
        /// finished.
        /// </summary>
        public static async Task LoadBackupRfid(InvoiceDetailsSingle _InvoiceDtx)
        {
            try
            {
                // Clears the previous invoice state first, so rows loaded below don't mix with
                // stale entries.
                _InvoiceDtx.Dispose();
                PelbevanPref._runtime.bookingWelcomeVM.ListInvNo.Clear();
                PelbevanPref._runtime.bookingWelcomeVM.InvoiceList.Clear();
                await foreach (RfidBackupRow row in
                    PelbeVanDb.MySQLStreamAsync(CheckRFIDQuery(true), r => new RfidBackupRow
                    {
                        Table = r["table"] is DBNull ? "" : r["table"].ToString(),
                        InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                        Invoicetype = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString(),
                        RFID = r["RFID"] is DBNull ? "" : r["RFID"].ToString(),
                        Slotid = r["Slotid"] is DBNull ? "" : r["Slotid"].ToString(),
                    }))
                {
                    string _invoicetable = row.Table;
                    string _invoiceId = row.InvoiceNo;
                    string _invoiceType = row.Invoicetype;

                    // RFID and SlotId are shared view-model state. Each row overwrites them before
                    // loading, so the slot filter in the lambda below uses this row's slot.
                    PelbevanPref._runtime.bookingWelcomeVM.RFID = row.RFID;
                    PelbevanPref._runtime.bookingWelcomeVM.SlotId = row.Slotid.ConvertToInt();

                    await PelbeVanInvoiceHelper.LoadInvoiceDetails(_InvoiceDtx, _invoiceId, _invoiceType, _invoicetable, _invoiceType, true);

                    if (_InvoiceDtx.Data.Count > 0)
                    {
                        // All() is used as a ForEach here: the lambda always returns true, so
                        // every data item is visited.
                        _InvoiceDtx.Data.All(x =>
                        {
                            CheckBookingTimePeriod _checkTime = new CheckBookingTimePeriod { CusName = _InvoiceDtx.Customerx.cosname, InvoiceNo = _InvoiceDtx.InvoiceNo };
                            List<BookingDetails> _slots = x.moreDetails.bookingX.slot.Where(e => e.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).ToList();
                            if (_slots.Any())
                            {
                                // TryParse leaves a bound null when it can't be parsed. LoadRfid
                                // uses Parse instead, which throws.
                                if (DateTime.TryParse(_slots.Last().end, out DateTime _endDate))
                                    _checkTime.EndDate = _endDate;
                                else
                                    _checkTime.EndDate = null;

                                if (DateTime.TryParse(_slots.First().start, out DateTime _startDate))
                                    _checkTime.StartDate = _startDate;
                                else
                                    _checkTime.StartDate = null;
                            }
                            else
                            {
                                _checkTime.StartDate = null;
                                _checkTime.EndDate = null;
                            }

                            PelbevanPref._runtime.bookingWelcomeVM.CheckTime.Add(_checkTime);

                            return true;
                        });
                    }
                }
            }
            catch (Exception E)
            {
                MessageBox2.GetService().ShowMD(E.Message, "Error", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
            }
        }


        /// <summary>
        /// Handles a check-in scan. It looks for a booked slot whose window contains the current
        /// time for this customer id, then records the check-in on that booking.
        /// </summary>
        private static async Task LoadRfid(InvoiceDetailsSingle _InvoiceDtx, string id)
        {
            try
            {
                // 24-hour format that matches the STR_TO_DATE pattern in the query. The same
                // string is stored as the check-in time, so the recorded time equals the time that
                // was queried.
                string _timeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // json_table turns each element of bookingX.slot into its own row. The literal
                // 'table' column records whether the row came from sales_items or orders, and that
                // value is later used as the UPDATE target. BETWEEN is inclusive: a
                // 10:00:00–11:00:00 slot matches scans from 10:00:00 through 11:00:00.
                string _sql = @"SELECT * FROM (
	SELECT s.InvoiceNo, cosid, `start`, `end`, `sid`, invoicetype, CosName, COALESCE((case when json_valid(moredetails) then moredetails->>'$.bookingX.chk' else null end), '') as 'chk',moredetails, 'sales_items' as 'table' FROM sales_items s,
	json_table(case when json_valid(moredetails) then moredetails->>'$.bookingX.slot' else null end, '$[*]' columns(`start` varchar(20) path '$.start',`end` varchar(20) path '$.end',`sid` varchar(20) path '$.id'))j
	Union All
	SELECT o.InvoiceNo, cosid, `start`, `end`, `sid`, invoicetype, CosName, COALESCE((case when json_valid(moredetails) then moredetails->>'$.bookingX.chk' else null end), '') as 'chk',moredetails, 'orders' as 'table' FROM orders o,
	json_table(case when json_valid(moredetails) then moredetails->>'$.bookingX.slot' else null end, '$[*]' columns(`start` varchar(20) path '$.start',`end` varchar(20) path '$.end',`sid` varchar(20) path '$.id'))j
    )x WHERE ('" + _timeString + @"' between STR_TO_DATE(x.`start`, '%Y-%m-%d %H:%i:%s') and STR_TO_DATE(x.`end`, '%Y-%m-%d %H:%i:%s')) and cosid = '" + PelbeVanDb.MEs(id) + "';";

                // Tells "no booking in the current window" apart from "bookings found". The empty
                // case is handled after the loop.
                bool _anyRfidRows = false;

                await foreach (RFIDBookingRow dr in
                    PelbeVanDb.MySQLStreamAsync(_sql, r => new RFIDBookingRow
                    {
                        Table = r["table"] is DBNull ? "" : r["table"].ToString(),
                        InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                        InvoiceType = r["invoicetype"] is DBNull ? "" : r["invoicetype"].ToString(),
                        Sid = r["sid"] is DBNull ? "" : r["sid"].ToString(),
                        CosName = r["CosName"] is DBNull ? "" : r["CosName"].ToString(),
                        CosId = r["Cosid"] is DBNull ? "" : r["Cosid"].ToString()
                    }))
                {
                    _anyRfidRows = true;
                    string table = dr.Table;
                    string _invoiceNo = dr.InvoiceNo;
                    string _invoiceType = dr.InvoiceType;

                    PelbevanPref._runtime.bookingWelcomeVM.SlotId = (dr.Sid ?? "0").ConvertToInt();

                    await PelbeVanInvoiceHelper.LoadInvoiceDetails(_InvoiceDtx, _invoiceNo, _invoiceType, table, _invoiceType, true);

                    if (_InvoiceDtx != null)
                    {
                        List<Task> _updates = new List<Task>();
                        _InvoiceDtx.Data.All(x =>
                        {
                            // The slot must exist and must not be flagged dis.
                            if (x.moreDetails.bookingX.slot.Where(z => z.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId && !z.dis).Count() > 0)
                            {
                                // Only the first scan for a slot records a check-in. A repeat scan
                                // finds a chk entry for the SlotId and falls through to the "no
                                // slot" message.
                                if (x.moreDetails.bookingX.chk.Where(y => y.SlotId == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Count() == 0)
                                {
                                    // The window runs from the first matching slot's start to the
                                    // last matching slot's end. Parse throws on a malformed value,
                                    // and the outer catch shows that error.
                                    PelbevanPref._runtime.bookingWelcomeVM?.CheckTime?.Add(new CheckBookingTimePeriod { CusName = _InvoiceDtx.Customerx.cosname, InvoiceNo = _InvoiceDtx.InvoiceNo, EndDate = DateTime.Parse(x.moreDetails.bookingX.slot.Where(b => b.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Last().end), StartDate = DateTime.Parse(x.moreDetails.bookingX.slot.Where(c => c.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().start) });
                                    PelbevanPref._runtime.bookingWelcomeVM.startTime = DateTime.Parse(x.moreDetails.bookingX.slot.Where(d => d.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().start);
                                    PelbevanPref._runtime.bookingWelcomeVM.EndTime = DateTime.Parse(x.moreDetails.bookingX.slot.Where(e => e.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Last().end);
                                    PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(true);
                                    // The check-in entry is added only on the device configured as
                                    // CheckIn. Otherwise moredetails is written back with no new
                                    // entry.
                                    if (PelbevanPref._runtime.bookingWelcomeVM.SystemId == SettingsModel._PelbevanSet.CheckIn)
                                    {
                                        PelbevanPref._runtime.bookingWelcomeVM.CheckinMsg();

                                        PelbevanPref._runtime.bookingWelcomeVM.CustomerName = dr.CosName;
                                        x.moreDetails.bookingX.chk.Add(new CheckInCheckOut { cin = _timeString, rfid = PelbevanPref._runtime.bookingWelcomeVM.RFID, id = dr.CosId, SlotId = PelbevanPref._runtime.bookingWelcomeVM.SlotId });
                                    }

                                    string moredetails = JsonConvert.SerializeObject(x.moreDetails, ZendeRixHelper.JsonSettings);

                                    // Rewrites the whole moredetails JSON for the invoice, not
                                    // just the chk list.
                                    _updates.Add(RunLoadRfidQuery("UPDATE " + table + " SET moredetails = '" + PelbeVanDb.MEs(moredetails) + "' WHERE InvoiceNo = '" + PelbeVanDb.MEs(_invoiceNo) + "' "));
                                    return true;
                                }
                            }

                            PelbevanPref._runtime.bookingWelcomeVM.StatusSlot = "Sorry, no slot awailable";
                            PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(false);

                            return true;
                        });

                        await Task.WhenAll(_updates);

                        PelbevanPref._runtime.bookingWelcomeVM.checkingSlot();
                    }
                }

                if (!_anyRfidRows)
                {
                    PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(false);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }


        private static async Task RunLoadRfidQuery(string _sql)
        {
            if (!await PelbeVanDb.MySQLWorkAsync(_sql)) throw new InvalidOperationException("The check-in could not be saved. " + PelbeVanDb.LastError);
        }


        /// <summary>
        /// Unlike LoadRfid, this adds a check-in entry for every data item with no SystemId or
        /// existing-chk test.
        /// </summary>
        private static async Task LoadBookingSlot(InvoiceMainDatas _InvoiceSingle, string table)
        {
            foreach (var x in _InvoiceSingle.Data.ToList())
            {
                PelbevanPref._runtime.bookingWelcomeVM.CheckTime.Add(new CheckBookingTimePeriod { CusName = _InvoiceSingle.Customerx.cosname, InvoiceNo = _InvoiceSingle.InvoiceNo, EndDate = DateTime.Parse(x.moreDetails.bookingX.slot.Where(d => d.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Last().end), StartDate = DateTime.Parse(x.moreDetails.bookingX.slot.Where(e => e.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().start) });
                PelbevanPref._runtime.bookingWelcomeVM.startTime = DateTime.Parse(x.moreDetails.bookingX.slot.Where(f => f.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().start);
                PelbevanPref._runtime.bookingWelcomeVM.EndTime = DateTime.Parse(x.moreDetails.bookingX.slot.Where(g => g.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).Last().end);
                PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(true);
                PelbevanPref._runtime.bookingWelcomeVM.CheckinMsg();

                PelbevanPref._runtime.bookingWelcomeVM.CustomerName = _InvoiceSingle.Customerx.cosname;
                CheckInCheckOut cichlist = new CheckInCheckOut { cin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), rfid = PelbevanPref._runtime.bookingWelcomeVM.RFID, id = _InvoiceSingle.Customerx.cosid, SlotId = PelbevanPref._runtime.bookingWelcomeVM.SlotId };
                x.moreDetails.bookingX.chk.Add(cichlist);

                string _moredetails = JsonConvert.SerializeObject(x.moreDetails, ZendeRixHelper.JsonSettings);
                await PelbeVanDb.MySQLWorkAsync("UPDATE " + table + " SET moredetails = '" + PelbeVanDb.MEs(_moredetails) + "' WHERE InvoiceNo = '" + PelbeVanDb.MEs(_InvoiceSingle.InvoiceNo) + "' ");
                continue;
            }
        }


        
        
        /// <summary>
        /// Only invoices in the active list whose rfid equals the scanned RFID are checked out. A
        /// card with no active booking gets the check-in prompt.
        /// </summary>
        public static void RFIDCheckOut()
        {
            try
            {
                string _timeString = DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss");
                PelbevanPref._runtime.bookingWelcomeVM.inputchange();

                if (PelbevanPref._runtime.bookingWelcomeVM.InvoiceList.Where(x => x.rfid == PelbevanPref._runtime.bookingWelcomeVM.RFID).Count() > 0)
                {
                    PelbevanPref._runtime.bookingWelcomeVM.InvoiceList.Where(x => x.rfid == PelbevanPref._runtime.bookingWelcomeVM.RFID).All(x =>
                    {
                        RFIDCheckoutCheck(x, _timeString);
                        return true;
                    });
                }
                else
                {
                    PelbevanPref._runtime.bookingWelcomeVM.StatusSlot = "Sorry, Cannot identify this slot, Please check-in";
                    PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(false);

                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }


        public static async Task RFIDCheckoutCheck(InvoiceDetailsSingle invoice, String _timeString)
        {
            try
            {
                // ExtTime is the grace period in minutes after slot end. When it is empty, nothing
                // is checked out.
                if (!String.IsNullOrEmpty(SettingsModel._PelbevanSet.ExtTime))
                {
                    // Enumerates a copy, so invoice.Data can change during the awaited calls
                    // without affecting this loop.
                    List<InvoiceData> _InvoiceData = new List<InvoiceData>(invoice.Data);

                    foreach (InvoiceData item in _InvoiceData)
                    {
                        // First() throws when no slot has the current SlotId, and the catch below
                        // reports it.
                        string _userSelectedTo = item.moreDetails.bookingX.slot.Where(x => x.id == PelbevanPref._runtime.bookingWelcomeVM.SlotId).First().end;
                        // Round-tripping through this format drops fractions of a second, so the
                        // comparison works at one-second precision.
                        string _currentTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // Example: a slot ending 11:00:00 with ExtTime "15" gives 11:15:00. A scan
                        // at 11:20:00 goes to wallet charging with a 20-minute span, measured from
                        // slot end. A scan at exactly 11:15:00 is not later and is saved normally.
                        DateTime _extendedToTime = DateTime.Parse(_userSelectedTo).AddMinutes(SettingsModel._PelbevanSet.ExtTime.ConvertToInt());
                        TimeSpan _extededToTimeSpan = DateTime.Parse(_currentTime).Subtract(DateTime.Parse(_userSelectedTo));

                        if (DateTime.Parse(_currentTime) > _extendedToTime)
                        {
                            await RfidWalletChecking(invoice, _extededToTimeSpan);
                        }
                        else
                        {
                            await RFIDCheckoutSave(invoice, item);
                        }
                    }
                }
                else
                {
                    MessageBox2.GetService().ShowN("Please Extend Time SET in settings", "", 2);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
            }
        }


        public static async Task RFIDCheckoutSave(InvoiceDetailsSingle invoice, InvoiceData _item)
        {
            PelbevanPref._runtime.bookingWelcomeVM.ischeckSlot(true);
            PelbevanPref._runtime.bookingWelcomeVM.CheckoutMsg();

            PelbevanPref._runtime.bookingWelcomeVM.checkingSlot();

            // Copies the keys so LoadInvoice reloads this invoice. The customer id for the
            // checkout entry comes from that reload.
            invoice.InvoiceDtx1.InvoiceNo = invoice.InvoiceNo;
            invoice.InvoiceDtx1.BillMode = invoice.BillMode;
            invoice.InvoiceDtx1.Table = invoice.Table;
            await invoice.InvoiceDtx1.LoadInvoice("", false, false, false);

            // Checkout entries carry no SlotId, unlike check-in entries.
            _item.moreDetails.bookingX.chk.Add(new CheckInCheckOut { cout = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), rfid = PelbevanPref._runtime.bookingWelcomeVM.RFID, id = invoice.InvoiceDtx1.Customerx.cosid });

            string moredetails = JsonConvert.SerializeObject(_item.moreDetails, ZendeRixHelper.JsonSettings);
            await PelbeVanDb.MySQLWorkAsync("UPDATE " + invoice.InvoiceDtx1.Table + " SET moredetails = '" + PelbeVanDb.MEs(moredetails) + "' WHERE InvoiceNo = '" + PelbeVanDb.MEs(invoice.InvoiceDtx1.InvoiceNo) + "' ");

            // Removed from the active list only after the database write, so a later scan of the
            // same card finds no match.
            PelbevanPref._runtime.bookingWelcomeVM.DeleteInvoiceList(invoice);

            PelbevanPref._runtime.bookingWelcomeVM.inputchange();
            PelbevanPref._runtime.bookingWelcomeVM.inputchange();

            invoice.InvoiceDtx1.Dispose();
        }


    /// <summary>
    /// Streams every matching JobCard row from MySQL and adds the rows of the matching
    /// technician to the report's technician list.
    /// </summary>
    public async Task SearchJobCardTechAsync(TechnisionReportVM reportModel, string dateFrom, string dateTo, TechnicianFilter technician)
    {
        var m = reportModel.SearchJobCard;

        string docNo = "COALESCE(NULLIF(TRIM(j.`moredetails`->>'$.invNo'),''), j.`moredetails`->>'$.jobNo', '')";
        string types = string.Join(" OR ", new[] { "sales_items", "orders", "estimate" }.Select(t => $"j.`moredetails`->>'$.id' LIKE '$.{t}%'"));
        // The bill total of the card's document in one of its tables.
        string Gv(string t) => $"(SELECT SUM(g.`GTotal`) FROM `{t}` g WHERE g.`InvoiceNo` = {docNo})";

        string safeFrom = MySqlHelper.EscapeString(dateFrom ?? "");
        string safeTo = MySqlHelper.EscapeString(dateTo ?? "");

        // GTotal is the first non-zero of the three totals, or 0 when all are zero or null.
        string sql = $@" SELECT j.`moredetails` AS 'moredetails',
                COALESCE(NULLIF({Gv("sales_items")}, 0), NULLIF({Gv("orders")}, 0), NULLIF({Gv("estimate")}, 0), 0) AS 'GTotal'
                FROM `jobcard` j
                WHERE COALESCE(j.`moredetails`->>'$.disable','') != 'true'
                  AND (STR_TO_DATE(j.`moredetails`->>'$.date','%Y-%m-%d') BETWEEN '{safeFrom}' AND '{safeTo}')
                  AND NOT ({types})";

        // Cache technician names once per call.
        var staffNames = new Dictionary<string, string>();

        await foreach (var (id, fname) in PelbeVanDb.MySQLStreamAsync(
            "SELECT `idstaff_register`, `fname_staff` FROM `staff_register`",
            r => (
                r["idstaff_register"] is DBNull ? "" : r["idstaff_register"].ToString() ?? "",
                r["fname_staff"] is DBNull ? "" : r["fname_staff"].ToString() ?? "")))
        {
            // A duplicate id keeps the last name read; DBNull values become empty strings.
            staffNames[id] = fname;
        }


        // Numbering continues from rows already in the list, so repeated calls keep serial numbers
        // unique; with 3 existing rows the first match here gets "4".
        int i = reportModel.TechnisionList.Count;


        await foreach (var (md, gTotal) in PelbeVanDb.MySQLStreamAsync(sql, r => (
            ZendeRixHelper.TryDeserialize<JobCardMain>(r.GetString("moredetails")),
            r.GetDouble("GTotal"))))
        {
            // Rows whose JSON cannot be deserialized are skipped.
            if (md == null)
                continue;

            var staff = md.JobCardMd?.Data?.FirstOrDefault(x =>
                string.Equals(x.UiType, "ComboBox", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase));

            // Without a stored id, the value of the first Staff combo box on the card is used.
            string techId = !string.IsNullOrWhiteSpace(md.TechnisionId)
                ? md.TechnisionId
                : staff?.val ?? "";

            // Falls back to the staff register name, then to the id itself, so an id missing from
            // the register still gives a non-empty name.
            string techName = !string.IsNullOrWhiteSpace(md.TechnisionName)
                ? md.TechnisionName
                : staffNames.TryGetValue(techId, out var n) ? n : techId;

            // Skip if technician has no identifiable name.
            if (string.IsNullOrWhiteSpace(techName))
                continue;

            if (!technician.Matches(techId, techName))
                continue;


            // A customer id takes precedence; the name is only a case-insensitive substring test
            // when no id is set.
            if (!string.IsNullOrEmpty(m.CustomerId) && md.cusid != m.CustomerId)
                continue;
            if (string.IsNullOrEmpty(m.CustomerId) && !string.IsNullOrWhiteSpace(m.CustomerName) &&
                !(md.cusName ?? "").Contains(m.CustomerName.Trim(), StringComparison.OrdinalIgnoreCase))
                continue;

            // Stamp normalized technician fields (ViewTab / Print read these first)
            md.TechnisionId = techId;
            md.TechnisionName = techName;
            md.slno=(++i).ToString();
            md.GTotal = gTotal;


            reportModel.AddTechnisionList(md.ShallowCopy());
        }
    }


        public static async Task LoadChekinHIstory(RFIDCheckinHistoryVM mainDatas)
        {
            try
            {
                var FrDt = mainDatas.FromDate.ToString("yyyy-MM-dd");
                var TDt = mainDatas.ToDate.ToString("yyyy-MM-dd");
                var type = mainDatas.Type;
                mainDatas.InvList.Clear();
                // json_table turns each booking slot in moredetails into its own row, so an
                // invoice with several slots in the range is listed and reloaded once per slot.
                // `start` is cut to a day, so both dates are included.
                var sqlquery = "SELECT * FROM( \r\n" + //
                            "    SELECT InvoiceNo, CosName, invoicetype, date_format(j.`start`,'%Y-%m-%d') as 'start', 'sales_items' as 'table' FROM sales_items, json_table(CASE WHEN JSON_VALID(moredetails) THEN\r\n" + //
                            "    moredetails->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(40) PATH '$.start'))j\r\n" + //
                            "    UNION ALL\r\n" + //
                            "    SELECT InvoiceNo, CosName, invoicetype, date_format(j.`start`,'%Y-%m-%d') as 'start', 'orders' as 'table' FROM orders, json_table(CASE WHEN JSON_VALID(moredetails) THEN\r\n" + //
                            "    moredetails->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(40) PATH '$.start'))j\r\n" + //
                            ")x WHERE (`start` between '" + FrDt + "' and '" + TDt + "');";



                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqlquery, r => new CheckinHistoryRow
                {
                    InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"]!.ToString()!,
                    InvoiceType = r["invoicetype"] is DBNull ? "" : r["invoicetype"]!.ToString()!,
                    Table = r["table"] is DBNull ? "" : r["table"]!.ToString()!
                }))
                {
                    // mainDatas.InvoiceDtx is reused as a scratch object that LoadInvoiceSingle
                    // clears and refills on every row, so a DeepCopy must be stored rather than
                    // the object itself.
                    await LoadInvoiceSingle(mainDatas.InvoiceDtx, row.InvoiceNo, row.InvoiceType, row.Table);
                    mainDatas.AddInvoiceMain(mainDatas.InvoiceDtx.DeepCopy());
                }

                // Type "1" keeps invoices where at least one item has check-ins; any other value
                // keeps invoices where at least one item has none. An invoice holding both kinds
                // appears under either type.
                if (type == "1")
                {
                    mainDatas.InvoiceMainList = mainDatas.InvList.Where(x => x.Data.Any(z => z.moreDetails.bookingX.chk.Count > 0)).ToList();
                }
                else
                {
                    mainDatas.InvoiceMainList = mainDatas.InvList.Where(x => x.Data.Any(z => z.moreDetails.bookingX.chk.Count == 0)).ToList();
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE($"{ex.Message}");
            }
        }

        /// <summary>
        /// There is no try/catch here, so query errors reach the caller.
        /// </summary>
        public static async Task ReprintInvoiceDataLoad(ReprintList reprint, DateTime date, string searchText = "")
        {
            string searchSql = MySqlConnector.MySqlHelper.EscapeString(searchText ?? "");
            // Search text replaces the date filter, matching any part of the invoice number or the
            // customer name.
            string whr = string.IsNullOrWhiteSpace(searchText) ? $"where `Date`= '{date.ToString("yyyy-MM-dd")}'" :  $"where `InvoiceNo` LIKE '%{searchSql}%' OR CosName LIKE '%{searchSql}%'"  ;
            // Closed rows come from sales_items, with the stored bill JSON as print. UnClosed rows
            // come from sales_items_temp with an empty print. Totals are rounded to whole units.
            // Sorting uses only the digits of the number, so INV-9 (9) comes before INV-12 (12).
            var sqlquery = $"select * FROM (SELECT InvoiceNo,CosName as 'Customer',ROUND(sum(GTotal)) as Total,'Closed' as 'c',COALESCE(m.moredetails->>'$.Orderx.BillJson', '') as 'print'  FROM `sales_items` s left outer join moredetails m on m.RefNo = s.InvoiceNo AND s.invoicetype=m.`mode` AND m.`Table` = 'sales_items' {whr}   group by `InvoiceNo` union all SELECT InvoiceNo,CosName as 'Customer',ROUND(sum(GTotal)) as Total,'UnClosed' as 'c','' FROM `sales_items_temp`  {whr}  group by `InvoiceNo`)x ORDER BY CAST(REGEXP_REPLACE(InvoiceNo, '[^0-9]', '') AS UNSIGNED);";
            reprint.DataRePrint.Clear();
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sqlquery, r => new Reprintmodel
            {
                InvoiceNo = r.GetString("InvoiceNo"),
                Customer = r.GetString("Customer"),
                Total = r.GetDouble("Total"),
                c = r.GetString("c"),
                print = r.GetString("print")
            }))
            {
               
                ReprintData reprintdata = new ReprintData();
                reprintdata.InvoiceNo = row.InvoiceNo.ToString() ?? string.Empty;
                reprintdata.Customer = row.Customer.ToString() ?? string.Empty;
                reprintdata.Total = ((row.Total.ToString() ?? "0")).ToDouble();
                reprintdata.c = row.c.ToString() ?? string.Empty;
                reprintdata.printer = row.print.ToString() ?? string.Empty;
                // The source table is derived from the Closed/UnClosed label the query sets.
                reprintdata.Table = reprintdata.c == "UnClosed" ? "sales_items_temp" : "sales_items";
                reprint.DataRePrint.Add(reprintdata.ShallowCopy());
             
            }
        }


        public static void ShowSplitWindow(InvoiceMainDatas _InvoiceDtx)
        {
            PelbeVanInvoiceHelper2.GetService().ShowSplitOrder(_InvoiceDtx);
            // The split works on a copy, so the open bill is unchanged until SaveSplitOrders runs.
            _InvoiceDtx.VM.tempMainData = _InvoiceDtx.DeepCopy();
            _InvoiceDtx.VM.tempMainData.ClearSplitOrders();
            // All is used as a loop here. The lambda always returns true, so every item is
            // visited.
            _InvoiceDtx.VM.tempMainData.Data.All(x =>
            {
                x.Reload_qtySplit();
                return true;
            });
        }



        public static async Task SaveSplitOrders(InvoiceMainDatas _InvoiceDtx)
        {
            // Nothing is saved when there are no splits or every split is empty.
            if (_InvoiceDtx.VM.tempMainData.SplitOrders.Count() == 0) { return; };
            if (_InvoiceDtx.VM.tempMainData.SplitOrders.SelectMany(x => x.Data).Any() == false) { return; };


            foreach (var item in _InvoiceDtx.VM.tempMainData.SplitOrders.Where(x => x.Data.Any()))
            {
                item.invPay.Dispose();
                item.invPay.Payee = item.Customerx.cosid;
                item.convertedFromOrder = false;
                item.Orderx.History.Clear();
                // Each split gets its own new invoice number, used for both KotNo and invvvtxt.
                item.Orderx.KotNo = item.invvvtxt = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoC, true);
                item.Date = DateTime.Today.ToString("yyyy-MM-dd");
                item.Orderx.OrderTime = "";
                item.BillMode = _InvoiceDtx.BillMode;
                item.BillFormat = _InvoiceDtx.BillFormat;
                await savePosBill(item, true, false);
            }

            // Lines moved out completely have qty 0 and are dropped. If nothing is left, the
            // original order is cancelled instead of saved.
            _InvoiceDtx.VM.tempMainData.Data.Remove(x => x.qty == 0);
            _InvoiceDtx.VM.tempMainData.inputchenge();
            _InvoiceDtx.VM.tempMainData.convertedFromOrder = false;

            if (_InvoiceDtx.VM.tempMainData.Data.Any())
            {
                await savePosBill(_InvoiceDtx.VM.tempMainData, true, false);
            }
            else
            {
                await CancelOrder(_InvoiceDtx.VM.tempMainData, _InvoiceDtx.VM.tempMainData.InvoiceNo);
            }


            // Both the work copy and the open bill are cleared, then the order list is reloaded.
            _InvoiceDtx.VM.tempMainData.Dispose();
            _InvoiceDtx.Dispose();
            _InvoiceDtx.UI.ShowOrderList = true;
            SalesModelStatic._curOrders.ordertypex.Clear();
            await SalesModelStatic._curOrders.LoadOrderList();
        }

        public static void SelInterState(InvoiceMainDatas _InvoiceDtx)
        {
            // The state is taken from the first two characters of a GSTIN; e.g. prefixes 32 and 29
            // differ, so the sale is interstate. A GSTIN shorter than two characters throws here.
            if (!string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN))
            {
                if (PelbevanPref._govRules.gstinInfo.userInfo.Gstin.Substring(0, 2) != _InvoiceDtx.Customerx.GSTIN.Substring(0, 2))
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
                else
                {
                    _InvoiceDtx.Shipmentx.Interstate = false;
                }
            }
            else if (!string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) && string.IsNullOrEmpty(_InvoiceDtx.Customerx.statecode))
            {
                _InvoiceDtx.Shipmentx.Interstate = false;
            }
            else if (string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && !string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Stcd) && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN))
            {
                if (PelbevanPref._govRules.gstinInfo.userInfo.Stcd != _InvoiceDtx.Customerx.GSTIN.Substring(0, 2))
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
                else
                {
                    _InvoiceDtx.Shipmentx.Interstate = false;
                }
            }
            else if (string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.statecode))
            {
                // An empty shop state code counts as intrastate.
                if (!string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Stcd) && PelbevanPref._govRules.gstinInfo.userInfo.Stcd != _InvoiceDtx.Customerx.statecode)
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
                else
                {
                    _InvoiceDtx.Shipmentx.Interstate = false;
                }
            }
            else if (!string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Gstin) && string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.statecode))
            {
                if ((string.IsNullOrEmpty(PelbevanPref._govRules.gstinInfo.userInfo.Stcd) ? PelbevanPref._govRules.gstinInfo.userInfo.Gstin.Substring(0, 2) : PelbevanPref._govRules.gstinInfo.userInfo.Stcd) != _InvoiceDtx.Customerx.statecode)
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
                else
                {
                    // If no branch matches, e.g. the shop has neither GSTIN nor Stcd, Interstate
                    // keeps its previous value.
                    _InvoiceDtx.Shipmentx.Interstate = false;
                }
            }

        }

        
        
        public static void SetSupplyType(InvoiceMainDatas _InvoiceDtx, bool forceCheck = false)
        {
            // ZeroTax is reset before the early returns, so it is cleared even when nothing else
            // changes.
            PelbevanPref._runtime.ZeroTax = false;

            if (_InvoiceDtx == null) return;

            if (!_InvoiceDtx.UI.salesSettings.AutoSupTyp && !forceCheck) return;

            // Only an exact empty GSTIN gives B2C. A null GSTIN takes the B2B branch.
            if (_InvoiceDtx.Customerx.GSTIN == "")
            {
                _InvoiceDtx.Shipmentx.SupTyp = "B2C";
            }
            else
            {
                _InvoiceDtx.Shipmentx.SupTyp = "B2B";
                SelInterState(_InvoiceDtx);
            }


            // Export and SEZ override B2B/B2C. XDue picks the without-payment variant (WOP),
            // otherwise WP.
            if (_InvoiceDtx.Shipmentx.ExportInv)
            {

                if (_InvoiceDtx.Shipmentx.DeemedExp)
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "DEXP";
                }
                else if (_InvoiceDtx.invPay.XDue)
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "EXPWOP";
                }
                else
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "EXPWP";
                }

                // Only exports set ZeroTax; SEZ supplies leave it false.
                PelbevanPref._runtime.ZeroTax = true;
                if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN))
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
            }
            else if (_InvoiceDtx.Shipmentx.SEZ)
            {
                if (_InvoiceDtx.invPay.XDue)
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "SEZWOP";
                }
                else
                {
                    _InvoiceDtx.Shipmentx.SupTyp = "SEZWP";
                }


                if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN))
                {
                    _InvoiceDtx.Shipmentx.Interstate = true;
                }
            }
            // Totals are recalculated because the supply type and interstate flag may have
            // changed.
            _InvoiceDtx.inputchenge();
        }

        

        
        
        public static async Task<bool> EmailInvoice(InvoiceMainDatas _InvoiceDtx,string emailAddress)
        {

            if (!SettingsModel._PelbevanSet.EmailEnable)
            {
                return false;
            }
          
            if (string.IsNullOrWhiteSpace(emailAddress)) { return false; }


            // The email is sent only when sentEmail is set. These early returns leave
            // IsEmailSending untouched.
            if (!_InvoiceDtx.sentEmail) { return false; }
           
            _InvoiceDtx.IsEmailSending = true;

            string subject = "Invoice " + _InvoiceDtx.InvoiceNo + " from " + SettingsModel._PelbevanSet.ShopName;
            string greetings = SettingsModel._PelbevanSet.ShopName + "\nRef# " + _InvoiceDtx.InvoiceNo;
            if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.EmailGreetings))
            {

                greetings = greetings + "\n" + SettingsModel._PelbevanSet.EmailGreetings;
            }
            else if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.WhatappGreetings))
            {
                greetings = greetings + "\n" + SettingsModel._PelbevanSet.WhatappGreetings;
            }



            _InvoiceDtx.EmailStatus = "Email Sending...";


            string queueName = "Invoice " + _InvoiceDtx.InvoiceNo + " → " + (_InvoiceDtx.Customerx?.cosname ?? "").Trim();
            // The job is queued before the print-method check, so a wrong PrintMethod still leaves
            // a failed entry in the queue.
            var queueJob = SendQueueService.Enqueue( SendJobChannel.Email, emailAddress, queueName );

            if (SettingsModel._PelbevanSet.PrintMethod.ToLower() != "document")
            {
                _InvoiceDtx.EmailStatus = "Email requires PrintMethod = 'document'.";
                _InvoiceDtx.IsEmailSending = false;
                SendQueueService.MarkFailed( queueJob, _InvoiceDtx.EmailStatus );
                return false;
            }

            string pdfBase64 = await PrintAndCapturePdfBase64Async(async () =>
                {
                    if (_InvoiceDtx.Table == "orders")
                        {
                            // Orders in BookOrder, SalesOrder or PosOrder mode print with the
                            // Order layout. Everything else uses the bill's own BillFormat.
                            if (_InvoiceDtx.BillMode == BillMode.BookOrder || (_InvoiceDtx.BillMode == BillMode.SalesOrder || _InvoiceDtx.BillMode == BillMode.PosOrder))
                            {
                                await PrintBulid.PrintCoreBill("Order",
                                                                   "",
                                                                   _InvoiceDtx.Table,
                                                                   _InvoiceDtx.InvoiceNo, true, false);
                            }
                            else
                            {
                                await PrintBulid.PrintCoreBill(_InvoiceDtx.BillFormat, "",
                                                                   _InvoiceDtx.Table,
                                                                   _InvoiceDtx.InvoiceNo, true, false);
                            }
                        }
                        else
                        {
                            await PrintBulid.PrintCoreBill(_InvoiceDtx.BillFormat, "",
                                                                   _InvoiceDtx.Table,
                                                                   _InvoiceDtx.InvoiceNo, true, false);
                        }


                }
            );


            // Every failure path clears IsEmailSending and marks the queued job failed, so the UI
            // and the queue agree.
            if (string.IsNullOrEmpty(pdfBase64))
            {
                _InvoiceDtx.EmailStatus = "Failed to build invoice PDF.";
                _InvoiceDtx.IsEmailSending = false;
                SendQueueService.MarkFailed( queueJob, _InvoiceDtx.EmailStatus );
                return false;
            }

            SendQueueService.MarkSending( queueJob );
            // Gives "address, city", or only the city when the address is empty.
            string cusnameax = _InvoiceDtx.Customerx.CusAddress == "" ? "" : _InvoiceDtx.Customerx.CusAddress + ", ";
            cusnameax = cusnameax + _InvoiceDtx.Customerx.CusCity;
            var emailResult =  await EmailHelper.SendInvoiceEmailAsync(
                    emailAddress,
                    subject,
                    greetings,
                    pdfBase64,
                    _InvoiceDtx.InvoiceNo,
                    _InvoiceDtx.Customerx.cosname,
                    cusnameax
                );

            bool ok = emailResult.IsSuccess;
            _InvoiceDtx.EmailStatus = emailResult.Message;
            if (ok)
            {
                _InvoiceDtx.EmailStatus = "Email Sent!";
                SendQueueService.MarkSent( queueJob );
            }
                
            else
            {
                // The sender's message is kept on failure unless it is empty or still the sending
                // placeholder.
                if (string.IsNullOrEmpty(_InvoiceDtx.EmailStatus) || _InvoiceDtx.EmailStatus == "Email Sending...")
                {
                    _InvoiceDtx.EmailStatus = "Email Failed.";
                }
                SendQueueService.MarkFailed( queueJob, _InvoiceDtx.EmailStatus );
            }
            

            _InvoiceDtx.IsEmailSending = false;
            return ok;
        }

        /// <summary>
        /// Builds one SQL batch for the invoice and returns it unexecuted. The only statements run
        /// here are the SELECTs for existing moredetails and the biller's staff_id. BillCash sums
        /// payment rows credited to the payee and BillBank sums rows debited to the payee. Both
        /// stay 0 when there is no payee.
        /// </summary>
        public static async Task<(string sql, double BillCash, double BillBank)> CreateAccountTransaction(InvoiceMainDatas _InvoiceDtx)
        {
            string sql = "";
            double totalBillCash = 0;
            double totalBillBank = 0;
            var accMore = new AccTransMoreDetails();
            string payee = _InvoiceDtx.invPay?.Payee ?? ""; // The debtor (customer)
            // A payee of "0" counts as no payee.
            bool HasPayee = !string.IsNullOrEmpty(payee) && payee != "0";
            // Particular of the voucher
            string part = (_InvoiceDtx.Orderx?.BookingDetailstxt ?? "").Trim();
            // Additional(Appended) text to particular
            string particularText = "Invoice"; // Booking Advance Deposit, Job advance deposit, Sales Advance Deposit, Customer Advance
            // Stored in PelbevanRef and used to find this invoice's rows when it is edited.
            string invMode = "Invoice";  // Used in deleting login table

            // It denotes whether to save the account transaction or not
            // For Booking, Job, Sales advance, customer advance, this will be false
            // other times should be true;
            bool IsSaveAcctrans = true;

            // Decide Transaction types
            if (_InvoiceDtx.BillMode == BillMode.Return)    // Return Invoice
            {
                particularText = "ReturnInvoice";
                invMode = "ReturnInvoice"; // Used in deleting earlier invoice login table
            }
            else if (_InvoiceDtx.BillMode == BillMode.SalesOrder || _InvoiceDtx.BillMode == BillMode.PosOrder ||
                   (_InvoiceDtx.BillMode == BillMode.JobCard && (_InvoiceDtx.Table == "orders" || _InvoiceDtx.Table == "estimate")) ||
                   _InvoiceDtx.BillMode == BillMode.BookOrder)
            {
                part = $"Advance amount";
                invMode = _InvoiceDtx.BillMode.ToString();
                particularText = "Order"; //Booking Advance Deposit, Job advance deposit, Sales Advance Deposit
                // Not to save "acctransaction" if there is no advance receipts
                if (!_InvoiceDtx.invPay.XPart) IsSaveAcctrans = false;
                else if (_InvoiceDtx.invPay.TAdv <= 0) IsSaveAcctrans = false;
                else HasPayee = true;
            }
            else if (_InvoiceDtx.Table == "orders") // Receipt against Job/Advance(Order), 
            {
                particularText = "Order"; //Job advance deposit, Sales Advance Deposit
                invMode = _InvoiceDtx.BillMode.ToString();
                // Not to save "acctransaction" if there is no advance receipts
                if (!_InvoiceDtx.invPay.XPart) IsSaveAcctrans = false;
                else if (_InvoiceDtx.invPay.TAdv <= 0) IsSaveAcctrans = false;
                else HasPayee = true;
            }

            //Where to delete other details in accounttransaction
            string findin = _InvoiceDtx.BillMode == BillMode.Return ?
                    "'ReturnInvoice','Invoice','wallet'" : $"'{invMode}','wallet'";

            // Escaped once here and reused inside quoted SQL values below.
            string invoiceNo = PelbeVanDb.MEs($"{_InvoiceDtx.InvoiceNo}");

            // The DELETE comes first in the batch so an edited invoice's rows are removed before
            // the new ones are inserted. Only rows of Type particularText or Roundoff are removed;
            // other types with the same Reference stay.
            string delete = _InvoiceDtx.editing == false ? "" :
                    $"DELETE FROM `acctransaction` WHERE `Reference` =  '{invoiceNo}' and `PelbevanRef` IN ({findin}) AND `Type` IN ('{particularText}' , 'Roundoff'); ";

            sql = delete;

            accMore.centres = _InvoiceDtx.Orderx.cost_center;

            if (_InvoiceDtx.editing)
            {
                // This SELECT runs now, but the DELETE above runs only when the batch runs, so the
                // saved user and cheque history are read before their row is replaced. The fields
                // set below then overwrite the loaded ones.
                var acctrans = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM `acctransaction` WHERE `Reference`= '{invoiceNo}' and `PelbevanRef` IN ({findin}) AND `Type` = '{particularText}' LIMIT 1; ");
                if (ZendeRixHelper.IsValidJson(acctrans))
                {
                    accMore = Newtonsoft.Json.JsonConvert.DeserializeObject<AccTransMoreDetails>(acctrans);
                }
                else
                {
                    accMore.user = PelbevanPref._runtime.LoginData.userId;
                }
            }
            else
            {
                accMore.user = PelbevanPref._runtime.LoginData.userId;
            }

            if (_InvoiceDtx.invPay.ConvRate != 1)

            {
                accMore.ConvertRate = _InvoiceDtx.invPay.ConvRate;
                accMore.ConvertMarket = _InvoiceDtx.invPay.ConvMarket;
                accMore.ConvertTo = _InvoiceDtx.invPay.ConvCurrency;
                accMore.ConvertFrom = _InvoiceDtx.invPay.BaseCurrency;
                // Decimals come from the digit count of NumberToBasic minus one. For example, 100
                // has 3 digits, so 2 decimals. With no currency data the result is 3 - 1 = 2.
                accMore.ConvertRound = (_InvoiceDtx.invPay.Conv?.Currency?.NumberToBasic.ToString().Length ?? 3) - 1;
            }



            if (_InvoiceDtx.invPay.XBank)
            {
                accMore.ChequeNumb = _InvoiceDtx.invPay.ChequeNumber ?? string.Empty;
                accMore.TrxNumber = _InvoiceDtx.invPay.TrxNo ?? string.Empty;
                accMore.Mode = _InvoiceDtx.invPay.PaymentMethod ?? string.Empty;
                if (string.Equals(_InvoiceDtx.invPay.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                {
                    accMore.chqremark = _InvoiceDtx.invPay.ChequeRemark ?? string.Empty;
                    accMore.CheqStatus = !string.IsNullOrWhiteSpace(_InvoiceDtx.invPay.SelectedChequeStatus)
                        ? _InvoiceDtx.invPay.SelectedChequeStatus
                        : ChequeStatus.Issued.ToString();
                    accMore.user = PelbevanPref._runtime.LoginData.userId;
                    // Editing a cheque adds another history entry to the list loaded from the
                    // stored row; entries are never replaced.
                    accMore.CheqStatusList ??= new System.Collections.Generic.List<statusHistory>();
                    accMore.CheqStatusList.Add(new statusHistory
                    {
                        CheqStatus = accMore.CheqStatus,
                        user = accMore.user,
                        Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == accMore.user)?.StaffName ?? accMore.user,
                        remark = accMore.chqremark,
                        changedate = _InvoiceDtx.invPay.StatusEditDate ?? DateTime.Today
                    });
                }
                else
                {
                    accMore.CheqStatus = string.Empty;
                    accMore.chqremark = string.Empty;
                }
            }


            // Serialized once here. Later changes to accMore do not reach this string, and split
            // bank payments serialize their own copy.
            string moredetails = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings));

            // Card fee is part of the amount collected. For example, totalSumRound 100 plus
            // cardFeeAmt 2 gives 102.
            double totalCash = _InvoiceDtx.totalSumRound + _InvoiceDtx.Shipmentx.cardFeeAmt;

            // Points for Customer Loyalty Card booking or not loyalty mode
            if (PelbevanPref._SalesPoint.isActive &&
                _InvoiceDtx.BillMode != BillMode.Return &&
                !string.IsNullOrEmpty(_InvoiceDtx.Customerx.cosid) &&
                _InvoiceDtx.totalSumRound >= PelbevanPref._SalesPoint.MinSales &&
                _InvoiceDtx.Table != "estimate" && _InvoiceDtx.Table != "orders" &&
                _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                if (!PelbevanPref._orgRules.LoyaltyCardOnly || _InvoiceDtx.Customerx.HasLoyaltyCard)
                {
                    // The earlier points row is deleted before inserting, so a re-save leaves one
                    // row per invoice narration.
                    if (_InvoiceDtx.Orderx.Points != 0)
                        sql += $" DELETE FROM `customerpoint` WHERE `narration` = '{invoiceNo}'; " +
                            $"INSERT INTO `customerpoint` (`biller`, `amount`, `cusid`, `date`,  `narration`, `giftcardno`) VALUES ('{PelbeVanDb.MEs(PelbevanPref._runtime.LoginData.userId ?? "")}','{_InvoiceDtx.Orderx.Points}','{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '{invoiceNo}', '{PelbeVanDb.MEs(_InvoiceDtx.Customerx.loyalityid ?? "")}'); ";
                }
                else if (_InvoiceDtx.editing)
                {
                    // The customer no longer qualifies for loyalty points, so an edit removes
                    // points saved earlier.
                    sql += $" DELETE FROM `customerpoint` WHERE `narration` = '{invoiceNo}'; ";
                }
            }

            // Points for Staff/biller commission 
            // Queued once, by whichever commission block below runs first, so a resave replaces
            // the invoice's agentac rows instead of adding to them.
            string clearAgentac = $" DELETE FROM agentac WHERE `InvoiceNo` = '{invoiceNo}'; ";
            if (PelbevanPref._orgRules.StaffCommision.IsActive &&
                _InvoiceDtx.BillMode != BillMode.Return &&
                _InvoiceDtx.InvoiceTotalSum >= PelbevanPref._orgRules.StaffCommision.MinSale &&
                _InvoiceDtx.Orderx.BillerPoints != 0 &&
                _InvoiceDtx.Table != "estimate" && _InvoiceDtx.Table != "orders" &&
                _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                var commission = new SalesPointMoredetails();
                // Booking or Pos
                string billerId = PelbevanPref._runtime.LoginData.userId;

                // An edit keeps the original biller instead of the current login.
                if (_InvoiceDtx.editing) billerId = _InvoiceDtx.BillerId;

                // agentac.Agent holds the staff_id of that login, not the login id itself.
                string staff_id = $"SELECT staff_id FROM login WHERE `id` = '{PelbeVanDb.MEs(billerId ?? "")}'";
                staff_id = await PelbeVanDb.MySQLStringAsync(staff_id);

                commission.CusId = _InvoiceDtx.Customerx.cosid;
                commission.Mode = "Biller";
                commission.BillerId = billerId;
                string moredetails1 = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(commission, ZendeRixHelper.JsonSettings));
                //  biller id changed from login id to staffid
                double thecoms = Math.Round(_InvoiceDtx.InvoiceTotalSum * PelbevanPref._orgRules.StaffCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                sql += clearAgentac;
                clearAgentac = "";

                sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) \r\n"
                          + $"VALUES('{PelbeVanDb.MEs(staff_id ?? "")}', '{_InvoiceDtx.Orderx.BillerPoints}', '{thecoms}','{invoiceNo}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{moredetails1}'); ";

                commission.Dispose();
            }


            // booking Advanc to booking Agent or to all or to each item specific

            if (PelbevanPref._orgRules.AgentCommision.IsActive &&
                _InvoiceDtx.BillMode != BillMode.Return &&
                !string.IsNullOrEmpty(_InvoiceDtx.Orderx.BookingAgent) &&
                _InvoiceDtx.InvoiceTotalSum >= PelbevanPref._orgRules.AgentCommision.MinSale &&
                _InvoiceDtx.Orderx.AgentPoints != 0 &&
                _InvoiceDtx.Table != "estimate" && _InvoiceDtx.Table != "orders" &&
                _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                var commission = new SalesPointMoredetails();
                // Booking or Pos
                string billerId = PelbevanPref._runtime.LoginData.userId;

                if (_InvoiceDtx.editing) billerId = _InvoiceDtx.BillerId;


                commission.CusId = _InvoiceDtx.Customerx.cosid;
                commission.Mode = "Agent";
                commission.BillerId = billerId;
                string moredetails1 = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(commission, ZendeRixHelper.JsonSettings));
                double theComs = Math.Round(_InvoiceDtx.InvoiceTotalSum * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                sql += clearAgentac;
                // booking agent item wise assigned

                // if items with specific booking agents assigned
                if (_InvoiceDtx.Data.Any(x => !string.IsNullOrEmpty(x.moreDetails.AgentId) && !string.Equals(x.moreDetails.AgentId, "All", StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var item in _InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.AgentId) && !string.Equals(x.moreDetails.AgentId, "All", StringComparison.OrdinalIgnoreCase)))
                    {
                        // RCM uses the discounted item total; otherwise the item total.
                        double thecoms = _InvoiceDtx.Shipmentx.RCM ?
                             Math.Round(item.TotalWithDiscount * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) :
                             Math.Round(item.total * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                        sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) VALUES('{PelbeVanDb.MEs(item.moreDetails.AgentId ?? "")}', '{_InvoiceDtx.Orderx.AgentPoints}', '{thecoms}','{invoiceNo}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{moredetails1}'); ";

                    }
                }
                else
                {
                    // booking agent default common
                    sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) VALUES('{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent ?? "")}', '{_InvoiceDtx.Orderx.AgentPoints}', '{theComs}','{invoiceNo}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{moredetails1}'); ";
                }

                commission.Dispose();
            }


            // Order modes and the orders table carry no round-off row.
            if (_InvoiceDtx.Shipmentx.roundoff != 0 && (_InvoiceDtx.BillMode != BillMode.PosOrder &&
                _InvoiceDtx.BillMode != BillMode.SalesOrder && _InvoiceDtx.BillMode != BillMode.BookOrder &&
                 _InvoiceDtx.Table != "orders"))
            {
                double roundofval = Math.Round(_InvoiceDtx.Shipmentx.roundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                // Amount is always stored positive. A positive round-off credits the customer, and
                // a negative one swaps the accounts and negates. For example, -0.3 is stored as
                // 0.3.
                if (_InvoiceDtx.Shipmentx.roundoff > 0)
                    sql += $"INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}','-4', '{roundofval}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '','{invoiceNo}','{invMode}','Roundoff','{moredetails}','{PelbeVanDb.MEs(part)}'); ";
                else
                    sql += $"INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('-4','{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}', '{roundofval * -1}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '','{invoiceNo}','{invMode}','Roundoff','{moredetails}','{PelbeVanDb.MEs(part)}'); ";
            }



            // Deletes, points, commissions and round-off built above are still returned when no
            // payment voucher is written.
            if (!IsSaveAcctrans)
                return (sql, totalBillCash, totalBillBank);


            var listInvPay = new List<InvPayLoop>();

            // To calculate invoice Total payment(Not refund). As it will be debited before all account operation, 
            bool HasInvoiceSum = false;
            // Return Invoice
            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                // HasInvoiceSum true means the full bill is already covered by the rows added.
                // Later blocks add balance-to-customer or wallet rows only when it is false.
                HasInvoiceSum = true;

                // Have to debit in yearly balance, even it is transferred to wallet

                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.totalSum != 0)
                {
                    // Return totals can be negative, so the absolute amount is passed on for the
                    // refund.
                    double invoiceTotalDebit = Math.Abs(totalCash);
                    double invoiceRefund = PelbeVanReturnSettlement.ResolveRefundAmount(_InvoiceDtx, invoiceTotalDebit);

                    if (invoiceRefund != 0)
                    {
                        // With no return account, or with "0", the refund is tagged Cash. An empty
                        // account is stored as "0".
                        string acc_cr_id = string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) || _InvoiceDtx.Orderx.RtnAcc == "0"
                            ? "Cash"
                            : "Bank";
                        string acc_dr_id = string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc)
                            ? "0"
                            : _InvoiceDtx.Orderx.RtnAcc;

                        var customerForAcc = HasPayee ? payee : ""; //payer
                        sql += $"INSERT INTO `acctransaction` (`AccountDr`,`AccountCr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('{PelbeVanDb.MEs(acc_dr_id ?? "")}','{PelbeVanDb.MEs(customerForAcc ?? "")}', '{invoiceRefund}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '{acc_cr_id}','{invoiceNo}','{invMode}','{particularText}','{moredetails}','{PelbeVanDb.MEs(part)}'); ";
                        // The refund adds to BillCash only when there is a payee.
                        if (HasPayee) totalBillCash += invoiceRefund;
                    }
                }
            }
            else if (_InvoiceDtx.invPay.XCash)
            {
                HasInvoiceSum = true;     // cash

                // With a part due, only the cash actually paid is debited.
                if (_InvoiceDtx.invPay.UsePartDue && _InvoiceDtx.invPay.calcDue != 0)
                {
                    // PB vch
                    // Debit part due
                    listInvPay.Add(new InvPayLoop
                    {
                        AccountDr = _InvoiceDtx.invPay.Payee,
                        AccountCr = "0",
                        Amount = _InvoiceDtx.invPay.cash,
                        ccc = "Cash",
                        Particular = part
                    });

                }
                else
                {

                    // PB vch
                    // Debit Dr Inv amount
                    if (_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.HasPayee)
                    {
                        listInvPay.Add(new InvPayLoop
                        {
                            AccountDr = _InvoiceDtx.invPay.Payee,
                            AccountCr = "0",
                            Amount = _InvoiceDtx.invPay.TCash,
                            ccc = "Cash",
                            Particular = part
                        });
                    }
                    else
                    {
                        listInvPay.Add(new InvPayLoop
                        {
                            AccountDr = _InvoiceDtx.invPay.Payee,
                            AccountCr = "0",
                            Amount = totalCash,
                            ccc = "Cash",
                            Particular = part
                        });
                        // Cash over the bill goes to the wallet. For example, TCash 500 against
                        // totalCash 420 credits 80.
                        if (_InvoiceDtx.invPay.toWallet && !string.IsNullOrEmpty(_InvoiceDtx.invPay.Payee))
                        {
                            // Debit wallet amount
                            listInvPay.Add(new InvPayLoop
                            {
                                AccountDr = "0",
                                AccountCr = _InvoiceDtx.invPay.Payee,
                                Amount = _InvoiceDtx.invPay.TCash - totalCash,
                                ccc = "Cash",
                                Particular = "Balance to wallet"
                            });
                        }
                    }
                }

                // if invoice amount is negative then should not debit bill amount. Debit plugged balance amount.(In case of customer combining)
                if (_InvoiceDtx.totalSumRound < 0 && _InvoiceDtx.invPay.HasPayee)
                {
                    // A negative bill with a payee (combined customer) is settled through the
                    // balance entries below instead of a bill debit.
                    HasInvoiceSum = false;
                }
            }
            else if (_InvoiceDtx.invPay.XDue)
            {
                // A due sale writes no payment voucher.
                return (sql, totalBillCash, totalBillBank);
            }
            else if (_InvoiceDtx.invPay.XCard)
            {
                HasInvoiceSum = true;     // cash
                // PB vch
                listInvPay.Add(new InvPayLoop
                {
                    AccountDr = _InvoiceDtx.invPay.Payee,
                    AccountCr = "-2",
                    Amount = totalCash,
                    ccc = "Card",
                    Particular = part
                });
            }
            else if (_InvoiceDtx.invPay.XUPI)
            {
                HasInvoiceSum = true;     // cash
                // PB vch
                listInvPay.Add(new InvPayLoop
                {
                    AccountDr = _InvoiceDtx.invPay.Payee,
                    AccountCr = "-2",
                    Amount = totalCash,
                    ccc = "UPI",
                    Particular = part
                });
            }
            else if (_InvoiceDtx.invPay.XBank)
            {
                HasInvoiceSum = true;     // cash
                // PB vch
                string chqdate = _InvoiceDtx.invPay.ChequeDate?.Date.ToString("yyyy-MM-dd") ?? "";
                string trdate = _InvoiceDtx.invPay.TrxDate?.Date.ToString("yyyy-MM-dd") ?? "";
                listInvPay.Add(new InvPayLoop
                {
                    AccountDr = _InvoiceDtx.invPay.Payee,
                    AccountCr = _InvoiceDtx.invPay.BankId,
                    Amount = _InvoiceDtx.invPay.BankPay,
                    ccc = "Bank",
                    Particular = part,
                    ChequeDate = chqdate,
                    TrxDate = trdate,
                });
            }
            else if (_InvoiceDtx.invPay.XWallet)
            {
                HasInvoiceSum = true;     // cash

                // Wallet payment posts only when the customer has a positive balance. The two
                // equal rows differ only by Particular, and "Wallet drawdown" marks the one kept
                // out of the customer's running account.
                if (_InvoiceDtx.Customerx.Balance > 0)
                {
                    // Debit the wallet for adjustability
                    // as only one account debited this should be passed, because it will be debited in yearly balance
                    listInvPay.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalCash, ccc = "Wallet", Particular = part });

                    // Debit the account as it should not effect on customer cumulative account. 
                    // This will not be passed while debit the yearly balance 
                    listInvPay.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalCash, ccc = "Wallet", Particular = "Wallet drawdown" } );
                }
            }
            else if (_InvoiceDtx.invPay.XPart)
            {
                // Cash portion of a split payment is posted only when it is non-zero.
                if (_InvoiceDtx.invPay.cash != 0)
                {
                    // PB vch
                    listInvPay.Add(new InvPayLoop
                    {
                        AccountDr = _InvoiceDtx.invPay.Payee,
                        AccountCr = "0",
                        Amount = _InvoiceDtx.invPay.cash,
                        ccc = "Cash",
                        Particular = part
                    });

                }

                // Cash and card and others
                foreach (var ap in _InvoiceDtx.invPay.addPay)
                {
                    // "SW" marks stock wastage, not a payment, so it posts nothing here.
                    if (ap.id == "SW") continue;  // used as sale, stock wastage identify (CR:SI, SW)
                    if (ap.IsBankCategory)
                    {

                        // PB vch
                        string chqdate = ap.chequeDate?.ToString("yyyy-MM-dd") ?? "";
                        // The JSON round trip gives a separate copy, so each bank payment's mode,
                        // cheque and status history stay off accMore and the other rows.
                        var bankAccMore = Newtonsoft.Json.JsonConvert.DeserializeObject<AccTransMoreDetails>(
                            Newtonsoft.Json.JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings)) ?? new AccTransMoreDetails();
                        bankAccMore.Mode = ap.paymentMethod ?? string.Empty;
                        bankAccMore.ChequeNumb = ap.chequeNumber ?? string.Empty;
                        bankAccMore.TrxNumber = ap.trxNo ?? string.Empty;
                        if (string.Equals(ap.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                        {
                            bankAccMore.chqremark = ap.bankRemarks ?? string.Empty;
                            bankAccMore.CheqStatus = !string.IsNullOrWhiteSpace(ap.chequeStatus)
                                ? ap.chequeStatus
                                : ChequeStatus.Issued.ToString();
                            bankAccMore.user = PelbevanPref._runtime.LoginData.userId;
                            bankAccMore.CheqStatusList ??= new System.Collections.Generic.List<statusHistory>();
                            bankAccMore.CheqStatusList.Add(new statusHistory
                            {
                                CheqStatus = bankAccMore.CheqStatus,
                                user = bankAccMore.user,
                                Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == bankAccMore.user)?.StaffName ?? bankAccMore.user,
                                changedate = ap.chequeDate ?? DateTime.Today
                            });
                        }
                        string moreDetailsBank = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(bankAccMore, ZendeRixHelper.JsonSettings));
                        string trdate = ap.trxDate?.ToString("yyyy-MM-dd") ?? "";
                        listInvPay.Add(new InvPayLoop
                        {
                            AccountDr = _InvoiceDtx.invPay.Payee,
                            AccountCr = ap.id,
                            Amount = ap.amt,
                            ccc = "Bank",
                            Particular = part,
                            ChequeDate = chqdate,
                            MoreDetails = moreDetailsBank,
                            TrxDate = trdate,
                        });
                    }
                    else
                    {
                        // PB vch
                        listInvPay.Add(new InvPayLoop
                        {
                            AccountDr = _InvoiceDtx.invPay.Payee,
                            AccountCr = ap.id,
                            Amount = ap.amt,
                            ccc = ap.ccc,
                            Particular = part
                        });
                    }
                }
                // Wallet share of a split payment uses the same pair of rows as a full wallet
                // payment.
                if (_InvoiceDtx.Customerx.Balance > 0 && _InvoiceDtx.invPay.TWallet > 0)
                {
                    // Debit the wallet for adjustability
                    listInvPay.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TWallet, ccc = "Wallet", Particular = part });

                    // Debit the account as it should not effect on customer cumulative account. 
                    // This will not be passed while debit the yearly balance 
                    listInvPay.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TWallet, ccc = "Wallet", Particular = "Wallet drawdown" });
                }
                //  to debit, if plugged balance is negative then receipts should not debit in full amount
                //  should debit the full bill amount, to reflect in customer balance list
                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.TBalActual < 0)
                {
                    // TBal is put back to TBalActual so the negative-balance row below can use it.
                    HasInvoiceSum = false;       // Not to pass, as it is passed below
                    _InvoiceDtx.invPay.TBal = _InvoiceDtx.invPay.TBalActual;    // Resolved to original value after setting to 0, which is used to calculate the receipts
                }
                else
                {
                    HasInvoiceSum = true;     // cash
                }
            }
            else
            {
                return (sql, totalBillCash, totalBillBank);
            }


            // For "Invoice" Booking/Job Advance Deposit  ... Add/pass this voucher, if the advance amount is remaining (not used for deduction)

            if (_InvoiceDtx.BillMode == BillMode.JobCard && _InvoiceDtx.Table == "orders" && _InvoiceDtx.Orderx.AdvanceAmount != 0 && !_InvoiceDtx.Data.Any())
            {
                // A job card order with no items keeps its advance as a wallet credit.
                _InvoiceDtx.invPay.toWallet = true; // xWallet means also true
                HasInvoiceSum = true;
            }

            bool isOrderAdvanceLedger = PelbeVanInvoiceHelper.IsOrderAdvanceLedger(_InvoiceDtx);
            double advanceAmount = _InvoiceDtx.Orderx?.AdvanceAmount ?? 0;
            double invoiceAmount = _InvoiceDtx.InvoiceSum;
            if (isOrderAdvanceLedger && advanceAmount > 0 && _InvoiceDtx.invPay != null)
            {
                // 1. SYNC: Ensure the payment object knows the actual invoice amount 
                // This prevents the +16.0501 or -15.5 glitches
                if (Math.Abs(_InvoiceDtx.invPay.invTotal - invoiceAmount) > 0.0001)
                {
                    _InvoiceDtx.invPay.invTotal = invoiceAmount;
                    _InvoiceDtx.invPay.CalcTotalBalance(); // Recalculate TCash/TWallet/TBal
                }

                // 2. CASH REFUND: Advance > Total
                if (!_InvoiceDtx.invPay.toWallet && HasPayee && advanceAmount > invoiceAmount && invoiceAmount > 0)
                {
                    // Hit Customer Balance (Credit)
                    listInvPay.Add(new InvPayLoop
                    {
                        AccountDr = "0",
                        AccountCr = _InvoiceDtx.invPay.Payee,
                        Amount = advanceAmount - invoiceAmount,
                        ccc = "Cash",
                        Particular = "Balance to customer"
                    });
                }

                // 3. WALLET SURPLUS: Invoice > Advance
                double walletCredit = _InvoiceDtx.Orderx?.WalletCredit ?? 0;
                // The wallet row is added only when the invoice is not greater than the advance
                // after rounding. "0" or an empty advance account means cash.
                if (walletCredit > 0 && HasPayee && !IsRoundedGreater(invoiceAmount, advanceAmount))
                {
                    string advAcc = _InvoiceDtx.Orderx.AdvAcc;
                    bool isCash = string.IsNullOrEmpty(advAcc) || advAcc == "0";

                    // Hit Customer Wallet (Debit)
                    listInvPay.Add(new InvPayLoop
                    {
                        AccountDr = _InvoiceDtx.invPay.Payee,
                        AccountCr = isCash ? "0" : advAcc,
                        Amount = walletCredit,
                        ccc = isCash ? "Cash" : "Other",
                        Particular = "Balance to wallet"
                    });
                }
            }
            else
            {

                // A negative balance is credited back to the customer as a positive amount. For
                // example, TBal -30 gives 30.
                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.TBal < 0 && !HasInvoiceSum)
                {
                    listInvPay.Add(new InvPayLoop { AccountDr = "0", AccountCr = _InvoiceDtx.invPay.Payee, Amount = _InvoiceDtx.invPay.TBal * -1, ccc = "Cash", Particular = "Balance to customer" });
                }
            }

            if (_InvoiceDtx.invPay.toWallet && !HasInvoiceSum)
            {

                // A negative bill with a negative actual balance moves the negated TBalActual to
                // the wallet; otherwise TBal is used.
                double wallet = _InvoiceDtx.totalSumRound < 0 && _InvoiceDtx.invPay.TBalActual < 0? -_InvoiceDtx.invPay.TBalActual: _InvoiceDtx.invPay.TBal;
                if (wallet != 0)
                {
                    listInvPay.Add(new InvPayLoop { AccountCr = "", AccountDr = _InvoiceDtx.invPay.Payee, Amount = wallet, ccc = "Wallet", Particular = "Balance to wallet" });
                }

            }

            var sqlVals = new List<string>();

            foreach (var invDt in listInvPay)
            {
                string moredetailsVal = string.IsNullOrEmpty(invDt.MoreDetails) ? moredetails : invDt.MoreDetails;
                // A transaction date overrides the invoice date for that row.
                var invDate = string.IsNullOrEmpty(invDt.TrxDate) ? _InvoiceDtx.invDate.ToString("yyyy-MM-dd") : invDt.TrxDate;
                sqlVals.Add($"( '{PelbeVanDb.MEs(invDate ?? "")}', '{invoiceNo}', '{PelbeVanDb.MEs($"{invDt.AccountCr}")}', '{PelbeVanDb.MEs($"{invDt.AccountDr}")}', '{PelbeVanDb.MEs(invDt.Particular ?? "")}', '{particularText}', '{invDt.Amount}',  '{PelbeVanDb.MEs($"{invDt.ccc}")}', '{invMode}', '{PelbeVanDb.MEs($"{invDt.ChequeDate}")}', '{moredetailsVal}')");
            }

            // Only rows naming the payee count. A row with the payee on both sides adds to both
            // totals.
            foreach (var invDt in listInvPay)
            {
                // calculate debit credit amount
                if (HasPayee && invDt.AccountCr == payee)
                {
                    totalBillCash += invDt.Amount;
                }
                if (HasPayee && invDt.AccountDr == payee)
                {
                    totalBillBank += invDt.Amount;
                }
            }

            // No payment entry
            if (sqlVals.Count == 0)
            {
                return (sql, totalBillCash, totalBillBank);
            }


            // Column order must match the value tuple built above.
            sql += $" INSERT INTO `acctransaction` ( `date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,  `ccc`,  `PelbevanRef`, `chqdate`, `moredetails` ) VALUES ";
            sql += string.Join(", ", sqlVals) + "; ";

            return (sql, totalBillCash, totalBillBank);
        }

        /// <summary>
        /// Clears target first, so every early return or failure leaves no suggestions rather than
        /// stale ones.
        /// </summary>
        public void GetSuggestonsViaCusName(string keyword, ObservableCollection<Customer> source, ObservableCollection<Customer> target)
        {
            target.Clear();
            ObservableCollection<Customer> sourcelist;

            #region Places without Friends
            // A V1 instance searches its own cached customer list and ignores source; if that
            // cache is null, it returns with target empty.
            if (this is PelbeVanInvoiceHelperV1 objv1)
            {
                // The lock guards only reading the cache reference; the filtering below runs
                // outside the lock on that list.
                lock (objv1._instanceLock) { if (objv1._AllCustomerslst is null) return; sourcelist = objv1._AllCustomerslst; };
            }
            else sourcelist = source;

            ObservableCollection<Customer> final = null;

            if (sourcelist is not null && sourcelist?.Count > 0)
            {
                try
                {
                    var validlist = sourcelist.Where(cos => cos.IsValid()).ToList();
                    if (keyword.Contains("##"))
                    {
                        if (keyword.Contains("**"))
                        {
                            // Only the text after the first "**" is used, with "##" removed. For
                            // example, "##**ram" gives "ram".
                            var kw = keyword.Split("**");
                            string keyword2 = kw[1].Replace("##", "").ToLower();
                            // Any valid customer whose name contains keyword2 matches. Location
                            // entries can also match on address, mobile, more text or vehicle
                            // number, or on exact UID, id or loyalty id.
                            final = new ObservableCollection<Customer>(validlist.Where(cos => cos.cosname.ToLower().Contains(keyword2) ||
                                (cos.IsLocation && (cos.cosname.ToLower().Contains(keyword2) || cos.CusAddress.ToLower().Contains(keyword2) ||
                                    cos.UID.ToLower() == keyword2 || cos.CusMob.ToLower().Contains(keyword2) || cos.cosid.ToLower() == keyword2 ||
                                    cos.loyalityid.ToLower() == keyword2 || cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo!.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword2.Replace(" ", "").Replace("-", "").ToLower())) || cos.More.ToLower().Contains(keyword2)) && !cos.cosname.ToLower().StartsWith(keyword)) ||
                                (cos.IsLocation && (cos.cosname.ToLower().Contains(keyword) || cos.CusAddress.ToLower().Contains(keyword) ||
                                    cos.UID.ToLower() == keyword || cos.CusMob.ToLower().Contains(keyword) ||
                                    cos.cosid.ToLower() == keyword || cos.loyalityid.ToLower() == keyword ||
                                    cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword.Replace("##", " ").Replace("-", "").Replace("##", "").ToLower())) ||
                                    cos.More.ToLower().Contains(keyword)) && !cos.cosname.ToLower().StartsWith(keyword))));
                        }
                        else
                        {
                            // Without "**", the lowered keyword with "##" removed is matched
                            // against non-location customers.
                            string keyword2 = keyword.Replace("##", "").ToLower();

                            final = new ObservableCollection<Customer>(validlist.Where(cos => cos.cosname.ToLower().Contains(keyword2) ||
                                (!cos.IsLocation && (cos.cosname.ToLower().Contains(keyword2) || cos.CusAddress.ToLower().Contains(keyword2) ||
                                    cos.UID.ToLower() == keyword2 || cos.CusMob.ToLower().Contains(keyword2) || cos.cosid.ToLower() == keyword2 ||
                                    cos.loyalityid.ToLower() == keyword2 || cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo!.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword2.Replace(" ", "").Replace("-", "").ToLower())) || cos.More.ToLower().Contains(keyword2)) && !cos.cosname.ToLower().StartsWith(keyword)) ||
                                (cos.IsLocation && (cos.cosname.ToLower().Contains(keyword) || cos.CusAddress.ToLower().Contains(keyword) ||
                                    cos.UID.ToLower() == keyword || cos.CusMob.ToLower().Contains(keyword) ||
                                    cos.cosid.ToLower() == keyword || cos.loyalityid.ToLower() == keyword ||
                                    cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword.Replace(" ", "").Replace("-", "").ToLower())) || cos.More.ToLower().Contains(keyword)) && !cos.cosname.ToLower().StartsWith(keyword))));
                        }
                    }
                    else
                    {
                        // Without "##", only location entries are suggested.
                        final = new ObservableCollection<Customer>(validlist.Where(cos => cos.IsLocation && (cos.cosname.ToLower().Contains(keyword.ToLower()) || cos.CusAddress.ToLower().Contains(keyword.ToLower()) ||
                            cos.UID.ToLower() == keyword.ToLower() || cos.CusMob.ToLower().Contains(keyword.ToLower())
                            || cos.cosid.ToLower() == keyword.ToLower() || cos.loyalityid.ToLower() == keyword.ToLower() ||
                            cos.mores.cusmores.VehDet.Any(vehicle => vehicle.VehicleNo.Replace(" ", "").Replace("-", "").ToLower().Contains(keyword.Replace(" ", "").Replace("-", "").ToLower())) || cos.More.ToLower().Contains(keyword.ToLower()) || cos.cosname.ToLower().StartsWith(keyword.ToLower()))));
                    }

                    // The filter has already run in full when final is built, so a throwing
                    // predicate reaches the catch before anything is added. Adding item by item
                    // keeps the same target instance and raises a change notification for each
                    // item.
                    foreach (var found in final)
                    {
                        target.Add(found);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed, so the caller just sees an empty target.
                    SimpleLogger.LogError("LiveSync fetch failed with exception", ex);
                    // Handle other exceptions
                }
            }
            #endregion

        }

        /// <summary>
        /// Only items whose UID text equals the invoice uid are counted. For example, qtyc 3 and
        /// BaQty 2 on a "Booking" series give "3 + 2 = 5". On any other series, or when BaQty is 0,
        /// the text is just "3".
        /// </summary>
        public (string, double, double) CalculateTotalNo(Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            var nosv = _InvoiceDtx._InvoiceData.itemsMains.Where(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid).Sum(x => x.qtyc);
            var nosbv = _InvoiceDtx._InvoiceData.itemsMains.Where(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid).Sum(x => x.BaQty);
            string nos = nosv.ToString();
            if (nosbv > 0 && _InvoiceDtx._InvoiceData.InvoiceSeries.ToLower() == "booking") nos = nosv + " + " + nosbv + " = " + (nosv + nosbv);
            return (nos, nosv, nosbv);
        }


        /// <summary>
        /// Same totals as CalculateTotalNo, but taken directly from an InvoiceData.
        /// </summary>
        public (string, double,double) CalculateTotalNoSetGlobally(Models.SalesModel.InvoiceData data)
        {
            double nosv = data.itemsMains.Where(x => x.UID.ToString() == data.uid).Sum(x => x.qtyc);
           double nosbv = data.itemsMains.Where(x => x.UID.ToString() == data.uid).Sum(x => x.BaQty);
            string nos = nosv.ToString();
            if (nosbv > 0 && data.InvoiceSeries.ToLower() == "booking") nos = nosv + " + " + nosbv + " = " + (nosv + nosbv);
            return (nos, nosv,nosbv);
        }

        public async Task<(string, double,double)> CalculateTotalNoAsync(Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            var nosv = _InvoiceDtx._InvoiceData.itemsMains.Where(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid).Sum(x => x.qtyc);
           double nosbv = _InvoiceDtx._InvoiceData.itemsMains.Where(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid).Sum(x => x.BaQty);
            string nos = nosv.ToString();
            if (nosbv > 0 && _InvoiceDtx._InvoiceData.InvoiceSeries.ToLower() == "booking") nos = nosv + " + " + nosbv + " = " + (nosv + nosbv);
            // Nothing here is asynchronous; this completes synchronously.
            await Task.CompletedTask;
            return (nos, nosv,nosbv);
        }

    private static async Task<bool> IsBCDItemValid(InvoiceMainDatas _InvoiceDtx)
    {
        _InvoiceDtx._InvoiceData.moreDetails.porc = _InvoiceDtx._InvoiceData.Porc;
        var userSetZeroPrice = _InvoiceDtx.ItemSearchVM?.UserSetZeroPrice ?? false;
        // The list price fills in only when the user did not choose zero on purpose and the item
        // is not free of charge.
        if (_InvoiceDtx._InvoiceData.price == 0
            && !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid)
            && !_InvoiceDtx._InvoiceData.moreDetails.foc
            && !userSetZeroPrice)
        {
            var item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.UID == _InvoiceDtx._InvoiceData.uid);
            if (item != null && item.SellingPrice != 0)
            {
                _InvoiceDtx._InvoiceData.price = item.SellingPrice;
                _InvoiceDtx._InvoiceData.Sprice0 = item.SellingPrice;
                // The tax-inclusive price uses the stored value when it is nonzero, otherwise it
                // is calculated from VAT.
                if (item.SPInclTax)
                    _InvoiceDtx._InvoiceData.PriceincTax =
                        item.SellingPriceWtax != 0 ? item.SellingPriceWtax : ZendeRixHelper.TaxCalc(item.SellingPrice, item.VAT, true);
            }
        }

        // If the price is still zero, the user is asked for one. A zero or NaN answer rejects the
        // item.
        if (_InvoiceDtx._InvoiceData.price == 0 && !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.Name) &&
            !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) && !_InvoiceDtx._InvoiceData.moreDetails.foc)
            //Get user selected Zero Price value or for FOC
        {
            var result = await PelbeVanInvoiceHelper2.GetService().ShowZeroPrice(_InvoiceDtx._InvoiceData);
            if (!double.IsNaN(result) && result != 0 ||
                _InvoiceDtx._InvoiceData.moreDetails.foc) //Add item only user changes Zero price
            {
                _InvoiceDtx._InvoiceData.price = result;
                _InvoiceDtx._InvoiceData.Sprice0 = result;
            }
            else
            {
                return false;
            }
        }

        if (_InvoiceDtx._InvoiceData.qty == 0)
        {
            MessageBox2.GetService().ShowN("Quantity is zero");
            return false;
        }

        // The check against cost applies only when the InvPrice sales permission is off.
        if (!PelbevanPref._accessLimit.sales.InvPrice && _InvoiceDtx._InvoiceData.BuyingPrice >
            _InvoiceDtx._InvoiceData.price) //SP greater than Cost
        {
            await MessageBox2.GetService().ShowMD(
                $"You cannot change price for {_InvoiceDtx._InvoiceData.Name} because selling price is less than item cost.", "Price Mismatch",
                MessageBoxButton.OK, MessageBoxImage.None, false);
            return false;
        }

        try
        {
            if (string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid))
            {
                MessageBox2.GetService().Alert("Item UID is empty!", "Invalid UID", MessageType.Notification);
                return false;
            }

            if (string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.Name))
            {
                MessageBox2.GetService().Alert("Item Name is empty!", "Invalid Item Name", MessageType.Notification);
                return false;
            }

            bundleset(_InvoiceDtx);

            _InvoiceDtx.inputchenge();

            InvoiceData? obj = null;

            // A line merges only when both uid and price match, so the same item at another price
            // becomes a separate line. UngroupItems always makes a new line.
            obj = _InvoiceDtx.UI.salesSettings.UngroupItems
                ? null
                : _InvoiceDtx.Data.FirstOrDefault(x => x.uid == _InvoiceDtx._InvoiceData.uid && x.price == _InvoiceDtx._InvoiceData.price);

            double prevQty;
            if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
            {
                var _mcVCode = (
                        !string.IsNullOrWhiteSpace(_InvoiceDtx._InvoiceData.moreDetails.VCode)
                            ? _InvoiceDtx._InvoiceData.moreDetails.VCode
                            : _InvoiceDtx._InvoiceData.Code)?.Trim() ??
                    "";
                // Multi-code lines count one unit per line (its Bundle, or 1 when Bundle is zero),
                // matched on the trimmed code. Other items count qty times Bundle (1 when zero).
                // For example, two lines with qty 2 and Bundle 6 give 24.
                prevQty = _InvoiceDtx.Data
                    .Where(x => x.uid == _InvoiceDtx._InvoiceData.uid && _mcVCode == x.Code.Trim())
                    .Sum(x => x.Bundle == 0 ? 1 : x.Bundle);
            }
            else
            {
                prevQty = _InvoiceDtx.Data
                    .Where(x => x.uid == _InvoiceDtx._InvoiceData.uid)
                    .Sum(x => x.qty * (x.Bundle == 0 ? 1 : x.Bundle));
            }

            // Stock left after what the cart already holds. With stock 30 and 24 in the cart this
            // is 6. It can go negative.
            var vStockQty = _InvoiceDtx._InvoiceData.stock - prevQty;

            if (obj != null)
            {
                if (await CanAddToSales(_InvoiceDtx, vStockQty))
                {
                    _InvoiceDtx.MarkPendingFreeDivert(obj);

                    #region Multi Code

                    if (obj.moreDetails.MultiCode) //Merge Multi Code
                    {
                        var _mcCode = (
                                !string.IsNullOrWhiteSpace(_InvoiceDtx._InvoiceData.moreDetails.VCode)
                                    ? _InvoiceDtx._InvoiceData.moreDetails.VCode
                                    : _InvoiceDtx._InvoiceData.Code)?.Trim() ??
                            "";

                        // Each multi-code code may be in the cart once, as a line's own (trimmed)
                        // code or one merged into its code list. A duplicate discards the input
                        // and nothing is merged.
                        if (!string.IsNullOrEmpty(_mcCode) && _InvoiceDtx.Data.Any(x => x.Code.Trim() == _mcCode || x.moreDetails.VCodeList.Contains(_mcCode)))
                        {
                            MessageBox2.GetService().ShowN($"'{_mcCode}' is already in the cart.");
                            _InvoiceDtx._InvoiceData.Dispose1();
                            return false;
                        }

                        if (!string.IsNullOrEmpty(_mcCode)) obj.moreDetails.VCodeList.Add(_mcCode);
                    }

                    #endregion

                    // When merging, the input's quantity goes onto the existing line and the input
                    // itself is discarded.
                    obj.qty += _InvoiceDtx._InvoiceData.qty;

                    _InvoiceDtx._InvoiceData.Dispose1();

                    _InvoiceDtx.SelectedData = obj;
                    _InvoiceDtx.ApplyCartLineOrderAfterMerge(obj);

                    _InvoiceDtx.inputchenge();
                    return true;
                }
                else
                    return false;
            }
            else
            {

                obj = _InvoiceDtx._InvoiceData;

                if (await CanAddToSales(_InvoiceDtx, vStockQty))
                {
                    // This flag marks the line just added.
                    obj.lastAdded = true;
                    ZendeRixHelper.ToBCD(($"{obj.Name}                          ").ToUpper(),
                        $"{Math.Round(obj.qty, 3)}x{Math.Round(obj.PriceincTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)} Price:{Math.Round(obj.total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}");
                    await _InvoiceDtx.AddData();
                    _InvoiceDtx.UI.showCart = true;
                    _InvoiceDtx._InvoiceData.Dispose1();
                    _InvoiceDtx.UI.ItemSearchShow = false;
                    return true;
                }
                else
                    return false;
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Alert($"Name and UID Not Found {ex.Message}", "additem", MessageType.Error);
        }

        _InvoiceDtx._InvoiceData.Dispose();
        _InvoiceDtx.UI.ItemSearchShow = false;

        return true;
    }

        /// <summary>
        /// The bill's ledger rows for the save to run, with what they debit and credit the bill's
        /// payee (the customer). The ledger debits the account in AccountCr and credits the one in
        /// AccountDr, so BuildReceiptAndCommission's AccountCr sum is the debit and its AccountDr
        /// sum the credit.
        /// </summary>
        public static async Task<(string sql, double debit, double credit)> GenerateAcctransactionSql(InvoiceMainDatas _InvoiceDtx)
        {
            var (sql, debited, credited) = await BuildReceiptAndCommission(_InvoiceDtx);
            return (sql, debited, credited);
        }

        /// <summary>
        /// Returns the SQL batch for the caller to run, plus payeeCredit, the sum of rows with the payee
        /// in AccountCr, and payeeDebit, the sum of rows with it in AccountDr.
        /// </summary>
        public static async Task<(string sql, double payeeCredit, double payeeDebit)> BuildReceiptAndCommission(InvoiceMainDatas _InvoiceDtx)
        {
            // ---- Account and helpers ----
            var accMore = new AccTransMoreDetails
            {
                centres = _InvoiceDtx.Orderx.cost_center
            };
            double payeeCredit = 0.0, payeeDebit = 0.0;
            string collgeId = _InvoiceDtx.invPay?.Payee ?? "";

            // Tally
            bool TallyCust = !string.IsNullOrEmpty(collgeId) && collgeId != "0";
            string csql = "";

            // pelbevanRef defaults
            string pelbevanRef = "Invoice";
            string particular = "Invoice";
            bool createAcct = true;

            bool needAdvancePayment = false;

            // Build pelbevanRef/particulars and validation by bill mode/table
            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                pelbevanRef = particular = "ReturnInvoice";
            }
            else if (_InvoiceDtx.BillMode == BillMode.SalesOrder ||
                     _InvoiceDtx.BillMode == BillMode.PosOrder ||
                     (_InvoiceDtx.BillMode == BillMode.JobCard && (_InvoiceDtx.Table == "orders" || _InvoiceDtx.Table == "estimate")) ||
                     _InvoiceDtx.BillMode == BillMode.BookOrder)
            {
                // Only order-type modes carry "Advance amount" in Particular. Other modes post an
                // empty Particular.
                csql = "Advance amount";
                pelbevanRef = _InvoiceDtx.BillMode.ToString();
                particular = "Order";
                // An order posts ledger rows only when part payment is chosen with a positive
                // advance.
                if (!_InvoiceDtx.invPay.XPart)
                {
                    createAcct = false;
                }
                else if (_InvoiceDtx.invPay.TAdv <= 0)
                {
                    createAcct = false;
                }
                else
                {
                    needAdvancePayment = true;
                }
            }
            else if (_InvoiceDtx.Table == "orders")
            {
                particular = "Order";
                pelbevanRef = _InvoiceDtx.BillMode.ToString();
                if (!_InvoiceDtx.invPay.XPart)
                {
                    createAcct = false;
                }
                else if (_InvoiceDtx.invPay.TAdv <= 0)
                {
                    createAcct = false;
                }
                else
                {
                    needAdvancePayment = true;
                }
            }

            // Referenced pelbevanRef list for delete/fetch
            var refPelbevanList = _InvoiceDtx.BillMode == BillMode.Return
                ? "'ReturnInvoice','Invoice','wallet'"
                : $"'{pelbevanRef}','wallet'";

            // Delete statement for editing: only its own Roundoff, not that of a bill or return of its number
            string sql = _InvoiceDtx.editing
                ? $"DELETE FROM `acctransaction` WHERE `Reference` =  '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}' and `PelbevanRef` IN ({refPelbevanList}) AND (`Type` = '{particular}' OR `Type` = 'Roundoff' AND `PelbevanRef` = '{pelbevanRef}'); "
                : "";

            // Load accMore
            accMore.centres = _InvoiceDtx.Orderx.cost_center;
            // On edit, the DELETE above is only queued in the returned SQL, so this SELECT still
            // reads the stored row and keeps its moredetails, including any cheque status history.
            if (_InvoiceDtx.editing)
            {
                string mojson = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM `acctransaction` WHERE `Reference`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' and `PelbevanRef` IN ({refPelbevanList}) AND `Type` = '{particular}' LIMIT 1; ", "");
                if (ZendeRixHelper.IsValidJson(mojson))
                {
                    // This replaces accMore wholesale. The cost centre set above and the user now
                    // come from the stored JSON instead of being set here.
                    accMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(mojson)!;
                }
                else
                {
                    accMore.user = PelbevanPref._runtime.LoginData.userId;
                }
            }
            else
            {
                accMore.user = PelbevanPref._runtime.LoginData.userId;
            }

            // Conversion info
            if (_InvoiceDtx.invPay.ConvRate != 1)
            {
                accMore.ConvertRate = _InvoiceDtx.invPay.ConvRate;
                accMore.ConvertTo = _InvoiceDtx.invPay.ConvCurrency;
                accMore.ConvertFrom = _InvoiceDtx.invPay.BaseCurrency;
                // Decimal places for the conversion are the digit count of NumberToBasic minus
                // one, so 100 gives 2 and 1000 gives 3. With no currency data, the fallback 3
                // gives 2.
                accMore.ConvertRound = ((_InvoiceDtx.invPay.Conv?.Currency?.NumberToBasic.ToString().Length) ?? 3) - 1;
            }

            // Bank info
            if (_InvoiceDtx.invPay.XBank)
            {
                accMore.ChequeNumb = _InvoiceDtx.invPay.ChequeNumber ?? string.Empty;
                accMore.TrxNumber = _InvoiceDtx.invPay.TrxNo ?? string.Empty;
                accMore.Mode = _InvoiceDtx.invPay.PaymentMethod ?? string.Empty;
                if (string.Equals(_InvoiceDtx.invPay.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                {
                    accMore.chqremark = _InvoiceDtx.invPay.ChequeRemark ?? string.Empty;
                    accMore.CheqStatus = !string.IsNullOrWhiteSpace(_InvoiceDtx.invPay.SelectedChequeStatus)
                        ? _InvoiceDtx.invPay.SelectedChequeStatus
                        : ChequeStatus.Issued.ToString();
                    accMore.user = PelbevanPref._runtime.LoginData.userId;
                    // On edit the list comes from the stored JSON, so each save appends one more
                    // history entry.
                    accMore.CheqStatusList ??= new List<statusHistory>();
                    accMore.CheqStatusList.Add(new statusHistory
                    {
                        CheqStatus = accMore.CheqStatus,
                        user = accMore.user,
                        Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == accMore.user)?.StaffName ?? accMore.user,
                        remark = accMore.chqremark,
                        changedate = _InvoiceDtx.invPay.StatusEditDate ?? DateTime.Today
                    });
                }
                else
                {
                    accMore.CheqStatus = string.Empty;
                    accMore.chqremark = string.Empty;
                }
            }

            string moredetails = PelbeVanDb.MEs(JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings));

            // This includes the card fee, so cash, card, UPI and wallet rows post more than
            // totalSumRound when a fee applies.
            double totalAmount = _InvoiceDtx.totalSumRound + _InvoiceDtx.Shipmentx.cardFeeAmt;

            // --------- Sales/agent commission blocks ---------

            // 1) Sales point
            if (PelbevanPref._SalesPoint.isActive
                && _InvoiceDtx.BillMode != BillMode.Return
                && !string.IsNullOrEmpty(_InvoiceDtx.Customerx.cosid)
                && _InvoiceDtx.totalSumRound >= PelbevanPref._SalesPoint.MinSales
                && _InvoiceDtx.Orderx.Points != 0
                && _InvoiceDtx.Table != "estimate"
                && _InvoiceDtx.Table != "orders"
                && _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                // Delete then insert, so resaving an invoice replaces its points rather than
                // adding more.
                sql += $" DELETE FROM `customerpoint` WHERE `narration` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}'; " +
                       $"INSERT INTO `customerpoint` (`biller`, `amount`, `cusid`, `date`,  `narration`, `giftcardno`) VALUES ('{PelbeVanDb.MEs(PelbevanPref._runtime.LoginData.userId ?? "")}','{_InvoiceDtx.Orderx.Points}','{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}', '{PelbeVanDb.MEs(_InvoiceDtx.Customerx.loyalityid ?? "")}'); ";
            }

            // 2) Biller (staff) commission
            // Queued once, by whichever commission block below runs first, so a resave replaces
            // the invoice's agentac rows instead of adding to them.
            string clearAgentac = $" DELETE FROM agentac WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}'; ";
            if (PelbevanPref._orgRules.StaffCommision.IsActive
                && _InvoiceDtx.BillMode != BillMode.Return
                && _InvoiceDtx.InvoiceTotalSum >= PelbevanPref._orgRules.StaffCommision.MinSale
                && _InvoiceDtx.Orderx.BillerPoints != 0
                && _InvoiceDtx.Table != "estimate"
                && _InvoiceDtx.Table != "orders"
                && _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                using var point = new SalesModel.SalesPointMoredetails();
                string billerid = PelbevanPref._runtime.LoginData.userId;
                if (_InvoiceDtx.editing) { billerid = _InvoiceDtx.BillerId; }

                // This reads login.staff_id, which is stored in the Agent column.
                string staffName = await PelbeVanDb.MySQLStringAsync($"SELECT staff_id FROM login WHERE `id` = '{PelbeVanDb.MEs(billerid)}'", "");
                point.CusId = _InvoiceDtx.Customerx.cosid;
                point.Mode = "Biller";
                point.BillerId = billerid;

                string pointJson = PelbeVanDb.MEs(JsonConvert.SerializeObject(point, ZendeRixHelper.JsonSettings));
                // Example: InvoiceTotalSum 1000 at PointCash 0.02 gives 20, rounded to the
                // currency's decimals.
                double pntCash = Math.Round(
                    _InvoiceDtx.InvoiceTotalSum * PelbevanPref._orgRules.StaffCommision.PointCash,
                    PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                // This DELETE removes every agentac row of the invoice, agent rows included. The
                // agent block below then only inserts, so it must stay after this block in the batch.
                sql += clearAgentac +
                      $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) \r\n" +
                      $"VALUES('{PelbeVanDb.MEs(staffName ?? "")}', '{_InvoiceDtx.Orderx.BillerPoints}', '{pntCash}','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{pointJson}'); ";
                clearAgentac = "";
            }

            // 3) Agent commission (per-row AgentId when set)
            if (PelbevanPref._orgRules.AgentCommision.IsActive
                && _InvoiceDtx.BillMode != BillMode.Return
                && !string.IsNullOrEmpty(_InvoiceDtx.Orderx.BookingAgent)
                && _InvoiceDtx.InvoiceTotalSum >= PelbevanPref._orgRules.AgentCommision.MinSale
                && _InvoiceDtx.Orderx.AgentPoints != 0
                && _InvoiceDtx.Table != "estimate"
                && _InvoiceDtx.Table != "orders"
                && _InvoiceDtx.CCC != "Due" && _InvoiceDtx.CCC != "Credit")
            {
                using var point = new SalesModel.SalesPointMoredetails();
                string billerid = PelbevanPref._runtime.LoginData.userId;
                if (_InvoiceDtx.editing) { billerid = _InvoiceDtx.BillerId; }

                point.CusId = _InvoiceDtx.Customerx.cosid;
                point.Mode = "Agent";
                point.BillerId = billerid;

                string pointJson = PelbeVanDb.MEs(JsonConvert.SerializeObject(point, ZendeRixHelper.JsonSettings));
                sql += clearAgentac;

                double agentCommiccAmt = Math.Round(
                    _InvoiceDtx.InvoiceTotalSum * PelbevanPref._orgRules.AgentCommision.PointCash,
                    PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                // "All", in any case, counts as no agent.
                static bool IsExplicitAgent(string? v) =>
                    !string.IsNullOrEmpty(v) && !string.Equals(v, "All", StringComparison.OrdinalIgnoreCase);

                // Each row naming an agent gets its own agentac row, based on TotalWithDiscount
                // under RCM and on total otherwise. BookingAgent is used only when no row names an
                // agent.
                if (_InvoiceDtx.Data.Any(x => IsExplicitAgent(x.moreDetails.AgentId)))
                {
                    foreach (var inv in _InvoiceDtx.Data.Where(x => IsExplicitAgent(x.moreDetails.AgentId)))
                    {
                        double rowBasis = _InvoiceDtx.Shipmentx.RCM
                            ? Math.Round(inv.TotalWithDiscount * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)
                            : Math.Round(inv.total * PelbevanPref._orgRules.AgentCommision.PointCash, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                        sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) " +
                               $"VALUES('{PelbeVanDb.MEs(inv.moreDetails.AgentId ?? "")}', '{_InvoiceDtx.Orderx.AgentPoints}', '{rowBasis}','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{pointJson}'); ";
                    }
                }
                else
                {
                    sql += $" INSERT INTO agentac (Agent, commi, commiAmd, InvoiceNo, Date, TotalAmount, moredetails) " +
                           $"VALUES('{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent ?? "")}', '{_InvoiceDtx.Orderx.AgentPoints}', '{agentCommiccAmt}','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}', '{_InvoiceDtx.invDate:yyyy-MM-dd}', '{_InvoiceDtx.InvoiceTotalSum}', '{pointJson}'); ";
                }
            }

            // Roundoff line
            if (_InvoiceDtx.Shipmentx.roundoff != 0 &&
                _InvoiceDtx.BillMode != BillMode.PosOrder &&
                _InvoiceDtx.BillMode != BillMode.SalesOrder &&
                _InvoiceDtx.BillMode != BillMode.BookOrder &&
                _InvoiceDtx.Table != "orders")
            {
                // Amounts are always stored positive, and the sign picks the side. Roundoff 0.30
                // credits the customer and debits -4, while -0.30 posts 0.30 the other way.
                if (_InvoiceDtx.Shipmentx.roundoff > 0)
                {
                    sql += $"INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}','-4', '{_InvoiceDtx.Shipmentx.roundoff}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}','{pelbevanRef}','Roundoff','{moredetails}','{csql}'); ";
                }
                else
                {
                    sql += $"INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('-4','{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid ?? "")}', '{_InvoiceDtx.Shipmentx.roundoff * -1}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}','{pelbevanRef}','Roundoff','{moredetails}','{csql}'); ";
                }
            }

            // Without an account entry the caller still gets the edit DELETE, points, commission
            // and roundoff SQL, with zero totals.
            if (!createAcct)
            {
                return (sql, 0.0, 0.0);
            }
            var InvPayrows = new List<InvPayLoop>();

            // ---- Payment ledger rows ----
            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                // Refund capped at the remaining paid amount
                needAdvancePayment = true;

                // A return sent to wallet, or one with a zero total, posts no refund row.
                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.totalSum != 0d)
                {
                    // Refund example: total -500, paid 300, already refunded 100. That leaves 200
                    // remaining, so 200 is refunded. With nothing paid the full 500 is refunded,
                    // and the result is never negative.
                    var gross = Math.Abs(totalAmount);
                    // remaining = paid - refunded so far (guard to 0)
                    var remaining = Math.Max(0d, _InvoiceDtx.txtTotalPaid - _InvoiceDtx.txtAlreadyRefundedAmt);
                    // if nothing was paid, fall back to gross
                    var refundAmt = _InvoiceDtx.txtTotalPaid <= 0d ? gross : Math.Min(gross, remaining);
                    refundAmt = Math.Round(Math.Max(0d, refundAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                    if (refundAmt != 0d)
                    {
                        // Any RtnAcc other than empty or "0" is treated as a bank account.
                        var ccc = string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) || _InvoiceDtx.Orderx.RtnAcc == "0" ? "Cash" : "Bank";
                        var rtnAcc = string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) ? "0" : _InvoiceDtx.Orderx.RtnAcc;
                        var custPayTo = TallyCust ? collgeId : "0";

                        sql += $"INSERT INTO `acctransaction` (`AccountDr`,`AccountCr`, `Amount`, `date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('{PelbeVanDb.MEs(rtnAcc)}','{PelbeVanDb.MEs(custPayTo)}', '{refundAmt}','{_InvoiceDtx.invDate:yyyy-MM-dd}', '{ccc}','{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}','{pelbevanRef}','{particular}','{moredetails}','{csql}'); ";

                        // Return posts its row directly rather than through InvPayrows, so payeeCredit is
                        // counted here and the tally loop below adds nothing for it.
                        if (TallyCust) payeeCredit += refundAmt;
                    }
                }
            }
            else if (_InvoiceDtx.invPay.XCash)
            {
                needAdvancePayment = true;
                if (_InvoiceDtx.invPay.UsePartDue && _InvoiceDtx.invPay.calcDue != 0)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.cash, ccc = "Cash", Particular = csql });
                }
                else if (_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.HasPayee)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TCash, ccc = "Cash", Particular = csql });
                }
                else
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalAmount, ccc = "Cash", Particular = csql });
                    if (_InvoiceDtx.invPay.toWallet && !string.IsNullOrEmpty(_InvoiceDtx.invPay.Payee))
                    {
                        // Tendered excess goes to the payee's wallet. For example, TCash 1000 on a
                        // total of 850 credits 150.
                        InvPayrows.Add(new InvPayLoop { AccountDr = "0", AccountCr = _InvoiceDtx.invPay.Payee, Amount = _InvoiceDtx.invPay.TCash - totalAmount, ccc = "Cash", Particular = "Balance to wallet" });
                    }
                }
                // A negative total with a payee clears the flag, so the change or wallet top-up
                // rows below can be added.
                if (_InvoiceDtx.totalSumRound < 0 && _InvoiceDtx.invPay.HasPayee)
                {
                    needAdvancePayment = false;
                }
            }
            else if (_InvoiceDtx.invPay.XDue)
            {
                // Due posts no payment rows, and both totals are still zero at this point.
                return (sql, payeeCredit, payeeDebit);
            }
            else if (_InvoiceDtx.invPay.XCard)
            {
                needAdvancePayment = true;
                // Card and UPI both credit account -2.
                InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "-2", Amount = totalAmount, ccc = "Card", Particular = csql });
            }
            else if (_InvoiceDtx.invPay.XUPI)
            {
                needAdvancePayment = true;
                InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "-2", Amount = totalAmount, ccc = "UPI", Particular = csql });
            }
            else if (_InvoiceDtx.invPay.XBank)
            {
                needAdvancePayment = true;
                string chkCcc = string.Equals(_InvoiceDtx.invPay.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)
                    ? "Cheque" : "E-Transfer";
                string cheqDate = _InvoiceDtx.invPay.ChequeDate?.ToString("yyyy-MM-dd") ?? "";
                string trxDate = _InvoiceDtx.invPay.TrxDate?.ToString("yyyy-MM-dd") ?? "";
                // Bank posts BankPay rather than totalAmount, so the amount can differ from the
                // invoice total.
                InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = _InvoiceDtx.invPay.BankId, Amount = _InvoiceDtx.invPay.BankPay, ccc = chkCcc, Particular = csql, ChequeDate = cheqDate, TrxDate = trxDate });
            }
            else if (_InvoiceDtx.invPay.XWallet)
            {
                needAdvancePayment = true;
                // With no positive balance no wallet row is added, so pairs stays empty and only
                // the earlier SQL is returned.
                if (_InvoiceDtx.Customerx.Balance > 0)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalAmount, ccc = "Wallet", Particular = csql });
                    // This repeats the row above with a different Particular.
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = totalAmount, ccc = "Wallet", Particular = "Wallet drawdown" });
                }
            }
            else if (_InvoiceDtx.invPay.XPart)
            {
                if (_InvoiceDtx.invPay.cash != 0)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.cash, ccc = "Cash", Particular = csql });
                }
                // "SW" entries are skipped, because the wallet share is posted from TWallet below.
                foreach (SalesModel.AdditionalPayment add in _InvoiceDtx.invPay.addPay)
                {
                    if (add.id != "SW")
                    {
                        if (add.ccc == "Bank")
                        {
                            string additionalBankccc = string.Equals(add.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)
                                ? "Cheque" : "E-Transfer";
                            string chequeDateStr = add.chequeDate?.ToString("yyyy-MM-dd") ?? "";
                            // The JSON round trip gives a separate copy, so one extra bank
                            // payment's cheque details never reach accMore or the shared
                            // moredetails.
                            var bankAccMore = JsonConvert.DeserializeObject<AccTransMoreDetails>(
                                JsonConvert.SerializeObject(accMore, ZendeRixHelper.JsonSettings)) ?? new AccTransMoreDetails();
                            bankAccMore.Mode = add.paymentMethod ?? string.Empty;
                            bankAccMore.ChequeNumb = add.chequeNumber ?? string.Empty;
                            bankAccMore.TrxNumber = add.trxNo ?? string.Empty;

                            if (string.Equals(add.paymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase))
                            {
                                bankAccMore.chqremark = add.bankRemarks ?? string.Empty;
                                bankAccMore.CheqStatus = !string.IsNullOrWhiteSpace(add.chequeStatus)
                                    ? add.chequeStatus
                                    : ChequeStatus.Issued.ToString();
                                bankAccMore.user = PelbevanPref._runtime.LoginData.userId;
                                bankAccMore.CheqStatusList ??= new List<statusHistory>();
                                bankAccMore.CheqStatusList.Add(new statusHistory
                                {
                                    CheqStatus = bankAccMore.CheqStatus,
                                    user = bankAccMore.user,
                                    Username = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == bankAccMore.user)?.StaffName ?? bankAccMore.user,
                                    changedate = add.chequeDate ?? DateTime.Today
                                });
                            }

                            string bankMd = PelbeVanDb.MEs(JsonConvert.SerializeObject(bankAccMore, ZendeRixHelper.JsonSettings));
                            string bankTrxDate = add.trxDate?.ToString("yyyy-MM-dd") ?? "";

                            InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = add.id, Amount = add.amt, ccc = additionalBankccc, Particular = csql, ChequeDate = chequeDateStr, MoreDetails = bankMd, TrxDate = bankTrxDate });
                        }
                        else
                        {
                            InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = add.id, Amount = add.amt, ccc = add.ccc, Particular = csql });
                        }
                    }
                }
                if (_InvoiceDtx.Customerx.Balance > 0 && _InvoiceDtx.invPay.TWallet > 0)
                {
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TWallet, ccc = "Wallet", Particular = csql });
                    InvPayrows.Add(new InvPayLoop { AccountDr = _InvoiceDtx.invPay.Payee, AccountCr = "0", Amount = _InvoiceDtx.invPay.TWallet, ccc = "Wallet", Particular = "Wallet drawdown" });
                }
                // A negative TBalActual without wallet is change. It is copied into TBal so the
                // change row below uses it.
                if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.TBalActual < 0)
                {
                    needAdvancePayment = false; // treat as change
                    _InvoiceDtx.invPay.TBal = _InvoiceDtx.invPay.TBalActual;
                }
                else { needAdvancePayment = true; }
            }
            else
            {
                return (sql, payeeCredit, payeeDebit); // no pay method
            }

            // Edge: job card order with advance and no items
            if (_InvoiceDtx.BillMode == BillMode.JobCard && _InvoiceDtx.Table == "orders"
                && _InvoiceDtx.Orderx.AdvanceAmount != 0
                && !_InvoiceDtx.Data.Any())
            {
                // This writes toWallet back into invPay, where the caller sees it. With
                // needAdvancePayment true, neither the change row nor the wallet top-up row below
                // is added.
                _InvoiceDtx.invPay.toWallet = true;
                needAdvancePayment = true;
            }

            // Due to customer (positive change)
            if (!_InvoiceDtx.invPay.toWallet && _InvoiceDtx.invPay.TBal < 0 && !needAdvancePayment)
            {
                // TBal is negative here, so TBal -50 credits 50 to the payee.
                InvPayrows.Add(new InvPayLoop
                {
                    AccountDr = "0",
                    AccountCr = _InvoiceDtx.invPay.Payee,
                    Amount = _InvoiceDtx.invPay.TBal * -1,
                    ccc = "Cash",
                    Particular = "Balance to customer"
                });
            }

            // Wallet top-up
            if (_InvoiceDtx.invPay.toWallet && !needAdvancePayment)
            {
                // For a negative total with a negative TBalActual, its magnitude is posted instead
                // of TBal.
                var tBal = (_InvoiceDtx.totalSumRound < 0) && (_InvoiceDtx.invPay.TBalActual < 0)
                    ? -_InvoiceDtx.invPay.TBalActual
                    : _InvoiceDtx.invPay.TBal;
                if (tBal != 0)
                {
                    InvPayrows.Add(new InvPayLoop
                    {
                        AccountCr = "",
                        AccountDr = _InvoiceDtx.invPay.Payee,
                        Amount = tBal,
                        ccc = "Wallet",
                        Particular = "Balance to wallet"
                    });
                }
            }

            // --------- Build accounts strings ---------

            var pairs = new List<string>();

            foreach (var row in InvPayrows)
            {
                // Rows with their own moredetails, the extra bank payments, already hold escaped
                // JSON. Every other row shares the invoice-level moredetails.
                var md = string.IsNullOrEmpty(row.MoreDetails) ? moredetails : row.MoreDetails;
                var trxDateStr = !string.IsNullOrEmpty(row.TrxDate) ? row.TrxDate : _InvoiceDtx.invDate.ToString("yyyy-MM-dd");
                // Tuple order must match the column list of the INSERT below. row.Particular goes
                // to `Particular`, while the method's particular goes to `Type`. particular and
                // pelbevanRef are built only from fixed literals or BillMode names and go in
                // unescaped.
                pairs.Add(
                      "( '" + PelbeVanDb.MEs(trxDateStr ?? "") + "', "
                    + "'" + PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "") + "', "
                    + "'" + PelbeVanDb.MEs(row.AccountCr ?? "") + "', "
                    + "'" + PelbeVanDb.MEs(row.AccountDr ?? "") + "', "
                    + "'" + PelbeVanDb.MEs(row.Particular ?? "") + "', "
                    + "'" + particular + "', "
                    + "'" + row.Amount.ToString() + "',  "
                    + "'" + PelbeVanDb.MEs(row.ccc ?? "") + "', "
                    + "'" + pelbevanRef + "', "
                    + "'" + PelbeVanDb.MEs(row.ChequeDate ?? "") + "', "
                    + "'" + md + "')");
            }

            // tally to wallet/cash customer lines if ledger collge
            foreach (var row in InvPayrows)
            {
                // Only rows naming the payee count. Rows on "0" or on a bank account are ignored.
                if (TallyCust && row.AccountCr == collgeId) payeeCredit += row.Amount;
                if (TallyCust && row.AccountDr == collgeId) payeeDebit += row.Amount;
            }

            // This avoids an INSERT with an empty VALUES list.
            if (pairs.Count == 0)
            {
                return (sql, payeeCredit, payeeDebit);
            }

            sql +=
                   " INSERT INTO `acctransaction` ( "
                 + "`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,  `ccc`,  `PelbevanRef`, `chqdate`, `moredetails` "
                 + ") VALUES ";
            sql += string.Join(", ", pairs) + "; ";

            return (sql, payeeCredit, payeeDebit);
        }

    /// <summary>
    /// Fills the current invoice line from a search hit. Price, quantity, variant fields and the
    /// booking self flag the line already held are carried over; everything else comes from the
    /// item.
    /// </summary>
    public static async Task AddItemFromSearchWithInitialQtyAsync(ItemsMain _item, InvoiceMainDatas _InvoiceDtx)
    {
        try
        {
            string? _VName = "";
            string? _VCode = "";
            string? _VCode1 = "";
            string? _VCode2 = "";
            double cost = 0;
            // These two flags are cleared even when _item is null, and in that case nothing else
            // on the line changes.
            _InvoiceDtx._InvoiceData.OSFA = false;
            _InvoiceDtx._InvoiceData.OSFA_View = false;
            if (_item != null)
            {
                // The search stock figure is taken once and zeroed on the item. It is shown as the
                // line stock further down before the live figures replace it.
                cost = _item.stockcalc;
                _item.stockcalc = 0;
                // These are read before the line is disposed so they can be reapplied after it is
                // refilled.
                double price = _InvoiceDtx._InvoiceData.price;
                double qty = _InvoiceDtx._InvoiceData.qty;
                _VName = _InvoiceDtx._InvoiceData.moreDetails.VName;
                _VCode = _InvoiceDtx._InvoiceData.moreDetails.VCode;
                bool _MultiVCode = _InvoiceDtx._InvoiceData.moreDetails.MultiCode;
                bool _SingleVCode = _InvoiceDtx._InvoiceData.moreDetails.SingleCode;
                string? _InvNo = _InvoiceDtx._InvoiceData.moreDetails.InvNo;
                bool _hasVarient = _InvoiceDtx._InvoiceData.moreDetails.HasVarient == true;
                bool _isVarient = _InvoiceDtx._InvoiceData.moreDetails.IsVariant;
                int _VIdx = _InvoiceDtx._InvoiceData.moreDetails.VIdx;
                bool bookSelf = false;
                if (_InvoiceDtx.BillMode == BillMode.BookSale || _InvoiceDtx.BillMode == BillMode.BookOrder || _InvoiceDtx.BillMode == BillMode.BookEst)
                {
                    // The self flag is only kept for booking bill modes. Any other mode writes
                    // false back at the restore below.
                    bookSelf = _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.self == true;
                }
                _InvoiceDtx._InvoiceData.Dispose();
                _InvoiceDtx._InvoiceData.moreDetails.isUOM = _item.moredetails.isUOM;
                _InvoiceDtx._InvoiceData.moreDetails.HasUOM = _item.moredetails.HasUOM;
                string qtyin = "";
                _InvoiceDtx.UI.qtyEnable = true;
                _InvoiceDtx._InvoiceData.qtyUnits.Clear();
                _InvoiceDtx._InvoiceData.Name = _item.Name;
                _InvoiceDtx._InvoiceData.Code = _item.code;
                var u = _InvoiceDtx._InvoiceData.uid = _item.uidx;
                _VCode2 = _VCode1 = u;
                _InvoiceDtx._InvoiceData.uniqid = Guid.NewGuid().ToString("N");
                qtyin = _item.Quantityin;
                // Sprice0 always holds the item's own selling price. It stays the fallback for the
                // price-level choice, even when a carried-over price is applied.
                _InvoiceDtx._InvoiceData.Sprice0 = _InvoiceDtx._InvoiceData.price = _item.SellingPrice;
                _InvoiceDtx._InvoiceData.Tax = _item.VAT;
                _InvoiceDtx._InvoiceData.Cess = _item.moredetails.moreDetials.Cess;
                _InvoiceDtx._InvoiceData.moreDetails.IncTax = _item.SPInclTax;
                // The tax-inclusive price is only seeded when no price was carried over.
                if (_item.SPInclTax && price == 0)
                {
                    _InvoiceDtx._InvoiceData.PriceincTax = Math.Round(_item.SellingPriceWtax, 6);
                }
                if (price != 0)
                {
                    _InvoiceDtx._InvoiceData.price = price;
                }
                _InvoiceDtx._InvoiceData.Sprice1 = _item.SellingPrice1;
                _InvoiceDtx._InvoiceData.Sprice2 = _item.SellingPrice2;
                _InvoiceDtx._InvoiceData.SpriceCtn = _item.SellingPriceCtn;
                _InvoiceDtx._InvoiceData.moreDetails.descri = _InvoiceDtx._InvoiceData.itemdetails.Des = _item.Description;
                _InvoiceDtx._InvoiceData.moreDetails.nick = _item.moredetails.StockDetails.nick;
                _InvoiceDtx._InvoiceData.moreDetails.Color = _item.moredetails.StockDetails.Colour;
                _InvoiceDtx._InvoiceData.moreDetails.Part = _item.moredetails.StockDetails.Part;
                _InvoiceDtx._InvoiceData.moreDetails.Company = _item.company;
                _InvoiceDtx._InvoiceData.moreDetails.Brand = _item.Brand;
                _InvoiceDtx._InvoiceData.moreDetails.Size = _item.size;
                _InvoiceDtx._InvoiceData.itemdetails.BPrice = _item.cost;
                var itemInList = ItemsModel._itemList?.GetItemByUid(_item.uidx);
                if (itemInList != null)
                {
                    itemInList.PurchaseAvgCost = null;
                }

                // An unrecognised price type falls back to cost. A zero result then falls back to
                // BuyingPrice.
                if (Models.Sealed.PelbevanPref._orgRules.ItemPricetype == "cost")
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = _item.cost;
                }
                else if (Models.Sealed.PelbevanPref._orgRules.ItemPricetype == "BuyingPrice")
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = _item.BuyingPrice;
                }
                else
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = _item.cost;
                }

                if (_InvoiceDtx._InvoiceData.BuyingPrice == 0)
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = _item.BuyingPrice;
                }

                if (Models.Sealed.PelbevanPref._orgRules.TaxInc)
                {
                    _InvoiceDtx._InvoiceData.BuyingPrice = ZendeRixHelper.TaxCalc(_InvoiceDtx._InvoiceData.BuyingPrice, _item.VAT, true);
                }
                _InvoiceDtx._InvoiceData.MRP = _item.MRP;
                _InvoiceDtx._InvoiceData.alias = _item.NameAli;
                _InvoiceDtx._InvoiceData.Bundle = _item.bundle;
                _InvoiceDtx._InvoiceData.child = _item.moredetails.isChild;
                _InvoiceDtx._InvoiceData.childID = _item.moredetails.ChildID;
                _InvoiceDtx._InvoiceData.item_More = _item.moredetails.DeepCopy(true);
                _InvoiceDtx._InvoiceData.Porc = _item.porc;
                _InvoiceDtx._InvoiceData.moreDetails.porc = _item.porc;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.L = _item.moredetails.Dimen.L;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.W = _item.moredetails.Dimen.W;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.T = _item.moredetails.Dimen.T;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.CftCalc = _item.moredetails.Dimen.CftCalc;
                _InvoiceDtx._InvoiceData.moreDetails.Dimen.Sqf = _item.moredetails.Dimen.Sqf;
                _InvoiceDtx._InvoiceData.moreDetails.SubVal = _item.moredetails.Sub.Val;
                _InvoiceDtx._InvoiceData.moreDetails.Subper = _item.moredetails.Sub.Period;
                // Carried-over values win when set. False booleans, empty strings and a zero VIdx
                // fall back to the item's variant.
                _InvoiceDtx._InvoiceData.moreDetails.VName = !string.IsNullOrEmpty(_VName) ? _VName : _item.moredetails.Variant.VName;
                var _VCodeTmp = _item.moredetails.Variant?.VCode;
                // Unlike the fields around it, the item's own variant code wins over the
                // carried-over one. The item code is the last fallback.
                _InvoiceDtx._InvoiceData.moreDetails.VCode = !string.IsNullOrEmpty(_VCodeTmp) ? _VCodeTmp : !string.IsNullOrEmpty(_VCode) ? _VCode : _item.code;
                _InvoiceDtx._InvoiceData.moreDetails.MultiCode = _MultiVCode ? _MultiVCode : _item.moredetails.Variant.MultiCode;
                _InvoiceDtx._InvoiceData.moreDetails.SingleCode = _SingleVCode ? _SingleVCode : _item.moredetails.Variant.SingleCode;
                _InvoiceDtx._InvoiceData.moreDetails.InvNo = !string.IsNullOrEmpty(_InvNo) ? _InvNo : _item.moredetails.Variant.InvNo;
                _InvoiceDtx._InvoiceData.moreDetails.HasVarient = _hasVarient ? _hasVarient : _item.moredetails.Variant.HasVariant;
                _InvoiceDtx._InvoiceData.moreDetails.HasBatch = _item.moredetails.HasBatch;
                _InvoiceDtx._InvoiceData.moreDetails.IsBatch = _item.moredetails.isBatch;
                _InvoiceDtx._InvoiceData.moreDetails.Batch = _item.moredetails?.Batch?.ShallowCopy();
                // The batch list is rebuilt from search rows with this uid. Rows without a batch
                // number are skipped.
                if (_InvoiceDtx._InvoiceData.moreDetails.HasBatch)
                {
                    _InvoiceDtx._InvoiceData.item_More.BatchList.Clear();
                    var batchItems = ItemsModel._itemList.ItemSearchList.Where(x => x.UID == u);
                    foreach (var batchItem in batchItems)
                    {
                        if (batchItem.Batch != null && !string.IsNullOrEmpty(batchItem.Batch.BatchNo))
                        {
                            _InvoiceDtx._InvoiceData.item_More.BatchList.Add(batchItem.Batch);
                        }
                    }
                }
                _InvoiceDtx._InvoiceData.moreDetails.IsVariant = _isVarient ? _isVarient : _item.moredetails.isVariant;
                _InvoiceDtx._InvoiceData.moreDetails.VIdx = _VIdx != 0 ? _VIdx : _item.moredetails.Variant.VIdx;
                _InvoiceDtx._InvoiceData.moreDetails.CentralSyncId = _item.moredetails.CentralSyncId;
                _InvoiceDtx._InvoiceData.moreDetails.VType = _item.moredetails.Variant.VType ?? "";
                _InvoiceDtx._InvoiceData.moreDetails.VCentralSyncId = _item.moredetails.Variant.CentralSyncId ?? "";
                ItemWarrantyGuaranteeHelper.ApplyFromItemMaster(_InvoiceDtx._InvoiceData, _item, _InvoiceDtx.invDate, false);

                // Recomputes the derived prices now that price and tax are set. It runs again
                // after the price level, price groups and discount change the price.
                _InvoiceDtx._InvoiceData.OnPriceWithoutTaxChange();

                // Always sync pref from disk so stale in-memory flags never skip location hydration.
                SettingsModel.RefreshSameItemLocationFromDisk();
                // Started here and awaited together with the customer price task, so both run
                // while the price-group and price-level steps execute.
                Task singleLocationTask = SettingsModel.IsSameItemLocationBillingActive
                    ? ApplyConfiguredBillingLocationAsync(_InvoiceDtx, _item)
                    : PopulateCartStockLocationsAsync(_InvoiceDtx._InvoiceData, _item);

                _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.self = bookSelf;
                // Cleared so price groups from the previously selected item do not remain.
                _InvoiceDtx._InvoiceData.priceGroupList.Clear();
                // A customer with a group only gets rows of that group. A customer whose group is
                // exactly "" gets the ungrouped rows.
                if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.cosid))
                {
                    if (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.group))
                    {
                        if (_InvoiceDtx._InvoiceData.item_More.multiPrice.Count > 0)
                        {
                            foreach (var mprice in _InvoiceDtx._InvoiceData.item_More.multiPrice)
                                if (mprice.PriceGroup == _InvoiceDtx.Customerx.group)
                                {
                                    _InvoiceDtx._InvoiceData.AddPriceGroup(mprice);
                                }
                        }                     
                    }
                    
                    if (_InvoiceDtx.Customerx.group == "")
                    {
                        if (_InvoiceDtx._InvoiceData.item_More.multiPrice.Count > 0)
                        {
                            foreach (var mprice in _InvoiceDtx._InvoiceData.item_More.multiPrice)
                                if (mprice.PriceGroup == _InvoiceDtx.Customerx.group)
                                {
                                    _InvoiceDtx._InvoiceData.AddPriceGroup(mprice);
                                }
                        }                       
                    }
                }
                else
                {
                    // With no customer, only ungrouped rows that carry a group price are added.
                    if (_InvoiceDtx._InvoiceData.item_More.multiPrice.Count > 0)
                    {
                        foreach (var mprice in _InvoiceDtx._InvoiceData.item_More.multiPrice)
                            if (mprice.PriceGroup == "" && !string.IsNullOrEmpty(mprice.GroupPrice))
                            {
                                _InvoiceDtx._InvoiceData.AddPriceGroup(mprice);
                            }
                    }
                }

                // "W" uses Sprice2 and "O" uses Sprice1, each falling back to Sprice0 when zero.
                // Any other non-empty value uses Sprice0. All of these override a carried-over
                // price.
                if (!string.IsNullOrEmpty(_InvoiceDtx.MultiP))
                {
                    if (_InvoiceDtx.MultiP == "W")
                    {
                        if (_InvoiceDtx._InvoiceData.Sprice2 != 0)
                        {
                            _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice2;
                        }
                        else
                        {
                            _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice0;
                        }
                    }
                    else if (_InvoiceDtx.MultiP == "O")
                    {
                        if (_InvoiceDtx._InvoiceData.Sprice1 != 0)
                        {
                            _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice1;
                        }
                        else
                        {
                            _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice0;
                        }
                    }
                    else
                    {
                        _InvoiceDtx._InvoiceData.price = _InvoiceDtx._InvoiceData.Sprice0;
                    }
                }

                // Only a carried-over quantity other than 1 is written back. For example, a
                // previous qty of 3 leaves the new line at 3.
                if (qty != 1)
                {
                    _InvoiceDtx._InvoiceData.qty = qty;
                }

                // The base unit converts 1:1 unless the line is a child or UOM item, in which case
                // it uses the item bundle.
                double bundle = 1;
                if (_InvoiceDtx._InvoiceData.child || _InvoiceDtx._InvoiceData.moreDetails.isUOM)
                {
                    bundle = _item.bundle;
                }

                priceselectfun(_InvoiceDtx);
                Task priceTask = CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);
                await Task.WhenAll(singleLocationTask, priceTask);

                // This runs after the await so it follows the stock-location population started
                // above.
                if (!SettingsModel.IsSameItemLocationBillingActive)
                {
                    ApplyDefaultItemSaleLocation(_InvoiceDtx, _item);
                }

                // The discount is applied after price levels and customer group prices have
                // settled the price.
                FindItemDiscount(_InvoiceDtx._InvoiceData, _item, _InvoiceDtx.Customerx.group);
                // The base unit must be added first, because the selected unit below is
                // qtyUnits.First().
                _InvoiceDtx._InvoiceData.AddqtyUnits(qtyin, bundle, _InvoiceDtx._InvoiceData.price, _InvoiceDtx._InvoiceData.Code, _InvoiceDtx._InvoiceData.moreDetails.isUOM);
                // Child lines only get the base unit.
                if (!_InvoiceDtx._InvoiceData.child)
                {
                    // Master DZN units are skipped because a DZN unit is always appended last. It
                    // is priced at 12 times the current price, so 2.50 gives 30.00.
                    foreach (var x in _item.moredetails.UoM.Where(x => x.ToUQC != "DZN"))
                    {
                        _InvoiceDtx._InvoiceData.AddqtyUnits(x.ToUQC, x.Convert, x.Price, x.BCode, true);
                    }
                    // A carton unit is only offered when the bundle is not 1 and the carton price
                    // is set and differs from the selling price.
                    if (_item.bundle != 1 && _item.SellingPriceCtn != 0 && _item.SellingPriceCtn != _item.SellingPrice)
                    {
                        _InvoiceDtx._InvoiceData.AddqtyUnits("CTN", _item.bundle, _item.SellingPriceCtn, _item.code);
                    }
                    _InvoiceDtx._InvoiceData.AddqtyUnits("DZN", 12, _InvoiceDtx._InvoiceData.price * 12, _InvoiceDtx._InvoiceData.Code);
                }
                _InvoiceDtx._InvoiceData.qtyin = _InvoiceDtx._InvoiceData.qtyUnits.First();
                _InvoiceDtx._InvoiceData.OnPriceWithoutTaxChange();
                // Rental items always get a stock figure, whatever the stock display settings are.
                if (SettingsModel._PelbevanSet.stockonbill || SettingsModel._PelbevanSet.outofstock || _InvoiceDtx._InvoiceData.Porc == ItemsType.Rental)
                {
                    // The search figure is shown straight away. A zero figure keeps any non-zero
                    // stock already on the line. Both are replaced by the live totals below.
                    if (cost != 0 || _InvoiceDtx._InvoiceData.stock == 0)
                    {
                        _InvoiceDtx._InvoiceData.stock = cost;
                        _InvoiceDtx.ItemSearchVM?.SetBillingStockBreakdown(cost, 0, 0);
                    }
                    var _stocks = await PelbeVanItemHelper.GetLiveStockAvailableForItem(_InvoiceDtx._InvoiceData.uid);
                    string? filterLoc = _InvoiceDtx._InvoiceData.moreDetails.LocationId ?? string.Empty;
                    // Live stock rows are filtered by location ids in the "LC_" form.
                    if (!string.IsNullOrEmpty(filterLoc) && !filterLoc.StartsWith("LC_"))
                    {
                        filterLoc = "LC_" + filterLoc;
                    }
                    // For multi-code variants, if the line location has no rows for this variant
                    // code, the line moves to the first matching row's location. Rows for the
                    // current order_id are preferred.
                    if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode && !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.moreDetails.VCode))
                    {
                        string lineLoc = PelbeVanItemHelper.NormalizeStockLocationId(filterLoc);
                        var branchScope = _stocks
                            .Where(x => x.mseq == SettingsModel.order_id && x.VCode == _InvoiceDtx._InvoiceData.moreDetails.VCode)
                            .ToList();
                        if (!branchScope.Any())
                        {
                            branchScope = _stocks.Where(x => x.VCode == _InvoiceDtx._InvoiceData.moreDetails.VCode).ToList();
                        }
                        if (branchScope.Any() &&
                            !branchScope.Any(x => string.Equals(PelbeVanItemHelper.NormalizeStockLocationId(x.Loc_id), lineLoc, StringComparison.OrdinalIgnoreCase)))
                        {
                            string first = PelbeVanItemHelper.NormalizeStockLocationId(branchScope[0].Loc_id);
                            _InvoiceDtx._InvoiceData.moreDetails.LocationId = first;
                            _InvoiceDtx._InvoiceData.moreDetails.Location = PelbeVanItemHelper.GetLocalLocationName(branchScope[0].Loc_id);
                            EnsureSavedLocationInStockList(_InvoiceDtx._InvoiceData);
                            _InvoiceDtx._InvoiceData.LocationListChange();
                            // The filter is kept in the "LC_" form to match the new location.
                            filterLoc = string.IsNullOrEmpty(first) ? string.Empty : "LC_" + first;
                        }
                    }
                    string? filterBatchNo = _InvoiceDtx._InvoiceData.moreDetails.Batch?.BatchNo ?? string.Empty;
                    // The variant filter is the VIdx text, or empty when VIdx is 0. Multi-code
                    // lines append "✰" and the code, so VIdx 4 with code "A1" gives "4✰A1".
                    string? filterVariantId = (_InvoiceDtx._InvoiceData.moreDetails.VIdx != 0 ? _InvoiceDtx._InvoiceData.moreDetails.VIdx.ToString() : "");
                    if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                        filterVariantId = filterVariantId + "✰" + _InvoiceDtx._InvoiceData.moreDetails.VCode;
                    var billingTotals = PelbeVanItemHelper.SumStockDisplayTotals(
                        PelbeVanItemHelper.FilterLiveStockRows(_stocks, filterLoc, filterBatchNo, filterVariantId));
                    // The line stock becomes the forecast total for the filtered rows, replacing
                    // the search figure.
                    _InvoiceDtx._InvoiceData.stock = billingTotals.Forecast;
                    _InvoiceDtx.ItemSearchVM?.SetBillingStockBreakdown(
                        billingTotals.Forecast,
                        billingTotals.StockInHold,
                        billingTotals.StockOutHold);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure is only shown as an alert, and the line may be left partly filled.
            MessageBox2.GetService().Alert(ex.Message,"Item Search",MessageType.Error);
        }
    }

        
        public static async Task<bool> AddingTable(SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
    // Copied before any check, so the input keeps Porc in moreDetails even when the add is
    // rejected.
    _InvoiceDtx._InvoiceData.moreDetails.porc = _InvoiceDtx._InvoiceData.Porc;
    // A zero price on a non-free item is filled from the cached item list first, so the fetch at
    // the next step runs only when the cache has no usable price.
    if (_InvoiceDtx._InvoiceData.price == 0 &&
        !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) &&
        !_InvoiceDtx._InvoiceData.moreDetails.foc)
    {
        var cachedItem = ItemsModel._itemList.ItemList
            .FirstOrDefault(x => x.UID == _InvoiceDtx._InvoiceData.uid);

        // A cached selling price of zero counts as no price and falls through to the fetch below.
        if (cachedItem != null && cachedItem.SellingPrice != 0)
        {
            _InvoiceDtx._InvoiceData.price = cachedItem.SellingPrice;
            _InvoiceDtx._InvoiceData.Sprice0 = cachedItem.SellingPrice;

            if (cachedItem.SPInclTax)
            {
                // The stored tax-inclusive price wins; it is computed from SellingPrice and VAT
                // only when that stored value is zero.
                _InvoiceDtx._InvoiceData.PriceincTax = cachedItem.SellingPriceWtax != 0
                    ? cachedItem.SellingPriceWtax
                    : ZendeRixHelper.TaxCalc(
                        cachedItem.SellingPrice,
                        cachedItem.VAT,
                        true);
            }
        }
    }

    if (_InvoiceDtx._InvoiceData.price == 0 &&
        !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.Name) &&
        !string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) &&
        !_InvoiceDtx._InvoiceData.moreDetails.foc)
    {
        double fetchedSprice = await PelbeVanInvoiceHelper2.GetService().ShowZeroPrice(
            _InvoiceDtx._InvoiceData);

        // A NaN or zero fetched price rejects the item, so a line is never added at zero unless it
        // is free.
        if (double.IsNaN(fetchedSprice) || fetchedSprice == 0)
        {
            if (!_InvoiceDtx._InvoiceData.moreDetails.foc)
            {
                return false;
            }
        }

        _InvoiceDtx._InvoiceData.price = fetchedSprice;
        _InvoiceDtx._InvoiceData.Sprice0 = fetchedSprice;
    }

    if (_InvoiceDtx._InvoiceData.qty == 0)
    {
                MessageBox2.GetService().ShowN("Quantity is zero");
                return false;
            }


            // Selling below BuyingPrice is blocked unless the InvPrice access limit allows it.
            if (!PelbevanPref._accessLimit.sales.InvPrice &&
                _InvoiceDtx._InvoiceData.BuyingPrice > _InvoiceDtx._InvoiceData.price)
            {
                await MessageBox2.GetService().ShowMD(
                    "You cannot change price for " +
                    _InvoiceDtx._InvoiceData.Name +
                    " because selling price is less than item cost.",
                    "Price Mismatch",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);

                return false;
            }

            try
            {
                if (string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid))
                {
                    MessageBox2.GetService().Alert(
                        "Item UID is empty!",
                        "Invalid UID",
                        MessageType.Notification);

                    return false;
                }

                if (string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.Name))
                {
                    MessageBox2.GetService().Alert(
                        "Item Name is empty!",
                        "Invalid Item Name",
                        MessageType.Notification);

                    return false;
                }

                bundleset(_InvoiceDtx);

                _InvoiceDtx.inputchenge();

                // With UngroupItems on, obj stays null, so every add becomes a new cart line
                // instead of merging.
                var obj = _InvoiceDtx.UI.salesSettings.UngroupItems
                    ? null
                    : _InvoiceDtx.Data.FirstOrDefault(IsExisting);

                double stockMinusQty;

                // Multi-code lines count one unit per matching line (Bundle, or 1 when Bundle is
                // zero), not qty times Bundle.
                if (_InvoiceDtx._InvoiceData.moreDetails.MultiCode)
                {
                    string mcVCode = !string.IsNullOrWhiteSpace(_InvoiceDtx._InvoiceData.moreDetails.VCode)
                        ? _InvoiceDtx._InvoiceData.moreDetails.VCode
                        : _InvoiceDtx._InvoiceData.Code;

                    string _mcVCode = mcVCode?.Trim() ?? "";

                    bool MultiCodeOnhand(SalesModel.InvoiceData i)
                    {
                        if (i == null)
                            return false;

                        // An empty searched code matches nothing, so blank codes never add to the
                        // on-hand count.
                        bool isExisting =

                            i.uid == _InvoiceDtx._InvoiceData.uid &&

                            i.Name == _InvoiceDtx._InvoiceData.Name &&

                            // defensively ignore empty searched MCode
                            !string.IsNullOrEmpty(_mcVCode) &&

                            i.moreDetails.VCode == _mcVCode &&

                            i.BatchRefNo == _InvoiceDtx._InvoiceData.BatchRefNo;

                        return isExisting;
                    }

                    // Example: two matching lines with Bundle 0 and 6 give 1 + 6 = 7 on hand.
                    double multiCodeOnhand = _InvoiceDtx.Data
                        .Where(MultiCodeOnhand)
                        .Sum(x => x.Bundle == 0 ? 1 : x.Bundle);

                    stockMinusQty =
                        _InvoiceDtx._InvoiceData.stock -
                        multiCodeOnhand;
                }
                else
                {
                    // Example: a matching line with qty 2 and Bundle 6 counts 12; with stock 20,
                    // stockMinusQty is 8. A line with Bundle 0 counts its qty, as Bundle 1.
                    double varCodeOnhand = _InvoiceDtx.Data
                        .Where(VarCodeOnhand)
                        .Sum(x => x.qty * (x.Bundle == 0 ? 1 : x.Bundle));

                    stockMinusQty =
                        _InvoiceDtx._InvoiceData.stock -
                        varCodeOnhand;
                }
                if (obj != null)
                {
                    if (await CanAddToSales(_InvoiceDtx, stockMinusQty))
                    {
                        // All is used only for its side effect; the lambda returns true so every
                        // line is visited and lastAdded is cleared on all.
                        _InvoiceDtx.Data.All(x =>
                        {
                            x.lastAdded = false;
                            return true;
                        });

                        obj.lastAdded = true;

                        obj.AddedTime = DateTime.Now;

                        _InvoiceDtx.MarkPendingFreeDivert(obj);

                        if (obj.moreDetails.MultiCode)
                        {
                            string mcCode = !string.IsNullOrWhiteSpace(_InvoiceDtx._InvoiceData.moreDetails.VCode)
                                ? _InvoiceDtx._InvoiceData.moreDetails.VCode
                                : _InvoiceDtx._InvoiceData.Code;

                            string _mcCode = mcCode?.Trim() ?? "";

                            // A code already on any cart line (its own code or one in its list)
                            // rejects the scan before qty changes, so a duplicate code never adds
                            // stock.
                            if (!string.IsNullOrEmpty(_mcCode) &&
                                _InvoiceDtx.Data.Any(x => x.moreDetails.VCode == _mcCode || x.moreDetails.VCodeList.Contains(_mcCode)))
                            {
                                MessageBox2.GetService().ShowN(
                                    '\'' + _mcCode + "' is already in the cart.");

                                _InvoiceDtx._InvoiceData.Dispose1();
                                return false;
                            }

                            if (!string.IsNullOrEmpty(_mcCode))
                            {
                                obj.moreDetails.VCodeList.Add(_mcCode);
                            }
                        }

                        // The quantity is merged only after the duplicate-code check has passed.
                        obj.qty += _InvoiceDtx._InvoiceData.qty;

                        _InvoiceDtx._InvoiceData.Dispose1();
                        _InvoiceDtx.SelectedData = obj;

                        // Removing and re-inserting at index 0 moves the merged line to the top of
                        // the cart.
                        if (_InvoiceDtx.UI.salesSettings.CartOrderLastToTop)
                        {
                            _InvoiceDtx.Data.Remove(obj);
                            _InvoiceDtx.Data.Insert(0, obj);
                        }

                        _InvoiceDtx.inputchenge();

                        return true;
                    }

                    return false;
                }

                // New item mode
                obj = _InvoiceDtx._InvoiceData;

                if (await CanAddToSales(_InvoiceDtx, stockMinusQty))
                {
                    obj.lastAdded = true;

                    // Example: qty 2.5, PriceincTax 10.456 and CurrencyDecimal 2 give "2.5x10.46
                    // Price:" followed by the rounded total.
                    string line1 = (obj.Name + "                          ")
                        .ToUpper();

                    string line2 =
                        $"{Math.Round(obj.qty, 3)}x" +
                        $"{Math.Round(obj.PriceincTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}" +
                        $" Price:{Math.Round(obj.total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal)}";

                    ZendeRixHelper.ToBCD(line1, line2);

                    // obj is the same object as _InvoiceData, so it is added before Dispose1
                    // clears the input.
                    await _InvoiceDtx.AddData();

                    _InvoiceDtx.UI.showCart = true;
                    _InvoiceDtx._InvoiceData.Dispose1();
                    _InvoiceDtx.UI.ItemSearchShow = false;

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Alert(
                    "Name and UID Not Found " + ex.Message,
                    "additem",
                    MessageType.Error);
            }

            _InvoiceDtx._InvoiceData.Dispose();
            _InvoiceDtx.UI.ItemSearchShow = false;

            return true;

            // A merge needs the same uid, name, batch, serial number, and manufacturing and expiry
            // values, so differing serials or dates stay on separate lines.
            bool IsExisting(SalesModel.InvoiceData i)
            {
                if (i == null)
                    return false;

                bool isExisting =
    i.uid == _InvoiceDtx._InvoiceData.uid &&
    i.Name == _InvoiceDtx._InvoiceData.Name &&

    i.BatchRefNo == _InvoiceDtx._InvoiceData.BatchRefNo &&

    i.SerialNo == _InvoiceDtx._InvoiceData.SerialNo &&
    i.moreDetails.Manufacturing == _InvoiceDtx._InvoiceData.moreDetails.Manufacturing &&
    i.moreDetails.Expiry == _InvoiceDtx._InvoiceData.moreDetails.Expiry;

                return isExisting;
            }

            // This match is looser than IsExisting: it ignores serial and dates, so stock is
            // counted across all lines of the same batch.
            bool VarCodeOnhand(SalesModel.InvoiceData i)
            {
                if (i == null)
                    return false;

                return i.uid == _InvoiceDtx._InvoiceData.uid &&
                       i.Name == _InvoiceDtx._InvoiceData.Name &&

                       i.BatchRefNo == _InvoiceDtx._InvoiceData.BatchRefNo;
            }
        }


        /// <summary>
        /// Reservations are captured before ActiveTables reloads the tables and are put back
        /// afterwards, so a refresh does not clear them.
        /// </summary>
        static async Task RefreshReserveTableAsync()
        {
            if (PelbevanPref._FloorList?.Data == null || PelbevanPref._FloorList.Data.Count == 0)
                return;

            // The key is FloorId and TableId joined by '|', compared ordinally.
            var reservedKeys = new HashSet<string>(StringComparer.Ordinal);

            try
            {
                foreach (var t in AllFloorTables())
                    if (t.isReserved)
                        reservedKeys.Add(t.FloorId + "|" + t.TableId);
            }
            catch { }

            await ActiveTables();

            if (reservedKeys.Count == 0)
                return;

            try
            {
                foreach (var t in AllFloorTables())
                {
                    if (reservedKeys.Contains(t.FloorId + "|" + t.TableId))
                        t.isReserved = true;
                }

                // The selected floor's lists are rebuilt so the restored flags are shown.
                PelbevanPref._FloorList.SelectedFloor?.RefreshTableLists();
            }
            catch { }
        }


        public static async Task AddCustomerFromCart(
    SalesModel.InvoiceMainDatas _InvoiceDtx,
    string id)
        {
            if (string.IsNullOrEmpty(id))
                return;

            ZendeRix.Models.SalesModel.Customer selectedCustomer;

            var cachedCustomer =
                await ZendeRix.Models.CrmStatic._customerList.TryGetCustomerByIdAsync(id);

            // Customers not in the cache go through SelectCustomer instead.
            if (cachedCustomer == null)
            {
                await SelectCustomer(_InvoiceDtx, id);
                return;
            }

            // Read before ApplySelectedCustomerRow replaces Customerx; a null group becomes "".
            string previousCustomerGroup =
                _InvoiceDtx.Customerx.group ?? "";

            selectedCustomer = new SalesModel.Customer
            {
                cosid = cachedCustomer.id,
                cosname = cachedCustomer.Name,
                CusMob = cachedCustomer.MobNo,
                CusAddress = cachedCustomer.address,
                GSTIN = cachedCustomer.GSTIN,
                group = cachedCustomer.group,
                type = "Customer",
                statecode = cachedCustomer.statecode,
                place = cachedCustomer.place,
                UID = cachedCustomer.UID,
                mores = cachedCustomer.moredetails
            };

            // Apply customer row and local selection
            ApplySelectedCustomerRow(_InvoiceDtx, selectedCustomer);

            await ApplyCustomerFinancialsAsync(_InvoiceDtx, id);

            if (!_InvoiceDtx.editing)
            {
                // With DCredit on, every fresh bill defaults to due; otherwise only credit
                // customers do.
                if (!SettingsModel._PelbevanSet.DCredit)
                {
                    if (selectedCustomer.mores?.cusmores?.creditCustomer == true)
                    {
                        _InvoiceDtx.invPay.XDue = true;
                    }
                }
                else
                {
                    _InvoiceDtx.invPay.XDue = true;
                }
            }

            // FINAL SAFETY: Honor DefPay ONLY for fresh bills
            if (!_InvoiceDtx.editing)
            {
                if (PelbevanPref._orgRules.Pay.PayDefault == "wallet")
                {
                    _InvoiceDtx.invPay.XWallet = true;
                }
                else if (PelbevanPref._orgRules.Pay.PayDefault == "due")
                {
                    _InvoiceDtx.invPay.XDue = true;
                }

                _InvoiceDtx.ItemSearchVM.NotifyFinancialPropertiesChanged();
            }
            // Applied after PayDefault, so a credit customer always gets due set even when wallet
            // is the default.
            if (!_InvoiceDtx.editing)
            {
                if (selectedCustomer.mores?.cusmores?.creditCustomer == true)
                {
                    _InvoiceDtx.invPay.XDue = true;
                }
            }

            bool groupChanged =
    previousCustomerGroup != cachedCustomer.group;

            // The cart is repriced only for fresh bills that already have lines and a changed
            // customer group.
            if (!_InvoiceDtx.editing && groupChanged && _InvoiceDtx.Data.Any())
            {
                await CustomerGroupPrice(
                    _InvoiceDtx,
                    _InvoiceDtx._InvoiceData,
                    _InvoiceDtx.Customerx);

                _InvoiceDtx.inputchenge();
            }

            LoadLoyalityPoints(_InvoiceDtx);

            _InvoiceDtx.SearchItemFocus?.Invoke();
            _InvoiceDtx.UI.CustomerSearchShow = false;
        }

        public static async Task LoadJobCardItemsAsync(InvoiceMainDatas _InvoiceDtx, string jobName = "", string id = "")
        {
            string strNew = "";
            if (!string.IsNullOrEmpty(id))
                strNew = await PelbeVanDb.MySQLStringAsync($"SELECT s.moredetails FROM pelbevan_pref s WHERE s.mode='jobcard' and s.id='{MySqlConnector.MySqlHelper.EscapeString(id)}'", "");
            else if (id == "" && !string.IsNullOrEmpty(jobName))
            {
                strNew = await PelbeVanDb.MySQLStringAsync($"SELECT s.moredetails FROM pelbevan_pref s WHERE s.mode='jobcard' and COALESCE(s.moredetails->>'$.jobcardtype','')='{MySqlConnector.MySqlHelper.EscapeString(jobName)}'", "");
                // Loading by name needs a second query for the id, matching the same jobcardtype
                // as the details query.
                id = await PelbeVanDb.MySQLStringAsync($"SELECT s.id FROM pelbevan_pref s WHERE s.mode='jobcard' and COALESCE(s.moredetails->>'$.jobcardtype','')='{MySqlConnector.MySqlHelper.EscapeString(jobName)}'", "");
            }

            if (ZendeRixHelper.IsValidJson(strNew))
            {
                // Capture prior values by UniqueID / Head so they can fill blank fields after reload.
                Dictionary<string, string> prevByUniqueID = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, string> prevByHead = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (_InvoiceDtx._jobCard?.JobCardMd?.Data != null)
                {
                    foreach (var f in _InvoiceDtx._jobCard.JobCardMd.Data)
                    {
                        // Blank values are never recorded, so they can never fill anything. If two
                        // fields share a UniqueID or Head, the later non-blank value wins.
                        if (string.IsNullOrWhiteSpace(f.val)) continue;
                        if (!string.IsNullOrWhiteSpace(f.UniqueID)) prevByUniqueID[f.UniqueID] = f.val;
                        if (!string.IsNullOrWhiteSpace(f.Head)) prevByHead[f.Head] = f.val;
                    }
                }

                var _idx = _InvoiceDtx._jobCard.idx;
                var _jobcardtype = _InvoiceDtx._jobCard?.JobCardMd?.jobcardtype ?? "";
                var _formatEst  = _InvoiceDtx._jobCard?.JobCardMd?.PrintFormatEst  ?? "";
                var _formatOrd  = _InvoiceDtx._jobCard?.JobCardMd?.PrintFormatOrder ?? "";
                var _formatSale = _InvoiceDtx._jobCard?.JobCardMd?.PrintFormatSale ?? "";

                // Deserializing replaces JobCardMd entirely, so entered values, the print-format
                // choices and idx must all be read before this line.
                _InvoiceDtx._jobCard.JobCardMd = Newtonsoft.Json.JsonConvert.DeserializeObject<jobcardtyp>(strNew);
                var parsedJobCard = _InvoiceDtx._jobCard.JobCardMd;
                parsedJobCard?.LoadPrintFormats(parsedJobCard);
                // Saved print formats are reapplied only when the reloaded template has the same
                // jobcardtype (case-insensitive). A different template keeps the defaults set by
                // LoadPrintFormats.
                if (parsedJobCard != null &&
                    !string.IsNullOrWhiteSpace(_jobcardtype) &&
                    string.Equals(_jobcardtype, parsedJobCard.jobcardtype, StringComparison.OrdinalIgnoreCase))
                {
                    parsedJobCard.SelectPrintFormat(BillFormatHelper.JobCardFormatKind.Estimate, _formatEst);
                    parsedJobCard.SelectPrintFormat(BillFormatHelper.JobCardFormatKind.Order, _formatOrd);
                    parsedJobCard.SelectPrintFormat(BillFormatHelper.JobCardFormatKind.Sale, _formatSale);
                }
                // An existing idx is kept. The looked-up id is used only when the card had none.
                if (string.IsNullOrWhiteSpace(_idx))
                    _InvoiceDtx._jobCard.idx = id;
                else
                    _InvoiceDtx._jobCard.idx = _idx;

                // Backfill blank values from prior selections
                if (_InvoiceDtx._jobCard.JobCardMd?.Data != null)
                {
                    foreach (var f in _InvoiceDtx._jobCard.JobCardMd.Data)
                    {
                        // Template values win. Only blank fields are filled, and a UniqueID match
                        // takes precedence over a Head match.
                        if (!string.IsNullOrWhiteSpace(f.val)) continue;
                        string prev;
                        if (!string.IsNullOrWhiteSpace(f.UniqueID) && prevByUniqueID.TryGetValue(f.UniqueID, out prev))
                            f.val = prev;
                        else if (!string.IsNullOrWhiteSpace(f.Head) && prevByHead.TryGetValue(f.Head, out prev))
                            f.val = prev;
                    }
                }

                // Populate ListitemsIgnore for every Database-type field.
                var dbFields = _InvoiceDtx._jobCard.JobCardMd.Data
                    .Where(x => !string.IsNullOrEmpty(x.dbdatas) && string.Equals(x.datafrom, "Database", StringComparison.OrdinalIgnoreCase));
                foreach (var f in dbFields)
                {
                    if (string.Equals(f.dbdatas, "Supplier", StringComparison.OrdinalIgnoreCase))
                    {
                        f.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("SupplierId", "Supplier", "supplier");
                    }
                    else if (string.Equals(f.dbdatas, "Customer", StringComparison.OrdinalIgnoreCase))
                    {
                        f.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("id", "Name", "customer");
                    }
                    else if (string.Equals(f.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase))
                    {
                        f.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("idstaff_register", "fname_staff", "staff_register");
                    }
                }

                // Restore the staff combo and the selected options of all fields.
                RestoreStaffComboFromAgent(_InvoiceDtx);
                // This runs after the Database fields' lists are loaded above, so those lists are
                // already in place when selections are restored.
                foreach (var field in _InvoiceDtx._jobCard.JobCardMd.Data)
                    field.RestoreSelectedOptions();

                _InvoiceDtx._jobCard.JobCardMd.ApplyNextServiceDate(_InvoiceDtx._jobCard.date);

                // Each item already tagged with a job card is offered for removal one by one.
                // Items answered No stay on the bill next to the new template items.
                var cancelCount = _InvoiceDtx.Data.Where(a => !string.IsNullOrEmpty(a.item_More.JobCardID)).Count();
                if (cancelCount > 0)
                {
                    var list = _InvoiceDtx.Data.Where(a => !string.IsNullOrEmpty(a.item_More.JobCardID)).ToList();
                    foreach (var item in list)
                    {
                        var isDelete = await MessageBox2.GetService().ShowMD($"Do you want to remove {item.Name} FROM list?", "Delete Confirm", MessageBoxButton.YesNo);
                        if (isDelete == MessageBoxResult.Yes)
                            _InvoiceDtx.RemoveData(item, true, true);
                    }
                }

                if (_InvoiceDtx._jobCard.JobCardMd.Items.Count > 0)
                {
                    foreach (var item in _InvoiceDtx._jobCard.JobCardMd.Items)
                    {
                        // This runs before every template item, including items the lookup below
                        // skips.
                        _InvoiceDtx._InvoiceData.Dispose();
                        _InvoiceDtx._InvoiceData.Dispose1();
                        // A template item is added only when the master list has the same Id and
                        // BatchCode. Unmatched items are skipped without notice.
                        var _mstitm = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.UID == item.UID && (x.moredetails?.Batch?.BatchNo ?? "") == (item.itemmore.BatchCode ?? ""));
                        if (_mstitm != null)
                        {
                            await ItemsMainToInvoiceData(_InvoiceDtx, false, _mstitm);

                            _InvoiceDtx._InvoiceData.Name = item.Name.ToString();
                            _InvoiceDtx._InvoiceData.qty = item.Qty;

                            // The tag is the jobcardtype, not idx, and it is what the removal
                            // check above looks for on the next load.
                            _InvoiceDtx._InvoiceData.item_More.JobCardID = _InvoiceDtx._jobCard.JobCardMd.jobcardtype;
                            await InvoiceDataToList(_InvoiceDtx);
                        }
                    }
                }
            }
        }


        /// Keeps the reserved flag of floor tables across a refresh of the active tables.
        public static async Task MarkReservedTablesAsync()
        {
            if (PelbevanPref._FloorList?.Data == null || PelbevanPref._FloorList.Data.Count == 0) return;

            // The key combines FloorId and TableId, so equal table ids on different floors stay
            // distinct.
            var reservedKeys = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // Flags are read before ActiveTables runs and are only ever set afterwards, never
                // cleared. A failure part-way through leaves a partial snapshot, and the refresh
                // still runs.
                foreach (var t in AllFloorTables())
                    if (t.isReserved) reservedKeys.Add($"{t.FloorId}|{t.TableId}");
            }
            catch { }

            await ActiveTables();

            // With nothing to restore, the floor's table lists are not refreshed here.
            if (reservedKeys.Count == 0) return;

            try
            {
                foreach (var t in AllFloorTables())
                    if (reservedKeys.Contains($"{t.FloorId}|{t.TableId}"))
                        t.isReserved = true;
                PelbevanPref._FloorList.SelectedFloor?.RefreshTableLists();
            }
            catch { }
        }


        public static async Task LoadInvoiceDataToInfo(InvoiceMainDatas _InvoiceDtx, string id)
        {
            if (string.IsNullOrEmpty(id))
                return;

            // A customer missing from the cached list is handed to SelectCustomer instead.
            CustomerModel selectedCustomer = await CrmStatic._customerList.TryGetCustomerByIdAsync(id);

            if (selectedCustomer == null)
            {
                await SelectCustomer(_InvoiceDtx, id);
                return;
            }

            // The old group is read before the new row is applied, so a group change can be
            // detected below.
            var cgroup = _InvoiceDtx.Customerx.group ?? "";
            var cusRow = new Customer
            {
                cosid = selectedCustomer.id,
                cosname = selectedCustomer.Name,
                CusMob = selectedCustomer.MobNo,
                CusAddress = selectedCustomer.address,
                GSTIN = selectedCustomer.GSTIN,
                group = selectedCustomer.group,
                type = "Customer",
                statecode = selectedCustomer.statecode,
                place = selectedCustomer.place,
                UID = selectedCustomer.UID,
                mores = selectedCustomer.moredetails
            };

            ApplySelectedCustomerRow(_InvoiceDtx, cusRow);

            await ApplyCustomerFinancialsAsync(_InvoiceDtx, id);

            // Auto-select Due for Credit Customer on new bills only (not on edit).
            if (!_InvoiceDtx.editing && (ZendeRix.Models.SettingsModel._PelbevanSet.DCredit || cusRow.mores?.cusmores?.creditCustomer == true))
                _InvoiceDtx.invPay.XDue = true;

            // Pre-select payment method from pref (wallet/due)
            if (!_InvoiceDtx.editing)
            {
                if (ZendeRix.Models.Sealed.PelbevanPref._orgRules.Pay.PayDefault == "wallet")
                    _InvoiceDtx.invPay.XWallet = true;
                else if (ZendeRix.Models.Sealed.PelbevanPref._orgRules.Pay.PayDefault == "due")
                    _InvoiceDtx.invPay.XDue = true;

                _InvoiceDtx.ItemSearchVM.NotifyFinancialPropertiesChanged();
            }

            // Force Due when Credit Customer is checked (new bills only).
            if (!_InvoiceDtx.editing && cusRow.mores?.cusmores?.creditCustomer == true)
                _InvoiceDtx.invPay.XDue = true;

            // Group prices are recalculated only on new bills that already have lines and whose
            // customer group changed.
            if (!_InvoiceDtx.editing && cgroup != selectedCustomer.group && _InvoiceDtx.Data.Any())
            {
                await PelbeVanInvoiceHelper.CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);
                _InvoiceDtx.inputchenge();
            }

            // Not awaited, so loyalty points may still be loading when the search regains focus.
            _ = PelbeVanInvoiceHelper.LoadLoyalityPoints(_InvoiceDtx);
            _InvoiceDtx.SearchItemFocus?.Invoke();

            _InvoiceDtx.UI.CustomerSearchShow = false;
        }

    public static async Task SelectCustomerById(string? id, InvoiceMainDatas _InvoiceDtx)
    {
        if (!string.IsNullOrEmpty(id))
        {
            var customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(c => c.cosid == id);
            // If the customer isn't in the cached active list, reload all accounts once and retry;
            // if still missing, return leaving the invoice unchanged.
            if (customer == null)
            {
                await AccountsModel._allAccList.LoadAllAccounts();
                customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(c => c.cosid == id);
            }
            if (customer == null)
                return;
            ApplySelectedCustomerRow(_InvoiceDtx, customer);
            await ApplyCustomerFinancialsAsync(_InvoiceDtx, _InvoiceDtx.Customerx.cosid);
            if (!_InvoiceDtx.editing && (SettingsModel._PelbevanSet.DCredit || customer.mores?.cusmores?.creditCustomer == true))
                _InvoiceDtx.invPay.XDue = true;

            _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.self = true;
            _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.CalcTotal();
            if (_InvoiceDtx.Data.Any())
            {
                // Recompute discounts for the new customer's group; rows whose uid is no longer in
                // the item list are skipped.
                foreach (var data in _InvoiceDtx.Data)
                {
                    if (ItemsModel._itemList.ItemList.Any(x => x.UID.ToString() == data.uid))
                    {
                        var item = ItemsModel._itemList.ItemList.First(x => x.UID.ToString() == data.uid);
                        FindItemDiscount(data, item, _InvoiceDtx.Customerx.group);
                    }
                }
                _InvoiceDtx.inputchenge();
            }

            // When editing an existing invoice, payment defaults, group prices and the current
            // item's discount are left as they were.
            if (!_InvoiceDtx.editing)
            {
                if (PelbevanPref._orgRules.Pay.PayDefault == "wallet")
                    _InvoiceDtx.invPay.XWallet = true;
                else if (PelbevanPref._orgRules.Pay.PayDefault == "due")
                    _InvoiceDtx.invPay.XDue = true;

                await CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);

                //loding item
                if (!string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) && ItemsModel._itemList.ItemList.Any(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid))
                {
                    var item = ItemsModel._itemList.ItemList.First(x => x.UID.ToString() == _InvoiceDtx._InvoiceData.uid);
                    FindItemDiscount(_InvoiceDtx._InvoiceData, item, _InvoiceDtx.Customerx.group);
                }

                _InvoiceDtx.ItemSearchVM.NotifyFinancialPropertiesChanged();
            }

            // Re-applied after the organisation payment default, so a credit customer still gets
            // due marked even when the default chose wallet.
            if (!_InvoiceDtx.editing && customer.mores?.cusmores?.creditCustomer == true)
                _InvoiceDtx.invPay.XDue = true;

            LoadLoyalityPoints(_InvoiceDtx);
            _InvoiceDtx.SearchItemFocus?.Invoke();
            _InvoiceDtx.UI.CustomerSearchShow = false;
        }
    }

        public static async Task SaveInvoice(InvoiceMainDatas _InvoiceDtx, Action persistedCallback = null, bool print = true, bool ShowBalanceWindow = true)
        {
            // A second call while a save is still running is ignored.
            if (_InvoiceDtx.IsSaving) return;

            // A rental line on any bill except a return needs a customer.
            if (_InvoiceDtx.BillMode != BillMode.Return
                && _InvoiceDtx.Data.Any(d => d.Porc == ItemsType.Rental || d.moreDetails.porc == ItemsType.Rental)
                && string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid))
            {
                MessageBox2.GetService().Alert(
                    "Please select a customer — rental items require a customer to track the hired unit and balance due.",
                    "", MessageType.Notification);
                _InvoiceDtx.IsSaving = false;
                return;
            }

            // Rule: Mandatory customer selection for sales
            if (_InvoiceDtx.UI?.salesSettings?.MandatoryCustomerSelect == true && 
                _InvoiceDtx.BillMode != BillMode.Return && 
                _InvoiceDtx.BillMode != BillMode.Estimate &&
                _InvoiceDtx.BillMode != BillMode.BookEst)
            {
                if (string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx?.cosid))
                {
                    MessageBox2.GetService().Alert("Please select a customer before saving the invoice.", "Customer Required", MessageType.Notification);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }
            }

            // Trips referenced by the lines of this invoice.
            var tripUids = _InvoiceDtx.BillMode == BillMode.Return
                ? new List<string>()
                : _InvoiceDtx.Data.SelectMany(d => PelbeVanTransport.TripsOfLine(d.moreDetails)).Distinct().ToList();

            // A line with a hire run also counts as having trips when deciding on the trip sync
            // after saving.
            var hasHireRun = _InvoiceDtx.BillMode != BillMode.Return
                && _InvoiceDtx.Data.Any(d => (d.moreDetails?.hire_run ?? "").Length > 0);

            if (tripUids.Count > 0)
            {
                // When saving an edit, this invoice's own lines already hold the
                // trips — the shared checker must not count them as a foreign invoice.
                var ownNo = _InvoiceDtx.editing ? _InvoiceDtx.InvoiceNo ?? "" : "";
                var already = await PelbeVanTransport.FindBilledElsewhereAsync(tripUids, ownNo);
                if (already.Count > 0)
                {
                    MessageBox2.GetService().Alert(
                        "These trips cannot be billed here:\n" +
                        string.Join("\n", already.Select(kv => kv.Value.Length > 0
                            ? $"{kv.Key} is already billed in invoice {kv.Value}"
                            : $"{kv.Key} is cancelled or no longer exists")) +
                        "\n\nRemove their lines, or disable the other invoice first.",
                        "Trip billing", MessageType.Notification);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }
            }

            // IsSaving is set only after the pre-checks; each early return before it resets the
            // flag itself.
            _InvoiceDtx.IsSaving = true;


            if (_InvoiceDtx.editing == true && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
            {
                // An edit is checked against the table it was loaded from. A bill disabled by
                // someone else blocks the save.
                var lookupTable = string.IsNullOrEmpty(_InvoiceDtx._tableTemp) ? _InvoiceDtx.Table : _InvoiceDtx._tableTemp;
                var status = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT BillStatus FROM `{lookupTable}` WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' AND `invoicetype` = '{_InvoiceDtx.BillMode}' LIMIT 1", "", false);

                if (string.Equals(status, "Disable", StringComparison.OrdinalIgnoreCase))
                {
                    PelbeVanHelper2.GetService().Alert1();
                    MessageBox2.GetService().Show("This invoice has been disabled by another user. Your changes cannot be saved.", "Edit blocked");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // Every save of an edit deletes and re-inserts the rows, so a changed MAX(id)
                // means another save happened after this one was loaded. The check is skipped for
                // bills converted from an order.
                if (!string.IsNullOrEmpty(_InvoiceDtx._editLoadedMaxId) && !_InvoiceDtx.convertedFromOrder)
                {
                    var currentMaxId = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT MAX(id) FROM `{lookupTable}` WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'", "", false);
                    if (currentMaxId != _InvoiceDtx._editLoadedMaxId)
                    {
                        PelbeVanHelper2.GetService().Alert1();
                        MessageBox2.GetService().Show("This invoice has been modified by another user. Please close and reopen the invoice to get the latest data.", "Edit blocked");
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            (string InvoiceNo, string Table)? deliveryOrderQ = null;

            // The number the edit was loaded with is kept apart from InvoiceNo, because InvoiceNo
            // is overwritten at 713. Old rows, batches and payment details are deleted by this
            // value.
            var origUnTrimmedInvNo = _InvoiceDtx.editing ? (string.IsNullOrEmpty(_InvoiceDtx.OriginalUntrimmedInvoiceNo) ? _InvoiceDtx.InvoiceNo ?? "" : _InvoiceDtx.OriginalUntrimmedInvoiceNo) : "";

            if (_InvoiceDtx == null) { MessageBox2.GetService().ShowE("InvoiceData Error!!!", "", 2); _InvoiceDtx.IsSaving = false; return; }

            if (_InvoiceDtx.Data.Count == 0 && _InvoiceDtx.BillMode != BillMode.JobCard && _InvoiceDtx.Table != "orders") { MessageBox2.GetService().ShowE("Cart is Empty!!!", "", 2); _InvoiceDtx.IsSaving = false; return; }

            ZendeRixHelper.ToBCD("Grand Total:" + _InvoiceDtx.totalSumRound, "");

            // Mandatory staff selection for every bill except returns.
            if (ZendeRix.Models.SettingsModel._PelbevanSet.mandatoryStaff)
            {
                bool isRetrun = _InvoiceDtx.BillMode == BillMode.Return;

                if (!isRetrun)
                {
                    if (_InvoiceDtx.Orderx.BookingAgent == "" || _InvoiceDtx.Orderx.BookingAgent == null)
                    {
                        MessageBox2.GetService().ShowE("Please select any staff!", "", 2);
                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }
            }

            // Coupons are redeemed and group coupons issued once the checks above have passed,
            // before the number is allocated and before the write.
            await PelbeVanOffersHelper.RedeemAppliedCouponOnSaveAsync(_InvoiceDtx);
            await PelbeVanOffersHelper.IssueGroupCouponsForInvoiceAsync(_InvoiceDtx);

            // One timestamp is taken so every row, the order time and the history entry share the
            // same minute.
            DateTime dateT = DateTime.Now;
            string time = dateT.ToString("HH:mm");
            _InvoiceDtx.invTime = dateT;

            var userName = PelbevanPref._runtime.LoginData.userId;
            // An edit keeps the original biller on the rows instead of the user who is editing.
            if (_InvoiceDtx.editing == true && !string.IsNullOrEmpty(_InvoiceDtx.BillerId))
            {
                userName = _InvoiceDtx.BillerId;
            }
            var dataTable = _InvoiceDtx.Table;

            if (_InvoiceDtx.BillMode == BillMode.SalesOrder)
            {
                _InvoiceDtx.CashpaidTxt = 0;
                dataTable = "orders";
            }
            else if (_InvoiceDtx.BillMode == BillMode.JobCard)
            {
                dataTable = _InvoiceDtx.Table;
            }
            else if (_InvoiceDtx.BillMode == BillMode.PosBill || _InvoiceDtx.BillMode == BillMode.PosOrder || _InvoiceDtx.BillMode == BillMode.TabOrder || _InvoiceDtx.BillMode == BillMode.TabBill || _InvoiceDtx.BillMode == BillMode.BookOrder)
            {
                // A POS-type bill goes to sales as PosBill when paid, or when unpaid with payment
                // mode "due". Anything else is stored as a running order with cash paid set to 0.
                if (_InvoiceDtx.BillStatus == "paid")
                {
                    dataTable = "sales_items";
                    _InvoiceDtx.BillMode = BillMode.PosBill;
                }
                else if (_InvoiceDtx.BillStatus == "unpaid" && _InvoiceDtx.CCC.ToLower() == "due")
                {
                    dataTable = "sales_items";
                    _InvoiceDtx.BillMode = BillMode.PosBill;
                }
                else
                {
                    _InvoiceDtx.CashpaidTxt = 0;
                    dataTable = "orders";
                    if (_InvoiceDtx.editing == true)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Running Order";
                        MessageBox2.GetService().ShowN("Running Order", "", 2);
                    }
                }
            }
            else if (_InvoiceDtx.BillMode == BillMode.PayLater)
            {
                // Pay Later always saves unpaid, with card, cash and payment mode cleared,
                // whatever was entered.
                _InvoiceDtx.BillStatus = "unpaid";
                _InvoiceDtx.cardamt = 0;
                _InvoiceDtx.CashpaidTxt = 0;
                _InvoiceDtx.CCC = "";
                dataTable = "sales_items";
                _InvoiceDtx.BillMode = BillMode.PayLater;

                MessageBox2.GetService().ShowN("Pay Later", "", 2);
            }
            else if (_InvoiceDtx.BillMode == BillMode.Estimate || _InvoiceDtx.BillMode == BillMode.BookEst)
            {
                dataTable = "estimate";
                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    _InvoiceDtx.BillMode = BillMode.JobCard;
                }
                else if (_InvoiceDtx.BillMode == BillMode.BookEst)
                {
                    _InvoiceDtx.BillMode = BillMode.BookEst;
                }
                else
                {
                    _InvoiceDtx.BillMode = BillMode.Estimate;
                }
            }
            else if (_InvoiceDtx.BillMode == BillMode.InterBranch)
            {
                bool hasZeroUidItems = false;
                foreach (var item in _InvoiceDtx.Data)
                {
                    // An inter-branch line whose item has no central id can be uploaded here. If
                    // the lookup fails, the save stops. The item list is reloaded once at the end,
                    // and only when an upload returned an id.
                    if (string.IsNullOrEmpty(item.moreDetails.CentralSyncId))
                    {
                        if (await MessageBox2.GetService().ShowMD($"{item.Name} is not uploaded in cloud yet.\nDo you want to upload now?", $"Upload {item.Name}", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            var item2 = ItemsModel._itemList.GetItemByUid(item.uid);
                            if (item2 == null) { MessageBox2.GetService().ShowE("Failed to update items list", "", 2); _InvoiceDtx.IsSaving = false; return; };
                            item2.moredetails.AddToCentralSync = true;
                            await PelbeVanItemHelper.SyncItemToCentralAsync(item2);
                            item.moreDetails.CentralSyncId = item2.moredetails.CentralSyncId;
                            if (!string.IsNullOrEmpty(item2.moredetails.CentralSyncId))
                            {
                                await item2.UpdateToDB(skipReasonPrompt: true);
                                hasZeroUidItems = true;
                            }
                        }
                    }
                }

                if (hasZeroUidItems) await PelbeVanItemHelper.LoadItems();
            }
            else
            {
                dataTable = "sales_items";
            }

            if (!_InvoiceDtx.editing && !_InvoiceDtx.convertedFromOrder)
            {
                // invvvtxt is fresh only for a new, non-converted sale. It is the invvid value on
                // every line row and the key that separates this sale from others in the collision
                // check at 536.
                _InvoiceDtx.invvvtxt = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.invoicenoC, true);
            }

            if(PelbevanPref._orgRules.EnableGroupTrack && !_InvoiceDtx.editing)
            {
                    var pricegroup = "";
                    string ordno ="";
                    string _priceGroupID = "";
                    if(PelbevanPref._orgRules.PriceGroupTrack)
                    {
                        if (_InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.PGroup)).Any())
                        {
                            _priceGroupID = _InvoiceDtx.Data.Where(x => !string.IsNullOrEmpty(x.moreDetails.PGroup)).First().moreDetails.PGroup;
                            var groupp = ItemsModel._priceGroupList.GroupList.Where(x => x.id == _priceGroupID).Any() ? ItemsModel._priceGroupList.GroupList.Where(x => x.id == _priceGroupID).First().moredetails.ShortName : "";
                            pricegroup = groupp;
                        }
                    }

                    if (PelbevanPref._orgRules.CustGroupTrack)
                    {
                        if(!string.IsNullOrEmpty(_InvoiceDtx.Customerx.group))
                        {
                            pricegroup += ItemsModel._priceGroupList.GroupList.Where(x => x.id == _InvoiceDtx.Customerx.group).First().moredetails.ShortName;
                        }    
                    }

                    // The UPDATE and SELECT run in one call, so the counter is raised before it is
                    // read. With short name "A" and counter 41, the tracking number becomes "A42".
                    // If neither source matches, only the group names are used.
                    if(PelbevanPref._orgRules.TrackNoFrom == "Price")
                    {
                       var output = await PelbeVanDb.MySQLStringAsync($@"UPDATE customergroup SET orderID=orderID+1 WHERE `id`='{PelbeVanDb.MEs(_priceGroupID)}'; " +
                        $@"SELECT orderID FROM customergroup WHERE `id`='{PelbeVanDb.MEs(_priceGroupID)}';");
                        ordno = output;
                    }else if(PelbevanPref._orgRules.TrackNoFrom == "Customer")
                    {
                        var output = await PelbeVanDb.MySQLStringAsync($@"UPDATE customergroup SET orderID=orderID+1 WHERE `id`='{PelbeVanDb.MEs(_InvoiceDtx.Customerx.group)}'; " +
                        $@"SELECT orderID FROM customergroup WHERE `id`='{PelbeVanDb.MEs(_InvoiceDtx.Customerx.group)}';");
                        ordno = output;
                    }

                    _InvoiceDtx.Shipmentx.TrackingNo = pricegroup + ordno;
            }

            var _od2 = origUnTrimmedInvNo;

            var maxPoints = 0.0;
            if (PelbevanPref._SalesPoint.isActive)
            {
                if (PelbevanPref._orgRules.LoyaltyCardOnly == true && _InvoiceDtx.Customerx.HasLoyaltyCard == false)
                {
                    //Only to those members who have a bonus point card or bonus point farm
                }
                else
                {
                    maxPoints = PelbevanPref._SalesPoint.EarnPoints(_InvoiceDtx.InvoiceTotalSum);
                }
            }

            // Points are kept to 4 decimal places. When LoyaltyCardOnly is set and the customer
            // has no card, the amount stays 0.
            _InvoiceDtx.Orderx.Points = Math.Round(maxPoints, 4);
            if (PelbevanPref._orgRules.StaffCommision.IsActive)
            {
                // Biller points are the total divided by the slab: a total of 1000 with slab 100
                // gives 10.
                _InvoiceDtx.Orderx.BillerPoints = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._orgRules.StaffCommision.PointSlab;
            }

            if (PelbevanPref._orgRules.AgentCommision.IsActive && !string.IsNullOrEmpty(_InvoiceDtx.Orderx.BookingAgent))
            {
                _InvoiceDtx.Orderx.AgentPoints = _InvoiceDtx.InvoiceTotalSum / PelbevanPref._orgRules.AgentCommision.PointSlab;
            }

            _InvoiceDtx.Orderx.KotNo = _InvoiceDtx.invvvtxt;
            _InvoiceDtx.Orderx.Total = _InvoiceDtx.InvoiceTotalSum;
            _InvoiceDtx.Orderx.Balance = _InvoiceDtx.totalSumRound;
            _InvoiceDtx.Orderx.BillJson = _InvoiceDtx.BillFormat;
            _InvoiceDtx.Orderx.Prntr = _InvoiceDtx.PrinterName;
            _InvoiceDtx.Orderx.PrintID = _InvoiceDtx.IsActivePrinterRemote ? _InvoiceDtx.ActivePrinterRemoteId : 0;
            if (_InvoiceDtx.BillMode == BillMode.Return)
            {
                _InvoiceDtx.Shipmentx.roundoff = _InvoiceDtx.Shipmentx.roundoff;
                _InvoiceDtx.Orderx.BillJson = SettingsModel._PelbevanSet.Returnform;
            }
            else
            {
                _InvoiceDtx.Shipmentx.roundoff = _InvoiceDtx.roundoff;
            }

            if (dataTable == "orders" && _InvoiceDtx.Orderx.OrderTime == "")
            {
                _InvoiceDtx.Orderx.OrderTime = time;
            }

            if (string.IsNullOrEmpty(_InvoiceDtx.Orderx.TimeZone))
            {
                _InvoiceDtx.Orderx.TimeZone = ZendeRixHelper.LocalTimeZoneId();
            }

            // One history entry is added per save. It is removed again at 504 if the payment
            // re-settle is refused, so a retry does not record the attempt twice.
            _InvoiceDtx.Orderx.History.Add(new SalesHistory { mode = _InvoiceDtx.BillMode.ToString(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user = userName,pelbevanId = PelbevanPref._runtime._pelbevanVersionFileData.id });
            if (_InvoiceDtx.datep == "") { _InvoiceDtx.datep = _InvoiceDtx.invDate.ToString("yyyy-MM-dd"); }
            var mtDate = _InvoiceDtx.invDate.ToString("yyyy-MM-dd");

            if (!string.IsNullOrEmpty(_InvoiceDtx.Ref) && _InvoiceDtx.BillMode == BillMode.Return)
            {
                _InvoiceDtx.Ref = "";
            }

            try
            {
                var itemRows = new List<string>();
                var mqt = "";

                if (dataTable == "sales_items" || dataTable == "sales_items_temp")
                {
                    // The Ref column is added only for the two sales tables. FinStr at 388 follows
                    // the same rule, so the column count and the value count always agree.
                    mqt = ", `Ref` ";
                }
                // Estimates and orders also carry the bill's date in datep, which their print
                // loader reads.
                string mqtDatep = "", datepStr = "";
                if (dataTable == "estimate" || dataTable == "orders") { mqtDatep = ", `datep` "; datepStr = $" ,'{PelbeVanDb.MEs(mtDate)}' "; }

                var blnc = _InvoiceDtx.balancetxt; //use negative value for credit and due values
                blnc.ToString();
                if (_InvoiceDtx.CCC == "Credit" || _InvoiceDtx.CCC.ToLower() == "due") { blnc = _InvoiceDtx.balancetxt * -1; blnc.ToString(); }

                var no = 1;
                var batchTable = new List<String>();
                var stockMoves = new List<StockAvailableModel>();
                var IntraStateimport = new List<(int SlNo, string ItemUid, double Qty, double GrossTotal)>();
                var zatcaAmounts = (ZatcaHelper.ZatcaAmounts?)null;
                if (PelbevanPref._runtime._pelbevanVersionFileData.einvoiceEnable && EInvoiceVMStatic._EInvoiceVM.IsKSA && (dataTable == "sales_items" || dataTable == "sales_items_temp"))
                {
                    foreach (InvoiceData d in _InvoiceDtx.Data) { d.isDataAdding = false; d.AdditionalSum(); }
                    zatcaAmounts = ZatcaHelper.ComputeZatcaAmounts(_InvoiceDtx);
                }

                var zatcaIdx = -1;
                foreach (var d in _InvoiceDtx.Data)
                {
                    zatcaIdx++;
                    var auto = "";
                    // A return line writes negative quantity, totals and tax. Qty 2 at total 50 on
                    // a return line stores Qty -2 and GTotal -50.
                    double selr = d.isReturn ? -1 : 1;
                    if (_InvoiceDtx.Shipmentx.Interstate == true)
                    {
                        auto = $@"'0','0','{d.TotalTaxPercentWithoutCess}','{d.Cess}'";
                    }
                    else
                    {
                        // Within a state, the tax rate is split evenly between the CGST and SGST
                        // columns and IGST is 0. At 18% that is 9 and 9. For interstate, the whole
                        // rate goes to IGST. The value order follows the CGST, SGST, IGST, cess
                        // columns.
                        var hlpTax = (d.TotalTaxPercentWithoutCess) * 0.5;
                        auto = $@"'{hlpTax}','{hlpTax}','0','{d.Cess}'";
                    }

                    if (_InvoiceDtx.BillMode == BillMode.TabBill && _InvoiceDtx.Table == "sales_items")
                    {
                        _InvoiceDtx.BillMode = BillMode.Bill1;
                    }

                    var FinStr = "";
                    var tmp = d.NUE;
                    if (d.moreDetails.pelbevanMob == "running") { tmp = ""; }
                    if (dataTable == "sales_items" || dataTable == "sales_items_temp")
                    {
                        if (d.CancelOrder == true) { FinStr = " ,'delete' "; tmp = "delete1"; }
                        else { FinStr = $" ,'{PelbeVanDb.MEs(_InvoiceDtx.Ref)}' "; tmp = $"{PelbeVanDb.MEs(_InvoiceDtx.cardno)}"; }
                    }

                    string aftarPaymentDataToCustomer = "null";

                    if(_InvoiceDtx.invPay.XPart)
                    {
                        if(!string.IsNullOrEmpty(_InvoiceDtx.invPay.TWallet.ToString()))
                        {
                            if(!string.IsNullOrEmpty(_InvoiceDtx.invPay.TDue.ToString()))
                            {
                                _InvoiceDtx.mdx.PayX.TBal = _InvoiceDtx.mdx.PayX.TDue;
                            }
                        }
                    }

                    // --- Update additional payments ---

                    d.isDataAdding = false;
                    d.AdditionalSum();
                    foreach (var item in _InvoiceDtx.mdx.PayX.addPay)
                    {
                        d.moreDetails.financier = item.ccc;
                    }

                    aftarPaymentDataToCustomer = PelbeVanDb.MEs(JsonConvert.SerializeObject(d.moreDetails, ZendeRixHelper.JsonSettings));


                    // A cancelled line on a new sale is not written at all, and no is not
                    // advanced, so slno stays 1, 2, 3… over the written rows. When editing, a
                    // cancelled line is still written, with 'delete' in Ref and "delete1" in
                    // refinvoice.
                    if ((dataTable == "sales_items" || dataTable == "sales_items_temp") && d.CancelOrder && !_InvoiceDtx.editing)
                    {
                        // skip
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid) && string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosname))
                        {
                            MessageBox2.GetService().Alert($"Customer name is missing for ID {_InvoiceDtx.Customerx.cosid}. Please update the customer details before saving the invoice.", "", ZendeRix.Constants.MessageType.Notification);
                            _InvoiceDtx.IsSaving = false; return;
                        }

                        var dp = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                        // When the KSA amounts were computed and this line is included, the stored
                        // tax takes their magnitude with the line's sign. Otherwise the line tax
                        // is rounded to the currency's decimal places, e.g. 2 places: 4.567 →
                        // 4.57.
                        var rtax = zatcaAmounts != null && zatcaAmounts.Included[zatcaIdx]
                            ? (double)Math.Abs(zatcaAmounts.StoredTax[zatcaIdx]) * selr
                            : Math.Round(d.TaxAmt * selr, dp);

                        IntraStateimport.Add((no, d.uid ?? "", d.qty * selr, Math.Round(d.total * selr, dp)));
                        // The value order must match the column list built at 477, one value per
                        // column. The two placeholder strings stand in for InvoiceNo and
                        // InvoiceNo1 and are replaced at 710–711. FinStr appends a value only for
                        // sales_items and sales_items_temp, the same tables for which mqt adds the
                        // Ref column; datepStr likewise goes with mqtDatep for estimates and orders.
                        itemRows.Add($"('{no}', '{ PelbeVanDb.MEs(d.uid)}','{PelbeVanDb.MEs(d.Name)}', " +
                            $"'{d.qty * selr}', '{d.PriceIncAdditional}', " +
                            $"'{d.Tax}', {d.DiscountPerOnTaxable}, " +
                            $"'{Math.Round(d.total * selr, dp)}', '{PelbeVanDb.MEs(mtDate)}', " +
                            $"'_~TORLENOR_INFO_TEMP_INV_NO~_','_~NO_PREFIX_TORLENOR_INFO_NO_SUFFIX_TEMP_INV_NO~_', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosname)}', '{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cosid)}', " +
                            $"'{d.BuyingPrice}', " +
                            $"'{Math.Round(d.ntotal * selr, dp)}', '{PelbeVanDb.MEs(_InvoiceDtx.BillMode.ToString())}', " +
                            $"'{_InvoiceDtx.tblreturn * selr}', '{PelbeVanDb.MEs(userName)}', '{PelbeVanDb.MEs(_InvoiceDtx.BillStatus)}', " +
                            $"'', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.invvvtxt)}', '{PelbeVanDb.MEs(time)}'," +
                            $"'{d.Bundle}', " +
                            $"'{PelbeVanDb.MEs(d.qtyin == null ? "NOS" : d.qtyin.UoM)}','{PelbeVanDb.MEs(d.Tx)}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent)}','{rtax}','{d.cashback}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.CCC)}','{PelbeVanDb.MEs(d.Code)}','0','{_InvoiceDtx.CashpaidTxt}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.cardno)}','{_InvoiceDtx.cardamt}', " +
                            $"'{PelbeVanDb.MEs(_InvoiceDtx.Customerx.cusTaxNo)}','{d.MRP}','{aftarPaymentDataToCustomer}','', {auto}," +
                            $"'{PelbeVanDb.MEs(d.alias)}','{PelbeVanDb.MEs(_InvoiceDtx.Orderx.BookingAgent)}', '{_InvoiceDtx.ceditbb}','{PelbeVanDb.MEs(tmp)}'{FinStr}{datepStr})");
                        AddSavedLineStock(stockMoves, d, dataTable, _InvoiceDtx.BillMode);


                        if (!string.IsNullOrEmpty(d.moreDetails.Batch.BatchId))
                        {
                            if (dataTable == "sales_items" || dataTable == "sales_items_temp")
                            {
                                // A return puts the batch quantity back as stock in; every other
                                // mode takes it out as stock out. The quantity is not sign-flipped
                                // here, unlike the line row.
                                double stockIn = _InvoiceDtx.BillMode == BillMode.Return ? d.qty : 0;
                                double stockOut = _InvoiceDtx.BillMode != BillMode.Return ? d.qty : 0;

                                batchTable.Add($"('{PelbeVanDb.MEs(d.moreDetails.Batch.BatchId)}','{PelbeVanDb.MEs(d.uid)}', '_~TORLENOR_INFO_TEMP_INV_NO~_', 'sales_items', " +
                                    $"'{_InvoiceDtx.BillMode}', '{PelbeVanDb.MEs(d.moreDetails.Batch.BatchNo)}', " +
                                    $"'{(d.moreDetails.Batch.Mfg.HasValue ? d.moreDetails.Batch.Mfg.Value.ToString("yyyy-MM-dd") : "")}', " +
                                    $"'{(d.moreDetails.Batch.Exp.HasValue ? d.moreDetails.Batch.Exp.Value.ToString("yyyy-MM-dd") : "")}', '{stockIn}', '{stockOut}') ");
                            }
                        }
                        no++;
                    }
                }

                var batchStr = "";
                if (itemRows.Count > 0)
                {
                    batchStr = $"INSERT INTO `{dataTable}` (`slno`, `ItemID`, `Item`, `Qty`, `Price`, `Vat`, `Disc`, `GTotal`, `Date`, `InvoiceNo`, `InvoiceNo1`, " +
                        $"`CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype`, `RetunAmt`, `Biller`, `BillStatus`, `Cashier`, `invvid`, `Time`, `Bundle`, " +
                        $"`Qtyin`, `Tx`, `AgentId`, `TaxAmd`, `cashback`, `ccc`, `code`, `cusProfit`, `payment`, `card`, `cardpayment`, `cusother`, `mrp`, " +
                        $"`moredetails`, `cusstate`, `CGST`, `SGST`, `IGST`,`cess`,`Alias`,`agent`,`Oldcredit`,`refinvoice`{mqt}{mqtDatep}) VALUES ";
                    batchStr += string.Join(", ", itemRows) + "; ";
                }
                else { batchStr = ""; }

                if (batchTable.Count > 0)
                {
                    // Delete old batch records on edit so stock doesn't get counted twice
                    if (_InvoiceDtx.editing)
                    {
                        // Old batch rows are found by the original untrimmed number (_od2), not
                        // the new one. This keeps an edit from leaving the earlier stock movement
                        // alongside the new one.
                        batchStr += $" DELETE FROM `batches` WHERE `table_name`= 'sales_items' AND `mode` = '{_InvoiceDtx.BillMode}' AND `ref_no` = '{PelbeVanDb.MEs(_od2)}';";
                    }
                    batchStr += " INSERT INTO `batches` (`batch_id`, `uid`, `ref_no`, `table_name`, `mode`, `batchno`, `mfg`, `exp`, `stockin`, `stockout`) VALUES ";
                    batchStr += string.Join(", ", batchTable) + "; ";
                }

                // Re-settle the original UPI+Card split when a sale is edited
                var editTable = string.IsNullOrWhiteSpace(_InvoiceDtx._tableTemp) ? dataTable : _InvoiceDtx._tableTemp;
                if (_InvoiceDtx.editing && dataTable == "sales_items" && !string.IsNullOrEmpty(_od2) &&
                    (editTable == "sales_items" || editTable == "sales_items_temp"))
                {
                    // Editing a sale re-settles the original UPI and card split. A refusal leaves
                    // the invoice open in the balance window with nothing written.
                    var upiCard = await BuildUpiCardResettleSqlAsync(_InvoiceDtx, _od2, IntraStateimport);
                    if (!upiCard.Item1)
                    {
                        if (_InvoiceDtx.Orderx.History.Count > 0)
                            _InvoiceDtx.Orderx.History.RemoveAt(_InvoiceDtx.Orderx.History.Count - 1);
                        _InvoiceDtx.IsSaving = false;
                        _InvoiceDtx.DismissBalanceWindowKeepInvoice();
                        return;
                    }
                    batchStr += upiCard.Item2;
                }

                _InvoiceDtx.ShowBalanceWindow = ShowBalanceWindow;
                // The number is allocated only after every line row has been built, and tried a
                // second time if the first attempt leaves InvoiceNo empty.
                var invoiceNoValue = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, dataTable);


                if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                {
                    MessageBox2.GetService().ShowN("Requesting for new invoice no.", "", 2);
                    invoiceNoValue = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, dataTable);
                }

                if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                {
                    MessageBox2.GetService().Show("Invoice number not generated. Please try again!", "");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                // Guard against an allocated number that is already stored under a different
                // invvid: the InvoiceNo column has no UNIQUE constraint, so a blind INSERT would
                // create a duplicate bill. Reallocate once in that case. Skipped during edit and
                // for tables other than sales.
                if (!_InvoiceDtx.editing && (dataTable == "sales_items" || dataTable == "sales_items_temp"))
                {
                    var checkInvNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                    var existingCount = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT COUNT(*) FROM `{dataTable}` " +
                        $"WHERE `InvoiceNo` = '{PelbeVanDb.MEs(checkInvNo)}' " +
                        $"  AND `invvid` <> '{PelbeVanDb.MEs(_InvoiceDtx.invvvtxt)}'", "", false);
                    // A count that does not parse as an integer is treated as no collision.
                    // Reallocation happens once only; the second number is not checked again.
                    if (int.TryParse(existingCount, out var collisionRows) && collisionRows > 0)
                    {
                        invoiceNoValue = await SetInvoiceNumber(_InvoiceDtx, _InvoiceDtx._tableTemp, _InvoiceDtx.BillMode, dataTable);

                        MessageBox2.GetService().Debug(
                            $"InvoiceNo {checkInvNo} already used by another sale ({collisionRows} rows under different invvid); " +
                            $"reallocated to {GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue)} to prevent duplicate bill.",
                            "Duplicate InvoiceNo guard");

                        if (string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                        {
                            MessageBox2.GetService().Show("Invoice number not generated. Please try again!", "");
                            _InvoiceDtx.IsSaving = false;
                            return;
                        }
                    }
                }

                string _dataTableX = dataTable;
                // sales_items_temp is normalised to sales_items for the payment-detail rows and
                // for deciding whether an edit stays in the same table.
                if (dataTable == "sales_items_temp")
                    _dataTableX = "sales_items";

                var _tblTemp = string.IsNullOrWhiteSpace(_InvoiceDtx._tableTemp) ? _dataTableX : _InvoiceDtx._tableTemp;
                if (_tblTemp == "sales_items_temp")
                    _tblTemp = "sales_items";

                // True only when an edit writes back into the table it was loaded from. This gates
                // the delete of old rows at 683 and 722; a move to another table leaves those
                // deletes out.
                var isEdittingSameTable = _InvoiceDtx.editing && string.Equals(_tblTemp, _dataTableX, StringComparison.OrdinalIgnoreCase);

                string deleteJobcard = "";

                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    _InvoiceDtx._jobCard.JobCardMd.Items.Clear();
                    // Checkbox and radio fields are stored as a comma-separated list of the
                    // selected option names, e.g. "Oil, Filter". A nested combo box stores the
                    // selected name, or empty.
                    var filterCheckBox = _InvoiceDtx._jobCard.JobCardMd.Data.Where(x => x.UiType == "CheckBox" || x.UiType == "Radio");
                    foreach (var fmt in filterCheckBox)
                    {
                        var sFil = fmt.Listitems.Where(opt => opt.val == true).Select(opt => opt.Name).ToList();
                        fmt.val = string.Join(", ", sFil);
                    }

                    var filterSelectNest = _InvoiceDtx._jobCard.JobCardMd.Data.Where(x => x.UiType == "Nested ComboBox");
                    foreach (var fmt in filterSelectNest)
                    {
                        var selectedOption = GetSelectedNestedOption(fmt);
                        fmt.val = selectedOption?.Name ?? string.Empty;
                    }

                    SyncJobCardTechnician(_InvoiceDtx._jobCard);

                    if (_InvoiceDtx.editing == false)
                    {
                        if (_InvoiceDtx._jobCard.table == "sales_items")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue; ;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                        }
                        else if (_InvoiceDtx._jobCard.table == "estimate")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                        }
                        else if (_InvoiceDtx._jobCard.table == "orders")
                        {
                            _InvoiceDtx.InvoiceNo1 = invoiceNoValue;
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                        }

                        deleteJobcard = $@" INSERT INTO `jobcard` (`moredetails`) VALUES ('{PelbeVanDb.MEs(JsonConvert.SerializeObject(_InvoiceDtx._jobCard, ZendeRixHelper.JsonSettings))}');";
                    }
                    else if (_InvoiceDtx.editing == true)
                    {
                        if (_InvoiceDtx._tableTemp != _InvoiceDtx._jobCard.table)
                        {
                            _InvoiceDtx._jobCard.invNo = GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);
                            _InvoiceDtx._jobCard.table = dataTable;
                        }

                        var deleteJC = DeleteReplacedJobCardSql(_InvoiceDtx._jobCard);
                        deleteJobcard = $@" {deleteJC} INSERT INTO `jobcard` (`moredetails`) VALUES ('{PelbeVanDb.MEs(JsonConvert.SerializeObject(_InvoiceDtx._jobCard, ZendeRixHelper.JsonSettings))}');";
                    }
                }

                // Editing a job card in its own table keeps the stored InvoiceNo instead of
                // building a new one from the allocated number.
                bool tryParseInvInt = _InvoiceDtx.editing && _InvoiceDtx.BillMode == BillMode.JobCard && _InvoiceDtx._tableTemp == dataTable;

                var invNoNoeditJobNo = int.TryParse(invoiceNoValue, out int _invNoNoeditJobNo);
                if (!invNoNoeditJobNo && !tryParseInvInt)
                {
                    _InvoiceDtx.InvoiceNo1 = RemoveInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue).ToString();
                }

                var fullInvoiceNo = tryParseInvInt ? _InvoiceDtx.InvoiceNo : GetInvoiceNoSuffixPrefix(_InvoiceDtx, invoiceNoValue);

                if (_InvoiceDtx.BillMode == BillMode.JobCard)
                {
                    if (string.IsNullOrEmpty(_InvoiceDtx._jobCard.jobNo))
                    {
                        _InvoiceDtx._jobCard.jobNo = _InvoiceDtx.Orderx.JC;
                    }
                    _InvoiceDtx._jobCard.invNo = fullInvoiceNo;
                    var deleteJC = "";
                    if (!string.IsNullOrEmpty(_InvoiceDtx._jobCard.idx))
                    {
                        if (_InvoiceDtx.editing || _InvoiceDtx.convertedFromOrder || _InvoiceDtx._jobCard.isEditting)
                        {
                            deleteJC = DeleteReplacedJobCardSql(_InvoiceDtx._jobCard);
                        }
                    }
                    else if (_InvoiceDtx.convertedFromOrder && !string.IsNullOrWhiteSpace(_InvoiceDtx._jobCard.jobNo))
                    {
                        // Order-converted path without an idx: drop any row that already holds this
                        // jobNo so the re-saved document takes over the number.
                        var jobNoEs = PelbeVanDb.MEs(_InvoiceDtx._jobCard.jobNo);
                        deleteJC = $" DELETE FROM `jobcard` WHERE COALESCE(`moredetails`->>'$.jobNo','') = '{jobNoEs}';";
                    }
                    PelbeVanInvoiceHelper.StampJobCardForPersistence(_InvoiceDtx._jobCard, _InvoiceDtx);
                    deleteJobcard = $@" {deleteJC} INSERT INTO `jobcard` (`moredetails`) VALUES ('{PelbeVanDb.MEs(JsonConvert.SerializeObject(_InvoiceDtx._jobCard, ZendeRixHelper.JsonSettings))}');";
                }

                // invNoDisp always ends as a numeric string. It is taken from the allocated number
                // if that parses, else from InvoiceNo1, else from fullInvoiceNo with prefix and suffix
                // stripped, and "0" when none parse.
                var invNoDisp = (tryParseInvInt ? _InvoiceDtx.InvoiceNo1 : (int.TryParse(invoiceNoValue, out var _invNoDispParsed) ? _invNoDispParsed.ToString() : _InvoiceDtx.InvoiceNo1));
                if (string.IsNullOrWhiteSpace(invNoDisp) || !int.TryParse(invNoDisp, out _))
                    invNoDisp = int.TryParse(RemoveInvoiceNoSuffixPrefix(_InvoiceDtx, fullInvoiceNo), out var _invNoDispFallbackParsed) ? _invNoDispFallbackParsed.ToString() : "0";


                // Guard: only create temporary partial due row when enabled and actual due exists
                if (_InvoiceDtx.invPay.UsePartDue && _InvoiceDtx.invPay.TDue <= 0)
                {
                    _InvoiceDtx.invPay.UsePartDue = false;
                }

                // For returns, store the invoice total as a negative amount.
                if (_InvoiceDtx.BillMode == BillMode.Return)
                {
                    // A return's total is stored as negative whatever sign it arrives with: 250 or
                    // -250 both become -250. When invTotal is 0, the rounded total plus the card
                    // fee is used.
                    double t = _InvoiceDtx.invPay.invTotal != 0 ? _InvoiceDtx.invPay.invTotal : (_InvoiceDtx.totalSumRound + _InvoiceDtx.Shipmentx.cardFeeAmt);
                    _InvoiceDtx.invPay.invTotal = -Math.Abs(t);
                }

                var jsonData = JsonConvert.SerializeObject(_InvoiceDtx.mdx, ZendeRixHelper.JsonSettings);
                // On edit, old payment details are removed only for this bill mode or PayLater.
                // For orders, the earlier save may have used any of the POS order modes, so those
                // are included too.
                string sqlPayx = $" and (`mode` = '{_InvoiceDtx.BillMode}' OR `mode`='PayLater')";
                if (_dataTableX == "orders")
                {
                    sqlPayx = $" and `mode` IN ('{_InvoiceDtx.BillMode}', 'PosOrder', 'TabOrder', 'TabBill' ) ";
                }
                string deleteMdt = isEdittingSameTable ? $" DELETE FROM moredetails WHERE `Table`='{_dataTableX}' and `RefNo`='{PelbeVanDb.MEs(_od2)}' {sqlPayx} ; " : "";
                string queryCrdb = deleteMdt +
                    $" INSERT INTO `moredetails` (`MoreDetails`, `Table`, `RefNo`,`mode`) VALUES ('{PelbeVanDb.MEs(jsonData)}', '{_dataTableX}', '{PelbeVanDb.MEs(fullInvoiceNo)}','{_InvoiceDtx.BillMode}'); ";

                //Trim original invoice
                if (_InvoiceDtx.convertedFromOrder == false)
                {
                    // When a running order is billed into sales, its order rows and payment
                    // details are deleted in the same batch, so the order and the bill are never
                    // both stored.
                    if (_InvoiceDtx._tableTemp == "orders" && dataTable == "sales_items")
                    {
                        queryCrdb += $" DELETE FROM moredetails WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}' and `mode`= '{_InvoiceDtx.BillMode}'; " +
                        $"DELETE FROM `orders` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                    }

                    if (dataTable == "sales_items" && _InvoiceDtx.BillMode == BillMode.JobCard)
                    {
                        queryCrdb += $" DELETE FROM moredetails WHERE `Table`= 'orders' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}' and `mode`= '{_InvoiceDtx.BillMode}'; " +
                        $"DELETE FROM `orders` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'; ";
                    }

                }

                // "x" from SetInvoiceNumber marks a failed allocation. It is checked before any
                // SQL is sent, so nothing has been written yet.
                if (invoiceNoValue == "x")
                {
                    MessageBox2.GetService().ShowE("Invoice Number Error!", "", 2);
                    _InvoiceDtx.IsSaving = false;
                    return;
                }
                // Line rows and batch rows are built before the invoice number is known, so they
                // carry two placeholders that are swapped here. The first becomes fullInvoiceNo, the full
                // number with any prefix and suffix; the second becomes invNoDisp, its bare
                // numeric form. If fullInvoiceNo wraps 123 in a prefix and suffix, InvoiceNo gets the wrapped
                // text and InvoiceNo1 gets 123. Both swaps must happen before batchStr joins Pq23.
                batchStr = batchStr.Replace("_~TORLENOR_INFO_TEMP_INV_NO~_", fullInvoiceNo);
                batchStr = batchStr.Replace("_~NO_PREFIX_TORLENOR_INFO_NO_SUFFIX_TEMP_INV_NO~_", invNoDisp);

                // From here the working object holds the newly allocated number and target table.
                // This holds even if the write below fails, so the failure paths report this
                // number.
                _InvoiceDtx.InvoiceNo = fullInvoiceNo;
                _InvoiceDtx.Table = dataTable;
                SalesModelStatic._tempInvNo = fullInvoiceNo;
                SalesModelStatic._tempInvMode = _InvoiceDtx.BillMode;

                // trim
                var trimEstimate = "";
                if (_InvoiceDtx.editing == true)
                {
                    // An edit into the same table deletes every old row of the original number,
                    // then re-inserts all current lines. trimEstimate leads Pq23 so the delete
                    // runs before the insert. If the order were reversed, an unchanged number
                    // would delete the rows just written.
                    if (isEdittingSameTable) trimEstimate = $"DELETE FROM `{dataTable}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_od2)}'; ";
                    if (!string.IsNullOrWhiteSpace(_InvoiceDtx.InvoiceNoTemp) && _InvoiceDtx.InvoiceNoTemp == _od2 && _od2 != _InvoiceDtx.InvoiceNo && _InvoiceDtx.BillMode != BillMode.Return)
                    {
                        var tempTable = string.IsNullOrWhiteSpace(_InvoiceDtx._tableTemp) ? dataTable : _InvoiceDtx._tableTemp;
                        trimEstimate += $"DELETE FROM `{tempTable}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                        trimEstimate += $"DELETE FROM `moredetails` WHERE `Table` = '{tempTable}' AND `RefNo` = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNoTemp)}'; ";
                    }
                }

                // acctransactions

                var saveAccQ = "";
                double drst = 0;
                double crst = 0;
                // Estimates and PayLater write no account rows, so drst and crst stay 0 for the
                // balance update at 957.
                if (dataTable != "estimate" && _InvoiceDtx.BillMode != BillMode.PayLater)
                {
                    var sqlAcc = await GenerateAcctransactionSql(_InvoiceDtx);
                    saveAccQ = sqlAcc.Item1;
                    drst = sqlAcc.Item2;
                    crst = sqlAcc.Item3;
                }

                // Order of the single batch: old rows removed, line and batch rows, payment
                // details, job card, then account rows. Every part travels in one call so the
                // partial-save check below can compare what landed.
                var Pq23 = $"{trimEstimate}{batchStr}{queryCrdb}{deleteJobcard}{saveAccQ}";


                _InvoiceDtx.InvoiceSaveSuccess = false;
                _InvoiceDtx.InvoiceSaveFailed = false;
                bool saveResult = false;
                saveResult = await PelbeVanDb.MySQLWorkAsync(Pq23);
                // Only a false result reaches the check below. All expected rows present counts as
                // success. Some present stops with a cleanup alert. None present falls through to
                // the failure message at 989.
                if (!saveResult)
                {
                    // The MySQL driver can report failure after the server committed (dropped TCP
                    // response). Re-query the stored rows before declaring failure.
                    var jobcardExpected = !string.IsNullOrEmpty(deleteJobcard);
                    var acctExpected = !string.IsNullOrEmpty(saveAccQ);
                    var verify = await VerifyInvoiceLandedAsync(_InvoiceDtx, dataTable, jobcardExpected, acctExpected);
                    if (verify.AllExpectedPresent)
                    {
                        MessageBox2.GetService().Debug(
                            $"Invoice {_InvoiceDtx.InvoiceNo}: MySQLWorkAsync returned false, " +
                            $"but verification found all {verify.FoundCount} expected rows. " +
                            $"Treating as a false-negative save (server committed before TCP reset).",
                            "");
                        saveResult = true;
                    }
                    else if (verify.FoundCount > 0)
                    {
                        // Some of the rows reached the server. Do not report success; surface a
                        // "partial / needs cleanup" alert instead.
                        _InvoiceDtx.InvoiceSaveFailed = true;

                        await MessageBox2.GetService().ShowMD(
                            $"Partial save detected for invoice {_InvoiceDtx.InvoiceNo}.\n\n" +
                            $"Present rows: {verify.FoundCount} / {verify.ExpectedCount}\n" +
                            $"Missing tables: {string.Join(", ", verify.MissingTables)}\n\n" +
                            "The invoice cannot be printed until this is cleaned up. " +
                            "Please ask an admin to either complete or remove the orphan rows for " +
                            "this invoice number before re-entering the bill.",
                            "Invoice partially saved");

                        _InvoiceDtx.IsSaving = false;
                        return;
                    }
                }

                if (saveResult)
                {
                    _InvoiceDtx.InvoiceSaveSuccess = true;

                    if (!_InvoiceDtx.editing && !_InvoiceDtx.printOriginPwa &&
                        dataTable == "sales_items" && _InvoiceDtx.BillMode != BillMode.Return &&
                        _InvoiceDtx.Orderx?.ConvertDeliveryBilling != "Delivered" &&
                        (PelbevanPref._accessLimit?.sales?.deliveryOrder ?? true) &&
                        SettingsModel._PelbevanSet.DeliveryOrderAppliesTo(_InvoiceDtx.Shipmentx))
                    {
                        // Only a new, non-return sale that is not already delivered, with delivery
                        // orders allowed and applicable to this shipment, queues the delivery
                        // order dialog.
                        deliveryOrderQ = (_InvoiceDtx.InvoiceNo, dataTable);
                    }

                    // Keep the party's last-used document currency and rate.
                    await PelbeVanInvoiceHelper.KeepPartyDocRateAsync(_InvoiceDtx);

                    // A linked booking is marked completed once, then the link is cleared.
                    if (!string.IsNullOrEmpty(_InvoiceDtx.LinkedBookingNo))
                    {
                        await BookingSystemHelper.SetStatusByBookingNoAsync(_InvoiceDtx.LinkedBookingNo, "Completed");
                        _InvoiceDtx.LinkedBookingNo = "";
                    }

                    // Sync the trips of this invoice and report the ones billed elsewhere meanwhile.
                    if ((dataTable == "sales_items" || dataTable == "sales") &&
                        _InvoiceDtx.BillMode != BillMode.Return)
                    {
                        try
                        {
                            bool hasTrips = tripUids.Count > 0 | hasHireRun;
                            // Without trip lines, an edit still syncs when the stored invoice
                            // already had trips.
                            if (!hasTrips)
                            {
                                hasTrips = _InvoiceDtx.editing && await PelbeVanTransport.InvoiceHasTripsAsync(_InvoiceDtx.InvoiceNo);
                            }

                            if (hasTrips)
                            {
                                var alreadyBilled = await PelbeVanTransport.SyncInvoiceTripsAsync(_InvoiceDtx.InvoiceNo, dataTable);
                                if (alreadyBilled.Count > 0)
                                {
                                    MessageBox2.GetService().ShowE(
                                        "The invoice is saved, but these trips were billed in another invoice at the same time and stay with it:\n" +
                                        string.Join("\n", alreadyBilled) +
                                        "\nRemove their lines from this invoice.", "Trip billing", 2);
                                }
                            }
                        }
                        catch (Exception tx)
                        {
                            MessageBox2.GetService().ShowE(
                                $"The invoice is saved, but its trips could not be marked as billed: {tx.Message}",
                                "Trip billing", 2);
                        }
                    }

                    // Fires only once the invoice has really been stored.
                    persistedCallback?.Invoke();
                    persistedCallback = null;

                    // The bill's stock, as in the other SaveInvoice: this save's moves go on and
                    // those of the bill it replaces (PreviousStockAvailable) come off.
                    var savedStockMoves = stockMoves.Select(x => x.ShallowCopy()).ToList();
                    var loadedStockMoves = _InvoiceDtx.editing || _InvoiceDtx.convertedFromOrder ? _InvoiceDtx.PreviousStockAvailable : new List<StockAvailableModel>();
                    await PelbeVanItemHelper.UpdateStockAvailable(PelbeVanItemHelper.ComparePrevStockAvailable(loadedStockMoves, stockMoves));
                    _InvoiceDtx.PreviousStockAvailable = savedStockMoves;

                    if (_InvoiceDtx.editing == true && !string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo))
                    {
                        var refreshTable = string.IsNullOrEmpty(_InvoiceDtx._tableTemp) ? _InvoiceDtx.Table : _InvoiceDtx._tableTemp;
                        // The reference id is refreshed after a successful edit, so a second save
                        // from the same screen does not trip the check at 96–100 on its own rows.
                        _InvoiceDtx._editLoadedMaxId = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT MAX(id) FROM `{refreshTable}` WHERE InvoiceNo = '{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo)}'", "", false);
                    }
                }
                else
                {
                    // Leave InvoiceSaveSuccess=false; no history-push, balance-window or
                    // follow-up events for a failed save.
                    _InvoiceDtx.InvoiceSaveFailed = true;
                }

                if (saveResult && _InvoiceDtx.convertedFromOrder)
                {
                    var Pq265 = "";
                    bool deliveryConvertFull = false;

                    // Delivery orders: the row only flips to Billed once every delivery is really
                    // linked to this invoice, so a failed delivery call leaves the row untouched.
                    var convType = _InvoiceDtx.Orderx.ConvertDeliveryBilling ?? "";
                    if (convType.Length > 0 && !_InvoiceDtx.deleteConvert
                        && string.Equals(_InvoiceDtx.Orderx.ConvertFromTable, "orders", StringComparison.OrdinalIgnoreCase))
                    {
                        bool deFull = convType == "Full";
                        string[] deDos = deFull ? null : (_InvoiceDtx.Orderx.ConvertDeliveryDos ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        try
                        {
                            var deOk = await PelbeVanDeliveryOrders.BillOrderAsync(
                                _InvoiceDtx.Orderx.ConvertFromRefNo, _InvoiceDtx.InvoiceNo, deFull, deDos);
                            // When BillOrderAsync returns false, no SQL runs on the source order
                            // and it stays open. Only a true result lets the source row be updated
                            // below.
                            deliveryConvertFull = !deOk;
                        }
                        catch (Exception dex)
                        {
                            MessageBox2.GetService().ShowE(
                                $"The invoice is saved, but its delivery orders could not be marked as billed: {dex.Message}",
                                "Delivery Orders", 2);
                        }
                    }

                    if (deliveryConvertFull)
                    {
                        Pq265 = "";
                    }
                    else if (_InvoiceDtx.deleteConvert)
                    {
                        // deleteConvert removes the source document and its payment details.
                        // Otherwise the source is stamped with today's date in refinvoice; an
                        // estimate is also moved to ConvertedSales.
                        Pq265 = $" DELETE FROM `{_InvoiceDtx.Orderx.ConvertFromTable}` WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromMode)}'; " +
                                $"DELETE FROM moredetails WHERE `Table`= '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromTable)}' and `RefNo`= '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `mode` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromMode)}'; ";
                    }
                    else if (string.Equals(_InvoiceDtx.Orderx.ConvertFromTable, "estimate", StringComparison.OrdinalIgnoreCase))
                    {
                        Pq265 = $" UPDATE `estimate` SET `refinvoice`= '{DateTime.Now:yyyy-MM-dd}', `invoicetype`='ConvertedSales' WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromMode)}'; ";
                    }
                    else
                    {
                        Pq265 = $" UPDATE `{_InvoiceDtx.Orderx.ConvertFromTable}` SET `refinvoice`= '{DateTime.Now:yyyy-MM-dd}' WHERE `InvoiceNo` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromRefNo)}' AND `invoicetype` = '{PelbeVanDb.MEs(_InvoiceDtx.Orderx.ConvertFromMode)}'; ";
                    }

                    if (deliveryConvertFull)
                    {
                        MessageBox2.GetService().ShowS("Delivered items converted to sales — the rest stays on the sales order.", "", 2);
                    }
                    else if (await PelbeVanDb.MySQLWorkAsync(Pq265))
                    {
                        MessageBox2.GetService().ShowS("Converted to sales", "", 2);
                    }

                    // Orders that came in via Galnorio: forward a DELIVERED status once the sale is
                    // billed from the order. Fire-and-forget; skipped for the delivery-conversion
                    // path, where the order stays open.
                    if (!deliveryConvertFull &&
                        string.Equals(_InvoiceDtx.Orderx.ConvertFromTable, "orders", StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(_InvoiceDtx.Orderx.Via?.Trim(), "Galnorio", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.ViaRef))
                    {
                        ZendeRix.Helper.GalnorioOrderStatus.PushOrderStatusAsync(
                            _InvoiceDtx.Orderx.ViaRef, "DELIVERED", "Order billed in PelbeVan");
                    }
                }

                if (saveResult)
                {
                    // Customer account balances
                    if (_InvoiceDtx.Table != "estimate" && _InvoiceDtx.BillMode != BillMode.PayLater)
                    {
                        if (!string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid) && _InvoiceDtx.Table != "orders")
                        {
                            if (_InvoiceDtx.editing)
                            {
                                // An edit recalculates the customer's stored balance instead of
                                // applying deltas, since the earlier save's amounts are already
                                // counted.
                                await PelbeVanAccountBalanceHelper.RecomputeStoredAndForecastForSingleAccountAsync(_InvoiceDtx.Customerx.cosid);
                            }
                            else if (_InvoiceDtx.BillMode == BillMode.Return)
                            {
                                // A return posts its absolute total. Into the wallet, only the
                                // third amount is set. Otherwise the refund resolved from the
                                // payment also goes in the second amount, and the same refund is
                                // posted to RtnAcc, or to account "0" when none is set.
                                var returnAmt = Math.Abs(_InvoiceDtx.totalSumRound);
                                if (_InvoiceDtx.invPay.toWallet)
                                {
                                    await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid, 0, returnAmt, 0, 0);
                                }
                                else
                                {
                                    var refundAmt = PelbeVanReturnSettlement.ResolveRefundAmount(_InvoiceDtx, returnAmt);
                                    await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid, refundAmt, returnAmt, 0, 0);
                                    if (refundAmt != 0)
                                    {
                                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(
                                            string.IsNullOrWhiteSpace(_InvoiceDtx.Orderx.RtnAcc) ? "0" : _InvoiceDtx.Orderx.RtnAcc, 0, refundAmt, 0, 0);
                                    }
                                }
                            }
                            else
                            {
                                // A new sale adds the rounded total plus the debit from the
                                // account rows, with the account credit alongside.
                                await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid, _InvoiceDtx.totalSumRound + drst, crst, 0, 0);
                            }
                        }
                    }
                    else if (_InvoiceDtx.BillMode == BillMode.PayLater && !string.IsNullOrWhiteSpace(_InvoiceDtx.Customerx.cosid))
                    {
                        if (_InvoiceDtx.editing)
                        {
                            await PelbeVanAccountBalanceHelper.RecomputeStoredAndForecastForSingleAccountAsync(_InvoiceDtx.Customerx.cosid);
                        }
                        else
                        {
                            // A new Pay Later bill adds only its rounded total, since no account
                            // rows were written.
                            await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(_InvoiceDtx.Customerx.cosid, _InvoiceDtx.totalSumRound, 0, 0, 0);
                        }
                    }

                    string localTableName = _dataTableX;
                    var logInvoiceNo = _InvoiceDtx.InvoiceNo;
                    var logMode = _InvoiceDtx.BillMode.ToString();
                    var logTotal = _InvoiceDtx.totalSumRound;
                    var logTablex = localTableName;
                    var logStatus = _InvoiceDtx.BillStatus;
                    var logEdit = _InvoiceDtx.editing;

                    _ = Task.Run(async () =>
                    {
                    });

                    SalesModelStatic.KdsRefreshEvent?.Invoke();
                }
                else
                {
                    // Reached when the write failed and none of the rows landed. The number stays
                    // used and is not handed out again.
                    await MessageBox2.GetService().ShowMD(
                        "Invoice save failed (network or database error). The invoice number has been reserved but no data was saved — please retry. Note: this may leave a gap in the invoice sequence.",
                        "Invoice save failed");
                    _InvoiceDtx.IsSaving = false;
                    return;
                }

                if (_InvoiceDtx.printBarcode) await Barcodeprint(_InvoiceDtx);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE($"{ex.Source}\n{ex.InnerException}\n" + ex.Message, "saveinvoice", 2);
                _InvoiceDtx.IsSaving = false;
                return;
            }

            // E-invoicing, printing and stickers run only after a confirmed save.
            if (!_InvoiceDtx.InvoiceSaveSuccess) { _InvoiceDtx.IsSaving = false; return; }

            // E-invoice submission
            if (PelbevanPref._runtime._pelbevanVersionFileData.einvoiceEnable && (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp"))
            {
                if (EInvoiceVMStatic._EInvoiceVM.IsIND && PelbevanPref._govRules.gstinInfo.EinvoiceAllow == true &&
                    (!string.IsNullOrEmpty(_InvoiceDtx.Customerx.GSTIN) || _InvoiceDtx.Shipmentx.SupTyp.StartsWith("EXP")))
                {
                    await UpdateEInvoiceIRN(_InvoiceDtx.DeepCopy());
                }
                if (EInvoiceVMStatic._EInvoiceVM.IsKSA)
                {
                    // A B2C KSA submission is started without waiting, so the save goes on. Other
                    // supply types wait for the result.
                    if (_InvoiceDtx.Shipmentx.SupTyp == "B2C")
                        UpdateZatcaInfo(_InvoiceDtx.DeepCopy());
                    else
                        await UpdateZatcaInfo(_InvoiceDtx.DeepCopy());
                }
            }

            // Standalone e-way bill when e-invoicing (which generates its own EWB) is off.
            // A failed EWB does not roll back the sale.
            if (EInvoiceVMStatic._EInvoiceVM.IsEwbProvisioned && PelbevanPref._govRules.gstinInfo.EwbAllow == true &&
                PelbevanPref._govRules.gstinInfo.EinvoiceAllow != true &&
                (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp") &&
                _InvoiceDtx.Shipmentx.Distance > 0)
            {
                var ewbData = await UpdateStandaloneEWB(_InvoiceDtx.DeepCopy());
                if (ewbData != null) ApplyEwbToShipment(_InvoiceDtx.Shipmentx, ewbData);
            }

            // Push the saved invoice to the e-invoice exchange.
            if (SettingsModel._PelbevanSet.MyInvoiceEnable &&
                (_InvoiceDtx.Table == "sales_items" || _InvoiceDtx.Table == "sales_items_temp"))
            {
                await Helper.InvoletHelper.PushInvoice(_InvoiceDtx.DeepCopy());
            }

            if (_InvoiceDtx.BillMode == BillMode.InterBranch)
            {
                var saveDataToCentralDb = await PelbeVanCentralSyncHelper.AddInterBranchSale(_InvoiceDtx.invCentralSyncSummary);
            }

            // Printing Section
            if (print)
            {
                if (_InvoiceDtx.InvoiceSaveSuccess == true)
                {
                    try
                    {
                        if (_InvoiceDtx.BillMode == BillMode.PayLater)
                        {
                            // For Pay Later, lines with zero or negative quantity, deleted lines
                            // and cancelled lines are removed from the working list before
                            // printing. Stickers and the stock reload below see the reduced list.
                            var dataToAdd = _InvoiceDtx.Data.Where(x => x.qty > 0 && x.NUE != "delete1" && !x.CancelOrder).ToList();
                            _InvoiceDtx.Data.Clear();
                            foreach (var i in dataToAdd)
                            {
                                _InvoiceDtx.Data.Add(i);
                            }
                        }

                        _InvoiceDtx.IsPrinting = true;
                        _InvoiceDtx.BillFormat = _InvoiceDtx.Orderx.BillJson;
                        if (_InvoiceDtx.BillFormat == "") _InvoiceDtx.BillFormat = SettingsModel._PelbevanSet.billform1;
                        var floorNo = FloorPrintHelper.GetFloorNo(_InvoiceDtx);
                        var isPayLater = _InvoiceDtx.BillMode == BillMode.PayLater;
                        // The floor rule can block the counter print; the floor print below still
                        // runs either way.
                        if (!FloorPrintHelper.BlockAtCounter(isPayLater, floorNo, _InvoiceDtx.printOriginPwa))
                        {
                            if (await ReprintInvoice(_InvoiceDtx, _InvoiceDtx.BillFormat, _InvoiceDtx.PrinterName))
                            {
                                MessageBox2.GetService().ShowS("Invoice Printed", "", 2);
                            }
                            else
                            {
                                MessageBox2.GetService().ShowE("Invoice printing error", "", 2);
                            }
                        }

                        if (isPayLater)
                            await FloorPrintHelper.PayLaterAsync(floorNo, _InvoiceDtx.BillFormat, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, null, _InvoiceDtx.printOriginPwa);
                        else
                            await FloorPrintHelper.InvoiceAsync(floorNo, _InvoiceDtx.BillFormat, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, null, _InvoiceDtx.printOriginPwa);
                        if (SettingsModel._PelbevanSet.TwoPPrint)
                        {
                            await ReprintInvoice(_InvoiceDtx, _InvoiceDtx.BillFormat, SettingsModel._PelbevanSet.BillPrinter2);
                        }
                        // Order tickets print only for a Pay Later bill that is not a running
                        // order, and only when ticket printing is on for the device that saved it.
                        if (_InvoiceDtx.BillMode == BillMode.PayLater && _InvoiceDtx.printKOT && ((_InvoiceDtx.printOriginPwa ? SettingsModel._PelbevanSet.KotPrintOnPwa : SettingsModel._PelbevanSet.KotPrintOnDesktop)) && !_InvoiceDtx.RunningOrder)
                        {
                            if (SettingsModel._PelbevanSet.TwoWay)
                            {
                                foreach (var t in getPosOrderTypeTargets(_InvoiceDtx))
                                    await PrintBulid.PrintCoreBill("Order", t, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, _InvoiceDtx.editing);
                            }

                            await PrintBulid.PrintCoreKot("Order", "", table: _InvoiceDtx.Table, invoiceno: _InvoiceDtx.InvoiceNo, false, _InvoiceDtx);
                        }

                        if (_InvoiceDtx.BillMode == BillMode.PayLater && !_InvoiceDtx.RunningOrder)
                        {
                            var pwaO = _InvoiceDtx.printOriginPwa;
                            // When the master switch is set, it decides master and order-type
                            // ticket printing; otherwise the ordinary ticket flag does.
                            var effectiveMK = MasterKotSwitchIsSet(_InvoiceDtx) ? _InvoiceDtx.printMasterKOT : _InvoiceDtx.printKOT;
                            if (effectiveMK)
                            {
                                if (SettingsModel._PelbevanSet.MasterKOT && ((pwaO ? SettingsModel._PelbevanSet.MasterKotOnPwa : SettingsModel._PelbevanSet.MasterKotOnDesktop)))
                                {
                                    var masterTarget = GetMasterKotTarget();
                                    if (masterTarget != null)
                                    {
                                        await PrintBulid.PrintCoreBill("Order", masterTarget, _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, false, false);
                                        MessageBox2.GetService().ShowS($"Printing master print @ {masterTarget.PrinterName}", "", 2);
                                    }
                                }

                                if ((pwaO ? PelbevanPref._orgRules.POS.GetKotPwaForOrderType(_InvoiceDtx.Orderx?.orderType) : PelbevanPref._orgRules.POS.GetKotDesktopForOrderType(_InvoiceDtx.Orderx?.orderType)))
                                {
                                    await PrintOrderTypeKotCopiesAsync(_InvoiceDtx);
                                }
                            }
                        }

                        // The prompt appears only when printing. With print off, a queued delivery
                        // order opens at the end without asking.
                        if (deliveryOrderQ.HasValue)
                        {
                            var dop = await MessageBox2.GetService().ShowMD(
                                "Delivery Order", "Print", MessageBoxButton.YesNo,
                                MessageBoxImage.Question);
                            if (dop != MessageBoxResult.Yes)
                            {
                                deliveryOrderQ = null;
                            }
                        }

                        if (SettingsModel._PelbevanSet.CustCopy)
                        {
                            var altTemplateName = FindCustomerTemplateName(_InvoiceDtx.BillMode);
                            if (!string.IsNullOrEmpty(altTemplateName))
                            {
                                await ReprintInvoice(_InvoiceDtx, altTemplateName, _InvoiceDtx.PrinterName);
                            }
                        }
                    }
                    catch (System.BadImageFormatException iex)
                    {
                        MessageBox2.GetService().ShowE($"Printing failed: pdfium.dll does not match this app's CPU architecture (x86 vs x64). Rebuild PelbeVan for your platform, or replace pdfium.dll in the app folder with the matching version. {iex.Message}", "Print error", 2);
                    }
                    catch (Exception iex)
                    {
                        MessageBox2.GetService().ShowE(iex.Message, "Print error", 2);
                    }
                    finally { _InvoiceDtx.IsPrinting = false; }
                }
            }

            // Sticker: surface a stock-label print dialog for items that opted in. Runs whether
            // or not the invoice itself was printed.
            if (_InvoiceDtx.Data.Any(x => x.moreDetails.StickerQty > 0))
            {
                await CheckStickerPrints(_InvoiceDtx.Table, _InvoiceDtx.InvoiceNo);
            }

            // Stock is reloaded after every successful save, printed or not. IsSaving is cleared
            // only after it finishes.
            await PelbeVanInvoiceHelper.ReloadInvoiceStock(_InvoiceDtx);
            _InvoiceDtx.IsSaving = false;
            _InvoiceDtx.SearchItemFocus?.Invoke();

            if (deliveryOrderQ.HasValue)
            {
                var dq = deliveryOrderQ.Value;
                PelbeVanMainHelper2.GetService().OpenDeliveryOrderDialog(dq.InvoiceNo, dq.Table);
            }
        }

        public async static Task SetCusLoadInvoice(InvoiceMainDatas _InvoiceDtx, string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                // Ensure customer list is cached
                var customer = AccountsModel._allAccList._ActiveCustomerList
                    .FirstOrDefault(px => px.cosid == id);

                // If the customer is not in the cached list, all accounts are reloaded once; if it
                // is still missing, nothing on the invoice changes.
                if (customer == null)
                {
                    await AccountsModel._allAccList.LoadAllAccounts(); // Load if missing
                    customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(px => px.cosid == id);
                }
                if (customer != null)
                {
                    // 1. Sync base properties
                    ApplySelectedCustomerRow(_InvoiceDtx, customer);

                    // 2. Load dynamic financials
                    await ApplyCustomerFinancialsAsync(_InvoiceDtx, _InvoiceDtx.Customerx.cosid);

                    // 3. Apply Payment Defaults
                    if (!_InvoiceDtx.editing && (SettingsModel._PelbevanSet.DCredit || customer.mores?.cusmores?.creditCustomer == true))
                    {
                        // DCredit turns on XDue for every customer on new invoices, not only
                        // credit customers.
                        _InvoiceDtx.invPay.XDue = true;
                    }

                    _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.self = true;
                    _InvoiceDtx._InvoiceData.moreDetails.bookingX.members.CalcTotal();
                    if (_InvoiceDtx.Data.Any())
                    {
                        foreach (InvoiceData item in _InvoiceDtx.Data)
                        {
                            ItemsMain itemPrice = ItemsModel._itemList.GetItemByUid(item.uid);
                            if (itemPrice != null)
                            {
                                // Lines whose uid is not in the item list keep their current
                                // discount.
                                FindItemDiscount(item, itemPrice, _InvoiceDtx.Customerx.group);
                            }
                        }
                        // Totals are recalculated once, after all lines are updated.
                        _InvoiceDtx.inputchenge();
                    }

                    // Invoices being edited keep their saved payment flags and are not repriced by
                    // group.
                    if (!_InvoiceDtx.editing)
                    {
                        if (PelbevanPref._orgRules.Pay.PayDefault == "wallet")
                            _InvoiceDtx.invPay.XWallet = true;
                        else if (PelbevanPref._orgRules.Pay.PayDefault == "due")
                            _InvoiceDtx.invPay.XDue = true;

                        await CustomerGroupPrice(_InvoiceDtx, _InvoiceDtx._InvoiceData, _InvoiceDtx.Customerx);

                        // Apply Item Specifics
                        if (!string.IsNullOrEmpty(_InvoiceDtx._InvoiceData.uid) &&
                            ItemsModel._itemList.ItemList.Any(px => px.UID == _InvoiceDtx._InvoiceData.uid))
                        {
                            // The line still being entered also gets the customer's group
                            // discount.
                            var item = ItemsModel._itemList.ItemList.First(px => px.UID == _InvoiceDtx._InvoiceData.uid);
                            FindItemDiscount(_InvoiceDtx._InvoiceData, item, _InvoiceDtx.Customerx.group);
                        }
                        _InvoiceDtx.ItemSearchVM.NotifyFinancialPropertiesChanged();
                    }

                    // This runs after the org payment default, so a credit customer on a new
                    // invoice ends with XDue set even when the default is "wallet".
                    if (!_InvoiceDtx.editing &&
                        customer.mores?.cusmores?.creditCustomer == true)
                    {
                        _InvoiceDtx.invPay.XDue = true;
                    }

                    LoadLoyalityPoints(_InvoiceDtx);

                    _InvoiceDtx.SearchItemFocus?.Invoke();
                    _InvoiceDtx.UI.CustomerSearchShow = false;
                }
            }
        }
        #region Orders, tables and unpaid bills (members the bill screens call)

        /// <summary>
        /// A line read back from a saved bill: whether it is a child item and its price tiers are
        /// not saved with the line, so they come from the item as it stands in the item list.
        /// </summary>
        public static void RestoreSavedLineChildAndPrice(InvoiceData line)
        {
            if (line == null || string.IsNullOrEmpty(line.uid)) return;
            var item = ItemsModel._itemList?.ItemList?.FirstOrDefault(x => x.UID == line.uid);
            if (item == null) return;
            line.child = item.moredetails?.isChild ?? false;
            line.childID = item.moredetails?.ChildID ?? "";
            line.Sprice0 = item.SellingPrice;
            line.Sprice1 = item.SellingPrice1;
            line.Sprice2 = item.SellingPrice2;
            line.SpriceCtn = item.SellingPriceCtn;
        }

        /// <summary>
        /// One booking as its card in the booking list shows it: the bill's lines with their booked
        /// slots, its status, and whether it is disabled or still has guests checked in (the Finish
        /// button).
        /// </summary>
        public static async Task<BookOrders> loadBookingTomodel(string invoiceNo, string table)
        {
            var cur = await loadinvoiceTomodel(invoiceNo, table);
            var book = new BookOrders
            {
                InvoiceNo = string.IsNullOrEmpty(cur.InvoiceNo) ? invoiceNo ?? "" : cur.InvoiceNo,
                BillMode = cur.BillMode,
                Table = table ?? "",
            };
            foreach (var line in cur.Data)
                book.Data.Add(line);
            string safeTable = (table ?? "").Replace("`", "``");
            book.BillStatus = await PelbeVanDb.MySQLStringAsync(
                "SELECT `BillStatus` FROM `" + safeTable + "` WHERE `InvoiceNo`=@inv LIMIT 1;",
                new Dictionary<string, object?> { ["@inv"] = invoiceNo ?? "" }) ?? "";
            book.ShowBillDisable = book.BillStatus == "Disable";
            // A guest checked in (a cin with no later check-out of the same card) keeps the
            // Finish button on the card.
            book.ShowFinishedButton = book.Data.Any(line =>
            {
                var chk = line.moreDetails?.bookingX?.chk;
                if (chk == null || chk.Count == 0) return false;
                return chk.Where(c => !string.IsNullOrEmpty(c.cin))
                    .Any(c => !chk.Any(o => !string.IsNullOrEmpty(o.cout) && o.rfid == c.rfid
                                           && string.CompareOrdinal(o.cout, c.cin) >= 0));
            });
            return book;
        }

        /// <summary>
        /// Loads the next page of running orders (open lines of `orders`) into the order list,
        /// newest first unless RefDesc asks for the oldest first, filtered by the chosen order
        /// types. False when nothing more was loaded.
        /// </summary>
        public static async Task<bool> ReloadOrders()
        {
            var orders = SalesModelStatic._curOrders;
            if (orders.AlreadyLoading) return false;
            orders.AlreadyLoading = true;
            try
            {
                if (orders.clearList)
                {
                    orders.ClearcurData();
                    orders.clearList = false;
                }
                int offset = orders.curData.Count;
                const int limit = 50;
                var prm = new Dictionary<string, object?>();
                string typeFilter = "";
                if (orders.ordertypex.Any())
                {
                    var names = new List<string>();
                    for (int i = 0; i < orders.ordertypex.Count; i++)
                    {
                        names.Add("@t" + i);
                        prm["@t" + i] = orders.ordertypex[i];
                    }
                    typeFilter = " AND COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.orderType' ELSE NULL END,'') IN (" + string.Join(", ", names) + ") ";
                }
                string qry = "SELECT o.`InvoiceNo` AS 'Refid', MAX(o.`slno`) AS 'lastslno' FROM `orders` o " +
                             "LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=o.`InvoiceNo` AND m.`mode`=o.`invoicetype` AND m.`Table`='orders' " +
                             "WHERE " + OpenOrderRefInvoiceWhere + " AND o.`BillStatus` NOT IN ('Disable','Cancelled') " +
                             "AND o.`invoicetype` NOT IN ('BookOrder','BookSale','SalesOrder','Estimate')" + typeFilter +
                             PelbeVanBranchScope.And("o.`outlet_id`") +
                             " GROUP BY o.`InvoiceNo` ORDER BY `lastslno` " + (orders.RefDesc ? "ASC" : "DESC") +
                             " LIMIT " + offset + ", " + limit + ";";
                var refs = new List<string>();
                await foreach (var r in PelbeVanDb.MySQLStreamAsync(qry, r => r["Refid"] is DBNull ? "" : r["Refid"].ToString(), "", prm))
                {
                    if (!string.IsNullOrEmpty(r)) refs.Add(r);
                }
                orders.showMoreBtn = refs.Count >= limit;
                foreach (var no in refs)
                {
                    if (orders.curData.Any(x => x.InvoiceNo == no)) continue;
                    orders.AddcurData(await loadinvoiceTomodel(no, "orders"));
                }
                orders.CurrentTime = DateTime.Now;
                return refs.Count > 0;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(ReloadOrders));
                return false;
            }
            finally
            {
                orders.AlreadyLoading = false;
            }
        }

        /// <summary>
        /// Marks on the floor plan the tables that running orders sit at: each table gets the
        /// order numbers and KOT numbers of the open orders booked to it.
        /// </summary>
        public static async Task ActiveTables()
        {
            if (PelbevanPref._FloorList?.Data == null || PelbevanPref._FloorList.Data.Count == 0) return;
            string qry = "SELECT o.`InvoiceNo`, MAX(m.`MoreDetails`) AS 'md' FROM `orders` o " +
                         "JOIN `moredetails` m ON m.`RefNo`=o.`InvoiceNo` AND m.`mode`=o.`invoicetype` AND m.`Table`='orders' " +
                         "WHERE " + OpenOrderRefInvoiceWhere + " AND o.`BillStatus` NOT IN ('Disable','Cancelled')" +
                         PelbeVanBranchScope.And("o.`outlet_id`") + " GROUP BY o.`InvoiceNo`;";
            var running = new List<(string no, InvMoreDetails md)>();
            try
            {
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(qry, r => (no: r["InvoiceNo"]?.ToString() ?? "", md: r["md"] is DBNull ? "" : r["md"].ToString())))
                {
                    if (!ZendeRixHelper.IsValidJson(row.md)) continue;
                    var md = JsonConvert.DeserializeObject<InvMoreDetails>(row.md);
                    if (md?.Orderx != null) running.Add((row.no, md));
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(ActiveTables));
                return;
            }
            foreach (var t in AllFloorTables())
            {
                t.OrderNo.Clear();
                t.KOT.Clear();
                t.OrderMsg = "";
            }
            foreach (var (no, md) in running)
            {
                foreach (var tableId in md.Orderx.BookingTables ?? new List<string>())
                {
                    var table = FindRestFloorTable(tableId, md.Orderx.Flr);
                    if (table == null) continue;
                    if (!table.OrderNo.Contains(no)) table.OrderNo.Add(no);
                    if (!string.IsNullOrEmpty(md.Orderx.KotNo) && !table.KOT.Contains(md.Orderx.KotNo)) table.KOT.Add(md.Orderx.KotNo);
                    table.OrderMsg = table.OrderNo.Count > 1 ? table.OrderNo.Count + " orders" : md.Orderx.KotNo;
                }
            }
        }

        /// <summary>
        /// Cancels a running order whose lines were all moved out (split): its open lines are
        /// marked deleted, the stock they held out is given back, and the tables are refreshed.
        /// </summary>
        public static async Task CancelOrder(InvoiceMainDatas _InvoiceDtx, string invoiceNo)
        {
            if (string.IsNullOrEmpty(invoiceNo)) return;
            var prm = new Dictionary<string, object?> { ["@inv"] = invoiceNo };
            var lines = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `ItemID`, `Qty`, `Bundle`, `moredetails` FROM `orders` o WHERE o.`InvoiceNo`=@inv AND " + OpenOrderRefInvoiceWhere + ";",
                r => (uid: r["ItemID"]?.ToString() ?? "", qty: ZendeRixHelper.ToDouble(r["Qty"]?.ToString()), bundle: ZendeRixHelper.ToDouble(r["Bundle"]?.ToString()), md: r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()),
                "", prm);
            var release = new List<StockAvailableModel>();
            foreach (var l in lines)
            {
                var more = ZendeRixHelper.IsValidJson(l.md) ? JsonConvert.DeserializeObject<SalesMoreDetails>(l.md) ?? new SalesMoreDetails() : new SalesMoreDetails();
                double units = l.qty * (l.bundle == 0 ? 1 : l.bundle);
                if (units == 0 || string.IsNullOrEmpty(l.uid)) continue;
                release.Add(new StockAvailableModel
                {
                    UID = l.uid,
                    Loc_id = more.LocationId ?? "",
                    Variant_id = more.VIdx != 0 ? more.VIdx.ToString() : "",
                    // The order held this stock out; cancelling gives the hold back.
                    Stock_out_hold = -units,
                });
            }
            bool ok = await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `orders` o SET o.`refinvoice`='delete1', o.`BillStatus`='Cancelled' WHERE o.`InvoiceNo`=@inv AND " + OpenOrderRefInvoiceWhere + ";", prm);
            if (ok && release.Count > 0)
                await PelbeVanItemHelper.UpdateStockAvailable(release);
            if (_InvoiceDtx != null)
                _InvoiceDtx.DeleteOrder = true;
            ResetReservedTable();
            await RefreshReserveTableAsync();
        }

        /// <summary>
        /// The price of the line being entered for the bill's customer: the customer group's price
        /// from the item's group prices when group pricing is on, else the bill's price list.
        /// </summary>
        public static Task priceselectfun(InvoiceMainDatas _InvoiceDtx)
        {
            var line = _InvoiceDtx?._InvoiceData;
            if (line == null || string.IsNullOrEmpty(line.uid)) return Task.CompletedTask;
            string group = _InvoiceDtx.Customerx?.group ?? "";
            if (SettingsModel._PelbevanSet.GroupPrice && !string.IsNullOrEmpty(group))
            {
                var gp = line.item_More?.multiPrice?.FirstOrDefault(x => x.PriceGroup == group && x.GPrice > 0);
                if (gp != null)
                {
                    if (line.moreDetails.NormalPrice == 0)
                        line.moreDetails.NormalPrice = line.price;
                    line.moreDetails.CustGroup = gp.PriceGroup;
                    line.price = gp.GPrice;
                    line.OnPriceWithoutTaxChange();
                    return Task.CompletedTask;
                }
            }
            // No group price: the line goes back to the price of the bill's price list.
            if (line.moreDetails.NormalPrice != 0 && !string.IsNullOrEmpty(line.moreDetails.CustGroup))
            {
                line.price = line.moreDetails.NormalPrice;
                line.moreDetails.CustGroup = "";
                line.OnPriceWithoutTaxChange();
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The bill takes the tables ticked on the floor plan (reserved): their ids in
        /// Orderx.BookingTables and the floor they are on; the floor plan shows them again.
        /// </summary>
        public static void selectedSeats(InvoiceMainDatas _InvoiceDtx, FloorList floors)
        {
            if (_InvoiceDtx == null) return;
            var picked = new List<string>();
            string floorId = "";
            foreach (var floor in floors?.Data ?? new ObservableCollection<SingleFloor>())
            {
                var tables = floor._listTable.Concat((floor.rows ?? Enumerable.Empty<SeatRows>()).SelectMany(r => r._listTable))
                    .Where(t => t.isReserved).ToList();
                if (tables.Count == 0) continue;
                if (floorId.Length == 0) floorId = floor.Id.ToString();
                picked.AddRange(tables.Select(t => t.TableId).Where(id => !picked.Contains(id)));
            }
            _InvoiceDtx.Orderx.Flr = floorId;
            _InvoiceDtx.Orderx.BookingTables = picked;
            _InvoiceDtx.RefreshFloorList();
        }

        /// <summary>The pay-later bills still unpaid (the unclosed list), as LoadUnpaidBills last read them.</summary>
        public static ObservableCollection<UnpaidBills> UnpaidBillsList { get; } = new();

        /// <summary>
        /// Reads the unpaid pay-later bills into UnpaidBillsList; a search key narrows them by bill
        /// number, customer or table.
        /// </summary>
        public static async Task LoadUnpaidBills(string searchKey)
        {
            var prm = new Dictionary<string, object?>();
            string where = "";
            if (!string.IsNullOrWhiteSpace(searchKey))
            {
                prm["@k"] = "%" + searchKey.Trim() + "%";
                where = " AND (s.`InvoiceNo` LIKE @k OR s.`CosName` LIKE @k OR s.`invvid` LIKE @k OR COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.TableID' ELSE NULL END,'') LIKE @k) ";
            }
            string qry = "SELECT s.`InvoiceNo`, MAX(s.`invvid`) AS 'invvid', MAX(s.`CosName`) AS 'CosName', MAX(s.`Biller`) AS 'Biller', " +
                         "DATE_FORMAT(MAX(s.`Date`),'%d-%m-%Y') AS 'Date', MAX(s.`Time`) AS 'Time', SUM(s.`Qty`) AS 'Qty', COUNT(*) AS 'items', SUM(s.`GTotal`) AS 'Total', " +
                         "MAX(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.orderType' ELSE NULL END) AS 'orderType', " +
                         "MAX(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.TableID' ELSE NULL END) AS 'TableID', " +
                         "MAX(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Shipmentx.DeliveryBoy' ELSE NULL END) AS 'deliveryboy' " +
                         "FROM `sales_items` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`mode`=s.`invoicetype` AND m.`Table`='sales_items' " +
                         "WHERE s.`invoicetype`='PayLater' AND s.`BillStatus`='unpaid'" + where + PelbeVanBranchScope.And("s.`outlet_id`") +
                         " GROUP BY s.`InvoiceNo` ORDER BY MAX(s.`slno`) DESC;";
            try
            {
                var rows = await PelbeVanDb.MySQLSelectTAsync(qry, r => new UnpaidBills
                {
                    InvoiceNo = r["InvoiceNo"]?.ToString() ?? "",
                    invvvtxt = r["invvid"]?.ToString() ?? "",
                    CustomerName = r["CosName"]?.ToString() ?? "",
                    Biller = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == (r["Biller"]?.ToString() ?? ""))?.StaffName ?? (r["Biller"]?.ToString() ?? ""),
                    Date = r["Date"]?.ToString() ?? "",
                    Time = r["Time"]?.ToString() ?? "",
                    Qty = ZendeRixHelper.ToDouble(r["Qty"]?.ToString()),
                    items = ZendeRixHelper.ToDouble(r["items"]?.ToString()),
                    Total = ZendeRixHelper.ToDouble(r["Total"]?.ToString()),
                    OrderType = r["orderType"] is DBNull ? "" : r["orderType"].ToString(),
                    TableNo = r["TableID"] is DBNull ? "" : r["TableID"].ToString(),
                    deliveryboy = r["deliveryboy"] is DBNull ? "" : r["deliveryboy"].ToString(),
                }, "", prm);
                UnpaidBillsList.Clear();
                foreach (var b in rows) UnpaidBillsList.Add(b);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(LoadUnpaidBills));
            }
        }

        /// <summary>The unclosed list of a bill screen: the bill shows the list once it is read.</summary>
        public static async Task LoadUnpaidBills(InvoiceMainDatas _InvoiceDtx, string searchKey)
        {
            await LoadUnpaidBills(searchKey);
            if (_InvoiceDtx != null)
                _InvoiceDtx.UI.ShowUnclosed = true;
        }

        /// <summary>The stock locations are read once before a bill offers them.</summary>
        public static async Task EnsureBillingLocationCatalogLoadedAsync()
        {
            var list = ItemsModel._locationList;
            if (list == null) return;
            if (list.locations == null || list.locations.Count == 0)
                await list.LocationList();
        }

        /// <summary>
        /// The stock variant an ingredient is taken from: the variant written with it, else its
        /// VIdx ("" for the plain item), as the stock queries read it.
        /// </summary>
        public static string IngrStockVariantId(IngredientStock ingr)
        {
            if (ingr == null) return "";
            if (!string.IsNullOrEmpty(ingr.StockVariantId)) return ingr.StockVariantId;
            return ingr.VIdx != 0 ? ingr.VIdx.ToString() : "";
        }

        /// <summary>The location an ingredient of a sold line is taken from: its own, else the line's.</summary>
        public static string IngrStockLocIdForSale(IngredientStock ingr, string lineLocationId)
        {
            string loc = !string.IsNullOrEmpty(ingr?.LocationId) ? ingr.LocationId : lineLocationId ?? "";
            return PelbeVanItemHelper.NormalizeStockLocationId(loc);
        }

        /// <summary>
        /// Adds the stock a saved line moves, as the bill's load records it in
        /// PreviousStockAvailable: qty × Bundle out of stock for a sale (back in for a return); an
        /// order or a rental only holds it; an estimate moves none. A line made of ingredients
        /// moves its ingredients, and a multi-code line one Bundle per code.
        /// </summary>
        public static void AddSavedLineStock(List<StockAvailableModel> moves, InvoiceData line, string table, BillMode mode)
        {
            if (table != "sales_items" && table != "sales_items_temp" && table != "orders") return;
            bool back = line.isReturn || mode == BillMode.Return;
            bool hold = table == "orders" || line.Porc == ItemsType.Rental || line.moreDetails.porc == ItemsType.Rental;
            StockAvailableModel Move(string uid, string variant, string batch, string loc, double q) => new StockAvailableModel
            {
                UID = uid, Variant_id = variant, Batch_id = batch, Loc_id = loc,
                Stock_in = !hold && back ? q : 0, Stock_out = !hold && !back ? q : 0,
                Stock_in_hold = hold && back ? q : 0, Stock_out_hold = hold && !back ? q : 0
            };
            var md = line.moreDetails;
            string loc = string.IsNullOrEmpty(md.LocationId) ? "" : $"LC_{md.LocationId}";
            if (md.InStock.Any())
            {
                foreach (var ingr in md.InStock)
                    moves.Add(Move(ingr.ingredient_id, IngrStockVariantId(ingr), "", IngrStockLocIdForSale(ingr, md.LocationId), line.qty * line.Bundle * ingr.ingredient_qty));
            }
            else if (md.MultiCode && md.VCodeList?.Count > 0)
            {
                foreach (var vcode in md.VCodeList)
                    moves.Add(Move(line.uid, $"{md.VIdx}✰{vcode}", md.Batch.BatchNo, loc, line.Bundle));
            }
            else
            {
                string variant = md.VIdx == 0 ? "" : md.SingleCode ? $"{md.VIdx}" : md.MultiCode ? $"{md.VIdx}✰{md.VCode}" : "";
                moves.Add(Move(line.uid, variant, md.Batch.BatchNo, loc, line.qty * line.Bundle));
            }
        }

        /// <summary>
        /// The order type (dine-in, take-away, delivery ...) of a restaurant bill: kept on the bill
        /// and as the screen's current type; an order that leaves the premises sits at no table
        /// and carries the packing charge.
        /// </summary>
        public static void RestOrderType(InvoiceMainDatas _InvoiceDtx, string orderType)
        {
            if (_InvoiceDtx == null) return;
            orderType = orderType?.Trim() ?? "";
            _InvoiceDtx.Orderx.orderType = orderType;
            PelbevanPref._runtime.OrderType = orderType;
            if (orderType.Length > 0 && !_InvoiceDtx.UI.POSTypes.IsDineInOrderType(orderType) && _InvoiceDtx.Orderx.BookingTables.Count > 0)
                ClearRestTableSelection(_InvoiceDtx);
            _InvoiceDtx.AddPackingCharge();
        }

        /// <summary>
        /// The save buttons of the trading screen for the bill's mode: orders, estimates and job
        /// cards save as such, a sale saves as a sale (and may be left unpaid when it is new and
        /// the user may do so), a return only as a return.
        /// </summary>
        public static Task SetTradeWindowButtons(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null) return Task.CompletedTask;
            var ui = _InvoiceDtx.UI;
            var mode = _InvoiceDtx.BillMode;
            bool order = mode is BillMode.SalesOrder or BillMode.PosOrder or BillMode.TabOrder or BillMode.RunningOrder
                or BillMode.BookOrder or BillMode.ValteroOrder or BillMode.OrderList;
            bool noSale = mode is BillMode.Estimate or BillMode.BookEst or BillMode.JobCard;
            bool sale = !order && !noSale;
            ui.BtnShownSaveOrder = order;
            ui.BtnShownSaveOrderPrint = order;
            ui.BtnShownSaveSale = sale;
            ui.BtnShownSaveSalePrint = sale;
            ui.BtnShownPayLater = sale && mode != BillMode.Return && !_InvoiceDtx.editing && PelbevanPref._accessLimit.sales.payLater;
            ui.BtnSaveBill = !_InvoiceDtx.IsSaving;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A loaded bill paid by cheque shows the cheque as it stands in the ledger now: number,
        /// date, remark and status (a status changed in cheque management after the save).
        /// </summary>
        public static async Task SyncInvoiceChequeUiFromLedgerAsync(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null || string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo)) return;
            if (!string.Equals(_InvoiceDtx.invPay.PaymentMethod, "Cheque", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var md = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `moredetails` FROM `acctransaction` WHERE `Reference`=@inv AND JSON_VALID(`moredetails`) " +
                    "AND `moredetails`->>'$.Mode'='Cheque' ORDER BY `id` DESC LIMIT 1;",
                    new Dictionary<string, object?> { ["@inv"] = _InvoiceDtx.InvoiceNo });
                if (!ZendeRixHelper.IsValidJson(md)) return;
                var acc = JsonConvert.DeserializeObject<AccTransMoreDetails>(md);
                if (acc == null) return;
                if (!string.IsNullOrEmpty(acc.ChequeNumb)) _InvoiceDtx.invPay.ChequeNumber = acc.ChequeNumb;
                if (DateTime.TryParse(acc.ChequeDate, out var chqDate)) _InvoiceDtx.invPay.ChequeDate = chqDate;
                _InvoiceDtx.invPay.ChequeRemark = acc.chqremark ?? "";
                if (!string.IsNullOrEmpty(acc.CheqStatus)) _InvoiceDtx.invPay.SelectedChequeStatus = acc.CheqStatus;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(SyncInvoiceChequeUiFromLedgerAsync));
            }
        }

        /// <summary>
        /// Same-item-location billing: every line is sold from the one location the settings name
        /// (ItemLocationId), whatever the item's own location.
        /// </summary>
        public static async Task ApplyConfiguredBillingLocationAsync(InvoiceMainDatas _InvoiceDtx, ItemsMain item)
        {
            var md = _InvoiceDtx?._InvoiceData?.moreDetails;
            if (md == null) return;
            await EnsureBillingLocationCatalogLoadedAsync();
            string loc = SettingsModel._PelbevanSet.ItemLocationId ?? "";
            if (loc.Length == 0) return;
            md.LocationId = PelbeVanItemHelper.NormalizeStockLocationId(loc);
            md.Location = PelbeVanItemHelper.GetLocalLocationName(loc);
        }

        /// <summary>The billers (logins) a bill print names, read again.</summary>
        public static async Task LoadAllBiller()
        {
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();
        }

        /// <summary>
        /// Closes the unclosed sales: the bills kept in `sales_items_temp` move to `sales_items`
        /// (with their `moredetails` rows) in one transaction.
        /// </summary>
        public static async Task ClosingAutoMysql()
        {
            const string cols = "`ItemID`,`Item`,`Qty`,`Price`,`Disc`,`GTotal`,`Date`,`InvoiceNo`,`CosName`,`Cosid`,`Wholesale`,`Total`,`invoicetype`,`RetunAmt`,`Biller`,`BillStatus`,`Cashier`,`invvid`,`Time`,`Vat`,`Bundle`,`Qtyin`,`Tx`,`AgentId`,`InvoiceNo1`,`payment`,`TaxAmd`,`cashback`,`ccc`,`code`,`cusProfit`,`card`,`cardpayment`,`cusother`,`mrp`,`CGST`,`cusstate`,`IGST`,`SGST`,`cusgst`,`Alias`,`agent`,`refinvoice`,`advpayment`,`Oldcredit`,`cess`,`moredetails`,`Ref`";
            string sql = "START TRANSACTION; " +
                         "INSERT INTO `sales_items` (" + cols + ") SELECT " + cols + " FROM `sales_items_temp`; " +
                         "UPDATE `moredetails` SET `Table`='sales_items' WHERE `Table`='sales_items_temp'; " +
                         "DELETE FROM `sales_items_temp`; " +
                         "COMMIT;";
            await PelbeVanDb.MySQLWorkAsync(sql, "", "");
        }

        /// <summary>Shows the sales window with this bill (the front end opens or activates it).</summary>
        public static void ShowSalesWindow(InvoiceMainDatas _InvoiceDtx)
        {
            PelbeVanInvoiceHelper2.GetService().ShowSalesWindow(_InvoiceDtx);
        }

        /// <summary>
        /// A saved bill opened for editing in the sales window: read into a new bill of its mode,
        /// then shown. False when there is no bill or it could not be read.
        /// </summary>
        public static async Task<bool> OpenInvoiceToEdit(InvoiceMainDatas invoice)
        {
            if (invoice == null || string.IsNullOrEmpty(invoice.InvoiceNo)) return false;
            try
            {
                var bill = new InvoiceMainDatas(invoice.BillMode == BillMode.Return ? SalesWindowType.SalesReturn : SalesWindowType.Trading)
                {
                    InvoiceNo = invoice.InvoiceNo,
                    BillMode = invoice.BillMode,
                    Table = string.IsNullOrEmpty(invoice.Table) ? "sales_items" : invoice.Table,
                };
                await bill.LoadInvoiceData(invoice.InvoiceNo);
                if (!bill.Data.Any()) return false;
                ShowSalesWindow(bill);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(OpenInvoiceToEdit));
                return false;
            }
        }

        /// <summary>
        /// The KOT of an order saved from outside the bill screen (an accepted online order): printed
        /// to the order type's kitchen printer when desktop KOT printing is on.
        /// </summary>
        public static async Task printkot(InvoiceMainDatas _InvoiceDtx, string invoiceNo)
        {
            if (_InvoiceDtx == null || string.IsNullOrEmpty(invoiceNo)) return;
            if (!SettingsModel._PelbevanSet.KotPrintOnDesktop) return;
            string table = string.IsNullOrWhiteSpace(_InvoiceDtx.Table) ? "orders" : _InvoiceDtx.Table;
            await PrintBulid.PrintCoreKot("Order", getPosOrderTypePrinter(_InvoiceDtx), table: table, invoiceno: invoiceNo, false, _InvoiceDtx);
        }

        /// <summary>
        /// The KOT of lines appended to a running order (only the lines not printed yet are on it).
        /// </summary>
        public static async Task printRunningKot(string invoiceNo)
        {
            if (string.IsNullOrEmpty(invoiceNo) || !SettingsModel._PelbevanSet.KotPrintOnDesktop) return;
            var bill = new InvoiceMainDatas(SalesWindowType.RestaurantPOS) { InvoiceNo = invoiceNo, Table = "orders", BillMode = BillMode.RunningOrder };
            await LoadInvoiceSingle(bill, invoiceNo, "", "orders");
            await PrintBulid.PrintCoreKot("Order", getPosOrderTypePrinter(bill), table: "orders", invoiceno: invoiceNo, false, bill, runningOrderKot: true);
        }

        #endregion
        #region Search, add-ons, returns, technician report, RFID check-out

        /// <summary>
        /// Puts the item a scanned or typed code finds on the bill's entry line (a scale barcode
        /// gives its weight, or its price as the quantity worth); with addToInvoice the line then
        /// goes on the bill. False when nothing was found or the search was cancelled.
        /// </summary>
        public static async Task<bool> UIDSearch(InvoiceMainDatas _InvoiceDtx, string searchId, bool addToInvoice, System.Threading.CancellationToken cancellationToken)
        {
            if (_InvoiceDtx == null || string.IsNullOrWhiteSpace(searchId)) return false;
            var (items, qty, scale) = await PelbeVanItemHelper.UIDSearch(searchId.Trim(), false, cancellationToken);
            if (cancellationToken.IsCancellationRequested || items == null || items.Count == 0) return false;
            await ItemsMainToInvoiceData(_InvoiceDtx, true, items[0]);
            var line = _InvoiceDtx._InvoiceData;
            if (scale != null && scale.IsPriceMode)
            {
                // The scanned amount is the money worth of the item: quantity = amount / price.
                if (qty > 0 && line.price > 0)
                    line.qty = Math.Round(qty / line.price, 3);
            }
            else if (qty > 0 && qty != 1)
            {
                line.qty = qty;
            }
            line.inputchenge();
            if (addToInvoice)
                return await InvoiceDataToList(_InvoiceDtx);
            return true;
        }

        /// <summary>
        /// An add-on of a line was ticked or unticked: the line keeps the ticked add-ons and their
        /// total as its add-on amount, and the bill is worked out again.
        /// </summary>
        public static void ToggleAddon(InvoiceMainDatas _InvoiceDtx, InvoiceData line)
        {
            if (line == null) return;
            var active = line.item_More.SCat.Where(x => x.active).ToList();
            line.moreDetails.SCat = new ObservableCollection<ServiceCategory>(active.Select(x => x.ShallowCopy()));
            line.moreDetails.Addon = active.Sum(x => x.Price);
            line.inputchenge();
            _InvoiceDtx?.inputchenge();
        }

        /// <summary>
        /// The advance paid on an order counts as part of the bill's payment: the rest is put on
        /// the chosen method (never more than the bill is taken as advance).
        /// </summary>
        public static void ApplyOrderAdvanceAsPartPayment(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null) return;
            double advance = Math.Max(0, _InvoiceDtx.Orderx.AdvanceAmount);
            double total = _InvoiceDtx.invPay.invTotal;
            _InvoiceDtx.invPay.TAdv = total > 0 ? Math.Min(advance, total) : advance;
            _InvoiceDtx.invPay.CalcTotalBalance();
        }

        /// <summary>
        /// Loads a bill for a sales return. With loadSaved the bill is a saved return read as it
        /// stands (e.g. to report it again); otherwise it is the sold bill, and a new return against
        /// it is made from its lines: Return mode, a new number, the sold bill as its reference, and
        /// no line may be returned beyond what was sold.
        /// </summary>
        public static async Task LoadReturnInvoice(InvoiceMainDatas _InvoiceDtx, string invoiceNo, string table, BillMode billMode, bool loadSaved)
        {
            if (_InvoiceDtx == null || string.IsNullOrEmpty(invoiceNo)) return;
            _InvoiceDtx.InvoiceNo = invoiceNo;
            _InvoiceDtx.Table = string.IsNullOrEmpty(table) ? "sales_items" : table;
            _InvoiceDtx.BillMode = billMode;
            await _InvoiceDtx.LoadInvoiceData(invoiceNo);
            if (loadSaved) return;

            string soldDate = _InvoiceDtx.invDate.ToString("yyyy-MM-dd");
            _InvoiceDtx.Orderx.PrevInvno = invoiceNo;
            _InvoiceDtx.Orderx.PrevTable = _InvoiceDtx.Table;
            _InvoiceDtx.Orderx.PrevMode = billMode;
            _InvoiceDtx.returnInvNo = invoiceNo;
            _InvoiceDtx.returnInvDate = soldDate;
            _InvoiceDtx.BillMode = BillMode.Return;
            _InvoiceDtx.Table = "sales_items";
            _InvoiceDtx.editing = false;
            foreach (var line in _InvoiceDtx.Data.Where(x => !x.CancelOrder))
                line.maxSale = line.qty;
            _InvoiceDtx.invDate = DateTime.Today;
            await SetTempInvoiceNumber(_InvoiceDtx);
            _InvoiceDtx.inputchenge();
        }

        /// <summary>
        /// The RFID check-ins of bookings (sales_items and orders): per bill and card, the slot of
        /// the latest check-in. With openOnly only cards checked in and not checked out since.
        /// Columns: table, InvoiceNo, invoicetype, RFID, Slotid.
        /// </summary>
        public static string CheckRFIDQuery(bool openOnly)
        {
            const string chkCols = "'$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(45) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')";
            string part(string table, string alias) =>
                $"SELECT '{table}' AS `table`, {alias}.`InvoiceNo`, {alias}.`invoicetype`, c.`rfid`, c.`slotid`, COALESCE(c.`cin`,'') AS `cin`, COALESCE(c.`cout`,'') AS `cout` " +
                $"FROM `{table}` {alias}, JSON_TABLE(CASE WHEN JSON_VALID({alias}.`moredetails`) THEN {alias}.`moredetails`->>'$.bookingX.chk' ELSE NULL END, {chkCols}) c " +
                $"WHERE COALESCE(c.`rfid`,'') != ''";
            return "SELECT x.`table`, x.`InvoiceNo`, x.`invoicetype`, x.`rfid` AS 'RFID', " +
                   "SUBSTRING_INDEX(GROUP_CONCAT(x.`slotid` ORDER BY x.`cin` DESC SEPARATOR ','), ',', 1) AS 'Slotid' FROM (" +
                   part("sales_items", "s") + " UNION ALL " + part("orders", "o") +
                   ") x GROUP BY x.`table`, x.`InvoiceNo`, x.`invoicetype`, x.`rfid`" +
                   (openOnly ? " HAVING MAX(x.`cin`) > MAX(x.`cout`)" : "") + ";";
        }

        /// <summary>
        /// A guest scanned out after the slot's end plus the grace time: the stay ran over, so the
        /// check-out is not recorded here; the screen shows how long it ran over and what the extra
        /// time costs at the line's rate for the slot, to be paid at the counter.
        /// </summary>
        public static Task RfidWalletChecking(InvoiceDetailsSingle invoice, TimeSpan overTime)
        {
            var vm = PelbevanPref._runtime.bookingWelcomeVM;
            double charge = 0;
            var line = invoice?.Data.FirstOrDefault(x => x.moreDetails.bookingX.slot.Any(s => s.id == vm.SlotId));
            var slot = line?.moreDetails.bookingX.slot.FirstOrDefault(s => s.id == vm.SlotId);
            if (line != null && slot != null
                && DateTime.TryParse(slot.start, out var start) && DateTime.TryParse(slot.end, out var end) && end > start)
            {
                double perMinute = line.price / (end - start).TotalMinutes;
                charge = Math.Round(perMinute * Math.Max(0, overTime.TotalMinutes), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
            }
            vm.ischeckSlot(false);
            vm.StatusSlot = $"Time exceeded by {Math.Ceiling(overTime.TotalMinutes)} min" +
                            (charge > 0 ? $". Please pay {charge} at the counter." : ". Please see the counter.");
            return Task.CompletedTask;
        }

        #endregion
        /// <summary>
        /// The location a line is sold from is among the stock locations the line offers (its
        /// item's locations): a location the item list does not show yet is added from the
        /// location catalogue (or by its id and name).
        /// </summary>
        public static void EnsureSavedLocationInStockList(InvoiceData line)
        {
            string locId = line?.moreDetails?.LocationId ?? "";
            if (line == null || string.IsNullOrEmpty(locId)) return;
            string key = PelbeVanItemHelper.NormalizeStockLocationId(locId);
            var offered = line.item_More.ItemLocations;
            if (offered.Any(l => string.Equals(PelbeVanItemHelper.NormalizeStockLocationId(l.Id), key, StringComparison.OrdinalIgnoreCase)))
                return;
            var known = ItemsModel._locationList?.locations?.FirstOrDefault(l =>
                string.Equals(PelbeVanItemHelper.NormalizeStockLocationId(l.Id), key, StringComparison.OrdinalIgnoreCase));
            offered.Add(known ?? new ItemsModel.LocationModel { Id = locId, Location = line.moreDetails.Location ?? PelbeVanItemHelper.GetLocalLocationName(locId) });
        }

        #region E-invoice (GST IRN, ZATCA)

        /// <summary>
        /// Gets the GST e-invoice (IRN) of a saved B2B or export sale from the e-invoice service and
        /// keeps it with the bill (Shipmentx.Irn of its `moredetails`), so the print carries the
        /// IRN and its signed QR code. A refusal is shown by the service helper.
        /// </summary>
        public static async Task UpdateEInvoiceIRN(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null || string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo)) return;
            if (!string.IsNullOrEmpty(_InvoiceDtx.Shipmentx.Irn?.Irn)) return;
            try
            {
                var irn = await EinvoiceAuth.GSTINeInvoiceHelper.GenerateIrnAsync(_InvoiceDtx);
                if (irn == null || string.IsNullOrEmpty(irn.Irn)) return;
                _InvoiceDtx.Shipmentx.Irn = irn;
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `moredetails` SET `MoreDetails` = JSON_SET(CASE WHEN JSON_VALID(`MoreDetails`) THEN `MoreDetails` ELSE '{}' END, '$.Shipmentx.Irn', CAST(@irn AS JSON)) " +
                    "WHERE `Table`=@tb AND `RefNo`=@inv AND `mode`=@mode;",
                    new Dictionary<string, object?>
                    {
                        ["@irn"] = JsonConvert.SerializeObject(irn, ZendeRixHelper.JsonSettings),
                        ["@tb"] = _InvoiceDtx.Table,
                        ["@inv"] = _InvoiceDtx.InvoiceNo,
                        ["@mode"] = _InvoiceDtx.BillMode.ToString(),
                    });
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "E-Invoice");
            }
        }

        /// <summary>
        /// Reports (B2C) or clears (B2B) a saved sale or sales return with ZATCA: a new UUID, the
        /// signed invoice sent through the CSID of this PC; once the service accepted it, the
        /// invoice's hash and serial become the previous-invoice hash (pelbevan_pref ZatcaPIH) and
        /// the bill's Shipmentx.Zatca is stored with it.
        /// </summary>
        public static async Task UpdateZatcaInfo(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null || string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo)) return;
            if (!EInvoiceVMStatic._EInvoiceVM.IsKSA)
            {
                MessageBox2.GetService().Alert("Activate E-Invoice in settings to upload e-invoice to portal.", "E-Invoice is not activated.", MessageType.Notification);
                return;
            }
            if (ZatcaHelper._csidReponse == null)
                await ZatcaHelper.InitializeCSR();
            if (ZatcaHelper._csidReponse == null)
            {
                MessageBox2.GetService().Alert("E-Invoice not added to zatca portal", "E-Invoice not added", MessageType.Error);
                return;
            }
            _InvoiceDtx.Shipmentx.Zatca.UUID = Guid.NewGuid().ToString();
            bool sent = await ZatcaHelper.GenerateEinvoice(_InvoiceDtx, async () =>
            {
                var zatca = _InvoiceDtx.Shipmentx.Zatca;
                if (string.IsNullOrEmpty(zatca.InvoiceHash))
                {
                    MessageBox2.GetService().Debug("Unable to save PIH in pelbevan_pref", nameof(UpdateZatcaInfo));
                    return;
                }
                string pih = JsonConvert.SerializeObject(new { PrevInvHash = zatca.InvoiceHash, PrevSerialNo = zatca.SerialNumber }, ZendeRixHelper.JsonSettings);
                await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("ZatcaPIH", PelbeVanDb.MEs(pih)));
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `moredetails` SET `MoreDetails` = JSON_SET(CASE WHEN JSON_VALID(`MoreDetails`) THEN `MoreDetails` ELSE '{}' END, '$.Shipmentx.Zatca', CAST(@z AS JSON)) " +
                    "WHERE `Table`=@tb AND `RefNo`=@inv AND `mode`=@mode;",
                    new Dictionary<string, object?>
                    {
                        ["@z"] = JsonConvert.SerializeObject(zatca, ZendeRixHelper.JsonSettings),
                        ["@tb"] = string.IsNullOrEmpty(_InvoiceDtx.Table) ? "sales_items" : _InvoiceDtx.Table,
                        ["@inv"] = _InvoiceDtx.InvoiceNo,
                        ["@mode"] = _InvoiceDtx.BillMode.ToString(),
                    });
            });
            if (!sent)
                MessageBox2.GetService().Alert("Invoice not submitted to Zatca", "Something went wrong!", MessageType.Notification);
        }

        #endregion
        #region Sales window, customer prompt, tables, child items, WhatsApp

        /// <summary>The bill mode a sales window starts its bills in.</summary>
        public static BillMode FindBillModeFromWindowType(SalesWindowType windowType) => windowType switch
        {
            SalesWindowType.RestaurantPOS => BillMode.PosBill,
            SalesWindowType.SalesReturn or SalesWindowType.SalesReturnNoRef => BillMode.Return,
            SalesWindowType.JobCard => BillMode.JobCard,
            SalesWindowType.Booking or SalesWindowType.BookingPipeline or SalesWindowType.EasyBooking => BillMode.BookSale,
            SalesWindowType.InterBranch => BillMode.InterBranch,
            SalesWindowType.OrderList => BillMode.OrderList,
            SalesWindowType.SalesOrder => BillMode.SalesOrder,
            SalesWindowType.Estimate => BillMode.Estimate,
            _ => BillMode.Bill1,
        };

        /// <summary>The sales window a bill of this mode is opened in.</summary>
        public static SalesWindowType FindWindowTypeFromBillMode(BillMode billMode) => billMode switch
        {
            BillMode.PosBill or BillMode.PosOrder or BillMode.TabBill or BillMode.TabOrder or BillMode.RunningOrder => SalesWindowType.RestaurantPOS,
            BillMode.Return or BillMode.SalesReturnEdit => SalesWindowType.SalesReturn,
            BillMode.JobCard => SalesWindowType.JobCard,
            BillMode.BookSale or BillMode.BookOrder or BillMode.BookEst or BillMode.Booking => SalesWindowType.Booking,
            BillMode.InterBranch => SalesWindowType.InterBranch,
            BillMode.OrderList => SalesWindowType.OrderList,
            BillMode.SalesOrder => SalesWindowType.SalesOrder,
            BillMode.Estimate => SalesWindowType.Estimate,
            _ => SalesWindowType.Trading,
        };

        /// <summary>The window's mode on a new bill: its save buttons and KOT toggles.</summary>
        public static void Loadmod(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null) return;
            RefreshKotToggles(_InvoiceDtx);
            _ = SetTradeWindowButtons(_InvoiceDtx);
        }

        /// <summary>
        /// A new bill that must have a customer (sales settings: customer mandatory) and has none
        /// opens the customer add dialog by itself.
        /// </summary>
        public static bool IsAutoOpenCustomerAddEnabled(InvoiceMainDatas _InvoiceDtx)
        {
            if (_InvoiceDtx == null || _InvoiceDtx.editing) return false;
            if (_InvoiceDtx.UI?.salesSettings?.MandatoryCustomerSelect != true) return false;
            if (!_InvoiceDtx.AllowCustomerSearch) return false;
            return string.IsNullOrEmpty(_InvoiceDtx.Customerx?.cosid);
        }

        /// <summary>
        /// Opens the customer add dialog for such a bill, filled with what was typed in the customer
        /// search, and takes the customer added onto the bill.
        /// </summary>
        public static async Task TryAutoOpenCustomerAddDialogAsync(InvoiceMainDatas _InvoiceDtx, string search)
        {
            if (!IsAutoOpenCustomerAddEnabled(_InvoiceDtx)) return;
            PelbeVanHelper2.GetService().OpenCustomerAdd("", string.IsNullOrWhiteSpace(search) ? _InvoiceDtx.GetNewCustomerPrefill() : search.Trim(), true);
            await _InvoiceDtx.AfterNewCust();
        }

        /// <summary>The running orders on the floor plan read again; the tables picked for the bill stay picked.</summary>
        public static Task RefreshActiveTablesPreservingSelectionAsync() => RefreshReserveTableAsync();

        /// <summary>
        /// The minute tick of the floor plan: every seat shows its service state (occupied,
        /// cleaning ...) as it now stands, changes made on other devices included.
        /// </summary>
        public static async Task TickTableServiceElapsed()
        {
            if (PelbevanPref._FloorList?.Data == null || PelbevanPref._FloorList.Data.Count == 0) return;
            try
            {
                var states = await TableServiceHelper.LoadAllAsync();
                foreach (var t in AllFloorTables())
                {
                    states.TryGetValue(TableServiceHelper.TableKey(t.FloorId, t.TableId), out var ts);
                    t.ServiceStatus = ts?.Status ?? "";
                    t.ServiceSince = ts?.Since;
                    t.ServiceByName = ts?.ByName ?? "";
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(TickTableServiceElapsed));
            }
        }

        /// <summary>
        /// Puts a child code of an item (a size, pack or code of the item) on the bill's entry line:
        /// the search entry of that code when there is one, else the parent item with the child's
        /// code, name, unit, prices and pack size.
        /// </summary>
        public static async Task ToinvoiceDataChi(InvoiceMainDatas _InvoiceDtx, CodeAdv chi)
        {
            if (_InvoiceDtx == null || chi == null) return;
            string parentUid = !string.IsNullOrEmpty(chi.parentUID) ? chi.parentUID
                : !string.IsNullOrEmpty(chi.maincode) ? chi.maincode : _InvoiceDtx._InvoiceData.uid;
            var search = ItemsModel._itemList.ItemSearchList;
            var entry = search.FirstOrDefault(x => x.Child != null && !string.IsNullOrEmpty(chi.UniqueId) && x.Child.UniqueId == chi.UniqueId)
                     ?? search.FirstOrDefault(x => x.Child != null && !string.IsNullOrEmpty(chi.Code)
                                                && (string.IsNullOrEmpty(parentUid) || x.UID == parentUid)
                                                && (x.Barcode == chi.Code || x.Child.Code == chi.Code));
            ItemsMain item = entry != null ? PelbeVanItemHelper.BarcodeLibToItem(entry).Item1 : null;
            if (item == null)
            {
                var parent = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == parentUid)
                          ?? ItemsModel._itemList.ItemListActive.FirstOrDefault(x => x.uidx == parentUid);
                if (parent == null) return;
                item = parent.ShallowCopy();
                item.Name = string.IsNullOrEmpty(chi.Name) ? parent.Name : chi.Name;
                item.moredetails.StockDetails.nick = chi.Alias;
                item.code = !string.IsNullOrEmpty(chi.Code) ? chi.Code : parent.code;
                item.Quantityin = !string.IsNullOrEmpty(chi.qtyin) ? chi.qtyin : parent.Quantityin;
                item.size = chi.size;
                item.SellingPrice = chi.price;
                item.SellingPrice1 = chi.price1;
                item.SellingPrice2 = chi.price2;
                item.bundle = chi.qty != 0 ? chi.qty : 1;
                item.MRP = chi.mrp;
                item.VAT = chi.tax != 0 ? chi.tax : parent.VAT;
                item.moredetails.isChild = true;
                item.moredetails.isVariant = chi.isVariant;
            }
            await ItemsMainToInvoiceData(_InvoiceDtx, true, item);
        }

        /// <summary>
        /// Sends the saved bill to a WhatsApp number as its PDF (document print method) with the
        /// shop's greeting; the send shows in the send queue. False when it could not be sent.
        /// </summary>
        public static async Task<bool> WhatsappInvoice(InvoiceMainDatas _InvoiceDtx, string mobile)
        {
            if (_InvoiceDtx == null || string.IsNullOrWhiteSpace(mobile) || string.IsNullOrEmpty(_InvoiceDtx.InvoiceNo)) return false;
            var job = SendQueueService.Enqueue(SendJobChannel.WhatsApp, mobile.Trim(), "Invoice " + _InvoiceDtx.InvoiceNo + " → " + (_InvoiceDtx.Customerx?.cosname ?? "").Trim());
            if (!string.Equals(SettingsModel._PelbevanSet.PrintMethod, "document", StringComparison.OrdinalIgnoreCase))
            {
                SendQueueService.MarkFailed(job, "WhatsApp requires PrintMethod = 'document'.");
                return false;
            }
            string format = _InvoiceDtx.Table == "orders" && (_InvoiceDtx.BillMode is BillMode.BookOrder or BillMode.SalesOrder or BillMode.PosOrder)
                ? "Order" : _InvoiceDtx.BillFormat;
            string pdf = await PrintAndCapturePdfBase64Async(() => PrintBulid.PrintCoreBill(format, "", _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, true, false));
            if (string.IsNullOrEmpty(pdf))
            {
                SendQueueService.MarkFailed(job, "Failed to build invoice PDF.");
                return false;
            }
            SendQueueService.MarkSending(job);
            string msg = SettingsModel._PelbevanSet.ShopName + "\nRef# " + _InvoiceDtx.InvoiceNo;
            if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.WhatappGreetings))
                msg += "\n" + SettingsModel._PelbevanSet.WhatappGreetings;
            string place = string.Join(", ", new[] { _InvoiceDtx.Customerx.CusAddress, _InvoiceDtx.Customerx.CusCity }.Where(x => !string.IsNullOrWhiteSpace(x)));
            var result = await WhatsappHelper.SendPDFAsync(mobile.Trim(), msg, pdf, _InvoiceDtx.InvoiceNo, "INVOICE", _InvoiceDtx.Customerx.cosname, place);
            if (result?.IsSuccess == true)
            {
                SendQueueService.MarkSent(job);
                return true;
            }
            SendQueueService.MarkFailed(job, result?.Message ?? "WhatsApp send failed");
            return false;
        }

        #endregion

        /// <summary>
        /// Writes the edited order details of a saved document back to its `moredetails` row (the
        /// one whose `Table` and `RefNo` name the document): the order part (Orderx: staff, agent,
        /// delivery boy, status ...) and the shipment part (Shipmentx: ship to, contact, details,
        /// charges) are taken from <paramref name="invoiceDtx"/>; the payment part and anything else
        /// stored stays as it was. Returns false when the document has no such row.
        /// </summary>
        public static async Task<bool> SaveOrderDetails(InvoiceMainDatas invoiceDtx, string table, string invoiceNo)
        {
            if (invoiceDtx == null || string.IsNullOrEmpty(table) || string.IsNullOrEmpty(invoiceNo)) return false;
            var keys = new Dictionary<string, object?> { ["@refNo"] = invoiceNo, ["@table"] = table };
            string stored = await PelbeVanDb.MySQLStringAsync(
                "SELECT `MoreDetails` FROM `moredetails` WHERE `RefNo`=@refNo AND `Table`=@table LIMIT 1;", keys);
            if (string.IsNullOrEmpty(stored)) return false;

            var more = ZendeRixHelper.IsValidJson(stored)
                ? JsonConvert.DeserializeObject<InvMoreDetails>(stored) ?? new InvMoreDetails()
                : new InvMoreDetails();
            more.Orderx = invoiceDtx.Orderx;
            more.Shipmentx = invoiceDtx.Shipmentx;

            var values = new Dictionary<string, object?>(keys)
            {
                ["@more"] = JsonConvert.SerializeObject(more, ZendeRixHelper.JsonSettings)
            };
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `moredetails` SET `MoreDetails`=@more WHERE `RefNo`=@refNo AND `Table`=@table;", values);
        }

        /// <summary>
        /// The WHERE clause (with the word WHERE) of the invoice-line reports that read a sales
        /// table as <c>s</c>, joined to <c>moredetails m</c> and <c>items i</c> (the online invoice
        /// report and the referrer report wrap it in their own totals). Empty filters and "all"
        /// filter nothing.
        /// <para>
        /// dateto/datefrom: the bill date range (a range given backwards is turned round), with
        /// time_in/time_out the bill time within it; counterClose takes the counter-closing
        /// reference (<c>Ref</c>) range instead of the date. cats/supp: the item's category and
        /// supplier; cussearch: customer name or id; invoiceno: part of the bill number; taxx: the
        /// line tax rate; ccc: the payment method; bbs: the biller's id; invoiceType: the bill mode
        /// (<c>invoicetype</c>), or the returns only with salesreturn. Disabled bills are left out,
        /// unless withDisabled (both) or Rejected (the disabled ones only). FloorName: the
        /// restaurant floor; KOTstatus: the order status; store and _Direct: extra "AND ..."
        /// conditions the caller has built (a channel or referrer), taken only when they start
        /// with AND. _salestable: the table, when the caller names it so (else table). GroupByDate
        /// changes nothing here (the select groups).
        /// </para>
        /// </summary>
        public static string serchbydaSqlWhereBuild(DateTime dateto, DateTime datefrom, string cats = "", string supp = "", string table = "sales_items",
            string cussearch = "", string invoiceno = "", string taxx = "", string ccc = "all", string bbs = "", string invoiceType = "",
            bool salesreturn = false, bool counterClose = false, bool GroupByDate = false, bool withDisabled = false,
            DateTime? time_in = null, DateTime? time_out = null, string FloorName = "", bool Rejected = false, string KOTstatus = "",
            string store = "", string _Direct = "", string _salestable = "")
        {
            static bool Given(string? v) => !string.IsNullOrWhiteSpace(v) && !v.Trim().Equals("all", StringComparison.OrdinalIgnoreCase);
            static string Extra(string? v)
            {
                var t = (v ?? "").Trim();
                return t.StartsWith("and ", StringComparison.OrdinalIgnoreCase) ? " " + t + " " : "";
            }

            var w = new List<string>();
            if (counterClose)
            {
                var from = datefrom.Date <= dateto.Date ? datefrom : dateto;
                var to = datefrom.Date <= dateto.Date ? dateto : datefrom;
                w.Add("(s.`Ref` BETWEEN '" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "' AND '" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "')");
            }
            else
            {
                w.Add("(" + PelbeVanInvoiceReportHelper.GetReportDateTimePredicate(datefrom, dateto, time_in, time_out, "", "s").Trim() + ")");
            }

            if (Rejected) w.Add("s.`BillStatus` = 'Disable'");
            else if (!withDisabled) w.Add("s.`BillStatus` != 'Disable'");

            if (salesreturn) w.Add("s.`invoicetype` = 'Return'");
            else if (Given(invoiceType)) w.Add("s.`invoicetype` = '" + PelbeVanDb.MEs(invoiceType.Trim()) + "'");

            if (Given(cats)) w.Add("i.`Category` = '" + PelbeVanDb.MEs(cats.Trim()) + "'");
            if (Given(supp)) w.Add("i.`Supplier` = '" + PelbeVanDb.MEs(supp.Trim()) + "'");
            if (Given(cussearch))
            {
                string c = PelbeVanDb.MEs(cussearch.Trim());
                w.Add("(s.`Cosid` = '" + c + "' OR s.`CosName` LIKE '%" + c + "%')");
            }
            if (Given(invoiceno)) w.Add("s.`InvoiceNo` LIKE '%" + PelbeVanDb.MEs(invoiceno.Trim()) + "%'");
            if (Given(taxx) && double.TryParse(taxx, NumberStyles.Any, CultureInfo.InvariantCulture, out double tax))
                w.Add("s.`Vat` = " + tax.ToString(CultureInfo.InvariantCulture));
            if (Given(ccc)) w.Add("s.`ccc` = '" + PelbeVanDb.MEs(ccc.Trim()) + "'");
            if (Given(bbs)) w.Add("s.`Biller` = '" + PelbeVanDb.MEs(bbs.Trim()) + "'");
            if (Given(FloorName)) w.Add("COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') = '" + PelbeVanDb.MEs(FloorName.Trim()) + "'");
            if (Given(KOTstatus)) w.Add("COALESCE(m.`MoreDetails`->>'$.Orderx.status','') = '" + PelbeVanDb.MEs(KOTstatus.Trim()) + "'");

            return " WHERE " + string.Join(" AND ", w) + Extra(store) + Extra(_Direct) + " ";
        }

        /// <summary>
        /// The report query over <paramref name="wherex"/> (from serchbydaSqlWhereBuild): one row
        /// per bill (InvoiceNo, Mode, Date, Time, Customer, Biller, Payment, SubTotal, Discount,
        /// Taxamd, Total, AgentCommission), or one row per day with GroupByDate (Bills = the
        /// number of bills). _simpleSelect adds the bill's shipment columns (via, to, contact,
        /// charge, round-off); _select adds the caller's own columns (", expr AS 'Name'");
        /// Source keeps the bills whose order came through that channel (Orderx.Via). The
        /// per-day rows carry the sums only (no shipment or caller columns).
        /// showDisabled, Rejected and withReturns are taken by the WHERE clause; they change
        /// nothing here.
        /// </summary>
        public static string serchbydaSqlSelectBuild(string tableName, string wherex, bool _simpleSelect = false, bool counterClose = false,
            bool GroupByDate = false, string _select = "", bool showDisabled = false, bool Rejected = false, bool withReturns = false, string Source = "")
        {
            string table = string.IsNullOrWhiteSpace(tableName) ? "sales_items" : tableName.Replace("`", "").Trim();
            string from = " FROM `" + table + "` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='" + PelbeVanDb.MEs(table) + "' AND m.`mode` = s.`invoicetype` " +
                          "LEFT OUTER JOIN `items` i ON i.`UID`=s.`ItemID` " + (wherex ?? "");
            if (!string.IsNullOrWhiteSpace(Source) && !Source.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
                from += " AND COALESCE(m.`MoreDetails`->>'$.Orderx.Via','') = '" + PelbeVanDb.MEs(Source.Trim()) + "' ";

            string extra = string.IsNullOrWhiteSpace(_select) ? "" : (_select.TrimStart().StartsWith(",") ? " " + _select.Trim() : ", " + _select.Trim());
            const string sums =
                "ROUND(SUM(s.`Total`),2) AS 'SubTotal', ROUND(SUM(s.`Total` * s.`Disc` / 100),2) AS 'Discount', " +
                "ROUND(SUM(s.`TaxAmd`),2) AS 'Taxamd', ROUND(SUM(s.`GTotal`),2) AS 'Total'";

            if (GroupByDate)
            {
                string day = counterClose ? "MAX(s.`Ref`)" : "MIN(s.`Date`)";
                return "SELECT " + (counterClose ? "b.`Day`" : "DATE_FORMAT(b.`Day`,'%d/%m/%Y')") + " AS 'Date', '' AS 'InvoiceNo', '' AS 'Mode', COUNT(*) AS 'Bills', " +
                       "ROUND(SUM(b.`SubTotal`),2) AS 'SubTotal', ROUND(SUM(b.`Discount`),2) AS 'Discount', ROUND(SUM(b.`Taxamd`),2) AS 'Taxamd', " +
                       "ROUND(SUM(b.`Total`),2) AS 'Total', ROUND(SUM(b.`AgentCommission`),2) AS 'AgentCommission' FROM (" +
                       "SELECT " + day + " AS 'Day', " + sums + ", ROUND(MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0)),2) AS 'AgentCommission'" + from +
                       " GROUP BY s.`InvoiceNo`, s.`invoicetype`) b GROUP BY b.`Day` ORDER BY b.`Day`";
            }

            string shipment = _simpleSelect
                ? ", MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentVia','')) AS 'ShipmentVia', MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentTo','')) AS 'ShipmentTo', " +
                  "MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.ContactNo','')) AS 'ContactNo', ROUND(MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)),2) AS 'ShipmentCharge', " +
                  "ROUND(MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0)),2) AS 'RoundOff'"
                : "";

            return "SELECT s.`InvoiceNo`, s.`invoicetype` AS 'Mode', DATE_FORMAT(MIN(s.`Date`),'%d/%m/%Y') AS 'Date', MAX(s.`Time`) AS 'Time', " +
                   "MAX(s.`CosName`) AS 'Customer', MAX(s.`Biller`) AS 'Biller', MAX(s.`ccc`) AS 'Payment', " + sums + ", " +
                   "ROUND(MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0)),2) AS 'AgentCommission'" + shipment + extra + from +
                   " GROUP BY s.`InvoiceNo`, s.`invoicetype` ORDER BY MIN(s.`Date`), s.`InvoiceNo`";
        }

        /// <summary>
        /// Saves the bills a split made of <paramref name="_InvoiceDtx"/> (SplitBill: the work
        /// copy VM.tempMainData and its SplitOrders). Restaurant orders go through the order split
        /// (SaveSplitOrders). Any other bill keeps its own mode: each new bill is saved as a new
        /// bill of that mode (its own number, the customer's payment to be taken anew); what is
        /// left stays on the open bill when it is a new one, or is saved in place when a saved
        /// bill is being edited (then at least one line must stay). False when nothing was saved.
        /// </summary>
        public static async Task<bool> SaveSplitBills(InvoiceMainDatas _InvoiceDtx, bool print = true)
        {
            var work = _InvoiceDtx?.VM?.tempMainData;
            if (work == null || !work.SplitOrders.SelectMany(x => x.Data).Any()) return false;

            var mode = _InvoiceDtx.BillMode;
            if (mode == BillMode.PosBill || mode == BillMode.PosOrder || mode == BillMode.TabBill || mode == BillMode.TabOrder
                || mode == BillMode.RunningOrder || mode == BillMode.BookOrder)
            {
                await SaveSplitOrders(_InvoiceDtx);
                return true;
            }

            work.Data.Remove(x => x.qty == 0);
            if (_InvoiceDtx.editing && !work.Data.Any())
            {
                MessageBox2.GetService().ShowN("Leave at least one item on the bill.", "Split bill", 2);
                return false;
            }

            foreach (var split in work.SplitOrders.Where(x => x.Data.Any()).ToList())
            {
                split.invPay.Dispose();
                split.invPay.Payee = split.Customerx.cosid;
                split.convertedFromOrder = false;
                split.Orderx.History.Clear();
                split.editing = false;
                split.BillMode = mode;
                split.BillFormat = _InvoiceDtx.BillFormat;
                split.Table = _InvoiceDtx.Table;
                split.Date = DateTime.Today.ToString("yyyy-MM-dd");
                split.inputchenge();
                await SaveInvoice(split, print, false);
                if (split.InvoiceSaveFailed) return false;
                work.SplitOrders.Remove(split);
            }

            if (_InvoiceDtx.editing)
            {
                work.inputchenge();
                await SaveInvoice(work, print, false);
                if (work.InvoiceSaveFailed) return false;
                await newinvoice(_InvoiceDtx);
            }
            else
            {
                // A new bill: the lines left over stay on the screen to be billed as usual.
                _InvoiceDtx.ClearData(false);
                foreach (var line in work.Data.ToList())
                    _InvoiceDtx.AddData(line, false, false);
                _InvoiceDtx.inputchenge();
                if (_InvoiceDtx.AllowDrafting) _InvoiceDtx.SaveToDraft();
            }
            work.ClearSplitOrders();
            return true;
        }

        /// <summary>
        /// Sends a new 4-digit code to the customer's mobile over WhatsApp and returns it, so the
        /// payment panel can compare it with the code the customer reads out; empty when no
        /// number is given.
        /// </summary>
        public static async Task<string> BookingOtpsend(string mobile)
        {
            if (string.IsNullOrWhiteSpace(mobile)) return "";
            string otp = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
            await WhatsappHelper.SendmsgAsync(mobile, $"Your OTP is {otp}");
            return otp;
        }

        /// <summary>
        /// Tells the customer of a booking which of its dates were cancelled (a WhatsApp message
        /// to the bill's customer mobile); nothing is sent without a mobile or dates.
        /// </summary>
        public static async Task BookingCancellationSMS(InvoiceMainDatas invoice, List<string> cancelledDates)
        {
            string mobile = invoice?.Customerx?.CusMob ?? "";
            if (string.IsNullOrWhiteSpace(mobile) || cancelledDates == null || cancelledDates.Count == 0) return;
            string name = string.IsNullOrWhiteSpace(invoice.Customerx.cosname) ? "Customer" : invoice.Customerx.cosname;
            string msg = $"Dear {name}, your booking {invoice.InvoiceNo} is cancelled for: {string.Join(", ", cancelledDates)}.";
            await WhatsappHelper.SendmsgAsync(mobile, msg);
        }

        /// <summary>
        /// The technician report: empties the list, lists the job cards of the period for the
        /// technician picked in the search (Agent: a staff id or a part of a name; "All" or empty
        /// for everyone), then totals the agents' commission (`agentac`.`commi`) on the listed bills.
        /// </summary>
        public static async Task TechnisionReport(TechnisionReportVM reportModel)
        {
            var m = reportModel.SearchJobCard;
            try
            {
                m.ShowProgressBar = true;
                reportModel.ClearTechnisionList();

                DateTime from = m.DateFrom.Date, to = m.DateTo.Date;
                if (to < from) (from, to) = (to, from);

                var technician = TechnicianFilter.All;
                string agent = (m.Agent ?? "").Trim();
                if (agent != "" && !agent.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    var staff = m.AgentList?.FirstOrDefault(x => x.id_staff_reg == agent || x.id == agent);
                    technician = staff != null
                        ? new TechnicianFilter { Id = staff.id_staff_reg }
                        : new TechnicianFilter { Name = agent };
                }

                await new PelbeVanInvoiceHelper().SearchJobCardTechAsync(reportModel, from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"), technician);

                // Commission per bill and agent, over the period's agent entries.
                var commission = new Dictionary<(string, string), double>();
                await foreach (var (inv, ag, commi) in PelbeVanDb.MySQLStreamAsync(
                    "SELECT `InvoiceNo`, `Agent`, COALESCE(SUM(`commi`),0) AS 'commi' FROM `agentac` WHERE `Date` BETWEEN @from AND @to " +
                    "AND COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.BillStatus' ELSE NULL END, '') != 'Disabled' GROUP BY `InvoiceNo`, `Agent`;",
                    r => (r["InvoiceNo"]?.ToString() ?? "", r["Agent"]?.ToString() ?? "", ZendeRixHelper.ToDouble(r["commi"])),
                    parameters: new Dictionary<string, object?> { ["@from"] = from.ToString("yyyy-MM-dd"), ["@to"] = to.ToString("yyyy-MM-dd") }))
                {
                    commission[(inv, ag)] = commi;
                }
                reportModel.TotalCommission = reportModel.TechnisionList
                    .Where(x => !string.IsNullOrEmpty(x.invNo))
                    .Sum(x => commission.TryGetValue((x.invNo, x.TechnisionId), out var c) ? c : 0);

                if (reportModel.TechnisionList.Count == 0)
                    MessageBox2.GetService().ShowN("No results found!", "", 2);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "TechnisionReport");
            }
            finally
            {
                m.ShowProgressBar = false;
            }
        }
}
}
