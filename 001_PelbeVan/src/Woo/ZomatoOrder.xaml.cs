using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static ZendeRix.Models.Zomato;

namespace PelbeVan.Woo
{
    /// <summary>
    /// A Zomato order. With no order id it lists the orders of the group opened in the widget
    /// (Zomato._ZomVM.SelectedOrderGroup); with an id it shows that order from the order history.
    /// "Bill in PelbeVan" opens a new home-delivery bill tagged with the order (Via Zomato, ViaRef
    /// the order id), so once saved the order no longer counts as unattended.
    /// </summary>
    public partial class ZomatoOrder : Window
    {
        private string _orderId;

        public ZomatoOrder(string orderId)
        {
            InitializeComponent();
            Title = ZendeRix.Properties.language.lang.Zomato;
            if (string.IsNullOrEmpty(orderId))
            {
                var ids = _ZomVM.SelectedOrderGroup?.entities?.Select(x => x.ToString()).ToList() ?? new();
                listOrders.ItemsSource = ids;
                if (ids.Count > 0) listOrders.SelectedIndex = 0;
                else ShowOrder("");
            }
            else
            {
                listOrders.Visibility = Visibility.Collapsed;
                ShowOrder(orderId);
            }
        }

        private void ShowOrder(string orderId)
        {
            _orderId = orderId ?? "";
            tbTitle.Text = string.IsNullOrEmpty(_orderId) ? ZendeRix.Properties.language.lang.Nodatatoshow : "#" + _orderId;
            var snippet = _ZomHistoryVM.History?.snippets?.FirstOrDefault(s => s.id?.ToString() == _orderId);
            listInfo.ItemsSource = snippet?.infoList?.Where(x => x?.rightText != null).ToList();
            btnToPelbeVan.IsEnabled = !string.IsNullOrEmpty(_orderId);
        }

        private void listOrders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listOrders.SelectedItem is string id) ShowOrder(id);
        }

        private async void btnToPelbeVan_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_orderId)) return;
            // An order already billed here is not billed twice.
            var billed = await ZendeRixHelper.EcomOrdersInPelbeVan(new[] { _orderId });
            if (billed.Contains(_orderId))
            {
                MessageBox2.GetService().Alert($"Zomato order #{_orderId} is already billed.", ZendeRix.Properties.language.lang.Zomato);
                return;
            }
            var invoice = new InvoiceMainDatas(ZendeRix.Constants.SalesWindowType.Trading);
            invoice.Orderx.orderType = "Home Delivery";
            invoice.Orderx.Via = "Zomato";
            invoice.Orderx.ViaRef = _orderId;
            Close();
            PelbeVanInvoiceHelper.ShowSalesWindow(invoice);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
