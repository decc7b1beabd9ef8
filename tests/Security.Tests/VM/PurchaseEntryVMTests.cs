/*
 * Drives InventoryVM the way the purchase screen does. Each line is found by name search, picked,
 * given a qty and price, and added; SaveInventory then stores the purchase. The checks cover the
 * resulting inventory and stock rows, the order lines updated when an order is converted, and
 * refusal of a card payment below the total. Each test seeds its own items under a random tag and
 * reloads the item cache before searching, so searches and queries find only that run's rows.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

namespace Security.Tests.VM;

/// <summary>Purchase entry: two picked items become lines of the purchase screen (Inventory2 over InventoryVM), saved with the stock they bring.</summary>
[Collection("db")]
public class PurchaseEntryVMTests
{
    /// <summary>
    /// The parameter only ties the class to the shared database fixture; the constructor itself
    /// does nothing.
    /// </summary>
    public PurchaseEntryVMTests(DbFixture db) { }

    /// <summary>As UCInventoryItems drives it: the name typed, a search result double-clicked, qty and price typed, Add.</summary>
    private static async Task AddLine(InventoryVM vm, string name, double qty, double price)
    {
        vm.tempData.NameSearch = name;
        // Setting NameSearch starts a search whose results arrive later, so the wait ends only
        // once a hit with exactly this name is listed.
        await VmDb.Until(() => Task.FromResult(vm.tempData.ListNameSearch?.Any(x => x.Name == name) == true));
        vm.ListItemMouseLeftButtonUpCommand.Execute(vm.tempData.ListNameSearch!.First(x => x.Name == name));
        // Picking the hit loads the item. The qty and price are typed only after that load has
        // finished.
        await VmDb.Until(() => Task.FromResult(!vm.tempData.IsItemLoading));
        vm.tempData.PurchaseQty = qty;
        vm.tempData.PurchaseAmtUnit = price;
        await vm.AddToList(null!); // AddPurchaseItemCommand
    }

    [Fact]
    public async Task Two_picked_items_save_as_inventory_rows_and_raise_their_stock()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "items", "supplier", "customer", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "acctransaction", "account_balance", "userlog", "accounts", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The 6-character random tag makes item names, UIDs and the supplier id unique for this
        // run.
        string tag = Guid.NewGuid().ToString("N")[..6], rice = "Rice " + tag, oil = "Oil " + tag;
        // INSERT IGNORE makes sure an invoiceno row with an empty prefix exists without failing if
        // one is already there. The items get UIDs R<tag> and O<tag>.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES " +
            "(CONCAT('R', @t), @r, 'NOS', 40, 50, 50, 55, '{}'), (CONCAT('O', @t), @o, 'NOS', 90, 110, 110, 120, '{}');",
            new Dictionary<string, object?> { ["@t"] = tag, ["@r"] = rice, ["@o"] = oil });
        // Reloads the items so the new rows can be found by the name search.
        await PelbeVanItemHelper.LoadItems();

        var vm = new InventoryVM();
        vm.SupplierX = new SupplierModel.Supplier_model { SupplierId = "S" + tag, Supplier = "Acme " + tag };
        await AddLine(vm, rice, 3, 40);
        await AddLine(vm, oil, 2, 90);
        // The screen text is the failure message, showing anything the screen said if a line was
        // not added.
        Assert.True(vm.Data.Count == 2, screen.ToString());

        vm.invMore.OnTotalChanged(); // the payment card: cash takes the total
        Assert.True(await vm.SaveInventory(), screen.ToString()); // UCInventoryPayment's Save

        // ORDER BY Itemname DESC puts Rice before Oil, giving one "name|qty" pair per saved line.
        Assert.Equal(rice + "|3," + oil + "|2", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`Itemname`, '|', `Qty`+0) ORDER BY `Itemname` DESC) FROM `inventory` WHERE `SupplierId` = @s;", ("@s", "S" + tag)));
        // Only rice is checked: the 3 received make its stock_actual sum 3.
        Assert.Equal("3", await VmDb.Str("SELECT SUM(`stock_actual`)+0 FROM `stock_available` WHERE `uid` = @u;", ("@u", "R" + tag)));
    }

    [Fact]
    public async Task An_order_of_two_lines_converted_to_a_purchase_records_each_line_received_once()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "items", "supplier", "customer", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "acctransaction", "account_balance", "userlog", "accounts", "pelbevan_pref", "lpo");
        SettingsModel._PelbevanSet.CounterPref = "";
        // The order number LPO<tag> is shared by both seeded order lines, 5 rice and 5 oil.
        string tag = Guid.NewGuid().ToString("N")[..6], rice = "Rice " + tag, oil = "Oil " + tag, order = "LPO" + tag;
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES " +
            "(CONCAT('R', @t), @r, 'NOS', 40, 50, 50, 55, '{}'), (CONCAT('O', @t), @o, 'NOS', 90, 110, 110, 120, '{}'); " +
            "INSERT INTO `lpo` (`Date`,`DDate`,`SDate`,`mfg`,`exp`,`InvNo`,`InvId`,`Itemname`,`Qty`,`uid`,`moredetails`) VALUES " +
            "(NOW(), CURDATE(), CURDATE(), CURDATE(), CURDATE(), @l, 1, @r, 5, CONCAT('R', @t), '{}'), (NOW(), CURDATE(), CURDATE(), CURDATE(), CURDATE(), @l, 1, @o, 5, CONCAT('O', @t), '{}');",
            new Dictionary<string, object?> { ["@t"] = tag, ["@r"] = rice, ["@o"] = oil, ["@l"] = order });
        await PelbeVanItemHelper.LoadItems();

        // The order of 5 rice and 5 oil, converted into a purchase of 3 rice and 2 oil.
        var vm = new InventoryVM();
        vm.SupplierX = new SupplierModel.Supplier_model { SupplierId = "S" + tag, Supplier = "Acme " + tag };
        await AddLine(vm, rice, 3, 40);
        await AddLine(vm, oil, 2, 90);
        vm.invMore.IsConvertBill = true; // as the order's Convert to purchase sets it
        // PrevInv names the order that the purchase converts.
        vm.invMore.PrevInv = order;
        vm.invMore.OnTotalChanged();
        Assert.True(await vm.SaveInventory(), screen.ToString());

        // Each order line holds the received qty in moredetails UpdatedQty: 3 of 5 rice and 2 of 5
        // oil. A single value per line, rather than a doubled one, shows each line was recorded
        // once.
        Assert.Equal(rice + "|3|PartiallyConverted," + oil + "|2|PartiallyConverted", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`Itemname`, '|', (`moredetails`->>'$.UpdatedQty')+0, '|', `moredetails`->>'$.Status') ORDER BY `Itemname` DESC) FROM `lpo` WHERE `InvNo` = @l;", ("@l", order)));
    }

    [Fact]
    public async Task A_purchase_paid_by_card_below_its_total_is_not_saved()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "items", "supplier", "customer", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "acctransaction", "account_balance", "userlog", "accounts", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "";
        string tag = Guid.NewGuid().ToString("N")[..6], rice = "Rice " + tag;
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (CONCAT('R', @t), @r, 'NOS', 40, 50, 50, 55, '{}');",
            new Dictionary<string, object?> { ["@t"] = tag, ["@r"] = rice });
        await PelbeVanItemHelper.LoadItems();

        var vm = new InventoryVM();
        vm.SupplierX = new SupplierModel.Supplier_model { SupplierId = "S" + tag, Supplier = "Acme " + tag };
        await AddLine(vm, rice, 3, 40);
        // The payment card: Card picked, 100 of the 120 typed.
        vm.invMore.PayX.MakeSureOnlyOneSelected(ZendeRix.Constants.PaymentType.Card);
        vm.invMore.OnTotalChanged();
        // The card amount is typed after OnTotalChanged and sits below the 3 x 40 = 120 total.
        vm.invMore.PayX.TCard = 100;
        Assert.False(await vm.SaveInventory());

        // The refusal shows a message and leaves no inventory row for this supplier.
        Assert.Contains("Paid amount is less than invoice total", screen.Said);
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `inventory` WHERE `SupplierId` = @s;", ("@s", "S" + tag)));
    }
}
