/*
 * Saves stock transfers out through StockTransferVM in this order: Initialize,
 * AddStockTransferItem with the source location on each line's moredetails, a SelectedLocation as
 * the target, then SaveCommandExecute. A save takes the next number from the stocktransfer counter
 * and stores an Out line per item that carries the target location. It also moves the stock in
 * stock_available from the source to the target, where location ids carry an LC_ prefix. The
 * second case reopens a saved transfer with LoadStockTransfer and saves it again, to check that
 * the stock is not moved twice.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.VM;

/// <summary>Stock transfer: the transfer screen's view-model saves a transfer out.</summary>
[Collection("db")]
public class StockTransferVMTests
{
    public StockTransferVMTests(DbFixture db) { }

    [Fact]
    public async Task Transfer_out_takes_a_number_stores_its_lines_and_moves_the_stock_between_locations()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "stocktransfer", "moredetails", "stock_available", "location", "userlog");
        // An empty prefix matches the counter row inserted below with global_pref ''.
        SettingsModel._PelbevanSet.CounterPref = "";
        // The program's update step adds the transfer series to the counters.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `stocktransfer` INT NOT NULL DEFAULT 10000; " +
            "DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`stocktransfer`) VALUES ('', 500);");

        var vm = new StockTransferVM();
        await vm.Initialize();
        var line = new StockTransSingle { uid = "2001", itemname = "Rice 1kg", quantity = 3 };
        // LocId is the location the stock leaves; 1 becomes LC_1 in stock_available.
        line.moredetails.LocId = "1";
        vm.AddStockTransferItem(line);
        // No target location: refused before anything is written.
        await vm.SaveCommandExecute(null!);
        Assert.Contains("Select any location", screen.Said);
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `stocktransfer` WHERE `uid` = '2001';"));

        vm.SelectedLocation = new LocationModel { Id = "7", Location = "Shop 2" };

        await vm.SaveCommandExecute(null!); // SaveCommand_Btn
        Assert.Contains("Bulk stock transfered Successfully", screen.Said);

        Assert.Equal("501", await VmDb.Str("SELECT `stocktransfer` FROM `invoiceno` WHERE `global_pref` = '';"));
        Assert.Equal(ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(ZendeRix.Constants.VoucherRefMode.stocktransfer, "501"), vm.TransferID);
        // The stored line is an Out line of quantity 3, and it records the target, location 7, not
        // the source.
        Assert.Equal("Out|3|7", await VmDb.Str(
            "SELECT CONCAT(`inout`, '|', `quantity`, '|', `loc_id`) FROM `stocktransfer` WHERE `transferid` = @t AND `uid` = '2001';", ("@t", vm.TransferID)));
        // Out of the in-house location 1, into location 7.
        Assert.Equal("0|3", await VmDb.Str("SELECT CONCAT(`stock_in`+0, '|', `stock_out`+0) FROM `stock_available` WHERE `uid` = '2001' AND `loc_id` = 'LC_1';"));
        // The target gets the 3 as stock in, mirroring the source's 3 out.
        Assert.Equal("3|0", await VmDb.Str("SELECT CONCAT(`stock_in`+0, '|', `stock_out`+0) FROM `stock_available` WHERE `uid` = '2001' AND `loc_id` = 'LC_7';"));
    }

    [Fact]
    public async Task Variant_transfer_opened_again_and_saved_unchanged_moves_its_stock_once()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "items", "stocktransfer", "moredetails", "stock_available", "location", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "";
        // A transfer series of its own, so the number opened again holds only this transfer.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `stocktransfer` INT NOT NULL DEFAULT 10000; " +
            "DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`stocktransfer`) VALUES ('', @n);",
            new Dictionary<string, object?> { ["@n"] = Random.Shared.Next(100000, 900000) });
        // The tag keeps the item and the two locations unique to this run.
        string tag = Guid.NewGuid().ToString("N")[..6], uid = "V" + tag;
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`moredetails`) VALUES (@u, CONCAT('Shirt ', @t), 'NOS', '{}'); " +
            "INSERT INTO `location` (`location`,`moredetails`) VALUES (CONCAT('Store ', @t), '{}'), (CONCAT('Shop ', @t), '{}');",
            new Dictionary<string, object?> { ["@u"] = uid, ["@t"] = tag });
        // The location ids are assigned by the insert, so they are read back by name.
        string store = await VmDb.Str("SELECT `id` FROM `location` WHERE `location` = @l;", ("@l", "Store " + tag));
        string shop = await VmDb.Str("SELECT `id` FROM `location` WHERE `location` = @l;", ("@l", "Shop " + tag));
        try
        {
            await PelbeVanItemHelper.LoadItems();
            // Reloads the cached item and location lists so they include the rows just inserted.
            await ItemsModel._locationList.LocationList();

            // 3 of the red shirt (variant 2) out of the store to the shop.
            var vm = new StockTransferVM();
            await vm.Initialize();
            var line = new StockTransSingle { uid = uid, itemname = "Shirt " + tag, quantity = 3 };
            line.moredetails.LocId = store;
            // Variant index 2 is stored as variant_id '2' in stock_available, which the sums below
            // filter on.
            line.moredetails.VIdx = 2;
            line.moredetails.VName = "Red";
            vm.AddStockTransferItem(line);
            // The screen reloads the location list without waiting on it.
            await VmDb.Until(() => Task.FromResult(ItemsModel._locationList.StockTrasferLocations.Any(x => x.Id == shop)));
            vm.SelectedLocation = ItemsModel._locationList.StockTrasferLocations.First(x => x.Id == shop);
            await vm.SaveCommandExecute(null!);
            Assert.Contains("Bulk stock transfered Successfully", screen.Said);

            // The transfer opened again from its list and saved with no change.
            var edit = new StockTransferVM();
            await edit.Initialize();
            // Loads the saved transfer by its number into a second view-model, as opening it from
            // the list would.
            await edit.LoadStockTransfer(vm.TransferID);
            await edit.SaveCommandExecute(null!);

            Assert.Equal(2, screen.Said.Count(x => x == "Bulk stock transfered Successfully"));
            // These are sums over all rows: 3 out of the store and 3 into the shop after two
            // saves, so the unchanged save moved nothing more; a second move would give 6.
            Assert.Equal("0|3", await VmDb.Str("SELECT CONCAT(SUM(`stock_in`)+0, '|', SUM(`stock_out`)+0) FROM `stock_available` WHERE `uid` = @u AND `loc_id` = @l AND `variant_id` = '2';", ("@u", uid), ("@l", "LC_" + store)));
            Assert.Equal("3|0", await VmDb.Str("SELECT CONCAT(SUM(`stock_in`)+0, '|', SUM(`stock_out`)+0) FROM `stock_available` WHERE `uid` = @u AND `loc_id` = @l AND `variant_id` = '2';", ("@u", uid), ("@l", "LC_" + shop)));
        }
        finally
        {
            // The two locations are taken away again, so later jobs see the locations they set up.
            await PelbeVanDb.MySQLWorkAsync("DELETE FROM `location` WHERE `location` IN (CONCAT('Store ', @t), CONCAT('Shop ', @t));", new Dictionary<string, object?> { ["@t"] = tag });
            // Reloads the cached location list so it no longer holds the two deleted locations.
            await ItemsModel._locationList.LocationList();
        }
    }
}
