using System.Globalization;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;

namespace Security.Tests.StockDelta;

/// <summary>The live stock table takes each saved bill's stock change as it is.</summary>
[Collection("db")]
public class StockDeltaTests
{
    public StockDeltaTests(DbFixture db) { }

    [Fact]
    public async Task Fractional_stock_change_on_a_comma_decimal_pc_is_stored_as_it_is()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("stock_available");
        string uid = "K" + Guid.NewGuid().ToString("N")[..6];
        var (culture, uiCulture) = (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("de-DE"); // a PC that writes 1,5
        try
        {
            // 1.5 kg sold: the bill's save hands the change to the live stock table
            await PelbeVanItemHelper.UpdateStockAvailable(new List<StockAvailableModel>
            {
                new() { UID = uid, Loc_id = "", Variant_id = "", Batch_id = "", Stock_in = 0, Stock_out = 1.5 },
            });
        }
        finally
        {
            (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (culture, uiCulture);
        }

        Assert.True("0|1.5" == await VmDb.Str("SELECT CONCAT(`stock_in` + 0, '|', `stock_out` + 0) FROM `stock_available` WHERE `uid` = @u;", ("@u", uid)), screen.ToString());
    }
}
