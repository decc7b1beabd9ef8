/*
 * Declares operations that open HRM screens; the System import supplies Action for the optional
 * close callback of OpenShiftManagement.
 */
using System;

namespace ZendeRix.cs;

public interface IPelbevanHRMHelper
{
    void OpenSalarydetails(string? editJobTitle = null);

    /// <summary>
    /// This is the only member that returns a value, a nullable string.
    /// </summary>
    string? OpenDepartmentDetails(string? editDepartment = null);

    void OpenGovRules();

    void OpenWorkFlowAdd(VM.Hrm.WorkFlowAddVM VM);

    void OpenStaffProfile(string id);

    void OpenShiftManagement(Action? onClose = null);

    void OpenDepartmentAdd(string? departmentName = null);

    void OpenEmployeeStatusAdd();
}
