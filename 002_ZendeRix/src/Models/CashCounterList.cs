using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// A counter (or day) close: the cash counted by denomination (Data), the amounts counted per
    /// payment kind (Acash, Acard, Aupi, ACredit, ACOD), the summary of what the books say against
    /// what was counted (ClosingSummary), which counter/shift/day it closes and who closed it when.
    /// Stored as the `daily_closing`.`moredetails` JSON.
    /// </summary>
    public partial class CashCounterList : ObservableObject
    {
        /// <summary>The denomination rows of the cash count.</summary>
        public ObservableCollection<CashCounter> Data { get; set; } = new();
        public ObservableCollection<CounterCloseModel> ClosingSummary { get; set; } = new();
        public CounterClosingDetails ClosingDetails { get; set; } = new();

        [ObservableProperty] public partial string closingTime { get; set; } = "";
        [ObservableProperty] public partial string UserName { get; set; } = "";

        /// <summary>Cash counted: the total of the denomination rows once any is counted.</summary>
        [ObservableProperty] public partial double Acash { get; set; }
        [ObservableProperty] public partial double Acard { get; set; }
        [ObservableProperty] public partial double Aupi { get; set; }
        [ObservableProperty] public partial double ACredit { get; set; }
        [ObservableProperty] public partial double ACOD { get; set; }

        /// <summary>Adds a denomination row (its value and how it is shown) to count.</summary>
        public void add(double amt, string display)
        {
            var row = new CashCounter { amt = amt, Display = display ?? amt.ToString() };
            row.PropertyChanged += RowChanged;
            Data.Add(row);
        }

        private void RowChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CashCounter.nos))
                Acash = Math.Round(Data.Sum(x => x.Total), 2);
        }

        public CashCounterList ShallowCopy() => (CashCounterList)MemberwiseClone();
    }

    /// <summary>One denomination of the cash count: its value, how many were counted and their total.</summary>
    public partial class CashCounter : ObservableObject
    {
        [ObservableProperty] public partial double amt { get; set; }
        [ObservableProperty] public partial string Display { get; set; } = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Total))]
        public partial double nos { get; set; }

        public double Total => Math.Round(amt * nos, 2);
    }

    /// <summary>What a close covers: the day/counter/shift, when it started and ended, and the staff member.</summary>
    public class CounterClosingDetails
    {
        public string day { get; set; } = "";
        public string start { get; set; } = "";
        public string end { get; set; } = "";
        /// <summary>day, counter or shift.</summary>
        public string type { get; set; } = "";
        public string shift { get; set; } = "";
        public string counter { get; set; } = "";
        public string Staffid { get; set; } = "";
        public string StaffName { get; set; } = "";
    }
}
