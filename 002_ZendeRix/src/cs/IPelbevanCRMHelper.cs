/*
 * Declares CRM calls returning nothing; two take the LeadsModel being edited, one an attribute id.
 */
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public interface IPelbevanCRMHelper
    {
        void OpenStaff_DocumentType();
        void OpenAttributeView(string id);
        void OpenLeadStatusAdd(LeadsModel leads);
        void OpenleadsReultAdd();
        void OpenAddLeadSource(LeadsModel leads);
        void OpenCountryAdd();
}
}
