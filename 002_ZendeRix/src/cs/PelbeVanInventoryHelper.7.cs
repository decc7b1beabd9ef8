namespace ZendeRix.cs;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed.PurchaseClasses;
using ZendeRix.VM;
using ZendeRix.VM.Purchase;

public partial class PelbeVanInventoryHelper
{
    /// <summary>
    /// Loads a saved inventory invoice (purchase/return/damage) with its lines, variants and payment into the view model for editing.
    /// </summary>
    public static async Task LoadInventoryForEditAsync(InventoryVM _vm, string table, string InvNo, PurchaseMode mode)
    {
        try
        {
            // State from any earlier invoice is cleared before loading.
            _vm.Dispose();
            _vm.ProgressBar = true;
            await PelbeVanItemHelper.LoadItems();

            string sql = $"SELECT * FROM {table} WHERE InvNo = '{PelbeVanDb.MEs(InvNo ?? "")}'";
            // Returns are stored under the mode "PurchaseReturn", and other modes under their enum
            // name.
            object values = mode == PurchaseMode.Return ? "PurchaseReturn" : mode.ToString();
            string journalRs = await PelbeVanDb.MySQLStringAsync($"SELECT Moredetails FROM moredetails WHERE `Table` = '{table}' AND `RefNo` = '{PelbeVanDb.MEs(InvNo ?? "")}' AND `mode` = '{values}' ", "", false);
            if (ZendeRixHelper.IsValidJson(journalRs))
            {
                _vm.invMore = (JsonConvert.DeserializeObject<InvetoryMore>(journalRs) ?? new InvetoryMore()).ShallowCopy();
            }

            // The invoice number stored in the JSON is kept when present, and the requested one is
            // used otherwise.
            _vm.invMore.InvNo = string.IsNullOrEmpty(_vm.invMore.InvNo) ? InvNo : _vm.invMore.InvNo;
            // The wallet amount loaded is the larger of the summed wallet payments and TWallet.
            // For example, payments of 200 and 150 against a TWallet of 300 give 350.
            double walletPaid = _vm.invMore.PayX.addPay
                .Where(x => string.Equals(x.ccc, "wallet", StringComparison.OrdinalIgnoreCase))
                .Sum(x => x.amt);
            _vm.invMore.PayX.LoadedWalletOnInvoice = Math.Max(walletPaid, _vm.invMore.PayX.TWallet);
            // The header amounts as loaded are kept before any edit changes them.
            _vm.PrevAdditional = _vm.invMore.Additional;
            _vm.PrevShipment = _vm.invMore.Shipment;
            _vm.PrevRoundoff = _vm.invMore.Roundoff;
            _vm.PrevDiscound = _vm.invMore.Discound;
            _vm.PrevTCS = _vm.invMore.TCS;
            _vm.PrevTCSAmt = _vm.invMore.TCSAmt;
            _vm.PrevTDS = _vm.invMore.TDS;
            _vm.PrevTDSAmt = _vm.invMore.TDSAmt;

            bool anyRow = false;
            InventoryRow? firstRow = null;
            var rows = new List<InventoryRow>();
            await foreach (var loaded in PelbeVanDb.MySQLStreamAsync(sql, r => new InventoryRow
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
                               MoreDetailsJson = ZendeRixHelper.TryDeserialize<inventoryMoreModel>(
                                   r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new inventoryMoreModel()
                           }, "", null))
            {
                rows.Add(loaded);
            }

            // Return and Damage lines keep one row per batch. All other modes merge batch group
            // rows first.
            if (mode != PurchaseMode.Return && mode != PurchaseMode.Damage)
                rows = MergeBatchGroupRows(rows);

            foreach (var row in rows)
            {
                anyRow = true;
                // After merging, the first row supplies the invoice date, InvId and supplier used
                // further down.
                firstRow ??= row;

                var invTemp = new InventoryData();
                invTemp.AllowSearch = false;
                string _uidx = "";
                invTemp.UIDSearch = _uidx = row.UID.ToString() ?? string.Empty;
                // Items found in the cached list are copied, and anything else is looked up by
                // UID.
                if (ItemsModel._itemList.ItemList.Any(x => x.UID == _uidx))
                    invTemp.Item = ItemsModel._itemList.ItemList.First(x => x.UID == _uidx).ShallowCopy(true);
                else
                    invTemp.SearchUID();

                // Calculations stay switched off while the saved values are written back.
                // CalculateCost is called explicitly once they are all set.
                invTemp.CalcPrevCost = true;
                invTemp.AllowPredictPurchaseAmount = false;
                invTemp.AllowCalcs = false;

                if (invTemp.Item.moredetails.Variant.HasVariant)
                {
                    string uidEsc = PelbeVanDb.MEs(invTemp.UIDSearch);
                    string invNoEsc = PelbeVanDb.MEs(InvNo ?? "");
                    string invIdEsc = PelbeVanDb.MEs(row.InvId.ToString());
                    // A variant row belongs to this line when its mode is the table name, its
                    // refno is the item uid, and its stored invId equals either the invoice number
                    // or the numeric InvId. A missing invId compares as an empty string.
                    string prefixAll = $"`mode`='{table}' AND `refno` = '{uidEsc}' " +
                        $"AND COALESCE(`moredetails`->>'$.invId','') IN ('{invNoEsc}', '{invIdEsc}') ";

                    string? variantJson = null;
                    var sliceLinesCollection = row.MoreDetailsJson?.BatchSplits;
                    // More than one batch split means the variants are stored per slice. With one
                    // split or none, the single non-slice variant row is used instead.
                    if (sliceLinesCollection is { Count: > 1 })
                    {
                        var variantsBySlice = new Dictionary<string, ItemVariant>();
                        await foreach (var jmoreSlice in PelbeVanDb.MySQLStreamAsync(
                            "SELECT `moredetails` FROM itemvariant WHERE " + prefixAll + " AND `moredetails`->>'$.SliceId' IS NOT NULL ORDER BY `id`;",
                            r => r.GetString(0), "", null))
                        {
                            var catSlice = ZendeRixHelper.TryDeserialize<ItemVariant>(jmoreSlice);
                            // Rows are read in ascending id order, so when two rows share a
                            // SliceId the later row wins. Rows with an empty SliceId are dropped.
                            if (catSlice != null && !string.IsNullOrEmpty(catSlice.SliceId))
                                variantsBySlice[catSlice.SliceId] = catSlice;
                        }

                        ItemVariant? accumulatedLegacyItemVariant = null;
                        foreach (var sp in sliceLinesCollection)
                        {
                            // VariantQty is rebuilt from the variant table. A split with no
                            // matching slice row is left empty rather than keeping its stored
                            // quantities.
                            sp.VariantQty.Clear();
                            // A split's BatchId is matched against the variant row's SliceId, and
                            // a null BatchId is looked up as an empty key.
                            if (!variantsBySlice.TryGetValue(sp.BatchId ?? "", out var fromItemVariantTable))
                                continue;

                            foreach (var v in fromItemVariantTable.Variants.Where(x => x.Qty > 0))
                            {
                                sp.VariantQty.Add(new BatchVariantQty
                                {
                                    Idx = v.idx,
                                    Type = v.Type,
                                    Name = v.Name,
                                    Qty = v.Qty
                                });
                            }

                            // The first slice's record becomes the accumulator and is changed in
                            // place. Its VariantQty was already copied out above as separate
                            // values, so summing later slices into it leaves that slice's own
                            // quantities as loaded.
                            if (accumulatedLegacyItemVariant == null)
                            {
                                accumulatedLegacyItemVariant = fromItemVariantTable;
                            }
                            else
                            {
                                // Later slices are summed into the accumulator by idx. For
                                // example, slice A has idx 2 with qty 3, and slice B has idx 2
                                // with qty 4 and idx 5 with qty 1. The result is idx 2 at 7, and
                                // idx 5 added as a copy at 1.
                                foreach (var v in fromItemVariantTable.Variants.Where(x => x.Qty > 0))
                                {
                                    var existing = accumulatedLegacyItemVariant.Variants.FirstOrDefault(x => x.idx == v.idx);
                                    if (existing != null) existing.Qty += v.Qty;
                                    else accumulatedLegacyItemVariant.AddVariants(v.ShallowCopy());
                                }
                            }
                        }

                        if (accumulatedLegacyItemVariant != null)
                        {
                            // SliceId and BatchNo are blanked so the combined record reads as one
                            // non-slice variant covering the whole line.
                            accumulatedLegacyItemVariant.SliceId = "";
                            accumulatedLegacyItemVariant.BatchNo = "";
                            variantJson = JsonConvert.SerializeObject(accumulatedLegacyItemVariant, ZendeRixHelper.JsonSettings);
                        }
                    }
                    else
                    {
                        // Only the newest non-slice row, the one with the highest id, is taken.
                        variantJson = await PelbeVanDb.MySQLStringAsync(
                            "SELECT `moredetails` FROM itemvariant WHERE " + prefixAll + " AND `moredetails`->>'$.SliceId' IS NULL ORDER BY `id` DESC LIMIT 1;",
                            "", false);
                    }

                    if (ZendeRixHelper.IsValidJson(variantJson))
                    {
                        invTemp.itemVariant = JsonConvert.DeserializeObject<ItemVariant>(variantJson ?? "{}") ?? new ItemVariant();
                        if (invTemp.Item.moredetails.Variant.HasVariant)
                            invTemp.Item.moredetails.ClearCodeAdvList();

                        if (invTemp.itemVariant.Variants.Any())
                        {
                            // The variant type is taken from the first variant.
                            invTemp.Item.moredetails.Variant.VType = invTemp.itemVariant.Variants.First().Type;
                        }
                    }
                }

                string refText;
                if (table != "inventory")
                    refText = "";
                else
                    refText = row.Ref.ToString() ?? "{}";
                PurchaseMode refMode = PurchaseMode.Purchase;
                // The parse ignores case and spaces, so "Stock Adjustment" becomes
                // StockAdjustment. Text that does not parse leaves the current mode unchanged. For
                // tables other than inventory the text is empty, so the mode is never changed
                // here.
                if (Enum.TryParse(refText.Replace(" ", ""), true, out refMode))
                    _vm._purchaseMode = refMode;
                if (_vm._purchaseMode != PurchaseMode.Purchase && _vm._purchaseMode != PurchaseMode.Return)
                {
                    invTemp.InvDataMore.UnitOfMain = new UoMValue();
                    invTemp.InvDataMore.UnitOfMain.FromUQC = invTemp.InvDataMore.UnitOfMain.ToUQC = invTemp.MainUoMString = await PelbeVanDb.MySQLStringAsync($"SELECT Quantityin FROM items WHERE UID = '{PelbeVanDb.MEs(invTemp.UIDSearch)}'", "", false);
                }

                // The stored line details replace InvDataMore. From here on, VIdx, batch, location
                // and unit come from the saved line.
                invTemp.InvDataMore = row.MoreDetailsJson;
                // FxUnit is kept aside so it can be written back after CalculateCost. A value of
                // zero means none was stored, and nothing is restored.
                double temp = invTemp.InvDataMore?.FxUnit ?? 0;

                if (invTemp.InvDataMore.VIdx > 0)
                {
                    PurchaseVariants? found = invTemp.itemVariant?.Variants?.FirstOrDefault(x => x.idx == invTemp.InvDataMore.VIdx);
                    var log = PelbeVanItemHelper.FindCatalogVariant(invTemp.UIDSearch, invTemp.InvDataMore.VIdx, invTemp.InvDataMore.VCode);

                    // Code flags come from the invoice's own variant record when it has one set.
                    // Otherwise they come from the catalog variant.
                    if (found != null && (found.MultiCode || found.SingleCode))
                    {
                        invTemp.InvDataMore.MultiCode = found.MultiCode;
                        invTemp.InvDataMore.SingleCode = found.SingleCode;
                    }
                    else if (log != null)
                    {
                        invTemp.InvDataMore.MultiCode = log.MultiCode;
                        invTemp.InvDataMore.SingleCode = log.SingleCode;
                        // For returns only, the catalog's code flags are also copied onto the
                        // invoice's variant record. A multi-code variant with no codes gets the
                        // line's VCode.
                        if (mode == PurchaseMode.Return && found != null)
                        {
                            found.MultiCode = log.MultiCode;
                            found.SingleCode = log.SingleCode;
                            if (found.MultiCode && !found.CodeList.Any() && !string.IsNullOrWhiteSpace(invTemp.InvDataMore.VCode))
                            {
                                // Qty is saved and restored around AddCodeList so that adding the
                                // line's code keeps the variant's loaded quantity.
                                double backup = found.Qty;
                                found.AddCodeList(new PurchaseVariants.VariantCode
                                {
                                    Code = invTemp.InvDataMore.VCode
                                });
                                found.Qty = backup;
                            }
                        }
                    }
                }

                // Only a null ToUQC falls back to FromUQC and then to the item's Quantityin. An
                // empty ToUQC stops the fallback and then fails the whitespace check, so no unit
                // is selected.
                var uomFoot = invTemp.InvDataMore?.UnitOfMain?.ToUQC;
                if (uomFoot == null)
                    uomFoot = invTemp.InvDataMore?.UnitOfMain?.FromUQC ?? invTemp.Item?.Quantityin;
                if (!string.IsNullOrWhiteSpace(uomFoot))
                {
                    invTemp.IsItemSelected = true;
                    invTemp.RefreshPurchaseUnitComboSelection(uomFoot.Trim());
                }

                // PurchaseTax must be set before the buying price is passed through TaxCalc below.
                invTemp.PurchaseTax = ZendeRixHelper.ToDouble(row.Tax.ToString() ?? "0");
                // Return quantities are shown as positive whatever sign is stored, so -5 loads as
                // 5.
                if (_vm._purchaseMode == PurchaseMode.Return || mode == PurchaseMode.Return)
                    invTemp.PurchaseQty = invTemp.PrevOnEditQty = Math.Abs(ZendeRixHelper.ToDouble(row.Qty.ToString() ?? "0"));
                else
                    invTemp.PurchaseQty = invTemp.PrevOnEditQty = ZendeRixHelper.ToDouble(row.Qty.ToString() ?? "0");

                double purTaxVal = ZendeRixHelper.ToDouble(row.ItemBuyingPrice.ToString() ?? "0");
                if (_vm.InvSet.PurchaseIncl)
                {
                    purTaxVal = ZendeRixHelper.TaxCalc(purTaxVal, invTemp.PurchaseTax, true);
                }

                invTemp.Item.Name = row.ItemName.ToString() ?? invTemp.Item.Name;
                if (string.IsNullOrEmpty(invTemp.Item.UID))
                    invTemp.Item.UID = row.UID?.ToString() ?? "";
                invTemp.NameSearch = row.ItemName?.ToString() ?? invTemp.Item.Name;
                invTemp.TempSelectedItem = invTemp.Item.ShallowCopy(true);
                invTemp.PurchaseAmtUnit = purTaxVal;
                // The line amount is unit price × quantity × UoMConvert. For example, 12.5 × 4 × 6
                // gives 300.
                invTemp.PurchaseAmt = purTaxVal * invTemp.PurchaseQty * invTemp.UoMConvert;
                // A stored tax-inclusive price greater than zero overrides the price computed
                // above.
                if (invTemp.InvDataMore?.IncTax == true && invTemp.InvDataMore.IncPrice > 0)
                {
                    invTemp.PurchaseTaxIncl = true;
                    invTemp.PurchaseAmtUnit = invTemp.InvDataMore.IncPrice;
                    invTemp.PurchaseAmt = invTemp.InvDataMore.IncPrice * invTemp.PurchaseQty * invTemp.UoMConvert;
                }

                invTemp.cess = ZendeRixHelper.ToDouble(row.Cess.ToString() ?? "0");

                RestoreInventoryLineSalesPricing(invTemp, row.ItemSellingPrice, _vm.InvSet.SaleIncl);
                invTemp.DiscountPercent = ZendeRixHelper.ToDouble(row.Discount.ToString() ?? "0");
                invTemp.MRP = ZendeRixHelper.ToDouble(row.MRP.ToString() ?? "0");
                // The discount amount is rounded to 2 decimals.
                invTemp.DiscountAmt = Math.Round(ZendeRixHelper.ToDouble(row.itemDiscount.ToString() ?? "0"), 2);

                invTemp.FreeQty = ZendeRixHelper.ToDouble(row.Free.ToString() ?? string.Empty);
                invTemp.Notes = row.Notes.ToString() ?? string.Empty;
                invTemp.IsUpdateItem = false;
                invTemp.IsNewItem = false;
                // This value is captured before CalculateCost runs below.
                invTemp.PrevOnEditPriceAfterDiscPerUnit = invTemp.PriceAfterDiscPerUnit;
                invTemp.OWTaxInclPerUnit = false;
                // The online and wholesale prices come from the current item list, not from the
                // invoice.
                invTemp.OnlineAmtPerUnit = ItemsModel._itemList.GetItemByUid(invTemp.UIDSearch)?.SellingPrice1 ?? 0;
                invTemp.WholeSaleAmtPerUnit = ItemsModel._itemList.GetItemByUid(invTemp.UIDSearch)?.SellingPrice2 ?? 0;
                RestoreInventoryLineWholesalePricing(invTemp);
                invTemp.CalculateCost();

                if (temp != 0 && invTemp.InvDataMore != null)
                {
                    invTemp.InvDataMore.FxUnit = temp;
                    invTemp.NotifyFx();
                }

                // Earlier stock movements are rebuilt in one of three ways: per slice and variant
                // when both exist, per variant when there are no splits, and per slice for plain
                // lines.
                if (invTemp.itemVariant.Variants.Any() && invTemp.InvDataMore.HasBatchSplits)
                {
                    // Damage and Return record stock out and never stock in. A return of 3 gives
                    // Stock_out 3, while damage of 3 gives Stock_out -3.
                    bool isOut = _vm._purchaseMode == PurchaseMode.Damage || _vm._purchaseMode == PurchaseMode.Return;
                    foreach (var slice in invTemp.GetBatchSlices())
                    {
                        foreach (var vq in slice.Batch.VariantQty.Where(e => e.Qty > 0))
                        {
                            _vm.AddPreviousStockAvailable(new StockAvailableModel
                            {
                                Stock_in = isOut ? 0 : vq.Qty,
                                Stock_out = isOut ? vq.Qty * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1) : 0,
                                UID = invTemp.UIDSearch,
                                Variant_id = vq.Idx != 0 ? vq.Idx.ToString() : "",
                                Batch_id = slice.Batch.BatchNo,
                                Loc_id = string.IsNullOrEmpty(invTemp.SliceLocationId(slice)) ? "" : "LC_" + invTemp.SliceLocationId(slice)
                            });
                        }
                    }
                }
                else if (invTemp.itemVariant.Variants.Any())
                {
                    bool isOut = _vm._purchaseMode == PurchaseMode.Damage || _vm._purchaseMode == PurchaseMode.Return;
                    foreach (var v in invTemp.itemVariant.Variants)
                    {
                        // A single-code variant adds one entry for its quantity. A multi-code
                        // variant adds one entry of 1 per code, with an id such as "4✰A1". A
                        // variant with neither flag, or with an empty code list, adds nothing.
                        if (v.SingleCode)
                        {
                            _vm.AddPreviousStockAvailable(new StockAvailableModel
                            {
                                Stock_in = isOut ? 0 : v.Qty,
                                Stock_out = isOut ? v.Qty * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1) : 0,
                                UID = invTemp.UIDSearch,
                                Variant_id = v.idx != 0 ? v.idx.ToString() : "",
                                Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId
                            });
                        }
                        else if (v.MultiCode && v.CodeList.Any())
                        {
                            foreach (var code in v.CodeList)
                            {
                                _vm.AddPreviousStockAvailable(new StockAvailableModel
                                {
                                    Stock_in = isOut ? 0 : 1,
                                    Stock_out = isOut ? (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1) : 0,
                                    UID = invTemp.UIDSearch,
                                    Variant_id = v.idx == 0 ? "" : $"{v.idx}✰{code.Code}",
                                    Batch_id = invTemp.InvDataMore.Batch.BatchNo,
                                    Loc_id = string.IsNullOrEmpty(invTemp.InvDataMore.LocationId) ? "" : "LC_" + invTemp.InvDataMore.LocationId
                                });
                            }
                        }
                    }
                }
                else
                {
                    foreach (var slice in invTemp.GetBatchSlices())
                    {
                        double sliceQty = invTemp.BatchSliceLeastQty(slice);
                        _vm.AddPreviousStockAvailable(new StockAvailableModel
                        {
                            Batch_id = slice.Batch.BatchNo,
                            Variant_id = invTemp.InvDataMore.VIdx != 0 ? invTemp.InvDataMore.VIdx.ToString() : "",
                            Loc_id = string.IsNullOrEmpty(invTemp.SliceLocationId(slice)) ? "" : "LC_" + invTemp.SliceLocationId(slice),
                            Stock_in = _vm._purchaseMode == PurchaseMode.Damage || _vm._purchaseMode == PurchaseMode.Return || invTemp.InvDataMore.StockByGrn ? 0 : sliceQty,
                            Stock_out = _vm._purchaseMode == PurchaseMode.Damage || _vm._purchaseMode == PurchaseMode.Return ? sliceQty * (_vm._purchaseMode == PurchaseMode.Return ? 1 : -1) : 0,
                            UID = invTemp.UIDSearch
                        });
                    }
                }

                // The previous quantity and cost are taken after CalculateCost, so they hold the
                // recalculated values.
                invTemp.PrevPurchaseQty = invTemp.TotalQtyWithFree;
                invTemp.PrevPurchaseCost = invTemp.PriceAfterDiscPerUnit;
                _vm.ProgressPerc += _vm.ProgressStep;
                // A copy is added so the view model does not hold the working instance.
                await _vm.AddData(invTemp.ShallowCopy());
            }

