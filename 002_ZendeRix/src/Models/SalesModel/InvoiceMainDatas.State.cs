using System.Collections.ObjectModel;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// The bill's own steps the load, cart and restaurant code of InvoiceMainDatas calls: the
/// restaurant category browse paging, the AC / order-type / packing charges, the billing
/// location, the cancel bookkeeping of edited lines, the job-card status and templates, and the
/// stored-number lookups of a load.
/// </summary>
public partial class InvoiceMainDatas
{
    #region Restaurant category browse

    /// <summary>Items read per page of a restaurant category.</summary>
    private const int RestCategoryItemLimit = 60;

    /// <summary>Items added between two progress reports (must be above zero).</summary>
    private const int RestCategoryItemBatchSize = 20;

    // The category being browsed, kept for the load-more command of its sub category.
    private ItemsModel.catDetails? _restMoreItemCategory;
    private ItemsModel.catDetails? _restMoreCatDetails;
    private string _restMoreCategory = "";
    private string _restMoreMain = "";

    /// <summary>
    /// The sub category's next page: the items after the ones already shown, added with progress,
    /// until its total is reached. A newer category click cancels it.
    /// </summary>
    private async void OnSubCategoryLoadMoreAsync(ItemsModel.catDetails _sub)
    {
        if (_sub == null || !ReferenceEquals(_sub, _restMoreCatDetails)) return;
        int skip = _sub.RestItemCollection.Count;
        if (_sub.RestItemTotalCount > 0 && skip >= _sub.RestItemTotalCount) return;

        var token = _restCategoryLoadCts?.Token ?? CancellationToken.None;
        ItemsModel._itemCategory.SetRestCategoryBrowseBatchLoading(true);
        try
        {
            var (page, totalCount) = await GetRestCategoryBrowsePageAsync(_restMoreCategory, _restMoreMain, skip, token);
            _sub.RestItemTotalCount = totalCount;
            await AddRestCategoryBrowseItemsProgressiveAsync(_sub.RestItemCollection, page, totalCount, token, replaceExisting: false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            ItemsModel._itemCategory.SetRestCategoryBrowseBatchLoading(false);
        }
    }

    #endregion

    #region Screen state

    private bool _showInvoiceCostPopup;
    /// <summary>The cost/profit popup of the bill is open.</summary>
    [JsonIgnore]
    public bool ShowInvoiceCostPopup
    {
        get => _showInvoiceCostPopup;
        set { if (_showInvoiceCostPopup == value) return; _showInvoiceCostPopup = value; OnPropertyChanged(nameof(ShowInvoiceCostPopup)); }
    }

    /// <summary>The unclosed (pay-later) bill view is open on the bill.</summary>
    [JsonIgnore]
    public bool UnclosedBillVis
    {
        get => _UnclosedBillVis;
        set { if (_UnclosedBillVis == value) return; _UnclosedBillVis = value; OnPropertyChanged(nameof(UnclosedBillVis)); }
    }

    /// <summary>The order is served in the AC section: lines carry their item's AC charge.</summary>
    public bool AC
    {
        get => _AC;
        set { if (_AC == value) return; _AC = value; OnPropertyChanged(nameof(AC)); }
    }

    /// <summary>The card type of the bill's card payment (from its shipment details).</summary>
    public string cardType { get; set; } = "";

    /// <summary>
    /// Per line (uniqid), the quantity a convert takes over; LoadInvoiceData reads it once and
    /// clears it.
    /// </summary>
    [JsonIgnore] public Dictionary<string, double>? ConvertLineQty { get; set; }

    /// <summary>The statuses a job card can take (job card status settings).</summary>
    [JsonIgnore] public ObservableCollection<string> JobStatusList { get; set; } = new();

    /// <summary>The printers of this computer, read once (LoadPrinters).</summary>
    [JsonIgnore] public ObservableCollection<string> AvailablePrinters { get; set; } = new();

    /// <summary>Reads the installed printers; none when the system has no print service.</summary>
    public void LoadPrinters()
    {
        var list = new List<string>();
        try
        {
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                if (!string.IsNullOrWhiteSpace(p)) list.Add(p);
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, nameof(LoadPrinters));
        }
        AvailablePrinters = new ObservableCollection<string>(list);
        OnPropertyChanged(nameof(AvailablePrinters));
    }

