/*
 * Form for adding one item record. It opens with the given name and code, loads the unit list on
 * load, and Enter moves focus through the fields in a fixed order ending at the add button. Typing
 * a price with tax fills the selling price from it using the tax percent field. Saving takes the
 * next UID, inserts one row into items and closes; the other button closes without saving.
 */
using MaterialDesignThemes.Wpf;
using MySql.Data.MySqlClient;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;

namespace PelbeVan.Sales
{
    /// <summary>
    /// Interaction logic for newitemtemp.xaml
    /// </summary>
    public partial class newitemtemp 
    {
        public newitemtemp(string name,string code)
        {
            InitializeComponent();
            ItemnameNEW.Text = name;
            if(!string.IsNullOrEmpty(code))
            {
                ItemcodeNEW.Text = code;
            }
            else
            {
                // An empty or null code becomes the placeholder TempC.
                ItemcodeNEW.Text = "TempC";

            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            string _name = PelbeVanDb.MEs(ItemnameNEW.Text);
            string _des = PelbeVanDb.MEs(description.Text);
            string _Qin = PelbeVanDb.MEs(ItemQulityInNEW.Text);
            string _sup = PelbeVanDb.MEs(ItemBuyingPriceNEW.Text);
            string _price = PelbeVanDb.MEs(ItemSellingPriceNEW.Text);
            string _price2 = PelbeVanDb.MEs(ItemSellingPriceNEW_Copy1.Text);
            string _price3 = PelbeVanDb.MEs(ItemSellingPriceNEW_Copy.Text);
            // Next UID is the current maximum plus one; on an empty table COALESCE gives 1000, so
            // the first item gets 1001.
            string _UID = PelbeVanDb.MySQLString("select COALESCE(Max(`UID`),1000)+1 from  Items");
            // Columns go by field, not by name: ItemSellingPriceNEW_Copy1, the tax percent, goes
            // into VAT, ItemSellingPriceNEW_Copy into NameAli, ItemSellingPriceNEW into both
            // SellingPrice and MRP, and Disc is always 0.
            PelbeVanDb.MySQLWork("INSERT INTO `items` ( `UID`,`VAT`,`NameAli`,`Name`,`Description`, `Quantityin`,`BuyingPrice`, `SellingPrice`,`code`,`Disc`,`MRP`) VALUES ('" + _UID + "','"+_price2+"', '"+_price3+"','" + _name + "','"+_des+"',  '" + _Qin + "',  '" + _sup + "', '" + _price + "','"+PelbeVanDb.MEs(ItemcodeNEW.Text) +"','0','"+_price+"');", "Item Inserted", "");
            this.Close();
        }

        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            loadqunin();
            ItemcodeNEW.Focus();
        }

        public void loadqunin()
        {
            DataTable dt1 = PelbeVanDb.MySQLSelectAda("SELECT * FROM  `quntityin` ", "");
            ItemQulityInNEW.Items.Clear();
            foreach (DataRow dr1 in dt1.Rows)
            {
                ItemQulityInNEW.Items.Add(dr1["Quntityin"].ToString());
            }
            // Selects the last unit loaded; with no rows the index is -1 and both labels show only
            // a space.
            ItemQulityInNEW.SelectedIndex = ItemQulityInNEW.Items.Count - 1;
            // The unit shows in wol1 and ret1 with a leading space; the drop-down close handler
            // keeps them in step.
            wol1.Text = " " + ItemQulityInNEW.Text;
            ret1.Text = " " + ItemQulityInNEW.Text;
        }

        private void ItemQulityInNEW_DropDownClosed(object sender, EventArgs e)
        {
            wol1.Text = " " + ItemQulityInNEW.Text;
            ret1.Text = " " + ItemQulityInNEW.Text;
        }

        /// <summary>
        /// Enter order is code, name, unit, buying price, ItemSellingPriceNEW, its _Copy, its
        /// _Copy1, then add.
        /// </summary>
        private void ItemcodeNEW_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ItemnameNEW.Focus();
            }
        }

        private void ItemnameNEW_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ItemQulityInNEW.Focus();
            }
        }

        private void ItemQulityInNEW_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ItemBuyingPriceNEW.Focus();
            }
        }

        private void ItemBuyingPriceNEW_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ItemSellingPriceNEW.Focus();
            }
        }

        private void ItemSellingPriceNEW_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ItemSellingPriceNEW_Copy.Focus();
            }
        }

        private void ItemSellingPriceNEW_Copy_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ItemSellingPriceNEW_Copy1.Focus();
            }
        }

        private void ItemSellingPriceNEW_Copy1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                add.Focus();
            }
        }

        private void ItemSellingPriceNEW_Copy2_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Pre-tax price is price with tax divided by one plus the tax percent, rounded to
                // 4 places: 118 with 18 gives 118 / 1.18 = 100. A tax of exactly 0 skips it; a
                // non-number throws and the message is shown.
                if (printwithtax.Text != "0" && !string.IsNullOrEmpty(printwithtax.Text))
                {
                    if (ItemSellingPriceNEW_Copy1.Text != "0")
                    {
                        ItemSellingPriceNEW.Text = Math.Round(Convert.ToDouble(printwithtax.Text) / (1 + Convert.ToDouble(ItemSellingPriceNEW_Copy1.Text) / 100), 4).ToString();
                    }

                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "");
            }

        }

        private void add_Copy_Click(object sender, RoutedEventArgs e)
        {
            // Closes without inserting anything.
            this.Close();
        }
    }
}
