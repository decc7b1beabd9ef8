/*
 * Message-sending window that passes the mobile number, message text and optional invoice data
 * straight to its view model.
 */
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;

namespace PelbeVan.Utilities
{
    public partial class WhatsAppSend : Wpf.Ui.Controls.FluentWindow
    {
        public WhatsAppSend(string mob = "", string msg = "", InvoiceMainDatas InvoiceDtx = null)
        {
            DataContext = new WhatsAppSendVM(mob, msg, InvoiceDtx);
            InitializeComponent();
        }
    }
}
