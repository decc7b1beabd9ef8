/*
 * Builds UC_EstimateSaveVM from the invoice data and token source and uses it as DataContext, so
 * the behaviour lives in that view model.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Net.Mail;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;


namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// Interaction logic for UC_EstimateSave.xaml
    /// </summary>
    public partial class UC_EstimateSave : UserControl
    {
        public UC_EstimateSave(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            var vm = new ZendeRix.VM.Sales.UC_EstimateSaveVM(_InvoiceDtx, _cancellationTokenSource);
            DataContext = vm;
            InitializeComponent();
            // Detach runs each time the control is unloaded from the visual tree.
            this.Unloaded += (_, _) => vm.Detach();
        }
    }
}
