/*
 * Runs the staff workflow report on a StaffReportMain, which is initialized and bound as
 * DataContext when the control loads. Searching, each text change, and closing the add or edit
 * dialog all reload it through LoadWorkflowReport. Editing works on a JSON copy of the selected
 * row, so changes reach the grid only through that reload. The plus and minus buttons change the
 * grid's font size, and the PDF and Excel exports pass the same StaffMain.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.SRM;

public partial class StaffWorkflowReport : UserControl
{
    private StaffReportMain StaffMain = new StaffReportMain();


    public StaffWorkflowReport()
    {
        InitializeComponent();
    }

    #region Buttons on Main Event

    private async void Btn_StaffWorkFlowReportSearch_Click(object sender, RoutedEventArgs e)
    {
        await StaffMain.LoadWorkflowReport();
    }

    #endregion

    #region grid plus minus

    private void Button_Click_minus(object sender, RoutedEventArgs e)
    {
        // Shrinking stops once the size is 2 or less, so a size of 3 goes to 2 and stays there;
        // growing has no upper limit.
        if (DataGrid_WorkflowReport.FontSize > 2.0)
            DataGrid_WorkflowReport.FontSize = DataGrid_WorkflowReport.FontSize - 1.0;
    }

    private void Button_Click_plus(object sender, RoutedEventArgs e)
    {
        DataGrid_WorkflowReport.FontSize = DataGrid_WorkflowReport.FontSize + 1.0;
    }

    #endregion


    #region Export buttons

    private void Btn_StaffWorkFlowReport_Click(object sender, RoutedEventArgs e)
    {
        ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.Workflow, StaffMain, null);
    }

    private void StaffWorkflowExport_Click(object sender, RoutedEventArgs e)
    {
        ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.Workflow, StaffMain, null);
    }

    #endregion


    #region workflow

    private async void DataGrid_WorkflowReport_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            if (DataGrid_WorkflowReport.SelectedItem != null)
            {
                var selectedWorkFlow = (Staff_workflow)DataGrid_WorkflowReport.SelectedItem;
                if (selectedWorkFlow != null)
                {
                    // This flag is set on the grid's own item, so it stays set on that row and is
                    // also carried into the copy.
                    selectedWorkFlow.isEditing = true;
                    // A JSON round trip copies matching property names into a separate
                    // WorkFlowAddVM, so the dialog never edits the grid row directly; a null
                    // result falls back to an empty view model.
                    var editVM = Newtonsoft.Json.JsonConvert.DeserializeObject<ZendeRix.VM.Hrm.WorkFlowAddVM>(Newtonsoft.Json.JsonConvert.SerializeObject(selectedWorkFlow)) ?? new ZendeRix.VM.Hrm.WorkFlowAddVM();
                    editVM.isEditing = true;
                    // ShowDialog blocks until the dialog closes, so the reload below picks up the
                    // saved changes.
                    new PelbeVan.HRM.WorkFlowAdd2(editVM).ShowDialog();
                    await StaffMain.LoadWorkflowReport();
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox1.ShowE(ex.Message, "", 2);
        }
    }

    private async void Btn_StaffWorkFlowadd_Click(object sender, RoutedEventArgs e)
    {
        new PelbeVan.HRM.WorkFlowAdd2(new ZendeRix.VM.Hrm.WorkFlowAddVM()).ShowDialog();

        await StaffMain.LoadWorkflowReport();
    }
  

   

    private void Btn_StaffWorkFlowdelete_Click(object sender, RoutedEventArgs e)
    {
        // The selection is passed as is, possibly null, and this handler does not reload the grid.
        PelbevanHRMHelper2.DeleteWorkflow((Staff_workflow)DataGrid_WorkflowReport.SelectedItem);
    }

    #endregion

    #region Window level events

    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // The model is initialized before it becomes the DataContext, so bindings see the prepared
        // state.
        StaffMain.Initialize();
        this.DataContext = StaffMain;
    }

    private async void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        await StaffMain.LoadWorkflowReport();
    }

    #endregion
}
