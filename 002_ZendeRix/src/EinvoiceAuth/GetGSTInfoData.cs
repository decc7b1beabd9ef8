/*
 * Carries one taxpayer's GST registration details as plain string properties, with HasValidData
 * marking whether the values are usable.
 */
using ZendeRix.cs;

namespace EinvoiceAuth
{
    public  class GetGSTInfoData
    {
        public string gstin { get; set; }
        public string tradeName { get; set; }
        public string legalName { get; set; }
        public string addrBnm { get; set; }
        public string addrBno { get; set; }
        public string addrFlno { get; set; }
        public string addrSt { get; set; }
        public string addrLoc { get; set; }
        public string stateCode { get; set; }
        public string addrPncd { get; set; }
        public string txpType { get; set; }
        /// <summary>
        /// The registration dates are kept as unparsed strings.
        /// </summary>
        public string dtReg { get; set; }
        public string dtDReg { get; set; }
        public bool HasValidData { get; set; }
    }
}
