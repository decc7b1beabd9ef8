/*
 * Holds the editable state of a transport trip as observable fields, grouped into logistics
 * documents, weighing readings, origin and destination countries, odometer and time readings, load
 * details and a service id. Each [ObservableProperty] field gets a generated public property from
 * the CommunityToolkit source generator, and setting it raises a property-changed notification so
 * bound views update. The class contains no logic of its own.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport {

public partial class TransportTripsVM : ObservableObject, ITransportLive {

    // _______ Logistics ________
    [ObservableProperty] private bool _canSettleDriver;

    /// <summary>
    /// [NotNull] makes nullable analysis treat reads of this field as non-null, so no null warnings
    /// appear even though the declared type and default value allow null. The same holds for every
    /// string field marked this way below.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string? _ewbNo;

    [ObservableProperty]
    private DateTime? _ewbDate;

    [ObservableProperty]
    [NotNull]
    private string? _ewbVehicle;

    [ObservableProperty]
    [NotNull]
    private string? _bayanNo;

    [ObservableProperty]
    [NotNull]
    private string? _permitNo;

    [ObservableProperty]
    [NotNull]
    private string? _ewbText;

    /// <summary>
    /// The picked route, order and permit carry no [NotNull], so code reading them must handle
    /// null.
    /// </summary>
    [ObservableProperty]
    private TransportRoute? _pickedRoute;

    [ObservableProperty]
    private TransportOrder? _pickedOrder;

    [ObservableProperty]
    private TransportPermit? _pickedPermit;

    // _______ Weighing ________
    [ObservableProperty]
    private double _grossKg;

    /// <summary>
    /// Generated property names drop the leading underscore and capitalise the first letter, so
    /// this field is exposed as TareKg.
    /// </summary>
    [ObservableProperty]
    private double _tareKg;

    [ObservableProperty]
    [NotNull]
    private string? _grossSource;

    [ObservableProperty]
    [NotNull]
    private string? _tareSource;

    [ObservableProperty]
    private DateTime? _grossAt;

    [ObservableProperty]
    private DateTime? _tareAt;

    [ObservableProperty]
    [NotNull]
    private string? _grossPhoto;

    [ObservableProperty]
    [NotNull]
    private string? _tarePhoto;

    [ObservableProperty]
    [NotNull]
    private string? _weighReason;

    [ObservableProperty]
    private bool _storeTare;

    [ObservableProperty]
    [NotNull]
    private string? _weighText;

    [ObservableProperty]
    private bool _weighing;

    // _______ Import / Export ________
    [ObservableProperty]
    [NotNull]
    private string? _originCountry;

    [ObservableProperty]
    [NotNull]
    private string? _destCountry;

    // _______ Route /Trip ________
    [ObservableProperty]
    private double _startOdo;

    [ObservableProperty]
    private double _endOdo;

    [ObservableProperty]
    private double _arriveReading;

    [ObservableProperty]
    private double _departReading;

    [ObservableProperty]
    [NotNull]
    private string? _startTimeText;

    [ObservableProperty]
    [NotNull]
    private string? _endTimeText;

    [ObservableProperty]
    private double _workingHours;

    [ObservableProperty]
    private bool _hoursManual;

    // _______ LoadOrder ________
    [ObservableProperty]
    private double _loads;

    [ObservableProperty]
    [NotNull]
    private string? _freightMode;

    /// <summary>
    /// Like the picked items above, this reference is nullable and not marked [NotNull], so readers
    /// must check it for null.
    /// </summary>
    [ObservableProperty]
    private TransportPick? _loadLocation;

    // _______ Job_Request ________
    [ObservableProperty]
    [NotNull]
    private string? _serviceUid;

    }
}