            // With no lines, the header, supplier and payment steps below are skipped.
            if (!anyRow)
                return;

            string fallbackSrc;
            if (table != "inventory")
                fallbackSrc = string.Empty;
            else
                fallbackSrc = firstRow?.Mode?.ToString() ?? string.Empty;
            string rtxt = fallbackSrc;
            // Unlike the per-line parse above, this TryParse is case-sensitive, so a lowercase
            // "return" is mapped by hand first.
            if (rtxt == "return")
                rtxt = "Return";
            PurchaseMode fallbackMode2 = PurchaseMode.Purchase;
            if (Enum.TryParse(rtxt.Replace(" ", ""), out fallbackMode2))
                _vm._purchaseMode = fallbackMode2;

            // Only modes outside this list rebuild the payment from the stored method. Purchase,
            // Return, StockAdjustment and InterBranchPurchase keep the stored PayX as loaded.
            if (_vm._purchaseMode != PurchaseMode.Purchase &&
                _vm._purchaseMode != PurchaseMode.Return &&
                _vm._purchaseMode != PurchaseMode.StockAdjustment &&
                _vm._purchaseMode != PurchaseMode.InterBranchPurchase)
            {
                _vm.invMore.PDate = PelbeVanHelper1.StringToDate(firstRow?.Date.ToString() ?? string.Empty, false);
                _vm.invMore.PayX.Dispose();
                // Card and Credit are read from pcr and the rest from ccc. For Bank, pcr holds the
                // bank name.
                if (_vm.invMore.ccc == "Cash")
                {
                    _vm.invMore.PayX.XCash = true;
                    _vm.invMore.PayX.addPay.Add(new SalesModel.AdditionalPayment { amt = _vm.invMore.Total, ccc = "Cash" });
                }
                else if (_vm.invMore.pcr == "Card")
                {
                    _vm.invMore.PayX.XCard = true;
                    _vm.invMore.PayX.addPay.Add(new SalesModel.AdditionalPayment { amt = _vm.invMore.Total, ccc = "Card" });
                }
                else if (_vm.invMore.ccc == "Bank")
                {
                    _vm.invMore.PayX.XBank = true;
                    _vm.invMore.PayX.BankName = _vm.invMore.pcr;
                    _vm.invMore.PayX.addPay.Add(new SalesModel.AdditionalPayment { amt = _vm.invMore.Total, ccc = "Bank" });
                }
                else if (_vm.invMore.ccc == "Due")
                {
                    _vm.invMore.PayX.XDue = true;
                    _vm.invMore.PayX.addPay.Add(new SalesModel.AdditionalPayment { amt = _vm.invMore.Total, ccc = "Due" });
                }
                else if (_vm.invMore.ccc == "Part")
                {
                    _vm.invMore.PayX.XPart = true;
                    // Split payments are rebuilt only when none are stored. Due is added whenever
                    // UsePartDue is set, while the other methods are added only when greater than
                    // zero.
                    if (!_vm.invMore.PayX.addPay.Any())
                    {
                        if (_vm.invMore.PayX.UsePartDue)
                            _vm.invMore.PayX.addPay.Add(new SalesModel.AdditionalPayment { amt = _vm.invMore.PayX.TDue, ccc = "Due" });
                        if (_vm.invMore.PayX.TCash > 0)
                            _vm.invMore.PayX.addPay.Add(new SalesModel.AdditionalPayment { amt = _vm.invMore.PayX.TCash, ccc = "Cash" });
                        if (_vm.invMore.PayX.TCard > 0)
                            _vm.invMore.PayX.addPay.Add(new SalesModel.AdditionalPayment { amt = _vm.invMore.PayX.TCard, ccc = "Card" });
                        if (_vm.invMore.PayX.TUPI > 0)
                            _vm.invMore.PayX.addPay.Add(new SalesModel.AdditionalPayment { amt = _vm.invMore.PayX.TUPI, ccc = "UPI" });
                    }
                }
                else if (_vm.invMore.pcr == "Credit")
                {
                    _vm.invMore.PayX.XDue = true;
                }

                _vm.invMore.PayX.invTotal = _vm.invMore.Total;
            }

