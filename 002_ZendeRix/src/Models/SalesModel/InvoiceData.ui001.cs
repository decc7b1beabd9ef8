using System.Collections.ObjectModel;
using System.Windows.Input;
using Newtonsoft.Json;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Models.SalesModel;

/// <summary>The unit and stock-location pickers of a bill line.</summary>
public partial class InvoiceData
{
    private bool _unitFlyoutOpen;
    private bool _locationFlyoutOpen;

    /// <summary>The unit picker of the line is open.</summary>
    [JsonIgnore] public bool UnitFlyoutOpen { get => _unitFlyoutOpen; set { if (_unitFlyoutOpen == value) return; _unitFlyoutOpen = value; OnPropertyChanged(); } }

    /// <summary>The stock-location picker of the line is open.</summary>
    [JsonIgnore] public bool LocationFlyoutOpen { get => _locationFlyoutOpen; set { if (_locationFlyoutOpen == value) return; _locationFlyoutOpen = value; OnPropertyChanged(); } }

    /// <summary>The stock locations offered for the line (the item's locations).</summary>
    [JsonIgnore] public ObservableCollection<LocationModel> StockLocation => item_More?.ItemLocations;

    /// <summary>Takes the line's stock from the chosen location (a <see cref="LocationModel"/>).</summary>
    [JsonIgnore] public ICommand ChangeLocationCommand => new RelayCommand(o =>
    {
        if (o is not LocationModel location || moreDetails == null) return;
        moreDetails.LocationId = location.Id;
        moreDetails.Location = location.Location;
        LocationListChange();
    });
}
