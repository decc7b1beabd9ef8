/*
 * Search window that writes the chosen item's UID into the _InvoiceData of the InvoiceMainDatas it
 * was given. The constructor fills four filter lists, each headed by All. Each change of the
 * search text, and the button, builds a query from the typed words and the filters, binds the
 * table to result and selects the first row. Arrow keys in the search box move the selection;
 * Enter on a result writes its UID and closes, and Escape closes without writing.
 */
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix.Models.SalesModel;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan
{
    /// <summary>
    /// Interaction logic for searchitem.xaml
    /// </summary>
    public partial class searchitem : Window
    {
        ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx;
        public searchitem(ZendeRix.Models.SalesModel.InvoiceMainDatas InvoiceDtx)
        {
            _InvoiceDtx = InvoiceDtx;
            InitializeComponent();
            this.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(HandleKeyDownEvent));
            searchbox.Focus();
            loadDepart();
            loadcategory("");
            loadCompany();
            loadBrand();
        }


        public void loadDepart()
        {
            // Unlike the other loaders this one does not clear the list first, so it relies on
            // running once.
            DataTable dt1 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT * FROM  `category`", "");
      
            DepartmentCombo.Items.Add("All");
            foreach (DataRow dr1 in dt1.Rows)
            {
                DepartmentCombo.Items.Add(dr1["category"].ToString());
            }

            DepartmentCombo.Text = "All";
        }
        public void loadcategory(string ss)
        {
            CategoryCombo.Items.Clear();
            CategoryCombo.Items.Add("All");
            // Only maincat rows whose main matches the given department are listed; empty or All
            // leaves just All.
            if (!string.IsNullOrEmpty(ss) && ss!="All")
            {
                DataTable dt1 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT * FROM  `maincat` where main='" + ZendeRix.cs.PelbeVanDb.MEs(ss) + "'", "");
                foreach (DataRow dr1 in dt1.Rows)
                {
                    CategoryCombo.Items.Add(dr1["category"].ToString());
                }
            }
            CategoryCombo.Text = "All";
        }
        public void loadCompany()
        {
            CompanyCombo.Items.Clear();
            CompanyCombo.Items.Add("All");
            // A NULL company becomes an empty-string entry.
            DataTable dt1 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT distinct(company) as 'company' FROM items ;", "");
            foreach (DataRow dr1 in dt1.Rows)
            {
                CompanyCombo.Items.Add(dr1["company"].ToString());
            }
            CompanyCombo.Text = "All";
        }
        public void loadBrand()
        {
            Brandcombo.Items.Clear();
            Brandcombo.Items.Add("All");
            DataTable dt1 = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT distinct(Brand) as 'brand' FROM items ;", "");
            foreach (DataRow dr1 in dt1.Rows)
            {
                Brandcombo.Items.Add(dr1["brand"].ToString());
            }
            Brandcombo.Text = "All";
        }
        void HandleKeyDownEvent(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void search()
        {
            try
            {

                // The text is escaped before the split, so each word is escaped too; two spaces in
                // a row give an empty word that matches any name.
                string[] m = ZendeRix.cs.PelbeVanDb.MEs(searchbox.Text).Split(' ');
                string Brand = "";
                string Company = "";
                string Category = "";
                string main = "";
                string Size = "";
                // Filters other than All become AND clauses placed after the closing parenthesis,
                // so they restrict every alternative inside it.
                if (DepartmentCombo.Text != "All") { Category = " and `Category`='" + ZendeRix.cs.PelbeVanDb.MEs(DepartmentCombo.Text) + "'  "; }
                if (CategoryCombo.Text != "All") { main = " and `main`='" + ZendeRix.cs.PelbeVanDb.MEs(CategoryCombo.Text) + "'  "; }
                if (CompanyCombo.Text != "All") { Company = " and `company`='" + ZendeRix.cs.PelbeVanDb.MEs(CompanyCombo.Text) + "'  "; }
                if (Brandcombo.Text != "All") { Brand = " and `Brand`='" + ZendeRix.cs.PelbeVanDb.MEs(Brandcombo.Text) + "' "; }
                if (!string.IsNullOrEmpty(searchbox_Copy.Text)) { Size = " and `size`='" + ZendeRix.cs.PelbeVanDb.MEs(searchbox_Copy.Text) + "'  "; }


                string _looop = "";
                string ssearchinput = searchbox.Text;
                // Words from 1 on add AND name LIKE clauses, then the full text is ORed in as
                // exact code or UID, or part of ACode or Description. AND binds tighter than OR,
                // so red shirt matches names with both words, or code red shirt.
                for (int i = 1; i <= m.Length - 1; i++)
                {
                    _looop = _looop + "AND `name` LIKE '%" + m[i] + "%' ";
                }
                _looop = _looop + "  or `code` ='" + ZendeRix.cs.PelbeVanDb.MEs(ssearchinput) + "' or `uid` ='" + ZendeRix.cs.PelbeVanDb.MEs(ssearchinput) + "' or `ACode`  like '%" + ZendeRix.cs.PelbeVanDb.MEs(ssearchinput) + "%'  or `Description`  like '%" + ZendeRix.cs.PelbeVanDb.MEs(ssearchinput) + "%'  ";

                string sql;

                // ACode joins each item's codeadv codes with commas, so the LIKE matches any of
                // them. SPriceWithTax rounds to a whole number: 100 with VAT 18 gives 118.
                sql = "SELECT UID,Name,Quantityin,supplier,ROUND(BuyingPrice,2) AS 'BuyingPrice',cost,ROUND(SellingPrice,2) AS 'SellingPrice',ROUND(SellingPrice+(`SellingPrice`*`VAT`/100)) as 'SPriceWithTax',MRP FROM   items i left outer join (select maincode, GROUP_CONCAT(Code SEPARATOR ',') as 'ACode' from codeadv group  by maincode) x on i.`UID`=x.maincode where (`Name` like '%" + m[0] + "%' " + _looop + ") " + Category + main + Company + Brand + Size;
                result.DataContext = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(sql, "");
                result.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                cs.MessageBox1.ShowE(ex.Message, "Search", 2);
            }
        }

        private void TextBox_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            search();
        }

        private void result_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (result.SelectedItem == null) return;
                string _uid = ((System.Data.DataRowView)result.SelectedItem).Row["UID"].ToString();
                _InvoiceDtx._InvoiceData.uid = _uid;
                this.Close();
            }
        
            else if (e.Key != Key.Down && e.Key != Key.Up)
            {
               
                // Any key but Enter and the arrows sends focus back to the search box so typing
                // continues there.
                searchbox.Focus();
            }
        }

        private void searchbox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                result.Focus();
                // Up from the first row asks for index -1, which clears the selection.
                result.SelectedIndex = result.SelectedIndex + 1;
            }
            if (e.Key == Key.Up)
            {
                result.Focus();
                result.SelectedIndex = result.SelectedIndex - 1;
            }
        }

        private void result_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { e.Handled = false; }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            search();
        }
    }
}
