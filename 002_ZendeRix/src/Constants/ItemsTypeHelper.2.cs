namespace ZendeRix.Constants
{
    /// <summary>
    /// Constants and helper methods for ItemsType enum values
    /// </summary>
    public static class ItemsTypeHelper
    {
        /// <summary>
        /// Checks if an item type is any kind of service (regular service or outside service)
        /// </summary>
        /// <param name="type">The ItemsType to check</param>
        /// <returns>True if the type is either 'service' or 'OutsideService'</returns>
        public static bool IsServiceType(ItemsType type)
        {
            // Only these two kinds count as services. Rental, Subscription and all other kinds
            // return false.
            return type == ItemsType.service || type == ItemsType.OutsideService;
        }

        /// <summary>
        /// Checks if an item type is specifically a regular service
        /// </summary>
        /// <param name="type">The ItemsType to check</param>
        /// <returns>True if the type is 'service'</returns>
        public static bool IsRegularService(ItemsType type)
        {
            // This is an exact match, so OutsideService returns false here.
            return type == ItemsType.service;
        }

        /// <summary>
        /// Checks if an item type is specifically an outside service
        /// </summary>
        /// <param name="type">The ItemsType to check</param>
        /// <returns>True if the type is 'OutsideService'</returns>
        public static bool IsOutsideService(ItemsType type)
        {
            return type == ItemsType.OutsideService;
        }

        /// <summary>
        /// Gets the print display name for an ItemsType
        /// </summary>
        /// <param name="type">The ItemsType to convert</param>
        /// <returns>The uppercase print name</returns>
        public static string GetPrintDisplayName(ItemsType type)
        {
            // Known kinds get fixed labels with spaces between words. Any other value falls back
            // to its enum name, upper-cased with the invariant culture so the current culture
            // doesn't change it. An undefined numeric value prints as its digits, e.g. 42 gives
            // "42".
            return type switch
            {
                ItemsType.goods => "GOODS",
                ItemsType.service => "SERVICE",
                ItemsType.OutsideService => "OUTSIDE SERVICE",
                ItemsType.Rental => "RENTAL",
                ItemsType.SpareParts => "SPARE PARTS",
                ItemsType.Packing => "PACKING",
                ItemsType.package => "PACKAGE",
                ItemsType.Subscription => "SUBSCRIPTION",
                ItemsType.production => "PRODUCTION",
                ItemsType.OnDemandProduct => "ON DEMAND PRODUCT",
                _ => type.ToString().ToUpperInvariant()
            };
        }
    }
}
