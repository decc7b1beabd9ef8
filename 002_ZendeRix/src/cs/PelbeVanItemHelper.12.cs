using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public static partial class PelbeVanItemHelper
    {
        /// <summary>
        /// Resolves a scanned or typed code to sale items, a default quantity and the scale parse
        /// result. A blank input or no match gives an empty list with quantity 0, and an empty pick
        /// in the selector throws ItemPickCancelledException.
        /// </summary>
        public static async Task<(List<ItemsMain> Items, double DefaultQty, ScaleBarcodeResult? Scale)> GetItemsFromSearchIdAsync(
            string _searchId,
            bool _showMultiSelection,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string searchMode = "1";
            bool _isCentralBarcode = false;
            ScaleBarcodeResult? _scaleParse = null;
            _searchId = (_searchId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(_searchId))
            {
                return (new List<ItemsMain>(), 0, null);
            }

            if (TryParseCentralSyncBarcode(_searchId, out var _syncKey))
            {
                _isCentralBarcode = true;
                _searchId = PelbevanPref._orgRules.CentralBarcodePrefix + _syncKey;
            }
            else
            {
                // Scale/GS1 resolution before the legacy heuristics; falls through on a no-match
                // so the legacy path still has its turn.
                ScaleBarcodeResult? parsed = PelbevanPref._runtime.salesSettings.UIDExtractor
                    ? ScaleBarcodeParser.Parse(_searchId, PelbevanPref._runtime.salesSettings)
                    : null;
                if (parsed != null && parsed.Matched)
                {
                    _searchId = parsed.Uid!;
                    _scaleParse = parsed;
                }
                else if (_searchId.Contains("*"))
                {
                    // "ABC*3" gives id "ABC" and quantity "3". Any segments after the second are
                    // ignored.
                    var _idArr = _searchId.Split('*');
                    if (_idArr.Length > 1)
                    {
                        searchMode = _idArr[1];
                    }
                    _searchId = _idArr[0];
                }
                else if (_searchId.StartsWith("$") && _searchId.Length == 11)
                {
                    // 11-character label: '$', a 5-character UID, then a 5-digit weight with the
                    // point put after two digits, e.g. "01250" becomes "01.250", which is 1.25.
                    var _uid = _searchId.Substring(1, 5);
                    if (_uid.StartsWith("0"))
                    {
                        _uid = ZendeRixHelper.ConvertToInt(_uid.Substring(1)).ToString();
                    }
                    var _weight = _searchId.Substring(6);
                    _weight = _weight.Insert(2, ".");
                    searchMode = _weight;
                    _searchId = _uid;
                }
                else if (_searchId.StartsWith("$") && _searchId.Length == 10) // $000284851
                {
                    // 10-character label: '$', a 4-character UID, then the same 5-digit weight,
                    // e.g. "12345" becomes "12.345".
                    var _uid = _searchId.Substring(1, 4);
                    if (_uid.StartsWith("0"))
                    {
                        _uid = ZendeRixHelper.ConvertToInt(_uid.Substring(1)).ToString();
                    }
                    var _weight = _searchId.Substring(5);
                    _weight = _weight.Insert(2, ".");
                    searchMode = _weight;
                    _searchId = _uid;
                }
                else if (PelbevanPref._runtime.salesSettings.DahuaOldScale && _searchId.Length == 13 && _searchId.StartsWith("22"))
                {

                    // 13-character "22" label: 5-character UID, then a 5-digit weight. The last
                    // character is never read.
                    var _uid = _searchId.Substring(2, 5);
                    if (_uid.StartsWith("0"))
                    {
                        _uid = ZendeRixHelper.ConvertToInt(_uid.Substring(1)).ToString();
                    }
                    var _weight = _searchId.Substring(7, 5);
                    _weight = _weight.Insert(2, ".");
                    searchMode = _weight;
                    _searchId = _uid;
                }
            }
            IEnumerable<ItemsSearchLibrary>? _itemsSearch = null;
            if (_isCentralBarcode)
            {
                // A central code is looked up by its normalized sync key first, then by plain
                // barcode.
                _itemsSearch = CentralSyncIdLibraries(NormalizeCentralSyncKey(_searchId));

            }
            if (_itemsSearch == null || !_itemsSearch.Any())
            {
                _itemsSearch = ItemsModel._itemList.ItemSearchList
               .Where(item => item.Barcode == _searchId);
            }
            if (_itemsSearch == null || !_itemsSearch.Any())
            {
                if (!_isCentralBarcode)
                {
                    // A plain code that matches no barcode is tried once more as a central sync
                    // id, unnormalized.
                    _itemsSearch = CentralSyncIdLibraries(_searchId);
                }
            }
            if (_itemsSearch == null || !_itemsSearch.Any())
            {
                return (new List<ItemsMain>(), 0, null);
            }
            else
            {
                if (_showMultiSelection && !_isCentralBarcode)
                {
                    // A lone main match that has variants is swapped for those variants, so the
                    // user picks among them.
                    if (_itemsSearch.Count() == 1 && _itemsSearch.First().IsMain)
                    {
                        var _mainUid = _itemsSearch.First().UID; // the main's UID — NOT always the typed _searchId (barcode path)
                        var _variants = ItemsModel._itemList.ItemSearchList.Where(x => x.UID == _mainUid && x.IsVariant).ToList();
                        if (_variants.Count > 0)
                        {
                            _itemsSearch = _variants;
                        }
                    }
                }

                // Outside sale mode every match is kept; in sale mode only items with AllowSales.
                _itemsSearch = _itemsSearch.Where(x => SettingsModel._PelbevanSet.isSale ? x.Item.AllowSales : true);

                if (!SettingsModel._PelbevanSet.ZeroStock && SettingsModel._PelbevanSet.stockonbill)
                {
                    _itemsSearch = _itemsSearch.Where(x => x.Stock > 0).ToList();
                }
                _itemsSearch = HideMainForVariantBatch(_itemsSearch);

                if (!SettingsModel._PelbevanSet.ChildPopup && _itemsSearch.Any(x => x.IsChild))
                {
                    _itemsSearch = _itemsSearch.Where(x => !x.IsChild).ToList();
                }
                if (_itemsSearch == null || !_itemsSearch.Any())
                {
                    return (new List<ItemsMain>(), 0, null);
                }

                double _xferItem = ZendeRixHelper.ToDouble(searchMode);
                // A parsed scale weight overrides the quantity from the legacy '*' / weight-capture modes.
                if (_scaleParse?.Weight is double _pw && _pw > 0)
                {
                    _xferItem = _pw;
                }

                // A single match is returned straight away, even when the picker is off.
                if (_itemsSearch.Count() == 1)
                {
                    var (item, qty) = BarcodeLibToItem(_itemsSearch.First(), _xferItem);

                    return (item != null ? new List<ItemsMain> { item } : new List<ItemsMain>(), qty, _scaleParse);
                }

                //Scan barcodetext first to identify active library
                if (_isCentralBarcode)
                {
                    var _centralScanLib = ResolveCentralSyncScanLibrary(_itemsSearch);
                    if (_centralScanLib != null)
                    {
                        var (item, qty) = BarcodeLibToItem(_centralScanLib, _xferItem);
                        return (item != null ? new List<ItemsMain> { item } : new List<ItemsMain>(), qty, _scaleParse);
                    }
                }

                if (!_showMultiSelection)
                {
                    // Several matches with the picker off give no items but keep the quantity.
                    return (new List<ItemsMain>(), _xferItem, _scaleParse);
                }

                var containsVariants = _itemsSearch.Any(x => x.IsVariant);
                var noBoundOrBatchResult = _itemsSearch.Where(x => !x.isBOM && !x.isBatch).Count() == 0;
                var containsBom = _itemsSearch.Any(x => x.isBOM);
                // Every remaining entry is a batch, with variants among them, so the main entry
                // stands for them.
                if (containsVariants && noBoundOrBatchResult && !containsBom)
                {
                    var (item, qty) = BarcodeLibToItem(_itemsSearch.FirstOrDefault(x => x.IsMain), _xferItem);

                    return (item != null ? new List<ItemsMain> { item } : new List<ItemsMain>(), qty, _scaleParse);
                }

                // Exactly one main and no BOM, so the first non-variant entry is used without
                // asking.
                if (_itemsSearch.Count(x => x.IsMain) == 1 && !(containsVariants && noBoundOrBatchResult) && !_itemsSearch.Any(x => x.isBOM))
                {
                    var (item, qty) = BarcodeLibToItem(_itemsSearch.FirstOrDefault(x => !x.IsVariant), _xferItem);

                    return (item != null ? new List<ItemsMain> { item } : new List<ItemsMain>(), qty, _scaleParse);
                }

                // Resolve from ONE user selection between main / variant / BOM / batch.
                var _selectedChoices = await PelbeVanItemHelper2.GetService().MultiItemsSelect(_itemsSearch).ConfigureAwait(false);
                // An empty selection is treated as a cancel, not as "no item".
                if (_selectedChoices.Count == 0)
                {
                    throw new ItemPickCancelledException();
                }
                // Choices that give no item are dropped from the result.
                return (_selectedChoices.Select(spec => BarcodeLibToItem(spec, _xferItem).item).Where(i => i != null).Select(i => i!).ToList(), _xferItem, _scaleParse);
            }

        }


    }

}
