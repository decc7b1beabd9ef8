using System.Collections.Generic;

namespace ZendeRix.Models
{
    public partial class AccTransMoreDetails
    {
        /// <summary>
        /// The documents attached to the voucher/expense: stored file names in the expense
        /// attachments folder (LanFileServer finds the full path again when one is opened).
        /// </summary>
        public List<string> Attachments { get; set; } = new();
    }
}
