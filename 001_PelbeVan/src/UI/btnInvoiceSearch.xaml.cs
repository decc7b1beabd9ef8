/*
 * Hosts an invoice search control: it creates its own view model and gives it two focus callbacks,
 * one for the invoice list and one for the list inside the nested jobcard control.
 */
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Sales;

namespace PelbeVan.UI
{
    /// <summary>
    /// Interaction logic for btnInvoiceSearch.xaml
    /// </summary>
    public partial class btnInvoiceSearch : UserControl
    {
        public BtnInvoiceSearchVM VM;
        public btnInvoiceSearch()
        {
            InitializeComponent();
            DataContext = VM = new();
            VM.InvoiceListFocus = new(()=> invlist.Focus()); 
            VM.jobcardSearchFocus = new(()=> jobacardw.invlist.Focus());   
        }
    }
}
