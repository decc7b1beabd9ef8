/*
 * Runs the hire-contract screen: it loads vehicles and the contracts of the picked customer (or of
 * every customer), edits one contract in a form, and works out a contract's bill for the
 * DateFrom–DateTo period. The worked-out bill is held in _bill and shown through HireLines and the
 * title and text fields. From there it can be put on a new draft sales invoice or printed as a PDF
 * log sheet. Changing the customer filter, either date or reloading the list clears the bill, so
 * an action never uses a bill for a period or list that is no longer on screen. A sequence counter
 * drops contract lists that come back after a newer load has started.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using ZendeRix.Constants;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using PelbeVanInvoiceHelper = ZendeRix.cs.PelbeVanInvoiceHelper;

namespace ZendeRix.VM.Transport;

/// <summary>
/// Hire contracts — this is how a vehicle's money is earned. A contract pins the pick for a date range and a customer; the
/// bill is worked out from that customer's own timecard logs for the period.
/// </summary>
public partial class TransportHireContractsVM : ObservableObject
{
    /// <summary>
    /// Set by LoadContractsAsync, for example "3 active · 5 in all · every customer".
    /// </summary>
    [ObservableProperty] private string _hireSummary = "";

    /// <summary>
    /// Holds every vehicle, inactive ones included. HcVehicles keeps only those whose Status is not
    /// "Inactive". EditContract falls back to this list, so a contract on an inactive vehicle still
    /// shows its vehicle.
    /// </summary>
    private List<TransportVehicle> _allVehicles = [];
    public ObservableCollection<TransportHireContract> Contracts { get; } = [];
    public ObservableCollection<TransportVehicle> HcVehicles { get; } = [];
    public List<string> HireBases { get; } = [.. HireBasis.All];

    public TransportHireContractsVM()
    {
        // The load task is discarded, so construction does not wait for it.
        _ = LoadAsync();
    }
    /// <summary>
    /// The period starts on the first of the current month and ends today. Changing either date
    /// clears any worked-out bill.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private TransportPick? _hcCustomerFilter;
    public Models.CustomerModel HcCustomerModel
    {
        get => TransportCommon.ToCustomer(HcCustomerFilter?.Id, HcCustomerFilter?.Name);
        // Ids are compared with null read as "". Picking the customer already in the filter
        // returns early, so it raises no change and no reload.
        set { if ((value?.id ?? "") == (HcCustomerFilter?.Id ?? "")) return; HcCustomerFilter = TransportCommon.ToPick(value); }
    }

    partial void OnHcCustomerFilterChanged(TransportPick? value)
    {
        // These derived properties read HcCustomerFilter, so they are raised here by hand. The
        // reload that follows also clears the bill.
        OnPropertyChanged(nameof(HcCustomerModel));
        OnPropertyChanged(nameof(HcFormCustomerText));
        OnPropertyChanged(nameof(HcFormCustomerId));
        OnPropertyChanged(nameof(HcFormCustomerName));
        _ = LoadContractsAsync();
    }

    /// <summary>The customer the contract being edited belongs to (taken from the filter when none has been added yet).</summary>
    public string HcFormCustomerId => (HcId > 0 && _hcCustomer != null ? _hcCustomer : HcCustomerFilter)?.Id ?? "";
    public string HcFormCustomerName => (HcId > 0 && _hcCustomer != null ? _hcCustomer : HcCustomerFilter)?.Name ?? "";
    /// <summary>
    /// With no contract customer and no filter, this shows "Pick the customer" instead of "For "
    /// and a name.
    /// </summary>
    public string HcFormCustomerText => (HcId > 0 && _hcCustomer != null ? _hcCustomer : HcCustomerFilter) is { } c ? "For " + c.Name : "Pick the customer";

    public async Task LoadAsync()
    {
        await TransportCommon.Guard(async () =>
        {
            _allVehicles = await PelbeVanTransport.ListVehiclesAsync(true, "");
            HcVehicles.Clear();
            // Only the exact status text "Inactive" is left out.
            foreach (var v in _allVehicles.Where(v => v.Status != "Inactive")) HcVehicles.Add(v);
            // A refresh leaves a contract that is being edited (HcId > 0) untouched in the form,
            // so unsaved entries survive it.
            if (HcId == 0) ClearHireForm();
            await LoadContractsAsync();
        });
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    // ===== Form ===================================================================
    [ObservableProperty] private long _hcId;
    [ObservableProperty] private TransportVehicle? _hcVehicle;
    [ObservableProperty] private string _hcSite = "";
    [ObservableProperty] private string _hcBasis = "Hour";
    [ObservableProperty] private double _hcRate;
    [ObservableProperty] private bool _hcOperated = true;
    [ObservableProperty] private bool _hcDieselByClient;
    [ObservableProperty] private double _hcDayHours = 8;
    [ObservableProperty] private double _hcMinHours;
    [ObservableProperty] private double _hcGuaranteed;
    [ObservableProperty] private double _hcOtRate;
    [ObservableProperty] private double _hcIdleRate;
    [ObservableProperty] private double _hcBreakdownDays;
    [ObservableProperty] private double _hcMob;
    [ObservableProperty] private double _hcDemob;
    [ObservableProperty] private DateTime _hcFrom = DateTime.Today;
    [ObservableProperty] private DateTime? _hcTo;

    public string HcFormTitle => HcId > 0 ? $"Edit hire contract HC-{HcId:0000}" : "New hire contract";
    public bool HcIsNew => HcId == 0;
    public string HcGuaranteeLabel => HcBasis == "Day" ? "Days guaranteed / month" : "Hours guaranteed / month";

    partial void OnHcIdChanged(long value)
    {
        OnPropertyChanged(nameof(HcFormTitle));
        OnPropertyChanged(nameof(HcIsNew));
    }

    partial void OnHcBasisChanged(string value) => OnPropertyChanged(nameof(HcGuaranteeLabel));

    private async Task LoadContractsAsync()
    {
        // Each call takes a new number. After the await, a result whose number is no longer
        // current is dropped. For example, if the filter goes to A and then B, A's late list holds
        // 1 while _hcSeq is 2, so it never overwrites B's list.
        int seq = ++_hcSeq;
        TransportPick? cust = HcCustomerFilter;
        var list = await PelbeVanTransportHire.ListAsync(cust?.Id ?? "", true, "");
        if (seq != _hcSeq) return;
        Contracts.Clear();
        foreach (var c in list) Contracts.Add(c);
        HireSummary = $"{list.Count(c => c.IsActive)} active · {list.Count} in all · " + (cust == null ? "every customer" : cust.Name);
        // The shown bill may belong to a contract that has left the list, so it is cleared.
        ClearBill();
    }

    /// <summary>
    /// The customer of the contract loaded by EditContract. While HcId &gt; 0, it takes precedence
    /// over the filter so the contract keeps its owner. ClearHireForm sets it back to null.
    /// </summary>
    private TransportPick? _hcCustomer;
    private int _hcSeq;

    private void ClearHireForm()
    {
        // Setting HcId to 0 raises the title and HcIsNew through OnHcIdChanged. _hcCustomer is a
        // plain field, so the customer properties are raised by hand below.
        _hcCustomer = null; HcId = 0; HcVehicle = null; HcSite = ""; HcBasis = "Hour"; HcRate = 0; HcOperated = true;
        HcDieselByClient = false; HcDayHours = 8; HcMinHours = 0; HcGuaranteed = 0; HcOtRate = 0; HcIdleRate = 0; HcBreakdownDays = 0;
        HcMob = 0; HcDemob = 0; HcFrom = DateTime.Today; HcTo = null;
        OnPropertyChanged(nameof(HcFormCustomerText));
        OnPropertyChanged(nameof(HcFormCustomerId));
        OnPropertyChanged(nameof(HcFormCustomerName));
    }

    [RelayCommand]
    private void NewContract() => ClearHireForm();

    [RelayCommand]
    private void EditContract(TransportHireContract? c)
    {
        if (c == null) return;
        _hcCustomer = new TransportPick(c.CustomerId, c.CustomerName, "");
        HcId = c.Id;
        // Active vehicles are searched first, then all vehicles. If neither list has the id, the
        // vehicle is left null.
        HcVehicle = HcVehicles.FirstOrDefault(v => v.Id == c.VehicleId) ?? _allVehicles.FirstOrDefault(v => v.Id == c.VehicleId);
        HcSite = c.Site; HcBasis = c.RateBasis; HcRate = c.Rate; HcOperated = c.Operated; HcDieselByClient = c.DieselByClient;
        HcDayHours = c.DayHours; HcMinHours = c.MinHoursDay; HcGuaranteed = c.GuaranteedQty;
        HcOtRate = c.OtRate; HcIdleRate = c.IdleRate; HcBreakdownDays = c.BreakdownDays;
        HcMob = c.MobAmount; HcDemob = c.DemobAmount; HcFrom = c.ValidFrom; HcTo = c.ValidTo;
        OnPropertyChanged(nameof(HcFormCustomerText));
        OnPropertyChanged(nameof(HcFormCustomerId));
        OnPropertyChanged(nameof(HcFormCustomerName));
    }

    [RelayCommand]
    private Task SaveContractAsync() => TransportCommon.Guard(async () =>
    {
        // The same choice the form's customer properties make: the edited contract's customer,
        // otherwise the filter.
        TransportPick? cust = HcId > 0 && _hcCustomer != null ? _hcCustomer : HcCustomerFilter;
        if (cust == null) { TransportCommon.Info("Find the customer first (the box above the list)."); return; }
        // The permission check comes before any fetch or save, so a denied user changes nothing.
        if (TransportCommon.Power.DenyRateEdit) { TransportCommon.Info("You do not have permission to change rates."); return; }
        // The stored contract is read only to carry its Status and Notes, which the form does not
        // edit. A new contract gets "Active" and an empty note.
        var existing = HcId > 0 ? await PelbeVanTransportHire.GetAsync(HcId, "") : null;
        var c = new TransportHireContract
        {
            Id = HcId, CustomerId = cust.Id, CustomerName = cust.Name, Site = HcSite,
            VehicleId = HcVehicle?.Id ?? "", RateBasis = HcBasis, Rate = HcRate, Operated = HcOperated, DieselByClient = HcDieselByClient,
            DayHours = HcDayHours, MinHoursDay = HcMinHours, GuaranteedQty = HcGuaranteed,
            OtRate = HcOtRate, IdleRate = HcIdleRate, BreakdownDays = HcBreakdownDays,
            MobAmount = HcMob, DemobAmount = HcDemob,
            ValidFrom = HcFrom, ValidTo = HcTo, Status = existing?.Status ?? "Active", Notes = existing?.Notes ?? ""
        };
        var err = await PelbeVanTransportHire.SaveAsync(c, "");
        // A non-empty error string means the save failed. The form is then kept as entered.
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        TransportCommon.Saved("Hire contract " + c.ContractNo + " saved");
        // The form is cleared before the reload, so the next entry starts as a new contract.
        ClearHireForm();
        await LoadContractsAsync();
    });

    [RelayCommand]
    private Task CloseContractAsync(TransportHireContract? c) => TransportCommon.Guard(async () =>
    {
        // Null or inactive contracts return without a message.
        if (c is not { IsActive: true }) return;
        // The last day is the period's end, moved up to the contract's start if it falls before
        // it. For example, ValidFrom on the 10th and DateTo on the 5th gives the 10th.
        var last = DateTo.Date < c.ValidFrom.Date ? c.ValidFrom.Date : DateTo.Date;
        if (!await TransportCommon.ConfirmAsync($"Close {c.ContractNo} ({c.VehicleNo}) with {last:dd-MM-yyyy} as its last day? Its logs can still be billed; demobilisation is billed with the last period.")) return;
        var err = await PelbeVanTransportHire.CloseAsync(c.Id, last, "");
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        await LoadContractsAsync();
    });

    // ===== Work out a hire contract's bill ====================================
    /// <summary>
    /// A hire contract's bill — worked out from that customer's timecard logs for the picked period and put on the screen;
    /// "Create a sales bill" opens a draft sales invoice with its lines.
    /// </summary>
    private HireBill? _bill;
    public ObservableCollection<HireBillLine> HireLines { get; } = [];

    [ObservableProperty] private bool _hasHireBill;
    [ObservableProperty] private string _hireBillTitle = "";
    [ObservableProperty] private string _hireBillText = "";
    /// <summary>
    /// Changing this re-prepares the shown bill for the same contract, so demobilisation is added
    /// or removed at once.
    /// </summary>
    [ObservableProperty] private bool _hcIncludeDemob;

    partial void OnHcIncludeDemobChanged(bool value)
    {
        if (_bill != null) _ = PrepareHireBillAsync(_bill.Contract);
    }

    partial void OnDateFromChanged(DateTime value) => ClearBill();
    partial void OnDateToChanged(DateTime value) => ClearBill();
    /// <summary>
    /// The bill and everything showing it are reset together, so HasHireBill never stays true
    /// without a _bill.
    /// </summary>
    private void ClearBill()
    {
        _bill = null;
        HireLines.Clear();
        HasHireBill = false;
        HireBillTitle = "";
        HireBillText = "";
    }

    [RelayCommand]
    private Task PrepareHireBillAsync(TransportHireContract? c) => TransportCommon.Guard(async () =>
    {
        if (c == null) return;
        // The period and the demobilisation flag are passed as they stand on screen when the
        // command runs.
        var bill = await PelbeVanTransportHire.PrepareAsync(c.Id, DateFrom, DateTo, HcIncludeDemob, "");
        // On error the earlier bill, if any, stays in _bill and on screen.
        if (bill.Error.Length > 0) { TransportCommon.Info(bill.Error); return; }
        _bill = bill;
        HireLines.Clear();
        foreach (var l in bill.Lines) HireLines.Add(l);
        HasHireBill = true;
        // Hours run are the sum of Worked over the bill's days. The total is before tax.
        HireBillTitle = $"{c.ContractNo} · {c.VehicleNo} · {bill.From:dd-MM-yyyy} to {bill.To:dd-MM-yyyy} · {bill.Logs.Count} log(s) · " +
                        $"{TransportCommon.Num(bill.Days.Sum(d => d.Worked))} hrs run · total {TransportCommon.Money(bill.Total)} before tax";
        HireBillText = string.Join("  ", bill.Notes);
    });

    [RelayCommand]
    // Puts the bill on a new draft sales invoice, with the vehicle's cost centre and number.
    private Task CreateHireInvoiceAsync() => TransportCommon.Guard(async () =>
    {
        // Taken into a local so the awaits below all work on this one bill.
        var bill = _bill;
        if (bill == null || bill.Lines.Count == 0) { TransportCommon.Info("Nothing to bill for this contract in the period."); return; }
        // Both the invoice menu flag and a NewInvoice menu entry are needed.
        if (!PelbevanPref._runtime.Menu.ShowInvoice || !PelbevanPref._runtime.Menu.Data.Any(x => x.Uri == MenuUri.NewInvoice))
        { TransportCommon.Info("You have no permission to make invoices."); return; }
        var taken = await PelbeVanTransport.FindBilledElsewhereAsync(bill.Logs.Select(t => t.TripNo), "", "");
        // When another bill already holds some of the logs, each is listed as trip number → other
        // bill. The bill is then worked out again, and no invoice is opened.
        if (taken.Count > 0) { TransportCommon.Error("Some logs were billed meanwhile:\n" + string.Join("\n", taken.Select(kv => kv.Key + " → " + kv.Value))); await PrepareHireBillAsync(bill.Contract); return; }
        var customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(x => x.cosid == bill.Contract.CustomerId);
        // If the customer is not in the cached active list, the list is loaded once and searched
        // again before giving up.
        if (customer == null) { await CrmStatic._customerList.LoadCustomer(); customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(x => x.cosid == bill.Contract.CustomerId); }
        if (customer == null) { TransportCommon.Error("Customer " + bill.Contract.CustomerName + " is not in the active customer list."); return; }
        var invoice = new Models.SalesModel.InvoiceMainDatas(SalesWindowType.Trading);
        PelbeVanInvoiceHelper.ShowSalesWindow(invoice);
        // The window is shown first. Task.Yield gives control back once before the customer is set
        // and the lines are filled.
        await Task.Yield();
        invoice.CustomerSelected = customer;
        var err = await PelbeVanTransportHire.FillAsync(invoice, bill, "");
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        var veh = await PelbeVanTransport.GetVehicleAsync(bill.Contract.VehicleId, "");
        // If the vehicle is not found, the invoice keeps its own cost centre and vehicle number.
        if (veh != null) { invoice.Orderx.cost_center = veh.CostCentreId; invoice.Shipmentx.vehicleno = veh.VehicleNo; }
        TransportCommon.Info(bill.Contract.ContractNo + "'s bill is on the new invoice. Check it and save; its logs are marked billed when it is saved.");
        // The bill is cleared so the same bill cannot be pushed onto a second invoice from this
        // screen.
        ClearBill();
    });

    /// <summary>
    /// Prints the hire log sheet for the worked-out bill and opens the PDF. The built in sheet is written to the settings folder once,
    /// so it can be edited there.
    /// </summary>
    [RelayCommand]
    private Task OpenLogSheetAsync() => TransportCommon.Guard(async () =>
    {
        var bill = _bill;
        if (bill == null) { TransportCommon.Info("Work out the bill first (Bill period)."); return; }
        var pdf = await PelbeVanTransportHire.RenderLogSheetAsync(bill, "");
        if (pdf == null || pdf.Length == 0) { TransportCommon.Error("The log sheet drew nothing."); return; }
        // Drop the editable copy next to the other settings, once.
        try
        {
            // The copy is written only when the folder exists and no file of that name is there.
            // An edited copy is never overwritten, and any file error is ignored.
            var folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            var newer = Path.Combine(folder, "TransportHireLogSheet.json");
            if (Directory.Exists(folder) && !File.Exists(newer)) await File.WriteAllTextAsync(newer, PelbeVanTransportHire.BuiltInLogSheet());
        }
        catch { /* the built in sheet will do */ }
        var dir = Path.Combine(Path.GetTempPath(), "PelbeVan", "Transport");
        Directory.CreateDirectory(dir);
        // The name is built from the contract number and the bill's start date in yyyyMMdd.
        // Printing the same contract and start again replaces the earlier file.
        var file = Path.Combine(dir, $"LogSheet-{bill.Contract.ContractNo}-{bill.From:yyyyMMdd}.pdf");
        await File.WriteAllBytesAsync(file, pdf);
        // UseShellExecute opens the PDF with the program the system has set for that file type.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    });
}
