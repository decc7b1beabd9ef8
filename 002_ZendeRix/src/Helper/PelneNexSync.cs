using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.InvetoryModel;

namespace ZendeRix.Helper
{
    /// <summary>
    /// Keeps PelneNex and the shop's item list in step.
    ///
    /// A website product is matched to a shop item, and a website variant to one
    /// of the item's variant rows. Products found only on the website can be
    /// created as items. Listed items are pushed to the site as products, and
    /// their stock and prices are sent on their own.
    /// </summary>
    public static class PelneNexSync
    {
        /// <summary>
        /// True only when the Jalrarix configuration reports no error.
        /// </summary>
        public static bool Active => PelneNexHelper.ConfigError() == null;


        /// <summary>The Jalrarix variant a stock line on a website product belongs to.</summary>
        public sealed record JalrarixMatch(ItemsMain Item, ItemMoreVariant? Variant)
        {
            /// <summary>
            /// For example, "Whey (1 kg)", or just "Whey" when there is no variant or it has a
            /// blank name.
            /// </summary>
            public string Label => Variant == null || string.IsNullOrWhiteSpace(Variant.VName)
                ? Item.Name
                : $"{Item.Name} ({Variant.VName})";
        }

        /// <summary>
        /// A stored website SKU wins over the item code, and the result is trimmed. It is empty
        /// when neither is set.
        /// </summary>
        public static string SkuOf(ItemsMain item) => (item.moredetails?.ecom?.PelneNex?.Sku
            is { } stored && !string.IsNullOrWhiteSpace(stored) ? stored : item.code ?? "").Trim();

        /// <summary>
        /// Both the Allow switch and a non-empty SKU are needed, because the site keys stock and
        /// prices by SKU.
        /// </summary>
        public static bool IsListed(ItemsMain item)
            => item.moredetails?.ecom?.PelneNex?.Allow == true && SkuOf(item) is { Length: > 0 };

