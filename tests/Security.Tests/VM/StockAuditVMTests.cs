/*
 * Creates a stock audit by running StockAuditVM's NewAuditCommand and then CreateAuditCommand,
 * with a null location standing for main stock. It checks both the opened Audit and its
 * stock_audit row.
 */
using Security.Tests.Db;
using ZendeRix.VM.Stock;

namespace Security.Tests.VM;

/// <summary>Stock audit: the audit page opens a new count sheet.</summary>
[Collection("db")]
public class StockAuditVMTests
{
    public StockAuditVMTests(DbFixture db) { }

    [Fact]
    public async Task New_audit_on_main_stock_opens_with_its_sheet_number()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("location", "items", "stock_available", "pelbevan_pref");
        var vm = new StockAuditVM();
        await vm.NewAuditCommand.ExecuteAsync(null);
        vm.NewName = "Shelf A count";
        vm.NewLocation = null; // Main Stock

        await vm.CreateAuditCommand.ExecuteAsync(null);

        Assert.True(vm.Audit != null, screen.ToString());
        Assert.True(vm.Audit!.IsOpen);
        // The sheet number is AUD- followed by the row id padded to four digits: id 12 gives
        // AUD-0012.
        Assert.Equal("AUD-" + vm.Audit.id.ToString("0000"), vm.Audit.auditNo);
        Assert.Equal("Shelf A count|Main Stock|" + vm.Audit.auditNo, await VmDb.Str(
            "SELECT CONCAT(`name`, '|', `location_name`, '|', `audit_no`) FROM `stock_audit` WHERE `id` = @id;", ("@id", vm.Audit.id)));
    }
}
