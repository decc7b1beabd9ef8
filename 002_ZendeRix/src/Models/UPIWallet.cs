using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One card / UPI / wallet payment in the settlement list: the bill (or receipt) it was taken
    /// on, the method and amount, its commission, and whether it is still pending or confirmed.
    /// selectRow is null for a confirmed row (it cannot be picked); enabled is false then.
    /// </summary>
    public partial class UPIWallet : ObservableObject
    {
        public string Date { get; set; } = "";
        public string InvNo { get; set; } = "";
        public string InvType { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Method { get; set; } = "";
        public string Ref { get; set; } = "";
        public double InvTotal { get; set; }
        /// <summary>The payment as shown ("PART PAYMENT\nUPI : 500").</summary>
        public string Payment { get; set; } = "";
        /// <summary>"Pending" or "Confirm".</summary>
        public string Status { get; set; } = "";
        public double CardAmount { get; set; }
        public double Comm { get; set; }
        [ObservableProperty] public partial bool? selectRow { get; set; }
        [ObservableProperty] public partial bool enabled { get; set; }
        /// <summary>"v1" (old cusother confirmation) or "v2" (acctransaction confirmation).</summary>
        public string ver { get; set; } = "";
        /// <summary>The acctransaction row id of the payment (v2).</summary>
        public string accID { get; set; } = "";

        public UPIWallet ShallowCopy() => (UPIWallet)MemberwiseClone();
    }
}
