/*
 * Declares HRM calls, most taking an optional name or id and returning nothing; only department
 * details returns a string.
 */
using ZendeRix.VM.Hrm;
using System;

namespace ZendeRix.cs
{
    public interface IPelbevanHRMHelper
    {
        void OpenSalarydetails(string? editJobTitle = null);
        string OpenDepartmentDetails(string? editDepartment = null);
        void OpenGovRules();
        void OpenWorkFlowAdd(WorkFlowAddVM VM);
        void OpenStaffProfile(string id);
        /// <summary>
        /// The onClose callback defaults to null, so callers may leave it out.
        /// </summary>
        void OpenShiftManagement(Action? onClose = null);
        void OpenDepartmentAdd(string? departmentName = null);
        void OpenEmployeeStatusAdd();
    

}
}
