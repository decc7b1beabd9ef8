/*
 * Drives purchase, purchase return, supplier entry, stock audit and production through their view
 * models, as their screens would. Desktop-side helpers are replaced with DispatchProxy stubs, so
 * these tests open no windows, folders or printers. TempFolders points folder requests at the temp
 * path. SupplierWindow runs a test-supplied Fill callback in place of the modal new-supplier
 * window. Stock is checked through the Stock helper, which sums `stock_available` for one item.
 * Several screens load in the background, so the tests wait with VmDb.Until before reading lists
 * those loads fill.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;

namespace Security.Tests.StockJobs;

/// <summary>Purchase return, suppliers, stock audit and production, driven as their screens drive them.</summary>
[Collection("db")]
public class PurchaseStockJobsTests
{
    public PurchaseStockJobsTests(DbFixture db) { }

    /// <summary>The desktop side's settings helper with its folders in the temp folder.</summary>
    public class TempFolders : VM.ItemsMasterVMTests.Quiet
    {
        /// <summary>
        /// Any proxied call whose method name ends in "Folder" returns the temp folder. Every other
        /// call goes to Quiet's own handling.
        /// </summary>
        protected override object? Invoke(MethodInfo? m, object?[]? a) => m!.Name.EndsWith("Folder") ? Path.GetTempPath() : base.Invoke(m, a);
    }

    /// <summary>The desktop side's main helper whose new-supplier window is filled in and saved by Fill.</summary>
    public class SupplierWindow : VM.ItemsMasterVMTests.Quiet
    {
        /// <summary>
        /// Set by a test before SupplierWindow is installed as the main helper; the proxy calls it
        /// when the supplier window is asked for.
        /// </summary>
        internal static Func<Task>? Fill;
        protected override object? Invoke(MethodInfo? m, object?[]? a)
        {
            // Only `addsuppiler` is intercepted, and every other method falls through to Quiet.
            if (m!.Name != "addsuppiler") return base.Invoke(m, a);
            // Waiting on the task blocks the caller until Fill has filled and saved the form, as a
            // modal window would. The caller then reads the list with the new supplier already
            // saved.
            Task.Run(Fill!).Wait(); // the window is modal
            return null;
        }
    }

    /// <summary>Runs the handler of a command (its CanExecute plumbing needs WPF's CommandManager, which does not load here).</summary>
    private static Task Exec(IAsyncCommand command) =>
        ((Func<object, Task>)typeof(RelayCommandAsync).GetField("_execute", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(command)!)(null!);

    /// <summary>
    /// Sums stock_actual over every row of the item, across all locations, variants and batches,
    /// and gives 0 when there are none. The tests compare the text, for example "5".
    /// </summary>
    private static Task<string> Stock(string uid) => VmDb.Str("SELECT COALESCE(SUM(`stock_actual`), 0)+0 FROM `stock_available` WHERE `uid` = @u;", ("@u", uid));

    [Fact]
    public async Task Purchase_return_saved_without_select_all_lowers_the_stock()
    {
        var screen = VmDb.Screen();
        // The inventory, printer and settings helpers are swapped for stubs, so the purchase
        // screens run without desktop services.
        PelbeVanInventoryHelper2.SetService(DispatchProxy.Create<IPelbeVanInventoryHelper, VM.ItemsMasterVMTests.Quiet>());
        PelbeVanHelper2.SetService(DispatchProxy.Create<IPelbeVanHelper1, VM.ItemsMasterVMTests.Quiet>()); // the printers list
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, TempFolders>()); // the screen settings files
        await VmDb.Tables("invoiceno", "items", "supplier", "customer", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "acctransaction", "account_balance", "userlog", "accounts", "pelbevan_pref");
        // An empty counter prefix matches the `invoiceno` row inserted with global_pref ''.
        SettingsModel._PelbevanSet.CounterPref = "";
        string tag = Guid.NewGuid().ToString("N")[..6], name = "Soap " + tag, uid = "P" + tag;
        // INSERT IGNORE keeps an existing counter row, so the number sequence is not reset for
        // other tests.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (@u, @n, 'NOS', 20, 30, 30, 30, '{}');",
            new Dictionary<string, object?> { ["@u"] = uid, ["@n"] = name });
        // The purchase name search reads the in-memory item list, which must be reloaded to hold
        // the new item.
        await PelbeVanItemHelper.LoadItems();
        var supplier = new SupplierModel.Supplier_model { SupplierId = "S" + tag, Supplier = "Acme " + tag };

        // A purchase of 5 from the supplier (the purchase entry).
        var buy = new InventoryVM { SupplierX = supplier };
        buy.tempData.NameSearch = name;
        // Setting NameSearch starts a background search, so the test waits until the list holds
        // the item.
        await VmDb.Until(() => Task.FromResult(buy.tempData.ListNameSearch?.Any(x => x.Name == name) == true));
        buy.ListItemMouseLeftButtonUpCommand.Execute(buy.tempData.ListNameSearch!.First(x => x.Name == name));
        // Picking the item loads its details in the background, and the quantities are set only
        // after that ends.
        await VmDb.Until(() => Task.FromResult(!buy.tempData.IsItemLoading));
        buy.tempData.PurchaseQty = 5;
        buy.tempData.PurchaseAmtUnit = 20;
        await buy.AddToList(null!);
        // Totals are recomputed before saving, as the payment card would do.
        buy.invMore.OnTotalChanged();
        Assert.True(await buy.SaveInventory(), screen.ToString());
        // The purchase of 5 must show as 5 in stock before the return is made.
        Assert.Equal("5", await Stock(uid));

        // The return: the supplier picked, the item typed and picked from its bill, 2 returned, no bill ticked.
        var vm = new PurchaseReturnVM { SupplierX = supplier };
        await vm.LoadPurchaseList();
        // The list loaded for the supplier must hold the one bill before the item search reads it.
        await VmDb.Until(() => Task.FromResult(vm.PurchaseList.Count == 1)); // the load the supplier started has listed the bill before the search reads the list
        vm.tempData.NameSearch = name;
        await VmDb.Until(() => Task.FromResult(vm.ListNameSearch?.Any() == true));
        vm.ListItemMouseLeftButtonUpCommand.Execute(vm.ListNameSearch!.First());
        await VmDb.Until(() => Task.FromResult(!vm.tempData.IsItemLoading));
        // Two are returned and no bill is ticked, which is the case under test.
        vm.tempData.PurchaseQty = 2;
        Assert.True(await vm.AddPurchaseReturn(), screen.ToString());
        vm.invMore.Orderx = vm.Orderx.ShallowCopy(); // PurchaseReturnPaymentCommand, then the payment card's Save
        vm.invMore.OnTotalChanged();
        Assert.True(await vm.SavePurchaseReturn(), screen.ToString());

        // 5 bought minus 2 returned leaves 3.
        Assert.Equal("3", await Stock(uid));
    }

    [Fact]
    public async Task Supplier_added_is_in_the_list_and_opens_for_edit_with_its_fields()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "supplier", "userlog");
        // Suppliers already held, so the lists are read once before the new one is added.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT IGNORE INTO `supplier` (`SupplierId`,`Supplier`,`moredetails`) VALUES ('-5', 'Local Purchase', '{}');");
        string name = "Acme " + Guid.NewGuid().ToString("N")[..6];
        // Fill stands in for the person using the window. It creates the form, fills in name and
        // shop name, and runs the save command through Exec, because the command's normal path
        // needs WPF's CommandManager.
        SupplierWindow.Fill = async () =>
        {
            var form = new NewSupplierVM();
            await form.Initialize();
            form.NewSupplier.Supplier = name;
            form.NewSupplier.ShopName = name + " Traders";
            await Exec(form.SaveSupplierCommand);
        };
        // The proxy is installed after Fill is set, so the first window request already finds the
        // callback.
        PelbeVanMainHelper2.SetService(DispatchProxy.Create<IPelbeVanMainHelper, SupplierWindow>());
        var list = new SupplierListVM(); // the Suppliers page
        // LastUpdatedTime is set once the page's first load has ended, so the add below does not
        // race that load.
        await VmDb.Until(() => Task.FromResult(list.LastUpdatedTime != null));

        // AddClick asks the main helper for the window. The proxy then runs Fill synchronously
        // before this returns.
        await VmDb.Run(list, "AddClick"); // Add Supplier

        var added = list.vmSupplierList.FirstOrDefault(x => x.Supplier == name);
        Assert.True(added != null, screen.ToString());
        // Constructing with an id loads the supplier in the background, and SupplierId stays ""
        // until that load ends.
        var edit = new NewSupplierVM(added!.SupplierId); // its Edit button
        await VmDb.Until(() => Task.FromResult(edit.NewSupplier.SupplierId != ""));
        Assert.Equal(name + "|" + name + " Traders", edit.NewSupplier.Supplier + "|" + edit.NewSupplier.ShopName);
    }

    [Fact]
    public async Task Stock_audit_counted_and_posted_leaves_the_counted_quantity()
    {
        // The screen stub is given Yes, which the posting step here needs as its answer.
        var screen = VmDb.Screen(ZendeRix.Constants.MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "location", "items", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "goodsreceipt", "sales_items", "orders", "stocktransfer", "preproduction", "lpo", "acctransaction", "account_balance", "accounts", "userlog", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "";
        string tag = Guid.NewGuid().ToString("N")[..6], uid = "A" + tag;
        // The purchase of 10 and its `stock_available` row give the audit a system quantity of 10.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`moredetails`) VALUES (@u, CONCAT('Salt ', @u), 'NOS', 5, 8, '{}'); " +
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`Mode`,`Ref`,`moredetails`) VALUES (1, 'P1', NOW(), @u, CONCAT('Salt ', @u), 10, 0, 'Purchase', '', '{}'); " +
            "INSERT INTO `stock_available` (`uid`,`loc_id`,`variant_id`,`batch_id`,`stock_in`) VALUES (@u, '', '', '', 10);", // a purchase of 10 and its stock
            new Dictionary<string, object?> { ["@u"] = uid });
        await PelbeVanItemHelper.LoadItems();

        var vm = new ZendeRix.VM.Stock.StockAuditVM();
        // The page loads its items on its own, and CanPost is read only after that load.
        await VmDb.Until(() => Task.FromResult(vm.Meta.itemsLoaded)); // the page's first load
        Assert.True(vm.CanPost, screen.ToString());
        await vm.NewAuditCommand.ExecuteAsync(null);
        vm.NewName = "Shelf count";
        await vm.CreateAuditCommand.ExecuteAsync(null);
        // With ScanAddsOne off, the scan only selects the line, and the count is then set to 7
        // explicitly.
        vm.ScanAddsOne = false;
        vm.ScanText = uid; // scanned, then 7 counted
        await vm.ScanCommand.ExecuteAsync(null);
        vm.CountQty = "7";
        await vm.CountSetCommand.ExecuteAsync(null);
        // Each line shows name, counted and system quantity, here 7 against 10.
        Assert.Equal(new[] { "Salt " + uid + "|7|10" }, vm.Lines.Select(l => l.name + "|" + l.countedQty + "|" + l.systemQty));

        await vm.PostCommand.ExecuteAsync(null);

        Assert.True(vm.Audit!.IsPosted, screen.ToString());
        // Posting brings the summed stock from 10 down to the counted 7.
        Assert.Equal("7", await Stock(uid));
        // The message must name the adjustment number, and that number must not be empty.
        Assert.Contains(screen.Said, s => s.Contains(" posted as stock adjustment " + vm.Audit.adjustmentNo) && vm.Audit.adjustmentNo != "");
    }

    [Fact]
    public async Task Production_run_of_5_moves_5()
    {
        var screen = VmDb.Screen();
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, VM.ItemsMasterVMTests.Quiet>());
        await VmDb.Tables("invoiceno", "items", "production", "preproduction", "inventory", "itemvariant", "batches", "moredetails", "stock_available",
            "location", "acctransaction", "account_balance", "accounts", "userlog", "pelbevan_pref", "goodsreceipt", "orders", "stocktransfer", "sales_items", "lpo");
        SettingsModel._PelbevanSet.CounterPref = "";
        string tag = Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`porc`,`moredetails`) VALUES (CONCAT('J', @t), CONCAT('Jam ', @t), 'NOS', 'production', '{}'), (CONCAT('S', @t), CONCAT('Sugar ', @t), 'KG', 'goods', '{}');",
            new Dictionary<string, object?> { ["@t"] = tag });

        var vm = new PProduction.ProductionVM(); // PreProduction2
        // The view model's own start-up load must end before the item list is reloaded under it.
        await VmDb.Until(() => Task.FromResult(!vm.IsLoading));
        await PelbeVanItemHelper.LoadItems();
        var run = vm.TempProduction;
        // The product is found by its code, as typed into the code box and confirmed with Enter.
        await PelbeVanItemHelper.SearchProductionItem(run, "J" + tag); // Uidx, Enter
        run.ProductMore.production.PrdQty = 5; // the production quantity box
        // The sugar entry is applied to the ingredient being entered, then its quantity is set and
        // it is added to the run.
        PelbeVanItemHelper.ApplyIngredientLibraryToPreProd(ItemsModel._itemList.ItemSearchList.First(x => x.UID == "S" + tag), run.ProductMore.production.PreProdTemp); // ingredient picked
        run.ProductMore.production.PreProdTemp.qty = 0.2; // its quantity box
        vm.AddIngrediantBtn.Execute(null);
        vm.AddProductionCommand.Execute(null);
        var stock = ZendeRix.Models.Sealed.PelbevanPref._accessLimit.stock;
        bool post = stock.PostProduction;
        stock.PostProduction = false; // a login whose runs post their stock at once
        // PostProduction is restored in finally so the shared access limits do not leak into other
        // tests.
        try { await VmDb.Run(vm, "SaveProd", false); } // SaveProductionCommand
        finally { stock.PostProduction = post; }

        Assert.True(await Stock("J" + tag) == "5", screen.ToString());
        // 5 jars at 0.2 kg of sugar each use 1 kg. With no sugar in stock, the sum goes to -1.
        Assert.Equal("-1", await Stock("S" + tag));
    }

    [Fact]
    public async Task Plain_item_picked_over_a_variant_ingredient_drops_the_old_variant()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("items", "itemvariant", "batches", "moredetails", "stock_available");
        string uid = "S" + Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`moredetails`) VALUES (@u, CONCAT('Sugar ', @u), 'KG', 4, '{}');",
            new Dictionary<string, object?> { ["@u"] = uid });
        await PelbeVanItemHelper.LoadItems();
        var ingredient = new PProduction.PreProductionModel();
        // The ingredient starts out as a variant (index 2, "Red"), so every variant field must be
        // cleared when the plain item is applied.
        ingredient.ApplyVariant(new ItemsModel.ItemMoreVariant { VIdx = 2, VName = "Red", VCode = "R" }); // a variant ingredient picked before

        // Only the main entry (IsMain) is picked, not a variant entry of the same item.
        PelbeVanItemHelper.ApplyIngredientLibraryToPreProd(ItemsModel._itemList.ItemSearchList.First(x => x.UID == uid && x.IsMain), ingredient); // plain sugar picked over it

        Assert.True(ItemsModel._itemList.ItemSearchList.Any(x => x.UID == uid), screen.ToString());
        // Expected: the sugar name, isVariant False, VIdx 0, and empty VName and VCode.
        Assert.Equal("Sugar " + uid + "|False|0||", $"{ingredient.name}|{ingredient.isVariant}|{ingredient.VIdx}|{ingredient.VName}|{ingredient.VCode}");
    }

    [Fact]
    public async Task Batch_item_picked_for_production_prices_its_ingredients_once_the_pick_ends()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("items", "itemvariant", "batches", "moredetails", "stock_available", "inventory", "location", "production", "category", "maincat", "pelbevan_pref");
        string tag = Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`porc`,`moredetails`) VALUES (CONCAT('J', @t), CONCAT('Jam ', @t), 'NOS', 'production', '{}'); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`cost`,`VAT`,`moredetails`) VALUES (CONCAT('S', @t), CONCAT('Sugar ', @t), 'KG', 100, 100, 5, '{}');",
            new Dictionary<string, object?> { ["@t"] = tag });
        await PelbeVanItemHelper.LoadItems();
        // Jam of batch B 1 picked, its recipe: five ingredients no longer listed, then sugar at 100 with 5% tax.
        var jam = ItemsModel._itemList.ItemList.First(x => x.uidx == "J" + tag);
        // Batch "B 1" is written with a space, while the run below expects BatchId "B1".
        jam.moredetails.isBatch = true;
        jam.moredetails.Batch = new BatchDetails { BatchNo = "B 1" };
        // The five ingredient codes have no `items` rows, so pricing must pass over them and still
        // reach the sugar added after them.
        for (int i = 0; i < 5; i++)
            jam.moredetails.production.prePrd.Add(new PProduction.PreProductionModel { uid = $"G{i}{tag}", qty = 1 });
        jam.moredetails.production.prePrd.Add(new PProduction.PreProductionModel { uid = "S" + tag, qty = 1 });
        var rules = ZendeRix.Models.Sealed.PelbevanPref._orgRules;
        bool taxInc = rules.TaxInc;
        // TaxInc is shared rule state, so it is saved above and restored in finally.
        rules.TaxInc = true; // prices shown with tax
        var run = new PProduction.ProductionMain();
        try
        {
            await PelbeVanItemHelper.SearchProductionItem(run, jam.uidx, jam);
            await Task.Delay(1000); // anything the pick left running has ended
        }
        finally { rules.TaxInc = taxInc; }

        Assert.True(run.ProductMore?.production?.BatchId == "B1", screen.ToString());
        // The buying price of 100 with 5% VAT and prices shown with tax gives 100 × 1.05 = 105.
        Assert.Equal(105, run.ProductMore!.production.prePrd.Single(x => x.uid == "S" + tag).bp);
    }
}
