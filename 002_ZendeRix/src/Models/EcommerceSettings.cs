/*
 * Holds the settings for the online stores and delivery platforms the program takes orders from.
 * The settings are nested in SettingsModel and saved with Newtonsoft.Json, and [JsonIgnore] keeps
 * commands, counts and status text out of the saved data. EcommerceSettings owns one observable
 * block per platform and exposes each block through a setter that swaps a null for a fresh default
 * block. Most on/off switches end by calling ReloadNoEcomActivated, which is reached through the
 * shared _PelbevanSet.ecom instance inside the blocks, so bindings re-read the computed
 * NoEcomActivated flag. Order poll intervals below a minimum are pulled back up with a short
 * notice. Each Dispose resets its own block in place rather than replacing it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Models;

public partial class SettingsModel
{
    public partial class EcommerceSettings : ObservableObject, IDisposable
    {
        private int _ZomIntervel = 20;

        #region Properties

        /// <summary>
        /// [ObservableProperty] generates ZomatoNo, which raises PropertyChanged only when the
        /// value differs. Dispose puts it back to the empty string.
        /// </summary>
        [ObservableProperty]
        private string _zomatoNo = "";

        /// <summary>
        /// This is a plain auto-property, unlike its neighbours, so setting it (in Dispose, for
        /// example) raises no PropertyChanged and a bound view keeps the old text until it re-reads
        /// the property.
        /// </summary>
        public string SwiggyServer
        {
            get;
            set;
        } = "";

        [ObservableProperty]
        private string _swiggyResId = "";


        /// <summary>
        /// Defaults to 30, and Dispose restores that same value.
        /// </summary>
        [ObservableProperty]
        private int _swiggyIntervel = 30;


        /// <summary>
        /// Every platform block starts as a new instance, and the public setters below replace a
        /// null with a new instance. The null-conditional reads in NoEcomActivated and Dispose
        /// therefore act on a real object in normal use.
        /// </summary>
        private Jheelsettings _valtero = new Jheelsettings();

        private Ecwidsettings _ecwid = new Ecwidsettings();

        private Woocomsettings _woocom = new Woocomsettings();

        private Gagmatsettings _nordatia = new Gagmatsettings();


        /// <summary>
        /// The moq setter never calls ReloadNoEcomActivated, and NoEcomActivated does not read this
        /// block.
        /// </summary>
        private moqatar _moq = new moqatar();

        private Shopifysettings _shopify = new Shopifysettings();

        private Amazonsettings _amazon = new Amazonsettings();

        private Flipkartsettings _flipkart = new Flipkartsettings();

        /// <summary>
        /// Meta Lead Ads is neither read by NoEcomActivated nor reloads it when replaced.
        /// </summary>
        private MetaLeadAdsSettings _metaLeadAds = new MetaLeadAdsSettings();

        private Galnoriosettings _galnorio = new Galnoriosettings();

        private PelneNexSettings _pelneNex = new PelneNexSettings();

        /// <summary>
        /// HungerStation, Talabat and Uber Eats blocks are not read by NoEcomActivated. Their
        /// setters here do not reload it, although their own Enable setters do.
        /// </summary>
        private HungerStationSettings _hungerStation = new HungerStationSettings();

        private TalabatSettings _talabat = new TalabatSettings();

        private UberEatsSettings _uberEats = new UberEatsSettings();

        /// <summary>Evdavex orders are taken in.</summary>
        [ObservableProperty]
        private bool _evdavexEnable;

        /// <summary>
        /// Evdavex address, key and poll interval are plain strings and an int that only Dispose
        /// resets in this file.
        /// </summary>
        [ObservableProperty]
        private string _evdavexBaseUrl = string.Empty;

        [ObservableProperty]
        private string _evdavexApiKey = string.Empty;

        [ObservableProperty]
        private int _evdavexOrderCheckinterval = 30;

        /// <summary>
        /// Turning Evdavex on or off changes which integrations are active, so the ecommerce
        /// activation state is reloaded.
        /// </summary>
        partial void OnEvdavexEnableChanged(bool value) => ReloadNoEcomActivated();

        /// <summary>
        /// Clamps the poll interval to at least 10 seconds. If 5 is entered, the property is set to
        /// 10, this handler runs again with 10 and does nothing more, and then a short "Minimum 10
        /// sec" notice appears.
        /// </summary>
        partial void OnEvdavexOrderCheckintervalChanged(int value)
        {
            if (value < 10)
            {
                // Assigning through the generated property, not the field, makes the view see the
                // corrected value.
                EvdavexOrderCheckinterval = 10;
                MessageBox2.GetService().ShowN("Minimum 10 sec", "Evdavex Order Check Intervel", 2);
            }

        }

        #endregion

        /// <summary>Zomato orders are taken in.</summary>
        [ObservableProperty]
        private bool _zomato;

        /// <summary>Swiggy orders are taken in.</summary>
        [ObservableProperty]
        private bool _swiggy;

        /// <summary>
        /// Either delivery switch changes whether any integration is on, so the computed flag is
        /// re-announced.
        /// </summary>
        partial void OnZomatoChanged(bool value) => ReloadNoEcomActivated();
        partial void OnSwiggyChanged(bool value) => ReloadNoEcomActivated();

        /// <summary>
        /// These setters share one pattern. A reference-equal value returns early. A null becomes a
        /// fresh default block. OnPropertyChanged takes the property name from the caller. The
        /// activation flag is then reloaded, because a replaced block (for example one loaded from
        /// saved settings) may carry a different on/off state.
        /// </summary>
        public Jheelsettings valtero { get => _valtero; set { if (_valtero == value) return; _valtero = value ?? new Jheelsettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }
        public Ecwidsettings ecwid { get => _ecwid; set { if (_ecwid == value) return; _ecwid = value ?? new Ecwidsettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }
        public Woocomsettings woocom { get => _woocom; set { if (_woocom == value) return; _woocom = value ?? new Woocomsettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }
        public Gagmatsettings nordatia { get => _nordatia; set { if (_nordatia == value) return; _nordatia = value ?? new Gagmatsettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }
        /// <summary>
        /// No reload here, because the Mall of Qatar block has no switch that NoEcomActivated
        /// reads.
        /// </summary>
        public moqatar moq { get => _moq; set { if (_moq == value) return; _moq = value ?? new moqatar(); OnPropertyChanged(); } }
        public Shopifysettings shopify { get => _shopify; set { if (_shopify == value) return; _shopify = value ?? new Shopifysettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }
        public Amazonsettings amazon { get => _amazon; set { if (_amazon == value) return; _amazon = value ?? new Amazonsettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }
        public Flipkartsettings flipkart { get => _flipkart; set { if (_flipkart == value) return; _flipkart = value ?? new Flipkartsettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }
        /// <summary>
        /// No reload here, for the same reason as moq: the flag ignores this block.
        /// </summary>
        public MetaLeadAdsSettings metaLeadAds { get => _metaLeadAds; set { if (_metaLeadAds == value) return; _metaLeadAds = value ?? new MetaLeadAdsSettings(); OnPropertyChanged(); } }
        public Galnoriosettings galnorio { get => _galnorio; set { if (_galnorio == value) return; _galnorio = value ?? new Galnoriosettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }

        /// <summary>
        /// PelneNex is read by NoEcomActivated through its Enable, so replacing the block reloads
        /// the flag.
        /// </summary>
        public PelneNexSettings pelneNex { get => _pelneNex; set { if (_pelneNex == value) return; _pelneNex = value ?? new PelneNexSettings(); OnPropertyChanged(); ReloadNoEcomActivated(); } }
        /// <summary>
        /// These three setters only notify. The flag does not read these blocks.
        /// </summary>
        public HungerStationSettings hungerStation { get => _hungerStation; set { if (_hungerStation == value) return; _hungerStation = value ?? new HungerStationSettings(); OnPropertyChanged(); } }
        public TalabatSettings talabat { get => _talabat; set { if (_talabat == value) return; _talabat = value ?? new TalabatSettings(); OnPropertyChanged(); } }
        public UberEatsSettings uberEats { get => _uberEats; set { if (_uberEats == value) return; _uberEats = value ?? new UberEatsSettings(); OnPropertyChanged(); } }

        /// <summary>No online store or delivery platform is switched on.</summary>
        [JsonIgnore]
        public bool NoEcomActivated => !(EvdavexEnable || (_pelneNex?.Enable ?? false) || Zomato || Swiggy
            || (_valtero?.valtero ?? false) || (_ecwid?.Ecwid ?? false) || (_woocom?.Woo ?? false) || (_nordatia?.Nordatia ?? false)
            || (_shopify?.Enable ?? false) || (_amazon?.Enable ?? false) || (_flipkart?.Enable ?? false) || (_galnorio?.Enable ?? false));

        /// <summary>Re-reads whether any integration is on, after one was switched.</summary>
        public void ReloadNoEcomActivated() => OnPropertyChanged(nameof(NoEcomActivated));

        /// <summary>Switches every integration off and restores the defaults.</summary>
        public void Dispose()
        {
            // Resets the outer fields first. Each assignment goes through a generated or manual
            // setter, so bindings are notified, and EvdavexEnable, Zomato and Swiggy each trigger
            // a reload as they change.
            ZomatoNo = "";
            SwiggyServer = "";
            SwiggyResId = "";
            SwiggyIntervel = 30;
            EvdavexEnable = false;
            EvdavexBaseUrl = string.Empty;
            EvdavexApiKey = string.Empty;
            // 30 is above the 10-second minimum, so the clamp handler raises no notice during
            // reset.
            EvdavexOrderCheckinterval = 30;
            // Child blocks are reset in place rather than swapped for new objects, so anything
            // holding a reference to a block keeps the same instance.
            _pelneNex?.Dispose();
            _hungerStation?.Dispose();
            _talabat?.Dispose();
            _uberEats?.Dispose();
            Zomato = false;
            Swiggy = false;
            _valtero?.Dispose();
            _ecwid?.Dispose();
            _woocom?.Dispose();
            _nordatia?.Dispose();
            _moq?.Dispose();
            _shopify?.Dispose();
            _amazon?.Dispose();
            _flipkart?.Dispose();
            _metaLeadAds?.Dispose();
            _galnorio?.Dispose();
            // A final reload on this instance, after every block's switch has been turned off. The
            // blocks' own Enable setters reload through _PelbevanSet.ecom, not through this object
            // directly.
            ReloadNoEcomActivated();
        }

        /// <summary>
        /// Nothing to set up here; the field initialisers above already create every block and
        /// default value.
        /// </summary>
        public EcommerceSettings()
        {



        }

        /// <summary>Sound the alarm while online orders wait unattended; a change starts or stops it at once.</summary>
        [ObservableProperty]
        public partial bool EcomAlertSound { get; set; } = true;

        /// <summary>
        /// Tells EcomUnattendedHelper at once, so turning the option on or off takes effect without
        /// waiting for the next order.
        /// </summary>
        partial void OnEcomAlertSoundChanged(bool value) => EcomUnattendedHelper.OnAlertSettingChanged();
    }





    /// <summary>Shared Hungerstation/Talabat settings block, one instance per platform. Enable changes also reload the ecommerce activation state.</summary>
    public abstract partial class DeliveryHeroSettings : ObservableObject, IDisposable
    {

        /// <summary>
        /// Backing field for the hand-written Enable below, which needs to reload the activation
        /// flag in addition to notifying.
        /// </summary>
        private bool _enable = false;

        /// <summary>
        /// Credentials and outlet ids are stored as typed. In this file only TestConnectionBtn
        /// reads VendorId, for its success text, and Dispose clears them all.
        /// </summary>
        [ObservableProperty]
        private string _clientId = "";

        [ObservableProperty]
        private string _clientSecret = "";

        [ObservableProperty]
        private string _chainId = "";

        [ObservableProperty]
        private string _vendorId = "";

        [ObservableProperty]
        private bool _sandbox = false;

        /// <summary>
        /// Defaults to 30 seconds, and the handler below enforces at least 15.
        /// </summary>
        [ObservableProperty]
        private int _orderCheckInterval = 30;

        [ObservableProperty]
        private bool _markReadyOnBill = false;

        [ObservableProperty]
        private bool _sendStock = false;

        [ObservableProperty]
        private bool _autoPush = false;

        /// <summary>
        /// An unchanged value returns before notifying, so repeated writes cause neither
        /// PropertyChanged nor a reload. Note that NoEcomActivated itself does not read
        /// HungerStation or Talabat switches.
        /// </summary>
        public bool Enable
        {
            get => _enable;
            set
            {
                if (_enable == value)
                    return;

                _enable = value;
                OnPropertyChanged(nameof(Enable));

                // Goes through the shared settings instance, because the block holds no reference
                // to the EcommerceSettings that owns it.
                _PelbevanSet.ecom.ReloadNoEcomActivated();
            }
        }


        /// <summary>
        /// Same clamp as the other blocks, with a 15-second floor. The notice title takes the
        /// platform's name, so HungerStation and Talabat each show their own.
        /// </summary>
        partial void OnOrderCheckIntervalChanged(int value)
        {
            if (value < 15)
            {
                OrderCheckInterval = 15;
                MessageBox2.GetService().ShowN("Minimum 15 sec", Platform.Name + " Order Check Interval", 2);
            }

        }

        /// <summary>
        /// Each subclass returns its own platform object. TestConnectionBtn uses it for the API
        /// call and the name, and so does the clamp notice.
        /// </summary>
        [JsonIgnore]
        public abstract Helper.DeliveryHeroPlatform Platform { get; }


        #region Commands


        /// <summary>
        /// A new RelayCommand is built on every read. On success r.Data is shown as the outlet's
        /// state; on failure r.Message is shown as it comes back.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand TestConnectionBtn
        {
            get => new RelayCommand(async (_) =>
            {
                var r = await Platform.Api.TestConnectionAsync();
                if (r.IsSuccess)
                    MessageBox2.GetService().Alert($"Connected to {Platform.Name} — outlet {VendorId} is {r.Data}.", "Connection OK", MessageType.Notification);
                else
                    MessageBox2.GetService().Alert(r.Message, "Connection failed", MessageType.Notification);
            });
        }

        #endregion




        /// <summary>
        /// Enable is cleared first, so its reload runs before the other fields change. Setting
        /// OrderCheckInterval to 30 stays above the 15-second floor, so no notice appears.
        /// </summary>
        public void Dispose()
        {
            Enable = false;
            ClientId = "";
            ClientSecret = "";
            ChainId = "";
            VendorId = "";
            Sandbox = false;
            OrderCheckInterval = 30;
            MarkReadyOnBill = false;
            SendStock = false;
            AutoPush = false;
        }
    }

    /// <summary>
    /// Only fixes the platform; all settings and behaviour come from the base class.
    /// </summary>
    public class HungerStationSettings : DeliveryHeroSettings
    {

        [JsonIgnore]
        public override Helper.DeliveryHeroPlatform Platform => Helper.DeliveryHeroPlatform.HungerStation;
    }

    /// <summary>
    /// Same as HungerStation, pointing at Talabat.
    /// </summary>
    public class TalabatSettings : DeliveryHeroSettings
    {

        [JsonIgnore]
        public override Helper.DeliveryHeroPlatform Platform => Helper.DeliveryHeroPlatform.Talabat;
    }

    public partial class UberEatsSettings : ObservableObject, IDisposable
    {
        /// <summary>
        /// Backing field for the hand-written Enable, which reloads the shared activation flag.
        /// </summary>
        private bool _enable = false;

        /// <summary>
        /// Defaults to 20 seconds; the handler further down keeps it at 10 or more.
        /// </summary>
        [ObservableProperty]
        private int _orderCheckInterval = 20;

        [ObservableProperty]
        private int _defaultReadyMinutes = 15;

        [ObservableProperty]
        private bool _markReadyOnBill = false;
        /// <summary>
        /// Every connected Uber Eats store. Reloaded by <see cref="RefreshStoresAsync"/>.
        /// </summary>
        [JsonIgnore]
        public System.Collections.ObjectModel.ObservableCollection<UeStore> Stores { get; } = new();

        /// <summary>
        /// Status text for the store list. It is hand-written with an equality check so an
        /// unchanged message raises no PropertyChanged, and it is not saved.
        /// </summary>
        private string _storesMessage = "";
        [JsonIgnore]
        public string StoresMessage
        {
            get => _storesMessage;
            set { if (_storesMessage == value) return; _storesMessage = value; OnPropertyChanged(nameof(StoresMessage)); }
        }

        /// <summary>
        /// Shows a reading message, then awaits the relay's store list. The list is cleared before
        /// the result is checked, so a failure leaves it empty with r.Message as the status. On
        /// success the stores are copied in order, and the message becomes empty, or a hint to
        /// connect when zero stores came back.
        /// </summary>
        public async Task RefreshStoresAsync()
        {
            StoresMessage = "Reading connected stores…";
            var r = await Helper.UberEatsCloud.GetStoresAsync();
            // Clearing before the success check means a failed refresh never leaves stale stores
            // beside an error.
            Stores.Clear();
            if (!r.IsSuccess) { StoresMessage = r.Message; return; }
            foreach (var store in r.Data) Stores.Add(store);
            StoresMessage = Stores.Count == 0 ? "No Uber Eats store is connected yet. Press Connect store." : "";
        }

        /// <summary>
        /// Each read wraps RefreshStoresAsync in a new command.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand RefreshStoresBtn => new RelayCommand(async (_) => await RefreshStoresAsync());

        /// <summary>
        /// Asks the relay for a connect address and opens it in the browser. The list is not
        /// refreshed here; the message tells the user to press Refresh once the browser step is
        /// done.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand ConnectStoreBtn => new RelayCommand(async (_) =>
        {
            var r = await Helper.UberEatsCloud.GetConnectUrlAsync();
            if (!r.IsSuccess) { MessageBox2.GetService().Alert(r.Message, "Uber Eats", MessageType.Notification); return; }
            PelbeVanHelper1.OpenInBrowser(r.Data);
            StoresMessage = "Finish in the browser, then press Refresh.";
        });

        /// <summary>
        /// The command parameter must be a UeStore, such as the row it is bound from; any other
        /// value does nothing.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand SaveStoreBtn => new RelayCommand(async (p) =>
        {
            if (p is not UeStore st) return;
            var r = await Helper.UberEatsCloud.SaveStoreSettingsAsync(st);
            if (r.IsSuccess) MessageBox2.GetService().ShowI("Saved for " + st.Display, "", 2);
            else MessageBox2.GetService().Alert(r.Message, "Uber Eats", MessageType.Notification);
        });

        /// <summary>
        /// Asks Yes/No first, and any answer other than Yes stops. After a successful disconnect,
        /// any text the relay returns in r.Data is shown, and then the list is reloaded so the
        /// store disappears.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand DisconnectStoreBtn => new RelayCommand(async (p) =>
        {
            if (p is not UeStore st) return;
            if (await MessageBox2.GetService().ShowMD("Disconnect " + st.Display + " from PelbeVan? Its Uber Eats orders will stop coming here, and Uber Eats is told the integration is off.", "Uber Eats",
                    Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question, false, "", "", "") != Constants.MessageBoxResult.Yes) return;
            var r = await Helper.UberEatsCloud.DisconnectStoreAsync(st.StoreId);
            if (!r.IsSuccess) { MessageBox2.GetService().Alert(r.Message, "Uber Eats", MessageType.Notification); return; }
            if (!string.IsNullOrEmpty(r.Data)) MessageBox2.GetService().Alert(r.Data, "Uber Eats", MessageType.Notification);
            await RefreshStoresAsync();
        });

        /// <summary>
        /// Same pattern as the delivery blocks: equal values return early, and a change notifies
        /// and reloads the shared activation flag.
        /// </summary>
        public bool Enable
        {
            get => _enable;
            set
            {
                if (_enable == value)
                    return;

                _enable = value;
                OnPropertyChanged(nameof(Enable));

                _PelbevanSet.ecom.ReloadNoEcomActivated();
            }
        }

        /// <summary>
        /// A value under 10 is set back to 10, which re-enters this handler with 10 and stops, and
        /// a short notice is shown.
        /// </summary>
        partial void OnOrderCheckIntervalChanged(int value)
        {
            if (value < 10)
            {
                OrderCheckInterval = 10;
                MessageBox2.GetService().ShowN("Minimum 10 sec", "Uber Eats Order Check Interval", 2);
            }
        }

        /// <summary>
        /// Resets the switch, timings and store list. RelayUrl and RelayKey keep their values.
        /// </summary>
        public void Dispose()
        {
            Enable = false;
            OrderCheckInterval = 20;
            DefaultReadyMinutes = 15;
            MarkReadyOnBill = false;
            Stores.Clear();
            StoresMessage = "";
        }

        /// <summary>The address of the Uber Eats relay the store's orders and commands go through (Helper/UberEatsCloud).</summary>
        [ObservableProperty] public partial string RelayUrl { get; set; } = "";

        /// <summary>The key this install signs its relay requests with.</summary>
        [ObservableProperty] public partial string RelayKey { get; set; } = "";
    }




    /// <summary>Valtero (Jheel) store: server, key pair, order poll interval and the order notice flag.</summary>
    public partial class Jheelsettings : ObservableObject, IDisposable
    {
        /// <summary>
        /// Hand-written so that turning Valtero on or off reloads the shared flag. The
        /// null-conditionals skip the reload if the shared settings are not there yet.
        /// </summary>
        private bool _valtero;
        public bool valtero { get => _valtero; set { if (_valtero == value) return; _valtero = value; OnPropertyChanged(); _PelbevanSet?.ecom?.ReloadNoEcomActivated(); } }
        private string _valteroServer = "";
        /// <summary>
        /// SetProperty raises PropertyChanged only when the new string differs.
        /// </summary>
        public string valteroServer { get => _valteroServer; set => SetProperty(ref _valteroServer, value); }
        private string _valteroKey = "";
        public string valteroKey { get => _valteroKey; set => SetProperty(ref _valteroKey, value); }
        private string _jheelsecret = "";
        public string jheelsecret { get => _jheelsecret; set => SetProperty(ref _jheelsecret, value); }
        /// <summary>
        /// Poll interval in seconds, defaulting to 30, which Dispose restores.
        /// </summary>
        private int _jheelintervel = 30;
        public int jheelintervel { get => _jheelintervel; set => SetProperty(ref _jheelintervel, value); }
        /// <summary>A new order notice is showing.</summary>
        [JsonIgnore] public bool jheelflag { get; set; }
        /// <summary>The store whose orders the order window shows ("VALTERO" or "").</summary>
        [JsonIgnore] public string store { get; set; } = "";

        /// <summary>
        /// Also clears the two runtime-only values, jheelflag and store, which are not saved.
        /// </summary>
        public void Dispose() { valtero = false; valteroServer = ""; valteroKey = ""; jheelsecret = ""; jheelintervel = 30; jheelflag = false; store = ""; }
    }

    /// <summary>Ecwid store: server, shop id, secret token, whether items go up as articles, and the awaiting-payment count.</summary>
    public partial class Ecwidsettings : ObservableObject, IDisposable
    {
        /// <summary>
        /// The generated Ecwid property is the switch that NoEcomActivated reads through
        /// _ecwid.Ecwid.
        /// </summary>
        [ObservableProperty] private bool _ecwid;
        [ObservableProperty] private string _ecwidServer = "";
        [ObservableProperty] private string _ecwidShopid = "";
        [ObservableProperty] private string _ecwidsecret = "";
        /// <summary>Items are sent to Ecwid as articles.</summary>
        [ObservableProperty] private bool _article;
        /// <summary>Orders awaiting payment, shown on the dashboard widget.</summary>
        [JsonIgnore] public int Counts { get; set; }
        /// <summary>The store whose orders the order window shows ("ECWID" or "").</summary>
        [JsonIgnore] public string store { get; set; } = "";

        /// <summary>
        /// Each change of the switch reloads the shared activation flag.
        /// </summary>
        partial void OnEcwidChanged(bool value) => _PelbevanSet?.ecom?.ReloadNoEcomActivated();

        /// <summary>
        /// Counts and store are runtime values; they are reset here along with the saved fields.
        /// </summary>
        public void Dispose() { Ecwid = false; EcwidServer = ""; EcwidShopid = ""; Ecwidsecret = ""; Article = false; Counts = 0; store = ""; }
    }

    /// <summary>WooCommerce store: server and REST key pair.</summary>
    public partial class Woocomsettings : ObservableObject, IDisposable
    {
        /// <summary>
        /// Woo is the switch that NoEcomActivated reads.
        /// </summary>
        [ObservableProperty] private bool _woo;
        [ObservableProperty] private string _wooServer = "";
        [ObservableProperty] private string _wookey = "";
        [ObservableProperty] private string _woosecret = "";

        /// <summary>
        /// Reloads the shared flag whenever the switch changes.
        /// </summary>
        partial void OnWooChanged(bool value) => _PelbevanSet?.ecom?.ReloadNoEcomActivated();

        public void Dispose() { Woo = false; WooServer = ""; Wookey = ""; Woosecret = ""; }
    }

    /// <summary>Nordatia store switch.</summary>
    public partial class Gagmatsettings : ObservableObject, IDisposable
    {
        /// <summary>
        /// The switch NoEcomActivated reads through _nordatia.Nordatia.
        /// </summary>
        [ObservableProperty] private bool _nordatia;

        /// <summary>
        /// Reloads the shared flag on each change.
        /// </summary>
        partial void OnNordatiaChanged(bool value) => _PelbevanSet?.ecom?.ReloadNoEcomActivated();

        public void Dispose() { Nordatia = false; }
    }

    /// <summary>Mall of Qatar: on when a server is set.</summary>
    public partial class moqatar : ObservableObject, IDisposable
    {
        /// <summary>
        /// Only a server address is kept; NoEcomActivated does not read it.
        /// </summary>
        private string _server = "";
        public string server { get => _server; set => SetProperty(ref _server, value); }

        /// <summary>
        /// Clearing the server is the whole reset.
        /// </summary>
        public void Dispose() { server = ""; }
    }

    /// <summary>Shopify store: shop domain, app client pair, the access token and its expiry, API version, stock location and order poll interval.</summary>
    public partial class Shopifysettings : ObservableObject, IDisposable
    {
        private bool _enable;
        /// <summary>
        /// Equal values return early; a change notifies and reloads the shared activation flag.
        /// </summary>
        public bool Enable { get => _enable; set { if (_enable == value) return; _enable = value; OnPropertyChanged(nameof(Enable)); _PelbevanSet?.ecom?.ReloadNoEcomActivated(); } }
        [ObservableProperty] private string _shopDomain = "";
        [ObservableProperty] private string _clientId = "";
        [ObservableProperty] private string _clientSecret = "";
        [ObservableProperty] private string _accessToken = "";
        /// <summary>When the fetched access token runs out (UTC).</summary>
        [ObservableProperty] private DateTime _tokenExpiresAt = DateTime.MinValue;
        [ObservableProperty] private string _apiVersion = "";
        /// <summary>
        /// The stock location id, 0 until set; Dispose puts it back to 0.
        /// </summary>
        [ObservableProperty] private long _primaryLocationId;
        /// <summary>
        /// Defaults to 60 seconds, and the floor below is 10.
        /// </summary>
        [ObservableProperty] private int _orderCheckInterval = 60;

        /// <summary>
        /// Below 10 the value is set to 10 and a notice is shown; the second pass with 10 does
        /// nothing.
        /// </summary>
        partial void OnOrderCheckIntervalChanged(int value)
        {
            if (value < 10)
            {
                OrderCheckInterval = 10;
                MessageBox2.GetService().ShowN("Minimum 10 sec", "Shopify Order Check Interval", 2);
            }
        }

        /// <summary>
        /// Also clears the stored token and sets its expiry back to DateTime.MinValue.
        /// </summary>
        public void Dispose() { Enable = false; ShopDomain = ""; ClientId = ""; ClientSecret = ""; AccessToken = ""; TokenExpiresAt = DateTime.MinValue; ApiVersion = ""; PrimaryLocationId = 0; OrderCheckInterval = 60; }
    }

    /// <summary>Amazon seller account: refresh token, marketplace ids and order poll interval.</summary>
    public partial class Amazonsettings : ObservableObject, IDisposable
    {
        private bool _enable;
        /// <summary>
        /// Same switch pattern: an unchanged value returns, and a change notifies and reloads the
        /// flag.
        /// </summary>
        public bool Enable { get => _enable; set { if (_enable == value) return; _enable = value; OnPropertyChanged(nameof(Enable)); _PelbevanSet?.ecom?.ReloadNoEcomActivated(); } }
        [ObservableProperty] private string _refreshToken = "";
        /// <summary>Comma-separated marketplace ids.</summary>
        [ObservableProperty] private string _marketplaceIds = "";
        /// <summary>
        /// Defaults to 60 seconds, with a 10-second floor below.
        /// </summary>
        [ObservableProperty] private int _orderCheckInterval = 60;

        /// <summary>
        /// A value under 10 becomes 10 with a short notice.
        /// </summary>
        partial void OnOrderCheckIntervalChanged(int value)
        {
            if (value < 10)
            {
                OrderCheckInterval = 10;
                MessageBox2.GetService().ShowN("Minimum 10 sec", "Amazon Order Check Interval", 2);
            }
        }

        /// <summary>
        /// Resets the switch, token, marketplace ids and interval. LwaClientId, LwaClientSecret and
        /// Region keep their values.
        /// </summary>
        public void Dispose() { Enable = false; RefreshToken = ""; MarketplaceIds = ""; OrderCheckInterval = 60; }

        /// <summary>The Selling Partner API app's Login with Amazon client id and secret (the refresh token is exchanged with them).</summary>
        [ObservableProperty] public partial string LwaClientId { get; set; } = "";

        /// <summary>
        /// Paired with LwaClientId above.
        /// </summary>
        [ObservableProperty] public partial string LwaClientSecret { get; set; } = "";

        /// <summary>The seller's Selling Partner API region: "NA" (North America), "EU" (Europe, India, Middle East) or "FE" (Far East).</summary>
        [ObservableProperty] public partial string Region { get; set; } = "EU";
    }

    /// <summary>Flipkart seller app: app id and secret, sandbox switch and the stock location.</summary>
    public partial class Flipkartsettings : ObservableObject, IDisposable
    {
        private bool _enable;
        /// <summary>
        /// Equal values return early; a change notifies and reloads the shared activation flag.
        /// </summary>
        public bool Enable { get => _enable; set { if (_enable == value) return; _enable = value; OnPropertyChanged(nameof(Enable)); _PelbevanSet?.ecom?.ReloadNoEcomActivated(); } }
        [ObservableProperty] private string _appId = "";
        [ObservableProperty] private string _appSecret = "";
        /// <summary>Calls go to Flipkart's sandbox API.</summary>
        [ObservableProperty] private bool _sandbox;
        /// <summary>
        /// Stock location for the seller account, kept as text.
        /// </summary>
        [ObservableProperty] private string _locationId = "";

        /// <summary>
        /// Resets every field, sandbox included.
        /// </summary>
        public void Dispose() { Enable = false; AppId = ""; AppSecret = ""; Sandbox = false; LocationId = ""; }
    }

    /// <summary>Meta Lead Ads: page and forms read, access token, API version, poll interval and the last sync.</summary>
    public partial class MetaLeadAdsSettings : ObservableObject, IDisposable
    {
        /// <summary>
        /// A generated switch with no reload handler; NoEcomActivated does not read it.
        /// </summary>
        [ObservableProperty] private bool _enable;
        [ObservableProperty] private string _pageId = "";
        /// <summary>Comma-separated form ids; blank reads every form of the page.</summary>
        [ObservableProperty] private string _formIds = "";
        [ObservableProperty] private string _accessToken = "";
        [ObservableProperty] private string _apiVersion = "";
        /// <summary>
        /// Counted in minutes, unlike the second-based order intervals of the other blocks, and
        /// defaults to 15.
        /// </summary>
        [ObservableProperty] private int _checkIntervalMinutes = 15;
        /// <summary>Leads created after this time (UTC) are read on the next sync.</summary>
        [ObservableProperty] private DateTime _lastSyncedUtc = DateTime.MinValue;
        /// <summary>
        /// Status text of the last sync, kept as plain text.
        /// </summary>
        [ObservableProperty] private string _lastSyncStatus = "";

        /// <summary>
        /// Setting LastSyncedUtc to DateTime.MinValue makes the next sync start from the earliest
        /// possible time.
        /// </summary>
        public void Dispose() { Enable = false; PageId = ""; FormIds = ""; AccessToken = ""; ApiVersion = ""; CheckIntervalMinutes = 15; LastSyncedUtc = DateTime.MinValue; LastSyncStatus = ""; }
    }

    /// <summary>GalnoRio: API key, pull interval, running orders and service alerts, the credit book push, and the last pull.</summary>
    public partial class Galnoriosettings : ObservableObject, IDisposable
    {
        /// <summary>
        /// The switch NoEcomActivated reads through _galnorio.Enable.
        /// </summary>
        [ObservableProperty] private bool _enable;
        [ObservableProperty] private string _apiKey = "";
        /// <summary>
        /// Defaults to 30; Dispose restores it.
        /// </summary>
        [ObservableProperty] private int _pullInterval = 30;
        /// <summary>Orders with a parent order are added to the running order.</summary>
        [ObservableProperty] private bool _runningOrders;
        [ObservableProperty] private bool _serviceAlerts;
        /// <summary>Credit accounts and entries are pushed to GalnoRio.</summary>
        [ObservableProperty] private bool _creditBookEnable;
        /// <summary>
        /// Defaults to 60; Dispose restores it.
        /// </summary>
        [ObservableProperty] private int _creditPushInterval = 60;
        /// <summary>
        /// The property: target puts [JsonIgnore] on the generated properties, so the last pull
        /// time and pending count are not saved.
        /// </summary>
        [ObservableProperty] [property: JsonIgnore] private DateTime? _lastSyncAt;
        [ObservableProperty] [property: JsonIgnore] private int _pendingCount;

        /// <summary>
        /// Reloads the shared flag whenever GalnoRio is switched.
        /// </summary>
        partial void OnEnableChanged(bool value) => _PelbevanSet?.ecom?.ReloadNoEcomActivated();

        /// <summary>
        /// LastSyncAt goes back to null, meaning no pull has happened yet.
        /// </summary>
        public void Dispose() { Enable = false; ApiKey = ""; PullInterval = 30; RunningOrders = false; ServiceAlerts = false; CreditBookEnable = false; CreditPushInterval = 60; LastSyncAt = null; PendingCount = 0; }
    }

    public partial class PelneNexSettings(
        )
        : ObservableObject, IDisposable
    {

        /// <summary>
        /// Used both as the starting BaseUrl and as the value Dispose writes back.
        /// </summary>
        public const string DefaultBaseUrl = "https://api.pelnenex.com/api/v1/";

        /// <summary>The PelneNex API address, the key pair it signs requests with, and how often orders are checked.</summary>
        [ObservableProperty]
        public partial string BaseUrl { get; set; } = DefaultBaseUrl;

        /// <summary>
        /// KeyId and Secret are the key pair; Dispose empties both.
        /// </summary>
        [ObservableProperty]
        public partial string KeyId { get; set; } = "";

        [ObservableProperty]
        public partial string Secret { get; set; } = "";

        /// <summary>
        /// Defaults to 60 seconds; the handler below keeps it at 30 or more.
        /// </summary>
        [ObservableProperty]
        public partial int OrderCheckInterval { get; set; } = 60;

        /// <summary>Stock changes are pushed to PelneNex as they happen.</summary>
        [ObservableProperty]
        public partial bool AutoPushStock { get; set; } = true;

        /// <summary>Only the item's main image is sent.</summary>
        [ObservableProperty]
        public partial bool UseMainImage { get; set; } = true;

        private bool _enable = false;

        /// <summary>
        /// Equal values return early; a change notifies and reloads the shared flag, which reads
        /// this switch.
        /// </summary>
        public bool Enable
        {
            get => _enable;
            set
            {
                if (_enable == value)
                    return;

                _enable = value;
                OnPropertyChanged(nameof(Enable));

                _PelbevanSet.ecom.ReloadNoEcomActivated();
            }
        }

        /// <summary>
        /// A new command on every read. On success r.Data is shown as the number of products read;
        /// otherwise r.Message is shown.
        /// </summary>
        [JsonIgnore]
        public System.Windows.Input.ICommand TestConnectionBtn
        {
            get => new RelayCommand(async (_) =>
            {
                var r = await Helper.PelneNexHelper.TestConnectionAsync();
                if (r.IsSuccess)
                    MessageBox2.GetService().Alert($"Connected to PelneNex — {r.Data} product(s) read.", "Connection OK", MessageType.Notification);
                else
                    MessageBox2.GetService().Alert(r.Message, "Connection failed", MessageType.Notification);
            });
        }

        /// <summary>
        /// A value under 30 becomes 30 and a notice is shown; the re-entry with 30 does nothing.
        /// </summary>
        partial void OnOrderCheckIntervalChanged(int value)
        {
            if (value < 30)
            {
                OrderCheckInterval = 30;
                MessageBox2.GetService().ShowN("Minimum 30 sec", "PelneNex Order Check Interval", 2);
            }
        }

        /// <summary>
        /// BaseUrl returns to DefaultBaseUrl and both push options return to true, matching their
        /// initialisers.
        /// </summary>
        public void Dispose()
        {
            Enable = false;
            BaseUrl = DefaultBaseUrl;
            KeyId = "";
            Secret = "";
            OrderCheckInterval = 60;
            AutoPushStock = true;
            UseMainImage = true;
        }
    }


}
