/*
 * Edits extra discounts for one inventory line: the control binds to the view model, its main
 * panel to the line, and leaving a text box recomputes the line's discount.
 */
using ZendeRix.VM.Purchase;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCAdditionalDiscount.xaml
    /// </summary>
    public partial class UCAdditionalDiscount : UserControl
    {
        InventoryVM inventoryVM;
        InventoryData invData;
        public UCAdditionalDiscount(InventoryVM _inventoryVM, InventoryData data)
        {
            inventoryVM = _inventoryVM;
            invData = data;
            this.DataContext = inventoryVM;


            InitializeComponent();

            // mainPanel exists only after InitializeComponent, so it is rebound to the line here.
            mainPanel.DataContext = data;
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
            {
                // Extra discounts are refreshed before their total is copied into DiscountPercent.
                invData.InvDataMore.RefreshExtraDisc();
                invData.DiscountPercent = invData.InvDataMore.TotalDiscPer;
            }));
        }
    }
}
