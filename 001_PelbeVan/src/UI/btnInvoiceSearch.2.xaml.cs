/*
 * Code-behind that creates a BtnInvoiceSearchVM, binds the control to it and hands the view model
 * callbacks that move keyboard focus to list controls.
 */
using ZendeRix.VM.Sales;
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public partial class btnInvoiceSearch : UserControl
    {
        public BtnInvoiceSearchVM VM;
        public btnInvoiceSearch()
        {
            InitializeComponent();
            DataContext = VM = new BtnInvoiceSearchVM();

            VM.InvoiceListFocus = new System.Action(() =>
            {
                invlist.Focus();
            });

            // The target is the invlist inside the jobacardw element, not this control's own
            // invlist.
            VM.jobcardSearchFocus = new System.Action(() =>
            {
                jobacardw.invlist.Focus();
            });

        }

    }
}
