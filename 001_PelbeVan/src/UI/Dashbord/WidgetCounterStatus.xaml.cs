/*
 * Provides a dashboard widget that shows counter status and runs the day, shift and counter
 * closing flows. On load it binds to the shared runtime object, sets button visibility from access
 * limits, and defers the counter status load until the UI is idle. The counter close first refuses
 * to run while PayLater bills are open, then builds a closing report and may book outstanding
 * agent commission as an expense. After confirmation it saves a JSON snapshot to daily_closing and
 * stamps one shared closing time onto open openings, sales, order advances, expenses, receipts and
 * payments, scoped to the branch and, when the helper says so, to the logged-in user.
 */
using Newtonsoft.Json;
using PelbeVan.cs;
using PelbeVan.Utilities;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using static ZendeRix.cs.PelbeVanCounterCloseHelper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;

using Constants = ZendeRix.Constants;

namespace PelbeVan.UI.Dashbord;

/// <summary>
/// Interaction logic for WidgetCounterStatus.xaml
/// </summary>
public partial class WidgetCounterStatus : UserControl
{
    // guard against double Loaded (e.g. control reparented into tabs)
    private bool _didLoad;
    /// <summary>
    /// The same instance serves every close attempt: the handler sets loginID and status before
    /// each closingreportsql call and later reads _CashCounterList, so values left from an earlier
    /// click carry into the next one.
    /// </summary>
    private DailyCloseVM _closingVM = new DailyCloseVM();
    public WidgetCounterStatus()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Escapes a value for use inside a single-quoted MySQL literal; null is treated as an empty
    /// string, so callers get '' instead of an exception.
    /// </summary>
    private static string SqlText(string value)
    {
        return MySqlConnector.MySqlHelper.EscapeString(value ?? "");
    }

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (_didLoad) return;
        _didLoad = true;

        // XAML bindings resolve against the shared runtime object, not against this control.
        DataContext = PelbevanPref._runtime;
        // Only the day and shift buttons follow the user's access limits; the counter buttons are
        // not toggled here.
        btnDay.Visibility = PelbevanPref._accessLimit.dayClose ? Visibility.Visible : Visibility.Collapsed;
        btnShift.Visibility = PelbevanPref._accessLimit.shiftClose ? Visibility.Visible : Visibility.Collapsed;


