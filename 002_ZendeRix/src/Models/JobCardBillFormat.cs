namespace ZendeRix.Models
{
    /// <summary>A print format (bill template name) a job card type offers for one kind of bill.</summary>
    public class JobCardBillFormat
    {
        public string Name { get; set; } = "";

        public override string ToString() => Name ?? "";
    }
}
