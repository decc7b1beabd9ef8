namespace ZendeRix.Models.SalesModel;

/// <summary>What the item entry keeps of the item on the line being entered: its description and buying price.</summary>
public class InvoiceItemDetails
{
    public string Des { get; set; } = "";
    public double BPrice { get; set; }
}
