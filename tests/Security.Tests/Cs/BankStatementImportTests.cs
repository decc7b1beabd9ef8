using System.Reflection;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.VM.Finance;

namespace Security.Tests.Cs;

/// <summary>Bank reconciliation: a statement file read by the Import statement button (ReconciliationVM).</summary>
[Collection("db")]
public class BankStatementImportTests
{
    public BankStatementImportTests(DbFixture db) { }

    [Fact]
    public async Task Debit_and_credit_headings_with_a_currency_suffix_give_withdrawals_and_deposits()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("cost_centres", "pelbevan_pref", "accounts"); // what the screen loads in the background
        // A Bank of Baroda statement: its amount headings carry "(INR)".
        PurchaseExcelImportTests.Picker.File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        await File.WriteAllTextAsync(PurchaseExcelImportTests.Picker.File,
            "Tran. Date,Narration,Cheque No.,Debit Amount(INR),Credit Amount(INR),Balance\r\n" +
            "01/03/2034,ATM CASH,,500.00,,1500.00\r\n" +
            "02/03/2034,NEFT IN,,,200.00,1700.00\r\n");
        PelbeVanHelper2.SetService(DispatchProxy.Create<IPelbeVanHelper1, PurchaseExcelImportTests.Picker>());

        var vm = new ReconciliationVM { BankName = "B-" + Guid.NewGuid().ToString("N")[..6] };
        await VmDb.Run(vm, "ImportStatementClick", (object?)null); // ImportStatementBtn
        File.Delete(PurchaseExcelImportTests.Picker.File);

        // Nothing is listed to match, so both lines stay on the statement only: the withdrawal out, the deposit in.
        Assert.Equal(new[] { (500d, 0d), (0d, 200d) }, vm.ImportStatementOnly.OrderBy(l => l.Date).Select(l => (l.Out, l.In)).ToArray());
    }
}
