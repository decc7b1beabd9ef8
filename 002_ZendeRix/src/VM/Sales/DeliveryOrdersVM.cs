/*
 * Runs a two-tab delivery window: tab 0 lists invoices and sales orders with their delivery state,
 * tab 1 lists delivery orders, and a KPI strip, a create panel, a detail panel and a settings
 * panel sit over both. LoadData is the main entry point. It prepares the tables and the filter
 * panel, writes the built-in print templates once per process, then loads invoices, orders and
 * KPIs at the same time. On the first load it opens the delivery order or invoice the window was
 * built for. Filter changes reload only the lists they affect, through the generated change hooks
 * at the end of the class. Creating, moving or cancelling a delivery order goes through
 * PelbeVanDeliveryOrders, then reloads the lists and reopens the detail panel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PrintDesignModel;
using ZendeRix.Constants;
using System.Windows.Input;

namespace ZendeRix.VM.Sales;

/// <summary>
/// The day's delivery work: the invoice/order register, deliver-it-now, the delivery-order list and
/// settings — one window, two tabs (INV / DO).
///
/// `sales.delivery_order` switches the Deliver button off for accounts without it; the window
/// itself stays readable so you can still see what has and has not gone out. The data work goes
/// through <see cref="PelbeVanDeliveryOrders"/>.
/// </summary>
public partial class DeliveryOrdersVM : ObservableObject
{
    /// <summary>
    /// Becomes true only after the first three loads succeed. If LoadData throws before then, the
    /// next call tries the initial open of the requested delivery order or invoice again.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Static, so the template check runs once per process across all windows. It is set before the
    /// call, so a failed write is not retried; EnsureBuiltInTemplatesOnDisk swallows its own errors
    /// anyway.
    /// </summary>
    private static bool _templatesEnsured;
    /// <summary>
    /// The three fields below are set only through the constructor or ForDeliveryOrder, and
    /// LoadData reads them once, on the first load.
    /// </summary>
    private string _openInvoiceNo = "";
    private string _openInvoiceTable = "";
    private string _openDoNo = "";
    /// <summary>
    /// A change runs OnSelectedTabChanged, which updates the empty-list message and hides the
    /// filter slots that belong to the other tab.
    /// </summary>
    [ObservableProperty] private int _selectedTab;     // 0 = invoice and sales-order list, 1 = delivery orders
    /// <summary>
    /// Guards LoadData: a call made while a load is running returns at once and does not queue a
    /// second load.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    public DeliveryOrdersVM()
    {
        // Writes the backing field directly, so OnInvoiceTypeFilterChanged does not start a reload
        // during construction. The property initializer for InvoiceTypeChoices has already run by
        // this point, so index 0 is the "As in settings" entry.
        _invoiceTypeFilter = InvoiceTypeChoices[0];
    }

    /// <summary>
    /// Opens the create panel for this invoice on the first LoadData. Null arguments become "", and
    /// an empty table is passed on to GetInvoiceAsync as it is.
    /// </summary>
    public DeliveryOrdersVM(string invoiceNo, string table) : this()
    {
        _openInvoiceNo = invoiceNo ?? "";
        _openInvoiceTable = table ?? "";
    }

    /// <summary>
    /// When true, SaveAsync stops after saving and printing: it does not reload the lists or open
    /// the new delivery order's detail.
    /// </summary>
    public bool HostedInDialog { get; init; }

    /// <summary>
    /// LoadData checks the delivery order number before the invoice number, so a window built here
    /// switches to tab 1 and opens the detail, never the create panel.
    /// </summary>
    public static DeliveryOrdersVM ForDeliveryOrder(string doNo) => new() { _openDoNo = doNo ?? "" };

    // ─── the KPI strip ────────────────────────────────────────────
    [ObservableProperty] private int _kpiNotDelivered;
    /// <summary>
    /// The two counts come from the open-invoice worklist. The four doubles below come from the
    /// summary that SummaryAsync returns.
    /// </summary>
    [ObservableProperty] private int _kpiPartial;
    [ObservableProperty] private double _kpiPendingDos;
    [ObservableProperty] private double _kpiDispatched;
    [ObservableProperty] private double _kpiDelivered;
    [ObservableProperty] private double _kpiQty;

    /// <summary>
    /// "Who did this" recorded on the row. The login id means nothing outside PelbeVan's own database,
    /// so delivery work gets the same name the app shows everywhere else. One lookup, remembered
    /// while the user is unchanged.
    /// </summary>
    private static (string Db, string Name)? _userCache;

    /// <summary>
    /// Resolves the name in this order: the staff name on the login data; "Admin" when there is no
    /// user id; the cached name when the key matches; otherwise a query that returns the first
    /// non-empty of staff_name, Name and username. A blank query result falls back to the raw user
    /// id.
    /// </summary>
    private static async Task<string> UserAsync()
    {
        var login = PelbevanPref._runtime?.LoginData;
        if (!string.IsNullOrWhiteSpace(login?.staff_name)) return login.staff_name;
        var userId = login?.userId ?? "";
        if (userId.Length == 0) return "Admin";
        // The key joins the database provider with the user id. Switching either one misses the
        // cache, so a name from one database is never reused for another.
        var key = PelbeVanDb.strProvider + "|" + userId;
        if (_userCache is { } c && c.Db == key) return c.Name;
        var name = await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(NULLIF(`staff_name`,''), NULLIF(`Name`,''), `username`, '') FROM `login` WHERE `id` = @id LIMIT 1;",
            new Dictionary<string, object?> { ["@id"] = userId }, "");
        name = string.IsNullOrWhiteSpace(name) ? userId : name.Trim();
        _userCache = (key, name);
        return name;
    }

    /// <summary>
    /// This counter preference is passed both to the number preview and to CreateAsync, so the
    /// preview and the saved number come from the same counter.
    /// </summary>
    private static string BranchPref() => PelbeVanBranchScope.CounterPref("deliveryorder");

    /// <summary>
    /// Wraps a handler so that any exception shows as an error box instead of escaping the command.
    /// Every async button in this class is built through this method.
    /// </summary>
    private static IAsyncCommand Cmd(Func<object?, Task> run) =>
        new RelayCommandAsync(async (object? o) => { try { await run(o); } catch (Exception e) { MessageBox2.GetService().ShowE(e.Message, "Delivery Orders", 2); } }, null);

    public async Task LoadData()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            // The tables must exist before any of the queries below run against them.
            await PelbeVanDeliveryOrders.EnsureTablesAsync();
            InitFilterPanel();
            if (!_templatesEnsured)
            {
                _templatesEnsured = true;
                EnsureBuiltInTemplatesOnDisk();
            }
            // The three loads run at the same time, and each one refills only its own collection
            // or KPI fields. Both list loads call UpdateMessage, and the message depends only on
            // SelectedTab, so the order they finish in does not matter.
            await Task.WhenAll(LoadInvoicesAsync(), LoadOrdersAsync(), LoadKpisAsync());
            if (!_loadedOnce)
            {
                _loadedOnce = true;
                // A delivery order number wins over an invoice number; only one of the two is
                // acted on.
                if (_openDoNo.Length > 0)
                {
                    SelectedTab = 1;
                    await OpenDetailAsync(_openDoNo);
                }
                else if (_openInvoiceNo.Length > 0)
                    await OpenCreateAsync(_openInvoiceNo, _openInvoiceTable);
            }
        }
        catch (Exception e)
        {
            MessageBox2.GetService().ShowE(e.Message, "Delivery Orders", 2);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Fills the KPI strip in two queries: a delivery-order summary for the date range, then the
    /// open worklist. The worklist uses the same date range, invoice types and sales-order flag as
    /// the lists, but ignores the search text and the customer.
    /// </summary>
    private async Task LoadKpisAsync()
    {
        // DO KPIs follow the date range — the same thing the tab lists.
        var sum = await PelbeVanDeliveryOrders.SummaryAsync(DateFrom, DateTo, "", IncludeSalesOrders);
        // The summary is read by the fixed keys Pending, Dispatched, Delivered and Qty.
        KpiPendingDos = sum["Pending"];
        KpiDispatched = sum["Dispatched"];
        KpiDelivered = sum["Delivered"];
        KpiQty = sum["Qty"];
        // Invoices/orders still open in the same period, regardless of search or customer.
        var worklist = await PelbeVanDeliveryOrders.ListInvoicesAsync(DateFrom, DateTo, "Open", "", "", 2000, "", SelectedInvoiceTypes, IncludeSalesOrders);
        // The counts come from each row's State text. For example, five open rows with three "Not
        // Delivered" and two "Partially Delivered" give 3 and 2. Rows with any other state count
        // toward neither.
        KpiNotDelivered = worklist.Count(x => x.State == "Not Delivered");
        KpiPartial = worklist.Count(x => x.State == "Partially Delivered");
    }

    // ─── tab 1: everything with a pending quantity ───────────────
    public List<string> InvoiceStates { get; } = ["Open", "All", "Not Delivered", "Partially Delivered", "Delivered"];
    /// <summary>
    /// Changing this reloads only the invoice list, through OnInvoiceStateChanged.
    /// </summary>
    [ObservableProperty] private string _invoiceState = "Open";
    public ObservableCollection<InvoiceDeliveryInfo> Invoices { get; } = [];

    /// <summary>
    /// "All" is sent as an empty state. The query passes "" for the fifth argument and asks for at
    /// most 2000 rows. The collection is cleared and refilled so the bound grid shows exactly the
    /// latest result.
    /// </summary>
    private async Task LoadInvoicesAsync()
    {
        var state = InvoiceState == "All" ? "" : InvoiceState;
        var rows = await PelbeVanDeliveryOrders.ListInvoicesAsync(DateFrom, DateTo, state, SearchText, "", 2000, CustomerId, SelectedInvoiceTypes, IncludeSalesOrders);
        Invoices.Clear();
        foreach (var r in rows) Invoices.Add(r);
        UpdateMessage();
    }

    // ─── tab 2: the delivery orders themselves ───────────────────
    public List<string> DoStatuses { get; } = ["All", "Open", "Pending", "Dispatched", "Delivered", "Cancelled"];
    [ObservableProperty] private string _doStatus = "All";
    public ObservableCollection<DeliveryOrder> Orders { get; } = [];

    /// <summary>
    /// Sends "All" as an empty string for both the status and the type, and passes every other
    /// filter through as it is set.
    /// </summary>
    private async Task LoadOrdersAsync()
    {
        var rows = await PelbeVanDeliveryOrders.ListAsync(new DeliveryOrderListFilter
        {
            From = DateFrom,
            To = DateTo,
            Search = SearchText,
            Status = DoStatus == "All" ? "" : DoStatus,
            CusId = CustomerId,
            Type = DoTypeFilter == "All" ? "" : DoTypeFilter,
            IncludeSalesOrders = IncludeSalesOrders,
        });
        Orders.Clear();
        foreach (var r in rows) Orders.Add(r);
        UpdateMessage();
    }

    /// <summary>
    /// Only the visible tab's list decides the message, and a non-empty list clears it.
    /// </summary>
    private void UpdateMessage()
    {
        Message = SelectedTab == 0
            ? (Invoices.Count == 0 ? "Nothing waiting to be delivered in this period." : "")
            : (Orders.Count == 0 ? "No delivery orders in this period." : "");
    }

    /// <summary>
    /// Runs a full reload of both lists and the KPIs with the current filters.
    /// </summary>
    public IAsyncCommand SearchBtn => Cmd(async _ => await LoadData());

    // ─── deliver an invoice ──────────────────────────────────────
    [ObservableProperty] private string _quickInvoiceNo = "";

    /// <summary>
    /// Leading and trailing spaces are trimmed, and the source table is left empty so the invoice
    /// lookup decides where the number comes from.
    /// </summary>
    public IAsyncCommand QuickOpenBtn => Cmd(async _ =>
    {
        if (string.IsNullOrWhiteSpace(QuickInvoiceNo))
        {
            MessageBox2.GetService().ShowN("Type or scan an invoice number.", "Delivery Orders", 2);
            return;
        }
        await OpenCreateAsync(QuickInvoiceNo.Trim(), "");
    });

    public IAsyncCommand DeliverBtn => Cmd(async o =>
    {
        // Uses the row's own source table, so a sales-order row opens as a sales order.
        if (o is InvoiceDeliveryInfo i) await OpenCreateAsync(i.InvoiceNo, i.SourceTable);
    });

    /// <summary>
    /// Accepts either a delivery-order row or a plain delivery order number passed as a string.
    /// </summary>
    public IAsyncCommand ViewBtn => Cmd(async o =>
    {
        if (o is DeliveryOrder d) await OpenDetailAsync(d.DoNo);
        else if (o is string id) await OpenDetailAsync(id);
    });

    // ─── create ──────────────────────────────────────────────────
    [ObservableProperty] private bool _isCreateOpen;
    [ObservableProperty] private InvoiceDeliveryInfo? _createInvoice;
    public ObservableCollection<DeliveryCreateLine> CreateLines { get; } = [];
    /// <summary>
    /// The quantity is rounded to 4 decimals and the amount to 2. Both are computed on each read,
    /// so Recalc must announce them when a line changes.
    /// </summary>
    public double ThisQty => Math.Round(CreateLines.Sum(l => l.DeliverQty), 4);
    public double ThisAmount => Math.Round(CreateLines.Sum(l => l.LineAmount), 2);
    public double ProgressNow => CreateInvoice?.PercentDelivered ?? 0;
    /// <summary>
    /// Projects the invoice's percent delivered after this delivery, capped at 100. For example,
    /// invoiced 10, already delivered 4 and delivering 3 now gives (4+3)*100/10 = 70.0. An invoiced
    /// quantity of 0 or no invoice gives 0 and avoids a division by zero.
    /// </summary>
    public double ProgressAfter =>
        CreateInvoice is { InvoicedQty: > 0 } inv
            ? Math.Min(100, Math.Round((inv.DeliveredQty + ThisQty) * 100 / inv.InvoicedQty, 1))
            : 0;

    [ObservableProperty] private string _nextNumber = "";
    [ObservableProperty] private DateTime _doDate = DateTime.Today;
    [ObservableProperty] private string _shipTo = "";
    [ObservableProperty] private string _vehicleNo = "";
    [ObservableProperty] private string _driverName = "";
    [ObservableProperty] private string _driverPhone = "";
    [ObservableProperty] private string _transporter = "";
    [ObservableProperty] private string _lrNo = "";
    [ObservableProperty] private string _ewayBillNo = "";
    [ObservableProperty] private string _receiverName = "";
    [ObservableProperty] private string _receiverPhone = "";
    [ObservableProperty] private string _notes = "";
    public List<string> InitialStatuses { get; } = ["Pending", "Dispatched", "Delivered"];
    [ObservableProperty] private string _initialStatus = "Pending";
    [ObservableProperty] private bool _printAfterSave = true;
    [ObservableProperty] private bool _hidePrices = true;

    /// <summary>Whether this delivery clears the invoice.</summary>
    public string DeliveryKind => CreateLines.Count > 0 && CreateLines.All(l => l.BalanceAfter <= 0.00001)
        ? "Full delivery — completes this invoice"
        : "Partial delivery — the rest stays pending";

    /// <summary>
    /// Uses the same test as DeliveryKind, as a flag for bindings.
    /// </summary>
    public bool IsFullDelivery => CreateLines.Count > 0 && CreateLines.All(l => l.BalanceAfter <= 0.00001);

    /// <summary>
    /// Handed to every DeliveryCreateLine as its callback. The totals and the delivery kind are
    /// computed properties, so they reach the view only through these notifications.
    /// </summary>
    private void Recalc()
    {
        OnPropertyChanged(nameof(ThisQty));
        OnPropertyChanged(nameof(ThisAmount));
        OnPropertyChanged(nameof(ProgressAfter));
        OnPropertyChanged(nameof(DeliveryKind));
        OnPropertyChanged(nameof(IsFullDelivery));
    }

    private async Task RefreshNextNumberAsync()
    {
        // Outside the create panel there is no need for a preview, so no query runs.
        if (!IsCreateOpen) return;
        NextNumber = await PelbeVanDeliveryOrders.PreviewNextNumberAsync(BranchPref());
    }

    /// <summary>
    /// Checks run in this order: permission, then existence, then the cancelled marker, then a
    /// converted sales order, then the Delivery Order setting. The first check that fails shows its
    /// message and leaves the panel state unchanged.
    /// </summary>
    public async Task OpenCreateAsync(string invoiceNo, string table)
    {
        if (!CanCreate)
        {
            MessageBox2.GetService().ShowN("You do not have permission to create delivery orders.", "Delivery Orders", 2);
            return;
        }
        var inv = await PelbeVanDeliveryOrders.GetInvoiceAsync(invoiceNo, table);
        if (inv is null)
        {
            MessageBox2.GetService().ShowE(
                table == "orders"
                    ? $"Sales order {invoiceNo} was not found (only sales orders can be delivered)."
                    : $"Invoice {invoiceNo} was not found.",
                "Delivery Orders", 2);
            return;
        }
        // A cancelled document is marked by the customer name "__CANCELLED__", and OpenDetailAsync
        // tests for the same marker.
        if (inv.CusName == "__CANCELLED__")
        {
            MessageBox2.GetService().ShowE($"{inv.SourceLabel} {invoiceNo} is cancelled.", "Delivery Orders", 2);
            return;
        }
        if (inv.OrderConverted)
        {
            MessageBox2.GetService().ShowN(
                $"Sales order {invoiceNo} is converted to sales — make further delivery orders from the sales invoice.",
                "Delivery Orders", 2);
            return;
        }
        if (!SettingsModel._PelbevanSet.DeliveryNote)
        {
            MessageBox2.GetService().ShowN(
                "Enable Delivery Order in Settings ▸ General to make delivery orders.", "Delivery Orders", 2);
            return;
        }

        // Only one of the create and detail panels is open at a time, so the detail panel is
        // closed first.
        IsDetailOpen = false;
        CreateInvoice = inv;
        CreateLines.Clear();
        // Each line gets Recalc, so editing any line's quantity updates the totals and the
        // progress shown in the panel.
        foreach (var line in inv.Lines) CreateLines.Add(new DeliveryCreateLine(line, Recalc));

        // Only the hide-prices choice is taken from the settings here. The delivery date resets to
        // today and the ship-to address starts from the customer's address.
        var set = await PelbeVanDeliveryOrders.LoadSettingsAsync();
        HidePrices = set.HidePricesOnPrint;
        DoDate = DateTime.Today;
        ShipTo = inv.CusAddress;
        // Clears every transport and receiver field, so nothing is carried over from the previous
        // delivery order.
        DriverName = DriverPhone = Transporter = LrNo = EwayBillNo = ReceiverPhone = Notes = "";
        VehicleNo = DriverName = "";
        ReceiverName = "";
        InitialStatus = "Pending";
        ShowTransport = false;
        // This must be set before RefreshNextNumberAsync, which returns early while the panel is
        // closed.
        IsCreateOpen = true;
        await RefreshNextNumberAsync();
        OnPropertyChanged(nameof(ProgressNow));
        Recalc();
        // A fully delivered document still opens; the message only tells the user there is nothing
        // left to deliver.
        if (inv.PendingQty <= 0.00001)
            MessageBox2.GetService().ShowI(
                $"This {inv.SourceLabel.ToLowerInvariant()} is already fully delivered.", "Delivery Orders", 2);
    }

    /// <summary>Everything still pending, in one click.</summary>
    public ICommand FillAllBtn => new RelayCommand(_ =>
    {
        // Sets each line's quantity to its pending quantity.
        foreach (var l in CreateLines) l.DeliverQty = l.Pending;
    });

    public ICommand ClearQtyBtn => new RelayCommand(_ =>
    {
        // Sets each line's quantity to 0.
        foreach (var l in CreateLines) l.DeliverQty = 0;
    });

    public ICommand CloseCreateBtn => new RelayCommand(_ => IsCreateOpen = false);
    [ObservableProperty] private bool _showTransport;
    public ICommand ToggleTransportBtn => new RelayCommand(_ => ShowTransport = !ShowTransport);

    [ObservableProperty] private bool _isSaving;

    public IAsyncCommand SaveBtn => Cmd(async _ => await SaveAsync());

    /// <summary>
    /// IsSaving blocks a second save while one is in flight, and a total of 0 is refused before
    /// anything is sent. Only lines with a positive quantity go into the request.
    /// </summary>
    private async Task SaveAsync()
    {
        if (CreateInvoice is null || IsSaving) return;
        if (ThisQty <= 0)
        {
            MessageBox2.GetService().ShowN("Enter a quantity to deliver for at least one item.", "Delivery Orders", 2);
            return;
        }
        IsSaving = true;
        try
        {
            var request = new CreateDeliveryOrderRequest
            {
                InvoiceNo = CreateInvoice.InvoiceNo,
                SourceTable = CreateInvoice.SourceTable,
                DoDate = DoDate.Date == DateTime.Today ? null : DoDate.Date,
                Lines = CreateLines.Where(l => l.DeliverQty > 0)
                    .Select(l => new DeliveryLineRequest { LineKey = l.Src.LineKey, Qty = l.DeliverQty }).ToList(),
                ShipTo = ShipTo,
                VehicleNo = VehicleNo,
                DriverName = DriverName,
                DriverPhone = DriverPhone,
                Transporter = Transporter,
                LrNo = LrNo,
                EwayBillNo = EwayBillNo,
                ReceiverName = ReceiverName,
                ReceiverPhone = ReceiverPhone,
                Notes = Notes,
                Status = InitialStatus,
            };

            // The user name is resolved before the call, and the current local time is passed with
            // it.
            var result = await PelbeVanDeliveryOrders.CreateAsync(request, await UserAsync(), DateTime.Now, BranchPref());
            // On failure the create panel stays open with everything entered, so the user can
            // correct and save again.
            if (!result.Ok)
            {
                MessageBox2.GetService().ShowE(result.Error, "Delivery Orders", 2);
                return;
            }

            // The message says "fully delivered" only when the result reports IsFinal; otherwise
            // it says partial delivery.
            MessageBox2.GetService().ShowS(
                $"{result.Value.DoNo} saved — {(result.Value.IsFinal ? result.Value.SourceLabel.ToLowerInvariant() + " fully delivered" : "partial delivery")}.",
                "Delivery Order", 2);
            IsCreateOpen = false;

            // Printing uses the hide-prices choice from the create panel, not a fresh read of the
            // settings.
            if (PrintAfterSave) await PrintAsync(result.Value, HidePrices);

            if (HostedInDialog) return;
            await LoadData();
            await OpenDetailAsync(result.Value.DoNo);
        }
        finally
        {
            IsSaving = false;
        }
    }

    // ─── detail / cancel ─────────────────────────────────────────
    public bool DetailCanDispatch => Detail?.Status == "Pending" && CanCreate;
    public bool DetailCanDeliver => Detail?.Status is "Pending" or "Dispatched" && CanCreate;
    public bool DetailCanCancel => Detail?.Status is "Pending" or "Dispatched" && CanCancel;
    /// <summary>
    /// These three are plain properties set in OpenDetailAsync, which raises their change
    /// notifications itself.
    /// </summary>
    public bool DetailHasPendingOnInvoice { get; private set; }
    public bool DetailCanConvert { get; private set; }
    public string DetailBillingText { get; private set; } = "";

    /// <summary>
    /// Builds one line for each filled transport field, joins the driver's name and phone with " ·
    /// " when both are set, and falls back to "Hand delivery" when every field is empty.
    /// </summary>
    public string DetailTransportText
    {
        get
        {
            var d = Detail;
            if (d is null) return "";
            var lines = new List<string>();
            if (d.VehicleNo.Length > 0) lines.Add($"Vehicle: {d.VehicleNo}");
            if (d.DriverName.Length + d.DriverPhone.Length > 0)
                lines.Add($"Driver: {string.Join(" · ", new[] { d.DriverName, d.DriverPhone }.Where(x => x.Length > 0))}");
            if (d.Transporter.Length > 0) lines.Add($"Transporter: {d.Transporter}");
            if (d.LrNo.Length > 0) lines.Add($"LR / docket: {d.LrNo}");
            if (d.EwayBillNo.Length > 0) lines.Add($"E-way bill: {d.EwayBillNo}");
            return lines.Count == 0 ? "Hand delivery" : string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// Loads the delivery order, then its source invoice. The invoice decides whether there is
    /// still quantity to deliver, whether the order can be converted to a sale, and what billing
    /// text to show.
    /// </summary>
    public async Task OpenDetailAsync(string doNo)
    {
        var d = await PelbeVanDeliveryOrders.GetAsync(doNo);
        if (d is null)
        {
            MessageBox2.GetService().ShowE($"Delivery order {doNo} was not found.", "Delivery Orders", 2);
            return;
        }
        Detail = d;
        DetailReceiver = d.ReceiverName;
        DetailReceiverPhone = d.ReceiverPhone;
        var inv = await PelbeVanDeliveryOrders.GetInvoiceAsync(d.InvoiceNo, d.SourceTable);
        // There is pending quantity only when the invoice exists, has more than 0.00001 pending,
        // is not cancelled and is not a converted order.
        DetailHasPendingOnInvoice = inv is { PendingQty: > 0.00001, CusName: not "__CANCELLED__", OrderConverted: false };
        OnPropertyChanged(nameof(DetailHasPendingOnInvoice));

        // The delivery order counts as billed when it names a billing invoice and that invoice
        // appears in the source's list of billed invoices.
        var billed = d.BilledInvoice.Length > 0 && inv is not null && inv.BilledInvoices.Contains(d.BilledInvoice);
        DetailCanConvert = d.IsFromSalesOrder
            && d.Status != "Cancelled"
            && inv is not null
            && inv.CusName != "__CANCELLED__"
            && !inv.OrderConverted
            && !billed
            && inv.ToBillQty > 0.00001;
        // Plain invoices get no text. A sales order shows its billing invoice when billed, or when
        // it is converted and names one; otherwise it shows "converted to sales" or "not invoiced
        // yet".
        DetailBillingText = !d.IsFromSalesOrder
            ? ""
            : billed
                ? $"Sales order {d.InvoiceNo} · billed in {d.BilledInvoice}"
                : inv?.OrderConverted == true && d.BilledInvoice.Length > 0
                    ? $"Sales order {d.InvoiceNo} · billed in {d.BilledInvoice}"
                    : inv?.OrderConverted == true
                        ? $"Sales order {d.InvoiceNo} · converted to sales"
                        : $"Sales order {d.InvoiceNo} · not invoiced yet";
        OnPropertyChanged(nameof(DetailCanConvert));
        OnPropertyChanged(nameof(DetailBillingText));

        // Opening the detail always closes the create panel.
        IsCreateOpen = false;
        IsDetailOpen = true;
    }

    public ICommand CloseDetailBtn => new RelayCommand(_ => IsDetailOpen = false);
    public IAsyncCommand DispatchBtn => Cmd(async _ => await MoveAsync("Dispatched"));
    public IAsyncCommand MarkDeliveredBtn => Cmd(async _ => await MoveAsync("Delivered"));

    public IAsyncCommand CancelDoBtn => Cmd(async _ =>
    {
        if (Detail is null) return;
        // The reason list allows free text. A blank or dismissed answer stops the cancel, so every
        // cancel carries a reason.
        var note = await MessageBox2.GetService().ShowOptions(
            new List<string> { "Wrong quantity", "Customer refused", "Duplicate", "Vehicle not available" },
            true, true, $"Cancel {Detail.DoNo}? Its qty returns to pending.", "Cancel delivery order");
        if (string.IsNullOrWhiteSpace(note)) return;
        await MoveAsync("Cancelled", note);
    });

    /// <summary>
    /// An empty error string means success. The receiver name and phone from the detail fields are
    /// sent with every status change.
    /// </summary>
    private async Task MoveAsync(string status, string note = "")
    {
        if (Detail is null) return;
        var err = await PelbeVanDeliveryOrders.SetStatusAsync(Detail.DoNo, status, await UserAsync(), DateTime.Now, note,
            DetailReceiver, "", DetailReceiverPhone);
        if (err.Length > 0) { MessageBox2.GetService().ShowE(err, "Delivery Orders", 2); return; }
        MessageBox2.GetService().ShowS($"{Detail.DoNo}: {status}", "Delivery Order", 2);
        // The number is saved before the reload so the same delivery order can be opened again
        // afterwards. OpenDetailAsync then fetches its new status.
        var doNo = Detail.DoNo;
        await LoadData();
        await OpenDetailAsync(doNo);
    }

    public IAsyncCommand DeliverRemainingBtn => Cmd(async _ =>
    {
        if (Detail is null) return;
        // Opens the create panel for the same invoice or sales order, starting from its current
        // pending quantities.
        await OpenCreateAsync(Detail.InvoiceNo, Detail.SourceTable);
    });

    public IAsyncCommand ConvertToSalesBtn => Cmd(async _ =>
    {
        var d = Detail;
        if (d is null || !d.IsFromSalesOrder) return;
        // Always converts through the "orders" table. The detail panel closes only when the
        // conversion reports success.
        if (await SalesOrderInvoicing.ConvertToSalesAsync(d.InvoiceNo, BillMode.SalesOrder, "orders"))
            IsDetailOpen = false;
    });

    /// <summary>
    /// Seeded from the delivery order in OpenDetailAsync, and editable before a status change that
    /// passes them on.
    /// </summary>
    [ObservableProperty] private string _detailReceiver = "";
    [ObservableProperty] private string _detailReceiverPhone = "";

    // ─── printing ────────────────────────────────────────────────
    public IAsyncCommand PrintDetailBtn => Cmd(async o =>
    {
        if (Detail is null) return;
        var hidePrices = (o as string) != "prices"
            && (await PelbeVanDeliveryOrders.LoadSettingsAsync()).HidePricesOnPrint;
        await PrintAsync(Detail, hidePrices, threeCopies: (o as string) == "copies");
    });

    public IAsyncCommand PrintRowBtn => Cmd(async o =>
    {
        // List rows are fetched again in full with GetAsync before printing. Nothing prints if the
        // delivery order is no longer found.
        if (o is DeliveryOrder lite && await PelbeVanDeliveryOrders.GetAsync(lite.DoNo) is { } d)
        {
            var set = await PelbeVanDeliveryOrders.LoadSettingsAsync();
            await PrintAsync(d, set.HidePricesOnPrint);
        }
    });

    /// <summary>Prints the delivery note, or opens it as a PDF when no printer is set.</summary>
    /// <param name="threeCopies">Print the labelled copies of <see cref="PelbeVanDeliveryOrderPrint.ThreeCopies"/>.</param>
    public static async Task PrintAsync(DeliveryOrder o, bool hidePrices, bool threeCopies = false)
    {
        // Static, so it can be called without a window. Every failure, including the render, is
        // caught here and shown as one error message.
        try
        {
            var set = await PelbeVanDeliveryOrders.LoadSettingsAsync();
            EnsureBuiltInTemplatesOnDisk();
            // The tax label becomes "GSTIN" when the tax type mentions GST, "Tax No" when no tax
            // type is set, and "TRN" otherwise.
            var gov = PelbevanPref._govRules?.TaxType ?? "";
            var r = await PelbeVanDeliveryOrderPrint.RenderPdfAsync(o, new DeliveryPrintRequest
            {
                WithPrices = !hidePrices,
                Template = hidePrices ? set.PrintTemplate : set.PrintTemplateWithPrices,
                CopyLabels = threeCopies ? PelbeVanDeliveryOrderPrint.ThreeCopies : null,
                Terms = set.Terms,
                TaxLabel = gov.Contains("GST", StringComparison.OrdinalIgnoreCase) ? "GSTIN" : string.IsNullOrEmpty(gov) ? "Tax No" : "TRN"
            });
            if (r.Pdf is null || r.Pdf.Length == 0)
            {
                MessageBox2.GetService().ShowE($"The print template \"{r.Template}\" drew nothing.", "Delivery Order", 2);
                return;
            }
            // With a printer set, the template JSON is parsed into a print model for the printer
            // call. A parse failure leaves the model null instead of stopping the print.
            if (set.Printer.Length > 0)
            {
                PrintModelList? model = null;
                try { model = JsonConvert.DeserializeObject<PrintModelList>(r.TemplateJson); } catch (Exception) { }
                await PrintBulid2.GetService().PrintPDFBytes(r.Pdf, set.Printer, model);
                return;
            }
            var dir = Path.Combine(Path.GetTempPath(), "PelbeVan", "DeliveryOrders");
            Directory.CreateDirectory(dir);
            // Characters that are invalid in file names become '_'. For example, "DO/12" is
            // written as DO_12.pdf, so printing the same number again overwrites the earlier file.
            var safe = string.Concat(o.DoNo.Select(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c));
            var file = Path.Combine(dir, safe + ".pdf");
            await File.WriteAllBytesAsync(file, r.Pdf);
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            MessageBox2.GetService().ShowE($"Could not print the delivery note: {e.Message}", "Delivery Order", 2);
        }
    }

    /// <summary>
    /// Writes the two built-in note templates into the print template folder as JSON files,
    /// when they are missing.
    /// </summary>
    public static void EnsureBuiltInTemplatesOnDisk()
    {
        // An existing file is never overwritten, so a template edited on disk is kept. Every error
        // is swallowed.
        try
        {
            var dir = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            Directory.CreateDirectory(dir);
            foreach (var (doc, prices) in new[] { ("DeliveryOrder", false), ("DeliveryOrder_Prices", true) })
            {
                var path = Path.Combine(dir, doc + ".json");
                if (!File.Exists(path)) File.WriteAllText(path, PelbeVanDeliveryOrderPrint.BuiltInTemplate(prices));
            }
        }
        catch (Exception) { }
    }

    // ─── settings ────────────────────────────────────────────────
    [ObservableProperty] private DeliveryOrderSettings? _settings;
    /// <summary>
    /// A sentinel for the printer combo. It is stored in the settings as an empty printer name.
    /// </summary>
    public const string OpenPdfChoice = "Open the PDF (print from the viewer)";
    [ObservableProperty] private string _numberingPreview = "";
    public ObservableCollection<string> TemplateNames { get; } = [];
    public ObservableCollection<string> PrinterNames { get; } = [];

    /// <summary>Same bridge as every other settings combo: the printer is stored as "" for OpenPdfChoice.</summary>
    public string SelectedPrinter
    {
        // An empty printer shows as the sentinel, and choosing the sentinel stores "". Any other
        // name is stored as it is.
        get => Settings?.Printer is { Length: > 0 } p ? p : OpenPdfChoice;
        set
        {
            if (Settings is not null) Settings.Printer = value == OpenPdfChoice ? "" : value ?? "";
            OnPropertyChanged(nameof(SelectedPrinter));
        }
    }

    /// <summary>
    /// Fills the template combo and the printer combo for the settings panel. Settings must already
    /// be loaded, because the saved printer is read from them.
    /// </summary>
    private void LoadPrintChoices()
    {
        EnsureBuiltInTemplatesOnDisk();
        TemplateNames.Clear();
        // The built-in names come first. The distinct pass below keeps the first spelling of each
        // name, so the built-ins stay at the top even when their files are also listed from disk.
        var templates = new List<string> { "DeliveryOrder", "DeliveryOrder_Prices" };
        try
        {
            var dir = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            if (Directory.Exists(dir))
                templates.AddRange(Directory.GetFiles(dir, "*.json").Select(Path.GetFileNameWithoutExtension).OfType<string>()
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception) { }
        foreach (var t in templates.Distinct(StringComparer.OrdinalIgnoreCase)) TemplateNames.Add(t);

        PrinterNames.Clear();
        PrinterNames.Add(OpenPdfChoice);
        try
        {
            foreach (var p in PelbeVanHelper2.GetService().GetPrintersList())
                if (!string.IsNullOrWhiteSpace(p)) PrinterNames.Add(p);
        }
        catch (Exception) { }
        // A saved printer that is no longer installed is still added, so the combo can show the
        // current value instead of a blank.
        if (Settings?.Printer is { Length: > 0 } saved && !PrinterNames.Contains(saved)) PrinterNames.Add(saved);
        OnPropertyChanged(nameof(SelectedPrinter));
    }

    public IAsyncCommand OpenSettingsBtn => Cmd(async _ =>
    {
        // Settings load before the choices, which read the saved printer, and the numbering
        // preview uses the same counter that CreateAsync uses.
        Settings = await PelbeVanDeliveryOrders.LoadSettingsAsync();
        LoadPrintChoices();
        NumberingPreview = await PelbeVanDeliveryOrders.PreviewNextNumberAsync(BranchPref());
        IsCreateOpen = IsDetailOpen = false;
        IsSettingsOpen = true;
    });

    public ICommand CloseSettingsBtn => new RelayCommand(_ => IsSettingsOpen = false);

    public ICommand OpenNumberFormatBtn => new RelayCommand(_ =>
    {
        // The DO number is one more counter among the document numbers, so it is formatted where
        // those are — not beside the print template here.
        IsSettingsOpen = false;
        PelbeVanMainHelper2.GetService().Navigate(MenuUri.OrganizationRules);
    });

    public IAsyncCommand SaveSettingsBtn => Cmd(async _ =>
    {
        if (Settings is null) return;
        // Admin is checked by a case-insensitive "admin" anywhere in userpower. Anyone else is
        // refused before any save is attempted.
        if (!(PelbevanPref._runtime?.LoginData?.userpower ?? "").Contains("admin", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox2.GetService().ShowN("Only an administrator can change delivery order settings.", "Delivery Orders", 2);
            return;
        }
        var err = await PelbeVanDeliveryOrders.SaveSettingsAsync(Settings);
        if (err.Length > 0) { MessageBox2.GetService().ShowE(err, "Delivery Orders", 2); return; }
        MessageBox2.GetService().ShowS("Delivery order settings saved.", "Delivery Orders", 2);
        IsSettingsOpen = false;
    });
    /// <summary>
    /// Both permissions default to allowed when the access limits are not loaded.
    /// </summary>
    public bool CanCreate => PelbevanPref._accessLimit?.sales?.deliveryOrder ?? true;
    public bool CanCancel => PelbevanPref._accessLimit?.sales?.deliveryOrderCancel ?? true;

    [ObservableProperty] private bool _isDetailOpen;
    [ObservableProperty] private DeliveryOrder? _detail;
    [ObservableProperty] private bool _isSettingsOpen;

    // ─── customer filter ─────────────────────────────────────────
    private CustomerModel? _selectCustomer;
    [ObservableProperty] private string _customerSearchKey = "";

    /// <summary>
    /// Reloading depends on the customer id, not the object. Picking a different object with the
    /// same id raises the change notifications but does not reload.
    /// </summary>
    public CustomerModel? SelectCustomer
    {
        get => _selectCustomer;
        set
        {
            if (ReferenceEquals(_selectCustomer, value)) return;
            var before = CustomerId;
            _selectCustomer = value;
            OnPropertyChanged(nameof(SelectCustomer));
            OnPropertyChanged(nameof(CustomerId));
            // Only the two lists reload. The KPIs ignore the customer, so they are not queried
            // again.
            if (CustomerId != before) _ = ReloadListsAsync();
        }
    }

    /// <summary>
    /// An empty id means no customer filter.
    /// </summary>
    public string CustomerId => _selectCustomer?.id ?? "";

    /// <summary>
    /// One entry of the Invoice type filter: its caption and the sales invoice types it lists.
    /// An empty list means any type.
    /// </summary>
    public sealed record InvoiceTypeChoice(string Label, IReadOnlyList<string> Types)
    {
        /// <summary>
        /// The combo shows the label instead of the record's default text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>The first entry lists the types selected in settings — see InvoiceTypeChoice.</summary>
    public List<InvoiceTypeChoice> InvoiceTypeChoices { get; } = BuildInvoiceTypeChoices();

    /// <summary>
    /// Built once for each window instance from the current settings. The first entry lists the
    /// configured types and shows "All" in its label when none are configured; then comes "All",
    /// then one entry for each specific type.
    /// </summary>
    private static List<InvoiceTypeChoice> BuildInvoiceTypeChoices()
    {
        var configured = SettingsModel._PelbevanSet?.DeliveryOrderSelectedTypes() ?? Array.Empty<string>();
        var configuredLabel = configured.Count == 0 ? "All" : string.Join(", ", configured);
        var choices = new List<InvoiceTypeChoice>
        {
            new($"As in settings ({configuredLabel})", configured),
            new("All", Array.Empty<string>()),
        };
        foreach (var t in DeliveryOrderTypes.Specific)
            choices.Add(new(t, new[] { t }));
        return choices;
    }

    [ObservableProperty] private InvoiceTypeChoice _invoiceTypeFilter;
    [ObservableProperty] private bool _includeSalesOrders;

    public List<string> DoTypes { get; } = ["All", "Full", "Partial"];
    [ObservableProperty] private string _doTypeFilter = "All";

    /// <summary>
    /// Falls back to the first choice when the filter is null, and to an empty list, meaning any
    /// type, when that has no types.
    /// </summary>
    private IReadOnlyCollection<string> SelectedInvoiceTypes => (InvoiceTypeFilter ?? InvoiceTypeChoices[0]).Types ?? Array.Empty<string>();
    [ObservableProperty] private bool _isFilterPanelOpen;

    /// <summary>
    /// The change hooks start the three reload helpers below without awaiting them. Each one
    /// catches its own errors and shows them, since nobody else observes the task.
    /// </summary>
    private async Task ReloadInvoicesAndKpisAsync()
    {
        try
        {
            await Task.WhenAll(LoadInvoicesAsync(), LoadKpisAsync());
        }
        catch (Exception e)
        {
            MessageBox2.GetService().ShowE(e.Message, "Delivery Orders", 2);
        }
    }

    private async Task ReloadAllAsync()
    {
        try
        {
            await Task.WhenAll(LoadInvoicesAsync(), LoadOrdersAsync(), LoadKpisAsync());
        }
        catch (Exception e)
        {
            MessageBox2.GetService().ShowE(e.Message, "Delivery Orders", 2);
        }
    }

    private async Task ReloadListsAsync()
    {
        try
        {
            await Task.WhenAll(LoadInvoicesAsync(), LoadOrdersAsync());
        }
        catch (Exception e)
        {
            MessageBox2.GetService().ShowE(e.Message, "Delivery Orders", 2);
        }
    }

    // ─── filter panel and pins ───────────────────────────────────
    private bool _filterPanelReady;
    public ObservableCollection<InvoiceFilterSlot> FilterSlots { get; } = [];
    public ObservableCollection<InvoiceFilterSlot> PinnedFilters { get; } = [];
    public ObservableCollection<InvoiceFilterSlot> PanelFilters { get; } = [];

    /// <summary>
    /// Used when no pin file exists, when it cannot be read, or when it holds null.
    /// </summary>
    private static readonly HashSet<string> DefaultPins = new() { "state", "invoicetype", "status", "search" };

    /// <summary>Filter keys added later, merged into the user's saved pins once each; a sibling
    /// "seen:" marker is written alongside them so a later un-pin is kept.</summary>
    private static readonly string[] NewPinnedFilters = ["invoicetype"];

    /// <summary>Slots shown only in the panel; they cannot be pinned.</summary>
    private static readonly HashSet<string> PanelOnly = new() { "salesorder" };

    /// <summary>Slots that only narrow one tab's list.</summary>
    private static readonly Dictionary<string, int> TabOnly = new()
    {
        ["state"] = 0, ["invoicetype"] = 0,   // INV list only
        ["status"] = 1, ["type"] = 1,         // DO list only
    };

    /// <summary>
    /// Adds the seven slots, then merges the newly added pinned filters into the saved pins. For
    /// example, a file holding only "state" and "search" gains "invoicetype" and "seen:invoicetype"
    /// and is saved again. A file that already has the marker is left as the user set it.
    /// </summary>
    private void InitFilterPanel()
    {
        if (_filterPanelReady) return;
        _filterPanelReady = true;

        void Add(string key, string label) => FilterSlots.Add(new InvoiceFilterSlot { Key = key, Label = label, CanPin = !PanelOnly.Contains(key) });
        Add("state", "Delivery state");
        Add("invoicetype", "Invoice type");
        Add("status", "Status");
        Add("customer", "Customer");
        Add("type", "Type");
        Add("search", "Search");
        Add("salesorder", "Sales Order");

        var pins = LoadPins();
        var changed = false;
        foreach (var f in NewPinnedFilters)
        {
            if (pins.Contains("seen:" + f)) continue;
            pins.Add(f);
            pins.Add("seen:" + f);
            changed = true;
        }
        // Panel-only slots are never pinned, even when the pin file lists them.
        foreach (var s in FilterSlots) s.IsPinned = s.CanPin && pins.Contains(s.Key);
        RefreshPinned();
        if (changed) SavePins();
    }

    /// <summary>
    /// Slots not in TabOnly show on both tabs. On tab 1, for example, "state" and "invoicetype"
    /// drop out of both the pinned bar and the panel, while "status" and "type" appear.
    /// </summary>
    private void RefreshPinned()
    {
        foreach (var s in FilterSlots)
            s.IsAvailable = !TabOnly.TryGetValue(s.Key, out var tab) || tab == SelectedTab;
        PinnedFilters.Clear();
        foreach (var s in FilterSlots.Where(s => s.IsPinned && s.IsAvailable)) PinnedFilters.Add(s);
        PanelFilters.Clear();
        foreach (var s in FilterSlots.Where(s => s.IsAvailable)) PanelFilters.Add(s);
    }

    public ICommand TogglePinCommand => new RelayCommand<InvoiceFilterSlot>(slot =>
    {
        // A null slot or a slot that cannot be pinned is ignored.
        if (slot is not { CanPin: true }) return;
        slot.IsPinned = !slot.IsPinned;
        RefreshPinned();
        SavePins();
    });

    private static string PinsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "ui", "delivery-orders-filters.json");

    private static HashSet<string> LoadPins()
    {
        try
        {
            // A file holding null falls back to the defaults, the same as a missing or unreadable
            // file.
            if (File.Exists(PinsFile)) return JsonConvert.DeserializeObject<HashSet<string>>(File.ReadAllText(PinsFile)) ?? new HashSet<string>(DefaultPins);
        }
        catch { /* corrupt file → defaults */ }
        return new HashSet<string>(DefaultPins);
    }

    /// <summary>
    /// Always writes the "seen:" markers with the pinned keys, so a filter the user has un-pinned
    /// is not merged back in on the next start.
    /// </summary>
    private void SavePins()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PinsFile)!);
            File.WriteAllText(PinsFile, JsonConvert.SerializeObject(
                FilterSlots.Where(s => s.IsPinned).Select(s => s.Key).Concat(NewPinnedFilters.Select(k => "seen:" + k))));
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Each assignment below fires its own change hook, and several of those start a reload before
    /// the caller's LoadData runs. The date range is not reset.
    /// </summary>
    private void ResetFilters()
    {
        // Back to this window's own defaults; the filters without one return to "no filter".
        InvoiceState = "Open";                 // the tab's own default — the work still on the plate
        InvoiceTypeFilter = InvoiceTypeChoices[0];  // the types selected in settings — this window's own default
        DoStatus = "All";
        SelectCustomer = null;
        CustomerSearchKey = "";
        DoTypeFilter = "All";
        SearchText = "";
        IncludeSalesOrders = false;            // its own default: orders hidden until ticked
    }

    /// <summary>
    /// Resets the filters and then runs a full reload.
    /// </summary>
    public ICommand ClearAllFiltersCommand => Cmd(async _ =>
    {
        ResetFilters();
        await LoadData();
    });

    /// <summary>
    /// Closes the filter panel and then runs a full reload.
    /// </summary>
    public ICommand ApplyFiltersCommand => Cmd(async _ =>
    {
        IsFilterPanelOpen = false;
        await LoadData();
    });

    /// <summary>
    /// Every list and KPI query reads this range. The default covers the last 30 days through
    /// today.
    /// </summary>
    [ObservableProperty] private DateTime _dateFrom = DateTime.Today.AddDays(-30);
    [ObservableProperty] private DateTime _dateTo = DateTime.Today;
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private string _message = "";

    /// <summary>
    /// Also refreshes which filter slots apply, because some slots belong to only one tab.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        UpdateMessage();
        RefreshPinned();
    }

    /// <summary>
    /// Starts a reload of the invoice list without awaiting it.
    /// </summary>
    partial void OnInvoiceStateChanged(string value) => _ = LoadInvoicesAsync();

    /// <summary>
    /// Starts a reload of the delivery-order list without awaiting it.
    /// </summary>
    partial void OnDoStatusChanged(string value) => _ = LoadOrdersAsync();

    /// <summary>
    /// The detail flags and the transport text are computed from Detail, so they are announced
    /// whenever Detail is replaced.
    /// </summary>
    partial void OnDetailChanged(DeliveryOrder? value)
    {
        OnPropertyChanged(nameof(DetailTransportText));
        OnPropertyChanged(nameof(DetailCanDispatch));
        OnPropertyChanged(nameof(DetailCanDeliver));
        OnPropertyChanged(nameof(DetailCanCancel));
    }

    /// <summary>
    /// The invoice type narrows the invoice list and the KPI worklist, so the delivery-order list
    /// is not reloaded.
    /// </summary>
    partial void OnInvoiceTypeFilterChanged(InvoiceTypeChoice value) => _ = ReloadInvoicesAndKpisAsync();

    /// <summary>
    /// Sales orders appear in all three queries, so the lists and the KPIs all reload.
    /// </summary>
    partial void OnIncludeSalesOrdersChanged(bool value) => _ = ReloadAllAsync();

    /// <summary>
    /// Starts a reload of the delivery-order list without awaiting it.
    /// </summary>
    partial void OnDoTypeFilterChanged(string value) => _ = LoadOrdersAsync();
}
