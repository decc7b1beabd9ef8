using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// The price of an item sold at no set price: typed without tax or with tax (the other is
    /// worked out from the line's tax and cess), or the line marked free of charge. OK hands the
    /// price without tax back in UpdatedPrice; closing otherwise leaves it NaN (no price).
    /// </summary>
    public partial class ZeroPrice : UserControl
    {
        private readonly InvoiceData _line;
        private bool _syncing;

        public ZeroPrice(InvoiceData invoiceData)
        {
            _line = invoiceData;
            InitializeComponent();
            tbItem.Text = _line.Name;
            tbPriceInc.Text = "Price (with " + _line.TotalTaxPercent.ToString("0.##", CultureInfo.CurrentCulture) + "% tax)";
            chkFoc.IsChecked = _line.moreDetails.foc;
            Loaded += (_, _) => txtPrice.Focus();
        }

        private static double Read(TextBox box)
            => double.TryParse(box.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var v) ? v : 0;

        private void txtPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncing || txtPriceInc == null) return;
            _syncing = true;
            _line.ZeroPrice = Read(txtPrice);
            _line.ZeroPriceInc = ZendeRixHelper.TaxCalc(_line.ZeroPrice, _line.TotalTaxPercent);
            txtPriceInc.Text = _line.ZeroPriceInc.ToString("0.####", CultureInfo.CurrentCulture);
            _syncing = false;
        }

        private void txtPriceInc_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncing || txtPrice == null) return;
            _syncing = true;
            _line.ZeroPriceInc = Read(txtPriceInc);
            _line.ZeroPrice = ZendeRixHelper.ReverseCalc(_line.ZeroPriceInc, _line.TotalTaxPercent);
            txtPrice.Text = _line.ZeroPrice.ToString("0.####", CultureInfo.CurrentCulture);
            _syncing = false;
        }

        private void Box_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { Ok_Click(sender, e); e.Handled = true; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            _line.moreDetails.foc = chkFoc.IsChecked == true;
            _line.UpdatedPrice = _line.moreDetails.foc ? 0 : _line.ZeroPrice;
            Window.GetWindow(this)?.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _line.UpdatedPrice = double.NaN;
            Window.GetWindow(this)?.Close();
        }
    }
}
