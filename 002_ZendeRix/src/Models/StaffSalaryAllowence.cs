using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// One allowance (OrgRules.AllowenceList: the organisation's allowance kinds and the account
    /// each is posted to; HRMmoreDetails.StaffAllowance: a staff member's amount of each).
    /// </summary>
    public partial class StaffSalaryAllowence : ObservableObject
    {
        [ObservableProperty] public partial string Allowence { get; set; } = "";
        [ObservableProperty] public partial bool IsActive { get; set; }
        [ObservableProperty] public partial double Amount { get; set; }
        /// <summary>How Amount is read (a SalaryCalculationType name; "" = a fixed amount).</summary>
        [ObservableProperty] public partial string CalcType { get; set; } = "";
        [ObservableProperty] public partial double EarnedAmount { get; set; }
        /// <summary>The account the allowance is posted to.</summary>
        [ObservableProperty] public partial string AllowAccId { get; set; } = "";

        /// <summary>The account itself (not stored: looked up again from AllowAccId; setting it sets the id).</summary>
        [JsonIgnore]
        [ObservableProperty] public partial AllAccounts AllowAcc { get; set; }

        partial void OnAllowAccChanged(AllAccounts value)
        {
            if (value != null) AllowAccId = value.id ?? "";
        }

        public StaffSalaryAllowence ShallowCopy() => (StaffSalaryAllowence)MemberwiseClone();
    }
}
