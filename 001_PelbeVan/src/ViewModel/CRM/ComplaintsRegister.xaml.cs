/*
 * Registers and edits complaints through one vmCustomerComplaintsMain that serves as DataContext
 * and holds the complaint being edited in ComplaintsModel. The constructor starts from a shallow
 * copy of the passed complaint, so changes to that copy's own fields leave the caller's object
 * alone. Loaded then runs initialdata and picks the customer and shop from the copy's ids. Adding
 * saves the model after two required-field checks, deleting runs an SQL delete by id, and the add,
 * delete, edit and status actions each end by calling ComplaintListView.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySqlConnector;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.CRM
{
    /// <summary>
    /// Interaction logic for ComplaintsRegister.xaml
    /// </summary>
    public partial class ComplaintsRegister : UserControl
    {
        /// <summary>
        /// Holds the edited complaint plus the lookup data; it becomes the DataContext on load and
        /// again after an edit is picked.
        /// </summary>
        vmCustomerComplaintsMain tt = new vmCustomerComplaintsMain();

        public ComplaintsRegister(vmCustomerComplaints _complaint)
        {
            InitializeComponent();
            tt.ComplaintsModel = _complaint.ShallowCopy();
        }

        private async void Complaintadd_Click(object sender, RoutedEventArgs e)
        {
            // Checks run complaint text first, then staff, and focus the first empty box; nothing
            // is saved unless both are filled.
            if (string.IsNullOrEmpty(tt.ComplaintsModel.complaints))
            {
                MessageBox1.ShowI("Please Fill Complaints", "");
                complaints.Focus();
                return;
            }

            if (string.IsNullOrEmpty(tt.ComplaintsModel.staffid))
            {
                MessageBox1.ShowI("Please Fill Staff Details", "");
                staffname.Focus();
                return;
            }
            // The save is awaited, so the list refresh on the next line runs only after it
            // completes.
            await ZendeRix.cs.PelbevanCRMHelper2.SaveComplaintRegister(tt.ComplaintsModel);
            tt.ComplaintListView();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (complaintsgrid.SelectedItem == null)
            {
                MessageBox1.ShowN("Select a Row to delete", "Delete");
                return;
            }
            vmCustomerComplaints f = complaintsgrid.SelectedItem as vmCustomerComplaints;
            // The id is turned into text and escaped before it is spliced into the SQL string.
            string id = MySqlHelper.EscapeString(f.idx + "");
            PelbeVanDb.MySQLWork("Delete From `complaints`  where `id`='" +
                              id + "';",
                              "Deleted, id :" + f.idx, "");
            tt.ComplaintListView();
        }

        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private async void ComplaintEdit_Click(object sender, RoutedEventArgs e)
        {
            btnSumbit.Content = "Update";
            if (complaintsgrid.SelectedItem == null)
            {
                MessageBox1.ShowN("Select a row to Edit", "Edit");
                return;
            }



            var ret = complaintsgrid.SelectedItem as vmCustomerComplaints;


            // The form works on a shallow copy of the grid row, so typing changes the copy's
            // fields, not the row shown in the grid; a row that is not a complaint gives a blank
            // model.
            tt.ComplaintsModel = ret == null ? new vmCustomerComplaints() : ret.ShallowCopy();
            tt.ComplaintsModel.editing = true;
            // The customer and shop boxes bind the picked items, so they are picked from the saved ids.
            await tt.LoadCustomerById(tt.ComplaintsModel.cusid);
            await tt.LoadShopById(tt.ComplaintsModel.ShopId);
            DataContext = tt;

            tt.ComplaintListView();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DataContext = tt;
            await tt.initialdata();
            // These lookups read the ids of the model copied in the constructor, after initialdata
            // has finished.
            await tt.LoadCustomerById(tt.ComplaintsModel.cusid);
            await tt.LoadShopById(tt.ComplaintsModel.ShopId);
        }

        private void addstatus_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the status window closes, so the refresh that follows runs
            // after any changes made there.
            new PelbeVan.CRM.ComplaintStatus().ShowDialog();
            tt.ComplaintListView();

        }

        private void complaintsgrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (complaintsgrid.SelectedItem != null)
                {
                    // The tooltip shows the full complaint text of the last clicked row; any
                    // failure in the cast is swallowed by the empty catch.
                    string s = ((vmCustomerComplaints)complaintsgrid.SelectedItem).complaints;
                    complaintsgrid.ToolTip = s;
                };
            }
            catch
            {
            }
        }

    }
}
