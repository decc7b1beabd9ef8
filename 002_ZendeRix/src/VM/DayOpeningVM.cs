/*
 * Backs a screen for opening days, shifts and counters by reading the `opening` table, whose rows
 * keep a JSON `moredetails` field, and turning each row into a CounterOpeningModel. The
 * constructor starts InitialLoad without awaiting it. InitialLoad copies the day and shift closing
 * flags from the organisation rules and lists the current user's counter openings. InitShift
 * prepares the shift form from the open shift and day rows, then reloads the employees and today's
 * open shifts. The edit and delete commands look up a shift row by today's date and shift name and
 * keep its id in editid, which the delete query then uses.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM
{
    public partial class DayOpeningVM : ObservableObject
    {
        /// <summary>
        /// Id of the row found by the last shift lookup; both lookups reset it to empty first, so
        /// it stays empty when no row matches.
        /// </summary>
        [ObservableProperty]
        private string editid = string.Empty;
        [ObservableProperty]
        private string olddate = string.Empty;

        private CounterOpeningUIModel _counterOpening;
        public DayOpeningVM()
        {
            // The task is discarded, so construction returns before any data arrives; bound
            // properties fill in later through change notifications.
            _ = InitialLoad();
        }

        private async Task InitialLoad()
        {
             // JSON_VALID guards the JSON path reads, so rows whose moredetails is not JSON give
             // null instead of failing the query.
             var prevday = await PelbeVanDb.MySQLStringAsync("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.day' ELSE null END ) as 'day' FROM `opening` where (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END ) = 'day' and Status = '';");

            listprevtemp.UI.showDay = PelbevanPref._orgRules.OrgClosing.dayClosing;
            listprevtemp.UI.showShift = PelbevanPref._orgRules.OrgClosing.shiftClosing;
            await LoadPrevCountersOpenings();
        }


        public CounterOpeningUIModel counterOpening
        {
            // Created on first read, so a binding never sees null.
            get { return _counterOpening ?? (_counterOpening = new CounterOpeningUIModel()); }

            set
            {
                if (_counterOpening == value) return;
                _counterOpening = value;
                OnPropertyChanged();
            }
        }


        private CounterOpeningModel _listprevtemp;
        /// <summary>
        /// Working model for the form; its UI.listPrev collection holds the rows shown, and
        /// EditShiftClick swaps in a whole new instance.
        /// </summary>
        public CounterOpeningModel listprevtemp
        {
            get
            {
                return _listprevtemp ?? (_listprevtemp = new CounterOpeningModel());
            }

            set
            {
                if (_listprevtemp == value) return;
                _listprevtemp = value;
                OnPropertyChanged();
            }
        }
       
     
        private OpeningClosingType _type = OpeningClosingType.day;
        public OpeningClosingType Type
        {
            get => _type;
            set
            {
                if (_type == value) return;
                _type = value;
                OnPropertyChanged();
            }
        }
        
        [ObservableProperty]
        private bool _stayOpened = false;
      
        private List<BillingCounter> _countrylist;
        public List<BillingCounter> Countrylist
        {
            get => _countrylist;
            set
            {
                if (_countrylist == value) return;
                _countrylist = value;
                OnPropertyChanged();
            }
        }
       
        [ObservableProperty]
        private string _addshiftContent = "Add shift";
        /// <summary>
        /// Filled by StaffListLoad, with an "All" entry first.
        /// </summary>
        public IList<HrmModel.StaffDb>? EmployeeList { get; set; }

        public enum OpeningClosingType
        {
            day,
            shift,
            counter,
            dayNotOpen,
            shiftNotOpen,
            counterNotOpen
        }

        /// <summary>
        /// Each read of this property builds a new RelayCommand that wraps EditShiftClick.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Windows.Input.ICommand EditShiftBtn
        {
            get
            {
                return new Models.RelayCommand<CounterOpeningModel>(EditShiftClick, null);
            }
        }
        [Newtonsoft.Json.JsonIgnore]
        public System.Windows.Input.ICommand DeleteShift
        {
            get
            {
                return new Models.RelayCommand<CounterOpeningModel>(DeleteShiftClick, null);
            }
        }

        #region Delete ShiftOpening
        [Newtonsoft.Json.JsonIgnore]
        public System.Windows.Input.ICommand OpenDayBtn
        {
            get
            {
                return new Models.RelayCommand(OpenDayClick);
            }
        }
        /// <summary>
        /// Only sets the type to "day"; nothing is written to the database here.
        /// </summary>
        private void OpenDayClick(object obj)
        {
            listprevtemp.type = "day";
        }
        private async void DeleteShiftClick(CounterOpeningModel counter)
        {
          // Any answer other than Yes leaves the record untouched.
          var  answer = await MessageBox2.GetService().ShowMD("Are you sure want delete this?",
                "Confirm Deletion",
                MessageBoxButton.YesNo, MessageBoxImage.None);
            bool result = answer == MessageBoxResult.Yes;
            if (result)
            {
                try
                {
                    if (counter == null) return;
                    editid = string.Empty;
                    // Matches open rows dated today (yyyy-MM-dd) by shift name; a null shift
                    // becomes '' and, through COALESCE, matches rows that have no shift key.
                    var query = "SELECT id  FROM opening WHERE Status='' AND Date = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' AND COALESCE(moredetails->>'$.shift','') = '" + MySqlConnector.MySqlHelper.EscapeString(counter.shift ?? string.Empty) + "' ";

                    // When several rows match, editid ends up as the last id streamed; when none
                    // match, it stays empty.
                    await foreach (string aid in PelbeVanDb.MySQLStreamAsync(query,
                                            r => r["id"] is DBNull ? string.Empty : r["id"].ToString()))
                    {
                        editid = aid;
                    }
                    // After the delete, InitShift rebuilds the form and today's shift list.
                    await PelbeVanDb.MySQLWorkAsync("Delete From `opening`  where `id`='" + editid + "';", "Deleted");
                    await InitShift();
                    return;
                }
                catch (Exception ex)
                {
                    // The error message is shown without awaiting the dialog.
                    MessageBox2.GetService().ShowMD(ex.Message);
                }
            }
        }
        #endregion
        #region Add Shift Opening
        public async Task InitShift()
        {
            // UNION ALL lists open shift rows first and open day rows after them.
            var q1_shift_prev = await PelbeVanDb.MySQLStringAsync(@"SELECT `moredetails` FROM opening WHERE `Status`= '' AND COALESCE(`moredetails`->> '$.type','') = 'shift'  UNION ALL SELECT `moredetails` FROM opening WHERE `Status`= '' AND COALESCE(`moredetails`->> '$.type','')= 'day'");

            CounterOpeningModel lastprevOpeningModel = new CounterOpeningModel();
            // Text that is not valid JSON leaves an empty model, so the shift name below falls
            // back to the default.
            if (ZendeRixHelper.IsValidJson(q1_shift_prev))
            {
                lastprevOpeningModel = Newtonsoft.Json.JsonConvert.DeserializeObject<CounterOpeningModel>(q1_shift_prev);
            }
            
            listprevtemp.shift = lastprevOpeningModel.shift;
            // Only an empty string triggers the "Shift 1" default; a null shift is copied over as
            // it is.
            if (lastprevOpeningModel.shift == String.Empty) { listprevtemp.shift = "Shift 1"; }
            // When day closing is turned off, no day is tied to the shift; otherwise the date of
            // the open day row is used.
            if (PelbevanPref._orgRules.OrgClosing.dayClosing == false) {
                listprevtemp.day = string.Empty;
            }
            else
            {
                listprevtemp.day = await PelbeVanDb.MySQLStringAsync(@"SELECT `date` FROM opening WHERE `Status`= '' AND COALESCE(`moredetails`->> '$.type','')= 'day'");
            }
            // The fields above are set on the inner model, so the whole property is announced
            // again to refresh the bindings.
            OnPropertyChanged("listprevtemp");
            var dateall = DateTime.Now;
            // Start and end both become midnight today, formatted with the current culture.
            listprevtemp.start = DateTime.Today.ToString();
            listprevtemp.end = DateTime.Today.ToString();
            
            // Only counters flagged active are offered.
            Countrylist = PelbevanPref._orgRules.OrgClosing.counterList.Where(x => x.active).ToList();
            
            // Not awaited, so the shift list starts loading while the employees are still loading.
            StaffListLoad();
            await ShowAllOpenedShifts();
        }
        public async Task ShowAllOpenedShifts()
        {
            listprevtemp.UI.listPrev.Clear(); //Before adding first clear ,may show from previous days days add button
            // Reads only today's open rows whose JSON type is shift.
            await foreach (string sitem in PelbeVanDb.MySQLStreamAsync("SELECT `moredetails` as 'more' FROM opening WHERE `Status`='' AND `date`='" +DateTime.Now.ToString("yyyy-MM-dd") + @"' AND COALESCE(`moredetails`->>'$.type','') = 'shift' ",
                       r => r["more"] is DBNull ? string.Empty : r["more"].ToString()))
           
            {
                CounterOpeningModel currentobj;
                currentobj = new CounterOpeningModel();
                // Invalid JSON still adds a row, built from a default model.
                if (ZendeRixHelper.IsValidJson(sitem))
                {
                    currentobj = Newtonsoft.Json.JsonConvert.DeserializeObject<CounterOpeningModel>(sitem);
                }
                listPrevAdd(currentobj.ShallowCopy());
            }
        }
        public async Task StaffListLoad()
        {
           await PelbevanPref._hrmModel.LoadEmployeeList();
            // An "All" entry with an empty staff id goes ahead of the active employees.
            EmployeeList = new List<HrmModel.StaffDb>
                   {

                   new HrmModel.StaffDb() { FirstName = "All", id_staff_reg = "" }
                   }.Concat(PelbevanPref._hrmModel.ActiveEmployeeList).ToList();

            OnPropertyChanged("EmployeeList");
        }
        #endregion
        #region Edit exsting Shift Opening

        private async void EditShiftClick(CounterOpeningModel counter)
        {
            if (counter == null) return;
            editid = string.Empty;
            // Same lookup as the delete, but it also reads moredetails so the form can be
            // refilled.
            var query = "SELECT id, moredetails as 'more' FROM opening WHERE Status='' AND Date = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' AND COALESCE(moredetails->>'$.shift','') = '" + MySqlConnector.MySqlHelper.EscapeString(counter.shift ?? string.Empty) + "' ";

            await foreach (var aitem in PelbeVanDb.MySQLStreamAsync(query,
                                    r => (r["id"] is DBNull ? string.Empty : r["id"].ToString(), r["more"] is DBNull ? string.Empty : r["more"].ToString())))
            {
                if (ZendeRixHelper.IsValidJson(aitem.Item2))
                {
                    // For every row with valid JSON, listprevtemp is replaced, so the last
                    // matching row wins.
                    listprevtemp = Newtonsoft.Json.JsonConvert.DeserializeObject<CounterOpeningModel>(aitem.Item2);
                }
                editid = aitem.Item1;
            }
            await Task.Delay(100);
            // Marks the loaded model as an edit, not a new shift.
            listprevtemp.isEdit = true;
            
          OnPropertyChanged("listprevtemp");
            

            // The button label changes to show that saving will update the shift.
            AddshiftContent = "Update Shift";
            OnPropertyChanged("AddshiftContent");
        }
        #endregion


        /// <summary>
        /// Adds a shallow copy of the given model, so the caller's instance is not shared with the
        /// list.
        /// </summary>
        private void listPrevAdd(CounterOpeningModel Com)
        {

            listprevtemp.UI.listPrev.Add(Com.ShallowCopy());
            OnPropertyChanged("listPrev");

        }
        /// <summary>
        /// Loads every counter-type opening created by the logged-in user, whatever its date or
        /// status, into the shared list.
        /// </summary>
        public async Task LoadPrevCountersOpenings()
        {
            // The date is formatted in SQL as yyyy-MM-dd, and the user id is escaped before it
            // goes into the query.
            await foreach (var aitem in PelbeVanDb.MySQLStreamAsync("select id, DATE_FORMAT(date, '%Y-%m-%d') as 'date', amt, Status, moredetails from `opening` where `cr`='" + MySqlConnector.MySqlHelper.EscapeString(Convert.ToString(PelbevanPref._runtime.LoginData.userId) ?? string.Empty) + "' AND COALESCE(`moredetails`->>'$.type','') = 'counter';",
                                r => (r["id"] is DBNull ? string.Empty : r["id"].ToString(), r["date"] is DBNull ? string.Empty : r["date"].ToString(), r["amt"] is DBNull ? string.Empty : r["amt"].ToString(), r["Status"] is DBNull ? string.Empty : r["Status"].ToString(), r["moredetails"] is DBNull ? string.Empty : r["moredetails"].ToString())))
            {
                CounterOpeningModel currentobj;
                currentobj = new CounterOpeningModel();
                if (ZendeRixHelper.IsValidJson(aitem.Item5))
                {
                    currentobj = Newtonsoft.Json.JsonConvert.DeserializeObject<CounterOpeningModel>(aitem.Item5);
                }
                currentobj.UI.amt= ZendeRixHelper.ToDouble(aitem.Item3);
                currentobj.UI.Status = aitem.Item4;
                currentobj.UI.id = aitem.Item1;
                currentobj.UI.date = aitem.Item2;
                listPrevAdd(currentobj.ShallowCopy());
            }
        }

    }
}
