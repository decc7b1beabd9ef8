/*
 * Keyboard handling for an address-picking control bound to an InvoiceMainDatas. Down in the
 * search box moves focus into AddOnList and selects its first entry. Enter there puts a
 * ShallowCopy of the chosen ShipingDetails on the invoice's shipment, shows its name in the search
 * text and hides the list. Up presses at the top of the list are counted in a shared field.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelbeVan.UI.Sales {
public partial class UC_ShippingDetails : System.Windows.Controls.UserControl {
        /// <summary>
        /// Counts consecutive Up key releases while the first list item is selected; it is reset
        /// only when it reaches 2.
        /// </summary>
        int upPressesAtTop = 0;
        public UC_ShippingDetails()
        {
            InitializeComponent();
        }
        private void NextTab(object sender, KeyEventArgs e) { PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e); }
        private void SearchAddons_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down) { AddOnList.Focus(); AddOnList.SelectedIndex = 0; }
        }
        private void AddOnList_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The DataContext is assumed to be an InvoiceMainDatas; the selection check only
                // guards against no ShipingDetails being selected.
                if (AddOnList.SelectedItem as ShipingDetails != null)
                {
                    (DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).Shipmentx.Addr = (AddOnList.SelectedItem as ShipingDetails).ShallowCopy();
                    (DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).Customerx.mores.cusmores.SearchAddons = (DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).Shipmentx.Addr.name;
                    (DataContext as ZendeRix.Models.SalesModel.InvoiceMainDatas).Customerx.mores.cusmores.ShownAddonsList = false;
                }
                // Enter is finished here whether or not anything was picked, so it never reaches
                // the Up logic.
                return;
            }
            if (e.Key == Key.Up)
            {
                if (AddOnList.SelectedIndex == 0)
                {
                    upPressesAtTop++;
                    // Example: the first Up at index 0 makes the count 1, the second makes it 2,
                    // refocuses the list and resets to 0.
                    if (upPressesAtTop == 2)
                    {
                        AddOnList.Focus();
                        upPressesAtTop = 0;
                    }
                }
            }
        }
    }
}
