/*
 * Code-behind for a report page that loads its view model's data once the page has loaded, and
 * runs the view model's search command on Enter; both steps act only when DataContext is an
 * ItemMergeReportVM.
 */
using ZendeRix.VM.Stock;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Stock;

/// <summary>
/// Interaction logic for ItemMergeReport.xaml
/// </summary>
public partial class ItemMergeReport : Page
{
    public ItemMergeReport()
    {
        InitializeComponent();
        Loaded += ItemMergeReport_Loaded;
    }

    private async void ItemMergeReport_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ItemMergeReportVM vm)
        {
            await vm.LoadData();
        }
    }

    private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is ItemMergeReportVM vm)
            {
                vm.SearchBtn.Execute(null);
            }
            // Enter is marked handled even when DataContext is some other type, so it never
            // travels further.
            e.Handled = true;
        }
    }
}
