/*
 * Code-behind for a minimal invoice line view; its only work is loading its XAML.
 */
using ZendeRix.Models.SalesModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Sales
{
    public partial class UCInvoiceItemsMinimal : UserControl
    {
        public UCInvoiceItemsMinimal()
        {
            InitializeComponent();
        }
    }
}
