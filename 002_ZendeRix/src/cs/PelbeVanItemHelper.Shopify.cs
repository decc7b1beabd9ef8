using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>The item's own Shopify inventory item id, or null when the item is not linked to Shopify.</summary>
        private static long? GetShopifyInventoryItemId(ItemsMain item)
        {
            var id = item?.moredetails?.ecom?.Shopify?.inventoryItemId;
            return id is > 0 ? id : null;
        }
    }
}
