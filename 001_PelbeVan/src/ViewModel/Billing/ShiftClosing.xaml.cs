/*
 * Shows the selected date's open shifts and, for a chosen shift, the counters opened that day,
 * then records the shift's closing. loadShift fills shiftList from opening rows of type shift
 * whose Status is still empty. The search button runs loadCountersCard, which builds one
 * DailyCloseVM card per counter row: empty-Status rows are marked Pending, while others load their
 * saved closing details and add closing ids and the shift start and end to shiftmore. shiftclose
 * refuses while any card is Pending, then inserts a daily_closing row of mode shift holding
 * shiftmore as JSON and stamps the open shift rows' Status with the same timestamp. Closing
 * therefore depends on a prior search, since shiftclose reads the state that search fills.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace PelbeVan.ViewModel.Billing
{
    /// <summary>
    /// Interaction logic for ShiftClosing.xaml
    /// </summary>
    public partial class ShiftClosing : UserControl
    {

        #region Shift Close view
        /// <summary>
        /// _vm is the DataContext; the loaders fill its collections in place, and shiftclose
        /// serializes its shiftmore.
        /// </summary>
        public ShiftCloseVM _vm = new ShiftCloseVM();
        /// <summary>
        /// Holds the data bound by the view; the property setters raise PropertyChanged, but the
        /// loaders only Clear and Add on the existing collection instances.
        /// </summary>
        public class ShiftCloseVM : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            ObservableCollection<PelbeVanCounterCloseHelper.DailyCloseVM> _shiftdata = new ObservableCollection<PelbeVanCounterCloseHelper.DailyCloseVM>();
            public ObservableCollection<PelbeVanCounterCloseHelper.DailyCloseVM> shiftdata
            {
                get { return _shiftdata; }
                set { _shiftdata = value; OnPropertyChanged(); }
            }

            ObservableCollection<CounterOpeningModel> _shiftList = new ObservableCollection<CounterOpeningModel>();
            public ObservableCollection<CounterOpeningModel> shiftList
            {
                get { return _shiftList; }
                set { _shiftList = value; OnPropertyChanged(); }
            }

            shiftmore _shiftmore = new shiftmore();
            public shiftmore shiftmore
            {
                get { return _shiftmore; }
                set { _shiftmore = value; OnPropertyChanged(); }
            }
            /// <summary>
            /// Empties both collections and leaves shiftmore as it is.
            /// </summary>
            public void Dispose()
            {
                shiftdata.Clear();
                shiftList.Clear();
            }
        }
        #endregion
        public ShiftClosing()
        {
            InitializeComponent();

            this.DataContext = _vm;

            // Setting the date first gives loadShift a non-null SelectedDate, which it reads
            // through .Value.
            Todaydate.SelectedDate = DateTime.Today;
            loadShift();
        }

        async void loadShift()
        {
           

            // Filtering on an empty Status keeps only shifts not yet closed, because shiftclose
            // writes a timestamp into Status.
            DataTable? shift = await PelbeVanDb.MySQLSelectAda("SELECT `moredetails` FROM opening WHERE `Status`= '' AND COALESCE(`moredetails`->> '$.type','') = 'shift' AND date ='" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "'", true);
            // A null result leaves the previous list untouched, while an empty result clears it.
            if (shift == null) return;
            _vm.shiftList.Clear();
            if (shift.Rows.Count == 0) return;
            foreach (DataRow item in shift.Rows)
            {
                CounterOpeningModel counter = new CounterOpeningModel();
                // A row whose moredetails is not valid JSON still adds an entry, built from a
                // default CounterOpeningModel.
                if (item["moredetails"].ToString()?.IsValidJson() == true)
                {
                    counter = JsonConvert.DeserializeObject<CounterOpeningModel>(item["moredetails"].ToString()!);
                }
                _vm.shiftList.Add(counter.ShallowCopy());
            }

            cmbShift.Items.Refresh();
        }
        async void loadCountersCard()
        {
            string ShiftQuery = "";
            // The shift name is escaped once here and reused in every later query of this search.
            string shiftText = MySql.Data.MySqlClient.MySqlHelper.EscapeString(cmbShift.Text ?? "");
            // With no shift chosen, the shift filter is left out, counters of every shift for the
            // date are listed, and the Completed branch below skips its closing lookup.
            if (!string.IsNullOrEmpty(cmbShift.Text))
            {
               
                 ShiftQuery = " and (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.shift' ELSE null END ) = '" + shiftText + "'";
               
            }
            DataTable? counter = await PelbeVanDb.MySQLSelectAda("SELECT cr, `Status`, moredetails FROM opening WHERE (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.type' ELSE null END ) = 'counter' " + ShiftQuery + " and date = '" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "' ", true);
            if (counter == null) return;
            // Clearing after the null check means a failed query keeps the old cards and ids.
            _vm.shiftdata.Clear();
            _vm.shiftmore.counterIDsList.Clear();
            if (counter.Rows.Count == 0) return;

            foreach (DataRow item in counter.Rows)
            {
                PelbeVanCounterCloseHelper.DailyCloseVM _single = new PelbeVanCounterCloseHelper.DailyCloseVM();
                if (item["moredetails"].ToString()?.IsValidJson() == true)
                {
                    _single._counteropening = JsonConvert.DeserializeObject<CounterOpeningModel>(item["moredetails"].ToString()!);
                }
                _single.status = item["Status"].ToString()!;
                _single.loginID = item["cr"].ToString()!;
                // Each card makes its own staff-name query, so the number of queries grows with
                // the number of counter rows.
                _single.stafname = PelbeVanDb.MySQLString("SELECT staff_name FROM login WHERE `id`='" + _single.loginID + "'");
                // An empty Status means the counter is still open; any other value is its closing
                // timestamp, which the query below matches against daily_closing.closing_date.
                if (_single.status == "")
                {
                    _single.statustype = "Pending";
                    // The card is passed here before the ShallowCopy at the end of the loop adds
                    // it to shiftdata.
                    PelbeVanCounterCloseHelper.closingreportsql(_single);
                }
                else
                {
                    _single.statustype = "Completed";
                    if (!string.IsNullOrEmpty(cmbShift.Text))
                    {
                        // A counter closing must have mode counter or an empty mode, plus the same
                        // closing timestamp and shift name.
                        DataTable? closing = await PelbeVanDb.MySQLSelectAda("SELECT moredetails FROM daily_closing WHERE closing_date = '" + _single.status + "' and  (`mode` = 'counter' OR `mode` ='' or `mode`=null) and (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.ClosingDetails.shift' ELSE null END ) = '" + shiftText + "';", true);

                        // A completed counter with no matching closing row keeps its card but gets
                        // no closing details.
                        if (closing == null || closing.Rows.Count == 0)
                        {
                            _vm.shiftdata.Add(_single.ShallowCopy());
                            continue;
                        }
                        // When several rows match, each deserialization overwrites the previous
                        // one, so the last row wins.
                        foreach (DataRow closingItem in closing.Rows)
                        {
                            _single._CashCounterList = JsonConvert.DeserializeObject<CashCounterList>(closingItem["moredetails"].ToString()!);
                        }
                        // Reads a single closing id with the same filter used above, giving this
                        // card's closing id.
                        _single.counterIDs = PelbeVanDb.MySQLString("SELECT id_closing FROM daily_closing WHERE closing_date = '" + _single.status + "' and  (`mode` = 'counter' OR `mode` ='' or `mode`=null) and (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.ClosingDetails.shift' ELSE null END ) = '" + shiftText + "';");
                        // start and end depend only on the shift and the date, so each completed
                        // counter stores the same values again.
                        _vm.shiftmore.start = PelbeVanDb.MySQLString("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.start' ELSE null END) as 'start' FROM `opening` where (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END) = 'shift' and (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.shift' ELSE null END) = '" + shiftText + "' and `date`= '" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "';");
                        _vm.shiftmore.end = PelbeVanDb.MySQLString("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.end' ELSE null END) as 'end' FROM `opening` where (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END) = 'shift' and (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.shift' ELSE null END) = '" + shiftText + "' and `date`= '" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "';");
                        // Counters that share a closing id add it only once; shiftclose saves this
                        // list inside the shift closing JSON.
                        if (!_vm.shiftmore.counterIDsList.Contains(_single.counterIDs))
                        {
                            _vm.shiftmore.counterIDsList.Add(_single.counterIDs);
                        }


                    }

                }
                _vm.shiftdata.Add(_single.ShallowCopy());
            }
            listcounter.Items.Refresh();
        }
        void shiftclose()
        {
            // The check uses the cards from the most recent search; with none loaded, nothing is
            // Pending and closing goes ahead.
            bool findCheck = _vm.shiftdata.Any(x => x.statustype == "Pending");
            if (findCheck == true)
            {
                MessageBox1.ShowMD("All counter has not been Closed on this Shift. Please contact administrator for assistance.");
                return;
            }
            // Stored in shiftmore so the saved JSON names the shift.
            _vm.shiftmore.shift = cmbShift.Text;
            string shiftText = MySql.Data.MySqlClient.MySqlHelper.EscapeString(cmbShift.Text ?? "");
            // One timestamp serves as both the new closing row's closing_date and the Status
            // written to the shift rows, which links the two.
            string end_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string shifdetails = MySql.Data.MySqlClient.MySqlHelper.EscapeString(Newtonsoft.Json.JsonConvert.SerializeObject(_vm.shiftmore));
            string staff = MySql.Data.MySqlClient.MySqlHelper.EscapeString(PelbevanPref._runtime.LoginData.userId ?? "");
            // Looks for an existing shift-mode closing on the selected date for the same shift;
            // finding one stops a second insert.
            string closingDate = PelbeVanDb.MySQLString("select (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.shift' else null end)  as 'Shift' from daily_closing where DATE(closing_date) = '" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and mode = 'shift' and  CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.shift' ELSE null END='" + shiftText + "'");
            if (!string.IsNullOrEmpty(closingDate))
            {
                if (closingDate == _vm.shiftmore.shift)
                {

                    MessageBox1.ShowMD("This Shift Already Closed");
                    return;
                }
            }
            PelbeVanDb.MySQLWork("INSERT INTO `daily_closing` (`closing_date`,`closing_staff`,`moredetails`,`mode`)VALUES ('" + end_date + "', '" + staff + "', '" + shifdetails + "','shift');", "", "");
            // The open shift rows are marked closed by writing the same timestamp into Status;
            // this matches on shift name and the selected date.
            if (PelbeVanDb.MySQLString("SELECT COUNT(`Status`) FROM `opening` WHERE `Status`='' and CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.shift' ELSE null END='" + shiftText + "' and COALESCE(`moredetails`->>'$.type','')='shift' and `date`='" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "';") != "0")
            {
                PelbeVanDb.MySQLWork("UPDATE `opening` SET `Status`='" + end_date + "' WHERE `Status`='' AND CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.shift' ELSE null END='" + shiftText + "' and COALESCE(`moredetails`->>'$.type','')='shift' and `date`='" + Todaydate.SelectedDate.Value.ToString("yyyy-MM-dd") + "';", "", "");
            }
            // The success message appears after the insert even when the count found no open shift
            // rows to update.
            MessageBox1.ShowMD("Shift Closed Successfully");
        }
        private void OndateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared date picker would make loadShift's .Value throw, so the handler returns
            // early.
            if (Todaydate.SelectedDate == null) return;
            loadShift();
        }

        private void Button_Click_search(object sender, RoutedEventArgs e)
        {
            loadCountersCard();
        }

        private void shift_closing_btn(object sender, RoutedEventArgs e)
        {
            shiftclose();
        }
    }
}
