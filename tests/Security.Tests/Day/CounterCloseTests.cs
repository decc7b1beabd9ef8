using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanCounterCloseHelper;

namespace Security.Tests.Day;

/// <summary>
/// Day/counter/shift open and close: the counter-close card builds its closing summary
/// (PelbeVanCounterCloseHelper.closingreportsql) from the records still open on the counter.
/// </summary>
[Collection("db")]
public class CounterCloseTests
{
    public CounterCloseTests(DbFixture db) { }

    private static async Task Counter()
    {
        await VmDb.Tables("opening", "sales_items", "acctransaction", "expence", "moredetails");
        SettingsModel._PelbevanSet.SingleCounter = false;
        const string closed = "2026-01-01 10:00:00";
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `opening` (`cr`,`date`,`amt`,`Status`,`moredetails`) VALUES ('5', CURDATE(), 500, '', '{\"type\":\"counter\"}'), ('5', CURDATE(), 999, '" + closed + "', '{}');" +
            // Open bills of login 5: cash 300 (two lines), card 200, one disabled; a bill of login 6; a bill of the closed counter.
            "INSERT INTO `sales_items` (`InvoiceNo`,`invoicetype`,`ccc`,`GTotal`,`cardpayment`,`Biller`,`BillStatus`,`Ref`,`Date`,`moredetails`) VALUES " +
            "('A1','Cash','Cash',100,0,'5','','',CURDATE(),'{}'), ('A1','Cash','Cash',200,0,'5','','',CURDATE(),'{}'), " +
            "('A2','Card','Card',200,200,'5','','',CURDATE(),'{}'), ('A3','Cash','Cash',50,0,'5','Disable','',CURDATE(),'{}'), " +
            "('B1','Cash','Cash',70,0,'6','','',CURDATE(),'{}'), ('C1','Cash','Cash',1000,0,'5','','" + closed + "',CURDATE(),'{}');" +
            "INSERT INTO `acctransaction` (`date`,`Reference`,`AccountCr`,`AccountDr`,`Type`,`Amount`,`chqdate`,`moredetails`,`entryno`) VALUES " +
            "(CURDATE(),'A1','0','9','Invoice',300,CURDATE(),'{}',''), (CURDATE(),'B1','0','9','Invoice',70,CURDATE(),'{}','');" +
            // A counter expense paid from the till (payee -3) by login 5.
            "INSERT INTO `expence` (`Date`,`Payee`,`Amount`,`Expence`,`md`,`expid`,`moredetails`) VALUES (CURDATE(),'-3',40,'','5','E1','{}');"));
    }

    private static double Row(DailyCloseVM vm, string details) => vm._CashCounterList.ClosingSummary.Single(r => r.Details == details).Amount;

    [Fact]
    public async Task Closing_summary_counts_only_the_open_records_of_the_closing_login()
    {
        using var db = new OwnDb();
        VmDb.Screen();
        await Counter();
        var vm = new DailyCloseVM { loginID = "5", status = "" };
        vm._CashCounterList.Acash = 750; // counted in the till

        await closingreportsql(vm);

        Assert.Equal(500, Row(vm, "Opening Amount"));
        Assert.Equal(300, Row(vm, "Total Cash Sales"));
        Assert.Equal(200, Row(vm, "Total Card Sales"));
        Assert.Equal(50, Row(vm, "Total Cancel bills"));
        Assert.Equal(40, Row(vm, "Counter Expence (Cash)"));
        Assert.Equal(500, Row(vm, "Total Sales"));
        // Cash sales + opening - counter expenses.
        Assert.Equal(760, Row(vm, "Cash in Hands"));
        var cash = vm._CashCounterList.ClosingSummary.Single(r => r.Details == "Total Cash Sales");
        Assert.Equal((750d, 450d), (cash.Actual, cash.Difference));

        // A closed counter is read back by its closing time.
        var old = new DailyCloseVM { loginID = "5", status = "2026-01-01 10:00:00" };
        await closingreportsql(old);
        Assert.Equal(999, Row(old, "Opening Amount"));
        Assert.Equal(1000, Row(old, "Total Sales"));
    }
}
