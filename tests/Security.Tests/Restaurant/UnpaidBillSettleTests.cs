/*
 * Holds a trading bill, opens it from the unpaid-bills view model, saves it there and checks what
 * was stored. The unpaid list is a static collection on the invoice helper that fills and
 * refreshes asynchronously. The test therefore polls it before pressing View and again after Save,
 * instead of awaiting a load.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.Restaurant;

/// <summary>A held bill is opened from the unpaid-bills page and settled there.</summary>
[Collection("db")]
public class UnpaidBillSettleTests
{
    public UnpaidBillSettleTests(DbFixture db) { }

    [Fact]
    public async Task A_held_bill_viewed_on_the_unpaid_page_is_settled_paid_and_leaves_the_list()
    {
        using var db = new OwnDb(); // the list reads every unpaid bill
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "U2";
        // Numbering for prefix U2 restarts at 70, so the held bill draws its number from this row
        // alone.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('U2', 70);");
        var held = new InvoiceMainDatas(SalesWindowType.Trading);
        held.Data.Add(new InvoiceData { uid = "4102", Name = "Coffee", Code = "C1", qty = 3, price = 9 });
        held.inputchenge();
        // The bill is held, not paid, which is why it is expected on the unpaid list.
        await PelbeVanInvoiceHelper.HoldInvoice(held);
        Assert.True(held.InvoiceSaveSuccess, screen.ToString());

        var vm = new WUnclosedVM();
        await VmDb.Until(() => Task.FromResult(PelbeVanInvoiceHelper.UnpaidBillsList.Any(b => b.InvoiceNo == held.InvoiceNo)));
        vm.UnclosedViewBtn.Execute(PelbeVanInvoiceHelper.UnpaidBillsList.Single(b => b.InvoiceNo == held.InvoiceNo)); // the row's View
        // Three coffees at 9 make 27, and waiting on the number, the line count and the cash total
        // together shows the view has finished loading the bill before Save.
        await VmDb.Until(() => Task.FromResult(vm.InvoiceNo == held.InvoiceNo && vm.Data.Count == 1 && vm.invPay.TCash == 27));
        Assert.Equal(27, vm.invPay.TCash);
        await VmDb.Run(vm, "UnpaidSaveClick", null); // Save

        // Status, payment method and amount are joined into one string, so one assertion covers
        // paid, Cash and 27.
        Assert.Equal("paid|Cash|27", await VmDb.Str(
            "SELECT CONCAT(`BillStatus`, '|', `ccc`, '|', `payment`) FROM `sales_items` WHERE `InvoiceNo` = @no;", ("@no", held.InvoiceNo)));
        // The list only updates after Save completes, so the test waits for the bill to disappear
        // before asserting it.
        await VmDb.Until(() => Task.FromResult(!PelbeVanInvoiceHelper.UnpaidBillsList.Any(b => b.InvoiceNo == held.InvoiceNo)));
        Assert.DoesNotContain(PelbeVanInvoiceHelper.UnpaidBillsList, b => b.InvoiceNo == held.InvoiceNo);
    }
}
