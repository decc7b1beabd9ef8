namespace ZendeRix.Models
{
    /// <summary>How a sales return is settled by default: to the customer's wallet, or paid back.</summary>
    public static class ReturnSettlementOptions
    {
        public const string Wallet = "Wallet";
        public const string Payback = "Payback";

        /// <summary>"Payback" in any case stays Payback; anything else, blank included, is Wallet.</summary>
        public static string Normalize(string value)
            => string.Equals(value?.Trim(), Payback, StringComparison.OrdinalIgnoreCase) ? Payback : Wallet;
    }
}
