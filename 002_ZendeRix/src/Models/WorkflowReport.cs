/*
 * Holds one workflow report row with a numeric serial and string fields, one staff workflow log
 * entry, and a holder for a single update id.
 */
using System;

namespace ZendeRix.Models
{
    public class WorkflowReport
    {
        public int SLNO { get; set; } = 0;
        public string DATE { get; set; } = "";
        public string CUSTOMER_NAME { get; set; } = "";
        public string SHOP_NAME { get; set; } = "";
        public string TASK { get; set; } = "";
        public string STAFF_NAME { get; set; } = "";
        public string STATUS { get; set; } = "";
    }
    
    public class StaffWorkflowLog
    {
        /// <summary>
        /// The timestamp is kept as a string, so any formatting or parsing happens wherever it is
        /// set or read.
        /// </summary>
        public string AtUtc { get; set; } = "";
        public string Action { get; set; } = "";
        public string ByUserId { get; set; } = "";
        public string ByName { get; set; } = "";
        public string Note { get; set; } = "";
    }

    public class WorkFlowUpdates
    {
        public string id { get; set; } = "";
    }
}
