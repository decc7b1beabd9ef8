/*
 * Saves and disables POS bills through PelbeVanInvoiceHelper against tables created from the
 * program's embedded base schema. Tables cuts each named CREATE TABLE statement out of that schema
 * and runs it as CREATE TABLE IF NOT EXISTS, so tables already present and their rows are kept.
 * NoScreen stands in for the message box service so the helpers run with no window, collecting
 * error and alert texts for the assertion messages. The first test checks a cash bill's number,
 * line rows and details row; the second checks that disabling a bill marks both its sales lines
 * and its account entries.
 */
using System.Text.RegularExpressions;
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace Security.Tests.Cs;

/// <summary>POS billing: a bill saved through PelbeVanInvoiceHelper against the program's own schema.</summary>
[Collection("db")]
public class InvoiceSaveTests
{
    private readonly DbFixture _db;

    public InvoiceSaveTests(DbFixture db) => _db = db;

    /// <summary>No screen here: questions are answered No, everything else is only recorded.</summary>
    private sealed class NoScreen : IMessageBoxService
    {
        /// <summary>
        /// Filled by ShowE and Alert only; the tests join it into their failure messages.
        /// </summary>
        public List<string> Errors { get; } = new();
        public void Show(string message, string title) { }
        public void ShowE(string msg, string Head = "", int timeInSeconds = 2) => Errors.Add(msg);
        public void ShowS(string msg, string Head = "", int timeInSeconds = 2) { }
        public void ShowN(string msg, string Head = "", int timeInSeconds = 2) { }
        public void ShowI(string msg, string Head = "", int timeInSeconds = 2) { }
        public void Alert(string msg, string title, MessageType messageType) => Errors.Add(msg);
        public void Debug(string msg, string Head = "") { }
        public Task<MessageBoxResult> ShowMD(string msg, string Head = "", MessageBoxButton messageBoxButton = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, bool ShowCopyBtn = false)
            => Task.FromResult(MessageBoxResult.No);
        /// <summary>
        /// Every option prompt gets a null string back.
        /// </summary>
        public Task<string> ShowOptions(List<string> list, bool ValueMandatory, bool showTextField, string msg, string Head = "") => Task.FromResult<string>(null!);
        public void EInvoiceNotify(object c) { }
        public Task CustomDialog(object content, object owner = null!) => Task.CompletedTask;
    }

    /// <summary>The named tables as the embedded base schema creates them.</summary>
    private static async Task Tables(params string[] names)
    {
        // The null-forgiving operator assumes the embedded schema text is present; a null would
        // throw on the first match.
        string schema = SetupWizardHelper.EmbeddedDbStructureSql()!;
        foreach (var name in names)
        {
            // The lazy group stops at the first closing bracket, which may be inside a column type
            // such as int(11); the following [^;]* then runs on to the statement's semicolon.
            // Singleline lets the dot cross line breaks.
            string create = Regex.Match(schema, $@"CREATE TABLE `{name}` \(.*?\)[^;]*;", RegexOptions.Singleline).Value;
            // An empty match means the schema has no such table, so the test stops before running
            // an empty statement.
            Assert.NotEqual("", create);
            // Rewriting to IF NOT EXISTS lets tests sharing the database call this again without
            // failing on an existing table.
            Assert.True(await PelbeVanDb.MySQLWorkAsync(create.Replace($"CREATE TABLE `{name}`", $"CREATE TABLE IF NOT EXISTS `{name}`")));
        }
    }

    [Fact]
    public async Task Cash_bill_takes_the_next_number_of_its_counter_and_stores_its_lines()
    {
        var screen = new NoScreen();
        MessageBox2.SetService(screen);
        await Tables("invoiceno", "sales_items", "moredetails", "acctransaction", "batches", "jobcard");
        // The counter prefix T1 picks the invoiceno row seeded next, whose counter starts at 41,
        // so this bill should get 42.
        SettingsModel._PelbevanSet.CounterPref = "T1";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`,`invoiceno`) VALUES ('T1', 41);");

        var inv = new InvoiceMainDatas(SalesWindowType.Trading) { BillMode = BillMode.Bill1 };
        inv.Data.Add(new InvoiceData { uid = "1001", Name = "Blue pen", Code = "P1", qty = 2, price = 10 });
        // Lines are added before inputchenge runs, and the payment total is copied from
        // totalSumRound only after that; the balance is worked out last from that total.
        inv.inputchenge();
        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(inv.invPay);
        inv.invPay.invTotal = inv.totalSumRound;
        inv.invPay.CalcTotalBalance();

        await PelbeVanInvoiceHelper.PaySaveInvoice(inv, false, BillMode.Bill1);

        // On failure, the collected error texts explain why the save did not succeed.
        Assert.True(inv.InvoiceSaveSuccess, string.Join(" | ", screen.Errors));
        // The counter moved on by one and the bill carries that number.
        Assert.Equal("42", await PelbeVanDb.MySQLStringAsync("SELECT `invoiceno` FROM `invoiceno` WHERE `global_pref` = 'T1';"));
        // The stored counter value 42 becomes the bill number only after the receipt prefix and
        // suffix are applied.
        Assert.Equal(ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.invoiceno, "42"), inv.InvoiceNo);
        var p = new Dictionary<string, object?> { ["@no"] = inv.InvoiceNo };
        Assert.Equal("1", await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `sales_items` WHERE `InvoiceNo` = @no;", p));
        Assert.Equal("Blue pen|2", await PelbeVanDb.MySQLStringAsync("SELECT CONCAT(`Item`, '|', `Qty`) FROM `sales_items` WHERE `InvoiceNo` = @no;", p));
        // The bill's extra details go in one moredetails row keyed by table name and bill number.
        Assert.Equal("1", await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `moredetails` WHERE `Table` = 'sales_items' AND `RefNo` = @no;", p));
    }

    [Fact]
    public async Task Disabling_a_bill_marks_its_rows_and_takes_its_entries_out_of_the_books()
    {
        MessageBox2.SetService(new NoScreen());
        await Tables("sales_items", "acctransaction", "batches");
        // A random number keeps this bill's rows apart from other tests' rows in the shared
        // database.
        string no = "D-" + Guid.NewGuid().ToString("N")[..6];
        var p = new Dictionary<string, object?> { ["@no"] = no };
        // The sales line and its cash entry share the bill number, which is how the disable step
        // finds both.
        Assert.True(await PelbeVanDb.MySQLWorkAsync(
            "INSERT INTO `sales_items` (`ItemID`,`Item`,`Qty`,`Price`,`GTotal`,`Date`,`InvoiceNo`,`invoicetype`,`moredetails`) VALUES ('1001','Blue pen',1,10,10,CURDATE(),@no,'Bill1','{}');" +
            "INSERT INTO `acctransaction` (`AccountCr`,`AccountDr`,`Amount`,`date`,`ccc`,`Reference`,`PelbevanRef`,`Type`,`moredetails`,`Particular`) " +
            "VALUES ('-1','0',10,CURDATE(),'Cash',@no,'Invoice','Invoice','{}','Sales');", p));

        await PelbeVanInvoiceHelper.DisableInvoice(no, "sales_items");

        Assert.Equal("Disable", await PelbeVanDb.MySQLStringAsync("SELECT `BillStatus` FROM `sales_items` WHERE `InvoiceNo` = @no;", p));
        // Disabling rewrites PelbevanRef of the bill's entries to Disable, alongside BillStatus on
        // its lines.
        Assert.Equal("Disable", await PelbeVanDb.MySQLStringAsync("SELECT `PelbevanRef` FROM `acctransaction` WHERE `Reference` = @no;", p));
    }
}
