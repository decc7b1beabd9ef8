namespace ZendeRix.Models
{
    /// <summary>
    /// A lead in the CRM lead list and search: the staff ids searches compare against, and
    /// their display names.
    /// </summary>
    public class LeadsSearchModel
    {
        public string Id { get; set; } = "";
        public string FullName { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string Address { get; set; } = "";
        public string Mobile { get; set; } = "";
        public string SalesAgentId { get; set; } = "";
        public string SalesAgent { get; set; } = "";
        public string LeadingStaffId { get; set; } = "";
        public string LeadingStaff { get; set; } = "";
        public string AssignedToId { get; set; } = "";
        public string AssignedTo { get; set; } = "";
        public string CreatedBy { get; set; } = "";

        public override string ToString() => FullName ?? "";

        public LeadsSearchModel ShallowCopy() => (LeadsSearchModel)MemberwiseClone();
    }
}
