/*
 * Checks that a branch overview refresh already under way ends up showing the figures of a period
 * chosen while it ran. The test builds a throwaway branch database holding one sale. It starts
 * RefreshAsync under the default period and switches to Yesterday before awaiting it. It then
 * reads the branch's counts once IsRefreshing clears.
 */
using Security.Tests.Db;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.CentralDashboard;
using ZendeRix.VM;

namespace Security.Tests.VM;

/// <summary>Central dashboard: the branch overview shows the figures of the selected period.</summary>
[Collection("db")]
public class CentralDashboardVMTests
{
    public CentralDashboardVMTests(DbFixture db) { }

    [Fact]
    public async Task Changing_the_period_during_a_refresh_shows_the_new_periods_figures()
    {
        VmDb.Screen();
        await VmDb.Tables("sales_items", "orders");
        // The branch is a database of its own, holding one sale made yesterday.
        var branch = SettingsModel._mySql.Mysql[0].ShallowCopy();
        // Twelve hex characters of a fresh GUID keep each run's branch database apart, and the
        // finally block drops it.
        branch.DataBase = "sec_branch_" + Guid.NewGuid().ToString("N")[..12];
        await PelbeVanDb.MySQLWorkAsync($"CREATE DATABASE `{branch.DataBase}`; CREATE TABLE `{branch.DataBase}`.`sales_items` LIKE `sales_items`; CREATE TABLE `{branch.DataBase}`.`orders` LIKE `orders`; " +
            $"INSERT INTO `{branch.DataBase}`.`sales_items` (`Date`,`InvoiceNo`,`invoicetype`,`GTotal`,`moredetails`) VALUES (CURDATE() - INTERVAL 1 DAY, '1', 'Sales', 50, '{{}}');");
        try
        {
            var vm = new CentralDashboardVM();
            vm.Branches.Add(new BranchOverview { Source = branch });
            var today = vm.RefreshAsync(); // still running: the period starts at Today
            vm.SelectedPeriod = DashboardPeriod.Yesterday;
            await today;
            // Until polls every 100 ms and gives up silently after 10 s, so a refresh that never
            // ends shows up as failed assertions.
            await VmDb.Until(() => Task.FromResult(!vm.IsRefreshing));

            Assert.Equal(1, vm.Branches[0].TxnCount);
            Assert.Equal(50, vm.Branches[0].SalesTotal);
        }
        finally { await PelbeVanDb.MySQLWorkAsync($"DROP DATABASE IF EXISTS `{branch.DataBase}`;"); }
    }
}
