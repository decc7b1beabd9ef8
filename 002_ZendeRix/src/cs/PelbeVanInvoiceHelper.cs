using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Common;
using ZendeRix.Models.JobCard;
using ZendeRix.Models.Sealed;
using ClosedXML.Excel;
using MySqlConnector;
using Newtonsoft.Json;
using System;
using System.Runtime.Versioning;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Models.JobCard.XtraJobcardSettings;
using static ZendeRix.Models.SalesModel;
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
            int ssss = 0;

            var mdata = new CurOrders();
            mdata.Data.Clear();

            await foreach (var row in PelbeVanDb.MySQLStreamAsync<InvoiceItemRow>(query))
            {
                // Header fields are taken from the first row only.
                if (ssss == 0)
                {
                    ssss = 1;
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
                mdata.moredetails.Orderx.Total = Math.Round(mdata.Data.Where(x => !x.CancelOrder).Sum(x => x.TotalAFterDiscountInline), ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                // The balance is computed from the already rounded total.
                mdata.moredetails.Orderx.Balance = mdata.moredetails.Orderx.Total - mdata.moredetails.Orderx.AdvanceAmount;
            }
            return mdata;

        }


    }
}
