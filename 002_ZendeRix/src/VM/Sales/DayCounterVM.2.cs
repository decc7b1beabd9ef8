/*
 * Builds the day-closing dashboard for the open business day. It totals sales, purchases,
 * receipts, payments and expenses for records tagged with a Status belonging to the current day's
 * counters, loads one category at a time into a shared BusinessStatus for the tiles and pie chart,
 * and fills the department, item, purchase, expense, payment and receipt lists used by the printed
 * summary. StatusString is the common filter: every loader calls it first and splices its quoted
 * list into an IN clause. A tile click hides the tiles, reloads one category and then shows the
 * tiles again through ApplyGridVisibility. Closing the day is refused while a counter is still
 * open; otherwise a JSON snapshot of this view model is stored in daily_closing, the open day row
 * is stamped, and the screen is optionally printed and then cleared.
 */
using System.Collections.ObjectModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using MySqlConnector;
using Newtonsoft.Json;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// Extends DailyCloseVM, whose lists (_CashCounterList, _Purchaselist, _DeptList, _ItemList,
    /// _Receiptlist, _Paymentlist, _Expencelist) this class fills and reads. All state lives on the
    /// instance except StatusString, which is static and goes to the database on every call.
    /// </summary>
    public class DayCounterVM : DailyCloseVM
    {
        /// <summary>
        /// This is a public field, so Newtonsoft includes it in the JSON snapshot that
        /// dayclosingClick serializes from this object.
        /// </summary>
        public int billno = 0;
        #region Counter VM

        /// <summary>
        /// Backing field for status. It stays null until the getter first runs, and the getter then
        /// creates an empty BusinessStatus.
        /// </summary>
        private BusinessStatus _status;

        /// <summary>
        /// Bound chart source. UpdateChart clears and refills it in place, so the collection
        /// instance never changes and a binding made once keeps working.
        /// </summary>
        public ObservableCollection<BusinessStatus.ChartSlice> ChartSlices { get; }
            = new ObservableCollection<BusinessStatus.ChartSlice>();


        /// <summary>
        /// Runs the initial loads in the same order as refreshClick. The async loaders are started
        /// here without awaiting, so the constructor returns while their queries may still be
        /// running, and their results arrive later.
        /// </summary>
        public DayCounterVM()
        {
            cashlist(false);
            loadcountercl("", "");
            loaddepartment();
            loaditems();
            reloadClosing();
            loadsummarydata();
            loadpurchasedata();
        }
        /// <summary>
        /// Shared holder for the tile now on screen. Each LoadBus method overwrites its Title,
        /// Total, ValueN and StatusN before ApplyGridVisibility and UpdateChart read it.
        /// </summary>
        public BusinessStatus status
        {
            // Lazy creation means callers never see a null status. Assigning the same instance
            // again raises no notification.
            get => _status ?? (_status = new BusinessStatus());
            set
            {
                if (_status == value)
                    return;

                _status = value;
                OnPropertyChanged(nameof(status));
            }
        }
        /// <summary>
        /// Rebuilds the slices from status after a LoadBus method has filled it. Clearing first
        /// keeps slices of the previous category from mixing with the new ones.
        /// </summary>
        public void UpdateChart()
        {
            ChartSlices.Clear();
            foreach (var slice in status.GetPieSlices())
                ChartSlices.Add(slice);
        }

        // Full visibility logic
        private void ApplyGridVisibility()
        {
            // A tile is shown only when its label text is non-empty. A category that fills only
            // some labels therefore leaves the tiles with empty labels hidden.
            gridBusStD1Vis = !string.IsNullOrEmpty(status.Status1);
            gridBusStD2Vis = !string.IsNullOrEmpty(status.Status2);
            gridBusStD3Vis = !string.IsNullOrEmpty(status.Status3);
            gridBusStD4Vis = !string.IsNullOrEmpty(status.Status4);
            gridBusStD5Vis = !string.IsNullOrEmpty(status.Status5);
            gridBusStD6Vis = !string.IsNullOrEmpty(status.Status6);
            gridBusStD7Vis = !string.IsNullOrEmpty(status.Status7);
            // Turns the progress indicator off. HideAllBusProgress turns it on, so the two calls
            // bracket a load.
            prgsBusStDGLoad = false;
        }

        // Command for selecting a status tile
        public System.Windows.Input.ICommand SelectStatusCommand => new RelayCommand<string>(OnSelectStatusCommandClicked);
        /// <summary>
        /// Handles a tile click whose command parameter names the category. The tag must match one
        /// of the five case labels exactly, including letter case.
        /// </summary>
        private void OnSelectStatusCommandClicked(string tag)
        {
            if (string.IsNullOrEmpty(tag))
            {
                return;
            }
            // Tiles are hidden and progress is shown before the switch. An empty tag therefore
            // leaves the screen untouched, but an unmatched tag returns with the tiles hidden and
            // progress still on.
            HideAllBusProgress();
            switch (tag)
            {
                case "Sales":
                    // The returned Task is not awaited, so the handler returns at the loader's
                    // first await and the loader finishes on its own. It calls ApplyGridVisibility
                    // at its end.
                    LoadBusSales();
                    break;
                case "Purchases":
                    LoadBusPurchases();
                    break;
                case "Receipts":
                    LoadBusReceipts();
                    break;
                case "Payments":
                    LoadBusPayments();
                    break;
                case "Expenses":
                    LoadBusExpenses();
                    break;
                default:
                    return;
            }
        }


        /// <summary>
        /// Headline totals, filled by loadsummarydata and zeroed by AllClear. Each setter raises
        /// PropertyChanged only when the value actually changes, so a reload that yields the same
        /// number notifies nothing.
        /// </summary>
        private double _Totalsales = 0;
        public double Totalsales
        {
            get { return _Totalsales; }
            set
            {
                if (_Totalsales == value)
                    return;

                _Totalsales = value;
                OnPropertyChanged(nameof(Totalsales));
            }
        }
        private double totalPurchase = 0;
        public double TotalPurchase
        {
            get { return totalPurchase; }
            set
            {
                if (totalPurchase == value)
                    return;

                totalPurchase = value;
                OnPropertyChanged(nameof(TotalPurchase));
            }
        }
        private double _TotalReceipt = 0;
        public double TotalReceipt
        {
            get { return _TotalReceipt; }
            set
            {
                if (_TotalReceipt == value)
                    return;

                _TotalReceipt = value;
                OnPropertyChanged(nameof(TotalReceipt));
            }
        }

        private double _TotalPayment = 0;
        public double TotalPayment
        {
            get { return _TotalPayment; }
            set
            {
                if (_TotalPayment == value)
                    return;

                _TotalPayment = value;
                OnPropertyChanged(nameof(TotalPayment));
            }
        }
        private double _TotalExpense = 0;
        public double TotalExpense
        {
            get { return _TotalExpense; }
            set
            {
                if (_TotalExpense == value)
                    return;

                _TotalExpense = value;
                OnPropertyChanged(nameof(TotalExpense));
            }
        }
        /// <summary>
        /// True while a category load is in progress. HideAllBusProgress sets it and
        /// ApplyGridVisibility clears it.
        /// </summary>
        private bool _prgsBusStDGLoad;
        public bool prgsBusStDGLoad
        {
            get { return _prgsBusStDGLoad; }
            set
            {
                if (_prgsBusStDGLoad == value)
                    return;

                _prgsBusStDGLoad = value;
                OnPropertyChanged(nameof(prgsBusStDGLoad));
            }
        }
        /// <summary>
        /// Visibility of tile 1. The seven gridBusStDNVis flags map one to one onto status.Status1
        /// to Status7 in ApplyGridVisibility.
        /// </summary>
        private bool _gridBusStD1Vis;
        public bool gridBusStD1Vis
        {
            get { return _gridBusStD1Vis; }
            set
            {
                if (_gridBusStD1Vis == value)
                    return;

                _gridBusStD1Vis = value;
                OnPropertyChanged(nameof(gridBusStD1Vis));
            }
        }
        private bool _gridBusStD2Vis;
        public bool gridBusStD2Vis
        {
            get { return _gridBusStD2Vis; }
            set
            {
                if (_gridBusStD2Vis == value)
                    return;

                _gridBusStD2Vis = value;
                OnPropertyChanged(nameof(gridBusStD2Vis));
            }
        }
        private bool _gridBusStD3Vis;
        public bool gridBusStD3Vis
        {
            get { return _gridBusStD3Vis; }
            set
            {
                if (_gridBusStD3Vis == value)
                    return;

                _gridBusStD3Vis = value;
                OnPropertyChanged(nameof(gridBusStD3Vis));
            }
        }
        private bool _gridBusStD4Vis;
        public bool gridBusStD4Vis
        {
            get { return _gridBusStD4Vis; }
            set
            {
                if (_gridBusStD4Vis == value)
                    return;

                _gridBusStD4Vis = value;
                OnPropertyChanged(nameof(gridBusStD4Vis));
            }
        }
        private bool _gridBusStD5Vis;
        public bool gridBusStD5Vis
        {
            get { return _gridBusStD5Vis; }
            set
            {
                if (_gridBusStD5Vis == value)
                    return;

                _gridBusStD5Vis = value;
                OnPropertyChanged(nameof(gridBusStD5Vis));
            }
        }
        private bool _gridBusStD6Vis;
        public bool gridBusStD6Vis
        {
            get { return _gridBusStD6Vis; }
            set
            {
                if (_gridBusStD6Vis == value)
                    return;

                _gridBusStD6Vis = value;
                OnPropertyChanged(nameof(gridBusStD6Vis));
            }
        }
        private bool _gridBusStD7Vis;
        public bool gridBusStD7Vis
        {
            get { return _gridBusStD7Vis; }
            set
            {
                if (_gridBusStD7Vis == value)
                    return;

                _gridBusStD7Vis = value;
                OnPropertyChanged(nameof(gridBusStD7Vis));
            }
        }
        /// <summary>
        /// Decides whether dayclosingClick prints after a successful close. It starts true.
        /// </summary>
        private bool _chkwthprnt = true;
        public bool chkwthprnt
        {
            get { return _chkwthprnt; }
            set
            {
                if (_chkwthprnt == value)
                    return;

                _chkwthprnt = value;
                OnPropertyChanged(nameof(chkwthprnt));
            }
        }
        /// <summary>
        /// JsonIgnore keeps this command out of the JSON that dayclosingClick builds from this
        /// object. A new command object is created on every get.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand Refreshbtn
        {
            get
            {
                return new RelayCommandAsync(refreshClick);
            }
        }

        /// <summary>
        /// Starts the day close. It is kept out of the JSON snapshot for the same reason as
        /// Refreshbtn.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand DayClosingBtn
        {
            get
            {
                return new RelayCommandAsync(dayclosingClick);
            }
        }

        /// <summary>
        /// Closes the business day. The closing details are filled and the snapshot is serialized
        /// first, and then two guards run: any open counter row blocks the close, and so does the
        /// absence of an open day row. Only when both guards pass is a daily_closing row inserted
        /// and the day row stamped.
        /// </summary>
        private async Task dayclosingClick(object obj)
        {
            // Taken once, before any await, in the form year-month-day hours:minutes:seconds. The
            // same text is later written into the opening row's Status.
            string closingTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string result;
            // JSON_VALID guards each JSON read, so rows with malformed moredetails yield null
            // instead of a JSON error. The open day row is the one whose type is day and whose
            // Status is still empty.
            _CashCounterList.ClosingDetails.day = await PelbeVanDb.MySQLStringAsync("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.day' ELSE null END  ) AS 'day' FROM `opening` WHERE (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END ) = 'day' AND Status = '';");
            _CashCounterList.ClosingDetails.start = await PelbeVanDb.MySQLStringAsync("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.start' else null  end)  AS 'start' FROM `opening` WHERE Status='' AND (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' else null end) = 'day'");
            _CashCounterList.ClosingDetails.type = "day";
            _CashCounterList.ClosingDetails.Staffid = SettingsModel._PelbevanSet.staff_id;
            // The staff id is converted to text and escaped before it is spliced into the lookup.
            // A null conversion falls back to an empty string.
            _CashCounterList.ClosingDetails.StaffName = await PelbeVanDb.MySQLStringAsync("SELECT fname_staff FROM staff_register WHERE idstaff_register =  '" + MySqlHelper.EscapeString(Convert.ToString(SettingsModel._PelbevanSet.staff_id) ?? "") + "'");
            // Serialized after ClosingDetails is filled, so the snapshot carries day, start, type
            // and staff. loadpurchasedata later reads this JSON back as a DailyCloseVM to get the
            // start value.
            string json = JsonConvert.SerializeObject(this);
            result = await PelbeVanDb.MySQLStringAsync("SELECT count(*) FROM `opening` WHERE Status='' AND  (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' else null end) ='counter'");
            // A null result fails this test, so a count that cannot be read is treated like zero
            // open counters.
            if (result != null && ZendeRixHelper.ConvertToInt(result) > 0)
            {
                MessageBox2.GetService().ShowMD("Some Counters are not Closed");
            }
            else
            {
                result = await PelbeVanDb.MySQLStringAsync("SELECT count(*) FROM `opening` WHERE Status='' AND (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' else null end) ='day'");
                // A null result also fails this test, so the close goes ahead when the day count
                // cannot be read.
                if (result != null && ZendeRixHelper.ConvertToInt(result) == 0)
                {
                    MessageBox2.GetService().ShowMD("Start a Day First");
                }
                else
                {
                    // The snapshot JSON and the user id are escaped before they are spliced into
                    // the insert. closing_date comes from the server clock through
                    // CURRENT_TIMESTAMP, not from closingTime.
                    await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `daily_closing` (`closing_date`, `closing_staff`, `moredetails`, `mode`) VALUES (CURRENT_TIMESTAMP, '{MySqlHelper.EscapeString(Convert.ToString(PelbevanPref._runtime.LoginData.userId) ?? "")}', '" + MySqlHelper.EscapeString(json) + "', 'day');");
                    // The count is compared as text, so any result other than exactly "0", null
                    // included, runs the update.
                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`Status`) FROM `opening` WHERE `Status`='' AND  COALESCE(`moredetails`->>'$.type','')='day';") != "0")
                    {
                        // Writing closingTime into Status marks the day row closed. After that it
                        // no longer matches the Status = '' filters used by StatusString and by
                        // the guards above.
                        await PelbeVanDb.MySQLWorkAsync($"UPDATE `opening` SET `Status`='{closingTime}' WHERE `Status`='' AND  COALESCE(`moredetails`->>'$.type','')='day';");
                    }
                    MessageBox2.GetService().ShowMD("Day Closed Successfully");
                    if (chkwthprnt)
                    {
                        // Printing runs after the close is committed, so a print failure, which
                        // printday catches and shows, does not undo the close.
                        await printday(loginID, "", false);
                    }
                    // Dispose is followed by change notifications for the list names so bindings
                    // re-read them. AllClear then zeroes the headline totals and the tile.
                    Dispose();
                    OnPropertyChanged("DeptData");
                    OnPropertyChanged("ClosingSummary");
                    OnPropertyChanged("IteMData");
                    OnPropertyChanged("_Purchaselist");
                    AllClear();
                }
            }
        }
        /// <summary>
        /// Resets the dashboard after a close. Totals go to zero, the tile title and total are
        /// cleared, status is disposed, and the tiles are hidden with the progress indicator left
        /// on until the next load.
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
        /// Hides all seven tiles and turns progress on. ApplyGridVisibility reverses both at the
        /// end of a successful load.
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
        /// Converts the summary, purchase, department and item collections to DataTables. The
        /// receipt, payment and expense tables are passed as one list, in that order. Any exception
        /// is shown with the caption printday instead of propagating to the caller.
        /// </summary>
        public async Task printday(string usert, string _date, bool print)
        {
            try
            {
                List<DataTable> list = new List<DataTable>();

                // ToList copies each collection at this moment, so changes made later do not reach
                // the tables.
                DataTable summaryTable = _CashCounterList.ClosingSummary.ToList().ToDataTablex();
                DataTable purchaseTable = _Purchaselist.PData.ToList().ToDataTablex();
                DataTable deptTable     = _DeptList.DeptData.ToList().ToDataTablex();
                DataTable itemsTable    = _ItemList.IteMData.ToList().ToDataTablex();

                DataTable receiptTable = _Receiptlist.ResData.ToList().ToDataTablex();
                DataTable paymentTable = _Paymentlist.PmtData.ToList().ToDataTablex();
                DataTable expenseTable = _Expencelist.ExpData.ToList().ToDataTablex();
                list.Add(receiptTable);
                list.Add(paymentTable);
                list.Add(expenseTable);
                              
                // Sends the job to BillPrinter1 from settings, and the print flag is passed
                // through unchanged.
                await PrintBulid.PrintDayClose("Dayclosesummary",SettingsModel._PelbevanSet.BillPrinter1, summaryTable, purchaseTable, deptTable, itemsTable, list, print);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "printday");
            }
        }
        /// <summary>
        /// Runs the same loads as the constructor, but awaits them one after another so each
        /// finishes before the next starts. reloadClosing runs last.
        /// </summary>
        private async Task refreshClick(object obj)
        {
            // With false, the denomination list is rebuilt only when it is empty, so an existing
            // list is kept as it is.
            cashlist(false);
            loadcountercl("", "");
            await loaddepartment();
            await loaditems();
            await loadsummarydata();
            await loadpurchasedata();
            reloadClosing();
        }
        /// <summary>
        /// Fills _CashCounterList.Data with one entry per configured currency denomination, in
        /// CurrencySet order. The list is rebuilt only when reset is true or the list is empty.
        /// </summary>
        private void cashlist(bool reset)
        {

            if (reset || _CashCounterList.Data.Count == 0)
            {
                _CashCounterList.Data.Clear();
                // Each denomination's amt is handed to _CashCounterList.add, so the list always
                // follows the configured currency set.
                foreach (CurrencyDenominationSingle decimalClass in PelbevanPref._runtime._CurrencyList.CurrencySet)
                {
                    _CashCounterList.add(decimalClass.amt);
                }
            }
        }
        
        /// <summary>
        /// Fills the five headline totals for the current statuses, each rounded to the currency's
        /// decimal count and COALESCE'd to 0 when no rows match, then shows the sales tile.
        /// Purchases are recomputed as buying price times (Qty minus free) plus Tax percent of
        /// that. Example: price 10, Qty 5, free 1 and Tax 5 give 40 + 2 = 42.
        /// </summary>
        public async Task loadsummarydata()
        {
            try
            {
                // Fromdate receives the string helper's result for a Ref query over enabled sales
                // rows. This query has no status filter.
                status.Fromdate = await PelbeVanDb.MySQLStringAsync(" SELECT Ref as 'Ref' FROM sales_items WHERE `BillStatus` != 'Disable'");
                // Every total below filters on this list. Example: one closed counter with Status
                // A plus open counters gives 'A','', so rows tagged A or tagged with an empty
                // status are counted.
                string _StatusString = await StatusString();
                //Sales
                Totalsales = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) " +
                    $" FROM sales_items WHERE `BillStatus` != 'Disable' AND `Ref` IN ({_StatusString})"));
                // Purchases
                TotalPurchase = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM((ItemBuyingPrice * (Qty - free) * " +
                    $"(Tax) / 100) + (ItemBuyingPrice * (Qty - free))),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}), 0) AS 'prchs' " +
                    $" FROM `inventory` WHERE `Ref` !='Return' AND `Notes` IN ({_StatusString}) AND `supplier`!='Stock Adjustment'"));
                //Receipt
                TotalReceipt = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`),  {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) " +
                    $" FROM acctransaction WHERE `Type`='Receipt' AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));
                //Payment
                TotalPayment = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0)  " +
                    $" FROM acctransaction WHERE `Type`= 'Payment' AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));
                //Expense
                TotalExpense = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`)+(`Amount`*(`tax`/100)),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) " +
                    $"FROM expence WHERE `Expence` IN ({_StatusString})"));
                // bus
                await LoadBusSales();
            }
            catch (Exception ex)
            {
                // Errors are shown through ShowE. Totals assigned before the failing query keep
                // their new values, and the later ones keep their old values.
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }
        /// <summary>
        /// Fills status with the purchase breakdown. Cash means a Purchase transaction with
        /// AccountDr 0, and bank means any other AccountDr. Returns come from inventory rows with
        /// Ref Return, and stock adjustments are left out of every inventory sum.
        /// </summary>
        public async Task LoadBusPurchases()
        {
            try
            {
                string _StatusString = await StatusString();
                status.Title = "Purchases";
                // The tile total sums TotalPrice, while TotalPurchase in loadsummarydata
                // recomputes from buying price, quantity less free, and tax, so the two figures
                // can differ.
                status.Total = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`TotalPrice`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` !='Return' AND " +
                    $"`supplier`!='Stock Adjustment' AND `Notes` IN ({_StatusString})"));
                status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`)," +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return'" +
                    $" AND a.`Type`='Purchase' AND a.`AccountDr`=0 AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));
                status.Status1 = "Cash Purchases";
                // Credit is derived rather than queried: the inventory total minus cash purchases
                // minus bank purchases, summed over a UNION ALL of one positive row and two
                // negated rows. Example: total 1000, cash 300 and bank 200 give 1000 − 300 − 200 =
                // 500.
                status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Bal`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM (SELECT COALESCE(SUM(`TotalPrice`),0) AS 'Bal' " +
                    $"FROM inventory s WHERE `Ref` !='Return' AND `supplier`!='Stock Adjustment' AND s.`Notes` IN ({_StatusString}) " +
                    $"UNION ALL SELECT COALESCE(SUM(`Amount`)*-1,0) FROM acctransaction a WHERE `Ref` !='Return' AND a.`Type`='Purchase' AND a.`AccountDr`= 0 " +
                    $"AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) " +
                    $"UNION ALL SELECT COALESCE(SUM(`Amount`)*-1,0) FROM acctransaction a WHERE `Ref` !='Return' AND a.`Type`='Purchase' AND a.`AccountDr`!= 0 " +
                    $"AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})) X"));
                status.Status2 = "Credit Purchases";
                // Bank purchases are Purchase transactions with a non-zero AccountDr. No account
                // subGroup is checked here, unlike receipts and payments.
                status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return' " +
                    $"AND a.`Type`='Purchase' AND a.`AccountDr`!= 0 AND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));
                status.Status3 = "Bank Purchases";

                // Returns are summed as stored, without the sign flip used for Return Sales.
                status.Value4 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`TotalPrice`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` ='Return' AND " +
                    $"`supplier`!='Stock Adjustment' AND `Notes` IN ({_StatusString})"));
                status.Status4 = "Purchases Return";
                // The tiles and chart are refreshed only after every value is set. A failed query
                // jumps to the catch, which leaves the progress indicator on.
                ApplyGridVisibility();
                UpdateChart();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message);
            }
        }
        /// <summary>
        /// Builds the sales breakdown by the ccc payment mode. Total, Cash, Credit, Card and UPI
        /// exclude only disabled bills. Return Sales sums invoicetype Return, Cancelled Sales sums
        /// the disabled bills, and Unaccounted Sales catches every mode outside the four named
        /// ones.
        /// </summary>
        public async Task LoadBusSales()
        {
            try
            {
                string _StatusString = await StatusString();
                status.Title = "Sales";
                status.Total = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `BillStatus` != 'Disable' " +
                    $"AND `Ref` IN ({_StatusString})"));

                status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc`='Cash' AND  " +
                    $"`BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));
                status.Status1 = "Cash Sales";

                status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc`='Credit' AND " +
                    $" `BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));
                status.Status2 = "Credit Sales";

                status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc`='Card' AND " +
                    $"`BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));
                status.Status3 = "Card Sales";


                status.Value4 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc`='UPI' AND " +
                    $"`BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));
                status.Status4 = "UPI Sales";

                // The sum is multiplied by −1 inside ROUND, so a sum of S is shown as −S.
                status.Value5 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal) * -1, {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `invoicetype` = 'Return' " +
                    $"AND `BillStatus` != 'Disable'  AND `Ref` IN ({_StatusString})"));
                status.Status5 = "Return Sales";

                status.Value6 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal)," +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `BillStatus` = 'Disable' " +
                    $"AND `Ref` IN ({_StatusString})"));
                status.Status6 = "Cancelled Sales";

                // Return rows are left out here, so they do not appear in this tile as well as in
                // Return Sales.
                status.Value7 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(GTotal), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `ccc` NOT IN  " +
                    $"('Cash','Credit','Card','UPI') AND `invoicetype` != 'Return' AND `BillStatus` != 'Disable' AND `Ref` IN ({_StatusString})"));
                status.Status7 = "Unaccounted Sales";
                ApplyGridVisibility();
                UpdateChart();
            }
            catch (Exception ex)
            {
                // Unlike most loaders, failures here go to Debug rather than ShowE. This path is
                // also reached at startup through loadsummarydata.
                MessageBox2.GetService().Debug(ex.Message);
            }

        }
        /// <summary>
        /// Splits receipts by the credited account. AccountCr 0 counts as cash; otherwise the
        /// joined accounts row decides, with subGroup 21 shown as bank and every other subGroup as
        /// other.
        /// </summary>
        public async Task LoadBusReceipts()
        {
            try
            {

                string _StatusString = await StatusString();
                status.Title = "Receipts";
                status.Total = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Receipt' " +
                    $" AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));

                status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Receipt' " +
                    $" AND `AccountCr` = 0  AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));
                status.Status1 = "Cash Receipts";

                // subGroup is tested in WHERE after a LEFT OUTER JOIN. A receipt whose AccountCr
                // has no accounts row has a null subGroup, so it fails both = 21 and != 21 and
                // lands in neither bank nor other.
                status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts " +
                    $"c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`=21 AND COALESCE(a.`moredetails`->>'$.closing','') " +
                    $" IN ({_StatusString})"));
                status.Status2 = "Bank Receipts";

                status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN  " +
                    $" accounts c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`!=21 AND  " +
                    $" COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));

                status.Status3 = "Other Receipts";
                ApplyGridVisibility();
                UpdateChart();
            }
            catch (Exception ex)
            {
                // The nested try and the ?. keep a failing or missing message service from
                // escaping. Callers such as the tile handler do not await this task.
                try { MessageBox2.GetService()?.ShowE(ex.Message); } catch { }
            }
        }
        /// <summary>
        /// Payments follow the same pattern as receipts but split on the debited account,
        /// AccountDr: 0 is cash, subGroup 21 is bank, and any other subGroup is other.
        /// </summary>
        public async Task LoadBusPayments()
        {
            try
            {

                string _StatusString = await StatusString();
                status.Title = "Payments";

                status.Total = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Payment' " +
                    $" AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));

                status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Payment' AND " +
                    $" `AccountDr` = 0  AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})"));
                status.Status1 = "Cash Payments";

                status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN " +
                    $" accounts c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`=21 AND " +
                    $" COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));
                status.Status2 = "Bank Payments";

                status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts " +
                    $" c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`!=21 AND  " +
                    $" COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString})"));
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
        /// Splits expenses on the expence table's account column: 0 is cash, subGroup 21 is bank,
        /// and any other subGroup is other. Rows are selected by their Expence value against the
        /// status list.
        /// </summary>
        public async Task LoadBusExpenses()
        {
            try
            {

                string _StatusString = await StatusString();
                status.Title = "Expenses";
                // The total adds a tax term to the summed Amount, while the three breakdown values
                // sum Amount alone.
                status.Total = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`) + (`Amount`*(`tax`/ 100)), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM expence WHERE `Expence` IN ({_StatusString})"));

                status.Value1 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence WHERE `account` = 0 AND `Expence` IN({_StatusString})"));
                status.Status1 = "Cash Expenses";

                status.Value2 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  " +
                    $" `account`!= 0 AND `subGroup`=21 AND a.`Expence` IN ({_StatusString})"));
                status.Status2 = "Bank Expenses";

                status.Value3 = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`), " +
                    $" {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  " +
                    $" `account`!= 0 AND `subGroup`!=21 AND a.`Expence` IN ({_StatusString})"));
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
        /// Refreshes the lists behind the printed summary. It reads the newest day closing for its
        /// stored start and closing date, then appends one labelled row per figure to the purchase,
        /// expense, payment and receipt lists, using the same queries as the tiles. It has no
        /// try/catch, so a failing query faults the returned Task.
        /// </summary>
        private async Task loadpurchasedata()
        {

            string _StatusString = await StatusString();
            // Called before the purchase rows are added again.
            _Purchaselist.Dispose();
            DailyCloseVM daily = new DailyCloseVM();
            var startday = "";
            var endday = "";
            {
                // ORDER BY closing_date DESC with LIMIT 1 picks the latest day closing, so the
                // loop below runs at most once. When no closing is on record, startday and endday
                // stay empty.
                string query = "SELECT d.moredetails,closing_date FROM `daily_closing` d LEFT JOIN `opening` o ON d.closing_date = o.Status WHERE d.mode = 'day' ORDER BY d.closing_date DESC LIMIT 1";

                // A null or unparseable moredetails falls back to a fresh DailyCloseVM rather than
                // skipping the row.
                await foreach (var entry in PelbeVanDb.MySQLStreamAsync(
                    query,
                    r => new Models.Sealed.DailyClosingModel
                    {
                        ClosingDate = r.GetMySqlDateTime("closing_date").GetDateTime(),
                        Moredetails = ZendeRixHelper.TryDeserialize<DailyCloseVM>(
                            r.IsDBNull("moredetails") ? null : r.GetString("moredetails"))
                            ?? new DailyCloseVM()
                    }))
                {
                    // startday comes from the ClosingDetails.start that dayclosingClick saved in
                    // the snapshot. endday is the row's closing_date, formatted with the current
                    // culture.
                    daily = entry.Moredetails;
                    startday = daily._CashCounterList.ClosingDetails.start;
                    endday = entry.ClosingDate.ToString();
                }
            }


            // The Day Start row carries text in Daystart and no Amount. The Closing day row added
            // to the expense list does the same with Dayclose.
            _Purchaselist.PData.Add(new PurchaseData { purchase = "Day Start", Daystart = startday });
            _Purchaselist.PData.Add(new PurchaseData { purchase = "Total Purchases", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`TotalPrice`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` !='Return' AND `supplier`!='Stock Adjustment' AND `Notes` IN ({_StatusString})")) });
            _Purchaselist.PData.Add(new PurchaseData { purchase = "Cash Purchases", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return' AND  a.`Type`='Purchase' AND a.`AccountDr`=0 AND  COALESCE(a.`moredetails`->>'$.closing','')\r\nIN ({_StatusString})")) });

            // Uses the same derived credit figure as LoadBusPurchases: the inventory total minus
            // cash and bank purchase transactions.
            _Purchaselist.PData.Add(new PurchaseData { purchase = "Credit Purchases", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Bal`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM (\r\n                        SELECT COALESCE(SUM(`TotalPrice`),0) AS 'Bal' FROM inventory s WHERE  `Ref` !='Return' AND `supplier`!='Stock Adjustment' AND s.`Notes` IN ({_StatusString}) \r\n                        UNION ALL \r\n                        SELECT COALESCE(SUM(`Amount`)*-1,0) FROM acctransaction a WHERE `Ref` !='Return' AND   a.`Type`='Purchase' AND a.`AccountDr`= 0  AND  COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString})\r\n                        UNION ALL \r\n                        SELECT COALESCE(SUM(`Amount`)*-1,0) FROM acctransaction a WHERE  `Ref` !='Return' AND  a.`Type`='Purchase' AND a.`AccountDr`!= 0  AND  COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}))X")) });
            _Purchaselist.PData.Add(new PurchaseData { purchase = "Bank Purchases", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return' AND a.`Type`='Purchase' AND a.`AccountDr`!= 0 AND COALESCE(a.`moredetails`->>'$.closing','')\r\nIN ({_StatusString}) ")) });
            _Purchaselist.PData.Add(new PurchaseData { purchase = "Purchases Return", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`TotalPrice`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` ='Return' AND `supplier`!='Stock Adjustment' AND `Notes` IN ({_StatusString}) ")) });

            _Expencelist.ExpData.Add(new ExpData { expence = "Closing day", Dayclose = endday });
            _Expencelist.ExpData.Add(new ExpData { expence = "Total Expenses", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(ROUND(SUM(`Amount`) + (`Amount`*(`tax`/ 100)),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM expence WHERE `Expence` IN ({_StatusString})")) });
            _Expencelist.ExpData.Add(new ExpData { expence = "Cash Expenses", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence WHERE `account` = 0 AND `Expence` IN ({_StatusString})")) });
            _Expencelist.ExpData.Add(new ExpData { expence = "Bank Expenses", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  `account`!= 0 AND `subGroup`=21 AND a.`Expence` IN ({_StatusString}) ")) });
            _Expencelist.ExpData.Add(new ExpData { expence = "Other Expenses", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  `account`!= 0 AND `subGroup`!=21 AND a.`Expence` IN ({_StatusString})")) });

            // Payment and receipt rows use the same AccountDr or AccountCr and subGroup 21 splits
            // as LoadBusPayments and LoadBusReceipts.
            _Paymentlist.PmtData.Add(new PmtData { payment = "Total Payments", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Payment' AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
            _Paymentlist.PmtData.Add(new PmtData { payment = "Cash Payments", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Payment' AND `AccountDr` = 0 AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
            _Paymentlist.PmtData.Add(new PmtData { payment = "Bank Payments", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`=21\r\nAND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
            _Paymentlist.PmtData.Add(new PmtData { payment = "Other Payments", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`!=21\r\nAND COALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });

            _Receiptlist.ResData.Add(new ResData { receipt = "Total Receipts", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Receipt' AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
            _Receiptlist.ResData.Add(new ResData { receipt = "Cash Receipts", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction WHERE `Type`='Receipt' AND `AccountCr` = 0 AND COALESCE(`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
            _Receiptlist.ResData.Add(new ResData { receipt = "Bank Receipts", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`=21 AND\r\nCOALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
            _Receiptlist.ResData.Add(new ResData { receipt = "Other Receipts", Amount = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`!=21 AND\r\nCOALESCE(a.`moredetails`->>'$.closing','') IN ({_StatusString}) ")) });
        }
        /// <summary>
        /// Builds per-category sales for the current statuses by joining sales items to items on
        /// UID and then to category. A category not yet in DeptData is added with its total rounded
        /// to the currency decimals. A category already there only has its Amount replaced.
        /// Failures go to Debug with the caption loadDept.
        /// </summary>
        public async Task loaddepartment()
        {
            try
            {
                string _StatusString = await StatusString();
                string query = "";
                // StatusString always returns at least '', so this check passes whenever that call
                // succeeds.
                if (!string.IsNullOrEmpty(_StatusString))
                {
                    query = "SELECT c.Category AS 'category',SUM(s.GTotal) AS 'Total',SUM(s.Qty) AS 'Count' " +
                                     "FROM sales_items s LEFT JOIN  items  i ON i.UID=s.ItemID " +
                                     "LEFT JOIN category c ON c.Category=i.Category  WHERE s.`Ref` IN (" + _StatusString + ") GROUP BY c.Category;";
                }

                // Null category, total or count columns come back as "", 0 and 0. Sales of items
                // without a matching category are therefore grouped under an empty name.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                    query,
                    r => new Models.Sealed.CategorySalesSummaryModel
                    {
                        Category = r.IsDBNull("category")
                            ? ""
                            : r.GetString("category"),
                        Total = r.IsDBNull("Total")
                            ? 0
                            : r.GetDouble("Total"),
                        Count = r.IsDBNull("Count")
                            ? 0
                            : r.GetDouble("Count")
                    }))
                {

                    // Matching is by category name against what DeptData already holds, so a
                    // reload updates existing rows instead of duplicating them.
                    if (!_DeptList.DeptData.Select(x => x.Dept).ToList().Contains(row.Category.ToString()))
                    {
                        _DeptList.DeptData.Add(new DeptModel { Dept = row.Category, Amount = Math.Round(row.Total.GetValueOrDefault(), PelbevanPref._runtime._CurrencyList.CurrencyDecimal), Count = row.Count.GetValueOrDefault() });
                    }
                    else
                    {
                        // All is used only to visit every matching row. The lambda returns true,
                        // so the walk never stops early.
                        _DeptList.DeptData.Where(y => y.Dept == row.Category.ToString()).All(x =>
                        {
                            x.Amount = ZendeRixHelper.ToDouble(row.Total.ToString());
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
        /// Builds the SQL IN list shared by every loader: the distinct Status values of counter
        /// opening rows whose day equals the day of the open day row, each wrapped in single quotes
        /// and joined by commas. '' is added when absent, so rows tagged with an empty status are
        /// always included. Example: counters closed as X and Y give 'X','Y',''; with no counters
        /// the result is just ''.
        /// </summary>
        public async static Task<string> StatusString()
        {
            List<string> _StatusList = new List<string>();
            // The inner select returns the open day row's day, or '' when its JSON lacks one. If
            // more than one day row is open, the subquery yields several rows and MySQL raises an
            // error.
            string query = "SELECT DISTINCT(`Status`) AS 'Status' FROM `opening` WHERE CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>  '$.type' ELSE null END = 'counter' AND CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.day' ELSE null END = (SELECT COALESCE(`moredetails`->> '$.day','') AS 'date' FROM `opening` WHERE CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' ELSE null END = 'day' AND `Status` = '')";

            await foreach (var entry in PelbeVanDb.MySQLStreamAsync(
                query,
                r => new Models.Sealed.Opening
                {
                    Status = r.GetString("Status")
                }))
            {
                _StatusList.Add("'" + entry.Status + "'");
            }
            if (!_StatusList.Contains("''"))
            {
                _StatusList.Add("'" + "" + "'");
            }
            return string.Join(",", _StatusList);
        }
        /// <summary>
        /// Builds per-item sales totals grouped by ItemID and labelled by the Item column. Rows are
        /// matched to IteMData by item name: a new name is added with its total and quantity, and
        /// an existing name has both replaced. Two ItemIDs sharing one name therefore leave the
        /// values of whichever group is read last. Failures go to Debug under the caption loadDept.
        /// </summary>
        public async Task loaditems()
        {
            try
            {
                string _StatusString = await StatusString();
                string query = "";
                if (!string.IsNullOrEmpty(_StatusString))
                {
                    query = "SELECT Item AS 'Item',SUM(GTotal) AS 'Total',SUM(Qty) AS 'Count' " +
                                     "FROM sales_items s WHERE s.`Ref` IN (" + _StatusString + ")  GROUP BY ItemID;";
                }

                bool count = false;
                ItmModel itm = new ItmModel();

                await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                    query,
                    r => new Models.Sealed.SalesItems
                    {
                        Item = r.IsDBNull("Item")
                            ? ""
                            : r.GetString("Item"),
                        Qty = r.IsDBNull("Count")
                            ? 0
                            : r.GetDouble("Count"),
                        Total = r.IsDBNull("Total")
                            ? 0
                            : r.GetDouble("Total")
                    }))
                {

                    // The Contains test builds a fresh list of the current names for every row
                    // read.
                    if (!_ItemList.IteMData.Select(x => x.item).ToList().Contains(row.Item))
                    {
                        _ItemList.IteMData.Add(new ItmModel { item = row.Item ?? "", Amount = row.Total ?? 0, Count = row.Qty ?? 0 });
                    }
                    else
                    {
                        _ItemList.IteMData.Where(y => y.item == row.Item.ToString()).All(x =>
                        {
                            x.Amount = ZendeRixHelper.ToDouble(row.Total.ToString());
                            x.Count = ZendeRixHelper.ToDouble(row.Qty.ToString());
                            return true;
                        });
                    }
                }
                if (count)
                    OnPropertyChanged("IteMData");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "loadDept");
            }
        }
        #endregion
    }

}
