namespace ZendeRix.cs;

/// <summary>
/// Values for central company-sync option <c>CentralCompanySync12_Delivery_RackPrompt</c>:
/// how the Delivery Order tab handles a Damage/Lost rack prompt
/// received from the Central BO instead of the broader Item Register's catch-all
/// <c>CentralCompanySync12_Item_DefaultRack</c> option.
/// </summary>
public static class CentralSyncRackPrompt
{
    /// <summary>Never show a rack prompt from Central BO — always go straight to the next line.</summary>
    public const string Never = "never";

    /// <summary>Prompt only when the line's <c>b_sales_tran.Rack</c> is empty (default).</summary>
    public const string IfEmpty = "empty";

    /// <summary>Always prompt for each Damage/Lost line received from Central, even if a rack is already assigned.</summary>
    public const string Always = "always";
}
