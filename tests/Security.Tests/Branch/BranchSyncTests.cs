using MySqlConnector;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.VM.More;

namespace Security.Tests.Branch;

/// <summary>
/// A database of the test's own, that every PelbeVanDb call with no connection string of its
/// own uses in this async flow (PelbeVanDb.PushConnectionOverride), dropped at the end. For
/// paths that change the whole schema or sum whole tables, so other tests' rows don't mix in.
/// </summary>
internal sealed class OwnDb : IDisposable
{
    private readonly string _server;
    private readonly string _name = "sec_own_" + Guid.NewGuid().ToString("N")[..12];
    private readonly IDisposable _scope;

    public OwnDb()
    {
        _server = PelbeVanDb.strProvider;
        Exec($"CREATE DATABASE `{_name}` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;");
        Cs = new MySqlConnectionStringBuilder(_server) { Database = _name }.ConnectionString;
        _scope = PelbeVanDb.PushConnectionOverride(Cs);
    }

    public string Cs { get; }

    private void Exec(string sql)
    {
        using var c = new MySqlConnection(new MySqlConnectionStringBuilder(_server) { Database = "" }.ConnectionString);
        c.Open();
        using var cmd = new MySqlCommand(sql, c);
        cmd.ExecuteNonQuery();
    }

    public void Dispose()
    {
        _scope.Dispose();
        PelbeVanBranchScope.Invalidate(Cs);
        Exec($"DROP DATABASE IF EXISTS `{_name}`;");
    }
}

/// <summary>Branches and central sync: the Outlets screen (BranchManagementVM) adds an outlet.</summary>
[Collection("db")]
public class BranchSyncTests
{
    public BranchSyncTests(DbFixture db) { }

    private static async Task<BranchManagementVM> Screen()
    {
        await VmDb.Tables("location", "invoiceno", "accounts", "syc");
        var vm = new BranchManagementVM();
        await VmDb.Until(async () => { await Task.Yield(); return vm.SeriesChoices.Count > 0; });
        return vm;
    }

    [Fact]
    public async Task New_outlet_gets_its_own_stock_location_and_the_branch_schema_goes_to_the_sync_outbox()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen();
        var vm = await Screen();
        vm.Code = "n2";
        vm.Name = "North";

        await VmDb.Run(vm, "SaveAsync", null); // SaveBtn

        Assert.Contains("Outlet added", screen.Said);
        // Main is seeded as outlet 1; the new one is stored with its code upper-cased and its
        // own "North Stock" location, which is linked back to it.
        Assert.Equal("1|MAIN", await VmDb.Str("SELECT CONCAT(`id`, '|', `code`) FROM `outlet` WHERE `id` = 1;"));
        Assert.Equal("N2|active|North Stock", await VmDb.Str(
            "SELECT CONCAT(o.`code`, '|', o.`status`, '|', l.`location`) FROM `outlet` o JOIN `location` l ON l.`id` = o.`main_location_id` AND l.`outlet_id` = o.`id` WHERE o.`name` = 'North';"));
        Assert.Equal(new[] { "Main Outlet", "North" }, vm.Branches.Select(b => b.Name));
        // Outlet tables and the outlet column are written to the sync outbox (`syc`), unsent
        // (sycsys ''), so the central server takes the same schema.
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `syc` WHERE `sycsys` = '' AND `sycsql` LIKE 'CREATE TABLE IF NOT EXISTS `outlet` %';"));
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `syc` WHERE `sycsys` = '' AND `sycsql` LIKE 'ALTER TABLE `location` ADD COLUMN `outlet_id` int NOT NULL DEFAULT 1%';"));
    }

    [Fact]
    public async Task A_second_outlet_with_a_code_already_in_use_is_refused()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen();
        var vm = await Screen();
        vm.Code = "N2";
        vm.Name = "North";
        await VmDb.Run(vm, "SaveAsync", null);
        Assert.Contains("Outlet added", screen.Said);

        vm.Code = "n2";
        vm.Name = "South";
        await VmDb.Run(vm, "SaveAsync", null);

        Assert.Contains("Another outlet already uses this name or code.", screen.Said);
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `outlet` WHERE `name` = 'South';"));
        Assert.Equal("0", await VmDb.Str("SELECT COUNT(*) FROM `location` WHERE `location` = 'South Stock';"));
    }
}
