using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models;

/// <summary>
/// A job-card type (template), stored as `moredetails` of its pelbevan_pref row (mode 'jobcard')
/// and copied into every job card made from it: its fields, the items it puts on the bill, its
/// intake settings, print formats and next-service interval.
/// </summary>
public partial class jobcardtyp
{
    public string jobcardtype { get; set; } = "";
    public ObservableCollection<JobCardField> Data { get; set; } = new();
    public ObservableCollection<JobCardItem> Items { get; set; } = new();
    public JobCardIntake Intake { get; set; } = new();

    /// <summary>The chosen print template of each kind of bill.</summary>
    public string PrintFormatEst { get; set; } = "";
    public string PrintFormatOrder { get; set; } = "";
    public string PrintFormatSale { get; set; } = "";
    /// <summary>The templates on this PC for each kind (filled by <see cref="LoadPrintFormats"/>).</summary>
    [JsonIgnore] public List<string> PrintFormatsEst { get; set; } = new();
    [JsonIgnore] public List<string> PrintFormatsOrder { get; set; } = new();
    [JsonIgnore] public List<string> PrintFormatsSale { get; set; } = new();

    /// <summary>The next service: after NextServiceDuration periods (D, W, M or Y), of NextServiceType.</summary>
    public int NextServiceDuration { get; set; }
    public string NextServicePeriod { get; set; } = "M";
    public string NextServiceType { get; set; } = "";
    public DateTime? NextServiceDate { get; set; }

    /// <summary>An item the type puts on the bill.</summary>
    public partial class JobCardItem
    {
        public string Id { get; set; } = "";
        public string UID { get; set; } = "";
        public string Name { get; set; } = "";
        public double Qty { get; set; }
        public string childId { get; set; } = "";
        public bool isChild { get; set; }
        public bool isEditting { get; set; }
        public JobCardItemMore itemmore { get; set; } = new();

        public JobCardItem ShallowCopy() => (JobCardItem)MemberwiseClone();
    }

    public partial class JobCardItemMore
    {
        public string BatchCode { get; set; } = "";
    }

    /// <summary>
    /// Fills the template lists of <paramref name="jc"/> from the print folder and keeps each
    /// chosen format when it is still there, else takes the kind's default.
    /// </summary>
    public void LoadPrintFormats(jobcardtyp jc)
    {
        jc ??= this;
        jc.PrintFormatsEst = BillFormatHelper.JobCardFormats(BillFormatHelper.JobCardFormatKind.Estimate) ?? new();
        jc.PrintFormatsOrder = BillFormatHelper.JobCardFormats(BillFormatHelper.JobCardFormatKind.Order) ?? new();
        jc.PrintFormatsSale = BillFormatHelper.JobCardFormats(BillFormatHelper.JobCardFormatKind.Sale) ?? new();
        jc.PrintFormatEst = Pick(jc.PrintFormatsEst, jc.PrintFormatEst, BillFormatHelper.JobCardFormatKind.Estimate);
        jc.PrintFormatOrder = Pick(jc.PrintFormatsOrder, jc.PrintFormatOrder, BillFormatHelper.JobCardFormatKind.Order);
        jc.PrintFormatSale = Pick(jc.PrintFormatsSale, jc.PrintFormatSale, BillFormatHelper.JobCardFormatKind.Sale);
    }

    private static string Pick(List<string> list, string current, BillFormatHelper.JobCardFormatKind kind)
    {
        if (!string.IsNullOrWhiteSpace(current) && (list.Count == 0 || list.Any(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase))))
            return current;
        var def = BillFormatHelper.JobCardDefaultTemplate(kind);
        return list.FirstOrDefault(x => string.Equals(BillFormatHelper.TemplateStem(x), def, StringComparison.OrdinalIgnoreCase))
            ?? list.FirstOrDefault() ?? def;
    }

    /// <summary>Takes <paramref name="name"/> as the format of that kind when it is one of its templates.</summary>
    public void SelectPrintFormat(BillFormatHelper.JobCardFormatKind kind, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        var list = kind switch
        {
            BillFormatHelper.JobCardFormatKind.Estimate => PrintFormatsEst,
            BillFormatHelper.JobCardFormatKind.Order => PrintFormatsOrder,
            _ => PrintFormatsSale,
        };
        var match = list?.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        if (match == null) return;
        switch (kind)
        {
            case BillFormatHelper.JobCardFormatKind.Estimate: PrintFormatEst = match; break;
            case BillFormatHelper.JobCardFormatKind.Order: PrintFormatOrder = match; break;
            default: PrintFormatSale = match; break;
        }
    }

    /// <summary>The date <paramref name="duration"/> periods (D, W, M, Y; M when unknown) after <paramref name="from"/>; null without a duration.</summary>
    public static DateTime? ComputeNextServiceDate(DateTime from, int duration, string period)
    {
        if (duration <= 0) return null;
        return (period ?? "M").Trim().ToUpperInvariant() switch
        {
            "D" => from.AddDays(duration),
            "W" => from.AddDays(7 * duration),
            "Y" => from.AddYears(duration),
            _ => from.AddMonths(duration),
        };
    }

    /// <summary>The interval as text, e.g. "3 Months" ("" without a duration).</summary>
    public static string FormatNextServiceInterval(int duration, string period)
    {
        if (duration <= 0) return "";
        string unit = (period ?? "M").Trim().ToUpperInvariant() switch
        {
            "D" => "Day",
            "W" => "Week",
            "Y" => "Year",
            _ => "Month",
        };
        return $"{duration} {unit}{(duration == 1 ? "" : "s")}";
    }

    /// <summary>Sets the next service date from the card's date when the card has none yet.</summary>
    public void EnsureNextServiceDate(DateTime cardDate)
    {
        if (NextServiceDate.HasValue) return;
        ApplyNextServiceDate(cardDate);
    }

    /// <summary>The next service date counted from the card's date (today when it has none).</summary>
    public void ApplyNextServiceDate(DateTime cardDate)
    {
        if (NextServiceDuration <= 0) return;
        var from = cardDate == default ? DateTime.Today : cardDate.Date;
        NextServiceDate = ComputeNextServiceDate(from, NextServiceDuration, NextServicePeriod);
    }
}
