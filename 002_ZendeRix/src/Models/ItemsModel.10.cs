/*
 * Holds the nested data classes of ItemsModel: service add-ons with taxed prices, group prices,
 * article references, department and category records, statement rows, and printable item and
 * stock rows. Every type implements INotifyPropertyChanged, and most notifying setters store a
 * value only when it differs and then raise that property's name; the auto-property records raise
 * nothing. ServiceCategory and MultiPrice convert between a plain and a taxed price through
 * cs.ZendeRixHelper, while ItemStockModel adds a tax percentage inline. Deserialization callbacks
 * turn repricing off while JSON is read, and Dispose resets fields for reuse instead of freeing
 * anything.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Collections.ObjectModel;
using Microsoft.VisualBasic;
using ZendeRix.Models;
using ZendeRix.Models.Logs;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {

        public partial class ServiceCategory : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Starts as an empty string rather than null, the same value Dispose writes back
            /// through Desc.
            /// </summary>
            private string _Desc = string.Empty;
            /// <summary>
            /// Holds "Addon" from construction. The DefaultValue attribute on type assigns nothing
            /// by itself, so this initializer is what a new instance actually holds, and Dispose
            /// writes the same text back.
            /// </summary>
            private string _type = "Addon";
            /// <summary>
            /// The setter writes _Price straight from TaxCalc instead of going through a Price
            /// setter, then raises all four price notifications through PriceChange. Price is
            /// derived from the TotalTax held at that moment, so Vat and Cess must be set before
            /// PriceWithoutTax. Assigning an unchanged PriceWithoutTax returns early and does not
            /// reprice. Vat and Cess are not read from JSON, so during deserialization Price is
            /// left as stored.
            /// </summary>
            [System.ComponentModel.DefaultValue(0.0)]
            public double PriceWithoutTax { get { return _priceWithoutTax; } set { if (_priceWithoutTax == value) { return; } _priceWithoutTax = value; OnPropertyChanged(nameof(PriceWithoutTax)); if (!IsDeserializing) { _Price = cs.ZendeRixHelper.TaxCalc(value, TotalTax, true); } PriceChange(); } }

            /// <summary>
            /// Runs before any JSON member is assigned, so the flag is already up by the time
            /// PriceWithoutTax is read. Without this order the setter would reprice from whatever
            /// Vat and Cess held before reading and overwrite the stored Price.
            /// </summary>
            [System.Runtime.Serialization.OnDeserializing]
            internal void OnDeserializing(System.Runtime.Serialization.StreamingContext context) => IsDeserializing = true;

            /// <summary>
            /// Lowers the flag once every member has been read, so later assignments to
            /// PriceWithoutTax reprice again. If reading throws before this runs, the flag stays up
            /// and that instance keeps skipping the TaxCalc step.
            /// </summary>
            [System.Runtime.Serialization.OnDeserialized]
            internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context) => IsDeserializing = false;

            /// <summary>
            /// Set only by the two callbacks above. ShallowCopy copies it with the other fields, so
            /// a copy taken while it is raised also skips repricing.
            /// </summary>
            bool IsDeserializing;

            /// <summary>
            /// Setting Vat raises the four price notifications but does not recompute _Price. Price
            /// keeps the value worked out from the earlier TotalTax until PriceWithoutTax is next
            /// assigned a different number. For example, with PriceWithoutTax 100 and Vat moved
            /// from 5 to 12, Price still equals TaxCalc(100, 5 + Cess, true).
            /// </summary>
            [JsonIgnore]
            public double Vat { get { return _vat; } set { if (_vat == value) { return; } _vat = value; PriceChange(); } }

            /// <summary>
            /// Behaves like Vat: it feeds TotalTax and goes through PriceChange, which announces
            /// Cess itself, yet leaves _Price untouched until PriceWithoutTax changes.
            /// </summary>
            [JsonIgnore]
            public double Cess { get { return _cess; } set { if (_cess == value) { return; } _cess = value; PriceChange(); } }
            /// <summary>
            /// Plain sum with no rounding, e.g. Vat 12 and Cess 1 give 13. PriceChange does not
            /// list TotalTax among the names it raises.
            /// </summary>
            [JsonIgnore] public double TotalTax { get { return Vat + Cess; } }
            /// <summary>
            /// Changes no value; it only announces Price, Cess, Vat and PriceWithoutTax in that
            /// order. The PriceWithoutTax setter raises its own name before calling this, so one
            /// assignment there announces that name twice.
            /// </summary>
            public void PriceChange()
            {
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(Cess));
                OnPropertyChanged(nameof(Vat));
                OnPropertyChanged(nameof(PriceWithoutTax));

            }
            /// <summary>
            /// JsonIgnore keeps the flag out of JSON in both directions, so a deserialized instance
            /// holds the field's initial value until something sets it. Dispose sets it to false.
            /// </summary>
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
                    {
                        return;
                    }
                    _active = value;
                    OnPropertyChanged(nameof(active));
                }
            }

            [System.ComponentModel.DefaultValue("Addon")]
            public string type
            {
                get
                {
                    return _type;
                }
                set
                {
                    // String == is ordinal and case-sensitive, so changing "Addon" to "addon"
                    // counts as a change and raises type.
                    if (_type == value)
                    {
                        return;
                    }
                    _type = value;
                    OnPropertyChanged(nameof(type));
                }
            }
            /// <summary>
            /// MemberwiseClone copies every field as it stands, including _Price, the tax rates and
            /// IsDeserializing. No constructor or setter runs, so nothing is announced for the
            /// copy, and reference-typed fields are shared with the original.
            /// </summary>
            public ServiceCategory ShallowCopy()
            {
                return (ServiceCategory)this.MemberwiseClone();
            }

            /// <summary>
            /// Resets the record for reuse. Setting PriceWithoutTax to 0 recomputes _Price as
            /// TaxCalc(0, TotalTax, true) right after Price was set to 0, unless PriceWithoutTax
            /// was already 0 or the deserializing flag is up. Vat and Cess are not reset.
            /// </summary>
            public void Dispose()
            {
                // Price1 is read before the resets and written back after them, so whatever the
                // Price and PriceWithoutTax assignments do along the way, it ends with its earlier
                // value.
                double price1 = Price1;
                Desc = string.Empty;
                Price = 0;
                PriceWithoutTax = 0;
                Price1 = price1;
                active = false;
                // Restores the same "Addon" text the field starts with, so a disposed instance and
                // a new one agree on type.
                type = "Addon";
            }
        }

        /// <summary>
        /// Pairs a group price GPrice with its taxed counterpart GPriceWithTax. Setting either one
        /// recomputes the other through cs.ZendeRixHelper using TotalTax. PriceGroup and GroupPrice
        /// hold ids that resolve to CustomerGroupName values through _priceGroupList.
        /// </summary>
        public class MultiPrice : IDisposable, INotifyPropertyChanged
        {
            #region Private Variables
            /// <summary>
            /// The string fields start empty rather than null, matching their empty DefaultValue
            /// attributes and the values Dispose restores.
            /// </summary>
            private string _priceGroup = string.Empty;
            /// <summary>
            /// _gPrice and _gpriceWithTax are written together by the two price setters; assigning
            /// either public property updates both fields.
            /// </summary>
            private double _gPrice;
            private double _gpriceWithTax;
            private string _groupPrice = string.Empty;
            private string _mode = string.Empty;
            /// <summary>
            /// These rates enter TotalTax. Neither property is read from JSON, so a GPrice assigned
            /// while reading is converted with whatever rates are held at that moment.
            /// </summary>
            private double _tax;
            private double _cess;
            #endregion

            #region Public Variables


            /// <summary>
            /// A field-like event. ShallowCopy copies its delegate, so handlers attached to the
            /// original also receive the copy's notifications, with the copy as sender.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// Uses the caller's member name when no name is passed. Every caller in this class
            /// passes one explicitly.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue("")]
            public string PriceGroup
            {
                get
                {
                    return _priceGroup;
                }
                set
                {
                    // Ordinal comparison; only a different id passes this guard.
                    if (_priceGroup == value)
                    {
                        return;
                    }

                    _priceGroup = value;
                    OnPropertyChanged(nameof(PriceGroup));
                    // Also announces PriceGroupName, since that name is looked up from the id and
                    // has no setter of its own.
                    OnPropertyChanged(nameof(PriceGroupName));
                }
            }
            [JsonIgnore]
            public string PriceGroupName
            {
                get
                {
                    // Scans _priceGroupList.GroupList once for Any and again for First, and
                    // returns the first matching entry's CustomerGroupName. If no entry has this
                    // id, including an empty PriceGroup, it yields string.Empty. Duplicate ids
                    // resolve to the earliest entry in list order.
                    return _priceGroupList.GroupList.Where(x => x.id == PriceGroup).Any() ? _priceGroupList.GroupList.Where(x => x.id == PriceGroup).First().CustomerGroupName : string.Empty;
                }
            }
            [DefaultValue(0.0)]
            public double GPrice
            {
                get
                {
                    return _gPrice;
                }
                set
                {
                    // Storing _gPrice before assigning GPriceWithTax matters. The taxed setter
                    // calls ReverseCalc back into GPrice, and that nested call returns at once if
                    // the result equals the value just stored, which ends the exchange. If the
                    // round trip gives a different number, the nested call stores that result, and
                    // the two setters keep passing values until one sees no change.
                    if (_gPrice != value)
                    {
                        _gPrice = value;
                        OnPropertyChanged(nameof(GPrice));
                        // Uses TaxCalc with true as its third argument, the same call
                        // ServiceCategory makes for PriceWithoutTax, so both classes convert their
                        // untaxed price the same way.
                        GPriceWithTax = cs.ZendeRixHelper.TaxCalc(value, TotalTax, true);
                        // When the value changed, the nested setter has already raised this name,
                        // so listeners see GPriceWithTax announced twice for one GPrice
                        // assignment.
                        OnPropertyChanged(nameof(GPriceWithTax));
                    }
                }
            }

            /// <summary>
            /// Not read from JSON. It is rebuilt whenever GPrice is read in with a value different
            /// from the current one, using the Tax and Cess held at that moment.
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
                    if (_gpriceWithTax != value)
                    {
                        _gpriceWithTax = value;
                        OnPropertyChanged(nameof(GPriceWithTax));
                        // Works backwards: ReverseCalc turns the taxed value into GPrice with the
                        // same TotalTax. The GPrice setter then calls TaxCalc on it, which reaches
                        // this setter again and stops there if the value matches.
                        GPrice = cs.ZendeRixHelper.ReverseCalc(value, TotalTax);
                        OnPropertyChanged(nameof(GPrice));
                    }
                }
            }

            /// <summary>
            /// A second group id, resolved to GroupPriceName the same way PriceGroup resolves to
            /// PriceGroupName. Its setter raises only GroupPrice, not GroupPriceName.
            /// </summary>
            [DefaultValue("")]
            public string GroupPrice
            {
                get
                {
                    return _groupPrice;
                }
                set
                {
                    if (_groupPrice != value)
                    {
                        _groupPrice = value;
                        OnPropertyChanged(nameof(GroupPrice));
                    }
                }
            }
            [JsonIgnore]
            public string GroupPriceName
            {
                get
                {
                    // Same lookup as PriceGroupName, keyed by GroupPrice: empty when no entry
                    // matches, otherwise the first matching CustomerGroupName.
                    return _priceGroupList.GroupList.Where(x => x.id == GroupPrice).Any() ? _priceGroupList.GroupList.Where(x => x.id == GroupPrice).First().CustomerGroupName : string.Empty;
                }
            }

            /// <summary>
            /// Changing Tax raises only Tax and recomputes neither price. GPriceWithTax keeps its
            /// last conversion until GPrice or GPriceWithTax is next set to a different number. For
            /// example, with GPrice 100 and Tax raised from 5 to 18, GPriceWithTax still holds
            /// TaxCalc(100, 5 + Cess, true).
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
                    {
                        return;
                    }

                    _tax = value;
                    OnPropertyChanged(nameof(Tax));
                }
            }

            /// <summary>
            /// Same rule as Tax: storing a new Cess announces Cess alone and leaves both prices as
            /// last converted.
            /// </summary>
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
                    {
                        return;
                    }

                    _cess = value;
                    OnPropertyChanged(nameof(Cess));
                }
            }

            /// <summary>
            /// Sum of Tax and Cess with no rounding and no notification. Both converters read it at
            /// the moment they run.
            /// </summary>
            [JsonIgnore]
            public double TotalTax { get { return Tax + Cess; } }

            [DefaultValue("")]
            public string mode
            {
                get
                {
                    return _mode;
                }
                set
                {
                    if (_mode != value)
                    {
                        _mode = value;
                        OnPropertyChanged(nameof(mode));
                    }
                }
            }


            #endregion

            #region Methods
            /// <summary>
            /// Announces both ids without changing them, so bindings re-read PriceGroup and
            /// GroupPrice. PriceGroupName and GroupPriceName are not part of this refresh.
            /// </summary>
            public void InputChangePrice()
            {
                OnPropertyChanged("PriceGroup");
                OnPropertyChanged("GroupPrice");
            }
            /// <summary>
            /// Every field is a string or a double, so the copy's values are independent; only the
            /// PropertyChanged subscribers are shared with the original.
            /// </summary>
            public MultiPrice ShallowCopy()
            {
                return (MultiPrice)this.MemberwiseClone();
            }

            /// <summary>
            /// Clears the ids, the price and mode for reuse. Resetting PriceGroup also raises
            /// PriceGroupName. Tax and Cess keep their values.
            /// </summary>
            public void Dispose()
            {
                PriceGroup = string.Empty;
                // Goes through the setter, so when GPrice was non-zero GPriceWithTax is recomputed
                // as TaxCalc(0, TotalTax, true) rather than being cleared directly.
                GPrice = 0;
                GroupPrice = string.Empty;
                mode = string.Empty;
            }
            #endregion
        }


        /// <summary>
        /// Wraps one collection of ArticleChange entries that is created on first access.
        /// </summary>
        public class ArticleDet : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            #region private variables
            /// <summary>
            /// Stays null until the list getter first runs or a collection is assigned.
            /// </summary>
            private ObservableCollection<ArticleChange>? _list = null;
            #endregion

            #region Protected Methods
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion

            #region public properties
            /// <summary>
            /// The getter never returns null. It creates and stores an empty collection whenever
            /// the field is null, including right after null is assigned through the setter.
            /// Assigning a collection stores that same instance and raises no notification.
            /// </summary>
            public ObservableCollection<ArticleChange> list { get { return _list ?? (_list = new ObservableCollection<ArticleChange>()); } set { _list = value; } }

            #endregion

            #region public methods
            /// <summary>
            /// Json.NET calls a method named ShouldSerialize plus the property name to decide
            /// whether to write that property, so list is left out of JSON when it has no entries.
            /// Calling this also creates the empty collection if none exists yet.
            /// </summary>
            public bool ShouldSerializelist()
            {
                return list.Count > 0;
            }
            public void Dispose()
            {
                // Empties the collection in place. Holders of the same ObservableCollection see a
                // Reset collection-changed notification, and the ArticleChange entries themselves
                // are not disposed.
                list.Clear();
            }
            #endregion
        }

        /// <summary>
        /// Pairs an ArticleNo string with an integer uid. Both are auto-properties, so assigning
        /// them raises no PropertyChanged even though the class offers OnPropertyChanged.
        /// </summary>
        public class ArticleChange : IDisposable, INotifyPropertyChanged
        {

            public event PropertyChangedEventHandler? PropertyChanged;

            #region Protected Methods
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion

            #region public variables

            /// <summary>
            /// The initializers give the same values Dispose restores, so a new instance and a
            /// disposed one hold identical data.
            /// </summary>
            [System.ComponentModel.DefaultValue("")] public string ArticleNo { get; set; } = string.Empty;
            [System.ComponentModel.DefaultValue(0)] public int uid { get; set; } = 0;
            #endregion

            #region methods
            /// <summary>
            /// Both members are an immutable string and an int, so the copy's data is independent
            /// of the original; only the PropertyChanged handlers carry over.
            /// </summary>
            public ArticleChange ShallowCopy()
            {
                return (ArticleChange)this.MemberwiseClone();
            }

            public void Dispose()
            {
                ArticleNo = string.Empty;
                uid = 0;
            }

            #endregion
        }

        /// <summary>
        /// Record of DprtName, DprtAlias, DprtDisc and DprtID. Its auto-properties raise no change
        /// notification when assigned.
        /// </summary>
        public class Department : IDisposable, INotifyPropertyChanged
        {
            #region variables

            public event PropertyChangedEventHandler? PropertyChanged;

            #region Protected Methods
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion


            #region public variables
            [System.ComponentModel.DefaultValue("")] public string DprtName { get; set; } = string.Empty;
            [System.ComponentModel.DefaultValue("")] public string DprtAlias { get; set; } = string.Empty;
            /// <summary>
            /// A double with no range check, so any value, negative or above 100, is stored as
            /// given.
            /// </summary>
            [System.ComponentModel.DefaultValue(0.0)] public double DprtDisc { get; set; }
            [System.ComponentModel.DefaultValue(0)] public int DprtID { get; set; }
            #endregion

            #endregion

            #region Method
            /// <summary>
            /// Returns all four members to the values a new instance holds.
            /// </summary>
            public void Dispose()
            {
                DprtName = string.Empty;
                DprtAlias = string.Empty;
                DprtDisc = 0;
                DprtID = 0;
            }
            #endregion
        }

        /// <summary>
        /// Carries CatName, CatAlias and CatID along with a DprtID of the same name and type as
        /// Department's id. Nothing here checks that a Department with that id exists.
        /// </summary>
        public class Category : IDisposable, INotifyPropertyChanged
        {
            #region variables
            public event PropertyChangedEventHandler? PropertyChanged;

            #region Protected Methods
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion


            #region public variables
            [System.ComponentModel.DefaultValue("")] public string CatName { get; set; } = string.Empty;
            [System.ComponentModel.DefaultValue("")] public string CatAlias { get; set; } = string.Empty;
            [System.ComponentModel.DefaultValue(0)] public int CatID { get; set; }
            [System.ComponentModel.DefaultValue(0)] public int DprtID { get; set; }
            #endregion

            #endregion

            #region Method
            /// <summary>
            /// Resets all four members, including the DprtID reference, to their initial values.
            /// </summary>
            public void Dispose()
            {
                CatName = string.Empty;
                CatAlias = string.Empty;
                CatID = 0;
                DprtID = 0;
            }
            #endregion
        }

        /// <summary>
        /// Same shape as Category: name, alias and own id, plus a CatID named like Category's id,
        /// with no check that such a Category exists.
        /// </summary>
        public class SubCategory : IDisposable, INotifyPropertyChanged
        {
            #region variables
            public event PropertyChangedEventHandler? PropertyChanged;

            #region Protected Methods
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion


            #region public variables
            [System.ComponentModel.DefaultValue("")] public string SubCatName { get; set; } = string.Empty;
            [System.ComponentModel.DefaultValue("")] public string SubCatAlias { get; set; } = string.Empty;
            [System.ComponentModel.DefaultValue(0)] public int SubCatID { get; set; }
            [System.ComponentModel.DefaultValue(0)] public int CatID { get; set; }
            #endregion

            #endregion

            #region Method
            /// <summary>
            /// Returns every member to its initial value, so the CatID link is cleared as well.
            /// </summary>
            public void Dispose()
            {
                SubCatName = string.Empty;
                SubCatAlias = string.Empty;
                SubCatID = 0;
                CatID = 0;
            }
            #endregion
        }

        /// <summary>
        /// One statement row with Debit, Credit and balance columns. The balance is stored as given
        /// and is not computed from Debit and Credit here.
        /// </summary>
        public class ItemStatement : INotifyPropertyChanged, IDisposable
        {
            #region Protected Methods
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion
            public string Name { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            /// <summary>
            /// Kept as a string, so no parsing or format check happens in this class.
            /// </summary>
            public string Date { get; set; } = string.Empty;
            public double Debit { get; set; }
            public double Credit { get; set; }
            public double balance { get; set; }
            public string Remarks { get; set; } = string.Empty;

            /// <summary>
            /// Clears Name and the three amounts only. Type, Date and Remarks keep their values.
            /// </summary>
            public void Dispose()
            {
                Name = string.Empty;
                Debit = 0;
                Credit = 0;
                balance = 0;
            }
        }

        /// <summary>
        /// Flat row of identifying text, prices, quantities, stock figures and location, variant
        /// and batch details. Each property has a notifying setter, and no property here is derived
        /// from another.
        /// </summary>
        public class ItemStockPrintModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Starts as "", and the UID setter turns null into "", so UID never returns null.
            /// </summary>
            private string _uid = "";
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public string UID
            {
                get
                {
                    return _uid;
                }
                set
                {
                    // Compares before coalescing. With _uid at "" and value null, "" != null is
                    // true, so the field is rewritten as "" and UID is announced with no real
                    // change.
                    if (_uid != value)
                    {
                        _uid = value ?? "";
                        OnPropertyChanged(nameof(UID));
                    }
                }
            }
            /// <summary>
            /// Code and most other string fields here have no initializer and start as null, unlike
            /// UID, Description, Location_Name, Variant_Name and Batch_Id, which start empty.
            /// </summary>
            private string _code;
            public string Code
            {
                get
                {
                    return _code;
                }
                set
                {
                    if (_code != value)
                    {
                        _code = value;
                        OnPropertyChanged(nameof(Code));
                    }
                }
            }
            private string _secretCode;
            public string SecretCode
            {
                get
                {
                    return _secretCode;
                }
                set
                {
                    // Stored exactly as assigned; nothing in this class transforms it.
                    if (_secretCode != value)
                    {
                        _secretCode = value;
                        OnPropertyChanged(nameof(SecretCode));
                    }
                }
            }
            private string _name;
            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        OnPropertyChanged(nameof(Name));
                    }
                }
            }
            private string _description = string.Empty;
            public string Description
            {
                get
                {
                    return _description;
                }
                set
                {
                    // An early-return form of the same guard; the effect equals the != form used
                    // by the other setters.
                    if (_description == value)
                    {
                        return;
                    }

                    _description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }
            private string _hsnCode;
            public string HSNCode
            {
                get
                {
                    return _hsnCode;
                }
                set
                {
                    if (_hsnCode != value)
                    {
                        _hsnCode = value;
                        OnPropertyChanged(nameof(HSNCode));
                    }
                }
            }
            private string _partNo;
            public string PartNo
            {
                get
                {
                    return _partNo;
                }
                set
                {
                    if (_partNo != value)
                    {
                        _partNo = value;
                        OnPropertyChanged(nameof(PartNo));
                    }
                }
            }
            private double _buyingPrice;
            public double BuyingPrice
            {
                get
                {
                    return _buyingPrice;
                }
                set
                {
                    // Doubles are compared with !=, so reassigning the same number raises nothing.
                    // NaN never equals itself, so assigning NaN is announced every time, even when
                    // NaN is already held.
                    if (_buyingPrice != value)
                    {
                        _buyingPrice = value;
                        OnPropertyChanged(nameof(BuyingPrice));
                    }
                }
            }
            private string _unitOfMeasure;
            public string UnitOfMeasure
            {
                get
                {
                    return _unitOfMeasure;
                }
                set
                {
                    if (_unitOfMeasure != value)
                    {
                        _unitOfMeasure = value;
                        OnPropertyChanged(nameof(UnitOfMeasure));
                    }
                }
            }
            private string _company;
            public string Company
            {
                get
                {
                    return _company;
                }
                set
                {
                    if (_company != value)
                    {
                        _company = value;
                        OnPropertyChanged(nameof(Company));
                    }
                }
            }
            private string _size;
            public string Size
            {
                get
                {
                    return _size;
                }
                set
                {
                    if (_size != value)
                    {
                        _size = value;
                        OnPropertyChanged(nameof(Size));
                    }
                }
            }
            private string _supplier;
            public string Supplier
            {
                get
                {
                    return _supplier;
                }
                set
                {
                    if (_supplier != value)
                    {
                        _supplier = value;
                        OnPropertyChanged(nameof(Supplier));
                    }
                }
            }
            private string _brand;
            public string Brand
            {
                get
                {
                    return _brand;
                }
                set
                {
                    if (_brand != value)
                    {
                        _brand = value;
                        OnPropertyChanged(nameof(Brand));
                    }
                }
            }
            private string _category;
            public string Category
            {
                get
                {
                    return _category;
                }
                set
                {
                    if (_category != value)
                    {
                        _category = value;
                        OnPropertyChanged(nameof(Category));
                    }
                }
            }
            private string _racLocation;
            public string RacLocation
            {
                get
                {
                    return _racLocation;
                }
                set
                {
                    if (_racLocation != value)
                    {
                        _racLocation = value;
                        OnPropertyChanged(nameof(RacLocation));
                    }
                }
            }
            /// <summary>
            /// Stored as given. This class applies no tax to any of its prices, unlike the WTax
            /// properties of ItemStockModel.
            /// </summary>
            private double _tax;
            public double Tax
            {
                get
                {
                    return _tax;
                }
                set
                {
                    if (_tax != value)
                    {
                        _tax = value;
                        OnPropertyChanged(nameof(Tax));
                    }
                }
            }
            private double _cost;
            public double Cost
            {
                get
                {
                    return _cost;
                }
                set
                {
                    if (_cost != value)
                    {
                        _cost = value;
                        OnPropertyChanged(nameof(Cost));
                    }
                }
            }
            private double _sPrice;
            public double SPrice
            {
                get
                {
                    return _sPrice;
                }
                set
                {
                    if (_sPrice != value)
                    {
                        _sPrice = value;
                        OnPropertyChanged(nameof(SPrice));
                    }
                }
            }
            private double _oPrice;
            public double OPrice
            {
                get
                {
                    return _oPrice;
                }
                set
                {
                    if (_oPrice != value)
                    {
                        _oPrice = value;
                        OnPropertyChanged(nameof(OPrice));
                    }
                }
            }
            private double _wPrice;
            public double WPrice
            {
                get
                {
                    return _wPrice;
                }
                set
                {
                    if (_wPrice != value)
                    {
                        _wPrice = value;
                        OnPropertyChanged(nameof(WPrice));
                    }
                }
            }
            private double _mrp;
            public double MRP
            {
                get
                {
                    return _mrp;
                }
                set
                {
                    if (_mrp != value)
                    {
                        _mrp = value;
                        OnPropertyChanged(nameof(MRP));
                    }
                }
            }
            private double _iQty;
            public double IQty
            {
                get
                {
                    return _iQty;
                }
                set
                {
                    if (_iQty != value)
                    {
                        _iQty = value;
                        OnPropertyChanged(nameof(IQty));
                    }
                }
            }
            private double _sQty;
            public double SQty
            {
                get
                {
                    return _sQty;
                }
                set
                {
                    if (_sQty != value)
                    {
                        _sQty = value;
                        OnPropertyChanged(nameof(SQty));
                    }
                }
            }
            /// <summary>
            /// Stock, Actual_Stock and TotalCost are stored figures. Nothing here computes them
            /// from IQty, SQty or Cost, so whoever fills the row must keep them consistent.
            /// </summary>
            private double _stock;
            public double Stock
            {
                get
                {
                    return _stock;
                }
                set
                {
                    if (_stock != value)
                    {
                        _stock = value;
                        OnPropertyChanged(nameof(Stock));
                    }
                }
            }
            /// <summary>
            /// Starts empty, as do the variant and batch fields below, so these three text columns
            /// never begin as null.
            /// </summary>
            private string _locationName = string.Empty ;
            public string Location_Name
            {
                get
                {
                    return _locationName;
                }
                set
                {
                    if (_locationName == value)
                    {
                        return;
                    }

                    _locationName = value;
                    OnPropertyChanged(nameof(Location_Name));
                }
            }
            private string _vname = string.Empty;
            public string Variant_Name
            {
                get
                {
                    return _vname;
                }
                set
                {
                    if (_vname == value)
                    {
                        return;
                    }

                    _vname = value;
                    OnPropertyChanged(nameof(Variant_Name));
                }
            }
            private string _batch_id = string.Empty;
            public string Batch_Id
            {
                get
                {
                    return _batch_id;
                }
                set
                {
                    if (_batch_id == value)
                    {
                        return;
                    }

                    _batch_id = value;
                    OnPropertyChanged(nameof(Batch_Id));
                }
            }
            /// <summary>
            /// Uses the early-return guard like Location_Name. Only a changed number is stored and
            /// announced.
            /// </summary>
            private double _actualStock = 0;
            public double Actual_Stock
            {
                get
                {
                    return _actualStock;
                }
                set
                {
                    if (_actualStock == value)
                    {
                        return;
                    }

                    _actualStock = value;
                    OnPropertyChanged(nameof(Actual_Stock));
                }
            }
            private double _totalcost;
            public double TotalCost
            {
                get
                {
                    return _totalcost;
                }
                set
                {
                    if (_totalcost != value)
                    {
                        _totalcost = value;
                        OnPropertyChanged(nameof(TotalCost));
                    }
                }
            }
            /// <summary>
            /// Every field is a string or a double, so the copy's values are independent of the
            /// original; only the PropertyChanged subscribers are carried over.
            /// </summary>
            public ItemStockPrintModel ShallowCopy()
            {
                return (ItemStockPrintModel)this.MemberwiseClone();
            }
        }


        /// <summary>
        /// Has the same identifying and price members as ItemStockPrintModel, without the quantity,
        /// stock, total cost, location, variant and batch members. Setters follow the same
        /// compare-then-notify pattern.
        /// </summary>
        public class ItemListPrintModel : INotifyPropertyChanged
        {



            /// <summary>
            /// Starts as "", and the UID setter maps null to "", so UID never returns null. Of the
            /// other strings, only Description starts empty; the rest start as null.
            /// </summary>
            private string _uid = "";
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public string UID
            {
                get
                {
                    return _uid;
                }
                set
                {
                    if (_uid != value)
                    {
                        // Assigning null while "" is held still passes the != test, so UID is
                        // announced even though the stored text stays "".
                        _uid = value ?? "";
                        OnPropertyChanged(nameof(UID));
                    }
                }
            }
            private string _code;
            public string Code
            {
                get
                {
                    return _code;
                }
                set
                {
                    if (_code != value)
                    {
                        _code = value;
                        OnPropertyChanged(nameof(Code));
                    }
                }
            }
            private string _secretCode;
            public string SecretCode
            {
                get
                {
                    return _secretCode;
                }
                set
                {
                    if (_secretCode != value)
                    {
                        _secretCode = value;
                        OnPropertyChanged(nameof(SecretCode));
                    }
                }
            }
            private string _name;
            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        OnPropertyChanged(nameof(Name));
                    }
                }
            }
            private string _description = string.Empty;
            public string Description
            {
                get
                {
                    return _description;
                }
                set
                {
                    if (_description == value)
                    {
                        return;
                    }

                    _description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }
            private string _hsnCode;
            public string HSNCode
            {
                get
                {
                    return _hsnCode;
                }
                set
                {
                    if (_hsnCode != value)
                    {
                        _hsnCode = value;
                        OnPropertyChanged(nameof(HSNCode));
                    }
                }
            }
            private string _partNo;
            public string PartNo
            {
                get
                {
                    return _partNo;
                }
                set
                {
                    if (_partNo != value)
                    {
                        _partNo = value;
                        OnPropertyChanged(nameof(PartNo));
                    }
                }
            }
            private double _buyingPrice;
            public double BuyingPrice
            {
                get
                {
                    return _buyingPrice;
                }
                set
                {
                    if (_buyingPrice != value)
                    {
                        _buyingPrice = value;
                        OnPropertyChanged(nameof(BuyingPrice));
                    }
                }
            }
            private string _unitOfMeasure;
            public string UnitOfMeasure
            {
                get
                {
                    return _unitOfMeasure;
                }
                set
                {
                    if (_unitOfMeasure != value)
                    {
                        _unitOfMeasure = value;
                        OnPropertyChanged(nameof(UnitOfMeasure));
                    }
                }
            }
            private string _company;
            public string Company
            {
                get
                {
                    return _company;
                }
                set
                {
                    if (_company != value)
                    {
                        _company = value;
                        OnPropertyChanged(nameof(Company));
                    }
                }
            }
            private string _size;
            public string Size
            {
                get
                {
                    return _size;
                }
                set
                {
                    if (_size != value)
                    {
                        _size = value;
                        OnPropertyChanged(nameof(Size));
                    }
                }
            }
            private string _supplier;
            public string Supplier
            {
                get
                {
                    return _supplier;
                }
                set
                {
                    if (_supplier != value)
                    {
                        _supplier = value;
                        OnPropertyChanged(nameof(Supplier));
                    }
                }
            }
            private string _brand;
            public string Brand
            {
                get
                {
                    return _brand;
                }
                set
                {
                    if (_brand != value)
                    {
                        _brand = value;
                        OnPropertyChanged(nameof(Brand));
                    }
                }
            }
            private string _category;
            public string Category
            {
                get
                {
                    return _category;
                }
                set
                {
                    if (_category != value)
                    {
                        _category = value;
                        OnPropertyChanged(nameof(Category));
                    }
                }
            }
            private string _racLocation;
            public string RacLocation
            {
                get
                {
                    return _racLocation;
                }
                set
                {
                    if (_racLocation != value)
                    {
                        _racLocation = value;
                        OnPropertyChanged(nameof(RacLocation));
                    }
                }
            }
            /// <summary>
            /// Stored and announced on its own. No price in this row is adjusted when Tax changes.
            /// </summary>
            private double _tax;
            public double Tax
            {
                get
                {
                    return _tax;
                }
                set
                {
                    if (_tax != value)
                    {
                        _tax = value;
                        OnPropertyChanged(nameof(Tax));
                    }
                }
            }
            private double _cost;
            public double Cost
            {
                get
                {
                    return _cost;
                }
                set
                {
                    if (_cost != value)
                    {
                        _cost = value;
                        OnPropertyChanged(nameof(Cost));
                    }
                }
            }
            private double _sPrice;
            public double SPrice
            {
                get
                {
                    return _sPrice;
                }
                set
                {
                    if (_sPrice != value)
                    {
                        _sPrice = value;
                        OnPropertyChanged(nameof(SPrice));
                    }
                }
            }
            private double _oPrice;
            public double OPrice
            {
                get
                {
                    return _oPrice;
                }
                set
                {
                    if (_oPrice != value)
                    {
                        _oPrice = value;
                        OnPropertyChanged(nameof(OPrice));
                    }
                }
            }
            private double _wPrice;
            public double WPrice
            {
                get
                {
                    return _wPrice;
                }
                set
                {
                    if (_wPrice != value)
                    {
                        _wPrice = value;
                        OnPropertyChanged(nameof(WPrice));
                    }
                }
            }
            private double _mrp;
            public double MRP
            {
                get
                {
                    return _mrp;
                }
                set
                {
                    if (_mrp != value)
                    {
                        _mrp = value;
                        OnPropertyChanged(nameof(MRP));
                    }
                }
            }

            /// <summary>
            /// A field-by-field copy; the PropertyChanged delegate is copied too, so the copy
            /// notifies the original's subscribers.
            /// </summary>
            public ItemListPrintModel ShallowCopy()
            {
                return (ItemListPrintModel)this.MemberwiseClone();
            }
        }

        public partial class ItemStockModel : INotifyPropertyChanged, IDisposable
        {

            // Private fields

            private string _code;

            /// <summary>
            /// Strings here without initializers start as null and doubles at 0. Every setter in
            /// this class writes one field and raises only its own property name.
            /// </summary>
            private string _name;

            private string _hsnCode;

            private string _partNo;

            private double _buyingPrice;

            private string _unitOfMeasure;

            private string _company;

            private string _size;

            private string _supplier;

            private string _brand;

            private string _category;

            private string _racLocation;
            private double _tax;

            private double _sPrice;

            private double _oPrice;

            private double _wPrice;

            private double _mrp;

            private double _iQty;

            private double _sQty;

            private double _stock;

            private double _cost;

            /// <summary>
            /// Backs AvgBp, a stored figure that is not computed here from BuyingPrice or the
            /// quantities.
            /// </summary>
            private double _avgBp;

            /// <summary>
            /// Backs ViewButtonIcons and starts as false.
            /// </summary>
            private bool _viewButton;

            private bool _varListVisible;

            private ObservableCollection<SalesModel.MultiItemModel> _multiItems;

            private SalesModel.MultiItemListModel _multiList;

            // Event

            public event PropertyChangedEventHandler? PropertyChanged;

            // Protected method

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                // Raises the event with the name each setter passes through nameof.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            // Public properties

            public string UID
            {
                get
                {
                    return _uid;
                }
                set
                {
                    // Same null handling as the print models: a null UID is stored as "" and still
                    // announced.
                    if (_uid != value)
                    {
                        _uid = value ?? "";
                        OnPropertyChanged(nameof(UID));
                    }
                }
            }

            public string Code
            {
                get
                {
                    return _code;
                }

                set
                {
                    if (_code != value)
                    {
                        _code = value;
                        OnPropertyChanged(nameof(Code));
                    }
                }
            }

            public string Name
            {
                get
                {
                    return _name;
                }

                set
                {
                    if (_name != value)
                    {
                        _name = value;
                        OnPropertyChanged(nameof(Name));
                    }
                }
            }

            public string Description
            {
                get
                {
                    return _description;
                }
                set
                {
                    if (_description == value)
                    {
                        return;
                    }

                    _description = value;
                    OnPropertyChanged(nameof(Description));
                }
            }

            public string HSNCode
            {
                get
                {
                    return _hsnCode;
                }
                set
                {
                    if (_hsnCode != value)
                    {
                        _hsnCode = value;
                        OnPropertyChanged(nameof(HSNCode));
                    }
                }
            }

            public string PartNo
            {
                get
                {
                    return _partNo;
                }
                set
                {
                    if (_partNo != value)
                    {
                        _partNo = value;
                        OnPropertyChanged(nameof(PartNo));
                    }
                }
            }

            public double BuyingPrice
            {
                get
                {
                    return _buyingPrice;
                }
                set
                {
                    if (_buyingPrice != value)
                    {
                        _buyingPrice = value;
                        OnPropertyChanged(nameof(BuyingPrice));
                    }
                }
            }

            public string UnitOfMeasure
            {
                get
                {
                    return _unitOfMeasure;
                }
                set
                {
                    if (_unitOfMeasure != value)
                    {
                        _unitOfMeasure = value;
                        OnPropertyChanged(nameof(UnitOfMeasure));
                    }
                }
            }

            public string Company
            {
                get
                {
                    return _company;
                }
                set
                {
                    if (_company != value)
                    {
                        _company = value;
                        OnPropertyChanged(nameof(Company));
                    }
                }
            }

            public string Size
            {
                get
                {
                    return _size;
                }
                set
                {
                    if (_size != value)
                    {
                        _size = value;
                        OnPropertyChanged(nameof(Size));
                    }
                }
            }

            public string Supplier
            {
                get
                {
                    return _supplier;
                }
                set
                {
                    if (_supplier != value)
                    {
                        _supplier = value;
                        OnPropertyChanged(nameof(Supplier));
                    }
                }
            }

            public string Brand
            {
                get
                {
                    return _brand;
                }
                set
                {
                    if (_brand != value)
                    {
                        _brand = value;
                        OnPropertyChanged(nameof(Brand));
                    }
                }
            }

            public string Category
            {
                get
                {
                    return _category;
                }
                set
                {
                    if (_category != value)
                    {
                        _category = value;
                        OnPropertyChanged(nameof(Category));
                    }
                }
            }

            public string RacLocation
            {
                get
                {
                    return _racLocation;
                }
                set
                {
                    if (_racLocation != value)
                    {
                        _racLocation = value;
                        OnPropertyChanged(nameof(RacLocation));
                    }
                }
            }


            /// <summary>
            /// The four WTax properties read Tax as a percentage. Changing it raises only Tax, so
            /// BuyingWTax, SPriceWTax, OPriceWTax and WPriceWTax are not announced, and bindings
            /// keep the old figures until they re-read.
            /// </summary>
            public double Tax
            {
                get
                {
                    return _tax;
                }

                set
                {
                    if (_tax != value)
                    {
                        _tax = value;
                        OnPropertyChanged(nameof(Tax));
                    }
                }
            }

            /// <summary>
            /// Raises only SPrice; SPriceWTax, which depends on it, is not announced alongside.
            /// </summary>
            public double SPrice
            {
                get
                {
                    return _sPrice;
                }

                set
                {
                    if (_sPrice != value)
                    {
                        _sPrice = value;
                        OnPropertyChanged(nameof(SPrice));
                    }
                }
            }

            public double OPrice
            {
                get
                {
                    return _oPrice;
                }

                set
                {
                    if (_oPrice != value)
                    {
                        _oPrice = value;
                        OnPropertyChanged(nameof(OPrice));
                    }
                }
            }

            public double WPrice
            {
                get
                {
                    return _wPrice;
                }

                set
                {
                    if (_wPrice != value)
                    {
                        _wPrice = value;
                        OnPropertyChanged(nameof(WPrice));
                    }
                }
            }

            public double MRP
            {
                get
                {
                    return _mrp;
                }

                set
                {
                    if (_mrp != value)
                    {
                        _mrp = value;
                        OnPropertyChanged(nameof(MRP));
                    }
                }
            }
            /// <summary>
            /// Stored and announced independently of BuyingPrice and Cost.
            /// </summary>
            public double AvgBp
            {
                get
                {
                    return _avgBp;
                }

                set
                {
                    if (_avgBp != value)
                    {
                        _avgBp = value;
                        OnPropertyChanged(nameof(AvgBp));
                    }
                }
            }
            public double IQty
            {
                get
                {
                    return _iQty;
                }

                set
                {
                    if (_iQty != value)
                    {
                        _iQty = value;
                        OnPropertyChanged(nameof(IQty));
                    }
                }
            }

            public double SQty
            {
                get
                {
                    return _sQty;
                }

                set
                {
                    if (_sQty != value)
                    {
                        _sQty = value;
                        OnPropertyChanged(nameof(SQty));
                    }
                }
            }

            /// <summary>
            /// Stored as given; nothing here derives it from IQty or SQty.
            /// </summary>
            public double Stock
            {
                get
                {
                    return _stock;
                }

                set
                {
                    if (_stock != value)
                    {
                        _stock = value;
                        OnPropertyChanged(nameof(Stock));
                    }
                }
            }

            public double Cost
            {
                get
                {
                    return _cost;
                }

                set
                {
                    if (_cost != value)
                    {
                        _cost = value;
                        OnPropertyChanged(nameof(Cost));
                    }
                }
            }

            /// <summary>
            /// A boolean stored in _viewButton; only a changed value is stored and announced.
            /// </summary>
            public bool ViewButtonIcons
            {
                get
                {
                    return _viewButton;
                }

                set
                {
                    if (_viewButton == value)
                    {
                        return;
                    }

                    _viewButton = value;
                    OnPropertyChanged(nameof(ViewButtonIcons));
                }
            }

            public double BuyingWTax
            {
                get
                {
                    // Adds Tax percent to BuyingPrice: price + price × Tax / 100. For BuyingPrice
                    // 250 and Tax 18 that is 250 + 4500 / 100 = 295. No rounding is applied, and a
                    // negative Tax lowers the result.
                    return this.BuyingPrice + (this.BuyingPrice * this.Tax) / 100;

                }
            }
            public double SPriceWTax
            {
                get
                {
                    // Same formula on SPrice: 200 with Tax 5 gives 200 + 1000 / 100 = 210. It has
                    // no setter and is never announced when SPrice or Tax changes.
                    return this.SPrice + (this.SPrice * this.Tax) / 100;

                }
            }
            public double OPriceWTax
            {
                get
                {
                    // Same formula on OPrice. With Tax 0 it returns OPrice unchanged.
                    return this.OPrice + (this.OPrice * this.Tax) / 100;

                }
            }
            public double WPriceWTax
            {
                get
                {
                    // Same formula on WPrice, multiplying before dividing by 100. For example,
                    // 99.9 at Tax 12 gives 99.9 + 1198.8 / 100, about 111.888, with no rounding to
                    // currency precision.
                    return this.WPrice + (this.WPrice * this.Tax) / 100;

                }
            }
        }
    }
}
