/*
 * Models a journal voucher as objects that report their changes for data binding. JournalDatas is
 * one debit or credit line. JournalList holds the lines of one voucher in Data and uses its own
 * JournalDatas as the line being typed or edited. It loads stored lines by voucher number, checks
 * that debits equal credits, writes the voucher and then adjusts ledger balances. Lines enter Data
 * as copies through AddJournalEntry and come back out for editing through EditJournal, and
 * UpdateTotals renumbers them and refreshes the totals. JournalMainList groups a flat list of
 * lines by journal number into JournalList entries for a report.
 */
using ZendeRix.Constants;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;
using ZendeRix.cs;
using ZendeRix.UiWire;


namespace ZendeRix.Models
{
    /// <summary>
    /// Serves only as a container for the nested journal model types.
    /// </summary>
    public class JournalModels
    {
        /// <summary>
        /// One line of a journal voucher; every setter skips an equal value and raises
        /// PropertyChanged only on a real change.
        /// </summary>
        public class JournalDatas : IDisposable, INotifyPropertyChanged
        {
            private DateTime _JDate = DateTime.Today;
            private string _Particulars = string.Empty;
            private string _ParticularsID = "";
            /// <summary>
            /// The value "0" marks a line that has no journal number yet; reading JournalNo while
            /// it holds "0" starts a number fetch.
            /// </summary>
            private string _jvno = "0";
            private string _newjvno = "0";
            private string _Ac = "";
            private string _SlNo = "";
            private string _Memo = "";
            private double _debit;
            private double _credit;
            private double _Amount;
            private string _Costcentretxts = "";
            private string _naration = "";
            private string _reference = "";
            /// <summary>
            /// Each line starts with its own AccTransMoreDetails, which carries the credit-or-debit
            /// flag, reference, cost centres and journal reference that load reads from, and
            /// AddJournl writes to, the moredetails JSON column.
            /// </summary>
            private AccTransMoreDetails _cos = new AccTransMoreDetails();
            /// <summary>
            /// Holds the journal table's row id for loaded lines; unlike the other values it raises
            /// no change notification.
            /// </summary>
            public string id { get; set; } = "";
            public string PrintMethod { get; set; } = "document";

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public JournalDatas()
            {
            }

            public DateTime JDate
            {
                get
                {
                    return _JDate;
                }
                set
                {
                    if (_JDate == value) return;
                    _JDate = value;
                    OnPropertyChanged(nameof(JDate));
                }
            }

            public string Particulars
            {
                get
                {
                    return _Particulars;
                }
                set
                {
                    if (_Particulars == value) return;
                    _Particulars = value;
                    OnPropertyChanged(nameof(Particulars));
                }
            }

            public string ParticularsID
            {
                get
                {
                    return _ParticularsID;
                }
                set
                {
                    if (_ParticularsID == value) return;
                    _ParticularsID = value;
                    OnPropertyChanged(nameof(ParticularsID));
                }
            }

            /// <summary>
            /// Reading the number while it is "0" calls journalIDLoad, which is async void. The
            /// getter therefore returns "0" at once, and the fetched number arrives later through
            /// the setter, whose PropertyChanged lets bindings show it. Until that happens, each
            /// read starts another fetch.
            /// </summary>
            public string JournalNo
            {
                get
                {
                    if (_jvno == "0")
                    {
                        journalIDLoad(_jvno);
                    }
                    return _jvno;
                }
                set
                {
                    
                    if (_jvno == value) return;
                    _jvno = value;
                    OnPropertyChanged(nameof(JournalNo));
                }
            }
            /// <summary>
            /// Asks ZendeRixHelper for the next journal number, applies the configured prefix and
            /// suffix and stores the result. A blank answer leaves the number at "0". Nothing can
            /// await this method, so callers cannot tell when it finishes.
            /// </summary>
            async void journalIDLoad(string id)
            {
                if (id == "0" || String.IsNullOrWhiteSpace(id))
                {
                    string jornalNo = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.journal, false);
                    if (String.IsNullOrWhiteSpace(jornalNo)) { return; }
                    JournalNo = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.journal, jornalNo);
                }
            }
            public string NewJournalNo
            {
                get
                {
                    return _newjvno;
                }
                set
                {
                    
                    if (_newjvno == value) return;
                    _newjvno = value;
                    OnPropertyChanged(nameof(NewJournalNo));
                }
            }

