using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;

namespace ZendeRix.VM.Purchase;

public partial class InventoryVM : ObservableObject
{
    /// <summary>
    /// Builds the item record to save from a grid line, or returns null when the line has no item.
    /// Fields not set below keep the values from inv.Item.ShallowCopy().
    /// </summary>
    protected ItemsMain InventoryDataToItems(InventoryData inv)
    {
        if (inv.Item == null) return null;

        ItemsMain itemOrg;

        itemOrg = inv.Item.ShallowCopy();

        itemOrg.Name = inv.Item.Name;
        var quantityIn = inv.UnitOfMain?.FromUQC;
        // A blank unit defaults to "NOS".
        itemOrg.Quantityin = string.IsNullOrWhiteSpace(quantityIn) ? "NOS" : quantityIn;
        itemOrg.Category = inv.Item.Category;
        itemOrg.main = inv.Item.main;
        itemOrg.sub = inv.Item.sub;

        itemOrg.VAT = inv.SalesTax;
        itemOrg.moredetails.PurchaseTax = inv.PurchaseTax;

        // This method only sets the flag and never clears it.
        if (inv.PurchaseTax != inv.SalesTax) itemOrg.moredetails.PurchaseTaxDiff = true;

        // BPInclTax decides which price field the invoice overwrites; the other keeps its old
        // value.
        if (itemOrg.BPInclTax) itemOrg.BuyingPriceWtax = Math.Round(inv.PurchaseWithTaxPerUnit, 6);
        else itemOrg.BuyingPrice = inv.PurchaseWithoutTaxPerUnit;

        if (itemOrg.SPInclTax)
        {
            itemOrg.SellingPriceWtax = Math.Round(inv.SalesWithTaxPerUnit, 6);
            itemOrg.SellingPriceWtax1 = Math.Round(inv.OPWithoutPerUnit.TaxCalc(inv.SalesTax), 6);
            itemOrg.SellingPriceWtax2 = Math.Round(inv.WPWithoutPerUnit.TaxCalc(inv.SalesTax), 6);
        }
        else
        {
            itemOrg.SellingPrice = inv.SalesWithoutTaxPerUnit;
            itemOrg.SellingPrice1 = inv.OPWithoutPerUnit;
            itemOrg.SellingPrice2 = inv.WPWithoutPerUnit;
        }

        itemOrg.Supplier = SupplierX?.Supplier ?? string.Empty;

        itemOrg.MRP = inv.MRP;

        // The Ctn prices always take the tax-exclusive figures, whatever the inclusive flags say.
        itemOrg.BuyingPriceCtn = inv.PurchaseWithoutTaxPerUnit;
        itemOrg.SellingPriceCtn = inv.SalesWithoutTaxPerUnit;

        itemOrg.isSale = inv.InvDataMore.IsSale ? "1" : "0";

        itemOrg.Location = inv.InvDataMore.Location;
        // The location is added once, so a repeat purchase at the same location doesn't duplicate
        // it.
        if (!itemOrg.moredetails.LocationIdList.Contains(inv.InvDataMore.LocationId))
        {
            itemOrg.moredetails.AddItemLocation(inv.InvDataMore.LocationId);
        }

        if (inv.IsNewItem)
        {
            // A new item takes the searched code as a temporary UID.
            itemOrg.code = inv.UIDSearch;
            itemOrg.IsTempUID = true;
            itemOrg.moredetails.ClearEcomDetails();
        }

        itemOrg.cost = inv.Cost;   // Purchase WAC.
        // Fall back to the discounted cost if the invoice-level value is missing
        // (items from non-invoice entry flows).
        double lastPurchase = inv.InvDataMore?.LastPurchaseUnitCost ?? 0;
        if (lastPurchase == 0) lastPurchase = inv.PriceAfterDiscPerUnit;
        itemOrg.LastPurchaseCost = lastPurchase;
        itemOrg.moredetails.LastPurchaseCost = lastPurchase;

        return itemOrg;
    }

