using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models;

/// <summary>
/// A job-card type (template), stored as `moredetails` of its pelbevan_pref row (mode 'jobcard')
/// and copied into every job card made from it: its fields, the items it puts on the bill, its
/// intake settings, print formats and next-service interval.
/// </summary>
public partial class jobcardtyp : INotifyPropertyChanged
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

        /// <summary>The item picked for the line being entered (not stored).</summary>
        [JsonIgnore] public ItemsModel.ItemsMain? SelectedItem { get; set; }

        /// <summary>Clears the line being entered.</summary>
        public void Dispose()
        {
            Id = ""; UID = ""; Name = ""; Qty = 0; childId = ""; isChild = false; isEditting = false;
            itemmore = new JobCardItemMore();
            SelectedItem = null;
        }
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

    // The editing side of a job card type (the job card type editor works on it): the field and
    // item being entered, the panels shown, the stored types to choose from, and the print formats
    // the type offers per kind of bill. None of the editing state is stored with the template.
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    private JobCardField _jcField = new() { UniqueID = Guid.NewGuid().ToString("N") };

    private JobCardItem _jcItem = new() { Qty = 1 };

    private JobCardField? _selectItem;

    private jobcardformType _selectedFormType = new();

    private ObservableCollection<jobcardformType> _formsTypes = new();

    private List<OptionsList> _nestedParentList = new();

    /// <summary>The field being added or edited.</summary>
    [JsonIgnore] public JobCardField JCField { get => _jcField; set { _jcField = value ?? new JobCardField(); OnPropertyChanged(); } }

    /// <summary>The item being added or edited.</summary>
    [JsonIgnore] public JobCardItem JCItem { get => _jcItem; set { _jcItem = value ?? new JobCardItem(); OnPropertyChanged(); OnPropertyChanged(nameof(Qty)); } }

    /// <summary>The quantity of the item being entered.</summary>
    [JsonIgnore] public double Qty { get => JCItem.Qty; set { if (JCItem.Qty == value) return; JCItem.Qty = value; OnPropertyChanged(); } }

    [JsonIgnore] public JobCardTypeUI UI { get; set; } = new();

    /// <summary>The field selected in the field grid.</summary>
    [JsonIgnore] public JobCardField? SelectItem { get => _selectItem; set { _selectItem = value; OnPropertyChanged(); } }

    /// <summary>The stored job card types to choose from (filled by <see cref="LoadStats"/>).</summary>
    [JsonIgnore] public ObservableCollection<jobcardformType> FormsTypes { get => _formsTypes; set { _formsTypes = value ?? new(); OnPropertyChanged(); } }

    /// <summary>
    /// The job card type being edited. Choosing a stored type loads its template (fields, items,
    /// intake, print formats, next service) into this one.
    /// </summary>
    [JsonIgnore]
    public jobcardformType SelectedFormType
    {
        get => _selectedFormType;
        set
        {
            if (ReferenceEquals(_selectedFormType, value)) return;
            _selectedFormType = value ?? new jobcardformType();
            OnPropertyChanged();
            if (!string.IsNullOrEmpty(_selectedFormType.id))
                LoadTemplate(_selectedFormType);
        }
    }

    /// <summary>The options a nested combo box option can hang under.</summary>
    [JsonIgnore] public List<OptionsList> NestedParentList { get => _nestedParentList; set { _nestedParentList = value ?? new(); OnPropertyChanged(); } }

    /// <summary>The print formats the type offers for each kind of bill.</summary>
    public ObservableCollection<JobCardBillFormat> BillFormatsEst { get; set; } = new();

    public ObservableCollection<JobCardBillFormat> BillFormatsOrder { get; set; } = new();

    public ObservableCollection<JobCardBillFormat> BillFormatsSale { get; set; } = new();

    /// <summary>Reads the stored job card types (pelbevan_pref mode 'jobcard'); the chosen one is kept by id.</summary>
    public async Task LoadStats()
    {
        var rows = await PelbeVanDb.MySQLSelectTAsync(
            "SELECT `id`, COALESCE(`moredetails`->>'$.jobcardtype','') AS 'Jobcardtype', `moredetails` FROM `pelbevan_pref` WHERE `mode` = @mode ORDER BY `id`;",
            r => new jobcardformType
            {
                id = PelbeVanDb.SafeStr(r, "id"),
                Jobcardtype = PelbeVanDb.SafeStr(r, "Jobcardtype"),
                moredetails = PelbeVanDb.SafeStr(r, "moredetails")
            },
            parameters: new Dictionary<string, object?> { ["@mode"] = "jobcard" });
        FormsTypes = new ObservableCollection<jobcardformType>(rows ?? new List<jobcardformType>());
        if (!string.IsNullOrEmpty(_selectedFormType.id))
        {
            var again = FormsTypes.FirstOrDefault(x => x.id == _selectedFormType.id);
            if (again != null) { _selectedFormType = again; OnPropertyChanged(nameof(SelectedFormType)); }
        }
    }

    /// <summary>Loads a stored template into this type; an unreadable template leaves it as it is.</summary>
    private void LoadTemplate(jobcardformType type)
    {
        var stored = ZendeRixHelper.TryDeserialize<jobcardtyp>(type.moredetails);
        if (stored == null) return;
        jobcardtype = string.IsNullOrEmpty(stored.jobcardtype) ? type.Jobcardtype : stored.jobcardtype;
        Data = stored.Data ?? new();
        Items = stored.Items ?? new();
        Intake = stored.Intake ?? new();
        PrintFormatEst = stored.PrintFormatEst;
        PrintFormatOrder = stored.PrintFormatOrder;
        PrintFormatSale = stored.PrintFormatSale;
        NextServiceDuration = stored.NextServiceDuration;
        NextServicePeriod = stored.NextServicePeriod;
        NextServiceType = stored.NextServiceType;
        NextServiceDate = stored.NextServiceDate;
        BillFormatsEst = stored.BillFormatsEst ?? new();
        BillFormatsOrder = stored.BillFormatsOrder ?? new();
        BillFormatsSale = stored.BillFormatsSale ?? new();
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Offers the options of the field being entered as parents of a nested option.</summary>
    public void LoadNestedParentCombo()
    {
        if (JCField.Listitems != null && JCField.Listitems.Count > 0)
        {
            NestedParentList = JCField.Listitems.Select(x => x.ShallowCopy()).ToList();
            UI.NestedParentShow = true;
        }
        else
        {
            NestedParentList = new List<OptionsList>();
            UI.NestedParentShow = false;
        }
    }

    private ObservableCollection<JobCardBillFormat> BillFormats(BillFormatHelper.JobCardFormatKind kind) => kind switch
    {
        BillFormatHelper.JobCardFormatKind.Estimate => BillFormatsEst,
        BillFormatHelper.JobCardFormatKind.Order => BillFormatsOrder,
        _ => BillFormatsSale,
    };

    /// <summary>Adds a print format for that kind of bill (once, any case); the first one becomes the chosen format.</summary>
    public void AddPrintFormat(BillFormatHelper.JobCardFormatKind kind, string name)
    {
        name = (name ?? "").Trim();
        if (name == "") return;
        var list = BillFormats(kind);
        if (list.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) return;
        list.Add(new JobCardBillFormat { Name = name });
        switch (kind)
        {
            case BillFormatHelper.JobCardFormatKind.Estimate: if (string.IsNullOrWhiteSpace(PrintFormatEst)) PrintFormatEst = name; break;
            case BillFormatHelper.JobCardFormatKind.Order: if (string.IsNullOrWhiteSpace(PrintFormatOrder)) PrintFormatOrder = name; break;
            default: if (string.IsNullOrWhiteSpace(PrintFormatSale)) PrintFormatSale = name; break;
        }
        OnPropertyChanged(string.Empty);
    }

    /// <summary>Removes a print format; when it was the chosen one, the next remaining one (or none) is chosen.</summary>
    public void RemovePrintFormat(BillFormatHelper.JobCardFormatKind kind, JobCardBillFormat? format)
    {
        if (format == null) return;
        var list = BillFormats(kind);
        list.Remove(format);
        string next = list.FirstOrDefault()?.Name ?? "";
        switch (kind)
        {
            case BillFormatHelper.JobCardFormatKind.Estimate: if (string.Equals(PrintFormatEst, format.Name, StringComparison.OrdinalIgnoreCase)) PrintFormatEst = next; break;
            case BillFormatHelper.JobCardFormatKind.Order: if (string.Equals(PrintFormatOrder, format.Name, StringComparison.OrdinalIgnoreCase)) PrintFormatOrder = next; break;
            default: if (string.Equals(PrintFormatSale, format.Name, StringComparison.OrdinalIgnoreCase)) PrintFormatSale = next; break;
        }
        OnPropertyChanged(string.Empty);
    }
}
