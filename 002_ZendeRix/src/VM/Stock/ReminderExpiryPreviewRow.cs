/*
 * Plain data row pairing an item name with an expiry date and a day count.
 */
namespace ZendeRix.VM.Stock
{
    public class ReminderExpiryPreviewRow
    {
        public string ItemName { get; set; } = string.Empty;
        public DateTime ExpiryDate { get; set; }
        public int DaysToExpire { get; set; }
    }
}
