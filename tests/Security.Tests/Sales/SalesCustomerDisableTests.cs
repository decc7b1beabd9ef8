/*
 * Drives the sales view models against a test database the way the page buttons would. One test
 * saves a bill for a picked customer and checks that starting a new bill clears that customer. The
 * other saves a pay-later bill, disables it from the unpaid-bills view model and checks the bill's
 * status and its stock row. Each test first prepares the tables it touches. It then sets a counter
 * prefix and seeds that prefix's invoice-number row, so numbering starts from a known value. The
 * steps run in the page's order: add lines, recompute, set payment, save.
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

/// <summary>A customer picked on a bill stays off the next bill; a disabled bill gives back its stock.</summary>
[Collection("db")]
public class SalesCustomerDisableTests
{
    /// <summary>
    /// The fixture is taken only so xUnit hands over the shared fixture of the "db" collection;
    /// nothing is kept from it.
    /// </summary>
    public SalesCustomerDisableTests(DbFixture db) { }

    [Fact]
    public async Task A_new_bill_after_a_picked_customers_bill_is_a_walk_in()
    {
        // The recorder is kept so that its text becomes the failure message if the save does not
        // succeed.
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog",
            "customer", "accounts", "supplier", "staff_register", "account_balance", "customerpoint", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "C33";
        // The prefix's row is deleted before the insert, so a rerun leaves exactly one numbering
        // row for C33.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='C33'; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('C33', 700);" +
            "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('RV-33','Ravi Menon','9000000033',CURRENT_DATE,CURRENT_DATE,'{}');");
        // The customer list must be loaded before the search, or the filter list below is empty
        // and Single() throws.
        await PelbeVanInvoiceHelper.LoadAllCustomer(); // the page's Loaded

        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        // The search text is lower case, so the match must ignore case for Single() to find
        // exactly one customer.
        inv.CustomerSearch = "ravi menon"; // minimalCustomerSearch
        await PelbeVanInvoiceHelper.SelectCustomer(inv, inv.CustomerFilterList.Single().cosid); // minimalCustomerList pick
        inv.Data.Add(new InvoiceData { uid = "3301", Name = "Notebook", Code = "N1", qty = 1, price = 40 });
        // The line is added before this recompute, and totalSumRound is read only after it, so the
        // payment total includes the 1 × 40 line.
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        // false is the plain Save; the other tests pass true for Save & Print.
        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1); // Save
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());

        await PelbeVanInvoiceHelper.newinvoice(inv); // New (NewInvoiceBtn)

        // An empty cosid is what the bill holds when no customer is picked.
        Assert.Equal("", inv.Customerx.cosid);
    }

    [Fact]
    public async Task A_pay_later_bill_disabled_on_the_unpaid_bills_page_gives_back_its_stock()
    {
        using var db = new OwnDb(); // the page lists every unpaid bill; other tests' bills stay out
        // Any question the screen asks is answered Yes, so the Disable confirmation goes ahead.
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "D33";
        // The stock row starts at 20 in and 6 out for item 3302, so a sale and its undoing can
        // both be read from stock_out.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('D33', 80);" +
            "INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`,`stock_out`) VALUES ('3302','','','',20,6);");
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.PayLater };
        inv.Data.Add(new InvoiceData { uid = "3302", Name = "Notebook", Code = "N2", qty = 4, price = 40 });
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.PayLater);
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        // Saving 4 of the item moves stock_out from 6 to 10.
        Assert.Equal("10", await VmDb.Str("SELECT `stock_out` + 0 FROM `stock_available` WHERE `uid` = '3302';"));

        var vm = new WUnclosedVM();
        // The Disable command needs the row object from the list, so the test waits until the view
        // model's own load has put the bill there.
        await VmDb.Until(() => Task.FromResult(PelbeVanInvoiceHelper.UnpaidBillsList.Any(b => b.InvoiceNo == inv.InvoiceNo)));
        vm.UnclosedDisableBtn.Execute(PelbeVanInvoiceHelper.UnpaidBillsList.Single(b => b.InvoiceNo == inv.InvoiceNo)); // the bill's Disable
        // OwnDb leaves this bill as the only unpaid one, so an empty list means the list was
        // reloaded after the disable.
        await VmDb.Until(() => Task.FromResult(!PelbeVanInvoiceHelper.UnpaidBillsList.Any()));

        // MAX collapses the bill's lines to one status; "Disable|6" means the status changed and
        // stock_out went from 10 back to 6.
        Assert.Equal("Disable|6", await VmDb.Str(
            "SELECT CONCAT(MAX(s.`BillStatus`), '|', (SELECT `stock_out` + 0 FROM `stock_available` WHERE `uid` = '3302')) FROM `sales_items` s WHERE s.`InvoiceNo` = @no;",
            ("@no", inv.InvoiceNo)));
    }
}
