using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Sales;

namespace Security.Tests.Sales;

/// <summary>The bill discount dialog keeps a limited user within the discount limit.</summary>
[Collection("db")]
public class SalesDiscountLimitTests
{
    public SalesDiscountLimitTests(DbFixture db) { }

    [Fact]
    public void Step_buttons_stop_at_the_users_discount_limit()
    {
        var sales = PelbevanPref._accessLimit.sales;
        bool wasLimited = sales.salesDiscount;
        var oldLimit = sales.discountLimit;
        try
        {
            sales.salesDiscount = true; // this user may give at most 10%
            sales.discountLimit = 10;
            var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
            inv.Data.Add(new InvoiceData { uid = "D501", Name = "Kettle", Code = "K1", qty = 1, price = 100 });
            inv.inputchenge();
            var vm = new SalesDiscountVM(inv, true);

            for (int i = 0; i < 15; i++)
                vm.DiscountSuffixStepCommand.Execute("1,1"); // the + button on the discount without tax

            Assert.Equal(10, inv.DiscountWithoutTax);
        }
        finally
        {
            sales.salesDiscount = wasLimited;
            sales.discountLimit = oldLimit;
        }
    }
}
