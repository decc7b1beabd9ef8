using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Microsoft.Win32;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PrintDesignModel;
using Table = System.Windows.Documents.Table;

namespace PelbeVan.cs
{
    /// <summary>
    /// The WPF side of print previews: a print design shown as fixed pages, a report (tables and
    /// their totals) as a flow document and its printing, and GDI bitmaps turned into WPF images.
    /// The library (ZendeRix.cs.PrintBulid) does the rendering and the printing of bills.
    /// </summary>
    public static class PrintBulid
    {
        /// <summary>Resolution the design preview pages are drawn at (twice the screen's, so zooming stays sharp).</summary>
        const float PreviewDpi = 192f;

        /// <summary>
        /// The print design <paramref name="rawJson"/> (or <paramref name="printList"/> when given)
        /// rendered by the library's document builder with the data loaded for printing, one fixed
        /// page per rendered page at the design's paper size. An unreadable design gives an empty
        /// document.
        /// </summary>
        public static async Task<FixedDocument> CreateFixedDocument(string rawJson, PrintModelList? printList = null)
        {
            var raster = new PrintDocumentBuilder.RasterCapture(PreviewDpi);
            await ZendeRix.cs.PrintBulid.RunUnderRenderGate(async () =>
            {
                PrintDocumentBuilder.PdfOutput.Value = false;
                using (PrintDocumentBuilder.PushRasterCapture(raster))
                {
                    await PrintDocumentBuilder.CreatePdfDocument(rawJson, printList);
                    PrintDocumentBuilder.FinishRaster();
                }
            });

            var document = new FixedDocument();
            foreach (var png in raster.Pages)
            {
                var image = new BitmapImage();
                using (var ms = new MemoryStream(png))
                {
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                }
                image.Freeze();

                // The page bitmap is PreviewDpi; the page itself is in device-independent units.
                double width = image.PixelWidth * 96.0 / PreviewDpi;
                double height = image.PixelHeight * 96.0 / PreviewDpi;
                var page = new FixedPage { Width = width, Height = height, Background = Brushes.White };
                var img = new Image { Source = image, Width = width, Height = height, Stretch = Stretch.Fill };
                page.Children.Add(img);
                var content = new PageContent();
                ((System.Windows.Markup.IAddChild)content).AddChild(page);
                document.Pages.Add(content);
            }
            return document;
        }

        /// <summary>
        /// A report as a flow document <paramref name="pageWidth"/> wide: the heading and
        /// sub-heading, then each table given followed by its totals grid. With
        /// <paramref name="col"/> above 1 the tables stand side by side in that many columns
        /// (receipts beside payments ...), otherwise one under the other.
        /// </summary>
        public static FlowDocument CreateReportFlowDocument(string heading, string subHeading, Thickness pageMargin,
            DataTable dt1, DataTable? dt2, DataTable? dt3, DataTable? dt4,
            Grid? grid1, Grid? grid2, Grid? grid3, Grid? grid4, int col, double pageWidth)
        {
            var doc = new FlowDocument
            {
                PagePadding = pageMargin,
                PageWidth = pageWidth,
                ColumnWidth = pageWidth,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Background = Brushes.White,
                Foreground = Brushes.Black
            };

            if (!string.IsNullOrWhiteSpace(heading))
                doc.Blocks.Add(new Paragraph(new Run(heading)) { FontSize = 16, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });
            if (!string.IsNullOrWhiteSpace(subHeading))
                doc.Blocks.Add(new Paragraph(new Run(subHeading)) { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 8) });

            var parts = new List<(DataTable? Table, Grid? Totals)> { (dt1, grid1), (dt2, grid2), (dt3, grid3), (dt4, grid4) }
                .Where(p => p.Table != null || p.Totals != null)
                .ToList();

            if (col <= 1 || parts.Count <= 1)
            {
                foreach (var (table, totals) in parts)
                    foreach (var block in ReportBlocks(table, totals))
                        doc.Blocks.Add(block);
                return doc;
            }

            // Side by side: an outer table of col columns, one report part per cell, in rows.
            var outer = new Table { CellSpacing = 6 };
            for (int i = 0; i < col; i++)
                outer.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            var group = new TableRowGroup();
            TableRow? row = null;
            for (int i = 0; i < parts.Count; i++)
            {
                if (i % col == 0)
                {
                    row = new TableRow();
                    group.Rows.Add(row);
                }
                var cell = new TableCell();
                cell.Blocks.AddRange(ReportBlocks(parts[i].Table, parts[i].Totals));
                row!.Cells.Add(cell);
            }
            outer.RowGroups.Add(group);
            doc.Blocks.Add(outer);
            return doc;
        }

