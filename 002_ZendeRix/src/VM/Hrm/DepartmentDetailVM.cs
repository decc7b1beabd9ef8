/*
 * Adds or renames a department, where a department is a `staff_jobtitle` row whose `dept` is set
 * and whose `jobtitle` is null or empty. BeginEdit switches to rename mode and remembers the old
 * name. The save command checks for duplicates, makes sure the `dept` column exists and writes the
 * row. In rename mode it also rewrites the Department value in matching `staff_register` records.
 * After a write, the name is exposed through SavedDepartmentName, the form is reset and
 * closeaction is called.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    public partial class DepartmentDetailVM : ObservableObject
    {
        [ObservableProperty]
        private string txtDepartment = string.Empty;

        [ObservableProperty]
        private bool isEditing;

        /// <summary>
        /// Trimmed name captured by BeginEdit; it locates the rows and staff records to rename and
        /// is left out of the duplicate check.
        /// </summary>
        private string _originalDepartment = string.Empty;

        /// <summary>
        /// Assigned before closeaction runs, so the caller can read the saved name once the view
        /// closes.
        /// </summary>
        public string SavedDepartmentName { get; private set; }

        /// <summary>
        /// Each read of this property builds a new command that wraps SaveDepartmentFn.
        /// </summary>
        public IAsyncCommand SaveDepartmentBtn
        {
            get
            {
                return new RelayCommandAsync(this.SaveDepartmentFn, null);
            }
        }

        public Action closeaction { get; set; }

        public void BeginEdit(string departmentName)
        {
            // A blank name leaves the view model in add mode.
            if (string.IsNullOrWhiteSpace(departmentName))
            {
                return;
            }

            IsEditing = true;
            _originalDepartment = departmentName.Trim();
            TxtDepartment = _originalDepartment;
        }

        private async Task SaveDepartmentFn(object obj)
        {
            string name = TxtDepartment.Trim();
            // The value was trimmed above, so a whitespace-only entry also ends up here; the
            // dialog title follows the current mode.
            if (string.IsNullOrEmpty(name))
            {
                global::ZendeRix.cs.MessageBox2.GetService().ShowN("Department should not be empty!", IsEditing ? "Edit Department" : "Add Department");
                return;
            }

            await EnsureDeptColumnExistsAsync();

            if (IsEditing)
            {
                // A rename that differs only in letter case, such as Sales to SALES, counts as no
                // change: nothing is written, and the form closes with its edit state left as it
                // is.
                if (string.Equals(name, _originalDepartment, StringComparison.OrdinalIgnoreCase))
                {
                    SavedDepartmentName = name;
                    closeaction?.Invoke();
                    return;
                }

                // The old name is excluded so the department being renamed is not reported as its
                // own duplicate.
                if (await DepartmentNameExistsAsync(name, _originalDepartment))
                {
                    global::ZendeRix.cs.MessageBox2.GetService().ShowN("Department already exists!", "Edit Department");
                    return;
                }

                int count = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                    $"SELECT COUNT(*) FROM `staff_jobtitle` WHERE `dept` = '{PelbeVanDb.MEs(_originalDepartment)}' AND (`jobtitle` IS NULL OR `jobtitle` = '');",
                    "", false));

                // If no row exists for the old name, a fresh row is inserted under the new name
                // instead of updating.
                if (count > 0)
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        $"UPDATE `staff_jobtitle` SET `dept` = '{PelbeVanDb.MEs(name)}' " +
                        $"WHERE `dept` = '{PelbeVanDb.MEs(_originalDepartment)}' AND (`jobtitle` IS NULL OR `jobtitle` = '');",
                        "Updated");
                }
                else
                {
                    await PelbeVanDb.MySQLWorkAsync(
                        $"INSERT INTO `staff_jobtitle` (`id`,`jobtitle`,`dept`) VALUES (NULL,'','{PelbeVanDb.MEs(name)}');",
                        "Added");
                }

                // Staff records keep their department inside the `moredetails` JSON, so each
                // record still holding the old name is pointed to the new one.
                await PelbeVanDb.MySQLWorkAsync(
                    $"UPDATE `staff_register` SET `moredetails` = JSON_SET(`moredetails`, '$.Department', '{PelbeVanDb.MEs(name)}') " +
                    $"WHERE JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Department')) = '{PelbeVanDb.MEs(_originalDepartment)}';");

                MessageBox2.GetService().ShowS("Department updated");
            }
            else
            {
                if (await DepartmentNameExistsAsync(name))
                {
                    global::ZendeRix.cs.MessageBox2.GetService().ShowN("Department already exists!", "Add Department");
                    return;
                }

                await PelbeVanDb.MySQLWorkAsync(
                    $"INSERT INTO `staff_jobtitle` (`id`,`jobtitle`,`dept`) VALUES (NULL,'','{PelbeVanDb.MEs(name)}');",
                    "Added");
            }

            // Reset so the next use of this instance starts in add mode.
            SavedDepartmentName = name;
            TxtDepartment = string.Empty;
            IsEditing = false;
            _originalDepartment = string.Empty;
            closeaction?.Invoke();
        }

        private static async Task<bool> DepartmentNameExistsAsync(string name, string? excludeName = null)
        {
            // With an exclude name, rows whose `dept` equals it are ignored; only department rows,
            // those with an empty or null `jobtitle`, are counted.
            string excludeClause = string.IsNullOrEmpty(excludeName)
                ? string.Empty
                : $" AND `dept` != '{PelbeVanDb.MEs(excludeName)}'";

            int count = ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(
                $"SELECT COUNT(*) FROM `staff_jobtitle` WHERE `dept` = '{PelbeVanDb.MEs(name)}' " +
                $"AND (`jobtitle` IS NULL OR `jobtitle` = ''){excludeClause};", "", false));
            return count > 0;
        }

        private static async Task EnsureDeptColumnExistsAsync()
        {
            var result = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() " +
                "AND TABLE_NAME = 'staff_jobtitle' AND COLUMN_NAME = 'dept';", "", false);

            // The count comes back as text, so it is compared with the string "0".
            if (result == "0")
            {
                await PelbeVanDb.MySQLWorkAsync(
                    "ALTER TABLE `staff_jobtitle` ADD COLUMN `dept` VARCHAR(100) NULL;", "");
            }
        }
    }
}
