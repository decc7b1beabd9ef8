namespace ZendeRix.Helper
{
    /// <summary>
    /// Brings a stock location id to the form LocationTreeNode.StockLocationId has ("LC_12" for
    /// location 12, "" for Main Stock), however it was stored: a bare number, a doubled prefix
    /// ("LC_LC_12", as older rows carry it), another case of the prefix, or spaces around it.
    /// </summary>
    public static class StockLocationIdConverter
    {
        public const string Prefix = "LC_";

        public static string Normalise(string? locationId)
        {
            string id = (locationId ?? "").Trim();
            while (id.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                id = id.Substring(Prefix.Length).Trim();
            // Main Stock has no row of its own: an empty id, 0 or a bare prefix all mean it.
            if (id.Length == 0 || id == "0") return "";
            return Prefix + id;
        }
    }
}
