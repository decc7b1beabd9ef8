using System;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// Zero network, API, or endpoint definition.
    /// Every function derives from the Govt package already loaded for the company,
    /// exposed through PelbevanPref._govRules.
    /// </summary>
    public static class GstOwn
    {
        /// <summary>Own GSTIN: userInfo.Gstin, falling back to gstinInfo.gstin. "" when unknown (no loaded package).</summary>
        public static string Gstin()
        {
            var gi = PelbevanPref._govRules?.gstinInfo;
            string g = (gi?.userInfo?.Gstin ?? "").Trim();
            // A blank userInfo value falls back to gstinInfo.
            if (string.IsNullOrEmpty(g))
                g = (gi?.gstin ?? "").Trim();
            return g.ToUpperInvariant();
        }

        /// <summary>Own two-digit state code, derived from the GSTIN prefix (e.g. 29 for Karnataka). "" when no GSTIN is loaded.</summary>
        public static string StateCode() => NormalisePos(Gstin());

        /// <summary>
        /// Reduces a place of supply (or a GSTIN) to its two-digit state code; a single digit is zero-padded.
        /// "" when no two-digit code can be read.
        /// </summary>
        public static string NormalisePos(string pos)
        {
            pos = (pos ?? "").Trim();
            // Keeping only the first two characters lets a full GSTIN or "29-Karnataka" reduce to
            // "29".
            if (pos.Length > 2)
                pos = pos.Substring(0, 2);
            // "7" becomes "07".
            if (pos.Length == 1 && char.IsDigit(pos[0]))
                pos = "0" + pos;
            // Non-digit codes such as "KA" yield "".
            if (pos.Length != 2 || !char.IsDigit(pos[0]) || !char.IsDigit(pos[1]))
                return "";
            return pos;
        }

        /// <summary>
        /// GSTR-1 place-of-supply rule: a place of supply other than the own state is INTER, the own state is INTRA.
        /// Falls back to the caller's recorded tax split when no state code is known.
        /// </summary>
        public static string SupplyType(string pos, string taxedSplyTy)
        {
            string own = StateCode();
            string p = NormalisePos(pos);
            // A null or empty recorded split becomes "INTRA"; any other value is returned
            // unchanged.
            if (own.Length != 2 || p.Length != 2)
                return string.IsNullOrEmpty(taxedSplyTy) ? "INTRA" : taxedSplyTy;
            if (p != own)
                return "INTER";
            return "INTRA";
        }

        /// <summary>Govt-published B2CL taxable-value threshold (gstinInfo.B2clThreshold), default 100000.</summary>
        public static double B2clThreshold()
        {
            double t = PelbevanPref._govRules?.gstinInfo?.B2clThreshold ?? 0;
            // A missing, zero or negative value uses 100000.
            return t > 0 ? t : 100000;
        }

        /// <summary>
        /// SQL expression yielding the 2-digit place-of-supply code for a customer row: prefers the customer
        /// statecode, falls back to the GSTIN prefix, then the company's own state (escaped literal).
        /// </summary>
        public static string PosSqlExpr(string custAlias = "c") =>
            "COALESCE(NULLIF(TRIM(" + custAlias + ".`statecode`), ''), " +
            "NULLIF(SUBSTRING(COALESCE(" + custAlias + ".`GSTIN`, ''), 1, 2), ''), " +
            "'" + PelbeVanDb.MEs(StateCode()) + "')";

        /// <summary>
        /// Inter-state predicate: place of supply differs from the own state. When no own state can be
        /// established it degrades to the recorded IGST split.
        /// </summary>
        public static string InterStateSqlExpr(string posColumn = null, string igstColumn = "`IGST`")
        {
            string own = PelbeVanDb.MEs(StateCode());
            if (string.IsNullOrEmpty(own))
                return igstColumn + " != 0";
            // The default expression expects the customer table aliased "c". A customer with
            // neither statecode nor GSTIN falls back to the own state, so the row counts as
            // intra-state.
            string pos = posColumn ?? PosSqlExpr("c");
            return pos + " <> '" + own + "'";
        }

        /// <summary>
        /// Split a line tax into (IGST, CGST, SGST) from the recorded amounts: an inter-state line keeps the whole
        /// amount as IGST, an intra-state line moves the whole total into equal CGST/SGST halves, each rounded
        /// to two decimals.
        /// </summary>
        public static (double IGST, double CGST, double SGST) SplitTax(string splyTy, double iamt, double camt, double samt)
        {
            // Summing as decimal avoids double binary error before rounding; away-from-zero turns
            // 0.125 into 0.13. Only the total matters, not which column held the amount.
            decimal all = Math.Round((decimal)iamt + (decimal)camt + (decimal)samt, 2, MidpointRounding.AwayFromZero);
            // Any value other than exactly "INTER", including null or lowercase, is treated as
            // intra-state.
            if (splyTy == "INTER")
                return ((double)all, 0, 0);

            // Both halves take the same rounded value, e.g. a total of 18.50 gives 9.25 CGST and
            // 9.25 SGST.
            double half = (double)Math.Round(all / 2, 2, MidpointRounding.AwayFromZero);
            return (0, half, half);
        }
    }
}
