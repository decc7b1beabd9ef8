/*
 * Page code-behind for marketplace print templates. It uses a given MarketPlaceVM or makes a new
 * one, then forwards load, search, save and preview actions to it. The row buttons copy their own
 * row's template into SelectedPrintTemplate before calling save or preview, so the view model acts
 * on that row.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Sales;
using static PelbeVan.ViewModel.MORE.vmMarketPlace;
using MarketPlaceVM = ZendeRix.VM.Sales.MarketPlaceVM;

namespace PelbeVan.Pages.More.MarketPlaces;

public partial class MarketPlaceInvoices : Page
{
    public MarketPlaceInvoices()
    {
        // DataContext is set before InitializeComponent, so the XAML bindings find the view model
        // as they are created.
        DataContext = new MarketPlaceVM();
        InitializeComponent();
    }

    public MarketPlaceInvoices(MarketPlaceVM vm)
    {
        DataContext = vm;
        InitializeComponent();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
        => (DataContext as MarketPlaceVM)?.TakePendingSlot();

    private void Search_Click(object sender, RoutedEventArgs e) => (DataContext as MarketPlaceVM)?.GetPrintTemplates();

    /// <summary>The row's button: the template of that row is the one saved or previewed.</summary>
    private void Download_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MarketPlaceVM vm) return;
        // If the sender carries no PrintTemplateMd, SelectedPrintTemplate becomes null and save
        // still runs.
        vm.SelectedPrintTemplate = (sender as FrameworkElement)?.DataContext as MarketPlaceVM.PrintTemplateMd;
        vm.SavePrintTemplate();
    }

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MarketPlaceVM vm) return;
        vm.SelectedPrintTemplate = (sender as FrameworkElement)?.DataContext as MarketPlaceVM.PrintTemplateMd;
        vm.OpenPrintTemplatePreview();
    }
}
