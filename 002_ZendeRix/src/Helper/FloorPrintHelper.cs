using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SettingsModel;
using System;
using System.Linq;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Floor-printer routing. A "floor" is a kitchen printer mapped to a stock floor number.
    /// The POS reads the floor from the sale (Orderx.Flr), looks up that floor's printer, and prints
    /// the floor's copy there, while the main bill still prints on the cashier's counter printer.
    ///
    /// How a floor receives:
    ///   - Local printing: the floor's printer is a printer reachable from this machine and the job
    ///     is printed directly.
    ///   - Remote printing: the job is placed in the print queue for the floor's remote printer.
    /// </summary>
    public static class FloorPrintHelper
    {
        /// <summary>Master switch - per-floor modes only run while this is on.</summary>
        public static bool Enabled => _PelbevanSet.MasterFloorPrinter;

        /// <summary>Is there any floor printer to receive this floor's copy?</summary>
        public static bool HasFloorPrinter(string flrNo)
        {
            // Remote mode looks only at the floor's remote printer id and local mode only at its
            // printer name. A printer set up for the other mode is ignored.
            if (string.IsNullOrEmpty(flrNo)) return false;
            return _PelbevanSet.FloorPrinterIsRemote
                ? PrintBulid.GetFloorPrinterRemoteId(flrNo) > 0
                : !string.IsNullOrEmpty(PrintBulid.getFloorPrinter(flrNo));
        }

        /// <summary>Stock floor of a sale, or "" when none was selected.</summary>
        public static string GetFloorNo(InvoiceMainDatas _InvoiceDtx)
        {
            return _InvoiceDtx?.Orderx?.Flr ?? "";
        }

        /// <summary>
        /// Per-floor on/off for floors 1..12, Desktop or PWA. Any other or non-numeric floor
        /// returns true.
        /// </summary>
        public static bool FloorSideOn(string flrNo, bool fromPwa)
        {
            // Input is trimmed, so " 3 " means floor 3. Non-numeric floors and numbers outside
            // 1..12, e.g. "A" or "13", are never switched off here.
            if (!int.TryParse((flrNo ?? "").Trim(), out int n))
                return true;
            MSet s = _PelbevanSet;
            return n switch
            {
                1 => fromPwa ? s.FloorPwa1 : s.FloorDesktop1,
                2 => fromPwa ? s.FloorPwa2 : s.FloorDesktop2,
                3 => fromPwa ? s.FloorPwa3 : s.FloorDesktop3,
                4 => fromPwa ? s.FloorPwa4 : s.FloorDesktop4,
                5 => fromPwa ? s.FloorPwa5 : s.FloorDesktop5,
                6 => fromPwa ? s.FloorPwa6 : s.FloorDesktop6,
                7 => fromPwa ? s.FloorPwa7 : s.FloorDesktop7,
                8 => fromPwa ? s.FloorPwa8 : s.FloorDesktop8,
                9 => fromPwa ? s.FloorPwa9 : s.FloorDesktop9,
                10 => fromPwa ? s.FloorPwa10 : s.FloorDesktop10,
                11 => fromPwa ? s.FloorPwa11 : s.FloorDesktop11,
                12 => fromPwa ? s.FloorPwa12 : s.FloorDesktop12,
                _ => true,
            };
        }

        /// <summary>Per-floor switch for one event (honours floor override rules). fromPwa defaults to true,
        /// as for PelbeVanMobHelper, whose phone orders print like PWA orders.</summary>
        public static bool EventOn(FloorPrintEvent evt, string flrNo, bool fromPwa = true)
        {
            MSet s = _PelbevanSet;
            // An override rule for the floor replaces the global flags for every event at once.
            // There is no per-event fallback to the global value.
            FloorPrintRule rule = s.FloorPrintOverride(flrNo);
            return evt switch
            {
                FloorPrintEvent.AllOrder => rule != null
                    ? fromPwa ? rule.AllOrderPrintPwa : rule.AllOrderPrint
                    : fromPwa ? s.AllOrderPrintPwa : s.AllOrderPrint,
                FloorPrintEvent.RunningOrder => rule != null
                    ? fromPwa ? rule.RunningOrderFloorPrintPwa : rule.RunningOrderFloorPrint
                    : fromPwa ? s.RunningOrderFloorPrintPwa : s.RunningOrderFloorPrint,
                FloorPrintEvent.CancelOrder => rule != null
                    ? fromPwa ? rule.CancelOrderFloorPrintPwa : rule.CancelOrderFloorPrint
                    : fromPwa ? s.CancelOrderFloorPrintPwa : s.CancelOrderFloorPrint,
                FloorPrintEvent.FinalInvoice => rule != null
                    ? fromPwa ? rule.FinalInvoiceFloorPrintPwa : rule.FinalInvoiceFloorPrint
                    : fromPwa ? s.FinalInvoiceFloorPrintPwa : s.FinalInvoiceFloorPrint,
                FloorPrintEvent.PayLater => rule != null
                    ? fromPwa ? rule.PayLaterFloorPrintPwa : rule.PayLaterFloorPrint
                    : fromPwa ? s.PayLaterFloorPrintPwa : s.PayLaterFloorPrint,
                FloorPrintEvent.BlockPayLaterAtCounter => rule != null
                    ? fromPwa ? rule.BlockPayLaterCounterPwa : rule.BlockPayLaterCounterDesktop
                    : fromPwa ? s.BlockPayLaterCounterPwa : s.BlockPayLaterCounterDesktop,
                FloorPrintEvent.BlockFinalInvoiceAtCounter => rule != null
                    ? fromPwa ? rule.BlockFinalInvoiceCounterPwa : rule.BlockFinalInvoiceCounterDesktop
                    : fromPwa ? s.BlockFinalInvoiceCounterPwa : s.BlockFinalInvoiceCounterDesktop,
                _ => false,
            };
        }

        /// <summary>Whether the counter bill is blocked for one floor.</summary>
        public static bool BlockAtCounter(bool payLaterBill, string flrNo, bool fromPwa)
        {
            // With the master switch off, the counter bill is never blocked, whatever the floor
            // rules say.
            if (!Enabled) return false;
            return EventOn(payLaterBill ? FloorPrintEvent.BlockPayLaterAtCounter
                : FloorPrintEvent.BlockFinalInvoiceAtCounter, flrNo, fromPwa);
        }

        /// <summary>
        /// Floor of a booking/sale row, read from its MoreDetails blob, optionally filtered by mode.
        /// </summary>
        public static async Task<string> GetFloorNoAsync(string table, string invoiceNo, string mode = "")
        {
            if (string.IsNullOrEmpty(invoiceNo)) return "";
            // The mode filter is added only for a non-empty mode. A row lacking the Orderx.Flr
            // path yields "" through COALESCE.
            string modeWhere = string.IsNullOrEmpty(mode) ? "" : $" AND `Mode`='{PelbeVanDb.MEs(mode)}' ";
            string flr = await PelbeVanDb.MySQLStringAsync(
                $"SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` " +
                $"WHERE `Table`='{PelbeVanDb.MEs(table)}'{modeWhere} AND `RefNo`='{PelbeVanDb.MEs(invoiceNo)}' LIMIT 1;");
            return flr;
        }

        /// <summary>Floor of a booking/sale row, matching any of the given modes.</summary>
        public static async Task<string> GetFloorNoAsync(string table, string invoiceNo, params string[] modes)
        {
            // A call with zero or one mode string binds to the overload above, not this one. For
            // example, modes ("A","B") become AND `Mode` IN ('A','B').
            if (string.IsNullOrEmpty(invoiceNo)) return "";
            string modeWhere = modes == null || modes.Length == 0
                ? ""
                : " AND `Mode` IN (" + string.Join(",", modes.Select(m => "'" + PelbeVanDb.MEs(m) + "'")) + ") ";
            string flr = await PelbeVanDb.MySQLStringAsync(
                $"SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` " +
                $"WHERE `Table`='{PelbeVanDb.MEs(table)}'{modeWhere} AND `RefNo`='{PelbeVanDb.MEs(invoiceNo)}' LIMIT 1;");
            return flr;
        }

        /// <summary>Send the order slip to a floor.</summary>
        public static Task<bool> OrderPlacedAsync(string flrNo, string table, string invoiceNo, InvoiceMainDatas _InvoiceDtx = null, bool fromPwa = false)
        {
            // Order slips and KOTs pass through Gate. Invoice and PayLater prints check the same
            // two conditions inline.
            if (!Gate(FloorPrintEvent.AllOrder, flrNo, invoiceNo, fromPwa)) return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, "Order", table, invoiceNo, "Order print at floor " + flrNo,
                kot: false, _InvoiceDtx: _InvoiceDtx, fromPwa: fromPwa);
        }

        /// <summary>Running items (KOT) to a floor.</summary>
        public static Task<bool> RunningOrderAsync(string flrNo, string table, string invoiceNo, InvoiceMainDatas _InvoiceDtx, string message = null, bool fromPwa = false)
        {
            if (!Gate(FloorPrintEvent.RunningOrder, flrNo, invoiceNo, fromPwa)) return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, "Order", table, invoiceNo, message ?? ("Running order print at floor " + flrNo),
                kot: true, _InvoiceDtx: _InvoiceDtx, fromPwa: fromPwa);
        }

        /// <summary>Cancelled items (KOT) to a floor.</summary>
        public static Task<bool> OrderCancelledAsync(string flrNo, string table, string invoiceNo, InvoiceMainDatas _InvoiceDtx, string message = null, bool fromPwa = false)
        {
            if (!Gate(FloorPrintEvent.CancelOrder, flrNo, invoiceNo, fromPwa)) return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, "OrderCancel", table, invoiceNo, message ?? ("Order cancelled at floor " + flrNo),
                kot: true, _InvoiceDtx: _InvoiceDtx, fromPwa: fromPwa);
        }

        /// <summary>Final (settled) invoice, to a floor, independent of the cashier copy.</summary>
        public static Task<bool> InvoiceAsync(string flrNo, string billFormat, string table, string invoiceNo, string message = null, bool fromPwa = false)
        {
            // _InvoiceDtx is passed as null, so invoice and PayLater copies always take the
            // print-target path, never the KOT path.
            if (!Enabled || !EventOn(FloorPrintEvent.FinalInvoice, flrNo, fromPwa)) return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, billFormat, table, invoiceNo, message ?? ("Invoice print at floor " + flrNo),
                kot: false, _InvoiceDtx: null, fromPwa: fromPwa);
        }

        /// <summary>PayLater bill to a floor, independent of the cashier copy.</summary>
        public static Task<bool> PayLaterAsync(string flrNo, string billFormat, string table, string invoiceNo, string message = null, bool fromPwa = false)
        {
            if (!Enabled || !EventOn(FloorPrintEvent.PayLater, flrNo, fromPwa)) return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, billFormat, table, invoiceNo, message ?? ("PayLater print at floor " + flrNo),
                kot: false, _InvoiceDtx: null, fromPwa: fromPwa);
        }

        private static bool Gate(FloorPrintEvent evt, string flrNo, string invoiceNo, bool fromPwa)
        {
            if (!Enabled) return false;
            if (!EventOn(evt, flrNo, fromPwa)) return false;
            return true;
        }

        /// <summary>
        /// Stamps a banner note into the sale's MoreDetails for a local floor KOT print.
        /// Errors are swallowed so the save flow is never broken.
        /// </summary>
        private static async Task SetFloorNoteAsync(string table, string invoiceNo, string note)
        {
            try
            {
                // Notes for sales_items_temp are written to moredetails rows whose Table is
                // sales_items.
                string tableHeader = table == "sales_items_temp" ? "sales_items" : table;
                // Every moredetails row with this table and RefNo is updated, not just one.
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`,'$.Orderx.BookingNote','" + PelbeVanDb.MEs(note ?? "") + "') " +
                    "WHERE `Table`='" + PelbeVanDb.MEs(tableHeader) + "' AND `RefNo`='" + PelbeVanDb.MEs(invoiceNo) + "';");
            }
            catch { }
        }

        /// <summary>
        /// Prints one floor's copy. KOTs go to the remote print queue or to the local floor printer
        /// with a filtered item list; other prints go through a print target.
        /// </summary>
        public static async Task<bool> PrintAtFloorAsync(string flrNo, string billFormat, string table, string invoiceNo, string message,
            bool kot = false, InvoiceMainDatas _InvoiceDtx = null, bool fromPwa = false)
        {
            if (string.IsNullOrEmpty(flrNo) || string.IsNullOrEmpty(invoiceNo)) return false;
            // The floor's Desktop/PWA switch is applied here, so direct callers still honour it.
            // The master switch and event rules are not checked here.
            if (!FloorSideOn(flrNo, fromPwa)) return false;

            string _printer = PrintBulid.getFloorPrinter(flrNo);
            // In local mode the remote id is forced to 0, so a configured remote printer for the
            // floor is never used.
            int _remoteId = _PelbevanSet.FloorPrinterIsRemote ? PrintBulid.GetFloorPrinterRemoteId(flrNo) : 0;
            if (string.IsNullOrEmpty(_printer) && _remoteId <= 0)
            {
                // The warning is shown only in local mode. In remote mode a floor without a
                // printer is skipped silently.
                if (!_PelbevanSet.FloorPrinterIsRemote)
                    MessageBox2.GetService().ShowE("Floor " + flrNo + " has no local printer assigned, " +
                        "so its copy of this print was skipped. Open Settings > Print > Floor Printers and pick " +
                        "a \"Local printer\" for that floor, or switch Floor KOTs to Remote Printing.",
                        "Floor Printers", timeInSeconds: 2);
                return false;
            }

            // The KOT path needs the sale data. A KOT call without _InvoiceDtx falls to the
            // print-target path and prints the full bill format.
            if (kot && _InvoiceDtx != null)
            {
                string _jobType;
                if (_remoteId > 0)
                {
                    // The queue job type depends only on DeleteOrder; RunningOrder is not passed
                    // to the queue.
                    _jobType = _InvoiceDtx.DeleteOrder ? "KOTCancel" : "KOTRunning";
                    string _invoiceType = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT `invoicetype` FROM `{PelbeVanDb.MEs(table)}` WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceNo)}' LIMIT 1;");
                    await PrintQueueHelper.EnqueueAsync(_remoteId, _jobType,
                        table, invoiceNo, billFormat, "", _invoiceType ?? "", flrNo);
                }
                else
                {
                    // Locally, _jobType holds the SQL line filter built from
                    // RunningOrder/DeleteOrder, not a job name.
                    _jobType = PrintBulid.GetKotSqlLineFilter(table, _InvoiceDtx.RunningOrder, _InvoiceDtx.DeleteOrder);
                    string _note = _InvoiceDtx.DeleteOrder ? "ITEMS CANCELLED"
                        : _InvoiceDtx.RunningOrder ? "RUNNING ORDER" : "";
                    // The banner is stamped before PrintCoreBill and the earlier note is put back in
                    // finally, so the banner stays in place only for this print, even if printing throws.
                    string _oldNote = await PelbeVanDb.MySQLStringAsync(
                        "SELECT COALESCE(`MoreDetails`->>'$.Orderx.BookingNote','') FROM `moredetails` WHERE `Table`=@t AND `RefNo`=@no LIMIT 1;",
                        new Dictionary<string, object> { ["@t"] = table == "sales_items_temp" ? "sales_items" : table, ["@no"] = invoiceNo });
                    await SetFloorNoteAsync(table, invoiceNo, _note);
                    try
                    {
                        await PrintBulid.PrintCoreBill(billFormat, _printer, table, invoiceNo, false, false, null, null, null, _jobType);
                    }
                    finally
                    {
                        await SetFloorNoteAsync(table, invoiceNo, _oldNote ?? "");
                    }
                }
            }
            else
            {
                PrintTargetModel _Target = new PrintTargetModel { PrinterName = _printer, BillFormat = billFormat };
                if (_remoteId > 0)
                {
                    _Target.IsRemote = true;
                    _Target.PrinterConfigId = _remoteId;
                }
                // For a remote target PrinterName may be empty. Routing then relies on IsRemote
                // and PrinterConfigId.
                await PrintBulid.PrintCoreBill(billFormat, _Target, table, invoiceNo, false, true);
            }

            // An empty message suppresses the success notice; the public wrappers always supply a
            // default.
            if (!string.IsNullOrEmpty(message))
                MessageBox2.GetService().ShowS(message, "Floor #" + flrNo, timeInSeconds: 2);
            // True once the job is queued or printed without an exception. PrintCoreBill's own
            // result is not checked.
            return true;
        }
    }
}
