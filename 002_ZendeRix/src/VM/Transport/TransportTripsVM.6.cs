/*
 * Adds drivers and trip lines, saves the trip and changes its status, and holds the list-filter
 * and editor-state properties that the view binds to. Each kind of line is added and then followed
 * by Recalc, and removing a line also calls Recalc. Each save goes through SaveCoreAsync, which
 * recalculates, validates, asks about warnings and persists the trip, returning its number. Each
 * write command then calls AfterWriteAsync so that the list reloads and the editor shows the
 * stored trip. Most commands run inside TransportCommon.Guard and first check CanEditTrip,
 * CanReopen or CanCancel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Controls;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models;
using System.Diagnostics.CodeAnalysis;

namespace ZendeRix.VM.Transport;

/// <summary>The trips workbench: a filterable list and an in-place trip editor.</summary>
public partial class TransportTripsVM : ObservableObject, ITransportLive
{
    #region Drivers

    /// <summary>
    /// Creates a driver of the chosen kind and reloads Drivers. On success it selects the new
    /// driver; otherwise it restores the previous selection.
    /// </summary>
    private Task AddDriverAsync(bool agent) => TransportCommon.Guard(async () =>
    {
        IsChoosingDriverKind = false;
        TransportDriver? created = await TransportCommon.CreateDriverAsync(agent);
        string keep = DriverId;
        Drivers.Clear();
        foreach (TransportDriver d in await PelbeVanTransport.DriversAsync())
            Drivers.Add(d);
        if (created != null)
        {
            DriverId = created.Id;
            DriverName = created.Name;
        }
        else
        {
            // Clearing the backing field first makes the generated setter see a change, so it
            // raises notification even when keep equals the current id, letting the view re-select
            // in the rebuilt list.
            _driverId = ""; DriverId = keep;
        }
    });

    #endregion

    #region Lines

    /// <summary>Pick strip: a chosen material is added as a line; the property itself always reads back empty.</summary>
    public Models.ItemsMain? ItemToAdd
    {
        // Always reading null resets the pick strip after each choice, so the same material can be
        // picked again.
        get => null;
        set
        {
            // The add is started without awaiting, and happens only when ToPick yields a pick.
            if (TransportCommon.ToPick(value) is { } p)
                _ = AddItemAsync(p);
            // Tells the view to read back the null value.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Command entry for catalogue picks, which come from no order.
    /// </summary>
    [RelayCommand]
    private Task AddItemAsync(TransportPick item) => AddItemAsync(item, null);

    /// <summary>Adds a material line, taking the material's commission when one applies for the
    /// truck's carrier. <paramref name="fromOrder"/> names the order the line came from.</summary>
    private Task AddItemAsync(TransportPick item, TransportOrder? fromOrder) => TransportCommon.Guard(async () =>
    {
        TransportCustomerCommission? com = null;
        // The commission is looked up only when a vehicle is chosen. Otherwise the commission
        // fields fall back to 0 and "". The third argument is true only when the settings exist
        // and notaxforclient is true.
        if (VehicleId.Trim().Length > 0)
            (_, com) = await PelbeVanTransport.EffectiveCommissionAsync(item.NameId, VehicleAgentId, ZendeRix.Models.SettingsModel._PelbevanSet?.notaxforclient == true);
        Lines.Add(new TripLineVM(new TransportTripItem
        {
            LineType = "Sale",
            ItemName = item.Name,
            Unit = item.Unit,
            Qty = OutUnit.LineQtyDefault(),
            Grams = item.Grams,
            Price = item.Price,
            ItemId = item.NameId,
            Barcode = item.Barcode,
            ColorId = item.ColorId,
            ColorName = item.ColorName,
            MixId = item.MixId,
            BranchId = item.BranchId,
            FromOrderNo = fromOrder?.OrderNo ?? "",
            FromBundleId = fromOrder?.BundleId,
            CommissionAmount = com?.CommissionAmount ?? 0,
            CommissionType = com?.CommissionAmountType ?? "",
            AgentCommissionAmount = com?.CommissionFromAgentMonthly ?? 0,
            AgentCommissionType = com?.CommissionFromAgentType ?? "",
            FinancialCode = item.FinancialCode
        }, null, _s, LineChanged));
        // Clears the search so the next pick starts fresh, then refreshes totals.
        ShowItemResults = false;
        ItemSearch = "";
        Recalc();
    });

    /// <summary>Adds a hand-typed line for something that is not in the catalogue, named by the
    /// text in the search box.</summary>
    [RelayCommand]
    private void AddFreeLine()
    {
        // A read-only trip ignores the command silently.
        if (!CanEditTrip)
            return;
        // Null-safe trim, so whitespace-only text counts as empty and only shows a hint.
        string name = (ItemSearch ?? "").Trim();
        if (name.Length == 0)
        {
            TransportCommon.Info("Type what is carried in the search box first.");
            return;
        }
        // A free line has no item id, price or barcode, only a name, the settings weight unit and
        // a quantity of 1.
        Lines.Add(new TripLineVM(new TransportTripItem
        {
            LineType = "Carry",
            ItemName = name,
            Unit = _s.WeightUnit,
            Qty = 1
        }, null, _s, LineChanged));
        ItemSearch = "";
        ShowItemResults = false;
        Recalc();
    }

    [RelayCommand]
    private void RemoveLine(TripLineVM? line)
    {
        // A null line and a read-only trip are ignored.
        if (line is null || !CanEditTrip)
            return;
        Lines.Remove(line);
        Recalc();
    }

    #endregion

    #region Save

    /// <summary>
    /// Returns the saved trip number, or null when errors, a declined warning or a save error stop
    /// it. Each stop is reported to the user here, so callers only test for null.
    /// </summary>
    private async Task<string?> SaveCoreAsync(bool completing)
    {
        TransportTrip trip = ToTrip();
        // Recalculating before validating means the checks see current totals, not stale editor
        // values.
        PelbeVanTransport.Recalculate(trip, _s, _facts);
        (List<string> errors, List<string> warnings) = await PelbeVanTransport.ValidateTripAsync(trip, completing);
        if (errors.Count > 0)
        {
            TransportCommon.Error(string.Join("\n", errors));
            return null;
        }
        // Warnings block only when the user declines the combined prompt.
        if (warnings.Count > 0
            && !await TransportCommon.ConfirmAsync(string.Join("\n", warnings) + "\n\nSave anyway?"))
            return null;
        (string error, string no) = await PelbeVanTransport.SaveTripAsync(trip, await TransportCommon.UserAsync(), TransportCommon.TripBranch);
        if (error.Length > 0)
        {
            TransportCommon.Error(error);
            return null;
        }
        return no;
    }

    /// <summary>
    /// Plain save; the status is left unchanged.
    /// </summary>
    [RelayCommand]
    private Task SaveTripAsync() => TransportCommon.Guard(async () =>
    {
        if (!CanEditTrip)
            return;
        if (await SaveCoreAsync(false) is { } no)
        {
            TransportCommon.Saved("Trip " + no + " saved");
            await AfterWriteAsync(no);
        }
    });

    [RelayCommand]
    private Task SaveAndCompleteAsync() => TransportCommon.Guard(async () =>
    {
        if (!CanEditTrip)
            return;
        if (await SaveCoreAsync(true) is not { } no)
            return;
        // Completion is a second write after the save. The out-of-stock flag is true only when
        // that setting is on.
        string error = await PelbeVanTransport.SetTripStatusAsync(no, "Completed", "", SettingsModel._PelbevanSet?.outofstock == true);
        if (error.Length > 0)
        {
            // The trip is already stored, so the editor is still reloaded to show the saved but
            // not completed state.
            TransportCommon.Error("Trip " + no + " is saved but not completed:\n" + error);
            await AfterWriteAsync(no);
            return;
        }
        TransportCommon.Saved("Trip " + no + " completed");
        await AfterWriteAsync(no);
    });

    [RelayCommand]
    private Task ReopenTripAsync() => TransportCommon.Guard(async () =>
    {
        // A trip that was never saved has no number and cannot be reopened.
        if (!CanReopen || TripNo.Length == 0)
            return;
        // Confirmation is asked only when stock has moved. The message names the load location, or
        // "stock" when there is none.
        if (StockMoved && !await TransportCommon.ConfirmAsync("Reopen trip " + TripNo + "? Its material goes back to " + (LoadLocation?.Name ?? "stock") + "."))
            return;
        string error = await PelbeVanTransport.SetTripStatusAsync(TripNo, "Open");
        if (error.Length > 0)
        {
            TransportCommon.Error(error);
            return;
        }
        await AfterWriteAsync(TripNo);
    });

    [RelayCommand]
    private Task CancelTripAsync() => TransportCommon.Guard(async () =>
    {
        if (!CanCancel)
            return;
        // A reason is required before the user is asked to confirm.
        if (string.IsNullOrWhiteSpace(CancelReason))
        {
            TransportCommon.Info("Type the reason for cancelling in the box next to the button.");
            return;
        }
        if (!await TransportCommon.ConfirmAsync("Cancel trip " + TripNo + "?"))
            return;
        string error = await PelbeVanTransport.SetTripStatusAsync(TripNo, "Cancelled", CancelReason);
        if (error.Length > 0)
        {
            TransportCommon.Error(error);
            return;
        }
        await AfterWriteAsync(TripNo);
    });

    /// <summary>
    /// Refreshes the list, then reloads the editor from storage. If the trip is not found, the
    /// editor keeps its current contents.
    /// </summary>
    private async Task AfterWriteAsync(string no)
    {
        await LoadAsync(false);
        if (await PelbeVanTransport.GetTripAsync(no) is { } t)
            await LoadIntoEditorAsync(t);
    }

    #endregion

    #region List and editor state

    /// <summary>
    /// Start of the list's date range filter; DateTo is its end.
    /// </summary>
    [ObservableProperty]
    private DateTime _dateFrom;

    [ObservableProperty]
    private DateTime _dateTo;

    [ObservableProperty]
    private string _statusFilter = "";

    [ObservableProperty]
    private string _search = "";

    [ObservableProperty]
    private TransportVehicle? _vehicleFilter;

    [ObservableProperty]
    private bool _busy;

    [ObservableProperty]
    private string _summary = "";

    [ObservableProperty]
    private string _warning = "";

    /// <summary>
    /// Changing HasMore also notifies ShowLoadMore, so the load-more control follows it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoadMore))]
    private bool _hasMore;

    /// <summary>
    /// Chip texts for the status filter buttons.
    /// </summary>
    [ObservableProperty]
    private string _chipAll = "";

    [ObservableProperty]
    private string _chipOpen = "";

    [ObservableProperty]
    private string _chipUnbilled = "";

    [ObservableProperty]
    private string _chipBilled = "";

    [ObservableProperty]
    private string _chipCancelled = "";

    /// <summary>
    /// EditorTitle depends on both IsEditorOpen and TripNo, so each of them notifies it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorTitle))]
    private bool _isEditorOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditorTitle))]
    private string _tripNo = "";

    [ObservableProperty]
    private string _nextNumber = "";

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private bool _isBilled;

    [ObservableProperty]
    private string _billedInvoice = "";

    [ObservableProperty]
    private string _settlementNo = "";

    [ObservableProperty]
    private bool _stockMoved;

    [ObservableProperty]
    private DateTime _tripDate;

    [ObservableProperty]
    private string _customerId = "";

    [ObservableProperty]
    private string _customerName = "";

    [ObservableProperty]
    private string _projectSite = "";

    #endregion
}
