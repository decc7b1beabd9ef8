/*
 * Manages staff login accounts in the login table from one screen. The constructor fills the
 * privilege combo boxes from the powers table, the staff-name combo from staff_register and the
 * account grid from login, then starts in add mode with the update button hidden. Choosing a grid
 * row and pressing edit copies that row's fields into the form and swaps the add, edit and delete
 * buttons for the update button; saving the update reverses the swap. Picking a staff name fills
 * the staff id, address, email, mobile and job fields, which the add and update statements write
 * into the login row.
 */
using PelbeVan.cs;
using ZendeRix.cs;
namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// Interaction logic for vmStaffLogin.xaml
    /// </summary>
    public partial class vmStaffLogin : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Konstruktor
        /// </summary>
        public vmStaffLogin()
        {
            // InitializeComponent must run first because every loader below writes to named
            // controls it creates; each loader then reads its own query and fills its own control.
            this.InitializeComponent();                                                          
            this.loadpower();                       
            this.userlogin();                       
            this.LoadStaffDetails();                
            this.loaduser();                        
            // set visibility
            Btn_updatelogin.Visibility = System.Windows.Visibility.Collapsed;            
        }
        /// <summary>
        /// Load Powers for users Settings
        /// </summary>
        public void loadpower()
        {
            // Clearing first lets this be called again without duplicating entries.
            this.cmb_power.Items.Clear();

            // This empty item is added ahead of the powers, so index 0 is a blank choice and the
            // first power sits at index 1.
            System.Windows.Controls.ComboBoxItem itm = new System.Windows.Controls.ComboBoxItem();
            this.cmb_power.Items.Add(itm);

            // A null result leaves the combo with just the blank item; otherwise each power row
            // becomes an item whose Content is the power name and whose ToolTip carries the row id
            // as text.
            var dtpower = PelbeVanDb.MySQLSelectAda("SELECT * FROM `powers` ;", "");
            if (dtpower != null)
                foreach (System.Data.DataRow row in dtpower.Rows)
            {
                System.Windows.Controls.ComboBoxItem item = new System.Windows.Controls.ComboBoxItem();
                item.Content = row["power"].ToString();
                item.ToolTip = row["id"].ToString();
                this.cmb_power.Items.Add(item);
            }
        }
        /// <summary>
        /// Load Staff Details for users Settings
        /// </summary>
        public void LoadStaffDetails()
        {
            //Fill DataGrid
            var da = PelbeVanDb.MySQLSelectAda("SELECT id,`fname_staff` FROM `staff_register`;", "");

            // On a null or empty result the method returns before Items.Clear, so any staff names
            // already listed stay in the combo.
            if (da == null) return;
            if (da.Rows.Count == 0) return;

            this.uName.Items.Clear();
            foreach (System.Data.DataRow item in da.Rows)
            {
                // The staff name is shown, and the staff_register id is kept in Tag as a string.
                System.Windows.Controls.ComboBoxItem itemx = new System.Windows.Controls.ComboBoxItem();
                itemx.Content = item["fname_staff"].ToString();
                itemx.Tag = item["id"].ToString();
                this.uName.Items.Add(itemx);
            }
        }
        /// <summary>
        /// Update user power combobox on dropdown opened event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Upower_DropDownOpened(object sender, System.EventArgs e) { userlogin(); }
        /// <summary>
        /// Edit login button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_49(object sender, System.Windows.RoutedEventArgs e)
        {
            // Edit needs a row from the grid; without one a message is shown and the form stays in
            // add mode.
            if (this.userlist.SelectedItem == null)
            {
                PelbeVan.cs.MessageBox1.ShowN("Select any login entry from the list", "", 2);
                return;
            }

            // Showing only the update button puts the form in edit mode; Btn_updatelogin_Click
            // restores the other three buttons after saving.
            this.Btn_updatelogin.Visibility = System.Windows.Visibility.Visible;
            this.useraddbtn.Visibility = System.Windows.Visibility.Collapsed;
            this.Btn_Editlogin.Visibility = System.Windows.Visibility.Collapsed;
            this.Btn_dltlogin.Visibility = System.Windows.Visibility.Collapsed;

            // Grid rows are DataRowView objects from the table bound in loaduser, so the id column
            // is read from the underlying row.
            var varid = ((System.Data.DataRowView)this.userlist.SelectedItem).Row["id"].ToString();
            // Each field is fetched with its own query keyed by the same id; the stored password
            // goes through ZendeRixHelper.Decrypt before it is placed in the password box.
            this.uName.Text = PelbeVanDb.MySQLString("select `Name` from `login` where `id`='" + PelbeVanDb.MEs(varid) + "'; ");
            this.uUid.Text = PelbeVanDb.MySQLString("select `username` from `login` where `id`='" + PelbeVanDb.MEs(varid) + "'; ");
            this.uPwd.Password = ZendeRixHelper.Decrypt(PelbeVanDb.MySQLString("select `pwd` from `login` where `id`='" + PelbeVanDb.MEs(varid) + "'; "));
            this.Upower.Text = PelbeVanDb.MySQLString("select `Au` from `login` where `id`='" + PelbeVanDb.MEs(varid) + "'; ");
            this.Uaddress.Text = PelbeVanDb.MySQLString("select `Address` from `login` where `id`='" + PelbeVanDb.MEs(varid) + "'; ");
            this.uPhone.Text = PelbeVanDb.MySQLString("select `phoneNo` from `login` where `id`='" + PelbeVanDb.MEs(varid) + "'; ");
            // userid keeps the id of the row being edited; the update statement uses it in its
            // where clause.
            this.userid.Text = varid;
        }
        /// <summary>
        /// Update login
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_updatelogin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Every value passes through PelbeVanDb.MEs before it is joined into the statement.
            // uName.Text is written to both staff_name and Name, Upower.Text to both staff_power
            // and Au, and the password is run through ZendeRixHelper.Encrypt, matching the insert
            // in Button_Click_47.
            PelbeVanDb.MySQLWork("update `login` set `staff_name`='" + PelbeVanDb.MEs(this.uName.Text) + "',`staff_power`='" + PelbeVanDb.MEs(this.Upower.Text) + "',`Name`='" + PelbeVanDb.MEs(this.uName.Text) + "',`username`='" + PelbeVanDb.MEs(this.uUid.Text) + "',`pwd`='" + PelbeVanDb.MEs(ZendeRixHelper.Encrypt(this.uPwd.Password)) + "',`log_v`='v2',`Au`='" + PelbeVanDb.MEs(this.Upower.Text) + "',`Address`='" + PelbeVanDb.MEs(this.stf_address.Text) + "',`phoneNo`='" + PelbeVanDb.MEs(this.stf_mob.Text) + "', `staff_id`='" + PelbeVanDb.MEs(this.stf_idblk.Text) + "' where `id`='" + PelbeVanDb.MEs(this.userid.Text) + "';", "Staff Login Updated", "");
            // The grid is reloaded before the form is cleared so the saved values show, then the
            // buttons are swapped back to add mode.
            this.loaduser();
            this.cleruser();
            this.Btn_updatelogin.Visibility = System.Windows.Visibility.Collapsed;
            this.useraddbtn.Visibility = System.Windows.Visibility.Visible;
            this.Btn_Editlogin.Visibility = System.Windows.Visibility.Visible;
            this.Btn_dltlogin.Visibility = System.Windows.Visibility.Visible;
        }
        /// <summary>
        /// Load User Power combobox
        /// </summary>
        public void userlogin()
        {
            try
            {
                // Items are cleared so repeated calls from Upower_DropDownOpened rebuild the list
                // instead of appending to it.
                this.Upower.Items.Clear();
                // Columns are aliased to ID and Power; the loop below reads the Power alias, not
                // the table's own column name.
                var da = PelbeVanDb.MySQLSelectAda("SELECT `id` AS 'ID',`power` AS 'Power' FROM powers;", "");
                if (da != null)
                    foreach (System.Data.DataRow item in da.Rows)
                {
                    System.Windows.Controls.ComboBoxItem itemx = new System.Windows.Controls.ComboBoxItem();
                    itemx.Content = item["Power"];
                    // The whole DataRow is kept as the item's DataContext, so both the id and the
                    // power name stay reachable from the selected item.
                    itemx.DataContext = item;
                    this.Upower.Items.Add(itemx);
                    
                }
            }
            catch (System.Exception ex)
            {
                // Any failure while loading, which can leave a partly filled list, is reported in
                // a message box instead of propagating to the constructor.
                PelbeVan.cs.MessageBox1.ShowE(ex.Message, "", 2);
            }
        }
        /// <summary>
        /// Navigate Focus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e) { PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e); }
        /// <summary>
        /// Delete login button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Button_Click_50(object sender, System.Windows.RoutedEventArgs e)
        {
            // The confirmation dialog is awaited only when a row is selected, because && skips its
            // second operand otherwise.
            if (this.userlist.SelectedItem != null && 
                await PelbeVan.cs.MessageBox1.ShowMD("Are you sure want delete this?","Confirm Deletion", ZendeRix.Constants.MessageBoxButton.OKCancel, ZendeRix.Constants.MessageBoxImage.None, false) == ZendeRix.Constants.MessageBoxResult.OK)
            {
                try
                {
                    // id, Name and Au come from the columns selected in loaduser.
                    string id = ((System.Data.DataRowView)this.userlist.SelectedItem).Row["id"].ToString();
                    string name = ((System.Data.DataRowView)this.userlist.SelectedItem).Row["Name"].ToString();
                    string power = ((System.Data.DataRowView)this.userlist.SelectedItem).Row["Au"].ToString();
                    // Deletion is refused only when all three values match: a row with id 1, Name
                    // Admin and Au admin is kept, while a row with id 1 and Name Manager would be
                    // deleted.
                    if (name == "Admin" && id == "1" && power == "admin")
                    {
                        ZendeRix.cs.MessageBox2.GetService().Debug("cannot delete Admin", "");
                        return;
                    }

                    // After deleting, the grid is reloaded so the removed row disappears; the form
                    // fields are not cleared.
                    PelbeVanDb.MySQLWork("Delete From `login`  where `id`='" + PelbeVanDb.MEs(id) + "';", "Deleted", "");
                    this.loaduser();
                }
                catch (System.Exception ex)
                {
                    PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
                }
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowI(" No Row Selected", "", 2);
            }
        }
        /// <summary>
        /// Add New login button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_Click_47(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Checks run in order and stop at the first failure: staff name, privilege,
                // username, password, then uniqueness of the username.
                if (this.uName.Text == "")
                {
                    PelbeVan.cs.MessageBox1.ShowMD("Please Select Staff Name", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
                }
                else if (this.Upower.Text == "")
                {
                    PelbeVan.cs.MessageBox1.ShowMD("Please Select Staff Privilege", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
                }
                else if (this.uUid.Text == "")
                {
                    PelbeVan.cs.MessageBox1.ShowMD("Please add Username", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
                }
                else if (this.uPwd.Password == "")
                {
                    PelbeVan.cs.MessageBox1.ShowMD("Please add Password", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
                }
                else if (!string.IsNullOrEmpty(PelbeVanDb.MySQLString("SELECT username FROM login WHERE LOWER(username)='" + PelbeVanDb.MEs(this.uUid.Text.ToLower()) + "'")))
                {
                    PelbeVan.cs.MessageBox1.Alert("This username already Used", "", ZendeRix.Constants.MessageType.Warning);
                }
                else
                {
                    // id is sent as NULL so the database supplies it; moredetails starts as the
                    // text {} and log_v as v2, the same marker the update writes.
                    PelbeVanDb.MySQLWork("INSERT INTO `login` (`id`,`staff_name`,`staff_power`,`staff_id`,`Name`,`username`,`pwd`,`Au`,`Address`,`phoneNo`,`log_v`,`moredetails`) VALUES(NULL,'" + PelbeVanDb.MEs(this.uName.Text) + "', '" + PelbeVanDb.MEs(this.Upower.Text) + "','" + PelbeVanDb.MEs(this.stf_idblk.Text) + "','" + PelbeVanDb.MEs(this.uName.Text) + "','" + PelbeVanDb.MEs(this.uUid.Text) + "','" + PelbeVanDb.MEs(ZendeRixHelper.Encrypt(this.uPwd.Password)) + "','" + PelbeVanDb.MEs(this.Upower.Text) + "','" + PelbeVanDb.MEs(this.stf_address.Text) + "','" + PelbeVanDb.MEs(this.stf_mob.Text) + "','v2','{}');", "Staff Login Added", "");
                    // Reloading and then clearing shows the new account and empties the form for
                    // the next entry.
                    this.loaduser();
                    this.cleruser();
                }
            }
            catch (System.Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
        }
        /// <summary>
        /// Load user list
        /// </summary>
        public void loaduser()
        {
            // The DataTable itself becomes the grid's DataContext; these six columns are the only
            // ones the edit and delete handlers can read from a selected row.
            this.userlist.DataContext = PelbeVanDb.MySQLSelectAda("select id, Name, username, Au, Address, phoneNo from `login`; ", "");
        }
        /// <summary>
        /// Clear user
        /// </summary>
        public void cleruser()
        {
            // Resets the login fields and the staff_register fields filled by
            // uName_SelectionChanged; userid is cleared too, so the form no longer refers to the
            // edited row.
            this.uName.Text = "";                                           // staff name
            this.cmb_power.Text = "";                                       // staff power combobox
            this.uUid.Text = "";                                            // username
            this.uPwd.Password = "";                                        // pwd
            this.Upower.Text = "";                                          // power
            this.Uaddress.Text = "";                                        // address
            this.uPhone.Text = "";                                          // phone
            this.userid.Text = "";                                          // id 
            this.stf_idblk.Text = "";                                       // stf_id
            this.stf_address.Text = "";                                     // stf_address
            this.stf_email.Text = "";                                       // stf_email
            this.stf_mob.Text = "";                                         // stf_phone
            this.stf_job.Text = "";                                         // stf_job
        }
        /// <summary>
        /// Load stuff details
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void uName_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the combo or setting its text can leave no selection; the handler then does
            // nothing.
            if (this.uName.SelectedItem == null) return;

            // The staff_register id is read from SelectedValue and used for five single-column
            // lookups against the same row.
            string id = this.uName.SelectedValue as string;
            this.stf_idblk.Text = PelbeVanDb.MySQLString("select `idstaff_register` from `staff_register` where `id`='" + PelbeVanDb.MEs(id) + "' ");
            this.stf_address.Text = PelbeVanDb.MySQLString("select `address_staff` from `staff_register` where `id`='" + PelbeVanDb.MEs(id) + "' ");
            this.stf_email.Text = PelbeVanDb.MySQLString("select `email_staff` from `staff_register` where `id`='" + PelbeVanDb.MEs(id) + "' ");
            this.stf_mob.Text = PelbeVanDb.MySQLString("select `mob_staff` from `staff_register` where `id`='" + PelbeVanDb.MEs(id) + "' ");
            this.stf_job.Text = PelbeVanDb.MySQLString("select `job_staff` from `staff_register` where `id`='" + PelbeVanDb.MEs(id) + "' ");
        }
    }
}
