using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// The salary of one staff member in a payroll run: who (StaffId = staff register id, SeqStaffId
    /// = the staff row's idx, EmployeeID), the days paid and taken off, the earnings and
    /// deductions with their component lines, and whether an expense is posted for it.
    /// </summary>
    public class PayRollStaffSalaryModel
    {
        public string StaffId { get; set; } = "";
        public string SeqStaffId { get; set; } = "";
        public string EmployeeID { get; set; } = "";
        public string StaffName { get; set; } = "";
        public double NumDays { get; set; }
        public double SalaryDays { get; set; }
        /// <summary>Days of leave taken, of them paid, and loss-of-pay days.</summary>
        public double LeaveDays { get; set; }
        public double PaidLeave { get; set; }
        public double LOP { get; set; }
        public double BS { get; set; }
        public double GrossSal { get; set; }
        public double OTAmount { get; set; }
        public double OtherAllowance { get; set; }
        public double PF { get; set; }
        public double ESI { get; set; }
        public double TDS { get; set; }
        public double WLF { get; set; }
        public double INS { get; set; }
        public double PRO { get; set; }
        public double Deduct { get; set; }
        public double TotalDeduct { get; set; }
        public double NetSal { get; set; }
        public List<PayrollEarningLineModel> EarningLines { get; set; } = new();
        public List<PayrollEarningLineModel> DeductionLines { get; set; } = new();
        /// <summary>Post an expense for this salary (chosen) and whether one may be posted.</summary>
        [JsonIgnore] public bool IsSelectExpence { get; set; }
        [JsonIgnore] public bool IsEnableExp { get; set; } = true;
    }
}
