/*
 * Holds one staff task entry, set only at creation: id, staff, customer, task text and its task
 * report.
 */
namespace ZendeRix.Models
{
    public sealed class StaffWorkflowModel
    {
        public string id { get; init; }
        public vmTaskReport moredetails { get; init; }
        public string staff { get; init; }
        public string task_Customer { get; init; }
        public string task { get; init; }
    }
}
