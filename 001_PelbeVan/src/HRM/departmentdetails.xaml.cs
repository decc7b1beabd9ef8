/*
 * Department window for adding or editing: a non-blank name puts the view model into edit mode and
 * retitles the window.
 */
using PelbeVan.cs;
using ZendeRix.VM.Hrm;
using System.Windows;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for departmentdetails.xaml
    /// </summary>
    public partial class departmentdetails : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Passes through the view model's value, so a caller holding the window can read the saved
        /// name after showing it.
        /// </summary>
        public string SavedDepartmentName => _vm.SavedDepartmentName;
        private readonly DepartmentDetailVM _vm = new();
        public departmentdetails(string? editDepartment = null)
        {
            InitializeComponent();
            DataContext = _vm;

            _vm.closeaction = () => { this.Close(); };

            // Edit mode: start from the existing department
            if (!string.IsNullOrWhiteSpace(editDepartment))
            {
                _vm.BeginEdit(editDepartment);
                Title = ZendeRix.Properties.language.lang.Edit;
            }
        }
    }
}
