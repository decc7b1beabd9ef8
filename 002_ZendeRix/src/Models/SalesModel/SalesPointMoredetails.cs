namespace ZendeRix.Models.SalesModel;

/// <summary>
/// The `moredetails` of an `agentac` row (a biller's or agent's points/commission on a bill):
/// the customer of the bill, whether it is the biller's or the agent's share, and who billed.
/// </summary>
public class SalesPointMoredetails : IDisposable
{
    public string CusId { get; set; } = "";
    /// <summary>"Biller" or "Agent".</summary>
    public string Mode { get; set; } = "";
    public string BillerId { get; set; } = "";

    public void Dispose() { CusId = ""; Mode = ""; BillerId = ""; }
}
