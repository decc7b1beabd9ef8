using System;
using System.Collections.Generic;
using System.Windows;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.Sales
{
    /// <summary>
    /// The earlier sales of a bill line's item (H on a bill line): date, bill, customer, quantity
    /// and price, newest first (the last 200), for the bill's customer when one is given.
    /// </summary>
    public partial class ItemHistory : Wpf.Ui.Controls.FluentWindow
    {
        public ItemHistory(InvoiceData line)
        {
            InitializeComponent();
            tbItem.Text = line?.Name ?? "";
            // From the menu no bill line comes: the item is picked here, and its sales are listed as for a line.
            if (line == null)
            {
                LoadItems();
                cbItem.Visibility = Visibility.Visible;
            }
        }

        /// <summary>Gives the picker the loaded items, loading them first when none are loaded.</summary>
        private async void LoadItems()
        {
            if (ZendeRix.Models.ItemsModel._itemList?.ItemList == null || !ZendeRix.Models.ItemsModel._itemList.ItemList.Any())
                await PelbeVanItemHelper.LoadItems();
            cbItem.ItemsSource = ZendeRix.Models.ItemsModel._itemList.ItemList;
        }

        private void Item_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cbItem.SelectedItem is not ZendeRix.Models.ItemsModel.ItemsMain item) return;
            tbItem.Text = item.Name;
            LoadSales(item.UID, "");
        }

        /// <summary>
        /// Lists the sales of item <paramref name="uid"/>; <paramref name="customer"/> (the customer's
        /// id or name, as the callers hold it) narrows them to that customer, empty lists every
        /// customer. Returned, disabled and cancelled bills are left out.
        /// </summary>
        public async void LoadSales(string uid, string customer)
        {
            try
            {
                var rows = await PelbeVanDb.MySQLSelectAdaAsync(
                    "SELECT `Date`, `InvoiceNo` AS 'Invoice', `CosName` AS 'Customer', `Qty`, `Price`, `Disc`, `GTotal` AS 'Total' " +
                    "FROM `sales_items` WHERE `ItemID` = @uid AND `invoicetype` NOT IN ('Return','Disable','Cancelled') " +
                    "AND (@cus = '' OR `Cosid` = @cus OR `CosName` = @cus) ORDER BY `Date` DESC, `slno` DESC LIMIT 200;",
                    true, new Dictionary<string, object?> { ["@uid"] = uid ?? "", ["@cus"] = (customer ?? "").Trim() });
                dgSales.ItemsSource = rows?.DefaultView;
                tbSummary.Text = $"{rows?.Rows.Count ?? 0} sales";
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Item history");
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
