/*
 * Shows the given InvoiceData in a window and reports back whether the user ticked chkForceAdd.
 */
using ZendeRix.Models.SalesModel;
using System.Windows;
using Wpf.Ui.Controls;

namespace PelbeVan.Sales
{
    /// <summary>
    /// Interaction logic for IngredientStock.xaml
    /// </summary>
    public partial class IngredientStock : FluentWindow
    {
        public IngredientStock(InvoiceData _InvoiceData)
        {
            InitializeComponent();
            DataContext = _InvoiceData;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult takes the nullable IsChecked, so the caller's ShowDialog returns true
            // only when the box is ticked.
            this.DialogResult = chkForceAdd.IsChecked;
            this.Close();
        }
    }
}
