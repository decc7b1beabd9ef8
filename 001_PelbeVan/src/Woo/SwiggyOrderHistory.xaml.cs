/*
 * Turns one Swiggy history order into a PelbeVan sales invoice. The click handler takes the order
 * bound to the clicked row and passes it to AddHistoryOrderToPelbeVan. That method builds a cart
 * from the order's items and links each one to a catalog item whose Swiggy id matches. If any item
 * stays unlinked, it opens SwiggyOrderVerify on the same cart so the user can map them. It then
 * works out one tax rate for the whole order and spreads the order's discount and packing charge
 * over the linked items by their share of value. Each linked item becomes an invoice line, and the
 * sales window opens with the result, all read from the shared ItemsModel._itemList.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Wpf.Ui.Controls;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SwiggyModel;
using ZendeRix.Constants;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace PelbeVan.Woo
{
    public partial class SwiggyOrderHistory : FluentWindow
    {
        public SwiggyOrderHistory()
        {
            InitializeComponent();
            // The window binds to the shared static SwiggyModel._SwiggyHistoryVM, so every
            // instance shows the same history.
            this.DataContext = SwiggyModel._SwiggyHistoryVM;
        }

        private async void btnAddToPelbeVan_Click(object sender, RoutedEventArgs e)
        {
            // Each row's DataContext is its order, so a click from an element bound to anything
            // else does nothing.
            var order = (sender as FrameworkElement)?.DataContext as SwiggyHistoryOrder;
            if (order == null) return;
            await AddHistoryOrderToPelbeVan(order);
        }

        /// <summary>
        /// Returns false when the order has no items or the verify dialog is not accepted, and true
        /// once the sales window has been shown.
        /// </summary>
        public static async Task<bool> AddHistoryOrderToPelbeVan(SwiggyHistoryOrder order)
        {
            MessageBox2.GetService().Debug(JsonConvert.SerializeObject(order, Newtonsoft.Json.Formatting.Indented), "Swiggy History Order JSON");

            // Linking below searches the catalog, so it is loaded first if nothing has been loaded
            // yet.
            if (ItemsModel._itemList.ItemList.Count == 0)
                await PelbeVanItemHelper.LoadItems();

            // The Swiggy item id fills both item_id and referenceId, and sub_total is cast to int,
            // so 99.5 becomes 99. A null cart or item list gives an empty list rather than an
            // exception.
            var cart = new SwgCart
            {
                charges = new SwgCharges(),
                items = order.cart?.items?.Select(i => new SwgItem
                {
                    item_id = i.item_id.ToString(),
                    referenceId = i.item_id.ToString(),
                    name = i.name,
                    quantity = i.quantity,
                    sub_total = (int)i.sub_total,
                    total = (int)i.sub_total,
                    charges = new SwgCharges(),
                    addons = new List<object>()
                }).ToList() ?? new List<SwgItem>()
            };

            // With no items, a warning is shown and nothing is created.
            if(cart.items.Count == 0)
            {
                MessageBox2.GetService().Alert(ZendeRix.Properties.language.lang.Nodatatoshow, "", MessageType.Warning);
                return false;
            }

            // Only items that get a SincAID here or in the verify dialog become invoice lines
            // later.
            foreach (var item in cart.items)
            {
                // Try to find and link PelbeVan item by Swiggy ID
                if (ItemsModel._itemList.ItemList.Any(x => x.moredetails.ecom.Swiggy.id == item.referenceId))
                {
                    // SincAID holds the UID of the first catalog item with this Swiggy id.
                    item.FoundInPelbeVan = true;
                    item.SincAID = ItemsModel._itemList.ItemList
                        .FirstOrDefault(x => x.moredetails.ecom.Swiggy.id == item.referenceId)?.UID ?? "";
                }
            }

            if (cart.items.Any(x => !x.FoundInPelbeVan))
            {
                // The dialog offers only catalog items with an empty Swiggy id, meaning items not
                // yet mapped. Because its DataContext is this cart, the SincAID values it sets are
                // the ones used below.
                cart.PelbeVanItems = ItemsModel._itemList.ItemList
                    .Where(a => a.moredetails.ecom.Swiggy.id == "")
                    .OrderBy(x => x.Name).ToList();
                var orderVerify = new SwiggyOrderVerify { DataContext = cart };
                if (orderVerify.ShowDialog() != true) return false;
            }

            // Gross is the sum of sub_total times quantity: one item at 100 plus two at 50 gives
            // 200.
            var grossItems = cart.items.Sum(i => (double)i.sub_total * i.quantity);
            var packingCharge = order.cart?.charges?.packing_charge ?? 0;
            // Net subtracts the order discount and adds packing. With 200 gross, 20 discount and
            // 30 packing, net is 210.
            var netTotal = grossItems - order.discount + packingCharge;
            // The GST share of net, as a percent rounded to the nearest half. With gst 19.5 on net
            // 200, 9.75 doubles to 19.5, rounds away from zero to 20 and halves to 10. A net of
            // zero or less gives 0.
            double taxRate = netTotal > 0
                ? Math.Round((double)order.gst / netTotal * 100 * 2, MidpointRounding.AwayFromZero) / 2
                : 0;

            var invoice = new InvoiceMainDatas();
            invoice.Orderx.orderType = "Home Delivery";

            // Items whose SincAID matches no catalog UID are skipped without notice.
            foreach (var item in cart.items)
            {
                if (ItemsModel._itemList.ItemList.Any(x => x.UID == item.SincAID))
                {
                    var _item = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.UID == item.SincAID);
                    await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(invoice, false, _item);

                    // The discount share follows value: an item worth 100 of 200 gross takes 10 of
                    // a 20 discount.
                    double itemTotal = (double)item.sub_total * item.quantity;
                    double discountPortion = grossItems > 0 && order.discount > 0
                        ? order.discount * (itemTotal / grossItems) : 0;
                    // The packing share is per unit: 30 packing times 100/200, split over quantity
                    // 2, gives 7.5.
                    double packingPortion = grossItems > 0 && packingCharge > 0 && item.quantity > 0
                        ? packingCharge * (itemTotal / grossItems) / item.quantity : 0;

                    // These overwrite what ItemsMainToInvoiceData copied from the catalog item
                    // with the Swiggy name, quantity and price, plus the order-wide tax rate.
                    invoice._InvoiceData.Cess = 0;
                    invoice._InvoiceData.Tax = taxRate;
                    invoice._InvoiceData.qty = item.quantity;
                    invoice._InvoiceData.price = item.sub_total;
                    invoice._InvoiceData.Name = item.name;

                    // Remove any previous packing category
                    for (int i = invoice._InvoiceData.item_More.SCat.Count - 1; i >= 0; i--)
                        if (invoice._InvoiceData.item_More.SCat[i].type == "packing")
                            invoice._InvoiceData.item_More.SCat.RemoveAt(i);

                    if (packingPortion > 0)
                    {
                        // The per-unit packing share is added as a service category priced without
                        // tax.
                        invoice._InvoiceData.item_More.SCat.Add(new ItemsModel.ServiceCategory
                        {
                            Desc = "Packing",
                            type = "packing",
                            active = true,
                            PriceWithoutTax = packingPortion
                        });
                    }

                    invoice._InvoiceData.OnAddonChanged();
                    // The price is then pinned as a manual selling price, with ManualPriceincTax
                    // taken from PriceincTax as it stands after OnAddonChanged.
                    invoice._InvoiceData.Sprice0 = invoice._InvoiceData.price;
                    invoice._InvoiceData.moreDetails.ManualSellingPrice = true;
                    invoice._InvoiceData.moreDetails.ManualPriceincTax = invoice._InvoiceData.PriceincTax;

                    if (discountPortion > 0)
                    {
                        // The discount limit flag is cleared before the discount share is set
                        // without tax.
                        invoice._InvoiceData.ApplyDiscountLimit = false;
                        invoice._InvoiceData.TotalDiscountWithoutTax = discountPortion;
                    }

                    // Commits the prepared line before the next item is loaded into _InvoiceData.
                    await invoice.AddData(false);
                }
            }
            // Marks the invoice as coming from Swiggy, with the order id as its reference.
            invoice.Orderx.Via = "Swiggy";
            invoice.Orderx.ViaRef = order.order_id;
            invoice._windowType = SalesWindowType.Trading;
            PelbeVanInvoiceHelper.ShowSalesWindow(invoice);
            return true;
        }
    }
}
