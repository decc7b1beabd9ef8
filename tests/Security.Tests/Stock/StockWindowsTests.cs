using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Stock;

namespace Security.Tests.StockJobs;

/// <summary>The damage window and the damage report, driven as their screens drive them.</summary>
[Collection("db")]
public class StockWindowsTests
{
    public StockWindowsTests(DbFixture db) { }

    [Fact]
    public async Task Damage_saved_in_the_damage_window_is_listed_by_the_damage_report()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "items", "inventory", "damagestatusadd", "moredetails", "stock_available", "userlog", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "";
        string uid = "G" + Guid.NewGuid().ToString("N")[..6], name = "Glass " + uid;
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (@u, @n, 'NOS', 20, 30, 30, 30, '{}');",
            new Dictionary<string, object?> { ["@u"] = uid, ["@n"] = name });
        await PelbeVanItemHelper.LoadItems();

        // The damage window: the item typed by name and picked from the list, 2, status Dead, Save.
        var vm = new DamageaddVM();
        await VmDb.Until(() => Task.FromResult(vm.StatusList.Contains("Dead")));
        var line = vm.invetorylist._invetoryitem;
        line.NewItemname = name;
        line.TempSelectedItem = line.listItems.Single();
        line.Qty = 2;
        line.Ref = "Dead";
        await VmDb.Run(vm, "AddFn", null);

        // The damage report (DamageReport page): today's range, Search.
        var report = new DamageVM.DamageReportVM();
        report.InventoryList.PurchaseSear.DateFrom = DateTime.Today;
        report.InventoryList.PurchaseSear.DateTo = DateTime.Today;
        await report.LoadDamageData();

        Assert.Equal(new[] { "2|Dead" }, report.DamageReportListMain.Where(x => x.uid == uid).Select(x => x.Qty + "|" + x.Ref));
        Assert.DoesNotContain(screen.Said, m => m.Contains("Couldn't store"));
    }

    [Fact]
    public void Taxed_item_picked_on_a_damage_line_keeps_its_own_selling_price()
    {
        // The damage window's line: a 5% item picked from the list (no damage row is saved, so no number is taken).
        var line = new InvetoryModel.InvetoryItem();
        line.TempSelectedItem = new ItemsModel.ItemsMain { UID = "L1", Name = "Lamp", Quantityin = "NOS", BuyingPrice = 20, SellingPrice = 30, VAT = 5 };
        Assert.Equal((30d, 5d), (line.ItemSellingPrice, line.Tax));
    }
}
