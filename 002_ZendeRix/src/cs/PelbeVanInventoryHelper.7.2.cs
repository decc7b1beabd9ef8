using ZendeRix.Models;
using MySqlConnector;
using System.Collections.Concurrent;
using static ZendeRix.Constants;
using ZendeRix.Models.AccountsModel;
using ZendeRix.Models.Sealed.PurchaseClasses;
using ZendeRix.VM.Purchase;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        /// <summary>
        /// Escapes a value for use inside single-quoted SQL literals; null becomes an empty string.
        /// </summary>
        private static string SqlValue(string? value) => MySqlHelper.EscapeString(value ?? string.Empty);

        /// <summary>
        /// Rebuilds the editing screen from one saved document: lines, variants, stock moved,
        /// payment split, delivery date and supplier. The return mode is looked up in moredetails
        /// under "PurchaseReturn"; every other mode uses its enum name.
        /// </summary>
        public async Task GetinventoryforEdit(string InvNo, string table, PurchaseMode mode)
        {
            try
            {
                // ProgressBar is switched off only on the path where rows were loaded.
                _vm.Dispose();
                _vm.ProgressBar = true;
                // The item cache must be loaded before the loop, because every line looks its item
                // up there.
                await PelbeVanItemHelper.LoadItems();

                string asss = $"SELECT * FROM {table} WHERE InvNo = '{SqlValue(InvNo)}'";
                string qry = mode == PurchaseMode.Return ? "PurchaseReturn" : mode.ToString();
                string mores = await PelbeVanDb.MySQLStringAsync($"SELECT Moredetails FROM moredetails WHERE `Table` = '{SqlValue(table)}' AND `RefNo` = '{SqlValue(InvNo)}' AND `mode` = '{SqlValue(qry)}' ");

                if (ZendeRixHelper.IsValidJson(mores))
                    _vm.invMore =
                        (Newtonsoft.Json.JsonConvert.DeserializeObject<Models.InvetoryModel.InvetoryMore>(mores) ??
                         new Models.InvetoryModel.InvetoryMore()).ShallowCopy();
                // An empty or missing stored number falls back to the requested InvNo.
                _vm.invMore.InvNo = _vm.invMore.InvNo == "" || string.IsNullOrEmpty(_vm.invMore.InvNo)
                    ? InvNo
                    : _vm.invMore.InvNo;
                // Wallet paid is the sum of addPay entries named "wallet" (any case), compared
                // against TWallet. For example, 50 + 30 = 80 against a TWallet of 100 keeps 100.
                var wallet = _vm.invMore.PayX.addPay.Where(x => string.Equals(x.ccc, "wallet", StringComparison.OrdinalIgnoreCase)).Sum(x => x.amt);
                _vm.invMore.PayX.LoadedWalletOnInvoice = Math.Max(wallet, _vm.invMore.PayX.TWallet);

                // Snapshot of the header adjustments as loaded, taken before OnDataChanged and
                // OnTotalChanged recompute them.
                _vm.PrevAdditional = _vm.invMore.Additional;
                _vm.PrevShipment = _vm.invMore.Shipment;
                _vm.PrevRoundoff = _vm.invMore.Roundoff;
                _vm.PrevDiscound = _vm.invMore.Discound;
                _vm.PrevTCS = _vm.invMore.TCS;
                _vm.PrevTCSAmt = _vm.invMore.TCSAmt;
                _vm.PrevTDS = _vm.invMore.TDS;
                _vm.PrevTDSAmt = _vm.invMore.TDSAmt;

                bool invRowsApplied = false;
                InventoryRow? prevInvRow = null;
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                    asss,
                    r => new InventoryRow
                    {
                        UID = r.GetString("uid"),
                        ItemName = r.GetString("Itemname"),
                        Supplier = r.GetString("Supplier"),
                        Qty = r.GetDouble("Qty"),
                        ItemBuyingPrice = r.GetDouble("ItemBuyingPrice"),
                        ItemSellingPrice = r.GetDouble("ItemSellingPrice"),
                        Tax = r.GetDouble("Tax"),
                        Discount = r.GetDouble("Discount"),
                        Cess = r.GetDouble("Cess"),
                        MRP = r.GetDouble("mrp"),
                        Free = r.GetDouble("free"),
                        SupplierId = r.GetString("SupplierId"),
                        itemDiscount = r.GetDouble("itemDiscount"),
                        Notes = r.GetString("Notes"),
                        Date = r.GetDateTime("Date"),
                        Ref = r.GetString("Ref"),
                        InvNo = r.GetString("InvNo"),
                        InvId = r.GetInt32("InvId"),
                        MoreDetailsJson =
                            ZendeRixHelper.TryDeserialize<Models.InvetoryModel.inventoryMoreModel>(
                                r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ??
                            new Models.InvetoryModel.inventoryMoreModel()
                    }))
                {
                    // The header is restored only when at least one row was read. The first row
                    // supplies mode, date, InvId and supplier for the whole document.
                    invRowsApplied = true;
                    prevInvRow ??= row;
                    var invTemp = new InventoryData();
                    invTemp.AllowSearch = false;
                    string _uidx = "";
                    invTemp.UIDSearch = _uidx = row.UID.ToString() ?? string.Empty;
                    // An item missing from the cached list falls back to SearchUID.
                    if (ItemsModel._itemList.ItemList.Any(x => x.UID == _uidx))
                        invTemp.Item = ItemsModel._itemList.ItemList.First(x => x.UID == _uidx).ShallowCopy(true);
                    else
                        invTemp.SearchUID();

                    // These flags are set before any price or quantity is assigned. CalculateCost
                    // then runs once, after all fields are in place.
                    invTemp.CalcPrevCost = true;
                    invTemp.AllowPredictPurchaseAmount = false;
                    invTemp.AllowCalcs = false;

                    if (invTemp.Item.moredetails.Variant.HasVariant)
                    {
                        // Matches item UID, table name and the document number held in
                        // moredetails.invId. COALESCE turns a missing invId into '' so that row
                        // never matches a non-empty InvNo.
                        string json = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT `moredetails` FROM itemvariant WHERE `mode`='{SqlValue(table)}' AND `refno` = '{SqlValue(invTemp.UIDSearch)}' AND COALESCE(`moredetails`->>'$.invId','') = '{SqlValue(InvNo)}' ");
                        if (ZendeRixHelper.IsValidJson(json))
                        {
                            invTemp.itemVariant = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.InvetoryModel.ItemVariant>(json ?? "{}") ??
                                                  new Models.InvetoryModel.ItemVariant();
                            if (invTemp.Item.moredetails.Variant.HasVariant) invTemp.Item.moredetails.ClearCodeAdvList();
                            if (invTemp.itemVariant.Variants.Any()) invTemp.Item.moredetails.Variant.VType = invTemp.itemVariant.Variants.First().Type;
                        }
                    }

                    // Only the inventory table stores the row mode, in Ref. Spaces are removed and
                    // case is ignored, so "Stock Adjustment" parses as StockAdjustment. An empty
                    // string fails to parse and leaves _purchaseMode unchanged.
                    string rowMode = table == "inventory" ? row.Ref.ToString() ?? "{}" : "";
                    if (Enum.TryParse<PurchaseMode>(rowMode.Replace(" ", ""), true, out var parsedRowMode))
                        _vm._purchaseMode = parsedRowMode;

                    // Modes other than Purchase and Return take the main unit string from the
                    // item's Quantityin.
                    bool setPurchaseQuantityInTopUnit =
                        _vm._purchaseMode != PurchaseMode.Purchase && _vm._purchaseMode != PurchaseMode.Return;
                    if (setPurchaseQuantityInTopUnit)
                    {
                        invTemp.InvDataMore.UnitOfMain = new UoMValue();
                        invTemp.MainUoMString =
                            invTemp.InvDataMore.UnitOfMain.ToUQC =
                                invTemp.InvDataMore.UnitOfMain.FromUQC =
                                    await PelbeVanDb.MySQLStringAsync(
                                        $"SELECT Quantityin FROM items WHERE UID = '{SqlValue(invTemp.UIDSearch)}'");
                    }
                    invTemp.InvDataMore = row.MoreDetailsJson;
                    // Unit precedence is ToUQC, then FromUQC, then the item's Quantityin. A blank
                    // result leaves the unit selection untouched.
                    var activeUqc = invTemp.InvDataMore?.UnitOfMain?.ToUQC
                                    ?? invTemp.InvDataMore?.UnitOfMain?.FromUQC
                                    ?? invTemp.Item?.Quantityin;
                    if (!string.IsNullOrWhiteSpace(activeUqc))
                    {
                        invTemp.IsItemSelected = true;
                        invTemp.RefreshPurchaseUnitComboSelection(activeUqc.Trim());
                    }

                    invTemp.PurchaseTax = ZendeRixHelper.ToDouble($"{row.Tax}");
                    // Either the row mode or the requested mode marks a return. Its stored
                    // quantity is shown positive, so -5 loads as 5.
                    if (_vm._purchaseMode == PurchaseMode.Return ||
                        mode == PurchaseMode.Return)
                    {
                        invTemp.PurchaseQty = invTemp.PrevOnEditQty = Math.Abs(
                            ZendeRixHelper.ToDouble($"{row.Qty}"));
                    }
                    else
                    {
                        invTemp.PurchaseQty = invTemp.PrevOnEditQty =
                            ZendeRixHelper.ToDouble($"{row.Qty}");
                    }

                    double amt = ZendeRixHelper.ToDouble($"{row.ItemBuyingPrice}");
                    // When purchase prices are tax-inclusive, the stored buying price is passed
                    // through TaxCalc with this line's tax.
                    if (_vm.InvSet.PurchaseIncl) amt = ZendeRixHelper.TaxCalc(amt, invTemp.PurchaseTax);

                    invTemp.Item.Name = row.ItemName.ToString() ?? invTemp.Item.Name;
                    if (string.IsNullOrEmpty(invTemp.Item.UID)) invTemp.Item.UID = row.UID?.ToString() ?? "";
                    invTemp.NameSearch = row.ItemName?.ToString() ?? invTemp.Item.Name;
                    invTemp.TempSelectedItem = invTemp.Item.ShallowCopy(true);
                    invTemp.PurchaseAmtUnit = amt;
                    // Line amount is unit price × quantity × unit conversion, e.g. 12.5 × 4 × 10 =
                    // 500.
                    invTemp.PurchaseAmt = amt * invTemp.PurchaseQty *
                                          invTemp.UoMConvert;

                    // A stored inclusive price replaces the computed one only when IncTax is set
                    // and IncPrice is above zero.
                    if ((invTemp.InvDataMore?.IncTax ?? false) && invTemp.InvDataMore.IncPrice > 0.0)
                    {
                        invTemp.PurchaseTaxIncl = true;
                        invTemp.PurchaseAmtUnit = invTemp.InvDataMore.IncPrice;
                        invTemp.PurchaseAmt = invTemp.InvDataMore.IncPrice * invTemp.PurchaseQty *
                                              invTemp.UoMConvert;
                    }

                    invTemp.cess = ZendeRixHelper.ToDouble($"{row.Cess}");

                    RestoreInventoryLineSalesPricing(invTemp, row.ItemSellingPrice, _vm.InvSet.SaleIncl);
                    invTemp.DiscountPercent = ZendeRixHelper.ToDouble($"{row.Discount}");
                    invTemp.MRP = ZendeRixHelper.ToDouble($"{row.MRP}");
                    // Item discount is rounded to 2 decimals.
                    invTemp.DiscountAmt = Math.Round(ZendeRixHelper.ToDouble($"{row.itemDiscount}"), 2);
                    invTemp.FreeQty = ZendeRixHelper.ToDouble($"{row.Free}".ToString() ?? string.Empty);
                    invTemp.Notes = row.Notes.ToString() ?? string.Empty;

                    invTemp.IsUpdateItem = false;
                    invTemp.IsNewItem = false;
                    // Read before CalculateCost, so this holds the value as it stood at this
                    // point.
                    invTemp.PrevOnEditPriceAfterDiscPerUnit = invTemp.PriceAfterDiscPerUnit;
                    invTemp.OWTaxInclPerUnit = false;


                    // Online and wholesale prices come from the cached item list and are 0 when
                    // the item is not cached.
                    invTemp.OnlineAmtPerUnit = ItemsModel._itemList.ItemList.Any(x => x.UID == invTemp.Item.UID)
                        ? ItemsModel._itemList.ItemList.First(x => x.UID == invTemp.Item.UID).SellingPrice1
                        : 0;
                    invTemp.WholeSaleAmtPerUnit = ItemsModel._itemList.ItemList.Any(x => x.UID == invTemp.Item.UID)
                        ? ItemsModel._itemList.ItemList.First(x => x.UID == invTemp.Item.UID).SellingPrice2
                        : 0;

                    invTemp.CalculateCost();
                    // Stock moved by this line. Damage and Return never add stock in: Return
                    // records out as +qty and Damage as -qty, so a quantity of 3 gives 3 and -3.
                    // Other modes record qty as stock in.
                    if (invTemp.itemVariant.Variants.Any())
                    {
                        foreach (var variant in invTemp.itemVariant.Variants)
                        {
                            if (variant.SingleCode)
                            {
                                _vm.AddPreviousStockAvailable(new StockAvailableModel
                                {
                                    Stock_in = _vm._purchaseMode == PurchaseMode.Damage ||
                                               _vm._purchaseMode == PurchaseMode.Return
                                        ? 0
                                        : variant.Qty,
                                    Stock_out = _vm._purchaseMode == PurchaseMode.Damage ||
                                                _vm._purchaseMode == PurchaseMode.Return
                                        ? variant.Qty * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1)
                                        : 0,
                                    UID = invTemp.UIDSearch,
                                    Variant_id = variant.idx == 0 ? "" : variant.idx.ToString(),
                                    Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                    Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId)
                                        ? ""
                                        : string.Concat("LC_", invTemp.InvDataMore.LocationId),
                                });
                            }
                            else if (variant.MultiCode && variant.CodeList.Any())
                            {
                                // Multi-code variants record one unit per code, with Variant_id
                                // "idx✰code".
                                foreach (var code in variant.CodeList)
                                {
                                    _vm.AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        Stock_in = _vm._purchaseMode == PurchaseMode.Damage ||
                                                   _vm._purchaseMode == PurchaseMode.Return
                                            ? 0
                                            : 1,
                                        Stock_out = _vm._purchaseMode == PurchaseMode.Damage ||
                                                    _vm._purchaseMode == PurchaseMode.Return
                                            ? _vm._purchaseMode == PurchaseMode.Return ? 1 : -1
                                            : 0,
                                        UID = invTemp.UIDSearch,
                                        Variant_id = variant.idx == 0 ? "" : variant.idx + "✰" + code.Code,
                                        Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                        Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId)
                                            ? ""
                                            : string.Concat("LC_", invTemp.InvDataMore.LocationId),
                                    });
                                }
                            }
                        }
                    }
                    else
                    {
                        // Non-variant lines move TotalQtyWithFree, so free quantity counts as
                        // stock. VIdx 0 gives an empty Variant_id.
                        _vm.AddPreviousStockAvailable(new StockAvailableModel
                        {
                            Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                            Variant_id = invTemp.InvDataMore.VIdx == 0 ? "" : invTemp.InvDataMore.VIdx.ToString(),
                            Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId)
                                ? ""
                                : string.Concat("LC_", invTemp.InvDataMore.LocationId),
                            Stock_in = _vm._purchaseMode == PurchaseMode.Damage ||
                                       _vm._purchaseMode == PurchaseMode.Return
                                ? 0
                                : invTemp.TotalQtyWithFree,
                            Stock_out = _vm._purchaseMode == PurchaseMode.Damage ||
                                        _vm._purchaseMode == PurchaseMode.Return
                                ? invTemp.TotalQtyWithFree * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1)
                                : 0,
                            UID = invTemp.UIDSearch
                        });
                    }

                    // Quantity and cost as loaded, recorded after CalculateCost.
                    invTemp.PrevPurchaseQty = invTemp.TotalQtyWithFree;
                    invTemp.PrevPurchaseCost = invTemp.PriceAfterDiscPerUnit;
                    #region Dispatcher

                    _vm.ProgressPerc += _vm.ProgressStep;

                    await _vm.AddData(invTemp.ShallowCopy());
                    #endregion
                }

                if (invRowsApplied)
                {
                    // Only the first row's Mode sets the header mode. This TryParse is
                    // case-sensitive, so a lowercase "return" is mapped to "Return" first.
                    string headerMode = table == "inventory" ? prevInvRow?.Mode?.ToString() ?? string.Empty : string.Empty;
                    if (headerMode == "return")
                        headerMode = "Return";
                    if (Enum.TryParse<PurchaseMode>(headerMode.Replace(" ", ""), out var parsedHeaderMode))
                        _vm._purchaseMode = parsedHeaderMode;

                    // For modes outside these four, the delivery date becomes the first row's date
                    // and the payment split is rebuilt from ccc and pcr.
                    bool setDeliveryDateSameAsInvoice = _vm._purchaseMode != PurchaseMode.Purchase &&
                                                        _vm._purchaseMode != PurchaseMode.Return &&
                                                        _vm._purchaseMode != PurchaseMode.StockAdjustment &&
                                                        _vm._purchaseMode != PurchaseMode.InterBranchPurchase;
                    if (setDeliveryDateSameAsInvoice)
                    {
                        _vm.invMore.PDate =
                            PelbeVanHelper1.StringToDate((prevInvRow?.Date.ToString()) ?? string.Empty);

                        _vm.invMore.PayX.Dispose();
                        // ccc is tested for Cash, Bank, Due and Part, and pcr for Card and Credit;
                        // the first match wins. Each single method takes the whole Total as one
                        // payment.
                        if (_vm.invMore.ccc == "Cash")
                        {
                            _vm.invMore.PayX.XCash = true;
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment()
                                { amt = _vm.invMore.Total, ccc = "Cash" });
                        }
                        else if (_vm.invMore.pcr == "Card")
                        {
                            _vm.invMore.PayX.XCard = true;
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment()
                                { amt = _vm.invMore.Total, ccc = "Card" });
                        }
                        else if (_vm.invMore.ccc == "Bank")
                        {
                            _vm.invMore.PayX.XBank = true;
                            _vm.invMore.PayX.BankName = _vm.invMore.pcr;
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment()
                                { amt = _vm.invMore.Total, ccc = "Bank" });
                        }
                        else if (_vm.invMore.ccc == "Due")
                        {
                            _vm.invMore.PayX.XDue = true;
                            _vm.invMore.PayX.addPay.Add(new Models.SalesModel.AdditionalPayment()
                                { amt = _vm.invMore.Total, ccc = "Due" });
                        }
                        else if (_vm.invMore.ccc == "Part")
                        {
                            _vm.invMore.PayX.XPart = true;
                            // Part entries are rebuilt only when addPay is empty after Dispose;
                            // existing entries are kept as they are.
                            if (!_vm.invMore.PayX.addPay.Any())
                            {
                                if (_vm.invMore.PayX.UsePartDue)
                                    _vm.invMore.PayX.addPay.Add(
                                        new Models.SalesModel.AdditionalPayment
                                            { amt = _vm.invMore.PayX.TDue, ccc = "Due" });
                                if (_vm.invMore.PayX.TCash > 0.0)
                                    _vm.invMore.PayX.addPay.Add(
                                        new Models.SalesModel.AdditionalPayment
                                            { amt = _vm.invMore.PayX.TCash, ccc = "Cash" });
                                if (_vm.invMore.PayX.TCard > 0.0)
                                    _vm.invMore.PayX.addPay.Add(
                                        new Models.SalesModel.AdditionalPayment
                                            { amt = _vm.invMore.PayX.TCard, ccc = "Card" });
                                if (_vm.invMore.PayX.TUPI > 0.0)
                                    _vm.invMore.PayX.addPay.Add(
                                        new Models.SalesModel.AdditionalPayment
                                            { amt = _vm.invMore.PayX.TUPI, ccc = "UPI" });
                            }
                        }
                        else if (_vm.invMore.pcr == "Credit")
                        {
                            _vm.invMore.PayX.XDue = true;
                        }

                        _vm.invMore.PayX.invTotal = _vm.invMore.Total;
                    }

                    // InvId is "0" when the first row has none.
                    _vm.invMore.InvId = $"{prevInvRow?.InvId ?? 0}";
                    var _supid = prevInvRow?.SupplierId.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(_supid))
                    {
                        // For inter-branch documents the supplier id is a branch id "LC_"+Id.
                        // Either list is loaded before lookup, and SupplierX is left unchanged
                        // when nothing matches.
                        if (_vm._purchaseMode == PurchaseMode.InterBranchPurchase)
                        {
                            await ItemsModel._locationList.LocationList();
                            if (ItemsModel._locationList.locations.Any(x => $"LC_{x.Id}" == _supid))
                            {
                                var _var = ItemsModel._locationList.locations.First(x => $"LC_{x.Id}" == _supid);
                                _vm.SupplierX = new Models.SupplierModel.Supplier_model()
                                    { SupplierId = $"LC_{_var.Id}", Supplier = _var.Location };
                            }
                        }
                        else
                        {
                            await Models.SupplierModel._SupplierList.LoadSupplier();
                            if (Models.SupplierModel._SupplierList.Supplier.Any(x => x.SupplierId == _supid))
                                _vm.SupplierX = Models.SupplierModel._SupplierList.Supplier
                                    .First(x => x.SupplierId == _supid).ShallowCopy();
                        }
                    }

                    _vm.IsEdit = true;
                    // ccc is taken from PayX after the payment split has been rebuilt.
                    _vm.invMore.ccc = _vm.invMore.PayX.ccc;

                    // Order matters: line data first, then TDS/TCS percentages, then the total,
                    // then invTotal from the new Total.
                    _vm.OnDataChanged();
                    _vm.invMore.RestoreTdsTcsPercentages();
                    _vm.invMore.OnTotalChanged();
                    _vm.invMore.PayX.invTotal = _vm.invMore.Total;
                    // Ledger sync runs after the total is recomputed, so it works against the
                    // final invTotal.
                    await ChequeLedgerSyncHelper.SyncInvPaymentFromLedgerAsync(_vm.invMore.PayX, InvNo)
                        .ConfigureAwait(false);

                    // Ledger sync can change TWallet, so the larger of the two wallet figures is
                    // applied again.
                    _vm.invMore.PayX.LoadedWalletOnInvoice = Math.Max(_vm.invMore.PayX.LoadedWalletOnInvoice,
                        _vm.invMore.PayX.TWallet);
                    _vm.tempData.Dispose();
                    _vm.ProgressBar = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }

        }
    }
}
