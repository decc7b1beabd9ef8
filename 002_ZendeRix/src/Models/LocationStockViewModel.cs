namespace ZendeRix.Models
{
    /// <summary>An item's stock at one location, as a row of ItemStockModel.locations.</summary>
    public class LocationStockViewModel
    {
        public string LocationId { get; set; } = "";
        public string Location { get; set; } = "";
        public double Stock { get; set; }

        public LocationStockViewModel ShallowCopy() => (LocationStockViewModel)MemberwiseClone();
    }
}
