/*
 * Adds rows to accgroupmain: a group name typed by the user, together with a main head and a
 * debit-or-credit value picked from combo boxes. Both combo boxes are filled from the distinct
 * values already in that table. On load both are filled, and any exception is shown in a message
 * box instead of escaping.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using System.Windows;

namespace PelbeVan.Accounts
{
    /// <summary>
    /// Interaction logic for accgroup.xaml
    /// </summary>
    public partial class Accgroup : Window
    {
        public Accgroup()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                loadaccmain();
                loaddeborcred();

            }
            catch (System.Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "");
            }
        }
        public void loadaccmain()
        {
           
            // Clears the items before refilling, so calling this again does not duplicate heads.
            System.Data.DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT DISTINCT `mainhead` FROM  `accgroupmain` ", "");
            Cmb_grpmain.Items.Clear();
            foreach (System.Data.DataRow row in dt.Rows)
            {

                Cmb_grpmain.Items.Add(row["mainhead"].ToString());
            }
        }
        public void loaddeborcred()

        {
            System.Data.DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT DISTINCT `debitorcredit` FROM  `accgroupmain` ", "");
            Cmb_crordr.Items.Clear();
            foreach (System.Data.DataRow row in dt.Rows)
            {

                Cmb_crordr.Items.Add(row["debitorcredit"].ToString());
            }
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Only the head and group text are checked; the debit-or-credit text goes into the
            // insert as it stands, empty included.
            if (Cmb_grpmain.Text == "")
            {
                MessageBox1.ShowMD("Please Select Account Head", "");
                return;
            }
            if (Txt_Subgroup.Text == "")
            {
                MessageBox1.ShowMD("Please Select Account Group", "");
                return;
            }
            else
            {
                addsubacc();
            }
        }
        public void addsubacc()
        {
            // Each typed value is passed through MEs before it is placed in the quoted VALUES
            // list; the fields are cleared afterwards so that another group can be entered.
            ZendeRix.cs.PelbeVanDb.MySQLWork("INSERT INTO `accgroupmain` (`group`, `mainhead`,`debitorcredit`) VALUES ('" + PelbeVanDb.MEs(Txt_Subgroup.Text) + "', '" + PelbeVanDb.MEs(Cmb_grpmain.Text) + "','" + PelbeVanDb.MEs(Cmb_crordr.Text) + "');", "Added", "");
            Txt_Subgroup.Text = "";
            Cmb_grpmain.Text = "";
            Cmb_crordr.Text = "";
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
