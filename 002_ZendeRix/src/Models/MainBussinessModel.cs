using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.VM.Finance;

namespace ZendeRix.Models
{
    /// <summary>
    /// The MIS / business status screen of one period: the period, the module shown (Heading),
    /// its tile (businessStatus), the side tiles, the totals per module (SalesCalc ... TrialCalc),
    /// the rows of the status grid (Statuslist) and the payment and expense vouchers. Filled by
    /// PelbeVanFinanceHelper2 (LoadBus*, MISTotalCalculation, LoadStatus).
    /// </summary>
    public partial class MainBussinessModel : ObservableObject
    {
        [ObservableProperty] public partial DateTime Datefrom { get; set; } = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
        [ObservableProperty] public partial DateTime Dateto { get; set; } = DateTime.Today;
        /// <summary>The module shown: "Sales", "Purchases", "Receipts", "Payments", "Expenses", "Stock" or "Money".</summary>
        [ObservableProperty] public partial string Heading { get; set; } = "";
        [ObservableProperty] public partial bool StatusGrid { get; set; }
        [ObservableProperty] public partial bool moneygridVis { get; set; }

        [ObservableProperty] public partial double totalsalestile { get; set; }
        [ObservableProperty] public partial double totalpurchasetile { get; set; }
        [ObservableProperty] public partial double totalreceiptTile { get; set; }
        [ObservableProperty] public partial double totalpaymentTile { get; set; }
        [ObservableProperty] public partial double totalexpanseTile { get; set; }
        [ObservableProperty] public partial double totalstockTile { get; set; }

        public BusinessStatus businessStatus { get; set; } = new();
        /// <summary>The trial balance of the period (money module).</summary>
        [JsonIgnore] public TrialBalanceVM VM { get; set; } = new();

        public ObservableCollection<TotalSalesCalc> SalesCalc { get; set; } = new();
        public ObservableCollection<TotalPurchaseCalc> PurchasesCalc { get; set; } = new();
        public ObservableCollection<TotalReceitCalc> ReceiptsCalc { get; set; } = new();
        public ObservableCollection<TotalStockCalc> StockCalc { get; set; } = new();
        public ObservableCollection<TotalTrialCalc> TrialCalc { get; set; } = new();
        public ObservableCollection<ReceiptReportModel> PaymentList { get; set; } = new();
        public ObservableCollection<ExpenceEntryModel> ExpenceList { get; set; } = new();
        public ObservableCollection<BussinessData> Statuslist { get; set; } = new();
        /// <summary>The status rows as last built by BuildResultView.</summary>
        [ObservableProperty] public partial List<BussinessData> ResultView { get; set; } = new();

        /// <summary>The balance of every main group of the trial balance.</summary>
        public double SumTrialBal => TrialCalc.Sum(x => x.SumBalance);
        /// <summary>The accounts of the trial balance, group after group.</summary>
        public IEnumerable<LargeQueryModel.TBSingle> trailBalances => TrialCalc.SelectMany(x => x.AccList);

        public void AddSalesCalc(TotalSalesCalc calc) => SalesCalc.Add(calc);
        public void AddPurchaseCalc(TotalPurchaseCalc calc) => PurchasesCalc.Add(calc);
        public void AddReceipt(TotalReceitCalc calc) => ReceiptsCalc.Add(calc);
        public void AddStockCalc(TotalStockCalc calc) => StockCalc.Add(calc);
        public void AddTrialCalc(TotalTrialCalc calc)
        {
            TrialCalc.Add(calc);
            OnPropertyChanged(nameof(SumTrialBal));
        }
        public void AddExpence(ExpenceEntryModel line) => ExpenceList.Add(line);
        public void AddStatuslist(BussinessData row) => Statuslist.Add(row);

        /// <summary>Rebuilds the grid's rows from Statuslist once the rows of a load have arrived.</summary>
        public void BuildResultView() => ResultView = Statuslist.ToList();

        /// <summary>Clears the module totals before MISTotalCalculation fills them again.</summary>
        public void Dispose1()
        {
            SalesCalc.Clear();
            PurchasesCalc.Clear();
            ReceiptsCalc.Clear();
            StockCalc.Clear();
            TrialCalc.Clear();
            OnPropertyChanged(nameof(SumTrialBal));
        }
    }
}
