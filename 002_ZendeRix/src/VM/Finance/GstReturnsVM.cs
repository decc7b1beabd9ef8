/*
 * Builds a month's GSTR-3B for display and export, and matches a downloaded GSTR-2B JSON against
 * the books for a date range. The picked MonthKey becomes a first-to-last-day range in MonthRange.
 * ComputeAsync passes that range to PelbeVanGstReturns, and Fill spreads the result over the
 * display collections. Matching runs OpenFileAsync, which holds the JSON in _fileJson, then
 * MatchNowAsync, which rebuilds the warnings, status filters and summary before ApplyFilter fills
 * MatchRows. Both paths share IsBusy, and every command sends its errors to FinanceTools.Report
 * under Title.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using static ZendeRix.cs.PelbeVanGstReturns;
using ZendeRix.Constants;

namespace ZendeRix.VM.Finance;

/// <summary>The GST returns working set: the month's GSTR-3B (auto-filled from
/// PelbeVan) and GSTR-2B matching against the portal. Both compute on demand —
/// nothing is saved unless the user exports.</summary>
public partial class GstReturnsVM : ObservableObject
{
    /// <summary>
    /// Title is the caption for every alert and error report on this screen.
    /// </summary>
    private const string Title = "GST Returns";

    /******* Months the user can pick — the last three years, newest first *******/

    public ObservableCollection<FinanceChoice> Months { get; } = [];

    [ObservableProperty]
    public partial string MonthKey { get; set; } = "";

    /// <summary>
    /// Defaults the month to the previous one, and the books range to that month's first day
    /// through the day before this month starts.
    /// </summary>
    public GstReturnsVM()
    {
        var thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Thirty-six entries: index 0 is the current month and index 35 is 35 months back.
        for (int i = 0; i < 36; i++)
        {
            var m = thisMonth.AddMonths(-i);
            // The key is invariant "yyyy-MM", which MonthRange turns back into a date by appending
            // "-01".
            Months.Add(new FinanceChoice(m.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                m.ToString("MMMM yyyy", CultureInfo.InvariantCulture)));
        }
        var lastMonth = thisMonth.AddMonths(-1);
        MonthKey = lastMonth.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        BooksFrom = lastMonth;
        BooksTo = thisMonth.AddDays(-1);
    }

    /******* GSTR-3B *******/

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReturn), nameof(ReturnHeading))]
    public partial Gstr3b? Return { get; set; }

    /// <summary>
    /// Set by both ComputeAsync and MatchNowAsync and cleared in their finally blocks, so a failure
    /// still ends the busy state.
    /// </summary>
    [ObservableProperty] public partial bool IsBusy { get; set; }

    [ObservableProperty] public partial DateTime BooksFrom { get; set; }

    [ObservableProperty] public partial DateTime BooksTo { get; set; }

    // The table the return is built from: column letters to the right, notes below.
    public ObservableCollection<Gstr3bLine> Outward { get; } = [];
    public ObservableCollection<PlaceRow> InterStateUnregistered { get; } = [];
    public ObservableCollection<Gstr3bLine> Itc { get; } = [];
    public ObservableCollection<Gstr3bExemptLine> ExemptInward { get; } = [];
    public ObservableCollection<Gstr3bNetLine> NetPayable { get; } = [];
    public ObservableCollection<string> Notes { get; } = [];

    /// <summary>
    /// The default of 1 goes straight to the match; a negative value is clamped to 0 there.
    /// </summary>
    [ObservableProperty]
    public partial double Tolerance { get; set; } = 1;

    public bool HasReturn => Return != null;

    public string ReturnHeading => Return == null ? ""
        : $"GSTR-3B for {Return.From:MMMM yyyy}"
          + (Return.Gstin == "" ? " (no GSTIN set)" : " — GSTIN " + Return.Gstin);

    /// <summary>
    /// The collection does not raise this itself, so Fill raises it after refilling the rows.
    /// </summary>
    public bool HasInterStateUnregistered => InterStateUnregistered.Count > 0;

    private (DateTime From, DateTime To) MonthRange()
    {
        // An unparsable or empty key falls back to the current month instead of throwing.
        var from = DateTime.TryParseExact(MonthKey + "-01", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // The last day comes from one month ahead, minus a day; a February key in a leap year
        // gives the 1st through the 29th.
        return (from, from.AddMonths(1).AddDays(-1));
    }

    [RelayCommand]
    private async Task ComputeAsync()
    {
        IsBusy = true;
        try
        {
            var (from, to) = MonthRange();
            var r = await PelbeVanGstReturns.ComputeGstr3bAsync(from, to, "");
            // Fill runs before Return is set, so the tables are already filled when HasReturn and
            // ReturnHeading notify.
            Fill(r);
            Return = r;
            // Moving the books range to the computed month means a later match covers the same
            // period unless the user edits it.
            BooksFrom = from;
            BooksTo = to;
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Each collection is cleared before it is refilled, so computing again replaces the rows
    /// instead of adding to them.
    /// </summary>
    private void Fill(Gstr3b r)
    {
        Outward.Clear();
        // Full takes a whole amount set, while the plain constructor lists the columns and leaves
        // null as blank cells.
        Outward.Add(Gstr3bLine.Full("(a)", "Outward taxable supplies (other than zero rated, nil rated and exempted)",
            r.OutwardTaxable));
        // Zero-rated supplies carry IGST and cess only; the CGST and SGST columns stay blank.
        Outward.Add(new Gstr3bLine("(b)", "Outward taxable supplies (zero rated)",
            r.OutwardZeroRated.Taxable, r.OutwardZeroRated.Igst, null, null, r.OutwardZeroRated.Cess));
        Outward.Add(new Gstr3bLine("(c)", "Other outward supplies (nil rated, exempted)",
            r.OutwardNilExempt.Taxable, null, null, null, null));
        // This unlettered sub-line appears only when the reverse-charge sales value is non-zero.
        if (r.OutwardReverseChargeValue != 0)
            Outward.Add(new Gstr3bLine("", "    of which sales under reverse charge (the buyer pays the tax)",
                r.OutwardReverseChargeValue, null, null, null, null));
        Outward.Add(Gstr3bLine.Full("(d)", "Inward supplies (liable to reverse charge)", r.InwardReverseCharge));
        Outward.Add(new Gstr3bLine("(e)", "Non-GST outward supplies", r.NonGst.Taxable, null, null, null, null));

        InterStateUnregistered.Clear();
        foreach (var row in r.InterStateUnregistered) InterStateUnregistered.Add(row);
        OnPropertyChanged(nameof(HasInterStateUnregistered));

        Itc.Clear();
        Itc.Add(Gstr3bLine.Full("(A)(5)", "ITC available — all other ITC", r.ItcAvailable));
        Itc.Add(Gstr3bLine.Full("", "    Purchases less purchase returns", r.ItcPurchases));
        Itc.Add(Gstr3bLine.Full("", "    Tax on expenses", r.ItcExpenses));
        Itc.Add(Gstr3bLine.Full("", "    Input tax in journal vouchers", r.ItcJournals));
        Itc.Add(Gstr3bLine.Full("(B)", "ITC reversed", r.ItcReversed));
        Itc.Add(Gstr3bLine.Full("(C)", "Net ITC available (A) − (B)", r.ItcNet));

        ExemptInward.Clear();
        ExemptInward.Add(new Gstr3bExemptLine("From a supplier under composition scheme, exempt and nil rated supply",
            r.ExemptInwardInter, r.ExemptInwardIntra));
        // The non-GST inward row is always shown with zeros.
        ExemptInward.Add(new Gstr3bExemptLine("Non-GST supply", 0, 0));

        NetPayable.Clear();
        // Output tax adds normal and zero-rated outward tax, and ITC comes from ItcNet. Net is
        // taken from the computed return, not worked out here.
        NetPayable.Add(new Gstr3bNetLine("IGST", r.OutwardTaxable.Igst + r.OutwardZeroRated.Igst, r.ItcNet.Igst, r.NetPayable.Igst));
        NetPayable.Add(new Gstr3bNetLine("CGST", r.OutwardTaxable.Cgst + r.OutwardZeroRated.Cgst, r.ItcNet.Cgst, r.NetPayable.Cgst));
        NetPayable.Add(new Gstr3bNetLine("SGST / UTGST", r.OutwardTaxable.Sgst + r.OutwardZeroRated.Sgst, r.ItcNet.Sgst, r.NetPayable.Sgst));
        NetPayable.Add(new Gstr3bNetLine("Cess", r.OutwardTaxable.Cess + r.OutwardZeroRated.Cess, r.ItcNet.Cess, r.NetPayable.Cess));
        // The total must come after the four tax rows, because each Sum reads NetPayable at that
        // moment. For example, outputs of 100, 50, 50 and 0 give 200.
        NetPayable.Add(new Gstr3bNetLine("Total",
            NetPayable.Sum(x => x.Output), NetPayable.Sum(x => x.Itc), NetPayable.Sum(x => x.Net)));

        Notes.Clear();
        foreach (var n in r.Notes) Notes.Add(n);
    }

    [RelayCommand]
    private async Task SaveJsonAsync()
    {
        // Without a computed return there is nothing to serialise, so the user is told and the
        // command stops.
        if (Return == null) { MessageBox2.GetService().Alert("Work out the return first.", Title, MessageType.Notification); return; }
        try
        {
            // With no GSTIN the name still has a prefix, giving "GSTR3B_GSTR3B_" followed by the
            // month as MMyyyy.
            var gstin = Return.Gstin == "" ? "GSTR3B" : Return.Gstin;
            var file = $"{gstin}_GSTR3B_{Return.From:MMyyyy}.json";
            var path = await PelbeVanHelper2.GetService().OpenSaveFileDialog(
                "JSON (*.json)|*.json", file);
            // A cancelled dialog gives an empty path, and nothing is written.
            if (string.IsNullOrWhiteSpace(path)) return;
            await File.WriteAllTextAsync(path, PelbeVanGstReturns.Gstr3bJson(Return));
            MessageBox2.GetService().ShowS(path, "GSTR-3B JSON saved", 2);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /******* GSTR-2B matching *******/

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFile))]
    public partial string FileName { get; set; } = "";

    // The downloaded JSON is held here while a match is made against it.
    private string _fileJson = "";

    /// <summary>
    /// Rebuilt after each match; the empty key stands for all rows.
    /// </summary>
    public ObservableCollection<FinanceChoice> StatusFilters { get; } = [];

    [ObservableProperty] public partial string StatusFilter { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMatch))]
    public partial Gstr2bResult? Match { get; set; }

    // The table of the match, filtered for display; the counts stay in Match.
    public ObservableCollection<Gstr2bRow> MatchRows { get; } = [];

    public ObservableCollection<string> MatchWarnings { get; } = [];

    [ObservableProperty] public partial string MatchSummary { get; set; } = "";

    public bool HasFile => FileName != "";
    public bool HasMatch => Match != null;

    [RelayCommand]
    private async Task OpenFileAsync()
    {
        try
        {
            // The dialog may return the text with the path; when it does not, the file is read
            // from disk.
            var (path, content) = await PelbeVanHelper2.GetService().OpenOpenFileDialog(
                "GSTR-2B JSON (*.json)|*.json|All files (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            if (string.IsNullOrWhiteSpace(content)) content = await File.ReadAllTextAsync(path);
            _fileJson = content;
            FileName = Path.GetFileName(path);
            // Opening a file runs the match straight away with the current books range and
            // tolerance.
            await MatchNowAsync();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    [RelayCommand]
    private async Task MatchNowAsync()
    {
        // An empty _fileJson means no file has been opened yet.
        if (_fileJson == "")
        {
            MessageBox2.GetService().Alert("Open the GSTR-2B JSON downloaded from the GST portal first.", Title, MessageType.Notification);
            return;
        }
        // Only the date parts are compared, so a time of day on either bound makes no difference.
        if (BooksFrom.Date > BooksTo.Date)
        {
            MessageBox2.GetService().Alert("The From date is after the To date.", Title, MessageType.Notification);
            return;
        }
        IsBusy = true;
        try
        {
            // Negative tolerance is clamped to 0.
            var result = await PelbeVanGstReturns.MatchGstr2bAsync(_fileJson, BooksFrom.Date, BooksTo.Date, Math.Max(0, Tolerance), "");
            Match = result;
            MatchWarnings.Clear();
            foreach (var w in result.Warnings) MatchWarnings.Add(w);
            // The filter list is rebuilt so each label shows the count from this match.
            StatusFilters.Clear();
            StatusFilters.Add(new FinanceChoice("", $"All ({result.Rows.Count})"));
            // Only statuses that occur get an entry, always in this order; three mismatches give
            // "Mismatch (3)".
            foreach (var s in new[] { "Mismatch", "In books only", "In 2B only", "Probable", "Matched" })
            {
                int n = result.Rows.Count(r => r.Status == s);
                if (n > 0) StatusFilters.Add(new FinanceChoice(s, $"{s} ({n})"));
            }
            MatchSummary = $"GSTIN {(result.Gstin == "" ? "—" : result.Gstin)}, period {(result.Period == "" ? "—" : result.Period)}.  "
                         + $"Tax in 2B {result.PortalTax:N2}   ·   in books {result.BooksTax:N2}   ·   matched {result.MatchedTax:N2}   ·   at risk (in books only) {result.AtRiskTax:N2}";
            // When the old filter no longer exists, resetting it fires OnStatusFilterChanged,
            // which refilters. Otherwise ApplyFilter is called directly, so the rows are filtered
            // exactly once either way.
            if (StatusFilter != "" && !StatusFilters.Any(f => f.Key == StatusFilter))
                StatusFilter = "";
            else
                ApplyFilter();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Picking a filter refills MatchRows at once from the rows already held in Match.
    /// </summary>
    partial void OnStatusFilterChanged(string value) => ApplyFilter();

    /// <summary>
    /// MatchRows holds Gstr2bRow wrappers of the filtered rows, while Match keeps the full set and
    /// its counts.
    /// </summary>
    private void ApplyFilter()
    {
        MatchRows.Clear();
        if (Match == null) return;
        foreach (var row in Match.Rows.Where(r => StatusFilter == "" || r.Status == StatusFilter))
            MatchRows.Add(new Gstr2bRow(row));
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        // An export needs at least one matched row, not just a result.
        if (Match == null || Match.Rows.Count == 0)
        {
            MessageBox2.GetService().Alert("Match a GSTR-2B file first.", Title, MessageType.Notification);
            return;
        }
        try
        {
            // The file is named after the 2B period, or after today's date when the file gave no
            // period.
            var file = "GSTR2B_match_" + (Match.Period == "" ? DateTime.Today.ToString("yyyyMMdd") : Match.Period) + ".xlsx";
            var path = await PelbeVanHelper2.GetService().OpenSaveFileDialog(
                "Excel Workbook (*.xlsx)|*.xlsx", file);
            if (string.IsNullOrWhiteSpace(path)) return;
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("GSTR-2B match");
            string[] headers = ["Status", "Supplier", "GSTIN", "2B number", "2B date", "2B kind", "2B taxable",
                "2B tax", "PelbeVan purchase no.", "Bill no.", "Books date", "Books taxable", "Books tax", "Taxable diff", "Tax diff", "Note"];
            // ClosedXML cells are 1-based, so header i goes to column i + 1.
            for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
            ws.Row(1).Style.Font.Bold = true;
            int r = 2;
            // The export writes every row of the match, whatever filter is shown on screen.
            foreach (var x in Match.Rows.Select(x => new Gstr2bRow(x)))
            {
                ws.Cell(r, 1).Value = x.Status; ws.Cell(r, 2).Value = x.Supplier; ws.Cell(r, 3).Value = x.Gstin;
                ws.Cell(r, 4).Value = x.PortalNumber;
                // Nullable portal and books values are written only when present, so a missing
                // side leaves blank cells.
                if (x.PortalDate is { } pd) ws.Cell(r, 5).Value = pd;
                ws.Cell(r, 6).Value = x.PortalKind;
                if (x.PortalTaxable is { } pt) ws.Cell(r, 7).Value = pt;
                if (x.PortalTax is { } ptax) ws.Cell(r, 8).Value = ptax;
                ws.Cell(r, 9).Value = x.BooksReference; ws.Cell(r, 10).Value = x.BooksNumber;
                if (x.BooksDate is { } bd) ws.Cell(r, 11).Value = bd;
                if (x.BooksTaxable is { } bt) ws.Cell(r, 12).Value = bt;
                if (x.BooksTax is { } btax) ws.Cell(r, 13).Value = btax;
                ws.Cell(r, 14).Value = x.TaxableDiff; ws.Cell(r, 15).Value = x.TaxDiff;
                ws.Cell(r, 16).Value = x.Note;
                r++;
            }
            // Columns 5 and 11 hold the portal and books dates.
            ws.Columns(5, 5).Style.DateFormat.Format = "dd-MM-yyyy";
            ws.Columns(11, 11).Style.DateFormat.Format = "dd-MM-yyyy";
            // These columns are the taxable, tax and difference amounts.
            foreach (var c in new[] { 7, 8, 12, 13, 14, 15 })
                ws.Column(c).Style.NumberFormat.Format = "#,##0.00";
            // Widths are fitted after all rows are written, so they take every value into account.
            ws.Columns().AdjustToContents();
            wb.SaveAs(path);
            MessageBox2.GetService().ShowS(path, "Exported to Excel", 2);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }
}
