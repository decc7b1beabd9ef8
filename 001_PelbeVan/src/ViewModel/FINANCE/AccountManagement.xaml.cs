using MySql.Data.MySqlClient;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.FINANCE
{
    public partial class AccountManagement : UserControl
    {
        /// <summary>
        /// This instance is the DataContext, so every XAML binding here reads from it.
        /// </summary>
        public ChartOfAccVM vm { get; set; } = new ChartOfAccVM();
        public AccountManagement()
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Turns null into an empty string so each value still lands inside its quotes. Use it only
        /// for values placed between single quotes.
        /// </summary>
        private static string Esc(string value)
        {
            return MySqlHelper.EscapeString(value ?? "");
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loads without forcing a reload, so the cached sub-groups are reused if present.
            vm.SearchFun(false);

        }
        /// <summary>
        /// Saves the opening balance of a virtual account as a single acctransaction row.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Exactly one of drAcc and crAcc holds the account id and the other stays empty. The
            // empty column tells which side was chosen.
            string drAcc = vm.tempEditVA.debitCredit == "debit" ? vm.tempEditVA.trnxAcc : "";
            string crAcc = vm.tempEditVA.debitCredit == "credit" ? vm.tempEditVA.trnxAcc : "";

            string query = "";
            string msg = "";
            // In this method debit goes into AccountCr and credit into AccountDr. btnEdit_Click
            // reads the side back the same way (empty AccountCr means "credit"), so both places
            // must change together.
            if (vm.tempEditVA.isEdit == true)
            {
                // The date is written as yyyy-MM-dd, the format MySQL expects for DATE literals.
                query = "UPDATE `acctransaction` SET `date` = '" + vm.tempEditVA.openDate.ToString("yyyy-MM-dd") + "', `AccountCr` = '" + Esc(drAcc) + "', `AccountDr` = '" + Esc(crAcc) + "', `Amount` = '" + vm.tempEditVA.openAmt + "' WHERE `id` = '" + Esc(vm.tempEditVA.trnxid) + "'; ";
                msg = "Updated";
            }
            else
            {
                // Type 'VirtualAccount' and PelbevanRef 'Opening' are the keys btnEdit_Click
                // searches by. If either changes, an existing row is no longer found and the next
                // save inserts a second opening row.
                query = "INSERT INTO `acctransaction` (`date`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `PelbevanRef`,`moredetails`) VALUES " +
                "('" + vm.tempEditVA.openDate.ToString("yyyy-MM-dd") + "', '" + Esc(drAcc) + "', '" + Esc(crAcc) + "', '" + Esc(vm.tempEditVA.name) + "', 'VirtualAccount',  '" + vm.tempEditVA.openAmt + "', 'Opening', '{}');";
                msg = "Added";
            }
            PelbeVanDb.MySQLWork(query, msg);
            // The drawer is closed first and the form is then reset to its defaults. The account
            // list is not reloaded here.
            vm.EditVirtualAcc = false;
            vm.tempEditVA.Dispose();
        }

        private void btnAddAcc_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanHelper2.GetService().OpenAccountAdd("");
            vm.SearchFun(true);
        }

        private void btnAddCust_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanHelper2.GetService().OpenCustomerAdd("");
            vm.SearchFun(true);
        }

        private void btnAddSupplier_Click(object sender, RoutedEventArgs e)
        {
            cs.PelbeVanMainHelper.addsuppiler("");
            vm.SearchFun(true);
        }

        private void btnAddStaff_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other add buttons, this one does not refresh the list after the staff
            // dialog.
            cs.PelbeVanMainHelper.staff_Registration();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            var _button = sender as Button;
            var _acc = _button.DataContext as AllAccounts;
            if (_acc is null) { return; }
            // Picks the editor by account type. A type matching none of these branches does
            // nothing.
            if (_acc.AccType == Constants.AccountTypes.Customers)
            {
                PelbeVanHelper2.GetService().OpenCustomerAdd(_acc.id);
                vm.SearchFun(true);
            }
            else if (_acc.AccType == Constants.AccountTypes.Accounts)
            {
                PelbeVanHelper2.GetService().OpenAccountAdd(_acc.id);
                vm.SearchFun(true);
            }
            else if (_acc.AccType == Constants.AccountTypes.Suppliers)
            {
                cs.PelbeVanMainHelper.addsuppiler(_acc.id);
                vm.SearchFun(true);
            }
            else if (_acc.AccType == Constants.AccountTypes.Staff)
            {
                cs.PelbeVanMainHelper.staff_edit(_acc.id);
            }
            else if(_acc.AccType == Constants.AccountTypes.Virtual)
            {
                // The opening row may hold the account id in either column, depending on the side
                // chosen when it was saved.
                var data = PelbeVanDb.MySQLSelectAda("SELECT `id`,`date`,`AccountCr`,`AccountDr`,`Particular`,`Amount` FROM `acctransaction` WHERE `PelbevanRef` = 'Opening' AND `Type`='VirtualAccount' AND (`AccountDr` = '" + Esc(_acc.id) + "' OR `AccountCr`='" + Esc(_acc.id) + "') ");
                // A null result leaves the form and drawer untouched.
                if (data == null) { return; }
                // Clears what an earlier edit left in the form before filling it.
                vm.tempEditVA.Dispose();
                // With no opening row yet, the form is prefilled for an insert. The name comes
                // from the cached account list and is empty if the id is not there.
                if (data.Rows.Count == 0)
                {
                    vm.tempEditVA.isEdit = false;
                    vm.tempEditVA.name = AccountsModel._allAccList._usersList.Where(x => x.id == _acc.id).Any() ? AccountsModel._allAccList._usersList.Where(x => x.id == _acc.id).First().Name : "";
                    vm.tempEditVA.trnxid = "";
                    vm.tempEditVA.openDate = System.DateTime.Today;
                    vm.tempEditVA.openAmt = 0;
                    vm.tempEditVA.debitCredit = "debit";
                    vm.tempEditVA.trnxAcc = _acc.id;
                }
                else
                {
                    vm.tempEditVA.isEdit = true;
                    vm.tempEditVA.name = data.Rows[0]["Particular"].ToString();
                    vm.tempEditVA.trnxid = data.Rows[0]["id"].ToString();
                    // The date string from the DataRow is parsed with the current culture.
                    vm.tempEditVA.openDate = System.DateTime.Parse(data.Rows[0]["date"].ToString());
                    vm.tempEditVA.openAmt = data.Rows[0]["Amount"].ToString().ToDouble();
                    // An empty AccountCr means the id sits in AccountDr, which this screen treats
                    // as credit.
                    vm.tempEditVA.debitCredit = data.Rows[0]["AccountCr"].ToString() == "" ? "credit" : "debit";
                    vm.tempEditVA.trnxAcc = data.Rows[0]["AccountCr"].ToString() == "" ? data.Rows[0]["AccountDr"].ToString() : data.Rows[0]["AccountCr"].ToString();
                }
                // Opening the drawer shows the form bound to tempEditVA.
                vm.EditVirtualAcc = true;
            }
            
        }

        private void btnDisable_Click(object sender, RoutedEventArgs e)
        {
            var _button = sender as Button;
            var _acc = _button.DataContext as AllAccounts;
            if (_acc is null) { return; }
            string query = "";
            string msg = "";
            if (_acc.AccType == Constants.AccountTypes.Customers)
            {
                query = "update `customer` set `status`='Disabled' where `id`='" + Esc(_acc.id) + "'; ";
                msg = "Customer disabled";
            }
            else if (_acc.AccType == Constants.AccountTypes.Accounts)
            {
                query = "update `accounts` set `status`='Disabled' where `id`='" + Esc(_acc.id) + "'; ";
                msg = "General account disabled";
            }
            else if (_acc.AccType == Constants.AccountTypes.Suppliers)
            {
                query = "update `supplier` set `status`='Disabled' where `SupplierId`='" + Esc(_acc.id) + "';";
                msg = "Supplier disabled";
            }
            else if (_acc.AccType == Constants.AccountTypes.Staff)
            {
                query = "update `staff_register` set `status`='Disabled' where `id`='" + Esc(_acc.id) + "';";
                msg = "Staff disabled";
            }
            else if(_acc.AccType == Constants.AccountTypes.Virtual)
            {
                // Returning here means the empty query below is never sent for virtual accounts.
                cs.MessageBox1.ShowMD("Sorry you cannot disable a virtual account", "Disable blocked");
                return;
            }
            // The cached list for the affected type is marked updated only when the write
            // succeeds. The grid is reloaded either way.
            if (PelbeVanDb.MySQLWork(query, msg))
            {
                if (_acc.AccType == Constants.AccountTypes.Customers)
                    CrmStatic._customerList.LastUpdated();
                else if (_acc.AccType == Constants.AccountTypes.Suppliers)
                    SupplierModel._SupplierList.LastUpdated();
                else if (_acc.AccType == Constants.AccountTypes.Accounts)
                    AccountsModel._financeAccounts.LastUpdated();
                else if (_acc.AccType == Constants.AccountTypes.Staff)
                    PelbevanPref._hrmModel.LastUpdated();
            }

            vm.SearchFun(true);
        }

        private void btnEnable_Click(object sender, RoutedEventArgs e)
        {
            var _button = sender as Button;
            var _acc = _button.DataContext as AllAccounts;
            if (_acc is null) { return; }
            string query = "";
            string msg = "";
            if (_acc.AccType == Constants.AccountTypes.Customers)
            {
                query = "update `customer` set `status`='Active' where `id`='" + Esc(_acc.id) + "'; ";
                msg = "Customer enabled";
            }
            else if (_acc.AccType == Constants.AccountTypes.Accounts)
            {
                query = "update `accounts` set `status`='Active' where `id`='" + Esc(_acc.id) + "'; ";
                msg = "General account enabled";
            }
            else if (_acc.AccType == Constants.AccountTypes.Suppliers)
            {
                query = "update `supplier` set `status`='Active' where `SupplierId`='" + Esc(_acc.id) + "';";
                msg = "Supplier enabled";
            }
            else if (_acc.AccType == Constants.AccountTypes.Staff)
            {
                query = "update `staff_register` set `status`='Active' where `id`='" + Esc(_acc.id) + "';";
                msg = "Staff enabled";
            }
            else if (_acc.AccType == Constants.AccountTypes.Virtual)
            {
                // Same rule as in disable: virtual accounts return before any query is built.
                cs.MessageBox1.ShowMD("Sorry you cannot enable a virtual account", "Enable blocked");
                return;
            }
            // The caches are stamped only on success, and the list reloads regardless.
            if (PelbeVanDb.MySQLWork(query, msg))
            {
                if (_acc.AccType == Constants.AccountTypes.Customers)
                    CrmStatic._customerList.LastUpdated();
                else if (_acc.AccType == Constants.AccountTypes.Suppliers)
                    SupplierModel._SupplierList.LastUpdated();
                else if (_acc.AccType == Constants.AccountTypes.Accounts)
                    AccountsModel._financeAccounts.LastUpdated();
                else if (_acc.AccType == Constants.AccountTypes.Staff)
                    PelbevanPref._hrmModel.LastUpdated();
            }
            vm.SearchFun(true);
        }

        private void btnCancelEdit_Click(object sender, RoutedEventArgs e)
        {
            vm.tempEditVA.Dispose();
            vm.EditVirtualAcc = false;
        }

        /// <summary>
        /// 
        /// View Model
        /// 
        /// </summary>
        public class ChartOfAccVM : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private string _searchKey = "";
            public string searchKey
            {
                get => _searchKey;
                set
                {
                    _searchKey = value;
                    OnPropertyChanged(nameof(searchKey));
                    // Each change to the search text starts a new reload, because SearchFun is
                    // async void and not awaited.
                    SearchFun();
                }
            }
            private string _sc = "Account";
            public string sc
            {
                get => _sc;
                set
                {
                    _sc = value;
                    OnPropertyChanged(nameof(sc));
                    // Changing the type filter reloads the list the same way.
                    SearchFun();
                }
            }

            public Constants.AccountTypes AccType
            {
                get
                {
                    // The parse is case-sensitive. A combo value that is not an enum member name
                    // becomes None, and None lists every type.
                    if (Enum.TryParse(sc, out Constants.AccountTypes _accType))
                    {
                        return _accType;
                    }
                    return Constants.AccountTypes.None;
                }
            }
            private bool _toggleAddPopup;
            public bool toggleAddPopup
            {
                get => _toggleAddPopup;
                set
                {
                    _toggleAddPopup = value;
                    OnPropertyChanged(nameof(toggleAddPopup));
                }
            }

            private bool _EditVirtualAcc;
            public bool EditVirtualAcc
            {
                get => _EditVirtualAcc;
                set
                {
                    _EditVirtualAcc = value;
                    OnPropertyChanged(nameof(EditVirtualAcc));
                }
            }

            public IEnumerable<AllAccounts>? data { get; set; }
            /// <summary>
            /// Sub-groups are fetched only when the cache is empty or a reload is forced. All
            /// accounts are fetched on every call.
            /// </summary>
            public async void SearchFun(bool forceReload = false)
            {
                // The non-short-circuit | evaluates both sides. Both are plain reads, so the
                // result matches ||.
                if (!AccountsModel._allAccList._accSubGroups.Any() | forceReload)
                    await AccountsModel._allAccList.LoadAccSubGroup();

                await AccountsModel._allAccList.LoadAllAccounts();

                if (AccType == Constants.AccountTypes.None)
                {
                    // The match is a case-insensitive substring test, so an empty key keeps every
                    // account. Results are sorted by name.
                    data = AccountsModel._allAccList._usersList.Where(x => x.Name.ToLower().Contains(searchKey.ToLower())).OrderBy(x=> x.Name).ToList();
                }
                else
                {
                    data = AccountsModel._allAccList._usersList.Where(x => x.Name.ToLower().Contains(searchKey.ToLower()) && x.AccType == AccType).OrderBy(x => x.Name).ToList();
                }
                // data is a plain property, so the grid only sees a new list through this
                // notification.
                OnPropertyChanged(nameof(data));
            }

            public VirtualAcc tempEditVA { get; set; } = new VirtualAcc();
            /// <summary>
            /// Holds the values of the opening-balance drawer. The one instance is reused, and
            /// Dispose resets it to defaults instead of releasing anything.
            /// </summary>
            public class VirtualAcc : IDisposable, INotifyPropertyChanged
            {
                public event PropertyChangedEventHandler? PropertyChanged;
                protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
                /// <summary>
                /// isEdit, trnxid and trnxAcc raise no change notifications, so they are not meant
                /// for binding.
                /// </summary>
                public bool isEdit { get; set; }
                public string trnxid { get; set; } = "";
                /// <summary>
                /// The virtual account id that is written into whichever side column the user
                /// chose.
                /// </summary>
                public string trnxAcc { get; set; } = "";
                private string _name = "";
                public string name
                {
                    get => _name;
                    set
                    {
                        _name = value;
                        OnPropertyChanged(nameof(name));
                    }
                }
                private DateTime _openDate = DateTime.Today;
                public DateTime openDate
                {
                    get => _openDate;
                    set
                    {
                        _openDate = value;
                        OnPropertyChanged(nameof(openDate));
                    }
                }
                private double _openAmt = 0;
                public double openAmt
                {
                    get => _openAmt;
                    set
                    {
                        _openAmt = value;
                        OnPropertyChanged(nameof(openAmt));
                    }
                }
                private string _debitCredit = "debit";
                public string debitCredit
                {
                    get => _debitCredit;
                    set
                    {
                        _debitCredit = value;
                        OnPropertyChanged(nameof(debitCredit));
                    }
                }

                /// <summary>
                /// These defaults match the field initialisers, so a reset form looks like a new
                /// one: today's date, amount 0, debit.
                /// </summary>
                public void Dispose()
                {
                    isEdit = false;
                    trnxid = "";
                    trnxAcc = "";
                    name = "";
                    openDate = System.DateTime.Today;
                    openAmt = 0;
                    debitCredit = "debit";
                }

            }
        }
    }
}
