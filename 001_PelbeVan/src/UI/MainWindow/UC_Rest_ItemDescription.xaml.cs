/*
 * Handles the Done and Cancel buttons of the current invoice's item more-details dialog. Both
 * clear the dialogMoreOptions and ShowItemMoreDetails flags. Done first calls AddData(true), while
 * Cancel first disposes _InvoiceData.
 */
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models.SalesModel;
using ZendeRix;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UC_Rest_ItemDescription.xaml
    /// </summary>
    public partial class UC_Rest_ItemDescription : UserControl
    {
        public UC_Rest_ItemDescription()
        {
            InitializeComponent();
        }

        #region ButtonEvents
        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            {
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.AddData(true);
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
                ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.ShowItemMoreDetails = false;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.InvoiceStatic._CurrentInvoice._InvoiceData.Dispose();
            ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.dialogMoreOptions = false;
            ZendeRix.cs.InvoiceStatic._CurrentInvoice.UI.ShowItemMoreDetails = false;
        }
        #endregion ButtonEvents

    }// End Class
}
