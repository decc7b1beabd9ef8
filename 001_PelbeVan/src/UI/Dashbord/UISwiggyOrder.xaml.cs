/*
 * Shows a Swiggy order taken from DataContext and gives it one button whose action depends on
 * where the order already sits in PelbeVan. A click reads the SwgOrder into _swg and runs
 * SetAddToPelbeVanButton, which looks the order id up in moredetails and sets btnStatus. The click
 * then builds a new invoice from the cart, opens the saved order, or previews the invoice.
 * NewinvoiceM maps cart items to catalog items by Swiggy id and rebuilds Swiggy prices, packing,
 * GST and discounts on each line. GoToPelbeVanClicked tells the host the user is done.
 */
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Newtonsoft.Json;
using PelbeVan.cs;
using PelbeVan.Woo;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SwiggyModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UISwiggyOrder.xaml
    /// </summary>
    public partial class UISwiggyOrder : UserControl
    {
        /// <summary>
        /// The order read from DataContext on each button click; every other method reads it, so
        /// none of them may run before a click has set it.
        /// </summary>
        SwgOrder _swg;
        /// <summary>
        /// Set by SetAddToPelbeVanButton just before it is read; until then it is InSwiggy, the
        /// enum's zero value.
        /// </summary>
        private ToPelbeVanBtn btnStatus;
        public UISwiggyOrder()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The button state is refreshed from the database on every click before it is used, so a
        /// second click after an invoice is saved opens it instead of adding a duplicate.
        /// </summary>
        private async void btnToPelbeVan_Click(object sender, RoutedEventArgs e)
        {
            var x = new SwiggyOrder();
            x.Close();
            _swg = (this.DataContext as SwgOrder);
            // A DataContext that is not a SwgOrder ends the click here without raising
            // GoToPelbeVanClicked.
            if (_swg == null)
            {
                return;
            }
            await SetAddToPelbeVanButton();
            if (btnStatus == ToPelbeVanBtn.InSwiggy)
            {
                await AddToPelbeVan();
            }
            else if (btnStatus == ToPelbeVanBtn.InOrder)
            {
                OpenOrder();
            }
            else if (btnStatus == ToPelbeVanBtn.InSales)
            {
                await OpenInvoice();
            }
            // Raised after whichever branch ran, including when no branch matched.
            GoToPelbeVanClicked?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Returns RefNo, mode and Table of the first moredetails row whose MoreDetails JSON has
        /// Orderx.ViaRef equal to the id, joined with '~' and with nulls turned into empty strings,
        /// so callers split on '~' and read parts 0 to 2.
        /// </summary>
        static string LookupSql(string itemId) =>
            "SELECT CONCAT_WS('~', COALESCE(`RefNo`,''), COALESCE(`mode`,''), COALESCE(`Table`,'')) FROM `moredetails` WHERE coalesce(`MoreDetails`->>'$.Orderx.ViaRef','')='" + PelbeVanDb.MEs(itemId ?? "") + "' LIMIT 1";
        private async Task OpenInvoice()
        {
            // Take(1) makes this a single lookup that runs only when the cart has at least one
            // item; the key is the order id, not the item.
            foreach (var _swgitem in _swg.cart.items.Take(1))
            {
                var parts = (await PelbeVanDb.MySQLStringAsync(LookupSql(Convert.ToString(_swg.order_id)), "")).Split('~');
                // Any missing part is passed as an empty string, so a short or empty result still
                // reaches OpenInvPreview.
                PelbeVanHelper2.GetService().OpenInvPreview(parts.Length > 0 ? parts[0] : "", parts.Length > 1 ? parts[1] : "", parts.Length > 2 ? parts[2] : "", true, true, true);
            }
        }
        public async Task AddToPelbeVan()
        {
            // Items are reloaded first so the Swiggy id matching in NewinvoiceM sees the current
            // catalog.
            await PelbeVanItemHelper.LoadItems();
            if (SwiggyModel._SwiggyVM.OrderSummary == null)
            {
                MessageBox1.ShowN("Not available", "");
                return;
            }
            await NewinvoiceM(BillMode.Online);
        }
        public async Task NewinvoiceM(BillMode billlmode)
        {

            // Writes the order's money fields and per-item amounts as indented JSON to the debug
            // output before any mapping, which lets the totals below be checked against Swiggy's
            // figures.
            MessageBox1.Debug(JsonConvert.SerializeObject(new
            {
                order_id = this._swg.order_id,
                discount = _swg.discount,
                total_restaurant_discount = _swg.total_restaurant_discount,
                restaurant_trade_discount = _swg.restaurant_trade_discount,
                gst = _swg.gst,
                tax = _swg.tax,
                bill = _swg.bill,
                GST_details = _swg.GST_details,
                discount_descriptions = _swg.discount_descriptions,
                items = _swg.cart.items.Select(i => new
                {
                    item_id = i.item_id,
                    name = i.name,
                    quantity = i.quantity,
                    sub_total = i.sub_total,
                    total = i.total,
                    final_sub_total = i.final_sub_total,
                    restaurant_discount_hit = i.restaurant_discount_hit,
                    charges = i.charges,
                    tax_expressions = i.tax_expressions
                })

            }, Formatting.Indented), "Swiggy Order JSON");
            var _InvoiceDtx = new InvoiceMainDatas();

            foreach (var _swgitem in _swg.cart.items)
            {
                // An item is matched when a catalog item's Swiggy id equals its item_id; SincAID
                // then holds that catalog item's UID, or an empty string if the UID is null.
                if (!string.IsNullOrEmpty(_swgitem.item_id)
                    && ZendeRix.Models.ItemsModel._itemList.ItemList.Any(x => x.moredetails.ecom.Swiggy.id == _swgitem.item_id))
                {
                    _swgitem.FoundInPelbeVan = true;
                    _swgitem.SincAID = ZendeRix.Models.ItemsModel._itemList.ItemList.FirstOrDefault(x => x.moredetails.ecom.Swiggy.id == _swgitem.item_id).UID ?? "";
                }
            }

            var needsMapping = _swg.cart.items.Where(x => !x.FoundInPelbeVan).Count();
            // Any unmatched item opens the verify dialog on the cart, offering only catalog items
            // that have no Swiggy id yet, sorted by name.
            if (needsMapping > 0)
            {
                _swg.cart.PelbeVanItems = ZendeRix.Models.ItemsModel._itemList.ItemList
                    .Where(a => a.moredetails.ecom.Swiggy.id == "").OrderBy(x => x.Name).ToList();
                var orderverify = new SwiggyOrderVerify();
                orderverify.DataContext = this._swg.cart;
                if (!orderverify.ShowDialog().GetValueOrDefault())
                {
                    // All is used to visit every item because the predicate always returns true;
                    // it clears SincAID of unmatched items when the dialog is cancelled and leaves
                    // matched ones set.
                    _swg.cart.items.All(x => { if (!x.FoundInPelbeVan) { x.SincAID = ""; } return true; });
                    _InvoiceDtx.Dispose();
                    return;
                }
            }

            double _swgGrossItems = _swg.cart.items.Sum(i => (double)i.sub_total * i.quantity);
            double _swgPacking = _swg.cart.charges?.packing_charge ?? 0;
            double _swgRestDisc = _swg.cart.items.Sum(i => i.restaurant_discount_hit);
            double _swgLandGross = _swgGrossItems - _swgRestDisc + _swgPacking;
            // GST rate as a percentage of the landed gross, rounded to the nearest half: gross
            // 1000, discount 100, packing 50 gives 950; gst 47.5 gives 5, gst 45 gives 4.736 × 2 =
            // 9.47, rounded to 9, so 4.5. A zero landed gross gives 0.
            double _swgGstRate = _swgLandGross > 0 ? Math.Round(_swg.gst / _swgLandGross * 100 * 2, MidpointRounding.AwayFromZero) / 2 : 0;
            _InvoiceDtx.Orderx.orderType = "Home Delivery";

            foreach (var swgitem in _swg.cart.items)
            {
                // Items whose SincAID matches no catalog UID are skipped, so they do not appear on
                // the invoice.
                if (ZendeRix.Models.ItemsModel._itemList.ItemList.Any(x => x.UID == swgitem.SincAID))
                {
                    ItemsMain itemData = new ItemsMain();
                    itemData = ZendeRix.Models.ItemsModel._itemList.ItemList.FirstOrDefault(x => x.UID == swgitem.SincAID);
                    // The catalog item seeds the current detail line; the lines after it overwrite
                    // tax, quantity, price and name with Swiggy's values.
                    await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData(_InvoiceDtx, false, itemData);
                    double _grossLine = (double)swgitem.sub_total * swgitem.quantity;
                    // Packing is shared by each line's share of gross and then divided per unit:
                    // packing 50 and a line of 2 × 200 out of 1000 gives 50 × 0.4 / 2 = 10 per
                    // unit.
                    double _packShare = _swgGrossItems > 0 && _swgPacking > 0 && swgitem.quantity > 0
                        ? _swgPacking * (_grossLine / _swgGrossItems) / swgitem.quantity : 0;
                    _InvoiceDtx._InvoiceData.Cess = 0;
                    _InvoiceDtx._InvoiceData.Tax = _swgGstRate;
                    _InvoiceDtx._InvoiceData.qty = (double)swgitem.quantity;
                    _InvoiceDtx._InvoiceData.price = (double)swgitem.sub_total;
                    _InvoiceDtx._InvoiceData.Name = swgitem.name;
                    // Drop this detail's seeded Packing row before adding Swiggy's packing charge.
                    for (int i = _InvoiceDtx._InvoiceData.item_More.SCat.Count - 1; i >= 0; i--)
                    {
                        if (_InvoiceDtx._InvoiceData.item_More.SCat[i].type == "packing") _InvoiceDtx._InvoiceData.item_More.SCat.RemoveAt(i);
                    }
                    if (_packShare > 0)
                    {
                        _InvoiceDtx._InvoiceData.item_More.SCat.Add(new ItemsModel.ServiceCategory()
                        {
                            Desc = "Packing",
                            type = "packing",
                            active = true,
                            PriceWithoutTax = _packShare,
                        });
                    }
                    // Called after SCat changes so the packing change reaches the line before its
                    // price is read below.
                    _InvoiceDtx._InvoiceData.OnAddonChanged();
                    // Pins the Swiggy price as a manual selling price, so the line keeps it.
                    _InvoiceDtx._InvoiceData.Sprice0 = _InvoiceDtx._InvoiceData.price;
                    _InvoiceDtx._InvoiceData.moreDetails.ManualSellingPrice = true;
                    _InvoiceDtx._InvoiceData.moreDetails.ManualPriceincTax = _InvoiceDtx._InvoiceData.PriceincTax;
                    if (swgitem.restaurant_discount_hit > 0)
                    {
                        // Turns off the discount limit so Swiggy's restaurant discount is applied
                        // in full.
                        _InvoiceDtx._InvoiceData.ApplyDiscountLimit = false;
                        _InvoiceDtx._InvoiceData.TotalDiscountWithoutTax = swgitem.restaurant_discount_hit;
                    }
                    // Adds the prepared detail line to the invoice; it runs once per mapped item.
                    await _InvoiceDtx.AddData(false);
                }
            }
            _InvoiceDtx.Orderx.Via = "Swiggy";
            // ViaRef uses the same Orderx.ViaRef path that LookupSql queries by order id.
            _InvoiceDtx.Orderx.ViaRef = _swg.order_id;
            _InvoiceDtx._windowType = SalesWindowType.Trading;
            ZendeRix.cs.PelbeVanInvoiceHelper.ShowSalesWindow(_InvoiceDtx);


        }
        private async Task OpenOrder()
        {
            var refNo = "";
            var method = "";
            // The order is looked up by its Swiggy order id, the same lookup that sets the button status.
            var lastItem = _swg.cart.items?.LastOrDefault();
            // With no cart items the lookup is skipped and refNo and method stay empty.
            if (lastItem != null)
            {
                var parts = (await PelbeVanDb.MySQLStringAsync(LookupSql(Convert.ToString(_swg.order_id)), "")).Split('~');
                refNo = parts.Length > 0 ? parts[0] : "";
                method = parts.Length > 1 ? parts[1] : "";
            }
            BillMode billmode;
            // When method is not a BillMode name, TryParse fails and billmode holds the enum's
            // default value.
            Enum.TryParse(method, out billmode);
            var _InvoiceDtx = new InvoiceMainDatas();
            _InvoiceDtx.BillMode = BillMode.Online;
            _InvoiceDtx.InvoiceNo = refNo;
            // The invoice is loaded from the orders table by the RefNo found for this Swiggy
            // order.
            _InvoiceDtx.Table = "orders";
            _InvoiceDtx.BillMode = billmode;
            _InvoiceDtx._windowType = SalesWindowType.Trading;
            await _InvoiceDtx.LoadInvoice();
            ZendeRix.cs.PelbeVanInvoiceHelper.ShowSalesWindow(_InvoiceDtx);
        }
        private async Task SetAddToPelbeVanButton()
        {
            // An item with an empty item_id hides the button, so such orders cannot be added or
            // opened.
            if (_swg.cart.items == null || _swg.cart.items.Any(x => x.item_id == ""))
            {
                btnToPelbeVan.Visibility = Visibility.Collapsed;
                return;
            }
            // Runs once for the last item; with an empty cart nothing runs and btnStatus keeps its
            // previous value.
            foreach (var _swgitem in _swg.cart.items.Reverse<SwgItem>().Take<SwgItem>(1))
            {
                var parts = (await PelbeVanDb.MySQLStringAsync(LookupSql(Convert.ToString(_swg.order_id)), "")).Split('~');
                var tableName = parts.Length > 2 ? parts[2] : "";
                btnToPelbeVan.Visibility = Visibility.Visible;
                // Table "orders" means a saved order and "sales_items" a finished invoice; any
                // other value, including no row, means the order is not in PelbeVan yet.
                if (tableName == "orders")
                {
                    btnToPelbeVan.Content = "To Sales";
                    btnStatus = ToPelbeVanBtn.InOrder;
                }
                else if (tableName == "sales_items")
                {
                    btnToPelbeVan.Content = "View Invoice";
                    btnStatus = ToPelbeVanBtn.InSales;
                }
                else
                {
                    btnToPelbeVan.Content = "Add to PelbeVan";
                    btnStatus = ToPelbeVanBtn.InSwiggy;
                }
            }
        }

        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {

        }
        /// <summary>
        /// Raised by the close button and at the end of every handled button click, so the host can
        /// leave this view.
        /// </summary>
        public event EventHandler GoToPelbeVanClicked;
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            GoToPelbeVanClicked?.Invoke(this, EventArgs.Empty);
        }

        private void btnReady_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnSelectOrder_Click(object sender, RoutedEventArgs e)
        {

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// The three places an order can be in: only in Swiggy, in PelbeVan orders, or in PelbeVan
        /// sales.
        /// </summary>
        enum ToPelbeVanBtn
        {
            InSwiggy = 0,
            InOrder = 1,
            InSales = 2
        }
    
        /// <summary>
        /// Doubles backslashes and single quotes and treats null as empty, so "it's" becomes
        /// "it''s".
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }
}
}
