using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// One row of the account group statement: the trial balance summed per main head, main group,
    /// sub group or account (LargeQueryModel.ArrangeGroupStatement fills it).
    /// </summary>
    public class GroupStatement
    {
        public string MainHead { get; set; } = "";
        public string MainGroup { get; set; } = "";
        public string MainSubGroup { get; set; } = "";
        public string AccName { get; set; } = "";
        public double Openingbal { get; set; }
        public double Debit { get; set; }
        public double Credit { get; set; }
        /// <summary>Opening plus debit less credit, as TBSingle.balance.</summary>
        [JsonIgnore] public double ClosingBalance => Openingbal + Debit - Credit;
    }
}
