using ZendeRix.Models;
using ZendeRix.Models.PProduction;
using System.Data;
using System;
using System.Linq;
using ZendeRix.Models.Sealed;
using ZendeRix.ViewModels.ProductionSection;
using MySqlConnector;
using System.Threading.Tasks;

namespace ZendeRix.cs;

public static partial class PelbeVanItemHelper
{
    public static async Task shortAct(string newUid, string from, ProductionMain production, ItemsMain sourceItem, DateTime? expDate)
    {
        if (production == null) return;

        production.PrdId = newUid;

        // Works on a deep copy, so changes below never reach the source item's details.
        var productMoreModel = sourceItem?.moredetails?.DeepCopy(includeProductionData: true);

        // Without details on the source item, the item list is searched by the new UID; if nothing
        // is found, name and quantity stay as they were.
        if (productMoreModel == null)
        {
            var search = ItemsModel._itemList.ItemSearchList.FirstOrDefault(x => x.UID == newUid);
            if (search != null)
            {
                production.prodname = search.Item?.Name ?? string.Empty;
                production.mqtin = search.Item?.Quantityin ?? string.Empty;
                productMoreModel = search.Item?.moredetails?.DeepCopy(includeProductionData: true);
            }
        }
        else
        {
            production.prodname = sourceItem?.Name ?? string.Empty;
            production.mqtin = sourceItem?.Quantityin ?? string.Empty;
        }

        // With no details from either source, only PrdId has been set.
        if (productMoreModel != null)
        {
            production.popSearchProduct = false;

            production.ProductMore = productMoreModel;
            // A new entry starts with no additional or average cost carried over from the copy.
            production.ProductMore.production.AdditionalCost = 0;
            production.ProductMore.production.AverageCostValue = 0;

            productionMore.ApplyVariantFromProductMore(production.ProductMore);

            ApplyProductionBatchFromSourceItem(production, sourceItem);// Process

            var location = production.ProductMore.production.LocationId;
            // The stored location is kept if present; only an empty one is looked up in inventory,
            // taking the earliest-dated row, and COALESCE turns a missing key into an empty
            // string.
            production.ProductMore.production.LocationId = string.IsNullOrEmpty(location) ?
                await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(moredetails->>'$.LocationId', '') AS 'LocationId' FROM inventory \r\nWHERE `uid` = '" + MySqlHelper.EscapeString(production.PrdId ?? string.Empty) + "' ORDER BY `Date`, COALESCE(moredetails->>'$.LocationId', '') ASC LIMIT 1;") : location;
            // Normalisation runs on both the stored and the queried value.
            production.ProductMore.production.LocationId = productionMore.NormalizeLocationId(production.ProductMore.production.LocationId);

            await production.ProductMore.production.LocationList(newUid);

            // Ingredients are read from the production table only when the copied details carry
            // none, so stored ingredients are never replaced.
            if (production.ProductMore.production.prePrd.Count == 0)
            {
                // The UID is escaped because it is joined straight into the SQL text.
                var sql = "SELECT `id`, `prd_id`, `ingredient_id`, `ingredient_qty` FROM production WHERE `prd_id` = '" + MySqlHelper.EscapeString(newUid ?? string.Empty) + "'; ";
                await foreach (var ret in PelbeVanDb.MySQLStreamAsync(sql, r => new Production
                {
                    Id = r.IsDBNull("id") ? (int?)null : r.GetInt32("id"),
                    PrdId = r.IsDBNull("prd_id") ? string.Empty : r.GetString("prd_id"),
                    IngredientId = r.IsDBNull("ingredient_id") ? string.Empty : r.GetString("ingredient_id"),
                    IngredientQty = r.IsDBNull("ingredient_qty") ? (double?)null : r.GetDouble("ingredient_qty")
                }))
                {
                    string IngrediantId = ret.IngredientId ?? string.Empty;
                    if (!string.IsNullOrEmpty(IngrediantId))
                    {
                        // PreProdTemp is one staging object reused for every row and handed to
                        // ItemprePrdAdd each time; fill all fields before that call.
                        production.ProductMore.production.PreProdTemp.uid = IngrediantId;

                        var items = ItemsModel._itemList.ItemList.Any(item => item.uidx == IngrediantId)
                            ? ItemsModel._itemList.ItemList.Where(item => item.uidx == IngrediantId).FirstOrDefault()
                            : null;
                        if (items != null)
                        {
                            var search = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == IngrediantId);
                            // A variant's name is added in brackets, e.g. "Flour" with variant
                            // "1kg" becomes "Flour (1kg)".
                            production.ProductMore.production.PreProdTemp.name = search?.IsVariant == true && search.Variant is not null && !string.IsNullOrEmpty(search.Variant.VName) ? (items?.Name ?? string.Empty) + " (" + search.Variant.VName + ")" : (items?.Name ?? string.Empty);
                            // A cost of zero falls back to the buying price, e.g. cost 0 and
                            // buying price 12 gives 12.
                            production.ProductMore.production.PreProdTemp.bp = items != null ? (items.cost == 0 ? items?.BuyingPrice ?? 0 : items?.cost ?? 0) : 0;
                            production.ProductMore.production.PreProdTemp.sp = items?.SellingPrice ?? 0;
                            production.ProductMore.production.PreProdTemp.qty = ret.IngredientQty ?? 0;
                            production.ProductMore.production.ItemprePrdAdd();
                        }
                    }
                }
            }

            if (production.ProductMore.production.prePrd.Count > 0)
                foreach (var preprod in production.ProductMore.production.prePrd)
                {
                    // A library match supplies the ingredient's values and skips the items query
                    // below.
                    var ing = ResolvePreProdIngredientLibrary(preprod);
                    if (ing != null)
                    {
                        ApplyIngredientLibraryToPreProd(ing, preprod);
                        continue;
                    }
                    ZendeRix.Models.Sealed.Items _sealedItems = null;
                    await foreach (var r in PelbeVanDb.MySQLStreamAsync(
                            "SELECT `cost`,`BuyingPrice`,`VAT` FROM items WHERE `UID`='" + MySqlHelper.EscapeString(preprod.uid ?? string.Empty) + "' ",
                            r => new ZendeRix.Models.Sealed.Items
                            {
                                Cost = r.IsDBNull("cost") ? null : r.GetDouble("cost"),
                                BuyingPrice = r.IsDBNull("BuyingPrice") ? null : r.GetDouble("BuyingPrice"),
                                VAT = r.IsDBNull("VAT") ? null : r.GetDouble("VAT")
                            }))
                    {
                        // If several rows share the UID, the last one read wins.
                        _sealedItems = r;
                    }

                    if (_sealedItems is not null)
                    {
                        preprod.tx = _sealedItems.VAT ?? 0.0;
                        preprod.bp = _sealedItems.Cost == 0 ? _sealedItems.BuyingPrice ?? 0.0 : _sealedItems.Cost ?? 0.0;
                        // The price is run through TaxCalc only when the organisation's prices
                        // include tax.
                        if (ZendeRix.Models.PelbevanPref._orgRules?.TaxInc == true)
                        {
                            preprod.bp = ZendeRixHelper.TaxCalc(preprod.bp, preprod.tx, true);
                        }
                        preprod.cost = preprod.bp;
                        preprod.InputChange();
                    }
                }

            if (production.ProductMore.production.ByPrd.Count > 0)
            {
                foreach (var byPrd in production.ProductMore.production.ByPrd)
                {
                    var items = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID.ToString() == byPrd.uid) ?? new();
                    if (items != null)
                    {
                        byPrd.tx = items.Item?.VAT ?? 0.0;
                        byPrd.bp = items.Item?.cost == 0 ? items.Item?.BuyingPrice ?? 0.0 : items.Item?.cost ?? 0.0;
                        if (ZendeRix.Models.PelbevanPref._orgRules.TaxInc)
                        {
                            byPrd.bp = ZendeRixHelper.TaxCalc(byPrd.bp, byPrd.tx, true);
                        }
                        byPrd.cost = byPrd.bp;
                    }
                }
            }
            
            // The flags are set after ingredients may have been added above.
            production.ProductMore.production.HasPrePrd = production.ProductMore.production.prePrd.Any() == true;
            production.ProductMore.production.HasByPrd = production.ProductMore.production.ByPrd.Any() == true;

            // Load locations for each ingredient.
            await production.ProductMore.production.LoadIngredientLocations();
        }
    }
}
