/*
 * Models a journal voucher editor backed by the MySQL `journal` table. JournalDatas is one journal
 * line and also the scratch entry the form edits. JournalList holds one voucher's lines in Data,
 * copies the entry into Data on add, validates the whole voucher, writes it as one DELETE/INSERT
 * statement and then adjusts account balances. The same class reads a saved voucher back row by
 * row. JournalMainList groups a flat list of lines by journal number to build report entries.
 * Every property setter returns early when the value is unchanged and raises PropertyChanged
 * otherwise, so views bound to these objects refresh on edits.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Messaging;
using ICSharpCode.SharpZipLib.Zip;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Models;


namespace ZendeRix.Models
{
    /// <summary>
    /// Serves only as an outer scope for the three nested journal classes and has no members of its
    /// own.
    /// </summary>
    public class JournalModels
    {
        /// <summary>
        /// A single journal line. The form also reuses one instance as its entry buffer, so Dispose
        /// and DisposeEdit reset fields instead of releasing anything, and the object stays usable
        /// afterwards.
        /// </summary>
        public class JournalDatas : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Starts at today's date. Neither reset method touches it, so the chosen date carries
            /// over from one entered line to the next.
            /// </summary>
            private DateTime _JDate = DateTime.Today;
            private string _Particulars = string.Empty;
            private string _ParticularsID = "";
            /// <summary>
            /// "0" means no journal number has been assigned yet. While the field holds "0", each
            /// read of JournalNo starts a fetch of the next number.
            /// </summary>
            private string _jvno = "0";
            private string _newjvno = "0";
            private string _Ac = "";
            private string _SlNo = "";
            private string _Memo = "";
            private string _Note = "";
            public string id { get; set; } = "";
            private string _Costcentretxts = "";
            private string _naration = "";
            private string _reference = "";
            public string PrintMethod { get; set; } = "document";
            /// <summary>
            /// Each line starts with its own details object. ShallowCopy replaces it on the clone,
            /// so stored lines do not share one with the entry buffer.
            /// </summary>
            private AccTransMoreDetails _cos = new AccTransMoreDetails();
      
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Every caller in this class passes nameof explicitly, so the CallerMemberName default
            /// is not relied on.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public DateTime JDate
            {
                get
                {
                    return _JDate;
                }

                set
                {
                    if (_JDate == value)
                    {
                        return;
                    }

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
                    if (_Particulars == value)
                    {
                        return;
                    }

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
                    if (_ParticularsID == value)
                    {
                        return;
                    }

                    _ParticularsID = value;
                    OnPropertyChanged(nameof(ParticularsID));
                }
            }

            /// <summary>
            /// Reading the number while it is "0" starts journalIDLoad without waiting for it. The
            /// first read therefore returns "0", and bound views update once the fetched number
            /// arrives through the setter.
            /// </summary>
            public string JournalNo
            {
                get {
                    if (_jvno == "0")
                    {
                        journalIDLoad(_jvno);
                    }
                    return _jvno;
                }
                set
                {
                    if (_jvno == value)
                    {
                        return;
                    }

                    _jvno = value;
                    OnPropertyChanged(nameof(JournalNo));
                }
            }

            /// <summary>
            /// Runs unawaited from the getter. An empty reply leaves the number at "0", so the next
            /// read tries again. A number set while it waits (the one a save reserves) is kept.
            /// </summary>
            private async void journalIDLoad(string id)
            {
                if (id == "0" || string.IsNullOrWhiteSpace(id))
                {
                    // Passes only the voucher mode. AddJournl passes an extra true flag when it
                    // takes the number it actually saves under.
                    var next = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.journal);
                    if (string.IsNullOrWhiteSpace(next) || _jvno != id) return;
                    // Stores the number with its configured prefix and suffix applied, so
                    // JournalNo always holds the display form. Assigning through the property
                    // raises the change notification.
                    JournalNo= ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.journal, next);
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
                    if (_newjvno == value)
                    {
                        return;
                    }

                    _newjvno = value;
                    OnPropertyChanged(nameof(NewJournalNo));
                }
            }
            public string Ac
            {
                get
                {
                    return _Ac;
                }

                set
                {
                    if (_Ac == value)
                    {
                        return;
                    }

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
                    if (_SlNo == value)
                    {
                        return;
                    }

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
                    if (_Memo == value)
                    {
                        return;
                    }

                    _Memo = value;
                    OnPropertyChanged(nameof(Memo));
                }
            }
            public string Note
            {
                // Falls back to Memo while no note is set. For example, with _Note "" and _Memo
                // "Rent", Note returns "Rent", so lines that only carry a memo still show text.
                get => string.IsNullOrEmpty(_Note) ? _Memo : _Note;

                set
                {
                    if (_Note == value) return;
                    _Note = value;
                    _Memo = value;           // keep Memo in sync — Memo is what gets saved as persistence fallback
                    // Copies the note into the details object as well, so the JSON that AddJournl
                    // stores in `moredetails` carries it.
                    if (CosMored != null) CosMored.Note = value;
                    OnPropertyChanged(nameof(Note));
                    // _Memo was written directly rather than through the Memo setter, so its
                    // notification has to be raised here by hand.
                    OnPropertyChanged(nameof(Memo));
                }
            }

            private double _debit;
            /// <summary>
            /// Stored rounded to four decimal places. For example, 10.123456 is kept as 10.1235.
            /// </summary>
            public double debit
            {
                get
                {
                    return _debit;
                }

                set
                {
                    if (_debit == value)
                    {
                        return;
                    }

                    _debit = Math.Round(value, 4);
                    // A line holds either a debit or a credit, never both. With credit 50, setting
                    // debit 20 clears credit to 0 through its own setter. That nested call sees
                    // _credit already 0, so it does not bounce back.
                    if (_debit != 0 && _credit != 0)
                    {
                        credit = 0;
                    }

                    OnPropertyChanged(nameof(debit));
                }
            }
            private double _credit;
            public double credit
            {
                get
                {
                    return _credit;
                }

                set
                {
                    if (_credit == value)
                    {
                        return;
                    }

                    // Same rounding and the same one-side rule as debit, mirrored.
                    _credit = Math.Round(value, 4);
                    if (_credit != 0 && _debit != 0)
                    {
                        debit = 0;
                    }

                    OnPropertyChanged(nameof(credit));
                }
            }
            private double _Amount;
            /// <summary>
            /// Unlike debit and credit, Amount is not rounded and is not linked to them here. load
            /// fills it from whichever side the row uses, and AddJournalEntry requires it to be
            /// nonzero.
            /// </summary>
            public double Amount
            {
                get
                {
                    return _Amount;
                }

                set
                {
                    if (_Amount == value)
                    {
                        return;
                    }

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
                    if (_Costcentretxts == value)
                    {
                        return;
                    }

                    _Costcentretxts = value;
                    OnPropertyChanged(nameof(Costcentretxts));
                }
            }

            /// <summary>
            /// Returns the application-wide cost centre list rather than a per-line list.
            /// JsonIgnore keeps it out of any serialized form of the line.
            /// </summary>
            [JsonIgnore]
            public ObservableCollection<Costcentre> CostCenterList => PelbevanPref._CostCentreList.Data;

            public string naration
            {
                get
                {
                    return _naration;
                }

                set
                {
                    if (_naration == value)
                    {
                        return;
                    }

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
                    if (_reference == value)
                    {
                        return;
                    }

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
                    // Compares references, so assigning a different object with equal contents
                    // still replaces the details and notifies.
                    if (_cos == value)
                    {
                        return;
                    }
                    _cos = value;
                    OnPropertyChanged(nameof(CosMored));
                }
            }
            /// <summary>
            /// MemberwiseClone copies every field, including the event's subscriber list, so
            /// handlers attached to the source also hear changes made on the clone.
            /// </summary>
            public JournalDatas ShallowCopy()
            {
                var clone = (JournalDatas)MemberwiseClone();
                // Without this line the clone and the source would hold the same details object. A
                // later CosMored.Dispose in the entry buffer's reset would then reach the copy
                // already stored in Data.
                clone.CosMored = CosMored.ShallowCopy();
                return clone;
            }
            /// <summary>
            /// Used after adding a line while editing a voucher. Unlike Dispose, it also clears
            /// Note and leaves JournalNo alone. Date, narration, reference and cost centre text
            /// survive both resets.
            /// </summary>
            public void DisposeEdit()
            {
                Particulars = "";
                ParticularsID = "";
                Ac = "";
                Memo = "";
                Note = "";
                debit = 0;
                credit = 0;
                id = "";
                Amount = 0;
                CosMored.Dispose();
            }
            /// <summary>
            /// Used after adding a line to a new voucher and between rows in load. It does not
            /// clear _Note, which load overwrites for each row.
            /// </summary>
            public void Dispose()
            {
                Particulars =   "";
                ParticularsID = "";
                Ac = "";
                Memo = "";
           
                debit   = 0;
                // Puts the number back to the unassigned sentinel, so the next read of the
                // JournalNo getter starts a new fetch.
                JournalNo =  "0";
                credit  = 0;
                id = "";
                Amount = 0;

                CosMored.Dispose();
            }
        

            public JournalDatas()
            {
            }
}
        /// <summary>
        /// Holds a flat list of journal lines, a report list of whole vouchers built from them, and
        /// the search criteria.
        /// </summary>
        public class JournalMainList : INotifyPropertyChanged
        {
            private ObservableCollection<JournalDatas>  _JournalList;
            private ObservableCollection<JournalList> _JournalReportList;

            public ObservableCollection<JournalDatas> JournalList
            {
                // Created on first read, so the getter never returns null. Assigning null only
                // makes the next read create a fresh empty list.
                get { return _JournalList ?? (_JournalList = new ObservableCollection<JournalDatas>()); }
                set { _JournalList = value; }
            }
            public ObservableCollection<JournalList> JournalReportList
            {
                get { return _JournalReportList ?? (_JournalReportList = new ObservableCollection<JournalList>()); }
                set { _JournalReportList = value; }
            }
            /// <summary>
            /// Re-evaluated on every enumeration because GroupBy is deferred. Grouping reads each
            /// line's JournalNo, which starts a number fetch for any line still at "0".
            /// </summary>
            public IEnumerable<IGrouping<string, JournalDatas>> JournalFilter
            {
                get => this.JournalList.GroupBy(x => x.JournalNo);
            }

            /// <summary>
            /// Appends one JournalList per journal number without clearing the report list first,
            /// so each call adds the groups again. Header fields come from the first line of each
            /// group. A non-numeric ParticularsID becomes 0, for example "12" gives 12 and "" gives
            /// 0.
            /// </summary>
            public void ViewJournalReport()
            {
                foreach (var temp in JournalFilter.Select(temp => new
                {
                    Key = temp.First().JournalNo,
                    Value = temp.ToList(),
                    Key1 = temp.First().JDate,
                    Memo = temp.First().Memo,
                    Narations = temp.First().naration,
                    Particular = temp.First().Particulars,
                    ParticularsID = int.TryParse(temp.First().ParticularsID, out var id) ? id : 0


                }))
                    JournalReportList?.Add(new JournalList
                    {
                        jvno = temp.Key,
                        Data = new ObservableCollection<JournalModels.JournalDatas>(temp.Value),
                        Memo = temp.Memo,
                        Narations = temp.Narations,
                        Date = temp.Key1,
                        ParticularsID = temp.ParticularsID,
                        Id = temp.Key.ToString()
                    });
                OnPropertyChanged(nameof(JournalFilter));
                OnPropertyChanged(nameof(JournalReportList));
                
            }

            private SearchJournalReport _searchJournal;

            public SearchJournalReport SearchJournal
            {
                get
                {
                    return _searchJournal ?? (_searchJournal = new SearchJournalReport());
                }

                set
                {
                    if (_searchJournal == value)
                    {
                        return;
                    }

                    _searchJournal = value;
                    OnPropertyChanged(nameof(SearchJournal));
                }
            }

            public void AddJournalList(JournalDatas SingleJournal)
            {
               
                    // Stores a copy, so later edits to the instance passed in do not change the
                    // stored line.
                    JournalList?.Add(SingleJournal.ShallowCopy());
                OnPropertyChanged(nameof(JournalList));

            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        

            public JournalMainList()
            {
            }
}
        /// <summary>
        /// One voucher. Data holds its lines, JournalDatas is the entry line bound to the form, and
        /// Memo, Narations and Date are header values applied to every saved row. Debit and Credit
        /// are separate from the computed SumDebit and SumCredit.
        /// </summary>
        public class JournalList : INotifyPropertyChanged, IDisposable
        {
            public ObservableCollection<JournalDatas> Data { get; set; } = new ObservableCollection<JournalDatas>();
            private JournalDatas _JournalDatas;
            private DateTime _Date = System.DateTime.Now;
            private string _id = "";
            private string _memo = "";
            private string _particular = "";
            private int _ParticularsID;
            private string _narations = "";
            /// <summary>
            /// Backs the jvno property. This is independent of the JournalNo carried by each line,
            /// which is what AddJournl actually saves.
            /// </summary>
            public string _jvno = "1000";
            private double _debit;
            private double _credit;
            private bool _disableJou;

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public JournalDatas JournalDatas
            {
                get
                {
                    // Created on first read, so the ?. checks on JournalDatas elsewhere always
                    // find an instance.
                    return _JournalDatas ?? (_JournalDatas = new JournalDatas());
                }

                set
                {
                    if (_JournalDatas == value)
                    {
                        return;
                    }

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
                    if (_Date == value)
                    {
                        return;
                    }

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
                    if (_id == value)
                    {
                        return;
                    }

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
                    if (_memo == value)
                    {
                        return;
                    }

                    _memo = value;
                    // Uses the field instead of the getter, so setting the header memo never
                    // creates an entry line. It only updates one that already exists.
                    if (_JournalDatas!=null)
                    {
                        _JournalDatas.Memo = value;
                    }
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
                    if (_particular == value)
                    {
                        return;
                    }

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
                    if (_ParticularsID == value)
                    {
                        return;
                    }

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
                    if (_debit == value)
                    {
                        return;
                    }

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
                    if (_credit == value)
                    {
                        return;
                    }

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
                    if (_narations == value)
                    {
                        return;
                    }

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
                    if (_disableJou == value)
                    {
                        return;
                    }

                    _disableJou = value;
                    OnPropertyChanged(nameof(DisableJournal));
                }
            }
            
            public void AddJounalSearchEntry(JournalDatas journalSingle)
    {
            // A null line is ignored. Otherwise a copy is stored, so the entry buffer can be reset
            // without touching the stored line.
            if (journalSingle == null) return;
            
            Data.Add(journalSingle.ShallowCopy());
    }
            public void AddJournalEntry(bool IsEdit)
            { 
                // Only an exactly empty name is rejected, so whitespace passes here. AddJournl
                // later blocks rows whose account ID is missing. The checks run in order, and the
                // first failure alerts and stops.
                if (JournalDatas?.Particulars=="")
                {
                    MessageBox2.GetService().Alert("Particular is required");
                    return;
                }
                if (JournalDatas?.CosMored.CreditOrDebit == "")
                {
                    MessageBox2.GetService().Alert("DebitCredit is required");
                    return;
                }
                if (JournalDatas?.Amount == 0)
                {
                    MessageBox2.GetService().Alert("Amount is required");
                    return;
                }
                // Stores a copy of the entry line. The totals are computed properties, so their
                // change is announced by hand on the next lines.
                AddJounalSearchEntry(JournalDatas?.ShallowCopy());

                OnPropertyChanged(nameof(SumCredit));
                OnPropertyChanged(nameof(SumDebit));
                OnPropertyChanged(nameof(SumBalance));
                // The reset below sets JournalNo to "0", so the number is saved first and restored
                // afterwards. The next entry then keeps the same voucher number. If a bound view
                // reads "0" in between and starts a fetch, journalIDLoad drops that result because
                // _jvno no longer equals "0".
                var oldJvno = JournalDatas.JournalNo;
                if (!IsEdit)
                {
                    JournalDatas?.Dispose();
                } else
                {
                    JournalDatas.DisposeEdit();
                }
                JournalDatas.JournalNo =oldJvno;
                // nameof yields "JournalNo", and the event is raised on this JournalList rather
                // than on the line.
                OnPropertyChanged(nameof(JournalDatas.JournalNo));
            }
            /// <summary>
            /// Moves a stored line back into the entry form. The form edits a copy, and the
            /// original is removed by reference, so the argument must be the very instance held in
            /// Data.
            /// </summary>
            public void EditJournal(JournalDatas journals)
            {
                 JournalDatas =  journals.ShallowCopy();
                Data.Remove(journals);
                OnPropertyChanged(nameof(Data));
                UpdateTotals();

            }
            /// <summary>
            /// Renumbers SlNo from 1 in Data order, so three lines get "1", "2" and "3". It also
            /// announces the computed totals.
            /// </summary>
            public void UpdateTotals()
            {
                 var counter = 1;
                foreach (var d in Data)
                    d.SlNo = (counter++).ToString();
                OnPropertyChanged(nameof(SumCredit));
                OnPropertyChanged(nameof(SumDebit));
                OnPropertyChanged(nameof(SumBalance));
            }
            public void Deletejournal(JournalDatas journals)
            {

                Data.Remove(journals);

                OnPropertyChanged(nameof(Data));
                UpdateTotals();
            }
            /// <summary>
            /// Returns true only when the SQL statement succeeds. The header and every line are
            /// validated first, and any failure alerts and returns false before the database is
            /// touched.
            /// </summary>
            public async Task<bool> AddJournl(bool isEditMode)
            {
                var Success = false;
                var JournalList = new List<string>();
                var sql = "";
              
                    if (!Data.Any())
                {
                    MessageBox2.GetService().Alert("list  is empty. Please enter journal");
                    return false;
                }
                // Compares the totals rounded to four places. For example, one debit of 150
                // against credits of 100 and 50 gives 0 and passes.
                if (SumBalance != 0)
                    {
                    MessageBox2.GetService().Alert("credit and debit are not equal ");
                    return false;
                }
                if (Narations == "")
                {
                    MessageBox2.GetService().Alert("Narration  is empty. Please enter journal ");
                    return false;
                }
                // Each row that has an amount or any text must carry an account ID. The alert
                // reports the 1-based row position.
                for (int di = 0; di < Data.Count; di++)
                {
                    var line = Data[di];
                    bool hasAmount = line.debit > 0 || line.credit > 0;
                    bool hasText = !string.IsNullOrWhiteSpace(line.Particulars)
                                                         || !string.IsNullOrWhiteSpace(line.Memo)
                                                         || !string.IsNullOrWhiteSpace(line.CosMored.Ref);
                    // This is a subset of hasText. It only chooses which of the two alert messages
                    // is shown.
                    bool typedButNotSelected = !string.IsNullOrWhiteSpace(line.Particulars);

                    // Block save if line has any content but no valid account ID
                    if ((hasAmount || hasText || typedButNotSelected)
                        && string.IsNullOrWhiteSpace(line.ParticularsID))
                    {
                        MessageBox2.GetService().Alert(
                            typedButNotSelected
                                ? $"Please select account from dropdown.\nRow {di + 1}: \"{line.Particulars.Trim()}\" was typed but not selected from the Particular dropdown."
                                : $"Please select account from dropdown.\nRow {di + 1} has an amount but no account."
                        );
                        return false;
                    }
                }

                // All lines share one number after the assignment below, so the first line's value
                // stands for the voucher. Reading it goes through the getter, which starts a fetch
                // if it is still "0".
                var journalNo = Data.FirstOrDefault()?.JournalNo.ToString() ?? "";

                // Fetch old lines BEFORE delete so we can apply delta after save
                var _oldJournalBalLines = isEditMode && !string.IsNullOrEmpty(journalNo) && journalNo != "0"
                    ? await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(journalNo)
                    : new List<(string AccId, double Debit, double Credit, DateTime RowDate)>();

                if (isEditMode)
                {
                    // In edit mode the old rows are deleted and the lines are re-inserted under
                    // the same number. The DELETE and INSERT are sent together in a single
                    // MySQLWorkAsync call.
                    sql = "Delete from `journal` where jvno='" + PelbeVanDb.MEs(journalNo) + "';";
                    foreach (var task in Data)
                    {
                        task.JournalNo = journalNo;
                    }
                } else
                {
                    // A new voucher takes its number only at save time. An empty reply aborts the
                    // save with nothing written.
                    var inv = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.journal, true);
                    if (string.IsNullOrWhiteSpace(inv)) return false;
                    journalNo = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.journal, inv);
                    foreach (var task in Data)
                    {
                        task.JournalNo = journalNo;
                    }
                }
               
                // All rows go into one multi-row INSERT built from the value tuples collected
                // below.
                sql += " INSERT INTO `journal` (`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`, `ac`, `ParticulerId`, `moredetails`) VALUES ";
                
                foreach (var task in Data)
                {
                    // Rows with no account name and both amounts at zero are skipped, so a blank
                    // trailing row is not saved.
                    if (!string.IsNullOrWhiteSpace(task.Particulars) || task.debit != 0 || task.credit != 0)
                    {
                        var Particulers = PelbeVanDb.MEs(task.Particulars ?? "");
                        var Narration = PelbeVanDb.MEs(Narations ?? "");
                        var Memo1Value = !string.IsNullOrWhiteSpace(task.Note) ? task.Note : task.Memo;
                        // The header memo wins, then the entry line's memo, then the row's own
                        // note. For example, with both header and entry memo empty and the row
                        // note "Fuel", the row is saved with "Fuel".
                        var MemoParam = PelbeVanDb.MEs((!string.IsNullOrWhiteSpace(Memo) ? Memo : (!string.IsNullOrWhiteSpace(JournalDatas?.Memo) ? JournalDatas.Memo : Memo1Value)) ?? "");
                        // This writes the note into the stored line's details before serializing
                        // them, so `moredetails` carries it. It also changes the line held in
                        // Data.
                        task.CosMored.Note = Memo1Value;
                        string MorDet = PelbeVanDb.MEs(JsonConvert.SerializeObject(task.CosMored, ZendeRixHelper.JsonSettings));
                        var Credit = task.credit;
                        var Debit  = task.debit;
                        // Every row takes the entry line's date, so all lines of a voucher are
                        // saved under one date.
                        var Date = JournalDatas.JDate.ToString("yyyy-MM-dd");
                        // Amounts are formatted with the invariant culture, so the decimal
                        // separator is "." whatever the machine's locale.
                        var valuesRow = $@" ('{Date}', '{Debit.ToString(CultureInfo.InvariantCulture)}', '{Credit.ToString(CultureInfo.InvariantCulture)}', '{MemoParam}',
                       '{Particulers}', '{Narration}', '{PelbeVanDb.MEs(task.JournalNo)}', '{PelbeVanDb.MEs(task.Ac)}', '{PelbeVanDb.MEs(task.ParticularsID)}', '{MorDet}') ";
                        JournalList.Add(valuesRow);
                    }
                }
                // Reached when every row was skipped as blank. In that case nothing is sent.
                if (!JournalList.Any())
                {
                    MessageBox2.GetService().Alert("No valid journal entries to save.");
                    return false;
                }
                sql += string.Join(", ", JournalList) + "; ";

                if ((await PelbeVanDb.MySQLWorkAsync(sql)))
                {

                    Success = true;

                    // Delta: subtract old snapshot, add new snapshot
                    if (!string.IsNullOrEmpty(journalNo) && journalNo != "0")
                    {
                        // Subtract old lines effect
                        await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                            _oldJournalBalLines.Select(x => (x.AccId, x.Debit, x.Credit, x.RowDate)), -1);
                        // Add new lines effect
                        var newJournalBalLines = await PelbeVanAccountBalanceHelper.FetchJournalLinesByJvnoAsync(journalNo);
                        await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(
                            newJournalBalLines.Select(x => (x.AccId, x.Debit, x.Credit, x.RowDate)), 1);
                    }
                       
                }
                return Success;
            }
            public string jvno   
            {
                get
                {
                    return _jvno;
                }

                set
                {
                    if (_jvno == value)
                    {
                        return;
                    }

                    _jvno = value;
                    OnPropertyChanged(nameof(jvno));
                }
            }
            
            /// <summary>
            /// These totals are recomputed from Data on each read and rounded to four places.
            /// Because they are computed, code that changes Data must raise their notifications
            /// itself.
            /// </summary>
            public double SumCredit => Math.Round(Data.Sum(x => x.credit), 4);
            public double SumDebit => Math.Round(Data.Sum(x => x.debit), 4);
            public double SumBalance => Math.Round(SumDebit - SumCredit, 4);

            /// <summary>
            /// Returns "" for database NULLs, so the `??` fallbacks in load never trigger on values
            /// read this way.
            /// </summary>
            private static string ReadString(MySqlDataReader reader, string column)
            {
                return reader[column] is DBNull ? "" : reader[column].ToString();
            }

            /// <summary>
            /// A real voucher number loads its rows. "0" or a blank value takes the new-number path
            /// instead. Data is cleared first, so loading replaces the current lines rather than
            /// adding to them.
            /// </summary>
            public async Task load(string editidjv)
            {
                if (editidjv != "0" && !string.IsNullOrWhiteSpace(editidjv))
                {
                    Data?.Clear();
                    // DATE_FORMAT returns the date as day/month/year, matching the ParseExact
                    // pattern below. The ->> operators pull fields out of the `moredetails` JSON,
                    // and COALESCE turns missing ones into "".
                    var bldg = "select `id`,ParticulerId,DATE_FORMAT(Date,'%d/%m/%Y') as 'Date',`jvno`,`ac`,`Debit`,`Credit`,`Memo`,`Particuler`,`Narration`,COALESCE(moredetails->>'$.CreditOrDebit','') as 'CreditOrDebit',COALESCE(moredetails->>'$.Ref','') as 'ref',COALESCE(moredetails->>'$.centres','') as 'costcentr',COALESCE(moredetails->>'$.journalRef','') as 'journalRef',COALESCE(moredetails->>'$.Note','') as 'note' from journal where jvno='"+PelbeVanDb.MEs(editidjv)+"'; ";
                   var journalLine = new JournalDatas();
                    await foreach (var row in PelbeVanDb.MySQLStreamAsync(bldg, reader => new JournalLoadRow
                    {
                        Id = ReadString(reader, "id"),
                        ParticulerId = ReadString(reader, "ParticulerId"),
                        Date = ReadString(reader, "Date"),
                        Jvno = ReadString(reader, "jvno"),
                        Ac = ReadString(reader, "ac"),
                        Debit = ReadString(reader, "Debit"),
                        Credit = ReadString(reader, "Credit"),
                        Memo = ReadString(reader, "Memo"),
                        Note = ReadString(reader, "note"),
                        Particuler = ReadString(reader, "Particuler"),
                        Narration = ReadString(reader, "Narration"),
                        CreditOrDebit = ReadString(reader, "CreditOrDebit"),
                        Ref = ReadString(reader, "ref"),
                        Costcentr = ReadString(reader, "costcentr"),
                        JournalRef = ReadString(reader, "journalRef")

                    }))
                    {
                        journalLine.JournalNo = row.Jvno ?? "0";
                        journalLine.naration = row.Narration ?? "";
                        journalLine.Ac = row.Ac ?? "";
                        journalLine.id = row.Id ?? "";
                        journalLine.JDate = DateTime.ParseExact(row.Date ?? "01/01/0001", "dd/MM/yyyy", CultureInfo.InvariantCulture);
                        // The header date is overwritten on each row, so the last row read decides
                        // it.
                        JournalDatas.JDate = journalLine.JDate;
                        // The stored side is taken from the JSON but then overridden by the
                        // amounts. Debit is checked last, so a row with both amounts positive ends
                        // up as "Debit". For example, Credit "0" with Debit "250" gives "Debit".
                        journalLine.CosMored.CreditOrDebit = row.CreditOrDebit ?? "";
                            if ((row.Credit ?? "0").ToDouble() > 0)
                            {
                                journalLine.CosMored.CreditOrDebit = "Credit";
                            }
                            if ((row.Debit ?? "0").ToDouble() > 0)
                            {
                                journalLine.CosMored.CreditOrDebit = "Debit";
                            }
                        // Credit is set before debit. If a row has both amounts nonzero, the debit
                        // setter clears credit again, so only the debit survives.
                        journalLine.credit = (row.Credit ?? "0").ToDouble();
                        journalLine.debit = (row.Debit ?? "0").ToDouble();
                        if (journalLine.CosMored.CreditOrDebit=="Credit")
                        {
                            journalLine.Amount = journalLine.credit;
                        }else
                        {
                            journalLine.Amount = journalLine.debit;
                        }
                        // The note comes from the JSON when present and otherwise from the Memo
                        // column. Memo is then set to match it.
                        journalLine.Note = string.IsNullOrEmpty(row.Note) ? (row.Memo ?? "") : row.Note;
                        journalLine.Memo = journalLine.Note;
                        journalLine.Particulars = row.Particuler ?? "";
                        journalLine.ParticularsID = row.ParticulerId ?? "";
                        // ParticulerId may be empty — resolve from name
                        if (string.IsNullOrWhiteSpace(journalLine.ParticularsID) && !string.IsNullOrWhiteSpace(journalLine.Particulars))
                        {
                            // Matches the account name trimmed and case-insensitively. Take(2) is
                            // enough to tell a unique match from an ambiguous one. Only exactly
                            // one match fills the ID, and with zero or two matches AddJournl will
                            // refuse to save that row.
                            var found = AccountsModel._allAccList._usersList
                                .Where(a => string.Equals(a.Name?.Trim(), journalLine.Particulars.Trim(), StringComparison.OrdinalIgnoreCase))
                                .Take(2).ToList();
                            if (found.Count == 1)
                                journalLine.ParticularsID = found[0].id ?? "";
                        }
                        journalLine.CosMored.Ref = row.Ref ?? "";
                        journalLine.CosMored.Note = journalLine.Note;
                        journalLine.CosMored.centres = row.Costcentr ?? "";
                        journalLine.CosMored.journalRef = row.JournalRef ?? "";
                        Data?.Add(journalLine.ShallowCopy());
                        // The header narration and memo are overwritten per row, so the last row's
                        // values remain.
                        Narations = row.Narration ?? "";
                        Memo = row.Memo ?? "";
                        if (JournalDatas != null)
                        {
                            JournalDatas.Memo = Memo;
                        }
                        // journalLine is reused for every row. The copy already added to Data keeps this
                        // row's values, and Dispose resets the shared instance before the next row
                        // fills it. Setting JournalNo to "0" here fetches nothing, because only
                        // the getter does that.
                        journalLine.Dispose();
                      
                        // The totals are raised after each row, so bound views refresh as the
                        // lines stream in.
                        OnPropertyChanged(nameof(Data));
                        OnPropertyChanged(nameof(SumCredit));
                        OnPropertyChanged(nameof(SumDebit));
                        OnPropertyChanged(nameof(SumBalance));

                    }
                } else
                {
               await NewJournNumber(editidjv);
             
                }
                
            }
            /// <summary>
            /// MemberwiseClone copies references, so the copy shares this voucher's Data collection
            /// and its entry line.
            /// </summary>
            public JournalList ShallowCopy()
            {
                return (JournalList)this.MemberwiseClone();
            }
            /// <summary>
            /// Only acts when the number is neither "0" nor blank. It then previews the next number
            /// from a max-plus-one query, which returns 1001 on an empty table, and stores it on
            /// the entry line through its field.
            /// </summary>
            private async Task NewJournNumber(string editidjv)
            {
                if (editidjv != "0" && !string.IsNullOrWhiteSpace(editidjv))
                {
                    var target = _JournalDatas;
                    var n = await PelbeVanBaseLanes.PreviewDocNoAsync(VoucherRefMode.journal, "SELECT coalesce(max(jvno),1000)+1 FROM journal;");
                    target.JournalNo = n;
                }

            }
            /// <summary>
            /// Clears only the lines. Header values and the entry line are left as they are.
            /// </summary>
            public void Dispose()
            {
                Data.Clear();
            }
        

            /// <summary>
            /// Escapes the value with MySqlConnector's EscapeString and turns null into "".
            /// </summary>
            private static string SqlText(string? value)
            {
                return value == null ? "" : MySqlConnector.MySqlHelper.EscapeString(value);
            }
}
    }
}
