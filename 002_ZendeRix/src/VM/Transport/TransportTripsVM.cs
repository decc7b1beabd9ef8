using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>
/// The board + editor for transport trip sheets.
/// </summary>
public partial class TransportTripsVM : ObservableObject, ITransportLive
{
    private int _searchSeq;

    /// <summary>
    /// The toolkit generates a public property from each marked field, along with partial
    /// On…Changed hooks. Write through the property, not the field, or no change is raised and the
    /// hooks do not run.
    /// </summary>
    [ObservableProperty] private TransportVehicle? _vehicleFilter;
    [ObservableProperty] private bool _busy;
    /// <summary>
    /// The generated setter also raises a change for ShowLoadMore, so bindings to it update when
    /// this flips. Any other value ShowLoadMore reads needs its own notification.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowLoadMore))] private bool _hasMore;

    private const int Page = 100;

    private int _loadSeq;
    private bool _mastersLoaded;

    // ---- editor ---------------------------------------------------------------------------------------------------------------------------

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(EditorTitle))] private bool _isEditorOpen;
    [ObservableProperty] private bool _isBilled;
    [ObservableProperty] private bool _stockMoved;
    [ObservableProperty] private TransportVehicle? _vehicle;
    [ObservableProperty] private TransportChargeTypeDef? _chargeType;
    [ObservableProperty] private long _rateCardId;
    private int _rateSeq;

    /// <summary>Last applied card object — used to tell a real selection change from the first load.</summary>
    private TransportRateCard? _lastCard;
    [ObservableProperty] private double _hmrStart;
    [ObservableProperty] private double _hmrEnd;
    [ObservableProperty] private double _idleHours;
    [ObservableProperty] private double _breakdownHours;
    [ObservableProperty] private double _clientDieselL;
    [ObservableProperty] private double _emptyDistance;

    // ---- advance ---------------------------------------------------------------------------------------------------------------------------

    private int _hireSeq;

    // ---- proof of delivery -----------------------------------------------------------------------------------------------------------------

    [ObservableProperty] private bool _podReceived;
    /// <summary>
    /// Null means no delivery date has been entered. Readers must handle that case rather than use
    /// a default date.
    /// </summary>
    [ObservableProperty] private DateTime? _podDate;

    [ObservableProperty] private double _unloadedQty;

    /// <summary>Whether to offer the driver-app link buttons — needs a server to point it at.</summary>
    [ObservableProperty] private bool _hasDriverLink;

    /// <summary>
    /// Shown when no address for the driver link can be formed. It lists the three ways to get one,
    /// so keep it in step with those options.
    /// </summary>
    private const string NoLinkAddress = "There is no address for the link: start the PWA server on this PC (PWA window ▸ Drivers) for a local link, or keep the database on PelbeVan cloud (dbN.cloud.example) or enter the PelbeVan Web driver address in Transport settings for a public one.";

    // ---- advance (add form) ------------------------------------------------------------------------------------------------------------------

    [ObservableProperty] private bool _isAddingAdvance;
    [ObservableProperty] private double _advanceAmount;
    [ObservableProperty] private TransportPick? _advancePaidFrom;

    [ObservableProperty] private bool _canSettleDriver;

    #region e-waybill

    /// <summary>
    /// Null means no e-waybill date has been entered.
    /// </summary>
    [ObservableProperty] private DateTime? _ewbDate;

    #endregion
    // ---- route/order/permit choosers ---------------------------------------------------------------------------------------------------------

    [ObservableProperty] private TransportRoute? _pickedRoute;
    [ObservableProperty] private TransportOrder? _pickedOrder;
    [ObservableProperty] private TransportPermit? _pickedPermit;

    public const long NoPickId = -1;
    /// <summary>
    /// Equals -2, one below NoPickId, so a missing permit and "no pick" are never the same value.
    /// Both must stay distinct from any real permit id they are compared against.
    /// </summary>
    public const long MissingPermitId = NoPickId - 1;

    private bool _syncingPicks;

    // ---- weighment ---------------------------------------------------------------------------------------------------------------------

    [ObservableProperty] private double _grossKg;
    [ObservableProperty] private double _tareKg;
    /// <summary>
    /// Null until a gross weighment time is taken.
    /// </summary>
    [ObservableProperty] private DateTime? _grossAt;
    /// <summary>
    /// Null until a tare weighment time is taken.
    /// </summary>
    [ObservableProperty] private DateTime? _tareAt;
    [ObservableProperty] private bool _storeTare;

    [ObservableProperty] private bool _weighing;
    private bool _weighPushing;

    [ObservableProperty] private double _startOdo;
    [ObservableProperty] private double _endOdo;
    [ObservableProperty] private double _arriveReading;
    [ObservableProperty] private double _departReading;

    /// <summary>When the two time-meters (start/end or arrived/departed) are in, the hours work out on their own; otherwise they can be typed.</summary>
    [ObservableProperty] private double _workingHours;

    [ObservableProperty] private bool _hoursManual;

    [ObservableProperty] private TransportPick? _loadLocation;

    // ---- trip figures -------------------------------------------------------------------------------------------------------------------

    [ObservableProperty] private double _billQty;

    [ObservableProperty] private bool _billQtyManual;

    [ObservableProperty] private double _rate;

    [ObservableProperty] private double _taxPct;

    [ObservableProperty] private bool _taxInclusive;

    [ObservableProperty] private double _amount;

    [ObservableProperty] private double _materialAmount;

    [ObservableProperty] private double _ownerQty;

    [ObservableProperty] private bool _ownerQtyManual;

    [ObservableProperty] private double _ownerRate;

    [ObservableProperty] private double _ownerAmount;

    [ObservableProperty] private double _minQty;

    [ObservableProperty] private double _minAmount;

    [ObservableProperty] private double _ownerMinQty;

    [ObservableProperty] private double _ownerMinAmount;

    /// <summary>While the form fills itself in from entered fields, those writes are not free text any more.</summary>
    private bool _suspend;

    private bool _driverAuto;
    private bool _crewAuto;

    private bool _odoAuto;
    private bool _hmrAuto;

    /// <summary>
    /// Setting this also raises a change for HasPreview. Null here is the no-preview state.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasPreview))] private TransportTrip? _preview;
    [ObservableProperty] private TransportTrip? _selectedRow;
    private int _previewSeq;

    [ObservableProperty] private bool _isChoosingDriverKind;

    [ObservableProperty] private bool _showItemResults;
}
