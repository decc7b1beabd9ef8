namespace ZendeRix.cs
{
    public interface IPelbevanCRMHelper
    {
        void OpenStaff_DocumentType();
        void OpenAttributeView(string id);
        /// <summary>
        /// Lead-status and lead-source screens receive the current lead model as context.
        /// </summary>
        void OpenLeadStatusAdd(ZendeRix.Models.LeadsModel leads);
        void OpenleadsReultAdd();
        void OpenAddLeadSource(ZendeRix.Models.LeadsModel leads);

        void OpenCountryAdd();
    }
}
