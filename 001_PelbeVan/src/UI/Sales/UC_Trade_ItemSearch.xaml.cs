using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// The item entry of the trading and job-card screens: a barcode or item code adds the item to
    /// the bill at once; other text searches the catalogue by name and the picked hit is added.
    /// The bill is the screen's InvoiceMainDatas (the DataContext), else the current invoice.
    /// </summary>
    public partial class UC_Trade_ItemSearch : UserControl
    {
        private readonly InvoiceItemSearchVM _search = new();
        private bool _adding;

        public UC_Trade_ItemSearch()
        {
            InitializeComponent();
        }

        private InvoiceMainDatas Invoice => DataContext as InvoiceMainDatas ?? InvoiceStatic._CurrentInvoice;

        /// <summary>Puts the cursor in the item box (its text selected when asked), ready for the next scan.</summary>
        public void FocusFirstControl(bool selectAll = false)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                uidtxt.Focus();
                Keyboard.Focus(uidtxt);
                if (selectAll) uidtxt.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private async void uidtxt_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && popResults.IsOpen && lstResults.Items.Count > 0)
            {
                e.Handled = true;
                lstResults.SelectedIndex = Math.Max(0, lstResults.SelectedIndex);
                (lstResults.ItemContainerGenerator.ContainerFromIndex(lstResults.SelectedIndex) as ListBoxItem)?.Focus();
                return;
            }
            if (e.Key == Key.Escape && popResults.IsOpen)
            {
                e.Handled = true;
                CloseResults();
                return;
            }
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            var text = uidtxt.Text.Trim();
            if (text.Length == 0) return;
            // A barcode or code of exactly one item goes on the bill without a list.
            var exact = _itemList.ItemList.Where(x => string.Equals(x.UID, text, StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(x.code, text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (exact.Count == 1)
            {
                await AddAsync(exact[0], 1);
                return;
            }
            await SearchAsync(text, openWhenOne: false);
        }

        private void uidtxt_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (uidtxt.Text.Trim().Length == 0) CloseResults();
        }

        /// <summary>Searches by name; a single hit is added at once, several are listed.</summary>
        private async Task SearchAsync(string text, bool openWhenOne)
        {
            var found = await PelbeVanInvoiceHelper.ItemNameSearch(_search, text);
            var hits = found ? _search.ItemSearchList.ToList() : new();
            if (hits.Count == 0)
            {
                CloseResults();
                MessageBox2.GetService().ShowN("No item found for \"" + text + "\"", "Item search");
                FocusFirstControl(true);
                return;
            }
            if (hits.Count == 1 && !openWhenOne)
            {
                await AddHitAsync(hits[0]);
                return;
            }
            lstResults.ItemsSource = hits;
            lstResults.SelectedIndex = 0;
            popResults.IsOpen = true;
            if (Invoice?.UI != null) Invoice.UI.ItemSearchShow = true;
        }

        private async void lstResults_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && lstResults.SelectedItem is ItemsSearchLibrary hit)
            {
                e.Handled = true;
                await AddHitAsync(hit);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CloseResults();
                FocusFirstControl(true);
            }
        }

        private async void lstResults_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lstResults.SelectedItem is ItemsSearchLibrary hit)
                await AddHitAsync(hit);
        }

        private async Task AddHitAsync(ItemsSearchLibrary hit)
        {
            CloseResults();
            var (item, qty) = PelbeVanItemHelper.BarcodeLibToItem(hit, 1);
            await AddAsync(item, qty);
        }

        /// <summary>The item goes on the bill with the quantity of the quantity box (times the hit's own quantity).</summary>
        private async Task AddAsync(ItemsMain item, double qty)
        {
            var inv = Invoice;
            if (inv == null || item == null || _adding) return;
            _adding = true;
            try
            {
                double boxQty = ZendeRixHelper.ToDouble(qtytxt.Text);
                if (boxQty <= 0) boxQty = 1;
                inv._InvoiceData.Dispose();
                inv._InvoiceData.Dispose1();
                inv._InvoiceData.qty = boxQty * (qty <= 0 ? 1 : qty);
                await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(inv, false, item);
                await PelbeVanInvoiceHelper.InvoiceDataToList(inv);
                uidtxt.Clear();
                qtytxt.Text = "1";
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Item search");
            }
            finally
            {
                _adding = false;
                FocusFirstControl();
            }
        }

        private void CloseResults()
        {
            popResults.IsOpen = false;
            if (Invoice?.UI != null) Invoice.UI.ItemSearchShow = false;
        }

        private void qtytxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
            => PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);

        private void qtytxt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            FocusFirstControl(true);
        }
    }
}
