using System.Globalization;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM.Sales;

namespace ZendeRix.cs
{
    /// <summary>
    /// The invoice report (invoices, estimates, orders): one row per bill of the report's table for
    /// the screen's filters, page by page, from the current database or merged over the archived
    /// databases picked on the screen, and the footer totals.
    /// </summary>
    public static class PelbeVanInvoiceReportHelper
    {
        /// <summary>
        /// The date range as SQL literals: the first day, and the first and last moment. Without
        /// times the moments are whole days ("yyyy-MM-dd"); with times they carry them
        /// ("yyyy-MM-dd HH:mm:ss"). A range given backwards is turned round.
        /// </summary>
        public static (string fromDate, string fromTime, string toTime) GetReportDateTimeBounds(DateTime from, DateTime to, DateTime? timeFrom, DateTime? timeTo, string invoiceSource = "", string tableAlias = "")
        {
            if (to.Date < from.Date) (from, to) = (to, from);
            string fromDate = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (timeFrom == null && timeTo == null)
                return (fromDate, fromDate, to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            var start = from.Date + (timeFrom?.TimeOfDay ?? TimeSpan.Zero);
            var end = to.Date + (timeTo?.TimeOfDay ?? new TimeSpan(23, 59, 59));
            return (fromDate,
                start.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                end.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The WHERE predicate of the bill date (and time, when the screen gives times) on the
        /// report's table; <paramref name="tableAlias"/> prefixes the columns.
        /// </summary>
        public static string GetReportDateTimePredicate(DateTime from, DateTime to, DateTime? timeFrom, DateTime? timeTo, string invoiceSource = "", string tableAlias = "")
        {
            string a = string.IsNullOrEmpty(tableAlias) ? "" : tableAlias + ".";
            var (fromDate, fromTime, toTime) = GetReportDateTimeBounds(from, to, timeFrom, timeTo, invoiceSource, tableAlias);
            if (timeFrom == null && timeTo == null)
                return $" {a}`Date` BETWEEN '{fromDate}' AND '{toTime}' ";
            // Time is stored as text ("14:05" or "2:05 PM"); both forms are read.
            string time = $"COALESCE(STR_TO_DATE({a}`Time`,'%H:%i'), STR_TO_DATE({a}`Time`,'%l:%i %p'), '00:00:00')";
            return $" TIMESTAMP({a}`Date`, {time}) BETWEEN '{fromTime}' AND '{toTime}' ";
        }

        /// <summary>The WHERE clause of the screen's filters (dates or closing references, returns, disabled bills, bill modes, order types, edited bills).</summary>
        private static string WhereClause(InvoiceReportVM vm)
        {
            string predicate = GetReportDateTimePredicate(vm.DateFrom, vm.DateTo, vm.TimeFrom, vm.TimeTo, vm.Table, "s");
            string returnFilter = vm.ReturnReport ? " AND s.`invoicetype` = 'Return' " : "";
            string disabled = vm.DisableInvoice ? " AND s.`BillStatus` = 'Disable' " : " AND s.`BillStatus` != 'Disable' ";
            string billMode = vm.GetBillModeSqlFilter("s");
            string orderType = vm.GetOrderTypeSqlFilter("s", "m", false);
            string edited = vm.GetEditedInvoiceSqlFilter("s");

            if (vm.SkipDateFilterForClosing)
            {
                var picked = vm.ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime == "All")
                    ? vm.ClosingTimeList.Where(x => x.ClosingTime != "All")
                    : vm.ClosingTimeList.Where(x => x.IsSelect);
                var refs = picked.Select(x => "'" + PelbeVanDb.MEs(x.ClosingTime) + "'").ToList();
                string refClause = refs.Count == 0 ? " 1 = 0 " : " s.`Ref` IN (" + string.Join(", ", refs) + ") ";
                return $" {refClause} {returnFilter} {disabled} {billMode} {orderType} {edited} ";
            }
            string additional = vm.GetRefSqlFilter("s");
            if (vm.DateMethod == "Date" || string.IsNullOrEmpty(vm.DateMethod))
                return $" {predicate} {returnFilter} {disabled} {billMode} {additional} {orderType} {edited} ";

            var (_, fromTime, toTime) = GetReportDateTimeBounds(vm.DateFrom, vm.DateTo, vm.TimeFrom, vm.TimeTo, vm.Table, "s");
            return " ((CASE WHEN JSON_VALID(m.`MoreDetails`) THEN DATE_FORMAT(m.`MoreDetails`->>'$.Orderx.OrderDate', '%Y-%m-%d') ELSE NULL END) " +
                   $"BETWEEN '{fromTime}' AND '{toTime}') {returnFilter} {disabled} {billMode} {additional} {orderType} {edited} ";
        }

        private static string TableOf(InvoiceReportVM vm) => string.IsNullOrEmpty(vm.Table) ? "sales_items" : vm.Table.Replace("`", "");

        /// <summary>One row per bill of the filtered report, newest first; page 0 reads every bill.</summary>
        private static async Task<List<InvoiceReportSingle>> ReadRowsAsync(InvoiceReportVM vm, int page, string cs, string sourceDatabase)
        {
            string table = TableOf(vm);
            string limit = page > 0 && vm.PageSize > 0 ? $" LIMIT {(page - 1) * vm.PageSize}, {vm.PageSize}" : "";
            string sql =
                "SELECT s.`InvoiceNo`, MIN(s.`Date`) AS `Date`, MAX(s.`Time`) AS `Time`, s.`invoicetype`, MAX(s.`BillStatus`) AS `BillStatus`, " +
                "MAX(s.`CosName`) AS `CosName`, MAX(s.`Cosid`) AS `Cosid`, MAX(s.`AgentId`) AS `AgentId`, MAX(s.`Biller`) AS `Biller`, " + (table == "sales_items" ? "MAX(s.`Ref`)" : "''") + " AS `Ref`, " +
                "COALESCE(SUM(s.`GTotal`),0) AS `GTotal`, COALESCE(SUM(s.`TaxAmd`),0) AS `TaxAmd`, " +
                "COALESCE(SUM(s.`Qty` * s.`Price` * s.`Disc` / 100),0) AS `Discount`, COALESCE(MAX(m.`MoreDetails`),'') AS `md` " +
                $"FROM `{table}` s LEFT JOIN `moredetails` m ON m.`RefNo` = s.`InvoiceNo` AND m.`Table` = '{table}' AND m.`mode` = s.`invoicetype` " +
                $"WHERE {WhereClause(vm)} {PelbeVanBranchScope.And("s.`outlet_id`")} " +
                "GROUP BY s.`InvoiceNo`, s.`invoicetype` ORDER BY MIN(s.`Date`) DESC, MAX(s.`slno`) DESC" + limit + ";";

            var rows = await PelbeVanDb.MySQLSelectTAsync(sql, r =>
            {
                var md = r.SafeStr("md");
                var more = md.IsValidJson() ? JsonConvert.DeserializeObject<InvMoreDetails>(md) : null;
                double gTotal = r.SafeDouble("GTotal");
                double adjustments = (more?.Shipmentx?.roundoff ?? 0) + (more?.Shipmentx?.cardFeeAmt ?? 0)
                    + (more?.Shipmentx?.ShipmentCharge ?? 0) + (more?.Orderx?.PackingCharge ?? 0) - (more?.Orderx?.TotalDiscount ?? 0);
                return new InvoiceReportSingle
                {
                    InvoiceNo = r.SafeStr("InvoiceNo"),
                    InvoiceDate = r.MyGetDateTime("Date") ?? DateTime.MinValue,
                    Time = r.SafeStr("Time"),
                    InvoiceType = r.SafeStr("invoicetype"),
                    Table = table,
                    Mode = r.SafeStr("invoicetype"),
                    BillMode = r.SafeStr("invoicetype"),
                    BillStatus = r.SafeStr("BillStatus"),
                    Customer = r.SafeStr("CosName"),
                    CustomerId = r.SafeStr("Cosid"),
                    AgentId = r.SafeStr("AgentId"),
                    Biller = r.SafeStr("Biller"),
                    Referrence = r.SafeStr("Ref"),
                    SourceDatabase = sourceDatabase,
                    Discount = r.SafeDouble("Discount"),
                    Taxamd = r.SafeDouble("TaxAmd"),
                    Total = gTotal,
                    InoviceTotalAmount = gTotal + adjustments,
                    InvMoreDetails = more,
                };
            }, cs);
            return rows ?? new List<InvoiceReportSingle>();
        }

        private static void Number(List<InvoiceReportSingle> rows, int page, int pageSize)
        {
            int slno = page > 1 && pageSize > 0 ? (page - 1) * pageSize + 1 : 1;
            foreach (var row in rows) row.Slno = slno++;
        }

        /// <summary>Loads one page (0 = all) of the report from the current database into the screen.</summary>
        public static async Task LoadInvoiceReport(InvoiceReportVM vm, int page)
        {
            if (vm == null) return;
            var rows = await ReadRowsAsync(vm, page, "", "");
            Number(rows, page, vm.PageSize);
            vm.BulkLoadInvoiceReport(rows);
        }

        /// <summary>
        /// The connection strings of the sources picked on the screen: the current database
        /// ("" connection) and each selected archive, with the database name each row is marked
        /// with.
        /// </summary>
        private static List<(string cs, string db)> Sources(InvoiceReportVM vm)
        {
            var list = new List<(string, string)> { ("", SettingsModel._mySql.MysqlTemp.DataBase ?? "") };
            foreach (var o in vm.ArchivedInvoiceDatabaseOptions.Where(o => o.IsSelected && o.Settings != null))
                list.Add((PelbeVanSettingsHelper.makeConnectionString(o.Settings, true), o.DataBase));
            return list;
        }

        /// <summary>
        /// Loads the report merged over the current database and the selected archives, newest
        /// first, then takes the page (0 = all) from the merged list.
        /// </summary>
        public static async Task LoadInvoiceReportWithArchivedSources(InvoiceReportVM vm, int page)
        {
            if (vm == null) return;
            var all = new List<InvoiceReportSingle>();
            foreach (var (cs, db) in Sources(vm))
                all.AddRange(await ReadRowsAsync(vm, 0, cs, db));
            var merged = all.OrderByDescending(x => x.InvoiceDate).ThenByDescending(x => x.Time).ToList();
            if (page > 0 && vm.PageSize > 0)
                merged = merged.Skip((page - 1) * vm.PageSize).Take(vm.PageSize).ToList();
            Number(merged, page, vm.PageSize);
            vm.BulkLoadInvoiceReport(merged);
        }

        /// <summary>The number of bills of the merged report (current database and selected archives).</summary>
        public static async Task<int> GetMergedInvoiceReportRowCount(InvoiceReportVM vm)
        {
            if (vm == null) return 0;
            string table = TableOf(vm);
            int count = 0;
            foreach (var (cs, _) in Sources(vm))
            {
                string n = await PelbeVanDb.MySQLStringAsync(
                    $"SELECT COUNT(*) FROM (SELECT s.`InvoiceNo` FROM `{table}` s LEFT JOIN `moredetails` m ON m.`RefNo` = s.`InvoiceNo` AND m.`Table` = '{table}' AND m.`mode` = s.`invoicetype` " +
                    $"WHERE {WhereClause(vm)} {PelbeVanBranchScope.And("s.`outlet_id`")} GROUP BY s.`InvoiceNo`, s.`invoicetype`) x;", cs);
                if (int.TryParse(n, out int c)) count += c;
            }
            return count;
        }

        /// <summary>
        /// The footer totals of every bill the filters select (not only the page): totals, tax,
        /// discount, sub-total and the amounts by payment method; returns take from cash or add to
        /// the wallet.
        /// </summary>
        public static async Task InvoiceReportSumOfValues(InvoiceReportVM vm)
        {
            if (vm == null) return;
            var rows = await ReadRowsAsync(vm, 0, "", "");
            double total = 0, tax = 0, adjustments = 0, discount = 0, cash = 0, upi = 0, bank = 0, due = 0, card = 0, wallet = 0, addedWallet = 0;
            double roundoff = 0, advance = 0, shipping = 0;
            foreach (var row in rows)
            {
                var more = row.InvMoreDetails;
                total += row.InoviceTotalAmount;
                tax += row.Taxamd;
                discount += row.Discount;
                roundoff += more?.Shipmentx?.roundoff ?? 0;
                shipping += more?.Shipmentx?.ShipmentCharge ?? 0;
                advance += more?.Orderx?.AdvanceAmount ?? 0;
                adjustments += (more?.Shipmentx?.roundoff ?? 0) + (more?.Shipmentx?.cardFeeAmt ?? 0)
                    + (more?.Shipmentx?.ShipmentCharge ?? 0) + (more?.Orderx?.PackingCharge ?? 0) - (more?.Orderx?.TotalDiscount ?? 0);
                var pay = more?.PayX;
                if (row.IsReturnInvoice)
                {
                    if (pay?.toWallet == true) addedWallet += Math.Abs(row.InoviceTotalAmount);
                    else cash -= pay?.CashSalesAmount is > 0 ? pay.CashSalesAmount : Math.Abs(row.InoviceTotalAmount);
                }
                else if (pay != null)
                {
                    cash += pay.CashSalesAmount;
                    upi += pay.TUPI;
                    bank += pay.TBank;
                    due += pay.TDue;
                    card += pay.TCard;
                    wallet += pay.TWallet;
                    if (pay.toWallet && pay.TPaid > pay.invTotal)
                        addedWallet += pay.TPaid - (pay.invTotal > 0 ? pay.invTotal : row.InoviceTotalAmount);
                }
            }
            vm.TotalSum = total;
            vm.TotalTaxAmt = tax;
            vm.SubTotalSum = total - adjustments - tax;
            vm.TotalDiscount = discount;
            vm.TotalCashAmount = cash;
            vm.TotalUPIAmount = upi;
            vm.TotalBankAmount = bank;
            vm.TotalDueAmount = due;
            vm.TotalCardAmount = card;
            vm.TotalWalletAmount = wallet;
            vm.TotalAddedWalletAmount = addedWallet;
            vm.TotalRoundOff = roundoff;
            vm.TotalAdvance = advance;
            vm.TotalShipping = shipping;
        }
    }
}
