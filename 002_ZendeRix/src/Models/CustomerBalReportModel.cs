namespace ZendeRix.Models
{
    /// <summary>One customer on the customer balance report with the balance from the trial balance.</summary>
    public class CustomerBalReportModel
    {
        public string Idd { get; set; } = "";
        public string Name { get; set; } = "";
        public string MobNo { get; set; } = "";
        public string Address { get; set; } = "";
        public string State { get; set; } = "";
        public double Balance { get; set; }

        public CustomerBalReportModel ShallowCopy() => (CustomerBalReportModel)MemberwiseClone();
    }
}
