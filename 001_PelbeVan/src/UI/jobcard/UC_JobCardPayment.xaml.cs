/*
 * Shows payment details for a job card by making the given invoice data the DataContext before the
 * XAML loads, so its bindings resolve against it.
 */
using ZendeRix.Models;
using System.Windows.Controls;

using SalesModel = ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.jobcard
{
    public partial class UC_JobCardPayment : UserControl
    {
        SalesModel.InvoiceMainDatas InvoiceDtx;
        public UC_JobCardPayment(SalesModel.InvoiceMainDatas _InvoiceDtx)
        {
            InvoiceDtx = _InvoiceDtx;
            DataContext = InvoiceDtx;
            InitializeComponent();
        }

    }
}
