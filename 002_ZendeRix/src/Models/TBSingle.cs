using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class LargeQueryModel
    {
        /// <summary>
        /// One line of the trial balance or of an account statement: the account, its group, the
        /// opening and the period's debit and credit, and for a statement line the document it
        /// comes from (LinkTo).
        /// </summary>
        public class TBSingle
        {
            public string AccID { get; set; } = "";
            public string Name { get; set; } = "";
            public string Address { get; set; } = "";
            public string Mob { get; set; } = "";
            public string MainHead { get; set; } = "";
            public string MainGroupID { get; set; } = "";
            public string SubGroupID { get; set; } = "";
            public string MainGroup { get; set; } = "";
            public string MainSubGroup { get; set; } = "";
            public string Costcentre { get; set; } = "";
            /// <summary>The main group and sub group ids as numbers (0 when not numeric).</summary>
            [JsonIgnore] public double gid => double.TryParse(MainGroupID, out var g) ? g : 0;
            [JsonIgnore] public double sid => double.TryParse(SubGroupID, out var g) ? g : 0;

            public double opening { get; set; }
            public double Debit { get; set; }
            public double Credit { get; set; }
            /// <summary>The line's narration / remarks.</summary>
            public string Additional { get; set; } = "";

            /// <summary>The balance after this line in an account statement.</summary>
            [JsonIgnore] public double RunningBalance { get; set; }

            /// <summary>Opening plus debit less credit: what the account stands at (a debit balance is positive).</summary>
            [JsonIgnore] public double balance => opening + Debit - Credit;

            #region Statement line
            public DateTime _date { get; set; }
            public DateTime? CreatedAt { get; set; }
            public string refNo { get; set; } = "";
            public string mode { get; set; } = "";
            public string table { get; set; } = "";
            public string LpoNo { get; set; } = "";
            public string Memo { get; set; } = "";
            public string PaymentLabel { get; set; } = "";
            public string ChequeStatus { get; set; } = "";
            /// <summary>A cheque not yet due, shown as expected rather than cleared.</summary>
            public bool IsForecastCheque { get; set; }
            /// <summary>Lines with the same key are shown as one (one document on one day).</summary>
            public string GroupingKey { get; set; } = "";
            public TBLinkTo LinkTo { get; set; }
            #endregion

            public TBSingle ShallowCopy() => (TBSingle)MemberwiseClone();
        }

        /// <summary>The document a statement line opens: its reference, mode and table.</summary>
        public class TBLinkTo
        {
            public string Ref { get; set; } = "";
            public string Mode { get; set; } = "";
            public string Table { get; set; } = "";

            public TBLinkTo ShallowCopy() => (TBLinkTo)MemberwiseClone();
        }
    }
}
