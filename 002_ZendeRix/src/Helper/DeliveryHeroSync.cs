using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Helper
{
    /// <summary>
    /// The items of one Delivery Hero brand: which item a platform order line is (its linked SKU,
    /// then our barcodes), linking a line's SKU to an item, and sending the switched-on items'
    /// prices (and availability) to the brand's catalog. The item's card for the brand is its
    /// moredetails.ecom.HungerStation / Talabat entry.
    /// </summary>
    public sealed class DeliveryHeroSync
    {
        private readonly DeliveryHeroPlatform _platform;
        private readonly Func<ItemsMain, EcomItem?> _card;

        internal DeliveryHeroSync(DeliveryHeroPlatform platform, Func<ItemsMain, EcomItem?> card)
        {
            _platform = platform;
            _card = card;
        }

        /// <summary>The item's card for this brand (null when the item has no online-store details).</summary>
        public EcomItem? Card(ItemsMain item) => item == null ? null : _card(item);

        /// <summary>Switched on for this brand and not a disabled item.</summary>
        public bool IsListed(ItemsMain item)
            => item != null && item.v != "dis" && Card(item)?.Allow == true;

        /// <summary>The item a platform line is, or null when nothing matches.</summary>
        public PlatformBilling.ItemMatch? FindForLine(DhOrderItem line)
            => line == null ? null : PlatformBilling.FindItem(_card, line.Sku ?? "", line.Barcode ?? new List<string>(), line.Quantity);

        /// <summary>Links the line's SKU to the item (other items lose it). (true, "") once saved, else the reason.</summary>
        public async Task<(bool Ok, string Message)> LinkLineAsync(ItemsMain item, DhOrderItem line)
        {
            if (item == null) return (false, "No item was chosen.");
            if (line == null || string.IsNullOrWhiteSpace(line.Sku))
                return (false, "This " + _platform.Name + " line has no SKU to link.");
            string error = await PlatformBilling.LinkSkuAsync(_card, item, line.Sku, _platform.Name);
            return (error.Length == 0, error);
        }

        /// <summary>
        /// Sends the listed items' selling prices to the brand's catalog; with stock, an item whose stock
        /// is at or below its card's minimum quantity (the sales buffer) goes unavailable there. The data
        /// is the number of products sent.
        /// </summary>
        public async Task<DhApiResult<int>> PushItemsAsync(IEnumerable<ItemsMain> items, bool withStock)
        {
            var listed = (items ?? Enumerable.Empty<ItemsMain>()).Where(IsListed).ToList();
            if (listed.Count == 0) return DhApiResult<int>.Fail("No item is switched on for " + _platform.Name + ".");

            var products = new List<DhCatalogProduct>(listed.Count);
            foreach (var item in listed)
            {
                var card = Card(item)!;
                string sku = !string.IsNullOrWhiteSpace(card.Sku) ? card.Sku.Trim() : (item.code ?? "").Trim();
                if (sku.Length == 0) continue;
                double price = card.Price > 0 ? card.Price : item.SellingPriceWtax;
                bool active = true;
                if (withStock)
                    active = await PelbeVanItemHelper.GetCurrentStock(item.uidx) > card.minqty;
                products.Add(new DhCatalogProduct
                {
                    Sku = sku,
                    Name = string.IsNullOrWhiteSpace(card.name) || card.name == _platform.Name ? item.Name : card.name,
                    Description = string.IsNullOrWhiteSpace(card.Desc) ? "" : card.Desc,
                    Price = (decimal)Math.Round(price, 2),
                    Active = active,
                    ImageUrl = string.IsNullOrWhiteSpace(card.ImageUrl) ? null : card.ImageUrl
                });
            }
            if (products.Count == 0) return DhApiResult<int>.Fail("None of the items has a SKU for " + _platform.Name + ".");

            var result = await _platform.Api.UpdateCatalogAsync(products);
            return result.IsSuccess
                ? DhApiResult<int>.Ok(products.Count, result.StatusCode)
                : DhApiResult<int>.Fail(result.Message, result.StatusCode);
        }

        /// <summary>True when the brand pushes stock by itself: configured, with Auto Push and Send Stock on.</summary>
        private bool AutoPushesStock
            => _platform.Settings.AutoPush && _platform.Settings.SendStock && _platform.Api.ConfigError() == null;

        /// <summary>
        /// After a stock reload: every brand that pushes stock by itself gets all its listed items again.
        /// Fire-and-forget; a failing brand is only logged.
        /// </summary>
        public static async void PushAllListedStockAsync()
        {
            foreach (var p in DeliveryHeroPlatform.All)
            {
                try
                {
                    if (!p.Sync.AutoPushesStock) continue;
                    var items = ItemsModel._itemList?.ItemList?.Where(p.Sync.IsListed).ToList() ?? new List<ItemsMain>();
                    if (items.Count == 0) continue;
                    var r = await p.Sync.PushItemsAsync(items, true);
                    if (!r.IsSuccess) MessageBox2.GetService().Debug(r.Message, p.Name + " stock push");
                }
                catch (Exception ex)
                {
                    MessageBox2._currentService?.Debug(ex.Message, p.Name + " stock push");
                }
            }
        }

        /// <summary>After a sale or stock change: the changed items (by UID) go to every brand that pushes stock by itself.</summary>
        public static async Task PushStockChangesAllAsync(List<string> uids)
        {
            if (uids == null || uids.Count == 0) return;
            var wanted = new HashSet<string>(uids.Where(u => !string.IsNullOrWhiteSpace(u)), StringComparer.OrdinalIgnoreCase);
            foreach (var p in DeliveryHeroPlatform.All)
            {
                try
                {
                    if (!p.Sync.AutoPushesStock) continue;
                    var items = ItemsModel._itemList?.ItemList?
                        .Where(i => i != null && wanted.Contains(i.uidx ?? "") && p.Sync.IsListed(i)).ToList() ?? new List<ItemsMain>();
                    if (items.Count == 0) continue;
                    var r = await p.Sync.PushItemsAsync(items, true);
                    if (!r.IsSuccess) MessageBox2.GetService().Debug(r.Message, p.Name + " stock push");
                }
                catch (Exception ex)
                {
                    MessageBox2._currentService?.Debug(ex.Message, p.Name + " stock push");
                }
            }
        }
    }
}
