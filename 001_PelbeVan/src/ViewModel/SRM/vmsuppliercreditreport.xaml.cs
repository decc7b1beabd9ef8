/*
 * Shows either customer or supplier credit balances in one grid, and the header text
 * tbHeadCreditReport decides which mode every handler uses. Loads go through
 * SupplierCreditReportVM: its LargeQueryModel fetches balances for _vm._date, then the list is
 * cleared and refilled row by row. The isLoading flag drops any load started while another is
 * running. The VM exposes the rows filtered by referer and search text, while Excel export and
 * printing use the full CreditList. A selected row opens the matching customer or supplier ledger
 * through ShowAccTransaction.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static PelbeVan.ViewModel.SRM.SupplierCreditReport;

namespace PelbeVan.ViewModel.SRM
{
    /// <summary>
    /// Interaction logic for vmsuppliercreditreport.xaml
    /// </summary>
    public partial class SupplierCreditReport : UserControl
    {
        /// <summary>
        /// Created with the control and set as its DataContext in the constructor, so bindings and
        /// code-behind share this one instance.
        /// </summary>
        public SupplierCreditReportVM _vm = new SupplierCreditReportVM();

        public SupplierCreditReport()
        {
            InitializeComponent();
            this.DataContext = _vm;
        }

        /// <summary>
        /// In customer mode, the chosen referer's SelectedValue is read unless the combo shows All,
        /// and then the customer load runs. Any other header text reloads suppliers instead.
        /// </summary>
        private async void sbutton_Click(object sender, RoutedEventArgs e)
        {
            if (tbHeadCreditReport.Text.ToLower() == "customer")
            {
                string _reff = "";
                if (Referer.Text.ToLower() != "all")
                {
                    _reff = Referer.SelectedValue.ToString();
                }
                loadcredit(_reff);
            }
            else
                loadSupplierCredit();
        }

        /// <summary>
        /// Acts only after a Yes answer and only with a row selected. The customer is matched by
        /// the row's Name and its Credit is set to 0. The shared customer list is marked updated
        /// when MySQLWork returns true, and the customer report reloads in either case.
        /// </summary>
        private async void Button_Click_26(object sender, RoutedEventArgs e)
        {
            ZendeRix.Constants.MessageBoxResult _msg = await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", ZendeRix.Constants.MessageBoxButton.YesNo);
            if (_msg == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {
                    if (creditreport.SelectedItem != null)
                    {
                        string idx = "";
                        idx = PelbeVanDb.MEs(((CustomerCreditReport)creditreport.SelectedItem).Name);
                        if (PelbeVanDb.MySQLWork("update `customer` set `Credit`='0' where `name`='" + idx + "';", "Credit Deleted", ""))
                        {
                            CrmStatic._customerList.LastUpdated();
                        }
                        loadcredit();
                    }
                }
#pragma warning disable S2221 // "Exception" should not be caught when not required by called methods
                catch (Exception ex)
                {
                    MessageBox1.ShowMD(ex.Message);
                }
#pragma warning restore S2221 // "Exception" should not be caught when not required by called methods
            }
        }

        /// <summary>
        /// Rebuilds the referer combo with All first, tagged with an empty string, so index 0 is
        /// All. Agent rows follow, built from their JSON Name and idx, and COALESCE turns missing
        /// keys into empty strings. A null or empty result leaves only All.
        /// </summary>
        private void RefererNameLoad()
        {
            Referer.Items.Clear();
            ComboBoxItem cmb = new ComboBoxItem();
            cmb.Content = "All";
            cmb.Tag = "";
            Referer.Items.Add(cmb);

            DataTable _dt = PelbeVanDb.MySQLSelectAda("SELECT COALESCE(moredetails->> '$.idx','') as 'id', COALESCE(moredetails->> '$.Name','') as 'Name' from agent", "");
            if (_dt == null) return;
            if (_dt.Rows.Count == 0) return;

            foreach (DataRow _dtr in _dt.Rows)
            {
                ComboBoxItem cmb1 = new ComboBoxItem();
                cmb1.Content = _dtr["Name"].ToString();
                cmb1.Tag = _dtr["id"].ToString();
                Referer.Items.Add(cmb1);
            }
        }

        /// <summary>
        /// Shrinks by one point only while the size is above 2, so from 3 it reaches 2 and then
        /// stops.
        /// </summary>
        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            if (creditreport.FontSize > 2)
                creditreport.FontSize = creditreport.FontSize - 1;
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            creditreport.FontSize = creditreport.FontSize + 1;
        }

        /// <summary>
        /// Returns at once if a load is already running, so a second request is dropped rather than
        /// queued.
        /// </summary>
        public async void loadSupplierCredit()
        {
            if (!_vm.isLoading)
            {
                _vm.isLoading = true;
                tbHeadCreditReport.Text = "Supplier";
                await _vm.trial.LoadCreditReport(_vm._date);
                _vm.ClearCreditList();
                foreach (var i in _vm.trial.SupplierCreditReport)
                {
                    // Supplier balances are negated for display, so a stored -500 shows as 500.
                    _vm.AddCredList(new CustomerCreditReport()
                    {
                        idx = i.AccID,
                        Name = i.Name,
                        Balance = i.balance * -1,
                        Address = i.Address,
                        MobNo = i.Mob,
                    });
                }
                // Cleared only after every row has been added, which lets the next load start.
                _vm.isLoading = false;
            }
        }
        /// <summary>
        /// Follows the same guarded flow as loadSupplierCredit, but keeps customer balances as
        /// stored and adds each row's referer.
        /// </summary>
        public async void loadcredit(string _reff = "")
        {
            if (!_vm.isLoading)
            {
                _vm.isLoading = true;
                tbHeadCreditReport.Text = "Customer";
                
                await _vm.trial.LoadCreditReport(_vm._date);
                _vm.ClearCreditList();
                foreach (var _temp in _vm.trial.CustomerCreditReport)
                {
                    // Referer is the refer value of the first cached customer whose idd equals
                    // AccID. It is empty when AccID is empty or when no cached customer matches.
                    _vm.AddCredList(new CustomerCreditReport()
                    {
                        idx = _temp.AccID,
                        Name = _temp.Name,
                        Balance = _temp.balance,
                        Address = _temp.Address,
                        MobNo = _temp.Mob,
                        Referer = CrmStatic._customerList.customer.FirstOrDefault(customer => customer.idd == _temp.AccID) == null || string.IsNullOrEmpty(_temp.AccID) ? "" : CrmStatic._customerList.customer.Where(customer => customer.idd == _temp.AccID).First().moredetails.refer,
                    });
                }
                _vm.isLoading = false;
            }
        }           

        /// <summary>
        /// Exports the whole CreditList rather than the filtered view, titled with the current
        /// mode.
        /// </summary>
        private void Btn_credit_excel_ClickR(object sender, RoutedEventArgs e)
        {
            PelbeVanExcelHelper.ToExcel(tbHeadCreditReport.Text + " Credit Report", PelbeVanHelper.ToDataTablex1(_vm.CreditList));
        }

        /// <summary>
        /// After the ledger opens, the referer combo goes back to All at index 0.
        /// </summary>
        private void creditreport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ShowAccTransaction(creditreport, tbHeadCreditReport.Text.ToLower(), "id");
            Referer.SelectedIndex = 0;
        }

        private void Button_Click_79(object sender, RoutedEventArgs e)
        {
            // Prints the full CreditList under a title built from the upper-cased mode, for
            // example SUPPLIER CREDIT REPORT.
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable(tbHeadCreditReport.Text.ToUpper() + " CREDIT REPORT", "CREDIT REPORT FOR CUSTOMER", PelbeVanHelper.ToDataTablex1(_vm.CreditList));
        }

        /// <summary>
        /// In customer mode, every text change starts a customer reload, and changes that arrive
        /// while a load runs are dropped by the isLoading check. Supplier mode does nothing here.
        /// </summary>
        private async void sname_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tbHeadCreditReport.Text.ToLower() == "customer")
            {
                string _reff = "";
                if (Referer.Text.ToLower() != "all")
                {
                    _reff = Referer.SelectedValue.ToString();
                }
                loadcredit(_reff); 
            }
        }

        private void Button_Click_121(object sender, RoutedEventArgs e)
        {
            ShowAccTransaction(creditreport, tbHeadCreditReport.Text.ToLower(), "id");
        }

        /// <summary>
        /// Fills the shared SettingsModel report fields first and then calls the customer or
        /// supplier ledger loader with the selected row's idx. Any accType other than customer or
        /// supplier only sets HeadT1.
        /// </summary>
        public void ShowAccTransaction(DataGrid _datagrid, string accType, string id = "id")
        {
            if (_datagrid.SelectedItem != null)
            {
                string _accId = ((CustomerCreditReport)_datagrid.SelectedItem).idx.ToString();
                SettingsModel._PelbevanSet._CusReport.HeadT1 = " Statement";
                if (accType.ToLower() == "customer")
                {
                    SettingsModel._PelbevanSet._CusReport.MoreT = "Invoice";
                    SettingsModel._PelbevanSet._CusReport.HeadT = "Customer";
                    SettingsModel._PelbevanSet._CusReport.Gv = false;
                    PelbeVanMainHelper.LedgerLoadCus(_accId, null, null);
                    return;
                }
                if (accType.ToLower() == "supplier")
                {
                    SettingsModel._PelbevanSet._CusReport.MoreT = "Inventory";
                    SettingsModel._PelbevanSet._CusReport.HeadT = "Supplier";
                    SettingsModel._PelbevanSet._CusReport.Gv = false;
                    PelbeVanMainHelper.LedgerLoadSup(_accId, null, null);
                    return;
                }
            }
            else
                MessageBox1.ShowI(" No Row Selected", "", 2);
        }

        /// <summary>
        /// Customer mode fills the referer list and selects All; any other mode hides the referer
        /// combo.
        /// </summary>
        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            if (tbHeadCreditReport.Text.ToLower() == "customer")
            {
                RefererNameLoad();
                Referer.SelectedIndex = 0;
                return;
            }
            Referer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Holds the report state the control shares: the load flag, the date passed to
        /// LoadCreditReport, the row collection, and the referer and search filters.
        /// </summary>
        public class SupplierCreditReportVM : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Print and export visibility start from the access limits read when the VM is
            /// created.
            /// </summary>
            private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
            private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
            public DateTime _date { get; set; } = DateTime.Now;
            private string _referer = "";
            private string _searchVM = "";
            public LargeQueryModel trial { get; set; } = new LargeQueryModel();

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private bool _isLoading;
            public bool isLoading
            {
                get { return _isLoading; }
                set
                {
                    _isLoading = value;
                    OnPropertyChanged("isLoading");
                }
            }

            public ObservableCollection<CustomerCreditReport> CreditList { get; set; } = new ObservableCollection<CustomerCreditReport>();
            /// <summary>
            /// First filter stage: rows whose Referer exactly equals the VM's Referer, or every row
            /// when it is empty. Each read builds a new list.
            /// </summary>
            public IEnumerable<CustomerCreditReport> ShowCreditList0
            {
                get
                {
                    if (!string.IsNullOrEmpty(Referer))
                    {
                        return CreditList.Where(credit => credit.Referer == Referer).ToList();

                    }
                    else
                        return CreditList.ToList();
                }
            }
            /// <summary>
            /// Second stage: a case-insensitive substring match on Name or idx. Searching "ab"
            /// keeps a row named Abbot and a row with idx TAB1.
            /// </summary>
            public IEnumerable<CustomerCreditReport> ShowCreditList
            {
                get
                {
                    if (!string.IsNullOrEmpty(SearchVM))
                    {
                        return ShowCreditList0.Where(credit => credit.Name.ToLower().Contains(SearchVM.ToLower()) || credit.idx.ToLower().Contains(SearchVM.ToLower())).ToList();
                    }
                    else
                        return ShowCreditList0;
                }
            }

            [Newtonsoft.Json.JsonIgnore]
            public bool PrintView
            {
                get { return _printView; }
                set
                {
                    if (_printView != value)
                    {
                        _printView = value;
                        OnPropertyChanged("PrintView");
                    }
                }
            }
            [Newtonsoft.Json.JsonIgnore]
            public bool ExcelView
            {
                get { return _ExcelView; }
                set
                {
                    if (_ExcelView != value)
                    {
                        _ExcelView = value;
                        OnPropertyChanged("ExcelView");
                    }
                }
            }

            public string Referer
            {
                get { return _referer; }
                set
                {
                    if (_referer != value)
                    {
                        _referer = value;
                        OnPropertyChanged("Referer");
                    }
                }
            }
            public string SearchVM
            {
                get { return _searchVM; }
                set
                {
                    if (_searchVM != value)
                    {
                        _searchVM = value;
                        // Raising ShowCreditList makes bound views re-read the filtered list after
                        // the search text changes.
                        OnPropertyChanged("SearchVM");
                        OnPropertyChanged("ShowCreditList");
                    }
                }
            }
            /// <summary>
            /// Sums every row regardless of the filters, so balances 100 and -40 give 60.
            /// </summary>
            public double TotalCredit { get { return CreditList.Sum(x => x.Balance); } }

            public void ClearCreditList()
            {
                CreditList.Clear();
            }
            /// <summary>
            /// Stores a shallow copy and raises three notifications per row, so loading n rows
            /// raises 3n change events.
            /// </summary>
            public void AddCredList(CustomerCreditReport cred)
            {
                CreditList.Add(cred.ShallowCopy());
                OnPropertyChanged("ProgressBar");
                OnPropertyChanged("TotalCredit");
                OnPropertyChanged("ShowCreditList");
            }
            /// <summary>
            /// Resets the flag and empties the list, and the collection itself stays usable
            /// afterwards.
            /// </summary>
            public void Dispose()
            {
                isLoading = false;
                CreditList.Clear();
            }
        }
        /// <summary>
        /// One display row of the credit report, used for both customers and suppliers. Every
        /// setter raises PropertyChanged, and Referer does so only when its value actually changes.
        /// </summary>
        public class CustomerCreditReport : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private string _name;
            private string _address;
            private string _mobno;
            private string _state;
            private double _balance;
            private string _idx = "";
            private string _referer = "";

            public string idx
            {
                get { return _idx; }
                set
                {
                    _idx = value;
                    OnPropertyChanged("idx");
                }
            }
            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
            public string Referer
            {
                get { return _referer; }
                set
                {
                    if (_referer != value)
                    {
                        _referer = value;
                        OnPropertyChanged("Referer");
                    }
                }
            }
            public string Address
            {
                get { return _address; }
                set
                {
                    _address = value;
                    OnPropertyChanged("Address");
                }
            }
            public string MobNo
            {
                get { return _mobno; }
                set
                {
                    _mobno = value;
                    OnPropertyChanged("MobNo");
                }
            }
            public string State
            {
                get { return _state; }
                set
                {
                    _state = value;
                    OnPropertyChanged("State");
                }
            }
            public double Balance
            {
                get { return _balance; }
                set
                {
                    _balance = value;
                    OnPropertyChanged("Balance");
                }
            }

            /// <summary>
            /// MemberwiseClone copies every field, including the PropertyChanged delegate, so a
            /// copy notifies the same handlers as its source. Later property sets on either object
            /// do not change the other.
            /// </summary>
            public CustomerCreditReport ShallowCopy()
            {
                return (CustomerCreditReport)this.MemberwiseClone();
            }
        }
    }
}
