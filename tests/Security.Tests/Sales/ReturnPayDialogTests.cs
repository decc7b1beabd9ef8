/*
 * Builds a sales return of bill 7 in the return window, where a return numbered 7 already exists
 * with its own roundoff posting. It checks the previous-paid text that the return pay dialog works
 * out. Private window commands are called through reflection in the screen's order: search the
 * bill, wait for its line and customer, add all, then open the dialog and wait for its lookup to
 * resolve.
 */
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace Security.Tests.ReturnPayDialog;

/// <summary>The sales return pay dialog leaves a return of the bill's number out of what the bill was paid.</summary>
[Collection("db")]
public class ReturnPayDialogTests
{
    public ReturnPayDialogTests(DbFixture db) { }

    [Fact]
    public async Task The_return_pay_dialog_shows_no_roundoff_of_a_return_of_the_bills_number()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard", "stock_available", "userlog",
            "customer", "accounts", "account_balance", "customerpoint", "pelbevan_pref", "items");
        SettingsModel._PelbevanSet.CounterPref = "";
        // Ravi's unpaid credit bill 7 (60, no roundoff); Meena's return 7 with its roundoff of 0.40.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`DueDate`,`openingDate`,`moredetails`) VALUES ('RV-38','Ravi','9000000038',CURRENT_DATE,CURRENT_DATE,'{}'), ('MN-38','Meena','9000000039',CURRENT_DATE,CURRENT_DATE,'{}');" +
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`InvoiceNo1`,`invoicetype`,`invvid`,`BillStatus`,`Cosid`,`ccc`,`Ref`,`moredetails`) VALUES " +
            "('4','Vase',-1,25,-25,CURDATE(),'7',7,'Return',74,'paid','MN-38','','','{}'), ('6','Kettle',1,60,60,CURDATE(),'7',7,'Bill1',76,'paid','RV-38','Credit','','{}');" +
            "INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`,`Amount`,`date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) VALUES ('MN-38','-4',0.4,CURDATE(),'','7','ReturnInvoice','Roundoff','{}','');"));
        // Customers are loaded before the search, whose wait requires a customer id to be filled
        // in.
        await PelbeVanInvoiceHelper.LoadAllCustomer();

        var ret = new InvoiceMainDatas(SalesWindowType.SalesReturn) { returnInvNo = "7" }; // Sales return: bill 7, Search, Add all
        ret.PrepareSalesReturnWindow();
        ret.GetType().GetMethod("SearchReturnBillClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(ret, new object?[] { null });
        // One line means only the bill's Kettle row was taken, not the return's Vase row of the
        // same number.
        await VmDb.Until(() => Task.FromResult(ret.DataTemp.Count == 1 && ret.Orderx.PrevInvno == "7" && ret.Customerx.cosid != ""));
        ret.GetType().GetMethod("AddAllItemsClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(ret, new object?[] { null });
        await VmDb.Until(() => Task.FromResult(ret.Data.Count == 1));
        // The dialog object is discarded, because building it starts the previous-paid lookup that
        // the next wait watches for.
        _ = new UCReturnPayVM(ret, new StringContentBoolValueModel()); // Next opens the dialog over it
        await VmDb.Until(() => Task.FromResult(ret.ReturnPrevPaidResolved));

        // The bill is 60 on credit with nothing paid, so the due stays 60, and counting the
        // return's 0.40 roundoff would change it.
        Assert.Equal("DUE : 60", ret.PrevReturnAmount);
    }
}
