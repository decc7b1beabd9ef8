/*
 * Page code-behind that asks a StaffRegisterReportVM data context to load the staff register when
 * the page loads.
 */
using PelbeVan.cs;
using ZendeRix.VM.Hrm;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Hrm;

public partial class StaffRegisterReport : Page
{
    public StaffRegisterReport()
    {
        InitializeComponent();
        Loaded += StaffRegisterReport_Loaded;
    }

    private void StaffRegisterReport_Loaded(object sender, RoutedEventArgs e)
    {
        // If DataContext is null or another type, the handler does nothing.
        if (DataContext is StaffRegisterReportVM vm)
        {
            vm.LoadStaffRegister();
        }
    }
}
