/*
 * Drives the counter-opening screen for the signed-in user: it lists their earlier counter
 * openings, finds today's open one to edit, and inserts or updates rows in the `opening` table.
 * Each row keeps the amount in a column and a JSON copy of this view model in `moredetails`. Rows
 * count as counter openings only when that JSON has `type` set to counter. Loading runs from the
 * constructor, and both save paths store a shallow copy of the model in the runtime state before
 * closing the view.
 */
using System.Data;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Sales
{
    public class CounterOpeningVM : CounterOpeningModel
    {
        public CounterOpeningVM()
        {
            // Starts without being awaited, so the constructor returns before the list and the
            // form are filled, and any exception stays inside the returned task.
            InitialLoadAsync();
        }
        private async Task InitialLoadAsync()
        {
            //setting the toggle functions
            UI.showDay = PelbevanPref._orgRules.OrgClosing.dayClosing;
            UI.showShift = PelbevanPref._orgRules.OrgClosing.shiftClosing;
            // The history loads first, then the form; `checkActiveCounter` resets the form fields
            // but leaves `listPrev` alone.
            await LoadPrevCountersOpenings();
            await checkActiveCounter();
        }
        #region Buttons

        /// <summary>
        /// A new command is built on every read; the attribute keeps it out of the JSON written to
        /// `moredetails`.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand AddBtn
        {
            get => new RelayCommandAsync(AddClick);
        }

        [Newtonsoft.Json.JsonIgnore]
        public IAsyncCommand UpdateBtn
        {
            get => new RelayCommandAsync(UpdateClick);
        }

        #endregion
        /// <summary>
        /// Also ignored, so serializing `this` never tries to write the close callback.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Action CloseFn {  get; set; }
        async Task UpdateClick(object obj)
        {
            // A blank type would stop the row matching the counter filter in both loaders, so it
            // falls back to counter before saving.
            type = string.IsNullOrEmpty(type) ? "counter" : type;
            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);

            string sql = "update `opening` set `amt`='" + UI.amt.ToString() + "',`moredetails` = '" + PelbeVanDb.MEs(jsonString) + "' where `id`='" + PelbeVanDb.MEs($"{UI.id}") + "';";
            await PelbeVanDb.MySQLWorkAsync(sql);

            MessageBox2.GetService().ShowS("Updated Successfully");

            // Saving is followed by a history reload so the list shows the new amount before the
            // view closes.
            PelbevanPref._runtime.counterDetails = this.ShallowCopy();
            await LoadPrevCountersOpenings();
            CloseFn?.Invoke();
        }

        async Task AddClick(object obj)
        {
            // Forced to counter so the new row matches the loaders' type filter.
            type = "counter";
            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(this, ZendeRixHelper.JsonSettings);

            // The row is stamped with the user id and `OpDate`, the same keys `checkActiveCounter`
            // uses to find it again. Unlike the update path, this one does not reload the history.
            string sql = "INSERT INTO `opening` (`cr`, `date`, `amt`,`moredetails`) VALUES ('" + PelbeVanDb.MEs($"{PelbevanPref._runtime.LoginData.userId}") + "', '" + OpDate.ToString("yyyy-MM-dd") + "', '" + UI.amt.ToString() + "','" + PelbeVanDb.MEs(jsonString) + "');";
            await PelbeVanDb.MySQLWorkAsync(sql);

            MessageBox2.GetService().ShowS("Added Succesfully");

            PelbevanPref._runtime.counterDetails = this.ShallowCopy();
            CloseFn?.Invoke();
        }

        #region loading function
        public async Task LoadPrevCountersOpenings()
        {
            // Cleared first so a repeated call leaves no duplicates.
            UI.listPrev.Clear();

            string sql = "select id, date, amt, Status, moredetails from `opening` where `cr`='" + PelbeVanDb.MEs($"{PelbevanPref._runtime.LoginData.userId}") + "' AND COALESCE(`moredetails`->>'$.type','') = 'counter';";

            await foreach (Opening r in PelbeVanDb.MySQLStreamAsync(sql, r => new Opening
            {
                Id = r.GetInt32("id"),
                Date = r.GetDateTime("date"),
                Amt = r.GetDouble("amt"),
                Status = r.GetString("Status"),
                Moredetails = ZendeRixHelper.TryDeserialize<CounterOpeningModel>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new(),
            }))
            {
                CounterOpeningModel _item = new();
                _item = r.Moredetails;
                // Values from the table columns replace the ones copied from the JSON; a null
                // amount becomes 0.
                _item.UI.amt = r.Amt ?? 0;
                _item.UI.Status = r.Status;
                _item.UI.id = r.Id.ToString();
                // The date is formatted as text and parsed back, then written as yyyy-MM-dd for
                // display.
                _item.UI.date = DateTime.Parse(r.Date.ToString()).ToString("yyyy-MM-dd");

                UI.listPrev.Add(_item.ShallowCopy());

            }

            // Raised by hand after the loop, because items are added one at a time to the existing
            // list.
            OnPropertyChanged("listPrev");
        }
        public async Task checkActiveCounter()
        {
            // Clearing first means an earlier record's values do not stay in the form when no open
            // row exists.
            ResetActiveCounterForm();

            // An empty Status marks an opening that is still open. If several rows match, each one
            // overwrites the form, so the last row streamed is the one shown.
            string sql = "select id, date, amt, Status, moredetails from `opening` where `date`='" + OpDate.ToString("yyyy-MM-dd") + "' and `cr`='" + PelbeVanDb.MEs($"{PelbevanPref._runtime.LoginData.userId}") + "' and Status='' AND COALESCE(`moredetails`->>'$.type','')='counter' ";
            bool rowCount = false;

            await foreach (Opening r in PelbeVanDb.MySQLStreamAsync(sql, r => new Opening
            {
                Id = r.GetInt32("id"),
                Date = r.GetDateTime("date"),
                Amt = r.GetDouble("amt"),
                Status = r.GetString("Status"),
                Moredetails = ZendeRixHelper.TryDeserialize<CounterOpeningModel>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new(),
            }))
            {
                rowCount = true;
                ApplyMoredetails(r.Moredetails);
                UI.amt = r.Amt ?? 0;
                UI.Status = r.Status;
                UI.id = r.Id.ToString();
                UI.date = DateTime.Parse(r.Date.ToString()).ToString("yyyy-MM-dd");

                // When a row is found, the update button appears and replaces the add flow.
                UI.showUpdateBtn = true;
            }

            // With no open counter today, the form takes its day, shift and counter defaults from
            // the open day and shift records.
            if (!rowCount)
            {
                day = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`->>'$.day') FROM opening WHERE `Status`='' AND COALESCE(`moredetails`->>'$.type','')='day';");
                shift = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(`moredetails`->>'$.shift') FROM opening WHERE `Status`='' AND COALESCE(`moredetails`->>'$.type','')='shift';");
                // Reads the counter name from the `staffs` array of the open shift record, keeping
                // only the staff entry that matches the signed-in staff id.
                counter = await PelbeVanDb.MySQLStringAsync("SELECT j.counterName FROM opening, JSON_TABLE(`moredetails`, '$.staffs[*]' COLUMNS ( counterName  VARCHAR(20) PATH '$.name', staff_id  VARCHAR(20) PATH '$.staffId' )) j  WHERE `Status`='' AND j.`staff_id` = @sid AND COALESCE(`moredetails`->>'$.type','')='shift';", new Dictionary<string, object?> { ["@sid"] = SettingsModel._PelbevanSet.staff_id ?? "" });
            }
        }

        private void ResetActiveCounterForm()
        {
            type = "";
            day = "";
            start = "";
            end = "";
            shift = "";
            counter = "";
            UI.id = "";
            UI.date = "";
            UI.amt = 0;
            UI.Status = "";
            UI.showUpdateBtn = false;
            isEdit = false;
        }

        /// <summary>
        /// A null source leaves the fields as `ResetActiveCounterForm` left them.
        /// </summary>
        private void ApplyMoredetails(CounterOpeningModel? source)
        {
            if (source == null)
            {
                return;
            }

            type = string.IsNullOrEmpty(source.type) ? "counter" : source.type;
            day = source.day ?? "";
            shift = source.shift ?? "";
            counter = source.counter ?? "";
            start = source.start ?? "";
            end = source.end ?? "";
            // The staff list is replaced only when the source has entries, so an empty or missing
            // list keeps the current one.
            if (source.staffs?.Count > 0)
            {
                staffs = source.staffs;
            }
        }

        #endregion
    }


}
