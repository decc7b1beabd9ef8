/*
 * Tests three item lookups used by the sale screen. The first is the in-memory item search, with
 * an entry that has no item behind it. The second is the label data of a variant code, read by two
 * lookup paths. The third is the department menu built by LoadItems. Each test makes unique keys
 * from a fresh GUID so rows from other tests cannot match. Shared static state (the settings flag,
 * the search list, the category menu) is changed in place. The search test restores what it
 * changed in finally.
 */
using Security.Tests.Db;
using Security.Tests.VM;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace Security.Tests.ItemHelperSearchLabel;

/// <summary>The item search of the sale screen and the label data of a variant code.</summary>
[Collection("db")]
public class ItemHelperSearchLabelTests
{
    public ItemHelperSearchLabelTests(DbFixture db) { }

    [Fact]
    public async Task Sale_mode_search_lists_an_entry_that_has_no_item_instead_of_throwing()
    {
        // A random upper-case key keeps every other search-list entry out of the result.
        string key = "Q" + Guid.NewGuid().ToString("N")[..6].ToUpper();
        var entry = new ItemsModel.ItemsSearchLibrary { UID = key, Name = "Loose " + key }; // an entry with no item, as the disabled filter allows
        var set = SettingsModel._PelbevanSet;
        // SettingsModel._PelbevanSet is shared static state, so the sale flag is saved here and
        // put back in finally.
        bool wasSale = set.isSale;
        set.isSale = true;
        // The entry is placed straight into the in-memory search list, with no `items` row behind
        // it. The search must therefore cope with a library entry that has no item.
        ItemsModel._itemList.ItemSearchList.Add(entry);
        try
        {
            var found = await PelbeVanItemHelper.SearchItemsMain(key, ItemsType.goods, false, false, false, false);
            // The second call passes includeNonSellable false, and both calls must still return
            // the entry.
            var found2 = await PelbeVanItemHelper.SearchItemsMain(key, ItemsType.goods, false, false, false, false, includeNonSellable: false);
            Assert.Contains(entry, found);
            Assert.Contains(entry, found2);
        }
        finally
        {
            // The finally block removes the entry and restores the flag even when an assertion
            // fails, so later tests see the list as it was.
            ItemsModel._itemList.ItemSearchList.Remove(entry);
            set.isSale = wasSale;
        }
    }

    [Fact]
    public async Task Variant_label_shows_the_parents_dates_as_the_main_item_label_does()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("items", "codeadv");
        string uid = "L" + Guid.NewGuid().ToString("N")[..6];
        // The parent item holds the dates. The `codeadv` row is the variant, with code uid + "C"
        // and maincode pointing back to the parent.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`mfgdate`,`expdate`,`moredetails`) VALUES (@u, 'Jam', 'NOS', '2025-01-10', '2026-03-05', '{}'); " +
            "INSERT INTO `codeadv` (`Code`,`maincode`,`Name`,`moredetails`) VALUES (CONCAT(@u, 'C'), @u, 'Jam small', '{}');",
            new Dictionary<string, object?> { ["@u"] = uid });

        var get = new BarcodeModel.BarcodeSingle();
        // Get and GetItemDataFast are two separate lookup paths for the same variant code. Each
        // must fall back to the parent's dates.
        await PelbeVanItemHelper.Get(get, uid + "C", ItemType.Child, "1");
        var fast = new BarcodeModel.BarcodeSingle();
        await PelbeVanItemHelper.GetItemDataFast(fast, ItemType.Child, uid + "C", 1);

        // Dates stored as yyyy-MM-dd come back as dd-MM-yyyy, so 2026-03-05 becomes 05-03-2026 and
        // 2025-01-10 becomes 10-01-2025.
        Assert.True(get.ExpireDate == "05-03-2026" && get.ManDate == "10-01-2025", screen + " Get: " + get.ExpireDate + " / " + get.ManDate);
        Assert.True(fast.ExpireDate == "05-03-2026" && fast.ManDate == "10-01-2025", screen + " Fast: " + fast.ExpireDate + " / " + fast.ManDate);
    }

    [Fact]
    public async Task A_hidden_department_stays_off_the_menu_built_at_start()
    {
        var screen = VmDb.Screen();
        await VmDb.Tables("items", "category", "maincat", "pelbevan_pref");
        string tag = Guid.NewGuid().ToString("N")[..6];
        // PosOff true in the category's moredetails marks the Drinks department as hidden. Each
        // department gets one item, so both would appear without that flag.
        await PelbeVanDb.MySQLWorkAsync("INSERT INTO `category` (`Category`,`moredetails`) VALUES (@h, '{\"PosOff\":true}'); " +
            "INSERT INTO `items` (`UID`,`Name`,`Quantityin`,`Category`,`moredetails`) VALUES (CONCAT('H', @t), 'Tea', 'NOS', @h, '{}'), (CONCAT('B', @t), 'Bun', 'NOS', @b, '{}');",
            new Dictionary<string, object?> { ["@t"] = tag, ["@h"] = "Drinks" + tag, ["@b"] = "Bakery" + tag });
        // Clearing the menu first means every tile read below was put there by LoadItems.
        ItemsModel._itemCategory.Data.Clear(); // the menu as it stands before the first load

        await PelbeVanItemHelper.LoadItems();

        var tiles = ItemsModel._itemCategory.Data.Select(x => x.Category).ToList();
        // The message lists every tile that was built, so a failure shows what the menu held.
        Assert.True(tiles.Contains("Bakery" + tag) && !tiles.Contains("Drinks" + tag), screen + " " + string.Join(",", tiles));
    }
}
