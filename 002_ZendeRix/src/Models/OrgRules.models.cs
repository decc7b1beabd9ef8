using System.ComponentModel;

namespace ZendeRix.Models
{
    public partial class OrgRules
    {
        /// <summary>
        /// The ledgers a payroll run posts its deductions to: provident fund, ESI, TDS, welfare
        /// fund, insurance and professional tax ("" = not set; posting asks for them first).
        /// </summary>
        [DefaultValue("")] public string PfcAccountId { get; set; } = "";
        [DefaultValue("")] public string EsiAccId { get; set; } = "";
        [DefaultValue("")] public string TdsAccId { get; set; } = "";
        [DefaultValue("")] public string WFCAccountId { get; set; } = "";
        [DefaultValue("")] public string InscAccId { get; set; } = "";
        [DefaultValue("")] public string PTAccountId { get; set; } = "";
    }
}
