/*
 * Print jobs either go straight to the library's static PrintBulid or become PDF bytes or
 * label-language text that this class sends to Windows printers. The label path fills the shared
 * PrintDesignModel._PrintDataTablelList before asking PrintDocumentBuilder for a PDF, then hands
 * the bytes and the returned page model to PrintPDFBytes. Every printer path resolves its printers
 * through Targets, so a comma-separated name or an empty one works the same way everywhere.
 * Failures are shown through MessageBox2 instead of thrown, so awaiting callers see a finished
 * task.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.BarcodeModel;
using static ZendeRix.Models.PrintDesignModel;
using Table = System.Windows.Documents.Table;

namespace PelbeVan.cs
{
    /// <summary>
    /// The desktop side of printing (IPrintBulid, registered through PrintBulid2.SetService): the
    /// library renders bills, KOTs, reports and labels to PDF bytes or printer language, this class
    /// sends them to the Windows printers (or a PDF file for a "save as PDF" printer), and the older
    /// document paths the library falls back to.
    /// </summary>
    public class PrintBulidDesktop : IPrintBulid
    {
        #region the library's print jobs

        /// <summary>
        /// The printer and format travel together in a PrintTargetModel, where a null format
        /// becomes ""; the raw Billformat is still passed as the first argument.
        /// </summary>
        public Task<bool> PrintCoreBill(string Billformat, string PrinterNamex, string tableName, string invoicenox, bool Nprint = false, bool printerd = false)
            => ZendeRix.cs.PrintBulid.PrintCoreBill(Billformat, new PrintTargetModel { PrinterName = PrinterNamex, BillFormat = Billformat ?? "" }, tableName, invoicenox, Nprint, printerd);

        public Task<bool> PrintCoreKot(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx = null, string floorPrinter = "")
            => ZendeRix.cs.PrintBulid.PrintCoreKot(Billformat, PrinterNamex, table, invoiceno, Nprint, _InvoiceDtx, floorPrinter);

        public Task PrintPurchaseBill(string Billformat, string PrinterNamex, string table, string invoiceno, bool Nprint = false, bool printerd = false)
            => ZendeRix.cs.PrintBulid.PrintPurchaseBill(Billformat, PrinterNamex, table, invoiceno, Nprint, printerd);

        public Task PrintLpoBill(string Billformat, string PrinterNamex, string table, string invoiceno, string supp, bool Nprint = false, bool printerd = false)
            => ZendeRix.cs.PrintBulid.PrintLpoBill(Billformat, PrinterNamex, table, invoiceno, supp, Nprint, printerd);

        public Task PrintDayClose(string Billformat, string PrinterNamex, DataTable dt, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null, List<DataTable> dtList = null, bool Nprint = false)
            => ZendeRix.cs.PrintBulid.PrintDayClose(Billformat, PrinterNamex, dt, dt2, dt3, dt4, dtList, Nprint);

        /// <summary>A print design (JSON) filled from the given tables, sent to the printer.</summary>
        public Task<bool> PrintCommonDocAsync(string jsonx, string Printer, DataTable dt1 = null, bool Nprint = false, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null)
            => ZendeRix.cs.PrintBulid.PrintDocAllAsync(jsonx, Printer, dt1, Nprint, dt2, dt3, dt4);

        /// <summary>The same as PrintCommonDocAsync, not awaited by its callers; an empty printer is the bill printer.</summary>
        public Task<bool> PrintAll(string jsonx, string Printer, DataTable dt1 = null, bool Nprint = false, DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null)
            => ZendeRix.cs.PrintBulid.PrintDocAllAsync(jsonx, string.IsNullOrWhiteSpace(Printer) ? SettingsModel._PelbevanSet.BillPrinter1 : Printer, dt1, Nprint, dt2, dt3, dt4);

        /// <summary>Barcode labels through the PDF label builder (PrintBulid.PrintBarcodeDocAll).</summary>
        public Task PrintBarcodeDocAll(string json, string Printer, DataTable dt1, bool NoPrint = false)
            => ZendeRix.cs.PrintBulid.PrintBarcodeDocAll(json, Printer, dt1, NoPrint);

        /// <summary>Barcode labels by the label design (the "not document" print method).</summary>
        public Task PrintBaracodeAll(string json, string Printer, DataTable dt1, bool NoPrint = false)
            => PrintBarcodeDocAll_OLDMETHOD(json, Printer, dt1, NoPrint);

        #endregion

        #region IPrintBulid

        /// <summary>
        /// Labels drawn by the label builder from the design and the label rows, printed (or, with
        /// NoPrint, kept as Base64 for sending).
        /// </summary>
        public async Task PrintBarcodeDocAll_OLDMETHOD(string json, string Printer, DataTable dt1, bool NoPrint = false)
        {
            // Every failure, including one from the builder or the printer, ends in the message
            // below, so the returned task never faults.
            try
            {
                if (dt1 == null || dt1.Rows.Count == 0)
                {
                    MessageBox2.GetService().ShowE("Print data is empty", "PrintBarcodeDocAll");
                    return;
                }
                // The builder call receives no rows, so the label rows reach it through this
                // shared field, and they stay there after the method returns.
                PrintDesignModel._PrintDataTablelList.stickerDt = dt1;
                // The returned page model goes on to PrintPDFBytes, which compares it with the
                // page sizes to choose between pixels and points.
                var (pdfBytes, printModel) = await PrintDocumentBuilder.CreateBarcodePdfDocument(json, false, null);
                if (pdfBytes == null || pdfBytes.Length == 0)
                {
                    MessageBox2.GetService().ShowE("The label design gave no pages", "PrintBarcodeDocAll");
                    return;
                }
                // With NoPrint, the PDF is only stored as Base64, replacing whatever SigBase64
                // held before.
                if (!NoPrint)
                    await PrintPDFBytes(pdfBytes, Printer, printModel);
                else
                    PrintDesignModel._PrintDataTablelList.SigBase64 = Convert.ToBase64String(pdfBytes);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "PrintBarcodeDocAll");
            }
        }

        /// <summary>
        /// The fallback when a design could not be rendered to PDF: the tables themselves are
        /// printed as plain tables (heading = the design's name). False when there is nothing to
        /// print or it could not be printed.
        /// </summary>
        public async Task<bool> PrintDocAllAsync_OLDMETHOD(string jsonx, string Printer, DataTable dt1 = null, bool Nprint = false,
            DataTable dt2 = null, DataTable dt3 = null, DataTable dt4 = null)
        {
            // The method has no real awaits, so all of the printing runs synchronously on the
            // caller's thread before the task completes.
            await Task.CompletedTask;
            // Null and row-less tables are dropped, and the rest keep the order dt1 to dt4, which
            // is their order on the page.
            var tables = new[] { dt1, dt2, dt3, dt4 }.Where(t => t != null && t.Rows.Count > 0).ToList();
            if (tables.Count == 0) return false;
            // With Nprint, success only confirms that there was data; nothing is printed.
            if (Nprint) return true;
            try
            {
                // An infinite ColumnWidth keeps the FlowDocument in one column, since otherwise it
                // splits a wide page into several.
                var document = new FlowDocument { PagePadding = new Thickness(30), ColumnWidth = double.PositiveInfinity, FontSize = 11 };
                foreach (var table in tables)
                    document.Blocks.Add(TableBlock(table));
                bool printed = false;
                // The same document goes to each printer, with its page size reset to that
                // printer's printable area before each job.
                foreach (var printer in Targets(Printer))
                {
                    var dialog = DialogFor(printer);
                    // DialogFor has already shown why the printer is missing, so the loop just
                    // moves on to the next one.
                    if (dialog == null) continue;
                    document.PageWidth = dialog.PrintableAreaWidth;
                    document.PageHeight = dialog.PrintableAreaHeight;
                    dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "PelbeVan");
                    printed = true;
                }
                // The result is true when at least one printer took the job, even if others in the
                // list were not found.
                return printed;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "PrintDocAll");
                return false;
            }
        }

        /// <summary>
        /// Labels in the printer language of the settings (TSPL, or ZPL): one block per label, two
        /// labels a row when two-across labels are set, each item as many times as its quantity;
        /// sent raw to the barcode printer.
        /// </summary>
        public void PrnPrint(BarcodeList _barcodeListx)
        {
            try
            {
                // A null or empty list returns quietly, without a message.
                if (_barcodeListx?.Data == null || _barcodeListx.Data.Count == 0) return;
                var labels = new List<BarcodeSingle>();
                // Each item repeats Math.Round(Qty) times, but at least once, so Qty 2.6 gives 3
                // labels, while 0 or a negative quantity gives 1; the rounding is to even, so 2.5
                // gives 2.
                foreach (var b in _barcodeListx.Data)
                    for (int i = 0; i < Math.Max(1, (int)Math.Round(b.Qty)); i++)
                        labels.Add(b);
                var text = new System.Text.StringBuilder();
                bool twoAcross = SettingsModel._PelbevanSet.BarTwoLable;
                // Two-across steps two labels at a time: with 5 labels, the blocks are (0,1),
                // (2,3) and (4,null), so the last block of an odd count has no second label.
                for (int i = 0; i < labels.Count; i += twoAcross ? 2 : 1)
                {
                    var second = twoAcross && i + 1 < labels.Count ? labels[i + 1] : null;
                    text.Append(PrnTemplateHelper.BuildLabelBlock(labels[i], second));
                }
                var printer = SettingsModel._PelbevanSet.BarcodePrinter;
                // The label text goes out as UTF-8 bytes, and a false from Send covers a missing
                // printer as well as a short write.
                if (!RawPrinter.Send(printer, System.Text.Encoding.UTF8.GetBytes(text.ToString()), "PelbeVan labels"))
                    MessageBox2.GetService().ShowE("Could not send the labels to " + printer, "PrnPrint");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "PrnPrint");
            }
        }

        /// <summary>
        /// A rendered PDF sent to each printer of the comma-separated list (the bill printer when
        /// none): a "save as PDF" printer writes the bytes to a file the user chooses, any other
        /// prints the pages as pictures at 300 dpi.
        /// </summary>
        public async Task PrintPDFBytes(byte[] pdfBytes, string Printer = "", PrintModelList printModelList = null)
        {
            // This returns an already completed task; the dialogs and printing all run
            // synchronously.
            await Task.CompletedTask;
            if (pdfBytes == null || pdfBytes.Length == 0) return;
            try
            {
                foreach (var printer in Targets(Printer))
                {
                    // Any printer whose name contains "PDF", in any case, is treated as a file
                    // target, and its bytes are saved unchanged instead of rendered.
                    if (IsPdfPrinter(printer))
                    {
                        var save = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "PelbeVan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf" };
                        // Cancelling the dialog skips only this printer; the loop goes on to the
                        // rest.
                        if (save.ShowDialog() == true)
                            File.WriteAllBytes(save.FileName, pdfBytes);
                        continue;
                    }
                    var dialog = DialogFor(printer);
                    if (dialog == null) continue;
                    // The PDF is reopened from the bytes for each printer, because the using
                    // statements dispose of it when the loop iteration ends.
                    using var stream = new MemoryStream(pdfBytes);
                    using var pdf = new PdfiumViewer.Core.PdfDocument(stream);
                    var fixedDoc = new FixedDocument();
                    for (int page = 0; page < pdf.PageCount; page++)
                    {
                        // PrintDocumentBuilder gives its pages their size in 96-dpi pixels (a 100 x 50 mm
                        // label is 377.95 x 188.98), which is also the FixedPage's unit: such a page is
                        // as wide as its design's PageWidth. Any other page (PelbeVanDeliveryOrderPrint.
                        // ComposePdf) is in PDF points (1/72 inch).
                        var size = pdf.PageSizes[page];
                        // For example, a 595-point-wide A4 page printed with a 377.95-wide label
                        // model differs by more than 1, so it counts as points (72), while a
                        // 377.95 page counts as 96-dpi pixels.
                        float unit = printModelList == null || Math.Abs(size.Width - printModelList.PageWidth) <= 1 ? 96f : 72f;
                        // The page is rasterised at 300 dpi: 377.95 / 96 × 300 gives 1181 pixels,
                        // and 595 / 72 × 300 gives 2479.
                        int w = (int)(size.Width / unit * 300f), h = (int)(size.Height / unit * 300f);
                        using var picture = pdf.Render(page, w, h, 300, 300, PdfiumViewer.Enums.PdfRenderFlags.Annotations);
                        var pageContent = new PageContent();
                        // The FixedPage is always in 96-dpi units, so a 595-point page becomes
                        // about 793.3 wide and a pixel-sized page keeps its size.
                        var fixedPage = new FixedPage { Width = size.Width / unit * 96.0, Height = size.Height / unit * 96.0 };
                        fixedPage.Children.Add(new Image { Source = ToImageSource(picture), Width = fixedPage.Width, Height = fixedPage.Height, Stretch = Stretch.Uniform });
                        ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                        fixedDoc.Pages.Add(pageContent);
                    }
                    // All the pages form one job per printer.
                    dialog.PrintDocument(fixedDoc.DocumentPaginator, "PelbeVan");
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "PrintPDFBytes");
            }
        }

        #endregion

        #region helpers

        private static IEnumerable<string> Targets(string printer)
        {
            // Names are split on commas, trimmed and stripped of blanks, so "A, ,B" gives A and B;
            // with none left and no bill printer set, the list is empty and nothing prints.
            var list = (printer ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (list.Count == 0 && !string.IsNullOrWhiteSpace(SettingsModel._PelbevanSet.BillPrinter1))
                list.Add(SettingsModel._PelbevanSet.BillPrinter1);
            return list;
        }

        /// <summary>
        /// This is a substring test, so every queue name containing "pdf" in any case takes the
        /// file path.
        /// </summary>
        private static bool IsPdfPrinter(string printer)
            => printer.Contains("PDF", StringComparison.OrdinalIgnoreCase);

        /// <summary>A print dialog bound to the named local printer, or null (with a message) when there is no such printer.</summary>
        private static PrintDialog DialogFor(string printer)
        {
            try
            {
                var server = new LocalPrintServer();
                // Local and connected network queues are searched, and a match on either the full
                // name or the short name wins, the first one taking precedence.
                var queue = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                    .FirstOrDefault(q => string.Equals(q.FullName, printer, StringComparison.OrdinalIgnoreCase) || string.Equals(q.Name, printer, StringComparison.OrdinalIgnoreCase));
                if (queue == null)
                {
                    MessageBox2.GetService().ShowE("Printer not found: " + printer, "Print");
                    return null;
                }
                // The queue's default ticket sets paper and orientation, so no dialog is ever
                // shown to the user.
                return new PrintDialog { PrintQueue = queue, PrintTicket = queue.DefaultPrintTicket };
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Print");
                return null;
            }
        }

        /// <summary>
        /// This builds a bold header row of column names, then one row per data row; the columns
        /// share the width equally.
        /// </summary>
        private static Table TableBlock(DataTable table)
        {
            var block = new Table { CellSpacing = 0, BorderBrush = Brushes.Black, BorderThickness = new Thickness(0.5) };
            foreach (DataColumn _ in table.Columns) block.Columns.Add(new TableColumn());
            var group = new TableRowGroup();
            var head = new TableRow { FontWeight = FontWeights.Bold };
            foreach (DataColumn c in table.Columns) head.Cells.Add(new TableCell(new Paragraph(new Run(c.ColumnName))));
            group.Rows.Add(head);
            foreach (DataRow r in table.Rows)
            {
                var row = new TableRow();
                // Convert.ToString turns DBNull into "", so empty database cells print blank.
                foreach (DataColumn c in table.Columns) row.Cells.Add(new TableCell(new Paragraph(new Run(Convert.ToString(r[c]) ?? ""))));
                group.Rows.Add(row);
            }
            block.RowGroups.Add(group);
            return block;
        }

        /// <summary>
        /// The bitmap is re-encoded as PNG because WPF cannot use a System.Drawing image directly.
        /// </summary>
        private static BitmapImage ToImageSource(System.Drawing.Image picture)
        {
            using var memory = new MemoryStream();
            picture.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            memory.Position = 0;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = memory;
            // OnLoad reads the whole stream during EndInit, which is what lets the using statement
            // dispose of it afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing makes the image immutable and usable from any thread, which printing may
            // need.
            image.Freeze();
            return image;
        }

        /// <summary>Sends bytes to a Windows printer as they are (label printer languages).</summary>
        private static class RawPrinter
        {
            /// <summary>
            /// This mirrors the Win32 DOC_INFO_1 structure, matching the level 1 passed to
            /// StartDocPrinter; the strings marshal as Unicode.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private class DOCINFO
            {
                public string pDocName;
                public string pOutputFile;
                public string pDataType;
            }

            [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool ClosePrinter(IntPtr hPrinter);
            [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO di);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool EndDocPrinter(IntPtr hPrinter);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool StartPagePrinter(IntPtr hPrinter);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool EndPagePrinter(IntPtr hPrinter);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

            /// <summary>
            /// Send returns true only when every byte reached the spooler; the input checks and
            /// every winspool failure return false.
            /// </summary>
            public static bool Send(string printer, byte[] data, string docName)
            {
                if (string.IsNullOrWhiteSpace(printer) || data == null || data.Length == 0) return false;
                // Failing to open returns before anything is allocated, so there is no handle to
                // close and no memory to free.
                if (!OpenPrinter(printer, out var handle, IntPtr.Zero)) return false;
                // WritePrinter takes a pointer, so the bytes are copied to unmanaged memory that
                // the outer finally frees.
                var unmanaged = Marshal.AllocCoTaskMem(data.Length);
                try
                {
                    Marshal.Copy(data, 0, unmanaged, data.Length);
                    // The "RAW" data type passes the bytes to the printer unchanged, so the label
                    // language reaches it as written; a null output file sends to the device.
                    if (!StartDocPrinter(handle, 1, new DOCINFO { pDocName = docName, pDataType = "RAW" })) return false;
                    try
                    {
                        // A failed page start still ends the document through the inner finally.
                        if (!StartPagePrinter(handle)) return false;
                        var ok = WritePrinter(handle, unmanaged, data.Length, out var written) && written == data.Length;
                        // The page is closed whether the write succeeded or not, and the write
                        // result is kept for the return value.
                        EndPagePrinter(handle);
                        return ok;
                    }
                    finally { EndDocPrinter(handle); }
                }
                finally
                {
                    // This runs on every path after a successful OpenPrinter, including early
                    // returns and exceptions.
                    Marshal.FreeCoTaskMem(unmanaged);
                    ClosePrinter(handle);
                }
            }
        }

        #endregion
    }
}
