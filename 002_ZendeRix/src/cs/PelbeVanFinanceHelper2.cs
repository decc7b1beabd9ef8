/*
 * Builds MySQL query text and runs it to fill report, allocation and MIS dashboard models for
 * receipts, payments, expenses, journals, sales, purchases and stock. Query builders return SQL
 * strings that other methods nest as subqueries: VoucherAllocationSql is shared by the two ageing
 * builders and by the customer and supplier outstanding-reference queries. Scalar totals all pass
 * through DoubleValueReturn, which turns a query error into a message box and 0. Two static fields
 * are shared by every caller: the service reference and a stock-totals cache keyed by date range
 * and outlet filter. Branch filtering comes from PelbeVanBranchScope fragments appended to each
 * WHERE clause.
 */
using MySqlConnector;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.JournalModels;
using ZendeRix.Models.Sealed;
using System.Data;
using static ZendeRix.Models.LargeQueryModel;
using System.Runtime;

namespace ZendeRix.cs
{
    /// <summary>
    /// Every member is static, so the service reference and the stock cache are process-wide and
    /// are seen by all screens that call into this class; there is no per-instance state and no
    /// locking around either field.
    /// </summary>
    public class PelbeVanFinanceHelper2
    {
        /// <summary>
        /// Public and mutable, so code can read it directly and get null; GetService is the checked
        /// accessor that throws instead. SetService is the only writer shown here.
        /// </summary>
        public static IPelbeVanFinanceHelper? _currentService;

        /// <summary>Cached /MIS/Stock + Business stock tile (same fiscal + date range).</summary>
        private static (DateTime FromDay, DateTime ToDay, string OutletKey, double OpenQty, double OpenVal, double CloseQty, double CloseVal)? _cachedStockReportTotals;

        /// <summary>
        /// Fragment that begins with " AND", so it must follow an existing WHERE condition. An
        /// expense row counts as active when its moredetails Status key is absent or holds anything
        /// other than 'disable'. MySQL JSON paths are case-sensitive, so this uses '$.Status' for
        /// the expence table.
        /// </summary>
        private const string SalesVatActiveExpenseSql =
            " AND (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable')";

        /// <summary>
        /// Journal counterpart of the fragment above; it reads the lowercase '$.status' key and
        /// needs the journal table aliased as j, which both sales-VAT preview methods do.
        /// </summary>
        private const string SalesVatActiveJournalSql =
            " AND (JSON_UNQUOTE(JSON_EXTRACT(j.moredetails, '$.status')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(j.moredetails, '$.status')) != 'disable')";
        
        /// <summary>
        /// Overwrites any earlier service; the value takes effect for every later GetService call
        /// in the process.
        /// </summary>
        public static void SetService(IPelbeVanFinanceHelper service)
        {
            _currentService = service;
        }

        public static IPelbeVanFinanceHelper GetService()
        {
            // Fails loudly rather than returning null, so callers can use the result without a
            // null check once startup has called SetService.
            if (_currentService == null)
            {
                throw new InvalidOperationException("Service not set. Please set the service using SetService method.");
            }
            return _currentService;
        }

        /// <summary>
        /// Applies each INV's invoice amount to the FIRST posted allocation row per voucher; later rows follow dues ORDER BY
        /// (avoids treating splits as Amt+Disc when only one FIFO row physically shrinks).
        /// </summary>
        public static string VoucherAllocationSql(string partyId, string duesSql, string typeFilter)
        {
            // Builds a comma list of the voucher's Reference and its moredetails InvoiceNo with
            // all spaces removed, for FIND_IN_SET and regex matching. NULLIF turns an empty
            // Reference into NULL, which CONCAT_WS skips, so no leading empty item appears.
            // Example: Reference 'INV 7' and InvoiceNo 'INV8,INV9' give 'INV7,INV8,INV9'.
            string haystack =
                "REPLACE(CONCAT_WS(',', " +
                "NULLIF(a.`Reference`,''), " +
                "COALESCE(a.`moredetails`->>'$.InvoiceNo','')), ' ', '')";
            // With no party every non-disabled voucher matching typeFilter qualifies; with a party
            // the voucher must have it on either the debit or the credit side. typeFilter is
            // pasted in raw, so it must be empty or start with AND. The trailing space is needed
            // because the callers append further AND clauses directly.
            string matchSql = string.IsNullOrEmpty(partyId)
                ? "a.`PelbevanRef` != 'Disable' " + typeFilter + " "
                : $"(a.`AccountDr` = '{PelbeVanDb.MEs(partyId)}' OR a.`AccountCr` = '{PelbeVanDb.MEs(partyId)}') " +
                  "AND a.`PelbevanRef` != 'Disable' " + typeFilter + " ";

            // JsonAppendClosingEntry may write checked allocation rows with PaidAmnt == 0 (no cash leg); do not treat
            // those as fully allocated "Amt = Amount + Disc" rows or they mask real credit-note / FIFO credit lines.
            const string tblJsonRefAlloc =
                "JSON_TABLE(a.`moredetails`->'$.creditInvModel.Data', '$[*]' COLUMNS ( " +
                "rn FOR ORDINALITY, InvoiceNo VARCHAR(64) PATH '$.InvoiceNo', " +
                "chk VARCHAR(8) PATH '$.chk' DEFAULT 'false' ON EMPTY, " +
                "PaidAmnt DECIMAL(18,4) PATH '$.PaidAmnt' DEFAULT '0' ON EMPTY)) ";

            // Kept as one expression so both HAVING comparisons below sum the same checked JSON
            // rows.
            string paidAmntSum = "SUM(j2.`PaidAmnt`)";
            // EXISTS subquery that is true when a voucher's checked JSON rows with PaidAmnt above
            // 0 add up, within 0.05, to Amount or to Amount plus Disc. HAVING without GROUP BY
            // treats all such rows as one group, and with no checked rows SUM is NULL, so EXISTS
            // is false. Used under NOT in the second branch so a voucher already fully described
            // by its JSON rows is not also split across dues.
            string excludeFullJsonPaidExists =
                "EXISTS (SELECT 1 FROM " + tblJsonRefAlloc + "j2 " +
                "WHERE j2.`chk` = 'true' AND j2.`PaidAmnt` > 0 " +
                "HAVING ABS(" + paidAmntSum + " - a.`Amount`) <= 0.05 OR ABS(" + paidAmntSum +
                " - (a.`Amount` + COALESCE(a.`moredetails`->>'$.Disc',0))) <= 0.05) ";

            // First branch: vouchers whose checked JSON rows sum to the voucher (within 0.05) emit
            // one row per invoice, and Disc is added only to the lowest ordinal row and only when
            // the rows equal Amount alone. Example: Amount 100, Disc 5, rows 60 and 40 give 65 and
            // 40; rows 60 and 45 already total Amount plus Disc and get no extra. Second branch:
            // other vouchers are matched to dues by invoice number and Amount plus Disc is split
            // by each due's share, e.g. 90 plus 10 over dues 300 and 100 gives 75 and 25; all-zero
            // dues give NULL.
            return
                "SELECT p.`Date`, p.`InvoiceNo`, p.`PaidAmnt` + " +
                "IF(p.`rn` = p.`FirstRn` AND ABS(p.`PaidSum` - p.`VoucherAmt`) <= 0.05, p.`Disc`, 0) AS 'Amt' FROM ( " +
                "SELECT a.`Date` AS 'Date', TRIM(jt.`InvoiceNo`) AS 'InvoiceNo', jt.`PaidAmnt` AS 'PaidAmnt', jt.`rn` AS 'rn', " +
                "MIN(jt.`rn`) OVER (PARTITION BY a.`id`) AS 'FirstRn', SUM(jt.`PaidAmnt`) OVER (PARTITION BY a.`id`) AS 'PaidSum', " +
                "a.`Amount` AS 'VoucherAmt', COALESCE(a.`moredetails`->>'$.Disc',0) AS 'Disc' " +
                "FROM `acctransaction` a JOIN " + tblJsonRefAlloc + "jt " +
                "WHERE " + matchSql +
                "AND jt.`chk` = 'true' AND jt.`PaidAmnt` > 0 ) p " +
                "WHERE ABS(p.`PaidSum` - p.`VoucherAmt`) <= 0.05 OR ABS(p.`PaidSum` - (p.`VoucherAmt` + p.`Disc`)) <= 0.05 " +
                "UNION ALL " +
                "SELECT a.`Date` AS 'Date', d.`InvoiceNo`, " +
                "(a.`Amount` + COALESCE(a.`moredetails`->>'$.Disc',0)) * d.`Due` / NULLIF(SUM(d.`Due`) OVER (PARTITION BY a.`id`),0) AS 'Amt' " +
                "FROM `acctransaction` a JOIN (" + duesSql + ") d " +
                "ON (" +
                "FIND_IN_SET(d.`InvoiceNo`, " + haystack + ") > 0 " +
                "OR FIND_IN_SET(REPLACE(d.`InvoiceNo`, ' ', ''), " + haystack + ") > 0 " +
                "OR " + haystack + " REGEXP CONCAT('\\\\b', REPLACE(d.`InvoiceNo`, ' ', ''), '\\\\b') " +
                "OR " + haystack + " REGEXP CONCAT('\\\\b', d.`InvoiceNo`, '\\\\b') " +
                ") " +
                "WHERE " + matchSql +
                "AND NOT " + excludeFullJsonPaidExists +
                "";
        }

        /// <summary>Branch / date clauses for top-level <c>acctransaction a</c> in report lists (no alias in existing inline SQL).</summary>
        public static string ReportAccTransAnd(string alias = "")
        {
            // In consolidated mode a single space is returned, so neither the outlet filter nor
            // the opening-balance exclusion applies. Otherwise opening entries are excluded by
            // Type or by PelbevanRef.
            if (PelbeVanBranchScope.ReportIsConsolidated)
            {
                // The single space keeps callers that concatenate this fragment between other
                // clauses syntactically valid.
                return " ";
            }

            // Prefix for column names, so alias "a" produces a.`outlet_id`; an empty alias leaves
            // the columns unqualified, which only works when acctransaction is the sole table with
            // those column names.
            string p = string.IsNullOrEmpty(alias) ? "" : alias + ".";
            // COALESCE turns NULL Type or PelbevanRef into '' so rows without those values are
            // kept rather than dropped by a NULL comparison.
            return PelbeVanBranchScope.ReportAnd(p + "`outlet_id`")
                   + $" AND COALESCE({p}`Type`,'') != 'OpeningBalance' AND COALESCE({p}`PelbevanRef`,'') != 'Opening' ";
        }

        /// <summary>
        /// One row per sales invoice number, excluding returns and disabled bills. Due comes from
        /// PayX.TDue in the matching moredetails row; with no row or no key the LEFT JOIN and
        /// COALESCE yield 0, so such invoices still appear but receive a zero share in
        /// VoucherAllocationSql. extraWhere must be empty or start with AND.
        /// </summary>
        public static string SalesDuesForAllocationSql(string extraWhere = "") =>
            // Use MAX() so duplicate moredetails rows (same InvoiceNo) never double-count Due.
            "SELECT s.`InvoiceNo` AS 'InvoiceNo', MAX(CAST(COALESCE(m.`MoreDetails`->>'$.PayX.TDue',0) AS DECIMAL(18,4))) AS 'Due' " +
            "FROM `sales_items` s LEFT JOIN `moredetails` m ON s.`InvoiceNo`=m.`RefNo` AND m.`Table`='sales_items' AND m.`mode`=s.`invoicetype` " +
            "WHERE s.`invoicetype`!='Return' AND s.`Billstatus` != 'Disable' " + extraWhere + " GROUP BY s.`InvoiceNo` ";

        /// <summary>
        /// One row per purchase invoice: Due is invTotal minus TWallet from the purchase
        /// moredetails row, e.g. 500 minus 120 gives 380. Disabled rows, rows whose Ref is 'return'
        /// in any case, and Mode 'Return' or 'Damage' rows are excluded; extraWhere must be empty
        /// or start with AND.
        /// </summary>
        public static string PurchaseDuesForAllocationSql(string extraWhere = "") =>
            "SELECT inventory.`InvNo` AS 'InvoiceNo', MAX(CAST(COALESCE(m.`MoreDetails`->>'$.PayX.invTotal',0) - COALESCE(m.`MoreDetails`->>'$.PayX.TWallet',0) AS DECIMAL(18,4))) AS 'Due' " +
            "FROM `inventory` LEFT OUTER JOIN (SELECT * FROM moredetails WHERE `Table` = 'inventory' AND `mode`='purchase') m ON inventory.`InvNo`=`m`.RefNo " +
            "WHERE inventory.`Ref` != 'Disable' AND LOWER(COALESCE(inventory.`Ref`, '')) != 'return' AND COALESCE(inventory.`Mode`, '') NOT IN ('Return', 'Damage') " + extraWhere + " GROUP BY inventory.`InvNo` ";

        /// <summary>Individual dues + voucher-key allocations — used by ageing reports.</summary>
        public static string AgeingReceiptCreditSql(string duesSql, string costCenterFilter = "")
        {
            // A voucher counts as multi-invoice when either its Reference or its moredetails
            // InvoiceNo contains a comma; this test splits receipts between the two halves of the
            // result.
            string combinedRef =
                "(INSTR(COALESCE(a.`Reference`,''), ',') > 0 OR INSTR(COALESCE(a.`moredetails`->>'$.InvoiceNo',''), ',') > 0)";

            // Single-reference receipts whose Reference equals a due invoice number, either
            // exactly or after removing spaces, credit that invoice with their whole Amount plus
            // Disc. Empty references are skipped. duesSql is embedded twice, so it runs as two
            // separate subqueries.
            string directAlloc =
                "SELECT a.`Reference` AS 'InvoiceNo', (a.`Amount` + COALESCE(a.`moredetails`->>'$.Disc',0)) AS 'Amt' " +
                "FROM `acctransaction` a " +
                $"WHERE a.`Type` = 'Receipt' AND a.`PelbevanRef` != 'Disable' {costCenterFilter} " +
                $"AND NOT {combinedRef} " +
                "AND a.`Reference` != '' AND (a.`Reference` IN (SELECT d.`InvoiceNo` FROM ("
                + duesSql + ") d) OR REPLACE(a.`Reference`, ' ', '') IN (SELECT REPLACE(d.`InvoiceNo`, ' ', '') FROM ("
                + duesSql + ") d))";

            // Comma-referenced receipts are sent through VoucherAllocationSql with no party, so
            // each voucher is split across the invoices it names; because this filter requires the
            // comma and the direct half forbids it, no receipt is counted by both halves.
            string voucherRefSplit = "SELECT v.`InvoiceNo`, v.`Amt` FROM (" + VoucherAllocationSql("",
                duesSql,
                "AND a.`Type` = 'Receipt' " + costCenterFilter + " AND " + combinedRef + " ") + ") v";

            // Rows are not summed here; an invoice appears once per allocating voucher and any
            // totalling is left to the enclosing query.
            return directAlloc + " UNION ALL " + voucherRefSplit;
        }

