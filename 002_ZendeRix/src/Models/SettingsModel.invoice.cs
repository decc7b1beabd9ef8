using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>
        /// This branch's id as its stock rows carry it (StockAvailableModel.mseq); rows no loader
        /// stamps carry "" and so count as this branch's.
        /// </summary>
        public static string order_id { get; set; } = "";

        /// <summary>
        /// Every bill line takes the one configured location (UseSameItemLocation with a location
        /// chosen in ItemLocationId).
        /// </summary>
        public static bool IsSameItemLocationBillingActive =>
            _PelbevanSet.UseSameItemLocation && !string.IsNullOrWhiteSpace(_PelbevanSet.ItemLocationId);

        /// <summary>
        /// Re-reads UseSameItemLocation and ItemLocationId from the general settings file, so a
        /// change saved on another screen or instance applies to the next bill. Without the file
        /// (or the settings service) the values in memory stay.
        /// </summary>
        public static void RefreshSameItemLocationFromDisk()
        {
            try
            {
                if (PelbeVanSettingsHelper2._currentService == null) return;
                string path = Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), "GeneralSettings.json");
                if (!File.Exists(path)) return;
                var json = JObject.Parse(File.ReadAllText(path));
                if (json.TryGetValue(nameof(MSet.UseSameItemLocation), out var use) && use.Type == JTokenType.Boolean)
                    _PelbevanSet.UseSameItemLocation = use.Value<bool>();
                if (json.TryGetValue(nameof(MSet.ItemLocationId), out var loc) && loc.Type == JTokenType.String)
                    _PelbevanSet.ItemLocationId = loc.Value<string>() ?? "";
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, nameof(RefreshSameItemLocationFromDisk));
            }
        }

        public partial class MSet
        {
            /// <summary>A staff member (salesman) must be chosen before a bill is saved.</summary>
            [ObservableProperty] public partial bool mandatoryStaff { get; set; } = false;

            /// <summary>A customer of a price group is billed at the group's prices (the items' group prices).</summary>
            [ObservableProperty] public partial bool GroupPrice { get; set; } = false;

        }
    }
}
