using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using RestSharp;
using Newtonsoft.Json;
using NewtonJsonConvert = Newtonsoft.Json.JsonConvert;
using System.Text.Json;
using ZendeRix.cs;
using ZendeRix.cs.Crm;
using ZendeRix.cs.ets;
using ZendeRix.cs.IndentSystem;
using ZendeRix.cs.Integrations;
using ZendeRix.cs.Integrations.Pelbevan;
using ZendeRix.cs.Migration;
using ZendeRix.cs.moment;
using ZendeRix.cs.multiOutlet;
using ZendeRix.cs.PMIS2.Audit;
using ZendeRix.cs.PMIS3.DapModels;
using ZendeRix.cs.PMIS3.Models;
using ZendeRix.cs.PMIS3.Services;
using ZendeRix.cs.PMIS4;
using ZendeRix.cs.PMIS4.Models;
using ZendeRix.cs.pms.shopi;
using ZendeRix.cs.ReportingQuery;
using ZendeRix.cs.ReportQuery;
using ZendeRix.cs.sms;
using ZendeRix.cs.Sms;
using ZendeRix.cs.subsystems;
using ZendeRix.cs.Subsystems.Marketing;
using ZendeRix.cs.thermal;
using ZendeRix.cs.TPlus;
using ZendeRix.cs.TQMSv3;
using ZendeRix.cs.ups;
using ZendeRix.Models.Comb;
using ZendeRix.Models.ets;
using ZendeRix.Models.Sealed.ExtraJson;
using ZendeRix.Models.Sealed.TQMSv3.NetmedsSCP;
using static ZendeRix.Models.LargeQueryModel;
using static ZendeRix.Models.Sealed.CRMProcessor;


namespace ZendeRix.Models
{
    public partial class LargeQueryModel
    {
        /// <summary>
        /// Builds the indirect income group of profit &amp; loss.
        /// </summary>
        private void ProfitLossIndirectIncome(Constants.ProfitLossType profitLossType)
        {
            PLIndirectIncome.Clear();
            if (GrossProfit != 0)
            {
                PLIndirectIncome.Add(new TBSingle()
                {
                    AccID = "",
                    Name = GrossProfitOrLossTitle,
                    opening = 0,
                    Debit = GrossProfitOrLossValue > 0 ? GrossProfitOrLossValue : 0,
                    Credit = GrossProfitOrLossValue < 0 ? GrossProfitOrLossValue * -1 : 0,
                });
            }
            if (profitLossType == Constants.ProfitLossType.Regular)
            {
                PLIndirectIncome.AddRange(WholeTrialBal.Where(x => x.gid == 12 && x.opening != 0)
                .Select(x => new TBSingle()
                        {
                            AccID = x.AccID,
                            MainGroupID = x.MainGroupID,
                            Name = x.Name,
                            _date = x._date,
                            SubGroupID = x.SubGroupID,
                            opening = x.opening
                        }).ToList());
            }

            else if (profitLossType == Constants.ProfitLossType.DebitCreditOnly)
            {
                PLIndirectIncome.AddRange(WholeTrialBal.Where(x => x.gid == 12 && (x.Debit != 0 || x.Credit != 0))
                    .Select(x => new TBSingle()
                    {
                        AccID = x.AccID,
                        MainGroupID = x.MainGroupID,
                        Name = x.Name,
                        _date = x._date,
                        SubGroupID = x.SubGroupID,
                        Debit = x.Debit,
                        Credit = x.Credit
                    }).ToList());
            }
        }


        private void SalesToTrailBal(DateTime _fromDate, DateTime _toDate, string AccId = "")
        {
            if (string.IsNullOrEmpty(AccId))
            {
                var grouping = tbSales.AllInvoices
                    .Where(x => !string.IsNullOrEmpty(x.CosId))
                    .GroupBy(x => x.CosId);

                foreach (var grp in grouping)
                {
                    if (!_tbIndex.TryGetValue(grp.Key, out TBSingle acc)) continue;

                    foreach (var inv in grp)
                    {
                        if (inv._date < _fromDate)
                        {
                            acc.opening += inv.GTotal * (inv.IsReturn ? -1 : 1);
                        }
                        else if (inv._date <= _toDate)
                        {
                            if (inv.IsReturn) acc.Credit += inv.GTotal;
                            else acc.Debit += inv.GTotal;
                        }
                    }
                }
            }
        }



