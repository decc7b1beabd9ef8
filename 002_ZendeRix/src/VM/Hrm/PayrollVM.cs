using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using static ZendeRix.Models.JournalModels;

namespace ZendeRix.VM.Hrm
{
    /// <summary>
    /// A payroll run: its period (dateFrom..dateTo, Month/Year) and wage type, the staff rows
    /// (Data, filled by PelbevanHRMHelper2.LoadEmployees through StaffRegAdd), the earlier runs
    /// (MoredetailsList), the run's totals (Payx), and what posting writes: the journal (JournalId,
    /// JournalAcc, SaveNetSAccount) and the run record (CosMored, MoreDetails). Monthly-wage rows are
    /// worked out here (StaffRegAdd with calculate, RecalculateAllStaffPayroll); a draft of the run
    /// is kept in settings/PayrollDraft.json until it is posted.
    /// </summary>
    public partial class PayrollVM : ObservableObject
    {
        public const string DraftFile = "settings/PayrollDraft.json";

        [ObservableProperty] public partial DateTime dateFrom { get; set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        [ObservableProperty] public partial DateTime dateTo { get; set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month));
        /// <summary>The month name of dateFrom ("March") and its year.</summary>
        [ObservableProperty] public partial string Month { get; set; } = DateTime.Today.ToString("MMMM");
        [ObservableProperty] public partial int Year { get; set; } = DateTime.Today.Year;
        /// <summary>The wage type the run pays ("Monthly", "Daily", "Weekly", "Hourly", "Contract").</summary>
        [ObservableProperty] public partial string SelectedWageType { get; set; } = "Monthly";
        /// <summary>The step of the payroll wizard shown.</summary>
        [ObservableProperty] public partial string TabName { get; set; } = "";
        [ObservableProperty] public partial bool ShowProgress { get; set; }
        [ObservableProperty] public partial double ProgressValue { get; set; }

        [ObservableProperty] public partial ObservableCollection<StaffDb> Data { get; set; } = new();
        /// <summary>The runs saved before (moredetails rows of Table/mode 'PayRoll').</summary>
        [JsonIgnore]
        [ObservableProperty] public partial ObservableCollection<PayRollMoredetails> MoredetailsList { get; set; } = new();

        [ObservableProperty] public partial PayRollTotals Payx { get; set; } = new();
        /// <summary>The details stored with the run's entries (mode, run id, reference, user).</summary>
        [ObservableProperty] public partial AccTransMoreDetails CosMored { get; set; } = new();
        /// <summary>The journal voucher the run posts (date, memo, narration).</summary>
        [ObservableProperty] public partial JournalList JournalAcc { get; set; } = new();
        /// <summary>The journal number assigned when the run is posted.</summary>
        [ObservableProperty] public partial string JournalId { get; set; } = "";

        private PayRollMoredetails _moreDetails = new();
        /// <summary>The run record saved in `moredetails` (built by StoreStaffSalary).</summary>
        [JsonIgnore]
        public PayRollMoredetails MoreDetails
        {
            get
            {
                if (CosMored != null && CosMored.PayRolId > 0)
                    _moreDetails.PayrollRefNo = CosMored.PayRolId.ToString();
                return _moreDetails;
            }
            set => SetProperty(ref _moreDetails, value ?? new PayRollMoredetails());
        }

        /// <summary>Paid leave beyond the member's monthly allowance is unpaid (SetupLeaveBudgetEnforcement).</summary>
        [JsonIgnore] public bool LeaveBudgetEnforced { get; private set; }

        partial void OndateFromChanged(DateTime value)
        {
            Month = value.ToString("MMMM");
            Year = value.Year;
        }

        /// <summary>The period's length in days, both ends counted, at least 1.</summary>
        public double PeriodDays => Math.Max(1, (dateTo.Date - dateFrom.Date).TotalDays + 1);

        /// <summary>Brings Month/Year in line with the period and refreshes the totals and the bindings.</summary>
        public void inputChange()
        {
            Month = dateFrom.ToString("MMMM");
            Year = dateFrom.Year;
            foreach (var stf in Data)
                stf.inputchange();
            CalcPayX();
            OnPropertyChanged(nameof(PeriodDays));
        }

