/*
 * Once the page has loaded, asks an ItemMergeReportVM data context to load its data, and makes
 * Enter in the search box run the view model's SearchBtn command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.VM.Stock;

namespace PelbeVan.Pages.Stock;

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
        if (e.Key == Key.Return)
        {
            if (DataContext is ItemMergeReportVM vm)
            {
                vm.SearchBtn.Execute(null);
            }
            // Enter is marked handled even when the data context is not the view model.
            e.Handled = true;
        }
    }
}
