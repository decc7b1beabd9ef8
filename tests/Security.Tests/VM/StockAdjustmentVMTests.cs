using System.Reflection;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Stock;

namespace Security.Tests.VM;

/// <summary>Stock adjustment: the adjustment window (StockAdjustment2 over StockAdjustmentVM) books a counted quantity.</summary>
[Collection("db")]
public class StockAdjustmentVMTests
{
    public StockAdjustmentVMTests(DbFixture db) { }

    /// <summary>The desktop side's settings folder: a temporary one here.</summary>
    public class Settings : ItemsMasterVMTests.Quiet
    {
        protected override object? Invoke(MethodInfo? m, object?[]? a)
            => m!.Name == "SettingsBaseFolder" ? Path.GetTempPath() : base.Invoke(m, a);
    }

    [Fact]
    public async Task Counted_quantity_below_the_stock_is_booked_as_stock_out_of_an_adjustment()
    {
        var screen = VmDb.Screen();
        // The window reads its settings through the desktop side's settings helper.
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, Settings>());
        await VmDb.Tables("invoiceno", "items", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "userlog", "pelbevan_pref", "goodsreceipt", "sales_items", "orders", "stocktransfer", "preproduction", "lpo");
        SettingsModel._PelbevanSet.CounterPref = "";
        string uid = "A" + Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`moredetails`) VALUES (@u, CONCAT('Soap ', @u), 'NOS', 20, 30, 30, '{}'); " +
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES (1, 'P1', NOW(), @u, CONCAT('Soap ', @u), 10, 0, 'Purchase', '', '{}'); " +
            "INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`) VALUES (@u, '', '', '', 10);", // a purchase of 10 and its stock
            new Dictionary<string, object?> { ["@u"] = uid });
        await PelbeVanItemHelper.LoadItems();

        var vm = new StockAdjustmentVM();
        await VmDb.Until(() => Task.FromResult(vm.locations.Any())); // the window's location list, loaded as it opens
        await vm.Initialize(ItemsModel._itemList.ItemList.First(x => x.UID == uid)); // the item picked
        await VmDb.Until(() => Task.FromResult(!vm.tempData.IsItemLoading));
        vm.tempData.HasActQty = true; // typed into the counted-quantity box
        vm.tempData.ActualQty = 7;
        await VmDb.Run(vm, "AddClick"); // AddBtn
        Assert.True(vm.Data.Count == 1, screen.ToString());
        var rules = ZendeRix.Models.Sealed.PelbevanPref._orgRules;
        bool logs = rules.UserLogs;
        rules.UserLogs = true; // a login whose rules keep user logs
        try { await VmDb.Run(vm, "SaveClick", null); } // SaveBtn
        finally { rules.UserLogs = logs; }

        Assert.Contains("Stock Adjustment Successfully", screen.Said);
        Assert.Equal("StockAdjustment|-3", await VmDb.Str("SELECT CONCAT(`Mode`, '|', `Qty`+0) FROM `inventory` WHERE `uid` = @u AND `InvNo` <> 'P1';", ("@u", uid)));
        // Counted 7 of 10: booked as 3 out, not as a purchase of -3.
        Assert.Equal("10|3|7", await VmDb.Str("SELECT CONCAT(SUM(`stock_in`)+0, '|', SUM(`stock_out`)+0, '|', SUM(`stock_actual`)+0) FROM `stock_available` WHERE `uid` = @u;", ("@u", uid)));
        string logSql = "SELECT JSON_UNQUOTE(JSON_EXTRACT(l.`moredetails`, '$.mode')) FROM `userlog` l JOIN `inventory` i ON JSON_UNQUOTE(JSON_EXTRACT(l.`moredetails`, '$.id')) = i.`InvNo` WHERE i.`uid` = @u;";
        await VmDb.Until(async () => !string.IsNullOrEmpty(await VmDb.Str(logSql, ("@u", uid))));
        Assert.Equal("StockAdjustment", await VmDb.Str(logSql, ("@u", uid)));
    }
}
