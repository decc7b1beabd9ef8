using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The roles (`powers` rows) with their rights (PelbevanPref._userPowersMainList). A load is
    /// skipped while the list is loaded and the "PowersUpdated" watermark is unchanged; setting
    /// LastUpdatedTime to null marks the list stale.
    /// </summary>
    public partial class UserPowersMainList : ObservableObject
    {
        private const string WatermarkMode = "PowersUpdated";

        [ObservableProperty]
        public partial ObservableCollection<UserPowerModel> UserPowersList { get; set; } = new();

        /// <summary>True while the roles are being read.</summary>
        public bool isPowerLoading { get; set; }

        /// <summary>When the loaded list was current (the watermark of the last load); null = not loaded / stale.</summary>
        public DateTime? LastUpdatedTime { get; set; }

        private string _loadedWatermark;

        public async Task LoadUserPower()
        {
            if (isPowerLoading) return;
            isPowerLoading = true;
            try
            {
                string watermark = await PelbevanPrefWatermarks.GetAsync(WatermarkMode) ?? "";
                if (LastUpdatedTime != null && watermark == _loadedWatermark)
                    return;

                List<UserPowerModel> rows = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `id`, `power`, `status`, `moredetails` FROM `powers` ORDER BY `power`;",
                    r =>
                    {
                        string more = r.SafeStr("moredetails");
                        return new UserPowerModel
                        {
                            Id = r.SafeInt("id"),
                            Power = r.SafeStr("power"),
                            Status = r.SafeStr("status"),
                            Moredetails = ZendeRixHelper.IsValidJson(more)
                                ? JsonConvert.DeserializeObject<UserPowers>(more) ?? new UserPowers()
                                : new UserPowers()
                        };
                    });

                UserPowersList = new ObservableCollection<UserPowerModel>(rows);
                _loadedWatermark = watermark;
                LastUpdatedTime = long.TryParse(watermark, out long s) ? DateTimeOffset.FromUnixTimeSeconds(s).LocalDateTime : DateTime.Now;
            }
            finally
            {
                isPowerLoading = false;
            }
        }

        /// <summary>Records that the roles changed, so the next load on every computer reads them again.</summary>
        public async Task LastUpdated()
        {
            string epoch = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(WatermarkMode, epoch));
            LastUpdatedTime = null;
        }
    }

    /// <summary>A role (a `powers` row): its name and rights.</summary>
    public partial class UserPowerModel : ObservableObject
    {
        [ObservableProperty]
        public partial int Id { get; set; }

        /// <summary>The role's name (what `login`.`staff_power` holds).</summary>
        [ObservableProperty]
        public partial string Power { get; set; } = "";

        [ObservableProperty]
        public partial string Status { get; set; } = "";

        [ObservableProperty]
        public partial UserPowers Moredetails { get; set; } = new();

        public UserPowerModel ShallowCopy() => (UserPowerModel)MemberwiseClone();

        public override string ToString() => Power;
    }
}
