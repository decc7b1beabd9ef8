using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UC_Miscellaneous.xaml
    /// </summary>
    public partial class UC_Miscellaneous : UserControl
    {
        public UC_Miscellaneous()
        {
            InitializeComponent();
            // The bill-entry field starts with the user text from settings; the agent list loads
            // after, without being awaited.
            billeid.Text = SettingsModel._PelbevanSet.usertxt;
            agentload();
        }
        private void NextTab(object sender, KeyEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        public async void agentload()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            SalesManCombo.ItemsSource = PelbevanPref._hrmModel.staffAgents;
            SalesManCombo.Items.Refresh();
            if (ZendeRix.cs.InvoiceStatic._CurrentInvoice != null)
            {
                // The current invoice's Agent is selected when set, else the booking agent when set;
                // otherwise the selection is cleared with an empty string.
                SalesManCombo.SelectedValue = !string.IsNullOrEmpty(ZendeRix.cs.InvoiceStatic._CurrentInvoice.Agent) ? ZendeRix.cs.InvoiceStatic._CurrentInvoice.Agent : !string.IsNullOrEmpty(ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.BookingAgent) ? ZendeRix.cs.InvoiceStatic._CurrentInvoice.Orderx.BookingAgent : "";
            }
        }
    }
}