    /// <summary>The order the bill converts from (Orderx.ConvertFrom*) changed: its display is refreshed.</summary>
    public void NotifyConversionSourceRefs()
    {
        OnPropertyChanged(nameof(Orderx));
    }

    #endregion

    #region Bill and screen steps (the invoice helper's, on the bill)

    /// <summary>
    /// Loads the bill named by InvoiceNo/Table. <paramref name="order"/> picks the table
    /// ("RunningOrder", "BookOrder", "SalesOrder", "BookSale"); <paramref name="reload"/> starts
    /// from a fresh bill; <paramref name="createinv"/> loads it to be converted into a new bill,
    /// and <paramref name="keepPending"/> keeps the converted document when the new bill is saved.
    /// </summary>
    public Task LoadInvoice(string order = "", bool reload = false, bool keepPending = false, bool createinv = false)
        => LoadInvoiceData("", order, reload, BillMode, BillFormat, createinv, null, null, createinv && !keepPending);

    /// <summary>
    /// A new bill on the restaurant screen that leaves the panel (order list, tables ...) as it
    /// is shown.
    /// </summary>
    public async Task NewInvoiceKeepingPanelListAsync()
    {
        using (UI.HoldView())
            await PelbeVanInvoiceHelper.newinvoice(this);
        PelbeVanInvoiceHelper.ResetReservedTable();
        this.RefreshKotToggles();
    }

    public Task SetTradeWindowButtons() => PelbeVanInvoiceHelper.SetTradeWindowButtons(this);
    public void ToggleAddon(InvoiceData line) => PelbeVanInvoiceHelper.ToggleAddon(this, line);
    public void selectedSeats(FloorList floors) => PelbeVanInvoiceHelper.selectedSeats(this, floors);

    /// <summary>Loads the offers in force and works out which apply to this bill.</summary>
    public async Task LoadActiveOffersAsync()
    {
        var offers = await PelbeVanOffersHelper.GetActiveOffersAsync();
        await PelbeVanOffersHelper.LoadCustomerOfferUsageAsync(this, offers);
        ActiveOffers = new ObservableCollection<OffersModel.OfferModelMain>(offers);
        PelbeVanOffersHelper.EvaluateAllOffers(ActiveOffers, this, invPay.PaymentMethod, true);
        OnPropertyChanged(nameof(ActiveOffers));
    }

    /// <summary>
    /// Whether a table can join the open bill from its flyout: it is not on the bill already and
    /// holds no running order other than this bill's.
    /// </summary>
    public bool CanJoinBill(SingleTable table)
    {
        if (table == null || !UI.POSTypes.TableOrder) return false;
        if (Orderx.BookingTables.Contains(table.TableId)) return false;
        return table.OrderNo.All(x => string.Equals(x, InvoiceNo, StringComparison.OrdinalIgnoreCase));
    }

    #endregion

    #region Offers

    /// <summary>The offers in force for this bill (LoadActiveOffersAsync).</summary>
    [JsonIgnore] public ObservableCollection<OffersModel.OfferModelMain> ActiveOffers { get; set; } = new();

    /// <summary>The coupons applied to this bill, with the discount each gave.</summary>
    [JsonIgnore] public List<OffersModel.AppliedCouponEntry> AppliedCoupons { get; set; } = new();

    /// <summary>The coupon code typed on the bill (used when no coupon is applied yet).</summary>
    [JsonIgnore] public string OfferCouponCode { get; set; } = "";

    /// <summary>Per offer id, how often the bill's customer has already used it.</summary>
    [JsonIgnore] public Dictionary<int, int> CustomerOfferUsageByOfferId { get; set; } = new();

    /// <summary>The offers are changing the cart (free lines); cart watchers leave it alone meanwhile.</summary>
    [JsonIgnore] public bool IsOfferCartSyncing { get; set; }

    private readonly HashSet<string> _pendingFreeDivert = new();

