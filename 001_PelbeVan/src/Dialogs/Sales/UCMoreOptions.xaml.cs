/*
 * Shows more-options settings for an invoice through UCMoreOptionsVM, which closes the hosting
 * window by calling CloseFn, assigned after InitializeComponent.
 */
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// Interaction logic for UCMoreOptions.xaml
    /// </summary>
    public partial class UCMoreOptions : UserControl
    {
        public UCMoreOptions(InvoiceMainDatas _InvoiceDtx)
        {
            this.DataContext = new UCMoreOptionsVM(_InvoiceDtx);
            InitializeComponent();
            (this.DataContext as UCMoreOptionsVM).CloseFn = () => CloseTheWindow();
        }


        /// <summary>
        /// Returns quietly when no hosting window exists.
        /// </summary>
        private void CloseTheWindow()
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                window.Close();
            }


        }
    }
}
