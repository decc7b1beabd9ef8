/*
 * Database tests for transport delivery sites, trip numbers and the trips screen's cleanup.
 * PelbeVanTransportSites.SaveAsync returns an empty string on success and a message on refusal;
 * saved sites are then listed per customer. Twenty parallel calls to the non-public
 * TakeNumberAsync must return twenty distinct, consecutive numbers. Disposing a TransportTripsVM
 * must leave it out of the branch scope's change listeners.
 */
using System.Reflection;
using Security.Tests.Branch;
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.cs;
using ZendeRix.VM.Transport;

namespace Security.Tests.Transport;

/// <summary>
/// Transport: the delivery-site book that the new-site dialog saves into and the
/// trip screens' site picker lists. (The trip save itself uses MySQL's JSON arrows, which
/// MariaDB lacks.)
/// </summary>
[Collection("db")]
public class TransportTests
{
    public TransportTests(DbFixture db) { }

    [Fact]
    public async Task Saved_sites_are_listed_for_their_customer_before_the_shop_wide_ones()
    {
        var screen = VmDb.Screen();
        // The padded name is expected back as Anchor Yard, so the save trims it.
        var general = new TransportSite { Name = " Anchor Yard ", Address = "Port road" };
        var own = new TransportSite { Name = "Zeta Plant", CustomerId = "C19", CustomerName = "Zeta Ltd", Contact = "Ravi" };
        var other = new TransportSite { Name = "Other Plant", CustomerId = "C20", CustomerName = "Other Ltd" };

        Assert.Equal("", await PelbeVanTransportSites.SaveAsync(general));
        Assert.Equal("", await PelbeVanTransportSites.SaveAsync(own));
        Assert.Equal("", await PelbeVanTransportSites.SaveAsync(other));
        Assert.True(own.Id > 0, screen.ToString());

        // C19 gets its own site first, then the one with no customer. C20's site is left out, and
        // the call with no customer gives only the shop-wide site.
        var forZeta = await PelbeVanTransportSites.ListAsync("C19");
        Assert.Equal(new[] { "Zeta Plant", "Anchor Yard" }, forZeta.Select(s => s.Name));
        Assert.Equal("Ravi", forZeta[0].Contact);
        Assert.Equal(new[] { "Anchor Yard" }, (await PelbeVanTransportSites.ListAsync()).Select(s => s.Name));
    }

    [Fact]
    public async Task A_second_site_of_the_same_name_for_the_same_customer_is_refused()
    {
        VmDb.Screen();
        Assert.Equal("", await PelbeVanTransportSites.SaveAsync(new TransportSite { Name = "Quarry", CustomerId = "C31", CustomerName = "Rock Co" }));

        // This name differs only in case and a trailing space, yet it is refused. The message
        // shows the trimmed name, and Id stays 0. The same name under C32 is accepted.
        var again = new TransportSite { Name = "quarry ", CustomerId = "C31", CustomerName = "Rock Co" };
        Assert.Equal("There is already a site called \"quarry\" for Rock Co.", await PelbeVanTransportSites.SaveAsync(again));
        Assert.Equal(0, again.Id);
        Assert.Equal("", await PelbeVanTransportSites.SaveAsync(new TransportSite { Name = "Quarry", CustomerId = "C32", CustomerName = "Sand Co" }));
    }

    [Fact]
    public async Task Trips_saved_at_the_same_time_each_take_their_own_number()
    {
        using var db = new OwnDb(); // its own counters: other tests reset `invoiceno`
        VmDb.Screen();
        await VmDb.Tables("invoiceno", "pelbevan_pref");
        // The counter column starts at 100000, so the first number taken is expected to be 100001.
        await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `invoiceno` ADD COLUMN IF NOT EXISTS `transporttrip` INT NOT NULL DEFAULT 100000; INSERT IGNORE INTO `invoiceno` (`global_pref`) VALUES ('');");
        var take = typeof(PelbeVanTransport).GetMethod("TakeNumberAsync", BindingFlags.NonPublic | BindingFlags.Static)!; // what each new trip's save calls

        // Twenty Task.Run calls race on one counter. Each reflective Invoke returns an object,
        // which is cast to Task<long>.
        var numbers = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ =>
            Task.Run(() => (Task<long>)take.Invoke(null, new object[] { PelbeVanTransport.TripCounter, "", db.Cs })!)));

        // The numbers are sorted because completion order varies. A duplicate or a gap breaks the
        // match with 100001 to 100020.
        Assert.Equal(Enumerable.Range(100001, 20).Select(n => (long)n), numbers.OrderBy(n => n));
    }

    [Fact]
    public async Task A_trips_screen_the_session_drops_no_longer_reloads_on_an_outlet_change()
    {
        VmDb.Screen();
        var vm = new TransportTripsVM();
        // The test waits until Busy clears so the first load has finished before disposal.
        await VmDb.Until(async () => { await Task.Yield(); return !vm.Busy; });

        (vm as IDisposable)?.Dispose(); // as the session drops its page view-models (logout)

        // A null field means no listeners, hence the empty fallback below.
        var listeners = (Action?)typeof(PelbeVanBranchScope).GetField("ReportSelectionChanged", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        Assert.DoesNotContain(listeners?.GetInvocationList() ?? [], d => ReferenceEquals(d.Target, vm));
    }
}
