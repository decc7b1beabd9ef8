/*
 * Builds a time-ordered edit history for one expense voucher from two sources: the EditHistory
 * array in the expence row's moredetails JSON, and userlog rows tagged with that expense id. The
 * constructor starts LoadHistory without waiting for it. LoadHistory loads the staff login cache,
 * collects and de-duplicates rows from both sources, and resolves each user to a display name. It
 * then sorts the rows by change time, replaces HistoryList and raises its change notice itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// Edit history for an expense voucher, read from the <c>expence</c> record and the user log.
    /// </summary>
    public class ExpenceEditHistoryVM : ObservableObject
    {
        public string Title { get; private set; } = "Expense History";
        public string VoucherNo { get; private set; } = string.Empty;
        public string VoucherType { get; private set; } = "Expense";

        /// <summary>
        /// Replaced as a whole once loading ends; the setter raises no notice, so LoadHistory
        /// raises it.
        /// </summary>
        public ObservableCollection<voucherEditHistory> HistoryList { get; set; } = new();

        public ExpenceEditHistoryVM(ExpenceReportListModel obj)
        {
            // A null report row gives an empty VoucherNo, and LoadHistory then returns at once.
            VoucherNo = obj?.ExpenseId ?? string.Empty;
            VoucherType = "Expense";
            Title = "Expense History";

            _ = LoadHistory(obj);
        }

        public bool ShowDetails => false;

        private async Task LoadHistory(ExpenceReportListModel obj)
        {
            try
            {
                // An empty, blank or "0" expense id loads nothing and HistoryList stays empty.
                if (obj == null || string.IsNullOrWhiteSpace(obj.ExpenseId) || obj.ExpenseId == "0")
                    return;

                // ResolveDisplayNameAsync reads this staff login cache, so the cache must be
                // loaded before names are resolved.
                await HrmStatic._staffLoginList.LoadStaffLoginDetails();

                var list = new List<voucherEditHistory>();
                // The id is trimmed and passed through PelbeVanDb.MEs before it is placed inside
                // the quoted literals of both queries.
                string safeId = PelbeVanDb.MEs(obj.ExpenseId.Trim());

                // Rows whose moredetails Status is 'disable' are excluded; a missing Status counts
                // as empty and the row is kept.
                string moreDetailsQry = @"SELECT `moredetails` FROM `expence`
                                    WHERE `expid`='" + safeId + @"'
                                      AND COALESCE(`moredetails`->>'$.Status','') != 'disable'";
                await foreach (var json in PelbeVanDb.MySQLStreamAsync(moreDetailsQry,
                    r => { int o = r.GetOrdinal("moredetails"); return r.IsDBNull(o) ? "" : r.GetString(o); }))
                {
                    // Null, empty or malformed JSON is skipped, as is a row whose EditHistory is
                    // missing or empty.
                    if (!ZendeRixHelper.IsValidJson(json)) continue;
                    var moreDetails = JsonConvert.DeserializeObject<AccTransMoreDetails>(json, ZendeRixHelper.JsonSettings);
                    if (moreDetails?.EditHistory is not { Count: > 0 }) continue;
                    foreach (var src in moreDetails.EditHistory)
                        list.Add(CloneRow(src));
                }

                // Entries with the same time, user, action, amount, party and narration collapse
                // to the first one; the O format keeps the full time precision in the key.
                list = list
                    .GroupBy(h => $"{h.changedate:O}|{h.user}|{h.Action}|{h.Amount}|{h.Party}|{h.Narration}")
                    .Select(g => g.First())
                    .ToList();

                // Log rows are read oldest first, matched on the tbl and id values inside their
                // moredetails JSON.
                string timeLogQry = @"SELECT `Userid`, `userlog`, `time`, `moredetails`
                                    FROM `userlog`
                                    WHERE `moredetails`->>'$.tbl'='expence'
                                      AND `moredetails`->>'$.id'='" + safeId + @"'
                                    ORDER BY `time` ASC";
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(timeLogQry, r =>
                {
                    int moreOrd = r.GetOrdinal("moredetails");
                    int userOrd = r.GetOrdinal("Userid");
                    int nameOrd = r.GetOrdinal("userlog");
                    int timeOrd = r.GetOrdinal("time");

                    string moreJson = r.IsDBNull(moreOrd) ? "" : r.GetString(moreOrd);
                    userLogsMore details = ZendeRixHelper.IsValidJson(moreJson)
                        ? JsonConvert.DeserializeObject<userLogsMore>(moreJson, ZendeRixHelper.JsonSettings)
                        : null;

                    string userId = r.IsDBNull(userOrd) ? "" : r.GetString(userOrd);
                    string username = r.IsDBNull(nameOrd) ? "" : r.GetString(nameOrd);
                    // A null time becomes the current time, so such a row sorts after the dated
                    // ones.
                    DateTime changedAt = r.IsDBNull(timeOrd) ? DateTime.Now : r.GetDateTime(timeOrd);

                    // Only an explicit isEdited of true gives Edited; anything else, including
                    // unreadable JSON, counts as Created.
                    bool isEdited = details?.isEdited == true;
                    // Amount and voucher number fall back to the report row. Party, account,
                    // method and narration always come from the report row, and a blank or "0"
                    // Account is shown as Cash.
                    return new voucherEditHistory
                    {
                        Action = isEdited ? "Edited" : "Created",
                        user = userId,
                        Username = username,
                        changedate = changedAt,
                        Amount = details?.amt ?? obj.TotalExpence,
                        VoucherNo = details?.id ?? obj.ExpenseId,
                        Party = obj.PayeeName ?? string.Empty,
                        Account = obj.AccountRef ?? string.Empty,
                        Method = string.IsNullOrWhiteSpace(obj.Account) || obj.Account == "0" ? "Cash" : obj.Account,
                        Narration = obj.Narration ?? string.Empty,
                    };
                }))
                {
                    // A log row is dropped when the list already holds a row with the same user
                    // and action (ignoring case) within 90 seconds. For example, Edited at
                    // 10:00:00 and at 10:01:20 count as one.
                    if (list.Any(h => h.user == row.user && string.Equals(h.Action, row.Action, StringComparison.OrdinalIgnoreCase)
                        && Math.Abs((h.changedate - row.changedate).TotalSeconds) < 90))
                        continue;
                    list.Add(row);
                }

                // Names are resolved one row at a time, so each row may cost a database lookup.
                foreach (var h in list)
                    h.Username = await ResolveDisplayNameAsync(h.user, h.Username);

                list.Sort((a, b) => a.changedate.CompareTo(b.changedate));
                HistoryList = new ObservableCollection<voucherEditHistory>(list);
                OnPropertyChanged(nameof(HistoryList));
            }
            catch (Exception ex)
            {
                // Any failure leaves HistoryList as it was and appears only as a debug message.
                MessageBox2.GetService().Debug(ex.Message, nameof(ExpenceEditHistoryVM));
            }
        }

        /// <summary>
        /// Picks a display name in this order: the stored name when it is non-blank, differs from
        /// the id and is not a number; then the cached login's StaffName, then its Name; then a
        /// database lookup; and last the stored name, or the id if that is blank. A stored "17"
        /// with id "17" fails the first test and goes on to the lookups.
        /// </summary>
        private static async Task<string> ResolveDisplayNameAsync(string userId, string storedName)
        {
            if (!string.IsNullOrWhiteSpace(storedName)
                && !string.Equals(storedName.Trim(), userId?.Trim(), StringComparison.OrdinalIgnoreCase)
                && !int.TryParse(storedName.Trim(), out _))
                return storedName.Trim();

            // With no id nothing can be looked up, so the stored value is returned, or empty when
            // it is null.
            if (string.IsNullOrWhiteSpace(userId))
                return storedName ?? string.Empty;

            var login = HrmStatic._staffLoginList.staffLogins.FirstOrDefault(x => x.Id == userId);
            if (!string.IsNullOrWhiteSpace(login?.StaffName)) return login.StaffName;
            if (!string.IsNullOrWhiteSpace(login?.Name)) return login.Name;

            // NULLIF treats empty database values like NULL, so an empty staff_name falls through
            // to Name.
            string fromDb = await PelbeVanDb.MySQLStringAsync(
                "SELECT COALESCE(NULLIF(`staff_name`,''), NULLIF(`Name`,''), '') FROM `login` WHERE `id`='"
                + PelbeVanDb.MEs(userId) + "' LIMIT 1");
            if (!string.IsNullOrWhiteSpace(fromDb)) return fromDb.Trim();

            return string.IsNullOrWhiteSpace(storedName) ? userId : storedName.Trim();
        }

        /// <summary>
        /// Copies a row into a new object, turning null text fields into empty strings; changedate
        /// and Amount are copied as they are.
        /// </summary>
        private static voucherEditHistory CloneRow(voucherEditHistory src) => new()
        {
            Action = src.Action ?? string.Empty,
            user = src.user ?? string.Empty,
            Username = src.Username ?? string.Empty,
            changedate = src.changedate,
            Amount = src.Amount,
            Party = src.Party ?? string.Empty,
            Account = src.Account ?? string.Empty,
            Method = src.Method ?? string.Empty,
            Narration = src.Narration ?? string.Empty,
            VoucherNo = src.VoucherNo ?? string.Empty,
        };
    }
}
