/*
 * Shows a UPI QR dialog bound to an invoice and runs the invoice's cancel-QR command when the
 * control unloads.
 */
using ZendeRix.Models.SalesModel;
using System.Windows.Controls;

namespace PelbeVan.UI.Sales;

public partial class UC_UpiQrDialog
{
	private readonly InvoiceMainDatas _inv;

	public UC_UpiQrDialog(InvoiceMainDatas inv)
	{
		InitializeComponent();
		_inv = inv;
		DataContext = inv;
		Unloaded += (_, _) =>
		{
			// A null invoice or command is skipped, and errors are swallowed so teardown cannot
			// throw.
			try { _inv?.CancelUpiQrBtn?.Execute(null); } catch { }
		};
	}
}
