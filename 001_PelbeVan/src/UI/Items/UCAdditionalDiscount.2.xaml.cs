/*
 * Edits the extra discounts of one inventory line: the control binds to the inventory view model
 * and its main panel to the line. Leaving a text box recomputes the line's discount percent.
 */
#region Using Directives

using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Purchase;

#endregion

namespace PelbeVan.UI.Items;

public partial class UCAdditionalDiscount : UserControl
{
    InventoryVM inventoryVM;
    InventoryData invData;
    public UCAdditionalDiscount(InventoryVM _inventoryVM, InventoryData data)
    {
        inventoryVM = _inventoryVM;
        invData = data;
        DataContext = inventoryVM;
        InitializeComponent();
        mainPanel.DataContext = data;
    }

    private void TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Queued at Background priority, which is below data binding, so the recompute runs after
        // pending binding work.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            invData.InvDataMore.RefreshExtraDisc();
            invData.DiscountPercent = invData.InvDataMore.TotalDiscPer;
        }));
    }
}
