using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using ZendeRix.Helper;
using ZendeRix.Models.Sealed;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Utilities;
using System.Text;
using ZendeRix.Constants;
using System.Threading;
using System.Linq.Expressions;
using ClosedXML.Excel;
using static ZendeRix.Models.PrintDataModel;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Collections.Immutable;
using BarcodeStandard;
using System.Runtime.CompilerServices;
using static ZendeRix.Models.PrintDesignModel;
using static ZendeRix.Models.SupplierModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System.Text.RegularExpressions;
using PrintModelList = ZendeRix.Models.PrintDesignModel.PrintModelList;
using PrintDataModel = ZendeRix.Models.PrintDataModel;
using PrintDesignModel = ZendeRix.Models.PrintDesignModel;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using DeviceRenderSink = System.Collections.Generic.List<byte[]>;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;
using static ZendeRix.Models.BarcodeModel;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Models.PrintDesignModel;

#nullable disable
namespace ZendeRix.cs
{
  public static partial class PrintBulid
  {
    /// <summary>SQL JOIN block for KOT printer routing: item → subcat(category+main+sub) → maincat(main+category) → category.
    /// Embed after a sales table aliased <c>s</c>.
    /// Use with <see cref="KotPrinterExpression"/>, <see cref="KotPrinterIdExpression"/> and optionally <see cref="KotVoidFilter"/>.</summary>
    internal const string KotRoutingJoins =
        " LEFT OUTER JOIN items i ON s.ItemID=i.UID " +
        " LEFT OUTER JOIN category c ON i.`Category`=c.`Category` " +
        " LEFT OUTER JOIN (SELECT `main`, `category`, MAX(`printer`) AS `printer`, MAX(`printer_id`) AS `printer_id` " +
        "   FROM maincat GROUP BY `main`, `category`) mc ON mc.`main`=i.`Category` AND mc.`category`=i.`main` " +
        " LEFT OUTER JOIN (SELECT `category`, `main`, `sub`, MAX(`printer`) AS `printer`, MAX(`printer_id`) AS `printer_id` " +
        "   FROM subcat GROUP BY `category`, `main`, `sub`) sc ON sc.`category`=i.`Category` AND sc.`main`=i.`main` AND sc.`sub`=i.`sub` ";

    /// <summary>Printer string: per-item (`items.printer`) overrides subcat, which overrides maincat, which overrides category default.
    /// Empty string when nothing is set anywhere.</summary>
    internal const string KotPrinterExpression =
        "COALESCE(NULLIF(i.`printer`,''), NULLIF(sc.`printer`,''), NULLIF(mc.`printer`,''), NULLIF(c.`Printer`,''), '')";

    /// <summary>Printer name that marks the Void-print station.</summary>
    public const string VoidPrinter = "(Void Print)";

    /// <summary>Printer id reserved for the Void-print station.</summary>
    public const int VoidPrinterId = -1;

    /// <summary>Same <c>-1</c> as a VARCHAR comparison pattern inside SQL string literals.</summary>
    internal const string VoidPrinterIdText = "-1";

    /// <summary>`printer_id` resolved along the same item → subcat → maincat → category chain.
    /// Empty string when nothing is set anywhere.</summary>
    internal const string KotPrinterIdExpression =
        "COALESCE(NULLIF(i.`printer_id`,''), NULLIF(sc.`printer_id`,''), NULLIF(mc.`printer_id`,''), NULLIF(c.`printer_id`,''), '')";

    /// <summary>Excludes items routed to the Void-print station, by printer name or printer id.
    /// FIND_IN_SET matches whole list entries only, so '(Void Print)' and '-1' don't match partial names or ids.</summary>
    internal const string KotVoidFilter =
        " AND FIND_IN_SET('" + VoidPrinter + "', " + KotPrinterExpression + ") = 0 " +
        " AND FIND_IN_SET('" + VoidPrinterIdText + "', " + KotPrinterIdExpression + ") = 0 ";

    /// <summary>
    /// Category identity for the Department routing level; a NULL category becomes '' so it can be
    /// compared and grouped like any other value inside KotLevelSplitKey.
    /// </summary>
    private const string KotCategoryExpression = "COALESCE(i.`Category`,'')";

    private static object _renderLease;

    /// <summary>
    /// Maps a floor number string to the saved local floor printer name. Only the exact strings "1"
    /// to "12" match, with no trimming, so " 1", "01" or null fall through and return "".
    /// </summary>
    public static string getFloorPrinter(string _flrNo)
    {
      string str = "";
      switch (_flrNo)
      {
        case "1":
          str = SettingsModel._PelbevanSet.FloorPrinter1;
          break;
        case "2":
          str = SettingsModel._PelbevanSet.FloorPrinter2;
          break;
        case "3":
          str = SettingsModel._PelbevanSet.FloorPrinter3;
          break;
        case "4":
          str = SettingsModel._PelbevanSet.FloorPrinter4;
          break;
        case "5":
          str = SettingsModel._PelbevanSet.FloorPrinter5;
          break;
        case "6":
          str = SettingsModel._PelbevanSet.FloorPrinter6;
          break;
        case "7":
          str = SettingsModel._PelbevanSet.FloorPrinter7;
          break;
        case "8":
          str = SettingsModel._PelbevanSet.FloorPrinter8;
          break;
        case "9":
          str = SettingsModel._PelbevanSet.FloorPrinter9;
          break;
        case "10":
          str = SettingsModel._PelbevanSet.FloorPrinter10;
          break;
        case "11":
          str = SettingsModel._PelbevanSet.FloorPrinter11;
          break;
        case "12":
          str = SettingsModel._PelbevanSet.FloorPrinter12;
          break;
      }
      return str;
    }

