using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// Post-production of one production run: a quality-check line per finished item and
    /// by-product (<see cref="PostProductionLineVM"/>), each split into packs by location.
    /// </summary>
    public partial class PostProductionVM : ObservableObject
    {
        public ObservableCollection<PostProductionLineVM> Lines { get; } = new();

        /// <summary>Lines need a quality-check status before they can be posted.</summary>
        [ObservableProperty] private bool _showQualityCheck = true;

        /// <summary>Approved quantities are split into packs by location.</summary>
        [ObservableProperty] private bool _showQtySplit = true;

        /// <summary>
        /// Name of a stock location by id, from the active locations; empty when the id is not
        /// an active location.
        /// </summary>
        public string ResolveLocationName(string locationId)
        {
            var id = productionMore.NormalizeLocationId(locationId);
            var location = ItemsModel._locationList?.AllActiveLocations?.FirstOrDefault(l => l.Id == id);
            return location?.Location ?? "";
        }
    }
}
