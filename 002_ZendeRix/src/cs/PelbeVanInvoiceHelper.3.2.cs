using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PdfSharp.Fonts;
using ZendeRix.Models.Accounting;
using ZendeRix.Models.Payroll;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Services;
using static ZendeRix.ZendeRixEnum;
using static ZendeRix.ZendeRixStat;
using RechargeModel = ZendeRix.Models.Bookings.Recharge.RechargeModel;
using WoocomHelper = ZendeRix.cs.WooCommerceV3Helper;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// Returns one row per booking invoice and date from the three tables, filtered by date
        /// range, bill status, search text and latest check event. Null column values come back as
        /// empty strings.
        /// </summary>
        public static async Task<List<BookingDataRow>> getBookings(string datefrm, string dateto, string stat = "", string search = "", string grpby = "", string checkDet = "", string type = "", bool groupBy = true)
        {
            // Null dates become empty strings, and the escaped values are compared as text against
            // columns formatted 'yyyy-MM-dd', so callers must pass that same format for BETWEEN to
            // order correctly.
            datefrm = MySqlConnector.MySqlHelper.EscapeString(datefrm ?? "");
            dateto = MySqlConnector.MySqlHelper.EscapeString(dateto ?? "");
            // grpby is spliced into ORDER BY as raw text, so anything beyond word characters,
            // backticks, dots, commas and whitespace is discarded and the default sort is used
            // instead.
            if (!Regex.IsMatch(grpby ?? "", @"^[\w`.,\s]*$")) grpby = "";

            var searchFilter = "";
            var dateFilter = "";
            // Type "UB" filters on the bill `Date`, and every other type filters on the slot
            // `start`. BETWEEN includes both ends.
            if (type == "UB") dateFilter = $" WHERE (`Date` BETWEEN '{datefrm}' AND '{dateto}') ";
            else dateFilter = $" WHERE (`start` BETWEEN '{datefrm}' AND '{dateto}') ";
            
            var sstat = "";
            // "All" and empty both mean no bill-status filter.
            if (stat != "All" && !string.IsNullOrEmpty(stat)) sstat = " AND BillStatus = '" + MySqlConnector.MySqlHelper.EscapeString(stat) + "' ";
            else sstat = "";

            // The search is a substring match on either the invoice number or the customer name.
            if (!string.IsNullOrEmpty(search)) searchFilter = $" AND (`InvoiceNo` LIKE '%{MySqlConnector.MySqlHelper.EscapeString(search)}%' OR `CosName` LIKE '%{MySqlConnector.MySqlHelper.EscapeString(search)}%' ) ";
            var sortby = "";
            // A sort is applied only when groupBy is true. When grpby is set and type is neither
            // "UB" nor "BK", no ORDER BY is added.
            if (grpby == "" && type != "UB" && groupBy) sortby = " ORDER BY `start`, `InvoiceNo` ";
            else if (grpby == "" && type == "UB" && groupBy) sortby = " ORDER BY `Date`, `InvoiceNo`, `id` DESC";
            else if (type == "UB" && groupBy)
            {
                // "date" is a keyword that maps to the type's own date column rather than a column
                // name.
                if (grpby == "date") sortby = " ORDER BY `Date`, `id` DESC";
                else sortby = " ORDER BY " + grpby + ", `id` DESC";
            }
            else if (type == "BK" && groupBy)
            {
                if (grpby == "date") sortby = " ORDER BY `start` ";
                else sortby = " ORDER BY " + grpby + " ";
            }
            else sortby = "";

            // checkDet is matched against the latest check event only, for example CIN or COUT.
            // Invoices with no check entries have a NULL status, so any non-empty checkDet leaves
            // them out.
            var checkdetFilter = "";
            if (!string.IsNullOrEmpty(checkDet)) checkdetFilter = " AND `status` = '" + MySqlConnector.MySqlHelper.EscapeString(checkDet) + "' ";


            // One query unions the orders, sales_items and estimate tables, and each branch uses
            // the same shape. The inner k subquery flattens bookingX.chk into one CIN row per cin
            // time and one COUT row per cout time, drops entries with an empty time, and keeps
            // only the entries whose time equals that invoice's latest time. So `status` is the
            // most recent check event per invoice, or NULL through the LEFT JOIN when the invoice
            // has none. The latest time is found with MAX over the raw text, which matches
            // chronological order only while times keep the zero-padded '%Y-%m-%d %H:%i:%S'
            // layout. The trailing JSON_TABLE over bookingX.slot yields one row per slot entry
            // with its start and end. The outer filter then runs on the formatted `Date` and
            // `start` columns, so an invoice is included when any one of its slots starts inside
            // the range. GROUP BY InvoiceNo, `Date` collapses the item and slot rows to one row
            // per invoice and date, and the other columns come from one of the grouped rows.
            var Qry = $@"SELECT * FROM(
SELECT `ItemID`,DATE_FORMAT(`Date`,'%Y-%m-%d') AS 'Date',`InvoiceNo`,`Item`,`Price`, `Qty`, `Disc`,`Vat`, `Bundle`, `refinvoice`,`CosName`,`Cosid`,`BillStatus`,`moredetails`,`slot`,`Mode`, `code`,`ccc`,`Time`,`table`,`invoicetype`, `Alias`,`IGST`,`SGST`,`Tx`
    ,`mrp`,`Qtyin`, `id`,`Wholesale`, DATE_FORMAT(`start`,'%Y-%m-%d') AS 'start', DATE_FORMAT(`end`,'%Y-%m-%d') AS 'end', `status` FROM ( 
    SELECT `ItemID`,`Date`,o.`InvoiceNo`,`Item`, `Price`, `Qty`, `Disc`,`Vat`, `Bundle`,refinvoice,o.`CosName`,o.`Cosid`,o.`BillStatus`,o.`moredetails`, 'Orders' AS 'Mode',`code`,`ccc`,o.`Time`,o.`invoicetype`, 
`Alias`,`IGST`,`SGST`,`Tx`, o.`id`,`mrp`,`Qtyin`,`Wholesale`,'orders' AS 'table',
    (CASE WHEN JSON_VALID(o.`moredetails`) THEN o.`moredetails`->>'$.bookingX.slot' ELSE null END) AS 'slot',`start`,`end`,k.`status` FROM `orders` o LEFT OUTER JOIN ( SELECT *, MAX(Time) AS LastCheckTime
    FROM (
    SELECT i1.* FROM (
        SELECT * FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'orders' AS 'table' FROM orders,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE null END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'orders' AS 'table' FROM orders,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE null END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) x
    ) AS i1
    WHERE i1.time = (
            SELECT MAX(i2.time) FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'orders' AS 'table' FROM orders,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE null END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'orders' AS 'table' FROM orders,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) AS i2
            WHERE 
                i2.InvoiceNo = i1.InvoiceNo
        )) AS n 
        GROUP BY InvoiceNo )k ON k.InvoiceNo = o.InvoiceNo, JSON_TABLE(CASE WHEN JSON_VALID(o.`moredetails`) THEN
    o.`moredetails`->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(20) PATH '$.start', `end` VARCHAR(20) PATH '$.end'))j
   UNION ALL 
    SELECT `ItemID`,`Date`,s.`InvoiceNo`,`Item`, `Price`, `Qty`, `Disc`,`Vat`, `Bundle`, `refinvoice`,s.`CosName`,s.`Cosid`,s.`BillStatus`,s.`moredetails`, 'Sales Items' AS 'Mode', `code`,`ccc`, s.`Time`, s.`invoicetype`,
