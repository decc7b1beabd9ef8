using System.Data;
using System.Threading;
using BarcodeStandard;
using MySqlConnector;
using ZendeRix.Models;
using ZendeRix.Models.PProduction;
using ZendeRix.Models.Sealed;
using Type = ZendeRix.Models.Sealed.Type;
using Unit = ZendeRix.Models.Sealed.Unit;
using ZendeRix.Class.Print;
using Telegram.Bot.Types;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Metadata;
using System.Text;
using System.Threading.Tasks;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.cs;

public static partial class PelbeVanItemHelper
{
    public static async Task ApplyProductionIngredientsBatchFromSourceItem(ZendeRix.Models.PProduction.ProductionMain? production, ZendeRix.Models.ItemsMain? sourceItem)
    {
    }

    /// <summary>
    /// Fills the production from sourceItem, or from the library entry for newUid when the source
    /// has no details. It then sets the location, loads the stored ingredients and prices
    /// ingredients and by-products. It does nothing when production is null.
    /// </summary>
    public static async Task ApplyProductionFromSourceItem(string newUid, ZendeRix.Models.PProduction.ProductionMain? production, ZendeRix.Models.ItemsMain? sourceItem)
    {
        if (production == null) return;

        production.PrdId = newUid;

        // take the product details from the source item, or from the item library when the source has none
        var productMore = sourceItem?.moredetails?.DeepCopy(true);
        if (productMore == null)
        {
            var searchItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == newUid);
            // With no source details and no library entry for newUid, the production keeps only
            // the new PrdId.
            if (searchItem == null) return;

            production.prodname = searchItem.Item?.Name ?? string.Empty;
            production.mqtin = searchItem.Item?.Quantityin ?? string.Empty;
            productMore = searchItem.Item?.moredetails?.DeepCopy(true);
        }
        else
        {
            production.prodname = sourceItem?.Name ?? string.Empty;
            production.mqtin = sourceItem?.Quantityin ?? string.Empty;
        }

        // Stops when neither the source item nor the library entry has details. PrdId and the
        // names set above stay.
        if (productMore == null) return;

        production.popSearchProduct = false;
        production.ProductMore = productMore;
        // Reset so the source item's additional cost and average cost are not carried into the new
        // production.
        production.ProductMore.production.AdditionalCost = 0;
        production.ProductMore.production.AverageCostValue = 0;
        ZendeRix.Models.PProduction.productionMore.ApplyVariantFromProductMore(production.ProductMore);
        // Started without awaiting, so this method goes on before the batch pass finishes. The
        // batch pass returns at once when the source item has no batch id.
        _ = ApplyProductionBatchFromSourceItem(production, sourceItem);

        // ensure location is set
        production.ProductMore.production.LocationId = string.IsNullOrEmpty(production.ProductMore.production.LocationId)
            ? await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(moredetails->>'$.LocationId', '') AS 'LocationId' FROM inventory \r\nWHERE `uid` = '{MySqlHelper.EscapeString(production.PrdId ?? string.Empty)}' ORDER BY `Date`, COALESCE(moredetails->>'$.LocationId', '') ASC LIMIT 1;", "")
            : production.ProductMore.production.LocationId;

        // Normalized after the lookup so both a copied and a fetched id end in the same form.
        production.ProductMore.production.LocationId =
            ZendeRix.Models.PProduction.productionMore.NormalizeLocationId(
                production.ProductMore.production.LocationId);

        await production.ProductMore.production.LocationList(newUid);

