/*
 * Edits the organisation rules on a working copy and writes them back, together with staff powers
 * and invoice counter rows, to MySQL. The constructor copies PelbevanPref._orgRules into
 * TempRules. LoadAsync then fills the staff powers, printer configurations, ledger and account
 * lists and counter values, and builds the printer and table-scope pickers over that copy.
 * Commands change TempRules and the bound collections in memory. Counter rows are the exception:
 * they are inserted or deleted in the `invoiceno` table at once. SaveClick serializes TempRules,
 * stores it with any changed powers in one batch, and replaces PelbevanPref._orgRules with a deep
 * copy. The pickers and lists stay null or empty until LoadAsync has run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using Newtonsoft.Json;
using ZendeRix.Constants;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows.Input;
using System.Data.Common;
using MySqlConnector;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.ComponentModel;

namespace ZendeRix.VM.More;

public partial class OrganizationRulesVM : ObservableObject
{
    /// <summary>
    /// The rules pages work on a copy of the saved rules in force (PelbevanPref._orgRules, read
    /// from pelbevan_pref 'OrgRules' at login); SaveClick puts the copy in force. The screen that
    /// opens the pages starts LoadAsync for the lists.
    /// </summary>
    public OrganizationRulesVM()
    {
        // These collections are created before anything reads them. BuildPrinterPickers and the
        // custom order-type cards receive these same instances, and LoadPrinterConfigsAsync
        // refreshes PrinterConfigList in place rather than replacing it.
        PrinterConfigList = new();
        InvoiceNoRows = new();
        AvailablePrinter = new();
        AllowanceAccounts = new();
        DeductionAccounts = new();
        // When no rules are in force yet, editing starts from a new OrgRules. DeepCopy means edits
        // made here do not reach PelbevanPref._orgRules until SaveClick copies TempRules back.
        TempRules = (PelbevanPref._orgRules ?? new OrgRules()).DeepCopy();
    }

    public async Task LoadAsync()
    {
        // Task.Yield hands control back to the caller before the first query runs, so the caller's
        // await returns to it early.
        await Task.Yield();

        // ListPower adds rows one by one through listStaffPowerAdd, and each add raises a change.
        // The raise after it marks the end of the whole load.
        await ListPower();
        OnPropertyChanged("_listStaffPowerAll");

        // Printer configurations must be loaded before BuildPrinterPickers, because the server
        // pickers are built from PrinterConfigList.
        await LoadPrinterConfigsAsync();
        await LoadInventoryLedgerOptionsAsync();

        // InitializeTempRulesAsync loads the accounts, which resolve the stored salary account
        // ids, and the invoice counters. The order-type route raise after it re-reads
        // OrderTypePrinterIsRemote from TempRules.
        await InitializeTempRulesAsync();
        RaiseOrderTypeRouteChanged();
        BuildPrinterPickers();
        // The table-scope pickers may load restaurant floors first, so they are awaited
        // separately, after the printer pickers.
        await BuildTableScopePickersAsync();

        await LoadCounterBranchOptionsAsync();
    }

    /// <summary>
    /// Stays empty on a single-branch setup. Otherwise it holds an "All outlets" entry with Id 0
    /// followed by every branch that PelbeVanBranches.ListAsync returns.
    /// </summary>
    [JsonIgnore] public ObservableCollection<PelbeVanBranch> CounterBranchOptions { get; } = new();
    [JsonIgnore] public bool ShowCounterBranch => PelbeVanBranchScope.IsMultiBranch;

    private async Task LoadCounterBranchOptionsAsync()
    {
        // Single-branch installs skip the query, and the list stays empty.
        if (!PelbeVanBranchScope.IsMultiBranch) return;
        var all = await PelbeVanBranches.ListAsync();
        CounterBranchOptions.Clear();

        // The Id 0 entry is placed ahead of the real branches each time the list is rebuilt.
        CounterBranchOptions.Add(new PelbeVanBranch { Id = 0, Name = "All outlets" });
        foreach (var b in all)
            CounterBranchOptions.Add(b);
        OnPropertyChanged(nameof(ShowCounterBranch));
    }

    /// <summary>
    /// The getter creates an empty OrgRules when the field is null. The setter raises a change only
    /// when a different instance is assigned. Replacing the instance leaves the pickers built by
    /// BuildPrinterPickers bound to the old POS object.
    /// </summary>
    public OrgRules TempRules { get => tempRules ??= new OrgRules(); set { if (tempRules == value) return; tempRules = value; OnPropertyChanged(nameof(TempRules)); } }
    OrgRules? tempRules;

    public List<CountryCodeInfo> CountryCodeList => CountryCodes.CountryCodeList;
    [JsonIgnore] public List<string> SurchargeTypes { get; }
    /// <summary>
    /// Each pair holds a TableAfterBillingOptions key and its display text. The list is built once
    /// per view model instance, in the order of TableAfterBillingOptions.All.
    /// </summary>
    [JsonIgnore]
    public List<KeyValuePair<string, string>> TableAfterBillingOptionsList { get; } =
        TableAfterBillingOptions.All.Select(k => new KeyValuePair<string, string>(k, TableAfterBillingOptions.Display(k))).ToList();
    [JsonIgnore] public List<StringContentStringValueModel> NumberSystemOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> AddOnChargesTypeOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> DiscountLimitModeOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> ReturnSettlementDefaultOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> SaleLocationOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> DatePrefixOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> BranchCodePositionOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> TrackNoFromOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> PaymentDefaultOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> PartPaymentDefaultOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> InvPaymentDefaultOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> InvPartPaymentDefaultOptions { get; }
    [JsonIgnore] public ObservableCollection<string> AvailablePrinter { get; set; }
    [JsonIgnore] public ObservableCollection<PrinterConfigurationModel> PrinterConfigList { get; }
    /// <summary>
    /// These three lists are assigned in LoadInventoryLedgerOptionsAsync. Until then, or if that
    /// load throws on the first run, they are null.
    /// </summary>
    [JsonIgnore] public List<StringContentStringValueModel> InventoryLossLedgerOptions { get; private set; }
    [JsonIgnore] public List<StringContentStringValueModel> InventoryGainLedgerOptions { get; private set; }
    [JsonIgnore] public List<StringContentStringValueModel> InventoryAbnormalLedgerOptions { get; private set; }

    /// <summary>
    /// These two labels are the first entries of the ledger pickers. LedgerOptions gives each of
    /// them the value "".
    /// </summary>
    private const string KeepInClosingStock = "Keep in closing stock";
    private const string BuiltInLossOfStock = "Built-in Loss of Stock line";

    // Ledger options for the inventory loss / gain / abnormal pickers, read from the
    // Chart of Accounts by group.
    private async Task LoadInventoryLedgerOptionsAsync()
    {
        try
        {
            // Subgroups and accounts are loaded first, because LedgerOptions reads
            // AccountsModel._allAccList._usersList directly.
            await AccountsModel._allAccList.LoadAccSubGroup();
            await AccountsModel._allAccList.LoadAllAccounts();
            // Each list starts with its own built-in choice, stored as "".
            InventoryLossLedgerOptions = LedgerOptions(KeepInClosingStock, 14, 15);
            // The gain list draws only from group 12. The loss and abnormal lists draw from groups
            // 14 and 15 and differ only in their first entry.
            InventoryGainLedgerOptions = LedgerOptions(KeepInClosingStock, 12);
            InventoryAbnormalLedgerOptions = LedgerOptions(BuiltInLossOfStock, 14, 15);
            OnPropertyChanged(nameof(InventoryLossLedgerOptions));
            OnPropertyChanged(nameof(InventoryAbnormalLedgerOptions));
            OnPropertyChanged(nameof(InventoryGainLedgerOptions));
        }
        catch (Exception ex)
        {
            // On failure the lists keep their previous values, and only a debug message is shown.
            MessageBox2.GetService().Debug(ex.Message, "Inventory ledger options");
        }
    }

    // Refresh the ObservableCollection in place so bindings stay intact.
    private async Task LoadPrinterConfigsAsync()
    {
        try
        {
            var fetched = new List<PrinterConfigurationModel>();
            // Only active configurations are read, sorted by name.
            const string sql = "SELECT `id`,`Name`,`ServerHost`,`LocalPrinterName`,`Active` FROM `printer_configuration` WHERE `Active`=1 ORDER BY `Name`;";
            // The stream maps each row, and the loop gathers all rows before the bound list is
            // touched.
            await foreach (var p in PelbeVanDb.MySQLStreamAsync<PrinterConfigurationModel>(sql,
                r => new PrinterConfigurationModel
                {
                    Id = r.GetInt32("id"),
                    Name = r.GetString("Name"),
                    ServerHost = r.GetString("ServerHost"),
                    LocalPrinterName = r.GetString("LocalPrinterName"),
                    Active = r.GetBoolean("Active"),
                }))
                fetched.Add(p);

            // ToList takes a snapshot of the stale entries first, because removing from
            // PrinterConfigList while enumerating it would throw. Example: the list holds ids 1,
            // 2, 3 and the fetch returns 2, 3, 4. Id 1 is removed, 2 and 3 are updated in place,
            // and 4 is appended.
            foreach (var stale in PrinterConfigList.Where(x => fetched.All(f => f.Id != x.Id)).ToList())
                PrinterConfigList.Remove(stale);
            foreach (var row in fetched)
            {
                // Existing entries are updated field by field so that objects already held by
                // pickers stay the same instances. New rows go at the end, so the list can drift
                // out of name order after a refresh.
                var existing = PrinterConfigList.FirstOrDefault(x => x.Id == row.Id);
                if (existing == null) PrinterConfigList.Add(row);
                else { existing.Name = row.Name; existing.ServerHost = row.ServerHost; existing.LocalPrinterName = row.LocalPrinterName; existing.Active = row.Active; }
            }
        }
        catch { }
    }

    // True = print on this till (remote off); false = relay via the server printer.
    public bool OrderTypePrintLocal
    {
        get => !TempRules.POS.OrderTypePrinterIsRemote;
        // Only a true value acts. The false a radio button sends when it is unchecked is ignored,
        // so the pair behaves as one switch. Example: remote is false and OrderTypePrintServer is
        // set to true. The flag becomes true and both properties raise a change.
        set { if (value && TempRules.POS.OrderTypePrinterIsRemote) { TempRules.POS.OrderTypePrinterIsRemote = false; RaiseOrderTypeRouteChanged(); } }
    }
    public bool OrderTypePrintServer
    {
        get => TempRules.POS.OrderTypePrinterIsRemote;
        set { if (value && !TempRules.POS.OrderTypePrinterIsRemote) { TempRules.POS.OrderTypePrinterIsRemote = true; RaiseOrderTypeRouteChanged(); } }
    }
    /// <summary>
    /// Both properties read the same flag, so both must be raised whenever it changes or when
    /// TempRules is first loaded.
    /// </summary>
    private void RaiseOrderTypeRouteChanged()
    {
        OnPropertyChanged(nameof(OrderTypePrintLocal));
        OnPropertyChanged(nameof(OrderTypePrintServer));
    }

    /// <summary>
    /// These four are null until BuildPrinterPickers runs from LoadAsync.
    /// </summary>
    [JsonIgnore] public PrinterPickerSet BillPrinters { get; private set; }
    [JsonIgnore] public PrinterPickerSet BillServers { get; private set; }
    [JsonIgnore] public PrinterPickerSet KotPrinters { get; private set; }
    [JsonIgnore] public PrinterPickerSet KotServers { get; private set; }

    // Seed the bill/KOT local + server-config pickers from the loaded rules.
    private void BuildPrinterPickers()
    {
        // The lambdas capture this POS object. If TempRules or its POS is replaced later, the
        // pickers keep writing to the old object until they are rebuilt.
        var p = TempRules.POS;
        // Each tuple is the getter and setter for one order type, in the order table, delivery,
        // take-away, online. The bill and KOT local pickers choose from the names in
        // AvailablePrinter.
        BillPrinters = PrinterPickerSet.ForNames(AvailablePrinter,
            (() => p.TableOrderPrinterName, v => p.TableOrderPrinterName = v),
            (() => p.DeliveryOrderPrinterName, v => p.DeliveryOrderPrinterName = v),
            (() => p.TakeAwayOrderPrinterName, v => p.TakeAwayOrderPrinterName = v),
            (() => p.OnlineOrderPrinterName, v => p.OnlineOrderPrinterName = v));
        KotPrinters = PrinterPickerSet.ForNames(AvailablePrinter,
            (() => p.TableOrderKotPrinterName, v => p.TableOrderKotPrinterName = v),
            (() => p.DeliveryOrderKotPrinterName, v => p.DeliveryOrderKotPrinterName = v),
            (() => p.TakeAwayOrderKotPrinterName, v => p.TakeAwayOrderKotPrinterName = v),
            (() => p.OnlineOrderKotPrinterName, v => p.OnlineOrderKotPrinterName = v));
        // The server pickers choose from PrinterConfigList and store remote ids, not printer
        // names.
        BillServers = PrinterPickerSet.ForConfigs(PrinterConfigList,
            (() => p.TableOrderPrinterRemoteId, v => p.TableOrderPrinterRemoteId = v),
            (() => p.DeliveryOrderPrinterRemoteId, v => p.DeliveryOrderPrinterRemoteId = v),
            (() => p.TakeAwayOrderPrinterRemoteId, v => p.TakeAwayOrderPrinterRemoteId = v),
            (() => p.OnlineOrderPrinterRemoteId, v => p.OnlineOrderPrinterRemoteId = v));
        KotServers = PrinterPickerSet.ForConfigs(PrinterConfigList,
            (() => p.TableOrderKotPrinterRemoteId, v => p.TableOrderKotPrinterRemoteId = v),
            (() => p.DeliveryOrderKotPrinterRemoteId, v => p.DeliveryOrderKotPrinterRemoteId = v),
            (() => p.TakeAwayOrderKotPrinterRemoteId, v => p.TakeAwayOrderKotPrinterRemoteId = v),
            (() => p.OnlineOrderKotPrinterRemoteId, v => p.OnlineOrderKotPrinterRemoteId = v));

        // Per-card pickers for the custom order-type cards (bill/KOT × local/server).
        foreach (var c in TempRules.POS.CustomOrderTypes ?? new ObservableCollection<PosOrderTypeConfigItem>())
            c.BuildPickers(AvailablePrinter, PrinterConfigList);

        // The change notices are raised after all four sets are assigned, because these properties
        // have plain auto setters.
        OnPropertyChanged(nameof(BillPrinters));
        OnPropertyChanged(nameof(BillServers));
        OnPropertyChanged(nameof(KotPrinters));
        OnPropertyChanged(nameof(KotServers));
    }

    #region Bill-to-order-type restriction pickers

    // Loads the floors if needed, then builds the table-scope pickers from them.
    private async Task BuildTableScopePickersAsync()
    {
        try
        {
            // Floors are loaded with reload only when the list is missing or empty. Otherwise the
            // cached floors are used.
            if (PelbevanPref._FloorList == null || PelbevanPref._FloorList.Data.Count == 0)
                await PelbeVanHelper1.LoadRestaurantFloors(reload: true);
            // If the floors are still null after loading, the pickers are built from an empty
            // collection instead of failing.
            TempRules.POS.BuildTableScopePickers(PelbevanPref._FloorList?.Data ?? new ObservableCollection<SingleFloor>());
        }
        catch (Exception ex) { MessageBox2.GetService().Debug("BuildTableScopePickersAsync: " + ex.Message, ""); }
    }

    #endregion

    #region Salary

    [JsonIgnore] public List<StringContentStringValueModel> AllowanceCalcTypeOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> AllowanceCalcTypeAddOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> DeductionCalcTypeAddOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> DeductionCalcTypeOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> LateActionOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> CentralSyncRackPromptOptions { get; }

    // Opens the Share Settings dialog; reload so the card reflects what was chosen.
    [JsonIgnore] public ICommand CentralSyncShareSettingsBtn => new RelayCommand(_ => CentralSyncShareSettingsClick(), null);

    private void CentralSyncShareSettingsClick()
    {
        // After the dialog call returns, the values are read back from PelbevanPref._orgRules.
        // CentralSyncShare is taken through Copy(), while the other three are assigned as they
        // are.
        PelbeVanMainHelper2.GetService().CentralSyncShareSettings();
        // The four central-sync fields in TempRules now mirror PelbevanPref._orgRules. The other
        // unsaved edits in TempRules are left as they are.
        TempRules.CentralSyncShare = PelbevanPref._orgRules.CentralSyncShare.Copy();
        TempRules.CentralSyncShareVariants = PelbevanPref._orgRules.CentralSyncShareVariants;
        TempRules.CentralSyncAcceptVariants = PelbevanPref._orgRules.CentralSyncAcceptVariants;
        TempRules.CentralSyncRackPrompt = PelbevanPref._orgRules.CentralSyncRackPrompt;
    }

    [JsonIgnore] public List<StringContentStringValueModel> StockTransferRateOptions { get; }
    [JsonIgnore] public List<StringContentStringValueModel> ItemPriceTypeOptions { get; }

    [JsonIgnore] public ICommand AddAllowanceRuleCommand => new RelayCommand(AddAllowance);
    [JsonIgnore] public ICommand AddDeductionRuleCommand => new RelayCommand(AddDeduction);

    [JsonIgnore] public ObservableCollection<AllAccounts> AllowanceAccounts { get; set; }
    [JsonIgnore] public ObservableCollection<AllAccounts> DeductionAccounts { get; set; }
    [JsonIgnore] public int SalaryAllowanceCalcTypeIndex { get; set; }
    [JsonIgnore] public int SalaryDeductionCalcTypeIndex { get; set; }
    /// <summary>
    /// These hold the text of the chosen calculation type. AddAllowance and AddDeduction parse it
    /// with Enum.TryParse. A null or unrecognised value falls back to Fixed.
    /// </summary>
    [ObservableProperty][property: JsonIgnore] String? salaryAllowanceCalcType;
    [ObservableProperty][property: JsonIgnore] String? salaryDeductionCalcType;
    [JsonIgnore] public string SalaryAllowance
    {
        get => _salaryAllowance;
        set {
            if (_salaryAllowance == value) return;
            _salaryAllowance = value;
            OnPropertyChanged(nameof(SalaryAllowance));
        }
    }
    public bool ShouldSerializeSalaryAllowance()
    {
        return JsonConvert.SerializeObject(SalaryAllowance, ZendeRixHelper.JsonSettings) != "{}";
    }
    string _salaryAllowance, _salaryDeduction;
    [JsonIgnore] public string SalaryDeduction
    {
        get => _salaryDeduction;
        set {
            if (_salaryDeduction == value) return;
            _salaryDeduction = value;
            OnPropertyChanged(nameof(SalaryDeduction));
        }
    }
    public bool ShouldSerializeSalaryDeduction()
    {
        return JsonConvert.SerializeObject(SalaryDeduction, ZendeRixHelper.JsonSettings) != "{}";
    }
    public void AddAllowance(object obj)
    {
        // Example: SalaryAllowanceCalcType is null. TryParse fails and the row is added as Fixed.
        var calcType = Enum.TryParse(SalaryAllowanceCalcType, out OrgRules.SalaryCalculationType calcTypeEnum) ? calcTypeEnum : OrgRules.SalaryCalculationType.Fixed;
        // The two-argument overload carries the checks, so callers that already have a name and a
        // type can use it directly.
        AddAllowance(SalaryAllowance, calcType);
    }
    public void AddAllowance(string allowanceName, OrgRules.SalaryCalculationType calcType)
    {
        if (String.IsNullOrWhiteSpace(allowanceName))
        {
            MessageBox2.GetService().Alert("Please enter Allowance", "", MessageType.Notification);
            return;
        }
        // The duplicate check ignores case, so "hra" is refused when "HRA" is already listed.
        if (TempRules.AllowenceList.Any(x => x.Allowence.ToLower() == allowanceName.ToLower()))
        {
            MessageBox2.GetService().Alert("This Allowance already added", "", MessageType.Notification);
            return;
        }
        // The name is stored trimmed and active, with the calculation type stored as its enum name
        // text.
        TempRules.AllowenceList.Add(new StaffSalaryAllowence { Allowence = allowanceName.Trim(), IsActive = true, CalcType = calcType.ToString() });
        // Reset the Add form.
        SalaryAllowance = "";
        SalaryAllowanceCalcTypeIndex = 0;
        // The name box is cleared and the type is reset to Fixed, matching the fallback used when
        // parsing.
        SalaryAllowanceCalcType = "Fixed";
    }
    public void AddDeduction(object obj)
    {
        // This is the same parse and fallback as AddAllowance, applied to the deduction form.
        var calcType = Enum.TryParse(SalaryDeductionCalcType, out OrgRules.SalaryCalculationType calcTypeEnum) ? calcTypeEnum : OrgRules.SalaryCalculationType.Fixed;
        AddDeduction(SalaryDeduction, calcType);
    }

    public void AddDeduction(string deductionName, OrgRules.SalaryCalculationType calcType)
    {
        if (String.IsNullOrWhiteSpace(deductionName))
        {
            MessageBox2.GetService().Alert("Please enter Deduction", "", MessageType.Notification);
            return;
        }
        // This is a case-insensitive name check against the existing deductions.
        if (TempRules.DeductionList.Any(x => x.Deduction.ToLower() == deductionName.ToLower()))
        {
            MessageBox2.GetService().Alert("This Deduction already added", "", MessageType.Notification);
            return;
        }
        TempRules.DeductionList.Add(new StaffSalaryDeduction { Deduction = deductionName.Trim(), IsActive = true, CalcType = calcType.ToString() });
        // Reset the Add form.
        SalaryDeduction = "";
        SalaryDeductionCalcTypeIndex = 0;
        SalaryDeductionCalcType = "Fixed";
    }

    #endregion

    #region manager pass
    /// <summary>
    /// The view sets these callbacks. OnManagerPassword1Changed calls the R one on every edit and
    /// the G one only when the two entries match.
    /// </summary>
    [JsonIgnore] public Action? MngrPassValidStyleR { get; set; }
    [JsonIgnore] public Action? MngrPassValidStyleG { get; set; }

    [ObservableProperty] string? reason;
    [ObservableProperty] string? mngrPassValid;
    /// <summary>
    /// Both password setters run the same check, so editing either box re-evaluates the pair.
    /// </summary>
    public string? ManagerPassword1
    {
        get => _managerPassword1;
        set {
            if (_managerPassword1 == value) return;
            _managerPassword1 = value;
            OnManagerPassword1Changed();
        }
    }
    public string? ManagerPassword2
    {
        get => _managerPassword2;
        set {
            if (_managerPassword2 == value) return;
            _managerPassword2 = value;
            OnManagerPassword1Changed();
        }
    }

    string? _managerPassword1;
    string? _managerPassword2;
    private void OnManagerPassword1Changed()
    {
        // The stored value is cleared on every keystroke, so TempRules.MngrPass holds a value only
        // while both boxes match.
        TempRules.MngrPass = "";
        MngrPassValidStyleR?.Invoke();
        // Example: "abc" in the first box shows the minimum-length message and stops, whatever the
        // second box holds.
        if (string.IsNullOrEmpty(ManagerPassword1) || ManagerPassword1.Length < 6)
        {
            MngrPassValid = "Minimum 6 letters required";
            return;
        }

        // While the second box is empty, the message is left as it was and nothing is stored.
        if (string.IsNullOrEmpty(ManagerPassword2)) return;

        if (ManagerPassword1 != ManagerPassword2) MngrPassValid = "Password Mismatch";

        // On a match, the value that ZendeRixHelper.Encrypt returns for the password, not the
        // typed text, goes into TempRules.MngrPass and is saved with the rules.
        if (ManagerPassword1 == ManagerPassword2)
        {
            MngrPassValid = "Password Match";
            MngrPassValidStyleG?.Invoke();
            TempRules.MngrPass = ZendeRixHelper.Encrypt(ManagerPassword1, "ENCRYPTION_KEY_PLACEHOLDER");
        }
    }

    #endregion
    #region CancelReason

    [JsonIgnore] public ICommand DeleteCancelReason => new RelayCommand<string>(DeleteCancelReasonClick);
    [JsonIgnore] public ICommand AddReasonBtn => new RelayCommand(AddReasonClick);

    [JsonIgnore] public Action CloseFn { get; set; }
    [JsonIgnore] public Action? CancelReasonFn { get; set; }
    [JsonIgnore] public ICommand CloseBtn => new RelayCommand(_ => CloseFn?.Invoke(), null);

    private void DeleteCancelReasonClick(string? obj)
    {
        // The reason is removed by value, so only the first entry equal to the passed string is
        // taken out.
        TempRules.CancelReasons.Remove(obj);
    }
    private void AddReasonClick(object obj)
    {
        // Each rejection also runs CancelReasonFn, the view's callback, after the alert.
        if (string.IsNullOrEmpty(Reason))
        {
            MessageBox2.GetService().Alert("Cancellation reason cannot be blank!", "", MessageType.Notification);
            CancelReasonFn?.Invoke();
            return;
        }
        // The duplicate check ignores case, so "Damaged" is refused when "damaged" exists.
        if (TempRules.CancelReasons.Where(x => x.ToLower() == Reason.ToLower()).Count() > 0)
        {
            MessageBox2.GetService().Alert("Duplicate entry!", "", MessageType.Notification);
            CancelReasonFn?.Invoke();
            return;
        }
        TempRules.CancelReasons.Add(Reason);
    }

    #endregion
    #region Counter Add/Delete
    [JsonIgnore] public ICommand CounterAddBtn => new RelayCommand(CounterAddClick);
    [JsonIgnore] public ICommand DeleteCounterBtn => new RelayCommand<BillingCounter>(DeleteCounterClick);
    /// <summary>
    /// The dispatch-details dialog receives TempRules itself, so its changes go into the working
    /// copy that SaveClick stores.
    /// </summary>
    [JsonIgnore] public ICommand AddDisptAddrssBtn => new RelayCommand(_ => PelbeVanMainHelper2.GetService().ManageDispatchDetails(TempRules, false), null);

    private void DeleteCounterClick(BillingCounter obj)
    {
        if (obj == null)
            return;
        // Null is ignored, and the counter is removed by reference from the working list.
        TempRules.OrgClosing.counterList.Remove(obj);
    }
    public void AddbillCounter(BillingCounter bill)
    {
        if (bill == null) return;

        // A ShallowCopy is stored, so later changes to the passed object do not reach the list
        // entry.
        TempRules.OrgClosing.counterList.Add(bill.ShallowCopy());
        // nameof yields "counterList", which is raised as a change on this view model.
        OnPropertyChanged(nameof(TempRules.OrgClosing.counterList));
    }

    private void CounterAddClick(object obj)
    {
        // The new counter's name is compared to the existing names ignoring case. A match stops
        // the add.
        if (TempRules.OrgClosing.counterList
        .Where(x => x.name.ToLower() == TempRules.OrgClosing.counterTemp.name.ToLower())
        .Count() > 0)
        {
            MessageBox2.GetService().Alert("Counter name already exists", "", MessageType.Notification);
            return;
        }
        // The entry template is copied before Dispose is called on it, so the added counter keeps
        // its values.
        AddbillCounter(TempRules.OrgClosing.counterTemp.ShallowCopy());
        TempRules.OrgClosing.counterTemp.Dispose();
    }
    #endregion

    #region Custom order types

    [JsonIgnore] public ICommand AddCustomOrderTypeBtn => new RelayCommand(AddCustomOrderTypeClick);
    [JsonIgnore] public ICommand DeleteCustomOrderTypeBtn => new RelayCommand<PosOrderTypeConfigItem>(DeleteCustomOrderTypeClick);

    private void AddCustomOrderTypeClick(object obj)
    {
        // New cards start as "New Type", enabled, with Tax 0. Every click adds another card with
        // the same Key.
        var t = new PosOrderTypeConfigItem { Key = "New Type", DisplayName = "New Type", Symbol = "Food24", IsEnabled = true, Tax = 0 };
        // BuildPrinterPickers only covers the cards present at load time, so a new card builds its
        // own printer and table-scope pickers here.
        t.BuildPickers(AvailablePrinter, PrinterConfigList);
        t.BuildTableScopePicker(PelbevanPref._FloorList?.Data ?? new ObservableCollection<SingleFloor>());
        TempRules.POS.CustomOrderTypes.Add(t);
    }

    #endregion

    #region Holidays

    [JsonIgnore] public ICommand AddHolidayCommand => new RelayCommand(_ => AddHolidayClick());
    [JsonIgnore] public ICommand EditHolidayCommand => new RelayCommand<StaffHolidayModel>(EditHolidayClick);

    private void AddHolidayClick()
    {
        // hdays collects the names of the holidays already listed, for the name check further
        // down.
        List<string> hdays = new List<string> { };
        // Only an exactly empty name is refused at this point.
        if (TempRules.HDay == "")
        {
            MessageBox2.GetService().Alert("Please enter Holy Day", "", MessageType.Notification);
            return;
        }
        foreach (StaffHolidayModel s in TempRules.HDays)
        {
            hdays.Add(s.HDay.ToString());
        }

        // Two holidays may not share a date. A date already present is refused with a message.
        if (TempRules.HDays.Any(x => x.HDate == TempRules.HDate))
        {
            MessageBox2.GetService()
                .Alert("This date holiday already added", "Duplicate holiday", MessageType.Notification);
            return;
        }

        // A name that is already listed is neither added nor reported, so the click does nothing.
        if (!hdays.Contains(TempRules.HDay))
        {
            TempRules.HDays.Add(new StaffHolidayModel { HDay = TempRules.HDay, HDate = TempRules.HDate, RepeatYearly = TempRules.RepeatYearly });
            // InputChange runs after the add and before the input fields are reset to empty,
            // today's date and not repeating.
            TempRules.InputChange();
            TempRules.HDay = "";
            TempRules.HDate = DateTime.Today;
            TempRules.RepeatYearly = false;
            MessageBox2.GetService().ShowN("Added", "", 2);
        }
    }

    private void EditHolidayClick(StaffHolidayModel item)
    {
        if (item == null)
        {
            MessageBox2.GetService().ShowI("Item was null", "", 2);
            return;
        }

        // Editing moves the holiday back into the input fields and removes it from the list. It
        // returns only when Add is clicked again. Otherwise it is gone at the next save.
        TempRules.HDay = item.HDay;
        TempRules.HDate = item.HDate;
        TempRules.RepeatYearly = item.RepeatYearly;

        // Remove from list after copying
        TempRules.HDays.Remove(item);
    }

    #endregion

    #region LeaveMode

    [JsonIgnore] public ICommand AddLeaveModeCommand => new RelayCommand(_ => AddLeaveModeClick());
    [JsonIgnore] public ICommand OpenGovRulesCommand => new RelayCommand(_ => PelbevanHRMHelper2.GetService().OpenGovRules(), null);

    private void AddLeaveModeClick()
    {
        // Only an exactly empty name is refused. TempRules.AddLeaveMode does the rest of the work.
        if (TempRules.NewLeaveMode == "")
        {
            MessageBox2.GetService().Alert("Please Enter LeaveMode", "", MessageType.Notification);
            return;
        }
        TempRules.AddLeaveMode();
    }

    #endregion

    #region Allowance and Deduction Account Handling
    [JsonIgnore] public ICommand AddAllowanceDeductionAccountCommand => new RelayCommand(AddAllowanceDeductionAccountClick);
    [JsonIgnore] public ICommand AutoCreateAllowanceDeductionAccountCommand => new RelayCommand(AutoCreateAllowanceDeductionAccountClick);
    /// <summary>
    /// These handlers are async void because they run as command callbacks, so their exceptions are
    /// not returned to any caller.
    /// </summary>
    private async void AddAllowanceDeductionAccountClick(object row)
    {
        // Open the Account dialog defaulted to the matching group and subgroup.
        if (row is StaffSalaryAllowence)
            PelbeVanHelper2.GetService().OpenAccountAdd("", defaultGroupId: "14", defaultSubGroupId: "147");
        else if (row is StaffSalaryDeduction)
            PelbeVanHelper2.GetService().OpenAccountAdd("", defaultGroupId: "8", defaultSubGroupId: "63");
        else
            PelbeVanHelper2.GetService().OpenAccountAdd("", "", "");

        // Reload the account lists after the account dialog returns.
        await LoadAccounts();
    }

    private async void AutoCreateAllowanceDeductionAccountClick(object row)
    {
        if (row is StaffSalaryAllowence allow)
        {
            await AutoCreateAllowanceAccount(allow);
            await LoadAccounts();
            // After creating and reloading, the row's picker value is chosen by exact name within
            // group 14, subgroup 147.
            allow.AllowAcc = AllowanceAccounts.FirstOrDefault(x =>
                x.Name == allow.Allowence &&
                x.GroupID == "14" &&
                x.SubGroupID == "147");
            MessageBox2.GetService().ShowS($"Account created/linked for {allow.Allowence}", "", timeInSeconds: 2);
        }
        else if (row is StaffSalaryDeduction deduct)
        {
            await AutoCreateDeductionAccount(deduct);
            await LoadAccounts();
            // The deduction row is resolved the same way, within group 8, subgroup 63.
            deduct.DeductAcc = DeductionAccounts.FirstOrDefault(x =>
                x.Name == deduct.Deduction &&
                x.GroupID == "8" &&
                x.SubGroupID == "63");
            MessageBox2.GetService().ShowS($"Account created/linked for {deduct.Deduction}", "", timeInSeconds: 2);
        }
    }

    // Resolves (creates if missing) the per-allowance ledger <name>
    // (GroupID 14 + SubGroupID 147), then stores its id straight on the row.
    private async Task AutoCreateAllowanceAccount(StaffSalaryAllowence item)
    {
        // Nothing happens for a null row or a blank name.
        if (item == null || string.IsNullOrWhiteSpace(item.Allowence)) return;
        // Accounts are reloaded before the search, so a ledger added elsewhere is found and not
        // created twice.
        await AccountsModel._allAccList.LoadAllAccounts();

        var name = item.Allowence.Trim();
        // Example: an allowance named "hra " is trimmed to "hra" and matches an existing "HRA"
        // ledger in group 14, subgroup 147, since the comparison ignores case.
        var match = AccountsModel._allAccList._usersList
            .FirstOrDefault(a => a.AccType == AccountTypes.Account
                              && a.GroupID == "14" && a.SubGroupID == "147"
                              && string.Equals(a.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));

        if (match == null)
        {
            // The opening date is the current year with the financial-year start month and day
            // from PelbevanPref._govRules. For example, FYStartM 4 and FYStartD 1 give day 1 of
            // month 4 of this year.
            await new GeneralFinanceAccounts
            {
                AccountName = name, Alias = name,
                Group = "14", subGroup = "147",
                AccType = AccountTypes.Account,
                OpDate = new DateTime(DateTime.Now.Year, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD),
            }.SaveAccount();
            // After saving, the account list is refreshed and searched again to read the new
            // ledger's id.
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();

            match = AccountsModel._allAccList._usersList
                .FirstOrDefault(a => a.AccType == AccountTypes.Account
                                  && a.GroupID == "14" && a.SubGroupID == "147"
                                  && string.Equals(a.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        // If no ledger is found even after creating one, AllowAccId keeps its previous value.
        if (match != null)
        {
            // Store the resolved account id straight on the row.
            item.AllowAccId = match.id;
        }

        // The lists are reloaded so the pickers include the new ledger and the row's AllowAcc
        // resolves from its id.
        await LoadAccounts();
    }

    /// <summary>
    /// Callers use this to reload all accounts and then rebuild the two picker lists and re-resolve
    /// every stored account id in TempRules.
    /// </summary>
    public async Task LoadAccounts()
    {
        await AccountsModel._allAccList.LoadAllAccounts();
        LoadAllowDeductAccounts();
    }

    private void LoadAllowDeductAccounts()
    {
        // Build separate lists
        AllowanceAccounts.Clear();
        // Only active ledgers of group 14, subgroup 147 are used. An id already present is
        // skipped, and each entry is a ShallowCopy.
        foreach (var _allowAccount in AccountsModel._allAccList._usersList
            .Where(s => s.isActive && s.AccType == AccountTypes.Account && s.GroupID == "14" && s.SubGroupID == "147"))
        {
            if (!AllowanceAccounts.Any(x => x.id == _allowAccount.id))
                AllowanceAccounts.Add(_allowAccount.ShallowCopy());
        }

        DeductionAccounts.Clear();
        // Deduction ledgers come from group 8, subgroup 63, under the same rules.
        foreach (var _deductAccount in AccountsModel._allAccList._usersList
            .Where(s => s.isActive && s.AccType == AccountTypes.Account && s.GroupID == "8" && s.SubGroupID == "63"))
        {
            if (!DeductionAccounts.Any(x => x.id == _deductAccount.id))
                DeductionAccounts.Add(_deductAccount.ShallowCopy());
        }

        // Resolve the saved SALARY ACCOUNT from its stored id.
        if (!string.IsNullOrWhiteSpace(TempRules.BasicPayAccId))
            TempRules.BasicPayAcc = AllowanceAccounts.FirstOrDefault(x => x.id == TempRules.BasicPayAccId);

        // Resolve each allowance's account from its stored id.
        foreach (var item in TempRules.AllowenceList)
        {
            // A row with a blank id keeps its current AllowAcc. A non-blank id whose ledger is
            // inactive resolves to null.
            if (!string.IsNullOrWhiteSpace(item.AllowAccId))
                item.AllowAcc = AllowanceAccounts.FirstOrDefault(x => x.id == item.AllowAccId);
        }

        // Resolve each deduction's account from its stored id.
        foreach (var item in TempRules.DeductionList)
        {
            // Deduction rows are resolved the same way against DeductionAccounts.
            if (!string.IsNullOrWhiteSpace(item.DeductAccId))
                item.DeductAcc = DeductionAccounts.FirstOrDefault(x => x.id == item.DeductAccId);
        }
    }
    #endregion
    #region SALARY ACCOUNT
    // SALARY ACCOUNT resolver: ensures the ledger "SALARY ACCOUNT"
    // (GroupID "14" + SubGroupID "147") exists and stores its id on TempRules.BasicPayAccId.
    [JsonIgnore] public ICommand AddBasicPayAccountCommand => new RelayCommand(_ => AddBasicPayAccountClick());
    /// <summary>
    /// Both commands build a new RelayCommand on each read and run handlers that are async void.
    /// </summary>
    [JsonIgnore] public ICommand AutoCreateBasicPayAccountCommand => new RelayCommand(_ => AutoCreateBasicPayAccountClick());

    private async void AddBasicPayAccountClick()
    {
        // The dialog opens on the salary group. The lists are reloaded after it returns.
        PelbeVanHelper2.GetService().OpenAccountAdd("", defaultGroupId: "14", defaultSubGroupId: "147");
        await LoadAccounts();
    }

    // Resolves (creates if missing) the "SALARY ACCOUNT" ledger, then stores its id
    // straight on TempRules.BasicPayAccId. Later calls find the existing row and do not duplicate.
    private async void AutoCreateBasicPayAccountClick()
    {
        const string name = "SALARY ACCOUNT";

        // Accounts are refreshed first, so repeated clicks find the ledger made earlier.
        await AccountsModel._allAccList.LoadAllAccounts();

        var match = AccountsModel._allAccList._usersList
            .FirstOrDefault(a => a.AccType == AccountTypes.Account
                              && a.GroupID == "14" && a.SubGroupID == "147"
                              && string.Equals(a.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));

        if (match == null)
        {
            await new GeneralFinanceAccounts
            {
                AccountName = name, Alias = name,
                Group = "14", subGroup = "147",
                AccType = AccountTypes.Account,
                OpDate = new DateTime(DateTime.Now.Year, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD),
            }.SaveAccount();
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();

            match = AccountsModel._allAccList._usersList
                .FirstOrDefault(a => a.AccType == AccountTypes.Account
                                  && a.GroupID == "14" && a.SubGroupID == "147"
                                  && string.Equals(a.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        if (match != null)
        {
            // Store the resolved account id, refresh the local object and reload the account lists.
            TempRules.BasicPayAccId = match.id;
            // This ShallowCopy is short-lived. LoadAccounts then sets BasicPayAcc again, from
            // AllowanceAccounts by id.
            TempRules.BasicPayAcc   = match.ShallowCopy();
            await LoadAccounts();
            // Pop-up notification only when the account was actually resolved.
            MessageBox2.GetService().ShowS($"{name} created/linked", "", timeInSeconds: 2);
        }
    }
    #endregion
    // Resolves (creates if missing) the per-deduction ledger <name>
    // (GroupID 8 + SubGroupID 63), then stores its id straight on the row.
    private async Task AutoCreateDeductionAccount(StaffSalaryDeduction item)
    {
        // The deduction ledger uses the same find-or-create steps as the allowance one, in group
        // 8, subgroup 63.
        if (item == null || string.IsNullOrWhiteSpace(item.Deduction)) return;
        await AccountsModel._allAccList.LoadAllAccounts();

        // The trimmed name is both the search key and the new ledger's name and alias.
        var name = item.Deduction.Trim();
        var match = AccountsModel._allAccList._usersList
            .FirstOrDefault(a => a.AccType == AccountTypes.Account
                              && a.GroupID == "8" && a.SubGroupID == "63"
                              && string.Equals(a.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));

        if (match == null)
        {
            await new GeneralFinanceAccounts
            {
                AccountName = name, Alias = name,
                Group = "8", subGroup = "63",
                AccType = AccountTypes.Account,
                OpDate = new DateTime(DateTime.Now.Year, PelbevanPref._govRules.FYStartM, PelbevanPref._govRules.FYStartD),
            }.SaveAccount();
            // The list is refreshed after saving, so the second search below can see the new
            // ledger.
            await AccountsModel._financeAccounts.LastUpdated();
            await AccountsModel._allAccList.LoadAllAccounts();

            match = AccountsModel._allAccList._usersList
                .FirstOrDefault(a => a.AccType == AccountTypes.Account
                                  && a.GroupID == "8" && a.SubGroupID == "63"
                                  && string.Equals(a.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        if (match != null)
        {
            // Only the id is stored here. DeductAcc is resolved from it by the LoadAccounts call
            // that follows.
            item.DeductAccId = match.id;
        }

        await LoadAccounts();
    }

    private void DeleteCustomOrderTypeClick(PosOrderTypeConfigItem item)
    {
        // A null item is ignored. Otherwise the card is removed by reference.
        if (item != null) TempRules.POS.CustomOrderTypes.Remove(item);
    }


    #region Shift Power

    private void listStaffPowerAdd(UserPowers _userPwer)
    {
        // A ShallowCopy goes into the list, and a change is raised for each power added.
        _listStaffPowerAll.Add(_userPwer.ShallowCopy());
        OnPropertyChanged("_listStaffPowerAll");
    }

    [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(SaveClick);

    #endregion
    // Validates the invoice number format, saves the rules and changed staff powers,
    // then restarts the sync loop.
    private async Task SaveClick(object? obj)
    {
        // A non-null message means the invoice-number format is invalid. It is shown, and nothing
        // is written.
        var invErr = InvoiceNoFormat.GetSaveValidationMessage(TempRules.invNoF);
        if (invErr != null) { MessageBox2.GetService().ShowN(invErr, "", 2); return; }

        // Nulls are left out of the JSON, and reference loops are skipped instead of throwing.
        JsonSerializerSettings settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        // Refresh the central-sync share settings before serializing so they save with the rest of OrgRules.
        TempRules.CentralSyncShare = PelbevanPref._orgRules.CentralSyncShare.Copy();
        string orgRules = JsonConvert.SerializeObject(TempRules, settings);
        // The pref upsert and every power update are joined into one SQL string and sent in a
        // single MySQLWorkAsync call. Each value is passed through MEs before it goes into the
        // text.
        string sqlQuery = PelbeVanDb.UpsertPelbevanPrefByMode("OrgRules", PelbeVanDb.MEs(orgRules));

        // Staff powers are written only when shift or day closing is on. Only users with
        // changesInShift or changesInDay set are written, since ListPower cleared both flags at
        // load.
        if (TempRules.OrgClosing.shiftClosing == true || TempRules.OrgClosing.dayClosing == true)
        {
            foreach (UserPowers user in _listStaffPowerAll)
            {
                if (user.changesInShift || user.changesInDay)
                {
                    string json = JsonConvert.SerializeObject(user);
                    // Each changed power's JSON is written to `moredetails` of the row with its
                    // `_id`.
                    sqlQuery += $"UPDATE `powers` SET `moredetails`='{PelbeVanDb.MEs(json)}' WHERE `id` = '{PelbeVanDb.MEs(user._id)}'; ";
                }
            }
        }

        // If this call throws, none of the lines after it run. PelbevanPref._orgRules then keeps
        // the old rules and the page stays open.
        await PelbeVanDb.MySQLWorkAsync(sqlQuery);
        MessageBox2.GetService().ShowS("Rules Updated", "", 2);
        await PelbeVanItemHelper.InsertUserLogs("", 0, "OrgRules", "pelbevan_pref", "Orgenization Rules");
        // A fresh deep copy is stored, so further edits on this view model do not change the rules
        // in force.
        PelbevanPref._orgRules = TempRules.DeepCopy();

        // Refresh cost-centre tooltips that read from OrgRules.
        CostCentreComboHelper.Instance.OnOrgRulesChanged();

        // The sync loop restarts only after PelbevanPref._orgRules holds the saved rules.
        SyncDB.RestartSyncLoop();
        // The page closes only after every step above has finished.
        CloseFn?.Invoke();
    }
    public async Task ListPower()
    {
        //loads powers_list
        string query = "SELECT `id`,`power`,`moredetails` FROM `powers`; ";

        // All powers are read. A NULL `moredetails` passes null to TryDeserialize, and any null
        // result becomes a new UserPowers.
        await foreach (Powers s in PelbeVanDb.MySQLStreamAsync<Powers>(query, r => new Powers()
        {
            Id = r.GetInt32("id"),
            Power = r.GetString("power"),
            Moredetails = ZendeRixHelper.TryDeserialize<UserPowers>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new()
        }
            ))
        {
            UserPowers _userPwer = new UserPowers();
            _userPwer = s.Moredetails;
            // Both change flags start false, so SaveClick writes only powers edited after loading.
            // The power name and the row id are copied on for that write.
            _userPwer.changesInShift = false;
            _userPwer.changesInDay = false;
            _userPwer._power = s.Power;
            _userPwer._id = s.Id.ToString();
            // The list is not cleared first, so each call appends to it.
            listStaffPowerAdd(_userPwer.ShallowCopy());
        }


    }

    private void LoadDefaultCountryCodeComboBox()
    {
        // A default country code is filled in only when none is set, and an existing choice is
        // kept.
        if (string.IsNullOrEmpty(TempRules.DefaultMobileCountryCode))
        {
            TempRules.DefaultMobileCountryCode = TempRules.GetDefaultMobileCountryCode();
        }
    }

    private async Task InitializeTempRulesAsync()
    {
        // Default leave models are loaded only when TempRules has none.
        if (TempRules.LeavesModel.Count() == 0)
            TempRules.DefaultLoadLeavesModel();
        // Accounts load before CheckNewHDay and the counters, because they resolve the stored
        // salary account ids in TempRules.
        await LoadAccounts();
        TempRules.CheckNewHDay();
        await LoadInvoiceCounters();
    }

    #region Invoice Number Counters

    // Ledger picker list: the given first entry (value ""), then the enabled accounts
    // of the given groups, ordered by name.
    internal static List<StringContentStringValueModel> LedgerOptions(string first, params int[] groups)
    {
        // Example: with first "Keep in closing stock" and groups 14, 15, an enabled ledger "Stock
        // Loss" in group "14" with subgroup "Direct" is listed as "Stock Loss (Direct)". A
        // non-numeric GroupID never matches.
        var list = new List<StringContentStringValueModel> { new() { Content = first, Value = "" } };
        list.AddRange(AccountsModel._allAccList._usersList
            .Where(x => x.AccType == AccountTypes.Account && x.Status != "Disabled"
                        && int.TryParse(x.GroupID, out var gid) && groups.Contains(gid))
            .OrderBy(x => x.Name)
            .Select(x => new StringContentStringValueModel { Content = string.IsNullOrEmpty(x.SubGroup) ? x.Name : x.Name + " (" + x.SubGroup + ")", Value = x.id }));
        // The list holds the first entry, then the ledgers sorted by name, with each ledger's id
        // as its value.
        return list;
    }

    /// <summary>
    /// These show the current counter values as text. LoadInvoiceCounters fills them, except
    /// NewGlobalPref, which is the prefix typed for a new counter row.
    /// </summary>
    [ObservableProperty] string curInvNo;
    [ObservableProperty] string curInvNoA;
    [ObservableProperty] string curInvNoB;
    [ObservableProperty] string curInvNoD;
    [ObservableProperty] string curInterbranch;
    [ObservableProperty] string curReturnNo;
    [ObservableProperty] string curInvNoOrder;
    [ObservableProperty] string curJobcard;
    [ObservableProperty] string curPurchase;
    [ObservableProperty] string curDebitNote;
    [ObservableProperty] string curStockAdjust;
    [ObservableProperty] string curDamage;
    [ObservableProperty] string curDeliveryOrder;
    [ObservableProperty] string curItemUID;
    [ObservableProperty] string curReceipt;
    [ObservableProperty] string curPayment;
    [ObservableProperty] string curContra;
    [ObservableProperty] string curJournal;
    [ObservableProperty] string curExchange;
    [ObservableProperty] string curExpense;
    [ObservableProperty] string curEstimate;
    [ObservableProperty] string curOrderNo;
    [ObservableProperty] string newGlobalPref;
    /// <summary>
    /// This backs _listStaffPowerAll, which creates it on first read.
    /// </summary>
    ObservableCollection<UserPowers> listStaffPowerAll;

    /// <summary>
    /// This holds one entry per `invoiceno` row with a non-empty `global_pref`, refreshed by
    /// LoadInvoiceNoRows.
    /// </summary>
    public ObservableCollection<InvoiceNoRow> InvoiceNoRows { get; set; }

    public ObservableCollection<UserPowers> _listStaffPowerAll
    {
        get { return listStaffPowerAll ??= new ObservableCollection<UserPowers>(); }
        // The setter assigns without raising a change notice.
        set { if (listStaffPowerAll != value) { listStaffPowerAll = value; } }
    }

    private async Task LoadInvoiceCounters()
    {
        try
        {
            // Read the first counter row into the current-value boxes; missing stays "".
            const string sql = "SELECT `invoiceno`, `invoicenoA1`, `invoicenoB`, `invoicenoD`, `interbranch`, `ReturnNo`, `invoicenoOrder`, `invoicenoEstimate`, `jobcard`, `purchase`, `debitnote`, `stockadjust`, `damage`, `itemuid`, `receipt`, `payment`, `contra`, `journal`, `exchange`, `expense` FROM `invoiceno` LIMIT 1";
            // The mapper sets the properties as a side effect and returns a placeholder object.
            // The loop breaks after the first item, so only one row is ever read.
            await foreach (var _ in PelbeVanDb.MySQLStreamAsync(sql, r =>
            {
                CurInvNo = r["invoiceno"]?.ToString() ?? "";
                CurInvNoA = r["invoicenoA1"]?.ToString() ?? "";
                CurInvNoB = r["invoicenoB"]?.ToString() ?? "";
                CurInvNoD = r["invoicenoD"]?.ToString() ?? "";
                CurInterbranch = r["interbranch"]?.ToString() ?? "";
                CurReturnNo = r["ReturnNo"]?.ToString() ?? "";
                CurInvNoOrder = r["invoicenoOrder"]?.ToString() ?? "";
                CurEstimate = r["invoicenoEstimate"]?.ToString() ?? "";
                // CurOrderNo and CurInvNoOrder both come from the `invoicenoOrder` column.
                CurOrderNo = r["invoicenoOrder"]?.ToString() ?? "";
                CurJobcard = r["jobcard"]?.ToString() ?? "";
                CurPurchase = r["purchase"]?.ToString() ?? "";
                CurDebitNote = r["debitnote"]?.ToString() ?? "";
                CurStockAdjust = r["stockadjust"]?.ToString() ?? "";
                CurDamage = r["damage"]?.ToString() ?? "";
                CurItemUID = r["itemuid"]?.ToString() ?? "";
                CurReceipt = r["receipt"]?.ToString() ?? "";
                CurPayment = r["payment"]?.ToString() ?? "";
                CurContra = r["contra"]?.ToString() ?? "";
                CurJournal = r["journal"]?.ToString() ?? "";
                CurExchange = r["exchange"]?.ToString() ?? "";
                CurExpense = r["expense"]?.ToString() ?? "";
                return new object();
            })) break;

            // This shares the try block, so a failure while reading counters also skips the
            // counter rows.
            await LoadInvoiceNoRows();
        }
        catch { }

        // DeliveryOrder — load global value
        try
        {
            // The deliveryorder column is read only once it is ensured to exist.
            if (await PelbeVanDeliveryOrders.EnsureCounterColumnAsync())
                CurDeliveryOrder = await PelbeVanDb.MySQLStringAsync("SELECT `deliveryorder` FROM `invoiceno` LIMIT 1");
        }
        catch { }
    }

    private async Task LoadInvoiceNoRows()
    {
        // The list is cleared and refilled in `global_pref` order rather than merged.
        InvoiceNoRows.Clear();
        const string sql = "SELECT `global_pref`, `invoiceno`, `invoicenoOrder`, `invoicenoEstimate`, `itemuid`, `receipt`, `payment`, `contra`, `journal`, `expense` FROM `invoiceno` WHERE `global_pref` != '' ORDER BY `global_pref`";
        await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r => new InvoiceNoRow
        {
            GlobalPref = r.IsDBNull("global_pref") ? "" : r.GetString("global_pref"),
            InvoiceNo = r["invoiceno"]?.ToString() ?? "",
            OrderNo = r["invoicenoOrder"]?.ToString() ?? "",
            EstimateNo = r["invoicenoEstimate"]?.ToString() ?? "",
            ItemUID = r["itemuid"]?.ToString() ?? "",
            Receipt = r["receipt"]?.ToString() ?? "",
            Payment = r["payment"]?.ToString() ?? "",
            Contra = r["contra"]?.ToString() ?? "",
            Journal = r["journal"]?.ToString() ?? "",
            Expense = r["expense"]?.ToString() ?? "",
        }))
        {
            InvoiceNoRows.Add(row);
        }
        OnPropertyChanged(nameof(InvoiceNoRows));
    }

    /// <summary>
    /// The command discards the returned Task, so an exception in the delete is not observed by the
    /// command.
    /// </summary>
    [JsonIgnore] public ICommand DeleteInvoiceNoRowBtn => new RelayCommand<InvoiceNoRow>((InvoiceNoRow row) => { _ = DeleteInvoiceNoRowClick(row); });

    private async Task DeleteInvoiceNoRowClick(InvoiceNoRow row)
    {
        // Allowed only while all its counters are zero; a used row is never deleted.
        if (row.InvoiceNo != "0" || row.OrderNo != "0" || row.EstimateNo != "0" || row.ItemUID != "0" ||
            row.Receipt != "0" || row.Payment != "0" || row.Contra != "0" || row.Journal != "0" || row.Expense != "0")
        {
            MessageBox2.GetService().Show("Sorry, Deleting is not allowed.", "");
            return;
        }

        var confirm = await MessageBox2.GetService().ShowMD(
            "This will fully delete the counter row this bar represents.",
            "Delete Counter Row", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm == MessageBoxResult.Yes)
        {
            // The delete matches on `global_pref`, so every row with that prefix is removed.
            await PelbeVanDb.MySQLWorkAsync($"DELETE FROM `invoiceno` WHERE `global_pref`='{PelbeVanDb.MEs(row.GlobalPref)}';");
            // The entry leaves the list only after the database delete has returned without
            // throwing.
            InvoiceNoRows.Remove(row);
            MessageBox2.GetService().ShowS($"Counter row '{row.GlobalPref}' deleted", "", 2);
        }
    }

    [JsonIgnore] public IAsyncCommand AddInvoiceNoRowBtn => new RelayCommandAsync(AddInvoiceNoRowClick);

    private async Task AddInvoiceNoRowClick(object? obj)
    {
        // A null prefix is treated as empty, and surrounding spaces are trimmed before the checks.
        var pref = (NewGlobalPref ?? "").Trim();
        if (string.IsNullOrEmpty(pref))
        {
            MessageBox2.GetService().ShowN("Please enter a prefix", "", 2);
            return;
        }
        // The length is checked after trimming. Example: "ABCD" is refused, while " AB " becomes
        // "AB" and is accepted.
        if (pref.Length > 3)
        {
            MessageBox2.GetService().ShowN("Prefix must be 3 characters or less", "", 2);
            return;
        }
        // Prefixes that InvoiceNoFormat.IsBranchCodeInvalid rejects are refused before anything is
        // asked or written.
        if (InvoiceNoFormat.IsBranchCodeInvalid(pref))
        {
            MessageBox2.GetService().ShowN("Branch code must not be a reserved code (A, B, D, IB, R, EX, DN, ADJ, DMG, GRN, PO)", "", 2);
            return;
        }

        var confirm = await MessageBox2.GetService().ShowMD(
            $"Add a new counter row with prefix '{pref}'?",
            "Add Counter Row", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            var escaped = PelbeVanDb.MEs(pref);
            // Only `global_pref` is inserted. The counters take whatever defaults the table gives.
            await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `invoiceno` (`global_pref`) VALUES ('{escaped}');");
            MessageBox2.GetService().ShowS($"Counter row '{pref}' added successfully", "", 2);
            NewGlobalPref = "";
            // The input is cleared and the rows are reloaded from the database, so the new row
            // appears in sorted position.
            await LoadInvoiceNoRows();
        }
        catch (Exception ex)
        {
            // A duplicate prefix is recognised only by the word "Duplicate" in the exception
            // message. Any other failure is shown with that message.
            if (ex.Message.Contains("Duplicate"))
                MessageBox2.GetService().ShowN($"Prefix '{pref}' already exists", "", 2);
            else
                MessageBox2.GetService().ShowE($"Failed to add row: {ex.Message}", "", 2);
        }
    }

    #endregion

}
