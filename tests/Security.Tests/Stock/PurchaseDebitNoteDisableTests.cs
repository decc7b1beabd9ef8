/*
 * Checks that disabling by number touches only the document of the given mode when a purchase and
 * a debit note share one number. The shared helper saves purchase N through InventoryVM, then
 * writes debit note N's return line and its bank refund directly by SQL. Each test disables one of
 * the two through PelbeVanInventoryHelper.DisablePurchase and reads inventory and acctransaction
 * back as a single string.
 */
using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;

namespace Security.Tests.PurchaseDebitNoteDisable;

/// <summary>Purchase: a purchase or a debit note disabled leaves the other of its number alone.</summary>
[Collection("db")]
public class PurchaseDebitNoteDisableTests
{
    /// <summary>
    /// The DbFixture parameter ties the class to the db collection's fixture; the value itself is
    /// not used.
    /// </summary>
    public PurchaseDebitNoteDisableTests(DbFixture db) { }

    [Fact]
    public async Task Purchase_disabled_leaves_the_refund_of_the_debit_note_of_its_number()
    {
        // no is the number both documents share, and bank is the account that the debit note's
        // refund credits.
        var (no, bank) = await PurchaseAndDebitNoteOfItsNumber();
        await PelbeVanInventoryHelper.DisablePurchase(no, "Purchase"); // Purchase Report: Disable on purchase N, Yes

        // The expected result is PurchaseReturn|0. The refund row keeps its PelbevanRef, and the
        // bank's summed debit_total in account_balance is 0, with COALESCE giving 0 when the bank
        // has no rows there.
        Assert.Equal("PurchaseReturn|0", await VmDb.Str("SELECT CONCAT(t.`PelbevanRef`, '|', COALESCE((SELECT SUM(`debit_total`) + 0 FROM `account_balance` WHERE `acc_id` = @b), 0)) FROM `acctransaction` t WHERE t.`AccountCr` = @b;", ("@b", bank)));
    }

    [Fact]
    public async Task Debit_note_disabled_from_its_list_leaves_the_purchase_of_its_number()
    {
        var (no, bank) = await PurchaseAndDebitNoteOfItsNumber();
        await PelbeVanInventoryHelper.DisablePurchase(no, "PurchaseReturn"); // debit note list: Delete on debit note N, Yes

        // The purchase line keeps its Ref and so gets an empty mark. The Return line is marked
        // Disable and so is the refund's PelbevanRef. GROUP_CONCAT orders by Mode, which puts
        // Purchase before Return.
        Assert.Equal("Purchase:,Return:Disable|Disable", await VmDb.Str("SELECT CONCAT(GROUP_CONCAT(CONCAT(`Mode`, ':', IF(`Ref` = 'Disable', 'Disable', '')) ORDER BY `Mode`), '|', (SELECT `PelbevanRef` FROM `acctransaction` WHERE `AccountCr` = @b)) FROM `inventory` WHERE `InvNo` = @no;", ("@no", no), ("@b", bank)));
    }

    private static async Task<(string no, string bank)> PurchaseAndDebitNoteOfItsNumber()
    {
        // Yes answers each confirmation the save raises. The returned recorder is printed if the
        // save fails.
        var screen = VmDb.Screen(ZendeRix.Constants.MessageBoxResult.Yes);
        // The inventory, general and settings helpers are replaced by proxies so that the save
        // runs without its desktop-side calls.
        PelbeVanInventoryHelper2.SetService(DispatchProxy.Create<IPelbeVanInventoryHelper, VM.ItemsMasterVMTests.Quiet>());
        PelbeVanHelper2.SetService(DispatchProxy.Create<IPelbeVanHelper1, VM.ItemsMasterVMTests.Quiet>());
        PelbeVanSettingsHelper2.SetService(DispatchProxy.Create<IPelbeVanSettingsHelper, StockJobs.PurchaseStockJobsTests.TempFolders>());
        await VmDb.Tables("invoiceno", "items", "supplier", "customer", "inventory", "itemvariant", "batches", "moredetails", "stock_available", "location", "acctransaction", "account_balance", "userlog", "accounts", "pelbevan_pref");
        SettingsModel._PelbevanSet.CounterPref = "";
        // One six-character tag keeps the item name, UID, supplier and bank distinct for each run.
        string tag = Guid.NewGuid().ToString("N")[..6], name = "Soap " + tag, uid = "P" + tag, bank = "B" + tag;
        // INSERT IGNORE makes sure an invoiceno row exists for numbering without failing when one
        // is already there.
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES (''); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`BuyingPrice`,`SellingPrice`,`SellingPriceWtax`,`MRP`,`moredetails`) VALUES (@u, @n, 'NOS', 20, 30, 30, 30, '{}');",
            new Dictionary<string, object?> { ["@u"] = uid, ["@n"] = name });
        await PelbeVanItemHelper.LoadItems();

        var buy = new InventoryVM { SupplierX = new SupplierModel.Supplier_model { SupplierId = "S" + tag, Supplier = "Acme " + tag } };
        buy.tempData.NameSearch = name; // purchase N: 5 at 20, saved
        // The item search fills in the background. The test waits for the item to appear before
        // picking it, and then waits for its loading to end.
        await VmDb.Until(() => Task.FromResult(buy.tempData.ListNameSearch?.Any(x => x.Name == name) == true));
        buy.ListItemMouseLeftButtonUpCommand.Execute(buy.tempData.ListNameSearch!.First(x => x.Name == name));
        await VmDb.Until(() => Task.FromResult(!buy.tempData.IsItemLoading));
        buy.tempData.PurchaseQty = 5;
        buy.tempData.PurchaseAmtUnit = 20;
        // The line is 5 at 20, which makes 100. OnTotalChanged recomputes the totals before the
        // save.
        await buy.AddToList(null!);
        buy.invMore.OnTotalChanged();
        Assert.True(await buy.SaveInventory(), screen.ToString());
        // The save chooses the number, so it is read back by the item's uid.
        string no = await VmDb.Str("SELECT `InvNo` FROM `inventory` WHERE `uid` = @u;", ("@u", uid));
        // The debit note is written as its own save would write it: a Return line of -2 at 20, and
        // a refund of 40 that credits the bank and debits supplier S plus the tag, both under
        // number N.
        await PelbeVanDb.MySQLWorkAsync( // debit note N: 2 returned, 40 refunded into the bank, as its save writes it
            "INSERT INTO `inventory` (`InvId`,`InvNo`,`Date`,`uid`,`Itemname`,`Qty`,`free`,`ItemBuyingPrice`,`Mode`,`Ref`,`moredetails`) VALUES (1, @no, NOW(), @u, @n, -2, 0, 20, 'Return', 'return', '{}'); " +
            "INSERT INTO `acctransaction` (`date`,`Reference`,`AccountCr`,`AccountDr`,`Particular`,`Type`,`Amount`,`ccc`,`PelbevanRef`,`chqdate`,`moredetails`) VALUES (CURDATE(), @no, @b, CONCAT('S', @t), '', 'Purchase', 40, '', 'PurchaseReturn', '', '{}');",
            new Dictionary<string, object?> { ["@no"] = no, ["@u"] = uid, ["@n"] = name, ["@b"] = bank, ["@t"] = tag });
        return (no, bank);
    }
}