    /// <summary>
    /// Saved remote printer id for a floor slot (<c>FloorPrinterRemoteId1..12</c>); 0 when the slot is unknown.
    /// </summary>
    public static int GetFloorPrinterRemoteId(string flrNo)
    {
      // Null becomes "" and surrounding spaces are trimmed before matching, so " 3 " selects slot
      // 3, while "0", "13" or any non-numeric text reaches the default and returns 0.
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
    /// Find the floor slot whose saved name equals <paramref name="printerName"/> and return its
    /// saved ID. Returns 0 when no saved slot matches the name.
    /// </summary>
    private static int GetFloorPrinterRemoteIdByName(string printerName)
    {
      // An empty or null name returns 0 at once, so it can never match a floor slot whose saved
      // name is also empty.
      if (string.IsNullOrEmpty(printerName)) return 0;
      // Slots are tested in order from 1 to 12 with exact, case-sensitive equality, and the first
      // match wins. If two slots hold the same printer name, the lower slot's remote id is
      // returned.
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter1) return SettingsModel._PelbevanSet.FloorPrinterRemoteId1;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter2) return SettingsModel._PelbevanSet.FloorPrinterRemoteId2;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter3) return SettingsModel._PelbevanSet.FloorPrinterRemoteId3;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter4) return SettingsModel._PelbevanSet.FloorPrinterRemoteId4;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter5) return SettingsModel._PelbevanSet.FloorPrinterRemoteId5;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter6) return SettingsModel._PelbevanSet.FloorPrinterRemoteId6;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter7) return SettingsModel._PelbevanSet.FloorPrinterRemoteId7;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter8) return SettingsModel._PelbevanSet.FloorPrinterRemoteId8;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter9) return SettingsModel._PelbevanSet.FloorPrinterRemoteId9;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter10) return SettingsModel._PelbevanSet.FloorPrinterRemoteId10;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter11) return SettingsModel._PelbevanSet.FloorPrinterRemoteId11;
      if (printerName == SettingsModel._PelbevanSet.FloorPrinter12) return SettingsModel._PelbevanSet.FloorPrinterRemoteId12;
      return 0;
    }

    /// <summary>
    /// Resolve the saved printer ID, first by floor number and then by printer name. Returns 0
    /// when nothing has been saved.
    /// </summary>
    private static int ResolveFloorPrinterRemoteId(string flrNo, string printerName)
    {
      // The floor number is tried first. Only a result of 0 or less falls back to the name.
      // Example: flrNo "2" with FloorPrinterRemoteId2 = 0, and printerName equal to FloorPrinter5,
      // returns FloorPrinterRemoteId5.
      int r = GetFloorPrinterRemoteId(flrNo);
      if (r <= 0) r = GetFloorPrinterRemoteIdByName(printerName);
      return r;
    }

    /// <summary>Floor number stored on the order of an invoice.</summary>
    private static async Task<string> GetOrderFloorNoAsync(string table, string invoiceno)
    {
      // Order details for the temporary sales table are looked up under the "sales_items" key, the
      // same mapping the KOT and booking-note code in this file uses.
      string sourceTable = table == "sales_items_temp" ? "sales_items" : table;
      // Reads Orderx.Flr from the first matching moredetails row. COALESCE turns a missing key
      // into '', which callers treat as "no floor".
      return await PelbeVanDb.MySQLStringAsync(
          $"SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` " +
          $"WHERE `Table`='{PelbeVanDb.MEs(sourceTable)}' AND `RefNo`='{PelbeVanDb.MEs(invoiceno)}' LIMIT 1;");
    }

    /// <summary>
    /// A null or empty file name returns "" without reading anything. Callers then run IsValidJson
    /// on the result, so an empty template stops the render at that check.
    /// </summary>
    public static async Task<string> OpenTemplateJson(string fileName)
    {
      return (fileName == "" || fileName == null) ?
      string.Empty :
      await PelbeVanPrintHelper.GetPrintData(fileName);
    }

    /// <summary>
    /// Seeds <see cref="OrderT.GroupCoupons"/> from <see cref="InvMoreDetails.IssuedGroupCoupons"/>
    /// when the order has no group coupons yet.
    /// </summary>
    private static void SyncIssuedGroupCouponsForPrint(OrderT? order, InvMoreDetails? more)
    {
      // Does nothing when there is no order, no issued-coupon list, or an empty list.
      if (order is null || more?.IssuedGroupCoupons is null || more.IssuedGroupCoupons.Count == 0) return;
      // An existing GroupCoupons value is kept, so this only fills a blank field. Issued codes
      // "A1" and "B2" become "A1, B2".
      if (!string.IsNullOrWhiteSpace(order.GroupCoupons)) return;
      order.GroupCoupons = string.Join(", ", more.IssuedGroupCoupons.Select(c => c.CouponCode));
    }

    /// <summary>
    /// Multiplies by the fixed mm-to-pixel factor and rounds to the nearest pixel. 10 mm gives
    /// 37.795, which rounds to 38.
    /// </summary>
    public static int mm2pix(int val) // convert mm -> pixels
    {
      // 1 mm = 3.779527559055118 pixels
      return (int)Math.Round(val * 3.779527559055118);
    }

    /// <summary>
    /// Inverse of mm2pix, rounded to whole millimetres, so small sizes lose precision. 100 px gives
    /// 26.458, which returns 26.
    /// </summary>
    public static float pix2mm(double val) // convert pixels to mm
    {
      return (float)Math.Round((val / 3.779527559055118));
    }

    /// <summary>
    /// The account balance is fetched first and embedded as a literal in the receipt SQL. The same
    /// type string is passed to PrintReport as the template file name.
    /// </summary>
    public static async Task PrintReceipt(string entryNo, string accId, string type, bool print)
    {
      var balance = await PelbeVanFinanceHelper.GetAccountBalance(accId, "");

      await PrintReport(ReceiptPrintSql(entryNo, type, balance), type, print);
    }

    public static string ReceiptPrintSql(string entryNo, string type, double balance)
    {
      // Selects one acctransaction entry by entry number and type. It joins the credit account
      // name (CrName) and the debit account's name, address and mobile. It repeats the supplied
      // balance as both AccBal and OldBalSupp, and pulls cheque remark, cheque status and discount
      // from moredetails JSON, using '' when absent.
      return
          $"SELECT " +
          $"a.*, x.`Name` AS 'CrName', y.`Name` as 'DrName', '{balance}' AS 'AccBal', " +
          $"'{balance}' as 'OldBalSupp', y.`Address`,y.`Mob`, " +
          $"COALESCE(moredetails->>'$.chqremark', '') AS 'ChequeRemark', " +
          $"COALESCE(`moredetails`->>'$.CheqStatus', '') AS 'ChequeStatus', " +
          $"COALESCE(moredetails->>'$.Disc', '') AS Discount {ZendeRix.Models.Msql.AcctransactionPrintInvoiceBillSql} " +
          $"from `acctransaction` a " +
          $"LEFT OUTER JOIN ({ZendeRix.Models.Msql.AllAccounts(true)}) x ON x.id = a.`AccountCr` " +
          $"LEFT OUTER JOIN ({ZendeRix.Models.Msql.AllAccounts(true)}) y ON y.id = a.`AccountDr` " +
          $"WHERE a.`entryno`='{PelbeVanDb.MEs(entryNo)}'  and a.`Type`='{PelbeVanDb.MEs(type)}'; ";
    }

    /// <summary>
    /// Streams the query into a new DataTable. The mapper captures column names on the first row,
    /// and the loop creates the columns just before that row is added. Zero rows give a table with
    /// no columns. Column names must be unique, because they are added as they come and a repeated
    /// name makes DataColumnCollection.Add throw.
    /// </summary>
    public static async Task<DataTable> LoadPrintTableAsync(string sql)
    {
      string[]? columns = null;
      var dt1 = new DataTable();
      // The mapper runs once per row. Only its first call fills the columns array.
      await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, (MySqlDataReader r) =>
      {
        var data = new object[r.FieldCount];
        r.GetValues(data);
        if (columns == null)
        {
          columns = new string[r.FieldCount];
          for (int i = 0; i < r.FieldCount; i++) columns[i] = r.GetName(i);
        }
        return data;
      }))
      {
        // Columns are created only once, on the first streamed row, so every later row must have
        // the same field count.
        if (columns != null && dt1.Columns.Count == 0)
          foreach (var n in columns) dt1.Columns.Add(n);
        dt1.Rows.Add(row);
      }
      // add the cost centre column for acctransaction rows
      await PelbeVanPrintHelper.EnrichAcctransactionCostCentreAsync(dt1);
      return dt1;
    }

    /// <summary>
    /// Runs the report under the render gate, because PrintReportCore writes the shared print-table
    /// list.
    /// </summary>
    public static Task PrintReport(string sql, string jsonFileName, bool print)
        => RunUnderRenderGate(() => PrintReportCore(sql, jsonFileName, print));

    private static async Task PrintReportCore(string sql, string jsonFileName, bool print)
    {
      try
      {
        // PrintBulid - _PrintDataTablelList: long-lived static singleton — DISPOSE before replacing
        PrintDesignModel._PrintDataTablelList.Dispose();
        // Loads the report rows before the template is read. An empty result skips the template
        // and prints nothing.
        var dt1 = await LoadPrintTableAsync(sql);
        if (dt1 != null)
        {
          // Printer is reassigned below: print = true uses BillPrinter1, and print = false passes
          // the literal name "Save as PDF" in place of a physical printer.
          string Printer = SettingsModel._PelbevanSet.BillPrinter1;
          if (dt1.Rows.Count != 0)
          {
            string jsonx = await PelbeVanPrintHelper.GetPrintData(jsonFileName);
            if (print) Printer = SettingsModel._PelbevanSet.BillPrinter1;
            else Printer = "Save as PDF";
            // Only the "document" print method renders. With any other PrintMethod, data and
            // template are loaded but nothing is produced.
            if (SettingsModel._PelbevanSet.PrintMethod == "document")
              await PrintCommonDocAsync(jsonx, Printer, dt1, false);
          }
        }
      }
      catch (Exception ex)
      {
        // Any failure, including a missing template or a bad query, is shown to the user rather
        // than thrown to the caller.
        MessageBox2.GetService().ShowE(ex.Message, "Print Error", 2);
      }
    }

    /// <summary>
    /// Main print method - builds the PDF document and prints it
    /// </summary>
    /// <param name="jsonx">JSON template</param>
    /// <param name="Printer">Printer name</param>
    /// <param name="dt1">Main data table</param>
    /// <param name="Nprint">If true, only save PDF without printing (preview)</param>
    /// <returns>True if print succeeded</returns>
    public static Task<bool> PrintDocAllAsync(string jsonx, string Printer,
        DataTable? dt1 = null, bool Nprint = false,
        DataTable? dt2 = null, DataTable? dt3 = null,
        DataTable? dt4 = null,
        List<byte[]>? captureSink = null)
        => RunUnderRenderGate(() => PrintDocAllCoreAsync(jsonx, Printer, dt1, Nprint, dt2, dt3, dt4, captureSink));

    private static async Task<bool> PrintDocAllCoreAsync(string jsonx, string Printer,
        DataTable? dt1, bool Nprint, DataTable? dt2, DataTable? dt3,
        DataTable? dt4, List<byte[]>? captureSink)
    {
      // Stays false unless PDF bytes are produced, and a false result at the end sends the same
      // arguments to the legacy renderer.
      bool ret = false;

      try
      {
        // Invalid template JSON skips the builder entirely. ret stays false, so the legacy method
        // is still tried with the same arguments.
        if (ZendeRixHelper.IsValidJson(jsonx))
        {
          // Only non-null tables overwrite the shared list. Callers that already loaded data into
          // it (for example through LoadSalesDt) pass null here so their tables are kept.
          if (dt1 != null) _PrintDataTablelList.dt1 = dt1;
          if (dt2 != null) _PrintDataTablelList.dt2 = dt2;
          if (dt3 != null) _PrintDataTablelList.dt3 = dt3;
          if (dt4 != null) _PrintDataTablelList.dt4 = dt4;

          try
          {
            // Printer may hold several comma-separated targets.
            var printerList = (Printer ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // PDF output for preview-only, or when every target is a "Save as PDF" printer.
            PrintDocumentBuilder.PdfOutput.Value = Nprint
                || printerList.Length != 0
                && printerList.All(PrinterHelper.IsPdfSavePrinter);

            // PdfOutput rule traced: && binds before ||, so the value is Nprint || (at least one
            // target && every target is a PDF-save printer). An empty Printer gives an empty list,
            // so PdfOutput equals Nprint. CreatePdfDocument returns the bytes together with the
            // deserialized template model used for printing.
            var (pdfBytes, printModelList) = await PrintDocumentBuilder.CreatePdfDocument(jsonx);

            // Null or empty bytes take the else branch, and ret = false then triggers the legacy
            // fallback below.
            if (pdfBytes != null && pdfBytes.Any())
            {
              // Capture the rendered bytes when a sink is given
              if (captureSink != null)
                lock (captureSink) captureSink.Add(pdfBytes);

              if (!Nprint)
              {
                // The whole comma-separated Printer string is passed as is, with the template's
                // model list. Preview (Nprint) only renders and captures.
                PrintBulid2.GetService().PrintPDFBytes(pdfBytes, Printer, printModelList);
              }

              // Convert to base64 for email/WhatsApp if needed
              if (SettingsModel._PelbevanSet.Whatsapp || SettingsModel._PelbevanSet.EmailEnable)
              {
                // The base64 copy is stored on the shared list only when WhatsApp or email sending
                // is enabled, so it holds the most recent render.
                _PrintDataTablelList.SigBase64 = Convert.ToBase64String(pdfBytes);
              }

              ret = true;
            }
            else
            {
              ret = false;
            }
          }
          catch (Exception)
          {
            // Builder or printing errors are swallowed here. The legacy path below then gets one
            // more try, so a failure is not reported twice.
            ret = false;
          }
        }
      }
      catch (Exception ex)
      {
        // Only failures outside the inner try reach this handler, such as the JSON check or the
        // table assignments.
        MessageBox2.GetService().ShowE(ex.Message, "PrintDocAllAsync", 2);
        ret = false;
      }

      // Fallback to legacy method when bytes were not produced
      if (ret == false)
        ret = await PrintBulid2.GetService().PrintDocAllAsync_OLDMETHOD(jsonx, Printer, dt1, Nprint, dt2, dt3, dt4);

      // True when either the new builder produced bytes or the legacy method reported success.
      return ret;
    }

    /// <summary>
    /// Render a bill for the selected invoice through the configured bill format and return the full
    /// PDF. Reuses the sales-print render path (<c>LoadSalesDt</c> + template pass); eager in-memory bytes.
    /// Returns null on any failure.
    /// </summary>
    public static async Task<byte[]?> GeneratePdfBytesAsync(string billFormat, string table, string invoiceNo)
        => await GeneratePdfBytesAsync(billFormat, table, invoiceNo, null, true);

    /// <summary>Render a Stickers/barcode JSON template through the document builder.
    /// No printer/file side effect: the caller owns storage and replacement.</summary>
    public static async Task<bool> RenderBarcodeAsync(string template,
        ObservableCollection<BarcodeSingle> labels, PrintDocumentBuilder.RasterCapture raster)
        => await RunUnderRenderGate(async () =>
        {
            // try/finally ensures the sticker data is released even when the template is invalid
            // or rendering throws.
            try
            {
                // PrintBulid/RenderBarcodeAsync: long-lived static singleton — DISPOSE before replacing
                _PrintDataTablelList.Dispose();
                // Converts the label collection into stickerDt, the table the barcode template
                // reads.
                _PrintDataTablelList.stickerDt = ZendeRixHelper.ToDataTablex1(labels);
                // Resets the horizontal cursor and last Y position so the first label is laid out
                // from the top-left, whatever the previous render left behind.
                PrintDataModel.cx = 0;
                PrintDesignModel.LastY1 = 0;
                // template is a template file name here, not JSON. OpenTemplateJson returns "" for
                // a blank name, and the next line then returns false.
                string printData = await OpenTemplateJson(template);
                if (!ZendeRixHelper.IsValidJson(printData)) return false;
                // The raster capture is pushed only for this scope. FinishRaster runs inside it so
                // the last page is collected before the capture is popped.
                using (PrintDocumentBuilder.PushRasterCapture(raster))
                {
                    await PrintDocumentBuilder.CreateBarcodePdfDocument(printData);
                    PrintDocumentBuilder.FinishRaster();
                }
                // True means a render pass ran, not that any page was produced. The caller
                // inspects raster for pages.
                return true;
            }
            finally { try { _PrintDataTablelList.Dispose(); } catch { } }
        });

    /// <summary>Expand the label grid (two per block when the two-label setting is enabled)
    /// and build one label text block per entry.</summary>
    public static List<string> BuildPrnBlocks(IReadOnlyList<BarcodeSingle> labels)
    {
      // With BarTwoLable on, consecutive labels are paired by advancing i an extra step. 5 labels
      // give blocks (1,2), (3,4) and (5, none), so 3 blocks. With the setting off, 5 labels give 5
      // single blocks.
      List<string> blocks = new();
      for (int i = 0; i < labels.Count; i++)
      {
        BarcodeSingle first = labels[i];
        BarcodeSingle? second = null;
        if (SettingsModel._PelbevanSet.BarTwoLable && i + 1 < labels.Count)
          second = labels[++i];
        blocks.Add(PrnTemplateHelper.BuildLabelBlock(first, second));
      }
      return blocks;
    }

    /// <summary>Shared host for template renders that feed their own DataTables.
    /// Seeds <paramref name="dt1"/>/<paramref name="dt2"/>/<paramref name="dt4"/> (+ the resets
    /// CreatePdfDocument relies on); <paramref name="seed"/> adds any host-specific wiring
    /// BEFORE the template pass. With <paramref name="raster"/> the pages are also captured as images.</summary>
    public static async Task<byte[]?> RenderTablesPdfAsync(string templateJson,
        DataTable dt1, DataTable? dt2 = null, DataTable? dt4 = null,
        PrintDocumentBuilder.RasterCapture? raster = null,
        Action? seed = null)
    {
      // The template is checked before the gate is taken, so invalid JSON returns null without
      // waiting behind other renders.
      if (!ZendeRixHelper.IsValidJson(templateJson)) return null;
      return await RunUnderRenderGate(async () =>
      {
        try
        {
          // PrintBulid/RenderTablesPdfAsync: long-lived static singleton — DISPOSE before replacing
          _PrintDataTablelList.Dispose();
          // dt1 is always set. dt2 and dt4 are set only when given, and dt3 stays as Dispose left
          // it.
          _PrintDataTablelList.dt1 = dt1;
          if (dt2 != null) _PrintDataTablelList.dt2 = dt2;
          if (dt4 != null) _PrintDataTablelList.dt4 = dt4;

          // seed runs after the tables are in place but before the cursor reset below, so any cx
          // or LastY1 change made by seed is overwritten.
          seed?.Invoke();

          PrintDataModel.cx = 0;
          PrintDesignModel.LastY1 = 0;
          // PDF output is used only when no raster capture is requested. A raster render instead
          // collects page images.
          PrintDocumentBuilder.PdfOutput.Value = raster == null;

          if (raster == null)
          {
            var (pdfBytes, _) = await PrintDocumentBuilder.CreatePdfDocument(templateJson);
            return pdfBytes;
          }
          // The capture is popped when the lambda returns, after FinishRaster has flushed the last
          // page.
          using var _raster = PrintDocumentBuilder.PushRasterCapture(raster);
          var (rasterBytes, _) = await PrintDocumentBuilder.CreatePdfDocument(templateJson);
          PrintDocumentBuilder.FinishRaster();
          return rasterBytes;
        }
        finally { try { _PrintDataTablelList.Dispose(); } catch { } }
      });
    }

    /// <summary>Bill render for the reports render/export hosts: sales load,
    /// OrderT.BookingNote override, blank-format fallback. Billers must be loaded first;
    /// this method does not load them.</summary>
    public static async Task<byte[]?> RenderBillPdfAsync(string billFormat, string table, string invoiceNo,
        PrintDocumentBuilder.RasterCapture? raster = null, string? lineFilter = null, string? bookingNote = null)
        => await RunUnderRenderGate(async () =>
        {
          // The finally block disposes the shared tables on every path, including the null returns
          // for an invalid template.
          try
          {
            // PrintBulid/RenderBillPdfAsync: long-lived static singleton — DISPOSE before replacing
            _PrintDataTablelList.Dispose();
            // Fills the shared list with the invoice's sales data. lineFilter narrows which lines
            // are loaded. Billers are not loaded here.
            await _PrintDataTablelList.sales.LoadSalesDt(table, invoiceNo, false, lineFilter);
            // A non-null bookingNote replaces the stored note, and "" clears it. null keeps the
            // stored value. The override needs an order packet to be loaded.
            if (bookingNote != null && _PrintDataTablelList._OrderT != null)
              _PrintDataTablelList._OrderT.BookingNote = bookingNote;
            // A blank format falls back to the first configured bill format.
            if (string.IsNullOrEmpty(billFormat)) billFormat = SettingsModel._PelbevanSet.billform1;
            PrintDataModel.cx = 0;
            PrintDesignModel.LastY1 = 0;
            PrintDocumentBuilder.PdfOutput.Value = raster == null;
            string printData = await OpenTemplateJson(billFormat);
            // An unreadable or invalid template returns null. The finally block still disposes the
            // loaded tables.
            if (!ZendeRixHelper.IsValidJson(printData)) return null;
            if (raster == null)
            {
              var (pdfBytes, _) = await PrintDocumentBuilder.CreatePdfDocument(printData);
              return pdfBytes;
            }
            using var _raster = PrintDocumentBuilder.PushRasterCapture(raster);
            var (rasterBytes, _) = await PrintDocumentBuilder.CreatePdfDocument(printData);
            PrintDocumentBuilder.FinishRaster();
            return rasterBytes;
          }
          finally { try { _PrintDataTablelList.Dispose(); } catch { } }
        });

    /// <summary>
    /// Gated, because GeneratePdfBytesCoreAsync disposes and refills the shared list.
    /// </summary>
    public static Task<byte[]?> GeneratePdfBytesAsync(string billFormat, string table, string invoiceNo,
        string? templateJson, bool loadBiller)
        => RunUnderRenderGate(() => GeneratePdfBytesCoreAsync(billFormat, table, invoiceNo, templateJson, loadBiller));

    private static async Task<byte[]?> GeneratePdfBytesCoreAsync(string billFormat, string table, string invoiceNo,
        string? templateJson, bool loadBiller)
    {
      try
      {
        // PrintBulid/GeneratePdfBytesAsync: long-lived static singleton — DISPOSE before replacing
        _PrintDataTablelList.Dispose();    // drop any previous render's data tables first
        // Bulk callers pass false after loading billers once per batch. Single renders load them
        // here.
        if (loadBiller)
          await PelbeVanInvoiceHelper.LoadAllBiller();
        // Loads the invoice into the shared list with printerd false and no line filter.
        await _PrintDataTablelList.sales.LoadSalesDt(table, invoiceNo, false);
        if (string.IsNullOrEmpty(billFormat))
          billFormat = SettingsModel._PelbevanSet.billform1;

        PrintDataModel.cx = 0;
        PrintDocumentBuilder.PdfOutput.Value = true;      // render to in-memory bytes for the viewer / email / WhatsApp

        // A non-null templateJson, even "", is used as given, so bulk renders skip re-reading the
        // template file for every invoice.
        var printData = templateJson ?? await OpenTemplateJson(billFormat);
        if (!ZendeRixHelper.IsValidJson(printData)) return null;

        // The template model returned next to the bytes is discarded. Only the PDF bytes are
        // returned.
        var (pdfBytes, _) = await PrintDocumentBuilder.CreatePdfDocument(printData);
        return pdfBytes;
      }
      // Out of memory is rethrown so a batch caller can react to it instead of silently skipping the bill.
      catch (OutOfMemoryException) { throw; }
      catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "GeneratePdfBytesAsync"); return null; }
      finally
      {
        // Free the data tables on success and failure alike.
        try { _PrintDataTablelList.Dispose(); } catch { }
      }
    }

    /// <summary>
    /// Sends a batch of invoices to physical printers one by one, and/or saves them as one merged
    /// PDF when a PDF-save printer is listed. Returns how many invoices were produced.
    /// </summary>
    public static async Task<int> BulkPrintCoreBillsAsync(string billFormat, string printer,
        IEnumerable<(string table, string invoiceNo)> invoices)
        {
            // Entries with blank invoice numbers are dropped. A null sequence becomes an empty
            // list and returns 0 without any prompt.
            var invoiceList = invoices?.Where(x => !string.IsNullOrWhiteSpace(x.invoiceNo)).ToList()
                ?? new List<(string table, string invoiceNo)>();
            if (invoiceList.Count == 0)
                return 0;

            if (string.IsNullOrEmpty(billFormat))
                billFormat = SettingsModel._PelbevanSet.billform1;

            await PelbeVanInvoiceHelper.LoadAllBiller();      // load billers once for this batch (the renders below skip it)

            // Deserialize the template once for the whole batch.
            PrintDesignModel.PrintModelList printModelList = null!;
            // The template is read and deserialized once. printModelList stays null when the
            // template is invalid, and templateJson becomes "" so each render returns null.
            string templateJson = await OpenTemplateJson(billFormat);
            if (ZendeRixHelper.IsValidJson(templateJson))
                printModelList = JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(templateJson)!;
            else templateJson = string.Empty;                 // invalid template → per-render path surfaces the error

            // Example, with P a name that PrinterHelper.IsPdfSavePrinter accepts: "P, A, B" splits
            // to P, A and B. saveAsPdf becomes true and physicalPrinterArg becomes "A,B".
            var printers = (printer ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // When splitting leaves no entries but the argument still has text (only commas, for
            // example), the trimmed argument itself becomes the single entry.
            if (printers.Count == 0 && !string.IsNullOrWhiteSpace(printer))
                printers.Add(printer.Trim());

            bool saveAsPdf = printers.Any(PrinterHelper.IsPdfSavePrinter);
            var physicalPrinters = printers.Where(p => !PrinterHelper.IsPdfSavePrinter(p)).ToList();
            string physicalPrinterArg = string.Join(",", physicalPrinters);

            string? savePath = null;
            if (saveAsPdf)
            {
                // Asks for one output file, suggesting a timestamped name. Cancelling returns a
                // blank path, which turns PDF saving off while physical printing still goes ahead.
                savePath = await PelbeVanHelper2.GetService().OpenSaveFileDialog("PDF |*.pdf",
                    $"PelbeVan_Bulk_{DateTime.Now:yyyyMMdd_HHmmss}");
                if (string.IsNullOrWhiteSpace(savePath))
                {
                    saveAsPdf = false;
                }
                else if (!savePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // The .pdf extension is appended when missing, compared case-insensitively.
                    savePath += ".pdf";
                }
            }

            // Nothing to do, for example when the dialog was cancelled and no physical printer is
            // listed. Returns 0.
            if (!saveAsPdf && physicalPrinters.Count == 0)
                return 0;

            int printed = 0;

            if (saveAsPdf && !string.IsNullOrWhiteSpace(savePath))
                printed = await BulkSaveAsSinglePdfAsync(billFormat, templateJson, invoiceList, savePath);

            if (physicalPrinters.Count > 0)
            {
                int physicalPrinted = await BulkPrintToPrintersOneByOneAsync(
                    billFormat, templateJson, physicalPrinterArg, invoiceList, printModelList);
                // When both outputs run over the same invoices, the larger count is reported, not
                // the sum. 10 saved and 9 printed returns 10.
                printed = saveAsPdf ? Math.Max(printed, physicalPrinted) : physicalPrinted;
            }

            return printed;
        }

        private static async Task<int> BulkSaveAsSinglePdfAsync(
            string billFormat, string templateJson,
            List<(string table, string invoiceNo)> invoiceList, string savePath)
        {
            // Chunking: save a part every 8 invoices (bounded memory) → merge the parts at the end.
            string tempDir = Path.Combine(Path.GetTempPath(), "PelbeVanBulk_" + Guid.NewGuid().ToString("N"));
            // A fresh temp folder per call holds the part files. The finally block deletes it with
            // its contents.
            Directory.CreateDirectory(tempDir);
            var partFiles = new List<string>();
            int printed = 0;
            try
            {
                // One builder accumulates pages. SaveAndReset writes its pages to a part file and
                // empties it so memory stays bounded.
                using var builder = new PdfMergeHelper.Builder();                // Save as PDF archive — one section per invoice
                foreach (var inv in invoiceList)
                {
                    string table = inv.table;
                    string invoiceNo = inv.invoiceNo;
                    // A blank table name defaults to "sales_items".
                    string resolvedTable = string.IsNullOrEmpty(table) ? "sales_items" : table;
                    byte[]? pdfBytes = null;
                    try
                    {
                        pdfBytes = await GeneratePdfBytesAsync(billFormat, resolvedTable, invoiceNo, templateJson, false);   // loadBiller:false — LoadAllBiller hoisted to batch top
                        // Empty renders are skipped without counting, and the continue still runs
                        // the clean-up at the end of the loop body.
                        if (pdfBytes == null || pdfBytes.Length <= 0) continue;
                        builder.Append(pdfBytes);
                        pdfBytes = null;                                 // drop our ref so the bytes can be reclaimed
                        // printed counts only appended invoices. Every 8th success flushes a part:
                        // after invoices 8 and 16 the files part_0000.pdf and part_0001.pdf exist.
                        if (++printed % 8 == 0 && builder.PageCount > 0)
                        {
                            // The part index is the current part count, zero-padded to four
                            // digits, so names sort in append order.
                            string partPath = Path.Combine(tempDir, $"part_{partFiles.Count:D4}.pdf");
                            builder.SaveAndReset(partPath);              // flush the accumulated pages, free the working set
                            partFiles.Add(partPath);
                            ReclaimBulkPrintMemory();
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                        // append/render OOM — flush what we have, reclaim, and try this invoice once more.
                        if (builder.PageCount > 0)
                        {
                            string partPath = Path.Combine(tempDir, $"part_{partFiles.Count:D4}.pdf");
                            builder.SaveAndReset(partPath);
                            partFiles.Add(partPath);
                        }
                        ReclaimBulkPrintMemory();
                        // If Append threw after a successful render, pdfBytes still holds that
                        // render, and ??= reuses it instead of rendering the invoice again.
                        try
                        {
                            pdfBytes ??= await GeneratePdfBytesAsync(billFormat, resolvedTable, invoiceNo, templateJson, false);
                            if (pdfBytes != null && pdfBytes.Length > 0)
                            {
                                builder.Append(pdfBytes);
                                printed++;
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            // A second out-of-memory for the same invoice skips it. It is logged
                            // and not counted.
                            MessageBox2.GetService().Debug("Skipped invoice " + invoiceNo +
                                " during bulk PDF save (out of memory).", "BulkSaveAsSinglePdfAsync");
                            ReclaimBulkPrintMemory();
                        }
                    }
                    // Drops the reference on every path, including after the catch block.
                    pdfBytes = null;                                     // drop the invoice bytes now, not at next GC
                }

                if (builder.PageCount > 0)
                {
                    // No parts were written, so the whole batch fits in this builder and is saved
                    // straight to the chosen file.
                    if (partFiles.Count == 0)
                    {
                        builder.Save(savePath);                            // small batch — everything is in this one section
                        return printed;
                    }
                    // Otherwise the remaining pages become the last part so the merge sees every
                    // invoice in order.
                    string lastPart = Path.Combine(tempDir, $"part_{partFiles.Count:D4}.pdf");
                    builder.SaveAndReset(lastPart);                      // flush the trailing invoices as the final part
                    partFiles.Add(lastPart);
                }

                // Merges the parts in list order into the chosen file. A failed merge returns 0
                // even though invoices were rendered. With no pages and no parts, no file is
                // written.
                if (partFiles.Count > 0)
                {
                    ReclaimBulkPrintMemory();                            // free memory before the merge
                    if (!PdfMergeHelper.MergeFilesToFile(partFiles, savePath))
                        return 0;
                }
                return printed;
            }
            finally
            {
                // Temp clean-up errors are ignored so they cannot hide the result.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                ReclaimBulkPrintMemory();
            }
        }
    
        /// <summary>
        /// Prints a bill from in-memory invoice data. Remote targets are queued on the print
        /// server, and everything else renders locally under the caller's gate lease.
        /// </summary>
        static async Task<bool> PrintCoreBillCore(string Billformat, PrintTargetModel printer, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx, bool Nprint, bool printerd, string forcePrinterName) {
            // A missing target becomes an empty PrintTargetModel, which is not remote and has no
            // name.
            if (printer == null) { printer = new PrintTargetModel(); }
            if (string.IsNullOrEmpty(printer.BillFormat)) { printer.BillFormat = Billformat; }
            try {
                string json, Printerx;
                // Remote routing is skipped when a printer name is forced or when only previewing.
                // Both always render locally.
                if (string.IsNullOrEmpty(forcePrinterName) && !Nprint) {
                    // The routed id comes from the target's PrinterConfigId when it is set, else
                    // from the matching bill or estimate printer slot's remote id.
                    bool isRemotePrinter = IsConfiguredRemotePrinter(printer);
                    int routedPrinterId = isRemotePrinter ? ResolveRemotePrinterId(printer) : 0;
                    if (isRemotePrinter) {
                        // Without a configured id, an order PrintID above 0 replaces the
                        // name-matched id.
                        if (!printer.PrinterConfigId.HasValue || printer.PrinterConfigId.Value <= 0) {
                            if (_InvoiceDtx?.Orderx != null && _InvoiceDtx.Orderx.PrintID > 0) { routedPrinterId = _InvoiceDtx.Orderx.PrintID; }
                        }
                    }
                    if (isRemotePrinter) {
                        if (routedPrinterId > 0) {
                            // Reads the invoice type from the invoice's own table, with backticks
                            // doubled in the table name. The job is queued as "Bill" and no local
                            // render happens.
                            string invoType = await PelbeVanDb.MySQLStringAsync("SELECT `invoicetype` FROM `" + (_InvoiceDtx.Table ?? "").Replace("`", "``") + "` WHERE `InvoiceNo`='" + PelbeVanDb.MEs(Convert.ToString(_InvoiceDtx.InvoiceNo) ?? "") + "' LIMIT 1;", "");
                            await PrintQueueHelper.EnqueueAsync(routedPrinterId, "Bill", _InvoiceDtx.Table, _InvoiceDtx.InvoiceNo, Billformat, "", invoType ?? "", "");
                            return true;
                        }
                        // Remote but no usable id: the user is told where to assign one, and false
                        // is returned without printing.
                        MessageBox2.GetService().ShowE("\"" + printer.PrinterName + "\" is marked Remote but no remote printer is assigned to it in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck Remote to print locally again.", "Network Print Server");
                        return false;
                    }
                }
                // Local path: clears the shared list, loads billers, fills sales data from the
                // in-memory invoice and resets the cursor.
                PrintDesignModel._PrintDataTablelList.Dispose();
                await PelbeVanInvoiceHelper.LoadAllBiller();
                await PrintDesignModel._PrintDataTablelList.sales.LoadSalesDt(_InvoiceDtx, printerd);
                PrintDataModel.cx = 0;
                json = await OpenTemplateJson(Billformat);
                Printerx = !string.IsNullOrEmpty(forcePrinterName) ? forcePrinterName : printer.PrinterName;
                // Renders only with the "document" method. true is returned whatever
                // PrintDocAllAsync reports.
                if (SettingsModel._PelbevanSet.PrintMethod == "document") { await PrintDocAllAsync(json, Printerx, null, Nprint); }
                return true;
            } catch (Exception ex) {
                MessageBox2.GetService().ShowE(ex.Message, "Invoice Template PrintCoreBill 2");
                return false;
            }
        }

        /// <summary>
        /// Collapses purchase lines of one variant group into the group's first row. Example: rows
        /// A (Qty 2) and B (Qty 1) share VariantGroup "G" and uid "7", each with VGroupCode "V1"
        /// and VGroupName "Size". Qty becomes 3, Name "Shirt" becomes "Shirt (V1 -V1|Size x2, V1
        /// -V1|Size x1)", and row B is removed.
        /// </summary>
        private static void MergeVariantGroupRows(System.Data.DataTable dt) {
            // Needs at least two rows and a VariantGroup column. Otherwise the table is left
            // unchanged.
            if (dt == null || dt.Rows.Count < 2 || !dt.Columns.Contains("VariantGroup")) return;
            var groups = new Dictionary<string, List<System.Data.DataRow>>();
            foreach (System.Data.DataRow r in dt.Rows) {
                string pg = r["VariantGroup"]?.ToString() ?? "";
                if (!string.IsNullOrEmpty(pg)) {
                    // The key joins the group with the item uid, so rows of one group but
                    // different items stay separate. Rows with an empty group are never merged.
                    string gk = pg + "|" + (dt.Columns.Contains("uid") ? r["uid"]?.ToString() : "");
                    if (!groups.TryGetValue(gk, out var l)) groups[gk] = l = new List<System.Data.DataRow>();
                    l.Add(r);
                }
            }
            // Quantity and money columns summed into the surviving row. Columns missing from the
            // table are skipped.
            var sumCols = new[] { "Qty", "free", "TotalPrice", "itemDiscount", "Taxable", "TaxAmt", "TaxAmount", "SGST", "CGST", "IGST" };
            foreach (var grp in groups.Values) {
                // Single-row groups are left unchanged.
                if (grp.Count < 2) continue;
                System.Data.DataRow first = grp[0];
                var parts = new List<string>();
                // Within a group, rows are subgrouped by "VGroupCode|VGroupName", and that string
                // becomes the label suffix.
                foreach (var vg in grp.GroupBy(r => (r.Table.Columns.Contains("VGroupCode") ? r["VGroupCode"]?.ToString() ?? "" : "") + "|" + (r.Table.Columns.Contains("VGroupName") ? r["VGroupName"]?.ToString() ?? "" : ""))) {
                    var sub = vg.ToList();
                    // A subgroup of several rows whose Qty text has no nonzero digit (all zero,
                    // such as "0" or "0.00") is listed by names: "Cheese, Olive -C1|Extra". Any
                    // other subgroup lists each row as code, label and absolute quantity.
                    if (sub.Count > 1 && sub.All(r => !r["Qty"].ToString().Any(ch => char.IsAsciiDigit(ch) && ch != '0'))) {
                        parts.Add(string.Join(", ", sub.Select(r => r["Name"].ToString())) + " -" + vg.Key);
                    } else {
                        foreach (var r in sub) {
                            string vc = r.Table.Columns.Contains("VGroupCode") ? r["VGroupCode"]?.ToString() ?? "" : "";
                            string vName = vc.Length > 0 ? vc + " -" + vg.Key : vg.Key;
                            // Quantity is printed as an absolute value using the table's locale,
                            // so -2 shows as "x2".
                            parts.Add(vName + " x" + Math.Abs(MathHelper.ToDouble(r, "Qty")).ToString(dt.Locale));
                        }
                    }
                }
                string desc = string.Join(", ", parts.Where(l => !string.IsNullOrWhiteSpace(l)));
                // Sums are written back as strings formatted with the table locale.
                foreach (var col in sumCols) if (first.Table.Columns.Contains(col)) first[col] = grp.Sum(r => MathHelper.ToDouble(r, col)).ToString(first.Table.Locale);
                // The description is appended only to Itemname or Name values that are non-empty.
                if (desc.Length > 0) foreach (var nc in new[] { "Itemname", "Name" }) if (dt.Columns.Contains(nc) && (first[nc]?.ToString() ?? "").Length > 0) first[nc] = (first[nc]?.ToString() ?? "") + " (" + desc + ")";
                // Rows after the first are removed, so the merged line keeps the first row's
                // position.
                for (int ii = 1; ii < grp.Count; ii++) dt.Rows.Remove(grp[ii]);
            }
        }

        /// <summary>
        /// Gated, because the core writes dt1 to dt4 and the order packets of the shared list.
        /// </summary>
        public static Task PrintPurchaseBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false) {
            return RunUnderRenderGate(() => PrintPurchaseBillCore(Billformat, PrinterNamex, table, invoiceno, Nprint, printerd));
        }

        private static async Task PrintPurchaseBillCore(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint, bool printerd) {
            // The shared list is cleared before the try, so the clearing happens even when loading
            // fails.
            PrintDesignModel._PrintDataTablelList.Dispose();
            try {
                var data = await LoadPurchaseBillPrintDataAsync(table, invoiceno);
                // No inventory lines: the user is notified and nothing is printed.
                if (data is null) { MessageBox2.GetService().ShowN("No inventory lines found for this bill.", "Print PDF"); MessageBox2.GetService().Debug("No inventory lines found for this bill.", "Print PDF 3"); return; }
                PrintDataModel.cx = 0;
                PrintDesignModel._PrintDataTablelList.dt1 = data.Dt1; PrintDesignModel._PrintDataTablelList.dt2 = data.Dt2; PrintDesignModel._PrintDataTablelList.dt3 = data.Dt3; PrintDesignModel._PrintDataTablelList.dt4 = data.Dt4;
                // Publishes shipment, address, order and coupon packets after the tables so the
                // template can read them.
                ApplyPurchaseBillMore(data.More);
                var printjson = await PelbeVanPrintHelper.GetPrintData(Billformat);
                // A missing or invalid template stops here with a message instead of falling into
                // the legacy renderer.
                if (string.IsNullOrWhiteSpace(printjson) || !ZendeRixHelper.IsValidJson(printjson)) { MessageBox2.GetService().ShowE($"Print template '{Billformat}' was not found.", "Print PDF"); MessageBox2.GetService().Debug($"Print template '{Billformat}' was not found.", "Print PDF 1"); return; }
                if (!await PrintDocAllAsync(printjson, PrinterNamex, null, Nprint)) { MessageBox2.GetService().ShowE("Could not generate the purchase PDF.", "Print PDF"); MessageBox2.GetService().Debug("Could not generate the purchase PDF.", "Print PDF 2"); return; }
            } catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "Print PDF"); MessageBox2.GetService().Debug(ex.Message, "Print PDF 4"); }
        }

        /// <summary>
        /// Replaces only dt3 and the order and shipment packets. dt1, dt2 and dt4 keep whatever was
        /// loaded earlier.
        /// </summary>
        public static void ApplyPurchaseBillExtras(PurchaseBillPrintData data) { PrintDesignModel._PrintDataTablelList.dt3 = data.Dt3; ApplyPurchaseBillMore(data.More); }

        /// <summary>
        /// _Shipment and _OrderT are always replaced, even with null. The address, export, dispatch
        /// and shipping packets are replaced only when present, so otherwise earlier values remain.
        /// </summary>
        public static void ApplyPurchaseBillMore(InvMoreDetails more) {
            if (more is null) return;
            PrintDesignModel._PrintDataTablelList._Shipment = more.Shipmentx;
            if (more.Shipmentx?.Addr is not null) PrintDesignModel._PrintDataTablelList._Addr = more.Shipmentx.Addr;
            if (more.Shipmentx?.exportDetails is not null) PrintDesignModel._PrintDataTablelList._ExportDetails = more.Shipmentx.exportDetails;
            if (more.Shipmentx?.DispatchDtls is not null) PrintDesignModel._PrintDataTablelList._DispatchDetails = more.Shipmentx.DispatchDtls;
            if (more.Shipmentx?.ShippingDtls is not null) PrintDesignModel._PrintDataTablelList._ShippingDtls = more.Shipmentx.ShippingDtls;
            PrintDesignModel._PrintDataTablelList._OrderT = more.Orderx;
            // Coupon syncing and custom table names run after _OrderT is set, because both act on
            // that order object.
            SyncIssuedGroupCouponsForPrint(PrintDesignModel._PrintDataTablelList._OrderT, more);
            ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(PrintDesignModel._PrintDataTablelList._OrderT);
        }

        public static async Task<PurchaseBillPrintData> LoadPurchaseBillPrintDataAsync(string table, string invoiceno) {
            // Escaped once here and then embedded directly in every query below.
            invoiceno = PelbeVanDb.MEs(invoiceno ?? "");
            // Taxable = (buy - buy × Discount%) × (Qty - free). With buy 100, Discount 10, Qty 5
            // and free 1 that is 90 × 4 = 360. Tax is ((buy × (Qty - free)) - itemDiscount) ×
            // Tax%. On same-state lines (intersate = 0) the rounded tax is split equally into SGST
            // and CGST, otherwise it is all IGST. Repeated names from inv.* and it.* are suffixed,
            // for example uid_1.
            var dt1 = await LoadRawTableAsync($"SELECT inv.*, " + $"inv.`moredetails`->>'$.RetInvNo' AS 'RetInvNo', " + $"inv.`moredetails`->>'$.RetBillNo' AS 'RetBillNo', " + $"DATE_FORMAT(inv.`moredetails`->>'$.RetBillDate','%Y-%m-%d') AS 'RetBillDate', " + $"inv.`moredetails`->>'$.VariantGroup' AS 'VariantGroup', inv.`moredetails`->>'$.VCode' AS 'VGroupCode', inv.`moredetails`->>'$.VName' AS 'VGroupName', " + $"((inv.`ItemBuyingPrice` - ((inv.`ItemBuyingPrice`/100) * inv.`Discount`)) * (inv.`Qty` - inv.`free`)) AS 'Taxable', " + $"((( ItemBuyingPrice*(inv.`Qty` - inv.`free`))-(itemDiscount))*Tax/100) AS 'TaxAmt', " + $"((( inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100) AS 'TaxAmount', " + $"if (intersate = 0, ROUND((((inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100))/2,0) AS 'SGST', " + $"if (intersate = 0, ROUND((((inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100))/2,0) AS 'CGST', " + $"if (intersate != 0, ROUND(((( inv.ItemBuyingPrice*((inv.Qty-free)))-(inv.itemDiscount))*inv.Tax/100)),0) AS 'IGST', " + $"it.`porc` AS 'PorcItem', it.`code` AS 'code', it.* FROM inventory inv LEFT OUTER JOIN items it ON it.UID = inv.uid WHERE inv.`InvNo`='{invoiceno}' ", true);
            // Variant rows are merged before the empty check, so merging never drops the bill.
            MergeVariantGroupRows(dt1);
            if (dt1.Rows.Count == 0) return null;
            // Purchase returns look up their moredetails under an empty table key. Other tables
            // use their own name.
            var moreTable = table == "Purchase_Return" ? "" : table;
            double roundoff = 0; string shipCharge = "0"; InvMoreDetails moredetailsx = null;
            var moredetailsJson = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` " + "WHERE `Table`='" + PelbeVanDb.MEs(moreTable) + "' AND `RefNo`='" + invoiceno + "';", "");
            if (ZendeRixHelper.IsValidJson(moredetailsJson)) {
                moredetailsx = JsonConvert.DeserializeObject<InvMoreDetails>(moredetailsJson);
                // The shipment charge is formatted with the invariant culture so it can go
                // straight into SQL.
                shipCharge = (moredetailsx?.Shipmentx?.ShipmentCharge ?? 0).ToString(CultureInfo.InvariantCulture);
                roundoff = moredetailsx?.Shipmentx?.roundoff ?? 0;
                // A zero shipment round-off falls back to the top-level Roundoff field of the same
                // JSON.
                if (roundoff == 0) roundoff = ZendeRixHelper.ToDouble((JObject.Parse(moredetailsJson)["Roundoff"]?.ToString() ?? "0"));
            }
            var roundoffSql = roundoff.ToString(CultureInfo.InvariantCulture);
            // GTotalSumR = ROUND(SUM(TotalPrice) + shipment + round-off, 2). 1000 + 50 - 0.4 gives
            // 1049.6. Round-off is also returned as its own column.
            var dt2 = await LoadRawTableAsync($"SELECT SUM(TotalPrice * Qty) AS 'STotalPrice', " + $"if(intersate = 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100))/2,0) AS 'TotalSGST', " + $"if(intersate = 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100))/2,0) AS 'TotalCGST', " + $"if(intersate != 0, ROUND(SUM(((ItemBuyingPrice*((Qty-free)))-(itemDiscount))*Tax/100)),0) AS 'TotalIGST', " + $"ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax)/100),2) AS 'TaxAmt', " + $"ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax)/100),2) AS 'TaxAmT', " + $"DATE_FORMAT(date,'%Y-%m-%d') AS 'Date', " + $"SUM(Qty) AS 'TQty', " + $"SUM(TotalPrice) AS 'GTotalPrice', " + $"ROUND(SUM(itemDiscount), 2) AS 'TotalDiscound', " + $"SUM(ItemSellingPrice) AS 'TSellingPrice', " + $"ROUND(SUM(TotalPrice) + " + shipCharge + " + " + roundoffSql + ", 2) AS 'GTotalSumR', " + roundoffSql + " AS 'Roundoff', " + $"ROUND(SUM((ItemBuyingPrice*Qty)-itemDiscount),2) AS 'Taxable' FROM inventory WHERE InvNo='{invoiceno}' ", false);
            // dt3 has one column, QRSA, with one row holding the stored QR payload or "".
            var dt3 = new DataTable();
            dt3.Columns.Add("QRSA");
            dt3.Rows.Add((object)(moredetailsx?.Shipmentx?.Zatca?.QrCode ?? ""));
            // The supplier comes from the first line. An empty id becomes "0" before escaping.
            var supplierId = dt1.Rows[0]["SupplierId"].ToString() ?? ""; if (supplierId == "") supplierId = "0"; supplierId = PelbeVanDb.MEs(supplierId);
            var dt4 = new DataTable();
            string[] dt4Columns = null;
            // Maps each supplier row inline. moredetails JSON becomes supplier_moredetails.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync($"SELECT * FROM `supplier` WHERE `SupplierId` = '{supplierId}';", r => new Supplier {
                            SupplierId = r["SupplierId"]?.ToString(),
                            SupplierName = r["Supplier"]?.ToString(),
                            Detail = r["detail"]?.ToString(),
                            ShopAddress = r["ShopAddress"]?.ToString(),
                            ShopName = r["ShopName"]?.ToString(),
                            SupplierEmail = r["SupplierEmail"]?.ToString(),
                            SupplierMob = r["SupplierMob"]?.ToString(),
                            GST = r["GST"]?.ToString(),
                            Opening = r["Opening"] is DBNull ? (double?)null : Convert.ToDouble(r["Opening"], CultureInfo.InvariantCulture),
                            OpeningDate = r["OpeningDate"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["OpeningDate"], CultureInfo.InvariantCulture),
                            Status = r["status"]?.ToString(),
                            Moredetails = JsonConvert.DeserializeObject<ZendeRix.Models.SupplierModel.supplier_moredetails>(r["MoreDetails"]?.ToString() ?? "")
                        })) {
                // Columns are created on the first supplier row, so no supplier leaves dt4 with
                // neither columns nor rows. City and Place are both filled from moredetails.Place.
                if (dt4Columns is null) { dt4Columns = new[]{ "SupplierId","Supplier","detail","ShopAddress","ShopName","SupplierEmail","SupplierMob","GST","Opening","OpeningDate","status","moredetails","Country","Place","City","State","Street","Pincode","BuildingNo" }; foreach (var c in dt4Columns) dt4.Columns.Add(c); }
                var moredetails = row.Moredetails ?? new ZendeRix.Models.SupplierModel.supplier_moredetails();
                var dr = dt4.NewRow(); dr["SupplierId"] = row.SupplierId ?? "0"; dr["Supplier"] = row.SupplierName ?? string.Empty; dr["detail"] = row.Detail ?? string.Empty; dr["ShopAddress"] = row.ShopAddress ?? string.Empty; dr["ShopName"] = row.ShopName ?? string.Empty; dr["SupplierEmail"] = row.SupplierEmail ?? string.Empty; dr["SupplierMob"] = row.SupplierMob ?? string.Empty; dr["GST"] = row.GST ?? string.Empty; dr["Opening"] = row.Opening ?? 0; dr["OpeningDate"] = row.OpeningDate ?? DateTime.MinValue; dr["status"] = row.Status ?? string.Empty; dr["moredetails"] = JsonConvert.SerializeObject(moredetails); dr["Country"] = moredetails.Country ?? string.Empty; dr["Place"] = moredetails.Place ?? string.Empty; dr["City"] = moredetails.Place ?? string.Empty; dr["State"] = moredetails.State ?? string.Empty; dr["Street"] = moredetails.Street ?? string.Empty; dr["Pincode"] = moredetails.Pincode ?? string.Empty; dr["BuildingNo"] = moredetails.BuildingNo ?? string.Empty; dt4.Rows.Add(dr);
            }
            return new PurchaseBillPrintData(dt1, dt2, dt3, dt4, moredetailsx);
        }

        /// <summary>
        /// Gated, because the core fills dt1, dt2 and dt4 of the shared list.
        /// </summary>
        public static Task PrintInventoryBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false) {
            return RunUnderRenderGate(() => PrintInventoryBillCore(Billformat, PrinterNamex, table, invoiceno, Nprint, printerd));
        }

        // Groups the kitchen rows into tickets by route and the level's group values. With explode, a
        // comma-separated route yields one ticket per printer (case-insensitive dedupe); request order is kept.
        private static List<PrintBulid.KotTicket> BuildKotTickets(DataTable grouped, bool routeById, List<(string Key, string Join)> levelKeys, bool explode)
        {
            // Tickets come out in the order their first row appears in the grouped query.
            var result = new List<PrintBulid.KotTicket>();
            var byGroup = new Dictionary<string, PrintBulid.KotTicket>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow grow in grouped.Rows)
            {
                string printerName = grow["Printer"]?.ToString() ?? "";
                string printerId = grow["PrinterID"]?.ToString() ?? "";
                string rawRoute = routeById ? printerId : printerName;
                List<string> tokens;
                if (!explode)
                {
                    tokens = new List<string> { rawRoute };
                }
                else
                {
                    // Example with explode on: "Bar, Grill,bar" gives tokens "Bar" and "Grill". A
                    // route with no usable token still yields one ticket with an empty token.
                    tokens = rawRoute.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (tokens.Count == 0) tokens.Add("");
                }
                foreach (string token in tokens)
                {
                    // The token is part of the group key: a multi-routed line "Printer A,Printer B" explodes
                    // into one ticket per printer and must NOT merge back into one combined ticket.
                    string key = token;
                    // U+001F separates the parts so different values can't run together. With a
                    // Category level, route "3" and category "Bar" give the key "3␟Bar", and keys
                    // are compared case-insensitively.
                    foreach (var lk in levelKeys) key += "\u001F" + (grow[lk.Key]?.ToString());
                    if (byGroup.TryGetValue(key, out var existing))
                    {
                        // A row that falls into an existing ticket adds its (name, id) pair once,
                        // so the ticket's item filter also covers that routing.
                        if (!existing.Sources.Contains((printerName, printerId))) existing.Sources.Add((printerName, printerId));
                        continue;
                    }
                    // The first row of a group represents the ticket. Its level values and invoice
                    // type are what later code reads.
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
            // Builds an OR of exact matches on the resolved name and id, then an AND for each
            // level value. Sources ("Bar","3") and ("Bar,Grill","3,5") select only lines whose
            // resolved routing equals one of those two pairs.
            string sql = " AND (" + string.Join(" OR ",
                ticket.Sources.Select(s => $"({KotPrinterExpression}='{PelbeVanDb.MEs(s.Item1 ?? "")}'" +
                    $" AND {KotPrinterIdExpression}='{PelbeVanDb.MEs(s.Item2 ?? "")}')")) + ") ";
            foreach (var lk in levelKeys)
                sql += $" AND {lk.Join}='{PelbeVanDb.MEs(ticket.Row[lk.Key]?.ToString() ?? "")}' ";
            return sql;
        }


        // Default printer row for unrouted kitchen slips on a remote-print site: the bill's own
        // Orderx.PrintID, else the PrintID stored with the bill, else the configured remote KOT printer id,
        // else -1.
        private static async Task<int> GetKotFallbackPrinterIdAsync(string table, string invoiceno, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            // Returns 0 when KOT printing is local, and callers read 0 as "no fallback". -1 means
            // remote but no printer assigned, which produces the missing-printer message.
            if (!SettingsModel._PelbevanSet.KOTPrinterIsRemote) return 0;
            if (_InvoiceDtx?.Orderx != null && _InvoiceDtx.Orderx.PrintID > 0) return _InvoiceDtx.Orderx.PrintID;
            // Reads Orderx.PrintID from the invoice's own table. Missing or non-numeric values
            // fail TryParse and fall through.
            if (int.TryParse(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Orderx.PrintID')) FROM `{table}` " +
                    $"WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceno ?? "")}' LIMIT 1;", "", false), out int id) && id > 0) return id;
            return SettingsModel._PelbevanSet.KOTPrinterRemoteId > 0 ? SettingsModel._PelbevanSet.KOTPrinterRemoteId : -1;
        }


        // The bill's order type: the in-memory value wins, else the last one stored in moredetails.
        private static async Task<string> GetOrderTypeAsync(string table, string invoiceno, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            // The in-memory order type wins. Otherwise the newest moredetails row for the invoice
            // (highest id) is read.
            string type = _InvoiceDtx?.Orderx?.orderType ?? "";
            if (!string.IsNullOrEmpty(type)) return type;
            try
            {
                // The temporary sales table's details are stored under "sales_items".
                string t = table == "sales_items_temp" ? "sales_items" : table;
                return await PelbeVanDb.MySQLStringAsync(
                    "SELECT JSON_UNQUOTE(JSON_EXTRACT(`MoreDetails`, '$.Orderx.orderType')) FROM `moredetails` " +
                    $"WHERE `Table`='{PelbeVanDb.MEs(t)}' AND `RefNo`='{PelbeVanDb.MEs(invoiceno)}' ORDER BY `id` DESC LIMIT 1;", "", false) ?? "";
            }
            catch { return ""; }
        }


        private static async Task<List<int>> GetOrderTypeKotPrinterIdsAsync(string table, string invoiceno, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            try
            {
                // An empty list means order-type routing is off or not remote, and callers then
                // use other routes.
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
            // Lists the distinct resolved routes of the invoice lines that pass the running or
            // delete filter and are not void-routed.
            var ids = new List<int>();
            bool anyUnrouted = false;
            string sql = $"SELECT DISTINCT {KotPrinterIdExpression} AS 'PrinterID' FROM `{table}` s {KotRoutingJoins} " +
                         $"WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceno)}'" +
                         GetKotSqlLineFilter(table, runningOrder, deleteOrder) +
                         " AND FIND_IN_SET('" + VoidPrinter + "', " + KotPrinterExpression + ") = 0 " +
                         " AND FIND_IN_SET('" + VoidPrinterIdText + "', " + KotPrinterIdExpression + ") = 0 ;";

            await foreach (var raw in PelbeVanDb.MySQLStreamAsync<string>(sql, r => r.IsDBNull("PrinterID") ? "" : r.GetString("PrinterID")))
            {
                bool any = false;
                // A route may be a comma list. Rows "3,5", "5" and "" give ids [3, 5] in
                // first-seen order, with anyUnrouted true because of the empty row.
                foreach (string tok in (raw ?? "").Split(','))
                {
                    if (int.TryParse(tok.Trim(), out int id) && id > 0)
                    {
                        any = true;
                        if (!ids.Contains(id)) ids.Add(id);
                    }
                }
                // A row with no positive numeric token (a name-only route, "", or "0") marks the
                // bill as partly unrouted.
                if (!any) anyUnrouted = true;   // name-only or unrouted line: can't be expressed as a printer id
            }
            return (ids, anyUnrouted);
        }


        //KOT/Kitchen Order Ticket
        //Print KOT before going to printer
        public static async Task<bool> PrintCoreKot(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx = null, string floorPrinter = "", string forcePrinterName = null, string forceInvoiceType = null, bool runningOrderKot = false, bool deleteOrderKot = false, bool firstKot = false, int forcePrinterId = 0, string floorNo = "", bool skipRowCleanup = false, DeviceRenderSink deviceRenderSink = null)
        {
            // RenderGate serialises renders, because all of them fill the shared static
            // PrintDesignModel._PrintDataTablelList. Releasing in finally keeps a failed print
            // from blocking the next one. The gate is taken as a flow lease, so the document
            // render inside (PrintDocAllAsync) runs straight through instead of waiting on it.
            return await RunUnderRenderGate(() => PrintCoreKotCore(table, invoiceno, Billformat, PrinterNamex, Nprint, _InvoiceDtx, firstKot, runningOrderKot, deleteOrderKot, floorPrinter, floorNo, forceInvoiceType, forcePrinterName, forcePrinterId, skipRowCleanup, deviceRenderSink));
        }


        /// <summary>
        /// Day closing summary print: the given tables are loaded into the print data and printed on the
        /// document path.
        /// </summary>
        public static async Task PrintDayClose(string Billformat, string PrinterNamex, DataTable dt, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null, List<DataTable> dtList = null, bool Nprint = false)
        {
            // Clears the shared list and fills it with the caller's tables, including the extra
            // dtList.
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
                // Prints with the "document" method, or whenever Nprint (preview) is requested,
                // whatever the method.
                if (SettingsModel._PelbevanSet.PrintMethod == "document" || Nprint)
                {
                    await PrintDocAllAsync(_Template, PrinterNamex, dt, Nprint, dt2, dt3, dt4);
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user and not rethrown.
                MessageBox2.GetService().ShowE(ex.Message, "PrintDayClose", 2);
            }
        }


        /// <summary>
        /// Bill template with a registration-card template
        /// </summary>
        public static async Task<bool> PrintCoreTemplate(string Billformat, string PrinterNamex, CustRegMain _Regmain, bool Nprint = false, bool printerd = false)
        {
            // Publishes the registration card only when one is given. The shared list is not
            // cleared first, so earlier tables stay visible to the template.
            try
            {
                if (_Regmain != null)
                {
                    PrintDesignModel._PrintDataTablelList._Template = _Regmain;
                }
                string _Billformat = await PelbeVanPrintHelper.GetPrintData(Billformat);
                // Only the "document" method renders. true is returned whether or not anything
                // printed.
                if (SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    await PrintDocAllAsync(_Billformat, PrinterNamex, null, Nprint, null, null, null);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures go to the debug log only and return false.
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template");
                return false;
            }
        }


        // A print target is remote when its IsRemote flag is set; without the flag, when its name matches a
        // bill or estimate printer that is configured as remote.
        private static bool IsConfiguredRemotePrinter(PrintTargetModel printer)
        {
            // An explicit IsRemote value wins either way. false keeps the target local even when
            // its name matches a remote slot.
            if (printer == null) return false;
            if (printer.IsRemote.HasValue) return printer.IsRemote.Value;
            if (string.IsNullOrEmpty(printer.PrinterName)) return false;
            string n = printer.PrinterName;
            // Each slot counts only when both the name matches and that slot's remote flag is set,
            // and later slots are still checked after a non-remote match.
            if (n == SettingsModel._PelbevanSet.BillPrinter1 && SettingsModel._PelbevanSet.BillPrinterIsRemote1) return true;
            if (n == SettingsModel._PelbevanSet.BillPrinter2 && SettingsModel._PelbevanSet.BillPrinterIsRemote2) return true;
            if (n == SettingsModel._PelbevanSet.BillPrinter3 && SettingsModel._PelbevanSet.BillPrinterIsRemote3) return true;
            if (n == SettingsModel._PelbevanSet.BillPrinter4 && SettingsModel._PelbevanSet.BillPrinterIsRemote4) return true;
            if (n == SettingsModel._PelbevanSet.EstimatePrinter && SettingsModel._PelbevanSet.EstimatePrinterIsRemote) return true;
            return false;
        }


        private static int ResolveRemotePrinterId(PrintTargetModel printer)
        {
            // A configured id above 0 wins over any name match.
            if (printer.PrinterConfigId.HasValue && printer.PrinterConfigId.Value > 0)
            {
                return printer.PrinterConfigId.Value;
            }

            // The first name match returns that slot's remote id even if its remote flag is off,
            // so the result can be 0.
            string n = printer.PrinterName;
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
        public static async Task<bool> PrintCoreBill(string Billformat, PrintTargetModel printer, string table, string invoiceno, bool Nprint = false, bool printerd = false, string forcePrinterName = null, string forceInvoiceType = null, DeviceRenderSink deviceRenderSink = null, string lineFilter = null)
        {
            // Gated, because the core disposes and refills the shared list. Nested renders such as
            // PrintDocAllAsync reuse the lease.
            return await RunUnderRenderGate(() => PrintCoreBillCore(Billformat, printer, table, invoiceno, Nprint, printerd, forcePrinterName, forceInvoiceType, deviceRenderSink, lineFilter));
        }


        private static async Task<bool> PrintCoreBillCore(string Billformat, PrintTargetModel printer, string table, string invoiceno, bool Nprint, bool printerd, string forcePrinterName, string forceInvoiceType, DeviceRenderSink deviceRenderSink, string lineFilter)
        {
            // A device render (the rendered PDFs go to deviceRenderSink) always takes the Nprint
            // path, so it is never routed to a remote printer.
            if (deviceRenderSink != null) Nprint = true;
            // A missing target becomes an empty PrintTargetModel, which is not remote and has no
            // name.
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
                // A remote print target queues the bill on its routed printer instead of printing locally;
                // a forced printer name or Nprint always prints locally.
                if (string.IsNullOrEmpty(forcePrinterName) && !Nprint)
                {
                    bool isRemote = IsConfiguredRemotePrinter(printer);
                    int routedPrinterIdX = isRemote ? ResolveRemotePrinterId(printer) : 0;
                    if (isRemote)
                    {
                        // Without a configured id, a PrintID stored with the bill replaces the
                        // name-matched id.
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
                            // The invoice type goes with the queue entry: the forced one, else the
                            // first row's. A missing row gives "".
                            string _bInvType = !string.IsNullOrEmpty(forceInvoiceType) ? forceInvoiceType : await PelbeVanDb.MySQLStringAsync(
                                $"SELECT `invoicetype` FROM `{table}` WHERE `InvoiceNo`='{PelbeVanDb.MEs(invoiceno ?? "")}' LIMIT 1;", "", false);
                            // The job carries the format as given. The blank-format default to
                            // billform1 is applied only on the local path below.
                            await PrintQueueHelper.EnqueueAsync(routedPrinterIdX, "Bill", table, invoiceno, Billformat, "", _bInvType ?? "");
                            return true;
                        }
                        // Remote without a usable id: the user is shown where to assign one, and
                        // nothing prints.
                        MessageBox2.GetService().ShowE("\"" + printer.PrinterName + "\" is marked Remote but no remote printer is assigned to it in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck Remote to print locally again.", "Network Print Server", 2);
                        return false;
                    }
                }

                // Local path: the previous render's tables are dropped before the sales data is
                // loaded.
                PrintDesignModel._PrintDataTablelList.Dispose();

                await PelbeVanInvoiceHelper.LoadAllBiller();
                // Loads the invoice with the optional line filter and forced invoice type into the
                // shared list.
                await PrintDesignModel._PrintDataTablelList.sales.LoadSalesDt(table, invoiceno, printerd, lineFilter, forceInvoiceType);

                if (string.IsNullOrEmpty(Billformat))
                {
                    Billformat = SettingsModel._PelbevanSet.billform1;
                }

                PrintDataModel.cx = 0;

                string _Billformat = await OpenTemplateJson(Billformat);

                var _printerName = !string.IsNullOrEmpty(forcePrinterName) ? forcePrinterName : printer.PrinterName;
                // Device renders always go through the document builder, whatever PrintMethod is
                // set.
                if (deviceRenderSink != null || SettingsModel._PelbevanSet.PrintMethod == "document")
                {
                    await PrintDocAllAsync(_Billformat, _printerName, null, Nprint, null, null, null, deviceRenderSink);
                }
                // Returns true once the local path completes, even if PrintDocAllAsync produced
                // nothing.
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged through Debug only, so the user sees no message.
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintCoreBill");
                return false;
            }
        }


        /// <summary>
        /// Print a bill from its invoice data
        /// </summary>
        public static async Task<bool> PrintCoreBill(string Billformat, PrintTargetModel printer, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx, bool Nprint = false, bool printerd = false, string forcePrinterName = null)
        {
            // Gated overload for bills held in memory rather than loaded by table and number.
            return await RunUnderRenderGate(() => PrintCoreBillCore(Billformat, printer, _InvoiceDtx, Nprint, printerd, forcePrinterName));
        }


        
        private static async Task PrintInventoryBillCore(string Billformat, string PrinterNamex, string table, string invoiceno, Boolean Nprint, Boolean printerd)
	{
		// The shared list is cleared before the try, so it is cleared even if the first query
		// fails.
		ZendeRix.Models.PrintDesignModel._PrintDataTablelList.Dispose();
			try
			{
				// Escaped once and embedded in the queries below.
				invoiceno = PelbeVanDb.MEs(invoiceno ?? "");

				// Bill line-level data: inventory rows joined with the item master.
				var sql = $"SELECT ((inv.TotalPrice * inv.Discount) / 100) AS 'TotalD', inv.Tax AS 'tax', " +
				          $"if(inv.intersate = 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100) / 2, 2), 0) AS 'CGST', " +
				          $"if(inv.intersate = 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100) / 2, 2), 0) AS 'SGST', " +
				          $"if(inv.intersate != 0, ROUND((((inv.ItemBuyingPrice * inv.Qty) - inv.itemDiscount) * inv.Tax / 100), 2), 0) AS 'IGST', " +
				          $"(inv.TotalPrice + ((inv.ItemBuyingPrice * inv.Qty) - (inv.ItemBuyingPrice * inv.Qty * inv.Discount / 100)) * inv.Tax / 100) AS 'TotalW', " +
				          $"it.`porc` AS 'PorcItem', it.`NameAli` AS 'HSN', it.`code` AS 'code', inv.* FROM inventory inv " +
				          $"LEFT OUTER JOIN items it ON it.UID = inv.uid WHERE inv.`InvNo`='{invoiceno}' ";
						// Resets the horizontal layout cursor before the template pass.
						ZendeRix.Models.PrintDataModel.cx = 0;
						var dtl = new DataTable();
						string[] dt1Columns = null;
						// Streams the lines. Repeated column names get _1, _2 suffixes, so a
						// second "Tax" becomes "Tax_1".
						await foreach (var row in PelbeVanDb.MySQLStreamAsync<object[]>(sql, r =>
						{
							if (dt1Columns == null)
							{
								dt1Columns = new string[r.FieldCount];
								for (int i = 0; i < r.FieldCount; i++) dt1Columns[i] = r.GetName(i);
							}
							var values = new object[r.FieldCount];
							r.GetValues(values);
							return values;
						}))
						{
							if (dt1Columns != null && dtl.Columns.Count == 0)
							{
								foreach (string colName in dt1Columns)
								{
									string name = colName;
									int dupIdx = 1;
									while (dtl.Columns.Contains(name)) name = $"{colName}_{dupIdx++}";
									dtl.Columns.Add(name);
								}
							}
							dtl.Rows.Add(row);
						}
						// The freshly built table replaces dt1 only after it is filled.
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1 = dtl;
				
				var dosetable1 = ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1;

				// Bills with no lines only notify the user.
				if (dosetable1.Rows.Count != 0)
				{
					var wwc = ZendeRix.Models.SettingsModel._PelbevanSet;
					var wwc_shopName = wwc.ShopName;
					var wwc_TIN = wwc.TIN;

					// Advance / round-off from the bill's moredetails packet.
					string tablex = table;
					double _advance = 0;
					// "Inventory" bills keep their moredetails under an empty table key.
					if (tablex == "Inventory") tablex = "";
					double roundoff = 0;
					var json2 = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(tablex ?? "") + "' AND `RefNo`='" + invoiceno + "';");
					if (ZendeRixHelper.IsValidJson(json2))
					{
						// Round-off and the stored Total, used here as the advance, come from the
						// inventory packet. Both stay 0 when the JSON is invalid.
						var more = JsonConvert.DeserializeObject<Models.InvetoryModel.InvetoryMore>(json2);
						roundoff = more.Roundoff;
						_advance = more.Total;
					}

					// Supplier ID from the first bill row.
					var supplierId = dosetable1.Rows[0]["SupplierId"].ToString();
					if (supplierId == "") supplierId = "0";
					// A missing cached balance becomes 0.
					var accountBalance = (await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(supplierId, "", "")).GetValueOrDefault();
					supplierId = PelbeVanDb.MEs(supplierId);

					// Bill summary amounts.
					var summarySql = $"SELECT SUM(TotalPrice * Qty) AS 'STotalPrice', SUM(Qty) AS 'TQty', SUM(TotalPrice) AS 'GTotalPrice', SUM(ItemSellingPrice) AS 'TSellingPrice', count(InvId) AS 'ItemCount', "+
				          $"(SUM(TotalPrice) + {roundoff}) AS 'GTotalSumR', "+
				          $"ROUND(SUM((ItemBuyingPrice * Qty) - itemDiscount), 2) AS 'Taxable', "+
				          $"ROUND(SUM((((ItemBuyingPrice * Qty) - itemDiscount) * Tax) / 100), 2) AS 'TaxAmt', "+
				          $"ROUND(SUM((((ItemBuyingPrice * Qty) - itemDiscount) * Tax) / 100), 2) AS 'TaxAmT', "+
				          $"IF(SUM(intersate) = 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100) / 2), 2),'0') AS 'TotalSGST', "+
				          $"IF(SUM(intersate) = 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100) / 2), 2),'0') AS 'TotalCGST', "+
				          $"IF(SUM(intersate) != 0, ROUND(SUM((((ItemBuyingPrice*Qty)-itemDiscount)*Tax/100)), 2), '0') AS 'TotalIGST', "+
				          $"'{_advance}' AS 'Advance', {accountBalance} AS 'AccBal', ROUND({accountBalance} - SUM(TotalPrice)) AS 'Balance1', ROUND(SUM(TotalPrice) - '{_advance}',2) AS 'Balance' FROM inventory WHERE InvNo = '{invoiceno}' ";
					
					var dtl2 = new DataTable();
					string[] dt2Columns = null;
					// dt2 is published before it is filled. It is the same object, so the rows
					// streamed below appear in it.
					ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt2 = dtl2;
					await foreach (var row in PelbeVanDb.MySQLStreamAsync<object[]>(summarySql, r =>
					{
						if (dt2Columns == null)
						{
							dt2Columns = new string[r.FieldCount];
							for (int i = 0; i < r.FieldCount; i++) dt2Columns[i] = r.GetName(i);
						}
						var values = new object[r.FieldCount];
						r.GetValues(values);
						return values;
					}))
					{
						if (dt2Columns != null && dtl2.Columns.Count == 0)
						{
							foreach (var c in dt2Columns) dtl2.Columns.Add(c);
						}
						dtl2.Rows.Add(row);
					}

					// Data source for Supplier
					ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4 = new DataTable();
					string[] dt4Columns = null;
					await foreach (var r in PelbeVanDb.MySQLStreamAsync<Supplier>(
						"SELECT * FROM supplier WHERE SupplierId = '" + supplierId + "';", PelbeVanDb.MapSupplier))
					{
						if (dt4Columns == null)
						{
							dt4Columns = new[] { "SupplierId","Supplier","detail","ShopAddress","ShopName","SupplierEmail","SupplierMob","GST","Opening","OpeningDate","status","moredetails" };
							foreach (var c in dt4Columns) ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4.Columns.Add(c);
						}
						var row = ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4.NewRow();
						row["SupplierId"] = r.SupplierId ?? "0";
						row["Supplier"] = r.SupplierName ?? string.Empty;
						row["detail"] = r.Detail ?? string.Empty;
						row["ShopAddress"] = r.ShopAddress ?? string.Empty;
						row["ShopName"] = r.ShopName ?? string.Empty;
						row["SupplierEmail"] = r.SupplierEmail ?? string.Empty;
						row["SupplierMob"] = r.SupplierMob ?? string.Empty;
						row["GST"] = r.GST ?? string.Empty;
						row["Opening"] = r.Opening ?? 0;
						row["OpeningDate"] = r.OpeningDate ?? DateTime.MinValue;
						row["status"] = r.Status ?? string.Empty;
						row["moredetails"] = JsonConvert.SerializeObject(r.Moredetails ?? new ZendeRix.Models.SupplierModel.supplier_moredetails());
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4.Rows.Add(row);
					}

					// A missing or invalid template stops with a message before rendering.
					var store = await PelbeVanPrintHelper.GetPrintData(Billformat);
					if (string.IsNullOrWhiteSpace(store) || !ZendeRixHelper.IsValidJson(store))
					{
						MessageBox2.GetService().ShowE("Print template '" + Billformat + "' was not found.", "Print PDF", 2);
						return;
					}

					// false means neither the builder nor the legacy renderer produced the
					// document.
					if (!await PrintDocAllAsync(store, PrinterNamex, null, Nprint))
					{
						MessageBox2.GetService().ShowE("Could not generate the purchase PDF.", "Print PDF", 2);
					}
				}
				else
				{
					MessageBox2.GetService().ShowN("No inventory lines found for this bill.", "Print PDF", 2);
				}
			}
			catch (Exception ex)
			{
				// Errors are both shown and logged.
				MessageBox2.GetService().ShowE(ex.Message, "Print PDF", 2);
				MessageBox2.GetService().Debug(ex.Message, "Print PDF 6");
			}
        }

        
        

        /// <summary>
        /// Gated, because the core writes the shared print tables.
        /// </summary>
        public static Task PrintLpoBill(string Billformat, string PrinterNamex, string table, string invoiceno, string supp, Boolean Nprint = false, Boolean printerd = false)
		{
			return RunUnderRenderGate(() => PrintLpoBillCore(Billformat, PrinterNamex, table, invoiceno, supp, Nprint, printerd));
		}


		private static async Task PrintLpoBillCore(string Billformat, string PrinterNamex, string table, string invoiceno, string supp, Boolean Nprint, Boolean printerd)
		{
			try
			{
				// The shared list is cleared inside the try. Loading runs before the template is
				// read.
				ZendeRix.Models.PrintDesignModel._PrintDataTablelList.Dispose();
				var data = await LoadLpoPrintDataAsync(table, invoiceno, supp);
				// No LPO lines: returns quietly without a message.
				if (data == null) return;
				var store = await PelbeVanPrintHelper.GetPrintData(Billformat);
				// Only an empty or whitespace template is caught here. Invalid JSON goes on to
				// PrintDocAllAsync, which falls back to the legacy renderer.
				if (string.IsNullOrWhiteSpace(store))
				{
					MessageBox2.GetService().Alert("The print template (" + Billformat + ".json) was not found.", "Print template missing", MessageType.Notification);
					return;
				}

				ZendeRix.Models.PrintDataModel.cx = 0;
				// LPO prints use dt1, dt2 and dt4. dt3 stays as Dispose left it.
				ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1 = data.Dt1;
				ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt2 = data.Dt2;
				ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt4 = data.Dt4;
				ApplyLpoMore(data.More);

				if (ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
					await PrintDocAllAsync(store, PrinterNamex, null, Nprint);
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintLpoBill");
			}
		}


		/// <summary>
		/// Publishes the shipment / order packets onto the static print context.
		/// </summary>
		public static void ApplyLpoMore(ZendeRix.Models.InvetoryModel.InvetoryMore more)
		{
			// No packet means nothing is published. _Shipment and _OrderT are then replaced
			// outright, and the sub-packets only when present.
			if (more == null) return;

			ZendeRix.Models.PrintDesignModel._PrintDataTablelList._Shipment = more.ShipmentX;
			if (more.ShipmentX?.Addr != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._Addr = more.ShipmentX.Addr;
			if (more.ShipmentX?.ShippingDtls != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._ShippingDtls = more.ShipmentX.ShippingDtls;
			if (more.ShipmentX?.exportDetails != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._ExportDetails = more.ShipmentX.exportDetails;
			if (more.ShipmentX?.DispatchDtls != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._DispatchDetails = more.ShipmentX.DispatchDtls;
			ZendeRix.Models.PrintDesignModel._PrintDataTablelList._OrderT = more.Orderx;
			ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(ZendeRix.Models.PrintDesignModel._PrintDataTablelList._OrderT);
		}


		/// <summary>
		/// Runs one raw SQL statement through the stream reader into a fresh DataTable.
		/// Needed for the LPO queries because their SELECT lists contain a duplicate
		/// column (<c>lpo.*</c> plus a named alias).
		/// </summary>
		/// <param name="sql">Any SQL with no bind parameters.</param>
		/// <param name="renameDuplicates">When true, repeated column names are suffixed
		/// (<c>Name_1</c>, <c>Name_2</c>) instead of aborting the load.</param>
		private static async Task<DataTable> LoadRawTableAsync(string sql, Boolean renameDuplicates)
		{
			// With renameDuplicates off, a repeated column name makes DataColumnCollection.Add
			// throw. Zero rows give an empty table with no columns.
			var dt = new DataTable();
			string[] columns = null;
			await foreach (var row in PelbeVanDb.MySQLStreamAsync<object[]>(sql, r =>
			{
				if (columns == null)
				{
					columns = new string[r.FieldCount];
					for (int i = 0; i < r.FieldCount; i++) columns[i] = r.GetName(i);
				}
				var values = new object[r.FieldCount];
				r.GetValues(values);
				return values;
			}))
			{
				if (columns != null && dt.Columns.Count == 0)
				{
					foreach (var colName in columns)
					{
						string name = colName;
						int dupIdx = 1;
						// Example: columns Tax, TotalPrice, Tax, Tax become Tax, TotalPrice,
						// Tax_1, Tax_2.
						while (renameDuplicates && dt.Columns.Contains(name))
							name = $"{colName}_{dupIdx++}";
						dt.Columns.Add(name);
					}
				}
				dt.Rows.Add(row);
			}
			return dt;
		}


		/// <summary>
		/// Loads the LPO print payload (line items, totals, supplier) and the InvetoryMore
		/// packets into a <see cref="LpoPrintData"/> envelope without touching the static context.
		/// </summary>
		public static async Task<LpoPrintData> LoadLpoPrintDataAsync(string table, string invoiceno, string supp)
        {
            // Escaped once. The table name defaults to "lpo" and is backtick-quoted with inner
            // backticks doubled.
            invoiceno = PelbeVanDb.MEs(invoiceno ?? "");
            string tblName = string.IsNullOrEmpty(table) ? "lpo" : table;
            string tbl = "`" + tblName.Replace("`", "``") + "`";

            // dt1 = line items joined with item master; duplicate column names
            // (<tbl>.* + named aliases) are suffixed.
            var dt1 = await LoadRawTableAsync(
                $"SELECT DATE_FORMAT({tbl}.Date,'%d/%m/%Y') AS 'Date', " +
                $"(({tbl}.TotalPrice * {tbl}.Discount) / 100) AS 'TotalD', {tbl}.Tax AS 'tax', {tbl}.TotalPrice  - {tbl}.itemDiscount AS 'TotalPrice', " +
                $"if({tbl}.intersate = 'False' or {tbl}.intersate = '0' or {tbl}.intersate is null or {tbl}.intersate = '',TRUNCATE((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax/100/2,2),0) AS 'CGST', " +
                $"if({tbl}.intersate = 'False' or {tbl}.intersate = '0' or {tbl}.intersate is null or {tbl}.intersate = '',TRUNCATE((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax/100/2,2),0) AS 'SGST', " +
                $"if({tbl}.intersate != 'False' and {tbl}.intersate != '0' and {tbl}.intersate != '' and {tbl}.intersate is not null,TRUNCATE((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax/100,2),0) AS 'IGST', " +
                $"COALESCE({tbl}.moredetails->>'$.suppId','') AS 'SupplierId', " +
                $"(({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) AS 'BuyingTotal', " +
                $"COALESCE({tbl}.moredetails->>'$.UomString','') AS 'Qtyin', " +
                $"COALESCE({tbl}.moredetails->>'$.Description','') AS 'Description', " +
                $"(({tbl}.ItemBuyingPrice*(({tbl}.Qty-{tbl}.free))-({tbl}.itemDiscount))*{tbl}.Tax/100) AS 'TaxAmt', " +
                $"({tbl}.TotalPrice+(({tbl}.ItemBuyingPrice * {tbl}.Qty) - ({tbl}.ItemBuyingPrice * {tbl}.Qty * {tbl}.Discount/100)) * {tbl}.Tax/100) AS 'TotalW', {tbl}.Itemname AS 'item', {tbl}.*, " +
                $"i.`Description` AS 'ItemDescription', i.`porc` AS 'PorcItem',  i.`code`, " +
                $"COALESCE(CASE WHEN JSON_VALID(i.moredetails) THEN i.moredetails->>'$.StockDetails.Part' ELSE null END,'') AS 'ItemPart' " +
                $"FROM {tbl} LEFT OUTER JOIN items i ON {tbl}.`uid` = i.`UID` " +
                $"WHERE {tbl}.`InvNo` = '{invoiceno}' ", renameDuplicates: true);

            // Returns null when the order has no lines, and callers then print nothing.
            if (dt1.Rows.Count == 0) return null;

            // dt2 summary (shipment-charge aware) with advance / round-off from moredetails.
            string tablex = tblName;
            double _advance = 0;
            // "Inventory" maps to the empty moredetails key, and the name is escaped because it is
            // embedded as a literal.
            if (tablex == "Inventory") tablex = "";
            tablex = PelbeVanDb.MEs(tablex);
            double roundoff = 0;
            Models.InvetoryModel.InvetoryMore moredetailsx = null;
            var json2 = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tablex}' AND `RefNo` = '{invoiceno}';");

            if (ZendeRixHelper.IsValidJson(json2))
            {
                moredetailsx = JsonConvert.DeserializeObject<Models.InvetoryModel.InvetoryMore>(json2);
                // A JSON value that deserializes to null leaves round-off and advance at 0.
                if (moredetailsx != null)
                {
                    roundoff = moredetailsx.Roundoff;
                    _advance = moredetailsx.Total;
                }
            }

            // GTotalSumR = SUM(net + tax) + shipment charge + round-off. The shipment charge from
            // the joined moredetails row sits outside SUM, so it is added once. GTotalSumPrice is
            // the net subtotal plus shipment, rounded to 2 places.
            var dt2 = await LoadRawTableAsync(
                $"SELECT SUM({tbl}.TotalPrice * {tbl}.Qty) AS 'STotalPrice', SUM({tbl}.Qty) AS 'TQty', " +
                $"SUM(({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount ) AS 'GTotalPrice', " +
                $"SUM({tbl}.ItemSellingPrice) AS 'TSellingPrice', count({tbl}.InvId) AS 'ItemCount', " +
                $"SUM({tbl}.ItemBuyingPrice * {tbl}.Qty) AS 'ttl', " +
                $"SUM(({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount)  AS 'TotalBuying', " +
                $"(SUM((((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax)) / 100 + ({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) + COALESCE(m.moredetails->>'$.ShipmentX.ShipmentCharge',0) + {roundoff}) AS 'GTotalSumR', " +
                $"ROUND((SUM(({tbl}.ItemBuyingPrice * {tbl}.Qty) * {tbl}.Tax)) / 100,2) AS 'TaxAmt', " +
                $"ROUND(SUM(((({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) * {tbl}.Tax) / 100), 2) AS 'TaxSum', " +
                $"ROUND(SUM(({tbl}.ItemBuyingPrice * {tbl}.Qty) - {tbl}.itemDiscount) + COALESCE(m.moredetails->>'$.ShipmentX.ShipmentCharge',0), 2) AS 'GTotalSumPrice', " +
                $"IF(SUM({tbl}.intersate != 'False' and {tbl}.intersate != '0' and {tbl}.intersate != '' and {tbl}.intersate is not null) = 0, TRUNCATE(SUM(((({tbl}.ItemBuyingPrice*{tbl}.Qty) - {tbl}.itemDiscount)*{tbl}.Tax/100) / 2), 2),'0') AS 'TotalSGST', " +
                $"IF(SUM({tbl}.intersate != 'False' and {tbl}.intersate != '0' and {tbl}.intersate != '' and {tbl}.intersate is not null) = 0, TRUNCATE(SUM(((({tbl}.ItemBuyingPrice*{tbl}.Qty) - {tbl}.itemDiscount)*{tbl}.Tax/100) / 2), 2),'0') AS 'TotalCGST', " +
                $"IF(SUM({tbl}.intersate != 'False' and {tbl}.intersate != '0' and {tbl}.intersate != '' and {tbl}.intersate is not null) != 0, TRUNCATE(SUM(((({tbl}.ItemBuyingPrice*{tbl}.Qty) - {tbl}.itemDiscount)*{tbl}.Tax/100)), 2), '0') AS 'TotalIGST', " +
                $"'{_advance}' AS 'Advance', ROUND(SUM({tbl}.TotalPrice)  - '{_advance}',2) AS 'Balance', {tbl}.* FROM {tbl} " +
                $"LEFT OUTER JOIN (SELECT * FROM moredetails WHERE `Table` = '{tablex}') m " +
                $"ON m.RefNo = {tbl}.InvNo " +
                $"WHERE {tbl}.InvNo = '{invoiceno}' ", false);

            // Resolve the supplier id (explicit arg first, then any supplier column on the bill rows).
            string supplierId = supp ?? "";
            // An explicit supplier id wins. Otherwise the first non-empty of SupplierId (taken
            // from moredetails) or SupplierId_1 (the table's own column after renaming) on the
            // first line is used.
            if (supplierId == "")
            {
                foreach (var candidate in new[] { "SupplierId", "SupplierId_1" })
                {
                    if (!dt1.Columns.Contains(candidate)) continue;
                    string v = Convert.ToString(dt1.Rows[0][candidate]);
                    if (!string.IsNullOrEmpty(v)) { supplierId = v; break; }
                }
            }
            // No supplier anywhere: "0" is used, which normally matches no row and leaves dt4
            // empty.
            if (supplierId == "") supplierId = "0";
            supplierId = PelbeVanDb.MEs(supplierId);

            // Supplier master row (same column contract as the inventory bill's dt4).
            var dt4 = new DataTable();
            string[] dt4Columns = null;
            await foreach (var r in PelbeVanDb.MySQLStreamAsync<Supplier>(
                "SELECT * FROM supplier WHERE SupplierId = '" + supplierId + "';", PelbeVanDb.MapSupplier))
            {
                if (dt4Columns == null)
                {
                    dt4Columns = new[] { "SupplierId","Supplier","detail","ShopAddress","ShopName","SupplierEmail","SupplierMob","GST","Opening","OpeningDate","status","moredetails","Country","Place","State","Street","Pincode","BuildingNo" };
                    foreach (var c in dt4Columns) dt4.Columns.Add(c);
                }
                var mdet = r.Moredetails ?? new ZendeRix.Models.SupplierModel.supplier_moredetails();
                var row = dt4.NewRow();
                row["SupplierId"] = r.SupplierId ?? "0";
                row["Supplier"] = r.SupplierName ?? string.Empty;
                row["detail"] = r.Detail ?? string.Empty;
                row["ShopAddress"] = r.ShopAddress ?? string.Empty;
                row["ShopName"] = r.ShopName ?? string.Empty;
                row["SupplierEmail"] = r.SupplierEmail ?? string.Empty;
                row["SupplierMob"] = r.SupplierMob ?? string.Empty;
                row["GST"] = r.GST ?? string.Empty;
                row["Opening"] = r.Opening ?? 0;
                row["OpeningDate"] = r.OpeningDate ?? DateTime.MinValue;
                row["status"] = r.Status ?? string.Empty;
                row["moredetails"] = JsonConvert.SerializeObject(r.Moredetails ?? new ZendeRix.Models.SupplierModel.supplier_moredetails());
                row["Country"] = mdet.Country ?? string.Empty;
                row["Place"] = mdet.Place ?? string.Empty;
                row["State"] = mdet.State ?? string.Empty;
                row["Street"] = mdet.Street ?? string.Empty;
                row["Pincode"] = mdet.Pincode ?? string.Empty;
                row["BuildingNo"] = mdet.BuildingNo ?? string.Empty;
                dt4.Rows.Add(row);
            }

            // The static print context is not touched here. Callers publish the result themselves.
            return new LpoPrintData(dt1, dt2, dt4, moredetailsx);
        }


		
		
		public static Task PrintPurchaseReqBill(string Billformat, string PrinterNamex, string invNo)
		{
			// Gated, because the core writes dt1 of the shared list.
			return RunUnderRenderGate(() => PrintPurchaseReqBillCore(Billformat, PrinterNamex, invNo));
		}


		private static async Task PrintPurchaseReqBillCore(string Billformat, string PrinterNamex, string invNo)
		{
			// Clears the shared list before the try. Only dt1 is filled for requisitions.
			ZendeRix.Models.PrintDesignModel._PrintDataTablelList.Dispose();
            try
            {
                ZendeRix.Models.PrintDataModel.cx = 0;
                // dt1 Data source for bill — one ROW per purchase requisition line,
                // joined with items for Description, HsnCode (NameAli) and UOM.
                ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1 = await LoadPurchaseReqPrintDataAsync(invNo);
                // The template is not validated here. Invalid JSON goes on to PrintDocAllAsync,
                // which falls back to the legacy renderer.
                var store = await PelbeVanPrintHelper.GetPrintData(Billformat);

                if (ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
                    await PrintDocAllAsync(store, PrinterNamex);
            }
            catch (Exception Ex)
            {
                MessageBox2.GetService().Debug(Ex.Message, "Invoice Template PrintPurchaseReqBill");
            }
		}


		/// <summary>Purchase-requisition dt1 load (line item joined with master item).</summary>
		public static async Task<DataTable> LoadPurchaseReqPrintDataAsync(string invNo)
        {
            // UOM and Qtyin share one rule: the line's moredetails UomString when the JSON is
            // valid and the value is non-empty, else the item's Quantityin, else ''. PorcItem is
            // always ''. Repeated column names are suffixed.
            invNo = PelbeVanDb.MEs(invNo ?? "");
            return await LoadRawTableAsync(
                "SELECT purchaserequesition.*,\r\n" +
                "    items.Description,\r\n" +
                "    items.NameAli AS 'HsnCode',\r\n" +
                "    '' AS 'PorcItem',\r\n" +
                "    COALESCE(\r\n" +
                "        NULLIF(CASE WHEN JSON_VALID(purchaserequesition.moredetails)\r\n" +
                "            THEN purchaserequesition.moredetails->>'$.UomString' ELSE NULL END, ''),\r\n" +
                "        items.Quantityin,\r\n" +
                "        ''\r\n" +
                "    ) AS 'UOM',\r\n" +
                "    COALESCE(\r\n" +
                "        NULLIF(CASE WHEN JSON_VALID(purchaserequesition.moredetails)\r\n" +
                "            THEN purchaserequesition.moredetails->>'$.UomString' ELSE NULL END, ''),\r\n" +
                "        items.Quantityin,\r\n" +
                "        ''\r\n" +
                "    ) AS 'Qtyin'\r\n" +
                "FROM purchaserequesition\r\n" +
                "LEFT JOIN items ON items.UID = purchaserequesition.uid\r\n" +
                "WHERE purchaserequesition.PurchaseReqNo = '" + invNo + "'", true);
        }


		
		
		public static async Task PrintStockTransferBill(string Billformat, string PrinterNamex, string table, string invoiceno, Boolean Nprint = false, Boolean printerd = false)
		{
			try
			{
				// Data and template are loaded before the gate is taken. Only publishing to the
				// shared list and rendering run under it.
				var data = await LoadStockTransferPrintDataAsync(table, invoiceno);
				if (data != null)
				{
					var rarjson = await PelbeVanPrintHelper.GetPrintData(Billformat);
					await RunUnderRenderGate(async () =>
					{
						// Inside the gate the shared list is cleared and refilled with dt1, dt2
						// and the shipment packets.
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.Dispose();
						ZendeRix.Models.PrintDataModel.cx = 0;
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt1 = data.Dt1;
						ZendeRix.Models.PrintDesignModel._PrintDataTablelList.dt2 = data.Dt2;
						ApplyStockTransferShipment(data.More);

						if (ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
							await PrintDocAllAsync(rarjson, PrinterNamex, null, Nprint);
					});
				}
				else
					MessageBox2.GetService().Alert("No line items found for this transfer. Try re-saving the transfer or check transfer ID.", "Print Stock Transfer", MessageType.Notification);
			}
			catch (Exception Ex)
			{
				// Errors are logged through Debug only.
				MessageBox2.GetService().Debug(Ex.Message, "Invoice Template PrintStockTransferBill");
			}
		}


		/// <summary>
		/// Publishes the shipment packets onto the static print context.
		/// </summary>
		public static void ApplyStockTransferShipment(ZendeRix.Models.ItemsModel.TransferMore more)
		{
			// Does nothing without a shipment packet. Unlike the other apply methods, no order
			// packet is published.
			if (more?.Shipmentx == null) return;

			ZendeRix.Models.PrintDesignModel._PrintDataTablelList._Shipment = more.Shipmentx;
			if (more.Shipmentx.Addr != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._Addr = more.Shipmentx.Addr;
			if (more.Shipmentx.DispatchDtls != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._DispatchDetails = more.Shipmentx.DispatchDtls;
			if (more.Shipmentx.exportDetails != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._ExportDetails = more.Shipmentx.exportDetails;
			if (more.Shipmentx.ShippingDtls != null) ZendeRix.Models.PrintDesignModel._PrintDataTablelList._ShippingDtls = more.Shipmentx.ShippingDtls;
		}

        public static async Task<StockTransferPrintData?> LoadStockTransferPrintDataAsync(string table, string invoiceno)
        {
            // Cost-based pricing ("cost", any case) uses the item cost, else the line's BPrice.
            // Cost 12.5 with quantity 4 gives TBPrice 50.
            var bprice = PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType.Equals("cost", StringComparison.OrdinalIgnoreCase)
                ? " i.cost AS 'PriceAmount', ROUND(i.cost * quantity,2) AS 'TBPrice' "
                : " BPrice AS 'PriceAmount', ROUND(BPrice * quantity,2) AS 'TBPrice' ";
            // Lines match either the transfer id or moredetails.idx. A blank number matches
            // nothing.
            var transferFilter = StockTransferPrintInvoiceWhere("s.", invoiceno);
            var dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            // '' and the string 'null' become NULL before the decimal cast. A missing or zero UoM
            // conversion factor becomes 1.
            var moreW = "CASE WHEN JSON_VALID(s.moredetails) THEN CAST(NULLIF(NULLIF(s.moredetails->>'$.SPWTax',''),'null') AS DECIMAL(18,4)) ELSE NULL END";
            var moreWTot = "CASE WHEN JSON_VALID(s.moredetails) THEN CAST(NULLIF(NULLIF(s.moredetails->>'$.SPWTaxTotal',''),'null') AS DECIMAL(18,4)) ELSE NULL END";
            var moreConv = "COALESCE(NULLIF(CASE WHEN JSON_VALID(s.moredetails) THEN CAST(NULLIF(NULLIF(s.moredetails->>'$.UoM.Conv',''),'null') AS DECIMAL(18,6)) ELSE NULL END, 0), 1)";
            // Per-unit price with tax: the stored SPWTax when nonzero, else SellingPrice × (1 +
            // VAT/100) × conversion. 100 × 1.15 × 6 = 690, rounded to the currency's decimals.
            var spWTaxRowExpr =
                $"ROUND(COALESCE(NULLIF({moreW}, 0), COALESCE(i.SellingPrice, 0) * (1 + COALESCE(i.VAT, 0) / 100) * {moreConv}), {dec})";
            // Line total: the stored SPWTaxTotal when nonzero, else the unit figure × quantity.
            // 690 × 2 = 1380.
            var spWTaxTotalExpr = $"ROUND(COALESCE(NULLIF({moreWTot}, 0), {spWTaxRowExpr} * COALESCE(s.quantity, 0)), {dec})";
            // @a numbers the rows 1, 2, 3… as slno. The cross-joined (SELECT @a := 0) resets it
            // for each run. StId prefers moredetails.idx over transferid.
            var q1 = $@"SELECT (@a:=@a+1) AS 'slno', a.* FROM (SELECT s.*,i.VAT, i.cost,i.NameAli AS 'Alias', {bprice}, {spWTaxRowExpr} AS 'SPWTax', {spWTaxTotalExpr} AS 'SPWTaxTotal', " +
                      "COALESCE(NULLIF(CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.idx' ELSE NULL END, ''), s.transferid) AS 'StId'," +
                      "COALESCE(CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.LocName' ELSE null END,'') AS 'ReleaseLocation'," +
                      "i.`code`, i.`Description`, " +
                      "COALESCE(i.moredetails->>'$.StockDetails.Colour', '') AS 'Colour', " +
                      "COALESCE(CASE WHEN JSON_VALID(i.moredetails) THEN i.moredetails->>'$.StockDetails.Part' ELSE null END,'') AS 'Part', " +
                      "i.`Brand`, i.`porc` AS 'PorcItem' FROM " + table + " s " +
                      "left outer join items i ON i.UID = s.uid WHERE " + transferFilter + ")a, " +
                      "(SELECT @a:= 0) AS x ";

            var dt1 = new DataTable();
            string[]? dt1Columns = null;
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(q1, (MySqlDataReader r) =>
                           {
                               if (dt1Columns == null)
                               {
                                   dt1Columns = new string[r.FieldCount];
                                   for (var c = 0; c < r.FieldCount; c++)
                                       dt1Columns[c] = r.GetName(c);
                               }

                               var values = new object[r.FieldCount];
                               r.GetValues(values);
                               return values;
                           }))
            {
                if (dt1Columns != null && dt1.Columns.Count == 0)
                    foreach (var colName in dt1Columns)
                        dt1.Columns.Add(colName);

                dt1.Rows.Add(row);
            }

            // No lines: returns null, and the caller shows an alert.
            if (dt1.Rows.Count == 0)
                return null;
            var fr = SettingsModel._PelbevanSet.ShopName;
            var _ = SettingsModel._PelbevanSet.TIN;
            var tableName = table;
            if (!dt1.Columns.Contains("FromLocation")) dt1.Columns.Add("FromLocation");
            if (!dt1.Columns.Contains("ToLocation")) dt1.Columns.Add("ToLocation");
            // For each row: with shop "Main" and release location "Store2" the receiving side is
            // "Main - Store2". "In" rows go from the row's location to the receiving side, and
            // "Out" or blank rows go the other way.
            foreach (DataRow row in dt1.Rows)
            {
                var location = GetStockTransferRowString(row, "location");
                var releaseLocation = GetStockTransferReleaseLocation(row);
                var receivingLocation = string.IsNullOrWhiteSpace(releaseLocation)
                    ? fr
                    : string.IsNullOrWhiteSpace(fr) ? releaseLocation : fr + " - " + releaseLocation;
                var inout = GetStockTransferRowString(row, "inout");
                if (string.IsNullOrWhiteSpace(inout)) inout = "Out";
                var isIn = string.Equals(inout, "In", StringComparison.OrdinalIgnoreCase);
                row["FromLocation"] = isIn ? location : receivingLocation;
                row["ToLocation"] = isIn ? receivingLocation : location;
            }
            // Transfer packet for the shipment details. Invalid or missing JSON gives null.
            var m = await PelbeVanDb.MySQLStringAsync(
                "SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(tableName) + "' AND `RefNo`='" + PelbeVanDb.MEs(invoiceno) + "';");
            ItemsModel.TransferMore? moredetails = ZendeRixHelper.IsValidJson(m)
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.TransferMore>(m)
                : null;
            var bprice2 = PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType.Equals("cost", StringComparison.OrdinalIgnoreCase)
                ? " ROUND(SUM(i.cost * quantity) ,2) AS 'TotalBPrice' "
                : " ROUND(SUM(BPrice * quantity) ,2) AS 'TotalBPrice' ";
            var dt2 = new DataTable();
            string[]? dt2Columns = null;
            // Totals use the same line filter and per-line tax figures, so TotalSPWTax equals the
            // sum of the SPWTaxTotal values in dt1.
            var q2 =
                $"SELECT ROUND(SUM(totalprice),2) AS 'TPrice',ROUND(SUM(discount),2) AS 'TDisc', {bprice2}, ROUND(SUM({spWTaxTotalExpr}), {dec}) AS 'TotalSPWTax', " +
                "SUM(quantity) AS 'TQty' FROM " + table + " s LEFT OUTER JOIN items i ON i.UID = s.uid " +
                $"WHERE {transferFilter} ";
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(q2, (MySqlDataReader r) =>
                           {
                               if (dt2Columns == null)
                               {
                                   dt2Columns = new string[r.FieldCount];
                                   for (var c = 0; c < r.FieldCount; c++)
                                       dt2Columns[c] = r.GetName(c);
                               }

                               var values = new object[r.FieldCount];
                               r.GetValues(values);
                               return values;
                           }))
            {
                if (dt2Columns != null && dt2.Columns.Count == 0)
                    foreach (var colName in dt2Columns)
                        dt2.Columns.Add(colName);

                dt2.Rows.Add(row);
            }

            // More may be null. ApplyStockTransferShipment tolerates that.
            return new StockTransferPrintData(dt1, dt2, moredetails!);
        }


        private static string StockTransferPrintInvoiceWhere(string tableAlias, string invoiceno)
        {
            // "1=0" makes both queries return no rows when no number is given.
            if (string.IsNullOrWhiteSpace(invoiceno))
                return "1=0";
            var esc = PelbeVanDb.MEs(invoiceno.Trim());
            var transferIdCol = tableAlias + "`transferid`";
            var idxExpr = $"CASE WHEN JSON_VALID({tableAlias}`moredetails`) THEN {tableAlias}`moredetails`->>'$.idx' ELSE NULL END";
            // Both sides are converted to utf8mb4 with utf8mb4_unicode_ci, so the match ignores
            // case and does not depend on the column's own charset. "st-10" matches "ST-10".
            return
                $"(CONVERT({transferIdCol} USING utf8mb4) COLLATE utf8mb4_unicode_ci = CONVERT('{esc}' USING utf8mb4) COLLATE utf8mb4_unicode_ci " +
                $"OR (JSON_VALID({tableAlias}`moredetails`) AND CONVERT({idxExpr} USING utf8mb4) COLLATE utf8mb4_unicode_ci = CONVERT('{esc}' USING utf8mb4) COLLATE utf8mb4_unicode_ci))";
        }


        private static string GetStockTransferRowString(DataRow row, string columnName)
        {
            // A null row, a detached row or a blank column name gives "".
            if (row?.Table == null || string.IsNullOrWhiteSpace(columnName))
                return "";
            foreach (DataColumn col in row.Table.Columns)
            {
                // The column name is matched ignoring case by scanning, so "Location" finds
                // "location". Values are trimmed, and DBNull becomes "".
                if (!string.Equals(col.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                    continue;
                return row[col]?.ToString()?.Trim() ?? "";
            }

            return "";
        }


        private static string GetStockTransferReleaseLocation(DataRow row)
        {
            // The ReleaseLocation column from the line query wins. Otherwise LocName is parsed
            // from the line's moredetails JSON.
            var releaseLocation = GetStockTransferRowString(row, "ReleaseLocation");
            if (!string.IsNullOrWhiteSpace(releaseLocation))
                return releaseLocation;

            var moreDetails = GetStockTransferRowString(row, "moredetails");
            if (string.IsNullOrWhiteSpace(moreDetails) || !ZendeRixHelper.IsValidJson(moreDetails))
                return "";

            try
            {
                var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.stockTransferMore>(moreDetails);
                return obj?.LocName?.Trim() ?? "";
            }
            catch
            {
                // Unparseable JSON is treated as no release location.
                return "";
            }
        }

        /// <summary>
        /// One permit, so only one render at a time can fill the shared static print tables.
        /// </summary>
        private static readonly SemaphoreSlim RenderGate = new(1, 1);


        /// <summary>
        /// Holds a lease object only within the async flow that took the gate, so nested calls in
        /// that flow can tell they already hold it.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<object> _flowRenderLease = new();

        /// <summary>
        /// Runs a render under RenderGate. A flow that already holds the gate (a render started
        /// inside another one) runs straight through instead of waiting on itself.
        /// </summary>
        public static async Task<T> RunUnderRenderGate<T>(Func<Task<T>> render)
        {
            // Nested case, such as PrintCoreBill calling PrintDocAllAsync: the flow already holds
            // the lease and runs directly. Waiting again on the one permit would never return.
            if (_flowRenderLease.Value != null) return await render();
            await RenderGate.WaitAsync();
            // Set after the wait, inside this method, so render() and everything it awaits see the
            // lease while other flows do not.
            _flowRenderLease.Value = new object();
            try { return await render(); }
            finally
            {
                // The lease is cleared before the permit is released, on success and on failure
                // alike.
                _flowRenderLease.Value = null;
                RenderGate.Release();
            }
        }

        /// <summary>
        /// Non-generic form; the dummy bool result is discarded.
        /// </summary>
        public static Task RunUnderRenderGate(Func<Task> render)
            => RunUnderRenderGate(async () => { await render(); return true; });

        /// <summary>
        /// When a flow sets a capture, KOT rendering collects page images, queued printer ids and
        /// errors into it instead of printing locally or clearing the booking note.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<KotCapture?> _kotCapture = new();


        /// <summary>
        /// One KOT ticket: the set of kitchen lines printed together for one route and one set of
        /// level values.
        /// </summary>
        private sealed class KotTicket
        {
            /// <summary>
            /// First routing row of the group, used for the ticket's level values, invoice type,
            /// printer name and category.
            /// </summary>
            public DataRow Row = null!;
            /// <summary>
            /// The single route (printer name or id, depending on mode) this ticket was created
            /// for.
            /// </summary>
            public string RouteToken = "";
            /// <summary>
            /// Each entry is the (printer name, printer id) pair of a routing row merged into this
            /// ticket. BuildKotTicketFilter reads them as Item1 and Item2.
            /// </summary>
            public List<(string TableName, string RefNo)> Sources = new();
        }


        /// <summary>
        /// Captured ticket: the chosen printer name, whether that name came from a specific route,
        /// and the rendered page images.
        /// </summary>
        public sealed record KotTicketImage(string PrinterName, bool Routed, IReadOnlyList<byte[]> Pages);


        /// <summary>
        /// Collects captured KOT output. Dpi is passed to the raster capture for each ticket.
        /// </summary>
        public sealed class KotCapture(float dpi)
        {
            public float Dpi { get; } = dpi;
            public List<KotTicketImage> Tickets { get; } = new();
            public List<int> QueuedPrinterIds { get; } = new();
            public List<string> Errors { get; } = new();
        }


        /// <summary>
        /// Purchase bill payload: lines, totals, the QR table, the supplier and the bill's
        /// more-details packet.
        /// </summary>
        public sealed record PurchaseBillPrintData(
            DataTable Dt1,
            DataTable Dt2,
            DataTable Dt3,
            DataTable Dt4,
            ZendeRix.Models.SalesModel.InvMoreDetails More);


        /// <summary>
        /// LPO payload: lines, totals, the supplier and the inventory more-details packet. There is
        /// no dt3.
        /// </summary>
        public sealed record LpoPrintData(
            DataTable Dt1,
            DataTable Dt2,
            DataTable Dt4,
            InvetoryModel.InvetoryMore More);


        /// <summary>
        /// Stock-transfer payload: lines with from/to locations, totals, and the transfer packet,
        /// which may be null.
        /// </summary>
        public sealed record StockTransferPrintData(DataTable Dt1, DataTable Dt2, ItemsModel.TransferMore More);



        // Reads ONE column value as a double, defaulting to 0 when the value
        // can't be parsed. Parsing uses the table's locale.
        private static double KotColDouble(DataRow row, string column)
        {
            // Parses with NumberStyles.Any and the table's locale, so "1,5" reads as 1.5 in a
            // comma-decimal locale. Unparseable or null values give 0. The column must exist.
            var dt = row.Table;
            if (!double.TryParse(row[column]?.ToString(),
                System.Globalization.NumberStyles.Any, dt.Locale, out var v))
                return 0d;
            return v;
        }


        // Safe string-column read; returns "" when the column is absent.
        private static string KotColStr(DataRow row, string column)
        {
            // An absent column gives "". A present value is trimmed, and DBNull gives "".
            var dt = row.Table;
            if (!dt.Columns.Contains(column)) return "";
            return (row[column]?.ToString() ?? "").Trim();
        }


        // ------------------------------------------------------------------
        // runningorderstock grouping by VGroupName + VGroupCode (qty == 1)
        // ------------------------------------------------------------------

        private static string KotVariationGroupName(DataRow m) => KotColStr(m, "VGroupName");


        /// <summary>
        /// Needs a variation code and an absolute quantity within 0.0001 of 1. Qty -1 qualifies and
        /// 1.5 does not.
        /// </summary>
        private static bool KotIsSingleVariationRow(DataRow m) =>
            KotColStr(m, "VGroupCode").Length > 0
            && Math.Abs(Math.Abs(KotColDouble(m, "Qty")) - 1d) < 0.0001;


        private static string KotVariationGroupCode(DataRow m) => KotColStr(m, "VGroupCode");


        private static ZendeRix.Models.Sealed.Customer MapCustomer(MySqlDataReader r)
        {
            // GetOrdinal throws when a column is missing, so the query must return every column
            // read below. A NULL moredetails is parsed as "{}".
            var json = r.IsDBNull(r.GetOrdinal("moredetails")) ? "{}" : r.GetString("moredetails");
            var customer = new ZendeRix.Models.Sealed.Customer
            {
                Id = r.IsDBNull(r.GetOrdinal("id"))
                    ? string.Empty : r.GetString("id"),
                SlNo = r.IsDBNull(r.GetOrdinal("slno"))
                    ? (int?)null : r.GetInt32("slno"),
                Name = r.IsDBNull(r.GetOrdinal("Name"))
                    ? string.Empty : r.GetString("Name"),
                Address = r.IsDBNull(r.GetOrdinal("address"))
                    ? string.Empty : r.GetString("address"),
                Code = r.IsDBNull(r.GetOrdinal("code"))
                    ? string.Empty : r.GetString("code"),
                Credit = r.IsDBNull(r.GetOrdinal("Credit"))
                    ? (double?)null : r.GetDouble("Credit"),
                DueDate = r.IsDBNull(r.GetOrdinal("DueDate"))
                    ? (DateTime?)null : r.GetDateTime("DueDate"),
                Giftcard = r.IsDBNull(r.GetOrdinal("Giftcard"))
                    ? string.Empty : r.GetString("Giftcard"),
                MobNo = r.IsDBNull(r.GetOrdinal("MobNo"))
                    ? string.Empty : r.GetString("MobNo"),
                UID = r.IsDBNull(r.GetOrdinal("UID"))
                    ? string.Empty : r.GetString("UID"),
                Place = r.IsDBNull(r.GetOrdinal("place"))
                    ? string.Empty : r.GetString("place"),
                Group = r.IsDBNull(r.GetOrdinal("group"))
                    ? string.Empty : r.GetString("group"),
                State = r.IsDBNull(r.GetOrdinal("state"))
                    ? string.Empty : r.GetString("state"),
                GSTIN = r.IsDBNull(r.GetOrdinal("GSTIN"))
                    ? string.Empty : r.GetString("GSTIN"),
                Statecode = r.IsDBNull(r.GetOrdinal("statecode"))
                    ? string.Empty : r.GetString("statecode"),
                Point = r.IsDBNull(r.GetOrdinal("Point"))
                    ? (double?)null : r.GetDouble("Point"),
                Opening = r.IsDBNull(r.GetOrdinal("opening"))
                    ? (double?)null : r.GetDouble("opening"),
                OpeningDate = r.IsDBNull(r.GetOrdinal("openingDate"))
                    ? (DateTime?)null : r.GetDateTime("openingDate"),
                Status = r.IsDBNull(r.GetOrdinal("status"))
                    ? string.Empty : r.GetString("status"),
                Moredetails = ZendeRixHelper.TryDeserialize<CusMoreLis>(
                    json)
            };

            return customer;
        }


        private static ZendeRix.Models.Sealed.Supplier MapSupplier(MySqlDataReader r)
        {
            // Same rule as MapCustomer: every column must be present. SupplierId stays null when
            // NULL, and callers default it to "0".
            var json = r.IsDBNull(r.GetOrdinal("moredetails")) ? "{}" : r.GetString("moredetails");
            var supplier = new ZendeRix.Models.Sealed.Supplier
            {
                SupplierId = r.IsDBNull(r.GetOrdinal("SupplierId"))
                    ? null : r.GetString("SupplierId"),
                SupplierName = r.IsDBNull(r.GetOrdinal("Supplier"))
                    ? string.Empty : r.GetString("Supplier"),
                Detail = r.IsDBNull(r.GetOrdinal("detail"))
                    ? string.Empty : r.GetString("detail"),
                ShopAddress = r.IsDBNull(r.GetOrdinal("ShopAddress"))
                    ? string.Empty : r.GetString("ShopAddress"),
                ShopName = r.IsDBNull(r.GetOrdinal("ShopName"))
                    ? string.Empty : r.GetString("ShopName"),
                SupplierEmail = r.IsDBNull(r.GetOrdinal("SupplierEmail"))
                    ? string.Empty : r.GetString("SupplierEmail"),
                SupplierMob = r.IsDBNull(r.GetOrdinal("SupplierMob"))
                    ? string.Empty : r.GetString("SupplierMob"),
                GST = r.IsDBNull(r.GetOrdinal("GST"))
                    ? string.Empty : r.GetString("GST"),
                Opening = r.IsDBNull(r.GetOrdinal("Opening"))
                    ? (double?)null : r.GetDouble("Opening"),
                OpeningDate = r.IsDBNull(r.GetOrdinal("OpeningDate"))
                    ? (DateTime?)null : r.GetDateTime("OpeningDate"),
                Status = r.IsDBNull(r.GetOrdinal("status"))
                    ? string.Empty : r.GetString("status"),
                Moredetails = ZendeRixHelper.TryDeserialize<supplier_moredetails>(
                    json)
            };

            return supplier;
        }


        // Builds a select column with its alias; ungrouped queries wrap the
        // expression in ANY_VALUE().
        private static string AliasColumn(string expr,
        string @alias, bool grouped) => grouped
                ? expr + " AS '" + @alias + "'"
                : "ANY_VALUE(" + expr + ") AS '" + @alias + "'";


        // The KOT routing query of one print: its select columns (wrapped in ANY_VALUE while the
        // query is grouped) and the column names of the routing rows it read.
        private sealed class KotRoutingQuery
        {
            /// <summary>
            /// True for grouped routing queries. Floor orders turn it off so each line is read on
            /// its own.
            /// </summary>
            public bool _grouped = true;
            /// <summary>
            /// Routing column names, filled from the first row read.
            /// </summary>
            public string[] dtxColumns;
            readonly ColumnCapture _capture = new ColumnCapture();

            /// <summary>
            /// Wraps the expression in ANY_VALUE when grouped, so the select is accepted under
            /// MySQL's ONLY_FULL_GROUP_BY rule. This flag works the opposite way from AliasColumn's
            /// grouped flag.
            /// </summary>
            public string Expr(string expr, string alias)
                => _grouped ? "ANY_VALUE(" + expr + ") AS '" + alias + "'" : expr + " AS '" + alias + "'";

            /// <summary>
            /// Reads one routing row and takes the column names from the first row.
            /// </summary>
            public object[] ReadRoutingRow(MySqlDataReader reader)
            {
                var row = _capture.ReadRow(reader);
                dtxColumns ??= _capture.Columns;
                return row;
            }
        }

        // The queries of one KOT ticket: the column names of its item (dt1), totals (dt2) and
        // tax (dt3) rows, each taken from the first row read.
        private sealed class KotTicketQuery
        {
            /// <summary>
            /// One instance per ticket, so each ticket's item, totals and tax queries capture their
            /// own column lists.
            /// </summary>
            public string[] dt1Columns;
            public string[] dt2Columns;
            public string[] dt3Columns;
            readonly ColumnCapture _items = new ColumnCapture();
            readonly ColumnCapture _totals = new ColumnCapture();
            readonly ColumnCapture _tax = new ColumnCapture();

            public object[] ReadItemRow(MySqlDataReader reader)
            {
                var row = _items.ReadRow(reader);
                dt1Columns ??= _items.Columns;
                return row;
            }

            public object[] ReadTotalsRow(MySqlDataReader reader)
            {
                var row = _totals.ReadRow(reader);
                dt2Columns ??= _totals.Columns;
                return row;
            }

            public object[] ReadTaxRow(MySqlDataReader reader)
            {
                var row = _tax.ReadRow(reader);
                dt3Columns ??= _tax.Columns;
                return row;
            }
        }

        // Reads the current row into an object[]; the column names are taken
        // from the first row read and kept in Columns.
        private sealed class ColumnCapture
        {
            /// <summary>
            /// Column names of the first row read. Later rows are assumed to have the same layout.
            /// </summary>
            public string[] Columns;

            /// <summary>
            /// Copies all field values of the current row into a new array.
            /// </summary>
            public object[] ReadRow(MySqlDataReader reader)
            {
                if (Columns == null)
                {
                    Columns = new string[reader.FieldCount];
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        Columns[i] = reader.GetName(i);
                    }
                }

                object[] values = new object[reader.FieldCount];
                reader.GetValues(values);
                return values;
            }
        }

    /// <summary>
    /// Opens its own connection and reads every row into customer objects. ConfigureAwait(false)
    /// lets the continuations run off the caller's context. Every mapped column must exist in the
    /// result.
    /// </summary>
    private static async Task<List<ZendeRix.Models.Sealed.Customer>> QueryCustomerList(string sql)
    {
        var list = new List<ZendeRix.Models.Sealed.Customer>();
        await using var con = new MySqlConnector.MySqlConnection(PelbeVanDb.ResolveConnectionString(""));
        await con.OpenAsync().ConfigureAwait(false);
        await using var cmd = new MySqlConnector.MySqlCommand(sql, con);
        await using MySqlConnector.MySqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        string? jsonString;
        while (await r.ReadAsync().ConfigureAwait(false))
        {
            jsonString = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");
            var cus = new ZendeRix.Models.Sealed.Customer
            {
                Id = r.IsDBNull("id") ? string.Empty : r.GetString("id"),
                SlNo = r.IsDBNull("slno") ? null : r.GetInt32("slno"),
                Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                Address = r.IsDBNull("address") ? string.Empty : r.GetString("address"),
                Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                Credit = r.IsDBNull("Credit") ? null : r.GetDouble("Credit"),
                DueDate = r.IsDBNull("DueDate") ? null : r.GetDateTime("DueDate"),
                Giftcard = r.IsDBNull("Giftcard") ? string.Empty : r.GetString("Giftcard"),
                MobNo = r.IsDBNull("MobNo") ? string.Empty : r.GetString("MobNo"),
                UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                Place = r.IsDBNull("place") ? string.Empty : r.GetString("place"),
                Group = r.IsDBNull("group") ? string.Empty : r.GetString("group"),
                State = r.IsDBNull("state") ? string.Empty : r.GetString("state"),
                GSTIN = r.IsDBNull("GSTIN") ? string.Empty : r.GetString("GSTIN"),
                Statecode = r.IsDBNull("statecode") ? string.Empty : r.GetString("statecode"),
                Point = r.IsDBNull("Point") ? null : r.GetDouble("Point"),
                Opening = r.IsDBNull("opening") ? null : r.GetDouble("opening"),
                OpeningDate = r.IsDBNull("openingDate") ? null : r.GetDateTime("openingDate"),
                Status = r.IsDBNull("status") ? string.Empty : r.GetString("status"),
                Moredetails = ZendeRixHelper.TryDeserialize<CusMoreLis>(jsonString)
            };
            list.Add(cus);
        }
        return list;
    }

    
    /// <summary>
    /// Same pattern as QueryCustomerList for supplier rows. A NULL SupplierId stays null.
    /// </summary>
    private static async Task<List<Supplier>> QuerySupplierList(string sql)
    {
        var list = new List<Supplier>();
        await using var con = new MySqlConnector.MySqlConnection(PelbeVanDb.ResolveConnectionString(""));
        await con.OpenAsync().ConfigureAwait(false);
        await using var cmd = new MySqlConnector.MySqlCommand(sql, con);
        await using MySqlConnector.MySqlDataReader r = await cmd.ExecuteReaderAsync().ConfigureAwait(false);
        while (await r.ReadAsync().ConfigureAwait(false))
        {
            string? jsonString = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");
            var supplier = new Supplier
            {
                SupplierId = r.IsDBNull("SupplierId") ? null : r.GetString("SupplierId"),
                SupplierName = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                Detail = r.IsDBNull("detail") ? string.Empty : r.GetString("detail"),
                ShopAddress = r.IsDBNull("ShopAddress") ? string.Empty : r.GetString("ShopAddress"),
                ShopName = r.IsDBNull("ShopName") ? string.Empty : r.GetString("ShopName"),
                SupplierEmail = r.IsDBNull("SupplierEmail") ? string.Empty : r.GetString("SupplierEmail"),
                SupplierMob = r.IsDBNull("SupplierMob") ? string.Empty : r.GetString("SupplierMob"),
                GST = r.IsDBNull("GST") ? string.Empty : r.GetString("GST"),
                Opening = r.IsDBNull("Opening") ? null : r.GetDouble("Opening"),
                OpeningDate = r.IsDBNull("OpeningDate") ? null : r.GetDateTime("OpeningDate"),
                Status = r.IsDBNull("status") ? string.Empty : r.GetString("status"),
                Moredetails = ZendeRixHelper.TryDeserialize<SupplierModel.supplier_moredetails>(jsonString)
            };
            list.Add(supplier);
        }
        return list;
    }




        /// <summary>
        /// KOT core. Resolves routing rows, builds tickets, then for each ticket either queues
        /// print-server jobs or loads the ticket's items, totals, tax and customer into the shared
        /// list and renders. Deleted order rows and the booking note are cleaned up at the end.
        /// </summary>
        private static async Task<bool> PrintCoreKotCore(string table, string invoiceno, string Billformat, string PrinterNamex = "", bool Nprint = false,
            ZendeRix.Models.SalesModel.InvoiceMainDatas? _InvoiceDtx = null, bool firstKot = false, bool runningOrderKot = false, bool deleteOrderKot = false,
            string floorPrinter = "", string floorNo = "", string forceInvoiceType = "", string forcePrinterName = "", int forcePrinterId = 0,
            bool skipRowCleanup = false, DeviceRenderSink? deviceRenderSink = null)
        {
            // Clears the shared print list so no earlier render's tables leak into the tickets.
            PrintDesignModel._PrintDataTablelList.Dispose();
            // A device render must never spool or queue, so Nprint is forced and the queue branch
            // below is skipped.
            bool isDeviceRender = deviceRenderSink != null;
            if (isDeviceRender)
            {
                Nprint = true;
            }
            try
            {
                var kx = new KotRoutingQuery();
                // Escaped once for all queries of this print.
                string invoiceSql = MySqlHelper.EscapeString(invoiceno ?? "");
                bool isItemDelete = _InvoiceDtx?.RunningOrder == true || runningOrderKot;
                bool isDeleteOrder = _InvoiceDtx?.DeleteOrder == true || deleteOrderKot;
                // The line filter is applied when invoice data or a running or delete flag is
                // given. A plain call prints all of the invoice's lines.
                string additionalCondition = (_InvoiceDtx != null || isItemDelete || isDeleteOrder) ? GetKotSqlLineFilter(table, isItemDelete, isDeleteOrder) : "";
                // Queue job type: a delete order gives KOTCancel, ahead of the running-order
                // check. A running order gives KOTFirst for the first KOT and KOTRunning after
                // that. Anything else gives KOT.
                string KOT = isDeleteOrder ? "KOTCancel" : isItemDelete ? (firstKot ? "KOTFirst" : "KOTRunning") : "KOT";
                bool kotPrinterForceRemote = false;
                List<int> queuedPrinterIds = new List<int>();
                int? legacyPrinterId = null;

                List<int> orderTypePrinterIds = await GetOrderTypeKotPrinterIdsAsync(table, invoiceno, _InvoiceDtx);

                // Routes by printer id when KOT printing is remote globally, a printer id is
                // forced, or the order type has remote printers.
                bool kotRemote = SettingsModel._PelbevanSet.KOTPrinterIsRemote || forcePrinterId > 0 || orderTypePrinterIds.Count > 0;
                // A floor printer or floor number makes this a floor order: ungrouped, no route
                // explosion, and one ticket for all lines.
                bool isFloorRemoteOrder = !string.IsNullOrEmpty(floorPrinter) || !string.IsNullOrEmpty(floorNo);
                kx._grouped = !isFloorRemoteOrder;
                string? orderFloorName = null;
                string? orderTypeKot = null;
                string initialPrinterName = PrinterNamex;
                // Configured grouping levels, each turned into (alias, SQL key) by KotLevelKeys.
                var kGroupLevels = SettingsModel._PelbevanSet.KotGroupOrderEffective;
                var kLevelsKeys = KotLevelKeys(kGroupLevels);

                // InvoiceType and RefCategory are always wrapped in ANY_VALUE, which MySQL also
                // accepts in an ungrouped query.
                var selectedParts = new List<string>
                {
                    kx.Expr(KotPrinterExpression, "Printer"),
                    kx.Expr(KotPrinterIdExpression, "PrinterID"), // for printer-id matching
                    "ANY_VALUE(s.`invoicetype`) AS 'InvoiceType'"
                };
                selectedParts.Add("ANY_VALUE(COALESCE(i.`Category`,'')) AS 'RefCategory'");
                foreach (var kl in kLevelsKeys)
                    selectedParts.Add(kx.Expr(kl.key, kl.part));
                var descSelect = string.Join(", ", selectedParts);

                var groupExprs = new List<string>();
                // Group expressions follow the configured level order. The Printer level
                // contributes both the resolved name and id, and other levels contribute their
                // split key.
                foreach (var kl in kGroupLevels)
                {
                    if (kl == ZendeRix.Constants.KotRoutingLevel.Printer)
                    {
                        groupExprs.Add(KotPrinterExpression);
                        groupExprs.Add(KotPrinterIdExpression);
                    }
                    else
                    {
                        var levelKey = KotLevelKeys(new[] { kl }).FirstOrDefault();
                        if (levelKey.key != null) groupExprs.Add(levelKey.key);
                    }
                }
                // GROUP BY and ORDER BY use the same list, so tickets are ordered by routing.
                string orderByClause = kx._grouped
                    ? $" GROUP BY {string.Join(", ", groupExprs)} ORDER BY {string.Join(", ", groupExprs)}"
                    : "";
                // All later queries read the permanent sales table instead of the temporary one.
                if (table == "sales_items_temp") { table = "sales_items"; }
                string sql = $"SELECT {descSelect} FROM `{table}` s {KotRoutingJoins} " +
                             $"WHERE `InvoiceNo`='{invoiceSql}'{additionalCondition}{KotVoidFilter} {orderByClause}";
                var dt = new System.Data.DataTable();
                kx.dtxColumns = null;
                // Streams routing rows. Columns are created from the first row's names.
                await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(sql, kx.ReadRoutingRow))
                {
                    if (kx.dtxColumns != null && dt.Columns.Count == 0)
                    {
                        foreach (var cn in kx.dtxColumns)
                            dt.Columns.Add(cn);
                    }
                    dt.Rows.Add(row);
                }

                // Shows an item-count toast and sets the caller's in-memory booking note according
                // to the order state.
                if (_InvoiceDtx != null)
                {
                    if (_InvoiceDtx.RunningOrder && !firstKot)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Running Order in " + _InvoiceDtx.invvvtxt;
                        MessageBox2.GetService().ShowI("Print Running Order", table + " Item Count : " + dt.Rows.Count.ToString(), 2);
                    }
                    else if (_InvoiceDtx.DeleteOrder)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Delete Order FROM " + _InvoiceDtx.invvvtxt;
                        MessageBox2.GetService().ShowN("Print Item Delete", table + " Item Count : " + dt.Rows.Count.ToString(), 2);
                    }
                    else
                    {
                        MessageBox2.GetService().ShowS("Print Order", table + " Item Count : " + dt.Rows.Count.ToString(), 2);
                    }
                }
                // No routing rows: returns false before anything is printed or queued.
                if (dt == null) return false;
                if (dt.Rows.Count == 0) return false;
                // Stays 0 for normal orders, so every ticket runs. For floor orders it becomes 1
                // after the first ticket, ending the loop.
                int kotOrder = 0;

                // Group rows into tickets.
                var tickets = BuildKotTickets(dt, kotRemote, kLevelsKeys, !isFloorRemoteOrder);
                foreach (var tk in tickets)
                {
                    var kt = new KotTicketQuery();
                    var rowy = tk.Row;
                    // Ticket filter: its routing pairs plus its level values.
                    string itemFilter = BuildKotTicketFilter(tk, kLevelsKeys);
                    if (kotOrder > 0) break;
                    if (isFloorRemoteOrder)
                    {
                        kotOrder = kotOrder + 1;
                        // A floor order prints all filtered lines on one ticket, so the per-ticket
                        // filter is cleared.
                        itemFilter = "";
                    }
                    string isOrderTypeStr = rowy["InvoiceType"] == null || rowy["InvoiceType"] == DBNull.Value ? "" : rowy["InvoiceType"].ToString();

                    // In remote mode "3, 5,3" gives ids [3, 5]. Non-numeric names add nothing. In
                    // local mode the list starts empty.
                    var ticketTokens = new List<int>();
                    string floorTag = "";
                    foreach (var t in ((kotRemote ? tk.RouteToken : "") ?? "").Split(',', StringSplitOptions.None))
                        if (int.TryParse(t.Trim(), out int tid) && tid > 0 && !ticketTokens.Contains(tid)) ticketTokens.Add(tid);

                    string orderFloorForThisTicket = "";
                    if (isFloorRemoteOrder)
                    {
                        // Floor order: the floorNo argument wins, else the order's stored floor,
                        // read once and cached. Any route ids are dropped.
                        orderFloorForThisTicket = !string.IsNullOrEmpty(floorNo) ? floorNo : (orderFloorName ??= await GetOrderFloorNoAsync(table, invoiceno));
                        ticketTokens.Clear();
                    }
                    else if (SettingsModel._PelbevanSet.FloorPrinterIsRemote && SettingsModel._PelbevanSet.MasterFloorPrinter && ticketTokens.Count == 0 && string.IsNullOrEmpty(initialPrinterName) && string.IsNullOrEmpty(rowy["Printer"]?.ToString()))
                    {
                        orderFloorForThisTicket = orderFloorName ??= await GetOrderFloorNoAsync(table, invoiceno);
                    }

                    if (SettingsModel._PelbevanSet.FloorPrinterIsRemote)
                    {
                        if (!string.IsNullOrEmpty(orderFloorForThisTicket) || (isFloorRemoteOrder && !string.IsNullOrEmpty(floorPrinter)))
                        {
                            // The floor's print-server id, by floor number and then by the
                            // floorPrinter name. floorTag is sent only for floor orders.
                            int floorPrinterId = ResolveFloorPrinterRemoteId(orderFloorForThisTicket, floorPrinter);
                            if (floorPrinterId > 0)
                            {
                                ticketTokens.Add(floorPrinterId);
                                if (isFloorRemoteOrder)
                                {
                                    floorTag = orderFloorForThisTicket;
                                }
                            }
                            else if (string.IsNullOrEmpty(forcePrinterName) && forcePrinterId <= 0)
                            {
                                // Remote floor printing with no id assigned aborts the whole KOT
                                // with false, unless a printer name or id is forced.
                                MessageBox2.GetService().ShowE("Floor " + (string.IsNullOrEmpty(orderFloorForThisTicket) ? "?" : orderFloorForThisTicket) + " is set to print via the Print Server, but no print-server printer is assigned to it. Open Settings > Printer > Floor Printers and pick a \"Print server printer\" for that floor, or switch Floor KOTs back to Local printing.", "Network Print Server", 2);
                                return false;
                            }
                        }
                    }

                    bool fallbackIsRemote = false;
                    // Non-floor tickets with no ids take the order-type ids, else the fallback id,
                    // which is read once per print.
                    if (!isFloorRemoteOrder && ticketTokens.Count == 0)
                    {
                        if (orderTypePrinterIds.Count > 0)
                        {
                            foreach (var pid in orderTypePrinterIds)
                                if (!ticketTokens.Contains(pid)) ticketTokens.Add(pid);
                        }
                        else
                        {
                            legacyPrinterId ??= await GetKotFallbackPrinterIdAsync(table, invoiceno, _InvoiceDtx);
                            // fallbackIsRemote is true for -1 as well as for ids above 0. -1 adds
                            // no id and leads to the missing-printer message below.
                            fallbackIsRemote = legacyPrinterId != 0;
                            if (legacyPrinterId > 0) ticketTokens.Add(legacyPrinterId.Value);
                        }
                    }

                    if (forcePrinterId > 0)
                    {
                        // A forced id skips tickets routed to other ids. Tickets routed to it,
                        // tickets with no ids and floor orders fall through to local rendering.
                        if (!isFloorRemoteOrder && ticketTokens.Count > 0 && !ticketTokens.Contains(forcePrinterId)) continue;
                    }
                    else if (!isDeviceRender && string.IsNullOrEmpty(forcePrinterName) && ticketTokens.Count > 0)
                    {
                        // Each printer id is queued at most once per print, even when several
                        // tickets route to it. RefCategory comes from this ticket's first row.
                        foreach (var pid in ticketTokens)
                        {
                            if (queuedPrinterIds.Contains(pid)) continue;
                            queuedPrinterIds.Add(pid);
                            await PrintQueueHelper.EnqueueAsync(pid, KOT, table, invoiceno, Billformat,
                                rowy["RefCategory"]?.ToString() ?? "", isOrderTypeStr, floorTag);
                            _kotCapture.Value?.QueuedPrinterIds.Add(pid);
                        }
                        // Marks the print as queued, which skips the delete-row clean-up below.
                        // continue skips local rendering for this ticket.
                        kotPrinterForceRemote = true;
                        continue;
                    }
                    else if (!isDeviceRender && string.IsNullOrEmpty(forcePrinterName) && fallbackIsRemote)
                    {
                        // Remote KOT with no default printer: the error is recorded on the capture
                        // and shown, this ticket is skipped, and later tickets still run.
                        _kotCapture.Value?.Errors.Add("KOT printing is marked Remote but no Default KOT printer is assigned.");
                        MessageBox2.GetService().ShowE("KOT printing is marked Remote but no Default KOT printer is assigned in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck the KOT Remote option to print locally again.", "Network Print Server", 2);
                        continue;
                    }

                    #region getting item

                    // Per-line columns. With Price 100, Vat 5 and Disc 10: PriceWithTax 105,
                    // PriceAfterDisc 94.5. Time "14:05" gives Timex "2.05 pm". Size "Large" gives
                    // ItemWithSize "Tea (Large)". Addons ["Sugar","Milk"] lose their brackets and
                    // become "Sugar","Milk", keeping the quotes.
                    string selectedColumns = $"SELECT s.*, DATE_FORMAT(date,'%d/%m/%Y') AS datef, i.`Category` AS 'Cate', (Price * s.Disc) / 100 AS 'PriceD', (Total * s.Disc) / 100 AS 'TotalD', (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.descri' ELSE '' END) AS 'Description',  LOWER(TIME_FORMAT(STR_TO_DATE(Time, '%H:%i'), '%l.%i %p'))  as 'Timex', (Price+(Price*s.Vat/100))-(((Price+(Price*s.Vat/100)) * s.Disc) / 100) 'PriceAfterDisc', s.Price+(s.Price*s.Vat/100) AS PriceWithTax, (s.Price+(s.Price*s.Vat/100))* s.`Qty` AS GTotalWithTax, (Total+TaxAmd) AS 'Gtotal1', Price+(Price*s.Vat/100) AS PriceW, (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.nick' ELSE '' END) AS 'nick', (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.Size' ELSE '' END) AS 'size', (CASE WHEN JSON_VALID(s.moredetails) AND COALESCE(TRIM(s.moredetails->>'$.Size'),'') NOT IN ('','null') THEN CONCAT(s.`Item`, ' (', TRIM(s.moredetails->>'$.Size'), ')') ELSE s.`Item` END) AS 'ItemWithSize', (CASE WHEN JSON_VALID(s.moredetails) THEN REPLACE(REPLACE(JSON_EXTRACT(s.`moredetails`, '$.SCat[*].Desc'), '[', ''), ']', '') ELSE '' END) AS 'Addons', ";
                    string selectedColumns2 = $"(s.Qty/s.Bundle) AS CtnQty  FROM `{table}` s {KotRoutingJoins} ";
                    // A forced invoice type narrows the lines. The line, void and ticket filters
                    // are applied after it.
                    string selectedColumns3 = $"WHERE `InvoiceNo`='{invoiceSql}' {(string.IsNullOrEmpty(forceInvoiceType) ? "" : " AND s.`invoicetype`='" + MySqlHelper.EscapeString(forceInvoiceType) + "' ")}{additionalCondition}{KotVoidFilter} {itemFilter}";
                    string query1 = selectedColumns + selectedColumns2 + selectedColumns3;
                    PrintDataModel.cx = 0;
                    // A new dt1 for each ticket replaces the previous ticket's items.
                    PrintDesignModel._PrintDataTablelList.dt1 = new System.Data.DataTable();
                    kt.dt1Columns = null;
                    await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(query1, kt.ReadItemRow))
                    {
                        if (kt.dt1Columns != null && PrintDesignModel._PrintDataTablelList.dt1.Columns.Count == 0)
                        {
                            foreach (var cn in kt.dt1Columns)
                                PrintDesignModel._PrintDataTablelList.dt1.Columns.Add(cn);
                        }
                        PrintDesignModel._PrintDataTablelList.dt1.Rows.Add(row);
                    }

                    if (PrintDesignModel._PrintDataTablelList.dt1 == null) return false;
                    // A ticket with no item rows ends the whole print with false, so later tickets
                    // are not printed.
                    if (PrintDesignModel._PrintDataTablelList.dt1.Rows.Count == 0) return false;

                    string tname = table;
                    if (tname == "sales_items_temp") { tname = "sales_items"; }
                    string moretails = await PelbeVanDb.MySQLStringAsync("SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + tname + "' AND `RefNo`='" + invoiceSql + "';");
                    var morproces = new ZendeRix.Models.SalesModel.InvMoreDetails();

                    if (ZendeRixHelper.IsValidJson(moretails))
                    {
                        // Invalid or missing JSON keeps a default InvMoreDetails, and the lines
                        // below read its Shipmentx.
                        morproces = JsonConvert.DeserializeObject<ZendeRix.Models.SalesModel.InvMoreDetails>(moretails)!;
                    }
                    PrintDesignModel._PrintDataTablelList._Shipment = morproces.Shipmentx;
                    if (morproces.Shipmentx.Addr != null)
                    {
                        PrintDesignModel._PrintDataTablelList._Addr = morproces.Shipmentx.Addr;
                    }
                    if (morproces.Shipmentx.exportDetails != null)
                    {
                        PrintDesignModel._PrintDataTablelList._ExportDetails = morproces.Shipmentx.exportDetails;
                    }
                    if (morproces.Shipmentx.DispatchDtls != null)
                    {
                        PrintDesignModel._PrintDataTablelList._DispatchDetails = morproces.Shipmentx.DispatchDtls;
                    }
                    if (morproces.Shipmentx.ShippingDtls != null)
                    {
                        PrintDesignModel._PrintDataTablelList._ShippingDtls = morproces.Shipmentx.ShippingDtls;
                    }
                    // The order packet is read from the database for each ticket. It is a separate
                    // object from the caller's _InvoiceDtx.Orderx.
                    PrintDesignModel._PrintDataTablelList._OrderT = morproces.Orderx;
                    SyncIssuedGroupCouponsForPrint(PrintDesignModel._PrintDataTablelList._OrderT, morproces);
                    ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(PrintDesignModel._PrintDataTablelList._OrderT);


                    // Shop name and TIN are escaped because they go inside a SQL string literal in
                    // the QR text.
                    var shopname = MySqlHelper.EscapeString(SettingsModel._PelbevanSet.ShopName ?? "");
                    var tin = MySqlHelper.EscapeString(SettingsModel._PelbevanSet.TIN ?? "");
                    PrintDesignModel._PrintDataTablelList.dt2 = new System.Data.DataTable();
                    kt.dt2Columns = null;
                    // Totals cover every line of the invoice, not only this ticket's. RoundOff =
                    // SUM(GTotal) - SUM(ROUND(GTotal)): 10.4 and 5.3 give 15.7 - 15 = 0.7.
                    // Oldcredit1 = Oldcredit + LEAST(0, total - paid), and Balance = payment -
                    // total.
                    string query2 = "SELECT  SUM(GTotal) AS 'GTotalSum',(SUM(GTotal)+" + PrintDesignModel._PrintDataTablelList._Shipment.ShipmentCharge.ToString() + ") AS 'GTotalSumShipment', SUM(MRP * Bundle) AS 'MrpSum'," +
                                        " SUM((Price+(Price*Vat/100))*`Qty`) AS GTotalWithTax, SUM(ROUND(GTotal)) AS 'GTotalSumR',SUM(`mrp` * `Bundle`) - SUM(GTotal) AS 'MrpDiscount', COUNT(Item) AS 'TotalItemCount', SUM(GTotal) - SUM(ROUND(GTotal)) AS 'RoundOff', SUM(Total) AS 'ttl'," +
                                        " SUM((Price+(Price*Vat/100))-(((Price+(Price*Vat/100)) * Disc) / 100)) AS 'PriceAfterDiscTotal', SUM(`Total`+`TaxAmd`) AS 'SumTotalW', SUM((Total * Disc) / 100) AS 'DiscoundSum', IF(SGST > 0,ROUND(SUM(TaxAmd / 2), 2),'0') AS 'TotalSGST'," +
                                        " IF(CGST > 0, ROUND(SUM(TaxAmd / 2), 2),'0') AS 'TotalCGST', IF(IGST > 0, ROUND(SUM(TaxAmd), 2), '0') AS 'TotalIGST', SUM((((Price+(Price*Vat/100))*`Qty`) * Disc) / 100) AS 'DiscoundSum2'," +
                                        " SUM(Total-((Total * Disc) / 100)) AS 'TaxableAmount', ROUND(SUM(TaxAmd), 2) AS 'TaxSum',Oldcredit, ROUND(Oldcredit + LEAST(0, SUM(GTotal) - (payment + cardpayment)), 2) AS 'Oldcredit1', ROUND(payment - SUM(GTotal), 2) AS Balance," +
                                        $"CONCAT('Shop Name: {shopname}', 'VAT No: {tin}',' Invoice No: ',`InvoiceNo`,' Date: ',DATE_FORMAT(`date`,'%d/%m/%Y'),' ',`Time`,' Taxble Amount: ',SUM(GTotal)-SUM(TaxAmd)  ,' Tax Amount: ',ROUND(SUM(TaxAmd), 2),' Total Amount: ',SUM(GTotal)) AS 'QRSA', SUM(Qty) AS 'TQty' FROM `{table}` WHERE InvoiceNo='{invoiceSql}' ";
                    await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(query2, kt.ReadTotalsRow))
                    {
                        if (kt.dt2Columns != null && PrintDesignModel._PrintDataTablelList.dt2.Columns.Count == 0)
                        {
                            foreach (var cn in kt.dt2Columns)
                                PrintDesignModel._PrintDataTablelList.dt2.Columns.Add(cn);
                        }
                        PrintDesignModel._PrintDataTablelList.dt2.Rows.Add(row);
                    }

                    #endregion getting item

                    #region getting tax 

                    PrintDesignModel._PrintDataTablelList.dt3 = new System.Data.DataTable();
                    kt.dt3Columns = null;
                    // One dt3 row per VAT rate, with CGST and SGST as halves of the tax. Vat 5
                    // gives VATx 2.5.
                    string query3 = "SELECT ROUND(SUM(TaxAmd/2),2) AS 'GSTx', SUM(TaxAmd) AS 'TotalTaxAmd',Vat,SUM(TaxAmd/2) AS 'CGST',SUM(TaxAmd/2) AS 'SGST',IGST AS 'IGST',ROUND(Vat/2,2) AS 'VATx', SUM(`Total`) AS 'Taxable' FROM `" + table + "` WHERE `InvoiceNo`='" + invoiceSql + "' group by Vat";
                    await foreach (object[] row in PelbeVanDb.MySQLStreamAsync(query3, kt.ReadTaxRow))
                    {
                        if (kt.dt3Columns != null && PrintDesignModel._PrintDataTablelList.dt3.Columns.Count == 0)
                        {
                            foreach (var cn in kt.dt3Columns)
                                PrintDesignModel._PrintDataTablelList.dt3.Columns.Add(cn);
                        }
                        PrintDesignModel._PrintDataTablelList.dt3.Rows.Add(row);
                    }
                    #endregion

                    #region Getting Party Detail

                    // The customer comes from the first item row's Cosid. An empty id becomes "0".
                    string Coscode = PrintDesignModel._PrintDataTablelList.dt1.Rows[0]["Cosid"].ToString()!;
                    if (Coscode == "") { Coscode = "0"; }

                    PrintDesignModel._PrintDataTablelList.dt4 = new System.Data.DataTable();
                    string[]? columnss = null;

                    await foreach (var c in PelbeVanDb.MySQLStreamAsync<ZendeRix.Models.Sealed.Customer>($"SELECT * FROM customer WHERE id='{MySqlHelper.EscapeString(Coscode)}';",
                    r =>
                        {
                            var extraDetails = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");

                            var customers = new ZendeRix.Models.Sealed.Customer
                            {
                                Id = r.IsDBNull("id") ? string.Empty : r.GetString("id"),
                                SlNo = r.IsDBNull("slno") ? (int?)null : r.GetInt32("slno"),
                                Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                                Address = r.IsDBNull("address") ? string.Empty : r.GetString("address"),
                                Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                                Credit = r.IsDBNull("Credit") ? (double?)null : r.GetDouble("Credit"),
                                DueDate = r.IsDBNull("DueDate") ? (DateTime?)null : r.GetDateTime("DueDate"),
                                Giftcard = r.IsDBNull("Giftcard") ? string.Empty : r.GetString("Giftcard"),
                                MobNo = r.IsDBNull("MobNo") ? string.Empty : r.GetString("MobNo"),
                                UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                                Place = r.IsDBNull("place") ? string.Empty : r.GetString("place"),
                                Group = r.IsDBNull("group") ? string.Empty : r.GetString("group"),
                                State = r.IsDBNull("state") ? string.Empty : r.GetString("state"),
                                GSTIN = r.IsDBNull("GSTIN") ? string.Empty : r.GetString("GSTIN"),
                                Statecode = r.IsDBNull("statecode") ? string.Empty : r.GetString("statecode"),
                                Point = r.IsDBNull("Point") ? (double?)null : r.GetDouble("Point"),
                                Opening = r.IsDBNull("opening") ? (double?)null : r.GetDouble("opening"),
                                OpeningDate = r.IsDBNull("openingDate") ? (DateTime?)null : r.GetDateTime("openingDate"),
                                Status = r.IsDBNull("status") ? string.Empty : r.GetString("status"),
                                Moredetails = ZendeRixHelper.TryDeserialize<CusMoreLis>(extraDetails)
                            };
                            return customers;
                        }))
                    {
                        if (columnss == null)
                        {
                            // Fixed customer column layout for templates. idd holds SlNo, and null
                            // dates become DateTime.MinValue.
                            columnss = new[] { "id", "idd", "Name", "address", "code", "Credit", "DueDate", "Giftcard", "MobNo", "UID", "place", "group", "state", "GSTIN", "statecode", "Point", "opening", "openingDate", "status", "moredetails" };
                            foreach (var cn in columnss)
                                PrintDesignModel._PrintDataTablelList.dt4.Columns.Add(cn);
                        }
                        var dr = PrintDesignModel._PrintDataTablelList.dt4.NewRow();
                        dr["id"] = c.Id ?? string.Empty;
                        dr["idd"] = c.SlNo ?? 0;
                        dr["Name"] = c.Name ?? string.Empty;
                        dr["address"] = c.Address ?? string.Empty;
                        dr["code"] = c.Code ?? string.Empty;
                        dr["Credit"] = c.Credit ?? 0;
                        dr["DueDate"] = c.DueDate ?? DateTime.MinValue;
                        dr["Giftcard"] = c.Giftcard ?? string.Empty;
                        dr["MobNo"] = c.MobNo ?? string.Empty;
                        dr["UID"] = c.UID ?? string.Empty;
                        dr["place"] = c.Place ?? string.Empty;
                        dr["group"] = c.Group ?? string.Empty;
                        dr["state"] = c.State ?? string.Empty;
                        dr["GSTIN"] = c.GSTIN ?? string.Empty;
                        dr["statecode"] = c.Statecode ?? string.Empty;
                        dr["Point"] = c.Point ?? 0;
                        dr["opening"] = c.Opening ?? 0;
                        dr["openingDate"] = c.OpeningDate ?? DateTime.MinValue;
                        dr["status"] = c.Status ?? string.Empty;
                        dr["moredetails"] = JsonConvert.SerializeObject(c.Moredetails ?? new CusMoreLis());
                        PrintDesignModel._PrintDataTablelList.dt4.Rows.Add(dr);
                    }
                    #endregion

                    #region oldstatusremoved

                    // Overrides the printed order's note: "Running Order" for later running KOTs
                    // and "Item Delete" for delete orders.
                    if (isItemDelete && !firstKot)
                    {
                        PrintDesignModel._PrintDataTablelList._OrderT.BookingNote = "Running Order";
                    }
                    else if (isDeleteOrder)
                    {
                        PrintDesignModel._PrintDataTablelList._OrderT.BookingNote = "Item Delete";
                    }

                    #endregion
                    // The template is read again for each ticket.
                    var result = await PelbeVanPrintHelper.GetPrintData(Billformat);
                    var printDoc = result;
                    bool specificratePrint = false;
                    // Local mode prints on the route token, a printer name. Remote mode uses the
                    // row's resolved Printer name, which may be empty or a comma list.
                    string PrinterNamexx = !kotRemote ? tk.RouteToken : rowy["Printer"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(PrinterNamexx))
                    {
                        PrinterNamex = PrinterNamexx;
                        specificratePrint = true;
                    }



                    // No name yet: the master floor printer for the order's floor is used.
                    if (SettingsModel._PelbevanSet.MasterFloorPrinter == true && PrinterNamex == "")
                    {
                        var orderFloor = PrintDesignModel._PrintDataTablelList._OrderT.Flr;
                        string florPrint = getFloorPrinter(orderFloor);
                        PrinterNamex = florPrint;
                        if (!string.IsNullOrEmpty(florPrint))
                        {
                            specificratePrint = true;
                        }
                    }

                    // An explicit floor printer overrides every route.
                    if (!string.IsNullOrEmpty(floorPrinter))
                    {
                        PrinterNamex = floorPrinter;
                        specificratePrint = true;
                    }
                    // Unrouted tickets fall back, in order, to the order type's local printer
                    // (only when order-type routing is not remote), then KOTPrinterLocal, then the
                    // caller's printer.
                    if (specificratePrint == false)
                    {
                        string typaprinter = "";
                        if (!PelbevanPref._orgRules.POS.OrderTypePrinterIsRemote)
                        {
                            var orderType = orderTypeKot ?? (orderTypeKot = await GetOrderTypeAsync(table, invoiceno, _InvoiceDtx));
                            typaprinter = PelbevanPref._orgRules.POS.GetKotPrinterForOrderType(orderType);
                        }
                        if (!string.IsNullOrEmpty(typaprinter))
                        {
                            PrinterNamex = typaprinter;
                        }
                        else if (!string.IsNullOrEmpty(SettingsModel._PelbevanSet.KOTPrinterLocal))
                        {
                            PrinterNamex = SettingsModel._PelbevanSet.KOTPrinterLocal;
                        }
                        else
                        {
                            PrinterNamex = initialPrinterName;
                        }
                    }
                    // BillPrinter1 is the last resort when every other source is empty.
                    if (string.IsNullOrEmpty(PrinterNamex))
                    {
                        PrinterNamex = SettingsModel._PelbevanSet.BillPrinter1;
                    }

                    // Client-only operations (force local retry / designer test) pin the printer.
                    if (!string.IsNullOrEmpty(forcePrinterName))
                    {
                        // A forced printer name overrides every choice above.
                        PrinterNamex = forcePrinterName;
                    }

                    // Local-print capture: push the renderer's raster sink so the page rasters are collected instead of spooled.
                    if (deviceRenderSink != null || _kotCapture.Value != null || !string.IsNullOrEmpty(PrinterNamex))
                    {
                        // The capture applies only when no device sink is given. The device sink
                        // takes precedence.
                        var capture = deviceRenderSink == null ? _kotCapture.Value : null;
                        if (capture != null)
                        {
                            var cap = new PrintDocumentBuilder.RasterCapture(capture.Dpi);
                            using (PrintDocumentBuilder.PushRasterCapture(cap))
                            {
                                await PrintDocumentBuilder.CreatePdfDocument(printDoc);
                                PrintDocumentBuilder.FinishRaster();
                            }
                            // Only tickets that produced pages are captured. Routed records
                            // whether the printer came from a specific route.
                            if (cap.Pages.Count > 0)
                                capture.Tickets.Add(new KotTicketImage(PrinterNamex, specificratePrint, cap.Pages));
                        }
                        else if (deviceRenderSink != null || SettingsModel._PelbevanSet.PrintMethod == "document")
                        {
                            // A device render passes its sink and Nprint true, so the bytes are
                            // captured and not spooled.
                            await PrintDocAllAsync(printDoc, PrinterNamex, Nprint: Nprint, captureSink: deviceRenderSink);
                        }
                    }
                }

                // Cleanup of the deleted-order rows, skipped for device renders and when the KOT was queued to the print server.
                if (deviceRenderSink == null && ((_InvoiceDtx?.DeleteOrder ?? false) || deleteOrderKot) && !kotPrinterForceRemote && !skipRowCleanup)
                {
                    // Skip when jobs are still pending.
                    if (!await PrintQueueHelper.HasPendingKotJobsAsync(table, invoiceno))
                    {
                        // Removes the order rows marked 'delete1' once no KOT jobs for the invoice
                        // are pending.
                        await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `orders` WHERE `invoiceno` = '{invoiceSql}' AND `refinvoice`='delete1';");
                    }
                }

                // Clear the running-order note so the next add puts only the new items.
                // Skipped for device renders and local-print capture.
                if (deviceRenderSink == null && _kotCapture.Value == null)
                {
                    // Clears the booking note in the database and in the caller's invoice data for
                    // normal prints.
                    await ClearBookingNoteAsync(table, invoiceno, _InvoiceDtx);
                }
                // True once all tickets are handled, even if some were skipped or produced
                // nothing.
                return true;
            }
            catch (Exception ex)
            {
                // Errors are logged through Debug only and return false.
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintCoreKot");
                return false;
            }
        }

        // ===== KOT KOT KOT KKOT =====
        
        public static async Task<bool> PrintCoreKotAsync(string invoiceno, string table, string Billformat, bool Nprint, int forcePrinterId = 0, string forcePrinterName = "", string forceInvoiceType = "", string floorPrinter = "", bool skipRowCleanup = false , string floorNo = "",
            ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx = null, bool runningOrderKot = false, bool deleteOrderKot = false, bool firstKot = false, string PrinterNamex = "")
        {
            // Variant of the KOT print that runs without taking the render gate and has no device
            // sink or capture. It writes the same shared list.
            PrintDesignModel._PrintDataTablelList.Dispose();
            string kotSqlLineFilter = "";
            try
            {
                // A running or delete state comes from the flags or from the invoice data.
                bool runningOrder = runningOrderKot || (_InvoiceDtx != null ? _InvoiceDtx.RunningOrder : false);
                bool deleteOrder = deleteOrderKot || (_InvoiceDtx != null ? _InvoiceDtx.DeleteOrder : false);

                string invoiceNoSql = MySqlHelper.EscapeString(invoiceno ?? "");

                // Same rule as the core: a line filter is applied only with invoice data or a
                // flag.
                if (_InvoiceDtx != null || runningOrder || deleteOrder)
                {
                    kotSqlLineFilter = PrintBulid.GetKotSqlLineFilter(table, runningOrder, deleteOrder);
                }

                // Delete gives KOTCancel, running gives KOTFirst or KOTRunning, anything else
                // gives KOT.
                string kotJobType = deleteOrder ? "KOTCancel" : runningOrder ? (firstKot ? "KOTFirst" : "KOTRunning") : "KOT";
                bool queuedToPrintServer = false;
                // Printer ids already queued in this print, so each gets a single job.
                HashSet<int> printedKotPrinterIds = new HashSet<int>();
                int? kotPrinterFallbackId = null;

                List<int> orderTypePrinterIds = await GetOrderTypeKotPrinterIdsAsync(table, invoiceno, _InvoiceDtx);
                // Routes by id when KOT is remote, a printer id is forced, or the order type has
                // remote printers.
                bool useKotRoutingJoin = ZendeRix.Models.SettingsModel._PelbevanSet.KOTPrinterIsRemote
                    || forcePrinterId > 0
                    || orderTypePrinterIds.Count > 0;
                // Floor printing turns grouping off and yields a single ticket.
                bool isFloorPrinting = !string.IsNullOrEmpty(floorPrinter) || !string.IsNullOrEmpty(floorNo);
                bool grouped = !isFloorPrinting;
                string floorNoForKot = null;
                string orderTypeForKot = null;

                string printerName = PrinterNamex;
                List<KotRoutingLevel> kotLevels = ZendeRix.Models.SettingsModel._PelbevanSet.KotGroupOrderEffective;
                List<(string name, string exp)> extraGroupParts = KotLevelKeys(kotLevels);

                // ANY_VALUE wrapping while grouped, as KotRoutingQuery.Expr does.
                string SelectColumn(string exp, string name) => grouped ? $"ANY_VALUE({exp}) AS '{name}'" : $"{exp} AS '{name}'";

                List<string> selectParts = new List<string>
                {
                    SelectColumn(KotPrinterExpression, "Printer"),
                    SelectColumn(KotPrinterIdExpression, "PrinterID"),
                    "ANY_VALUE(s.`invoicetype`) AS 'InvoiceType'",
                    "ANY_VALUE(COALESCE(i.`Category`,'')) AS 'RefCategory'"
                };
                // KotLevelKeys returns (alias, SQL) positionally, so name is the alias and exp is
                // the SQL key.
                foreach ((string name, string exp) in extraGroupParts)
                    selectParts.Add(SelectColumn(exp, name));

                List<string> groupByParts = new List<string>();
                // Printer level adds the name and id expressions, and other levels add their split
                // key, in configured order.
                foreach (KotRoutingLevel lv in kotLevels)
                {
                    if (lv == KotRoutingLevel.Printer)
                    {
                        groupByParts.Add(KotPrinterExpression);
                        groupByParts.Add(KotPrinterIdExpression);
                        continue;
                    }

                    (string name, string exp) part = PrintBulid.KotLevelKeys(new[] { lv }).FirstOrDefault();
                    if (part.exp != null) groupByParts.Add(part.exp);
                }

                string groupByClause = grouped
                    ? " GROUP BY " + string.Join(", ", groupByParts) + " ORDER BY " + string.Join(", ", groupByParts)
                    : "";
                string queryLine = $"SELECT {string.Join(", ", selectParts)} FROM `{table}` s {KotRoutingJoins} " +
                                   $"WHERE `InvoiceNo`='{invoiceNoSql}'{kotSqlLineFilter}{KotVoidFilter} {groupByClause}";
                DataTable dtpr = new DataTable();
                string[] dtx = null;
                // The mapper turns DBNull into null, which DataRowCollection.Add stores as DBNull.
                await foreach (object[] rowData in PelbeVanDb.MySQLStreamAsync(queryLine, r =>
                {
                    if (dtx == null)
                        dtx = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i)).ToArray();
                    return Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();
                }, "", null))
                {
                    if (dtx != null && dtpr.Columns.Count == 0)
                    {
                        foreach (string col in dtx) dtpr.Columns.Add(col);
                    }
                    dtpr.Rows.Add(rowData);
                }

                // Toast plus a note on the caller's invoice data, as in the core.
                if (_InvoiceDtx != null)
                {
                    if (_InvoiceDtx.RunningOrder && !firstKot)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Running Order in " + _InvoiceDtx.invvvtxt;
                        MessageBox2.GetService().ShowI("Print Running Order", table + " Item Count : " + dtpr.Rows.Count.ToString());
                    }
                    else if (_InvoiceDtx.DeleteOrder)
                    {
                        _InvoiceDtx.Orderx.BookingNote = "Delete Order FROM " + _InvoiceDtx.invvvtxt;
                        MessageBox2.GetService().ShowN("Print Item Delete", table + " Item Count : " + dtpr.Rows.Count.ToString());
                    }
                    else
                    {
                        MessageBox2.GetService().ShowS("Print Order", table + " Item Count : " + dtpr.Rows.Count.ToString());
                    }
                }

                if (dtpr == null) return false;
                // No routing rows: false before anything happens.
                if (dtpr.Rows.Count == 0) return false;

                int kotTicketIndex = 0;
                // Tickets by id in remote mode and by name in local mode. Comma routes are
                // exploded unless floor printing.
                List<KotTicket> kotTickets = PrintBulid.BuildKotTickets(dtpr, useKotRoutingJoin, extraGroupParts, grouped);

                foreach (KotTicket ticket in kotTickets)
                {
                    DataRow row = ticket.Row;
                    string filterPar = PrintBulid.BuildKotTicketFilter(ticket, extraGroupParts);
                    // The loop stops after the first ticket only for floor printing. The item
                    // filter is cleared so that ticket covers every filtered line.
                    if (kotTicketIndex > 0) break;
                    if (isFloorPrinting)
                    {
                        kotTicketIndex++;
                        filterPar = "";
                    }

                    string orderType = row["InvoiceType"]?.ToString() ?? "";
                    List<int> routeKotPrinterIds = new List<int>();
                    string printerFloorNoForKot = "";
                    string routeToken = (useKotRoutingJoin ? ticket.RouteToken : "") ?? "";

                    // Positive numeric tokens become queue targets, deduplicated. Only remote mode
                    // supplies a route token.
                    foreach (string routeComponent in routeToken.Split(','))
                    {
                        if (int.TryParse(routeComponent.Trim(), out int routeKotPrinterId)
                            && routeKotPrinterId > 0
                            && !routeKotPrinterIds.Contains(routeKotPrinterId))
                            routeKotPrinterIds.Add(routeKotPrinterId);
                    }

                    string ticketFloorNoForKot = "";
                    // Floor printing uses the argument floor, else the stored order floor, cached
                    // once. Route ids are discarded.
                    if (isFloorPrinting)
                    {
                        if (!string.IsNullOrEmpty(floorNo))
                            ticketFloorNoForKot = floorNo;
                        else
                        {
                            if (floorNoForKot == null) floorNoForKot = await GetOrderFloorNoAsync(table, invoiceno);
                            ticketFloorNoForKot = floorNoForKot;
                        }
                        routeKotPrinterIds.Clear();
                    }
                    else if (ZendeRix.Models.SettingsModel._PelbevanSet.FloorPrinterIsRemote && ZendeRix.Models.SettingsModel._PelbevanSet.MasterFloorPrinter
                        && routeKotPrinterIds.Count == 0 && string.IsNullOrEmpty(printerName) && string.IsNullOrEmpty(row["Printer"]?.ToString()))
                    {
                        if (floorNoForKot == null) floorNoForKot = await GetOrderFloorNoAsync(table, invoiceno);
                        ticketFloorNoForKot = floorNoForKot;
                    }

                    if (ZendeRix.Models.SettingsModel._PelbevanSet.FloorPrinterIsRemote
                        && (!string.IsNullOrEmpty(ticketFloorNoForKot)
                        || (isFloorPrinting && !string.IsNullOrEmpty(floorPrinter))))
                    {
                        // Adds the floor's print-server id. Without one, and with no forced name
                        // or id, the whole print stops with an error.
                        int floorKotPrinterId = ResolveFloorPrinterRemoteId(ticketFloorNoForKot, floorPrinter);
                        if (floorKotPrinterId > 0)
                        {
                            routeKotPrinterIds.Add(floorKotPrinterId);
                            if (isFloorPrinting) printerFloorNoForKot = ticketFloorNoForKot;
                        }
                        else if (string.IsNullOrEmpty(forcePrinterName) && forcePrinterId <= 0)
                        {
                            MessageBox2.GetService().ShowE($"Floor {(string.IsNullOrEmpty(ticketFloorNoForKot) ? "?" : ticketFloorNoForKot)} is set to print via the Print Server, but no print-server printer is assigned to it. Open Settings > Printer > Floor Printers and pick a \"Print server printer\" for that floor, or switch Floor KOTs back to Local printing.", "Network Print Server");
                            return false;
                        }
                    }

                    bool loadedKotFallback = false;
                    // No ids: order-type ids first, else the fallback id, which is looked up once.
                    if (!isFloorPrinting && routeKotPrinterIds.Count == 0)
                    {
                        if (orderTypePrinterIds.Count > 0)
                        {
                            foreach (int visibleKotPrinterId in orderTypePrinterIds)
                            {
                                if (!routeKotPrinterIds.Contains(visibleKotPrinterId))
                                    routeKotPrinterIds.Add(visibleKotPrinterId);
                            }
                        }
                        else
                        {
                            if (kotPrinterFallbackId == null)
                                kotPrinterFallbackId = await GetKotFallbackPrinterIdAsync(table, invoiceno, _InvoiceDtx);
                            // True for -1 as well as for real ids, so an unassigned remote default
                            // reports the missing-printer message.
                            loadedKotFallback = kotPrinterFallbackId != 0;

                            if (kotPrinterFallbackId > 0)
                                routeKotPrinterIds.Add(kotPrinterFallbackId.Value);
                        }
                    }

                    if (forcePrinterId > 0)
                    {
                        // A forced id skips tickets routed to other printers. The rest are
                        // rendered locally below.
                        if (!isFloorPrinting && routeKotPrinterIds.Count > 0 && !routeKotPrinterIds.Contains(forcePrinterId))
                            continue;
                    }
                    else if (string.IsNullOrEmpty(forcePrinterName) && routeKotPrinterIds.Count > 0)
                    {
                        // Queues each target once per print, tagging floor prints with their floor
                        // number, and then skips local rendering.
                        foreach (int kotPrinterId in routeKotPrinterIds)
                        {
                            if (printedKotPrinterIds.Contains(kotPrinterId)) continue;
                            printedKotPrinterIds.Add(kotPrinterId);
                            await PrintQueueHelper.EnqueueAsync(kotPrinterId, kotJobType, table, invoiceno, Billformat,
                                row["RefCategory"]?.ToString() ?? "", orderType, printerFloorNoForKot);
                        }
                        queuedToPrintServer = true;
                        continue;
                    }
                    else if (string.IsNullOrEmpty(forcePrinterName) && loadedKotFallback)
                    {
                        // Remote KOT without a default printer: message shown, ticket skipped.
                        MessageBox2.GetService().ShowE("KOT printing is marked Remote but no Default KOT printer is assigned in Printer Configuration. Open Settings > Printer > Manage Printer Configuration and assign one, or uncheck the KOT Remote option to print locally again.", "Network Print Server");
                        continue;
                    }

                    // Same per-line columns as the core except size and ItemWithSize, so templates
                    // that need those get them only from PrintCoreKotCore.
                    string queryLine2 = $"SELECT s.*, DATE_FORMAT(date,'%d/%m/%Y') AS datef, i.`Category` AS 'Cate', " +
                                        $"(Price * s.Disc) / 100 AS 'PriceD', (Total * s.Disc) / 100 AS 'TotalD', (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.descri' ELSE '' END) AS 'Description',  LOWER(TIME_FORMAT(STR_TO_DATE(Time, '%H:%i'), '%l.%i %p'))  as 'Timex', (Price+(Price*s.Vat/100))-(((Price+(Price*s.Vat/100)) * s.Disc) / 100) 'PriceAfterDisc', " +
                                        $"s.Price+(s.Price*s.Vat/100) AS PriceWithTax, (s.Price+(s.Price*s.Vat/100))* s.`Qty` AS GTotalWithTax, " +
                                        $"(Total+TaxAmd) AS 'Gtotal1', Price+(Price*s.Vat/100) AS PriceW, (CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.nick' ELSE '' END) AS 'nick', " +
                                        $"(CASE WHEN JSON_VALID(s.moredetails) THEN REPLACE(REPLACE(JSON_EXTRACT(s.`moredetails`, '$.SCat[*].Desc'), '[', ''), ']', '') ELSE '' END) AS 'Addons', " +
                                        $"(s.Qty/s.Bundle) AS CtnQty " +
                                        $" FROM `{table}` s {KotRoutingJoins} " +
                                        $"WHERE `InvoiceNo`='{invoiceNoSql}' " +
                                        $"{(string.IsNullOrEmpty(forceInvoiceType) ? "" : " AND s.`invoicetype`='" + MySqlHelper.EscapeString(forceInvoiceType) + "' ")}" +
                                        $"{kotSqlLineFilter}{KotVoidFilter} {filterPar}";

                    PrintDataModel.cx = 0;
                    // A new dt1 for each ticket.
                    PrintDesignModel._PrintDataTablelList.dt1 = new DataTable();
                    string[] dt1Columns = null;
                    await foreach (object[] rowData in PelbeVanDb.MySQLStreamAsync(queryLine2, r =>
                    {
                        if (dt1Columns == null)
                            dt1Columns = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i)).ToArray();
                        return Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();
                    }, "", null))
                    {
                        if (dt1Columns != null && PrintDesignModel._PrintDataTablelList.dt1.Columns.Count == 0)
                        {
                            foreach (string col in dt1Columns) PrintDesignModel._PrintDataTablelList.dt1.Columns.Add(col);
                        }
                        PrintDesignModel._PrintDataTablelList.dt1.Rows.Add(rowData);
                    }

                    if (PrintDesignModel._PrintDataTablelList.dt1 == null) return false;
                    // A ticket with no items ends the whole print with false.
                    if (PrintDesignModel._PrintDataTablelList.dt1.Rows.Count == 0) return false;

                    // The temporary table's details are read under "sales_items".
                    string dbname = table == "sales_items_temp" ? "sales_items" : table;

                    string invMoreDetailsJson = await PelbeVanDb.MySQLStringAsync($"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{dbname}' AND `RefNo`='{invoiceNoSql}';", "");
                    ZendeRix.Models.SalesModel.InvMoreDetails idata = new ZendeRix.Models.SalesModel.InvMoreDetails();
                    // Invalid JSON keeps a default packet.
                    if (invMoreDetailsJson.IsValidJson()) idata = JsonConvert.DeserializeObject<ZendeRix.Models.SalesModel.InvMoreDetails>(invMoreDetailsJson);

                    PrintDesignModel._PrintDataTablelList._Shipment = idata.Shipmentx;
                    if (idata.Shipmentx.Addr != null) PrintDesignModel._PrintDataTablelList._Addr = idata.Shipmentx.Addr;
                    if (idata.Shipmentx.exportDetails != null) PrintDesignModel._PrintDataTablelList._ExportDetails = idata.Shipmentx.exportDetails;
                    if (idata.Shipmentx.DispatchDtls != null) PrintDesignModel._PrintDataTablelList._DispatchDetails = idata.Shipmentx.DispatchDtls;
                    if (idata.Shipmentx.ShippingDtls != null) PrintDesignModel._PrintDataTablelList._ShippingDtls = idata.Shipmentx.ShippingDtls;
                    PrintDesignModel._PrintDataTablelList._OrderT = idata.Orderx;
                    PrintBulid.SyncIssuedGroupCouponsForPrint(PrintDesignModel._PrintDataTablelList._OrderT, idata);
                    ZendeRix.Models.SalesModel.OrderT.ApplyCustomTableNamesForPrint(PrintDesignModel._PrintDataTablelList._OrderT);

                    string shopName = MySqlHelper.EscapeString(ZendeRix.Models.SettingsModel._PelbevanSet.ShopName ?? "");
                    string tin = MySqlHelper.EscapeString(ZendeRix.Models.SettingsModel._PelbevanSet.TIN ?? "");

                    PrintDesignModel._PrintDataTablelList.dt2 = new DataTable();
                    string[] dt2Columns = null;
                    // Totals cover the whole invoice, as in the core, including the shipment
                    // charge and round-off columns.
                    await foreach (object[] rowData in PelbeVanDb.MySQLStreamAsync("SELECT  SUM(GTotal) AS 'GTotalSum'," + "(SUM(GTotal)+" + PrintDesignModel._PrintDataTablelList._Shipment.ShipmentCharge + ") AS 'GTotalSumShipment', " + "SUM(MRP * Bundle) AS 'MrpSum', SUM((Price+(Price*Vat/100))*`Qty`) AS GTotalWithTax, SUM(ROUND(GTotal)) AS 'GTotalSumR'," + "SUM(`mrp` * `Bundle`) - SUM(GTotal) AS 'MrpDiscount', COUNT(Item) AS 'TotalItemCount', SUM(GTotal) - SUM(ROUND(GTotal)) AS 'RoundOff', " + "SUM(Total) AS 'ttl', SUM((Price+(Price*Vat/100))-(((Price+(Price*Vat/100)) * Disc) / 100)) AS 'PriceAfterDiscTotal', " + "SUM(`Total`+`TaxAmd`) AS 'SumTotalW', SUM((Total * Disc) / 100) AS 'DiscoundSum', IF(SGST > 0,ROUND(SUM(TaxAmd / 2), 2),'0') AS 'TotalSGST', IF(CGST > 0, ROUND(SUM(TaxAmd / 2), 2),'0') AS 'TotalCGST', IF(IGST > 0, ROUND(SUM(TaxAmd), 2), '0') AS 'TotalIGST', " + "SUM((((Price+(Price*Vat/100))*`Qty`) * Disc) / 100) AS 'DiscoundSum2', SUM(Total-((Total * Disc) / 100)) AS 'TaxableAmount', ROUND(SUM(TaxAmd), 2) AS 'TaxSum',Oldcredit, ROUND(Oldcredit + LEAST(0, SUM(GTotal) - (payment + cardpayment)), 2) AS 'Oldcredit1', " +
                                                                                                                    "ROUND(payment - SUM(GTotal), 2) AS Balance,CONCAT('Shop Name: " + shopName + "', 'VAT No: " + tin + "',' Invoice No: ',`InvoiceNo`,' Date: ',DATE_FORMAT(`date`,'%d/%m/%Y'),' ',`Time`,' Taxble Amount: ',SUM(GTotal)-SUM(TaxAmd)  ,' Tax Amount: ',ROUND(SUM(TaxAmd), 2),' Total Amount: ',SUM(GTotal)) AS 'QRSA', SUM(Qty) AS 'TQty'" + " FROM `" + table + "` WHERE InvoiceNo='" + invoiceNoSql + "' ", r =>
                    {
                        if (dt2Columns == null)
                            dt2Columns = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i)).ToArray();
                        return Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();
                    }, "", null))
                    {
                        if (dt2Columns != null && PrintDesignModel._PrintDataTablelList.dt2.Columns.Count == 0)
                        {
                            foreach (string col in dt2Columns) PrintDesignModel._PrintDataTablelList.dt2.Columns.Add(col);
                        }
                        PrintDesignModel._PrintDataTablelList.dt2.Rows.Add(rowData);
                    }
                    PrintDesignModel._PrintDataTablelList.dt3 = new DataTable();
                    string[] dt3Columns = null;
                    // Tax breakdown per VAT rate for the whole invoice.
                    await foreach (object[] rowData in PelbeVanDb.MySQLStreamAsync("SELECT ROUND(SUM(TaxAmd/2),2) AS 'GSTx', SUM(TaxAmd) AS 'TotalTaxAmd',Vat,SUM(TaxAmd/2) AS 'CGST',SUM(TaxAmd/2) AS 'SGST',IGST AS 'IGST',ROUND(Vat/2,2) AS 'VATx', SUM(`Total`) AS 'Taxable' FROM `" + table + "` WHERE `InvoiceNo`='" + invoiceNoSql + "' group by Vat", r =>
                    {
                        if (dt3Columns == null)
                            dt3Columns = Enumerable.Range(0, r.FieldCount).Select(i => r.GetName(i)).ToArray();
                        return Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? null : r.GetValue(i)).ToArray();
                    }, "", null))
                    {
                        if (dt3Columns != null && PrintDesignModel._PrintDataTablelList.dt3.Columns.Count == 0)
                        {
                            foreach (string col in dt3Columns) PrintDesignModel._PrintDataTablelList.dt3.Columns.Add(col);
                        }
                        PrintDesignModel._PrintDataTablelList.dt3.Rows.Add(rowData);
                    }

                    // The customer from the first item row. An empty id becomes "0" and is
                    // escaped.
                    string cusID = PrintDesignModel._PrintDataTablelList.dt1.Rows[0]["Cosid"].ToString();
                    if (cusID == "") cusID = "0";
                    cusID = MySqlHelper.EscapeString(cusID);
                    PrintDesignModel._PrintDataTablelList.dt4 = new DataTable();
                    string[] dt4Columns = null;
                    await foreach (ZendeRix.Models.Sealed.Customer customer in PelbeVanDb.MySQLStreamAsync<ZendeRix.Models.Sealed.Customer>("SELECT * FROM customer WHERE id='" + cusID + "';", r => new ZendeRix.Models.Sealed.Customer
                    {
                        Id = r.IsDBNull("id") ? string.Empty : r.GetString("id"),
                        SlNo = r.IsDBNull("slno") ? (int?)null : r.GetInt32("slno"),
                        Name = r.IsDBNull("Name") ? string.Empty : r.GetString("Name"),
                        Address = r.IsDBNull("address") ? string.Empty : r.GetString("address"),
                        Code = r.IsDBNull("code") ? string.Empty : r.GetString("code"),
                        Credit = r.IsDBNull("Credit") ? (double?)null : r.GetDouble("Credit"),
                        DueDate = r.IsDBNull("DueDate") ? (DateTime?)null : r.GetDateTime("DueDate"),
                        Giftcard = r.IsDBNull("Giftcard") ? string.Empty : r.GetString("Giftcard"),
                        MobNo = r.IsDBNull("MobNo") ? string.Empty : r.GetString("MobNo"),
                        UID = r.IsDBNull("UID") ? string.Empty : r.GetString("UID"),
                        Place = r.IsDBNull("place") ? string.Empty : r.GetString("place"),
                        Group = r.IsDBNull("group") ? string.Empty : r.GetString("group"),
                        State = r.IsDBNull("state") ? string.Empty : r.GetString("state"),
                        GSTIN = r.IsDBNull("GSTIN") ? string.Empty : r.GetString("GSTIN"),
                        Statecode = r.IsDBNull("statecode") ? string.Empty : r.GetString("statecode"),
                        Point = r.IsDBNull("Point") ? (double?)null : r.GetDouble("Point"),
                        Opening = r.IsDBNull("opening") ? (double?)null : r.GetDouble("opening"),
                        OpeningDate = r.IsDBNull("openingDate") ? (DateTime?)null : r.GetDateTime("openingDate"),
                        Status = r.IsDBNull("status") ? string.Empty : r.GetString("status"),
                        Moredetails = ZendeRixHelper.TryDeserialize<CusMoreLis>(r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails"))
                    }, ""))
                    {
                        if (dt4Columns == null)
                        {
                            // Same customer column layout as the core's dt4.
                            dt4Columns = new[] { "id", "idd", "Name", "address", "code", "Credit", "DueDate", "Giftcard", "MobNo", "UID", "place", "group", "state", "GSTIN", "statecode", "Point", "opening", "openingDate", "status", "moredetails" };
                            foreach (string col in dt4Columns) PrintDesignModel._PrintDataTablelList.dt4.Columns.Add(col);
                        }

                        DataRow newRow = PrintDesignModel._PrintDataTablelList.dt4.NewRow();
                        newRow["id"] = customer.Id ?? string.Empty;
                        newRow["idd"] = customer.SlNo ?? 0;
                        newRow["Name"] = customer.Name ?? string.Empty;
                        newRow["address"] = customer.Address ?? string.Empty;
                        newRow["code"] = customer.Code ?? string.Empty;
                        newRow["Credit"] = customer.Credit ?? 0;
                        newRow["DueDate"] = customer.DueDate ?? DateTime.MinValue;
                        newRow["Giftcard"] = customer.Giftcard ?? string.Empty;
                        newRow["MobNo"] = customer.MobNo ?? string.Empty;
                        newRow["UID"] = customer.UID ?? string.Empty;
                        newRow["place"] = customer.Place ?? string.Empty;
                        newRow["group"] = customer.Group ?? string.Empty;
                        newRow["state"] = customer.State ?? string.Empty;
                        newRow["GSTIN"] = customer.GSTIN ?? string.Empty;
                        newRow["statecode"] = customer.Statecode ?? string.Empty;
                        newRow["Point"] = customer.Point ?? 0;
                        newRow["opening"] = customer.Opening ?? 0;
                        newRow["openingDate"] = customer.OpeningDate ?? DateTime.MinValue;
                        newRow["status"] = customer.Status ?? string.Empty;
                        newRow["moredetails"] = JsonConvert.SerializeObject(customer.Moredetails ?? new CusMoreLis());
                        PrintDesignModel._PrintDataTablelList.dt4.Rows.Add(newRow);
                    }

                    // Replaces the printed order's note for running and delete prints.
                    if (runningOrder && !firstKot)
                        PrintDesignModel._PrintDataTablelList._OrderT.BookingNote = "Running Order";
                    else if (deleteOrder)
                        PrintDesignModel._PrintDataTablelList._OrderT.BookingNote = "Item Delete";

                    string inxml = await PelbeVanPrintHelper.GetPrintData(Billformat);
                    string path = inxml;
                    bool rtnresults = false;

                    string comName2;
                    // Local mode prints on the route name, and remote mode on the row's resolved
                    // name.
                    if (!useKotRoutingJoin)
                        comName2 = ticket.RouteToken;
                    else
                        comName2 = row["Printer"]?.ToString() ?? "";

                    if (!string.IsNullOrEmpty(comName2))
                    {
                        PrinterNamex = comName2;
                        rtnresults = true;
                    }

                    // Falls back to the master floor printer for the order's floor when no name
                    // has been found.
                    if (ZendeRix.Models.SettingsModel._PelbevanSet.MasterFloorPrinter && PrinterNamex == "")
                    {
                        string prtx = getFloorPrinter(PrintDesignModel._PrintDataTablelList._OrderT.Flr);
                        PrinterNamex = prtx;
                        if (!string.IsNullOrEmpty(prtx)) rtnresults = true;
                    }

                    if (!string.IsNullOrEmpty(floorPrinter))
                    {
                        PrinterNamex = floorPrinter;
                        rtnresults = true;
                    }

                    // Fallback order for unrouted tickets: order-type local printer,
                    // KOTPrinterLocal, then the caller's printer.
                    if (rtnresults == false)
                    {
                        string orderType2 = "";
                        if (!ZendeRix.Models.Sealed.PelbevanPref._orgRules.POS.OrderTypePrinterIsRemote)
                        {
                            if (orderTypeForKot == null) orderTypeForKot = await GetOrderTypeAsync(table, invoiceno, _InvoiceDtx);
                            orderType2 = ZendeRix.Models.Sealed.PelbevanPref._orgRules.POS.GetKotPrinterForOrderType(orderTypeForKot);
                        }

                        if (!string.IsNullOrEmpty(orderType2))
                            PrinterNamex = orderType2;
                        else if (!string.IsNullOrEmpty(ZendeRix.Models.SettingsModel._PelbevanSet.KOTPrinterLocal))
                            PrinterNamex = ZendeRix.Models.SettingsModel._PelbevanSet.KOTPrinterLocal;
                        else
                            PrinterNamex = printerName;
                    }

                    // BillPrinter1 is the last resort, and a forced name overrides all of these.
                    if (string.IsNullOrEmpty(PrinterNamex))
                        PrinterNamex = ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1;
                    if (!string.IsNullOrEmpty(forcePrinterName))
                        PrinterNamex = forcePrinterName;
                    // Renders only with the "document" method.
                    if (!string.IsNullOrEmpty(PrinterNamex) && ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
                        await PrintBulid.PrintDocAllAsync(path, PrinterNamex, null, Nprint);
                }


                // Deletes the 'delete1' order rows unless jobs were queued or clean-up is skipped.
                // Pending print jobs are not checked here.
                if (((_InvoiceDtx?.DeleteOrder ?? false) || deleteOrderKot) && !queuedToPrintServer && !skipRowCleanup)
                {
                    await PelbeVanDb.MySQLWorkAsync("DELETE FROM `orders` WHERE `invoiceno` = '" + invoiceNoSql + "' AND `refinvoice`='delete1';");
                }

                // Always clears the stored booking note, including for previews.
                await PrintBulid.ClearBookingNoteAsync(table, invoiceno, _InvoiceDtx);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Invoice Template PrintCoreKot");
                return false;
            }
        }





        /// <summary>
        /// Forces a full, compacting garbage collection between bills and before a save-as-PDF merge.
        /// </summary>
        static void ReclaimBulkPrintMemory()
        {
            // Collects, waits for finalizers, then collects again, so objects released by
            // finalizers are also reclaimed. Every generation is collected blocking and
            // compacting.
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
            int printed = 0;

            // Renders and prints invoices strictly in order. Only one invoice's bytes are held at
            // a time.
            for (int index = 0; index < invoiceList.Count; index++)
            {
                (string table, string invoiceNo) = invoiceList[index];
                // A blank table name defaults to "sales_items".
                string resolvedTable = string.IsNullOrEmpty(table) ? "sales_items" : table;
                byte[]? pdfBytes = null;
                try
                {
                    pdfBytes = await GeneratePdfBytesAsync(
                        billFormat, resolvedTable, invoiceNo, templateJson, false);
                    // Empty renders are skipped and not counted. The finally block still runs.
                    if (pdfBytes == null || pdfBytes.Length == 0)
                        continue;
                    // Sends to every physical printer in the comma list, using the template model
                    // deserialized once for the batch.
                    await PrintBulid2.GetService().PrintPDFBytes(pdfBytes, physicalPrinterArg, printModelList);
                    printed++;
                }
                catch (OutOfMemoryException)
                {
                    // Reclaim memory and retry once.
                    ReclaimBulkPrintMemory();
                    try
                    {
                        // When printing failed after a render, the same bytes are reused.
                        // Otherwise the invoice is rendered again after reclaiming memory.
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
                        // A second out-of-memory skips the invoice with a log entry.
                        MessageBox2.GetService().Debug(
                            "Skipped invoice " + invoiceNo + " during bulk print (out of memory).",
                            "BulkPrintToPrintersOneByOneAsync");
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the batch continues with the next invoice.
                    MessageBox2.GetService().Debug(
                        "Bulk print failed for invoice " + invoiceNo + ": " + ex.Message,
                        "BulkPrintToPrintersOneByOneAsync");
                }
                finally
                {
                    pdfBytes = null;
                    // Forces collection after every 10th invoice. 25 invoices collect after the
                    // 10th and 20th and once more at the end.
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
            // Checks the template and data first. Either problem shows a message and nothing is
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

            // Publishes the label rows as stickerDt without clearing the rest of the shared list.
            _PrintDataTablelList.stickerDt = dt1;
            bool printed = false;

            // Try new PDF-based barcode builder
            if (SettingsModel._PelbevanSet.Debug)
            {
                // The new PDF builder is tried only while the Debug setting is on. Otherwise the
                // legacy method prints directly.
                try
                {
                    (var pdfBytes, PrintModelList printModel) = await PrintDocumentBuilder.CreateBarcodePdfDocument(json);
                    if (pdfBytes != null && pdfBytes.Length > 0)
                    {
                        // Prints when not in NoPrint mode. In NoPrint mode with WhatsApp or email
                        // enabled, the bytes are kept as base64 instead.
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
                // Used when the new builder is off, threw, or returned no bytes.
                PrintBulid2.GetService().PrintBarcodeDocAll_OLDMETHOD(json, Printer, dt1, NoPrint);
            }
        }


        /// <summary>
        /// Clears the stored <c>Orderx.BookingNote</c> for the order.
        /// </summary>
        static async Task ClearBookingNoteAsync(string table, string invoiceno, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            try
            {
                // The temporary sales table's details live under "sales_items".
                string tableName = table == "sales_items_temp" ? "sales_items" : table;
                // Only rows with a non-empty note are updated, and JSON_SET writes '' into
                // Orderx.BookingNote.
                await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `moredetails` SET `MoreDetails`=JSON_SET(`MoreDetails`,'$.Orderx.BookingNote','') " +
                    "WHERE `Table`='" + PelbeVanDb.MEs(tableName) + "' AND `RefNo`='" + PelbeVanDb.MEs(invoiceno) + "' " +
                    "AND COALESCE(`MoreDetails`->>'$.Orderx.BookingNote','') <> '';");
                // Clears the caller's in-memory note too, so a later save does not write it back.
                if (_InvoiceDtx?.Orderx != null) _InvoiceDtx.Orderx.BookingNote = "";
            }
            catch { /* cleanup must never surface a secondary error */ }
        }


        static string KotLevelSplitKey(string identityExpr, string nameCol, string idCol)
        {
            // The level's identity is used only when that level has its own printer name or id.
            // Otherwise it is '', so unrouted lines share one group. Category "Drinks" with
            // printer "Bar" gives "Drinks", while "Food" with no category printer gives ''.
            return $"(CASE WHEN NULLIF({nameCol},'') IS NOT NULL OR NULLIF({idCol},'') IS NOT NULL THEN {identityExpr} ELSE '' END)";
        }


        static List<(string part, string key)> KotLevelKeys(IEnumerable<KotRoutingLevel> order)
        {
            // Maps each level to (select alias, split-key SQL): Department uses the category
            // table, Category uses maincat's main, SubCategory uses subcat's sub, and Item uses
            // the line's ItemID. The Printer level yields no entry, because callers handle it
            // separately.
            List<(string part, string key)> keys = new List<(string part, string key)>();
            foreach (KotRoutingLevel level in order)
            {
                switch (level)
                {
                    case KotRoutingLevel.Department:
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


        
        
        public async static Task<bool> PrintCommonDocAsync(string jsonx, string Printer, DataTable? dt1 = null, bool Nprint = false,
            DataTable? dt2 = null, DataTable? dt3 = null, DataTable? dt4 = null)
        {
            // Clears the shared list so only the tables passed here, plus anything set afterwards,
            // reach the template.
            _PrintDataTablelList.Dispose();

            return await PrintBulid.PrintDocAllAsync(jsonx, Printer, dt1, Nprint, dt2, dt3, dt4);
        }

        
        internal static string GetKotSqlLineFilter(string table, bool runningOrder, bool deleteOrder)
        {
            // Running orders take only lines whose refinvoice is empty, and this check comes
            // before the delete check.
            if (runningOrder)
            {
                return " AND `refinvoice`='' ";
            }
            // Neither flag gives no filter, so all of the invoice's lines are used.
            if (!deleteOrder)
            {
                return string.Empty;
            }

            // Sales tables: deleted lines are marked in either Ref or refinvoice.
            if (string.Equals(table, "sales_items", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(table, "sales_items_temp", StringComparison.OrdinalIgnoreCase))
            {
                // Sales tables, matched ignoring case, accept the delete markers in either Ref or
                // refinvoice. Other tables check only refinvoice.
                return " AND (`Ref` IN ('delete','delete1') OR `refinvoice` IN ('delete','delete1')) ";
            }

            return " AND `refinvoice` IN ('delete1','delete') ";
        }
}
}
