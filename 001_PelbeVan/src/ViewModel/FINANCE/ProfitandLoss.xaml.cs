using LiveChartsCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Extensions;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using Label = System.Windows.Controls.Label;
using System.Data;
using System.Text.RegularExpressions;
using ProgressBar = System.Windows.Controls.ProgressBar;
using MessageBox = PelbeVan.cs.MessageBox1;
using PelbeVan.cs;
using MySql.Data.MySqlClient;
using Rectangle = System.Windows.Shapes.Rectangle;
using ZendeRix.Models;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.FINANCE
{
    /// <summary>
    /// Interaction logic for ProfitandLoss.xaml
    /// </summary>
    public partial class ProfitandLoss : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One view model per control instance; it is set as DataContext in the constructor, so
        /// every binding in the XAML, including the date pickers, reads and writes this object.
        /// </summary>
        ProfitLossVM VM = new ProfitLossVM();
        public ProfitandLoss()
        {
            InitializeComponent();
            DataContext = VM;
        }

        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }

        private void btnProfitLossSearch_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ProfitLoss();
        }

        /// <summary>
        /// async void because it is started from a click handler; any exception from the load must
        /// be caught here, since nothing awaits this method.
        /// </summary>
        public async void ProfitLoss()
        {
            // The heading is built before the load starts, so it shows the requested range even if
            // the load fails. Dates are formatted day first, e.g. 1 March 2024 to 15 March 2024
            // gives "01/03/2024 to 15/03/2024".
            VM.SubHead = "Profit or loss from " + VM.fromDate.ToString("dd/MM/yyyy") + " to " + VM.toDate.ToString("dd/MM/yyyy");
            try
            {
                // Isloading must be reset on both the success and the failure path; otherwise the
                // loading state stays on after an error.
                VM.Isloading = true;
                await VM.PL.LoadProfitAndLoss(VM.fromDate, VM.toDate);
                VM.Isloading = false;
            }
            catch (Exception x)
            {
                VM.Isloading = false;
                // Only the exception message is shown, and the user can search again with the same
                // dates.
                cs.MessageBox1.ShowE(x.Message, "", 2);
            }
        }

        private void btnProfitLossReportPrint_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // PDF export receives the four total grids so their on-screen content can go into the
            // document.
            PelbeVanReportsHelper.ProfitAndLoss(VM, ReportOutputExtension.PDF, grdPLDirectExpense, grdPLDirectIncome, IndirectExpTotal, IndirectIncTotal);
        }

        private void btnExcel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Excel export passes no grids and works from the view model alone.
            PelbeVanReportsHelper.ProfitAndLoss(VM, ReportOutputExtension.xlsx, null, null, null, null);
        }

        /// <summary>
        /// Holds the date range, the loading flag and four lists (direct and indirect, expense and
        /// income), each bound to an ItemsControl.
        /// </summary>
        public class ProfitLossVM : INotifyPropertyChanged
        {
            public LargeQueryModel PL { get; set; } = new LargeQueryModel();
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private bool _Isloading = false;
            /// <summary>
            /// Raises PropertyChanged only when the value actually changes, so repeated sets with
            /// the same value do not notify bindings.
            /// </summary>
            public bool Isloading
            {
                get { return _Isloading; }
                set
                {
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
            /// Regrouped by Group on every read; each call enumerates the current contents of the
            /// collection again, so results reflect later adds and clears.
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
            /// Defaults to the first day of the current month, so the first search covers month to
            /// date.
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

            /// <summary>
            /// Uses Today, so the default range ends at midnight at the start of today, with no
            /// time part.
            /// </summary>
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
}
