using System.Reflection;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Stock;

namespace Security.Tests.VM;

/// <summary>Job 7 (stock adjustment): the adjustment window (StockAdjustment2 over StockAdjustmentVM) books a counted quantity.</summary>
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
    public async Task Counted_quantity_saves_as_an_adjustment_and_sets_the_stock()
    {
        var screen = VmDb.Screen();
        // The window reads its settings through the desktop side's settings helper.
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, Settings>());
        await VmDb.Tables("invoiceno", "items", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "userlog", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "";
        string uid = "A" + Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`moredetails`) VALUES (@u, CONCAT('Soap ', @u), 'NOS', 20, 30, 30, '{}');",
            new Dictionary<string, object?> { ["@u"] = uid });
        await PelbeVanItemHelper.LoadItems();

        var vm = new StockAdjustmentVM();
        await vm.Initialize(ItemsModel._itemList.ItemList.First(x => x.UID == uid)); // the item picked
        await VmDb.Until(() => Task.FromResult(!vm.tempData.IsItemLoading));
        vm.tempData.HasActQty = true; // typed into the counted-quantity box
        vm.tempData.ActualQty = 7;
        await VmDb.Run(vm, "AddClick"); // AddBtn
        Assert.True(vm.Data.Count == 1, screen.ToString());
        await VmDb.Run(vm, "SaveClick", null); // SaveBtn

        Assert.Contains("Stock Adjustment Successfully", screen.Said);
        Assert.Equal("StockAdjustment|7", await VmDb.Str("SELECT CONCAT(`Mode`, '|', `Qty`+0) FROM `inventory` WHERE `uid` = @u;", ("@u", uid)));
        Assert.Equal("7", await VmDb.Str("SELECT SUM(`stock_actual`)+0 FROM `stock_available` WHERE `uid` = @u;", ("@u", uid)));
    }
}
