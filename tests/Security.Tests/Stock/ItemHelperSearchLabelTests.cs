using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace Security.Tests.ItemHelperSearchLabel;

/// <summary>The item search of the sale screen.</summary>
[Collection("db")]
public class ItemHelperSearchLabelTests
{
    public ItemHelperSearchLabelTests(DbFixture db) { }

    [Fact]
    public async Task Sale_mode_search_lists_an_entry_that_has_no_item_instead_of_throwing()
    {
        string key = "Q" + Guid.NewGuid().ToString("N")[..6].ToUpper();
        var entry = new ItemsModel.ItemsSearchLibrary { UID = key, Name = "Loose " + key }; // an entry with no item, as the disabled filter allows
        var set = SettingsModel._PelbevanSet;
        bool wasSale = set.isSale;
        set.isSale = true;
        ItemsModel._itemList.ItemSearchList.Add(entry);
        try
        {
            var found = await PelbeVanItemHelper.SearchItemsMain(key, ItemsType.goods, false, false, false, false);
            var found2 = await PelbeVanItemHelper.SearchItemsMain(key, ItemsType.goods, false, false, false, false, includeNonSellable: false);
            Assert.Contains(entry, found);
            Assert.Contains(entry, found2);
        }
        finally
        {
            ItemsModel._itemList.ItemSearchList.Remove(entry);
            set.isSale = wasSale;
        }
    }
}
