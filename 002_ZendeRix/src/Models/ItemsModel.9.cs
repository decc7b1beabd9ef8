/*
 * Defines the nested classes that ItemsModel uses for per-item detail: stock transfer values, set
 * differences between two integer arrays, stock and size details, one entry per sales channel,
 * manufacturing fields, extra per-item values and service categories. Most setters compare the new
 * value with the stored one and only then store it and raise PropertyChanged, so bound views
 * refresh only on real changes. Dispose in these classes writes properties back to their starting
 * values rather than releasing resources, so an instance stays usable afterwards. ShallowCopy
 * starts from MemberwiseClone and, where a class holds nested objects, replaces them with their
 * own copies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using System;
using System.ComponentModel;
using System.Linq;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        /// <summary>
        /// For stock transfer items are having Unit price, Qty, Tax amt, Tot amt and each time the price changes, it will lost the price, to over come this issue created this class
		/// for more properties - CNF Refer ItemsModel
        /// </summary>
        public partial class stockTransferMore : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Start values for the entry's private state. _locName begins as "Main Stock", the
            /// same text Dispose writes back to LocName, so a reset entry points at that location
            /// again rather than at an empty one.
            /// </summary>
            private string _centralSyncId = string.Empty;
            private string _tm = string.Empty;
            private string _idx = string.Empty;
            private string _locName = "Main Stock";
            private string _locId = "";
            /// <summary>
            /// Derived on every read and kept out of JSON. A zero VIdx gives an empty string. With
            /// VMultiCode set and a non-empty VCode, the index and code are joined by ✰; otherwise
            /// the index is used alone. Example: VIdx 12, VMultiCode true and VCode "B7" give
            /// "12✰B7", and the same values with VMultiCode false give "12".
            /// </summary>
            [JsonIgnore]
            public string StockVariantId { get => VIdx == 0 ? string.Empty : VMultiCode && !string.IsNullOrEmpty(VCode) ? $"{VIdx}✰{VCode}" : VIdx.ToString(); }
            private string _vName = string.Empty;
            private string _vCode = string.Empty;
            private string _vType = string.Empty;
            private string _vCentralSyncId = string.Empty;

            /// <summary>
            /// Returns each listed property to its starting value, so a reused entry carries no
            /// price, tax, location or variant data over. UoM is set to null here, not disposed.
            /// </summary>
            public void Dispose()
            {
                UoM = null;
                CentralSyncId = string.Empty;
                bp = 0;
                sp = 0;
                tx = 0;
                TaxPer = 0;
                SPWTax = 0;
                SPWTaxTotal = 0;
                tm = string.Empty;
                idx = string.Empty;
                UpdatePrice = false;
                LocId = string.Empty;
                LocName = "Main Stock";
                VName = string.Empty;
                VCode = string.Empty;
                VIdx = 0;
                VCentralSyncId = string.Empty;
                VType = string.Empty;
                VSingleCode = false;
                VMultiCode = false;
                VariantStock = false;                
            }

            /// <summary>
            /// MemberwiseClone copies every field, so UoM is replaced with its own ShallowCopy to
            /// keep the two entries from sharing one unit object. A null UoM stays null through the
            /// ?. call. Strings are immutable, so the string fields both entries share cannot
            /// change under either one.
            /// </summary>
            public stockTransferMore ShallowCopy()
            {
                stockTransferMore om = (stockTransferMore)MemberwiseClone();
                om.UoM = UoM?.ShallowCopy();
                return om;
            }
        }
        /// <summary>
        /// Compares two integer arrays as sets. c holds the values found in b but not in a, and d
        /// holds the values found in a but not in b. Both are recomputed on each read and are null
        /// when either array is null. Except returns each value once. Example: a = {1, 2, 3} and b
        /// = {2, 4, 4} give c = {4} and d = {1, 3}.
        /// </summary>
        public class ItemsUidComp : IDisposable
        {
            /// <summary>
            /// Both arrays start empty, not null, so a fresh instance yields empty c and d until
            /// one of them is assigned null.
            /// </summary>
            public int[] a { get; set; } = new int[] { };
            public int[] b { get; set; } = new int[] { };
            public int[] c { get => (a != null && b != null) ? b.Except(a).ToArray() : null; } // Added packs to remove. Where set are present not in current set
            public int[] d { get => (a != null && b != null) ? a.Except(b).ToArray() : null; } // Added packs to add. Where current set are not present in set
            /// <summary>
            /// Does nothing; a and b keep whatever arrays they hold.
            /// </summary>
            public void Dispose()
            {
            }
        }
        /// <summary>
        /// Stock level, shelf, reminder, flag, size and weight details for an item. Only some
        /// properties notify. StockNo, MiniStock, MaxStock, RacLocation, ArticleNo, FoodType,
        /// DurationUnit, TimeSpan, ReminderUnit, ReminderDays and AC are plain auto properties, so
        /// changing them raises no PropertyChanged. Units start as "mm" for duration and
        /// dimensions, "dd" for reminders and "g" for weight, and Dispose restores those same
        /// values.
        /// </summary>
        public class StockdetailsMd : IDisposable, INotifyPropertyChanged
        {
            [DefaultValue("")]
            public string StockNo { get; set; } = string.Empty;
            [DefaultValue("")]
            public string MiniStock { get; set; } = string.Empty;
            [DefaultValue("")]
            public string MaxStock { get; set; } = string.Empty;
            [DefaultValue("")]
            public string RacLocation { get; set; } = string.Empty;
            private string _Pattern = string.Empty;
            [DefaultValue("")]
            public string Pattern 
            { 
                get => _Pattern ; 
                set 
                { 
                    // The early return keeps a repeated assignment of the same text from raising
                    // PropertyChanged. Every notifying setter in this class uses the same guard.
                    if (_Pattern == value) 
                        return; 
                    _Pattern = value; 
                    // With no argument, CallerMemberName fills in "Pattern", so listeners receive
                    // the property's own name.
                    OnPropertyChanged(); 
                } 
            }
            private string _Part = string.Empty;
            [DefaultValue("")]
            public string Part
            {
                get => _Part;
                set
                {
                    if (_Part == value)
                        return;
                    _Part = value;
                    OnPropertyChanged();
                }
            }
            private string _Colour = string.Empty;
            [DefaultValue("")]
            public string Colour
            {
                get => _Colour;
                set
                {
                    if (_Colour == value)
                        return;
                    _Colour = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue("")]
            public string ArticleNo { get; set; } = string.Empty;
            /// <summary>
            /// FoodType starts as the text "None" rather than empty, and Dispose writes "None"
            /// back.
            /// </summary>
            [DefaultValue("None")]
            public string FoodType { get; set; } = "None";
            [DefaultValue("mm")]
            public string DurationUnit { get; set; } = "mm";
            [DefaultValue(0)]
            public int TimeSpan { get; set; }
            [DefaultValue("dd")]
            public string ReminderUnit { get; set; } = "dd";
            [DefaultValue(0)]
            public int ReminderDays { get; set; }
            private string _nick = string.Empty;
            [DefaultValue("")]
            public string nick 
            { 
                get => _nick; 
                set 
                { 
                    if (_nick == value) 
                        return; 
                    _nick = value; 
                    // Passes the name as a literal instead of relying on CallerMemberName. If the
                    // property is renamed, this string must change too, or listeners will keep
                    // receiving the old name. fav, hot and sp below follow the same pattern.
                    OnPropertyChanged("nick"); 
                } 
            }
            private bool _fav = false;
            [DefaultValue(false)]
            public bool fav 
            { 
                get => _fav; 
                set 
                { 
                    if (_fav == value) 
                        return; 
                    _fav = value; 
                    OnPropertyChanged("fav"); 
                } 
            }
            
            private bool _hot = false;
            [DefaultValue(false)]
            public bool hot 
            { 
                get => _hot; set 
                { 
                    if (_hot == value) 
                        return; 
                    _hot = value; 
                    OnPropertyChanged("hot"); 
                } 
            }
            private bool _sp = false;
            [DefaultValue(false)]
            public bool sp
            {
                get => _sp; set
                {
                    if (_sp == value)
                        return;
                    _sp = value;
                    OnPropertyChanged("sp");
                }
            }
            [DefaultValue(0.0)]
            public double AC { get; set; }
            /// <summary>
            /// DimenUnit notifies when it changes. DurationUnit above also starts as "mm" but is a
            /// plain property and does not notify.
            /// </summary>
            private string _DimenUnit = "mm";
            [DefaultValue("mm")]
            public string DimenUnit 
            { 
                get => _DimenUnit;
                set 
                { 
                    if (_DimenUnit == value)  
                        return; 
                    _DimenUnit = value; 
                    OnPropertyChanged(); 
                } 
            }
            private double _Length = 0;
            [DefaultValue(0.0)]
            public double Length 
            { 
                get => _Length; 
                set 
                { 
                    // Doubles are compared exactly, so any small difference left by arithmetic
                    // counts as a change and notifies. A NaN value never equals itself, so
                    // assigning NaN notifies on every set. Width, Height, NetWeight and
                    // GrossWeight behave the same way.
                    if (_Length == value)  
                        return; 
                    _Length = value; 
                    OnPropertyChanged(); 
                } 
            }
            private double _Width = 0;
            [DefaultValue(0.0)]
            public double Width 
            { 
                get => _Width; 
                set 
                { 
                    if (_Width == value)  
                        return; 
                    _Width = value; 
                    OnPropertyChanged(); 
                } 
            }
            private double _Height = 0;
            [DefaultValue(0.0)]
            public double Height 
            { 
                get => _Height; 
                set 
                { 
                    if (_Height == value) 
                        return; 
                    _Height = value; 
                    OnPropertyChanged(); 
                } 
            }
            /// <summary>
            /// Weight starts in "g", and Dispose restores that unit along with zero net and gross
            /// weights.
            /// </summary>
            private string _WeightUnit = "g";
            [DefaultValue("g")]
            public string WeightUnit 
            { 
                get => _WeightUnit; 
                set 
                { 
                    if (_WeightUnit == value) 
                        return;
                    _WeightUnit = value; 
                    OnPropertyChanged(); 
                } 
            }
            private double _NetWeight = 0;
            [DefaultValue(0.0)]
            public double NetWeight 
            { 
                get => _NetWeight ; 
                set 
                { 
                    if (_NetWeight == value) 
                        return; 
                    _NetWeight = value; 
                    OnPropertyChanged(); 
                } 
            }
            private double _GrossWeight = 0;
            [DefaultValue(0.0)]
            public double GrossWeight 
            { 
                get => _GrossWeight; 
                set 
                { 
                    if (_GrossWeight == value) 
                        return; 
                    _GrossWeight = value; 
                    OnPropertyChanged(); 
                } 
            }
            
            /// <summary>
            /// A field-like event. MemberwiseClone in ShallowCopy copies its delegate, so handlers
            /// attached to the original also receive notifications raised by the copy.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// When no argument is given, CallerMemberName makes the compiler pass the calling
            /// property's name. If no handler is attached, ?. skips the call.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// Every field here is a string, number or bool, so MemberwiseClone alone gives a copy
            /// whose values change independently. Only the event handlers are shared.
            /// </summary>
            public StockdetailsMd ShallowCopy()
            {
                var sd = (StockdetailsMd)this.MemberwiseClone();
                return sd;
            }
            /// <summary>
            /// Resets through the setters, so the notifying properties raise PropertyChanged only
            /// for values that actually change. The plain auto properties are reset without
            /// notification.
            /// </summary>
            public void Dispose()
            {
                StockNo = string.Empty;
                MiniStock = string.Empty;
                MaxStock = string.Empty;
                RacLocation = string.Empty;
                Pattern = string.Empty;
                Part = string.Empty;
                Colour = string.Empty;
                FoodType = "None";
                DurationUnit = "mm";
                TimeSpan = 0;
                ReminderDays = 0;
                ReminderUnit = "dd";
                nick = string.Empty;
                fav = false;
                hot = false;
                sp = false;
                ArticleNo = string.Empty;
                AC = 0;
                DimenUnit = "mm";
                Length = 0;
                Width = 0;
                Height = 0;
                WeightUnit = "g";
                NetWeight = 0;
                GrossWeight = 0;
            }
        }
        /// <summary>
        /// Holds one EcomItem per named sales channel. Each getter creates an empty EcomItem on
        /// first read, so reading a channel never returns null, even after null was assigned. The
        /// ShouldSerialize methods let Newtonsoft.Json skip channels whose entry serializes to
        /// "{}".
        /// </summary>
        public class EcomDetails : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private EcomItem _wa;
            /// <summary>
            /// The ?? stores a new EcomItem in _wa when it is null and returns it. The setter
            /// accepts null, but the next read replaces it with a fresh empty entry.
            /// </summary>
            public EcomItem WA { get => _wa ?? (_wa = new EcomItem()); set { if (_wa == value) return; _wa = value; OnPropertyChanged(); } }
            /// <summary>
            /// Newtonsoft.Json calls ShouldSerialize plus the property name before writing that
            /// property. The platform entry is left out when, under ZendeRixHelper.JsonSettings, it
            /// serializes to an empty object. Reading WA here creates an empty entry if none
            /// exists.
            /// </summary>
            public bool ShouldSerializeWA() { return JsonConvert.SerializeObject(WA, ZendeRixHelper.JsonSettings) != "{}"; }
            /// <summary>
            /// Each channel below repeats the WA pattern: a lazily created backing EcomItem, a
            /// notifying setter, and a ShouldSerialize method that Newtonsoft.Json finds by the
            /// exact property name. ShouldSerializezomato must therefore keep the lower-case z to
            /// match zomato.
            /// </summary>
            private EcomItem _ecwid;
            public EcomItem Ecwid { get => _ecwid ?? (_ecwid = new EcomItem()); set { if (_ecwid == value) return; _ecwid = value; OnPropertyChanged(); } }
            public bool ShouldSerializeEcwid() { return JsonConvert.SerializeObject(Ecwid, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _valtero;
            public EcomItem Valtero { get => _valtero ?? (_valtero = new EcomItem()); set { if (_valtero == value) return; _valtero = value; OnPropertyChanged(); } }
            public bool ShouldSerializeValtero() { return JsonConvert.SerializeObject(Valtero, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _woo;
            public EcomItem Woo { get => _woo ?? (_woo = new EcomItem()); set { if (_woo == value) return; _woo = value; OnPropertyChanged(); } }
            public bool ShouldSerializeWoo() { return JsonConvert.SerializeObject(Woo, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _zomato;
            public EcomItem zomato { get => _zomato ?? (_zomato = new EcomItem()); set { if (_zomato == value) return; _zomato = value; OnPropertyChanged(); } }
            public bool ShouldSerializezomato() { return JsonConvert.SerializeObject(zomato, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _Swiggy;
            public EcomItem Swiggy { get => _Swiggy ?? (_Swiggy = new EcomItem()); set { if (_Swiggy == value) return; _Swiggy = value; OnPropertyChanged(); } }
            public bool ShouldSerializeSwiggy() { return JsonConvert.SerializeObject(Swiggy, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _Nordatia;
            public EcomItem Nordatia { get => _Nordatia ?? (_Nordatia = new EcomItem()); set { if (_Nordatia == value) return; _Nordatia = value; OnPropertyChanged(); } }
            public bool ShouldSerializeNordatia() { return JsonConvert.SerializeObject(Nordatia, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _evdavex;
            public EcomItem Evdavex { get => _evdavex ?? (_evdavex = new EcomItem()); set { if (_evdavex == value) return; _evdavex = value; OnPropertyChanged(); } }
            public bool ShouldSerializeEvdavex() { return JsonConvert.SerializeObject(Evdavex, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _shopify;
            public EcomItem Shopify { get => _shopify ?? (_shopify = new EcomItem()); set { if (_shopify == value) return; _shopify = value; OnPropertyChanged(); } }
            public bool ShouldSerializeShopify() { return JsonConvert.SerializeObject(Shopify, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _galnorio;
            public EcomItem Galnorio { get => _galnorio ?? (_galnorio = new EcomItem()); set { if (_galnorio == value) return; _galnorio = value; OnPropertyChanged(); } }
            public bool ShouldSerializeGalnorio() { return JsonConvert.SerializeObject(Galnorio, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _pelneNex;
            public EcomItem PelneNex { get => _pelneNex ?? (_pelneNex = new EcomItem()); set { if (_pelneNex == value) return; _pelneNex = value; OnPropertyChanged(); } }
            public bool ShouldSerializePelneNex() { return JsonConvert.SerializeObject(PelneNex, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _hungerStation;
            public EcomItem HungerStation { get => _hungerStation ?? (_hungerStation = new EcomItem()); set { if (_hungerStation == value) return; _hungerStation = value; OnPropertyChanged(); } }
            public bool ShouldSerializeHungerStation() { return JsonConvert.SerializeObject(HungerStation, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _talabat; 
            public EcomItem Talabat { get => _talabat ?? (_talabat = new EcomItem()); set { if (_talabat == value) return; _talabat = value; OnPropertyChanged(); } }
            public bool ShouldSerializeTalabat() { return JsonConvert.SerializeObject(Talabat, ZendeRixHelper.JsonSettings) != "{}"; }
            private EcomItem _uberEats;
            public EcomItem UberEats { get => _uberEats ?? (_uberEats = new EcomItem()); set { if (_uberEats == value) return; _uberEats = value; OnPropertyChanged(); } }
            public bool ShouldSerializeUberEats() { return JsonConvert.SerializeObject(UberEats, ZendeRixHelper.JsonSettings) != "{}"; }

            /// <summary>
            /// After MemberwiseClone, the copy still points at the same EcomItem objects. Each
            /// following assignment swaps in a ShallowCopy through the setter. Because the getters
            /// never return null, the ?. checks never skip, and channels never read before get an
            /// empty entry created on both the original and the copy. Each assignment raises
            /// PropertyChanged on the copy, whose handler list was cloned from the original.
            /// </summary>
            public EcomDetails ShallowCopy()
            {
                var ec = (EcomDetails)this.MemberwiseClone();
                ec.WA = WA?.ShallowCopy();
                ec.Woo = Woo?.ShallowCopy();
                ec.Ecwid = Ecwid?.ShallowCopy();
                ec.Valtero = Valtero?.ShallowCopy();
                ec.zomato = zomato?.ShallowCopy();
                ec.Swiggy = Swiggy?.ShallowCopy();
                ec.Nordatia = Nordatia?.ShallowCopy();
                ec.Evdavex = Evdavex?.ShallowCopy();
                ec.Shopify = Shopify?.ShallowCopy();
                ec.Galnorio = Galnorio?.ShallowCopy();
                ec.PelneNex = PelneNex?.ShallowCopy();
                ec.HungerStation = HungerStation?.ShallowCopy();
                ec.Talabat = Talabat?.ShallowCopy();
                ec.UberEats = UberEats?.ShallowCopy();
                return ec;
            }

            /// <summary>
            /// Resets each channel entry in place instead of removing it. Reading each getter first
            /// creates any missing entry, so after Dispose all fourteen entries exist with default
            /// values.
            /// </summary>
            public void Dispose()
            {
                WA?.Dispose();
                zomato?.Dispose();
                Ecwid?.Dispose();
                Valtero?.Dispose();
                Swiggy?.Dispose();
                Woo?.Dispose();
                Nordatia?.Dispose();
                Evdavex?.Dispose();
                Shopify?.Dispose();
                Galnorio?.Dispose();
                PelneNex?.Dispose();
                HungerStation?.Dispose();
                Talabat?.Dispose();
                UberEats?.Dispose();
            }
        }
        /// <summary>
        /// Listing, stock and price settings for one item on one channel. Identifiers are held as
        /// text (id, variantId), as int? (IdInteger) and as long? (inventoryItemId). Published
        /// starts true, Allow and SellByFraction false, and AllowOutOfStockSale null; Dispose
        /// returns them to these values. Sku and Slug are plain auto properties and raise no
        /// notification.
        /// </summary>
        public class EcomItem : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private bool _allow = false;
            [DefaultValue(false)]
            public bool Allow { get => _allow; set { if (_allow == value) return; _allow = value; OnPropertyChanged(); } }
            private string _id = string.Empty;
            [DefaultValue("")]
            public string id { get => _id; set { if (_id == value) return; _id = value; OnPropertyChanged(); } }
            /// <summary>
            /// == between int? values treats two nulls as equal, so assigning null to an
            /// already-null IdInteger raises nothing. inventoryItemId and AllowOutOfStockSale
            /// compare the same way.
            /// </summary>
            private int? _idInteger;
            [DefaultValue(null)]
            public int? IdInteger { get => _idInteger; set { if (_idInteger == value) return;  _idInteger = value; OnPropertyChanged(); } }
            private string _name = string.Empty;
            [DefaultValue("")]
            public string name { get => _name; set { if (_name == value) return; _name = value; OnPropertyChanged(); } }
            private string _variantId = string.Empty;
            [DefaultValue("")]
            public string variantId { get => _variantId; set { if (_variantId == value) return; _variantId = value; OnPropertyChanged(); } }
            private long? _inventoryItemId;
            [DefaultValue(null)]
            public long? inventoryItemId { get => _inventoryItemId; set { if (_inventoryItemId == value) return; _inventoryItemId = value; OnPropertyChanged(); } }
            private bool _published = true;
            [DefaultValue(true)]
            public bool Published { get => _published; set { if (_published == value) return; _published = value; OnPropertyChanged(); } }
            private double _minQty;
            [DefaultValue(0.0)]
            public double minqty { get => _minQty; set { if (_minQty == value) return; _minQty = value; OnPropertyChanged(); } }
            string _measureDesc = string.Empty;
            [DefaultValue("")]
            public string measuredesc { get => _measureDesc; set { if (_measureDesc == value) return; _measureDesc = value; OnPropertyChanged(); } }
            string _imageUrl = string.Empty;
            /// <summary>
            /// The setter stores null as an empty string, and the getter returns null for an empty
            /// string, so callers see either a non-empty URL or null, never "". Example: after
            /// ImageUrl = "", reading it returns null. The equality check runs on the converted
            /// value, so assigning null when the field is already empty raises nothing.
            /// </summary>
            [DefaultValue("")]
            public string ImageUrl { get => string.IsNullOrEmpty(_imageUrl) ? null : _imageUrl; set { string v = value ?? string.Empty; if (_imageUrl == v) return; _imageUrl = v; OnPropertyChanged(); } }
            string _desc = string.Empty;
            [DefaultValue("")]
            public string Desc { get => _desc; set { if (_desc == value) return; _desc = value; OnPropertyChanged(); } }
            [DefaultValue("")]
            public string Sku { get; set; } = string.Empty;
            [DefaultValue("")]
            public string Slug { get; set; } = string.Empty;
            private double _price;
            [DefaultValue(0.0)]
            public double Price { get => _price; set { if(_price == value) return; _price = value; OnPropertyChanged(); } }
            private double _mrp;
            [DefaultValue(0.0)]
            public double Mrp { get => _mrp; set { if(_mrp == value) return; _mrp = value; OnPropertyChanged(); } }
            /// <summary>
            /// Nullable, so "not set" stays distinct from false. Dispose returns it to null.
            /// </summary>
            private bool? _allowOutOfStockSale;
            [DefaultValue(null)]
            public bool? AllowOutOfStockSale { get => _allowOutOfStockSale; set { if (_allowOutOfStockSale == value) return; _allowOutOfStockSale = value; OnPropertyChanged(); } }
            private bool _sellByFraction;
            [DefaultValue(false)]
            public bool SellByFraction { get => _sellByFraction; set { if (_sellByFraction == value) return; _sellByFraction = value; OnPropertyChanged(); } }
            private double _stepQty;
            [DefaultValue(0.0)]
            public double StepQty { get => _stepQty; set { if (_stepQty == value) return; _stepQty = value; OnPropertyChanged(); } }

            /// <summary>
            /// All fields are strings, numbers or nullable values, so MemberwiseClone copies them
            /// fully. The handler list is shared with the original.
            /// </summary>
            public EcomItem ShallowCopy()
            {
                var ec = (EcomItem)this.MemberwiseClone();
                return ec;
            }
            /// <summary>
            /// Resets through the setters, so PropertyChanged fires for each notifying property
            /// that held a non-default value. Published goes back to true, not false.
            /// </summary>
            public void Dispose()
            {
                Allow = false;
                id = string.Empty;
                IdInteger = null;
                name = string.Empty;
                variantId = string.Empty;
                inventoryItemId = null;
                Published = true;
                minqty = 0;
                measuredesc = string.Empty;
                ImageUrl = string.Empty;
                Desc = string.Empty;
                Sku = string.Empty;
                Slug = string.Empty;
                Price = 0;
                Mrp = 0;
                AllowOutOfStockSale = null;
                SellByFraction = false;
                StepQty = 0;
            }
        }
        /// <summary>
        /// Holds expdate1 and expdate1_Copy as separate strings, dqty as text, and D, M and Y as
        /// integers. Nothing in this class keeps expdate1_Copy in step with expdate1 or derives D,
        /// M and Y from either string.
        /// </summary>
        public class MFG : IDisposable, INotifyPropertyChanged
        {
            [DefaultValue("")]
            public string expdate1_Copy { get; set; } = string.Empty;
            [DefaultValue("")]
            public string expdate1 { get; set; } = string.Empty;
            [DefaultValue("")]
            public string dqty { get; set; } = string.Empty;
            [DefaultValue(0)]
            public int D { get; set; }
            [DefaultValue(0)]
            public int M { get; set; }
            [DefaultValue(0)]
            public int Y { get; set; }
            
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public MFG ShallowCopy()
            {
                var mfg = (MFG)this.MemberwiseClone();
                return mfg;
            }
            /// <summary>
            /// Clears the strings to empty and D, M and Y to zero, matching their DefaultValue
            /// attributes.
            /// </summary>
            public void Dispose()
            {
                expdate1_Copy = string.Empty;
                expdate1 = string.Empty;
                dqty = string.Empty;
                D = 0;
                M = 0;
                Y = 0;
            }
        }
        /// <summary>
        /// Extra per-item values: comm, ItemDISCMax, point, ai, Cess, the categoryid, SubCat and
        /// Subsubcat chain, and BatchNo. The nullable doubles start at 0 rather than null.
        /// </summary>
        public class More: IDisposable, INotifyPropertyChanged
        {
            private double? _comm = 0;
            [DefaultValue(0.0)]
            public double? comm 
            { 
                get => _comm;
                set 
                { 
                    // A null assignment is stored as 0.0, so after comm = null, comm.HasValue is
                    // true and the value is 0. There is no equality guard, so every assignment
                    // raises PropertyChanged, even one that leaves the value unchanged.
                    if (!value.HasValue) 
                        _comm = 0.0; 
                    else 
                        _comm = value; 
                    OnPropertyChanged(); 
                } 
            }
            /// <summary>
            /// ItemDISCMax, point and ai are plain nullable auto properties. Unlike comm, they keep
            /// an assigned null and raise no notification.
            /// </summary>
            [DefaultValue(0.0)]
            public double? ItemDISCMax { get; set; } = 0;

            [DefaultValue(0.0)]
            public double? point { get; set; } = 0;
            [DefaultValue(0.0)]
            public double? ai { get; set; } = 0;
            private double _Cess = 0;
            [DefaultValue(0.0)]
            public double Cess 
            { 
                get => _Cess; 
                set 
                { 
                    if (_Cess == value) 
                        return;
                    _Cess = value;
                    OnPropertyChanged();
                } 
            }
            private string _categoryid = string.Empty;
            [DefaultValue("")]
            public string categoryid
            {
                get => _categoryid;
                set
                {
                    if (_categoryid == value)
                        return;
                    _categoryid = value;
                    OnPropertyChanged();
                }
            }
            private string _SubCat = string.Empty;
            [DefaultValue("")]
            public string SubCat 
            { 
                get => _SubCat; 
                set 
                { 
                    if (_SubCat == value) 
                        return;
                    _SubCat = value;
                    OnPropertyChanged();
                } 
            }
            private string _Subsubcat = string.Empty;
            [DefaultValue("")]
            public string Subsubcat
            {
                get => _Subsubcat;
                set
                {
                    if (_Subsubcat == value)
                        return;
                    _Subsubcat = value;
                    OnPropertyChanged();
                }
            }
            private string _BatchNo = string.Empty;
            [DefaultValue("")]
            public string BatchNo
            {
                get => _BatchNo;
                set { if (_BatchNo == value) return; _BatchNo = value; OnPropertyChanged(); }
            }
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Writes zero or empty values through the setters, so Cess and the category and batch
            /// properties notify only when their value actually changes.
            /// </summary>
            public void Dispose()
            {
                ItemDISCMax = 0;
                point = 0;
                Cess = 0;
                categoryid = string.Empty;
                SubCat = string.Empty;
                Subsubcat = string.Empty;
                BatchNo = string.Empty;
            }

            /// <summary>
            /// More holds only values and strings, so MemberwiseClone gives a copy whose values
            /// change independently. Event handlers are shared with the original.
            /// </summary>
            public More ShallowCopy()
            {
                var om = (More)MemberwiseClone();
                return om;
            }
        }
        public partial class ServiceCategory : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Uses the same guard-then-notify pattern as the other classes, with the stored text
            /// kept in _Desc.
            /// </summary>
            [DefaultValue("")]
            public string Desc 
            { 
                get => _Desc;
                set
                {
                    if (_Desc == value) 
                        return;
                    _Desc = value;
                    OnPropertyChanged();
                }
            }
            private double _Price ;
            [DefaultValue(0.0)]
            public double Price
            {
                get => _Price;
                set
                {
                    if (_Price == value)
                        return;
                    _Price = value;
                    OnPropertyChanged();
                    // Runs after the Price notification, so handlers of that event still see the
                    // previous _priceWithoutTax. The new value is then derived from the price and
                    // TotalTax through ReverseCalc, and PriceChange runs last. The early return
                    // means an unchanged price skips both steps.
                    _priceWithoutTax = value.ReverseCalc(TotalTax);
                    PriceChange();
                }
            }
            private double _Price1;
            /// <summary>
            /// Left out when Newtonsoft.Json writes this object and not filled when reading, so
            /// Price1 holds only in-memory values. It notifies only when it changes.
            /// </summary>
            [JsonIgnore]
            public double Price1
            {
                get => _Price1;
                set
                {
                    if (_Price1 == value)
                        return;
                    _Price1 = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// _priceWithoutTax is written here only by the Price setter, directly, so no
            /// PropertyChanged is raised for it.
            /// </summary>
            private double _priceWithoutTax;
            private double _vat;
            private double _cess;
            private bool _active;

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
