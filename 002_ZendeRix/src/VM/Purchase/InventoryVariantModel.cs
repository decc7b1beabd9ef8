namespace ZendeRix.VM.Purchase;

/// <summary>
/// One line of a purchase bill as the barcode print of the purchase report reads it: the item,
/// the quantity bought and the bill's variant details (JSON, empty when the line has none).
/// </summary>
public class InventoryVariantModel
{
    public string UID { get; set; } = "";
    public double Qty { get; set; }
    public string VariantMore { get; set; } = "";
}
