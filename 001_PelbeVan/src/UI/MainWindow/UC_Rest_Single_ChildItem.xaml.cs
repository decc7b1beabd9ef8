/*
 * A child-variant button. On click it finds the barcode entry whose child has this control's
 * UniqueId and converts it with a value of 1.0. If that yields an item, it clears the invoice's
 * pending line, loads the item, adds it to the list and hides the child panel.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow;

/// <summary>
/// Interaction logic for UC_Rest_Single_ChildItem.xaml
/// </summary>
public partial class UC_Rest_Single_ChildItem : UserControl
{
    public UC_Rest_Single_ChildItem()
    {
        InitializeComponent();
    }
    private async void btnItem_Click(object sender, RoutedEventArgs e)
    {
        if (base.DataContext is not CodeAdv _selectedChild)
        {
            return;
        }
        // If no barcode entry matches, FirstOrDefault passes null to BarcodeLibToItem, and nothing
        // is added unless data comes back non-null.
        var (data, num) = PelbeVanItemHelper.BarcodeLibToItem((from x in ZendeRix.Models.ItemsModel._itemList.BarcodeList
            where x.Child != null && x.IsChild && x.Child.UniqueId == _selectedChild.UniqueId
            select x).FirstOrDefault(), 1.0);
        if (data != null)
        {
            InvoiceStatic._CurrentInvoice._InvoiceData.Dispose1();
            await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(InvoiceStatic._CurrentInvoice, false, data);
            await PelbeVanInvoiceHelper.InvoiceDataToList(InvoiceStatic._CurrentInvoice);
            InvoiceStatic._CurrentInvoice.UI.ShowChild = false;
        }
    }
}
