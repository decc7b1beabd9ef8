/*
 * Defines the nested data classes of an item record: a subscription block, booking slot and
 * booked-item entries, a dimensions and measurements block, and the `more_details` container that
 * holds these and many other sub-objects. Most setters raise `PropertyChanged` only when the value
 * really changes, so bindings refresh without redundant events. JSON output is trimmed through
 * Newtonsoft `ShouldSerialize{Name}` methods. Empty collections are dropped, and several
 * sub-objects are serialized on their own with `ZendeRixHelper.JsonSettings` and left out when
 * that yields `"{}"`. Many getters create their object on first read, so even a serialization
 * check can bring a child into existence. Packing charges share the `SCat` list with add-on
 * service categories and are told apart by their `type`. Unit-of-measure rows stay marked `IsEdit`
 * until `SaveUoM` accepts them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using InvetoryModel;
using PProduction;
using System.Threading.Tasks;

namespace ZendeRix.Models
{
    /// <summary>
    /// Represents the <see cref="ItemsModel"/> class.
    /// </summary>
    public partial class ItemsModel
    {

        public partial class SubScriptionModel : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// The empty-string default lets serializer settings that ignore default values drop an
            /// empty `Period`, which helps a fresh subscription reduce to `"{}"`.
            /// </summary>
            [DefaultValue("")]
            public string Period
            {
                get => _period;
                // String inequality here is ordinal value comparison, so assigning the same text
                // again raises no event.
                set { if (_period != value) { _period = value; OnPropertyChanged(nameof(Period)); } }
            }

            [DefaultValue("")]
            public string Type
            {
                get => _type;
                set { if (_type != value) { _type = value; OnPropertyChanged(nameof(Type)); } }
            }

            private string _period = string.Empty;
            private string _type = string.Empty;
            /// <summary>
            /// The list starts empty, but the setter accepts null, which is why
            /// `ShouldSerializeItems` checks for null as well as for emptiness.
            /// </summary>
            private List<BookingItem> _items = new List<BookingItem>();
            public List<BookingItem> Items
            {
                get => _items;
                set
                {
                    if (_items != value)
                    {
                        _items = value;
                        OnPropertyChanged(nameof(Items));
                    }
                }
            }

            /// <summary>
            /// Newtonsoft finds this method by its name; a null or empty `Items` list is left out
            /// of the JSON.
            /// </summary>
            public bool ShouldSerializeItems() => Items is not null && Items.Any();

            public ObservableCollection<BookingSlot> Slots
            {
                // The getter never returns null: after null is assigned, the next read creates a
                // fresh empty collection. The setter raises no change event.
                get => _slots ?? (_slots = new ObservableCollection<BookingSlot>());
                set => _slots = value;
            }
            public bool ShouldSerializeSlots() => Slots is not null && Slots.Any();

            public ObservableCollection<string> Det
            {
                // Lazy like `Slots`, so `Det` can be read and cleared without a null check.
                get => _det ?? (_det = new ObservableCollection<string>());
                set => _det = value;
            }
            public bool ShouldSerializeDet() => Det is not null && Det.Any();

            private BookingSlot _slote = new BookingSlot();
            /// <summary>
            /// The working slot is ignored by JSON and never written. The setter compares
            /// references, so assigning the same instance does nothing.
            /// </summary>
            [JsonIgnore]
            public BookingSlot Slote { get => _slote ?? (_slote = new BookingSlot()); set { if (_slote == value) return; _slote = value; OnPropertyChanged(nameof(Slote)); } }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Unlike the nested classes below, this takes the property name explicitly and is
            /// virtual, so a derived class can hook every notification.
            /// </summary>
            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public void Dispose()
            {
                // Only `Det` is emptied; `Items`, `Slots` and `Slote` keep their contents.
                Det?.Clear();
            }
        }

        /// <summary>
        /// A slot entry is a pair of integers, an `Id` and a number of `Units`, with per-property
        /// change notification.
        /// </summary>
        public class BookingSlot : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// `CallerMemberName` fills in the calling property's name, so `OnPropertyChanged()`
            /// inside the `Id` setter reports `"Id"`.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _id;
            /// <summary>
            /// Combined with settings that ignore defaults, an `Id` of 0 is omitted from JSON.
            /// </summary>
            [DefaultValue(0)]
            public int Id
            {
                get => _id;
                set
                {
                    if (_id == value) return;
                    _id = value;
                    OnPropertyChanged();
                }
            }

            private int _Units;
            public int Units
            {
                get => _Units;
                set
                {
                    if (_Units == value) return;
                    _Units = value;
                    OnPropertyChanged();
                }
            }

            public void Dispose()
            {
                // Resetting through the setters rather than the fields means listeners are
                // notified for each value that was not already 0.
                Id = 0;
                Units = 0;
            }

            /// <summary>
            /// `MemberwiseClone` copies every field, and this includes the event's backing
            /// delegate. The copy therefore starts with the same `PropertyChanged` subscribers the
            /// original had at that moment.
            /// </summary>
            public BookingSlot ShallowCopy() => (BookingSlot)this.MemberwiseClone();
        }

        /// <summary>
        /// A booked item reference: an identifier and a quantity, each raising change notification
        /// through `CallerMemberName`.
        /// </summary>
        public class BookingItem : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _uid;
            public int Uid
            {
                get => _uid;
                set { if (_uid != value) { _uid = value; OnPropertyChanged(); } }
            }

            private int _qty;
            public int Qty
            {
                get => _qty;
                set { if (_qty != value) { _qty = value; OnPropertyChanged(); } }
            }

            public void Dispose()
            {
                // Goes through the setters, so bound views see both values return to 0.
                Uid = 0;
                Qty = 0;
            }
        }

        /// <summary>
        /// All numeric members start at 1, and their `DefaultValue(1)` attributes match those
        /// initial values. Under settings that ignore defaults, an untouched instance serializes to
        /// `"{}"`, which `ShouldSerializeDimen` relies on.
        /// </summary>
        public class ItemCubicFeet : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _id = 1;
            /// <summary>
            /// Starts at 1, not 0, and `Dispose` restores it to 1.
            /// </summary>
            [DefaultValue(1)]
            public int id { get => _id; set { if (_id == value) return; _id = value; OnPropertyChanged(); } }

            private double _LF = 1;
            /// <summary>
            /// Each double setter uses exact equality. A value that differs only in its last binary
            /// digit still counts as a change and raises the event.
            /// </summary>
            [DefaultValue(1D)]
            public double L { get => _LF; set { if (_LF == value) return; _LF = value; OnPropertyChanged(); } }

            private double _WI = 1;
            [DefaultValue(1D)]
            public double W { get => _WI; set { if (_WI == value) return; _WI = value; OnPropertyChanged(); } }

            private double _TI = 1;
            [DefaultValue(1D)]
            public double T { get => _TI; set { if (_TI == value) return; _TI = value; OnPropertyChanged(); } }

            private double _conv = 1;
            [DefaultValue(1D)]
            public double conv { get => _conv; set { if (_conv == value) return; _conv = value; OnPropertyChanged(); } }

            private double _qty = 1;
            /// <summary>
            /// `qty` has no `DefaultValue` because it is never written to JSON at all; it only
            /// lives in memory.
            /// </summary>
            [JsonIgnore]
            public double qty
            {
                get => _qty;
                set
                {
                    if (_qty == value) return;
                    _qty = value;
                    OnPropertyChanged();
                }
            }

            private double _val = 1;
            [DefaultValue(1D)]
            public double val { get => _val; set { if (_val == value) return; _val = value; OnPropertyChanged(); } }

            private double _CftCalc = 1;
            [DefaultValue(1D)]
            public double CftCalc { get => _CftCalc; set { if (_CftCalc == value) return; _CftCalc = value; OnPropertyChanged(); } }

            private double _Sqf = 1;
            [DefaultValue(1D)]
            public double Sqf { get => _Sqf; set { if (_Sqf == value) return; _Sqf = value; OnPropertyChanged(); } }

            private double _LM = 1;
            [DefaultValue(1D)]
            public double LM { get => _LM; set { if (_LM == value) return; _LM = value; OnPropertyChanged(); } }

            private double _WM = 1;
            [DefaultValue(1D)]
            public double WM { get => _WM; set { if (_WM == value) return; _WM = value; OnPropertyChanged(); } }

            public void Dispose()
            {
                // Restores all eleven properties to their initial value of 1 through the setters,
                // so a disposed instance can be reused as a blank dimension record and bindings
                // see each reset.
                id = 1;
                L = 1;
                W = 1;
                T = 1;
                LM = 1;
                WM = 1;
                conv = 1;
                Sqf = 1;
                qty = 1;
                val = 1;
                CftCalc = 1;
            }

            /// <summary>
            /// Every field is a value type, so the copy's measurements are independent of the
            /// original. Only the `PropertyChanged` handlers carry over.
            /// </summary>
            public ItemCubicFeet ShallowCopy() => (ItemCubicFeet)MemberwiseClone();
        }

        public partial class more_details : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Setters that call this pass `nameof`, so the `CallerMemberName` default only applies
            /// to calls made without an argument.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// The backing fields start as null. Most public getters below create the object on
            /// first read, while `HasEcomDetails`, `EcomOrNull` and the `ecom` serialization check
            /// read the field directly to avoid that.
            /// </summary>
            private EcomDetails _EcomDetails;
            private ObservableCollection<ItemOrderTypeAmount> _orderTypeAmounts;
            private StockdetailsMd _StockDetails;
            private MFG _Mfg;
            private More _moreDetials;
            private SubScriptionModel _Sub;
            private RentalModel _Rent;
            private WarrantyGuaranteeModel _WarrantyGuarantee;
            private ObservableCollection<MultiPrice> _multiPrice;
            private MultiPrice _selectedMultiPrice;
            private ItemCubicFeet _Dimen;
            private ObservableCollection<ProductionModel> _prdmore;
            private ObservableCollection<PreProductionModel> _PreProList;
            private PreProductionModel _prepdctn;
            private ObservableCollection<ServiceCategory> _SCat;

            public EcomDetails ecom
            {
                // Reading `ecom` always yields an object, creating an empty `EcomDetails` if none
                // was set; the setter raises no change event.
                get { return _EcomDetails ??= new EcomDetails(); }
                set { if (_EcomDetails == value) return; _EcomDetails = value; }
            }
            /// <summary>
            /// Checks the field, not `ecom`, so asking the question does not create the details as
            /// a side effect.
            /// </summary>
            public bool HasEcomDetails => _EcomDetails is not null;
            public EcomDetails EcomOrNull => _EcomDetails;
            /// <summary>
            /// Disposes and drops the current details. `HasEcomDetails` then stays false until
            /// something reads or assigns `ecom` again.
            /// </summary>
            public void ClearEcomDetails()
            {
                _EcomDetails?.Dispose();
                _EcomDetails = null;
            }

            public bool ShouldSerializeecom()
            {
                // Reading the field avoids creating an empty `EcomDetails` just to decide whether
                // to write it.
                if (_EcomDetails is null)
                    return false;
                // A result of "{}" means every member was left out under
                // ZendeRixHelper.JsonSettings, so the empty object is not written at all.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(_EcomDetails, ZendeRixHelper.JsonSettings);
                return json != "{}";
            }

            public ObservableCollection<ItemOrderTypeAmount> OrderTypeAmounts
            {
                get { return _orderTypeAmounts ??= new ObservableCollection<ItemOrderTypeAmount>(); }
                // Null assignment is replaced by an empty collection, so `OrderTypeAmounts` never
                // exposes null and bindings are still notified.
                set { if (_orderTypeAmounts == value) return; _orderTypeAmounts = value ?? new ObservableCollection<ItemOrderTypeAmount>(); OnPropertyChanged(nameof(OrderTypeAmounts)); }
            }

            public bool ShouldSerializeOrderTypeAmounts()
            {
                if (_orderTypeAmounts is not null && _orderTypeAmounts.Count > 0)
                {
                    // The list is written only when some entry carries a non-zero amount. For
                    // example, amounts 0 and 0 drop the whole list, while 0 and 5 write both
                    // entries, the zero one included.
                    return _orderTypeAmounts.Any(x => x.Amount != 0);
                }
                return false;
            }

            public StockdetailsMd StockDetails
            {
                get { return _StockDetails ??= new StockdetailsMd(); }
                set { if (_StockDetails == value) return; _StockDetails = value; }
            }

            public bool ShouldSerializeStockDetails()
            {
                // Going through the property means an empty `StockdetailsMd` is created here if
                // none existed. It is then serialized once for this check and written again if the
                // result is anything but `"{}"`.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(StockDetails, ZendeRixHelper.JsonSettings);
                return json != "{}";
            }

            public MFG Mfg
            {
                get { return _Mfg ??= new MFG(); }
                set { if (_Mfg == value) return; _Mfg = value; }
            }

            public bool ShouldSerializeMfg()
            {
                // Same pattern as `StockDetails`: the `Mfg` block is omitted when all its members
                // serialize away under the shared settings.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(Mfg, ZendeRixHelper.JsonSettings);
                return json != "{}";
            }

            public More moreDetials
            {
                get { return _moreDetials ??= new More(); }
                set { if (_moreDetials == value) return; _moreDetials = value; }
            }

            public bool ShouldSerializemoreDetials()
            {
                // Same `"{}"` test, applied to the `More` block.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(moreDetials, ZendeRixHelper.JsonSettings);
                return json != "{}";
            }

            public SubScriptionModel Sub
            {
                get { return _Sub ??= new SubScriptionModel(); }
                set { if (_Sub == value) return; _Sub = value; OnPropertyChanged(nameof(Sub)); }
            }

            public bool ShouldSerializeSub()
            {
                // A fresh `SubScriptionModel` has empty `Period` and `Type` and empty collections,
                // and `Slote` is ignored. Under settings that ignore defaults it therefore yields
                // `"{}"` and is skipped.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(Sub, ZendeRixHelper.JsonSettings);
                return json != "{}";
            }

            public RentalModel Rent
            {
                get { return _Rent ??= new RentalModel(); }
                set { if (_Rent == value) return; _Rent = value; OnPropertyChanged(nameof(Rent)); }
            }

            public bool ShouldSerializeRent()
            {
                // Same `"{}"` test for the rental block; reading `Rent` creates one if needed.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(Rent, ZendeRixHelper.JsonSettings);
                return json != "{}";
            }

            public WarrantyGuaranteeModel WarrantyGuarantee
            {
                get { return _WarrantyGuarantee ??= new WarrantyGuaranteeModel(); }
                set { if (_WarrantyGuarantee == value) return; _WarrantyGuarantee = value; OnPropertyChanged(nameof(WarrantyGuarantee)); }
            }

            public bool ShouldSerializeWarrantyGuarantee()
            {
                // Checks the field first, so no warranty object is created, then defers to the
                // model's own `ShouldSerialize` rule.
                return _WarrantyGuarantee != null && _WarrantyGuarantee.ShouldSerialize();
            }

            public List<int> sim_items
            {
                // Unlike the other collections, this getter is not lazy and can return null, so
                // the serialization check below guards against null.
                get { return _sim_items; }
                set { if (_sim_items == value) return; _sim_items = value; OnPropertyChanged(nameof(sim_items)); }
            }
            public bool ShouldSerializesim_items() => sim_items is not null && sim_items.Any();

            public ObservableCollection<MultiPrice> multiPrice
            {
                get { return _multiPrice ??= new ObservableCollection<MultiPrice>(); }
                // The setter raises no change event; assigning null just makes the next read
                // create a new empty collection.
                set { _multiPrice = value; }
            }

            public bool ShouldSerializemultiPrice() => multiPrice.Any();

            public MultiPrice SelectedMultiPrice
            {
                get { return _selectedMultiPrice ??= new MultiPrice(); }
                set { if (_selectedMultiPrice == value) return; _selectedMultiPrice = value; OnPropertyChanged(nameof(SelectedMultiPrice)); }
            }

            public bool ShouldSerializeSelectedMultiPrice()
            {
                // The selected price is written only if it holds something beyond default values
                // under the shared settings.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(SelectedMultiPrice, ZendeRixHelper.JsonSettings);
                return json != "{}";
            }

            public ItemCubicFeet Dimen
            {
                get { return _Dimen ??= new ItemCubicFeet(); }
                set { if (_Dimen == value) return; _Dimen = value; OnPropertyChanged(nameof(Dimen)); }
            }

            public bool ShouldSerializeDimen()
            {
                // An `ItemCubicFeet` still at its all-1 initial state serializes to `"{}"` under
                // default-ignoring settings and is omitted here.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(Dimen, ZendeRixHelper.JsonSettings);
                return json != "{}";
            }

            public ObservableCollection<ProductionModel> prdmore
            {
                get { return _prdmore ??= new ObservableCollection<ProductionModel>(); }
                set { _prdmore = value; }
            }

            public bool ShouldSerializeprdmore()
            {
                // Reading `prdmore` creates the collection if needed, so this check never meets
                // null.
                return prdmore.Any();
            }

            public ObservableCollection<PreProductionModel> PreProList
            {
                get { return _PreProList ??= new ObservableCollection<PreProductionModel>(); }
                set { _PreProList = value; }
            }

            public bool ShouldSerializePreProList() => PreProList.Any();

            /// <summary>
            /// The pre-production entry being worked on is kept out of JSON; the saved entries live
            /// in `PreProList`.
            /// </summary>
            [JsonIgnore]
            public PreProductionModel prepdctn
            {
                get { return _prepdctn ??= new PreProductionModel(); }
                set { if (_prepdctn == value) return; _prepdctn = value; OnPropertyChanged(nameof(prepdctn)); }
            }

            /// <summary>
            /// This holds the add-on service categories together with the packing charge entry.
            /// After `SetPackingPrice` runs, at most one entry has type `"packing"`.
            /// </summary>
            public ObservableCollection<ServiceCategory> SCat
            {
                get { return _SCat ??= new ObservableCollection<ServiceCategory>(); }
                set { _SCat = value; }
            }

            /// <summary>
            /// Builds a new list on every read, with packing entries filtered out. Editing the
            /// returned list does not change `SCat`, and the `SCat` methods below raise `Addons` so
            /// bindings re-read it.
            /// </summary>
            [JsonIgnore]
            public IList<ServiceCategory> Addons => SCat.Where(x => !IsPackingCategory(x)).ToList();

            public bool ShouldSerializeSCat()
            {
                return SCat.Any();
            }

            private static bool IsPackingCategory(ServiceCategory entry)
            {
                // The match is case-insensitive, so `"packing"`, `"Packing"` and `"PACKING"` all
                // count as the packing entry.
                return string.Equals(entry.type, "packing", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns 0 when no packing entry exists. Otherwise it works from the last packing
            /// entry in `SCat`.
            /// </summary>
            public double GetPackingPrice(double salesTaxPercent, double cessPercent = 0)
            {
                ServiceCategory entry = SCat.LastOrDefault(IsPackingCategory);
                if (entry == null)
                {
                    return 0;
                }
                // A positive tax stored on the entry wins over the caller's rates. For example,
                // with `TotalTax` 0, sales tax 5 and cess 1, the rate 6 is used.
                double num = entry.TotalTax > 0 ? entry.TotalTax : (salesTaxPercent + cessPercent);
                if (entry.PriceWithoutTax != 0)
                {
                    // When a pre-tax price is stored, the tax-inclusive price is computed from it,
                    // so the stored `Price` is not used.
                    return ZendeRixHelper.TaxCalc(entry.PriceWithoutTax, num, includeTax: true);
                }
                return entry.Price;
            }

            /// <summary>
            /// Replaces any existing packing charge with a single new entry, or only removes it
            /// when the price is 0.
            /// </summary>
            public void SetPackingPrice(double priceInclTax, double vat, double cess = 0)
            {
                // The loop walks backwards because `RemoveAt` shifts later items down; going from
                // the end ensures entries not yet visited keep their indices.
                for (int num = SCat.Count - 1; num >= 0; num--)
                {
                    if (IsPackingCategory(SCat[num]))
                    {
                        SCat.RemoveAt(num);
                    }
                }
                // A price of exactly 0 means "no packing": the old entries are gone and no new one
                // is added, but bindings are still told that `Addons` may have changed.
                if (priceInclTax == 0)
                {
                    OnPropertyChanged(nameof(Addons));
                    return;
                }
                // Only `Price`, `Vat` and `Cess` are filled in, along with the description, type
                // and active flag. `GetPackingPrice` will therefore return `Price` unless
                // `PriceWithoutTax` is set elsewhere.
                ServiceCategory entry = new ServiceCategory
                {
                    Desc = "Packing",
                    type = "packing",
                    active = true
                };
                entry.Cess = cess;
                entry.Vat = vat;
                entry.Price = priceInclTax;
                SCat.Add(entry);
                OnPropertyChanged(nameof(Addons));
            }

            public void AddSCat(ServiceCategory _SCat)
            {
                // An entry with both an empty description and a zero price is ignored. An empty
                // description with a non-zero price is still accepted.
                if (_SCat.Desc == "" && _SCat.Price == 0) return;
                // Duplicates are detected by exact, case-sensitive `Desc`. With `"Delivery"`
                // already present, a second `"Delivery"` is rejected, but `"delivery"` is added.
                if (SCat.Where(x => x.Desc == _SCat.Desc).Count() > 0) return; // Do not add duplicate items
                SCat.Add(_SCat);
                OnPropertyChanged(nameof(Addons));
            }

            public void RemoveSCat(ServiceCategory _SCat)
            {
                // If the entry is not in `SCat`, nothing is removed, but the `Addons` notification
                // is still raised.
                SCat.Remove(_SCat);
                OnPropertyChanged(nameof(Addons));
            }

            public void ClearSCat()
            {
                // This also removes the packing entry, since it is stored in the same list.
                SCat.Clear();
                OnPropertyChanged(nameof(Addons));
            }

            private BatchDetails _batch;
            /// <summary>
            /// The batch being edited is kept out of JSON and created on first read.
            /// </summary>
            [JsonIgnore]
            public BatchDetails Batch
            {
                get { return _batch ??= new BatchDetails(); }
                set { _batch = value; }
            }

            private ObservableCollection < BatchDetails > _batchList;
            [JsonIgnore]
            public ObservableCollection<BatchDetails> BatchList
            {
                get { return _batchList ??= new ObservableCollection<BatchDetails>(); }
                set { _batchList = value; }
            }
            public bool ShouldSerializeBatchList() => BatchList is not null && BatchList.Any();
            /// <summary>
            /// A shallow copy is stored, so later edits to the passed object (for example a reused
            /// `Batch` form object) do not alter the entry already in the list.
            /// </summary>
            public void AddBatchList(BatchDetails BatchSingle)
            {
                // `BatchList`'s getter already creates the collection on demand, so this branch
                // only matters if the getter's behaviour changes.
                if (BatchList == null)
                {
                    BatchList = new ObservableCollection<BatchDetails>();
                }
                BatchList.Add(BatchSingle.ShallowCopy());
                OnPropertyChanged(nameof(BatchList));
            }

            private ObservableCollection<CodeAdv> _CodeAdvList;
            public ObservableCollection<CodeAdv> CodeAdvList
            {
                get { return _CodeAdvList ??= new ObservableCollection<CodeAdv>(); }
                set { _CodeAdvList = value; }
            }

            public bool ShouldSerializeCodeAdvList() => CodeAdvList.Any();
            public void AddCodeAdvList(CodeAdv _temp)
            {
                // Each add is followed by a `HasChild` notification, so views bound to it update.
                CodeAdvList.Add(_temp);
                RefreshUICodeAdvList();
            }

            public void ClearCodeAdvList()
            {
                CodeAdvList.Clear();
                RefreshUICodeAdvList();
            }

            /// <summary>
            /// Only `HasChild` is raised; the collection itself notifies its own bindings of added
            /// or removed items.
            /// </summary>
            public void RefreshUICodeAdvList()
            {
                OnPropertyChanged(nameof(HasChild));
            }

            /// <summary>
            /// This is computed from `CodeAdvList` on every read, so it needs the explicit refresh
            /// above to reach bindings.
            /// </summary>
            [JsonIgnore]
            public bool HasChild => CodeAdvList.Any();

            private DepartmentModelSingle _departmentSinge;
            /// <summary>
            /// Department selections are in-memory only and never written to JSON.
            /// </summary>
            [JsonIgnore]
            public DepartmentModelSingle DepartmentSingle
            {
                get { return _departmentSinge ??= new DepartmentModelSingle(); }
                set { if (_departmentSinge == value) return; _departmentSinge = value; OnPropertyChanged(nameof(DepartmentSingle)); }
            }

            private MainDepartmentModel _mainDepartment;
            [JsonIgnore]
            public MainDepartmentModel MainDepartment
            {
                get { return _mainDepartment ??= new MainDepartmentModel(); }
                set { if (_mainDepartment == value) return; _mainDepartment = value; OnPropertyChanged(nameof(MainDepartment)); }
            }

            private ObservableCollection<UoMValue> _UoM;
            public ObservableCollection<UoMValue> UoM
            {
                get { return _UoM ??= new ObservableCollection<UoMValue>(); }
                set { _UoM = value; }
            }

            public bool ShouldSerializeUoM()
            {
                // The list is written only when every entry has been saved. A single row still in
                // edit mode suppresses the whole list: three saved rows plus one new row means
                // nothing is written.
                if (UoM.Any())
                {
                    return UoM.All(uom => !uom.IsEdit);
                }

                return false;
            }

            /// <summary>
            /// Adds a placeholder conversion with factor 1 in edit mode. It stays out of the JSON,
            /// and blocks the whole list from being written, until `SaveUoM` accepts it.
            /// </summary>
            public void AddTempUoM(string FromUQC, string ToUQC)
            {
                UoM.Add(new UoMValue()
                {
                    FromUQC = FromUQC,
                    ToUQC = ToUQC,
                    Convert = 1,
                    IsEdit = true
                });
            }
            /// <summary>
            /// Same as the two-argument overload, but the new row also carries the tax and cess
            /// rates.
            /// </summary>
            public void AddTempUoM(string FromUQC, string ToUQC, double tax,double cess)
            {
                UoM.Add(new UoMValue()
                {
                    FromUQC = FromUQC,
                    ToUQC = ToUQC,
                    Convert = 1,
                    VAT = tax,
                    Cess = cess,
                    IsEdit = true
                });
            }

            private bool _onlineImage =false;
            [DefaultValue(false)]
            public bool OnlineImage
            {
                get => _onlineImage;
                set
                {
                    // Unlike most setters here, there is no equality check, so every assignment
                    // raises `PropertyChanged`.
                    _onlineImage = value;
                    OnPropertyChanged(nameof(OnlineImage));
                }
            }

            /// <summary>
            /// Checks run in a fixed order and the first failure shows its message and returns,
            /// leaving the row in edit mode. The order is: a factor above 0, a non-empty "from"
            /// unit, a non-empty "to" unit, then two different units. For example, a `Convert` of 0
            /// stops at the first check.
            /// </summary>
            public async Task SaveUoM(UoMValue _uom)
            {
                if (_uom.Convert <= 0)
                {
                    MessageBox2.GetService().Show("Converter cannot be zero or less", "Convert value");
                    return;
                }
                if (String.IsNullOrEmpty(_uom.FromUQC))
                {
                    MessageBox2.GetService().Show("Unit of 'Convert from' cannot be empty", "Convert From");
                    return;
                }
                if (String.IsNullOrEmpty(_uom.ToUQC))
                {
                    MessageBox2.GetService().Show("Unit of 'Convert to' cannot be empty", "Convert To");
                    return;
                }
                if (_uom.ToUQC == _uom.FromUQC)
                {
                    MessageBox2.GetService().Show("Unit of 'Convert to' and Unit of 'Convert from' cannot be same", "Same units");
                    return;
                }
                // Only saved rows are compared, so the row being saved, still marked `IsEdit`,
                // never matches itself.
                if (UoM.Where(x => x.FromUQC == _uom.FromUQC && x.ToUQC == _uom.ToUQC && !x.IsEdit).Count() > 0)
                {
                    // Only an explicit "No" aborts; any other answer continues and saves the row.
                    if (await MessageBox2.GetService().ShowMD("This combination of UoM already exists. Do you want to replace it?", "UoM", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                // Clearing `IsEdit` is what lets the row, and with it the whole `UoM` list, be
                // serialized again.
                HasUOM = true;
                _uom.IsEdit = false;
            }

            private bool _isCheckingVariant;
            [DefaultValue(false)]
            public bool IsCheckingVariant
            {
                get => _isCheckingVariant;
                set { if (_isCheckingVariant != value) { _isCheckingVariant = value; OnPropertyChanged(nameof(IsCheckingVariant)); } }
            }

            [DefaultValue(false)]
            public bool PurchaseTaxDiff { get; set; } = false;

            /// <summary>
            /// `Include` forces `PurchaseTax` into the JSON even when it is 0, overriding settings
            /// that would otherwise drop default values.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
            public double PurchaseTax
            {
                get => _purchaseTax;
                set
                {
                    if (_purchaseTax == value) return;
                    _purchaseTax = value;
                    OnPropertyChanged(nameof(PurchaseTax));
                }
            }

            private double _lastPurchaseCost;
            [DefaultValue(0d)]
            public double LastPurchaseCost
            {
                get => _lastPurchaseCost;
                set { if (_lastPurchaseCost == value) return; _lastPurchaseCost = value; OnPropertyChanged(nameof(LastPurchaseCost)); }
            }
            /// <summary>
            /// The value is written only when it is not exactly 0.
            /// </summary>
            public bool ShouldSerializeLastPurchaseCost() => _lastPurchaseCost != 0;

            private bool _isChild = false;
            private bool _isUOM = false;
            private bool _hasUOM = false;
            private bool _isvar = false;
            private bool _isBatch = false;
            private bool _isService = false;

            [JsonIgnore]
            public string val
            {
                get => _val;
                set
                {
                    if (_val == value) return;
                    _val = value;
                    OnPropertyChanged();
                }
            }

            private bool _fullBook;
            [DefaultValue(false)]
            public bool full_booking
            {
                get => _fullBook;
                set
                {
                    if (_fullBook == value) return;
                    _fullBook = value;
                    OnPropertyChanged();
                }
            }


            private double _ActualQty;
            private double _UpdatedQty;
            private ObservableCollection<LocationModel> _ItemLocationss;
            private ObservableCollection<string> _locationIdList = new ObservableCollection<string>();

            private ItemImg _img;
            private ObservableCollection<ItemImg> _imgs;
            private productionMore _production;
            private ItemVariant _itemvar;
            private CentralSyncVariantPayload _centralVariants;
            private ItemMoreVariant _variant;
            private bool _AddToCentralSync = false;
            private bool _showChild = false;

            [DefaultValue("")]
            public string BillerId
            {
                get => _BillerId;
                // Ordinal string comparison; assigning identical text raises no event.
                set { if (_BillerId != value) { _BillerId = value; OnPropertyChanged(nameof(BillerId)); } }
            }
        }
    }
}
