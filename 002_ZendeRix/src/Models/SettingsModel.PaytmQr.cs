namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>Paytm QR: switched on as a sale QR provider.</summary>
        public class PaytmQr
        {
            public bool enable { get; set; }
        }
    }
}
