/*
 * Loads the counter closings recorded for a picked date, merges them into one card per shift, and
 * writes a day-mode closing row to `daily_closing`. `loadDayCard` runs a `JSON_TABLE` query,
 * builds a `DailyCloseVM` the first time a shift appears, and adds each later row's `Amount` and
 * `Actual` into that card's matching lines. While loading, it fills the shared
 * `DayCloseVM.daymore` with the day opening's start and end and the shift ID strings.
 * `day_closing_btn` serializes whatever `daymore` holds at that moment, so a search for the same
 * date is what fills its start, end and shift IDs before closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Printing;
using System.Printing.Interop;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.cs;
using static ZendeRix.cs.PelbeVanCounterCloseHelper;
using PelbeVan.cs;
using Newtonsoft.Json;
using System.Data;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using static ZendeRix.cs.ZendeRixHelper;
using System.Linq;

namespace PelbeVan.ViewModel.Billing
{
    public partial class DayClosing : UserControl
    {
        /// <summary>
        /// View model bound as `DataContext`; `loadDayCard` fills its `daydata` and `daymore`, and
        /// `day_closing_btn` reads `daymore` back.
        /// </summary>
        public DayCloseVM _vm = new DayCloseVM();
        public DayClosing()
        {
            InitializeComponent();
            DataContext = _vm;
            // Starts on today's date so a search can run without picking one.
            Todaydate.SelectedDate = DateTime.Today;
        }

        #region Day Closing
        private void Button_Click_search(object sender, RoutedEventArgs e)
        {
            loadDayCard();


        }

        /// <summary>
        /// Declared `async void`, so the search button handler does not wait for it and nothing is
        /// returned to report a failure.
        /// </summary>
        private async void loadDayCard()
        {
            // With no date picked it returns before touching the view model, so the current cards
            // stay.
            if (Todaydate.SelectedDate == null) return;
            // Same `yyyy-MM-dd` form that `DATE(closing_date)` produces, so the string comparison
            // in SQL matches.
            string dprntdate = Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd");
            // Shifts that already have a card in this load; the first row of a shift creates the
            // card and later rows add into it.
            List<string> uniqueShifts = new List<string>();

            // Finds the day's counter closings, expands each one's counterIDsList through
            // JSON_TABLE, then joins back to daily_closing to fetch each listed closing's own
            // details and shift. A listed ID may appear under several day rows; DISTINCT keeps
            // each listed closing to a single row.
            DataTable dt = await PelbeVanDb.MySQLSelectAda(@"SELECT y.`id_closing`, y.`moredetails`,(CASE WHEN JSON_VALID(y.`moredetails`) THEN y.`moredetails`->>'$.ClosingDetails.shift' ELSE null END) as 'shift' FROM ( SELECT DISTINCT p.`closing_id` FROM `daily_closing` pp, JSON_TABLE( `moredetails`, '$.counterIDsList[*]' COLUMNS( closing_id VARCHAR(20) PATH '$' ) )p WHERE `mode` = 'counter' AND DATE(closing_date) = '" + dprntdate + "' )x LEFT OUTER JOIN `daily_closing` y ON x.closing_id = y.id_closing;", true);
            // `daymore` is reset before the null check, so a failed query still clears start, end
            // and shift IDs while `daydata` keeps its old cards.
            _vm.daymore.Dispose();
            if (dt == null) return;
            _vm.daydata.Clear();
            // An empty result leaves `daydata` empty and `daymore` reset.
            if (dt.Rows.Count == 0) { return; }

            foreach (DataRow row in dt.Rows)
            {
                // The SQL `CASE` yields `NULL` when `moredetails` is not valid JSON, which becomes
                // an empty string here, so such rows and rows without a shift are skipped.
                string shiftValue = row["shift"].ToString();
                if (!string.IsNullOrEmpty(shiftValue))
                {
                    if (uniqueShifts.Contains(shiftValue))
                    {
                        var _dailyVM = new DailyCloseVM();
                        // Deserialized only when the text is valid JSON; otherwise the list
                        // `DailyCloseVM` starts with is used.
                        if (ZendeRixHelper.IsValidJson(row["moredetails"].ToString())) _dailyVM._CashCounterList = JsonConvert.DeserializeObject<CashCounterList>(row["moredetails"].ToString());

                        foreach (CounterCloseModel _counterclose in _dailyVM._CashCounterList.ClosingSummary)
                        {
                            // The shift is in `uniqueShifts`, so the card added for it on an
                            // earlier row is the one looked up.
                            _vm.daydata.Where(x => x._CashCounterList.ClosingDetails.shift == shiftValue).First()
                             ._CashCounterList.ClosingSummary.All(y =>
                             {
                                 if (y.Details == _counterclose.Details)
                                 {
                                     y.Amount += _counterclose.Amount;
                                     y.Actual += _counterclose.Actual;
                                 }
                                 return true;
                             });
                        }
                    }
                    else
                    {
                        uniqueShifts.Add(shiftValue);

                        var _dailyVM = new DailyCloseVM();
                        if (ZendeRixHelper.IsValidJson(row["moredetails"].ToString())) _dailyVM._CashCounterList = JsonConvert.DeserializeObject<CashCounterList>(row["moredetails"].ToString());

                        // The card's opening window and displayed name come from the closing's own
                        // `ClosingDetails`; `stafname` shows the shift.
                        _dailyVM._counteropening.start = _dailyVM._CashCounterList.ClosingDetails.start;
                        _dailyVM._counteropening.end = _dailyVM._CashCounterList.ClosingDetails.end;
                        _dailyVM.stafname = _dailyVM._CashCounterList.ClosingDetails.shift;
                        _dailyVM.statustype = "Completed";
                        // IDs of counter closings whose own `moredetails` start and shift equal
                        // this closing's, fetched as a single string; both values are escaped
                        // before being placed in the SQL.
                        _dailyVM.counterIDs = PelbeVanDb.MySQLString("SELECT id_closing FROM daily_closing WHERE (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.start' ELSE null END) = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(_dailyVM._CashCounterList.ClosingDetails.start ?? "") + "' and (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.shift' ELSE null END) = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(_dailyVM._CashCounterList.ClosingDetails.shift ?? "") + "' and  `mode` = 'counter'");
                        // Start of the day opening for the picked date, taken from `opening` rows
                        // still open (empty `Status`) with type `day`. It is queried again for
                        // each new shift, with the same filter each time.
                        _vm.daymore.start = PelbeVanDb.MySQLString("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.start' ELSE null END) as 'start' FROM `opening` where `Status`='' and (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END) = 'day'  and date(date)= '" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "';");
                        _vm.daymore.end = PelbeVanDb.MySQLString("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.end' ELSE null END) as 'end' FROM `opening` where `Status`='' and (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END) = 'day' and  date(date)= '" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "';");

                        // Duplicate ID strings are skipped, so two shifts resolving to the same
                        // IDs add one entry.
                        if (!_vm.daymore.shiftIDsList.Contains(_dailyVM.counterIDs)) _vm.daymore.shiftIDsList.Add(_dailyVM.counterIDs);
                        // The card is stored through `ShallowCopy` rather than as `_dailyVM`
                        // itself.
                        _vm.daydata.Add(_dailyVM.ShallowCopy());
                    }
                }

            }

            // Redraws the list so amounts added into existing cards show, since
            // `ObservableCollection` only reports adds and removes.
            listcounter.Items.Refresh();

        }

        private void day_closing_btn(object sender, RoutedEventArgs e)
        {
            // This timestamp is written into `opening.Status`, which is what moves day openings
            // out of the empty-`Status` set.
            string DateTimenow = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _vm.daymore.day = Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd");
            // Serialized after `day` is set; `StartDateTime` and `EndDateTime` are left out by
            // `JsonIgnore`.
            string dmoredetails = JsonConvert.SerializeObject(_vm.daymore);

            // Reads the day value of a day-mode closing already stored for the picked day.
            string _day = PelbeVanDb.MySQLString("select (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.day' else null end)  as 'Day' from daily_closing where (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.day' else null end) = '" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and mode = 'day'");
            // An empty result means no day-mode closing is stored for this date yet.
            if (!String.IsNullOrEmpty(_day))
            {
                if (_day == _vm.daymore.day)
                {
                    PelbeVan.cs.MessageBox1.ShowMD("This Day Already Closed", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.Information);
                    return;
                }
                else
                {
                    PelbeVanDb.MySQLWork("INSERT INTO `daily_closing` (`closing_date`,`closing_staff`,`moredetails`,`mode`)VALUES (CURRENT_TIMESTAMP, '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(PelbevanPref._runtime.LoginData.userId ?? "") + "', '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(dmoredetails ?? "") + "','day');", "", "");

                    // Updates every open day-type opening row, whatever its date; the count check
                    // skips the update when none are open.
                    if (PelbeVanDb.MySQLString("SELECT COUNT(`Status`) FROM `opening` WHERE `Status`='' and  COALESCE(`moredetails`->>'$.type','')='day';") != "0") { PelbeVanDb.MySQLWork("UPDATE `opening` SET `Status`='" + DateTimenow + "' WHERE `Status`='' AND  COALESCE(`moredetails`->>'$.type','')='day';", "", ""); }

                    PelbeVan.cs.MessageBox1.ShowMD("Day Closed Successfully", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.Information);
                }
            }
            else
            {
                PelbeVanDb.MySQLWork("INSERT INTO `daily_closing` (`closing_date`,`closing_staff`,`moredetails`,`mode`)VALUES (CURRENT_TIMESTAMP, '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(PelbevanPref._runtime.LoginData.userId ?? "") + "', '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(dmoredetails ?? "") + "','day');", "", "");
                if (PelbeVanDb.MySQLString("SELECT COUNT(`Status`) FROM `opening` WHERE `Status`='' and  COALESCE(`moredetails`->>'$.type','')='day';") != "0") { PelbeVanDb.MySQLWork("UPDATE `opening` SET `Status`='" + DateTimenow + "' WHERE `Status`='' AND  COALESCE(`moredetails`->>'$.type','')='day';", "", ""); }
                PelbeVan.cs.MessageBox1.ShowMD("Day Closed Successfully", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// State behind the control: `daydata` holds one card per shift, `daydataGrouped` is
        /// cleared with it, and `daymore` is the payload saved for the day closing.
        /// </summary>
        public class DayCloseVM : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            public ObservableCollection<DailyCloseVM> daydata
            {
                get { return _daydata; }
                set { _daydata = value; OnPropertyChanged("daydata"); }
            }
            ObservableCollection<DailyCloseVM> _daydata = new ObservableCollection<DailyCloseVM>();
            public ObservableCollection<DailyCloseVM> daydataGrouped
            {
                get { return _daydataGrouped; }
                set { _daydataGrouped = value; OnPropertyChanged("daydataGrouped"); }
            }
            ObservableCollection<DailyCloseVM> _daydataGrouped = new ObservableCollection<DailyCloseVM>();

            public daymore daymore
            {
                get { return _daymore; }
                set { _daymore = value; OnPropertyChanged("daymore"); }
            }
            daymore _daymore = new daymore();

            /// <summary>
            /// Empties the collections and resets `daymore` in place, so the instances the bindings
            /// hold stay the same.
            /// </summary>
            public void Dispose()
            {
                daydata.Clear();
                daydataGrouped.Clear();
                daymore.Dispose();
            }
        }
        /// <summary>
        /// Payload serialized into `daily_closing.moredetails` for a day closing: the day, the day
        /// opening's window and the shift ID strings.
        /// </summary>
        public class daymore : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Public field, so Newtonsoft still serializes it, but changes to it raise no property
            /// notices.
            /// </summary>
            public List<string> shiftIDsList = new List<string>();
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            [DefaultValue("")]
            public string day
            {
                get { return _day; }
                set { _day = value; OnPropertyChanged("day"); }
            }
            private string _day = "";

            [DefaultValue("")]
            public string start
            {
                get { return _start; }
                set { _start = value; OnPropertyChanged("start"); }
            }
            private string _start = "";
            [Newtonsoft.Json.JsonIgnoreAttribute]
            public DateTime StartDateTime
            {
                // `ParseExact` throws `FormatException` when `start` is not exactly in this form,
                // including the empty string left by `Dispose`.
                get { return DateTime.ParseExact(this.start, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); }
            }
            [DefaultValue("")]
            public string end
            {
                get { return _end; }
                set { _end = value; OnPropertyChanged("end"); }
            }
            private string _end = "";
            [Newtonsoft.Json.JsonIgnoreAttribute]
            public DateTime EndDateTime
            {
                // Same parsing rule as `StartDateTime`, applied to `end`.
                get { return DateTime.ParseExact(this.end, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); }
            }
            /// <summary>
            /// Resets to empty values; the property setters raise change notices for `day`, `start`
            /// and `end`, while the list is cleared in place.
            /// </summary>
            public void Dispose()
            {
                day = "";
                shiftIDsList.Clear();
                start = "";
                end = "";
            }
        }
        #endregion
    }
}
