using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;

namespace ZendeRix.VM.Transport;

/// <summary>Sales ▸ Billing — trips waiting to be billed, grouped by customer</summary>
public partial class TransportBillingVM : ObservableObject
{
    private TransportSettings _s = new();

    [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private TransportPick? _customer;
    [ObservableProperty] private TransportVehicle? _vehicleFilter;

    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _selectionText = "";
    private int _seq;
    private int _tripSeq;

    public ObservableCollection<TransportPick> Customers { get; } = [];
    public ObservableCollection<BillableTrip> Trips { get; } = [];
    public ObservableCollection<TransportVehicle> VehicleFilters { get; } = [];

    public TransportBillingVM()
    {
        PelbeVanBranchScope.ReportSelectionChanged += OnOutletChanged;
        _ = LoadAsync();
    }

    private void OnOutletChanged() => _ = LoadAsync();

    partial void OnDateFromChanged(DateTime value) => _ = LoadAsync();
    partial void OnDateToChanged(DateTime value) => _ = LoadAsync();

    partial void OnCustomerChanged(TransportPick? value)
    {
        OnPropertyChanged(nameof(ShowTrips));
        OnPropertyChanged(nameof(ShowNothing));
        _ = LoadTripsAsync();
    }

    partial void OnVehicleFilterChanged(TransportVehicle? value) => _ = LoadTripsAsync();

    public bool HasCustomer => Customer != null;
    /// <summary>The detail (hint, tick-all row, trip list) while a customer is chosen.</summary>
    public bool ShowTrips => HasCustomer;
    /// <summary>The "nothing to bill" message. Kept apart from ShowTrips: if both were the same
    /// bool, the initial false→false notification would never fire and the message would never
    /// appear on first open.</summary>
    public bool ShowNothing => !HasCustomer;

    public async Task LoadAsync()
    {
        // Each load takes a new number, and only the latest one may fill the lists or clear Busy.
        // Date and outlet changes can start loads that overlap, and an older one finishing last
        // would otherwise overwrite newer results.
        var seq = ++_seq;
        Busy = true;
        try
        {
            // the settings decide whether the period is shown, what the description means and
            // which unit a distance trip bills in, so they load before anything else
            _s = await PelbeVanTransport.LoadSettingsAsync();

            // The vehicle list is filled only once. Later reloads for dates or outlet leave the
            // filter and its current choice as they are.
            if (VehicleFilters.Count == 0)
            {
                // The empty Id means no vehicle filter, and that empty string is what goes to
                // UnbilledTripsAsync.
                VehicleFilters.Add(new TransportVehicle { Id = "", VehicleNo = "All vehicles" });
                foreach (var v in await PelbeVanTransport.ListVehiclesAsync(true))
                    VehicleFilters.Add(v);
                // This sets the backing field so that OnVehicleFilterChanged does not start a trip
                // load before any customer is chosen. The notification is then raised by hand so
                // the picker still shows "All vehicles".
                _vehicleFilter = VehicleFilters[0];
                OnPropertyChanged(nameof(VehicleFilter));
            }

            var keep = Customer?.Id;
            var list = await PelbeVanTransport.CustomersWithUnbilledAsync(DateFrom, DateTo);
            if (seq != _seq) return;

            Customers.Clear();
            foreach (var c in list) Customers.Add(c);

            Summary = list.Count == 0
                ? "No completed trips waiting to be billed in this period."
                : $"{list.Count} customer(s) with trips to bill";

            // This keeps the previously chosen customer if they still have trips, and otherwise
            // takes the first one in the list.
            Customer = Customers.FirstOrDefault(c => c.Id == keep) ?? Customers.FirstOrDefault();
            // If Customer was already null, the setter raises no change, so OnCustomerChanged
            // never runs. The trip list and totals have to be cleared here instead.
            if (Customer == null)
            {
                Trips.Clear();
                UpdateSelection();
            }
            OnPropertyChanged(nameof(HasCustomer));
        }
        catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "TransportBilling.Load"); }
        finally { if (seq == _seq) Busy = false; }
    }

    private async Task LoadTripsAsync()
    {
        // This uses the same stale-result guard as LoadAsync, so a quick change of customer or
        // vehicle cannot show the wrong customer's trips.
        var seq = ++_tripSeq;
        OnPropertyChanged(nameof(HasCustomer));

        if (Customer == null)
        {
            Trips.Clear();
            UpdateSelection();
            return;
        }

        var trips = await PelbeVanTransport.UnbilledTripsAsync(
            Customer.Id, DateFrom, DateTo, VehicleFilter?.Id ?? "");

        // what each trip's fuel surcharge and tax will be, from the item's own GST setting and
        // the customer's / company's state, so the list shows the money the invoice will carry
        var gst = await PelbeVanTransportInvoice.FreightGstByTripAsync(trips, _s);
        if (seq != _tripSeq) return;

        Trips.Clear();
        foreach (var t in trips.OrderBy(t => t.TripDate).ThenBy(t => t.TripNo))
        {
            // When the minimum fare applies, its note takes precedence over the minimum-quantity
            // note. For example, 12 × 45 with the minimum fare shows "12 <unit> × 45 · minimum
            // fare".
            var basis = t.FreightMode == "Included"
                ? "Freight in price"
                : $"{TransportCommon.Num(t.BillQty)} {_s.BasisUnit(t.BillingBasis, t.BillingUnit)} × {TransportCommon.Num(t.Rate)}"
                  + (t.MinFareApplied ? " · minimum fare" : t.MinQtyApplied ? " · minimum (ran " + TransportCommon.Num(t.MeasuredQty) + ")" : "")
                  + (gst.TryGetValue(t.TripNo, out var g) && g.Label.Length > 0 ? " · " + g.Label : "")
                  + (t.ChargesAmount > 0 ? " · + charges " + TransportCommon.Money(t.ChargesAmount) : "");
            // The trip is given UpdateSelection so that ticking a row refreshes the totals.
            Trips.Add(new BillableTrip(t, basis, UpdateSelection));
        }
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        var picked = Trips.Where(t => t.IsSelected).ToList();
        // material goes to a sale order, not here, so leave it out of this freight figure
        var freight = picked.Sum(t => t.Trip.Amount + t.Trip.ChargesAmount);
        var material = picked.Sum(t => t.Trip.MaterialAmount);
        SelectionText = Trips.Count == 0
            ? ""
            : $"{picked.Count} of {Trips.Count} trips selected · freight {TransportCommon.Money(freight)}"
              + (material > 0 ? " · material " + TransportCommon.Money(material) : "")
              + " · before tax";
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private void OpenRateCards() =>
        PelbeVanMainHelper2.GetService().Navigate(Constants.MenuUri.TransportRateCards);

    [RelayCommand]
    private void OpenHireContracts() =>
        PelbeVanMainHelper2.GetService().Navigate(Constants.MenuUri.TransportHireContracts);

    [RelayCommand]
    private void SelectAll()
    {
        foreach (var t in Trips) t.IsSelected = true;
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var t in Trips) t.IsSelected = false;
    }

    /// <summary>Opens a new invoice for the customer with the ticked trips already on it</summary>
    [RelayCommand]
    private Task CreateInvoiceAsync() => TransportCommon.Guard(async () =>
    {
        var picked = Trips.Where(t => t.IsSelected).Select(t => t.Trip).ToList();
        if (Customer == null || picked.Count == 0)
        {
            TransportCommon.Info("Tick the trips to bill.");
            return;
        }

        // opening the new-invoice window needs the permission
        if (!Models.Sealed.PelbevanPref._runtime.Menu.ShowInvoice
            || !Models.Sealed.PelbevanPref._runtime.Menu.Data.Any(x => x.Uri == Constants.MenuUri.NewInvoice))
        {
            TransportCommon.Info("You have no permission to make invoices.");
            return;
        }

        // another order may already have been raised from one of these trips — opening a second
        // one here would bill the same run twice
        var taken = await PelbeVanTransport.FindBilledElsewhereAsync(picked.Select(t => t.TripNo), "");
        if (taken.Count > 0)
        {
            TransportCommon.Error("Some trips were billed meanwhile:\n"
                + string.Join("\n", taken.Select(kv => kv.Key + " → " + kv.Value)));
            // The trip list is reloaded so that trips already billed elsewhere drop out before the
            // user ticks again.
            await LoadTripsAsync();
            return;
        }

        var c = Models.AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(x => x.cosid == Customer.Id);
        if (c == null)
        {
            // The cached customer list may not include a recently added customer yet, so it is
            // reloaded once and the lookup is retried.
            await Models.CrmStatic._customerList.LoadCustomer();
            c = Models.AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(x => x.cosid == Customer.Id);
        }
        if (c == null)
        {
            TransportCommon.Error("Customer " + Customer.Name + " is not in the active customer list.");
            return;
        }

        // every catalogue item the works would bill — the flat charge, and the items behind
        // the freight if the rate is an item charge
        var items = Models.ItemsModel._itemList.ItemList;
        // Freight needs its service item only when it is billed separately and has a value. Only
        // items marked for sale are checked, and each missing uid is reported once.
        var needed = picked
            .SelectMany(t => Enumerable.Concat(
                t.FreightMode == "Separate" && t.Amount > 0 ? new[] { t.ServiceUid } : Array.Empty<string>(),
                t.Items.Where(i => i.IsSell).Select(i => i.ItemUid)))
            .Distinct()
            .Where(uid => !items.Any(x => x.uidx == uid))
            .ToList();
        if (needed.Count > 0)
        {
            TransportCommon.Error("These items are disabled or missing from the item list: "
                + string.Join(", ", needed));
            return;
        }

        var mix = await PelbeVanTransportInvoice.CheckMixAsync(picked, _s);
        if (mix.Length > 0)
        {
            TransportCommon.Info(mix);
            return;
        }

        // All checks come before this point, so no invoice window opens for trips that cannot be
        // billed.
        var invoice = new Models.SalesModel.InvoiceMainDatas(Constants.SalesWindowType.Trading);
        PelbeVanInvoiceHelper.ShowSalesWindow(invoice);

        // let the window wire itself up before handing it its first invoice
        await Task.Yield();
        invoice.CustomerSelected = c;

        var error = await PelbeVanTransportInvoice.FillAsync(invoice, picked, _s);
        if (error.Length > 0)
        {
            TransportCommon.Error(error);
            return;
        }

        // one unit → it carries that truck's cost centre and registration; better than typing both
        var units = picked.Select(t => t.VehicleId).Distinct().ToList();
        // The vehicle details are filled in only when every ticked trip ran on the same vehicle.
        if (units.Count == 1 && await PelbeVanTransport.GetVehicleAsync(units[0]) is { } v)
        {
            invoice.Orderx.cost_center = v.CostCentreId;
            invoice.Shipmentx.vehicleno = v.VehicleNo;
        }

        TransportCommon.Info(picked.Count + " trip(s) are on the new invoice. Check it and save; the trips are marked billed when it is saved.");
    });
}
