/*
 * Five database tests drive purchase and stock view-models as their screens would, then check the
 * tables or report lists. The cases are a requisition imported into a purchase order, a transfer
 * disabled after saving and absent from the transfer report, today's stock adjustment, a batch's
 * days to expiry, and a purchase order with two suppliers. Each test keys its rows with a fresh
 * GUID fragment, so rows from other runs never match the assertions. Most also clear CounterPref
 * before numbers are taken.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

namespace Security.Tests.Purchase;

/// <summary>Purchase, stock and items: faults found driving the screens' view-models.</summary>
[Collection("db")]
public class PurchaseOrderStockReportTests
{
    public PurchaseOrderStockReportTests(DbFixture db) { }

    [Fact]
    public async Task Requisition_imported_into_a_purchase_order_saves_its_line_with_its_supplier()
    {
        var screen = VmDb.Screen(ZendeRix.Constants.MessageBoxResult.Secondary); // the item-change question: Update old item
        // Folder lookups made while saving come from a DispatchProxy over the stock-job tests'
        // TempFolders.
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, StockJobs.PurchaseStockJobsTests.TempFolders>());
        await VmDb.Tables("invoiceno", "items", "supplier", "purchaserequesition", "lpo", "login", "moredetails", "userlog", "accounts", "pelbevan_pref", "inventory", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        string uid = "Q" + Guid.NewGuid().ToString("N")[..6];
        // INSERT IGNORE keeps an existing invoiceno row. The supplier id is "S" plus the item UID,
        // which is the id the requisition sets below.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (@u, CONCAT('Tea ', @u), 'NOS', 20, 30, 30, 30, '{}'); " +
            "INSERT INTO `supplier` (`SupplierId`,`Supplier`,`moredetails`) VALUES (CONCAT('S', @u), CONCAT('Acme ', @u), '{}');",
            new Dictionary<string, object?> { ["@u"] = uid });
        // Items and suppliers are loaded before the pages are built, so the Itemuid and SupplierId
        // set below refer to loaded entries.
        await PelbeVanItemHelper.LoadItems();
        await SupplierModel._SupplierList.LastUpdated();
        await SupplierModel._SupplierList.LoadSupplier();

        // The requisition page: the item, 4 and the supplier picked, Add, Save.
        var req = new PurchaseReqVM();
        // The requisition number is filled in asynchronously after construction; Add and Save wait
        // until it is set.
        await VmDb.Until(() => Task.FromResult(req.PurchaseReqNo != ""));
        req.CurrentItem.Itemuid = uid;
        req.CurrentItem.Qty = 4;
        req.CurrentItem.SupplierId = "S" + uid;
        // Runs the supplier-changed handler after SupplierId is set, as picking a supplier on the
        // page would.
        req.TempSupplierChangedCommand.Execute(null);
        await VmDb.Run(req, "AddClick");
        // Captured before SaveReq and used to find this requisition among the pending ones.
        string no = req.PurchaseReqNo;
        await req.SaveReq(false);

        // The purchase order page: pending requisitions, the requisition imported, Save.
        var po = new PurchaseOrderVM();
        await po.InitializeVM();
        await VmDb.Run(po, "LoadPendingRequisitions", null);
        po.ImportRequisitionCmd.Execute(po.PendingRequisitions.Single(x => x.ReqNo == no));
        // The import finishes asynchronously, and its screen message is the signal that the line
        // is in the order before Save.
        await VmDb.Until(() => Task.FromResult(screen.Said.Contains($"Loaded {no} into Purchase Order")));
        await po.SavePurchaseOrder(null!);

        // Qty+0 drops trailing zeros, so 4 reads "4"; exactly one lpo row is expected, carrying
        // this supplier.
        Assert.Equal("4|S" + uid, await VmDb.Str("SELECT GROUP_CONCAT(CONCAT(`Qty`+0, '|', `SupplierId`)) FROM `lpo` WHERE `uid` = @u;", ("@u", uid)));
    }

    [Fact]
    public async Task Transfer_disabled_leaves_the_stock_transfer_report()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "stocktransfer", "moredetails", "stock_available", "location", "userlog");
        SettingsModel._PelbevanSet.CounterPref = "";
        // Adds a stocktransfer counter column defaulting to 10000 where the table lacks it, before
        // the transfer is saved.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `stocktransfer` INT NOT NULL DEFAULT 10000; INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string uid = "T" + Guid.NewGuid().ToString("N")[..6];
        var transfer = new ZendeRix.VM.Stock.StockTransferVM();
        await transfer.Initialize();
        var line = new ItemsModel.StockTransSingle { uid = uid, itemname = "Rice " + uid, quantity = 3 };
        // The line comes from location "1" and goes to location "7", set below.
        line.moredetails.LocId = "1";
        transfer.AddStockTransferItem(line);
        transfer.SelectedLocation = new ItemsModel.LocationModel { Id = "7", Location = "Shop 2" };
        await transfer.SaveCommandExecute(null!);
        // screen.ToString() puts the screen's messages into the failure text.
        Assert.True(await PelbeVanCentralSyncHelper.DisableStockTransfer(transfer.TransferID), screen.ToString()); // the central side deleted it

        var report = new ZendeRix.VM.Stock.StockTransferReportVM(); // its dates are today's
        // LoadResult is not awaited, so IsLoading is polled until the list is filled.
        report.LoadResult();
        await VmDb.Until(() => Task.FromResult(!report.IsLoading));

        Assert.DoesNotContain(report.WholeResult, x => x.UID == uid);
    }

    [Fact]
    public async Task Stock_adjustment_of_today_is_listed_in_the_adjustment_report()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("inventory");
        string uid = "D" + Guid.NewGuid().ToString("N")[..6];
        // One adjustment line of -3 at buying price 5, dated now so today's report includes it.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`ItemBuyingPrice`,`Mode`,`Ref`,`moredetails`) VALUES (1, CONCAT('SA', @u), NOW(), @u, CONCAT('Salt ', @u), -3, 0, 5, 'StockAdjustment', '', '{}');",
            new Dictionary<string, object?> { ["@u"] = uid }); // an adjustment of 3 out, booked now

        var report = new ZendeRix.VM.Stock.StockAdjustmentReportVM(); // vmStockAdjReport: today's adjustments
        await report.LoadAdj();

        // The total buying price is -3 × 5 = -15, and exactly one row is expected for this UID.
        Assert.Equal(new[] { "-3|-15" }, report.StockAdjustListMain.Where(x => x.Uid == uid).Select(x => x.Qty + "|" + x.TotalBuyingprice));
    }

    [Fact]
    public async Task Batch_expiring_in_the_range_is_listed_with_its_days_left()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("inventory", "items", "batches", "stock_available");
        string uid = "E" + Guid.NewGuid().ToString("N")[..6];
        // The batch expires today plus 10 days and has 5 in stock.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (@u, CONCAT('Milk ', @u), 'NOS', 20, 30, 30, 30, '{}');" +
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`ItemBuyingPrice`,`Mode`,`Ref`,`mfg`,`exp`,`moredetails`) VALUES (1, 'EX1', NOW(), @u, 'Milk', 5, 0, 20, 'Purchase', '', CURDATE(), CURDATE() + INTERVAL 10 DAY, '{}');" +
            "INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`,`stock_out`) VALUES (@u,'','','',5,0);",
            new Dictionary<string, object?> { ["@u"] = uid });

        // The range runs from today to today plus 30 and contains the expiry at plus 10.
        var report = new ZendeRix.VM.Stock.ExpiryReportVM { FromDate = DateTime.Today, ToDate = DateTime.Today.AddDays(30) }; // Expiry report: Search
        await report.LoadExpireItem();

        // Days counts from today to the expiry, giving 10.
        Assert.Equal(10, report.ExpiryMainList.Single(x => x.UID == uid).Days);
    }

    [Fact]
    public async Task Purchase_order_of_two_suppliers_holds_each_line_once()
    {
        var screen = VmDb.Screen(ZendeRix.Constants.MessageBoxResult.Secondary); // the item-change question: Update old item
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, StockJobs.PurchaseStockJobsTests.TempFolders>());
        await VmDb.Tables("invoiceno", "items", "supplier", "lpo", "login", "moredetails", "userlog", "accounts", "pelbevan_pref", "inventory", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        string tag = Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES " +
            "(CONCAT('T', @t), CONCAT('Tea ', @t), 'NOS', 20, 30, 30, 30, '{}'), (CONCAT('C', @t), CONCAT('Coffee ', @t), 'NOS', 40, 60, 60, 60, '{}');",
            new Dictionary<string, object?> { ["@t"] = tag });
        await PelbeVanItemHelper.LoadItems();

        // The purchase order page: 4 tea from one supplier and 3 coffee from another, Save.
        var po = new PurchaseOrderVM();
        await po.InitializeVM();
        // Each tuple holds the item name, supplier id, quantity and unit price.
        foreach (var (name, supplier, qty, price) in new[] { ("Tea " + tag, "SA" + tag, 4.0, 20.0), ("Coffee " + tag, "SB" + tag, 3.0, 40.0) })
        {
            po.tempData.NameSearch = name;
            // The name search fills ListNameSearch asynchronously, so it is polled until the item
            // appears.
            await VmDb.Until(() => Task.FromResult(po.tempData.ListNameSearch?.Any(x => x.Name == name) == true));
            po.ListMouseDoubleClick.Execute(po.tempData.ListNameSearch!.First(x => x.Name == name));
            // Supplier, quantity and price are set only once the double-clicked item has finished
            // loading.
            await VmDb.Until(() => Task.FromResult(!po.tempData.IsItemLoading));
            po.tempData.InventoryMore.suppId = supplier;
            po.TempSupplierChangedCommand.Execute(null);
            po.tempData.PurchaseQty = qty;
            po.tempData.PurchaseAmtUnit = price;
            await po.AddToList();
        }
        await po.SavePurchaseOrder(null!);

        // Two distinct InvNo values mean one order per supplier.
        Assert.Equal("2", await VmDb.Str("SELECT COUNT(DISTINCT `InvNo`) FROM `lpo` WHERE `uid` IN (CONCAT('T', @t), CONCAT('C', @t));", ("@t", tag)));
        // stock_in_hold summed per UID equals each ordered quantity (coffee 3, tea 4), so neither
        // line was held twice.
        Assert.Equal("C" + tag + "|3,T" + tag + "|4", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`uid`, '|', `h`) ORDER BY `uid`) FROM (SELECT `uid`, SUM(`stock_in_hold`)+0 AS `h` FROM `stock_available` WHERE `uid` IN (CONCAT('T', @t), CONCAT('C', @t)) GROUP BY `uid`) x;", ("@t", tag)));
    }
}
