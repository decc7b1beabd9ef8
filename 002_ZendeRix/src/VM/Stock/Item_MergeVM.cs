/*
 * Merges a duplicate stock item (the "wrong" item) into a chosen master item. MergeFn first checks
 * that both UIDs are set and differ, then asks the user to confirm. It reconciles the two items'
 * CodeAdv values and runs one SQL batch that repoints every referencing table to the master UID
 * and then deletes the wrong item's row. Only if that batch reports success does it remove the
 * wrong item from the in-memory lists, refresh stock, write a user log and call CloseFn.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Stock
{
    public class Item_MergeVM : ItemMergeModel
    {
        [JsonIgnore]
        public IAsyncCommand MergeBtn => new RelayCommandAsync(MergeFn);

        [JsonIgnore]
        public Action CloseFn { get; set; }

        private async Task MergeFn(object obj)
        {
            // Treats whitespace-only UIDs as missing, so no query runs unless both sides are
            // chosen.
            if (string.IsNullOrWhiteSpace(SelectUID) || string.IsNullOrWhiteSpace(WrongUID))
            {
                MessageBox2.GetService()
                    .Alert("Please select both Master Item and Wrong Item.", "Item Merge", MessageType.Notification);
                return;
            }

            // The comparison ignores case, so "AB12" and "ab12" count as the same item and the
            // merge is refused.
            if (string.Equals(SelectUID, WrongUID, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox2.GetService()
                    .Alert("Master and Wrong items must be different.", "Item Merge", MessageType.Notification);
                return;
            }

            // Any result other than Yes leaves the database and the lists untouched.
            if (await MessageBox2.GetService().ShowMD("Are you sure to Merge this item??", "Confirm Deletion") == Constants.MessageBoxResult.Yes)
            {
                // Copies the UIDs and display names into locals for the user log written after the
                // merge. A missing item name falls back to "".
                var masterUid = SelectUID;
                var masterName = SelectedItem?.Name ?? "";
                var wrongUid = WrongUID;
                var wrongName = WrongItem?.Name ?? "";
                // Both UIDs are escaped before they are placed inside the quoted SQL literals
                // below.
                var selectUidSql = MySqlConnector.MySqlHelper.EscapeString(SelectUID);
                var wrongUidSql = MySqlConnector.MySqlHelper.EscapeString(WrongUID);
                string CodeAdv1 = await PelbeVanDb.MySQLStringAsync($"select CodeAdv from items where `UID`= '{selectUidSql}'");
                string CodeAdv2 = await PelbeVanDb.MySQLStringAsync($"select CodeAdv from items  where `UID`='{wrongUidSql}'");
                var codeAdv1Sql = MySqlConnector.MySqlHelper.EscapeString(CodeAdv1 ?? string.Empty);
                var codeAdv2Sql = MySqlConnector.MySqlHelper.EscapeString(CodeAdv2 ?? string.Empty);
                // If the master's CodeAdv is exactly "", the master takes the wrong item's code.
                // Otherwise, codeadv rows whose maincode equals the wrong item's code are moved to
                // the master's code.
                if (CodeAdv1 == "")
                {
                    await PelbeVanDb.MySQLWorkAsync($"update items set CodeAdv='{codeAdv2Sql}' where `UID`= '{selectUidSql}'  ");
                }
                else
                {
                    await PelbeVanDb.MySQLWorkAsync($"update codeadv set maincode='{codeAdv1Sql}' where `maincode`= '{codeAdv2Sql}'  ");
                }
                // A single batch of fourteen UPDATE statements repoints the UID-bearing columns
                // from the wrong UID to the master UID. This includes both the prd_id and
                // ingredient_id columns of production. The DELETE of the wrong item comes last,
                // after everything that referenced it has been moved. "Item merged!" is passed
                // through to MySQLWorkAsync, and the block below runs only when that call returns
                // true.
                if (await PelbeVanDb.MySQLWorkAsync($"UPDATE `stocktransfer` SET `uid`='{selectUidSql}' WHERE `uid`='{wrongUidSql}'; UPDATE `inventory` SET `uid`='{selectUidSql}' WHERE `uid`='{wrongUidSql}'; UPDATE `goodsreceipt` SET `uid`='{selectUidSql}' WHERE `uid`='{wrongUidSql}'; UPDATE `lpo` SET `uid`='{selectUidSql}' WHERE `uid`='{wrongUidSql}'; UPDATE `purchaserequesition` SET `uid`='{selectUidSql}' WHERE `uid`='{wrongUidSql}'; UPDATE `itemvariant` SET `refno`='{selectUidSql}' WHERE `refno`='{wrongUidSql}'; UPDATE `batches` SET `uid`='{selectUidSql}' WHERE `uid`='{wrongUidSql}'; UPDATE `sales_items` SET `ItemID`='{selectUidSql}' WHERE `ItemID`='{wrongUidSql}'; UPDATE `sales_items_temp` SET `ItemID`='{selectUidSql}' WHERE `ItemID`='{wrongUidSql}'; UPDATE `estimate` SET `ItemID`='{selectUidSql}' WHERE `ItemID`='{wrongUidSql}'; UPDATE `orders` SET `ItemID`='{selectUidSql}' WHERE `ItemID`='{wrongUidSql}'; UPDATE `production` SET `prd_id`='{selectUidSql}' WHERE `prd_id`='{wrongUidSql}'; UPDATE `production` SET `ingredient_id`='{selectUidSql}' WHERE `ingredient_id`='{wrongUidSql}'; UPDATE `preproduction` SET `ItemIDPre`='{selectUidSql}' WHERE `ItemIDPre`='{wrongUidSql}'; DELETE FROM `items` WHERE `uid`='{wrongUidSql}';","Item merged!")) {
                    // Removes the deleted item from both the cached item list and the search list
                    // so it no longer shows in pickers.
                    var itemListRemove = _itemList.GetItemByUid(WrongUID);
                    if (itemListRemove != null) { _itemList.RemoveItemList(itemListRemove); }
                    _itemList.ItemSearchList.RemoveAll(x => x.UID == WrongUID);
                    // Stock is refreshed before logging. The log records the master UID, the
                    // master's tax-inclusive selling price (0 if none), and both UID/name pairs.
                    await PelbeVanItemHelper.RefreshItemStock();
                    await PelbeVanItemHelper.InsertUserLogs(masterUid, SelectedItem?.SellingPriceWtax??0, "Item Merge", "items", "Merge", false, masterUid, masterName, wrongUid, wrongName);
                    CloseFn?.Invoke();
                }
            }
        }
    }
}
