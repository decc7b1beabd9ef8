using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;
using System.Data;

namespace ZendeRix.Models
{
    /// <summary>
    /// An expense voucher being entered or edited: the line in the entry fields (ExpenceEntry),
    /// the lines added so far (expenceList), the open supplier invoices it can settle
    /// (CredExpence, filled by PelbeVanFinanceHelper2.LoadExpenceRef) and the cost centres offered.
    /// </summary>
    public partial class ExpenceMainModel : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial ExpenceEntryModel ExpenceEntry { get; set; } = new();
        public ObservableCollection<ExpenceEntryModel> expenceList { get; set; } = new();
        public CreditInvModel CredExpence { get; set; } = new();
        /// <summary>Opens the credit-note entry instead of the expense entry (stored as moredetails CreditNote).</summary>
        [ObservableProperty] public partial bool IsCreditNote { get; set; }
        [ObservableProperty] public partial double TotalExpence { get; set; }
        public IList<Costcentre> CostCentreList { get; set; } = new List<Costcentre>();

        public void AddExpenceReport(ExpenceEntryModel line) => expenceList.Add(line);

        /// <summary>Adds the entered line to the voucher and updates the total.</summary>
        public void AddExp(ExpenceEntryModel line)
        {
            if (line == null) return;
            expenceList.Add(line);
            TotalExpence = expenceList.Sum(x => x.Amount);
        }

        /// <summary>Loads the cost centres offered (not awaited by the entry window).</summary>
        public async void LoadCostCentres()
        {
            await PelbevanPref._CostCentreList.LoadCostCentre(false);
            CostCentreList = PelbevanPref._CostCentreList.Data.ToList();
            OnPropertyChanged(nameof(CostCentreList));
        }

        /// <summary>
        /// Saves the voucher: every line of expenceList (or the entered line when none was added)
        /// under one expense number. An edit (ExpenceEntry.ExpenseId set) keeps its number and
        /// replaces the voucher's rows; an add takes the next expense number. The ledger balances
        /// follow the voucher's lines.
        /// </summary>
        public async Task SaveExpense(bool print)
        {
            var lines = expenceList.Count > 0 ? expenceList.ToList() : new List<ExpenceEntryModel> { ExpenceEntry };
            bool isEdit = !string.IsNullOrWhiteSpace(ExpenceEntry.ExpenseId);
            string expid = isEdit ? ExpenceEntry.ExpenseId.Trim() : await new DesktopTransportNumberSource().NextExpenseNoAsync();
            if (string.IsNullOrWhiteSpace(expid)) return;

            var oldLines = isEdit ? await PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(expid) : null;

            var p = new Dictionary<string, object?> { ["@exp"] = expid };
            var sql = new System.Text.StringBuilder("DELETE FROM `expence` WHERE `expid` = @exp; ");
            int i = 0;
            foreach (var line in lines)
            {
                // A line added before the paying account was picked is paid from the account picked.
                if (string.IsNullOrEmpty(line.Account)) (line.Account, line.AccountRef) = (ExpenceEntry.Account, ExpenceEntry.AccountRef);
                var more = line.cosMore ?? new AccTransMoreDetails();
                if (string.IsNullOrEmpty(more.user)) more.user = PelbevanPref._runtime.LoginData.userId;
                if (IsCreditNote) more.Values["CreditNote"] = true;
                sql.Append("INSERT INTO `expence` (`Date`,`Expence`,`PayeeName`,`Amount`,`RefNo`,`PayeeRef`,`Payee`,`locaction`,`account`,`acoountref`,`expid`,`tax`,`md`,`moredetails`) VALUES ")
                   .Append($"(@d{i},'',@pn{i},@amt{i},@ref{i},@pref{i},@payee{i},@loc{i},@acc{i},@accref{i},@exp,0,@md,@more{i}); ");
                p[$"@d{i}"] = line.Date;
                p[$"@pn{i}"] = line.PayeeName;
                p[$"@amt{i}"] = line.Amount;
                p[$"@ref{i}"] = line.RefNo;
                p[$"@pref{i}"] = line.PayeeRef;
                p[$"@payee{i}"] = line.Payee;
                p[$"@loc{i}"] = line.Location;
                p[$"@acc{i}"] = line.Account;
                p[$"@accref{i}"] = line.AccountRef;
                p[$"@more{i}"] = JsonConvert.SerializeObject(more);
                i++;
            }
            p["@md"] = PelbevanPref._runtime.LoginData.userId;

            if (!await PelbeVanDb.MySQLWorkAsync(sql.ToString(), p, isEdit ? "Expense updated" : "Expense saved"))
                return;

            if (oldLines != null) await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldLines, -1);
            await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(await PelbeVanAccountBalanceHelper.FetchExpenseLinesByExpIdAsync(expid), 1);
            await PelbeVanItemHelper.InsertUserLogs(expid, lines.Sum(x => x.Amount), "Expense", "expence", IsCreditNote ? "Credit Note" : "Expense", isEdit);
            ExpenceEntry.ExpenseId = expid;
        }

        public ExpenceMainModel ShallowCopy() => (ExpenceMainModel)MemberwiseClone();

        public void Dispose()
        {
            expenceList.Clear();
            CredExpence.Data.Clear();
            ExpenceEntry.Dispose();
            TotalExpence = 0;
        }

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
                // Several lines stay in the list; the entry carries the voucher's number, date and paying account.
                var first = main.expenceList[0];
                main.ExpenceEntry = new ExpenceEntryModel { ExpenseId = first.ExpenseId, Date = first.Date, Account = first.Account, AccountRef = first.AccountRef, SearchAccRef = first.AccountRef, IsEdit = true };
            }
            return main;
        }
    }
}
