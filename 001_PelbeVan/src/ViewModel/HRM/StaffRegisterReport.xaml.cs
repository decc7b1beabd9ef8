/*
 * Shows a staff register report driven by one StaffRegisterReportVM instance. That view model
 * becomes the DataContext, is loaded by the search button, and is passed to the report helper for
 * PDF export or printing. A job-title filter combo box is filled from the staff_jobtitle table,
 * with "All" placed first.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.VM.PelbeVanReportModel;

namespace PelbeVan.ViewModel.HRM
{
    public partial class StaffRegisterReport : UserControl
    {
        /// <summary>
        /// This single instance is shared by search, export, print and the bindings, so exports
        /// reflect the most recent LoadStaffRegister result.
        /// </summary>
        ZendeRix.VM.Hrm.StaffRegisterReportVM StaffMain = new ZendeRix.VM.Hrm.StaffRegisterReportVM();

        public StaffRegisterReport()
        {
            InitializeComponent();

            LoadJobCombobox();
            status.Text = "All";
            // The index assignment runs after the Text assignment, so the item at position 1 is
            // the one left selected.
            status.SelectedIndex = 1;
        }

        void LoadJobCombobox()
        {
            cmb_emp_job.Items.Clear();

            cmb_emp_job.Items.Add("All");

            DataTable data = PelbeVanDb.MySQLSelectAda("SELECT `id`, `jobtitle` AS 'jobtitle' FROM `staff_jobtitle`;", "");
            foreach (DataRow x in data.Rows)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = x["jobtitle"].ToString();
                // The whole DataRow is kept on the item, so both id and jobtitle can be read from
                // the selection.
                item.DataContext = x;
                cmb_emp_job.Items.Add(item);

            }
            cmb_emp_job.SelectedIndex = 0;
        }


        private void Btn_StaffregisterReportSearch_Click(object sender, RoutedEventArgs e)
        {
            StaffMain.LoadStaffRegister();
        }

        private void StaffReportExport_Click(object sender, RoutedEventArgs e)
        {
            // Export and print differ only in the output extension. Both use the EmployeeList
            // report and the shared view model.
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.EmployeeList, StaffMain, null);
        }

        private void Btn_StaffregisterReport_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.print, PelbeVanReports.EmployeeList, StaffMain, null);
        }

        private void btnViewStaff_Click(object sender, RoutedEventArgs e)
        {
            Loadprofileview();
        }


        private void DataGrid_StaffregisterReport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Loadprofileview();
        }
        private void Loadprofileview()
        {
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Bindings in the view resolve against StaffMain only after this runs.
            this.DataContext = StaffMain;
        }
    }
}
