/*
 * Edits a staff task entry and saves it as JSON into staff_workflow, or deletes a selected task
 * from the grid. Button_Click_tasklist copies the task text and note into the shared temp_Tasklist
 * and appends a list entry. SaveLoad then serializes that object, inserting a row or updating the
 * row whose id is in idx, depending on its editing flag. After a save, Clearform resets the form.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Hrm;

/// <summary>vmTask.xaml logique d'interaction</summary>
public partial class vmTask : Page
{
    /// <summary>
    /// Filled by Button_Click_tasklist and serialized by SaveLoad. Clearform does not reset it, so
    /// its contents carry over to later saves.
    /// </summary>
    public ZendeRix.Models.TempTasklist temp_Tasklist = new ZendeRix.Models.TempTasklist();
    private void taskadd_Click(object sender, RoutedEventArgs e)
    {
        SaveLoad();
    }

   

    public vmTask()
    {
        InitializeComponent();
    
    }
    private void Clearform()
    {
        idx.Text = "";
        // The date resets to today rather than to no selection.
        Date.SelectedDate = DateTime.Today;
        task_staff.Text = "";
        tim_checkin.Value = null;
        tim_checkout.Value = null;
        tasks.Text = "";
        task_Note.Text = "";
    }
    /// <summary>
    /// The method is async void, so any exception is caught here and written to the console rather
    /// than reaching the caller.
    /// </summary>
    private async void SaveLoad()
    {
        try
        {
            
            // The staff selection is the only field checked; the task text, times and note may be
            // empty.
            if (!String.IsNullOrEmpty(task_staff.SelectedValue?.ToString()))
            {
                // What is saved is temp_Tasklist's current contents, not the form fields. Text
                // typed after the last Button_Click_tasklist is not included.
                var pref = Newtonsoft.Json.JsonConvert.SerializeObject(temp_Tasklist);
                if (!temp_Tasklist.editing)
                {
                    await PelbeVanDb.MySQLWorkAsync("INSERT INTO staff_workflow (`moredetails`) Values ('"
                        + PelbeVanDb.MEs(pref) + "')", "Task Added Successfully", "");

                }
                else
                {

                    // In edit mode the target row is taken from the idx text box.
                    await PelbeVanDb.MySQLWorkAsync("UPDATE staff_workflow SET moredetails='"
                        + PelbeVanDb.MEs(pref) + "' WHERE id='" + PelbeVanDb.MEs(idx.Text) + "'", "Task Updated", "");

                }

               // The form is cleared only after the database call has been awaited.
               Clearform();
            }
            else
            {
                MessageBox1.ShowMD("fill fields");
            }
        }
        catch (Exception ex) { Console.WriteLine(ex.Message); }
    }

    private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
    {
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }
    private void taskEdit_Click(object sender, RoutedEventArgs e)
    {

    }

   
    private async void btnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (taskgrid.SelectedItem == null)
        {
            MessageBox1.ShowN("Select a Task to delete", "Delete", 2);
            return;
        }
        var s = taskgrid.SelectedItem as vmTaskReport;
        // The task id is turned into a string by concatenating it with an empty string before it
        // is escaped.
        await PelbeVanDb.MySQLWorkAsync("Delete From `pelbevan_pref`  where `mode`='Task' and  `id`='" + PelbeVanDb.MEs(s.idx + "") + "';", "Deleted, id :" + s.idx, "");

    }
    private static vmMultiTask temp = new vmMultiTask();

    private void Button_Click_tasklist(object sender, RoutedEventArgs e)
    {
        temp_Tasklist.tasks = tasks.Text;
        temp_Tasklist.task_Note = task_Note.Text;
        temp_Tasklist.Data.Add(new vmMultiTask());
    }
    private static vmMultiTaskCompleted tempComplted = new vmMultiTaskCompleted();

    private void Button_Complttasklist(object sender, RoutedEventArgs e)
    {
        var ins = new PelbeVan.HRM.TaskAdd();
        ins.ShowDialog();
    }
}