`Alias`, `IGST`, `SGST`, `Tx`, s.`id`, `mrp`, `Qtyin`, `Wholesale`, 'sales_items' AS 'table',
    (CASE WHEN JSON_VALID(s.`moredetails`) THEN s.`moredetails`->>'$.bookingX.slot' ELSE null END) AS 'slot', `start`, `end`, k.`status` FROM `sales_items` s LEFT OUTER JOIN ( SELECT *, MAX(Time) AS LastCheckTime
    FROM (
    SELECT i1.* FROM (
        SELECT * FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'sales_items' AS 'table' FROM sales_items,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'sales_items' AS 'table' FROM sales_items,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) x
    ) AS i1
    WHERE i1.time = (
            SELECT MAX(i2.time) FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'sales_items' AS 'table' FROM sales_items,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'sales_items' AS 'table' FROM sales_items,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) AS i2
            WHERE 
                i2.InvoiceNo = i1.InvoiceNo
        )) AS n 
        GROUP BY InvoiceNo )k ON k.InvoiceNo = s.InvoiceNo, JSON_TABLE(CASE WHEN JSON_VALID(s.`moredetails`) 
    THEN s.`moredetails`->>'$.bookingX.slot' ELSE null END, '$[*]'
    COLUMNS(`start` VARCHAR(20) path '$.start', `end` VARCHAR(20) path '$.end'))j
    UNION ALL 
    SELECT `ItemID`,`Date`,e.`InvoiceNo`,`Item`, `Price`, `Qty`, `Disc`,`Vat`, `Bundle`, `refinvoice`, e.`CosName`, e.`Cosid`, e.`BillStatus`, e.`moredetails`,
