namespace ZendeRix.Models
{
    /// <summary>
    /// One employee's leave over a financial year (April to March): earned leave taken (El) and
    /// loss-of-pay days (Lop) per month against the paid leave allowed. The grid shows every
    /// property as a column.
    /// </summary>
    public class LeaveStatementModel
    {
        public int SlNo { get; set; }
        public string StaffName { get; set; } = "";
        public string JoiningDate { get; set; } = "";
        public string Designation { get; set; } = "";
        public double TotalPaidLeaveAllowed { get; set; }

        public double AprEl { get; set; }
        public double MayEl { get; set; }
        public double JunEl { get; set; }
        public double JulEl { get; set; }
        public double AugEl { get; set; }
        public double SepEl { get; set; }
        public double OctEl { get; set; }
        public double NovEl { get; set; }
        public double DecEl { get; set; }
        public double JanEl { get; set; }
        public double FebEl { get; set; }
        public double MarEl { get; set; }

        public double AprLop { get; set; }
        public double MayLop { get; set; }
        public double JunLop { get; set; }
        public double JulLop { get; set; }
        public double AugLop { get; set; }
        public double SepLop { get; set; }
        public double OctLop { get; set; }
        public double NovLop { get; set; }
        public double DecLop { get; set; }
        public double JanLop { get; set; }
        public double FebLop { get; set; }
        public double MarLop { get; set; }

        public double TotalEl { get; set; }
        public double TotalLop { get; set; }
        /// <summary>Paid leave still allowed: the allowance less the earned leave taken.</summary>
        public double BalanceLeave { get; set; }

        /// <summary>Recomputes the year totals and the balance from the monthly figures.</summary>
        public void UpdateTotals()
        {
            TotalEl = AprEl + MayEl + JunEl + JulEl + AugEl + SepEl + OctEl + NovEl + DecEl + JanEl + FebEl + MarEl;
            TotalLop = AprLop + MayLop + JunLop + JulLop + AugLop + SepLop + OctLop + NovLop + DecLop + JanLop + FebLop + MarLop;
            BalanceLeave = TotalPaidLeaveAllowed - TotalEl;
        }
    }
}
