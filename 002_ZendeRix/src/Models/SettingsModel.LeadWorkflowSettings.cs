namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>Lead workflow settings kept in the settings file.</summary>
        public class LeadWorkflowSettings
        {
        }
    }
}
