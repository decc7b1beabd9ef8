/*
 * Code-behind for a compact invoice line view; it only loads its XAML and has no handlers of its
 * own.
 */
using ZendeRix.Models.SalesModel;
using ZendeRix.UI;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// Interaction logic for UCInvoiceItemsMinimal.xaml
    /// </summary>
    public partial class UCInvoiceItemsMinimal : UserControl
    {
        public UCInvoiceItemsMinimal()
        {
            InitializeComponent();
        }
    }
}
