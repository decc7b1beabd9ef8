/*
 * Sets the invoice as the DataContext. On load it fills the salesman combo with staff agents once
 * the employee list is fetched, then preselects the invoice's agent.
 */
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System.Windows.Controls;

namespace PelbeVan.UI.jobcard;

public partial class UC_AgentSelection : UserControl
{
	private InvoiceMainDatas InvoiceDtx;
	public UC_AgentSelection(InvoiceMainDatas _InvoiceDtx)
	{
		InvoiceDtx = _InvoiceDtx;
		DataContext = InvoiceDtx;
		InitializeComponent();
	}

	private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
	{
		// Not awaited, so the handler returns at once and the combo is filled later, when the
		// employee load completes.
		agentload();
	}
	public async Task agentload()
	{
		await PelbevanPref._hrmModel.LoadEmployeeList();
		SalesManCombo.ItemsSource = PelbevanPref._hrmModel.staffAgents;
		SalesManCombo.Items.Refresh();
		if (InvoiceDtx != null)
		{
			// Agent is selected when non-empty, else BookingAgent when non-empty; otherwise an empty
			// value is selected.
			SalesManCombo.SelectedValue = !string.IsNullOrEmpty(InvoiceDtx.Agent) ? InvoiceDtx.Agent : !string.IsNullOrEmpty(InvoiceDtx.Orderx.BookingAgent) ? InvoiceDtx.Orderx.BookingAgent : "";
		}
	}
}
