/*
 * Holds shared static customer, lead, reference and registration-card list models, created when
 * the class is first used.
 */
namespace ZendeRix.Models
{
    public static class CrmStatic
    {
        /// <summary>
        /// Fields are public and not readonly, so any caller can replace an instance for all code.
        /// </summary>
        public static CustomerListModel _customerList = new CustomerListModel();
        public static CustomerVM _CustomerGroup = new CustomerVM();

        public static LeadListModel _leadList = new LeadListModel();

        public static AgentModel.ReferenceListModel _referrenceList = new AgentModel.ReferenceListModel();

        public static CustRegisterCardList _CustRegisterList = new CustRegisterCardList();
    }
}
