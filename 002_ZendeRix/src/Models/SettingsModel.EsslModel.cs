namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>One ESSL biometric device entry (MSet.essl); an enabled entry turns ESSL on.</summary>
        public class EsslModel
        {
            public bool enable { get; set; }
        }
    }
}
