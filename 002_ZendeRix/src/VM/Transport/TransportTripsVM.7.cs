/*
 * Holds the bindable state of the transport trips view model as private fields. The
 * CommunityToolkit source generator turns each field into a public property that raises change
 * notifications. This part of the partial class declares no methods and only sets starting values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

public partial class TransportTripsVM : ObservableObject, ITransportLive
{
    /// <summary>
    /// The generator names each property from its field without the underscore and with a capital
    /// first letter, so _vehicle becomes Vehicle. Assigning a value equal to the current one raises
    /// no notification.
    /// </summary>
    [ObservableProperty] private TransportVehicle? _vehicle;
    [ObservableProperty] private string _driverId = "";
    [ObservableProperty] private string _driverName = "";
    [ObservableProperty] private string _loadingLocation = "";
    [ObservableProperty] private string _unloadingLocation = "";
    [ObservableProperty] private TransportChargeTypeDef _chargeType = TransportChargeTypeDef.NA;
    [ObservableProperty] private string _siteArrivalText = "";
    [ObservableProperty] private string _siteDepartureText = "";
    [ObservableProperty] private string _chargesText = "";
    /// <summary>
    /// Numeric fields without an initializer, such as RateCardId and the hour readings, start at
    /// zero.
    /// </summary>
    [ObservableProperty] private long _rateCardId;
    [ObservableProperty] private string _rateSourceText = "";
    [ObservableProperty] private string _contractKey = "";
    [ObservableProperty] private double _hmrStart;
    [ObservableProperty] private double _hmrEnd;
    [ObservableProperty] private double _idleHours;
    [ObservableProperty] private double _breakdownHours;
    [ObservableProperty] private double _clientDieselL;
    [ObservableProperty] private double _emptyDistance;
    /// <summary>
    /// LinkedTrip starts as the text "Release Pending" rather than empty, so bound views show that
    /// text until another value is assigned.
    /// </summary>
    [ObservableProperty] private string _linkedTrip = "Release Pending";
    [ObservableProperty] private string _orderNo = "";
    [ObservableProperty] private string _hireText = "";
    [ObservableProperty] private bool _podReceived;
    [ObservableProperty] private DateTime? _podDate;
    [ObservableProperty] private string _podBy = "";
    [ObservableProperty] private string _podFile = "";
    [ObservableProperty] private double _unloadedQty;
    [ObservableProperty] private string _shortageText = "";
    [ObservableProperty] private string _driverPin = "";
    [ObservableProperty] private string _driverLinkText = "";
    [ObservableProperty] private bool _hasDriverLink;
    [ObservableProperty] private bool _isAddingAdvance;
    /// <summary>
    /// The advance kind, mode and paid-from fields start on AdvAccessories, BankTransfer and Bank,
    /// so these choices are preset before any edit.
    /// </summary>
    [ObservableProperty] private string _advanceKind = TransportKind.AdvAccessories;
    [ObservableProperty] private double _advanceAmount;
    [ObservableProperty] private string _advanceMode = TransportMode.BankTransfer;
    [ObservableProperty] private TransportPick _advancePaidFrom = TransportPick.Bank;
    [ObservableProperty] private string _driverSheetText = "";
}
