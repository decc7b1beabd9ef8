/*
 * Report page that asks its view model to load the staff register once the page has loaded. The
 * constructor subscribes to Loaded, and the handler does the loading.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using PelbeVan.Class.Printer;
using ZendeRix.VM.Common;
using Wpf.Ui.Controls;
using ZendeRix.VM.Hrm;

namespace PelbeVan.Pages.Hrm
{
    public partial class StaffRegisterReport : Page
    {
        public StaffRegisterReport()
        {
            InitializeComponent();
            this.Loaded += StaffRegisterReport_Loaded;
        }

        private void StaffRegisterReport_Loaded(object sender, RoutedEventArgs e)
        {
            StaffRegisterReportVM contextvm = this.DataContext as StaffRegisterReportVM;
            // If DataContext is null or is not a StaffRegisterReportVM, the cast yields null and
            // loading is skipped silently.
            if (contextvm != null)
            {
                contextvm.LoadStaffRegister();
            }
        }
    }
}
