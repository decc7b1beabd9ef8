using Newtonsoft.Json;

namespace ZendeRix.Models.CentralDashboard
{
    /// <summary>
    /// One branch database a central user can reach: the `sincamob` row (joined through
    /// `sincamob_access`) with the host/port parsed out of its dbconfig. Kept in
    /// PelbeVanVersionFileData.CentralBranches and read by the central dashboard.
    /// </summary>
    public class CentralBranchInfo
    {
        public int sincamob_id { get; set; }
        public string Name { get; set; } = "";
        /// <summary>The name the access row gives the branch ("" = use Name).</summary>
        public string label { get; set; } = "";
        public string access_level { get; set; } = "login";
        public string database { get; set; } = "";
        public string host { get; set; } = "";
        public string port { get; set; } = "";
        public string username { get; set; } = "";
        public string password { get; set; } = "";
        public string branch_id { get; set; } = "";
        public string country { get; set; } = "";
        public DateTime? last_used { get; set; }

        /// <summary>Credentials the user chose to remember for this branch.</summary>
        public string? remembered_username { get; set; }
        public string? remembered_password { get; set; }

        /// <summary>The label where one is set, else the branch name.</summary>
        [JsonIgnore]
        public string DisplayName => string.IsNullOrWhiteSpace(label) ? Name : label;
    }
}
