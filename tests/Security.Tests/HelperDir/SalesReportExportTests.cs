/*
 * Inserts four sales_items rows for one invoice and loads the sales-by-item report for a single
 * day. Only the plain sale of that day may be listed, not the return, the disabled bill or the row
 * from the day before. The report is then exported to Excel through PelbeVanReportsHelper. A
 * DispatchProxy implements IPelbeVanHelper1, so the save dialog gets a temp path and the written
 * bytes can be opened as a workbook. Schema.Recorder takes the place of the message box service to
 * collect any questions or errors shown.
 */
using System.Reflection;
using ClosedXML.Excel;
using Security.Tests.Db;
using Security.Tests.Setup;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.VM.Sales;

namespace Security.Tests.HelperDir;

/// <summary>The sales-by-item report loaded from MariaDB and exported to Excel as the report page does.</summary>
[Collection("db")]
public class SalesReportExportTests
{
    /// <summary>The file side of the program's helper service: the save dialog names a new file, what is written is kept.</summary>
    public class FileSide : DispatchProxy
    {
        /// <summary>
        /// RunContinuationsAsynchronously stops the awaiting test from resuming inline inside the
        /// proxy's ToFileAsync call.
        /// </summary>
        public TaskCompletionSource<byte[]> Written { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// OpenSaveFileDialog returns a new temp .xlsx path and ToFileAsync captures its byte[]
        /// second argument. Any other member returns a completed Task, a default instance for a
        /// value type, or null.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name switch
        {
            "OpenSaveFileDialog" => Task.FromResult(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx")),
            "ToFileAsync" when a![1] is byte[] b => Task.FromResult(Written.TrySetResult(b)),
            _ => m.ReturnType == typeof(Task) ? Task.CompletedTask : m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null,
        };
    }

    [Fact]
    public async Task Sales_by_item_lists_the_period_s_sold_lines_and_exports_them_with_their_total()
    {
        var screen = new Schema.Recorder();
        MessageBox2.SetService(screen);
        await Schema.Tables("sales_items", "customer");
        var day = new DateTime(2031, 3, 14);
        // A random invoice number keeps this test's rows apart from other rows in the shared
        // sales_items table, and the list check filters on it.
        string no = "R-" + Guid.NewGuid().ToString("N")[..6];
        var p = new Dictionary<string, object?> { ["@no"] = no, ["@d"] = day, ["@d0"] = day.AddDays(-1) };
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Bundle`,`Price`,`Total`,`GTotal`,`Date`,`InvoiceNo`,`invoicetype`,`BillStatus`,`moredetails`) VALUES " +
            "('7001','Green tea',3,1,40,120,120,@d,@no,'Bill1','','{}'), ('7002','Honey',1,1,90,90,90,@d,@no,'Return','','{}'), " +
            "('7003','Sugar',2,1,5,10,10,@d,@no,'Bill1','Disable','{}'), ('7004','Salt',1,1,5,5,5,@d0,@no,'Bill1','','{}');", p), PelbeVanDb.LastError);

        var vm = new SalesByItemVM { DateFrom = day, DateTo = day };
        await vm.ReLoadSalesByItem();
        // Returns, disabled bills and other days are left out.
        Assert.True(screen.Asked.Count + screen.Errors.Count == 0, string.Join(" | ", screen.Asked.Concat(screen.Errors)));
        Assert.Equal(new[] { "Green tea" }, vm.SalesByItemList.Where(x => x.InvoiceNo == no).Select(x => x.ItemName));

        var files = DispatchProxy.Create<IPelbeVanHelper1, FileSide>();
        PelbeVanHelper2.SetService(files);
        await PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.SalesByItemReport, vm, null!);
        // The export may write after GenerateReport returns, so the test waits up to 30 seconds
        // for the captured bytes.
        var written = await ((FileSide)(object)files).Written.Task.WaitAsync(TimeSpan.FromSeconds(30));

        using var book = new XLWorkbook(new MemoryStream(written));
        var cells = book.Worksheet(1).CellsUsed().Select(c => c.GetFormattedString()).ToList();
        Assert.Contains("Sales By Item Report", cells);
        Assert.Contains("Green tea", cells);
        Assert.DoesNotContain("Honey", cells);
        Assert.True(screen.Errors.Count == 0, string.Join(" | ", screen.Errors));
    }
}
