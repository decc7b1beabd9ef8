/*
 * Values stock per uid by replaying dated moves in date order, carrying quantity, value and
 * average cost for each uid. Run reads and writes the running position in the Closing dictionary,
 * so each move starts from the previous move for the same uid. Moves before fromDate overwrite
 * Opening, while moves inside the period feed PeriodByKind and, for non-average moves, InBetween.
 * ShortValue limits the value that a zero or short quantity may carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZendeRix.cs
{
    // ---------------- Structures ----------------

    public readonly record struct StockPeriodFlow(decimal InQty, decimal InValue, decimal OutQty);
    public readonly record struct StockKindFlow(decimal QtyIn, decimal ValueIn, decimal QtyOut, decimal ValueOut)
    {
        /// <summary>
        /// Positive when more value left than came in: ValueOut 120 and ValueIn 50 give 70.
        /// </summary>
        public decimal NetOut => ValueOut - ValueIn;
    }

    public sealed class StockValuationResult
    {
        /// <summary>Position at the start of the period, keyed by uid.</summary>
        public Dictionary<string, StockPosition> Opening { get; } = new(StringComparer.Ordinal);
        /// <summary>Receipts and fifo issues during the period, keyed by uid.</summary>
        public Dictionary<string, StockPeriodFlow> InBetween { get; } = new(StringComparer.Ordinal);
        /// <summary>Position at the end of the period, keyed by uid.</summary>
        public Dictionary<string, StockPosition> Closing { get; } = new(StringComparer.Ordinal);
        /// <summary>Flow by uid per move kind during the period.</summary>
        public Dictionary<(string Uid, StockMoveKind Kind), StockKindFlow> PeriodByKind { get; } = new();
        /// <summary>
        /// Sums NetOut over every entry whose kind is among kinds; with no kinds nothing matches
        /// and the sum is 0.
        /// </summary>
        public decimal NetOut(params StockMoveKind[] kinds) =>
            PeriodByKind.Where(x => kinds.Contains(x.Key.Kind)).Sum(x => x.Value.NetOut);
    }

    public static class StockValuationEngine
    {
        /// <summary>
        /// Converts double to decimal, handling NaN, infinities and overflow.
        /// </summary>
        public static decimal ToDec(double d)
        {
            // NaN, infinities and magnitudes at or beyond the decimal limit map to 0 rather than
            // reaching the cast.
            if (double.IsNaN(d) || double.IsInfinity(d)) return 0M;
            if (d >= 79228162514264337593543950335.0 || d <= -79228162514264337593543950335.0) return 0M;
            return (decimal)d;
        }

        /// <summary>
        /// A zero quantity carries no value and a short quantity keeps only a negative value, so
        /// qty -3 with value 20 gives 0.
        /// </summary>
        private static decimal ShortValue(decimal qty, decimal value)
        {
            if (qty > 0) return value;
            if (qty == 0) return 0m;
            return Math.Min(0m, value);
        }

        public static StockValuationResult Run(IEnumerable<StockMove> moves,
            DateTime fromDate, DateTime toDate)
        {
            var res = new StockValuationResult();
            var cur = res.Closing;                     // state accumulator: starts empty

            // Only moves up to toDate count; OrderBy is stable, so moves on the same date keep
            // their input order.
            foreach (var m in moves.Where(z => z.Date <= toDate).OrderBy(z => z.Date))
            {
                // A null uid is grouped under the empty key.
                string uid = m.Uid ?? "";
                cur.TryGetValue(uid, out var prev);    // absent = 0
                decimal qty = prev.Qty, val = prev.Value, cost = prev.AvgCost;
                // Kept so the value added by this move's receipt can be measured later.
                decimal valBeforeIn = val;
                bool periodo = m.Date >= fromDate;

                if (m.QtyIn != 0)
                {
                    decimal qtyB = qty;
                    qty += m.QtyIn;
                    // Covering a short position: qty -5 with value -50, plus a receipt of 8 worth
                    // 96, gives unit cost 12, qty 3, value 36 and cost 12.
                    if (qtyB < 0 && m.QtyIn > 0)       // covering balance: resets value
                    {
                        decimal cIn = m.AtAverage ? cost
                            : (m.InValue / m.QtyIn);
                        val = qty > 0 ? qty * cIn : val + m.QtyIn * cIn;
                        if (qty > 0 || (!m.AtAverage && m.InValue > 0)) cost = cIn;
                    }
                    else
                    {
                        val += m.AtAverage ? m.QtyIn * cost : m.InValue;
                        // Example: 10 worth 100 plus 5 worth 60 gives 15 worth 160 and a cost of
                        // about 10.67.
                        if (qty > 0) cost = val / qty;
                        else if (!m.AtAverage && (m.InValue / m.QtyIn) > 0) cost = m.InValue / m.QtyIn;
                    }
                    val = ShortValue(qty, val);
                    if (!m.AtAverage && periodo)
                    {
                        res.InBetween.TryGetValue(uid, out var f); res.InBetween[uid] = f with
                        {
                            InQty = f.InQty + m.QtyIn,
                            InValue = f.InValue + m.InValue
                        };
                    }
                }

                // value of the issue computed on the position after the receipt
                decimal valIn = val;

                if (m.QtyOut != 0)
                {
                    // Priced at the cost after any receipt in this same move.
                    decimal valOut = m.QtyOut * cost;  // cost on qty at issue time
                    qty -= m.QtyOut;
                    if (!m.AtAverage)                  // fifo
                    {
                        // For fifo the value only drops while stock remains; otherwise ShortValue
                        // below zeroes or clamps it.
                        if (qty > 0) val -= valOut;
                        if (periodo)
                        {
                            res.InBetween.TryGetValue(uid, out var f2);
                            res.InBetween[uid] = f2 with { OutQty = f2.OutQty + m.QtyOut };
                        }
                    }
                    else                               // average: value leaves with the cost
                    {
                        val -= valOut;
                    }
                    val = ShortValue(qty, val);
                    // When stock runs out, the last cost stays for later average-priced moves.
                    if (qty > 0) cost = val / qty;     // on empty keep the cost in memory
                }

                var pos = new StockPosition(qty, val, cost);
                // Each earlier move overwrites Opening, so it ends as the last position before
                // fromDate; a uid with no earlier move gets no entry.
                if (!periodo)
                    res.Opening[uid] = pos;
                else
                {
                    var k = (uid, m.Kind);
                    res.PeriodByKind.TryGetValue(k, out var pk);
                    // ValueIn is the value the receipt step added and ValueOut the value the issue
                    // step removed.
                    res.PeriodByKind[k] = new StockKindFlow(
                        pk.QtyIn + m.QtyIn,
                        pk.ValueIn + (valIn - valBeforeIn),
                        pk.QtyOut + m.QtyOut,
                        pk.ValueOut + (valIn - val));
                }
                // Because cur is Closing, this is both the running state and the final result.
                cur[uid] = pos;
            }
            return res;
        }
    }
}
