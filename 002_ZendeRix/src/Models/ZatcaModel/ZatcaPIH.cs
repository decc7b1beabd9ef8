namespace ZendeRix.Models.ZatcaModel;

/// <summary>
/// The previous-invoice hash ZATCA chains each e-invoice to (kept in pelbevan_pref under
/// "ZatcaPIH"): the hash and counter value of the last invoice the portal accepted.
/// </summary>
public class ZatcaPIH
{
    public string PrevInvHash { get; set; } = "";
    public string PrevSerialNo { get; set; } = "";
}
