/*
 * Builds a date-ranged report of staff workflow entries in a grid, optionally filtered to one
 * staff member, and lets the user print it, export it to Excel or resize its font. The constructor
 * sets both date pickers to today and starts an asynchronous fill of the staff combo box, whose
 * first entry "All" turns the staff filter off. Each search reruns the query with the current
 * picker and combo values. Print and export read whatever the grid holds at that moment, so they
 * reflect the last search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MaterialDesignThemes.Wpf;
using ZendeRix.cs;
using PelbeVan.cs;
using ZendeRix.Models;
using MySql.Data.MySqlClient;

namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// Interaction logic for TaskReport.xaml
    /// </summary>
    public partial class TaskReport : UserControl
    {
       

        public TaskReport()
        {
            InitializeComponent();
            // Both pickers must hold a date: search, print and export all read SelectedDate.Value,
            // which throws when a picker is cleared.
            this.From_Task_Rpt.SelectedDate = DateTime.Now;
            this.To_Task_Rpt.SelectedDate = DateTime.Now;
            this.Cmb_TaskRptStfName.Text = "All";
            // This call is not awaited, so the constructor returns before the staff list arrives
            // and the combo shows only the "All" text until then.
            this.TaskRpt_Loaded();
        }

        private void Btn_TaskReportSearch_Click(object sender, RoutedEventArgs e)
        {
            this.ShowDatagrdTaskReport();
        }
        public void ShowDatagrdTaskReport()
        {
            // The combo text picks the branch, and neither query changes that text, so only one of
            // the two queries runs per call.
            if (this.Cmb_TaskRptStfName.Text != "All")
            {
                // The inner query turns the JSON Date field from day-month-year text into
                // year-month-day text so that the outer BETWEEN, which includes both end days,
                // compares correctly as strings. The left joins keep rows whose staff, customer or
                // task id has no match, with those columns left null. The selected staff value is
                // escaped before it is spliced into the SQL.
                this.DataGrid_TaskReport.DataContext = PelbeVanDb.MySQLSelectAda("select * from (SELECT w.id, DATE_FORMAT(STR_TO_DATE(w.moredetails->>'$.Date', '%d-%m-%Y'),'%Y-%m-%d') as 'Date',customer.Name as 'task_Customer', w.moredetails->>'$.tim_checkin' as 'Check In Time',w.moredetails->>'$.tim_checkout' as 'Check Out Time',staff_register.fname_staff as 'staff',task,w.moredetails->>'$.task_Note' as 'Note' FROM `staff_workflow` w left join `staff_register` on  w.moredetails->> '$.task_staff' = staff_register.idstaff_register left join customer on  w.moredetails->> '$.task_Customer' = customer.id left join (select id,moredetails->> '$.Task' as 'task' From pelbevan_pref where mode = 'Test Task')x on w.moredetails->>'$.tasks' = x.id where w.moredetails->>'$.task_staff' = '" + MySqlHelper.EscapeString(this.Cmb_TaskRptStfName.SelectedValue.ToString()) + "')y where (Date between '" + this.From_Task_Rpt.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + this.To_Task_Rpt.SelectedDate.Value.ToString("yyyy-MM-dd") + "')", "");
            }
            if (this.Cmb_TaskRptStfName.Text == "All")
            {
                this.DataGrid_TaskReport.DataContext = PelbeVanDb.MySQLSelectAda("select * from (SELECT w.id, DATE_FORMAT(STR_TO_DATE(w.moredetails->>'$.Date', '%d-%m-%Y'),'%Y-%m-%d') as 'Date',customer.Name as 'task_Customer', w.moredetails->>'$.tim_checkin' as 'Check In Time',w.moredetails->>'$.tim_checkout' as 'Check Out Time',staff_register.fname_staff as 'staff',task,w.moredetails->>'$.task_Note' as 'Note' FROM `staff_workflow` w left join `staff_register` on  w.moredetails->> '$.task_staff' = staff_register.idstaff_register left join customer on  w.moredetails->> '$.task_Customer' = customer.id left join (select id,moredetails->> '$.Task' as 'task' From pelbevan_pref where mode = 'Test Task')x on w.moredetails->>'$.tasks' = x.id)y where (Date between '" + this.From_Task_Rpt.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + this.To_Task_Rpt.SelectedDate.Value.ToString("yyyy-MM-dd") + "') ;", "");
            }
        }

        private void print_TaskReport_Click(object sender, RoutedEventArgs e)
        {
            // Both dates, each formatted dd/MM/yyyy, are appended straight after "Task report " to
            // form the subtitle.
            string stMessage = "Task report " + this.From_Task_Rpt.SelectedDate.Value.ToString("dd/MM/yyyy") + this.To_Task_Rpt.SelectedDate.Value.ToString("dd/MM/yyyy");
            PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("TASK REPORT", stMessage, this.DataGrid_TaskReport, null, null, null, null, null, null, null, 1, "Report", null, null, null, null);
        }

        private void TaskExport_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanExcelHelper.toExcel("Task report " + this.From_Task_Rpt.SelectedDate.Value.ToString("dd/MM/yyyy") + this.To_Task_Rpt.SelectedDate.Value.ToString("dd/MM/yyyy"), this.DataGrid_TaskReport);
        }
        private void Button_Click_minus(object sender, RoutedEventArgs e)
        {
            // Only sizes above 2 are reduced, so 3 becomes 2 and then stops, while a fractional
            // size such as 2.5 drops to 1.5.
            if (this.DataGrid_TaskReport.FontSize > 2.0)
                --this.DataGrid_TaskReport.FontSize;
        }

        private void Button_Click_plus(object sender, RoutedEventArgs e)
        {
            // The font size has no upper limit.
            ++this.DataGrid_TaskReport.FontSize;
        }
        /// <summary>
        /// This method runs as async void from the constructor, and any database or column error is
        /// swallowed by the empty catch, leaving the combo as it was.
        /// </summary>
        private async void TaskRpt_Loaded()
        {
            try
            {
                DataTable staffTable = await PelbeVanDb.MySQLSelectAda("SELECT * FROM staff_register;", true);
                this.Cmb_TaskRptStfName.Items.Clear();
                // "All" goes in as a plain string, while each staff entry is a ComboBoxItem
                // carrying the name in Content and the staff id in Tag.
                this.Cmb_TaskRptStfName.Items.Add("All");
                foreach (DataRow row in staffTable.Rows)
                {
                    ComboBoxItem comboBoxItem = new ComboBoxItem();
                    comboBoxItem.Content = row["fname_staff"].ToString();
                    comboBoxItem.Tag = row["idstaff_register"].ToString();
                    this.Cmb_TaskRptStfName.Items.Add(comboBoxItem);
                }
                // Selecting index 0 restores "All" after the list is rebuilt.
                this.Cmb_TaskRptStfName.SelectedIndex = 0;
            }
            catch
            {
            }
        }
    }
}
