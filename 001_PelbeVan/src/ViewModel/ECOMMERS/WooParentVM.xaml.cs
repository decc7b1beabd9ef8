/*
 * Groups shop items under a parent item by editing the items table: a parent gets porc set to '1',
 * and its children get its UID in parentid. The first grid lists candidate items without a parent,
 * and the two lower grids show the candidates for the chosen group and the group's current
 * children. Every change marks the touched rows with verify='Update' and reloads all the grids.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using PelbeVan.cs;
using MySql.Data.MySqlClient;
using PelbeVanDb = ZendeRix.cs.PelbeVanDb;

namespace PelbeVan.ViewModel.ECOMMERS
{
    /// <summary>
    /// Interaction logic for WooParentVM.xaml
    /// </summary>
    public partial class WooParentVM : UserControl
    {

        public WooParentVM()
        {
            InitializeComponent();

        }
        private void TextBox_TextChanged_12(object sender, TextChangedEventArgs e)
        {
            woogroupgrid1();
        }
        public void woogroupgrid1()
        {
            string search = MySqlHelper.EscapeString(searchwoopgroup.Text);
            // AND binds tighter than OR, so the parentid and porc conditions limit only the name
            // match; a uid or code equal to the text is listed whatever its parent.
            itemgrid_Copy2.DataContext = PelbeVanDb.MySQLSelectAda("select UID,Name,wooid from items where  parentid='' and porc='' and Name like '%" + search + "%' or uid='" + search + "' or code='" + search + "' ", "");
        }
        private void Button_Click_208(object sender, RoutedEventArgs e)
        {
            woogroupid.Text=searchwoopgroup_Copy.Text;
            woogroupgrid2();
        }
        public void woogroupgrid2()
        {
            string search = MySqlHelper.EscapeString(searchwoopgroup_Copy.Text);
            string groupId = MySqlHelper.EscapeString(woogroupid.Text);
            itemgrid_Copy4.DataContext = PelbeVanDb.MySQLSelectAda("select UID,Name,wooid,parentid,porc from items where  parentid='' and Name like '%" + search + "%' or uid='" + search + "' or code='" + search + "'  ", "");
            // The children grid shows every item whose parentid is the group id in the box.
            itemgrid_Copy3.DataContext = PelbeVanDb.MySQLSelectAda("select UID,Name,wooid,parentid from items where  parentid='" + groupId + "'  ", "");
        }

        private void Button_Click_209(object sender, RoutedEventArgs e)
        {
            try
            {
                var itemid = MySqlHelper.EscapeString(((DataRowView)itemgrid_Copy2.SelectedItem).Row["UID"].ToString());
                string groupId = MySqlHelper.EscapeString(woogroupid.Text);
                // Both statements run in one call: the group row gets porc='1' and the selected
                // item gets parentid set to the group. With no selected row the cast throws, and
                // the message is shown.
                PelbeVanDb.MySQLWork("UPDATE `items` SET `porc` = '1',verify='Update' WHERE (`UID` = '" + groupId + "');UPDATE `items` SET  verify='Update',`parentid` = '" + groupId + "' WHERE (`UID` = '" + itemid + "');", "Moved", "");
                woogroupgrid1();
                woogroupgrid2();
            }
            catch (Exception ex)
            {

                MessageBox1.ShowMD(ex.Message);
            }

        }

        private void Button_Click_210(object sender, RoutedEventArgs e)
        {
            try
            {
                var itemid = MySqlHelper.EscapeString(((DataRowView)itemgrid_Copy3.SelectedItem).Row["UID"].ToString());

                // The old parentid is saved into veriation first, because the next statement
                // clears it. The child's own porc is cleared as well.
                PelbeVanDb.MySQLWork("UPDATE `items` SET `veriation` = `parentid`,verify='Update' WHERE (`UID` = '" + itemid + "');", "", "");
                PelbeVanDb.MySQLWork("UPDATE `items` SET `porc` = '',`parentid` = '',verify='Update' WHERE (`UID` = '" + itemid + "');", "removed", "");
                woogroupgrid1();
                woogroupgrid2();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }

        }

        /// <summary>
        /// Clicking a candidate row makes it the group and reloads its children.
        /// </summary>
        private void itemgrid_Copy4_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (itemgrid_Copy4.SelectedItem != null)
            {
                var itemid = ((DataRowView)itemgrid_Copy4.SelectedItem).Row["UID"].ToString();
                woogroupid.Text = itemid;
                woogroupgrid2();
            }
        }
    }






}
