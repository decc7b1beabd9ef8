/*
 * Each time the page loads, it asks its UpiReceiptsReportVM to load data; any other DataContext
 * type means nothing is loaded.
 */
using ZendeRix.VM.Sales;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.ViewModel;

namespace PelbeVan.Pages.Sales
{
    public partial class UpiReceiptsReport : Page
    {
        public UpiReceiptsReport()
        {
            InitializeComponent();

            this.Loaded += async (_, _) =>
            {
                if (this.DataContext is UpiReceiptsReportVM vm)
                {
                    await vm.LoadData();
                }
            };
        }
    }
}
