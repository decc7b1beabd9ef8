/*
 * Fetches a period's stock audits from the server into a filterable grid with summary totals, and
 * loads a per-item variance detail for the selected row. Construction loads location metadata
 * first and then the list. Status changes and the search command refetch from the server, while
 * location and search-text changes only re-filter the cached full set. A version counter shared by
 * detail requests lets a newer row selection discard an older response.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.VM.Stock;

/// <summary>The PWA "Audit Report" grid for the desktop app: posted audits over a
/// period with gain/loss totals, expandable into a per-item variance detail.</summary>
public partial class StockAuditReportVM : ObservableObject
{
    public List<string> StatusOptions { get; } = new() { "All", "Open", "Posted", "Cancelled" };

    /// <summary>Outlets to filter by; entry "*" is All locations.</summary>
    public ObservableCollection<StockAuditLocation> LocationOptions { get; } = new()
    {
        new StockAuditLocation { id = "*", name = "All locations" },
    };

    public ObservableCollection<StockAuditReportRow> Rows { get; } = new();

    /// <summary>
    /// The helper receives the first day of the current month, and its result becomes the default
    /// start date.
    /// </summary>
    [ObservableProperty] private DateTime? _fromDate = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
    [ObservableProperty] private DateTime? _toDate = DateTime.Today;
    [ObservableProperty] private string _statusFilter = "All";
    [ObservableProperty] private StockAuditLocation _locationFilter;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _showCost;       // server says the user may see ₹ gain/loss
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoRows))] private bool _isLoading;
    [ObservableProperty] private int _totalAudits, _postedAudits, _openAudits;
    [ObservableProperty] private double _totalGain, _totalLoss, _totalNetValue;
    [ObservableProperty] private string _periodText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))] StockAuditReportRow _selectedRow;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailLines))] StockAuditReport _detail;
    [ObservableProperty] private string _detailMessage = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailLines))] bool _showMatchedLines;

    private List<StockAuditReportRow> _all = new();  // full period set; filters apply client-side
    private int _detailVersion;                      // guards stale detail responses on fast row toggling

    /// <summary>
    /// Sends a GET through the desktop API helper. Any status of 400 or above becomes a
    /// StockAuditReportException carrying the server's "message" field, or a generic text with the
    /// status code. Otherwise the body is deserialized into T, and callers treat a null result as
    /// empty.
    /// </summary>
    private static async Task<T> CallAsync<T>(string path, string query = "")
    {
        var (st, raw) = await PwaStockAuditApi.DesktopAsync("GET", path, query);
        if (st >= 400)
        {
            var msg = $"Request failed ({st}).";
            // The parse is guarded so a non-JSON error body keeps the generic message.
            try { msg = (string)JObject.Parse(raw)["message"] ?? msg; } catch { }
            throw new StockAuditReportException(st, msg);
        }
        return JsonConvert.DeserializeObject<T>(raw);
    }

    /// <summary>
    /// Fire-and-forget: InitAsync catches metadata failures itself, and LoadAsync catches list
    /// failures.
    /// </summary>
    public StockAuditReportVM() { _ = InitAsync(); }

    private async Task InitAsync()
    {
        try
        {
            var meta = await CallAsync<StockAuditMeta>("/v1/audit/meta");
            if (meta?.locations != null) foreach (var l in meta.locations) LocationOptions.Add(l);
        }
        catch (Exception ex) { MessageBox2.GetService().Debug("StockAuditReportVM meta: " + ex.Message, ""); }
        // Set after metadata so the filter always holds an item, even if metadata failed. Its
        // change handler filters the still-empty set before LoadAsync fills it.
        LocationFilter = LocationOptions[0];
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SearchReportAsync() => await LoadAsync();

    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // A cleared date falls back to today.
            var from = (FromDate ?? DateTime.Today).Date;
            var to = (ToDate ?? DateTime.Today).Date;
            // Status goes lowercased, so "Posted" is sent as "posted" and "All" as "all".
            var query = $"from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&status={StatusFilter.ToLowerInvariant()}";
            var r = await CallAsync<StockAuditReportList>("/v1/audit/report-list", query);
            _all = r?.rows ?? new();
            ShowCost = r?.showCost ?? false;
            PeriodText = $"{from:dd MMM yyyy} – {to:dd MMM yyyy}";
            ApplyFilter();
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().ShowE("Stock Audit Report: " + ex.Message);
        }
        finally { IsLoading = false; }
    }

    private void ApplyFilter()
    {
        // The selected id is kept so the same audit can be reselected after the rows are rebuilt.
        // Id 0 is used when nothing is selected.
        var keep = SelectedRow?.id ?? 0;
        var s = (Search ?? "").Trim();
        var loc = LocationFilter?.id ?? "*";
        // Location "*" matches every row. A blank search matches all rows, and otherwise the
        // trimmed text is matched case-insensitively as a substring of name, audit number,
        // adjustment number or creator.
        var rows = _all.Where(r =>
            (loc == "*" || r.locationId == loc) &&
            (s.Length == 0 ||
             r.name.Contains(s, StringComparison.OrdinalIgnoreCase) ||
             r.auditNo.Contains(s, StringComparison.OrdinalIgnoreCase) ||
             r.adjustmentNo.Contains(s, StringComparison.OrdinalIgnoreCase) ||
             r.createdBy.Contains(s, StringComparison.OrdinalIgnoreCase))).ToList();

        Rows.Clear();
        int sl = 0;
        // Serial numbers restart at 1 on every filter pass.
        foreach (var r in rows) { r.SlNo = ++sl; Rows.Add(r); }

        TotalAudits = rows.Count;
        PostedAudits = rows.Count(r => r.status == "Posted");
        // Audits still posting count as open.
        OpenAudits = rows.Count(r => r.status is "Open" or "Posting");
        var posted = rows.Where(r => r.status == "Posted").ToList();
        TotalGain = posted.Sum(r => r.qtyGain ?? 0);
        TotalLoss = posted.Sum(r => r.qtyLoss ?? 0);
        // Gain, loss and value are summed over posted rows only. For example, net values of
        // 100.456 and 20.1 give 120.556, shown as 120.56.
        TotalNetValue = Math.Round(posted.Sum(r => r.netValue ?? 0), 2);
        // HasNoRows depends on Rows.Count, which raises no property change of its own.
        OnPropertyChanged(nameof(HasNoRows));
        // If the kept audit was filtered out, the selection becomes null and the detail clears.
        SelectedRow = Rows.FirstOrDefault(r => r.id == keep);
    }

    public bool HasNoRows => Rows.Count == 0 && !IsLoading;
    public bool HasSelection => SelectedRow != null;

    /// <summary>Variance rows to display — differences first (largest swing on top)
    /// then the matched items at the bottom; matched manual lines only appear when
    /// <see cref="ShowMatchedLines"/> is set.</summary>
    public List<StockAuditResultLine> DetailLines
    {
        get
        {
            var res = Detail?.result;
            if (res == null) return new List<StockAuditResultLine>();
            // Lines whose absolute variance is at most 1e-9 count as matched and are hidden unless
            // ShowMatchedLines is set. Zeroed lines are always included.
            var manual = res.lines.Where(l => ShowMatchedLines || Math.Abs(l.variance) > 1e-9);
            // False sorts before true, so differences come before matched lines. Variances of 3,
            // -5 and -1 then show as -5, -1, 3.
            return manual.Concat(res.zeroed)
                .OrderBy(l => l.VarianceKind == "match")   // differences before matched rows
                .ThenBy(l => l.variance)                   // most-missing first
                .ToList();
        }
    }

    private async Task LoadDetailAsync(StockAuditReportRow row)
    {
        // Incrementing first makes any in-flight older request see a mismatch and drop its result.
        var version = ++_detailVersion;
        Detail = null;
        DetailMessage = "";
        // A null row just clears the detail.
        if (row == null) return;
        if (row.hidden)
        {
            DetailMessage = "This is a blind count — its result is shown to staff who can adjust stock.";
            return;
        }
        try
        {
            var d = await CallAsync<StockAuditReport>($"/v1/audits/{row.id}/report");
            if (version == _detailVersion) Detail = d;   // ignore if the selection moved on
        }
        catch (StockAuditReportException ev) when (ev.Status is 403 or 404)
        {
            if (version == _detailVersion) DetailMessage = ev.Message;
        }
        catch (Exception ex) { if (version == _detailVersion) DetailMessage = ex.Message; }
    }

    /// <summary>
    /// Status is part of the server query, so it needs a refetch, unlike location and search.
    /// </summary>
    partial void OnStatusFilterChanged(string value) => _ = LoadAsync();
    partial void OnLocationFilterChanged(StockAuditLocation value) => ApplyFilter();
    partial void OnSearchChanged(string value) => ApplyFilter();
    /// <summary>
    /// LoadDetailAsync catches its own errors, so the task is not awaited.
    /// </summary>
    partial void OnSelectedRowChanged(StockAuditReportRow value) => _ = LoadDetailAsync(value);

    /// <summary>
    /// Carries the HTTP status so the detail loader can pick out 403 and 404 with a catch filter.
    /// </summary>
    private sealed class StockAuditReportException : Exception
    {
        public int Status { get; }
        public StockAuditReportException(int status, string message) : base(message) { Status = status; }
    }
}
