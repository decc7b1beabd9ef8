using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// The customer performance report: per customer what was billed, paid and is still due in a
    /// period, with the totals (as text, rounded to the currency) the export footer shows.
    /// </summary>
    public partial class CustomerPerforReportVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;

        public ObservableCollection<CustomerPerformanceRow> Custperflist { get; set; } = new();

        private static string Money(double v) => Math.Round(v, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();

        public string Finaltotal => Money(Custperflist.Sum(x => x.Gtotal));
        public string Finalpaid => Money(Custperflist.Sum(x => x.Paidamount));
        public string Finalbal => Money(Custperflist.Sum(x => x.Balance));

        public class CustomerPerformanceRow
        {
            public DateTime Date { get; set; }
            public string Name { get; set; } = "";
            public string MobNo { get; set; } = "";
            public string Agent { get; set; } = "";
            public double Paidamount { get; set; }
            public double Balance { get; set; }
            public double Gtotal { get; set; }
        }
    }
}
