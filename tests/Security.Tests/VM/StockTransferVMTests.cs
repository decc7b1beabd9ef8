using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.VM;

/// <summary>Job 7 (stock transfer): the transfer screen's view-model saves a transfer out.</summary>
[Collection("db")]
public class StockTransferVMTests
{
    public StockTransferVMTests(DbFixture db) { }

    [Fact]
    public async Task Transfer_out_takes_a_number_stores_its_lines_and_moves_the_stock_between_locations()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "stocktransfer", "moredetails", "stock_available", "location", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The program's update step adds the transfer series to the counters.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `stocktransfer` INT NOT NULL DEFAULT 10000; " +
            "DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`stocktransfer`) VALUES ('', 500);");

        var vm = new StockTransferVM();
        await vm.Initialize();
        var line = new StockTransSingle { uid = "2001", itemname = "Rice 1kg", quantity = 3 };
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
        Assert.Equal("Out|3|7", await VmDb.Str(
            "SELECT CONCAT(`inout`, '|', `quantity`, '|', `loc_id`) FROM `stocktransfer` WHERE `transferid` = @t AND `uid` = '2001';", ("@t", vm.TransferID)));
        // Out of the in-house location 1, into location 7.
        Assert.Equal("0|3", await VmDb.Str("SELECT CONCAT(`stock_in`+0, '|', `stock_out`+0) FROM `stock_available` WHERE `uid` = '2001' AND `loc_id` = 'LC_1';"));
        Assert.Equal("3|0", await VmDb.Str("SELECT CONCAT(`stock_in`+0, '|', `stock_out`+0) FROM `stock_available` WHERE `uid` = '2001' AND `loc_id` = 'LC_7';"));
    }
}
