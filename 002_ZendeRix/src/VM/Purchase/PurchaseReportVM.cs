/*
 * Drives a purchase report screen. It fills inventoryReportModels with purchase, return and
 * stock-adjustment rows, shows them sorted and numbered, and sums footer totals from them. Row
 * actions (view, edit, disable, reprint, PDF, barcode) are passed on to shared helpers. The
 * constructor builds the filter panel first and then starts loading accounts, suppliers and cost
 * centres into PurchaseSear without waiting for them. LoadPurchaseReport turns the checked
 * supplier rows into the search filter and then hands the whole view model to
 * PelbeVanInventoryHelper.LoadPurchaseReport, while PurchaseReturnLoad queries return rows itself.
 * Pinned filter keys are kept in a JSON file under local application data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.BarcodeModel;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Properties.language;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Stock;
using PelbevanLang = ZendeRix.Properties.language.lang;
using Slot = ZendeRix.VM.Sales.InvoiceFilterSlot;
using System.Data;
using System.IO;

namespace ZendeRix.VM.Purchase;

public partial class PurchaseReportVM : ObservableObject
{
    #region Filter-panel state
    /// <summary>
    /// Pins used when the pins file is missing, unreadable or deserializes to null; LoadPins hands
    /// out a copy, so callers never change this shared set.
    /// </summary>
    private static readonly HashSet<string> DefaultPins = new() { "supplier", "search" };
    [ObservableProperty] private bool _isDisableLoading;
    [ObservableProperty] private bool _griddisable;
    private PurchaseReportSearch _purchaseSear;
    /// <summary>
    /// PrintView and ExcelView start from the user's access limits and can later be changed through
    /// their setters.
    /// </summary>
    private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
    private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
    /// <summary>
    /// Backing rows for the grid; InventoryReport reads them sorted, and every footer total sums
    /// over them.
    /// </summary>
    public ObservableCollection<InventoryReportModel> inventoryReportModels { get; set; } = new();
    private bool _isFilterPanelOpen;
    /// <summary>
    /// Set once InitFilterPanel has added its slots, so the slots are never added twice.
    /// </summary>
    private bool _filterPanelReady;
    public ObservableCollection<Slot> FilterSlots { get; } = new();
    public ObservableCollection<Slot> PinnedFilters { get; } = new();
    #endregion
    
    #region Constructor
    public PurchaseReportVM()
    {
        InitFilterPanel();
        // The returned task is not awaited, so the constructor returns before the supplier and
        // cost-centre lists are filled; the filter panel slots already exist by then.
        InitializeAsync();
    }
    public async Task InitializeAsync()
    {
        await PurchaseSear.LoadAllAccounts();
        await PurchaseSear.SupplierListLoad(true);
        PurchaseSear.LoadCostCentres();
    }
    #endregion
    
    /// <summary>
    /// Each read builds a new command that runs LoadPurchaseReport with the current filters.
    /// </summary>
    public IAsyncCommand PurchaseReportSearchCommand
    {
        get
        {
            return new RelayCommandAsync(async obj =>
            {
                await LoadPurchaseReport();
            });
        }
    }
    [JsonIgnore]
    public ICommand DisableInvBtn
    {
        get
        {
            return new RelayCommand<InventoryReportModel>(DisableInvClick);
        }
    }
    /// <summary>
    /// ViewCommand
    /// </summary>
    [JsonIgnore]
    public ICommand ViewBtn
    {
        get
        {
            return new RelayCommand<InventoryReportModel>(ViewInvClick);
        }
    }
    
    /// <summary>
    /// EditCommand
    /// </summary>
    [JsonIgnore]
    public ICommand EditInvBtn
    {
        get
        {
            return new RelayCommand<InventoryReportModel>(EditInvClick);
        }
    }
    /// <summary>
    /// BarcodePrintCommand
    /// </summary>
    [JsonIgnore]
    public ICommand barcodeInvBtn
    {
        get
        {
            return new RelayCommand<InventoryReportModel>(barcodeInvClick);
        }
    }
    
    /// <summary>
    /// BillRePrintCommand
    /// </summary>
    [JsonIgnore]
    public ICommand RePrintInvBtn
    {
        get
        {
            return new RelayCommand<InventoryReportModel>(RePrintInvClick);
        }
    }

    /// <summary> Print a purchase bill as a PDF directly from the report grid — no printer dialog. </summary>
    [JsonIgnore]
    public ICommand PdfPrintInvBtn
    {
        get
        {
            return new RelayCommand<InventoryReportModel>(PdfPrintInvClick);
        }
    }
    
    [JsonIgnore]
    public ICommand DoubleViewBtn
    {
        get
        {
            return new RelayCommand<object>(DoubleViewClick);
        }
    }
    
    
    /// <summary>
    /// A double-click hands over a plain object; only an InventoryReportModel row opens the view,
    /// and anything else is ignored.
    /// </summary>
    private void DoubleViewClick(object obj)
    {
        if(obj is InventoryReportModel selectedItem)
        {
            ViewInvClick(selectedItem);
        }
    }
    
    /// <summary>
    /// Sends the bill to "Save as PDF" rather than a chosen printer; any exception is logged
    /// through Debug and then shown to the user.
    /// </summary>
    private async void PdfPrintInvClick(InventoryReportModel obj)
    {
        if (obj == null) return;
        try
        {
            // A purchase-return row opens its own return view/bill, so mirror that and print the
            // PurchaseReturn document rather than the inventory bill.
            if (string.Equals(obj.Reference, "Return", StringComparison.OrdinalIgnoreCase))
            {
                await PrintBulid.PrintPurchaseBill("PurchaseReturn", "Save as PDF", "inventory", obj.InvNo, false, false);
                return;
            }

            // Every row that is not a return, including stock adjustments, prints the inventory
            // bill.
            await PrintBulid.PrintInventoryBill("Inventory", "Save as PDF", "inventory", obj.InvNo, false, false);
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "Print PDF PdfPrintInvClick");
            MessageBox2.GetService().ShowE(ex.Message, "Print PDF");
        }
    }

    /// <summary>
    /// Prints the inventory bill on the printer set as BillPrinter1; the print task is not awaited,
    /// so this returns at once.
    /// </summary>
    private void RePrintInvClick(InventoryReportModel obj)
    {
        if (obj != null)
        {
            PrintBulid.PrintInventoryBill("Inventory", SettingsModel._PelbevanSet.BillPrinter1, "inventory",
                obj.InvNo, false, false);
        }
    }
    
    private async void barcodeInvClick(InventoryReportModel obj)
    {
        try
        {
            if (obj != null)
            {
                string InvNo = obj.InvNo;
                // Reads every inventory line of the bill together with its item and any matching
                // variant row. The variant must belong to the same InvId and item, use mode
                // 'inventory', and have either no SliceId or one equal to the line's batch id. The
                // bill number is escaped, and null becomes empty.
                string sql = $"SELECT n.*, v.`moredetails` AS 'VariantMore'  FROM inventory n left outer join items i on n.`UID`=i.`uid` LEFT OUTER JOIN `itemvariant` v ON COALESCE(v.`moredetails`->>'$.invId', '') = n.`InvId` AND `refno` = i.`uid` AND v.`mode` = 'inventory' AND (v.`moredetails`->>'$.SliceId' IS NULL OR v.`moredetails`->>'$.SliceId' = COALESCE(n.`moredetails`->>'$.Batch.BatchId', '')) where `InvNo`='{MySqlConnector.MySqlHelper.EscapeString(InvNo ?? "")}' ";
                bool HaveProduct = false;
                // The shared barcode list is emptied first so that items from an earlier bill do
                // not carry over; it is emptied even when the bill has no lines.
                BarcodeModel._barcodeList.Data.Clear();
                // Each row becomes a small model; a null VariantMore or uid becomes "" and a null
                // qty becomes 0.
                await foreach (var barcodeModel in PelbeVanDb.MySQLStreamAsync(sql, r => new InventoryVariantModel
                {
                    VariantMore = r.IsDBNull("VariantMore") ? "" : r.GetString("VariantMore"),
                    UID = r.IsDBNull("uid") ? "" : r.GetString("uid"),
                    Qty = r.IsDBNull("qty") ? 0 : r.GetDouble("qty")
                }))
                {
                    HaveProduct = true;
                    ItemVariant? selectedVariant = null;
                    // Only text that passes the JSON check is deserialized; anything else leaves
                    // the variant null, and the item is added without one.
                    if (ZendeRixHelper.IsValidJson(barcodeModel.VariantMore))
                    {
                        selectedVariant = JsonConvert.DeserializeObject<ItemVariant>(barcodeModel.VariantMore);
                    }

                    var barcodeSingle = new BarcodeSingle();
                    // The quantity goes through its string form into ConvertToInt, and the variant
                    // is added as a shallow copy rather than the deserialized instance.
                    if (selectedVariant != null)
                        BarcodeModel._barcodeList.AddBarcodeItem(barcodeSingle, barcodeModel.UID, ZendeRixHelper.ConvertToInt(barcodeModel.Qty.ToString()), selectedVariant.ShallowCopy(),0.00); 
                    else
                        BarcodeModel._barcodeList.AddBarcodeItem(barcodeSingle, barcodeModel.UID, ZendeRixHelper.ConvertToInt(barcodeModel.Qty.ToString()), null,0.00); 
                }

                // The barcode print page opens only when the query returned at least one line.
                if (HaveProduct)
                {
                    PelbeVanMainHelper2.GetService().Navigate(MenuUri.BarcodePrint);
                }
            }
            else
            {
                MessageBox2.GetService().ShowN("Purchase bill is not selected!", "Select a purchase bill");
            }
        }
        catch (Exception ex)
        {
            MessageBox2.GetService().Debug(ex.Message, "");
            MessageBox2.GetService().ShowE(ex.Message, "");
        }
    }

    /// <summary>
    /// Picks the editor from Reference: "return" in any case opens the purchase-return screen, the
    /// exact text "Stock Adjustment" opens the adjustment screen, and anything else opens the
    /// purchase editor.
    /// </summary>
    private async void EditInvClick(InventoryReportModel obj)
    {
        string type = obj.Reference;
        string InvNo = obj.InvNo;

        if (type.ToLower() == "return")
        {
            var returnvm = new PurchaseReturnVM();
            // The return is loaded into a new PurchaseReturnVM first, and then the return screen
            // is opened by bill number.
            await PelbeVanInventoryHelper.LoadInventory(returnvm, InvNo, PurchaseMode.Return);
            await PelbeVanItemHelper2.GetService().OpenPurchaseReturn(InvNo, PurchaseMode.Return);
        }
        else if (type == "Stock Adjustment")
        {
            var stockVm = new StockAdjustmentVM();
            await PelbeVanInventoryHelper.LoadInventory(stockVm, InvNo, PurchaseMode.StockAdjustment);
            PelbeVanMainHelper2.GetService().StockAdjustment(stockVm);
        }
        else
        {
            var vm = new InventoryVM();
            await PelbeVanInventoryHelper.LoadInventory(vm, InvNo, PurchaseMode.Purchase);
            // Marks the loaded purchase as an edit and sets its bill number before showing it.
            vm.IsEdit = true;
            vm.invMore.InvNo = InvNo;
            // When loading left InvId blank, the first InvId stored for this bill number is read,
            // so the editor still has an id; an empty result leaves InvId as it was.
            if (string.IsNullOrWhiteSpace(vm.invMore.InvId))
            {
                var rawInvId = await PelbeVanDb.MySQLStringAsync(
                    "SELECT `InvId` FROM `inventory` WHERE `InvNo` = '" + MySqlConnector.MySqlHelper.EscapeString(InvNo ?? "") + "' LIMIT 1"); 
                if (!string.IsNullOrWhiteSpace(rawInvId))
                {
                    vm.invMore.InvId = rawInvId;
                }
            }
            PelbeVanInventoryHelper2.GetService().ShowPurchase(vm);
        }
    }

    /// <summary>
    /// Opens the clicked invoice in the inventory view; return rows open in return mode,
    /// stock adjustments as adjustments, all others in purchase mode.
    /// </summary>
    private async void ViewInvClick(InventoryReportModel obj)
    {
        if (obj == null) return;
        string type   = obj.Reference;
        string invNo  = obj.InvNo;

        // "return" in any case opens in return mode, "Stock Adjustment" (as Edit matches it) as an
        // adjustment; every other reference opens as a purchase.
        var mode = type.ToLower() == "return"
            ? PurchaseMode.Return
            : type == "Stock Adjustment" ? PurchaseMode.StockAdjustment : PurchaseMode.Purchase;

        await PelbeVanItemHelper2.GetService().OpenInventoryView(invNo, mode);
    }
    
    /// <summary>
    /// Disables the clicked invoice by its invoice number and records the result in
    /// <c>Griddisable</c>. Repeated clicks are ignored while a disable is running.
    /// </summary>
    private async void DisableInvClick(InventoryReportModel obj)
    {
        // The flag makes a second click wait until the first disable finishes; it is cleared on
        // both the empty-number exit and the normal exit.
        if (IsDisableLoading) return;
        IsDisableLoading = true;

        string invNo = obj.InvNo;
        if (string.IsNullOrEmpty(invNo))
        {
            IsDisableLoading = false;
            return;
        }
        // A return row is the debit note of its number, disabled as its own list does.
        bool success = await PelbeVanInventoryHelper.DisablePurchase(invNo, obj.Reference?.ToLower() == "return" ? "PurchaseReturn" : "Purchase");
        
        // Griddisable holds the helper's result, true on success and false otherwise.
        Griddisable = success ? true : false;   

        
        IsDisableLoading = false;
    }

    /// <summary>
    /// Displaying Purchase ordered By DateTime
    /// </summary>
    public IEnumerable<InventoryReportModel> InventoryReport
    {
        // Sorts by Date and then InvId, and writes serial numbers 1..n onto the underlying rows in
        // that order. For example, rows (d2, X), (d1, B), (d1, A) are numbered A=1, B=2, X=3. The
        // returned query is lazy, so binding to it sorts again, giving the same order.
        get
        {
            var query = inventoryReportModels.AsEnumerable();
            query = query.OrderBy(x => x.Date).ThenBy(x => x.InvId);

            var slNo = 1;
            foreach (var item in query)
                item.SlNo = slNo++;

            return query;
        }
    }

    /// <summary>
    /// Add new row in inventory
    /// </summary>
    public void AddInventoryReport(InventoryReportModel InvReportTemp)
    {
        // Stores a shallow copy, so later changes to the caller's template row do not reach the
        // stored row; the change is raised under the collection's property name.
        inventoryReportModels.Add(InvReportTemp.ShallowCopy());

        OnPropertyChanged(nameof(inventoryReportModels));
    }

    /// <summary>
    /// Raises change for the footer totals only, not for the rows; RefreshFooter also raises change
    /// for the collection.
    /// </summary>
    public void OnChangeTotalCalculation()
    {
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(TotalTaxAmt));
        OnPropertyChanged(nameof(TotalDisc));
        OnPropertyChanged(nameof(TotalAddOn));
        OnPropertyChanged(nameof(TotalFreight));
        OnPropertyChanged(nameof(TotalRoundoff));
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(TotalCubic));
        OnPropertyChanged(nameof(TotalCess));
        
    }
    [JsonIgnore]
    public IAsyncCommand PurchaseReturnSearch
    {
        get
        {
            return new RelayCommandAsync(PurchaseReturnLoad);
        }
    }


    public async Task LoadPurchaseReport()
    {
        // Rebuild the supplier filter from the checkbox state before loading the report.
        PurchaseSear.SelectSupplierList.Clear();
        PurchaseSear.AllSupplierSelect = false;
        if (PurchaseSear.SupplierList != null)
        {
            foreach (var c in PurchaseSear.SupplierList)
            {
                if (c.IsSelect)
                {
                    // A checked "All" row only sets AllSupplierSelect and is not added itself.
                    // Each other checked row adds both its id and its name when they are
                    // non-empty; for example, id "7" with name "Shop" adds "7" and "Shop".
                    if (c.Supplier == "All") { PurchaseSear.AllSupplierSelect = true; continue; }
                    if (!string.IsNullOrEmpty(c.SupplierId)) PurchaseSear.AddSupplierList(c.SupplierId);
                    if (!string.IsNullOrEmpty(c.Supplier))   PurchaseSear.AddSupplierList(c.Supplier);
                }
            }
        }
        await PelbeVanInventoryHelper.LoadPurchaseReport(this);
        // The helper fills the rows, and this notification makes the grid read InventoryReport
        // again, which re-sorts and renumbers them.
        OnPropertyChanged(nameof(InventoryReport));
    }
    /// <summary>
    /// Loads only return bills for the chosen date range, one summary row per bill number, without
    /// using the helper's report query.
    /// </summary>
    public async Task PurchaseReturnLoad(object obj)
    {
        try
        {
            List<string> InvNoList = new();


            // The range runs from midnight of DateFrom's date to the last tick of DateTo's date;
            // DateFrom 5th and DateTo 7th give 00:00:00 on the 5th to 23:59:59 on the 7th. Only
            // Ref 'Return' rows in the branch scope are counted, and grouping by InvNo gives a
            // line count, a quantity sum and a TotalPrice sum for each bill.
            string SQL =
                $@" SELECT DATE_FORMAT(Date,'%d/%m/%Y') AS 'Date', InvNo, InvId, BillNo, Supplier,
count(*) AS 'ItemsCount',sum(Qty) AS 'ItemsQty',sum(TotalPrice) AS 'Total' FROM inventory WHERE (Date BETWEEN
'{PurchaseSear.DateFrom.Date.ToString("yyyy-MM-dd HH:mm:ss")}' AND '{PurchaseSear.DateTo.Date.AddDays(1).AddTicks(-1).ToString("yyyy-MM-dd HH:mm:ss")}')
AND Ref = 'Return' AND Ref != 'Disable'{PelbeVanBranchScope.ReportAnd("`outlet_id`")} GROUP BY `InvNo` ";
            // Earlier rows are dropped before streaming; if the query fails, the rows added before
            // the failure stay.
            inventoryReportModels.Clear();

         // Each column is read as text, with DBNull turned into "" for text columns and "0" for
         // the counts and sums.
         await foreach (var (Date, InvNo, InvId, BillNo, Supplier, ItemsCount, ItemsQty, Total) in PelbeVanDb
                      .MySQLStreamAsync(SQL, r => (
                          ((r)["Date"] is System.DBNull ? "" : (r)["Date"].ToString() ?? ""),
                          ((r)["InvNo"] is System.DBNull ? "" : (r)["InvNo"].ToString() ?? ""),
                          ((r)["InvId"] is System.DBNull ? "" : (r)["InvId"].ToString() ?? ""),
                          ((r)["BillNo"] is System.DBNull ? "" : (r)["BillNo"].ToString() ?? ""), 
                          ((r)["Supplier"] is System.DBNull ? "" : (r)["Supplier"].ToString() ?? ""),
                          ((r)["ItemsCount"] is System.DBNull ? "0" : (r)["ItemsCount"].ToString() ?? "0"),
                          ((r)["ItemsQty"] is System.DBNull ? "0" : (r)["ItemsQty"].ToString() ?? "0"),
                          ((r)["Total"] is System.DBNull ? "0" : (r)["Total"].ToString() ?? "0")
                      )))
        {
            var rt = new InventoryReportModel();
            if (!InvNoList.Contains(InvNo)) InvNoList.Add(InvNo);
            // The query returns dates as dd/MM/yyyy, so they are parsed with the same pattern; an
            // empty date falls back to the date part of DateTime.MinValue.
            rt.Date = DateTime.ParseExact(Date.Length>0 ? Date : "01/01/0001", "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            rt.InvNo = InvNo;
            rt.InvId = InvId;
            rt.Supplier = Supplier;
            rt.TotalCount = ZendeRixHelper.ConvertToInt(ItemsCount);
            rt.BillNo = BillNo;
            // The summed quantity has its sign flipped, so a sum of -4 shows as 4.
            rt.TotalQty = ZendeRixHelper.ToDouble(ItemsQty) * -1;
            // The amount is rounded to 2 places here, while the footer totals round to the
            // currency's decimal count.
            rt.TotalAmount = Math.Round(ZendeRixHelper.ToDouble(Total), 2);
            AddInventoryReport(rt);
        }

            // Totals are refreshed once, after all rows have been added.
            OnChangeTotalCalculation();
        }
        catch (Exception ex)
        {
            // Any failure in the query or in parsing is shown to the user, and the rows loaded so
            // far are kept.
            MessageBox2.GetService().ShowE(ex.Message);
        }
    }

    [JsonIgnore]
    public bool PrintView
    {
        get { return _printView; }
        set
        {
            // Returns early when the value is unchanged, so no change is raised needlessly;
            // ExcelView below follows the same pattern.
            if (_printView == value) return;
            _printView = value;
            OnPropertyChanged(nameof(PrintView));
        }
    }

    [JsonIgnore]
    public bool ExcelView
    {
        get { return _ExcelView; }
        set
        {
            if (_ExcelView == value) return;
            _ExcelView = value;
            OnPropertyChanged(nameof(ExcelView));
        }
    }
    public PurchaseReportSearch PurchaseSear
    {
        // Created lazily on first read; the setter replaces the instance without raising any
        // change.
        get { return _purchaseSear ??= new PurchaseReportSearch(); }
        set
        {
            _purchaseSear = value;
        }
    }
    /// <summary>
    /// Each total is summed again on every read and rounded to the currency's configured decimals.
    /// TotalDisc adds the Discount and Disc columns together, and GrandTotal sums TotalAmount
    /// rather than Total.
    /// </summary>
    public double TotalAmount => Math.Round(inventoryReportModels.Sum(x => x.Total), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    public double TotalTaxAmt => Math.Round(inventoryReportModels.Sum(x => x.TaxAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    public double TotalDisc => Math.Round(inventoryReportModels.Sum(x => x.Discount) + inventoryReportModels.Sum(x => x.Disc), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    public double TotalAddOn => Math.Round(inventoryReportModels.Sum(x => x.AddOn), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    public double TotalFreight => Math.Round(inventoryReportModels.Sum(x => x.Freight), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    public double TotalRoundoff => Math.Round(inventoryReportModels.Sum(x => x.Roundoff), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    public double GrandTotal => Math.Round(inventoryReportModels.Sum(x => x.TotalAmount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    public double TotalCubic => Math.Round(inventoryReportModels.Sum(x => x.Cubic), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
    public double TotalCess => Math.Round(inventoryReportModels.Sum(x => x.CessAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

    /// <summary>
    /// Raises change for the rows and every footer total, so a grid bound to the collection name
    /// and the totals are refreshed together.
    /// </summary>
    public void RefreshFooter()
    {
        OnPropertyChanged(nameof(inventoryReportModels));
        OnPropertyChanged(nameof(TotalAmount));
        OnPropertyChanged(nameof(TotalTaxAmt));
        OnPropertyChanged(nameof(TotalDisc));
        OnPropertyChanged(nameof(TotalAddOn));
        OnPropertyChanged(nameof(TotalFreight));
        OnPropertyChanged(nameof(TotalRoundoff));
        OnPropertyChanged(nameof(GrandTotal));
        OnPropertyChanged(nameof(TotalCubic));
        OnPropertyChanged(nameof(TotalCess));
    }

    #region Filter panel

    public bool IsFilterPanelOpen
    {
        get => _isFilterPanelOpen;
        // Raises change only when the value actually changes; ApplyFiltersCommand sets this to
        // false to close the panel.
        set { if (_isFilterPanelOpen == value) return; _isFilterPanelOpen = value; OnPropertyChanged(nameof(IsFilterPanelOpen)); }
    }

    private void InitFilterPanel()
    {
        if (_filterPanelReady) return;
        _filterPanelReady = true;
        // Each slot key is what the pins file stores, and its label comes from the language
        // resources; "search" uses fixed text instead.
        Add("supplier", PelbevanLang.Supplier);
        Add("payment", PelbevanLang.PaymentMethod);
        Add("costcentre", PelbevanLang.CostCentre);
        Add("search", "Inv / Bill");
        Add("options", PelbevanLang.Return + " / " + PelbevanLang.TX_StockAdjustment);

        var pins = LoadPins();
        // Slots whose keys appear in the stored set are pinned; stored keys with no matching slot
        // are ignored.
        foreach (var s in FilterSlots) s.IsPinned = pins.Contains(s.Key);
        RefreshPinned();
    }

    private void Add(string key, string label) => FilterSlots.Add(new Slot { Key = key, Label = label });

    /// <summary>
    /// Flips one slot's pin, rebuilds the pinned list and saves it at once; a null slot does
    /// nothing.
    /// </summary>
    public ICommand TogglePinCommand => new RelayCommand<Slot>(slot =>
    {
        if (slot == null) return;
        slot.IsPinned = !slot.IsPinned;
        RefreshPinned();
        SavePins();
    });

    private void RefreshPinned()
    {
        // Rebuilt in FilterSlots order, so pinned filters keep the panel's order whatever order
        // they were pinned in.
        PinnedFilters.Clear();
        foreach (var s in FilterSlots.Where(s => s.IsPinned))
            PinnedFilters.Add(s);
    }

    private static string PinsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "ui", "purchase-report-filters.json");

    private static HashSet<string> LoadPins()
    {
        // Any read or parse error is swallowed, and the defaults are used instead.
        try
        {
            if (File.Exists(PinsFile))
                return JsonConvert.DeserializeObject<HashSet<string>>(File.ReadAllText(PinsFile)) ?? new(DefaultPins);
        }
        catch { }
        return new HashSet<string>(DefaultPins);
    }

    private void SavePins()
    {
        try
        {
            // The folder is created first so that the first save succeeds; the pinned keys are
            // written as a JSON array, and any write error is ignored.
            Directory.CreateDirectory(Path.GetDirectoryName(PinsFile)!);
            File.WriteAllText(PinsFile, JsonConvert.SerializeObject(FilterSlots.Where(s => s.IsPinned).Select(s => s.Key)));
        }
        catch { }
    }

    /// <summary>
    /// Returns the filters to their starting values. Stock adjustments are included, returns are
    /// excluded and every supplier is unchecked, so the next load builds an empty supplier filter
    /// with AllSupplierSelect false.
    /// </summary>
    private void ResetFilters()
    {
        PurchaseSear.PaymentMethod = "All";
        PurchaseSear.CostCentre = "";
        PurchaseSear.SearchBill = "";
        PurchaseSear.ReturnItems = false;
        PurchaseSear.StockAdjustment = true;
        if (PurchaseSear.SupplierList != null)
            foreach (var c in PurchaseSear.SupplierList) c.IsSelect = false;
    }

    /// <summary>
    /// Resets the filters and reloads at once, leaving the panel open.
    /// </summary>
    public ICommand ClearAllFiltersCommand => new RelayCommandAsync(async _ =>
    {
        ResetFilters();
        await LoadPurchaseReport();
    });

    /// <summary>
    /// Closes the panel before reloading with the filters as they are now.
    /// </summary>
    public ICommand ApplyFiltersCommand => new RelayCommandAsync(async _ =>
    {
        IsFilterPanelOpen = false;
        await LoadPurchaseReport();
    });

    #endregion
}
