/*
 * A WPF dialog for changing the discounts on the rows of an InvoiceMainDatas, either for the whole
 * invoice or for one row at a time. Edits go straight into the shared rows, and RefreshModels
 * rewrites the grid and the total boxes from the model after each change. Every way of closing
 * passes through Window_Closing. That method runs add, which in whole-invoice mode turns what was
 * typed into per-row percentages through SetTotalDisc. Each percentage above the user's discount
 * limit is either capped or zeroed after a Yes/No prompt.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SettingsModel;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan
{
    /// <summary>
    /// Interaction logic for discount.xaml
    /// </summary>
    public partial class discount : Window
    {
        /// <summary>
        /// Shared with the caller: rows are changed in place, so the caller sees every discount set
        /// here.
        /// </summary>
        public InvoiceMainDatas _InvoiceDtx;
        /// <summary>
        /// Row being edited in the single-row panel, or null when none is loaded; written back to
        /// the real rows only on submit.
        /// </summary>
        InvoiceData? _SingleData;
        /// <summary>
        /// Total discount as it was when the dialog opened; SetTotalDisc adds it back so a typed
        /// total replaces the old discount rather than stacking on it.
        /// </summary>
        double discBefore = 0;
        double discBeforeExcl = 0;
        /// <summary>
        /// Chosen by the constructor: true shows only the invoice-wide panel, false only the
        /// single-row panel, and it also picks which branch add takes.
        /// </summary>
        bool _totalDisc = false;
        /// <summary>
        /// Set once add has finished after a prompt, so the Close that Window_Closing issues again
        /// is let through.
        /// </summary>
        bool _discApplied = false;
        public discount(InvoiceMainDatas invoiceMainDatas, bool totalDisc, string uniqueId = "")
        {
            InitializeComponent();
            _InvoiceDtx = invoiceMainDatas;
            // Taken before RefreshModels or any edit, so these hold the discount the invoice came
            // in with.
            discBefore = _InvoiceDtx.TotalDiscount;
            discBeforeExcl = _InvoiceDtx.DiscountAmtSumExcl;
            _totalDisc = totalDisc;
            tbTotalDiscount.Focus();
            RefreshModels();
            // A non-empty id opens that row in the single-row panel at once.
            if (!String.IsNullOrEmpty(uniqueId))
            {
                LoadEditSingle(uniqueId);
            }
            if (_totalDisc)
            {
                // Collapsing the other column to zero width hides it.
                grdMain.Width = 400;
                colSingle.Width = new GridLength(0);
            }
            else
            {
                colTotal.Width = new GridLength(0);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The visible content lives in the DialogHost, so it is opened only once the window
            // has loaded.
            dialogMain.IsOpen = true;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Called only from Window_Closing. It ends by setting e.Cancel to false, which lets that
        /// close go ahead.
        /// </summary>
        public async Task add(System.ComponentModel.CancelEventArgs e)
        {

            if (_totalDisc)
            {
                await SetTotalDisc();
            }
            else
            {
                // Single-row mode: each row over the limit is either capped at the limit (Yes) or
                // has both its percentage fields set to 0 (No).
                foreach (InvoiceData x in _InvoiceDtx.Data)
                {
                    if (x.disc > PelbevanPref._accessLimit.sales.discountLimit)
                    {
                        if (await MessageBox1.ShowMD("You have no permission to give discount of " + x.disc.ToString() + "% on this item.\nDo you want change item discount into " + PelbevanPref._accessLimit.sales.discountLimit.ToString() + "%?" +
                            "\nItem Name: " + x.Name + "\nUID: " + x.uid.ToString() + "\nPrice: " + x.price.ToString() + "\nDiscount: " + x.disc.ToString(),
                            "Discount Limit Exceeded", MessageBoxButton.YesNo, MessageBoxImage.Error, false) == MessageBoxResult.Yes)
                        {
                            x.disc = PelbevanPref._accessLimit.sales.discountLimit;
                        }
                        else
                        {
                            x.disc = 0;
                            x.discWTxP = 0;
                        }

                    }
                }
            }
            if (Owner != null)
            {
                Owner.Activate();
            }
            e.Cancel = false;
        }
        /// <summary>
        /// Three inputs are tried in order: the common percentage, then a changed discount amount,
        /// then a typed after-discount total. The first that applies sets the row percentages.
        /// </summary>
        public async Task SetTotalDisc()
        {
            if (_InvoiceDtx == null)
            {
                return;
            }
            // The percentage box is enabled only while every row shares one discount, so
            // discpertext then holds that common value.
            if (tbTotalDiscountP.IsEnabled == true)
            {
                String discpertext = "";
                if (_InvoiceDtx.Data.DistinctBy(x => x.disc).Count() == 1)
                {
                    discpertext = _InvoiceDtx.Data.FirstOrDefault().disc.ToString();
                }
                // A percentage that differs from the common one is applied to every row. At or
                // under the limit it is applied as typed. Over the limit, Yes caps all rows at the
                // limit and No leaves them unchanged; the amount boxes are then not looked at.
                if (discpertext != tbTotalDiscountP.Text)
                {
                    double discP = tbTotalDiscountP.Text.ToDouble();
                    if (discP > PelbevanPref._accessLimit.sales.discountLimit)
                    {

                        if (await MessageBox1.ShowMD("You have no permission to give discount of " + discP.ToString() + "%.\nDo you want change total discount into " + PelbevanPref._accessLimit.sales.discountLimit.ToString() + "%?", "Discount Limit Exceeded", MessageBoxButton.YesNo, MessageBoxImage.Error, false) == MessageBoxResult.Yes)
                        {
                            _InvoiceDtx.Data.All(x =>
                            {
                                x.disc = PelbevanPref._accessLimit.sales.discountLimit;
                                return true;
                            });
                        }
                    }
                    else
                    {
                        _InvoiceDtx.Data.All(x =>
                        {
                            x.disc = discP;
                            return true;
                        });
                    }
                    return;
                }

            };
            bool reverse = false;
            // Values are rounded to 4 places on both sides, which matches how RefreshModels writes
            // the boxes, so a box left untouched compares equal.
            double discTotal = Math.Round(tbTotalDiscount.Text.ToDouble(), 4);
            double discTotalBef = Math.Round(_InvoiceDtx.TotalDiscount, 4);
            double discTotalExcl = Math.Round(tbTotalDiscountExcl.Text.ToDouble(), 4);
            double discTotalBefExcl = Math.Round(_InvoiceDtx.DiscountAmtSumExcl, 4);
            if (discTotal != discTotalBef)
            {
                // Example: InvoiceTotalSum 1100, TaxAmtSum 100, discBefore 0, typed discount 50.
                // The target is 1100 - 100 - 50 + 0 = 950, and reverse makes the baseline 1000, so
                // the amount is measured against the total without tax.
                tbTotalAfterDiscount.Text = (_InvoiceDtx.InvoiceTotalSum - _InvoiceDtx.TaxAmtSum - discTotal + discBefore).ToString();
                reverse = true;
            }
            else if (discTotalBefExcl != discTotalExcl)
            {
                // Here the baseline stays the full InvoiceTotalSum. If neither amount changed,
                // tbTotalAfterDiscount keeps whatever the user typed there.
                tbTotalAfterDiscount.Text = (_InvoiceDtx.InvoiceTotalSum - discTotalExcl + discBeforeExcl).ToString();
                reverse = false;
            }
            double tottal = Math.Round(tbTotalAfterDiscount.Text.ToDouble(), 4);
            double tottalbef = Math.Round(_InvoiceDtx.InvoiceTotalSum, 4);
            if (reverse)
            {
                tottalbef = Math.Round((_InvoiceDtx.InvoiceTotalSum - _InvoiceDtx.TaxAmtSum), 4);
            }
            if (tottal != tottalbef)
            {
                // Example: baseline 200, target 180, difference 20, so 10 is added to each row's
                // own percentage. The result is not a replacement value.
                double xTDTotal = tottalbef - tottal;
                double _totalDiscP = 100 * xTDTotal / tottalbef;

                foreach (InvoiceData x in _InvoiceDtx.Data)
                {
                    x.disc = x.disc + _totalDiscP;
                    if (x.disc > PelbevanPref._accessLimit.sales.discountLimit)
                    {
                        // Over-limit rows are capped (Yes) or have disc set to 0 (No); here
                        // discWTxP is left as it was.
                        if (await MessageBox1.ShowMD("You have no permission to give discount of " + x.disc.ToString() + "% on this item.\nDo you want change item discount into " + PelbevanPref._accessLimit.sales.discountLimit.ToString() + "%?" +
                            "\r\n\nItem Name: " + x.Name + "\nUID: " + x.uid.ToString() + "\nPrice: " + x.price.ToString() + "\nDiscount: " + x.disc.ToString(),
                            "Discount Limit Exceeded", MessageBoxButton.YesNo, MessageBoxImage.Error, false) == MessageBoxResult.Yes)
                        {
                            x.disc = PelbevanPref._accessLimit.sales.discountLimit;
                        }
                        else
                        {
                            x.disc = 0;
                        }
                    }
                }
            }

        }
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // The window is closed first; the owner is then brought to the front.
            Close();
            if (Owner != null)
            {
                Owner.Activate();
            }
        }

        private void Grid_Loaded_1(object sender, RoutedEventArgs e)
        {
            tbTotalAfterDiscount.Focus();
            tbTotalAfterDiscount.SelectAll();
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
        /// <summary>
        /// Handling the input event blocks it. IsTextNumeric returns true when the typed text holds
        /// any character other than a digit or a dot, so only digits and dots get through.
        /// </summary>
        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            e.Handled = IsTextNumeric(e.Text);
        }

        private static bool IsTextNumeric(string str)
        {
            try
            {
                Regex reg = new Regex("[^0-9.]");
                return reg.IsMatch(str);
            }
            catch
            {
                // If matching throws, false leaves the input allowed.
                return false;
            }
        }

        /// <summary>
        /// Done, Close, Escape, Enter and the DialogHost all end here, so none of them skips add().
        /// When add() has to ask first, the close is held back until it has finished and then made
        /// again.
        /// </summary>
        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Second pass, after add has finished: return without cancelling so the window really
            // closes.
            if (_discApplied) return;
            // Cancelled first so the window stays open while add may be waiting on a prompt.
            e.Cancel = true;
            var adding = add(e);
            // Nothing to ask: add() has already set e.Cancel back to false, so the window closes now.
            if (adding.IsCompleted) return;
            await adding;
            // Must be set before Close, or the new close would run add a second time.
            _discApplied = true;
            Close();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // The edit button's Tag carries the row's uniqid.
            LoadEditSingle(button.Tag.ToString());
        }
        public void LoadEditSingle(string uniqueId)
        {
            // The count check makes sure FirstOrDefault finds a row before ShallowCopy is called
            // on it.
            if (_InvoiceDtx.Data.Where(x => x.uniqid == uniqueId).Count() > 0)
            {
                gridSingle.IsEnabled = true;
                // The panel is bound to the ShallowCopy result, and calcSingleDisc changes that
                // object, not the row in the list.
                gridSingle.DataContext = _SingleData = _InvoiceDtx.Data.Where(x => x.uniqid == uniqueId).FirstOrDefault().ShallowCopy();
                disc.Text = _SingleData.disc.ToString();
                discWTxP.Text = _SingleData.discWTxP.ToString();
                discAmtWoTxTemp.Text = _SingleData.discAmtWoTxTemp.ToString();
                discAmtWTxTemp.Text = _SingleData.discAmtWTxTemp.ToString();
                // Invoice-wide amount boxes are switched off while a single row is being edited;
                // clearDiscount turns them back on.
                tbTotalAfterDiscount.IsEnabled = false;
                tbTotalDiscount.IsEnabled = false;
                discAmtWTxTemp.Focus();
                discAmtWTxTemp.SelectAll();
            }

        }
        public void clearSingleGrid()
        {
            gridSingle.IsEnabled = false;
            gridSingle.DataContext = _SingleData = null;
            discAmtWTxTemp.Text = "";
            disc.Text = "";
            discAmtWoTxTemp.Text = "";
            discWTxP.Text = "";
        }

        private void btnSingleSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Copies the two percentage fields onto every row with the matching uniqid, then lets
            // that row recompute through inputchenge.
            _InvoiceDtx.Data.All(x => {
                if (x.uniqid == _SingleData.uniqid)
                {
                    x.discWTxP = _SingleData.discWTxP;
                    x.disc = _SingleData.disc;
                    x.inputchenge();
                }
                return true;
            });
            RefreshModels();
            clearSingleGrid();
        }


        /// <summary>
        /// Zeroes every row's discount, then empties the single-row panel and redraws before
        /// telling the user.
        /// </summary>
        private void btnClearDisc_Click(object sender, RoutedEventArgs e)
        {
            clearDiscount();
            clearSingleGrid();
            RefreshModels();
            MessageBox1.ShowI("Discount Cleared!", "Done", 2);
        }
        /// <summary>
        /// Binds the grid and totals to the model and rewrites the three amount boxes rounded to 4
        /// places. The percentage box is enabled only when all rows share one discount, and it then
        /// shows that value. For an empty row list it shows 0.
        /// </summary>
        public void RefreshModels(bool refresh = true)
        {
            if (_InvoiceDtx == null)
            {
                return;
            }
            gridTotal.DataContext = _InvoiceDtx;
            dgridItems.ItemsSource = _InvoiceDtx.Data;
            _InvoiceDtx.inputchenge();
            if (refresh)
            {
                // dgridItems_CurrentCellChanged passes false, which skips this grid refresh.
                dgridItems.Items.Refresh();
            }
            gridSingle.DataContext = _SingleData;
            tbTotalAfterDiscount.Text = Math.Round(_InvoiceDtx.InvoiceTotalSum, 4).ToString();
            tbTotalDiscount.Text = Math.Round(_InvoiceDtx.TotalDiscount, 4).ToString();
            tbTotalDiscountExcl.Text = Math.Round(_InvoiceDtx.DiscountAmtSumExcl, 4).ToString();
            if (_InvoiceDtx.Data.DistinctBy(x => x.disc).Count() > 1)
            {
                tbTotalDiscountP.IsEnabled = false;
            }
            else
            {
                tbTotalDiscountP.Text = "0";
                if (_InvoiceDtx.Data.DistinctBy(x => x.disc).Count() == 1)
                {
                    tbTotalDiscountP.Text = _InvoiceDtx.Data.FirstOrDefault().disc.ToString();
                }
                tbTotalDiscountP.IsEnabled = true;
            }

            _InvoiceDtx.inputchenge();
        }
        private void dgridItems_CurrentCellChanged(object sender, EventArgs e)
        {
            RefreshModels(false);
        }

        /// <summary>
        /// Enter on an unchanged value moves focus on through the boxes (after-discount, discount,
        /// discount excl., percentage, then back). Enter on a changed value closes the window, and
        /// that close applies the value through Window_Closing.
        /// </summary>
        private void tbTotalAfterDiscount_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (tbTotalAfterDiscount.Text == _InvoiceDtx.InvoiceTotalSum.ToString())
                {
                    tbTotalDiscount.SelectAll();
                    tbTotalDiscount.Focus();
                }
                else
                {
                    Close();
                }
            }
        }

        private void tbTotalDiscount_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (tbTotalDiscount.Text == _InvoiceDtx.TotalDiscount.ToString())
                {
                    tbTotalDiscountExcl.SelectAll();
                    tbTotalDiscountExcl.Focus();
                }
                else
                {
                    Close();
                }
            }
        }

        private void tbTotalDiscountExcl_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (tbTotalDiscountExcl.Text == _InvoiceDtx.DiscountAmtSumExcl.ToString())
                {
                    // The percentage box is skipped when it is disabled because the rows have
                    // different discounts.
                    if (tbTotalDiscountP.IsEnabled == true)
                    {
                        tbTotalDiscountP.SelectAll();
                        tbTotalDiscountP.Focus();

                    }
                    else
                    {
                        tbTotalAfterDiscount.SelectAll();
                        tbTotalAfterDiscount.Focus();
                    }
                }
                else
                {
                    Close();
                }
            }
        }

        private void tbTotalDiscountP_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {

                // Enter in the percentage box always closes, so the value is applied by
                // SetTotalDisc.
                Close();
            }
        }
        private void disc_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on every key release in any of the four single-row boxes; the sender tells
            // which one was typed in.
            calcSingleDisc(sender);
        }

        public void clearDiscount()
        {
            // Resetting these means the amounts later typed in SetTotalDisc are no longer offset
            // by the opening discount.
            discBefore = 0;
            discBeforeExcl = 0;
            _InvoiceDtx.Data.All(x =>
            {
                x.disc = 0;
                // discType on each row's moreDetails is emptied too, not just the percentage.
                x.moreDetails.discType = "";
                x.inputchenge();
                return true;
            });
            _InvoiceDtx.inputchenge();
            tbTotalAfterDiscount.Text = _InvoiceDtx.InvoiceTotalSum.ToString();
            tbTotalDiscountExcl.Text = "0";
            tbTotalDiscount.Text = "0";
            tbTotalDiscountP.Text = "0";


            tbTotalAfterDiscount.IsEnabled = true;
            tbTotalDiscount.IsEnabled = true;
            tbTotalDiscountP.IsEnabled = true;
            tbTotalDiscountExcl.IsEnabled = true;
        }
        /// <summary>
        /// Turns the value in whichever box was typed in into _SingleData.disc, then rewrites the
        /// other three boxes from _SingleData. The box being typed in is not overwritten.
        /// </summary>
        private void calcSingleDisc(object sender)
        {
            var s = sender as TextBox;

            // This local shadows the disc text box, which is why the box is reached as this.disc
            // below.
            double disc = 0;
            if (!String.IsNullOrEmpty(s.Text))
            {
                disc = s.Text.ToDouble();
            }
            else
            {
                disc = 0;
            }

            // Empty, zero or negative input resets all four boxes and the row's disc to 0, and
            // selects the text for retyping.
            if (disc <= 0)
            {
                _SingleData.disc = 0;
                this.disc.Text = "0";
                discAmtWTxTemp.Text = "0";
                discAmtWoTxTemp.Text = "0";
                discWTxP.Text = "0";
                s.SelectAll();
                return;
            }
            // The cases depend on the XAML control names; any other sender changes nothing past
            // this point.
            switch (s.Name)
            {
                case "disc":
                    _SingleData.disc = disc;
                    discAmtWTxTemp.Text = _SingleData.discAmtWTxTemp.ToString();
                    discAmtWoTxTemp.Text = _SingleData.discAmtWoTxTemp.ToString();
                    discWTxP.Text = _SingleData.discWTxP.ToString();
                    break;
                case "discAmtWoTxTemp":
                    // Amount without tax as a percentage of ntotal: 15 on an ntotal of 300 gives
                    // 5.
                    _SingleData.disc = disc / _SingleData.ntotal * 100;
                    discAmtWTxTemp.Text = _SingleData.discAmtWTxTemp.ToString();
                    this.disc.Text = _SingleData.disc.ToString();
                    discWTxP.Text = _SingleData.discWTxP.ToString();
                    break;
                case "discAmtWTxTemp":
                    // The amount with tax is passed through ReverseCalc with the row's
                    // TotalTaxPercent before it is divided by ntotal.
                    disc = ZendeRixHelper.ReverseCalc(disc, _SingleData.TotalTaxPercent);
                    _SingleData.disc = disc / _SingleData.ntotal * 100;
                    this.disc.Text = _SingleData.disc.ToString();
                    discAmtWoTxTemp.Text = _SingleData.discAmtWoTxTemp.ToString();
                    discWTxP.Text = _SingleData.discWTxP.ToString();
                    break;
                case "discWTxP":
                    // The ReverseCalc result is stored directly as the percentage here, with no
                    // division by ntotal.
                    _SingleData.disc = ZendeRixHelper.ReverseCalc(disc, _SingleData.TotalTaxPercent);
                    discAmtWTxTemp.Text = _SingleData.discAmtWTxTemp.ToString();
                    this.disc.Text = _SingleData.disc.ToString();
                    discAmtWoTxTemp.Text = _SingleData.discAmtWoTxTemp.ToString();
                    break;

            }
        }

        private void dialogMain_DialogClosing(object sender, MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs)
        {
            // Closing the DialogHost closes the window as well, so this path also runs add through
            // Window_Closing.
            Close();
        }
    }
}
