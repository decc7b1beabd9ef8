/*
 * Code-behind for the sales return control, which loads its XAML layout in the constructor and
 * does no other work of its own.
 */
using PelbeVan.cs;
using ZendeRix.VM;
using ZendeRix.Models;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Sales;

namespace PelbeVan.ViewModel.SALES.Sale
{
    /// <summary>
    /// Interaction logic for SalesReturnVm.xaml
    /// </summary>
    public partial class SalesReturnVm : UserControl
    {
        public SalesReturnVm()
        {
            InitializeComponent();  
        }

        private void SavePrintBtn_Click(object sender, RoutedEventArgs e)
        {
        }
    }
    
}
