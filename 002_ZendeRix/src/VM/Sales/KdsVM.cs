using System.Collections.ObjectModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Sales
{
    /// <summary>One open kitchen order on the kitchen display: its number, table, time and lines.</summary>
    public class KdsOrder
    {
        public string InvoiceNo { get; set; } = "";
        public string Mode { get; set; } = "";
        public string Table { get; set; } = "";
        public string Time { get; set; } = "";
        public string Customer { get; set; } = "";
        /// <summary>The kitchen status (Orderx.status: Placed, Making, Ready ...; empty when not set).</summary>
        public string Status { get; set; } = "";
        public List<KdsLine> Lines { get; set; } = new();
        /// <summary>The order as the status dialog (UCOrderChange) takes it.</summary>
        public CurOrders Order { get; set; } = new();
    }

    /// <summary>One line of a kitchen order: quantity, item and the line's note.</summary>
    public class KdsLine
    {
        public string Item { get; set; } = "";
        public double Qty { get; set; }
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// The kitchen display (KDS): the open restaurant orders of the branch (POS, tab and running
    /// orders not yet billed, cancelled, deleted or served), oldest first, each with its lines and
    /// kitchen status (UCOrderChangeVM changes it). It reloads
    /// when a bill or order is saved (SalesModelStatic.KdsRefreshEvent) and on Refresh.
    /// </summary>
    public partial class KdsVM : ObservableObject, IDisposable
    {
        /// <summary>The order modes the kitchen cooks for.</summary>
        public static readonly string[] KitchenModes = { "PosOrder", "TabOrder", "RunningOrder" };

        public ObservableCollection<KdsOrder> Orders { get; } = new();

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string _lastRefresh = "";

        /// <summary>Runs the UI-thread work of a reload (the view hands in its dispatcher).</summary>
        public Action<Action> UiInvoke { get; set; } = a => a();

        public ICommand RefreshBtn => new RelayCommand(async _ => await LoadAsync());

        private readonly Action _onRefresh;

        public KdsVM()
        {
            _onRefresh = () => UiInvoke(async () => await LoadAsync());
            SalesModelStatic.KdsRefreshEvent += _onRefresh;
        }

        /// <summary>Reads the open kitchen orders and their lines.</summary>
        public async Task LoadAsync()
        {
            if (IsLoading) return;
            IsLoading = true;
            try
            {
                var p = new Dictionary<string, object?>();
                var modes = new List<string>();
                for (int i = 0; i < KitchenModes.Length; i++)
                {
                    modes.Add("@m" + i);
                    p["@m" + i] = KitchenModes[i];
                }
                string sql =
                    "SELECT o.`InvoiceNo`, o.`invoicetype`, o.`Item`, o.`Qty`, o.`Date`, o.`Time`, o.`CosName`, " +
                    "CASE WHEN JSON_VALID(o.`moredetails`) THEN COALESCE(o.`moredetails`->>'$.descri','') ELSE '' END AS `Note`, " +
                    "COALESCE(m.`MoreDetails`->>'$.Orderx.BookingTablex','') AS `TableName`, COALESCE(m.`MoreDetails`,'') AS `md` " +
                    "FROM `orders` o LEFT JOIN `moredetails` m ON m.`RefNo` = o.`InvoiceNo` AND m.`Table` = 'orders' AND m.`mode` = o.`invoicetype` " +
                    "WHERE o.`BillStatus` NOT IN ('Disable','Cancelled') AND COALESCE(o.`refinvoice`,'') IN ('','Edit') " +
                    "AND o.`invoicetype` IN (" + string.Join(",", modes) + ") AND COALESCE(m.`MoreDetails`->>'$.Orderx.status','') != 'Finished'" +
                    PelbeVanBranchScope.And("o.`outlet_id`") +
                    " ORDER BY o.`Date`, o.`Time`, o.`InvoiceNo`, o.`slno`;";

                var rows = await PelbeVanDb.MySQLSelectTAsync(sql, r => new
                {
                    InvoiceNo = r.SafeStr("InvoiceNo"),
                    Mode = r.SafeStr("invoicetype"),
                    Item = r.SafeStr("Item"),
                    Qty = r.SafeDouble("Qty"),
                    Time = r.SafeStr("Time"),
                    Customer = r.SafeStr("CosName"),
                    Note = r.SafeStr("Note"),
                    Table = r.SafeStr("TableName"),
                    Md = r.SafeStr("md"),
                }, "", p) ?? new();

                Orders.Clear();
                foreach (var g in rows.GroupBy(x => (x.InvoiceNo, x.Mode)))
                {
                    var first = g.First();
                    var more = first.Md.IsValidJson() ? JsonConvert.DeserializeObject<InvMoreDetails>(first.Md) : null;
                    more ??= new InvMoreDetails();
                    Enum.TryParse(first.Mode, out BillMode mode);
                    Orders.Add(new KdsOrder
                    {
                        InvoiceNo = first.InvoiceNo,
                        Mode = first.Mode,
                        Table = first.Table,
                        Time = first.Time,
                        Customer = first.Customer,
                        Status = more.Orderx?.status ?? "",
                        Order = new CurOrders { InvoiceNo = first.InvoiceNo, BillMode = mode, moredetails = more },
                        Lines = g.Select(x => new KdsLine { Item = x.Item, Qty = x.Qty, Note = x.Note }).ToList(),
                    });
                }
                LastRefresh = DateTime.Now.ToString("HH:mm:ss");
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Kitchen display");
            }
            finally
            {
                IsLoading = false;
            }
        }

        public void Dispose()
        {
            SalesModelStatic.KdsRefreshEvent -= _onRefresh;
        }
    }
}
