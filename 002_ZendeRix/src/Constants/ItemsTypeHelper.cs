/*
 * Classifies ItemsType values into service and stock groups and maps each to an uppercase label
 * for printing. The checks are independent and keep no state, and IsServiceType is true exactly
 * when IsRegularService or IsOutsideService is.
 */
namespace ZendeRix.Constants
{
    public static class ItemsTypeHelper
    {
        public static bool IsServiceType(ItemsType type)
        {
            return type == ItemsType.service || type == ItemsType.OutsideService;
        }

        public static bool IsRegularService(ItemsType type)
        {
            return type == ItemsType.service;
        }

        public static bool IsOutsideService(ItemsType type)
        {
            return type == ItemsType.OutsideService;
        }

        /// <summary>
        /// Only SpareParts and Packing return true; every other type, goods included, returns
        /// false.
        /// </summary>
        public static bool UsesSaleIngredientStock(ItemsType type)
        {
            return type is ItemsType.SpareParts or ItemsType.Packing;
        }

        public static string GetPrintDisplayName(ItemsType type)
        {
            // Values not listed fall back to the enum name uppercased with the invariant culture;
            // an undefined numeric value prints as its digits.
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