    /// <summary>
    /// A line's quantity went up: the offers are evaluated again with the next recalculation, so a
    /// buy-x-get-y offer can give the extra units free.
    /// </summary>
    public void MarkPendingFreeDivert(InvoiceData line)
    {
        if (line == null || line.moreDetails.IsOfferFree) return;
        _pendingFreeDivert.Add(line.uniqid);
    }

    /// <summary>Evaluates the offers again when a line was marked after a quantity rise.</summary>
    private void EvaluatePendingOffers()
    {
        if (_pendingFreeDivert.Count == 0 || IsOfferCartSyncing) return;
        _pendingFreeDivert.Clear();
        if (ActiveOffers == null || ActiveOffers.Count == 0) return;
        IsOfferCartSyncing = true;
        try
        {
            PelbeVanOffersHelper.EvaluateAllOffers(ActiveOffers, this, invPay.PaymentMethod);
        }
        finally
        {
            IsOfferCartSyncing = false;
        }
    }

    #endregion

    #region Cart order, floor and balance window

    /// <summary>A line that took more quantity goes to the top when the newest lines are shown first.</summary>
    public void ApplyCartLineOrderAfterMerge(InvoiceData line)
    {
        if (line == null || !UI.salesSettings.CartOrderLastToTop) return;
        int i = Data.IndexOf(line);
        if (i > 0) Data.Move(i, 0);
    }

    /// <summary>The floor plan's tables changed (reserved or freed): the bill's table display is read again.</summary>
    public void RefreshFloorList()
    {
        OnPropertyChanged(nameof(Orderx));
    }

    /// <summary>The restaurant screen opens on its table view with the reserved tables marked.</summary>
    public async Task ShowDiningTableViewAsync()
    {
        UI.PickView(() => UI.ShowTable = true);
        await PelbeVanInvoiceHelper.MarkReservedTablesAsync();
        RefreshFloorList();
    }

    /// <summary>Set by the screen: closes its balance window.</summary>
    [JsonIgnore] public Action HideBalanceWindowAction { get; set; }

    /// <summary>The balance window closes and the bill stays on screen unchanged (a refused save).</summary>
    public void DismissBalanceWindowKeepInvoice()
    {
        ShowBalanceWindow = false;
        HideBalanceWindowAction?.Invoke();
        OnPropertyChanged(nameof(ShowBalanceWindow));
    }

    #endregion

    #region Discount bounds, customer search, rental and UPI

    /// <summary>The lines that sell (quantity above zero, not returned).</summary>
    private IEnumerable<InvoiceData> PositiveLines => Data.Where(x => x.qty > 0 && !x.isReturn && !x.CancelOrder);

    /// <summary>All lines before discount with their tax (what the final amount starts from).</summary>
    [JsonIgnore] public double InvoiceLinesGrossWithTax => GrossWithTax;

    /// <summary>All lines before discount, without tax.</summary>
    [JsonIgnore] public double InvoiceLinesTaxableSum => GrossWithoutTax;

    /// <summary>The selling lines before discount with their tax: the most a bill discount can take off.</summary>
    [JsonIgnore] public double PositiveLinesGrossWithTax => PositiveLines.Sum(x => x.GrossAmt * (1 + (x.Tax + x.Cess) / 100.0));

    /// <summary>The selling lines before discount, without tax.</summary>
    [JsonIgnore] public double PositiveLinesTaxableSum => PositiveLines.Sum(x => x.GrossAmt);

    /// <summary>
    /// The part of the bill a discount does not touch: the returned and negative lines with their
    /// tax (zero or below), so the final amount can't go under it.
    /// </summary>
    [JsonIgnore]
    public double FixedCreditWithTax => Data
        .Where(x => !x.CancelOrder && (x.qty <= 0 || x.isReturn))
        .Sum(x => x.Sign * x.GrossAmt * (1 + (x.Tax + x.Cess) / 100.0));

    /// <summary>The customers matching the text typed in the customer search (the first is taken on Enter).</summary>
    [JsonIgnore]
    public IList<Customer> CustomerFilterList
    {
        get => _CustomerFilterList;
        set { if (ReferenceEquals(_CustomerFilterList, value)) return; _CustomerFilterList = value; OnPropertyChanged(nameof(CustomerFilterList)); }
    }