        /// <summary>One report part: the table (header row, then its rows; numbers to the right) and the totals grid under it.</summary>
        static List<Block> ReportBlocks(DataTable? dt, Grid? totals)
        {
            var blocks = new List<Block>();
            if (dt != null && dt.Columns.Count > 0)
            {
                var table = new Table { CellSpacing = 0, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
                foreach (DataColumn _ in dt.Columns)
                    table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Auto) });

                var group = new TableRowGroup();
                var header = new TableRow { Background = Brushes.Gainsboro };
                foreach (DataColumn c in dt.Columns)
                    header.Cells.Add(Cell(c.Caption, FontWeights.Bold, IsNumber(c) ? TextAlignment.Right : TextAlignment.Left));
                group.Rows.Add(header);

                foreach (DataRow r in dt.Rows)
                {
                    var tr = new TableRow();
                    foreach (DataColumn c in dt.Columns)
                        tr.Cells.Add(Cell(Convert.ToString(r[c]) ?? "", FontWeights.Normal, IsNumber(c) ? TextAlignment.Right : TextAlignment.Left));
                    group.Rows.Add(tr);
                }
                table.RowGroups.Add(group);
                blocks.Add(table);
            }
            if (totals != null)
            {
                if (totals.Parent is Panel owner) owner.Children.Remove(totals);
                blocks.Add(new BlockUIContainer(totals) { Margin = new Thickness(0, 4, 0, 8) });
            }
            return blocks;
        }

        /// <summary>True for a column of numbers (shown to the right).</summary>
        static bool IsNumber(DataColumn c)
        {
            var t = Nullable.GetUnderlyingType(c.DataType) ?? c.DataType;
            return t == typeof(double) || t == typeof(decimal) || t == typeof(float) || t == typeof(int) || t == typeof(long) || t == typeof(short);
        }

        static TableCell Cell(string text, FontWeight weight, TextAlignment align)
            => new TableCell(new Paragraph(new Run(text)) { FontWeight = weight, TextAlignment = align, Margin = new Thickness(0) })
            {
                Padding = new Thickness(3, 1, 3, 1),
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(0.5)
            };

        /// <summary>
        /// Prints <paramref name="doc"/> on <paramref name="printerName"/> with the given margin
        /// and page size; the PDF printer ("Save as PDF") writes it to a PDF file the user chooses.
        /// </summary>
        public static void PrintFlowDocument(string printerName, FlowDocument doc, Thickness margin, double pageWidth, double pageHeight)
        {
            if (doc == null) return;
            if (pageWidth > 0) { doc.PageWidth = pageWidth; doc.ColumnWidth = pageWidth; }
            if (pageHeight > 0) doc.PageHeight = pageHeight;
            doc.PagePadding = margin;
            var paginator = ((IDocumentPaginatorSource)doc).DocumentPaginator;
            if (pageWidth > 0 && pageHeight > 0) paginator.PageSize = new Size(pageWidth, pageHeight);

            if (PrinterHelper.IsPdfSavePrinter(printerName))
            {
                var save = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = "PelbeVan_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".pdf" };
                if (save.ShowDialog() != true) return;
                RawPrinterHelper.PrintXpsToPdf(ToXps(paginator), save.FileName, Path.GetFileNameWithoutExtension(save.FileName));
                return;
            }

            var dialog = new PrintDialog();
            if (!string.IsNullOrWhiteSpace(printerName))
            {
                using var server = new LocalPrintServer();
                dialog.PrintQueue = server.GetPrintQueue(printerName.Trim());
            }
            dialog.PrintDocument(paginator, "PelbeVan");
        }

        /// <summary>The paginated document as XPS bytes.</summary>
        static byte[] ToXps(DocumentPaginator paginator)
        {
            using var ms = new MemoryStream();
            var uri = new Uri("pack://pelbevan-" + Guid.NewGuid().ToString("N") + ".xps");
            using (var package = Package.Open(ms, FileMode.Create, FileAccess.ReadWrite))
            {
                PackageStore.AddPackage(uri, package);
                try
                {
                    using var xps = new XpsDocument(package, CompressionOption.Normal, uri.AbsoluteUri);
                    XpsDocument.CreateXpsDocumentWriter(xps).Write(paginator);
                }
                finally { PackageStore.RemovePackage(uri); }
            }
            return ms.ToArray();
        }

        /// <summary>A GDI bitmap as a WPF bitmap at the given resolution (32-bit premultiplied BGRA).</summary>
        public static BitmapSource GdiBitmapToBitmapSource(System.Drawing.Bitmap bmp, float dpiX, float dpiY)
        {
            var rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
            var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                return BitmapSource.Create(bmp.Width, bmp.Height, dpiX, dpiY, PixelFormats.Pbgra32, null,
                    data.Scan0, data.Stride * bmp.Height, data.Stride);
            }
            finally { bmp.UnlockBits(data); }
        }
    }
}
