using ZendeRix.VM.Sales;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// The sales desk's invoice search over BtnInvoiceSearchVM: by invoice number (opens its
    /// preview), by date range (opens the sales report for it) or by job card. The modes offered
    /// follow the user's rights, as the view model sets them. Close ends the dialog and cancels the
    /// caller's token source.
    /// </summary>
    public partial class UCInvoiceSearchDialog : UserControl
    {
        private readonly CancellationTokenSource _cancellationTokenSource;

        public UCInvoiceSearchDialog(CancellationTokenSource _cancellationTokenSource)
        {
            this._cancellationTokenSource = _cancellationTokenSource;
            DataContext = new BtnInvoiceSearchVM();
            InitializeComponent();
            Loaded += (_, _) => txtInvoiceNo.Focus();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
            Window.GetWindow(this)?.Close();
        }
    }
}
