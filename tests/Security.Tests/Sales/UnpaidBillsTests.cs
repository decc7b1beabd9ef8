using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.Sales;

/// <summary>The unpaid-bills (unclosed) list: a pay-later bill shows there and is found by its table.</summary>
[Collection("db")]
public class UnpaidBillsTests
{
    public UnpaidBillsTests(DbFixture db) { }

    [Fact]
    public async Task A_pay_later_bill_is_listed_unpaid_and_found_by_its_table()
    {
        using var db = new OwnDb(); // the list reads every unpaid bill; other tests' bills stay out
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "U1";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('U1', 60);");
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.PayLater };
        inv.Data.Add(new InvoiceData { uid = "4101", Name = "Tea", Code = "T1", qty = 2, price = 7 });
        inv.Orderx.TableID = "Tbl-Q9";
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.PayLater);
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());

        var vm = new WUnclosedVM { UnclosedSearchKey = "Tbl-Q9" };
        // The window lists every unpaid bill as it opens; that load ends before the search runs, as it does on screen.
        await VmDb.Until(() => Task.FromResult(PelbeVanInvoiceHelper.UnpaidBillsList.Any(b => b.InvoiceNo == inv.InvoiceNo)));
        PelbeVanInvoiceHelper.UnpaidBillsList.Clear();
        vm.GetType().GetMethod("SearchClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(vm, new object?[] { null }); // search button
        await VmDb.Until(() => Task.FromResult(PelbeVanInvoiceHelper.UnpaidBillsList.Count == 1 && PelbeVanInvoiceHelper.UnpaidBillsList[0].InvoiceNo == inv.InvoiceNo));

        var bill = Assert.Single(PelbeVanInvoiceHelper.UnpaidBillsList);
        Assert.Equal(inv.InvoiceNo, bill.InvoiceNo);
        Assert.Equal("Tbl-Q9", bill.TableNo);
        Assert.Equal(14, bill.Total);
    }
}
