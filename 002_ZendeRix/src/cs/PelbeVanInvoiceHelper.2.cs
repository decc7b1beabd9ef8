using Newtonsoft.Json;
using ZendeRix.Models.Dto;
using ZendeRix.Models.PayLoadData;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.PosOrders;
using MySqlConnector;
using System.Collections.Concurrent;
using ZendeRix.Models.SalesModel;
namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        public static async Task RefreshRestOrderListPreservingFiltersAsync()
        {
            var orders = SalesModelStatic._curOrders;
            // Do nothing until the order list has loaded at least once.
            if (!orders.HasLoadedOnce)
                return;

            // Copy the filters first, because ReloadRestOrderListAsync clears ordertypex before
            // restoring from this list.
            var savedTypes = orders.ordertypex?.ToList() ?? new List<string>();
            await ReloadRestOrderListAsync(
                clearTypeFilters: false,
                restoreTypeFilters: savedTypes);
        }

        public static async Task ReloadRestOrderListAsync(
            bool clearTypeFilters,
            IReadOnlyList<string> restoreTypeFilters = null)
        {
            var orders = SalesModelStatic._curOrders;
            // Clear loading guards so LoadOrderList can be invoked immediately after reset.
            orders.AlreadyLoading = false;
            orders.OrderLoadMore = false;
            orders.clearList = true;
            orders.ordertypex.Clear();
            // When clearing is requested or no list is given, the filters stay empty; blank
            // entries are dropped.
            if (!clearTypeFilters && restoreTypeFilters != null)
            {
                foreach (var t in restoreTypeFilters)
                {
                    if (!string.IsNullOrWhiteSpace(t))
                        orders.ordertypex.Add(t);
                }
            }
            await orders.LoadOrderList();
        }

        /// <summary>
        /// Non–table-service REST POS order types (home delivery, takeaway, online, etc.).
        /// </summary>
        public static bool IsNonTableRestPosOrderType(string orderType)
        {
            // A null or blank type never counts as non-table.
            if (string.IsNullOrWhiteSpace(orderType))
                return false;

            // Organisation POS rules win when present: the type must be enabled and not dine-in.
            // The fixed names below apply only without them.
            var pos = PelbevanPref._orgRules?.POS;
            if (pos != null)
            {
                return !pos.IsDineInOrderType(orderType) && pos.IsOrderTypeEnabled(orderType);
            }

            if (string.Equals(orderType.Trim(), "Table Order", StringComparison.OrdinalIgnoreCase))
                return false;

            return string.Equals(orderType, "Home Delivery", StringComparison.OrdinalIgnoreCase)
                || string.Equals(orderType, "Take Away", StringComparison.OrdinalIgnoreCase)
                || string.Equals(orderType, "Online Order", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves the POS REST order type to restore filters to, preferring the invoice's
        /// order type and falling back to the runtime order type.
        /// </summary>
        public static string ResolveRestPosOrderTypeToRestore(InvoiceMainDatas invoiceDtx)
        {
            var fromInvoice = invoiceDtx.Orderx?.orderType?.Trim() ?? "";
            var fromRuntime = PelbevanPref._runtime.OrderType?.Trim() ?? "";

            if (IsNonTableRestPosOrderType(fromInvoice))
                return fromInvoice;
            if (IsNonTableRestPosOrderType(fromRuntime))
                return fromRuntime;
            // With neither value non-table, the invoice's type is returned even if it is blank or
            // table-service.
            return fromInvoice;
        }
        // Book order
        public static async Task<bool> ReloadBookOrders()
        {
            // Returns false without querying while another load is running.
            if (SalesModelStatic._BookOrder.AlreadyLoading)
            {
                return false;
            }
            SalesModelStatic._BookOrder.AlreadyLoading = true;
            if (SalesModelStatic._BookOrder.clearList)
            {
                SalesModelStatic._BookOrder.Dispose();
            }
            // Paging offset is the count of rows already held, e.g. 100 loaded gives "LIMIT 100,
            // 50".
            int _ot = SalesModelStatic._BookOrder.bookData.Count;
            int Limit = 50;
            String LoadQry = "LIMIT " + _ot + ", " + Limit;
            var _which_type = "";
            if (SalesModelStatic._BookOrder.ordertypex.Any())
            {
                var _xtyped_c = SalesModelStatic._BookOrder.ordertypex.Select(x => "'" + PelbeVanDb.MEs(x) + "'").ToList();
                // Rows without valid JSON in MoreDetails compare as '' and drop out of a type
                // filter.
                _which_type = "  COALESCE(CASE WHEN JSON_VALID(m.`MoreDetails`) THEN m.`MoreDetails`->>'$.Orderx.orderType' ELSE NULL END,'') IN (" + string.Join(", ", _xtyped_c) + ") AND ";
            }
            // Grouping by InvoiceNo keeps one ref per invoice when the join matches several rows.
            var qry = "SELECT o.`InvoiceNo` AS 'Refid' FROM `orders` o LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=o.`InvoiceNo` AND m.`mode`=o.`invoicetype` AND m.`Table`='orders'\r\n                            WHERE " + _which_type + " `BillStatus` NOT IN ('Disable','Cancelled') and o.refinvoice IN ('','Edit') and `invoicetype` IN ('BookOrder','BookSale')" + PelbeVanBranchScope.And("o.`outlet_id`") + " group by InvoiceNo " + LoadQry + "; ";

            var _refRows = new List<BookingRefRow>();
            await foreach (var _refRow in PelbeVanDb.MySQLStreamAsync(qry, r => new BookingRefRow { Refid = r["Refid"] is DBNull ? "" : r["Refid"].ToString() }))
            {
                _refRows.Add(_refRow);
            }
            SalesModelStatic._BookOrder.showMoreBtn = true;
            // An empty page hides the more button and releases the loading guard.
            if (_refRows.Count == 0)
            {
                SalesModelStatic._BookOrder.showMoreBtn = false;
                SalesModelStatic._BookOrder.AlreadyLoading = false;
                return false;
            }
            // A short page means no further rows remain.
            if (_refRows.Count < Limit)
            {
                SalesModelStatic._BookOrder.showMoreBtn = false;
            }
            foreach (var bk_no in _refRows)
            {
                var _toquty = SalesModelStatic._BookOrder;
                _toquty.AddBookData(await loadBookingTomodel(bk_no.Refid, "orders"));
            }
           SalesModelStatic._BookOrder.AlreadyLoading = false;
            return true;
        }

      
    }
}