     /// <summary>
     /// Recomputes each line's weighted average cost and its last-purchase and landed unit costs.
     /// On edit, only the change from the previously saved line and bill figures is applied. So
     /// re-saving an unchanged invoice leaves Cost equal to the item's current cost. Every line
     /// must carry an Item and a distinct UniqueID.
     /// </summary>
     private async Task ApplyPurchaseWacAndLastPurchaseAsync()
    {
        if (Data == null || Data.Count == 0)
            return;

        // This decimal count rounds the last-purchase and landed costs.
        int currencyDecimal = ZendeRix.Models.PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

        // A new document applies the whole bill discount; an edit applies only its change.
        double billDiscountDelta = IsEdit ? invMore.Discound - PrevDiscound : invMore.Discound;
        // TCS is added and TDS subtracted, each only when its flag is set.
        double currentOtherAdditional =
            invMore.Additional +
            invMore.Shipment +
            invMore.Roundoff +
            (invMore.TCS ? invMore.TCSAmt : 0) -
            (invMore.TDS ? invMore.TDSAmt : 0);

        double previousOtherAdditional =
            PrevAdditional +
            PrevShipment +
            PrevRoundoff +
            (PrevTCS ? PrevTCSAmt : 0) -
            (PrevTDS ? PrevTDSAmt : 0);

        double deltaOther = IsEdit
            ? currentOtherAdditional - previousOtherAdditional
            : currentOtherAdditional;

        var stockChecks = new List<ItemStockCheckMd>();
        var targetItems = Data;

        foreach (var inv in targetItems)
        {
            var stockCheck = new ItemStockCheckMd(inv.Item.uidx, true);
            stockCheck.uniqueId = inv.UniqueID;
            stockChecks.Add(stockCheck);
        }

        Dictionary<string, double> stockByUniqueId = new();

        if (stockChecks.Any())
        {
            stockChecks = await PelbeVanItemHelper.GetCurrentStock(stockChecks);

            // ToDictionary throws on a duplicate key, so two lines sharing a UniqueID stop the
            // whole calculation here.
            stockByUniqueId = stockChecks.ToDictionary(
                k => k.uniqueId,
                v => v.Stock);
        }

        double totalSigned = 0;
        double totalAdd = 0;
        double totalSub = 0;
        int validCount = 0;

        var signedMap = new Dictionary<string, (double signed, double addQty, double subQty)>();

        // These arrays follow the order of targetItems, and k2 in the second loop must walk the
        // same order. Filtering or reordering either loop breaks the pairing.
        double[] lineValues = new double[targetItems.Count];
        int lvIdx = 0;

        foreach (var purchase in targetItems)
        {
            double lineValue = purchase.PriceAfterDiscPerUnit * purchase.TotalQtyWithFree;
            double oldLineValue = IsEdit ? purchase.PrevPurchaseCost * purchase.PrevPurchaseQty : 0;

            double signedLineValue = IsEdit
                ? lineValue - oldLineValue
                : lineValue;

            double addQty = IsEdit
                ? purchase.TotalQtyWithFree - purchase.PrevPurchaseQty
                : purchase.TotalQtyWithFree;

            double previousStock = stockByUniqueId.TryGetValue(purchase.UniqueID, out var ps) ? ps : 0;

            // Prevent invalid minus drift if item is partially sold after purchase.
            if (signedLineValue < 0) signedLineValue = 0;
            if (addQty < 0) addQty = 0;
            if (previousStock < 0) previousStock = 0;

            totalSigned += signedLineValue;
            totalAdd += addQty;
            totalSub += previousStock;
            validCount++;

            signedMap[purchase.UniqueID] = (signedLineValue, addQty, previousStock);
            // The share weights use the raw line value rather than the edit delta, clamped so no
            // line gets a negative share.
            lineValues[lvIdx++] = Math.Max(0, lineValue);
        }

        double[] billDiscSharePerUnit = new double[targetItems.Count];
        double[] billDiscSharePack = new double[targetItems.Count];
        // The WAC uses only the change in bill discount. The stored per-line allocation and the
        // last-purchase cost use the full current discount.
        AllocateByLineValue(lineValues, billDiscountDelta, billDiscSharePerUnit);
        AllocateByLineValue(lineValues, invMore.Discound, billDiscSharePack);

        double[] landedDeltaPerUnit = new double[targetItems.Count];
        // The extras for the landed cost use the full current total, not the edit delta.
        AllocateExtrasByLineValue(
            lineValues,
            targetItems.Select(x => (double)x.TotalQtyWithFree).ToList(),
            currentOtherAdditional,
            landedDeltaPerUnit);

        int k2 = 0;
        foreach (var purchase in targetItems)
        {
            double itemCost = purchase.Item?.cost ?? 0;

            // Unlike the first loop, stock is not clamped here, so negative stock reaches the
            // branch below.
            double previousStock = stockByUniqueId.TryGetValue(purchase.UniqueID, out var ps2) ? ps2 : 0;

            double purchaseQty = IsEdit
                ? purchase.TotalQtyWithFree - purchase.PrevPurchaseQty
                : purchase.TotalQtyWithFree;

            double signedLineAmt = IsEdit
                ? purchase.PriceAfterDiscPerUnit * purchase.TotalQtyWithFree - purchase.PrevPurchaseCost * purchase.PrevPurchaseQty
                : purchase.PriceAfterDiscPerUnit * purchase.TotalQtyWithFree;

            double billDiscLine = -billDiscSharePerUnit[k2];
            double billDiscPack = billDiscSharePack[k2];

            double weightedOtherAdd =
                signedMap.TryGetValue(purchase.UniqueID, out var mapped)
                    ? mapped.signed
                    : 0;

            double otherAddAllocated = 0;

            // Extras are split by signed line value first, then by added quantity, then by prior
            // stock, then equally. Example: deltaOther 30 with totalSigned 300 and a line worth
            // 100 gives 10.
            if (Math.Abs(deltaOther) > 0.000000001)
            {
                // First distribute by discounted purchase value weight.
                if (totalSigned > 0)
                {
                    otherAddAllocated = deltaOther * (weightedOtherAdd / totalSigned);
                }
                // Otherwise use added qty weight.
                else if (totalAdd > 0)
                {
                    otherAddAllocated = deltaOther * (mapped.addQty / totalAdd);
                }
                // Otherwise use previous stock weight.
                else if (totalSub > 0)
                {
                    otherAddAllocated = deltaOther * (mapped.subQty / totalSub);
                }
                // Otherwise equal weight.
                else if (validCount > 0)
                {
                    otherAddAllocated = deltaOther / validCount;
                }
            }

            double billDiscAlloc = billDiscLine + otherAddAllocated;
            double costValue = itemCost * previousStock;
            double purchaseEffectiveValue = signedLineAmt + billDiscAlloc;

            double combinedValue = costValue + purchaseEffectiveValue;
            double combinedQty = previousStock + purchaseQty;

            // The cost stays as it is when neither branch applies, e.g. an edit that nets the
            // quantity to zero.
            double newWac = itemCost;

            // If previous stock was minus and now positive purchasse, use only incoming value.
            if (previousStock < -0.000000001 && purchaseQty > 0.000000001)
            {
                // Example: stock -3 and a buy of 10 worth 80 gives 8. Mixing in the negative
                // stock's value would skew it.
                newWac = purchaseEffectiveValue / purchaseQty;
            }
            else if (combinedQty > 0.000000001)
            {
                // Example: 10 in stock at 5 plus 5 bought for 40 gives (50 + 40) / 15 = 6.
                newWac = combinedValue / combinedQty;
            }

            if (newWac < 0)
                newWac = 0;

            // Only existing items whose cost moves by more than 0.000001 are flagged. New items
            // take the add path in GenerateItemsSql.
            bool costChanged = Math.Abs(newWac - itemCost) > 0.000001;

            purchase.Cost = newWac;

            // LeastQty, when positive, is the divisor for the discount and extras shares;
            // otherwise the line quantity is used.
            double invQty = purchase.LeastQty > 0.000000001 ? purchase.LeastQty : purchase.TotalQtyWithFree;

            // Example: price 10, discount share 20 and quantity 5 give 6. An extras share of 10
            // then makes the landed cost 8. Both figures are rounded to the currency's decimals;
            // the WAC is not.
            double cost = purchase.PriceAfterDiscPerUnit;
            if (invQty > 0.000000001)
                cost = purchase.PriceAfterDiscPerUnit - (billDiscPack / invQty);

            cost = Math.Round(cost, currencyDecimal);
            if (cost < 0) cost = 0;
            double landed = cost;
            if (invQty > 0.000000001)
                landed = cost + landedDeltaPerUnit[k2] / invQty;
            landed = Math.Round(Math.Max(0, landed), currencyDecimal);

            // LastPurchaseUnitCost excludes the extras. The item's LastPurchaseCost below takes
            // the landed figure.
            purchase.InvDataMore.BillDiscountAlloc = billDiscPack;
            purchase.InvDataMore.LastPurchaseUnitCost = cost;
            purchase.InvDataMore.LandedUnitCost = landed;

            if (purchase.Item != null)
            {
                purchase.Item.LastPurchaseCost = landed;
                purchase.Item.moredetails.LastPurchaseCost = landed;
            }

            if (costChanged && !purchase.IsNewItem)
                purchase.IsUpdateItem = true;

            k2++;
        }
    }

