using PelbeVan.ViewModel;
using ZendeRix.cs;
using ZendeRix.VM.Transport;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Transport;

/// <summary>
/// Trip planning page. The trips are refreshed each time the page is shown again.
/// </summary>
public partial class TransportTrips : Page
{
    bool _shown;

    public TransportTrips()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // The first Loaded is only recorded. Only later showings of the page run a refresh.
            if (_shown) VM?.RefreshCommand.Execute(null);
            _shown = true;
        };
    }

    // Double-click a trip row → opens it for editing.
    void TripGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // If no trip is selected, the double-click does nothing. The selected row is passed to the
        // edit command.
        if (TripGrid.SelectedItem is TransportTrip t) VM?.EditTripCommand.Execute(t);
    }

    TransportTripsVM? VM => DataContext as TransportTripsVM;
}
