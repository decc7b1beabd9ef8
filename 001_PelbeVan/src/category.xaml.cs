/*
 * Lets the user add or rename a product category. The printer dropdown is filled from the printers
 * installed on this machine. Saving inserts a new `category` row. Updating rewrites the row whose
 * name is in `catt1`, then carries the new name and discount onto every `items` row that still has
 * the old name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;
using ZendeRix.cs;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace PelbeVan
{
    public partial class Category
    {
        public Category()
        {
            InitializeComponent();
            // The list is cleared first so it holds only the installed printers and nothing added
            // before.
            cmbPrinters.Items.Clear();
            foreach (string s in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                cmbPrinters.Items.Add(s);
            }
        }

        /// <summary>
        /// Null becomes an empty string, and the value is escaped so it can sit inside the
        /// single-quoted SQL literals built below.
        /// </summary>
        private static string Esc(string value) => MySql.Data.MySqlClient.MySqlHelper.EscapeString(value ?? "");

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Only the category name is required; alias, discount and printer may be empty.
            if (!string.IsNullOrEmpty(catt.Text))
            {
                PelbeVanDb.MySQLWork("INSERT INTO `category` (`Category`,`Aliascat`,`Discount`,`Printer`) VALUES ('" + Esc(catt.Text) + "','" + Esc(Txt_aliascat.Text) + "','" + Esc(disc.Text) + "','" + Esc(cmbPrinters.Text) + "');");
                Close();
            }
            else
            {
                MessageBox1.ShowMD("fill all filds");
            }
            
        }
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Both statements match on the old name in `catt1`, so they run in either order. For
            // example, renaming "Tea" to "Drinks" with discount 5 also moves every Tea item to
            // Drinks with `Disc` 5.
            PelbeVanDb.MySQLWork("update `category` set `Category`='" + Esc(catt.Text) + "',`Aliascat`='" + Esc(Txt_aliascat.Text) + "',`Discount`='" + Esc(disc.Text) + "',`Printer`='" + Esc(cmbPrinters.Text) + "' where `Category`='" + Esc(catt1.Text) + "';update `items` set `Disc`='" + Esc(disc.Text) + "',`Category`='" + Esc(catt.Text) + "' where `Category`='" + Esc(catt1.Text) + "'");
            Close();
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
        }
    }
}
