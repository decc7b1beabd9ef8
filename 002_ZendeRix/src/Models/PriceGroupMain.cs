using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// A customer group or price group (a `customergroup` row). moredetails.GroupType "Price"
    /// marks a price group; blank is a customer group. Disc, ShortName and CreditLimit are the
    /// form's fields, written into moredetails on save.
    /// </summary>
    public class PriceGroupMain : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public string id { get; set; } = "";
        public string CustomerGroupName { get; set; } = "";
        public double ProfitP { get; set; }
        public int orderID { get; set; }
        public PriceGroupMore moredetails { get; set; } = new();

        /// <summary>The group's details kept in the moredetails JSON.</summary>
        public class PriceGroupMore
        {
            /// <summary>"Price" for a price group, blank for a customer group.</summary>
            public string GroupType { get; set; } = "";
            /// <summary>Discount percent the group gets.</summary>
            public double disc { get; set; }
            public string ShortName { get; set; } = "";
            /// <summary>Credit limit of the group's customers (0 = none).</summary>
            public double creditLimit { get; set; }
            /// <summary>Customers in the group, counted for display.</summary>
            [JsonIgnore] public int MemberCount { get; set; }
        }

        [JsonIgnore] public bool IsEdit { get; set; }
        [JsonIgnore] public double Disc { get; set; }
        [JsonIgnore] public string ShortName { get; set; } = "";
        [JsonIgnore] public double CreditLimit { get; set; }

        public override string ToString() => CustomerGroupName ?? "";

        /// <summary>
        /// Gives the customer the credit limit of the group it was moved to (its details'
        /// creditLimit); a group without a limit leaves the customer's own limit as it is.
        /// </summary>
        public static async Task<bool> ApplyGroupCreditLimitToCustomerAsync(string customerId, string groupId)
        {
            if (string.IsNullOrEmpty(customerId) || string.IsNullOrEmpty(groupId)) return false;
            var p = new Dictionary<string, object?> { ["@gid"] = groupId, ["@cid"] = customerId };
            string limitText = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.creditLimit' END, '0') FROM `customergroup` WHERE `id` = @gid LIMIT 1;", p, "");
            double limit = ZendeRixHelper.ToDouble(limitText ?? "");
            if (limit <= 0) return false;
            p["@limit"] = limit;
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `customer` SET `moredetails` = JSON_SET(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE '{}' END, '$.creditLimit', @limit) WHERE `id` = @cid;", p);
        }

        /// <summary>
        /// Saves the group: inserted when new, updated when IsEdit. A blank or already used name
        /// is refused. The group list is reloaded afterwards.
        /// </summary>
        public async Task<bool> SaveToDb()
        {
            var name = (CustomerGroupName ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox2.GetService().Alert("Enter the group name", "Group", Constants.MessageType.Notification);
                return false;
            }
            moredetails ??= new PriceGroupMore();
            moredetails.disc = Disc;
            moredetails.ShortName = ShortName ?? "";
            moredetails.creditLimit = CreditLimit;
            var p = new Dictionary<string, object?>
            {
                ["@id"] = id ?? "",
                ["@name"] = name,
                ["@more"] = JsonConvert.SerializeObject(moredetails, ZendeRixHelper.JsonSettings),
            };
            var dup = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT `id` FROM `customergroup` WHERE `CustomerGroupName` = @name AND `id` <> @id LIMIT 1;",
                r => r.GetValue(0)?.ToString() ?? "", "", p);
            if (dup.Count > 0)
            {
                MessageBox2.GetService().Alert("A group with this name already exists", "Group", Constants.MessageType.Notification);
                return false;
            }
            bool ok = IsEdit && !string.IsNullOrEmpty(id)
                ? await PelbeVanDb.MySQLWorkAsync("UPDATE `customergroup` SET `CustomerGroupName` = @name, `moredetails` = @more WHERE `id` = @id;", p)
                : await PelbeVanDb.MySQLWorkAsync("INSERT INTO `customergroup` (`CustomerGroupName`, `ProfitP`, `orderID`, `moredetails`) VALUES (@name, 0, 0, @more);", p);
            if (!ok) return false;
            await ItemsModel._priceGroupList.CustomerGroupUpdated();
            await ItemsModel._priceGroupList.ReloadGroupList();
            return true;
        }
    }
}