            #region Journal

            public string Ac
            {
                get
                {
                    return _Ac;
                }
                set
                {
                    
                    if (_Ac == value) return;
                    _Ac = value;
                    OnPropertyChanged(nameof(Ac));
                }
            }
            public string SlNo
            {
                get
                {
                    return _SlNo;
                }
                set
                {
                    
                    if (_SlNo == value) return;
                    _SlNo = value;
                    OnPropertyChanged(nameof(SlNo));
                }
            }

            public string Memo
            {
                get
                {
                    return _Memo;
                }
                set
                {
                    
                    if (_Memo == value) return;
                    _Memo = value;
                    OnPropertyChanged(nameof(Memo));
                }
            }

            public double debit
            {
                get
                {
                    return _debit;
                }
                set
                {
                    
                    if (_debit == value) return;
                    // The stored value is rounded to four decimals, so 12.345678 becomes 12.3457;
                    // the equality check above compares the raw incoming value with the stored,
                    // already rounded one.
                    _debit = Math.Round(value, 4);

                    // A line holds either a debit or a credit. A non-zero debit clears an existing
                    // credit through the credit setter, which raises its own change. Example: with
                    // credit 50, setting debit 20 makes credit 0; inside that call the credit is
                    // now 0, so the debit is not cleared back.
                    if (_debit != 0 && _credit != 0) { credit = 0.0; }
                    OnPropertyChanged(nameof(debit));
                }
            }

            public double credit
            {
                get
                {
                    return _credit;
                }
                set
                {
                   
                    if (_credit == value) return;
                    _credit = Math.Round(value, 4);

                    // Mirrors the debit rule: a non-zero credit zeroes an existing debit, so
                    // setting both in turn keeps only the last non-zero one.
                    if (_credit != 0 && _debit != 0) { debit = 0.0; }
                    OnPropertyChanged(nameof(credit));
                }
            }
            /// <summary>
            /// Unlike debit and credit, Amount is stored unrounded and is not linked to either side
            /// here; load copies the side named by CreditOrDebit into it.
            /// </summary>
            public double Amount
            { 
                get
                {
                    return _Amount;
                }
                set
                {
                   
                    if (_Amount == value) return;
                    _Amount = value;
                    OnPropertyChanged(nameof(Amount));
                }
            }


            public string Costcentretxts
            { 
                get
                {
                    return _Costcentretxts;
                }
                set
                {
                   
                    if (_Costcentretxts == value) return;
                    _Costcentretxts = value;
                    OnPropertyChanged(nameof(Costcentretxts));
                }
            }

            /// <summary>
            /// Returns the shared cost-centre collection held in PelbevanPref, not data of this
            /// line, and Newtonsoft JSON leaves it out when the line is serialized.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public ObservableCollection<Costcentre> CostCenterList
            {
                get
                {
                    return PelbevanPref._CostCentreList.Data;
                }
            }
            public string naration
            {
                get
                {
                    return _naration;
                }
                set
                {
                    
                    if (_naration == value) return;
                    _naration = value;
                    OnPropertyChanged(nameof(naration));
                }
            }


            public string Reference
            {
                get
                {
                    return _reference;
                }
                set
                {
                    
                    if (_reference == value) return;
                    _reference = value;
                    OnPropertyChanged(nameof(Reference));
                }
            }
            public AccTransMoreDetails CosMored
            {
                get
                {
                    return _cos;
                }
                set
                {
                    
                    if (_cos == value) return;
                    _cos = value;
                    OnPropertyChanged(nameof(CosMored));
                }
            }
            #endregion Journal

