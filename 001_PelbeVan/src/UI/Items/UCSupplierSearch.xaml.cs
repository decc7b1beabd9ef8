/*
 * Code-behind for a supplier search control that only loads its XAML and adds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UCSupplierSearch.xaml
    /// </summary>
    public partial class UCSupplierSearch : UserControl
    {
        public UCSupplierSearch()
        {
            InitializeComponent();
        }


    }
}
