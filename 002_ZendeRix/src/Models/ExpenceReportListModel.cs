using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>One expense voucher on the expense report: its lines (same expid) and their total.</summary>
    public partial class ExpenceReportListModel : ObservableObject
    {
        [ObservableProperty] public partial string ExpenseId { get; set; } = "";
        [ObservableProperty] public partial DateTime Date { get; set; }
        [ObservableProperty] public partial string PayeeName { get; set; } = "";
        [ObservableProperty] public partial string RefNo { get; set; } = "";
        [ObservableProperty] public partial string Account { get; set; } = "";
        [ObservableProperty] public partial string AccountRef { get; set; } = "";
        [ObservableProperty] public partial string Narration { get; set; } = "";
        [ObservableProperty] public partial double TotalExpence { get; set; }
        /// <summary>Set once the voucher is deleted (disabled).</summary>
        [ObservableProperty] public partial bool DisableExpence { get; set; }

        public ObservableCollection<ExpenceEntryModel> expenceList { get; set; } = new();

        /// <summary>The voucher's total as a one-row table for printing.</summary>
        public List<ExpenceTotalCalc> TotalCalc => new() { new ExpenceTotalCalc { ExpenseId = ExpenseId, Count = expenceList.Count, Total = TotalExpence } };

        /// <summary>Adds a line and keeps the total.</summary>
        public void Add(ExpenceEntryModel line)
        {
            expenceList.Add(line);
            TotalExpence = expenceList.Sum(x => x.Amount);
        }
    }

    /// <summary>A voucher total row (print).</summary>
    public class ExpenceTotalCalc
    {
        public string ExpenseId { get; set; } = "";
        public int Count { get; set; }
        public double Total { get; set; }
    }
}
