using System.Globalization;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// The WHERE clause (with the word WHERE) of the invoice-line reports that read a sales
        /// table as <c>s</c>, joined to <c>moredetails m</c> and <c>items i</c> (the online invoice
        /// report and the referrer report wrap it in their own totals). Empty filters and "all"
        /// filter nothing.
        /// <para>
        /// dateto/datefrom: the bill date range (a range given backwards is turned round), with
        /// time_in/time_out the bill time within it; counterClose takes the counter-closing
        /// reference (<c>Ref</c>) range instead of the date. cats/supp: the item's category and
        /// supplier; cussearch: customer name or id; invoiceno: part of the bill number; taxx: the
        /// line tax rate; ccc: the payment method; bbs: the biller's id; invoiceType: the bill mode
        /// (<c>invoicetype</c>), or the returns only with salesreturn. Disabled bills are left out,
        /// unless withDisabled (both) or Rejected (the disabled ones only). FloorName: the
        /// restaurant floor; KOTstatus: the order status; store and _Direct: extra "AND ..."
        /// conditions the caller has built (a channel or referrer), taken only when they start
        /// with AND. _salestable: the table, when the caller names it so (else table). GroupByDate
        /// changes nothing here (the select groups).
        /// </para>
        /// </summary>
        public static string serchbydaSqlWhereBuild(DateTime dateto, DateTime datefrom, string cats = "", string supp = "", string table = "sales_items",
            string cussearch = "", string invoiceno = "", string taxx = "", string ccc = "all", string bbs = "", string invoiceType = "",
            bool salesreturn = false, bool counterClose = false, bool GroupByDate = false, bool withDisabled = false,
            DateTime? time_in = null, DateTime? time_out = null, string FloorName = "", bool Rejected = false, string KOTstatus = "",
            string store = "", string _Direct = "", string _salestable = "")
        {
            static bool Given(string? v) => !string.IsNullOrWhiteSpace(v) && !v.Trim().Equals("all", StringComparison.OrdinalIgnoreCase);
            static string Extra(string? v)
            {
                var t = (v ?? "").Trim();
                return t.StartsWith("and ", StringComparison.OrdinalIgnoreCase) ? " " + t + " " : "";
            }

            var w = new List<string>();
            if (counterClose)
            {
                var from = datefrom.Date <= dateto.Date ? datefrom : dateto;
                var to = datefrom.Date <= dateto.Date ? dateto : datefrom;
                w.Add("(s.`Ref` BETWEEN '" + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "' AND '" + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "')");
            }
            else
            {
                w.Add("(" + PelbeVanInvoiceReportHelper.GetReportDateTimePredicate(datefrom, dateto, time_in, time_out, "", "s").Trim() + ")");
            }

            if (Rejected) w.Add("s.`BillStatus` = 'Disable'");
            else if (!withDisabled) w.Add("s.`BillStatus` != 'Disable'");

            if (salesreturn) w.Add("s.`invoicetype` = 'Return'");
            else if (Given(invoiceType)) w.Add("s.`invoicetype` = '" + PelbeVanDb.MEs(invoiceType.Trim()) + "'");

            if (Given(cats)) w.Add("i.`Category` = '" + PelbeVanDb.MEs(cats.Trim()) + "'");
            if (Given(supp)) w.Add("i.`Supplier` = '" + PelbeVanDb.MEs(supp.Trim()) + "'");
            if (Given(cussearch))
            {
                string c = PelbeVanDb.MEs(cussearch.Trim());
                w.Add("(s.`Cosid` = '" + c + "' OR s.`CosName` LIKE '%" + c + "%')");
            }
            if (Given(invoiceno)) w.Add("s.`InvoiceNo` LIKE '%" + PelbeVanDb.MEs(invoiceno.Trim()) + "%'");
            if (Given(taxx) && double.TryParse(taxx, NumberStyles.Any, CultureInfo.InvariantCulture, out double tax))
                w.Add("s.`Vat` = " + tax.ToString(CultureInfo.InvariantCulture));
            if (Given(ccc)) w.Add("s.`ccc` = '" + PelbeVanDb.MEs(ccc.Trim()) + "'");
            if (Given(bbs)) w.Add("s.`Biller` = '" + PelbeVanDb.MEs(bbs.Trim()) + "'");
            if (Given(FloorName)) w.Add("COALESCE(m.`MoreDetails`->>'$.Orderx.Flr','') = '" + PelbeVanDb.MEs(FloorName.Trim()) + "'");
            if (Given(KOTstatus)) w.Add("COALESCE(m.`MoreDetails`->>'$.Orderx.status','') = '" + PelbeVanDb.MEs(KOTstatus.Trim()) + "'");

            return " WHERE " + string.Join(" AND ", w) + Extra(store) + Extra(_Direct) + " ";
        }

        /// <summary>
        /// The report query over <paramref name="wherex"/> (from serchbydaSqlWhereBuild): one row
        /// per bill (InvoiceNo, Mode, Date, Time, Customer, Biller, Payment, SubTotal, Discount,
        /// Taxamd, Total, AgentCommission), or one row per day with GroupByDate (Bills = the
        /// number of bills). _simpleSelect adds the bill's shipment columns (via, to, contact,
        /// charge, round-off); _select adds the caller's own columns (", expr AS 'Name'");
        /// Source keeps the bills whose order came through that channel (Orderx.Via). The
        /// per-day rows carry the sums only (no shipment or caller columns).
        /// showDisabled, Rejected and withReturns are taken by the WHERE clause; they change
        /// nothing here.
        /// </summary>
        public static string serchbydaSqlSelectBuild(string tableName, string wherex, bool _simpleSelect = false, bool counterClose = false,
            bool GroupByDate = false, string _select = "", bool showDisabled = false, bool Rejected = false, bool withReturns = false, string Source = "")
        {
            string table = string.IsNullOrWhiteSpace(tableName) ? "sales_items" : tableName.Replace("`", "").Trim();
            string from = " FROM `" + table + "` s LEFT OUTER JOIN `moredetails` m ON m.`RefNo`=s.`InvoiceNo` AND m.`Table`='" + PelbeVanDb.MEs(table) + "' AND m.`mode` = s.`invoicetype` " +
                          "LEFT OUTER JOIN `items` i ON i.`UID`=s.`ItemID` " + (wherex ?? "");
            if (!string.IsNullOrWhiteSpace(Source) && !Source.Trim().Equals("all", StringComparison.OrdinalIgnoreCase))
                from += " AND COALESCE(m.`MoreDetails`->>'$.Orderx.Via','') = '" + PelbeVanDb.MEs(Source.Trim()) + "' ";

            string extra = string.IsNullOrWhiteSpace(_select) ? "" : (_select.TrimStart().StartsWith(",") ? " " + _select.Trim() : ", " + _select.Trim());
            const string sums =
                "ROUND(SUM(s.`Total`),2) AS 'SubTotal', ROUND(SUM(s.`Total` * s.`Disc` / 100),2) AS 'Discount', " +
                "ROUND(SUM(s.`TaxAmd`),2) AS 'Taxamd', ROUND(SUM(s.`GTotal`),2) AS 'Total'";

            if (GroupByDate)
            {
                string day = counterClose ? "MAX(s.`Ref`)" : "MIN(s.`Date`)";
                return "SELECT " + (counterClose ? "b.`Day`" : "DATE_FORMAT(b.`Day`,'%d/%m/%Y')") + " AS 'Date', '' AS 'InvoiceNo', '' AS 'Mode', COUNT(*) AS 'Bills', " +
                       "ROUND(SUM(b.`SubTotal`),2) AS 'SubTotal', ROUND(SUM(b.`Discount`),2) AS 'Discount', ROUND(SUM(b.`Taxamd`),2) AS 'Taxamd', " +
                       "ROUND(SUM(b.`Total`),2) AS 'Total', ROUND(SUM(b.`AgentCommission`),2) AS 'AgentCommission' FROM (" +
                       "SELECT " + day + " AS 'Day', " + sums + ", ROUND(MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0)),2) AS 'AgentCommission'" + from +
                       " GROUP BY s.`InvoiceNo`, s.`invoicetype`) b GROUP BY b.`Day` ORDER BY b.`Day`";
            }

            string shipment = _simpleSelect
                ? ", MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentVia','')) AS 'ShipmentVia', MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentTo','')) AS 'ShipmentTo', " +
                  "MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.ContactNo','')) AS 'ContactNo', ROUND(MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.ShipmentCharge',0)),2) AS 'ShipmentCharge', " +
                  "ROUND(MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.roundoff',0)),2) AS 'RoundOff'"
                : "";

            return "SELECT s.`InvoiceNo`, s.`invoicetype` AS 'Mode', DATE_FORMAT(MIN(s.`Date`),'%d/%m/%Y') AS 'Date', MAX(s.`Time`) AS 'Time', " +
                   "MAX(s.`CosName`) AS 'Customer', MAX(s.`Biller`) AS 'Biller', MAX(s.`ccc`) AS 'Payment', " + sums + ", " +
                   "ROUND(MAX(COALESCE(m.`MoreDetails`->>'$.Shipmentx.AgentCom',0)),2) AS 'AgentCommission'" + shipment + extra + from +
                   " GROUP BY s.`InvoiceNo`, s.`invoicetype` ORDER BY MIN(s.`Date`), s.`InvoiceNo`";
        }

        /// <summary>
        /// Saves the bills a split made of <paramref name="_InvoiceDtx"/> (SplitBill: the work
        /// copy VM.tempMainData and its SplitOrders). Restaurant orders go through the order split
        /// (SaveSplitOrders). Any other bill keeps its own mode: each new bill is saved as a new
        /// bill of that mode (its own number, the customer's payment to be taken anew); what is
        /// left stays on the open bill when it is a new one, or is saved in place when a saved
        /// bill is being edited (then at least one line must stay). False when nothing was saved.
        /// </summary>
        public static async Task<bool> SaveSplitBills(InvoiceMainDatas _InvoiceDtx, bool print = true)
        {
            var work = _InvoiceDtx?.VM?.tempMainData;
            if (work == null || !work.SplitOrders.SelectMany(x => x.Data).Any()) return false;

            var mode = _InvoiceDtx.BillMode;
            if (mode == BillMode.PosBill || mode == BillMode.PosOrder || mode == BillMode.TabBill || mode == BillMode.TabOrder
                || mode == BillMode.RunningOrder || mode == BillMode.BookOrder)
            {
                await SaveSplitOrders(_InvoiceDtx);
                return true;
            }

            work.Data.Remove(x => x.qty == 0);
            if (_InvoiceDtx.editing && !work.Data.Any())
            {
                MessageBox2.GetService().ShowN("Leave at least one item on the bill.", "Split bill", 2);
                return false;
            }

            foreach (var split in work.SplitOrders.Where(x => x.Data.Any()).ToList())
            {
                split.invPay.Dispose();
                split.invPay.Payee = split.Customerx.cosid;
                split.convertedFromOrder = false;
                split.Orderx.History.Clear();
                split.editing = false;
                split.BillMode = mode;
                split.BillFormat = _InvoiceDtx.BillFormat;
                split.Table = _InvoiceDtx.Table;
                split.Date = DateTime.Today.ToString("yyyy-MM-dd");
                split.inputchenge();
                await SaveInvoice(split, print, false);
                if (split.InvoiceSaveFailed) return false;
                work.SplitOrders.Remove(split);
            }

            if (_InvoiceDtx.editing)
            {
                work.inputchenge();
                await SaveInvoice(work, print, false);
                if (work.InvoiceSaveFailed) return false;
                await newinvoice(_InvoiceDtx);
            }
            else
            {
                // A new bill: the lines left over stay on the screen to be billed as usual.
                _InvoiceDtx.ClearData(false);
                foreach (var line in work.Data.ToList())
                    _InvoiceDtx.AddData(line, false, false);
                _InvoiceDtx.inputchenge();
                if (_InvoiceDtx.AllowDrafting) _InvoiceDtx.SaveToDraft();
            }
            work.ClearSplitOrders();
            return true;
        }
    }
}
