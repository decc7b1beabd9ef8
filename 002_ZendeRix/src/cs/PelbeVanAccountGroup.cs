namespace ZendeRix.cs
{
    /// <summary>
    /// Account group ids the transport books post "issued from own stock" ledgers under: the same
    /// group (16) and sub-group (170) PelbeVanTransportFuel uses for its own-stock issue ledger.
    /// </summary>
    public static class PelbeVanAccountGroup
    {
        /// <summary>Main group of the own-stock issue ledgers.</summary>
        public const int StocksInHand = 16;

        /// <summary>Sub-group of the own-stock issue ledgers.</summary>
        public const int DirectExpenses = 170;
    }
}
