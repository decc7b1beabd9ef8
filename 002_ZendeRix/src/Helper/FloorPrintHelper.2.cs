/*
 * Decides whether order and bill prints go to a floor's printer, and which printer. Each event
 * method (placed, running, cancelled, invoice, pay later) checks the master switch and its own
 * desktop or PWA toggle from the shared settings, then hands off to PrintAtFloorAsync. That method
 * checks the per-floor toggle in FloorSideOn, resolves a printer name or remote id through
 * PrintBulid, sends a KOT or bill print and shows a notice. The GetFloorNo methods supply the
 * floor number, either from a loaded invoice or from the moredetails table.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Floor-side kitchen/order print matrix (master switch + per-order-type toggles + per-floor on/off).
    /// </summary>
    public static class FloorPrintHelper
    {
        /// <summary>
        /// Read from settings on each access, so a changed master switch applies to the next print.
        /// </summary>
        public static bool Enabled => SettingsModel._PelbevanSet.MasterFloorPrinter;

        /// <summary>
        /// With remote printing off, a configured name counts as a printer. With it on, only a
        /// remote id above zero counts, even when a name exists, whereas PrintAtFloorAsync accepts
        /// either one.
        /// </summary>
        public static bool HasFloorPrinter(string flrNo)
        {
            if (string.IsNullOrEmpty(flrNo)) return false;
            if (!SettingsModel._PelbevanSet.FloorPrinterIsRemote)
                return !string.IsNullOrEmpty(PrintBulid.getFloorPrinter(flrNo));
            return PrintBulid.GetFloorPrinterRemoteId(flrNo) > 0;
        }

        /// <summary>
        /// Reads Orderx.Flr from a loaded InvoiceMainDatas.
        /// </summary>
        public static string GetFloorNo(InvoiceMainDatas _InvoiceDtx) => _InvoiceDtx?.Orderx?.Flr ?? "";

        /// <summary>
        /// Floors 1 to 12 map to their own PWA or desktop setting. A value that doesn't parse as an
        /// integer, or lies outside 1 to 12, counts as on. Example: " 3 " trims to 3 and returns
        /// FloorPwa3 when fromPwa is true, while "G" returns true.
        /// </summary>
        public static bool FloorSideOn(string flrNo, bool fromPwa)
        {
            if (!int.TryParse((flrNo ?? "").Trim(), out int n)) return true;
            var s = SettingsModel._PelbevanSet;
            switch (n)
            {
                case 1: return fromPwa ? s.FloorPwa1 : s.FloorDesktop1;
                case 2: return fromPwa ? s.FloorPwa2 : s.FloorDesktop2;
                case 3: return fromPwa ? s.FloorPwa3 : s.FloorDesktop3;
                case 4: return fromPwa ? s.FloorPwa4 : s.FloorDesktop4;
                case 5: return fromPwa ? s.FloorPwa5 : s.FloorDesktop5;
                case 6: return fromPwa ? s.FloorPwa6 : s.FloorDesktop6;
                case 7: return fromPwa ? s.FloorPwa7 : s.FloorDesktop7;
                case 8: return fromPwa ? s.FloorPwa8 : s.FloorDesktop8;
                case 9: return fromPwa ? s.FloorPwa9 : s.FloorDesktop9;
                case 10: return fromPwa ? s.FloorPwa10 : s.FloorDesktop10;
                case 11: return fromPwa ? s.FloorPwa11 : s.FloorDesktop11;
                case 12: return fromPwa ? s.FloorPwa12 : s.FloorDesktop12;
                default: return true;
            }
        }

        /// <summary>Reads the floor number of an invoice from the stored order details.</summary>
        public static async Task<string> GetFloorNoAsync(string table, string invoiceNo, string mode = "")
        {
            if (string.IsNullOrEmpty(invoiceNo)) return "";
            // Values pass through PelbeVanDb.MEs before being placed in the SQL text. An empty
            // mode adds no Mode condition. COALESCE turns a missing Flr into "".
            var modeSql = string.IsNullOrEmpty(mode) ? "" : $" AND `Mode`='{PelbeVanDb.MEs(mode)}' ";
            // ->> extracts Orderx.Flr from the MoreDetails JSON column as unquoted text. LIMIT 1
            // keeps whichever matching row the database returns first.
            var sql = $"SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` " +
                      $"WHERE `Table`='{PelbeVanDb.MEs(table)}'{modeSql} AND `RefNo`='{PelbeVanDb.MEs(invoiceNo)}' LIMIT 1;";
            return await PelbeVanDb.MySQLStringAsync(sql, "", false);
        }

        /// <summary>Multi-mode lookup: first row where Mode IN modes.</summary>
        public static async Task<string> GetFloorNoAsync(string table, string invoiceNo, params string[] modes)
        {
            if (string.IsNullOrEmpty(invoiceNo)) return "";
            // Null or empty modes drop the Mode condition. Otherwise each mode is escaped and
            // quoted, so "A" and "B" give AND `Mode` IN ('A','B').
            var modeSql = (modes == null || modes.Length == 0) ? ""
                : " AND `Mode` IN (" + string.Join(",", modes.Select(m => "'" + PelbeVanDb.MEs(m) + "'")) + ") ";
            var sql = $"SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` " +
                      $"WHERE `Table`='{PelbeVanDb.MEs(table)}'{modeSql} AND `RefNo`='{PelbeVanDb.MEs(invoiceNo)}' LIMIT 1;";
            return await PelbeVanDb.MySQLStringAsync(sql, "", false);
        }

        /// <summary>
        /// Prints through the bill path with format "Order", because kot is false. _InvoiceDtx is
        /// passed on, but only the KOT path reads it.
        /// </summary>
        public static Task<bool> OrderPlacedAsync(string flrNo, string table, string invoiceNo, InvoiceMainDatas _InvoiceDtx = null, bool fromPwa = false)
        {
            if (!Enabled || !(fromPwa ? SettingsModel._PelbevanSet.AllOrderPrintPwa : SettingsModel._PelbevanSet.AllOrderPrint))
                return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, "Order", table, invoiceNo, "Order print at floor " + flrNo, false, _InvoiceDtx, fromPwa);
        }

        /// <summary>
        /// kot is true, so a non-null _InvoiceDtx sends a KOT; with null it falls back to a bill
        /// print in format "Order".
        /// </summary>
        public static Task<bool> RunningOrderAsync(string flrNo, string table, string invoiceNo, InvoiceMainDatas _InvoiceDtx, string message = null, bool fromPwa = false)
        {
            if (!Enabled || !(fromPwa ? SettingsModel._PelbevanSet.RunningOrderFloorPrintPwa : SettingsModel._PelbevanSet.RunningOrderFloorPrint))
                return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, "Order", table, invoiceNo, message ?? "Running order print at floor " + flrNo, true, _InvoiceDtx, fromPwa);
        }

        /// <summary>
        /// Same routing as a running order, but with format "OrderCancel" and the cancel toggles.
        /// </summary>
        public static Task<bool> OrderCancelledAsync(string flrNo, string table, string invoiceNo, InvoiceMainDatas _InvoiceDtx, string message = null, bool fromPwa = false)
        {
            if (!Enabled || !(fromPwa ? SettingsModel._PelbevanSet.CancelOrderFloorPrintPwa : SettingsModel._PelbevanSet.CancelOrderFloorPrint))
                return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, "OrderCancel", table, invoiceNo, message ?? "Order cancelled at floor " + flrNo, true, _InvoiceDtx, fromPwa);
        }

        /// <summary>
        /// Uses the caller's billFormat and no invoice data, so it always takes the bill path; it
        /// differs from PayLaterAsync only in its toggle and default message.
        /// </summary>
        public static Task<bool> InvoiceAsync(string flrNo, string billFormat, string table, string invoiceNo, string message = null, bool fromPwa = false)
        {
            if (!Enabled || !(fromPwa ? SettingsModel._PelbevanSet.FinalInvoiceFloorPrintPwa : SettingsModel._PelbevanSet.FinalInvoiceFloorPrint))
                return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, billFormat, table, invoiceNo, message ?? "Invoice print at floor " + flrNo, false, null, fromPwa);
        }

        public static Task<bool> PayLaterAsync(string flrNo, string billFormat, string table, string invoiceNo, string message = null, bool fromPwa = false)
        {
            if (!Enabled || !(fromPwa ? SettingsModel._PelbevanSet.PayLaterFloorPrintPwa : SettingsModel._PelbevanSet.PayLaterFloorPrint))
                return Task.FromResult(false);
            return PrintAtFloorAsync(flrNo, billFormat, table, invoiceNo, message ?? "PayLater print at floor " + flrNo, false, null, fromPwa);
        }

        /// <summary>
        /// Print at floor printer (local or remote).
        /// When kot=true and _InvoiceDtx is provided, calls PrintCoreKot; otherwise PrintCoreBill.
        /// Returns true if print was dispatched, false if the floor is off or no printer is configured for it.
        /// </summary>
        public static async Task<bool> PrintAtFloorAsync(string flrNo, string billFormat, string table, string invoiceNo,
            string message, bool kot = false, InvoiceMainDatas _InvoiceDtx = null, bool fromPwa = false)
        {
            // A blank floor or invoice, or the floor toggle being off, returns false before any
            // printer lookup.
            if (string.IsNullOrEmpty(flrNo) || string.IsNullOrEmpty(invoiceNo)) return false;
            if (!FloorSideOn(flrNo, fromPwa)) return false;

            // The name is looked up in both modes, and the remote id only when
            // FloorPrinterIsRemote is set; either one is enough. Example: remote on, empty name
            // and id 4 sends the bill to remote config 4.
            var printerName = PrintBulid.getFloorPrinter(flrNo);
            var remoteId = SettingsModel._PelbevanSet.FloorPrinterIsRemote ? PrintBulid.GetFloorPrinterRemoteId(flrNo) : 0;
            if (string.IsNullOrEmpty(printerName) && remoteId <= 0) return false;

            if (kot && _InvoiceDtx != null)
            {
                // Only the printer name and flrNo go to PrintCoreKot; the remote id is not part of
                // this call.
                await PrintBulid.PrintCoreKot(billFormat, printerName, table, invoiceNo, false, _InvoiceDtx, printerName, null, null, false, false, false, 0, flrNo, false);
            }
            else
            {
                var ptm = new PrintTargetModel { PrinterName = printerName, BillFormat = billFormat };
                // A remote target carries the config id next to the possibly empty name.
                if (remoteId > 0) { ptm.IsRemote = true; ptm.PrinterConfigId = remoteId; }
                await PrintBulid.PrintCoreBill(billFormat, ptm, table, invoiceNo, false, true, null, null);
            }

            // Reached only after the print call returns without throwing; the true result reports
            // that the print was dispatched.
            if (!string.IsNullOrEmpty(message))
                MessageBox2.GetService().ShowS(message, "Floor #" + flrNo);
            return true;
        }
    }
}
