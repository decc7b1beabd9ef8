/*
 * Keeps an in-memory copy of the customer table and decides when to read it again by comparing two
 * markers: the epoch stamp stored in pelbevan_pref under the CustomerUpdated mode, and the table's
 * row count. LastUpdated writes a new stamp and clears LastUpdatedTime, so this instance's next
 * LoadCustomer always reloads. LoadCustomer and TryGetCustomerByIdAsync both build rows through
 * Map, and a lookup miss that finds the row in the table appends it to AllCustomers. Load failures
 * go to the debug message box instead of being thrown.
 */
using System.Collections.ObjectModel;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// The customers (`customer` table) held in memory (CrmStatic._customerList): AllCustomers
    /// holds every row, customer the ones not disabled. LoadCustomer reads them again when another
    /// change stamped CustomerUpdated (LastUpdated) or rows were added since the last read.
    /// </summary>
    public class CustomerListModel
    {
        private const string StampMode = "CustomerUpdated";
        private const string Columns = "`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`code`,`group`,`state`,`statecode`,`GSTIN`,`Credit`,`DueDate`,`Giftcard`,`Point`,`opening`,`openingDate`,`status`,`moredetails`";
        private bool isListLoading;
        /// <summary>
        /// -1 until a count is read; a failed count read also yields -1.
        /// </summary>
        private long _loadedCount = -1;

        public ObservableCollection<CustomerModel> AllCustomers { get; set; } = new();
        /// <summary>The customers not disabled.</summary>
        public IEnumerable<CustomerModel> customer => AllCustomers.Where(x => !x.IsDisable);
        public DateTime? LastUpdatedTime { get; set; }

        /// <summary>Stamps a customer change so every list reads the customers again.</summary>
        public async Task LastUpdated()
        {
            await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode(StampMode, PelbeVanHelper1.TimeToEpoch(DateTime.Now).ToString()));
            // A null time makes the check in LoadCustomer fail, forcing a full read.
            LastUpdatedTime = null;
        }

        public async Task LoadCustomer()
        {
            // A call made while a load runs returns at once.
            if (isListLoading) return;
            isListLoading = true;
            try
            {
                var stamp = await PelbeVanDb.MySQLSelectTAsync(
                    "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = @mode LIMIT 1;",
                    r => r.IsDBNull(0) ? "" : r.GetValue(0)?.ToString() ?? "", "",
                    new Dictionary<string, object?> { ["@mode"] = StampMode });
                // A missing or unparsable stamp becomes DateTime.MinValue, so a database with no
                // stamp row still compares equal after the first load.
                DateTime? updated = long.TryParse(stamp.FirstOrDefault(), out var epoch) ? DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime : DateTime.MinValue;
                long count = long.TryParse(await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `customer`;"), out var c) ? c : -1;
                // Skips the read only when a load already happened and both markers match. An edit
                // that neither stamps nor changes the row count is not picked up.
                if (LastUpdatedTime != null && updated == LastUpdatedTime && count == _loadedCount) return;

                var rows = await PelbeVanDb.MySQLSelectTAsync($"SELECT {Columns} FROM `customer` ORDER BY `Name`;", Map);
                AllCustomers.Clear();
                // Numbers rows in name order, e.g. three customers get SlNo 1, 2 and 3.
                int slno = 0;
                foreach (var row in rows)
                {
                    row.SlNo = ++slno;
                    AllCustomers.Add(row);
                }
                // The markers are recorded only after all rows are copied, so an exception midway
                // leaves the old markers and the next call reads again.
                LastUpdatedTime = updated;
                _loadedCount = count;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "Customers");
            }
            finally
            {
                // Reset in finally so a failed load does not block every later call.
                isListLoading = false;
            }
        }

        /// <summary>The customer with this id from the list, else read from the table (and kept); null when there is none.</summary>
        public async Task<CustomerModel?> TryGetCustomerByIdAsync(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            var found = AllCustomers.FirstOrDefault(x => x.id == id);
            if (found != null) return found;
            var rows = await PelbeVanDb.MySQLSelectTAsync($"SELECT {Columns} FROM `customer` WHERE `id` = @id LIMIT 1;", Map, "",
                new Dictionary<string, object?> { ["@id"] = id });
            found = rows.FirstOrDefault();
            // The appended row keeps SlNo 0 and sits outside name order until the next full reload
            // replaces the list.
            if (found != null) AllCustomers.Add(found);
            return found;
        }

        private static CustomerModel Map(MySqlDataReader r)
        {
            // DBNull or null columns become "" or 0; a date that does not parse becomes today.
            string S(string col) => r[col] is DBNull or null ? "" : r[col].ToString() ?? "";
            double D(string col) => r[col] is DBNull or null ? 0 : Convert.ToDouble(r[col]);
            DateTime T(string col) => DateTime.TryParse(S(col), out var d) ? d : DateTime.Today;
            string json = S("moredetails");
            CusMoreLis more = new();
            if (ZendeRixHelper.IsValidJson(json))
            {
                // Invalid or undeserializable JSON leaves an empty CusMoreLis, so moredetails is
                // never null.
                try { more = JsonConvert.DeserializeObject<CusMoreLis>(json) ?? new CusMoreLis(); } catch { more = new CusMoreLis(); }
            }
            return new CustomerModel
            {
                id = S("id"), Name = S("Name"), MobNo = S("MobNo"), UID = S("UID"), address = S("address"), place = S("place"),
                code = S("code"), group = S("group"), state = S("state"), statecode = S("statecode"), GSTIN = S("GSTIN"),
                Credit = D("Credit"), DueDate = T("DueDate"), Giftcard = S("Giftcard"), Point = D("Point"), opening = D("opening"),
                openingDate = T("openingDate"), status = S("status"), moredetails = more
            };
        }
    }
}
