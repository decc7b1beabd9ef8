using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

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
