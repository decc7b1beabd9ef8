/*
 * Shows a window for a tailoring work order tied to an invoice number, with 21 text boxes for body
 * measurements and a client note. When it is opened with a row id, the constructor fills the boxes
 * from the tailoringworkorder row with that id; otherwise the boxes start empty. The save button
 * inserts every box plus the invoice number through addorupdate and closes the window, while the
 * other button closes without writing. Esc escapes every value before it is joined into SQL text.
 */
using MySql.Data.MySqlClient;
using ZendeRix.cs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace PelbeVan
{
    /// <summary>
    /// Interaction logic for tailoringworkorder.xaml
    /// </summary>
    public partial class TailoringWorkOrder : Window
    {
        /// <summary>
        /// Keeps the MainWindow that opened this window.
        /// </summary>
        public MainWindow _form;
        /// <summary>
        /// idx defaults to an empty string, which marks a new order; any other value is treated as
        /// an existing row id and loaded into the boxes.
        /// </summary>
        public TailoringWorkOrder(MainWindow _mw, string inv, string idx = "")
        {
            _form = _mw;
            InitializeComponent();
            idxx.Text = idx;
            invoiceno.Text = inv;
            // Both date pickers start at today's date whether or not a row is loaded.
            dateo.SelectedDate=DateTime.Now;
            dated.SelectedDate=DateTime.Now;
            if(idx != "") loadvalues(idx);
        }
        /// <summary>
        /// Returns an empty string for null, so callers can pass unset text or ids straight
        /// through; other values go through MySqlHelper.EscapeString, so quotes and backslashes
        /// cannot end the quoted literal they are placed in.
        /// </summary>
        private static string Esc(string value)
        {
            return value == null ? "" : MySqlHelper.EscapeString(value);
        }
        private void loadvalues(string idx)
        {
            // The id is escaped once here and reused in all 21 queries below, each reading a
            // single column of that row into one box.
            idx = Esc(idx);
            // The order Tax1 to Tax21 matches the column order in the INSERT in addorupdate; keep
            // both lists aligned when adding or moving a field.
            Tax1.Text = PelbeVanDb.MySQLString("SELECT `Shonlder` FROM tailoringworkorder where id='" + idx + "';");
            Tax2.Text = PelbeVanDb.MySQLString("SELECT `Round_shoulder` FROM tailoringworkorder where id='" + idx + "';");
            Tax3.Text = PelbeVanDb.MySQLString("SELECT `Font_figure` FROM tailoringworkorder where id='" + idx + "';");
            Tax4.Text = PelbeVanDb.MySQLString("SELECT `Centre_point` FROM tailoringworkorder where id='" + idx + "';");
            Tax5.Text = PelbeVanDb.MySQLString("SELECT `Bust point` FROM tailoringworkorder where id='" + idx + "';");
            Tax6.Text = PelbeVanDb.MySQLString("SELECT `Back_figure` FROM tailoringworkorder where id='" + idx + "';");
            Tax7.Text = PelbeVanDb.MySQLString("SELECT `Bust` FROM tailoringworkorder where id='" + idx + "';");
            Tax8.Text = PelbeVanDb.MySQLString("SELECT `Bust_distance` FROM tailoringworkorder where id='" + idx + "';");
            Tax9.Text = PelbeVanDb.MySQLString("SELECT `Centre_back` FROM tailoringworkorder where id='" + idx + "';");
            Tax10.Text = PelbeVanDb.MySQLString("SELECT `Waist` FROM tailoringworkorder where id='" + idx + "';");
            Tax11.Text = PelbeVanDb.MySQLString("SELECT `Bust tube` FROM tailoringworkorder where id='" + idx + "';");
            Tax12.Text = PelbeVanDb.MySQLString("SELECT `Armhole` FROM tailoringworkorder where id='" + idx + "';");
            Tax13.Text = PelbeVanDb.MySQLString("SELECT `Hips` FROM tailoringworkorder where id='" + idx + "';");
            Tax14.Text = PelbeVanDb.MySQLString("SELECT `Front neck` FROM tailoringworkorder where id='" + idx + "';");
            Tax15.Text = PelbeVanDb.MySQLString("SELECT `Back neck` FROM tailoringworkorder where id='" + idx + "';");
            Tax16.Text = PelbeVanDb.MySQLString("SELECT `Full_length` FROM tailoringworkorder where id='" + idx + "';");
            Tax17.Text = PelbeVanDb.MySQLString("SELECT `Sleeves_lenth` FROM tailoringworkorder where id='" + idx + "';");
            Tax18.Text = PelbeVanDb.MySQLString("SELECT `Other` FROM tailoringworkorder where id='" + idx + "';");
            Tax19.Text = PelbeVanDb.MySQLString("SELECT `Empaire` FROM tailoringworkorder where id='" + idx + "';");
            Tax20.Text = PelbeVanDb.MySQLString("SELECT `Round_empaire` FROM tailoringworkorder where id='" + idx + "';");
            Tax21.Text = PelbeVanDb.MySQLString("SELECT `Client_request_Note` FROM tailoringworkorder where id='" + idx + "';");
        }
        /// <summary>
        /// Save button: writes the form through addorupdate, then closes the window.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            addorupdate();
            Close();

        }
        public void addorupdate(string id = null)
        {
            // Each box is escaped and wrapped in single quotes, and invoiceno is appended last as
            // the 22nd value. On a duplicate key the row's id is set to the escaped id, which is
            // an empty string when id is null.
            PelbeVanDb.MySQLWork("INSERT INTO `tailoringworkorder` (`Shonlder`, `Round_shoulder`, `Font_figure`, `Centre_point`, `Bust point`, `Back_figure`, `Bust`, `Bust_distance`, `Centre_back`, `Waist`, `Bust tube`, `Armhole`, `Hips`, `Front neck`, `Back neck`, `Full_length`, `Sleeves_lenth`, `Other`, `Empaire`, `Round_empaire`, `Client_request_Note`,`invoiceno`) VALUES ('" + Esc(Tax1.Text) + "','" + Esc(Tax2.Text) + "', '" + Esc(Tax3.Text) + "', '" + Esc(Tax4.Text) + "', '" + Esc(Tax5.Text) + "', '" + Esc(Tax6.Text) + "', '" + Esc(Tax7.Text) + "', '" + Esc(Tax8.Text) + "', '" + Esc(Tax9.Text) + "', '" + Esc(Tax10.Text) + "', '" + Esc(Tax11.Text) + "', '" + Esc(Tax12.Text) + "', '" + Esc(Tax13.Text) + "', '" + Esc(Tax14.Text) + "', '" + Esc(Tax15.Text) + "', '" + Esc(Tax16.Text) + "', '" + Esc(Tax17.Text) + "', '" + Esc(Tax18.Text) + "', '" + Esc(Tax19.Text) + "', '" + Esc(Tax20.Text) + "', '" + Esc(Tax21.Text) + "','" + Esc(invoiceno.Text) + "') ON DUPLICATE KEY UPDATE `id` = '" + Esc(id) + "'; ", "added");
            if (id == "")
            {
                id = PelbeVanDb.MySQLString("select max(id) `tailoringworkorder`");
            }
            Close();
        }

        /// <summary>
        /// Cancel path: closes the window without writing anything.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
