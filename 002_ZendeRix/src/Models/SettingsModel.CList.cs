using System.Collections.Generic;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>settings/RawSqlFix.json: a list of raw SQL batches run on a fresh database.</summary>
        public class CList
        {
            public List<CNode> Data { get; set; } = new List<CNode>();
        }

        /// <summary>One entry of CList: Value is one SQL batch.</summary>
        public class CNode
        {
            public string Value { get; set; } = "";
        }
    }
}
