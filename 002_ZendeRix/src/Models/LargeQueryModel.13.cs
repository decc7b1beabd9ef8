using System.ComponentModel;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Members take implicit values 0, 1, 2; reordering them changes those values.
        /// </summary>
        public enum OutletScope
        {
            Books,
            StockLocations,
            Company
        }
    }
}
