/*
 * Builds a task report for one staff member or for all of them over a date range. The constructor
 * starts loading the staff list with an "All" entry in front. SearchBtn runs one query that joins
 * staff_workflow JSON fields to staff names, customer names and 'Test Task' names. It then filters
 * by StaffName and by FromDate to ToDate, and swaps in a new TaskResult collection, so the bound
 * grid refreshes once per search.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using static ZendeRix.Models.HrmModel;

namespace ZendeRix.VM.Hrm
{
    
    public partial class TaskReportVM : ObservableObject
    {

        [ObservableProperty]
        string _staffName = string.Empty;
        [ObservableProperty]
        DateTime _fromDate = ZendeRixHelper.GetReportStartDate(DateTime.Now);
        [ObservableProperty]
        DateTime _toDate = DateTime.Now;
        private ObservableCollection<TaskReportRow> _taskResult = new ObservableCollection<TaskReportRow>();

        public TaskReportVM()
        {
            // The returned task is not awaited, so EmployeeList stays null until loading finishes
            // and raises its own change notification.
            StaffListLoad();
        }
        public IList<StaffDb> EmployeeList { get; set; }

        public ObservableCollection<TaskReportRow> TaskResult
        {
            get
            {
                return _taskResult;
            }
            set
            {
                // Setting the same instance again raises no notification; only a different
                // collection refreshes bindings.
                if (_taskResult != value)
                {
                    _taskResult = value;
                    OnPropertyChanged(nameof(TaskResult));
                }
            }
        }
        [JsonIgnore]
        public IAsyncCommand SearchBtn
        {
            get
            {
                return new RelayCommandAsync(SearchClick);
            }
        }
        private async Task SearchClick(object obj)
        {
            String staffclause = string.Empty;

            // An empty name or the "All" entry leaves staffclause empty, so every staff member's
            // rows are returned.
            if (!string.IsNullOrEmpty(StaffName) && StaffName != "All")
            {
                // The clause is built from the escaped StaffName and is placed inside the inner
                // query, because it refers to the alias w.
                staffclause = "where w.moredetails->>'$.task_staff' = '" + PelbeVanDb.MEs(StaffName) + "'";

            }

            ObservableCollection<TaskReportRow> rows = new ObservableCollection<TaskReportRow>();
            // Date is stored as dd-mm-yyyy text and is reformatted to yyyy-mm-dd, so that the
            // outer BETWEEN can compare it as text with FromDate and ToDate in the same form. The
            // filter sits in an outer query because the Date alias cannot be used in the WHERE
            // clause of the same SELECT. Both ends are inclusive, and ToDate's time of day is
            // dropped.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync("select * from (SELECT w.id, DATE_FORMAT(STR_TO_DATE(w.moredetails->>'$.Date', '%d-%m-%Y'),'%Y-%m-%d') as 'Date',customer.Name as 'task_Customer', w.moredetails->>'$.tim_checkin' as 'Check In Time',w.moredetails->>'$.tim_checkout' as 'Check Out Time',staff_register.fname_staff as 'staff',task,w.moredetails->>'$.task_Note' as 'Note' FROM `staff_workflow` w left join `staff_register` on  w.moredetails->> '$.task_staff' = staff_register.idstaff_register left join customer on  w.moredetails->> '$.task_Customer' = customer.id left join (select id,moredetails->> '$.Task' as 'task' From pelbevan_pref where mode = 'Test Task')x on w.moredetails->>'$.tasks' = x.id " + staffclause + ")y where (Date between '" + FromDate.ToString("yyyy-MM-dd") + "' and '" + ToDate.ToString("yyyy-MM-dd") + "')", reader =>
            {
                return new TaskReportRow
                {
                    Date =
                        PelbeVanDb.SafeStr(reader, "Date"),
                    task_Customer =
                        PelbeVanDb.SafeStr(reader, "task_Customer"),
                    CheckInTime =
                        PelbeVanDb.SafeStr(reader, "Check In Time"),
                    CheckOutTime =
                        PelbeVanDb.SafeStr(reader, "Check Out Time"),
                    staff =
                        PelbeVanDb.SafeStr(reader, "staff"),
                    task =
                        PelbeVanDb.SafeStr(reader, "task"),
                    Note =
                        PelbeVanDb.SafeStr(reader, "Note")
                };
            }))
            {
                rows.Add(row);
            }

            // Collecting first and assigning once gives a single change notification instead of
            // one per row.
            TaskResult = rows;
        }
        public async Task StaffListLoad()
        {
            await ZendeRix.Models.Sealed.PelbevanPref._hrmModel.LoadEmployeeList();
            // The "All" placeholder has an empty staff id and is listed ahead of the active
            // employees, so the picker can offer "no filter".
            EmployeeList = new List<StaffDb>
            {
                new StaffDb() { FirstName = "All", id_staff_reg = "" }
            }
            .Concat(ZendeRix.Models.Sealed.PelbevanPref._hrmModel.ActiveEmployeeList)
            .ToList();
            OnPropertyChanged(nameof(EmployeeList));
        }
    }


}
