namespace ZendeRix.Models
{
    /// <summary>The moredetails of a purchase bill's main row, carried on each flat inventory row (InventoryFlatRow.purchase_main_more).</summary>
    public class MainMoreDetails
    {
    }
}
