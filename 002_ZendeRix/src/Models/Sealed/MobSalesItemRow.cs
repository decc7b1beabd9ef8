namespace ZendeRix.Models.Sealed
{
    /// <summary>A `sales_items` line the mobile-order check reads: id, item and its moredetails JSON.</summary>
    public sealed class MobSalesItemRow
    {
        public string? Id { get; init; }
        public string? ItemID { get; init; }
        public string? Moredetails { get; init; }
    }
}
