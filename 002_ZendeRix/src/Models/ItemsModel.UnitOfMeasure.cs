namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>A unit of quantity known to the program (QtyInList.UnitsInDB): its UQC code and name.</summary>
        public class UnitOfMeasure
        {
            public string UQCCode { get; set; } = "";
            public string Name { get; set; } = "";
        }
    }
}
