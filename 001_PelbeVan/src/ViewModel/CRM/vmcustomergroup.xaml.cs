/*
 * Lets the user manage customer groups and move customers between them, with all groups held in
 * one shared CustomerGroupVM. Group edits and additions open a GroupnameAdd dialog modally, and
 * deletions and reassignments write straight to the database. After each change the groups are
 * reloaded. Customers are first queued as items in wpCustGroup and then written to the chosen
 * group in a single batch.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.Models;
using ZendeRix.cs;
using System.Collections.Generic;
using PelbeVan;
using System.Reflection;
using ZendeRix;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.CRM
{
    public partial class vmCustomerGroup : UserControl
    {
        /// <summary>
        /// Created with the control and set as its DataContext on load, so bindings and the export
        /// read this same instance.
        /// </summary>
        private ZendeRix.VM.Crm.CustomerGroupVM customer { get; set; } = new ZendeRix.VM.Crm.CustomerGroupVM();
        public vmCustomerGroup()
        {
            InitializeComponent();
            // The returned task is discarded, so group loading starts without being awaited,
            // before the Loaded handler sets the DataContext.
            _ = customer.LoadAllCustGroups(customer.SelectedGroupId);
        }

        /// <summary>
        /// Doubles backslashes before single quotes, so an input of a'b becomes a''b; a null input
        /// returns null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        private void cusgrpcombo_TextChanged(object sender, SelectionChangedEventArgs e)
            {
                _ = customer.LoadAllCustGroups(customer.SelectedGroupId);
            }

            private void Button_Click_134(object sender, RoutedEventArgs e)
            {
                
                if (cusgroup.SelectedItem == null)
                {
                    MessageBox1.Alert("Select a group to edit.", "No group selected!", MessageType.Warning);
                    return;
                }
                // The selected item is read as a PriceGroupMain, and an empty id stops the edit
                // before the dialog opens.
                var sa = cusgroup.SelectedItem as ZendeRix.Models.PriceGroupMain;
                string eid = sa.id;
                if(eid == "")
                {
                    MessageBox1.Alert("Group ID is empty!", "No group selected!", MessageType.Warning);
                    return;
                }


                GroupnameAdd groupname = new GroupnameAdd(eid);
                // ShowDialog blocks until the dialog closes, so the reload below sees any change
                // made in it.
                groupname.ShowDialog();

                _ = customer.LoadAllCustGroups(customer.SelectedGroupId);
            }

            private void Btn_CustGrpExport_Click(object sender, RoutedEventArgs e)
            {
             // Exports the loaded groups from the shared view model to an Excel report; the
             // returned task is not awaited.
             _ = ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.CustomerGroups, customer, null);
            }

            private void btnViewCustGroup_Click(object sender, RoutedEventArgs e)
            {
                if(cusgroup1.SelectedItem != null)
                    PelbeVanMainHelper.LedgerLoadCus((cusgroup1.SelectedItem as CustomerVM.CustomerGroupModel).Id);
            }

            private void Grid_Loaded_12(object sender, RoutedEventArgs e)
            {
                _ = customer.LoadAllCustGroups(customer.SelectedGroupId);
            }

        /// <summary>
        /// Copies the four header values into the shared report settings; the tabhide call passes
        /// no function name, so it does nothing more.
        /// </summary>
        public void CustomerTabx(String head, String head1, String more, String id)
        {

            SettingsModel._PelbevanSet._CusReport.HeadT = head;
            SettingsModel._PelbevanSet._CusReport.HeadT1 = head1;
            SettingsModel._PelbevanSet._CusReport.MoreT = more;
            SettingsModel._PelbevanSet._CusReport.uid = id;
            tabhide(0, "CustomerTab");
        }
        /// <summary>
        /// Does nothing unless fun is given. It then looks up a public method of this control by
        /// that name and calls it. The call gets the space-stripped param as its only argument, or
        /// no arguments when param ends up empty. A missing method or a failed call is reported in
        /// a message box.
        /// </summary>
        public void tabhide(int tb, String Tabname = "", String fun = "", String param = "")
        {
            if (!String.IsNullOrEmpty(fun))
            {
                try
                {
                    String funname = fun;
                    MethodInfo inf = this.GetType().GetMethod(funname);
                    object[] parin = null;
                    param = param.Replace(" ", "");
                    if (!String.IsNullOrEmpty(param))
                    {
                        parin = new object[] { param }; //Information to pass in function
                    }
                    inf.Invoke(this, parin);
                }
                catch (Exception eb)
                {
                    MessageBox1.ShowE("Load Function: " + eb.Message, fun + " " + Tabname);
                }
            }
        }
        private async void Btn_dltCstGrp_Click(object sender, RoutedEventArgs e)
        {
            if (cusgroup.SelectedItem == null)
                return;

            // The delete runs only after the awaited confirmation returns Yes.
            var result = await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Information);
            if (result == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {
                    var sa = cusgroup.SelectedItem as ZendeRix.Models.PriceGroupMain;
                    string did = sa.id;
                    // Removes the group row by its escaped id and then reloads. Any database error
                    // is shown in a message box.
                    PelbeVanDb.MySQLWork("Delete From `customergroup` WHERE `id` = '" + EscapeSql(did) + "';", "Deleted");
                    _ = customer.LoadAllCustGroups(customer.SelectedGroupId);
                }
                catch (Exception ex)
                {
                    await MessageBox1.ShowMD(ex.Message);
                }
            }
        }

        private void btnAddNewGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                GroupnameAdd groupname = new GroupnameAdd(GroupPriceType.CustomerGroup);
                groupname.ShowDialog();
                _ = customer.LoadAllCustGroups(customer.SelectedGroupId);
            }
            catch { }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DataContext = customer;
        }

        private void btnCustGroupAddToWP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Returns at once unless the selection is a CustomerGroupModel.
                if (cusgroup1.SelectedItem == null||cusgroup1.SelectedItem as CustomerVM.CustomerGroupModel == null)
                    return;

                string cusid = (cusgroup1.SelectedItem as CustomerVM.CustomerGroupModel).Id;
                ListBoxItem item = new ListBoxItem();

                item.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                item.BorderThickness = new Thickness(0.5);
                item.Margin = new Thickness(2);
                item.MouseDoubleClick += Item_MouseDoubleClick;
                // Shows the customer's name from the database and keeps the id in Tag, which the
                // move step reads later. Adding the same customer again queues a second item.
                item.Content = PelbeVanDb.MySQLString("SELECT `Name` FROM customer WHERE `id`='" + EscapeSql(cusid) + "';");
                item.Tag = cusid;
                wpCustGroup.Children.Add(item);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }


        }
        private void Item_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var selectedListBoxItem = sender as ListBoxItem;
            // Double-clicking a queued customer takes it off the queue.
            wpCustGroup.Children.Remove(selectedListBoxItem);
        }

        private void Button_Click_131(object sender, RoutedEventArgs e)//Move customers to group
        {
            if (cousgroupcombo.SelectedItem != null)
            {
                if (wpCustGroup.Children.Count > 0)
                {
           
                    PriceGroupMain Main = (PriceGroupMain)cousgroupcombo.SelectedItem;
                
                        string gpskus = "";
                        // Builds one update per queued customer in one string, so two queued
                        // customers give two statements sent in a single call.
                        foreach (ListBoxItem item in wpCustGroup.Children)
                            gpskus += $"update `customer` set `group`='{EscapeSql(Main.id)}' where `id`='{EscapeSql(item.Tag.ToString())}'; ";

                        if (PelbeVanDb.MySQLWork(gpskus))
                        {
                            // The queue is cleared and the groups reloaded only when the batch
                            // reports success.
                            CrmStatic._customerList.LastUpdated();
                            MessageBox1.ShowS("Customer Details Updated", Main.CustomerGroupName.ToString());
                            wpCustGroup.Children.Clear();
                            _ = customer.LoadAllCustGroups(customer.SelectedGroupId);
                        }

                }else if(CusIdGroup.Text=="")
                {
                    MessageBox1.ShowN("No customer selected for grouping!");
                    return;
                }
            }
            else
            {
                MessageBox1.ShowN("Please select a group!");
            }
        }

        private void cusgrpsertxt_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
