/*
 * Turns central data sync on and adds an outlet through the Outlets screen in a database of the
 * test's own. It then checks that the INSERTs for the outlet and its stock location are queued
 * unsent in `syc`.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace Security.Tests.Branch;

/// <summary>
/// Central sync: with data sync on, a new outlet's rows (its stock location and the outlet
/// itself, both written through PelbeVanDb.MySQLStringAsync) reach the sync outbox `syc`.
/// </summary>
[Collection("db")]
public class BranchOutboxTests
{
    public BranchOutboxTests(DbFixture db) { }

    [Fact]
    public async Task A_new_outlets_rows_reach_the_sync_outbox()
    {
        using var db = new OwnDb();
        var screen = VmDb.Screen();
        await VmDb.Tables("location", "invoiceno", "accounts", "syc");
        var set = SettingsModel._PelbevanSet;
        // _orgRules may be null, so it is created before its flag is read.
        PelbevanPref._orgRules ??= new();
        (bool syc, bool down, bool org) was = (set.Syc, set.SycDown, PelbevanPref._orgRules.OrgSyncEnabled);
        try
        {
            set.SycDown = false;
            set.Syc = true;
            PelbevanPref._orgRules.OrgSyncEnabled = true;
            var vm = new ZendeRix.VM.More.BranchManagementVM();
            // SeriesChoices fills without being awaited, so the poll waits for it before the save.
            await VmDb.Until(async () => { await Task.Yield(); return vm.SeriesChoices.Count > 0; });
            vm.Code = "E5";
            vm.Name = "East";
            await VmDb.Run(vm, "SaveAsync", null);
        }
        finally
        {
            set.Syc = was.syc;
            set.SycDown = was.down;
            PelbevanPref._orgRules.OrgSyncEnabled = was.org;
        }

        Assert.Contains("Outlet added", screen.Said);
        // Doubled quotes stand for one quote inside the SQL string, so the pattern matches a
        // queued outlet INSERT containing 'East'; sycsys '' marks it as not yet sent.
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `syc` WHERE `sycsys` = '' AND `sycsql` LIKE 'INSERT INTO `outlet` %''East''%';"));
        Assert.Equal("1", await VmDb.Str("SELECT COUNT(*) FROM `syc` WHERE `sycsys` = '' AND `sycsql` LIKE 'INSERT INTO `location` %''East Stock''%';"));
    }
}
