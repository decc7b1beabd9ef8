/*
 * Polls the orders and sales_items tables for rows flagged by the pelbevanMob JSON field or by the
 * TabBill and paylater1 invoice types, and carries out the flagged step. TabOrderCheck handles six
 * pelbevanMob states: delete, running, new, cancel, paylater and paid. Each state rewrites the
 * matching rows through PelbeVanDb, sends KOT, bill or floor prints depending on
 * SettingsModel._PelbevanSet, shows a message and sets the shared static neworder flag.
 * SelectFloorPrinter hands every floor print to FloorPrintHelper. Any exception is shown as an
 * error, and the method then waits ten seconds before it returns false.
 */
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using System.Threading.Tasks;
namespace ZendeRix.Helper
{
    /// <summary>
    /// Holds only static members, so neworder and the polling logic are shared across the whole
    /// process.
    /// </summary>
    public class PelbeVanMobHelper
    {
        /// <summary>
        /// Set to true after any state or invoice block has been handled in TabOrderCheck. Nothing
        /// in this class sets it back to false, so clearing it is left to whoever reads it.
        /// </summary>
        public static bool neworder;
        /// <summary>
        /// Returns true when a full pass finishes, even if nothing was flagged. It returns false if
        /// an exception is thrown, or if the user answers No to the empty-items prompt in the
        /// delete block. That early return also skips the TabBill and paylater1 blocks for this
        /// call.
        /// </summary>
        public static async Task<bool> TabOrderCheck()
        {
            try
            {
                // One pelbevanMob value is read across open TabOrder, TabBill and PosOrder rows in
                // this branch. It is lowercased and matched against each state, so 'Running' and
                // 'running' are treated the same. Only one of the six state blocks can match per
                // call. The TabBill and paylater1 blocks at the end run on every call.
                string _pelbevanMobCheck = await cs.PelbeVanDb.MySQLStringAsync(" SELECT COALESCE(moredetails->>'$.pelbevanMob', '') FROM orders WHERE COALESCE(moredetails->>'$.pelbevanMob', '') != '' AND `invoicetype` IN ('TabOrder', 'TabBill', 'PosOrder') AND `BillStatus` != 'Disable' " + cs.PelbeVanBranchScope.And("`outlet_id`") + " ");
                // The KOT and floor prints below run before the DELETE, while this invoice's rows
                // are still present in orders.
                if (_pelbevanMobCheck.ToLower() == "delete")
                {
                    // Picks the invoice whose rows carry the 'delete' marker in this branch's
                    // outlet scope.
                    string invoiceNo = await cs.PelbeVanDb.MySQLStringAsync(" SELECT InvoiceNo FROM orders WHERE COALESCE(moredetails->>'$.pelbevanMob', '') = 'delete'" + cs.PelbeVanBranchScope.And("`outlet_id`") + "; ");
                    // DeleteOrder = true is passed to the KOT and floor printers so they can print
                    // this job as a deletion.
                    Models.SalesModel.InvoiceMainDatas invoiceData = new() { DeleteOrder = true };
                    string printerName = "";
                    // With MasterKOT on, KOT goes to MasterPrinter, or to BillPrinter1 when
                    // MasterPrinter is empty. For example, MasterPrinter "" and BillPrinter1 "P1"
                    // give "P1". With MasterKOT off, printerName stays "".
                    if (Models.SettingsModel._PelbevanSet.MasterKOT)
                    {
                        printerName = string.IsNullOrEmpty(Models.SettingsModel._PelbevanSet.MasterPrinter) ? Models.SettingsModel._PelbevanSet.BillPrinter1 : Models.SettingsModel._PelbevanSet.MasterPrinter;
                    }
                    if (Models.SettingsModel._PelbevanSet.printKOT)
                    {
                        await cs.PrintBulid.PrintCoreKot("Order", printerName, "orders", invoiceNo, false, invoiceData);
                    }
                    // Floor printer
                    if (Models.SettingsModel._PelbevanSet.MasterFloorPrinter)
                    {
                        // The floor number is read from the moredetails table's JSON path
                        // $.Orderx.Flr for this TabOrder invoice. COALESCE turns a missing path
                        // into "", and "" skips floor printing.
                        string _flrNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                        if (!string.IsNullOrEmpty(_flrNo))
                        {
                            // The floor print is sent only when that floor has the RunningOrder
                            // event switched on.
                            if (FloorPrintHelper.EventOn(FloorPrintEvent.RunningOrder, _flrNo))
                            {
                                await SelectFloorPrinter(_flrNo, "Order", "orders", invoiceNo, "Delete order print at floor " + _flrNo, true, invoiceData);
                            }
                        }
                    }
                    // Only rows of this invoice whose refinvoice is 'delete1' are removed. The
                    // reload and save that follow run only when the DELETE call reports success.
                    if (await cs.PelbeVanDb.MySQLWorkAsync("DELETE FROM `orders` WHERE `invoiceno` = '" + cs.PelbeVanDb.MEs(invoiceNo) + "' AND `refinvoice`='delete1';"))
                    {
                        cs.MessageBox2.GetService()!.ShowN("Item deleted from order #" + invoiceNo);
                        invoiceData.InvoiceNo = invoiceNo;
                        invoiceData.Table = "orders";
                        // The invoice is loaded with BillMode Unknown and switched to TabBill only
                        // after loading. SaveInvoice therefore sees TabBill, while LoadInvoice ran
                        // under Unknown.
                        invoiceData.BillMode = Constants.BillMode.Unknown;
                        await invoiceData.LoadInvoice();
                        invoiceData.BillMode = Constants.BillMode.TabBill;
                        // If the delete leaves the invoice with no items, the user must confirm
                        // before the empty invoice is saved.
                        if (!invoiceData.Data.Any())
                        {
                            if (await cs.MessageBox2.GetService()!.ShowMD("Are you sure want continue?", "Items list is empty!", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question) == Constants.MessageBoxResult.No)
                            {
                                // Answering No clears IsSaving and returns false right away, so
                                // SaveInvoice and every later block in this call are skipped.
                                invoiceData.IsSaving = false;
                                return false;
                            }
                        }
                        // Saves the reloaded remaining items back through the shared invoice
                        // helper.
                        await cs.PelbeVanInvoiceHelper.SaveInvoice(invoiceData);
                    }
                }
                // Running order edit
                if (_pelbevanMobCheck.ToLower() == "running")
                {
                    // GROUP BY collapses the many item rows of one invoice into invoice numbers.
                    // If nothing carries 'running', the empty result skips the whole block.
                    string invoiceNo = await cs.PelbeVanDb.MySQLStringAsync("select invoiceno from orders where COALESCE(moredetails->>'$.pelbevanMob', '') = 'running' AND `BillStatus` != 'Disable' and `BillStatus` != 'Disable'" + cs.PelbeVanBranchScope.And("`outlet_id`") + " group by invoiceno");
                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        // RunningOrder = true is handed to the KOT and floor printers for this
                        // edit.
                        Models.SalesModel.InvoiceMainDatas invoiceData = new() { RunningOrder = true };
                        List<Models.Sealed.MobOrderRow> _pelbevanMobRunning = [];
                        // Streams only this invoice's rows that are still marked 'running' and not
                        // disabled. A DBNull column becomes "" so the JSON check below gets a
                        // string.
                        await foreach (Models.Sealed.MobOrderRow _row in cs.PelbeVanDb.MySQLStreamAsync<Models.Sealed.MobOrderRow>(" SELECT id, `ItemID`, InvoiceNo, moredetails FROM orders WHERE `InvoiceNo` = '" + cs.PelbeVanDb.MEs(invoiceNo) + "' AND  COALESCE(moredetails->>'$.pelbevanMob', '') = 'running' AND `BillStatus` != 'Disable' ", r => new Models.Sealed.MobOrderRow
                        {
                            Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                            ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                            InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                            Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString(),
                        }))
                        {
                            _pelbevanMobRunning.Add(_row);
                        }
                        // Each running row gets its marker cleared and its id collected for the
                        // refinvoice update below.
                        if (_pelbevanMobRunning.Count > 0)
                        {
                            List<string> _runningIds = [];
                            foreach (Models.Sealed.MobOrderRow _row in _pelbevanMobRunning)
                            {
                                // A row whose moredetails is not valid JSON keeps a default
                                // SalesMoreDetails. Writing it back replaces that column with
                                // defaults plus any nick found below.
                                Models.SalesModel.SalesMoreDetails salesMoredetails = new();
                                if (cs.ZendeRixHelper.IsValidJson(_row.Moredetails))
                                {
                                    salesMoredetails = JsonConvert.DeserializeObject<Models.SalesModel.SalesMoreDetails>(_row.Moredetails)!;
                                }
                                // An empty nick is filled from the cached item list by matching
                                // uidx to ItemID. The Any check makes sure First finds a match. An
                                // item missing from the cache keeps its empty nick.
                                if (salesMoredetails.nick == "" && Models.ItemsModel._itemList.ItemList.Any(x => x.uidx == _row.ItemID))
                                {
                                    salesMoredetails.nick = Models.ItemsModel._itemList.ItemList.First(x => x.uidx == _row.ItemID).moredetails!.StockDetails.nick;

                                }
                                // Clearing the marker stops the next poll from treating this row
                                // as running again.
                                if (salesMoredetails.pelbevanMob == "running")
                                {
                                    salesMoredetails.pelbevanMob = "";
                                }
                                // The whole JSON object is written back, so every field of
                                // moredetails is replaced by the serialized copy.
                                await cs.PelbeVanDb.MySQLWorkAsync($"UPDATE `orders` SET `moredetails` = '{cs.PelbeVanDb.MEs(JsonConvert.SerializeObject(salesMoredetails, cs.ZendeRixHelper.JsonSettings))}' WHERE `id` = '{cs.PelbeVanDb.MEs(_row.Id)}' ");
                                // Each updated id is collected. After the loop, every other row of
                                // the same invoice is tagged.
                                _runningIds.Add(_row.Id);
                                salesMoredetails.Dispose();
                            }
                            if (_runningIds.Any())
                            {
                                // Tags every row of the invoice that was not marked running with
                                // refinvoice 'Edit'. For ids 5, 6 and 7 with only 6 running, rows
                                // 5 and 7 get 'Edit'. The ids are joined into the IN list without
                                // quotes.
                                await cs.PelbeVanDb.MySQLWorkAsync($"UPDATE `orders` SET `refinvoice` = 'Edit' WHERE `id` NOT IN ({string.Join(", ", _runningIds)}) AND `InvoiceNo` = '{cs.PelbeVanDb.MEs(invoiceNo)}' ");
                            }
                        }
                        // Printer choice follows the same MasterKOT rule as the delete block.
                        string printerName = "";
                        if (Models.SettingsModel._PelbevanSet.MasterKOT)
                        {
                            printerName = string.IsNullOrEmpty(Models.SettingsModel._PelbevanSet.MasterPrinter) ? Models.SettingsModel._PelbevanSet.BillPrinter1 : Models.SettingsModel._PelbevanSet.MasterPrinter;
                        }
                        if (Models.SettingsModel._PelbevanSet.printKOT)
                        {
                            await cs.PrintBulid.PrintCoreKot("Order", printerName, "orders", invoiceNo, false, invoiceData);

                        }
                        // Floor printer
                        if (Models.SettingsModel._PelbevanSet.MasterFloorPrinter)
                        {
                            // This lookup accepts the Bill1, TabBill, PosOrder and TabOrder modes,
                            // while the other state blocks look only at TabOrder.
                            string _flrNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='orders' AND `Mode` in ('Bill1','TabBill','PosOrder', 'TabOrder') AND `RefNo`='" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                            if (!string.IsNullOrEmpty(_flrNo))
                            {
                                if (FloorPrintHelper.EventOn(FloorPrintEvent.RunningOrder, _flrNo))
                                {
                                    await SelectFloorPrinter(_flrNo, "Order", "orders", invoiceNo, "Running order print at floor " + _flrNo, true, invoiceData);
                                }
                            }
                        }
                        // Runs after the prints. It marks every row of the invoice unpaid, copies
                        // invoiceno into invoiceno1, sets invoicetype to TabOrder and clears
                        // refinvoice. This clears the 'Edit' tags that existed while the KOT was
                        // printed.
                        await cs.PelbeVanDb.MySQLWorkAsync("update orders set BillStatus = 'unpaid', `invoiceno1`=`invoiceno`, `refinvoice`='', `invoicetype`='TabOrder' where invoiceno='" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                        neworder = true;
                    }
                }
                // new order
                if (_pelbevanMobCheck.ToLower() == "new")
                {
                    // Unlike the running and cancel queries, this lookup has no GROUP BY and no
                    // empty-result guard. An empty invoice number is passed straight into the
                    // queries below.
                    string invoiceNo = await cs.PelbeVanDb.MySQLStringAsync(" SELECT InvoiceNo FROM orders WHERE COALESCE(moredetails->>'$.pelbevanMob', '') = 'new'  AND `BillStatus` != 'Disable' " + cs.PelbeVanBranchScope.And("`outlet_id`") + " ");
                    List<Models.Sealed.MobOrderRow> _pelbevanMobRunning = [];
                    // Only rows still marked 'new' are streamed. This query has no BillStatus
                    // filter, unlike the lookup above.
                    await foreach (Models.Sealed.MobOrderRow _row in cs.PelbeVanDb.MySQLStreamAsync<Models.Sealed.MobOrderRow>(" SELECT id, `ItemID`, InvoiceNo, moredetails FROM orders WHERE COALESCE(moredetails->>'$.pelbevanMob', '') = 'new'  AND  `InvoiceNo` = '" + cs.PelbeVanDb.MEs(invoiceNo) + "' ", r => new Models.Sealed.MobOrderRow
                    {
                        Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                        ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                        InvoiceNo = r["InvoiceNo"] is DBNull ? "" : r["InvoiceNo"].ToString(),
                        Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString(),
                    }))
                    {
                        _pelbevanMobRunning.Add(_row);
                    }
                    // Each new row gets its nick filled and its marker cleared, in the same way as
                    // the running rows above.
                    if (_pelbevanMobRunning.Count > 0)
                    {
                        foreach (Models.Sealed.MobOrderRow _row in _pelbevanMobRunning)
                        {
                            Models.SalesModel.SalesMoreDetails salesMoredetails = new();
                            if (cs.ZendeRixHelper.IsValidJson(_row.Moredetails))
                            {
                                salesMoredetails = JsonConvert.DeserializeObject<Models.SalesModel.SalesMoreDetails>(_row.Moredetails)!;
                            }
                            if (salesMoredetails.nick == "" && Models.ItemsModel._itemList.ItemList.Any(x => x.uidx == _row.ItemID))
                            {
                                salesMoredetails.nick = Models.ItemsModel._itemList.ItemList.First(x => x.uidx == _row.ItemID).moredetails!.StockDetails.nick;

                            }
                            // Clearing 'new' keeps the next poll from placing this order a second
                            // time.
                            if (salesMoredetails.pelbevanMob == "new")
                            {
                                salesMoredetails.pelbevanMob = "";
                            }
                            await cs.PelbeVanDb.MySQLWorkAsync($"UPDATE `orders` SET `moredetails`='{cs.PelbeVanDb.MEs(JsonConvert.SerializeObject(salesMoredetails, cs.ZendeRixHelper.JsonSettings))}' WHERE `id`='{cs.PelbeVanDb.MEs(_row.Id)}' ");
                            salesMoredetails.Dispose();
                        }
                    }
                    // Every row of the invoice becomes TabOrder, including rows that carried no
                    // 'new' marker.
                    await cs.PelbeVanDb.MySQLWorkAsync("update orders set invoicetype='TabOrder' where `InvoiceNo` = '" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                    Models.SalesModel.InvoiceMainDatas invoiceData = new();
                    // With TwoWay on, a bill-style order copy is also printed on BillPrinter1.
                    if (Models.SettingsModel._PelbevanSet.TwoWay)
                    {
                        await cs.PrintBulid.PrintCoreBill("Order", Models.SettingsModel._PelbevanSet.BillPrinter1, "orders", invoiceNo, false, true);
                    }
                    if (Models.SettingsModel._PelbevanSet.MasterFloorPrinter)
                    {
                        string _flrNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                        if (!string.IsNullOrEmpty(_flrNo))
                        {
                            // New orders use the AllOrder floor event and are printed with kot set
                            // to false.
                            if (FloorPrintHelper.EventOn(FloorPrintEvent.AllOrder, _flrNo))
                            {
                                await SelectFloorPrinter(_flrNo, "Order", "orders", invoiceNo, "Order print at floor " + _flrNo, false, invoiceData);
                            }
                        }
                    }
                    if (Models.SettingsModel._PelbevanSet.printKOT)
                    {
                        // The KOT is sent with an empty printer name, unlike the delete and
                        // running blocks, which pass the MasterKOT choice.
                        await cs.PrintBulid.PrintCoreKot("Order",  "", "orders", invoiceNo, false, invoiceData);

                    }
                    // The master copy goes to the target returned by GetMasterKotTarget. A null
                    // target skips it without a message.
                    if (Models.SettingsModel._PelbevanSet.MasterKOT)
                    {
                        Models.PrintTargetModel? masterTarget = cs.PelbeVanInvoiceHelper.GetMasterKotTarget();
                        if (masterTarget != null)
                        {
                            await cs.PrintBulid.PrintCoreBill("Order", masterTarget, "orders", invoiceNo, false);
                            cs.MessageBox2.GetService()!.ShowS("Tab order master copy printing @ " + masterTarget.PrinterName);
                        }
                    }
                    cs.MessageBox2.GetService()!.ShowS("Order Placed @" + invoiceNo);
                    neworder = true;
                }
                // Order cancelation
                if (_pelbevanMobCheck.ToLower() == "cancel")
                {
                    // Finds an invoice flagged 'cancel' in this branch. The rows are disabled
                    // before anything is printed.
                    string invoiceNo = await cs.PelbeVanDb.MySQLStringAsync("select invoiceno from orders where COALESCE(moredetails->>'$.pelbevanMob', '') = 'cancel' and `BillStatus` != 'Disable'" + cs.PelbeVanBranchScope.And("`outlet_id`") + "  group by invoiceno");
                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        // Order cancelled
                        await cs.PelbeVanDb.MySQLWorkAsync("update orders set BillStatus='Disable', moredetails = JSON_SET(moredetails, '$.pelbevanMob', '') where invoiceno='" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                        // Sets the booking note in the invoice's moredetails JSON to 'ORDER
                        // CANCELLED - ' plus the invoice number.
                        await cs.PelbeVanDb.MySQLWorkAsync("UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`,'$.Orderx.BookingNote','ORDER CANCELLED - " + cs.PelbeVanDb.MEs(invoiceNo) + "') WHERE `Table`='orders' AND `RefNo`='" + cs.PelbeVanDb.MEs(invoiceNo) + "';");

                        // RunningOrder = false marks these KOT and floor prints as ones that are
                        // not running edits.
                        Models.SalesModel.InvoiceMainDatas invoiceData = new() { RunningOrder = false };
                        if (Models.SettingsModel._PelbevanSet.printKOT)
                        {
                            // The cancellation KOT uses the 'OrderCancel' format and an empty
                            // printer name.
                            await cs.PrintBulid.PrintCoreKot("OrderCancel", "", "orders", invoiceNo, false, invoiceData);
                        }
                        if (Models.SettingsModel._PelbevanSet.TwoWay)
                        {
                            await cs.PrintBulid.PrintCoreBill("OrderCancel", Models.SettingsModel._PelbevanSet.BillPrinter1, "orders", invoiceNo, false, true);
                        }
                        if (Models.SettingsModel._PelbevanSet.MasterFloorPrinter)
                        {
                            string _flrNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                            if (!string.IsNullOrEmpty(_flrNo))
                            {
                                // Cancellation floor prints need the CancelOrder event on that
                                // floor.
                                if (FloorPrintHelper.EventOn(FloorPrintEvent.CancelOrder, _flrNo))
                                {
                                    await SelectFloorPrinter(_flrNo, "OrderCancel", "orders", invoiceNo, "Order cancelled at floor " + _flrNo, true, invoiceData);
                                }
                            }
                        }
                        if (Models.SettingsModel._PelbevanSet.MasterKOT)
                        {
                            // The master copy of the cancellation uses the same target lookup as
                            // for new orders.
                            Models.PrintTargetModel? masterTarget = cs.PelbeVanInvoiceHelper.GetMasterKotTarget();
                            if (masterTarget != null)
                            {
                                await cs.PrintBulid.PrintCoreBill("OrderCancel", masterTarget, "orders", invoiceNo, false);
                                cs.MessageBox2.GetService()!.ShowN("Cancel order master copy printing @ " + masterTarget.PrinterName);
                            }
                        }
                        cs.MessageBox2.GetService()!.ShowN("Order Cancelled");
                        neworder = true;
                    }
                }
                // T-bill paylater print
                if (_pelbevanMobCheck.ToLower() == "paylater")
                {
                    // The paylater state loads the whole invoice and hands it to PayLaterInvoice
                    // instead of changing rows here.
                    string invoiceNo = await cs.PelbeVanDb.MySQLStringAsync("select invoiceno from orders where COALESCE(moredetails->>'$.pelbevanMob', '') = 'paylater'  AND `BillStatus` != 'Disable'" + cs.PelbeVanBranchScope.And("`outlet_id`") + " group by invoiceno");
                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        // The invoice is loaded from orders as a TabOrder.
                        Models.SalesModel.InvoiceMainDatas invoiceData = new()
                        {
                            InvoiceNo = invoiceNo,
                            Table = "orders",
                            BillMode = Constants.BillMode.TabOrder
                        };
                        await invoiceData.LoadInvoice("", true, true);
                        // InvoiceNoTemp is set to the same number that was loaded.
                        invoiceData.InvoiceNoTemp = invoiceNo;
                        string _printerName = "";
                        if (Models.SettingsModel._PelbevanSet.MasterFloorPrinter)
                        {
                            string _flrNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` WHERE `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                            if (!string.IsNullOrEmpty(_flrNo))
                            {
                                // getFloorPrinter turns the floor number into a printer name.
                                // Without a floor, or with MasterFloorPrinter off, the name stays
                                // "".
                                _printerName = cs.PrintBulid.getFloorPrinter(_flrNo);
                            }
                        }
                        // All is used only to visit every item: the lambda always returns true, so
                        // no item is skipped. The marker is cleared in the loaded data, not in the
                        // database.
                        invoiceData.Data.All(x =>
                        {
                            x.moreDetails!.pelbevanMob = "";
                            return true;
                        });
                        invoiceData.PrinterName = _printerName;
                        // The returned task is discarded, not awaited. The message and neworder
                        // below therefore run while the pay-later save and print may still be in
                        // progress.
                        _ = cs.PelbeVanInvoiceHelper.PayLaterInvoice(invoiceData, false, _printerName, true);
                        cs.MessageBox2.GetService()!.ShowS("PayLater Bill Print");
                        neworder = true;
                    }
                }
                // T-order paid print
                if (_pelbevanMobCheck.ToLower() == "paid")
                {
                    // The paid state turns a flagged order into a POS bill, with the payment mode
                    // taken from the order's ccc column.
                    string invoiceNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT `invoiceno` FROM `orders` WHERE COALESCE(`moredetails`->>'$.pelbevanMob', '') = 'paid' AND `BillStatus` != 'Disable'" + cs.PelbeVanBranchScope.And("`outlet_id`") + " group by invoiceno");
                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        Models.SalesModel.InvoiceMainDatas invoiceData = new()
                        {
                            InvoiceNo = invoiceNo,
                            Table = "orders",
                            BillMode = Constants.BillMode.TabOrder
                        };
                        // The load uses the same arguments as the paylater block.
                        await invoiceData.LoadInvoice("", true, true);
                        invoiceData.InvoiceNoTemp = invoiceNo;
                        // Despite its name, _printerName holds the payment mode from ccc. It is
                        // lowercased so the comparisons below ignore case.
                        string _printerName = await cs.PelbeVanDb.MySQLStringAsync("SELECT `ccc` FROM `orders` WHERE `invoiceno`='" + cs.PelbeVanDb.MEs(invoiceNo) + "'; ");
                        _printerName = _printerName.ToLower();
                        string _flrNo = "";
                        if (Models.SettingsModel._PelbevanSet.MasterFloorPrinter)
                        {
                            // _flrNo first holds the floor number and is then replaced by that
                            // floor's printer name. Without a floor it stays "".
                            _flrNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` WHERE `Table`='orders' AND `Mode`='TabOrder' AND `RefNo`='" + cs.PelbeVanDb.MEs(invoiceNo) + "' ");
                            if (!string.IsNullOrEmpty(_flrNo))
                            {
                                _flrNo = cs.PrintBulid.getFloorPrinter(_flrNo);
                            }
                        }
                        // Payment details are reset and recalculated before the payee is set from
                        // the customer's cosid.
                        invoiceData.invPay.Dispose();
                        invoiceData.inputchenge();
                        invoiceData.invPay.Payee = invoiceData.Customerx.cosid;
                        // Maps the ccc value to a payment flag. 'UPI' becomes 'upi' and sets XUPI.
                        // An empty or unknown value falls back to XCash.
                        if (_printerName == "cash")
                        {
                            invoiceData.invPay.XCash = true;
                        }
                        else if (_printerName == "card")
                        {
                            invoiceData.invPay.XCard = true;
                        }
                        else if (_printerName == "upi")
                        {
                            invoiceData.invPay.XUPI = true;
                        }
                        else if (_printerName == "bank")
                        {
                            invoiceData.invPay.XBank = true;
                        }
                        else
                        {
                            invoiceData.invPay.XCash = true;
                        }
                        // CCC is copied from invPay only after a payment flag has been set.
                        invoiceData.CCC = invoiceData.invPay.ccc;
                        invoiceData.Data.All(x =>
                        {
                            x.moreDetails!.pelbevanMob = "";
                            return true;
                        });
                        // PrinterName gets the floor printer name, or "" when there is none.
                        invoiceData.PrinterName = _flrNo;
                        // The POS bill format is applied before savePosBill saves and prints the
                        // bill.
                        invoiceData.SetBillFormatPosOrder();
                        await cs.PelbeVanInvoiceHelper.savePosBill(invoiceData, true);
                        cs.MessageBox2.GetService()!.ShowS("Sales Bill Printed");
                        neworder = true;
                    }
                }
                // T-bill print
                string tabBillInvoiceNo = await cs.PelbeVanDb.MySQLStringAsync("select invoiceno from sales_items where invoicetype='TabBill' and `BillStatus` != 'Disable'" + cs.PelbeVanBranchScope.And("`outlet_id`") + " group by invoiceno");
                if (!string.IsNullOrEmpty(tabBillInvoiceNo))
                {
                    // Streams every TabBill row of the invoice to fill in missing nicks before the
                    // type is changed.
                    await foreach (var row in cs.PelbeVanDb.MySQLStreamAsync<Models.Sealed.MobSalesItemRow>("SELECT `id`,`ItemID`, `moredetails` FROM `sales_items` WHERE `InvoiceNo`='" + cs.PelbeVanDb.MEs(tabBillInvoiceNo) + "' AND `invoicetype`='TabBill'   ", r => new Models.Sealed.MobSalesItemRow
                    {
                        Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                        ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                        Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString(),
                    }))
                    {
                        var salesMoredetails = new Models.SalesModel.SalesMoreDetails();
                        if (cs.ZendeRixHelper.IsValidJson(row.Moredetails))
                        {
                            salesMoredetails = JsonConvert.DeserializeObject<Models.SalesModel.SalesMoreDetails>(row.Moredetails)!;
                        }
                        // Only rows whose nick was empty and could be filled are written back.
                        // Other rows keep their stored JSON unchanged.
                        if (salesMoredetails.nick == "" && Models.ItemsModel._itemList.ItemList.Any(x => x.uidx == row.ItemID))
                        {
                            salesMoredetails.nick = Models.ItemsModel._itemList.ItemList.First(x => x.uidx == row.ItemID).moredetails!.StockDetails.nick;

                            await cs.PelbeVanDb.MySQLWorkAsync($"UPDATE `sales_items` SET `moredetails`='{cs.PelbeVanDb.MEs(JsonConvert.SerializeObject(salesMoredetails, cs.ZendeRixHelper.JsonSettings))}' WHERE `id`='{cs.PelbeVanDb.MEs(row.Id)}'");

                        }
                    }
                    // Moving the rows to Bill1 takes them out of the TabBill query, so the next
                    // poll does not print them again.
                    await cs.PelbeVanDb.MySQLWorkAsync("update sales_items set invoicetype='Bill1' where invoiceno='" + cs.PelbeVanDb.MEs(tabBillInvoiceNo) + "' ");
                    // With floor printing on, the counter printer gets a second copy only when
                    // CounterBillPrintPwa is set. Without floor printing, the counter copy is
                    // always printed.
                    if (Models.SettingsModel._PelbevanSet.MasterFloorPrinter)
                    {
                        // The floor lookup uses the sales_items table and Bill1 mode that were
                        // just written above.
                        string _flrNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='sales_items' AND `Mode`='Bill1' AND `RefNo`='" + cs.PelbeVanDb.MEs(tabBillInvoiceNo) + "' ");
                        if (!string.IsNullOrEmpty(_flrNo))
                        {
                            if (FloorPrintHelper.EventOn(FloorPrintEvent.FinalInvoice, _flrNo))
                            {
                                // Uses the configured bill form with kot false, no invoiceData and
                                // fromPwa true.
                                await SelectFloorPrinter(_flrNo, Models.SettingsModel._PelbevanSet.form, "sales_items", tabBillInvoiceNo, "Invoice print at floor " + _flrNo);
                            }
                        }
                        if (Models.SettingsModel._PelbevanSet.CounterBillPrintPwa)
                        {
                            await cs.PrintBulid.PrintCoreBill(Models.SettingsModel._PelbevanSet.form, Models.SettingsModel._PelbevanSet.BillPrinter1, "sales_items", tabBillInvoiceNo, false);
                            cs.MessageBox2.GetService()!.ShowS("Tab Invoice Print (Second Copy)");
                        }
                    }
                    else
                    {
                        await cs.PrintBulid.PrintCoreBill(Models.SettingsModel._PelbevanSet.form, Models.SettingsModel._PelbevanSet.BillPrinter1, "sales_items", tabBillInvoiceNo, false);
                        cs.MessageBox2.GetService()!.ShowS("Tab Invoice Print");
                    }
                    neworder = true;
                }
                // T-out by paylater
                string payLaterInvoiceNo = await cs.PelbeVanDb.MySQLStringAsync("select invoiceno from sales_items where invoicetype='paylater1' and `BillStatus` != 'Disable'" + cs.PelbeVanBranchScope.And("`outlet_id`") + "  group by invoiceno");
                if (!string.IsNullOrEmpty(payLaterInvoiceNo))
                {
                    // The rows are prepared the same way as the TabBill rows, but only those still
                    // typed paylater1 are included.
                    await foreach (var row in cs.PelbeVanDb.MySQLStreamAsync<Models.Sealed.MobSalesItemRow>("SELECT `id`,`ItemID`, `moredetails` FROM `sales_items` WHERE `InvoiceNo`='" + cs.PelbeVanDb.MEs(payLaterInvoiceNo) + "' AND `invoicetype`='paylater1'   ", r => new Models.Sealed.MobSalesItemRow
                    {
                        Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                        ItemID = r["ItemID"] is DBNull ? "" : r["ItemID"].ToString(),
                        Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString(),
                    }))
                    {
                        var salesMoredetails = new Models.SalesModel.SalesMoreDetails();
                        if (cs.ZendeRixHelper.IsValidJson(row.Moredetails))
                        {
                            salesMoredetails = JsonConvert.DeserializeObject<Models.SalesModel.SalesMoreDetails>(row.Moredetails)!;
                        }
                        if (salesMoredetails.nick == "" && Models.ItemsModel._itemList.ItemList.Any(x => x.uidx == row.ItemID))
                        {
                            salesMoredetails.nick = Models.ItemsModel._itemList.ItemList.First(x => x.uidx == row.ItemID).moredetails!.StockDetails.nick;

                            await cs.PelbeVanDb.MySQLWorkAsync($"UPDATE `sales_items` SET `moredetails`='{cs.PelbeVanDb.MEs(JsonConvert.SerializeObject(salesMoredetails, cs.ZendeRixHelper.JsonSettings))}' WHERE `id`='{cs.PelbeVanDb.MEs(row.Id)}'");

                        }
                    }
                    // Moving the rows to PayLater takes them out of the paylater1 query, so they
                    // are printed once.
                    await cs.PelbeVanDb.MySQLWorkAsync("update sales_items set invoicetype='PayLater' where invoiceno='" + cs.PelbeVanDb.MEs(payLaterInvoiceNo) + "' ");
                    if (Models.SettingsModel._PelbevanSet.MasterFloorPrinter)
                    {
                        // The floor lookup uses the sales_items table and PayLater mode.
                        string _flrNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') from moredetails where `Table`='sales_items' AND `Mode`='PayLater' AND `RefNo`='" + cs.PelbeVanDb.MEs(payLaterInvoiceNo) + "' ");
                        if (!string.IsNullOrEmpty(_flrNo))
                        {
                            // Floor copies of pay-later bills depend on the PayLater event for
                            // that floor.
                            if (FloorPrintHelper.EventOn(FloorPrintEvent.PayLater, _flrNo))
                            {
                                await SelectFloorPrinter(_flrNo, Models.SettingsModel._PelbevanSet.form, "sales_items", payLaterInvoiceNo, "PayLater bill print at floor " + _flrNo);
                            }
                        }
                        if (Models.SettingsModel._PelbevanSet.CounterBillPrintPwa)
                        {
                            await cs.PrintBulid.PrintCoreBill(Models.SettingsModel._PelbevanSet.form, Models.SettingsModel._PelbevanSet.BillPrinter1, "sales_items", payLaterInvoiceNo, false);
                            cs.MessageBox2.GetService()!.ShowS("Tab Paylater Invoice Print (Second Copy)");
                        }
                    }
                    else
                    {
                        await cs.PrintBulid.PrintCoreBill(Models.SettingsModel._PelbevanSet.form, Models.SettingsModel._PelbevanSet.BillPrinter1, "sales_items", payLaterInvoiceNo, false);
                    }
                    // This message shows on both printing paths, unlike the TabBill block, where
                    // each path has its own message.
                    cs.MessageBox2.GetService()!.ShowI("PayLater Bill Print");
                    neworder = true;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Shows the exception text under the 'Tab Order Error' title.
                cs.MessageBox2.GetService()!.ShowE(ex.Message, "Tab Order Error");
                // Waits ten seconds before returning, so the caller is held for that long after
                // any failure.
                await Task.Delay(10000);
                return false;
            }
        }
        /// <summary>
        /// Passes all arguments unchanged to FloorPrintHelper.PrintAtFloorAsync and returns its
        /// task. fromPwa defaults to true, and the calls in this file never override it.
        /// </summary>
        public static Task<bool> SelectFloorPrinter(string _flrNo, string billFormat, string table, string id, string _message, bool kot = false, Models.SalesModel.InvoiceMainDatas? invoiceData = null, bool fromPwa = true)
        {
            return FloorPrintHelper.PrintAtFloorAsync(_flrNo, billFormat, table, id, _message, kot, invoiceData, fromPwa);
        }
    
        private const bool V = false;




        /// <summary>
        /// A null value is turned into an empty string before it is escaped with MySqlConnector's
        /// MySqlHelper.EscapeString.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return MySqlConnector.MySqlHelper.EscapeString(value ?? "");
        }
}
}
