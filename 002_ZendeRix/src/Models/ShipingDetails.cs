/*
 * Holds one delivery address as plain strings that default to empty, a flag for the address picked
 * in a list, a field-by-field copy and a reset.
 */
namespace ZendeRix.Models
{
    /// <summary>A delivery address: who, where (street, place, city, state, zip) and its map position.</summary>
    public class ShipingDetails
    {
        public string name { get; set; } = "";
        public string mob { get; set; } = "";
        public string street { get; set; } = "";
        public string loc { get; set; } = "";
        public string city { get; set; } = "";
        public string state { get; set; } = "";
        public string zip { get; set; } = "";
        public string lat { get; set; } = "";
        public string lng { get; set; } = "";
        public bool isSelected { get; set; }

        public ShipingDetails ShallowCopy() => (ShipingDetails)MemberwiseClone();

        /// <summary>
        /// Returns every field to the value a new instance starts with, so the same object can take
        /// the next entry.
        /// </summary>
        public void Dispose()
        {
            name = ""; mob = ""; street = ""; loc = ""; city = ""; state = ""; zip = ""; lat = ""; lng = "";
            isSelected = false;
        }
    }
}
