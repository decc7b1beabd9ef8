using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using static ZendeRix.cs.ZendeRixHelper;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class EcomDetails : IDisposable, INotifyPropertyChanged
        {
            public EcomItem Woo
            {
                get
                {
                    // Never returns null. Assigning null discards the current object, and the next
                    // read makes a fresh empty one.
                    return _woo ??= new EcomItem();
                }
                set
                {
                    // Reference comparison, so assigning the same instance again raises no change.
                    if (_woo == value)
                        return;
                    _woo = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializeWoo()
            {
                // Reading Woo here creates the channel object if it was null. The channel is
                // written only when its own serialization under JsonSettings is not the empty
                // object "{}". The same test applies to every channel below.
                return JsonConvert.SerializeObject(Woo, JsonSettings) != "{}";
            }

            public EcomItem zomato
            {
                get
                {
                    return _zomato ??= new EcomItem();
                }
                set
                {
                    if (_zomato == value)
                        return;
                    _zomato = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializezomato()
            {
                return JsonConvert.SerializeObject(zomato, JsonSettings) != "{}";
            }

            public EcomItem Swiggy
            {
                get
                {
                    return _Swiggy ??= new EcomItem();
                }
                set
                {
                    if (_Swiggy == value)
                        return;
                    _Swiggy = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializeSwiggy()
            {
                return JsonConvert.SerializeObject(Swiggy, JsonSettings) != "{}";
            }

            public EcomItem Nordatia
            {
                get
                {
                    return _Nordatia ??= new EcomItem();
                }
                set
                {
                    if (_Nordatia == value)
                        return;
                    _Nordatia = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializeNordatia()
            {
                return JsonConvert.SerializeObject(Nordatia, JsonSettings) != "{}";
            }

            public EcomItem Evdavex
            {
                get
                {
                    return _evdavex ??= new EcomItem();
                }
                set
                {
                    if (_evdavex == value)
                        return;
                    _evdavex = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializeEvdavex()
            {
                return JsonConvert.SerializeObject(Evdavex, JsonSettings) != "{}";
            }

            public EcomItem Shopify
            {
                get
                {
                    return _shopify ??= new EcomItem();
                }
                set
                {
                    if (_shopify == value)
                        return;
                    _shopify = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializeShopify()
            {
                return JsonConvert.SerializeObject(Shopify, JsonSettings) != "{}";
            }

            public EcomItem Galnorio
            {
                get
                {
                    return _galnorio ??= new EcomItem();
                }
                set
                {
                    if (_galnorio == value)
                        return;
                    _galnorio = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializeGalnorio()
            {
                return JsonConvert.SerializeObject(Galnorio, JsonSettings) != "{}";
            }

            /// <summary>
            /// MemberwiseClone shares the channel objects, so each one is replaced with its own
            /// copy. Edits on the copy then do not reach the original. Reading each channel here
            /// also creates any that were still null on the original.
            /// </summary>
            public EcomDetails ShallowCopy()
            {
                EcomDetails Copy = (EcomDetails)this.MemberwiseClone();
                Copy.WA = WA?.ShallowCopy();
                Copy.Woo = Woo?.ShallowCopy();
                Copy.Ecwid = Ecwid?.ShallowCopy();
                Copy.Valtero = Valtero?.ShallowCopy();
                Copy.zomato = zomato?.ShallowCopy();
                Copy.Swiggy = Swiggy?.ShallowCopy();
                Copy.Nordatia = Nordatia?.ShallowCopy();
                Copy.Evdavex = Evdavex?.ShallowCopy();
                Copy.Shopify = Shopify?.ShallowCopy();
                Copy.Galnorio = Galnorio?.ShallowCopy();
                return Copy;
            }

            /// <summary>
            /// Resets each channel's values in place, and the channel objects stay attached. A null
            /// channel is created first by its getter, so the null-conditional calls do not skip
            /// it.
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
            }
        }

        /// <summary>
        /// Each DefaultValue attribute matches the field's initial value and the value Dispose
        /// resets to. Newtonsoft.Json compares against the attribute when default value handling is
        /// on, so keep the three in step. Note that Published starts true, not false.
        /// </summary>
        public class EcomItem : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private bool _allow;

            [DefaultValue(false)]
            public bool Allow
            {
                get
                {
                    return _allow;
                }
                set
                {
                    if (_allow == value)
                        return;
                    _allow = value;
                    OnPropertyChanged();
                }
            }

            private string _id = string.Empty;

            [DefaultValue("")]
            public string id
            {
                get
                {
                    return _id;
                }
                set
                {
                    if (_id == value)
                        return;
                    _id = value;
                    OnPropertyChanged();
                }
            }

            private int? _idInteger;

            [DefaultValue(null)]
            public int? IdInteger
            {
                get
                {
                    return _idInteger;
                }
                set
                {
                    if (_idInteger == value)
                        return;
                    _idInteger = value;
                    OnPropertyChanged();
                }
            }

            private string _name = string.Empty;

            [DefaultValue("")]
            public string name
            {
                get
                {
                    return _name;
                }
                set
                {
                    if (_name == value)
                        return;
                    _name = value;
                    OnPropertyChanged();
                }
            }

            private string _variantId = string.Empty;

            [DefaultValue("")]
            public string variantId
            {
                get
                {
                    return _variantId;
                }
                set
                {
                    if (_variantId == value)
                        return;
                    _variantId = value;
                    OnPropertyChanged();
                }
            }

            private long? _inventoryItemId;

            [DefaultValue(null)]
            public long? inventoryItemId
            {
                get
                {
                    return _inventoryItemId;
                }
                set
                {
                    if (_inventoryItemId == value)
                        return;
                    _inventoryItemId = value;
                    OnPropertyChanged();
                }
            }

            private bool _published = true;

            [DefaultValue(true)]
            public bool Published
            {
                get
                {
                    return _published;
                }
                set
                {
                    if (_published == value)
                        return;
                    _published = value;
                    OnPropertyChanged();
                }
            }

            private double _minQty;

            [DefaultValue(0d)]
            public double minqty 
            {
                get
                {
                    return _minQty;
                }
                set
                {
                    if (_minQty == value)
                        return;
                    _minQty = value;
                    OnPropertyChanged();
                }
            }

            private string _measureDesc = string.Empty;

            [DefaultValue("")]
            public string measuredesc
            {
                get
                {
                    return _measureDesc;
                }
                set
                {
                    if (_measureDesc == value)
                        return;
                    _measureDesc = value;
                    OnPropertyChanged();
                }
            }

            private string _imageUrl = string.Empty;

            /// <summary>
            /// Null and the empty string are one state: the setter stores null as "", and the
            /// getter hands back null for "". Switching between null and "" raises no change.
            /// </summary>
            [DefaultValue("")]
            public string? ImageUrl
            {
                get
                {
                    if (!string.IsNullOrEmpty(_imageUrl))
                        return _imageUrl;

                    return null;
                }
                set
                {
                    string newValue = value ?? string.Empty;

                    if (_imageUrl == newValue)
                        return;

                    _imageUrl = newValue;
                    OnPropertyChanged();
                }
            }

            private string _desc = string.Empty;

            [DefaultValue("")]
            public string Desc
            {
                get
                {
                    return _desc;
                }
                set
                {
                    if (_desc == value)
                        return;
                    _desc = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string Sku { get; set; } = string.Empty;

            [DefaultValue("")]
            public string Slug { get; set; } = string.Empty;

            private double _price;

            [DefaultValue(0d)]
            public double Price
            {
                get
                {
                    return _price;
                }
                set
                {
                    // Exact double comparison, so any difference, however small, raises a change.
                    // The same holds for every double setter here.
                    if (_price == value)
                        return;
                    _price = value;
                    OnPropertyChanged();
                }
            }

            private double _mrp;

            [DefaultValue(0d)]
            public double Mrp
            {
                get
                {
                    return _mrp;
                }
                set
                {
                    if (_mrp == value)
                        return;
                    _mrp = value;
                    OnPropertyChanged();
                }
            }

            private bool? _allowOutOfStockSale;

            [DefaultValue(null)]
            public bool? AllowOutOfStockSale
            {
                get
                {
                    return _allowOutOfStockSale;
                }
                set
                {
                    if (_allowOutOfStockSale == value)
                        return;
                    _allowOutOfStockSale = value;
                    OnPropertyChanged();
                }
            }

            private bool _sellByFraction;

            [DefaultValue(false)]
            public bool SellByFraction
            {
                get
                {
                    return _sellByFraction;
                }
                set
                {
                    if (_sellByFraction == value)
                        return;
                    _sellByFraction = value;
                    OnPropertyChanged();
                }
            }

            private double _stepQty;

            [DefaultValue(0d)]
            public double StepQty
            {
                get
                {
                    return _stepQty;
                }
                set
                {
                    if (_stepQty == value)
                        return;
                    _stepQty = value;
                    OnPropertyChanged();
                }
            }

            public EcomItem ShallowCopy()
            {
                // The copy also carries the original's PropertyChanged handlers, because the
                // event's delegate field is copied with the rest. The same holds for every
                // ShallowCopy in this file.
                return (EcomItem)this.MemberwiseClone();
            }

            /// <summary>
            /// Resets in place rather than releasing anything, so the instance stays usable
            /// afterwards. Sku and Slug are plain auto-properties, so resetting them raises no
            /// change.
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
        /// All its properties are auto-properties and raise no change notifications.
        /// </summary>
        public class MFG : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue("")]
            public string expdate1_Copy { get; set; } = string.Empty;

            [DefaultValue("")]
            public string expdate1 { get; set; } = string.Empty;  //expiry date

            [DefaultValue("")]
            public string dqty { get; set; } = string.Empty;

            [DefaultValue(0)]
            public int D { get; set; }
            [DefaultValue(0)]
            public int M { get; set; }
            [DefaultValue(0)]
            public int Y { get; set; }

            public MFG ShallowCopy()
            {
                return (MFG)this.MemberwiseClone();
            }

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

        public class More : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private double? _comm = 0;

            [DefaultValue(0d)]
            public double? comm
            {
                get
                {
                    return _comm;
                }
                set
                {
                    // Null is stored as 0, so the getter never yields null. There is no equality
                    // check, so every assignment raises a change, even an unchanged value.
                    if (!value.HasValue)
                        _comm = 0;
                    else
                        _comm = value;

                    OnPropertyChanged();
                }
            }

            [DefaultValue(0d)]
            public double? ItemDISCMax { get; set; } = 0;

            [DefaultValue(0d)]
            public double? point { get; set; } = 0;  //dOUBLE 

            private double _Cess;

            [DefaultValue(0d)]
            public double Cess
            {
                get
                {
                    return _Cess;
                }
                set
                {
                    if (_Cess == value)
                        return;
                    _Cess = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(0d)]
            public double? ai { get; set; } = 0;

            private string _categoryid = string.Empty;

            [DefaultValue("")]
            public string categoryid
            {
                get
                {
                    return _categoryid;
                }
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
                get
                {
                    return _SubCat;
                }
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
                get
                {
                    return _Subsubcat;
                }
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
                get
                {
                    return _BatchNo;
                }
                set
                {
                    if (_BatchNo == value)
                        return;
                    _BatchNo = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// comm and ai keep their values through this reset.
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

            public More ShallowCopy()
            {
                return (More)this.MemberwiseClone();
            }
        }

        /// <summary>
        /// Price and PriceWithoutTax are kept as a pair, each derived from the other with TotalTax
        /// = Vat + Cess. Price1, Vat, Cess and active are not written to JSON.
        /// </summary>
        public class ServiceCategory : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private string _Desc = string.Empty;

            [DefaultValue("")]
            public string Desc
            {
                get
                {
                    return _Desc;
                }
                set
                {
                    if (_Desc == value)
                        return;
                    _Desc = value;
                    OnPropertyChanged();
                }
            }

            private double _Price;

            [DefaultValue(0d)]
            public double Price
            {
                get
                {
                    return _Price;
                }
                set
                {
                    if (_Price == value)
                        return;
                    _Price = value;
                    OnPropertyChanged();
                    // Writes the field, not PriceWithoutTax, so that setter does not run and
                    // recompute Price from the derived figure. Both prices use TotalTax as it
                    // stands at this moment, so set Vat and Cess before Price.
                    _priceWithoutTax = ReverseCalc(value, TotalTax);
                    PriceChange();
                }
            }

            private double _Price1;

            [JsonIgnore]
            public double Price1
            {
                get
                {
                    return _Price1;
                }
                set
                {
                    if (_Price1 == value)
                        return;
                    _Price1 = value;
                    OnPropertyChanged();
                }
            }

            private double _priceWithoutTax;

            [DefaultValue(0d)]
            public double PriceWithoutTax
            {
                get
                {
                    return _priceWithoutTax;
                }
                set
                {
                    if (_priceWithoutTax == value)
                        return;
                    _priceWithoutTax = value;
                    OnPropertyChanged();
                    // Same pairing in reverse. Whichever of Price and PriceWithoutTax is assigned
                    // last decides the other. When loading JSON, Vat and Cess are still zero, so
                    // the other price is derived at zero tax.
                    _Price = TaxCalc(value, TotalTax, true);
                    PriceChange();
                }
            }

            private double _vat;

            [JsonIgnore]
            public double Vat
            {
                get
                {
                    return _vat;
                }
                // Changing the tax does not recompute either price. The stored pair keeps the tax
                // that was in effect when one of them was last set, until Price or PriceWithoutTax
                // is assigned again.
                set
                {
                    if (_vat == value)
                        return;
                    _vat = value;
                    PriceChange();
                }
            }

            private double _cess;

            [JsonIgnore]
            public double Cess
            {
                get
                {
                    return _cess;
                }
                set
                {
                    if (_cess == value)
                        return;
                    _cess = value;
                    PriceChange();
                }
            }

            [JsonIgnore]
            public double TotalTax
            {
                get
                {
                    return Vat + Cess;
                }
            }


            /// <summary>
            /// This initial value, the DefaultValue attribute and the reset in Dispose must all be
            /// the same string.
            /// </summary>
            private string _type = "Addon";

            [DefaultValue("Addon")]
            public string type
            {
                get
                {
                    return _type;
                }
                set
                {
                    if (_type == value)
                        return;
                    _type = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Raises all four price-related names, including Price a second time right after its
            /// own setter has raised it. TotalTax is never raised.
            /// </summary>
            public void PriceChange()
            {
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(Cess));
                OnPropertyChanged(nameof(Vat));
                OnPropertyChanged(nameof(PriceWithoutTax));
            }

            private bool _active;

            [JsonIgnore]
            public bool active
            {
                get
                {
                    return _active;
                }
                set
                {
                    if (_active == value)
                        return;
                    _active = value;
                    OnPropertyChanged();
                }
            }

            public ServiceCategory ShallowCopy()
            {
                return (ServiceCategory)this.MemberwiseClone();
            }

            public void Dispose()
            {
                // The local shadows the property, hence this.Price1 on the restore. Price1 is
                // carried unchanged across the reset, and Vat and Cess are left as they are.
                double Price1 = this.Price1;
                Desc = string.Empty;
                Price = 0;
                PriceWithoutTax = 0;
                this.Price1 = Price1;
                active = false;
                type = "Addon";
            }
        }

        /// <summary>
        /// GPrice and GPriceWithTax are kept as a pair, each derived from the other with TotalTax =
        /// Tax + Cess. Only GPrice, the two group ids and mode are written to JSON.
        /// </summary>
        public class MultiPrice : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private string _priceGroup = string.Empty;

            [DefaultValue("")]
            public string PriceGroup
            {
                get
                {
                    return _priceGroup;
                }
                set
                {
                    if (_priceGroup == value)
                        return;
                    _priceGroup = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PriceGroupName));
                }
            }

            /// <summary>
            /// Looked up on every read from ItemsModel._priceGroupList.GroupList. It gives the
            /// empty string when no group has this id, and the first match when several do. The
            /// PriceGroup setter raises the change for this name.
            /// </summary>
            [JsonIgnore]
            public string PriceGroupName
            {
                get
                {
                    if (!ItemsModel._priceGroupList.GroupList.Where(x => x.id == PriceGroup).Any())
                        return string.Empty;

                    return ItemsModel._priceGroupList.GroupList.Where(x => x.id == PriceGroup).First().CustomerGroupName;
                }
            }

            private double _gPrice;

            [DefaultValue(0d)]
            public double GPrice
            {
                get
                {
                    return _gPrice;
                }
                set
                {
                    if (_gPrice == value)
                        return;

                    _gPrice = value;
                    OnPropertyChanged();
                    // Assigning the property rather than the field makes the GPriceWithTax setter
                    // call back into GPrice with ReverseCalc of the result. The exchange stops
                    // only when a round trip yields the value already stored. So the GPrice left
                    // in place can be the round-tripped figure rather than the one assigned, and
                    // PropertyChanged fires more than once per name.
                    GPriceWithTax = TaxCalc(value, TotalTax, true);
                    OnPropertyChanged(nameof(GPriceWithTax));
                }
            }

            private double _gpriceWithTax;

            /// <summary>
            /// Not serialized; it is rebuilt from GPrice whenever GPrice is set. Tax and Cess are
            /// not serialized either, so they are zero while JSON is loaded. The derived figure
            /// therefore reflects zero tax until GPrice is set again after they are assigned.
            /// </summary>
            [JsonIgnore]
            public double GPriceWithTax
            {
                get
                {
                    return _gpriceWithTax;
                }
                set
                {
                    if (_gpriceWithTax == value)
                        return;
                    _gpriceWithTax = value;
                    OnPropertyChanged();
                    // Mirror of the GPrice setter. The equality guards at the top of both setters
                    // are what end the back-and-forth.
                    GPrice = ReverseCalc(value, TotalTax);
                    OnPropertyChanged(nameof(GPrice));
                }
            }

            private string _groupPrice = string.Empty;

            [DefaultValue("")]
            public string GroupPrice
            {
                get
                {
                    return _groupPrice;
                }
                set
                {
                    if (_groupPrice == value)
                        return;
                    _groupPrice = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Same lookup keyed on GroupPrice. Nothing shown raises a change for this name, so a
            /// bound view picks up a new value only when it reads the property again.
            /// </summary>
            [JsonIgnore]
            public string GroupPriceName
            {
                get
                {
                    if (!ItemsModel._priceGroupList.GroupList.Where(x => x.id == GroupPrice).Any())
                        return string.Empty;

                    return ItemsModel._priceGroupList.GroupList.Where(x => x.id == GroupPrice).First().CustomerGroupName;
                }
            }

            private double _tax;

            /// <summary>
            /// Changing Tax or Cess does not recompute GPrice or GPriceWithTax, so assign them
            /// before GPrice.
            /// </summary>
            [JsonIgnore]
            public double Tax
            {
                get
                {
                    return _tax;
                }
                set
                {
                    if (_tax == value)
                        return;
                    _tax = value;
                    OnPropertyChanged();
                }
            }

            private double _cess;

            [JsonIgnore]
            public double Cess
            {
                get
                {
                    return _cess;
                }
                set
                {
                    if (_cess == value)
                        return;
                    _cess = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Not raised as changed by any code here, so bindings to it do not refresh on their
            /// own.
            /// </summary>
            [JsonIgnore]
            public double TotalTax
            {
                get
                {
                    return Tax + Cess;
                }
            }

            private string _mode = string.Empty;

            [DefaultValue("")]
            public string mode
            {
                get
                {
                    return _mode;
                }
                set
                {
                    if (_mode == value)
                        return;
                    _mode = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Raises changes for the two id properties without altering them. The two derived name
            /// properties are not raised here.
            /// </summary>
            public void InputChangePrice()
            {
                OnPropertyChanged(nameof(PriceGroup));
                OnPropertyChanged(nameof(GroupPrice));
            }

            public MultiPrice ShallowCopy()
            {
                return (MultiPrice)this.MemberwiseClone();
            }

            /// <summary>
            /// Goes through the setters, so GPrice = 0 also rederives GPriceWithTax. Tax and Cess
            /// keep their values.
            /// </summary>
            public void Dispose()
            {
                PriceGroup = string.Empty;
                GPrice = 0;
                GroupPrice = string.Empty;
                mode = string.Empty;
            }
        }

        /// <summary>
        /// The getter never returns null, so callers may use list without a null check.
        /// </summary>
        public class ArticleDet : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private ObservableCollection<ArticleChange>? _list;

            public ObservableCollection<ArticleChange>? list
            {
                get
                {
                    return _list ??= new ObservableCollection<ArticleChange>();
                }
                // Raises no change notification. Assigning null makes the next read create a new
                // empty collection.
                set
                {
                    _list = value;
                }
            }

            /// <summary>
            /// An empty list is left out of JSON.
            /// </summary>
            public bool ShouldSerializelist()
            {
                return list!.Count > 0;
            }

            public void Dispose()
            {
                // Clear raises a Reset to collection observers. The ArticleChange items themselves
                // are not disposed here.
                list!.Clear();
            }
        }

        public class ArticleChange : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue(0)]
            public int uid { get; set; }

            [DefaultValue("")]
            public string ArticleNo { get; set; } = string.Empty;

            public ArticleChange ShallowCopy()
            {
                return (ArticleChange)this.MemberwiseClone();
            }

            public void Dispose()
            {
                ArticleNo = string.Empty;
                uid = 0;
            }
        }

        public class Department : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue("")]
            public string DprtName { get; set; } = string.Empty;

            [DefaultValue("")]
            public string DprtAlias { get; set; } = string.Empty;

            [DefaultValue(0d)]
            public double DprtDisc { get; set; }

            [DefaultValue(0)]
            public int DprtID { get; set; }

            public void Dispose()
            {
                DprtName = string.Empty;
                DprtAlias = string.Empty;
                DprtDisc = 0;
                DprtID = 0;
            }
        }

        public class Category : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue("")]
            public string CatName { get; set; } = string.Empty;

            [DefaultValue("")]
            public string CatAlias { get; set; } = string.Empty;

            [DefaultValue(0)]
            public int CatID { get; set; }

            [DefaultValue(0)]
            public int DprtID { get; set; }

            public void Dispose()
            {
                CatName = string.Empty;
                CatAlias = string.Empty;
                CatID = 0;
                DprtID = 0;
            }
        }

        public class SubCategory : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue("")]
            public string SubCatName { get; set; } = string.Empty;

            [DefaultValue("")]
            public string SubCatAlias { get; set; } = string.Empty;

            [DefaultValue(0)]
            public int SubCatID { get; set; }

            [DefaultValue(0)]
            public int CatID { get; set; }

            public void Dispose()
            {
                SubCatName = string.Empty;
                SubCatAlias = string.Empty;
                SubCatID = 0;
                CatID = 0;
            }
        }

        public class ItemStatement : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public string Name { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            public double Debit { get; set; }
            public double Credit { get; set; }
            public double balance { get; set; }
            public string Date { get; set; } = string.Empty;
            public string Remarks { get; set; } = string.Empty;

            /// <summary>
            /// Type, Date and Remarks keep their values through this reset.
            /// </summary>
            public void Dispose()
            {
                Name = string.Empty;
                Debit = 0;
                Credit = 0;
                balance = 0;
            }
        }

        public partial class ItemStockPrintModel : INotifyPropertyChanged
        {
            private string? _code;
            private string? _name;
            private string? _hsnCode;
            private string? _partNo;
            private double _buyingPrice;
            private string? _unitOfMeasure;
            private string? _company;
            private string? _size;
            private string? _supplier;
            private string? _brand;
            private string? _category;
            private string? _racLocation;
            private double _tax;
            private double _cost;
            private double _sPrice;
            private double _oPrice;
            private double _wPrice;
            private double _mrp;
            private double _iQty;
            private double _sQty;
            private double _stock;
            private double _totalcost;
            private string? _secretCode;
            private double _actualStock;


            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null!)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
