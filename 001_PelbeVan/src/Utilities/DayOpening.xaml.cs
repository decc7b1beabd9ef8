/*
 * Opens, edits and deletes day, shift and counter sessions. Each session is a row in the `opening`
 * table: the `moredetails` column holds a JSON CounterOpeningModel whose `type` is day, shift or
 * counter, and an empty `Status` marks a row that is still open. When the window loads,
 * LoadInitialData asks tabRouter to pick a tab from the constructor's type and run the matching
 * Check method. That method closes the dialog with a true result when a matching open row exists
 * and stayOpened is false; otherwise it fills the form through InitDay, InitShift or InitCounter.
 * The click handlers serialise the shared listprevtemp model into `moredetails`, insert or update
 * the row, and then reload the runtime counter status.
 */
using System.Windows.Controls;
using System.Windows;
using PelbeVan.Controls;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Sales;
using ZendeRix.cs;
using System.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySqlConnector;
using System.Globalization;
using Constants = ZendeRix.Constants;
namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for DayOpening.xaml
    /// </summary>
    public partial class DayOpening : Window
    {
        /// <summary>
        /// The first three values show an opening form, and the three NotOpen values show only the
        /// close-message tab with the matching label.
        /// </summary>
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
        /// Chooses the tab and the check that tabRouter runs.
        /// </summary>
        public OpeningClosingType _type;
        /// <summary>
        /// When true, the window stays open even if a matching session is already open, so that
        /// session can be viewed or edited.
        /// </summary>
        public bool _stayOpened;
        /// <summary>
        /// Becomes the window's DataContext when the window loads, and is disposed after a shift is
        /// saved.
        /// </summary>
        public CounterOpeningUIModel counterOpening = new CounterOpeningUIModel();
        /// <summary>
        /// Working model for whatever is being opened or edited; every insert and update serialises
        /// it. Several methods replace it with a deserialised instance, so control bindings are set
        /// again after those replacements.
        /// </summary>
        private CounterOpeningModel listprevtemp = new CounterOpeningModel();
        /// <summary>
        /// Id of the shift row chosen for editing or deletion. While it is empty, btnAddShift_Click
        /// keeps the shift name prepared by InitShift.
        /// </summary>
        public string editid = "";
        /// <summary>
        /// Value of the `day` field of the open day row loaded by CheckDayOpened; btnOpenDay_Click
        /// uses it to find the row to update.
        /// </summary>
        public string olddate = "";

        /// <summary>
        /// Only stores the mode; database work waits until Window_Loaded.
        /// </summary>
        public DayOpening(OpeningClosingType type, bool stayOpened)
        {
            InitializeComponent();
            _type = type;
            _stayOpened = stayOpened;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadInitialData may later replace this DataContext (CheckDayOpened,
            // ShowAllOpenedShifts).
            this.DataContext = counterOpening;
            LoadInitialData();
        }
        private async void LoadInitialData()
        {
            dockShift.DataContext = listprevtemp;
            CounterOp.DataContext = listprevtemp;
            // Reads the `day` field from the JSON of the open day row. JSON_VALID keeps rows with
            // non-JSON `moredetails` from failing the extraction.
            string day = await PelbeVanDb.MySQLStringAsync(
                "SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.day' ELSE null END ) as 'day'" +
                " FROM `opening` where " + PelbeVanBranchScope.Cond("`outlet_id`") + 
                " AND (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END ) = 'day' " +
                "and Status = '';"
                , "", false);
            // With no open day, the business-day picker shows today.
            if (!string.IsNullOrEmpty(day))
            {
                bday1.SelectedDate = DateTime.Parse(day);
            }
            else
            {
                bday1.SelectedDate = DateTime.Now;
            }
            // tabRouter can replace listprevtemp through CheckDayOpened, so the showDay and
            // showShift flags are set after it returns and land on the model that is actually in
            // use.
            await tabRouter();
            listprevtemp.UI.showDay = PelbevanPref._orgRules.OrgClosing.dayClosing;
            listprevtemp.UI.showShift = PelbevanPref._orgRules.OrgClosing.shiftClosing;

            // The list of previous counter openings is not filled in shift mode.
            if (_type != OpeningClosingType.shift)
            {
                await LoadPrevCountersOpenings();
            }
        }

        /// <summary>
        /// Adds every counter-type row created by the logged-in user, of any status, to
        /// listprevtemp.UI.listPrev and then rebinds the list control.
        /// </summary>
        public async Task LoadPrevCountersOpenings()
        {
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                "select id, DATE_FORMAT(date, '%Y-%m-%d') as 'date', amt, Status, moredetails from `opening` where "
                + PelbeVanBranchScope.Cond("`outlet_id`")
                + " AND `cr`='" + PelbevanPref._runtime.LoginData.userId
                + "' AND COALESCE(`moredetails`->>'$.type','') = 'counter';",
                r => new OpeningCounterRow
                {
                    Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                    Date = r["date"] is DBNull ? "" : r["date"].ToString(),
                    Amt = r["amt"] is DBNull ? "" : r["amt"].ToString(),
                    Status = r["Status"] is DBNull ? "" : r["Status"].ToString(),
                    Moredetails = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString()
                }))
            {
                CounterOpeningModel l = new CounterOpeningModel();
                // If `moredetails` is not valid JSON, the entry is a blank model carrying only the
                // column values set below.
                if (ZendeRixHelper.IsValidJson(r.Moredetails))
                {
                    l = JsonConvert.DeserializeObject<CounterOpeningModel>(r.Moredetails);
                }
                // The table columns overwrite the UI values, so id, date, amount and status always
                // come from the row and not from the JSON.
                l.UI.amt = r.Amt.ToDouble();
                l.UI.Status = r.Status;
                l.UI.id = r.Id;
                l.UI.date = r.Date;
                listprevtemp.UI.listPrev.Add(l.ShallowCopy());
            }
            // Rebinding and refreshing makes the list show the entries that were just added.
            listPrevOpenings.DataContext = listprevtemp;
            listPrevOpenings.Items.Refresh();
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Hides every tab header, so the user only sees the tab that is selected here.
        /// </summary>
        public async Task tabRouter()
        {
            var emptyTabHeaderStyle = new Style();
            emptyTabHeaderStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            tabMain.ItemContainerStyle = emptyTabHeaderStyle;
            if (_type == OpeningClosingType.day)
            {
                tbOpenedType.Text = tbOpeningType.Text = "Day";
                // Users whose access limit lacks dayClose see the close message, but
                // CheckDayOpened still runs and can close the window.
                tabMain.SelectedItem = PelbevanPref._accessLimit.dayClose ? tabDayOpen : tabCloseMsg;
                await CheckDayOpened();
            }
            else if (_type == OpeningClosingType.shift)
            {
                tbOpenedType.Text = tbOpeningType.Text = "Shift";
                tabMain.SelectedItem = PelbevanPref._accessLimit.shiftClose ? tabShiftOpen : tabCloseMsg;
                await CheckShiftOpened();
            }
            else if (_type == OpeningClosingType.counter)
            {
                tbOpenedType.Text = tbOpeningType.Text = "Counter";
                tabMain.SelectedItem = tabCounterOpen;
                await CheckCounterOpened();
            }
            else if (_type == OpeningClosingType.dayNotOpen)
            {
                tbOpeningType.Text = "Day";
                tabMain.SelectedItem = tabCloseMsg;
            }
            else if (_type == OpeningClosingType.shiftNotOpen)
            {
                tbOpeningType.Text = "Shift";
                tabMain.SelectedItem = tabCloseMsg;
            }
            else if (_type == OpeningClosingType.counterNotOpen)
            {
                tbOpeningType.Text = "Counter";
                tabMain.SelectedItem = tabCloseMsg;
            }
            else if (!_stayOpened)
            {
                this.DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Loads the shift behind the clicked list entry into the shift form, so that
        /// btnAddShift_Click updates that row instead of inserting a new one.
        /// </summary>
        private async void Button_Click_edit(object sender, RoutedEventArgs e)
        {
            CounterOpeningModel obj = (sender as Button).DataContext as CounterOpeningModel;
            if (obj == null)
                return;

            editid = "";
            // Matches today's open rows by shift name, with no type filter; the shift name is
            // escaped through MEs.
            var ed = "SELECT id, moredetails as 'more' FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND Status='' AND Date = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' AND COALESCE(moredetails->>'$.shift','') = '" + PelbeVanDb.MEs(obj.shift ?? "") + "' ";

            await foreach (var r in PelbeVanDb.MySQLStreamAsync(ed,
                r => new OpeningIdMoreRow
                {
                    Id = r["id"] is DBNull ? "" : r["id"].ToString(),
                    More = r["more"] is DBNull ? "" : r["more"].ToString()
                }))
            {
                if (ZendeRixHelper.IsValidJson(r.More))
                {
                    // Replaces the working model with the stored one; this is why staffList is
                    // bound again further down.
                    listprevtemp = JsonConvert.DeserializeObject<CounterOpeningModel>(r.More);
                }
                // When several rows match, editid ends up with the id of the last one streamed.
                editid = r.Id;
            }
            await Task.Delay(100);
            // isEdit switches btnAddShift_Click from INSERT to UPDATE.
            listprevtemp.isEdit = true;
            shiftname.Text = listprevtemp.shift;
            tmShiftStart.Time = listprevtemp.StartDateTime.TimeOfDay;
            tmShiftEnd.Time = listprevtemp.EndDateTime.TimeOfDay;
            dtShiftStart.Text = listprevtemp.start;
            dtShiftEnd.Text = listprevtemp.end;
            staffList.DataContext = listprevtemp;
            btnAddShift.Content = "Update Shift";
        }
        private async void Button_Click_delete(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the user answers Yes.
            if (await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", Constants.MessageBoxButton.YesNo) == Constants.MessageBoxResult.Yes)
            {
                try
                {
                    CounterOpeningModel obj = (sender as Button).DataContext as CounterOpeningModel;
                    if (obj == null)
                        return;

                    editid = "";
                    // Uses the same match as Button_Click_edit (today, still open, same shift
                    // name) to find the row id.
                    var openingSql = "SELECT id  FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND Status='' AND Date = '" + DateTime.Now.ToString("yyyy-MM-dd") + "' AND COALESCE(moredetails->>'$.shift','') = '" + PelbeVanDb.MEs(obj.shift ?? "") + "' ";
                    await foreach (var r in PelbeVanDb.MySQLStreamAsync(openingSql,
                        r => new OpeningIdMoreRow
                        {
                            Id = r["id"] is DBNull ? "" : r["id"].ToString()
                        }))
                    {
                        editid = r.Id;
                    }
                    // Deletes by the id found above. InitShift then rebuilds the form and the list
                    // of today's open shifts.
                    await PelbeVanDb.MySQLWorkAsync("Delete From `opening`  where `id`='" + PelbeVanDb.MEs(editid ?? "") + "';", "Deleted", "");

                    await InitShift();

                }
                catch (Exception ex)
                {
                    // Any failure during lookup, deletion or reload is shown as a message box
                    // rather than thrown.
                    MessageBox1.ShowMD(ex.Message);
                }
            }
        }
        /// <summary>
        /// Resets the edit state, then loads the open day row into the form when there is one, so
        /// the day can be updated rather than opened twice.
        /// </summary>
        private async Task CheckDayOpened()
        {
            listprevtemp.isEdit = false;
            olddate = "";
            btnCloseDay.Visibility = Visibility.Hidden;
            var day = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND COALESCE(`moredetails`->>'$.type','')='day';", "", false);
            // An already open day ends the dialog with a true result unless stayOpened was
            // requested.
            if (!string.IsNullOrEmpty(day) && !_stayOpened)
            {
                this.DialogResult = true;
                this.Close();
            }
            if (ZendeRixHelper.IsValidJson(day))
            {
                listprevtemp = JsonConvert.DeserializeObject<CounterOpeningModel>(day.ToString());
                // Remembered so the UPDATE in btnOpenDay_Click can find the row by its old date
                // even if the user picks a new one.
                olddate = listprevtemp.day.ToString();
                // The window now binds to the loaded day model, replacing the one set in
                // Window_Loaded.
                DataContext = this.listprevtemp;
                listprevtemp.isEdit = true;
                btnOpenDay.Content = "Update a business day";
            }

            // Looks for any open shift or counter row for this branch.
            var c = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND (COALESCE(`moredetails`->>'$.type','')='shift' or COALESCE(`moredetails`->>'$.type','')='counter');", "", false);
            btnOpenDay.Visibility = Visibility.Visible;
            // When a shift or counter is already open, the window closes without showing the day
            // form.
            if (!string.IsNullOrEmpty(c))
            {
                this.Close();
            }
            else
            {
                btnOpenDay.Visibility = Visibility.Visible;
                btnCloseDay.Visibility = Visibility.Hidden;
                InitDay();
            }
        }

        /// <summary>
        /// If a shift is already open and stayOpened is false, closes with a true result; otherwise
        /// it prepares the shift form.
        /// </summary>
        private async Task CheckShiftOpened()
        {
            var x = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND COALESCE(`moredetails`->>'$.type','')='shift';", "", false);
            if (!string.IsNullOrEmpty(x) && !_stayOpened)
            {
                this.DialogResult = true;
                this.Close();
            }
            await InitShift();
        }

        /// <summary>
        /// Same pattern as CheckShiftOpened, for counter rows. InitCounter is started without
        /// awaiting it.
        /// </summary>
        private async Task CheckCounterOpened()
        {
            var x = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND COALESCE(`moredetails`->>'$.type','')='counter';", "", false);
            if (!string.IsNullOrEmpty(x) && !_stayOpened)
            {
                this.DialogResult = true;
                this.Close();
            }
            InitCounter();
        }

        private void btnStartShift_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Saves the day form. On first opening it inserts a day row; in edit mode it updates the
        /// open day row found by its old date.
        /// </summary>
        private async void btnOpenDay_Click(object sender, RoutedEventArgs e)
        {
            listprevtemp.type = "day";
            // The day is stored as DateTime.ToString() in the current culture, and it is later
            // read back with DateTime.Parse.
            listprevtemp.day = dtBusinessDay.SelectedDate.Value.ToString();
            if (dtDayStart.SelectedDate.HasValue)
            {
                if (tmDayStart.SelectedTime.HasValue)
                {
                    // Start is kept only when both date and time are chosen, as "yyyy-MM-dd
                    // HH:mm:00". For example, 9:05 becomes "09:05:00" after the date; the same
                    // format is used for every start and end here.
                    listprevtemp.start = dtDayStart.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + tmDayStart.SelectedTime.Value.ToString(@"hh\:mm") + ":00";
                }
            }
            if (dtDayEnd.SelectedDate.HasValue)
            {
                if (tmDayEnd.SelectedTime.HasValue)
                {
                    listprevtemp.end = dtDayEnd.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + tmDayEnd.SelectedTime.Value.ToString(@"hh\:mm") + ":00";
                }
            }
            var day = JsonConvert.SerializeObject(listprevtemp, ZendeRixHelper.JsonSettings);

            // isEdit is set only when CheckDayOpened loaded an existing open day.
            if (listprevtemp.isEdit)
            {
                // Without the old date there is no way to find the row, so the update is abandoned
                // with a message.
                if (!string.IsNullOrEmpty(olddate))
                {
                    // Moves the open day row to the newly picked business day and replaces its
                    // creator, amount and JSON details.
                    await PelbeVanDb.MySQLWorkAsync("update `opening` set `cr` = '" + PelbevanPref._runtime.LoginData.userId + "', `date` = '" + dtBusinessDay.SelectedDate.Value.ToString("yyyy-MM-dd") + "', `amt` = '" + listprevtemp.UI.amt.ToString() + "',`moredetails` = '" + PelbeVanDb.MEs(day) + "' where date ='" + PelbeVanDb.MEs(DateTime.Parse(olddate).ToString("yyyy-MM-dd")) + "' AND `Status`='' AND COALESCE(`moredetails`->>'$.type','')='day'" + PelbeVanBranchScope.And("`outlet_id`") + ";", "", "");
                    tabMain.SelectedItem = tabOpenMsg;
                }
                else
                {
                    MessageBox1.ShowMD("Updation Failed");
                    return;
                }
            }
            else
            {
                await PelbeVanDb.MySQLWorkAsync("INSERT INTO `opening` (`cr`, `date`, `amt`,`moredetails`) VALUES ('" + PelbevanPref._runtime.LoginData.userId + "', '" + dtBusinessDay.SelectedDate.Value.ToString("yyyy-MM-dd") + "', '" + listprevtemp.UI.amt.ToString() + "','" + PelbeVanDb.MEs(day) + "');", "", "");
                tabMain.SelectedItem = tabOpenMsg;
            }
            // Reloads the application's opening status so the rest of the program sees the new or
            // changed day.
            await PelbevanPref._runtime.loadcounterStatus();
        }

        /// <summary>
        /// Saves a counter opening, tying it to the currently open day, and closes the window once
        /// the row is written.
        /// </summary>
        private async void btnStartCounter_Click(object sender, RoutedEventArgs e)
        {
            listprevtemp.type = "counter";
            if (dtCounterStart.SelectedDate.HasValue)
            {
                if (tmCounterStart.SelectedTime.HasValue)
                {
                    listprevtemp.start = dtCounterStart.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + tmCounterStart.SelectedTime.Value.ToString(@"hh\:mm") + ":00";
                }
            }
            if (dtCounterEnd.SelectedDate.HasValue)
            {
                if (tmCounterEnd.SelectedTime.HasValue)
                {
                    listprevtemp.end = dtCounterEnd.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + tmCounterEnd.SelectedTime.Value.ToString(@"hh\:mm") + ":00";
                }
            }
            // The counter name comes from the combo box text, so a typed name is saved as it is.
            listprevtemp.counter = txtCounterName.Text;
            listprevtemp.UI.amt = openamt.Text.ToDouble();
            // Copies the `day` field of the open day row into the counter, or whatever the lookup
            // yields when no day is open.
            listprevtemp.day = (await PelbeVanDb.MySQLStringAsync("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.day' ELSE null END ) as 'day' FROM `opening` where " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END ) = 'day' and Status = '';", "", false));
            var opn = JsonConvert.SerializeObject(listprevtemp, ZendeRixHelper.JsonSettings);
            // Without a start date nothing is written, even though the model has already been
            // changed above.
            if (!dtCounterStart.SelectedDate.HasValue)
                return;
            await PelbeVanDb.MySQLWorkAsync("INSERT INTO `opening` (`cr`, `date`, `amt`,`moredetails`) VALUES ('" + PelbevanPref._runtime.LoginData.userId + "', '" + dtCounterStart.SelectedDate.Value.ToString("yyyy-MM-dd") + "', '" + listprevtemp.UI.amt.ToString() + "','" + PelbeVanDb.MEs(opn) + "');", "", "");
            // Makes the opened counter's details available on the runtime object before the status
            // reload.
            PelbevanPref._runtime.counterDetails = listprevtemp.ShallowCopy();
            tabMain.SelectedItem = tabOpenMsg;
            await PelbevanPref._runtime.loadcounterStatus();
            this.Close();
        }

        /// <summary>
        /// Presets the day form: the business day and start are now and locked, and the end
        /// defaults to tomorrow.
        /// </summary>
        public async void InitDay()
        {
            await Task.Delay(100);
            dtBusinessDay.SelectedDate = DateTime.Now;
            dtDayStart.DisplayDateStart = DateTime.Today;
            dtDayEnd.DisplayDateStart = DateTime.Today;
            dtDayStart.SelectedDate = DateTime.Today;
            dtDayEnd.SelectedDate = DateTime.Today.AddDays(1);
            tmDayStart.SelectedTime = DateTime.Now.TimeOfDay;
            // The end time is rounded to the hour: at 10:20 (minute 20 ≤ 30) it becomes 10:00, and
            // at 10:45 it becomes 11:00. The current seconds are kept in both cases.
            tmDayEnd.SelectedTime = DateTime.Now.Minute <= 30 ? DateTime.Now.AddMinutes((DateTime.Now.Minute) * -1).TimeOfDay : DateTime.Now.AddMinutes(60 - DateTime.Now.Minute).TimeOfDay;
            dtBusinessDay.IsEnabled = false;
            dtDayStart.IsEnabled = false;
            tmDayStart.IsEnabled = false;
        }

        private void btnCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Prepares the shift form: shift name, day, default times, counters and staff. It then
        /// lists today's open shifts.
        /// </summary>
        public async Task InitShift()
        {
            // The open shift rows come before the open day row in the combined result, so a
            // shift's JSON is preferred when one exists.
            var shift = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`= '' AND COALESCE(`moredetails`->> '$.type','') = 'shift'  UNION ALL SELECT `moredetails` FROM opening WHERE "+ PelbeVanBranchScope.Cond("`outlet_id`") +" AND `Status`= '' AND COALESCE(`moredetails`->> '$.type','')= 'day'", "", false);
            CounterOpeningModel l = new CounterOpeningModel();
            if (ZendeRixHelper.IsValidJson(shift))
            {
                l = JsonConvert.DeserializeObject<CounterOpeningModel>(shift);
            }
            listprevtemp.shift = l.shift;
            // If the read details carry an empty shift name, the name defaults to "Shift 1".
            if (l.shift == "")
            {
                listprevtemp.shift = "Shift 1";
            }
            // When day closing is off, shifts are not tied to any day.
            if (!PelbevanPref._orgRules.OrgClosing.dayClosing)
            {
                listprevtemp.day = "";
            }
            else
            {
                // Stores the `date` column of the open day row, not the JSON `day` field.
                listprevtemp.day = await PelbeVanDb.MySQLStringAsync("SELECT `date` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`= '' AND COALESCE(`moredetails`->> '$.type','')= 'day'", "", false);
            }

            dockShift.DataContext = listprevtemp;
            DateTime s = DateTime.Now;
            dtShiftStart.DisplayDateStart = DateTime.Today;
            dtShiftEnd.DisplayDateStart = DateTime.Today;
            dtShiftStart.SelectedDate = s;
            tmShiftStart.SelectedTime = s.TimeOfDay;
            // The end is start plus 8 hours, rounded to the hour: a 09:40 start gives 17:40 and
            // then 18:00, and a 09:10 start gives 17:10 and then 17:00.
            DateTime es = s.AddHours(8).Minute > 30 ? s.AddHours(8).AddMinutes(60 - s.Minute) : s.AddHours(8).AddMinutes(s.Minute * -1);
            dtShiftEnd.SelectedDate = es;
            tmShiftEnd.SelectedTime = es.TimeOfDay;
            cmbCounters.ItemsSource = PelbevanPref._orgRules.OrgClosing.ActiveCountersForBranch();
            // The staff combo is rebuilt from enabled staff. Each item carries the name as Content
            // and the staff id as Tag.
            cmbStaffs.Items.Clear();
            await foreach (var d in PelbeVanDb.MySQLStreamAsync<StaffNameRow>("SELECT `fname_staff`, `idstaff_register`  FROM staff_register where status !='Disabled'" + PelbeVanBranchScope.MasterAnd("staff", "`outlet_id`"),
                r => new StaffNameRow
                {
                    FnameStaff = r["fname_staff"] is DBNull ? "" : r["fname_staff"].ToString(),
                    IdstaffRegister = r["idstaff_register"] is DBNull ? "" : r["idstaff_register"].ToString()
                }))
            {
                System.Windows.Controls.ComboBoxItem i = new System.Windows.Controls.ComboBoxItem();
                i.Content = d.FnameStaff;
                i.Tag = d.IdstaffRegister;
                cmbStaffs.Items.Add(i);
            }
            await ShowAllOpenedShifts();
        }

        /// <summary>
        /// Rebuilds listPrev from today's open shift rows and binds the window to listprevtemp.UI.
        /// </summary>
        public async Task ShowAllOpenedShifts()
        {
            // Clearing first keeps repeated calls, for example after a delete or save, from
            // duplicating entries.
            listprevtemp.UI.listPrev.Clear();
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                "SELECT `moredetails` as 'more' FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND `date`='" + DateTime.Now.ToString("yyyy-MM-dd") + "' AND COALESCE(`moredetails`->>'$.type','') = 'shift' ",
                r => new OpeningMoreRow
                {
                    More = r["more"] is DBNull ? "" : r["more"].ToString()
                }))
            {
                CounterOpeningModel l = new CounterOpeningModel();
                if (ZendeRixHelper.IsValidJson(r.More))
                {
                    l = JsonConvert.DeserializeObject<CounterOpeningModel>(r.More);
                }
                listprevtemp.UI.listPrev.Add(l.ShallowCopy());
                this.DataContext = listprevtemp.UI;
            }
        }


        /// <summary>
        /// Prepares the counter form according to the organisation's closing rules. It may close
        /// this window and show a "shift not open" dialog instead.
        /// </summary>
        public async void InitCounter()
        {
            txtCounterName.ItemsSource = PelbevanPref._orgRules.OrgClosing.ActiveCountersForBranch();
            // Counter closing only: every field can be edited.
            if (!PelbevanPref._orgRules.OrgClosing.dayClosing && !PelbevanPref._orgRules.OrgClosing.shiftClosing && PelbevanPref._orgRules.OrgClosing.counterClosing)
            {
                counterstart.IsEnabled = true;
                counterend.IsEnabled = true;
                txtCounterName.IsEnabled = true;
                bday1.IsEnabled = true;
                dtCounterStart.IsEnabled = true;
                dtCounterEnd.IsEnabled = true;
            }
            else if (PelbevanPref._orgRules.OrgClosing.dayClosing && !PelbevanPref._orgRules.OrgClosing.shiftClosing && PelbevanPref._orgRules.OrgClosing.counterClosing)
            {
                counterstart.IsEnabled = false;
                counterend.IsEnabled = false;
                txtCounterName.IsEnabled = true;
                bday1.IsEnabled = false;
                await Task.Delay(100);
                var d = await PelbeVanDb.MySQLStringAsync("SELECT (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.day' ELSE null END ) as 'day' FROM `opening` where " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->> '$.type' ELSE null END ) = 'day' and Status = '';", "", false);
                if (!string.IsNullOrEmpty(d))
                {
                    // Formatting to day-month-year and parsing back keeps only the date part, so
                    // the picker shows midnight of the open day.
                    string formattedDate = DateTime.Parse(d).ToString("dd-MM-yyyy");
                    bday1.SelectedDate = DateTime.ParseExact(formattedDate, "dd-MM-yyyy", CultureInfo.CurrentCulture);
                }
                else
                {
                    bday1.SelectedDate = DateTime.Now;
                }
                dtCounterStart.IsEnabled = false;
                dtCounterEnd.IsEnabled = false;
                DateTime startDate = DateTime.Now;
                DateTime endDate = DateTime.Now.AddHours(8);
                dtCounterStart.DisplayDateStart = startDate;
                dtCounterEnd.DisplayDateStart = endDate;
                dtCounterStart.SelectedDate = startDate;
                tmCounterStart.SelectedTime = startDate.TimeOfDay;
                dtCounterEnd.SelectedDate = endDate;
                tmCounterEnd.SelectedTime = endDate.TimeOfDay;
            }
            else
            {
                // Every other setup, including shift closing, needs an open shift. loadShift first
                // fills the shift picker.
                await loadShift();
                bool daywise = false;
                string _moredayshift = "";
                // With day closing on, counters are limited to shifts of the open day; daywise
                // records whether such a day exists.
                if (PelbevanPref._orgRules.OrgClosing.dayClosing)
                {
                    _moredayshift = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND COALESCE(`moredetails`->>'$.type','') = 'day';", "", false);
                    if (!string.IsNullOrEmpty(_moredayshift))
                    {
                        daywise = true;
                    }
                    else
                    {
                        daywise = false;
                    }
                }
                else
                {
                    daywise = false;
                }
                CounterOpeningModel day = new CounterOpeningModel();
                List<OpeningMoreRow> _moreshift;
                if (daywise)
                {
                    if (ZendeRixHelper.IsValidJson(_moredayshift))
                    {
                        day = JsonConvert.DeserializeObject<CounterOpeningModel>(_moredayshift);
                    }
                    _moreshift = new List<OpeningMoreRow>();
                    // Keeps open shifts of the same day whose start and end lie within the day's
                    // range. The strings compare correctly because all of them use the "yyyy-MM-dd
                    // HH:mm:00" form.
                    await foreach (var r in PelbeVanDb.MySQLStreamAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND COALESCE(`moredetails`->>'$.type','') = 'shift' and COALESCE(`moredetails`->>'$.day','')='" + PelbeVanDb.MEs(day.day ?? "") + "' and COALESCE(`moredetails`->>'$.start','') >= '" + PelbeVanDb.MEs(day.start ?? "") + "' and  COALESCE(`moredetails`->>'$.end','') <= '" + PelbeVanDb.MEs(day.end ?? "") + "';",
                        r => new OpeningMoreRow { More = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString() }))
                    {
                        _moreshift.Add(r);
                    }
                    // With no usable shift, this window closes. If shift closing is on, a modal
                    // shiftNotOpen dialog follows.
                    if ((_moreshift == null || _moreshift.Count == 0))
                    {
                        this.Close();
                        if (PelbevanPref._orgRules.OrgClosing.shiftClosing)
                        {
                            DayOpening shiftClosed = new DayOpening(OpeningClosingType.shiftNotOpen, true);
                            shiftClosed.ShowDialog();
                        }
                        return;
                    }
                }
                else
                {
                    _moreshift = new List<OpeningMoreRow>();
                    await foreach (var r in PelbeVanDb.MySQLStreamAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND COALESCE(`moredetails`->>'$.type','') = 'shift';",
                        r => new OpeningMoreRow { More = r["moredetails"] is DBNull ? "" : r["moredetails"].ToString() }))
                    {
                        _moreshift.Add(r);
                    }
                    if ((_moreshift == null || _moreshift.Count == 0))
                    {
                        this.Close();
                        if (PelbevanPref._orgRules.OrgClosing.shiftClosing)
                        {
                            DayOpening shiftClosed = new DayOpening(OpeningClosingType.shiftNotOpen, true);
                            shiftClosed.ShowDialog();
                        }
                        return;
                    }
                }
                // Each open shift is checked in turn. A later shift can overwrite or re-enable
                // what an earlier one set, so the last shift processed decides the final state.
                if (_moreshift.Count > 0)
                {
                    foreach (var item in _moreshift)
                    {
                        CounterOpeningModel l = new CounterOpeningModel();
                        if (ZendeRixHelper.IsValidJson(item.More))
                        {
                            l = JsonConvert.DeserializeObject<CounterOpeningModel>(item.More);
                        }
                        // The shift lists the logged-in staff id from settings.
                        if (l.staffs.Where(x => x.staffId == SettingsModel._PelbevanSet.staff_id).Count() > 0)
                        {
                            // Only a shift running right now is used to fill the form.
                            if (DateTime.Now >= DateTime.Parse(l.start) && DateTime.Now <= DateTime.Parse(l.end))
                            {
                                listprevtemp.shift = l.shift;
                                listprevtemp.day = l.day;
                                this.shiftname1.Text = l.shift;
                                this.shiftname1.IsEnabled = false;
                                // The counter name is the one assigned to this staff member in the
                                // shift, so it cannot be edited.
                                txtCounterName.Text = listprevtemp.counter = l.staffs.Where(x => x.staffId == SettingsModel._PelbevanSet.staff_id).First().name;
                                dockShift.DataContext = listprevtemp;
                                // The date and time pickers stay editable only when the shift has
                                // no start or end of its own.
                                dtCounterStart.IsEnabled = tmCounterStart.IsEnabled = l.start == "" ? true : false;
                                dtCounterEnd.IsEnabled = tmCounterEnd.IsEnabled = l.end == "" ? true : false;
                                txtCounterName.IsEnabled = false;
                                DateTime startDate = l.start == "" ? DateTime.Now : DateTime.Parse(l.start);
                                DateTime endDate = l.end == "" ? DateTime.Now.AddHours(8) : DateTime.Parse(l.end);
                                dtCounterStart.DisplayDateStart = startDate;
                                dtCounterEnd.DisplayDateStart = endDate;
                                dtCounterStart.SelectedDate = startDate;
                                tmCounterStart.SelectedTime = startDate.TimeOfDay;
                                dtCounterEnd.SelectedDate = endDate;
                                tmCounterEnd.SelectedTime = endDate.TimeOfDay;
                            }
                        }
                        else
                        {
                            // This shift does not include the staff member, so the fields are
                            // opened up for manual entry.
                            counterstart.IsEnabled = true;
                            counterend.IsEnabled = true;
                            txtCounterName.IsEnabled = true;
                            bday1.IsEnabled = false;
                            dtCounterStart.IsEnabled = true;
                            dtCounterEnd.IsEnabled = true;
                            shiftname1.IsEnabled = true;
                        }
                    }
                }
                else
                {
                    counterstart.IsEnabled = true;
                    counterend.IsEnabled = true;
                    txtCounterName.IsEnabled = true;
                    bday1.IsEnabled = true;
                    if (daywise)
                    {
                        var d = await PelbeVanDb.MySQLStringAsync("SELECT `date` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`='' AND COALESCE(`moredetails`->>'$.type','') = 'day';", "", false);
                        bday1.SelectedDate = DateTime.Parse(d);
                    }
                    else
                    {
                        bday1.IsEnabled = false;
                    }
                    dtCounterStart.IsEnabled = true;
                    dtCounterEnd.IsEnabled = true;
                    shiftname1.IsEnabled = true;
                    DateTime startDate = DateTime.Now;
                    DateTime endDate = DateTime.Now.AddHours(8);
                    dtCounterStart.DisplayDateStart = startDate;
                    dtCounterEnd.DisplayDateStart = endDate;
                    dtCounterStart.SelectedDate = startDate;
                    tmCounterStart.SelectedTime = startDate.TimeOfDay;
                    dtCounterEnd.SelectedDate = endDate;
                    tmCounterEnd.SelectedTime = endDate.TimeOfDay;
                }
            }
        }

        /// <summary>
        /// Fills the shiftname1 picker with every open shift of the branch.
        /// </summary>
        private async Task loadShift()
        {
            List<CounterOpeningModel> shiftList = new List<CounterOpeningModel>();
            await foreach (var r1 in PelbeVanDb.MySQLStreamAsync("SELECT `moredetails` FROM opening WHERE " + PelbeVanBranchScope.Cond("`outlet_id`") + " AND `Status`= '' AND COALESCE(`moredetails`->> '$.type','') = 'shift'",
                rd => new OpeningMoreRow
                {
                    More = rd["moredetails"] is DBNull ? "" : rd["moredetails"].ToString()
                }))
            {
                CounterOpeningModel openShift = new CounterOpeningModel();
                if (ZendeRixHelper.IsValidJson(r1.More))
                {
                    openShift = JsonConvert.DeserializeObject<CounterOpeningModel>(r1.More);
                }
                shiftList.Add(openShift.ShallowCopy());
            }
            // WPF does not allow ItemsSource while Items holds directly added entries, so those
            // entries are cleared first.
            shiftname1.Items.Clear();
            shiftname1.ItemsSource = shiftList;
            shiftname1.Items.Refresh();
        }

        /// <summary>
        /// Adds the selected staff member to the shift being built, using the selected counter's
        /// text as the assignment name.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            string _cur = cmbCounters.Text;
            string _sel = "";
            string _selname = "";
            if (cmbStaffs.SelectedItem == null)
            {
                MessageBox1.Alert("Staff name should not be empty!");
                cmbStaffs.Focus();
                return;
            }
            _sel = cmbStaffs.SelectedValue.ToString();
            _selname = cmbStaffs.Text.ToString();
            // The counter name may be empty if no counter was selected.
            listprevtemp.staffs.Add(new BillingCounter
            {
                active = true,
                name = _cur,
                staffId = _sel,
                staffName = _selname
            });
            // Removing the staff member from the combo stops the same person from being assigned
            // twice; btnDelShiftStaff_Click puts them back.
            cmbStaffs.Items.Remove(cmbStaffs.SelectedItem);
            cmbCounters.SelectedItem = null;
            cmbStaffs.SelectedItem = null;
        }

        /// <summary>
        /// Undoes an assignment: the staff member returns to the combo as a new item with the same
        /// name and Tag id, and the entry is removed from the shift.
        /// </summary>
        private void btnDelShiftStaff_Click(object sender, RoutedEventArgs e)
        {
            BillingCounter billingCounter = (sender as System.Windows.Controls.Button).DataContext as BillingCounter;
            System.Windows.Controls.ComboBoxItem i = new System.Windows.Controls.ComboBoxItem();
            i.Content = billingCounter.staffName;
            i.Tag = billingCounter.staffId;
            cmbStaffs.Items.Add(i);
            listprevtemp.staffs.Remove(billingCounter);
        }
        /// <summary>
        /// Saves the shift form, either inserting a new shift for today or updating the row chosen
        /// through Button_Click_edit.
        /// </summary>
        private async void btnAddShift_Click(object sender, RoutedEventArgs e)
        {
            listprevtemp.type = "shift";
            if (dtShiftStart.SelectedDate.HasValue)
            {
                if (tmShiftStart.SelectedTime.HasValue)
                {
                    listprevtemp.start = dtShiftStart.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + tmShiftStart.SelectedTime.Value.ToString(@"hh\:mm") + ":00";
                }
            }
            if (dtShiftEnd.SelectedDate.HasValue)
            {
                if (tmShiftEnd.SelectedTime.HasValue)
                {
                    listprevtemp.end = dtShiftEnd.SelectedDate.Value.ToString("yyyy-MM-dd") + " " + tmShiftEnd.SelectedTime.Value.ToString(@"hh\:mm") + ":00";
                }
            }
            // The typed shift name is used only when editing; a new shift keeps the name prepared
            // by InitShift.
            if (!string.IsNullOrEmpty(editid))
            {
                listprevtemp.shift = shiftname.Text;
            }

            var sh = JsonConvert.SerializeObject(listprevtemp, ZendeRixHelper.JsonSettings);
            if (!listprevtemp.isEdit)
            {
                await PelbeVanDb.MySQLWorkAsync("INSERT INTO `opening` (`cr`, `date`, `amt`,`moredetails`) VALUES ('" + PelbevanPref._runtime.LoginData.userId + "', '" + DateTime.Today.ToString("yyyy-MM-dd") + "', '" + listprevtemp.UI.amt.ToString() + "','" + PelbeVanDb.MEs(sh) + "');", "Shift Added", "");
            }
            else
            {
                // The update only touches an open shift row with the chosen id that the current
                // user created.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `opening` SET `cr`='" + PelbevanPref._runtime.LoginData.userId + "', `date`='" + DateTime.Today.ToString("yyyy-MM-dd") + "', `amt`='" + listprevtemp.UI.amt.ToString() + "', `moredetails`='" + PelbeVanDb.MEs(sh) + "' WHERE `cr` = '" + PelbevanPref._runtime.LoginData.userId + "' AND `Status`='' AND COALESCE(`moredetails`->>'$.type','') = 'shift' AND  `id` = '" + PelbeVanDb.MEs(editid ?? "") + "' ;", "Shift Updated", "");
                // Resets the edit state so the next save inserts again.
                editid = "";
                btnAddShift.Content = "Add Shift";
            }

            // The status is refreshed and the form is rebuilt, including the shift list, before
            // the staff assignments are cleared. InitShift keeps the same listprevtemp instance,
            // so clearing afterwards empties the staff list of the freshly prepared form.
            await PelbevanPref._runtime.loadcounterStatus();
            await InitShift();
            listprevtemp.staffs.Clear();
            listprevtemp.Dispose();
            counterOpening.Dispose();
        }
    }
}
