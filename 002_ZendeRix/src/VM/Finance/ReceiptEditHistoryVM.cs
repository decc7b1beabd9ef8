/*
 * Builds a time-ordered list of creation and edit entries for one voucher, for a history view. The
 * constructor copies the voucher number and type, sets the title, and starts LoadHistory without
 * awaiting it. LoadHistory first reads the history stored in the voucher's
 * `acctransaction.moredetails` JSON. Only when that yields nothing does it read matching `userlog`
 * rows instead. It then fills blank usernames from the staff login list, sorts by change date, and
 * replaces HistoryList, raising a change notification so a bound view picks up the new list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanDb;

namespace ZendeRix.VM.Finance
{
    public class ReceiptEditHistoryVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public string Title { get; private set; } = "History";
        public string VoucherNo { get; private set; } = string.Empty;
        public string VoucherType { get; private set; } = string.Empty;

        public ReceiptEditHistoryVM(ReceiptReportModel obj)
        {
            VoucherNo = obj?.VoucherNumber ?? string.Empty;
            VoucherType = obj?.Type ?? string.Empty;
            // For example, type "Receipt" gives "Receipt History", while a null model gives "
            // History".
            Title = VoucherType + " History";
            // Not awaited, so the constructor returns with an empty HistoryList; LoadHistory
            // catches its own exceptions and reports them as debug messages.
            LoadHistory(obj);
        }
        public bool ShowDetails => true;
        public ObservableCollection<voucherEditHistory> HistoryList { get; set; } = new();
        private async Task LoadHistory(ReceiptReportModel obj)
        {
            try
            {
                // A null model or a non-positive Id leaves HistoryList empty.
                if (obj == null || obj.Id <= 0) return;
                var allHistory = new List<voucherEditHistory>();
                // 1. Embedded history from moredetails JSON
                string moredetailsRaw = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT `moredetails` FROM `acctransaction` WHERE `id`='{obj.Id}' LIMIT 1", "");
                // An invalid or empty result, including the "" default passed to the query, skips
                // the embedded source and allows the userlog fallback.
                if (ZendeRixHelper.IsValidJson(moredetailsRaw))
                {
                    var moreObj = JsonConvert.DeserializeObject<AccTransMoreDetails>(moredetailsRaw, ZendeRixHelper.JsonSettings);
                    if (moreObj?.EditHistory != null && moreObj.EditHistory.Count > 0)
                    {
                        // Each stored entry is copied through CloneRow, so null strings become
                        // empty.
                        foreach (var h in moreObj.EditHistory)
                            allHistory.Add(CloneRow(h));
                    }
                }
                // 2. Individual userlog rows for this voucher
                if (allHistory.Count == 0 && !string.IsNullOrWhiteSpace(obj.VoucherNumber))
                {
                    // The voucher number is trimmed and both values pass through MEs before being
                    // interpolated into the SQL.
                    string safeVNo = PelbeVanDb.MEs(obj.VoucherNumber.Trim());
                    string safeType = PelbeVanDb.MEs(obj.Type ?? string.Empty);
                    // When safeType is empty, the `'{safeType}'=''` clause is true, which drops
                    // the mode filter and matches every mode.
                    string histSql = $@"SELECT `Userid`, `userlog`, `time`, `moredetails`
                                    FROM `userlog`
                                    WHERE `moredetails`->>'$.tbl'='acctransaction'
                                      AND `moredetails`->>'$.id'='{safeVNo}'
                                      AND (`moredetails`->>'$.mode'='{safeType}' OR '{safeType}'='')
                                    ORDER BY `time` ASC";
                    // Party, Account, Method and Narration come from the voucher as it is now, not
                    // from the log row, so every fallback row shows the current values.
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync<voucherEditHistory>(histSql, r =>
                    {
                        int ordMore = r.GetOrdinal("moredetails");
                        int ordUser = r.GetOrdinal("Userid");
                        int ordUname = r.GetOrdinal("userlog");
                        int ordTime = r.GetOrdinal("time");
                        string jsonRaw = r.IsDBNull(ordMore) ? "" : r.GetString(ordMore);
                        var more = ZendeRixHelper.IsValidJson(jsonRaw)
                            ? JsonConvert.DeserializeObject<userLogsMore>(jsonRaw, ZendeRixHelper.JsonSettings)
                            : null;
                        string userId = r.IsDBNull(ordUser) ? "" : r.GetString(ordUser);
                        string dbUsername = r.IsDBNull(ordUname) ? "" : r.GetString(ordUname);
                        // A null log time becomes the current time, which places that row last
                        // after sorting.
                        DateTime logTime = r.IsDBNull(ordTime) ? DateTime.Now : r.GetDateTime(ordTime);
                        // A missing or false isEdited flag labels the row "Created".
                        bool isEdited = more?.isEdited ?? false;
                        return new voucherEditHistory
                        {
                            Action = isEdited ? "Edited" : "Created",
                            user = userId,
                            Username = string.IsNullOrWhiteSpace(dbUsername) ? userId : dbUsername,
                            changedate = logTime,
                            Amount = more?.amt ?? 0,
                            VoucherNo = more?.id ?? obj.VoucherNumber,
                            Party = obj.ReceiptFrom ?? string.Empty,
                            Account = obj.ReceiptAccount ?? string.Empty,
                            Method = obj.PaymentMethodDisplay ?? string.Empty,
                            Narration = obj.Narraction ?? string.Empty
                        };
                    }))
                    {
                        allHistory.Add(row);
                    }
                }
                // Resolve username from userid
                foreach (var row in allHistory)
                {
                    // Only rows with a blank Username and a non-blank user id are resolved; with
                    // no staff match, the trimmed id is used.
                    if (string.IsNullOrWhiteSpace(row.Username) && !string.IsNullOrWhiteSpace(row.user))
                    {
                        row.Username = HrmStatic._staffLoginList.staffLogins
                            .FirstOrDefault(x => x.Id == row.user)?.StaffName
                            ?? row.user.Trim();
                    }
                }
                // The sort puts embedded entries, whose stored order is not checked, in ascending
                // date order.
                allHistory.Sort((a, b) => a.changedate.CompareTo(b.changedate));
                // HistoryList is replaced rather than filled in place, so the explicit
                // notification below is what updates a bound view.
                HistoryList = new ObservableCollection<voucherEditHistory>(allHistory);
                OnPropertyChanged(nameof(HistoryList));
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "ReceiptEditHistoryVM");
            }
        }

        /// <summary>
        /// Copies every field and turns null strings into empty strings; Amount and changedate are
        /// copied as they are.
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
            VoucherNo = src.VoucherNo ?? string.Empty
        };
    }
}
