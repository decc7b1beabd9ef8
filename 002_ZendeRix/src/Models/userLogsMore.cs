namespace ZendeRix.Models
{
    /// <summary>
    /// The JSON of a `userlog` row (written by PelbeVanItemHelper.InsertUserLogs): the record id,
    /// amount, type, table, activity, whether it was an edit, and optional master/other links.
    /// </summary>
    public class userLogsMore
    {
        public string id { get; set; } = "";
        public double amt { get; set; }
        public string mode { get; set; } = "";
        public string tbl { get; set; } = "";
        public string activity { get; set; } = "";
        public bool isEdited { get; set; }
        public string masterId { get; set; } = "";
        public string masterName { get; set; } = "";
        public string otherId { get; set; } = "";
        public string otherName { get; set; } = "";
    }
}
