/*
 * Manages the codeadv table. It searches the table by code or name, opens a row in ChildEdit,
 * deletes a row after confirmation, and reconciles each item's JSON CodeAdvList entries against
 * the table. The grid acctransactionlist_Copy2 holds the last search result, and each action that
 * changes data reruns loadcodeadv with the current search text. One more button rewrites the qtyin
 * column of every row.
 */
using System;
using PelbeVan.cs;
using ZendeRix.cs;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ZendeRix.Constants;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for vmChildList.xaml
    /// </summary>
    public partial class vmChildList : UserControl
    {
        public vmChildList()
        {
            InitializeComponent();
        }


        private void button16_Click(object sender, RoutedEventArgs e)
        {
            loadcodeadv(textBox3.Text);
        }

        /// <summary>
        /// Binds every codeadv row whose Code or Name contains the text. With empty text, the
        /// pattern becomes %% and matches any non-null Code or Name.
        /// </summary>
        public void loadcodeadv(string searchText)
        {
            acctransactionlist_Copy2.DataContext = PelbeVanDb.MySQLSelectAda("SELECT * FROM codeadv where Code like '%" + PelbeVanDb.MEs(searchText) + "%' or Name like '%" + PelbeVanDb.MEs(searchText) + "%';", "");
        }

        private void button15_Copy2_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no row selected, the cast yields null and reading Row throws, so control
                // lands in the catch and the message is shown.
                var id = ((DataRowView)acctransactionlist_Copy2.SelectedItem).Row["id"].ToString();
                ChildEdit childEdit = new ChildEdit(id);
                var window = Window.GetWindow(this) as PelbeVan.Start.ShellWindow;
                // The owner is the shell window that hosts this control, and ShowDialog blocks
                // until the editor closes.
                childEdit.Owner = window;
                childEdit.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        #region codeadv
        private void button15_Copy_Click(object sender, RoutedEventArgs e)
        {
            // Fetches only items whose moredetails JSON holds a non-empty CodeAdvList.
            var Data = PelbeVanDb.MySQLSelectAda(@"SELECT * FROM items WHERE JSON_LENGTH(`moredetails`->>'$.CodeAdvList') > 0;", "");
            foreach (DataRow V in Data.Rows)
            {
                var moredetailstr = V["moredetails"].ToString();
                // Items with moredetails that is not valid JSON are skipped and left unchanged.
                if (ZendeRixHelper.IsValidJson(moredetailstr))
                {
                    var more_details = JsonConvert.DeserializeObject<ItemsModel.more_details>(moredetailstr);
                    foreach (var vv in more_details.CodeAdvList)
                    {
                        //Check in codeadv
                        if (!string.IsNullOrEmpty(PelbeVanDb.MySQLString("SELECT id FROM codeadv WHERE `Code` = '" + PelbeVanDb.MEs(vv.Code) + "' AND `Name` = '" + PelbeVanDb.MEs(vv.Name) + "' AND `qty` = '" + vv.qty + "' AND `price` = '" + vv.price + "' AND `maincode`='" + PelbeVanDb.MEs(V["UID"].ToString()) + "';")))
                        {
                            // An entry is flagged only when a codeadv row matches all five values:
                            // code, name, qty, price, and the item's UID as maincode.
                            vv.delete = true;
                        }
                    }
                    //Delete one by one every row
                    more_details.CodeAdvList.Remove(x => x.delete);
                    // Flagged entries are removed only after the loop, so the list is not changed
                    // while it is being enumerated.
                    more_details.RefreshUICodeAdvList();
                    //Update Back to Items Table
                    var update_str = JsonConvert.SerializeObject(more_details, ZendeRixHelper.JsonSettings);
                    // The whole moredetails object is written back, so an item with no flagged
                    // entries is still rewritten.
                    PelbeVanDb.MySQLWork(@"UPDATE items SET `moredetails` = '" + PelbeVanDb.MEs(update_str) + "' WHERE `uid` = '" + PelbeVanDb.MEs(V["uid"].ToString()) + "';", "", "");
                }
            }
            // Reloads both the grid and the item list once every item has been processed.
            loadcodeadv(textBox3.Text);
            PelbeVanItemHelper.LoadItems();
        }
        #endregion

        private void textBox3_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void textBox3_KeyUp(object sender, KeyEventArgs e)
        {
            // Only the Enter key runs the search; other keys do nothing.
            if (e.Key == Key.Return)
            {
                loadcodeadv(textBox3.Text);
            }
        }

        private async void button15_Click(object sender, RoutedEventArgs e)
        {
            var deleteConfirm = await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", ZendeRix.Constants.MessageBoxButton.OKCancel);
            // Only an OK result deletes. Any other answer leaves the row in place.
            if (deleteConfirm == ZendeRix.Constants.MessageBoxResult.OK)
            {
                try
                {
                    var id = ((DataRowView)acctransactionlist_Copy2.SelectedItem).Row["id"].ToString();
                    // Deletes by the id of the selected row. With no selection an exception is
                    // shown and nothing is deleted.
                    PelbeVanDb.MySQLWork("Delete From `codeadv`  where `id`='" + PelbeVanDb.MEs(id) + "';", "Deleted", "");
                    loadcodeadv(textBox3.Text);
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowMD(ex.Message);
                }
            }
        }

        /// <summary>
        /// Appends one digit to every row's qtyin, cycling from 0 to 4 in row order. Six rows get
        /// 0, 1, 2, 3, 4 and 0, so a qtyin of 7 on the first row becomes 70. Rows are updated one
        /// at a time, and an exception silently stops the loop while keeping the earlier updates.
        /// </summary>
        private void button15_Copy1_Click_1(object sender, RoutedEventArgs e)
        {
            string qu = "select * from `codeadv` ;";

            DataTable icode = PelbeVanDb.MySQLSelectAda(qu,"");
            int i = 0;
            try
            {
                foreach (DataRow row in icode.Rows)
                {

                    if (i == 5)
                    {
                        i = 0;

                    }

                    var SID = row["qtyin"].ToString() + i.ToString();
                    var SID1 = row["id"].ToString();
                    PelbeVanDb.MySQLWork("update codeadv set qtyin='" + PelbeVanDb.MEs(SID) + "' where id='" + PelbeVanDb.MEs(SID1) + "'", "", "");




                    i++;

                }


            }
            catch
            {

            }
        }
    }
}
