/*
 * Window that binds a SalaryDetailVM and gives it a close callback. A non-blank job title puts the
 * view model into edit mode and switches the title to the localized Edit text.
 */
using ZendeRix.Globals;
using ZendeRix.VM.Hrm;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for salarydetails.xaml
    /// </summary>
    public partial class salarydetails : FluentWindow
    {

        public salarydetails(string editJobTitle = null)
        {
            InitializeComponent();
            DataContext = VM;
            VM.closeaction = () => Close();

            // Null, empty or whitespace titles skip BeginEdit, so the view model stays as freshly
            // constructed.
            if (!string.IsNullOrWhiteSpace(editJobTitle))
            {
                VM.BeginEdit(editJobTitle);
                this.Title = ZendeRix.Properties.language.lang.Edit;
            }
        }

        private SalaryDetailVM VM = new SalaryDetailVM();
    }
}
