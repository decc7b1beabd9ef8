using Security.Tests.Db;
using ZendeRix.VM.Crm;

namespace Security.Tests.VM;

/// <summary>Complaints and tickets: the ticket desk saves a new ticket.</summary>
[Collection("db")]
public class TicketDeskVMTests
{
    public TicketDeskVMTests(DbFixture db) { }

    [Fact]
    public async Task New_ticket_is_stored_as_a_desk_ticket_of_its_requester()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("complaints", "pelbevan_pref", "staff_register");
        var vm = new TicketDeskVM();
        // The desk builds its first draft (status Open) once its lists are loaded.
        await VmDb.Until(() => Task.FromResult(vm.Draft.Status == "Open"));
        var draft = vm.Draft;
        draft.Subject = "Printer jams";
        draft.Description = "The bill printer jams on every second bill.";
        draft.RequesterType = "Other";
        draft.CustName = "Walk-in Ravi";
        draft.AssignedStaffId = "7";

        await VmDb.Run(vm, "SaveTicketAsync"); // SaveTicketCommand

        Assert.Contains("Ticket saved.", screen.Said);
        // The stored payload carries the row's own id (read back after the insert).
        Assert.Equal("Printer jams|7|1", await VmDb.Str(
            "SELECT CONCAT(JSON_VALUE(`moredetails`, '$.Subject'), '|', JSON_VALUE(`moredetails`, '$.AssignedStaffId'), '|', " +
            "JSON_VALUE(`moredetails`, '$.Idx') = `id`) FROM `complaints` " +
            "WHERE `cust_name` = 'Walk-in Ravi' AND `status` = 'Open' AND JSON_VALUE(`moredetails`, '$.RecordType') = 'TicketDesk';"));
    }
}
