/*
 * Dialog bound to an invoice to show its UPI QR view; unloading the dialog runs the invoice's UPI
 * QR cancel command.
 */
using System.Windows.Controls;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.Sales;

public partial class UC_UpiQrDialog : UserControl
{
    private readonly InvoiceMainDatas _inv;

    public UC_UpiQrDialog(InvoiceMainDatas inv)
    {
        InitializeComponent();
        _inv = inv;
        DataContext = inv;
		Unloaded += (_, _) => {
			// Any exception from the cancel command is caught and dropped, so unloading does not
			// throw.
			try { _inv?.CancelUpiQrBtn?.Execute(null); } catch { }
		};
    }
}