        private void PurchaseToTrialBal(DateTime _fromDate, DateTime _toDate, string AccId = "")
        {
            if(string.IsNullOrEmpty(AccId))
            {
                var grouping = tbPurchases.PurchaseData
                    .Where(x => !string.IsNullOrEmpty(x.SupplierId)
                        && (x.InvType == Constants.PurchaseMode.Purchase
                         || x.InvType == Constants.PurchaseMode.InterBranchPurchase
                         || x.InvType == Constants.PurchaseMode.OpeningStock
                         || x.InvType == Constants.PurchaseMode.Return))
                    .GroupBy(x => new { x.SupplierId, x.InvType });

                foreach (var grp in grouping)
                {
                    if (!_tbIndex.TryGetValue(grp.Key.SupplierId, out TBSingle acc)) continue;

                    foreach (var inv in grp)
                    {
                        if (inv.InvType == Constants.PurchaseMode.OpeningStock && inv._date < _fromDate)
                        {
                            acc.opening += inv.Taxable;
                        }
                        else if (inv._date < _fromDate)
                        {
                            acc.opening -= inv.GTotal;
                        }
                        else if (inv._date <= _toDate)
                        {
                            acc.Debit += inv.InvType == Constants.PurchaseMode.OpeningStock ? inv.Taxable : 0;
                            acc.Credit += inv.InvType != Constants.PurchaseMode.OpeningStock ? inv.GTotal : 0;
                        }
                    }
                }
            }

        }

        private TBSingle LedgerOrSuspense(string accId)
        {
            if (string.IsNullOrEmpty(accId)) return null;
            if (_tbIndex.TryGetValue(accId, out TBSingle st)) return st;

            // A per-rate GST/VAT account (e.g. "OP18.0") that has no balance for
            // the period — or an input-tax account with no purchases at all — is
            // genuine and should join the trial balance. It must not be funnelled
            // into Suspense.
            if (accId.Length > 2 && (accId.StartsWith("OP", StringComparison.Ordinal) || accId.StartsWith("IP", StringComparison.Ordinal)) &&
                accId.IndexOfAny("0123456789".ToCharArray()) > 2)
                return GetOrCreateVirtualTaxAccount(accId);

            if (!_tbIndex.TryGetValue("Suspense_999", out TBSingle suspense))
            {
                suspense = new TBSingle
                {
                    AccID = "Suspense_999",
                    Name = "Suspense (postings to unknown accounts)",
                    MainGroupID = "8",  // Current Liabilities - not income/expense, keeps BS totals consistent
                    SubGroupID = "61",
                    MainHead = "Current Liabilities"
                };
                WholeTrialBal.Add(suspense);
                _tbIndex["Suspense_999"] = suspense;
            }
            return suspense;
        }

        /// <summary>
        /// Looks up a synthetic per-rate tax account, creating it on demand
        /// under subgroup 52 of "Current Liabilities".
        /// </summary>
        private TBSingle GetOrCreateVirtualTaxAccount(string accId, string name = null)
        {
            if (!_tbIndex.TryGetValue(accId, out TBSingle tax))
            {
                tax = new TBSingle
                {
                    AccID = accId,
                    Name = !string.IsNullOrEmpty(name) ? name : AccountsModel.VirtualTaxAccountNameFromId(accId),
                    MainGroupID = "8",
                    SubGroupID = "52",
                    MainHead = "Current Liabilities",
                    opening = 0,
                    Debit = 0,
                    Credit = 0
                };
                WholeTrialBal.Add(tax);
                _tbIndex[accId] = tax;
            }
            return tax;
        }

        /// <summary>
        /// Places each exchange gain/loss account (subgroup 167) by its net
        /// balance: a credit balance puts it under "Expenses (Indirect)" (12),
        /// anything else under "Exchange gain/loss" (15).
        /// </summary>
        private void PlaceExchangeGainLoss(bool periodOnly)
        {
            foreach (var acc in WholeTrialBal)
            {
                if (acc.SubGroupID != "167") continue;

                // Only accounts under Exchange gain/loss (15) or Expenses (Indirect) (12) are moved.
                if (acc.MainGroupID != "15" && acc.MainGroupID != "12") continue;

                double net = periodOnly && (acc.Debit != 0 || acc.Credit != 0)
                    ? acc.Debit - acc.Credit
                    : acc.opening + acc.Debit - acc.Credit;
                acc.MainGroupID = net < -0.004 ? "12" : "15";
            }
        }

