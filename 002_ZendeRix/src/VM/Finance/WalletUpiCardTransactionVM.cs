/*
 * Lists card, UPI and financier-method receivable transactions for a date range and settles the
 * rows the user selects into one bank receipt plus an optional commission journal. InitializeAsync
 * loads financier names and account lists, then SearchClick builds one UNION query over card and
 * UPI sales invoices, part-payment ledger rows for invoices and orders, and standalone receipts,
 * and streams the rows into UPIWalletList. Toggling rows or SelectAll feeds getSelectedUPITotal
 * and findWalletSettleBalance, which keep WalletBalance equal to selected total minus commission
 * minus bank amount. SubmitClick writes only when that balance is "0", then searches again.
 * Overlapping searches are collapsed by two flags, and financier loading is serialized by a
 * semaphore.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ZendeRix.VM.Finance
{
    public partial class WalletUpiCardTransactionVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Accounts in group "14", subgroup "127", refilled by LoadAllAccountsAsync; SubmitClick
        /// looks up the commission account's name here by id.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private ObservableCollection<AllAccounts> _accountlist = new();

        /// <summary>
        /// Accounts in group "3", subgroup "21"; LoadAllAccountsAsync makes the first entry the
        /// selected WalletBank1, or null when the list is empty.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private ObservableCollection<AllAccounts> _walletBankList = new();

        /// <summary>
        /// Only starts the cost-centre load; accounts and rows stay empty until InitializeAsync
        /// runs.
        /// </summary>
        public WalletUpiCardTransactionVM()
        {
            // Skipped when the list object is null, but the CostCentreList getter reads the same
            // object's Data directly.
            PelbevanPref._CostCentreList?.LoadCostCentre();
        }
        /// <summary>
        /// Rows bound to the grid, cleared and refilled by every search; SubmitClick and
        /// getSelectedUPITotal read each row's selectRow from here.
        /// </summary>
        public ObservableCollection<UPIWallet> UPIWalletList { get; set; } = new ObservableCollection<UPIWallet>();

        /// <summary>
        /// Holds the commission account id as text. LoadAllAccountsAsync sets it to "-1", and
        /// SubmitClick only refuses a blank value, so "-1" passes and is written as the debit
        /// journal row's ParticulerId.
        /// </summary>
        public string WalletCommisionAccs
        {
            get => _walletCommisionAcc1;
            set
            {
                _walletCommisionAcc1 = value;
                OnPropertyChanged("WalletCommisionAccs");
            }
        }

        /// <summary>
        /// Bank that receives the settlement; its id becomes AccountCr of the receipt, and a null
        /// value stops SubmitClick before anything is written.
        /// </summary>
        public AllAccounts WalletBank1
        {
            get => _walletBank1;
            set
            {
                _walletBank1 = value;
                OnPropertyChanged("WalletBank1");
            }
        }

        /// <summary>
        /// Both dates are cut to yyyy-MM-dd for the inclusive BETWEEN filters, so the time part of
        /// ToDate is ignored.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private DateTime _fromDate = ZendeRixHelper.GetReportStartDate(DateTime.Now);

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private DateTime _toDate = DateTime.Now;

        /// <summary>
        /// Settlement date used for the receipt and both journal rows; reset to now after a
        /// successful submit.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private DateTime _walletDate = DateTime.Now;

        /// <summary>
        /// Selected method filter; ResolvePaymentMethods turns any value not present in
        /// PaymentMethodList into "All".
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _paymentMethods = "All";

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _walletRemarks = string.Empty;

        /// <summary>
        /// "All" adds no status clause, "Confirm" also matches rows whose status holds REC, and any
        /// other value is matched exactly.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _status = "All";

        /// <summary>
        /// Set only after a completed load, so later calls skip the database unless forceReload is
        /// passed.
        /// </summary>
        private bool _financierMethodsLoaded;
        /// <summary>
        /// Financier names in stored order without blanks or exact duplicates; they extend
        /// PaymentMethodList and the "All" IN clauses.
        /// </summary>
        private readonly List<string> _financierMethods = new();
        /// <summary>
        /// Count of one, so only one load runs at a time and a waiting caller rechecks the loaded
        /// flag once it gets in.
        /// </summary>
        private readonly SemaphoreSlim _financierLoadLock = new(1, 1);

        /// <summary>
        /// Starts with the three fixed entries; RebuildPaymentMethodList restores them in the same
        /// order before appending financier names.
        /// </summary>
        public ObservableCollection<string> PaymentMethodList { get; } = new ObservableCollection<string>
        {
            "All",
            "Card",
            "UPI"
        };

        public ObservableCollection<string> StatusList { get; } = new ObservableCollection<string>
        {
            "All",
            "Pending",
            "Confirm"
        };

        private string _search = string.Empty;

        /// <summary>
        /// The flag is checked before the lock to avoid waiting on the fast path, and again inside
        /// it because another caller may have finished the load while this one waited.
        /// </summary>
        private async Task EnsureFinancierMethodsLoadedAsync(bool forceReload = false)
        {
            if (_financierMethodsLoaded && !forceReload)
            {
                return;
            }

            await _financierLoadLock.WaitAsync();
            try
            {
                if (_financierMethodsLoaded && !forceReload)
                {
                    return;
                }

                // Captured before the list is rebuilt so a still-valid selection can be put back
                // afterwards.
                var selected = ResolvePaymentMethods();
                _financierMethods.Clear();

                // Reads the stored JSON array of financiers; if it is not valid JSON the names
                // stay empty and the list is still rebuilt with the fixed entries.
                string json = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'FinancierName'");
                if (ZendeRixHelper.IsValidJson(json))
                {
                    var finanders = JsonConvert.DeserializeObject<ObservableCollection<financierModel>>(json);
                    if (finanders != null)
                    {
                        foreach (var finander in finanders)
                        {
                            // Contains is case-sensitive, so names differing only in case are both
                            // kept here.
                            if (!string.IsNullOrWhiteSpace(finander.FinancierName) && !_financierMethods.Contains(finander.FinancierName))
                            {
                                _financierMethods.Add(finander.FinancierName);
                            }
                        }
                    }
                }

                RebuildPaymentMethodList();
                // For example, a previously chosen financier that is no longer stored is not in
                // the rebuilt list, so the filter falls back to "All".
                PaymentMethods = PaymentMethodList.Contains(selected) ? selected : "All";
                // If the query throws, this line is not reached, the finally still releases the
                // lock, and the next call tries again.
                _financierMethodsLoaded = true;
            }
            finally
            {
                _financierLoadLock.Release();
            }
        }

        /// <summary>
        /// Refills the same collection instance in place, so bound controls keep their source; the
        /// property notification is raised after all entries are added.
        /// </summary>
        private void RebuildPaymentMethodList()
        {
            PaymentMethodList.Clear();
            PaymentMethodList.Add("All");
            PaymentMethodList.Add("Card");
            PaymentMethodList.Add("UPI");
            foreach (var method in _financierMethods)
            {
                PaymentMethodList.Add(method);
            }
            OnPropertyChanged(nameof(PaymentMethodList));
        }

        /// <summary>
        /// Returns "All" for a null, blank or unlisted value, otherwise the current selection
        /// unchanged.
        /// </summary>
        private string ResolvePaymentMethods()
        {
            if (string.IsNullOrWhiteSpace(PaymentMethods) || !PaymentMethodList.Contains(PaymentMethods))
            {
                return "All";
            }
            return PaymentMethods;
        }

        /// <summary>
        /// Accounts load first because that path also loads financier names, so the search that
        /// follows builds its filters from the full method list.
        /// </summary>
        public async Task InitializeAsync()
        {
            await LoadAllAccountsAsync();
            PaymentMethods = "All";
            await SearchClick(null);
        }

        /// <summary>
        /// Financier names are ensured before the account lists are refilled, and the commission
        /// account and bank selections are reset at the end.
        /// </summary>
        private async Task LoadAllAccountsAsync()
        {
            await EnsureFinancierMethodsLoadedAsync();
            await AccountsModel._allAccList.LoadAllAccounts();

            Accountlist.Clear();
            foreach (var x in AccountsModel._allAccList._usersList.Where(x => x.SubGroupID == "127" && x.GroupID == "14"))
            {
                Accountlist.Add(x);
            }
            OnPropertyChanged(nameof(Accountlist));

            WalletBankList.Clear();
            foreach (var x in AccountsModel._allAccList._usersList.Where(x => x.GroupID == "3" && x.SubGroupID == "21"))
            {
                WalletBankList.Add(x);
            }
            OnPropertyChanged(nameof(WalletBankList));
            // Resets the commission account whenever the lists reload, including after Walletclick
            // and AddClick.
            WalletCommisionAccs = "-1";
            WalletBank1 = WalletBankList.FirstOrDefault();
        }

        /// <summary>
        /// Builds a new list on every read with an "All" entry at index 0; ToList makes the copy,
        /// so the shared cost-centre data is not changed.
        /// </summary>
        public IEnumerable<Costcentre> CostCentreList
        {
            get
            {
                var List = PelbevanPref._CostCentreList.Data.ToList();
                List.Insert(0, new Costcentre { CostCent = "All", id = "All" });
                return List;
            }
        }

        public UPIWallet SelectedWallet { get; set; }

        /// <summary>
        /// Starts empty, and SearchClick treats only null and "All" as no filter, so an empty value
        /// restricts rows to those with a blank cost centre.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _costCenter = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool _costVis;

        /// <summary>
        /// The equality check stops a second search when the bound text is set to the same value.
        /// </summary>
        public string Search
        {
            get => _search;
            set
            {
                if (_search == value) return;
                _search = value;
                OnPropertyChanged(nameof(Search));
                // Not awaited; if a search is already running, SearchClick runs once more after
                // it ends.
                SearchClick(null);
            }
        }

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _txtWalletDate = string.Empty;

        private string _walletCommission = string.Empty;
        /// <summary>
        /// Typed or computed commission; each change recomputes the balance.
        /// </summary>
        public string WalletCommission
        {
            get => _walletCommission;
            set
            {
                if (_walletCommission == value) return;
                _walletCommission = value;
                OnPropertyChanged(nameof(WalletCommission));
                findWalletSettleBalance();
            }
        }

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _walletSelectedTotal = string.Empty;

        /// <summary>
        /// Amount the user enters as credited to the bank; it is written as the receipt Amount and
        /// each change recomputes the balance.
        /// </summary>
        private string _walletBankAmount = string.Empty;
        public string WalletBankAmount
        {
            get => _walletBankAmount;
            set
            {
                if (_walletBankAmount == value) return;
                _walletBankAmount = value;
                OnPropertyChanged(nameof(WalletBankAmount));
                findWalletSettleBalance();
            }
        }

        /// <summary>
        /// Kept as text because SubmitClick accepts only the exact string "0".
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _walletBalance = string.Empty;

        private bool _selectAll;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _walletCommisionAcc = string.Empty;

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private string _walletBank = string.Empty;

        private string ? _walletCommisionAcc1;

        private AllAccounts ?_walletBank1;

        /// <summary>
        /// Each read of these command properties creates a new command object.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand SearchBtn { get { return new RelayCommandAsync(SearchClick); } }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand AddBtn { get { return new RelayCommand(AddClick); } }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand WalletAdd { get { return new RelayCommand(_ => Walletclick()); } }

        /// <summary>
        /// Rather than ticking existing rows, the search rebuilds them, and each enabled row then
        /// gets selectRow set to the new value.
        /// </summary>
        public bool SelectAll
        {
            get => _selectAll;
            set
            {
                if (_selectAll == value) return;
                _selectAll = value;
                OnPropertyChanged(nameof(SelectAll));
                // Not awaited; if a search is already running, SearchClick runs once more after
                // it ends.
                SearchClick(null);
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand SubmitBtn { get { return new RelayCommandAsync(SubmitClick); } }

        [Newtonsoft.Json.JsonIgnore]
        public ICommand RowToggleBtn { get { return new RelayCommand<UPIWallet>(RowToggleClick); } }

        /// <summary>
        /// Null or disabled rows, which are the confirmed ones, are ignored. A null selectRow
        /// counts as false, so the first toggle sets it true, and totals are recomputed each time.
        /// </summary>
        private void RowToggleClick(UPIWallet obj)
        {
            if (obj == null || !obj.enabled) return;
            obj.selectRow = !obj.selectRow.GetValueOrDefault();
            getSelectedUPITotal();
        }

        /// <summary>
        /// Checks run in this order: bank chosen, commission account not blank, balance exactly
        /// "0", bank amount not "0"; any failure shows a message and writes nothing.
        /// </summary>
        private async Task SubmitClick(object obj)
        {
            string walletSettleDate = "";
            string bankID = "";
            string cmsID = "";
            string commissionParticular = "Wallet/UPI/Card Commissions";
            walletSettleDate = WalletDate.ToString("yyyy-MM-dd");

            if (WalletBank1 != null)
            {
                bankID = WalletBank1.id; ;
            }
            else
            {
                MessageBox2.GetService().ShowI("Select a bank account");
                return;
            }
            if (!string.IsNullOrWhiteSpace(WalletCommisionAccs))
            {
                
                cmsID = WalletCommisionAccs;
                // The journal particular falls back to the fixed text when the id matches no
                // loaded account or that account has no name.
                var commissionAccount = Accountlist.FirstOrDefault(x => x.id == WalletCommisionAccs);
                if (commissionAccount != null && !string.IsNullOrWhiteSpace(commissionAccount.Name))
                {
                    commissionParticular = commissionAccount.Name;
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("Select a commission account");
                return;
            }

            String changestatus = "";

            // For example, selected 1000, commission 20 and bank 980 give a balance
            // findWalletSettleBalance writes as "0", so the settlement proceeds.
            if (WalletBalance == "0")
            {
                if (WalletBankAmount != "0")
                {
                    // The receipt number is used as the receipt's Reference and entryno, and as
                    // the REC marker written onto settled sales rows.
                    string RecID = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.receipt, true);

                    var invArray = new List<string>();
                    var minDates = new List<DateTime>();
                    // v2 rows, which come from ledger rows, are confirmed through their
                    // moredetails JSON; v1 sales rows are confirmed by writing the REC marker,
                    // which the search later reads as a confirmed status.
                    foreach (var item in UPIWalletList)
                    {
                        if (item.selectRow == true)
                        {
                            invArray.Add(item.InvNo);
                            // Date is filled by DateTime.ToString() in SearchClick, which follows
                            // the current culture, so it is parsed back with that same culture.
                            var billDate = DateTime.Parse(item.Date, System.Globalization.CultureInfo.CurrentCulture).Date;
                            // Collected so that after sorting the first and last entries give the
                            // date range in the journal narration.
                            minDates.Add(billDate);

                            if (item.ver == "v2" && !string.IsNullOrEmpty(item.accID))
                            {
                                var _more = new AccTransMoreDetails();
                                // Existing moredetails are read first so that only cnfm changes;
                                // when the stored text is not valid JSON an empty details object
                                // is used instead.
                                string x = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `acctransaction` WHERE  `id` = '" + PelbeVanDb.MEs(item.accID) + "' ");
                                if (ZendeRixHelper.IsValidJson(x))
                                {
                                    _more = JsonConvert.DeserializeObject<AccTransMoreDetails>(x);
                                }
                                // A non-empty cnfm is what the search turns into the confirm
                                // status for v2 rows.
                                _more.cnfm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                string Json3 = JsonConvert.SerializeObject(_more, ZendeRixHelper.JsonSettings);
                                // Statements are only appended to a batch here; nothing is written
                                // until the single MySQLWorkAsync call.
                                changestatus += " UPDATE `acctransaction` SET `moredetails` = '" + PelbeVanDb.MEs(Json3) + "' WHERE `id` = '" + PelbeVanDb.MEs(item.accID) + "' ; ";
                            }
                            else
                            {
                                // Updates every line stored under that invoice number and type,
                                // not a single line.
                                changestatus += " UPDATE `sales_items` SET `cusother` = 'REC" + RecID + "' WHERE (`InvoiceNo` = '" + PelbeVanDb.MEs(item.InvNo) + "' AND  `invoicetype` = '" + PelbeVanDb.MEs(item.InvType) + "' ); ";
                            }
                        }
                    }

                    // Default string sort, so for example "INV10" comes before "INV2" in the memo
                    // list.
                    invArray.Sort();
                    minDates.Sort();
                    string comm = "";
                    string invGroup = String.Join(",", invArray.ToArray());

                    // Rounded to the currency's decimals; only a positive result creates the two
                    // journal rows.
                    var walletCommissionValue = Math.Round(ZendeRixHelper.ToDouble(WalletCommission), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    if (walletCommissionValue > 0)
                    {
                        // Next journal number is the highest numeric jvno plus one, or 1001 when
                        // the table is empty. Any rows already holding that number are deleted,
                        // then a debit row for the commission account and a credit row for the
                        // receivable account "-2" are inserted, both tagged WUC.
                        var Jvno = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CONVERT(`jvno`, SIGNED)),1000)+1 FROM `journal`");
                        comm = " DELETE FROM `journal` WHERE (`jvno` = '" + Jvno + "'); " +
                            "INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`,  `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`) " +
                            "VALUES ('" + "" + "','" + walletSettleDate + "', '" + PelbeVanDb.MEs(walletCommissionValue.ToString()) + "'  , '" + 0 + "', '" + PelbeVanDb.MEs(invGroup) + "', '" + PelbeVanDb.MEs(commissionParticular) + "', "
                            + "'Transaction AS on " + minDates.First().ToString("dd/MM/yyyy")
                            + "   to " + minDates.Last().ToString("dd/MM/yyyy") + "','" + Jvno + "','" + cmsID + "','WUC');"

                            + "INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`) VALUES "
                            + " ('" + "" + "','" + walletSettleDate + "', '" + 0 + "', '" + PelbeVanDb.MEs(walletCommissionValue.ToString()) + "', '" + PelbeVanDb.MEs(invGroup) + "', 'Wallet/UPI/Card Receivable',  "
                            + "'Transaction AS on " + minDates.First().ToString("dd/MM/yyyy") + " to " + minDates.Last().ToString("dd/MM/yyyy") + "'  ,'" + Jvno + "','-2','WUC');";
                    }
                    // Records the logged-in user id in the receipt's moredetails.
                    var Json = new AccTransMoreDetails { user = PelbevanPref._runtime.LoginData.userId };
                    string Json2 = JsonConvert.SerializeObject(Json, ZendeRixHelper.JsonSettings);
                    // One call runs the confirmation updates, removes any earlier REC row with
                    // this entry number, inserts the bank receipt and appends the commission
                    // journal. The receipt is written with PelbevanRef 'UPI_CARD'. The search's
                    // receipt branch excludes that value, so a settlement never shows up as a
                    // pending transaction itself. Amount is the bank amount as typed, not the
                    // selected total.
                    if (await PelbeVanDb.MySQLWorkAsync(changestatus + " DELETE FROM `acctransaction` WHERE (`entryno` = '" + RecID + "' AND `perfix`='REC'); INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,"
                                            + "`ccc`, `entryno`,`perfix`,  `PelbevanRef`,`moredetails`) VALUES ('" + walletSettleDate + "', '" + RecID + "', '" + bankID + "',   '-2', '" + PelbeVanDb.MEs(WalletRemarks) + "', 'Receipt', '" + PelbeVanDb.MEs(WalletBankAmount) + "','E-Transfer', '" + RecID + "',  'REC', 'UPI_CARD', '" + PelbeVanDb.MEs(Json2) + "');" + comm, "Added"))
                    {
                        // Runs only when the batch call returns true; on any other result the
                        // entered values stay for another attempt.
                        WalletRemarks = "";
                        WalletSelectedTotal = "0";
                        WalletBankAmount = "0";
                        WalletCommission = "0";
                        WalletBalance = "0";
                        WalletDate = DateTime.Now;
                        // Re-running the search shows the just-settled rows as confirmed and
                        // disabled.
                        await SearchClick(null);
                    }

                }
                else { MessageBox2.GetService().ShowI("Enter debited amount"); }
            }
            else { MessageBox2.GetService().ShowI("Difference Should be zero!"); }
        }

        /// <summary>
        /// Opens the account-add view, refreshes the finance account list and reloads both account
        /// lists, which also resets the commission account to "-1" and the bank to the first entry.
        /// </summary>
        private async Task Walletclick()
        {
            PelbeVanHelper2.GetService().OpenAccountAdd("", "");

            await AccountsModel._financeAccounts.LastUpdated();
            await LoadAllAccountsAsync();

            OnPropertyChanged(nameof(WalletBankList));
        }

        /// <summary>
        /// Same flow as Walletclick, with the commission account list notified at the end instead
        /// of the bank list.
        /// </summary>
        private async void AddClick(object obj)
        {
            PelbeVanHelper2.GetService().OpenAccountAdd("", "");
            await AccountsModel._financeAccounts.LastUpdated();
            await LoadAllAccountsAsync();
            OnPropertyChanged(nameof(Accountlist));
        }

        /// <summary>
        /// True while a search body runs; a call that finds it set returns at once after marking
        /// searchPending.
        /// </summary>
        private bool isSearching;

        /// <summary>
        /// Any number of calls during one search collapse into one extra run.
        /// </summary>
        private bool searchPending;

        /// <summary>
        /// Adds the value returned by wallet.ShallowCopy() rather than the passed object, and
        /// raises a change notification for each added row.
        /// </summary>
        private void AddUPIWallet(UPIWallet wallet)
        {
            UPIWalletList.Add(wallet.ShallowCopy());
            OnPropertyChanged(nameof(UPIWalletList));
        }

        /// <summary>
        /// Calls arriving while a search runs return at once, and one more search runs when the
        /// current one ends, so the latest Search and SelectAll values are applied.
        /// </summary>
        private async Task SearchClick(object obj)
        {
            if (isSearching)
            {
                searchPending = true;
                return;
            }

            isSearching = true;
            try
            {
                // Financier names must be present before the method filters and the list check in
                // ResolvePaymentMethods are used.
                await EnsureFinancierMethodsLoadedAsync();
                var paymentMethods = ResolvePaymentMethods();
                // Written back only when it differs, so an unchanged selection raises no change
                // notification.
                if (!string.Equals(PaymentMethods, paymentMethods, StringComparison.Ordinal))
                {
                    PaymentMethods = paymentMethods;
                }

                var d1 = FromDate.ToString("yyyy-MM-dd");
                var d2 = ToDate.ToString("yyyy-MM-dd");
                // Header text uses dd/MM/yyyy while the query uses yyyy-MM-dd.
                TxtWalletDate = "Transaction from " + FromDate.ToString("dd/MM/yyyy") + " to " + ToDate.ToString("dd/MM/yyyy");

                string filterser = "";
                string filterser2 = "";
                // The first filter applies to the sales and order branches by customer name and
                // invoice number; the second applies to the receipt branch by account name,
                // REC-style number and reference.
                if (!String.IsNullOrEmpty(Search))
                {
                    string s = PelbeVanDb.MEs(Search);
                    filterser = " AND ( `CosName` LIKE '%" + s + "%' OR `InvoiceNo` LIKE '%" + s + "%') ";
                    filterser2 = " AND ( COALESCE(dr.`Name`,'') LIKE '%" + s + "%' OR CONCAT(COALESCE(a.`perfix`,''), COALESCE(a.`entryno`,'')) LIKE '%" + s + "%' OR COALESCE(a.`Reference`,'') LIKE '%" + s + "%') ";
                }
                // Three filters are built because the sales branch, the part-payment branches and
                // the receipt branch each use different columns and method sets.
                var methodSalesFilter = BuildWalletSalesItemsMethodFilter(paymentMethods);
                var methodAccFilter = BuildWalletAcctransactionMethodFilter(paymentMethods);
                var methodReceiptFilter = BuildWalletReceiptMethodFilter(paymentMethods);

                string statusfilter = "";
                // Status values containing REC are sales rows settled by SubmitClick, so they
                // count as confirmed here.
                if (Status == "Confirm")
                {
                    statusfilter = " WHERE (`Status` = 'confirm' OR `Status` LIKE '%REC%') ";
                }
                else if (Status != "All")
                {
                    statusfilter = " WHERE `Status` = '" + PelbeVanDb.MEs(Status ?? string.Empty) + "' ";
                }

                string costfilter = "";
                string costfilter2 = "";
                // Sales and order branches filter on the cost_center field in their moredetails
                // JSON; the receipt branch filters on the centres field of the ledger row's
                // moredetails.
                if (CostCenter != null && CostCenter != "All") 
                {
                    costfilter = "and COALESCE(m.`MoreDetails`->>'$.Orderx.cost_center','')='" + PelbeVanDb.MEs(CostCenter) + "'";
                    costfilter2 = " AND COALESCE(a.`moredetails`->>'$.centres','')='" + PelbeVanDb.MEs(CostCenter) + "' ";
                }

                // Four UNION ALL branches are wrapped in the derived table x so the status filter
                // can use the Status alias and one ORDER BY covers all rows: v1 card and UPI sales
                // invoices grouped per invoice, part-paid sales invoices and orders joined to
                // their ledger rows credited to "-2" with one row per payment, and receipts
                // credited to "-2" excluding those written by SubmitClick.
                string query =
                    "SELECT * FROM (SELECT `InvoiceNo`,`invoicetype`, date AS 'Date', `CosName` AS 'Customer', `ccc` AS  'Method',`refinvoice`, ROUND(sum(Total), 2) AS 'SubTotal',"
                    + "ROUND(sum(Total * s.Disc / 100), 2) AS 'Discount',  ROUND(sum(TaxAmd), 2) AS 'Taxamd', sum(GTotal) + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'InvoiceTotal',  CONCAT('CASH : ', `payment`, '\n', `ccc`, ' : ', `cardpayment`) AS 'PaidAmount',"
                    + "`cardpayment` AS 'CardAmount', IF(`cusother`='',  'Pending',`cusother`) AS 'Status', 'v1' AS 'ver', '' AS 'accID',  COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm'  FROM `sales_items` s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='sales_items' ) m on s.`InvoiceNo`=`m`.RefNo" +
                    "  WHERE (`Date` BETWEEN '" + d1 + "' AND '" + d2 + "') " + costfilter + filterser + methodSalesFilter + " AND `BillStatus`!='Disable'  GROUP BY s.`InvoiceNo` UNION ALL " +

                    "SELECT `InvoiceNo`, `invoicetype`, " +
                    "s.`Date`, `Customer`,  `Method`, `refinvoice`, `SubTotal`, `Discount`, `Taxamd`, `InvoiceTotal`, "
                    + "CONCAT('PART PAYMENT', '\n', a.`ccc`, ' : ', `Amount`) AS 'PaidAmount',  `Amount` AS 'CardAmount', IF(COALESCE(a.`moredetails`->'$.cnfm','') = '','Pending','confirm') AS 'Status', 'v2' AS 'ver', a.`id`  AS 'accID', `Comm` "
                    + " FROM (" +
                    "SELECT `InvoiceNo`,`invoicetype`, date AS 'Date', `CosName` AS 'Customer', `ccc`  AS 'Method',`refinvoice`, ROUND(sum(Total), 2) AS 'SubTotal', ROUND(sum(Total * s.Disc / 100), 2) AS 'Discount'," +
                    "ROUND(sum(TaxAmd), 2) AS 'Taxamd', sum(GTotal)  + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0)AS 'InvoiceTotal',`cardpayment` AS 'CardAmount',  " +
                    " COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm'" +
                    " FROM `sales_items` s LEFT OUTER JOIN (select * from moredetails where   moredetails.Table='sales_items' ) m on s.`InvoiceNo`=`m`.RefNo" +
                    " WHERE (`Date` BETWEEN '" + d1 + "' AND '" + d2 + "') " + costfilter + filterser + " AND `ccc`='Part'  AND `BillStatus`!='Disable' GROUP BY s.`InvoiceNo` ) s,  acctransaction a "
                    + "WHERE s.`InvoiceNo`=a.`Reference` AND a.`Type` IN ('Invoice') AND a.`AccountCr`='-2'  AND COALESCE(a.`PelbevanRef`,'') <> 'Disable' " + methodAccFilter + " UNION ALL SELECT `InvoiceNo`,  `invoicetype`,  s.`Date`, `Customer`, `Method`, `refinvoice`, `SubTotal`, "
                    + "`Discount`, `Taxamd`, `InvoiceTotal`, CONCAT('PART PAYMENT',  '\n', a.`ccc`, ' : ', `Amount`) AS 'PaidAmount', `Amount` AS 'CardAmount', IF(COALESCE(a.`moredetails`->'$.cnfm','') = '','Pending',  'confirm') AS 'Status', 'v2' AS 'ver', "
                    + "a.`id` AS 'accID', `Comm` FROM ("
                    +
                    "SELECT `InvoiceNo`,`invoicetype`, date  AS 'Date', `CosName` AS 'Customer', `ccc` AS 'Method',`refinvoice`, ROUND(sum(Total), 2) AS 'SubTotal', ROUND(sum(Total * s.Disc / 100), 2)  AS 'Discount',"
                    + "ROUND(sum(TaxAmd), 2) AS 'Taxamd', sum(GTotal) + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'InvoiceTotal',`cardpayment`  AS 'CardAmount',  COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm'"
                    +
                    " FROM `orders` s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='orders' ) m on s.`InvoiceNo`=`m`.RefNo " +
                    "WHERE (`Date` BETWEEN '" + d1 + "' AND '" + d2 + "') " + costfilter + " " + filterser + " AND `BillStatus`!='Disable' GROUP BY s.`InvoiceNo` ) s, acctransaction a WHERE s.`InvoiceNo`=a.`Reference` "
                    + "AND a.`Type` IN ('Order')  AND a.`AccountCr`='-2'  AND COALESCE(a.`PelbevanRef`,'') <> 'Disable' " + methodAccFilter + " UNION ALL SELECT "
                    + "CONCAT(COALESCE(a.`perfix`,''), COALESCE(a.`entryno`,'')) AS `InvoiceNo`, 'Receipt' AS `invoicetype`, a.`date` AS 'Date',  COALESCE(dr.`Name`, '') AS 'Customer', a.`ccc` AS 'Method', "
                    + "COALESCE(a.`Reference`, '') AS `refinvoice`, 0 AS 'SubTotal', 0 AS 'Discount',  0 AS 'Taxamd', a.`Amount` AS 'InvoiceTotal', CONCAT(a.`ccc`, ' : ', a.`Amount`) AS 'PaidAmount', "
                    + "a.`Amount` AS 'CardAmount',  IF(COALESCE(a.`moredetails`->'$.cnfm','') = '','Pending','confirm') AS 'Status', 'v2' AS 'ver', CAST(a.`id` AS CHAR) AS 'accID', '0' AS 'Comm'  FROM `acctransaction` a " +
                    "LEFT OUTER JOIN (" + Msql.AllAccounts(true) + ") dr ON dr.id = a.`AccountDr`  WHERE a.`Type` = 'Receipt' AND a.`AccountCr` = '-2' AND COALESCE(a.`PelbevanRef`,'') NOT IN ('Disable','UPI_CARD')  "
                    + "AND (a.`date` BETWEEN '" + d1 + "' AND '" + d2 + "') " + costfilter2 + filterser2 + methodReceiptFilter + " ) x " + statusfilter + " ORDER BY `InvoiceNo`;";

                // Cleared only after the query text is built; rows then appear one by one as they
                // stream in.
                UPIWalletList.Clear();

                // Each result row is mapped by column alias into a data row before being turned
                // into a grid row.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r => new ZendeRix.Models.Sealed.WalletUpiCardDataRow
                        {
                            InvoiceNo   = r.GetString("InvoiceNo"),
                            invoicetype = r.GetString("invoicetype"),
                            Date        = r.GetDateTime("Date"),
                            Customer    = r.GetString("Customer"),
                            Method      = r.GetString("Method"),
                            refinvoice  = r.GetString("refinvoice"),
                            SubTotal    = r.GetDouble("SubTotal"),
                            Discount    = r.GetDouble("Discount"),
                            Taxamd      = r.GetDouble("Taxamd"),
                            InvoiceTotal= r.GetDouble("InvoiceTotal"),
                            PaidAmount  = r.GetString("PaidAmount"),
                            CardAmount  = r.GetDouble("CardAmount"),
                            Status      = r.GetString("Status"),
                            ver         = r.GetString("ver"),
                            accID       = r.GetString("accID"),
                            Comm        = r.GetString("Comm"),
                        }))
                {
                    // Confirmed or REC rows are disabled and keep selectRow null; pending rows
                    // take the current SelectAll value.
                    bool enabled = true;
                    bool? selectRow = null;

                    if (row.Status.ToLower() == "confirm" || row.Status.Contains("REC"))
                        enabled = false;
                    else if (SelectAll)
                        selectRow = true;
                    else
                        selectRow = false;

                    // Date becomes text in the current culture, which SubmitClick parses back;
                    // status collapses to Confirm or Pending, and the commission text becomes a
                    // number.
                    var data = new UPIWallet
                    {
                        Date      = row.Date.ToString() ?? string.Empty,
                        InvNo     = row.InvoiceNo,
                        InvType   = row.invoicetype,
                        Customer  = row.Customer,
                        Method    = row.Method,
                        Ref       = row.refinvoice,
                        InvTotal  = Math.Round(row.InvoiceTotal ?? 0, PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                        Payment   = row.PaidAmount,
                        Status    = (row.Status.ToLower() == "confirm" || row.Status.Contains("REC")) ? "Confirm" : "Pending",
                        CardAmount = row.CardAmount ?? 0,
                        Comm      = ZendeRixHelper.ToDouble(row.Comm),
                        selectRow = selectRow,
                        enabled   = enabled,
                        ver       = row.ver,
                        accID     = row.accID,
                    };
                    AddUPIWallet(data.ShallowCopy());
                }

                // Totals are recomputed from the freshly loaded selection, for example all pending
                // rows when SelectAll is on.
                getSelectedUPITotal();
            }
            catch (System.Exception ex)
            {
                // Any failure is shown as a message, and the grid keeps whatever rows were added
                // before it.
                MessageBox2.GetService().ShowE(ex.Message);
            }
            finally
            {
                // Cleared in finally so a failed search does not block later ones; a pending
                // request then runs exactly one more search.
                isSearching = false;
                if (searchPending)
                {
                    searchPending = false;
                    await SearchClick(null);
                }
            }
        }

        /// <summary>
        /// Sums CardAmount and Comm over rows with selectRow true. For example rows 500/5 and 300/3
        /// give a total of "800" and a commission of "8", replacing any commission typed by hand.
        /// </summary>
        private void getSelectedUPITotal()
        {
            double amt = 0;
            double comm = 0;
            foreach (var item in UPIWalletList)
            {
                if (item.selectRow == true)
                {
                    amt += item.CardAmount;
                    comm += item.Comm;
                }
            }
            // Setting WalletCommission through its setter already triggers a balance recalculation
            // before the explicit call at the end.
            WalletCommission = Math.Round(ZendeRixHelper.ToDouble(comm.ToString()), PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
            WalletSelectedTotal = Math.Round(ZendeRixHelper.ToDouble(amt.ToString()), PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
            findWalletSettleBalance();
        }

        /// <summary>
        /// Blank fields are first set to "0", which re-enters this method through the setters; the
        /// balance is selected total minus commission minus bank amount, rounded, so 800 - 8 - 792
        /// gives "0" and 800 - 8 - 700 gives "92".
        /// </summary>
        private void findWalletSettleBalance()
        {
            string selectedtotal = WalletSelectedTotal;
            string commission = WalletCommission;
            string bank = WalletBankAmount;
            if (selectedtotal == "") { WalletSelectedTotal = "0"; }
            if (commission == "") { WalletCommission = "0"; }
            if (bank == "") { WalletBankAmount = "0"; }
            double selectedTotal = ZendeRixHelper.ToDouble(selectedtotal);
            double commissionDb = ZendeRixHelper.ToDouble(commission);
            double bankAmount = ZendeRixHelper.ToDouble(bank);
            double balanceAmount = Math.Round(selectedTotal - commissionDb - bankAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            // A zero result, including negative zero, is always written as the exact text "0" that
            // SubmitClick compares against.
            WalletBalance = (balanceAmount == 0) ? "0" : balanceAmount.ToString();
            OnPropertyChanged(nameof(WalletBalance));
            OnPropertyChanged(nameof(WalletSelectedTotal));
            OnPropertyChanged(nameof(WalletCommission));
            OnPropertyChanged(nameof(WalletBankAmount));
        }

        /// <summary>
        /// Drops blank names, removes case-insensitive duplicates keeping the first, and quotes
        /// each through MEs; for example UPI, Card, Other, upi gives a.`ccc` IN ('UPI', 'Card',
        /// 'Other').
        /// </summary>
        private static string BuildWalletMethodInClause(string column, IEnumerable<string> methods)
        {
            var values = methods
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(m => "'" + PelbeVanDb.MEs(m) + "'");
            return column + " IN (" + string.Join(", ", values) + ") ";
        }

        /// <summary>
        /// Order is UPI, Card, optionally Other, then financier names in loaded order.
        /// </summary>
        private List<string> GetWalletReceivableMethods(bool includeOther = true)
        {
            var methods = new List<string> { "UPI", "Card" };
            if (includeOther)
            {
                methods.Add("Other");
            }
            methods.AddRange(_financierMethods);
            return methods;
        }

        /// <summary>
        /// The sales branch only knows Card and UPI, so "All" or a financier name both keep card
        /// and UPI invoices there.
        /// </summary>
        private string BuildWalletSalesItemsMethodFilter(string paymentMethods)
        {
            switch (paymentMethods)
            {
                case "Card":
                    return " AND `ccc`='Card' ";
                case "UPI":
                    return " AND `ccc`='UPI' ";
                default:
                    return " AND ( `ccc`='UPI' OR `ccc`='Card') ";
            }
        }

        /// <summary>
        /// For the part-payment branches, Card and UPI also take Other rows credited to "-2", "All"
        /// takes UPI, Card, Other and every financier name, and any other value is matched exactly.
        /// </summary>
        private string BuildWalletAcctransactionMethodFilter(string paymentMethods)
        {
            if (paymentMethods == "Card")
            {
                return " AND ( a.`ccc`='Card' OR (a.`AccountCr`='-2' AND a.`ccc`='Other') ) ";
            }
            if (paymentMethods == "UPI")
            {
                return " AND ( a.`ccc`='UPI' OR (a.`AccountCr`='-2' AND a.`ccc`='Other') ) ";
            }
            if (paymentMethods == "All")
            {
                return " AND " + BuildWalletMethodInClause("a.`ccc`", GetWalletReceivableMethods(true));
            }
            if (_financierMethods.Contains(paymentMethods))
            {
                return " AND a.`ccc`='" + PelbeVanDb.MEs(paymentMethods) + "' ";
            }
            return " AND a.`ccc`='" + PelbeVanDb.MEs(paymentMethods) + "' ";
        }

        /// <summary>
        /// For the receipt branch, Card and UPI match exactly, "All" leaves out Other, and any
        /// other value is matched exactly.
        /// </summary>
        private string BuildWalletReceiptMethodFilter(string paymentMethods)
        {
            if (paymentMethods == "Card")
            {
                return " AND a.`ccc`='Card' ";
            }
            if (paymentMethods == "UPI")
            {
                return " AND a.`ccc`='UPI' ";
            }
            if (paymentMethods == "All")
            {
                return " AND " + BuildWalletMethodInClause("a.`ccc`", GetWalletReceivableMethods(false));
            }
            if (_financierMethods.Contains(paymentMethods))
            {
                return " AND a.`ccc`='" + PelbeVanDb.MEs(paymentMethods) + "' ";
            }
            return " AND a.`ccc`='" + PelbeVanDb.MEs(paymentMethods) + "' ";
        }
    }
}
