/*
 * Runs the sales desk through its view-models and helpers: a cash bill, a return against that
 * bill, a sales order converted and billed, the counter centre totals, and the day close. Billing
 * resets the tables, picks a counter prefix, allows invoice payment and seeds that counter's
 * numbering. CashBill adds one item and saves it through the Save button. Each test uses its own
 * counter prefix and numbers. Shared static settings, installed services and SalesWindows.Shown
 * carry over between steps.
 */
using System.Reflection;
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using ZendeRix.VM.Sales;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.VM;

/// <summary>
/// The sales desk as the screens drive it: billing, a return against a bill, a sales
/// order billed from the pipeline, the counter centre and the day close.
/// </summary>
[Collection("db")]
public class SalesDeskTests
{
    public SalesDeskTests(DbFixture db) { }

    /// <summary>No sales window here: the pipeline's request to show one is only recorded.</summary>
    public class SalesWindows : DispatchProxy
    {
        /// <summary>
        /// Static, so the test reads what the proxy instance recorded; cleared before use.
        /// </summary>
        public static readonly List<object?> Shown = new();
        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            if (m!.Name == "ShowSalesWindow") Shown.Add(args![0]);
            // Other members return a completed Task, the default of a value type (0, false), or
            // null otherwise, so calls pass without any window.
            return m.ReturnType == typeof(Task) ? Task.CompletedTask : m.ReturnType.IsValueType && m.ReturnType != typeof(void) ? Activator.CreateInstance(m.ReturnType) : null;
        }
    }

    /// <summary>
    /// Seeds the counter's numbering: invoice and InvoiceNoc at next, ReturnNo at next + 50, so
    /// Billing("S2", 500) stores ReturnNo 550.
    /// </summary>
    private static async Task Billing(string counter, int next)
    {
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "orders", "estimate", "opening", "daily_closing", "expence", "login", "staff_register");
        SettingsModel._PelbevanSet.CounterPref = counter;
        PelbevanPref._accessLimit.sales.invPay = true;
        // The delete comes first so a rerun with the same counter prefix finds a single row.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`=@c; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`,`ReturnNo`,`InvoiceNoc`) VALUES (@c, @n, @n + 50, @n);",
            new Dictionary<string, object?> { ["@c"] = counter, ["@n"] = next });
    }

    /// <summary>What the item box does with a picked hit (UC_Trade_ItemSearch.AddAsync), then the Save button.</summary>
    private static async Task<InvoiceMainDatas> CashBill(string name, double price)
    {
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        // qty 1 is set on the working line before the item is loaded into it.
        inv._InvoiceData.qty = 1;
        // UID and code come from the price: 45 gives UID 545 and code C45.
        await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, false, new ItemsMain { UID = "5" + price, Name = name, code = "C" + price, SellingPrice = price });
        await PelbeVanInvoiceHelper.InvoiceDataToList(inv);
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        // The payment total is set to the rounded bill total before balancing, so the default
        // method takes the full amount.
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        inv.TradeSaveBtn.Execute(null);
        // Execute returns at once without the save being awaited, so the wait polls
        // InvoiceSaveSuccess.
        await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess));
        return inv;
    }

    [Fact]
    public async Task Picked_item_reaches_the_cart_and_the_cash_bill_is_saved_paid()
    {
        var screen = VmDb.Screen();
        await Billing("S1", 300);

        var inv = await CashBill("Tea 250g", 45);

        Assert.Equal("Tea 250g", Assert.Single(inv.Data).Name);
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        // The counter's totals read how the bill was paid.
        Assert.Equal("Tea 250g|paid|Cash|45", await VmDb.Str(
            "SELECT CONCAT(`Item`, '|', `BillStatus`, '|', `ccc`, '|', `payment`+0) FROM `sales_items` WHERE `InvoiceNo` = @no;", ("@no", inv.InvoiceNo)));
    }

    [Fact]
    public async Task Return_against_a_bill_records_the_bill_and_its_cash_refund()
    {
        // Message boxes are answered Yes, which takes the return past its prompts.
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await Billing("S2", 500);
        var bill = await CashBill("Kettle", 30);

        // The return window: the bill is searched, all its lines go into the return, then its refund card saves it.
        var ret = new InvoiceMainDatas(SalesWindowType.SalesReturn) { BillMode = BillMode.Return, returnInvNo = bill.InvoiceNo };
        ret.SearchReturnBillBtn.Execute(null);
        // The bill search fills DataTemp later, so lines are added only once it holds some.
        await VmDb.Until(() => Task.FromResult(ret.DataTemp.Count > 0));
        ret.AddAllitemsBtn.Execute(null);
        ret.inputchenge();
        var pay = new UCReturnPayVM(ret, new StringContentBoolValueModel());
        // The wait lets the pay view-model settle the original bill's payment before the payback
        // choice is checked.
        await VmDb.Until(() => Task.FromResult(ret.ReturnPrevPaidResolved));
        Assert.True(pay.IsPaybackSelected);
        // RtnSaveClick is called by name, as the refund card's save would call it.
        await VmDb.Run(pay, "RtnSaveClick");

        Assert.True(ret.InvoiceSaveSuccess, screen.ToString());
        // The return row points at the original bill and totals -30, the kettle's price negated.
        Assert.Equal($"Return|{bill.InvoiceNo}|paid|-30", await VmDb.Str(
            "SELECT CONCAT(`invoicetype`, '|', `refinvoice`, '|', `BillStatus`, '|', `GTotal`+0) FROM `sales_items` WHERE `InvoiceNo` = @no AND `invoicetype` = 'Return';", ("@no", ret.InvoiceNo)));
        // The refund appears in acctransaction as 30 paid back in cash.
        Assert.Equal("30|Cash", await VmDb.Str(
            "SELECT CONCAT(SUM(`Amount`), '|', MAX(`ccc`)) FROM `acctransaction` WHERE `Reference` = @no AND `Type` = 'ReturnInvoice';", ("@no", ret.InvoiceNo)));
    }

    [Fact]
    public async Task Sales_order_billed_from_the_pipeline_becomes_a_sale_with_its_lines()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await Billing("S3", 700);
        var order = new InvoiceMainDatas(SalesWindowType.SalesOrder) { BillMode = BillMode.SalesOrder };
        order.Data.Add(new InvoiceData { uid = "3101", Name = "Chair", Code = "CH", qty = 4, price = 25 });
        order.inputchenge();
        // The order is saved first, so the pipeline has a stored order to convert.
        await PelbeVanInvoiceHelper.OrderSave(order, false, BillMode.SalesOrder);
        Assert.True(order.InvoiceSaveSuccess, screen.ToString());

        // From here ShowSalesWindow is recorded instead of opening a window.
        PelbeVanInvoiceHelper2.SetService(DispatchProxy.Create<IPelbeVanInvoiceHelper, SalesWindows>());
        SalesWindows.Shown.Clear();
        var vm = new SalesPiplineVM { SelectedOrders = new() { BillNo = order.InvoiceNo, BillType = "SalesOrder" } };
        // ConvertOrderToInvoice is non-public and is reached by reflection. Its work finishes
        // later, hence the wait on Shown.
        vm.GetType().GetMethod("ConvertOrderToInvoice", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(vm, new object?[] { null });
        await VmDb.Until(() => Task.FromResult(SalesWindows.Shown.Count > 0));

        // The window is shown on the loaded order, not on a fresh bill.
        var sale = Assert.IsType<InvoiceMainDatas>(Assert.Single(SalesWindows.Shown));
        Assert.Equal("Chair", Assert.Single(sale.Data).Name);
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(sale.invPay);
        sale.invPay.invTotal = sale.totalSumRound;
        sale.invPay.CalcTotalBalance();
        // The loaded order is paid by the default method and saved as a normal bill.
        await PelbeVanInvoiceHelper.PaySaveInvoice(sale, false, BillMode.Bill1);

        Assert.True(sale.InvoiceSaveSuccess, screen.ToString());
        // 4 chairs at 25 give a total of 100.
        Assert.Equal("Chair|4|100", await VmDb.Str(
            "SELECT CONCAT(`Item`, '|', `Qty`+0, '|', `GTotal`+0) FROM `sales_items` WHERE `InvoiceNo` = @no;", ("@no", sale.InvoiceNo)));
    }

    [Fact]
    public async Task Counter_centre_counts_its_own_opening_and_the_cash_bill()
    {
        VmDb.Screen();
        await Billing("S4", 900);
        PelbevanPref._runtime.LoginData.userId = "41";
        // With several counters, the totals belong to the logged-in user 41.
        SettingsModel._PelbevanSet.SingleCounter = false;
        // Two openings for user 41: the day's 500 and the counter's 200.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `opening` (`cr`,`date`,`amt`,`Status`,`moredetails`) VALUES " +
            "('41', CURDATE(), 500, '', '{\"type\":\"day\"}'), ('41', CURDATE(), 200, '', '{\"type\":\"counter\"}');");
        await CashBill("Soap", 45);

        var vm = new CounterCenterVM();
        await vm.LoadAsync();

        double Row(string d) => vm._CashCounterList.ClosingSummary.Single(r => r.Details == d).Amount;
        // Only the counter opening of 200 counts here, not the day's 500.
        Assert.Equal(200, Row("Opening Amount"));
        // The Soap bill of 45 is the only cash sale.
        Assert.Equal(45, Row("Total Cash Sales"));
    }

    [Fact]
    public async Task Day_opened_billed_and_closed_leaves_a_closing_row_and_closed_openings()
    {
        var screen = VmDb.Screen();
        await Billing("S5", 1100);
        // Openings and closings are emptied, leaving one day opening of 500 for user 1.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `opening`; DELETE FROM `daily_closing`; " +
            "INSERT INTO `opening` (`cr`,`date`,`amt`,`Status`,`moredetails`) VALUES ('1', CURDATE(), 500, '', '{\"type\":\"day\",\"day\":\"Monday\"}');");
        await CashBill("Rice 5kg", 60);

        var vm = new DayCounterVM { chkwthprnt = false };
        // The screen's loads, started by its constructor, end before the day is closed (the close stores them).
        await VmDb.Until(() => Task.FromResult(vm.ChartSlices.Count > 0));
        await Task.Delay(1000);
        await VmDb.Run(vm, "dayclosingClick");

        // One closing row is expected, of mode day. ignoreCase false makes the mode match exactly.
        Assert.Equal("1|day", await VmDb.Str("SELECT CONCAT(COUNT(*), '|', MAX(`mode`)) FROM `daily_closing`;"), ignoreCase: false);
        // Closing the day leaves no opening with an empty Status.
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `opening` WHERE `Status` = '';"));
    }
}
