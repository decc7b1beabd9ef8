using ZendeRix.Constants;
using ZendeRix.Models.SalesModel;

namespace Security.Tests.Models;

/// <summary>
/// How a bill's payment is split: what is left after the advance and further payments goes on
/// the chosen method; a wallet pays only what it can spend; a split leaves the rest due.
/// </summary>
public class InvoicePaymentTests
{
    [Theory]
    [InlineData(PaymentType.Cash)]
    [InlineData(PaymentType.Card)]
    [InlineData(PaymentType.UPI)]
    [InlineData(PaymentType.Bank)]
    [InlineData(PaymentType.Due)]
    public void RemainderAfterAdvanceAndExtraPaymentGoesOnTheChosenMethod(PaymentType method)
    {
        var pay = new InvPaymentModel { invTotal = 500, TAdv = 100 };
        pay.AddaddPay(new AdditionalPayment { amt = 50, ccc = "Card" });

        pay.MakeSureOnlyOneSelected(method);

        double expected = 350;
        Assert.Equal(method == PaymentType.Cash ? expected : 0, pay.TCash, 9);
        Assert.Equal(method == PaymentType.Card ? expected : 0, pay.TCard, 9);
        Assert.Equal(method == PaymentType.UPI ? expected : 0, pay.TUPI, 9);
        Assert.Equal(method == PaymentType.Bank ? expected : 0, pay.TBank, 9);
        Assert.Equal(method == PaymentType.Due ? expected : 0, pay.TDue, 9);
        Assert.Equal(0, pay.TBal, 9);
        // Only the chosen method stays selected.
        Assert.Equal(1, new[] { pay.XCash, pay.XCard, pay.XUPI, pay.XBank, pay.XDue, pay.XWallet, pay.XPart }.Count(x => x));
    }

    [Fact]
    public void WalletPaysOnlyWhatItCanSpendAndTheRestStaysOwed()
    {
        var pay = new InvPaymentModel { invTotal = 300, spendableWallet = 120 };
        pay.MakeSureOnlyOneSelected(PaymentType.Wallet);
        Assert.Equal(120, pay.TWallet, 9);
        Assert.Equal(180, pay.TBal, 9);

        // A wallet worth more than the bill pays the bill and no more.
        pay.spendableWallet = 1000;
        pay.CalcTotalBalance();
        Assert.Equal(300, pay.TWallet, 9);
        Assert.Equal(0, pay.TBal, 9);
    }

    [Fact]
    public void SplitKeepsEnteredAmountsAndLeavesTheRestDueOnlyWhenAsked()
    {
        var pay = new InvPaymentModel { invTotal = 1000 };
        pay.MakeSureOnlyOneSelected(PaymentType.Part);
        pay.TCash = 300;
        pay.TCard = 200;

        pay.CalcTotalBalance();
        Assert.Equal(0, pay.TDue, 9);
        Assert.Equal(500, pay.TBal, 9);

        pay.UsePartDue = true;
        pay.CalcTotalBalance();
        Assert.Equal(500, pay.TDue, 9);
        Assert.Equal(0, pay.TBal, 9);
        Assert.Equal(300, pay.TCash, 9);
    }

    [Fact]
    public void CashBeyondTheCashPartIsHandedBack()
    {
        var pay = new InvPaymentModel { invTotal = 87.5 };
        pay.MakeSureOnlyOneSelected(PaymentType.Cash);
        pay.cash = 100;
        Assert.Equal(12.5, pay.ChangeToReturn, 9);
        pay.cash = 50;
        Assert.Equal(0, pay.ChangeToReturn, 9);
    }
}
