/*
 * Runs the purchase report page. On load it selects the first payment method entry and puts an
 * export control, bound to the page's view model, into the main window's right header; on unload
 * it clears that header. The search button rebuilds the selected supplier list from the checked
 * suppliers and hands the view model to a shared loader before refreshing the list.
 * Double-clicking a row passes that row's item to the view model's view command.
 */
using System.Windows.Controls;
using PelbeVan.cs;
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using ZendeRix.cs;
namespace PelbeVan.Pages.Purchase;

/// <summary>
/// Interaction logic for PurchaseReport.xaml
/// </summary>
public partial class PurchaseReport
{
    private UC_ReportExport? _exportControl;

    public PurchaseReport()
    {
        InitializeComponent();
        // Clearing on unload keeps the shared header slot from showing this page's export control
        // after the user leaves.
        this.Unloaded += PurchaseReport_Unloaded;
    }

    private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        this.PaymentMethoddt.SelectedIndex = 0;
        SetBreadcrumbExport();
    }

    private void PurchaseReport_Unloaded(object sender, System.Windows.RoutedEventArgs e)
    {
        ClearBreadcrumbExport();
    }

    private void SetBreadcrumbExport()
    {
        _exportControl = new UC_ReportExport
        {
            ReportType = PelbeVanReports.PurchaseReport,
            DataContext = DataContext
        };

        // The binding source is the view model object captured at this moment, so Data follows
        // that object rather than later DataContext changes.
        _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") { Source = DataContext });
        MainStatic.mainVM.RightHeaderContent = _exportControl;
      
    }

    private void ClearBreadcrumbExport()
    {
        MainStatic.mainVM.RightHeaderContent = null;
    }

    private async void Button_Click_66(object sender, System.Windows.RoutedEventArgs e)
    {
        await LoadPurchaseReport();
    }

    private void ListReport_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as System.Windows.DependencyObject;
        // The click usually lands on an inner element of the row, so walk up the visual tree to
        // the enclosing ListBoxItem, ending at null if there is none.
        while (source is not null && source is not System.Windows.Controls.ListBoxItem)
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        switch (source)
        {
            // Only a row holding an InventoryReportModel, on a page whose view model is a
            // PurchaseReportVM, runs the command; any other double-click does nothing.
            case System.Windows.Controls.ListBoxItem { DataContext: InventoryReportModel item } when
                DataContext is PurchaseReportVM vm:
                vm.DoubleViewBtn.Execute(item);
                break;
        }
    }

    public async Task LoadPurchaseReport()
    {
        if (this.DataContext is not PurchaseReportVM vm)
            return;
     

        // Cleared first so repeated loads don't pile up supplier ids from earlier searches.
        vm.PurchaseSear.SelectSupplierList.Clear();
        foreach (var supplier in vm.PurchaseSear.SupplierList)
        {
            if (supplier.IsSelect)
            {
                // A checked entry with no id stands for all suppliers, so it sets the
                // all-suppliers flag instead of adding an id.
                if (string.IsNullOrEmpty(supplier.SupplierId))
                    vm.PurchaseSear.AllSupplierSelect = true;
                else
                {
                    vm.PurchaseSear.AddSupplierList(supplier.SupplierId);
                }
            }
        }

        await ZendeRix.cs.PelbeVanInventoryHelper.LoadPurchaseReport(vm);
        // Refresh makes the list re-read its items so values the load changed in place are shown.
        this.listReport.Items.Refresh();
    }
}