    /// <summary>Rental lines take their period from the booking window while a booking's lines load.</summary>
    [JsonIgnore] public bool RentalAutoApply { get; set; }

    /// <summary>The bill is set to take (part of) its payment by UPI and is not saved yet.</summary>
    [JsonIgnore] public bool IsAwaitingUpi => !IsSaving && !InvoiceSaveSuccess && (invPay.XUPI || (invPay.XPart && invPay.TUPI > 0));

    /// <summary>
    /// A UPI credit read from the bank SMS settles this bill: the reference (RRN) and payer are
    /// kept on the payment and the bill is saved and printed. The error text, or null when saved.
    /// </summary>
    public async Task<string?> ConfirmUpiFromSmsAsync(double amount, string rrn, string payerVpa)
    {
        if (IsSaving) return "The bill is being saved.";
        if (!Data.Any(x => x.qty > 0 && !x.CancelOrder)) return "The bill has no items.";
        inputchenge();
        if (IsAwaitingUpi && invPay.XPart)
        {
            if (Math.Abs(invPay.TUPI - amount) > 0.01) return $"The UPI part is {invPay.TUPI:N2}, the credit {amount:N2}.";
        }
        else
        {
            if (Math.Abs(totalSumRound - amount) > 0.01) return $"The bill total is {totalSumRound:N2}, the credit {amount:N2}.";
            invPay.invTotal = totalSumRound;
            invPay.MakeSureOnlyOneSelected(PaymentType.UPI);
            invPay.TUPI = amount;
        }
        invPay.TrxNo = rrn ?? "";
        invPay.TrxDate = DateTime.Now;
        invPay.Ptrn = payerVpa ?? "";
        InvoiceSaveFailed = false;
        await PelbeVanInvoiceHelper.PaySaveInvoice(this, true, BillMode);
        return InvoiceSaveFailed ? "The bill could not be saved." : null;
    }

    #endregion

    #region Window state (the sales windows of the desktop)

    /// <summary>The sales window the bill is shown in (the same as _windowType).</summary>
    [JsonIgnore]
    public SalesWindowType TabX
    {
        get => _windowType;
        set { if (_windowType == value) return; _windowType = value; OnPropertyChanged(nameof(TabX)); }
    }

    /// <summary>The mode the window makes its bills in (a new bill starts in it).</summary>
    [JsonIgnore] public BillMode _BillMode { get; set; } = BillMode.Unknown;

    /// <summary>The role of the user billing (Admin, Biller, Cashier ...).</summary>
    [JsonIgnore] public string UserPower { get; set; } = "";

    private bool _invDateEnable = true;
    /// <summary>The bill's date may be changed by this user.</summary>
    [JsonIgnore]
    public bool invDateEnable
    {
        get => _invDateEnable;
        set { if (_invDateEnable == value) return; _invDateEnable = value; OnPropertyChanged(nameof(invDateEnable)); }
    }

    private bool _playAutoClose = true;
    /// <summary>The balance window closes by itself after a save.</summary>
    [JsonIgnore]
    public bool playAutoClose
    {
        get => _playAutoClose;
        set { if (_playAutoClose == value) return; _playAutoClose = value; OnPropertyChanged(nameof(playAutoClose)); }
    }

    private bool? _sentUPIQr;
    /// <summary>Send the UPI payment QR to the customer with this bill (starts from the sales settings' last choice).</summary>
    [JsonIgnore]
    public bool sentUPIQr
    {
        get => _sentUPIQr ?? PelbevanPref._runtime?.salesSettings?.sentUPIQr ?? false;
        set { if (_sentUPIQr == value) return; _sentUPIQr = value; OnPropertyChanged(nameof(sentUPIQr)); }
    }

    /// <summary>The discount the lines carry, with tax (what the bill total is lowered by).</summary>
    [JsonIgnore]
    public double TotalDiscount => Data.Where(x => !x.CancelOrder)
        .Sum(x => x.Sign * x.TotalDiscountWithoutTax * (1 + (x.Tax + x.Cess) / 100.0));

