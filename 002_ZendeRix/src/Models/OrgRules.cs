/*
 * Holds an organisation's rule settings as one observable, JSON-serialisable object: billing and
 * cancellation controls, round-off, add-on charges, customer credit limits, central sync, payment
 * fees and the payroll setup (working hours, leave modes, allowances, deductions, holidays,
 * commissions and posting ledgers). Most properties raise PropertyChanged only when the new value
 * differs, while the plain auto-properties never notify. Newtonsoft.Json decides what to write
 * from [JsonIgnore] on input-only values and from ShouldSerialize methods that drop empty lists
 * and nested objects serialising to "{}". Several starting values, including UserLogs and the
 * round-off settings, are read from SettingsModel._PelbevanSet once at construction. Dispose
 * resets a subset of members in place, and DeepCopy clones the object and gives the clone its own
 * copies of selected nested objects.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.Models.GstinEInvoiceModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.VM.Sales;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
namespace ZendeRix.Models
{
    // OrgRules holds organization-level settings including sale/production locations, cancellation, pricing, tracking, accounting properties, and the entire staff payroll configuration.
    public partial class OrgRules : ObservableObject, IDisposable
    {
        #region Location & General Settings
        /// <summary>Sale location mode: Loc, Host, or Hide.</summary>
        [DefaultValue("Hide")]
        public string SaleLocation
        {
            // Like most hand-written setters in this class, this one returns early on an equal
            // value, so assigning the current value raises no PropertyChanged. No check limits the
            // text to the modes named in the summary; any string is stored as given.
            get => _saleLocation;
            set { if (_saleLocation == value) return; _saleLocation = value; OnPropertyChanged(nameof(SaleLocation)); }
        }
        private string _saleLocation = "Hide";

        /// <summary>Production location mode: Loc, Host, or Hide.</summary>
        [DefaultValue("Hide")]
        public string ProductionLocation
        {
            get => _productionLocation;
            set { if (_productionLocation == value) return; _productionLocation = value; OnPropertyChanged(nameof(ProductionLocation)); }
        }
        private string _productionLocation = "Hide";

        /// <summary>Require waiter name on every bill.</summary>
        [DefaultValue(false)]
        public bool waiterName { get; set; }

        [DefaultValue(false)]
        public bool LoyaltyCardOnly { get => _loyaltyCardOnly; set { if (_loyaltyCardOnly == value) return; _loyaltyCardOnly = value; OnPropertyChanged(nameof(LoyaltyCardOnly)); } }
        private bool _loyaltyCardOnly;

        /// <summary>Discount limit applies per line item or on the entire bill total.</summary>
        [DefaultValue("Item")]
        public string DiscountLimitMode
        {
            // Null, empty or whitespace means "Item" on both read and write. Example: assigning "
            // " while the field holds "Item" normalises to "Item", matches, and returns without
            // notifying. Any other text is stored exactly as given.
            get => string.IsNullOrWhiteSpace(_discountLimitMode) ? "Item" : _discountLimitMode;
            set
            {
                var normalized = string.IsNullOrWhiteSpace(value) ? "Item" : value;
                if (_discountLimitMode == normalized) return;
                _discountLimitMode = normalized;
                OnPropertyChanged(nameof(DiscountLimitMode));
            }
        }
        private string _discountLimitMode = "Item";

        /// <summary>
        /// Default refund mode applied to new return bills.
        /// </summary>
        [DefaultValue("Wallet")]
        public string ReturnSettlementDefault
        {
            // Normalisation runs before the equality check, so after any assignment the field
            // holds Normalize's output, and a value that normalises to the current one raises
            // nothing. The getter passes the field through the same mapping again on every read.
            get => ReturnSettlementOptions.Normalize(_returnSettlementDefault);
            set
            {
                var normalized = ReturnSettlementOptions.Normalize(value);
                if (_returnSettlementDefault == normalized) return;
                _returnSettlementDefault = normalized;
                OnPropertyChanged(nameof(ReturnSettlementDefault));
            }
        }
        private string _returnSettlementDefault = "Wallet";
        #endregion

        #region Cancel & Pass Management Properties
        /// <summary>Manager password protection.</summary>
        [ObservableProperty]
        private bool _allowMngrPass;
        /// <summary>Manager-level restriction for editing transactions and token/party ledgers.</summary>
        [DefaultValue(false)]
        public bool MngrTransPL { get; set; }
        /// <summary>Manager-level restriction for item-level bill cancellations.</summary>
        [DefaultValue(false)]
        public bool MngrCancelItem { get; set; }
        /// <summary>Manager-level restriction for bill-only (not item-level) cancellations.</summary>
        [DefaultValue(false)]
        public bool MngrInvoice { get; set; }
        /// <summary>Manager-level restriction specifically for whole-bill cancellation exclusively.</summary>
        [DefaultValue(false)]
        public bool MngrInvoiceReturn { get; set; }

        /// <summary>Prompt operator for a cancel-reason string plus free-text remark when cancelling items.</summary>
        [DefaultValue(false)]
        public bool CancelItemReason
        { get => _CancelItemReason; set { if (_CancelItemReason == value) return; _CancelItemReason = value; OnPropertyChanged(nameof(CancelItemReason)); } }
        private bool _CancelItemReason;

        /// <summary>Require a one-time OTP verification before allowing cancellation.</summary>
        [DefaultValue(false)]
        public bool OTP
        { get => _OTP; set { if (_OTP == value) return; _OTP = value; OnPropertyChanged(nameof(OTP)); } }
        private bool _OTP;

        /// <summary>
        /// OTPApi and OTPGreetings are plain auto-properties that start as "" and notify nothing
        /// when changed; Dispose clears both.
        /// </summary>
        [DefaultValue("")]
        public string OTPApi { get; set; } = "";
        [DefaultValue("")]
        public string OTPGreetings { get; set; } = "";

        /// <summary>
        /// The setter skips equal values but, unlike its notifying neighbours, raises no
        /// PropertyChanged, so a view bound here is not told of changes made in code. Dispose
        /// clears it to "".
        /// </summary>
        [DefaultValue("")]
        public string MngrPass
        { get => _mngrPass; set { if (_mngrPass == value) return; _mngrPass = value; } }
        private string _mngrPass = "";

        /// <summary>
        /// An ObservableCollection, so adds and removes reach bound lists without a property
        /// notification. DeepCopy leaves it shared between the original and the copy.
        /// </summary>
        public ObservableCollection<string> CancelReasons { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// Same silent setter as MngrPass: an equality check and no notification.
        /// </summary>
        [DefaultValue("")]
        public string ItemPricetype
        { get => _ItemPricetype; set { if (_ItemPricetype == value) return; _ItemPricetype = value; } }
        private string _ItemPricetype = "";

        /// <summary>
        /// Dispose calls invNoF.Dispose() on this same instance, while DeepCopy gives the copy its
        /// own ShallowCopy of it.
        /// </summary>
        public InvoiceNoFormat invNoF { get; set; } = new InvoiceNoFormat();

        /// <summary>Enable group-wise tracking and reporting across all transactions.</summary>
        [DefaultValue("no")]
        public bool EnableGroupTrack { get => _EnableGroupTrack; set { if (_EnableGroupTrack == value) return; _EnableGroupTrack = value; OnPropertyChanged(nameof(EnableGroupTrack)); } }
        private bool _EnableGroupTrack;
        /// <summary>Group-wise tracking specifically for customer/agent cluster.</summary>
        public bool CustGroupTrack { get; set; }
        /// <summary>Group-wise tracking specifically for pricing templates cluster.</summary>
        public bool PriceGroupTrack { get; set; }
        /// <summary>Enable comprehensive user activity audit logging.</summary>
        [DefaultValue(false)]
        public bool UserLogs { get => _userLogs; set { if (_userLogs == value) return; _userLogs = value; OnPropertyChanged(nameof(UserLogs)); } }
        /// <summary>
        /// Taken from SettingsModel._PelbevanSet when the instance is constructed. Later changes to
        /// that setting do not reach an existing instance.
        /// </summary>
        private bool _userLogs = SettingsModel._PelbevanSet.userlogs;
        public string TrackNoFrom { get; set; } = "";
        #endregion

        #region Cost Center & Accounting Flags
        /// <summary>Cost center accounting allocation model active.</summary>
        [DefaultValue(false)]
        public bool costCenter { get => _costCenter; set { if (_costCenter == value) return; _costCenter = value; OnPropertyChanged(nameof(costCenter)); } }
        private bool _costCenter;
        #endregion

        #region Customer Credit Limit Properties
        /// <summary>Enforce dynamic receivables ceiling on customer account balance.</summary>
        [DefaultValue(false)]
        public bool customerCreditLimit { get => _customerCreditLimit; set { if (_customerCreditLimit == value) return; _customerCreditLimit = value; OnPropertyChanged(nameof(customerCreditLimit)); } }
        private bool _customerCreditLimit;
        /// <summary>Mathematical value of the customer ledger boundary limit.</summary>
        [DefaultValue(0d)]
        public double customerCreditLimitAmount { get => _customerCreditLimitAmount; set { if (_customerCreditLimitAmount == value) return; _customerCreditLimitAmount = value; OnPropertyChanged(nameof(customerCreditLimitAmount)); } }
        /// <summary>
        /// Stored separately from customerCreditLimit, so switching the flag off keeps the amount
        /// until Dispose sets it to 0.
        /// </summary>
        private double _customerCreditLimitAmount;
        #endregion

        #region AddOn Charges Properties
        /// <summary>Additional charge modifier type: no, Fixed value, or Percent.</summary>
        [DefaultValue("no")]
        public string AddOnChargesType { get => _AddOnChargesType; set { if (_AddOnChargesType == value) return; _AddOnChargesType = value; AddOnChargesValue = 0; OnPropertyChanged(nameof(AddOnChargesType)); } }
        /// <summary>
        /// The AddOnChargesType setter zeroes AddOnChargesValue whenever the type changes, and it
        /// does so before it notifies for the type. Example: switching from "Fixed" with value 50
        /// to "Percent" leaves the value at 0, and bound views receive the value change first.
        /// </summary>
        private string _AddOnChargesType = "no";
        /// <summary>Additive settlement adjustment value (monetary or percentage).</summary>
        [DefaultValue(0d)]
        public double AddOnChargesValue { get => _AddOnChargesValue; set { if (_AddOnChargesValue == value) return; _AddOnChargesValue = value; OnPropertyChanged(nameof(AddOnChargesValue)); } }
        private double _AddOnChargesValue;
        #endregion

        #region Holiday Properties
        /// <summary>
        /// HDate, HDay and RepeatYearly are [JsonIgnore] input state for the holiday section and
        /// are never written with the rules. HDate starts at the day the instance is built.
        /// </summary>
        [JsonIgnore]
        public DateTime HDate { get => _hdate; set { if (_hdate == value) return; _hdate = value; OnPropertyChanged(nameof(HDate)); } }
        private DateTime _hdate = DateTime.Today;
        [JsonIgnore]
        public string HDay
        {
            get => _hday; set
            {
                if (_hday == value) return;
                _hday = value; OnPropertyChanged(nameof(HDay));
                // Only non-empty text starts the search of HDays. Clearing HDay to "" skips
                // CheckNewHDay, so HDayList and HdayPopupVis keep the values from the last search.
                if (_hday != "") CheckNewHDay();
            }
        }
        private string _hday = "";
        [JsonIgnore]
        public bool RepeatYearly { get => _repeatYearly; set { if (_repeatYearly == value) return; _repeatYearly = value; OnPropertyChanged(nameof(RepeatYearly)); } }
        private bool _repeatYearly;
        /// <summary>Tax-inclusive pricing model globally enabled.</summary>
        [DefaultValue(false)]
        public bool TaxInc
        { get => _TaxInc; set { if (_TaxInc == value) return; _TaxInc = value; OnPropertyChanged(nameof(TaxInc)); } }
        private bool _TaxInc;
        #endregion

        #region Operational Working Hours & Check-in rules
        /// <summary>Organization working day schedule configuration.</summary>
        public StaffWorkingHour WH
        { get => _wh; set { if (_wh == value) return; _wh = value; OnPropertyChanged(nameof(WH)); } }
        /// <summary>
        /// Dispose replaces WH with a new StaffWorkingHour instead of resetting this one, so any
        /// holder of the old reference keeps the old schedule.
        /// </summary>
        private StaffWorkingHour _wh = new StaffWorkingHour();
        /// <summary>
        /// Newtonsoft.Json calls ShouldSerialize followed by the exact property name to decide
        /// whether to write it. WH is left out when it serialises to an empty object under
        /// ZendeRixHelper.JsonSettings. The check serialises WH once more on every save.
        /// </summary>
        public bool ShouldSerializeWH() { return JsonConvert.SerializeObject(WH, ZendeRixHelper.JsonSettings) != "{}"; }
        /// <summary>Automatically clock out employees who remain on duty after configured threshold.</summary>
        [DefaultValue(false)]
        public bool AutoCheckoutEnabled { get => _autoCheckoutEnabled; set { if (_autoCheckoutEnabled == value) return; _autoCheckoutEnabled = value; OnPropertyChanged(nameof(AutoCheckoutEnabled)); } }
        /// <summary>
        /// AutoCheckoutEnabled, AutoCheckoutHours and the half-day and late rules that follow are
        /// not reset by Dispose; each uses the same notify-on-change setter.
        /// </summary>
        private bool _autoCheckoutEnabled;
        /// <summary>Threshold hours for automatic clock-out sweep.</summary>
        [DefaultValue(10)]
        public int AutoCheckoutHours { get => _autoCheckoutHours; set { if (_autoCheckoutHours == value) return; _autoCheckoutHours = value; OnPropertyChanged(nameof(AutoCheckoutHours)); } }
        private int _autoCheckoutHours = 10;
        /// <summary>Minimum clocked hours eligibility for half-day presence allocation.</summary>
        [DefaultValue(0)]
        public double HalfDayMinHours { get => _halfDayMinHours; set { if (_halfDayMinHours == value) return; _halfDayMinHours = value; OnPropertyChanged(nameof(HalfDayMinHours)); } }
        private double _halfDayMinHours;
        /// <summary>Grace duration in minutes permitted before classifying an employee as tardy.</summary>
        [DefaultValue(0)]
        public int LateGraceMinutes { get => _lateGraceMinutes; set { if (_lateGraceMinutes == value) return; _lateGraceMinutes = value; OnPropertyChanged(nameof(LateGraceMinutes)); } }
        private int _lateGraceMinutes;
        /// <summary>Automated operational penalty action against tardy occurrences.</summary>
        [DefaultValue("None")]
        public string LateAction { get => _lateAction; set { if (_lateAction == value) return; _lateAction = value; OnPropertyChanged(nameof(LateAction)); } }
        private string _lateAction = "None";
        /// <summary>Multiplier applied by the late action.</summary>
        [DefaultValue(1)]
        public double LateExtraMultiplier { get => _lateExtraMultiplier; set { if (_lateExtraMultiplier == value) return; _lateExtraMultiplier = value; OnPropertyChanged(nameof(LateExtraMultiplier)); } }
        private double _lateExtraMultiplier = 1;
        /// <summary>Cumulative number of tardy check-ins allowed before conversion to a half workday absence.</summary>
        [DefaultValue(0)]
        public int LateHalfDayThreshold { get => _lateHalfDayThreshold; set { if (_lateHalfDayThreshold == value) return; _lateHalfDayThreshold = value; OnPropertyChanged(nameof(LateHalfDayThreshold)); } }
        private int _lateHalfDayThreshold;
        /// <summary>Utilize default calendar days for monthly payroll computations.</summary>
        [DefaultValue(true)]
        public bool DefaultDay { get => _defaultDay; set { if (_defaultDay == value) return; _defaultDay = value; OnPropertyChanged(nameof(DefaultDay)); } }
        /// <summary>
        /// DefaultDay and NumbDays are separate flags: neither setter touches the other, so both
        /// can be true or both false at once. Dispose sets DefaultDay to true and NumbDays to
        /// false.
        /// </summary>
        private bool _defaultDay = true;
        /// <summary>Utilize custom numeric base days for monthly payroll computations.</summary>
        [DefaultValue(false)]
        public bool NumbDays { get => _numbDays; set { if (_numbDays == value) return; _numbDays = value; OnPropertyChanged(nameof(NumbDays)); } }
        private bool _numbDays;
        /// <summary>Staff internal sales incentive configuration model.</summary>
        public StaffCommisionModel StaffCommision
        { get => _staffCommision; set { if (_staffCommision == value) return; _staffCommision = value; OnPropertyChanged(nameof(StaffCommision)); } }
        private StaffCommisionModel _staffCommision = new StaffCommisionModel();
        /// <summary>
        /// Applies the ShouldSerializeWH rule to StaffCommision, leaving it out of the JSON when it
        /// serialises to an empty object.
        /// </summary>
        public bool ShouldSerializeStaffCommision() { return JsonConvert.SerializeObject(StaffCommision, ZendeRixHelper.JsonSettings) != "{}"; }
        /// <summary>External agent sales incentive configuration model.</summary>
        public StaffCommisionModel AgentCommision
        { get => _agentCommision; set { if (_agentCommision == value) return; _agentCommision = value; OnPropertyChanged(nameof(AgentCommision)); } }
        private StaffCommisionModel _agentCommision = new StaffCommisionModel();
        /// <summary>
        /// Same test for AgentCommision, which is a StaffCommisionModel instance separate from
        /// StaffCommision and is copied and disposed separately.
        /// </summary>
        public bool ShouldSerializeAgentCommision() { return JsonConvert.SerializeObject(AgentCommision, ZendeRixHelper.JsonSettings) != "{}"; }
        /// <summary>Top-level phone prefix code mapped to organization tax geography country.</summary>
        [DefaultValue("")]
        public string DefaultMobileCountryCode
        { get => _defaultMobileCountryCode; set { if (_defaultMobileCountryCode == value) return; _defaultMobileCountryCode = value; OnPropertyChanged(nameof(DefaultMobileCountryCode)); OnMobileCountryCode(); } }
        private string _defaultMobileCountryCode = "";
        /// <summary>
        /// The DefaultMobileCountryCode setter calls this after each change. When the new value is
        /// null or empty, it assigns the looked-up default, which re-enters the setter. The
        /// recursion stops because the setter returns early once the value no longer changes.
        /// Example: clearing the code when TaxCountry matches an entry stores that entry's Code;
        /// with no match it stores "".
        /// </summary>
        public void OnMobileCountryCode()
        {
            if (string.IsNullOrEmpty(DefaultMobileCountryCode) == true)
                DefaultMobileCountryCode = GetDefaultMobileCountryCode();
        }
        public string GetDefaultMobileCountryCode()
        {
            // A code that is already stored takes precedence over the tax-country lookup.
            if (!string.IsNullOrEmpty(_defaultMobileCountryCode))
                return _defaultMobileCountryCode;

            // An empty or whitespace TaxCountry in PelbevanPref._govRules returns "" without
            // scanning the list.
            if (string.IsNullOrWhiteSpace(PelbevanPref._govRules.TaxCountry))
                return "";

            // Country must equal TaxCountry exactly, case included. The list is scanned twice,
            // once by Any and once by FirstOrDefault, and the first matching entry's Code is
            // returned.
            if (Constants.CountryCodes.CountryCodeList.Any(x => x.Country == PelbevanPref._govRules.TaxCountry))
            {
                var match = Constants.CountryCodes.CountryCodeList.FirstOrDefault(x => x.Country == PelbevanPref._govRules.TaxCountry);
                if (match != null) return match.Code;
            }

            return "";
        }
        public ObservableCollection<StaffLeavesModel> LeavesModel { get; set; } = new ObservableCollection<StaffLeavesModel>();
        /// <summary>
        /// An empty list is written as nothing, so an instance loaded from such JSON keeps the
        /// empty collection from its initializer.
        /// </summary>
        public bool ShouldSerializeLeavesModel() { return LeavesModel.Count > 0; }

        public ObservableCollection<StaffSalaryAllowence> AllowenceList { get; set; } = new ObservableCollection<StaffSalaryAllowence>();
        /// <summary>
        /// Same rule for the allowance list: nothing is written while it is empty.
        /// </summary>
        public bool ShouldSerializeAllowenceList() { return AllowenceList.Count > 0; }

        public ObservableCollection<StaffSalaryDeduction> DeductionList { get; set; } = new ObservableCollection<StaffSalaryDeduction>();
        /// <summary>
        /// Same rule for the deduction list.
        /// </summary>
        public bool ShouldSerializeDeductionList() { return DeductionList.Count > 0; }

        /// <summary>Ledger identifier mapping payroll base compensation.</summary>
        [DefaultValue("")]
        public string BasicPayAccId { get => _basicPayAccId; set { if (_basicPayAccId == value) return; _basicPayAccId = value; OnPropertyChanged(nameof(BasicPayAccId)); } }
        /// <summary>
        /// Only this id string is saved. BasicPayAcc is [JsonIgnore] and nothing in this class
        /// fills it from the id, so it stays null until some other code assigns it.
        /// </summary>
        private string _basicPayAccId = "";
        /// <summary>Hydrated basic pay ledger mapping object.</summary>
        [JsonIgnore]
        public AllAccounts BasicPayAcc { get => _basicPayAcc; set { if (_basicPayAcc == value) return; _basicPayAcc = value; OnPropertyChanged(nameof(BasicPayAcc)); } }
        private AllAccounts _basicPayAcc;
        /// <summary>
        /// Adds each of the six standard allowances only when no entry has that exact,
        /// case-sensitive name. Calling it again adds nothing and never changes an existing entry's
        /// IsActive. Example: a list holding only "Bonus" gains the other five, each active,
        /// appended in the order written here.
        /// </summary>
        public void LoadDefaultAllowence()
        {
            if (!AllowenceList.Any(x => x.Allowence == "Dearness Allowance"))
                AllowenceList.Add(new StaffSalaryAllowence { Allowence = "Dearness Allowance", IsActive = true });
            if (!AllowenceList.Any(x => x.Allowence == "House Rent Allowance"))
                AllowenceList.Add(new StaffSalaryAllowence { Allowence = "House Rent Allowance", IsActive = true });
            if (!AllowenceList.Any(x => x.Allowence == "Conveyance Allowance"))
                AllowenceList.Add(new StaffSalaryAllowence { Allowence = "Conveyance Allowance", IsActive = true });
            if (!AllowenceList.Any(x => x.Allowence == "Travelling Allowance"))
                AllowenceList.Add(new StaffSalaryAllowence { Allowence = "Travelling Allowance", IsActive = true });
            if (!AllowenceList.Any(x => x.Allowence == "Special Allowance"))
                AllowenceList.Add(new StaffSalaryAllowence { Allowence = "Special Allowance", IsActive = true });
            if (!AllowenceList.Any(x => x.Allowence == "Bonus"))
                AllowenceList.Add(new StaffSalaryAllowence { Allowence = "Bonus", IsActive = true });
        }
        /// <summary>
        /// Fills six deductions in the same idempotent way. The three percentage-based ones get
        /// CalcType strings spelled like SalaryCalculationType members. The other three are created
        /// without setting CalcType.
        /// </summary>
        public void LoadDefaultDeduction()
        {
            if (!DeductionList.Any(x => x.Deduction == "Provident Fund"))
                DeductionList.Add(new StaffSalaryDeduction { Deduction = "Provident Fund", IsActive = true, CalcType = "PercentageOfBasicPayPlusDA" });
            if (!DeductionList.Any(x => x.Deduction == "ESIC Employees Contribution"))
                DeductionList.Add(new StaffSalaryDeduction { Deduction = "ESIC Employees Contribution", IsActive = true, CalcType = "PercentageOfGrossSalary" });
            if (!DeductionList.Any(x => x.Deduction == "TDS"))
                DeductionList.Add(new StaffSalaryDeduction { Deduction = "TDS", IsActive = true, CalcType = "PercentageOfGrossSalary" });
            if (!DeductionList.Any(x => x.Deduction == "Insurance Employees Contribution"))
                DeductionList.Add(new StaffSalaryDeduction { Deduction = "Insurance Employees Contribution", IsActive = true });
            if (!DeductionList.Any(x => x.Deduction == "Professional Tax"))
                DeductionList.Add(new StaffSalaryDeduction { Deduction = "Professional Tax", IsActive = true });
            if (!DeductionList.Any(x => x.Deduction == "Welfare Fund"))
                DeductionList.Add(new StaffSalaryDeduction { Deduction = "Welfare Fund", IsActive = true });
        }
        /// <summary>
        /// Adds NewLeaveMode as a new entry unless one already has that name, then clears the input
        /// either way. The comparison is ordinal and case-sensitive, so "sick leave" and "Sick
        /// Leave" can both be added. An empty NewLeaveMode is added once as an empty-named entry.
        /// </summary>
        public void AddLeaveMode()
        {
            List<string> namesList = new List<string>();
            foreach (var item in LeavesModel)
            { namesList.Add(item.NewLeaveMode); }
            if (!namesList.Contains(NewLeaveMode))
            {
                LeavesModel.Add(new StaffLeavesModel { NewLeaveMode = NewLeaveMode });
                // The collection already raises CollectionChanged for the add; this extra
                // PropertyChanged also refreshes bindings to the LeavesModel property itself.
                OnPropertyChanged(nameof(LeavesModel));
            }
            NewLeaveMode = "";
        }
        /// <summary>
        /// Raises PropertyChanged for TaxInc, NumbDays and DefaultDay without changing them, so
        /// bound views re-read the current values. It differs only in case from InputChange, which
        /// refreshes the holiday bindings.
        /// </summary>
        public void inputChange()
        {
            OnPropertyChanged(nameof(TaxInc));
            OnPropertyChanged(nameof(NumbDays));
            OnPropertyChanged(nameof(DefaultDay));
        }
        /// <summary>
        /// Replaces every leave mode, custom ones included, with Paid Leave and Sick Leave, both
        /// inactive with PM and PY at 0.
        /// </summary>
        public void DefaultLoadLeavesModel()
        {
            LeavesModel.Clear();
            LeavesModel.Add(new StaffLeavesModel { ActiveLeave = false, NewLeaveMode = "Paid Leave", PM = 0, PY = 0 });
            LeavesModel.Add(new StaffLeavesModel { ActiveLeave = false, NewLeaveMode = "Sick Leave", PM = 0, PY = 0 });
        }

        /// <summary>
        /// Input text consumed and cleared by AddLeaveMode; not saved with the rules.
        /// </summary>
        [JsonIgnore]
        public string NewLeaveMode { get => _newLeaveMode; set { if (_newLeaveMode == value) return; _newLeaveMode = value; OnPropertyChanged(nameof(NewLeaveMode)); } }
        private string _newLeaveMode = "";
        [DefaultValue(false)]
        public bool HdayPopupVis { get => _hdayPopupVis; set { if (_hdayPopupVis == value) return; _hdayPopupVis = value; OnPropertyChanged(nameof(HdayPopupVis)); } }
        private bool _hdayPopupVis = false;
        [DefaultValue(false)]
        public bool ShowPaidLeave { get => _showPaidLeave; set { if (_showPaidLeave == value) return; _showPaidLeave = value; OnPropertyChanged(nameof(ShowPaidLeave)); } }
        private bool _showPaidLeave = false;
        [DefaultValue(false)]
        public bool ShowSickLeave { get => _showSickLeave; set { if (_showSickLeave == value) return; _showSickLeave = value; OnPropertyChanged(nameof(ShowSickLeave)); } }
        private bool _showSickLeave = false;
        /// <summary>
        /// Narrows HDays to holidays whose name, or whose date formatted as dd-MM-yyyy, starts
        /// with the typed text, ignoring case. The popup shows only when at least one holiday matches.
        /// Example: typing "05-" matches every holiday on the fifth day of a month.
        /// </summary>
        public void CheckNewHDay()
        {
            // Notifies for HDay and HdayPopupVis before filtering, then returns on empty text. In
            // that case HDayList keeps the result of the previous search.
            OnPropertyChanged(nameof(HDay));
            OnPropertyChanged(nameof(HdayPopupVis));
            if (string.IsNullOrEmpty(_hday)) return;
            // ToList takes a snapshot, so later edits to HDays do not show up in HDayList until
            // the next call.
            HDayList = HDays.Where(x => x.HDay.ToLower().StartsWith(_hday.ToLower()) || x.HDate.ToString("dd-MM-yyyy").ToLower().StartsWith(_hday.ToLower())).ToList();
            // Example: typing "new" with one holiday named "New Year" gives a one-entry list and
            // shows the popup; when no holiday matches, the popup is hidden.
            HdayPopupVis = HDayList == null || HDayList.Count() == 0 ? false : true;
            // InputChange raises the notifications that make the view read the new HDayList and
            // popup state.
            InputChange();
        }
        public void InputChange()
        {
            OnPropertyChanged(nameof(HDays));
            OnPropertyChanged(nameof(HdayPopupVis));
            OnPropertyChanged(nameof(HDayList));
        }
        [DefaultValue(0)]
        public int SDay { get => _sday; set { if (_sday == value) return; _sday = value; OnPropertyChanged(nameof(SDay)); } }
        private int _sday = 1;
        [JsonIgnore]
        public bool ShowNewHDay { get => _showNewHday; set { if (_showNewHday == value) return; _showNewHday = value; OnPropertyChanged(nameof(ShowNewHDay)); } }
        private bool _showNewHday;
        /// <summary>
        /// CheckNewHDay filters these saved holidays into HDayList, which is rebuilt on each search
        /// rather than kept in step with this collection.
        /// </summary>
        public ObservableCollection<StaffHolidayModel> HDays { get; set; } = new ObservableCollection<StaffHolidayModel>();
        /// <summary>
        /// Null until the first CheckNewHDay call with non-empty text.
        /// </summary>
        public IEnumerable<StaffHolidayModel> HDayList { get; set; }
        public bool ShouldSerializeHDays() { return HDays.Count > 0; }
        #endregion

        #region Tax and Auth
        /// <summary>
        /// Dispose calls onlinePay.Dispose() on the existing instance; DeepCopy gives the copy a
        /// ShallowCopy of it.
        /// </summary>
        public PaymentMethods onlinePay { get; set; } = new PaymentMethods();
        #endregion

        #region End of the Day Closures
        /// <summary>
        /// OrgClosing is the only nested object that DeepCopy copies through DeepCopy rather than
        /// ShallowCopy or Copy.
        /// </summary>
        public EndOfDayClosing OrgClosing
        { get => _closing; set { if (_closing == value) return; _closing = value; OnPropertyChanged(nameof(OrgClosing)); } }
        private EndOfDayClosing _closing = new EndOfDayClosing();
        #endregion

        #region Numbers System
        [DefaultValue("International")]
        public string NumberSystem
        { get => _NumberSystem; set { if (_NumberSystem == value) return; _NumberSystem = value; OnPropertyChanged(nameof(NumberSystem)); } }
        private string _NumberSystem = "International";
        /// <summary>
        /// Created on first read, so the getter never returns null; assigning null only makes the
        /// next read create fresh defaults. DeepCopy does not replace it, so once it has been
        /// created the original and the copy share one CharacterCodes.
        /// </summary>
        public CharacterCodes CharCode { get => _CharCode ?? (_CharCode = new CharacterCodes()); set { if (_CharCode == value) return; _CharCode = value; OnPropertyChanged(nameof(CharCode)); } }
        private CharacterCodes _CharCode;
        /// <summary>
        /// Holds one replacement string for each decimal digit and one for the decimal point, with
        /// the defaults shown. Its members are plain auto-properties, so changing one raises no
        /// PropertyChanged.
        /// </summary>
        public class CharacterCodes : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public string Zero { get; set; } = "A";
            public string One { get; set; } = "B";
            public string Two { get; set; } = "C";
            public string Three { get; set; } = "D";
            public string Four { get; set; } = "E";
            public string Five { get; set; } = "F";
            public string Six { get; set; } = "G";
            public string Seven { get; set; } = "H";
            public string Eight { get; set; } = "I";
            public string Nine { get; set; } = "J";
            public string Dot { get; set; } = "X";
        }
        #endregion

        #region For Roundoff
        /// <summary>
        /// Each [ObservableProperty] field gets a generated property with a notifying setter, such
        /// as RoundOff and RoundOffBenefits. Like UserLogs, the initial values are read from
        /// SettingsModel._PelbevanSet at construction only.
        /// </summary>
        [ObservableProperty]
        private bool _roundOff = SettingsModel._PelbevanSet.rountoff;
        [ObservableProperty]
        private string _roundOffBenefits = SettingsModel._PelbevanSet.roundoffbenefits;
        [ObservableProperty]
        private double _roundOffBy = SettingsModel._PelbevanSet.roundoffby;
        [ObservableProperty]
        private bool _rountOffCash = SettingsModel._PelbevanSet.rountoffCash;
        [ObservableProperty]
        private bool _rountOffCredit = SettingsModel._PelbevanSet.rountoffCredit;
        [ObservableProperty]
        private bool _rountOffCard = SettingsModel._PelbevanSet.rountoffCard;
        [ObservableProperty]
        private bool _rountOffUPI = SettingsModel._PelbevanSet.rountoffUPI;

        /// <summary>
        /// RountOffReturn, like RountOffCredit, RountOffCard and RountOffUPI, is read from settings
        /// only at construction; Dispose does not refresh these four.
        /// </summary>
        [ObservableProperty]
        private bool _rountOffReturn = SettingsModel._PelbevanSet.rountoffReturn;

        /// <summary>
        /// Eleven step choices from 10 down to 0.005, each pairing label text with the matching
        /// double. A new list is built on every read, and the property is never saved.
        /// </summary>
        [JsonIgnore]
        public List<StringContentDoubleValueModel> ListRoundoff
        {
            get
            {
                return new List<StringContentDoubleValueModel>
                {
                    new StringContentDoubleValueModel {Content="10.00",Value = 10.00},
                    new StringContentDoubleValueModel {Content="5.00",Value = 5.00},
                    new StringContentDoubleValueModel {Content="2.00",Value = 2.00},
                    new StringContentDoubleValueModel {Content="1.00",Value = 1.00},
                    new StringContentDoubleValueModel {Content="0.50",Value = 0.50},
                    new StringContentDoubleValueModel {Content="0.25",Value = 0.25},
                    new StringContentDoubleValueModel {Content="0.10",Value = 0.10},
                    new StringContentDoubleValueModel {Content="0.050",Value = 0.050},
                    new StringContentDoubleValueModel {Content="0.025",Value = 0.025},
                    new StringContentDoubleValueModel {Content="0.010",Value = 0.010},
                    new StringContentDoubleValueModel {Content="0.005",Value = 0.005},
                };
            }
        }

        /// <summary>
        /// Three choices whose Value strings are "customer", "seller" and "auto". A new list is
        /// built on each read, and the property is not saved.
        /// </summary>
        [JsonIgnore]
        public List<StringContentStringValueModel> ListRoundoffBenifits
        {
            get
            {
                return new List<StringContentStringValueModel>
                {
                    new StringContentStringValueModel {Content="Customer gets the advantage",Value = "customer"},
                    new StringContentStringValueModel {Content="Seller gets the advantage",Value = "seller"},
                    new StringContentStringValueModel {Content="Let PelbeVan decides",Value = "auto"},
                };
            }
        }
        #endregion
        #region E-Invoice
        /// <summary>
        /// Created lazily like CharCode and never saved. It is separate from the saved
        /// dispatchDetails list, and DeepCopy leaves it shared.
        /// </summary>
        [JsonIgnore]
        public DispatchDetails tempDispatchDetails
        {
            get => _tempDispatchDetails ?? (_tempDispatchDetails = new DispatchDetails());
            set
            {
                if (_tempDispatchDetails == value)
                    return;
                _tempDispatchDetails = value;
                OnPropertyChanged(nameof(tempDispatchDetails));
            }
        }
        private DispatchDetails _tempDispatchDetails;
        public ObservableCollection<DispatchDetails> dispatchDetails { get; set; } = new ObservableCollection<DispatchDetails>();
        /// <summary>
        /// Newtonsoft.Json matches the method name to the property name exactly, so the lower-case
        /// d is needed here. An empty list is omitted from the JSON.
        /// </summary>
        public bool ShouldSerializedispatchDetails() { return dispatchDetails.Count > 0; }
        /// <summary>
        /// Generates the notifying CentralSyncBranchId property; Dispose clears it to "".
        /// </summary>
        [ObservableProperty]
        private string _centralSyncBranchId = "";
        #endregion
        #region Payment Mode
        /// <summary>
        /// The three processing fees are independent doubles with no range check; Dispose sets each
        /// of them to 0.
        /// </summary>
        [DefaultValue(0d)]
        public double CreditProcessFee { get => _CreditProcessFee; set { if (_CreditProcessFee == value) return; _CreditProcessFee = value; OnPropertyChanged(nameof(CreditProcessFee)); } }
        private double _CreditProcessFee;
        [DefaultValue(0d)]
        public double DebitProcessFee { get => _DebitProcessFee; set { if (_DebitProcessFee == value) return; _DebitProcessFee = value; OnPropertyChanged(nameof(DebitProcessFee)); } }
        private double _DebitProcessFee;
        [DefaultValue(0d)]
        public double UpiProcessFee { get => _UpiProcessFee; set { if (_UpiProcessFee == value) return; _UpiProcessFee = value; OnPropertyChanged(nameof(UpiProcessFee)); } }
        private double _UpiProcessFee;
        #endregion
        #region Central Sync
        [DefaultValue(false)]
        public bool OrgSyncEnabled { get => _orgSyncEnabled; set { if (_orgSyncEnabled == value) return; _orgSyncEnabled = value; OnPropertyChanged(nameof(OrgSyncEnabled)); } }
        private bool _orgSyncEnabled;
        /// <summary>
        /// Plain auto-property with no notification on change; Dispose restores "C$".
        /// </summary>
        public string CentralBarcodePrefix { get; set; } = "C$";
        /// <summary>
        /// Read from CentralSyncStatic._centralSync on every access and never notified, so a view
        /// sees a later change only when it reads the property again.
        /// </summary>
        public bool ShowCentralSync => CentralSyncStatic._centralSync.IsEnabled;
        public bool CentralSyncStockTrnsfrPriceIncl { get => _CentralSyncStockTrnsfrPriceIncl; set { if (_CentralSyncStockTrnsfrPriceIncl == value) return; _CentralSyncStockTrnsfrPriceIncl = value; OnPropertyChanged(nameof(CentralSyncStockTrnsfrPriceIncl)); } }
        private bool _CentralSyncStockTrnsfrPriceIncl;
        public string CentralSyncStockTrnsfrPriceType { get; set; } = "bprice";
        [DefaultValue(true)]
        public bool CentralSyncShareVariants { get => _CentralSyncShareVariants; set { if (_CentralSyncShareVariants == value) return; _CentralSyncShareVariants = value; OnPropertyChanged(nameof(CentralSyncShareVariants)); } }
        private bool _CentralSyncShareVariants = true;
        [DefaultValue(false)]
        public bool CentralSyncAcceptVariants { get => _CentralSyncAcceptVariants; set { if (_CentralSyncAcceptVariants == value) return; _CentralSyncAcceptVariants = value; OnPropertyChanged(nameof(CentralSyncAcceptVariants)); } }
        private bool _CentralSyncAcceptVariants;
        /// <summary>
        /// Null is stored as "never". Example: assigning null while the field holds "never" passes
        /// the equality check, because null differs from "never", so it stores "never" again and
        /// raises PropertyChanged.
        /// </summary>
        [DefaultValue("never")]
        public string CentralSyncRackPrompt { get => _CentralSyncRackPrompt; set { if (_CentralSyncRackPrompt == value) return; _CentralSyncRackPrompt = value ?? "never"; OnPropertyChanged(nameof(CentralSyncRackPrompt)); } }
        private string _CentralSyncRackPrompt = "never";
        [DefaultValue("avg")]
        public string ProfitCostBasis { get => _ProfitCostBasis; set { if (_ProfitCostBasis == value) return; _ProfitCostBasis = value; OnPropertyChanged(nameof(ProfitCostBasis)); } }
        private string _ProfitCostBasis = "avg";
        /// <summary>
        /// Created on read when null. The setter has no equality check, so assigning the same
        /// object still notifies, and assigning null leaves the next read to create fresh rules.
        /// </summary>
        public CentralSyncShareRules CentralSyncShare { get => _CentralSyncShare ?? (_CentralSyncShare = new CentralSyncShareRules()); set { _CentralSyncShare = value; OnPropertyChanged(nameof(CentralSyncShare)); } }
        private CentralSyncShareRules _CentralSyncShare;
        #endregion
        #region Dispose
        /// <summary>
        /// Resets the settings to their defaults instead of releasing resources, and the instance
        /// stays in use afterwards. Only the members assigned here are reset. LoyaltyCardOnly,
        /// DiscountLimitMode, ReturnSettlementDefault, UserLogs, costCenter, CancelReasons and the
        /// leave, allowance, deduction and holiday lists keep their values. Round-off values are
        /// read again from SettingsModel._PelbevanSet as it stands at the time of the call.
        /// </summary>
        public void Dispose()
        {
            // Nested objects such as onlinePay, StaffCommision, invNoF, AgentCommision,
            // OrgClosing, Pay, InvPay and POS are reset through their own Dispose and keep their
            // identities.
            onlinePay.Dispose();
            // AllowMngrPass is the generated property, so this assignment notifies; MngrTransPL,
            // MngrCancelItem and the other plain flags change without any notification.
            AllowMngrPass = false; MngrTransPL = false;
            MngrCancelItem = false; CancelItemReason = false;
            MngrPass = ""; waiterName = false; StaffCommision.Dispose();
            OTP = false; HDate = DateTime.Today; DefaultDay = true;
            NumbDays = false; OTPApi = ""; OTPGreetings = "";
            ShowNewHDay = false; TaxInc = false; invNoF.Dispose();
            EnableGroupTrack = false; CustGroupTrack = false;
            PriceGroupTrack = false; AgentCommision.Dispose();
            // Only RoundOff, RoundOffBy, RountOffCash and RoundOffBenefits are re-read from
            // settings here; the credit, card, UPI and return round-off flags keep their current
            // values.
            ItemPricetype = ""; SDay = 1; RoundOff = SettingsModel._PelbevanSet.rountoff;
            RoundOffBy = SettingsModel._PelbevanSet.roundoffby; RountOffCash = SettingsModel._PelbevanSet.rountoffCash;
            HDay = ""; RepeatYearly = false; AddOnChargesType = "no";
            // AddOnChargesValue is zeroed explicitly because the AddOnChargesType setter zeroes it
            // only when the type changes. If the type was already "no", the value would otherwise
            // survive.
            AddOnChargesValue = 0; OrgClosing.Dispose(); NumberSystem = "International";
            // dispatchDetails is emptied in place, so any list bound to it sees the removals;
            // tempDispatchDetails is left as it is.
            dispatchDetails.Clear(); WH = new StaffWorkingHour(); RoundOffBenefits = SettingsModel._PelbevanSet.roundoffbenefits;
            CreditProcessFee = 0; DebitProcessFee = 0; UpiProcessFee = 0;
            customerCreditLimit = false; customerCreditLimitAmount = 0;
            OrgSyncEnabled = false; CentralSyncBranchId = "";
            CentralBarcodePrefix = "C$";
            CentralSyncStockTrnsfrPriceIncl = false; CentralSyncStockTrnsfrPriceType = "bprice";
            CentralSyncShareVariants = true; CentralSyncAcceptVariants = false; CentralSyncRackPrompt = "never";
            // New CentralSyncShareRules and InventoryAccountingRules objects replace the old ones
            // instead of being reset.
            CentralSyncShare = new CentralSyncShareRules();
            ProfitCostBasis = "avg";
            InventoryAccounting = new InventoryAccountingRules();
            // Pay, InvPay and POS are reset last, each through its own Dispose.
            Pay.Dispose(); InvPay.Dispose(); POS.Dispose();
        }

        /// <summary>
        /// MemberwiseClone copies every field, so the copy starts out sharing all reference members
        /// with this instance, including its PropertyChanged subscribers. The assignments below
        /// then give the copy its own copies of the listed nested objects. The leave, allowance,
        /// deduction, holiday, cancel-reason and dispatch lists, CharCode, tempDispatchDetails and
        /// BasicPayAcc stay shared, so an edit through either instance changes both.
        /// </summary>
        public OrgRules DeepCopy()
        {
            var other = (OrgRules)MemberwiseClone();
            // These assignments go through the copy's setters, which notify the handlers carried
            // over by MemberwiseClone whenever the new object differs from the old one.
            other.OrgClosing = OrgClosing.DeepCopy();
            other.StaffCommision = StaffCommision.ShallowCopy();
            other.invNoF = invNoF.ShallowCopy();
            other.WH = WH.ShallowCopy();
            other.POS = POS.ShallowCopy();
            other.Pay = Pay.ShallowCopy();
            other.InvPay = InvPay.ShallowCopy();
            other.AgentCommision = AgentCommision.ShallowCopy();
            other.onlinePay = onlinePay.ShallowCopy();
            // InventoryAccounting and CentralSyncShare cannot be null here: the
            // InventoryAccounting setter swaps null for new rules, and the CentralSyncShare getter
            // creates them.
            other.InventoryAccounting = InventoryAccounting.ShallowCopy();
            other.CentralSyncShare = CentralSyncShare.Copy();
            return other;
        }
        /// <summary>
        /// Three of these names appear as CalcType text in LoadDefaultDeduction, where the value is
        /// stored as a string rather than as this enum.
        /// </summary>
        public enum SalaryCalculationType
        {
            Fixed,
            PercentageOfBasicPay,
            PercentageOfBasicPayPlusDA,
            PercentageOfGrossSalary
        }
        #endregion

        #region Inventory & Account Configuration
        /// <summary>
        /// A null value becomes a new InventoryAccountingRules, so the property never returns null.
        /// Because the field is never null, assigning null always replaces the rules and notifies.
        /// </summary>
        public InventoryAccountingRules InventoryAccounting
        { get => _inventoryAccounting; set { if (_inventoryAccounting == value) return; _inventoryAccounting = value ?? new InventoryAccountingRules(); OnPropertyChanged(nameof(InventoryAccounting)); } }
        private InventoryAccountingRules _inventoryAccounting = new InventoryAccountingRules();
        #endregion

        #region Payments & POS
        /// <summary>Order processing types configurations.</summary>
        public PosOrderTypes POS
        { get => _pos; set { if (_pos == value) return; _pos = value; OnPropertyChanged(nameof(POS)); } }
        private PosOrderTypes _pos = new PosOrderTypes();
        /// <summary>
        /// Pay and InvPay are two separate BillPaymentMethods instances; each is reset by its own
        /// Dispose and copied separately in DeepCopy.
        /// </summary>
        public BillPaymentMethods Pay
        { get => _pay; set { if (_pay == value) return; _pay = value; OnPropertyChanged(nameof(Pay)); } }
        private BillPaymentMethods _pay = new BillPaymentMethods();
        public BillPaymentMethods InvPay
        { get => _invPay; set { if (_invPay == value) return; _invPay = value; OnPropertyChanged(nameof(InvPay)); } }
        private BillPaymentMethods _invPay = new BillPaymentMethods();
        #endregion

        /// <summary>
        /// The ledgers a payroll run posts its deductions to: provident fund, ESI, TDS, welfare
        /// fund, insurance and professional tax ("" = not set; posting asks for them first).
        /// </summary>
        [DefaultValue("")] public string PfcAccountId { get; set; } = "";

        [DefaultValue("")] public string EsiAccId { get; set; } = "";

        [DefaultValue("")] public string TdsAccId { get; set; } = "";

        [DefaultValue("")] public string WFCAccountId { get; set; } = "";

        [DefaultValue("")] public string InscAccId { get; set; } = "";

        [DefaultValue("")] public string PTAccountId { get; set; } = "";

        /// <summary>
        /// Set when the organisation rules are opened to fill the payroll journal accounts (the
        /// payroll screen, or the rules window's payroll button): the window shows that section.
        /// Not saved with the rules.
        /// </summary>
        [JsonIgnore]
        [ObservableProperty] public partial bool ShowPayRoll { get; set; }
    }
}
