/*
 * Small helpers for item lists. One removes every matching item from an observable collection.
 * Another holds CodeAdv rows, builds SQL INSERT text for rows not yet stored, and copies or clears
 * itself. A third holds a lazily created ItemStock collection.
 */
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace ZendeRix.Models
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns the number of items removed, which is 0 when nothing matches.
        /// </summary>
        public static int Remove<T>(this ObservableCollection<T> coll, Func<T, bool> condition)
        {
            // Matches are copied to a list first, so removing them does not alter the collection
            // while it is being enumerated.
            var itemsToRemove = coll.Where(condition).ToList();

            foreach (var itemToRemove in itemsToRemove)
            {
                coll.Remove(itemToRemove);
            }

            return itemsToRemove.Count;
        }
    }
    public class CodeAdvModel : IDisposable
    {
        private CodeAdv _codeAdv;
        public CodeAdv _CodeAdv
        {
            get { return _codeAdv ?? (_codeAdv = new CodeAdv()); }
            set
            {
                if (_codeAdv == value)
                    return;
                _codeAdv = value;
            }
        }

        /// <summary>
        /// Reads the rows of the passed model, not this instance's; a null argument or null Data
        /// throws. Rows with dbFlag set are skipped. The result is the concatenated statements, or
        /// empty when every row is already stored.
        /// </summary>
        public string SaveSql(CodeAdvModel? _Data)
        {
            StringBuilder bilder = new();
            int value = _Data!.Data!.Count;
            foreach (CodeAdv data in _Data.Data!)
            {
                if (!data.dbFlag)
                {
                    if (data.Code == string.Empty)
                    {
                        // Builds an empty code from maincode, a fixed middle part and a counter
                        // that starts at the row count. With 3 rows and maincode "A", codes run
                        // A10000003, A10000004. The code is written onto the row itself, so it
                        // stays set after the call.
                        data.Code = data.maincode + "1000000" + value;
                        value++;
                    }
                    // Text values pass through PelbeVanDb.MEs before being quoted. Numbers use
                    // ToString(), so their format follows the current culture.
                    bilder.Append("INSERT INTO `codeadv` (`Code`, `Name`, `Alias`, `qty`, `price`,`price1`,`price2`,`maincode`,`qtyin`,`mrp`) VALUES('" + PelbeVanDb.MEs(data.Code ?? "") + "', '" + PelbeVanDb.MEs(data.Name) + "', '" + PelbeVanDb.MEs(data.Alias) + "', '" + data.qty.ToString() + "', '" + data.price.ToString() + "','" + data.price1.ToString() + "','" + data.price2.ToString() + "','" + PelbeVanDb.MEs(Convert.ToString(data.maincode) ?? "") + "','" + PelbeVanDb.MEs(Convert.ToString(data.qtyin) ?? "") + "','" + data.mrp.ToString() + "');");
                }
            }
            return bilder.ToString();
        }

        public CodeAdvModel ShallowCopy()
        {
            CodeAdvModel obj = (CodeAdvModel)this.MemberwiseClone();
            // Without a new collection, the clone would share the original's rows. Each row is
            // copied through its own ShallowCopy, while _codeAdv stays shared.
            obj.Data = new ObservableCollection<CodeAdv>();
            foreach(var item in this.Data)
            {
                obj.Data.Add(item.ShallowCopy());
            }
            return obj;
        }

        public void Dispose()
        {
            // Reading _CodeAdv creates a CodeAdv if none exists, and that object is then disposed.
            this._CodeAdv.Dispose();
            // Rows are only removed from Data, not disposed.
            this.Data.Clear();
        }

        public ObservableCollection<CodeAdv> Data { get; set; } = new ObservableCollection<CodeAdv>();
    }
    public class ItemStockList
    {
        private ObservableCollection<ItemStock> _Data;
        public ObservableCollection<ItemStock> Data
        {
            // The collection is created on first read and again after being set to null, so the
            // getter never returns null.
            get { return _Data ?? (_Data = new ObservableCollection<ItemStock>()); }
            set { _Data = value; }
        }
    }
}
