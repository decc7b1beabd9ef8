/*
 * Drives the sales-return payment card, UCReturnPayVM, over an InvoiceMainDatas set to
 * BillMode.Return, with its tables created from the embedded schema through VmDb.Tables. Each case
 * adds return lines, calls inputchenge and builds the card. It then checks which settlement the
 * card offers: payback, wallet or a split of both. Where a case saves through the RtnSaveClick
 * handler, it reads the stored rows back by the return's number. Cases that save first reset the
 * invoiceno row and CounterPref, so the return number they take is known in advance.
 */
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.VM;

/// <summary>Sales return: the return's payment card (UCReturnPayVM) saves the return.</summary>
[Collection("db")]
public class SalesReturnVMTests
{
    /// <summary>
    /// The fixture is only taken, not kept; the db collection shares it, so these cases do not run
    /// beside the other database cases.
    /// </summary>
    public SalesReturnVMTests(DbFixture db) { }

    [Fact]
    public async Task Return_naming_no_bill_is_paid_back_and_saved_under_the_return_series()
    {
        var screen = VmDb.Screen();
        // Tables that already exist are kept, so rows from other cases may be present; the later
        // queries filter by this return's number.
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard");
        SettingsModel._PelbevanSet.CounterPref = "";
        // ReturnNo starts at 7; the save advances it to 8 and names the return from 8.
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`ReturnNo`) VALUES ('', 7);");

        var inv = new InvoiceMainDatas(SalesWindowType.SalesReturn) { BillMode = BillMode.Return };
        inv.Data.Add(new InvoiceData { uid = "1001", Name = "Blue pen", Code = "P1", qty = 1, price = 10, isReturn = true });
        inv.inputchenge();
        var done = new StringContentBoolValueModel { Value = false };
        var vm = new UCReturnPayVM(inv, done);
        // No customer to hold a credit: the money can only be paid back, all of it.
        Assert.True(vm.IsPaybackSelected);
        Assert.False(vm.CanSelectWallet);
        // One line of quantity 1 at price 10 gives 10 to pay back.
        Assert.Equal(10, vm.RefundNowAmount);

        await VmDb.Run(vm, "RtnSaveClick"); // RtnSaveBtn

        // The recorded messages become the failure text, so a refused save shows its reason.
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        Assert.True(done.Value);
        // The money goes back out of the till (cash account 0).
        Assert.Equal("0|10|ReturnInvoice|Cash", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`AccountDr`, '|', `Amount`, '|', `Type`, '|', `ccc`)) FROM `acctransaction` WHERE `Reference` = @no;", ("@no", inv.InvoiceNo)));
        Assert.Equal("8", await VmDb.Str("SELECT `ReturnNo` FROM `invoiceno` WHERE `global_pref` = '';"));
        Assert.Equal(ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.ReturnNo, "8"), inv.InvoiceNo);
        // A return row carries the quantity taken back as a negative sale.
        Assert.Equal("Return|Blue pen|-1", await VmDb.Str(
            "SELECT CONCAT(`invoicetype`, '|', `Item`, '|', `Qty`) FROM `sales_items` WHERE `InvoiceNo` = @no;", ("@no", inv.InvoiceNo)));
    }

    [Fact]
    public async Task Return_against_a_part_paid_bill_pays_back_only_what_was_paid_and_credits_the_rest()
    {
        VmDb.Screen();
        await VmDb.Tables("sales_items", "acctransaction", "moredetails", "accounts");
        // A fresh bill number per run keeps rows left by earlier runs from matching this bill.
        string bill = "PP-" + Guid.NewGuid().ToString("N")[..6];
        // A bill of 100 of which 60 was taken in cash.
        await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`invoicetype`,`moredetails`) VALUES ('1002','Kettle',1,100,100,CURDATE(),@b,'Bill1','{}');" +
            "INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`,`Amount`,`date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('0','C9',60,CURDATE(),'Cash',@b,'Invoice','Invoice','{}','Sales');",
            new Dictionary<string, object?> { ["@b"] = bill });

        var inv = new InvoiceMainDatas(SalesWindowType.SalesReturn) { BillMode = BillMode.Return };
        // C9 is the customer charged in the seeded cash entry.
        inv.Customerx.cosid = "C9";
        inv.Orderx.PrevInvno = bill;
        inv.Data.Add(new InvoiceData { uid = "1002", Name = "Kettle", Code = "K1", qty = 1, price = 100, isReturn = true });
        inv.inputchenge();
        var vm = new UCReturnPayVM(inv, new StringContentBoolValueModel());
        // The amount already paid on the bill is resolved without being awaited, so the split is
        // read only after this flag is set.
        await VmDb.Until(() => Task.FromResult(inv.ReturnPrevPaidResolved));

        // A customer is there to hold a credit, so wallet is the default; the cashier picks payback.
        Assert.True(vm.IsWalletSelected);
        vm.IsPaybackSelected = true;
        Assert.Equal(60, vm.RefundNowAmount);
        // 100 returned, less 60 paid back, leaves 40 as credit.
        Assert.Equal(40, vm.WalletCreditAmount);
        Assert.True(vm.IsSplitSettlement);
    }

    [Fact]
    public async Task Return_kept_in_the_customers_wallet_pays_nothing_out_and_is_settled()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`ReturnNo`) VALUES ('', 20);");
        var inv = new InvoiceMainDatas(SalesWindowType.SalesReturn) { BillMode = BillMode.Return };
        // A customer id lets the credit go to the wallet.
        inv.Customerx.cosid = "C7";
        inv.Customerx.cosname = "Nila";
        inv.Data.Add(new InvoiceData { uid = "1003", Name = "Mug", Code = "M1", qty = 2, price = 25, isReturn = true });
        inv.inputchenge();
        var vm = new UCReturnPayVM(inv, new StringContentBoolValueModel());
        // With a customer and no organisation rule, the credit stays on the customer's account.
        Assert.True(vm.IsWalletSelected);
        // Two items at 25 make 50, all of it held as credit and none paid out.
        Assert.Equal(0, vm.RefundNowAmount);
        Assert.Equal(50, vm.WalletCreditAmount);

        await VmDb.Run(vm, "RtnSaveClick");
        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        Assert.Equal("paid|C7|-50", await VmDb.Str(
            "SELECT GROUP_CONCAT(CONCAT(`BillStatus`, '|', `Cosid`, '|', `GTotal`)) FROM `sales_items` WHERE `InvoiceNo` = @no;", ("@no", inv.InvoiceNo)));
        // With nothing paid out, no account entry carries this return's number.
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `acctransaction` WHERE `Reference` = @no;", ("@no", inv.InvoiceNo)));
    }
}
