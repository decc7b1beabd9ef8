namespace ZendeRix.Models
{
    /// <summary>
    /// One row of `centralsyncactivity`: a change another branch sent through central sync (its
    /// sync id on the central service, the sending branch, the table and central id it is for,
    /// INSERT/UPDATE/DELETE, the data as JSON) and what this branch did with it (pending, accept,
    /// reject). Also the element of the central service's "syncdata" reply.
    /// </summary>
    public class CentralSyncActivityLogs
    {
        public int id { get; set; }
        public int sync_id { get; set; }
        public string sincamob_id { get; set; } = "";
        public string sincamob_name { get; set; } = "";
        public string sincamob_branch_id { get; set; } = "";
        public string central_sync_id { get; set; } = "";
        public string central_table { get; set; } = "";
        public string sync_mode { get; set; } = "";
        public string sync_data { get; set; } = "{}";
        public DateTime sync_time { get; set; }
        public string status { get; set; } = "";

        public CentralSyncActivityLogs ShallowCopy() => (CentralSyncActivityLogs)MemberwiseClone();
    }
}
