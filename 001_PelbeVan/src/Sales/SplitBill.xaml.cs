using System;
using System.Linq;
using System.Threading;
using System.Windows;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace PelbeVan.Sales
{
    /// <summary>
    /// Splits a bill into several bills: the units ticked on the bill's lines move to a new bill
    /// (UCRest_SplitOrderVM), "Back" returns a line, and Save writes every new bill in the bill's
    /// own mode, what is left staying on the bill (PelbeVanInvoiceHelper.SaveSplitBills; restaurant
    /// orders through the order split). The split works on a copy of the bill, so closing without
    /// saving leaves the bill as it was.
    /// </summary>
    public partial class SplitBill : Window
    {
        private readonly InvoiceMainDatas _invoice;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public UCRest_SplitOrderVM VM { get; }

        public SplitBill(InvoiceMainDatas invoice)
        {
            _invoice = invoice ?? new InvoiceMainDatas();
            // The same work copy the restaurant split starts from (PelbeVanInvoiceHelper.ShowSplitWindow).
            _invoice.VM.tempMainData = _invoice.DeepCopy();
            _invoice.VM.tempMainData.ClearSplitOrders();
            foreach (var line in _invoice.VM.tempMainData.Data)
                line.Reload_qtySplit();

            VM = new UCRest_SplitOrderVM(_invoice, _cts);
            InitializeComponent();
            DataContext = VM;
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
                Owner = Application.Current.MainWindow;
            Closed += (_, _) => _cts.Dispose();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            var work = _invoice.VM.tempMainData;
            if (work.SplitOrders.Count == 0 || !work.SplitOrders.SelectMany(x => x.Data).Any())
            {
                MessageBox2.GetService().ShowN("Move some items to a new bill first.", "Split bill", 2);
                return;
            }
            btnSave.IsEnabled = false;
            try
            {
                if (await PelbeVanInvoiceHelper.SaveSplitBills(_invoice))
                    Close();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Split bill");
            }
            finally
            {
                btnSave.IsEnabled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
