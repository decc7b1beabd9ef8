/*
 * The settings panel sets the passed InventoryVM as its DataContext before InitializeComponent, so
 * its XAML bindings read from that view model; the panel has no further code.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventorySettings.xaml
    /// </summary>
    public partial class UCInventorySettings : UserControl
    {
        public UCInventorySettings(InventoryVM _inventoryVM)
        {
            this.DataContext = _inventoryVM;
            InitializeComponent();
        }
    }
}
