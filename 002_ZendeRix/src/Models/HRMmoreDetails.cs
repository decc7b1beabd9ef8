using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    /// <summary>
    /// The `staff_register`.`moredetails` JSON of a staff member (HrmModel.StaffDb.HRMmore): ids on
    /// the biometric devices, shift and week plan, wage terms, statutory rates, allowances and
    /// deductions, documents, and (not stored) the member's sales bills and points.
    /// </summary>
    public partial class HRMmoreDetails : ObservableObject, IDisposable
    {
        /// <summary>The member's id on the biometric device, and the enroll id on each other device (device serial -> enroll id).</summary>
        [ObservableProperty] public partial string zkId { get; set; } = "";
        [ObservableProperty] public partial Dictionary<string, string> zkDeviceEnrolls { get; set; } = new();
        [ObservableProperty] public partial string employeeid { get; set; } = "";
        [ObservableProperty] public partial string Department { get; set; } = "";
        [ObservableProperty] public partial string Phone { get; set; } = "";
        [ObservableProperty] public partial string PhoneNumber { get; set; } = "";
        /// <summary>The member is a sales agent (HrmModel.staffAgents).</summary>
        [ObservableProperty] public partial bool Agent { get; set; }
        /// <summary>The member's courier id on Galnorio ("" until matched).</summary>
        [ObservableProperty] public partial string GalnorioCourierId { get; set; } = "";

        [ObservableProperty] public partial int DefaultShiftId { get; set; }
        [ObservableProperty] public partial WorkingDays WorkingX { get; set; } = new();
        /// <summary>Days off as a comma list of short day names ("Sat,Sun").</summary>
        [ObservableProperty] public partial string WeeklyOffDays { get; set; } = "";

        /// <summary>Monthly, Daily, Weekly, Bi-Weekly, Hourly, Contract or Free service.</summary>
        [ObservableProperty] public partial string WageType { get; set; } = "Monthly";
        [ObservableProperty] public partial double DailyRate { get; set; }
        [ObservableProperty] public partial double WeeklyRate { get; set; }
        [ObservableProperty] public partial double HourlyRate { get; set; }
        /// <summary>Paid per overtime hour.</summary>
        [ObservableProperty] public partial double OvertimeMultiplier { get; set; }

        /// <summary>Percentages of pay (TDS, PF, ESI) and monthly amounts (INS insurance, WFR welfare fund).</summary>
        [ObservableProperty] public partial double TDS { get; set; }
        [ObservableProperty] public partial double PF { get; set; }
        [ObservableProperty] public partial double ESI { get; set; }
        [ObservableProperty] public partial double INS { get; set; }
        [ObservableProperty] public partial double WFR { get; set; }

        [ObservableProperty] public partial ObservableCollection<StaffSalaryAllowence> StaffAllowance { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<StaffSalaryDeduction> StaffDeduction { get; set; } = new();
        [ObservableProperty] public partial ObservableCollection<UploadDocument> docs { get; set; } = new();

        /// <summary>The member's sales bills and points (read for the profile; not stored).</summary>
        [JsonIgnore] public StaffBillDetail StaffBillDetails { get; set; } = new();

        /// <summary>Statutory ESI wage ceiling: above it no employee contribution is due.</summary>
        public const double EsiWageCeiling = 21000;

        /// <summary>
        /// The employee's ESI contribution on a wage: the rate (percent) of the wage rounded up to
        /// the next whole unit, none when the rate or wage is nil or the wage is above the ceiling.
        /// </summary>
        public static double ComputeStatutoryEsiContribution(double wage, double esiRate)
        {
            if (esiRate <= 0 || wage <= 0 || wage > EsiWageCeiling) return 0;
            return Math.Ceiling(Math.Round(wage * esiRate / 100, 4));
        }

        /// <summary>
        /// The paid (earned) leave a member is allowed: days a month and a year, and whether paid
        /// leave applies at all. Taken from the organisation's active "Paid Leave" kind
        /// (OrgRules.LeavesModel); none for a member on contract or free service.
        /// </summary>
        public static (double monthly, double annual, bool enabled) ResolvePaidLeaveSettings(HRMmoreDetails md)
        {
            var wage = (md?.WageType ?? "").Trim().ToLowerInvariant();
            if (wage is "contract" or "free service") return (0, 0, false);
            var paid = PelbevanPref._orgRules?.LeavesModel?.FirstOrDefault(x =>
                x.ActiveLeave && string.Equals((x.NewLeaveMode ?? "").Trim(), "Paid Leave", StringComparison.OrdinalIgnoreCase));
            if (paid == null) return (0, 0, false);
            return (paid.PM, paid.PY, paid.PM > 0 || paid.PY > 0);
        }

        /// <summary>Adds each active allowance of the organisation the member does not have yet (amount 0).</summary>
        public void DefaultLoadAllowance()
        {
            foreach (var rule in PelbevanPref._orgRules?.AllowenceList?.Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.Allowence)) ?? Enumerable.Empty<StaffSalaryAllowence>())
            {
                if (StaffAllowance.Any(x => string.Equals(x.Allowence, rule.Allowence, StringComparison.OrdinalIgnoreCase))) continue;
                var a = rule.ShallowCopy();
                a.Amount = 0;
                a.EarnedAmount = 0;
                StaffAllowance.Add(a);
            }
        }

        /// <summary>Adds each active deduction of the organisation the member does not have yet (amount 0).</summary>
        public void DefaultLoadDeduction()
        {
            foreach (var rule in PelbevanPref._orgRules?.DeductionList?.Where(x => x.IsActive && !string.IsNullOrWhiteSpace(x.Deduction)) ?? Enumerable.Empty<StaffSalaryDeduction>())
            {
                if (StaffDeduction.Any(x => x.Deduction == rule.Deduction)) continue;
                var d = rule.ShallowCopy();
                d.Amount = 0;
                d.EarnedAmount = 0;
                StaffDeduction.Add(d);
            }
        }

        public HRMmoreDetails ShallowCopy() => (HRMmoreDetails)MemberwiseClone();

        /// <summary>Empties the details for the next entry.</summary>
        public void Dispose()
        {
            zkId = "";
            zkDeviceEnrolls = new();
            employeeid = "";
            Department = "";
            Phone = "";
            PhoneNumber = "";
            Agent = false;
            GalnorioCourierId = "";
            DefaultShiftId = 0;
            WorkingX = new();
            WeeklyOffDays = "";
            WageType = "Monthly";
            DailyRate = WeeklyRate = HourlyRate = OvertimeMultiplier = 0;
            TDS = PF = ESI = INS = WFR = 0;
            StaffAllowance = new();
            StaffDeduction = new();
            docs = new();
            StaffBillDetails = new();
        }

        /// <summary>
        /// The member's week: whether the plan is used (Enable), the working days, and each
        /// day's start (&lt;day&gt;F) and end (&lt;day&gt;T) time.
        /// </summary>
        public partial class WorkingDays : ObservableObject
        {
            [ObservableProperty] public partial bool Enable { get; set; }
            [ObservableProperty] public partial bool sun { get; set; }
            [ObservableProperty] public partial bool mon { get; set; } = true;
            [ObservableProperty] public partial bool tue { get; set; } = true;
            [ObservableProperty] public partial bool wed { get; set; } = true;
            [ObservableProperty] public partial bool thu { get; set; } = true;
            [ObservableProperty] public partial bool fri { get; set; } = true;
            [ObservableProperty] public partial bool sat { get; set; } = true;
            [ObservableProperty] public partial TimeSpan sunF { get; set; }
            [ObservableProperty] public partial TimeSpan sunT { get; set; }
            [ObservableProperty] public partial TimeSpan monF { get; set; }
            [ObservableProperty] public partial TimeSpan monT { get; set; }
            [ObservableProperty] public partial TimeSpan tueF { get; set; }
            [ObservableProperty] public partial TimeSpan tueT { get; set; }
            [ObservableProperty] public partial TimeSpan wedF { get; set; }
            [ObservableProperty] public partial TimeSpan wedT { get; set; }
            [ObservableProperty] public partial TimeSpan thuF { get; set; }
            [ObservableProperty] public partial TimeSpan thuT { get; set; }
            [ObservableProperty] public partial TimeSpan friF { get; set; }
            [ObservableProperty] public partial TimeSpan friT { get; set; }
            [ObservableProperty] public partial TimeSpan satF { get; set; }
            [ObservableProperty] public partial TimeSpan satT { get; set; }

            public WorkingDays ShallowCopy() => (WorkingDays)MemberwiseClone();
        }

        /// <summary>
        /// A sales agent's bills (`agentac`) for the searched period with the points earned and
        /// redeemed; BillerBillList is the part shown (all, earned or redeemed).
        /// </summary>
        public partial class StaffBillDetail : ObservableObject
        {
            [ObservableProperty] public partial SearchBill SearchStaffBill { get; set; } = new();
            [ObservableProperty] public partial ObservableCollection<InvoiceReportModel> BillingList { get; set; } = new();
            [ObservableProperty] public partial List<InvoiceReportModel> BillerBillList { get; set; } = new();
            [ObservableProperty] public partial bool ShowAllBill { get; set; } = true;
            [ObservableProperty] public partial bool ShowEarnedBill { get; set; }
            [ObservableProperty] public partial bool ShowRedeemBill { get; set; }
            [ObservableProperty] public partial bool RedeemCardShow { get; set; }
            [ObservableProperty] public partial RedeemPoint RedeemPointSingle { get; set; } = new();

            /// <summary>Points earned less points redeemed over the bills read.</summary>
            public double TotalPoints => Math.Round(BillingList.Sum(x => x.BillerPoint), 2);
            public double TotalAmount => Math.Round(BillerBillList.Sum(x => x.TotalWithFreight), 2);

            public void AddReportModel(InvoiceReportModel model)
            {
                if (model != null) BillingList.Add(model);
            }

            /// <summary>Refreshes the totals and the redeemable balance after the bills are read.</summary>
            public void InputChange()
            {
                RedeemPointSingle.BalanceRedeem = TotalPoints * (RedeemPointSingle.PointCash > 0 ? RedeemPointSingle.PointCash : 1);
                OnPropertyChanged(nameof(TotalPoints));
                OnPropertyChanged(nameof(TotalAmount));
                OnPropertyChanged(nameof(BillerBillList));
            }
        }

        /// <summary>The period the bills are read for.</summary>
        public partial class SearchBill : ObservableObject
        {
            [ObservableProperty] public partial DateTime Datefrom { get; set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            [ObservableProperty] public partial DateTime Dateto { get; set; } = DateTime.Today;
        }

        /// <summary>
        /// A redemption of points for cash: the cash asked (ConvertRedeem), what is available
        /// (BalanceRedeem), the least that may be redeemed and the cash one point is worth.
        /// </summary>
        public partial class RedeemPoint : ObservableObject, IDisposable
        {
            [ObservableProperty] public partial double ConvertRedeem { get; set; }
            [ObservableProperty] public partial double BalanceRedeem { get; set; }
            [ObservableProperty] public partial double MinRedeem { get; set; }
            [ObservableProperty] public partial double PointCash { get; set; } = 1;

            public void Dispose() => ConvertRedeem = 0;
        }
    }
}
