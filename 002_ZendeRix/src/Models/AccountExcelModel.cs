/*
 * Holds one row of particulars text and an optional amount, with the particulars defaulting to
 * empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public class AccountExcelModel
    {
        public string Particulars { get; set; } = string.Empty;
        public double? Amount { get; set; }
    }
}
