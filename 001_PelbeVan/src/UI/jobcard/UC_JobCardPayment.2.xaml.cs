/*
 * Payment panel that takes an invoice and makes it the DataContext before the XAML loads, so
 * bindings resolve against that invoice.
 */
using ZendeRix.Models.SalesModel;
using System.Windows.Controls;

namespace PelbeVan.UI.jobcard;

public partial class UC_JobCardPayment	: UserControl
{
	private InvoiceMainDatas InvoiceDtx;
	public UC_JobCardPayment(InvoiceMainDatas _InvoiceDtx)
	{
		InvoiceDtx = _InvoiceDtx;
		DataContext = InvoiceDtx;
		InitializeComponent();
	}
}
