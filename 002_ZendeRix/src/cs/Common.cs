/*
 * Builds the app's notification sources. Each entry pairs a type string with an async loader that
 * runs one MySQL query against a connection string and maps each row into a NotificationInput.
 * RowsAsync streams the rows through PelbeVanDb and collects them, with the small converters S and
 * D turning raw column values into strings and doubles. The two ageing loaders share one row
 * mapper, and the payable query is assembled at run time around a key expression cached per
 * connection string. NotificationClick later turns a stored action string, menu id and JSON
 * arguments back into opening a panel, and NotificationInput carries that data between the two.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZendeRix.cs
{
    /// <summary>
    /// Every <c>type</c> value's own SQL + only its own parameters. A type with no row
    /// here never produces a notification; each query is independent of the others.
    /// </summary>
    public static class NotificationProviders
    {
        /// <summary>
        /// Type keys for the providers below. DisplayOrder ranks a type by where its provider sits
        /// in All, not by the order of these constants.
        /// </summary>
        public const string JobcardReminder = "jobcard_reminder";
        public const string ReorderLevel = "reorder_level";
        public const string OutOfStock = "out_of_stock";
        public const string ExpiredStock = "expired_stock";
        public const string LeadReminder = "lead_reminder";

        public const string AgeingReceivable = "ageing_receivable";
        public const string AgeingPayable = "ageing_payable";
        public const string ComplaintReminder = "complaint_reminder";
        public const string StaffDocExpiry = "staff_doc_expiry";

        /// <summary>
        /// Entry order here is the display priority returned by DisplayOrder. Entries without
        /// MaxAge or WatermarkSql leave those properties unset. The transport entry uses a literal
        /// type string with no matching constant.
        /// </summary>
        public static readonly IReadOnlyList<NotificationProvider> All = new List<NotificationProvider>
        {
            new NotificationProvider
            {
                Type = JobcardReminder,
                LoadAsync = JobcardsAsync,
            },
            new NotificationProvider { Type = ReorderLevel, LoadAsync = ReorderAsync },
            new NotificationProvider { Type = OutOfStock, LoadAsync = OutOfStockAsync },
            new NotificationProvider { Type = ExpiredStock, LoadAsync = ExpiredAsync },
            new NotificationProvider { Type = LeadReminder, LoadAsync = LeadsAsync },
            new NotificationProvider
            {
                Type = AgeingReceivable,
                MaxAge = TimeSpan.FromMinutes(30),
                WatermarkSql = LedgerWatermarkSql,
                LoadAsync = ReceivableAsync,
            },
            new NotificationProvider
            {
                Type = AgeingPayable,
                // same ceiling/watermark as the receivable provider above.
                MaxAge = TimeSpan.FromMinutes(30),
                WatermarkSql = LedgerWatermarkSql,
                LoadAsync = PayableAsync,
            },
            new NotificationProvider { Type = ComplaintReminder, LoadAsync = ComplaintsAsync },
            new NotificationProvider { Type = StaffDocExpiry, LoadAsync = StaffDocsAsync },

            // a notification derived from the transport module's own documents -
            // see <see cref="PelbeVanTransportDocs.NotificationsAsync"/>.
            new NotificationProvider
            {
                Type = "transport_doc_expiry",
                MaxAge = TimeSpan.FromMinutes(30),
                LoadAsync = PelbeVanTransportDocs.NotificationsAsync,
            }
        };

        /// <summary>Priority rank for a given <paramref name="type"/> - its own
        /// position in <see cref="All"/>, or one past the end for a type that isn't
        /// there, so it always sorts after every known type.</summary>
        public static int DisplayOrder(string type)
        {
            // Linear scan by exact, case-sensitive string match. For example, "expired_stock" is
            // the fourth entry and returns 3.
            for (int i = 0; i < All.Count; i++)
                if (All[i].Type == type) return i;
            // With ten providers, any unknown type (including "") gets 10.
            return All.Count;
        }

        /// <summary>
        /// Maps both null and DBNull to "", so the row mappers can test for missing columns with a
        /// plain comparison against "".
        /// </summary>
        static string S(object? v) => v is null || v is DBNull ? "" : v.ToString() ?? "";
        static double D(object? v) => ZendeRixHelper.ToDouble(S(v));
        /// <summary>
        /// Serializes an anonymous object to a JSON string. For example, new { mode = "pay" }
        /// becomes {"mode":"pay"}.
        /// </summary>
        static string Args(object o) => JsonConvert.SerializeObject(o);

        /// <summary>
        /// Reads every row into memory before returning. None of the mappers set Type, so each item
        /// comes back with Type left at its default "".
        /// </summary>
        static async Task<List<NotificationInput>> RowsAsync(string sql, Func<System.Data.Common.DbDataReader, NotificationInput> map, string cs)
        {
            var list = new List<NotificationInput>();
            // The map delegate takes the base DbDataReader, and the lambda passes the
            // MySqlDataReader through to it. The trailing null is handed to the stream call
            // unchanged.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync<NotificationInput>(sql, (MySqlDataReader r) => map(r), cs, null))
                list.Add(row);
            return list;
        }

        // ── one provider per type, independent SQL each ────────────────────────

        static Task<List<NotificationInput>> JobcardsAsync(string cs) => RowsAsync(
            "SELECT `id`, COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.cusName' ELSE NULL END,'') AS 'Customer', "
            + "COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.jobNo' ELSE NULL END,'') AS 'JobNo', "
            + "(CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.date' ELSE NULL END) AS 'RemDate' FROM `jobcard` "
            + "WHERE (CASE WHEN JSON_VALID(`moredetails`) THEN `moredetails`->>'$.date' ELSE NULL END) = DATE_FORMAT(NOW(),'%Y-%m-%d');",
            r =>
            {
                // The query only returns job cards whose JSON date equals today's date as a
                // 'YYYY-MM-DD' string. Rows with invalid JSON give NULL and never match.
                var jobNo = S(r["JobNo"]);
                var customer = S(r["Customer"]);
                // Putting the date in RefKey makes the same job card on a later reminder date a
                // separate key. With both customer and job number empty, Title is "Job card " and
                // Message is just "due today". SortValue is the negated id, so larger ids give
                // smaller values.
                return new NotificationInput
                {
                    RefKey = S(r["id"]) + "|" + S(r["RemDate"]),
                    Category = "Jobcard Orders",
                    Title = customer != "" ? customer : $"Job card {jobNo}",
                    Message = (jobNo != "" ? $"Job card {jobNo} · " : "") + "due today",
                    SortValue = -D(r["id"]),
                    ClickAction = "jobcard_report",
                    ClickMenu = 10350
                };
            }, cs);

        /// <summary>
        /// RemDate is parsed as '%Y-%m-%d' and compared to CURRENT_DATE, so only reminders for
        /// today are returned.
        /// </summary>
        static Task<List<NotificationInput>> LeadsAsync(string cs) => RowsAsync(
            "SELECT `id`, COALESCE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.FullName' ELSE NULL END,'') AS 'FullName', "
            + "COALESCE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.CompanyName' ELSE NULL END,'') AS 'Company', "
            + "COALESCE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.Mobile' ELSE NULL END,'') AS 'Mobile', "
            + "COALESCE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.RemDate' ELSE NULL END,'') AS 'RemDate' FROM `leads` "
            + "WHERE (CASE WHEN JSON_VALID(moredetails) THEN STR_TO_DATE(moredetails->>'$.RemDate','%Y-%m-%d') ELSE NULL END) = CURRENT_DATE();",
            r =>
            {
                var name = S(r["FullName"]); var mob = S(r["Mobile"]); var company = S(r["Company"]);
                // When the name is empty, the mobile number becomes the Title and is left out of
                // Message. For example, name "", mobile "555" and company "X" give Title "555" and
                // Message "X".
                return new NotificationInput
                {
                    RefKey = S(r["id"]) + "|" + S(r["RemDate"]),
                    Category = "Reminder Leads",
                    Title = name != "" ? name : mob,
                    Message = string.Join(" · ", new[] { company, name != "" ? mob : "" }.Where(x => x != "")),
                    ClickAction = "leads_report",
                    ClickMenu = 3130
                };
            }, cs);

        /// <summary>
        /// RemDate is stored as day-month-year and reformatted to ISO before the comparison with
        /// today. The LEFT JOIN on the JSON cusid keeps complaints whose customer is missing, with
        /// an empty Name and MobNo.
        /// </summary>
        static Task<List<NotificationInput>> ComplaintsAsync(string cs) => RowsAsync(
            "SELECT c.`id`, (CASE WHEN JSON_VALID(c.moredetails) THEN c.moredetails->>'$.idx' ELSE NULL END) AS 'numb', "
            + "COALESCE(cc.`Name`,'') AS 'Name', COALESCE(cc.MobNo,'') AS 'MobNo', "
            + "(CASE WHEN JSON_VALID(c.moredetails) THEN DATE_FORMAT(STR_TO_DATE(c.moredetails->>'$.RemDate','%d-%m-%Y'),'%Y-%m-%d') ELSE NULL END) AS 'RemDate' "
            + "FROM complaints c LEFT OUTER JOIN customer cc ON cc.id = (CASE WHEN JSON_VALID(c.moredetails) THEN c.moredetails->>'$.cusid' ELSE NULL END) "
            + "WHERE (CASE WHEN JSON_VALID(c.moredetails) THEN DATE_FORMAT(STR_TO_DATE(c.moredetails->>'$.RemDate','%d-%m-%Y'),'%Y-%m-%d') ELSE NULL END) = CURRENT_DATE();",
            r => new NotificationInput
            {
                RefKey = S(r["id"]) + "|" + S(r["RemDate"]),
                Category = "Complaints",
                Title = S(r["Name"]) != "" ? S(r["Name"]) : $"Complaint {S(r["numb"])}",
                Message = string.Join(" · ", new[] { "Complaint " + S(r["numb"]), S(r["MobNo"]) }.Where(x => x.Trim() != "")),
                SortValue = -D(r["numb"]),
                ClickAction = "complaints_report",
                ClickMenu = 3250
            }, cs);

        /// <summary>
        /// json_table expands each element of the docs array into a row with its CustId and
        /// ExpireDate. ExpireDate is parsed as month/day/year with 12-hour time. Amt is the number
        /// of days from today to the expiry, and the outer filter keeps anything under 15, which
        /// includes documents that have already expired.
        /// </summary>
        static Task<List<NotificationInput>> StaffDocsAsync(string cs) => RowsAsync(
            "SELECT `Num`, `Name`, `cid`, `date`, `Amt` FROM("
            + "SELECT *, DATEDIFF(`date`, CURDATE()) AS 'Amt' FROM( "
            + "SELECT idstaff_register as 'Num', fname_staff as 'Name', `cid`, DATE_FORMAT(STR_TO_DATE(j.`ExpireDate`, '%c/%e/%Y %h:%i:%s %p'), '%Y-%m-%d') as 'date' "
            + "FROM staff_register, json_table(case when json_valid(moredetails) then moredetails->>'$.docs' else null end, '$[*]' "
            + "columns(`cid` varchar(20) path '$.CustId', `ExpireDate` varchar(25) path '$.ExpireDate')) j WHERE ExpireDate != '')x)y WHERE Amt < 15;",
            r =>
            {
                // Amt is negative once expired. For example, -3 gives "Document expired 3 days
                // ago" with critical severity, 0 gives "Document expires today", and 7 gives
                // "Document expires in 7 days" with warning severity.
                var amt = D(r["Amt"]);
                return new NotificationInput
                {
                    RefKey = S(r["Num"]) + "|" + S(r["cid"]) + "|" + S(r["date"]),
                    Category = "Staff Expire",
                    Title = S(r["Name"]),
                    Message = amt < 0 ? $"Document expired {-amt:0} days ago"
                            : amt == 0 ? "Document expires today" : $"Document expires in {amt:0} days",
                    Value = amt, ValueKind = "days", SortValue = -amt,
                    Severity = amt < 0 ? "critical" : "warning",
                    ClickAction = "employee_list",
                    ClickMenu = 8250
                };
            }, cs);

        /// <summary>
        /// Lists items whose forecast stock has fallen to or below a positive reorder level. The
        /// WHERE conditions on i drop stock rows with no matching item despite the LEFT JOIN, and
        /// GROUP BY uid gives one row per item.
        /// </summary>
        static Task<List<NotificationInput>> ReorderAsync(string cs) => RowsAsync(
            "SELECT s.`uid`, i.`Name`, s.`stock_forecast` AS 'Num', i.`ReorderLevel` FROM `stock_available` s "
            + "LEFT JOIN `items` i ON i.`UID` = s.`uid` WHERE i.`ReorderLevel` >= s.`stock_forecast` AND i.`ReorderLevel` > 0 GROUP BY s.uid;",
            r => new NotificationInput
            {
                RefKey = S(r["uid"]),
                Category = "Reorder level",
                Title = S(r["Name"]),
                Message = "Reorder level : " + S(r["ReorderLevel"]),
                Value = D(r["Num"]), ValueKind = "qty", SortValue = -D(r["Num"]),
                Severity = "warning",
                ClickAction = "reorder_report",
                ClickMenu = 4460
            }, cs);

        /// <summary>
        /// Forecast zero or below counts as out of stock. Under SQL comparison rules, rows whose
        /// porc is NULL are also excluded by the != 'service' test.
        /// </summary>
        static Task<List<NotificationInput>> OutOfStockAsync(string cs) => RowsAsync(
            "SELECT s.`uid`, i.`Name`, s.`stock_forecast` AS 'Num', COALESCE(i.`Supplier`,'') AS 'Supplier' FROM `stock_available` s "
            + "LEFT JOIN `items` i ON i.`UID` = s.`uid` WHERE s.`stock_forecast` <= 0 AND i.porc != 'service' GROUP BY s.uid;",
            r => new NotificationInput
            {
                RefKey = S(r["uid"]),
                Category = "Out of Stock",
                Title = S(r["Name"]),
                Message = S(r["Supplier"]),
                Value = D(r["Num"]), ValueKind = "qty", SortValue = -D(r["Num"]),
                Severity = "warning",
                ClickAction = "stock_report",
                ClickMenu = 4450
            }, cs);

        /// <summary>
        /// Wraps ExpiredBaseSql as a derived table. Its numb column is DATEDIFF(expiry, today),
        /// which is zero or negative for every row it returns.
        /// </summary>
        static Task<List<NotificationInput>> ExpiredAsync(string cs) => RowsAsync(
            "SELECT `UID`, `Name`, COALESCE(`Batchno`,'') AS 'Batchno', `SubHead`, `numb` FROM(" + ExpiredBaseSql + ")h;",
            r =>
            {
                // Unbatched rows have no batch number, so their key is "UID|" and Message has no
                // batch part.
                var batch = S(r["Batchno"]);
                var numb = D(r["numb"]);
                // Value holds the negative day count, so an item 12 days past expiry gets Value
                // -12 and SortValue 12.
                return new NotificationInput
                {
                    RefKey = S(r["UID"]) + "|" + batch,
                    Category = "Expired Products",
                    Title = S(r["Name"]),
                    Message = "Expired " + S(r["SubHead"]) + (batch != "" ? " · Batch " + batch : ""),
                    Value = numb, ValueKind = "days", SortValue = -numb,
                    Severity = "critical",
                    ClickAction = "expiry_report",
                    ClickMenu = 4490
                };
            }, cs);

        /// <summary>Expired stock still on hand, per batch, plus unbatched items.</summary>
        const string ExpiredBaseSql =
            "SELECT UID,`Name`,`NameAli`,`Batchno`,`code`,`SellingPrice`,`company`, `Brand`, `Mfg Date`, `ExpDate` as 'SubHead', "
            + "(iQty - sQty) as 'Stock', `Days` as numb FROM( "
            + "SELECT items.UID,items.Name,items.NameAli,b.Batchno,items.code, items.SellingPrice, items.company, items.Brand, "
            + "DATE_FORMAT(iv.mfg, '%Y-%m-%d') AS 'Mfg Date', DATE_FORMAT( iv.exp, '%Y-%m-%d') AS 'ExpDate', "
            + "DATEDIFF( iv.exp, CURDATE()) AS Days, y.iQty, y.sQty FROM inventory iv JOIN items ON items.UID = iv.uid "
            + "JOIN (SELECT `uid`, COALESCE(`stock_in`,0) AS 'iQty', COALESCE(`stock_out`,0) AS 'sQty'       FROM stock_available) "
            + "y ON y.uid = items.UID LEFT JOIN batches b ON items.UID = b.uid WHERE iv.exp <= CURDATE() "
            + "AND DATE_FORMAT(iv.exp, '%Y-%m-%d') NOT IN ('0000-00-00','0001-01-01','2000-00-00')   AND (y.iQty - y.sQty) > 0 "
            + "GROUP BY b.Batchno, items.UID UNION ALL "
            + "SELECT i.uid, i.Itemname,'',NULL AS Batchno,'', i.ItemSellingPrice, '', '', "
            + "DATE_FORMAT(i.mfg, '%Y-%m-%d') AS 'Mfg Date', DATE_FORMAT(i.exp, '%Y-%m-%d') AS 'ExpDate', "
            + "DATEDIFF(i.exp, CURDATE()) AS Days, y.iQty, y.sQty FROM inventory i "
            + "JOIN (SELECT `uid`, COALESCE(`stock_in`,0) AS 'iQty', COALESCE(`stock_out`,0) AS 'sQty'       FROM stock_available) "
            + "y ON y.uid = i.uid LEFT JOIN batches b ON i.uid = b.uid WHERE b.Batchno IS NULL AND i.exp <= CURDATE() "
            + "  AND DATE_FORMAT(i.exp, '%Y-%m-%d') NOT IN ('0000-00-00','0001-01-01','2000-00-00') "
            + "  AND (y.iQty - y.sQty) > 0 )z where uid!='' group by UID,batchno order by UID";

        /// <summary>Per-invoice receivable ledger: invoice debits less returns and
        /// payments, keeping invoices with an open balance older than 29 days.</summary>
        const string ReceivableSql =
            "WITH InvoiceBase AS ( SELECT s.InvoiceNo, s.Date, s.invoicetype, s.Cosid, s.CosName, s.Billstatus,s.GTotal, "
          + "DATEDIFF(CURDATE(), s.Date) AS Days, "
          + "COALESCE(n.MoreDetails->>'$.Shipmentx.ShipmentCharge', 0) AS ShipmentCharge, "
          + "COALESCE(n.MoreDetails->>'$.Orderx.AdvanceAmount', 0) AS AdvanceAmount, "
          + "COALESCE(n.MoreDetails->>'$.Shipmentx.roundoff', 0) AS Roundoff, "
          + "COALESCE(n.MoreDetails->>'$.Orderx.PrevInvno', s.InvoiceNo) AS RefInvoiceNo "
          + "FROM sales_items s LEFT JOIN moredetails n ON n.RefNo = s.InvoiceNo AND n.`Table` = 'sales_items' "
          + "WHERE  s.Billstatus != 'Disable' AND s.Cosid != '' AND s.Date <= CURDATE() ), "
          + "Ledger AS ( SELECT InvoiceNo, Cosid, CosName, Days, ROUND(SUM(GTotal + ShipmentCharge + Roundoff - AdvanceAmount), 0) AS Debit, 0 AS Credit "
          + "FROM InvoiceBase WHERE invoicetype != 'Return' GROUP BY InvoiceNo UNION ALL SELECT RefInvoiceNo AS InvoiceNo, Cosid, CosName, Days, 0 AS Debit, "
          + "ROUND(SUM(GTotal * -1 + ShipmentCharge + Roundoff - AdvanceAmount), 0) AS Credit FROM InvoiceBase WHERE invoicetype = 'Return' GROUP BY RefInvoiceNo "
          + "UNION ALL SELECT a.Reference AS InvoiceNo, s.Cosid, s.CosName, DATEDIFF(CURDATE(), s.Date) AS Days, 0 AS Debit, SUM(a.Amount) AS Credit "
          + "FROM acctransaction a JOIN InvoiceBase s ON s.InvoiceNo = a.Reference WHERE s.Billstatus != 'Disable' AND Cosid != '' AND `PelbevanRef` IN ('Invoice','CreditInvoice') GROUP BY a.Reference ) "
          + "SELECT InvoiceNo AS RefKey, InvoiceNo AS DocNo, ROUND(SUM(Debit - Credit)) AS Num, CosName AS Name, MAX(Days) AS DaysN "
          + "FROM Ledger GROUP BY InvoiceNo, CosName HAVING Num > 0 AND MAX(Days) > 29;";

        /// <summary>Per-bill payable ledger, built the same way as
        /// <see cref="ReceivableSql"/> but over purchases; the bill key comparison
        /// comes from <see cref="InvIdKeyAsync"/>.</summary>
        static async Task<string> PayableSqlAsync(string cs)
        {
            // The key expression is needed first because it is spliced into the moredetails join
            // and both acctransaction joins below.
            var key = await InvIdKeyAsync(cs);
            // Each bill's debit uses the stored Total when it is non-zero, and otherwise the
            // parts. For example, TotalPrice 1000, Shipment 50 and Discount 20, with TCS 'true'
            // and TCSAmt 10, give 1040. Credits come from purchase payments and from
            // Inventory/CreditPurchase references. Only bills with a positive balance older than
            // 29 days are kept.
            return "WITH InventoryBase AS ( SELECT s.InvId, s.BillNo AS InvoiceNo, s.Date, s.SupplierId AS Cosid, s.Supplier AS CosName, "
                + "DATEDIFF(CURDATE(), s.Date) AS Days, s.TotalPrice, "
                + "COALESCE(m.moredetails->>'$.Shipment', 0) AS Shipment, "
                + "COALESCE(m.moredetails->>'$.Additional', 0) AS Additional, "
                + "COALESCE(m.moredetails->>'$.Roundoff', 0) AS Roundoff, "
                + "COALESCE(m.moredetails->>'$.Discound', 0) AS Discount, "
                + "COALESCE(m.moredetails->>'$.Total', 0) AS InvTotal, "
                + "COALESCE(m.moredetails->>'$.TCS', 'false') AS TCS, "
                + "COALESCE(m.moredetails->>'$.TCSAmt', 0) AS TCSAmt, "
                + "COALESCE(m.moredetails->>'$.TDS', 'false') AS TDS, "
                + "COALESCE(m.moredetails->>'$.TDSAmt', 0) AS TDSAmt "
                + "FROM inventory s LEFT JOIN moredetails m ON m.`Table` = 'inventory' AND m.RefNo = " + key + " "
                + "WHERE  s.Date <= CURDATE() AND s.SupplierId != '' ), "
                + "Ledger AS( SELECT InvId, InvoiceNo, Cosid, CosName, Days, ROUND(SUM( IF(InvTotal != 0, InvTotal, "
                + "TotalPrice + Shipment + Additional + Roundoff - Discount + IF(TCS IN ('true', '1'), TCSAmt, 0) - IF(TDS IN ('true', '1'), TDSAmt, 0)) ), 0) AS Debit, 0 AS Credit "
                + "FROM InventoryBase GROUP BY InvId UNION ALL "
                + "SELECT s.InvId, s.InvoiceNo, s.Cosid, s.CosName, s.Days, 0 AS Debit, SUM(COALESCE(a.Amount, 0)) AS Credit "
                + "FROM InventoryBase s LEFT JOIN acctransaction a  ON a.Reference = " + key + " AND a.PelbevanRef = 'inventory' AND a.Type = 'Purchase' GROUP BY s.InvId UNION ALL "
                + "SELECT  s.InvId, s.InvoiceNo, s.Cosid, s.CosName, s.Days, 0 AS Debit, SUM(a.Amount) AS Credit "
                + "FROM acctransaction a JOIN InventoryBase s  ON " + key + " = a.Reference WHERE a.`PelbevanRef` IN ('Inventory','CreditPurchase') GROUP BY s.InvId ) "
                + "SELECT InvId AS RefKey, MAX(InvoiceNo) AS DocNo, ROUND(SUM(Debit - Credit), 0) AS Num, CosName AS Name, MAX(Days) AS DaysN "
                + "FROM Ledger GROUP BY InvId, CosName HAVING  Num > 0 AND MAX(Days) > 29;";
        }

        /// <summary>
        /// The true flag selects the invoice wording and the "recieve" mode in AgeingRowsAsync.
        /// </summary>
        static Task<List<NotificationInput>> ReceivableAsync(string cs) => AgeingRowsAsync(ReceivableSql, true, cs);

        /// <summary>
        /// The payable SQL has to be awaited first, since it depends on the per-connection key
        /// expression.
        /// </summary>
        static async Task<List<NotificationInput>> PayableAsync(string cs)
            => await AgeingRowsAsync(await PayableSqlAsync(cs), false, cs);

        /// <summary>Plain identifier shape check for charset/collation names.</summary>
        static readonly System.Text.RegularExpressions.Regex SafeName = new System.Text.RegularExpressions.Regex("^[A-Za-z0-9_]+$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>Shared watermark for the two ageing providers.</summary>
        const string LedgerWatermarkSql =
            "SELECT CONCAT_WS('|', (SELECT MAX(`created_at`) FROM `acctransaction`), "
            + "(SELECT MAX(`created_at`) FROM `inventory`), (SELECT MAX(`created_at`) FROM `sales_items`));";

        /// <summary>Cache of the <c>InvId</c>-side comparison expression
        /// <see cref="InvIdKeyAsync"/> computes, keyed per connection string.</summary>
        static readonly ConcurrentDictionary<string, string> _invKeyExpr = new ConcurrentDictionary<string, string>();

        /// <summary>The expression comparing the string keys
        /// (<c>acctransaction.Reference</c>, <c>moredetails.RefNo</c>) to a
        /// CAST-to-CHAR form of <c>InvId</c>, using the keys' own charset and
        /// collation when they agree. Falls back to the plain <c>CAST</c> if the
        /// lookup fails.</summary>
        static async Task<string> InvIdKeyAsync(string cs)
        {
            // The result is cached per connection string. Two callers that miss the cache at the
            // same time may both run the lookup, and the last write stands.
            if (_invKeyExpr.TryGetValue(cs, out var cached)) return cached;
            // Default expression, used whenever the charset and collation cannot be taken from the
            // schema.
            var expr = "CAST(s.InvId AS CHAR)";
            try
            {
                // GROUP_CONCAT DISTINCT yields a single "charset collation" pair when both columns
                // agree, and comma-separated pairs when they differ. It is NULL when neither
                // column exists, which becomes "".
                var charsetCollation = await PelbeVanDb.MySQLStringAsync(
                    "SELECT GROUP_CONCAT(DISTINCT CONCAT(CHARACTER_SET_NAME, ' ', COLLATION_NAME)) FROM INFORMATION_SCHEMA.COLUMNS "
                    + "WHERE TABLE_SCHEMA = DATABASE() AND ((TABLE_NAME = 'acctransaction' AND COLUMN_NAME = 'Reference') OR (TABLE_NAME = 'moredetails' AND COLUMN_NAME = 'RefNo'));",
                    cs, false) ?? "";
                // exactly one charset and one collation shared by both columns, and
                // both pass the identifier shape check before being substituted into
                // the expression below, so no injection surface is added
                var parts = charsetCollation.Split(' ');
                // For example, "utf8mb4 utf8mb4_general_ci" splits into two names and produces the
                // CAST with CHARACTER SET and COLLATE. A value containing a comma, or anything
                // that is not exactly two words, keeps the plain CAST.
                if (parts.Length == 2 && !charsetCollation.Contains(',') && SafeName.IsMatch(parts[0]) && SafeName.IsMatch(parts[1]))
                    expr = $"CAST(s.InvId AS CHAR CHARACTER SET {parts[0]}) COLLATE {parts[1]}";
            }
            catch { /* keep the plain CAST */ }
            // The fallback is cached as well, so a failed lookup is not retried for that
            // connection string.
            _invKeyExpr[cs] = expr;
            return expr;
        }

        /// <summary>Ensures <c>acctransaction.Reference</c> has a usable index.
        /// Best effort: failures are swallowed.</summary>
        public static async Task EnsureReferenceIndexAsync()
        {
            // Passes "" as the connection string to both database calls.
            try
            {
                // an existing index is never duplicated
                var count = await PelbeVanDb.MySQLStringAsync(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'acctransaction' AND COLUMN_NAME = 'Reference' AND SEQ_IN_INDEX = 1",
                    "", false);
                // Only an index where Reference is the first column counts. The count is compared
                // as the string "0", so a null or unexpected result skips the ALTER. The new index
                // covers the first 64 characters of Reference.
                if (count == "0")
                    await PelbeVanDb.MySQLWorkAsync("ALTER TABLE `acctransaction` ADD INDEX `idx_acctransaction_reference` (`Reference`(64));", "", "");
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Both ageing queries return RefKey, DocNo, Num, Name and DaysN, which is the column set
        /// this mapper reads.
        /// </summary>
        static Task<List<NotificationInput>> AgeingRowsAsync(string sql, bool receivable, string cs)
            => RowsAsync(sql, r =>
            {
                var days = D(r["DaysN"]);
                var doc = S(r["DocNo"]);
                var name = S(r["Name"]);
                return new NotificationInput
                {
                    RefKey = S(r["RefKey"]) + "|" + name,
                    Category = receivable ? "Receivable Amount" : "Payable Amount",
                    Title = name,
                    Message = (doc != "" ? (receivable ? "Invoice " : "Bill ") + doc + " · " : "") + days.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " days",
                    Value = D(r["Num"]), ValueKind = "money", SortValue = days,
                    Severity = days > 90 ? "critical" : "warning",
                    ClickAction = "ageing_report",
                    ClickArgs = Args(new { mode = receivable ? "recieve" : "pay" }),
                    ClickMenu = 2210
                };
            }, cs);
    }

    /// <summary>Maps a notification's stored <c>clickAction</c> string to the
    /// panel it opens.</summary>
    public static class NotificationClick
    {
        /// <summary>
        /// Called with the values stored from a NotificationInput's ClickAction, ClickMenu and
        /// ClickArgs. Known action strings open their panel directly, and anything else falls back
        /// to the menu id.
        /// </summary>
        public static void Open(string action, int menuId, string argsJson)
        {
            var sh = PelbeVanMainHelper2.GetService();
            // Always returns a JObject, so the lookups by key below do not need a null check on
            // args.
            var args = ParseArgs(argsJson);

            switch (action)
            {
                // `mode` ("recieve"/"pay") is read from the row's own `ClickArgs`.
                case "ageing_report":
                    // A missing or non-"pay" mode, such as from empty ClickArgs, opens the report
                    // in receivable mode.
                    sh.OpenAgeingReport((string?)args["mode"] == "pay" ? "pay" : "recieve", true);
                    break;

                // Each opener in this group is called with true, the same argument the ageing
                // opener receives.
                case "stock_report":
                    sh.OpenStockTab(true);
                    break;
                case "reorder_report":
                    sh.OpenReorderReport(true);
                    break;
                case "expiry_report":
                    sh.OpenExpiryTab(true);
                    break;
                case "jobcard_report":
                    sh.OpenJobcardReport(true);
                    break;

                case "complaints_report":
                    sh.ComplaintsReportFun(true);
                    break;
                case "employee_list":
                    sh.EmployeeListFun(true);
                    break;

                // opens the Leads Report pre-set to today's reminder date range
                case "leads_report":
                    var leadsVM = new ZendeRix.VM.Crm.LeadsReportVM();
                    leadsVM.ReportSearch.DateFormat = "Reminder Date";
                    // The start date comes from the helper's report start for today, and the end
                    // date is today, with loading started on init.
                    leadsVM.ReportSearch.DateFrm = ZendeRixHelper.GetReportStartDate(DateTime.Today);
                    leadsVM.ReportSearch.DateTo = DateTime.Today;
                    leadsVM.AutoLoadOnInit = true;
                    sh.OpenLeadsReport(leadsVM);
                    break;

                default:
                    // An unknown action with a menu id of zero or less does nothing.
                    if (menuId > 0)
                    {
                        // fall back to navigating the in-memory menu tree by id
                        var menu = ZendeRix.Models.Sealed.PelbevanPref._runtime.Menu?.Data
                            ?.FirstOrDefault(x => x.id == menuId);
                        // If Menu or Data is null, or no item has this id, nothing is opened.
                        if (menu != null) sh.Navigate(menu);
                    }
                    break;
            }
        }

        /// <summary>
        /// Empty or whitespace input, invalid JSON, and JSON that is not an object (JObject.Parse
        /// throws for an array) all give an empty object.
        /// </summary>
        static JObject ParseArgs(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new JObject();
            try { return JObject.Parse(json); } catch { return new JObject(); }
        }
    }

    /// <summary>
    /// One active notification ready to be upserted - <see cref="RefKey"/>/<see cref="Type"/>
    /// form the natural upsert key; everything else is rewritten on every hit.
    /// </summary>
    public sealed class NotificationInput
    {
        /// <summary>
        /// Left as "" by every loader in NotificationProviders.
        /// </summary>
        public string Type { get; set; } = "";
        /// <summary>
        /// Loaders build it from the row id, usually joined with "|" to a date, batch or name so
        /// that distinct occurrences stay separate.
        /// </summary>
        public string RefKey { get; set; } = "";

        /// <summary>This notification's own display grouping on its panel.</summary>
        public string Category { get; set; } = "";
        public string Title { get; set; } = "";
        public string Message { get; set; } = "";

        /// <summary>Optional numeric value behind <see cref="Message"/>'s own displayed
        /// text (a count, amount, or day figure).</summary>
        public double? Value { get; set; }
        /// <summary>
        /// The loaders use "days", "qty" or "money" here, and leave it "" when Value is not set.
        /// </summary>
        public string ValueKind { get; set; } = "";
        /// <summary>
        /// Ageing loaders store the day count as is, while the others store a negated figure.
        /// </summary>
        public double SortValue { get; set; }
        /// <summary>
        /// Loaders that set it use "warning" or "critical". Those that do not, such as jobcards,
        /// leads and complaints, keep "info".
        /// </summary>
        public string Severity { get; set; } = "info";

        /// <summary>The action string resolved to a panel opener by
        /// <see cref="NotificationClick.Open"/>.</summary>
        public string ClickAction { get; set; } = "";

        /// <summary>
        /// Used by NotificationClick.Open only when ClickAction matches none of its cases, and only
        /// when the value is above zero.
        /// </summary>
        public int ClickMenu { get; set; }
        /// <summary>JSON arguments for the chosen action, e.g. <c>{"mode":"recieve"}</c>
        /// for ageing - parsed back apart only at click time.</summary>
        public string? ClickArgs { get; set; }

        /// <summary>
        /// None of the providers in NotificationProviders set ExpiresAt, MoreDetails or TargetUser,
        /// so they stay null, null and "".
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        public string? MoreDetails { get; set; }

        public string TargetUser { get; set; } = "";
    }
}
