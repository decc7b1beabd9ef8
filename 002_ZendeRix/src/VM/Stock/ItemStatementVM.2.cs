/*
 * Loads a statement view for one item. The constructor stores the given id and starts loading
 * without waiting for it, so the item and variant data arrive after construction returns. Loading
 * refreshes the shared item list, copies the item whose uidx matches, and then rebuilds the
 * variant choices. The choices are an "All" row first, then the values that preferences define for
 * the item's variant type, then any variants stored in the database that are not already listed. A
 * double-click on a statement row opens that row's bill.
 */
using Microsoft.VisualBasic.FileIO;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Properties.language;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Stock
{
    public class ItemStatementVM : ItemStatementModel
    { public ItemStatementVM(string id = "")
        {
            NewItemMoldel.UID = id;
            // Not awaited, because initialize is async void.
            initialize();
        }

        public async void initialize()
        {
            await itemdata();
            await LoadActiveLocation();
            
        }

        public ICommand ItemstatDoubleBtn => new RelayCommand<StatementSingleItem>(ItemstatDoubleClick);
        private async void ItemstatDoubleClick(StatementSingleItem obj)
        {
            if ( obj != null ) {
                await PelbeVanItemHelper.ShowItemStatementBill(obj);
            }
        }

        private async Task itemdata()
        {
            await PelbeVanItemHelper.LoadItems();

            // Reads the shared list after LoadItems has refreshed it. If no item matches,
            // NewItemMoldel is left as it was.
            ItemsMain? selItem =  ItemsModel._itemList.ItemList.FirstOrDefault(x=> x.uidx == NewItemMoldel.uidx);
            if (selItem != null)
            {
                NewItemMoldel = selItem.ShallowCopy(true);
                
            }
            await LoadVariantOptions();
        }

        private async Task LoadVariantOptions()
        {
            // A null HasVariant counts as false. An early return leaves both the variant list and
            // SearchStatement.ItemVariant untouched.
            if (NewItemMoldel.moredetails is null || NewItemMoldel.moredetails.Variant?.HasVariant != true) return;
            var t = NewItemMoldel.moredetails;
            if (t.itemVariant == null)
            {
                t.itemVariant = new();
            }
            

            ItemVariant? vo = t.itemVariant;
            // Clearing lets each call rebuild the list rather than add to it.
            vo.Variants.Clear();

            var srv = new List<PurchaseVariants>();
            {
                // Rows with mode 'items' come first, then the newest id. The duplicate check below
                // keeps the first copy seen, so those rows win whenever idx and Name match.
                string query = "SELECT `moredetails` FROM `itemvariant` WHERE `refno` = '" + PelbeVanDb.MEs(NewItemMoldel.uidx) + "' ORDER BY (`mode` = 'items') DESC, `id` DESC;";
                await foreach (var json in PelbeVanDb.MySQLStreamAsync(query, r =>
                    r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails")))
                {
                    // A NULL column reads as "{}". A row that fails to deserialize is skipped.
                    var t1 = ZendeRixHelper.TryDeserialize<ItemVariant>(json);
                    if (t1 == null) continue;

                    foreach (var v in t1.Variants)
                        if (!srv.Any(x => x.idx == v.idx && x.Name == v.Name))
                            srv.Add(v.ShallowCopy());
                }
            }

            var def = new PurchaseVariants();
            def.idx = 0;
            def.Name = lang.All;
            // default row
            var all = def;
            // The "All" row with idx 0 is always first in the list.
            vo.Variants.Add(all);

            // pref variant types
            var pref = PelbevanPref._itemsVariants ??= new();
            // Preferences load only while the type list is empty.
            if (!pref.TypeList.Any())
                await pref.LoadFromPref();

            pref = PelbevanPref._itemsVariants;
            string? vtype = NewItemMoldel.moredetails.Variant.VType;
            // Without a stored type, the first database variant that has a Type is used. If none
            // has one, vtype is "", pt is null and no preference values are added.
            if (string.IsNullOrEmpty(vtype))
                vtype = srv.FirstOrDefault(x => !string.IsNullOrEmpty(x.Type))?.Type ?? "";
            ItemsVariantsPref.ItemsVariantType? pt = string.IsNullOrEmpty(vtype) ? null : pref?.TypeList.FirstOrDefault(x => x.Type == vtype);

            if (pt?.ValueList != null)
            {
                foreach (var v in pt.ValueList)
                {
                    // idx 0 is kept for the "All" row.
                    if (v.idx == 0) continue;

                    if (!vo.Variants.Any(x => x.idx == v.idx && x.Name == v.Name))
                    {
                        // HasCode with Unique gives MultiCode. HasCode without Unique gives
                        // SingleCode. Without HasCode, both flags are false.
                        vo.Variants.Add(new PurchaseVariants
                        {
                            idx = v.idx,
                            Name = v.Name,
                            Type = pt.Type,
                            SingleCode = (v.HasCode && !v.Unique),
                            MultiCode = (v.HasCode && v.Unique)

                        });
                    }
                }
            }

            // dodaj jošte not found iz baze na kraj
            foreach (var v in srv)
            {
                // Database variants missing from the preferences go after the preference values.
                if (v.idx == 0) continue;
                if (!vo.Variants.Any(x => x.idx == v.idx && x.Name == v.Name))
                    vo.Variants.Add(v);
            }
            // The statement filter starts on "All".
            SearchStatement.ItemVariant = all;
        }



    }

}
