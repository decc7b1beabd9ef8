/*
 * Pairs a display Name with a branch_id string.
 */
namespace ZendeRix.Models
{
    public class CentralSyncBranches
    {
        public string Name { get; set; }
        public string branch_id { get; set; }
    }
}
