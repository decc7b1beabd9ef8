using System.Windows;
using ZendeRix.VM;

namespace PelbeVan.Sales
{
    /// <summary>
    /// The VAT return preview of the sales tax report (VAT button): the sales, returns,
    /// purchases and expense input VAT that SalesTaxReportVM gathered for its period in SalesVat,
    /// and the net VAT; Print sends the same figures to the bill printer (VatViewInPDFCommand).
    /// </summary>
    public partial class SalesVatPreview : Window
    {
        public SalesVatPreview(SalesTaxReportVM VM)
        {
            InitializeComponent();
            DataContext = VM;
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
                Owner = Application.Current.MainWindow;
            if (VM?.searchmodel != null)
                tbPeriod.Text = VM.searchmodel.DateFrom.ToString("dd/MM/yyyy") + " - " + VM.searchmodel.DateTo.ToString("dd/MM/yyyy");
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