    /// <summary>
    /// Lines that go through neither add nor update still need the new last-purchase cost, so only
    /// that key is written into moredetails. The order is landed cost, then the cost before extras,
    /// then the discounted price, each skipped when zero.
    /// </summary>
    private async Task PersistLastPurchaseForUnchangedItemsAsync()
    {
        var unchangedItems = Data.Where(x => !x.IsNewItem && !x.IsUpdateItem).ToList();

        foreach (var item in unchangedItems)
        {
            if (item.Item == null) continue;
            if (string.IsNullOrWhiteSpace(item.Item.uidx)) continue;

            double lastCost = item.InvDataMore?.LandedUnitCost ?? 0;
            if (lastCost == 0) lastCost = item.InvDataMore?.LastPurchaseUnitCost ?? 0;
            if (lastCost == 0) lastCost = item.PriceAfterDiscPerUnit;

            item.Item.LastPurchaseCost = lastCost;
            item.Item.moredetails.LastPurchaseCost = lastCost;

            string uid = PelbeVanDb.MEs(item.Item.uidx);
            // InvariantCulture keeps a dot as the decimal separator whatever the machine's locale.
            // Where moredetails is NULL or not valid JSON, it is replaced by an object holding
            // only LastPurchaseCost.
            string costSql = lastCost.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Direct targeted update — no JSON literal re-serialisation that could strip internal quotes
            string sql =
                $"UPDATE `items` SET `moredetails` = JSON_SET(IF(JSON_VALID(`moredetails`), `moredetails`, '{{}}'), '$.LastPurchaseCost', {costSql}) " +
                $"WHERE `UID` = '{uid}';";

            await PelbeVanDb.MySQLWorkAsync(sql, PrimaryDatabase: "");
        }
    }

