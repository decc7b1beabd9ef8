namespace ZendeRix.Models
{
    /// <summary>A WhatsApp number the day's counter summary is sent to, and whose it is.</summary>
    public class WhatsAppNosCounter
    {
        public string Name { get; set; } = "";
        public string WhatsAppNos { get; set; } = "";
        public WhatsAppNosCounter ShallowCopy() => (WhatsAppNosCounter)MemberwiseClone();
    }
}
