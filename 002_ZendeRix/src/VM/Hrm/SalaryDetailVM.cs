using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    /// <summary>
    /// The job-title dialog (001 HRM/salarydetails, opened by PelbevanHRMHelper.OpenSalarydetails
    /// from the staff registration's job-title + and edit buttons): adds a job title to
    /// `staff_jobtitle`, or renames the one given to BeginEdit (its rows and the staff who hold it).
    /// </summary>
    public partial class SalaryDetailVM : ObservableObject
    {
        [ObservableProperty] public partial string TxtJobTitle { get; set; } = "";
        [ObservableProperty] public partial bool IsEditing { get; set; }

        private string _originalJobTitle = "";

        public Action? closeaction { get; set; }

        public IAsyncCommand SaveJobTitleBtn => new RelayCommandAsync(SaveJobTitleFn, null);

        public void BeginEdit(string jobTitle)
        {
            if (string.IsNullOrWhiteSpace(jobTitle)) return;
            IsEditing = true;
            _originalJobTitle = jobTitle.Trim();
            TxtJobTitle = _originalJobTitle;
        }

        private async Task SaveJobTitleFn(object obj)
        {
            string name = (TxtJobTitle ?? "").Trim();
            string head = IsEditing ? "Edit Job Title" : "Add Job Title";
            if (name.Length == 0)
            {
                MessageBox2.GetService().ShowN("Job title should not be empty!", head);
                return;
            }
            if (IsEditing && string.Equals(name, _originalJobTitle, StringComparison.Ordinal))
            {
                closeaction?.Invoke();
                return;
            }
            var p = new Dictionary<string, object?> { ["@name"] = name, ["@old"] = _originalJobTitle };
            // Another row with the new name is a duplicate (a rename in letter case only is not).
            var exists = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `staff_jobtitle` WHERE `jobtitle` = @name AND `jobtitle` != @old;", p));
            if (exists > 0)
            {
                MessageBox2.GetService().ShowN("Job title already exists!", head);
                return;
            }
            bool ok = IsEditing
                ? await PelbeVanDb.MySQLWorkAsync(
                    "UPDATE `staff_jobtitle` SET `jobtitle` = @name WHERE `jobtitle` = @old; " +
                    "UPDATE `staff_register` SET `job` = @name WHERE `job` = @old;", p, "Job title updated")
                : await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `staff_jobtitle` (`jobtitle`) VALUES (@name);", p, "Job title saved");
            if (ok) closeaction?.Invoke();
        }
    }
}
