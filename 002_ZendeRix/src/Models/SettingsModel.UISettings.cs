namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>Display settings kept in the settings file (MSet.UI).</summary>
        public class UISettings
        {
        }
    }
}
