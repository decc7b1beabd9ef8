/*
 * Checks that a job card saved through PelbeVanInvoiceHelper.SaveJobCard keeps the findings
 * attached to the page's card. The test builds a job-card invoice with job number JC-91, one
 * finding and one line, saves it, waits for the `jobcard` row with that job number, and reads the
 * first finding's note and author from its JSON.
 */
using Security.Tests.Db;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace Security.Tests.VM;

/// <summary>Job cards: what the notes panel (UC_JobNotes) adds to the card is stored with it.</summary>
[Collection("db")]
public class JobCardNotesTests
{
    public JobCardNotesTests(DbFixture db) { }

    [Fact]
    public async Task Job_card_keeps_the_findings_entered_on_its_notes_panel()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("invoiceno", "sales_items", "orders", "moredetails", "acctransaction", "jobcard", "batches");
        SettingsModel._PelbevanSet.CounterPref = "";
        await PelbeVanDb.MySQLWorkAsync("DELETE FROM `invoiceno`; INSERT INTO `invoiceno` (`global_pref`) VALUES ('');");

        var inv = new InvoiceMainDatas(SalesWindowType.JobCard);
        inv._jobCard.jobNo = "JC-91";
        // The panel's Add Finding puts each note on the page's card (InvoiceMainDatas._jobCard).
        inv._jobCard.findings.Add(new JobCardFinding { note = "Hinge cracked", at = "2026-12-14 09:30", by = "Anu" });
        inv.Data.Add(new InvoiceData { uid = "S2", Name = "Hinge repair", Code = "S2", qty = 1, price = 800 });
        // inputchenge is called after the line has been added and before the save, the same order
        // the other tests here use.
        inv.inputchenge();

        await PelbeVanInvoiceHelper.SaveJobCard(inv); // the payment panel's Pay (JCPaySaveBtn)
        // The save's result is not awaited as a row, so the test waits until a `jobcard` row with
        // this job number exists before checking success.
        await VmDb.Until(async () => await VmDb.Str("SELECT COUNT(*) FROM `jobcard` WHERE JSON_VALUE(`moredetails`, '$.jobNo') = 'JC-91';") != "0");

        Assert.True(inv.InvoiceSaveSuccess, screen.ToString());
        // The finding is stored inside the row's moredetails JSON, at findings[0], and only its
        // note and its author are compared.
        Assert.Equal("Hinge cracked|Anu", await VmDb.Str(
            "SELECT CONCAT(JSON_VALUE(`moredetails`, '$.findings[0].note'), '|', JSON_VALUE(`moredetails`, '$.findings[0].by')) FROM `jobcard` " +
            "WHERE JSON_VALUE(`moredetails`, '$.jobNo') = 'JC-91';"));
    }
}
