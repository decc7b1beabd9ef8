using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Models.BarcodeModel;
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
    /// Items with no category give "" instead of NULL.
    /// </summary>
    private const string KotCategoryExpression = "COALESCE(i.`Category`,'')";

    private static object _renderLease;

    /// <summary>
    /// Only the exact strings "1" to "12" match. Anything else, including null or padded text,
    /// returns "".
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
      // Null becomes "" and whitespace is trimmed, so " 3" maps to slot 3.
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
      // An empty name returns here, so it can never match an unset slot whose saved name is also
      // empty.
      if (string.IsNullOrEmpty(printerName)) return 0;
      // Slots are checked in order 1..12, so the first slot with this name wins when names repeat.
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
      int r = GetFloorPrinterRemoteId(flrNo);
      // A zero or negative id from the floor slot falls through to the lookup by name.
      if (r <= 0) r = GetFloorPrinterRemoteIdByName(printerName);
      return r;
    }

    /// <summary>Floor number stored on the order of an invoice.</summary>
    private static async Task<string> GetOrderFloorNoAsync(string table, string invoiceno)
    {
      // Rows from sales_items_temp are looked up in moredetails under the sales_items table name.
      string sourceTable = table == "sales_items_temp" ? "sales_items" : table;
      return await PelbeVanDb.MySQLStringAsync(
          $"SELECT COALESCE(`MoreDetails`->>'$.Orderx.Flr','') FROM `moredetails` " +
          $"WHERE `Table`='{PelbeVanDb.MEs(sourceTable)}' AND `RefNo`='{PelbeVanDb.MEs(invoiceno)}' LIMIT 1;");
    }

    public static async Task<string> OpenTemplateJson(string fileName)
    {
      // A null or empty name returns "" without a lookup, and callers then fail their IsValidJson
      // check.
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
      if (order is null || more?.IssuedGroupCoupons is null || more.IssuedGroupCoupons.Count == 0) return;
      // Coupons already on the order are kept and never overwritten.
      if (!string.IsNullOrWhiteSpace(order.GroupCoupons)) return;
      // Codes "A1" and "B2" become "A1, B2".
      order.GroupCoupons = string.Join(", ", more.IssuedGroupCoupons.Select(c => c.CouponCode));
    }

    /// <summary>
    /// 3.7795... is 96/25.4, pixels per mm at 96 DPI. For example, 10 mm gives 37.795, which rounds
    /// to 38 px.
    /// </summary>
    public static int mm2pix(int val) // convert mm -> pixels
    {
      // 1 mm = 3.779527559055118 pixels
      return (int)Math.Round(val * 3.779527559055118);
    }

    public static float pix2mm(double val) // convert pixels to mm
    {
      // The result is rounded to whole millimetres even though it is returned as float. For
      // example, 100 px gives 26.458, which rounds to 26.
      return (float)Math.Round((val / 3.779527559055118));
    }

    public static async Task PrintReceipt(string entryNo, string accId, string type, bool print)
    {
      // The balance is read before the SQL is built and goes into both AccBal and OldBalSupp as
      // the same literal.
      var balance = await PelbeVanFinanceHelper.GetAccountBalance(accId, "");

      // type also serves as the template file name for PrintReport.
      await PrintReport(ReceiptPrintSql(entryNo, type, balance), type, print);
    }

    public static string ReceiptPrintSql(string entryNo, string type, double balance)
    {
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

    public static async Task<DataTable> LoadPrintTableAsync(string sql)
    {
      // Streamed rows carry only values, so column names are taken from the reader on the first
      // row.
      string[]? columns = null;
      var dt1 = new DataTable();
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
        // Columns are added once, before the first row. An empty result yields a table with no
        // columns and no rows.
        if (columns != null && dt1.Columns.Count == 0)
          foreach (var n in columns) dt1.Columns.Add(n);
        dt1.Rows.Add(row);
      }
      // add the cost centre column for acctransaction rows
      await PelbeVanPrintHelper.EnrichAcctransactionCostCentreAsync(dt1);
      return dt1;
    }

    /// <summary>
    /// PrintReport, PrintDocAllAsync and the render methods below all run through
    /// RunUnderRenderGate, and they all reset and fill the same static _PrintDataTablelList.
    /// </summary>
    public static Task PrintReport(string sql, string jsonFileName, bool print)
        => RunUnderRenderGate(() => PrintReportCore(sql, jsonFileName, print));

    private static async Task PrintReportCore(string sql, string jsonFileName, bool print)
    {
      try
      {
        // PrintBulid - _PrintDataTablelList: long-lived static singleton — DISPOSE before replacing
        PrintDesignModel._PrintDataTablelList.Dispose();
        var dt1 = await LoadPrintTableAsync(sql);
        if (dt1 != null)
        {
          string Printer = SettingsModel._PelbevanSet.BillPrinter1;
          if (dt1.Rows.Count != 0)
          {
            string jsonx = await PelbeVanPrintHelper.GetPrintData(jsonFileName);
            // print=false sends the report to the "Save as PDF" printer instead of BillPrinter1.
            if (print) Printer = SettingsModel._PelbevanSet.BillPrinter1;
            else Printer = "Save as PDF";
            // Only the "document" print method renders here. With any other method, or with zero
            // rows, nothing is printed and no message is shown.
            if (SettingsModel._PelbevanSet.PrintMethod == "document")
              await PrintCommonDocAsync(jsonx, Printer, dt1, false);
          }
        }
      }
      catch (Exception ex)
      {
        // Errors are shown to the user, not thrown, so the returned task completes normally.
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
      bool ret = false;

      try
      {
        // Invalid JSON skips rendering and goes straight to the legacy fallback with ret still
        // false.
        if (ZendeRixHelper.IsValidJson(jsonx))
        {
          // This path does not Dispose first, so a null argument leaves whatever table the
          // previous render set in place.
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

            var (pdfBytes, printModelList) = await PrintDocumentBuilder.CreatePdfDocument(jsonx);

            if (pdfBytes != null && pdfBytes.Any())
            {
              // Capture the rendered bytes when a sink is given
              if (captureSink != null)
                lock (captureSink) captureSink.Add(pdfBytes);

              if (!Nprint)
              {
                PrintBulid2.GetService().PrintPDFBytes(pdfBytes, Printer, printModelList);
              }

              // Convert to base64 for email/WhatsApp if needed
              if (SettingsModel._PelbevanSet.Whatsapp || SettingsModel._PelbevanSet.EmailEnable)
              {
                // The base64 copy lives on the shared static model and is replaced by the next
                // render that reaches this point.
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
            // A build failure is swallowed here and ends in the legacy fallback below, not in a
            // message.
            ret = false;
          }
        }
      }
      catch (Exception ex)
      {
        MessageBox2.GetService().ShowE(ex.Message, "PrintDocAllAsync", 2);
        ret = false;
      }

      // Fallback to legacy method when bytes were not produced
      if (ret == false)
        ret = await PrintBulid2.GetService().PrintDocAllAsync_OLDMETHOD(jsonx, Printer, dt1, Nprint, dt2, dt3, dt4);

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
            try
            {
                // PrintBulid/RenderBarcodeAsync: long-lived static singleton — DISPOSE before replacing
                _PrintDataTablelList.Dispose();
                _PrintDataTablelList.stickerDt = ZendeRixHelper.ToDataTablex1(labels);
                // Layout positions are static, so they are reset so this pass starts from zero and
                // not from where the previous render ended.
                PrintDataModel.cx = 0;
                PrintDesignModel.LastY1 = 0;
                string printData = await OpenTemplateJson(template);
                if (!ZendeRixHelper.IsValidJson(printData)) return false;
                // FinishRaster runs inside the scope, before the capture is popped. If the build
                // throws, FinishRaster is skipped but the using still pops the capture.
                using (PrintDocumentBuilder.PushRasterCapture(raster))
                {
                    await PrintDocumentBuilder.CreateBarcodePdfDocument(printData);
                    PrintDocumentBuilder.FinishRaster();
                }
                return true;
            }
            finally { try { _PrintDataTablelList.Dispose(); } catch { } }
        });

    /// <summary>Expand the label grid (two per block when the two-label setting is enabled)
    /// and build one label text block per entry.</summary>
    public static List<string> BuildPrnBlocks(IReadOnlyList<BarcodeSingle> labels)
    {
      List<string> blocks = new();
      // With BarTwoLable on, ++i consumes the partner label. 5 labels make blocks (1,2), (3,4) and
      // (5, none); with it off, 5 labels make 5 blocks.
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
      // An invalid template returns before entering the gate, so no shared print state is touched.
      if (!ZendeRixHelper.IsValidJson(templateJson)) return null;
      return await RunUnderRenderGate(async () =>
      {
        try
        {
          // PrintBulid/RenderTablesPdfAsync: long-lived static singleton — DISPOSE before replacing
          _PrintDataTablelList.Dispose();
          // dt1 is always replaced. dt2 and dt4 are set only when passed; other tables stay as
          // Dispose left them.
          _PrintDataTablelList.dt1 = dt1;
          if (dt2 != null) _PrintDataTablelList.dt2 = dt2;
          if (dt4 != null) _PrintDataTablelList.dt4 = dt4;

          // seed runs after the tables are assigned, so it can read them, and before the position
          // resets and the template pass.
          seed?.Invoke();

          PrintDataModel.cx = 0;
          PrintDesignModel.LastY1 = 0;
          PrintDocumentBuilder.PdfOutput.Value = raster == null;

          if (raster == null)
          {
            var (pdfBytes, _) = await PrintDocumentBuilder.CreatePdfDocument(templateJson);
            return pdfBytes;
          }
          // The using var stays alive until the lambda returns, so the capture is popped after
          // FinishRaster.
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
          try
          {
            // PrintBulid/RenderBillPdfAsync: long-lived static singleton — DISPOSE before replacing
            _PrintDataTablelList.Dispose();
            await _PrintDataTablelList.sales.LoadSalesDt(table, invoiceNo, false, lineFilter);
            // The override runs after the load so it replaces the loaded note. An empty string
            // still overrides; only null leaves the loaded note.
            if (bookingNote != null && _PrintDataTablelList._OrderT != null)
              _PrintDataTablelList._OrderT.BookingNote = bookingNote;
            // A blank format falls back to billform1.
            if (string.IsNullOrEmpty(billFormat)) billFormat = SettingsModel._PelbevanSet.billform1;
            PrintDataModel.cx = 0;
            PrintDesignModel.LastY1 = 0;
            PrintDocumentBuilder.PdfOutput.Value = raster == null;
            string printData = await OpenTemplateJson(billFormat);
            // This lambda has no catch, so load and render exceptions reach the caller; the
            // finally still frees the tables.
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
        // Batch callers pass false after loading billers once themselves.
        if (loadBiller)
          await PelbeVanInvoiceHelper.LoadAllBiller();
        await _PrintDataTablelList.sales.LoadSalesDt(table, invoiceNo, false);
        if (string.IsNullOrEmpty(billFormat))
          billFormat = SettingsModel._PelbevanSet.billform1;

        PrintDataModel.cx = 0;
        PrintDocumentBuilder.PdfOutput.Value = true;      // render to in-memory bytes for the viewer / email / WhatsApp

        // An empty templateJson is not null, so it is used as is and the file for billFormat is
        // not read.
        var printData = templateJson ?? await OpenTemplateJson(billFormat);
        if (!ZendeRixHelper.IsValidJson(printData)) return null;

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

    public static async Task<int> BulkPrintCoreBillsAsync(string billFormat, string printer,
        IEnumerable<(string table, string invoiceNo)> invoices)
        {
            // Null input becomes an empty list and blank invoice numbers are dropped. With nothing
            // left, 0 is returned before billers load or any dialog opens.
            var invoiceList = invoices?.Where(x => !string.IsNullOrWhiteSpace(x.invoiceNo)).ToList()
                ?? new List<(string table, string invoiceNo)>();
            if (invoiceList.Count == 0)
                return 0;

            if (string.IsNullOrEmpty(billFormat))
                billFormat = SettingsModel._PelbevanSet.billform1;

            await PelbeVanInvoiceHelper.LoadAllBiller();      // load billers once for this batch (the renders below skip it)

            // Deserialize the template once for the whole batch.
            PrintDesignModel.PrintModelList printModelList = null!;
            string templateJson = await OpenTemplateJson(billFormat);
            if (ZendeRixHelper.IsValidJson(templateJson))
                printModelList = JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(templateJson)!;
            else templateJson = string.Empty;                 // invalid template → per-render path surfaces the error

            var printers = (printer ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // A value made only of commas and spaces, such as " , ", splits to nothing but is not
            // blank, so it is kept whole as one printer name.
            if (printers.Count == 0 && !string.IsNullOrWhiteSpace(printer))
                printers.Add(printer.Trim());

            // Any PDF-save entry produces one merged file; the remaining entries are the physical
            // printers.
            bool saveAsPdf = printers.Any(PrinterHelper.IsPdfSavePrinter);
            var physicalPrinters = printers.Where(p => !PrinterHelper.IsPdfSavePrinter(p)).ToList();
            string physicalPrinterArg = string.Join(",", physicalPrinters);

            string? savePath = null;
            if (saveAsPdf)
            {
                savePath = await PelbeVanHelper2.GetService().OpenSaveFileDialog("PDF |*.pdf",
                    $"PelbeVan_Bulk_{DateTime.Now:yyyyMMdd_HHmmss}");
                // A cancelled dialog turns off PDF saving. With no physical printers left, the
                // check below returns 0.
                if (string.IsNullOrWhiteSpace(savePath))
                {
                    saveAsPdf = false;
                }
                else if (!savePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "bills" becomes "bills.pdf".
                    savePath += ".pdf";
                }
            }

            if (!saveAsPdf && physicalPrinters.Count == 0)
                return 0;

            int printed = 0;

            if (saveAsPdf && !string.IsNullOrWhiteSpace(savePath))
                printed = await BulkSaveAsSinglePdfAsync(billFormat, templateJson, invoiceList, savePath);

            if (physicalPrinters.Count > 0)
            {
                int physicalPrinted = await BulkPrintToPrintersOneByOneAsync(
                    billFormat, templateJson, physicalPrinterArg, invoiceList, printModelList);
                // When both outputs run, the larger count is returned, not the sum. For example,
                // 10 saved and 9 printed returns 10.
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
            Directory.CreateDirectory(tempDir);
            var partFiles = new List<string>();
            int printed = 0;
            try
            {
                using var builder = new PdfMergeHelper.Builder();                // Save as PDF archive — one section per invoice
                foreach (var inv in invoiceList)
                {
                    string table = inv.table;
                    string invoiceNo = inv.invoiceNo;
                    // An empty table name defaults to sales_items.
                    string resolvedTable = string.IsNullOrEmpty(table) ? "sales_items" : table;
                    byte[]? pdfBytes = null;
                    try
                    {
                        pdfBytes = await GeneratePdfBytesAsync(billFormat, resolvedTable, invoiceNo, templateJson, false);   // loadBiller:false — LoadAllBiller hoisted to batch top
                        // Bills that render to null or empty bytes are skipped and not counted.
                        if (pdfBytes == null || pdfBytes.Length <= 0) continue;
                        builder.Append(pdfBytes);
                        pdfBytes = null;                                 // drop our ref so the bytes can be reclaimed
                        // Every 8th counted invoice flushes the working section to a numbered part
                        // file. With 20 invoices, parts are written after the 8th and 16th, and
                        // the last 4 become a third part below.
                        if (++printed % 8 == 0 && builder.PageCount > 0)
                        {
                            // Names come from partFiles.Count, so part_0000, part_0001 and so on
                            // follow list order, and the merge uses that order.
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
                        try
                        {
                            // Bytes that were rendered but not yet appended are reused. When
                            // pdfBytes is null, the invoice is rendered again.
                            pdfBytes ??= await GeneratePdfBytesAsync(billFormat, resolvedTable, invoiceNo, templateJson, false);
                            if (pdfBytes != null && pdfBytes.Length > 0)
                            {
                                builder.Append(pdfBytes);
                                printed++;
                            }
                        }
                        catch (OutOfMemoryException)
                        {
                            // A second out-of-memory skips this invoice, and it is not counted in
                            // printed.
                            MessageBox2.GetService().Debug("Skipped invoice " + invoiceNo +
                                " during bulk PDF save (out of memory).", "BulkSaveAsSinglePdfAsync");
                            ReclaimBulkPrintMemory();
                        }
                    }
                    pdfBytes = null;                                     // drop the invoice bytes now, not at next GC
                }

                if (builder.PageCount > 0)
                {
                    // Fewer than 8 counted invoices means no part was flushed, so the section is
                    // saved directly with no merge.
                    if (partFiles.Count == 0)
                    {
                        builder.Save(savePath);                            // small batch — everything is in this one section
                        return printed;
                    }
                    string lastPart = Path.Combine(tempDir, $"part_{partFiles.Count:D4}.pdf");
                    builder.SaveAndReset(lastPart);                      // flush the trailing invoices as the final part
                    partFiles.Add(lastPart);
                }

                if (partFiles.Count > 0)
                {
                    ReclaimBulkPrintMemory();                            // free memory before the merge
                    // A failed merge returns 0 even though invoices were rendered.
                    if (!PdfMergeHelper.MergeFilesToFile(partFiles, savePath))
                        return 0;
                }
                // When nothing rendered, no file is written and 0 is returned.
                return printed;
            }
            finally
            {
                // The temp folder is removed whatever happens, and deletion errors are ignored.
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
                ReclaimBulkPrintMemory();
            }
        }
    }
}
