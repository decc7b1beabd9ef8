/*
 * Reacts to property changes on the trip view model through the toolkit's generated partial
 * On…Changed hooks. Register filters reload the list through LoadAsync, and editor fields feed
 * Recalc, QueueRateCard or QueueHire. Private flags coordinate the handlers. _suspend marks writes
 * made by code, so they are not taken as user edits. _syncingPicks stops the order and permit
 * handlers from looping. _weighPushing keeps pushed weights from being tagged Manual. The
 * _driverAuto, _crewAuto, _odoAuto and _hmrAuto flags record values that came from defaults, so
 * the next vehicle pick may replace them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>
/// Transport · Trips — the operational register. Order No / Permit No are
/// pickable from lists of Orders / Permits; picking an Order applies it to the
/// trip, and a typed Order No / Permit No re-syncs the picks.
/// </summary>
public partial class TransportTripsVM : ObservableObject, ITransportLive
{
    /// <summary>Free-text filter over the trip list.</summary>
    [ObservableProperty] private string _itemSearch;

    /// <summary>True while search results are shown.</summary>
    [ObservableProperty] private bool _showItemResults;

    /// <summary>
    /// A change to the date range reloads the register without awaiting; the returned task is
    /// discarded.
    /// </summary>
    partial void OnDateFromChanged(DateTime value) { _ = LoadAsync(false); }
    partial void OnDateToChanged(DateTime value) { _ = LoadAsync(false); }

    partial void OnStatusFilterChanged(string value)
    {
        // Announces each FilterIs* name so bindings reread them against the new StatusFilter, then
        // reloads.
        foreach (var n in new[] { nameof(FilterIsAll), nameof(FilterIsOpen), nameof(FilterIsUnbilled), nameof(FilterIsBilled), nameof(FilterIsCancelled) })
            OnPropertyChanged(n);
        _ = LoadAsync(false);
    }

    // Search box: reloads after a pause, on the register only.
    partial void OnSearchChanged(string value)
    {
        if (!IsEntryPage) _ = SearchAfterPauseAsync();
    }

    partial void OnVehicleFilterChanged(TransportVehicle value) { _ = LoadAsync(false); }

    partial void OnTripDateChanged(DateTime value)
    {
        QueueRateCard();
        QueueHire();
    }

    partial void OnCustomerIdChanged(string value)
    {
        // TripCustomer is announced here because it follows CustomerId.
        OnPropertyChanged(nameof(TripCustomer));
        QueueRateCard();
        QueueHire();
    }

    partial void OnProjectSiteChanged(string value) => QueueRateCard();

    // A vehicle pick pulls its trip defaults; driver, crew and meter readings are
    // only overwritten while they are still empty or auto-filled.
    partial void OnVehicleChanged(TransportVehicle value)
    {
        // Writes made under _suspend, such as loading a stored trip, do not pull defaults, and a
        // cleared vehicle leaves every field as it is.
        if (_suspend || value == null) return;
        TransportCommon.Guard(async () =>
        {
            var defaults = await PelbeVanTransport.TripDefaultsAsync(value, "");
            // The last end reading is fetched only when StartOdo is zero or less or was
            // auto-filled. If the user typed 12500, odo stays null and the typed reading is kept.
            double? odo = StartOdo <= 0 || _odoAuto ? (double?)await PelbeVanTransport.LastEndOdoAsync(value.Id, TripNo, "") : null;
            double? hmr = HmrStart <= 0 || _hmrAuto ? (double?)await PelbeVanTransport.LastEndHmrAsync(value.Id, TripNo, "") : null;
            // The awaits let the user pick another vehicle meanwhile, so results for a vehicle
            // that is no longer selected are dropped.
            if (!ReferenceEquals(Vehicle, value)) return;
            // Raised so the setters below do not count as user edits. OnDriverIdChanged returns
            // early, and OnStartOdoChanged and OnHmrStartChanged keep their Auto flags.
            _suspend = true;
            try
            {
            ServiceUid = defaults.ServiceUid;
            ServiceName = defaults.ServiceName;
            BillingBasis = defaults.BillingBasis;
            BillingUnit = defaults.BillingUnit;
            Rate = defaults.Rate;
            TaxPct = defaults.TaxPct;
            TaxInclusive = defaults.TaxInclusive;
            Ownership = defaults.Ownership;
            OwnerSupplierId = defaults.OwnerSupplierId;
            OwnerBasis = defaults.OwnerBasis;
            OwnerUnit = defaults.OwnerUnit;
            OwnerRate = defaults.OwnerRate;
            MinQty = defaults.MinQty;
            MinAmount = defaults.MinAmount;
            OwnerMinQty = defaults.OwnerMinQty;
            OwnerMinAmount = defaults.OwnerMinAmount;
            // Clearing RateCardId runs UpdateRateSource through OnRateCardIdChanged, so an earlier
            // card no longer counts as the rate source.
            RateCardId = 0;
            if (string.IsNullOrEmpty(DriverName) || _driverAuto)
            {
                DriverId = defaults.DriverId;
                DriverName = defaults.DriverName;
                _driverAuto = true;
            }
            // The crew is rebuilt only when it is empty or was filled from defaults; hand-entered
            // crew survives a vehicle change.
            if (CrewRows.Count == 0 || _crewAuto)
            {
                CrewRows.Clear();
                foreach (var member in defaults.Crew)
                    CrewRows.Add(TransportCrewRow.From(member, Drivers));
                _crewAuto = true;
            }
            // Manual quantity flags are cleared so Recalc derives quantities again for the new
            // vehicle.
            BillQtyManual = false;
            OwnerQtyManual = false;
            if (odo.HasValue)
            {
                StartOdo = odo.Value;
                _odoAuto = true;
            }
            if (hmr.HasValue)
            {
                HmrStart = hmr.Value;
                _hmrAuto = true;
            }
            }
            finally
            {
            // Reset in finally so a throwing setter cannot leave every later handler silenced.
            _suspend = false;
            }
            // Runs after the batch, then loads hire contracts before applying the rate card.
            Recalc();
            await LoadHireContractsAsync();
            await ApplyRateCardAsync();
        });
    }

    partial void OnDriverIdChanged(string value)
    {
        if (_suspend) return;
        // A user-picked driver is detached from defaults. An id missing from Drivers leaves
        // DriverName unchanged.
        _driverAuto = false;
        var driver = Drivers.FirstOrDefault(x => x.Id == value);
        if (driver != null) DriverName = driver.Name;
    }

    partial void OnDriverNameChanged(string value)
    {
        // Any user edit of the name also stops later vehicle picks from overwriting it.
        if (!_suspend) _driverAuto = false;
    }

    partial void OnLoadingLocationChanged(string value) => QueueRateCard();
    partial void OnUnloadingLocationChanged(string value) => QueueRateCard();
    partial void OnSiteArrivalTextChanged(string value) => Recalc();
    partial void OnSiteDepartureTextChanged(string value) => Recalc();
    partial void OnRateCardIdChanged(long value) => UpdateRateSource();

    // A hire contract sets the billing basis and rate; a monthly rate is spread
    // over the days of the trip's month.
    partial void OnContractKeyChanged(string value)
    {
        UpdateHireText();
        // The hire text is always refreshed, but contract terms are applied only in an open editor
        // on an editable trip.
        if (_suspend || !IsEditorOpen || !CanEditTrip) return;
        if (_hire.TryGetValue(ContractId, out TransportHireContract contract))
        {
            _suspend = true;
            // Hour keeps an hourly rate, and Day bills per trip at the daily rate. Any other basis
            // is spread over the month's days: 31000 in a 31-day month gives 1000.00, and in a
            // 29-day February it gives 1068.97.
            switch (contract.RateBasis)
            {
                case "Hour":
                    BillingBasis = "Hour";
                    Rate = contract.Rate;
                    break;
                case "Day":
                    BillingBasis = "Trip";
                    Rate = contract.Rate;
                    break;
                default:
                    BillingBasis = "Trip";
                    Rate = Math.Round(contract.Rate / DateTime.DaysInMonth(TripDate.Year, TripDate.Month), 2);
                    break;
            }
            // Unit, minimums and rate card are cleared so the contract rate stands alone.
            BillingUnit = "";
            MinQty = 0;
            MinAmount = 0;
            RateCardId = 0;
            BillQtyManual = false;
            _suspend = false;
            Recalc();
            return;
        }
        // With no matching contract, the rate card is queued instead.
        QueueRateCard();
    }

    partial void OnHmrStartChanged(double value)
    {
        // A user-typed start reading is no longer treated as auto-filled, so the next vehicle pick
        // keeps it.
        if (!_suspend) _hmrAuto = false;
        Recalc();
    }

    partial void OnHmrEndChanged(double value) => Recalc();
    partial void OnIdleHoursChanged(double value) => Recalc();
    partial void OnBreakdownHoursChanged(double value) => Recalc();

    partial void OnOrderNoChanged(string value)
    {
        // While the picks are being synced, writes to OrderNo from that sync do not start another
        // sync.
        if (!_syncingPicks) SyncPicksAsync();
    }

    partial void OnPodFileChanged(string value) => OnPropertyChanged(nameof(HasPodFile));
    partial void OnUnloadedQtyChanged(double value) => Recalc();
    partial void OnEwbNoChanged(string value) => Recalc();
    partial void OnEwbDateChanged(DateTime? value) => Recalc();

    partial void OnPermitNoChanged(string value)
    {
        if (!_syncingPicks) SyncPicksAsync();
    }

    partial void OnPickedRouteChanged(TransportRoute value)
    {
        // A route pick fills both locations only on an editable trip; their own handlers then
        // queue the rate card.
        if (value == null || _suspend || !CanEditTrip) return;
        LoadingLocation = value.From;
        UnloadingLocation = value.To;
    }

    partial void OnPickedOrderChanged(TransportOrder value)
    {
        if (_syncingPicks || _suspend || value == null) return;
        // On a trip that cannot be edited, the pick is reverted by resyncing it to the stored
        // numbers.
        if (!CanEditTrip)
        {
            SyncPicksAsync();
            return;
        }
        // The entry with Id -1 stands for no order; it clears the number and the order's routes.
        if (value.Id == -1)
        {
            OrderNo = "";
            SetOrderRoutes(null);
            return;
        }
        // Re-picking the order already set does not apply it again.
        if (value.OrderNo != OrderNo) ApplyOrderAsync(value);
    }

    partial void OnPickedPermitChanged(TransportPermit value)
    {
        if (_syncingPicks || _suspend || value == null) return;
        // Only PermitNo is written; OnPermitNoChanged then resyncs the picks unless a sync is
        // already running.
        PermitNo = value.Id == -1 ? "" : value.PermitNo;
    }

    partial void OnGrossKgChanged(double value)
    {
        // A weight typed by the user is tagged Manual; pushed weights set _weighPushing and keep
        // their source.
        if (!_weighPushing) GrossSource = "Manual";
        UpdateWeighText();
    }

    partial void OnTareKgChanged(double value)
    {
        if (!_weighPushing) TareSource = "Manual";
        UpdateWeighText();
    }

    partial void OnGrossSourceChanged(string value) => OnPropertyChanged(nameof(WeighTyped));
    partial void OnTareSourceChanged(string value) => OnPropertyChanged(nameof(WeighTyped));
    partial void OnOriginCountryChanged(string value) => Recalc();
    partial void OnDestCountryChanged(string value) => Recalc();

    partial void OnStartOdoChanged(double value)
    {
        if (!_suspend) _odoAuto = false;
        Recalc();
    }

    partial void OnEndOdoChanged(double value) => Recalc();
    partial void OnStartTimeTextChanged(string value) => Recalc();
    partial void OnEndTimeTextChanged(string value) => Recalc();

    partial void OnWorkingHoursChanged(double value)
    {
        if (!_suspend)
        {
            // A write made while _suspend is clear counts as a user edit and pins the hours as
            // manual; writes made under _suspend leave the flag alone.
            _suspend = true;
            HoursManual = true;
            _suspend = false;
            Recalc();
        }
    }

    partial void OnHoursManualChanged(bool value) => Recalc();
    partial void OnLoadsChanged(double value) => Recalc();
    partial void OnFreightModeChanged(string value) => Recalc();
    partial void OnLoadLocationChanged(TransportPick value) => OnPropertyChanged(nameof(StockText));

    partial void OnBillQtyChanged(double value)
    {
        if (!_suspend)
        {
            // Same rule as the hours: a user edit pins the bill quantity, and Recalc stops
            // deriving it.
            _suspend = true;
            BillQtyManual = true;
            _suspend = false;
            Recalc();
        }
    }

    partial void OnBillQtyManualChanged(bool value) => Recalc();
    partial void OnRateChanged(double value) => Recalc();

    partial void OnOwnerQtyChanged(double value)
    {
        if (!_suspend)
        {
            // Same rule for the owner quantity, which is tracked apart from the bill quantity.
            _suspend = true;
            OwnerQtyManual = true;
            _suspend = false;
            Recalc();
        }
    }

    partial void OnOwnerQtyManualChanged(bool value) => Recalc();
    partial void OnOwnerRateChanged(double value) => Recalc();
    partial void OnMinQtyChanged(double value) => Recalc();
    partial void OnMinAmountChanged(double value) => Recalc();
    partial void OnOwnerMinQtyChanged(double value) => Recalc();
    partial void OnOwnerMinAmountChanged(double value) => Recalc();

    partial void OnSelectedRowChanged(TransportTrip value)
    {
        // A cleared selection shows no preview.
        if (value != null) PreviewTripAsync(value);
    }
}
