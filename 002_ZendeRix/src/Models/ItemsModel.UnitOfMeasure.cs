namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// A unit of quantity known to the program (QtyInList.UnitsInDB): its UQC code and name.
        /// In an item's AvailableUoMList, UoM is the item's conversion into this unit.
        /// </summary>
        public class UnitOfMeasure
        {
            public string UQCCode { get; set; } = "";
            public string Name { get; set; } = "";
            [Newtonsoft.Json.JsonIgnore] public UoMValue UoM { get; set; }
        }
    }
}
