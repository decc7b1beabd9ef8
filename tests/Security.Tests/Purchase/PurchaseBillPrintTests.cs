/*
 * Stores two purchase lines under a fresh invoice number, loads them with
 * LoadPurchaseBillPrintDataAsync and checks the results. It checks each line's tax in Dt1 and the
 * SGST, CGST and IGST totals in Dt2.
 */
using System.Globalization;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;

namespace Security.Tests.Purchase;

/// <summary>What the printed purchase bill shows for its lines and GST totals.</summary>
[Collection("db")]
public class PurchaseBillPrintTests
{
    public PurchaseBillPrintTests(DbFixture db) { }

    /// <summary>
    /// Rounds to 2 decimals with the invariant culture, so 16.2 prints the same on any locale.
    /// </summary>
    static double Num(object v) => Math.Round(Convert.ToDouble(v, CultureInfo.InvariantCulture), 2);

    [Fact]
    public async Task Purchase_bill_prints_each_lines_tax_and_the_gst_totals_of_lines_at_different_rates()
    {
        VmDb.Screen();
        await VmDb.Tables("inventory", "items", "moredetails", "supplier");
        string inv = "PB" + Guid.NewGuid().ToString("N")[..8];
        // Intrastate bill: 2 x 100 at 5% (tax 10) and 2 x 50 less 10 discount at 18% (tax 16.20).
        const string cols = "(`uid`,`Date`,`Itemname`,`ItemBuyingPrice`,`Qty`,`TotalPrice`,`InvNo`,`DDate`,`SDate`,`intersate`,`Tax`,`mfg`,`exp`,`itemDiscount`,`free`,`moredetails`)";
        // TotalPrice is the taxed line total: 200 + 10 = 210 for Rice, and 90 + 16.2 = 106.2 for
        // Oil.
        await PelbeVanDb.MySQLWorkAsync(
            $"INSERT INTO `inventory` {cols} VALUES ('PB-A', NOW(), 'Rice', 100, 2, 210, @i, CURDATE(), CURDATE(), '0', 5, CURDATE(), CURDATE(), 0, 0, '{{}}'); " +
            $"INSERT INTO `inventory` {cols} VALUES ('PB-B', NOW(), 'Oil', 50, 2, 106.2, @i, CURDATE(), CURDATE(), '0', 18, CURDATE(), CURDATE(), 10, 0, '{{}}');",
            new Dictionary<string, object?> { ["@i"] = inv });

        var bill = await PrintBulid.LoadPurchaseBillPrintDataAsync("Inventory", inv);

        Assert.NotNull(bill);
        // Sorting by item name fixes the joined order as Oil before Rice.
        var lines = bill!.Dt1.Rows.Cast<System.Data.DataRow>().OrderBy(r => r["Itemname"].ToString());
        Assert.Equal("Oil 16.2|Rice 10", string.Join("|", lines.Select(r => $"{r["Itemname"]} {Num(r["TaxAmt"])}")));
        // 26.20 tax in all, rounded to 26 and split in halves.
        var totals = bill.Dt2.Rows[0];
        // IGST is 0 because both rows are stored with intersate '0'.
        Assert.Equal("13|13|0", $"{Num(totals["TotalSGST"])}|{Num(totals["TotalCGST"])}|{Num(totals["TotalIGST"])}");
    }
}
