/*
 * Builds a reorder report of items whose stock has fallen to or below their reorder level, and
 * holds the filter state a view binds to. The category filters cascade: setting Department
 * refreshes the main-category list, and setting mainCat refreshes the sub-category list.
 * SupplierList merges suppliers with customers flagged allowInvd. Each search first rebuilds the
 * `reorderlevel` table from items, inventory and sales, then runs a filtered select over it and
 * streams the rows into Reorderlist.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace ZendeRix.VM.Stock
{
    public partial class ReorderReportVM : ObservableObject
    {
        public partial class ReorderSingle : ObservableObject
        {
            /// <summary>
            /// MemberwiseClone copies the four backing fields; strings are immutable and the rest
            /// are doubles, so later edits to one object's properties do not change the other.
            /// </summary>
            public ReorderSingle ShallowCopy()
            {
                return (ReorderSingle)this.MemberwiseClone();
            }
           [ObservableProperty]
            private string _uID = string.Empty;
            [ObservableProperty]
            private string _name = string.Empty;
            [ObservableProperty]
            private double _stock;
            [ObservableProperty]
            private double _reorderlevel;
        }
        [ObservableProperty]
        private bool _progressBar;
        [ObservableProperty]
        private string _supplier = string.Empty;
        /// <summary>
        /// The whole list is replaced by SupplierListLoad, which raises its change notification,
        /// because this auto-property does not.
        /// </summary>
        public IList<ZendeRix.Models.SupplierModel.Supplier_model> SupplierList { get; set; } = new List<ZendeRix.Models.SupplierModel.Supplier_model>();


        /// <summary>
        /// Created on first read by the Reorderlist getter.
        /// </summary>
        private ObservableCollection<ReorderSingle> _reorderlist;
        [ObservableProperty]
        private string _search = string.Empty;

        /// <summary>
        /// Loads suppliers only and runs no report.
        /// </summary>
        public ReorderReportVM() : this(false) { }
        /// <summary>
        /// Neither returned task is awaited, so construction finishes before the suppliers or the
        /// report arrive. With loadReorderOnly true, the search applies only the text filter.
        /// </summary>
        public ReorderReportVM(bool loadReorderOnly)
        {
            SupplierListLoad();
            if (loadReorderOnly)
            {
                SearchClick(loadReorderOnly);
            }
        }
        /// <summary>
        /// Awaits the supplier load, then appends every customer with allowInvd, mapping Name, id,
        /// address, MobNo and GSTIN onto supplier fields. With 3 suppliers and 2 such customers,
        /// the list holds 6 entries when DefaultAll is set (a leading "All" with empty SupplierId)
        /// and 5 otherwise.
        /// </summary>
        public async Task SupplierListLoad(bool DefaultAll = true)
        {
            await ZendeRix.Models.SupplierModel._SupplierList.LoadSupplier();
            if (DefaultAll)
            {
                var firstHalf = new List<ZendeRix.Models.SupplierModel.Supplier_model>() { new ZendeRix.Models.SupplierModel.Supplier_model() { Supplier = "All", SupplierId = "" } }.Concat(ZendeRix.Models.SupplierModel._SupplierList.Supplier);
                SupplierList = firstHalf.Concat(CrmStatic._customerList.customer.Where(x => x.moredetails.cusmores.allowInvd).Select(x => new ZendeRix.Models.SupplierModel.Supplier_model() { Supplier = x.Name, SupplierId = x.id, ShopAddress = x.address, SupplierMob = x.MobNo, GST = x.GSTIN })).ToList();
            }
            else
            {
                SupplierList = ZendeRix.Models.SupplierModel._SupplierList.Supplier.Concat(CrmStatic._customerList.customer.Where(x => x.moredetails.cusmores.allowInvd).Select(x => new ZendeRix.Models.SupplierModel.Supplier_model() { Supplier = x.Name, SupplierId = x.id, ShopAddress = x.address, SupplierMob = x.MobNo, GST = x.GSTIN })).ToList();
            }
            OnPropertyChanged(nameof(SupplierList));

        }

        private string _Department = string.Empty;

        /// <summary>
        /// Recomputed on every read: "All", then the distinct non-empty categories sorted. For
        /// categories "Tea", "Bakery", "Tea" and "", it gives All, Bakery, Tea.
        /// </summary>
        public IList<string> deptList => new List<string> { "All" }.Concat(ItemsModel._itemList.ItemList.Where(x => !string.IsNullOrEmpty(x.Category)).Select(x => x.Category)
        .Distinct().OrderBy(x => x).Select(x => (x))).ToList();
        public string Department
        {
            get { return _Department; }
            // mainList and ShowMainList are derived from Department, so they are notified here.
            // mainCat and SubCat keep their values.
            set
            {
                _Department = value;
                OnPropertyChanged(nameof(Department));
                OnPropertyChanged(nameof(mainList));
                OnPropertyChanged(nameof(ShowMainList));
            }
        }


        public IList<string> mainList => LoadMainList();
        /// <summary>
        /// Returns an empty list for a null, empty or "All" department, which makes ShowMainList
        /// false. Otherwise it returns "All" plus the distinct main values within that department.
        /// </summary>
        public IList<string> LoadMainList()
        {
            if (Department == null || Department == "" || Department == "All")
            {
                return new List<string>();
            }

            return new List<string> { "All" }.Concat(ItemsModel._itemList.ItemList.Where(x => x.Category == Department && !string.IsNullOrEmpty(x.main)).Select(x => x.main)
                   .Distinct().OrderBy(x => x).Select(x => (x))).ToList();
        }

        /// <summary>
        /// True only when at least one real main category exists beyond the leading "All".
        /// </summary>
        public bool ShowMainList => mainList.Count > 1;


        private string _mainCat = string.Empty;
        public string mainCat
        {
            get { return _mainCat; }
            // Notifies subList and ShowSubList, which both read mainCat.
            set
            {
                _mainCat = value;
                OnPropertyChanged(nameof(mainCat));
                OnPropertyChanged(nameof(subList));
                OnPropertyChanged(nameof(ShowSubList));
            }
        }

        public IList<string> subList => LoadSubList();
        /// <summary>
        /// Sub values must match both the current Department and mainCat, and an empty, null or
        /// "All" mainCat gives an empty list.
        /// </summary>
        public IList<string> LoadSubList()
        {
            if (mainCat == null || mainCat == "" || mainCat == "All")
            {
                return new List<string>();
            }
            return new List<string> { "All" }.Concat(ItemsModel._itemList.ItemList
                            .Where(x => x.Category == Department && x.main == mainCat && !string.IsNullOrEmpty(x.sub))
                            .Select(x => x.sub).Distinct().OrderBy(x => x).Select(x => (x)))
                            .ToList();
        }



        public bool ShowSubList => subList.Count > 1;

        private string _SubCat = "";
        public string SubCat
        {
            get { return _SubCat; }
            set
            {
                _SubCat = value;
                OnPropertyChanged(nameof(SubCat));

            }
        }


        public ObservableCollection<ReorderSingle> Reorderlist
        {
            // The setter swaps the collection without raising a change notification.
            get { return _reorderlist ?? (_reorderlist = new ObservableCollection<ReorderSingle>()); }
            set
            {
                if (_reorderlist != value)
                {
                    _reorderlist = value;
                }
            }
        }
        private void AddToList(ReorderSingle reorder)
        {
            // Adds a copy, so the list never holds the caller's object.
            Reorderlist.Add(reorder.ShallowCopy());
            OnPropertyChanged(nameof(Reorderlist));
        }


        /// <summary>
        /// Excluded from JSON. Each read returns a new command that runs Searched.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(async _ => await Searched());
        public async Task Searched()
        {
            await SearchClick(false);
        }

     


        /// <summary>
        /// Builds the extra WHERE clauses. Search text matches a substring of either uid or Name.
        /// Category, main, sub and supplier clauses are added only when loadReorderOnly is false,
        /// and main and sub are also skipped when empty.
        /// </summary>
        public async Task SearchClick(bool loadReorderOnly)
        {
            string _conditions = "";
            if (!string.IsNullOrEmpty(Search))
            {
                string searchText = PelbeVanDb.MEs(Search);
                _conditions += " AND (i.uid LIKE '%" + searchText + "%' OR i.Name LIKE '%" + searchText + "%') ";
            }

            if (Department != "All" && !loadReorderOnly)
            {
                _conditions += " And i.Category ='" + PelbeVanDb.MEs(Department) + "' ";
            }
            if (mainCat != "All" && !loadReorderOnly && !string.IsNullOrEmpty(mainCat)) { _conditions += " And i.main ='" + PelbeVanDb.MEs(mainCat) + "' "; }
            if (SubCat != "All" && !loadReorderOnly && !string.IsNullOrEmpty(SubCat)) { _conditions += " And i.sub ='" + PelbeVanDb.MEs(SubCat) + "' "; }
            if (Supplier != "All" && !loadReorderOnly) { _conditions += " And i.Supplier ='" + PelbeVanDb.MEs(Supplier) + "' "; }
            // The table is rebuilt before the select so the report reads fresh stock figures.
            await moveReorderlevel();
            var stock = PelbeVanItemHelper.StockQuery(false, "", "", "");

            // Keeps items with a positive reorder level in both tables, sums stock per item (0
            // when there are no stock rows) and keeps those at or below the level. With level 10,
            // iQty 25 and sQty 18, stock is 7 and the item is listed. Stock 12 is left out, and
            // stock 10 is listed.
            string query = "SELECT r.uid, r.Name, COALESCE(ROUND(SUM(s.iQty - s.sQty), 2), 0) as 'Stock', r.ReorderLevel FROM  `reorderlevel` r LEFT JOIN `items` i ON i.UID = r.uid LEFT OUTER JOIN (" + stock + ") s ON s.uid = i.uid  WHERE r.ReorderLevel > 0 AND i.ReorderLevel > 0 " + _conditions + " GROUP BY r.uid, r.Name, r.ReorderLevel  HAVING r.ReorderLevel >= COALESCE(ROUND(SUM(s.iQty - s.sQty), 2), 0)";



            bool rowcount = false;
            // Cleared first so the streamed rows replace the previous results.
            Reorderlist.Clear();
            await foreach (var r in PelbeVanDb.MySQLStreamAsync(query, (r) => new Reorderlevel
            {
                Uid = r.GetString("uid"),
                Name = r.GetString("name"),
                Stock = r.GetDouble("Stock"),
                ReorderLevel = r.GetDouble("ReorderLevel"),
            }))
            {
                rowcount = true;
                ReorderSingle reorder = new ReorderSingle();
                reorder.UID = r.Uid.ToString() ?? string.Empty;
                reorder.Name = r.Name;
                // A null Stock or ReorderLevel becomes 0.
                reorder.Stock = r.Stock.GetValueOrDefault();
                reorder.Reorderlevel = r.ReorderLevel.GetValueOrDefault();
                AddToList(reorder.ShallowCopy());
                // moveReorderlevel has already cleared the flag. This only repeats it once a row
                // arrives.
                ProgressBar = false;
            }
        }
        /// <summary>
        /// Runs DELETE then INSERT as one batch, so the table holds only the latest snapshot. Stock
        /// is summed inventory qty minus summed sales qty, with 0 used for a missing side, and
        /// items whose porc is 'service' are excluded. ProgressBar stays true while this runs.
        /// </summary>
        public async Task moveReorderlevel()
        {
            ProgressBar = true;

            await PelbeVanDb.MySQLWorkAsync(@"DELETE FROM `reorderlevel`;INSERT INTO `reorderlevel` (`uid`, `Name`, `stock`, `ReorderLevel`, `created_at`, `updated_at`) 
                SELECT it.uid, it.Name, COALESCE(i.iQty,0) - COALESCE(s.sQty,0) as stock, it.ReorderLevel, NOW(), NOW()
                FROM items it 
                LEFT JOIN (select itemid, sum(qty) as SQty from sales_items group by itemid) s ON it.uid = s.ItemID 
                LEFT JOIN (select uid, sum(qty) as IQty from inventory group by uid) i ON it.uid = i.uid 
                WHERE it.`porc` != 'service' GROUP BY it.uid, it.Name, it.ReorderLevel, i.iQty, s.sQty");
            ProgressBar = false;
        }
    }
}
