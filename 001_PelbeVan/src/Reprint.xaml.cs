using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ZendeRix.Models;
using ZendeRix.VM.Sales;

namespace PelbeVan
{
    /// <summary>
    /// Reprints bills: the day's bills (or the ones a report hands over) with search, reprint of
    /// the selected bill, fast reprint and bulk print on a chosen printer and bill format.
    /// </summary>
    public partial class Reprint : Window
    {
        private readonly ReprintVM VM = new ReprintVM();

        /// <summary>The day's bills, printed in <paramref name="form"/> unless another format is picked.</summary>
        public Reprint(string form)
        {
            VM.PrintForm = form ?? "";
            DataContext = VM;
            InitializeComponent();
            Loaded += (_, _) => VM.SearchBtn.Execute(null);
            Closed += (_, _) => VM.Dispose();
        }

        /// <summary>The bills a report selected, for bulk reprint.</summary>
        public Reprint(string form, IEnumerable<InvoiceReportSingle> invoices)
        {
            VM.PrintForm = form ?? "";
            VM.LoadFromInvoiceReport(invoices ?? new List<InvoiceReportSingle>());
            DataContext = VM;
            InitializeComponent();
            Closed += (_, _) => VM.Dispose();
        }

        private void dgReprint_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (VM.ReprintSingle != null)
                VM.InvdoubleBtn.Execute(VM.ReprintSingle);
        }
    }
}