        /// <summary>Clears the run: the period goes back to the current month and the rows are emptied.</summary>
        public void ClearFilters()
        {
            var today = DateTime.Today;
            dateFrom = new DateTime(today.Year, today.Month, 1);
            dateTo = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
            SelectedWageType = "Monthly";
            Data.Clear();
            Payx = new PayRollTotals();
            JournalId = "";
            LeaveBudgetEnforced = false;
        }

        /// <summary>
        /// Adds a staff row to the run. With calculate the row is a monthly-wage one and its salary is
        /// worked out here; without, the caller has filled its figures already.
        /// </summary>
        public void StaffRegAdd(StaffDb staff, bool calculate)
        {
            if (staff == null) return;
            if (calculate)
                CalculateMonthly(staff);
            staff.SlNo = Data.Count + 1;
            Data.Add(staff);
            CalcPayX();
        }

        /// <summary>Works out the salary of every monthly-wage row again (after edits or a draft load).</summary>
        public void RecalculateAllStaffPayroll()
        {
            foreach (var stf in Data)
            {
                var wage = (stf.HRMmore?.WageType ?? "Monthly").Trim().ToLowerInvariant();
                if (wage is "monthly" or "")
                {
                    stf.StartDate = dateFrom;
                    stf.EndDate = dateTo;
                    // A row read back from a draft has no period days (they are not saved).
                    if (stf.NumDays <= 0) stf.NumDays = PeriodDays;
                    stf.LeaveCalc();
                    CalculateMonthly(stf);
                }
                else
                {
                    stf.TotalDeduct = Math.Round(stf.PF + stf.ESI + stf.TDS + stf.WLF + stf.INS + stf.PRO + stf.Deduct, 2);
                    stf.NetSal = Math.Max(0, Math.Round(stf.GrossSal - stf.TotalDeduct, 2));
                    stf.inputchange();
                }
            }
            CalcPayX();
        }

        /// <summary>From now on paid leave beyond each member's monthly allowance is counted as unpaid.</summary>
        public void SetupLeaveBudgetEnforcement()
        {
            LeaveBudgetEnforced = true;
        }

        /// <summary>Paid-leave days in the member's period that exceed the monthly allowance.</summary>
        private static double ExcessPaidLeave(StaffDb stf)
        {
            var (monthly, _, enabled) = HRMmoreDetails.ResolvePaidLeaveSettings(stf.HRMmore);
            if (!enabled) return 0;
            double taken = stf.AttendanceDayMap.Count(kv => !stf.ProcessedDates.Contains(kv.Key)
                && string.Equals(kv.Value, "Paid Leave", StringComparison.OrdinalIgnoreCase));
            return Math.Max(0, taken - monthly);
        }

        private static bool IsPercentOfBasic(string calc) => calc is "PercentageOfBasicPay" or "1";
        private static bool IsPercentOfBasicDa(string calc) => calc is "PercentageOfBasicPayPlusDA" or "2";
        private static bool IsPercentOfGross(string calc) => calc is "PercentageOfGrossSalary" or "3";