            /// <summary>
            /// MemberwiseClone copies every field, including the PropertyChanged delegate, so
            /// handlers subscribed to the original also receive the copy's notifications. The
            /// copy's CosMored is then replaced with CosMored.ShallowCopy(), instead of keeping the
            /// reference MemberwiseClone carried over, and that assignment raises PropertyChanged
            /// with the copy as sender.
            /// </summary>
            public JournalDatas ShallowCopy()
            {
                JournalDatas cln = (JournalDatas)this.MemberwiseClone();
                cln.CosMored = this.CosMored.ShallowCopy();
                return cln;
            }
            /// <summary>
            /// Clears the entered values for the next entry but keeps JournalNo, JDate, narration,
            /// Reference, SlNo and cost-centre text. Debit is zeroed before credit, and neither
            /// setter touches the other when the value set is zero.
            /// </summary>
            public void DisposeEdit()
            {
                Particulars = "";
                ParticularsID = "";
                Ac = "";
                Memo = "";
                debit = 0;
                credit = 0;
                id = "";
                Amount = 0;
                CosMored.Dispose();
            }
            /// <summary>
            /// Same reset as DisposeEdit, plus JournalNo back to "0", so the next read of JournalNo
            /// asks for a fresh number. It only resets values and CosMored; nothing else is
            /// released.
            /// </summary>
            public void Dispose()
            {
                Particulars = "";
                ParticularsID = "";
                Ac = "";
                Memo = "";
                debit = 0;
                JournalNo = "0";
                credit = 0;
                id = "";
                Amount = 0;
                CosMored.Dispose();
            }
        }

        /// <summary>
        /// Collects loose journal lines and turns them into one JournalList entry per voucher for a
        /// report.
        /// </summary>
        public class JournalMainList : INotifyPropertyChanged
        {
            private ObservableCollection<JournalDatas>? _JournalList;
            private ObservableCollection<JournalList>? _JournalReportList;
            private SearchJournalReport? _searchJournal;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public JournalMainList()
            {
            }
            public ObservableCollection<JournalDatas> JournalList
            {
                // Both collections are created on first read, so callers never see null, and their
                // setters replace the collection without raising PropertyChanged.
                get => _JournalList ??= new ObservableCollection<JournalDatas>();
                set => _JournalList = value;
            }
            public ObservableCollection<JournalList> JournalReportList
            {
                get => _JournalReportList ??= new ObservableCollection<JournalList>();
                set => _JournalReportList = value;
            }



            #region search report
            /// <summary>
            /// The groups are rebuilt on every read and keyed by each line's JournalNo, so reading
            /// this may start a number fetch for any line still at "0".
            /// </summary>
            public IEnumerable<IGrouping<string, JournalDatas>> JournalFilter => JournalList.GroupBy(x => x.JournalNo);
            /// <summary>
            /// Builds one JournalList per group from the first line's number, date, memo and
            /// narration, with all lines of the group as its Data. Example: lines numbered J1, J1,
            /// J2 give two entries, J1 with two rows. A ParticularsID that is not an integer
            /// becomes 0. Entries are appended, so a second call without clearing JournalReportList
            /// adds the groups again.
            /// </summary>
            public void ViewJournalReport()
            {
                foreach (var item in JournalFilter.Select(temp => new
                {
                    JournalId = temp.First().JournalNo,
                    JournalList = temp.ToList(),
                    JournalDate = (temp.First().JDate),
                    JournalMemo = temp.First().Memo,
                    JournalNarration = temp.First().naration,
                    JournalParticular = temp.First().Particulars,
                    ParticularsID = int.TryParse(temp.First().ParticularsID, out var pid) ? pid : 0,

                }).ToList())
                {
                    JournalReportList?.Add(new JournalList()
                    {    jvno = item.JournalId,
                        Data = new ObservableCollection<JournalDatas>(item.JournalList),
                        Memo = item.JournalMemo,
                        Narations = item.JournalNarration,
                        Date = item.JournalDate,
                        ParticularsID = item.ParticularsID,
                        Id = item.JournalId.ToString()
                    });
                }
                // Both names are raised so bindings re-read the grouped view and the report list.
                OnPropertyChanged(nameof(JournalFilter));
                OnPropertyChanged(nameof(JournalReportList));
            }
            #endregion search report

            public SearchJournalReport SearchJournal
            {
                get
                {
                    // Created on first read, so the search settings are never null.
                    return _searchJournal ??= new SearchJournalReport();
                }
                set
                {
                    
                    if (_searchJournal == value) return;
                    _searchJournal = value;
                    OnPropertyChanged(nameof(SearchJournal));
                }
            }

            public void AddJournalList(JournalDatas SingleJournal)
            {
                // Stores a copy, so later changes to the passed object, such as the reset after an
                // entry is added, do not alter the stored line.
                this.JournalList?.Add(SingleJournal.ShallowCopy());
                OnPropertyChanged(nameof(JournalList));
            }
        }

        /// <summary>
        /// One voucher: its lines in Data, the line being edited in JournalDatas, header values and
        /// totals computed from Data.
        /// </summary>
        public class JournalList : INotifyPropertyChanged, IDisposable
        {
            private JournalDatas? _JournalDatas;
            private DateTime _Date = DateTime.Now;
            private string _id = "";
            private string _memo = "";
            private string _particular = "";
            private string _narations = "";
            private int _ParticularsID;
            private double _debit;
            private double _credit;
            private bool _disableJou;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Adding or removing lines does not refresh SumCredit, SumDebit and SumBalance by
            /// itself, so the methods that change Data raise those names.
            /// </summary>
            public ObservableCollection<JournalDatas> Data { get; set; } = new ObservableCollection<JournalDatas>();



            #region Properties
            public JournalDatas? JournalDatas
            {
                get
                {
                    // The getter creates a line when the field is empty, so it never returns null
                    // even after null is assigned, and the ?. uses on it below always reach a
                    // line.
                    return _JournalDatas ??= new JournalDatas();
                }
                set
                {
                    
                    if (_JournalDatas == value) return;
                    _JournalDatas = value;
                    OnPropertyChanged(nameof(JournalDatas));
                }
            }

            public DateTime Date
            {
                get
                {
                    return _Date;
                }
                set
                {
                    if (_Date == value) return;
                    _Date = value;
                    OnPropertyChanged(nameof(Date));
                }
            }

            public string Id
            {
                get
                {
                    return _id;
                }
                set
                {
                    if (_id == value) return;
                    _id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }

            public string Memo
            {
                get
                {
                    return _memo;
                }
                set
                {
                    if (_memo == value) return;
                    _memo = value;
                    OnPropertyChanged(nameof(Memo));
                }
            }

            public string Particular
            {
                get
                {
                    return _particular;
                }
                set
                {
                    if (_particular == value) return;
                    _particular = value;
                    OnPropertyChanged(nameof(Particular));
                }
            }

            public int ParticularsID
            {
                get
                {
                    return _ParticularsID;
                }
                set
                {
                    if (_ParticularsID == value) return;
                    _ParticularsID = value;
                    OnPropertyChanged(nameof(ParticularsID));
                }
            }

            public double Debit
            {
                get
                {
                    return _debit;
                }
                set
                {
                    if (_debit == value) return;
                    _debit = value;
                    OnPropertyChanged(nameof(Debit));
                }
            }

            public double Credit
            {
                get
                {
                    return _credit;
                }
                set
                {
                    if (_credit == value) return;
                    _credit = value;
                    OnPropertyChanged(nameof(Credit));
                }
            }

            public string Narations
            {
                get
                {
                    return _narations;
                }
                set
                {
                    if (_narations == value) return;
                    _narations = value;
                    OnPropertyChanged(nameof(Narations));
                }
            }

            public bool DisableJournal
            {
                get
                {
                    return _disableJou;
                }
                set
                {
                    if (_disableJou == value) return;
                    _disableJou = value;
                    OnPropertyChanged(nameof(DisableJournal));
                }
            }

            /// <summary>
            /// A public field starting at "1000"; writing it directly skips the change notification
            /// that the jvno property raises.
            /// </summary>
            public string _jvno = "1000";
            public string jvno
            {
                get
                {
                    return _jvno;
                }

                set
                {
                    
                    if (_jvno == value) return;
                    _jvno = value;
                    OnPropertyChanged(nameof(jvno));
                }
            }

            public double SumCredit
            {
                get
                {
                    // Sums are rounded to four decimals like the line setters, so floating-point
                    // remainders do not upset the balance check.
                    return Math.Round(Data.Sum(x => x.credit), 4);

                }
            }

            public double SumDebit
            {
                get
                {
                    return Math.Round(Data.Sum(x => x.debit), 4);
                }
            }

            public double SumBalance
            {

                get
                {
                    // AddJournl refuses to save unless this is exactly 0. Example: debits 0.1 and
                    // 0.2 sum to 0.30000000000000004 as doubles and round to 0.3, so against a
                    // credit of 0.3 the balance is 0.
                    return Math.Round(SumDebit - SumCredit, 4);
                }
            }

            #endregion Properties



            #region Async Methods
            /// <summary>
            /// For a voucher number other than "0" or blank, clears Data and reloads every stored
            /// line of that number; otherwise it calls NewJournNumber.
            /// </summary>
            public async Task load(string editidjv )
            {
                if (editidjv != "0" && !String.IsNullOrWhiteSpace(editidjv))
                {
                    Data?.Clear();
                    // Dates come back as day/month/year text. The credit-or-debit flag, reference,
                    // cost centres and journal reference are taken from the moredetails JSON
                    // column, with missing keys turned into empty strings. The number passes
                    // through SqlText before it is placed inside the quotes.
                    string sql = "select `id`,ParticulerId,DATE_FORMAT(Date,'%d/%m/%Y') as 'Date',`jvno`,`ac`,`Debit`,`Credit`,`Memo`,`Particuler`,`Narration`,"+
                        "COALESCE(moredetails->>'$.CreditOrDebit','') as 'CreditOrDebit',"+
                        "COALESCE(moredetails->>'$.Ref','') as 'ref',"+
                        "COALESCE(moredetails->>'$.centres','') as 'costcentr',"+
                        "COALESCE(moredetails->>'$.journalRef','') as 'journalRef'"+
                        " from journal where jvno = '" + SqlText(editidjv) + "'; ";
                    // One scratch line is filled for each row, copied into Data and then reset, so
                    // each stored row becomes a separate object.
                    JournalDatas k=new JournalDatas();

                    // Every column maps DBNull to an empty string, so the ?? fallbacks below only
                    // apply to a value that is null for some other reason.
                    await foreach (var row in cs.PelbeVanDb.MySQLStreamAsync(sql, r => new JournalLoadRow
                    {
                        Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                        ParticulerId = r["ParticulerId"] is DBNull ? "" : r["ParticulerId"].ToString(),
                        Date = r["Date"] is DBNull ? "" : r["Date"].ToString(),
                        Jvno = r["jvno"] is DBNull ? "" : r["jvno"].ToString(),
                        Ac = r["ac"] is DBNull ? "" : r["ac"].ToString(),
                        Debit = r["Debit"] is DBNull ? "" : r["Debit"].ToString(),
                        Credit = r["Credit"] is DBNull ? "" : r["Credit"].ToString(),
                        Memo = r["Memo"] is DBNull ? "" : r["Memo"].ToString(),
                        Particuler = r["Particuler"] is DBNull ? "" : r["Particuler"].ToString(),
                        Narration = r["Narration"] is DBNull ? "" : r["Narration"].ToString(),
                        CreditOrDebit = r["CreditOrDebit"] is DBNull ? "" : r["CreditOrDebit"].ToString(),
                        Ref = r["ref"] is DBNull ? "" : r["ref"].ToString(),
                        Costcentr = r["costcentr"] is DBNull ? "" : r["costcentr"].ToString(),
                        JournalRef = r["journalRef"] is DBNull ? "" : r["journalRef"].ToString()
                    }))
                    {
                        k.JournalNo = row.Jvno ?? "0";
                        k.naration = row.Narration ?? "";
                        k.Ac = row.Ac ?? "";
                        k.id = row.Id ?? "";
                        // The query formats Date as day/month/year, and it is read back with that
                        // same pattern regardless of the current culture.
                        k.JDate = DateTime.ParseExact(row.Date ?? "01/01/0001", "dd/MM/yyyy", CultureInfo.InvariantCulture);
                        // The header line takes each row's date in turn, so after the loop it
                        // holds the last row's date, which AddJournl later writes for every line.
                        JournalDatas.JDate = k.JDate;
                        k.CosMored.CreditOrDebit = row.CreditOrDebit ?? "";
                        // The amounts override the stored flag: a positive credit marks the line
                        // Credit, then a positive debit marks it Debit, so Debit wins when both
                        // are positive.
                        if (ZendeRixHelper.ToDouble(row.Credit ?? "0") > 0) { k.CosMored.CreditOrDebit = "Credit"; }
                if (ZendeRixHelper.ToDouble(row.Debit ?? "0") > 0) { k.CosMored.CreditOrDebit = "Debit"; }
                        // Credit is set before debit, and the debit setter clears a non-zero
                        // credit, so a row with both amounts loads as a debit only. Example: Debit
                        // 100 and Credit 40 give debit 100, credit 0 and Amount 100.
                        k.credit = ZendeRixHelper.ToDouble(row.Credit ?? "0");
                        k.debit = ZendeRixHelper.ToDouble(row.Debit ?? "0");
                                                // Any flag other than "Credit", including an empty
                                                // one, makes Amount take the debit.
                                                if (k.CosMored.CreditOrDebit == "Credit")
                        {
                            k.Amount = k.credit;
                        }
                        else
                        {
                            k.Amount = k.debit;
                        }

                        k.Memo = row.Memo ?? "";
                        k.Particulars = row.Particuler ?? "";
                        k.ParticularsID = row.ParticulerId ?? "";
                        k.CosMored.Ref = row.Ref ?? "";
                        k.CosMored.centres = row.Costcentr ?? "";
                        k.CosMored.journalRef = row.JournalRef ?? "";
                        // A copy goes into Data because k is reset right after by Dispose, which
                        // also sets its number back to "0"; the next row sets the number again
                        // first.
                        Data?.Add(k.ShallowCopy());
                        // Like the date, the voucher narration ends up as the last row's
                        // narration.
                        Narations = row.Narration ?? "";
                        k.Dispose();
                        // The totals are raised for every row so bound views follow the loading.
                        OnPropertyChanged(nameof(Data));
                        OnPropertyChanged(nameof(SumCredit));
                        OnPropertyChanged(nameof(SumDebit));
                        OnPropertyChanged(nameof(SumBalance));
                    }
                }
                else
                {
                    await NewJournNumber(editidjv);
                }
            }

            public JournalList ShallowCopy()
            {
                // MemberwiseClone makes the copy share the same Data collection and JournalDatas
                // line, and copies the PropertyChanged handlers.
                return (JournalList)this.MemberwiseClone();
            }

            private static string SqlText(string? value)
            {
                // Escapes special characters such as quotes with MySqlConnector's helper so the
                // value can sit inside a single-quoted SQL literal; null becomes an empty string.
                return value == null ? "" : MySqlConnector.MySqlHelper.EscapeString(value);
            }

            private async Task NewJournNumber(string editidjv)
            {
                // Acts only for a number that is neither "0" nor blank. The query takes the
                // highest jvno plus one, and COALESCE makes an empty table yield 1000 + 1 = 1001.
                if (editidjv != "0" && !String.IsNullOrWhiteSpace(editidjv))
                {
                     JournalDatas.JournalNo = await cs.PelbeVanDb.MySQLStringAsync("SELECT coalesce(max(jvno),1000)+1 FROM journal;");
                }
            }

            #endregion Async Methods
            #region Journal_Voucher

            /// <summary>
            /// Checks the voucher, writes all its lines in one SQL batch and, on success, moves
            /// ledger balances from the old lines to the new ones. It returns false when a check
            /// fails, when no number is obtained, when nothing is left to write or when the batch
            /// fails.
            /// </summary>
            public async Task<bool> AddJournl(bool isEditMode)
            {
                bool Success = false;
                List<string> JournalList = new List<string>();
                string sql = "";
                // Checks run in order: any lines, debits equal to credits, narration present, then
                // a ledger on every used line. The first failure alerts and returns false. The
                // narration check matches only the empty string, so a narration of spaces passes.
                if(!Data.Any()){
                        MessageBox2.GetService().Alert("list  is empty. Please enter journal", "", MessageType.Notification);
						return false;}
           if(SumBalance != 0) {
                        MessageBox2.GetService().Alert("credit and debit are not equal ", "", MessageType.Notification);
						return false;}
                if (Narations == ""){
                        MessageBox2.GetService().Alert("Narration  is empty. Please enter journal ", "", MessageType.Notification);
						return false; }
				// Pre-insert validation: any row with amount/memo/ref must have a selected Particular (ledger).

				foreach (JournalDatas x in Data)
                {       
                    // A line counts as used if it has an amount, a memo or a reference. Such a
                    // line without Particulars stops the save, while fully empty lines pass here
                    // and are dropped when the insert is built.
                    if ((x.debit > 0 || x.credit > 0 || !String.IsNullOrWhiteSpace(x.Memo) || !String.IsNullOrWhiteSpace(x.CosMored.Ref)) && String.IsNullOrWhiteSpace(x.Particulars)){
                        MessageBox2.GetService().Alert("Particular must be selected for all entered rows.", "", MessageType.Notification);
						return false;}

                }
                // The voucher number comes from the first line; in edit mode every line is then
                // given this number.
                var journalNo = Data.FirstOrDefault()?.JournalNo.ToString() ?? "";
                // The old lines must be read before the save, because the delete and insert below
                // replace every row under this number. Their amounts are needed afterwards to
                // reverse their balance effect. A new journal has no old lines.
                var _oldJournalBalLines = isEditMode && !string.IsNullOrEmpty(journalNo)
                    && journalNo != "0"
                    ? await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(journalNo)
                    : new List<(string Ledgerid, double Debit, double Credit, DateTime ActualDate)>();
            // Edit mode deletes every stored row of the number and re-inserts the current lines in
            // the same batch. The batch only runs after the inserts are built, so a failed check
            // below leaves the stored rows untouched.
            if (isEditMode)
            {
                sql="Delete from `journal` where jvno='"+SqlText(journalNo)+"';";
                foreach (JournalDatas x in Data)
                {
                    x.JournalNo = journalNo;
                }
            }
            else
            {
                 // A new voucher gets its number only now, at save time; a blank number ends the
                 // save with false and no alert.
                 string jornalNo = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.journal, true);
                    if (String.IsNullOrWhiteSpace(jornalNo)) { return false; }
                    
                    journalNo = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.journal, jornalNo);
                foreach (JournalDatas x in Data)
                {
                    x.JournalNo = journalNo;
                }

            }
            // Date,debit,credit,Memo ,Particuler,Narration,jvno, ac,ParticulerId,moredetails 
            sql += " INSERT INTO `journal` (`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`, `ac`, `ParticulerId`, `moredetails`) VALUES ";
                foreach (JournalDatas x in Data)
                {
                    // A line is inserted if it has a ledger name or a non-zero amount.
                    if (!String.IsNullOrWhiteSpace(x.Particulars) || x.debit != 0 || x.credit != 0)
                    {
                        var Particuler = SqlText(x.Particulars);
                        var  naration = SqlText(Narations);
                        var memo = SqlText(x.Memo);
                        // moredetails holds the line's CosMored, serialized with
                        // ZendeRixHelper.JsonSettings and passed through cs.PelbeVanDb.MEs before
                        // it is embedded.
                        var  moreDetails = cs.PelbeVanDb.MEs(
                            Newtonsoft.Json.JsonConvert.SerializeObject(x.CosMored, ZendeRixHelper.JsonSettings));
                        double credit = x.credit;
                        double debit = x.debit;
                        // Every line takes the header line's date as yyyy-MM-dd and the voucher's
                        // narration. Amounts use the invariant culture, so the decimal separator
                        // is a dot whatever the user's locale.
                        var line =  $" ('{JournalDatas.JDate.ToString("yyyy-MM-dd")}', '{debit.ToString(CultureInfo.InvariantCulture)}', '{credit.ToString(CultureInfo.InvariantCulture)}', '{memo}',\r\n" +
                                        $"                       '{Particuler}', '{naration}', '{SqlText(x.JournalNo)}', '{SqlText(x.Ac)}', '{SqlText(x.ParticularsID)}', '{moreDetails}') ";
                        JournalList.Add(line);
                    }
                }

                // Reached when every line was skipped by the filter above.
                if (!JournalList.Any())
                {
                    MessageBox2.GetService().Alert("No valid journal entries to save.", "", MessageType.Notification);
                    return false;
                }

                sql += string.Join(", ", JournalList) + "; ";
                
                // Only a successful batch sets the result; a failed one returns false without an
                // alert.
                if (await cs.PelbeVanDb.MySQLWorkAsync(sql))
                {
                    Success = true;
                    // Balances are adjusted by reversing the old lines with factor -1 and then
                    // applying the lines read back after the save with factor 1. Example: an edit
                    // that changes a ledger's debit from 100 to 120 removes 100 and adds 120. A
                    // new voucher has no old lines, so only the new lines are applied.
                    if (!string.IsNullOrEmpty(journalNo) && journalNo != "0")
                    {
                        await cs.PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                            _oldJournalBalLines.Select(x => (x.Ledgerid, x.Debit, x.Credit, x.ActualDate)), -1);
                        await cs.PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                            (await cs.PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(journalNo))
                            .Select(x => (x.Ledgerid, x.Debit, x.Credit, x.ActualDate)), 1);
                    }
                    
                }

   
