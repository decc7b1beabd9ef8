/*
 * Backs a journal report screen: it loads accounts, cost centres and six column-visibility flags
 * when constructed, runs the report search through Jmain, and recomputes the row count and debit
 * and credit totals from Jmain.JournalReportList. Text typed into
 * Jmain.SearchJournal.SearchJournalEntry drives an account suggestion popup, and picking a
 * suggestion writes its name back under the _applyingSearchSelection guard. Row commands open a
 * journal for editing, or disable it with a confirmation, a combined SQL update, a balance
 * adjustment and a user log entry. Any column flag change is saved at once through
 * JournalColumnVisibilityService.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.JournalModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Constants;

namespace ZendeRix.VM.Finance
{
    public class journalReportVM : JournalMainList
    {
        /// <summary>
        /// Popup state toggled by OpenColumnSettingsCommand; unlike the six column flags it is
        /// never saved.
        /// </summary>
        private bool _isColumnSettingsOpen;

        public journalReportVM()
        {
            // Pre-load lists once to improve runtime performance. Avoids repeated file/DB scans when opening
            // the journal entries page and when using the search suggestion popup.
            SearchJournal.LoadAllAccounts();
            SearchJournal.LoadCostCentre();
            // Runs after the field initializers, so stored settings replace the all-true defaults
            // before any binding reads them.
            LoadColumnSettings();
        }

        private void LoadColumnSettings()
        {
            // Writes the backing fields rather than the properties, so loading raises no change
            // notifications and does not save the settings straight back.
            var settings = JournalColumnVisibilityService.Load();
            _isJvNoVisible = settings.IsJvNoVisible;
            _isDateVisible = settings.IsDateVisible;
            _isMemoVisible = settings.IsMemoVisible;
            _isNarrationVisible = settings.IsNarrationVisible;
            _isDebitVisible = settings.IsDebitVisible;
            _isCreditVisible = settings.IsCreditVisible;
        }

        private void SaveColumnSettings()
        {
            // Saves all six flags as one snapshot, so each setter stores the full set and not only
            // the flag that changed.
            JournalColumnVisibilityService.Save(new JournalColumnVisibilitySettings
            {
                IsJvNoVisible = IsJvNoVisible,
                IsDateVisible = IsDateVisible,
                IsMemoVisible = IsMemoVisible,
                IsNarrationVisible = IsNarrationVisible,
                IsDebitVisible = IsDebitVisible,
                IsCreditVisible = IsCreditVisible
            });
        }

        /// <summary>
        /// True by default, so every column shows until LoadColumnSettings overwrites these values.
        /// </summary>
        private bool _isJvNoVisible = true;
        private bool _isDateVisible = true;
        private bool _isMemoVisible = true;
        private bool _isNarrationVisible = true;
        private bool _isDebitVisible = true;
        private bool _isCreditVisible = true;

        public bool IsJvNoVisible
        {
            get => _isJvNoVisible;
            // No equality check here, so assigning the current value still notifies and writes the
            // settings to storage again; the other five flags behave the same way.
            set { _isJvNoVisible = value; OnPropertyChanged(nameof(IsJvNoVisible)); SaveColumnSettings(); }
        }
        public bool IsDateVisible
        {
            get => _isDateVisible;
            set { _isDateVisible = value; OnPropertyChanged(nameof(IsDateVisible)); SaveColumnSettings(); }
        }
        public bool IsMemoVisible
        {
            get => _isMemoVisible;
            set { _isMemoVisible = value; OnPropertyChanged(nameof(IsMemoVisible)); SaveColumnSettings(); }
        }
        public bool IsNarrationVisible
        {
            get => _isNarrationVisible;
            set { _isNarrationVisible = value; OnPropertyChanged(nameof(IsNarrationVisible)); SaveColumnSettings(); }
        }
        public bool IsDebitVisible
        {
            get => _isDebitVisible;
            set { _isDebitVisible = value; OnPropertyChanged(nameof(IsDebitVisible)); SaveColumnSettings(); }
        }
        public bool IsCreditVisible
        {
            get => _isCreditVisible;
            set { _isCreditVisible = value; OnPropertyChanged(nameof(IsCreditVisible)); SaveColumnSettings(); }
        }

        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set { _isColumnSettingsOpen = value; OnPropertyChanged(nameof(IsColumnSettingsOpen)); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Input.ICommand OpenColumnSettingsCommand
        {
            // Each read builds a new command that flips the popup state.
            get => new RelayCommand(_ => { IsColumnSettingsOpen = !IsColumnSettingsOpen; });
        }

        private JournalMainList _jmain;

        public JournalMainList Jmain
        {
            // Created on first read, and setting null only makes the next read create a fresh
            // instance, so the getter never returns null.
            get { return _jmain ??= new JournalMainList(); }
            set
            {
                if (_jmain == value) return;
                _jmain = value;
                OnPropertyChanged(nameof(Jmain));
            }
        }

        private int _totalCount;
        public int TotalCount
        {
            get => _totalCount;
            set { if (_totalCount == value) return; _totalCount = value; OnPropertyChanged(nameof(TotalCount)); }
        }

        private double _totalSumDebit;
        public double TotalSumDebit
        {
            get => _totalSumDebit;
            // Exact double comparison; a recomputed total equal to the old one raises no
            // notification.
            set { if (_totalSumDebit == value) return; _totalSumDebit = value; OnPropertyChanged(nameof(TotalSumDebit)); }
        }

        private double _totalSumCredit;
        public double TotalSumCredit
        {
            get => _totalSumCredit;
            set { if (_totalSumCredit == value) return; _totalSumCredit = value; OnPropertyChanged(nameof(TotalSumCredit)); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand SearchBtn
        {
            // Each read wraps SearchFn in a new async command.
            get { return new RelayCommandAsync(SearchFn); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Input.ICommand ADDJournal
        {
            get { return new RelayCommand(AddnewFn); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Input.ICommand EditBtn
        {
            get
            {
                // The command parameter must be the row as a JournalList; a null parameter reaches
                // EditFn, which shows a prompt.
                return new RelayCommand<JournalList>(x => EditFn(x));
            }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Input.ICommand DisableBtn
        {
            get
            {
                return new RelayCommand<JournalList>(x => DisableFn(x));
            }
        }

        private bool _isDataSearchOpen;
        public bool IsDataSearchOpen
        {
            get => _isDataSearchOpen;
            set { if (_isDataSearchOpen == value) return; _isDataSearchOpen = value; OnPropertyChanged(nameof(IsDataSearchOpen)); }
        }

        private List<AllAccounts> _searchSuggestions = new();
        public List<AllAccounts> SearchSuggestions
        {
            get => _searchSuggestions;
            // Null becomes an empty list, so the Count check in DataSearchChangedFn cannot throw.
            set { _searchSuggestions = value ?? new(); OnPropertyChanged(nameof(SearchSuggestions)); }
        }

        private AllAccounts _selectedSearchAccount;
        public AllAccounts SelectedSearchAccount
        {
            get => _selectedSearchAccount;
            set { if (_selectedSearchAccount == value) return; _selectedSearchAccount = value; OnPropertyChanged(nameof(SelectedSearchAccount)); }
        }

        private bool _applyingSearchSelection;

        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Input.ICommand DataSearchChangedBtn
        {
            get { return new RelayCommand(_ => DataSearchChangedFn()); }
        }

        [System.Text.Json.Serialization.JsonIgnore]
        public System.Windows.Input.ICommand SelectSearchAccountBtn
        {
            get { return new RelayCommand(_ => SelectSearchAccountFn()); }
        }

        private void DataSearchChangedFn()
        {
            // Skips the refresh while SelectSearchAccountFn writes the chosen name back, so that
            // write cannot reopen the popup.
            if (_applyingSearchSelection) return;

            // Any missing link in the chain gives an empty keyword, which clears and closes the
            // popup.
            var keyword = Jmain?.SearchJournal?.SearchJournalEntry?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(keyword))
            {
                SearchSuggestions = new List<AllAccounts>();
                IsDataSearchOpen = false;
                return;
            }

            RefreshSearchSuggestions(keyword);
            // The popup opens only when at least one account matched.
            IsDataSearchOpen = SearchSuggestions.Count > 0;
        }

        private void RefreshSearchSuggestions(string keyword)
        {
            try
            {
                var src = AccountsModel._allAccList?._usersList;
                // With no account list there is nothing to match, so the suggestions are cleared.
                if (src == null || src.Count == 0) { SearchSuggestions = new List<AllAccounts>(); return; }

                // Phone matching by digits: keyword "98-76 5" gives "98765", and MobNo "+91 98765
                // 43210" reduces to "919876543210", which contains it. Fewer than three digits
                // skips this digit test, but the plain text Contains still applies.
                var keyDigits = new string(keyword.Where(char.IsDigit).ToArray());
                // Accounts with Status "Disabled" are left out; the others match on Name, Address,
                // id or MobNo ignoring case, and at most 50 are kept.
                SearchSuggestions = src
                    .Where(s =>
                        s.Status != "Disabled" &&
                        ((!string.IsNullOrEmpty(s.Name) && s.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                         (!string.IsNullOrEmpty(s.Address) && s.Address.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                         (!string.IsNullOrEmpty(s.id) && s.id.Contains(keyword, StringComparison.OrdinalIgnoreCase)) ||
                         (!string.IsNullOrEmpty(s.MobNo) && (s.MobNo.Contains(keyword, StringComparison.OrdinalIgnoreCase) || (keyDigits.Length >= 3 && new string(s.MobNo.Where(char.IsDigit).ToArray()).Contains(keyDigits))))))
                    .Take(50)
                    .ToList();
            }
            catch
            {
                // Any exception while filtering leaves an empty list instead of propagating into
                // the command.
                SearchSuggestions = new List<AllAccounts>();
            }
        }

        private void SelectSearchAccountFn()
        {
            // Does nothing when no suggestion is selected.
            if (SelectedSearchAccount == null) return;
            _applyingSearchSelection = true;
            try
            {
                if (Jmain?.SearchJournal != null)
                    Jmain.SearchJournal.SearchJournalEntry = SelectedSearchAccount.Name ?? "";
                IsDataSearchOpen = false;
                SearchSuggestions = new System.Collections.Generic.List<ZendeRix.Models.AllAccounts>();
            }
            finally
            {
                // Reset in finally so a throwing setter cannot leave suggestions blocked for good.
                _applyingSearchSelection = false;
            }
        }

        /// <summary>
        /// Run from DisableBtn; nothing changes unless the user answers Yes to the confirmation.
        /// </summary>
        private async void DisableFn(JournalList obj)
        {
            if (obj is not null)
            {
                string ids = obj.jvno;
                if (await MessageBox2.GetService().ShowMD("Are you sure want delete all journal " + ids + "?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // The jvno is passed through MySqlHelper.EscapeString before it is
                        // concatenated into both statements.
                        string safeIds = MySql.Data.MySqlClient.MySqlHelper.EscapeString(ids ?? "");
                        // The first statement sets status to disable in the journal's JSON; the
                        // second clears journalRef and sets Disc to '0' on acctransaction rows
                        // linked to this jvno, where rows with invalid JSON compare as an empty
                        // reference.
                        string Query = "UPDATE  `journal` SET moredetails = JSON_SET(moredetails, '$.status', 'disable') where `jvno`='" + safeIds + "';";
                        string Query2 = "UPDATE  `acctransaction` SET moredetails = JSON_SET(moredetails, '$.journalRef', '','$.Disc','0') where COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.journalRef' ELSE null END, '')='" + safeIds + "';";
                        // The lines are read before the update runs, so the later balance call
                        // works on the lines as they stood before the journal was disabled.
                        var _oldJournalBalLines = await cs.PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(ids.ToString());
                        // Both updates go in one call, joined by their trailing semicolons.
                        // A failed update leaves the journal live, so its balances are not reversed.
                        if (!await PelbeVanDb.MySQLWorkAsync(Query+Query2, "Deleted", ""))
                        {
                            MessageBox2.GetService().Show("Could not disable journal " + ids + ": " + PelbeVanDb.LastError, "");
                            return;
                        }
                        // Reached only after the update succeeds; each line passes its account,
                        // debit, credit and row date, together with -1.
                        await cs.PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                            _oldJournalBalLines.Select(x => (x.AccId, x.Debit, x.Credit, x.RowDate)).ToList(), -1, "", "");
                        // Record journal delete in user_logs for activity tracking
                        await PelbeVanItemHelper.InsertUserLogs(
                            obj.jvno.ToString(), obj.SumDebit + obj.SumDebit, "Journal Entry", "journal", "Delete");
                    }
                    catch (Exception ex)
                    {
                        // A failure after the update is reported the same way, although by then
                        // the update has already run.
                        MessageBox2.GetService().Show("Could not disable journal " + ids + ": " + ex.Message, "");
                    }
                }
            }
        }

        private void EditFn(JournalList obj)
        {
            if (obj is not null)
            {
                // The row's jvno is the id handed to the journal entry screen.
                string uid = obj.jvno.ToString();
                cs.PelbeVanFinanceHelper2.GetService().OprnJournalEntry(uid);
            }
            else
            {
                // A null row gives this prompt instead of opening the screen.
                MessageBox2.GetService().Show("Select one journal to edit", "");
            }
        }

        public async Task SearchFn(object obj)
        {
            // The totals are read only after the search completes, so they match the list it
            // produced.
            await PelbeVanFinanceHelper2.SearchJournalReport(Jmain);
            UpdateTotals();
        }

        private void UpdateTotals()
        {
            if (Jmain?.JournalReportList != null)
            {
                // Example: two rows with SumDebit 100 and 250.5 give TotalCount 2 and
                // TotalSumDebit 350.5.
                TotalCount = Jmain.JournalReportList.Count;
                TotalSumDebit = Jmain.JournalReportList.Sum(x => x.SumDebit);
                TotalSumCredit = Jmain.JournalReportList.Sum(x => x.SumCredit);
            }
            else
            {
                // A null list resets all three totals to zero.
                TotalCount = 0;
                TotalSumDebit = 0;
                TotalSumCredit = 0;
            }
        }

        public void AddnewFn(object obj)
        {
            // The returned task is not awaited, so AddnewFn returns before the report refresh
            // finishes.
            JournalEntriesFun(Jmain);
        }

        public async Task JournalEntriesFun(JournalMainList obj)
        {
            // Passes "0" as the id, where EditFn passes a row's jvno, then reruns the report
            // search.
            cs.PelbeVanFinanceHelper2.GetService().OprnJournalEntry("0");
            await PelbeVanFinanceHelper2.SearchJournalReport(obj);
        }

    }
}
