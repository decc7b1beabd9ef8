using System.Collections.ObjectModel;
using System.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The counter report screen (expenses, sales and unclosed counters of one day for one agent).
    /// The export reads Date, Agentname and the row lists; the page hooks TimeselectedIndex and
    /// DateFocus to reset its time picker and to focus the date box.
    /// </summary>
    public partial class CounterReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime? Date { get; set; } = DateTime.Today;
        [ObservableProperty] public partial string Agentname { get; set; } = "";

        public ObservableCollection<CounterExpenseRow> CounterExpenceList { get; set; } = new();
        public ObservableCollection<CounterSalesRow> CounterSalesList { get; set; } = new();

        /// <summary>The closing times of the chosen day; none chosen reads the counters not yet closed.</summary>
        public ObservableCollection<string> CounterTimes { get; set; } = new();
        [ObservableProperty] public partial string SelectedTime { get; set; } = "";

        public ICommand SearchBtn => new RelayCommand(async _ => await LoadAsync());

        public CounterReportVM() => _ = LoadTimesAsync();

        partial void OnDateChanged(DateTime? value) => _ = LoadTimesAsync();

        /// <summary>The times of the day at which a counter was closed (its records carry that time).</summary>
        public async Task LoadTimesAsync()
        {
            CounterTimes.Clear();
            SelectedTime = "";
            if (Date == null) return;
            var dt = await PelbeVanDb.MySQLSelectAdaAsync("SELECT DATE_FORMAT(`Status`,'%H:%i:%s') AS 'DT' FROM (" +
                " SELECT `closing_date` AS 'Status' FROM `daily_closing` WHERE `mode` IN ('counter','')" +
                " UNION ALL SELECT `Status` FROM `opening` WHERE `Status`!=''" +
                " UNION ALL SELECT `Ref` FROM `sales_items` WHERE `Ref`!=''" +
                " UNION ALL SELECT `Expence` FROM `expence` WHERE `Expence`!='') x WHERE DATE_FORMAT(`Status`,'%Y-%m-%d') = @d GROUP BY `Status`;",
                true, new Dictionary<string, object?> { ["@d"] = Date.Value.ToString("yyyy-MM-dd") });
            foreach (DataRow r in dt?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
                CounterTimes.Add(r["DT"].ToString() ?? "");
            if (CounterTimes.Count > 0) TimeselectedIndex?.Invoke();
        }

        /// <summary>The bills and counter expenses of the chosen closing (no time: the open counters), and who closed it.</summary>
        public async Task LoadAsync()
        {
            if (Date == null) { DateFocus?.Invoke(); return; }
            string key = string.IsNullOrEmpty(SelectedTime) ? "" : Date.Value.ToString("yyyy-MM-dd") + " " + SelectedTime;
            var p = new Dictionary<string, object?> { ["@k"] = key };
            Agentname = key == "" ? "" : await PelbeVanDb.MySQLStringAsync(
                "SELECT l.`staff_name` FROM `daily_closing` d LEFT JOIN `login` l ON l.`id`=d.`closing_staff` WHERE d.`closing_date`=@k AND d.`mode` IN ('counter','') LIMIT 1;", p) ?? "";
            var sales = await PelbeVanDb.MySQLSelectAdaAsync("SELECT `InvoiceNo`, DATE_FORMAT(`Date`,'%d-%m-%Y') AS 'Date', MAX(`CosName`) AS 'CosName', COUNT(*) AS 'Items', SUM(`Qty`) AS 'Qty', " +
                "MAX(`ccc`) AS 'ccc', MAX(`payment`) AS 'Cash', MAX(`cardpayment`) AS 'Card', SUM(`GTotal`) AS 'Total' FROM `sales_items` " +
                "WHERE `Ref`=@k AND `BillStatus`!='Disable' GROUP BY `InvoiceNo`,`invoicetype`,`Date` ORDER BY `InvoiceNo`;", true, p);
            CounterSalesList.Clear();
            foreach (DataRow r in sales?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
                CounterSalesList.Add(new CounterSalesRow
                {
                    Invoice = r["InvoiceNo"].ToString() ?? "",
                    Date = r["Date"].ToString() ?? "",
                    CustomerName = r["CosName"].ToString() ?? "",
                    TotalItems = ZendeRixHelper.ToDouble(r["Items"].ToString()),
                    TotalQty = ZendeRixHelper.ToDouble(r["Qty"].ToString()),
                    Method = r["ccc"].ToString() ?? "",
                    Cash = ZendeRixHelper.ToDouble(r["Cash"].ToString()),
                    Cardupi = ZendeRixHelper.ToDouble(r["Card"].ToString()),
                    GrandTotal = ZendeRixHelper.ToDouble(r["Total"].ToString()),
                });
            var exp = await PelbeVanDb.MySQLSelectAdaAsync("SELECT `expid`, `PayeeName`, `Amount` FROM `expence` WHERE `Expence`=@k AND (`Payee`='-3' OR `Payee`='-6');", true, p);
            CounterExpenceList.Clear();
            foreach (DataRow r in exp?.Rows.Cast<DataRow>() ?? Enumerable.Empty<DataRow>())
                CounterExpenceList.Add(new CounterExpenseRow { ExpenceID = r["expid"].ToString() ?? "", PayeeName = r["PayeeName"].ToString() ?? "", Amount = ZendeRixHelper.ToDouble(r["Amount"].ToString()) });
        }

        /// <summary>Set by the page: selects the first entry of its counter time picker.</summary>
        [JsonIgnore] public Action? TimeselectedIndex { get; set; }
        /// <summary>Set by the page: moves the focus to its date box.</summary>
        [JsonIgnore] public Action? DateFocus { get; set; }

        /// <summary>One expense paid from the counter.</summary>
        public class CounterExpenseRow
        {
            public string ExpenceID { get; set; } = "";
            public string PayeeName { get; set; } = "";
            public double Amount { get; set; }
        }

        /// <summary>One bill taken at the counter.</summary>
        public class CounterSalesRow
        {
            public string Invoice { get; set; } = "";
            public string Date { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public double TotalItems { get; set; }
            public double TotalQty { get; set; }
            public string Method { get; set; } = "";
            public double Cash { get; set; }
            public double Cardupi { get; set; }
            public double GrandTotal { get; set; }
        }
    }
}
