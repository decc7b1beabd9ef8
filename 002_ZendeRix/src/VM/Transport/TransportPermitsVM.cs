/*
 * Runs the Transport Permits screen: it loads settings, the unit and paid-from lists and the
 * permit list, then shows either the first permit or a blank form. Changing the filter or search
 * reloads the list in memory. Picking a permit copies its fields into the form properties and
 * loads the orders and trips recorded against it. Saving builds a TransportPermit from the form,
 * reloads the list and reselects that permit by Id. The fields _seq, _live and _formId stop slow
 * or live reloads from overwriting newer results or unsaved edits.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Constants;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Transport;

/// <summary>Transport Permits — the quarry or lease permits the office issues, and what has
/// been dispatched against each of them.</summary>
public partial class TransportPermitsVM : ObservableObject, ITransportLive
{
    /// <summary>
    /// Settings that feed the permit type and quarry lists. They are reloaded after each inline
    /// add, so the new entry becomes part of _s.
    /// </summary>
    private TransportSettings _s = new();
    // A live refresh must not reload the very form being edited.
    private bool _live; private long _formId;

    public TransportPermitsVM()
    {
        // StartAsync is not awaited, so the constructor returns before anything has loaded.
        // Settings load before the lists because LoadPermitTypes and LoadQuarries read _s. Units
        // load before any permit is selected.
        StartAsync();
    }

    private async Task StartAsync()
    {
        await TransportCommon.Guard(async () =>
        {
            _s = await PelbeVanTransport.LoadSettingsAsync();
            LoadPermitTypes();
            LoadQuarries();
            foreach (var u in await PelbeVanTransport.UnitNamesAsync(_s)) Units.Add(u);
            foreach (var acc in await TransportCommon.PaidFromAsync()) PaidFromAccounts.Add(acc);
            await LoadAsync();
            // If the default Active filter leaves nothing, the form starts blank. Otherwise,
            // selecting the first permit fills the form through OnSelectedChanged.
            if (Permits.Count == 0) NewPermit(); else Selected = Permits[0];
        });
    }

    public ObservableCollection<string> PermitTypes { get; } = new();
    /// <summary>
    /// Filled by LoadAsync from every listed permit, closed ones included, so past types stay
    /// pickable.
    /// </summary>
    private List<string> _usedTypes = new();
    public ObservableCollection<string> Quarries { get; } = new();
    private List<string> _usedQuarries = new();
    public ObservableCollection<string> Units { get; } = new();
    public ObservableCollection<TransportPick> PaidFromAccounts { get; } = new();
    public ObservableCollection<TransportPermit> Permits { get; } = new();

    // ---------------------------------------------------------------------
    // The list
    // ---------------------------------------------------------------------

    [ObservableProperty] private string _filter = "Active";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _activeChip = "Active";
    [ObservableProperty] private string _closedChip = "Closed";
    [ObservableProperty] private string _allChip = "All";

    /// <summary>
    /// These are computed from Filter and raised by hand in OnFilterChanged, because Filter is the
    /// only stored value.
    /// </summary>
    public bool FilterIsActive => Filter == "Active";
    public bool FilterIsClosed => Filter == "Closed";
    public bool FilterIsAll => Filter == "All";

    partial void OnFilterChanged(string value)
    {
        OnPropertyChanged(nameof(FilterIsActive));
        OnPropertyChanged(nameof(FilterIsClosed));
        OnPropertyChanged(nameof(FilterIsAll));
        // The task is discarded. The _seq check in LoadAsync makes sure only the newest of several
        // overlapping loads updates the list.
        _ = LoadAsync();
    }
    partial void OnSearchChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    private void SetFilter(string? f) => Filter = string.IsNullOrEmpty(f) ? "Active" : f;

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    private int _seq;

    private async Task LoadAsync()
    {
        // Each load takes a new number. For example, a filter change starts load 4 and a keystroke
        // starts load 5. If load 4 finishes last, it sees _seq is 5 and returns without touching
        // anything.
        var seq = ++_seq;
        // Search and filtering happen below, in memory, over whatever ListAsync returns.
        var all = await PelbeVanTransportPermits.ListAsync(true);
        if (seq != _seq) return;

        // Past permits' types / quarries stay in the inline add list even once closed.
        _usedTypes = all.Select(p => p.PermitType).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        _usedQuarries = all.Select(p => p.Source).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        LoadQuarries();
        LoadPermitTypes();

        var q = (Search ?? "").Trim();
        // Joins number, material, source and type with spaces and does a case-insensitive
        // substring match. An empty or whitespace-only query keeps every permit.
        var searched = all.Where(p => q.Length == 0
            || $"{p.PermitNo} {p.Material} {p.Source} {p.PermitType}".Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        // Any filter value other than All or Closed behaves as Active.
        var shown = searched.Where(p => Filter == "All"
            || (Filter == "Closed" ? !p.IsActive : p.IsActive)).ToList();

        // The chip counts come from the searched list, not the filtered one, so all three reflect
        // the search whichever chip is chosen.
        ActiveChip = $"Active {searched.Count(p => p.IsActive)}";
        ClosedChip = $"Closed {searched.Count(p => !p.IsActive)}";
        AllChip = $"All {searched.Count}";

        // The selected Id is captured before the list is cleared so the selection can be found
        // again afterwards. An Id of 0, as on a new form, skips reselection.
        var keep = Selected?.Id ?? 0;
        Permits.Clear();
        foreach (var p in shown) Permits.Add(p);

        // The summary counts every active permit and ignores both search and filter.
        var active = all.Where(p => p.IsActive).ToList();
        var attention = active.Count(p => p.Alert.Length > 0);
        Summary = $"{active.Count} active" + (attention > 0 ? $" · {attention} expired, expiring or used up" : "");

        // A new instance with the same Id goes through OnSelectedChanged. During a live refresh
        // that only refreshes the header and usage. If the permit is no longer shown, the current
        // Selected is kept.
        if (keep > 0) Selected = Permits.FirstOrDefault(p => p.Id == keep) ?? Selected;
    }

    private void LoadPermitTypes()
    {
        var keep = PermitType;
        // Merges settings types, types used on past permits and the form's current value, so that
        // value stays selectable. Duplicates are dropped ignoring case, keeping the first
        // spelling, then the list is sorted.
        var list = _s.PermitTypes.Concat(_usedTypes).Append(keep)
            .Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        // Leaves the bound collection alone when nothing changed, avoiding a needless clear and
        // refill.
        if (list.SequenceEqual(PermitTypes)) return;
        PermitTypes.Clear();
        foreach (var t in list) PermitTypes.Add(t);
        // Writes the backing field so OnPermitTypeChanged does not run again, then raises the
        // change. This adopts the list's spelling: a kept "transit pass" becomes "Transit pass"
        // when settings list it that way.
        _permitType = PermitTypes.FirstOrDefault(t => t.Equals(keep, StringComparison.OrdinalIgnoreCase)) ?? keep;
        OnPropertyChanged(nameof(PermitType));
    }

    [RelayCommand]
    private void StartAddType() { NewPermitType = ""; IsAddingType = true; }

    [ObservableProperty] private bool _isAddingType;
    [ObservableProperty] private string _newPermitType = "";

    [RelayCommand]
    private void CancelAddType() => IsAddingType = false;

    [RelayCommand]
    private Task AddPermitTypeAsync() => TransportCommon.Guard(async () =>
    {
        var type = (NewPermitType ?? "").Trim();
        if (type.Length == 0) { TransportCommon.Info("Type the permit type."); return; }
        // A non-empty string is an error message.
        var err = await PelbeVanTransport.AddPermitTypeAsync(type);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        _s = await PelbeVanTransport.LoadSettingsAsync();
        LoadPermitTypes();
        // Uses the list's spelling of the new type where one exists.
        PermitType = PermitTypes.FirstOrDefault(t => t.Equals(type, StringComparison.OrdinalIgnoreCase)) ?? type;
        IsAddingType = false;
    });

    [RelayCommand]
    private Task AddUnitAsync() => TransportCommon.Guard(() => TransportCommon.AddUnitAsync(Units, _s));

    // ---------------------------------------------------------------------
    // Quarry or lease — where the material is allowed to come from.
    // ---------------------------------------------------------------------

    private void LoadQuarries()
    {
        // Works the same way as LoadPermitTypes, over settings quarries, used sources and the
        // current Source.
        var keep = Source ?? "";
        var list = _s.Quarries.Concat(_usedQuarries).Append(keep)
            .Where(t => !string.IsNullOrWhiteSpace(t)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
        if (list.SequenceEqual(Quarries)) return;
        Quarries.Clear();
        foreach (var t in list) Quarries.Add(t);
        _source = Quarries.FirstOrDefault(t => t.Equals(keep, StringComparison.OrdinalIgnoreCase)) ?? keep;
        OnPropertyChanged(nameof(Source));
    }

    [RelayCommand]
    private void StartAddQuarry() { NewQuarry = ""; IsAddingQuarry = true; }

    [ObservableProperty] private bool _isAddingQuarry;
    [ObservableProperty] private string _newQuarry = "";

    [RelayCommand]
    private void CancelAddQuarry() => IsAddingQuarry = false;

    [RelayCommand]
    private Task AddQuarryAsync() => TransportCommon.Guard(async () =>
    {
        var name = (NewQuarry ?? "").Trim();
        if (name.Length == 0) { TransportCommon.Info("Type the quarry or lease."); return; }
        var err = await PelbeVanTransport.AddQuarryAsync(name);
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        _s = await PelbeVanTransport.LoadSettingsAsync();
        LoadQuarries();
        Source = Quarries.FirstOrDefault(t => t.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;
        IsAddingQuarry = false;
    });

    // ---------------------------------------------------------------------
    // The open permit
    // ---------------------------------------------------------------------

    public bool IsSaved => !IsNew;
    public string FormTitle => IsNew ? "New permit" : Selected?.PermitNo ?? "";
    public string StatusText => IsNew ? "New" : Selected?.Status ?? "";
    /// <summary>
    /// Close is offered only for a saved, active permit, and Reopen only for a saved, closed one.
    /// </summary>
    public bool CanClose => !IsNew && Selected?.IsActive == true;
    public bool CanReopen => !IsNew && Selected is { IsActive: false };

    // The material picker binds to an item; Material stays the source of truth, so a
    // typed name that is not in the item list still shows.
    public ItemsMain? MaterialModel
    {
        get
        {
            var name = (Material ?? "").Trim();
            if (name.Length == 0) return null;
            var hit = ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                string.Equals(x.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
            return hit ?? new ItemsMain { UID = name, Name = name };
        }
        set
        {
            var name = (value?.Name ?? "").Trim();
            // The ordinal comparison ignores the picker echoing the same name back. A case-only
            // difference still updates Material.
            if (string.Equals(name, (Material ?? "").Trim(), StringComparison.Ordinal)) return;
            Material = name;
        }
    }

    [RelayCommand]
    private Task AddMaterialAsync() => TransportCommon.Guard(async () =>
    {
        var created = await TransportCommon.CreateItemAsync();
        // Only a returned item changes Material.
        if (created != null) Material = created.Name;
    });

    [ObservableProperty] private string _permitNo = "";
    [ObservableProperty] private string _permitType = "Transit pass";
    [ObservableProperty] private string _source = "";
    [ObservableProperty] private string _material = "";
    [ObservableProperty] private string _unit = "MT";
    [ObservableProperty] private double _qtyAllowed;
    [ObservableProperty] private DateTime _validFrom = DateTime.Today;
    [ObservableProperty] private DateTime? _validTo;
    [ObservableProperty] private double _royaltyRate;
    [ObservableProperty] private double _dmfPct;
    [ObservableProperty] private TransportPick? _paidFrom;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private TransportPermit? _selected;
    /// <summary>
    /// True at start, so the form opens as a new permit until one is selected.
    /// </summary>
    [ObservableProperty] private bool _isNew = true;

    partial void OnSelectedChanged(TransportPermit? value)
    {
        if (value == null) return;
        // During a live refresh, the permit already in the form keeps its typed values. Only the
        // header properties and usage lists are refreshed.
        if (_live && !IsNew && value.Id == _formId) { RaiseForm(); _ = LoadUsageAsync(); return; }
        // Records which permit the form holds so a later live refresh can recognise it.
        _formId = value.Id;
        IsNew = false;
        PermitNo = value.PermitNo;
        PermitType = value.PermitType;
        Source = value.Source;
        Material = value.Material;
        Unit = TransportCommon.KeepIn(Units, value.Unit);
        QtyAllowed = value.QtyAllowed;
        ValidFrom = value.ValidFrom;
        ValidTo = value.ValidTo;
        RoyaltyRate = value.RoyaltyRate;
        DmfPct = value.DmfPct;
        Notes = value.Notes;
        // PaidFrom matters only when creating, so it is cleared for an existing permit.
        PaidFrom = null;
        RaiseForm();
        _ = LoadUsageAsync();
    }

    partial void OnIsNewChanged(bool value) => RaiseForm();

    partial void OnPermitTypeChanged(string value)
    {
        // A value missing from the list, such as one copied from a permit, triggers a rebuild that
        // adds it through the kept value.
        if (!string.IsNullOrWhiteSpace(value) && !PermitTypes.Any(t => t.Equals(value, StringComparison.OrdinalIgnoreCase)))
            LoadPermitTypes();
    }

    partial void OnSourceChanged(string value)
    {
        if (!string.IsNullOrWhiteSpace(value) && !Quarries.Any(t => t.Equals(value, StringComparison.OrdinalIgnoreCase)))
            LoadQuarries();
    }

    /// <summary>
    /// Lets the picker re-read MaterialModel whenever the name changes.
    /// </summary>
    partial void OnMaterialChanged(string value) => OnPropertyChanged(nameof(MaterialModel));

    private void RaiseForm()
    {
        foreach (var n in new[] { nameof(IsSaved), nameof(FormTitle), nameof(StatusText), nameof(CanClose), nameof(CanReopen) })
            OnPropertyChanged(n);
    }

    // ---------------------------------------------------------------------
    // What has been allocated against this permit
    // ---------------------------------------------------------------------

    public ObservableCollection<TransportOrder> Orders { get; } = new();
    public ObservableCollection<TransportTripBrief> Trips { get; } = new();
    public bool HasOrders => Orders.Count > 0;

    /// <summary>
    /// _live is true only while this load runs and is reset in finally, even if the load throws.
    /// </summary>
    public async Task LiveRefreshAsync(string tripNo) { _live = true; try { await LoadAsync(); } finally { _live = false; } }

    private async Task LoadUsageAsync()
    {
        var p = Selected;
        if (p == null) return;
        var orders = await PelbeVanTransportOrders.ForPermitAsync(p.PermitNo);
        var trips = await PelbeVanTransportOrders.TripsAsync("permit", p.PermitNo, 30);
        // If the selection changed while awaiting, the results belong to another permit and are
        // dropped.
        if (p != Selected) return;
        Orders.Clear(); foreach (var o in orders) Orders.Add(o);
        Trips.Clear(); foreach (var t in trips) Trips.Add(t);
        OnPropertyChanged(nameof(HasOrders));
    }

    [RelayCommand]
    private void NewPermit()
    {
        // With Selected null, OnSelectedChanged returns early, so every field is reset here
        // instead.
        Selected = null;
        IsNew = true;
        PermitNo = "";
        PermitType = "Transit pass";
        Source = "";
        Material = "";
        Unit = "MT";
        QtyAllowed = 0;
        ValidFrom = DateTime.Today;
        ValidTo = null;
        RoyaltyRate = 0;
        DmfPct = 0;
        PaidFrom = null;
        Notes = "";
        Orders.Clear(); Trips.Clear();
        OnPropertyChanged(nameof(HasOrders));
        RaiseForm();
    }

    [RelayCommand]
    private Task SavePermitAsync() => TransportCommon.Guard(async () =>
    {
        var p = new TransportPermit
        {
            // Edits go to the permit being looked at.
            Id = IsNew ? 0 : Selected?.Id ?? 0,
            Status = IsNew ? "Active" : Selected?.Status ?? "Active",
            // The royalty journal already booked for the permit is carried over, never retyped here.
            JvNo = Selected?.JvNo ?? "",
            PermitNo = PermitNo,
            PermitType = PermitType,
            Source = Source,
            Material = Material,
            Unit = Unit ?? "",
            QtyAllowed = QtyAllowed,
            ValidFrom = ValidFrom,
            ValidTo = ValidTo,
            RoyaltyRate = RoyaltyRate,
            DmfPct = DmfPct,
            Notes = Notes ?? "",
        };
        // PaidFrom only on create: that save books the royalty. Later saves of an existing
        // permit pass "" so the royalty is not booked twice.
        var payingFrom = IsNew ? PaidFrom?.Id ?? "" : "";
        // The message below reads p.JvNo after this call, so a journal number appears only if p
        // carries one by then.
        var err = await PelbeVanTransportPermits.SaveAsync(
            p, payingFrom, new DesktopTransportNumberSource());
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        TransportCommon.Saved($"Permit {p.PermitNo} saved" + (IsNew && p.JvNo.Length > 0 ? $" · royalty booked in journal {p.JvNo}" : ""));
        // Moving off Closed makes the saved permit visible. The filter change starts its own
        // reload; the awaited load here supersedes it, so the list is current before reselecting.
        if (Filter == "Closed") Filter = "Active";
        await LoadAsync();
        // If the permit is not in the list, the saved permit itself stays selected and the form keeps its values.
        Selected = Permits.FirstOrDefault(x => x.Id == p.Id) ?? p;
    });

    [RelayCommand]
    private Task ClosePermitAsync() => SetStatusAsync("Closed");

    [RelayCommand]
    private Task ReopenPermitAsync() => SetStatusAsync("Active");

    private Task SetStatusAsync(string status) => TransportCommon.Guard(async () =>
    {
        var p = Selected;
        if (p == null) return;
        // Only closing asks for confirmation, showing the usage text. Reopening goes ahead
        // directly.
        if (status == "Closed" && !await TransportCommon.ConfirmAsync(
                $"Close permit {p.PermitNo}? {p.UsageText}."))
            return;
        // The status is set on the selected object itself and saved with an empty paying-from, as
        // with any save of an existing permit.
        p.Status = status;
        var err = await PelbeVanTransportPermits.SaveAsync(p, "");
        if (err.Length > 0) { TransportCommon.Error(err); return; }
        // All is used so the permit stays in the list whichever status it now has.
        Filter = "All";
        await LoadAsync();
        // Unlike SavePermitAsync, there is no fallback: if the permit is not listed, Selected
        // becomes null.
        Selected = Permits.FirstOrDefault(x => x.Id == p.Id);
    });

    [RelayCommand]
    private void OpenOrder(TransportOrder? o)
    {
        if (o == null) return;
        var vm = new TransportOrdersVM();
        // Navigates with the new orders view model first, then asks it to show the order by Id
        // without awaiting.
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.TransportOrders, vm);
        vm.ShowOrderAsync(o.Id);
    }

    [RelayCommand]
    private void OpenTrip(TransportTripBrief? t)
    {
        if (t == null) return;
        // The trip view model is built with the trip number, and the screen opens on it.
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.TransportNewTrip, new TransportNewTripVM(t.TripNo));
    }
}
