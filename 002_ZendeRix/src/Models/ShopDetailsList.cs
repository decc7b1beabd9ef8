using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The shops complaints and staff tasks can be raised for (PelbevanPref._ShopDetailsList): one
    /// `pelbevan_pref` row of mode 'ShopDetails' each, the shop as JSON; idx is the row's id.
    /// </summary>
    public partial class ShopDetailsList : ObservableObject
    {
        [ObservableProperty]
        public partial ObservableCollection<ShopDetailsModel> ShopList { get; set; } = new();

        /// <summary>Reads the shops.</summary>
        public async Task LoadShopDetails()
        {
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id`, `moredetails` FROM `pelbevan_pref` WHERE `mode` = @m ORDER BY `id`;",
                r => (id: r.SafeStr("id"), json: r.SafeStr("moredetails")),
                "", new Dictionary<string, object> { ["@m"] = "ShopDetails" });
            var list = new ObservableCollection<ShopDetailsModel>();
            foreach (var (id, json) in rows)
            {
                ShopDetailsModel s = ZendeRixHelper.IsValidJson(json)
                    ? JsonConvert.DeserializeObject<ShopDetailsModel>(json) ?? new ShopDetailsModel()
                    : new ShopDetailsModel();
                s.idx = id;
                list.Add(s);
            }
            ShopList = list;
        }
    }

    /// <summary>A shop: its id, its name and the company it belongs to.</summary>
    public partial class ShopDetailsModel : ObservableObject
    {
        [ObservableProperty]
        [property: JsonIgnore]
        public partial string idx { get; set; } = "";

        [ObservableProperty]
        public partial string ShopName { get; set; } = "";

        [ObservableProperty]
        public partial string CompanyName { get; set; } = "";

        public override string ToString() => string.IsNullOrEmpty(ShopName) ? CompanyName : ShopName;
    }
}
