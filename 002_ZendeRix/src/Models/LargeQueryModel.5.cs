/*
 * Builds per-item stock movement histories for a date range from the sales, purchase,
 * goods-receipt, production and stock-transfer ledgers, and supplies label and payment-tag helpers
 * for invoice rows. ArrangeStock clears the shared _stockList, seeds it with UID-only rows, then
 * appends opening, in and out rows from each ledger, skipping anything dated after _toDate.
 * Finally it groups all rows by UID into the matching item's TempStockView. The payment helpers
 * work together: IsInvoicePaymentMethodCcc relies on SalesPaymentLabel, and
 * BuildOrderAdvanceLinkTo relies on IsOrderAdvanceTransaction.
 */
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using ZendeRix.Constants;
using ZendeRix.Models.Sealed;
using System.ComponentModel;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.LargeQueryModel;
using static ZendeRix.Models.LargeQueryModel.TBPurchaseList.TBPurchaseInvoice;
using static ZendeRix.Models.LargeQueryModel.TBSalesList;
using static ZendeRix.Models.LargeQueryModel.TBStockTransferList.TBStockTransfer;
using static ZendeRix.Models.PartyModel;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        #region Stock
        /// <summary>
        /// A row dated before _fromDate counts only toward StockOpening, as a signed quantity. A
        /// row dated from _fromDate through _toDate counts toward StockIn or StockOut.
        /// </summary>
        void ArrangeStock(DateTime _fromDate, DateTime _toDate, string _uid)
        {
            // Each call rebuilds the list from scratch, so rows left from an earlier call are
            // never counted twice.
            _stockList.Clear();

            // An empty UID seeds a row for every top-level item, meaning one that is neither a
            // child nor a variant. A non-empty UID seeds only that item. Seed rows carry just a
            // UID, so a seeded item still gets a group when it has no movements.
            if (string.IsNullOrEmpty(_uid))
            {
                // Get all items
                var _itemOnly = ItemsModel._itemList.ItemList.Where(x => x.moredetails.isChild == false && x.moredetails.isVariant == false).ToList();
                _stockList.AddRange(_itemOnly.Select(x => new StockSingle { UID = x.uidx }));
            }
            else
            {
                _stockList.Add(new StockSingle { UID = _uid });
            }

            // The lambda returns true on every path, so All visits each line like a foreach; its
            // bool result is not used.
            var _salesOnly = tbSales.StockLines.All(x =>
            {

                // Sales
                if (x._date > _toDate)
                {
                    return true; // Next iteration
                }

                // Qty is scaled by Bundle, so Qty 2 with Bundle 6 gives 12 units: StockOpening -12
                // before _fromDate, otherwise StockOut 12. IsReturn changes only the label here.
                StockSingle _salesSingle = new StockSingle
                {
                    UID = x.UID,
                    _date = x._date,
                    descri = x.IsReturn ? "Sales Return" : "Sales",
                    StockOpening = x._date < _fromDate ? x.Qty * x.Bundle * -1 : 0,
                    StockOut = x._date >= _fromDate ? x.Qty * x.Bundle : 0,
                };

                _stockList.Add(_salesSingle);

                var _inStock = x.InStock;

                // A sales line carrying InStock ingredients also yields a production row for the
                // sold item and one consumption row per ingredient.
                if (_inStock != null && _inStock.Count > 0)
                {
                    // The opening +Qty*Bundle cancels the sale's opening -Qty*Bundle. In range, a
                    // non-return puts -(Qty*Bundle) into StockOut, which offsets the sale's
                    // StockOut when summed: 12 + (-12) = 0. A return instead adds Qty*Bundle to
                    // StockIn.
                    var _productionSingle = new StockSingle
                    {
                        UID = x.UID,
                        _date = x._date,
                        descri = x.IsReturn ? "Production on Sales Return" : "Production on Sales",
                        StockOpening = x._date < _fromDate ? x.Qty * x.Bundle : 0,
                        StockIn = x._date >= _fromDate ? x.IsReturn ? x.Qty * x.Bundle : 0 : 0,
                        StockOut = x._date >= _fromDate ? x.IsReturn ? 0 : x.Qty * x.Bundle * -1 : 0
                    };

                   _stockList.Add(_productionSingle);


                    // Ingredient use is Qty times ingredient_qty, without Bundle. For example, Qty
                    // 2 with ingredient_qty 0.5 consumes 1 unit of the ingredient.
                    _stockList.AddRange(x.InStock.Select(y => new StockSingle
                        {
                            UID = y.ingredient_id,
                            _date = x._date,
                            descri = x.IsReturn ? "Ingredients/materials used in Sales Return production" : "Ingredients/materials used in Sales production",
                            StockOpening = x._date < _fromDate ? x.Qty * y.ingredient_qty * -1 : 0,                          
                            StockIn = 0,
                            StockOut = x._date >= _fromDate ? x.Qty * y.ingredient_qty : 0,
                        }));

                }

                return true; // Not terminating the loop
            });

            // Lines from all purchase invoices are flattened. Lines flagged StockByGrn are skipped
            // here, so their quantity enters only through _grnStockLines below.
            var _purchaseOnly = tbPurchases.PurchaseData.SelectMany(x => x.Data).All(x =>
            {
                // Purchase
                if (x._date > _toDate || x.StockByGrn == true)
                {
                    return true; // Next iteration
                }

                // Purchase, InterBranchPurchase and OpeningStock go to StockIn. Return and Damage
                // go to StockOut as -Qty. A StockAdjustment goes to StockIn when positive and to
                // StockOut with its sign flipped when negative, so -3 becomes StockOut 3.
                // StockOpening takes the raw Qty for every mode.
                _stockList.Add(new StockSingle
                {
                    UID = x.UID,
                    _date = x._date,
                    descri = x.Mode.ToString(),
                    StockOpening = x._date < _fromDate ? x.Qty : 0,
                    StockIn = x._date >= _fromDate ? x.Mode == PurchaseMode.Purchase || x.Mode == PurchaseMode.InterBranchPurchase || x.Mode == PurchaseMode.OpeningStock ? x.Qty : x.Mode == PurchaseMode.StockAdjustment && x.Qty > 0 ? x.Qty : 0 : 0,
                    StockOut = x._date >= _fromDate ? x.Mode == PurchaseMode.Return || x.Mode == PurchaseMode.Damage ? x.Qty * -1 : x.Mode == PurchaseMode.StockAdjustment && x.Qty < 0 ? x.Qty * -1 : 0 : 0,
                    Loc = x.Loc,
                    Loc_id = x.Loc_id,
                });

                return true; // Not terminating the loop

            });

            var _locations = ItemsModel._locationList.locations;
            foreach (var grnLine in _grnStockLines)
            {
                if (grnLine.Date > _toDate)
                    continue;

                // The location id gets an "LC_" prefix when it lacks one, so "7" becomes "LC_7".
                // An id that already starts with "LC_" is kept as it is.
                var locId = string.IsNullOrEmpty(grnLine.LocId)
                    ? ""
                    : (grnLine.LocId.StartsWith("LC_") ? grnLine.LocId : "LC_" + grnLine.LocId);
                string locationName;
                if (!string.IsNullOrEmpty(locId))
                {
                    // The display name comes from the location list. It falls back to the id
                    // itself when the list is null or holds no match.
                    locationName = _locations?.FirstOrDefault(l => l.LocId == locId)?.Location ?? locId;
                }
                else
                {
                    locationName = "Main Stock";
                }

                _stockList.Add(new StockSingle
                {
                    UID = grnLine.UID,
                    _date = grnLine.Date,
                    descri = "Goods Receipt (" + grnLine.InvNo + ")",
                    StockOpening = grnLine.Date < _fromDate ? grnLine.Qty : 0,
                    StockIn = grnLine.Date >= _fromDate ? grnLine.Qty : 0,
                    StockOut = 0,
                    Loc = locationName,
                    Loc_id = locId
                });
            }

            // Production
            var _productionOnly = tbProduction.ProductionData.All(x =>
            {
                // The same cut-off as the other ledgers applies: production after _toDate is
                // ignored entirely.
                if (x._date > _toDate)
                {
                    return true; // Next iteration
                }

                // The produced item gains Qty, in opening or in range. BuyingTotal is carried as
                // its AverageBuyingCost.
                StockSingle _productionSingle = new StockSingle
                {
                    UID = x.UID,
                    _date = x._date,
                    descri = "Production",
                    AverageBuyingCost = x.BuyingTotal == 0 ? 0 : x.BuyingTotal,
                    StockOpening = x._date < _fromDate ? x.Qty : 0,
                    StockIn = x._date >= _fromDate ? x.Qty : 0,
                    StockOut = 0,
                };

                _stockList.Add(_productionSingle);

                // Each ingredient row consumes the produced Qty times the ingredient's per-unit
                // qty, dated on the production record.
                _stockList.AddRange(x.Data.Select(y => new StockSingle
                {
                    UID = y.uid,
                    _date = x._date,
                    descri = "Ingredients/materials used in Production",
                    StockOpening = x._date < _fromDate ? x.Qty * y.qty * -1 : 0,
                    StockIn = 0,
                    StockOut = x._date >= _fromDate ? x.Qty * y.qty : 0,
                }));

                return true; // Not terminating the loop

            });

            // StockTransfer - Local Transfer
            var _localTransfers = tbStockTransfer.StockTransferData.Where(x => x.IsLocalTransfer == true)
                .SelectMany(x => x.Data).All(x =>
            {

                if (x._date > _toDate)
                {
                    return true; // Next iteration
                }

                // The total transfer value is bp times Qty. It is recorded as AverageBuyingCost
                // only on incoming rows; outgoing rows get 0.
                var _BP = x.bp * x.Qty == 0 ? 0 : x.bp * x.Qty;

                // Stock Transfer - Local Transfer
                _stockList.Add(new StockSingle
                {
                    UID = x.UID,
                    _date = x._date,
                    descri = x.IsStockIn == true ? "Received from " + x.location : "Transfered to " + x.location,
                    AverageBuyingCost = x.IsStockIn == true ? _BP : 0,
                    Loc_id = x.loc_id,
                    Loc = x.location,
                    StockOpening = x._date < _fromDate ? x.IsStockIn == true ? x.Qty : x.Qty * -1 : 0,
                    StockIn = x._date >= _fromDate ? x.IsStockIn == true ? x.Qty : 0 : 0,
                    StockOut = x._date >= _fromDate ? x.IsStockIn == true ? 0 : x.Qty : 0,
                });

                return true; // Not terminating the loop

            });

            // StockTransfer - Main Branch Transfer
            var _transfers = tbStockTransfer.StockTransferData.Where(x => x.IsLocalTransfer == false)
               .SelectMany(x => x.Data).All(x =>
            {

                // Main-branch transfers get the same quantity logic as local ones. Their Loc_id is
                // fixed to "Main Stock" and Loc is empty, instead of the transfer's own location.
                if (x._date > _toDate)
                {
                    return true; // Next iteration
                }

                var _BP = x.bp * x.Qty == 0 ? 0 : x.bp * x.Qty;

                // Stock Transfer - Main Branch Transfer
                _stockList.Add(new StockSingle
                {
                    UID = x.UID,
                    _date = x._date,
                    descri = x.IsStockIn == true ? "Received from " + x.location : "Transfered to " + x.location,
                    AverageBuyingCost = x.IsStockIn == true ? _BP : 0,
                    Loc_id = "Main Stock",
                    Loc = "",
                    StockOpening = x._date < _fromDate ? x.IsStockIn == true ? x.Qty : x.Qty * -1 : 0,
                    StockIn = x._date >= _fromDate ? x.IsStockIn == true ? x.Qty : 0 : 0,
                    StockOut = x._date >= _fromDate ? x.IsStockIn == true ? 0 : x.Qty : 0,
                });

                return true; // Not terminating the loop

            });



            // Rows are grouped by UID, groups with an empty UID are dropped, and groups are
            // ordered by UID. Within a group, GroupBy keeps insertion order, so a history lists
            // the seed row first, then rows by ledger in the order added above, not by date. A UID
            // with no matching item is discarded.
            _stockList.GroupBy(a=>a.UID).Where(x=>!string.IsNullOrEmpty(x.Key)).OrderBy(x => x.Key).All(x =>
            {

                var _item = ItemsModel._itemList.ItemList?.FirstOrDefault(y => y.uidx == x.Key);

                if (_item != null)
                {
                    // The history is replaced on each call rather than merged. An item with no
                    // rows this time keeps whatever TempStockView it held before.
                    _item.TempStockView.UID = x.Key;
                    _item.TempStockView.history = x.ToList();
                }

                return true;
            });
   
        }

  

        #endregion

        /// <summary>
        /// For example, invoice number "S12" gives "Return (S12)" when isReturn is true and
        /// "Invoice (S12)" otherwise.
        /// </summary>
        private static string SalesInvoiceDetailsLabel(bool isReturn, string invoiceNo)
        {
            return isReturn ? "Return (" + invoiceNo + ")" : "Invoice (" + invoiceNo + ")";
        }

        /// <summary>Normalized invoice row tag for UI: Due, Wallet, Cash, … or "" when unknown (e.g. Order/Estimate on order ledger).</summary>
        private static string SalesPaymentLabel(string ccc)
        {
            // Null or blank input gives "". "Due" and "Credit" both map to "Due", ignoring case.
            if (string.IsNullOrWhiteSpace(ccc)) return "";
            if (string.Equals(ccc, "Due", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "Credit", StringComparison.OrdinalIgnoreCase))
                return "Due";
            if (string.Equals(ccc, "Wallet", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "Cash", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ccc, "Card", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "UPI", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ccc, "Cheque", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "E-Transfer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ccc, "Deposit", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "Deposite", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ccc, "Bank", StringComparison.OrdinalIgnoreCase) || string.Equals(ccc, "Part", StringComparison.OrdinalIgnoreCase))
                return ccc;
            return "";
        }

        /// <summary>True when the CCC tag is a known payment method.</summary>
        private static bool IsInvoicePaymentMethodCcc(string ccc)
        {
            // A tag counts as a payment method exactly when SalesPaymentLabel returns a non-empty
            // label. That means "Credit" and "Due" count too.
            return !string.IsNullOrEmpty(SalesPaymentLabel(ccc));
        }

        private static bool IsOrderAdvanceTransaction(string transactionType)
        {
            // Both "Order" and "orders" match, ignoring case; any other value, including null,
            // does not.
            return string.Equals(transactionType, "Order", StringComparison.OrdinalIgnoreCase)
                || string.Equals(transactionType, "orders", StringComparison.OrdinalIgnoreCase);
        }

        private static TBLinkTo BuildOrderAdvanceLinkTo(TBTranxList.TBTranxEntry x)
        {
            // It returns null unless RefNo is non-blank and Details marks an order-advance
            // transaction.
            if (string.IsNullOrWhiteSpace(x.RefNo) || !IsOrderAdvanceTransaction(x.Details)) return null;

            var mode = (x.PelbevanRef ?? "").Trim();
            // A blank PelbevanRef, or "orders", defaults to "SalesOrder".
            if (string.IsNullOrEmpty(mode) || string.Equals(mode, "orders", StringComparison.OrdinalIgnoreCase))
                mode = "SalesOrder";

            // "Estimate" and "BookEst" link to the "estimate" table, and every other mode links to
            // "orders". For example, PelbevanRef "BookEst" gives Mode "BookEst" with Table
            // "estimate", and a blank PelbevanRef gives Mode "SalesOrder" with Table "orders".
            bool isEstimate = string.Equals(mode, "Estimate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "BookEst", StringComparison.OrdinalIgnoreCase);

            return new TBLinkTo { Ref = x.RefNo, Mode = mode, Table = isEstimate ? "estimate" : "orders" };
        }

        /// <summary>
        /// Expand invoice ledger CCC tags using <see cref="AccTransMoreDetails.Mode"/> where the posting is a
        /// generic "Bank" row (e.g. UPI / Card / Cheque).
        /// </summary>
        private static string FormatInvoicePaymentDisplayName(string ccc, AccTransMoreDetails more)
        {
            // A null tag gives "", while a whitespace-only tag is returned unchanged.
            if (string.IsNullOrWhiteSpace(ccc)) return ccc ?? "";

            var mode = more?.Mode?.Trim() ?? "";
            // The spelling "Deposite" is normalised before the mode is shown.
            if (string.Equals(mode, "Deposite", StringComparison.OrdinalIgnoreCase))
                mode = "Deposit";

            // Only a "Bank" tag with a distinct mode is expanded. For example, ccc "Bank" with
            // Mode "UPI" gives "Bank · UPI", while an empty mode or a mode of "Bank" leaves just
            // "Bank".
            if (string.Equals(ccc, "Bank", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(mode) &&
                !string.Equals(mode, "Bank", StringComparison.OrdinalIgnoreCase))
                return "Bank · " + mode;

            return ccc;
        }
    }
}
