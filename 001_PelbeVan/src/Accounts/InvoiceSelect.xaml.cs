using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Lists the open invoices of a CreditInvModel (outstanding balance in GTotal) for ticking:
    /// a ticked row settles PaidAmnt (the whole balance unless typed otherwise). The caller reads
    /// the ticks and amounts after the dialog closes (CalcSum); Cancel clears the ticks so nothing
    /// is applied. Callers: JournalEntries' Refer button (isJournal) and the expense entry's
    /// reference picker (PelbeVanFinanceHelper.ExpenceRefSelect).
    /// </summary>
    public partial class InvoiceSelect : Window
    {
        private readonly CreditInvModel _model;

        public InvoiceSelect(CreditInvModel model, bool isJournal = false)
        {
            _model = model ?? new CreditInvModel();
            InitializeComponent();
            tbHead.Text = (isJournal ? "Journal reference: " : "Bill reference: ")
                + (string.IsNullOrEmpty(_model.type) ? "Invoices" : _model.type + " invoices");
            gridInvoices.ItemsSource = _model.Data;
            ShowTotal();
        }

        private void Chk_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CreditInvoices row)
            {
                if (row.chk && row.PaidAmnt <= 0) row.PaidAmnt = row.GTotal;
                else if (!row.chk) row.PaidAmnt = 0;
                RefreshRows();
            }
            ShowTotal();
        }

        private void gridInvoices_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // The typed amount is in the row once the edit has been committed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (e.Row.Item is CreditInvoices row && row.PaidAmnt > 0) row.chk = true;
                RefreshRows();
                ShowTotal();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>CreditInvoices raises no change events: the rows are redrawn once no edit is open.</summary>
        private void RefreshRows()
        {
            gridInvoices.CommitEdit(DataGridEditingUnit.Row, true);
            gridInvoices.Items.Refresh();
        }

        private void ShowTotal()
        {
            _model.CalcSum();
            tbTotal.Text = "Total: " + _model.PaidTotal.ToString("N2");
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            gridInvoices.CommitEdit(DataGridEditingUnit.Row, true);
            _model.CalcSum();
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _model.Data)
            {
                row.chk = false;
                row.PaidAmnt = 0;
            }
            _model.CalcSum();
            DialogResult = false;
        }
    }
}
