using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.cs
{
    /// <summary>
    /// Counter (shift) and day close: the report of what a counter took since it opened, the
    /// filters that narrow it to one employee, and the van stock return at close. A record is open
    /// while its close mark is '' (sales_items.Ref, expence.Expence, opening.Status); closing
    /// stamps the closing time on them, and the report of a closed counter is read with that time.
    /// </summary>
    public partial class PelbeVanCounterCloseHelper
    {
        /// <summary>The report of the counter being closed on the dashboard widget and the day summary screen.</summary>
        public static DailyCloseVM _closingVM { get; set; } = new();

        /// <summary>
        /// The close report: the counter's cash count and summary (CashCounterList, stored as the
        /// day_closing snapshot) and the day's purchases, departments, items, receipts, payments
        /// and expenses. Derived by the day counter and day summary screens.
        /// </summary>
        public partial class DailyCloseVM : ObservableObject
        {
            public CashCounterList _CashCounterList { get; set; } = new();
            public PurchaseList _Purchaselist { get; set; } = new();
            public DeptList _DeptList { get; set; } = new();
            public ItemList _ItemList { get; set; } = new();
            public ReceiptList _Receiptlist { get; set; } = new();
            public PaymentList _Paymentlist { get; set; } = new();
            public ExpenceList _Expencelist { get; set; } = new();

            /// <summary>The login whose counter this is ("all" reports every user).</summary>
            public string loginID { get; set; } = "";
            /// <summary>'' while the counter is open; the closing time once closed.</summary>
            public string status { get; set; } = "";
            public string statustype { get; set; } = "";
            public string stafname { get; set; } = "";
            public CounterOpeningModel _counteropening { get; set; } = new();

            /// <summary>The outlet is a van with its own stock location, so its left-over stock can go back to the main store at close.</summary>
            [JsonIgnore]
            public bool CanReturnVanStock => PelbeVanBranchScope.Current is { IsMain: false, MainLocationId: > 0 };

            public DailyCloseVM ShallowCopy() => (DailyCloseVM)MemberwiseClone();

            /// <summary>
            /// Moves what is left in this van's stock location back to the main store as a stock
            /// transfer numbered from the stock transfer series.
            /// </summary>
            public static async Task ReturnVanStockAfterCloseAsync()
            {
                var van = PelbeVanBranchScope.Current;
                if (van == null || van.IsMain || van.MainLocationId <= 0) return;
                string docNo = await ZendeRixHelper.AllocateVoucherEntryNoAsync(VoucherRefMode.stocktransfer);
                if (string.IsNullOrEmpty(docNo))
                {
                    MessageBox2.GetService().ShowE("No stock transfer number could be taken.", "Van stock", 2);
                    return;
                }
                var (ok, msg, moved, batched) = await PelbeVanVanStock.ReturnRemainingAsync(van, docNo, DateTime.Now);
                if (!ok)
                    MessageBox2.GetService().ShowE(string.IsNullOrEmpty(msg) ? "Van stock could not be returned." : msg, "Van stock", 2);
                else
                    MessageBox2.GetService().ShowS($"{moved} line(s) returned to Main Stock" + (batched > 0 ? $", {batched} variant line(s) left in the van" : ""), "Van stock", 2);
            }

            /// <summary>The `daily_closing` id of this counter's closing; the shift and day closings list it.</summary>
            public string counterIDs { get; set; } = "";
            /// <summary>The closing card shows its full summary (showMoreDetails) or the short one (UshowMoreDetails).</summary>
            [ObservableProperty] public partial bool showMoreDetails { get; set; }
            [ObservableProperty] public partial bool UshowMoreDetails { get; set; } = true;
        }

        public class PurchaseList : IDisposable
        {
            public ObservableCollection<PurchaseData> PData { get; set; } = new();
            public void Dispose() => PData.Clear();
        }

        public class DeptList : IDisposable
        {
            public ObservableCollection<DeptModel> DeptData { get; set; } = new();
            public void Dispose() => DeptData.Clear();
        }

        public class ItemList : IDisposable
        {
            public ObservableCollection<ItmModel> IteMData { get; set; } = new();
            public void Dispose() => IteMData.Clear();
        }

        public class ReceiptList : IDisposable
        {
            public ObservableCollection<ResData> ResData { get; set; } = new();
            public void Dispose() => ResData.Clear();
        }

        public class PaymentList : IDisposable
        {
            public ObservableCollection<PmtData> PmtData { get; set; } = new();
            public void Dispose() => PmtData.Clear();
        }

        public class ExpenceList : IDisposable
        {
            public ObservableCollection<ExpData> ExpData { get; set; } = new();
            public void Dispose() => ExpData.Clear();
        }

        /// <summary>
        /// Whether the counter's records are narrowed to one employee: every user has a counter
        /// of their own unless the outlet runs a single counter.
        /// </summary>
        public static bool FilterBySelectedEmployee(string loginID)
            => !SettingsModel._PelbevanSet.SingleCounter && !string.IsNullOrWhiteSpace(loginID)
               && !string.Equals(loginID, "all", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The first predicate (after WHERE) of the counter's open expenses: cash expenses not yet
        /// closed — paid from the counter (payee -3) or agent commission (-6); with a single counter
        /// every cash expense (account 0).
        /// </summary>
        public static string CounterOpenExpenseFilterSql(string loginID)
            => SettingsModel._PelbevanSet.SingleCounter
                ? " `account`='0' AND `Expence`='' "
                : " (`Payee` = '-3' OR `Payee` = '-6') AND `Expence`='' ";

        /// <summary>
        /// Builds the counter's closing summary into vm._CashCounterList.ClosingSummary: opening
        /// amount, card / UPI / COD / credit / cash sales, returns, unpaid and cancelled bills, counter
        /// expenses, round-off, total sales and the cash that should be in hand. The records are
        /// those whose close mark is vm.status ('' = still open), of vm.loginID when the counter is
        /// per employee. The counted amounts (Acash, Acard ...) become the Actual of their rows.
        /// </summary>
        public static async Task closingreportsql(DailyCloseVM vm)
        {
            if (vm == null) return;
            string status = vm.status ?? "";
            bool byUser = FilterBySelectedEmployee(vm.loginID);
            var p = new Dictionary<string, object?> { ["@st"] = status, ["@u"] = vm.loginID ?? "" };

            string user = byUser ? " AND IF(`Biller`=@u,`Biller`,IF(`Cashier`=@u,`Cashier`,`AgentId`)) = @u " : "";
            string cr = byUser ? " AND `cr`=@u " : "";
            string md = byUser ? " AND `md`=@u " : "";
            string branch = PelbeVanBranchScope.And("`outlet_id`");
            string expenseWho = SettingsModel._PelbevanSet.SingleCounter ? " `account`='0' " : " (`Payee` = '-3' OR `Payee` = '-6') ";
            int dec = Math.Max(0, PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2);

            async Task<double> Sum(string sql) => ZendeRixHelper.ToDouble(await PelbeVanDb.MySQLStringAsync(sql, p));

            string perBill(string where, string amount) =>
                $"SELECT COALESCE(SUM(`t`),0) FROM (SELECT {amount} AS `t` FROM `sales_items` WHERE `Ref`=@st {user} AND `BillStatus`!='Disable' {where} {branch} GROUP BY `InvoiceNo`,`invoicetype`) x;";

            // The counter's own openings: the day's and the shift's opening amounts are not in its till.
            double opening = await Sum($"SELECT COALESCE(SUM(`amt`),0) FROM `opening` WHERE `Status`=@st {cr} AND COALESCE(CASE WHEN JSON_VALID(`moredetails`) THEN JSON_UNQUOTE(JSON_EXTRACT(`moredetails`,'$.type')) END,'') NOT IN ('day','shift') {branch};");
            double card = await Sum(perBill("AND `ccc`='Card' AND `invoicetype`!='Return'", "COALESCE(MAX(`cardpayment`),0)"));
            double upi = await Sum(perBill("AND `ccc`='UPI' AND `invoicetype`!='Return'", "COALESCE(MAX(`cardpayment`),0)"));
            double cod = await Sum(perBill("AND `ccc`='COD' AND `invoicetype`!='Return'", "COALESCE(SUM(`GTotal`),0)"));
            double credit = await Sum(perBill("AND `ccc` IN ('Credit','Due') AND `invoicetype`!='Return'", "COALESCE(SUM(`GTotal`)-MAX(`payment`),0)"));
            double returns = await Sum(perBill("AND `invoicetype`='Return'", "COALESCE(SUM(`GTotal`),0) * -1"));
            double cash = await Sum(
                "SELECT COALESCE(SUM(a.`Amount`),0) FROM `acctransaction` a WHERE a.`Type`='Invoice' AND a.`AccountCr`='0' AND a.`Reference` IN " +
                $"(SELECT `InvoiceNo` FROM `sales_items` WHERE `Ref`=@st {user} AND `BillStatus`!='Disable' AND `invoicetype` NOT IN ('PayLater','Return') {branch});");
            double unpaid = await Sum($"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` WHERE `Ref`=@st {user} AND `invoicetype`='PayLater' AND `BillStatus`!='Disable' {branch};");
            double cancelled = await Sum($"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` WHERE `Ref`=@st {user} AND `BillStatus`='Disable' {branch};");
            double expense = await Sum($"SELECT COALESCE(SUM(`Amount`),0) FROM `expence` WHERE {expenseWho} AND `Expence`=@st {md} {branch};");
            double roundoff = await Sum(
                "SELECT COALESCE(SUM(`r`),0) FROM (SELECT COALESCE(MAX(m.`MoreDetails`->>'$.Shipmentx.roundoff'),0) AS `r` FROM `sales_items` s " +
                "LEFT OUTER JOIN `moredetails` m ON m.`Table`='sales_items' AND m.`RefNo`=s.`InvoiceNo` AND m.`mode`=s.`invoicetype` " +
                $"WHERE s.`Ref`=@st {user} AND s.`BillStatus`!='Disable' AND s.`invoicetype`!='PayLater' {PelbeVanBranchScope.And("s.`outlet_id`")} GROUP BY s.`InvoiceNo`,s.`invoicetype`) x;");
            double total = await Sum($"SELECT COALESCE(SUM(`GTotal`),0) FROM `sales_items` WHERE `Ref`=@st {user} AND `BillStatus`!='Disable' {branch};");
            double inHand = cash + opening - expense;

            var c = vm._CashCounterList;
            var rows = new List<(string details, double amount, double? actual)>
            {
                ("Opening Amount", opening, null),
                ("Total Card Sales", card, c.Acard),
                ("Total UPI Sales", upi, c.Aupi),
                ("Total COD Sales", cod, c.ACOD),
                ("Total Credit Sales", credit, c.ACredit),
                ("Total Return Sales", returns, null),
                ("Total Cash Sales", cash, c.Acash),
                ("Total unpaid bills", unpaid, null),
                ("Total Cancel bills", cancelled, null),
                ("Counter Expence (Cash)", expense, null),
                ("Total Roundoff", roundoff, null),
                ("Total Sales", total, null),
                ("Cash in Hands", inHand, null),
            };

            c.ClosingSummary.Clear();
            foreach (var (details, amount, actual) in rows)
            {
                double a = Math.Round(amount, dec, MidpointRounding.AwayFromZero);
                double act = Math.Round(actual ?? amount, dec, MidpointRounding.AwayFromZero);
                c.ClosingSummary.Add(new CounterCloseModel { Details = details, Amount = a, Actual = act, Difference = Math.Round(act - a, dec, MidpointRounding.AwayFromZero) });
            }
            c.UserName = string.IsNullOrEmpty(vm.stafname) ? PelbevanPref._runtime?.LoginData?.staff_name ?? "" : vm.stafname;
        }
    }
}
