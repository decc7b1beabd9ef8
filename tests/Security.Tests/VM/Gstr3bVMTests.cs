/*
 * Checks the GSTR-3B figures for a month holding a single intrastate sale and a single purchase,
 * computed through ComputeCommand and read from vm.Return.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.VM.Finance;

namespace Security.Tests.VM;

/// <summary>The GST returns page works out GSTR-3B of a month: the tax of its sale as output, of its purchase as input credit.</summary>
[Collection("db")]
public class Gstr3bVMTests
{
    public Gstr3bVMTests(DbFixture db) { }

    [Fact]
    public async Task Month_with_a_sale_and_a_purchase_gives_their_tax()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("sales_items", "customer", "moredetails", "expence", "inventory", "journal", "accounts", "pelbevan_pref");
        // Six hex characters of a GUID make the invoice and purchase numbers unique to this run.
        string k = Guid.NewGuid().ToString("N")[..6];
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`InvoiceNo`,`Cosid`,`Item`,`ItemID`,`Qty`,`Price`,`Vat`,`IGST`,`CGST`,`SGST`,`TaxAmd`,`GTotal`,`invoicetype`,`BillStatus`,`Date`,`moredetails`) " +
            "VALUES (CONCAT(@k,'-1'),'','Drill','D1',2,500,18,0,9,9,180,1180,'Bill1','','2034-03-05','{}');" +
            "INSERT INTO `inventory` (`InvNo`,`uid`,`Qty`,`ItemBuyingPrice`,`Tax`,`Cess`,`intersate`,`free`,`itemDiscount`,`Mode`,`Ref`,`Date`,`DDate`,`SDate`,`mfg`,`exp`,`moredetails`) " +
            "VALUES (CONCAT(@k,'-P'),'D1',5,120,18,0,'0',0,0,'Purchase','','2034-03-10','2034-03-10','2034-03-10','2034-03-10','2034-03-10','{}');",
            new Dictionary<string, object?> { ["@k"] = k });

        // March 2034 holds both seeded dates: the sale on the 5th and the purchase on the 10th.
        var vm = new GstReturnsVM { MonthKey = "2034-03" };
        await vm.ComputeCommand.ExecuteAsync(null);

        Assert.NotNull(vm.Return);
        var o = vm.Return!.OutwardTaxable;
        // Sale: 2 × 500 = 1000 taxable, and 9% CGST plus 9% SGST give 90 each, with no IGST.
        Assert.Equal((1000d, 0d, 90d, 90d), (o.Taxable, o.Igst, o.Cgst, o.Sgst));
        var i = vm.Return.ItcPurchases;
        // Purchase: 5 × 120 = 600 at 18%, and with intersate '0' this splits into 54 CGST and 54
        // SGST.
        Assert.Equal((600d, 0d, 54d, 54d), (i.Taxable, i.Igst, i.Cgst, i.Sgst));
        // Net payable per head is output tax less input credit: 90 − 54 = 36.
        Assert.Equal((36d, 36d), (vm.Return.NetPayable.Cgst, vm.Return.NetPayable.Sgst));
        // Nothing said but the timing lines that earlier tests' background loads may still write.
        Assert.True(screen.Said.All(x => x.StartsWith("Startup profile")), screen.ToString());
    }
}
