/*
 * Checks that a production line's quality-check status decides what stock it posts. Status strings
 * are normalized first, and a line's effective and damaged quantities come from its total, its
 * approved quantity and its status.
 */
using ZendeRix.VM.Stock;

namespace Security.Tests.VM;

public class PostProductionLineVMTests
{
    [Fact]
    public void QualityCheckDecidesWhatStockIsPostedAndWhatIsDamaged()
    {
        // Only approved and partly approved runs post stock; "Not Approved" is a rejection.
        Assert.True(PostProductionLineVM.ShouldPostStock("approved"));
        Assert.False(PostProductionLineVM.ShouldPostStock(PostProductionLineVM.NormalizeStatus("not approved")));
        Assert.Equal(PostProductionLineVM.StatusNotVerified, PostProductionLineVM.NormalizeStatus(" "));

        var line = new PostProductionLineVM(new PostProductionVM())
        {
            TotalQty = 10,
            ApprovedQty = 7.5,
            QualityCheckStatus = PostProductionLineVM.StatusPartial,
        };
        // With partial approval, 7.5 of 10 posts as stock and the remaining 10 - 7.5 = 2.5 counts
        // as damage.
        Assert.Equal(7.5, line.EffectiveQty);
        Assert.Equal(2.5, line.DamageQty);

        line.QualityCheckStatus = PostProductionLineVM.StatusRejected;
        // Once the status is Rejected nothing posts, and the whole 10 becomes damage.
        Assert.Equal(0, line.EffectiveQty);
        Assert.Equal(10, line.DamageQty);
    }
}
