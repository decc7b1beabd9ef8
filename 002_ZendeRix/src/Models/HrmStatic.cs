namespace ZendeRix.Models
{
    public static partial class HrmStatic
    {        
        /// <summary>
        /// One process-wide instance; assigning a new one replaces it for every reader.
        /// </summary>
        public static StaffLoginListModel _staffLoginList { get; set; } = new();

        /// <summary>
        /// The payroll run the payroll wizard (001 ViewModel/HRM/vmPayroll) works on; one
        /// process-wide instance, so a half-done run survives leaving and reopening the screen.
        /// </summary>
        public static VM.Hrm.PayrollVM _payrollTemp { get; set; } = new();
    }
}
