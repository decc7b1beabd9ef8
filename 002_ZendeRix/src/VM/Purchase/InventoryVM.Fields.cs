#nullable disable
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.InvetoryModel;

namespace ZendeRix.VM.Purchase
{
    /// <summary>
    /// Backing fields of the purchase screen's foreign-currency and payment parts, and the
    /// item-master lookup of the Excel import.
    /// </summary>
    public partial class InventoryVM
    {
        // Foreign currency: the header delegate the lines read, the home currency, a rate lookup
        // running, and the line list / document details whose changes are followed.
        private Func<(string Cur, double Rate)> _fxHeaderFn;
        private string _fxHome = "";
        private bool _fxRateLoading;
        private ObservableCollection<InventoryData> _fxHookedLines;
        private InvetoryMore _fxHookedMore;

        /// <summary>The currencies the document can be typed in: the home currency first, then those in use.</summary>
        public ObservableCollection<string> FxCurrencies { get; } = new ObservableCollection<string>();

        /// <summary>Set while the payment extras are written to the lines, so the changes they raise are not handled again.</summary>
        private bool _applyingPaymentExtras;

        /// <summary>
        /// Fills an imported row from the item master when the file names an existing item (by
        /// UID first, then by name); otherwise the row stays a new item carrying the file's name.
        /// </summary>
        private async Task AutofillImportRowFromDatabaseAsync(InventoryData row, string itemName, string uid)
        {
            row.NameSearch = itemName ?? "";
            var list = ItemsModel._itemList?.ItemList;
            if (list == null) return;

            ItemsMain match = null;
            if (!string.IsNullOrWhiteSpace(uid))
                match = list.FirstOrDefault(x => string.Equals(x.UID?.Trim(), uid.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null && !string.IsNullOrWhiteSpace(itemName))
                match = list.FirstOrDefault(x => string.Equals(x.Name?.Trim(), itemName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (match == null) return;

            row.IsNewItem = false;
            row.Item = match.ShallowCopy(true);
            row.NameSearch = row.Item.Name;
            row.UIDSearch = row.Item.UID;
            row.AssignTempSelectedItemSilent(match);
            await row.OnItemSelected(true);
        }
    }
}
