/*
 * Builds the day-closing screen for sales. It totals sales, purchases, receipts, payments and
 * expenses for every counter of the currently open day, shows one category at a time as labelled
 * rows and a pie chart, and closes the day. Every figure is scoped by StatusString: a quoted list
 * of the closing marks of this day's counters, plus '' for records not yet closed, which each
 * query puts in an IN clause. The constructor and the Refresh command fill the inherited lists and
 * the Total* properties, and SelectStatusCommand switches the breakdown held in status. Closing
 * the day checks that no counter is open and that a day is open. It then stores a JSON snapshot of
 * this view model in daily_closing, stamps the open day row with the closing time, optionally
 * prints, and clears everything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ClosedXML.Excel;
using Microsoft.Win32;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanCounterCloseHelper;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// Takes its list containers (_CashCounterList, _DeptList, _ItemList, _Purchaselist,
    /// _Receiptlist, _Paymentlist, _Expencelist) and the loginID field from DailyCloseVM. It adds
    /// the breakdown panel state: seven row flags, a loading flag and the five headline totals. The
    /// `status` property declared here is a BusinessStatus and hides the inherited string `status`,
    /// which loadcountercl reaches as base.status.
    /// </summary>
    public class DayCounterVM : DailyCloseVM
    {
        public int billno;
        /// <summary>
        /// Only the status getter creates this, on first read, so code that reads through the
        /// property never sees null.
        /// </summary>
        private BusinessStatus _status;
        private double _Totalsales;
        private double totalPurchase;
        private double _TotalReceipt;
        private double _TotalPayment;
        private double _TotalExpense;
        /// <summary>
        /// True while a breakdown is loading. HideAllBusProgress sets it and ApplyGridVisibility
        /// clears it, so the two always run as a pair around a LoadBus* call.
        /// </summary>
        private bool _prgsBusStDGLoad;
        /// <summary>
        /// Each of these seven flags shows one row of the breakdown. ApplyGridVisibility turns a
        /// row on when the matching StatusN label is non-empty.
        /// </summary>
        private bool _gridBusStD1Vis;
        private bool _gridBusStD2Vis;
        private bool _gridBusStD3Vis;
        private bool _gridBusStD4Vis;
        private bool _gridBusStD5Vis;
        private bool _gridBusStD6Vis;
        private bool _gridBusStD7Vis;

        /// <summary>
        /// Bound collection of pie slices. The instance is never replaced; UpdateChart empties and
        /// refills it, so the chart stays attached to the same object.
        /// </summary>
        public ObservableCollection<BusinessStatus.ChartSlice> ChartSlices { get; } = new();


        /// <summary>
        /// Defaults to true, so a day close prints its summary unless the option is turned off.
        /// </summary>
        private bool _chkwthprnt = true;

        /// <summary>
        /// Starts every load without waiting for it. cashlist runs to the end, loadcountercl is
        /// async void, and the Tasks of the other loaders are discarded, so each runs up to its
        /// first database await and finishes later. reloadClosing can therefore fire before the
        /// data has arrived. loadpurchasedata has no try/catch, so an error there stays inside the
        /// Task the constructor ignores.
        /// </summary>
        public DayCounterVM()
        {
            cashlist(false);
            loadcountercl("","");
            loaddepartment();
            loaditems();
            reloadClosing();
            loadsummarydata();
            loadpurchasedata();
        }
        /// <summary>
        /// The setter compares references, so it only notifies when a different BusinessStatus is
        /// assigned. The LoadBus* methods change fields of the same instance, so they raise no
        /// change for status itself.
        /// </summary>
        public BusinessStatus status
        {
            get { return _status ?? (_status = new BusinessStatus()); }
            set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(nameof(status));
            }
        }
        /// <summary>
        /// Refills the slices from status.GetPieSlices() after each LoadBus* has filled status, so
        /// the chart shows whichever category was loaded last.
        /// </summary>
        public void UpdateChart()
        {
            ChartSlices.Clear();
            foreach (var slice in status.GetPieSlices())
            {
                ChartSlices.Add(slice);
            }
        }
        /// <summary>
        /// Runs at the end of each successful LoadBus*. It shows a row for every label the load
        /// filled in and clears the loading flag. For example, after LoadBusReceipts sets Status1
        /// to Status3, those three rows become visible. If a load throws before this point, the
        /// rows stay hidden and the loading flag stays on.
        /// </summary>
        private void ApplyGridVisibility()
        {
            gridBusStD1Vis = !string.IsNullOrEmpty(status.Status1);
            gridBusStD2Vis = !string.IsNullOrEmpty(status.Status2);
            gridBusStD3Vis = !string.IsNullOrEmpty(status.Status3);
            gridBusStD4Vis = !string.IsNullOrEmpty(status.Status4);
            gridBusStD5Vis = !string.IsNullOrEmpty(status.Status5);
            gridBusStD6Vis = !string.IsNullOrEmpty(status.Status6);
            gridBusStD7Vis = !string.IsNullOrEmpty(status.Status7);

            prgsBusStDGLoad = false;
        }
        /// <summary>
        /// A new RelayCommand is created on every read. It receives the command parameter as a
        /// string tag.
        /// </summary>
        public ICommand SelectStatusCommand => new RelayCommand<string>(OnSelectStatusCommandClicked);

        /// <summary>
        /// Tags are matched exactly and case-sensitively against 'Sales', 'Purchases', 'Receipts',
        /// 'Payments' and 'Expenses'. A null or empty tag returns before anything changes. Any
        /// other tag still hides all rows and leaves the loading flag on, because
        /// HideAllBusProgress runs before the switch. The chosen load is not awaited, so the
        /// handler returns at once.
        /// </summary>
        private void OnSelectStatusCommandClicked(string tag)
        {
            if (string.IsNullOrEmpty(tag)) return;
            HideAllBusProgress();


            switch (tag)
            {
                case "Sales":
                    LoadBusSales();
                    return;
                case "Purchases":

                    LoadBusPurchases();
                    return;
                case "Receipts":
                    LoadBusReceipts();
                    return;
                case "Payments":
                    LoadBusPayments();
                    return;
                case "Expenses":
                    LoadBusExpenses();
                    return;
            }


        }

        /// <summary>
        /// Headline totals for the open day. loadsummarydata fills them and AllClear sets them to
        /// 0. Like every property here, the setter skips the notification when the value is
        /// unchanged.
        /// </summary>
        public double Totalsales
        {
            get { return _Totalsales; }
            set
            {
                if (_Totalsales == value) return;
                _Totalsales = value;
                OnPropertyChanged(nameof(Totalsales));
            }

        }

        public double TotalPurchase
        {
            get { return totalPurchase; }
            set
            {
                if (totalPurchase == value) return;
                totalPurchase = value;
                OnPropertyChanged(nameof(TotalPurchase));
            }

        }

        public double TotalReceipt
        {
            get { return _TotalReceipt; }
            set
            {
                if (_TotalReceipt == value) return;
                _TotalReceipt = value;
                OnPropertyChanged(nameof(TotalReceipt));
            }
        }
        public double TotalPayment
        {
            get { return _TotalPayment; }
            set
            {
                if (_TotalPayment == value) return;
                _TotalPayment = value;
                OnPropertyChanged(nameof(TotalPayment));
            }
        }
        public double TotalExpense
        {
            get { return _TotalExpense; }
            set
            {
                if (_TotalExpense == value) return;
                _TotalExpense = value;
                OnPropertyChanged(nameof(TotalExpense));
            }
        }
        public bool prgsBusStDGLoad
        {
            get { return _prgsBusStDGLoad; }
            set
            {
                if (_prgsBusStDGLoad == value) return;
                _prgsBusStDGLoad = value;
                OnPropertyChanged(nameof(prgsBusStDGLoad));
            }
        }

        public bool gridBusStD1Vis
        {
            get { return _gridBusStD1Vis; }
            set
            {
                if (_gridBusStD1Vis == value) return;
                _gridBusStD1Vis = value;
                OnPropertyChanged(nameof(gridBusStD1Vis));
            }

        }
        public bool gridBusStD2Vis
        {
            get { return _gridBusStD2Vis; }
            set
            {
                if (_gridBusStD2Vis == value) return;
                _gridBusStD2Vis = value;
                OnPropertyChanged(nameof(gridBusStD2Vis));
            }
        }
        public bool gridBusStD3Vis
        {
            get { return _gridBusStD3Vis; }
            set
            {
                if (_gridBusStD3Vis == value) return;
                _gridBusStD3Vis = value;
                OnPropertyChanged(nameof(gridBusStD3Vis));
            }
        }
        public bool gridBusStD4Vis
        {
            get { return _gridBusStD4Vis; }
            set
            {
                if (_gridBusStD4Vis == value) return;
                _gridBusStD4Vis = value;
                OnPropertyChanged(nameof(gridBusStD4Vis));
            }
        }
        public bool gridBusStD5Vis
        {
            get { return _gridBusStD5Vis; }
            set
            {
                if (_gridBusStD5Vis == value) return;
                _gridBusStD5Vis = value;
                OnPropertyChanged(nameof(gridBusStD5Vis));
            }
        }
        public bool gridBusStD6Vis
        {
            get { return _gridBusStD6Vis; }
            set
            {
                if (_gridBusStD6Vis == value) return;
                _gridBusStD6Vis = value;
                OnPropertyChanged(nameof(gridBusStD6Vis));
            }
        }
        public bool gridBusStD7Vis
        {
            get { return _gridBusStD7Vis; }
            set
            {
                if (_gridBusStD7Vis == value) return;
                _gridBusStD7Vis = value;
                OnPropertyChanged(nameof(gridBusStD7Vis));
            }
        }

                     public bool chkwthprnt
            {
                get { return _chkwthprnt; }
                set
                {
                    if (_chkwthprnt == value) return;
                    _chkwthprnt = value;
                    OnPropertyChanged(nameof(chkwthprnt));
                }
            }
            /// <summary>
            /// JsonIgnore matters here because dayclosingClick serializes this whole view model
            /// into daily_closing.moredetails. The command objects are kept out of that JSON.
            /// </summary>
            [JsonIgnore]
            public IAsyncCommand Refreshbtn => new RelayCommandAsync(refreshClick);

            [JsonIgnore]
            public IAsyncCommand DayClosingBtn => new RelayCommandAsync(dayclosingClick);

             /// <summary>
             /// The order of steps is fixed. It reads the day details and serializes the snapshot,
             /// then two guards may abort. If both pass, it inserts the closing row, stamps the day
             /// row, prints if chosen and only then empties the lists. In `opening`, a `Status` of
             /// '' means still open, which is what the counting queries test for.
             /// </summary>
             private async Task dayclosingClick(object obj)
            {

                // Taken once, before any await, and written into opening.Status, so every open day
                // row gets the same closing mark. loadpurchasedata later pairs
                // daily_closing.closing_date with opening.Status by equality.
                string closingTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string openDayCount;

            #region cashdetails

               // Reads `day` from the moredetails JSON of the open day row. JSON_VALID turns
               // non-JSON moredetails into NULL, which then fails the type test.
               // PelbeVanBranchScope.Cond adds the outlet condition to each opening query.
               _CashCounterList.ClosingDetails.day =await PelbeVanDb.MySQLStringAsync("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.day' ELSE null END  ) AS 'day' FROM `opening` WHERE "+PelbeVanBranchScope.Cond("`outlet_id`")+" AND (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END ) = 'day' AND Status = '';") ;
               // The `start` stored here travels inside the serialized snapshot. loadpurchasedata
               // reads it back from the latest closing as its 'Day Start' row.
               _CashCounterList.ClosingDetails.start =await PelbeVanDb.MySQLStringAsync("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.start' else null  end)  AS 'start' FROM `opening` WHERE "+PelbeVanBranchScope.Cond("`outlet_id`")+" AND Status='' AND (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' else null end) = 'day'") ;

                _CashCounterList.ClosingDetails.type = "day";

                _CashCounterList.ClosingDetails.Staffid = SettingsModel._PelbevanSet.staff_id;
                // The staff id is passed through MySqlHelper.EscapeString before it is placed
                // between quotes in the query.
                _CashCounterList.ClosingDetails.StaffName = await PelbeVanDb.MySQLStringAsync("SELECT fname_staff FROM staff_register WHERE idstaff_register =  '"+MySqlHelper.EscapeString($"{SettingsModel._PelbevanSet.staff_id}")+"'") ;

                // Snapshot of this view model, including the ClosingDetails just filled. It is
                // taken before the guards, so an aborted close simply discards it.
                string moredetails = JsonConvert.SerializeObject(this);
                // Counts counter rows still open. A count above zero blocks the close. A null
                // result skips this guard, as does zero.
                string str = await PelbeVanDb.MySQLStringAsync("SELECT count(*) FROM `opening` WHERE "+PelbeVanBranchScope.Cond("`outlet_id`")+" AND Status='' AND  (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' else null end) ='counter'");
                  if (str != null && ZendeRixHelper.ConvertToInt(str) > 0)  
                {  
                    MessageBox2.GetService().ShowMD("Some Counters are not Closed");  
                    return;  
                }

                // Requires at least one open day row. A count of 0 stops with a prompt to start a
                // day, while a null result lets the close go on.
                openDayCount = await PelbeVanDb.MySQLStringAsync("SELECT count(*) FROM `opening` WHERE "+PelbeVanBranchScope.Cond("`outlet_id`")+" AND Status='' AND (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' else null end) ='day'") ;
                if (openDayCount != null && ZendeRixHelper.ConvertToInt(openDayCount) == 0)
                {
                    MessageBox2.GetService().ShowMD("Start a Day First");
                    return;
                }


                // The closing row takes its time from the server's CURRENT_TIMESTAMP rather than
                // from closingTime. The staff column gets the logged-in user id and the mode is
                // 'day'.
                await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `daily_closing` (`closing_date`, `closing_staff`, `moredetails`, `mode`) VALUES (CURRENT_TIMESTAMP, '{MySqlHelper.EscapeString($"{PelbevanPref._runtime.LoginData.userId}")}', '{MySqlHelper.EscapeString(moredetails)}', 'day');");

                // Counts open day rows again and stamps them only when some remain. The test
                // compares the returned text with "0".
                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`Status`) FROM `opening` WHERE "+PelbeVanBranchScope.Cond("`outlet_id`")+" AND `Status`='' AND  COALESCE(`moredetails`->>'$.type','')='day';") != "0")
                    {
                        // Writing the closing time into `Status` closes the day row. After this,
                        // StatusString's subquery finds no open day and returns just '', so the
                        // day-scoped totals narrow to records still marked ''.
                        await PelbeVanDb.MySQLWorkAsync($"UPDATE `opening` SET `Status`='{closingTime}' WHERE {PelbeVanBranchScope.Cond("`outlet_id`")} AND `Status`='' AND  COALESCE(`moredetails`->>'$.type','')='day';");
                }
                MessageBox2.GetService().ShowMD("Day Closed Successfully");

                    // Printing must come before Dispose and AllClear, because printday reads the
                    // lists they empty.
                    if(chkwthprnt==true)
                    {
                        // Called with loginID and print set to false. printday catches and shows
                        // its own errors, so a print failure does not stop the clearing below.
                        await printday(loginID,"",false);
                    }

                    Dispose();
                  
                    // nameof keeps only the last identifier. These calls therefore raise changes
                    // named 'DeptData', 'ClosingSummary', 'IteMData' and '_Purchaselist' on this
                    // view model.
                    OnPropertyChanged(nameof(_DeptList.DeptData));
                    OnPropertyChanged(nameof(_CashCounterList.ClosingSummary));
                    OnPropertyChanged(nameof(_ItemList.IteMData));
                    OnPropertyChanged(nameof(_Purchaselist));
                    AllClear();
            }
            /// <summary>
            /// Loads the closing summary of the counter records marked closeMark ('' = still open)
            /// for the login (all users when empty) into _CashCounterList.ClosingSummary.
            /// </summary>
            private async void loadcountercl(string closeMark, string login)
            {
                try
                {
                    // Sets the inherited string status (hidden here by the BusinessStatus
                    // property, hence base.) and loginID, turning nulls into ''. closingreportsql
                    // receives this instance after both are set. The constructor and refreshClick
                    // pass '' twice, which selects open records for all users.
                    base.status = closeMark ?? "";
                    loginID = login ?? "";
                    await closingreportsql(this);
                    // Because this method is async void, callers cannot await it and carry on
                    // while it runs. Its errors only reach the Debug message.
                    OnPropertyChanged(nameof(_CashCounterList));
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message, "loadcountercl");
                }
            }

            /// <summary>Raised so the bound closing grids re-read the lists after a (re)load.</summary>
            private void reloadClosing()
            {
                OnPropertyChanged(nameof(_CashCounterList));
                OnPropertyChanged(nameof(_Purchaselist));
                OnPropertyChanged(nameof(_DeptList));
                OnPropertyChanged(nameof(_ItemList));
                OnPropertyChanged(nameof(_Receiptlist));
                OnPropertyChanged(nameof(_Paymentlist));
                OnPropertyChanged(nameof(_Expencelist));
            }

            /// <summary>Clears the summary lists of the closed day.</summary>
            public void Dispose()
            {
                _CashCounterList.ClosingSummary.Clear();
                _Purchaselist.Dispose();
                _DeptList.Dispose();
                _ItemList.Dispose();
                _Receiptlist.Dispose();
                _Paymentlist.Dispose();
                _Expencelist.Dispose();
            }

            /// <summary>
            /// Sets the five totals to 0, blanks the breakdown title and total, and calls
            /// status.Dispose(). It then hides all rows with the loading flag on, so the panel
            /// shows an empty day afterwards.
            /// </summary>
            private void AllClear()
            {
                Totalsales = 0;
                TotalPurchase = 0;
                TotalReceipt = 0;
                TotalPayment = 0;
                TotalExpense = 0;

                status.Title = "";
                status.Total = 0;
                status.Dispose();
                HideAllBusProgress();
            }

            /// <summary>
            /// Runs before each breakdown load and from AllClear. It sets prgsBusStDGLoad to true,
            /// the reverse of what ApplyGridVisibility does.
            /// </summary>
            public void HideAllBusProgress()
        {
            gridBusStD1Vis = false;
            gridBusStD2Vis = false;
            gridBusStD3Vis = false;
            gridBusStD4Vis = false;
            gridBusStD5Vis = false;
            gridBusStD6Vis = false;
            gridBusStD7Vis = false;
            prgsBusStDGLoad = true;
        }

            /// <summary>
            /// Converts each list to a DataTable with ToDataTablex. Receipts, payments and expenses
            /// go into one list in that order; the counter summary, purchases, departments and
            /// items are passed as separate tables. Everything goes to the 'Dayclosesummary' print
            /// on BillPrinter1, and errors are shown with ShowE rather than rethrown.
            /// </summary>
            public async Task printday(string usert, string _date,bool print)
            {
                try
                {
                    List<DataTable> tableData = new List<DataTable>();
                    // ToList() copies each collection's current items before the conversion.
                    DataTable table = _CashCounterList.ClosingSummary.ToList().ToDataTablex();
                    DataTable table1 = _Purchaselist.PData.ToList().ToDataTablex();
                    DataTable table2 = _DeptList.DeptData.ToList().ToDataTablex();
                    DataTable table3 = _ItemList.IteMData.ToList().ToDataTablex();
                    DataTable table4 = _Receiptlist.ResData.ToList().ToDataTablex();
                    DataTable table5 = _Paymentlist.PmtData.ToList().ToDataTablex();
                    DataTable table6 = _Expencelist.ExpData.ToList().ToDataTablex();
                    tableData.Add(table4);
                    tableData.Add(table5);
                    tableData.Add(table6);
                    await PrintBulid.PrintDayClose("Dayclosesummary", SettingsModel._PelbevanSet.BillPrinter1, table, table1, table2, table3, tableData, print);
                   

                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message, "printday");
                }
            }


        /// <summary>
        /// Unlike the constructor, this awaits the Task-returning loaders one after another, so
        /// reloadClosing runs after they finish. loadcountercl is still started without awaiting.
        /// </summary>
        private async Task refreshClick(object obj)
        {
            cashlist(false);
            loadcountercl("","");
            await loaddepartment();
            await loaditems();
            await loadsummarydata();
            await loadpurchasedata();
            reloadClosing();
        }

            /// <summary>
            /// Builds one cash-count row per entry of the runtime CurrencySet, using its amt and
            /// DisplayAmount. With reset false it does this only when Data is empty, so rows that
            /// already exist survive a refresh.
            /// </summary>
            private void cashlist(bool reset)
            {
                if (reset || _CashCounterList.Data.Count == 0)
                {
                    _CashCounterList.Data.Clear();
                    foreach (var item in PelbevanPref._runtime._CurrencyList.CurrencySet)
                    {
                        _CashCounterList.add(item.amt, item.DisplayAmount);
                    }

                }
            }

            #endregion cashdetails


            /// <summary>
            /// Fills the five headline totals for the open day, then loads the Sales breakdown as
            /// the default panel. Each SQL sum is rounded to CurrencyDecimal places, and COALESCE
            /// turns an empty match into 0. Any exception ends the remaining steps and is shown
            /// with ShowE.
            /// </summary>
            public async Task loadsummarydata()
            {
                try
                {
                  
   // Fromdate gets a `Ref` value from a non-disabled sale in scope. The query has no ORDER BY, so
   // the server decides which row supplies it.
   status.Fromdate = await PelbeVanDb.MySQLStringAsync(" SELECT Ref as 'Ref' FROM sales_items WHERE `BillStatus` != 'Disable'"+PelbeVanBranchScope.And("`outlet_id`"));
                    string _StatusString = await StatusString();
                    // Sums GTotal over sales not marked 'Disable' whose `Ref` is one of the day's
                    // closing marks or ''.
                    Totalsales =ZendeRixHelper.ToDouble( await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) " +
                                                                                         @$" FROM sales_items WHERE `BillStatus` != 'Disable' " +
                                                                                         @$"AND `Ref` IN ({_StatusString})"));

                    // Cost of non-return purchases, excluding 'Stock Adjustment' rows, with tax
                    // added on the chargeable quantity. Example: buying price 10, Qty 5, free 1
                    // and Tax 5 gives 10 × 4 = 40, plus 40 × 5 / 100 = 2, so 42.
                    TotalPurchase = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM((ItemBuyingPrice * (Qty - free) * " +
                                                                                             @$"(Tax) / 100) + (ItemBuyingPrice * (Qty - free))),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}), 0) AS 'prchs' " +
                                                                                             @$" FROM `inventory` WHERE `Ref` !='Return' AND `Notes` IN ({_StatusString}) AND `supplier`!='Stock Adjustment'"));


                    // Receipt transactions are matched through the `closing` value in their
                    // moredetails JSON. A missing value counts as '', which is open.
                    TotalReceipt = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`),  " +
                                                                                            @$"{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) " +
                                                                                            @$" FROM acctransaction WHERE `Type`='Receipt' AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    TotalPayment = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0)  " +
                                                                                            @$" FROM acctransaction WHERE `Type`= 'Payment' AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    // Adds a tax share, computed from `Amount` and `tax`, to the summed amounts.
                    // The cash, bank and other expense figures sum `Amount` alone.
                    TotalExpense = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`)+(`Amount`*(`tax`/100)),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM expence WHERE `Expence` IN ({_StatusString})"));

                    // Sales is shown as the default breakdown once the totals are in.
                    await LoadBusSales();
                }
                catch (Exception ex)
                {

                    MessageBox2.GetService().ShowE(ex.Message);

                }
            }

            /// <summary>
            /// Total and Purchases Return come from inventory, split on `Ref` = 'Return', and
            /// always exclude 'Stock Adjustment'. The cash and bank figures come from Purchase
            /// transactions matched by their closing mark, split on whether AccountDr is 0.
            /// </summary>
            public async Task LoadBusPurchases()
            {
                try
                {
                    string _StatusString = await StatusString();

                    status.Title = "Purchases";

                    status.Total =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`TotalPrice`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` !='Return' AND " +
                                                               @$"`supplier`!='Stock Adjustment' AND `Notes` IN ({_StatusString})"));

                    status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`)," +
                                                                @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return'" +
                                                                @$" AND a.`Type`='Purchase' AND a.`AccountDr`=0 AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Status1 = "Cash Purchases";

                    // Credit is derived rather than stored: the inventory total minus Purchase
                    // payments with AccountDr 0 and minus those with a non-zero AccountDr.
                    // Example: total 1000, cash 300 and bank 200 give 1000 − 300 − 200 = 500.
                    status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Bal`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM (" +
                                                               @$"SELECT COALESCE(SUM(`TotalPrice`),0) AS 'Bal' " +
                                                               @$"FROM inventory s WHERE `Ref` !='Return' AND `supplier`!='Stock Adjustment' AND s.`Notes` IN ({_StatusString}) " +
                                                               @$"UNION ALL SELECT COALESCE(SUM(`Amount`)*-1,0) FROM acctransaction a WHERE `Ref` !='Return' AND a.`Type`='Purchase' AND a.`AccountDr`= 0 " +
                                                               @$"AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) " +
                                                               @$"UNION ALL SELECT COALESCE(SUM(`Amount`)*-1,0) FROM acctransaction a WHERE `Ref` !='Return' AND a.`Type`='Purchase' AND a.`AccountDr`!= 0 " +
                                                               @$"AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})) X"));

                    status.Status2 = "Credit Purchases";

                    status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return' " +
                                                                @$"AND a.`Type`='Purchase' AND a.`AccountDr`!= 0 AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Status3 = "Bank Purchases";

                    status.Value4 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`TotalPrice`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` ='Return' AND " +
                                                                @$"`supplier`!='Stock Adjustment' AND `Notes` IN ({_StatusString})"));

                    status.Status4 = "Purchases Return";

                    ApplyGridVisibility();
                    UpdateChart();
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message);
                }
            }

            /// <summary>
            /// Splits non-disabled sales by the `ccc` payment mode (Cash, Credit, Card, UPI). It
            /// adds returns, cancelled bills and sales in any other mode as rows 5 to 7, and all
            /// seven labels are filled. Errors go to Debug instead of ShowE.
            /// </summary>
            public async Task LoadBusSales()
            {
                try
                {
                    string _StatusString = await StatusString();

                    status.Title = "Sales";

                    status.Total =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `BillStatus` != 'Disable' " +
                                                             @$"AND `Ref` IN ({_StatusString})"));

                    status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc`='Cash' AND  " +
                                                              @$"`BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));

                    status.Status1 = "Cash Sales";

                    status.Value2 =ZendeRixHelper.ToDouble( await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal), " +
                                                               @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc`='Credit' AND "+
                                                               @$" `BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));

                    status.Status2 = "Credit Sales";

                    status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc`='Card' AND " +
                                                              @$"`BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));

                    status.Status3 = "Card Sales";

                    status.Value4 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal), "+
                                                              @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc`='UPI' AND "+
                                                              @$"`BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));

                    status.Status4 = "UPI Sales";

                    // The sum is negated, so returns summing to 150 show as −150, and returns
                    // summing to −150 show as 150.
                    status.Value5 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal) * -1, {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `invoicetype` = 'Return' "+
                                                              @$"AND `BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));

                    status.Status5 = "Return Sales";

                    // Cancelled sales are the 'Disable' rows that every other figure leaves out.
                    status.Value6 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal),"+
                                                              @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `BillStatus` = 'Disable' "+
                                                              @$"AND `Ref` IN ({_StatusString})"));

                    status.Status6 = "Cancelled Sales";

                    // Non-return, non-disabled sales whose `ccc` is none of the four named modes,
                    // including rows whose `ccc` is NULL only if NOT IN admits them, which it does
                    // not.
                    status.Value7 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(GTotal), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc` NOT IN  "+
                                                              @$"('Cash','Credit','Card','UPI') AND `invoicetype` != 'Return' AND `BillStatus` != 'Disable' AND `Ref` IN ({_StatusString})"));

                    status.Status7 = "Unaccounted Sales";

                    ApplyGridVisibility();
                    UpdateChart();
                }
                catch (Exception ex)
                {

                    MessageBox2.GetService().Debug(ex.Message, "");
                }
            }

            public async Task LoadBusReceipts()
            {
                try
                {
                    string _StatusString = await StatusString();

                    status.Title = "Receipts";

                    status.Total =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), " +
                                                               @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Receipt' "+
                                                               @$" AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), " +
                                                                @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Receipt' "+
                                                                @$" AND `AccountCr` = 0  AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Status1 = "Cash Receipts";

                    // AccountCr != 0 in the WHERE clause keeps only linked receipts. If an account
                    // id has no row in accounts, its subGroup is NULL, so that receipt falls in
                    // neither the = 21 nor the != 21 figure.
                    status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts "+
                                                               @$"c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`=21 AND COALESCE(a.`moredetails`->>'$.closing','') "+
                                                               @$" IN ({_StatusString})"));

                    status.Status2 = "Bank Receipts";

                    status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), "+
                                                               @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN  " +
                                                               @$" accounts c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`!=21 AND  " +
                                                               @$" COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Status3 = "Other Receipts";

                    ApplyGridVisibility();
                    UpdateChart();
                }
                catch (Exception ex)
                {
                    try { MessageBox2.GetService()?.ShowE(ex.Message); } catch { }
                }
            }

            /// <summary>
            /// Mirrors LoadBusReceipts, but on Payment transactions keyed by AccountDr: 0 is
            /// labelled cash, and non-zero accounts are split on subGroup 21 (labelled bank)
            /// against all others.
            /// </summary>
            public async Task LoadBusPayments()
            {
                try
                {
                    string _StatusString = await StatusString();

                    status.Title = "Payments";

                    status.Total =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), " +
                                                               @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Payment' " +
                                                               @$" AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), " +
                                                                @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Payment' AND " +
                                                                @$" `AccountDr` = 0  AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Status1 = "Cash Payments";

                    // As with receipts, a payment whose account id has no accounts row has a NULL
                    // subGroup and is left out of both the bank and the other figures.
                    status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN " +
                                                               @$" accounts c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`=21 AND " +
                                                               @$" COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Status2 = "Bank Payments";

                    status.Value3 =ZendeRixHelper.ToDouble( await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),  {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts " +
                                                               @$" c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`!=21 AND  " +
                                                               @$" COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));

                    status.Status3 = "Other Payments";

                    ApplyGridVisibility();
                    UpdateChart();
                }
                catch (Exception ex)
                {
                    try { MessageBox2.GetService()?.ShowE(ex.Message); } catch { }
                }
            }

            /// <summary>
            /// Expense rows belong to the day through their `Expence` column matching the closing
            /// marks. Cash is `account` = 0, and linked accounts are split on subGroup 21. The
            /// total includes the tax share, but the three parts do not, so they can sum to less
            /// than the total.
            /// </summary>
            public async Task LoadBusExpenses()
            {
                try
                {
                    string _StatusString = await StatusString();

                    status.Title = "Expenses";

                    status.Total =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`) + (`Amount`*(`tax`/ 100)), " +
                                                               @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM expence WHERE `Expence` IN ({_StatusString})"));

                    status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), "+
                                                                @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence WHERE `account` = 0 AND `Expence` IN({_StatusString})"));

                    status.Status1 = "Cash Expenses";

                    status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), "+
                                                               @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  " +
                                                               @$" `account`!= 0 AND `subGroup`=21 AND a.`Expence` IN ({_StatusString})"));

                    status.Status2 = "Bank Expenses";

                    status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`), " +
                                                                @$" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  " +
                                                                @$" `account`!= 0 AND `subGroup`!=21 AND a.`Expence` IN ({_StatusString})"));

                    status.Status3 = "Other Expenses";

                    ApplyGridVisibility();
                    UpdateChart();
                }
                catch (Exception ex)
                {

                    try { MessageBox2.GetService()?.ShowE(ex.Message); } catch { }
                }
            }


        /// <summary>
        /// Builds the rows for the purchase, expense, payment and receipt lists of the open day,
        /// headed by the start and the date of the latest day closing. _Purchaselist.Dispose() runs
        /// first, while the other three lists are added to as they stand.
        /// </summary>
        private async Task loadpurchasedata()
        {
            string _StatusString = await StatusString();

            _Purchaselist.Dispose();

            // This default stays in place when no earlier day closing exists; startday and endday
            // then remain empty.
            DailyCloseVM dm = new DailyCloseVM();
            string startday = "";
            string endday = "";

                // Selects the newest day-mode closing in scope. The LEFT JOIN pairs it with
                // opening rows whose Status equals its closing_date, and LIMIT 1 means the loop
                // runs at most once.
                string query = $"SELECT d.moredetails,closing_date FROM `daily_closing` d LEFT JOIN `opening` o ON d.closing_date = o.Status{PelbeVanBranchScope.And("o.`outlet_id`")} WHERE d.mode = 'day'{PelbeVanBranchScope.And("d.`outlet_id`")} ORDER BY d.closing_date DESC LIMIT 1";
                // When TryDeserialize yields null, as it does for a NULL column, a fresh
                // DailyCloseVM is used.
                await foreach (var r in PelbeVanDb.MySQLStreamAsync(query, reader => new Models.Sealed.DailyClosingModel
                    {
                        ClosingDate = reader.GetMySqlDateTime("closing_date").GetDateTime(),
                        Moredetails = ZendeRixHelper.TryDeserialize<DailyCloseVM>(reader.IsDBNull("moredetails") ? null : reader.GetString("moredetails")) ?? new DailyCloseVM()
                    }))
                {
                    dm = r.Moredetails;
                    // Reads back the start value that dayclosingClick stored in ClosingDetails
                    // before serializing itself.
                    startday = dm._CashCounterList.ClosingDetails.start;
                    // The closing date is converted with DateTime.ToString(), so its format
                    // follows the current culture.
                    endday = r.ClosingDate.ToString();
                }

            // A label-only row that carries the start text and sets no Amount.
            _Purchaselist.PData.Add(new PurchaseData { purchase = "Day Start", Daystart = startday });

                // Uses the same filters as LoadBusPurchases, so this list and the breakdown panel
                // agree for the same day.
                _Purchaselist.PData.Add(new PurchaseData { purchase = "Total Purchases", Amount =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`TotalPrice`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` !='Return' AND `supplier`!='Stock Adjustment' AND `Notes` IN ({_StatusString})")) });
                _Purchaselist.PData.Add(new PurchaseData { purchase = "Cash Purchases", Amount =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return' AND  a.`Type`='Purchase' AND a.`AccountDr`=0 AND  COALESCE(a.`moredetails`->>'$.closing','')
IN ({_StatusString})")) });
                // The same derived credit figure as in LoadBusPurchases: the inventory total minus
                // cash and minus non-cash Purchase payments.
                _Purchaselist.PData.Add(new PurchaseData { purchase = "Credit Purchases", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Bal`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM (
                        SELECT COALESCE(SUM(`TotalPrice`),0) AS 'Bal' FROM inventory s WHERE  `Ref` !='Return' AND `supplier`!='Stock Adjustment' AND s.`Notes` IN ({_StatusString}) 
                        UNION ALL 
                        SELECT COALESCE(SUM(`Amount`)*-1,0) FROM acctransaction a WHERE `Ref` !='Return' AND   a.`Type`='Purchase' AND a.`AccountDr`= 0  AND  COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})
                        UNION ALL 
                        SELECT COALESCE(SUM(`Amount`)*-1,0) FROM acctransaction a WHERE  `Ref` !='Return' AND  a.`Type`='Purchase' AND a.`AccountDr`!= 0  AND  COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}))X")) });
                _Purchaselist.PData.Add(new PurchaseData { purchase = "Bank Purchases", Amount =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return' AND a.`Type`='Purchase' AND a.`AccountDr`!= 0 AND COALESCE(a.`moredetails`->>'$.closing','')
IN ({_StatusString}) ")) });
                _Purchaselist.PData.Add(new PurchaseData { purchase = "Purchases Return", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`TotalPrice`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` ='Return' AND `supplier`!='Stock Adjustment' AND `Notes` IN ({_StatusString}) ")) });

                // A label row with the last closing date, placed at the head of the expense list.
                _Expencelist.ExpData.Add(new ExpData { expence = "Closing day", Dayclose = endday });
                _Expencelist.ExpData.Add(new ExpData { expence = "Total Expenses", Amount =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT COALESCE(ROUND(SUM(`Amount`) + (`Amount`*(`tax`/ 100)),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM expence WHERE `Expence` IN ({_StatusString})")) });
                _Expencelist.ExpData.Add(new ExpData { expence = "Cash Expenses", Amount =ZendeRixHelper.ToDouble( await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence WHERE `account` = 0 AND `Expence` IN ({_StatusString})")) });
                _Expencelist.ExpData.Add(new ExpData { expence = "Bank Expenses", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  `account`!= 0 AND `subGroup`=21 AND a.`Expence` IN ({_StatusString}) ")) });
                _Expencelist.ExpData.Add(new ExpData { expence = "Other Expenses", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  `account`!= 0 AND `subGroup`!=21 AND a.`Expence` IN ({_StatusString})")) });

                _Paymentlist.PmtData.Add(new PmtData { payment = "Total Payments", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Payment' AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
                _Paymentlist.PmtData.Add(new PmtData { payment = "Cash Payments", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Payment' AND `AccountDr` = 0 AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
                _Paymentlist.PmtData.Add(new PmtData { payment = "Bank Payments", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`=21
AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
                _Paymentlist.PmtData.Add(new PmtData { payment = "Other Payments", Amount =ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`!=21
AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
                _Receiptlist.ResData.Add(new ResData { receipt = "Total Receipts", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Receipt' AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
                _Receiptlist.ResData.Add(new ResData { receipt = "Cash Receipts", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Receipt' AND `AccountCr` = 0 AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
                _Receiptlist.ResData.Add(new ResData { receipt = "Bank Receipts", Amount =ZendeRixHelper.ToDouble( await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`=21 AND
COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
                _Receiptlist.ResData.Add(new ResData { receipt = "Other Receipts", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(@$"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`!=21 AND
COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
            
        }



        /// <summary>
        /// Totals the open day's sales by item category into _DeptList. A category not yet in the
        /// list is added with its amount rounded to CurrencyDecimal and its quantity. For a
        /// category already present, only Amount is replaced, with the unrounded total, and Count
        /// is left as it was. Errors go to Debug.
        /// </summary>
        public async Task loaddepartment()
        {
            try
            {
                string _StatusString = await StatusString();


                string _stmt = "";
                if (!String.IsNullOrEmpty(_StatusString))
                {
                    // Sales join items and then category through LEFT JOINs, so a sale without a
                    // matching item or category is grouped under a NULL category, which the reader
                    // turns into "".
                    _stmt = "SELECT c.Category AS 'category',SUM(s.GTotal) AS 'Total',SUM(s.Qty) AS 'Count' FROM sales_items s LEFT JOIN  items  i ON i.UID=s.ItemID LEFT JOIN category c ON c.Category=i.Category  WHERE s.`Ref` IN (" + _StatusString + ") GROUP BY c.Category;";
                }

                await foreach (var row in PelbeVanDb.MySQLStreamAsync(_stmt, reader => new Models.Sealed.CategorySalesSummaryModel
                {
                    
                    Category = reader.IsDBNull("category") ? "" : reader.GetString("category"),
                    Total = reader.IsDBNull("Total") ? 0 : reader.GetDouble("Total"),
                    Count = reader.IsDBNull("Count") ? 0 : reader.GetDouble("Count"),


                }))
                {
                    // GROUP BY returns each category once per query, so this branch only finds a
                    // match from an earlier load, such as a refresh.
                    if (!_DeptList.DeptData.Select(x => x.Dept).ToList().Contains(row.Category.ToString()))
                    {
                        _DeptList.DeptData.Add(new DeptModel {
                                               
                                Dept = row.Category, Amount = Math.Round(row.Total.GetValueOrDefault(), PelbevanPref._runtime._CurrencyList.CurrencyDecimal), Count = row.Count.GetValueOrDefault(),
                           
                        });
                    }
                    else
                    {
                       
                            // All is used as a loop: the lambda always returns true, so every
                            // matching entry is visited.
                            _DeptList.DeptData.Where(y => y.Dept == row.Category.ToString()).All(x =>
                            {
                                x.Amount =ZendeRixHelper.ToDouble( row.Total.ToString());
                                return true;
                            });
                        
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "loadDept");
            }
        }




            /// <summary>
            /// Returns the quoted closing marks of the counters that belong to the currently open
            /// day, for use inside SQL IN clauses. It is static and reads only the database.
            /// </summary>
            public static async Task<string> StatusString()
            {

                List<string> _StatusList = new List<string>();

            // The subquery takes the `day` of the open day row, and the outer query keeps counter
            // rows with the same `day`. With no open day the subquery gives NULL, the comparison
            // fails, and no counter statuses are returned.
            string _stmt = "SELECT DISTINCT(`Status`) AS 'Status' FROM `opening` WHERE "+PelbeVanBranchScope.Cond("`outlet_id`")+" AND CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>  '$.type' ELSE null END = 'counter' AND CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.day' ELSE null END = (SELECT COALESCE(`moredetails`->> '$.day','') AS 'date' FROM `opening` WHERE "+PelbeVanBranchScope.Cond("`outlet_id`")+" AND CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' ELSE null END = 'day' AND `Status` = '')";  
  
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(_stmt, reader => new Models.Sealed.Opening
            {
                Status = reader.GetString("Status")
            }))
            {  
                // Each status is wrapped in single quotes exactly as read, ready for the IN list.
                _StatusList.Add("'" + row.Status + "'");  
            }

            // Adds '' when it is missing, so records not yet closed always count and the result is
            // never empty. For example, counters closed with marks A and B give 'A','B',''; with
            // no closed counter the result is just ''.
            if (!_StatusList.Contains("\'\'")) _StatusList.Add("\'\'");  
  
            return string.Join(",", _StatusList);  
        }

            /// <summary>
            /// Totals the open day's sales per item into _ItemList, adding amount and quantity into
            /// an existing entry with the same item name. Errors go to Debug.
            /// </summary>
            public async Task loaditems()
            {
                try
                {

                    string _StatusString = await StatusString();
                    string _stmt = "";
                    // StatusString always returns at least '', so this statement is always built
                    // here.
                    if (!string.IsNullOrEmpty(_StatusString))
                    {
                        // Grouped by ItemID, so two item ids with the same name come back as
                        // separate rows and are merged by name below.
                        _stmt = "SELECT Item AS 'Item',SUM(GTotal) AS 'Total',SUM(Qty) AS 'Count' FROM sales_items s WHERE s.`Ref` IN (" + _StatusString + ")" +
                                    "  GROUP BY ItemID;";
                    }

                    bool count = false;
                    var row = new ItmModel();

                    await foreach (var rowItem in PelbeVanDb.MySQLStreamAsync(_stmt, reader => new Models.Sealed.SalesItems
                    {
                        Item = reader.IsDBNull("Item") ? "" : reader.GetString("Item"),
                        Qty = reader.IsDBNull("Count") ? 0 : reader.GetDouble("Count"),
                        Total = reader.IsDBNull("Total") ? 0 : reader.GetDouble("Total"),

                    }))
                    {
                        // Example: "Tea" under item ids 1 and 2 with totals 30 and 20 gives a
                        // single "Tea" entry of 50. Totals from an earlier load of the same list
                        // are added to as well.
                        if (!_ItemList.IteMData.Select(x => x.item).ToList().Contains(rowItem.Item))
                        {
                            _ItemList.IteMData.Add(new ItmModel
                            {
                                item = rowItem.Item ?? "",
                                Amount = rowItem.Total.GetValueOrDefault(),
                                Count = rowItem.Qty.GetValueOrDefault()
                            });
                        }
                        else
                        {
                            // The lambda always returns true, so All visits and updates every
                            // entry with this name.
                            _ItemList.IteMData.Where(y => y.item == rowItem.Item.ToString()).All(x =>
                            {
                                x.Amount += rowItem.Total.GetValueOrDefault();
                                x.Count += rowItem.Qty.GetValueOrDefault();
                                return true;
                            });
                        }
                    }

                    if (count)
                    {
                        OnPropertyChanged(nameof(_ItemList.IteMData));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message, "loadDept");
                }
            }
        }
}
