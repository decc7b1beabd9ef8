using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.More;

namespace Security.Tests.Print;

/// <summary>The barcode print page searches the items though no other screen has loaded them yet.</summary>
[Collection("db")]
public class BarcodePrintAfterLoginTests
{
    public BarcodePrintAfterLoginTests(DbFixture db) { }

    [Fact]
    public async Task Barcode_print_finds_an_item_right_after_login()
    {
        VmDb.Screen();
        await VmDb.Tables("items");
        string name = "Soap " + Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`SellingPrice`,`moredetails`) VALUES ('B-30', @n, 'NOS', 25, '{}');",
            new Dictionary<string, object?> { ["@n"] = name });
        // Right after login nothing has loaded the items of the session yet.
        ItemsModel._itemList.Dispose();

        var page = new BarcodePrintVM();   // what the barcode print page (vmBarcode1) binds
        await page.Search(name);           // the search box's text (SearchText) runs this

        var found = Assert.Single(page.SearchResults);
        Assert.Equal("B-30", found.UID);
        Assert.Same(found, page.SelectedItem);
    }
}
