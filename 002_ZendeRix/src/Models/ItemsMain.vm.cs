using System.Globalization;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemsMain
        {
            /// <summary>
            /// Days from today to the item's expiry date (expdate); negative once it has expired,
            /// 0 when no date is set or it cannot be read. The PLU export writes it as the shelf life.
            /// </summary>
            [JsonIgnore]
            public int DateDiffDays
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(expdate)) return 0;
                    string[] formats = { "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "yyyy/MM/dd", "yyyy-MM-dd HH:mm:ss" };
                    if (!DateTime.TryParseExact(expdate.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exp)
                        && !DateTime.TryParse(expdate.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out exp))
                        return 0;
                    return (exp.Date - DateTime.Today).Days;
                }
            }

            /// <summary>Disables the item (`v` = 'dis'): it no longer shows in the item searches and lists.</summary>
            public async Task DisableItem()
            {
                if (string.IsNullOrEmpty(UID)) return;
                if (await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `v` = 'dis' WHERE `UID` = @uid;",
                        new Dictionary<string, object?> { ["@uid"] = UID }, "Disabled"))
                    v = "dis";
            }
        }
    }
}
