/*
 * Covers three job-card screens against the test database: saving a job card through the order
 * payment card, re-saving a job card type template, and pressing the next-service search while a
 * search is marked as running. Each test first sets up its tables and rows. It then drives the
 * view-model directly and checks the stored rows or the view-model's flags.
 */
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Services;

namespace Security.Tests.VM;

/// <summary>Job cards: the order payment card (UCOrderPayVM) saves a job card as an order.</summary>
[Collection("db")]
public class JobCardVMTests
{
    public JobCardVMTests(DbFixture db) { }

    [Fact]
    public async Task Job_card_is_saved_as_an_order_with_its_card_pointing_at_that_order()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "orders", "moredetails", "acctransaction", "jobcard", "batches");
        // An empty counter prefix makes the save use the invoiceno row whose global_pref is ''.
        SettingsModel._PelbevanSet.CounterPref = "";
        // Starting the order counter at 300 lets the test expect the saved order to take 301.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoicenoOrder`) VALUES ('', 300);");

        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.JobCard };
        inv._jobCard.jobNo = "JC-77";
        inv.Data.Add(new InvoiceData { uid = "S1", Name = "Screen repair", Code = "S1", qty = 1, price = 1500 });
        inv.inputchenge();
        var vm = new UCOrderPayVM(inv, new CancellationTokenSource());

        vm.SaveBtn.Execute(null!);
        // Execute returns no task to await, so the test polls until the jobcard row appears; Until
        // stops after 10 s without failing.
        await VmDb.Until(async () => await VmDb.Str("SELECT COUNT(*) FROM `jobcard`;") != "0");

        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        Assert.Equal("301", await VmDb.Str("SELECT `invoicenoOrder` FROM `invoiceno` WHERE `global_pref` = '';"));
        Assert.Equal("JobCard|Screen repair", await VmDb.Str(
            "SELECT CONCAT(`invoicetype`, '|', `Item`) FROM `orders` WHERE `InvoiceNo` = @no;", ("@no", inv.InvoiceNo)));
        // The card's moredetails must name job JC-77 and point at the orders table under the new
        // invoice number.
        Assert.Equal("JC-77|orders", await VmDb.Str(
            "SELECT CONCAT(JSON_VALUE(`moredetails`, '$.jobNo'), '|', JSON_VALUE(`moredetails`, '$.table')) FROM `jobcard` " +
            "WHERE JSON_VALUE(`moredetails`, '$.invNo') = @no;", ("@no", inv.InvoiceNo)));
    }

    [Fact]
    public async Task Saving_a_job_card_types_template_keeps_the_types_id()
    {
        var screen = VmDb.Screen();
        PelbeVanSettingsHelper2.SetService(System.Reflection.DispatchProxy.Create<IPelbeVanSettingsHelper, StockJobs.PurchaseStockJobsTests.TempFolders>()); // the print folder
        await VmDb.Tables("pelbevan_pref", "userlog");
        Assert.True(await PelbeVanDb.MySQLWorkAsync("DELETE FROM `pelbevan_pref` WHERE `mode` = 'jobcard'; " +
            "INSERT INTO `pelbevan_pref` (`id`,`mode`,`moredetails`) VALUES (41,'jobcard','{\"jobcardtype\":\"AC service\"}');"), screen.ToString());
        var vm = new JobcardTypeVM();
        await VmDb.Until(() => Task.FromResult(vm.FormsTypes.Count == 1));

        vm.SelectedFormType = vm.FormsTypes[0]; // Form type: AC service, then Save
        await vm.SaveJobCardFn(null!);

        // A single entry with id 41 shows the save updated the seeded row; an insert would add a
        // second entry to the list.
        Assert.Equal("41|AC service", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`id`, '|', JSON_VALUE(`moredetails`, '$.jobcardtype'))) FROM `pelbevan_pref` WHERE `mode` = 'jobcard';"));
    }

    [Fact]
    public async Task Next_service_search_clicked_while_one_runs_leaves_the_running_one_loading()
    {
        VmDb.Screen();
        await VmDb.Tables("pelbevan_pref", "jobcard", "moredetails", "customer");
        var vm = new NextServiceReportVM();
        // The opening search replaces JobCardMainResult, so a changed reference marks it as
        // finished.
        var before = vm.JobCardMainResult;
        await VmDb.Until(() => Task.FromResult(!ReferenceEquals(vm.JobCardMainResult, before))); // the opening search is done

        vm.IsLoading = true; // a search is still streaming rows
        vm.JobCardSearch.ShowProgressBar = true;
        await vm.SearchNextService(); // Search clicked again

        // The second call must leave both flags set while the first search is still marked as
        // loading.
        Assert.True(vm.IsLoading);
        Assert.True(vm.JobCardSearch.ShowProgressBar);
    }
}
