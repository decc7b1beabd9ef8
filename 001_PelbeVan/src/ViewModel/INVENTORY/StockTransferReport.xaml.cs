/*
 * Hosts the stock transfer search screen, with one StockTransferSearchVM bound as DataContext so
 * that search, export and location refresh all act on the same filters and results. When the grid
 * loads, the locations are fetched asynchronously and the view model then reloads its location
 * list.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using PelbeVan.Inventoryx;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace PelbeVan.ViewModel.INVENTORY;

public partial class StockTransferReport : UserControl
{
    StockTransferSearchVM _vm = new StockTransferSearchVM();
    public StockTransferReport()
    {
        InitializeComponent();
        this.DataContext = _vm;
    }

    private void stocktransfer_Click(object sender, RoutedEventArgs e)
    {
    }

    private void Button_Click_90(object sender, RoutedEventArgs e)
    {
        // The Excel export passes no footer, while the PDF export below passes the footer grid.
        PelbeVanReportsHelper.StockTransferReport(_vm, ReportOutputExtension.excel, null);
    }

    private void Button_Click_pdf(object sender, RoutedEventArgs e)
    {
        PelbeVanReportsHelper.StockTransferReport(_vm, ReportOutputExtension.pdf, gridstocktransferFooter);
    }

    private void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        LoadLocation();
    }

    private async void LoadLocation()
    {
        await ItemsModel._locationList.LocationList();
        _vm.ReloadLocationList();
    }

    private void btnSearch_Click(object sender, RoutedEventArgs e)
    {
        _vm.LoadResult();
    }

    private void btnAdd_Click(object sender, RoutedEventArgs e)
    {
        // Opens the bulk transfer window without blocking, passing an empty argument.
        var form = new BulkStockTransfer("");
        form.Show();
    }

    private void btnSyncCentralSync_Click(object sender, RoutedEventArgs e)
    {
        // Hands any remaining stock transfers to the central sync upload helper.
        PelbeVanCentralSyncHelper.UploadRemaingStockTrasfer();
    }
}
