/*
 * Checks that documents sharing one number stay apart: a debit note loaded for edit, and a
 * purchase order and a goods receipt saved next to another document's moredetails row. It also
 * checks that the damage report's search finds today's damage, and what an item merge keeps and
 * moves. Details reads every moredetails row of a number as Table:mode pairs ordered by table, so
 * a save that drops another document's row shows in one string. Merge seeds the two items and runs
 * the merge for the last two tests.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;
using static ZendeRix.Models.InvetoryModel;

namespace Security.Tests.StockDocumentsDamageMerge;

/// <summary>Purchase and stock: documents of one number kept apart, the damage report's dates, item merge.</summary>
[Collection("db")]
public class StockDocumentsDamageMergeTests
{
    public StockDocumentsDamageMergeTests(DbFixture db) { }

    /// <summary>
    /// Two rows give, for example, inventory:PurchaseReturn,lpo:Purchase Order.
    /// </summary>
    private static Task<string> Details(string no) =>
        VmDb.Str("SELECT GROUP_CONCAT(CONCAT(`Table`, ':', `mode`) ORDER BY `Table`) FROM `moredetails` WHERE `RefNo` = @n;", ("@n", no));

    [Fact]
    public async Task Debit_note_opened_for_edit_takes_none_of_the_adjustment_of_its_number()
    {
        var screen = VmDb.Screen();
        PelbeVanInventoryHelper2.SetService(DispatchProxy.Create<IPelbeVanInventoryHelper, ItemsMasterVMTests.Quiet>());
        PelbeVanHelper2.SetService(DispatchProxy.Create<IPelbeVanHelper1, ItemsMasterVMTests.Quiet>());
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, StockJobs.PurchaseStockJobsTests.TempFolders>());
        await VmDb.Tables("invoiceno", "items", "supplier", "customer", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "acctransaction", "account_balance", "userlog", "accounts", "pelbevan_pref");
        string t = Guid.NewGuid().ToString("N")[..6];
        // Both lines take number N plus the tag: the debit note returns 2 Soap (-2) and the
        // adjustment takes 3 Salt out (-3).
        await PelbeVanDb.MySQLWorkAsync( // debit note N: 2 Soap returned; stock adjustment N: 3 Salt out
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`moredetails`) VALUES (CONCAT('R', @t), CONCAT('Soap ', @t), 'NOS', 5, 8, '{}'), (CONCAT('A', @t), CONCAT('Salt ', @t), 'NOS', 5, 8, '{}'); " +
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES (1, CONCAT('N', @t), NOW(), CONCAT('R', @t), CONCAT('Soap ', @t), -2, 0, 'Return', 'return', '{}'), " +
            "(1, CONCAT('N', @t), NOW(), CONCAT('A', @t), CONCAT('Salt ', @t), -3, 0, 'StockAdjustment', '', '{}');",
            new Dictionary<string, object?> { ["@t"] = t });
        await PelbeVanItemHelper.LoadItems();

        var vm = new PurchaseReturnVM(); // Debit note report: Edit
        // The debit note is loaded by number alone. Only its Return line must come back, as a
        // quantity of 2.
        await PelbeVanInventoryHelper.LoadPurchaseReturn(vm, "N" + t);

        Assert.Equal(new[] { "Soap " + t + "|2" }, vm.Data.Select(d => d.Item.Name + "|" + d.PurchaseQty));
    }

    [Fact]
    public async Task Purchase_order_saved_keeps_the_debit_note_details_of_its_number()
    {
        // Secondary answers the item-change question with Update old item.
        VmDb.Screen(MessageBoxResult.Secondary); // the item-change question: Update old item
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, StockJobs.PurchaseStockJobsTests.TempFolders>());
        await VmDb.Tables("invoiceno", "items", "supplier", "lpo", "login", "moredetails", "userlog", "accounts", "pelbevan_pref", "inventory", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        string uid = "O" + Guid.NewGuid().ToString("N")[..6], name = "Tea " + uid;
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        var (_, no) = await PelbeVanInventoryHelper.GetTempPurchaseNo(PurchaseMode.PurchaseOrder); // the number the order takes
        // Any moredetails row of the number is deleted first, so the debit note's inventory
        // PurchaseReturn row is the only one before the order saves.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (@u, @n, 'NOS', 20, 30, 30, 30, '{}'); " +
            "DELETE FROM `moredetails` WHERE `RefNo` = @no; INSERT INTO `moredetails` (`MoreDetails`,`RefNo`,`Table`,`mode`) VALUES ('{}', @no, 'inventory', 'PurchaseReturn');", // a debit note of that number
            new Dictionary<string, object?> { ["@u"] = uid, ["@n"] = name, ["@no"] = no });
        await PelbeVanItemHelper.LoadItems();

        var po = new PurchaseOrderVM(); // the item picked, a supplier, 4 at 20, Add, Save
        await po.InitializeVM();
        po.tempData.NameSearch = name;
        await VmDb.Until(() => Task.FromResult(po.tempData.ListNameSearch?.Any(x => x.Name == name) == true));
        po.ListMouseDoubleClick.Execute(po.tempData.ListNameSearch!.First(x => x.Name == name));
        await VmDb.Until(() => Task.FromResult(!po.tempData.IsItemLoading));
        po.tempData.InventoryMore.suppId = "S" + uid;
        po.TempSupplierChangedCommand.Execute(null);
        po.tempData.PurchaseQty = 4;
        po.tempData.PurchaseAmtUnit = 20;
        await po.AddToList();
        await po.SavePurchaseOrder(null!);

        Assert.Equal(no, await VmDb.Str("SELECT `InvNo` FROM `lpo` WHERE `uid` = @u;", ("@u", uid)));
        // Both rows must remain after the save: the debit note's row and the order's lpo Purchase
        // Order row.
        Assert.Equal("inventory:PurchaseReturn,lpo:Purchase Order", await Details(no));
    }

    [Fact]
    public async Task Goods_receipt_saved_keeps_the_purchase_order_details_of_its_number()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "goodsreceipt", "moredetails", "stock_available", "userlog", "lpo");
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        var (_, no) = await PelbeVanInventoryHelper.GetTempPurchaseNo(PurchaseMode.GoodsReceipt); // the number the receipt takes
        // Clearing the number first leaves the purchase order's lpo row as the only one already
        // there.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `moredetails` WHERE `RefNo` = @no; INSERT INTO `moredetails` (`MoreDetails`,`RefNo`,`Table`,`mode`) VALUES ('{}', @no, 'lpo', 'Purchase Order');",
            new Dictionary<string, object?> { ["@no"] = no }); // a purchase order of that number
        var grn = new GoodsReceiptVM(null!); // a new receipt: 2 of an item, Save
        // The line carries its own uid, name and quantity, and no row is added to items for it.
        grn.Receipt.Data.Add(new InvetoryItem { uid = "G" + Guid.NewGuid().ToString("N")[..6], NewItemname = "Rice", UpdatedQty = 2, IsActiveItem = true });

        Assert.True(await grn.SaveAsync(false), screen.ToString());
        // The receipt's goodsreceipt row is expected next to the order's lpo row, not in place of
        // it.
        Assert.Equal("goodsreceipt:Goods Receipt Note,lpo:Purchase Order", await Details(no));
    }

    [Fact]
    public async Task Damage_report_opens_on_todays_damage()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("inventory");
        string uid = "D" + Guid.NewGuid().ToString("N")[..6];
        // The damage of 2 is stored as Qty -2, dated NOW(), so it falls on today.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`ItemBuyingPrice`,`Mode`,`Ref`,`Supplier`,`BillNo`,`moredetails`) VALUES (1, CONCAT('DM', @u), NOW(), @u, CONCAT('Jar ', @u), -2, 0, 5, 'Damage', 'Dead', 'Damage', 'Damage', '{}');",
            new Dictionary<string, object?> { ["@u"] = uid }); // 2 damaged now

        var report = new DamageVM.DamageReportVM(); // Damage Report page, Search
        // Search runs with the report's opening dates. The test waits up to 3000 ms for the row to
        // appear.
        report.SearchBtn.Execute(null);
        await VmDb.Until(() => Task.FromResult(report.DamageReportListMain.Any(x => x.uid == uid)), 3000);

        // The stored -2 is expected to show in the report as 2.
        Assert.Equal(new[] { 2d }, report.DamageReportListMain.Where(x => x.uid == uid).Select(x => x.Qty));
    }

    /// <summary>Items M (master, batch-kept) and W, a requisition line of W; W merged into M on the Items Merge page.</summary>
    private static async Task<(string m, string w)> Merge()
    {
        VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("items", "codeadv", "stocktransfer", "inventory", "goodsreceipt", "lpo", "purchaserequesition", "itemvariant", "batches", "sales_items", "sales_items_temp", "estimate", "orders", "production", "preproduction", "stock_available", "userlog", "location");
        string t = Guid.NewGuid().ToString("N")[..6], m = "M" + t, w = "W" + t;
        // M's moredetails holds HasBatch true and W's holds none. W has a requisition line of 3
        // under RQ plus W.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`CodeAdv`,`moredetails`) VALUES (@m, CONCAT('Oil ', @m), 'NOS', '', '{\"HasBatch\":true}'), (@w, CONCAT('Oil ', @w), 'NOS', '', '{}'); " +
            "INSERT INTO `purchaserequesition` (`Date`,`PurchaseReqNo`,`uid`,`Itemname`,`Qty`,`moredetails`) VALUES (NOW(), CONCAT('RQ', @w), @w, 'Oil', 3, '{}');",
            new Dictionary<string, object?> { ["@m"] = m, ["@w"] = w });
        await PelbeVanItemHelper.LoadItems();
        // SelectedItem is the item that stays, and WrongItem is the one merged into it.
        var vm = new ZendeRix.VM.Stock.Item_MergeVM { SelectedItem = ItemsModel._itemList.GetItemByUid(m), WrongItem = ItemsModel._itemList.GetItemByUid(w) };
        // MergeFn is run by name through VmDb.Run, with Yes answering its question.
        await VmDb.Run(vm, "MergeFn", null); // Merge, Yes
        return (m, w);
    }

    [Fact]
    public async Task Item_merge_leaves_the_master_items_details()
    {
        var (m, w) = await Merge();
        // W must be gone from the loaded list while M keeps HasBatch, so W's details did not
        // replace M's.
        Assert.Null(ItemsModel._itemList.GetItemByUid(w));
        Assert.True(ItemsModel._itemList.GetItemByUid(m).moredetails.HasBatch);
    }

    [Fact]
    public async Task Item_merge_moves_the_requisition_lines_of_the_merged_item()
    {
        var (m, w) = await Merge();
        // The requisition line of W now carries M's uid.
        Assert.Equal(m, await VmDb.Str("SELECT `uid` FROM `purchaserequesition` WHERE `PurchaseReqNo` = @r;", ("@r", "RQ" + w)));
    }
}
