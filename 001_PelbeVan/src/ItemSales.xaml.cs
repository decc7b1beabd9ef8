/*
 * A WPF window that reports the sales of one item, with its data held in a SalesByItemVM. The
 * constructor puts the item's UID on that view model. On load the view model is initialised and
 * becomes the DataContext, every filter box is set to its first entry and the grid is filled.
 * LoadItemSales reloads the data and then shapes each row to fit the grouping the view model has
 * set. Other handlers open an invoice preview on double-click, resize the grid's font, and export
 * the same view model as an Excel or PDF report.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Linq;
using ZendeRix.VM.Sales;
using PelbeVan.Sales;
using PelbeVan.cs;

namespace PelbeVan
{
    public partial class ItemSales : System.Windows.Window
    {
        /// <summary>
        /// Created with the window so the constructor can set ItemUID before loading; it becomes
        /// the DataContext only after Initialize completes.
        /// </summary>
        public SalesByItemVM VM { get; set; } = new SalesByItemVM();

        public ItemSales(string uid)
        {
            InitializeComponent();
            VM.ItemUID = uid;
        }

        /// <summary>
        /// DataContext is assigned only after Initialize has finished, so bindings first see the
        /// initialised view model; the filters are then reset and the grid is filled.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await VM.Initialize();
            DataContext = VM;

            // Reset all filters to the first entry (index 0)
            Brand.SelectedIndex = Cmb_StaffName.SelectedIndex = AgentName.SelectedIndex = cmb_Supplier.SelectedIndex = 0;
            // The first load runs after the reset, so it uses the first entry of each filter.
            await LoadItemSales();
        }

        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Keeps the font size above 1: at 3 a click makes it 2, and at 2 the click does
            // nothing.
            if (invoicereport.FontSize > 2)
                invoicereport.FontSize -= 1;
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // No upper bound is applied when growing.
            invoicereport.FontSize += 1;
        }

        private void invoicereport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (invoicereport.SelectedItem != null)
                {
                    // The selected row is read as a SalesByItemModel to get its invoice number.
                    string invoiceNo = ((SalesByItemVM.SalesByItemModel)(invoicereport.SelectedItem)).InvoiceNo;
                    // Looks up the invoice type stored for that invoice in sales_items and passes
                    // it to the preview as the bill mode; a null invoice number is escaped as an
                    // empty string.
                    string billMode = ZendeRix.cs.PelbeVanDb.MySQLString("SELECT invoicetype FROM sales_items WHERE InvoiceNo = '" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(invoiceNo ?? "") + "'");

                    // Any exception in the lookup or the preview is caught and ignored, so the
                    // window stays as it was.
                    ZendeRix.cs.PelbeVanHelper2.GetService().OpenInvPreview(invoiceNo, billMode, "sales_items", true, true, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            if (invoicereport.SelectedItem != null)
            {
                System.Data.DataRowView row = (System.Data.DataRowView)invoicereport.SelectedItem;
                row.Row["BillNo"].ToString();
            }
        }

        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            await LoadItemSales();
        }

        /// <summary>
        /// Reloads the view model, then checks GroupByDate, GroupByItem and GroupByCategory in that
        /// order; the first one that equals true picks the row shape, and if none does the rows
        /// show full per-invoice detail.
        /// </summary>
        public async Task LoadItemSales()
        {
            await VM.ReLoadSalesByItem();

            if (VM.GroupByDate == true)
            {
                // In this shape TotalSelling carries GTotal, while the other shapes put
                // TotalSellingPrice in TotalSelling and GTotal in Selltotal.
                var query = VM.SalesByItemMainList.Select(x => new
                {
                    Date = x.Date.ToString("dd-MM-yyyy"),
                    Name = x.SelectItemsMain?.Name,
                    Quantityin = x.SelectItemsMain?.Quantityin,
                    Qty = x.Qty,
                    TBB = x.TotalBuyingPrice,
                    MRP = x.SelectItemsMain?.MRP,
                    TotalSelling = x.GTotal
                });
                // Select is lazy: the projection runs each time the grid enumerates it, over
                // whatever SalesByItemMainList holds at that moment.
                invoicereport.ItemsSource = query;
            }
            else if (VM.GroupByItem == true)
            {
                var query = VM.SalesByItemMainList.Select(x => new
                {
                    Name = x.SelectItemsMain?.Name,
                    Quantityin = x.SelectItemsMain?.Quantityin,
                    Qty = x.Qty,
                    TBB = x.TotalBuyingPrice,
                    TotalSelling = x.TotalSellingPrice,
                    MRP = x.SelectItemsMain?.MRP,
                    Selltotal = x.GTotal
                });
                invoicereport.ItemsSource = query;
            }
            else if (VM.GroupByCategory == true)
            {
                // Category rows carry no Name or Quantityin.
                var query = VM.SalesByItemMainList.Select(x => new
                {
                    Category = x.SelectItemsMain?.Category,
                    Qty = x.Qty,
                    TBB = x.TotalBuyingPrice,
                    TotalSelling = x.TotalSellingPrice,
                    MRP = x.SelectItemsMain?.MRP,
                    Selltotal = x.GTotal
                });
                invoicereport.ItemsSource = query;
            }
            else
            {
                // The ungrouped shape adds invoice number, UID, customer, mobile and agent, one
                // row per sale.
                var query = VM.SalesByItemMainList.Select(x => new
                {
                    Date = x.Date.ToString("dd-MM-yyyy"),
                    InvoiceNo = x.InvoiceNo,
                    UID = x.UID,
                    Name = x.SelectItemsMain?.Name,
                    Quantityin = x.SelectItemsMain?.Quantityin,
                    CustomerName = x.CustomerName,
                    CusMobile = x.CusMobile,
                    AgentName = x.AgentName,
                    Qty = x.Qty,
                    TBB = x.TotalBuyingPrice,
                    TotalSelling = x.TotalSellingPrice,
                    MRP = x.SelectItemsMain?.MRP,
                    Selltotal = x.GTotal
                });
                invoicereport.ItemsSource = query;
            }
            // Makes the grid re-read its items from the new source.
            invoicereport.Items.Refresh();
        }

        /// <summary>
        /// Moves the caret to the end and then selects the whole text, so focusing the box selects
        /// its content.
        /// </summary>
        private void uidtxt_Copy1_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }
        
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            // The returned task is discarded, so the click does not wait for the export to finish.
            _ = ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ZendeRix.Constants.ReportOutputExtension.excel, ZendeRix.Constants.PelbeVanReports.SalesByItemReport, VM, null);
        }
        private void btnPDF_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens ItemSalesByItemadd with this window as owner; Show rather than ShowDialog leaves
        /// this window usable meanwhile.
        /// </summary>
        public void LoadSalesByItem()
        {
            ItemSalesByItemadd SEC = new ItemSalesByItemadd(this);
            SEC.Owner = this;
            SEC.Show();
        }

        private void LoadCategory_MouseDoubleClick(object sender, MouseButtonEventArgs e) { }
        private void subcategory_MouseDoubleClick(object sender, MouseButtonEventArgs e) { }
        private void MainCategory_MouseDoubleClick(object sender, MouseButtonEventArgs e) { }
        private void LoadCategory_MouseUp(object sender, MouseButtonEventArgs e) { }
        private void LoadCategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { }
        private void LoadCategory_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { }
        private void subcategory_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { }
        private void LoadCategory_DropDownClosed(object sender, EventArgs e) { }
        private void subcategory_DropDownClosed(object sender, EventArgs e) { }

        private void printitemsale_Click(object sender, RoutedEventArgs e)
        {
            // The same report as the Excel button, written as PDF and likewise not awaited.
            _ = ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ZendeRix.Constants.ReportOutputExtension.pdf, ZendeRix.Constants.PelbeVanReports.SalesByItemReport, VM, null);
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            // Key handling is left to the shared helper.
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
