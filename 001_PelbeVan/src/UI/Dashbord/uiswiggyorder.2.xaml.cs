/*
 * Shows a Swiggy order bound as DataContext and routes its action button by where that order
 * already sits in the database. SetAddToPelbeVanButton looks up the moredetails row whose
 * Orderx.ViaRef equals the order id and picks a mode: an orders row opens the saved order, a
 * sales_items row opens the invoice preview, and anything else builds a new invoice. Building maps
 * each cart item to a local item by Swiggy id and asks the user to map the rest in a dialog. It
 * then turns prices, a GST rate, packing and discounts into invoice lines and opens the sales
 * window. Both buttons raise GoToPelbeVanClicked so the host can close the control.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.SwiggyModel;
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UISwiggyOrder.xaml
    /// </summary>
    public partial class UISwiggyOrder : System.Windows.Controls.UserControl
    {
        public event EventHandler GoToPelbeVanClicked;

        /// <summary>
        /// Read from DataContext on each button click and used by every method below; null until
        /// then.
        /// </summary>
        private SwgOrder _swg = null;
        private enum ToPelbeVanBtn { InSwiggy, InOrder, InSales }
        /// <summary>
        /// Defaults to InSwiggy, and it keeps its last value when SetAddToPelbeVanButton returns
        /// without setting it.
        /// </summary>
        ToPelbeVanBtn btnStatus { get; set; }
        public UISwiggyOrder()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Doubles backslashes and single quotes so the order id can sit inside the single-quoted
        /// MySQL literals below, for example O'Neil becomes O''Neil; null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? "").Replace("\\", "\\\\").Replace("'", "''");
        }
        private async void btnToPelbeVan_Click(object sender, RoutedEventArgs e)
        {
            var swiggyOrderWindow = new PelbeVan.Woo.SwiggyOrder();
            swiggyOrderWindow.Close();

            // Get the current order from DataContext
            _swg = this.DataContext as SwgOrder;
            // With no order bound, nothing happens and the close event is not raised.
            if (_swg == null) return;

            // Must run before the dispatch, because it sets btnStatus from the database lookup.
            await SetAddToPelbeVanButton();
            if (btnStatus == ToPelbeVanBtn.InSwiggy)
                await AddToPelbeVan();
            else if (btnStatus == ToPelbeVanBtn.InOrder)
                OpenOrder();
            else if (btnStatus == ToPelbeVanBtn.InSales)
                await OpenInvoice();

            // Close this UC after useraddtosinca done
            GoToPelbeVanClicked?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Take(1) runs the body once when the cart has items and never when it is empty. RefNo,
        /// mode and Table all come from the row whose ViaRef matches the order id.
        /// </summary>
        private async Task OpenInvoice()
        {
            string InvoiceNo = "";
            string mode = "";
            string table = "";
            foreach (SwgItem swgitem in _swg.cart.items.Take(1))
            {
                InvoiceNo = await PelbeVanDb.MySQLStringAsync("SELECT `RefNo` FROM `moredetails` WHERE coalesce(`MoreDetails`->>'$.Orderx.ViaRef','')='" + SqlText(_swg.order_id) + "'");
                mode = await PelbeVanDb.MySQLStringAsync("SELECT `mode` FROM `moredetails` WHERE coalesce(`MoreDetails`->>'$.Orderx.ViaRef','')='" + SqlText(_swg.order_id) + "'");
                table = await PelbeVanDb.MySQLStringAsync("SELECT `Table` FROM `moredetails` WHERE coalesce(`MoreDetails`->>'$.Orderx.ViaRef','')='" + SqlText(_swg.order_id) + "'");
                PelbeVanHelper2.GetService().OpenInvPreview(InvoiceNo, mode, table);
            }
        }
        public async Task AddToPelbeVan()
        {
            // Loads the items first, because the mapping in NewinvoiceM reads
            // ItemsModel._itemList.
            await PelbeVanItemHelper.LoadItems();

            if (SwiggyModel._SwiggyVM.OrderSummary == null)
            {
                PelbeVan.cs.MessageBox1.ShowN("Not available", "", MessageBoxStyle.OK);
                return;
            }

            await NewinvoiceM(BillMode.dinein_takeaway);
        }
        public async Task NewinvoiceM(BillMode billlmode)
        {
            /// 🔍 Log Swiggy Order Details
            PelbeVan.cs.MessageBox1.Debug(JsonConvert.SerializeObject(new
            {
                order_id = _swg.order_id,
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
                    i.item_id,
                    i.name,
                    i.quantity,
                    i.sub_total,
                    i.total,
                    i.final_sub_total,
                    i.restaurant_discount_hit,
                    charges = i.charges,                   // taxed, not_taxed, packing_charge
                    tax_expressions = i.tax_expressions    // item-level CGST/SGST
                })
            }, Formatting.Indented), "Swiggy Order JSON");

            // Created before mapping and disposed if the user cancels the mapping dialog.
            InvoiceMainDatas _InvoiceDtx = new InvoiceMainDatas();
            // Pre-scan: how many items in this cart are already mapped to PelbeVan items?
            foreach (SwgItem _swgitem in _swg.cart.items)
            {
                // Flags each item whose non-empty id matches a local item's Swiggy id and stores
                // that item's UID in SincAID; the first match wins.
                if (!string.IsNullOrEmpty(_swgitem.item_id) &&
                    ZendeRix.Models.ItemsModel._itemList.ItemList.Any(x => x.moredetails.ecom.Swiggy.id == _swgitem.item_id))
                {
                    _swgitem.FoundInPelbeVan = true;
                    _swgitem.SincAID = ZendeRix.Models.ItemsModel._itemList.ItemList
                        .FirstOrDefault(x => x.moredetails.ecom.Swiggy.id == _swgitem.item_id)?.UID?? "";
                }
            }
            // If any item is still unmapped, the dialog offers the local items that have no Swiggy
            // id, sorted by name.
            if (_swg.cart.items.Where(x=>x.FoundInPelbeVan==false).Count()>0)
            {
                _swg.cart.PelbeVanItems = ZendeRix.Models.ItemsModel._itemList.ItemList.Where(a => a.moredetails.ecom.Swiggy.id == "").OrderBy(x => x.Name).ToList();
                if (new PelbeVan.Woo.SwiggyOrderVerify() { DataContext = _swg.cart }.ShowDialog() != true)
                {
                    // On cancel, all acts as a foreach and clears SincAID on unmapped items, so
                    // picks made in the dialog are dropped.
                    _swg.cart.items.All(x=>{ if (x.FoundInPelbeVan == false) x.SincAID = "";  return true; });
                    _InvoiceDtx.Dispose();
                    return;
                }
            }


            // For example, item A at 100 × 2 and item B at 50 × 1 give a gross of 250. Adding
            // packing of 20 and subtracting discounts of 10 gives a base of 260. A GST of 13 gives
            // 13/260×100 = 5%. The ×2, round, ÷2 steps snap the rate to the nearest half percent,
            // so 12.7 would also give 5%. A base of zero or less gives 0.
            double _swgGrossItems = _swg.cart.items.Sum(i => (double)i.sub_total * i.quantity);
            double _swgPacking = _swg.cart.charges?.packing_charge ?? 0;
            double _swgDiscount = _swg.cart.items.Sum(i => i.restaurant_discount_hit);
            double _swgBasePreTax = _swgGrossItems - _swgDiscount + _swgPacking;
            double _swgGstRate = _swgBasePreTax > 0
                ? Math.Round((double)_swg.gst / _swgBasePreTax * 100 * 2, MidpointRounding.AwayFromZero) / 2
                : 0;

            _InvoiceDtx.Orderx.orderType = "Home Delivery";
            foreach (SwgItem swgitem in _swg.cart.items)
            {
                // Items whose SincAID matches no local UID, including an empty one, are skipped
                // without notice.
                if (ZendeRix.Models.ItemsModel._itemList.ItemList.Any(x => x.UID == swgitem.SincAID))
                {
                    
                    ItemsMain _swgToPelbeVanItem = new ItemsMain();
                    _swgToPelbeVanItem = ZendeRix.Models.ItemsModel._itemList.ItemList.FirstOrDefault(x => x.UID == swgitem.SincAID);
                    // Fills _InvoiceData from the local item; the lines below then overwrite it
                    // with Swiggy's values.
                    await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData(_InvoiceDtx, false, _swgToPelbeVanItem);

                    double _lineGross = (double)swgitem.sub_total * swgitem.quantity;
                    // Spreads the packing charge by each line's share of the gross and then
                    // divides it per unit. With the example above, A gets 20×200/250 = 16, which
                    // is 8 per unit, and B gets 4. The result is 0 if gross, packing or quantity
                    // is not positive.
                    double _packingPerUnit = (_swgGrossItems > 0 && _swgPacking > 0 && swgitem.quantity > 0)
                        ? (_swgPacking * (_lineGross / _swgGrossItems)) / swgitem.quantity
                        : 0;

                    _InvoiceDtx._InvoiceData.Cess = 0;
                    _InvoiceDtx._InvoiceData.Tax = _swgGstRate;
                    _InvoiceDtx._InvoiceData.qty = (double)swgitem.quantity;
                    _InvoiceDtx._InvoiceData.price = (double)swgitem.sub_total;
                    _InvoiceDtx._InvoiceData.Name = swgitem.name;
                    // Walks backwards so RemoveAt does not skip entries. It drops packing
                    // categories copied from the local item, so only Swiggy's share is charged.
                    for (int i = _InvoiceDtx._InvoiceData.item_More.SCat.Count - 1; i >= 0; i--)
                    {
                        if (_InvoiceDtx._InvoiceData.item_More.SCat[i].type == "packing")
                            _InvoiceDtx._InvoiceData.item_More.SCat.RemoveAt(i);
                    }
                    if (_packingPerUnit > 0)
                    {
                        _InvoiceDtx._InvoiceData.item_More.SCat.Add(new ItemsModel.ServiceCategory
                        {
                            Desc = "Packing",
                            type = "packing",
                            active = true,
                            PriceWithoutTax = _packingPerUnit
                        });
                    }
                    _InvoiceDtx._InvoiceData.OnAddonChanged();
                    // Keeps the Swiggy price as the base selling price, marks it manual and stores
                    // the tax-inclusive price as it stands at this point.
                    _InvoiceDtx._InvoiceData.Sprice0 = _InvoiceDtx._InvoiceData.price;
                    _InvoiceDtx._InvoiceData.moreDetails.ManualSellingPrice = true;
                    _InvoiceDtx._InvoiceData.moreDetails.ManualPriceincTax = _InvoiceDtx._InvoiceData.PriceincTax;
                    // The discount is set only when Swiggy reports one, with the discount limit
                    // turned off; otherwise the line keeps whatever the helper set.
                    if (swgitem.restaurant_discount_hit > 0)
                    {
                        _InvoiceDtx._InvoiceData.ApplyDiscountLimit = false;
                        _InvoiceDtx._InvoiceData.TotalDiscountWithoutTax = swgitem.restaurant_discount_hit;
                    }
                    // Adds the line now, because the next item refills the same _InvoiceData
                    // fields.
                    await _InvoiceDtx.AddData();
                }
            }
            _InvoiceDtx.Orderx.Via = "Swiggy";
            // This is the value the moredetails lookups in this class match on.
            _InvoiceDtx.Orderx.ViaRef = _swg.order_id;
            _InvoiceDtx._windowType = SalesWindowType.multiBill;
            PelbeVanInvoiceHelper.ShowSalesWindow(_InvoiceDtx);
        }
        /// <summary>
        /// Every pass runs the same queries, so the last result counts; an empty cart leaves both
        /// strings empty.
        /// </summary>
        private async Task OpenOrder()
        {
            string _orderNo = "";
            string mode = "";
            foreach (SwgItem swgitem in _swg.cart.items)
            {
                _orderNo = await PelbeVanDb.MySQLStringAsync("SELECT `RefNo` FROM `moredetails` WHERE coalesce(`MoreDetails`->>'$.Orderx.ViaRef','')='" + SqlText(_swg.order_id) + "'");
                mode = await PelbeVanDb.MySQLStringAsync("SELECT `mode` FROM `moredetails` WHERE coalesce(`MoreDetails`->>'$.Orderx.ViaRef','')='" + SqlText(_swg.order_id) + "'");
            }
            BillMode _eBillMode = BillMode.unknown;
            // If the mode text does not parse, TryParse gives the enum's default value, and that
            // value replaces the dinein_takeaway set below.
            _ = Enum.TryParse(mode, out _eBillMode);
            InvoiceMainDatas _InvoiceDtx = new InvoiceMainDatas();
            _InvoiceDtx.BillMode = BillMode.dinein_takeaway;
            _InvoiceDtx.InvoiceNo = _orderNo;
            _InvoiceDtx.Table = "orders";
            _InvoiceDtx.BillMode = _eBillMode;
            _InvoiceDtx._windowType = SalesWindowType.multiBill;
            await _InvoiceDtx.LoadInvoice();
            PelbeVanInvoiceHelper.ShowSalesWindow(_InvoiceDtx);
        }
        /// <summary>
        /// Hides the button and returns as soon as it meets an item with an empty id, leaving
        /// btnStatus as it was. Otherwise each item repeats the same lookup, and the last one
        /// decides. An empty cart changes nothing.
        /// </summary>
        private async Task SetAddToPelbeVanButton()
        {
            foreach (SwgItem swgitem in _swg.cart.items)
            {
                if (swgitem.item_id == "")
                {
                    btnToPelbeVan.Visibility = Visibility.Collapsed;
                    return;
                }
                string table = await PelbeVanDb.MySQLStringAsync("SELECT `Table` FROM `moredetails` WHERE coalesce(`MoreDetails`->>'$.Orderx.ViaRef','')='" + SqlText(_swg.order_id) + "'");
                btnToPelbeVan.Visibility = Visibility.Visible;
                if (table == "orders")
                {
                    btnToPelbeVan.Content = "To Sales";
                    btnStatus = ToPelbeVanBtn.InOrder;
                }
                else if (table == "sales_items")
                {
                    btnToPelbeVan.Content = "View Invoice";
                    btnStatus = ToPelbeVanBtn.InSales;
                }
                else
                {
                    // Any other table value, including no matching row, means the order is not yet
                    // in the database.
                    btnToPelbeVan.Content = "Add to PelbeVan";
                    btnStatus = ToPelbeVanBtn.InSwiggy;
                }
            }
        }
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Raises the same event as the action button, so the host closes the control either way.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close this UC popup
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
    }
}