'Estimate' AS 'Mode', `code`, `ccc`, e.`Time`, e.`invoicetype`,  `Alias`, `IGST`, `SGST`, `Tx`, e.`id`, `mrp`, `Qtyin`, `Wholesale`, 'estimate' AS 'table',
    (CASE WHEN JSON_VALID(e.`moredetails`) THEN e.`moredetails`->>'$.bookingX.slot' ELSE null END) AS 'slot', `start`, `end`, k.`status` FROM `estimate` e LEFT OUTER JOIN ( SELECT *, MAX(Time) AS LastCheckTime
    FROM (
    SELECT i1.* FROM (
        SELECT * FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'estimate' AS 'table' FROM estimate,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'estimate' AS 'table' FROM estimate,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) x
    ) AS i1
    WHERE i1.time = (
            SELECT MAX(i2.time) FROM (SELECT k.*, STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') AS 'DateChk' FROM (
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'CIN' AS 'status', COALESCE(m.`cin`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'estimate' AS 'table' FROM estimate,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cin` VARCHAR(20) PATH '$.cin', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId') ) m 
                UNION ALL
                SELECT InvoiceNo, Cosid, invoicetype, CosName, COALESCE(`slotid`, '') AS 'Slotid', 'COUT' AS 'status', COALESCE(m.`cout`, '') AS 'Time', COALESCE(m.`rfid`, '') AS 'RFID', 
                    moredetails, 'estimate' AS 'table' FROM estimate,
                    JSON_TABLE(CASE WHEN JSON_VALID(moredetails) THEN moredetails->>'$.bookingX.chk' ELSE NULL END, 
                        '$[*]' COLUMNS(`cout` VARCHAR(20) PATH '$.cout', `rfid` VARCHAR(20) PATH '$.rfid', `slotid` VARCHAR(20) PATH '$.SlotId')) m
            ) k 
            WHERE `Time` != '' 
            ORDER BY STR_TO_DATE(`Time`, '%Y-%m-%d %H:%i:%S') DESC) AS i2
            WHERE 
                i2.InvoiceNo = i1.InvoiceNo
        )) AS n 
        GROUP BY InvoiceNo )k ON k.InvoiceNo = e.InvoiceNo, JSON_TABLE(CASE WHEN JSON_VALID(e.`moredetails`) THEN
    e.`moredetails`->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(20) PATH '$.start', `end` VARCHAR(20) PATH '$.end'))j
    ) x)y
    {dateFilter + sstat + searchFilter + checkdetFilter} AND invoicetype IN ('BookOrder','BookSale', 'BookEst') AND refinvoice IN ('','Edit') AND BillStatus != 'Disable' GROUP BY InvoiceNo,`Date` {sortby} ";

            List<BookingDataRow> rows = new List<BookingDataRow>();
            // Rows are streamed from the reader and collected. Every column maps DBNull to "", so
            // no property of a returned row is null.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(Qry, reader => new BookingDataRow
            {
                ItemID = reader["ItemID"] is DBNull ? "" : reader["ItemID"].ToString(),
                Date = reader["Date"] is DBNull ? "" : reader["Date"].ToString(),
                InvoiceNo = reader["InvoiceNo"] is DBNull ? "" : reader["InvoiceNo"].ToString(),
                Item = reader["Item"] is DBNull ? "" : reader["Item"].ToString(),
                Price = reader["Price"] is DBNull ? "" : reader["Price"].ToString(),
                Qty = reader["Qty"] is DBNull ? "" : reader["Qty"].ToString(),
                Disc = reader["Disc"] is DBNull ? "" : reader["Disc"].ToString(),
                Vat = reader["Vat"] is DBNull ? "" : reader["Vat"].ToString(),
                Bundle = reader["Bundle"] is DBNull ? "" : reader["Bundle"].ToString(),
                Refinvoice = reader["refinvoice"] is DBNull ? "" : reader["refinvoice"].ToString(),
                CosName = reader["CosName"] is DBNull ? "" : reader["CosName"].ToString(),
                Cosid = reader["Cosid"] is DBNull ? "" : reader["Cosid"].ToString(),
                BillStatus = reader["BillStatus"] is DBNull ? "" : reader["BillStatus"].ToString(),
                Moredetails = reader["moredetails"] is DBNull ? "" : reader["moredetails"].ToString(),
                Slot = reader["slot"] is DBNull ? "" : reader["slot"].ToString(),
                Mode = reader["Mode"] is DBNull ? "" : reader["Mode"].ToString(),
                Code = reader["code"] is DBNull ? "" : reader["code"].ToString(),
                Ccc = reader["ccc"] is DBNull ? "" : reader["ccc"].ToString(),
                Time = reader["Time"] is DBNull ? "" : reader["Time"].ToString(),
                Table = reader["table"] is DBNull ? "" : reader["table"].ToString(),
                Invoicetype = reader["invoicetype"] is DBNull ? "" : reader["invoicetype"].ToString(),
                Alias = reader["Alias"] is DBNull ? "" : reader["Alias"].ToString(),
                IGST = reader["IGST"] is DBNull ? "" : reader["IGST"].ToString(),
                SGST = reader["SGST"] is DBNull ? "" : reader["SGST"].ToString(),
                Tx = reader["Tx"] is DBNull ? "" : reader["Tx"].ToString(),
                Mrp = reader["mrp"] is DBNull ? "" : reader["mrp"].ToString(),
                Qtyin = reader["Qtyin"] is DBNull ? "" : reader["Qtyin"].ToString(),
                Id = reader["id"] is DBNull ? "" : reader["id"].ToString(),
                Wholesale = reader["Wholesale"] is DBNull ? "" : reader["Wholesale"].ToString(),
                Start = reader["start"] is DBNull ? "" : reader["start"].ToString(),
                End = reader["end"] is DBNull ? "" : reader["end"].ToString(),
                Status = reader["status"] is DBNull ? "" : reader["status"].ToString(),
            }))
            {
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Fills the bookings view from the search filters. It passes groupBy false, so the query
        /// carries no ORDER BY and rows come back in whatever order MySQL yields them.
        /// </summary>
        public static async Task LoadBookings(BookingsWdVM invoiceModel)
        {
            invoiceModel.ShowProgressBar = true;
            string fromDate = invoiceModel.BookSearch.DateFrom.ToString("yyyy-MM-dd");
            string toDate = invoiceModel.BookSearch.DateTo.ToString("yyyy-MM-dd");
            var dataTable = await getBookings(fromDate, toDate, invoiceModel.BookSearch.BillStatus, invoiceModel.BookSearch.SearchBooking, "", invoiceModel.BookSearch.CheckDetails, 
                invoiceModel.BookSearch.BillFormat, false);
            invoiceModel.Dispose();

            if (dataTable != null && dataTable.Count > 0)
            {
                invoiceModel.ShowProgressBar = true;
                int totalRows = dataTable.Count;
                // Progress is reported about every 1% of rows. For example, 250 rows give a batch
                // of 2, while 50 rows give 0, which Math.Max raises to 1 so the modulo below never
                // divides by zero.
                int batchSize = Math.Max(1, totalRows / 100); // Update progress every 1%
                int processedRows = 0;

                foreach (var row in dataTable)
                {
                    invoiceModel.ShowProgressBar = true;
                    processedRows++;

                    if (processedRows % batchSize == 0)
                    {
                        // For example, row 150 of 300 reports 50.0.
                        double progress = (double)processedRows / totalRows * 100;
                        invoiceModel.ProgressValue = progress;
                        // The short delay yields so the progress value can be redrawn between
                        // batches.
                        await Task.Delay(1);
                    }
                    // Each row triggers a further load by invoice number and source table, awaited
                    // one at a time, so load time grows with the row count.
                    invoiceModel.AddBookData(await loadBookingTomodel(row.InvoiceNo, row.Table));
                }
                invoiceModel.ShowProgressBar = false;
            }
        }


        /// <summary>
        /// Builds the QR payload from five tagged fields. Tags 1 to 5 are seller name, tax number,
        /// timestamp, grand total and tax amount, and each field is encoded under its tag. The
        /// encoded parts are joined in tag order and the whole is converted to Base64. Reordering
        /// the concatenation changes the payload.
        /// </summary>
        public static string KsaQrDataPhase1(string shopname, string taxno, string timestamp, string gtotal, string taxamount)
        {
            var shopName = ZendeRixHelper.GetHexString(1, shopname);
            var taxNo = ZendeRixHelper.GetHexString(2, taxno);
            var timeStamp = ZendeRixHelper.GetHexString(3, timestamp);
            var grandTotal = ZendeRixHelper.GetHexString(4, gtotal);
            var taxAmount = ZendeRixHelper.GetHexString(5, taxamount);
            return ZendeRixHelper.HexToBase64(shopName + taxNo + timeStamp + grandTotal + taxAmount);
        }
        /// <summary>
        /// Extends the five fields of phase 1 with tags 6 to 9: hash, ECDSA signature, public key
        /// and certificate signature. The key and the certificate signature are passed as raw
        /// bytes, and the rest as strings.
        /// </summary>
        public static string KsaQrDataPhase2(string shopname, string taxno, string timestamp, string gtotal, string taxamount, string hashCode
            , string ECDSASignature, byte[] ECDSAPublicKey, byte[] certificateSignature)
        {
            var shopName = ZendeRixHelper.GetHexString(1, shopname);
            var taxNo = ZendeRixHelper.GetHexString(2, taxno);
            var timeStamp = ZendeRixHelper.GetHexString(3, timestamp);
            var grandTotal = ZendeRixHelper.GetHexString(4, gtotal);
            var taxAmount = ZendeRixHelper.GetHexString(5, taxamount);
            // The hashCode and ECDSASignature parameters are overwritten with their encoded form,
            // so after this point they no longer hold the caller's values.
            hashCode = ZendeRixHelper.GetHexString(6, hashCode);
            ECDSASignature = ZendeRixHelper.GetHexString(7, ECDSASignature);
            var ECDSAPKey = ZendeRixHelper.GetHexString(8, ECDSAPublicKey);
            var certSignature = ZendeRixHelper.GetHexString(9, certificateSignature);

            // The order of concatenation must follow tags 1 to 9, the same as in phase 1 with the
            // extra fields appended.
            return ZendeRixHelper.HexToBase64(shopName + taxNo + timeStamp + grandTotal + taxAmount + hashCode + ECDSASignature + ECDSAPKey + certSignature);
        }
    }
}
