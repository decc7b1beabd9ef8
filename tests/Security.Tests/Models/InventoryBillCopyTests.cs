/*
 * Checks that copying an inventory bill with ShallowCopy leaves both bills holding the same two
 * lines.
 */
using ZendeRix.Models;

namespace Security.Tests.Models;

public class InventoryBillCopyTests
{
    [Fact]
    public void CopyOfABillKeepsTheLinesOnBothAndOwnsItsList()
    {
        var bill = new InvetoryModel.InvetoryMore();
        bill.Data.Add(new InvetoryModel.InvetoryItem { Qty = 2 });
        bill.Data.Add(new InvetoryModel.InvetoryItem { Qty = 3 });

        var copy = bill.ShallowCopy();

        Assert.Equal(2, bill.Data.Count);
        Assert.Equal(new[] { 2d, 3d }, copy.Data.Select(x => x.Qty));
        // The copy's own list means changing lines on it leaves the original's count alone.
        Assert.NotSame(bill.Data, copy.Data);
    }
}
