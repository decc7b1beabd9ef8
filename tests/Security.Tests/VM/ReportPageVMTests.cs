/*
 * Seeds one inventory row under a random InvNo and loads PurchaseReportVM over a date range around
 * it, making the view-model the way the menu does. The first test checks a purchase bill's number
 * and total. The second checks that the return search lists a return row dated late in the month.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.VM.Purchase;

namespace Security.Tests.VM;

/// <summary>The purchase report page's view-model, made as the menu map makes it (new PurchaseReportVM()), lists the period's purchase bills.</summary>
[Collection("db")]
public class ReportPageVMTests
{
    public ReportPageVMTests(DbFixture db) { }

    [Fact]
    public async Task Purchase_report_made_by_the_map_loads_the_period_bills()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("inventory", "supplier", "items", "moredetails", "accounts", "customer", "staff_register", "account_balance", "acctransaction");
        // The random InvNo lets the assertions pick out this row among any others in the period.
        string k = Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `inventory` (`InvNo`,`BillNo`,`uid`,`Supplier`,`Qty`,`ItemBuyingPrice`,`Tax`,`Mode`,`Ref`,`Date`,`DDate`,`SDate`,`mfg`,`exp`,`moredetails`) " +
            "VALUES (@k,'B-77','D1','Arun',4,50,0,'Purchase','','2034-04-02','2034-04-02','2034-04-02','2034-04-02','2034-04-02','{}');",
            new Dictionary<string, object?> { ["@k"] = k });

        var vm = new PurchaseReportVM();
        vm.PurchaseSear.DateFrom = new DateTime(2034, 4, 1);
        vm.PurchaseSear.DateTo = new DateTime(2034, 4, 30);
        await vm.LoadPurchaseReport();

        // Any comes first, with the screen text as the message, so a missing bill reports what was
        // shown.
        Assert.True(vm.inventoryReportModels.Any(x => x.InvNo == k), screen.ToString());
        var bill = Assert.Single(vm.inventoryReportModels, x => x.InvNo == k);
        // With Tax 0, the total is qty times buying price: 4 x 50 = 200.
        Assert.Equal(("B-77", 200d), (bill.BillNo, bill.Total));
    }

    [Fact]
    public async Task Purchase_return_search_lists_a_return_dated_after_the_12th()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("inventory", "supplier", "items", "moredetails", "accounts", "customer", "staff_register", "account_balance", "acctransaction");
        string k = Guid.NewGuid().ToString("N")[..6];
        // A return is seeded as qty -2 with Mode and Ref set to Return, dated the 25th.
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `inventory` (`InvNo`,`BillNo`,`uid`,`Supplier`,`Qty`,`ItemBuyingPrice`,`Tax`,`Mode`,`Ref`,`Date`,`DDate`,`SDate`,`mfg`,`exp`,`moredetails`) " +
            "VALUES (@k,'R-12','D1','Arun',-2,50,0,'Return','Return','2034-05-25','2034-05-25','2034-05-25','2034-05-25','2034-05-25','{}');",
            new Dictionary<string, object?> { ["@k"] = k });

        // The report page's Return search over May.
        var vm = new PurchaseReportVM();
        vm.PurchaseSear.DateFrom = new DateTime(2034, 5, 1);
        vm.PurchaseSear.DateTo = new DateTime(2034, 5, 31);
        await vm.PurchaseReturnLoad(null!);

        Assert.True(vm.inventoryReportModels.Any(x => x.InvNo == k), screen.ToString());
        // Day 25 cannot be read as a month, so the date only matches if day and month come back in
        // their places.
        Assert.Equal(new DateTime(2034, 5, 25), Assert.Single(vm.inventoryReportModels, x => x.InvNo == k).Date);
    }
}
