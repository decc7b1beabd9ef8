/*
 * Saves a purchase-type document and keeps stock, batch and balance records in step with it.
 * SaveInventory runs its checks in a fixed order: lines, supplier, Goods Receipt toggle, tenders,
 * wallet, batch splits, bill number and FX. It then builds one SQL string (variants, batches,
 * inventory, more details, account transactions) and runs it in a single MySQLWorkAsync call. On
 * success it re-applies account-transaction deltas, adjusts the supplier balance, rebuilds
 * stock-available rows, prints, logs and resets the form for a new document. GenerateBatchSql and
 * VariantStockAdjSql each start with a DELETE of the document's earlier rows before their INSERT,
 * so running them again on an edit replaces rows instead of adding to them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.SupplierModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.cs.PelbeVanReportsHelper;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// Returns false when any check fails or the database write fails, and true only when
        /// MySQLWorkAsync reports success; print asks for the bill to be printed after a successful
        /// save.
        /// </summary>
        public async Task<bool> SaveInventory(bool print = false)
        {
            // Re-entry guard across the awaits below: a second call during a save returns false at
            // once. Every early return clears _IsSaving so later saves are not locked out.
            if (_IsSaving) return false;
            _IsSaving = true;

            bool success = false;
            string sql = "";
            // Runs before any check can return, so it happens on every save attempt.
            EnsureLoadedWalletCapturedForEdit();

            //================BASIC CHECKING BEFORE DATA CAPTURING================\\
            if (Data.Count == 0)
            {
                // Each rejection below shows one alert and stops; only the first failing check is
                // reported.
                MessageBox2.GetService().Alert("Purchase list is empty!", "Empty list", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            else if (Data.Any(x => string.IsNullOrEmpty(x.Item.Name)))
            {
                //check weather any item name is empty then give warning message
                int nullItemCount = Data.Where(x => string.IsNullOrEmpty(x.Item.Name)).Count();
                // Wording follows the count: 1 gives "1 item in your inventory list has no item
                // name or is not properly selected.", while 3 gives "3 items ... have ... are
                // ...".
                var msg = $"{nullItemCount} item{(nullItemCount > 1 ? "s" : "")} in your inventory list {(nullItemCount > 1 ? "have" : "has")} no item name or {(nullItemCount > 1 ? "are" : "is")} not properly selected.";
                MessageBox2.GetService().Alert(msg, "Invalid Items.", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            else if (!SupplierSelected)
            {
                // A supplier is required in every mode before payments are looked at.
                MessageBox2.GetService().Alert("Please select supplier!", "Supplier not selected.", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }

            // Resolve each line's stock location before the checks below,
            // so they count what is actually being saved.
            ApplyBranchStockLocation(Data);

            // "Stock in on Goods Receipt" protection: once the invoice has
            // recorded Goods Receipts, the toggle cannot be turned off on an edit.
            bool recordedReceiptsBlockStockOnOff = IsEdit
                && _purchaseMode == PurchaseMode.Purchase
                && !invMore.StockOnGrn
                && !string.IsNullOrEmpty(invMore.InvNo)
                && await PelbeVanInventoryHelper.CountGrnsForPurchaseAsync(invMore.InvNo) > 0;

            // The database count is awaited only when every earlier condition holds, because &&
            // short-circuits: an edit, Purchase mode, StockOnGrn now off, and a non-empty invoice
            // number.
            if (recordedReceiptsBlockStockOnOff)
            {
                MessageBox2.GetService().Alert(
                    "Goods Receipts have already been made against this purchase, so \"Stock in on Goods Receipt\" cannot be turned off.",
                    "Stock in on Goods Receipt", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }

            //================PAYMENT AMOUNT CHECKING================\\
            if (!invMore.PayX.XCash && !invMore.PayX.XCard && !invMore.PayX.XDue && !invMore.PayX.XBank && !invMore.PayX.XUPI && !invMore.PayX.XPart && !invMore.PayX.XWallet && !invMore.PayX.XPart)
            {
                // Any one tender flag set is enough to pass this check.
                MessageBox2.GetService().Alert("Select any payment method!", "Payment method", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            else if (invMore.PayX.XDue && !invMore.PayX.HasPayee)
            {
                // Due is refused when the payment state has no payee.
                MessageBox2.GetService().Alert("Please select a supplier to use Due.", "Supplier Required", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            else if ((invMore.PayX.TPaid + invMore.PayX.TDue) < invMore.Total)
            {
                // Only Due is implicit; explicit tenders must cover the total.
                {
                    // Paid plus due falls short of the total here. A Due-only selection passes
                    // through, but any explicit tender is rejected. Example: total 1000 and TPaid
                    // 600 with Cash selected is rejected.
                    if (invMore.PayX.XCash || invMore.PayX.XCard || invMore.PayX.XBank || invMore.PayX.XUPI || invMore.PayX.XPart || invMore.PayX.XWallet)
                    {
                        MessageBox2.GetService().Alert("Paid amount is less than invoice total", "Paid amount is insufficient", Constants.MessageType.Notification);
                        _IsSaving = false;
                        return false;
                    }
                }
            }
            else if (invMore.PayX.XBank && invMore.PayX.PaymentMethod == "")
            {
                // These bank checks sit in the same else-if chain, so they run only when the
                // shortfall branch above was not entered. An empty PaymentMethod is reported
                // before an empty BankName.
                MessageBox2.GetService().Alert("Please select any payment method", "Payment method was null", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }
            else if (invMore.PayX.XBank && invMore.PayX.BankName == "" && invMore.PayX.PaymentMethod != "")
            {
                MessageBox2.GetService().Alert("Please select any Bank", "Bank was null", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }

            // The amount checked against the wallet comes from the helper, given the wallet
            // tender, the wallet already on the loaded invoice, and IsEdit.
            double _walletDebitDelta = PelbeVanInvoiceHelper.IncrementalWalletForValidation(invMore.PayX.TWallet, invMore.PayX.LoadedWalletOnInvoice, IsEdit);
            if (_walletDebitDelta > 0 && !SupplierX.AccBalLoading)
            {
                // Edit saves check only the incremental wallet debit.
                if (invMore.PayX.spendableWallet <= 0)
                {
                    // Any positive wallet debit is refused when spendableWallet is zero or below,
                    // before the amount comparison.
                    MessageBox2.GetService().Alert("Wallet balance is negative. You cannot pay using wallet.", "Insufficient Balance", Constants.MessageType.Notification);
                    _IsSaving = false;
                    return false;
                }
                // The debit is compared through IsRoundedGreater rather than a raw greater-than.
                if (PelbeVanInvoiceHelper.IsRoundedGreater(_walletDebitDelta, invMore.PayX.spendableWallet))
                {
                    MessageBox2.GetService().Alert("Insufficient balance in wallet.", "Paid amount is insufficient", Constants.MessageType.Notification);
                    _IsSaving = false;
                    return false;
                }
            }

            // Each line's batch splits must account for its whole quantity.
            var batchMismatch = Data.FirstOrDefault(x => x.InvDataMore.HasBatchSplits
                && Math.Abs(x.InvDataMore.BatchSplitsQty - x.PurchaseQty) > 0.000001);
            // Tolerance is 0.000001. Splits of 2.5 and 2.5 against a quantity of 5 pass; splits
            // totalling 4.9 against 5 fail. Only the first mismatching line is named.
            if (batchMismatch != null)
            {
                MessageBox2.GetService().Alert(
                    $"The batches of '{batchMismatch.Item?.Name}' add up to {batchMismatch.InvDataMore.BatchSplitsQty}, but the line quantity is {batchMismatch.PurchaseQty}.\n" +
                    "Open Batches on that line and correct the quantities.",
                    "Batch quantity mismatch", Constants.MessageType.Notification);
                _IsSaving = false;
                return false;
            }

            // A null bill number becomes empty and surrounding spaces are trimmed, so a bill
            // number of only spaces skips the duplicate lookup.
            string BillNo = invMore.BillNo?.Trim() ?? "";
            if (_purchaseMode == PurchaseMode.Purchase || _purchaseMode == PurchaseMode.InterBranchPurchase)
            {
                //check bill number
                if (BillNo.Length > 0)
                {
                    // An existing document excludes its own InvNo so re-saving it does not count
                    // itself as a duplicate; a new document passes null, so any match counts.
                    string excludeInvNo = (IsEdit || !string.IsNullOrWhiteSpace(invMore.InvId))
                        ? invMore.InvNo
                        : null;
                    if (await PelbeVanInventoryHelper.PurchaseBillNoExistsAsync(BillNo, excludeInvNo))
                    {
                        MessageBox2.GetService().Alert("Bill number is already exist", "Duplicate bill number", Constants.MessageType.Notification);
                        _IsSaving = false;
                        return false;
                    }
                }
            }

            // === Multi-currency: a blocked save aborts before the item
            // masters are written. ===
            if (!FxReadyToSave())
            {
                // No alert is raised here; the save just stops with the guard cleared.
                _IsSaving = false;
                return false;
            }

            //first save the new items based on Item uid
            if (!await GenerateItemsSql())
            {
                // Item masters are written before an invoice number is taken, so a failure here
                // consumes no number.
                MessageBox2.GetService().ShowN("Failed to update items master", "Error", 2);
                _IsSaving = false;
                return false;
            }

            string invNo = "";
            int prevInvId = 0;

            // A new document gets both its id and number from SetPurchaseNo; an existing one
            // parses InvId and keeps its InvNo.
            if (string.IsNullOrEmpty(invMore.InvId) || invMore.InvId == "")
            {
                //new invoice
                (prevInvId, invNo) = await PelbeVanInventoryHelper.SetPurchaseNo(_purchaseMode);
            }
            else
            {
                //old invoice
                prevInvId = ZendeRixHelper.ConvertToInt(invMore.InvId);
                invNo = invMore.InvNo;
            }

            //inert variants
            sql += GenerateVariantSql(prevInvId.ToString());
            // Variant SQL is keyed by prevInvId and batch SQL by invNo. The batch mode is the
            // literal "purchase" whatever _purchaseMode is.
            sql += GenerateBatchSql(invNo, "purchase");

            // === Multi-currency: stamp the document rate before the
            // inventory SQL is generated. ===
            StampFx();

            // Appended after StampFx and before the more-details and account-transaction SQL; all
            // parts go into the single string run below.
            sql += await GenerateInventorySql(prevInvId, invNo, _purchaseMode);
            sql += "\n" + GenerateMoreDetailsSql(invNo, false);

            // When wallet is used, the supplier balance is refreshed before the
            // account-transaction SQL is built.
            if (invMore.PayX.TWallet > 0 && !string.IsNullOrWhiteSpace(SupplierX?.SupplierId))
                await RefreshSupplierBalance();

            sql += "\n" + await GenerateAcctransactionSql(invNo, false);

            //generate barcodeDataList
            if (Data.Any(x => x.InvDataMore.Sticker > 0))
                await PelbeVanInventoryHelper.AddBarcodeItem(this, invMore.BarcodeJson);

            // Snapshot the bill's previous total before this save rewrites it.
            double oldPurchaseTotal = IsEdit
                ? await PelbeVanAccountBalanceHelper.FetchInventoryPurchaseTotalAsync(invNo)
                : 0;
            // Pre-edit acctransactions for this bill.
            var oldPurchaseTrx = IsEdit
                ? await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo, transPurpose: false)
                : new List<PelbeVanAccountBalanceHelper.AccTranLineMeta>();

            // Everything built above runs in one call. The old total and old transaction lines are
            // read just before it because this write replaces them.
            bool saved = await PelbeVanDb.MySQLWorkAsync(sql);

            if (saved == true)
            {
                success = true;
                // Everything from here down runs only after a successful write.
                MessageBox2.GetService().ShowS("Purchase Saved!", "", 2);

                // Keep the draft's foreign-currency rate as this invoice's rate.
                await KeepFxDocRateAsync(invNo);

                // Stock-available rows are rebuilt from the saved lines and compared with
                // PreviousStockAvailable.
                await ReloadStockAvailable();

                // Reverse the old acctransaction lines and apply the new ones.
                var newPurchaseTrx = await PelbeVanAccountBalanceHelper.FetchPurchaseAcctransactionLinesAsync(invNo, transPurpose: false);
                // Old lines are reversed with -1 and new ones applied with +1. Example: an account
                // posted 500 before and 700 now nets +200. New documents have no old lines, so the
                // reversal is skipped.
                if (oldPurchaseTrx.Count > 0)
                    await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(oldPurchaseTrx, -1);
                await PelbeVanAccountBalanceHelper.ApplyAcctransactionLineMetaDeltasAsync(newPurchaseTrx, 1);

                // Supplier balance: apply the change in bill total, less the
                // wallet part already settled by a wallet or part payment.
                if (!string.IsNullOrWhiteSpace(SupplierX?.SupplierId))
                {
                    // Change in bill total. For a new document oldPurchaseTotal is 0, so the whole
                    // total counts. Example: old 1000, new 1300 gives 300; with 200 paid from
                    // wallet under XWallet, 300 - 200 = 100 is applied.
                    double _supDelta = invMore.Total - oldPurchaseTotal;
                    // With a part payment, the wallet part is taken off only when the delta is not
                    // greater than TPaid. Example: delta 300 with TPaid 250 keeps 300; with TPaid
                    // 400 it is reduced.
                    if (_supDelta > 0 && invMore.PayX.TWallet > 0
                        && (invMore.PayX.XWallet
                            || (invMore.PayX.XPart && !PelbeVanInvoiceHelper.IsRoundedGreater(_supDelta, invMore.PayX.TPaid))))
                    {
                        _supDelta -= Math.Min(invMore.PayX.TWallet, _supDelta);
                    }
                    // A zero delta skips the balance write.
                    if (_supDelta != 0)
                        await PelbeVanAccountBalanceHelper.ApplyBalanceDeltasAsync(SupplierX.SupplierId, 0, _supDelta, 0, 0);

                    // Refresh from the cache the delta updated.
                    double newBal = (await PelbeVanAccountBalanceHelper.TryGetCachedBalanceAsync(SupplierX.SupplierId)) ?? 0;
                    // The cached balance falls back to 0 when none is returned.
                    SupplierX.AccBal = newBal;
                    ApplySupplierWalletPayState(newBal);

                    // Sync the global _SupplierList entry with the new balance.
                    Supplier_model masterList = Models.SupplierModel._SupplierList.Supplier.FirstOrDefault(x => x.SupplierId == SupplierX.SupplierId);
                    // Keeps the shared supplier list showing the same balance as SupplierX.
                    if (masterList != null)
                        masterList.AccBal = newBal;
                }

                if (print == true)
                {
                    // Printing looks the bill up by invNo after it is saved.
                    await PrintBulid.PrintInventoryBill("Inventory", Models.SettingsModel._PelbevanSet.BillPrinter1, "inventory", invNo, false, false);
                }

                // Logged as an edit or a new entry according to IsEdit.
                PelbeVanItemHelper.InsertUserLogs(invNo, invMore.Total, _purchaseMode.ToString(), "inventory", _purchaseMode.ToString(), IsEdit);
                // Reset for the next document in order: clear the form, fetch the next temporary
                // number into InvNo, re-enable drafting, then delete the saved draft.
                Dispose();
                (_, invMore.InvNo) = await PelbeVanInventoryHelper.GetTempPurchaseNo(_purchaseMode);
                AllowDrafting = true;
                DeleteDraft();

                // == Reload the in-memory item list ==
                PelbeVanItemHelper.LoadItems();
            }
            else
            {
                success = false;
                // Dispose and the reset above are not reached on failure, so the form keeps its
                // data.
                MessageBox2.GetService().ShowN("Inventory Not Saved", "", 2);
            }

            // Reached on the success and write-failure paths; every earlier return clears the
            // guard itself.
            _IsSaving = false;
            return success;
        }

        /// <summary>
        /// Turns each line into stock-available rows, diffs them against PreviousStockAvailable and
        /// writes the result. An empty Data list writes nothing.
        /// </summary>
        public async Task ReloadStockAvailable()
        {
            //edit Stock avaialble if there are any changes
            if (Data.Count == 0)
                return;

            var newStockAvailable = new List<StockAvailableModel>();
            foreach (var data in Data)
            {
                // True for Purchase and Damage, and for StockAdjustment lines with negative total
                // quantity. When true the quantity goes to Stock_out, otherwise to Stock_in.
                // Example: a Purchase line of 5 gives Stock_in 0, Stock_out 5.
                bool _isAdditions = _purchaseMode == PurchaseMode.Purchase || _purchaseMode == PurchaseMode.Damage
                     || (_purchaseMode == PurchaseMode.StockAdjustment && data.TotalQtyWithFree < 0);

                // Variant lines with batch splits give one row per positive variant quantity in
                // each slice, at that slice's location. The continue skips the other branches.
                if (data.itemVariant.Variants.Any() && data.InvDataMore.HasBatchSplits)
                {
                    //one stockavailable row per variant of each batch slice,
                    //at that slice's own location
                    foreach (var _slice in data.GetBatchSlices())
                    {
                        foreach (var bv in _slice.Batch.VariantQty.Where(v => v.Qty > 0))
                            newStockAvailable.Add(new StockAvailableModel()
                            {
                                Variant_id = PelbeVanItemHelper.ResolveInventoryVariantStockId(bv.Idx, null, false),
                                Stock_in = _isAdditions ? 0 : bv.Qty,
                                Stock_out = _isAdditions ? bv.Qty : 0,
                                UID = data.Item.uidx,
                                Batch_id = _slice.Batch.BatchNo,
                                Loc_id = string.IsNullOrEmpty(data.SliceLocationId(_slice)) ? "" : "LC_" + data.SliceLocationId(_slice),
                            });
                    }
                    continue;
                }

                if (data.itemVariant.Variants.Any())
                {
                    foreach (var variant in data.itemVariant.Variants)
                    {
                        // Multi-code variants give one row per code.
                        if (variant.MultiCode && variant.CodeList.Any())
                        {
                            foreach (var code in variant.CodeList)
                            {
                                // In the additions case each code row uses the variant quantity,
                                // or the line total when that is 0 or less; otherwise each code
                                // counts as 1.
                                double qty = _isAdditions ? (variant.Qty > 0 ? variant.Qty : data.TotalQtyWithFree) : 1;
                                newStockAvailable.Add(new StockAvailableModel()
                                {
                                    Variant_id = PelbeVanItemHelper.ResolveInventoryVariantStockId(variant.idx, code.Code, true),
                                    Stock_in = _isAdditions ? 0 : qty,
                                    Stock_out = _isAdditions ? qty : 0,
                                    UID = data.Item.uidx,
                                    Batch_id = data.InvDataMore.Batch.BatchNo,
                                    Loc_id = string.IsNullOrEmpty(data.InvDataMore.LocationId) ? "" : "LC_" + data.InvDataMore.LocationId,
                                });
                            }
                        }
                        else
                        {
                            // A single-code variant uses its own quantity, or the line total when
                            // that is 0 or less.
                            double qty = variant.Qty > 0 ? variant.Qty : data.TotalQtyWithFree;
                            newStockAvailable.Add(new StockAvailableModel()
                            {
                                Variant_id = PelbeVanItemHelper.ResolveInventoryVariantStockId(variant.idx, variant.Code, variant.MultiCode),
                                Stock_in = _isAdditions ? 0 : qty,
                                Stock_out = _isAdditions ? qty : 0,
                                UID = data.Item.uidx,
                                Batch_id = data.InvDataMore.Batch.BatchNo,
                                Loc_id = string.IsNullOrEmpty(data.InvDataMore.LocationId) ? "" : "LC_" + data.InvDataMore.LocationId,
                            });
                        }
                    }
                }
                else if (!string.IsNullOrWhiteSpace(data.InvDataMore.VCode) || data.InvDataMore.VIdx > 0)
                {
                    // Variant picked on the bill line itself (VIdx/VCode):
                    // treat the line as a single variant row.
                    double qty = data.TotalQtyWithFree;
                    // The stock id comes from the variant fields stored on the line itself.
                    string sid = PelbeVanItemHelper.ResolveInventoryVariantStockId(
                        data.InvDataMore.VIdx, data.InvDataMore.VCode, data.InvDataMore.MultiCode);
                    newStockAvailable.Add(new StockAvailableModel()
                    {
                        UID = data.Item.uidx,
                        Loc_id = string.IsNullOrEmpty(data.InvDataMore.LocationId) ? "" : "LC_" + data.InvDataMore.LocationId,
                        Stock_in = _isAdditions ? 0 : qty,
                        Stock_out = _isAdditions ? qty : 0,
                        Variant_id = sid,
                        Batch_id = data.InvDataMore.Batch.BatchNo,
                    });
                }
                else
                {
                    // edited batch stock available only for non variant
                    // One row per batch slice, each at that slice's own location.
                    foreach (var slice in data.GetBatchSlices())
                    {
                        // Stock_in is 0 when the line is stocked by Goods Receipt. Otherwise it is
                        // the slice quantity for Purchase and InterBranchPurchase, or for
                        // StockAdjustment when positive. Example: a StockAdjustment slice of +4
                        // gives Stock_in 4, Stock_out 0.
                        double fp = data.InvDataMore.StockByGrn ? 0
                            : (_purchaseMode == PurchaseMode.Purchase || _purchaseMode == PurchaseMode.InterBranchPurchase || (_purchaseMode == PurchaseMode.StockAdjustment && data.BatchSliceLeastQty(slice) > 0)) ? data.BatchSliceLeastQty(slice) : 0;
                        // Stock_out is the slice quantity for Purchase and Damage, and the negated
                        // quantity for negative StockAdjustment slices. Example: -3 gives
                        // Stock_out 3, Stock_in 0. A Purchase slice of 5 without StockByGrn gives
                        // 5 and 5.
                        double tp = _purchaseMode == PurchaseMode.Purchase || _purchaseMode == PurchaseMode.Damage ? data.BatchSliceLeastQty(slice)
                            : _purchaseMode == PurchaseMode.StockAdjustment ? data.BatchSliceLeastQty(slice) < 0 ? -data.BatchSliceLeastQty(slice) : 0 : 0;
                        newStockAvailable.Add(new StockAvailableModel()
                        {
                            UID = data.Item.uidx,
                            Loc_id = string.IsNullOrEmpty(data.SliceLocationId(slice)) ? "" : "LC_" + data.SliceLocationId(slice),
                            Stock_in = fp,
                            Stock_out = tp,
                            Variant_id = PelbeVanItemHelper.ResolveInventoryVariantStockId(data.InvDataMore.VIdx, data.InvDataMore.VCode, data.InvDataMore.MultiCode),
                            Batch_id = slice.Batch.BatchNo,
                        });
                    }
                }
            }
            // The comparison result replaces the new list before writing, so the write works from
            // the compared list rather than the raw rows.
            newStockAvailable = PelbeVanItemHelper.ComparePrevStockAvailable(PreviousStockAvailable, newStockAvailable);

            await PelbeVanItemHelper.UpdateStockAvailable(newStockAvailable);
        }

        /// <summary>
        /// Builds SQL that replaces this document's itemvariant rows: a DELETE by mode and the
        /// invId inside moredetails, then one row per item uid for lines that carry variants.
        /// </summary>
        public string VariantStockAdjSql(string invid, string mode)
        {
            // Per-item-uid rollups, so bill lines that share an item produce
            // ONE itemvariant row.
            var perVariantLineAdds = new Dictionary<string, List<PurchaseVariants>>();

            // Rows without an invId in their JSON compare as 'UNKNOWN'. The id is passed through
            // PelbeVanDb.MEs before it is embedded.
            string sql = $"DELETE FROM `itemvariant` WHERE `mode` = '{mode}' AND COALESCE(`moredetails`->>'$.invId', 'UNKNOWN') = '{PelbeVanDb.MEs(invid)}' ; ";
            List<string> values = new List<string>();
            foreach (var data in Data)
            {
                // Lines without variants add nothing here.
                if (data.itemVariant.Variants.Any())
                {
                    // PurchaseReturn: when a line carries a VIdx that resolves
                    // to a catalog variant but lacks the multi/single code
                    // flags, copy them from the catalog.
                    if (mode == "PurchaseReturn"
                        && data.InvDataMore.VIdx > 0
                        && !data.InvDataMore.MultiCode
                        && !data.InvDataMore.SingleCode)
                    {
                        // The flags are copied only when the catalog lookup finds a variant;
                        // otherwise the line keeps its flags.
                        var catalogVariant = PelbeVanItemHelper.FindCatalogVariant(
                            data.Item.uidx, data.InvDataMore.VIdx, data.InvDataMore.VCode);
                        if (catalogVariant != null)
                        {
                            data.InvDataMore.MultiCode = catalogVariant.MultiCode;
                            data.InvDataMore.SingleCode = catalogVariant.SingleCode;
                            // Mirror the catalog flags onto the matching
                            // itemVariant entries.
                            foreach (var v in data.itemVariant.Variants.Where(
                                v => v.idx == data.InvDataMore.VIdx))
                            {
                                v.MultiCode = catalogVariant.MultiCode;
                                v.SingleCode = catalogVariant.SingleCode;
                                // Add the bill line's barcode to an empty
                                // code list, keeping the variant's quantity.
                                if (v.MultiCode && !v.CodeList.Any()
                                    && !string.IsNullOrWhiteSpace(data.InvDataMore.VCode))
                                {
                                    // The quantity is read before AddCodeList and written back
                                    // afterwards, so the call cannot leave a different quantity.
                                    double _preservedQty = v.Qty;
                                    v.AddCodeList(new PurchaseVariants.VariantCode()
                                    {
                                        Code = data.InvDataMore.VCode,
                                    });
                                    v.Qty = _preservedQty;
                                }
                            }
                        }
                    }

                    // Collect this bill line under its item uid.
                    if (!perVariantLineAdds.ContainsKey(data.Item.uidx))
                        perVariantLineAdds[data.Item.uidx] = new List<PurchaseVariants>();

                    // One entry per bill line. Lines sharing an item uid end up in the same list,
                    // so they produce one row.
                    var bill = new PurchaseVariants()
                    {
                        Code = data.InvDataMore.VCode,
                        idx = data.InvDataMore.VIdx,
                        MultiCode = data.InvDataMore.MultiCode,
                        Name = data.InvDataMore.VName,
                        Price = ZendeRixHelper.ReverseCalc(data.SaleAmtPerUnit, data.SalesTaxCessInc),
                        Qty = mode == "PurchaseReturn" ? data.PurchaseQty * -1 : data.PurchaseQty,
                        SingleCode = data.InvDataMore.SingleCode,
                        Type = data.InvDataMore.VType
                    };

                    // Multi-code variants carry the line's barcode in CodeList.
                    if (data.InvDataMore.MultiCode && !string.IsNullOrWhiteSpace(data.InvDataMore.VCode))
                    {
                        // Only multi-code lines with a non-blank code get that code in their list.
                        bill.AddCodeList(new PurchaseVariants.VariantCode() { Code = data.InvDataMore.VCode });
                    }
                    if (mode == "PurchaseReturn") bill.Qty = data.PurchaseQty * -1;
                    perVariantLineAdds[data.Item.uidx].Add(bill);
                }
            }

            // One itemvariant row per item-uid, packed into JSON.
            foreach (var kvp in perVariantLineAdds)
            {
                string uid = kvp.Key;
                List<PurchaseVariants> effectiveLines = kvp.Value;
                // A fresh ItemVariant per uid holds copies of the collected entries, stamped with
                // invid.
                ItemVariant aggregator = new ItemVariant();
                // Ship copies, not the live objects.
                foreach (PurchaseVariants variants in effectiveLines)
                {
                    // Copies are added rather than the live objects.
                    aggregator.Variants?.Add(variants.ShallowCopy());
                }
                aggregator.invId = invid;
                var strInvVarient = PelbeVanDb.MEs(JsonConvert.SerializeObject(aggregator, ZendeRixHelper.JsonSettings));
                // The uid and the serialized JSON are passed through MEs before they go into the
                // VALUES tuple.
                values.Add($"('{mode}', '{PelbeVanDb.MEs(uid)}', '{strInvVarient}')");
            }
            // With no variant lines only the DELETE is returned.
            if (values.Count > 0)
            {
                sql += "INSERT INTO `itemvariant` ( `mode`, `refno`, `moredetails`) VALUES ";
                sql += string.Join(", ", values) + "; ";
            }
            return sql;

        }

        /// <summary>
        /// Builds SQL that replaces this document's batches rows: a DELETE by mode, table and
        /// ref_no, then one row per batch slice of every line.
        /// </summary>
        public string GenerateBatchSql(string inventoryID, string mode)
        {
            string rtnVal = $"DELETE FROM `batches` WHERE `mode` = '{mode}' AND `table_name` = 'inventory' AND `ref_no` = '{PelbeVanDb.MEs(inventoryID)}'; ";
            List<string> values = new List<string>();
            foreach (var data in Data)
            {
                bool _allowAdj = data.InvDataMore.HasBatchSplits;
                // One `batches` row per slice: just the main batch for an
                // ordinary line, or every batch split piece too.
                foreach (var _slice in data.GetBatchSlices())
                {
                    var batchDetails = _slice.Batch;
                    string strInvMore;

                    // A slice with no batch number, manufacture date or expiry date gets no row.
                    if (string.IsNullOrEmpty(batchDetails.BatchNo) && batchDetails.Mfg is null && batchDetails.Exp is null)
                        continue;

                    // An empty BatchId gets a new GUID, assigned on the slice's batch object
                    // itself.
                    batchDetails.BatchId = !string.IsNullOrEmpty(batchDetails.BatchId) ? batchDetails.BatchId : Guid.NewGuid().ToString();
                    //convert to string
                    var inventoryMore = data.InvDataMore;
                    // For split lines each row stores its own copy of the line details: the
                    // slice's batch, location id and name, an emptied VariantQty, Qty 0 and no
                    // splits. Ordinary lines store the line's details as they are.
                    if (_allowAdj)
                    {
                        inventoryMore = CloneEventHelper.DetachEvents(data.InvDataMore.ShallowCopy());
                        inventoryMore.Batch = batchDetails.ShallowCopy();
                        // Point this batch row at its own slice's location.
                        inventoryMore.LocationId = data.SliceLocationId(_slice);
                        inventoryMore.Location = data.SliceLocationName(_slice);
                        inventoryMore.Batch.VariantQty.Clear();
                        inventoryMore.Batch.Qty = 0;
                        inventoryMore.BatchSplits = new ObservableCollection<BatchDetails>();
                    }
                    // The moredetails JSON is passed through MEs before it is embedded.
                    strInvMore = PelbeVanDb.MEs(JsonConvert.SerializeObject(inventoryMore, ZendeRixHelper.JsonSettings));
                    // stockin is slice quantity times UoMConvert and stockout is '0'. Example: 3
                    // with UoMConvert 12 gives 36. Dates are written as yyyy-MM-dd, or empty when
                    // missing.
                    values.Add($"('{PelbeVanDb.MEs(batchDetails.BatchId)}'," +
                                $"'{PelbeVanDb.MEs(data.Item.uidx)}', '{PelbeVanDb.MEs(inventoryID)}', 'inventory', '{mode}', '{PelbeVanDb.MEs(batchDetails.BatchNo)}', " +
                                $"'{batchDetails.Exp?.ToString("yyyy-MM-dd") ?? ""}', " +
                                $"'{batchDetails.Mfg?.ToString("yyyy-MM-dd") ?? ""}', " +
                                $"'{_slice.Qty * data.UoMConvert}','0', " +
                                $"'{data.PurchaseWithoutTaxPerUnit}', '{data.SalesWithoutTaxPerUnit}', " +
                                $"'{data.PurchaseTax}', '{data.SalesTax}', '{strInvMore}' ) ");
                }
            }
            // When every slice was skipped, only the DELETE is returned.
            if (values.Count > 0)
            {
                rtnVal += "INSERT INTO `batches` (`batch_id`, `uid`, `ref_no`, `table_name`, `mode`, `batchno`, `exp`, `mfg`, `stockin`, `stockout`, `buyingprice`, `sellingprice`, `buyingTax`, `sellingTax`, `moredetails`) VALUES  ";
                rtnVal += string.Join(", ", values) + "; ";
            }
            return rtnVal;
        }
    }
}
