/*
 * Holds the purchase Excel header tables, a helper that flags an inventory row's item for update,
 * a holder for template select lists, and an async resolver that binds an imported row's UID and
 * item name to an item. The resolver tries several sources in turn: exact UID or code in the
 * in-memory master list, then exact name, UID or code matches, then the search library, then a
 * name-substring match in the master list. If none match, or any step throws, it leaves a new
 * temporary item on the row. MarkItemForUpdate runs afterwards on rows, turning row data such as
 * variants and batch numbers into item flags.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.IO.Compression;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using ZendeRix.Models;
using ZendeRix.Models.PartyStatementUpload;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.cs;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using ZendeRix.Models.DigitalPayment;
using Newtonsoft.Json;
using ZendeRix.Models.GpayModel;
using static ZendeRix.Constants;
using System.Net.Sockets;
using ZendeRix.DAL;
using static ZendeRix.Models.InvetoryModel.Purchase_model;
using ZendeRix.Pages.Messages;
using ZendeRix.Models.LiveChartsViewModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Models.SharedMD.CentralSyncModel;
using Microsoft.VisualBasic;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVM : ObservableObject
    {
        /// <summary>
        /// Canonical column headers for purchase Excel import.
        /// Alternate header text per column is defined in <see cref="PurchaseExcelHeaderAliases"/>.
        /// </summary>
        private static readonly string[] PurchaseExcelBaseHeaders =
        {
            "Item Name",
            "UID",
            "HSN",
            "Dept",
            "Category",
            "Sub category",
            "Brand",
            "Part no",
            "Qty",
            "Purchase price",
            "Purchase tax %",
            "Unit",
            "Disc %",
            "Is sale",
            "Selling price",
            "Sales tax %",
            "Online price",
            "MRP",
            "Location"
        };

        /// <summary>Accepted header labels per column.</summary>
        private static readonly Dictionary<string, string[]> PurchaseExcelHeaderAliases =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["Item Name"] = new[] { "Item Name", "ItemName", "Name" },
                ["UID"] = new[] { "UID", "Uid", "Item UID", "ItemUID", "Barcode", "Barcode/UID" },
                ["HSN"] = new[] { "HSN", "HSN Code", "HSNCODE", "Alias", "NameAli" },
                ["Dept"] = new[] { "Dept", "Department", "Dept Name" },
                ["Category"] = new[] { "Category", "Main Category", "Main" },
                ["Sub category"] = new[] { "Sub category", "Subcategory", "Sub Category", "Sub" },
                ["Brand"] = new[] { "Brand", "Brnd" },
                ["Part no"] = new[] { "Part no", "Part No", "PartNo", "Part Number", "Part" },
                ["Qty"] = new[] { "Qty", "Quantity", "Purchase Qty" },
                ["Purchase price"] = new[] { "Purchase price", "Unit purchase price", "Purchase Price", "Buying Price" },
                ["Purchase tax %"] = new[] { "Purchase tax %", "Purchase Tax %", "Purchase Tax", "Tax %" },
                ["Unit"] = new[] { "Unit", "Unit of purchase", "UOM", "UoM" },
                ["Disc %"] = new[] { "Disc %", "Disc. %", "Discount %", "Discount Percent" },
                ["Is sale"] = new[] { "Is sale", "Is Sale", "Sale" },
                ["Selling price"] = new[] { "Selling price", "Selling Price", "Sale price", "Sale Price", "S.Price" },
                ["Sales tax %"] = new[] { "Sales tax %", "Sales Tax", "Sales Tax %", "Selling Tax", "Selling tax %" },
                ["Online price"] = new[] { "Online price", "Online Price" },
                ["MRP"] = new[] { "MRP" },
                ["Location"] = new[] { "Location" }
            };
        /// <summary>
        /// Always returns true. It first syncs reminder days from the batch, then only raises
        /// IsUpdateItem on rows that are neither new nor already flagged, so new items never become
        /// update items here.
        /// </summary>
        private bool MarkItemForUpdate(InventoryData x)
        {
            SyncItemMasterReminderDaysFromBatch(x);
            // For example, VariantsQty 3 on an existing item with HasVariant false flags the row
            // for update and sets HasVariant true; once HasVariant is true this branch no longer
            // fires.
            if (x.itemVariant.VariantsQty > 0 && x.Item.moredetails.Variant.HasVariant == false)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }
                x.Item.moredetails.Variant.HasVariant = true;
            }
            // A non-empty batch number on an item that is not yet batch-enabled turns batch
            // tracking on for that item.
            if (!string.IsNullOrEmpty(x.InvDataMore.Batch.BatchNo) && x.Item.moredetails.HasBatch == false)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }
                x.Item.moredetails.HasBatch = true;
            }
            // A supplier that differs from the current supplier only flags the row; the item's
            // Supplier field is not changed here.
            if (SupplierX.Supplier != x.Item.Supplier)
            {
                if (!x.IsNewItem && !x.IsUpdateItem)
                {
                    x.IsUpdateItem = true;
                }
            }
            return true;
        }

        /// <summary>Select lists for the purchase template: departments, categories, sub categories and brands.</summary>
        private sealed class PurchaseTemplateSelectLists
        {
            public List<string> Depts { get; init; } = new List<string>();
            /// <summary>
            /// Categories are keyed by department name, and lookups ignore case.
            /// </summary>
            public Dictionary<string, List<string>> CategoriesByDept { get; init; } =
                new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Keys are built with SubKey, so a lookup must use the same trimmed "dept|category"
            /// form.
            /// </summary>
            public Dictionary<string, List<string>> SubsByDeptCategory { get; init; } =
                new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            public List<string> Brands { get; init; } = new List<string>();

            /// <summary>
            /// Trims both parts and maps null to empty, so (" Tools ", null) gives "Tools|" and
            /// (null, null) gives "|".
            /// </summary>
            public static string SubKey(string? dept, string? category) =>
                (dept?.Trim() ?? string.Empty) + "|" + (category?.Trim() ?? string.Empty);
        }

        /// <summary>
        /// Resolves one imported row against known items and writes the result into invRow, setting
        /// the Item, the search texts and the new, update and selected flags.
        /// </summary>
        private async Task ApplyItemUidTextLookupFromInventoryDataAsync(string? uid, string? itemName, InventoryData invRow)
        {
            // A UID that is only whitespace is treated as absent, so it is never used as a
            // temporary UID later.
            uid = uid?.Trim();
            if (string.IsNullOrWhiteSpace(uid))
                uid = null;
            // NameSearch is always overwritten, even with null. UIDSearch keeps its old value when
            // no UID was given.
            invRow.NameSearch = itemName;
            if (!string.IsNullOrWhiteSpace(uid))
                invRow.UIDSearch = uid;

            // With neither a name nor a UID the row's Item is left as it was.
            if (string.IsNullOrWhiteSpace(itemName) && string.IsNullOrWhiteSpace(uid))
                return;

            try
            {
                ItemsMain? match = null;
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    // Disabled items are skipped, and the UID may match either uidx or code. A
                    // null master list gives null here rather than an error.
                    match = ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                        x != null && !x.IsDisable &&
                        (string.Equals(x.uidx, uid, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(x.code, uid, StringComparison.OrdinalIgnoreCase)));
                }

                if (match == null)
                {
                    // Name text is also compared with uidx and code, so a name column that holds a
                    // barcode still finds the item.
                    match = ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                        x != null && !x.IsDisable && !string.IsNullOrWhiteSpace(itemName) &&
                        (string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(x.uidx, itemName, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(x.code, itemName, StringComparison.OrdinalIgnoreCase)));
                }

                if (match == null)
                {
                    // The item name is preferred as the search term, and the UID is used only when
                    // no name was given.
                    var lib = await PelbeVanItemHelper.SearchItemsMain(
                        !string.IsNullOrWhiteSpace(itemName) ? itemName : (uid ?? string.Empty),
                        ItemsType.goods,
                        true, true, true, true, true, true, false, false);
                    // Takes the first library result that matches the UID on UID, uidx or code
                    // (only when a UID exists), or matches the name against its name or UID
                    // fields.
                    var libHit = lib?.FirstOrDefault(x =>
                        (!string.IsNullOrWhiteSpace(uid) &&
                         (string.Equals(x.UID, uid, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(x.Item?.uidx, uid, StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(x.Item?.code, uid, StringComparison.OrdinalIgnoreCase))) ||
                        string.Equals(x.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Item?.Name, itemName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.UID, itemName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Item?.uidx, itemName, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Item?.code, itemName, StringComparison.OrdinalIgnoreCase));
                    // A library hit with no Item leaves match null, which falls through to the
                    // substring search.
                    match = libHit?.Item;

                    if (match == null)
                    {
                        // This is the loosest match: "Drill" would pick the first enabled item
                        // whose name contains it, such as "Drill Bit 5mm", in master list order.
                        match = ItemsModel._itemList?.ItemList?.FirstOrDefault(x =>
                            x != null && !x.IsDisable && !string.IsNullOrWhiteSpace(itemName) && x.Name != null &&
                            x.Name.Contains(itemName, StringComparison.OrdinalIgnoreCase));
                    }
                }

                if (match != null)
                {
                    // The row receives match.ShallowCopy(true) rather than the master list entry
                    // itself.
                    invRow.Item = match.ShallowCopy(true);
                    invRow.IsNewItem = false;
                    // A matched existing item is marked for update, not as new.
                    invRow.IsUpdateItem = true;
                    invRow.IsItemSelected = true;
                    // Search boxes now show the matched item's own UID and name. The name falls
                    // back to the imported text when the item has none.
                    invRow.UIDSearch = match.uidx ?? string.Empty;
                    invRow.NameSearch = match.Name ?? itemName;
                    // Row selection handling runs before returning, which skips the temporary
                    // shell below.
                    await invRow.OnItemSelected(InvSet.ShowVariant, true);
                    return;
                }
            }
            catch
            {
                // Keep a temporary item shell below; do not break Excel parse.
            }

            // Keep temp item only after full master + search-library attempts above.
            invRow.Item = new ItemsMain
            {
                Name = itemName
            };
            // Only a real UID is stored. It is flagged as temporary so it is not taken as the UID
            // of an existing item.
            if (!string.IsNullOrWhiteSpace(uid))
            {
                invRow.Item.UID = uid;
                invRow.Item.IsTempUID = true;
                invRow.UIDSearch = uid;
            }
            // New items are not flagged for update, which is the same rule that MarkItemForUpdate follows.
            invRow.IsNewItem = true;
            // Clears any update flag left over from an earlier resolution of the same row.
            invRow.IsUpdateItem = false;
            // Even a temporary item counts as selected, so the row stays in the import rather than
            // being left unresolved.
            invRow.IsItemSelected = true;
        }
    }
}
