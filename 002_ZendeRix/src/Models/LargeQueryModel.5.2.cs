using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using ZendeRix.Helpers;
using ZendeRix.cs;
using ZendeRix.Models.Stocks;
using ZendeRix.Controller;
using ZendeRix.Lib;
using ZendeRix.Models.PrintOut;
using static ZendeRix.Models.LargeQueryModel;
using ZendeRix.Constants;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Posts customer sales. As in the other postings here, a positive opening is on the debit
        /// side. When an account id is given, nothing is posted.
        /// </summary>
        void SalesToTrailBal(DateTime _fromDate,DateTime _toDate,string AccId="")
        {
            if (string.IsNullOrEmpty(AccId))
            {
                var grps = tbSales.SalesData.Where(x => !string.IsNullOrEmpty(x.CosId)).GroupBy(x => x.CosId);
                foreach (var g in grps)
                {
                    TBSingle _acc = null;
                    // Customers with no entry in _tbIndex are skipped.
                    if (_tbIndex.TryGetValue(g.Key, out _acc))
                        foreach (var sales in g)
                        {
                            if (sales._date < _fromDate)
                            {
                                //+1 -1 for return
                                _acc.opening += (sales.GTotal * (sales.IsReturn ? -1 : 1));
                                continue;
                            }
                            // Entries after the end date are ignored.
                            if (sales._date <= _toDate)
                            {

                                if (!sales.IsReturn)
                                    _acc.Debit += sales.GTotal;
                                else
                                    _acc.Credit += sales.GTotal;

                            }
                        }
                }
            }
        }

        /// <summary>
        /// When an account id is given, nothing is posted. Only purchase, inter-branch, opening
        /// stock and return invoices that have a supplier count, grouped by supplier and mode.
        /// </summary>
        void PurchaseToTrialBal(DateTime _fromDate, DateTime _toDate, string AccId = "")
        {
            if (string.IsNullOrEmpty(AccId))//purchases
            {
                var grps = tbPurchases.PurchaseData.Where(x => (!string.IsNullOrEmpty(x.SupplierId) &&
                (x.InvType == PurchaseMode.Purchase || x.InvType == PurchaseMode.InterBranchPurchase || x.InvType == PurchaseMode.OpeningStock || x.InvType == PurchaseMode.Return))).GroupBy(x => new
                {
                    x.SupplierId,
                    x.InvType
                });

                foreach (var g in grps)
                {
                    TBSingle _acc = null;

                    if (_tbIndex.TryGetValue(g.Key.SupplierId, out _acc))
                        foreach (var pur in g)
                        {
                            // Opening-stock invoices post their taxable value on the debit side.
                            // Every other mode posts its grand total on the credit side.
                            if (pur.InvType == PurchaseMode.OpeningStock && pur._date < _fromDate)
                            {
                                _acc.opening += pur.Taxable;
                                continue;
                            }

                            if (pur._date < _fromDate)
                            {
                                _acc.opening -= pur.GTotal;
                                continue;
                            }
                            if (pur._date <= _toDate)
                            {
                                _acc.Debit += pur.InvType == PurchaseMode.OpeningStock ? pur.Taxable : 0;
                                _acc.Credit += pur.InvType != PurchaseMode.OpeningStock ? pur.GTotal : 0;
                            }
                        }
                }
            }
        }

        void ExpenseToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            foreach (var bonus in tbExpense.ExpenseData)
            {
                TBSingle _acc;
                // A null account id is looked up as an empty key. Either side may be missing and
                // the other side still posts.
                _tbIndex.TryGetValue(bonus.FromAcc ?? "", out _acc);

                TBSingle t;
                _tbIndex.TryGetValue(bonus.ToAcc ?? "", out t);

                // The source account is debited and the destination credited.
                if (bonus._date < _fromDate)
                {
                    if (_acc != null)
                        _acc.opening += bonus.Amt;
                    if (t != null)
                        t.opening -= bonus.Amt;

                    continue;
                }
                if (bonus._date <= _toDate)
                {
                    if (_acc != null)
                        _acc.Debit += bonus.Amt;
                    if (t != null)
                        t.Credit += bonus.Amt;
                }
            }
        }

        void TransactionToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            foreach (var tranx in tbTranx.TranxData)
            {
                // Forecast cheques are left out unless IncludeForecast is set.
                if (!IncludeForecast)
                {
                    var _chqStatus = tranx.moredetails?.CheqStatus;
                    if (ChequeStatusRules.IsForecast(_chqStatus))
                        continue;

                }

                //Wallet
                if (!string.Equals(tranx.ccc, "Wallet", StringComparison.OrdinalIgnoreCase))
                {

                    // Reached only for non-wallet transactions, with "Wallet" matched ignoring
                    // case.
                    TBSingle _acc;
                    _tbIndex.TryGetValue(tranx.FromAcc ?? "", out _acc);

                    TBSingle t;
                    _tbIndex.TryGetValue(tranx.ToAcc ?? "", out t);

                    // This is the reverse of expenses: the source account is credited and the
                    // destination debited.
                    if (tranx._date < _fromDate)
                    {
                        if (_acc != null)
                            _acc.opening -= tranx.Amt;
                        if (t != null)
                            t.opening += tranx.Amt;
                        continue;
                    }

                    if (tranx._date <= _toDate)
                    {
                        if (_acc != null)
                            _acc.Credit += tranx.Amt;
                        if (t != null)
                            t.Debit += tranx.Amt;
                    }
                }
            }
        }

        void JournalToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            foreach (var jj in tbJournal.JournalData)
            {
                TBSingle _acc;
                if (_tbIndex.TryGetValue(jj.Acc ?? "", out _acc))
                {
                    // Journal amounts are signed. Before the start date they add as they stand. In
                    // the period a negative amount is credited as its magnitude, e.g. -250 credits
                    // 250.
                    if (jj._date < _fromDate)
                    {
                        _acc.opening += jj.Amt;
                        continue;
                    }

                    if (jj._date <= _toDate)
                    {
                        if (jj.Amt < 0)
                        {
                            _acc.Credit += (jj.Amt * -1);
                        }
                        else
                        {
                            _acc.Debit += jj.Amt;
                        }
                    }
                }            
            }
            
        }

        void StockTransferToTrialBal(DateTime _fromDate, DateTime _toDate)
        {
      
                // Every transfer is posted here, done or not, grouped by location.
                foreach (var st in tbStockTransfer.StockTransferData.Where(x => (!string.IsNullOrEmpty(x.Loc_id))).GroupBy(x => x.Loc_id))
            {
                TBSingle tran = null;
                if (_tbIndex.TryGetValue(st.Key, out tran))
                    foreach (var data in st)
                    {
                        // The value of a transfer is the sum of its lines' buying totals.
                        double total = data.Data.Sum(x => x.BPriceTotal);

                        if (data._date < _fromDate)
                        {
                            // Stock in lowers the location's opening and is credited in the
                            // period. Stock out raises it and is debited.
                            tran.opening -= total * (data.IsStockIn ? 1 : -1);
                            continue;
                        }

                        if (data._date <= _toDate)
                        {
                            if (!data.IsStockIn)
                            {
                                tran.Debit += total;
                            }
                            else
                            {
                                tran.Credit += total;
                            }
                        }
                    }
            }
            
        }


        /// <summary>
        /// Builds opening, in-period and closing stock per item at moving average cost, from
        /// purchases, sales, production and transfers.
        /// </summary>
        void LoadStockVirtualAccounts(DateTime _fromDate, DateTime _toDate)
        {
            List<StockSingle> _stock = new List<StockSingle>();

            foreach (var purchase in tbPurchases.PurchaseData.SelectMany(x => x.PurchaseItems))
            {
                double _qty = 0;
                double _outQty = 0;
                bool _isReturn = false;

                if (purchase.Mode == PurchaseMode.Purchase ||
                    purchase.Mode == PurchaseMode.InterBranchPurchase ||
                    purchase.Mode == PurchaseMode.OpeningStock ||
                    (purchase.Mode == PurchaseMode.StockAdjustment && purchase.Qty > 0))
                {
                    // Quantities are in base units, e.g. 2 packs of 12 plus 1 free single give 25.
                    _qty = (purchase.Qty * purchase.UOMConvertMain) + (purchase.Free * purchase.UOMConvertFree);
                }

                if (purchase.Mode == PurchaseMode.Return || purchase.Mode == PurchaseMode.Damage ||
                    (purchase.Mode == PurchaseMode.StockAdjustment && purchase.Qty < 0))
                {
                    // Negation turns a stored negative adjustment quantity into a positive
                    // outflow. Every outflow here is flagged as a return, so it is costed at the
                    // average and kept out of the period figures.
                    _outQty = ((purchase.Qty * purchase.UOMConvertMain) + (purchase.Free * purchase.UOMConvertFree))*-1 ;
                    _isReturn = true;
                }

                // Only returns and purchase-type modes carry value. Adjustments and damage move
                // quantity at zero value.
                _stock.Add(new StockSingle
                {
                    _date = purchase._date,
                    UID = purchase.UID,
                    BuyingTotal = purchase.Mode == PurchaseMode.Return ? (purchase.Taxable * -1) :
                    purchase.Mode == PurchaseMode.InterBranchPurchase ||
                    purchase.Mode == PurchaseMode.Purchase ||
                    purchase.Mode == PurchaseMode.OpeningStock  ? purchase.Taxable : 0,
                    StockIn = _qty,
                    StockOut = _outQty,
                    IsReturn=_isReturn
                });
            }

            foreach (var sales in tbSales.SalesData.SelectMany(x => x.SalesItems))
            {
                // Service, rental, subscription and package lines have no stock of their own; only
                // their ingredients move.
                var _t1 = ItemsTypeHelper.IsServiceType(sales.salesitems_more.porc) || sales.salesitems_more.porc == ItemsType.Rental || sales.salesitems_more.porc == ItemsType.Subscription || sales.salesitems_more.porc == ItemsType.package;

                if (sales.salesitems_more.InStock.Any())
                {
                    foreach (var inStock in sales.salesitems_more.InStock)
                    {
                        _stock.Add(new StockSingle
                        {
                            _date = sales._date,
                            UID = inStock.ingredient_id ?? "",
                            SellingTotal = sales.IsReturn ? 0 : inStock.Cost * inStock.ingredient_qty,
                            StockIn = sales.IsReturn ? ((sales.Qty * sales.Bundle) * inStock.ingredient_qty) * -1 : 0,
                            StockOut = !sales.IsReturn ? (sales.Qty * sales.Bundle) * inStock.ingredient_qty : 0,
                        });
                    }
                    if (_t1)
                        continue;

                    // This row and the one added below move the same quantity in opposite
                    // directions. The item's own quantity nets to zero and only its ingredients
                    // change.
                    _stock.Add(new StockSingle
                    {
                        _date = sales._date,
                        UID = sales.UID,
                        SellingTotal = sales.Taxable,
                        StockIn = !sales.IsReturn ? sales.Qty * sales.Bundle : 0,
                        StockOut = sales.IsReturn ? sales.Qty * sales.Bundle * -1 : 0,
                    });
                }

                if (!_t1)
                    _stock.Add(new StockSingle
                    {
                        _date = sales._date,
                        UID = sales.UID,
                        SellingTotal = sales.Taxable,
                        StockIn = sales.IsReturn ? sales.Qty * sales.Bundle * -1 : 0,
                        StockOut = !sales.IsReturn ? sales.Qty * sales.Bundle : 0,
                        IsReturn = sales.IsReturn
                    });
            }
            foreach (var production in tbProduction.ProductionData)
            {
                _stock.Add(new StockSingle
                {
                    _date = production._date,
                    UID = production.UID,
                    BuyingTotal = production.BuyingTotal,
                    StockIn = production.Qty
                });

                foreach (var prepro in production.Data)
                {
                    // Inputs are consumed per unit produced, e.g. 0.5 per unit for 10 units gives
                    // 5.
                    _stock.Add(new StockSingle
                    {
                        _date = production._date,
                        UID = prepro.uid,
                        SellingTotal = prepro.bp * prepro.qty * production.Qty,
                        StockOut = prepro.qty * production.Qty
                    });
                }
            }
            // Only completed transfers move stock quantities.
            foreach (var stockT in tbStockTransfer.StockTransferData.Where(x => x.Done).SelectMany(x => x.Data))
            {
                _stock.Add(new StockSingle
                {
                    _date = stockT._date,
                    UID = stockT.UID,
                    BuyingTotal = stockT.BPriceTotal,
                    StockIn = stockT.IsStockIn ? stockT.Qty : 0,
                    StockOut = !stockT.IsStockIn ? stockT.Qty : 0
                });
            }

            // Cleared first so a rebuild does not append to earlier results.
            TrialBalStockOpening.Clear();
            TrialBalStockInBetween.Clear();
            TrialBalStockClosing.Clear();

            Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)> openingStock = new Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)>();
            Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)> inBetweenStock = new Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)>();
            Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)> closingStock = new Dictionary<string, (double StockQty, double BuyingTotal, double AverageBuyingCost)>();

            // (1) produce opening stock
            var sOrdered = _stock.Where(x => x._date <= _toDate).OrderBy(x => x._date).ToList();
            foreach (var s in sOrdered)
            {

                (double StockQty, double BuyingTotal, double AverageBuyingCost) t;

                // closingStock holds the running state per item, and each movement updates it in
                // date order.
                if (!closingStock.TryGetValue(s.UID, out t))
                    t = (0, 0, 0);

                bool _isBemoreMonthEnd = s._date < _fromDate;
                bool _isInsideMonthEnd = s._date >= _fromDate && s._date <= _toDate;

                if (s.StockIn != 0)
                {
                    double _curOldStock = t.StockQty;
                    t.StockQty += s.StockIn;

                    if (!s.IsReturn)
                    {
                        // When stock was below zero, the whole resulting quantity is revalued at
                        // the incoming unit cost. E.g. with -5 on hand and 10 bought for 100, 5
                        // remain at 10 each for a total of 50. A result of zero or less carries no
                        // value.
                        if (_curOldStock < 0)
                        {
                            // A negative inflow has no unit cost of its own, so the current
                            // average is kept.
                            double _avCost = s.StockIn > 0 ? s.BuyingTotal / s.StockIn : t.AverageBuyingCost;
                            t.BuyingTotal = t.StockQty > 0 ? (t.StockQty * _avCost) : 0;
                            t.AverageBuyingCost = t.StockQty != 0 ? t.BuyingTotal / t.StockQty : _avCost;
                        }
                        else
                        {
                            t.BuyingTotal += s.BuyingTotal;
                            t.AverageBuyingCost = t.StockQty != 0 ? t.BuyingTotal / t.StockQty : 0;
                        }

                        if (_isInsideMonthEnd)
                        {

                            if (!inBetweenStock.ContainsKey(s.UID))
                            {
                                inBetweenStock[s.UID] = (0, 0, 0);
                            }
                            var _tmp = inBetweenStock[s.UID];
                            inBetweenStock[s.UID] = (_tmp.StockQty + s.StockIn, _tmp.BuyingTotal + s.BuyingTotal, _tmp.AverageBuyingCost);
                        }
                    }
                    else
                    {
                        // Return-flagged inflows are valued at the current average rather than
                        // their own buying total, and never count as period purchases.
                        t.BuyingTotal += (s.StockIn * t.AverageBuyingCost);

                        if (t.StockQty != 0)
                            t.AverageBuyingCost = t.BuyingTotal / t.StockQty;
                    }
                }

                if (s.StockOut != 0)
                {
                    // The outflow is costed at the average before the quantity drops.
                    double _bp = s.StockOut * t.AverageBuyingCost;

                    t.StockQty -= s.StockOut;

                    if (!s.IsReturn)
                    {
                        // Once stock reaches zero or below, the value resets to zero and the last
                        // average stays for later outflows.
                        if (t.StockQty > 0)
                        {
                            t.BuyingTotal -= _bp;
                            t.AverageBuyingCost = t.StockQty != 0 ? t.BuyingTotal / t.StockQty : 0;
                        }
                        else
                            t.BuyingTotal = 0;

                        if (_isInsideMonthEnd)
                        {
                            if (!inBetweenStock.ContainsKey(s.UID))
                            {
                                inBetweenStock[s.UID] = (0, 0, 0);
                            }
                            var _tmp = inBetweenStock[s.UID];
                            // Item3 here accumulates the quantity sold or consumed in the period,
                            // not a cost. Only non-return outflows are counted.
                            inBetweenStock[s.UID] = (_tmp.StockQty, _tmp.BuyingTotal, _tmp.AverageBuyingCost + s.StockOut);
                        }
                    }
                    else
                    {
                        // Return-flagged outflows reduce value even past zero and are left out of
                        // the period figures.
                        t.BuyingTotal -= _bp;
                        if (t.StockQty != 0)
                            t.AverageBuyingCost = t.BuyingTotal / t.StockQty;
                    }
                }

                // This is overwritten on each earlier movement, so it ends with the state after
                // the last movement before the start date.
                if (_isBemoreMonthEnd)
                {
                    openingStock[s.UID] = (t.StockQty, t.BuyingTotal, t.AverageBuyingCost);
                }

                // Every movement leaves an entry, even one with no quantity, so items with only
                // zero rows still appear in the closing list.
                closingStock[s.UID] = (t.StockQty, t.BuyingTotal, t.AverageBuyingCost);
            }

            foreach (var bs in openingStock)
            {
                TrialBalStockOpening.Add(new StockSingle
                {
                    UID = bs.Key,
                    StockOpening = bs.Value.Item1,
                    BuyingTotal = bs.Value.Item2,
                    AverageBuyingCost = bs.Value.Item3,
                    _date = _fromDate,
                    descri="Opening stock based on moving average"
                });
            }

            foreach (var ib in inBetweenStock)
            {
                // Item1 is the period's quantity in and Item3 its quantity out. A negative total
                // on either side moves to the other, so both reported figures are zero or more.
                double _qtyIn = ib.Value.Item1 >= 0 ? ib.Value.Item1 : 0;
                double _qtyOut = ib.Value.Item3 >= 0 ? ib.Value.Item3 : 0;
                if (ib.Value.Item1 < 0) _qtyOut += ib.Value.Item1 * -1;
                if (ib.Value.Item3 < 0) _qtyIn += ib.Value.Item3 * -1;

                // This is the unit cost of period inflows, e.g. 10 units costing 120 give 12. It
                // is zero when nothing came in.
                double _totalValue = _qtyIn != 0 ? ib.Value.Item2 / _qtyIn : 0;


                TrialBalStockInBetween.Add(new StockSingle
                {
                    UID = ib.Key,
                    StockIn = _qtyIn,
                    StockOut = _qtyOut,
                    BuyingTotal = ib.Value.Item2,
                    AverageBuyingCost = _totalValue,
                    _date = _toDate,
                    descri="In-between movement"
                });
            }

            foreach (var cs in closingStock)
            {
                // A positive closing quantity is reported as StockIn and a negative one as
                // StockOut, as a magnitude.
                double _qtyIn = cs.Value.Item1 > 0 ? cs.Value.Item1 : 0;
                double _qtyOut = cs.Value.Item1 < 0 ? cs.Value.Item1 * -1 : 0;

                TrialBalStockClosing.Add(new StockSingle
                {
                    UID = cs.Key,
                    StockOpening = 0,
                    StockIn = _qtyIn,
                    StockOut = _qtyOut,
                    BuyingTotal = cs.Value.Item2,
                    AverageBuyingCost = cs.Value.Item3,
                    _date = _toDate,
                    descri="Closing stock based on moving average"
                });
            }
        }
    }
}
