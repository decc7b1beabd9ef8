using System.Data;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using ZendeRix.VM.Stock;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs
{
    /// <summary>
    /// The item statement (stock ledger of one item), its movements by source, the document
    /// behind a ledger row, and the production rows kept out of stock until post production.
    /// </summary>
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// A WHERE fragment (starting with AND) that leaves out production rows whose stock waits
        /// for post production (moredetails PendingPostProduction true); <paramref name="moredetailsColumn"/>
        /// is the production row's moredetails column as the query names it.
        /// </summary>
        public static string PendingPostProductionExcludeSql(string moredetailsColumn)
            => $" AND NOT (JSON_VALID({moredetailsColumn}) AND COALESCE(JSON_UNQUOTE(JSON_EXTRACT({moredetailsColumn}, '$.PendingPostProduction')), 'false') = 'true') ";

        /// <summary>
        /// Reloads the variant types and the item catalogue, so variants added since the last
        /// load show on the items and in the scan library.
        /// </summary>
        public static async Task ReloadVariantsAsync()
        {
            if (PelbevanPref._itemsVariants != null)
                await PelbevanPref._itemsVariants.LoadFromPref();
            await LoadItems();
        }

        /// <summary>
        /// The item's ledger from <paramref name="FromDate"/> to <paramref name="ToDate"/>: the
        /// opening row (stock before the range) first, then each movement by date, each with the
        /// running balance. Read on the calling thread.
        /// </summary>
        private static List<StatementSingleItem> GetItemStmt(Items items, DateTime FromDate, DateTime ToDate)
        {
            var list = new List<StatementSingleItem>();
            if (string.IsNullOrEmpty(items?.UID)) return list;

            DataTable table = PelbeVanDb.MySQLSelectAda(SingleItemHistory(FromDate, ToDate, items.UID));
            return StatementRows(table);
        }

        /// <summary>
        /// The ledger rows of a statement query's result: the opening row first, then each
        /// movement by date, each with the running balance; none for no table.
        /// </summary>
        private static List<StatementSingleItem> StatementRows(DataTable? table)
        {
            var list = new List<StatementSingleItem>();
            if (table == null) return list;

            string Text(DataRow r, string column) =>
                table.Columns.Contains(column) && r[column] != DBNull.Value ? r[column]?.ToString() ?? "" : "";

            var rows = table.Rows.Cast<DataRow>()
                .Select(r => new
                {
                    Row = r,
                    Type = Text(r, "Type"),
                    Date = DateTime.TryParse(Text(r, "Date"), out var d) ? d : (DateTime?)null
                })
                // The opening row stands first, then the movements in date order.
                .OrderBy(x => x.Type == "Opening" ? 0 : 1)
                .ThenBy(x => x.Date ?? DateTime.MinValue)
                .ToList();

            double balance = 0;
            foreach (var x in rows)
            {
                double stockIn = ZendeRixHelper.ToDouble(Text(x.Row, "Stock-in"));
                double stockOut = ZendeRixHelper.ToDouble(Text(x.Row, "Stock-out"));
                string name = Text(x.Row, "Name");
                balance += stockIn - stockOut;
                list.Add(new StatementSingleItem
                {
                    RefId = Text(x.Row, "RefID"),
                    StatementDate = x.Date,
                    StatementType = x.Type,
                    StatementName = name,
                    Table = Text(x.Row, "Table"),
                    VName = Text(x.Row, "VName"),
                    Location = Text(x.Row, "location"),
                    StockIn = stockIn,
                    StockOut = stockOut,
                    Balance = balance
                });
            }
            return list;
        }

        /// <summary>
        /// Fills the statement's ledger (ItemsModel.ItemStatementModel.SearchItemStatement): the
        /// item's rows over the search range at the selected location and variant, the opening row
        /// first, with a Total row when there are rows; then its summary is refreshed.
        /// </summary>
        public static async Task LoadItemStatement(ItemStatementModel statement)
        {
            if (statement == null) return;
            var rows = new List<StatementSingleItem>();
            string uid = statement.NewItemMoldel?.uidx;
            if (!string.IsNullOrEmpty(uid))
            {
                string sql = SingleItemHistory(statement.SearchStatement.DateFrom, statement.SearchStatement.DateTo, uid,
                    statement.SearchStatement.ItemVariant, SelectedLocation: statement.SelectedLocation);
                rows = StatementRows(await PelbeVanDb.MySQLSelectAdaAsync(sql));
            }

            statement.StatementList.Clear();
            foreach (var row in rows)
                statement.StatementList.Add(row);
            if (statement.StatementList.Count > 0)
            {
                statement.StatementList.Add(new StatementSingleItem()
                {
                    RefId = "",
                    StatementName = "",
                    Location = "",
                    Balance = statement.StatementList.Last().Balance,
                    StatementDate = null,
                    StatementType = "Total",
                    StockIn = statement.StatementList.Sum(x => x.StockIn),
                    StockOut = statement.StatementList.Sum(x => x.StockOut)
                });
            }
            statement.RefreshSummary();
        }

        /// <summary>
        /// Every stock movement of the statement's item up to the statement's end date, for the
        /// stock-in / stock-out by source panels: the date, the kind (Type), the source table, the
        /// quantity in (Qty) and the quantity out (OpeningStock).
        /// </summary>
        public static async Task<List<(DateTime Date, string SourceType, string SourceTable, double Qty, double OpeningStock)>> LoadItemStatementMovements(ItemStatementVM vm)
        {
            var result = new List<(DateTime Date, string SourceType, string SourceTable, double Qty, double OpeningStock)>();
            string uid = vm?.NewItemMoldel?.uidx;
            if (string.IsNullOrEmpty(uid)) return result;

            string sql = SingleItemHistory(new DateTime(1900, 1, 1), vm.SearchStatement.DateTo, uid,
                vm.SearchStatement.ItemVariant, FindOpening: false, SelectedLocation: vm.SelectedLocation);
            DataTable table = await PelbeVanDb.MySQLSelectAdaAsync(sql);
            if (table == null) return result;

            string Text(DataRow r, string column) =>
                table.Columns.Contains(column) && r[column] != DBNull.Value ? r[column]?.ToString() ?? "" : "";

            foreach (DataRow r in table.Rows)
            {
                if (!DateTime.TryParse(Text(r, "Date"), out var date)) continue;
                double stockIn = ZendeRixHelper.ToDouble(Text(r, "Stock-in"));
                double stockOut = ZendeRixHelper.ToDouble(Text(r, "Stock-out"));
                result.Add((date, Text(r, "Type"), Text(r, "Table"), stockIn, stockOut));
            }
            return result;
        }

        /// <summary>Opens the document behind a ledger row: the bill, the purchase, the transfer or the production.</summary>
        public static Task ShowItemStatementBill(StatementSingleItem row)
        {
            if (row == null || string.IsNullOrEmpty(row.RefId)) return Task.CompletedTask;
            switch (row.Table)
            {
                case "sales_items":
                    PelbeVanHelper2.GetService().OpenInvPreview(row.RefId, "", "sales_items");
                    break;
                case "inventory":
                    PelbeVanInventoryHelper2.GetService().EditPurchase(row.RefId);
                    break;
                case "stocktransfer":
                    PelbeVanMainHelper2.GetService().OpenStockTransfer(row.RefId);
                    break;
                case "preproduction":
                    PelbeVanMainHelper2.GetService().OpenProduction();
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>The text of a ledger column, "" when the query has no such column or it is NULL.</summary>
        private static string StatementColumn(MySqlConnector.MySqlDataReader r, string column)
        {
            for (int i = 0; i < r.FieldCount; i++)
                if (string.Equals(r.GetName(i), column, StringComparison.OrdinalIgnoreCase))
                    return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i)) ?? "";
            return "";
        }

        /// <summary>
        /// Where a transfer row moved the stock from and to (the source and destination location
        /// names, else their ids); other rows have neither.
        /// </summary>
        private static (string locFrom, string locTo) ResolveStatementLocFromAndTo(MySqlConnector.MySqlDataReader r, string table)
        {
            if (!string.Equals(table, "stocktransfer", StringComparison.OrdinalIgnoreCase))
                return ("", "");
            string from = StatementColumn(r, "SourceLocationName");
            if (string.IsNullOrEmpty(from)) from = StatementColumn(r, "SourceLocationId");
            string to = StatementColumn(r, "DestLocationName");
            if (string.IsNullOrEmpty(to)) to = StatementColumn(r, "DestLocationId");
            return (from, to);
        }

        /// <summary>The location a ledger row shows: its location name, else the name of its location id.</summary>
        private static string ResolveItemStatementDisplayLocation(MySqlConnector.MySqlDataReader r)
        {
            string location = StatementColumn(r, "location");
            if (!string.IsNullOrEmpty(location)) return location;
            string id = StatementColumn(r, "LocationId");
            return string.IsNullOrEmpty(id) ? "" : GetLocalLocationName(id);
        }
    }
}
