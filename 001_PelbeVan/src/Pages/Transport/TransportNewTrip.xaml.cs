/*
 * Keeps the trip grid's bill quantity, weight and volume columns matched to the trip view model,
 * re-applying their visibility and headers on load, on data context change, and whenever a
 * relevant model property changes.
 */
using PelbeVan.Dialogs;
using ZendeRix.Models;
using ZendeRix.VM.Transport;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Transport
{
    public partial class TransportNewTrip : Page
    {
        public TransportNewTrip()
        {
            InitializeComponent();
            DataContextChanged += (_, _) => SyncBillQtyColumn();
            Loaded += (_, _) => SyncBillQtyColumn();
        }

        private ZendeRix.VM.Transport.TransportTripsVM? VM => DataContext as ZendeRix.VM.Transport.TransportTripsVM;

        private void SyncBillQtyColumn()
        {
            if (VM == null) return;
            // Removing before adding keeps a single handler on the model, even though both Loaded
            // and DataContextChanged call this method.
            VM.PropertyChanged -= VmChanged;
            VM.PropertyChanged += VmChanged;
            ApplyColumns();
        }

        private void ApplyColumns()
        {
            if (VM == null) return;
            BillQtyColumn.Visibility = VM.ShowLineBillQty ? Visibility.Visible : Visibility.Collapsed;
            BillQtyColumn.Header = VM.LineBillQtyHeader;
            // A WeightUnit of "kg" gives the header "Wt kg"; with no unit the header is just "Wt".
            WeightColumn.Header = string.IsNullOrEmpty(VM.WeightUnit) ? "Wt" : "Wt " + VM.WeightUnit;
            VolumeColumn.Header = string.IsNullOrEmpty(VM.VolumeUnit) ? "Vol" : "Vol " + VM.VolumeUnit;
        }

        private void VmChanged(object? sender, PropertyChangedEventArgs e)
        {
            // A null or empty property name means all properties changed, so the columns are
            // refreshed then too; BeginInvoke queues the update on the page's dispatcher.
            if (e.PropertyName is nameof(ZendeRix.VM.Transport.TransportTripsVM.ShowLineBillQty)
                or nameof(ZendeRix.VM.Transport.TransportTripsVM.LineBillQtyHeader)
                or nameof(ZendeRix.VM.Transport.TransportTripsVM.WeightUnit)
                or nameof(ZendeRix.VM.Transport.TransportTripsVM.VolumeUnit) or null or "")
                Dispatcher.BeginInvoke(new System.Action(ApplyColumns));
        }
    }
}
