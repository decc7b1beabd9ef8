/*
 * Checks the Purchase Report when purchase N and stock adjustment N share one number. Each row
 * must keep its own total and payment, View must open the right document, and Disable on the
 * purchase must leave the adjustment. Report seeds both documents by SQL on one day and searches
 * that month. View records which document the report asks the item helper to open, then loads it
 * into a fresh InventoryVM to list its lines.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.VM.Purchase;

namespace Security.Tests.PurchaseReportAdjustment;

/// <summary>Purchase and stock: the purchase report keeps a purchase and the stock adjustment of its number apart.</summary>
[Collection("db")]
public class PurchaseReportAdjustmentTests
{
    public PurchaseReportAdjustmentTests(DbFixture db) { }

    /// <summary>The desktop side's item helper: records what the report's View opens.</summary>
    public class Viewer : ItemsMasterVMTests.Quiet
    {
        /// <summary>
        /// The list is static so that the instance DispatchProxy creates and the test share one
        /// record. View clears it before each use.
        /// </summary>
        internal static readonly List<(string no, PurchaseMode mode)> Opened = new();
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            // Only OpenInventoryView is recorded, as its number and mode. Every call, recorded or
            // not, then goes on to Quiet.
            if (m!.Name == "OpenInventoryView") Opened.Add(((string)a![0]!, (PurchaseMode)a[1]!));
            return base.Invoke(m, a);
        }
    }

    /// <summary>Purchase N (4 Soap, total 40, paid 40) and stock adjustment N (3 Salt out, total -15), the Purchase Report searched over their day.</summary>
    private static async Task<(PurchaseReportVM vm, string no, string t)> Report()
    {
        VmDb.Screen();
        // The item helper is replaced by Viewer so that the report's request to open a document
        // reaches the test.
        PelbeVanItemHelper2.SetService(DispatchProxy.Create<IPelbeVanItemHelper, Viewer>());
        await VmDb.Tables("items", "supplier", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "acctransaction", "accounts", "customer", "staff_register", "account_balance");
        // no is a random number from 300000 to 899999, well apart from the short numbers other
        // tests use.
        string t = Guid.NewGuid().ToString("N")[..6], no = Random.Shared.Next(300000, 900000).ToString();
        // The purchase is 4 Soap at 10 with a total of 40 and a cash payment of 40. The adjustment
        // takes 3 Salt out at 5, total -15. A PurchaseReturn refund of 10 under N is added as
        // well, and the purchase's paid amount is expected to leave it out.
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`moredetails`) VALUES (CONCAT('P', @t), CONCAT('Soap ', @t), 'NOS', 10, 12, '{}'), (CONCAT('A', @t), CONCAT('Salt ', @t), 'NOS', 5, 8, '{}'); " +
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`BillNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`ItemBuyingPrice`,`Mode`,`Ref`,`Supplier`,`SupplierId`,`moredetails`) VALUES " +
            "(@n, @n, 'B1', '2033-03-03', CONCAT('P', @t), CONCAT('Soap ', @t), 4, 0, 10, 'Purchase', 'v2', 'Acme', 'S1', '{}'), " +
            "(@n, @n, '', '2033-03-03', CONCAT('A', @t), CONCAT('Salt ', @t), -3, 0, 5, 'StockAdjustment', 'Stock Adjustment', 'Stock Adjustment', '', '{}'); " +
            "INSERT INTO `moredetails` (`MoreDetails`,`RefNo`,`Table`,`mode`) VALUES ('{\"Total\":40}', @n, 'inventory', 'purchase'), ('{\"Total\":-15}', @n, 'inventory', 'StockAdjustment'); " +
            "INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`,`Amount`,`date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES " +
            "('0','S1',40,'2033-03-03','Cash',@n,'Inventory','Purchase','{}',''), ('S1','0',10,'2033-03-03','',@n,'PurchaseReturn','Purchase','{}','');", // paid 40; a debit note N's refund of 10
            new Dictionary<string, object?> { ["@t"] = t, ["@n"] = no });
        await PelbeVanItemHelper.LoadItems();
        // The search covers March 2033, so it catches the seeded day's rows.
        var vm = new PurchaseReportVM { PurchaseSear = { DateFrom = new DateTime(2033, 3, 1), DateTo = new DateTime(2033, 3, 31) } };
        await vm.LoadPurchaseReport(); // Search
        return (vm, no, t);
    }

    /// <summary>The View of the report row of the given Ref, and the lines of what it opens.</summary>
    private static async Task<(PurchaseMode, string)> View(PurchaseReportVM vm, string no, string reference)
    {
        Viewer.Opened.Clear();
        vm.ViewBtn.Execute(vm.inventoryReportModels.Single(x => x.InvNo == no && x.Reference == reference));
        // The test waits up to 3000 ms for the View command. Single then requires exactly one open
        // request.
        await VmDb.Until(() => Task.FromResult(Viewer.Opened.Count > 0), 3000);
        var (opened, mode) = Viewer.Opened.Single();
        var bill = new InventoryVM(); // the bill view loads it as InventoryBillVM does
        // The document is loaded with the mode that View asked for, so a wrong mode shows up as
        // the other item's name.
        await PelbeVanInventoryHelper.LoadInventory(bill, opened, mode);
        return (mode, string.Join(",", bill.Data.Select(d => d.Item.Name)));
    }

    [Fact]
    public async Task Purchase_report_lists_a_purchase_and_the_adjustment_of_its_number_each_with_its_own_total_and_payment()
    {
        var (vm, no, _) = await Report();
        // The rows are sorted before comparing. The adjustment shows -15 with 0 paid, and the
        // purchase shows 40 with 40 paid, the refund of 10 not taken off.
        Assert.Equal(new[] { "Stock Adjustment|-15|0", "v2|40|40" },
            vm.inventoryReportModels.Where(x => x.InvNo == no).Select(x => x.Reference + "|" + x.TotalAmount + "|" + x.PaidAmt).OrderBy(x => x));
    }

    [Fact]
    public async Task Purchase_report_view_opens_a_stock_adjustment_as_the_adjustment()
    {
        var (vm, no, t) = await Report();
        Assert.Equal((PurchaseMode.StockAdjustment, "Salt " + t), await View(vm, no, "Stock Adjustment"));
    }

    [Fact]
    public async Task Purchase_report_view_of_a_purchase_takes_none_of_the_adjustment_of_its_number()
    {
        var (vm, no, t) = await Report();
        Assert.Equal((PurchaseMode.Purchase, "Soap " + t), await View(vm, no, "v2"));
    }

    [Fact]
    public async Task Purchase_report_disable_of_a_purchase_leaves_the_adjustment_of_its_number()
    {
        var (vm, no, _) = await Report();
        // Yes answers the Disable confirmation. Griddisable turning true marks the end of the
        // command.
        VmDb.Screen(MessageBoxResult.Yes);
        vm.DisableInvBtn.Execute(vm.inventoryReportModels.Single(x => x.InvNo == no && x.Reference == "v2")); // Disable, Yes
        await VmDb.Until(() => Task.FromResult(vm.Griddisable), 3000);

        // The purchase's Ref becomes Disable, while the adjustment keeps its Ref of Stock
        // Adjustment.
        Assert.Equal("Purchase:Disable,StockAdjustment:Stock Adjustment", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`Mode`, ':', `Ref`) ORDER BY `Mode`) FROM `inventory` WHERE `InvNo` = @n;", ("@n", no)));
    }
}
