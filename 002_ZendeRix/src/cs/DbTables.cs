namespace ZendeRix.cs
{
    /// <summary>
    /// Names of the tables the stock recount works on (cs/PelbeVanItemHelper: item list, the
    /// available-stock table and its batch and variant tables).
    /// </summary>
    public static class DbTables
    {
        public const string ITEM = "items";
        public const string STOCK = "stock_available";
        public const string STOCK_BATCH = "batches";
        public const string STOCK_VARIANT = "itemvariant";
    }
}
