using System.Data;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public partial class ExpenceMainModel
    {
        /// <summary>
        /// A saved expense voucher by its number (`expence`.`expid`), for editing: its lines in
        /// expenceList (disabled lines left out), the first line in the entry fields with the
        /// voucher's ExpenseId (so SaveExpense replaces the voucher's rows), and IsCreditNote from
        /// the lines' moredetails. A one-line voucher is edited in the entry fields itself. An unknown number gives an empty voucher with that ExpenseId unset.
        /// </summary>
        public static async Task<ExpenceMainModel> LoadAsync(string expId)
        {
            var main = new ExpenceMainModel();
            if (string.IsNullOrWhiteSpace(expId)) return main;
            var dt = await PelbeVanDb.MySQLSelectAdaAsync(
                "SELECT `id`,`Date`,`PayeeName`,`Amount`,`RefNo`,`PayeeRef`,`Payee`,`locaction`,`account`,`acoountref`,`expid`,`tax`," +
                "CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails` ELSE '{}' END AS `more` FROM `expence` " +
                "WHERE `expid` = @exp AND COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Status')), '') != 'disable' ORDER BY `id`;",
                true, new Dictionary<string, object?> { ["@exp"] = expId.Trim() });
            if (dt == null) return main;
            foreach (DataRow row in dt.Rows)
            {
                AccTransMoreDetails more;
                try { more = JsonConvert.DeserializeObject<AccTransMoreDetails>(row["more"]?.ToString() ?? "{}") ?? new(); }
                catch (JsonException) { more = new(); }
                var line = new ExpenceEntryModel
                {
                    idd = Convert.ToInt32(row["id"]),
                    Date = row["Date"] is DateTime d ? d : DateTime.TryParse(row["Date"]?.ToString(), out var pd) ? pd : DateTime.Now,
                    ExpenseId = row["expid"]?.ToString() ?? "",
                    PayeeName = row["PayeeName"]?.ToString() ?? "",
                    Amount = ZendeRixHelper.ToDouble(row["Amount"]?.ToString() ?? ""),
                    RefNo = row["RefNo"]?.ToString() ?? "",
                    PayeeRef = row["PayeeRef"]?.ToString() ?? "",
                    Payee = row["Payee"]?.ToString() ?? "",
                    Location = row["locaction"]?.ToString() ?? "",
                    Account = row["account"]?.ToString() ?? "",
                    AccountRef = row["acoountref"]?.ToString() ?? "",
                    Tax = ZendeRixHelper.ToDouble(row["tax"]?.ToString() ?? ""),
                    cosMore = more,
                    IsEdit = true,
                };
                line.SearchPayee = line.PayeeName;
                line.SearchAccRef = line.AccountRef;
                if (more.Values.TryGetValue("CreditNote", out var cn) && string.Equals(cn?.ToString(), "true", StringComparison.OrdinalIgnoreCase))
                    main.IsCreditNote = true;
                main.expenceList.Add(line);
            }
            main.TotalExpence = main.expenceList.Sum(x => x.Amount);
            if (main.expenceList.Count == 1)
            {
                // One line: it is the entry itself (SaveExpense saves the entry when the list is empty).
                main.ExpenceEntry = main.expenceList[0];
                main.expenceList.Clear();
            }
            else if (main.expenceList.Count > 1)
            {
                // Several lines stay in the list; the entry carries the voucher's number and date.
                main.ExpenceEntry = new ExpenceEntryModel { ExpenseId = main.expenceList[0].ExpenseId, Date = main.expenceList[0].Date, IsEdit = true };
            }
            return main;
        }
    }
}
