/*
 * Loads and arranges restaurant point-of-sale state: it picks the selected option in a nested
 * option list, captures a PDF that a print routine leaves in a shared static slot, and resets,
 * restores or clears dining-table selection on the floor plan. It also rebuilds a saved invoice
 * from the database. The floor-plan methods share the static PelbevanPref._FloorList.
 * ClearRestFloorPlanVisuals always runs before SyncRestTableSelectionFromInvoice or
 * ClearRestTableSelection reapply a selection, and RefreshFloorList is called last.
 * loadinvoiceTomodel streams item rows, takes invoice-level fields from the first row only, and
 * builds one cart line per row before totalling the uncancelled lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SalesModel;


namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {

        /// <summary>
        /// Returns the deepest chosen option in a nested list, or null when the field, its list or
        /// its chosen options are missing.
        /// </summary>
        private static OptionsList GetSelectedNestedOption(JobCardField field)
        {
            // A null field and an empty list both end here, so callers only have to handle a null
            // result.
            if (field?.Listitems == null || field.Listitems.Count == 0)
            {
                return null;
            }

            // Only options whose val flag is set take part; if none is set, nothing counts as
            // selected.
            var selected = field.Listitems.Where(opt => opt.val).ToList();
            if (selected.Count == 0)
            {
                return null;
            }

            // Selected nested row: a chosen option that no other chosen option names as its parent.
            var op = selected.FirstOrDefault(opt =>
                !selected.Any(child =>
                    child.parent.Equals(opt.Name, StringComparison.OrdinalIgnoreCase)));

            // If every chosen option is named as a parent by another chosen one, none qualifies
            // above, so the one with the highest level is taken.
            op ??= selected.OrderByDescending(opt => opt.level).FirstOrDefault();
            return op;
        }

        /// <summary>
        /// Runs a print action and returns the base64 text it left in
        /// PrintDesignModel._PrintDataTablelList.SigBase64, or an empty string.
        /// </summary>
        public static async Task<string> PrintAndCapturePdfBase64Async(Func<Task> printAction)
        {
            // The shared _pdfPrintLock is held through the reset, the print and the read of the
            // static slot, and the finally block releases it on every path.
            await _pdfPrintLock.WaitAsync();
            try
            {
                // Clearing the slot first means an earlier capture is never returned as this
                // call's result.
                PrintDesignModel._PrintDataTablelList.SigBase64 = "";
                try
                {
                    // The action has to write its PDF into SigBase64 itself. This method only
                    // reads what is there afterwards.
                    await printAction();
                }
                catch (Exception ex)
                {
                    // A failing print is logged and not rethrown, so the caller gets whatever was
                    // written before the failure, which is usually the empty string.
                    MessageBox2.GetService().Debug(ex.Message, "PrintAndCapturePdfBase64Async");
                }

                var sig = PrintDesignModel._PrintDataTablelList.SigBase64 ?? "";
                // The slot is emptied again after reading, so the next reader starts from an empty
                // value.
                PrintDesignModel._PrintDataTablelList.SigBase64 = "";
                return sig;
            }
            finally
            {
                _pdfPrintLock.Release();
            }
        }


        /// <summary>
        /// Turns off isReserved on every table, majlis and hut of every floor, but only when PosM
        /// is enabled.
        /// </summary>
        public static void ResetReservedTable()
        {
            if (SettingsModel._PelbevanSet.PosM)
            {
                // The Any check skips the pass when nothing of this kind is reserved.
                if (PelbevanPref._FloorList.Data.Any(x => x.TableList.Any(a => a.isReserved)))
                {
                    // All is used only to visit items. Because the lambda always returns true, All
                    // never stops early and each item gets cleared.
                    PelbevanPref._FloorList.Data.SelectMany(x => x.TableList).All(x =>
                    {

                        x.isReserved = false;
                        return true;
                    });
                }
                // Majlis seats get the same check-then-clear pass as tables.
                if (PelbevanPref._FloorList.Data.Any(x => x.MajlisList.Any(a => a.isReserved)))
                {
                    PelbevanPref._FloorList.Data.SelectMany(x => x.MajlisList).All(x =>
                    {

                        x.isReserved = false;
                        return true;
                    });
                }
                // Huts are handled last in the same way.
                if (PelbevanPref._FloorList.Data.Any(x => x.HutList.Any(a => a.isReserved)))
                {
                    PelbevanPref._FloorList.Data.SelectMany(x => x.HutList).All(x =>
                    {

                        x.isReserved = false;
                        return true;
                    });
                }
            }
        }

        /// <summary>Reset one table tile's selection/order flags to their per-seat defaults.</summary>
        private static bool ClearRestFloorTableVisual(SingleTable t)
        {
            // Clears the reservation, selection, flyout, order message, order numbers and KOT
            // entries, so the tile looks unused.
            t.isReserved = false;
            t.isSelected = false;
            t.OpenFlyout = false;
            t.OrderMsg = "";
            t.OrderNo.Clear();
            t.KOT.Clear();
            return true;
        }

        /// <summary>Clear table-plan highlight on every floor (tables on floors and inside seat rows).</summary>
        private static void ClearRestFloorPlanVisuals()
        {
            // With no floors there is nothing to clear and no default floor to select.
            if (PelbevanPref._FloorList?.Data == null || PelbevanPref._FloorList.Data.Count == 0)
            {
                return;
            }

            // The floorSelectionChange flag is reset before the selection flags are changed below.
            PelbevanPref._FloorList.floorSelectionChange = false;

            PelbevanPref._FloorList.Data.All(f =>
            {
                f.isSelected = false;
                return true;
            });

            // Tables placed directly on a floor are cleared first.
            PelbevanPref._FloorList.Data.SelectMany(f => f._listTable).All(ClearRestFloorTableVisual);

            // Tables inside seat rows are held in a separate collection, so they need their own
            // pass.
            PelbevanPref._FloorList.Data.SelectMany(f => f.rows).SelectMany(r => r._listTable).All(ClearRestFloorTableVisual);

            // After clearing, the first floor becomes the selected floor. Callers that have a
            // saved floor override this choice afterwards.
            var defaultFloor = PelbevanPref._FloorList.Data.FirstOrDefault();
            if (defaultFloor != null)
            {
                defaultFloor.isSelected = true;
                PelbevanPref._FloorList.SelectedFloor = defaultFloor;
            }
        }

        /// <summary>Find a table tile on the floor plan by stored table id (optionally scoped to invoice floor).</summary>
        private static SingleTable FindRestFloorTable(string tableId, string floorId)
        {
            // A missing floor list or an empty table id gives null without searching.
            if (PelbevanPref._FloorList?.Data == null || string.IsNullOrEmpty(tableId))
            {
                return null;
            }

            IEnumerable<SingleFloor> floors = PelbevanPref._FloorList.Data;
            // When a floor id is given, only floors whose Id text equals it are searched. An id
            // that matches no floor gives null even if the table exists on another floor.
            if (!string.IsNullOrEmpty(floorId))
            {
                floors = floors.Where(f => f.Id.ToString() == floorId);
            }

            foreach (var floor in floors)
            {
                // On each floor, tables placed directly on it are checked before tables in its
                // rows. The first match wins.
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

        /// <summary>
        /// Dining tables saved on an invoice / dining-table sale (BookingTables).
        /// Apply when editing an invoice or booking that has tables selected.
        /// </summary>
        public static void SyncRestTableSelectionFromInvoice(InvoiceMainDatas invoiceDtx)
        {
            // Does nothing unless PosM is enabled and an invoice is given.
            if (!SettingsModel._PelbevanSet.PosM || invoiceDtx == null)
            {
                return;
            }

            // Clearing first removes highlights left by a previous sale before this invoice's
            // selection is applied.
            ClearRestFloorPlanVisuals();

            // An empty Flr keeps the default first floor chosen during the clear.
            if (!string.IsNullOrEmpty(invoiceDtx.Orderx.Flr))
            {
                var floor = PelbevanPref._FloorList?.Data?.FirstOrDefault(f => f.Id.ToString() == invoiceDtx.Orderx.Flr);
                if (floor != null)
                {
                    // Every floor is deselected so that only the invoice's floor stays marked.
                    PelbevanPref._FloorList?.Data.All(f =>
                    {
                        f.isSelected = false;
                        return true;
                    });
                    floor.isSelected = true;
                    if (PelbevanPref._FloorList != null)
                    {
                        PelbevanPref._FloorList.SelectedFloor = floor;
                    }
                }
            }

            // Each saved table id is looked up within the invoice's floor when one is set. Ids
            // with no matching tile are skipped.
            foreach (var tid in invoiceDtx.Orderx.BookingTables)
            {
                var tableItem = FindRestFloorTable(tid, invoiceDtx.Orderx.Flr);
                if (tableItem != null)
                {
                    tableItem.isReserved = true;
                }
            }

            // Runs after all flags are set, so the floor list is refreshed once with the final
            // state.
            invoiceDtx.RefreshFloorList();
        }

        /// <summary>Clear dining-table selection for a new empty sale (not Booking Order).</summary>
        public static void ClearRestTableSelection(InvoiceMainDatas invoiceDtx)
        {
            // The plan is cleared even when no invoice is passed. Only the invoice fields depend
            // on it being non-null.
            ClearRestFloorPlanVisuals();
            if (invoiceDtx != null)
            {
                // Emptying Flr and the booking tables keeps the invoice in line with the cleared
                // plan.
                invoiceDtx.Orderx.Flr = "";
                invoiceDtx.Orderx.ClearBookingTables();
                invoiceDtx.RefreshFloorList();
            }
        }

        /// <summary>
        /// True when any line has a positive quantity and is not cancelled. Zero-quantity and
        /// cancelled lines do not count.
        /// </summary>
        private static bool HasRestCartLines(InvoiceMainDatas invoiceDtx)
        {
            return invoiceDtx.Data.Any(x => x.qty > 0 && !x.CancelOrder);
        }

        /// <summary>
        /// Restaurant POS open: edit an existing sale — refresh table plan from the invoice.
        /// New empty sale — back to table plan / default table view.
        /// Booking Order (draft with items) — keep dining-table selection from <c>BookingTables</c>.
        /// </summary>
        public static void OnRestPosPageOpened(InvoiceMainDatas invoiceDtx, bool showDefaultDiningView = true)
        {
            // Returns without change for a null invoice or when PosM is off.
            if (invoiceDtx == null || !SettingsModel._PelbevanSet.PosM)
            {
                return;
            }

            // The order of the checks matters. An edited invoice with saved tables restores them,
            // and any other edit keeps the current state.
            if (invoiceDtx.editing && invoiceDtx.Orderx.BookingTables.Count > 0)
            {
                SyncRestTableSelectionFromInvoice(invoiceDtx);
                return;
            }

            if (invoiceDtx.editing)
            {
                return;
            }

            // A sale that is not being edited but already has live lines is a draft, so its table
            // selection is kept.
            if (HasRestCartLines(invoiceDtx))
            {
                return;
            }

            // Only a new, empty sale reaches this point. Its tables are cleared and the cart is
            // shown.
            ClearRestTableSelection(invoiceDtx);
            invoiceDtx.UI.showCart = true;
            // For table-order POS types, DefaultShowTable decides between the dining-table view
            // and the menu. Passing false for showDefaultDiningView skips both.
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

        /// <summary>
        /// When the line is tax-inclusive and carries a positive IncPrice, that price replaces
        /// PriceincTax. Example: IncTax true and IncPrice 105 set PriceincTax to 105, while
        /// IncPrice 0 leaves it unchanged.
        /// </summary>
        public static void ApplyIncTaxPrice(InvoiceData line)
        {
            if (line?.moreDetails == null) return;
            if (line.moreDetails.IncTax && line.moreDetails.IncPrice > 0)
            {
                line.PriceincTax = line.moreDetails.IncPrice;
            }
        }

        public static async Task<CurOrders> loadinvoiceTomodel(string invoiceno, string Table)
        {

            var mdata = new CurOrders();

            // The table name is placed inside backtick quoting, so each backtick in it is doubled.
            // Values compared as strings are escaped with MySqlHelper.EscapeString.
            var safeTable = (Table ?? "").Replace("`", "``");
            var safeTableValue = MySqlHelper.EscapeString(Table ?? "");
            var safeInvoiceNo = MySqlHelper.EscapeString(invoiceno ?? "");

            // The result starts with no lines, so it holds only the rows read below.
            mdata.Data.Clear();
            // Each row of the given table for this invoice becomes an InvoiceItemRow. Itemname
            // joins Item and the VName from the MoreDetails JSON with a space, and becomes an
            // empty suffix when VName is absent.
            var invoiceList = PelbeVanDb.MySQLStreamAsync(
                "SELECT *,CONCAT(`Item`, ' ', COALESCE(moredetails->>'$.VName', '')) AS 'Itemname' FROM `" + safeTable + "` WHERE `InvoiceNo`='" + safeInvoiceNo + "'  "
                , row => new InvoiceItemRow(
                                ref1: PelbeVanDb.ColString(row, "Ref1"),
                                Ref: PelbeVanDb.ColString(row, "Ref"),
                                ref2: PelbeVanDb.ColString(row, "Ref2"),
                                refinvoice: PelbeVanDb.ColString(row, "RefInvoice"),
                                ccc: PelbeVanDb.ColString(row, "CCC"),
                                date: PelbeVanDb.ColString(row, "Date"),
                                time: PelbeVanDb.ColString(row, "Time"),
                                invoicevat: PelbeVanDb.ColString(row, "InvoiceVAT"),
                                invoicetax: PelbeVanDb.ColString(row, "InvoiceTAX"),
                                invoicetax1: PelbeVanDb.ColString(row, "InvoiceTAX1"),
                                cardpayment: PelbeVanDb.ColString(row, "CardPayment"),
                                payment: PelbeVanDb.ColString(row, "Payment"),
                                globaldisc: PelbeVanDb.ColString(row, "GlobalDisc"),
                                tendered: PelbeVanDb.ColString(row, "Tendered"),
                                extracharge: PelbeVanDb.ColString(row, "ExtraCharge"),
                                totalitemdisc: PelbeVanDb.ColString(row, "Totalitemdisc"),
                                invoicepayment: PelbeVanDb.ColString(row, "InvoicePayment"),
                                invoicedue: PelbeVanDb.ColString(row, "InvoiceDue"),
                                invoicetotal: PelbeVanDb.ColString(row, "InvoiceTotal"),
                                totalcost: PelbeVanDb.ColString(row, "Totalcost"),
                                terminal: PelbeVanDb.ColString(row, "Terminal"),
                                staff: PelbeVanDb.ColString(row, "Staff"),
                                invoiceno: PelbeVanDb.ColString(row, "InvoiceNo"),
                                invoicetype: PelbeVanDb.ColString(row, "Invoicetype"),
                                batchno: PelbeVanDb.ColString(row, "BatchNo"),
                                payby: PelbeVanDb.ColString(row, "Payby"),
                                cosname: PelbeVanDb.ColString(row, "CosName"),
                                invvvid: PelbeVanDb.ColString(row, "Invvid"),
                                invprevious: PelbeVanDb.ColString(row, "Invprevious"),
                                cosid: PelbeVanDb.ColString(row, "Cosid"),
                                subStaff: PelbeVanDb.ColString(row, "SubStaff"),
                                direction: PelbeVanDb.ColString(row, "Direction"),
                                itemsr: PelbeVanDb.MEs(row, "Itemsr"),
                                itemid: PelbeVanDb.ColString(row, "ItemID"),
                                vat: PelbeVanDb.ColString(row, "VAT"),
                                vat1: PelbeVanDb.ColString(row,"VAT1"),
                                wholesale: PelbeVanDb.ColString(row, "Wholesale"),
                                mrp: PelbeVanDb.ColString(row, "MRP"),
                                price: PelbeVanDb.ColString(row, "Price"),
                                qty: PelbeVanDb.ColString(row, "Qty"),
                                qtyin: PelbeVanDb.ColString(row, "Qtyin"),
                                bundle: PelbeVanDb.ColString(row, "Bundle"),
                                discount: PelbeVanDb.ColString(row, "Discount"),
                                totalcostitem: PelbeVanDb.ColString(row, "Totalcostitem"),
                                gp: PelbeVanDb.ColString(row, "GP"),
                                freeqty: PelbeVanDb.ColString(row, "FreeQty"),
                                item: PelbeVanDb.ColString(row, "Item"),
                                comments: PelbeVanDb.ColString(row, "Comments"),
                                sales: PelbeVanDb.ColString(row, "Sales"),
                                stock: PelbeVanDb.ColString(row, "Stock"),
                                lockstock: PelbeVanDb.ColString(row, "Lockstock"),
                                barcode: PelbeVanDb.ColString(row, "Barcode"),
                                disc: PelbeVanDb.ColString(row, "Disc"),
                                code: PelbeVanDb.ColString(row, "Code"),
                                alias: PelbeVanDb.ColString(row, "Alias"),
                                sno: PelbeVanDb.MEs(row, "Sno"),
                                login: PelbeVanDb.ColString(row, "Login"),
                                logout: PelbeVanDb.ColString(row, "Logout"),
                                printstatus: PelbeVanDb.ColString(row, "Printstatus"),
                                tax: PelbeVanDb.ColString(row, "TAX"),
                                tax1: PelbeVanDb.ColString(row, "TAX1"),
                                cess: PelbeVanDb.ColString(row, "Cess"),
                                department: PelbeVanDb.ColString(row, "Department"),
                                category: PelbeVanDb.ColString(row, "Category"),
                                brand: PelbeVanDb.ColString(row, "Brand"),
                                groupname: PelbeVanDb.ColString(row, "GroupName"),
                                grouptax: PelbeVanDb.ColString(row, "GroupTax"),
                                locationcategory: PelbeVanDb.ColString(row, "LocationCategory"),
                                groupcategory: PelbeVanDb.ColString(row, "GroupCategory"),
                                departmentcategory: PelbeVanDb.ColString(row, "DepartmentCategory"),
                                machine: PelbeVanDb.ColString(row, "Machine"),
                                pricelevel: PelbeVanDb.ColString(row, "PriceLevel"),
                                status: PelbeVanDb.ColString(row, "Status"),
                                serialno: PelbeVanDb.ColString(row, "SerialNo"),
                                name2: PelbeVanDb.ColString(row, "Name2"),
                                tableno: PelbeVanDb.ColString(row, "TableNo"),
                                kot: PelbeVanDb.ColString(row, "KOT"),
                                refund: PelbeVanDb.ColString(row, "Refund"),
                                moredetails: PelbeVanDb.ColString(row, "MoreDetails"),
                                itemname: PelbeVanDb.ColString(row, "Itemname")
                            ),
                ""
            );
            // ssss marks whether the first row has been seen, because invoice-level fields are
            // read from that row only.
            var ssss = 0;
            string result = "";
            await foreach (var row in invoiceList)
            {

                if (ssss == 0)
                {
                    ssss = 1;

                    // The mode used to look up the invoice-level details comes from PelbeVanDb.MEs
                    // applied to the row's Invoicetype.
                    var invMode = PelbeVanDb.MEs(row.Invoicetype ?? "");


                    result = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + safeTableValue + "' AND `RefNo`='" + safeInvoiceNo + "' AND `mode`='" + invMode + "';");

                    // When no entry matches the mode, the entry with the highest id for this table
                    // and invoice number is used instead.
                    if (string.IsNullOrEmpty(result))
                    {
                        result = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + safeTableValue + "' AND `RefNo`='" + safeInvoiceNo + "' ORDER BY `id` DESC LIMIT 1;");
                    }

                    // Ref, CCC and the card and cash amounts are copied only when loading from
                    // sales_items.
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
                    // BillMode changes only when Invoicetype parses as a BillMode name or value.
                    // Otherwise it keeps the value CurOrders was built with.
                    if (Enum.TryParse(row.Invoicetype, out BillMode billMode))
                    {
                        mdata.BillMode = billMode;
                    }
                    mdata.InvoiceNo = row.InvoiceNo;
                    // Invoice-level details are replaced only by valid JSON. A null result from
                    // deserializing falls back to an empty InvMoreDetails.
                    if (result.IsValidJson())
                    {
                        mdata.moredetails = JsonConvert.DeserializeObject<InvMoreDetails>(result) ?? new InvMoreDetails();
                    }
                }

                var newitem = new InvoiceData();
                newitem.RefInvoice = row.Refinvoice;
                // This is overwritten for every row, so the invoice ends up holding the last row's
                // RefInvoice.
                mdata.RefInvoice = row.Refinvoice;

                // A line counts as cancelled when Ref is delete or delete1 in sales_items, or when
                // RefInvoice is delete or delete1 in orders, ignoring case. Other tables never
                // mark lines cancelled.
                if (Table == "sales_items")
                {
                    newitem.CancelOrder = string.Equals(row.Ref, "delete", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(row.Ref, "delete1", StringComparison.OrdinalIgnoreCase);
                }
                else if (Table == "orders")
                {
                    newitem.CancelOrder = string.Equals(row.Refinvoice, "delete", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(row.Refinvoice, "delete1", StringComparison.OrdinalIgnoreCase);
                }

                // Cancelled lines get NUE delete1, which the total at the end depends on.
                if (newitem.CancelOrder)
                    newitem.NUE = "delete1";

                newitem.uid = row.ItemID;
                newitem.qty = row.Qty.ToDouble();
                newitem.Bundle = row.Bundle.ToDouble();
                newitem.Name = row.Itemname;
                newitem.Code = row.Code;
                newitem.alias = row.Alias;
                newitem.Tx = row.Tx;
                newitem.Cess = row.Cess.ToDouble();
                newitem.Tax = row.Vat.ToDouble();
                newitem.MRP = row.Mrp.ToDouble();
                // A missing Qtyin defaults the unit to NOS. The conversion factor is the Bundle
                // value.
                newitem.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? "NOS", Conv = row.Bundle.ToDouble() };
                newitem.BuyingPrice = row.Wholesale.ToDouble();

                // Invalid or missing MoreDetails gives default line details, so the price
                // arithmetic below always has a details object.
                if (!row.Moredetails.IsValidJson())
                {
                    newitem.moreDetails = new SalesMoreDetails();
                }
                else
                {
                    newitem.moreDetails = JsonConvert.DeserializeObject<SalesMoreDetails>(row.Moredetails ?? "{}")
                                          ?? new SalesMoreDetails();
                }



                double unitPrice = row.Price.ToDouble();

                // The stored price includes add-ons, which are taken off to get the base price.
                // Example: stored 12.5 with AC 1, Addon 1.5 and surcharge 0 gives price 10.
                newitem.price = unitPrice - (newitem.moreDetails.AC + newitem.moreDetails.Addon + newitem.moreDetails.OrderTypeSurchargeAmt);


                // The steps run in a set order: the tax-inclusive price first, then LoadItemMore,
                // RestoreSavedLineChildAndPrice and PopulateQtyUnits, each working on the line the
                // step before left.
                ApplyIncTaxPrice(newitem);


                LoadItemMore(newitem);

                RestoreSavedLineChildAndPrice(newitem);

                PopulateQtyUnits(newitem);
                // The discount limit is turned off for loaded lines, and the saved Disc value
                // becomes DiscountPerOnTaxable.
                newitem.ApplyDiscountLimit = false;
                newitem.DiscountPerOnTaxable = row.Disc.ToDouble();
                // Each load gives the line a new unique id, so ids are not the same across loads
                // of the same invoice.
                newitem.uniqid = Guid.NewGuid().ToString("N");
                // A shallow copy is stored and the working line is then disposed.
                mdata.Data.Add(newitem.ShallowCopy());
                newitem.Dispose();
            }

            if (mdata.Data.Any())
            {
                // Cancelled lines always carry NUE delete1 here, so the filter leaves them out and
                // only live lines are totalled. The sum is rounded to the currency's decimal
                // places, away from zero: with 2 decimals, 10.125 becomes 10.13.
                mdata.moredetails.Orderx.Total = Math.Round(mdata.Data.Where(x=>!x.CancelOrder || x.NUE != "delete1").Sum(x => x.Totalx), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                // Balance is the rounded total minus any advance already recorded. Example: a
                // total of 50 with an advance of 20 gives a balance of 30.
                mdata.moredetails.Orderx.Balance = mdata.moredetails.Orderx.Total - mdata.moredetails.Orderx.AdvanceAmount;
            }

            return mdata;
        }

    }
}
