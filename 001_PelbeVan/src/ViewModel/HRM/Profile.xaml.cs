/*
 * Shows a chosen staff member's details and four activity grids limited to a date range. The
 * constructor sets both date pickers to today and starts filling the staff combo box from
 * staff_register. Picking a name calls loadstaff, which fills the detail text boxes. Only when
 * that staff row exists does it run lead, sales, task and complaint queries between the two picked
 * dates, binding each result table to a grid's DataContext in that order.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static PelbeVan.cs.PelbeVanMainHelper;
namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// Interaction logic for Profile.xaml
    /// </summary>
    public partial class Profile : UserControl
    {
        public Profile()
        {
            InitializeComponent();

            // Both pickers start at today, so the HasValue checks in loadstaff pass unless a user
            // clears one, and the first grids cover a single day.
            datefrom.SelectedDate = DateTime.Now;
            dateto.SelectedDate = DateTime.Now;

            LoadStaffName();
        }
        /// <summary>
        /// Started from the constructor without being awaited, so the combo box can still be empty
        /// when the control first shows. Each item shows fname_staff and keeps idstaff_register as
        /// its Tag.
        /// </summary>
        private async void LoadStaffName()
        {
            // Any exception ends the fill with no message, leaving whatever items were added
            // before it.
            try
            {
                DataTable _data = await PelbeVanDb.MySQLSelectAda("SELECT * FROM staff_register;", true);
                // Clearing first means a repeated call rebuilds the list instead of appending
                // duplicate names.
                staffname.Items.Clear();
                foreach (DataRow _dr in _data.Rows)
                {
                    ComboBoxItem cmb = new ComboBoxItem();
                    cmb.Content = _dr["fname_staff"].ToString();
                    cmb.Tag = _dr["idstaff_register"].ToString();
                    staffname.Items.Add(cmb);
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// A cleared selection (null) does nothing, so the profile already on screen stays.
        /// </summary>
        private void staffnameSearch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (staffname.SelectedItem != null)
            {
                loadstaff(staffname.SelectedValue.ToString());
            }
        }
        public void loadstaff(string id)
        {
            try
            {
                // The id goes through PelbeVanDb.MEs before being joined into the SQL text; the
                // staff filter value below is treated the same way.
                id = PelbeVanDb.MEs(id);
                DataTable _data = PelbeVanDb.MySQLSelectAda("SELECT `idstaff_register`,`fname_staff` as 'Name',`mob_staff` as 'Mob',`address_staff` as 'Address',job_staff FROM `staff_register` where `idstaff_register`='"+id+"';", "");
                // If several rows match, each overwrites the text boxes, so the last row's values
                // remain.
                foreach (DataRow _dr in _data.Rows)
                {
                    staffid.Text = _dr["idstaff_register"].ToString();
                    staff_Name.Text = _dr["Name"].ToString();
                    mob_staff.Text = _dr["Mob"].ToString();
                    job_staff.Text = _dr["job_staff"].ToString();
                    address_staff.Text = _dr["Address"].ToString();
                }
                // With no matching row the four grids are not reassigned and keep their earlier
                // results.
                if (_data.Rows.Count > 0)
                {
                    string Leadquery = "", Invoicequery = "", JOquery = "", Taskquery = "", tt = "";
                    // The staff filters take the combo's current SelectedValue, not the id
                    // argument. When it is empty, tt stays empty and every query below covers all
                    // staff in the date range.
                    if (staffname.SelectedItem != null)
                    {
                        tt = PelbeVanDb.MEs(staffname.SelectedValue.ToString());
                    }
                    if (!string.IsNullOrEmpty(tt))
                    {
                        Leadquery = " and leads.MoreDetails->> '$.LeadingStaff' = '" + tt + "' ";
                        // A sale matches when the staff member was its agent, biller or cashier.
                        // This clause already ends the statement with a semicolon, so it must stay
                        // the last piece appended.
                        Invoicequery = " and ((AgentId ='" + tt + "') or (Biller ='" + tt + "') or (Cashier ='" + tt + "'));";
                        JOquery = " and pelbevan_pref.moredetails->>'$.staffname' = '" + tt + "'";
                        Taskquery = " and pelbevan_pref.moredetails->>'$.task_staff'='" + tt + "'";
                    }
                    // These checks run after the detail boxes are filled, so a missing date shows
                    // a message and updates the details but none of the grids.
                    if (!datefrom.SelectedDate.HasValue)
                    {
                        MessageBox1.ShowN("Please select from Date");

                        return;

                    }
                    if (!dateto.SelectedDate.HasValue)
                    {
                        MessageBox1.ShowN("Please select To Date");

                        return;
                    }
                    // Lead, task and complaint dates are bounded with dd-MM-yyyy strings, while
                    // sales_items.Date uses yyyy-MM-dd. Day 5 of month 3 becomes 05-03 followed by
                    // the year in the first form, and the year followed by -03-05 in the second.
                    string _queryLead = "select leads.MoreDetails->> '$.Date' as 'Date',leads.`moredetails`->> '$.FullName' AS 'Client Name',pelbevan_pref.moredetails->> '$.StatusAdd' as 'Status',staff_register.fname_staff as 'Contact Person',leads.`moredetails`->> '$.Address' AS 'Address',leads.`moredetails`->> '$.Mobile' AS 'Mobile' from leads left join staff_register on leads.moredetails->> '$.LeadingStaff' = staff_register.id  left outer join pelbevan_pref on pelbevan_pref.id = leads.moredetails->> '$.Status' where (leads.MoreDetails->>'$.Date' between '" + datefrom.SelectedDate.Value.ToString("dd-MM-yyyy") + "' and '" + dateto.SelectedDate.Value.ToString("dd-MM-yyyy") + "' )  " + Leadquery + ";";
                    griddataleads.DataContext = PelbeVanDb.MySQLSelectAda(_queryLead, "");
                    string _queryInvoice = "SELECT `ItemID` as 'UID', `Item`, `Qty`, `Price`, `Disc`, `GTotal`, `Date`, `InvoiceNo`, `CosName`, `Cosid`, `Wholesale`, `Total`, `invoicetype` as 'TYPE', `Time`, `Vat` FROM `sales_items` where (`Date` between '" + datefrom.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + dateto.SelectedDate.Value.ToString("yyyy-MM-dd") + "' )" + Invoicequery;
                    griddataAgentSales.DataContext = PelbeVanDb.MySQLSelectAda(_queryInvoice, "");
                    // The inner joins keep only tasks whose task_staff matches a staff_register
                    // row and whose cusname matches a customer row.
                    string _queryTask = "Select  pelbevan_pref.moredetails->>'$.Date' as 'Date', pelbevan_pref.moredetails->>'$.tim_checkin' as 'Checkin Time', pelbevan_pref.moredetails->>'$.tim_checkout' as 'CheckOut Time', pelbevan_pref.moredetails->>'$.TaskCategory' as 'Task Category', pelbevan_pref.moredetails->>'$.task' as 'Task', pelbevan_pref.moredetails->>'$.completed_task' as 'Completed Task',pelbevan_pref.moredetails->>'$.overduty' as 'Over duty',pelbevan_pref.moredetails->>'$.note' as 'Note',customer.Name as 'Customer' FROM `pelbevan_pref` inner join `staff_register` on  pelbevan_pref.moredetails->> '$.task_staff' = staff_register.idstaff_register inner join customer on  pelbevan_pref.moredetails->> '$.cusname' = customer.id  where pelbevan_pref.mode ='Task' and pelbevan_pref.moredetails->>'$.Date' Between '" + datefrom.SelectedDate.Value.ToString("dd-MM-yyyy") + "' and '" + dateto.SelectedDate.Value.ToString("dd-MM-yyyy") + "'" + Taskquery + ";";
                    griddataTask.DataContext = PelbeVanDb.MySQLSelectAda(_queryTask, "");
                    // Complaints are filtered on the staffname key through JOquery and, like
                    // tasks, drop rows with no matching staff or customer.
                    string _queryComplaint = "Select pelbevan_pref.moredetails->>'$.Date' as 'Date',customer.Name as 'Customer', pelbevan_pref.moredetails->>'$.complaints' as 'Complaints' FROM `pelbevan_pref` inner join `staff_register` on  pelbevan_pref.moredetails->> '$.staffname' = staff_register.idstaff_register inner join customer on  pelbevan_pref.moredetails->> '$.Customer_names' = customer.id  where pelbevan_pref.mode ='Customer Complaints' and pelbevan_pref.moredetails->>'$.Date' Between '" + datefrom.SelectedDate.Value.ToString("dd-MM-yyyy") + "' and '" + dateto.SelectedDate.Value.ToString("dd-MM-yyyy") + "'" + JOquery + ";";
                    griddataComplaint.DataContext = PelbeVanDb.MySQLSelectAda(_queryComplaint, "");
                   
                }
            }
#pragma warning disable S2221 // "Exception" should not be caught when not required by called methods
            catch (Exception ex)
            {
                // Grids assigned before the failing query keep their new data, and the later ones
                // keep their old data.
                MessageBox1.ShowMD(ex.Message, "Some Errors in Loading.");
            }
#pragma warning restore S2221 // "Exception" should not be caught when not required by called methods
        }
        private void button18_Copy_Clickleads(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Same handling as the selection handler above, for the event that supplies
        /// RoutedEventArgs.
        /// </summary>
        private void staffnameSearch_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (staffname.SelectedItem != null)
            {
                loadstaff(staffname.SelectedValue.ToString());
            }
        }
    }
}
