namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>Header and mode of the customer/supplier statement being printed.</summary>
        public class CusReport
        {
            public string HeadT { get; set; } = "";
            public string HeadT1 { get; set; } = "";
            public string MoreT { get; set; } = "";
            public string uid { get; set; } = "";
            public bool Gv { get; set; }
        }
    }
}
