/*
 * Groups kitchen order lines into tickets, resolves which printers a bill's kitchen and bill
 * prints go to, and runs the bill, kitchen, day-close and template print entry points. Kitchen
 * rows are grouped by BuildKotTickets, and each ticket's item query is then narrowed with
 * BuildKotTicketFilter. The printer-id helpers read the bill's in-memory Orderx first and its
 * stored moredetails JSON second, then fall back to settings. PrintCoreKot and both PrintCoreBill
 * overloads wait on the shared RenderGate before calling their Core methods. A bill Core method
 * either enqueues the bill on a remote printer queue, or resets the shared
 * PrintDesignModel._PrintDataTablelList, loads the sales data into it, opens the template and
 * prints on the document path.
 */
using Org.BouncyCastle.Utilities;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {
        // Groups the kitchen rows into tickets by route and the level's group values. With explode, a
        // comma-separated route yields one ticket per printer (case-insensitive dedupe); request order is kept.
        private static List<PrintBulid.KotTicket> BuildKotTickets(DataTable grouped, bool routeById, List<(string Key, string Join)> levelKeys, bool explode)
        {
            // Tickets are collected here in the order their first row appears, while byGroup finds
            // the existing ticket for a repeated key; both hold the same ticket objects.
            var result = new List<PrintBulid.KotTicket>();
            var byGroup = new Dictionary<string, PrintBulid.KotTicket>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow grow in grouped.Rows)
            {
                // A database NULL comes back as DBNull.Value, whose ToString() gives "", so a
                // missing printer becomes an empty route rather than null.
                string printerName = grow["Printer"]?.ToString() ?? "";
                string printerId = grow["PrinterID"]?.ToString() ?? "";
                // routeById decides whether the printer id column or the printer name column is
                // the routing value that gets split and grouped.
                string rawRoute = routeById ? printerId : printerName;
                List<string> tokens;
                if (!explode)
                {
                    tokens = new List<string> { rawRoute };
                }
                else
                {
                    // Example: " Printer A, printer a ,,Printer B" gives ["Printer A", "Printer
                    // B"], because blanks are dropped and Distinct keeps the first casing seen.
                    tokens = rawRoute.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // A route that is blank or only commas still yields one ticket with an empty
                    // token, so its lines are not lost.
                    if (tokens.Count == 0) tokens.Add("");
                }
                foreach (string token in tokens)
                {
                    // The token is part of the group key: a multi-routed line "Printer A,Printer B" explodes
                    // into one ticket per printer and must NOT merge back into one combined ticket.
                    string key = token;
                    foreach (var lk in levelKeys) key += "\u001F" + (grow[lk.Key]?.ToString());
                    if (byGroup.TryGetValue(key, out var existing))
                    {
                        // A later row with the same key only adds its (name, id) pair, so the
                        // ticket filter can OR together every original route that fed it. Tuple
                        // comparison is by value, so the same pair is never added twice.
                        if (!existing.Sources.Contains((printerName, printerId))) existing.Sources.Add((printerName, printerId));
                        continue;
                    }
                    // Row is the first row seen for this key, and BuildKotTicketFilter reads the
                    // level values from it; later rows in the group only add to Sources.
                    var ticket = new PrintBulid.KotTicket { RouteToken = token, Row = grow };
                    ticket.Sources.Add((printerName, printerId));
                    byGroup[key] = ticket;
                    result.Add(ticket);
                }
            }
            return result;
        }

        // The per-ticket item query filter: the ticket's routed printer(s) with their ids, plus its group values.
        // SQL-escaped via PelbeVanDb.MEs.
        private static string BuildKotTicketFilter(PrintBulid.KotTicket ticket, List<(string Key, string Join)> levelKeys)
        {
            // Matches on each source's original name and id, not on the exploded token, so an
            // exploded ticket still finds the full multi-routed line. Example: " AND ((P='A' AND
            // ID='1') OR (P='B' AND ID='2')) ". Tickets from BuildKotTickets always have at least
            // one source.
            string sql = " AND (" + string.Join(" OR ",
                ticket.Sources.Select(s => $"({KotPrinterExpression}='{PelbeVanDb.MEs(s.Item1 ?? "")}'" +
                    $" AND {KotPrinterIdExpression}='{PelbeVanDb.MEs(s.Item2 ?? "")}')")) + ") ";
            // Each level adds an equality test on its Join SQL expression, using the value from
            // the ticket's first row.
            foreach (var lk in levelKeys)
                sql += $" AND {lk.Join}='{PelbeVanDb.MEs(ticket.Row[lk.Key]?.ToString() ?? "")}' ";
            return sql;
        }

        // Default printer row for unrouted kitchen slips on a remote-print site: the bill's own
        // Orderx.PrintID, else the PrintID stored with the bill, else the configured remote KOT printer id,
        // else -1.
        private static async Task<int> GetKotFallbackPrinterIdAsync(string table, string invoiceno, SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            // 0 means remote KOT printing is off; -1 below means it is on but no printer id could
            // be found.
            if (!SettingsModel._PelbevanSet.KOTPrinterIsRemote) return 0;
            if (_InvoiceDtx?.Orderx != null && _InvoiceDtx.Orderx.PrintID > 0) return _InvoiceDtx.Orderx.PrintID;
            // Reads Orderx.PrintID from the bill row's moredetails JSON. A NULL or non-numeric
            // result fails TryParse, and the code moves on to the settings id.
            if (int.TryParse(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Orderx.PrintID')) FROM `{table}` " +
                    $"WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceno ?? "")}' LIMIT 1;", "", false), out int id) && id > 0) return id;
            return SettingsModel._PelbevanSet.KOTPrinterRemoteId > 0 ? SettingsModel._PelbevanSet.KOTPrinterRemoteId : -1;
        }

        // The bill's order type: the in-memory value wins, else the last one stored in moredetails.
        private static async Task<string> GetOrderTypeAsync(string table, string invoiceno, SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            string type = _InvoiceDtx?.Orderx?.orderType ?? "";
            if (!string.IsNullOrEmpty(type)) return type;
            try
            {
                // The moredetails lookup uses the sales_items table name for a bill held in
                // sales_items_temp.
                string t = table == "sales_items_temp" ? "sales_items" : table;
                // ORDER BY id DESC takes the most recently stored order type. A NULL result and
                // any exception both become "", which callers treat as unknown.
                return await PelbeVanDb.MySQLStringAsync(
                    "SELECT JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.orderType')) FROM `moredetails` " +
                    $"WHERE `Table`='{PelbeVanDb.MEs(t)}' AND `RefNo`='{PelbeVanDb.MEs(invoiceno)}' ORDER BY `id` DESC LIMIT 1;", "", false) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns the remote KOT printer ids configured for the bill's order type. The list is
        /// empty when that rule is off, the type is unknown, or anything throws.
        /// </summary>
        private static async Task<List<int>> GetOrderTypeKotPrinterIdsAsync(string table, string invoiceno, SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            try
            {
                if (!PelbevanPref._orgRules.POS.OrderTypePrinterIsRemote) return new List<int>();
                string type = await GetOrderTypeAsync(table, invoiceno, _InvoiceDtx);
                if (string.IsNullOrEmpty(type)) return new List<int>();
                return PelbevanPref._orgRules.POS.GetKotPrinterRemoteIdsForOrderType(type);
            }
            catch { return new List<int>(); }
        }

        /// <summary>
        /// The distinct routed printer ids for a bill's lines, skipping void-print and "-1" routed lines.
        /// anyUnrouted is set when a line carries no usable printer id.
        /// </summary>
        public static async System.Threading.Tasks.Task<(List<int> ids, bool anyUnrouted)> ResolveKotPrinterIdsAsync(
            string table, string invoiceno, bool runningOrder = false, bool deleteOrder = false)
        {
            var ids = new List<int>();
            bool anyUnrouted = false;
            // FIND_IN_SET excludes any line whose comma list contains "(Void Print)" as a name or
            // "-1" as an id, even when that element sits next to other printers.
            string sql = $"SELECT DISTINCT {KotPrinterIdExpression} AS 'PrinterID' FROM `{table}` s {KotRoutingJoins} " +
                         $"WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceno)}'" +
                         GetKotSqlLineFilter(table, runningOrder, deleteOrder) +
                         " AND FIND_IN_SET('(Void Print)', " + KotPrinterExpression + ") = 0 " +
                         " AND FIND_IN_SET('-1', " + KotPrinterIdExpression + ") = 0 ;";

            // A NULL PrinterID is mapped to "" so it can be counted as unrouted below.
            await foreach (var raw in PelbeVanDb.MySQLStreamAsync<string>(sql, r => r.IsDBNull("PrinterID") ? "" : r.GetString("PrinterID")))
            {
                bool any = false;
                // Example: "3, 5,abc" adds 3 and 5 and marks the line routed. "0" or "" adds
                // nothing, so anyUnrouted becomes true.
                foreach (string tok in (raw ?? "").Split(','))
                {
                    if (int.TryParse(tok.Trim(), out int id) && id > 0)
                    {
                        any = true;
                        // The ids keep the order they were first seen in, with no duplicates.
                        if (!ids.Contains(id)) ids.Add(id);
                    }
                }
                if (!any) anyUnrouted = true;   // name-only or unrouted line: can't be expressed as a printer id
            }
            return (ids, anyUnrouted);
        }

        //KOT/Kitchen Order Ticket
        //Print KOT before going to printer
        public static async Task<bool> PrintCoreKot(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, SalesModel.InvoiceMainDatas _InvoiceDtx = null, string floorPrinter = "", string forcePrinterName = null, string forceInvoiceType = null, bool runningOrderKot = false, bool deleteOrderKot = false, bool firstKot = false, int forcePrinterId = 0, string floorNo = "", bool skipRowCleanup = false)
        {
            // Kitchen and bill prints share this gate, so only one render at a time works on the
            // static print data. The finally releases it even when the print throws.
            await RenderGate.WaitAsync();
            try
            {
                return await PrintCoreKotCore(Billformat, PrinterNamex, table, invoiceno, Nprint, _InvoiceDtx, floorPrinter, forcePrinterName, forceInvoiceType, runningOrderKot, deleteOrderKot, firstKot, forcePrinterId, floorNo, skipRowCleanup);
            }
            finally { RenderGate.Release(); }
        }

        /// <summary>
        /// Day closing summary print: the given tables are loaded into the print data and printed on the
        /// document path.
        /// </summary>
        public static async Task PrintDayClose(string Billformat, string PrinterNamex, DataTable dt, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null, List<DataTable> dtList = null, bool Nprint = false)
        {
            // Dispose clears the previous print data before the new tables are assigned.
            PrintDesignModel._PrintDataTablelList.Dispose();
            PrintDesignModel._PrintDataTablelList.dt1 = dt;
            PrintDesignModel._PrintDataTablelList.dt2 = dt2;
            PrintDesignModel._PrintDataTablelList.dt3 = dt3;
            PrintDesignModel._PrintDataTablelList.dt4 = dt4;
            PrintDesignModel._PrintDataTablelList.dtList = dtList;
            PrintDesignModel._PrintDataTablelList.dt1 = dt;
            try
            {
                string _Template = await PelbeVanPrintHelper.GetPrintData(Billformat);
                // Printing happens only on the document print method or when Nprint is set;
                // otherwise the method loads the data and returns without printing.
                if (SettingsModel._PelbevanSet.PrintMethod == "document" || Nprint)
                {
                    await PrintDocAllAsync(_Template, PrinterNamex, dt, Nprint, dt2, dt3, dt4);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and not rethrown, so callers cannot tell that the
                // print failed.
                MessageBox2.GetService().ShowE(ex.Message, "PrintDayClose", 2);
            }
        }

        /// <summary>
        /// Bill template with a registration-card template
        /// </summary>
        public static async Task<bool> PrintCoreTemplate(string Billformat, string PrinterNamex, CustRegMain _Regmain, bool Nprint = false, bool printerd = false)
        {
            try
            {
                // A null _Regmain leaves the template that is already in the shared print data
                // unchanged.
                if (_Regmain != null)
                {
                    PrintDesignModel._PrintDataTablelList._Template = _Regmain;
                }
                string _Billformat = await PelbeVanPrintHelper.GetPrintData(Billformat);
                // Unlike PrintDayClose, Nprint does not force printing here. The method returns
                // true even when the print method is not document and nothing was printed.
                if (SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    await PrintDocAllAsync(_Billformat, PrinterNamex, null, Nprint, null, null, null);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template");
                return false;
            }
        }

        // A print target is remote when its IsRemote flag is set; without the flag, when its name matches a
        // bill or estimate printer that is configured as remote.
        private static bool IsConfiguredRemotePrinter(PrintTargetModel printer)
        {
            if (printer == null) return false;
            // An explicit IsRemote value wins, even when it is false for a name that matches a
            // remote bill printer.
            if (printer.IsRemote.HasValue) return printer.IsRemote.Value;
            if (string.IsNullOrEmpty(printer.PrinterName)) return false;
            string n = printer.PrinterName;
            // Names are compared with ordinal, case-sensitive ==, and the first matching slot
            // decides.
            if (n == SettingsModel._PelbevanSet.BillPrinter1 && SettingsModel._PelbevanSet.BillPrinterIsRemote1) return true;
            if (n == SettingsModel._PelbevanSet.BillPrinter2 && SettingsModel._PelbevanSet.BillPrinterIsRemote2) return true;
            if (n == SettingsModel._PelbevanSet.BillPrinter3 && SettingsModel._PelbevanSet.BillPrinterIsRemote3) return true;
            if (n == SettingsModel._PelbevanSet.BillPrinter4 && SettingsModel._PelbevanSet.BillPrinterIsRemote4) return true;
            if (n == SettingsModel._PelbevanSet.EstimatePrinter && SettingsModel._PelbevanSet.EstimatePrinterIsRemote) return true;
            return false;
        }

        /// <summary>
        /// Called only after IsConfiguredRemotePrinter returned true, so printer is not null here.
        /// A positive PrinterConfigId wins; otherwise the remote id of the first settings printer
        /// with the same name is used, else 0.
        /// </summary>
        private static int ResolveRemotePrinterId(PrintTargetModel printer)
        {
            if (printer.PrinterConfigId.HasValue && printer.PrinterConfigId.Value > 0)
            {
                return printer.PrinterConfigId.Value;
            }

            string n = printer.PrinterName;
            // A name match returns that slot's remote id as stored, even 0, and stops the search.
            if (n == SettingsModel._PelbevanSet.BillPrinter1) return SettingsModel._PelbevanSet.BillPrinterRemoteId1;
            if (n == SettingsModel._PelbevanSet.BillPrinter2) return SettingsModel._PelbevanSet.BillPrinterRemoteId2;
            if (n == SettingsModel._PelbevanSet.BillPrinter3) return SettingsModel._PelbevanSet.BillPrinterRemoteId3;
            if (n == SettingsModel._PelbevanSet.BillPrinter4) return SettingsModel._PelbevanSet.BillPrinterRemoteId4;
            if (n == SettingsModel._PelbevanSet.EstimatePrinter) return SettingsModel._PelbevanSet.EstimatePrinterRemoteId;
            return 0;
        }

        /// <summary>
        /// Print a bill loaded by table and invoice number
        /// </summary>
        public static async Task<bool> PrintCoreBill(string Billformat, PrintTargetModel printer, string table, string invoiceno, bool Nprint = false, bool printerd = false, string forcePrinterName = null, string forceInvoiceType = null)
        {
            await RenderGate.WaitAsync();
            try { return await PrintCoreBillCore(Billformat, printer, table, invoiceno, Nprint, printerd, forcePrinterName, forceInvoiceType); }
            finally { RenderGate.Release(); }
        }

        private static async Task<bool> PrintCoreBillCore(string Billformat, PrintTargetModel printer, string table, string invoiceno, bool Nprint, bool printerd, string forcePrinterName, string forceInvoiceType)
        {
            // A null target becomes an empty one, which is not remote (no flag, no name), so it
            // prints locally with no printer name.
            if (printer == null)
            {
                printer = new PrintTargetModel();
            }
            // This fills BillFormat on the caller's PrintTargetModel object.
            if (string.IsNullOrEmpty(printer.BillFormat))
            {
                printer.BillFormat = Billformat;
            }

            try
            {
                // A remote print target queues the bill on its routed printer instead of printing locally;
                // a forced printer name or Nprint always prints locally.
                if (string.IsNullOrEmpty(forcePrinterName) && !Nprint)
                {
                    bool isRemote = IsConfiguredRemotePrinter(printer);
                    int routedPrinterIdX = isRemote ? ResolveRemotePrinterId(printer) : 0;
                    if (isRemote)
                    {
                        // Without a positive PrinterConfigId, a PrintID stored with the bill
                        // overrides the settings id. Example: BillPrinter1 has remote id 4 and the
                        // bill stored PrintID 7, so 7 is enqueued.
                        if (!printer.PrinterConfigId.HasValue || printer.PrinterConfigId.Value <= 0)
                        {
                            if (int.TryParse(await PelbeVanDb.MySQLStringAsync(
                                    $"SELECT JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Orderx.PrintID')) FROM `{table}` " +
                                    $"WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceno ?? "")}' LIMIT 1;", "", false), out int _printId) && _printId > 0)
                            {
                                routedPrinterIdX = _printId;
                            }
                        }
                    }
                    if (isRemote)
                    {
                        if (routedPrinterIdX > 0)
                        {
                            // The bill's invoicetype is passed along with the queue entry; a NULL
                            // becomes "".
                            string _bInvType = await PelbeVanDb.MySQLStringAsync(
                                $"SELECT `invoicetype` FROM `{table}` WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceno ?? "")}' LIMIT 1;", "", false);
                            // Enqueued bills return true at once; no local data is loaded and
                            // nothing is printed here.
                            await PrintQueueHelper.EnqueueAsync(routedPrinterIdX, "Bill", table, invoiceno, Billformat, "", _bInvType ?? "");
                            return true;
                        }
                        // The target is remote but the id resolved to 0 or less, so nothing is
                        // printed or queued and false is returned.
                        MessageBox2.GetService().ShowE("\"" + printer.PrinterName + "\" is marked Remote but no remote printer is assigned to it in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck Remote to print locally again.", "Network Print Server", 2);
                        return false;
                    }
                }

                // Shared print data must be cleared before LoadSalesDt fills it, or rows from the
                // previous print would remain.
                PrintDesignModel._PrintDataTablelList.Dispose();

                await PelbeVanInvoiceHelper.LoadAllBiller();
                await PrintDesignModel._PrintDataTablelList.sales.LoadSalesDt(table, invoiceno, printerd);

                // The billform1 fallback applies only to local printing; the queue above receives
                // the caller's Billformat as given.
                if (string.IsNullOrEmpty(Billformat))
                {
                    Billformat = SettingsModel._PelbevanSet.billform1;
                }

                PrintDataModel.cx = 0;

                string _Billformat = await OpenTemplateJson(Billformat);

                // A forced printer name replaces the target's name, and it also skipped the remote
                // check above.
                var _printerName = !string.IsNullOrEmpty(forcePrinterName) ? forcePrinterName : printer.PrinterName;
                // Only the document print method prints here. Other methods return true after
                // loading the data.
                if (SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    await PrintDocAllAsync(_Billformat, _printerName, null, Nprint, null, null, null);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a failure to enqueue, is reported through Debug and
                // returns false.
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintCoreBill");
                return false;
            }
        }

        /// <summary>
        /// Print a bill from its invoice data
        /// </summary>
        public static async Task<bool> PrintCoreBill(string Billformat, PrintTargetModel printer, SalesModel.InvoiceMainDatas _InvoiceDtx, bool Nprint = false, bool printerd = false, string forcePrinterName = null)
        {
            await RenderGate.WaitAsync();
            try { return await PrintCoreBillCore(Billformat, printer, _InvoiceDtx, Nprint, printerd, forcePrinterName); }
            finally { RenderGate.Release(); }
        }

        /// <summary>
        /// Follows the same flow as the table/invoice overload, with three differences. The bill
        /// comes from _InvoiceDtx, the remote override uses its in-memory Orderx.PrintID, and an
        /// empty Billformat gets no billform1 fallback.
        /// </summary>
        private static async Task<bool> PrintCoreBillCore(string Billformat, PrintTargetModel printer, SalesModel.InvoiceMainDatas _InvoiceDtx, bool Nprint, bool printerd, string forcePrinterName)
        {
            if (printer == null)
            {
                printer = new PrintTargetModel();
            }
            if (string.IsNullOrEmpty(printer.BillFormat))
            {
                printer.BillFormat = Billformat;
            }

            try
            {
                // Same rule as the (string, ...) overload above: a remote print target queues the bill, a
                // forced printer name or Nprint prints locally.
                if (string.IsNullOrEmpty(forcePrinterName) && !Nprint)
                {
                    bool isRemote = IsConfiguredRemotePrinter(printer);
                    int routedPrinterIdX = isRemote ? ResolveRemotePrinterId(printer) : 0;
                    if (isRemote)
                    {
                        if (!printer.PrinterConfigId.HasValue || printer.PrinterConfigId.Value <= 0)
                        {
                            // The in-memory Orderx.PrintID is used here, where the other overload
                            // reads the PrintID stored in the database.
                            if (_InvoiceDtx?.Orderx != null && _InvoiceDtx.Orderx.PrintID > 0)
                            {
                                routedPrinterIdX = _InvoiceDtx.Orderx.PrintID;
                            }
                        }
                    }
                    if (isRemote)
                    {
                        if (routedPrinterIdX > 0)
                        {
                            // The table name and invoice number for the queue entry and the
                            // invoicetype lookup come from _InvoiceDtx.
                            string _bInvType = await PelbeVanDb.MySQLStringAsync(
                                $"SELECT `invoicetype` FROM `{_InvoiceDtx.Table}` WHERE `InvoiceNo`='{PelbeVanDb.MEs(_InvoiceDtx.InvoiceNo ?? "")}' LIMIT 1;", "", false);
                            await PrintQueueHelper.EnqueueAsync(routedPrinterIdX, "Bill", _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, Billformat, "", _bInvType ?? "");
                            return true;
                        }
                        MessageBox2.GetService().ShowE("\"" + printer.PrinterName + "\" is marked Remote but no remote printer is assigned to it in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck Remote to print locally again.", "Network Print Server", 2);
                        return false;
                    }
                }

                PrintDesignModel._PrintDataTablelList.Dispose();

                await PelbeVanInvoiceHelper.LoadAllBiller();
                // Loads the lines from the in-memory invoice data instead of querying them by
                // table and invoice number.
                await PrintDesignModel._PrintDataTablelList.sales.LoadSalesDt(_InvoiceDtx, printerd);

                PrintDataModel.cx = 0;

                string _Billformat = await OpenTemplateJson(Billformat);

                var _printerName = !string.IsNullOrEmpty(forcePrinterName) ? forcePrinterName : printer.PrinterName;
                if (SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    await PrintDocAllAsync(_Billformat, _printerName, null, Nprint, null, null, null);
                }
                return true;
            }
            catch (Exception ex)
            {
                // This overload shows errors to the user with ShowE, while the other overload only
                // calls Debug.
                MessageBox2.GetService().ShowE(ex.Message, "Invoice Template PrintCoreBill 2", 2);
                return false;
            }
        }
    }
}
