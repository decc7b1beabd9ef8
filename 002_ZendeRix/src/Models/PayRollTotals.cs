namespace ZendeRix.Models
{
    /// <summary>
    /// The totals of a payroll run: gross (TGS), overtime (TOT), other allowances (TOA), net
    /// (TNS), and the deductions PF (TPF), ESI (TESI), TDS (TTDS), welfare fund (TWF),
    /// professional tax (TPT) and insurance (TIF).
    /// </summary>
    public class PayRollTotals
    {
        public double TGS { get; set; }
        public double TOT { get; set; }
        public double TOA { get; set; }
        public double TNS { get; set; }
        public double TPF { get; set; }
        public double TESI { get; set; }
        public double TTDS { get; set; }
        public double TWF { get; set; }
        public double TPT { get; set; }
        public double TIF { get; set; }

        public PayRollTotals ShallowCopy() => (PayRollTotals)MemberwiseClone();
    }
}
