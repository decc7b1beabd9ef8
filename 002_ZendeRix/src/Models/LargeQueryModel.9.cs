using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel : INotifyPropertyChanged
    {
        // ── Outlet stock movement data, queried in parallel ──
        private async Task<bool> LoadOutletStockAsync(DateTime toDate)
        {
            // A consolidated report has no outlet scope, so the outlet data is cleared to null to
            // mark company mode, and the load counts as a success.
            if (PelbeVanBranchScope.ReportIsConsolidated) { _outletStock = null; return true; }   // Any branch: company mode
            var d = new OutletStockData();

            // The union adds an empty key beside every location key, so the scope filter can also
            // admit the empty key and not only real locations.
            var locs = "SELECT z.`k` FROM (SELECT '' AS `k` UNION ALL SELECT CONCAT('LC_', `id`) FROM `location`) z WHERE 1=1 " + PelbeVanBranchScope.ReportStockLocAnd("z.`k`");
            await foreach (var k in PelbeVanDb.MySQLStreamAsync(locs, r => PelbeVanDb.SafeStr(r, "k")).ConfigureAwait(false)) d.Keys.Add(k ?? "");
            // Known gets every location key with no branch filter, while Keys above holds only the
            // keys in the report's scope.
            await foreach (var k in PelbeVanDb.MySQLStreamAsync("SELECT CONCAT('LC_', `id`) AS `k` FROM `location`", r => PelbeVanDb.SafeStr(r, "k")).ConfigureAwait(false)) d.Known.Add(k ?? "");

            // All five loads run at once. If any returns false, the method returns before the
            // assignment, so _outletStock keeps whatever it held before.
            if ((await Task.WhenAll(
                    d.Sales.LoadDetailedData(toDate),
                    d.Purchases.LoadDetailedData(toDate),
                    d.Production.LoadData(toDate),
                    d.OutletProduction.LoadData(toDate, null, null, OutletScope.StockLocations),
                    LoadTransferRowsAsync(d.Transfers, toDate)
                ).ConfigureAwait(false)).Any(x => !x))
                return false;

            _outletStock = d;
            return true;
        }

        // Raw transfer rows for the outlet filter; applied in BuildOutletStock
        private static async Task<bool> LoadTransferRowsAsync(List<TransferRow> rows, DateTime toDate)
        {
            rows.Clear();
            // Quantity is converted to base units by the UoM.Conv factor in moredetails. It falls
            // back to 1 when the JSON is invalid or Conv is blank, so 3 cases with Conv 12 become
            // 36. bp and tx default to 0.
            var query = "SELECT `transferdate`, `uid`, (`quantity` * CASE WHEN JSON_VALID(`moredetails`) THEN COALESCE(NULLIF(`moredetails`->>'$.UoM.Conv',''), 1) ELSE 1 END) AS `quantity`, `inout`, `loc_id`, " +
                        "COALESCE(" + TransferThisEndSql + ", '') AS `ThisLoc`, COALESCE(`moredetails`->>'$.bp',0) AS 'bp', COALESCE(`moredetails`->>'$.tx',0) AS 'tx' " +
                        $"FROM `stocktransfer` WHERE `status` != 'Disabled' AND `transferdate` <= '{toDate:yyyy-MM-dd}'";
            var local = LocalTransferLocIds();
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(query, r => new TransferRow
            {
                Date = r.GetDateTime(0),
                Uid = PelbeVanDb.SafeStr(r, "uid"),
                Qty = PelbeVanDb.SafeDbl(r, "quantity"),
                In = r.GetBoolean(3),
                Loc = PelbeVanDb.SafeInt(r, "loc_id"),
                ThisKey = r.GetString(4),
                RowBp = ParseCost(r.GetString(5)),
                RowTax = ParseTax(r.GetString(6))
            }).ConfigureAwait(false)) rows.Add(r);
            // An empty row list is still a success.
            return true;
        }

        // Assemble the outlet's stock figures: opening and closing at this outlet's locations at the company
        // moving average, with kind shares to split the company's movements by kind
        private void BuildOutletStock(OutletStockData d, StockValuationResult valuation, List<StockMove> moves,
            List<string> locs, DateTime _fromDate, DateTime _toDate)
        {
            // Values a quantity at the company average, value × qty ÷ company qty: company 100
            // units worth 500, outlet 20 units gives 100. A zero company quantity gives 0 instead
            // of dividing by zero.
            decimal Share(decimal qty, StockPosition company) =>
                company.Qty == 0m ? 0m : company.Value * qty / company.Qty;

            var openQty = new Dictionary<string, decimal>(StringComparer.Ordinal);    // at the outlet, before the period
            var closeQty = new Dictionary<string, decimal>(StringComparer.Ordinal);    // at the outlet, at the period's end
            var kindQty = new Dictionary<(string, StockMoveKind), decimal>();          // at the outlet, in the period, by kind

            void Count(DateTime date, string uid, StockMoveKind kind, decimal qtyIn, decimal qtyOut)
            {
                // Anything after the period end is left out of every total, including closing.
                if (date > _toDate) return;
                uid ??= "";
                var delta = qtyIn - qtyOut;
                // Before the period, only the net goes to opening. Inside it, the kind total takes
                // the gross in plus out, so an in of 5 and an out of 5 count as 10, not 0.
                if (date < _fromDate)
                    openQty[uid] = openQty.GetValueOrDefault(uid) + delta;
                else
                    kindQty[(uid, kind)] = kindQty.GetValueOrDefault((uid, kind)) + Math.Abs(qtyIn) + Math.Abs(qtyOut);
                // Closing takes every net delta up to the period end, so it is opening plus the
                // period's net.
                closeQty[uid] = closeQty.GetValueOrDefault(uid) + delta;
            }

            // moves and locs are read by the same index, so locs needs at least as many entries as
            // moves.
            for (int i = 0; i < moves.Count; i++)
                if (d.Ours(locs[i]))
                    Count(moves[i].Date, moves[i].Uid, moves[i].Kind, moves[i].QtyIn, moves[i].QtyOut);

            // Production: the finished good coming in, the ingredients going out, quantity times yield
            foreach (var prod in d.OutletProduction.ProductionData)
            {
                // The finished good counts as stock in under ProductionOut. Each ingredient's
                // per-unit qty is multiplied by the batch size: 0.2 per unit × 50 units takes 10
                // out.
                Count(prod._date, prod.UID, StockMoveKind.ProductionOut, StockValuationEngine.ToDec(prod.Qty), 0m);
                foreach (var m in prod.Data)
                    Count(prod._date, m.uid, StockMoveKind.ProductionConsumption, 0m, StockValuationEngine.ToDec(m.qty * prod.Qty));
            }

            // Transfers to or from another outlet: they vanish from the company total, so here they are a
            // movement at this outlet at the source's cost. Both ends here: they cancel inside the outlet.
            InterOutletTransfers.Clear();
            foreach (var t in d.Transfers.Where(x => x.Local))
            {
                bool thisIsOurs = d.Ours(t.ThisKey), otherIsOurs = d.Ours(t.OtherKey);
                // A transfer with both ends at this outlet, or neither, is skipped. Only one that
                // crosses the outlet boundary moves stock here.
                if (thisIsOurs == otherIsOurs || t.Date > _toDate) continue;

                // When only the other end is ours, the row's direction is read from the other
                // side, so it flips.
                bool received = thisIsOurs ? t.In : !t.In;
                var qty = StockValuationEngine.ToDec(t.Qty);
                Count(t.Date, t.Uid, received ? StockMoveKind.TransferIn : StockMoveKind.TransferOut,
                    received ? qty : 0m, received ? 0m : qty);

                // The row's own cost is used when it is positive. Otherwise the company closing
                // average is used, and 0 when the product has none.
                double cost0 = t.Bp > 0 ? t.Bp : (double)(valuation.Closing.TryGetValue(t.Uid ?? "", out var c0) ? c0.AvgCost : 0m);
                InterOutletTransfers.Add((t.Date, t.Qty * cost0, received));
            }

            // Kind shares: what share of each company kind's flow belonged to this outlet
            _outletKindShare = new Dictionary<(string, StockMoveKind), decimal>();
            foreach (var (key, kindFlow) in valuation.PeriodByKind)
            {
                decimal kindTotal = Math.Abs(kindFlow.QtyIn) + Math.Abs(kindFlow.QtyOut);
                decimal ours = kindQty.GetValueOrDefault(key);
                // The share is capped at 1. Kinds with no flow here get no entry, so StockNetOut
                // scales them by 0.
                if (kindTotal != 0 && ours != 0) _outletKindShare[key] = Math.Min(1m, ours / kindTotal);
            }

            TrialBalStockOpening.Clear();
            TrialBalStockInBetween.Clear();
            TrialBalStockClosing.Clear();

            // Opening for sales, closing for the balance sheet; both at the outlet, valued with the company
            // moving average (the same figure a company-wide run would have given for these products)
            foreach (var (UID, qty) in openQty)
            {
                valuation.Opening.TryGetValue(UID, out var p);
                TrialBalStockOpening.Add(new StockSingle

                {
                    UID = UID, StockOpening = (double)qty, BuyingTotal = (double)Share(qty, p), AverageBuyingCost = (double)p.AvgCost,
                    _date = _fromDate, descri = "Opening stock at the outlet's locations, company moving average"
                });
            }
            foreach (var (UID, qty) in closeQty)
            {
                valuation.Closing.TryGetValue(UID, out var p);
                // A negative closing quantity is shown as StockOut instead of a negative StockIn.
                double q = (double)qty;
                TrialBalStockClosing.Add(new StockSingle
                {
                    UID = UID, StockOpening = 0, StockIn = q > 0 ? q : 0, StockOut = q < 0 ? -q : 0,
                    BuyingTotal = (double)Share(qty, p), AverageBuyingCost = (double)p.AvgCost, _date = _toDate,
                    descri = "Closing stock at the outlet's locations, company moving average"
                });
            }
        }

        // Net movement in the period for one kind at the outlet (outlet's share of the company's)
        private double StockNetOut(StockValuationResult v, params StockMoveKind[] kinds)
        {
            // Without kind shares, the company's net figure is used unscaled.
            if (_outletKindShare is null) return (double)v.NetOut(kinds);
            return (double)v.PeriodByKind.Where(x => kinds.Contains(x.Key.Item2))
                .Sum(x => x.Value.NetOut * _outletKindShare.GetValueOrDefault(x.Key));
        }

        // ── Stock memo: the adjustment lines posted to the trial balance straight off the moves ──
        public double StockMemoShortage => StockAdjustmentLines.GetValueOrDefault("Shortage");
        public double StockMemoDamage => StockAdjustmentLines.GetValueOrDefault("Damage");
        public double StockMemoGain => StockAdjustmentLines.GetValueOrDefault("Gain");
        /// <summary>
        /// Half a cent is the noise threshold. Abnormal loss is not part of this test.
        /// </summary>
        public bool HasStockMemo => Math.Abs(StockMemoShortage) + Math.Abs(StockMemoDamage) + Math.Abs(StockMemoGain) > 0.005;

        // The memo figures and their account postings: adjustment lines by account rule, losses into a line of their own
        private void ApplyStockAdjustmentLines()
        {
            // Cleared before the null check, so with no valuation every memo figure reads 0.
            StockAdjustmentLines.Clear();
            var v = StockValuation;
            if (v is null) return;
            var rules = PelbevanPref._orgRules?.InventoryAccounting ?? new InventoryAccountingRules();

            // Each kind's net movement out at cost; a gain is the negative of its net out
            double shortage = StockNetOut(v, StockMoveKind.AdjustmentOut);
            double damage = StockNetOut(v, StockMoveKind.Damage);
            // A gain is usually a negative net out, so negating it makes it positive.
            double gain = -StockNetOut(v, StockMoveKind.AdjustmentIn);
            double abnormal = StockNetOut(v, StockMoveKind.AbnormalLoss);
            StockAdjustmentLines["Abnormal"] = abnormal;
            StockAdjustmentLines["Shortage"] = shortage;
            StockAdjustmentLines["Damage"] = damage;
            StockAdjustmentLines["Gain"] = gain;

            // Each line by its account rule
            double charged = MoveStockToPL(rules.ShortageAcc, shortage, true) + MoveStockToPL(rules.DamageAcc, damage, true);
            double abnormalCharged = MoveStockToPL(rules.AbnormalLossAcc, abnormal, true);
            // Whatever part of the abnormal loss no account took goes to a line of its own. If the
            // account is missing, all 300 of a 300 loss land there.
            PostStockLine("StockAbnormalLoss_999", "Loss of Stock (theft, fire, flood)", "15", "168", abnormal - abnormalCharged);
            // All of the abnormal loss counts as lost stock, whether an account took it or the
            // line above did.
            charged += abnormal;
            // -gain is the signed net out again, so a gain of 80 passes -80, which credits 80 and
            // returns -80.
            double credited = MoveStockToPL(rules.ExcessGainAcc, -gain, false);
            StockAdjustmentLines["LostToPL"] = charged;
            StockAdjustmentLines["FoundToPL"] = -credited;

            // What left the trial balance without selling, straight to profit and loss: the cross-check lines
            PostStockLine("StockLostToPL_999", "Less: Goods lost (transferred to P&L)", "17", "176", -charged);
            PostStockLine("StockFoundToPL_999", "Add: Stock found (transferred to P&L)", "17", "176", -credited);
        }

        // Move an amount of stock into a loss or gain account; only an account of the groups allowed
        // for losses or for gains takes it
        private double MoveStockToPL(string acc, double amount, bool loss)
        {
            // A blank account or a near-zero amount posts nothing and returns 0, so the caller
            // sees nothing moved.
            if (Math.Abs(amount) < 1e-7 || string.IsNullOrWhiteSpace(acc)) return 0;
            // Losses go only to accounts in groups 14 or 15, and gains only to group 12. Any other
            // account returns 0.
            var plAcc = WholeTrialBal.FirstOrDefault(x => x.AccID == acc && (loss
                ? x.gid is 14d or 15d
                : x.gid == 12d));
            if (plAcc is null) return 0;
            // A negative amount is credited with its sign flipped, so Credit stays positive.
            if (amount > 0) plAcc.Debit += amount; else plAcc.Credit -= amount;
            return amount;
        }

        /// <summary>Adds the amount to a virtual trial balance line, creating the line when it is missing</summary>
        private void PostStockLine(string virtualId, string name, string gid, string sid, double amount)
        {
            if (Math.Abs(amount) < 1e-7) return;
            var acc = WholeTrialBal.FirstOrDefault(x => x.AccID == virtualId);
            // The line is created only when there is a non-zero amount to post.
            if (acc is null) WholeTrialBal.Add(acc = new TBSingle { AccID = virtualId, Name = name, MainGroupID = gid, SubGroupID = sid });
            if (amount > 0) acc.Debit += amount; else acc.Credit -= amount;
        }

        /// <summary>True when the list has rows that carry tax but the business has no tax type -
        /// the rows can then not be split into taxable supplies and the tax accounts are missing</summary>
        public bool TaxTypeMissing { get; private set; }

        private void CheckTaxType()
        {
            string taxType = PelbevanPref._govRules?.TaxType ?? "";
            // GST and VAT must match exactly, while TAX FREE matches in any case. Expense rows
            // count only with positive tax, but sales and purchase rows count with any non-zero
            // rate or cess.
            bool missing = taxType != "GST"
                && taxType != "VAT"
                && !string.Equals(taxType, "TAX FREE", StringComparison.OrdinalIgnoreCase)
                && (tbSales.TaxAggregates.Any(x => x.TaxPer != 0 || x.Cess != 0)
                    || tbPurchases.PurchaseData.Any(p => p.Data.Any(l => l.TaxPer != 0 || l.Cess != 0))
                    || tbExpense.ExpenseData.Any(e => e.Tax > 0));

            string message = !missing ? ""
                : "Bills or purchases here carry tax, but without a tax type (GST, VAT or Tax Free) the tax " +
                  "accounts are not made, so this report leaves the tax out and will not balance. Set the tax " +
                  "type under Government Rules, then search again.";

            // Notifications go out only when the flag or the message changes.
            if (missing == TaxTypeMissing && message == TaxTypeMessage) return;   // nothing changed; notify only once
            TaxTypeMissing = missing;
            TaxTypeMessage = message;
            OnPropertyChanged(nameof(TaxTypeMissing));
            OnPropertyChanged(nameof(TaxTypeMessage));
        }

        // A tax-free business
        private static bool IsTaxFree => string.Equals(PelbevanPref._govRules?.TaxType, "TAX FREE", StringComparison.OrdinalIgnoreCase);
    }
}