        /// <summary>
        /// Never true when a is blank, so two empty ids never count as the same. Otherwise the
        /// comparison trims and ignores case.
        /// </summary>
        private static bool Same(string? a, string? b)
            => !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), (b ?? "").Trim(),
        StringComparison.OrdinalIgnoreCase);


        private static bool HasJalrarixVariants(ItemsMain item)
            => item.moredetails?.VariantList?.Any(v => !string.IsNullOrWhiteSpace(v.JalrarixVariantId)) == true;


        /// <summary>
        /// The shelf that matches a website id, and the variant row the id is on
        /// when it sits on one. Two website products that share a serial belong
        /// to one item and two of its rows, so when ids are there this
        /// tells them apart where every other question gives up and picks one.
        /// </summary>
        public static JalrarixMatch? MatchWebsite(IReadOnlyList<ItemsMain> sameProduct, string? variantId)
        {
            // No candidates, no match.
            if (sameProduct.Count == 0) return null;

            if (!string.IsNullOrWhiteSpace(variantId))
            {
                foreach (var x in sameProduct)
                {
                    if (x.moredetails?.VariantList?.FirstOrDefault(v => Same(v.JalrarixVariantId, variantId))
                        is { } row)
                        return new(x, row);
                }

                // No row holds the id, so an item stamped with it as a whole is tried next.
                if (sameProduct.FirstOrDefault(x => Same(x.moredetails?.ecom?.PelneNex?.variantId, variantId))
                    is { } whole)
                    return new(whole, null);
            }

            // Without a variant id, only a single candidate is an answer, and several are never
            // guessed between.
            var only = sameProduct.Count == 1 ? sameProduct[0] : null;
            if (only == null) return null;

            // A variant id was given but matched nothing, and the one candidate already carries
            // Jalrarix ids of its own at item or row level. The line must then belong to a different
            // variant, so no match is returned rather than the whole item.
            if (!string.IsNullOrWhiteSpace(variantId)
                && (!string.IsNullOrWhiteSpace(only.moredetails?.ecom?.PelneNex?.variantId)
                    || HasJalrarixVariants(only)))
                return null;

            return new(only, null);
        }


        /// <summary>
        /// The item a website id points at, and the variant row where the
        /// variant id names one.
        /// </summary>
        public static JalrarixMatch? FindByWebsiteId(string? productId, string? variantId)
        {
            // A blank product id cannot match, because Same never matches a blank.
            if (string.IsNullOrWhiteSpace(productId)) return null;

            try
            {
                // Every item stamped with this product id, since one product can be spread over
                // several items.
                var same = ItemsModel._itemList?.ItemList?
                    .Where(x => x != null && Same(x.moredetails?.ecom?.PelneNex?.id, productId))
                    .ToList();

                return same == null ? null : MatchWebsite(same, variantId);
            }
            catch
            {
                // Any failure reading the list is reported as no match.
                return null;
            }
        }

        /// <summary>
        /// The item a SKU stands for: a listed item by its website SKU, then an
        /// item by its own code, then a variant row that carries its own serial.
        /// </summary>
        public static JalrarixMatch? FindBySku(string sku)
        {
            if (string.IsNullOrWhiteSpace(sku)) return null;

            try
            {
                var list = ItemsModel._itemList?.ItemList;
                // A listed item's website SKU is tried before any item's own code.
                var item = list?.FirstOrDefault(x => x != null && IsListed(x) && Same(SkuOf(x), sku))
                           ?? list?.FirstOrDefault(x => x != null && Same(x.code, sku));

                if (item != null) return new(item, null);

                foreach (var x in list ?? Enumerable.Empty<ItemsMain>())
                {
                    // Only rows flagged SingleCode carry a serial of their own to match against.
                    if (x?.moredetails?.VariantList?.FirstOrDefault(v => v.SingleCode && Same(v.VCode, sku))
                        is { } variant)
                        return new(x, variant);
                }

                return null;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Reads the order's lines against the site's own catalogue, so a line is
        /// resolved the way the website itself resolves it, rather than by matching
        /// names on this side. The site serves the whole catalogue in one call.
        ///
        /// Returns a dictionary the caller owns. Lines that aren't found are simply
        /// absent from it, and the caller is free to show those however it likes.
        /// </summary>
        public static async Task<Dictionary<JalrarixOrderItem, (JalrarixProduct Product, JalrarixVariant? Variant)>> ResolveFromWebsiteAsync
        (IEnumerable<JalrarixOrderItem> lines)
        {
            var found = new Dictionary<JalrarixOrderItem, (JalrarixProduct, JalrarixVariant?)>();

            var catalogue = await PelneNexHelper.ListCatalogueAsync();
            // A failed catalogue call returns an empty dictionary, so every line reads as
            // unresolved.
            if (!catalogue.IsSuccess || catalogue.Data == null) return found;

            foreach (var line in lines)
            {
                // The product id wins, and the normalised name is tried only when no id matches.
                var product = catalogue.Data.FirstOrDefault(p => Same(p.Id, line.ProductId))
                              ?? catalogue.Data.FirstOrDefault(p => Norm(p.Name) == Norm(line.Name));

                if (product == null) continue;

                var want = Norm(line.Variant);
                // Tried in order: the variant id, then a size, flavour or "size flavour" equal to
                // the line's variant name, then a product's only variant. A name of "default" is
                // skipped as meaning none.
                var variant = product.Variants.FirstOrDefault(v => Same(v.VariantId, line.VariantId))
                              ?? (want is { Length: > 0 } and not "default"
                                  ? product.Variants.FirstOrDefault(v =>
                                      Norm(v.Size) == want || Norm(v.Flavour) == want
                                      || Norm($"{v.Size} {v.Flavour}") == want)
                                  : null)
                              ?? (product.Variants.Count == 1 ? product.Variants[0] : null);

                // Only blank ids and SKU on the line are filled in, and ids the line already
                // carries are never overwritten.
                if (string.IsNullOrWhiteSpace(line.ProductId)) line.ProductId = product.Id;

                if (variant != null)
                {
                    if (string.IsNullOrWhiteSpace(line.VariantId)) line.VariantId = variant.VariantId;
                    if (string.IsNullOrWhiteSpace(line.Sku))
                        line.Sku = variant.Sku;   // lets the sale name the shelf it went off
                }

                found[line] = (product, variant);
            }

            return found;
        }


        /// <summary>The one shop variant a website variant is answered by.</summary>
        public static async Task<bool> SaveVariantLinkAsync(ItemsMain item, int vidx, string jalrarixVariantId)
        {
            var uid = PelbeVanDb.MEs(item.uidx);
            var saved = ZendeRixHelper.TryDeserialize<ItemVariant>(await PelbeVanDb.MySQLStringAsync
                ($"SELECT `moredetails` FROM `itemvariant` WHERE `mode` = 'items' AND `refno` = '{uid}' LIMIT 1"));

            // Returns false and changes nothing when the item has no saved variants or none with
            // this idx.
            if (saved == null || !saved.Variants.Any(v => v.idx == vidx)) return false;

            // One row holds exactly one website variant. Give it to this row and
            // take it off any other, so a sale is never recorded twice under one
            // website line and never lost from one.
            foreach (var v in saved.Variants)
                v.JalrarixVariantId = v.idx == vidx ? jalrarixVariantId
                                  : Same(v.JalrarixVariantId, jalrarixVariantId) ? "" : v.JalrarixVariantId;

            saved.IsInventoryAdd = false;
            var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(saved, ZendeRixHelper.JsonSettings));

            // The in-memory rows are changed only after the database write succeeds, so a failed
            // save leaves both sides as they were.
            if (!await PelbeVanDb.MySQLWorkAsync
                ($"UPDATE `itemvariant` SET `moredetails` = '{json}' WHERE `mode` = 'items' AND `refno` = '{uid}';"))
                return false;

            foreach (var v in item.moredetails?.VariantList ?? new())
                v.JalrarixVariantId = v.VIdx == vidx ? jalrarixVariantId
                                  : Same(v.JalrarixVariantId, jalrarixVariantId) ? "" : v.JalrarixVariantId;

            return true;
        }

        /// <summary>
        /// The variant row of an item whose name is one of the website's names
        /// for a variant, compared by letters and digits only. Null when no row,
        /// or more than one, answers.
        /// </summary>
        public static int? FindVariantByName(ItemsMain item, params string?[] websiteNames)
        {
            // Names are reduced to lower-case letters and digits, so "500 ml" and "500ML" both
            // become "500ml". Names left empty are dropped.
            var names = websiteNames
                .Select(Name)
                .Where(n => n.Length > 0)
                .ToHashSet();

            if (names.Count == 0) return null;

            // More than one row answering the same name is not an answer, so neither is "the first one".
            var hits = (item.moredetails?.VariantList ?? new List<ItemMoreVariant>())
                .Where(v => names.Contains(Name(v.VName)))
                .Select(v => v.VIdx)
                .Distinct()
                .ToList();

            // Several rows answering is treated like none.
            return hits.Count == 1 ? hits[0] : null;
        }


        /// <summary>
        /// Attaches an existing shop item to the website product a line names.
        /// One item and several rows is several website lines, so the row is
        /// asked for by the name the line carries.
        /// </summary>
        public static Task<(bool Linked, string Reason)> LinkOrderLineAsync(ItemsMain item, JalrarixOrderItem line)
            => LinkWebsiteVariantAsync(item, line.ProductId, line.VariantId, line.Variant);


        public static async Task<(bool Linked, string Reason)> LinkWebsiteVariantAsync
        (ItemsMain item, string? productId, string? variantId, params string?[] variantNames)
        {
            if (string.IsNullOrWhiteSpace(productId))
                return (false, "PelneNex did not say which product this is, so it cannot be linked.");

            // Assumes moredetails and its Jalrarix card exist. The product id is set in memory before
            // anything is saved.
            var ecom = item.moredetails.ecom.PelneNex;
            ecom.id = productId.Trim();
            string? note = null;

            // With variant rows, the variant id belongs on a row, so the item-level variantId is
            // cleared. Otherwise both the item and the row would answer the same id.
            if (item.moredetails?.VariantList?.Count > 0 && !string.IsNullOrWhiteSpace(variantId))
            {
                ecom.variantId = "";

                if (FindVariantByName(item, variantNames) is { } idx)
                {
                    if (!await SaveVariantLinkAsync(item, idx, variantId.Trim()))
                        note = "The variant link could not be saved.";
                }
                else
                {
                    note = $"{item.Name} has variants, and none is named " +
                           $"\"{variantNames.FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))}\". " +
                           $"Open it, and on the right row of the Variants tab set Jalrarix variant id to {variantId}.";
                }
            }
            else
            {
                ecom.variantId = variantId?.Trim() ?? "";
            }

            // The product id is written even when the variant row could not be linked. The note
            // above says what is left to do.
            var json = JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
            bool saved = await PelbeVanDb.MySQLWorkAsync
                ($"UPDATE `items` SET `moredetails` = '{PelbeVanDb.MEs(json)}' WHERE `UID` = '{PelbeVanDb.MEs(item.uidx)}';");

            // Linked is true whenever the item row saved, even if the variant link did not. Reason
            // is then the note, and it is empty on full success.
            return (saved, saved ? (note ?? "") : "Could not save the link.");
        }

        /// <summary>
        /// Saves an item for a website order line. The item is named from the
        /// website's product and the size or flavour of its variant, and takes
        /// the variant's prices, SKU and picture. Returns null if the item could
        /// not be saved.
        /// </summary>
        public static async Task<ItemsMain?> CreateFromWebsiteAsync
        (JalrarixOrderItem line, JalrarixProduct? product, JalrarixVariant? variant)
        {
            // "Default" is the site's filler and is dropped. For example, Size "1 kg" and Flavour
            // "Default" give "1 kg".
            var websiteName = string.Join(" ", new[] { variant?.Size, variant?.Flavour }
                .Where(s => !string.IsNullOrWhiteSpace(s) && !s.Equals("Default", StringComparison.OrdinalIgnoreCase)));
            var baseName = !string.IsNullOrWhiteSpace(product?.Name) ? product!.Name : line.Name;
            if (websiteName.Length == 0)
                websiteName = !string.IsNullOrWhiteSpace(line.Variant)
                              && !line.Variant.Equals("Default", StringComparison.OrdinalIgnoreCase)
                    ? line.Variant : "";

            // MRP is never below the selling price. For example, an actual price of 400 and an
            // offer of 450 give MRP 450.
            var item = new ItemsMain
            {
                Name = websiteName.Length == 0 ? baseName : $"{baseName} {websiteName}",
                code = variant?.Sku ?? line.Sku ?? "",
                Description = !string.IsNullOrWhiteSpace(product?.Description) ? product!.Description : baseName,
                SellingPriceWtax = variant is { OfferPrice: > 0 } ? variant.OfferPrice : line.UnitPrice,
                MRP = Math.Max(variant?.ActualPrice ?? 0, variant is { OfferPrice: > 0 } ? variant.OfferPrice : line.UnitPrice),
                Quantityin = "NOS",
                Brand = product?.BrandName ?? ""
            };

            {
                var card = item.moredetails.ecom.PelneNex;
                card.id = line.ProductId ?? "";
                card.variantId = line.VariantId ?? "";
                card.ImageUrl = !string.IsNullOrWhiteSpace(variant?.ImageUrl)
                    ? variant!.ImageUrl! : product?.Images.FirstOrDefault() ?? "";
            }

            var uid = await item.SaveToDB();
            // An empty uid or "Failed" means the item was not saved.
            return string.IsNullOrEmpty(uid) || uid == "Failed" ? null : item;
        }

        /// <summary>
        /// Builds an item from a product on the website, for one that nothing on
        /// this side has taken yet.
        ///
        /// A product with one variant becomes one item. One with more becomes one
        /// item with one row per size or flavour, each already carrying the
        /// website's id, so the orders behind every row link without being matched
        /// one at a time. A row takes the site's SKU as its serial where that is
        /// not already in use, and a fresh random one otherwise. The price is the
        /// smallest offer among the variants, so nothing sells above what the site
        /// charges.
        /// </summary>
        public static async Task<ItemsMain?> CreateFromWebsiteProductAsync(JalrarixProduct product)
        {
            var variants = product.Variants;
            // A product with no variants or no id gives nothing to build from.
            if (variants.Count == 0 || string.IsNullOrWhiteSpace(product.Id)) return null;

            if (variants.Count == 1)
            {
                var only = variants[0];
                return await CreateFromWebsiteAsync(new JalrarixOrderItem
                {
                    ProductId = product.Id, VariantId = only.VariantId,
                    Name = product.Name, Sku = only.Sku, UnitPrice = only.OfferPrice
                }, product, only);
            }

            // Variants that differ only by size are sizes, those that differ only
            // by flavour are flavours, and anything else is a generic variant.
            var sizes = variants.Select(v => ItemText(v.Size)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var flavours = variants.Select(v => ItemText(v.Flavour)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // For example, sizes {1kg, 2kg, 5kg} with a single flavour gives "Size". A blank size
            // counts as a distinct value, so {"", 1kg} is two sizes.
            var type = sizes > 1 && flavours <= 1 ? "Size"
                     : flavours > 1 && sizes <= 1 ? "Flavour" : "Variant";

            // Duplicates and blanks get their position appended. For example, ["1 kg", "1 kg", ""]
            // becomes ["1 kg 1", "1 kg 2", "3"], so every row name, and so every StableIdx input,
            // differs within the item.
            var names = variants.Select(v => type switch
            {
                "Size" => ItemText(v.Size),
                "Flavour" => ItemText(v.Flavour),
                _ => string.Join(" ", new[] { ItemText(v.Size), ItemText(v.Flavour) }.Where(s => s.Length > 0))
            }).ToList();

            // Two rows that would be listed under one name cannot both be chosen. A
            // number is the whole of what tells them apart, since the site has no name to give.
            for (int i = 0; i < names.Count; i++)
                if (names[i].Length == 0 || names.Count(n =>
                    string.Equals(n, names[i], StringComparison.OrdinalIgnoreCase)) > 1)
                    names[i] = $"{names[i]} {i + 1}".Trim();

            // The type and row names are added to the shop's variant settings before the item
            // exists, so the rows name values that are already there.
            await EnsureVariantTypeAsync(type, names);

            // The smallest positive offer, or 0 when none is positive. For example, offers 499, 0
            // and 450 give 450.
            var offer = variants.Where(v => v.OfferPrice > 0).Select(v => v.OfferPrice).DefaultIfEmpty(0).Min();
            var item = new ItemsMain
            {
                Name = product.Name,
                Description = !string.IsNullOrWhiteSpace(product.Description) ? product.Description : product.Name,
                SellingPriceWtax = offer,
                MRP = Math.Max(variants.Select(v => v.ActualPrice).DefaultIfEmpty(0).Max(), offer),
                Quantityin = "NOS",
                Brand = product.BrandName
            };

            {
                var card = item.moredetails.ecom.PelneNex;
                card.id = product.Id;
                // Here the product's first image wins over a variant image, unlike the
                // single-variant path, which prefers the variant's.
                card.ImageUrl = product.Images.FirstOrDefault()
                                ?? variants.Select(v => v.ImageUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u)) ?? "";
            }
            item.moredetails.Variant = new ItemMoreVariant { VType = type, HasVariant = true };

            // Saved first, because a variant row references it by uid and is never
            // accepted on top of one that isn't there yet.
            var uid = await item.SaveToDB();
            // No variant rows are written for an item that failed to save.
            if (string.IsNullOrEmpty(uid) || uid == "Failed") return null;

            // Any barcode that is already somewhere else is kept clear, so a row
            // is never given the serial of a different item.
            var taken = ItemsModel._itemList.ItemSearchList.Select(x => x.Barcode)
                .Where(b => !string.IsNullOrEmpty(b)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // A nine-digit code from 100000000 to 999999999 that is drawn until unused. Adding it
            // to taken keeps two rows in this run from sharing one.
            string RandomBarcode()
            {
                string code;
                do code = Random.Shared.NextInt64(100000000L, 1000000000L).ToString();
                while (!taken.Add(code));
                return code;
            }

            var pref = new ItemVariant { IsInventoryAdd = false };
            for (int i = 0; i < variants.Count; i++)
            {
                var v = variants[i];
                // The site SKU is used only when no other item or earlier row holds it. taken.Add
                // also reserves it, so a SKU repeated across two variants goes to the first row,
                // and the second row gets a random code.
                pref.Variants.Add(new PurchaseVariants
                {
                    Type = type, Name = names[i],
                    Code = !string.IsNullOrWhiteSpace(v.Sku) && taken.Add(v.Sku.Trim())
                           ? v.Sku.Trim() : RandomBarcode(),
                    idx = StableIdx($"{uid}|{type}|{names[i]}"),
                    Price = v.OfferPrice > 0 ? v.OfferPrice : offer,
                    SingleCode = true, CentralSyncId = Guid.NewGuid().ToString("N"),
                    JalrarixVariantId = v.VariantId ?? ""
                });
            }

            var json = PelbeVanDb.MEs(JsonConvert.SerializeObject(pref, ZendeRixHelper.JsonSettings));
            await PelbeVanDb.MySQLWorkAsync
                ($"INSERT INTO `itemvariant` (`mode`, `refno`, `moredetails`) VALUES ('items', '{PelbeVanDb.MEs(uid)}', '{json}');");

            // Reloaded so the returned item carries its new rows. The item built above is returned
            // only if the lookup misses.
            await PelbeVanItemHelper.ReloadVariantsAsync();
            return ItemsModel._itemList.GetItemByUid(uid) ?? item;
        }

        /// <summary>
        /// A row's identity has to be the same every time it is re-read rather than
        /// the next free number at that moment. Sales and stock movements point at
        /// it by number, so re-numbering a list that has never been saved would
        /// strand the rows already attached to them. A string's hash always gives
        /// back the same number for the same string, and can never be zero.
        /// </summary>
        private static int StableIdx(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                // This is 32-bit FNV-1a over UTF-16 chars rather than bytes. Changing the seed,
                // prime, char order or the text format breaks every idx already saved.
                foreach (var c in text) { hash ^= c; hash *= 16777619; }
                // Masking the top bit keeps the result a non-negative int. Zero is then moved to
                // 1, so an idx is never zero.
                var positive = hash & int.MaxValue;
                return positive == 0 ? 1 : (int)positive;
            }
        }


        /// <summary>
        /// Makes sure the shop's variant settings hold a variant type of this name
        /// and each of these values under it, saving them only when one was added.
        /// </summary>
        private static async Task EnsureVariantTypeAsync(string type, IEnumerable<string> values)
        {
            var pref = PelbevanPref._itemsVariants;
            if (pref == null) return;

            // Settings are read fresh before checking, so the comparison is against what is
            // stored.
            await pref.LoadFromPref();

            var column = pref.TypeList.FirstOrDefault(x =>
                string.Equals(x.Type, type, StringComparison.OrdinalIgnoreCase));
            var changed = false;

            if (column == null)
            {
                // The first type gets idx 1000, and later ones get the highest idx plus one.
                column = new ItemsVariantsPref.ItemsVariantType
                {
                    Type = type,
                    idx = pref.TypeList.Count == 0 ? 1000 : pref.TypeList.Max(x => x.idx) + 1
                };
                pref.TypeList.Add(column);
                changed = true;
            }

            column.ValueList ??= new();

            foreach (var value in values)
            {
                if (column.ValueList.Any(x => string.Equals(x.Name, value, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // Values are numbered from 1, one above the highest so far.
                column.ValueList.Add(new ItemsVariantsPref.ItemsVariantType.ItemsVariantValue
                {
                    Name = value,
                    idx = column.ValueList.Count == 0 ? 1 : column.ValueList.Max(x => x.idx) + 1
                });
                changed = true;
            }

            // Saved only when a type or value was added.
            if (changed) await pref.SaveToPref();
        }

        /// <summary>
        /// The item a website order line should be charged against: by the
        /// website ids the line carries, and otherwise by its SKU.
        /// </summary>
        public static JalrarixMatch? FindForOrderLine(JalrarixOrderItem line)
            => FindByWebsiteId(line.ProductId, line.VariantId) ?? FindBySku(line.Sku);


        /// <summary>
        /// How an item is written down as belonging to one product on the site.
        /// One id is the product, and the variant id, where there is one, is the
        /// size or flavour that availability and orders count by.
        /// </summary>
        public static void StampWebsiteId(ItemsMain item, string? productId, string? variantId)
        {
            // Only the in-memory card is changed, and null ids are stored as empty strings.
            var ecom = item.moredetails.ecom.PelneNex;
            ecom.id = productId?.Trim() ?? "";
            ecom.variantId = variantId?.Trim() ?? "";
        }


        /// <summary>
        /// Builds the body from the item, at the quantity the caller passes in.
        /// The body never asks what the quantity was worked out from - that is
        /// for whoever is pushing to decide.
        /// </summary>
        public static JalrarixProductUpsertRequest BuildUpsert(ItemsMain item, double stock)
        {
            var card = item.moredetails?.ecom?.PelneNex;

            // Card description first, then the item's description, then its name.
            var description = !string.IsNullOrWhiteSpace(card?.Desc) ? card!.Desc : item.Description;
            if (string.IsNullOrWhiteSpace(description)) description = item.Name;

            var price = item.SellingPriceWtax;

            var request = new JalrarixProductUpsertRequest
            {
                Name = item.Name,
                Description = description,
                Category = string.IsNullOrWhiteSpace(item.Category) ? item.SelectedDept?.Category ?? "" : item.Category
            };

            // The body always holds exactly one variant, built from the item itself, even when the
            // item has variant rows.
            request.Variants.Add(new JalrarixVariant
            {
                Sku = SkuOf(item),
                Size = string.IsNullOrWhiteSpace(card?.measuredesc) ? null : card!.measuredesc,
                OfferPrice = price,
                ActualPrice = Math.Max(item.MRP, price),
                Stock = Math.Max(0, stock),
                ImageUrl = string.IsNullOrWhiteSpace(card?.ImageUrl) ? null : card!.ImageUrl
            });

            return request;
        }


        /// <summary>
        /// Pushes a single item as a website product. The response is handed back
        /// so the caller can stamp the website's own object id onto the item.
        /// </summary>
        public static async Task<JalrarixApiResult<JalrarixProduct>> PushItemAsync(ItemsMain item)
        {
            if (!IsListed(item))
                return JalrarixApiResult<JalrarixProduct>.Fail("The item is not switched on for PelneNex or has no SKU.");

            // The image goes first so the body built below can carry the uploaded picture.
            await EnsureMainImageAsync(item);

            var stock = await PelbeVanItemHelper.GetCurrentStock(item.uidx);

            var result = await PelneNexHelper.UpsertProductAsync(BuildUpsert(item, stock));

            if (result.IsSuccess)
            {
                var card = item.moredetails?.ecom?.PelneNex;
                if (card != null)
                {
                    // These changes are in memory only, and nothing is saved here.
                    card.Sku = SkuOf(item);
                    // The id is replaced only when the site returned one.
                    if (!string.IsNullOrWhiteSpace(result.Data?.Id)) card.id = result.Data!.Id;
                }
            }

            return result;
        }


        /// <summary>
        /// Where the setting to use the main image is on and the card names no
        /// picture, the item's own main image is uploaded to the site and kept as
        /// the card's picture. Never fatal: a product that cannot be pictured
        /// still goes up. The picture is saved back on its own.
        /// </summary>
        private static async Task EnsureMainImageAsync(ItemsMain item)
        {
            var card = item.moredetails?.ecom?.PelneNex;
            // Nothing is done when the card already has a picture or the setting is off.
            if (card == null || !string.IsNullOrWhiteSpace(card.ImageUrl)
                || !SettingsModel._PelbevanSet.ecom.pelneNex.UseMainImage) return;

            try
            {
                var bytes = await MainImageBytesAsync(item.moredetails.img);
                if (bytes == null) return;

                var uploaded = await PelneNexHelper.UploadImageBytesAsync(bytes, item.code);
                if (!uploaded.IsSuccess || string.IsNullOrWhiteSpace(uploaded.Data)) return;

                card.ImageUrl = uploaded.Data;
                // JSON_SET writes only the picture path and leaves the rest of moredetails as
                // stored. Rows whose moredetails is not valid JSON are left alone.
                await PelbeVanDb.MySQLWorkAsync(
                    $"UPDATE `items` SET `moredetails` = JSON_SET(`moredetails`, " +
                    $"'$.ecom.PelneNex.ImageUrl', '{PelbeVanDb.MEs(uploaded.Data)}') " +
                    $"WHERE `UID` = '{PelbeVanDb.MEs(item.uidx)}' AND JSON_VALID(`moredetails`);");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The item's main img as bytes: the thumb copy the shop keeps on disk
        /// first, otherwise what the row's first web address downloads to.
        /// </summary>
        private static async Task<byte[]?> MainImageBytesAsync(ItemsModel.ItemImg? img)
        {
            if (img == null) return null;

            var thumb = img.ThumbPath;
            // The local thumb is preferred to a download.
            if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb))
                return await File.ReadAllBytesAsync(thumb);

            // Only http or https addresses are downloaded.
            if (img.url?.FirstOrDefault(u => u != null &&
                (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                 u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))) is { } web)
                return await PelbeVanHelper1.DownloadImageAsync(web.Trim());

            return null;
        }


        /// <summary>
        /// Sends a fresh stock number for the listed items, one request per
        /// item, optionally reported as progress.
        /// </summary>
        public static async Task<(int Sent, int Failed)> PushStockAsync
        (IEnumerable<ItemsMain> items, bool showProgress = false)
        {
            // When Jalrarix is not configured, nothing is sent and both counts are 0.
            if (!Active) return (0, 0);

            // The list is built once so its count can serve as the progress total.
            var listed = items.Where(IsListed).ToList();
            int sent = 0, failed = 0;

            foreach (var item in listed)
            {
                var stock = await PelbeVanItemHelper.GetCurrentStock(item.uidx);
                var response = await PelneNexHelper.UpdateStockAsync(SkuOf(item), stock);

                if (response.IsSuccess) sent++; else failed++;

                if (showProgress)
                    PelbevanPref._runtime.AddProgressData("PelneNex Stock", $"{sent + failed}/{listed.Count}");
            }

            // The summary is shown only when something was listed.
            if (showProgress && listed.Count > 0)
                PelbevanPref._runtime.AddProgressData("PelneNex Stock", $"Done ({sent} sent, {failed} failed)");

            return (sent, failed);
        }


        /// <summary>
        /// ActualPrice is never below the offer price sent.
        /// </summary>
        public static Task<JalrarixApiResult<Newtonsoft.Json.Linq.JToken>> PushPriceAsync(ItemsMain item)
            => PelneNexHelper.UpdatePriceAsync(SkuOf(item), new JalrarixPriceUpdateRequest
            {
                OfferPrice = item.SellingPriceWtax,
                ActualPrice = Math.Max(item.MRP, item.SellingPriceWtax)
            });


        /// <summary>Lower case, with runs of spaces collapsed to one, for comparing names.</summary>
        private static string Norm(string? s) => string.Join(" ",
            (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

        /// <summary>Only the letters and digits of a name, in lower case.</summary>
        private static string Name(string? s) => new string(((s ?? "").Where(char.IsLetterOrDigit)).ToArray())
            .ToLowerInvariant();

        /// <summary>
        /// A website size or flavour for what it said: "Default" is how the
        /// website fills in a product with no variants, and it counts as none.
        /// </summary>
        private static string ItemText(string? s) =>
            !string.IsNullOrWhiteSpace(s) && !s.Trim().Equals("Default", StringComparison.OrdinalIgnoreCase)
                ? s.Trim() : "";
    }
}
