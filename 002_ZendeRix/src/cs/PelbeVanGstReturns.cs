/*
 * Builds two GST return aids, one from the books and one from the portal's 2B data.
 * ComputeGstr3bAsync runs grouped SQL over sales, purchases, expenses, transport owner settlements
 * and journal vouchers. It sorts each group into Amounts buckets, rounds them, and derives
 * available ITC and net payable head by head; Gstr3bJson then lays that result out as JSON. For
 * GSTR-2B, ParseGstr2b turns the downloaded JSON into signed Doc rows, BookPurchasesAsync and
 * BookJournalsAsync build Doc rows from the books, and Match pairs the two sets, first by
 * normalised document number and then by amount and date. MatchGstr2bAsync chains the parse, an
 * own-GSTIN check, both books queries and the match.
 */
using System.IO;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZendeRix.cs {
    /// <summary>
    /// GST return helpers: a GSTR-3B summary computed from the books, and a GSTR-2B JSON matcher.
    /// </summary>
    public static class PelbeVanGstReturns {
        // Cess rate on a line, blank treated as zero.
        private const string Cess = "CAST(COALESCE(NULLIF(s.`cess`,''),'0') AS DECIMAL(18,6))";
        /// <summary>
        /// SQL predicate that marks an inventory row as a purchase return, either by its Mode or by
        /// a Ref of 'return' in any case. PurchaseTaxable spells out the same test inline.
        /// </summary>
        private const string IsPurchaseReturn = "(s.`Mode` IN ('Return', 'PurchaseReturn') OR LOWER(COALESCE(s.`Ref`,'')) = 'return')";

        // Sales line value after discount and the line's offer discount (taken out net of tax); returns are negative.
        private static readonly string SaleTaxable =
            "(\r\n" +
            "  (s.`Price` * s.`Qty` * IF(LOWER(s.`invoicetype`)='return', -1, 1))\r\n" +
            "  - ((s.`Price` * s.`Qty` * IF(LOWER(s.`invoicetype`)='return', -1, 1)) / 100 * s.`Disc`)\r\n" +
            "  - (COALESCE(CAST(s.`moredetails`->>'$.offerDiscWithTax' AS DECIMAL(18,6)), 0)\r\n" +
            "     / (1 + (s.`Vat` + CAST(COALESCE(NULLIF(s.`cess`,''),'0') AS DECIMAL(18,6))) / 100))\r\n" +
            "    * SIGN(s.`Qty`) * IF(LOWER(s.`invoicetype`)='return', -1, 1)\r\n" +
            ")";

        // Purchase line value: buying price times paid quantity in main units, less item discount; returns are negative.
        private static readonly string PurchaseTaxable =
            "(\r\n" +
            "  s.`ItemBuyingPrice`\r\n" +
            "    * ((IF((s.`Mode` IN ('Return', 'PurchaseReturn') OR LOWER(COALESCE(s.`Ref`,'')) = 'return'), -ABS(s.`Qty`), s.`Qty`) - IF(COALESCE(s.`Ref`,'')='', s.`free`, 0))\r\n" +
            "       * COALESCE(CAST(s.`moredetails`->>'$.UnitOfMain.Convert' AS DECIMAL(18,6)), 1))\r\n" +
            "  - s.`itemDiscount` * IF((s.`Mode` IN ('Return', 'PurchaseReturn') OR LOWER(COALESCE(s.`Ref`,'')) = 'return'), -1, 1)\r\n" +
            ")";

        // A closed range on a DATETIME column: its rows at the end date's midnight stay inside.
        private static string Range(string col, DateTime from, DateTime to) =>
            $"{col} BETWEEN '{from:yyyy-MM-dd}' AND '{to:yyyy-MM-dd} 23:59:59'";

        /// <summary>The company's GSTIN from Government Rules (empty when not set up).</summary>
        public static async Task<string> OwnGstinAsync(string cs = "") => (await PelbeVanDb.MySQLStringAsync(
            "SELECT COALESCE(NULLIF(TRIM(`moredetails`->>'$.gstinInfo.userInfo.Gstin'), ''), TRIM(`moredetails`->>'$.gstinInfo.gstin'), '') FROM `pelbevan_pref` WHERE `mode` = 'GovRules' LIMIT 1;", cs) ?? "").Trim().ToUpperInvariant();

        /// <summary>
        /// Reads a database value as a double, with null and DBNull counting as zero. Anything else
        /// goes through Convert with invariant culture, so a non-numeric string throws rather than
        /// giving zero.
        /// </summary>
        private static double Num(object? v) => v is null or DBNull ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        /// <summary>
        /// Rounds to two decimals with halves away from zero: 0.125 becomes 0.13 and -0.125 becomes
        /// -0.13, where the default to-even rounding would give 0.12.
        /// </summary>
        private static double R2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

        // ---------------------------------------------------------------------
        // GSTR-3B summary
        // ---------------------------------------------------------------------

        /// <summary>
        /// One tax bucket as the portal shows it: taxable value plus the four tax heads.
        /// Signed: returns and notes net against the bucket.
        /// </summary>
        public sealed class Amounts {
            public double Taxable { get; set; }
            public double Igst { get; set; }
            public double Cgst { get; set; }
            public double Sgst { get; set; }
            public double Cess { get; set; }
            /// <summary>
            /// Rounded from the heads as they stand, so on an unrounded instance it can differ by a
            /// cent from the sum of the heads after Rounded().
            /// </summary>
            public double Tax => R2(Igst + Cgst + Sgst + Cess);
            /// <summary>
            /// Accumulates one contribution into every field, each scaled by sign; callers pass -1
            /// to net a return or to subtract credit. Values stay unrounded until Rounded() is
            /// called.
            /// </summary>
            internal void Add(double taxable, double igst, double cgst, double sgst, double cess, double sign = 1) {
                Taxable += sign * taxable; Igst += sign * igst; Cgst += sign * cgst; Sgst += sign * sgst; Cess += sign * cess;
            }
            /// <summary>
            /// Returns a new instance with each head rounded by R2 and leaves the original
            /// untouched, so callers reassign the property to keep the rounded copy.
            /// </summary>
            internal Amounts Rounded() => new Amounts { Taxable = R2(Taxable), Igst = R2(Igst), Cgst = R2(Cgst), Sgst = R2(Sgst), Cess = R2(Cess) };
        }

        /// <summary>Inter-state B2C supplies held by place of supply, for the 3.2 break-up.</summary>
        public sealed class PlaceRow {
            /// <summary>
            /// Two-character state code cut from the place-of-supply expression in the sales query.
            /// </summary>
            public string Pos { get; set; } = "";
            public double Taxable { get; set; }
            public double Igst { get; set; }
        }

        /// <summary>
        /// Result of ComputeGstr3bAsync and the input to Gstr3bJson; From and To hold the report
        /// dates with the time dropped.
        /// </summary>
        public sealed class Gstr3b {
            public string Gstin { get; set; } = "";
            public DateTime From { get; set; }
            public DateTime To { get; set; }

            public Amounts OutwardTaxable { get; set; } = new();
            public Amounts OutwardZeroRated { get; set; } = new();
            public Amounts OutwardNilExempt { get; set; } = new();
            /// <summary>
            /// Value of sales flagged reverse charge; the same value is also counted in
            /// OutwardNilExempt's taxable.
            /// </summary>
            public double OutwardReverseChargeValue { get; set; }
            /// <summary>
            /// Filled only from posted transport owner settlements, and only when the transport
            /// tables exist.
            /// </summary>
            public Amounts InwardReverseCharge { get; set; } = new();
            public Amounts NonGst { get; set; } = new();
            /// <summary>
            /// Unregistered inter-state sales grouped by place of supply, sorted by Pos, with
            /// states that net to zero dropped.
            /// </summary>
            public List<PlaceRow> InterStateUnregistered { get; set; } = new();

            public Amounts ItcPurchases { get; set; } = new();
            public Amounts ItcExpenses { get; set; } = new();
            public Amounts ItcJournals { get; set; } = new();
            /// <summary>
            /// Sum of the three ITC sources above, rebuilt after each of them is rounded.
            /// </summary>
            public Amounts ItcAvailable { get; set; } = new();
            /// <summary>Input credit to reverse. PelbeVan has no recorded cases.</summary>
            public Amounts ItcReversed { get; set; } = new();
            /// <summary>
            /// Set as a separate rounded copy of ItcAvailable.
            /// </summary>
            public Amounts ItcNet { get; set; } = new();

            /// <summary>Purchases with no tax (nil/exempt inward supplies), inter- and intra-state.</summary>
            public double ExemptInwardInter { get; set; }
            public double ExemptInwardIntra { get; set; }

            /// <summary>Output tax plus reverse-charge tax minus net ITC, head by head: negative means credit left over, positive means tax to pay.</summary>
            public Amounts NetPayable { get; set; } = new();

            /// <summary>
            /// Plain-language remarks for the user, appended at the end of ComputeGstr3bAsync.
            /// </summary>
            public List<string> Notes { get; set; } = new();
        }

        /// <summary>
        /// A minimal GSTR-3B: outward taxable, zero-rated, reverse-charge and nil/exempt sales, inter-state B2C held by place of supply,
        /// transport hire under reverse charge, and ITC from purchases, expenses and journal vouchers.
        /// </summary>
        public static async Task<Gstr3b> ComputeGstr3bAsync(DateTime from, DateTime to, string cs = "") {
            // The own GSTIN is read first because its first two characters supply the fallback
            // place of supply in the sales query.
            var r = new Gstr3b { From = from.Date, To = to.Date, Gstin = await OwnGstinAsync(cs) };
            // Takes the GSTIN's first two characters, the state code, or an empty string when the
            // GSTIN is shorter than two characters. That value goes through PelbeVanDb.MEs before
            // it is placed in the SQL text.
            string ownSt = PelbeVanDb.MEs(r.Gstin.Length >= 2 ? r.Gstin[..2] : "");
            // Customer's own state code wins, then the GSTIN's first two digits, then the company's own state.
            string pos = $"COALESCE(NULLIF(TRIM(c.`statecode`), ''), NULLIF(SUBSTRING(COALESCE(c.`GSTIN`, ''), 1, 2), ''), '{ownSt}')";

            // Reverse charge and supply type come from the invoice's latest e-invoice details.
            string sales =
                $"SELECT LOWER(s.`invoicetype`)='return' AS isReturn,\r\n" +
                "       COALESCE(m.`MoreDetails`->>'$.Shipmentx.RCM','false') = 'true' AS rcm,\r\n" +
                "       COALESCE(m.`MoreDetails`->>'$.Shipmentx.SupTyp','') AS supTyp,\r\n" +
                $"       IFNULL(TRIM(c.`GSTIN`), '') <> '' AS registered,\r\n       {pos} AS pos,\r\n" +
                $"       s.`IGST` AS igstRate, s.`CGST` AS cgstRate, s.`SGST` AS sgstRate, {Cess} AS cessRate, s.`Vat` AS vat,\r\n" +
                $"       SUM({SaleTaxable}) AS taxable\r\n" +
                "FROM `sales_items` s\r\nLEFT JOIN `customer` c ON c.`id` = s.`Cosid`\r\n" +
                "LEFT JOIN `moredetails` m ON m.`Table` = 'sales_items' AND m.`RefNo` = s.`InvoiceNo` AND m.`mode` = s.`invoicetype`\r\n" +
                "     AND NOT EXISTS (SELECT 1 FROM `moredetails` m2 WHERE m2.`Table` = 'sales_items' AND m2.`RefNo` = m.`RefNo` AND m2.`mode` = m.`mode` AND m2.`id` > m.`id`)\r\n" +
                $"WHERE s.`BillStatus` != 'Disable' AND {Range("s.`Date`", from, to)}{PelbeVanBranchScope.ReportAnd("s.`outlet_id`")}\r\n" +
                "  AND s.`invoicetype` NOT IN ('SchemaCreditNote', 'Disable', 'Cancelled')\r\n" +
                "  AND (s.`Cosid` != '' OR s.`invoicetype` != 'Return' OR NOT EXISTS (SELECT 1 FROM `expence` e WHERE e.`RefNo` = s.`InvoiceNo` AND JSON_UNQUOTE(JSON_EXTRACT(e.`moredetails`, '$.Type')) = 'SchemaCreditNote'))\r\n" +
                "GROUP BY isReturn, rcm, supTyp, registered, pos, igstRate, cgstRate, sgstRate, cessRate, vat;";
            // Per-state accumulator for unregistered inter-state sales, keyed by the two-character
            // place of supply.
            var interUnreg = new Dictionary<string, PlaceRow>();
            // Each streamed row is one group sharing flags, place and rates, with its taxable
            // already summed in SQL, so tax is worked out once per group from the group's rates.
            await foreach (var d in PelbeVanDb.MySQLStreamAsync(sales, q => new {
                       isReturn = Num(q["isReturn"]) != 0, rcm = Num(q["rcm"]) != 0, supTyp = PelbeVanDb.SafeStr(q, "supTyp").ToUpperInvariant(),
                       registered = Num(q["registered"]) != 0, pos = PelbeVanDb.SafeStr(q, "pos"), igstRate = Num(q["igstRate"]), cgstRate = Num(q["cgstRate"]),
                       sgstRate = Num(q["sgstRate"]), cessRate = Num(q["cessRate"]), vat = Num(q["vat"]), taxable = Num(q["taxable"])
                   }, cs)) {
                // Return groups get sign -1, which Add and the place-of-supply rows apply on top
                // of the taxable sum as SQL returned it.
                double sign = d.isReturn ? -1 : 1;
                // Each head's tax is the taxable times that head's rate percent. For example,
                // taxable 1000 at CGST 9 and SGST 9 gives 90 and 90, with IGST 0.
                double taxable = d.taxable, igst = taxable * d.igstRate / 100, cgst = taxable * d.cgstRate / 100, sgst = taxable * d.sgstRate / 100, cess = taxable * d.cessRate / 100;

                // Reverse-charge groups are tested first. Their value goes to nil/exempt with no
                // tax and is also tallied in OutwardReverseChargeValue, and continue keeps every
                // later rule from seeing them.
                if (d.rcm) { r.OutwardNilExempt.Add(taxable, 0, 0, 0, 0, sign); r.OutwardReverseChargeValue += sign * taxable; continue; }
                // Export and SEZ supply types go to zero-rated with their computed tax, whatever
                // rates they carry.
                if (d.supTyp is "EXPWP" or "EXPWOP" or "SEZWP" or "SEZWOP") { r.OutwardZeroRated.Add(taxable, igst, cgst, sgst, cess, sign); continue; }
                // A group with every GST rate and Vat at zero counts as nil/exempt, though any
                // cess on it is still carried.
                if (d.igstRate == 0 && d.cgstRate == 0 && d.sgstRate == 0 && d.vat == 0) { r.OutwardNilExempt.Add(taxable, 0, 0, 0, cess, sign); continue; }
                // Everything else is taxable outward supply; an unregistered inter-state sale is
                // added here and also to the 3.2 break-up below.
                r.OutwardTaxable.Add(taxable, igst, cgst, sgst, cess, sign);
                // Unregistered means the customer's GSTIN was blank, and inter-state is judged
                // only by a non-zero IGST rate.
                if (!d.registered && d.igstRate != 0) { // inter-state B2C into the 3.2 break-up
                    // Keeps only the first two characters of the place of supply; a shorter value
                    // is used whole.
                    string p = d.pos.Length >= 2 ? d.pos[..2] : d.pos;
                    if (!interUnreg.TryGetValue(p, out var row)) interUnreg[p] = row = new PlaceRow { Pos = p };
                    row.Taxable += sign * taxable; row.Igst += sign * igst;
                }
            }
            // Drops states whose net taxable rounds to zero, such as a sale fully returned, then
            // rounds the rest and sorts them by state code.
            r.InterStateUnregistered = interUnreg.Values.Where(p => Math.Abs(p.Taxable) >= 0.005)
                .Select(p => new PlaceRow { Pos = p.Pos, Taxable = R2(p.Taxable), Igst = R2(p.Igst) }).OrderBy(p => p.Pos).ToList();

            // Purchases and purchase returns are grouped by tax rate, cess rate and inter-state
            // flag, with stock adjustments and disabled rows excluded.
            string purchases =
                $"SELECT s.`Tax` AS tax, s.`Cess` AS cess, s.`intersate` = '1' AS inter, SUM({PurchaseTaxable}) AS taxable\r\n" +
                "FROM `inventory` s\r\n" +
                $"WHERE s.`Ref` != 'Disable' AND s.`Mode` != 'StockAdjustment' AND {Range("s.`Date`", from, to)}{PelbeVanBranchScope.ReportAnd("s.`outlet_id`")}\r\n" +
                "  AND (s.`Mode` IN ('Purchase','InterBranchPurchase','Return','PurchaseReturn') OR LOWER(COALESCE(s.`Ref`,'')) = 'return')\r\nGROUP BY tax, cess, inter;";
            // No extra sign is applied here, because PurchaseTaxable already makes return lines
            // negative inside the summed taxable.
            await foreach (var p in PelbeVanDb.MySQLStreamAsync(purchases, q => (tax: Num(q["tax"]), cess: Num(q["cess"]), inter: Num(q["inter"]) != 0, taxable: Num(q["taxable"])), cs)) {
                // A group with neither tax nor cess is exempt inward supply, split by the
                // inter-state flag, and earns no credit.
                if (p.tax == 0 && p.cess == 0) { if (p.inter) r.ExemptInwardInter += p.taxable; else r.ExemptInwardIntra += p.taxable; continue; }
                // The purchase Tax column is one combined rate. An intra-state group is computed
                // as if IGST and then halved: 1000 at 18 gives 180, booked as CGST 90 and SGST 90.
                double igst = p.taxable * p.tax / 100, cess = p.taxable * p.cess / 100;
                if (p.inter) r.ItcPurchases.Add(p.taxable, igst, 0, 0, cess);
                else r.ItcPurchases.Add(p.taxable, 0, igst / 2, igst / 2, cess);
            }

            // Expense entries carry only a gross Amount plus a tax %, so the taxable is backed out: line/(1+rate).
            string expenses =
                "SELECT e.`Amount` AS amount, COALESCE(e.`tax`, 0) AS tax,\r\n" +
                "       COALESCE(e.`moredetails`->>'$.interstate', 'false') IN ('true', '1') AS inter\r\n" +
                $"FROM `expence` e\r\nWHERE (e.`moredetails`->>'$.Status' IS NULL OR e.`moredetails`->>'$.Status' != 'disable')\r\n" +
                $"  AND {Range("e.`Date`", from, to)}{PelbeVanBranchScope.ReportAnd("e.`outlet_id`")} AND COALESCE(e.`tax`, 0) > 0;";
            // Expense rows are read one by one, and only those with a positive tax rate that are
            // not marked disable.
            await foreach (var e in PelbeVanDb.MySQLStreamAsync(expenses, q => (amount: Num(q["amount"]), tax: Num(q["tax"]), inter: Num(q["inter"]) != 0), cs)) {
                // Backs the taxable out of the gross: 1180 at 18% gives 1180/1.18 = 1000 taxable
                // and 180 tax. These two roundings use Math.Round's default to-even mode, not R2.
                double taxable = Math.Round(e.amount / (1 + e.tax / 100), 2), tax = Math.Round(e.amount - taxable, 2);
                // For intra-state expenses, CGST takes the rounded half and SGST takes the
                // remainder, so the two heads always add back to the tax.
                if (e.inter) r.ItcExpenses.Add(taxable, tax, 0, 0, 0);
                else { double half = Math.Round(tax / 2, 2); r.ItcExpenses.Add(taxable, 0, half, tax - half, 0); }
            }

            // Buckets are rounded once, after all groups are accumulated, so per-group rounding
            // does not pile up; NetPayable later uses these rounded heads.
            r.OutwardTaxable = r.OutwardTaxable.Rounded();
            r.OutwardZeroRated = r.OutwardZeroRated.Rounded();
            r.OutwardNilExempt = r.OutwardNilExempt.Rounded();
            r.OutwardReverseChargeValue = R2(r.OutwardReverseChargeValue);
            r.ItcPurchases = r.ItcPurchases.Rounded();
            r.ItcExpenses = r.ItcExpenses.Rounded();

            // Posted vehicle-hire settlements with owners under reverse charge go to 3.1(d).
            if (await PelbeVanTransport.TablesExistAsync(cs)) {
                // Sums only settlements with owner_gst 'RCM5' and status Posted into a single
                // aggregate row.
                string rcm =
                    "SELECT SUM(s.`gst_taxable`) AS taxable, SUM(s.`igst`) AS ig, SUM(s.`cgst`) AS cg, SUM(s.`sgst`) AS sg\r\n" +
                    "FROM `transport_owner_settlement` s\r\n" +
                    $"WHERE s.`owner_gst` = 'RCM5' AND s.`status` = 'Posted' AND {Range("s.`settle_date`", from, to)}{PelbeVanBranchScope.ReportAnd("s.`outlet_id`")};";
                await foreach (var h in PelbeVanDb.MySQLStreamAsync(rcm, q => (taxable: Num(q["taxable"]), ig: Num(q["ig"]), cg: Num(q["cg"]), sg: Num(q["sg"])), cs)) {
                    // An aggregate over no rows yields NULL sums, which Num turns into zero, so
                    // this skip leaves InwardReverseCharge at zero when nothing was posted.
                    if (Math.Abs(h.taxable) < 0.005) continue;
                    r.InwardReverseCharge.Add(h.taxable, h.ig, h.cg, h.sg, 0);
                }
                r.InwardReverseCharge = r.InwardReverseCharge.Rounded();
            }

            // Input tax posted through journal vouchers.
            foreach (var d in await BookJournalsAsync(from, to, cs)) r.ItcJournals.Add(d.Taxable, d.Igst, d.Cgst, d.Sgst, d.Cess);
            // Uses the same BookJournalsAsync rows that 2B matching uses. They are already rounded
            // per voucher, and a voucher with tax credited adds negative amounts.
            r.ItcJournals = r.ItcJournals.Rounded();

            // Rebuilt from the three rounded sources so it equals their sum before its own
            // rounding.
            r.ItcAvailable = new Amounts();
            foreach (var part in new[] { r.ItcPurchases, r.ItcExpenses, r.ItcJournals }) r.ItcAvailable.Add(part.Taxable, part.Igst, part.Cgst, part.Sgst, part.Cess);
            r.ItcAvailable = r.ItcAvailable.Rounded();
            // Rounded() returns a new instance, so ItcNet and ItcAvailable are separate objects.
            r.ItcNet = r.ItcAvailable.Rounded();
            r.ExemptInwardInter = R2(r.ExemptInwardInter); r.ExemptInwardIntra = R2(r.ExemptInwardIntra);

            // Per head, this takes output tax on taxable and zero-rated sales, adds reverse-charge
            // tax on inward hire, and subtracts net ITC. The taxable slot stays zero.
            var total = new Amounts();
            total.Add(0, r.OutwardTaxable.Igst + r.OutwardZeroRated.Igst, r.OutwardTaxable.Cgst + r.OutwardZeroRated.Cgst, r.OutwardTaxable.Sgst + r.OutwardZeroRated.Sgst, r.OutwardTaxable.Cess + r.OutwardZeroRated.Cess);
            total.Add(0, r.InwardReverseCharge.Igst, r.InwardReverseCharge.Cgst, r.InwardReverseCharge.Sgst, r.InwardReverseCharge.Cess);
            total.Add(0, r.ItcNet.Igst, r.ItcNet.Cgst, r.ItcNet.Sgst, r.ItcNet.Cess, -1);
            // Worked case: output CGST 900 against ITC CGST 1000 gives NetPayable.Cgst of -100, a
            // credit carried. No set-off across heads is done here.
            r.NetPayable = total.Rounded();

            // An empty GSTIN leaves no own state code for the place-of-supply fallback in the
            // sales query.
            if (r.Gstin == "") r.Notes.Add("No GSTIN is set in Government Rules, so place of supply defaults to the customer's state only.");
            if (r.OutwardReverseChargeValue != 0) r.Notes.Add("Sales under reverse charge are shown in 3.1(c) with no tax: the buyer pays it.");
            if (r.InwardReverseCharge.Taxable != 0) r.Notes.Add("3.1(d) holds transport hire paid under reverse charge (owner settlements); its input credit is in 4(A)(5) with journal vouchers — move it to 4(A)(3) on the portal.");
            // These last two notes are added on every run, whatever the figures.
            r.Notes.Add("Other reverse-charge purchases, imports and ITC reversals are not recorded in PelbeVan; enter them on the portal if you have any.");
            r.Notes.Add("Net payable is output tax less ITC head by head; the portal applies cross-utilisation (IGST credit against CGST/SGST) when you offset liability.");
            return r;
        }

        /// <summary>GSTR-3B JSON in the GST offline tool's layout.</summary>
        public static string Gstr3bJson(Gstr3b r) {
            // One ITC entry holds a type code plus the four tax heads; it carries no taxable
            // value.
            static JObject Itc(string ty, Amounts a) => new() { ["ty"] = ty, ["iamt"] = a.Igst, ["camt"] = a.Cgst, ["samt"] = a.Sgst, ["csamt"] = a.Cess };
            // One supply entry holds txval and, unless withTax is false, the four tax heads.
            static JObject Supply(Amounts a, bool withTax = true) {
                var o = new JObject { ["txval"] = a.Taxable };
                if (withTax) { o["iamt"] = a.Igst; o["camt"] = a.Cgst; o["samt"] = a.Sgst; o["csamt"] = a.Cess; }
                return o;
            }

            // An all-zero Amounts used for each ITC row this code has no figures for.
            var noCess = new Amounts();
            // Zero-rated entries keep only txval, IGST and cess; CGST and SGST are removed even
            // when the sales rates produced them.
            var zero = Supply(r.OutwardZeroRated); zero.Remove("camt"); zero.Remove("samt"); // zero-rated supplies carry no intra-state tax to declare

            // ret_period is From's month followed by its four-digit year, so only From counts: a
            // range spanning two months reports the first month.
            var doc = new JObject {
                ["gstin"] = r.Gstin, ["ret_period"] = r.From.ToString("MMyyyy", CultureInfo.InvariantCulture),
                ["sup_details"] = new JObject {
                    ["osup_det"] = Supply(r.OutwardTaxable), ["osup_zero"] = zero, ["osup_nil_exmp"] = Supply(r.OutwardNilExempt, false),
                    ["isup_rev"] = Supply(r.InwardReverseCharge), ["osup_nongst"] = Supply(r.NonGst, false)
                },
                ["inter_sup"] = new JObject {
                    ["unreg_details"] = new JArray(r.InterStateUnregistered.Select(p => new JObject { ["pos"] = p.Pos, ["txval"] = p.Taxable, ["iamt"] = p.Igst })),
                    ["comp_details"] = new JArray(), ["uin_details"] = new JArray()
                },
                ["itc_elg"] = new JObject {
                    ["itc_avl"] = new JArray(Itc("IMPG", noCess), Itc("IMPS", noCess), Itc("ISRC", noCess), Itc("ISD", noCess), Itc("OTH", r.ItcAvailable)),
                    ["itc_rev"] = new JArray(Itc("RUL", noCess), Itc("OTH", r.ItcReversed)),
                    ["itc_net"] = new JObject { ["iamt"] = r.ItcNet.Igst, ["camt"] = r.ItcNet.Cgst, ["samt"] = r.ItcNet.Sgst, ["csamt"] = r.ItcNet.Cess },
                    ["itc_inelg"] = new JArray(Itc("RUL", noCess), Itc("OTH", noCess))
                },
                ["inward_sup"] = new JObject { ["isup_details"] = new JArray(
                    new JObject { ["ty"] = "GST", ["inter"] = r.ExemptInwardInter, ["intra"] = r.ExemptInwardIntra },
                    new JObject { ["ty"] = "NONGST", ["inter"] = 0, ["intra"] = 0 })
                }
            };
            // Writes indented JSON; the numbers are the already-rounded values held in the result.
            return doc.ToString(Formatting.Indented);
        }

        // ---------------------------------------------------------------------
        // GSTR-2B
        // ---------------------------------------------------------------------

        private static double J(JToken? t) => t == null || t.Type == JTokenType.Null ? 0 :
            t.Type is JTokenType.Integer or JTokenType.Float ? t.Value<double>() : double.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
        /// <summary>
        /// Reads a token as trimmed text, with a missing or null token giving an empty string. J
        /// above does the same for numbers, parsing numeric strings and falling back to zero.
        /// </summary>
        private static string S(JToken? t) => t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim();

        /// <summary>
        /// Tries the listed formats in invariant culture and returns null when none fits. A Doc can
        /// therefore be undated, and Match then skips the date test for it.
        /// </summary>
        private static DateTime? ParseDate(string s) =>
            DateTime.TryParseExact(s.Trim(), new[] { "dd-MM-yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "dd-MMM-yyyy", "d-M-yyyy", "d/M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        /// <summary>One summary row of GSTR-2B: a supplier's invoice, debit note or credit note, with its tax totals.</summary>
        public sealed class Doc {
            public string Gstin { get; set; } = "";
            public string Supplier { get; set; } = "";
            public string Number { get; set; } = "";
            public DateTime? Date { get; set; }
            /// <summary>
            /// Invoice, CreditNote or DebitNote. Credit notes from the portal carry negative
            /// amounts, so SameSign keeps them apart from invoices.
            /// </summary>
            public string Kind { get; set; } = "Invoice";
            public double Taxable { get; set; }
            public double Igst { get; set; }
            public double Cgst { get; set; }
            public double Sgst { get; set; }
            public double Cess { get; set; }
            /// <summary>
            /// Rounded sum of the four heads; Match compares this value and Taxable within its
            /// tolerance.
            /// </summary>
            public double Tax => R2(Igst + Cgst + Sgst + Cess);
            /// <summary>
            /// False only when the portal's itcavl is N; books rows keep the default of true.
            /// </summary>
            public bool ItcAvailable { get; set; } = true;
            public bool ReverseCharge { get; set; }
            /// <summary>For books rows: the purchase's invoice no. or "JV n"; for 2B amendment rows: "Amended".</summary>
            public string Reference { get; set; } = "";
        }

        /// <summary>
        /// Parses the GSTR-2B JSON as downloaded from the portal: data.docdata
        /// b2b/b2ba invoices and cdnr/cdnra notes with item-level amounts under txval/igst/cgst/sgst/cess.
        /// Import and ISD records are only counted in a warning.
        /// </summary>
        public static (string Gstin, string Period, List<Doc> Docs, List<string> Warnings) ParseGstr2b(string json) {
            List<string> warnings = new();
            JObject root;
            // Any parse failure is rethrown as InvalidDataException carrying the parser's message.
            try { root = JObject.Parse(json); } catch (Exception ex) { throw new InvalidDataException("This is not a GSTR-2B JSON file: " + ex.Message); }
            // Accepts the payload whether it sits under a data object or at the root.
            JObject data = root["data"] as JObject ?? root;
            // docdata is required, and a file without it is rejected.
            JObject docdata = data["docdata"] as JObject ?? throw new InvalidDataException("This file has no GSTR-2B document data (docdata). Download the JSON from GSTR-2B on the GST portal.");

            // A missing gstin or rtnprd gives an empty string, which later makes the own-GSTIN
            // check skip.
            string gstin = S(data["gstin"]), period = S(data["rtnprd"]);
            var docs = new List<Doc>();

            // Item amounts are added into the Doc, while the note-level fallback assigns instead.
            // With sign -1, a credit note of 1000 becomes -1000.
            void Totals(Doc d, JObject n, double sign) { // sum item[] (the portal's item level) or fall back to totals at note level
                if (n["items"] is JArray items && items.Count > 0) foreach (JToken t in items) {
                        d.Taxable += sign * J(t["txval"]); d.Igst += sign * J(t["igst"]); d.Cgst += sign * J(t["cgst"]); d.Sgst += sign * J(t["sgst"]); d.Cess += sign * J(t["cess"]);
                    }
                else { d.Taxable = sign * J(n["txval"]); d.Igst = sign * J(n["igst"]); d.Cgst = sign * J(n["cgst"]); d.Sgst = sign * J(n["sgst"]); d.Cess = sign * J(n["cess"]); }
            }

            // Original and amended invoices are read the same way, and a missing section counts as
            // an empty array.
            foreach (string key in new[] { "b2b", "b2ba" }) foreach (JToken party in docdata[key] as JArray ?? new JArray()) {
                foreach (JToken inv in party["inv"] as JArray ?? new JArray()) {
                    // The supplier GSTIN is upper-cased so that it compares equal to the
                    // upper-cased GSTIN from the books.
                    var d = new Doc {
                        Gstin = S(party["ctin"]).ToUpperInvariant(), Supplier = S(party["trdnm"]), Number = S(inv["inum"]), Date = ParseDate(S(inv["dt"])), Kind = "Invoice",
                        ItcAvailable = !S(inv["itcavl"]).Equals("N", StringComparison.OrdinalIgnoreCase), ReverseCharge = S(inv["rev"]).Equals("Y", StringComparison.OrdinalIgnoreCase),
                        Reference = key == "b2ba" ? "Amended" : ""
                    };
                    // Invoices are always added with a positive sign.
                    Totals(d, (JObject)inv, 1); docs.Add(d);
                }
            }
            foreach (string key in new[] { "cdnr", "cdnra" }) foreach (JToken party in docdata[key] as JArray ?? new JArray()) {
                foreach (JToken nt in party["nt"] as JArray ?? new JArray()) {
                    // Any typ other than D, including a missing one, counts as a credit note.
                    bool credit = !S(nt["typ"]).Equals("D", StringComparison.OrdinalIgnoreCase);
                    var d = new Doc {
                        Gstin = S(party["ctin"]).ToUpperInvariant(), Supplier = S(party["trdnm"]), Number = S(nt["ntnum"]), Date = ParseDate(S(nt["dt"])), Kind = credit ? "CreditNote" : "DebitNote",
                        ItcAvailable = !S(nt["itcavl"]).Equals("N", StringComparison.OrdinalIgnoreCase), ReverseCharge = S(nt["rev"]).Equals("Y", StringComparison.OrdinalIgnoreCase),
                        Reference = key == "cdnra" ? "Amended" : ""
                    };
                    // Credit notes are negated and debit notes kept positive.
                    Totals(d, (JObject)nt, credit ? -1 : 1); docs.Add(d);
                }
            }
            // Import and ISD sections are only counted for warnings; none of their records becomes
            // a Doc.
            int impg = (docdata["impg"] as JArray)?.Count ?? 0, isd = (docdata["isd"] as JArray)?.Count ?? 0;
            if (impg > 0) warnings.Add($"{impg} import (bill of entry) record(s) are in the file; PelbeVan has no imports flag, so they are not matched.");
            if (isd > 0) warnings.Add($"{isd} ISD credit record(s) are in the file and are not matched.");
            // Rounding comes last, after item amounts are summed, so per-item fractions add no
            // rounding error.
            foreach (var d in docs) { d.Taxable = R2(d.Taxable); d.Igst = R2(d.Igst); d.Cgst = R2(d.Cgst); d.Sgst = R2(d.Sgst); d.Cess = R2(d.Cess); }
            return (gstin, period, docs, warnings);
        }

        /// <summary>Purchase bills and purchase returns booked in the dates, one row per invoice, with the supplier's GSTIN.</summary>
        public static async Task<List<Doc>> BookPurchasesAsync(DateTime from, DateTime to, string cs = "") {
            // Returns one row per InvNo, taking bill number, supplier and GSTIN by MAX and the
            // date by MIN; the row is a return if any of its lines is. Each line's tax is
            // PurchaseTaxable times the combined Tax rate, all of it IGST when inter-state,
            // otherwise rate/200 each for CGST and SGST.
            string sql =
                "SELECT s.`InvNo` AS invNo, MAX(s.`BillNo`) AS billNo, DATE_FORMAT(MIN(s.`Date`), '%Y-%m-%d') AS d,\r\n" +
                "       MAX(IFNULL(sp.`Supplier`, '')) AS supplier, MAX(UPPER(TRIM(IFNULL(sp.`GST`, '')))) AS gstin,\r\n" +
                $"       MAX({IsPurchaseReturn}) AS isReturn,\r\n" +
                $"       SUM({PurchaseTaxable}) AS taxable,\r\n" +
                $"       SUM(IF(s.`intersate` = '1', {PurchaseTaxable} * s.`Tax` / 100, 0)) AS igst,\r\n" +
                $"       SUM(IF(s.`intersate` = '1', 0, {PurchaseTaxable} * s.`Tax` / 200)) AS half,\r\n" +
                $"       SUM({PurchaseTaxable} * s.`Cess` / 100) AS cess\r\n" +
                "FROM `inventory` s LEFT JOIN `supplier` sp ON sp.`SupplierId` = s.`SupplierId`\r\n" +
                $"WHERE s.`Ref` != 'Disable' AND s.`Mode` != 'StockAdjustment' AND {Range("s.`Date`", from, to)}{PelbeVanBranchScope.ReportAnd("s.`outlet_id`")}\r\n" +
                "  AND (s.`Mode` IN ('Purchase','InterBranchPurchase','Return','PurchaseReturn') OR LOWER(COALESCE(s.`Ref`,'')) = 'return')\r\n" +
                "GROUP BY s.`InvNo`;";
            var list = new List<Doc>();
            // CGST and SGST are both read from the single half column, so they are always equal. A
            // date that fails to parse leaves Date null.
            await foreach (var d in PelbeVanDb.MySQLStreamAsync(sql, q => new Doc {
                       Reference = PelbeVanDb.SafeStr(q, "invNo"), Number = PelbeVanDb.SafeStr(q, "billNo"),
                       Date = DateTime.TryParseExact(PelbeVanDb.SafeStr(q, "d"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : (DateTime?)null,
                       Supplier = PelbeVanDb.SafeStr(q, "supplier"), Gstin = PelbeVanDb.SafeStr(q, "gstin"),
                       Kind = Num(q["isReturn"]) != 0 ? "DebitNote" : "Invoice",
                       Taxable = R2(Num(q["taxable"])), Igst = R2(Num(q["igst"])), Cgst = R2(Num(q["half"])), Sgst = R2(Num(q["half"])), Cess = R2(Num(q["cess"]))
                   }, cs)) list.Add(d);
            return list;
        }

        /// <summary>
        /// Which input tax head an account is: "I", "C", "S", "X" (cess) or "" for none.
        /// Accounts with a GSTIN are parties, and output tax accounts are never input heads.
        /// </summary>
        private static string InputTaxHead(string id, string name, string gstin) {
            // An account carrying a GSTIN is treated as a party, never a tax head, whatever its
            // name.
            if (gstin != "") return "";
            string n = (name ?? "").Trim().ToUpperInvariant(), code = (id ?? "").Trim().ToUpperInvariant();
            // Names starting with O/P, OP or OUTPUT, and ids starting with OP followed by a
            // letter, count as output tax and are ruled out before any head test.
            if (Regex.IsMatch(n, @"^(O\s*/\s*P|OP\b|OUT\s*PUT)") || Regex.IsMatch(code, "^OP[A-Z]")) return "";
            // Heads are tested in the order IGST, CGST, then SGST or UTGST, so a name containing
            // both IGST and CGST counts as IGST.
            if (n.Contains("IGST")) return "I";
            if (n.Contains("CGST")) return "C";
            if (n.Contains("SGST") || n.Contains("UTGST")) return "S";
            // CESS must stand as a whole word, so a name like PROCESSING CHARGES does not count as
            // cess.
            return Regex.IsMatch(n, @"\bCESS\b") ? "X" : "";
        }

        /// <summary>
        /// One journal line. Voucher is jvno and ac joined with | and serves as the grouping key,
        /// while Jvno alone builds the reference.
        /// </summary>
        private sealed record JournalLine(string Voucher, string Jvno, DateTime? Date, double Debit, double Credit, string Memo, string AccId, string Name, string Gstin);

        /// <summary>
        /// Journal vouchers that post input tax, one row per voucher: tax from the tax-head lines, the supplier from the
        /// largest opposite-side account (one with a GSTIN first), and the taxable from the remaining lines.
        /// </summary>
        public static async Task<List<Doc>> BookJournalsAsync(DateTime from, DateTime to, string cs = "") {
            // Selects every line of each voucher that has, in the date range, at least one line
            // whose Particuler names a GST head. The lines are ordered so that each voucher's
            // lines arrive together.
            string sql =
                "SELECT j.`jvno` AS jvno, j.`ac` AS ac, DATE_FORMAT(j.`Date`, '%Y-%m-%d') AS d, j.`Debit` AS debit, j.`Credit` AS credit,\r\n" +
                "       COALESCE(NULLIF(TRIM(j.`Memo`), ''), TRIM(COALESCE(j.`moredetails`->>'$.Note', ''))) AS memo,\r\n" +
                "       j.`ParticulerId` AS accId, COALESCE(NULLIF(a.`AccountName`, ''), j.`Particuler`) AS name,\r\n" +
                "       UPPER(TRIM(IFNULL(a.`TaxRegNo`, ''))) AS gstin\r\n" +
                "FROM `journal` j LEFT JOIN `accounts` a ON a.`id` = j.`ParticulerId`\r\n" +
                $"WHERE COALESCE(j.`moredetails`->>'$.status', 'active') != 'disable' AND {Range("j.`Date`", from, to)}{PelbeVanBranchScope.ReportAnd("j.`outlet_id`")}\r\n" +
                "  AND (j.`jvno`, j.`ac`) IN (SELECT t.`jvno`, t.`ac` FROM `journal` t\r\n" +
                $"                             WHERE {Range("t.`Date`", from, to)} AND UPPER(t.`Particuler`) REGEXP 'IGST|CGST|SGST|UTGST|CESS')\r\n" +
                "ORDER BY j.`jvno`, j.`ac`, j.`id`;";
            // Lines are gathered per voucher under the jvno|ac key.
            var vouchers = new Dictionary<string, List<JournalLine>>();
            await foreach (var line in PelbeVanDb.MySQLStreamAsync(sql, q => new JournalLine(
                               PelbeVanDb.SafeStr(q, "jvno") + "|" + PelbeVanDb.SafeStr(q, "ac"), PelbeVanDb.SafeStr(q, "jvno"),
                               DateTime.TryParseExact(PelbeVanDb.SafeStr(q, "d"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : (DateTime?)null,
                               Num(q["debit"]), Num(q["credit"]), PelbeVanDb.SafeStr(q, "memo"), PelbeVanDb.SafeStr(q, "accId"), PelbeVanDb.SafeStr(q, "name"), PelbeVanDb.SafeStr(q, "gstin")), cs)) {
                if (!vouchers.TryGetValue(line.Voucher, out var lines)) vouchers[line.Voucher] = lines = new List<JournalLine>();
                lines.Add(line);
            }

            var docs = new List<Doc>();
            foreach (var lines in vouchers.Values) {
                var doc = new Doc { Reference = "JV " + lines[0].Jvno };
                var others = new List<JournalLine>();
                foreach (var l in lines) {
                    // A line's signed amount is debit minus credit, so a debited tax head adds and
                    // a credited one subtracts.
                    double amount = l.Debit - l.Credit;
                    switch (InputTaxHead(l.AccId, l.Name, l.Gstin)) {
                        case "I": doc.Igst += amount; break;
                        case "C": doc.Cgst += amount; break;
                        case "S": doc.Sgst += amount; break;
                        case "X": doc.Cess += amount; break;
                        // Non-tax lines are kept for finding the supplier and the taxable;
                        // continue skips the date and memo capture below.
                        default: others.Add(l); continue;
                    }
                    // Date and number come from the first tax-head line that has them, with the
                    // line's Memo standing as the document number.
                    doc.Date ??= l.Date;
                    if (doc.Number == "") doc.Number = l.Memo;
                }
                double tax = doc.Igst + doc.Cgst + doc.Sgst + doc.Cess;
                // Vouchers whose tax heads net to zero are dropped.
                if (Math.Abs(tax) < 0.005) continue;

                // Net debited tax is an input credit, booked as an Invoice. Net credited tax is a
                // reversal, a DebitNote, and its party is then looked for on the debit side.
                bool credit = tax > 0; // tax debited: an input credit against the party credited
                // Groups the non-tax lines by account and keeps those with a positive total on the
                // party side: credits when tax was debited, debits otherwise.
                var parties = others.GroupBy(l => l.AccId)
                    .Select(g => (Lines: g.ToList(), Amount: g.Sum(l => credit ? l.Credit : l.Debit)))
                    .Where(g => g.Amount > 0).ToList();
                // Prefers the largest party account that has a GSTIN; only when none has one does
                // the largest account of any kind win.
                var party = parties.Where(g => g.Lines[0].Gstin != "").OrderByDescending(g => g.Amount).FirstOrDefault();
                // A default tuple has null Lines, which is how the code detects that no candidate
                // was found.
                if (party.Lines == null) party = parties.OrderByDescending(g => g.Amount).FirstOrDefault();
                if (party.Lines != null) { doc.Gstin = party.Lines[0].Gstin; doc.Supplier = party.Lines[0].Name; }
                // Every party-side account is left out of the taxable, which is the total on the
                // other side.
                var ownSide = parties.Select(g => g.Lines[0].AccId).ToHashSet();
                // Worked case: debit Purchases 1000, debit CGST 90, debit SGST 90, credit Supplier
                // 1180. That gives tax 180, the supplier taken from the credit line, and taxable
                // 1000; in a reversal the sign turns negative.
                doc.Taxable = R2((credit ? 1 : -1) * others.Where(l => !ownSide.Contains(l.AccId)).Sum(l => credit ? l.Debit : l.Credit));
                doc.Kind = credit ? "Invoice" : "DebitNote";
                // Heads are rounded only after the taxable has been worked out.
                doc.Igst = R2(doc.Igst); doc.Cgst = R2(doc.Cgst); doc.Sgst = R2(doc.Sgst); doc.Cess = R2(doc.Cess);
                docs.Add(doc);
            }
            return docs;
        }

        /// <summary>
        /// A document number reduced to letters and digits, with leading zeros dropped (INV-001 vs INV-1):
        /// portal and books rarely format numbers the same way.
        /// </summary>
        public static string NormaliseNumber(string n) {
            var sb = new StringBuilder();
            // Keeps only letters and digits in upper case, so inv/001 becomes INV001.
            foreach (char c in (n ?? "").ToUpperInvariant()) if (char.IsLetterOrDigit(c)) sb.Append(c);
            // Strips zeros that lead a run of digits but keeps a last zero: INV001 becomes INV1
            // and 000 becomes 0, while the zeros in 1001 stay because they follow another digit.
            return Regex.Replace(sb.ToString(), @"(?<![0-9])0+(?=[0-9])", "");
        }

        /// <summary>Both rows on the same side of zero, so an invoice never pairs with a credit note.</summary>
        internal static bool SameSign(Doc p, Doc b) => p.Taxable >= 0 == b.Taxable >= 0;

        /// <summary>
        /// Pairs portal rows with books rows. Exact = same supplier + document no (normalised) + same sign.
        /// Probable = same supplier + same sign + amounts within tolerance + dates at most 5 days apart. Everything left over
        /// is reported: booked but not with the supplier (ITC at risk), supplier-reported but not booked (missed ITC).
        /// </summary>
        public static Gstr2bResult Match(string gstin, string period, List<Doc> portal, List<Doc> books, double tolerance = 1, List<string>? warnings = null) {
            // Both the taxable and the total tax must lie within tol. With the default tolerance
            // of 1, 1000.50 against 1000 passes and 1002 fails.
            static bool Equal(Doc p, Doc b, double tol) => Math.Abs(p.Taxable - b.Taxable) <= tol && Math.Abs(p.Tax - b.Tax) <= tol;

            var res = new Gstr2bResult { Gstin = gstin, Period = period, Warnings = warnings ?? new List<string>() };
            // Books rows without a GSTIN can never match, so they stay out of the pool and are
            // never reported as books-only.
            var pool = books.Where(b => b.Gstin != "").ToList();
            // Only untagged rows with non-zero tax are counted for the warning.
            int untagged = books.Count(b => b.Gstin == "" && b.Tax != 0);
            if (untagged > 0) res.Warnings.Add($"{untagged} purchase bill(s) or journal voucher(s) with tax are from suppliers with no GSTIN in PelbeVan, so they cannot be matched. Add the GSTIN on the supplier or its account.");

            var unmatched = new List<Doc>();
            // The exact pass runs over every portal row first, so a number match is never taken
            // over by an earlier row's amount-only match.
            foreach (var p in portal) {
                string key = NormaliseNumber(p.Number);
                // Needs an equal GSTIN, an equal non-empty normalised number and the same sign;
                // the first books row found wins.
                var exact = pool.FirstOrDefault(x => x.Gstin == p.Gstin && NormaliseNumber(x.Number) == key && key != "" && SameSign(p, x));
                if (exact != null) {
                    // A paired books row leaves the pool so that it cannot pair twice.
                    pool.Remove(exact);
                    // A number match whose amounts differ is still paired, as Mismatch, instead of
                    // being passed on to the fuzzy pass.
                    res.Rows.Add(new MatchRow { Status = Equal(p, exact, tolerance) ? "Matched" : "Mismatch", Gstin = p.Gstin, Supplier = p.Supplier != "" ? p.Supplier : exact.Supplier, Portal = p, Books = exact,
                        Note = Equal(p, exact, tolerance) ? (p.ItcAvailable ? "" : "Portal says ITC not available") : "Amounts differ" });
                }
                else unmatched.Add(p);
            }

            foreach (var p in unmatched) {
                // Fuzzy pairing needs the same GSTIN and sign, amounts within tolerance, and dates
                // at most 5 days apart when both are known; a missing date skips the date test.
                // The nearest date wins, with undated candidates ranking as 0 days.
                var fuzzy = pool.Where(x => x.Gstin == p.Gstin && SameSign(p, x) && Equal(p, x, tolerance) && (!p.Date.HasValue || !x.Date.HasValue || Math.Abs((p.Date.Value - x.Date.Value).TotalDays) <= 5))
                                .OrderBy(x => p.Date.HasValue && x.Date.HasValue ? Math.Abs((p.Date.Value - x.Date.Value).TotalDays) : 0).FirstOrDefault();
                if (fuzzy != null) {
                    pool.Remove(fuzzy);
                    // The note quotes the books bill number, or says there is none and names the
                    // JV for journal rows.
                    res.Rows.Add(new MatchRow { Status = "Probable", Gstin = p.Gstin, Supplier = p.Supplier, Portal = p, Books = fuzzy,
                        Note = fuzzy.Number == "" ? "Amounts agree; " + (fuzzy.Reference.StartsWith("JV ") ? fuzzy.Reference : "the bill in PelbeVan") + " has no bill no." : $"Amounts agree; bill no. in PelbeVan is \"{fuzzy.Number}\"" });
                }
                else res.Rows.Add(new MatchRow { Status = "In 2B only", Gstin = p.Gstin, Supplier = p.Supplier, Portal = p, Note = "Not entered in PelbeVan for these dates" });
            }
            // Leftover pool rows with any amount become books-only, and all-zero rows are dropped.
            foreach (var b in pool.Where(b => b.Tax != 0 || b.Taxable != 0)) res.Rows.Add(new MatchRow { Status = "In books only", Gstin = b.Gstin, Supplier = b.Supplier, Books = b, Note = "Supplier has not reported it: ITC at risk" });

            // Problems come first (mismatches, books-only, 2B-only), then probable and matched
            // rows, each sorted by supplier and then date.
            string[] order = { "Mismatch", "In books only", "In 2B only", "Probable", "Matched" };
            res.Rows = res.Rows.OrderBy(r => Array.IndexOf(order, r.Status)).ThenBy(r => r.Supplier).ThenBy(r => r.Portal?.Date ?? r.Books?.Date).ToList();
            return res;
        }

        /// <summary>
        /// One result line, with Portal, Books or both set according to Status.
        /// </summary>
        public sealed class MatchRow {
            public string Status { get; set; } = "";
            public string Gstin { get; set; } = "";
            public string Supplier { get; set; } = "";
            public Doc? Portal { get; set; }
            public Doc? Books { get; set; }
            /// <summary>
            /// Differences are portal minus books, with a missing side counted as zero: a 2B-only
            /// row of 1000 gives +1000.
            /// </summary>
            public double TaxableDiff => R2((Portal?.Taxable ?? 0) - (Books?.Taxable ?? 0));
            public double TaxDiff => R2((Portal?.Tax ?? 0) - (Books?.Tax ?? 0));
            public string Note { get; set; } = "";
        }

        /// <summary>
        /// Totals are computed from Rows on each read, so they follow any later change to Rows.
        /// </summary>
        public sealed class Gstr2bResult {
            public string Gstin { get; set; } = "";
            public string Period { get; set; } = "";
            public List<MatchRow> Rows { get; set; } = new();
            /// <summary>
            /// PortalTax and BooksTax add up every row's side, matched or not.
            /// </summary>
            public double PortalTax => R2(Rows.Sum(r => r.Portal?.Tax ?? 0));
            public double BooksTax => R2(Rows.Sum(r => r.Books?.Tax ?? 0));
            public double MatchedTax => R2(Rows.Where(r => r.Status == "Matched").Sum(r => r.Portal?.Tax ?? 0));
            /// <summary>
            /// The tax on books-only rows: credit taken in the books that no supplier has reported.
            /// </summary>
            public double AtRiskTax => R2(Rows.Where(r => r.Status == "In books only").Sum(r => r.Books?.Tax ?? 0));
            public List<string> Warnings { get; set; } = new();
        }

        /// <summary>Reads a GSTR-2B JSON and matches it against the purchases and journal vouchers booked in the given dates.</summary>
        public static async Task<Gstr2bResult> MatchGstr2bAsync(string json, DateTime booksFrom, DateTime booksTo, double tolerance = 1, string cs = "") {
            // Parsing throws InvalidDataException before any database call when the file is not a
            // usable 2B.
            var (gstin, period, docs, warnings) = ParseGstr2b(json);
            string own = await OwnGstinAsync(cs);
            // The GSTIN mismatch warning is inserted at the front so it leads the list, and it is
            // skipped when either GSTIN is blank.
            if (own != "" && gstin != "" && !own.Equals(gstin, StringComparison.OrdinalIgnoreCase)) warnings.Insert(0, $"This 2B is for GSTIN {gstin}, but this company's GSTIN is {own}.");
            // The books dates are given separately from the 2B period, so the caller decides how
            // wide to search.
            var books = await BookPurchasesAsync(booksFrom, booksTo, cs);
            // Purchases and journal vouchers form one books list, and Match treats them alike
            // except in the note naming a JV.
            books.AddRange(await BookJournalsAsync(booksFrom, booksTo, cs));
            return Match(gstin, period, docs, books, tolerance, warnings);
        }
    }
}
