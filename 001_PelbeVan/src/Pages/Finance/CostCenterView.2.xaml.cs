/*
 * Creates its own CostcentreVM before InitializeComponent so the XAML bindings resolve against it,
 * and copies the tree view's selected node into the view model's SelectedRow.
 */
using PelbeVan.ViewModel;
using ZendeRix.Models;
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Finance;

/// <summary>
/// Interaction logic for CostCenterView.xaml
/// </summary>
/// for Costcenter

public partial class CostCenterView : Page
{
    public CostCenterView()
    {
        DataContext = new CostcentreVM();
        InitializeComponent();
    }

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // A selected item that is not a Costcentre sets SelectedRow to null.
        if (DataContext is CostcentreVM vm)
            vm.SelectedRow = e.NewValue as Costcentre;
    }
}
