/*
 * Holds the bindable state of the transport trips view model: billing, owner-side pricing,
 * minimums, notes, preview and selection. The CommunityToolkit generator turns each underscore
 * field into a public property that raises PropertyChanged when set, so the UI binds to those
 * properties rather than to the fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using PelbeVanShared;

namespace ZendeRix.VM.Transport;

public partial class TransportTripsVM : ObservableObject, ITransportLive
{
    /// <summary>
    /// Billing starts at one unit on the shared-trip basis, with rate, tax and amount at zero.
    /// </summary>
    [ObservableProperty] private string _serviceName = "";
    [ObservableProperty] private string _billingBasis = AppTransaction.TransactionBillingBasis.SharedTrip;
    [ObservableProperty] private string _billingUnit = "Trip";
    [ObservableProperty] private double _billQty = 1;
    [ObservableProperty] private bool _billQtyManual;
    [ObservableProperty] private double _rate;
    [ObservableProperty] private double _taxPct;
    [ObservableProperty] private bool _taxInclusive;
    [ObservableProperty] private double _amount;
    [ObservableProperty] private double _materialAmount;

    /// <summary>
    /// Owner-side pricing fields mirror the billing fields and use the same defaults.
    /// </summary>
    [ObservableProperty] private string _ownership = "CompanyBilled";
    [ObservableProperty] private string _ownerSupplierId = "000";
    [ObservableProperty] private string _ownerBasis = AppTransaction.TransactionBillingBasis.SharedTrip;
    [ObservableProperty] private string _ownerUnit = "Trip";
    [ObservableProperty] private double _ownerQty = 1;
    [ObservableProperty] private bool _ownerQtyManual;
    [ObservableProperty] private double _ownerRate;
    [ObservableProperty] private double _ownerAmount;
    [ObservableProperty] private double _minQty;
    [ObservableProperty] private double _minAmount;
    [ObservableProperty] private double _ownerMinQty;
    [ObservableProperty] private double _ownerMinAmount;
    [ObservableProperty] private string _minimumNote = "";
    [ObservableProperty] private string _ownerMinimumNote = "";

    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _cancelReason = "";
    [ObservableProperty] private string _totalsText = "";
    [ObservableProperty] private string _readingsText = "";
    [ObservableProperty] private string _hint = "";
    /// <summary>
    /// This field has no initializer, so LiveNotice starts as null.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLiveNotice))]
    private string _liveNotice;
    /// <summary>
    /// HasLiveNotice is false for null, empty or whitespace text. It refreshes in bindings only
    /// because the attribute above raises its change notice whenever LiveNotice is set.
    /// </summary>
    public bool HasLiveNotice => !string.IsNullOrWhiteSpace(LiveNotice);

    /// <summary>
    /// Setting Preview also notifies HasPreview, which is true for any non-null trip.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPreview))]
    private TransportTrip? _preview;
    public bool HasPreview => Preview != null;
    /// <summary>
    /// PreviewTotal starts as null, unlike the string fields that start as "".
    /// </summary>
    [ObservableProperty] private string _previewTotal;
    [ObservableProperty] private TransportTrip? _selectedRow;
    [ObservableProperty] private bool _isChoosingDriverKind;
    [ObservableProperty] private string _customerSearch = "";
}
