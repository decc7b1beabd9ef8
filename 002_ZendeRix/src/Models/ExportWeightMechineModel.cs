namespace ZendeRix.Models
{
    /// <summary>One item row sent to a weighing-scale (PLU) machine: its PLU number, code, name, price and unit.</summary>
    public class ExportWeightMechineModel
    {
        public string Number { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string Name { get; set; } = "";
        public string Price { get; set; } = "";
        public string Unit { get; set; } = "";
    }
}
