/*
 * Loads the transport settings into bindable form fields and editable row collections, and writes
 * them back when saved. LoadAsync starts from the constructor without being awaited and runs again
 * after each successful save, so the form shows what was stored, normalised. SaveSettingsAsync
 * first reloads the stored settings, overwrites them from the form, then saves and reloads. Adding
 * a document kind takes the same load, change and save path at once, apart from the main save.
 * _settings holds the last snapshot loaded or saved.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Transport;

/// <summary>The ontology editor: units (each with factors), freight basis and GST.</summary>
public partial class TransportSettingsVM : ObservableObject
{
    /// <summary>
    /// Snapshot filled by LoadAsync and AddDocTypeAsync. The save path does not write from it; it
    /// reloads the stored settings instead.
    /// </summary>
    TransportSettings _settings = new();

    /// <summary>
    /// Copies of the allowed values, taken once when the view model is built, for the pickers.
    /// </summary>
    public List<string> Bases { get; } = [.. TransportBasis.All];
    public List<string> UnitKinds { get; } = [.. TransportUnitKind.All];
    public List<string> DistanceUnits { get; } = ["KM", "Mile"];

    // Units edit as a flat list of rows (name kind factor) and are saved back as units.
    public ObservableCollection<TransportUnitRow> UnitRows { get; } = [];

    /// <summary>
    /// Declared defaults show only until LoadAsync overwrites them.
    /// </summary>
    [ObservableProperty] private string _setDistanceUnit = "KM";
    [ObservableProperty] private string _setWeightUnit = "MT";
    [ObservableProperty] private string _setVolumeUnit = "m3";
    [ObservableProperty] private bool _setFreeTextDriver = true;
    [ObservableProperty] private bool _setWarnCapacity = true;

    /// <summary>
    /// Each choice carries the rule value and its label. LoadAsync and the save fall back to
    /// "Optional" when the value is not in SiteRule.All.
    /// </summary>
    public List<TransportPick> TripSiteChoices { get; } =
        SiteRule.All.Select(r => new TransportPick(r, SiteRule.Label(r), "")).ToList();
    /// <summary>
    /// The values are the strings "0" and "1" so a picker can bind by value. The save turns "1"
    /// into true and anything else into false.
    /// </summary>
    public List<TransportPick> OrderSiteChoices { get; } =
        [new("0", "Optional", ""), new("1", "Required on every order", "")];

    [ObservableProperty] private string _setTripSiteRule = "Optional";
    [ObservableProperty] private string _setOrderSiteRequired = "0";
    [ObservableProperty] private string _setDefaultBasis = "Trip";
    public List<TransportPick> GstModeChoices { get; } =
        [.. GtaMode.All.Select(m => new TransportPick(m, GtaMode.Label(m), ""))];
    [ObservableProperty] private string _setGstMode = "Service";
    /// <summary>
    /// Start date for the chosen GST mode. The save adds a period from this date only when the mode
    /// in force on it changes.
    /// </summary>
    [ObservableProperty] private DateTime _setGstFrom = DateTime.Today;

    [ObservableProperty] private bool _setFreightAtMaterialRate;
    [ObservableProperty] private bool _setDeductTds;
    [ObservableProperty] private bool _setBlockLapsed;
    [ObservableProperty] private bool _setBlockOverPermit;

    // Concrete: kg = m³ × density at batching.
    public ObservableCollection<DensityRow> DensityRows { get; } = [];
    /// <summary>
    /// WbFromForm maps anything other than "t" to "kg".
    /// </summary>
    public List<string> WeighUnits { get; } = ["kg", "t"];

    [ObservableProperty] private string _wbPort = "";
    [ObservableProperty] private string _setDriverLinkBase = "";
    [ObservableProperty] private string _setDriverAppUrl = "";
    [ObservableProperty] private string _setDieselItem = "";
    [ObservableProperty] private bool _setPayrollHandOff;
    [ObservableProperty] private double _setAllowPerTrip;
    [ObservableProperty] private double _setAllowPerDay;
    [ObservableProperty] private double _setDriverOtRate;
    [ObservableProperty] private double _setCrewAllowPerTrip;
    [ObservableProperty] private double _setCrewAllowPerDay;
    [ObservableProperty] private double _setDeductCap;
    [ObservableProperty] private bool _setDriverPinAlways;
    [ObservableProperty] private bool _setDriverLocationRequired;
    [ObservableProperty] private double _setDriverDayHours = 8.0;
    [ObservableProperty] private double _setFuelTolerance = 15.0;
    /// <summary>
    /// Filled in by the background diesel item lookup in LoadAsync; empty while no item is set.
    /// </summary>
    [ObservableProperty] private string _dieselItemText = "";
    [ObservableProperty] private double _setDriverLinkHours = 72.0;
    /// <summary>
    /// 9600 is also the fallback WbFromForm uses when the baud is zero or negative.
    /// </summary>
    [ObservableProperty] private int _wbBaud = 9600;
    [ObservableProperty] private string _wbUnit = "kg";
    [ObservableProperty] private string _wbPattern = "";
    /// <summary>
    /// Number of matching readings; WbFromForm clamps it to 1 to 20.
    /// </summary>
    [ObservableProperty] private int _wbStable = 3;
    [ObservableProperty] private string _wbCamera = "";
    [ObservableProperty] private bool _wbReason = true;
    [ObservableProperty] private string _wbTestText = "";

    /// <summary>
    /// Rows are edited as charge definitions directly. LoadAsync fills them with copies, so edits
    /// do not reach _settings before a save.
    /// </summary>
    public ObservableCollection<TransportChargeTypeDef> ChargeTypeRows { get; } = [];
    public KeyValuePair<string, string>[] ChargeKinds { get; } =
        [.. ChargeKind.All.Select(k => new KeyValuePair<string, string>(k, ChargeKind.Label(k)))];

    // Cement mills: the loaded order owes three proofs. Each demand is its own switch; off is
    // off. The strict one (received by = the vehicle no is optional) stays, on by default.
    [ObservableProperty] private bool _setPodForSettlement = false;
    [ObservableProperty] private bool _setPodForBilling = false;
    [ObservableProperty] private bool _setPodByRequired = true;

    // Goods received (optional): set above zero, the gap against what went in is the party's
    // account. How much goes missing in transit is the norm, so the norm lives with them.
    [ObservableProperty] private double _setShortageTolerance = 0.0;
    /// <summary>
    /// Clamped to zero or more when saved, like the tolerance above it.
    /// </summary>
    [ObservableProperty] private double _setShortageRate = 0.0;

    // Document kinds: the set, and what adding one turns on.
    [ObservableProperty] private string _docTypesText = "";
    [ObservableProperty] private string _newDocTypeName = "";
    [ObservableProperty] private bool _newDocTypeRequired = false;

    /// <summary>
    /// Lists every GST period with its start date and label, or is empty when there is no history.
    /// </summary>
    [ObservableProperty] private string _gstModeHistory = "";
    /// <summary>
    /// The load is not awaited, so the fields show their declared defaults until it finishes.
    /// </summary>
    public TransportSettingsVM()
    {
        _ = LoadAsync();
    }

    /// <summary>
    /// Permission is checked inside the save and add-document commands, which show a message and
    /// stop when editing is denied.
    /// </summary>
    public bool CanEdit => !TransportCommon.Power.DenyVehicleEdit;
    /// <summary>
    /// False when no government rules are loaded.
    /// </summary>
    public bool IsIndia => PelbevanPref._govRules?.TaxCountryIndia ?? false;

    /// <summary>Premises that declare themselves non-GST-registered hide tax everywhere.</summary>
    public bool HasTax => TransportCommon.HasTax;

    /// <summary>The at-cost switch's label, named for the country's tax: "No GST" in India.</summary>
    public string NoTaxLabel => "No " + TransportCommon.TaxName + " (at cost, e.g. tolls)";
    /// <summary>
    /// Tooltip that goes with NoTaxLabel, using the same tax name.
    /// </summary>
    public string NoTaxTip => "Recovered at cost as the customer's agent: no " + TransportCommon.TaxName + " on it";

    [RelayCommand] private void AddDensity() => DensityRows.Add(new DensityRow());
    /// <summary>
    /// The command parameter may arrive null, so it is guarded before removal.
    /// </summary>
    [RelayCommand] private void RemoveDensity(DensityRow row) { if (row != null) DensityRows.Remove(row); }
    /// <summary>
    /// The ports are read again on each get. LoadAsync raises a change so the list refreshes on
    /// reload.
    /// </summary>
    public IReadOnlyList<string> SerialPorts
        => ZendeRix.Helper.LedCustomerDisplay.PortNames(); // for the weighbridge settings

    /// <summary>The diesel item (<c>items_main.UID</c>), picked from a product list.</summary>
    public ItemsMain SetDieselItemModel
    {
        // Rebuilt from the stored UID on every read.
        get => TransportCommon.ToItem(SetDieselItem, SetDieselItem);
        set
        {
            // A null pick clears the item to an empty UID. The early return stops change events
            // when the pick is unchanged.
            string v = value?.UID ?? "";
            if (v == (SetDieselItem ?? "")) return;
            SetDieselItem = v;
            // The generated change event for SetDieselItem does not cover this derived property,
            // so it is raised here.
            OnPropertyChanged(nameof(SetDieselItemModel));
        }
    }

    /// <summary>
    /// Builds weighbridge settings from the unsaved form, normalising as it goes. A stable count of
    /// 0 becomes 1 and 50 becomes 20, and a blank pattern takes the default from a fresh
    /// WeighbridgeSettings.
    /// </summary>
    WeighbridgeSettings WbFromForm() => new()
    {
        Port = (WbPort ?? "").Trim(),
        Baud = WbBaud <= 0 ? 9600 : WbBaud,
        Unit = WbUnit == "t" ? "t" : "kg",
        Pattern = string.IsNullOrWhiteSpace(WbPattern) ? new WeighbridgeSettings().Pattern : WbPattern.Trim(),
        StableReadings = global::System.Math.Clamp(WbStable, 1, 20),
        CameraUrl = (WbCamera ?? "").Trim(),
        ReasonForManual = WbReason,
    };

    /// <summary>Reads one weight off the scale and shows what came back — so the weighbridge can
    /// be set up (port, baud, pattern, unit factor) without saving a ticket.</summary>
    [RelayCommand]
    private Task TestWeighbridgeAsync() => TransportCommon.Guard(async () =>
    {
        // Placeholder text while the scale is read with the current form values.
        WbTestText = "Reading …";
        var (kg, raw, reason) = await PelbeVanTransportWeigh.ReadScaleAsync(WbFromForm(), 6000);
        // When a reason came back and no positive weight, only the reason is shown. Otherwise the
        // weight has up to three decimals, as in "12,345.5 kg", followed by the raw indicator text
        // and any reason.
        WbTestText = reason.Length > 0 && kg <= 0
            ? reason
            : $"{kg:#,0.###} kg  ·  indicator sent \"{raw}\"" + (reason.Length > 0 ? " · " + reason : "");
    });

    /// <summary>
    /// New rows start with a blank name and the Flat kind. Rows still blank at save time are
    /// dropped.
    /// </summary>
    [RelayCommand] private void AddChargeType() => ChargeTypeRows.Add(new TransportChargeTypeDef { Name = "", Kind = "Flat" });

    [RelayCommand] private void RemoveChargeType(TransportChargeTypeDef row) { if (row != null) ChargeTypeRows.Remove(row); }

    // Adding a document kind is immediate, like adding a charge type: the kind exists for the
    // order page to offer on the next open. Saving the settings would do, but half-saved page
    // state is exactly what this screen is careful not to leave around.
    [RelayCommand]
    private Task AddDocTypeAsync() => TransportCommon.Guard(async () =>
    {
        // Same permission check as the main save.
        if (!CanEdit) { TransportCommon.Info("You do not have permission to change transport settings."); return; }
        string name = (NewDocTypeName ?? "").Trim();
        // An empty or all-space name does nothing, with no message.
        if (name.Length == 0) return;
        // Loads the stored settings rather than using _settings, so other unsaved form edits are
        // not written by this save.
        TransportSettings s = await PelbeVanTransport.LoadSettingsAsync("");
        // The key keeps only letters and digits, so "Way bill #2" becomes "Waybill2".
        string key = new string(name.Where(char.IsLetterOrDigit).ToArray());
        // Rejects a name whose key is empty, or whose key or name matches an existing kind
        // ignoring case.
        if (key.Length == 0 || s.DocumentTypes.Any(t =>
            t.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
            || t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            TransportCommon.Info($"\"{name}\" is already a document kind.");
            return;
        }
        // Keys longer than 40 characters are cut to their first 40.
        s.DocumentTypes.Add(new TransportDocTypeDef { Key = key.Length > 40 ? key[..40] : key, Name = name, Required = NewDocTypeRequired });
        string err = await PelbeVanTransport.SaveSettingsAsync(s, "");
        // A non-empty string means the save failed. The form is left as it was so the entry can be
        // retried.
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        // Keeps the snapshot and the display text in step with what was just stored.
        _settings = s;
        NewDocTypeName = "";
        NewDocTypeRequired = false;
        DocTypesText = DocKindsText(s);
    });

    /// <summary>
    /// A required kind gets a suffix, giving text such as "Invoice (required) · LR".
    /// </summary>
    static string DocKindsText(TransportSettings s) =>
        string.Join(" · ", s.DocumentTypes.Select(t => t.Required ? t.Name + " (required)" : t.Name));

    /// <summary>
    /// Taken from the rows on screen, unsaved ones included. LoadAsync raises their change events
    /// after it refills the rows.
    /// </summary>
    public IEnumerable<string> WeightUnits => UnitRows.Where(u => u.Kind == "Weight").Select(u => u.Name);
    public IEnumerable<string> VolumeUnits => UnitRows.Where(u => u.Kind == "Volume").Select(u => u.Name);

    public async Task LoadAsync()
    {
        // Each group of fields below is copied from the loaded settings, replacing whatever was on
        // screen.
        TransportSettings s = await PelbeVanTransport.LoadSettingsAsync("");
        _settings = s;
        UnitRows.Clear();
        foreach (TransportUnit u in _settings.Units) UnitRows.Add(new TransportUnitRow { Name = u.Name, Kind = u.Kind, Factor = u.Factor });
        SetDistanceUnit = _settings.DistanceUnit;
        SetWeightUnit = _settings.WeightUnit;
        SetVolumeUnit = _settings.VolumeUnit;
        SetFreeTextDriver = _settings.AllowFreeTextDriver;
        SetWarnCapacity = _settings.WarnOverCapacity;
        // A stored rule outside SiteRule.All shows as "Optional".
        SetTripSiteRule = SiteRule.All.Contains(_settings.TripSiteRule) ? _settings.TripSiteRule : "Optional";
        SetOrderSiteRequired = _settings.OrderSiteRequired ? "1" : "0";
        SetDefaultBasis = _settings.DefaultBasis;
        // Shows the mode in force today, not the latest period in the history.
        SetGstMode = _settings.GstModeOn(DateTime.Today);
        // Takes the last period in list order that has already started.
        var now = _settings.GstModes.LastOrDefault(m => m.From.Date <= DateTime.Today);
        // With no such period the date falls back to 1 April of the current April-to-March year. A
        // February date gives the previous year's 1 April, while a May date gives this year's.
        SetGstFrom = now?.From ?? new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
        SetFreightAtMaterialRate = _settings.FreightOnMaterialAtMaterialRate;
        SetDeductTds = _settings.DeductTdsOnOwners;
        SetBlockLapsed = _settings.BlockTripsOnLapsedDocs;
        DensityRows.Clear();
        // Densities are listed sorted by material name.
        foreach (var kv in _settings.Densities.OrderBy(k => k.Key))
            DensityRows.Add(new DensityRow { Material = kv.Key, TonnesPerM3 = kv.Value });
        SetBlockOverPermit = _settings.BlockOverPermit;
        SetDriverLinkBase = _settings.DriverLinkBase;
        SetDriverLinkHours = _settings.DriverLinkHours;
        SetDriverAppUrl = _settings.DriverAppUrl;
        SetDriverPinAlways = _settings.DriverPinAlways;
        SetDriverLocationRequired = _settings.DriverLocationRequired;
        SetFuelTolerance = _settings.FuelTolerancePct;
        SetPayrollHandOff = _settings.PayrollHandOff;
        SetAllowPerTrip = _settings.DriverAllowancePerTrip;
        SetAllowPerDay = _settings.DriverAllowancePerDay;
        SetDriverDayHours = _settings.DriverDayHours;
        SetDriverOtRate = _settings.DriverOtRatePerHour;
        SetDeductCap = _settings.PayrollDeductionCapPct;
        SetCrewAllowPerTrip = _settings.CrewAllowancePerTrip;
        SetCrewAllowPerDay = _settings.CrewAllowancePerDay;
        SetDieselItem = _settings.DieselItemUid;
        // SetDieselItem was set directly, so the picker's bound model is told to refresh.
        OnPropertyChanged(nameof(SetDieselItemModel));
        DieselItemText = "";
        // The item lookup runs in the background so the load does not wait on it. A null result
        // reports the item as missing.
        if (_settings.DieselItemUid.Length > 0)
            _ = Task.Run(async () =>
            {
                TransportItemFacts? it = await PelbeVanTransport.ItemFactsAsync(_settings.DieselItemUid, "");
                DieselItemText = it == null ? "The diesel item is missing from the item list."
                    : $"Diesel item: {it.Name} ({it.Uid}). Buy it into the \"Diesel bowser\" location; issue it on Vehicle Expenses with paid from \"Own diesel stock\".";
            });
        WeighbridgeSettings wb = _settings.Weighbridge;
        WbPort = wb.Port;
        WbBaud = wb.Baud;
        WbUnit = wb.Unit;
        WbPattern = wb.Pattern;
        WbStable = wb.StableReadings;
        WbCamera = wb.CameraUrl;
        WbReason = wb.ReasonForManual;
        WbTestText = "";
        // Refreshes the serial port list at the same time as the weighbridge fields.
        OnPropertyChanged(nameof(SerialPorts));
        ChargeTypeRows.Clear();
        // Each charge type is copied, so edits on screen change only the rows until they are
        // saved.
        foreach (TransportChargeTypeDef c in _settings.ChargeTypes)
            ChargeTypeRows.Add(new TransportChargeTypeDef
            {
                Key = c.Key, Name = c.Name, Kind = c.Kind, Rate = c.Rate, FreeHours = c.FreeHours,
                OwnerSharePct = c.OwnerSharePct, PureAgent = c.PureAgent, Hidden = c.Hidden,
            });
        SetPodForSettlement = _settings.RequirePodForSettlement;
        SetPodForBilling = _settings.RequirePodForBilling;
        SetPodByRequired = _settings.PodReceivedByRequired;
        SetShortageTolerance = _settings.ShortageTolerancePct;
        SetShortageRate = _settings.ShortageRate;
        DocTypesText = DocKindsText(_settings);
        // Empty when there is no history. Otherwise each period is shown as "from dd-MM-yyyy
        // label".
        GstModeHistory = _settings.GstModes.Count == 0 ? ""
            : "Kept so older trips bill as they were: " + string.Join(" · ", _settings.GstModes.Select(m => $"from {m.From:dd-MM-yyyy} {GtaMode.Label(m.Mode)}"));
        // The unit pickers depend on UnitRows, which was refilled above.
        OnPropertyChanged(nameof(WeightUnits));
        OnPropertyChanged(nameof(VolumeUnits));
    }

    /// <summary>
    /// New unit rows start as Weight with a factor of 1.
    /// </summary>
    [RelayCommand] private void AddUnit() => UnitRows.Add(new TransportUnitRow { Name = "", Kind = "Weight", Factor = 1 });
    [RelayCommand] private void RemoveUnit(TransportUnitRow row) { if (row != null) UnitRows.Remove(row); }

    /// <summary>
    /// Discards unsaved edits by reloading from storage.
    /// </summary>
    [RelayCommand] private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private Task SaveSettingsAsync() => TransportCommon.Guard(async () =>
    {
        // Without permission the save stops before anything is read or written.
        if (!CanEdit) { TransportCommon.Info("You do not have permission to change transport settings."); return; }
        // Starts from the stored settings, so fields this form never sets, such as the document
        // kinds, keep their stored values.
        TransportSettings s = await PelbeVanTransport.LoadSettingsAsync("");
        s.DistanceUnit = (SetDistanceUnit ?? "").Trim();
        s.WeightUnit = SetWeightUnit;
        s.VolumeUnit = SetVolumeUnit;
        s.AllowFreeTextDriver = SetFreeTextDriver;
        s.WarnOverCapacity = SetWarnCapacity;
        // Same fallback as LoadAsync, so an unknown rule is never stored.
        s.TripSiteRule = SiteRule.All.Contains(SetTripSiteRule) ? SetTripSiteRule : "Optional";
        s.OrderSiteRequired = SetOrderSiteRequired == "1";
        s.DefaultBasis = SetDefaultBasis;
        s.FreightOnMaterialAtMaterialRate = SetFreightAtMaterialRate;
        s.DeductTdsOnOwners = SetDeductTds;
        s.BlockTripsOnLapsedDocs = SetBlockLapsed;
        s.Weighbridge = WbFromForm();
        s.DriverLinkBase = (SetDriverLinkBase ?? "").Trim();
        // A trailing slash on the app address is removed.
        s.DriverAppUrl = (SetDriverAppUrl ?? "").Trim().TrimEnd('/');
        // A zero or negative tolerance is saved as 15.
        s.FuelTolerancePct = SetFuelTolerance > 0 ? SetFuelTolerance : 15;
        s.PayrollHandOff = SetPayrollHandOff;
        // Money and allowance values are floored at zero. Hours are clamped to 0 to 24, and the
        // deduction cap to 0 to 100.
        s.DriverAllowancePerTrip = System.Math.Max(0, SetAllowPerTrip);
        s.DriverAllowancePerDay = System.Math.Max(0, SetAllowPerDay);
        s.DriverDayHours = System.Math.Clamp(SetDriverDayHours, 0, 24);
        s.DriverOtRatePerHour = System.Math.Max(0, SetDriverOtRate);
        s.PayrollDeductionCapPct = System.Math.Clamp(SetDeductCap, 0, 100);
        s.CrewAllowancePerTrip = System.Math.Max(0, SetCrewAllowPerTrip);
        s.CrewAllowancePerDay = System.Math.Max(0, SetCrewAllowPerDay);
        s.DieselItemUid = (SetDieselItem ?? "").Trim();
        // Link hours are rounded to whole hours, so 36.6 becomes 37. Anything below 1 is saved as
        // 72.
        s.DriverLinkHours = SetDriverLinkHours >= 1 ? (int)System.Math.Round(SetDriverLinkHours) : 72;
        s.DriverPinAlways = SetDriverPinAlways;
        s.DriverLocationRequired = SetDriverLocationRequired;
        // Drops rows with no material or no positive density. Duplicates, matched on the trimmed
        // name ignoring case, keep the first row: "M20" at 2.4 and "m20 " at 2.5 store only M20 at
        // 2.4.
        s.Densities = DensityRows.Where(d => !string.IsNullOrWhiteSpace(d.Material) && d.TonnesPerM3 > 0)
            .GroupBy(d => d.Material.Trim(), System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().TonnesPerM3, System.StringComparer.OrdinalIgnoreCase);
        s.BlockOverPermit = SetBlockOverPermit;
        // The screen rows themselves are stored, less those with blank names. Missing keys are
        // made from the name's letters and digits, the same rule as document kinds.
        s.ChargeTypes = ChargeTypeRows.Where(c => !string.IsNullOrWhiteSpace(c.Name)).ToList();
        foreach (TransportChargeTypeDef c in s.ChargeTypes.Where(c => string.IsNullOrWhiteSpace(c.Key)))
            c.Key = new string(c.Name.Where(char.IsLetterOrDigit).ToArray());
        s.RequirePodForSettlement = SetPodForSettlement;
        s.RequirePodForBilling = SetPodForBilling;
        s.PodReceivedByRequired = SetPodByRequired;
        // Shortage tolerance and rate are floored at zero.
        s.ShortageTolerancePct = System.Math.Max(0, SetShortageTolerance);
        s.ShortageRate = System.Math.Max(0, SetShortageRate);
        // A period is added only when the chosen mode differs from the one in force on the chosen
        // date, or when there is no history and the mode is not "Service". A period already
        // starting on that day is replaced, and earlier periods stay so older trips keep their
        // mode.
        string newMode = GtaMode.Normalize(SetGstMode);
        if (s.GstModeOn(SetGstFrom) != newMode || (s.GstModes.Count == 0 && newMode != "Service"))
        {
            s.GstModes.RemoveAll(m => m.From.Date == SetGstFrom.Date);
            s.GstModes.Add(new GtaModePeriod { From = SetGstFrom.Date, Mode = newMode });
        }
        // Unit names are trimmed, and rows with blank names are dropped.
        s.Units = UnitRows.Where(u => !string.IsNullOrWhiteSpace(u.Name))
            .Select(u => new TransportUnit { Name = u.Name.Trim(), Kind = u.Kind, Factor = u.Factor }).ToList();
        string err = await PelbeVanTransport.SaveSettingsAsync(s, "");
        // On failure the error is shown and the unsaved form stays for another try.
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        TransportCommon.Saved("Transport settings saved");
        // Reloads so the form shows the clamped, trimmed and defaulted values that were stored.
        await LoadAsync();
    });
}
