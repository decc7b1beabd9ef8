/*
 * Cost-centre tree page that creates its own CostcentreVM before loading the XAML and copies the
 * tree's selection into that view model's SelectedRow.
 */
using PelbeVan.ViewModel;
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Finance;

public partial class CostCenterView : Page
{
    public CostCenterView()
    {
        DataContext = new CostcentreVM();
        InitializeComponent();
    }
    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is CostcentreVM vm)
        {
            // Non-Costcentre nodes give null.
            vm.SelectedRow = e.NewValue as ZendeRix.Models.Costcentre;
        }
    }

}
