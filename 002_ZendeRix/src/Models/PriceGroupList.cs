using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The customer groups and price groups (`customergroup`), read once and reloaded after a
    /// change (ItemsModel._priceGroupList).
    /// </summary>
    public class PriceGroupList
    {
        public List<PriceGroupMain> GroupList { get; private set; } = new();
        public bool isLoading { get; set; }

        /// <summary>Groups that are customer groups (no GroupType).</summary>
        public IEnumerable<PriceGroupMain> CustomerGroupList => GroupList.Where(x => string.IsNullOrEmpty(x.moredetails?.GroupType));
        /// <summary>Groups that are price groups (GroupType "Price").</summary>
        public IEnumerable<PriceGroupMain> GroupPriceList => GroupList.Where(x => x.moredetails?.GroupType == "Price");

        /// <summary>Reads every group again, in the groups' order.</summary>
        public async Task ReloadGroupList()
        {
            if (isLoading) return;
            isLoading = true;
            try
            {
                GroupList = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `id`, `CustomerGroupName`, `ProfitP`, `orderID`, `moredetails` FROM `customergroup` ORDER BY `CustomerGroupName`;",
                    r => new PriceGroupMain
                    {
                        id = r.GetValue(0)?.ToString() ?? "",
                        CustomerGroupName = r.IsDBNull(1) ? "" : r.GetString(1),
                        ProfitP = r.IsDBNull(2) ? 0 : r.GetDouble(2),
                        orderID = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                        moredetails = ZendeRixHelper.TryDeserialize<PriceGroupMain.PriceGroupMore>(r.IsDBNull(4) ? null : r.GetString(4)) ?? new PriceGroupMain.PriceGroupMore(),
                    });
            }
            finally
            {
                isLoading = false;
            }
        }

        /// <summary>Stamps the change time so other tills reload their groups.</summary>
        public async Task CustomerGroupUpdated()
        {
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("CustomerGroupUpdated", PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString()));
        }
    }
}
