namespace ZendeRix.Models.Sealed
{
    /// <summary>An `orders` line the mobile-order check reads: id, item, invoice and its moredetails JSON.</summary>
    public sealed class MobOrderRow
    {
        public string? Id { get; init; }
        public string? ItemID { get; init; }
        public string? InvoiceNo { get; init; }
        public string? Moredetails { get; init; }
    }
}
