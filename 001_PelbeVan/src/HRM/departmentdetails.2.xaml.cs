/*
 * Window that binds a DepartmentDetailVM, gives it a close callback and, when given a department
 * name, primes it for editing and retitles itself. SavedDepartmentName passes the view model's
 * value through so the opener can read it.
 */
using ZendeRix.Globals;
using ZendeRix.VM.Hrm;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for departmentdetails.xaml
    /// </summary>
    public partial class departmentdetails : FluentWindow
    {
        public string SavedDepartmentName => _vm.SavedDepartmentName;
        private readonly DepartmentDetailVM _vm = new DepartmentDetailVM();

        public departmentdetails(string editDepartment = null)
        {
            InitializeComponent();
            DataContext = _vm;
            _vm.closeaction = () => this.Close();

            // if this window was opened for “Edit”, prime the VM:
            if (!string.IsNullOrWhiteSpace(editDepartment))
            {
                // Reached only for a non-blank name; null, empty or whitespace leaves the view
                // model unprimed and the XAML title unchanged.
                _vm.BeginEdit(editDepartment);
                this.Title = ZendeRix.Properties.language.lang.Edit;

            }
        }

    }
}