        /// <summary>
        /// "(TO 400.00 X 4.00)" — the line printed under a foreign-currency account.
        /// Empty for single-currency accounts.
        /// </summary>
        internal static string ForeignAmountNote(double amt, AccTransMoreDetails more)
        {
            if (more == null || more.ConvertRate == 1 || more.ConvertRate <= 0 || string.IsNullOrWhiteSpace(more.ConvertTo)) return "";
            int round = Math.Clamp(more.ConvertRound, 0, 6);
            double foreign = Math.Round(amt * more.ConvertRate, round);
            double applied = foreign != 0 ? amt / foreign : (1 / more.ConvertRate);
            return $" ({more.ConvertTo} {string.Format("{0:N" + round + "}", foreign)} x {applied:0.00##})";
        }
        private void ExpenseToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            // Input tax goes to per-rate IP accounts keyed by the expense's tax rate.
            // Under Tax Free, posting happens gross with no tax accounts.
            string taxType = (PelbevanPref._govRules?.TaxType ?? "GST").ToUpper();
            bool taxFree = taxType == "TAX FREE";

            void PostInputTax(TBExpenseList.TBExpenseEntry exp, double taxAmt)
            {
                if (taxAmt <= 0) return;
                if (taxType == "GST")
                {
                    if (exp.IsInterState)
                    {
                        var igstAcc = GetOrCreateVirtualTaxAccount("IPIGST" + exp.Tax.ToString(), $"Input IGST of {exp.Tax}%");
                        if (exp._date < _fromDate) igstAcc.opening += taxAmt;
                        else if (exp._date <= _toDate) igstAcc.Debit += taxAmt;
                    }
                    else
                    {
                        double half = exp.Tax / 2;
                        double cgst = Math.Round(taxAmt / 2, 2);
                        double sgst = taxAmt - cgst;
                        var cgstAcc = GetOrCreateVirtualTaxAccount("IPCGST" + half.ToString(), $"Input CGST of {half}%");
                        var sgstAcc = GetOrCreateVirtualTaxAccount("IPSGST" + half.ToString(), $"Input SGST of {half}%");
                        if (exp._date < _fromDate) { cgstAcc.opening += cgst; sgstAcc.opening += sgst; }
                        else if (exp._date <= _toDate) { cgstAcc.Debit += cgst; sgstAcc.Debit += sgst; }
                    }
                }
                else if (taxType == "VAT")
                {
                    var vatAcc = GetOrCreateVirtualTaxAccount("IPVAT" + exp.Tax.ToString(), $"Input VAT of {exp.Tax}%");
                    if (exp._date < _fromDate) vatAcc.opening += taxAmt;
                    else if (exp._date <= _toDate) vatAcc.Debit += taxAmt;
                }
            }

            foreach (var exp in tbExpense.ExpenseData)
            {
                var accDb = LedgerOrSuspense(exp.FromAcc);
                var accCr = LedgerOrSuspense(exp.ToAcc);

                if (exp.IsCreditNote || exp.IsSchemaCreditNote)
                {
                    double recd = taxFree ? exp.Amt : exp.TaxableAmt;
                    double taxAmt = taxFree ? 0.0 : exp.TaxAmt;

                    double gTotal = exp.Amt;
                    if (exp._date < _fromDate)
                    {
                        if(accCr != null)
                            accCr.opening += recd;
                        if (accDb != null)
                            accDb.opening -= gTotal;

                    }
                    else if (exp._date <= _toDate)
                    {
                        if (accCr != null)
                            accCr.Debit += recd;
                        if (accDb != null)
                            accDb.Credit += gTotal;

                    }

                    PostInputTax(exp, taxAmt);
                    continue;
                }

                double tax = taxFree ? 0.0 : exp.TaxAmt;
                double tAmt = tax > 0 ? exp.TaxableAmt : exp.Amt;

                if (exp._date < _fromDate)
                {
                    if (accDb != null) accDb.opening += tAmt;
                    if (accCr != null) accCr.opening -= exp.Amt;
                }
                else if (exp._date <= _toDate)
                {
                    if (accDb != null) accDb.Debit += tAmt;
                    if (accCr != null) accCr.Credit += exp.Amt;
                }

                PostInputTax(exp, tax);
            }
        }


