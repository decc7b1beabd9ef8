/*
 * Checks bills and returns that share a number, plus several report, reprint and counter screens.
 * Most tests seed sales_items and moredetails rows directly, then drive the view models on a
 * database of their own, so reports see only the seeded rows. Desk prepares the common tables,
 * clears the counter prefix and runs an optional seed batch. Line and Details build the INSERT
 * text that tests concatenate into that batch. Click calls a page's private button handler and
 * then polls until the page shows the expected state, because the handler returns before its work
 * ends.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.Sales;

/// <summary>Bills and returns of one number print, settle and count apart; a converted estimate reprints.</summary>
[Collection("db")]
public class SalesReturnPrintTests
{
    /// <summary>
    /// The fixture is taken only so xUnit hands over the shared fixture of the "db" collection.
    /// </summary>
    public SalesReturnPrintTests(DbFixture db) { }

    /// <summary>
    /// The property reads the static print model on each access, so a test always sees the object
    /// the print path last filled.
    /// </summary>
    static PrintDataModel.SalesPrintModel Printed => PrintDesignModel._PrintDataTablelList.sales;

    /// <summary>
    /// An empty rows string skips seeding. Otherwise the batch result is asserted, so a bad seed
    /// fails here and not in a later assertion.
    /// </summary>
    static async Task Desk(string rows = "")
    {
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog",
            "customer", "accounts", "account_balance", "customerpoint", "pelbevan_pref", "items");
        // An empty prefix matches the '' global_pref of the seeded invoiceno rows.
        SettingsModel._PelbevanSet.CounterPref = "";
        if (rows != "") Assert.True(await PelbeVanDb.MySQLWorkAsync(rows));
    }

    // A line of sales_items: item, qty, price, number, type, customer, ccc.
    static string Line(string item, int qty, double price, string no, string type, string cosid = "", string ccc = "Cash")
        => $"INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`Cosid`,`ccc`,`Ref`,`moredetails`) " +
           $"VALUES ('{item.Length}','{item}',{qty},{price},{qty * price},CURDATE(),'{no}',{no},'{type}',{no}{item.Length},'paid','{cosid}','{ccc}','','{{}}');";

    /// <summary>
    /// The JSON is placed between single quotes unescaped, so it must contain none. mode must equal
    /// the sales line's invoicetype for the two rows to belong together.
    /// </summary>
    static string Details(string no, string mode, string json)
        => $"INSERT INTO `moredetails` (`MoreDetails`,`Table`,`mode`,`RefNo`) VALUES ('{json}','sales_items','{mode}','{no}');";

    [Fact]
    public async Task A_bills_save_and_print_prints_its_own_lines_and_not_a_return_of_its_number()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        // Numbering starts at 2 while a Return numbered 3 already exists. Line("Lamp", -1, 10,
        // "3", "Return") writes ItemID '4' (the name's length), GTotal -10, InvoiceNo '3',
        // InvoiceNo1 3 and invvid 34, which is the number followed by the length.
        await Desk("INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('', 2);" + Line("Lamp", -1, 10, "3", "Return"));
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        inv.Data.Add(new InvoiceData { uid = "1001", Name = "Blue pen", Code = "P1", qty = 1, price = 60 });
        inv.Data.Add(new InvoiceData { uid = "1002", Name = "Soap", Code = "S1", qty = 2, price = 20 });
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        // true is Save & Print, which fills the print model read below.
        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, true, BillMode.Bill1); // Save & Print

        // The next number after 2 is 3, formatted with whatever prefix and suffix the
        // invoice-number settings add.
        Assert.Equal(ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoiceno, "3"), inv.InvoiceNo);
        // Only the two lines of the new bill may print, not the return's Lamp that shares number
        // 3.
        Assert.Equal("Blue pen;Soap", string.Join(";", Printed.dt1.Select(l => l.Item)));
    }

    [Fact]
    public async Task The_return_pages_save_puts_a_return_of_an_unpaid_credit_bill_on_the_customers_wallet()
    {
        using var db = new OwnDb();
        // Questions are answered Yes, so any confirmation during the return save proceeds.
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        // The bill is a credit bill whose payment JSON has a due equal to its 50 total.
        await Desk("INSERT INTO `invoiceno` (`global_pref`,`ReturnNo`) VALUES ('', 20);" +
            "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('RV-38','Ravi','9000000038',CURRENT_DATE,CURRENT_DATE,'{}');" +
            Line("Kettle", 1, 50, "9", "Bill1", "RV-38", "Credit") + Details("9", "Bill1", "{\"PayX\":{\"ccc\":\"Credit\",\"TDue\":50,\"invTotal\":50}}"));
        await PelbeVanInvoiceHelper.LoadAllCustomer();

        var ret = new InvoiceMainDatas(SalesWindowType.SalesReturn) { returnInvNo = "9" };
        // The window is prepared before any handler runs, as the page does when it sets its
        // DataContext.
        ret.PrepareSalesReturnWindow();
        // The search is done once the single bill line is loaded and the bill's customer is
        // resolved.
        await Click(ret, "SearchReturnBillClick", () => ret.DataTemp.Count == 1 && ret.Customerx.cosid == "RV-38"); // Search
        await Click(ret, "AddAllItemsClick", () => ret.Data.Count == 1); // Add all
        await VmDb.Run(ret, "SaveReturnAsync", false); // ReturnSaveBtn

        Assert.True(ret.InvoiceSaveSuccess, screen.ToString());
        // "true|0" means the return's payment details went to the wallet and no transaction row
        // with AccountDr '0' was written for the return's number.
        Assert.Equal("true|0", await VmDb.Str(
            "SELECT CONCAT(m.`MoreDetails`->>'$.PayX.toWallet', '|', (SELECT COUNT(*) FROM `acctransaction` a WHERE a.`Reference` = m.`RefNo` AND a.`AccountDr` = '0')) " +
            "FROM `moredetails` m WHERE m.`RefNo` = @no AND m.`mode` = 'Return';", ("@no", ret.InvoiceNo)));
    }

    [Fact]
    public async Task A_return_slip_prints_the_returns_payment_and_not_the_bills()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        // Bill 5 was paid 150 in TCash. Its return of the same number has TCash 0 and toWallet
        // true, so a slip built from the bill's payment would show 150.
        await Desk(Line("Kettle", 1, 150, "5", "Bill1") + Details("5", "Bill1", "{\"Orderx\":{},\"PayX\":{\"TCash\":150}}") +
                   Line("Vase", -1, 120, "5", "Return") + Details("5", "Return", "{\"Orderx\":{},\"PayX\":{\"TCash\":0,\"toWallet\":true}}"));
        using var vm = new InvoiceReportVM("Invoice Report") { Table = "sales_items", DateFrom = DateTime.Today, DateTo = DateTime.Today };
        await vm.LoadInvoiceReport(); // Search
        var row = vm.InvoiceReportList.Single(r => r.InvoiceNo == "5" && r.Mode == "Return");
        // The print model is cleared first, so dt2 stays null until the reprint fills it, and the
        // wait below can tell when it is done.
        Printed.Dispose();
        vm.InvReprintBtn.Execute(row); // the return's Reprint
        await VmDb.Until(() => Task.FromResult(Printed.dt2 != null));

        // bool formats as "True", so the expected text reads "Vase|0|True".
        Assert.Equal("Vase|0|True", $"{Printed.dt1.Single().Item}|{PrintDesignModel._PrintDataTablelList._PayT.TCash}|{PrintDesignModel._PrintDataTablelList._PayT.toWallet}");
    }

    [Fact]
    public async Task The_return_pay_dialog_leaves_a_return_of_the_bills_number_out_of_what_was_paid()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        // Return 7 of Meena (older than the bill), then Ravi's unpaid credit bill 7.
        await Desk("INSERT INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('RV-38','Ravi','9000000038',CURRENT_DATE,CURRENT_DATE,'{}'), ('MN-38','Meena','9000000039',CURRENT_DATE,CURRENT_DATE,'{}');" +
            Line("Vase", -1, 25, "7", "Return", "MN-38") + Line("Kettle", 1, 60, "7", "Bill1", "RV-38", "Credit"));
        await PelbeVanInvoiceHelper.LoadAllCustomer();

        var ret = new InvoiceMainDatas(SalesWindowType.SalesReturn) { returnInvNo = "7" };
        ret.PrepareSalesReturnWindow();
        // The search must settle on the bill's previous invoice number 7 and on the one bill line.
        await Click(ret, "SearchReturnBillClick", () => ret.DataTemp.Count == 1 && ret.Orderx.PrevInvno == "7"); // Search
        // The customer is resolved after the lines appear, so it gets its own wait.
        await VmDb.Until(() => Task.FromResult(ret.Customerx.cosid != ""));
        await Click(ret, "AddAllItemsClick", () => ret.Data.Count == 1);
        var pay = new UCReturnPayVM(ret, new StringContentBoolValueModel()); // Next opens the dialog over it
        // Constructing the pay dialog starts the lookup of what was already paid; the flag reports
        // when that lookup has finished.
        await VmDb.Until(() => Task.FromResult(ret.ReturnPrevPaidResolved));

        // The bill's customer, nothing paid, nothing to refund now, and no EXCHANGED text show
        // that the other customer's return was left out.
        Assert.Equal("RV-38|0|0|False", $"{ret.Customerx.cosid}|{ret.txtTotalPaid}|{pay.RefundNowAmount}|{ret.PrevReturnAmount.Contains("EXCHANGED")}");
    }

    [Fact]
    public async Task A_converted_estimate_reprints_from_the_estimate_report()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await VmDb.Tables("invoiceno", "estimate", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "items", "customer");
        SettingsModel._PelbevanSet.CounterPref = "";
        // Estimate numbering is seeded at 40 under the empty prefix set just above.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `invoiceno` (`global_pref`,`invoicenoEstimate`) VALUES ('', 40);");
        var est = new InvoiceMainDatas(SalesWindowType.Trading);
        est.Data.Add(new InvoiceData { uid = "3001", Name = "Tile 60x60", Code = "E1", qty = 2, price = 45 });
        est.inputchenge();
        new UC_EstimateSaveVM(est, new CancellationTokenSource()).EstimateSave(false); // SaveBtn
        // EstimateSave is not awaited, so the test polls the success flag.
        await VmDb.Until(() => Task.FromResult(est.InvoiceSaveSuccess));
        // OwnDb leaves this estimate as the table's only row, so the unfiltered UPDATE marks just
        // it.
        await PelbeVanDb.MySQLWorkAsync("UPDATE `estimate` SET `invoicetype` = 'Converted';"); // as the pipeline's Convert marks it

        using var vm = new InvoiceReportVM("Estimate Report") { DateFrom = DateTime.Today, DateTo = DateTime.Today };
        // The report's bill modes are loaded after the view model is built; the search waits until
        // they are set.
        await VmDb.Until(() => Task.FromResult(vm.BillmodeSerialized != null));
        await vm.LoadInvoiceReport(); // Search
        Printed.Dispose();
        // Assert.Single also fails if the report shows anything but the one converted estimate.
        vm.EstReprintBtn.Execute(Assert.Single(vm.InvoiceReportMain)); // the row's Reprint
        // The wait is given a longer limit of 5000.
        await VmDb.Until(() => Task.FromResult(Printed.dt2 != null), 5000);

        Assert.Equal("Tile 60x60", Printed.dt1.Single().Item);
    }

    [Fact]
    public async Task A_reprint_to_a_remote_printer_queues_the_bill_and_not_a_return_of_its_number()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        // The print_queue table is created in the seed batch, because Desk does not make it.
        await Desk(Line("Lamp", -1, 10, "3", "Return") + Line("Blue pen", 1, 100, "3", "Bill1") + Details("3", "Bill1", "{\"Orderx\":{}}") +
            "CREATE TABLE `print_queue` (`id` int NOT NULL AUTO_INCREMENT PRIMARY KEY, `PrinterID` int, `JobType` varchar(30), `RefTable` varchar(60), `RefInvoiceNo` varchar(60), " +
            "`RefMode` varchar(30), `BillFormat` varchar(150), `Category` varchar(150), `RequestedByPC` varchar(150), `moredetails` json);");
        // The bill printer settings are static and shared, so they are saved here and restored in
        // finally whatever the outcome.
        var set = SettingsModel._PelbevanSet;
        (string printer, bool remote, int id) = (set.BillPrinter1, set.BillPrinterIsRemote1, set.BillPrinterRemoteId1);
        (set.BillPrinter1, set.BillPrinterIsRemote1, set.BillPrinterRemoteId1) = ("Counter net", true, 4);
        try
        {
            using var vm = new InvoiceReportVM("Invoice Report") { Table = "sales_items", DateFrom = DateTime.Today, DateTo = DateTime.Today };
            await vm.LoadInvoiceReport(); // Search
            vm.InvReprintBtn.Execute(vm.InvoiceReportList.Single(r => r.InvoiceNo == "3" && r.Mode == "Bill1")); // the bill's Reprint
            // The wait ends once one job row is queued.
            await VmDb.Until(async () => await VmDb.Str("SELECT COUNT(*) FROM `print_queue`;") == "1");

            // "4|3|Bill1" is the remote id set above, the bill's number and the bill's mode, not
            // the Return that shares number 3.
            Assert.Equal("4|3|Bill1", await VmDb.Str("SELECT CONCAT(`PrinterID`, '|', `RefInvoiceNo`, '|', `RefMode`) FROM `print_queue`;"));
            await Task.Delay(TimeSpan.FromSeconds(31)); // the queue's 30 s template re-check runs on this database before it is dropped, not in a later test
        }
        finally { (set.BillPrinter1, set.BillPrinterIsRemote1, set.BillPrinterRemoteId1) = (printer, remote, id); }
    }

    [Fact]
    public async Task The_counter_close_counts_due_bills_as_credit_sales()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await VmDb.Tables("opening", "sales_items", "acctransaction", "expence", "moredetails");
        // Both bills are today's: 100 marked Due plus 30 marked Credit.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(Line("Kettle", 1, 100, "11", "Bill1", "RV-38", "Due") + Line("Lamp", 1, 30, "12", "Bill1", "RV-38", "Credit")));

        var vm = new CounterCenterVM(); // menu Counter
        await vm.LoadAsync();

        // Both modes count as credit sales, so the summary row is 100 + 30 = 130.
        Assert.Equal(130, vm._CashCounterList.ClosingSummary.Single(r => r.Details == "Total Credit Sales").Amount);
    }

    /// <summary>A page button's handler (async void), then what it leaves on the page.</summary>
    static async Task Click(object page, string handler, Func<bool> done)
    {
        // The handler is looked up as a non-public instance method taking one argument, passed as
        // null. A wrong name makes the null-forgiving access throw. Invoke returns at the
        // handler's first await, which is why the state is polled afterwards.
        page.GetType().GetMethod(handler, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(page, new object?[] { null });
        await VmDb.Until(() => Task.FromResult(done()));
    }
}
