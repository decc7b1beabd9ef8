using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM;

/// <summary>
/// The item search box used on many forms: what the search may list (children, variants,
/// batches, services, zero stock, non-sellable items), the results and the picked entry.
/// </summary>
public partial class UC_itemSearchVM : ObservableObject
{
    public bool HideChild { get; set; }
    public bool HideVariant { get; set; }
    public bool HideService { get; set; }
    public bool HideBatch { get; set; }

    /// <summary>List items with no stock too.</summary>
    public bool ShowZeroStock { get; set; }

    /// <summary>List items not enabled for sale or disabled.</summary>
    public bool IncludeNonSellable { get; set; }

    /// <summary>List only services.</summary>
    public bool ServicesOnly { get; set; }

    /// <summary>UID left out of the results (a line's own item).</summary>
    public string ExcludeUID { get; set; } = "";

    [ObservableProperty] private List<ItemsSearchLibrary> _itemSearchList = new();
    [ObservableProperty] private bool _itemSearchShow;
    [ObservableProperty] private ItemsSearchLibrary? _selectedNameSearchItem;

    /// <summary>Searches by name, code or barcode with the box's options.</summary>
    public async Task ItemNameSearch(string searchKey, ItemsType type)
    {
        var mode = ServicesOnly ? ItemsType.service : type;
        await PelbeVanInvoiceHelper.ItemNameSearch(this, searchKey, mode, HideChild, HideVariant, HideBatch,
            hideService: HideService && !ServicesOnly, includeZeroStock: ShowZeroStock);
        if (!IncludeNonSellable && ItemSearchList != null)
        {
            var sellable = ItemSearchList.Where(x => x.Item == null || (x.Item.AllowSales && !x.Item.IsDisable)).ToList();
            if (sellable.Count != ItemSearchList.Count)
            {
                ItemSearchList = sellable;
                ItemSearchShow = sellable.Count > 0;
            }
        }
    }

    /// <summary>
    /// The picked entry as an item: a child code, variant, batch or unit entry becomes a copy of
    /// its item set to that code. Null when nothing is picked.
    /// </summary>
    public ItemsMain? ConvertLibraryToItems() =>
        SelectedNameSearchItem == null ? null : PelbeVanItemHelper.BarcodeLibToItem(SelectedNameSearchItem).Item1;
}
