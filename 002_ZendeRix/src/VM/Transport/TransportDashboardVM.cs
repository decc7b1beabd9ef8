/*
 * Builds a transport summary for a date range: headline counts and money figures, up to six
 * vehicles ranked by net profit, and a list of items needing attention. LoadAsync runs from the
 * constructor, on outlet selection changes, on either date changing, from the refresh command and
 * on live updates. Each run takes a sequence number and, after each await, returns if a newer run
 * has started, so a superseded run stops at its next check. Errors are only sent to a debug
 * message, and Busy is cleared only by the newest run.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

public partial class TransportDashboardVM : ObservableObject, ITransportLive
{
    /// <summary>
    /// Subscribes before starting the first load, which is not awaited; LoadAsync catches its own
    /// exceptions.
    /// </summary>
    public TransportDashboardVM()
    {
        // Changing outlet re-selects the report's outlets too — so this page must reload on that, not only on its own From/To.
        PelbeVanBranchScope.ReportSelectionChanged += OnOutletChanged;
        LoadAsync();
    }

    /// <summary>
    /// The returned task is discarded; overlapping runs are settled by the sequence check inside
    /// LoadAsync.
    /// </summary>
    void OnOutletChanged() => LoadAsync();

    /// <summary>
    /// The default range runs from the first day of the current month to today.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// Figures are held as formatted text and read "0" until the first load finishes.
    /// </summary>
    [ObservableProperty] private string _vehicles = "0";
    [ObservableProperty] private string _activeVehicles = "0";
    [ObservableProperty] private string _trips = "0";
    [ObservableProperty] private string _loads = "0";
    [ObservableProperty] private string _distance = "0";
    [ObservableProperty] private string _distanceLabel = "Total KM";
    [ObservableProperty] private string _hours = "0";
    [ObservableProperty] private string _revenue = "0";
    /// <summary>
    /// Unbilled and OwnerCost stay empty unless the summary reports an amount above zero.
    /// </summary>
    [ObservableProperty] private string _unbilled = "";
    [ObservableProperty] private string _expenses = "0";
    [ObservableProperty] private string _ownerCost = "";
    [ObservableProperty] private string _netProfit = "0";
    [ObservableProperty] private bool _profitNegative;

    public ObservableCollection<DashLine> TopVehicles { get; } = new();
    public ObservableCollection<DashLine> Attention { get; } = new();

    /// <summary>
    /// When the user's rights hide profit, the profit by truck is left out of the view.
    /// </summary>
    public bool ShowMoney => !TransportCommon.Power.HideProfit;

    // Loads are superseded rather than overlapping — a From change kicks a reload and the
    // user can pick a third date before the first one comes back.
    private int _seq;

    /// <summary>
    /// Reads settings and the summary first, fills the headline figures, then rebuilds TopVehicles
    /// and Attention from further queries, one awaited source at a time.
    /// </summary>
    public async Task LoadAsync()
    {
        // Taking the next number marks every run still in flight as stale.
        int seq = ++_seq;
        Busy = true;
        try
        {
            var cfg = await PelbeVanTransport.LoadSettingsAsync();
            var d = await PelbeVanTransport.SummaryAsync(DateFrom, DateTo);
            // The check comes after both awaits and before any property is written, so a stale
            // summary never reaches the view.
            if (seq != _seq) return;

            Vehicles = TransportCommon.Num(d["Vehicles"]);
            ActiveVehicles = TransportCommon.Num(d["ActiveVehicles"]);
            Trips = TransportCommon.Num(d["Trips"]);
            Loads = TransportCommon.Num(d["Loads"]);
            // Distance is rounded to a whole number and hours to one decimal, e.g. 12.46 hours
            // shows as 12.5.
            Distance = TransportCommon.Num(Math.Round(d["Distance"]));
            DistanceLabel = "Total " + cfg.DistanceUnit;
            Hours = TransportCommon.Num(Math.Round(d["Hours"], 1));

            Revenue = TransportCommon.Money(d["Revenue"]);
            Unbilled = d["Unbilled"] > 0 ? "+ " + TransportCommon.Money(d["Unbilled"]) + " not invoiced yet" : "";
            // The expenses figure includes owner pay; expenses of 1000 and owner cost of 200 show
            // 1200, with OwnerCost naming the 200.
            Expenses = TransportCommon.Money(d["Expenses"] + d["OwnerCost"]);
            OwnerCost = d["OwnerCost"] > 0 ? "incl. owner pay " + TransportCommon.Money(d["OwnerCost"]) : "";
            NetProfit = TransportCommon.Money(d["NetProfit"]);
            ProfitNegative = d["NetProfit"] < 0;

            // The profit per vehicle comes off the vehicle profit and loss report, so this
            // page and that report never disagree about which trucks made money.
            TopVehicles.Clear();
            if (ShowMoney)
            {
                // Drops the report's Total row, treats a non-double cell as 0, and keeps the six
                // highest net profits.
                var rows = (await PelbeVanTransportReports.RunAsync("Vehicle profit and loss", DateFrom, DateTo)).Table
                    .Rows.Cast<System.Data.DataRow>()
                    .Where(r => r[0] as string != "Total")
                    .Select(r => (
                        No: r[0] as string ?? "",
                        Profit: r["Net profit"] is double v1 ? v1 : 0,
                        Trips: r["Trips"] is double v2 ? v2 : 0))
                    .OrderByDescending(r => r.Profit)
                    .Take(6).ToList();
                if (seq != _seq) return;

                // The divisor is the largest absolute profit, at least 1, so bar fractions fall
                // between -1 and 1; profits 500 and -250 give 1 and -0.5.
                double max = Math.Max(1, rows.Count == 0 ? 1 : rows.Max(r => Math.Abs(r.Profit)));
                foreach (var r in rows)
                    TopVehicles.Add(new DashLine(
                        r.Trips == 0 ? r.No + " (no trips)" : r.No,
                        TransportCommon.Money(r.Profit),
                        r.Profit < 0 ? "bad" : "good",
                        r.Profit / max));
            }

            Attention.Clear();
            // At most 2000 trips are fetched, so the count and sum cover no more than that.
            var unbilled = await PelbeVanTransport.SearchTripsAsync(new TripFilter { Status = "Unbilled", Limit = 2000 });
            if (seq != _seq) return;
            if (unbilled.Count > 0)
            {
                Attention.Add(new DashLine($"{unbilled.Count} completed trip(s) not invoiced",
                    TransportCommon.Money(unbilled.Sum(t => t.TotalValue)), "warn"));
                // Counts whole days from the earliest unbilled trip date to today.
                Attention.Add(new DashLine("Oldest unbilled trip", $"{(DateTime.Today - unbilled.Min(t => t.TripDate)).Days} days", "warn"));
            }
            if (d["DeliveredNotInvoiced"] > 0)
                Attention.Add(new DashLine("Material delivered, not invoiced", TransportCommon.Money(d["DeliveredNotInvoiced"]), "warn"));

            // Open trips dated up to yesterday, capped at 500.
            var stale = await PelbeVanTransport.SearchTripsAsync(new TripFilter { Status = "Open", To = DateTime.Today.AddDays(-1), Limit = 500 });
            if (seq != _seq) return;
            if (stale.Count > 0)
                Attention.Add(new DashLine("Open trips from before today", stale.Count.ToString(), "info"));

            // Covers settlements over the last five years; dues at or below 0.005 are treated as
            // nothing owed, and owners are counted once each.
            var dues = (await PelbeVanTransportSettlement.ListAsync(DateTime.Today.AddYears(-5), DateTime.Today))
                .Where(x => x.Due > 0.005).ToList();
            if (seq != _seq) return;
            if (dues.Count > 0)
                Attention.Add(new DashLine($"Owner dues · {dues.Select(x => x.OwnerId).Distinct().Count()} owner(s)",
                    TransportCommon.Money(dues.Sum(x => x.Due)), "info"));

            var dup = await PelbeVanTransport.DoubleBilledTripsAsync();
            if (seq != _seq) return;
            // Only the first five trip numbers are listed.
            if (dup.Count > 0) Attention.Add(new DashLine("Trips on more than one invoice", string.Join(", ", dup.Take(5)), "bad"));

            var maint = await PelbeVanTransportMaintenance.DueAsync();
            if (seq != _seq) return;
            // Sorting descending on the flag puts overdue items first, then at most six are shown.
            foreach (var m in maint.OrderByDescending(x => x.IsOverdue).Take(6))
                Attention.Add(new DashLine(m.VehicleNo + " · " + m.Task + " service", m.DueText, m.IsOverdue ? "bad" : "warn"));

            var open = (await PelbeVanTransportMaintenance.JobsAsync()).Where(j => j.IsOpen).ToList();
            if (seq != _seq) return;
            if (open.Count > 0)
                Attention.Add(new DashLine($"{open.Count} vehicle(s) in the workshop",
                    string.Join(", ", open.Take(4).Select(j => j.VehicleNo)), "info"));

            var docs = await PelbeVanTransportDocs.DueAsync();
            if (seq != _seq) return;
            // At most eight documents are listed; expired ones are marked bad.
            foreach (var doc in docs.Take(8))
                Attention.Add(new DashLine(doc.VehicleNo + " · " + doc.DocName, doc.DaysText, doc.IsExpired ? "bad" : "warn"));

            var permits = await PelbeVanTransportPermits.ListAsync();
            if (seq != _seq) return;
            // Only active permits with an alert, at most five; the two named alerts are warnings
            // and any other alert is marked bad.
            foreach (var p in permits.Where(p => p.IsActive && p.Alert.Length > 0).Take(5))
                Attention.Add(new DashLine("Permit " + p.PermitNo + " · " + p.Alert.ToLowerInvariant(),
                    p.LeftText, p.Alert is "Running low" or "Expires soon" ? "warn" : "bad"));

            // A placeholder line keeps the list from appearing empty when nothing is waiting.
            if (Attention.Count == 0)
                Attention.Add(new DashLine("Nothing waiting", "", "good"));
        }
        catch (Exception ex)
        {
            // Values already set by this run stay as they are; nothing is shown to the user beyond
            // this debug call.
            MessageBox2.GetService().Debug(ex.Message, "TransportDashboard.Load");
        }
        finally { if (seq == _seq) Busy = false; }
    }

    /// <summary>
    /// The generated command simply reruns the full load.
    /// </summary>
    [RelayCommand] private Task RefreshAsync() => LoadAsync();

    // Live updates: the dashboard covers the whole book, not one trip, so any change
    // just reloads it.
    public Task LiveRefreshAsync(string tripNo) => LoadAsync();

    // Either end of the date range changing reloads the page.
    partial void OnDateFromChanged(DateTime value) => LoadAsync();
    /// <summary>
    /// Like the other triggers, the load is not awaited.
    /// </summary>
    partial void OnDateToChanged(DateTime value) => LoadAsync();
}
