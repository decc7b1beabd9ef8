namespace ZendeRix.Models
{
    public partial class FinancierList
    {
        /// <summary>The financier being typed in the add window (001 Accounts/financieradd binds its name box to it).</summary>
        public financierModel temp { get; set; } = new();
    }
}
