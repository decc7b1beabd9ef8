/*
 * Builds a two-element label (a text and a barcode) in PrintDesignVM, behind a view that does
 * nothing. It saves the design's JSON through the SaveDesignRequested hook, so no dialog opens. It
 * then prints two items with BarcodePrintVM and checks the resulting PDF has one page per item.
 * Printing reaches a DispatchProxy installed as the IPrintBulid service, which renders the label
 * rows through PrintDocumentBuilder into a temporary PDF. The steps share static state:
 * PrintDesignModel._Rawjson, the sticker table, the installed print service and the PrintMethod
 * setting, which is restored afterwards.
 */
using System.Data;
using System.Reflection;
using PdfSharp.Pdf.IO;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.More;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.VM;

[Collection("db")]
public class PrintDesignLabelTests
{
    /// <summary>The designer window, with no dialog to answer.</summary>
    private sealed class NoWindow : IPrintDesignView
    {
        public void ShowPdf(byte[] pdfBytes) { }
        public bool IsLoaded => false;
        public string GetLoadTemplatePath() => null!;
        public string GetImagePath() => null!;
        public int PdfGetPageCount() => 0;
        public int PdfGetCurrentPageOneBased() => 1;
        public void PdfNavigateRelative(int pageDelta) { }
        public void PdfGoToFirstPage() { }
        public void PdfGoToLastPage() { }
        public void PdfGoToPage(int oneBasedPage) { }
    }

    /// <summary>The desktop's PrintBaracodeAll on a "save as PDF" printer: the label rows through the design into a PDF file.</summary>
    public class PdfPrinter : DispatchProxy
    {
        /// <summary>
        /// The output path, set after the proxy is created. Print writes the finished PDF bytes
        /// here.
        /// </summary>
        internal string Pdf = "";
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            // Only PrintBaracodeAll is expected, and any other member called fails the assertion.
            // Argument 0 is read as the design JSON and argument 2 as the label table.
            Assert.Equal(nameof(IPrintBulid.PrintBaracodeAll), m!.Name);
            return Print((string)a![0]!, (DataTable)a[2]!);
        }
        private async Task Print(string json, DataTable labels)
        {
            // The label rows are handed to the builder through this static table, so it is set
            // before the document is created.
            PrintDesignModel._PrintDataTablelList.stickerDt = labels;
            var (pdf, _) = await PrintDocumentBuilder.CreateBarcodePdfDocument(json, false, null);
            await File.WriteAllBytesAsync(Pdf, pdf);
        }
    }

    [Fact]
    public async Task LabelDesignedAndSavedInTheDesignerPrintsALabelPerItem()
    {
        var screen = VmDb.Screen();
        var designer = new PrintDesignVM(new NoWindow());
        var page = designer.PrintList;
        // The page boxes: one 50 x 25 mm label a page.
        (page.PageType, page.PageWidthMM, page.PageHeightMM, page.LabelWidthMM, page.LabelHeightMM, page.Rows, page.tt) = ("fixedsize", 50, 25, 50, 25, 1, 1);
        // Each added preset becomes SelectedPrintModel, so the next lines edit the element just
        // added: first the text, then the barcode.
        designer.AddPresetCommand.Execute(DesignPreset.All.First(p => p.DataType == "text"));
        page.SelectedPrintModel.data = "CORNER SHOP";
        designer.AddPresetCommand.Execute(DesignPreset.All.First(p => p.DataType == "barcode"));
        page.SelectedPrintModel.data = "code";
        page.SelectedPrintModel.y = 30;

        // The save dialog writes _Rawjson to print\<typed name>.json in the program folder.
        string saved = Path.Combine(Directory.GetCurrentDirectory(), "print", "Barcode-22.json");
        Directory.CreateDirectory(Path.GetDirectoryName(saved)!);
        // SaveCommand calls this hook instead of a dialog. The file name carries the same "22"
        // later given as the print template.
        designer.SaveDesignRequested = _ => File.WriteAllText(saved, PrintDesignModel._Rawjson);
        designer.SaveCommand.Execute(null);

        // Every IPrintBulid call lands in PdfPrinter.Invoke. Casting the proxy back to PdfPrinter
        // reaches its Pdf field.
        var printer = DispatchProxy.Create<IPrintBulid, PdfPrinter>();
        string pdf = ((PdfPrinter)(object)printer).Pdf = Path.Combine(Path.GetTempPath(), "labels-" + Guid.NewGuid().ToString("N") + ".pdf");
        // Installed as the print service, so the print below reaches the proxy.
        PrintBulid2.SetService(printer);
        var set = SettingsModel._PelbevanSet;
        // The current PrintMethod is kept and blanked for the run; the finally block puts it back
        // for later tests.
        string method = set.PrintMethod;
        set.PrintMethod = "";
        try
        {
            var labels = new BarcodePrintVM { Template = "22" };
            foreach (var (name, code) in new[] { ("Tea 250 g", "890100"), ("Milk 1 L", "890200") })
            {
                // Each pick is the first search entry built from an in-memory item, added as one
                // label row.
                labels.SelectedItem = ItemsSearchLibrary.FromItem(new ItemsMain { Name = name, code = code })[0];
                labels.AddSelected();
            }
            await labels.PrintAsync();
            // An empty screen log means printing showed no message. A label count of 0 means the
            // list was emptied after printing.
            Assert.Equal("", screen.ToString());
            Assert.Equal(0, labels.LabelCount);
        }
        finally
        {
            set.PrintMethod = method;
            File.Delete(saved);
        }

        // Two items at one label per page give two pages.
        Assert.Equal(2, PdfReader.Open(pdf, PdfDocumentOpenMode.Import).PageCount);
        File.Delete(pdf);
    }
}
