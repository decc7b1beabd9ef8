/*
 * Code-behind that keeps one DeadStockDatas object and makes it the DataContext on load. Each
 * button click calls its DeadStocks method without awaiting, so the UI thread waits until it
 * returns.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.VM;
using static ZendeRix.VM.DeadStockModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for DeadStockReport.xaml
    /// </summary>
    public partial class DeadStockReport : UserControl
    {
        DeadStockDatas StockDatas = new DeadStockDatas();
        public DeadStockReport()
        {
            InitializeComponent();
        }

        private void Button_Click_167(object sender, RoutedEventArgs e)
        {
            StockDatas.DeadStocks();
        }



        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = StockDatas;
        }
    }
}
