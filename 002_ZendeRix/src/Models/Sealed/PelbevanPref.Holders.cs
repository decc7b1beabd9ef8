using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.VM;

namespace ZendeRix.Models.Sealed;

/// <summary>
/// The program-wide state the screens share, held on PelbevanPref: the rules and lists loaded
/// from pelbevan_pref (organisation and government rules, currency, floors, cost centres ...), the
/// user's powers and the runtime state of the session (_runtime).
/// </summary>
public sealed partial class PelbevanPref
{
    /// <summary>The session: who is logged in, their menu, progress and status-bar state.</summary>
    public static Runtime _runtime = new();

    public static OrgRules _orgRules = new();
    public static GovRules _govRules = new();

    /// <summary>The logged-in user's powers; replaced on login/logout.</summary>
    public static UserPowers _accessLimit = new();

    public static HrmModel _hrmModel = new();

    /// <summary>The currency settings; the same object as _runtime._CurrencyList.</summary>
    public static CurrencyList _CurrencyList
    {
        get => _runtime._CurrencyList;
        set => _runtime._CurrencyList = value;
    }

    public static FloorList _FloorList = new();
    public static CostCentreList _CostCentreList = new();
    public static LeadStatusList _leadStatusList = new();
    public static SalesPoint _SalesPoint = new();
    public static ItemsVariantsPref _itemsVariants = new();
    public static RoutModelList _RoutesList = new();
    public static StaffAttList _staffAttendenceList = new();
    public static BookingSlotMain _bookingMain = new();
    public static UserPowersMainList _userPowersMainList = new();
    public static ItemsModel.LocationListModel _locationList = new();
    public static ShopDetailsList _ShopDetailsList = new();
    public static StockAvailableList _stockAvailable = new();
    public static QtyInList _qtyInList = new();
    public static WorkflowStatusList _workflowStatus = new();
    public static PelbevanServerComm _pelbevanServerComm = new();
    public static AttributeList _attributeList = new();
    public static QtySummarySetting QtySummarySettings = new();

    /// <summary>
    /// What a host request (the PWA server working for another outlet) reads instead of the
    /// desktop's own state: that outlet's item list, and a key naming the scope for caches.
    /// </summary>
    public sealed class HostOverrides
    {
        public ItemsModel.ItemsMainList ItemList { get; set; }
        public string ScopeKey { get; set; }
    }

    private static readonly AsyncLocal<HostOverrides> _hostOverrides = new();

    private sealed class HostScope : IDisposable
    {
        private readonly HostOverrides _restore;
        private bool _done;
        public HostScope(HostOverrides restore) => _restore = restore;
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            _hostOverrides.Value = _restore;
        }
    }

    /// <summary>Applies the overrides to this async flow until the returned scope is disposed.</summary>
    public static IDisposable PushHostOverrides(HostOverrides overrides)
    {
        HostOverrides prev = _hostOverrides.Value;
        _hostOverrides.Value = overrides;
        return new HostScope(prev);
    }

    /// <summary>The scope key of the host request running in this flow; null on the desktop's own work.</summary>
    public static string HostScopeKey => _hostOverrides.Value?.ScopeKey;

    /// <summary>The item list a host request reads instead of the desktop's; null when none is pushed.</summary>
    public static ItemsModel.ItemsMainList ItemListOverride => _hostOverrides.Value?.ItemList;

    /// <summary>The runtime state of the session, bound by the shell and status bar.</summary>
    public partial class Runtime : ObservableObject
    {
        [ObservableProperty]
        public partial CurrencyList _CurrencyList { get; set; } = new();

        [ObservableProperty]
        public partial LoginData LoginData { get; set; } = new();

        [ObservableProperty]
        public partial bool IsLoggedIn { get; set; }

        [ObservableProperty]
        public partial string loginUserName { get; set; } = "";

        [ObservableProperty]
        public partial PelbeVanVersionFileData _pelbevanVersionFileData { get; set; } = new();

        [ObservableProperty]
        public partial MenuDataMain Menu { get; set; } = new();

        /// <summary>The most-used menu entries.</summary>
        [ObservableProperty]
        public partial MenuAiList memulistAi { get; set; } = new();

        [ObservableProperty]
        public partial SalesSettings salesSettings { get; set; } = new();

        [ObservableProperty]
        public partial BookingWelcomeVM bookingWelcomeVM { get; set; } = new();

        /// <summary>The counter opened by this user (the moredetails of its `opening` row).</summary>
        [ObservableProperty]
        public partial CounterOpeningModel counterDetails { get; set; }

        [ObservableProperty]
        public partial bool ZeroTax { get; set; }

        [ObservableProperty]
        public partial string OrderType { get; set; } = "";

        [ObservableProperty]
        public partial string FooterTrafficText { get; set; } = "";

        [ObservableProperty]
        public partial bool blockPelbevan { get; set; }

        [ObservableProperty]
        public partial bool ProfileVisible { get; set; }

        [ObservableProperty]
        public partial int CurrentAppBuld { get; set; }

        [ObservableProperty]
        public partial int AppBuildFromDb { get; set; }

        [ObservableProperty]
        public partial string dbVersion { get; set; } = "";

        // Progress shown in the status bar for long work (sync, backup, imports).
        [ObservableProperty]
        public partial string ProgressTitle { get; set; } = "";

        [ObservableProperty]
        public partial string ProgressContent { get; set; } = "";

        [ObservableProperty]
        public partial int ProgressValue { get; set; }

        [ObservableProperty]
        public partial int ProgressMax { get; set; }

        [ObservableProperty]
        public partial MessageType ProgressType { get; set; } = MessageType.Notification;

        /// <summary>The logged-in user's powers (PelbevanPref._accessLimit).</summary>
        public UserPowers AccessLimit => PelbevanPref._accessLimit;

        /// <summary>Tells bindings that _accessLimit was replaced.</summary>
        public void RefreshAccessLimit() => OnPropertyChanged(nameof(AccessLimit));

        /// <summary>Shows a progress step: the heading and what is being done.</summary>
        public void AddProgressData(string head, string content)
        {
            ProgressTitle = string.IsNullOrEmpty(head) ? "" : head + " : ";
            ProgressContent = content ?? "";
        }

        /// <summary>
        /// Reloads counterDetails from the counter this user has open (an `opening` row of type
        /// counter not yet closed); null when none is open.
        /// </summary>
        public async Task loadcounterStatus()
        {
            string json = await PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM `opening` WHERE `Status` = '' AND `cr` = @u " +
                "AND JSON_VALID(`moredetails`) AND `moredetails`->>'$.type' = 'counter' ORDER BY `id` DESC LIMIT 1;",
                new Dictionary<string, object> { ["@u"] = LoginData?.userId ?? "" });
            counterDetails = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<CounterOpeningModel>(json);
        }

        /// <summary>The running program's version (the start assembly's), "" when it can't be read; shown in About and sent with bug reports.</summary>
        public string version => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

        /// <summary>The database the program works on (the one the database settings point at), "" when none is set.</summary>
        public string selectedDB => SettingsModel._mySql?.MysqlTemp?.DataBase ?? "";

        /// <summary>Connection string of the central database when one is configured; "" makes the central dashboard use the default provider.</summary>
        [ObservableProperty]
        public partial string CentralConnectionString { get; set; } = "";

        /// <summary>Settings was opened with setsinca (the Windows shortcut) without signing in: no session, so sync does not run.</summary>
        [ObservableProperty]
        public partial bool IsSetPelbeVanMode { get; set; }
    }
}
