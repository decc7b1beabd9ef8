using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;

namespace Security.Tests.Print;

/// <summary>The stock transfer slip's lines and totals, as PrintStockTransferBill loads them.</summary>
[Collection("db")]
public class StockTransferPrintTests
{
    public StockTransferPrintTests(DbFixture db) { }

    [Fact]
    public async Task Slip_from_another_transfer_table_totals_its_own_lines()
    {
        VmDb.Screen();
        await VmDb.Tables("items", "moredetails", "stocktransfer");
        string tag = "ST" + Guid.NewGuid().ToString("N")[..6];
        // A table of the same shape as stocktransfer (a kept copy) holds the transfer.
        Assert.True(await PelbeVanDb.MySQLWorkAsync("CREATE TABLE IF NOT EXISTS `stocktransfer_kept` LIKE `stocktransfer`; " +
            "INSERT INTO `stocktransfer_kept` (`uid`,`itemname`,`quantity`,`transferdate`,`totalprice`,`inout`,`transferid`,`BPrice`,`moredetails`) " +
            "VALUES ('K1','Cement',3,CURDATE(),'30','Out',@t,'10','{}');", new Dictionary<string, object?> { ["@t"] = tag }));

        var data = await PrintBulid.LoadStockTransferPrintDataAsync("stocktransfer_kept", tag);

        Assert.Single(data!.Dt1.Rows);
        Assert.Equal(("3", "30"), (data.Dt2.Rows[0]["TQty"].ToString(), data.Dt2.Rows[0]["TPrice"].ToString()));
    }
}
