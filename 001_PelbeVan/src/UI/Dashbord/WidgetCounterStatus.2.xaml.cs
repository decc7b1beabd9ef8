/*
 * Dashboard widget that shows the runtime counter status and lets the user open the day, shift or
 * counter closing dialogs, or quick-close the current counter. On first load it binds to
 * PelbevanPref._runtime, shows the day and shift buttons according to access limits, and defers
 * loading counter status until the UI is idle. The quick close runs a fixed sequence on a shared
 * DailyCloseVM: it blocks on unsettled PayLater bills, builds the closing report, asks for
 * confirmation, optionally books outstanding agent commission as an expense, then saves a
 * daily_closing snapshot and stamps the open records with one closing timestamp. Any exception
 * inside that sequence is caught and shown as a debug message.
 */
using PelbeVan.cs;
using PelbeVan.FormLib;
using PelbeVan.Models;
using PelbeVan.SincHelper;
using PelbeVan.Utilities;
using PelbeVan.VM;
using PelbeVan.VM.Cards;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.cs.User;
using ZendeRix.Models;
using ZendeRix.Models.ConnectRun;
using ZendeRix.Models.Sealed;
using ZendeRix.VM;
using ZendeRix.VM.Sales;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for WidgetCounterStatus.xaml
    /// </summary>
    public partial class WidgetCounterStatus : UserControl
    {
        /// <summary>
        /// Guards UserControl_Loaded so its setup runs once, because WPF raises Loaded again each
        /// time the control is re-added to the visual tree.
        /// </summary>
        bool _didLoad = false;

        public WidgetCounterStatus()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One view model is reused by every quick-close click. loginID and status are set again at
        /// the start of each use, and the report it holds is rebuilt by closingreportsql.
        /// </summary>
        DailyCloseVM _closingVM = new DailyCloseVM();

        async private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_didLoad) { return; }
            _didLoad = true;

            DataContext = PelbevanPref._runtime;
            // The day and shift buttons follow the user's access limits. The quick-close button's
            // visibility is not set here.
            btnDay.Visibility = PelbevanPref._accessLimit.dayClose ? Visibility.Visible : Visibility.Collapsed;
            btnShift.Visibility = PelbevanPref._accessLimit.shiftClose ? Visibility.Visible : Visibility.Collapsed;

            // ApplicationIdle priority lets the widget render before loadcounterStatus runs, and
            // the await keeps the handler open until it finishes.
            await Dispatcher.InvokeAsync(() =>
            {
                 PelbevanPref._runtime.loadcounterStatus();
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void btnDay_Click(object sender, RoutedEventArgs e)
        {
            // Each of these three handlers opens its closing dialog modally only when the matching
            // organisation rule is on. Otherwise the click does nothing.
            if (PelbevanPref._orgRules.OrgClosing.dayClosing)
            {
                var ow = new DayOpening(DayOpening.OpeningClosingType.day, true);
                ow.ShowDialog();
            }
        }

        private void btnShift_Click(object sender, RoutedEventArgs e)
        {
            if (PelbevanPref._orgRules.OrgClosing.shiftClosing)
            {
                var ow = new DayOpening(DayOpening.OpeningClosingType.shift, true);
                ow.ShowDialog();
            }
        }

        private void btnCounter_Click(object sender, RoutedEventArgs e)
        {
            if (PelbevanPref._orgRules.OrgClosing.counterClosing)
            {
                var ow = new DayOpening(DayOpening.OpeningClosingType.counter, true);
                ow.ShowDialog();
            }
        }

        async private void btncounterclose_Click(object sender, RoutedEventArgs e)
        {
            //quick closing counter
            _closingVM.loginID = PelbevanPref._runtime.LoginData.userId;
             // An empty login id skips the whole close and shows the error message at the end of
             // this method.
             if (!string.IsNullOrEmpty(_closingVM.loginID))

            {
                string _loginId = MySqlConnector.MySqlHelper.EscapeString(_closingVM.loginID);
                string _where = "";
                // The literal login "all", in any case, leaves _where empty, so the check covers
                // every biller. Any other login limits it to rows billed by that login.
                if (_closingVM.loginID.ToLower() != "all")
                {
                    _where = $" AND `Biller`='{_loginId}'";
                }

                //pay later check
                var _ref0 = await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(FORMAT(sum(GTotal),2), 0) as Total FROM `sales_items` where  `Ref` ='' "
                    + $" and `invoicetype`='PayLater' AND `BillStatus` != 'Disable' {_where}");

                // When no open PayLater row matches, SUM is NULL and COALESCE returns the string
                // "0". Any match, even one summing to zero, is formatted with two decimals (for
                // example "0.00" or "1,250.00"), which sends the user to close the unclosed bills
                // instead.
                if (_ref0 == "0")
                {
                    _closingVM.status = "";
                    // closingreportsql is awaited before _CashCounterList is read, since the lines
                    // below and the later daily_closing snapshot all take their data from that
                    // list.
                    await PelbeVanCounterCloseHelper.closingreportsql(_closingVM);
                    var _daylistdt = _closingVM._CashCounterList.Data.ToDataTablex1<CashCounter>();
                    var _daylist1 = new List<CashCounterList>() { _closingVM._CashCounterList };
                    var dtlist = _daylist1.ToDataTablex<CashCounterList>();
                    try
                    {

                        // Only an explicit Yes continues. Any other answer skips the whole close
                        // without a message.
                        var dt1 = await MessageBox1.ShowMD($"Are You Sure Want To Close Current Counter.\n\nProceed?", "Confirm counter closing.", ZendeRix.Constants.MessageBoxButton.YesNo,
                            ZendeRix.Constants.MessageBoxImage.Question);
                        if (dt1 == ZendeRix.Constants.MessageBoxResult.Yes)
                        {
                            //Agent Commission Settle Checking Start
                            string _commWhere = _closingVM.loginID.ToLower() != "all"
                                ? $" AND IF(s.`Biller`= '{_loginId}',s.`Biller`,IF(s.`Cashier`= '{_loginId}',s.`Cashier`,s.`AgentId`)) = '{_loginId}' " : "";
                            // Per-invoice AgentCom values are read from the sales JSON in
                            // moredetails and grouped by invoice and type before summing. For a
                            // specific login, an invoice counts when its Biller, else its Cashier,
                            // else its AgentId equals the login.
                            string _agentComm = await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(SUM(`AgentComm`),0) FROM (SELECT `InvoiceNo`,`invoicetype`, COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0) AS 'AgentComm' FROM sales_items s LEFT OUTER JOIN  moredetails m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='sales_items' AND s.`invoicetype`=m.`mode` WHERE `Ref`='' {_commWhere} GROUP BY `InvoiceNo`,`invoicetype` )x ; ");
                            // This sum covers the open invoices (empty Ref) of this login, or of
                            // every user when the login is "all".
                            double _commAmt = _agentComm.ToDouble();


                            // A total of zero or less skips settlement and goes straight to
                            // closing.
                            if (_commAmt > 0)
                            {
                                var ddw = await MessageBox1.ShowMD($"You have outstanding agent commission of {_commAmt}" +
                                    $" in your account.\nDo you want to settle this expense?", "Agent Commission", ZendeRix.Constants.MessageBoxButton.YesNo);
                                if (ddw == ZendeRix.Constants.MessageBoxResult.Yes)
                                {
                                    // The next expense RefNo is the current maximum plus one: 41
                                    // becomes 42, and an empty table gives 1. The _agentComm
                                    // variable is reused to hold it.
                                    _agentComm = await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(MAX(`RefNo`),0)+1 FROM `expence`");
                                    var refId = _agentComm;

                                    string _refinv = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.ExpenseId, true);

                                    // INSERT IGNORE creates account id -6 on first use and is
                                    // skipped on later runs by the duplicate-key rule, so the
                                    // expense's Payee of -6 has an account row. The amount uses
                                    // the invariant culture, so the decimal separator is a dot
                                    // whatever the machine's locale. The md column records the
                                    // user, which is the column the expense filter below matches
                                    // on.
                                    await PelbeVanDb.MySQLWorkAsync($@"
INSERT IGNORE INTO `accounts` (`id`,`AccountName`, `Alias`, `Group`, `Address`, `Address1`,`Opening`,`subGroup`,`taxble`,`TaxRegNo`,`OpDate`) VALUES ('-6','Agent Commission', 'Agent Commission','14','', '', '0' , '127','False','','0001-01-01');
INSERT INTO `expence` (`id`, `Date`, `RefNo`,`Payee`, `PayeeName`, `Amount`, `PayeeRef`, `tax`, `account`, `acoountref`, `expid`,`Expence`,`md`) VALUES (NULL, '{DateTime.Now.ToString("yyyy-MM-dd")}','{refId}','-6', 'Agent Commission','{_commAmt.ToString(System.Globalization.CultureInfo.InvariantCulture)}','',0,0,'Cash','{_refinv}','','{PelbevanPref._runtime.LoginData.userId}' );"
                                        , "Agent Commission Settled");
                                    _closingVM.status = "";
                                    // The report is built again here so that it is read after the
                                    // commission expense exists.
                                    await PelbeVanCounterCloseHelper.closingreportsql(_closingVM);
                                }
                                else
                                {
                                    // Declining settlement cancels the whole close. Nothing has
                                    // been written to the database at this point.
                                    MessageBox1.ShowN("Counter Closing Cancelled", "", 2);
                                    return;
                                }
                            }

                            //end

                            var closingTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            // One timestamp string is stored on the report and used to stamp every
                            // table below, so all records of this close share the same marker.
                            _closingVM._CashCounterList.closingTime = closingTime;


                            //Closing start
                            string _openingWhere = "", _salesWhere = "", _expenceWhere = "", _accWhere = "";
                            // A specific login narrows every query to that user. With "all" the
                            // filters stay empty, the already-closed check is skipped, and the
                            // updates below close the open rows of every user.
                            if (_closingVM.loginID.ToLower() != "all")
                            {
                                _openingWhere = $" AND `cr`='{_loginId}' ";
                                // The nested IF matches a sale when its Biller, else its Cashier,
                                // else its AgentId equals the login.
                                _salesWhere = $" AND IF(`Biller`= '{_loginId}',`Biller`,IF(`Cashier`= '{_loginId}',`Cashier`,`AgentId`))" +
                                     $" = '{_loginId}' ";
                                _expenceWhere = $"AND `md`= '{_loginId}' ";
                                _accWhere = $" AND COALESCE(a.`moredetails`->>'$.user','null')= '{_loginId}' ";


                                // These six counts mirror the conditions of the updates below.
                                // When all of them are "0", nothing is open for this login and the
                                // close stops before writing anything.
                                if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`Status`) FROM `opening` WHERE `Status`='' " +
                                        $"{_openingWhere}  AND COALESCE(`moredetails`->>'$.type','')='counter';") == "0"
                                    && await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`Ref`) FROM  `sales_items` WHERE Ref='' {_salesWhere};") == "0"
                                    && await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`id`) FROM `acctransaction` a WHERE " +
                                        $" `Type`='Order' AND  COALESCE(`moredetails`->>'$.closing','') = '' " +
                                        $"and `Particular`='Advance amount' {_accWhere};") == "0"
                                    && await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`expence`) FROM `expence` WHERE expence='' {_expenceWhere};") == "0"
                                    && await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`id`) FROM `acctransaction` a  WHERE `Type` = 'Receipt'" +
                                        $" AND `AccountCr`='0' AND COALESCE(`moredetails`,'null') != 'null'  AND `PelbevanRef` = 'Counter' AND " +
                                        $"COALESCE(`moredetails`->>'$.closing','')='' {_accWhere} ;") == "0"
                                    && await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`id`) FROM `acctransaction` a" +
                                        $" WHERE `Type` = 'Payment' AND `AccountDr`='0' AND COALESCE(`moredetails`,'null') != 'null'" +
                                        $" AND `PelbevanRef` = 'Counter' AND COALESCE(`moredetails`->>'$.closing','')='' {_accWhere} ;") == "0")
                                {
                                    MessageBox1.ShowI("Counters are Already Closed", "", 2);
                                    return;
                                }
                            }


                            // Unlike the other filters, cr is compared with the login even when
                            // the login is "all".
                            var _qry1 = $"SELECT `moredetails` as 'more',cr,date(date) as 'date' FROM opening WHERE `Status`='' AND COALESCE(`moredetails`->> '$.type','') = 'counter' " +
                                $" AND cr = '{_loginId}' ";

                            // use async stream
                            await foreach (var row in PelbeVanDb.MySQLStreamAsync(_qry1, r => new OpeningCounterClosingRow
                            {
                                More = r["more"] is DBNull ? "" : r["more"].ToString(),
                                Cr = r["cr"] is DBNull ? "" : r["cr"].ToString(),
                                Date = r["date"] is DBNull ? "" : r["date"].ToString()
                            }))
                            {
                                var closingOpeningEntryMD = new CounterOpeningModel { };
                                // Non-JSON moredetails leaves the empty model in place, so type,
                                // shift, start, end and counter keep its default values.
                                if (row.More.IsValidJson())
                                    closingOpeningEntryMD = Newtonsoft.Json.JsonConvert.DeserializeObject<CounterOpeningModel>(row.More);

                                // DateTime.Parse reads the date column's text using the current
                                // culture, and the result is rewritten as yyyy-MM-dd.
                                var _day = DateTime.Parse(row.Date).ToString("yyyy-MM-dd");

                                // Each streamed opening overwrites ClosingDetails, so when several
                                // counter openings are open, the last row read is the one saved.
                                _closingVM._CashCounterList.ClosingDetails.day = _day;
                                _closingVM._CashCounterList.ClosingDetails.type = closingOpeningEntryMD.type;
                                _closingVM._CashCounterList.ClosingDetails.shift = closingOpeningEntryMD.shift;
                                _closingVM._CashCounterList.ClosingDetails.start = closingOpeningEntryMD.start;
                                _closingVM._CashCounterList.ClosingDetails.end = closingOpeningEntryMD.end;
                                _closingVM._CashCounterList.ClosingDetails.counter = closingOpeningEntryMD.counter;
                                // The staff id and the staff name come from two separate lookups
                                // in login, both keyed by the opening's cr.
                                _closingVM._CashCounterList.ClosingDetails.Staffid = await PelbeVanDb.MySQLStringAsync($"select staff_id from `login` where id='{row.Cr}'");
                                _closingVM._CashCounterList.ClosingDetails.StaffName = await PelbeVanDb.MySQLStringAsync($"select staff_name from `login` where id='{row.Cr}'");
                            }


                            // The snapshot is saved before the stamping below. It is serialized
                            // from the report, including the ClosingDetails just filled, and
                            // escaped to fit inside the SQL literal.
                            var s = Newtonsoft.Json.JsonConvert.SerializeObject(_closingVM._CashCounterList);
                            await PelbeVanDb.MySQLWorkAsync($"INSERT INTO `daily_closing` (`closing_date`,`closing_staff`,`moredetails`,`mode`)VALUES" +
                                 $" ('{closingTime}', '{PelbevanPref._runtime.LoginData.userId}', '{MySqlConnector.MySqlHelper.EscapeString(s)}','counter');", "");


                            //update exist data
                            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`Status`) FROM `opening` WHERE `Status`='' " +
                                    $"{_openingWhere}  AND COALESCE(`moredetails`->>'$.type','')='counter';") != "0")
                                await PelbeVanDb.MySQLWorkAsync($"UPDATE `opening` SET `Status`='{closingTime}' WHERE `Status`=''" +
                                       $" {_openingWhere} AND COALESCE(`moredetails`->>'$.type','')='counter';", "Opening Closed");
                            // Like the opening update above, each table is stamped only when its
                            // count finds open rows, using the same filters as the earlier check.
                            // Once a row is stamped with closingTime, it no longer matches those
                            // open conditions.
                            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`Ref`) FROM  `sales_items` WHERE Ref='' {_salesWhere};") != "0")
                                await PelbeVanDb.MySQLWorkAsync($"UPDATE `sales_items` SET  `Ref`='{closingTime}' WHERE Ref='' {_salesWhere};", "Sales Closed ");
                            // Advance-amount orders are marked closed by adding $.closing to their
                            // JSON rather than by setting a column.
                            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`id`) FROM `acctransaction` a WHERE " +
                                    $" `Type`='Order' AND  COALESCE(`moredetails`->>'$.closing','') = '' " +
                                    $"and `Particular`='Advance amount' {_accWhere};") != "0")
                                await PelbeVanDb.MySQLWorkAsync($"UPDATE `acctransaction` a SET `moredetails`= JSON_SET(moredetails, '$.closing', '{closingTime}') " +
                                        $"WHERE `Type`='Order' AND `Particular`='Advance amount'" +
                                        $"  AND COALESCE(`moredetails`->>'$.closing','') = '' {_accWhere} ;", "Order Closed");


                            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`expence`) FROM `expence` WHERE expence='' {_expenceWhere};") != "0")
                                await PelbeVanDb.MySQLWorkAsync($"UPDATE `expence` SET `expence`='{closingTime}' WHERE expence='' {_expenceWhere};", "Expence Closed");
                            // Receipts and payments count only when tagged Counter with non-null
                            // moredetails. Receipts also need AccountCr 0, and payments need
                            // AccountDr 0.
                            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`id`) FROM `acctransaction` a  WHERE `Type` = 'Receipt'" +
                                    $" AND `AccountCr`='0' AND COALESCE(`moredetails`,'null') != 'null'  AND `PelbevanRef` = 'Counter' AND " +
                                    $"COALESCE(`moredetails`->>'$.closing','')='' {_accWhere} ;") != "0")
                                await PelbeVanDb.MySQLWorkAsync($"UPDATE `acctransaction` a SET `moredetails`= JSON_SET(moredetails, '$.closing', '{closingTime}')" +
                                    $" WHERE `Type` = 'Receipt'" +
                                    $" AND `AccountCr`='0' AND `PelbevanRef` = 'Counter'" +
                                    $" AND COALESCE(`moredetails`,'null') != 'null' AND COALESCE(`moredetails`->>'$.closing','')=''" +
                                    $" {_accWhere} ;", "Receipt Closed ");

                            if (await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`id`) FROM `acctransaction` a" +
                                    $" WHERE `Type` = 'Payment' AND `AccountDr`='0' AND COALESCE(`moredetails`,'null') != 'null'" +
                                    $" AND `PelbevanRef` = 'Counter' AND COALESCE(`moredetails`->>'$.closing','')='' {_accWhere} ;") != "0")
                                await PelbeVanDb.MySQLWorkAsync($"UPDATE `acctransaction` a SET `moredetails`= JSON_SET(moredetails, '$.closing', '{closingTime}')" +
                                    $" WHERE `Type` = 'Payment' AND `AccountDr`='0' AND `PelbevanRef` = 'Counter" +
                                    $"' AND COALESCE(`moredetails`,'null') != 'null' AND COALESCE(`moredetails`->>'$.closing','')=''" +
                                    $" {_accWhere} ;", "Payment Closed ");

                            // With the SingleCounter setting, purchases are closed too, by writing
                            // closingTime into inventory Notes for purchase transactions whose
                            // moredetails names a user.
                            if (SettingsModel._PelbevanSet.SingleCounter)
                            {

                                var qry17 = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`SupplierId`) FROM `inventory` i, `acctransaction` a WHERE" +
                                    $"   COALESCE(a.`moredetails`->>'$.user','') != '' AND a.`Reference`= i.`InvId`" +
                                        $" AND `Type`= 'Purchase' AND `AccountDr`= '0' {_accWhere} AND `Notes`='';");
                                if (qry17 != "0")
                                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `inventory` i, `acctransaction` a " +
                                        $" SET `Notes`='{closingTime}' WHERE" +
                                        $"   COALESCE(a.`moredetails`->>'$.user','') != '' AND  a.`Reference`= i.`InvId` AND `Type`= 'Purchase' AND `AccountDr`= '0'" +
                                            $" {_accWhere} AND `Notes`='';", "Purchase Closed");

                            }


                            // Order numbering restarts only when the orders table is empty after
                            // the close.
                            var iner = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`ItemID`) FROM `orders`;");
                            if (iner == "0")
                            {
                                await ZendeRixHelper.ResetInvoiceNo(VoucherRefMode.OrderId);
                            }
                            // CheckEODOpened runs last, after all the stamping above has been
                            // sent.
                            await PelbeVanHelper2.GetService().CheckEODOpened(false);



                            //Closing End

                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the steps above ends the close at that point.
                        // Statements already sent are not rolled back here, and the message is
                        // shown through MessageBox1.Debug.
                        MessageBox1.Debug(ex.Message, "Closing");
                    }

                }
                else
                    MessageBox1.ShowI("Please close the Unclosed bills", "", 2);
            }
            else MessageBox1.ShowN("Some errors on LoginId.", "", 2);

        }


    }
}
