/*
 * Code-behind for an inventory variant value control that only loads its XAML and adds no logic of
 * its own.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.VM.Purchase;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCInventoryVariantValues.xaml
    /// </summary>
    public partial class UCInventoryVariantValues : UserControl
    {
        public UCInventoryVariantValues()
        {
            InitializeComponent();
           
        }

       
    }
}
