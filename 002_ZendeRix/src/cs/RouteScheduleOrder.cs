namespace ZendeRix.cs
{
    /// <summary>An open sales order of a route day: its number, delivery day, customer and total.</summary>
    public sealed class RouteScheduleOrder
    {
        public string InvoiceNo { get; init; } = "";
        public DateTime DeliveryDate { get; init; }
        public string CustomerId { get; init; } = "";
        public string Customer { get; init; } = "";
        public string RouteId { get; init; } = "";
        public double Amount { get; init; }
    }
}
