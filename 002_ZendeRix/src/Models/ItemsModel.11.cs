/*
 * Holds the bindable models behind the stock report and item list screens, all nested in
 * ItemsModel. ItemStockModel carries one stock row: permission-based column flags, two-line price
 * texts, variant and location collections, and inputchange, which re-raises every displayed
 * property so bound views refresh. StockReportSearchModel holds the report filters and an item
 * picker: editing StockSearch while IsSelected is true runs an in-memory search over
 * _itemList.ItemList, and choosing TempSelectedItem copies the item into _item and closes the
 * popup. The remaining classes are an item list with its filter model and plain carriers for
 * statements, per-location stock, uploads and central sync results.
 */
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.CloudModels;
using ZendeRix.cs;
using ZendeRix.PrefixReset;
using ZendeRix.VModels;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SupplierModel;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemStockModel : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// Starts as an empty string rather than null, so string comparisons and concatenation
            /// on it need no null check.
            /// </summary>
            private string _uid = "";

            private string _description = string.Empty;
            public ObservableCollection<LocationStockViewModel> locations { get; set; } = new ObservableCollection<LocationStockViewModel>();

            /// <summary>
            /// The four column flags below are seeded once, at construction, from the stock-report
            /// permissions in PelbevanPref._accessLimit.StkRptPrv. After that they change only
            /// through their setters, which raise PropertyChanged only when the value actually
            /// differs.
            /// </summary>
            private bool _TaxVisible = PelbevanPref._accessLimit.StkRptPrv.Tax;
            public bool TaxVisible
            {
                get => _TaxVisible;
                set
                {
                    if (_TaxVisible == value) return;
                    _TaxVisible = value;
                    OnPropertyChanged(nameof(TaxVisible));
                }
            }
            private bool _CostVisible = PelbevanPref._accessLimit.StkRptPrv.Cost;
            public bool CostVisible
            {
                get => _CostVisible;
                set
                {
                    if (_CostVisible == value) return;
                    _CostVisible = value;
                    OnPropertyChanged(nameof(CostVisible));
                }
            }
            private bool _SupVisible = PelbevanPref._accessLimit.StkRptPrv.Supplier;
            public bool SupVisible
            {
                get => _SupVisible;
                set
                {
                    if (_SupVisible == value) return;
                    _SupVisible = value;
                    OnPropertyChanged(nameof(SupVisible));
                }
            }
            private bool _BuyPriceVisible = PelbevanPref._accessLimit.StkRptPrv.BuyingPrice;
            public bool BuyPriceVisible
            {
                get => _BuyPriceVisible;
                set
                {
                    if (_BuyPriceVisible == value) return;
                    _BuyPriceVisible = value;
                    OnPropertyChanged(nameof(BuyPriceVisible));
                }
            }
            /// <summary>
            /// Read-only text holding the price on one line and the with-tax price on the next; if
            /// BuyingPrice prints as 100 and BuyingWTax as 118, the result is "100", a line break,
            /// "118". None of these combined getters raises its own change event, so inputchange
            /// raises them by name.
            /// </summary>
            public string BuyingPrices
            {
                get { return BuyingPrice.ToString() + "\n" + BuyingWTax.ToString(); }
            }

            public string SPrices
            {
                get { return SPrice.ToString() + "\n" + SPriceWTax.ToString(); }
            }

            public string OPrices
            {
                get { return OPrice.ToString() + "\n" + OPriceWTax.ToString(); }
            }

            public string WPrices
            {
                get { return WPrice.ToString() + "\n" + WPriceWTax.ToString(); }
            }

            /// <summary>
            /// Shares its backing field with the variant logic; AddVariantList sets it from whether
            /// multiItems has any entries.
            /// </summary>
            public bool VariantListVisible
            {
                get => _varListVisible;
                set
                {
                    if (_varListVisible == value) return;
                    _varListVisible = value;
                    OnPropertyChanged(nameof(VariantListVisible));
                }
            }

            /// <summary>
            /// Created on first read, so the getter never returns null. Assigning a new collection
            /// raises no change event.
            /// </summary>
            public ObservableCollection<MultiItemModel> multiItems
            {
                get => _multiItems ?? (_multiItems = new ObservableCollection<MultiItemModel>());
                set => _multiItems = value;
            }
            /// <summary>
            /// Excluded from JSON because it is a derived snapshot, rebuilt from multiItems on each
            /// AddVariantList.
            /// </summary>
            [JsonIgnore]
            public IEnumerable<MultiItemModel> VaariantList { get; set; }
            /// <summary>
            /// Also created on first read; the setter skips the change event when the same instance
            /// is assigned again.
            /// </summary>
            public MultiItemListModel MultiItemList
            {
                get => _multiList ?? (_multiList = new MultiItemListModel());
                set
                {
                    if (_multiList == value) return;
                    _multiList = value;
                    OnPropertyChanged(nameof(MultiItemList));
                }
            }

            /// <summary>
            /// Adds a shallow copy, so later edits to the caller's object do not reach the stored
            /// entry. The visibility flag then follows whether the collection holds anything.
            /// </summary>
            public void AddVariantList(MultiItemModel multi)
            {
                multiItems?.Add(multi.ShallowCopy());
                if (multiItems.Count > 0)
                {
                    VariantListVisible = true;
                }
                else { VariantListVisible = false; }
                // Re-snapshots the variants that carry a VCode into a new list; entries with a
                // null or empty VCode are kept in multiItems but left out of VaariantList.
                VaariantList = multiItems.Where(x => !string.IsNullOrEmpty(x.VCode)).ToList();
                OnPropertyChanged("VaariantList");
                OnPropertyChanged(nameof(multiItems));
                OnPropertyChanged(nameof(VariantListVisible));
            }

            /// <summary>
            /// Stores a shallow copy of the location row rather than the caller's instance.
            /// </summary>
            public void AddLocationList(LocationStockViewModel viewModel)
            {
                locations.Add(viewModel.ShallowCopy());
                OnPropertyChanged(nameof(locations));
            }

            /// <summary>
            /// Raises change events for the with-tax prices, the combined two-line price texts,
            /// every displayed field and MultiItemList, so a view bound to this row refreshes after
            /// values were set in bulk.
            /// </summary>
            public void inputchange()
            {
                OnPropertyChanged(nameof(BuyingWTax));
                OnPropertyChanged(nameof(SPriceWTax));
                OnPropertyChanged(nameof(OPriceWTax));
                OnPropertyChanged(nameof(WPriceWTax));

                // These getter-only texts have no setter to notify for them, so they are raised
                // here by string name to keep the two-line price cells in step.
                OnPropertyChanged("BuyingPrices");
                OnPropertyChanged("SPrices");
                OnPropertyChanged("OPrices");
                OnPropertyChanged("WPrices");

                OnPropertyChanged(nameof(Code));
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(HSNCode));
                OnPropertyChanged(nameof(PartNo));
                OnPropertyChanged(nameof(BuyingPrice));
                OnPropertyChanged(nameof(UnitOfMeasure));
                OnPropertyChanged(nameof(Company));
                OnPropertyChanged(nameof(Size));
                OnPropertyChanged(nameof(Supplier));
                OnPropertyChanged(nameof(Brand));
                OnPropertyChanged(nameof(Category));
                OnPropertyChanged(nameof(RacLocation));
                OnPropertyChanged(nameof(Tax));
                OnPropertyChanged(nameof(SPrice));
                OnPropertyChanged(nameof(OPrice));
                OnPropertyChanged(nameof(WPrice));
                OnPropertyChanged(nameof(MRP));
                OnPropertyChanged(nameof(IQty));
                OnPropertyChanged(nameof(SQty));
                OnPropertyChanged(nameof(Stock));
                OnPropertyChanged(nameof(AvgBp));
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(MultiItemList));
            }


            /// <summary>
            /// MemberwiseClone copies fields shallowly, so the clone shares the locations and
            /// multiItems collections with the original.
            /// </summary>
            public ItemStockModel ShallowCopy()
            {
                ItemStockModel cln = (ItemStockModel)MemberwiseClone();
                // Gives the clone its own MultiItemList copy, so replacing it on the clone does
                // not alter the original's MultiItemList.
                cln.MultiItemList = MultiItemList.ShallowCopy();
                return cln;
            }

            /// <summary>
            /// Clears the variants and resets text fields to empty and numbers to zero. The
            /// locations collection and MultiItemList are left as they are.
            /// </summary>
            public void Dispose()
            {
                multiItems?.Clear();
                Code = string.Empty;
                Name = string.Empty;
                HSNCode = string.Empty;
                PartNo = string.Empty;
                BuyingPrice = 0;
                UnitOfMeasure = string.Empty;
                Company = string.Empty;
                Size = string.Empty;
                Supplier = string.Empty;
                Brand = string.Empty;
                Category = string.Empty;
                RacLocation = string.Empty;
                Tax = 0;
                SPrice = 0;
                Cost = 0;
                OPrice = 0;
                WPrice = 0;
                MRP = 0;
                IQty = 0;
                SQty = 0;
                Stock = 0;
                AvgBp = 0;
                Description = string.Empty;
                // Restores only the cost and tax column flags from the permissions; SupVisible and
                // BuyPriceVisible keep their current values.
                CostVisible = PelbevanPref._accessLimit.StkRptPrv.Cost;
                TaxVisible = PelbevanPref._accessLimit.StkRptPrv.Tax;
            }

        }

        /// <summary>
        /// One variant's stock line: uid, code, name, quantity and index, each raising
        /// PropertyChanged only when its value changes.
        /// </summary>
        public class VariantStockModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private string _uid = string.Empty;
            public string Uid
            {
                get => _uid;
                set
                {
                    if (_uid == value) return;
                    _uid = value;
                    OnPropertyChanged(nameof(Uid));
                }
            }


            private string _code = string.Empty;
            public string Code
            {
                get => _code;
                set
                {
                    if (_code == value) return;
                    _code = value;
                    OnPropertyChanged(nameof(Code));
                }
            }


            private string _vname = string.Empty;
            public string VName
            {
                get => _vname;
                set
                {
                    if (_vname == value) return;
                    _vname = value;
                    OnPropertyChanged(nameof(VName));
                }
            }

            private double _qty;
            public double Qty
            {
                get => _qty;
                set
                {
                    // Plain double equality: any change, however small, raises the event, and
                    // setting the same value raises nothing.
                    if (_qty == value) return;
                    _qty = value;
                    OnPropertyChanged(nameof(Qty));
                }
            }

            private int _vidx;
            public int VIdx
            {
                get => _vidx;
                set
                {
                    if (_vidx == value) return;
                    _vidx = value;
                    OnPropertyChanged(nameof(VIdx));
                }
            }

            /// <summary>
            /// Shallow field copy; this type holds only strings and numbers.
            /// </summary>
            public VariantStockModel ShallowCopy() => (VariantStockModel)MemberwiseClone();
        }
        /// <summary>
        /// Filter state for the stock report plus an item picker. Typing into StockSearch fills
        /// listItems and opens ItemSearchpopup; choosing TempSelectedItem copies the item into
        /// _item, shows its name and stops further searching until IsSelected is set true again.
        /// </summary>
        public class StockReportSearchModel : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            /// <summary>
            /// Text, supplier and location filters start as empty strings; the price and stock
            /// range bounds are kept as text here.
            /// </summary>
            private string _stockSearch = string.Empty;
            /// <summary>
            /// Starts true, so typing into StockSearch searches right away until an item is picked.
            /// </summary>
            private bool _isSelect = true;
            private DateTime? _datefrm;
            private DateTime? _dateto;
            private string _department = string.Empty;
            private string _supplier = string.Empty;
            private string _pricefrm = string.Empty;
            private string _priceto = string.Empty;
            private string _stockFrm = string.Empty;
            private string _stockto = string.Empty;
            private string _tax = string.Empty;
            private string _brand = string.Empty;
            private string _Company = string.Empty;
            private string _size = string.Empty;
            private string _LocationId = string.Empty;
            private List<string> _selectSupplierList = new List<string>();
            public ObservableCollection<LocationModel> LocationList { get; set; } = new ObservableCollection<LocationModel>();
            /// <summary>
            /// Default filter choices: zero-stock rows hidden and all items included.
            /// </summary>
            private bool _HideZeroStock = true;
            private bool _stockCtn;
            private bool _withTaxOnly;
            private bool _groupStock;
            private bool _allItem = true;
            /// <summary>
            /// The item the report is narrowed to; it starts as a new empty ItemsMain and is
            /// replaced by a copy of each picked item.
            /// </summary>
            public ItemsMain _item { get; set; } = new ItemsMain();
            /// <summary>
            /// Each checked list is paired with an "all" flag; the All...Vis flags are separate
            /// visibility switches.
            /// </summary>
            private List<string> _checkedCat = new List<string>();
            private bool _allCat = false;
            private List<string> _checkedMainCat = new List<string>();
            private bool _allmainCat = false;
            private bool _allmainCatVis = false;
            private List<string> _checkedSubCat = new List<string>();
            private bool _allSubCat = false;
            private bool _allSupplier = false;
            private bool _allsubCatVis = false;

            private bool _ItemSearchpopup = false;
            private ItemsMain _TempSelectedItem;
            /// <summary>
            /// Starts the location load without awaiting it, so LocationList and LocationId are
            /// filled in after the constructor returns, once the load completes.
            /// </summary>
            public StockReportSearchModel()
            {
                LoadLocation();
            }
            /// <summary>
            /// Nullable, so each date stays null until one is set.
            /// </summary>
            public DateTime? Datefrm
            {
                get => _datefrm;
                set
                {
                    if (_datefrm == value) return;
                    _datefrm = value;
                    OnPropertyChanged(nameof(Datefrm));
                }
            }

            public DateTime? Dateto
            {
                get => _dateto;
                set
                {
                    if (_dateto == value) return;
                    _dateto = value;
                    OnPropertyChanged(nameof(Dateto));
                }
            }
            /// <summary>
            /// Setting this text runs searchitem, but only while IsSelected is true. OnItemSelected
            /// clears IsSelected before writing the chosen name here, so that write does not start
            /// a new search.
            /// </summary>
            public string StockSearch
            {
                get => _stockSearch;
                set
                {
                    if (_stockSearch == value) return;
                    _stockSearch = value;
                    OnPropertyChanged(nameof(StockSearch));
                    // This guard is what keeps a programmatic assignment, such as showing a picked
                    // item's name, from reopening the result popup.
                    if (IsSelected == true)
                    {
                        searchitem();
                    }
                }
            }

            /// <summary>
            /// Controls whether StockSearch edits trigger searchitem; OnItemSelected and clearing
            /// TempSelectedItem both set it false.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelect;
                set
                {
                    if (_isSelect == value) return;
                    _isSelect = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
            public string Department
            {
                get => _department;
                set
                {
                    if (_department == value) return;
                    _department = value;
                    OnPropertyChanged(nameof(Department));
                }
            }
            public string Supplier
            {
                get => _supplier;
                set
                {
                    if (_supplier == value) return;
                    _supplier = value;
                    OnPropertyChanged(nameof(Supplier));
                }
            }

            /// <summary>
            /// Price range bounds are strings; an empty value is stored as is.
            /// </summary>
            public string PriceFrm
            {
                get => _pricefrm;
                set
                {
                    if (_pricefrm == value) return;
                    _pricefrm = value;
                    OnPropertyChanged(nameof(PriceFrm));
                }
            }

            public string PriceTo
            {
                get => _priceto;
                set
                {
                    if (_priceto == value) return;
                    _priceto = value;
                    OnPropertyChanged(nameof(PriceTo));
                }
            }
            public string StockFrm
            {
                get => _stockFrm;
                set
                {
                    if (_stockFrm == value) return;
                    _stockFrm = value;
                    OnPropertyChanged(nameof(StockFrm));
                }
            }
            public string StockTo
            {
                get => _stockto;
                set
                {
                    if (_stockto == value) return;
                    _stockto = value;
                    OnPropertyChanged(nameof(StockTo));
                }
            }
            public string Tax
            {
                get => _tax;
                set
                {
                    if (_tax == value) return;
                    _tax = value;
                    OnPropertyChanged(nameof(Tax));
                }
            }
            public string Brand
            {
                get => _brand;
                set
                {
                    if (_brand == value) return;
                    _brand = value;
                    OnPropertyChanged(nameof(Brand));
                }
            }
            public string Company
            {
                get => _Company;
                set
                {
                    if (_Company == value) return;
                    _Company = value;
                    OnPropertyChanged(nameof(Company));
                }
            }
            public string Size
            {
                get => _size;
                set
                {
                    if (_size == value) return;
                    _size = value;
                    OnPropertyChanged(nameof(Size));
                }
            }
            public string LocationId
            {
                get => _LocationId;
                set
                {
                    if (_LocationId == value) return;
                    _LocationId = value;
                    OnPropertyChanged(nameof(LocationId));
                }
            }
            /// <summary>
            /// Always raises the change event, even when the same list is assigned again, and
            /// adding to the existing list in place raises nothing.
            /// </summary>
            public List<string> SelectSupplierList
            {
                get { return _selectSupplierList; }
                set
                {
                    _selectSupplierList = value;

                    OnPropertyChanged(nameof(SelectSupplierList));
                }

            }

            /// <summary>
            /// Auto-property without notification; LoadSupplier raises the change by hand after it
            /// replaces the list.
            /// </summary>
            public IList<Supplier_model> SupplierList { get; set; }
            private bool _isCheckBoxSelect;
            [JsonIgnore]
            public bool IsCheckBoxSelect
            {
                get => _isCheckBoxSelect;
                set
                {
                    if (_isCheckBoxSelect == value) return;
                    _isCheckBoxSelect = value;
                    OnPropertyChanged(nameof(IsCheckBoxSelect));
                }
            }
            /// <summary>
            /// Waits for _SupplierList to load, then keeps only suppliers whose IsActive is true,
            /// as a new list.
            /// </summary>
            public async Task LoadSupplier()
            {
                await _SupplierList.LoadSupplier();
                SupplierList = _SupplierList.Supplier.Where(x => x.IsActive == true).ToList();
                OnPropertyChanged(nameof(SupplierList));
            }


            /// <summary>
            /// Follows the Newtonsoft.Json ShouldSerialize convention: LocationList is left out of
            /// the JSON when it is empty.
            /// </summary>
            public bool ShouldSerializeLocationList()
            {
                return LocationList.Any();
            }
            /// <summary>
            /// Adds a shallow copy and raises LocationListVisible, which is computed from the list
            /// and has no setter to notify for it.
            /// </summary>
            public void AddLocationList(LocationModel viewModel)
            {
                LocationList?.Add(viewModel.ShallowCopy());
                OnPropertyChanged(nameof(LocationListVisible));
            }
            /// <summary>
            /// Rebuilds the location choices as "All", then "Main Stock" when
            /// LocationListModel.ShowsMainStock is true, then each active location, and finally
            /// restores the selection.
            /// </summary>
            public async Task LoadLocation()
            {
                // Captured before the list is cleared and rebuilt, so the current selection is
                // reapplied at the end.
                string _locId = LocationId;
                await _locationList.LocationList();
                // Cleared after the await, so the old entries stay visible while the load runs.
                LocationList?.Clear();
                OnPropertyChanged(nameof(LocationListVisible));
                // With no active locations the list stays empty, LocationListVisible turns false
                // and LocationId is left as it was.
                if (!_locationList.ActiveLocations.Any()) { return; }
                // The "All" entry has an empty Id, which is the same value LocationId holds by
                // default and after Dispose.
                AddLocationList(new LocationModel() { Id = "", Location = "All" });
                if (LocationListModel.ShowsMainStock)
                {
                    AddLocationList(new LocationModel() { Id = "main", Location = "Main Stock" });
                }

                foreach (var item in _locationList.ActiveLocations)
                {
                    AddLocationList(item.ShallowCopy());
                }
                // Only an empty selection is replaced by the branch's forced location. For
                // example, a LocationId of "main" is kept, while "" becomes
                // PelbeVanBranchScope.ItemLocationId when the branch forces a location.
                if (string.IsNullOrEmpty(_locId) && PelbeVanBranchScope.ForcesItemLocation)
                {
                    _locId = PelbeVanBranchScope.ItemLocationId;
                }
                LocationId = _locId;

            }
            /// <summary>
            /// True as soon as LocationList has one entry, the "All" row included.
            /// </summary>
            public bool LocationListVisible => LocationList.Any();
            public bool HideZeroStock
            {
                get => _HideZeroStock;
                set
                {
                    if (_HideZeroStock == value) return;
                    _HideZeroStock = value;
                    OnPropertyChanged(nameof(HideZeroStock));
                }
            }
            public bool StockCtn
            {
                get => _stockCtn;
                set
                {
                    if (_stockCtn == value) return;
                    _stockCtn = value;
                    OnPropertyChanged(nameof(StockCtn));
                }
            }
            /// <summary>
            /// Search results, ordered with name-prefix matches first. The second part of the
            /// sequence is built lazily, so it is evaluated again on each enumeration.
            /// </summary>
            public IEnumerable<ItemsMain> listItems { get; set; }
            public bool WithTaxOnly
            {
                get => _withTaxOnly;
                set
                {
                    if (_withTaxOnly == value) return;
                    _withTaxOnly = value;
                    OnPropertyChanged(nameof(WithTaxOnly));
                }
            }
            public bool GroupStock
            {
                get => _groupStock;
                set
                {
                    if (_groupStock == value) return;
                    _groupStock = value;
                    OnPropertyChanged(nameof(GroupStock));
                }
            }
            public bool AllItem
            {
                get => _allItem;
                set
                {
                    if (_allItem == value) return;
                    _allItem = value;
                    OnPropertyChanged(nameof(AllItem));
                }
            }

            /// <summary>
            /// Compared by reference: assigning a new list raises the event, while changing the
            /// current list in place raises nothing. CheckedMainCat and CheckedSubCat follow the
            /// same rule.
            /// </summary>
            public List<string> CheckedCat
            {
                get { return _checkedCat; }
                set
                {
                    if (_checkedCat != value)
                    {
                        _checkedCat = value;
                        OnPropertyChanged(nameof(CheckedCat));

                    }
                }
            }
            public bool AllCat
            {
                get => _allCat;
                set
                {
                    if (_allCat == value) return;
                    _allCat = value;
                    OnPropertyChanged(nameof(AllCat));
                }
            }
            public List<string> CheckedMainCat
            {
                get { return _checkedMainCat; }
                set
                {
                    if (_checkedMainCat != value)
                    {
                        _checkedMainCat = value;
                        OnPropertyChanged(nameof(CheckedMainCat));

                    }
                }
            }
            public bool AllmainCat
            {
                get => _allmainCat;
                set
                {
                    if (_allmainCat == value) return;
                    _allmainCat = value;
                    OnPropertyChanged(nameof(AllmainCat));
                }
            }
            public bool AllmainCatVis
            {
                get => _allmainCatVis;
                set
                {
                    if (_allmainCatVis == value) return;
                    _allmainCatVis = value;
                    OnPropertyChanged(nameof(AllmainCatVis));
                }
            }
            public List<string> CheckedSubCat
            {
                get { return _checkedSubCat; }
                set
                {
                    if (_checkedSubCat != value)
                    {
                        _checkedSubCat = value;
                        OnPropertyChanged(nameof(CheckedSubCat));

                    }
                }
            }
            public bool AllSubCat
            {
                get => _allSubCat;
                set
                {
                    if (_allSubCat == value) return;
                    _allSubCat = value;
                    OnPropertyChanged(nameof(AllSubCat));
                }
            }
            public bool AllSupplier
            {
                get => _allSupplier;
                set
                {
                    if (_allSupplier == value) return;
                    _allSupplier = value;
                    OnPropertyChanged(nameof(AllSupplier));
                }
            }
            public bool AllsubCatVis
            {
                get => _allsubCatVis;
                set
                {
                    if (_allsubCatVis == value) return;
                    _allsubCatVis = value;
                    OnPropertyChanged(nameof(AllsubCatVis));
                }
            }
            public bool ItemSearchpopup
            {
                get => _ItemSearchpopup;
                set
                {
                    if (_ItemSearchpopup == value) return;
                    _ItemSearchpopup = value;
                    OnPropertyChanged(nameof(ItemSearchpopup));
                }
            }

            /// <summary>
            /// Picking null closes the popup, turns search off and clears the text. Picking an item
            /// clears the text, copies the item into _item and hands over to OnItemSelected.
            /// </summary>
            public ItemsMain TempSelectedItem
            {
                get => _TempSelectedItem;
                set
                {
                    if (_TempSelectedItem == value) return;
                    _TempSelectedItem = value;
                    // IsSelected is set false before StockSearch is cleared, so clearing the text
                    // cannot start a search.
                    if (_TempSelectedItem == null)
                    {
                        ItemSearchpopup = false;
                        IsSelected = false;
                        StockSearch = string.Empty;
                    }
                    else
                    {
                        // If IsSelected is still true, this write calls searchitem, which returns
                        // at once because the text is empty.
                        StockSearch = string.Empty;
                        // Stores a copy, so later changes to the list entry do not alter _item.
                        _item = _TempSelectedItem.ShallowCopy(true);
                        OnItemSelected();
                    }
                    OnPropertyChanged(nameof(TempSelectedItem));
                }
            }


            /// <summary>
            /// Case-insensitive search built in two parts. Items whose name starts with the text
            /// come first; items that match anywhere else in the name, or in alias, article number,
            /// nick, part or description, or whose uidx starts with the lowered text, come after.
            /// For example, "pen" puts "Pencil" in the first group and "Blue Pen" in the second.
            /// </summary>
            private void searchitem()
            {

                // An empty text leaves the previous results and popup state unchanged.
                if (string.IsNullOrEmpty(StockSearch)) return;
                // Child items, flagged by moredetails.isChild, are excluded from both groups.
                var startsWithList = _itemList.ItemList
                                    .Where(x => x.Name.ToLower().StartsWith(StockSearch.ToLower()) && !x.moredetails.isChild)
                                    .OrderBy(y => y.Name).ToList();

                // Leaving out names that start with the text keeps any item from appearing in both
                // groups.
                var containsList = _itemList.ItemList
                    .Where(x => !x.moredetails.isChild &&
                                !x.Name.ToLower().StartsWith(StockSearch.ToLower()) &&
                                (x.Name.ToLower().Contains(StockSearch.ToLower())
                                || x.NameAli.ToLower().Contains(StockSearch.ToLower())
                                || x.uidx.StartsWith(StockSearch.ToLower())
                                || x.moredetails.StockDetails.ArticleNo.ToLower().Contains(StockSearch.ToLower())
                                || x.moredetails.StockDetails.nick.ToLower().Contains(StockSearch.ToLower())
                                || x.moredetails.StockDetails.Part.ToLower().Contains(StockSearch.ToLower())
                                || x.Description.ToLower().Contains(StockSearch.ToLower()))

                                                       ).OrderBy(X => X.Name);
                // Concat keeps both orderings: the prefix group by name, followed by the remaining
                // matches by name.
                listItems = startsWithList.Concat(containsList);



                // Count() enumerates the sequence, including the lazy second group; the popup
                // opens only when at least one item matched.
                ItemSearchpopup = !(listItems == null || listItems.Count() == 0);


                OnPropertyChanged(nameof(listItems));
            }
            /// <summary>
            /// The order matters: IsSelected is turned off first so that writing the item's name
            /// into StockSearch does not search again and reopen the popup.
            /// </summary>
            private void OnItemSelected()
            {
                IsSelected = false;
                StockSearch = _item.Name;
                ItemSearchpopup = false;
                OnPropertyChanged(nameof(IsSelected));
                OnPropertyChanged(nameof(StockSearch));
                OnPropertyChanged(nameof(ItemSearchpopup));
                // Raised by hand because _item is an auto-property with no notifying setter.
                OnPropertyChanged(nameof(_item));
            }
            /// <summary>
            /// Shallow copy: the clone shares LocationList, the checked lists and _item with the
            /// original.
            /// </summary>
            public StockReportSearchModel ShallowCopy() => (StockReportSearchModel)MemberwiseClone();

            /// <summary>
            /// Resets the picker through TempSelectedItem; if no item was picked, that setter
            /// returns early and IsSelected and StockSearch keep their values.
            /// </summary>
            public void Dispose()
            {
                TempSelectedItem = null;
                LocationId = string.Empty;
            }
        }
        /// <summary>
        /// Holds the item list shown on screen together with its filter model, which is created on
        /// first read.
        /// </summary>
        public class ItemListModel : INotifyPropertyChanged, IDisposable
        {

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            private ObservableCollection<ItemsMain> _ListItems;
            public ObservableCollection<ItemsMain> ListItems
            {
                // Created on first read, so callers never get null; assigning a new collection
                // raises no change event.
                get => _ListItems ?? (_ListItems = new ObservableCollection<ItemsMain>());
                set => _ListItems = value;
            }

            private ItemListSearchModel _itemsearchModel;
            public ItemListSearchModel itemsearchModel
            {
                get => _itemsearchModel ?? (_itemsearchModel = new ItemListSearchModel());
                set
                {
                    if (_itemsearchModel == value) return;
                    _itemsearchModel = value;
                    OnPropertyChanged(nameof(itemsearchModel));
                }
            }
            /// <summary>
            /// Stores ShallowCopy(true) of the item rather than the caller's instance.
            /// </summary>
            public void AdditemList(ItemsMain items)
            {

                ListItems?.Add(items.ShallowCopy(true));
                OnPropertyChanged(nameof(ListItems));
            }
            /// <summary>
            /// Empties the list only; itemsearchModel keeps its filter values.
            /// </summary>
            public void Dispose() => ListItems?.Clear();
        }
        /// <summary>
        /// Filters for the item list: department, category, sub-category, colour, pattern,
        /// sales-type checkboxes and a search text.
        /// </summary>
        public class ItemListSearchModel : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            private string _Department = string.Empty;
            public string Department
            {
                get => _Department;
                set
                {
                    if (_Department == value) return;
                    _Department = value;
                    OnPropertyChanged(nameof(Department));
                }
            }

            private string _Category = string.Empty;
            public string Category
            {
                get => _Category;
                set
                {
                    if (_Category == value) return;
                    _Category = value;
                    OnPropertyChanged(nameof(Category));
                }
            }

            private string _SubCat = string.Empty;
            public string SubCat
            {
                get => _SubCat;
                set
                {
                    if (_SubCat == value) return;
                    _SubCat = value;
                    OnPropertyChanged(nameof(SubCat));
                }
            }

            private string _color = string.Empty;
            public string color
            {
                get => _color;
                set
                {
                    if (_color == value) return;
                    _color = value;
                    OnPropertyChanged(nameof(color));
                }
            }

            private string _pattern = string.Empty;
            public string pattern
            {
                get => _pattern;
                set
                {
                    if (_pattern == value) return;
                    _pattern = value;
                    OnPropertyChanged(nameof(pattern));
                }
            }
            private bool _salesall = true;
            public bool salesall
            {
                get => _salesall;
                set
                {
                    if (_salesall == value) return;
                    _salesall = value;
                    OnPropertyChanged(nameof(salesall));
                }
            }
            private bool _salesitem = false;
            public bool salesitem
            {
                get => _salesitem;
                set
                {
                    if (_salesitem == value) return;
                    _salesitem = value;
                    OnPropertyChanged(nameof(salesitem));
                }
            }
            private bool _chkNotSales = false;
            public bool chkNotSales
            {
                get => _chkNotSales;
                set
                {
                    if (_chkNotSales == value) return;
                    _chkNotSales = value;
                    OnPropertyChanged(nameof(chkNotSales));
                }
            }
            private bool _chkServices = false;
            public bool chkServices
            {
                get => _chkServices;
                set
                {
                    if (_chkServices == value) return;
                    _chkServices = value;
                    OnPropertyChanged(nameof(chkServices));
                }
            }
            private bool _chkProduction = false;
            public bool chkProduction
            {
                get => _chkProduction;
                set
                {
                    if (_chkProduction == value) return;
                    _chkProduction = value;
                    OnPropertyChanged(nameof(chkProduction));
                }
            }

            private string _stserach = string.Empty;
            public string stserach
            {
                get => _stserach;
                set
                {
                    if (_stserach == value) return;
                    _stserach = value;
                    OnPropertyChanged(nameof(stserach));
                }
            }

            /// <summary>
            /// Puts every filter back to its initial value: empty text, salesall true and the other
            /// checkboxes false.
            /// </summary>
            public void Dispose()
            {
                Department = string.Empty;
                Category = string.Empty;
                SubCat = string.Empty;
                color = string.Empty;
                pattern = string.Empty;
                salesall = true;
                salesitem = false;
                chkNotSales = false;
                chkServices = false;
                chkProduction = false;
                stserach = string.Empty;
            }


        }
        /// <summary>
        /// Statement rows held in a public field; Dispose empties the collection without replacing
        /// it.
        /// </summary>
        public class ItemStatementList : IDisposable
        {
            public ObservableCollection<ItemStatement> Data = new ObservableCollection<ItemStatement>();
            public void Dispose() => Data.Clear();
        }

        /// <summary>
        /// Quantity of one item at one location; the string members default to empty rather than
        /// null.
        /// </summary>
        public class StockLocationModel
        {
            public double Qty { get; set; }
            public string Location { get; set; } = string.Empty;
            public string LocationId { get; set; } = string.Empty;
            public string uid { get; set; } = string.Empty;

            public StockLocationModel ShallowCopy() => (StockLocationModel)MemberwiseClone();
        }

        /// <summary>
        /// Fields of a file upload request as plain auto-properties with no defaults, so any left
        /// unset are null.
        /// </summary>
        public class fileUploadApi
        {
            public string api_key { get; set; }
            public string api_secret { get; set; }
            public string item_id { get; set; }
            public string image { get; set; }
            public string type { get; set; }
            public string url { get; set; }
        }

        /// <summary>
        /// Pairs a db value with a uid; both are null until assigned.
        /// </summary>
        public class centralstock
        {
            public string db { get; set; }
            public string uid { get; set; }
        }

        /// <summary>
        /// One central sync result. Its auto-properties raise no PropertyChanged, even though the
        /// class exposes the event.
        /// </summary>
        public class Central_Sync_Datares : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            public string uid { get; set; } = string.Empty;
            public string Stock { get; set; } = string.Empty;
            public string shopname { get; set; } = string.Empty;
            public string sytem_id { get; set; } = string.Empty;
            public Central_Sync_Datares ShallowCopy() => (Central_Sync_Datares)MemberwiseClone();

            /// <summary>
            /// Puts every field back to an empty string.
            /// </summary>
            public void Dispose()
            {
                uid = string.Empty;
                Stock = string.Empty;
                shopname = string.Empty;
                sytem_id = string.Empty;
            }

        }
        public partial class Central_Sync_DataresList
        {
            /// <summary>
            /// Backing field for a collection of sync results; it is null until assigned.
            /// </summary>
            private ObservableCollection<Central_Sync_Datares> _lists;
        }
    }
}
