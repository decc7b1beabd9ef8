/*
 * Window built from an ItemdetailsKot item; it passes that item's uid to MultiItemsChild during
 * construction, right after its components are initialized.
 */
using System.Windows;
using System.Windows.Controls;
using MySql.Data.MySqlClient;
using System.Windows.Threading;
using ZendeRix.Models;
using ZendeRix.cs;

namespace PelbeVan.kot
{
    public partial class multiPrice : Window
    {
        public multiPrice(ItemdetailsKot itemdx)
        {
            InitializeComponent();
            MultiItemsChild(itemdx.uid);
        }
        public void MultiItems()
        {
        }
        public void MultiItemsChild(string uid)
        {
        }

        private void Window_LostFocus(object sender, RoutedEventArgs e)
        {
        }
    }

}
