/*
 * Lists Swiggy orders from the shared SwiggyModel view model and shows one of them in the
 * cardSwiggy detail card. The constructor binds the list to restaurantData and puts the first
 * order of the flattened restaurant orders into the card. A list row's select button swaps the
 * card to that row's order. The card's GoToPelbeVanClicked handler is attached on Loaded and
 * detached on Closed, and several handlers simply close the window.
 */
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace PelbeVan.Woo
{
    /// <summary>
    /// Interaction logic for SwiggyOrder.xaml
    /// </summary>
    public partial class SwiggyOrder : Window
    {
        private enum ToPelbeVanBtn
        {
            InZomato, InOrder, InSales,
        }
        private List<ZendeRix.Models.SwiggyModel.SwgOrder> _swg = new();
        public SwiggyOrder()
        {
            InitializeComponent();

            // If OrderSummary is null, the null-conditional leaves the list's DataContext null.
            listAllOrder.DataContext = ZendeRix.Models.SwiggyModel._SwiggyVM.OrderSummary?.restaurantData;
            listAllOrder.Items.Refresh();

            // SelectMany flattens the orders of all restaurants. FirstOrDefault gives null when
            // there are none, and a null restaurantData also yields null.
            var fSwg = ZendeRix.Models.SwiggyModel._SwiggyVM.OrderSummary?
          .restaurantData?
          .SelectMany(r => r.orders)
          .FirstOrDefault();

            // With no order found, the card keeps its inherited DataContext.
            if (fSwg != null)
            {
                this.cardSwiggy.DataContext = fSwg;
            }

        }

        private void btnToPelbeVan_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Paired with the removal in Window_Closed, so the handler stays attached only while
            // the window is open.
            cardSwiggy.GoToPelbeVanClicked += CardSwiggy_GoToPelbeVanClicked;
        }
        private void Window_Closed(object sender, EventArgs e)
        {
            cardSwiggy.GoToPelbeVanClicked -= CardSwiggy_GoToPelbeVanClicked;
        }

        private void CardSwiggy_GoToPelbeVanClicked(object? sender, EventArgs e)
        {
            Close();
        }

        private void CardSwiggy_RequestClose(object? sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Any mouse button pressed on the grid closes the window.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {

            Close();
        }

        private void btnReady_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnSelectOrder_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row's SwgOrder. Any other type, or a non-Button
            // sender, leaves the card unchanged.
            var order = (sender as Button)?.DataContext as ZendeRix.Models.SwiggyModel.SwgOrder;
            if (order != null)
            {
                this.cardSwiggy.DataContext = order;
            }
        }

        private void cardSwiggy_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // GetWindow(this) resolves to this window, so releasing the left button on the card
            // closes it.
            var window = Window.GetWindow(this);
            window?.Close();
        }

        private void cardSwiggy_RequestClose_1(object sender, EventArgs e)
        {

        }
    }
}
