/*
 * Saves goods receipts through PelbeVanInventoryHelper.SaveGoodsReceipt and checks both the
 * receipt rows and the item's running stock. Receipt builds a one-line receipt dated today for a
 * given item uid and quantity. The test saves two receipts for the same fresh uid, so stock must
 * accumulate (4, then 4 + 3 = 7) and each save must take its own receipt number.
 */
using Security.Tests.Db;
using Security.Tests.Setup;
using ZendeRix.Constants;
using ZendeRix.cs;
using static ZendeRix.Models.InvetoryModel;

namespace Security.Tests.Cs;

/// <summary>A goods receipt saved through PelbeVanInventoryHelper (as the GRN screen saves it) books its stock.</summary>
[Collection("db")]
public class PurchaseStockTests
{
    /// <summary>
    /// The uid is both the item on the line and the key later used to find its goodsreceipt and
    /// stock_available rows.
    /// </summary>
    private static InvetoryList Receipt(string uid, double qty)
    {
        var grn = new InvetoryList { Date = DateTime.Today };
        grn.Data.Add(new InvetoryItem { uid = uid, NewItemname = "Rice 5kg", UpdatedQty = qty });
        return grn;
    }

    [Fact]
    public async Task Goods_receipt_takes_the_next_number_and_adds_its_qty_to_stock()
    {
        var screen = new Schema.Recorder();
        MessageBox2.SetService(screen);
        await Schema.Tables("invoiceno", "goodsreceipt", "moredetails", "stock_available", "userlog", "lpo");
        await PelbeVanDb.MySQLWorkAsync("INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        string uid = "G" + Guid.NewGuid().ToString("N")[..8];
        var p = new Dictionary<string, object?> { ["@u"] = uid };
        // The number is read before the save so the expected receipt number can be built from it
        // with the prefix and suffix.
        string next = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.goodsreceipt);

        Assert.True(await PelbeVanInventoryHelper.SaveGoodsReceipt(Receipt(uid, 4)), string.Join(" | ", screen.Errors));

        string no = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.goodsreceipt, next);
        Assert.Equal(no + "|Rice 5kg|4", await PelbeVanDb.MySQLStringAsync("SELECT CONCAT(`InvNo`, '|', `Itemname`, '|', `Qty`) FROM `goodsreceipt` WHERE `uid` = @u;", p));
        Assert.Equal("4", await PelbeVanDb.MySQLStringAsync("SELECT `stock_actual` FROM `stock_available` WHERE `uid` = @u;", p));

        // A second receipt of the same item adds to the stock row, it does not overwrite it.
        Assert.True(await PelbeVanInventoryHelper.SaveGoodsReceipt(Receipt(uid, 3)), string.Join(" | ", screen.Errors));
        Assert.Equal("7", await PelbeVanDb.MySQLStringAsync("SELECT `stock_actual` FROM `stock_available` WHERE `uid` = @u;", p));
        // Two distinct numbers show that the second save took a new receipt number instead of
        // reusing the first.
        Assert.Equal("2", await PelbeVanDb.MySQLStringAsync("SELECT COUNT(DISTINCT `InvNo`) FROM `goodsreceipt` WHERE `uid` = @u;", p));
    }
}
