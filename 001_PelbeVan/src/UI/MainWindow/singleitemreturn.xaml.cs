/*
 * Drives one row in a return list. It works like the sale row but uses the shared
 * InvoiceStatic._CurrentInvoice instead of a Tag, so that invoice must exist before plus, minus or
 * delete run. Plus on a return row is capped at the line's maxSale. Minus below 1 and delete both
 * ask for confirmation, then move the line out of Data through AddDataTemp with its full sold
 * quantity restored. Text box changes reach the row through inputchenge1, and inputchenge
 * recalculates the invoice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;
using System.Linq;

using ZendeRix.VM;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for SingleItemReturn.xaml
    /// </summary>
    public partial class SingleItemReturn : UserControl
    {
        public SingleItemReturn()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Minus reads the quantity from the text box rather than the model and writes the lower
        /// value back to the text box instead of to qty.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var _curqty = ZendeRixHelper.ToDouble(qtyx.Text);
            // A value of 1 or less, such as the text "1", goes to the delete confirmation instead
            // of reaching 0.
            if (_curqty - 1 <= 0)
            {
                deleteitem();
            }
            else
            {
                qtyx.Text = (_curqty - 1).ToString();

                qtyx.Focus();

                minbtn.Focus();
            }


            InvoiceStatic._CurrentInvoice.inputchenge();
        }

        /// <summary>
        /// Plus. A return row may not pass maxSale: with maxSale 3 and text "3", 4 &gt; 3 shows a
        /// warning and resets the text to 3. Otherwise qty rises by 1.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as InvoiceData).isReturn == true)
            {
                if (ZendeRixHelper.ToDouble(qtyx.Text) + 1 > (this.DataContext as InvoiceData).maxSale)
                {
                    cs.MessageBox1.ShowN(@"You cannot return more than sales!", "Max sales reached", 2);
                    qtyx.Text = (this.DataContext as InvoiceData).maxSale.ToString();
                }
                else
                {

                    (this.DataContext as InvoiceData).qty += 1;

                    qtyx.Focus();
                    addbtn.Focus();
                    InvoiceStatic._CurrentInvoice.inputchenge();
                }
            }
            else
            {

                (this.DataContext as InvoiceData).qty += 1;

                qtyx.Focus();
                addbtn.Focus();
                InvoiceStatic._CurrentInvoice.inputchenge();
            }
        }
        /// <summary>
        /// Return rows keep plus, minus and delete hidden and the quantity box disabled.
        /// </summary>
        private void bg_GotFocus(object sender, RoutedEventArgs e)
        {
            addbtn.Visibility = Visibility.Visible;
            minbtn.Visibility = Visibility.Visible;
            delbtn.Visibility = Visibility.Visible;



            if ((this.DataContext as InvoiceData).isReturn == true)
            {
                addbtn.Visibility = Visibility.Collapsed;
                minbtn.Visibility = Visibility.Collapsed;
                delbtn.Visibility = Visibility.Collapsed;

                qtyx.IsEnabled = false;

            }
        }

        private void bg_LostFocus(object sender, RoutedEventArgs e)
        {
            addbtn.Visibility = Visibility.Collapsed;
            minbtn.Visibility = Visibility.Collapsed;
        }
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Typed text is blocked when it contains anything but digits and '.', because
            // IsTextNumeric returns true for such text.
            e.Handled = IsTextNumeric(e.Text);
        }

        private static bool IsTextNumeric(string str)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9.]");
            return reg.IsMatch(str);
        }

        private void delbtn_Click(object sender, RoutedEventArgs e)
        {
            deleteitem();


        }

        /// <summary>
        /// On OK the line becomes a return with NUE "Edit" and qty set back to maxSale. No
        /// exception handler wraps this, and Single below expects exactly one row with this uniqid.
        /// </summary>
        private async void deleteitem()
        {
            var _result = await cs.MessageBox1.ShowMD($"About to delete '{(this.DataContext as InvoiceData).Name}' x {(this.DataContext as InvoiceData).qty.ToString()}.\n\nProceed?", "Confirm Delete", ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.Warning);

            if (_result == ZendeRix.Constants.MessageBoxResult.OK)
            {
                var _inv = (this.DataContext as InvoiceData);
                _inv.isReturn = true;
                _inv.NUE = "Edit";
                _inv.qty = _inv.maxSale;
                // The copy is handed to AddDataTemp before the row is removed from Data, so its
                // values outlive the removal.
                InvoiceStatic._CurrentInvoice.AddDataTemp(_inv.ShallowCopy());
                InvoiceStatic._CurrentInvoice.RemoveData(InvoiceStatic._CurrentInvoice.Data.Single(s => s.uniqid == (this.DataContext as InvoiceData).uniqid), true);
            }
            else
            {
                return;
            }
        }

        private void rtnbtn_Click(object sender, RoutedEventArgs e)
        {

        }

        private void qtyx_TextChanged(object sender, TextChangedEventArgs e)
        {
            (this.DataContext as InvoiceData).inputchenge1(ZendeRixHelper.ToDouble(qtyx.Text));
        }

        /// <summary>
        /// Uses the same tint as the sale row for NUE "edit" in any case; return rows lose plus,
        /// minus, delete and quantity editing.
        /// </summary>
        private void UcMain_Loaded(object sender, RoutedEventArgs e)
        {
            if ((this.DataContext as InvoiceData).NUE.ToLower() == "edit")
            {
                bg.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFDE2E2");
            }
            else
            {
                bg.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFFFF");
            }




            if ((this.DataContext as InvoiceData).isReturn == true)
            {
                addbtn.Visibility = Visibility.Collapsed;
                minbtn.Visibility = Visibility.Collapsed;
                delbtn.Visibility = Visibility.Collapsed;

                qtyx.IsEnabled = false;

            }
        }

        private void bg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }
        /// <summary>
        /// Skipped while no current invoice exists; otherwise it updates the row and recalculates
        /// the invoice.
        /// </summary>
        private void qtyx_TextChanged_1(object sender, TextChangedEventArgs e)
        {

            if (InvoiceStatic._CurrentInvoice != null)
            {
                (this.DataContext as InvoiceData).inputchenge1(ZendeRixHelper.ToDouble(qtyx.Text));
                InvoiceStatic._CurrentInvoice.inputchenge();
            }


        }
    }
}