        /// <summary>
        /// The monthly salary of a row: basic = monthly pay × earned days / period days; each active
        /// allowance fixed (prorated the same way) or a percentage of basic; gross = basic + allowances
        /// + overtime; PF on basic up to 15000, statutory ESI on gross, TDS on basic, welfare and
        /// insurance per day, the member's other deductions, and any pending balance (Deduct).
        /// </summary>
        private void CalculateMonthly(StaffDb stf)
        {
            var md = stf.HRMmore ?? new HRMmoreDetails();
            double periodDays = stf.NumDays > 0 ? stf.NumDays : PeriodDays;
            double earnedDays = stf.SalaryDays;
            if (LeaveBudgetEnforced)
                earnedDays = Math.Max(0, earnedDays - ExcessPaidLeave(stf));
            double ratio = periodDays > 0 ? Math.Min(1, earnedDays / periodDays) : 0;

            double basic = Math.Round(stf.salary_staff * ratio, 2);
            stf.BS = basic;
            stf.PayrollEarnings.Clear();
            stf.PayrollEarnings.Add(new PayrollEarningLineModel { ComponentName = "Basic Salary", MonthlyAmount = stf.salary_staff, EarnedAmount = basic });

            double allowances = 0, da = 0;
            foreach (var a in md.StaffAllowance.Where(x => x.IsActive))
            {
                double earned = IsPercentOfBasic(a.CalcType) ? Math.Round(basic * a.Amount / 100, 2) : Math.Round(a.Amount * ratio, 2);
                a.EarnedAmount = earned;
                allowances += earned;
                if ((a.Allowence ?? "").Contains("Dearness", StringComparison.OrdinalIgnoreCase) || string.Equals(a.Allowence, "DA", StringComparison.OrdinalIgnoreCase))
                    da += earned;
                stf.PayrollEarnings.Add(new PayrollEarningLineModel
                {
                    ComponentName = a.Allowence ?? "",
                    MonthlyAmount = IsPercentOfBasic(a.CalcType) ? Math.Round(stf.salary_staff * a.Amount / 100, 2) : a.Amount,
                    EarnedAmount = earned
                });
            }
            if (stf.OTAmount > 0)
                stf.PayrollEarnings.Add(new PayrollEarningLineModel { ComponentName = "Overtime", MonthlyAmount = 0, EarnedAmount = stf.OTAmount });

            stf.GrossSal = Math.Round(basic + allowances + stf.OTAmount, 2);
            stf.PF = Math.Round(Math.Min(basic, 15000) / 100 * md.PF, 2);
            stf.ESI = HRMmoreDetails.ComputeStatutoryEsiContribution(stf.GrossSal, md.ESI);
            stf.TDS = Math.Round(basic / 100 * md.TDS, 2);
            stf.WLF = Math.Round(md.WFR / 30d * earnedDays, 2);
            stf.INS = Math.Round(md.INS / 30d * earnedDays, 2);

            double other = 0;
            foreach (var d in md.StaffDeduction.Where(x => x.IsActive))
            {
                double amount = IsPercentOfBasic(d.CalcType) ? basic * d.Amount / 100
                    : IsPercentOfBasicDa(d.CalcType) ? (basic + da) * d.Amount / 100
                    : IsPercentOfGross(d.CalcType) ? stf.GrossSal * d.Amount / 100
                    : d.Amount;
                d.EarnedAmount = Math.Round(amount, 2);
                other += d.EarnedAmount;
            }
            stf.PRO = Math.Round(other, 2);
            stf.TotalDeduct = Math.Round(stf.PF + stf.ESI + stf.TDS + stf.WLF + stf.INS + stf.PRO + stf.Deduct, 2);
            stf.NetSal = Math.Max(0, Math.Round(stf.GrossSal - stf.TotalDeduct, 2));
            stf.inputchange();
        }

        /// <summary>Sums the rows into the run's totals (Payx).</summary>
        public void CalcPayX()
        {
            Payx = new PayRollTotals
            {
                TGS = Math.Round(Data.Sum(x => x.GrossSal), 2),
                TOT = Math.Round(Data.Sum(x => x.OTAmount), 2),
                TOA = Math.Round(Data.Sum(x => x.GrossSal - x.BS - x.OTAmount), 2),
                TNS = Math.Round(Data.Sum(x => x.NetSal), 2),
                TPF = Math.Round(Data.Sum(x => x.PF), 2),
                TESI = Math.Round(Data.Sum(x => x.ESI), 2),
                TTDS = Math.Round(Data.Sum(x => x.TDS), 2),
                TWF = Math.Round(Data.Sum(x => x.WLF), 2),
                TPT = Math.Round(Data.Sum(x => x.PRO), 2),
                TIF = Math.Round(Data.Sum(x => x.INS), 2)
            };
        }

