namespace ZendeRix.Models
{
    /// <summary>One bill in a report list (a sales agent's bills: number, date, running number, points and bill total).</summary>
    public class InvoiceReportModel
    {
        public int Slno { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime InvoiceDate { get; set; }
        public double BillerPoint { get; set; }
        public double TotalWithFreight { get; set; }

        public InvoiceReportModel ShallowCopy() => (InvoiceReportModel)MemberwiseClone();
    }
}
