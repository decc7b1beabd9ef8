/*
 * Checks that an invoice paid through two financiers still shows as one row on the financier
 * report, both for all financiers and for one. Two sale lines of 100 and 50 share one invoice
 * number. Its moredetails entry splits the payment as FinA 60 and FinB 90, and an order entry
 * under the same number pays FinA 30.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.VM.Finance;

namespace Security.Tests.VM;

/// <summary>The financier report page's view-model lists each invoice paid through a financier once, with its own totals.</summary>
[Collection("db")]
public class FinancierVMTests
{
    public FinancierVMTests(DbFixture db) { }

    [Fact]
    public async Task Invoice_with_two_financier_entries_keeps_its_own_totals()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("sales_items", "moredetails", "items", "customer", "pelbevan_pref");
        // A 9 followed by eight random digits keeps this invoice number apart from others in the
        // shared tables.
        string no = "9" + Random.Shared.Next(10000000, 99999999);
        var p = new Dictionary<string, object?> { ["@no"] = no };
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`Total`,`GTotal`,`TaxAmd`,`Date`,`InvoiceNo`,`invoicetype`,`BillStatus`,`moredetails`) VALUES " +
            "('1','Phone',1,100,100,100,0,'2035-05-10',@no,'Bill1','','{}'), ('2','Case',1,50,50,50,0,'2035-05-10',@no,'Bill1','','{}');" +
            "INSERT INTO `moredetails` (`MoreDetails`,`Table`,`mode`,`RefNo`) VALUES " +
            "('{\"PayX\":{\"addPay\":[{\"amt\":60,\"ccc\":\"FinA\"},{\"amt\":90,\"ccc\":\"FinB\"}]}}','sales_items','Bill1',@no), " +
            "('{\"PayX\":{\"addPay\":[{\"amt\":30,\"ccc\":\"FinA\"}]}}','orders','Order',@no);", p), PelbeVanDb.LastError);

        var vm = new financierVM { FromDate = new DateTime(2035, 5, 10), ToDate = new DateTime(2035, 5, 10) };
        await VmDb.Until(() => Task.FromResult(vm.Financier == "All")); // its combo has loaded
        await VmDb.Run(vm, "SearchClick", null);
        var row = Assert.Single(vm.FinancierList, r => r.InvoiceNo == no);
        Assert.Equal((150d, 150d, 150d), (row.SubTotal, row.Total, row.Financeamount));

        vm.Financier = "FinA";
        await VmDb.Run(vm, "SearchClick", null);
        row = Assert.Single(vm.FinancierList, r => r.InvoiceNo == no);
        // Filtered to FinA, the totals stay at the invoice's 150, while the financed amount is
        // only the 60 of FinA's sale entry, not 60 plus the order's 30.
        Assert.True((150d, 150d, 60d) == (row.SubTotal, row.Total, row.Financeamount), screen.ToString());
    }
}
