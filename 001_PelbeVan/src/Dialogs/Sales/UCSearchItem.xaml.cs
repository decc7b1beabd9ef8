/*
 * Lets the user filter items by search text and seven combo boxes, then on double-click puts the
 * chosen item into the invoice data shared through the constructor. Each combo starts with an
 * "All" entry at index 0, followed by distinct values from the in-memory item list.
 * queryBuilderAsync turns the text and the first five combos into SQL conditions on the items
 * table and streams the rows. It then narrows them by colour and pattern in memory against that
 * same item list. Typing is debounced, and a version counter makes sure only the newest query
 * fills the grid.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.Models;
using static ZendeRix.Models.Sales;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Stock;
using ZendeRix.cs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Printing;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// Interaction logic for UCSearchItem.xaml
    /// </summary>
    public partial class UCSearchItem : UserControl
    {
       
        /// <summary>
        /// Shared invoice state: it is the DataContext, and the item picked by double-click is
        /// written into it.
        /// </summary>
        InvoiceMainDatas InvoiceDtx;
        /// <summary>
        /// Supplied by the caller and cancelled once an item has been chosen, signalling that the
        /// search is finished.
        /// </summary>
        CancellationTokenSource cancellationTokenSource;

        public UCSearchItem(InvoiceMainDatas _InvoiceDtx, CancellationTokenSource _cancellationTokenSource)
        {
            InvoiceDtx = _InvoiceDtx;
            this.cancellationTokenSource = _cancellationTokenSource;
            this.DataContext = InvoiceDtx;
            InitializeComponent();
        }

        public void ShowDialog()
        {

        }

         
    
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
           
            LoadComboBoxs();
        }

        /// <summary>
        /// Index 0 of every combo is the "All" placeholder, and queryBuilderAsync relies on this by
        /// treating index 0 as no filter. DistinctBy keeps the first occurrence of each value, so
        /// entries appear in item-list order rather than sorted.
        /// </summary>
        public async void LoadComboBoxs()
        {
            //ComboBox
            DepartmentCombo.Items.Clear();
            CategoryCombo.Items.Clear();
            SubCatCombo.Items.Clear();
            CompanyCombo.Items.Clear();
            BrandCombo.Items.Clear();
            ColorCombo.Items.Clear();
            PatternCombo.Items.Clear();
            DepartmentCombo.Items.Add("All");
            CategoryCombo.Items.Add("All");
            SubCatCombo.Items.Add("All");
            CompanyCombo.Items.Add("All");
            BrandCombo.Items.Add("All");
            ColorCombo.Items.Add("All");
            PatternCombo.Items.Add("All");


            // Category List 
            foreach (var item in ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.Category).Select(x => x.Category).ToList())
            {
                DepartmentCombo.Items.Add(item);
            }
            foreach (var item in ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.main).Select(x => x.main).ToList())
            {
                CategoryCombo.Items.Add(item);
            }
            foreach (var item in ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.sub).Select(x => x.sub).ToList())
            {
                SubCatCombo.Items.Add(item);
            }
            foreach (var item in ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.company).Select(x => x.company).ToList())
            {
                CompanyCombo.Items.Add(item);
            }
            foreach (var item in ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.Brand).Select(x => x.Brand).ToList())
            {
                BrandCombo.Items.Add(item);
            }
            // Colour and pattern come from nested stock details and are not in the SQL query, so
            // they are filtered in memory later.
            foreach (var item in ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.moredetails.StockDetails.Colour).Select(x => x.moredetails.StockDetails.Colour).ToList())
            {
                ColorCombo.Items.Add(item);
            }
            foreach (var item in ZendeRix.Models.ItemsModel._itemList.ItemList.DistinctBy(x => x.moredetails.StockDetails.Pattern).Select(x => x.moredetails.StockDetails.Pattern).ToList())
            {
                PatternCombo.Items.Add(item);
            }

            // set default item 
            DepartmentCombo.SelectedIndex = 0;
            CategoryCombo.SelectedIndex = 0;
            SubCatCombo.SelectedIndex = 0;
            CompanyCombo.SelectedIndex = 0;
            BrandCombo.SelectedIndex = 0;
            ColorCombo.SelectedIndex = 0;
            PatternCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Ignores events that have no selection or an empty list, for example after the items are
        /// cleared. Otherwise it reruns the whole search.
        /// </summary>
        private async void cmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox change = (ComboBox)sender;
            if (change.SelectedItem == null)
            {
                return;
            }
            if (change.Items.Count == 0)
            {
                return;
            }

            await queryBuilderAsync();
        }

        public async Task queryBuilderAsync()
        {
            // Each active filter appends an " AND ..." clause after the fixed `v` != 'dis'
            // condition in the SQL below. With no filters, every such row is returned.
            string query = "";

            // Search text query
            if (!string.IsNullOrEmpty(txtSearch.Text))
            {
                // The text goes through PelbeVanDb.MEs before being placed inside the quoted LIKE
                // patterns, and the same term is matched against Name, UID and Code.
                string safe = PelbeVanDb.MEs(txtSearch.Text);
                query += $" AND ( `Name` LIKE '%{safe}%' OR  `UID` LIKE '%{safe}%' OR  `Code` LIKE '%{safe}%') ";
            }


            // The Department combo maps to column `Category` and the Category combo to `main`,
            // matching the aliases in the SELECT.
            if (DepartmentCombo.SelectedIndex != 0)
            {
                query += $" AND `Category` = '{PelbeVanDb.MEs(DepartmentCombo.SelectedItem as string ?? "")}' ";
            }

            if (CategoryCombo.SelectedIndex != 0)
            {
                query += $" AND `main` = '{PelbeVanDb.MEs(CategoryCombo.SelectedItem as string ?? "")}' ";
            }

            if (SubCatCombo.SelectedIndex != 0)
            {
                query += $" AND `sub` = '{PelbeVanDb.MEs(SubCatCombo.SelectedItem as string ?? "")}' ";
            }
            if (CompanyCombo.SelectedIndex != 0)
            {
                query += $" AND `company` = '{PelbeVanDb.MEs(CompanyCombo.SelectedItem as string ?? "")}' ";
            }
            if (BrandCombo.SelectedIndex != 0)
            {
                query += $" AND `Brand` = '{PelbeVanDb.MEs(BrandCombo.SelectedItem as string ?? "")}' ";
            }

            // SellingPrice comes back with VAT added and rounded to two places. For example, 200
            // with VAT 15 gives 200 + 30 = 230.00. Carton prices are returned as OPrice and
            // WPrice.
            string sql = $"SELECT `UID`,`Name`,`BuyingPrice`, round(`SellingPrice` + (`SellingPrice` * `VAT`/100),2) as 'SellingPrice',`BuyingPriceCtn` as 'OPrice',`SellingPriceCtn` as 'WPrice',`MRP`,`Category` AS 'Department',`main` AS 'Category', `sub` AS 'Subcategory',`company` AS 'Company',`Brand` FROM `items` WHERE `v` != 'dis' {query}";

            // Each call takes a new number before awaiting, and a later call bumps the counter.
            // For example, if call 1 is still streaming when call 2 starts, call 1 ends with
            // myVersion 1 against _queryVersion 2 and leaves the grid alone.
            int myVersion = ++_queryVersion;   // 👈 mark this query
            var results = new List<ItemSearchRow>();

            // DBNull text becomes "" and DBNull numbers become null, so ItemSearchRow never holds
            // DBNull.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r => new ItemSearchRow
                                                        {
                                                            UID = r["UID"] is DBNull ? "" : r["UID"].ToString(),
                                                            Name = r["Name"] is DBNull ? "" : r["Name"].ToString(),
                                                            BuyingPrice = r["BuyingPrice"] is DBNull ? null : Convert.ToDouble(r["BuyingPrice"]),
                                                            SellingPrice = r["SellingPrice"] is DBNull ? null : Convert.ToDouble(r["SellingPrice"]),
                                                            OPrice = r["OPrice"] is DBNull ? null : Convert.ToDouble(r["OPrice"]),
                                                            WPrice = r["WPrice"] is DBNull ? null : Convert.ToDouble(r["WPrice"]),
                                                            MRP = r["MRP"] is DBNull ? null : Convert.ToDouble(r["MRP"]),
                                                            Department = r["Department"] is DBNull ? "" : r["Department"].ToString(),
                                                            Category = r["Category"] is DBNull ? "" : r["Category"].ToString(),
                                                            Subcategory = r["Subcategory"] is DBNull ? "" : r["Subcategory"].ToString(),
                                                            Company = r["Company"] is DBNull ? "" : r["Company"].ToString(),
                                                            Brand = r["Brand"] is DBNull ? "" : r["Brand"].ToString()
                                                        }))
            {
                results.Add(row);
       
            }

            // Colour and pattern are matched with Equals against the in-memory list, and the
            // matching uidx values are collected into a set. Rows whose UID is not in that set are
            // removed. An index of -1 counts as All here, like index 0.
            if (ColorCombo.SelectedIndex > 0 || PatternCombo.SelectedIndex > 0)
            {
                var uids = ZendeRix.Models.ItemsModel._itemList.ItemList
                    .Where(x => (ColorCombo.SelectedIndex <= 0 || Equals(x.moredetails.StockDetails.Colour, ColorCombo.SelectedItem))
                             && (PatternCombo.SelectedIndex <= 0 || Equals(x.moredetails.StockDetails.Pattern, PatternCombo.SelectedItem)))
                    .Select(x => x.uidx).ToHashSet();
                results = results.Where(r => uids.Contains(r.UID)).ToList();
            }

            // 🔥 Apply only if this is the latest request
            if (myVersion == _queryVersion)
            {
                dgridItems.DataContext = new ObservableCollection<ItemSearchRow>(results);
            }
        }

        /// <summary>
        /// Writes the chosen UID into the invoice data and passes the matching list item (null if
        /// no uidx matches) to ItemsMainToInvoiceData. It then hides the search view and cancels
        /// the caller's token source.
        /// </summary>
        private async void dgridItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgridItems.SelectedItem == null)
            {
                cs.MessageBox1.ShowN("Select an item from the list", "No items selected");
                return;
            }

            // A selection that is not an ItemSearchRow, or one with an empty UID, yields "" and
            // ends the handler without touching the invoice.
            string id = (dgridItems.SelectedItem as ItemSearchRow)?.UID ?? "";

            if (id == "")
            {
                return;
            }

            InvoiceDtx._InvoiceData.uid = id;

            var listItem = ZendeRix.Models.ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == id);


             await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData(InvoiceDtx, false, listItem);

            // Hiding and cancelling happen only after ItemsMainToInvoiceData has completed.
            InvoiceDtx.UI.ItemSearchShow = false;
            this.cancellationTokenSource.Cancel();

        }

        /// <summary>
        /// Replaced on every keystroke, and cancelling the old source stops its pending delay.
        /// </summary>
        private CancellationTokenSource _searchDebounce;
        /// <summary>
        /// Incremented by each queryBuilderAsync call. Only the call whose number still matches at
        /// the end updates the grid.
        /// </summary>
        private int _queryVersion = 0;

        private async void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // cancel previous delayed call
            _searchDebounce?.Cancel();
            _searchDebounce = new CancellationTokenSource();

            try
            {
                // Typing within 300 ms cancels this delay, which throws
                // OperationCanceledException, and that exception is swallowed, so only the last
                // keystroke in a burst runs the query. The cancellation covers only the delay; a
                // query already running is handled by the version check.
                await Task.Delay(300, _searchDebounce.Token); // wait 300ms delay
                await queryBuilderAsync();  // call your query only if no new typing happened
            }
            catch (OperationCanceledException) { }
        }
    }
}
