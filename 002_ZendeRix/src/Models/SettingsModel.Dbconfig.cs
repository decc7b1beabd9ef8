namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>A database connection entry of the settings file (MSet.MainDb, Cen, Sync).</summary>
        public class Dbconfig
        {
        }
    }
}