        private void TransactionToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            foreach (var rec in tbTranx.TranxData)
            {
                if (!IncludeForecast && ChequeStatusRules.IsForecast(rec.moredetails?.CheqStatus)) continue;

                if (string.Equals(rec.ccc, "Wallet", StringComparison.OrdinalIgnoreCase)) continue;

                bool isReturnInvoice = string.Equals(rec.Details, "ReturnInvoice", StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(rec.PelbevanRef, "ReturnInvoice", StringComparison.OrdinalIgnoreCase);

                var accFrom = LedgerOrSuspense(rec.FromAcc);

                TBSingle accTo = null;
                if (!isReturnInvoice || (rec.ToAcc != "0" && !string.IsNullOrEmpty(rec.ToAcc) && rec.ToAcc != rec.FromAcc))
                {
                    if (rec.ToAcc != rec.FromAcc)
                        accTo = LedgerOrSuspense(rec.ToAcc);
                }

                // A forward opening contra counts as opening even though its date is inside the
                // report period: its effect must be carried forward from the FY start.
                bool targetOpening = string.Equals(rec.PelbevanRef, "OBContra", StringComparison.OrdinalIgnoreCase) && IsOpeningOn(rec._date, _fromDate);

                if (rec._date < _fromDate | targetOpening)
                {
                    if (accFrom != null) accFrom.opening -= rec.Amt;
                    if (accTo != null) accTo.opening += rec.Amt;
                }
                else if (rec._date <= _toDate)
                {
                    if (accFrom != null) accFrom.Credit += rec.Amt;
                    if (accTo != null) accTo.Debit += rec.Amt;
                }
            }
        }



        private void JournalToTrialBal(DateTime _fromDate, DateTime _toDate, string accId = "")
        {
            foreach (var rec in tbJournal.JournalData)
            {
                var acc = LedgerOrSuspense(rec.Acc);
                if (acc == null) continue;

                if (rec._date < _fromDate)
                {
                    acc.opening += rec.Amt;
                }
                else if (rec._date <= _toDate)
                {
                    if (rec.Amt < 0) acc.Credit += rec.Amt*-1;
                    else acc.Debit += rec.Amt;
                }
            }
        }

        private void StockTransferToTrialBal(DateTime _fromDate, DateTime _toDate)
        {
            var grouping = tbStockTransfer.StockTransferData
                .Where(x => !string.IsNullOrEmpty(x.Loc_id))
                .GroupBy(x => x.Loc_id);

            foreach (var grp in grouping)
            {
                if (!_tbIndex.TryGetValue(grp.Key, out TBSingle acc)) continue;

                foreach (var inv in grp)
                {
                    double totalVal = inv.Data.Sum(x => x.bp * x.Qty);

                    if (inv._date < _fromDate)
                    {
                        acc.opening -= totalVal * (inv.IsStockIn ? 1 : -1);
                    }
                    else if (inv._date <= _toDate)
                    {
                        if (!inv.IsStockIn) acc.Debit += totalVal;
                        else acc.Credit += totalVal;
                    }
                }
            }
        }


