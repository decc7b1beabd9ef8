namespace ZendeRix.cs
{
    /// <summary>
    /// Fills the batch and variant stock tables the stock recount reads (cs/PelbeVanItemHelper):
    /// every item gets a row (its uid only) where it has none yet, so a recount finds a row for
    /// each item.
    /// </summary>
    public static class PelbeVanDbInsert
    {
        /// <summary>Rows for the variant stock table; <paramref name="replace"/> drops its rows first.</summary>
        public static Task ItemVariantFillAsync(bool replace, CancellationToken cancellationToken = default)
            => FillAsync(DbTables.STOCK_VARIANT, replace, cancellationToken);

        /// <summary>Rows for the batch stock table; <paramref name="replace"/> drops its rows first.</summary>
        public static Task ItemBatchFillAsync(bool replace, CancellationToken cancellationToken = default)
            => FillAsync(DbTables.STOCK_BATCH, replace, cancellationToken);

        private static async Task FillAsync(string table, bool replace, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (replace)
                await PelbeVanDb.Dbcon.ExecuteNonQueryAsync($"DELETE FROM `{table}`;");

            cancellationToken.ThrowIfCancellationRequested();
            await PelbeVanDb.Dbcon.ExecuteNonQueryAsync(
                $"INSERT INTO `{table}` (`uid`) SELECT i.`UID` FROM `{DbTables.ITEM}` i " +
                $"WHERE NOT EXISTS (SELECT 1 FROM `{table}` t WHERE t.`uid` = i.`UID`);");
        }
    }
}
