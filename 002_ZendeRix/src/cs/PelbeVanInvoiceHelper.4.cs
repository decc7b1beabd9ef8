/*
 * Builds invoice and booking data for the sales screens: customer-group pricing for one invoice
 * line, reprinting a bill from the saved or temporary sales table, and listing bookings.
 * getBookings builds one MySQL query over the orders, sales_items and estimate tables.
 * LoadBookings passes each row it returns, one at a time, to loadBookingTomodel and adds the
 * result to a BookingsWdVM while reporting progress. The QR helpers turn numbered tag values into
 * hex, join them in tag order and convert the result to base64 once. PayLaterTradingStream picks a
 * bill stream from the order's PrevMode or, failing that, from the invoice number.
 */
using MySqlConnector;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.Helpers;
using ZendeRix.Models.CustomerModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.PurchaseModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.TaxModel;
using ZendeRix.VM;
using ZendeRix.VM.Accounts;
using ZendeRix.VM.CounterModeWD;
using ZendeRix.VM.Services;
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static ZendeRix.Constants.PelbeVanConst;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        #region GroupBy Functions

        /// <summary>
        /// Applies a customer's price group to one invoice line. It does nothing unless the
        /// customer has a cosid and a group, the item has multiPrice entries and the line has a
        /// uid. The method contains no await, so it finishes before returning its task.
        /// </summary>
        public static async Task CustomerGroupPrice(InvoiceMainDatas _InvoiceDtx, InvoiceData _InvoiceData, Customer _Customerx)
        {
            if (string.IsNullOrEmpty(_Customerx.cosid)) return;
            if (string.IsNullOrEmpty(_Customerx.group) || !_InvoiceData.item_More.multiPrice.Any() || string.IsNullOrEmpty(_InvoiceData.uid))
            { return; }

            // Only an entry whose mode is "customergroup" sets the price here, while the list
            // built below takes every entry of the group whatever its mode.
            var chkPgroup = _InvoiceData.item_More.multiPrice
                            .FirstOrDefault(x => x.PriceGroup == _Customerx.group && x.mode == "customergroup");
            if (chkPgroup != null)
            {
                // The line's current price is kept as NormalPrice before the group's GPrice is
                // written to ItemSearchVM.PriceWithoutTax, so the price before grouping stays on
                // the line.
                _InvoiceData.moreDetails.NormalPrice = _InvoiceData.price;
                _InvoiceData.moreDetails.CustGroup = chkPgroup.PriceGroup;
                _InvoiceData.moreDetails.PGroup = chkPgroup.GroupPrice;
                // PriceWithoutTax gets the entry's GPrice, while PGroup above records its
                // GroupPrice; the two fields of one entry go to different places.
                _InvoiceDtx.ItemSearchVM.PriceWithoutTax = chkPgroup.GPrice;
            }

            // The list is rebuilt on every call past the early returns, even when no
            // "customergroup" entry matched, so a change of customer leaves no entries of the
            // former group behind.
            _InvoiceData.priceGroupList.Clear();
            foreach (var item in _InvoiceData.item_More.multiPrice)
            {
                // Entries with a GPrice of zero or less are left out: entries for group A at 90
                // and at 0 and for group B at 80 give a customer of group A a list holding only
                // the first.
                if (item.PriceGroup == _Customerx.group && item.GPrice > 0)
                { _InvoiceData.AddPriceGroup(item); }
            }
        }

        /// <summary>
        /// Reprints a bill by id, reading from sales_items when cc is true and from
        /// sales_items_temp otherwise; the same id is also passed as the invoice number.
        /// </summary>
        public static async Task Billprint(string id, bool cc)
        {
            var _InvoiceModel = new InvoiceMainDatas();
            // The conditional both sets the model's Table and yields the same name for the local,
            // so ReprintInvoice sees the table on the model and as an argument.
            string table = cc ? _InvoiceModel.Table = "sales_items" : _InvoiceModel.Table = "sales_items_temp";
            await ReprintInvoice(_InvoiceModel, id, "", table, invoiceno: id, false);
        }

        #endregion GroupBy Functions

        #region Booking Sales

        /// <summary>
        /// Returns booking rows from orders, sales_items and estimate within a date range, one per
        /// invoice and date after grouping. type "UB" filters on the invoice Date; any other type
        /// uses the slot start date. stat, search and checkDet add filters only when non-empty, and
        /// stat "All" means no status filter. Text values are escaped with MySqlHelper.EscapeString
        /// before they are placed in the SQL.
        /// </summary>
        public static async Task<List<BookingDataRow>> getBookings(string datefrm, string dateto, string stat = "", string search = "", string grpby = "", string checkDet = "", string type = "", bool groupBy = true)
        {
            string condd = "", billStatusChecks = "", bookChk = "", sord = "";
            // Both columns reach this filter as yyyy-MM-dd strings made by DATE_FORMAT in the
            // query, so BETWEEN compares text; a day string in that same form sorts like the date
            // it names, which is why callers must pass dates in that format.
            if (type == "UB")
            {
                condd = $" WHERE (`Date` BETWEEN '{MySqlHelper.EscapeString(datefrm ?? "")}' AND '{MySqlHelper.EscapeString(dateto ?? "")}') ";
            }
            else
            {
                condd = $" WHERE (`start` BETWEEN '{MySqlHelper.EscapeString(datefrm ?? "")}' AND '{MySqlHelper.EscapeString(dateto ?? "")}') ";
            }

            // BillStatus is compared exactly after escaping; the outer query also drops every
            // invoice whose status is Disable, so asking for Disable returns nothing.
            if (stat != "All" && !string.IsNullOrEmpty(stat))
            {
                billStatusChecks = " AND BillStatus = '" + MySqlHelper.EscapeString(stat) + "' ";
            }
            else
            {
                billStatusChecks = "";
            }

            // The text may occur anywhere in the invoice number or customer name: search "12"
            // matches both "SA-12" and "SA-120".
            if (!string.IsNullOrEmpty(search))
            {
                string safeSearch = MySqlHelper.EscapeString(search);
                bookChk = $" AND (`InvoiceNo` LIKE '%{safeSearch}%' OR `CosName` LIKE '%{safeSearch}%' ) ";
            }

            // Ordering applies only when groupBy is true. An empty grpby sorts on start, or on
            // Date for type UB, and "date" picks the matching date column. Any other grpby becomes
            // the column list after the regex strips every character that is not a word character,
            // backtick, dot, comma or space, so "`CosName`, `Time`" passes unchanged and
            // "CosName)" becomes "CosName". A type other than UB or BK with a non-empty grpby gets
            // no ORDER BY.
            if (grpby == "" && type != "UB" && groupBy == true)
            { sord = " ORDER BY `start`, `InvoiceNo` "; }
            else if (grpby == "" && type == "UB" && groupBy == true)
            { sord = " ORDER BY `Date`, `InvoiceNo`, `id` DESC"; }
            else if (type == "UB" && groupBy == true)
            {
                if (grpby == "date")
                { sord = " ORDER BY `Date`, `id` DESC"; }
                else
                { sord = " ORDER BY " + Regex.Replace(grpby ?? "", @"[^\w`., ]", "") + ", `id` DESC"; }
            }
            else if (type == "BK" && groupBy == true)
            {
                if (grpby == "date")
                { sord = " ORDER BY `start` "; }
                else
                { sord = " ORDER BY " + Regex.Replace(grpby ?? "", @"[^\w`., ]", "") + " "; }
            }
            else
            {
                sord = "";
            }

            string orderCond = "";
            // status holds 'CIN' or 'COUT' from each invoice's latest check entry; invoices with
            // no check entry get NULL from the left join and never match this filter.
            if (!string.IsNullOrEmpty(checkDet))
            {
                orderCond = " AND `status` = '" + MySqlHelper.EscapeString(checkDet) + "' ";
            }

            // Three unioned parts read orders, sales_items and estimate. Each expands a record by
            // the JSON array moredetails.bookingX.slot into one row per slot with its start and
            // end. It then left-joins the invoice's latest check event from bookingX.chk, where
            // cin and cout entries become CIN and COUT rows, empty times are dropped and rows at
            // the highest time per InvoiceNo are kept. Each part is limited by
            // PelbeVanBranchScope.Cond on its own outlet_id. The outer query keeps BookOrder,
            // BookSale and BookEst invoices with refinvoice '' or 'Edit' and a BillStatus other
            // than Disable.
            string query = $@"SELECT * FROM
(SELECT `ItemID`,DATE_FORMAT(`Date`,'%Y-%m-%d') AS 'Date',`InvoiceNo`,`Item`,`Price`, `Qty`, `Disc`,`Vat`, `Bundle`, `refinvoice`,`CosName`,`Cosid`,`BillStatus`,`moredetails`,`slot`,`Mode`, `code`,`ccc`,`Time`,`table`,`invoicetype`, `Alias`,`IGST`,`SGST`,`Tx`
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
    o.`moredetails`->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(20) PATH '$.start', `end` VARCHAR(20) PATH '$.end'))j WHERE {PelbeVanBranchScope.Cond("o.`outlet_id`")}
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
    COLUMNS(`start` VARCHAR(20) path '$.start', `end` VARCHAR(20) path '$.end'))j WHERE {PelbeVanBranchScope.Cond("s.`outlet_id`")}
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
    e.`moredetails`->>'$.bookingX.slot' ELSE null END, '$[*]' COLUMNS(`start` VARCHAR(20) PATH '$.start', `end` VARCHAR(20) PATH '$.end'))j WHERE {PelbeVanBranchScope.Cond("e.`outlet_id`")}
    ) x)y
    " + condd + billStatusChecks + bookChk + orderCond + " AND invoicetype IN ('BookOrder','BookSale', 'BookEst') AND refinvoice IN ('','Edit') AND BillStatus != 'Disable' GROUP BY InvoiceNo,`Date` " + sord + " ";

            List<BookingDataRow> rows = new List<BookingDataRow>();
            // Each streamed record becomes a BookingDataRow with every column read as text and
            // DBNull turned into an empty string. Mode labels the source as Orders, Sales Items or
            // Estimate, and Table names the table, which LoadBookings uses to reload the full
            // booking.
            await foreach (var m in PelbeVanDb.MySQLStreamAsync(query, reader => new BookingDataRow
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
            }, "", null))
            {
                rows.Add(m);
            }
            return rows;
        }

        /// <summary>
        /// Fills the bookings view model from its search settings. Dates are formatted yyyy-MM-dd
        /// to match the text comparison in getBookings, BillFormat is passed as type, and groupBy
        /// is false, so no ORDER BY is added and rows arrive in whatever order MySQL returns.
        /// </summary>
        public static async Task LoadBookings(BookingsWdVM invoiceModel)
        {
            invoiceModel.ShowProgressBar = true;
            string datefrm = invoiceModel.BookSearch.DateFrom.ToString("yyyy-MM-dd");
            var dateto = invoiceModel.BookSearch.DateTo.ToString("yyyy-MM-dd");
            var pOrders = await getBookings(datefrm, dateto, invoiceModel.BookSearch.BillStatus, invoiceModel.BookSearch.SearchBooking, "",
                                        invoiceModel.BookSearch.CheckDetails, invoiceModel.BookSearch.BillFormat, false);
            invoiceModel.Dispose();
            if (pOrders != null && pOrders.Count > 0)
            {
                invoiceModel.ShowProgressBar = true;
                int totalRows = pOrders.Count;
                // With 250 rows batchSize is 2, so progress changes on every second row. With
                // fewer than 100 rows the division gives 0; Math.Max raises it to 1, so every row
                // reports and the modulo below never divides by zero.
                int batchSize = Math.Max(1, totalRows / 100); // Adjust batch size as needed
                int processedRows = 0;
                foreach (var item in pOrders)
                {
                    invoiceModel.ShowProgressBar = true;
                    processedRows++;
                    if (processedRows % batchSize == 0)
                    {
                        // The cast comes before the division; in integer arithmetic 2 / 250 would
                        // be 0, so the value would stay at 0 until the last row. As a double, row
                        // 2 of 250 gives 0.8.
                        var val = (double)processedRows / totalRows * 100;
                        invoiceModel.ProgressValue = val;
                        // The short awaited delay hands control back between batches, so the
                        // context that runs this method can process the new ProgressValue.
                        await Task.Delay(1);
                    }
                    // Each row triggers its own awaited loadBookingTomodel call with its invoice
                    // number and source table, one after another, so load time grows with the row
                    // count.
                    invoiceModel.AddBookData(await loadBookingTomodel(item.InvoiceNo, item.Table));

                }
                invoiceModel.ShowProgressBar = false;
            }
        }

        #endregion Booking Sales

        #region Zatka Function

        /// <summary>
        /// Builds the Phase-1 ZATCA QR payload: TLV-encoded seller name, VAT number, timestamp, invoice total and VAT total, returned as base64.
        /// </summary>
        public static string KsaQrDataPhase1(string shopname, string taxno, string timestamp, string gtotal, string taxamount)
        {
            string str_shopname = ZendeRixHelper.GetHexString(1, shopname);
            string str_taxno = ZendeRixHelper.GetHexString(2, taxno);
            string str_timestamp = ZendeRixHelper.GetHexString(3, timestamp);
            string str_gtotal = ZendeRixHelper.GetHexString(4, gtotal);
            string str_taxamount = ZendeRixHelper.GetHexString(5, taxamount);

            // The encoded pieces are joined in tag order 1 to 5 and converted to base64 once;
            // changing the order of this concatenation changes the payload.
            string tagvalues = str_shopname + str_taxno + str_timestamp + str_gtotal + str_taxamount;
            var qrcodetext = ZendeRixHelper.HexToBase64(tagvalues);
            return qrcodetext;
        }

        /// <summary>
        /// Builds the longer QR payload: the same five tags as KsaQrDataPhase1, then tag 6 for the
        /// hash, 7 for the signature, 8 for the public key and 9 for the certificate signature. All
        /// nine are joined in tag order and passed once through HexToBase64. Tags 8 and 9 use the
        /// byte-array form of GetHexString and the others the string form.
        /// </summary>
        public static string KsaQrDataPhase2(string shopname, string taxno, string timestamp,
            string gtotal, string taxamount, string hashCode, string ECDSASignature, byte[] ECDSAPublicKey, byte[] certificateSignature)
        {
            //S1
            string str_shopname = ZendeRixHelper.GetHexString(1, shopname);
            string str_taxno = ZendeRixHelper.GetHexString(2, taxno);
            string str_timestamp = ZendeRixHelper.GetHexString(3, timestamp);
            string str_gtotal = ZendeRixHelper.GetHexString(4, gtotal);
            string str_taxamount = ZendeRixHelper.GetHexString(5, taxamount);
            //S2
            hashCode = ZendeRixHelper.GetHexString(6, hashCode);
            //S3
            ECDSASignature = ZendeRixHelper.GetHexString(7, ECDSASignature);
            string str_ECDSAPublicKey = ZendeRixHelper.GetHexString(8, ECDSAPublicKey);
            string str_certificate = ZendeRixHelper.GetHexString(9, certificateSignature);

            // hashCode and ECDSASignature already hold their tag 6 and tag 7 encodings here,
            // because the parameters were overwritten above.
            string tagvalues = $"{str_shopname}{str_taxno}{str_timestamp}{str_gtotal}{str_taxamount}" +
                $"{hashCode}{ECDSASignature}{str_ECDSAPublicKey}{str_certificate}";
            var qrcodetext = ZendeRixHelper.HexToBase64(tagvalues);
            return qrcodetext;
        }


        #endregion

        #region PayLater trading-statement invoice prefix

        /// <summary>
        /// Top-pane prefix (BILL1, BILL2, …) uses <see cref="ZendeRix.Models.SalesModel.InvoiceMainDatas.Orderx"/> <c>PrevMode</c>, which follows cart mode after level changes.
        /// When <c>PrevMode</c> is not one of the known streams, the mode is inferred from the persisted <c>InvoiceNo</c> prefix (e.g. <c>BILL3|SA-28</c>) and stored back on the order.
        /// </summary>
        private static BillMode PayLaterTradingStream(InvoiceMainDatas _InvoiceDtx)
        {
            // When there is no order, the value is BillMode.Unknown.
            var fromOrder = _InvoiceDtx.Orderx?.PrevMode ?? BillMode.Unknown;
            // PrevMode is used as it stands when it is the enum's default or Bill2, Bill3 or
            // Bill4; any other value falls through to inference from the invoice number.
            if (fromOrder == default(BillMode) || fromOrder == BillMode.Bill2 || fromOrder == BillMode.Bill3 || fromOrder == BillMode.Bill4)
                return fromOrder;

            var inferred = InvoiceMainDatas.InferTradingStreamFromInvoiceNo(_InvoiceDtx.InvoiceNo);
            // A non-default result is written back to PrevMode, so later calls return at once when
            // it is among the values accepted above. A default result is returned but not stored,
            // and nothing is stored when Orderx is null.
            if (inferred != default(BillMode) && _InvoiceDtx.Orderx != null)
                _InvoiceDtx.Orderx.PrevMode = inferred;
            return inferred;
        }

        #endregion
    }
}
