/*
 * Job title salary window for adding or editing: a non-blank job title starts an edit on the view
 * model and sets the Edit title.
 */
using ZendeRix.VM.Hrm;
using System.Windows;

namespace PelbeVan.HRM
{
    /// <summary>
    /// Interaction logic for salarydetails.xaml
    /// </summary>
    public partial class salarydetails : Wpf.Ui.Controls.FluentWindow
    {
        ZendeRix.VM.Hrm.SalaryDetailVM VM = new ZendeRix.VM.Hrm.SalaryDetailVM();
        public salarydetails(string? editJobTitle = null)
        {
            InitializeComponent();
            DataContext = VM;

            // Lets the view model close this window when it is done.
            VM.closeaction = () => { this.Close(); };

            // Edit mode: start from the existing job title
            if (!string.IsNullOrWhiteSpace(editJobTitle))
            {
                VM.BeginEdit(editJobTitle);
                Title = ZendeRix.Properties.language.lang.Edit;
            }
        }

    }

}