        // restore the ingredients stored for this product
        if (production.ProductMore.production.prePrd.Count == 0)
        {
            // Only runs when the copied details brought no ingredients, so stored rows are never
            // added on top of ones already present.
            string sqlComp = $"SELECT `id`, `prd_id`, `ingredient_id`, `ingredient_qty` FROM production WHERE `prd_id` = '{MySqlHelper.EscapeString(newUid ?? string.Empty)}'; ";
            var ingredientsList = PelbeVanDb.MySQLStreamAsync(sqlComp, r => new ZendeRix.Models.Sealed.Production
            {
                Id = r.IsDBNull("id") ? null : r.GetInt32("id"),
                PrdId = r.IsDBNull("prd_id") ? string.Empty : r.GetString("prd_id"),
                IngredientId = r.IsDBNull("ingredient_id") ? string.Empty : r.GetString("ingredient_id"),
                IngredientQty = r.IsDBNull("ingredient_qty") ? null : r.GetDouble("ingredient_qty")
            });

            await foreach (var ingredient in ingredientsList)
            {
                string IngrediantId = ingredient.IngredientId ?? string.Empty;
                if (!string.IsNullOrEmpty(IngrediantId))
                {
                    // PreProdTemp is filled field by field, then handed to ItemprePrdAdd.
                    production.ProductMore.production.PreProdTemp.uid = IngrediantId;

                    var ingredientItem = ItemsModel._itemList.ItemList.Any(item => item.uidx == IngrediantId)
                        ? ItemsModel._itemList.ItemList.Where(item => item.uidx == IngrediantId).FirstOrDefault()
                        : null;
                    // Ingredients not found in ItemList are skipped.
                    if (ingredientItem != null)
                    {
                        var search = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == IngrediantId);

                        // Variants show their name in brackets, for example "Flour (Fine)".
                        production.ProductMore.production.PreProdTemp.name = (search?.IsVariant == true && search.Variant != null && !string.IsNullOrEmpty(search.Variant.VName))
                            ? $"{ingredientItem.Name} ({search.Variant.VName})"
                            : ingredientItem?.Name ?? string.Empty;
                        // bp is the item cost, or the buying price when cost is 0. For example,
                        // cost 0 with BuyingPrice 12 gives 12, and cost 9 gives 9 whatever the
                        // buying price.
                        production.ProductMore.production.PreProdTemp.bp = ingredientItem != null && (ingredientItem.cost == 0) ? (ingredientItem?.BuyingPrice ?? 0) : (ingredientItem?.cost ?? 0);
                        production.ProductMore.production.PreProdTemp.sp = ingredientItem?.SellingPrice ?? 0;
                        // A missing quantity is stored as 0.
                        production.ProductMore.production.PreProdTemp.qty = ingredient.IngredientQty.GetValueOrDefault();
                        production.ProductMore.production.ItemprePrdAdd();
                    }
                }
            }
        }

        // fill item metadata for ingredients
        if (production.ProductMore.production.prePrd.Count > 0)
        {
            foreach (var item in production.ProductMore.production.prePrd)
            {
                // A UID missing from the library gives an empty ItemsSearchLibrary, so libraryItem
                // is never null here. With no Item, tx, cost and bp all become 0.
                var libraryItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == item.uid) ?? new ItemsSearchLibrary();
                if (libraryItem != null)
                {
                    item.tx = libraryItem.Item?.VAT ?? 0;
                    item.cost = (libraryItem.Item != null && (libraryItem.Item.cost == 0)) ? libraryItem.Item.BuyingPrice : libraryItem.Item?.cost ?? 0;
                    item.bp = (item.cost == 0) ? libraryItem.Item?.BuyingPrice ?? 0 : item?.cost ?? 0;
                    if (ZendeRix.Models.PelbevanPref._orgRules.TaxInc)
                    {
                        // cost was set above and keeps the untaxed value. Only bp gets tax added
                        // when TaxInc is on.
                        item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                    }
                }
                else
                {
                    ZendeRix.Models.Sealed.Items? asyncItem = null;
                    await foreach (var s in PelbeVanDb.MySQLStreamAsync($"SELECT `cost`,`BuyingPrice`,`VAT` FROM items WHERE `UID`='{MySqlHelper.EscapeString(item.uid ?? string.Empty)}' ", r => new ZendeRix.Models.Sealed.Items
                    {
                        Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                        BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                        VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT")
                    }))
                    {
                        asyncItem = s;
                        break;
                    }

                    if (asyncItem == null) return;

                    item.tx = asyncItem.VAT ?? 0;
                    item.bp = (asyncItem.Cost ?? 0) == 0 ? (asyncItem.BuyingPrice ?? 0) : (asyncItem.Cost ?? 0);
                    item.bp = item.bp;
                    if ((ZendeRix.Models.PelbevanPref._orgRules?.TaxInc ?? false))
                    {
                        item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                    }
                    item.cost = item.bp;
                }
            }
        }

        // update by-products' purchase cost (bp) and cost
        if (production.ProductMore.production.ByPrd.Count > 0)
        {
            foreach (var item in production.ProductMore.production.ByPrd)
            {
                var libraryItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID.ToString() == item.uid) ?? new ItemsSearchLibrary();
                if (libraryItem != null)
                {
                    item.tx = libraryItem.Item?.VAT ?? 0;
                    item.bp = (libraryItem.Item != null && (libraryItem.Item.cost == 0)) ? libraryItem.Item.BuyingPrice : libraryItem.Item?.cost ?? 0;
                    if (ZendeRix.Models.PelbevanPref._orgRules.TaxInc)
                    {
                        item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                    }
                    // cost is copied from bp after any tax, so for by-products both include it
                    // when TaxInc is on.
                    item.cost = item.bp;
                }
            }
        }

        // The flags follow the final lists, so they are false when nothing was loaded.
        production.ProductMore.production.HasPrePrd = production.ProductMore.production.prePrd.Any() ? true : false;
        production.ProductMore.production.HasByPrd = production.ProductMore.production.ByPrd.Any() ? true : false;

        await production.ProductMore.production.LoadIngredientLocations();
    }

    /// <summary>
    /// Sets the batch id, location and ingredient and by-product prices for a source item that
    /// carries a batch. It runs only when the batch id is non-blank and the production details
    /// exist.
    /// </summary>
    private static async Task ApplyProductionBatchFromSourceItem(ZendeRix.Models.PProduction.ProductionMain production, ZendeRix.Models.ItemsMain sourceItem)
    {
        if (string.IsNullOrWhiteSpace(sourceItem?.BatchId) || production?.ProductMore?.production == null) return;

        // normalize batch id
        var batchNoSpace = sourceItem.BatchId!.Replace(" ", "");
        // Only spaces are removed, so "AB 12 3" becomes "AB123"; case and other characters are
        // kept.
        production.ProductMore.production.BatchId = batchNoSpace;

        // ensure location is set
        production.ProductMore.production.LocationId = string.IsNullOrWhiteSpace(production.ProductMore.production.LocationId)
            ? await PelbeVanDb.MySQLStringAsync($"SELECT COALESCE(moredetails->>'$.LocationId', '') AS 'LocationId' FROM inventory \r\nWHERE `uid` = '{MySqlHelper.EscapeString(production.PrdId ?? string.Empty)}' ORDER BY `Date`, COALESCE(moredetails->>'$.LocationId', '') ASC LIMIT 1;")
            : production.ProductMore.production.LocationId;

        production.ProductMore.production.LocationId =
            ZendeRix.Models.PProduction.productionMore.NormalizeLocationId(
                production.ProductMore.production.LocationId);

        await production.ProductMore.production.LocationList(production.PrdId);

        // fill item metadata for ingredients
        if (production.ProductMore.production.prePrd.Count > 0)
        {
            foreach (var item in production.ProductMore.production.prePrd)
            {
                var libraryItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == item.uid);
                if (libraryItem != null)
                {
                    item.tx = libraryItem.Item?.VAT ?? 0;
                    // In this pass, ingredients priced from the library are not passed through
                    // TaxCalc. Only those priced from the database below are.
                    item.cost = (libraryItem.Item != null && (libraryItem.Item.cost == 0)) ? libraryItem.Item.BuyingPrice : libraryItem.Item?.cost ?? 0;
                    item.bp = (item.cost == 0) ? libraryItem.Item?.BuyingPrice ?? 0 : item?.cost ?? 0;
                }
                else
                {
                    ZendeRix.Models.Sealed.Items? asyncItem = null;
                    await foreach (var s in PelbeVanDb.MySQLStreamAsync($"SELECT `cost`,`BuyingPrice`,`VAT` FROM items WHERE `UID`='{MySqlHelper.EscapeString(item.uid ?? string.Empty)}' ", r => new ZendeRix.Models.Sealed.Items
                    {
                        Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                        BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                        VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT")
                    }))
                    {
                        // There is no break, so every returned row is read and the last one sets
                        // the price.
                        asyncItem = s;
                    }

                    if (asyncItem != null)
                    {
                        item.tx = asyncItem.VAT ?? 0;
                        // Cost is nullable here, and a null cost is not equal to 0. It falls to
                        // Cost ?? 0, so bp becomes 0 even when BuyingPrice is set. Only an
                        // explicit 0 cost switches to BuyingPrice.
                        item.bp = asyncItem.Cost == 0 ? (asyncItem.BuyingPrice ?? 0) : (asyncItem.Cost ?? 0);
                        item.bp = (item.bp);
                        if ((ZendeRix.Models.PelbevanPref._orgRules?.TaxInc ?? false))
                        {
                            item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                        }
                        item.cost = item.bp;
                    }
                }
            }
        }

        // update product's own purchase cost (bp) and cost
        if (production.ProductMore.production.ByPrd.Count > 0)
        {
            foreach (var item in production.ProductMore.production.ByPrd)
            {
                var libraryItem = ZendeRix.Models.ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID.ToString() == item.uid) ?? new ItemsSearchLibrary();
                if (libraryItem != null)
                {
                    item.tx = libraryItem.Item?.VAT ?? 0;
                    item.bp = (libraryItem.Item != null && (libraryItem.Item.cost == 0)) ? libraryItem.Item.BuyingPrice : libraryItem.Item?.cost ?? 0;
                    if (ZendeRix.Models.PelbevanPref._orgRules.TaxInc)
                    {
                        item.bp = ZendeRixHelper.TaxCalc(item.bp, item.tx, true);
                    }
                    item.cost = item.bp;
                }
            }
        }

        production.ProductMore.production.HasPrePrd = production.ProductMore.production.prePrd.Any() ? true : false;
        production.ProductMore.production.HasByPrd = production.ProductMore.production.ByPrd.Any() ? true : false;

        await production.ProductMore.production.LoadIngredientLocations();
    }

    /// <summary>
    /// Finds items whose UID or category matches the search id. Returns the items with a batch
    /// quantity, which is non-zero only when the id matched a batch.
    /// </summary>
    public static async Task<(List<ItemsMain>, double)> GetItem(string _searchId, System.Threading.CancellationToken cancellationToken, bool _showMultiSelection = false)
    {
        if (string.IsNullOrEmpty(_searchId))
        {
            return (new List<ItemsMain>(), 0);
        }

        // Non-alphanumeric characters are stripped first. Input made only of them returns an empty
        // list and quantity 0.
        _searchId = ZendeRixHelper.GetAlphanumericString(_searchId);
        if (string.IsNullOrEmpty(_searchId))
        {
            return (new List<ItemsMain>(), 0);
        }

        var res = await GetSearchIdM(_searchId, cancellationToken);

        bool matchesUid = res.uid == _searchId;
        // res.uid is read as a comma list, and each entry is trimmed and URL-unescaped. For
        // example, "Dairy, Frozen%20Food" gives "Dairy" and "Frozen Food", compared
        // case-sensitively. The batch comparison below ignores case.
        bool matchesCategory = !string.IsNullOrEmpty(res.uid) && res.uid.Split(',')
            .Any(uid => string.Equals(Uri.UnescapeDataString(uid.Trim()), _searchId.Trim(), StringComparison.Ordinal));
        bool matchesBatch = !string.IsNullOrEmpty(res.BatchId) && string.Equals(res.BatchId, _searchId, StringComparison.OrdinalIgnoreCase);

        // A batch match alone returns nothing. res.uid must also match as a uid or a category.
        if (!matchesUid && !matchesCategory)
        {
            return (new List<ItemsMain>(), 0);
        }

        if (matchesBatch && !_showMultiSelection)
        {
            // Only the alphanumeric part of the batch id is put into the query.
            var match = await PelbeVanDb.MySQLStringAsync($"SELECT `uid` FROM batch WHERE `batch_id` = '{ZendeRixHelper.ExtractAlphanumeric(res.BatchId)}'", "");
            await LoadItemsList(match);
            var batchItem = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == match);
            // batchItem is null when no listed item has the batch's uid, and the returned list
            // then holds that null.
            return ([batchItem],batchQty());
            // Uses the location-scoped quantity when ISStoreGlobal or ISStoreStock is true,
            // otherwise the overload without a location.
            double batchQty() => ((PelbeVanStock.ISStoreGlobal() || PelbeVanStock.ISStoreStock()) ? PelbeVanStock.ReturnBatchQty(res.BatchId, ZendeRix.EStore._locationId) : PelbeVanStock.ReturnBatchQty(res.BatchId));
        }

        var searchResults = ItemsModel._itemList.ItemSearchList
            .Where(x => !string.IsNullOrEmpty(x.UID) && ((x.UID == _searchId.Trim()) || (!string.IsNullOrEmpty(x.Cat) && x.Cat.Split(',').Any(c => string.Equals(Uri.UnescapeDataString(c.Trim()), _searchId.Trim(), StringComparison.Ordinal)))))
            .Take(100)
            .ToList();
        // With multi-selection, a batch match narrows the results to the first hit, returned with
        // that batch's quantity.
        if (matchesBatch && searchResults.FirstOrDefault() is ItemsSearchLibrary result && result.UID != null)
            {
            var match = await PelbeVanDb.MySQLStringAsync($"SELECT `uid` FROM batch WHERE `batch_id` = '{ZendeRixHelper.ExtractAlphanumeric(res.BatchId)}'", "");
            await LoadItemsList(match);
            var batchItem = ItemsModel._itemList.ItemList.FirstOrDefault(item => item.uidx == result.UID);
            searchResults = new() { result };
            return (searchResults.Select(s => s.Item).ToList(),batchQty());

            double batchQty() => (PelbeVanStock.ISStoreGlobal()||PelbeVanStock.ISStoreStock()) ? PelbeVanStock.ReturnBatchQty(res.BatchId, EStore._locationId) : PelbeVanStock.ReturnBatchQty(res.BatchId);
        }
        // Without a batch match, the quantity here is always 0.
        return (searchResults.Select(s => s.Item).ToList(),0);
    }

}
