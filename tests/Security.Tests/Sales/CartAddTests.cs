/*
 * The bill's two add paths, InvoiceDataToList and AddingTable, are run through the same cases by
 * way of the Adds array. Each case puts an existing line in inv.Data and a newly scanned line in
 * _InvoiceData. It expects the add to return false and the existing line's quantity to stay as it
 * was. Both paths must keep the same rules, so a change to one needs the same change in the other.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace Security.Tests.Sales;

/// <summary>A scanned line put on the bill (the item box's add, and AddingTable) next to lines already in the cart.</summary>
[Collection("db")]
public class CartAddTests
{
    public CartAddTests(DbFixture db) { }

    /// <summary>
    /// Both entries have the same signature, so each case runs once per path.
    /// </summary>
    private static readonly Func<InvoiceMainDatas, Task<bool>>[] Adds = { PelbeVanInvoiceHelper.InvoiceDataToList, PelbeVanInvoiceHelper.AddingTable };

    [Fact]
    public async Task A_multi_code_code_already_in_the_cart_is_not_added_again()
    {
        VmDb.Screen();
        // A1 matches the existing line's VCode, although its stored Code has a trailing space. B2
        // matches only through VCodeList. Both must be refused.
        foreach (var add in Adds)
            foreach (var code in new[] { "A1", "B2" })
            {
                var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
                var line = new InvoiceData { uid = "4501", Name = "Shirt", Code = "A1 ", qty = 2, price = 10 }; // A1 stored with a space, B2 merged in later
                line.moreDetails.MultiCode = true;
                line.moreDetails.VCode = "A1";
                line.moreDetails.VCodeList.Add("B2");
                inv.Data.Add(line);
                inv._InvoiceData = new InvoiceData { uid = "4501", Name = "Shirt", Code = code, qty = 1, price = 10 };
                inv._InvoiceData.moreDetails.MultiCode = true;
                inv._InvoiceData.moreDetails.VCode = code;

                // The code is passed as the message, so a failure shows which of A1 or B2 slipped
                // through.
                Assert.False(await add(inv), code);
                Assert.Equal(2, line.qty);
            }
    }

    [Fact]
    public async Task A_cart_line_with_bundle_0_counts_its_quantity_against_the_stock()
    {
        VmDb.Screen();
        var set = SettingsModel._PelbevanSet;
        bool outOfStock = set.outofstock;
        // Turning outofstock on makes the add check stock. The old value is restored in finally
        // because SettingsModel is static and shared by every test.
        set.outofstock = true;
        try
        {
            foreach (var add in Adds)
            {
                var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
                // Bundle 0 on the cart line must not make its 5 units count as nothing against the
                // stock.
                inv.Data.Add(new InvoiceData { uid = "4502", Name = "Rope", Code = "RP", qty = 5, price = 10, Bundle = 0 }); // a loaded line stored with Bundle 0
                // The scan brings stock 5. With 5 already in the cart, one more would make 6,
                // which is over the stock, so the add must fail.
                inv._InvoiceData = new InvoiceData { uid = "4502", Name = "Rope", Code = "RP", qty = 1, price = 10, stock = 5 };

                Assert.False(await add(inv)); // all 5 in stock are already in the cart
                Assert.Equal(5, inv.Data[0].qty);
            }
        }
        finally
        {
            set.outofstock = outOfStock;
        }
    }
}
