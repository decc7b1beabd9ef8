using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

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
