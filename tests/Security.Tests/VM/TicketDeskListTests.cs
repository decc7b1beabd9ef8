/*
 * Saves a ticket through the desk's view-model, then refreshes the desk's list and looks for the
 * ticket by its subject and customer name.
 */
using Security.Tests.Db;
using ZendeRix.VM.Crm;

namespace Security.Tests.VM;

/// <summary>Tickets: a ticket saved on the desk shows in the desk's list (its query needs the MySQL 8 front).</summary>
[Collection("db")]
public class TicketDeskListTests
{
    public TicketDeskListTests(DbFixture db) { }

    [Fact]
    public async Task Saved_ticket_shows_on_the_ticket_desks_list()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("complaints", "pelbevan_pref", "staff_register");
        var vm = new TicketDeskVM();
        // Waiting for the Open status makes sure the desk's first draft exists before its fields
        // are filled.
        await VmDb.Until(() => Task.FromResult(vm.Draft.Status == "Open"));
        vm.Draft.Subject = "Scanner not reading";
        vm.Draft.Description = "The counter 2 scanner reads no barcodes.";
        vm.Draft.RequesterType = "Other";
        vm.Draft.CustName = "Walk-in Latha";
        vm.Draft.AssignedStaffId = "4";

        await VmDb.Run(vm, "SaveTicketAsync"); // SaveTicketCommand
        // RefreshAsync re-reads the list, so the ticket must come back through the desk's own
        // query.
        await vm.RefreshAsync(); // RefreshCommand

        Assert.True(vm.Tickets.Any(t => t.Subject == "Scanner not reading" && t.CustName == "Walk-in Latha"), screen.ToString());
    }
}
