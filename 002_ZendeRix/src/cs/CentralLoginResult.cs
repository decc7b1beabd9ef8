using ZendeRix;
using ZendeRix.Models.CentralDashboard;
using System.Collections.Generic;

namespace ZendeRix.cs
{
    /// <summary>
    /// DTO returned by <see cref="PelbeVanCentralLoginHelper.TryLoginAsync"/>.
    /// </summary>
    public sealed class CentralLoginResult
    {
        /// <summary>Credentials accepted.</summary>
        public bool Success { get; init; }

        /// <summary>
        /// The <c>sincamob</c> table exists in the connected database — i.e.
        /// this really is a central master. If false, treat the rest of the
        /// flow (Success, Branches) as meaningless.
        /// </summary>
        public bool CentralTableExists { get; init; }

        public int  SincamobId { get; init; }
        public string Name     { get; init; } = "";
        public bool IsAdmin    { get; init; }

        /// <summary>
        /// Branches the user can reach.
        /// </summary>
        public List<CentralBranchInfo> Branches { get; init; } = new();

        /// <summary>
        /// Diagnostic string when Success == false (“Not a central DB”,
        /// “Password mismatch”, “User not found”, “Missing credentials”).
        /// </summary>
        public string Reason { get; init; } = "";
    }
}
