/*
 * Provides the quantity stepper and text box for one invoice line, bound through DataContext to an
 * InvoiceData. The minus button deletes the line at quantity 1 or below. Otherwise, with
 * EditItemNew on, a line already saved as "edit" moves one unit to a zero-priced "delete1" line;
 * without that setting the quantity simply drops by one. The plus button and a typed quantity run
 * with QuantityAvailableChecking set on the line. Each change is followed by inputchenge on the
 * current invoice, and minus also saves a draft.
 */
using ZendeRix;
using ZendeRix.cs;
using PelbeVan.cs;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.Models;
using PelbeVan.ViewModel.SALES.Sale;

namespace PelbeVan.UI.MainWindow
{
    public partial class UC_ChangeQty : UserControl
    {
        public UC_ChangeQty()
        {
            InitializeComponent();
        }

        private async void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (InvoiceStatic._CurrentInvoice == null) return;
            var singleData = DataContext as InvoiceData;
            if (singleData == null) return;
            // A quantity of 1 or less takes the whole line out rather than going to 0.
            if (singleData.qty <= 1)
            {
                ZendeRix.cs.PelbeVanInvoiceHelper.DeleteFromInvoiceData(InvoiceStatic._CurrentInvoice, singleData);
            }
            else
            {
                if (ShouldAddToDelete(singleData))
                {
                    await AddToDelete(singleData);
                }
                else
                {
                    singleData.qty--;
                }
            }
            InvoiceStatic._CurrentInvoice.inputchenge();
            InvoiceStatic._CurrentInvoice.SaveToDraft();
        }
        private bool ShouldAddToDelete(InvoiceData invoiceData)
        {
            // This is reached only when qty is above 1, so the qty >= 0 part holds there.
            return SettingsModel._PelbevanSet.EditItemNew &&
                   invoiceData.NUE.ToLower() == "edit" &&
                   invoiceData.qty >= 0;
        }
        private async Task AddToDelete(InvoiceData invoiceData)
        {
            // The unit is taken off first. If the helper refuses the cancellation, the unit is put
            // back.
            invoiceData.qty--;
            var singleData = invoiceData.ShallowCopy();
            // An existing cancelled twin must match uid, Name, qtyin, zero price and exactly
            // "delete1". This test is case-sensitive, unlike the "edit" test.
            var existingCanceled = InvoiceStatic._CurrentInvoice.Data
                .FirstOrDefault(i => i.uid == singleData.uid &&
                                   i.Name == singleData.Name &&
                                   i.qtyin == singleData.qtyin &&
                                   i.price == 0 &&
                                   i.NUE == "delete1");

            if (existingCanceled != null)
            {
                // Cancelled lines carry a negative qty, so a second press turns -1 into -2.
                existingCanceled.qty--;
            }
            else
            {
                if (!await ZendeRix.cs.PelbeVanInvoiceHelper.AddToCanceledList(InvoiceStatic._CurrentInvoice, singleData))
                {
                    invoiceData.qty++;
                    return;
                }
                // A fresh uniqid keeps the cancelled copy distinct from the line it came from.
                singleData.uniqid = System.Guid.NewGuid().ToString("N");
                singleData.NUE = "delete1";
                singleData.CancelOrder = true;
                singleData.price = 0;
                singleData.RunningOrder = false;
                singleData.qty = -1;

                // The copy is placed in the invoice's _InvoiceData before AddData(true) is called.
                InvoiceStatic._CurrentInvoice._InvoiceData = singleData;
                InvoiceStatic._CurrentInvoice.AddData(true);
            }
        }
        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            (this.DataContext as InvoiceData).QuantityAvailableChecking = true;
            // The flag is on only for the duration of the add.
            if (this.DataContext is InvoiceData)
            {
                ZendeRix.cs.PelbeVanInvoiceHelper.AddToInvoiceData(InvoiceStatic._CurrentInvoice, this.DataContext as InvoiceData);
                InvoiceStatic._CurrentInvoice.inputchenge();
            }
            (this.DataContext as InvoiceData).QuantityAvailableChecking = false;
        }

        private void txtQty_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter hands control to the enclosing MW_Trading's item search. The call is
                // skipped when the control is not inside one.
                var tradingScreen= PelbeVan.cs.PelbeVanHelper1.FindParent<MW_Trading>(this);
                tradingScreen?.ItemSearchText();
            }
        }

        private void txtQty_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (InvoiceStatic._CurrentInvoice == null) return;
                if (!(this.DataContext is InvoiceData)) return;

                txtQty.CaretIndex = txtQty.Text.Length;
                // The text is parsed with the current culture. "3" applies 3 through inputchenge1,
                // while text such as "abc" is replaced by the current qty.
                if (double.TryParse(this.txtQty.Text, out var v))
                {
                    (this.DataContext as InvoiceData).QuantityAvailableChecking = true;
                    (this.DataContext as InvoiceData)?.inputchenge1(v);
                    InvoiceStatic._CurrentInvoice.inputchenge();
                    (this.DataContext as InvoiceData).QuantityAvailableChecking = false;
                }
                else
                {
                    this.txtQty.Text = (this.DataContext as InvoiceData).qty.ToString();
                }
            }
            catch
            {
            }
        }

    }
}
