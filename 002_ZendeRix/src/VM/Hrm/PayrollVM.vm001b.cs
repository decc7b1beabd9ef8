using ZendeRix.Models;

namespace ZendeRix.VM.Hrm
{
    public partial class PayrollVM
    {
        /// <summary>
        /// Loads the finance accounts the run's journal posts to (salary, deduction and staff
        /// accounts), so an account added while the payroll screen is open can be picked.
        /// </summary>
        public Task LoadAccounts() => AccountsModel._financeAccounts.LoadAccounts();
    }
}
