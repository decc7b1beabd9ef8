/*
 * Records staff work entries. The form fills staff, active customer and task type combos, then
 * lists saved entries from staff_workflow, whose moredetails column holds each entry as JSON.
 * temp_Tasklist is both the form's DataContext and the object that SaveLoad serializes. SaveLoad
 * inserts or updates depending on its editing flag, and delete removes a row by id. After the
 * TaskAdd dialog closes, the task type list is rebuilt.
 */
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.HRM
{
    public partial class vmTask : UserControl
    {

        public TempTasklist temp_Tasklist = new TempTasklist();
        public vmTask()
        {
            InitializeComponent();
            this.DataContext = temp_Tasklist;
            // When active customers exist, Grid_LoadedStaff already calls ViewdataTable. The next
            // line loads the list either way.
            Grid_LoadedStaff();
            ViewdataTable();
            Date.SelectedDate = DateTime.Today;
            // With editing false, SaveLoad inserts a new row instead of updating by idx.
            temp_Tasklist.editing = false;
            loadtask();

        }
        private static vmMultiTask temp = new vmMultiTask();
        /// <summary>
        /// Task types are pelbevan_pref rows with mode 'Test Task'. Their name sits in the JSON
        /// field Task, and COALESCE turns a missing name into ''. Each item's Tag holds the row id.
        /// </summary>
        private void loadtask()
        { 

            // Clearing first keeps the list from doubling when it is reloaded after the TaskAdd
            // dialog.
            tasks.Items.Clear();
            DataTable tab;
            string sql = "";


            sql = "SELECT id,COALESCE(moredetails->>'$.Task','') as 'Task'  " +

                  " FROM `pelbevan_pref` where mode ='Test Task' ;";
            tab = PelbeVanDb.MySQLSelectAda(sql, "");
            if (tab == null) { return; }
            if (tab.Rows.Count == 0) { return; }
            foreach (DataRow item in tab.Rows)
            {
                ComboBoxItem cboItem = new ComboBoxItem();
                cboItem.Content = item["Task"]!.ToString();
                cboItem.Tag = item["id"]!.ToString();
                tasks.Items.Add(cboItem);
            }
            // Clearing the items drops the selection, so the stored task value is selected again.
            if (!string.IsNullOrEmpty(temp_Tasklist.tasks)) 
            {
                tasks.SelectedValue = temp_Tasklist.tasks;
            }
        }
       
        
        private void ViewdataTable()
        {

            // Joins the staff, customer and task ids stored in each entry's JSON to their names.
            // LEFT JOIN keeps entries whose ids match nothing, and their names then come back as
            // empty text.
            string sql = "SELECT w.*,staff_register.fname_staff as 'staff' ,customer.Name as 'task_Customer',task FROM `staff_workflow` w left join `staff_register` on  w.moredetails->> '$.task_staff' = staff_register.idstaff_register left join customer on  w.moredetails->> '$.task_Customer' = customer.id left join (select id,moredetails->> '$.Task' as 'task' From pelbevan_pref where mode = 'Test Task')x on w.moredetails->>'$.tasks' = x.id ;";

            var tab = PelbeVanDb.MySQLSelectAda(sql, "");
            
            if (tab == null) { return; }
            TaskList data = new TaskList();

            if (tab.Rows.Count > 0)
            {

                foreach(DataRow row in tab.Rows)
                {
                    // Every field comes from the JSON first. The id and display names from the
                    // joins then overwrite it, so task_staff in the grid holds the staff name, not
                    // the id.
                    vmTaskReport model = JsonConvert.DeserializeObject<vmTaskReport>(row["moredetails"].ToString());
                    // idx carries the staff_workflow id that btnDelete_Click uses.
                    model.idx = row["id"].ToString();
                    model.task_staff = row["staff"].ToString();
                    model.cusname = row["task_Customer"].ToString();
                    model.task = row["task"].ToString();
                    data.Data.Add(model);
                }


            }
            taskgrid.DataContext = data.Data;

        }
        private void Grid_LoadedStaff()
        {
            Date.SelectedDate = DateTime.Today;
            task_staff.Items.Clear();
            string sql;
            DataTable tab;
            
            //customer task_staff
            sql = "SELECT * FROM `staff_register` ;";
            tab = PelbeVanDb.MySQLSelectAda(sql, "");

            // The staff combo shows fname_staff, and each item's Tag holds idstaff_register.
            foreach (DataRow item in tab.Rows)
            {
                ComboBoxItem cboItem = new ComboBoxItem();
                cboItem.Content = item["fname_staff"]!.ToString();
                cboItem.Tag = item["idstaff_register"]!.ToString();
                task_staff.Items.Add(cboItem);
            }

            //task_Customer
            sql = "SELECT * FROM `customer` where status!='Disabled';";
            tab = PelbeVanDb.MySQLSelectAda(sql, "");
            if (tab != null)
            {
                if (tab.Rows.Count > 0)
                {
                    foreach (DataRow item in tab.Rows)
                    {
                        ComboBoxItem cboItem = new ComboBoxItem();
                        cboItem.Content = item["Name"]!.ToString();
                        cboItem.Tag = item["id"]!.ToString();
                        task_Customer.Items.Add(cboItem);
                    }
                    ViewdataTable();
                }
            }
            
        }

        private void taskadd_Click(object sender, RoutedEventArgs e)
        {
            SaveLoad();
        }

        private void Clearform()
        {
            idx.Text = "";
            Date.SelectedDate = DateTime.Today;
            task_staff.Text = "";
            tim_checkin.Text = "";
            tim_checkout.Text = "";
            tasks.Text = "";
            task_Note.Text = "";
            task_Customer.Text = "";
        }

        /// <summary>
        /// Saves only when a staff member is picked. Otherwise the user is asked to fill the
        /// fields.
        /// </summary>
        private void SaveLoad()
        {
            try
            {

                if (!string.IsNullOrEmpty(task_staff.SelectedValue?.ToString()))
                {
                    // The record holds what the form shows: the date as the task report reads it
                    // and the picked staff, task and customer by their ids (the list joins on them).
                    temp_Tasklist.Date = (Date.SelectedDate ?? DateTime.Today).ToString("dd-MM-yyyy");
                    temp_Tasklist.task_staff = task_staff.SelectedValue.ToString();
                    temp_Tasklist.tim_checkin = tim_checkin.Text;
                    temp_Tasklist.tim_checkout = tim_checkout.Text;
                    temp_Tasklist.tasks = tasks.SelectedValue?.ToString() ?? "";
                    temp_Tasklist.task_Customer = task_Customer.SelectedValue?.ToString() ?? "";
                    temp_Tasklist.task_Note = task_Note.Text;
                    // The whole temp_Tasklist object is stored as JSON, so ViewdataTable can later
                    // read its fields back into vmTaskReport.
                    string moredetails = JsonConvert.SerializeObject(temp_Tasklist);
                    if (temp_Tasklist.editing == false)
                    {
                        PelbeVanDb.MySQLWork($"INSERT INTO staff_workflow (`moredetails`) Values ('{PelbeVanDb.MEs(moredetails)}')"
                                 , "Task Added Successfully", "");
                    }
                    else
                    {
                        // The update is keyed by the id shown in the idx box.
                        PelbeVanDb.MySQLWork($"UPDATE staff_workflow SET moredetails='{PelbeVanDb.MEs(moredetails)}' WHERE id='{PelbeVanDb.MEs(idx.Text)}'"
                    , "Task Updated", "");
                    }
                    // The form is cleared before the list reloads, so the next save starts from
                    // empty fields.
                    Clearform();
                    ViewdataTable();
                }
                else
                {
                    MessageBox1.ShowMD("fill fields");
                }

            }
            catch (Exception e) { Console.WriteLine(e.Message); }
        }

        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Moving focus on key press is left to the shared helper.
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void taskEdit_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Deletion needs a selected row, because the id comes from that row's model.
            if (taskgrid.SelectedItem == null)
            {
                PelbeVan.cs.MessageBox1.ShowN("Select a Task to delete", "Delete", 2);
                return;
            }   
            vmTaskReport sRow = taskgrid.SelectedItem as vmTaskReport;
            PelbeVanDb.MySQLWork(
          $"Delete From `staff_workflow`  where `id`='{PelbeVanDb.MEs(sRow.idx)}';", $"Deleted, id :{sRow.idx}", "");
            ViewdataTable();
        }

        private static vmMultiTaskCompleted tempComplted = new vmMultiTaskCompleted();

        private void Button_Click_tasklist(object sender, RoutedEventArgs e)
        {
            // Reads the ids from each ComboBoxItem's Tag. The result is null when nothing is
            // picked.
            temp_Tasklist.tasks = (tasks.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            temp_Tasklist.task_Customer = (task_Customer.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            temp_Tasklist.task_Note = task_Note.Text;
            // Adds a new, empty vmMultiTask entry to temp_Tasklist's Data list.
            temp_Tasklist.Data.Add(new vmMultiTask());
            
        }

        private void Button_Complttasklist(object sender, RoutedEventArgs e)
        {
            PelbeVan.HRM.TaskAdd taskAdd = new PelbeVan.HRM.TaskAdd();
            // ShowDialog blocks until the dialog closes, so loadtask then sees any task types
            // added there.
            taskAdd.ShowDialog();
            loadtask();
        }
    }
}
