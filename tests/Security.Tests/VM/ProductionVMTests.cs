/*
 * Drives the production page's view-model through a whole run. The first test seeds a product
 * whose recipe needs half a unit of flour per loaf, then loads the items, searches for the
 * product, adds a quantity and saves. It then reads back the preproduction row. The second test
 * writes a settings file that requires mfg and expiry dates, and checks that an entry made after a
 * successful save is still held to it. Both tests use the same set of tables and route the
 * settings helper through ItemsMasterVMTests.Quiet.
 */
using System.Reflection;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;

namespace Security.Tests.VM;

/// <summary>Production: the production page (PreProduction2 over ProductionVM) saves a run of a product with its stored recipe.</summary>
[Collection("db")]
public class ProductionVMTests
{
    public ProductionVMTests(DbFixture db) { }

    [Fact]
    public async Task Production_of_a_recipe_product_saves_the_run_with_its_recipe()
    {
        var screen = VmDb.Screen();
        // The page reads its print templates through the desktop side's settings helper.
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, ItemsMasterVMTests.Quiet>());
        // Each table the save may touch is created from the base schema if it is missing.
        await VmDb.Tables("invoiceno", "items", "production", "preproduction", "inventory", "itemvariant", "batches", "moredetails", "stock_available",
            "location", "acctransaction", "account_balance", "accounts", "userlog", "pelbevan_pref", "goodsreceipt", "orders", "stocktransfer");
        // An empty counter prefix selects the invoiceno row with global_pref ''. The INSERT IGNORE
        // below makes sure that row exists, without failing if it is already there.
        SettingsModel._PelbevanSet.CounterPref = "";
        // A six-character GUID tag keeps item ids and names unique across runs, since the tables
        // are shared.
        string tag = Guid.NewGuid().ToString("N")[..6];
        var p = new Dictionary<string, object?> { ["@t"] = tag, ["@b"] = "Bread " + tag, ["@f"] = "Flour " + tag };
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`porc`,`moredetails`) VALUES (CONCAT('B', @t), @b, 'NOS', 'production', '{}'), (CONCAT('F', @t), @f, 'KG', 'goods', '{}'); " +
            "INSERT INTO `production` (`prd_id`,`ingredient_id`,`ingredient_qty`) VALUES (CONCAT('B', @t), CONCAT('F', @t), 0.5);", p);

        var vm = new ProductionVM();
        await VmDb.Until(() => Task.FromResult(!vm.IsLoading)); // the page's first load moves the stored recipe onto the item
        // Reloads the item list so the two items just inserted can be found by the search.
        await PelbeVanItemHelper.LoadItems();
        vm.TempProduction.PrdId = "B" + tag;
        await PelbeVanItemHelper.SearchProductionItem(vm.TempProduction, vm.TempProduction.PrdId); // UIDSearchCommand
        vm.TempProduction.ProductMore.production.PrdQty = 4;
        // Adds the searched product at quantity 4 to the run list, which SaveProd then saves.
        vm.AddProductionCommand.Execute(null);
        await VmDb.Run(vm, "SaveProd", false); // SaveProductionCommand

        // The run row keeps the product's name and the quantity of 4 as entered.
        Assert.Equal("Bread " + tag + "|4", await VmDb.Str("SELECT CONCAT(`ItemNamePre`, '|', `QuantityPre`) FROM `preproduction` WHERE `ItemIDPre` = @u;", ("@u", "B" + tag)));
        // The run keeps its recipe: flour at 0.5 a loaf.
        Assert.Equal("F" + tag + "|0.5", await VmDb.Str("SELECT CONCAT(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.prePrd[0].uid')), '|', JSON_EXTRACT(`moredetails`, '$.prePrd[0].qty')) FROM `preproduction` WHERE `ItemIDPre` = @u;", ("@u", "B" + tag)));
        Assert.Contains(screen.Said, s => s.StartsWith("Production ("));
    }

    [Fact]
    public async Task After_a_save_the_next_entry_is_still_checked_by_the_saved_settings()
    {
        var screen = VmDb.Screen();
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, ItemsMasterVMTests.Quiet>());
        await VmDb.Tables("invoiceno", "items", "production", "preproduction", "inventory", "itemvariant", "batches", "moredetails", "stock_available",
            "location", "acctransaction", "account_balance", "accounts", "userlog", "pelbevan_pref", "goodsreceipt", "orders", "stocktransfer");
        SettingsModel._PelbevanSet.CounterPref = "";
        string tag = Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`porc`,`moredetails`) VALUES (CONCAT('B', @t), 'Bread', 'NOS', 'production', '{}'), (CONCAT('F', @t), 'Flour', 'KG', 'goods', '{}'); " +
            "INSERT INTO `production` (`prd_id`,`ingredient_id`,`ingredient_qty`) VALUES (CONCAT('B', @t), CONCAT('F', @t), 0.5);", new Dictionary<string, object?> { ["@t"] = tag });
        // The settings file lives in a settings folder under the working directory, and the
        // finally block deletes it so other tests do not inherit checkManDate.
        Directory.CreateDirectory("settings");
        File.WriteAllText("settings/ProductionSettings.json", "{\"checkManDate\": true}"); // mfg and expiry dates are required
        try
        {
            var vm = new ProductionVM();
            await VmDb.Until(() => Task.FromResult(!vm.IsLoading));
            await PelbeVanItemHelper.LoadItems();
            vm.TempProduction.PrdId = "B" + tag;
            await PelbeVanItemHelper.SearchProductionItem(vm.TempProduction, vm.TempProduction.PrdId);
            vm.TempProduction.ProductMore.production.PrdQty = 4;
            // With checkManDate on, the first run needs both dates to be accepted.
            vm.TempProduction.ProductMore.production.mfg = DateTime.Today;
            vm.TempProduction.ProductMore.production.exp = DateTime.Today.AddDays(5);
            vm.AddProductionCommand.Execute(null);
            await VmDb.Run(vm, "SaveProd", false);
            Assert.Contains(screen.Said, s => s.StartsWith("Production ("));

            // A second run entered without an expiry date is refused, as the first would have been.
            vm.TempProduction.PrdId = "B" + tag;
            await PelbeVanItemHelper.SearchProductionItem(vm.TempProduction, vm.TempProduction.PrdId);
            vm.TempProduction.ProductMore.production.PrdQty = 2;
            vm.AddProductionCommand.Execute(null);
            // An empty list means Add refused the second entry; the test expects the first save to
            // have left the list empty.
            Assert.Empty(vm.prodLis.prodList);
        }
        finally { File.Delete("settings/ProductionSettings.json"); }
    }
}
