namespace ZendeRix.Models
{
    /// <summary>One line of the cost centre statement: the entry, its account, cost centre and amounts.</summary>
    public class CostCentresSingle
    {
        public DateTime? CostDate { get; set; }
        public string Reference { get; set; } = "";
        public string Idd { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string Narration { get; set; } = "";
        public string CostId { get; set; } = "";
        public string CostName { get; set; } = "";
        public string Details { get; set; } = "";
        public double Debit { get; set; }
        public double Credit { get; set; }
        public double Balance { get; set; }

        public CostCentresSingle ShallowCopy() => (CostCentresSingle)MemberwiseClone();
    }

    /// <summary>A cost centre statement line as read from the database, before conversion.</summary>
    public class CostcenterDataFlow
    {
        public DateTime? Dateff { get; set; }
        public string Reference { get; set; } = "";
        public string idd { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string Narration { get; set; } = "";
        public string costid { get; set; } = "";
        public string Details { get; set; } = "";
        public string Debit { get; set; } = "";
        public double? Credit { get; set; }
        public double? Balance { get; set; }
    }
}
