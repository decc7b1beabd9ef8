using Newtonsoft.Json;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>
    /// Pushes one local item to the WooCommerce store (cs/PelbeVanOnlineItemHelper.SyncOnlineItems):
    /// its name, sku, taxed price, stock and description, published.
    /// </summary>
    public class WooMethods
    {
        /// <summary>
        /// Sends item <paramref name="uid"/>: with "Update" and a stored product id the product is
        /// changed, otherwise it is added. Gives the product id (-1 on failure), whether it worked,
        /// the item's variation id, the store's reply and the parent product id (empty: the item
        /// goes as a simple product). WooCommerce takes pictures by URL, so a local picture is not
        /// sent.
        /// </summary>
        public (int, bool, string, string, string) wooSync(string uid, string updatestatus, object? picture)
            => Task.Run(() => WooSyncAsync(uid, updatestatus)).GetAwaiter().GetResult();

        private static async Task<(int, bool, string, string, string)> WooSyncAsync(string uid, string updatestatus)
        {
            var settings = SettingsModel._PelbevanSet.ecom.woocom;
            var item = new ItemsModel.ItemsMain();
            if (string.IsNullOrEmpty(settings.WooServer) || !await item.FromDB(uid, false))
                return (-1, false, "", "", "");

            string storedId = item.moredetails?.ecom?.Woo?.id ?? "";
            string variantId = item.moredetails?.ecom?.Woo?.variantId ?? "";
            var product = new Product
            {
                name = item.Name,
                sku = item.UID,
                type = "simple",
                status = "publish",
                description = item.Description,
                regular_price = (decimal)Math.Round(ZendeRixHelper.TaxCalc(item.SellingPrice, item.VAT), 2),
                manage_stock = true,
                stock_quantity = (int)Math.Floor(await PelbeVanItemHelper.GetCurrentStock(item.uidx)),
            };

            try
            {
                var products = new WCObject(new RestAPI(settings.WooServer, settings.Wookey, settings.Woosecret)).Product;
                bool update = string.Equals(updatestatus, "Update", StringComparison.OrdinalIgnoreCase) && ZendeRixHelper.ConvertToInt(storedId) > 0;
                Product saved = update
                    ? await products.Update((ulong)ZendeRixHelper.ConvertToInt(storedId), product)
                    : await products.Add(product);
                int id = saved?.id is ulong newId ? (int)newId : -1;
                return (id, id > 0, variantId, JsonConvert.SerializeObject(saved), "");
            }
            catch (Exception ex)
            {
                return (-1, false, variantId, ex.Message, "");
            }
        }
    }
}
