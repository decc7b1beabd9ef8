namespace ZendeRix.Models.Sealed
{
    /// <summary>Row shapes of the lead queries (the `leads` table and its status history).</summary>
    public static class CrmClasses
    {
        /// <summary>A lead's contact and people, as the lead list and the mobile check read them.</summary>
        public class LeadBasicInfoModel
        {
            public string Id { get; set; } = "";
            public string Mobile { get; set; } = "";
            public string Email { get; set; } = "";
            public string FullName { get; set; } = "";
            public string CompanyName { get; set; } = "";
            public string Address { get; set; } = "";
            public string SalesAgent { get; set; } = "";
            public string LeadingStaff { get; set; } = "";
            public string AssignedTo { get; set; } = "";
            public string CreatedBy { get; set; } = "";
        }

        /// <summary>One entry of a lead's status history: when, and the status name (id).</summary>
        public class LeadsStatus
        {
            public string id { get; set; } = "";
            public string date { get; set; } = "";
            public string time { get; set; } = "";
        }

        /// <summary>A lead read for editing: its row id, source and details.</summary>
        public class LeadsEditResult
        {
            public int idd { get; set; }
            public string Source { get; set; } = "";
            public LeadsModel moredetails { get; set; } = new LeadsModel();
        }

        /// <summary>A lead status (pelbevan_pref 'LeadStatus' row): its id and name.</summary>
        public class LeadStatusResult
        {
            public int id { get; set; }
            public string statusAdd { get; set; } = "";
        }

        /// <summary>A lead found by its mobile number.</summary>
        public class LeadMobileResult
        {
            public string Mobile { get; set; } = "";
            public string FullName { get; set; } = "";
            public string Address { get; set; } = "";
            public string CompanyName { get; set; } = "";
            public string Source { get; set; } = "";
            public string SalesAgent { get; set; } = "";
        }
    }
}