    /// <summary>The discount the lines carry, without tax.</summary>
    [JsonIgnore] public double DiscountAmtSumExcl => Data.Where(x => !x.CancelOrder).Sum(x => x.Sign * x.TotalDiscountWithoutTax);

    /// <summary>
    /// Takes over a held bill (the hold list's copy): its lines, parties, payment and header, so
    /// the bill continues where it was held. The held copy itself is left as it is.
    /// </summary>
    public void CopyFromSource(InvoiceMainDatas source)
    {
        if (source == null || ReferenceEquals(source, this)) return;
        var src = source.DeepCopy();
        Data = src.Data;
        DataTemp = src.DataTemp;
        Customerx = src.Customerx;
        Orderx = src.Orderx.ShallowCopy();
        Shipmentx = src.Shipmentx;
        invPay = src.invPay;
        InvoiceNo = src.InvoiceNo;
        InvoiceNoTemp = src.InvoiceNoTemp;
        InvoiceNo1 = src.InvoiceNo1;
        OriginalUntrimmedInvoiceNo = src.OriginalUntrimmedInvoiceNo;
        Table = src.Table;
        BillFormat = src.BillFormat;
        BillStatus = src.BillStatus;
        PrinterName = src.PrinterName;
        CCC = src.CCC;
        invDate = src.invDate;
        invTime = src.invTime;
        datep = src.datep;
        Ref = src.Ref;
        invvvtxt = src.invvvtxt;
        editing = src.editing;
        RunningOrder = src.RunningOrder;
        convertedFromOrder = src.convertedFromOrder;
        PinExistingInvoiceNo = src.PinExistingInvoiceNo;
        AC = src.AC;
        MultiP = src.MultiP;
        Agent = src.Agent;
        TabX = src.TabX;
        BillMode = src.BillMode;
        inputchenge();
        SaveToDraft();
    }

    #endregion

    #region Line charges (AC, order type, packing)

    /// <summary>
    /// Puts the item's AC charge on the working line (and on every line with
    /// <paramref name="allLines"/>) while the order is in the AC section, and takes it off when not.
    /// </summary>
    public void AddACPrice(bool allLines = false)
    {
        void Apply(InvoiceData line)
        {
            if (line == null || line.CancelOrder) return;
            line.moreDetails.AC = AC ? line.item_More?.StockDetails?.AC ?? 0 : 0;
            line.inputchenge();
        }
        Apply(_InvoiceData);
        if (allLines)
            foreach (var line in Data) Apply(line);
        if (allLines) inputchenge();
    }

    /// <summary>
    /// The order-type surcharge of a line: an online order sells at the item's online price
    /// (Sprice1), so the difference above the line's rate is charged; other order types add none.
    /// </summary>
    private double OrderTypeSurchargeFor(InvoiceData line)
    {
        if (!string.Equals(Orderx.orderType, PosOrderTypes.OnlineOrderKey, StringComparison.OrdinalIgnoreCase)) return 0;
        if (MultiP == "O") return 0;
        return line.Sprice1 > line.price ? line.Sprice1 - line.price : 0;
    }

    /// <summary>The order-type surcharge on every line and on the working line.</summary>
    public void AddOrderTypeSurcharge()
    {
        foreach (var line in Data.Where(x => !x.CancelOrder))
        {
            line.moreDetails.OrderTypeSurchargeAmt = OrderTypeSurchargeFor(line);
            line.inputchenge();
        }
        AddRestOrderCharge();
        inputchenge();
    }

    /// <summary>The order-type surcharge on the working line before it goes on the bill.</summary>
    public void AddRestOrderCharge()
    {
        if (_InvoiceData == null || _InvoiceData.CancelOrder) return;
        _InvoiceData.moreDetails.OrderTypeSurchargeAmt = OrderTypeSurchargeFor(_InvoiceData);
    }

