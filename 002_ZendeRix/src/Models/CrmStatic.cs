/*
 * Holds shared static instances of the CRM customer, lead, reference and registration-card models.
 */
using ZendeRix.cs;

namespace ZendeRix.Models
{
    public static class CrmStatic
    {
        public static CustomerListModel _customerList
        {
            // Reads prefer the ArchiveCaches value under "customerList"; the backing field is
            // returned only when that call gives null, so a value assigned here may not come back
            // on a later read.
            get => ArchiveCaches.For<CustomerListModel>("customerList",
                           () => new CustomerListModel())
                    ?? __customerList;
            set => __customerList = value;
        }
        private static CustomerListModel __customerList = new CustomerListModel();
        public static CustomerVM _CustomerGroup = new CustomerVM();
        public static LeadListModel _leadList = new LeadListModel();
        public static AgentModel.ReferenceListModel _referrenceList = new AgentModel.ReferenceListModel();
        public static CustRegisterCardList _CustRegisterList = new CustRegisterCardList();
    }
}
