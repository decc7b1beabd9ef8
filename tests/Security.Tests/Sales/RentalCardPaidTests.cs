/*
 * Saves a rental bill paid by card through the trading save command. It then reads the bill back
 * through the rental return view model and the rental out list. The card settlement is set after
 * the default payment method and balance are calculated, so the save sees card. The checks follow
 * that payment through: the invoice posting's credit account, no outstanding amount on the return
 * panel, and the paid flag in the out list.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Sales;
using static ZendeRix.Models.ItemsModel;

namespace Security.Tests.Sales;

/// <summary>A rental bill settled by card counts as paid in the rental return and the rental out list.</summary>
[Collection("db")]
public class RentalCardPaidTests
{
    public RentalCardPaidTests(DbFixture db) { }

    [Fact]
    public async Task Rental_paid_by_card_is_not_charged_again_on_return()
    {
        var screen = VmDb.Screen(MessageBoxResult.Yes);
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "orders", "estimate", "customer", "accounts", "customerpoint", "items");
        SettingsModel._PelbevanSet.CounterPref = "C50";
        PelbevanPref._accessLimit.sales.invPay = true;
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno` WHERE `global_pref`='C50'; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`,`ReturnNo`,`InvoiceNoc`) VALUES ('C50', 5000, 5050, 5000);" +
            "INSERT IGNORE INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('TN-50','Asha Sounds','9000000050',CURRENT_DATE,CURRENT_DATE,'{}');" +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`SellingPrice`,`porc`,`moredetails`) VALUES ('T5001','Speaker','NOS',300,'Rental','{}');");
        await PelbeVanInvoiceHelper.LoadAllCustomer();
        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        await PelbeVanInvoiceHelper.SelectCustomer(inv, "TN-50");
        inv._InvoiceData.qty = 1;
        await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, false, new ItemsMain { UID = "T5001", Name = "Speaker", code = "T5001", SellingPrice = 300, porc = ItemsType.Rental });
        await PelbeVanInvoiceHelper.InvoiceDataToList(inv);
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();
        // Switching to card after CalcTotalBalance keeps the default method from being the one
        // saved.
        inv.invPay.XCash = false; // settled by card
        inv.invPay.XCard = true;
        inv.invPay.PaymentMethod = inv.invPay.ccc = "Card";
        inv.TradeSaveBtn.Execute(null);
        await VmDb.Until(() => Task.FromResult(inv.InvoiceSaveSuccess));
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        // GROUP_CONCAT yields the single expected value only when the bill has exactly one Invoice
        // posting, because a second row would add a comma and another account.
        Assert.Equal("-2", await VmDb.Str("SELECT GROUP_CONCAT(`AccountCr`) FROM `acctransaction` WHERE `Reference` = @no AND `Type` = 'Invoice';", ("@no", inv.InvoiceNo)));

        var ret = new RentalReturnVM(inv.InvoiceNo); // Mark Returned's return panel
        await ret.LoadAsync();
        // The return panel's total equals the bill total and nothing is outstanding, so no second
        // charge is asked for on return.
        Assert.Equal(inv.totalSumRound, ret.InvoiceTotal);
        Assert.Equal(0, ret.Outstanding);

        var outList = new RentalOutListVM { FromDate = null };
        await VmDb.Until(() => Task.FromResult(!outList.IsLoading));
        // Loading again after the first load ends makes the rows include the bill just saved.
        await outList.LoadAsync();
        Assert.True(outList.Rows.Single(r => r.InvoiceNo == inv.InvoiceNo).IsPaid);
    }
}