    /// <summary>
    /// Saves each line's item and returns false at the first failed line. Later lines are not
    /// attempted.
    /// </summary>
    private async Task<bool> GenerateItemsSql()
    {
        foreach (var data in Data.ToList())  // snapshot to avoid "Collection modified"
        {
            // This runs before the branch below because it may set IsUpdateItem, which sends an
            // otherwise unchanged item down the update path.
            SyncItemMasterReminderDaysFromBatch(data);

            bool ok =
                data.IsNewItem
                    ? await data.AddNewItemAsync()
                    : data.IsUpdateItem
                        ? await data.UpdateItemAsync()
                        : await data.ChangeItemBarcodeAndBatchAsync();
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>
    /// Copies the batch's reminder lead into the item master, expressed in the item's ReminderUnit.
    /// Example: expiry 45 days after the reminder with "WW" gives 6. Math.Round rounds halves to
    /// even, so 75 days in "MM" gives 2, not 3. Units match case-sensitively, and any other unit
    /// keeps the value in days.
    /// </summary>
    private static void SyncItemMasterReminderDaysFromBatch(InventoryData data)
    {
        if (data?.Item?.moredetails?.StockDetails == null) return;
        if (data.InvDataMore?.Batch == null) return;

        var exp = data.InvDataMore.Batch.Exp;
        var rem = data.InvDataMore.Batch.ReminderDate;
        if (exp == null || rem == null) return;

        int totalDays = (int)Math.Round((exp.Value.Date - rem.Value.Date).TotalDays);
        // A reminder set after the expiry counts as zero days.
        if (totalDays < 0) totalDays = 0;

        string unit = data.Item.moredetails.StockDetails.ReminderUnit;
        int daysForMaster = unit switch
        {
            "WW" => (int)Math.Round(totalDays / 7.0),
            "MM" => (int)Math.Round(totalDays / 30.0),
            "yy" => (int)Math.Round(totalDays / 365.0),
            _ => totalDays,
        };

        bool changed = false;
        if (data.Item.moredetails.StockDetails.ReminderDays != daysForMaster)
        {
            data.Item.moredetails.StockDetails.ReminderDays = daysForMaster;
            changed = true;
        }

        // Only existing items not already going through add or update are flagged.
        if (changed && !data.IsNewItem && !data.IsUpdateItem)
            data.IsUpdateItem = true;
    }

    /// <summary>
    /// The copy gets its own tempData, invMore, lines and stock list. Their callbacks point at the
    /// copy, so edits there refresh the copy rather than this instance.
    /// </summary>
    public InventoryVM ShallowCopy()
    {
        InventoryVM copiedVM = (InventoryVM)MemberwiseClone();


        copiedVM.tempData = tempData.ShallowCopy();
        if (copiedVM.tempData != null)
            copiedVM.tempData.DataChangedCallback = copiedVM.OnDataChanged;
        if (SupplierX != null)
            copiedVM.SupplierX = SupplierX.ShallowCopy();

        copiedVM.invMore = invMore.ShallowCopy();
        copiedVM.EnsureInvMoreHooks();
        copiedVM.Data = new ObservableCollection<InventoryData>();

        foreach (var item in Data)
        {
            var copiedItem = item.ShallowCopy();
            copiedItem.DataChangedCallback = copiedVM.OnDataChanged;
            copiedVM.Data.Add(copiedItem);
        }

        copiedVM.PreviousStockAvailable = new();

        foreach (var item in PreviousStockAvailable)
        {
            copiedVM.PreviousStockAvailable.Add(item.ShallowCopy());
        }

        copiedVM.AiVM = new AiInvoiceUploadVM(copiedVM);

        return copiedVM;
    }

    public void Dispose()
    {
        _purchaseMode = PurchaseMode.Purchase;
        IsEdit = false;
        AllowDrafting = false;
        tempData.DisposeWithClearUID();
        PreviousStockAvailable.Clear();
        SearchSupplier = "";
        ClearData();
        SupplierPopup = false;
        AllowSearchSupplier = true;
        SupplierX = null;
        invMore.Dispose();
        // Refresh the currency state left from a previous document
        // so a FRESH purchase defaults back to the home currency.
        NotifyFx();
        OnPropertyChanged(nameof(IsFromGrn));
        OnPropertyChanged(nameof(ShowStockOnGrn));

        // These Prev* figures feed the edit deltas in ApplyPurchaseWacAndLastPurchaseAsync.
        PrevAdditional = 0;
        PrevShipment = 0;
        PrevRoundoff = 0;
        PrevDiscound = 0;
        PrevTCS = false;
        PrevTCSAmt = 0;
        PrevTDS = false;
        PrevTDSAmt = 0;
    }

    // ───────────────────────── Foreign currency (purchase invoice) ─────────────────────────
    // The whole document is typed in a foreign currency in one go; we post in home currency
    // using an exchange rate. Money lives in FX internally; the DB stamp + supplier balance are
    // derived at save time.

    // Spells the per-line unit cost / total under "FX MODE" for the item grid.
    private Func<(string Cur, double Rate)> FxHeaderFn =>
        _fxHeaderFn ??= () => (_invMore?.FxCurrency ?? "", _invMore?.FxRate ?? 0d);

    /// <summary>Home currency for this company (loaded in LoadFxCurrenciesAsync).</summary>
    [JsonIgnore]
    public string FxHomeCurrency
    {
        get => _fxHome;
        private set { if (_fxHome != value) { _fxHome = value; OnPropertyChanged(nameof(FxHomeCurrency)); } }
    }

    /// <summary>The currency dropdown only appears when it has more than one make-up
    /// (i.e. there is actually a foreign currency in play) AND this is a purchase.
    /// With only the company's home currency there's nothing to choose, so the control is
    /// hidden. Purchase-return reuses this VM with a completely different layout, so FX is
    /// explicitly off there to keep the currency strip out of that window.</summary>
    [JsonIgnore]
    public bool FxAvailable =>
        _purchaseMode == PurchaseMode.Purchase &&
        (FxCurrencies.Count > 1 || !string.IsNullOrEmpty(invMore?.FxCurrency));

    /// <summary>
    /// Needs both a currency and a positive rate. A picked currency with rate 0 counts as picked
    /// but not active.
    /// </summary>
    [JsonIgnore]
    public bool FxActive => !string.IsNullOrEmpty(invMore?.FxCurrency) && invMore.FxRate > 0;

    /// <summary>A foreign currency has been selected (whether or not its rate is resolved yet).</summary>
    [JsonIgnore]
    public bool FxPicked => !string.IsNullOrEmpty(invMore?.FxCurrency);

    /// <summary>Currency the invoice is typed in (ISO). Home currency when none is picked.</summary>
    [JsonIgnore]
    public string PurchaseCurrency
    {
        get => !string.IsNullOrEmpty(invMore?.FxCurrency) ? invMore.FxCurrency : FxHomeCurrency;
        // Fire-and-forget: blank values are ignored, and the lookup finishes after the setter
        // returns.
        set { if (!string.IsNullOrWhiteSpace(value)) _ = SetPurchaseCurrencyAsync(value); }
    }

    /// <summary>Home-currency value of one foreign unit.</summary>
    [JsonIgnore]
    public double PurchaseFxRate
    {
        get => invMore?.FxRate ?? 0;
        set => SetPurchaseFxRate(value);
    }

    [JsonIgnore]
    public string FxRateLabel => $"1 {invMore?.FxCurrency} = ? {FxHomeCurrency}";

    /// <summary>Purchase total converted to the foreign currency, for display next to the home total.</summary>
    [JsonIgnore]
    public double FxTotal => FxActive ? Math.Round(invMore.Total / invMore.FxRate, 2) : 0;

    /// <summary>True while a rate is being looked up for the selected currency (or the date
    /// it depends on has changed). Drives the unit-price overlay so the user can't type a
    /// number that the lookup is about to stamp over: a save mid-lookup would capture the
    /// stale rate and convert at it.</summary>
    [JsonIgnore]
    public bool FxRateLoading
    {
        get => _fxRateLoading;
        private set
        {
            if (_fxRateLoading == value) return;
            _fxRateLoading = value;
            OnPropertyChanged(nameof(FxRateLoading));
        }
    }

    /// <summary>The FX-mode unit-price column header.</summary>
    [JsonIgnore]
    public string FxUnitHeader => $"Unit price ({invMore?.FxCurrency})";

    [JsonIgnore]
    public string FxTotalHeader => $"Total ({invMore?.FxCurrency})";

    /// <summary>Refresh the currency-strip bindings.</summary>
    private void NotifyFx()
    {
        // Make sure the picked currency exists in the dropdown list before the view's
        // SelectedItem binding resolves it (the binding retargets when the list fills in).
        if (FxPicked) EnsureFxCurrencyListed(invMore.FxCurrency);
        OnPropertyChanged(nameof(FxUnitHeader));
        OnPropertyChanged(nameof(FxTotalHeader));
        OnPropertyChanged(nameof(FxAvailable));
        OnPropertyChanged(nameof(FxActive));
        OnPropertyChanged(nameof(FxPicked));
        OnPropertyChanged(nameof(PurchaseCurrency));
        OnPropertyChanged(nameof(PurchaseFxRate));
        OnPropertyChanged(nameof(FxRateLabel));
        OnPropertyChanged(nameof(FxTotal));
    }

    private void AttachFx(InventoryData line)
    {
        if (line != null) line.FxHeader = FxHeaderFn;  // the grid's FX-mode columns read it
    }

    /// <summary>Track grid rows as they're added/cleared so each line carries the header delegate.</summary>
    private void HookFxLines(ObservableCollection<InventoryData> lines)
    {
        // The previous collection is unsubscribed first, so a replaced list stops feeding this VM
        // and handlers never pile up.
        if (_fxHookedLines != null) _fxHookedLines.CollectionChanged -= OnFxLinesChanged;
        _fxHookedLines = lines;
        if (lines == null) return;
        foreach (var l in lines) AttachFx(l);
        lines.CollectionChanged += OnFxLinesChanged;
    }

    private void OnFxLinesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Only added rows are handled; removed rows keep their delegate.
        if (e.NewItems != null)
            foreach (var o in e.NewItems.OfType<InventoryData>()) AttachFx(o);
    }

    private void HookFxInvMore(InvetoryMore more)
    {
        // The same-instance guard keeps a single subscription; a second one would run NotifyFx
        // twice per change.
        if (ReferenceEquals(_fxHookedMore, more)) return;
        if (_fxHookedMore != null) _fxHookedMore.PropertyChanged -= OnFxInvMoreChanged;
        _fxHookedMore = more;
        // more must not be null.
        more.PropertyChanged += OnFxInvMoreChanged;
    }

    private void OnFxInvMoreChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(InvetoryMore.Total):    OnPropertyChanged(nameof(FxTotal)); break;
            case nameof(InvetoryMore.FxCurrency):
            case nameof(InvetoryMore.FxRate):   NotifyFx(); break;
        }
    }

    /// <summary>Build the currency picker: the home currency plus whatever was transacted
    /// before, in one merged list (see UsedCurrenciesAsync). No per-supplier or stock
    /// filtering by design. Also fills FxHomeCurrency. Purchase-only:
    /// the purchase-return reuses this VM but has no currency layout, so it never loads FX.</summary>
    public async Task LoadFxCurrenciesAsync()
    {
        try
        {
            // On failure, the list stays as far as it got and FxHomeCurrency keeps its previous
            // value. NotifyFx still runs.
            string home = await PelbeVanForex.HomeCurrencyAsync();
            // Purchase-return lists only the home currency.
            var used = _purchaseMode == PurchaseMode.Purchase
                ? await PelbeVanForex.UsedCurrenciesAsync()
                : new List<string>();
            FxHomeCurrency = home;
            FxCurrencies.Clear();
            FxCurrencies.Add(home);
            foreach (var iso in used) FxCurrencies.Add(iso);
            // Keep an active non-home currency selectable even if it wasn't in the merged list.
            if (!string.IsNullOrEmpty(invMore.FxCurrency) &&
                !FxCurrencies.Contains(invMore.FxCurrency, StringComparer.OrdinalIgnoreCase))
                FxCurrencies.Add(invMore.FxCurrency);
        }
        catch (Exception) { }
        NotifyFx();        // also lifts the currency strip into the layout if it's foreign
    }

    private void EnsureFxCurrencyListed(string iso)
    {
        if (!string.IsNullOrEmpty(iso) &&
            !FxCurrencies.Contains(iso, StringComparer.OrdinalIgnoreCase))
            FxCurrencies.Add(iso);
    }

    /// <summary>Pick the currency the invoice is typed in. USD etc. = foreign: resolve the
    /// exchange rate for the invoice date (stored rate, saving the day's live rate if none)
    /// and re-spell the lines in terms of it. Picking the home currency back (or empty)
    /// clears everything.</summary>
    public async Task SetPurchaseCurrencyAsync(string iso)
    {
        iso = (iso ?? "").Trim().ToUpperInvariant();
        // The home currency is stored as an empty FxCurrency, so choosing it is the same as
        // clearing.
        if (iso.Equals(FxHomeCurrency, StringComparison.OrdinalIgnoreCase)) iso = "";
        if (iso == (invMore.FxCurrency ?? "")) return;

        invMore.FxCurrency = iso;
        // Zeroing the rate first makes FxActive false during the lookup, so FxReadyToSave blocks a
        // save until the rate lands.
        invMore.FxRate = 0;

        if (iso == "")                       // back to home: reprice lines, nothing else shows
        {
            ApplyFxToLines(keepForeign: false);
            invMore.PayX?.ClearDocumentCurrency();
            NotifyFx();
            OnDataChanged();
            return;
        }

        NotifyFx();                          // show the currency + rate block immediately
        FxRateLoading = true;                // grid shows a loading state until the rate lands
        double rate;
        try
        {
            rate = await LookupFxRateAsync(iso, invMore.PDate);
        }
        finally
        {
            // The finally clears the loading overlay even if the lookup throws.
            FxRateLoading = false;
        }
        if (!string.Equals(invMore.FxCurrency, iso, StringComparison.OrdinalIgnoreCase)) return;   // changed during the lookup

        // A rate of 0 from a failed lookup leaves the currency picked but inactive, so a manual
        // rate is asked for on save.
        invMore.FxRate = rate;
        ApplyFxToLines(keepForeign: false);
        NotifyFx();
        OnDataChanged();
    }

    /// <summary>User edited the rate: keep foreign, re-derive home costs.</summary>
    public void SetPurchaseFxRate(double rate)
    {
        // NaN, infinities and negatives are rejected. Zero is accepted and makes FX inactive while
        // the currency stays picked.
        if (!double.IsFinite(rate) || rate < 0) return;
        // The rate is rounded before comparing, so a change below six decimals is a no-op.
        rate = Math.Round(rate, 6);
        if (string.IsNullOrEmpty(invMore.FxCurrency) || rate == invMore.FxRate) return;
        invMore.FxRate = rate;
        ApplyFxToLines(keepForeign: true);
        NotifyFx();
        OnDataChanged();
    }

    /// <summary>
    /// Returns 0 when no rate is found or everything fails. The order is the stored rate for that
    /// exact day, then the day's live rate (also saved), then the latest recorded rate, then On.
    /// </summary>
    private static async Task<double> LookupFxRateAsync(string iso, DateTime date)
    {
        try
        {
            var book = await PelbeVanForex.RateBook.LoadAsync();
            if (book.LatestOn(iso, date) is ({ } on, var r) && on.Date == date.Date && r > 0) return r;   // already stored

            // No rate stored for the day — try to fetch the day's live rate and save it.
            // If that fails (offline / service down) fall back to the nearest recorded
            // rate, else blank for manual entry.
            try
            {
                var live = await PelbeVanForex.SaveLiveRatesAsync(new[] { iso }, date.Date);
                if (live.TryGetValue(iso, out var lr) && lr > 0) return Math.Round(lr, 6);
            }
            catch (Exception) { }
            // This reads the book loaded before the live save, so a rate that call saved is not
            // seen here.
            if (book.LatestOn(iso, date) is ({ } ond, var rr) && rr > 0) return rr;     // nearest recorded
            if (book.On(iso, date) is { } stored && stored > 0) return stored;          // safety net
        }
        catch (Exception) { }
        return 0d;
    }

    /// <summary>Re-spell the lines through InvetoryMore (one formula, no drift). keepForeign
    /// re-derives home costs from the held per-unit foreign cost; false re-converts them.</summary>
    private void ApplyFxToLines(bool keepForeign)
    {
        invMore.ReapplyFxCharges(keepForeign);
        AttachFx(tempData);                              // new entry rows start in FX mode too
        tempData?.ReapplyFx(keepForeign);
        foreach (var d in Data) { AttachFx(d); d.ReapplyFx(keepForeign); }
    }

    /// <summary>On supplier pick / new entry, default the currency to the supplier's last
    /// invoice currency + rate (PartyQuoteAsync) unless the user already chose one.</summary>
    private async Task DefaultFxFromSupplierAsync()
    {
        var sup = SupplierX?.SupplierId;
        // Skipped on edit, once a currency is picked, without a supplier, and outside purchase
        // mode.
        if (string.IsNullOrEmpty(sup) || IsEdit || FxPicked || _purchaseMode != PurchaseMode.Purchase) return;
        PelbeVanForex.PartyQuote q;
        try { q = await PelbeVanForex.PartyQuoteAsync(sup, invMore.PDate); }
        catch (Exception) { return; }
        // Re-checked after the await because the supplier or the currency may have changed while
        // the quote loaded.
        if (q == null || SupplierX?.SupplierId != sup || FxPicked) return;   // changed meanwhile / picked meanwhile

        EnsureFxCurrencyListed(q.Currency);
        if (q.Rate > 0)
        {
            // Invoice's own rate: apply directly rather than looking up a live one.
            invMore.FxCurrency = q.Currency;
            invMore.FxRate = Math.Round(q.Rate, 6);
            ApplyFxToLines(keepForeign: false);
            NotifyFx();
            OnDataChanged();
        }
        else
        {
            // A quote without a rate goes through the normal lookup for the invoice date.
            await SetPurchaseCurrencyAsync(q.Currency);
        }
    }

    /// <summary>Keep the payment reference amount in the document currency.</summary>
    private void ApplyFxToPayment()
    {
        var pay = invMore?.PayX;
        if (pay == null) return;
        if (FxActive && _purchaseMode == PurchaseMode.Purchase)
            pay.ApplyDocumentCurrency(invMore.FxCurrency, invMore.FxRate);
        else
            pay.ClearDocumentCurrency();
    }

    /// <summary>Guard shared by save/hold/order flows. A picked currency with no rate would
    /// post a zero-total invoice.</summary>
    private bool FxReadyToSave()
    {
        // Only a picked currency without a positive rate is blocked. Purchase-return and
        // home-currency documents always pass.
        if (_purchaseMode != PurchaseMode.Purchase || !FxPicked || FxActive) return true;
        MessageBox2.GetService().Alert(
            $"Enter the {invMore.FxCurrency} rate (1 {invMore.FxCurrency} = ? {FxHomeCurrency}) before saving, or set the purchase currency back to {FxHomeCurrency}.",
            "Exchange rate missing", Constants.MessageType.Notification);
        return false;
    }

    /// <summary>Stamp the FX identity onto the document and its lines (costs are already home).</summary>
    private void StampFx()
    {
        // Blank the document-wide FX fields off FX mode too, so a home-currency purchase doesn't
        // accidentally inherit a currency/total off a reused InvetoryMore.
        bool fx = FxActive && _purchaseMode == PurchaseMode.Purchase;
        if (!fx)
        {
            invMore.FxCurrency = "";
            invMore.FxRate = 0;
            invMore.FxTotal = 0;
            // Drop leftover foreign display fields off the charges.
            invMore.ReapplyFxCharges(keepForeign: false);
        }
        else invMore.FxTotal = FxTotal;
        // Off FX mode, lines are stamped with "" and 0, matching the cleared document fields.
        foreach (var d in Data) d.StampFx(fx ? invMore.FxCurrency : "", fx ? invMore.FxRate : 0);
    }

    /// <summary>Record the document's exchange rate for the supplier. Runs after the
    /// purchase saved and posted fine — a failure here is swallowed and must never undo that.</summary>
    private async Task KeepFxDocRateAsync(string invNo)
    {
        try
        {
            var sup = SupplierX?.SupplierId ?? "";
            if (string.IsNullOrEmpty(sup) || string.IsNullOrEmpty(invNo) || _purchaseMode != PurchaseMode.Purchase) return;

            // A doc-rate is written only for suppliers that have a quote for the invoice date.
            var already = await PelbeVanForex.PartyQuoteAsync(sup, invMore.PDate);
            if (already == null) return;

            // The rate is stored only when the document's currency matches the quote's currency.
            if (FxActive && string.Equals(invMore.FxCurrency, already.Currency, StringComparison.OrdinalIgnoreCase))
            {
                await PelbeVanForex.SetDocRateAsync(sup, invNo, invMore.FxRate);
                return;
            }

            // An edited document that no longer carries a matching rate clears its stored doc-rate.
            if (IsEdit)
                await PelbeVanForex.SetDocRateAsync(sup, invNo, 0);
        }
        catch (Exception) { }
    }

}
