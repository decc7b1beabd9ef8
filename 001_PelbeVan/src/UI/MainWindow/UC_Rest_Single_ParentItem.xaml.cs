/*
 * The parent button in the child panel adds the pending invoice line, as already loaded, to the
 * list and then hides the panel.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow;

/// <summary>
/// Interaction logic for UC_Rest_Single_ParentItem.xaml
/// </summary>
public partial class UC_Rest_Single_ParentItem : UserControl
{
    public UC_Rest_Single_ParentItem()
    {
        InitializeComponent();
    }
    private async void btnItem_Click(object sender, RoutedEventArgs e)
    {
        await PelbeVanInvoiceHelper.InvoiceDataToList(InvoiceStatic._CurrentInvoice);
        InvoiceStatic._CurrentInvoice.UI.ShowChild = false;
    }
}
