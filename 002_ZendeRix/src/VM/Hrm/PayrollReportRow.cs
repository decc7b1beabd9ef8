using System;

namespace ZendeRix.VM.Hrm
{
    /// <summary>One saved payroll run in the payroll report, read from its moredetails row.</summary>
    public class PayrollReportRow
    {
        /// <summary>Id of the moredetails row holding the run.</summary>
        public int MoredetailsId { get; set; }
        public string PayrollRefNo { get; set; } = "";
        /// <summary>"March 2024", or "—" when the run has no month and year.</summary>
        public string PeriodLabel { get; set; } = "";
        public string StatusText { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int StaffCount { get; set; }
        public double TotalGross { get; set; }
        public double TotalOT { get; set; }
        public double TotalOtherAllowance { get; set; }
        public double TotalNet { get; set; }
        public double TotalPf { get; set; }
        public double TotalEsi { get; set; }
        /// <summary>Journal voucher the run posted; deleted with the run.</summary>
        public string JournalId { get; set; } = "";
        /// <summary>Expense entry the run posted; deleted with the run.</summary>
        public string ExpenceId { get; set; } = "";
        public bool IsRunDisabled { get; set; }
    }
}
