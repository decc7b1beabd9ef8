namespace ZendeRix.cs
{
    /// <summary>
    /// One route day: the open orders to deliver on one route on one day (count and amount), the
    /// van planned for it and where the day stands ("planned", "loaded", "done", "cancelled").
    /// Orders of customers without a route come as one IsNoRoute row per day.
    /// </summary>
    public sealed class RouteScheduleRow
    {
        public DateTime Date { get; init; }
        public string RouteId { get; init; } = "";
        public string RouteName { get; init; } = "";
        public bool IsNoRoute { get; init; }
        public int VanId { get; init; }
        public string Status { get; init; } = "planned";
        public string TransferNo { get; init; } = "";
        public string Note { get; init; } = "";
        public int Orders { get; init; }
        public double Amount { get; init; }

        public string DateText => Date.ToString("dd-MM-yyyy ddd");
    }
}