return Success;
            }

			#endregion Journal_Voucher

			public void AddJounalSearchEntry(JournalDatas journalSingle)
            {
                // A null line is ignored. Otherwise a copy is added, so the caller's object can be
                // reset without changing the stored line; this method neither renumbers SlNo nor
                // refreshes the totals.
                if (journalSingle == null) return;
                Data.Add(journalSingle.ShallowCopy());
            }

            public void AddJournalEntry(bool IsEdit)
            {
				// The three checks compare with the empty string and zero exactly, so a ledger
				// name of spaces passes. In edit mode the header is cleared with DisposeEdit,
				// which keeps more of its values. In both modes the journal number read before the
				// reset is written back, so the voucher keeps its number.
				if (JournalDatas?.Particulars == "") { MessageBox2.GetService().Alert("Particular is required", "", MessageType.Notification); return; }
				if (JournalDatas?.CosMored.CreditOrDebit == "") { MessageBox2.GetService().Alert("DebitCredit is required", "", MessageType.Notification); return; }
				if (JournalDatas?.Amount == 0) { MessageBox2.GetService().Alert("Amount is required", "", MessageType.Notification); return; }

				AddJounalSearchEntry(JournalDatas?.ShallowCopy());
                OnPropertyChanged(nameof(SumCredit));
                OnPropertyChanged(nameof(SumDebit));
                OnPropertyChanged(nameof(SumBalance));
                // Reading JournalNo here may start a number fetch if it is still "0".
                var current = this.JournalDatas.JournalNo;
                if (!IsEdit)
                {
                    JournalDatas?.Dispose();
                }
                else
                {
                    this.JournalDatas.DisposeEdit();
                }
                this.JournalDatas.JournalNo = current;
                OnPropertyChanged("JournalNo");
            }
            public void EditJournal(JournalDatas journals)
            {
                // The chosen line is copied into the header for editing, and the original is
                // removed from Data by reference; AddJournalEntry later adds the edited copy at
                // the end of the list.
                this.JournalDatas = journals.ShallowCopy();
                Data.Remove(journals);
                OnPropertyChanged(nameof(Data));
                UpdateTotals();
            }
            public void UpdateTotals()
            {
                // Numbers the lines in list order from 1, for example "1", "2", "3" for three
                // lines, then refreshes the three totals; call it after any change that removes or
                // reorders lines.
                int counter = 1;
                foreach (var journals in Data)
                {
                    journals.SlNo = (counter++).ToString();
                }
                OnPropertyChanged(nameof(SumCredit));
                OnPropertyChanged(nameof(SumDebit));
                OnPropertyChanged(nameof(SumBalance));
            }
            public void Deletejournal(JournalDatas journals)
            {
                // Removes the line by reference, then renumbers the remaining lines and refreshes
                // the totals.
                Data.Remove(journals);
                OnPropertyChanged(nameof(Data));
                UpdateTotals();
            }

            public void Dispose()
            {
                // Only empties Data; the header line and the other values stay as they are.
                this.Data.Clear();
            }
        }
    }
}