        private void LoadStockVirtualAccounts(DateTime _fromDate, DateTime _toDate)
        {
            static decimal D(double v) => ZendeRix.cs.StockValuationEngine.ToDec(v);
            bool taxFree = IsTaxFree;
            var moves = new List<StockMove>();
            bool outlet = _outletStock != null;
            var locs = new List<string>();

            foreach (var pl in (_outletStock?.Purchases ?? tbPurchases).PurchaseData.SelectMany(x => x.Data))
            {
                double buyQty = 0, cnQty = 0;
                bool toAverage = false;
                bool isCreditIn = pl.Mode == Constants.PurchaseMode.StockAdjustment && pl.Qty > 0;
                if (pl.Mode == Constants.PurchaseMode.Purchase || pl.Mode == Constants.PurchaseMode.InterBranchPurchase
                    || pl.Mode == Constants.PurchaseMode.OpeningStock || isCreditIn)
                {
                    buyQty = (pl.Qty * pl.UOMConvertMain) + (pl.Free * pl.UOMConvertFree);
                }

                if (pl.Mode == Constants.PurchaseMode.Return || pl.Mode == Constants.PurchaseMode.Damage
                    || (pl.Mode == Constants.PurchaseMode.StockAdjustment && pl.Qty < 0))
                {
                    cnQty = ((pl.Qty * pl.UOMConvertMain) + (pl.Free * pl.UOMConvertFree)) * -1;
                    toAverage = true;
                }

                double buyValue = pl.Mode == Constants.PurchaseMode.Return
                    ? (taxFree ? pl.GTotal : pl.Taxable) * -1
                    : (pl.Mode == Constants.PurchaseMode.InterBranchPurchase || pl.Mode == Constants.PurchaseMode.Purchase
                    ? (taxFree ? pl.GTotal : pl.Taxable)
                    : (pl.Mode == Constants.PurchaseMode.OpeningStock ? pl.Taxable : 0));

                var mv = new StockMove(pl._date, pl.UID, pl.Mode switch
                {
                    Constants.PurchaseMode.OpeningStock => StockMoveKind.OpeningStock,
                    Constants.PurchaseMode.InterBranchPurchase => StockMoveKind.InterBranchPurchase,
                    Constants.PurchaseMode.Return => StockMoveKind.PurchaseReturn,
                    Constants.PurchaseMode.Damage => StockLossType.IsAbnormal(pl.LossType) ? StockMoveKind.SpoilageLoss : StockMoveKind.DamageWriteOff,
                    Constants.PurchaseMode.StockAdjustment => isCreditIn ? StockMoveKind.AdjustmentIn : pl.LossType == "FixedAsset" ? StockMoveKind.FixedAssetRecognition : StockMoveKind.AdjustmentOut,
                    _ => StockMoveKind.Purchase
                }, InValue: D(buyValue), QtyIn: D(buyQty), QtyOut: D(cnQty), AtAverage: toAverage | isCreditIn);
                moves.Add(outlet ? mv with { LocKey = LocKeyOf(pl.Loc_id) } : mv);
            }

            foreach (var sl in (_outletStock?.Sales ?? tbSales).StockLines)
            {
                bool stockLess = sl.IsNonStock;
                if (sl.InStock != null && sl.InStock.Count > 0)
                {
                    foreach (var ig in sl.InStock)
                    {
                        var mv = new StockMove(sl._date, ig.ingredient_id ?? "", StockMoveKind.Ingredient,
                            QtyIn: D(sl.IsReturn ? (sl.Qty * sl.Bundle * ig.ingredient_qty * -1) : 0),
                            QtyOut: D(!sl.IsReturn ? (sl.Qty * sl.Bundle * ig.ingredient_qty) : 0));
                        moves.Add(outlet ? mv with { LocKey = string.IsNullOrEmpty(ig.LocationId) ? sl.LocKey : LocKeyOf(ig.LocationId) } : mv);
                    }
                    if (stockLess) continue;// a stockless prepared item moves only its ingredients
                    var stock = new StockMove(sl._date, sl.UID, sl.IsReturn ? StockMoveKind.SalesReturn : StockMoveKind.Sale,
                        QtyIn: D(!sl.IsReturn ? (sl.Qty * sl.Bundle) : 0),
                        QtyOut: D(sl.IsReturn ? (sl.Qty * sl.Bundle * -1) : 0));
                    moves.Add(outlet ? stock with { LocKey = sl.LocKey } : stock);
                }
                if (!stockLess)
                {
                    var mv = new StockMove(sl._date, sl.UID, sl.IsReturn ? StockMoveKind.SalesReturn : StockMoveKind.Sale,
                        QtyIn: D(sl.IsReturn ? (sl.Qty * sl.Bundle * -1) : 0),
                        QtyOut: D(!sl.IsReturn ? (sl.Qty * sl.Bundle) : 0), AtAverage: sl.IsReturn);  // returns rejoin at movingavg
                    moves.Add(outlet ? mv with { LocKey = sl.LocKey } : mv);
                }
            }

            foreach (var pr in (_outletStock?.Production ?? tbProduction).ProductionData)
            {
                var made = new StockMove(pr._date, pr.UID, StockMoveKind.ProductionOut, InValue: D(pr.BuyingTotal), QtyIn: D(pr.Qty));
                moves.Add(outlet ? made with { LocKey = null } : made);
                foreach (var comp in pr.Data)
                {
                    var used = new StockMove(pr._date, comp.uid, StockMoveKind.ProductionConsumption, QtyOut: D(comp.qty * pr.Qty));
                    moves.Add(outlet ? used with { LocKey = null } : used);

                }
            }

            // Transfers move stock out at the sender and in at the receiver;
            // local transfers are left out.
            if (_outletStock != null)
            {
                foreach (var tr in _outletStock.Transfers.Where(x => !x.Local))
                {
                    moves.Add((new StockMove(tr.Date, tr.Uid,
                        tr.In ? StockMoveKind.TransferIn : StockMoveKind.TransferOut,
                        InValue: D(ZendeRix.cs.ZendeRixHelper.TaxCalc(tr.Qty * tr.Bp, tr.Tax,true)),
                        QtyIn: D(tr.In ? tr.Qty : 0), QtyOut: D(!tr.In ? tr.Qty : 0))) with {LocKey = tr.ThisKey});
                }
            }
            else
            {
                foreach (var ts in tbStockTransfer.StockTransferData.Where(x => !x.IsLocalTransfer).SelectMany(x => x.Data))
                {
                    moves.Add(new StockMove(ts._date, ts.UID, ts.IsStockIn ? StockMoveKind.TransferIn : StockMoveKind.TransferOut,
                        InValue: D(ts.BPriceTotal),
                        QtyIn: D(ts.IsStockIn ? ts.Qty : 0), QtyOut: D(!ts.IsStockIn ? ts.Qty : 0)));
                }
            }

            var result = ZendeRix.cs.StockValuationEngine.Run(moves, _fromDate, _toDate);
            StockValuation = result;

            if (_outletStock != null)
            {
                BuildOutletStock(_outletStock, result, moves, locs, _fromDate, _toDate);
                return;
            }
            _outletKindShare = null;
            InterOutletTransfers.Clear();

            // Opening = positions at FromDate; interim = the ranged flow; closing = positions at ToDate (moving average).
            TrialBalStockOpening.Clear();
            foreach (var kv in result.Opening)
                TrialBalStockOpening.Add(new StockSingle
                {
                    UID = kv.Key, StockOpening = (double)kv.Value.Qty,
                    BuyingTotal = (double)kv.Value.Value, AverageBuyingCost = (double)kv.Value.AvgCost,
                    _date = _fromDate, descri = "Opening stock based on moving average"
                });

            TrialBalStockInBetween.Clear();
            foreach (var kv in result.InBetween)
            {
                double inQty = (double)kv.Value.InQty, outQty = (double)kv.Value.OutQty, inVal = (double)kv.Value.InValue;
                // if pure inflow is negative, swap recipients.
                double ip = inQty >= 0 ? inQty : 0, op = outQty >= 0 ? outQty : 0;
                if (inQty < 0) op += inQty * -1;
                if (outQty < 0) ip += outQty * -1;
                double avg = ip != 0 ? inVal / ip : 0;
                TrialBalStockInBetween.Add(new StockSingle
                {
                    UID = kv.Key, StockIn = ip, StockOut = op, BuyingTotal = inVal, AverageBuyingCost = avg,
                    _date = _toDate, descri = "In-between movement"
                });
            }

            TrialBalStockClosing.Clear();
            foreach (var kv in result.Closing)
            {
                double cq = (double)kv.Value.Qty;
                TrialBalStockClosing.Add(new StockSingle
                {
                    UID = kv.Key, StockOpening = 0, StockIn = cq > 0 ? cq : 0, StockOut = cq < 0 ? cq * -1 : 0,
                    BuyingTotal = (double)kv.Value.Value, AverageBuyingCost = (double)kv.Value.AvgCost,
                    _date = _toDate, descri = "Closing stock based on moving average"
                });
            }
        }

    }
}
