/*
 * Manages staff power records, each with a name, a JSON list of menu ids (the deatails column) and
 * a JSON UserPowers object (moredetails). A grid lists the records, and a checkbox panel is built
 * from the runtime menu with one card per main menu. Checkbox clicks keep chkedStaffPower and its
 * JSON copy jsonStaffPower in step. Editing a row loads its ids back into the boxes and stores its
 * id in tbSelectedUserPowerID, which turns the next save into an update instead of an insert.
 * Saving, cancelling and clearing rebuild the boxes and reset this shared state.
 */
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using Notification.Wpf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ZendeRix.Models.SalesModel;
using System.Security.Cryptography;
using PelbeVan.cs;

using System.Transactions;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.ViewModel
{
    /// <summary>
    /// Interaction logic for StaffPower.xaml
    /// </summary>
    public partial class StaffPower : UserControl
    {
        public StaffPower()
        {
            // The boxes are built with none checked before the grid loads, and the panel is bound
            // to the initial UserPowers.
            InitializeComponent();
            staffPowerCheckBoxes();
            LoadStaffPowerDatagrid();
            spnlUserPowers.DataContext = _userPowers;
        }
        /// <summary>
        /// These are the ids of the ticked menu entries. Only jsonStaffPower is saved, so it must
        /// be re-serialized from this list after every change.
        /// </summary>
        List<int> chkedStaffPower = new List<int>();

        UserPowers _userPowers = new UserPowers();
        private void btnPrivilegesEdit_Click(object sender, RoutedEventArgs e)
        {
            if (dgridStaffPowers.SelectedItem != null)
            {
                try
                {
                    // LoadStaffPowerDatagrid aliases the grid's key column as ID, so this lookup
                    // depends on that alias.
                    string powerid = ((DataRowView)dgridStaffPowers.SelectedItem).Row["ID"].ToString();
                    DataTable data = PelbeVanDb.MySQLSelectAda($"SELECT * FROM powers where id='{PelbeVanDb.MEs(powerid)}';");
                    if (data.Rows.Count > 0)
                    {
                        DataRow row = data.Rows[0];
                        List<int> userPowers = JsonConvert.DeserializeObject<List<int>>(row["deatails"].ToString());
                        btnSaveStaffPower.Style = FindResource("UpdateButton") as Style; ;
                        // Both are reset before the rebuild because chkACheckBox adds each preset
                        // id to chkedStaffPower. Without the reset, ids left over from an earlier
                        // selection would be saved with this one.
                        chkedStaffPower.Clear();
                        jsonStaffPower = "[]";

                        staffPowerCheckBoxes(userPowers);

                        Stf_PowerName.Text = row["power"].ToString();
                        tbSelectedUserPower.Visibility = Visibility.Visible;
                        // A non-empty id here sends btnSaveStaffPower_Click down the UPDATE
                        // branch.
                        tbSelectedUserPowerID.Text = row["id"].ToString();
                        _userPowers = JsonConvert.DeserializeObject<UserPowers>(row["moredetails"].ToString());
                        // When moredetails deserializes to null, an empty UserPowers is used
                        // instead, and the panel is rebound to whichever object the field now
                        // holds.
                        if (_userPowers == null) _userPowers = new UserPowers();
                        spnlUserPowers.DataContext = _userPowers;

                    }
                }
                catch (Exception ex)
                {
                    MessageBox1.ShowE(ex.Message);
                }
            }
            else
            {
                MessageBox1.ShowI("No Row Selected");
            }
        }
        string jsonStaffPower = "[]";
        private void btnSaveStaffPower_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(Stf_PowerName.Text))
            {
                // A name of admin, in any letter case, may be saved with no boxes ticked; every
                // other name needs at least one.
                if (chkedStaffPower.Count > 0 || Stf_PowerName.Text.ToLower() == "admin")
                {
                    if (Stf_PowerName.Text.ToLower() == "admin")
                    {
                        // Admin is stored with an empty id list, whatever boxes are ticked.
                        jsonStaffPower = "[]";
                    }
                    string jsonUserPowers = JsonConvert.SerializeObject(_userPowers);
                    // An empty id means no row is being edited, so a new record is inserted.
                    if (tbSelectedUserPowerID.Text == "")
                    {//insert
                        // On success the form returns to add mode. If MySQLWork reports failure,
                        // nothing is reset and the entries stay for another try.
                        if (PelbeVanDb.MySQLWork("INSERT INTO `powers` (`power`, `deatails`, `moredetails`) VALUES ('" + PelbeVanDb.MEs(Stf_PowerName.Text) + "', '" + PelbeVanDb.MEs(jsonStaffPower) + "', '" +  PelbeVanDb.MEs(jsonUserPowers) +"')"))
                        {
                            MessageBox1.ShowS("Staff power inserted successfully");
                            ClearStaffPower();
                            LoadStaffPowerDatagrid();
                            btnSaveStaffPower.Style = FindResource("AddButton") as Style;

                            tbSelectedUserPower.Visibility = Visibility.Collapsed;
                            tbSelectedUserPowerID.Text = "";
                            // The same UserPowers instance is disposed and then bound to the panel
                            // again, not replaced.
                            _userPowers.Dispose();
                            spnlUserPowers.DataContext = _userPowers;

                        }
                    }
                    else
                    {
                        // This rewrites the name, the id list and the UserPowers JSON together on
                        // the record whose id the edit handler stored.
                        if (PelbeVanDb.MySQLWork(" UPDATE `powers` SET `power` = '" + PelbeVanDb.MEs(Stf_PowerName.Text) + "',`deatails` = '" + PelbeVanDb.MEs(jsonStaffPower) + "', `moredetails`='" + PelbeVanDb.MEs(jsonUserPowers) + "'  WHERE `id` = '" + PelbeVanDb.MEs(tbSelectedUserPowerID.Text) + "';"))
                        {
                            MessageBox1.ShowS("Staff power updated successfully");
                            ClearStaffPower();
                            LoadStaffPowerDatagrid();
                            btnSaveStaffPower.Style = FindResource("AddButton") as Style;
                            tbSelectedUserPower.Visibility = Visibility.Collapsed;
                            tbSelectedUserPowerID.Text = "";
                            _userPowers.Dispose();
                            spnlUserPowers.DataContext = _userPowers;
                        }
                    }
                }
                else
                {
                    MessageBox1.ShowE("Select atleaset one user privilege");
                }
            }
            else
            {
                MessageBox1.ShowE("Staff power should not be empty!");
            }
        }
        /// <summary>
        /// Only the name and the ticked ids are reset here; the button style, the selected id and
        /// UserPowers are left to the caller.
        /// </summary>
        private void ClearStaffPower()
        {
            Stf_PowerName.Text = "";
            chkedStaffPower.Clear();
            jsonStaffPower = "[]";
            staffPowerCheckBoxes();
        }
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox? checkBox = sender as CheckBox;
            chkACheckBox(checkBox);
        }
        /// <summary>
        /// ListCheckBox adjusts chkedStaffPower for this box, then the JSON copy is rebuilt from
        /// the list. The box's DataContext must be a MenuDatas, as staffPowerCheckBoxes sets it.
        /// </summary>
        private void chkACheckBox(CheckBox checkBox)
        {
            // This will be the ID of the checked CheckBox
            int checkedID = (checkBox.DataContext as MenuDatas).id;
            ListCheckBox(checkedID, checkBox);
            // Update jsonStaffPower with the checked CheckBox ids
            jsonStaffPower = JsonConvert.SerializeObject(chkedStaffPower);
        }
        private void btnUserPowerSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Every box is rebuilt as checked without clearing chkedStaffPower first. Ids already
            // in the list are not added twice, because ListCheckBox keeps an id that is present
            // and checked.
            staffPowerCheckBoxes(null, true);
        }
        public void LoadStaffPowerDatagrid()
        {
            // Only id and power are loaded for the grid; the id list and UserPowers are read from
            // the table again when a row is edited.
            DataTable data = PelbeVanDb.MySQLSelectAda($"SELECT `id` AS 'ID',`power` AS 'Power' FROM powers;");
            if ((data) != null)
            {
                dgridStaffPowers.ItemsSource = data.DefaultView;
                dgridStaffPowers.DataContext = data;
            }
        }
        public void staffPowerCheckBoxes(List<int>? selectedPowers = null, bool selectAll = false)
        {
            try
            {
                // The panel is emptied and rebuilt from scratch on every call, so no box is reused
                // between calls.
                stpnlStaffPower.Children.Clear();
                List<MenuDatas> menu = PelbevanPref._runtime.Menu.Data.ToList();
                string lastMainMenu = "";
                StackPanel? mainMenuStackPanel = null;

                if (menu != null)
                {
                    foreach (MenuDatas item in menu)
                    {
                        // A new card starts whenever MainMenu differs from the previous item's, so
                        // grouping depends on menu order: main menus A, A, B, A give three cards,
                        // A, B and A.
                        if (lastMainMenu != item.MainMenu)
                        {
                            lastMainMenu = item.MainMenu;

                            var card = new Card
                            {
                                Margin = new Thickness(5),
                                Padding = new Thickness(5),
                                HorizontalContentAlignment = HorizontalAlignment.Stretch
                            };

                            var textBlock = new TextBlock
                            {
                                Text = lastMainMenu,
                                FontWeight = FontWeights.SemiBold,
                                FontSize = 14,
                                Margin = new Thickness(0, 0, 0, 5)
                            };

                            card.Content = new StackPanel();

                            ((StackPanel)card.Content).Children.Add(textBlock);
                            stpnlStaffPower.Children.Add(card);

                            mainMenuStackPanel = new StackPanel()
                            {
                                Margin = new Thickness(5)
                            };
                            ((StackPanel)card.Content).Children.Add(mainMenuStackPanel);
                        }

                        CheckBox checkBox = new CheckBox
                        {
                            DataContext = item,
                            FontSize = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            Content = item.Submenu,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(5, 0, 5, 0)
                        };

                        // selectAll and selectedPowers both record through chkACheckBox. If both
                        // apply to one item, the second call finds the id present and checked and
                        // changes nothing.
                        if (selectAll)
                        {
                            checkBox.IsChecked = true;
                            chkACheckBox(checkBox);
                        }
                        if (selectedPowers?.Contains(item.id) == true)
                        {
                            checkBox.IsChecked = true;
                            chkACheckBox(checkBox);
                        }
                        // The Click handler tracks the user's later ticks and unticks; the preset
                        // state above was recorded by calling chkACheckBox directly.
                        checkBox.Click += new RoutedEventHandler(CheckBox_Click);

                        var checkboxStackPanel = new StackPanel
                        {
                            Orientation = Orientation.Vertical,
                            VerticalAlignment = VerticalAlignment.Center,
                            Width = 130,
                            Margin = new Thickness(5, 5, 0, 5)
                        };

                        checkboxStackPanel.Children.Add(checkBox);
                        mainMenuStackPanel.Children.Add(checkboxStackPanel);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowI(ex.Message);
            }
        }
        /// <summary>
        /// Toggles one id by the box's state. An absent id 7 is added whatever IsChecked says, a
        /// present id 7 on an unchecked box is removed, and a present id on a checked box stays
        /// once.
        /// </summary>
        public void ListCheckBox(int id, CheckBox checkBox)
        {
            if (chkedStaffPower.Contains(id))
            {
                if (checkBox.IsChecked == false)
                {
                    chkedStaffPower.Remove(id);
                }
            }
            else
            {
                // Add the ID to the list
                chkedStaffPower.Add(id);
            }
        }
        private void btnSaveStaffPowerCancel_Click(object sender, RoutedEventArgs e)
        {
            // Returns the form to add mode, so the next save inserts.
            btnSaveStaffPower.Style = FindResource("AddButton") as Style;
            tbSelectedUserPower.Visibility = Visibility.Collapsed;
            tbSelectedUserPowerID.Text = "";
            Stf_PowerName.Text = "";
            // Cancel clears chkedStaffPower and jsonStaffPower, then rebuilds the boxes.
            chkedStaffPower.Clear();
            jsonStaffPower = "[]";
            staffPowerCheckBoxes();
            // As after a save, the same UserPowers is disposed in place and the panel is rebound
            // to it.
            _userPowers.Dispose();
            spnlUserPowers.DataContext = _userPowers;
        }
    }
}
