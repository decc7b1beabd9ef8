namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>WooCommerce sync settings kept in the settings file (MSet.Woo).</summary>
        public class WooSettings
        {
        }
    }
}
