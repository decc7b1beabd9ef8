using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// One deduction (OrgRules.DeductionList: the organisation's deduction kinds, how each is
    /// worked out and its account; HRMmoreDetails.StaffDeduction: a staff member's rate or amount).
    /// CalcType is a SalaryCalculationType name; for a percentage type Amount is the percentage.
    /// </summary>
    public partial class StaffSalaryDeduction : ObservableObject
    {
        [ObservableProperty] public partial string Deduction { get; set; } = "";
        [ObservableProperty] public partial bool IsActive { get; set; }
        [ObservableProperty] public partial string CalcType { get; set; } = "";
        [ObservableProperty] public partial double Amount { get; set; }
        [ObservableProperty] public partial double EarnedAmount { get; set; }
        /// <summary>The account the deduction is posted to.</summary>
        [ObservableProperty] public partial string DeductAccId { get; set; } = "";

        /// <summary>The account itself (not stored: looked up again from DeductAccId; setting it sets the id).</summary>
        [JsonIgnore]
        [ObservableProperty] public partial AllAccounts DeductAcc { get; set; }

        partial void OnDeductAccChanged(AllAccounts value)
        {
            if (value != null) DeductAccId = value.id ?? "";
        }

        public StaffSalaryDeduction ShallowCopy() => (StaffSalaryDeduction)MemberwiseClone();
    }
}
