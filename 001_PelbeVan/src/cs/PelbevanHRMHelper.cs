/*
 * Opens HRM windows and dialogs for salary details, departments, government rules, workflows,
 * staff profiles, shifts and employee statuses. Most are modal via ShowDialog and block the caller
 * until they close. The staff profile opens non-modally, and shift management goes through
 * MessageBox2's custom dialog.
 */
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.VM.Hrm;

namespace PelbeVan.cs;

public class PelbevanHRMHelper : IPelbevanHRMHelper
{
    public void OpenSalarydetails(string editJobTitle = null)
    {
        PelbeVan.HRM.salarydetails window = new PelbeVan.HRM.salarydetails(editJobTitle);
        window.ShowDialog();
    }

    /// <summary>
    /// The department name is read from the window after ShowDialog returns, so it reflects
    /// whatever the window saved before closing.
    /// </summary>
    public string OpenDepartmentDetails(string editDepartment = null)
    {
        PelbeVan.HRM.departmentdetails window = new PelbeVan.HRM.departmentdetails(editDepartment);
        window.ShowDialog();
        return window.SavedDepartmentName;
    }

    public void OpenGovRules()
    {
        var window = new PelbeVan.Utilities.GovRulesWindow();
        window.ShowDialog();
    }

    public void OpenWorkFlowAdd(WorkFlowAddVM VM)
    {
        var window = new PelbeVan.HRM.WorkFlowAdd2(VM);
        window.ShowDialog();
    }

    public void OpenStaffProfile(string id)
    {
        var window = new PelbeVan.HRM.StaffProfile(id);
        // Show does not block, so the caller keeps running while the profile stays open.
        window.Show();
    }

    /// <summary>
    /// The optional onClose callback is handed to the shift management control.
    /// </summary>
    public void OpenShiftManagement(System.Action onClose = null)
    {
        MessageBox2.GetService()
            .CustomDialog(new PelbeVan.Dialogs.Hrm.UC_ShiftManagement(onClose), null);
    }

    public void OpenDepartmentAdd(string departmentName = null)
    {
        var window = new PelbeVan.HRM.DepartmentAdd();
        window.ShowDialog();
    }

    public void OpenEmployeeStatusAdd()
    {
        var window = new PelbeVan.HRM.EmployeeStatusAdd();
        window.ShowDialog();
    }
}
