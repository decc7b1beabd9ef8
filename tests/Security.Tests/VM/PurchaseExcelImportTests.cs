/*
 * Writes an .xlsx with ClosedXML and installs Picker as the helper service, so the file dialog
 * returns that file. It then runs InventoryVM's import handler and checks what lands in the cart.
 * A name found among the items becomes that item's line. An unknown name gets a temporary UID
 * taken from the itemuid counter. A sheet with no item-name column adds nothing and says so.
 */
using System.Reflection;
using ClosedXML.Excel;
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

namespace Security.Tests.VM;

/// <summary>Excel import: items read from an .xlsx into the purchase cart, as the purchase screen's import button does.</summary>
[Collection("db")]
public class PurchaseExcelImportTests
{
    public PurchaseExcelImportTests(DbFixture db) { }

    /// <summary>The desktop side's file picker: it picks the file named here; everything else does nothing.</summary>
    public class Picker : ItemsMasterVMTests.Quiet
    {
        /// <summary>
        /// Static, so the proxy instance created by DispatchProxy reads the path the test sets
        /// before each import.
        /// </summary>
        public static string File = "";
        protected override object? Invoke(MethodInfo? m, object?[]? a)
            => m!.Name == "OpenOpenFileDialog" ? Task.FromResult((File, File)) : base.Invoke(m, a);
    }

    [Fact]
    public async Task Rows_of_the_sheet_join_the_cart_known_names_as_their_item_new_ones_under_fresh_uids()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "items", "supplier", "location", "stock_available");
        SettingsModel._PelbevanSet.CounterPref = "";
        string known = "Rice " + Guid.NewGuid().ToString("N")[..6], fresh = "Oil " + Guid.NewGuid().ToString("N")[..6];
        // invoiceno is emptied and reseeded with itemuid 8000, so the next new item's UID is built
        // from 8001.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`itemuid`) VALUES ('', 8000); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`SellingPrice`,`moredetails`) VALUES ('I-77', @k, 'KG', 60, '{}');",
            new Dictionary<string, object?> { ["@k"] = known });
        await PelbeVanItemHelper.LoadItems();

        Picker.File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Purchase");
            ws.Cell(1, 1).Value = "Item Name"; ws.Cell(1, 2).Value = "Qty"; ws.Cell(1, 3).Value = "Purchase price"; ws.Cell(1, 4).Value = "Unit";
            // The known item's row gives qty 5 at price 48 and no unit.
            ws.Cell(2, 1).Value = known; ws.Cell(2, 2).Value = 5; ws.Cell(2, 3).Value = 48;
            // Row 3 is left empty. This row has no Qty, which the import counts as 1.
            ws.Cell(4, 1).Value = fresh; ws.Cell(4, 3).Value = 120; ws.Cell(4, 4).Value = "ltr";
            ws.Cell(5, 1).Value = "=A2"; // a formula and no UID: not a row to import
            wb.SaveAs(Picker.File);
        }
        // From here every IPelbeVanHelper1 call goes to Picker.
        PelbeVanHelper2.SetService(DispatchProxy.Create<IPelbeVanHelper1, Picker>());

        var vm = new InventoryVM();
        await VmDb.Run(vm, "OnImportPurchaseClicked", null); // ImportPurchaseCommand
        // The file is deleted once the import has read it.
        File.Delete(Picker.File);

        // Only the known and the new item count; the empty row and the formula row add nothing.
        Assert.Contains("Added 2 item(s) to purchase cart.", screen.Said);
        var rows = vm.Data.ToList();
        Assert.Equal(2, rows.Count);
        var k = rows.Single(r => r.NameSearch == known);
        Assert.False(k.IsNewItem);
        // Matched by name to the existing I-77 item rather than created.
        Assert.Equal("I-77", k.Item.UID);
        Assert.Equal((5d, 48d), (k.PurchaseQty, k.PurchaseAmtUnit));
        // The new item: a UID of the item series, held as temporary until the purchase saves it; no qty counts as 1.
        var f = rows.Single(r => r.NameSearch == fresh);
        Assert.True(f.IsNewItem && f.Item.IsTempUID);
        // 8000 + 1 = 8001, with the item-UID prefix and suffix applied the way the application
        // does it.
        Assert.Equal(ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(ZendeRix.Constants.VoucherRefMode.itemuid, "8001"), f.Item.UID);
        Assert.Equal((1d, 120d), (f.PurchaseQty, f.PurchaseAmtUnit));
    }

    [Fact]
    public async Task Sheet_without_an_item_name_column_adds_nothing_and_says_so()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("items", "supplier");
        Picker.File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Purchase");
            // The first column is headed Product rather than Item Name, so no name column is
            // found.
            ws.Cell(1, 1).Value = "Product"; ws.Cell(1, 2).Value = "Qty";
            ws.Cell(2, 1).Value = "Salt"; ws.Cell(2, 2).Value = 3;
            wb.SaveAs(Picker.File);
        }
        PelbeVanHelper2.SetService(DispatchProxy.Create<IPelbeVanHelper1, Picker>());

        var vm = new InventoryVM();
        await VmDb.Run(vm, "OnImportPurchaseClicked", null);
        File.Delete(Picker.File);

        Assert.Contains("No valid rows found in the Excel file.", screen.Said);
        Assert.Empty(vm.Data);
    }
}
