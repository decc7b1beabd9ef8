/*
 * Shows one WhatsApp order and turns it into a sales invoice. Setting the view model's Order
 * strips the contact suffix from the sender and links each product to the first catalog item with
 * the same WhatsApp id. It also switches SaveToDb on when any product has no match.
 * ConfirmWhatsApp refuses while any product lacks an item, can save the chosen mappings back to
 * the catalog, then adds one invoice line per product and opens the sales window. The window
 * closes only when that succeeds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Linq;
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeVan.Woo
{
    /// <summary>
    /// Interaction logic for WhatsAppOrder.xaml
    /// </summary>
    public partial class WhatsAppOrder : Window
    {
        private WhatsAppOrderVM VM = new WhatsAppOrderVM();

        public WhatsAppOrder(WhatsAppMessageResp waOrder)
        {
            InitializeComponent();
            // Assigning Order runs the matching in OnOrderChanged before the DataContext is set.
            VM.Order = waOrder.ShallowCopy();
            this.DataContext = VM;
        }

        private enum ToPelbeVanBtn
        {
            InZomato,
            InOrder,
            InSales
        }

        /// <summary>
        /// A click on the grid closes the window without creating anything.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnToPelbeVan_Click(object sender, RoutedEventArgs e)
        {
            AddToPelbeVan();
        }

        /// <summary>
        /// On failure the window stays open, so the user can pick the missing items and try again.
        /// </summary>
        public async Task AddToPelbeVan()
        {
            if (await VM.ConfirmWhatsApp() == true)
            {
                this.Close();

            }

        }


        private class WhatsAppOrderVM : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private WhatsAppMessageResp _order;
            public WhatsAppMessageResp Order
            {
                get => _order;
                set
                {
                    // This is a reference check, so assigning the same instance again does not
                    // rerun the matching.
                    if (_order == value) return;
                    _order = value;
                    OnOrderChanged();
                }
            }
            public InvoiceMainDatas _InvoiceDtx { get; set; } = new InvoiceMainDatas();

            private void OnOrderChanged()
            {
                OnPropertyChanged(nameof(Order));
                // Strips the WhatsApp contact suffix, leaving only the number.
                Order.from = Order.from.Replace("@c.us", "");
                 
                foreach (var WaItem in Order.orderDetails.Products)
                {
                    // Null when no catalog item carries this product's WhatsApp id.
                    WaItem.PelbeVanItems = ItemsModel._itemList.ItemList
                        .FirstOrDefault(x => x.moredetails.ecom.WA.id == WaItem.id);
                }
 
                // Saving is on by default when something is unmatched, so the user's manual picks
                // are kept for later orders.
                if (Order.orderDetails.Products.Any(x => x.PelbeVanItems == null))
                {
                    SaveToDb = true; 
                }
                else
                {
                    SaveToDb = false;
                }
            }


            private bool _saveToDb;
            public bool SaveToDb
            {
                get => _saveToDb;
                set
                {
                    if (_saveToDb == value) return;
                    _saveToDb = value;
                    OnPropertyChanged(nameof(SaveToDb));
                }
            }

            public async Task<bool> ConfirmWhatsApp()
            {
                // Every product needs a catalog item before an invoice can be built.
                if (Order.orderDetails.Products.Any(x => x.PelbeVanItems == null))
                {
                    MessageBox2.GetService().Alert("Please select items for all products before confirming.");
                    return false;
                }
                if (_saveToDb)
                {
                    foreach (var WaItem in Order.orderDetails.Products)
                    {
                        // Only products whose chosen item holds a different WhatsApp id are
                        // written, with both id and name, and each is saved separately.
                        if (WaItem.PelbeVanItems != null && WaItem.id != WaItem.PelbeVanItems.moredetails.ecom.WA.id)
                        {
                            WaItem.PelbeVanItems.moredetails.ecom.WA.id = WaItem.id;
                            WaItem.PelbeVanItems.moredetails.ecom.WA.name = WaItem.name;
                            await WaItem.PelbeVanItems.UpdateToDB(false, true);
                        }
                    }
                    // The reload makes the shared item list show the new ids.
                    await PelbeVanItemHelper.LoadItems();
                }
                foreach (var WaItem in Order.orderDetails.Products)
                {

                    await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(_InvoiceDtx, false, WaItem.PelbeVanItems);
                    // Only the quantity comes from WhatsApp. Price and other fields stay as
                    // ItemsMainToInvoiceData filled them from the catalog item.
                    _InvoiceDtx._InvoiceData.qty = (double)WaItem.quantity;
                    await _InvoiceDtx.AddData(false);
                }

                // The PosM setting picks a POS order over an online bill.
                _InvoiceDtx.BillMode = SettingsModel._PelbevanSet.PosM
                    ? BillMode.PosOrder : BillMode.Online;

                PelbeVanInvoiceHelper.ShowSalesWindow(_InvoiceDtx);
                return true;
            }
        }
    }
}