        /// <summary>Builds the run record (MoreDetails) from the period, the rows and the totals.</summary>
        public void StoreStaffSalary()
        {
            CalcPayX();
            var run = new PayRollMoredetails
            {
                Month = Month,
                Year = Year,
                StartDate = dateFrom.Date,
                EndDate = dateTo.Date,
                NumDays = PeriodDays,
                WageType = SelectedWageType ?? "",
                JournalId = JournalId ?? "",
                Payx = Payx.ShallowCopy()
            };
            foreach (var stf in Data)
            {
                run.payrollSlaryStaff.Add(new PayRollStaffSalaryModel
                {
                    StaffId = stf.id ?? "",
                    SeqStaffId = stf.idx ?? "",
                    EmployeeID = stf.HRMmore?.employeeid ?? "",
                    StaffName = stf.FullName,
                    NumDays = stf.NumDays,
                    SalaryDays = stf.SalaryDays,
                    LOP = Math.Max(0, stf.NumDays - stf.SalaryDays),
                    BS = stf.BS,
                    GrossSal = stf.GrossSal,
                    OTAmount = stf.OTAmount,
                    OtherAllowance = Math.Round(stf.GrossSal - stf.BS - stf.OTAmount, 2),
                    PF = stf.PF,
                    ESI = stf.ESI,
                    TDS = stf.TDS,
                    WLF = stf.WLF,
                    INS = stf.INS,
                    PRO = stf.PRO,
                    Deduct = stf.Deduct,
                    TotalDeduct = stf.TotalDeduct,
                    NetSal = stf.NetSal,
                    EarningLines = stf.PayrollEarnings.ToList(),
                    IsEnableExp = stf.NetSal > 0
                });
            }
            MoreDetails = run;
        }

        /// <summary>
        /// Posts the run's journal (JournalId): salary, allowances and overtime are debited to their
        /// accounts (OrgRules BasicPayAccId, the allowance rules' AllowAccId) and credited to each staff
        /// account; the deductions are debited to the staff accounts and credited to their accounts
        /// (PF, ESI, TDS, welfare, insurance, professional tax, the deduction rules' DeductAccId), so
        /// each staff account is left holding its net salary.
        /// </summary>
        public async Task SaveNetSAccount()
        {
            var rules = PelbevanPref._orgRules;
            var lines = new List<(string AccId, string Name, double Debit, double Credit)>();
            void Add(string? acc, string name, double dr, double cr)
            {
                if (string.IsNullOrWhiteSpace(acc) || (Math.Round(dr, 2) == 0 && Math.Round(cr, 2) == 0)) return;
                lines.Add((acc, name, Math.Round(dr, 2), Math.Round(cr, 2)));
            }

            foreach (var stf in Data.Where(x => x.GrossSal > 0 || x.NetSal > 0))
            {
                string staffAcc = stf.id ?? "";
                string name = stf.FullName;
                double allowancePosted = 0;
                foreach (var a in stf.HRMmore?.StaffAllowance?.Where(x => x.IsActive && x.EarnedAmount > 0) ?? Enumerable.Empty<StaffSalaryAllowence>())
                {
                    string? acc = rules?.AllowenceList?.FirstOrDefault(r => string.Equals(r.Allowence, a.Allowence, StringComparison.OrdinalIgnoreCase))?.AllowAccId;
                    if (string.IsNullOrWhiteSpace(acc)) continue;
                    Add(acc, a.Allowence ?? "", a.EarnedAmount, 0);
                    allowancePosted += a.EarnedAmount;
                }
                // Basic pay, overtime and any allowance without an account of its own go to the salary account.
                Add(rules?.BasicPayAccId, "Salary " + name, stf.GrossSal - allowancePosted, 0);
                Add(staffAcc, name, 0, stf.GrossSal);

                Add(staffAcc, name, stf.TotalDeduct - stf.Deduct, 0);
                Add(rules?.PfcAccountId, "PF " + name, 0, stf.PF);
                Add(rules?.EsiAccId, "ESI " + name, 0, stf.ESI);
                Add(rules?.TdsAccId, "TDS " + name, 0, stf.TDS);
                Add(rules?.WFCAccountId, "Welfare " + name, 0, stf.WLF);
                Add(rules?.InscAccId, "Insurance " + name, 0, stf.INS);
                double proPosted = 0;
                foreach (var d in stf.HRMmore?.StaffDeduction?.Where(x => x.IsActive && x.EarnedAmount > 0) ?? Enumerable.Empty<StaffSalaryDeduction>())
                {
                    string? acc = rules?.DeductionList?.FirstOrDefault(r => r.Deduction == d.Deduction)?.DeductAccId;
                    if (string.IsNullOrWhiteSpace(acc)) continue;
                    Add(acc, d.Deduction + " " + name, 0, d.EarnedAmount);
                    proPosted += d.EarnedAmount;
                }
                Add(rules?.PTAccountId, "Professional tax " + name, 0, stf.PRO - proPosted);
            }
            if (lines.Count == 0) return;

            // Posted under the number the run stores (JournalId), which its Delete looks for.
            string jvno = JournalId;
            DateTime date = JournalAcc?.Date is DateTime d0 && d0 != default ? d0 : dateTo.Date;
            string memo = !string.IsNullOrWhiteSpace(JournalAcc?.Memo) ? JournalAcc.Memo : $"Payroll {Month} {Year}";
            string narration = !string.IsNullOrWhiteSpace(JournalAcc?.Narations) ? JournalAcc.Narations : $"Salary {dateFrom:dd-MM-yyyy} to {dateTo:dd-MM-yyyy}";
            string more = JsonConvert.SerializeObject(CosMored ?? new AccTransMoreDetails(), ZendeRixHelper.JsonSettings);

            var parameters = new Dictionary<string, object?>
            {
                ["@date"] = date.ToString("yyyy-MM-dd"),
                ["@memo"] = memo,
                ["@narration"] = narration,
                ["@jvno"] = jvno,
                ["@more"] = more
            };
            var values = new List<string>();
            for (int i = 0; i < lines.Count; i++)
            {
                parameters[$"@dr{i}"] = lines[i].Debit;
                parameters[$"@cr{i}"] = lines[i].Credit;
                parameters[$"@part{i}"] = lines[i].Name;
                parameters[$"@acc{i}"] = lines[i].AccId;
                values.Add($"(@date, @dr{i}, @cr{i}, @memo, @part{i}, @narration, @jvno, @acc{i}, @acc{i}, @more)");
            }
            string sql = "INSERT INTO `journal` (`Date`, `Debit`, `Credit`, `Memo`, `Particuler`, `Narration`, `jvno`, `ac`, `ParticulerId`, `moredetails`) VALUES "
                + string.Join(", ", values) + ";";
            if (await PelbeVanDb.MySQLWorkAsync(sql, parameters))
                await PelbeVanAccountBalanceHelper.ApplyJournalLedgerMetaDeltasAsync(lines.Select(l => (l.AccId, l.Debit, l.Credit, date)), 1);
        }

