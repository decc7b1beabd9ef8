using System.Collections.Generic;
using System.Threading.Tasks;
using ZendeRix.VM.Crm;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// The customer loyalty report: the `customerpoint` entries dated dateFrom..dateTo
        /// (yyyy-MM-dd), newest first, each with its customer's name, the biller's login name and
        /// the customer's point balance (all entries). cusId keeps one customer's entries; search
        /// matches the customer name, gift card number or narration; type "Earned"/"Redeemed"
        /// keeps the positive/negative entries; a numeric limit above 0 caps the row count.
        /// The rows replace vm.customerPointList.
        /// </summary>
        public static async Task CusloyaltyrptSearch(CusLoyaltyReportVM vm, string cusId, string search, string dateFrom, string dateTo, string limit, string type)
        {
            if (vm == null) return;
            var prm = new Dictionary<string, object?>
            {
                ["@from"] = dateFrom ?? "",
                ["@to"] = dateTo ?? "",
            };
            string where = " WHERE p.`date` BETWEEN @from AND @to ";
            if (!string.IsNullOrEmpty(cusId))
            {
                where += " AND p.`cusid` = @cus ";
                prm["@cus"] = cusId;
            }
            if (!string.IsNullOrWhiteSpace(search))
            {
                where += " AND (COALESCE(c.`Name`,'') LIKE @s OR p.`giftcardno` LIKE @s OR p.`narration` LIKE @s) ";
                prm["@s"] = "%" + search.Trim() + "%";
            }
            if (string.Equals(type, "Earned", System.StringComparison.OrdinalIgnoreCase)) where += " AND p.`amount` > 0 ";
            else if (string.Equals(type, "Redeemed", System.StringComparison.OrdinalIgnoreCase)) where += " AND p.`amount` < 0 ";
            string lim = "";
            if (int.TryParse((limit ?? "").Trim(), out var n) && n > 0)
            {
                lim = " LIMIT @lim";
                prm["@lim"] = n;
            }
            string sql = "SELECT p.`id`, p.`date`, COALESCE(c.`Name`,'') AS `NameCustomer`, p.`giftcardno`, COALESCE(l.`Name`, p.`biller`) AS `BillerName`, " +
                         "p.`narration`, p.`amount`, COALESCE(t.`TotalPoint`,0) AS `TotalPoint` FROM `customerpoint` p " +
                         "LEFT JOIN `customer` c ON c.`id` = p.`cusid` LEFT JOIN `login` l ON l.`id` = p.`biller` " +
                         "LEFT JOIN (SELECT `cusid`, SUM(`amount`) AS `TotalPoint` FROM `customerpoint` GROUP BY `cusid`) t ON t.`cusid` = p.`cusid` " +
                         where + " ORDER BY p.`date` DESC, p.`id` DESC" + lim + ";";
            var rows = await PelbeVanDb.MySQLSelectTAsync(sql, r => new CusLoyaltyReportVM.CustomerPointRow
            {
                id = (int)PelbeVanDb.SafeDouble(r, "id"),
                date = PelbeVanDb.MyGetDateTime(r, "date") ?? default,
                NameCustomer = PelbeVanDb.SafeStr(r, "NameCustomer"),
                giftcardno = PelbeVanDb.SafeStr(r, "giftcardno"),
                BillerName = PelbeVanDb.SafeStr(r, "BillerName"),
                narration = PelbeVanDb.SafeStr(r, "narration"),
                amount = PelbeVanDb.SafeDouble(r, "amount"),
                TotalPoint = PelbeVanDb.SafeDouble(r, "TotalPoint"),
            }, "", prm);
            vm.customerPointList.Clear();
            foreach (var row in rows ?? new List<CusLoyaltyReportVM.CustomerPointRow>())
                vm.customerPointList.Add(row);
        }
    }
}