    /// <summary>
    /// The packing charge of the order: the items' packing prices times their quantities, for
    /// order types that leave the premises (dine-in orders are not packed).
    /// </summary>
    public void AddPackingCharge()
    {
        string type = Orderx.orderType ?? "";
        bool packed = type.Length > 0 && !UI.POSTypes.IsDineInOrderType(type);
        double packing = packed
            ? Data.Where(x => !x.CancelOrder && !x.isReturn && x.qty > 0)
                  .Sum(x => (x.item_More?.GetPackingPrice(x.Tax, x.Cess) ?? 0) * x.qty)
            : 0;
        Orderx.PackingCharge = Math.Round(packing, PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2, MidpointRounding.AwayFromZero);
        OnPropertyChanged(nameof(Orderx));
    }

    #endregion

    #region Edited lines and cancellations

    /// <summary>
    /// A cancel line that collects the units taken off <paramref name="line"/>: same item, name
    /// and unit, price 0, NUE "delete1".
    /// </summary>
    private static bool MatchesCartLineForCancelMerge(InvoiceData candidate, InvoiceData line)
        => candidate != null && line != null
           && candidate.uid == line.uid
           && candidate.Name == line.Name
           && candidate.qtyin == line.qtyin
           && candidate.price == 0
           && candidate.NUE == "delete1";

    /// <summary>
    /// Takes one unit off a saved (edited) line and records it on the line's cancel line (qty -1
    /// at price 0), so the edit shows what was removed. When the cancellation is refused, the
    /// unit is given back.
    /// </summary>
    public async Task AddToDelete(InvoiceData line)
    {
        if (line == null) return;
        line.qty--;
        var existing = Data.FirstOrDefault(i => MatchesCartLineForCancelMerge(i, line));
        if (existing != null)
        {
            existing.qty--;
            return;
        }
        var cancelled = line.ShallowCopy();
        if (!await PelbeVanInvoiceHelper.AddToCanceledList(this, cancelled))
        {
            line.qty++;
            return;
        }
        cancelled.uniqid = Guid.NewGuid().ToString("N");
        cancelled.NUE = "delete1";
        cancelled.CancelOrder = true;
        cancelled.price = 0;
        cancelled.RunningOrder = false;
        cancelled.qty = -1;
        _InvoiceData = cancelled;
        await AddData(true);
    }

    /// <summary>After a line changed: the totals are worked out again and the draft kept.</summary>
    public void ScheduleInvoiceRecalcAfterMutation()
    {
        EvaluatePendingOffers();
        inputchenge();
        SaveToDraft();
    }

    #endregion

    #region Job card

    /// <summary>Reads the job statuses (in their order) for the job card's status picker.</summary>
    public void LoadJobStatus() => _ = LoadJobStatusAsync();

    private async Task LoadJobStatusAsync()
    {
        var search = new JobCardSearchModel();
        await search.LoadJobStatus();
        JobStatusList = new ObservableCollection<string>(search.JobStatusList.Where(x => x != "All"));
        OnPropertyChanged(nameof(JobStatusList));
    }

    /// <summary>The job card's print templates for its current table, and the bill format matched to them.</summary>
    public Task LoadJobTemplates()
    {
        var jc = _jobCard?.JobCardMd;
        if (jc != null) jc.LoadPrintFormats(jc);
        NormalizeJobCardBillFormat(JobCardPrintFormat);
        return Task.CompletedTask;
    }

    /// <summary>The bill format a loaded job card was saved with, matched to its template list.</summary>
    public void RestoreJobCardPrintTemplate(string billJson)
    {
        OnPropertyChanged(nameof(BillJsonList));
        BillFormat = MatchJobCardTemplate(billJson, JobCardPrintFormat, BillFormat);
    }

    /// <summary>The built-in job card templates of a kind: those in the print folder, else its default name.</summary>
    private static List<string> JobCardFormatsFor(BillFormatHelper.JobCardFormatKind kind)
    {
        var list = BillFormatHelper.JobCardFormats(kind);
        return list.Count > 0 ? list : new List<string> { BillFormatHelper.JobCardDefaultTemplate(kind) };
    }

    #endregion

    #region Billing location (same item location)

    private List<ItemsModel.LocationModel> _billingLocationList = new();
    private string _selectedBillingLocationId = "";