        /// <summary>Removes the draft once the run is posted or dropped.</summary>
        public void DeleteDraft()
        {
            if (File.Exists(DraftFile))
                File.Delete(DraftFile);
        }

        /// <summary>
        /// Loads the runs saved before into MoredetailsList (newest first); disabled runs only when
        /// includeDisabled is set.
        /// </summary>
        public async Task LoadMoredetails(bool includeDisabled = false)
        {
            var runs = new List<PayRollMoredetails>();
            await foreach (var (refNo, json) in PelbeVanDb.MySQLStreamAsync(
                "SELECT `RefNo`, `MoreDetails` FROM `moredetails` WHERE `Table` = @t AND `mode` = @t ORDER BY `id` DESC;",
                r => (r.IsDBNull(0) ? "" : Convert.ToString(r.GetValue(0)) ?? "", r.IsDBNull(1) ? "" : r.GetString(1)),
                parameters: new Dictionary<string, object?> { ["@t"] = "PayRoll" }))
            {
                var run = ZendeRixHelper.TryDeserialize<PayRollMoredetails>(json);
                if (run == null) continue;
                if (string.IsNullOrEmpty(run.PayrollRefNo)) run.PayrollRefNo = refNo;
                if (run.IsRunDisabled && !includeDisabled) continue;
                runs.Add(run);
            }
            MoredetailsList = new ObservableCollection<PayRollMoredetails>(runs);
        }

        /// <summary>
        /// Loads the finance accounts the run's journal posts to (salary, deduction and staff
        /// accounts), so an account added while the payroll screen is open can be picked.
        /// </summary>
        public Task LoadAccounts() => AccountsModel._financeAccounts.LoadAccounts();
    }
}