        /// <summary>
        /// Same two-part structure as AgeingReceiptCreditSql, restricted to Type 'Payment';
        /// costCenterFilter is inserted raw, so it must be empty or start with AND.
        /// </summary>
        public static string AgeingPaymentCreditSql(string duesSql, string costCenterFilter = "")
        {
            string combinedRef =
                "(INSTR(COALESCE(a.`Reference`,''), ',') > 0 OR INSTR(COALESCE(a.`moredetails`->>'$.InvoiceNo',''), ',') > 0)";

            string directAlloc =
                "SELECT a.`Reference` AS 'InvoiceNo', (a.`Amount` + COALESCE(a.`moredetails`->>'$.Disc',0)) AS 'Amt' " +
                "FROM `acctransaction` a " +
                $"WHERE a.`Type` = 'Payment' AND a.`PelbevanRef` != 'Disable' {costCenterFilter} " +
                $"AND NOT {combinedRef} " +
                "AND a.`Reference` != '' AND (a.`Reference` IN (SELECT d.`InvoiceNo` FROM ("
                + duesSql + ") d) OR REPLACE(a.`Reference`, ' ', '') IN (SELECT REPLACE(d.`InvoiceNo`, ' ', '') FROM ("
                + duesSql + ") d))";

            string voucherRefSplit = "SELECT v.`InvoiceNo`, v.`Amt` FROM (" + VoucherAllocationSql("",
                duesSql,
                "AND a.`Type` = 'Payment' " + costCenterFilter + " AND " + combinedRef + " ") + ") v";

            return directAlloc + " UNION ALL " + voucherRefSplit;
        }
        /// <summary>
        /// Builds the customer's open-invoice list: every source row becomes DEBIT or CREDIT keyed
        /// by an invoice or journal number, the outer query sums per InvoiceNo, rounds CREDIT minus
        /// DEBIT to the currency decimals, and keeps only positive balances. chk is a constant
        /// false that starts each row unchecked.
        /// </summary>
        public static string ReceiptRefQuery(string cusid)
        {
            // Subtracted from each return total, so an advance recorded on the return reduces how
            // much that return offsets the earlier invoice.
            string ExqueryModifer = $"-COALESCE(m.`MoreDetails`->>'$.Orderx.AdvanceAmount',0) ";
            // Join fragment ending in an ON condition; the return branch appends AND
            // m.`mode`='Return' directly after it, so that extra test joins the ON clause rather
            // than the WHERE.
            string moreDetailsExquery = $"left outer join moredetails m ON s.`InvoiceNo`=`m`.RefNo AND m.`Table`='sales_items' AND m.`mode`=s.`invoicetype` ";
            // Number of decimal places from the runtime currency settings, inserted into every
            // ROUND in the query.
            string decimaltoround = PelbevanPref._runtime._CurrencyList.CurrencyDecimal.ToString();
            // A null customer id becomes an empty string before being quoted into the SQL, so the
            // query still builds and simply matches customers with an empty id.
            string cusidSql = PelbeVanDb.MEs(cusid ?? "");

            // Same shape as SalesDuesForAllocationSql but limited to this customer, so voucher
            // amounts are only spread across this customer's invoices.
            string duesAgg =
                "SELECT s.`InvoiceNo` AS 'InvoiceNo', MAX(CAST(COALESCE(m.`MoreDetails`->>'$.PayX.TDue',0) AS DECIMAL(18,4))) AS 'Due' " +
                "FROM `sales_items` s LEFT JOIN `moredetails` m ON s.`InvoiceNo`=m.`RefNo` AND m.`Table`='sales_items' AND m.`mode`=s.`invoicetype` " +
                $"WHERE s.`Cosid`= '{cusidSql}' AND s.`invoicetype`!='Return' AND s.`Billstatus` != 'Disable' GROUP BY s.`InvoiceNo` ";

            // Worked case: an invoice with TDue 1000, a return pointing to it whose negated total
            // is 200, and receipts allocating 300 produce DEBIT 500 and CREDIT 1000, so GTotal is
            // 500; fully settled invoices reach 0 and are filtered out. Returns are keyed by their
            // Orderx.PrevInvno, journals by jvno and expenses by PayeeRef or moredetails
            // InvoiceNo, which is how each lands on the right invoice.
            string query =
                $"SELECT * FROM ( " +
                $"SELECT false AS 'chk', ROUND(SUM(CREDIT) - SUM(DEBIT), {decimaltoround}) AS 'GTotal', Date(`Date`) as 'Date', `InvoiceNo`,'' as 'BillNo' FROM ( SELECT 0 AS 'DEBIT', " +

                $"((CASE WHEN JSON_VALID(m.moredetails) " +
                $"Then m.moredetails->>'$.PayX.TDue' ELSE null END)) AS 'CREDIT', '' as 'BillNo', `Date`, `InvoiceNo` FROM `sales_items` s {moreDetailsExquery} WHERE `Cosid`= '{cusidSql}' AND `invoicetype`!='Return' " +
                $"AND `Billstatus` != 'Disable' AND ( `ccc` IN ('Credit','Due') OR (((CASE WHEN JSON_VALID(m.moredetails) THEN m.moredetails->>'$.PayX.TDue' ELSE null END) > 0))) GROUP BY `InvoiceNo`, `invoicetype` " +
                $"UNION ALL " +
                $"SELECT (GTotal {ExqueryModifer}) AS 'DEBIT', 0 AS 'CREDIT','' as 'BillNo', `Date`, COALESCE(m.`MoreDetails`->>'$.Orderx.PrevInvno','') AS 'InvoiceNo' FROM (SELECT SUM(GTotal * -1) AS 'GTotal', `Cosid`,`InvoiceNo`,`invoicetype`,`Billstatus`,`Date`  FROM `sales_items`  WHERE `Cosid`= '{cusidSql}' AND `invoicetype`='Return' AND `Billstatus` != 'Disable' GROUP BY `InvoiceNo`, `invoicetype` ) s " +
                $"{moreDetailsExquery} AND m.`mode`='Return' WHERE `Cosid`= '{cusidSql}' AND `invoicetype`='Return' AND `Billstatus` != 'Disable' GROUP BY `InvoiceNo`, `invoicetype`  " +
                $"UNION ALL " +
                $"SELECT SUM(v.`Amt`) AS 'DEBIT', 0 AS 'CREDIT', '' AS 'BillNo', MIN(v.`Date`) AS 'Date', v.`InvoiceNo` " +
                $"FROM ({VoucherAllocationSql(cusid, duesAgg, "AND a.`Type` NOT IN ('Invoice','Roundoff') ")}) v GROUP BY v.`InvoiceNo` " +
                $"UNION ALL " +
                $"SELECT Credit AS 'DEBIT', 0 AS 'CREDIT', '' as 'BillNo', `Date`, `jvno` AS 'InvoiceNo' FROM journal WHERE `ParticulerId` = '{cusidSql}' AND " +
                $"`jvno` != '' and COALESCE(moredetails->>'$.status','') != 'disable' AND COALESCE(moredetails->>'$.Disc', 'UNKNOWN' ) = 0 GROUP BY `jvno` " +
                $"UNION ALL " +
                $"SELECT Debit AS 'DEBIT', 0 AS 'CREDIT', '' as 'BillNo', `Date`, `jvno` AS 'InvoiceNo' FROM journal WHERE `ParticulerId` = '{cusidSql}' AND " +
                $"`jvno` != '' and COALESCE(moredetails->>'$.status','') != 'disable' AND COALESCE(moredetails->>'$.Disc', 'UNKNOWN' ) = 0 GROUP BY `jvno` " +
                $"UNION ALL " +
                $"SELECT COALESCE(SUM(`Amount`),0) AS 'DEBIT', 0 AS 'CREDIT', '' as 'BillNo', MIN(`Date`) AS 'Date', " +
                $"COALESCE(NULLIF(`PayeeRef`,''), `moredetails`->>'$.InvoiceNo') AS 'InvoiceNo' FROM `expence` WHERE `Payee` = '{cusidSql}' " +
                $"AND COALESCE(NULLIF(`PayeeRef`,''), `moredetails`->>'$.InvoiceNo') IS NOT NULL AND COALESCE(NULLIF(`PayeeRef`,''), `moredetails`->>'$.InvoiceNo') != '' GROUP BY COALESCE(NULLIF(`PayeeRef`,''), `moredetails`->>'$.InvoiceNo') " + 
                $")x group by InvoiceNo) y WHERE GTotal > 0";
            return query;
        }
        /// <summary>
        /// Supplier counterpart of ReceiptRefQuery: purchase dues are CREDIT, allocations, purchase
        /// returns, journals, expenses and optional transport settlements are the other legs, and
        /// only invoices with a positive rounded balance are kept.
        /// </summary>
        public static string PaymentRefQuery(string supid)
        {
            string decimalToRound = PelbevanPref._runtime._CurrencyList.CurrencyDecimal.ToString();
            string supidSql = PelbeVanDb.MEs(supid ?? "");

            string duesAgg =
                "SELECT `InvNo` AS 'InvoiceNo', MAX(CAST(COALESCE(m.`MoreDetails`->>'$.PayX.invTotal',0) - COALESCE(m.`MoreDetails`->>'$.PayX.TWallet',0) AS DECIMAL(18,4))) AS 'Due' " +
                "FROM `inventory` LEFT OUTER JOIN (SELECT * FROM moredetails WHERE `Table` = 'inventory' AND `mode`='purchase') m ON " +
                $"`inventory`.`InvNo`=`m`.RefNo WHERE `SupplierId`= '{supidSql}' AND `Ref` != 'Disable' GROUP BY `InvNo` ";

            // Stays empty unless the transport module reports ready, so the outer UNION ALL gets
            // no extra branch.
            string transportSettleSql = "";
            if (PelbeVanTransport.IsReady())
            {
                // Adds transport settlement dues so vouchers that reference settlement numbers can
                // also be split by VoucherAllocationSql.
                duesAgg =
                duesAgg + "UNION ALL " + PelbeVanTransportSettlement.DuesSql(supid) + " ";
                // Each posted settlement for this supplier adds its net amount as CREDIT keyed by
                // settlement number. UNION ALL matches columns by position, so every branch keeps
                // DEBIT, CREDIT, Date, InvoiceNo, BillNo in that order; the 'Reference' alias on
                // later branches is ignored and their value lands under InvoiceNo.
                transportSettleSql =
                    "UNION ALL SELECT 0 AS 'DEBIT', ROUND(`net_amount`, " + decimalToRound + ") AS 'CREDIT', `settle_date` AS 'Date', `settlement_no` AS 'InvoiceNo', `settlement_no` AS 'BillNo' " +
                "FROM `transport_owner_settlement` WHERE `owner_supplier_id` = '" + PelbeVanDb.MEs(supid) + "' AND `status` = 'Posted' ";
            }

            // An invoice is listed when its moredetails marks it Due, sets UsePartDue or XPart to
            // 'true', or has TDue above 0. A purchase return's total is the PurchaseReturn Total
            // when nonzero, else rebuilt per line as (|Qty| × price × unit convert − discount) ×
            // (1 + Tax/100): −2 × 50, convert 1, discount 5, tax 10 gives 104.5. Returns offset
            // the invoice named in RetInvNo or a single-entry ReturnPurchases list; unlinked
            // returns are dropped.
            string _PaymentRefQuery =
                $"SELECT * FROM ( " +
                $"SELECT false AS 'chk', Round(SUM(CREDIT) - SUM(DEBIT) ,{decimalToRound}) AS 'GTotal',BillNo,  Date(`Date`) as 'Date', `InvoiceNo` FROM( " +
                $"SELECT 0 AS 'DEBIT', ROUND((COALESCE(m.`MoreDetails`->>'$.PayX.invTotal',0) - COALESCE(m.`MoreDetails`->>'$.PayX.TWallet',0)),{decimalToRound}) AS 'CREDIT', `Date`, `InvNo` AS 'InvoiceNo',`BillNo` as 'BillNo' FROM `inventory` " +
                $"LEFT OUTER JOIN (SELECT * FROM moredetails WHERE `Table` = 'inventory' AND `mode`='purchase') m ON `inventory`.`InvNo`=`m`.RefNo " +
                $"WHERE `SupplierId`= '{supidSql}'and ( (CASE WHEN JSON_VALID(m.moredetails) THEN m.moredetails->>'$.ccc' ELSE null END) = 'Due' OR ((((CASE WHEN JSON_VALID(m.moredetails) THEN m.moredetails->>'$.PayX.UsePartDue' ELSE null END) " +
                $"='true' OR (CASE WHEN JSON_VALID(m.moredetails) THEN m.moredetails->>'$.PayX.XPart' ELSE null END) ='true') " +
                $" OR (CASE WHEN JSON_VALID(m.moredetails) THEN m.moredetails->>'$.PayX.TDue' ELSE null END) > 0))) and Ref != 'Return' AND " +
                $"`Ref` != 'Disable' GROUP BY `InvNo` " +
                $"UNION ALL " +
                $"SELECT ROUND(SUM(v.`Amt`), {decimalToRound}) AS 'DEBIT', 0 AS 'CREDIT', MIN(v.`Date`) AS 'Date', v.`InvoiceNo`, '' AS 'BillNo' " +
                $"FROM ({VoucherAllocationSql(supid, duesAgg, "")}) v GROUP BY v.`InvoiceNo` " +
                $"UNION ALL " +
                $"SELECT ROUND(COALESCE(SUM(rtn_hdr.ReturnTotal), 0), {decimalToRound}) AS 'DEBIT', 0 AS 'CREDIT', " +
                $"MIN(rtn_hdr.`Date`) AS 'Date', rtn_hdr.PrevInvNo AS 'InvoiceNo', '' AS 'BillNo' FROM ( " +
                $"SELECT s.`InvNo`, MIN(s.`Date`) AS `Date`, " +
                $"COALESCE(NULLIF(COALESCE(s.`moredetails`->>'$.RetInvNo', ''), ''), " +
                $"(SELECT IF(JSON_LENGTH(COALESCE(rm.moredetails->'$.Orderx.ReturnPurchases', JSON_ARRAY())) = 1, " +
                $" JSON_UNQUOTE(JSON_EXTRACT(rm.moredetails, '$.Orderx.ReturnPurchases[0]')), NULL) " +
                $" FROM moredetails rm WHERE rm.`RefNo` = s.`InvNo` AND rm.`Table` = 'inventory' AND rm.`mode` = 'PurchaseReturn' LIMIT 1)) AS PrevInvNo, " +
                $"COALESCE(NULLIF(MAX(CAST(COALESCE(rm.moredetails->>'$.Total', '0') AS DECIMAL(18,4))), 0), " +
                $"ROUND(SUM(ROUND((ABS(s.`Qty`) * s.`ItemBuyingPrice` * " +
                $"COALESCE(CAST(s.`moredetails`->>'$.UnitOfMain.Convert' AS DECIMAL(18,4)), 1) - s.`itemDiscount`) * (1 + COALESCE(s.`Tax`, 0) / 100), {decimalToRound})), {decimalToRound})) AS ReturnTotal " +
                $"FROM inventory s LEFT JOIN moredetails rm ON rm.`RefNo` = s.`InvNo` AND rm.`Table` = 'inventory' AND rm.`mode` = 'PurchaseReturn' " +
                $"WHERE s.`SupplierId` = '{supidSql}' AND s.`Ref` != 'Disable' AND " +
                $"(COALESCE(s.`Mode`, '') = 'Return' OR LOWER(COALESCE(s.`Ref`, '')) = 'return') GROUP BY s.`InvNo` " +
                $") rtn_hdr WHERE rtn_hdr.PrevInvNo IS NOT NULL AND rtn_hdr.PrevInvNo != '' GROUP BY rtn_hdr.PrevInvNo " +
                $"UNION ALL " +
                $"SELECT ROUND(SUM(Credit),{decimalToRound}) AS 'DEBIT', 0 AS 'CREDIT', `Date`, `jvno` AS 'Reference','' as 'BillNo' FROM journal WHERE `ParticulerId` = '{supidSql}' and `jvno` != '' and COALESCE(moredetails->>'$.status','') != 'disable'  AND COALESCE(moredetails->>'$.Disc', 'UNKNOWN' ) = 0 GROUP BY `jvno` " +
                $"UNION ALL " +
                $"SELECT ROUND(SUM(`Amount`), {decimalToRound}) AS 'DEBIT','0' AS 'CREDIT', `Date`, `RefNo` AS 'Reference', '' as 'BillNo' FROM `expence` WHERE `Payee` = '{supidSql}' GROUP BY `Reference` " +
                $"UNION ALL " +
                $"SELECT ROUND(SUM(Debit),{decimalToRound}) AS 'DEBIT', 0 AS 'CREDIT', `Date`, `jvno` AS  'Reference','' as 'BillNo' FROM journal WHERE `ParticulerId` = '{supidSql}' AND `jvno` != '' and COALESCE(moredetails->>'$.status','') != 'disable'  AND COALESCE(moredetails->>'$.Disc', 'UNKNOWN' ) = 0 GROUP BY `jvno` " +
                $"{transportSettleSql}" +
                $")x  " +
                $"GROUP BY InvoiceNo )y WHERE GTotal > 0";
            return _PaymentRefQuery;
        }
        /// <summary>
        /// Returns the expense rows and the totals as two DataTables for printing one expense
        /// voucher, or null when the id is blank or nothing is found.
        /// </summary>
        public static async Task<(DataTable, DataTable)?> LoadExpensePrintDataAsync(string expId)
        {
            // A null id is treated as empty and surrounding spaces are removed before the lookup.
            var key = (expId ?? "").Trim();
            if (key.Length == 0)
                return null;

            var mainModel = new ExpenceReportMain();
            // The id is added already quoted because LoadExpenceReport joins this list straight
            // into an IN (...) clause.
            mainModel.ExpenceIdList?.Add("'" + PelbeVanDb.MEs(key) + "'");
            await LoadExpenceReport(mainModel);

            // Only the first report group is used, so the print holds the data for one expense id.
            var first = mainModel.ExpReportLists?.FirstOrDefault();
            if (first == null || first.expenceList.Count == 0)
                return null;

            // The second table is built from TotalCalc, so it carries the totals computed by the
            // report model for that expense.
            return (first.expenceList.ToDataTablex(), ZendeRixHelper.ToDataTablex1(first.TotalCalc));
        }
        /// <summary>
        /// Fills mainModel from the expence table, either for an explicit id list or for the search
        /// filters, then asks the model to build its view. Errors are shown as a message box and
        /// leave the model with whatever rows were added before the failure.
        /// </summary>
        public static async Task LoadExpenceReport(ExpenceReportMain mainModel)
        {
            string _formTo = "";
            string _searchExpQry = "";
            string _rsaccountSer = "";
            
            try
            {
                // Runs before any filter is read, so the filters below are taken from the model as
                // it stands after this call.
                mainModel.Dispose();
                // "-10" and an empty value both mean no cost-centre restriction.
                if (mainModel.SearchExpence.CostCentre != "-10" && !string.IsNullOrEmpty(mainModel.SearchExpence.CostCentre))
                {
                    _formTo = " AND COALESCE(moredetails->>'$.centres', '') = '" + PelbeVanDb.MEs(mainModel.SearchExpence.CostCentre) + "'";
                }
                // Blank or "All" means every account; otherwise only expenses booked against that
                // account id are kept.
                if (!string.IsNullOrWhiteSpace(mainModel.SearchExpence.Accounts) && mainModel.SearchExpence.Accounts != "All")
                {
                    _rsaccountSer = " AND `account`='" + PelbeVanDb.MEs(mainModel.SearchExpence.Accounts) + "' ";
                }
                // The search text is lowercased and matched anywhere in PayeeRef, PayeeName or
                // RefNo, each compared in lower case.
                if (!string.IsNullOrEmpty(mainModel.SearchExpence.SearchExp))
                {
                    _searchExpQry = $" AND ( LOWER(`PayeeRef`) LIKE '%{PelbeVanDb.MEs(mainModel.SearchExpence.SearchExp.ToLower())}%' OR " +
                        $"LOWER(`PayeeName`) LIKE '%{PelbeVanDb.MEs(mainModel.SearchExpence.SearchExp.ToLower())}%' OR " +
                        $"LOWER(`RefNo`) LIKE '%{PelbeVanDb.MEs(mainModel.SearchExpence.SearchExp.ToLower())}%' ) ";
                }

                // Date Format and Operator Building
                string _fromdatemy = mainModel.SearchExpence.DateFrom.ToString("yyyy-MM-dd");
                string _todatemy = mainModel.SearchExpence.DateTo.ToString("yyyy-MM-dd");
                // Three exclusive modes: credit notes only, schema credit notes only, or neither.
                // In the default mode rows where the CreditNote or Type key is absent count as
                // ordinary expenses and are kept.
                string creditNoteFilter = mainModel.SearchExpence.IsCreditNoteReport
                    ? " AND JSON_EXTRACT(moredetails, '$.CreditNote') = CAST('true' AS JSON)"
                    : mainModel.SearchExpence.IsSchemaCreditNoteReport
                        ? " AND JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Type')) = 'SchemaCreditNote'"
                        : " AND (JSON_EXTRACT(moredetails, '$.CreditNote') IS NULL OR JSON_EXTRACT(moredetails, '$.CreditNote') != CAST('true' AS JSON))" +
                          " AND (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Type')) IS NULL OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Type')) != 'SchemaCreditNote')";

                // With an id list, only the active-status and credit-note filters apply: dates,
                // cost centre, account, search and branch scope are all ignored. Without ids, the
                // inclusive date range, the optional filters and the branch filter are all
                // applied.
                string _ExpWQry = mainModel.ExpenceIdList.Any()
                    ? $" WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL  OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') AND `expid` IN ({string.Join(",", mainModel.ExpenceIdList)}) " + creditNoteFilter
                    : $" WHERE (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) IS NULL  OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')) != 'disable') and (`Date` BETWEEN '{_fromdatemy}' AND '{_todatemy}') {(_formTo + _rsaccountSer + _searchExpQry)} {creditNoteFilter}"
                    + PelbeVanBranchScope.And("`outlet_id`") + "; ";

                string _expMyQry = "SELECT * FROM expence " + _ExpWQry + " ";
                // Rows are streamed and converted one at a time; a NULL moredetails column, or one
                // that TryDeserialize returns null for, becomes an empty AccTransMoreDetails so
                // later property reads do not hit null.
                await foreach (var exp in PelbeVanDb.MySQLStreamAsync(_expMyQry, r => new Expence
                {
                    Account = r.GetString("account"),
                    Acoountref = r.GetString("acoountref"),
                    Id = r.GetInt32("id"),
                    Date = r.GetDateTime("Date"),
                    Payee = r.GetString("Payee"),
                    PayeeName = r.GetString("PayeeName"),
                    Expid = r.GetString("expid"),
                    PayeeRef = r.GetString("PayeeRef"),
                    RefNo = r.GetString("RefNo"),
                    Amount = r.GetDouble("Amount"),
                    Moredetails = ZendeRixHelper.TryDeserialize<AccTransMoreDetails>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new AccTransMoreDetails()
                }))
                {
                    // ExpenseType falls back to "Expense" when the stored Mode is empty, so every
                    // entry carries a type label.
                    var newExpE = new ExpenceEntryModel
                    {
                        Account = exp.Account,
                        AccountRef = exp.Acoountref,
                        SearchAccRef = exp.Acoountref,
                        AccPopupVisible = false,
                        idd = ZendeRixHelper.ConvertToInt(exp.Id.ToString()),
                        Date = DateTime.Parse(exp!.Date.ToString() ?? "0001-01-01"),
                        Payee = exp.Payee,
                        PayeeName = exp.PayeeName,
                        ExpenseId = exp.Expid?.ToString() ?? "0",
                        SearchPayee = exp.PayeeName,
                        PayeeRef = exp.PayeeRef,
                        RefNo = exp.RefNo,
                        Amount = ZendeRixHelper.ToDouble(exp.Amount.ToString()),
                        cosMore = exp.Moredetails,
                        ExpenseType = !string.IsNullOrEmpty(exp.Moredetails?.Mode) ? exp.Moredetails.Mode : "Expense"
                    };
                    // Entries are added one by one; the summary and view are built only after the
                    // loop finishes.
                    mainModel.AddExpenceReport(newExpE);
                }
                // Must follow the loop so the view is built from the full set of entries;
                // inputchange then runs on that finished view.
                mainModel.ViewinExpenceReport();
                mainModel.inputchange();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", (Int32)MessageType.Error);
            }
        }
        public static async Task LoadReceiptReport(ReceiptMainReport receiptMain)
        {
            try
            {
                // Decides the layout: "Receipt" and "Payment" get their own column pairs, and any
                // other value is read through the Contra columns.
                string VtypeS = receiptMain.VType;
                if (receiptMain.RecSearch.DateFrom.ToString() == "")
                {
                    receiptMain.RecSearch.DateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Now);
                }
                if (receiptMain.RecSearch.DateTo.ToString() == "")
                {
                    receiptMain.RecSearch.DateTo = DateTime.Now;
                }
                // Inclusive date range on acctransaction.date, applied before the cost-centre
                // filter.
                string dateWhereConditionReport = $" AND (date between '{receiptMain.RecSearch.DateFrom.ToString("yyyy-MM-dd")}' AND '{receiptMain.RecSearch.DateTo.ToString("yyyy-MM-dd")}') ";
                // Defaults serve payments and contras: the credit-side account is the party shown
                // first and the debit side the cash or bank account. Column aliases are built from
                // VType plus this word, e.g. 'PaymentTo' and 'PaymentAccount'.
                string _ToFrom = "To";
                string _firstAccountSel = "coalesce(a.AccountName,'Error Id')";
                string _secondAccountSel = "coalesce(b.AccountName,'Cash')";
                string _invoiceWhen = "coalesce(a.id,'')";
                // For receipts the sides swap, so the debit-side name fills 'ReceiptFrom' and the
                // particular id comes from the debit side.
                if (VtypeS == "Receipt")
                {
                    _firstAccountSel = "coalesce(b.AccountName,'Cash')";
                    _secondAccountSel = "coalesce(a.AccountName,'Error Id')";
                    _ToFrom = "From";
                    _invoiceWhen = "coalesce(b.id,'')";
                }
                // Used as a derived table joined on both the credit and the debit account, so it
                // must yield id and AccountName columns.
                string accNameList = Msql.AllAccountsIdName(false);
                
                // Cost Center Query
                string _CostCentresQry = "";
                // "All" or empty means every cost centre; otherwise the voucher's moredetails
                // centres value must match.
                if (!string.IsNullOrEmpty(receiptMain.RecSearch.CosCentres) && receiptMain.RecSearch.CosCentres != "All")
                {
                    _CostCentresQry = " AND coalesce(c.moredetails->>'$.centres','') = '" + PelbeVanDb.MEs(receiptMain.RecSearch.CosCentres) + "'";
                }

                string _AgentQry = "";
                // Restricts to vouchers whose recagent staff id matches the chosen agent; "All" or
                // empty skips it.
                if (receiptMain.RecSearch.Agent != "All" && !string.IsNullOrEmpty(receiptMain.RecSearch.Agent))
                {
                    _AgentQry = "  AND sr.idstaff_register = '" + PelbeVanDb.MEs(receiptMain.RecSearch.Agent) + "' ";
                }
                // An empty search becomes LIKE '%%', which keeps every row with a non-null name,
                // narration or entry number.
                string accountSearch = PelbeVanDb.MEs(receiptMain.RecSearch.Account ?? "");
                // LastEditedUser reads the final EditHistory element, e.g. index 2 when the array
                // holds three entries, taking Username, then user, treating the text 'null' as
                // absent; with no history it falls back to moredetails user.
                string _receipQry =
                    $@"
                    Select c.`id`,`date`,`entryno` AS 'VoucherNO',b.id AS 'Receiptid',{_invoiceWhen} AS 'ParticularId',{_firstAccountSel} AS '{VtypeS}{_ToFrom}'
                    ,`Particular` AS 'Narration','AC',ccc AS 'PaymentMethod',sr.fname_staff AS 'AgentName',coalesce(c.moredetails->>'$.journalRef','') as 'journalRef',
                    Reference, {_secondAccountSel} AS '{VtypeS}Account' ,`Amount`,
                    CASE
                        WHEN JSON_LENGTH(COALESCE(c.moredetails->'$.EditHistory', JSON_ARRAY())) > 0 THEN
                            COALESCE(
                                NULLIF(JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, CONCAT('$.EditHistory[', JSON_LENGTH(c.moredetails->'$.EditHistory') - 1, '].Username'))), 'null'),
                                NULLIF(JSON_UNQUOTE(JSON_EXTRACT(c.moredetails, CONCAT('$.EditHistory[', JSON_LENGTH(c.moredetails->'$.EditHistory') - 1, '].user'))), 'null'),
                                ''
                            )
                        ELSE COALESCE(NULLIF(c.moredetails->>'$.user', ''), '')
                    END AS 'LastEditedUser'
                    from `acctransaction` c
                    left outer JOIN ({accNameList}) a
                    ON c.AccountCr=a.id
                    left  outer JOIN ({accNameList}) b
                    ON c.AccountDr=b.id
                    left outer join (select * from staff_register )sr on sr.idstaff_register = COALESCE(c.moredetails->>'$.recagent')

