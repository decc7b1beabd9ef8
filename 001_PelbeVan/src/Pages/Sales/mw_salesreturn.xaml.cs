/*
 * Code-behind for a WPF page that asks an InvoiceMainDatas view model to prepare the sales return
 * view. It does this both when that view model becomes the data context and when the page loads.
 * It also enables the return date picker only if the shared access limits allow changing invoice
 * dates.
 */
using ClosedXML.Excel;
using Microsoft.VisualBasic;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.ComponentModel.Design;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.Pages.Sales
{
    /// <summary>
    /// Interaction logic for MW_SalesReturn.xaml
    /// </summary>
    public partial class MW_SalesReturn : Page
    {
        public MW_SalesReturn()
        {
            InitializeComponent();
            // Because of this subscription, a data context assigned after construction still
            // triggers preparation.
            DataContextChanged += MW_SalesReturn_DataContextChanged;
        }
        private void MW_SalesReturn_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null data context, or one of any other type, is ignored.
            if (e.NewValue is InvoiceMainDatas vm)
            {
                vm.PrepareSalesReturnWindow();
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Cashierpower();
            if (this.DataContext is InvoiceMainDatas vm)
            {
                vm.PrepareSalesReturnWindow();
            }
            
        }
        public void Cashierpower()
        {
            // With the flag false, the return date stays locked.
            dtReturnDate.IsEnabled = PelbevanPref._accessLimit.sales.invDateChange ? true : false;
        }
    }
}
