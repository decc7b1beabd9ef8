using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// Customer-wise sales: the items sold to the customers (or to SelectCustomer) in a period, one
    /// row per bill line.
    /// </summary>
    public partial class CustWiseSellProdVM : ObservableObject
    {
        [ObservableProperty] public partial DateTime DateFrom { get; set; } = DateTime.Today;
        [ObservableProperty] public partial DateTime DateTo { get; set; } = DateTime.Today;
        /// <summary>The customer the list is limited to; null lists every customer.</summary>
        [ObservableProperty] public partial CustomerModel? SelectCustomer { get; set; }
        /// <summary>Opens the page's column settings panel.</summary>
        [ObservableProperty] public partial bool IsColumnSettingsOpen { get; set; }

        public ObservableCollection<SellProdModel> SellprodModelList { get; set; } = new();

        public class SellProdModel
        {
            public int Slno { get; set; }
            public string Itemname { get; set; } = "";
            public double Qty { get; set; }
            public string Customer { get; set; } = "";
            public DateTime InvoiceDate { get; set; }
            public string InvoiceNo { get; set; } = "";
            public string Mode { get; set; } = "";
            public DateTime? OrderDate { get; set; }
            public double AdvanceAmount { get; set; }
            public double AgentCommission { get; set; }
            public double SubTotal { get; set; }
            public double Taxamd { get; set; }
            public double Discount { get; set; }
            public double RoundOff { get; set; }
            public double FreightCharge { get; set; }
            public string Method { get; set; } = "";
            public double TenderCash { get; set; }
            public double CARD { get; set; }
            public string Time { get; set; } = "";
            public double UPI { get; set; }
            public double Total { get; set; }
            public double TotalWithFreight { get; set; }
        }
    }
}
