/*
 * Plain data row for an item's expiry date and its days left.
 */
using System;

namespace ZendeRix.VM.Stock;

public class ReminderExpiryPreviewRow
{
    public string ItemName { get; set; } = string.Empty;
    public DateTime ExpiryDate { get; set; }
    public int DaysToExpire { get; set; }
}
