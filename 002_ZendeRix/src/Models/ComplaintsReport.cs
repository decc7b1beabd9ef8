/*
 * Holds one row of a complaints report as eight string fields, each starting as an empty string so
 * no field is null before being set.
 */
namespace ZendeRix.Models
{
    public class ComplaintsReport
    {
        public string SLNO { get; set; } = "";
        public string DATE { get; set; } = "";
        public string CUSTOMER_NAME { get; set; } = "";
        public string SHOP_NAME { get; set; } = "";
        public string COMPLAINTS { get; set; } = "";
        public string STATUS { get; set; } = "";
        public string STAFF_NAME { get; set; } = "";
        public string REMINDER_DATE { get; set; } = "";
    }
}
