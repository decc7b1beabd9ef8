namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// Customers moved into one group and not saved yet, shown before the group changes are saved.
    /// </summary>
    public class PendingGroupSave
    {
        /// <summary>The group id; empty for customers taken out of every group.</summary>
        public string GroupId { get; set; } = "";
        public string GroupName { get; set; } = "";
        public int Count { get; set; }
    }
}
