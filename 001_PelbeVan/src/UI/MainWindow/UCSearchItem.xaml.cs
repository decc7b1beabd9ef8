/*
 * Lets the user filter the items table and pick one item for the current invoice. On load, seven
 * filter combo boxes are cleared and refilled with "All" followed by the distinct non-empty values
 * of one column or JSON field each. Every combo selection change and every edit of the search text
 * calls queryBuilder, which turns the current choices into extra SQL conditions and binds the grid
 * to the result. Double-clicking a grid row copies that item's UID into the current invoice,
 * converts the item into invoice data and hides the search dialog.
 */
using MySql.Data.MySqlClient;
using PelbeVan.cs;
using ZendeRix.cs;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.VM;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.MainWindow
{
    public partial class UCSearchItem : UserControl
    {
        public UCSearchItem()
        {
            InitializeComponent();
        }

        public void ShowDialog()
        {
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Filling happens on Loaded, so the combos are empty until the control is shown.
            LoadComboBoxs();
        }

        public async void LoadComboBoxs()
        {
            // Clearing first keeps a reload from duplicating entries; "All" is then added at index
            // 0, which queryBuilder treats as "no filter for this combo".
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

            // The seven lookups are awaited one after another, and each returns distinct,
            // non-empty values sorted by name in a single "Name" column.
            DataTable dtDept = await PelbeVanDb.MySQLSelectAda("SELECT DISTINCT(`Category`) AS 'Name' FROM items WHERE `Category`!='' ORDER BY `Category`; ",true);
            DataTable dtCat = await PelbeVanDb.MySQLSelectAda("SELECT DISTINCT(`main`) AS 'Name' FROM items WHERE `main`!='' ORDER BY `main`; ",true);
            DataTable dtSub = await PelbeVanDb.MySQLSelectAda("SELECT DISTINCT(`sub`) AS 'Name' FROM items WHERE `sub`!='' ORDER BY `sub`; ",true);
            DataTable dtCompany = await PelbeVanDb.MySQLSelectAda("SELECT DISTINCT(`company`) AS 'Name' FROM items WHERE `company`!='' ORDER BY `company`; ",true);
            DataTable dtBrand = await PelbeVanDb.MySQLSelectAda("SELECT DISTINCT(`Brand`) AS 'Name' FROM items WHERE `Brand`!='' ORDER BY `Brand`; ",true);
            // Colour and pattern come from JSON paths inside `moredetails`; COALESCE turns a
            // missing key into '' so that the != '' test drops it along with empty or '{}'
            // documents.
            DataTable dtColor = await PelbeVanDb.MySQLSelectAda("SELECT DISTINCT(COALESCE(`moredetails`->>'$.StockDetails.Colour','')) AS 'Name' FROM items WHERE `moredetails` NOT IN ('','{}') AND COALESCE(`moredetails`->>'$.StockDetails.Colour','')!='' ORDER BY COALESCE(`moredetails`->>'$.StockDetails.Colour',''); ", true);
            DataTable dtPattern = await PelbeVanDb.MySQLSelectAda("SELECT DISTINCT(COALESCE(`moredetails`->>'$.StockDetails.Pattern','')) AS 'Name' FROM items WHERE `moredetails` NOT IN ('','{}') AND COALESCE(`moredetails`->>'$.StockDetails.Pattern','')!='' ORDER BY COALESCE(`moredetails`->>'$.StockDetails.Pattern','');", true);
             
            // A null table is skipped, leaving that combo with only "All".
            if (dtDept != null)
            {
                foreach (DataRow dr in dtDept.Rows)
                {
                    DepartmentCombo.Items.Add(dr["Name"].ToString());
                }
            }
            if (dtCat != null)
            {
                foreach (DataRow dr in dtCat.Rows)
                {
                    CategoryCombo.Items.Add(dr["Name"].ToString());
                }
            }
            if (dtSub != null)
            {
                foreach (DataRow dr in dtSub.Rows)
                {
                    SubCatCombo.Items.Add(dr["Name"].ToString());
                }
            }
            if (dtCompany != null)
            {
                foreach (DataRow dr in dtCompany.Rows)
                {
                    CompanyCombo.Items.Add(dr["Name"].ToString());
                }
            }
            if (dtBrand != null)
            {
                foreach (DataRow dr in dtBrand.Rows)
                {
                    BrandCombo.Items.Add(dr["Name"].ToString());
                }
            }
            if (dtColor != null)
            {
                foreach (DataRow dr in dtColor.Rows)
                {
                    ColorCombo.Items.Add(dr["Name"].ToString());
                }
            }
            if (dtPattern != null)
            {
                foreach (DataRow dr in dtPattern.Rows)
                {
                    PatternCombo.Items.Add(dr["Name"].ToString());
                }
            }
            // Index 0 is "All", so after a load no combo restricts the query.
            DepartmentCombo.SelectedIndex = 0;
            CategoryCombo.SelectedIndex = 0;
            SubCatCombo.SelectedIndex = 0;
            CompanyCombo.SelectedIndex = 0;
            BrandCombo.SelectedIndex = 0;
            ColorCombo.SelectedIndex = 0;
            PatternCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Shared by the filter combos; it ignores the transient state where a combo has no
        /// selection or no items, for example right after Items.Clear.
        /// </summary>
        private void cmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cmb = (ComboBox)sender;
            if (cmb.SelectedItem==null)
            {
                return;
            }
            if (cmb.Items.Count == 0)
            {
                return;
            }
            queryBuilder();
        }

        /// <summary>
        /// Escapes a value for a single-quoted MySQL string literal; null is treated as empty.
        /// </summary>
        private static string sqlText(string value)
        {
            return MySqlHelper.EscapeString(value ?? "");
        }

        /// <summary>
        /// Each active filter appends one " AND ..." term to the base query. For example, search
        /// "ab" with Brand "X" produces " AND ( `Name` LIKE '%ab%' OR `UID` LIKE '%ab%' OR `Code`
        /// LIKE '%ab%') AND `Brand` = 'X' ".
        /// </summary>
        public void queryBuilder()
        {
            string query = "";

            if (!string.IsNullOrEmpty(txtSearch.Text))
            {
                query += " AND ( `Name` LIKE '%" + sqlText(txtSearch.Text) + "%' OR  `UID` LIKE '%" + sqlText(txtSearch.Text) + "%' OR  `Code` LIKE '%" + sqlText(txtSearch.Text) + "%') ";
            }
            // The first five combos use != 0, so a SelectedIndex of -1 adds a term comparing with
            // '' (a null SelectedItem escapes to empty); colour and pattern use > 0 and skip that
            // case.
            if (DepartmentCombo.SelectedIndex != 0)
            {
                query += " AND `Category` = '" + sqlText(DepartmentCombo.SelectedItem as string) + "' ";
            }
            if (CategoryCombo.SelectedIndex != 0)
            {
                query += " AND `main` = '" + sqlText(CategoryCombo.SelectedItem as string) + "' ";
            }
            if (SubCatCombo.SelectedIndex != 0)
            {
                query += " AND `sub` = '" + sqlText(SubCatCombo.SelectedItem as string) + "' ";
            }
            if (CompanyCombo.SelectedIndex != 0)
            {
                query += " AND `company` = '" + sqlText(CompanyCombo.SelectedItem as string) + "' ";
            }
            if (BrandCombo.SelectedIndex != 0)
            {
                query += " AND `Brand` = '" + sqlText(BrandCombo.SelectedItem as string) + "' ";
            }
            if (ColorCombo.SelectedIndex > 0)
            {
                query += " AND COALESCE(`moredetails`->>'$.StockDetails.Colour','') = '" + sqlText(ColorCombo.SelectedItem as string) + "' ";
            }
            if (PatternCombo.SelectedIndex > 0)
            {
                query += " AND COALESCE(`moredetails`->>'$.StockDetails.Pattern','') = '" + sqlText(PatternCombo.SelectedItem as string) + "' ";
            }
            // SellingPrice is shown with VAT added and rounded to two places, e.g. 100 with VAT 15
            // gives 115.00; rows whose `v` is 'dis' are always excluded.
            string initQry = "SELECT `UID`,`Name`,`BuyingPrice`, round(`SellingPrice` + (`SellingPrice` * `VAT`/100),2) as 'SellingPrice',`BuyingPriceCtn` as 'OPrice',`SellingPriceCtn` as 'WPrice',`MRP`,`Category` AS 'Department',`main` AS 'Category', `sub` AS 'Subcategory',`company` AS 'Company',`Brand` FROM `items` WHERE `v` != 'dis' "+ query;

            // This uses the string-argument overload and its result is assigned to the grid's
            // DataContext without an await, unlike the awaited bool overload used for the combos.
            dgridItems.DataContext = PelbeVanDb.MySQLSelectAda(initQry,"");

        }

        private async void dgridItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgridItems.SelectedItem == null)
            {
                MessageBox1.ShowN("Select an item from the list", "No items selected", 2);
                return;
            }
            // The UID is read from the underlying DataRow of the selected row; an empty UID ends
            // the handler without a message.
            string uidx = ((DataRowView)dgridItems.SelectedItem).Row["UID"].ToString();
            if (uidx == "")
            {
                return;
            }
            // The UID is stored on the invoice before the conversion call, and the two UI flags
            // are cleared only after that call finishes.
            InvoiceStatic._CurrentInvoice._InvoiceData.uid = uidx;
            await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData(InvoiceStatic._CurrentInvoice, false, ZendeRix.Models.ItemsModel._itemList.GetItemByUid(uidx));
            InvoiceStatic._CurrentInvoice.UI.ItemSearchShow = false;
            InvoiceStatic._CurrentInvoice.UI.dialogSearchItem = false;
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The query is rebuilt on every text change, so each keystroke issues a new database
            // query.
            queryBuilder();

        }
    }
}
