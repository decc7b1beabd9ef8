using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>
/// One figure on the totals strip.
/// </summary>
public sealed record TransportReportTile(string Label, string Value, string Icon,
                                         string Tint, string Accent);

/// <summary>
/// The transport report pages: operations or financial, as a picker over all reports
/// or as a single report.
/// </summary>
public partial class TransportReportsVM : ObservableObject, ITransportReportExport
{
// Column names whose values are money.
private static readonly string[] MoneyWords =
{
"freight", "amount", "revenue", "cost", "billed", "paid", "due", "settled", "accrued",
"charges", "material", "profit", "expense", "tds", "pay", "value", "net", "gross",
"royalty", "share", "allowance", "total"
};
// Accent colours, cycled in column order — the tiles deliberately don't mean anything.
private static readonly (string Tint, string Accent)[] Palette =
{
("#262196F3", "#5AA9F0"),
("#2E14B8A6", "#3CC8B4"),
("#2E9C6ADE", "#B48AF0"),
("#33FF9800", "#F0A040"),
};
/// <summary>
/// This is a case-insensitive substring match, so "Total freight" counts as money.
/// </summary>
internal static bool IsMoney(DataColumn c) =>
MoneyWords.Any(w => c.ColumnName.Contains(w, StringComparison.OrdinalIgnoreCase));
public TransportReportsVM() : this(false) { }
/// <summary>
/// Built for one report only.
/// </summary>
public TransportReportsVM(string report)
{
IsSingle = true;
IsFinancial = System.Linq.Enumerable.Contains(PelbeVanTransportReports.Financial, report);
Reports.Add(report);
// Set through the field so no search starts from the constructor; InitAsync runs the first one.
_selectedReport = report;
PelbeVanBranchScope.ReportSelectionChanged += OnOutletChanged;
_ = InitAsync();
}
/// <summary>Lists the financial or the operations reports for the picker.</summary>
protected TransportReportsVM(bool financial)
{
IsFinancial = financial;
foreach (var r in financial ? PelbeVanTransportReports.Financial : PelbeVanTransportReports.Operations)
Reports.Add(r);
// The catalog list must not be empty, or this throws.
_selectedReport = Reports[0];
PelbeVanBranchScope.ReportSelectionChanged += OnOutletChanged;
_ = InitAsync();
}
// Re-runs the report when the outlet selection changes.
private void OnOutletChanged() => SearchReportAsync();
public bool IsFinancial { get; }
public bool IsSingle { get; }
public bool ShowPicker => !IsSingle;
public string PageTitle => IsSingle
? SelectedReport
: IsFinancial ? "Transport financial reports" : "Transport operations reports";
/// <summary>The catalog's entry for the selected report.</summary>
private PelbeVanTransportReports.ReportMenu? Menu =>
PelbeVanTransportReports.MenuReports.FirstOrDefault(m => m.Report == SelectedReport);
public string Description => Menu?.Description ?? "";
public string IconKey => Menu is { } m ? "IC_" + m.Uri
: IsFinancial ? "IC_TransportFinReport" : "IC_TransportOpsReport";
public string KindText => IsFinancial ? "Financial report" : "Operations report";
public bool ShowEmpty => !HasRows && Message.Length > 0;
public bool HasNote => Note.Length > 0;
[ObservableProperty] private string _selectedReport;
[ObservableProperty] private DateTime _dateFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
[ObservableProperty] private DateTime _dateTo = DateTime.Today;
[ObservableProperty] private TransportVehicle? _vehicleFilter;
public ObservableCollection<string> Reports { get; } = new();
public ObservableCollection<TransportVehicle> VehicleFilters { get; } = new();
public ObservableCollection<TransportReportTile> Tiles { get; } = new();
[ObservableProperty] private DataView? _rows;
[ObservableProperty] private string _note = "";
[ObservableProperty] private bool _busy;
[ObservableProperty] private string _message = "";
[ObservableProperty] private string _rowCountText = "";
[ObservableProperty] private bool _hasRows;
/// <summary>The last result, for export.</summary>
public TransportReportResult? ExportResult => _result;
/// <summary>The result's title, or the selected report's name before a result exists.</summary>
public string ExportHeading => _result?.Title ?? SelectedReport;
/// <summary>The period and, when one is picked, the vehicle.</summary>
public string ExportSubHead =>
$"{DateFrom:dd/MM/yyyy} to {DateTo:dd/MM/yyyy}" +
(VehicleFilter is { Id.Length: > 0 } v ? " · " + v.VehicleNo : "");
partial void OnSelectedReportChanged(string value)
{
// These computed properties read SelectedReport and would otherwise stay stale.
OnPropertyChanged(nameof(PageTitle));
OnPropertyChanged(nameof(Description));
OnPropertyChanged(nameof(IconKey));
_ = SearchReportAsync();
}
partial void OnDateFromChanged(DateTime value) => _ = SearchReportAsync();
partial void OnDateToChanged(DateTime value) => _ = SearchReportAsync();
partial void OnVehicleFilterChanged(TransportVehicle? value) => _ = SearchReportAsync();
partial void OnNoteChanged(string value) => OnPropertyChanged(nameof(HasNote));
partial void OnMessageChanged(string value) => OnPropertyChanged(nameof(ShowEmpty));
partial void OnHasRowsChanged(bool value) => OnPropertyChanged(nameof(ShowEmpty));
private async Task InitAsync()
{
try
{
// An empty Id means no vehicle filter, both for the search and for ExportSubHead.
VehicleFilters.Add(new TransportVehicle { Id = "", VehicleNo = "All vehicles" });
foreach (var v in await PelbeVanTransport.ListVehiclesAsync(true, ""))
VehicleFilters.Add(v);
// Set through the field so no search starts here. The one search runs below, even if the vehicle
// list failed to load.
_vehicleFilter = VehicleFilters[0];
OnPropertyChanged(nameof(VehicleFilter));
}
catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "TransportReports.Init"); }
await SearchReportAsync();
}
private int _seq;
private TransportReportResult? _result;
/// <summary>
/// Totals-strip tiles for a result: one per numeric column of the totals row, at most four.
/// </summary>
private static IEnumerable<TransportReportTile> BuildTiles(TransportReportResult r, DataRow? total)
{
if (total is null) yield break;
// Ordinal 0 holds the "Total" label. Only cells that are actually double become tiles, so null or
// text totals are skipped.
var sums = r.Table.Columns.Cast<DataColumn>()
.Where(c => c.Ordinal > 0 && r.Numeric.Contains(c.ColumnName) && total[c] is double)
.ToList();
// Non-money columns are ranked by what they measure; money columns keep the report's order.
var first = new[] { "trip", "distance", "hour", "weight", "load" };
int Precedence(DataColumn c)
{
var at = Array.FindIndex(first, w => c.ColumnName.Contains(w, StringComparison.OrdinalIgnoreCase));
// Unmatched columns rank last. OrderBy is stable, so ties keep column order.
return at < 0 ? first.Length : at;
}
var scalars = sums.Where(c => !IsMoney(c)).OrderBy(Precedence).ToList();
var money = sums.Where(IsMoney).ToList();
// Four tiles a row, so the mix should put a money tile up top — unless the report has none.
var pick = scalars.Take(money.Count > 0 ? 2 : 4).Concat(money).Take(4).ToList();
if (pick.Count < 4) pick.AddRange(scalars.Except(pick).Take(4 - pick.Count));
var i = 0;
// Tiles appear in the table's column order, not in ranking order, and the palette cycles in that
// order.
foreach (var c in sums.Where(pick.Contains))
{
var (tint, accent) = Palette[i++ % Palette.Length];
yield return new TransportReportTile(c.ColumnName,
((double)total[c]).ToString("#,##0.##"), IconFor(c.ColumnName, IsMoney(c)), tint, accent);
}
}
// Picks a tile icon from the column's name.
private static string IconFor(string column, bool money)
{
var c = column.ToLowerInvariant();
// The first match wins, so "Trip distance" gets the trip icon. "tds" is checked before the generic
// money icon.
if (c.Contains("trip")) return "Map24";
if (c.Contains("vehicle")) return "VehicleTruckProfile24";
if (c.Contains("load")) return "BoxMultiple24";
if (c.Contains("distance") || c.Contains("reading") || c.Contains("run")) return "Location24";
if (c.Contains("hour") || c.Contains("day")) return "Clock24";
if (c.Contains("weight") || c.Contains("qty") || c.Contains("quantity") || c.Contains("litre")) return "Scales24";
if (c.Contains("tds")) return "ReceiptMoney24";
if (money) return "Money24";
return "DataBarVertical24"; // counts and averages
}
[RelayCommand]
private async Task SearchReportAsync()
{
// Each run takes a new number; a run that finishes after a newer one has started drops its result,
// error and Busy reset, so only the latest run updates the page.
var seq = ++_seq;
// A caller who may not see profit gets no financial report, except vehicle expenses.
if (IsFinancial && TransportCommon.Power.HideProfit && SelectedReport != "Vehicle expenses")
{
// The previous result is dropped too, so ExportResult is null.
Rows = null; _result = null; Tiles.Clear(); HasRows = false; RowCountText = ""; Busy = false;
Message = "You do not have permission to see revenue, cost and profit.";
return;
}
Busy = true;
try
{
var r = await PelbeVanTransportReports.RunAsync(SelectedReport, DateFrom, DateTo, VehicleFilter?.Id ?? "", "");
if (seq != _seq) return;
_result = r;
Rows = r.Table.DefaultView;
// A first cell of "Total" marks the totals row, which is not counted as a row.
Note = r.Note;
// Only a string first cell can match. The last such row is taken.
var totals = r.Table.Rows.Cast<DataRow>().LastOrDefault(x => x[0] as string == "Total");
// The totals row is left out of the caption: 11 table rows with a totals row read "10 rows".
// HasRows still counts it.
var caption = r.Table.Rows.Count - (totals is null ? 0 : 1);
HasRows = r.Table.Rows.Count > 0;
// For example, 1234 reads "1,234 rows", and 1 reads "1 row".
RowCountText = caption == 1 ? "1 row" : $"{caption:#,0} rows";
Tiles.Clear();
foreach (var t in BuildTiles(r, totals)) Tiles.Add(t);
Message = HasRows ? "" : "Nothing in this period.";
}
catch (Exception ex)
{
if (seq == _seq)
{ Message = ex.Message; HasRows = false; MessageBox2.GetService().Debug(ex.Message, "TransportReports.Search"); }
}
finally { if (seq == _seq) Busy = false; }
}
}

public sealed class TransportOperationsReportVM : TransportReportsVM
{
public TransportOperationsReportVM() : base(false) { }
}

public sealed class TransportFinancialReportVM : TransportReportsVM
{
public TransportFinancialReportVM() : base(true) { }
}
