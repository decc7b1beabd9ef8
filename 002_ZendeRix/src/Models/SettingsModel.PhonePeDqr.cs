namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>PhonePe dynamic QR: switched on as a sale QR provider.</summary>
        public class PhonePeDqr
        {
            public bool enable { get; set; }
        }
    }
}
