/*
 * A WPF control that lists ordered items from the `orders` table for a chosen date range and,
 * optionally, one item. On load it fills the item combo box from the shared item list, sets both
 * date pickers to today and starts an item reload. The search button fills the grid, which the
 * print and export handlers then read. The combo box's first entry is "All", and the search treats
 * index 0 as no item filter.
 */
using System.Windows;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;
using static ZendeRix.cs.PelbeVanHelper1;
using PelbeVan.cs;
using ZendeRix.cs;
using FluentFTP.Helpers;
using QRCoder;
using MySqlConnector;
using ZendeRix;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanItemHelper;
using System;
using System.Windows.Input;
using System.Linq;
using static ZendeRix.Models.ItemsModel;

namespace PelbeVan.ViewModel.SALES
{
    /// <summary>
    /// Interaction logic for SalesOrderItemReport.xaml
    /// </summary>
    public partial class SalesOrderItemReport : UserControl
    {
        public SalesOrderItemReport()
        {
            InitializeComponent();
        }

        private void OrderItemsReport_Loaded(object sender, RoutedEventArgs e)
        {


            // The combo box is filled from whatever `_itemList` holds before `LoadItems` refreshes
            // it.
            Cmb_OrdItemsRptFn();
            FrmDate_SalesOrdRpt.SelectedDate = DateTime.Now;
            ToDate_SalesOrdRpt.SelectedDate = DateTime.Now;
            LoadItems();                    
          
             
        }



        /// <summary>
        /// Nothing here refills the combo box after the reload, so new items appear only once
        /// `Cmb_OrdItemsRptFn` runs again.
        /// </summary>
        private async void LoadItems()
        {
            await PelbeVanItemHelper.LoadItems();

        }

        private void Button_Click_minus_order(object sender, RoutedEventArgs e)
        {
            // The font size cannot shrink below 2: at 3 one click gives 2, and further clicks
            // change nothing.
            if (Dg_OrderItemsReport.FontSize > 2)
            {
                Dg_OrderItemsReport.FontSize -= 1;
            }
        }

        private void Button_Click_plus_order(object sender, RoutedEventArgs e)
        {
            Dg_OrderItemsReport.FontSize += 1;
        }
        private void salesorderExport_Click(object sender, RoutedEventArgs e)
        {
            // `.Value` needs a selected date, which the Loaded handler always sets. Titles use
            // dd/MM/yyyy, while the query uses yyyy-MM-dd.
            var from_date = FrmDate_SalesOrdRpt.SelectedDate.Value.ToString("dd/MM/yyyy");
            var to_date = ToDate_SalesOrdRpt.SelectedDate.Value.ToString("dd/MM/yyyy");
            // "to" is joined without surrounding spaces, so the two dates run into it in the
            // exported title.
            PelbeVanExcelHelper.toExcel("Sales items order report From " + from_date + "to" + to_date + "", Dg_OrderItemsReport);

        }

        public void Cmb_OrdItemsRptFn()
        {
            var list = ZendeRix.Models.ItemsModel._itemList.ItemList.ToList();

            Name_SalesOrdItemReport.Items.Clear();



            // The "All" entry sits at index 0, and the search relies on that position.
            ComboBoxItem item = new ComboBoxItem();
            item.Tag = "All";
            item.Content = "All";
            Name_SalesOrdItemReport.Items.Add(item);

            if (list != null && list.Count() > 0)
            {
                foreach (var itemlist in list)
                {
                    ComboBoxItem Item = new ComboBoxItem();
                    // The Tag keeps the UID, but the search filters by the displayed name.
                    Item.Tag = itemlist.UID;
                    Item.Content = itemlist.Name;

                    Name_SalesOrdItemReport.Items.Add(Item);
                }

            }
            Name_SalesOrdItemReport.SelectedIndex = 0;
        }



        private void Btm_SalesOrderReport_Click(object sender, RoutedEventArgs e)
        {
            var from_date = FrmDate_SalesOrdRpt.SelectedDate.Value.ToString("dd/MM/yyyy");
            var to_date = ToDate_SalesOrdRpt.SelectedDate.Value.ToString("dd/MM/yyyy");

            var date = "Sales items order report From " + from_date + "to" + to_date + "";
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("SALES ITEM ORDER REPORT", date, Dg_OrderItemsReport,null,null,null,null,null,null,null, 1, Key: "Report");
        }

        private void button3_excelday_ClickR(object sender, RoutedEventArgs e)
        {
            var from_date = FrmDate_SalesOrdRpt.SelectedDate.Value.ToString("dd/MM/yyyy");
            var to_date = ToDate_SalesOrdRpt.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVan.cs.PelbeVanExcelHelper.toExcel("Sales items order report From " + from_date + "to" + to_date + "", Dg_OrderItemsReport);

        }
        private void Btn_SearchSalesOrdItem_Click(object sender, RoutedEventArgs e)
        {
            string ItemFilter = "";
            if (Name_SalesOrdItemReport.SelectedItem != null)
            {
                // An index above 0 skips the "All" entry, so only a real item adds a filter.
                if (Name_SalesOrdItemReport.SelectedIndex > 0)
                {
                    // The item's name is escaped before it goes into the SQL, and it is matched
                    // against the `Item` column.
                    ItemFilter = "and `Item`= '" + MySqlHelper.EscapeString(Name_SalesOrdItemReport.Text) + "' ";
                }

            }
           
            // The derived table resets the user variable `@a` to 0, and `@a:=@a+1` then numbers
            // the result rows 1, 2, 3 and so on. `between` includes both end dates.
            Dg_OrderItemsReport.DataContext = PelbeVanDb.MySQLSelectAda(
                "SELECT @a:=@a+1 AS '#', `invvid` AS 'Order No'" +
                        ", DATE_FORMAT(`Date`,'%d/%m/%Y') AS 'Order Date'" +
                        ",`ItemID`,`Item`,`Qty`" +
                        " from (SELECT @a:= 0) AS a" +
                        ", `orders`" +
                                       " where (`Date` between '" + FrmDate_SalesOrdRpt.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + ToDate_SalesOrdRpt.SelectedDate.Value.ToString("yyyy-MM-dd") + "' ) " + ItemFilter + " ;","");

        }
    }
}
