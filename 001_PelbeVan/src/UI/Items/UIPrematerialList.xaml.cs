/*
 * Code-behind for a WPF user control whose constructor builds its XAML layout and which declares
 * the edit and delete click handlers the markup wires to pre-material items.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UIPrematerialList.xaml
    /// </summary>
    public partial class UIPrematerialList : UserControl
    {
        public UIPrematerialList()
        {
            InitializeComponent();
        }

        private void EditPreprdItem_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void DeltPreproItem_Click(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
