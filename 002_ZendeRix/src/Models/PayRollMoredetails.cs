using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// One payroll run as stored in `moredetails`.`MoreDetails` (mode and Table 'PayRoll'): its
    /// reference (the row's RefNo), period and wage type, the salary of every staff member paid,
    /// the run's totals, and the journal and expense entries it posted.
    /// </summary>
    public class PayRollMoredetails
    {
        /// <summary>The run's reference number (the `moredetails`.`RefNo` column).</summary>
        public string PayrollRefNo { get; set; } = "";
        /// <summary>The month name of the period ("March") and its year.</summary>
        public string Month { get; set; } = "";
        public int Year { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>The days of the period the run pays for.</summary>
        public double NumDays { get; set; }
        /// <summary>"Monthly", "Daily", "Hourly" ... ; blank on older runs (inferred from the period's length).</summary>
        public string WageType { get; set; } = "";
        /// <summary>A disabled run no longer counts (leave statements, overlap checks).</summary>
        public bool IsRunDisabled { get; set; }
        /// <summary>The journal voucher and the expense entry the run posted ("" when none).</summary>
        public string JournalId { get; set; } = "";
        public string ExpenceId { get; set; } = "";
        public ObservableCollection<PayRollStaffSalaryModel> payrollSlaryStaff { get; set; } = new();
        /// <summary>The run's totals.</summary>
        public PayRollTotals Payx { get; set; } = new();
    }
}