    /// <summary>The locations a bill can be billed from (this branch's, not in-house).</summary>
    [JsonIgnore] public List<ItemsModel.LocationModel> BillingLocationList => _billingLocationList;

    /// <summary>Every line of the bill takes one location (settings: UseSameItemLocation).</summary>
    [JsonIgnore] public bool SameItemLocationEnabled => SettingsModel._PelbevanSet.UseSameItemLocation;

    /// <summary>The location the bill's lines are taken from; choosing one moves the lines and keeps it in the settings.</summary>
    [JsonIgnore]
    public string SelectedBillingLocationId
    {
        get => _selectedBillingLocationId;
        set
        {
            value ??= "";
            if (_selectedBillingLocationId == value) return;
            _selectedBillingLocationId = value;
            SettingsModel._PelbevanSet.ItemLocationId = value;
            OnPropertyChanged(nameof(SelectedBillingLocationId));
            _ = ApplySelectedBillingLocationAsync();
        }
    }

    /// <summary>The selection follows the settings' location when it is in the list, else the first location.</summary>
    private void SyncSelectedBillingLocationFromSettings()
    {
        string id = SettingsModel._PelbevanSet.ItemLocationId ?? "";
        if (!_billingLocationList.Any(x => x.Id == id))
            id = _billingLocationList.FirstOrDefault()?.Id ?? "";
        _selectedBillingLocationId = id;
    }

    /// <summary>Every goods line of the bill takes the selected location; their stock is read again.</summary>
    private async Task ApplySelectedBillingLocationAsync()
    {
        if (!SameItemLocationEnabled || string.IsNullOrEmpty(_selectedBillingLocationId)) return;
        var loc = _billingLocationList.FirstOrDefault(x => x.Id == _selectedBillingLocationId);
        if (loc == null) return;
        foreach (var line in Data.Where(x => x.Porc == ItemsType.goods && !x.CancelOrder))
        {
            line.moreDetails.LocationId = loc.Id;
            line.moreDetails.Location = loc.Location;
        }
        if (_InvoiceData != null)
        {
            _InvoiceData.moreDetails.LocationId = loc.Id;
            _InvoiceData.moreDetails.Location = loc.Location;
        }
        await PelbeVanInvoiceHelper.ReloadInvoiceStock(this);
        inputchenge();
    }

    #endregion

    #region Load lookups

    /// <summary>The table a posted document of this mode is stored in.</summary>
    public static string TradingDocumentPostedTable(BillMode mode) => mode switch
    {
        BillMode.Estimate or BillMode.BookEst => "estimate",
        BillMode.SalesOrder or BillMode.PosOrder or BillMode.TabOrder or BillMode.RunningOrder
            or BillMode.BookOrder or BillMode.ValteroOrder => "orders",
        _ => "sales_items",
    };

    /// <summary>
    /// The invoice number as it is stored in <paramref name="table"/> (the typed one matched with
    /// surrounding spaces ignored when <paramref name="trim"/>), under the load's type filter
    /// <paramref name="filterSql"/>; the typed number when no row has it.
    /// </summary>
    private static async Task<string> ResolveStoredInvoiceNoForLoadAsync(string table, string invoiceNo, string filterSql, bool trim)
    {
        string no = (invoiceNo ?? "").Trim();
        if (no.Length == 0 || string.IsNullOrWhiteSpace(table)) return invoiceNo ?? "";
        string match = trim ? "TRIM(`InvoiceNo`) = @no" : "`InvoiceNo` = @no";
        string sql = $"SELECT `InvoiceNo` FROM `{table.Replace("`", "")}` WHERE {match} {filterSql} LIMIT 1;";
        string stored = await PelbeVanDb.MySQLStringAsync(sql, new Dictionary<string, object?> { ["@no"] = trim ? no : invoiceNo });
        return string.IsNullOrEmpty(stored) ? invoiceNo ?? "" : stored;
    }

    /// <summary>The device a row was billed on (its `device` column), "" when the table has none.</summary>
    private static string ResolveDeviceLabel(MySqlDataReader r) => r.SafeGetString("device") ?? "";

    #endregion
}
