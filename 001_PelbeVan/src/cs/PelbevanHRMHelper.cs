using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.VM.Hrm;

namespace PelbeVan.cs;

/// <summary>
/// Each method opens one HRM window; ShowDialog calls block until that window closes.
/// </summary>
public class PelbevanHRMHelper : IPelbevanHRMHelper
{
    public void OpenSalarydetails(string editJobTitle = null)
    {
        PelbeVan.HRM.salarydetails w1 = new PelbeVan.HRM.salarydetails(editJobTitle);
        w1.ShowDialog();
    }

    /// <summary>
    /// Returns the name saved in the dialog, read after it closes.
    /// </summary>
    public string OpenDepartmentDetails(string editDepartment = null)
    {
        PelbeVan.HRM.departmentdetails w1 = new PelbeVan.HRM.departmentdetails(editDepartment);
        w1.ShowDialog();
        return w1.SavedDepartmentName;
    }

    public void OpenGovRules()
    {
        var w1 = new PelbeVan.Utilities.GovRulesWindow();
        w1.ShowDialog();
    }

    public void OpenWorkFlowAdd(WorkFlowAddVM VM)
    {
        var w1 = new PelbeVan.HRM.WorkFlowAdd2(VM);
        w1.ShowDialog();
    }

    /// <summary>
    /// Non-modal, so this returns while the profile stays open.
    /// </summary>
    public void OpenStaffProfile(string id)
    {
        var w1 = new PelbeVan.HRM.StaffProfile(id);
        w1.Show();
    }

    /// <summary>
    /// onClose is handed to the shift control rather than run here.
    /// </summary>
    public void OpenShiftManagement(System.Action onClose = null)
    {
        MessageBox2.GetService()
            .CustomDialog(new PelbeVan.Dialogs.Hrm.UC_ShiftManagement(onClose), null);
    }

    public void OpenDepartmentAdd(string departmentName = null)
    {
        var w1 = new PelbeVan.HRM.DepartmentAdd();
        w1.ShowDialog();
    }

    public void OpenEmployeeStatusAdd()
    {
        var w1 = new PelbeVan.HRM.EmployeeStatusAdd();
        w1.ShowDialog();
    }
}
