/*
 * Checks the item master's SaveItems in two cases: a name made only of spaces, which must be
 * refused, and a new goods item whose MetaRobots web setting must be kept. Both tests replace the
 * desktop-side settings service with a do-nothing proxy before building the view-model. The first
 * compares the cached item list's count before and after the save. The second reads the stored
 * value back from the `items` row's `moredetails` JSON.
 */
using System.Reflection;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Stock;

namespace Security.Tests.VM;

/// <summary>Item master: the form's Save (SaveBtn) on an item the database refuses.</summary>
[Collection("db")]
public class ItemsMasterSaveTests
{
    public ItemsMasterSaveTests(DbFixture db) { }

    [Fact]
    public async Task Item_refused_for_its_blank_name_is_neither_reported_saved_nor_listed()
    {
        var screen = VmDb.Screen();
        // Quiet answers every settings-service call with a default value, so the item master's
        // calls to the desktop settings side do nothing during the test.
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, ItemsMasterVMTests.Quiet>());
        await VmDb.Tables("invoiceno", "items", "category", "maincat");
        // The size of the cached item list is taken before the save, so the test can show that a
        // refused item was never added to it.
        int listed = ItemsModel._itemList.ItemList.Count;

        // A name made only of spaces counts as empty and produces the "Item Name Should not be
        // Empty" message.
        var vm = new ItemsMasterVM(null!) { ItemName = "   " };
        Assert.False(await vm.SaveItems()); // SaveBtn

        Assert.Contains("Item Name Should not be Empty", screen.Said);
        Assert.DoesNotContain("Item Added/Edited Successfully", screen.Said);
        Assert.Equal(listed, ItemsModel._itemList.ItemList.Count);
    }

    [Fact]
    public async Task Item_saved_with_an_index_robots_value_keeps_it()
    {
        var screen = VmDb.Screen();
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, ItemsMasterVMTests.Quiet>());
        await VmDb.Tables("invoiceno", "items", "category", "maincat", "itemvariant", "userlog", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string name = "Cap " + Guid.NewGuid().ToString("N")[..6];

        // A new item whose web page may be indexed: "index, follow" typed in the robots box, Save.
        var vm = new ItemsMasterVM(new ItemsModel.ItemsMain { porc = ZendeRix.Constants.ItemsType.goods }) { ItemName = name };
        vm.ItemTemp.SellingPrice = 12;
        vm.ItemTemp.MRP = 12;
        vm.ItemTemp.moredetails.WebDetails.MetaRobots = "index, follow";
        Assert.True(await vm.SaveItems(), screen.ToString()); // SaveBtn

        // The robots text is read back from the JSON path WebDetails.MetaRobots, unquoted, and
        // must match what was typed exactly.
        Assert.Equal("index, follow", await VmDb.Str("SELECT JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.WebDetails.MetaRobots')) FROM `items` WHERE `Name` = @n;", ("@n", name)));
    }
}
