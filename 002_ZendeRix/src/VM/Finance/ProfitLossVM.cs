/*
 * Holds the profit and loss screen's state: the period, option flags and four row lists (direct
 * and indirect expense and income) that are refilled from PL's loaded blocks. A handler set up in
 * the constructor waits for PL's indirect income change, rebuilds all four lists through Fill,
 * then raises a change for PL itself. Each list can also be read grouped by its rows' Group, which
 * is computed afresh on every read.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Runtime.CompilerServices;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    public class ProfitLossVM : INotifyPropertyChanged
    {
        public LargeQueryModel PL { get; set; } = new LargeQueryModel();
        /// <summary>
        /// When PL's profit and loss load has built its blocks (the indirect income block is
        /// announced last), the four lists take their rows, each with its side's amount, and the
        /// totals bound through PL are read again.
        /// </summary>
        public ProfitLossVM()
        {
            PL.PropertyChanged += (_, e) =>
            {
                // Every other property PL announces is ignored, so the four lists are rebuilt once
                // per load, on this one change only.
                if (e.PropertyName != nameof(LargeQueryModel.PLIndirectIncomeGrouped)) return;
                // The flag given to Fill picks which side of the row SideValue reads: false for
                // both expense lists, true for both income lists.
                Fill(ExpenseDirectCollection, PL.PLDirectExpense, false);
                Fill(IncomeDirectCollection, PL.PLDirectIncome, true);
                Fill(ExpenseIndirectCollection, PL.PLIndirectExpense, false);
                Fill(IncomeIndirectCollection, PL.PLIndirectIncome, true);
                OnPropertyChanged(nameof(PL));
            };
        }
        /// <summary>
        /// Replaces the list's contents with one ProfitOrLoss per row, in row order. ID comes from
        /// AccID, Group from MainGroup, and Amount from SideValue given a one-row array, so each
        /// amount is that row's side value alone. Clearing first means a second load replaces the
        /// old rows instead of adding to them.
        /// </summary>
        private static void Fill(ObservableCollection<ProfitOrLoss> list, List<LargeQueryModel.TBSingle> rows, bool income)
        {
            list.Clear();
            foreach (var x in rows)
                list.Add(new ProfitOrLoss { ID = x.AccID, Name = x.Name, Group = x.MainGroup, Amount = LargeQueryModel.SideValue(new[] { x }, income) });
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters below pass their names as literals; a call with no argument takes the
        /// caller's member name instead. With no subscribers the event is null and nothing is
        /// raised.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private bool _Isloading = false;
        public bool Isloading
        {
            get { return _Isloading; }
            set
            {
                // Only a real change is announced, so setting the same value raises nothing,
                // unlike the other setters here, which raise on every set.
                if (_Isloading != value)
                {
                    _Isloading = value;
                    OnPropertyChanged("Isloading");
                }
            }
        }

        public DataTable dtExpenseDirect { get; set; } = new DataTable();
        public ObservableCollection<ProfitOrLoss> ExpenseDirectCollection { get; set; } = new ObservableCollection<ProfitOrLoss>();
        public void AddExpenseDirectCollection(ProfitOrLoss ExpenseDirectValue)
        {
            ExpenseDirectCollection.Add(ExpenseDirectValue);
        }
        public void ClearExpenseDirectCollection()
        {
            ExpenseDirectCollection.Clear();
        }
        /// <summary>
        /// GroupBy runs again on each read over the list's current rows. Groups follow the order in
        /// which each Group value first appears, and rows keep their list order inside a group.
        /// </summary>
        public IEnumerable<IGrouping<string, ProfitOrLoss>> _tempExpenseDirectCollectionIGrouped
        {
            get
            {
                return ExpenseDirectCollection.GroupBy(x => x.Group);
            }
        }




        public DataTable dtIncomeDirect { get; set; } = new DataTable();
        public ObservableCollection<ProfitOrLoss> IncomeDirectCollection { get; set; } = new ObservableCollection<ProfitOrLoss>();
        public void AddIncomeDirectCollection(ProfitOrLoss IncomeDirectValue)
        {
            IncomeDirectCollection.Add(IncomeDirectValue);
        }
        public void ClearIncomeDirectCollection()
        {
            IncomeDirectCollection.Clear();
        }
        public IEnumerable<IGrouping<string, ProfitOrLoss>> _tempIncomeDirectCollectionIGrouped
        {
            get
            {
                return IncomeDirectCollection.GroupBy(x => x.Group);
            }
        }




        public DataTable dtExpenseIndirect { get; set; } = new DataTable();
        public ObservableCollection<ProfitOrLoss> ExpenseIndirectCollection { get; set; } = new ObservableCollection<ProfitOrLoss>();
        public void AddExpenseIndirectCollection(ProfitOrLoss ExpenseIndirectValue)
        {
            ExpenseIndirectCollection.Add(ExpenseIndirectValue);
        }
        public void ClearExpenseIndirectCollection()
        {
            ExpenseIndirectCollection.Clear();
        }
        public IEnumerable<IGrouping<string, ProfitOrLoss>> _tempExpenseIndirectCollectionIGrouped
        {
            get
            {
                return ExpenseIndirectCollection.GroupBy(x => x.Group);
            }
        }





        public DataTable dtIncomeIndirect { get; set; } = new DataTable();
        public ObservableCollection<ProfitOrLoss> IncomeIndirectCollection { get; set; } = new ObservableCollection<ProfitOrLoss>();
        public void AddIncomeIndirectCollection(ProfitOrLoss IncomeIndirectValue)
        {
            IncomeIndirectCollection.Add(IncomeIndirectValue);
        }
        public void ClearIncomeIndirecteCollection()
        {
            IncomeIndirectCollection.Clear();
        }
        public IEnumerable<IGrouping<string, ProfitOrLoss>> _tempIncomeIndirectCollectionIGrouped
        {
            get
            {
                return IncomeIndirectCollection.GroupBy(x => x.Group);
            }
        }


        /// <summary>
        /// Defaults to the first day of the current month, so with toDate the default period runs
        /// from that day through today.
        /// </summary>
        private DateTime _fromDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        public DateTime fromDate
        {
            get { return _fromDate; }
            set
            {
                _fromDate = value;
                OnPropertyChanged("fromDate");
            }
        }

        private DateTime _toDate = DateTime.Today;
        public DateTime toDate
        {
            get { return _toDate; }
            set
            {
                _toDate = value;
                OnPropertyChanged("toDate");
            }
        }

        private bool _chkOpen = true;
        public bool chkOpen
        {
            get { return _chkOpen; }
            set
            {
                _chkOpen = value;
                OnPropertyChanged("chkOpen");
            }
        }

        private bool _progressProfitLoss;
        public bool progressProfitLoss
        {
            get
            {
                return _progressProfitLoss;
            }
            set
            {
                _progressProfitLoss = value;
                OnPropertyChanged("progressProfitLoss");
            }
        }

        private string _SubHead = "";
        public string SubHead
        {
            get { return _SubHead; }
            set
            {
                _SubHead = value;
                OnPropertyChanged("SubHead");
            }
        }
    }
}
