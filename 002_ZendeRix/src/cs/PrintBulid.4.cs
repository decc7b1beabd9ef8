using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public static partial class PrintBulid
    {
        public static async Task<StockTransferPrintData?> LoadStockTransferPrintDataAsync(string table, string invoiceno)
        {
            // Price source is set by org rule. "cost" (any case) uses the item cost, anything else
            // uses the line's BPrice. Both are rounded to 2 places, not to the currency decimals.
            var bprice = PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType.Equals("cost", StringComparison.OrdinalIgnoreCase)
                ? " i.cost AS 'PriceAmount', ROUND(i.cost * quantity,2) AS 'TBPrice' "
                : " BPrice AS 'PriceAmount', ROUND(BPrice * quantity,2) AS 'TBPrice' ";
            var transferFilter = StockTransferPrintInvoiceWhere("s.", invoiceno);
            var dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
            var moreW = "CASE WHEN JSON_VALID(s.moredetails) THEN CAST(NULLIF(NULLIF(s.moredetails->>'$.SPWTax',''),'null') AS DECIMAL(18,4)) ELSE NULL END";
            var moreWTot = "CASE WHEN JSON_VALID(s.moredetails) THEN CAST(NULLIF(NULLIF(s.moredetails->>'$.SPWTaxTotal',''),'null') AS DECIMAL(18,4)) ELSE NULL END";
            // Unit conversion factor from UoM.Conv. Missing, invalid JSON, null text or 0 all fall
            // back to 1, so the price is never zeroed by the factor.
            var moreConv = "COALESCE(NULLIF(CASE WHEN JSON_VALID(s.moredetails) THEN CAST(NULLIF(NULLIF(s.moredetails->>'$.UoM.Conv',''),'null') AS DECIMAL(18,6)) ELSE NULL END, 0), 1)";
            // Stored SPWTax wins unless missing or zero. Otherwise it is SellingPrice plus VAT
            // percent, times the unit conversion, rounded to the currency decimals. Example: price
            // 10, VAT 5, conv 12 gives 10 × 1.05 × 12 = 126.00.
            var spWTaxRowExpr =
                $"ROUND(COALESCE(NULLIF({moreW}, 0), COALESCE(i.SellingPrice, 0) * (1 + COALESCE(i.VAT, 0) / 100) * {moreConv}), {dec})";
            // Stored SPWTaxTotal wins unless missing or zero. Otherwise it is the row price times
            // quantity, e.g. 126.00 × 3 = 378.00.
            var spWTaxTotalExpr = $"ROUND(COALESCE(NULLIF({moreWTot}, 0), {spWTaxRowExpr} * COALESCE(s.quantity, 0)), {dec})";
            // Inner query is wrapped so slno is numbered after filtering. The joined (SELECT
            // @a:=0) resets the counter on every run.
            var q1 = $@"SELECT (@a:=@a+1) AS 'slno', a.* FROM (SELECT s.*,i.VAT, i.cost,i.NameAli AS 'Alias', {bprice}, {spWTaxRowExpr} AS 'SPWTax', {spWTaxTotalExpr} AS 'SPWTaxTotal', " +
                      "COALESCE(NULLIF(CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.idx' ELSE NULL END, ''), s.transferid) AS 'StId'," +
                      "COALESCE(CASE WHEN JSON_VALID(s.moredetails) THEN s.moredetails->>'$.LocName' ELSE null END,'') AS 'ReleaseLocation'," +
                      "i.`code`, i.`Description`, " +
                      "COALESCE(i.moredetails->>'$.StockDetails.Colour', '') AS 'Colour', " +
                      "COALESCE(CASE WHEN JSON_VALID(i.moredetails) THEN i.moredetails->>'$.StockDetails.Part' ELSE null END,'') AS 'Part', " +
                      "i.`Brand`, i.`porc` AS 'PorcItem' FROM " + table + " s " +
                      "left outer join items i ON i.UID = s.uid WHERE " + transferFilter + ")a, " +
                      "(SELECT @a:= 0) AS x ";

            var dt1 = new DataTable();
            string[]? dt1Columns = null;
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(q1, (MySqlDataReader r) =>
                           {
                               // Column names are read once, from the first reader row. The
                               // DataTable schema is then built on the first streamed row, so an
                               // empty result has no columns.
                               if (dt1Columns == null)
                               {
                                   dt1Columns = new string[r.FieldCount];
                                   for (var c = 0; c < r.FieldCount; c++)
                                       dt1Columns[c] = r.GetName(c);
                               }

                               var values = new object[r.FieldCount];
                               r.GetValues(values);
                               return values;
                           }))
            {
                if (dt1Columns != null && dt1.Columns.Count == 0)
                    foreach (var colName in dt1Columns)
                        dt1.Columns.Add(colName);

                dt1.Rows.Add(row);
            }

            // No matching lines means no slip. The remaining queries are skipped.
            if (dt1.Rows.Count == 0)
                return null;
            var fr = SettingsModel._PelbevanSet.ShopName;
            var _ = SettingsModel._PelbevanSet.TIN;
            var tableName = table;
            // These columns are added when absent so the per-row assignments below cannot fail.
            if (!dt1.Columns.Contains("FromLocation")) dt1.Columns.Add("FromLocation");
            if (!dt1.Columns.Contains("ToLocation")) dt1.Columns.Add("ToLocation");
            foreach (DataRow row in dt1.Rows)
            {
                var location = GetStockTransferRowString(row, "location");
                var releaseLocation = GetStockTransferReleaseLocation(row);
                // Shop name and release location are joined, e.g. "Main" and "Store B" give "Main
                // - Store B". If either is blank, the other is used alone.
                var receivingLocation = string.IsNullOrWhiteSpace(releaseLocation)
                    ? fr
                    : string.IsNullOrWhiteSpace(fr) ? releaseLocation : fr + " - " + releaseLocation;
                var inout = GetStockTransferRowString(row, "inout");
                // A blank direction counts as Out. Only "In" (any case) makes the row's location
                // the source and the shop the destination.
                if (string.IsNullOrWhiteSpace(inout)) inout = "Out";
                var isIn = string.Equals(inout, "In", StringComparison.OrdinalIgnoreCase);
                row["FromLocation"] = isIn ? location : receivingLocation;
                row["ToLocation"] = isIn ? receivingLocation : location;
            }
            var m = await PelbeVanDb.MySQLStringAsync(
                "SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='" + PelbeVanDb.MEs(tableName) + "' AND `RefNo`='" + PelbeVanDb.MEs(invoiceno) + "';");
            // Absent or invalid JSON leaves the transfer details null.
            ItemsModel.TransferMore? moredetails = ZendeRixHelper.IsValidJson(m)
                ? Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.TransferMore>(m)
                : null;
            // Must use the same price source as the line query so the totals agree with the rows.
            var bprice2 = PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType.Equals("cost", StringComparison.OrdinalIgnoreCase)
                ? " ROUND(SUM(i.cost * quantity) ,2) AS 'TotalBPrice' "
                : " ROUND(SUM(BPrice * quantity) ,2) AS 'TotalBPrice' ";
            var dt2 = new DataTable();
            string[]? dt2Columns = null;
            var q2 =
                $"SELECT ROUND(SUM(totalprice),2) AS 'TPrice',ROUND(SUM(discount),2) AS 'TDisc', {bprice2}, ROUND(SUM({spWTaxTotalExpr}), {dec}) AS 'TotalSPWTax', " +
                "SUM(quantity) AS 'TQty' FROM stocktransfer s LEFT OUTER JOIN items i ON i.UID = s.uid " +
                $"WHERE {transferFilter} ";
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(q2, (MySqlDataReader r) =>
                           {
                               if (dt2Columns == null)
                               {
                                   dt2Columns = new string[r.FieldCount];
                                   for (var c = 0; c < r.FieldCount; c++)
                                       dt2Columns[c] = r.GetName(c);
                               }

                               var values = new object[r.FieldCount];
                               r.GetValues(values);
                               return values;
                           }))
            {
                if (dt2Columns != null && dt2.Columns.Count == 0)
                    foreach (var colName in dt2Columns)
                        dt2.Columns.Add(colName);

                dt2.Rows.Add(row);
            }

            return new StockTransferPrintData(dt1, dt2, moredetails!);
        }

        private static string StockTransferPrintInvoiceWhere(string tableAlias, string invoiceno)
        {
            // A blank invoice number matches no rows instead of every row.
            if (string.IsNullOrWhiteSpace(invoiceno))
                return "1=0";
            var esc = PelbeVanDb.MEs(invoiceno.Trim());
            var transferIdCol = tableAlias + "`transferid`";
            var idxExpr = $"CASE WHEN JSON_VALID({tableAlias}`moredetails`) THEN {tableAlias}`moredetails`->>'$.idx' ELSE NULL END";
            // Matches on either transferid or the idx in moredetails. Both sides are converted to
            // utf8mb4_unicode_ci so columns with other collations still compare and the match
            // ignores case.
            return
                $"(CONVERT({transferIdCol} USING utf8mb4) COLLATE utf8mb4_unicode_ci = CONVERT('{esc}' USING utf8mb4) COLLATE utf8mb4_unicode_ci " +
                $"OR (JSON_VALID({tableAlias}`moredetails`) AND CONVERT({idxExpr} USING utf8mb4) COLLATE utf8mb4_unicode_ci = CONVERT('{esc}' USING utf8mb4) COLLATE utf8mb4_unicode_ci))";
        }

        private static string GetStockTransferRowString(DataRow row, string columnName)
        {
            if (row?.Table == null || string.IsNullOrWhiteSpace(columnName))
                return "";
            // A missing column yields "" rather than an exception. DBNull converts to "".
            foreach (DataColumn col in row.Table.Columns)
            {
                if (!string.Equals(col.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
                    continue;
                return row[col]?.ToString()?.Trim() ?? "";
            }

            return "";
        }

        private static string GetStockTransferReleaseLocation(DataRow row)
        {
            // The location taken from SQL is tried first. Parsing moredetails is only the
            // fallback.
            var releaseLocation = GetStockTransferRowString(row, "ReleaseLocation");
            if (!string.IsNullOrWhiteSpace(releaseLocation))
                return releaseLocation;

            var moreDetails = GetStockTransferRowString(row, "moredetails");
            if (string.IsNullOrWhiteSpace(moreDetails) || !ZendeRixHelper.IsValidJson(moreDetails))
                return "";

            try
            {
                var obj = Newtonsoft.Json.JsonConvert.DeserializeObject<ItemsModel.stockTransferMore>(moreDetails);
                return obj?.LocName?.Trim() ?? "";
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Single slot, so at most one holder at a time.
        /// </summary>
        private static readonly SemaphoreSlim RenderGate = new(1, 1);

        private static readonly System.Threading.AsyncLocal<object> _flowRenderLease = new();
        private static readonly System.Threading.AsyncLocal<KotCapture?> _kotCapture = new();

        private sealed class KotTicket
        {
            public DataRow Row = null!;
            public string RouteToken = "";
            public List<(string TableName, string RefNo)> Sources = new();
        }

        public sealed record KotTicketImage(string PrinterName, bool Routed, IReadOnlyList<byte[]> Pages);

        public sealed class KotCapture(float dpi)
        {
            public float Dpi { get; } = dpi;
            public List<KotTicketImage> Tickets { get; } = new();
            public List<int> QueuedPrinterIds { get; } = new();
            public List<string> Errors { get; } = new();
        }

        public sealed record PurchaseBillPrintData(
            DataTable Dt1,
            DataTable Dt2,
            DataTable Dt3,
            DataTable Dt4,
            SalesModel.InvMoreDetails More);

        public sealed record LpoPrintData(
            DataTable Dt1,
            DataTable Dt2,
            DataTable Dt4,
            InvetoryModel.InvetoryMore More);

        public sealed record StockTransferPrintData(DataTable Dt1, DataTable Dt2, ItemsModel.TransferMore More);

    }
}
