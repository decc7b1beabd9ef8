/*
 * Holds one shared CentralSyncModel, created when the class is first used.
 */
namespace ZendeRix.Models
{
    public static class CentralSyncStatic
    {
        public static CentralSyncModel _centralSync { get; set; } = new CentralSyncModel();
    }
}
