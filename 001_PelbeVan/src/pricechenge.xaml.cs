/*
 * Edits one bill line's price through two boxes that never talk to each other directly: typing in
 * either writes that figure into the InvoiceData, then reads the other figure back from the line
 * and shows it. The line object is changed live on every keystroke, so the price held at opening
 * is the only way back. OK finalises the line and asks the invoice to recompute before closing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Models.SalesModel;

namespace PelbeVan
{
    /// <summary>
    /// The price of one bill line: typed without tax or with tax (the other follows from the
    /// line's tax and cess). OK keeps the new price as the line's manual selling price; Cancel or
    /// closing puts the old price back. The callers recalculate the bill once it closes.
    /// </summary>
    public partial class pricechenge : Window
    {
        private readonly InvoiceData _line;
        private readonly InvoiceMainDatas _invoice;
        /// <summary>
        /// Captured before any edit, because every keystroke already overwrites _line.price.
        /// </summary>
        private readonly double _origPrice;
        /// <summary>
        /// True while code, not the user, is setting a box's text, so the two TextChanged handlers
        /// do not keep triggering each other.
        /// </summary>
        private bool _syncing;
        private bool _accepted;

        public pricechenge(InvoiceData line, InvoiceMainDatas invoice)
        {
            _line = line ?? new InvoiceData();
            _invoice = invoice;
            _origPrice = _line.price;
            InitializeComponent();
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
                Owner = Application.Current.MainWindow;
            tbItem.Text = _line.Name;
            tbPriceInc.Text = "Price (with " + _line.TotalTaxPercent.ToString("0.##", CultureInfo.CurrentCulture) + "% tax)";
            // The initial fill runs under _syncing so showing the current figures does not write
            // them back into the line.
            _syncing = true;
            txtPrice.Text = _line.price.ToString("0.####", CultureInfo.CurrentCulture);
            txtPriceInc.Text = _line.PriceincTax.ToString("0.####", CultureInfo.CurrentCulture);
            _syncing = false;
            ShowTotal();
            Loaded += (_, _) => { txtPrice.Focus(); txtPrice.SelectAll(); };
            // Closing runs for OK, Cancel and the title-bar close alike, so _accepted alone
            // decides whether the edited price stays.
            Closing += (_, _) => { if (!_accepted) _line.price = _origPrice; };
        }

        /// <summary>
        /// Empty or unparsable text reads as 0, so clearing a box sets the price to 0 rather than
        /// keeping the old one.
        /// </summary>
        private static double Read(TextBox box)
            => double.TryParse(box.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var v) ? v : 0;

        private void ShowTotal()
        {
            if (tbTotal == null) return;
            tbTotal.Text = "Qty " + _line.qty.ToString("0.###", CultureInfo.CurrentCulture)
                + "   Line total " + _line.total.ToString("0.00", CultureInfo.CurrentCulture);
        }

        private void txtPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null check covers TextChanged firing while InitializeComponent is still creating
            // the other box.
            if (_syncing || txtPriceInc == null) return;
            _syncing = true;
            _line.price = Read(txtPrice);
            txtPriceInc.Text = _line.PriceincTax.ToString("0.####", CultureInfo.CurrentCulture);
            _syncing = false;
            ShowTotal();
        }

        private void txtPriceInc_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_syncing || txtPrice == null) return;
            _syncing = true;
            // The line works out the without-tax price from the with-tax figure; that result is
            // what the other box shows.
            _line.PriceincTax = Read(txtPriceInc);
            txtPrice.Text = _line.price.ToString("0.####", CultureInfo.CurrentCulture);
            _syncing = false;
            ShowTotal();
        }

        private void Box_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in either box acts as OK.
            if (e.Key == Key.Enter) { Ok_Click(sender, e); e.Handled = true; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Only a negative price is refused; 0 is accepted.
            if (_line.price < 0)
            {
                MessageBox1.ShowN("The price cannot be negative.", "Change price", 2);
                return;
            }
            // Set before Close so the Closing handler keeps the new price.
            _accepted = true;
            _line.moreDetails.ManualSellingPrice = true;
            _line.moreDetails.ManualPriceincTax = _line.PriceincTax;
            _line.OnPriceWithoutTaxChange();
            // With no invoice, only the line itself is updated.
            _invoice?.inputchenge();
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
