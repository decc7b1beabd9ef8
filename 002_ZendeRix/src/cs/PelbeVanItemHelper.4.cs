using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// Among barcode rows for a scan: prefer <see cref="ItemsSearchLibrary.IsUOM"/>, else main, else first.
        /// </summary>
        private static ItemsSearchLibrary ResolveCentralSyncScanLibrary(IEnumerable<ItemsSearchLibrary> libs)
        {
            // An empty or null input gives null. With several rows, a single UOM row wins, then a
            // single non-main row, then the main row, then the first row.
            List<ItemsSearchLibrary> list = libs?.ToList() ?? new List<ItemsSearchLibrary>();
            if (list.Count == 0) return null;
            if (list.Count == 1) return list[0];
            var uoms = list.Where(x => x.IsUOM).ToList();
            if (uoms.Count == 1) return uoms[0];
            var notMain = list.Where(x => !x.IsMain).ToList();
            if (notMain.Count == 1) return notMain[0];
            return list.FirstOrDefault(x => x.IsMain) ?? list[0];
        }
        //Item Scan Found
        public static async Task<(List<ItemsMain>, double, ScaleBarcodeResult)> UIDSearch(string _searchId, bool _showMultiSelection, System.Threading.CancellationToken cancellationToken)
        {
            #region ScaleBarcode
            string barCode = _searchId;
            double qty = 1;
            ScaleBarcodeResult scaleResult = null;

            // Only 13-digit codes made of groups of 3, 4, 1 and 5 digits are treated as scale
            // barcodes. Any other scan is looked up as typed with a quantity of 1.
            string pattern = @"^(\d{3})(\d{4})(\d)(\d{5})$";

            if (_searchId.Length > 8 && System.Text.RegularExpressions.Regex.IsMatch(_searchId, pattern))
            {
                // Without org rules the "Generic" country layout is used. A null result leaves the
                // raw scan as the barcode and qty at 1.
                scaleResult = ScaleBarcodeResult.ParseBarcode(_searchId, ZendeRix.Models.PelbevanPref._orgRules?.Country ?? "Generic");
                if (scaleResult != null)
                {
                    barCode = scaleResult.ExtractedCode;
                    // In price mode the returned qty carries the price, not a count. For example,
                    // a converted price of 4.75 is returned as qty 4.75.
                    if (scaleResult.IsPriceMode && scaleResult.ConvertedPrice > 0)
                    {
                        // Overide Variable qty with the Price difference.
                        qty = scaleResult.ConvertedPrice;
                    }
                    else if (scaleResult.ConvertedQty > 0)
                    {
                        qty = scaleResult.ConvertedQty;
                    }
                }
            }
            #endregion

            #region Search Item
            List<ItemsMain> returnResult = new List<ItemsMain>();
            // Matching is exact on Barcode. For a scale code this is the extracted item code, not
            // the full scan.
            var barcodeLibrary = Models.ItemsModel._itemList.ItemSearchList.Where(x => x.Barcode == barCode);
            List<ItemsSearchLibrary> barcodeLibraryList = PelbeVanItemHelper.HideMainForVariantBatch(barcodeLibrary);

            // Audit B1: one scan = one cart line. Do not add every barcode row — that duplicates SKUs.
            if (barcodeLibraryList.Count > 0)
            {
                var primary = ResolveCentralSyncScanLibrary(barcodeLibraryList);
                if (primary != null)
                {
                    (ItemsMain item, double addQty) = BarcodeLibToItem(primary, qty);
                    returnResult.Add(item);
                }
            }
            else
            {
                //Searching for Item by Scale barcode and autocomplete search with item main config
                var itemSearchList = Models.ItemsModel._itemList.ItemSearchList
                    .Where(w => w.Name == _searchId && !w.ProdOnly && w.IsMain && w.Item.itemScaleItem)
                    .OrderByDescending(o =>
                    {
                        // Candidates are ordered by total stock summed over every location of the
                        // item, so the best-stocked scale item is taken first.
                        var locQty = (from s in Models.ItemsModel._stockList.data
                                      where s.UID == o.Item.UID
                                      select s).Sum(a => a.stockloc.Sum(c => c.qty));
                        return locQty;
                    }).Take(2000).ToList();
                if (itemSearchList.Count > 0)
                {
                    (ItemsMain item, double addQty) = PelbeVanItemHelper.BarcodeLibToItem(itemSearchList.FirstOrDefault(), qty);
                    returnResult.Add(item);
                }
                else
                {
                    // When nothing matches, an empty list is returned together with the qty and
                    // any scale result.
                    Models.PrefModel.ShowSnackBar(Constants.XTMsg.NoItemFound.GetString());
                    return (returnResult, qty, scaleResult);
                }
            }
            #endregion

            #region Search Item Result
            if (returnResult.Count == 1)
            {
                return (returnResult, qty, scaleResult);
            }
            else
            {
                return (returnResult, qty, scaleResult);
            }
            #endregion

        }

        /// <summary>
        /// Hides MAIN rows for barcode when selecting specific variant/batch to prevent duplicate products.
        /// OrgRule overrides can explicitly enable specific modifier combinations.
        /// </summary>
        public static List<ItemsSearchLibrary> HideMainForVariantBatch(IEnumerable<ItemsSearchLibrary> libs)
        {
            var list = libs?.ToList() ?? new List<ItemsSearchLibrary>();

            var settings = PelbevanPref._runtime.salesSettings;
            // With no sales settings, or both flags on, all rows are kept.
            if (settings == null || (settings.ShowMainWithVariant && settings.ShowMainWithBatch)) return list; // No filtering needed

            // A UID loses its main row only when it also has a non-main variant row while variant
            // display is off, or a non-main batch row while batch display is off.
            var hideUids = list
                .GroupBy(x => x.UID)
                .Where(g => g.Any(x => x.IsMain) && ((!settings.ShowMainWithVariant && g.Any(x => !x.IsMain && x.IsVariant)) || (!settings.ShowMainWithBatch && g.Any(x => !x.IsMain && x.IsBatch))))
                .Select(g => g.Key)
                .ToHashSet();

            if (hideUids.Count == 0) return list;
            // Non-main rows are always kept.
            return list.Where(x => !x.IsMain || !hideUids.Contains(x.UID)).ToList();
        }

        /// <summary>
        /// POS ingredient row: matching UOM row first, then variant row, then default MAIN.
        /// </summary>
        public static ItemsSearchLibrary ResolvePreProdIngredientLibrary(PreProductionModel item)
        {
            // An empty uid gives null and never falls back to the main row.
            if (string.IsNullOrEmpty(item.uid)) return null;

            if (item.isUOM)
            {
                // Prefer exact UOM row match (BCode/ToUQC), fallback to UID+ToUQC.
                var matchedUom = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y =>
                    y.UID == item.uid && y.IsUOM && y.UOM != null &&
                    (string.IsNullOrEmpty(item.uomBCode) || y.UOM.BCode == item.uomBCode) &&
                    (string.IsNullOrEmpty(item.uomToUQC) || y.UOM.ToUQC == item.uomToUQC));
                if (matchedUom != null) return matchedUom;

                // This fallback drops the BCode test. A UOM ingredient that still does not match
                // returns null and never takes the main row.
                return ItemsModel._itemList.ItemSearchList.FirstOrDefault(y =>
                    y.UID == item.uid && y.IsUOM && !string.IsNullOrEmpty(item.uomToUQC) && y.UOM?.ToUQC == item.uomToUQC);
            }

            // A VIdx of 0 skips the variant lookup and goes straight to the main row.
            if (item.isVariant && item.VIdx != 0)
            {
                var vLib = ItemsModel._itemList.ItemSearchList.FirstOrDefault(y =>
                    y.UID == item.uid && y.IsVariant && y.Variant != null &&
                    y.Variant.VIdx == item.VIdx &&
                    (string.IsNullOrEmpty(item.VCode) || y.Variant.VCode == item.VCode));
                if (vLib != null) return vLib;
            }

            // The last fallback compares the item's uidx, as a string, with the stored uid.
            return ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.UID == item.uid && y.IsMain) ??
                ItemsModel._itemList.ItemSearchList.FirstOrDefault(y => y.Item?.uidx.ToString() == item.uid);
        }

        /// <summary>
        /// Copies an item search library row onto a pre-prod / BOM ingredient (name, UOM, variant, cost).
        /// </summary>
        public static void ApplyIngredientLibraryToPreProd(ItemsSearchLibrary library, PreProductionModel target)
        {
            if (library == null) return;

            var itemCopy = PelbeVanItemHelper.BarcodeLibToItem(library).Item1;
            if (itemCopy == null) return;

            target.uid = library.UID;
            target.tx = itemCopy.VAT;
            target.iqtyin = itemCopy.Quantityin;
            target.sp = itemCopy.SellingPrice;
            target.isUOM = library.IsUOM;
            target.uomBCode = library.IsUOM && library.UOM != null ? library.UOM.BCode ?? "" : "";
            target.uomToUQC = library.IsUOM && library.UOM != null ? library.UOM.ToUQC ?? "" : "";

            // A non-variant row clears the variant only when the target is not already marked as a
            // variant.
            if (library.IsVariant)
                target.ApplyVariant(library.Variant);
            else if (!target.isVariant)
                target.ApplyVariant(null);

            // ApplyVariant already appends " VColor VSize" — do not double-apply unless clearing stale label.
            target.name = PreProductionModel.FormatIngredientName(library.Name, target.VName);

            if (library.IsUOM && library.UOM != null)
            {
                // A Convert of 0 or less counts as 1. For example, a cost of 2.5 with Convert 12
                // gives bp and cost of 30.
                double convert = library.UOM.Convert > 0 ? library.UOM.Convert : 1;
                // A cost of 0 or less falls back to the buying price.
                double lineCost = itemCopy.cost > 0 ? itemCopy.cost : itemCopy.BuyingPrice;
                target.bp = lineCost * convert;
                target.cost = target.bp;
            }
            else
            {
                target.bp = itemCopy.BuyingPrice;
                target.cost = itemCopy.cost == 0 ? itemCopy.BuyingPrice : itemCopy.cost;
            }

            // cost was set before this step, so only bp goes through the tax-inclusive
            // calculation.
            if (PelbevanPref._orgRules?.TaxInc ?? false)
            {
                double tempp = ZendeRixHelper.TaxCalc(target.bp, target.tx, true);
                target.bp = tempp;
            }

            target.popSearch = false;
            // InputChange runs last so it sees every field set above.
            target.InputChange();
        }
        public static (ItemsMain, double) BarcodeLibToItem(ItemsSearchLibrary barcodeLibrary, double Qty = 1)
        {
            // A null row gives a null item and the quantity unchanged.
            if (barcodeLibrary == null)
                return (null, Qty);
            ItemsMain itemCopy;

            // Branch order matters. A child row wins over variant+batch, which wins over variant,
            // then batch, then UOM.
            if (barcodeLibrary.IsChild && barcodeLibrary.Child != null)
            {
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.Name = barcodeLibrary.Child.Name;
                itemCopy.moredetails.StockDetails.nick = barcodeLibrary.Child.Alias;
                itemCopy.code = barcodeLibrary.Barcode;
                itemCopy.Quantityin = barcodeLibrary.Child.qtyin;
                itemCopy.size = barcodeLibrary.Child.size;
                itemCopy.SellingPrice = barcodeLibrary.Child.price;
                itemCopy.SellingPrice1 = barcodeLibrary.Child.price1;
                itemCopy.SellingPrice2 = barcodeLibrary.Child.price2;
                itemCopy.bundle = barcodeLibrary.Child.qty;
                itemCopy.MRP = barcodeLibrary.Child.mrp;
                itemCopy.VAT = barcodeLibrary.Child.tax;
                itemCopy.moredetails.isChild = barcodeLibrary.IsChild;
                itemCopy.moredetails.isVariant = barcodeLibrary.IsVariant;
            }
            else if (barcodeLibrary.IsVariant && barcodeLibrary.Variant != null && barcodeLibrary.IsBatch && barcodeLibrary.Batch != null)
            {
                // Combined Variant and Batch
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.moredetails.isVariant = true;
                itemCopy.moredetails.isBatch = true;
                itemCopy.code = barcodeLibrary.Barcode;
                // A VPrice of 0 or less keeps the item's own selling price.
                itemCopy.SellingPrice = barcodeLibrary.Variant.VPrice > 0 ? barcodeLibrary.Variant.VPrice : barcodeLibrary.Item.SellingPrice;
                itemCopy.moredetails.Variant = barcodeLibrary.Variant.ShallowCopy();
                itemCopy.moredetails.Batch = barcodeLibrary.Batch.ShallowCopy();
                // Stock quantity deduction will be handled in POS checkout, comparing UID, VIdx, VCode, BCode
            }
            else if (barcodeLibrary.IsVariant && barcodeLibrary.Variant != null)
            {
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.moredetails.isVariant = true;
                itemCopy.code = barcodeLibrary.Barcode;
                itemCopy.SellingPrice = barcodeLibrary.Variant.VPrice > 0 ? barcodeLibrary.Variant.VPrice : barcodeLibrary.Item.SellingPrice;
                itemCopy.moredetails.Variant = barcodeLibrary.Variant.ShallowCopy();
                //Stock quantity deduction will be handled in pos checkout, comparings, UID, vIdx, vCode
            }
            else if (barcodeLibrary.IsBatch && barcodeLibrary.Batch != null)
            {
                // The batch branch keeps the item's code and price. Only the batch details are
                // attached.
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                itemCopy.moredetails.isBatch = true;
                itemCopy.moredetails.Batch = barcodeLibrary.Batch.ShallowCopy();
            }
            else if (barcodeLibrary.IsUOM && barcodeLibrary.UOM != null)
            {
                itemCopy = barcodeLibrary.Item.ShallowCopy(false);
                // An empty UOM BCode keeps the item's code. A VAT of 0 or an MRP of 0 or less
                // inherits the item's value.
                itemCopy.code = string.IsNullOrEmpty(barcodeLibrary.UOM.BCode) ? barcodeLibrary.Item.code : barcodeLibrary.UOM.BCode;
                itemCopy.VAT = barcodeLibrary.UOM.VAT != 0 ? barcodeLibrary.UOM.VAT : barcodeLibrary.Item.VAT;
                itemCopy.moredetails.isUOM = true;
                itemCopy.moredetails.HasUOM = true;
                itemCopy.MRP = barcodeLibrary.UOM.MRP > 0 ? barcodeLibrary.UOM.MRP : barcodeLibrary.Item.MRP;
                // The UOM price is taken as-is, even when it is zero.
                itemCopy.SellingPrice = barcodeLibrary.UOM.Price;
                itemCopy.Quantityin = barcodeLibrary.UOM.ToUQC;
                itemCopy.bundle = barcodeLibrary.UOM.Convert;
            }
            else
            {
                // A plain row returns the Item instance itself. Changes made by callers affect
                // that shared instance.
                itemCopy = barcodeLibrary.Item;
            }
            return (itemCopy, Qty);
        }
        internal static ItemsType FindPorc(string porc)
        {
            // An empty value means goods.
            if (string.IsNullOrEmpty(porc))
                return ItemsType.goods;
            ItemsType porcType = ItemsType.Unknown;
            // The parse is case-sensitive, and a numeric string parses as the matching enum value.
            Enum.TryParse(porc, out porcType);
            return porcType;
        }

        /// <summary>Central location primary key: <c>"LC_" + tb_ItemLocationList.Id</c> (never use <c>uidx</c> as the location id).</summary>
        /// <summary>May return an empty string if the id cannot be resolved (never returns the raw id used only as a list fallback key).</summary>
        public static string ExtractLocationNumericId(string locId)
        {
            if (string.IsNullOrWhiteSpace(locId)) return string.Empty;
            string t = locId.Trim();
            // Each pass strips one "LC_", so "LC_LC_LC_7" becomes "LC_7" and then "7".
            while (t.StartsWith("LC_LC_", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(3);
            if (t.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
                return t.Substring(3);
            // "LC12" gives "12". A bare "LC" is not stripped and gives "".
            if (t.StartsWith("LC", StringComparison.OrdinalIgnoreCase) && t.Length > 2)
                return t.Substring(2);
            if (int.TryParse(t, out _))
                return t;
            return string.Empty;
        }

        /// <summary>Normalizes stock / master payload location tokens (avoids <c>LCLC…</c> / <c>inhouse</c> duplicates).</summary>
        public static string NormalizeStockLocId(string locId)
        {
            if (string.IsNullOrWhiteSpace(locId)) return string.Empty;
            string t = locId.Trim();
            // INHOUSE is returned trimmed, in its original casing.
            if (t.Equals("INHOUSE", StringComparison.OrdinalIgnoreCase)) return t;
            string num = ExtractLocationNumericId(t);
            // "12", "LC12" and "LC_LC_12" all become "LC_12". Tokens that cannot be resolved come
            // back trimmed but otherwise unchanged.
            if (!string.IsNullOrEmpty(num))
                return "LC_" + num;
            return t;
        }
        public static string GetLocalLocationName(string loc_id)
        {
            // Only null or empty means main stock. A whitespace id goes on to the lookups.
            if (string.IsNullOrEmpty(loc_id)) 
                return "Main Stock";
            if (loc_id.Equals("INHOUSE", StringComparison.OrdinalIgnoreCase)) 
                return "Inhouse Stock";

            // When the location list is empty, the raw id is returned even if local locations
            // exist.
            if (ItemsModel._locationList.locations == null || !ItemsModel._locationList.locations.Any()) 
                return loc_id;

            string cleanLocId = NormalizeStockLocId(loc_id);

            // Lookups try the normalized id, then the raw id, then the numeric Id in local
            // locations and finally in all locations.
            var localLoc = ItemsModel._locationList.LocalLocations.FirstOrDefault(x => x.LocId.Equals(cleanLocId, StringComparison.OrdinalIgnoreCase));
            if (localLoc != null) return localLoc.Location;

            localLoc = ItemsModel._locationList.LocalLocations.FirstOrDefault(x => x.LocId.Equals(loc_id, StringComparison.OrdinalIgnoreCase));
            if (localLoc != null) return localLoc.Location;

            string numericId = ExtractLocationNumericId(loc_id);
            if (!string.IsNullOrEmpty(numericId))
            {
                localLoc = ItemsModel._locationList.LocalLocations.FirstOrDefault(x => x.Id == numericId)
                        ?? ItemsModel._locationList.locations.FirstOrDefault(x => x.Id == numericId);
                if (localLoc != null) return localLoc.Location;
            }

            return loc_id;
        }
    }
}
