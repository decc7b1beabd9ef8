/*
 * Loads the commission and bank accounts, searches card, UPI and financier payments into
 * UPIWalletList rows, tracks the totals of the selected rows and posts a settlement.
 * InitializeAsync loads the financier methods and accounts first, then runs a search. SearchClick
 * runs one UNION query over invoice, part-payment and receipt sources and maps each result row to
 * a UPIWallet. Partly settled invoices become two rows: a settled one and a pending one. Toggling
 * a row, editing the commission or editing the bank amount goes through getSelectedUPITotal and
 * findWalletSettleBalance, which keep WalletBalance equal to the selected total minus the
 * commission minus the bank amount. SubmitClick posts only when that balance is "0". In one
 * database call it marks each selected row confirmed, writes a receipt and, for a positive
 * commission, a pair of journal rows. It then resets the fields and searches again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Finance
{
    public partial class WalletUpiCardTransactionVM
    {
        /// <summary>
        /// Accounts and financier methods are loaded before the search so that PaymentMethods "All"
        /// and the method filters already include the financier names.
        /// </summary>
        public async Task InitializeAsync()
        {
            await LoadAllAccountsAsync();
            PaymentMethods = "All";
            await SearchClick(null);
        }

        /// <summary>
        /// Also ensures the financier methods are loaded, because Walletclick and AddClick call
        /// this method directly after an account is added.
        /// </summary>
        private async Task LoadAllAccountsAsync()
        {
            await EnsureFinancierMethodsLoadedAsync();
            await AccountsModel._allAccList.LoadAllAccounts();
            Accountlist.Clear();
            // Accounts with GroupID "14" and SubGroupID "127", excluding disabled ones, become the
            // commission account choices.
            var commissionAccounts = AccountsModel._allAccList._usersList.Where(x => x.SubGroupID == "127" && x.GroupID == "14" && x.Status != "Disabled").ToList();
            foreach (var commissionAccount in commissionAccounts)
                Accountlist.Add(commissionAccount);
            OnPropertyChanged("Accountlist");

            WalletBankList.Clear();
            // The GroupID "3" and SubGroupID "21" pair is the same one passed to
            // OpenAccountAddAsync in Walletclick and AddClick, so a newly added account shows up
            // in this list.
            var walletBanks = AccountsModel._allAccList._usersList.Where(x => x.GroupID == "3" && x.SubGroupID == "21" && x.Status != "Disabled").ToList();
            foreach (var wbItem in walletBanks)
                WalletBankList.Add(wbItem);
            OnPropertyChanged("WalletBankList");

            // SubmitClick only checks that this id is not blank. With "-1", no account name is
            // found unless an account has that id, so the particular stays "Wallet/UPI/Card
            // Commissions".
            WalletCommisionAccs = "-1";
            // Null when no bank account matches. SubmitClick then stops with "Select a bank
            // account".
            WalletBank1 = WalletBankList.FirstOrDefault();
        }

        /// <summary>
        /// Each read builds a new list with an "All" entry first. SearchClick applies no cost
        /// centre filter when CostCenter is "All".
        /// </summary>
        public IEnumerable<Costcentre> CostCentreList
        {
            get
            {
                var results = PelbevanPref._CostCentreList.Data.ToList();
                results.Insert(0, new Costcentre { CostCent = "All", id = "All" });
                return results;
            }
        }

        public UPIWallet SelectedWallet { get; set; } = null!;

        /// <summary>
        /// True while SearchClick runs. It is cleared in SearchClick's finally block.
        /// </summary>
        private bool isSearching;
        /// <summary>
        /// Set by calls that arrive during a search. It makes that search run once more when it
        /// finishes.
        /// </summary>
        private bool searchAgain;

        private string _search = string.Empty;
        public string Search
        {
            get { return _search; }
            // Each text change starts a search without awaiting it. The isSearching guard folds
            // any that overlap into one later search.
            set { if (_search != value) { _search = value; OnPropertyChanged(); _ = SearchClick(null); } }
        }

        private bool _selectAll = false;
        public bool SelectAll
        {
            get { return _selectAll; }
            // Re-searching on change is what applies SelectAll, because new pending rows take
            // their selectRow value from it.
            set { if (_selectAll != value) { _selectAll = value; OnPropertyChanged(); _ = SearchClick(null); } }
        }

        private string _walletCommission = string.Empty;
        public string WalletCommission
        {
            get { return _walletCommission; }
            // Each edit recomputes WalletBalance, and SubmitClick requires that balance to be "0".
            set { if (_walletCommission != value) { _walletCommission = value; OnPropertyChanged(); findWalletSettleBalance(); } }
        }

        private string _walletBankAmount = string.Empty;
        public string WalletBankAmount
        {
            get { return _walletBankAmount; }
            set { if (_walletBankAmount != value) { _walletBankAmount = value; OnPropertyChanged(); findWalletSettleBalance(); } }
        }

        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(SearchClick);

        [JsonIgnore]
        public System.Windows.Input.ICommand AddBtn => new RelayCommand(AddClick);

        [JsonIgnore]
        public System.Windows.Input.ICommand WalletAdd => new RelayCommand(_ => Walletclick());

        [JsonIgnore]
        public IAsyncCommand SubmitBtn => new RelayCommandAsync(SubmitClick);

        [JsonIgnore]
        public System.Windows.Input.ICommand RowToggleBtn => new RelayCommand<UPIWallet>(RowToggleClick);

        /// <summary>
        /// Disabled rows are already confirmed and cannot be toggled. A null selection counts as
        /// false, so the first toggle selects the row.
        /// </summary>
        private void RowToggleClick(UPIWallet obj)
        {
            if (obj == null || !obj.enabled)
                return;

            obj.selectRow = !(obj.selectRow ?? false);
            getSelectedUPITotal();
        }

        /// <summary>
        /// The checks run in this order: date, bank account, commission account, then a zero
        /// difference and a non-zero bank amount. Any failure shows a message and writes nothing.
        /// </summary>
        private async Task SubmitClick(object obj)
        {
            string WalletSettleDate = "";
            string bankID = "";
            string CMSID = "";
            string CommissionParticular = "Wallet/UPI/Card Commissions";

            if (WalletDate != default)
            {
                WalletSettleDate = WalletDate.ToString("yyyy-MM-dd");
            }
            else
            {
                MessageBox2.GetService().ShowI("Select a date");
                return;
            }
            if (WalletBank1 != null)
            {
                bankID = WalletBank1.id;
            }
            else
            {
                MessageBox2.GetService().ShowI("Select a bank account");
                return;
            }
            if (!string.IsNullOrWhiteSpace(WalletCommisionAccs))
            {
                CMSID = WalletCommisionAccs;
                var commissionAccount = Accountlist.FirstOrDefault(x => x.id == WalletCommisionAccs);
                if (commissionAccount != null && !string.IsNullOrWhiteSpace(commissionAccount.Name))
                {
                    CommissionParticular = commissionAccount.Name;
                }
            }
            else
            {
                MessageBox2.GetService().ShowI("Select a commission account");
                return;
            }
            string changestatus = "";

            // This is a string comparison. It works because findWalletSettleBalance writes exactly
            // "0" when the rounded balance is zero. For example, a selected total of 1000, a
            // commission of 20 and a bank amount of 980 give "0".
            if (WalletBalance == "0")
            {
                if (WalletBankAmount != "0")
                {
                    // The receipt number is taken first and then turned into RecID. RecID is
                    // stamped on settled v1 lines and used as the receipt's entryno.
                    string RecInvoiceNo = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.receipt, true);
                    string RecID = await PelbeVanBaseLanes.WithBaseCodeAsync(Constants.VoucherRefMode.receipt, RecInvoiceNo);

                    var invArray = new List<string>();
                    var minDates = new List<DateTime>();
                    foreach (var item in UPIWalletList)
                    {
                        if (item.selectRow == true)
                        {
                            invArray.Add(item.InvNo);
                            // The row date string is built from DateTime.ToString() in SearchClick
                            // under the current culture, so it is parsed back the same way. A row
                            // without a readable date adds no date.
                            if (DateTime.TryParse(item.Date, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var transDate))
                                minDates.Add(transDate);

                            // v2 rows come from acctransaction, so they are confirmed by writing a
                            // cnfm timestamp into that row's moredetails JSON. The search reads a
                            // non-empty $.cnfm as confirm. If the stored text is not valid JSON, a
                            // new AccTransMoreDetails is written instead.
                            if (item.ver == "v2" && !string.IsNullOrEmpty(item.accID))
                            {
                                AccTransMoreDetails _more = new();
                                string dat = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `acctransaction` WHERE  `id` = '" + PelbeVanDb.MEs(item.accID) + "' ");

                                if (ZendeRixHelper.IsValidJson(dat))
                                {
                                    _more = JsonConvert.DeserializeObject<AccTransMoreDetails>(dat);
                                }
                                _more.cnfm = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                var defJson_More = JsonConvert.SerializeObject(_more, ZendeRixHelper.JsonSettings);

                                changestatus += " UPDATE `acctransaction` SET `moredetails` = '" + PelbeVanDb.MEs(defJson_More) + "' WHERE `id` = '" + PelbeVanDb.MEs(item.accID) + "' ; ";
                            }
                            else
                            {
                                // v1 rows are confirmed by setting cusother to REC plus RecID on
                                // the invoice lines. Lines already marked REC are left alone, so
                                // the earlier settled share of a Partial invoice keeps its older
                                // receipt.
                                changestatus += " UPDATE `sales_items` SET `cusother` = 'REC" + RecID + "' WHERE(`InvoiceNo` = '" + PelbeVanDb.MEs(item.InvNo) + "' AND  `invoicetype` = '" + PelbeVanDb.MEs(item.InvType) + "' AND COALESCE(`cusother`,'') NOT LIKE 'REC%' ); ";
                            }
                        }
                    }
                    // Sorting orders the Memo list, and it makes First and Last of minDates the
                    // earliest and latest transaction dates in the narration.
                    invArray.Sort();
                    minDates.Sort();
                    string WalletJVN = "";
                    string invGroup = string.Join(",", invArray.ToArray());

                    double WalletCommissionValue = Math.Round(ZendeRixHelper.ToDouble(WalletCommission), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

                    if (WalletCommissionValue > 0)
                    {
                        // The fallback query gives 1001 when `journal` is empty, because
                        // COALESCE(MAX, 1000) + 1 = 1001.
                        string JvNo = await PelbeVanBaseLanes.NextDocNoAsync(Constants.VoucherRefMode.journal, "SELECT COALESCE(MAX(CONVERT(`jvno`, SIGNED)),1000)+1 FROM `journal`");

                        // Any rows already carrying this jvno are deleted first. Then two rows are
                        // inserted: a debit of the commission to account CMSID and an equal credit
                        // to particular id -2. Both rows carry the comma-joined invoice numbers as
                        // Memo.
                        WalletJVN += " DELETE FROM `journal` WHERE (`jvno` = '" + JvNo + "'); INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`,  `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`) VALUES ('','" + WalletSettleDate + "', '" + PelbeVanDb.MEs(WalletCommissionValue.ToString()) + "'  , '0', '" + PelbeVanDb.MEs(invGroup) + "', '" + PelbeVanDb.MEs(CommissionParticular) + "', 'Transaction AS on " + minDates.First().ToString("dd/MM/yyyy") + "   to " + minDates.Last().ToString("dd/MM/yyyy") + "','" + JvNo + "','" + CMSID + "','WUC');  INSERT INTO `journal` (`id`,`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`,`ParticulerId`,`ac`) VALUES  ('','" + WalletSettleDate + "', '0', '" + PelbeVanDb.MEs(WalletCommissionValue.ToString()) + "', '" + PelbeVanDb.MEs(invGroup) + "', 'Wallet/UPI/Card Receivable',  'Transaction AS on " + minDates.First().ToString("dd/MM/yyyy") + " to " + minDates.Last().ToString("dd/MM/yyyy") + "'  ,'" + JvNo + "','-2','WUC');";
                    }

                    // The receipt's moredetails records only the logged-in user's id.
                    var AccDet_Reciept = JsonConvert.SerializeObject(new AccTransMoreDetails()
                    {
                        user = PelbevanPref._runtime.LoginData.userId
                    }, ZendeRixHelper.JsonSettings);

                    // The status updates, the replacement of any receipt with the same entryno and
                    // perfix REC, the receipt insert and the journal statements go in a single
                    // MySQLWorkAsync call. The receipt is tagged PelbevanRef 'UPI_CARD', which the
                    // receipt part of the search excludes, so it never shows up as a row itself.
                    bool isCompleted = await PelbeVanDb.MySQLWorkAsync(changestatus + " DELETE FROM `acctransaction` WHERE (`entryno` = '" + RecID + "' AND `perfix`='REC'); INSERT INTO `acctransaction`(`date`, `Reference`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`,`ccc`, `entryno`,`perfix`,  `PelbevanRef`,`moredetails`) VALUES ('" + WalletSettleDate + "', '" + RecID + "', '" + bankID + "',   '-2', '" + PelbeVanDb.MEs(WalletRemarks) + "', 'Receipt', '" + PelbeVanDb.MEs(WalletBankAmount) + "','E-Transfer', '" + RecID + "',  'REC', 'UPI_CARD', '" + PelbeVanDb.MEs(AccDet_Reciept) + "');" + WalletJVN, "Added");
                    // The fields are reset only on success. Setting WalletBankAmount and
                    // WalletCommission also runs findWalletSettleBalance through their setters.
                    // The new search then shows the settled rows as Confirm.
                    if (isCompleted)
                    {
                        WalletRemarks = "";
                        WalletSelectedTotal = "0";
                        WalletBankAmount = "0";
                        WalletCommission = "0";
                        WalletBalance = "0";
                        WalletDate = DateTime.Now;
                        await SearchClick(null);
                    }
                }
                else
                    MessageBox2.GetService().ShowI("Enter debited amount");
            }
            else
                MessageBox2.GetService().ShowI("Difference Should be zero!");
        }

        /// <summary>
        /// Opens the add-account dialog with the wallet bank group ids, refreshes the cached
        /// finance accounts and reloads both account lists.
        /// </summary>
        private async Task Walletclick()
        {
            await PelbeVanHelper2.GetService().OpenAccountAddAsync("", "3", "21");
            await AccountsModel._financeAccounts.LastUpdated();
            await LoadAllAccountsAsync();
            OnPropertyChanged("WalletBankList");
        }

        public ObservableCollection<UPIWallet> UPIWalletList { get; set; } = new ObservableCollection<UPIWallet>();

        private async void AddClick(object obj)
        {
            await PelbeVanHelper2.GetService().OpenAccountAddAsync("", "3", "21");
            await AccountsModel._financeAccounts.LastUpdated();
            await LoadAllAccountsAsync();
            OnPropertyChanged("Accountlist");
        }

        private void AddUPIWallet(UPIWallet wallet)
        {
            UPIWalletList.Add(wallet.ShallowCopy()!);
            OnPropertyChanged("UPIWalletList");
        }

        private async Task SearchClick(object obj)
        {
            // Calls made while a search is running return at once; one more search runs after it.
            if (isSearching)
            {
                searchAgain = true;
                return;
            }

            isSearching = true;

            try
            {
                await EnsureFinancierMethodsLoadedAsync();

                // A stale or blank selection is written back as All, so the filters below and the
                // UI agree.
                var effectiveMethods = ResolvePaymentMethods();
                if (!string.Equals(PaymentMethods, effectiveMethods, StringComparison.Ordinal))
                {
                    PaymentMethods = effectiveMethods;
                }

                // The yyyy-MM-dd strings feed the BETWEEN date ranges. The dd/MM/yyyy form is only
                // for the heading text.
                string startDate = FromDate.ToString("yyyy-MM-dd");
                string endDate = ToDate.ToString("yyyy-MM-dd");
                TxtWalletDate = "Transaction from " + FromDate.ToString("dd/MM/yyyy") + " to " + ToDate.ToString("dd/MM/yyyy");
                string SearchText = "";
                string SearchTextR = "";

                if (!string.IsNullOrEmpty(Search))
                {
                    // Sale and order parts search the customer name and invoice number. The
                    // receipt part searches the debit account name, prefix plus entry number, and
                    // reference.
                    string _search = PelbeVanDb.MEs(Search);
                    SearchText = " AND ( `CosName` LIKE '%" + _search + "%' OR `InvoiceNo` LIKE '%" + _search + "%') ";
                    SearchTextR = " AND ( COALESCE(dr.`Name`,'') LIKE '%" + _search + "%' OR CONCAT(COALESCE(a.`perfix`,''), COALESCE(a.`entryno`,'')) LIKE '%" + _search + "%' OR COALESCE(a.`Reference`,'') LIKE '%" + _search + "%') ";
                }

                SearchText += PelbeVanBranchScope.And("s.`outlet_id`");
                SearchTextR += PelbeVanBranchScope.And("a.`outlet_id`");

                // There are three separate filters because sales_items, part-payment
                // acctransaction rows and receipts each use their own method column and their own
                // rules for All.
                var methodSqlSales = BuildWalletSalesItemsMethodFilter(effectiveMethods);
                var methodSqlAcct = BuildWalletAcctransactionMethodFilter(effectiveMethods);
                var methodSqlReceipt = BuildWalletReceiptMethodFilter(effectiveMethods);
                string statusFilter = "";
                // Pending keeps Pending and Partial invoices. Confirm keeps every status except
                // Pending, including Partial. Partial rows are split into settled and open rows
                // further down.
                if (Status == "Pending")
                {
                    statusFilter = " WHERE `Status` IN ('Pending','Partial') ";
                }
                else if (Status == "Confirm")
                {
                    statusFilter = " WHERE `Status` <> 'Pending' ";
                }

                string costProj = "";
                string costR = "";
                // Sale and order parts match the cost centre stored in moredetails at
                // $.Orderx.cost_center. Receipts match $.centres in their own moredetails.
                if (CostCenter != null && CostCenter != "All")
                {
                    costProj = "and COALESCE(m.`MoreDetails`->>'$.Orderx.cost_center','')='" + PelbeVanDb.MEs(CostCenter) + "'";
                    costR = " AND COALESCE(a.`moredetails`->>'$.centres','')='" + PelbeVanDb.MEs(CostCenter) + "' ";
                }

                // Part 1 groups sales_items per invoice. Its status is Pending when no line is
                // settled, MAX(cusother) when all lines are settled and Partial otherwise, and
                // SettledAmt sums GTotal of the settled lines. Parts 2 and 3 join 'Part'-paid
                // sales and orders to acctransaction rows credited to -2. Part 4 lists standalone
                // receipts credited to -2. The outer query applies the status filter and sorts by
                // InvoiceNo.
                var full_txt = "SELECT * FROM " +
                 /*1*/" (SELECT `InvoiceNo`,`invoicetype`, date AS 'Date', `CosName` AS 'Customer', `ccc` AS  'Method',`refinvoice`, ROUND(sum(Total), 2) AS 'SubTotal',ROUND(sum(Total * s.Disc / 100), 2) AS 'Discount',  ROUND(sum(TaxAmd), 2) AS 'Taxamd', sum(GTotal) + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'InvoiceTotal',  CONCAT('CASH : ', `payment`, '\n', `ccc`, ' : ', `cardpayment`) AS 'PaidAmount',`cardpayment` AS 'CardAmount',  CASE WHEN SUM((COALESCE(`cusother`,'') LIKE 'REC%' OR LOWER(COALESCE(`cusother`,'')) = 'confirm')) = 0 THEN 'Pending'  WHEN SUM((COALESCE(`cusother`,'') LIKE 'REC%' OR LOWER(COALESCE(`cusother`,'')) = 'confirm')) = COUNT(*) THEN MAX(`cusother`) ELSE 'Partial' END AS 'Status',  'v1' AS 'ver', '' AS 'accID',  COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm',  SUM(IF((COALESCE(`cusother`,'') LIKE 'REC%' OR LOWER(COALESCE(`cusother`,'')) = 'confirm'), `GTotal`, 0)) AS 'SettledAmt'  FROM `sales_items` s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='sales_items' ) m on s.`InvoiceNo`=`m`.RefNo  WHERE (`Date` BETWEEN '" + startDate + "' AND '" + endDate + "') " +
                    costProj + SearchText + methodSqlSales + " AND `BillStatus`!='Disable' GROUP BY s.`InvoiceNo` UNION ALL " +
                 /*2*/"SELECT `InvoiceNo`, `invoicetype`,  s.`Date`, `Customer`,  `Method`, `refinvoice`, `SubTotal`, `Discount`, `Taxamd`, `InvoiceTotal`, CONCAT('PART PAYMENT', '\n', a.`ccc`, ' : ', `Amount`) AS 'PaidAmount',  `Amount` AS 'CardAmount', IF(COALESCE(a.`moredetails`->'$.cnfm','') = '','Pending','confirm') AS 'Status', 'v2' AS 'ver', a.`id`  AS 'accID', `Comm`, 0 AS 'SettledAmt' FROM ( SELECT `InvoiceNo`,`invoicetype`, date AS 'Date', `CosName` AS 'Customer', `ccc`  AS 'Method',`refinvoice`, ROUND(sum(Total), 2) AS 'SubTotal', ROUND(sum(Total * s.Disc / 100), 2) AS 'Discount',ROUND(sum(TaxAmd), 2)  AS 'Taxamd', sum(GTotal)  + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0)AS 'InvoiceTotal',`cardpayment` AS 'CardAmount',   COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm' FROM `sales_items` s LEFT OUTER JOIN (select * from moredetails where   moredetails.Table='sales_items' ) m on s.`InvoiceNo`=`m`.RefNo WHERE (`Date` BETWEEN '" + startDate + "' AND '" + endDate + "')  " + costProj + SearchText + " AND `ccc`='Part' AND `BillStatus`!='Disable' GROUP BY s.`InvoiceNo` ) s,  acctransaction a WHERE s.`InvoiceNo`=a.`Reference` AND a.`Type` IN ('Invoice') AND a.`AccountCr`='-2'  AND COALESCE(a.`PelbevanRef`,'') <> 'Disable' " + methodSqlAcct + " UNION ALL " +
                 /*3*/"SELECT `InvoiceNo`,  `invoicetype`,  s.`Date`, `Customer`, `Method`, `refinvoice`, `SubTotal`, `Discount`, `Taxamd`, `InvoiceTotal`, CONCAT('PART PAYMENT',  '\n', a.`ccc`, ' : ', `Amount`) AS 'PaidAmount', `Amount` AS 'CardAmount', IF(COALESCE(a.`moredetails`->'$.cnfm','') = '','Pending',  'confirm') AS 'Status', 'v2' AS 'ver', a.`id` AS 'accID', `Comm`, 0 AS 'SettledAmt' FROM ( SELECT `InvoiceNo`,`invoicetype`, date  AS 'Date', `CosName` AS 'Customer', `ccc` AS 'Method',`refinvoice`, ROUND(sum(Total), 2) AS 'SubTotal', ROUND(sum(Total * s.Disc / 100), 2)  AS 'Discount',ROUND(sum(TaxAmd), 2) AS 'Taxamd', sum(GTotal) + COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'InvoiceTotal',`cardpayment`  AS 'CardAmount',  COALESCE(m.`moredetails`->'$.Shipmentx.cardFeeAmt',0) AS 'Comm' FROM `orders` s LEFT OUTER JOIN (select * from moredetails where moredetails.Table='orders' ) m on s.`InvoiceNo`=`m`.RefNo WHERE (`Date` BETWEEN '" + startDate + "' AND '" + endDate + "') " + costProj + " " + SearchText + " AND `BillStatus`!='Disable' GROUP BY s.`InvoiceNo` ) s, acctransaction a WHERE s.`InvoiceNo`=a.`Reference` AND a.`Type` IN ('Order')  AND a.`AccountCr`='-2'  AND COALESCE(a.`PelbevanRef`,'') <> 'Disable' " + methodSqlAcct + " UNION ALL " +
                 /*4*/"SELECT CONCAT(COALESCE(a.`perfix`,''), COALESCE(a.`entryno`,'')) AS `InvoiceNo`, 'Receipt' AS `invoicetype`, a.`date` AS 'Date',  COALESCE(dr.`Name`, '') AS 'Customer', a.`ccc` AS 'Method', COALESCE(a.`Reference`, '') AS `refinvoice`, 0 AS 'SubTotal', 0 AS 'Discount',  0 AS 'Taxamd', a.`Amount` AS 'InvoiceTotal', CONCAT(a.`ccc`, ' : ', a.`Amount`) AS 'PaidAmount', a.`Amount` AS 'CardAmount',  IF(COALESCE(a.`moredetails`->'$.cnfm','') = '','Pending','confirm') AS 'Status', 'v2' AS 'ver', CAST(a.`id` AS CHAR) AS 'accID', '0' AS 'Comm', 0 AS 'SettledAmt'  FROM `acctransaction` a LEFT OUTER JOIN (" + Msql.AllAccounts(true) + ") dr ON dr.id = a.`AccountDr`  WHERE a.`Type` = 'Receipt' AND a.`AccountCr` = '-2' AND COALESCE(a.`PelbevanRef`,'') NOT IN ('Disable','UPI_CARD')  AND (a.`date` BETWEEN '" + startDate + "' AND '" + endDate + "') " + costR + SearchTextR + methodSqlReceipt +
                    /*5*/" ) x " + statusFilter + " ORDER BY `InvoiceNo`;";

                // Cleared before streaming, so the list holds only the rows of the latest query.
                UPIWalletList.Clear();
                await foreach (var row in PelbeVanDb.MySQLStreamAsync<WalletUpiCardDataRow>(full_txt, r => new WalletUpiCardDataRow
                {
                    InvoiceNo = r.GetString("InvoiceNo"),
                    invoicetype = r.GetString("invoicetype"),
                    Date = r.GetDateTime("Date"),
                    Customer = r.GetString("Customer"),
                    Method = r.GetString("Method"),
                    refinvoice = r.GetString("refinvoice"),
                    SubTotal = r.GetDouble("SubTotal"),
                    Discount = r.GetDouble("Discount"),
                    Taxamd = r.GetDouble("Taxamd"),
                    InvoiceTotal = r.GetDouble("InvoiceTotal"),
                    PaidAmount = r.GetString("PaidAmount"),
                    CardAmount = r.GetDouble("CardAmount"),
                    Status = r.GetString("Status"),
                    ver = r.GetString("ver"),
                    accID = r.GetString("accID"),
                    Comm = r.GetString("Comm"),
                    SettledAmt = r.IsDBNull(r.GetOrdinal("SettledAmt")) ? 0 : Convert.ToDouble(r["SettledAmt"]),
                }))
                {
                    var CurrencyDecimal = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

                    // A Partial invoice becomes a disabled Confirm row for the settled amount and,
                    // when something remains, a selectable Pending row for the rest. For example,
                    // a card amount of 500 with 300 settled gives "SETTLED" 300 and "EDITED" 200.
                    if (row.Status == "Partial")
                    {
                        double settledAmt = Math.Round(row.SettledAmt, CurrencyDecimal);
                        double editedAmt = Math.Round((row.CardAmount ?? 0) - row.SettledAmt, CurrencyDecimal);
                        // The text produced here is what SubmitClick parses under the current culture.
                        string invDate = row.Date.ToString() ?? string.Empty;
                        double invTotal = Math.Round(row.InvoiceTotal ?? 0, CurrencyDecimal);


                        // Under the Pending filter the settled half is hidden, and under the
                        // Confirm filter the open half is hidden.
                        if (Status != "Pending")
                        {
                            AddUPIWallet(new UPIWallet
                            {
                                Date = invDate,
                                InvNo = row.InvoiceNo,
                                InvType = row.invoicetype,
                                Customer = row.Customer,
                                Method = row.Method,
                                Ref = row.refinvoice,
                                InvTotal = invTotal,
                                Payment = "SETTLED\n" + row.Method + " : " + settledAmt.ToString(),
                                Status = "Confirm",
                                CardAmount = settledAmt,
                                Comm = 0,
                                selectRow = null,
                                enabled = false,
                                ver = row.ver,
                                accID = row.accID,
                            });
                        }

                        if (Status != "Confirm")
                        {
                            // No open row is added when the remaining amount is zero or below.
                            if (editedAmt > 0)
                            {
                                AddUPIWallet(new UPIWallet
                                {
                                    Date = invDate,
                                    InvNo = row.InvoiceNo,
                                    InvType = row.invoicetype,
                                    Customer = row.Customer,
                                    Method = row.Method,
                                    Ref = row.refinvoice,
                                    InvTotal = invTotal,
                                    Payment = "EDITED\n" + row.Method + " : " + editedAmt.ToString(),
                                    Status = "Pending",
                                    CardAmount = editedAmt,
                                    Comm = 0,
                                    selectRow = SelectAll,
                                    enabled = true,
                                    ver = row.ver,
                                    accID = row.accID,
                                });
                            }
                        }
                    }
                    else
                    {
                        var s_enabled = true;
                        bool? s_selRow;
                        // Part 1 returns the cusother value, such as REC plus a receipt id, when
                        // every line is settled. The other parts return "confirm". Either one
                        // makes a disabled row with a null selection.
                        if (row.Status.ToLower() == "confirm" || row.Status.Contains("REC"))
                        {
                            s_enabled = false;
                            s_selRow = null;
                        }
                        else if (SelectAll) { s_selRow = true; }
                        else { s_selRow = false; }

                        AddUPIWallet(new UPIWallet
                        {
                            Date = row.Date.ToString() ?? string.Empty,
                            InvNo = row.InvoiceNo,
                            InvType = row.invoicetype,
                            Customer = row.Customer,
                            Method = row.Method,
                            Ref = row.refinvoice,
                            InvTotal = Math.Round(row.InvoiceTotal ?? 0, CurrencyDecimal),
                            Payment = row.PaidAmount,
                            Status = row.Status.ToLower() == "confirm" || row.Status.Contains("REC") ? "Confirm" : "Pending",
                            CardAmount = row.CardAmount ?? 0,
                            Comm = ZendeRixHelper.ToDouble(row.Comm),
                            selectRow = s_selRow,
                            enabled = s_enabled,
                            ver = row.ver,
                            accID = row.accID,
                        }.ShallowCopy());
                    }
                }

                // Totals are recomputed once after all rows are in, so SelectAll selections are
                // counted.
                getSelectedUPITotal();
            }
            catch (Exception ex)
            {
                // Any failure is shown as a message instead of being thrown, because Search and
                // SelectAll start this method without awaiting it.
                MessageBox2.GetService().ShowE(ex.Message);
            }
            finally
            {
                // The flag is cleared before the queued re-run so that the re-run is not treated
                // as overlapping itself.
                isSearching = false;
                if (searchAgain)
                {
                    searchAgain = false;
                    await SearchClick(null);
                }
            }
        }



        /// <summary>
        /// Sums CardAmount and Comm over the selected rows only, and rounds both to the currency's
        /// decimals.
        /// </summary>
        private void getSelectedUPITotal()
        {
            double total = 0;
            double comm = 0;
            foreach (UPIWallet item in UPIWalletList)
            {
                if (item.selectRow == true)
                {
                    total += item.CardAmount;
                    comm += item.Comm;
                }
            }
            WalletCommission = Math.Round(ZendeRixHelper.ToDouble(comm.ToString()), PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
            WalletSelectedTotal = Math.Round(ZendeRixHelper.ToDouble(total.ToString()), PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
            // Called explicitly because the setters only recompute when a value actually changes,
            // and WalletSelectedTotal has no recomputing setter.
            findWalletSettleBalance();
        }

        /// <summary>
        /// Computes selected total minus commission minus bank amount. For example, 1000 − 25 − 975
        /// gives "0", while 1000 − 25 − 900 gives 75.
        /// </summary>
        private void findWalletSettleBalance()
        {
            string txtTotalWAmt = WalletSelectedTotal;
            string txtWComm = WalletCommission;
            string walletBankAmount = WalletBankAmount;

            // Empty fields are shown as "0". Assigning WalletCommission or WalletBankAmount
            // re-enters this method through their setters, and the nested call finds nothing
            // empty.
            if (txtTotalWAmt == "") { WalletSelectedTotal = "0"; }
            if (txtWComm == "") { WalletCommission = "0"; }
            if (walletBankAmount == "") { WalletBankAmount = "0"; }

            double TotalWAmt = ZendeRixHelper.ToDouble(txtTotalWAmt);
            double WComm = ZendeRixHelper.ToDouble(txtWComm);
            double WAmt = ZendeRixHelper.ToDouble(walletBankAmount);

            double balance = Math.Round(TotalWAmt - WComm - WAmt, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);


            // Zero is written as exactly "0", so SubmitClick's string check passes. Negative zero
            // also compares equal to 0 here.
            WalletBalance = ((balance == 0) ? "0" : balance.ToString());
            OnPropertyChanged(nameof(WalletBalance));
            OnPropertyChanged(nameof(WalletSelectedTotal));
            OnPropertyChanged(nameof(WalletCommission));
            OnPropertyChanged(nameof(WalletBankAmount));
        }

        /// <summary>
        /// Only Card and UPI are matched on their own. Any other value, including All or a
        /// financier name, falls back to UPI or Card for the invoice part.
        /// </summary>
        private string BuildWalletSalesItemsMethodFilter(string paymentMethods)
        {
            return paymentMethods switch
            {
                "Card" => " AND `ccc`='Card' ",
                "UPI" => " AND `ccc`='UPI' ",
                _ => " AND ( `ccc`='UPI' OR `ccc`='Card') "
            };
        }

        /// <summary>
        /// Card and UPI also keep 'Other' entries credited to -2. All uses an IN list of UPI, Card,
        /// Other and the financier names. Any other value matches that method exactly.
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
                return " AND " + BuildWalletMethodInClause("a.`ccc`", GetWalletReceivableMethods());
            }

            return " AND a.`ccc`='" + PelbeVanDb.MEs(paymentMethods) + "' ";
        }

        /// <summary>
        /// Same as the part-payment filter except that Card and UPI match alone, and All leaves out
        /// Other.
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

            return " AND a.`ccc`='" + PelbeVanDb.MEs(paymentMethods) + "' ";
        }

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
        /// Blank values are dropped and case-insensitive duplicates are removed, keeping the first.
        /// For example, UPI, Card and upi produce an IN list of 'UPI' and 'Card' only.
        /// </summary>
        private static string BuildWalletMethodInClause(string column, IEnumerable<string> methods)
        {
            var sqlValues = methods
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(m => "'" + PelbeVanDb.MEs(m) + "'");
            return column + " IN (" + string.Join(", ", sqlValues) + ") ";
        }
    }
}