        // Posting at ApplicationIdle lets the control render before the status load; the await
        // only waits until the dispatched call returns.
        await Dispatcher.InvokeAsync(() =>
        {
            PelbevanPref._runtime.loadcounterStatus();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    #region Close
    /// <summary>
    /// Opens the modal day dialog only when organisation rules enable day closing; otherwise the
    /// click does nothing.
    /// </summary>
    private void btnDay_Click(object sender, RoutedEventArgs e)
    {
        if (PelbevanPref._orgRules.OrgClosing.dayClosing)
        {
            PelbeVan.Utilities.DayOpening _Windows = new PelbeVan.Utilities.DayOpening(PelbeVan.Utilities.DayOpening.OpeningClosingType.day, true);
            _Windows.ShowDialog();
        }
    }
    /// <summary>
    /// Same pattern as the day button, gated by the shift closing rule.
    /// </summary>
    private void btnShift_Click(object sender, RoutedEventArgs e)
    {
        if (PelbevanPref._orgRules.OrgClosing.shiftClosing)
        {
            PelbeVan.Utilities.DayOpening _Windows = new PelbeVan.Utilities.DayOpening(PelbeVan.Utilities.DayOpening.OpeningClosingType.shift, true);
            _Windows.ShowDialog();
        }
    }
    /// <summary>
    /// Same pattern again, gated by the counter closing rule.
    /// </summary>
    private void btnCounter_Click(object sender, RoutedEventArgs e)
    {
        if (PelbevanPref._orgRules.OrgClosing.counterClosing)
        {
            PelbeVan.Utilities.DayOpening _Windows = new PelbeVan.Utilities.DayOpening(PelbeVan.Utilities.DayOpening.OpeningClosingType.counter, true);
            _Windows.ShowDialog();
        }
    }
    /// <summary>
    /// Steps run in a fixed order: open-bill check, report, confirmation, commission settlement,
    /// snapshot insert, optional van stock return, then the closing stamps, so the snapshot is
    /// taken before any record is marked closed.
    /// </summary>
    private async void btncounterclose_Click(object sender, RoutedEventArgs e)
    {
        _closingVM.loginID = PelbevanPref._runtime.LoginData.userId;
        // An empty login id stops the close before any query runs.
        if (string.IsNullOrEmpty(_closingVM.loginID)) { MessageBox1.ShowN("Some errors on LoginId.", "", 2); }
        else
        {
            string _filter = "";
            // With employee filtering on, only PayLater bills whose Biller is this login block the
            // close.
            if (PelbeVanCounterCloseHelper.FilterBySelectedEmployee(_closingVM.loginID))
            {
                _filter = " AND `Biller`='" + SqlText(_closingVM.loginID) + "'";
            }
            // Ref='' marks a bill not yet closed; COALESCE returns 0 when no rows match, so "0"
            // means no open PayLater bills in this branch.
            var openPayLaterTotal = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(FORMAT(sum(GTotal),2), 0) as Total FROM `sales_items` where  `Ref` =''  and `invoicetype`='PayLater' AND `BillStatus` != 'Disable' " + _filter + PelbeVanBranchScope.And("`outlet_id`"));
            if (openPayLaterTotal == "0")
            {
                // Status is reset before each report build, here and again after a commission
                // expense.
                _closingVM.status = "";
                // The report is filled into the view model before the confirmation, so its data
                // exists even if the user declines.
                await PelbeVanCounterCloseHelper.closingreportsql(_closingVM);
                DataTable reportTable = ZendeRixHelper.ToDataTablex1(_closingVM._CashCounterList.Data);
                DataTable reportTable2 = ZendeRixHelper.ToDataTablex([_closingVM._CashCounterList]);
                DataTable dt3 = new DataTable();
                List<DataTable> additionalTables = new List<DataTable>();
                if (true)
                {
                    // Each statement below is sent separately, so an exception partway leaves
                    // earlier statements in place; this handler does not undo them.
                    try
                    {
                        // Declining here ends the handler with nothing written.
                        if (await PelbeVan.cs.MessageBox1.ShowMD("Are You Sure Want To Close Current Counter.\n\nProceed?", "Confirm counter closing.",
                            Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Warning) == Constants.MessageBoxResult.Yes)
                        {
                            #region PendingComm
                            string _commLogin = SqlText(_closingVM.loginID);
                            // The nested IF takes Biller if it equals the login, else Cashier if
                            // it equals, else AgentId, then compares to the login, so a bill
                            // matches when any of the three is this user. Example: Biller u2,
                            // Cashier u7, login u7 picks Cashier and matches.
                            string _commFilter = PelbeVanCounterCloseHelper.FilterBySelectedEmployee(_closingVM.loginID) ? " AND IF(s.`Biller`= '" + _commLogin + "',s.`Biller`,IF(s.`Cashier`= '" + _commLogin + "',s.`Cashier`,s.`AgentId`)) = '" + _commLogin + "' " : "";
                            // Reads AgentCom from each unclosed bill's shipment JSON; grouping by
                            // invoice number and type collapses an invoice's item rows to one row,
                            // so its commission is summed once.
                            string rec = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(SUM(`AgentComm`),0) FROM (SELECT `InvoiceNo`,`invoicetype`, COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0) AS 'AgentComm' FROM sales_items s LEFT OUTER JOIN  moredetails m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND s.`invoicetype`=m.`mode` WHERE `Ref`=''" + PelbeVanBranchScope.And("s.`outlet_id`") + _commFilter + " GROUP BY `InvoiceNo`,`invoicetype` )x ; ");
                            double agentComm = ZendeRixHelper.ToDouble(rec);
                            // Only a positive total prompts settlement.
                            if (agentComm > 0)
                            {
                                // Answering No cancels the whole close, not just the expense.
                                if (await PelbeVan.cs.MessageBox1.ShowMD("You have outstanding agent commission of " + agentComm.ToString() + " in your account.\nDo you want to settle this expense?",
                                                                    "Agent Commission",
                                                                    Constants.MessageBoxButton.YesNo,
                                                                    Constants.MessageBoxImage.Information, false) == Constants.MessageBoxResult.Yes)
                                {
                                    // Next expense RefNo is the current maximum plus one, or 1 on
                                    // an empty table; a maximum of 41 gives 42.
                                    rec = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(`RefNo`),0)+1 FROM `expence`");
                                    string refId = rec;
                                    string invoiceNo = await ZendeRixHelper.GetInvoiceNo(Constants.VoucherRefMode.expense, true);
                                    // INSERT IGNORE skips the account row when id -6 already
                                    // exists, so repeat settlements reuse it; the amount uses
                                    // invariant culture so the decimal separator is a dot.
                                    await ZendeRix.cs.PelbeVanDb.MySQLWorkAsync(@"
INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`taxble`,`TaxRegNo`,`OpDate`) VALUES ('-6','Agent Commission', 'Agent Commission','14','', '', '0' , '127','False','','0001-01-01');
INSERT INTO `expence` (`id`, `Date`, `RefNo`,`Payee`, `PayeeName`, `Amount`, `PayeeRef`, `tax`, `account`, `acoountref`, `expid`,`Expence`,`md`) VALUES (NULL, '" + DateTime.Now.ToString("yyyy-MM-dd") + @"','" + SqlText(refId) + @"','-6', 'Agent Commission','" + agentComm.ToString(System.Globalization.CultureInfo.InvariantCulture) + @"','',0,0,'Cash','" + SqlText(invoiceNo) + @"','','" + SqlText(PelbevanPref._runtime.LoginData.userId) + @"' );", "Agent Commission Settled", "");

                                    _closingVM.status = "";
                                    // The report is rebuilt after the expense insert, so the
                                    // snapshot saved below is computed with that expense present.
                                    await PelbeVanCounterCloseHelper.closingreportsql(_closingVM);
                                }
                                else
                                {
                                    MessageBox1.ShowN("Counter Closing Cancelled");
                                    return;
                                }
                            }

                            #endregion PendingComm
                            // One timestamp is shared by the report, the daily_closing row and
                            // every stamp below, tying all closed records to this close.
                            string closingTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            _closingVM._CashCounterList.closingTime = closingTime;

                            // Branch scope: this counter close + balance checks apply only to current branch.
                            string _openingWhere = PelbeVanBranchScope.And("`outlet_id`");
                            string _salesWhere = PelbeVanBranchScope.And("`outlet_id`");
                            string _expenceWhere = PelbeVanBranchScope.And("`outlet_id`");
                            // Account transactions are aliased a, so the outlet column is
                            // qualified.
                            string _accWhere = PelbeVanBranchScope.And("a.`outlet_id`");

                            // Employee filtering narrows each category to this login: openings by
                            // cr, sales by Biller, Cashier or AgentId, expenses by md, and
                            // transactions by moredetails user, where a missing user compares as
                            // the text 'null'.
                            if (PelbeVanCounterCloseHelper.FilterBySelectedEmployee(_closingVM.loginID))
                            {
                                string _loginSql = SqlText(_closingVM.loginID);
                                _openingWhere += " AND `cr`='" + _loginSql + "' ";
                                _salesWhere += " AND IF(`Biller`= '" + _loginSql + "',`Biller`,IF(`Cashier`= '" + _loginSql + "',`Cashier`,`AgentId`)) = '" + _loginSql + "' ";
                                _expenceWhere += " AND `md`= '" + _loginSql + "' ";
                                _accWhere += " AND COALESCE(a.`moredetails`->>'$.user','null')= '" + _loginSql + "' ";
                                // The nested checks return early only when all six categories have
                                // nothing open for this user; one open record anywhere lets the
                                // close proceed. Without employee filtering no such check runs.
                                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`Status`) FROM `opening` WHERE `Status`='' " + _openingWhere + "  AND COALESCE(`moredetails`->>'$.type','')='counter';") == "0")
                                {
                                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`Ref`) FROM  `sales_items` WHERE Ref='' " + _salesWhere + ";") == "0")
                                    {
                                        if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM `acctransaction` a WHERE  `Type`='Order' AND  COALESCE(`moredetails`->>'$.closing','') = '' and `Particular`='Advance amount' " + _accWhere + ";") == "0")
                                        {
                                            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`expence`) FROM `expence` WHERE expence='' " + _expenceWhere + ";") == "0")
                                            {
                                                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM `acctransaction` a  WHERE `Type` = 'Receipt' AND COALESCE(`moredetails`,'null') != 'null'  AND `PelbevanRef` = 'Counter' AND COALESCE(`moredetails`->>'$.closing','')='' " + _accWhere + " ;") == "0")
                                                {
                                                    if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM `acctransaction` a WHERE `Type` = 'Payment' AND COALESCE(`moredetails`,'null') != 'null' AND `PelbevanRef` = 'Counter' AND COALESCE(`moredetails`->>'$.closing','')='' " + _accWhere + " ;") == "0")
                                                    {
                                                        // Returns before anything is written.
                                                        MessageBox1.ShowI("Counters are Already Closed", "", 2);
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Restricts the details query to openings created by this login,
                            // matching the cr filter in _openingWhere.
                            string _filter2 = (PelbeVanCounterCloseHelper.FilterBySelectedEmployee(_closingVM.loginID)) ? " AND cr = '" + SqlText(_closingVM.loginID) + "' " : "";

                            //ClosingDetails
                            async Task InitializeClosingDetails()
                            {
                                string Query = "SELECT `moredetails` as 'more',cr,date(date) as 'date' FROM opening " +
                                    "WHERE `Status`=''  AND COALESCE(`moredetails`->> '$.type','') = 'counter' " + _filter2 + PelbeVanBranchScope.And("`outlet_id`");

                                // DBNull columns become empty strings so the code below never sees
                                // null.
                                await foreach (var row in PelbeVanDb.MySQLStreamAsync(Query, r => new ZendeRix.Models.Sealed.OpeningCounterClosingRow
                                {
                                    More = r["more"] is DBNull ? "" : r["more"].ToString(),
                                    Cr = r["cr"] is DBNull ? "" : r["cr"].ToString(),
                                    Date = r["date"] is DBNull ? "" : r["date"].ToString()
                                }))
                                {
                                    CounterOpeningModel _counterOpeningModel = new CounterOpeningModel();
                                    // Invalid or empty JSON keeps a default model, so type, shift,
                                    // start, end and counter take its default values.
                                    if (ZendeRixHelper.IsValidJson(row.More))
                                    {
                                        _counterOpeningModel = JsonConvert.DeserializeObject<CounterOpeningModel>(row.More);
                                    }
                                    // DateTime.Parse uses the current culture; an empty date
                                    // throws, the outer catch handles it, and the close stops
                                    // before daily_closing is written.
                                    string dateString = DateTime.Parse(row.Date).ToString("yyyy-MM-dd");
                                    _closingVM._CashCounterList.ClosingDetails.day = dateString;
                                    _closingVM._CashCounterList.ClosingDetails.type = _counterOpeningModel.type;
                                    _closingVM._CashCounterList.ClosingDetails.shift = _counterOpeningModel.shift;
                                    _closingVM._CashCounterList.ClosingDetails.start = _counterOpeningModel.start;
                                    _closingVM._CashCounterList.ClosingDetails.end = _counterOpeningModel.end;
                                    _closingVM._CashCounterList.ClosingDetails.counter = _counterOpeningModel.counter;
                                    // Staff id and name come from two separate lookups on the
                                    // login table keyed by the opening's creator.
                                    _closingVM._CashCounterList.ClosingDetails.Staffid = await PelbeVanDb.MySQLStringAsync("select staff_id from `login` where id='" + SqlText(row.Cr) + "'");
                                    _closingVM._CashCounterList.ClosingDetails.StaffName = await PelbeVanDb.MySQLStringAsync("select staff_name from `login` where id='" + SqlText(row.Cr) + "'");
                                    // UserName is replaced only when a non-blank staff name is
                                    // found.
                                    if (!string.IsNullOrWhiteSpace(_closingVM._CashCounterList.ClosingDetails.StaffName))
                                    {
                                        _closingVM._CashCounterList.UserName = _closingVM._CashCounterList.ClosingDetails.StaffName;
                                    }


                                }
                            }
                            // Must finish before serialization so the snapshot carries
                            // ClosingDetails.
                            await InitializeClosingDetails();

                            // The whole report object is serialized to JSON and escaped for the
                            // moredetails column.
                            string Details = MySqlConnector.MySqlHelper.EscapeString(JsonConvert.SerializeObject(_closingVM._CashCounterList));
                            // Inserted before any record is stamped, so it reflects the state at
                            // closing.
                            await PelbeVanDb.MySQLWorkAsync(
                                "INSERT INTO `daily_closing` (`closing_date`,`closing_staff`,`moredetails`,`mode`)" + "VALUES ('" + closingTime + "', '" + SqlText(PelbevanPref._runtime.LoginData.userId) + "', '" + Details + "','counter');", "", "");

                            // Van stock returns only when the view model allows it and the user
                            // answers Yes; it runs after the snapshot and before the stamps.
                            bool _doVanReturn = _closingVM.CanReturnVanStock;
                            if (_doVanReturn)
                                _doVanReturn = await ZendeRix.cs.MessageBox2.GetService().ShowMD(
                                    "Return the stock left in this van to Main Stock?",
                                    "Counter close",
                                    Constants.MessageBoxButton.YesNo,
                                    Constants.MessageBoxImage.Information) == Constants.MessageBoxResult.Yes;
                            if (_doVanReturn)
                                await DailyCloseVM.ReturnVanStockAfterCloseAsync();

                            //close opening
                            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`Status`) FROM `opening` WHERE `Status`='' " + _openingWhere + "  AND COALESCE(`moredetails`->>'$.type','')='counter';") != "0")
                            {
                                // Each category is counted first and updated only on a non-zero
                                // count, with identical filters in both. Writing the time into
                                // Status removes the opening from every Status='' test.
                                await PelbeVanDb.MySQLWorkAsync("UPDATE `opening` SET `Status`='" + closingTime + "' WHERE `Status`='' " + _openingWhere + " AND COALESCE(`moredetails`->>'$.type','')='counter';", "Opening Closed", "");
                            }

                            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`Ref`) FROM  `sales_items` WHERE Ref='' " + _salesWhere + ";") != "0")
                            {
                                // Stamping Ref removes these bills from all Ref='' queries,
                                // including the PayLater check at the start.
                                await PelbeVanDb.MySQLWorkAsync("UPDATE `sales_items` SET  `Ref`='" + closingTime + "' WHERE Ref='' " + _salesWhere + ";", "Sales Closed ", "");
                            }

                            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM `acctransaction` a WHERE  `Type`='Order' AND  COALESCE(`moredetails`->>'$.closing','') = '' and `Particular`='Advance amount' " + _accWhere + ";") != "0")
                            {
                                // JSON_SET adds $.closing to the advance's moredetails; the checks
                                // treat a missing or empty closing as open.
                                await PelbeVanDb.MySQLWorkAsync("UPDATE `acctransaction` a SET `moredetails`= JSON_SET(moredetails, '$.closing', '" + closingTime + "') WHERE `Type`='Order' AND `Particular`='Advance amount'  AND COALESCE(`moredetails`->>'$.closing','') = '' " + _accWhere + " ;", "Order Closed", "");
                            }

                            // Expenses to close are chosen by the helper's condition, combined
                            // with the branch and md filter.
                            string _openExpFilter = PelbeVanCounterCloseHelper.CounterOpenExpenseFilterSql(_closingVM.loginID);
                            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM `expence` WHERE " + _openExpFilter + _expenceWhere + ";") != "0")
                            {
                                await PelbeVanDb.MySQLWorkAsync("UPDATE `expence` SET `Expence`='" + closingTime + "' WHERE " + _openExpFilter + _expenceWhere + ";", "Expence Closed", "");
                            }

                            // In single-counter mode receipts and payments whose moredetails.from
                            // is finance are closed too, not only rows tagged Counter.
                            string _pelbevanRefFilter = SettingsModel._PelbevanSet.SingleCounter ? "(`PelbevanRef` = 'Counter' OR COALESCE(a.`moredetails`->>'$.from') = 'finance' )" : "`PelbevanRef` = 'Counter'";

                            if (await PelbeVanDb.MySQLStringAsync(@"SELECT COUNT(`id`) FROM `acctransaction` a  WHERE `Type` = 'Receipt' AND COALESCE(`moredetails`,'null') != 'null'  AND " + _pelbevanRefFilter + " AND COALESCE(`moredetails`->>'$.closing','')='' " + _accWhere + " ;") != "0")
                            {
                                // Only rows with non-null moredetails are stamped, since JSON_SET
                                // needs an existing document.
                                await PelbeVanDb.MySQLWorkAsync(@"UPDATE `acctransaction` a SET `moredetails`= JSON_SET(moredetails, '$.closing', '" + closingTime + "') WHERE `Type` = 'Receipt' AND " + _pelbevanRefFilter + " AND COALESCE(`moredetails`,'null') != 'null' AND COALESCE(`moredetails`->>'$.closing','')='' " + _accWhere + " ;", "Receipt Closed ", "");
                            }

                            if (await PelbeVanDb.MySQLStringAsync(@"SELECT COUNT(`id`) FROM `acctransaction` a WHERE `Type` = 'Payment' AND COALESCE(`moredetails`,'null') != 'null' AND " + _pelbevanRefFilter + " AND COALESCE(`moredetails`->>'$.closing','')='' " + _accWhere + " ;") != "0")
                            {
                                // Payments follow the same rule as receipts.
                                await PelbeVanDb.MySQLWorkAsync(@"UPDATE `acctransaction` a SET `moredetails`= JSON_SET(moredetails, '$.closing', '" + closingTime + "') WHERE `Type` = 'Payment' AND " + _pelbevanRefFilter + " AND COALESCE(`moredetails`,'null') != 'null' AND COALESCE(`moredetails`->>'$.closing','')='' " + _accWhere + " ;", "Payment Closed ", "");
                            }

                            //ending in single counter activatedd mode, account belongs to others counter other than employee, 
                            if (SettingsModel._PelbevanSet.SingleCounter)
                            {
                                // Single-counter mode also closes v1 contra entries with account 0
                                // on either side.
                                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`id`) FROM `acctransaction` a WHERE `Type` = 'Contra' AND (`AccountDr`='0' OR `AccountCr`='0' ) AND COALESCE(`moredetails`,'null') != 'null' AND COALESCE(`moredetails`->>'$.ver') = 'v1' AND COALESCE(`moredetails`->>'$.closing','')='' " + _accWhere + " ;") != "0")
                                {
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `acctransaction` a SET `moredetails`= JSON_SET(moredetails, '$.closing', '" + closingTime + "') WHERE `Type` = 'Contra' AND (`AccountDr`='0' OR `AccountCr`='0' ) AND COALESCE(`moredetails`->>'$.ver') = 'v1' AND COALESCE(`moredetails`,'null') != 'null' AND COALESCE(`moredetails`->>'$.closing','')='' " + _accWhere + " ;", "Contra Closed", "");
                                }

                                if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`SupplierId`) FROM `inventory` i, `acctransaction` a WHERE   COALESCE(a.`moredetails`->>'$.user','') != '' AND a.`Reference`= i.`InvId` AND `Type`= 'Purchase' " + _accWhere + " AND `Notes`='';") != "0")
                                {
                                    // The multi-table UPDATE writes the time into Notes through
                                    // the join, closing purchases linked to a user-tagged Purchase
                                    // transaction.
                                    await PelbeVanDb.MySQLWorkAsync("UPDATE `inventory` i, `acctransaction` a  SET `Notes`='" + closingTime + "' WHERE   COALESCE(a.`moredetails`->>'$.user','') != '' AND  a.`Reference`= i.`InvId` AND `Type`= 'Purchase' " + _accWhere + " AND `Notes`='';", "Purchase Closed", "");
                                }
                            }

                            // Order numbering restarts only when no order rows remain in this
                            // branch.
                            if (await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`ItemID`) FROM `orders` WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + ";") == "0")
                            {
                                await ZendeRixHelper.ResetInvoiceNo(Constants.VoucherRefMode.invoicenoOrder);
                            }
                            // Runs after all stamps, so it sees the records already closed.
                            await PelbeVanHelper2.GetService().CheckEODOpened(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is shown; statements already executed stay as
                        // they are.
                        MessageBox1.Debug(ex.Message, "Closing");
                    }

                }
            }
            else
            {
                // Reached when the PayLater total is non-zero; nothing is written.
                MessageBox1.ShowI("Please close the Unclosed bills");
            }
        }
    }
    #endregion Close
}