            _vm.invMore.InvId = firstRow?.InvId.ToString() ?? "0";
            string _supid = firstRow?.SupplierId.ToString() ?? string.Empty;
            if (!string.IsNullOrEmpty(_supid))
            {
                // For inter-branch purchases the supplier id is "LC_" plus a location id, and the
                // supplier is built from that location. When nothing matches, SupplierX is left
                // unchanged.
                if (_vm._purchaseMode == PurchaseMode.InterBranchPurchase)
                {
                    await ItemsModel._locationList.LocationList();
                    if (ItemsModel._locationList.locations.Any(x => "LC_" + x.Id == _supid))
                    {
                        var location = ItemsModel._locationList.locations.First(x => "LC_" + x.Id == _supid);
                        _vm.SupplierX = new SupplierModel.Supplier_model
                        {
                            SupplierId = "LC_" + location.Id,
                            Supplier = location.Location
                        };
                    }
                }
                else
                {
                    await SupplierModel._SupplierList.LoadSupplier();
                    if (SupplierModel._SupplierList.Supplier.Any(x => x.SupplierId == _supid))
                        _vm.SupplierX = SupplierModel._SupplierList.Supplier.First(x => x.SupplierId == _supid).ShallowCopy();
                }
            }

            // Return lines are combined by variant group only after every line has been added.
            if (_vm is PurchaseReturnVM returnVm)
                returnVm.CombineVariantGroupLines();

            _vm.IsEdit = true;
            // The header's method is taken from the payment details before totals are recomputed.
            _vm.invMore.ccc = _vm.invMore.PayX.ccc;
            _vm.OnDataChanged();
            _vm.invMore.RestoreTdsTcsPercentages();
            _vm.invMore.OnTotalChanged();
            // invTotal is set after OnTotalChanged, so it carries the recomputed total rather than
            // the stored one.
            _vm.invMore.PayX.invTotal = _vm.invMore.Total;
            await ChequeLedgerSyncHelper.SyncInvPaymentFromLedgerAsync(_vm.invMore.PayX, InvNo, false).ConfigureAwait(false);
            // The wallet amount is re-applied after the ledger sync, so the sync cannot leave it
            // below the value loaded earlier.
            _vm.invMore.PayX.LoadedWalletOnInvoice = Math.Max(_vm.invMore.PayX.LoadedWalletOnInvoice, _vm.invMore.PayX.TWallet);
            _vm.tempData.Dispose();
            _vm.ProgressBar = false;
        }
        catch (Exception ex)
        {
            // Any failure ends the load at this point, and only the message is reported.
            MessageBox2.GetService().Debug(ex.Message, "");
        }
    }
}