                    where `PelbevanRef` != 'Disable' AND `Type`='{VtypeS}' {dateWhereConditionReport+_CostCentresQry} AND (a.AccountName LIKE '%{accountSearch}%' OR b.AccountName LIKE '%{accountSearch}%' OR 
                    Particular LIKE '%{accountSearch}%' OR `entryno` LIKE '%{accountSearch}%' ) {_AgentQry}{PelbeVanBranchScope.And("c.`outlet_id`")} ";
                // Cleared before streaming so a rerun does not append to the previous result.
                receiptMain.ReceiptList.Clear();


                bool Rescount = false;
                // Only the column pair matching VType is read; the other pairs stay empty because
                // the query has no columns with those aliases.
                await foreach (var res in PelbeVanDb.MySQLStreamAsync(_receipQry, r => new ReceiptReportDataRow
                {
                    id = r.GetInt32("id"),
                    date = r.GetDateTime("date"),
                    VoucherNO = r.GetString("VoucherNO"),
                    Receiptid = r.IsDBNull("Receiptid") ? string.Empty : r.GetString("Receiptid"),
                    ReceiptFrom = VtypeS == "Receipt" ? r.GetString("ReceiptFrom") : string.Empty,
                    ReceiptAccount = VtypeS == "Receipt" ? r.GetString("ReceiptAccount") : string.Empty,
                    PaymentTo = VtypeS == "Payment" ? r.GetString("PaymentTo") : string.Empty,
                    PaymentAccount = VtypeS == "Payment" ? r.GetString("PaymentAccount") : string.Empty,
                    ContraTo = (VtypeS != "Receipt" && VtypeS != "Payment") ? r.GetString("ContraTo") : string.Empty,
                    ContraAccount = (VtypeS != "Receipt" && VtypeS != "Payment") ? r.GetString("ContraAccount") : string.Empty,

                    Narration = r.GetString("Narration"),
                    AC = r.GetString("AC"),
                    PaymentMethod = r.GetString("PaymentMethod"),
                    AgentName = r.IsDBNull("AgentName") ? string.Empty : r.GetString("AgentName"),
                    journalRef = r.GetString("journalRef"),
                    Reference = r.GetString("Reference"),
                    Amount = r.GetDouble("Amount"),
                    ParticularId = r.IsDBNull("ParticularId") ? string.Empty : r.GetString("ParticularId"),
                    LastEditedUser = r.IsDBNull("LastEditedUser") ? string.Empty : r.GetString("LastEditedUser")
                }))
                {
                    Rescount = true;
                    var newEntry = new ReceiptReportModel();
                    newEntry.Id = res.id;
                    newEntry.Type = VtypeS;
                    // Case-insensitive comparison, so any casing of "receipt" or "payment" picks
                    // the matching labels.
                    if (newEntry.Type.ToLower() == "receipt")
                    {
                        newEntry.PaymentTo = "Receipt From";
                        newEntry.PaymentAccount = "Receipt Account";
                        newEntry.ReceiptFrom = res.ReceiptFrom.ToString()!;
                        newEntry.ReceiptAccount = res.ReceiptAccount.ToString()!;
                    }
                    else if (newEntry.Type.ToLower() == "payment")
                    {
                        newEntry.PaymentTo = "Payment To";
                        newEntry.PaymentAccount = "Payment Account";
                        // Payments reuse the ReceiptFrom and ReceiptAccount properties with
                        // different labels, so one grid binding serves every voucher type.
                        newEntry.ReceiptFrom = res.PaymentTo.ToString()!;
                        newEntry.ReceiptAccount = res.PaymentAccount.ToString()!;

                    }
                    else // any other type is shown as contra
                    {
                        newEntry.PaymentTo = "Contra To";
                        newEntry.PaymentAccount = "Contra Account";
                        newEntry.ReceiptFrom = res.ContraTo.ToString()!;
                        newEntry.ReceiptAccount = res.ContraAccount.ToString()!;
                    }
                    newEntry.journalRef = res.journalRef.ToString()!;
                    newEntry.AgentName = res.AgentName.ToString()!;
                    newEntry.VoucherNumber = res.VoucherNO!;
                    newEntry.DateR = res.date!;
                    newEntry.Narraction = res.Narration.ToString()!;
                    // ConvertToInt turns the debit-side id into the numeric ReceiptId; an empty id
                    // from a NULL column goes through the same conversion.
                    newEntry.ReceiptId = ZendeRixHelper.ConvertToInt(res.Receiptid);
                    newEntry.Reference = res.Reference.ToString()!;
                    newEntry.PaymentMethod = res.PaymentMethod.ToString()!;

                    newEntry.Amount = res.Amount;
                    // The stored editor value is replaced by a staff display name when one is
                    // known.
                    newEntry.LastEditedUser = ResolveLastEditedUserDisplay(res.LastEditedUser);
                    // A shallow copy is added, so the list holds a separate object for each row.
                    receiptMain.AddReceipt(newEntry.shallowcopy());

                }
                if (!Rescount)
                {
                    // No receipts found - return
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", (Int32)MessageType.Error);
            }
        }

        /// <summary>
        /// Maps a stored staff id to a display name: StaffName first, then Name, else the trimmed
        /// raw value. Blank input gives an empty string, and an id with no matching staff login is
        /// shown as stored.
        /// </summary>
        private static string ResolveLastEditedUserDisplay(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var value = raw.Trim();
            // Compares against the in-memory staff login list loaded elsewhere; no database query
            // is made here.
            var staff = HrmStatic._staffLoginList.staffLogins
                .FirstOrDefault(x => x.Id == value);
            if (!string.IsNullOrWhiteSpace(staff?.StaffName))
                return staff.StaffName;
            if (!string.IsNullOrWhiteSpace(staff?.Name))
                return staff.Name;

            return value;
        }

        /*Journal Report Starts*/

        public static async Task SearchJournalReport(JournalMainList mainModel)
        {
            // Cost-centre filter on the journal's moredetails centres; skipped when the value is
            // null or empty.
            string _fromTo = "";
            if (mainModel?.SearchJournal.CostCentre != null && !string.IsNullOrEmpty(mainModel?.SearchJournal.CostCentre!.ToString()))
            {
                _fromTo = "AND moredetails->>'$.centres' = '" + PelbeVanDb.MEs(mainModel?.SearchJournal.CostCentre ?? "") + "'";
            }

            string _accSearch = "";
            // Any casing of "all" skips the account filter; otherwise only lines posted to that
            // ParticulerId are returned.
            if (!string.IsNullOrEmpty(mainModel?.SearchJournal.cmb_Accounts!.ToString()) && mainModel?.SearchJournal.cmb_Accounts.ToLower() != "all")
            {
                _accSearch = " AND ParticulerId = '" + PelbeVanDb.MEs(mainModel?.SearchJournal.cmb_Accounts.ToString() ?? "") + "' ";
            }

            string _journalSer = "";
            // Free-text search values travel as query parameters with the % wildcards already
            // added, rather than being pasted into the SQL.
            var _searchParams = new Dictionary<string, object?>();
            if (!string.IsNullOrEmpty(mainModel?.SearchJournal.SearchJournalEntry))
            {
                _searchParams["@journalSer"] = "%" + mainModel!.SearchJournal.SearchJournalEntry.ToLower() + "%";
                // Opens a parenthesis that is closed after the optional party-id list, so every OR
                // stays inside one group combined by AND with the other filters.
                _journalSer = " AND (LOWER(jvno) LIKE @journalSer OR LOWER(Narration) LIKE @journalSer OR LOWER(Particuler) LIKE @journalSer OR LOWER(Memo) LIKE @journalSer ";
                /* Include masters whose name / mobile matches (fetch happens first so the ParticulerId list is available). */
                string _partyKey = mainModel!.SearchJournal.SearchJournalEntry.Trim();
                // Digits-only form of the search text, used to match mobile numbers written with
                // spaces or dashes. Example: "(012) 345" becomes "012345", which matches a stored
                // "012-345-678". It is used only when it has at least three digits.
                string _partyKeyDigits = new string(_partyKey.Where(char.IsDigit).ToArray());
                var _allAccSearch = AccountsModel._allAccList?._usersList;
                if (_allAccSearch is not null && _allAccSearch.Count > 0)
                {
                    // Scans the in-memory account list for non-disabled accounts whose name or
                    // mobile contains the search text, case-insensitively, so searching a party's
                    // name also finds journal lines posted to that party's id.
                    var _matchedAccIds = _allAccSearch
                        .Where(a => a.Status != "Disabled"
                             && ((!string.IsNullOrEmpty(a.Name)
                                  && a.Name.Contains(_partyKey, StringComparison.OrdinalIgnoreCase))
                              || (!string.IsNullOrEmpty(a.MobNo)
                                  && (a.MobNo.Contains(_partyKey, StringComparison.OrdinalIgnoreCase)
                                      || (_partyKeyDigits.Length >= 3
                                          && new string(a.MobNo.Where(char.IsDigit).ToArray()).Contains(_partyKeyDigits))))))
                        .Select(a => a.id)
                        .Where(id => !string.IsNullOrEmpty(id))
                        .Distinct()
                        .Take(500)   // keep the IN (...) list bounded
                        .ToList();

                    // No match adds nothing, and the group then holds only the text-column tests.
                    if (_matchedAccIds.Count > 0)
                    {
                        var _idList = string.Join(",", _matchedAccIds.Select(id => "'" + PelbeVanDb.MEs(id) + "'"));
                        _journalSer += " OR ParticulerId IN (" + _idList + ") ";
                    }
                }
                // Closes the group opened above; both the text tests and the id list live inside
                // it.
                _journalSer += ") ";
            }
            string _memoSer = "";
            if (!string.IsNullOrEmpty(mainModel?.SearchJournal.MemoSearch))
            {
                // Memo search, combined by AND with the other filters.
                _searchParams["@memoSer"] = "%" + mainModel!.SearchJournal.MemoSearch.ToLower() + "%";
                _memoSer = " AND LOWER(Memo) LIKE @memoSer ";
            }
            string _narSer = "";
            if (!string.IsNullOrEmpty(mainModel?.SearchJournal.NarrationSearch))
            {
                // Narration search, combined by AND with the other filters.
                _searchParams["@narSer"] = "%" + mainModel!.SearchJournal.NarrationSearch.ToLower() + "%";
                _narSer = " AND LOWER(Narration) LIKE @narSer ";
            }
            
            // Inclusive date range plus active-status filter; journal lines whose moredetails
            // status is absent are kept.
            string _journalQry =
                $"SELECT `id`,ParticulerId,`Date`,`jvno`,`ac`,`Debit`,`Credit`,`Memo`,`Particuler` AS " +
                $" 'Perticulars',`Narration`,COALESCE(moredetails->>'$.CreditOrDebit','') AS 'CreditOrDebit',COALESCE(moredetails->>'$.Ref','') " +
                $" AS 'ref', COALESCE(moredetails->>'$.centres','') AS 'costcentr' FROM `journal` WHERE (Date BETWEEN " +
                $" '{mainModel?.SearchJournal.DateFrom.ToString("yyyy-MM-dd")}' AND '{mainModel?.SearchJournal.DateTo.ToString("yyyy-MM-dd")}') " +
                $" AND (JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.status')) IS NULL  OR JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.status'))  " +
                $" != 'disable') {_fromTo + _accSearch + _journalSer + _memoSer + _narSer}{PelbeVanBranchScope.And("`outlet_id`")}  ;";
            
            // Both lists are cleared before streaming, so an empty result leaves them empty.
            mainModel?.JournalList.Clear();
            mainModel?.JournalReportList.Clear();

            var jrnlIsSet = false;
            // The parameter dictionary supplies the values for @journalSer, @memoSer and @narSer;
            // it is empty when no text search is set.
            await foreach (var res in PelbeVanDb.MySQLStreamAsync(_journalQry, r => new JournalReportDataRow
            {
                id = r.GetInt32("id"),
                ParticulerId = r.GetString("ParticulerId"),
                Date = r.GetDateTime("Date"),
                jvno = r.GetString("jvno"),
                ac = r.GetString("ac"),
                Debit = r.GetDouble("Debit"),
                Credit = r.GetDouble("Credit"),
                Memo = r.GetString("Memo"),
                Perticulars = r.GetString("Perticulars"),
                Narration = r.GetString("Narration"),
                CreditOrDebit = r.GetString("CreditOrDebit"),
                refe = r.GetString("ref"),
                costcentr = r.GetString("costcentr")
            }, parameters: _searchParams))
            {
                jrnlIsSet = true;
                var newJournal = new JournalDatas();
                newJournal.JournalNo = res.jvno ?? "0";
                newJournal.naration = res.Narration.ToString() ?? "";
                newJournal.Ac = res.ac.ToString() ?? "";
                newJournal.id = res.id.ToString() ?? "";
                newJournal.JDate = res.Date;
                newJournal.Reference = res.refe!;
                newJournal.ParticularsID = res.ParticulerId.ToString() ?? "";
                
                // Handle debit/credit
                var _tCreditString = res.Credit.ToString() ?? "0";
                var _tDebitString = res.Debit.ToString() ?? "0";
                var _dCredit = ZendeRixHelper.ToDouble(_tCreditString);
                var _dDebit = ZendeRixHelper.ToDouble(_tDebitString);
                
                // Credit is tested first, so a line with both sides positive is shown as a credit
                // only. A line with both sides zero gets Amount 0 and neither flag set.
                if (_dCredit > 0)
                {
                    newJournal.CosMored.CreditOrDebit = "Credit";
                    newJournal.credit = _dCredit;
                    newJournal.Amount = _dCredit;
                }
                else if (_dDebit > 0)
                {
                    newJournal.CosMored.CreditOrDebit = "Debit";
                    newJournal.debit = _dDebit;
                    newJournal.Amount = _dDebit;
                }
                else
                {
                    newJournal.Amount = 0.0;
                    newJournal.CosMored.CreditBool = false;
                    newJournal.CosMored.DebitBool = false;
                }

                newJournal.Memo = res.Memo.ToString() ?? "";
                newJournal.Particulars = res.Perticulars.ToString() ?? "";
                newJournal.CosMored.centres = res.costcentr.ToString() ?? "";
                
                // A shallow copy is added, so each row in the list is its own object.
                mainModel?.AddJournalList(newJournal.ShallowCopy());
            }

            // The view is rebuilt only when at least one row arrived; with no rows the cleared
            // lists stand and ViewJournalReport is not called.
            if (jrnlIsSet)
            {
                mainModel?.ViewJournalReport();
            }
        }
        /*Journal Report Ends*/

        /*MIS Calculation Starts*/

        public static async Task MISTotalCalculation(MainBussinessModel mainBussinessModel)
        {
            // Runs first so the calc objects added below are not mixed with results from a
            // previous run.
            mainBussinessModel.Dispose1();
            // SQL dates use yyyy-MM-dd; the display dates on the sales calc use dd-MM-yyyy.
            var from_date = mainBussinessModel.Datefrom.ToString("yyyy-MM-dd");
            var to_date = mainBussinessModel.Dateto.ToString("yyyy-MM-dd");

            mainBussinessModel.AddSalesCalc(new TotalSalesCalc
            {
                DateFrom = mainBussinessModel.Datefrom.ToString("dd-MM-yyyy"),
                DateTo = mainBussinessModel.Dateto.ToString("dd-MM-yyyy"),
                Total = await TotalSales(from_date, to_date),
                Cancelled = await TotalCancelSales(from_date, to_date),
                Cash = await TotalCashSales(from_date, to_date),
                Credit = await TotalCreditSales(from_date, to_date),
                Card = await TotalCardSales(from_date, to_date),
                UPI = await TotalUPISales(from_date, to_date),
                TotalCost = await TotalSalesCost(from_date, to_date),
                Return = await TotalReturnSales(from_date, to_date),
                TotalNo = await TotalNoofSales(from_date, to_date),
                TotalProfit = await TotalSalesProfit(from_date, to_date),
                TotalQty = await TotalSalesQty(from_date, to_date),
                Unaccounted = await TotalUnaccountedSales(from_date, to_date)
            });
            mainBussinessModel.AddPurchaseCalc(new TotalPurchaseCalc
            {
                Total = await TotalPurchases(from_date, to_date),
                Cash = await TotalCashPurchase(from_date, to_date),
                Credit = await TotalCreditPurchases(from_date, to_date),
                Card = await TotalCardPurchases(from_date, to_date),
                UPI = await TotalUPIPurchases(from_date, to_date),
                Bank = await BankPurchases(from_date, to_date),
                Return = await TotalReturnPurchases(from_date, to_date),
                TotalNo = await TotalNoofPurchases(from_date, to_date),
                TotalQty = await TotalPurchasesQty(from_date, to_date),
            });

            // TotalExpences combines expenses and payments, and TotalProfit is sales profit minus
            // expenses. Each call is its own query, so TotalExpenses runs three times here and
            // TotalPayment twice.
            mainBussinessModel.AddReceipt(new TotalReceitCalc
            {
                BankRec = await BankReceipt(from_date, to_date),
                TotalRec = await TotalReceipt(from_date, to_date),
                CashRec = await TotalCashReceipt(from_date, to_date),
                OtherRec = await OtherReceipt(from_date, to_date),
                BankExp = await BankExpenses(from_date, to_date),
                CashExp = await TotalCashExpenses(from_date, to_date),
                TotalExpences = await TotalExpenses(from_date, to_date) + await TotalPayment(from_date, to_date),
                TotalExpence = await TotalExpenses(from_date, to_date),
                OtherExp = await OtherExpenses(from_date, to_date),
                BankPay = await BankPayment(from_date, to_date),
                TotalPay = await TotalPayment(from_date, to_date),
                OtherPay = await OtherPayment(from_date, to_date),
                CashPay = await TotalCashPayment(from_date, to_date),
                TotalProfit = (await TotalSalesProfit(from_date, to_date) - await TotalExpenses(from_date, to_date))
            });
            // Passing the model routes all four stock figures through GetStockReportTotalsAsync,
            // so after the first call the cached tuple answers the rest when dates and outlet
            // filter are unchanged. Total and ClosingValue carry the same number.
            mainBussinessModel.AddStockCalc(new TotalStockCalc
            {
                Total = await ClosingStockValue(from_date, to_date, mainBussinessModel),
                OpeningQty = await OpeningStockQty(from_date, to_date, mainBussinessModel),
                OpeningValue = await OpeningStockValue(from_date, to_date, mainBussinessModel),
                ClosingQty = await ClosingStockQty(from_date, to_date, mainBussinessModel),
                ClosingValue = await ClosingStockValue(from_date, to_date, mainBussinessModel),
            });

            // Reads the trial balance already loaded on the model; it loads nothing itself, so
            // LoadTrialBalanceData must have run first.
            BuildTrialCalc(mainBussinessModel);
            await LoadPaymentMis(mainBussinessModel);
            await LoadExpenceMIS(mainBussinessModel);

        }

        /// <summary>
        /// Copies each group of the loaded trial balance into a TotalTrialCalc, including its
        /// account list and sums. It does not clear TrialCalc; the withTotals false path in
        /// LoadBusMoney clears it before calling.
        /// </summary>
        public static void BuildTrialCalc(MainBussinessModel mainBussinessModel)
        {
            foreach (var item in mainBussinessModel.VM.trial.groupedTrialBalance)
            {
                var newTrial = new TotalTrialCalc();
                newTrial.MainGroup = item.MainGroupName;
                foreach (var item1 in item.AccList)
                {
                    newTrial.AccList.Add(item1);
                }
                newTrial.SumOpening = item.SumOpening;
                newTrial.SumDebit = item.SumDebit;
                newTrial.SumCredit = item.SumCredit;
                newTrial.SumBalance = item.SumBalance;
                newTrial.BalanceColor = item.BalanceColor;
                mainBussinessModel.AddTrialCalc(newTrial);
            }
        }
        /// <summary>
        /// Loads the trial balance for the model's own dates, then runs the MIS totals, then sets
        /// the money total to the sum of every group's SumBalance. Errors go to the Debug channel
        /// only, not to an error dialog.
        /// </summary>
        public static async Task GetMoneyDetails(MainBussinessModel mainBussinessModel, string fromDate, string toDate, Boolean progressShow = false)
        {
            try
            {
                // Must run before MISTotalCalculation, because BuildTrialCalc inside it reads the
                // trial groups this call fills.
                await mainBussinessModel.VM.trial.LoadTrialBalanceData(mainBussinessModel.Datefrom, mainBussinessModel.Dateto,
                 mainBussinessModel.VM.chkOpen, true, false);
                await MISTotalCalculation(mainBussinessModel);
                mainBussinessModel.businessStatus.Total = mainBussinessModel.VM.trial.groupedTrialBalance.Sum(x => x.SumBalance);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "");
            }
        }
        /// <summary>
        /// Shows the money grid. With withTotals false it loads only the trial balance and its
        /// rows; otherwise it runs the full MIS pass and then the side tiles.
        /// </summary>
        public static async Task LoadBusMoney(MainBussinessModel mainBussinessModel, Boolean progressShow = false, Boolean withTotals = true)
        {
            try
            {
                // Switches the view to the money grid and hides the twelve status rows before
                // anything loads.
                DisableGrid(mainBussinessModel);
                if (!withTotals)
                {
                    await mainBussinessModel.VM.trial.LoadTrialBalanceData(mainBussinessModel.Datefrom, mainBussinessModel.Dateto,
                     mainBussinessModel.VM.chkOpen, true, false);
                    // The light path clears TrialCalc itself before rebuilding, so repeated loads
                    // do not stack rows.
                    mainBussinessModel.TrialCalc.Clear();
                    BuildTrialCalc(mainBussinessModel);
                    // Uses the model's SumTrialBal as the money total on the light path.
                    mainBussinessModel.businessStatus.Total = mainBussinessModel.SumTrialBal;
                    return;
                }
                await GetMoneyDetails(mainBussinessModel, mainBussinessModel.Datefrom.ToString("yyyy-MM-dd"), mainBussinessModel.Dateto.ToString("yyyy-MM-dd"), progressShow);
                loadsideTiles(mainBussinessModel);
            }
            catch (Exception ex)
            {

                MessageBox2.GetService().ShowE(ex.Message, "", (Int32)MessageType.Error);
            }
        }
        /// <summary>
        /// Fills the six side tiles for the model's date range, one query after another; the stock
        /// tile uses the cached stock totals when the dates and outlet filter match.
        /// </summary>
        public static async Task loadsideTiles(MainBussinessModel mainBussinessModel)
        {
            double totalResult;
            totalResult = await TotalSales(mainBussinessModel.Datefrom.ToString("yyyy-MM-dd"), mainBussinessModel.Dateto.ToString("yyyy-MM-dd"));
            mainBussinessModel.totalsalestile = totalResult;
            totalResult = await TotalPurchases(mainBussinessModel.Datefrom.ToString("yyyy-MM-dd"), mainBussinessModel.Dateto.ToString("yyyy-MM-dd"));
            mainBussinessModel.totalpurchasetile = totalResult;
            totalResult = await TotalReceipt(mainBussinessModel.Datefrom.ToString("yyyy-MM-dd"), mainBussinessModel.Dateto.ToString("yyyy-MM-dd"));
            mainBussinessModel.totalreceiptTile = totalResult;
            totalResult = await TotalPayment(mainBussinessModel.Datefrom.ToString("yyyy-MM-dd"), mainBussinessModel.Dateto.ToString("yyyy-MM-dd"));
            mainBussinessModel.totalpaymentTile = totalResult;
            totalResult = await TotalExpenses(mainBussinessModel.Datefrom.ToString("yyyy-MM-dd"), mainBussinessModel.Dateto.ToString("yyyy-MM-dd"));
            mainBussinessModel.totalexpanseTile = totalResult;
            totalResult = await ClosingStockValue(mainBussinessModel.Datefrom.ToString("yyyy-MM-dd"), mainBussinessModel.Dateto.ToString("yyyy-MM-dd"), mainBussinessModel);
            mainBussinessModel.totalstockTile = totalResult;
        }

        /// <summary>
        /// Hides all twelve status rows without changing which grid (status or money) is shown.
        /// </summary>
        public static void HideAllBusProgress(MainBussinessModel mainBussinessModel)
        {
            mainBussinessModel.businessStatus.datagrids.Grid1 = false;
            mainBussinessModel.businessStatus.datagrids.Grid2 = false;
            mainBussinessModel.businessStatus.datagrids.Grid3 = false;
            mainBussinessModel.businessStatus.datagrids.Grid4 = false;
            mainBussinessModel.businessStatus.datagrids.Grid5 = false;
            mainBussinessModel.businessStatus.datagrids.Grid6 = false;
            mainBussinessModel.businessStatus.datagrids.Grid7 = false;
            mainBussinessModel.businessStatus.datagrids.Grid8 = false;
            mainBussinessModel.businessStatus.datagrids.Grid9 = false;
            mainBussinessModel.businessStatus.datagrids.Grid10 = false;
            mainBussinessModel.businessStatus.datagrids.Grid11 = false;
            mainBussinessModel.businessStatus.datagrids.Grid12 = false;
        }

        /// <summary>
        /// Shows report rows only for labels that have content.
        /// </summary>
        public static void ApplyDatagrids(MainBussinessModel mainBussinessModel)
        {
            // Row N is shown exactly when StatusN has a label, so a bucket hides a row by leaving
            // or setting its label empty.
            var d = mainBussinessModel.businessStatus.datagrids;
            d.Grid1 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status1);
            d.Grid2 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status2);
            d.Grid3 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status3);
            d.Grid4 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status4);
            d.Grid5 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status5);
            d.Grid6 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status6);
            d.Grid7 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status7);
            d.Grid8 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status8);
            d.Grid9 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status9);
            d.Grid10 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status10);
            d.Grid11 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status11);
            d.Grid12 = !string.IsNullOrEmpty(mainBussinessModel.businessStatus.Status12);
        }

        /// <summary>
        /// Fills the sales panel: the title, Total and eleven labelled values. progressShow false
        /// leaves ProgressValue untouched so a caller's own progress steps remain. withTotals true
        /// also reruns the whole MIS pass and side tiles, repeating these queries. Errors are
        /// caught, and a failure to show the message is ignored.
        /// </summary>
        public static async Task LoadBusSales(MainBussinessModel mainBussinessModel, Boolean progressShow = false, Boolean withTotals = true)
        {
            try
            {
                // Shows the status grid and hides the money grid; LoadBusMoney does the reverse
                // through DisableGrid.
                mainBussinessModel.StatusGrid = true;
                mainBussinessModel.moneygridVis = false;

                var __fromd = mainBussinessModel.Datefrom.ToString("yyyy-MM-dd");
                var __tod = mainBussinessModel.Dateto.ToString("yyyy-MM-dd");

                mainBussinessModel.businessStatus.Title = "Sales";
                mainBussinessModel.businessStatus.Total = await TotalSales(__fromd, __tod);

                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 26 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Value1 = await TotalCashSales(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 32 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status1 = "Cash Sales";

                mainBussinessModel.businessStatus.Value2 = await TotalCreditSales(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 43 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status2 = "Credit Sales";

                mainBussinessModel.businessStatus.Value3 = await TotalCardSales(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 52 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status3 = "Card Sales";

                mainBussinessModel.businessStatus.Value4 = await TotalUPISales(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 59 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status4 = "UPI Sales";

                mainBussinessModel.businessStatus.Value5 = await TotalReturnSales(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 67 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status5 = "Return Sales";

                mainBussinessModel.businessStatus.Value6 = await TotalCancelSales(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 71 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status6 = "Cancelled Sales";

                mainBussinessModel.businessStatus.Value7 = await TotalUnaccountedSales(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 77 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status7 = "Unaccounted Sales";

                mainBussinessModel.businessStatus.Value8 = await TotalNoofSales(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 82 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status8 = "Total No of Sales";

                mainBussinessModel.businessStatus.Value9 = await TotalSalesQty(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 85 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status9 = "Total Sales Quantity";

                mainBussinessModel.businessStatus.Value10 = await TotalSalesCost(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 89 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status10 = "Total Sales Cost";

                mainBussinessModel.businessStatus.Value11 = await TotalSalesProfit(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 95 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status11 = "Total Sales Profit";

                // Runs after the panel values so the bucket shows before the slower full
                // recalculation.
                if (withTotals)
                {
                    await MISTotalCalculation(mainBussinessModel);
                    loadsideTiles(mainBussinessModel);
                }

                // Called after all labels are set, so only filled rows become visible.
                ApplyDatagrids(mainBussinessModel);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 100 : mainBussinessModel.businessStatus.ProgressValue;
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox2.GetService()?.ShowE(ex.Message, "", (Int32)MessageType.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Purchases counterpart of LoadBusSales with eight labelled values: cash, credit, card,
        /// UPI, bank, returns, invoice count and quantity.
        /// </summary>
        public static async Task LoadBusPurchases(MainBussinessModel mainBussinessModel, Boolean progressShow = false, Boolean withTotals = true)
        {
            try
            {
                mainBussinessModel.StatusGrid = true;
                mainBussinessModel.moneygridVis = false;

                var __fromd = mainBussinessModel.Datefrom.ToString("yyyy-MM-dd");
                var __tod = mainBussinessModel.Dateto.ToString("yyyy-MM-dd");

                mainBussinessModel.businessStatus.Title = "Purchases";
                mainBussinessModel.businessStatus.Total = await TotalPurchases(__fromd, __tod);

                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 26 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Value1 = await TotalCashPurchase(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 32 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status1 = "Cash Purchases";

                // Credit purchases are derived by subtraction inside TotalCreditPurchases, which
                // reruns the total, cash, card, UPI and bank queries.
                mainBussinessModel.businessStatus.Value2 = await TotalCreditPurchases(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 37 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status2 = "Credit Purchases";

                mainBussinessModel.businessStatus.Value3 = await TotalCardPurchases(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 42 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status3 = "Card Purchases";

                mainBussinessModel.businessStatus.Value4 = await TotalUPIPurchases(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 48 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status4 = "UPI Purchases";

                mainBussinessModel.businessStatus.Value5 = await BankPurchases(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 52 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status5 = "Bank Purchases";

                mainBussinessModel.businessStatus.Value6 = await TotalReturnPurchases(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 60 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status6 = "Return Purchases";

                mainBussinessModel.businessStatus.Value7 = await TotalNoofPurchases(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 67 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status7 = "Total No of Purchases";

                mainBussinessModel.businessStatus.Value8 = await TotalPurchasesQty(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 79 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status8 = "Total Purchases Quantity";

                if (withTotals)
                {
                    await MISTotalCalculation(mainBussinessModel);
                    mainBussinessModel.businessStatus.ProgressValue = progressShow ? 83 : mainBussinessModel.businessStatus.ProgressValue;
                    loadsideTiles(mainBussinessModel);
                }

                ApplyDatagrids(mainBussinessModel);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 100 : mainBussinessModel.businessStatus.ProgressValue;
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox2.GetService()?.ShowE(ex.Message, "", (Int32)MessageType.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Receipt panel: total receipts plus cash, bank and other receipts in slots one to three.
        /// </summary>
        public static async Task LoadBusReceipts(MainBussinessModel mainBussinessModel, Boolean progressShow = false, Boolean withTotals = true)
        {
            try
            {
                mainBussinessModel.StatusGrid = true;
                mainBussinessModel.moneygridVis = false;

                var __fromd = mainBussinessModel.Datefrom.ToString("yyyy-MM-dd");
                var __tod = mainBussinessModel.Dateto.ToString("yyyy-MM-dd");

                mainBussinessModel.businessStatus.Title = "Receipt";
                mainBussinessModel.businessStatus.Total = await TotalReceipt(__fromd, __tod);

                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 26 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Value1 = await TotalCashReceipt(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 53 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status1 = "Cash Receipts";

                mainBussinessModel.businessStatus.Value2 = await BankReceipt(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 79 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status2 = "Bank Receipts";

                mainBussinessModel.businessStatus.Value3 = await OtherReceipt(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 85 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status3 = "Other Receipts";

                if (withTotals)
                {
                    await MISTotalCalculation(mainBussinessModel);
                    loadsideTiles(mainBussinessModel);
                }

                ApplyDatagrids(mainBussinessModel);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 100 : mainBussinessModel.businessStatus.ProgressValue;
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox2.GetService()?.ShowE(ex.Message, "", (Int32)MessageType.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Payment panel: total payments plus cash, bank and other payments in slots one to three.
        /// </summary>
        public static async Task LoadBusPayments(MainBussinessModel mainBussinessModel, Boolean progressShow = false, Boolean withTotals = true)
        {
            try
            {
                mainBussinessModel.StatusGrid = true;
                mainBussinessModel.moneygridVis = false;

                var __fromd = mainBussinessModel.Datefrom.ToString("yyyy-MM-dd");
                var __tod = mainBussinessModel.Dateto.ToString("yyyy-MM-dd");

                mainBussinessModel.businessStatus.Title = "Payment";
                mainBussinessModel.businessStatus.Total = await TotalPayment(__fromd, __tod);

                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 29 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Value1 = await TotalCashPayment(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 42 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status1 = "Cash Payment";

                mainBussinessModel.businessStatus.Value2 = await BankPayment(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 83 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status2 = "Bank Payment";

                mainBussinessModel.businessStatus.Value3 = await OtherPayment(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 92 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status3 = "Other Payment";

                if (withTotals)
                {
                    await MISTotalCalculation(mainBussinessModel);
                    loadsideTiles(mainBussinessModel);
                }

                ApplyDatagrids(mainBussinessModel);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 100 : mainBussinessModel.businessStatus.ProgressValue;
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox2.GetService()?.ShowE(ex.Message, "", (Int32)MessageType.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Expense panel: total expenses plus cash, bank and other expenses in slots one to three.
        /// </summary>
        public static async Task LoadBusExpenses(MainBussinessModel mainBussinessModel, Boolean progressShow = false, Boolean withTotals = true)
        {
            try
            {
                mainBussinessModel.StatusGrid = true;
                mainBussinessModel.moneygridVis = false;

                var __fromd = mainBussinessModel.Datefrom.ToString("yyyy-MM-dd");
                var __tod = mainBussinessModel.Dateto.ToString("yyyy-MM-dd");

                mainBussinessModel.businessStatus.Title = "Expenses";
                mainBussinessModel.businessStatus.Total = await TotalExpenses(__fromd, __tod);

                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 26 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Value1 = await TotalCashExpenses(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 56 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status1 = "Cash Expenses";

                mainBussinessModel.businessStatus.Value2 = await BankExpenses(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 77 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status2 = "Bank Expenses";

                mainBussinessModel.businessStatus.Value3 = await OtherExpenses(__fromd, __tod);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 90 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status3 = "Other Expenses";

                if (withTotals)
                {
                    await MISTotalCalculation(mainBussinessModel);
                    loadsideTiles(mainBussinessModel);
                }

                ApplyDatagrids(mainBussinessModel);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 100 : mainBussinessModel.businessStatus.ProgressValue;
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox2.GetService()?.ShowE(ex.Message, "", (Int32)MessageType.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Stock panel: opening and closing quantity and value from GetStockReportTotalsAsync, with
        /// slots five and six blanked. It reruns the MIS pass when withTotals is true.
        /// </summary>
        public static async Task LoadBusStock(MainBussinessModel mainBussinessModel, Boolean progressShow = false, Boolean withTotals = true)
        {
            try
            {
                mainBussinessModel.moneygridVis = false;

                mainBussinessModel.businessStatus.Title = "Stock";

                // Clears the cache so this call recomputes stock from the database; the MIS pass
                // that follows then reuses the freshly stored tuple instead of querying again.
                _cachedStockReportTotals = null;
                // Total and the side stock tile both take the closing value.
                var (openingQty, openingVal, closingQty, closingVal) = await GetStockReportTotalsAsync(mainBussinessModel);
                mainBussinessModel.businessStatus.Total = closingVal;
                mainBussinessModel.totalstockTile = closingVal;

                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 32 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Value1 = openingQty;
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 49 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status1 = "Opening Stock Qty";

                mainBussinessModel.businessStatus.Value2 = openingVal;
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 66 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status2 = "Opening Stock Value";

                mainBussinessModel.businessStatus.Value3 = closingQty;
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 80 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status3 = "Closing Stock Qty";

                mainBussinessModel.businessStatus.Value4 = closingVal;
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 87 : mainBussinessModel.businessStatus.ProgressValue;
                mainBussinessModel.businessStatus.Status4 = "Closing Stock Value";

                // Clearing these labels makes ApplyDatagrids hide rows five and six, which this
                // panel does not use.
                mainBussinessModel.businessStatus.Status5 = "";
                mainBussinessModel.businessStatus.Value5 = 0.0;
                mainBussinessModel.businessStatus.Status6 = "";
                mainBussinessModel.businessStatus.Value6 = 0.0;

                if (withTotals)
                {
                    // MIS errors are caught here and only logged to Debug, so the stock values
                    // already set stay on screen and the row visibility below still runs.
                    try
                    {
                        await MISTotalCalculation(mainBussinessModel);
                    }
                    catch (Exception ex1)
                    {
                        try
                        {
                            MessageBox2.GetService()?.Debug(ex1.Message, "MIS Stock");
                        }
                        catch { }
                    }
                }

                ApplyDatagrids(mainBussinessModel);
                mainBussinessModel.businessStatus.ProgressValue = progressShow ? 100 : mainBussinessModel.businessStatus.ProgressValue;
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox2.GetService()?.ShowE(ex.Message, "", (Int32)MessageType.Error);
                }
                catch { }
            }
        }

        /// <summary>
        /// Loads every bucket in a fixed order with progressShow false, so only the progress values
        /// set here appear. Each call passes withTotals true, so the full MIS pass runs once per
        /// bucket. Sales loads last, so the panel ends showing sales. LoadStatus then fills the
        /// list for the tag set as Heading.
        /// </summary>
        public static async Task SearchCMIReportAsync(string tag, MainBussinessModel mainBussinessModel)
        {
            try
            {
                // Resets the status panel and starts the progress bar before any bucket loads.
                mainBussinessModel.businessStatus.Dispose();
                mainBussinessModel.businessStatus.datagrids.PrgsbarLoad = true;
                mainBussinessModel.Heading = tag;

                HideAllBusProgress(mainBussinessModel);

                mainBussinessModel.businessStatus.ProgressValue = 5;
                await LoadBusPurchases(mainBussinessModel, false, true);

                mainBussinessModel.businessStatus.ProgressValue = 18;
                await LoadBusReceipts(mainBussinessModel, false, true);

                mainBussinessModel.businessStatus.ProgressValue = 25;
                await LoadBusPayments(mainBussinessModel, false, true);

                mainBussinessModel.businessStatus.ProgressValue = 30;
                await LoadBusExpenses(mainBussinessModel, false, true);

                mainBussinessModel.businessStatus.ProgressValue = 33;
                await LoadBusStock(mainBussinessModel, false, true);

                mainBussinessModel.businessStatus.ProgressValue = 58;
                await LoadBusMoney(mainBussinessModel, false, true);

                mainBussinessModel.businessStatus.ProgressValue = 72;
                await LoadBusSales(mainBussinessModel, false, true);

                mainBussinessModel.businessStatus.ProgressValue = 100;
                mainBussinessModel.businessStatus.datagrids.PrgsbarLoad = false;

                // Uses Heading, set from tag above, to choose which detail list to load.
                await LoadStatus(mainBussinessModel);
            }
            catch (Exception ex)
            {
                try
                {
                    MessageBox2.GetService()?.Debug(ex.Message, "");
                }
                catch
                {
                    // Silent fail
                }
            }


        }

        /// <summary>
        /// Reloads the payment and expense lists and the detail list, then the one bucket named by
        /// tag with progress shown. An unknown tag loads no bucket but still turns the progress bar
        /// off.
        /// </summary>
        public static async Task SelectedStatusAsync(string tag, MainBussinessModel mainBussinessModel)
        {
            // Cleared up front so the old detail list is not seen while loading.
            mainBussinessModel.Statuslist.Clear();
            mainBussinessModel.businessStatus.Dispose();
            mainBussinessModel.moneygridVis = false;
            mainBussinessModel.businessStatus.datagrids.PrgsbarLoad = true;
            // LoadStatus reads Heading, so it must be set before the call below.
            mainBussinessModel.Heading = tag;

            HideAllBusProgress(mainBussinessModel);

            await LoadPaymentMis(mainBussinessModel);
            await LoadExpenceMIS(mainBussinessModel);
            await LoadStatus(mainBussinessModel);

            switch (tag)
            {
                case "Sales":
                    await LoadBusSales(mainBussinessModel, true, true);
                    break;
                case "Purchases":
                    await LoadBusPurchases(mainBussinessModel, true, true);
                    break;
                case "Receipts":
                    await LoadBusReceipts(mainBussinessModel, true, true);
                    break;
                case "Payments":
                    await LoadBusPayments(mainBussinessModel, true, true);
                    break;
                case "Expenses":
                    await LoadBusExpenses(mainBussinessModel, true, true);
                    break;
                case "Stock":
                    await LoadBusStock(mainBussinessModel, true, true);
                    break;
                case "Money":
                    await LoadBusMoney(mainBussinessModel, true, true);
                    break;
            }
            mainBussinessModel.businessStatus.datagrids.PrgsbarLoad = false;
        }
        
        /// <summary>Loads totals/grids for one MIS bucket without the full-dashboard hydration path.</summary>
        public static async Task LoadModuleForDashboardAsync(string tag, MainBussinessModel mainBussinessModel)
        {
            mainBussinessModel.Heading = tag;
            HideAllBusProgress(mainBussinessModel);
            switch (tag)
            {
                case "Sales":
                    await LoadBusSales(mainBussinessModel, false, false);
                    break;
                case "Purchases":
                    await LoadBusPurchases(mainBussinessModel, false, false);
                    break;
                case "Receipts":
                    await LoadBusReceipts(mainBussinessModel, false, false);
                    break;
                case "Payments":
                    await LoadBusPayments(mainBussinessModel, false, false);
                    break;
                case "Expenses":
                    await LoadBusExpenses(mainBussinessModel, false, false);
                    break;
                case "Stock":
                    await LoadBusStock(mainBussinessModel, false, false);
                    break;
                case "Money":
                    await LoadBusMoney(mainBussinessModel, false, false);
                    break;
            }
        }

        /// <summary>
        /// Switches from the status grid to the money grid and hides all twelve status rows.
        /// </summary>
        public static void DisableGrid(MainBussinessModel mainBussinessModel)
        {
            mainBussinessModel.StatusGrid = false;
            mainBussinessModel.moneygridVis = true;
            mainBussinessModel.businessStatus.datagrids.Grid1 = false;
            mainBussinessModel.businessStatus.datagrids.Grid2 = false;
            mainBussinessModel.businessStatus.datagrids.Grid3 = false;
            mainBussinessModel.businessStatus.datagrids.Grid4 = false;
            mainBussinessModel.businessStatus.datagrids.Grid5 = false;
            mainBussinessModel.businessStatus.datagrids.Grid6 = false;
            mainBussinessModel.businessStatus.datagrids.Grid7 = false;
            mainBussinessModel.businessStatus.datagrids.Grid8 = false;
            mainBussinessModel.businessStatus.datagrids.Grid9 = false;
            mainBussinessModel.businessStatus.datagrids.Grid10 = false;
            mainBussinessModel.businessStatus.datagrids.Grid11 = false;
            mainBussinessModel.businessStatus.datagrids.Grid12 = false;

        }

        /// <summary>
        /// Fills PaymentList with every Payment voucher in the model's date range for the current
        /// report branches. Account names come from a union of accounts, customers, staff and
        /// suppliers, joined once for the credit side and once for the debit side.
        /// </summary>
        public static async Task LoadPaymentMis(MainBussinessModel mainBussinessModel)
        {
            try
            {
                string _dateWhereQuery = $" AND (`date` BETWEEN '{mainBussinessModel.Datefrom.ToString("yyyy-MM-dd")}' AND '{mainBussinessModel.Dateto.ToString("yyyy-MM-dd")}') ";
                // Unmatched credit-side ids show 'Error Id' and unmatched debit-side ids show
                // 'Cash'; AgentName comes from the staff register via moredetails recagent.
                string _receipQry = $"SELECT c.`id`, `date` ,`entryno` AS 'VoucherNO', COALESCE(a.AccountName,'Error Id') AS 'PaymentTo',  " +
                $" `Particular` AS 'Narration', 'AC',ccc AS 'PaymentMethod', sr.fname_staff AS 'AgentName', `Reference`, COALESCE(b.AccountName,'Cash') AS " +
                $" 'PaymentAccount' ,`Amount` FROM `acctransaction` c LEFT OUTER JOIN (SELECT * FROM (SELECT `id`,`AccountName` FROM accounts UNION ALL " +
                $" SELECT `id`,`Name` FROM customer UNION ALL SELECT `id`,CONCAT(`fname_staff`, ' ', `lname_staff`) AS 'Name' FROM staff_register UNION ALL " +
                $" SELECT `SupplierId`,`Supplier` FROM supplier)  ss) a ON c.AccountCr=a.id LEFT OUTER JOIN (SELECT * FROM (SELECT `id`,`AccountName` FROM accounts " +
                $" UNION ALL SELECT `id`,`Name` FROM customer UNION ALL SELECT `id`,CONCAT(`fname_staff`, ' ', `lname_staff`) AS 'Name' FROM staff_register UNION ALL " +
                $" SELECT `SupplierId`,`Supplier` FROM supplier)  xx) b ON c.AccountDr=b.id LEFT OUTER JOIN (SELECT * FROM staff_register )sr ON  " +
                $" sr.idstaff_register = COALESCE(c.moredetails->>'$.recagent') WHERE `Type` = 'Payment' {_dateWhereQuery}{PelbeVanBranchScope.ReportAnd("c.`outlet_id`")} ";
                // Cleared before streaming so reruns do not append.
                mainBussinessModel.PaymentList.Clear();

                await foreach (var res in PelbeVanDb.MySQLStreamAsync(_receipQry, r => new PaymentModel
                {
                    Id = r.GetInt32("id"),
                    Date = r.GetDateTime("date"),
                    PaymentTO = r.GetString("PaymentTo"),
                    paymentAccount = r.GetString("PaymentAccount"),
                    VoucherNO = r.GetString("VoucherNO"),
                    Narration = r.GetString("Narration"),
                    AC = r.GetString("AC"),
                    PaymentMethod = r.GetString("PaymentMethod"),
                    AgentName = r.IsDBNull("AgentName") ? string.Empty : r.GetString("AgentName"),
                    Amount = r.GetDouble("Amount"),
                    Reference = r.GetString("Reference")
                }))
                {
                    // Payment rows are stored as ReceiptReportModel with payment labels, the same
                    // shape LoadReceiptReport uses for payments.
                    var newEntry = new ReceiptReportModel
                    {
                        Amount = res.Amount,
                        Id = res.Id,
                        PaymentTo = "Payment To",
                        PaymentAccount = "Payment Account",
                        ReceiptFrom = res.PaymentTO,
                        ReceiptAccount = res.paymentAccount,
                        AgentName = res.AgentName ?? "",
                        VoucherNumber = res.VoucherNO!,
                        DateR = res.Date,
                        Narraction = res.Narration,
                        Reference = res.Reference,
                        PaymentMethod = res.PaymentMethod
                    };
                    mainBussinessModel.PaymentList.Add(newEntry.shallowcopy());
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message ?? "", "", (Int32)MessageType.Error);
            }
        }

        /// <summary>
        /// Fills ExpenceList with every expence row in the model's date range for the current
        /// report branches; moredetails is not read here.
        /// </summary>
        public static async Task LoadExpenceMIS(MainBussinessModel mainBussinessModel)
        {
            try
            {
                string _fromdatemy = mainBussinessModel.Datefrom.ToString("yyyy-MM-dd");
                string _todatemy = mainBussinessModel.Dateto.ToString("yyyy-MM-dd");
                string _expMyQry = $"SELECT * FROM expence WHERE (`Date` BETWEEN '{_fromdatemy}' AND '{_todatemy}'){PelbeVanBranchScope.ReportAnd("`outlet_id`")} ; ";
                // Cleared before streaming so reruns do not append.
                mainBussinessModel.ExpenceList.Clear();

                await foreach (var exp in PelbeVanDb.MySQLStreamAsync(_expMyQry, r => new Expence
                {
                    Account = r.GetString("account"),
                    Acoountref = r.GetString("acoountref"),
                    Id = r.GetInt32("id"),
                    Date = r.GetDateTime("Date"),
                    Payee = r.GetString("Payee"),
                    PayeeName = r.GetString("PayeeName"),
                    Expid = r.GetString("expid"),
                    PayeeRef = r.GetString("PayeeRef"),
                    RefNo = r.GetString("RefNo"),
                    Amount = r.GetDouble("Amount")
                }))
                {
                    // A null date becomes the current time and a null id or amount becomes 0.
                    var newExpE = new ExpenceEntryModel
                    {
                        Account = exp.Account,
                        AccountRef = exp.Acoountref,
                        SearchAccRef = exp.Acoountref,
                        AccPopupVisible = false,
                        idd = exp.Id.GetValueOrDefault(),
                        Date = exp!.Date ?? DateTime.Now,
                        Payee = exp.Payee,
                        PayeeName = exp.PayeeName,
                        ExpenseId = exp.Expid?.ToString() ?? "0",
                        SearchPayee = exp.PayeeName,
                        PayeeRef = exp.PayeeRef,
                        RefNo = exp.RefNo,
                        Amount = exp.Amount.GetValueOrDefault()
                    };
                    mainBussinessModel.AddExpence(newExpE.ShallowCopy());
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message ?? "", "", (Int32)MessageType.Error);
            }
        }

        /// <summary>
        /// Loads the detail list for the current Heading: Sales, Purchases, Expenses and Payments
        /// have their own queries, and any other heading takes the receipt query. BuildResultView
        /// runs only when at least one row arrived.
        /// </summary>
        public static async Task LoadStatus(MainBussinessModel mainBussinessModel)
        {
            try
            {
                string _fromd = mainBussinessModel.Datefrom.ToString("yyyy-MM-dd");
                string _tod = mainBussinessModel.Dateto.ToString("yyyy-MM-dd");
                string _myQry = "";
                mainBussinessModel?.Statuslist.Clear();
                bool RowCount = false;

                if (mainBussinessModel?.Heading == "Sales")
                {
                    // The @a user variable, reset to 0 in the FROM clause, numbers rows in output
                    // order. Method joins ccc, a line break and the amount for that mode; Credit
                    // shows the grand total minus card and cash, e.g. 1000 − 300 − 200 gives
                    // "Credit\n500". Rows are grouped by invoice number and type, so a sale and
                    // its return are separate rows.
                    _myQry = "SELECT  @a:=@a+1 AS 'slno', InvoiceNo, `Date` as 'InvoiceDate',  CosName as 'Customer', ROUND(sum(Wholesale*s.Bundle),2) as 'WP', TRUNCATE(ROUND(sum(Total),2),2) as SubTotal , TRUNCATE(ROUND(sum(Total), 2), 2) as  SubTotal, TRUNCATE(ROUND(sum(TaxAmd), 2), 2) as Taxamd, TRUNCATE(ROUND(sum(Total * s.Disc / 100), 2), 2) as Discount, TRUNCATE(ROUND(sum(TaxAmd), 2), 2)  as Taxamd, REPLACE(FORMAT(sum(GTotal), 2), ',', '') as Total, COALESCE(m.`MoreDetails`->> '$.Shipmentx.ShipmentCharge', 0) as 'FreightCharge',  ROUND(sum(GTotal) + COALESCE(m.`MoreDetails`->> '$.Shipmentx.ShipmentCharge', 0), 2) as 'TotalWithFreight', Time, concat(ccc, '\n', IF(`ccc`=   'Card', ROUND(`cardpayment`, 2), IF(`ccc`= 'UPI', ROUND(`cardpayment`, 2), IF(`ccc`= 'Cash', ROUND(`payment`, 2), IF(`ccc`= 'Credit',  ROUND((SUM(`GTotal`) -`cardpayment`-`payment`), 2), 0))))) as 'Method', COALESCE(m.`MoreDetails`->> '$.Orderx.AdvanceAmount', 0) as  'AdvanceAmount',payment as 'TenderCash',`invoicetype` as 'Mode'   FROM(SELECT @a:= 0) AS a, `sales_items` s left outer join(select* from  moredetails where moredetails.Table= 'sales_items' ORDER BY `id` DESC LIMIT 1) m on `s`.`InvoiceNo`=`m`.RefNo and 'sales_items' = m.`Table`  left outer join `items` i on i.UID = s.ItemID WHERE  (`Date` BETWEEN '" + _fromd + "' AND '" + _tod + "')" + PelbeVanBranchScope.ReportAnd("s.`outlet_id`") + " GROUP BY `InvoiceNo`, `invoicetype` ";
                    
                    await foreach (var res in PelbeVanDb.MySQLStreamAsync(_myQry, r => new BussinessStatusDataFlow
                    {
                        Slno = r.IsDBNull("slno") ? 0.0 : r.GetDouble("slno"),
                        InvoiceNo = r.IsDBNull("InvoiceNo") ? string.Empty : r.GetString("InvoiceNo"),
                        InvoiceDate = r.IsDBNull("InvoiceDate") ? null : r.GetDateTime("InvoiceDate"),
                        Customer = r.IsDBNull("Customer") ? string.Empty : r.GetString("Customer"),
                        WP = r.IsDBNull("WP") ? 0.0 : r.GetDouble("WP"),
                        SubTotal = r.IsDBNull("SubTotal") ? 0.0 : r.GetDouble("SubTotal"),
                        TaxAmd = r.IsDBNull("Taxamd") ? 0.0 : r.GetDouble("Taxamd"),
                        Discount = r.IsDBNull("Discount") ? 0.0 : r.GetDouble("Discount"),
                        Total = r.IsDBNull("Total") ? string.Empty : r.GetString("Total"),
                        FreightCharge = r.IsDBNull("FreightCharge") ? string.Empty : r.GetString("FreightCharge"),
                        TotalWithFreight = r.IsDBNull("TotalWithFreight") ? 0.0 : r.GetDouble("TotalWithFreight"),
                        Time = r.IsDBNull("Time") ? null : r.GetString("Time"),
                        Method = r.IsDBNull("Method") ? string.Empty : r.GetString("Method"),
                        AdvanceAmount = r.IsDBNull("AdvanceAmount") ? string.Empty : r.GetString("AdvanceAmount"),
                        TenderCash = r.IsDBNull("TenderCash") ? string.Empty : r.GetString("TenderCash"),
                        Mode = r.IsDBNull("Mode") ? string.Empty : r.GetString("Mode")
                    }))
                    {
                        // Numeric fields go through string and double.TryParse, so a value that
                        // fails to parse becomes 0. Total arrives as text from FORMAT with the
                        // thousands commas removed, which lets it parse.
                        RowCount = true;
                        BussinessData data = new BussinessData();
                        data.Slno = res.Slno.ToString() ?? string.Empty;
                        data.InvoiceNo = res.InvoiceNo.ToString() ?? string.Empty;
                        data.InvoiceDate = res.InvoiceDate?.ToString("dd-MM-yyyy") ?? string.Empty;
                        data.Customer = res.Customer.ToString() ?? string.Empty;
                        data.WP = double.TryParse(res.WP.ToString(), out var wp) ? wp : 0;
                        data.SubTotal = double.TryParse(res.SubTotal.ToString(), out var subTotal) ? subTotal : 0;
                        data.Taxamd = double.TryParse(res.TaxAmd.ToString(), out var taxAmd) ? taxAmd : 0;
                        data.Discount = double.TryParse(res.Discount.ToString(), out var discount) ? discount : 0;
                        data.Total = double.TryParse(res.Total.ToString(), out var total) ? total : 0;
                        data.FreightCharge = double.TryParse(res.FreightCharge.ToString(), out var freightCharge) ? freightCharge : 0;
                        data.TotalWithFreight = double.TryParse(res.TotalWithFreight.ToString(), out var totalWithFreight) ? totalWithFreight : 0;
                        data.Time = res.Time.ToString() ?? string.Empty;
                        data.Method = res.Method.ToString() ?? string.Empty;
                        data.AdvanceAmount = double.TryParse(res.AdvanceAmount.ToString(), out var advanceAmount) ? advanceAmount : 0;
                        data.TenderCash = double.TryParse(res.TenderCash.ToString(), out var tenderCash) ? tenderCash : 0;
                        data.Mode = res.Mode.ToString() ?? string.Empty;
                        mainBussinessModel.AddStatuslist(data.ShallowCopy());
                    }
                }
                else if (mainBussinessModel?.Heading == "Purchases")
                {
                    // DATE(`Date`) keeps postings at any time on the last day; disabled rows and
                    // the 'Stock Adjustment' supplier are excluded.
                    _myQry = "select slno,uid,`Date` as 'Date',ItemName,ItemBuyingPrice as 'WholesalePrice',ItemSellingPrice as 'SellingPrice', " +
                        " mrp,Supplier,Qty,`Tax` as 'Tax',COALESCE(ROUND(SUM(`TotalPrice`),2),0) as 'TotalPriceWP',(ItemSellingPrice*Qty) as 'TotalPriceSP', " +
                        " BillNo from `inventory` where  `Ref` != 'Disable' AND `supplier`!='Stock Adjustment' AND (DATE(`Date`) between '" + _fromd + "' and '" + _tod + "' )" + PelbeVanBranchScope.ReportAnd("`outlet_id`");
                    await foreach (var res in PelbeVanDb.MySQLStreamAsync(_myQry, r => new BussinessStatusDataFlow
                    {
                        Slno = r.IsDBNull("slno") ? 0.0 : r.GetInt32("slno"),
                        Uid = r.IsDBNull("uid") ? string.Empty : r.GetString("uid"),
                        Date = r.IsDBNull("Date") ? null : r.GetDateTime("Date"),
                        ItemName = r.IsDBNull("ItemName") ? string.Empty : r.GetString("ItemName"),
                        WholesalePrice = r.IsDBNull("WholesalePrice") ? 0.0 : r.GetDouble("WholesalePrice"),
                        SellingPrice = r.IsDBNull("SellingPrice") ? 0.0 : r.GetDouble("SellingPrice"),
                        MRP = r.IsDBNull("mrp") ? 0.0 : r.GetDouble("mrp"),
                        Supplier = r.IsDBNull("Supplier") ? string.Empty : r.GetString("Supplier"),
                        Qty = r.IsDBNull("Qty") ? 0.0 : r.GetDouble("Qty"),
                        Tax = r.IsDBNull("Tax") ? 0.0 : r.GetDouble("Tax"),
                        TotalPriceWP = r.IsDBNull("TotalPriceWP") ? 0.0 : r.GetDouble("TotalPriceWP"),
                        TotalPriceSP = r.IsDBNull("TotalPriceSP") ? 0.0 : r.GetDouble("TotalPriceSP"),
                        BillNo = r.IsDBNull("BillNo") ? string.Empty : r.GetString("BillNo")
                    }))
                    {
                        RowCount = true;
                        BussinessData data = new BussinessData();
                        data.Slno = res.Slno.ToString() ?? string.Empty;
                        data.Uid = res.Uid.ToString() ?? string.Empty;
                        data.Date = res.Date?.ToString("dd-MM-yyyy") ?? string.Empty;
                        data.ItemName = res.ItemName.ToString() ?? string.Empty;
                        data.WholesalePrice = double.TryParse(res.WholesalePrice.ToString(), out var wholesalePrice) ? wholesalePrice : 0;
                        data.SellingPrice = double.TryParse(res.SellingPrice.ToString(), out var sellingPrice) ? sellingPrice : 0;
                        data.Mrp = double.TryParse(res.MRP.ToString(), out var mrp) ? mrp : 0;
                        data.Supplier = res.Supplier.ToString() ?? string.Empty;
                        data.Qty = double.TryParse(res.Qty.ToString(), out var qty) ? qty : 0;
                        data.Tax = double.TryParse(res.Tax.ToString(), out var tax) ? tax : 0;
                        data.TotalPriceWP = double.TryParse(res.TotalPriceWP.ToString(), out var totalPriceWP) ? totalPriceWP : 0;
                        data.TotalPriceSP = double.TryParse(res.TotalPriceSP.ToString(), out var totalPriceSP) ? totalPriceSP : 0;
                        data.BillNo = res.BillNo.ToString() ?? string.Empty;
                        mainBussinessModel.AddStatuslist(data.ShallowCopy());
                    }
                }
                else if (mainBussinessModel?.Heading == "Expenses")
                {
                    // Total adds tax to the amount, e.g. 200 at 5 percent gives 210.
                    _myQry = "Select  `id`,`expid` as 'ExpenceID', `date` as Date, `PayeeName`,`PayeeRef` as Description,`RefNo`,  `acoountref` as 'PaymentAccount',`Amount`,`tax`,`Amount`+(`Amount`* `tax`/100) as 'Total' from expence where  (`Date` BETWEEN '" + _fromd + "' AND '" + _tod + "')" + PelbeVanBranchScope.ReportAnd("`outlet_id`");
                    await foreach (var res in PelbeVanDb.MySQLStreamAsync(_myQry, r => new BussinessStatusDataFlow
                    {
                        Ids = r.IsDBNull("id") ? 0 : r.GetInt32("id"),
                        ExpenceID = r.IsDBNull("ExpenceID") ? "0" : r.GetString("ExpenceID"),
                        Date = r.IsDBNull("Date") ? null : r.GetDateTime("Date"),
                        PayeeName = r.IsDBNull("PayeeName") ? string.Empty : r.GetString("PayeeName"),
                        Description = r.IsDBNull("Description") ? string.Empty : r.GetString("Description"),
                        Reference = r.IsDBNull("RefNo") ? string.Empty : r.GetString("RefNo"),
                        PaymentAccount = r.IsDBNull("PaymentAccount") ? string.Empty : r.GetString("PaymentAccount"),
                        Amount = r.IsDBNull("Amount") ? 0.0 : r.GetDouble("Amount"),
                        Tax = r.IsDBNull("Tax") ? 0.0 : r.GetDouble("Tax"),
                        Totals = r.IsDBNull("Total") ? 0.0 : r.GetDouble("Total")
                    }))
                    {
                        RowCount = true;
                        BussinessData data = new BussinessData();
                        data.Id = ZendeRixHelper.ConvertToInt(res.Ids.ToString());
                        data.ExpenceID = res.ExpenceID ?? string.Empty;
                        data.Date = res.Date.ToString() ?? string.Empty;
                        data.PayeeName = res.PayeeName.ToString() ?? string.Empty;
                        data.Description = res.Description.ToString() ?? string.Empty;
                        data.Reference = res.Reference.ToString() ?? string.Empty;
                        data.PaymentAccount = res.PaymentAccount.ToString() ?? string.Empty;
                        data.Amount = double.TryParse(res.Amount.ToString(), out var amount) ? amount : 0;
                        data.Tax = double.TryParse(res.Tax.ToString(), out var tax) ? tax : 0;
                        data.Total = double.TryParse(res.Totals.ToString(), out var total) ? total : 0;
                        mainBussinessModel.AddStatuslist(data.ShallowCopy());
                    }
                }
                else if (mainBussinessModel?.Heading == "Payments")
                {
                    // Payment vouchers in range; the credit side is PaymentTo and the debit side
                    // PaymentAccount, with 'Error Id' and 'Cash' when no name matches.
                    _myQry = "Select c.`id`,coalesce(a.AccountName,'Error Id') as 'PaymentTo',`entryno`  as 'VoucherNO','AC',`date` as 'date',`Particular` as 'Narration',Reference,ccc as 'PaymentMethod',  coalesce(b.AccountName,'Cash') as 'PaymentAccount' ,`Amount` from `acctransaction` c left outer JOIN (select * from (SELECT `id`,  `AccountName` FROM accounts union all SELECT `id`,`Name` FROM customer union all SELECT `id`,CONCAT(`fname_staff`, ' ', `lname_staff`)  AS 'Name' FROM staff_register union all SELECT `SupplierId`,`Supplier` FROM supplier)  ss) a ON   c.AccountCr=a.id left  outer JOIN  (select * from (SELECT `id`,`AccountName` FROM accounts union all SELECT `id`,`Name` FROM customer union all SELECT `id`,  CONCAT(`fname_staff`, ' ', `lname_staff`) AS 'Name' FROM staff_register union all SELECT `SupplierId`,`Supplier` FROM supplier)  xx) b  ON  c.AccountDr=b.id where `Type`='Payment' and (date between '" + _fromd + "' and '" + _tod + "')" + PelbeVanBranchScope.ReportAnd("c.`outlet_id`");
                    await foreach (var res in PelbeVanDb.MySQLStreamAsync(_myQry, r => new BussinessStatusDataFlow
                    {
                        Ids = r.IsDBNull("id") ? 0 : r.GetInt32("id"),
                        AC = r.IsDBNull("AC") ? string.Empty : r.GetString("AC"),
                        VoucherNo = r.IsDBNull("VoucherNO") ? "0" : r.GetString("VoucherNO"),
                        Date = r.IsDBNull("date") ? null : r.GetDateTime("date"),
                        Narration = r.IsDBNull("Narration") ? string.Empty : r.GetString("Narration"),
                        Reference = r.IsDBNull("Reference") ? string.Empty : r.GetString("Reference"),
                        PaymentMethod = r.IsDBNull("PaymentMethod") ? string.Empty : r.GetString("PaymentMethod"),
                        PaymentTo = r.IsDBNull("PaymentTo") ? string.Empty : r.GetString("PaymentTo"),
                        Amount = r.IsDBNull("Amount") ? 0.0 : r.GetDouble("Amount"),
                        PaymentAccount = r.IsDBNull("PaymentAccount") ? string.Empty : r.GetString("PaymentAccount")
                    }))
                    {
                        RowCount = true;
                        BussinessData data = new BussinessData();
                        data.Id = res.Ids ?? 0;
                        data.VoucherNO = res.VoucherNo.ToString() ?? string.Empty;
                        data.AC = res.AC.ToString() ?? string.Empty;
                        data.Date = res.Date.ToString() ?? string.Empty;
                        data.Narration = res.Narration.ToString() ?? string.Empty;
                        data.Reference = res.Reference.ToString() ?? string.Empty;
                        data.PaymentMethod = res.PaymentMethod.ToString() ?? string.Empty;
                        data.Amount = double.TryParse(res.Amount.ToString(), out var amount) ? amount : 0;
                        data.PaymentTo = res.PaymentTo.ToString() ?? string.Empty;
                        data.PaymentAccount = res.PaymentAccount.ToString() ?? string.Empty;
                        mainBussinessModel.AddStatuslist(data.ShallowCopy());
                    }
                }
                else
                {
                    // Receipt vouchers in range; the debit side is ReceiptFrom and the credit side
                    // ReceiptAccount, with the same name fallbacks.
                    _myQry = "Select c.`id`,coalesce(b.AccountName,'Cash') as 'ReceiptFrom',`entryno` as  'VoucherNO','AC',`date` as 'date',`Particular` as 'Narration',Reference,ccc as 'PaymentMethod',  coalesce(a.AccountName, 'Error Id') as 'ReceiptAccount',`Amount` from `acctransaction` c left outer JOIN(select * from(SELECT `id`,  `AccountName` FROM accounts union all SELECT `id`,`Name` FROM customer union all SELECT `id`, CONCAT(`fname_staff`, ' ', `lname_staff`)  AS 'Name' FROM staff_register union all SELECT `SupplierId`,`Supplier` FROM supplier) ss) a ON   c.AccountCr = a.id left  outer JOIN(select  * from(SELECT `id`,`AccountName` FROM accounts union all SELECT `id`,`Name` FROM customer union all SELECT `id`, CONCAT(`fname_staff`, ' ',  `lname_staff`) AS 'Name' FROM staff_register union all SELECT `SupplierId`,`Supplier` FROM supplier) xx) b  ON  c.AccountDr = b.id where  Type= 'Receipt' and(date between '" + _fromd + "' and '" + _tod + "')" + PelbeVanBranchScope.ReportAnd("c.`outlet_id`");
                    await foreach (var res in PelbeVanDb.MySQLStreamAsync(_myQry, r => new BussinessStatusDataFlow
                    {
                        Ids = r.IsDBNull("id") ? 0 : r.GetInt32("id"),
                        ReceiptFrom = r.IsDBNull("ReceiptFrom") ? string.Empty : r.GetString("ReceiptFrom"),
                        AC = r.IsDBNull("AC") ? string.Empty : r.GetString("AC"),
                        VoucherNo = r.IsDBNull("VoucherNO") ? "0" : r.GetString("VoucherNO"),
                        Date = r.IsDBNull("date") ? null : r.GetDateTime("date"),
                        Narration = r.IsDBNull("Narration") ? string.Empty : r.GetString("Narration"),
                        Reference = r.IsDBNull("Reference") ? string.Empty : r.GetString("Reference"),
                        PaymentMethod = r.IsDBNull("PaymentMethod") ? string.Empty : r.GetString("PaymentMethod"),
                        ReceiptAccount = r.IsDBNull("ReceiptAccount") ? string.Empty : r.GetString("ReceiptAccount"),
                        Amount = r.IsDBNull("Amount") ? 0.0 : r.GetDouble("Amount")
                    }))
                    {
                        RowCount = true;
                        BussinessData data = new BussinessData();
                        data.Id = res.Ids ?? 0;
                        data.ReceiptFrom = res.ReceiptFrom.ToString() ?? string.Empty;
                        data.VoucherNO = res.VoucherNo.ToString() ?? string.Empty;
                        data.AC = res.AC.ToString() ?? string.Empty;
                        data.Date = res.Date.ToString() ?? string.Empty;
                        data.Narration = res.Narration.ToString() ?? string.Empty;
                        data.Reference = res.Reference.ToString() ?? string.Empty;
                        data.PaymentMethod = res.PaymentMethod.ToString() ?? string.Empty;
                        data.ReceiptAccount = res.ReceiptAccount.ToString() ?? string.Empty;
                        data.Amount = double.TryParse(res.Amount.ToString(), out var amount) ? amount : 0;
                        mainBussinessModel.AddStatuslist(data.ShallowCopy());
                    }
                }

                // The view is built only from a non-empty list; with no rows the cleared list
                // stands.
                if (RowCount)
                {
                    mainBussinessModel.BuildResultView();
                }
                if (!RowCount)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message ?? "", "", (Int32)MessageType.Error);
            }
        }

        /// <summary>
        /// MIS stock tiles / Report MISStockStatus: use the same graph stock rows as LoadCurrentStock
        /// (GroupByDate), not getStockQuery + porc filter — the latter often returns 0 Qty for closing day after MySQL month shards.
        /// </summary>
        public static async Task<(double openingQty, double openingVal, double closingQty, double closingVal)> GetStockReportTotalsAsync(MainBussinessModel mainBussinessModel)
        {
            // Opening stock is taken as of the day before the range starts and closing stock as of
            // its last day, e.g. a range from the 1st to the 30th reads opening at the end of the
            // previous month's last day.
            DateTime fromDay = mainBussinessModel.Datefrom.Date;
            DateTime toDay = mainBussinessModel.Dateto.Date;
            DateTime openingAsOf = fromDay.AddDays(-1);
            // The outlet filter text is part of the cache key, so switching branches forces a
            // recomputation even for the same dates.
            string outlets = PelbeVanBranchScope.ReportAnd("`outlet_id`");

            if (_cachedStockReportTotals.HasValue
                && _cachedStockReportTotals.Value.FromDay == fromDay
                && _cachedStockReportTotals.Value.ToDay == toDay
                && _cachedStockReportTotals.Value.OutletKey == outlets)
            {
                return (
                    _cachedStockReportTotals.Value.OpenQty,
                    _cachedStockReportTotals.Value.OpenVal,
                    _cachedStockReportTotals.Value.CloseQty,
                    _cachedStockReportTotals.Value.CloseVal);
            }

            double openQty = 0, openVal = 0, closeQty = 0, closeVal = 0;
            try
            {
                // Opening and closing totals run concurrently and are awaited together; if either
                // fails the exception is logged to Debug and all four values stay 0.
                var openTask = SumStockAsOfAsync(openingAsOf);
                var closeTask = SumStockAsOfAsync(toDay);
                await Task.WhenAll(openTask, closeTask);
                (openQty, openVal) = openTask.Result;
                (closeQty, closeVal) = closeTask.Result;
            }
            catch (Exception ex1)
            {
                try
                {
                    MessageBox2.GetService()?.Debug(ex1.Message, "MIS stock LoadCurrentStock");
                }
                catch { }
            }

            // All four zero triggers the SQL-based fallback, which covers both a failed stream
            // path and a stream path that found no stock.
            if (openQty == 0 && openVal == 0 && closeQty == 0 && closeVal == 0)
            {
                (openQty, openVal, closeQty, closeVal) = await GetStockTotalsViaAsOfSqlAsync(openingAsOf, toDay);
            }

            // The result is cached even when every figure is 0, so later calls for the same dates
            // and outlets return it until LoadBusStock clears the cache.
            _cachedStockReportTotals = (fromDay, toDay, outlets, openQty, openVal, closeQty, closeVal);
            return (openQty, openVal, closeQty, closeVal);
        }

        private static async Task<(double openingQty, double openingVal, double closingQty, double closingVal)> GetStockTotalsViaAsOfSqlAsync(DateTime openingAsOf, DateTime closingAsOf)
        {
            // Decimal places for the value sums; quantities always round to 3 places.
            int dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            string openingTo = openingAsOf.ToString("yyyy-MM-dd");
            string closingTo = closingAsOf.ToString("yyyy-MM-dd");

            // Same engine as reloadstocklist (StockQuery + grouped rows + GetItemByUid porc / isdis).
            string openingSql = PelbeVanItemHelper.StockQuery(true, "", openingTo, "");
            string closingSql = PelbeVanItemHelper.StockQuery(true, "", closingTo, "");

            // Each of the four queries reruns the full stock subquery. Quantity is the sum of iQty
            // minus sQty; value weights that quantity by AvgBp, e.g. 10 units at AvgBp 25 add 250.
            double openingQty = await DoubleValueReturn("SELECT COALESCE(Round(SUM((`iQty`-`sQty`)),3),0) FROM (" + openingSql + ")x");
            double openingVal = await DoubleValueReturn($"SELECT COALESCE(Round(SUM(`AvgBp`*(`iQty`-`sQty`)),{dec}),0) FROM ({openingSql})x");
            double closingQty = await DoubleValueReturn("SELECT COALESCE(Round(SUM((`iQty`-`sQty`)),3),0) FROM (" + closingSql + ")x");
            double closingVal = await DoubleValueReturn($"SELECT COALESCE(Round(SUM(`AvgBp`*(`iQty`-`sQty`)),{dec}),0) FROM ({closingSql})x");

            return (openingQty, openingVal, closingQty, closingVal);
        }

        /// <summary>
        /// Streams net quantity per UID as of the given day and values it at the item master's
        /// current cost.
        /// </summary>
        private static async Task<(double qty, double val)> SumStockAsOfAsync(DateTime asOf)
        {
            string stockSql = new LargeQueryModel().GenerateStockAvailableQueryForReport(null, asOf);
            // Net quantity is total StockIn minus total StockOut per UID, so a UID with more out
            // than in gives a negative quantity that lowers both totals.
            string aggregateSql =
                "SELECT `UID`, SUM(`StockIn`) - SUM(`StockOut`) AS `Qty` FROM (" + stockSql + ")x GROUP BY `UID`";

            double qty = 0;
            double val = 0;
            await foreach (var (uid, qtyIn) in PelbeVanDb.MySQLStreamAsync(aggregateSql,
                               r => (PelbeVanDb.SafeStr(r, "UID"), PelbeVanDb.SafeDouble(r, "Qty"))))
            {
                // UIDs absent from the item cache, disabled items and service-type items are
                // skipped, so they affect neither quantity nor value.
                var mas = ItemsModel._itemList.GetItemByUid(uid);
                if (mas is null || mas.IsDisable || ItemsTypeHelper.IsServiceType(mas.porc))
                    continue;
                qty += qtyIn;
                // Uses the item's current cost, not a historic cost, e.g. net 10 at cost 25 adds
                // 250.
                val += mas.cost * qtyIn;
            }

            // Quantity rounds to 3 places and value to the currency decimals only after summing,
            // so per-item values are not rounded.
            return (Math.Round(qty, 3), Math.Round(val, PelbevanPref._runtime._CurrencyList.CurrencyDecimal));
        }

        /// <summary>
        /// With a model, returns the cached closing value from GetStockReportTotalsAsync; without
        /// one, runs the stock query and reads its debit column.
        /// </summary>
        public static async Task<double> ClosingStockValue(string fromDate, string toDate, MainBussinessModel mainBussinessModel = null)
        {
            if (mainBussinessModel != null)
            {
                var totals = await GetStockReportTotalsAsync(mainBussinessModel);
                return totals.closingVal;
            }

            string _query = Msql.getStockQuery(fromDate, toDate, false);
            return await DoubleValueReturn($"select Round(debit,{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'debit' from ({_query})x");
        }

        /// <summary>
        /// With a model, returns the cached opening quantity; without one, sums iQty minus sQty
        /// from the stock query built for the from date.
        /// </summary>
        public static async Task<double> OpeningStockQty(string fromDate, string toDate, MainBussinessModel mainBussinessModel = null)
        {
            if (mainBussinessModel != null)
            {
                var totals = await GetStockReportTotalsAsync(mainBussinessModel);
                return totals.openingQty;
            }
            return await DoubleValueReturn(getStockQueryQty(fromDate, toDate, true));
        }

        /// <summary>
        /// With a model, returns the cached opening value; without one, reads the opening stock
        /// query's debit column.
        /// </summary>
        public static async Task<double> OpeningStockValue(string fromDate, string toDate, MainBussinessModel mainBussinessModel = null)
        {
            if (mainBussinessModel != null)
            {
                var totals = await GetStockReportTotalsAsync(mainBussinessModel);
                return totals.openingVal;
            }

            string _query = Msql.getStockQuery(fromDate, toDate, true);
            return await DoubleValueReturn($"select Round(debit,{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'debit' from ({_query})x");
        }

        /// <summary>
        /// With a model, returns the cached closing quantity; without one, sums the stock query
        /// built for the to date.
        /// </summary>
        public static async Task<double> ClosingStockQty(string fromDate, string toDate, MainBussinessModel mainBussinessModel = null)
        {
            if (mainBussinessModel != null)
            {
                var totals = await GetStockReportTotalsAsync(mainBussinessModel);
                return totals.closingQty;
            }
            return await DoubleValueReturn(getStockQueryQty(fromDate, toDate, false));
        }

        /// <summary>
        /// Cash expenses are rows with `account` 0; COALESCE makes an empty range return 0.
        /// </summary>
        public static async Task<double> TotalCashExpenses(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT COALESCE(ROUND(SUM(`Amount`) + (`Amount`*(`tax`/ 100)),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) " +
                $"FROM expence WHERE `account` = 0 AND (`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("`outlet_id`")}");

        }
        /// <summary>
        /// Bank expenses are rows whose account joins to an accounts row with subGroup 21. Rows
        /// whose account has no match have a NULL subGroup and fall in neither this bucket nor
        /// OtherExpenses.
        /// </summary>
        public static async Task<double> BankExpenses(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) " +
                $"FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  `account`!= 0 AND `subGroup`=21 AND (`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("a.`outlet_id`")}");

        }
        public static async Task<double> OtherExpenses(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT ROUND(SUM(`Amount`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) " +
                $"FROM expence a LEFT OUTER JOIN accounts c ON c.`id`=a.`account` WHERE  `account`!= 0 AND `subGroup`!=21 AND (`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("a.`outlet_id`")}");

        }
        /// <summary>
        /// Total expenses skip disabled rows, credit notes and schema credit notes, and use
        /// DATE(`Date`) so the whole last day counts.
        /// </summary>
        public static async Task<double> TotalExpenses(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM expence WHERE (DATE(`Date`) BETWEEN '{fromDate}' AND '{toDate}') AND " +
                $"COALESCE(JSON_UNQUOTE(JSON_EXTRACT(moredetails, '$.Status')), '') != 'disable'" +
                $" AND COALESCE(moredetails->>'$.CreditNote','false') != 'true' AND COALESCE(moredetails->>'$.Type','') != 'SchemaCreditNote'{PelbeVanBranchScope.ReportAnd("`outlet_id`")}");
        }

        /// <summary>MIS preview "Expenses" for SVAT alerts — matches Store Review SVAT Summary expense buckets.</summary>
        public static async Task<double> SalesVatPreviewExpenseVatAsync(string fromDate, string toDate)
        {
            // Input VAT is expense rows whose payee name contains "input vat" in any case, plus
            // journal debits whose particular contains it.
            string expenceSql =
                $"SELECT COALESCE(SUM(`Amount`),0) FROM `expence` WHERE (`Date` BETWEEN '{fromDate}' AND '{toDate}')" +
                SalesVatActiveExpenseSql +
                " AND LOWER(`PayeeName`) LIKE '%input vat%'" +
                PelbeVanBranchScope.ReportAnd("`outlet_id`");

            string journalSql =
                $"SELECT COALESCE(SUM(j.`Debit`),0) FROM `journal` j WHERE (j.`Date` BETWEEN '{fromDate}' AND '{toDate}')" +
                SalesVatActiveJournalSql +
                " AND j.`Debit` > 0 AND LOWER(j.`Particuler`) LIKE '%input vat%'" +
                PelbeVanBranchScope.ReportAnd("j.`outlet_id`");

            return await DoubleValueReturn(expenceSql) + await DoubleValueReturn(journalSql);
        }

        /// <summary>
        /// The complement of SalesVatPreviewExpenseVatAsync: expense rows and journal debits
        /// without "input vat". Journal lines with ac CU, SU, ST or VA are left out. A NULL
        /// PayeeName or Particuler fails both LIKE tests and lands in neither method.
        /// </summary>
        public static async Task<double> SalesVatPreviewExpenseAmountAsync(string fromDate, string toDate)
        {
            string expenceSql =
                $"SELECT COALESCE(SUM(`Amount`),0) FROM `expence` WHERE (`Date` BETWEEN '{fromDate}' AND '{toDate}')" +
                SalesVatActiveExpenseSql +
                " AND LOWER(`PayeeName`) NOT LIKE '%input vat%'" +
                PelbeVanBranchScope.ReportAnd("`outlet_id`");

            string journalSql =
                $"SELECT COALESCE(SUM(j.`Debit`),0) FROM `journal` j WHERE (j.`Date` BETWEEN '{fromDate}' AND '{toDate}')" +
                SalesVatActiveJournalSql +
                " AND j.`Debit` > 0 AND LOWER(j.`Particuler`) NOT LIKE '%input vat%'" +
                " AND COALESCE(j.`ac`,'') NOT IN ('CU','SU','ST','VA')" +
                PelbeVanBranchScope.ReportAnd("j.`outlet_id`");

            return await DoubleValueReturn(expenceSql) + await DoubleValueReturn(journalSql);
        }
        /// <summary>
        /// Cash payments are Payment vouchers with debit account 0; the branch filter sits inside
        /// the closing parenthesis of the date test.
        /// </summary>
        public static async Task<double> TotalCashPayment(string fromDate, string toDate)
        {
            return await DoubleValueReturn("SELECT ROUND(SUM(`Amount`)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") FROM acctransaction WHERE `Type`='Payment' AND `AccountDr` = 0 AND (`date` BETWEEN '" + fromDate + "' AND '" + toDate + "'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + ")");

        }
        /// <summary>
        /// Bank payments are Payment vouchers whose debit account has subGroup 21; others with a
        /// non-zero debit account fall to OtherPayment.
        /// </summary>
        public static async Task<double> BankPayment(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`=21 AND (`date` BETWEEN '{fromDate}'\r\n                AND '{toDate}'{PelbeVanBranchScope.ReportAnd("a.`outlet_id`")})");
            
        }
        public static async Task<double> OtherPayment(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountDr` WHERE a.`Type`='Payment' AND `AccountDr`!= 0 AND `subGroup`!=21 AND (`date` BETWEEN '{fromDate}' \r\n                AND '{toDate}'{PelbeVanBranchScope.ReportAnd("a.`outlet_id`")})");
            
        }
        /// <summary>
        /// Only this total filters out vouchers with PelbevanRef 'Disable'; the cash, bank and
        /// other parts do not, so they need not add up to it.
        /// </summary>
        public static async Task<double> TotalPayment(string fromDate, string toDate)
        {
            return await DoubleValueReturn("SELECT ROUND(SUM(`Amount`)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") FROM acctransaction WHERE `Type`='Payment' AND COALESCE(`PelbevanRef`, '') != 'Disable' AND (`date` BETWEEN '" + fromDate + "' AND '" + toDate + "'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + ")");
        }
        /// <summary>
        /// Cash receipts are Receipt vouchers with credit account 0.
        /// </summary>
        public static async Task<double> TotalCashReceipt(string fromDate, string toDate)
        {
            return await DoubleValueReturn("SELECT ROUND(SUM(`Amount`)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") FROM acctransaction WHERE `Type`='Receipt' AND `AccountCr` = 0 AND (`date` BETWEEN '" + fromDate + "' AND '" + toDate + "'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + ")");

        }
        /// <summary>
        /// Bank receipts are Receipt vouchers whose credit account has subGroup 21; OtherReceipt
        /// takes the non-zero rest.
        /// </summary>
        public static async Task<double> BankReceipt(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`=21 AND (`date` BETWEEN '{fromDate}'\r\n                AND '{toDate}'{PelbeVanBranchScope.ReportAnd("a.`outlet_id`")})");
            
        }
        public static async Task<double> OtherReceipt(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM acctransaction a LEFT OUTER JOIN accounts c ON c.`id`=a.`AccountCr` WHERE a.`Type`='Receipt' AND `AccountCr`!= 0 AND `subGroup`!=21 AND (`date` BETWEEN '{fromDate}'\r\n                AND '{toDate}'{PelbeVanBranchScope.ReportAnd("a.`outlet_id`")})");
            
        }
        public static async Task<double> TotalReceipt(string fromDate, string toDate)
        {
            return await DoubleValueReturn("SELECT ROUND(SUM(`Amount`)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + ") FROM acctransaction WHERE `Type`='Receipt' AND COALESCE(`PelbevanRef`, '') != 'Disable' AND (`date` BETWEEN '" + fromDate + "' AND '" + toDate + "'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + ")");
        }

        // MIS date filters: inventory.Date is DATETIME — BETWEEN 'from' AND 'to' alone excludes posting
        // times after midnight on the upper day, so a bill saved 08:21 on the last day was invisible until
        // the range extended one more day. Use a half-open window through end of calendar day (read-only MIS path).
        public static async Task<double> TotalPurchasesQty(string fromDate, string toDate)
        {
            // Quantity of purchase lines, leaving out disabled rows, returns and the 'Stock
            // Adjustment' supplier.
            return await DoubleValueReturn($"SELECT sum(`Qty`) AS 'qty' FROM `inventory` WHERE `Ref` != 'Disable' AND `Ref` !='Return' AND `supplier`!='Stock Adjustment' AND (`Date` >= '{fromDate}' AND `Date` < DATE_ADD('{toDate}', INTERVAL 1 DAY)){PelbeVanBranchScope.ReportAnd("`outlet_id`")}");
            
        }
        public static async Task<double> TotalNoofPurchases(string fromDate, string toDate)
        {
            // GROUP BY InvId makes the outer COUNT count purchase invoices rather than their
            // lines.
            return await DoubleValueReturn($"SELECT COUNT(*) FROM (SELECT * FROM inventory  WHERE `Ref` != 'Disable' AND `Ref` !='Return' AND `supplier`!='Stock Adjustment' AND (`Date` >= '{fromDate}' AND `Date` < DATE_ADD('{toDate}', INTERVAL 1 DAY)){PelbeVanBranchScope.ReportAnd("`outlet_id`")} GROUP BY InvId)x");

        }
        public static async Task<double> TotalReturnPurchases(string fromDate, string toDate)
        {
            // Return purchases are inventory rows with Ref 'Return', summed by TotalPrice.
            return await DoubleValueReturn($"SELECT COALESCE(ROUND(SUM(`TotalPrice`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` != 'Disable' AND `Ref` ='Return' AND `supplier`!='Stock Adjustment' AND (`Date` >= '{fromDate}' AND `Date` < DATE_ADD('{toDate}', INTERVAL 1 DAY)){PelbeVanBranchScope.ReportAnd("`outlet_id`")}");

        }
        public static async Task<double> BankPurchases(string fromDate, string toDate)
        {
            // Bank purchases are Purchase vouchers with a non-zero debit account, leaving out
            // PurchaseReturn and disabled postings. This filter uses BETWEEN on
            // acctransaction.date rather than the half-open window.
            return await DoubleValueReturn($"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `PelbevanRef` !='PurchaseReturn' AND `PelbevanRef` !='Disable' AND a.`Type`='Purchase' AND a.`AccountDr`!= 0 AND ( a.`date` BETWEEN '{fromDate}'\r\n                AND '{toDate}'{PelbeVanBranchScope.ReportAnd("a.`outlet_id`")})");

        }
        public static async Task<double> TotalUPIPurchases(string fromDate, string toDate)
        {
            // One UPI amount per purchase invoice, taken from PayX.TUPI where PayX.ccc is UPI or
            // Part and the value is non-empty; GROUP BY InvId keeps a single amount per invoice.
            return await DoubleValueReturn($"SELECT Round(sum(UPI), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'sum' FROM (SELECT InvId, `Date`, `Ref`, `supplier`,COALESCE(m.`MoreDetails`->>'$.PayX.TUPI', '') AS 'UPI' FROM inventory i left join (SELECT * FROM " +
                $"`moredetails`)m on i.InvId=m.RefNo WHERE ( COALESCE(m.`MoreDetails`->>'$.PayX.ccc',0) IN ('UPI', 'Part')) AND COALESCE(m.`MoreDetails`->>'$.PayX.TUPI', '') != '' AND `Ref` != 'Disable' AND `Ref` !='Return' AND " +
                $"`supplier`!='Stock Adjustment' AND (i.`Date` >= '{fromDate}' AND i.`Date` < DATE_ADD('{toDate}', INTERVAL 1 DAY)){PelbeVanBranchScope.ReportAnd("i.`outlet_id`")} group by InvId)x");

        }
        public static async Task<double> TotalCardPurchases(string fromDate, string toDate)
        {
            // Card counterpart of TotalUPIPurchases, reading PayX.TCard for ccc Card or Part.
            return await DoubleValueReturn($"SELECT Round(sum(Card), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'sum' FROM (SELECT InvId, `Date`, `Ref`, `supplier`,COALESCE(m.`MoreDetails`->>'$.PayX.TCard', '') AS 'Card' FROM inventory i left join (SELECT * FROM " +
                $"`moredetails`)m on i.InvId=m.RefNo WHERE ( COALESCE(m.`MoreDetails`->>'$.PayX.ccc',0) IN ('Card', 'Part')) AND COALESCE(m.`MoreDetails`->>'$.PayX.TCard', '') != '' AND `Ref` !='Return' AND `Ref` != 'Disable' AND" +
                $"`supplier`!='Stock Adjustment' AND (i.`Date` >= '{fromDate}' AND i.`Date` < DATE_ADD('{toDate}', INTERVAL 1 DAY)){PelbeVanBranchScope.ReportAnd("i.`outlet_id`")} group by InvId)x");

        }
        /// <summary>
        /// Credit purchases are what remains after cash, card, UPI and bank are taken off the
        /// total, e.g. 1000 − 300 − 100 − 50 − 200 gives 350. Five queries run in sequence.
        /// </summary>
        public static async Task<double> TotalCreditPurchases(string fromDate, string toDate)
        {
            int decimals = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            double total = await TotalPurchases(fromDate, toDate);
            double cash = await TotalCashPurchase(fromDate, toDate);
            double card = await TotalCardPurchases(fromDate, toDate);
            double upi = await TotalUPIPurchases(fromDate, toDate);
            double bank = await BankPurchases(fromDate, toDate);
            return Math.Round(total - cash - card - upi - bank, decimals);
        }
        public static async Task<double> TotalCashPurchase(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT COALESCE(ROUND(SUM(`Amount`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM acctransaction a WHERE `Ref` !='Return' AND `PelbevanRef` != 'Disable'  AND a.`Type`='Purchase' AND a.`AccountDr`=0 AND ( a.`date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("a.`outlet_id`")}");
        }
        /// <summary>
        /// Total purchases by TotalPrice, excluding returns, disabled rows and stock adjustments,
        /// over the half-open date window.
        /// </summary>
        public static async Task<double> TotalPurchases(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT COALESCE(ROUND(SUM(`TotalPrice`),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM `inventory` WHERE `Ref` !='Return' AND `Ref` != 'Disable' AND `supplier`!='Stock Adjustment' AND (`Date` >= '{fromDate}' AND `Date` < DATE_ADD('{toDate}', INTERVAL 1 DAY)){PelbeVanBranchScope.ReportAnd("`outlet_id`")}");

        }
        /// <summary>
        /// Total sales include return bills with their own GTotal and leave out only disabled
        /// bills.
        /// </summary>
        public static async Task<double> TotalSales(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT COALESCE(ROUND(SUM(GTotal),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `BillStatus` != 'Disable' AND (`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("`outlet_id`")}");

        }
        public static async Task<double> TotalCashSales(string fromDate, string toDate)
        {
            // One row per invoice in range is joined to Cash 'Invoice' postings by Reference. A
            // posting with credit account '0' adds its amount, one with debit account '0'
            // subtracts it, and any other posting adds 0.
            return await DoubleValueReturn($@"SELECT ROUND(SUM(IF(`AccountCr`='0',a.`Amount`,IF(`AccountDr`= '0' ,a.`Amount` * -1, 0))),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal})  FROM  ( SELECT InvoiceNo,`ccc` FROM sales_items
where (`Date`  between '{fromDate}' AND '{toDate}') AND `BillStatus` != 'Disable'{PelbeVanBranchScope.ReportAnd("`outlet_id`")}  GROUP BY `InvoiceNo` order by `Date`, `InvoiceNo1` )s  LEFT OUTER JOIN
(SELECT * FROM `acctransaction` WHERE `Type`='Invoice' AND `ccc`='Cash' AND ( `date`  between '{fromDate}' AND '{toDate}') ) a ON a.`Reference` = s.`InvoiceNo`;");

        }
        public static async Task<double> TotalCreditSales(string fromDate, string toDate)
        {
            // Credit sales sum PayX.TDue for invoices whose moredetails PayX.ccc is 'Due', one
            // value per invoice number.
            return await DoubleValueReturn($"SELECT ROUND(SUM(Credit),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM(SELECT COALESCE(m.moredetails->>'$.PayX.TDue', '') AS 'Credit' FROM sales_items s LEFT OUTER JOIN (SELECT * FROM moredetails WHERE " +
                $"COALESCE(moredetails->>'$.PayX.ccc', '') = 'Due' AND `Table` = 'sales_items')m on m.RefNo = s.InvoiceNo WHERE (`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("s.`outlet_id`")} GROUP BY InvoiceNo )x");

        }
        public static async Task<double> TotalCardSales(string fromDate, string toDate)
        {
            // Card sales take PayX.TCard per invoice where either the bill's ccc or PayX.ccc is
            // 'Card'.
            return await DoubleValueReturn($"SELECT Round(sum(Card), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) as 'sum' FROM (SELECT `InvoiceNo`, `ccc`, `Date`, `BillStatus`, COALESCE(m.`MoreDetails`->>'$.PayX.TCard',0) as 'Card' FROM sales_items s left join " +
                $"(SELECT * FROM moredetails WHERE `Table` = 'sales_items')m on s.InvoiceNo=m.RefNo WHERE (`ccc`='Card' OR COALESCE(m.`MoreDetails`->>'$.PayX.ccc',0) ='Card') AND `BillStatus` != 'Disable' " +
                $"AND (s.`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("s.`outlet_id`")} group by InvoiceNo)x");

        }
        public static async Task<double> TotalUPISales(string fromDate, string toDate)
        {
            // UPI sales take PayX.TUPI per invoice for UPI or Part bills, or where PayX.ccc is
            // UPI; this sum is not rounded.
            return await DoubleValueReturn($"SELECT SUM(UPI) FROM(SELECT `InvoiceNo`, `ccc`, `Date`, `BillStatus`, COALESCE(m.`MoreDetails`->>'$.PayX.TUPI') as 'UPI' FROM sales_items s LEFT OUTER JOIN (SELECT * FROM " +
                $"moredetails WHERE `Table` = 'sales_items')m on m.RefNo = s.InvoiceNo WHERE `BillStatus` != 'Disable' AND (s.`ccc` IN ('UPI', 'Part') OR COALESCE(m.`MoreDetails`->>'$.PayX.ccc',0) ='UPI') " +
                $"AND (s.`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("s.`outlet_id`")} group by InvoiceNo)x");

        }
        /// <summary>
        /// Return GTotals are negated, so returns show as a positive total.
        /// </summary>
        public static async Task<double> TotalReturnSales(string fromDate, string toDate)
        {
            return await DoubleValueReturn($"SELECT COALESCE(ROUND(SUM(GTotal) * -1,{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}),0) FROM sales_items WHERE `invoicetype` = 'Return' AND `BillStatus` != 'Disable' AND (`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("`outlet_id`")}");

        }
        /// <summary>
        /// Cancelled sales are bills whose status is 'Disable'.
        /// </summary>
        public static async Task<double> TotalCancelSales(string fromDate, string toDate)
        {
            return await DoubleValueReturn("SELECT COALESCE(ROUND(SUM(GTotal)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + "),0) FROM sales_items WHERE `BillStatus` = 'Disable' AND (`Date` BETWEEN '" + fromDate + "' AND '" + toDate + "'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + ")");

        }
        public static async Task<double> TotalUnaccountedSales(string fromDate, string toDate)
        {
            // Bills whose ccc is none of Cash, Credit, Card or UPI, excluding returns and disabled
            // bills.
            return await DoubleValueReturn("SELECT COALESCE(ROUND(SUM(GTotal)," + PelbevanPref._runtime._CurrencyList.CurrencyDecimal + "),0) FROM sales_items WHERE `ccc` NOT IN ('Cash','Credit','Card','UPI') AND `invoicetype` != 'Return' AND `BillStatus` != 'Disable' AND (`Date` BETWEEN '" + fromDate + "'\r\n                AND '" + toDate + "'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + ")");

        }
        public static async Task<double> TotalNoofSales(string fromDate, string toDate)
        {
            // Counts distinct invoice numbers with ccc among the five listed modes, including
            // Part.
            return await DoubleValueReturn("SELECT COUNT(*) FROM (SELECT * FROM sales_items WHERE `ccc`  IN ('Cash','Credit','Card','UPI','Part') AND `invoicetype` != 'Return' AND `BillStatus` != 'Disable' AND (`Date` BETWEEN '" + fromDate + "' AND\r\n                '" + toDate + "'" + PelbeVanBranchScope.ReportAnd("`outlet_id`") + ") group by InvoiceNo)x");

        }
        public static async Task<double> TotalSalesQty(string fromDate, string toDate)
        {
            // Sold quantity excluding returns, rounded to the currency decimals.
            return await DoubleValueReturn($"SELECT Round(sum(Qty),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'qty' FROM sales_items WHERE  `invoicetype` != 'Return' AND `BillStatus` != 'Disable' AND (`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("`outlet_id`")}");
        }
        public static async Task<double> TotalSalesCost(string fromDate, string toDate)
        {

            // Cost of sales is Wholesale × Qty × Bundle per line, e.g. 12 × 5 × 2 gives 120.
            return await DoubleValueReturn($"SELECT ROUND(SUM(Wholesale * Qty * Bundle), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'buycost' FROM `sales_items` where `invoicetype` != 'Return' AND `BillStatus` != 'Disable' AND (`Date` BETWEEN '{fromDate}' AND '{toDate}'){PelbeVanBranchScope.ReportAnd("`outlet_id`")}");

        }
        public static async Task<double> TotalSalesProfit(string fromDate, string toDate)
        {
            // Per item: discounted total minus cost, plus tax, then summed. Example: total 200
            // with 10 percent discount gives 180; cost 120 and tax 18 give 78.
            return await DoubleValueReturn($"SELECT ROUND(COALESCE(SUM(`Profit`),0),{PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) FROM \r\n" +
                $"(SELECT ROUND((sum(s.Total-((s.Total/100)*s.Disc))) - sum(s.Wholesale*s.Qty * s.`Bundle`), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal})\r\n" +
                $"+ Round(SUM(TaxAmd), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS \r\n'Profit' FROM `sales_items` s LEFT OUTER JOIN `items` i on s.ItemID=i.UID WHERE (`Date` BETWEEN '{fromDate}' AND '{toDate}') AND `BillStatus`!='Disable'{PelbeVanBranchScope.ReportAnd("s.`outlet_id`")}\r\n" +
                $"group by `ItemId`)x");
        }
        /// <summary>
        /// Opening passes the from date in StockQuery's second argument; closing passes the to date
        /// in its third. Quantity rounds to 3 places.
        /// </summary>
        public static string getStockQueryQty(string _fromDate, string _toDate, Boolean _isOpening)
        {
            string _query = "";
            if (_isOpening)
            {
                _query = PelbeVanItemHelper.StockQuery(true, _fromDate, "", "");
            }
            else
            {
                _query = PelbeVanItemHelper.StockQuery(true, "", _toDate, "");
            }

            return "SELECT Round((SUM((`iQty`-`sQty`))),3) AS 'Qty'  FROM (" + _query + ")x ";
        }
        private static async Task<double> DoubleValueReturn(string sql)
        {
            double _salestotal = 0;
            try
            {
                _salestotal = ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(sql));
                return _salestotal;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", (Int32)MessageType.Error);
                return _salestotal;
            }
        }
        /// <summary>
        /// Fills the expense screen's credit list with the payee's open supplier invoices; a blank
        /// payee only clears the list.
        /// </summary>
        public static async Task LoadExpenceRef(ExpenceMainModel mainModel)
        {
            mainModel.CredExpence.Data.Clear();
            if(string.IsNullOrEmpty(mainModel.ExpenceEntry.Payee))
            {
                return;
            }
            // Uses the supplier reference query, so the payee id is treated as a supplier id.
            string _myQry = PaymentRefQuery(mainModel.ExpenceEntry.Payee);
            await foreach (var dt in PelbeVanDb.MySQLStreamAsync(_myQry, r => new CreditInvoiceDataFlow
            {
                chk = r.GetBoolean("chk"),
                Date = r.GetDateTime("Date"),
                InvoiceNo = r.GetString("InvoiceNo"),
                GTotal = r.GetDouble("GTotal")
            }))
            {
                // Each invoice starts unchecked with PaidAmnt 0, ready for the user to allocate.
                mainModel.CredExpence.Data.Add(new CreditInvoices
                {
                    chk = dt.chk,
                    Date = dt.Date.ToString("dd-MM-yyyy"),
                    InvoiceNo = dt.InvoiceNo.ToString(),
                    GTotal = ZendeRixHelper.ToDouble(dt.GTotal.ToString()),
                    PaidAmnt = 0.0
                });
            }
        }

        /// <summary>
        /// Gets the running balance of <paramref name="AccId"/>. When <paramref name="Costcentre"/> is empty and no date span is given (<paramref name="fromDate"/> min &amp; <paramref name="toDate"/> max), uses <see cref="PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync"/>; otherwise <see cref="LargeQueryModel.AccountBalance"/> with the real span.
        /// </summary>
        public static async Task<double> GetAccountBalance(string AccId, string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null)
        {
            // The cached balance is used only with no cost centre and an open span, meaning each
            // date is null or the DateTime extreme. Example: both dates null gives the cached
            // path; any real from date goes to LargeQueryModel.
            bool usesOpenFiy = string.IsNullOrEmpty(Costcentre)
                && (!fromDate.HasValue || fromDate.Value == DateTime.MinValue)
                && (!toDate.HasValue || toDate.Value == DateTime.MaxValue);
            if (usesOpenFiy)
                return await PelbeVanAccountBalanceHelper.RefreshAndGetCachedBalanceAsync(AccId, "", "");
            // The pushed report scope lasts only for the balance query and is disposed by the
            // using block, even if the query throws.
            using (PelbeVanBranchScope.PushReport(0, null))
            {
                LargeQueryModel lg = new LargeQueryModel();
                return await lg.AccountBalance(AccId, Costcentre, fromDate, toDate);
            }
        }
    }
}
