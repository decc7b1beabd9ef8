namespace ZendeRix.Models
{
    /// <summary>One customer of the customer report (export and grid row): id, opening date, name,
    /// mobile, address (Location), place (City) and the referring agent.</summary>
    public class vmCustomerReportModel
    {
        public string id { get; set; } = "";
        public DateTime Date { get; set; }
        public string Name { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string Location { get; set; } = "";
        public string City { get; set; } = "";
        public string Agent { get; set; } = "";
    }
}
