using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// The voucher report of one type (VType: Receipt, Payment or Contra): its search and the
    /// vouchers found with their total. Filled by PelbeVanFinanceHelper2.LoadReceiptReport.
    /// </summary>
    public partial class ReceiptMainReport : ObservableObject
    {
        public ReceiptMainReport() { }
        public ReceiptMainReport(string vType) { VType = vType ?? ""; }

        [ObservableProperty] public partial string VType { get; set; } = "";
        [ObservableProperty] public partial double TotalAmount { get; set; }
        public ReceiptSearchModel RecSearch { get; set; } = new();
        public ObservableCollection<ReceiptReportModel> ReceiptList { get; set; } = new();

        public void AddReceipt(ReceiptReportModel receipt) => ReceiptList.Add(receipt);

        /// <summary>Recomputes the total of the listed vouchers.</summary>
        public void InputChange() => TotalAmount = ReceiptList.Sum(x => x.Amount);
    }

    /// <summary>The voucher report's search: period, cost centre, agent ("All") and account/text.</summary>
    public partial class ReceiptSearchModel : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        [ObservableProperty] public partial string CosCentres { get; set; } = "";
        [ObservableProperty] public partial string Agent { get; set; } = "All";
        [ObservableProperty] public partial string Account { get; set; } = "";
        [ObservableProperty] public partial List<Costcentre> CostCentreList { get; set; } = new();
        [ObservableProperty] public partial List<HrmModel.StaffDb> AgentList { get; set; } = new();

        /// <summary>Fills the cost centre picker.</summary>
        public async Task LoadCostCentre()
        {
            if (PelbevanPref._CostCentreList == null) return;
            await PelbevanPref._CostCentreList.LoadCostCentre(false);
            CostCentreList = PelbevanPref._CostCentreList.FlatData.ToList();
        }

        /// <summary>Fills the agent picker with the active employees.</summary>
        public async Task LoadAgentList()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            AgentList = PelbevanPref._hrmModel.ActiveEmployeeList.ToList();
        }
    }
}
