/*
 * Drives a bank reconciliation screen. Search lists the chosen bank account's entries for a date
 * range, and optionally a cost centre, whose BankDate is empty. The user ticks rows and stamps a
 * bank date on them, or imports a statement file and stamps the matches with their statement
 * dates. Both write paths go through BankDateUpdateSqlAsync, which reads each entry's moredetails
 * JSON, sets BankDate and returns an UPDATE. These UPDATEs are joined and run as one batch, and
 * then Search runs again. Import matches only rows Search has already loaded into Reconciliations,
 * so Search must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZendeRix.VM.Finance
{
    public partial class ReconciliationVM : ObservableObject
    {
        [ObservableProperty] 
        private ReconciliationModel _selectedRecon = new ReconciliationModel();

        /// <summary>
        /// Holds the account id rather than a display name. LoadAllAccounts fills it from the first
        /// bank's id, and Search, the import check and the balance lookup all use it as the account
        /// key.
        /// </summary>
        [ObservableProperty] 
        private string _bankName = String.Empty;

        /// <summary>
        /// Starts from the first day of the current month, adjusted by GetReportStartDate, so the
        /// actual default depends on that helper.
        /// </summary>
        [ObservableProperty] 
        private DateTime _fromDate = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
        
        [ObservableProperty] 
        private DateTime _toDate = DateTime.Today;
        
        [ObservableProperty] 
        private DateTime _reconBankDate = DateTime.Today;
        
        /// <summary>
        /// "All" is the default and means no filter. Search adds a cost centre condition only for
        /// any other non-null value.
        /// </summary>
        [ObservableProperty] 
        private String _costCenter = String.Empty;
        
        /// <summary>
        /// A field initializer, so the org rule's costCenter flag is read once, when the view model
        /// is built.
        /// </summary>
        [ObservableProperty] 
        private Boolean _cosVis = PelbevanPref._orgRules.costCenter ? true : false;

        /// <summary>
        /// The account balance up to ToDate, set by footerTotalLoad, and the base of GrandTotal.
        /// </summary>
        [ObservableProperty]
        private double _balance;

        /// <summary>
        /// Backing field created lazily by the Reconciliations getter.
        /// </summary>
        private ObservableCollection<ReconciliationModel> _reconciliations;
        private ObservableCollection<ReconciliationModel> _selectedRows;

        /// <summary>
        /// A running total of the ticked rows. RowSelectCLick adds to it and subtracts from it one
        /// row at a time, and footerTotalLoad sets it to zero when SelectedRows is empty.
        /// </summary>
        [ObservableProperty] 
        private double _totalDebit;
        
        [ObservableProperty] 
        private double _totalCredit;

        /// <summary>
        /// LoadAllAccounts is started but not awaited, because a constructor cannot await. It runs
        /// until its first await and finishes later, which is why it raises the Banklist change
        /// itself.
        /// </summary>
        public ReconciliationVM()
        {
            // Skipped when the shared cost centre list is null.
            PelbevanPref._CostCentreList?.LoadCostCentre();
            LoadAllAccounts();
            CostCenter = "All";
        }

        #region Banks

        /// <summary>
        /// Awaits the shared account list load, then raises Banklist because Banklist is computed
        /// and has no notification of its own. It picks the first bank only when BankName is still
        /// empty, so it does not overwrite a choice the user has already made.
        /// </summary>
        private async Task LoadAllAccounts()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            OnPropertyChanged(nameof(Banklist));
            var first = Banklist?.FirstOrDefault();
            if (first != null && string.IsNullOrEmpty(BankName)) BankName = first.id;
        }

        /// <summary>
        /// Recomputed on every read from the shared account list. It is null when that list or its
        /// _usersList is missing, which is why callers use ?. on it.
        /// </summary>
        public IEnumerable<AllAccounts> Banklist
        {
            get
            {
                // Keeps accounts whose SubGroupID is "21" and whose Status is not "Disabled".
                // ToList gives a fresh snapshot on each read.
                return AccountsModel._allAccList?._usersList
                    ?.Where(x => x.SubGroupID == "21" && x.Status != "Disabled").ToList();
            }
        }
        #endregion

        #region Cost Centre

        /// <summary>
        /// Builds a new list on every read, with a made-up "All" entry first.
        /// </summary>
        public IEnumerable<Costcentre> CostCentreList
        {
            get
            {
                // The "All" id matches the CostCenter default and the value SearchClick treats as
                // no filter.
                var list = new List<Costcentre>
                {
                    new Costcentre
                    {
                        CostCent = "All",
                        id = "All"
                    }
                };
                // The real cost centres follow "All" in their stored order.
                list.AddRange(PelbevanPref._CostCentreList.Data.ToList());
                return list;
            }
        }

        #endregion

        #region Footer Section


        /// <summary>
        /// Debit and Credit are summed over every row in Reconciliations, ticked or not. Because
        /// they are computed, footerTotalLoad must raise their change events after the list
        /// changes.
        /// </summary>
        public Double Debit => Reconciliations.Sum(x => x.Debit);
        public Double Credit => Reconciliations.Sum(x => x.Credit);
        /// <summary>
        /// Balance plus listed credits minus listed debits. For example, a balance of 1000, credits
        /// of 200 and debits of 50 give 1150.
        /// </summary>
        public Double GrandTotal => (Balance + Credit) - Debit;

        #endregion

        #region Binding Properties

        /// <summary>
        /// Gets or sets the reconciliations.
        /// </summary>
        /// <value>
        /// The reconciliations.
        /// </value>
        public ObservableCollection<ReconciliationModel> Reconciliations
        {
            // Creates the collection on first read, so callers never get null.
            get => _reconciliations ?? (_reconciliations = new ObservableCollection<ReconciliationModel>());
            set
            {
                // Compares references only and stores the new collection without raising a change
                // event.
                if (_reconciliations != value)
                {
                    _reconciliations = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the selected rows.
        /// </summary>
        /// <value>
        /// The selected rows.
        /// </value>
        public ObservableCollection<ReconciliationModel> SelectedRows
        {
            // Created on first read. It holds shallow copies of the ticked rows, not the listed
            // instances themselves.
            get => _selectedRows ?? (_selectedRows = new ObservableCollection<ReconciliationModel>());
            set
            {
                if (_selectedRows != value)
                {
                    _selectedRows = value;
                }
            }
        }
        #endregion

        #region Button Commands

        /// <summary>
        /// Gets the search button.
        /// </summary>
        /// <value>
        /// The search button.
        /// </value>
        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(SearchClick);

        /// <summary>
        /// Gets the reload button.
        /// </summary>
        /// <value>
        /// The reload button.
        /// </value>
        [JsonIgnore]
        public IAsyncCommand ReloadBtn => SearchBtn;

        /// <summary>
        /// Gets the row select button.
        /// </summary>
        /// <value>
        /// The row select button.
        /// </value>
        [JsonIgnore]
        public ICommand RowSelectBtn => new RelayCommand<ReconciliationModel>(RowSelectCLick);

        /// <summary>
        /// Gets the submit button.
        /// </summary>
        /// <value>
        /// The submit button.
        /// </value>
        [JsonIgnore]
        public IAsyncCommand SubmitBtn => new RelayCommandAsync(SubmitClick);

        #endregion
        
        #region Reconciliation - Submit Click

        /// <summary>
        /// Stamps ReconBankDate on every row in SelectedRows. It builds one UPDATE per row, sends
        /// them together in a single MySQLWorkAsync call, and then runs Search again to refresh the
        /// list.
        /// </summary>
        private async Task SubmitClick(object obj)
        {
            try
            {
                // An empty selection stops here with a notice and touches nothing.
                if (SelectedRows.Count <= 0)
                {
                    MessageBox2.GetService().ShowN("Select atleast one transaction", "Reconciliation Statement");
                    return;
                }

                // Each statement brings its own leading space and trailing semicolon, so plain
                // concatenation forms a batch.
                var sqlQuery = "";
                // Formatted once as yyyy-MM-dd, so every selected row gets the same date.
                var _bankDate = ReconBankDate.ToString("yyyy-MM-dd");
                foreach (var row in SelectedRows)
                {
                    // Each row waits for its own moredetails read before the next one starts, so
                    // the rows are read one after another.
                    sqlQuery += await BankDateUpdateSqlAsync(row, _bankDate);
                }

                if (!string.IsNullOrEmpty(sqlQuery))
                {
                    await PelbeVanDb.MySQLWorkAsync(sqlQuery,"Bank date added successfully!");
                    SearchClick(null);
                }
            }
            catch (Exception ex)
            {
                // If any read in the loop throws, control lands here before the batch runs, so no
                // row is updated.
                MessageBox2.GetService().ShowE(ex.Message, "Reconciliation Statement");
            }
        }

        /// <summary>
        /// Builds the update statement that stamps a bank date onto an entry.
        ///
        /// moredetails is a TEXT column holding JSON.  The date is stored in
        /// AccTransMoreDetails.BankDate.  The table is Expense or Acct
        /// Transaction by type.
        ///
        /// The JSON is built in C#: the database only ever stores a plain string.
        /// </summary>
        private static async Task<string> BankDateUpdateSqlAsync(ReconciliationModel model, string bankDate)
        {
            // Type "Expense" maps to table "expence", and any other type maps to "acctransaction".
            // The import key in ImportStatementClick uses the same mapping.
            var table = model.Type == "Expense" ? "expence" : "acctransaction";
            // Trnx passes through PelbeVanDb.MEs before it is placed inside quotes in both the
            // SELECT and the UPDATE.
            var trnx = PelbeVanDb.MEs(model.Trnx);

            // Reads the current moredetails so only BankDate changes. Whatever else deserializes
            // into AccTransMoreDetails is written back.
            var raw = await PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM " + table + " WHERE `id`='" + trnx + "' ");

            var details = new AccTransMoreDetails();
            // Empty, null or non-JSON text starts from a fresh object, and so does a
            // deserialization that returns null.
            if (ZendeRixHelper.IsValidJson(raw))
                details = Newtonsoft.Json.JsonConvert.DeserializeObject<AccTransMoreDetails>(raw,
                              ZendeRixHelper.JsonSettings) ?? new AccTransMoreDetails();

            // Replaces any BankDate that is already stored.
            details.BankDate = bankDate;

            // The serialized JSON also goes through MEs, because it ends up inside a quoted SQL
            // literal.
            var json = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(details));
            // Returns the statement text only. Nothing runs here, so callers decide when the batch
            // executes.
            return " UPDATE `" + table + "` SET `moredetails` = '" + json +
                   "' WHERE(`id` = '" + trnx + "'); ";
        }

        #endregion

        #region Import bank statement (CSV / XLSX / OFX)

        /// <summary>Gets the import statement button.</summary>
        [JsonIgnore]
        public IAsyncCommand ImportStatementBtn => new RelayCommandAsync(ImportStatementClick);

        /// <summary>Gets the reconcile ticked button.</summary>
        [JsonIgnore]
        public IAsyncCommand ReconcileTickedBtn => new RelayCommandAsync(ReconcileTickedClick);

        /// <summary>Gets the close import button.</summary>
        [JsonIgnore]
        public ICommand CloseImportBtn => new RelayCommand(_ => ImportOpen = false);

        /// <summary>Gets the tick all button.</summary>
        [JsonIgnore]
        public ICommand TickAllBtn => new RelayCommand(_ => { foreach (var m in ImportMatches) m.IsTicked = true; });

        /// <summary>Gets the untick all button.</summary>
        [JsonIgnore]
        public ICommand UntickAllBtn => new RelayCommand(_ => { foreach (var m in ImportMatches) m.IsTicked = false; });

        /// <summary>Whether the import review is open.</summary>
        [ObservableProperty]
        private bool _importOpen;

        /// <summary>
        /// The shared caption for every import and reconcile-ticked message.
        /// </summary>
        private const string ImportTitle = "Import bank statement";

        /// <summary>Statement lines matched to books entries.</summary>
        public ObservableCollection<StatementMatchRow> ImportMatches { get; } = new ObservableCollection<StatementMatchRow>();

        /// <summary>Statement lines with no books entry.</summary>
        public ObservableCollection<PelbeVanBankStatement.Line> ImportStatementOnly { get; } = new ObservableCollection<PelbeVanBankStatement.Line>();

        /// <summary>Notes about reading the statement.</summary>
        public ObservableCollection<string> ImportWarnings { get; } = new ObservableCollection<string>();

        /// <summary>Summary line for the review.</summary>
        [ObservableProperty]
        private string _importSummary = "";

        /// <summary>How many listed entries were not on the statement.</summary>
        [ObservableProperty]
        private string _importBooksOnly = "";

        /// <summary>Which columns the reader chose, shown in the review for checking.</summary>
        [ObservableProperty]
        private string _importColumns = "";

        /// <summary>
        /// Picks a statement file, reads it, matches its lines against the books
        /// entries in the current Bank, Date from/to filter, and shows the
        /// result for review.
        ///
        /// This writes nothing.  Ticking the rows and clicking Reconcile ticked
        /// is what marks them, so a wrongly-identified file can be walked away
        /// from.
        ///
        /// Open the reconciliation first with the bank chosen - only
        /// unreconciled entries are rematched, so there is nothing to match
        /// against until Search has run.
        /// </summary>
        private async Task ImportStatementClick(object obj)
        {
            try
            {
                // Stops before opening a file dialog when no bank is chosen, for example if the
                // account list has not loaded yet.
                if (string.IsNullOrEmpty(BankName))
                {
                    MessageBox2.GetService().Alert("Choose the bank first.", ImportTitle);
                    return;
                }

                // Only the path is used; the second tuple element is discarded.
                var (path, _) = await PelbeVanHelper2.GetService().OpenOpenFileDialog(
                    "Bank statement (*.csv;*.xlsx;*.ofx;*.qfx)|*.csv;*.xlsx;*.xlsm;*.ofx;*.qfx|All files (*.*)|*.*");
                // A cancelled dialog gives an empty path and ends quietly. A file deleted after it
                // was picked ends the same way.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

                // The whole file is read into memory, and the reader gets only the bytes and the
                // file name.
                var bytes = await File.ReadAllBytesAsync(path);
                var st = PelbeVanBankStatement.Read(bytes, Path.GetFileName(path));

                //Only what the list is actually showing gets matched, so nothing
                //already banked can be ticked again.
                var byKey = new Dictionary<string, ReconciliationModel>();
                // The book side of the match, built from the rows Search has already loaded.
                var books = new List<PelbeVanBankStatement.BookLine>();
                // Rows with enabled set to false are the ones Search found with a BankRef, so they
                // never enter the match.
                foreach (var r in Reconciliations.Where(r => r.enabled))
                {
                    var table = r.Type == "Expense" ? "expence" : "acctransaction";
                    // Combines table, Trnx and Type, for example "expence|T12|Expense". The key
                    // lets a match find its way back to the listed row.
                    var key = $"{table}|{r.Trnx}|{r.Type}";
                    // A second listed row with the same key is skipped, so each entry appears only
                    // once in books.
                    if (byKey.ContainsKey(key)) continue;
                    byKey[key] = r;
                    // A listed Debit becomes the book line's In and a Credit becomes its Out. An
                    // entry date that cannot be parsed becomes DateTime.MinValue rather than null.
                    books.Add(new PelbeVanBankStatement.BookLine
                    {
                        Key = key,
                        Date = PelbeVanBankStatement.ParseDate(r.EntryDate) ?? DateTime.MinValue,
                        In = r.Debit,
                        Out = r.Credit,
                        Reference = r.reference ?? "",
                        Text = r.Name ?? ""
                    });
                }

                // Awaited before MatchLines, so anything it adds to the book lines is available
                // for matching.
                await PelbeVanBankStatement.AddReferencesAsync(books, "");

                // The result splits into Matched, StatementOnly and BooksOnly, which fill the
                // review below.
                var m = PelbeVanBankStatement.MatchLines(st.Lines, books);

                ImportMatches.Clear();
                // A match is shown only when it has a book line whose key is in byKey, so every
                // review row points at a listed ReconciliationModel.
                foreach (var x in m.Matched)
                    if (x.Book != null && byKey.TryGetValue(x.Book.Key, out var row))
                        ImportMatches.Add(new StatementMatchRow(x, row));

                ImportStatementOnly.Clear();
                foreach (var x in m.StatementOnly) ImportStatementOnly.Add(x);

                ImportWarnings.Clear();
                foreach (var w in st.Warnings) ImportWarnings.Add(w);

                // When no entries are listed, this one warning replaces the date range checks,
                // which would mean nothing without rows.
                if (books.Count == 0)
                    ImportWarnings.Add("No unreconciled entries are listed. Choose the bank and dates, click Search, then import the statement.");
                else if (st.From != null && st.To != null)
                {
                    // Warns when the statement begins before the list. For example, a statement
                    // starting on the 1st of the month against a From date of the 10th.
                    if (st.From.Value < FromDate.Date)
                        ImportWarnings.Add($"The statement starts {st.From.Value:dd-MM-yyyy} but the list starts {FromDate:dd-MM-yyyy}. Cheques clear late: set the From date a few weeks before the statement and search again to match more.");
                    // Allows 15 days of slack. A statement ending 10 days after ToDate gives no
                    // warning, while one ending 20 days after does.
                    if (st.To.Value.AddDays(-15) > ToDate.Date)
                        ImportWarnings.Add($"The statement runs to {st.To:dd-MM-yyyy} but the list ends {ToDate:dd-MM-yyyy}. Set the To date to the statement's last day and search again to match more.");
                }

                // Shows each column the reader chose as key = "value", joined by commas.
                ImportColumns = "Read as: " + string.Join(", ",
                    st.Columns.Select(kv => $"{kv.Key} = \"{kv.Value}\""));

                ImportSummary = $"{Path.GetFileName(path)}: {st.Lines.Count} statement line(s)"
                              + (st.From != null && st.To != null ? $", {st.From.Value:dd-MM-yyyy} to {st.To:dd-MM-yyyy}" : "")
                              + $".  {ImportMatches.Count} matched, {ImportStatementOnly.Count} on the statement only.";
                // With 1 missing entry the text reads "1 listed entry is"; with 3 it reads "3
                // listed entries are".
                ImportBooksOnly = m.BooksOnly.Count == 0
                    ? "Every listed entry was found on the statement."
                    : $"{m.BooksOnly.Count} listed entr{(m.BooksOnly.Count == 1 ? "y is" : "ies are")} not on the statement (cheques not yet presented, deposits in transit); they stay unreconciled.";
                // The review opens last, after every collection and text above has been filled.
                ImportOpen = true;
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or InvalidOperationException)
            {
                // These three exception types appear as an alert. Any other exception falls
                // through to the error box below.
                MessageBox2.GetService().Alert(ex.Message, ImportTitle);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, ImportTitle);
            }
        }

        /// <summary>
        /// Stamps the matched statement lines with their statement dates.
        ///
        /// One click for the whole batch instead of twenty, each dated in turn.
        /// A confirmation first, showing the count, because this is the one
        /// place reconciliation writes anything.
        /// </summary>
        private async Task ReconcileTickedClick(object obj)
        {
            // A snapshot of the ticked matches, taken before the collections are cleared further
            // down.
            var ticked = ImportMatches.Where(x => x.IsTicked).ToList();
            // With nothing ticked, it asks the user to tick rows and writes nothing.
            if (ticked.Count == 0)
            {
                MessageBox2.GetService().Alert("Tick the matches to reconcile.", ImportTitle);
                return;
            }

            try
            {
                // Anything other than Yes ends the method without writing.
                var ok = await MessageBox2.GetService().ShowMD(
                    $"Reconcile {ticked.Count} entr{(ticked.Count == 1 ? "y" : "ies")}? Each gets its statement line's date as the bank date.",
                    ImportTitle, MessageBoxButton.YesNo, MessageBoxImage.None);
                if (ok != MessageBoxResult.Yes) return;

                var sql = "";
                // Each row gets its own statement line's date, not ReconBankDate.
                foreach (var x in ticked)
                    sql += await BankDateUpdateSqlAsync(x.Row, x.StatementDate.ToString("yyyy-MM-dd"));

                // Closes and clears the review only when the batch reports success. Otherwise the
                // review stays open with its ticks kept.
                if (await PelbeVanDb.MySQLWorkAsync(sql, $"{ticked.Count} entries reconciled"))
                {
                    ImportOpen = false;
                    ImportMatches.Clear();
                    ImportStatementOnly.Clear();
                    // Awaited so the list is rebuilt before the method ends.
                    await SearchClick(null);
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, ImportTitle);
            }
        }
        #endregion

        #region Row Select Click
        /// <summary>
        /// Reads item.selectRow as the row's new state: true adds the row and its amounts, and
        /// anything else removes it.
        /// </summary>
        private void RowSelectCLick(ReconciliationModel item)
        {
            // Disabled rows and null items are ignored.
            if (item == null || !item.enabled) return;
            if (item.selectRow == true)
            {
                // A copy is stored, so removing it later needs a SincAID lookup, not a reference
                // match.
                SelectedRows.Add(item.ShallowCopy());
                TotalDebit = TotalDebit + item.Debit;
                TotalCredit = TotalCredit + item.Credit;
            }
            else
            {
                // Matches on SincAID. For example, unticking a row with Debit 50 removes its copy
                // and takes 50 off TotalDebit.
                var existedItem = SelectedRows.FirstOrDefault(x => x.SincAID == item.SincAID);
                // If no copy is found, the totals are left alone, so they are never reduced twice.
                if (existedItem != null)
                {
                    SelectedRows.Remove(existedItem);
                    TotalDebit = TotalDebit - item.Debit;
                    TotalCredit = TotalCredit - item.Credit;
                }
            }
        }
        #endregion
        #region Add Reconciliations
        /// <summary>
        /// Adds a shallow copy of the model passed in and raises the Reconciliations change.
        /// </summary>
        private void AddReconciliations(ReconciliationModel reconciliation)
        {
            Reconciliations?.Add(reconciliation.ShallowCopy());
            OnPropertyChanged(nameof(Reconciliations));
        }
        #endregion

        #region Footer Total await;
        
        /// <summary>
        /// An async void method, so callers carry on as soon as it awaits the balance lookup, and
        /// its result lands later.
        /// </summary>
        private async void footerTotalLoad()
        {
            double balance;
            try
            {
                // Gets BankName's balance up to ToDate. The other two arguments are passed as ""
                // and null.
                balance = await PelbeVanFinanceHelper.GetAccountBalance(BankName, "", null, ToDate);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Reconciliation Statement");
                // On failure it returns before changing Balance or raising any notification.
                return;
            }
            Balance = balance;
            // These are computed properties, so they refresh only through explicit notifications.
            OnPropertyChanged(nameof(Debit));
            OnPropertyChanged(nameof(Credit));
            OnPropertyChanged(nameof(GrandTotal));

            // The totals are zeroed only when nothing is selected. After SearchClick clears
            // SelectedRows, both become 0.
            if (SelectedRows.Count == 0)
            {
                TotalDebit = 0;
                TotalCredit = 0;
            }
            // Raised again even when the values have not changed.
            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalCredit));
        }
        #endregion

        #region Add Selected Rows
        
        /// <summary>
        /// Unlike RowSelectCLick, it leaves the totals to the caller and only raises their change.
        /// </summary>
        private void AddSelectedRows(ReconciliationModel reconciliation)
        {
            SelectedRows?.Add(reconciliation.ShallowCopy());
            OnPropertyChanged(nameof(SelectedRows));
            OnPropertyChanged(nameof(TotalDebit));
            OnPropertyChanged(nameof(TotalCredit));
        }

        #endregion
        #region Search Click
        private async Task SearchClick(object? obj)
        {
            // Passed to insqlF as its second argument and stays empty when no cost centre filter
            // applies.
            var costCentreFilter = "";
            if (CostCenter != null && CostCenter != "All")
                costCentreFilter = "and COALESCE(moredetails->>'$.centres','')='" + PelbeVanDb.MEs(CostCenter) + "'";

            // The aliases match ReconciliationDataFlow's property names. Rows are kept only when
            // BankDate is empty and date(`date`) falls between From and To, both days included,
            // ordered by date.
            var sql = "SELECT `date` AS 'EntryDate',`AccountName` AS 'Name',`xRef` AS 'reference',`invno` AS 'SincAID', `Details`" +
                $" AS 'Type',`ccc`,`Trnx`, `BankDate` AS 'BankRef', `Debit`, `Credit`" +
              $" FROM ({Msql.insqlF(PelbeVanDb.MEs(BankName ?? ""), costCentreFilter, "", "")})" +
              $"  c WHERE   " +
              $" `BankDate` = '' AND (date(`date`) BETWEEN '{FromDate.ToString("yyyy-MM-dd")}'" +
              $" AND '{ToDate.ToString("yyyy-MM-dd")}' )  ORDER BY `date` ";

            try
            {
                // Cleared before streaming, so a failed search leaves an empty list.
                Reconciliations.Clear();
                SelectedRows.Clear();
                // This first call zeroes the totals, because SelectedRows is now empty. It also
                // refreshes Balance even when no rows come back.
                footerTotalLoad();

                // Records whether any row arrived, which decides whether the second footer load
                // runs.
                var countRow = false;
                await foreach (var temp in PelbeVanDb.MySQLStreamAsync(sql, r => new ReconciliationDataFlow
                {
                    EntryDate = r.GetOrdinal("EntryDate") != -1 && !r.IsDBNull(r.GetOrdinal("EntryDate")) ? r.GetDateTime(r.GetOrdinal("EntryDate")) : null,
                    Name = r.GetOrdinal("Name") != -1 && !r.IsDBNull(r.GetOrdinal("Name")) ? Convert.ToString(r.GetValue(r.GetOrdinal("Name"))) : "",
                    reference = r.GetOrdinal("reference") != -1 && !r.IsDBNull(r.GetOrdinal("reference")) ? Convert.ToString(r.GetValue(r.GetOrdinal("reference"))) : "",
                    SincAID = r.GetOrdinal("SincAID") != -1 && !r.IsDBNull(r.GetOrdinal("SincAID")) ? Convert.ToString(r.GetValue(r.GetOrdinal("SincAID"))) : "",
                    Type = r.GetOrdinal("Type") != -1 && !r.IsDBNull(r.GetOrdinal("Type")) ? Convert.ToString(r.GetValue(r.GetOrdinal("Type"))) : "",
                    ccc = r.GetOrdinal("ccc") != -1 && !r.IsDBNull(r.GetOrdinal("ccc")) ? Convert.ToString(r.GetValue(r.GetOrdinal("ccc"))) : "",
                    Trnx = r.GetOrdinal("Trnx") != -1 && !r.IsDBNull(r.GetOrdinal("Trnx")) ? Convert.ToString(r.GetValue(r.GetOrdinal("Trnx"))) : "",
                    BankRef = r.GetOrdinal("BankRef") != -1 && !r.IsDBNull(r.GetOrdinal("BankRef")) ? Convert.ToString(r.GetValue(r.GetOrdinal("BankRef"))) : "",
                    Debit = r.GetOrdinal("Debit") != -1 && !r.IsDBNull(r.GetOrdinal("Debit")) ? Convert.ToString(r.GetValue(r.GetOrdinal("Debit"))) : "",
                    Credit = r.GetOrdinal("Credit") != -1 && !r.IsDBNull(r.GetOrdinal("Credit")) ? Convert.ToString(r.GetValue(r.GetOrdinal("Credit"))) : "",
                }))
                {
                    countRow = true;
                    var enable = true;
                    bool? selectRow = null;

                    // A non-empty BankRef disables the row and leaves selectRow null. Otherwise
                    // the row is enabled with selectRow set to false.
                    if (!string.IsNullOrEmpty(temp.BankRef.ToString()))
                    {
                        enable = false;
                    }
                    else
                    {
                        selectRow = false;
                    }

                    var model = new ReconciliationModel
                    {
                        EntryDate = temp.EntryDate?.ToString("dd-MM-yyyy") ?? "",
                        BankRef=temp.BankRef,
                        ccc=temp.ccc,
                        Credit=temp.Credit.ToDouble(),
                        Debit=temp.Debit.ToDouble(),
                        Name=temp.Name,
                        reference=temp.reference,
                        SincAID=temp.SincAID,
                        Trnx=temp.Trnx,
                        Type=temp.Type,
                        selectRow = selectRow,
                        enabled = enable
                    };

                    // AddReconciliations copies the model again before storing it.
                    AddReconciliations(model.ShallowCopy());
                }
                // With no rows, it returns before the second footer load, and the first call's
                // results stand.
                if (!countRow)
                    return;

                // Runs again now that the rows are loaded, so the Debit, Credit and GrandTotal
                // notifications reflect them.
                footerTotalLoad();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Reconciliation Statement");
            }
        }
        #endregion

        #region Get Selected Rows
        /// <summary>
        /// Adds each ticked listed row to the totals and to SelectedRows.
        /// </summary>
        private void getSelectedRecon()
        {
            foreach (var item in Reconciliations)
            {
                if (item.selectRow == true)
                {
                    // The totals grow before the SincAID check below, so a row already in
                    // SelectedRows still adds its amounts again.
                    TotalDebit = TotalDebit + item.Debit;
                    TotalCredit = TotalCredit + item.Credit;
                    // A copy is added only when no selected row shares this SincAID.
                    var removeRow = SelectedRows.Any(x => x.SincAID == item.SincAID);
                    if (!removeRow)
                        AddSelectedRows(item.ShallowCopy());
                }
            }
        }
        #endregion
   }
}
