/*
 * Window that passes the optional mobile number, message and invoice data straight to a new
 * WhatsAppSendVM and binds to it before loading its markup.
 */
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Windows;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for WhatsAppSend.xaml
    /// </summary>
    public partial class WhatsAppSend : Wpf.Ui.Controls.FluentWindow
    {
        public WhatsAppSend(string mob = "", string msg = "", InvoiceMainDatas InvoiceDtx = null)
        {
            DataContext = new WhatsAppSendVM(mob,msg,InvoiceDtx);
            InitializeComponent();          
        }
    }
}
