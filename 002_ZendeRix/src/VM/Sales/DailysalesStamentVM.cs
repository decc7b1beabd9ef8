using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// The daily/weekly/monthly/yearly sales statement: which period (Month, Week, Year, or the
    /// Datefrom..DateTo range when none is set) and the statement rows (FilterStatement).
    /// </summary>
    public partial class DailysalesStamentVM : ObservableObject
    {
        [ObservableProperty] public partial bool Month { get; set; }
        [ObservableProperty] public partial bool Week { get; set; }
        [ObservableProperty] public partial bool Year { get; set; }
        [ObservableProperty] public partial DateTime Datefrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;

        public ObservableCollection<StatementRow> Statement { get; set; } = new();

        /// <summary>The statement rows whose invoice date falls in Datefrom..DateTo (whole days).</summary>
        public IEnumerable<StatementRow> FilterStatement =>
            Statement.Where(x => x.Date.Date >= Datefrom.Date && x.Date.Date <= DateTo.Date);

        public ZendeRix.Models.IAsyncCommand LoadCommand => new ZendeRix.Models.RelayCommandAsync(_ => LoadStatement());

        /// <summary>
        /// Reads the bills of Datefrom..DateTo into Statement, each tender taken from the bill's
        /// method as the business status sales list takes it (Cash: payment; Card, UPI, Bank:
        /// cardpayment; Credit: what the payments leave due).
        /// </summary>
        public async Task LoadStatement()
        {
            const string sql = "SELECT `InvoiceNo`, MIN(`Date`) AS `Date`, MAX(`Ref`) AS `Reference`, " +
                "IF(`ccc` = 'Cash', MAX(`payment`), 0) AS `Cash`, IF(`ccc` = 'Card', MAX(`cardpayment`), 0) AS `Card`, " +
                "IF(`ccc` = 'Credit', SUM(`GTotal`) - MAX(`cardpayment`) - MAX(`payment`), 0) AS `Due`, " +
                "IF(`ccc` = 'UPI', MAX(`cardpayment`), 0) AS `UPI`, IF(`ccc` = 'Bank', MAX(`cardpayment`), 0) AS `Bank`, " +
                "SUM(`Total`) AS `SubTotal`, SUM(`Total` * `Disc` / 100) AS `Discount`, SUM(`GTotal`) AS `Total` " +
                "FROM `sales_items` WHERE `Date` BETWEEN @from AND @to GROUP BY `InvoiceNo`, `ccc` ORDER BY MIN(`Date`), `InvoiceNo`;";
            var p = new Dictionary<string, object?> { ["@from"] = Datefrom.Date, ["@to"] = DateTo.Date };
            var rows = await PelbeVanDb.MySQLStreamAsync(sql, r => new StatementRow
            {
                InvoiceNo = r["InvoiceNo"]?.ToString() ?? "",
                Date = Convert.ToDateTime(r["Date"]),
                Reference = r["Reference"]?.ToString() ?? "",
                Cash = Convert.ToDouble(r["Cash"]),
                Card = Convert.ToDouble(r["Card"]),
                Due = Convert.ToDouble(r["Due"]),
                UPI = Convert.ToDouble(r["UPI"]),
                Bank = Convert.ToDouble(r["Bank"]),
                SubTotal = Convert.ToDouble(r["SubTotal"]),
                Discount = Convert.ToDouble(r["Discount"]),
                Total = Convert.ToDouble(r["Total"]),
            }, "", ex => MessageBox2.GetService().Debug(ex.Message, nameof(LoadStatement)), p);
            Statement = new ObservableCollection<StatementRow>(rows);
            OnPropertyChanged(nameof(Statement));
            OnPropertyChanged(nameof(FilterStatement));
        }

        /// <summary>One bill of the statement with its tenders.</summary>
        public class StatementRow
        {
            public string InvoiceNo { get; set; } = "";
            public DateTime Date { get; set; }
            public string Day => Date.DayOfWeek.ToString();
            public string Reference { get; set; } = "";
            public double Cash { get; set; }
            public double Card { get; set; }
            public double Due { get; set; }
            public double UPI { get; set; }
            public double Bank { get; set; }
            public double SubTotal { get; set; }
            public double Discount { get; set; }
            public double Total { get; set; }
        }
    }
}
