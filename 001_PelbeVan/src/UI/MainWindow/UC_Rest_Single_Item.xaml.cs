/*
 * An item tile button. It sets the pending invoice line's price to the item's selling price and
 * loads the item into that line. Items without children go straight onto the list; items with
 * children open the child panel instead. The search key is cleared in both cases.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow;

/// <summary>
/// Interaction logic for UC_Rest_Single_Item.xaml
/// </summary>
public partial class UC_Rest_Single_Item : UserControl
{
    public UC_Rest_Single_Item()
    {
        InitializeComponent();
    }
    private async void btnItem_Click(object sender, RoutedEventArgs e)
    {
        if (InvoiceStatic._CurrentInvoice == null)
        {
            return;
        }
        ItemsMain _selectedItem = base.DataContext as ItemsMain;
        if (_selectedItem != null)
        {
            InvoiceStatic._CurrentInvoice._InvoiceData.price = (base.DataContext as ItemsMain).SellingPrice;
            await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(InvoiceStatic._CurrentInvoice, false, base.DataContext as ItemsMain);
            // For items with children, the line stays pending until a child or parent button in
            // the child panel adds it.
            if (!_selectedItem.moredetails.HasChild)
            {
                await PelbeVanInvoiceHelper.InvoiceDataToList(InvoiceStatic._CurrentInvoice);
            }
            else
            {
                InvoiceStatic._CurrentInvoice.UI.ShowChild = true;
            }
            InvoiceStatic._CurrentInvoice.SearchTemp.SearchKey = "";
        }
    }
}
