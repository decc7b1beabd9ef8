using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    /// <summary>
    /// Posting the salaries of a saved payroll run as expenses (PelbevanHRMHelper2.SavePayrollExpence):
    /// the saved runs (Runs, listed by month in MonthList), the run chosen (MoredetailsList,
    /// MoreDetails, RefNo) with its staff salaries (payrollSlaryStaff; a salary already posted can't be chosen
    /// again), the expense entry the salaries are posted through (ExpSingle: date, account, payee
    /// ref) and the details stored with each expense (CosMored).
    /// </summary>
    public partial class PayrollExpenceVM : ObservableObject, IDisposable
    {
        /// <summary>Every saved run (moredetails rows of Table/mode 'PayRoll'), newest first.</summary>
        public List<PayRollMoredetails> Runs { get; private set; } = new();
        /// <summary>The staff paid so far by each run: (run RefNo, staff id) of its salary expense lines not deleted (disabled).</summary>
        private HashSet<(string, string)> Paid = new();
        /// <summary>The chosen run (its first entry is the run the expenses are posted for).</summary>
        [ObservableProperty] public partial ObservableCollection<PayRollMoredetails> MoredetailsList { get; set; } = new();
        [ObservableProperty] public partial List<string> MonthList { get; set; } = new();
        [ObservableProperty] public partial string SelectedMonth { get; set; } = "";

        /// <summary>The run chosen (saved back with the expense id once the expenses are posted).</summary>
        [ObservableProperty] public partial PayRollMoredetails MoreDetails { get; set; } = new();
        /// <summary>The chosen run's reference (its `moredetails`.`RefNo`).</summary>
        [ObservableProperty] public partial string RefNo { get; set; } = "";
        [ObservableProperty] public partial ObservableCollection<PayRollStaffSalaryModel> payrollSlaryStaff { get; set; } = new();

        /// <summary>The expense entry the salaries are posted through.</summary>
        [ObservableProperty] public partial ExpenceMainModel ExpSingle { get; set; } = new();
        [ObservableProperty] public partial AccTransMoreDetails CosMored { get; set; } = new();

        private static string Label(PayRollMoredetails run)
            => $"{run.Month} {run.Year} · {(string.IsNullOrEmpty(run.WageType) ? "Monthly" : run.WageType)} · #{run.PayrollRefNo}";

        partial void OnSelectedMonthChanged(string value)
        {
            var run = Runs.FirstOrDefault(x => Label(x) == value);
            MoredetailsList = run == null ? new() : new ObservableCollection<PayRollMoredetails> { run };
            if (run == null)
            {
                MoreDetails = new PayRollMoredetails();
                RefNo = "";
                payrollSlaryStaff = new ObservableCollection<PayRollStaffSalaryModel>();
                return;
            }
            MoreDetails = run;
            RefNo = run.PayrollRefNo;
            // A salary already posted as an expense line of this run is not offered again.
            foreach (var staff in run.payrollSlaryStaff)
            {
                staff.IsEnableExp = !Paid.Contains((run.PayrollRefNo, staff.StaffId)) && staff.NetSal > 0;
                staff.IsSelectExpence = staff.IsEnableExp;
            }
            payrollSlaryStaff = run.payrollSlaryStaff;
        }

        private async Task LoadRunsAsync(bool includeDisabled)
        {
            var runs = new List<PayRollMoredetails>();
            await foreach (var (refNo, json) in PelbeVanDb.MySQLStreamAsync(
                "SELECT `RefNo`, `MoreDetails` FROM `moredetails` WHERE `Table` = @t AND `mode` = @t ORDER BY `id` DESC;",
                r => (r.IsDBNull(0) ? "" : Convert.ToString(r.GetValue(0)) ?? "", r.IsDBNull(1) ? "" : r.GetString(1)),
                parameters: new Dictionary<string, object?> { ["@t"] = "PayRoll" }))
            {
                var run = ZendeRixHelper.TryDeserialize<PayRollMoredetails>(json);
                if (run == null) continue;
                if (string.IsNullOrEmpty(run.PayrollRefNo)) run.PayrollRefNo = refNo;
                if (run.IsRunDisabled && !includeDisabled) continue;
                runs.Add(run);
            }
            Runs = runs;
            var paid = new HashSet<(string, string)>();
            await foreach (var line in PelbeVanDb.MySQLStreamAsync(
                "SELECT JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.PayRolId')), `Payee` FROM `expence` WHERE JSON_VALID(`moredetails`) AND JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Mode')) = @t AND COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Status')), '') != 'disable';",
                r => (r.IsDBNull(0) ? "" : Convert.ToString(r.GetValue(0)) ?? "", r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1)) ?? ""),
                parameters: new Dictionary<string, object?> { ["@t"] = "PayRoll" }))
                paid.Add(line);
            Paid = paid;
        }

        /// <summary>
        /// Reloads the saved runs (disabled ones only when includeDisabled is set) and takes the
        /// chosen run again from them.
        /// </summary>
        public async Task LoadMoredetails(bool includeDisabled = false)
        {
            await LoadRunsAsync(includeDisabled);
            OnSelectedMonthChanged(SelectedMonth);
        }

        /// <summary>Reloads the saved runs and lists them by month; the chosen run is kept when it is still there, else the newest is chosen.</summary>
        public async Task LoadMonthList()
        {
            await LoadRunsAsync(false);
            MonthList = Runs.Select(Label).ToList();
            string keep = MonthList.Contains(SelectedMonth) ? SelectedMonth : MonthList.FirstOrDefault() ?? "";
            if (keep == SelectedMonth) OnSelectedMonthChanged(keep);
            else SelectedMonth = keep;
        }

        /// <summary>Clears the choice and the expense entry for the next posting.</summary>
        public void Dispose()
        {
            SelectedMonth = "";
            MoreDetails = new PayRollMoredetails();
            RefNo = "";
            payrollSlaryStaff = new ObservableCollection<PayRollStaffSalaryModel>();
            CosMored = new AccTransMoreDetails();
        }
    }
}
