/*
 * Polls the database for orders flagged by a mobile client and finishes each one at this terminal.
 * TabOrderCheck reads the pelbevanMob marker stored in the moredetails JSON of the orders table.
 * Depending on whether it is delete, running, new, cancel, paylater or paid, it rewrites the
 * matching rows, prints kitchen, bill, floor or master copies as SettingsModel._PelbevanSet
 * allows, and shows a notice. It then checks sales_items for pending TabBill and paylater1
 * invoices, which it completes and prints in the same way. Every branch that handles something
 * sets the static neworder flag. SelectFloorPrinter hands floor printing to FloorPrintHelper, and
 * SqlEscape prepares each value that is spliced into a quoted SQL literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Stateless apart from neworder, and it reads the shared settings and item catalogue directly.
    /// All of its members are static, so it is used without an instance.
    /// </summary>
    public class PelbeVanMobHelper
    {
        private const bool V = false;
        /// <summary>
        /// Set to true by every branch of TabOrderCheck that completes an order or invoice. Nothing
        /// in this class sets it back to false.
        /// </summary>
        public static bool neworder;

        /// <summary>
        /// Runs one polling pass and returns true when the pass ends normally. It returns false
        /// when an exception is caught, or when the user declines to save an invoice whose items
        /// were all deleted. At most one orders branch runs per pass, because all of them compare
        /// the same single marker value; the two sales_items sections run on every pass.
        /// </summary>
        public static async Task<bool> TabOrderCheck()
        {
            try
            {
                // DELETE ORDER
                string _pelbevanMobCheck = await PelbeVanDb.MySQLStringAsync(@" SELECT COALESCE(moredetails->>'$.pelbevanMob', '') FROM orders WHERE COALESCE(moredetails->>'$.pelbevanMob', '') != '' AND `invoicetype` IN ('TabOrder', 'TabBill', 'PosOrder') AND `BillStatus` != 'Disable' ");
                // Lower-casing makes the marker match without regard to case. For example,
                // "Delete" and "DELETE" both take this branch.
                if (_pelbevanMobCheck.ToLower() == "delete")
                {
                    // DELETE ORDER
                    string invoiceNo = await PelbeVanDb.MySQLStringAsync(" SELECT InvoiceNo FROM orders WHERE COALESCE(moredetails->>'$.pelbevanMob', '') = 'delete'; ");

                    InvoiceMainDatas invoiceData = new();

                    // DeleteOrder on this otherwise empty invoice object is what the KOT and floor
                    // print calls below receive for this branch.
                    invoiceData.DeleteOrder = true;

                    string _printerName = "";
                    // With MasterKOT on, the KOT goes to MasterPrinter, or to BillPrinter1 when
                    // MasterPrinter is empty. For example, MasterPrinter "" with BillPrinter1 "P1"
                    // gives "P1". With MasterKOT off, an empty printer name is passed.
                    if (SettingsModel._PelbevanSet.MasterKOT)
                    {
                        _printerName = string.IsNullOrEmpty(SettingsModel._PelbevanSet.MasterPrinter) ? SettingsModel._PelbevanSet.BillPrinter1 : SettingsModel._PelbevanSet.MasterPrinter;
                    }
                    if (SettingsModel._PelbevanSet.printKOT == true)
                        await PrintBulid.PrintCoreKot("Order", _printerName, "orders", invoiceNo, false, invoiceData);

                    if (SettingsModel._PelbevanSet.MasterFloorPrinter==true && SettingsModel._PelbevanSet.RunningOrderFloorPrintPwa)
                    {
                        // COALESCE turns a missing $.Orderx.Flr value into an empty string, so an
                        // order with no floor recorded skips floor printing.
                        string _flrNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + SqlEscape(invoiceNo) + "' ");
                        if (!String.IsNullOrEmpty(_flrNo))
                        {
                            await SelectFloorPrinter(_flrNo, "Order", "orders", invoiceNo, "Delete order print at floor " + _flrNo, true, invoiceData);
                        }
                    }

                    // Only rows of this invoice whose refinvoice is 'delete1' are removed. The
                    // remaining rows are then reloaded and saved again, but only when the delete
                    // reports success.
                    if (await PelbeVanDb.MySQLWorkAsync("DELETE FROM `orders` WHERE `invoiceno` = '" + SqlEscape(invoiceNo) + "' AND `refinvoice`='delete1';"))
                    {
                        MessageBox2.GetService().ShowN("Item deleted from order #" + invoiceNo);
                        invoiceData.InvoiceNo = invoiceNo;
                        invoiceData.Table = "orders";
                        // LoadInvoice runs with BillMode Unknown, and the mode is switched to
                        // TabBill only afterwards, for SaveInvoice.
                        invoiceData.BillMode = BillMode.Unknown;

                        await invoiceData.LoadInvoice();
                        invoiceData.BillMode = BillMode.TabBill;

                        // The flagged rows are already deleted at this point. Answering No skips
                        // only the re-save of the now empty invoice.
                        if (!invoiceData.Data.Any())
                        {
                            if (await MessageBox2.GetService().ShowMD("Are you sure want continue?", "Items list is empty!", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                            {
                                invoiceData.IsSaving = false;
                                return false;
                            }
                        }
                        await PelbeVanInvoiceHelper.SaveInvoice(invoiceData);
                    }
                }

                // RUNNING EDIT ORDER
                if (_pelbevanMobCheck.ToLower() == "running")
                {
                    // Grouping by invoiceno returns a single invoice number even though several
                    // item rows share the marker.
                    string invoiceNo = await PelbeVanDb.MySQLStringAsync("select invoiceno from orders where COALESCE(moredetails->>'$.pelbevanMob', '') = 'running' AND `BillStatus` != 'Disable' and `BillStatus` != 'Disable' group by invoiceno");

                    if (!String.IsNullOrEmpty(invoiceNo))
                    {
                        InvoiceMainDatas invoiceData = new InvoiceMainDatas();
                        invoiceData.RunningOrder = true;
                        var _pelbevanMobRunning = new List<MobOrderRow>();
                        // Reads every row of the invoice that is still marked running, mapping
                        // NULL columns to empty strings. All rows are collected before any of them
                        // is updated.
                        await foreach (var row in PelbeVanDb.MySQLStreamAsync<MobOrderRow>(@" SELECT id, `ItemID`, InvoiceNo, moredetails FROM orders WHERE `InvoiceNo` = '" + SqlEscape(invoiceNo) + @"' AND  COALESCE(moredetails->>'$.pelbevanMob', '') = 'running' AND `BillStatus` != 'Disable' ",
                            r => new MobOrderRow
                            {
                                Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                                ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                                InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                                Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()
                            }, ""))
                        {

                            _pelbevanMobRunning.Add(row);
                        }

                        if (_pelbevanMobRunning.Count > 0)
                        {
                            var _runningIds = new List<string>();

                            foreach (var _row in _pelbevanMobRunning)
                            {
                                SalesMoreDetails _moredetails = new SalesMoreDetails();
                                // Empty or invalid JSON leaves a default SalesMoreDetails.
                                // Whatever is built here replaces the row's whole moredetails
                                // value.
                                if (cs.ZendeRixHelper.IsValidJson(_row.Moredetails))
                                {
                                    _moredetails = JsonConvert.DeserializeObject<SalesMoreDetails>(_row.Moredetails);
                                }
                                // An empty nick is filled from the catalogue item whose uidx
                                // equals the row's ItemID. If no item matches, the nick stays
                                // empty.
                                if (_moredetails.nick == "" && ItemsModel._itemList.ItemList.Any(x => x.uidx == _row.ItemID))
                                {
                                    _moredetails.nick = ItemsModel._itemList.ItemList.First(x => x.uidx == _row.ItemID).moredetails.StockDetails.nick;
                                }

                                // Clearing the marker keeps the next pass from handling this row
                                // again.
                                if (_moredetails.pelbevanMob == "running")
                                {
                                    _moredetails.pelbevanMob = "";
                                }
                                await PelbeVanDb.MySQLWorkAsync($@"UPDATE `orders` SET `moredetails` = '{SqlEscape(JsonConvert.SerializeObject(_moredetails, cs.ZendeRixHelper.JsonSettings))}' WHERE `id` = '{SqlEscape(_row.Id)}' ");

                                // Collects the ids of the rows that were marked running. The
                                // update below uses them to pick out every other row of the
                                // invoice.
                                _runningIds.Add(_row.Id);
                                _moredetails.Dispose();
                            }

                            if (_runningIds.Any())
                            {
                                // Rows of the invoice that were not marked running get refinvoice
                                // 'Edit'. For example, with rows 5, 6 and 7 where only 6 and 7
                                // were running, only row 5 is marked.
                                await PelbeVanDb.MySQLWorkAsync($@"UPDATE `orders` SET `refinvoice` = 'Edit' WHERE `id` NOT IN ({string.Join(", ", _runningIds)}) AND `InvoiceNo` = '{SqlEscape(invoiceNo)}' ");
                            }
                        }
                        string _printerName = "";
                        if (SettingsModel._PelbevanSet.MasterKOT)
                        {
                            _printerName = string.IsNullOrEmpty(SettingsModel._PelbevanSet.MasterPrinter) ? SettingsModel._PelbevanSet.BillPrinter1 : SettingsModel._PelbevanSet.MasterPrinter;
                        }
                        // The KOT and floor prints run while the 'Edit' marks from above are still
                        // in place.
                        if (SettingsModel._PelbevanSet.printKOT)
                            await PrintBulid.PrintCoreKot("Order", _printerName, "orders", invoiceNo, false, invoiceData);

                        if (SettingsModel._PelbevanSet.MasterFloorPrinter && SettingsModel._PelbevanSet.RunningOrderFloorPrintPwa)
                        {
                            // Unlike the other floor lookups, this one accepts any of four Mode
                            // values for the invoice.
                            string _flrNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='orders' AND `Mode` in ('Bill1','TabBill','PosOrder', 'TabOrder') AND `RefNo`='" + SqlEscape(invoiceNo) + "' ");
                            if (!String.IsNullOrEmpty(_flrNo))
                            {
                                await SelectFloorPrinter(_flrNo, "Order", "orders", invoiceNo, "Running order print at floor " + _flrNo, true, invoiceData);
                            }
                        }

                        // Returns every row of the invoice to an unpaid TabOrder, copies invoiceno
                        // into invoiceno1, and clears refinvoice. This also removes the 'Edit'
                        // marks set above.
                        await PelbeVanDb.MySQLWorkAsync("update orders set BillStatus = 'unpaid', `invoiceno1`=`invoiceno`, `refinvoice`='', `invoicetype`='TabOrder' where invoiceno='" + SqlEscape(invoiceNo) + "' ");

                        neworder = true;
                    }
                }

                // NEW ORDER
                if (_pelbevanMobCheck.ToLower() == "new")
                {
                    // This branch goes on without checking whether an invoice number was found.
                    string invoiceNo = await PelbeVanDb.MySQLStringAsync(" SELECT InvoiceNo FROM orders WHERE COALESCE(moredetails->>'$.pelbevanMob', '') = 'new'  AND `BillStatus` != 'Disable' ");
                    var _pelbevanMobRunning = new List<MobOrderRow>();
                    // Same row collection as the running branch, but without the Disable filter.
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync<MobOrderRow>(@" SELECT id, `ItemID`, InvoiceNo, moredetails FROM orders WHERE COALESCE(moredetails->>'$.pelbevanMob', '') = 'new'  AND  `InvoiceNo` = '" + SqlEscape(invoiceNo) + "' ",
                                r => new MobOrderRow
                                {
                                    Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                                    ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                                    InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                                    Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()
                                }, ""))
                    {

                        _pelbevanMobRunning.Add(row);
                    }

                    if (_pelbevanMobRunning.Count > 0)
                    {
                        foreach (var _row in _pelbevanMobRunning)
                        {
                            SalesMoreDetails _moredetails = new SalesMoreDetails();
                            if (cs.ZendeRixHelper.IsValidJson(_row.Moredetails))
                            {
                                _moredetails = JsonConvert.DeserializeObject<SalesMoreDetails>(_row.Moredetails);
                            }
                            if (_moredetails.nick == "" && ItemsModel._itemList.ItemList.Any(x => x.uidx == _row.ItemID))
                            {
                                _moredetails.nick = ItemsModel._itemList.ItemList.First(x => x.uidx == _row.ItemID).moredetails.StockDetails.nick;
                            }

                            // Only a 'new' marker is cleared; any other marker value is written
                            // back unchanged.
                            if (_moredetails.pelbevanMob == "new")
                            {
                                _moredetails.pelbevanMob = "";
                            }

                            await PelbeVanDb.MySQLWorkAsync($@"UPDATE `orders` SET `moredetails`='{SqlEscape(JsonConvert.SerializeObject(_moredetails, cs.ZendeRixHelper.JsonSettings))}' WHERE `id`='{SqlEscape(_row.Id)}' ");
                            _moredetails.Dispose();
                        }
                    }

                    // Every row of the invoice, flagged or not, is retyped as TabOrder before
                    // printing starts.
                    await PelbeVanDb.MySQLWorkAsync("update orders set invoicetype='TabOrder' where `InvoiceNo` = '" + SqlEscape(invoiceNo) + "' ");

                    InvoiceMainDatas invoiceData = new InvoiceMainDatas();

                    // With TwoWay on, an order copy goes to BillPrinter1 through the bill path,
                    // ahead of the KOT.
                    if (SettingsModel._PelbevanSet.TwoWay)
                        await PrintBulid.PrintCoreBill("Order", SettingsModel._PelbevanSet.BillPrinter1, "orders", invoiceNo, false, true);

                    if (SettingsModel._PelbevanSet.MasterFloorPrinter && SettingsModel._PelbevanSet.AllOrderPrintPwa)
                    {
                        string _flrNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + SqlEscape(invoiceNo) + "' ");
                        if (!String.IsNullOrEmpty(_flrNo))
                        {
                            // Floor printing here passes kot false, unlike the delete, running and
                            // cancel branches.
                            await SelectFloorPrinter(_flrNo, "Order", "orders", invoiceNo, "Order print at floor " + _flrNo, false, invoiceData);
                        }
                    }

                    // The KOT is printed with an empty printer name, whatever the MasterKOT
                    // setting.
                    if (SettingsModel._PelbevanSet.printKOT == true)
                        await PrintBulid.PrintCoreKot("Order", "", "orders", invoiceNo, false, invoiceData);
                    if (SettingsModel._PelbevanSet.MasterKOT)
                    {
                        // The master copy is printed and announced only when GetMasterKotTarget
                        // returns a target.
                        var _masterTarget = PelbeVanInvoiceHelper.GetMasterKotTarget();
                        if (_masterTarget is not null)
                        {
                            await PrintBulid.PrintCoreBill("Order", _masterTarget, "orders", invoiceNo, false, false);
                            MessageBox2.GetService().ShowS("Tab order master copy printing @ " + _masterTarget.PrinterName);
                        }
                    }

                    MessageBox2.GetService().ShowS("Order Placed @" + invoiceNo);

                    neworder = true;
                }

                // CANCELLED
                if (_pelbevanMobCheck.ToLower() == "cancel")
                {
                    string invoiceNo = await PelbeVanDb.MySQLStringAsync("select invoiceno from orders where COALESCE(moredetails->>'$.pelbevanMob', '') = 'cancel' and `BillStatus` != 'Disable'  group by invoiceno");

                    if (!String.IsNullOrEmpty(invoiceNo))
                    {
                        // One update disables the whole invoice and clears its marker before
                        // anything is printed. Because the first query ignores disabled rows, the
                        // invoice is not picked up again.
                        await PelbeVanDb.MySQLWorkAsync("update orders set BillStatus='Disable', moredetails = JSON_SET(moredetails, '$.pelbevanMob', '') where invoiceno='" + SqlEscape(invoiceNo) + "' ");
                        InvoiceMainDatas invoiceData = new InvoiceMainDatas();
                        // RunningOrder is false on this otherwise empty invoice object passed to
                        // the cancel prints.
                        invoiceData.RunningOrder = false;

                        if (SettingsModel._PelbevanSet.printKOT == true)
                            await PrintBulid.PrintCoreKot("OrderCancel", "", "orders", invoiceNo, false, invoiceData);

                        if (SettingsModel._PelbevanSet.TwoWay)
                            await PrintBulid.PrintCoreBill("OrderCancel", SettingsModel._PelbevanSet.BillPrinter1, "orders", invoiceNo, false, true);

                        if (SettingsModel._PelbevanSet.MasterFloorPrinter && SettingsModel._PelbevanSet.CancelOrderFloorPrintPwa)
                        {
                            string _flrNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + SqlEscape(invoiceNo) + "' ");
                            if (!String.IsNullOrEmpty(_flrNo))
                            {
                                await SelectFloorPrinter(_flrNo, "OrderCancel", "orders", invoiceNo, "Order cancelled at floor " + _flrNo, true, invoiceData);
                            }
                        }
                        if (SettingsModel._PelbevanSet.MasterKOT)
                        {
                            var _masterTarget = PelbeVanInvoiceHelper.GetMasterKotTarget();
                            if (_masterTarget is not null)
                            {
                                await PrintBulid.PrintCoreBill("OrderCancel", _masterTarget, "orders", invoiceNo, false, false);
                                MessageBox2.GetService().ShowN("Cancel order master copy printing @ " + _masterTarget.PrinterName);
                            }
                        }

                        MessageBox2.GetService().ShowN("Order Cancelled");
                        neworder = true;
                    }
                }

                // PAY LATER
                if (_pelbevanMobCheck.ToLower() == "paylater")
                {
                    string invoiceNo = await PelbeVanDb.MySQLStringAsync("select invoiceno from orders where COALESCE(moredetails->>'$.pelbevanMob', '') = 'paylater'  AND `BillStatus` != 'Disable' group by invoiceno");

                    if (!String.IsNullOrEmpty(invoiceNo))
                    {
                        InvoiceMainDatas invoiceData = new InvoiceMainDatas();
                        invoiceData.InvoiceNo = invoiceNo;
                        invoiceData.Table = "orders";
                        invoiceData.BillMode = BillMode.TabOrder;

                        // Loads the invoice as a tab order with deepClone set. InvoiceNoTemp is
                        // then set to the same invoice number.
                        await invoiceData.LoadInvoice(tabOrder:true, deepClone:true);
                        invoiceData.InvoiceNoTemp = invoiceNo;

                        string _printerName = "";
                        // With MasterFloorPrinter on and a floor recorded, the bill printer is the
                        // one getFloorPrinter gives for that floor. Otherwise it stays empty.
                        if (SettingsModel._PelbevanSet.MasterFloorPrinter)
                        {
                            var _flrNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` WHERE `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + SqlEscape(invoiceNo) + "' ");
                            if (!String.IsNullOrEmpty(_flrNo))
                            {
                                _printerName = cs.PrintBulid.getFloorPrinter(_flrNo);
                            }
                        }
                        // All with a lambda that always returns true visits every item. It is used
                        // here as a loop that clears each item's marker in memory.
                        invoiceData.Data.All(x => { x.moreDetails.pelbevanMob = ""; return true; });
                        invoiceData.PrinterName = _printerName;

                        // The invoice carries the chosen printer name both in PrinterName and as
                        // an argument.
                        PelbeVanInvoiceHelper.PayLaterInvoice(invoiceData, false, _printerName, true);


                        MessageBox2.GetService().ShowS("PayLater Bill Print");
                        neworder = true;
                    }
                }

                // PAID
                if (_pelbevanMobCheck.ToLower() == "paid")
                {
                    string invoiceNo = await PelbeVanDb.MySQLStringAsync("SELECT `invoiceno` FROM `orders` WHERE COALESCE(`moredetails`->>'$.pelbevanMob', '') = 'paid' AND `BillStatus` != 'Disable' group by invoiceno");

                    if (!String.IsNullOrEmpty(invoiceNo))
                    {
                        InvoiceMainDatas invoiceData = new InvoiceMainDatas();
                        invoiceData.InvoiceNo = invoiceNo;
                        invoiceData.Table = "orders";
                        invoiceData.BillMode = BillMode.TabOrder;

                        await invoiceData.LoadInvoice(tabOrder:true, deepClone:true);

                        invoiceData.InvoiceNoTemp = invoiceNo;

                        // The payment type comes from the ccc column of the invoice's rows and is
                        // lower-cased, so it matches without regard to case.
                        string payType = await PelbeVanDb.MySQLStringAsync("SELECT `ccc` FROM `orders` WHERE `invoiceno`='" + SqlEscape(invoiceNo) + "'; ");

                        payType = payType.ToLower();

                        string _printerName = "";
                        if (SettingsModel._PelbevanSet.MasterFloorPrinter)
                        {
                            var _flrNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` WHERE `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + SqlEscape(invoiceNo) + "' ");
                            if (!String.IsNullOrEmpty(_flrNo))
                            {
                                _printerName = cs.PrintBulid.getFloorPrinter(_flrNo);
                            }
                        }

                        // The payment state is disposed and inputchenge is called before the payee
                        // and payment flag are set on it.
                        invoiceData.invPay.Dispose();
                        invoiceData.inputchenge();

                        invoiceData.invPay.Payee = invoiceData.Customerx.cosid;
                        // cash, card, upi and bank each set their own flag. Any other value,
                        // including empty, falls back to cash; for example, "wallet" is paid as
                        // cash.
                        if (payType == "cash")
                            invoiceData.invPay.XCash = true;
                        else if (payType == "card")
                            invoiceData.invPay.XCard = true;
                        else if (payType == "upi")
                            invoiceData.invPay.XUPI = true;
                        else if (payType == "bank")
                            invoiceData.invPay.XBank = true;
                        else invoiceData.invPay.XCash = true;
                        // CCC is copied from invPay only after a payment flag has been set above.
                        invoiceData.CCC = invoiceData.invPay.ccc;
                        invoiceData.Data.All(x => { x.moreDetails.pelbevanMob = ""; return true; });
                        invoiceData.PrinterName = _printerName;
                        // The POS bill format is applied before savePosBill saves and prints the
                        // invoice.
                        invoiceData.SetBillFormatPosOrder();

                        {
                            await PelbeVanInvoiceHelper.savePosBill(invoiceData, true);
                            MessageBox2.GetService().ShowS("Sales Bill Printed");
                            neworder = true;
                        }
                    }
                }

                // TAB INVOICE U*ING tab2sale
                string tabBillInvoiceNo = await PelbeVanDb.MySQLStringAsync("select invoiceno from sales_items where invoicetype='TabBill' and `BillStatus` != 'Disable' group by invoiceno");

                if (!String.IsNullOrEmpty(tabBillInvoiceNo))
                {
                    // Unlike the orders branches, a row is written back only when its nick was
                    // empty and a catalogue item matched. All other rows stay untouched.
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync<MobSalesItemRow>("SELECT `id`,`ItemID`, `moredetails` FROM `sales_items` WHERE `InvoiceNo`='" + SqlEscape(tabBillInvoiceNo) + "' AND `invoicetype`='TabBill'   ",
                                r => new MobSalesItemRow
                                {
                                    Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                                    ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                                    Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()
                                }, ""))
                    {

                        SalesMoreDetails _moredetails = new SalesMoreDetails();
                        if (cs.ZendeRixHelper.IsValidJson(row.Moredetails))
                        {
                            _moredetails = JsonConvert.DeserializeObject<SalesMoreDetails>(row.Moredetails);
                        }
                        if (_moredetails.nick == "" && ItemsModel._itemList.ItemList.Any(x => x.uidx == row.ItemID))
                        {
                            _moredetails.nick = ItemsModel._itemList.ItemList.First(x => x.uidx == row.ItemID).moredetails.StockDetails.nick;
                            await PelbeVanDb.MySQLWorkAsync($@"UPDATE `sales_items` SET `moredetails`='{SqlEscape(JsonConvert.SerializeObject(_moredetails, cs.ZendeRixHelper.JsonSettings))}' WHERE `id`='{SqlEscape(row.Id)}'", "", "");
                        }
                    }

                    // Retyping the rows to Bill1 takes the invoice out of the TabBill lookup above
                    // on the next pass.
                    await PelbeVanDb.MySQLWorkAsync("update sales_items set invoicetype='Bill1' where invoiceno='" + SqlEscape(tabBillInvoiceNo) + "' ");

                    if (SettingsModel._PelbevanSet.MasterFloorPrinter)
                    {
                        // The floor is looked up under Mode 'Bill1', which matches the retyping
                        // just done.
                        string _flrNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='sales_items' AND `Mode`='Bill1' AND `RefNo`='" + SqlEscape(tabBillInvoiceNo) + "' ");
                        if (!String.IsNullOrEmpty(_flrNo))
                        {
                            // Uses the SelectFloorPrinter defaults: kot false, no invoice object,
                            // and fromPwa true.
                            await SelectFloorPrinter(_flrNo, SettingsModel._PelbevanSet.form, "sales_items", tabBillInvoiceNo, "Invoice print at floor " + _flrNo);
                        }

                        // With floor printing on, the counter copy on BillPrinter1 prints only
                        // when CounterBillPrintPwa is set. Without floor printing, the counter
                        // copy always prints.
                        if (SettingsModel._PelbevanSet.CounterBillPrintPwa)
                        {

                            await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", tabBillInvoiceNo, false);
                            MessageBox2.GetService().ShowS("Tab Invoice Print (Second Copy)");
                        }
                    }
                    else
                    {
                        await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", tabBillInvoiceNo, false);
                        MessageBox2.GetService().ShowS("Tab Invoice Print");
                    }
                    neworder = true;
                }
                // TAB INVOICE U*ING tab2sale

                // PAYLATER INVOICE U*ING tab2sale
                string payLaterInvoiceNo = await PelbeVanDb.MySQLStringAsync("select invoiceno from sales_items where invoicetype='paylater1' and `BillStatus` != 'Disable'  group by invoiceno");

                if (!String.IsNullOrEmpty(payLaterInvoiceNo))
                {
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync<MobSalesItemRow>("SELECT `id`,`ItemID`, `moredetails` FROM `sales_items` WHERE `InvoiceNo`='" + SqlEscape(payLaterInvoiceNo) + "' AND `invoicetype`='paylater1'   ",
                                r => new MobSalesItemRow
                                {
                                    Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                                    ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                                    Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()
                                }, ""))
                    {

                        SalesMoreDetails _moredetails = new SalesMoreDetails();
                        if (cs.ZendeRixHelper.IsValidJson(row.Moredetails))
                        {
                            _moredetails = JsonConvert.DeserializeObject<SalesMoreDetails>(row.Moredetails);
                        }
                        if (_moredetails.nick == "" && ItemsModel._itemList.ItemList.Any(x => x.uidx == row.ItemID))
                        {
                            _moredetails.nick = ItemsModel._itemList.ItemList.First(x => x.uidx == row.ItemID).moredetails.StockDetails.nick;
                            await PelbeVanDb.MySQLWorkAsync($@"UPDATE `sales_items` SET `moredetails`='{SqlEscape(JsonConvert.SerializeObject(_moredetails, cs.ZendeRixHelper.JsonSettings))}' WHERE `id`='{SqlEscape(row.Id)}'", "", "");
                        }
                    }

                    // Retyping the rows to PayLater takes the invoice out of the paylater1 lookup
                    // above.
                    await PelbeVanDb.MySQLWorkAsync("update sales_items set invoicetype='PayLater' where invoiceno='" + SqlEscape(payLaterInvoiceNo) + "' ");

                    if (SettingsModel._PelbevanSet.MasterFloorPrinter)
                    {
                        var _flrNo = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='sales_items' AND `Mode`='PayLater' AND `RefNo`='" + SqlEscape(payLaterInvoiceNo) + "' ");
                        // Floor printing here also needs PayLaterFloorPrintPwa, which the TabBill
                        // section does not check.
                        if (!String.IsNullOrEmpty(_flrNo) && SettingsModel._PelbevanSet.PayLaterFloorPrintPwa)
                        {
                            await SelectFloorPrinter(_flrNo, SettingsModel._PelbevanSet.form, "sales_items", payLaterInvoiceNo, "PayLater bill print at floor " + _flrNo);
                        }
                        if (SettingsModel._PelbevanSet.CounterBillPrintPwa)
                        {
                            await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", payLaterInvoiceNo, false);
                            MessageBox2.GetService().ShowS("Tab Paylater Invoice Print (Second Copy)");
                        }
                    }
                    else
                    {
                        await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", payLaterInvoiceNo, false);
                    }

                    // Shown whether or not floor printing is on.
                    MessageBox2.GetService().ShowI("PayLater Bill Print");
                    neworder = true;
                }
                // PAYLATER INVOICE U*ING tab2sale
                return true;
            }
            catch (Exception ex)
            {
                // An exception from any step ends the whole pass. Database updates made before it
                // stay in place.
                MessageBox2.GetService().ShowE(ex.Message, "Tab Order Error");
                // Holds the caller for ten seconds before reporting failure.
                await Task.Delay(10000);
                return false;
            }
        }

        /// <summary>
        /// Passes every argument unchanged to FloorPrintHelper.PrintAtFloorAsync and returns its
        /// task. Its defaults are kot false, invoiceData null and fromPwa true.
        /// </summary>
        public static Task<bool> SelectFloorPrinter(string _flrNo, string billFormat, string table, string id, string _message, bool kot = false, InvoiceMainDatas invoiceData = null, bool fromPwa = true)
        {
            return FloorPrintHelper.PrintAtFloorAsync(_flrNo, billFormat, table, id, _message, kot, invoiceData, fromPwa);
        }

        /// <summary>
        /// A null value becomes an empty string, so it produces an empty quoted literal.
        /// EscapeString from MySqlConnector backslash-escapes quotes and backslashes so the value
        /// can sit inside single-quoted SQL.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return MySqlConnector.MySqlHelper.EscapeString(value ?? "");
        }
    }
}
