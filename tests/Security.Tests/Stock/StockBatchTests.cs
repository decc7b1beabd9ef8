/*
 * Covers stock documents and batches. A stock audit is posted as an adjustment under a number a
 * purchase return already uses, a purchase line is split into two batches, the expiry report is
 * checked per batch, and a selling price is typed with tax. Each test resets the tables it needs
 * through VmDb.Tables and seeds rows by SQL under a random tag. It then drives the view model as
 * the screen would and checks the result with one SQL string or the model's list.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

namespace Security.Tests.StockBatches;

/// <summary>Stock documents of one number, batch slices, the expiry report, a price typed with tax.</summary>
[Collection("db")]
public class StockBatchTests
{
    public StockBatchTests(DbFixture db) { }

    /// <summary>The `batches` columns the first login's update gives (uid as text, the prices and moredetails).</summary>
    private static Task<bool> BatchColumns() => PelbeVanDb.MySQLWorkAsync("ALTER TABLE `batches` MODIFY COLUMN `uid` VARCHAR(45) NOT NULL, " +
        "ADD COLUMN IF NOT EXISTS `buyingprice` DOUBLE NOT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS `buyingTax` DOUBLE NOT NULL DEFAULT 0, " +
        "ADD COLUMN IF NOT EXISTS `sellingprice` DOUBLE NOT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS `sellingTax` DOUBLE NOT NULL DEFAULT 0, ADD COLUMN IF NOT EXISTS `moredetails` JSON NULL;");

    [Fact]
    public async Task Stock_audit_posted_as_an_adjustment_leaves_the_purchase_return_of_its_number()
    {
        // Yes answers the post's confirmation. The recorder is printed if the adjustment number
        // does not match.
        var screen = VmDb.Screen(ZendeRix.Constants.MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "location", "items", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "goodsreceipt", "sales_items", "orders", "stocktransfer", "preproduction", "lpo", "acctransaction", "account_balance", "accounts", "userlog", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "";
        string tag = Guid.NewGuid().ToString("N")[..6], uid = "A" + tag;
        // Salt starts with 10 from purchase P1, and a single stock_available row of 10 for it.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`moredetails`) VALUES (@u, CONCAT('Salt ', @u), 'NOS', 5, 8, '{}'); " +
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES (1, 'P1', NOW(), @u, CONCAT('Salt ', @u), 10, 0, 'Purchase', '', '{}'); " +
            "INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`) VALUES (@u, '', '', '', 10);",
            new Dictionary<string, object?> { ["@u"] = uid });
        // The number is taken the same way the post takes it, so that the return below sits under
        // the number the adjustment will get.
        var (id, no) = await PelbeVanInventoryHelper.GetTempPurchaseNo(ZendeRix.Constants.PurchaseMode.StockAdjustment); // the number the post takes
        // The return's uid is R plus the tag, a different item, so the return and the adjustment
        // share only the number.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES (@i, @n, NOW(), CONCAT('R', @u), 'Oil', -2, 0, 'Return', 'return', '{}');",
            new Dictionary<string, object?> { ["@i"] = id, ["@n"] = no, ["@u"] = tag }); // a purchase return of the same number
        await PelbeVanItemHelper.LoadItems();

        var vm = new ZendeRix.VM.Stock.StockAuditVM(); // counted 7 of 10, posted
        // The audit needs its items loaded before a scan can find Salt.
        await VmDb.Until(() => Task.FromResult(vm.Meta.itemsLoaded));
        await vm.NewAuditCommand.ExecuteAsync(null);
        vm.NewName = "Shelf count";
        await vm.CreateAuditCommand.ExecuteAsync(null);
        // With ScanAddsOne off, the scan only selects the item, and CountSetCommand then sets its
        // count to 7 outright.
        vm.ScanAddsOne = false;
        vm.ScanText = uid;
        await vm.ScanCommand.ExecuteAsync(null);
        vm.CountQty = "7";
        await vm.CountSetCommand.ExecuteAsync(null);
        await vm.PostCommand.ExecuteAsync(null);

        Assert.True(vm.Audit?.adjustmentNo == no, screen.ToString());
        // Counting 7 of 10 gives an adjustment of -3, and the return's -2 must still be there.
        // Return sorts before StockAdjustment.
        Assert.Equal("Return|-2,StockAdjustment|-3", await VmDb.Str("SELECT GROUP_CONCAT(CONCAT(`Mode`, '|', `Qty`+0) ORDER BY `Mode`) FROM `inventory` WHERE `InvNo` = @n;", ("@n", no)));
    }

    [Fact]
    public async Task Purchase_line_split_into_two_batches_books_each_batch_its_own_stock()
    {
        var screen = VmDb.Screen();
        // Proxies, as in the debit note tests, keep the save away from its desktop-side calls.
        PelbeVanInventoryHelper2.SetService(DispatchProxy.Create<IPelbeVanInventoryHelper, ItemsMasterVMTests.Quiet>());
        PelbeVanHelper2.SetService(DispatchProxy.Create<IPelbeVanHelper1, ItemsMasterVMTests.Quiet>());
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, StockJobs.PurchaseStockJobsTests.TempFolders>());
        await VmDb.Tables("invoiceno", "items", "supplier", "customer", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "acctransaction", "account_balance", "userlog", "accounts", "pelbevan_pref");
        // The batch slices are saved into these columns, so the alteration must succeed first.
        Assert.True(await BatchColumns());
        SettingsModel._PelbevanSet.CounterPref = "";
        string tag = Guid.NewGuid().ToString("N")[..6], name = "Ghee " + tag, uid = "G" + tag;
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (@u, @n, 'NOS', 20, 30, 30, 30, '{}');",
            new Dictionary<string, object?> { ["@u"] = uid, ["@n"] = name });
        await PelbeVanItemHelper.LoadItems();

        var buy = new InventoryVM { SupplierX = new SupplierModel.Supplier_model { SupplierId = "S" + tag, Supplier = "Acme " + tag } };
        buy.tempData.NameSearch = name;
        await VmDb.Until(() => Task.FromResult(buy.tempData.ListNameSearch?.Any(x => x.Name == name) == true));
        buy.ListItemMouseLeftButtonUpCommand.Execute(buy.tempData.ListNameSearch!.First(x => x.Name == name));
        await VmDb.Until(() => Task.FromResult(!buy.tempData.IsItemLoading));
        buy.tempData.PurchaseQty = 6;
        buy.tempData.PurchaseAmtUnit = 20;
        await buy.AddToList(null!);
        var line = buy.Data.Single();
        // B-A is given 4 of the 6, and the split that AddBatchSplit adds is named B-B with no
        // quantity set. The expected result gives B-B the remaining 2.
        line.PrepareBatchSplits(); // the line's Batches window: B-A 4, a second line B-B with the other 2
        line.InvDataMore.BatchSplits[0].BatchNo = "B-A";
        line.InvDataMore.BatchSplits[0].Qty = 4;
        line.AddBatchSplit();
        line.InvDataMore.BatchSplits[1].BatchNo = "B-B";
        line.ApplyBatchSplits(); // the window closed
        buy.invMore.OnTotalChanged();
        Assert.True(await buy.SaveInventory(), screen.ToString());

        // Each batch gets its own stock_available row, B-A with 4 and B-B with 2, together the 6
        // bought.
        Assert.Equal("B-A|4,B-B|2", await VmDb.Str("SELECT GROUP_CONCAT(CONCAT(`batch_id`, '|', `stock_actual`+0) ORDER BY `batch_id`) FROM `stock_available` WHERE `uid` = @u;", ("@u", uid)));
    }

    [Fact]
    public async Task Expiry_report_gives_each_batch_its_own_days_and_stock()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("inventory", "items", "batches", "stock_available");
        Assert.True(await BatchColumns());
        string uid = "E" + Guid.NewGuid().ToString("N")[..6];
        // The inventory line carries a single 20-day expiry for all 6. The batch rows give B-A 20
        // days and B-B 50, and a sales batch row takes 1 out of B-A.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (@u, CONCAT('Milk ', @u), 'NOS', 20, 30, 30, 30, '{}');" +
            // A purchase of 6 split into B-A (4, 20 days) and B-B (2, 50 days); one of B-A sold.
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`ItemBuyingPrice`,`Mode`,`Ref`,`mfg`,`exp`,`moredetails`) VALUES (1, 'EX2', NOW(), @u, 'Milk', 6, 0, 20, 'Purchase', 'v2', CURDATE(), CURDATE() + INTERVAL 20 DAY, '{}');" +
            "INSERT INTO `batches` (`batch_id`,`uid`,`ref_no`,`table_name`,`mode`,`batchno`,`mfg`,`exp`,`stockin`,`stockout`,`status`) VALUES " +
            "('A', @u, 'EX2', 'inventory', 'purchase', 'B-A', CURDATE(), CURDATE() + INTERVAL 20 DAY, 4, 0, ''), ('B', @u, 'EX2', 'inventory', 'purchase', 'B-B', CURDATE(), CURDATE() + INTERVAL 50 DAY, 2, 0, ''), " +
            "('A', @u, 'S1', 'sales_items', 'Sales', 'B-A', NULL, NULL, 0, 1, '');" +
            "INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`,`stock_out`) VALUES (@u,'','','B-A',4,1), (@u,'','','B-B',2,0);",
            new Dictionary<string, object?> { ["@u"] = uid });

        // A window from today to 60 days ahead covers both expiries, at 20 and 50 days.
        var report = new ZendeRix.VM.Stock.ExpiryReportVM { FromDate = DateTime.Today, ToDate = DateTime.Today.AddDays(60) }; // Search
        await report.LoadExpireItem();

        // B-A shows 20 days and 4 in less 1 out, which is 3. B-B shows 50 days and 2. The report
        // therefore goes by the batch rows and not by the inventory line's single expiry.
        Assert.Equal(new[] { "B-A|20|3", "B-B|50|2" }, report.ExpiryMainList.Where(x => x.UID == uid).Select(x => x.BatchNo + "|" + x.Days + "|" + x.Stock));
    }

    [Fact]
    public async Task Selling_price_typed_with_tax_saves_the_price_before_tax()
    {
        var screen = VmDb.Screen();
        // The settings helper is replaced by Quiet so that the item save runs without its
        // desktop-side calls.
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, ItemsMasterVMTests.Quiet>());
        await VmDb.Tables("invoiceno", "items", "itemvariant", "userlog", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");

        var vm = new ZendeRix.VM.Stock.ItemsMasterVM(new ItemsModel.ItemsMain { porc = ZendeRix.Constants.ItemsType.goods }); // the add-item form
        vm.ItemName = "Oil " + Guid.NewGuid().ToString("N")[..6];
        vm.SalesTax = 5;
        // With 5% tax, 210 including tax gives 210 / 1.05 = 200 before tax.
        vm.ItemTemp.SellingPriceWtax = 210; // only "Selling price incl. tax" typed
        Assert.True(await vm.SaveSync(), screen.ToString());

        // Both prices are stored: SellingPrice is 200, and the typed SellingPriceWtax of 210 is
        // kept.
        Assert.Equal("200|210", await VmDb.Str("SELECT CONCAT(`SellingPrice`+0, '|', `SellingPriceWtax`+0) FROM `items` WHERE `UID` = @u;", ("@u", vm.ItemTemp.UID)));
    }
}
