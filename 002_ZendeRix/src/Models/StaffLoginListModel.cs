/*
 * Loads the `login` table into an observable list of StaffLoginModel rows and stamps a
 * pelbevan_pref entry when logins change. LastUpdated writes the current time under mode
 * StaffLoginUpdated, then reloads the list, so callers see the fresh rows once it completes.
 */
using System.Collections.ObjectModel;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>The logins of the shop (HrmStatic._staffLoginList), loaded from `login`.</summary>
    public class StaffLoginListModel : IDisposable
    {
        private const string WatermarkMode = "StaffLoginUpdated";

        public ObservableCollection<StaffLoginModel> staffLogins { get; set; } = new();

        /// <summary>Reads every login again.</summary>
        public async Task LoadStaffLoginDetails()
        {
            var list = new List<StaffLoginModel>();
            // The PIN comes from moredetails' $.pwaPin only when that column holds valid JSON;
            // invalid JSON, a missing key or NULL all give "". Rows come sorted by staff_name.
            const string sql = "SELECT `id`,`staff_name`,`staff_power`,`staff_id`,`Name`,`username`,`pwd`,`Au`,`Address`,`phoneNo`," +
                               "COALESCE(IF(JSON_VALID(`moredetails`), `moredetails`->>'$.pwaPin', NULL),'') AS `pin` FROM `login` ORDER BY `staff_name`;";
            await foreach (var m in PelbeVanDb.MySQLStreamAsync(sql, r => new StaffLoginModel
            {
                Id = r["id"]?.ToString() ?? "",
                StaffName = r["staff_name"]?.ToString() ?? "",
                StaffPower = r["staff_power"]?.ToString() ?? "",
                StaffId = r["staff_id"]?.ToString() ?? "",
                Name = r["Name"]?.ToString() ?? "",
                Username = r["username"]?.ToString() ?? "",
                Password = r["pwd"]?.ToString() ?? "",
                Au = r["Au"]?.ToString() ?? "",
                Address = r["Address"]?.ToString() ?? "",
                PhoneNo = r["phoneNo"]?.ToString() ?? "",
                PwaPin = r["pin"]?.ToString() ?? "",
            }))
                list.Add(m);
            // The collection is replaced, not refilled, and the class raises no change notice, so
            // anything holding the old instance keeps the old rows.
            staffLogins = new ObservableCollection<StaffLoginModel>(list);
        }

        /// <summary>Records that the logins changed, so other computers read them again; 1 when written.</summary>
        public async Task<int> LastUpdated()
        {
            // Seconds since the Unix epoch, stored as text.
            string now = DateTimeOffset.Now.ToUnixTimeSeconds().ToString();
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(WatermarkMode, now));
            await LoadStaffLoginDetails();
            // Returns 1 whenever both awaits complete; no other value is returned.
            return 1;
        }

        public void Dispose() => staffLogins.Clear();
    }
}
