/*
 * Builds and routes print jobs for the app's documents. One group of SQL fragments works out which
 * kitchen (KOT) printer each sales line goes to: it cascades printer name and id from item to
 * subcategory to category to department, then drops lines routed to the void printer. Settings
 * lookups map floor numbers and floor-printer names to printer names and remote ids. Single
 * documents go through PrintDocAllAsync, which fills the shared _PrintDataTablelList tables, tries
 * PrintDocumentBuilder and falls back to the PrintBulid2 legacy method on any failure. Bulk
 * invoice output loads billers and the template once, then calls GeneratePdfBytesAsync per
 * invoice; that method clears, fills and clears the same shared tables each time, so these builds
 * must run one after another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.ai;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.PrintDesignModel;
using PrintModelList = ZendeRix.Models.PrintDesignModel.PrintModelList;
using PrintDataList = ZendeRix.Models.PrintDataModel.PrintDataList;
using PrintDataModel = ZendeRix.Models.PrintDataModel;
using PrintDesignModel = ZendeRix.Models.PrintDesignModel;
using DataLists = ZendeRix.Models.PrintDesignModel._PrintDataTablelList;
using JsonConvert = Newtonsoft.Json.JsonConvert;

namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {
        /// <summary>
        /// Joins each sales line (alias s) to its item and to the department, category and
        /// subcategory rows that KotPrinterExpression, KotPrinterIdExpression and KotLevelKeys read
        /// by alias. Outer joins keep a line even when no item row matches; its columns are then
        /// NULL, which the COALESCE wrappers turn into ''.
        /// </summary>
        internal const string KotRoutingJoins = " LEFT OUTER JOIN items i ON s.ItemID=i.UID " + " LEFT OUTER JOIN category c ON i.`Category`=c.`Category` " + " LEFT OUTER JOIN maincat mc ON mc.`main`=i.`Category` AND mc.`category`=i.`main` " + " LEFT OUTER JOIN subcat sc ON sc.`category`=i.`Category` AND sc.`main`=i.`main` AND sc.`sub`=i.`sub` ";

        /// <summary>
        /// Effective KOT printer per line (Item → SubCategory → Category → Department, first non-empty wins).
        /// Aliases: s = sales_items, i = items, c = category (dept), mc = maincat, sc = subcat.
        /// </summary>
        internal const string KotPrinterExpression = "COALESCE(NULLIF(i.`printer`,''), NULLIF(sc.`printer`,''), NULLIF(mc.`printer`,''), NULLIF(c.`Printer`,''), '')";

        /// <summary>
        /// Same cascade as KotPrinterExpression, over the printer_id columns. NULLIF turns a blank
        /// id into NULL so the next level is tried. For example, item '' and subcategory '3' gives
        /// '3'; blanks at all four levels give ''.
        /// </summary>
        internal const string KotPrinterIdExpression = "COALESCE(NULLIF(i.`printer_id`,''), NULLIF(sc.`printer_id`,''), NULLIF(mc.`printer_id`,''), NULLIF(c.`printer_id`,''), '')";
        /// <summary>
        /// Sentinel printer name. Lines whose effective printer list contains it are removed by
        /// KotVoidFilter.
        /// </summary>
        public const string VoidPrinter = "(Void Print)";
        public const int VoidPrinterId = -1;
        /// <summary>
        /// String form of VoidPrinterId, needed because FIND_IN_SET compares text against the
        /// comma-separated id list.
        /// </summary>
        internal const string VoidPrinterIdText = "-1";
        /// <summary>
        /// FIND_IN_SET returns the 1-based position in a comma-separated list, or 0 when the value
        /// is absent. A line is kept only if neither its effective name list nor its id list
        /// contains the void marker. For example, an effective printer of 'Bar,(Void Print)' gives
        /// 2, so the line is dropped. The fragment starts with AND, so it must follow an existing
        /// WHERE, and it needs the KotRoutingJoins aliases.
        /// </summary>
        internal const string KotVoidFilter =
            " AND FIND_IN_SET('" + VoidPrinter + "', " + KotPrinterExpression + ") = 0 " +
            " AND FIND_IN_SET('" + VoidPrinterIdText + "', " + KotPrinterIdExpression + ") = 0 ";
        /// <summary>
        /// Department grouping key; COALESCE puts lines with no matching item under ''.
        /// </summary>
        private const string KotCategoryExpression = "COALESCE(i.`Category`,'')";

        /// <summary>
        /// Floor 1..12 → floor printer name.
        /// </summary>
        public static string getFloorPrinter(string _flrNo)
        {
            // Stays empty for anything other than the exact strings "1" to "12", including null.
            // Unlike GetFloorPrinterRemoteId, the value is not trimmed, so " 1" returns "".
            string prnt = "";

            switch (_flrNo)
            {
                case "1":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter1;
                    break;
                case "2":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter2;
                    break;
                case "3":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter3;
                    break;
                case "4":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter4;
                    break;
                case "5":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter5;
                    break;
                case "6":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter6;
                    break;
                case "7":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter7;
                    break;
                case "8":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter8;
                    break;
                case "9":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter9;
                    break;
                case "10":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter10;
                    break;
                case "11":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter11;
                    break;
                case "12":
                    prnt = SettingsModel._PelbevanSet.FloorPrinter12;
                    break;
            }

            return prnt;
        }

        /// <summary>
        /// Floor 1..12 → remote printer id (0 = none).
        /// </summary>
        public static int GetFloorPrinterRemoteId(string flrNo)
        {
            // Null becomes "" and whitespace is trimmed, so " 3 " resolves to floor 3. Any other
            // value falls to the default of 0.
            switch ((flrNo ?? "").Trim())
            {
                case "1": return SettingsModel._PelbevanSet.FloorPrinterRemoteId1;
                case "2": return SettingsModel._PelbevanSet.FloorPrinterRemoteId2;
                case "3": return SettingsModel._PelbevanSet.FloorPrinterRemoteId3;
                case "4": return SettingsModel._PelbevanSet.FloorPrinterRemoteId4;
                case "5": return SettingsModel._PelbevanSet.FloorPrinterRemoteId5;
                case "6": return SettingsModel._PelbevanSet.FloorPrinterRemoteId6;
                case "7": return SettingsModel._PelbevanSet.FloorPrinterRemoteId7;
                case "8": return SettingsModel._PelbevanSet.FloorPrinterRemoteId8;
                case "9": return SettingsModel._PelbevanSet.FloorPrinterRemoteId9;
                case "10": return SettingsModel._PelbevanSet.FloorPrinterRemoteId10;
                case "11": return SettingsModel._PelbevanSet.FloorPrinterRemoteId11;
                case "12": return SettingsModel._PelbevanSet.FloorPrinterRemoteId12;
                default: return 0;
            }
        }

        /// <summary>
        /// Matches a floor printer name to its remote printer id.
        /// </summary>
        private static int GetFloorPrinterRemoteIdByName(string printerName)
        {
            // This early return stops an empty name from matching a floor whose printer setting is
            // also empty.
            if (string.IsNullOrEmpty(printerName))
                return 0;
            // Floors are checked in order 1 to 12 and the first equal name wins. If two floors
            // share a printer name, the lower floor's id is returned. The comparison is ordinal
            // and case-sensitive.
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter1)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId1;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter2)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId2;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter3)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId3;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter4)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId4;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter5)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId5;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter6)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId6;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter7)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId7;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter8)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId8;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter9)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId9;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter10)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId10;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter11)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId11;
            if (printerName == SettingsModel._PelbevanSet.FloorPrinter12)
                return SettingsModel._PelbevanSet.FloorPrinterRemoteId12;
            return 0;
        }

        /// <summary>
        /// The floor number takes priority, and the name lookup runs only when that gives 0 or
        /// less. For example, flrNo "15" gives 0, so the id is taken from whichever floor's printer
        /// name equals printerName.
        /// </summary>
        private static int ResolveFloorPrinterRemoteId(string flrNo, string printerName)
        {
            int id = GetFloorPrinterRemoteId(flrNo);
            return id > 0 ? id : GetFloorPrinterRemoteIdByName(printerName);
        }

        /// <summary>
        /// Reads the order's floor number from the stored order details.
        /// </summary>
        private static async Task<string> GetOrderFloorNoAsync(string table, string invoiceno)
        {
            // sales_items_temp is read under the sales_items key, the same mapping
            // ClearBookingNoteAsync uses for moredetails. Both values are escaped with MEs before
            // being placed in the SQL. A row without Orderx.Flr yields '' through COALESCE.
            string t = table == "sales_items_temp" ? "sales_items" : table;
            return await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` " +
                $"WHERE `Table`='{PelbeVanDb.MEs(t)}' AND `RefNo`='{PelbeVanDb.MEs(invoiceno)}' LIMIT 1;");
        }

        /// <summary>
        /// Loads a print template by name.
        /// Returns empty string when no name is given.
        /// </summary>
        public static async Task<string> OpenTemplateJson(string fileName)
        {
            // Only null and "" short-circuit; a whitespace-only name is still passed to
            // GetPrintData.
            if (fileName == "" || fileName == null) return string.Empty;
            return await PelbeVanPrintHelper.GetPrintData(fileName);
        }

        /// <summary>
        /// Copies the issued group coupon codes into the order's GroupCoupons
        /// when the order does not already hold any.
        /// </summary>
        private static void SyncIssuedGroupCouponsForPrint(
            ZendeRix.Models.SalesModel.OrderT order,
            ZendeRix.Models.SalesModel.InvMoreDetails more)
        {
            // Nothing happens without an order, without more details, or when no coupons were
            // issued.
            if (order == null || more?.IssuedGroupCoupons == null || more.IssuedGroupCoupons.Count == 0)
                return;

            if (!string.IsNullOrWhiteSpace(order.GroupCoupons))
                return; // existing value takes priority

            // Codes are joined with a comma and a space; for example, issued codes A1 and B2 give
            // "A1, B2".
            order.GroupCoupons = string.Join(", ",
                more.IssuedGroupCoupons.Select(c => c.CouponCode));
        }

        /// <summary>
        /// 3.7795... is 96 / 25.4, the pixels per millimetre at 96 DPI. For example, 10 mm gives
        /// 37.795, which rounds to 38 px.
        /// </summary>
        public static int mm2pix(int val)
        {
            double cal = val * 3.779527559055118;
            return (int)Math.Round(cal);
        }
        /// <summary>
        /// This is the inverse of mm2pix, rounded to whole millimetres. For example, 38 px gives
        /// 10.05, which becomes 10, so fractions of a millimetre are lost on a round trip.
        /// </summary>
        public static float pix2mm(double val)
        {
            double cal = val / 3.779527559055118;
            return (float)Math.Round(cal);
        }
        #region NEW PRINT
        /// <summary>
        /// Prints a receipt
        /// </summary>
        public static async Task PrintReceipt(string entryNo, string accId, string type, bool print)
        {
            //Get balance Amount
            double bal = await PelbeVanFinanceHelper.GetAccountBalance(accId, "");
            // The balance is fetched first and inlined as a literal into both AccBal and
            // OldBalSupp. AllAccounts is joined twice, once for the credit and once for the debit
            // account name. type serves both as the SQL filter and as the template name passed as
            // jsonFileName.
            await PrintReport(
                    $"SELECT " +
                    $"a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{bal}' AS 'AccBal', " +
                    $"'{bal}' as 'OldBalSupp', y.`Address`,y.`Mob`, " +
                    $"COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark', " +
                    $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', " +
                    $"COALESCE(moredetails->>'$.Disc', '') AS Discount, " +
                    $"COALESCE(moredetails->>'$.InvoiceNo', '') AS 'InvoiceNo', " +
                    $"COALESCE(moredetails->>'$.InvoiceDate', '') AS 'InvoiceDate' " + Msql.AcctransactionPrintCostCentreSql + " " +
                    $"from `acctransaction` a " +
                    $"LEFT OUTER JOIN ({Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
                    $"LEFT OUTER JOIN ({Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` " +
                    $"WHERE a.`entryno`='{PelbeVanDb.MEs(entryNo)}'  and a.`Type`='" + PelbeVanDb.MEs(type) + "'; ",
                    type, print);
        }
        /// <summary>
        /// Prints a receipt, voucher, or financial summary
        /// </summary>
        public static async Task PrintReport(string sql, string jsonFileName, bool print)
        {
            try
            {
                // Clears the shared print tables first so tables from an earlier print do not
                // reach this report's template.
                _PrintDataTablelList.Dispose();
                DataTable Dt1 = new();
                string[]? columns = null;
                // The row callback records the column names from the reader on the first row only.
                // Each row is copied into an object array of the reader's field count.
                await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(sql, reader =>
                {
                    int columnCount = reader.FieldCount;
                    if (columns == null)
                    {
                        columns = new string[columnCount];
                        for (int i = 0; i < columnCount; i++)
                            columns[i] = reader.GetName(i);
                    }
                    object[] values = new object[columnCount];
                    for (int i = 0; i < columnCount; i++)
                        values[i] = reader.GetValue(i) ?? string.Empty;
                    return values;
                }))
                {
                    // Columns are created when the first row arrives, because the names are only
                    // known once the reader is open. With no rows the table has no columns, and
                    // the Rows.Count check below skips printing.
                    if (columns != null && Dt1.Columns.Count == 0)
                    {
                        foreach (string columnName in columns)
                        {
                            Dt1.Columns.Add(columnName);
                        }
                    }

                    Dt1.Rows.Add(row);
                }
                // The cost centre enrichment runs before printing so the template sees its
                // columns.
                await PelbeVanPrintHelper.EnrichAcctransactionCostCentreAsync(Dt1);
                if (Dt1 != null)
                {
                    // print true targets BillPrinter1; false targets the "Save as PDF" name. The
                    // template is only fetched when there is at least one row.
                    string pr = SettingsModel._PelbevanSet.BillPrinter1;
                    if (Dt1.Rows.Count > 0)
                    {
                        string data = await PelbeVanPrintHelper.GetPrintData(jsonFileName);
                        if (print)
                        {
                            pr = SettingsModel._PelbevanSet.BillPrinter1;
                        }
                        else
                        {
                            pr = "Save as PDF";
                        }

                        // Printing happens only when PrintMethod is "document"; with any other
                        // setting this method loads the data and then prints nothing.
                        if (SettingsModel._PelbevanSet.PrintMethod == "document")
                            await PrintCommonDocAsync(data, pr, Dt1, false);

                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown to the user and not rethrown, so callers cannot tell whether
                // the report printed.
                MessageBox2.GetService().ShowE(ex.Message, "Print Error");
            }
        }

        /// <summary>
        /// Prints document using new PDF-based system
        /// </summary>
        public async static Task<bool> PrintDocAllAsync(string jsonx, string Printer,
            DataTable? dt1 = null, bool Nprint = false,
            DataTable? dt2 = null, DataTable? dt3 = null, DataTable? dt4 = null)
        {
            // printed stays false on invalid JSON, on an empty builder result and on any
            // exception, and each of these paths reaches the legacy fallback at the end.
            bool printed = false;
            try
            {
                if (ZendeRixHelper.IsValidJson(jsonx))
                {
                    // Load data tables
                    if (dt1 != null) _PrintDataTablelList.dt1 = dt1;
                    // Only non-null tables are assigned, so a table the caller leaves out keeps
                    // whatever the shared list already holds. PrintCommonDocAsync clears the list
                    // first, so through that path omitted tables are empty.
                    if (dt2 != null) _PrintDataTablelList.dt2 = dt2;
                    if (dt3 != null) _PrintDataTablelList.dt3 = dt3;
                    if (dt4 != null) _PrintDataTablelList.dt4 = dt4;

                    // Try new PDF builder first
                    try
                    {
                        (var pdfBytes, PrintModelList printModel) = await PrintDocumentBuilder.CreatePdfDocument(jsonx);
                        // An empty byte array counts as a builder failure.
                        if (pdfBytes != null && pdfBytes.Any())
                        {
                            // With Nprint true the PDF is built but not sent to a printer, and the
                            // call still counts as printed, so the legacy method is not run.
                            if (!Nprint)
                                PrintBulid2.GetService().PrintPDFBytes(pdfBytes, Printer, printModel);
                            // When WhatsApp or email is enabled, the PDF is also kept as base64 in
                            // the shared list's SigBase64.
                            if (SettingsModel._PelbevanSet.Whatsapp || SettingsModel._PelbevanSet.EmailEnable)
                                _PrintDataTablelList.SigBase64 = Convert.ToBase64String(pdfBytes);
                            printed = true;
                        }
                        else
                        {
                            MessageBox2.GetService().Debug("Debug Mode: New PDF document builder returned null or empty",
                                "PrintDocAllAsync");
                            printed = false;
                        }
                    }
                    catch (Exception pdfEx)
                    {
                        MessageBox2.GetService().Debug(
                            $"Debug Mode: New PDF document builder test failed: {pdfEx.Message}", "PrintDocAllAsync");
                        printed = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "PrintDocAllAsync");
                printed = false;
            }
            // The legacy method receives the same arguments, including the original tables.
            if (!printed)
                printed = await PrintBulid2.GetService().PrintDocAllAsync_OLDMETHOD(jsonx, Printer, dt1, Nprint, dt2, dt3, dt4);
            return printed;
        }

        /// <summary>
        /// Generates the PDF bytes for a previously saved sales invoice; an empty format falls back to BillForm1.
        /// </summary>
        public static async Task<byte[]?> GeneratePdfBytesAsync(string billFormat, string table, string invoiceNo) =>
            await GeneratePdfBytesAsync(billFormat, table, invoiceNo, null, true);

        /// <summary>
        /// Generates PDF bytes using a caller-supplied template.
        /// Returns null when the template is not valid JSON or generation fails.
        /// </summary>
        /// <param name="billFormat">
        /// Template name to load when <paramref name="templateJson"/> is null.
        /// Defaults to the configured billform1.
        /// </param>
        /// <param name="templateJson">
        /// Optional JSON template body. When provided, it is used verbatim and the
        /// named template lookup is skipped.
        /// </param>
        /// <param name="loadBiller">
        /// When false, skip <see cref="PelbeVanInvoiceHelper.LoadAllBiller"/> — allowed only when biller details are already loaded.
        /// </param>
        public static async Task<byte[]?> GeneratePdfBytesAsync(string billFormat, string table, string invoiceNo,
            string? templateJson, bool loadBiller)
        {
            // Order of steps: clear the shared tables, optionally load billers, load the invoice's
            // sales rows, choose the format, set PrintDataModel.cx to 0, get the template, then
            // build. The finally block clears the tables again so invoice data does not remain
            // after the call.
            try
            {
                DataLists.Dispose();
                if (loadBiller)
                    await PelbeVanInvoiceHelper.LoadAllBiller();
                // LoadSalesDt fills DataLists.sales, which the builder reads while rendering.
                await DataLists.sales.LoadSalesDt(table, invoiceNo);

                if (string.IsNullOrEmpty(billFormat))
                    billFormat = SettingsModel._PelbevanSet.billform1;

                // PrintDataModel.cx is set to 0 before every build, so consecutive bulk builds
                // each start from the same value.
                PrintDataModel.cx = 0;

                // A supplied template wins, and the bulk callers pass one so the template is not
                // reloaded per invoice. Because ?? tests only for null, an empty string is not
                // replaced by a lookup; it fails the JSON check and the method returns null.
                string jsonx = templateJson ?? await OpenTemplateJson(billFormat);
                if (!ZendeRixHelper.IsValidJson(jsonx))
                    return null;

                (byte[]? pdfBytes, PrintModelList _) = await PrintDocumentBuilder.CreatePdfDocument(jsonx);
                return pdfBytes;
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory is rethrown so the bulk callers can reclaim memory and retry the
                // invoice. Any other exception is logged in debug and gives null.
                throw;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "GeneratePdfBytesAsync");
                return null;
            }
            finally
            {
                // Clearing runs even after a rethrow; a failure here is swallowed so it cannot
                // replace the original exception.
                try { DataLists.Dispose(); } catch { /* cleanup must never surface a secondary error */ }
            }
        }

        /// <summary>
        /// Prints many core receipts in one batch.
        /// For Save as PDF, all receipts are written to one PDF and the save dialog appears once.
        /// </summary>
        public static async Task<int> BulkPrintCoreBillsAsync(string billFormat, string printer,
            IEnumerable<(string table, string invoiceNo)> invoices)
        {
            // Null input becomes an empty list, and entries with a blank invoice number are
            // dropped. A blank table is kept and resolved to sales_items later.
            List<(string table, string invoiceNo)> invoiceList = (invoices ?? Array.Empty<(string, string)>())
                .Where(x => !string.IsNullOrWhiteSpace(x.invoiceNo))
                .ToList() ?? new List<(string table, string invoiceNo)>();

            if (invoiceList.Count == 0)
                return 0;

            if (string.IsNullOrEmpty(billFormat))
                billFormat = SettingsModel._PelbevanSet.billform1;

            // Billers are loaded once for the whole batch, which is why every per-invoice call
            // passes loadBiller false.
            await PelbeVanInvoiceHelper.LoadAllBiller();

            // Resolve the named core template once for the entire batch.
            PrintModelList? printModelList = null;
            // The template is read and parsed once. If it is not valid JSON, templateJson becomes
            // "", so every invoice yields null and the batch reports 0.
            string templateJson = await OpenTemplateJson(billFormat);
            if (ZendeRixHelper.IsValidJson(templateJson))
                printModelList = JsonConvert.DeserializeObject<PrintModelList>(templateJson);
            else
                templateJson = string.Empty;

            // The printer argument may be a comma list; for example, "P1, P2" gives ["P1", "P2"].
            List<string> printersList = (printer ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // If splitting yields no entries although the string is not blank, as with a value
            // made only of commas, the trimmed input is kept as the single entry.
            if (printersList.Count == 0 && !string.IsNullOrWhiteSpace(printer))
                printersList.Add(printer.Trim());

            // Entries that IsPdfSavePrinter accepts select file output. The rest are joined back
            // into one comma string for PrintPDFBytes.
            bool saveAsPdf = printersList.Any(PrinterHelper.IsPdfSavePrinter);
            List<string> physicalPrinters = printersList
                .Where(p => !PrinterHelper.IsPdfSavePrinter(p))
                .ToList();
            string physicalPrinterArg = string.Join(",", physicalPrinters);

            string? savePath = null;
            if (saveAsPdf)
            {
                // The dialog is shown once for the whole batch, with a default name stamped with
                // the current time. A cancelled or blank path turns file output off, and a missing
                // .pdf extension is appended.
                savePath = await PelbeVanHelper2.GetService().OpenSaveFileDialog(
                    "PDF |*.pdf",
                    $"PelbeVan_Bulk_{DateTime.Now:yyyyMMdd_HHmmss}");
                if (string.IsNullOrWhiteSpace(savePath))
                    saveAsPdf = false;
                else if (!savePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    savePath += ".pdf";
            }

            // Returns 0 when there is no file to write and no physical printer left.
            if (!saveAsPdf && physicalPrinters.Count == 0)
                return 0;

            int printed = 0;

            // The file is written first and physical printing follows. Each path generates its own
            // PDFs, so every invoice is built twice when both kinds of target are chosen.
            if (saveAsPdf && savePath != null)
            {
                printed = await BulkSaveAsSinglePdfAsync(
                    billFormat, templateJson, invoiceList, savePath);
            }

            if (physicalPrinters.Count > 0)
            {
                int physicalOk = await BulkPrintToPrintersOneByOneAsync(
                    billFormat, templateJson, physicalPrinterArg, invoiceList, printModelList);
                // With physical printers only, the result is their count. With both targets it is
                // the larger count; for example, 10 saved and 9 printed gives 10.
                if (!saveAsPdf)
                    printed = physicalOk;
                else
                    printed = Math.Max(printed, physicalOk);
            }

            return printed;
        }

        /// <summary>
        /// Bulk save-as-PDF in bounded batches: per-invoice PDFs appended into a 
        /// growing document and flushed to a temp part every 8 invoices,
        /// then concatenated with <see cref="PdfMergeHelper.MergeFilesToFile"/> — bounded memory and one save dialog 
        /// for any number of invoices.
        /// </summary>
        static async Task<int> BulkSaveAsSinglePdfAsync(
            string billFormat,
            string templateJson,
            List<(string table, string invoiceNo)> invoiceList,
            string savePath)
        {
            // A per-call directory with a GUID name keeps part files from different runs apart;
            // the finally block deletes it.
            string tempDir = Path.Combine(
                Path.GetTempPath(), "PelbeVanBulk_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            List<string> partFiles = new List<string>();
            int printed = 0;
            try
            {
                // The builder accumulates the pages of each appended PDF until it is saved or
                // reset.
                using (var builder = new PdfMergeHelper.Builder())
                {
                    foreach (var item in invoiceList)
                    {
                        string table = item.table;
                        string invoiceNo = item.invoiceNo;
                        string resolvedTable = string.IsNullOrEmpty(table) ? "sales_items" : table;
                        byte[]? pdfBytes = null;
                        try
                        {
                            // The pre-loaded template is passed and biller loading is skipped,
                            // since the caller has already loaded billers.
                            pdfBytes = await GeneratePdfBytesAsync(
                               billFormat, resolvedTable, invoiceNo, templateJson, false);
                            // A null or empty result skips the invoice without counting it. The
                            // finally block still runs.
                            if (pdfBytes == null || pdfBytes.Length == 0)
                                continue;
                            builder.Append(pdfBytes);
                            // Dropping the reference right after appending lets the bytes be
                            // collected before the next invoice.
                            pdfBytes = null;
                            printed++;

                            // Flush a full batch early so only one part is held at once.
                            if (builder.PageCount > 0 && printed % 8 == 0)
                            {
                                string partPath = Path.Combine(
                                    tempDir, $"part_{partFiles.Count:D4}.pdf");
                                builder.SaveAndReset(partPath);
                                partFiles.Add(partPath);
                                ReclaimBulkPrintMemory();
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            // Save what we have, reclaim, and retry this invoice once before skipping it.

                            if (builder.PageCount > 0)
                            {
                                string cappedPart = Path.Combine(
                                    tempDir, $"part_{partFiles.Count:D4}.pdf");
                                builder.SaveAndReset(cappedPart);
                                partFiles.Add(cappedPart);
                            }
                            ReclaimBulkPrintMemory();

                            try
                            {
                                // ??= reuses the bytes when the failure happened after generation,
                                // for example during Append, and regenerates them only when
                                // generation itself failed. A second out-of-memory logs the skip
                                // and moves on without counting the invoice.
                                pdfBytes ??= await GeneratePdfBytesAsync(
                                    billFormat, resolvedTable, invoiceNo, templateJson, false);
                                if (pdfBytes != null && pdfBytes.Length > 0)
                                {
                                    builder.Append(pdfBytes);
                                    printed++;
                                }
                            }
                            catch (OutOfMemoryException)
                            {
                                MessageBox2.GetService().Debug(
                                    "Skipped invoice " + invoiceNo + " during bulk PDF save (out of memory).",
                                    "BulkSaveAsSinglePdfAsync");
                                ReclaimBulkPrintMemory();
                                continue;
                            }
                        }
                        finally
                        {
                            // Runs on every path, including continue, so no invoice's bytes
                            // outlive its iteration.
                            pdfBytes = null;
                        }
                    }

                    // Nothing flushed early: write directly — no merge, no temp parts.
                    if (builder.PageCount > 0)
                    {
                        // If nothing was flushed, the builder writes straight to savePath with no
                        // temp parts or merge.
                        if (partFiles.Count == 0)
                        {
                            builder.Save(savePath);
                            return printed;
                        }

                        // Otherwise the remaining pages become the last part so the merge covers
                        // every invoice.
                        string lastPart = Path.Combine(
                            tempDir, $"part_{partFiles.Count:D4}.pdf");
                        builder.SaveAndReset(lastPart);
                        partFiles.Add(lastPart);
                    }
                }

                // The merge writes every part into savePath in order. If it fails, the method
                // returns 0 even though invoices were generated. If no invoice produced pages,
                // there are no parts, no file is written and the result is 0.
                if (partFiles.Count > 0)
                {
                    ReclaimBulkPrintMemory();
                    if (!PdfMergeHelper.MergeFilesToFile(partFiles, savePath))
                        return 0;
                }

                return printed;
            }
            finally
            {
                try
                {
                    // A failure to delete the temp directory is swallowed so it cannot hide the
                    // result or an earlier exception.
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, true);
                }
                catch { /* leftover temp dir is harmless */ }
                ReclaimBulkPrintMemory();
            }
        }

        /// <summary>
        /// Forces a full, compacting garbage collection between bills and before a save-as-PDF merge.
        /// </summary>
        static void ReclaimBulkPrintMemory()
        {
            // Forced, blocking, compacting collection; waiting for finalizers and collecting again
            // also frees objects that only became unreachable once their finalizers ran.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
        }

        /// <summary>
        /// Bulk direct printing: one invoice at a time — peak memory stays at one PDF regardless of
        /// batch size.
        /// </summary>
        static async Task<int> BulkPrintToPrintersOneByOneAsync(string billFormat, string templateJson,
            string physicalPrinterArg, List<(string table, string invoiceNo)> invoiceList,
            PrintModelList? printModelList)
        {
            // Each invoice is generated and printed before the next starts. The comma-joined
            // printer string sends the same PDF to every physical printer.
            int printed = 0;

            for (int index = 0; index < invoiceList.Count; index++)
            {
                (string table, string invoiceNo) = invoiceList[index];
                string resolvedTable = string.IsNullOrEmpty(table) ? "sales_items" : table;
                byte[]? pdfBytes = null;
                try
                {
                    pdfBytes = await GeneratePdfBytesAsync(
                        billFormat, resolvedTable, invoiceNo, templateJson, false);
                    if (pdfBytes == null || pdfBytes.Length == 0)
                        continue;
                    // Printing is awaited so an invoice counts only after the print call returns.
                    await PrintBulid2.GetService().PrintPDFBytes(pdfBytes, physicalPrinterArg, printModelList);
                    printed++;
                }
                catch (OutOfMemoryException)
                {
                    // Reclaim memory and retry once.
                    ReclaimBulkPrintMemory();
                    // ??= resends existing bytes when the out-of-memory happened during printing,
                    // and regenerates them only when generation failed. A second out-of-memory
                    // logs the skip without counting the invoice.
                    try
                    {
                        pdfBytes ??= await GeneratePdfBytesAsync(
                            billFormat, resolvedTable, invoiceNo, templateJson, false);
                        if (pdfBytes != null && pdfBytes.Length > 0)
                        {
                            await PrintBulid2.GetService().PrintPDFBytes(
                                pdfBytes, physicalPrinterArg, printModelList);
                            printed++;
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                        MessageBox2.GetService().Debug(
                            "Skipped invoice " + invoiceNo + " during bulk print (out of memory).",
                            "BulkPrintToPrintersOneByOneAsync");
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is logged in debug, the invoice is not counted and the
                    // loop continues.
                    MessageBox2.GetService().Debug(
                        "Bulk print failed for invoice " + invoiceNo + ": " + ex.Message,
                        "BulkPrintToPrintersOneByOneAsync");
                }
                finally
                {
                    pdfBytes = null;
                    // Memory is reclaimed after every 10th invoice (index 9, 19, and so on) and
                    // once more after the loop.
                    if ((index + 1) % 10 == 0)
                        ReclaimBulkPrintMemory();
                }
            }

            ReclaimBulkPrintMemory();
            return printed;
        }

        /// <summary>
        /// Prints a barcode/sticker document using the new PDF-based system
        /// </summary>
        public static async Task PrintBarcodeDocAll(string json, string Printer, DataTable dt1, bool NoPrint = false)
        {
            // Invalid JSON or an empty table shows an error and returns before anything is
            // printed.
            if (!ZendeRixHelper.IsValidJson(json))
            {
                MessageBox2.GetService().ShowE("Print Template is not valid", "PrintBarcodeDocAll");
                return;
            }

            if (dt1 == null || dt1.Rows.Count == 0)
            {
                MessageBox2.GetService().ShowE("Print data is empty", "PrintBarcodeDocAll");
                return;
            }

            // The sticker rows go into the shared list's stickerDt for the builders to read.
            _PrintDataTablelList.stickerDt = dt1;
            bool printed = false;

            // Try new PDF-based barcode builder
            if (SettingsModel._PelbevanSet.Debug)
            {
                try
                {
                    (var pdfBytes, PrintModelList printModel) = await PrintDocumentBuilder.CreateBarcodePdfDocument(json);
                    if (pdfBytes != null && pdfBytes.Length > 0)
                    {
                        // Unlike PrintDocAllAsync, base64 is stored only on the NoPrint path and
                        // only when WhatsApp or email is enabled.
                        if (!NoPrint)
                            PrintBulid2.GetService().PrintPDFBytes(pdfBytes, Printer, printModel);
                        else if (SettingsModel._PelbevanSet.Whatsapp || SettingsModel._PelbevanSet.EmailEnable)
                            _PrintDataTablelList.SigBase64 = Convert.ToBase64String(pdfBytes);
                        printed = true;
                    }
                    else
                    {
                        MessageBox2.GetService().Debug("Debug Mode: New PDF document builder returned null or empty",
                            "PrintDocAllAsync");
                        printed = false;
                    }
                }
                catch (Exception pdfEx)
                {
                    MessageBox2.GetService().Debug(
                        $"Debug Mode: New PDF document builder test failed: {pdfEx.Message}", "PrintDocAllAsync");
                    printed = false;
                }
            }

            // Fallback to legacy barcode print method
            if (!printed)
            {
                // Runs when Debug is off, when the builder result is empty, or when it throws,
                // with the original arguments.
                PrintBulid2.GetService().PrintBarcodeDocAll_OLDMETHOD(json, Printer, dt1, NoPrint);
            }
        }

        /// <summary>
        /// Clears the stored <c>Orderx.BookingNote</c> for the order.
        /// </summary>
        static async Task ClearBookingNoteAsync(string table, string invoiceno, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            // Only rows whose stored note is not already empty are updated. The in-memory Orderx
            // copy is cleared only if the update did not throw, and all errors are swallowed.
            try
            {
                // As in GetOrderFloorNoAsync, temp sales rows are stored under sales_items.
                string tableName = table == "sales_items_temp" ? "sales_items" : table;
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`,'$.Orderx.BookingNote','') " +
                    "WHERE `Table`='" + PelbeVanDb.MEs(tableName) + "' AND `RefNo`='" + PelbeVanDb.MEs(invoiceno) + "' " +
                    "AND COALESCE(`MoreDetails`->>'$.Orderx.BookingNote','') <> '';");
                if (_InvoiceDtx?.Orderx != null) _InvoiceDtx.Orderx.BookingNote = "";
            }
            catch { /* cleanup must never surface a secondary error */ }
        }

        /// <summary>
        /// Returns a SQL CASE expression that yields the level's identity only when that level has
        /// its own printer name or id. Lines whose level has neither share the key '', so they are
        /// not split at that level.
        /// </summary>
        static string KotLevelSplitKey(string identityExpr, string nameCol, string idCol)
        {
            return $"(CASE WHEN NULLIF({nameCol},'') IS NOT NULL OR NULLIF({idCol},'') IS NOT NULL THEN {identityExpr} ELSE '' END)";
        }

        /// <summary>
        /// Produces one (part, key) pair per routing level, in the order given. For example, [Item,
        /// Department] gives ("ItemID", ...) and then ("Category", ...). Levels not handled by the
        /// switch add nothing.
        /// </summary>
        static List<(string part, string key)> KotLevelKeys(IEnumerable<KotRoutingLevel> order)
        {
            List<(string part, string key)> keys = new List<(string part, string key)>();
            foreach (KotRoutingLevel level in order)
            {
                switch (level)
                {
                    case KotRoutingLevel.Department:
                        // The department level uses the category table's own Printer and
                        // printer_id, so only departments with a configured printer produce a
                        // separate key.
                        keys.Add(("Category", KotLevelSplitKey(KotCategoryExpression, "c.`Printer`", "c.`printer_id`")));
                        break;
                    case KotRoutingLevel.Category:
                        keys.Add(("Main", KotLevelSplitKey("COALESCE(i.`main`,'')", "mc.`printer`", "mc.`printer_id`")));
                        break;
                    case KotRoutingLevel.SubCategory:
                        keys.Add(("Sub", KotLevelSplitKey("COALESCE(i.`sub`,'')", "sc.`printer`", "sc.`printer_id`")));
                        break;
                    case KotRoutingLevel.Item:
                        keys.Add(("ItemID", KotLevelSplitKey("COALESCE(s.`ItemID`,'')", "i.`printer`", "i.`printer_id`")));
                        break;
                }
            }
            return keys;
        }

        #endregion

        #region PRINT DOC

        public async static Task<bool> PrintCommonDocAsync(string jsonx, string Printer, DataTable? dt1 = null, bool Nprint = false,
            DataTable? dt2 = null, DataTable? dt3 = null, DataTable? dt4 = null)
        {
            // The shared tables are cleared first, so any table the caller does not pass reaches
            // the template empty rather than holding older data.
            _PrintDataTablelList.Dispose();

            return await PrintBulid.PrintDocAllAsync(jsonx, Printer, dt1, Nprint, dt2, dt3, dt4);
        }
        #endregion

        /// <summary>
        /// Returns a fragment starting with AND, to be appended after an existing WHERE.
        /// runningOrder wins over deleteOrder.
        /// </summary>
        internal static string GetKotSqlLineFilter(string table, bool runningOrder, bool deleteOrder)
        {
            if (runningOrder)
            {
                // Running orders keep only lines whose refinvoice is empty.
                return " AND `refinvoice`='' ";
            }
            if (!deleteOrder)
            {
                // A plain print adds no filter.
                return string.Empty;
            }

            // Sales tables: deleted lines are marked in either Ref or refinvoice.
            if (string.Equals(table, "sales_items", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(table, "sales_items_temp", StringComparison.OrdinalIgnoreCase))
            {
                // For example, ("sales_items", false, true) keeps lines marked 'delete' or
                // 'delete1' in either Ref or refinvoice; the table name is matched
                // case-insensitively.
                return " AND (`Ref` IN ('delete','delete1') OR `refinvoice` IN ('delete','delete1')) ";
            }

            // Tables other than the two sales tables check refinvoice only.
            return " AND `refinvoice` IN ('delete1','delete') ";
        }
    }
}
