using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {

        /// <summary>
        /// Matches typed text to a stock item: the in-memory list first, then a database search,
        /// otherwise a new unsaved item. A blank or whitespace name only updates NameSearch and
        /// leaves the row otherwise unchanged.
        /// </summary>
        public async Task CreateNewItem(string itemName, InventoryData invRow)
        {
            // Set first so the typed text stays on the row even when no match is found or the
            // lookup throws.
            invRow.NameSearch = itemName;

            if (!string.IsNullOrWhiteSpace(itemName))
            {
                try
                {
                    // 1. Local memory load lookup first (fast)
                    ItemsMain item = ItemsModel._itemList?.ItemList
                        ?.FirstOrDefault(x => x.Name?.Trim().ToLower() == itemName.Trim().ToLower());

                    // 2. If not found in local memory, search database (db logic)
                    if (item == null)
                    {
                        var searchResult = await PelbeVanItemHelper.SearchItemsMain(
                            text: itemName,
                            type: ItemsType.goods,
                            exactSearch: true,
                            uidSearch: true,
                            nameSearch: true,
                            codeSearch: true,
                            barcodeSearch: true,
                            searchLibrary: true,
                            searchDeleted: false);

                        // The search may return loose hits, so prefer one whose name, UID, uidx or
                        // code equals the typed text, ignoring case.
                        var match = searchResult?.FirstOrDefault(x =>
                            string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.Item?.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.UID, itemName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.Item?.uidx, itemName, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(x.Item?.code, itemName, StringComparison.OrdinalIgnoreCase));

                        if (match?.Item == null)
                        {
                            // No exact hit: take the first result carrying an item, else the first
                            // enabled local item whose name contains the text. Unlike the first
                            // lookup, the text is not trimmed here.
                            item = searchResult?.FirstOrDefault(x => x.Item != null)?.Item
                                ?? ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                                    x != null
                                    && !x.IsDisable
                                    && x.Name != null
                                    && x.Name.Contains(itemName, StringComparison.OrdinalIgnoreCase));
                        }
                        else
                        {
                            item = match.Item;
                        }
                    }

                    if (item != null)
                    {
                        invRow.Item = item.ShallowCopy(true);
                        invRow.IsNewItem = false;
                        invRow.IsUpdateItem = true;
                        invRow.IsItemSelected = true;
                        invRow.UIDSearch = item.uidx ?? string.Empty;
                        invRow.NameSearch = item.Name ?? itemName;
                        // Returning here keeps a matched row from being turned into a new item
                        // below.
                        await invRow.OnItemSelected(InvSet.ShowVariant, true);
                        return;
                    }
                }
                catch
                {
                }
                // Reached when nothing matched or the lookup threw; the row becomes a new item
                // named exactly as typed.
                invRow.Item = new ItemsMain { Name = itemName };
                invRow.IsNewItem = true;
                invRow.IsUpdateItem = false;
                invRow.IsItemSelected = true;
            }
        }
    }
}
