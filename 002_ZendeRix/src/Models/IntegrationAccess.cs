/*
 * Decides, for each integration key, whether the feature is offered, shown as not enabled, or
 * hidden, using the lists in the runtime version-file data and the current settings. IsOffered
 * checks the integration list first, then the locked list, then the Known table's setting test for
 * the key; IsShownNotEnabled and the string indexer build on it. Apply uses the Known table to
 * switch off any locked integration whose setting is on. It then raises change notifications on
 * Instance and Usable so bindings read their answers again. Everything read here is static, so any
 * instance gives the same answers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZendeRix.Models
{
    /// <summary>
    /// Decides whether an integration is offered on this install. A key in the version
    /// file's integration list is always offered; a key in its locked list never is;
    /// anything else is offered when its own setting is switched on.
    /// </summary>
    public sealed class IntegrationAccess : INotifyPropertyChanged
    {
        /// <summary>
        /// These keys are matched without regard to case against the version-file lists, but by
        /// exact string against the Known table, so IsOffered finds a setting test only under these
        /// lowercase spellings.
        /// </summary>
        public const string WhatsApp = "whatsapp";
        public const string Email = "email";
        public const string TataSmartflo = "tatasmartflo";
        public const string MetaLeadAds = "metaleadads";
        public const string Zomato = "zomato";
        public const string Swiggy = "swiggy";
        public const string Shopify = "shopify";
        public const string Amazon = "amazon";
        public const string Flipkart = "flipkart";
        public const string WooCommerce = "woocommerce";
        public const string Ecwid = "ecwid";
        public const string MallOfQatar = "mallofqatar";
        public const string Nordatia = "nordatia";
        public const string Evdavex = "evdavex";
        public const string Galnorio = "galnorio";
        public const string PelneNex = "pelnenex";
        public const string HungerStation = "hungerstation";
        public const string Talabat = "talabat";
        public const string UberEats = "ubereats";
        public const string Geidea = "geidea";
        public const string Paytm = "paytm";
        public const string PineLabs = "pinelabs";
        public const string PhonePe = "phonepe";
        public const string Involet = "involet";
        public const string Bcd = "bcd";
        public const string WeighingMachine = "weighingmachine";
        public const string Essl = "essl";
        public const string RfidGate = "rfidgate";

        // One shared sentence for every "not enabled" notice.
        public const string NotEnabledText =
            "Not enabled for your account. Contact PelbeVan to add it.";

        /// <summary>
        /// Only Apply raises this, and only on Instance.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True when any of the '|'-separated keys is offered or shown as not enabled.
        /// </summary>
        public bool this[string keys]
        {
            // Example: "zomato | swiggy" splits into "zomato" and "swiggy" and is true if either
            // is offered or shown as not enabled. An empty or separator-only string leaves no
            // keys, so the answer is false.
            get => keys
                .Split('|', System.StringSplitOptions.TrimEntries | System.StringSplitOptions.RemoveEmptyEntries)
                .Any(k => IsOffered(k) || IsShownNotEnabled(k));
        }

        /// <summary>True when at least one integration is shown-but-locked.</summary>
        public bool HasNotEnabled => Known.Any(i => IsShownNotEnabled(i.Key));

        /// <summary>True when the key is listed as shown but is not offered.</summary>
        public static bool IsShownNotEnabled(string key)
        {
            // A key missing from the shown list, or a null anywhere along the chain, gives false.
            return Some(PelbevanPref._runtime?._pelbevanVersionFileData?.addon_menulist?.ShownIntegrations, key)
                && !IsOffered(key);
        }

        /// <summary>
        /// The integration list wins over the locked list, so a key on both is offered. The locked
        /// list in turn wins over the key's own setting.
        /// </summary>
        public static bool IsOffered(string key)
        {
            var data = PelbevanPref._runtime?._pelbevanVersionFileData;

            if (Some(data?.addon_menulist?.Integrations, key))
                return true;
            if (!IsAllowed(key, data))
                return false;

            var s = SettingsModel._PelbevanSet;
            // The key must match a Known entry exactly. Null settings, a key missing from Known,
            // or a test that throws on a null nested settings object all give false.
            var def = Known.FirstOrDefault(i => i.Key == key);
            try { return s != null && def != null && def.IsOn(s); }
            catch { return false; }
        }

        public static bool IsAllowed(string key)
        {
            // With no version-file data there is no locked list, so every key is allowed.
            return IsAllowed(key, PelbevanPref._runtime?._pelbevanVersionFileData);
        }

        private static bool IsAllowed(string key, PelbeVanVersionFileData data)
        {
            return !Some(data?.addon_menulist?.LockedIntegrations, key);
        }

        /// <summary>
        /// Each entry pairs a key with a test that reads its settings and an action that switches
        /// it off. Paytm counts as on when either of its two flags is set, and switching it off
        /// clears both. An entry with a null action is on when a value such as a server, an address
        /// or a list is filled in, and Apply leaves it untouched.
        /// </summary>
        private static readonly Integration[] Known =
        {
            new(WhatsApp,       s => s.Whatsapp,                                           s => s.Whatsapp = false),
            new(Email,          s => s.EmailEnable,                                        s => s.EmailEnable = false),
            new(TataSmartflo,   s => s.tataSmartFlo?.enable == true,                       s => s.tataSmartFlo.enable = false),
            new(MetaLeadAds,    s => s.ecom.metaLeadAds.Enable,                            s => s.ecom.metaLeadAds.Enable = false),
            new(Zomato,         s => s.ecom.Zomato,                                        s => s.ecom.Zomato = false),
            new(Swiggy,         s => s.ecom.Swiggy,                                        s => s.ecom.Swiggy = false),
            new(Shopify,        s => s.ecom.shopify.Enable,                                s => s.ecom.shopify.Enable = false),
            new(Amazon,         s => s.ecom.amazon.Enable,                                 s => s.ecom.amazon.Enable = false),
            new(Flipkart,       s => s.ecom.flipkart.Enable,                               s => s.ecom.flipkart.Enable = false),
            new(WooCommerce,    s => s.ecom.woocom.Woo,                                    s => s.ecom.woocom.Woo = false),
            new(Ecwid,          s => s.ecom.ecwid.Ecwid,                                   s => s.ecom.ecwid.Ecwid = false),
            new(MallOfQatar,    s => !string.IsNullOrWhiteSpace(s.ecom.moq?.server),       null),
            new(Nordatia,         s => s.ecom.nordatia.Nordatia,                                 s => s.ecom.nordatia.Nordatia = false),
            new(Evdavex,       s => s.ecom.EvdavexEnable,                                s => s.ecom.EvdavexEnable = false),
            new(Galnorio,        s => s.ecom.galnorio.Enable,                                s => s.ecom.galnorio.Enable = false),
            new(PelneNex,   s => s.ecom.pelneNex.Enable,                           s => s.ecom.pelneNex.Enable = false),
            new(HungerStation,  s => s.ecom.hungerStation.Enable,                          s => s.ecom.hungerStation.Enable = false),
            new(Talabat,        s => s.ecom.talabat.Enable,                                s => s.ecom.talabat.Enable = false),
            new(UberEats,       s => s.ecom.uberEats.Enable,                               s => s.ecom.uberEats.Enable = false),
            new(Geidea,         s => s.GeideaEnabled,                                      s => s.GeideaEnabled = false),
            new(Paytm,          s => s.PaytmPosEnabled || s.paytm?.enable == true,         s => { s.PaytmPosEnabled = false; if (s.paytm != null) s.paytm.enable = false; }),
            new(PineLabs,       s => s.PineLabsEnabled,                                    s => s.PineLabsEnabled = false),
            new(PhonePe,        s => s.phonePe?.enable == true,                            s => s.phonePe.enable = false),
            new(Involet,        s => s.MyInvoiceEnable,                                    s => s.MyInvoiceEnable = false),
            new(Bcd,            s => s.Bcd,                                                s => s.Bcd = false),
            new(WeighingMachine,s => !string.IsNullOrWhiteSpace(s.bsd),                   null),
            new(Essl,           s => s.essl?.Count > 0,                                   null),
            new(RfidGate,       s => !string.IsNullOrWhiteSpace(s.rfid_ip),               null),
        };

        /// <summary>
        /// A null list gives false, and the comparison ignores case.
        /// </summary>
        private static bool Some(List<string> keys, string key)
            => keys != null && keys.Any(k => string.Equals(k, key, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Switches off the current settings of every locked integration that is on,
        /// then notifies bindings that the answers may have changed.
        /// </summary>
        public static void Apply(PelbeVanVersionFileData data)
        {
            try
            {
                var s = SettingsModel._PelbevanSet;
                // Settings are changed only when at least one locked integration is actually on.
                if (s != null && LockedButOn(s, data).Any())
                {
                    var settings = s;
                    var local = data;
                    // Settings changes raise property notifications, so run them on the UI thread when possible.
                    if (MenuList.UiThreadInvoke != null)
                        MenuList.UiThreadInvoke(() => ApplyTo(settings, local));
                    else
                        ApplyTo(settings, local);
                }

                // "Item[]" is the property name WPF bindings listen for on indexers, so every
                // bound this[...] lookup is evaluated again. These notifications go out whether or
                // not anything was switched off.
                Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs("Item[]"));
                Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(nameof(HasNotEnabled)));
                Usable.Refresh();
            }
            catch (System.Exception ex)
            {
                // Failures raised in this block are written to the console and not rethrown.
                System.Console.WriteLine("IntegrationAccess.Apply: " + ex.Message);
            }
        }

        /// <summary>Switches off locked integrations in the given settings.</summary>
        public static void ApplyTo(SettingsModel.MSet settings)
            => ApplyTo(settings, PelbevanPref._runtime?._pelbevanVersionFileData);

        private static void ApplyTo(SettingsModel.MSet settings, PelbeVanVersionFileData data)
        {
            // With no settings there is nothing to switch off.
            if (settings == null) return;
            // ToList finds every locked-but-on entry before the first switch-off, so no setting
            // change can alter which later entries are found.
            foreach (var i in LockedButOn(settings, data).ToList())
                i.SwitchOff(settings);
        }

        /// <summary>
        /// Lazily yields each Known entry that is locked, can be switched off and is currently on.
        /// Only the locked list is checked here; the integration list that IsOffered checks first
        /// plays no part.
        /// </summary>
        private static IEnumerable<Integration> LockedButOn(SettingsModel.MSet settings, PelbeVanVersionFileData data)
        {
            var locked = data?.addon_menulist?.LockedIntegrations;
            // A missing or empty locked list means no entry can be locked, so the scan is skipped.
            if (locked == null || locked.Count == 0) yield break;
            foreach (var i in Known)
            {
                // Entries whose state comes from a filled-in value have no switch-off action and
                // are never yielded.
                if (i.SwitchOff == null) continue;
                if (IsAllowed(i.Key, data)) continue;
                bool on;
                // A test that throws counts as off, so that entry is skipped and the scan goes on.
                try { on = i.IsOn(settings); } catch { on = false; }
                if (on) yield return i;
            }
        }

        /// <summary>
        /// A null SwitchOff marks an integration that Apply cannot turn off.
        /// </summary>
        private sealed record Integration(string Key,
            System.Func<SettingsModel.MSet, bool> IsOn, System.Action<SettingsModel.MSet> SwitchOff);

        // Indexer lookup that can notify bindings when its answers change.
        public sealed class Lookup : INotifyPropertyChanged
        {
            private readonly System.Func<string, object> _get;
            public Lookup(System.Func<string, object> get) { _get = get; }
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Each read calls the supplied function again, so no answer is cached; Refresh only
            /// tells bindings to read again.
            /// </summary>
            public object this[string key] => _get(key);
            internal void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }

        /// <summary>
        /// The indexer reads static state, but Instance is the object Apply raises notifications
        /// on, so bindings that must update need this instance.
        /// </summary>
        public static IntegrationAccess Instance { get; } = new();
        /// <summary>
        /// Unlike the indexer, this returns only IsOffered, so keys shown as not enabled come back
        /// false. Each value is a boxed boolean.
        /// </summary>
        public static Lookup Usable { get; } = new Lookup(key => (object)IsOffered(key));
    }
}
