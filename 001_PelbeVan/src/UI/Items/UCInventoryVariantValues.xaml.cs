/*
 * A user control whose constructor only loads its XAML layout; it adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    public partial class UCInventoryVariantValues : UserControl
    {
        public UCInventoryVariantValues()
        {
            InitializeComponent();
        }
    }
}
