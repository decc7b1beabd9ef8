/*
 * Holds two change-notifying classes nested in ItemsModel: TransferMore, which wraps a lazily
 * created shipment, and StockTransSingle, one stock-transfer line meant for data binding and JSON.
 * Setting SelectedItem on a line runs OnItemSelected, which copies the item's data into the line,
 * rebuilds the unit list through ReloadUoM and then prices the line through TransferRate and
 * UpdateSellingPriceTax. The lazily created moredetails object carries the line's persisted extra
 * state: location, variant, chosen unit, transfer price, tax and tax-inclusive selling price.
 * Picking another unit through SelectedUoM or SelectedQtyUnit reprices the line the same way. Most
 * derived values are JsonIgnore and are only refreshed by raising change notices.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        #region Notify
        public partial class TransferMore : INotifyPropertyChanged, IDisposable
        {

            /// <summary>
            /// The getter creates an empty Shipment on first read, so reading Shipmentx never
            /// yields null. The setter compares references and raises a notice only when a
            /// different object is assigned.
            /// </summary>
            public SalesModel.Shipment Shipmentx
            {
                get => _Shipmentx ?? (_Shipmentx = new SalesModel.Shipment());
                set
                {
                    if (_Shipmentx == value) return;
                    _Shipmentx = value;
                    OnPropertyChanged(nameof(Shipmentx));
                }
            }

            public void Dispose()
            {
                // Uses the backing field rather than the property, because reading Shipmentx would
                // create a shipment just to dispose it.
                _Shipmentx?.Dispose();
            }

            public TransferMore ShallowCopy()
            {
                // MemberwiseClone leaves the clone pointing at this instance's shipment. The next
                // step replaces that with the shipment's own ShallowCopy, so the two TransferMore
                // objects do not share one Shipment. Because the copy is made through the
                // property, a clone of an object with no shipment still gets a fresh one.
                TransferMore transferMore = (TransferMore)MemberwiseClone();

                // Create a shallow copy of Shipmentx
                transferMore.Shipmentx = Shipmentx.ShallowCopy();

                return transferMore;
            }

        }

        public partial class StockTransSingle : IDisposable, INotifyPropertyChanged
        {
            private double _stock;
            private LocationModel _SelectedLocation;
            private double _priceqty;
            private double _discount;
            private double _BPrice;
            /// <summary>
            /// Stays null until moredetails is first read, and the getter then creates it.
            /// </summary>
            private stockTransferMore _moredetails;
            private bool _isEditing;
            /// <summary>
            /// Backing field for SelectedItem. It is not serialized, so a line read back from JSON
            /// has no item until one is assigned.
            /// </summary>
            private ItemsMain _selectedItem;

            #region props

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Every call in this class passes nameof or a literal, so the CallerMemberName default
            /// is never used here.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// With Json.NET, DefaultValue only takes effect when the serializer's
            /// DefaultValueHandling is set to ignore or populate defaults. In that case an empty
            /// string counts as the default.
            /// </summary>
            [DefaultValue("")]

            public string id
            {
                get => _id;
                set
                {
                    // Each setter in this class stores the value and notifies only on a real
                    // change, so bindings are not refreshed for repeated assignments. Strings
                    // compare by value.
                    if (_id != value)
                    {
                        _id = value;
                        OnPropertyChanged(nameof(id));
                    }
                }
            }

            [DefaultValue("")]

            public string uid
            {
                get => _uid;
                set
                {
                    if (_uid != value)
                    {
                        _uid = value;
                        OnPropertyChanged(nameof(uid));
                    }
                }
            }

            [DefaultValue("")]

            public string itemname
            {
                get => _itemname;
                set
                {
                    if (_itemname != value)
                    {
                        _itemname = value;
                        OnPropertyChanged(nameof(itemname));
                    }
                }
            }

            [DefaultValue("")]

            public string size
            {
                get => _size;
                set
                {
                    if (_size != value)
                    {
                        _size = value;
                        OnPropertyChanged(nameof(size));
                    }
                }
            }

            [DefaultValue("")]

            public string Brand
            {
                get => _Brand;
                set
                {
                    if (_Brand != value)
                    {
                        _Brand = value;
                        OnPropertyChanged(nameof(Brand));
                    }
                }
            }

            [DefaultValue(0d)]

            public double quantity
            {
                get => _quantity;
                set
                {
                    // A change raises notices through OnPriceChanged instead of just
                    // nameof(quantity), so totals that depend on quantity are refreshed together.
                    if (_quantity != value)
                    {
                        _quantity = value;
                        OnPriceChanged();
                    }
                }
            }

            [DefaultValue(0d)]

            public double stock
            {
                get => _stock;
                set
                {
                    if (_stock != value)
                    {
                        _stock = value;
                        OnPropertyChanged(nameof(stock));
                    }
                }
            }

            [DefaultValue(0d)]
            public double Ctn
            {
                get => _Ctn;
                set
                {
                    if (_Ctn != value)
                    {
                        _Ctn = value;
                        OnPropertyChanged(nameof(Ctn));
                        // Updates quantity automatically whenever Ctn changes
                        if (SelectedItem != null)
                        {
                            // Goes through the quantity setter, so price notices fire. For
                            // example, Ctn 3 with bundle 12 gives quantity 36, and a bundle of 0
                            // gives 0. With no selected item, quantity is left unchanged. Setting
                            // quantity directly never updates Ctn.
                            quantity = Ctn * SelectedItem.bundle;
                        }
                    }
                }
            }



            [DefaultValue("")]

            public string location
            {
                get => _location;
                set
                {
                    if (_location != value)
                    {
                        _location = value;
                        OnPropertyChanged(nameof(location));
                    }
                }
            }

            /// <summary>
            /// Reads the shared static location list on every get and keeps no copy on the line.
            /// </summary>
            public List<LocationModel> InhouseLocations { get => ItemsModel._locationList.InhouseLocations; }

            public void RefreshInhouseLocations()
            {
                // Saves LocId before raising the list-change notice and writes it back afterwards.
                // If a bound list control clears its selection while its source refreshes, the
                // line's location is restored.
                var id = moredetails.LocId;
                OnPropertyChanged(nameof(InhouseLocations));
                moredetails.LocId = id;
            }

            /// <summary>
            /// Only the location string is persisted. The LocationModel object is kept for binding.
            /// </summary>
            [JsonIgnore]
            public LocationModel SelectedLocation
            {
                get => _SelectedLocation;
                set
                {
                    if (_SelectedLocation == value) return;
                    _SelectedLocation = value;
                    OnLocationChanged();
                }
            }

            private void OnLocationChanged()
            {
                OnPropertyChanged(nameof(SelectedLocation));
                // A null selection only raises the notice, and the previous location text stays.
                if (SelectedLocation == null) return;
                location = SelectedLocation.Location;
            }
            public DateTime transferdate
            {
                get => _transferdate;
                set
                {
                    if (_transferdate != value)
                    {
                        _transferdate = value;
                        OnPropertyChanged(nameof(transferdate));
                    }
                }
            }

            [DefaultValue(0d)]

            public double priceqty
            {
                get => _priceqty;
                set
                {
                    if (_priceqty != value)
                    {
                        _priceqty = value;
                        OnPropertyChanged(nameof(priceqty));
                        // totalprice has no setter, so it must be announced whenever one of its
                        // factors changes.
                        OnPropertyChanged(nameof(totalprice));  // Notify that totalprice may have changed
                    }
                }
            }

            [DefaultValue(0d)]

            public double totalprice => quantity * priceqty;


            [DefaultValue("")]

            public string inout
            {
                get => _inout;
                set
                {
                    if (_inout != value)
                    {
                        _inout = value;
                        OnPropertyChanged(nameof(inout));
                    }
                }
            }

            [DefaultValue("")]

            public string reff
            {
                get => _reff;
                set
                {
                    if (_reff != value)
                    {
                        _reff = value;
                        OnPropertyChanged(nameof(reff));
                    }
                }
            }

            [DefaultValue("")]

            public string note
            {
                get => _note;
                set
                {
                    if (_note != value)
                    {
                        _note = value;
                        OnPropertyChanged(nameof(note));
                    }
                }
            }


            [DefaultValue(0d)]

            public double discount
            {
                get => _discount;
                set
                {
                    if (value != _discount)
                    {
                        _discount = value;
                        OnPropertyChanged(nameof(discount));
                        OnPropertyChanged(nameof(totalprice));  // Notify that totalprice may have changed
                    }
                }
            }


            [DefaultValue("")]

            public string locref
            {
                get => _locref;
                set
                {
                    if (value != _locref)
                    {
                        _locref = value;
                        OnPropertyChanged(nameof(locref));
                    }
                }
            }

            [DefaultValue("")]

            public string fromd
            {
                get => _fromd;
                set
                {
                    if (value != _fromd)
                    {
                        _fromd = value;
                        OnPropertyChanged(nameof(fromd));
                    }
                }
            }

            [DefaultValue("")]

            public string status
            {
                get => _status;
                set
                {
                    if (value != _status)
                    {
                        _status = value;
                        OnPropertyChanged(nameof(status));
                    }
                }
            }

            [DefaultValue("")]

            public string transferid
            {
                get => _transferid;
                set
                {
                    if (value != _transferid)
                    {
                        _transferid = value;
                        OnPropertyChanged(nameof(transferid));
                    }
                }
            }
            [DefaultValue("")]

            public string settlement
            {
                get => _settlement;
                set
                {
                    if (value != _settlement)
                    {
                        _settlement = value;
                        OnPropertyChanged(nameof(settlement));
                    }
                }
            }

            [DefaultValue(0d)]

            public double BPrice
            {
                get => _BPrice;
                set
                {
                    if (value != _BPrice)
                    {
                        _BPrice = value;
                        // Routed through OnPriceChanged, so TotalBPrice is announced along with
                        // BPrice.
                        OnPriceChanged();
                    }
                }
            }
            /// <summary>
            /// Buying price times quantity, for example 36 × 1.5 = 54.
            /// </summary>
            public double TotalBPrice { get => quantity * BPrice; }

            public stockTransferMore moredetails
            {
                // Created on first read, so code that reads moredetails.X never sees a null
                // moredetails.
                get => _moredetails ?? (_moredetails = new stockTransferMore());
                set
                {
                    if (value == _moredetails) return;
                    _moredetails = value;
                    OnPropertyChanged(nameof(moredetails));
                }
            }

            public bool ShouldSerializemoredetails()
            {
                // Json.NET calls ShouldSerialize plus the property name to decide whether to write
                // it. The details are serialized with the shared settings, and the property is
                // left out when that gives "{}", meaning every member was skipped by those
                // settings. Calling this creates moredetails if it did not exist yet.
                return JsonConvert.SerializeObject(moredetails, ZendeRixHelper.JsonSettings) != "{}";
            }

            [DefaultValue(false)]
            public bool isEditing
            {
                get => _isEditing;
                set
                {
                    if (value != _isEditing)
                    {
                        _isEditing = value;
                        OnPropertyChanged(nameof(isEditing));
                    }
                }
            }

            [DefaultValue("")]
            public string ArticleNo
            {
                get => _ArticleNo;
                set
                {
                    if (value != _ArticleNo)
                    {
                        _ArticleNo = value;
                        OnPropertyChanged(nameof(ArticleNo));
                    }
                }
            }

            [JsonIgnore]
            public bool ArticleNoX => !string.IsNullOrEmpty(ArticleNo);

            [DefaultValue("")]
            public string color
            {
                get => _color;
                set
                {
                    if (value != _color)
                    {
                        _color = value;
                        OnPropertyChanged(nameof(color));
                    }
                }
            }
            /// <summary>
            /// The Show flags are false when no item is selected. Otherwise each is true when the
            /// matching field on the item has a value.
            /// </summary>
            [JsonIgnore]
            public bool ShowPart =>
             SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.Part);
            [JsonIgnore]
            public bool ShowArticleNo => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.ArticleNo);
            [JsonIgnore]

            public bool ShowColor => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.Colour);
            [JsonIgnore]

            public bool ShowBrand => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem?.Brand);

            [JsonIgnore]
            public double GTotal => ZendeRixHelper.TaxCalc(quantity * moredetails.bp, moredetails.tx, true);

            /// <summary>
            /// Holds the item search text. OnItemSelected overwrites it with the chosen item's
            /// name.
            /// </summary>
            public string ItemNaneSearchKey
            {
                get => _itemSearchKey;
                set
                {
                    if (_itemSearchKey == value) return;
                    _itemSearchKey = value;
                    OnPropertyChanged(nameof(ItemNaneSearchKey));
                }
            }
            [JsonIgnore]
            public ItemsMain SelectedItem
            {
                get => _selectedItem;
                set
                {
                    // Assigning the same item does nothing. Assigning null raises the notice, but
                    // OnItemSelected returns at once, so the line keeps the fields copied from the
                    // last item.
                    if (_selectedItem == value) return;
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                    OnItemSelected();
                }
            }

            [JsonIgnore]
            public string VariantDisplayName
            {
                get
                {
                    // Wraps the name in parentheses with a leading space, so "Size : XL" becomes "
                    // (Size : XL)". Without a variant it returns "" so nothing is appended.
                    var variantName = VariantNameWithCode;
                    return string.IsNullOrEmpty(variantName)
                        ? string.Empty
                        : $" ({variantName})";
                }
            }

            [JsonIgnore]
            public string VariantNameWithCode
            {
                get
                {
                    // The line's own stored variant name and code come first. The selected item's
                    // variant is used only when the stored name is blank, and in that case both
                    // the name and the code come from it.
                    var variantName = moredetails?.VName ?? string.Empty;
                    var variantCode = moredetails?.VCode ?? string.Empty;

                    // Fallback to the selected stock variant when the line has no variant name.
                    if (string.IsNullOrWhiteSpace(variantName))
                    {
                        if (SelectedItem?.moredetails?.isVariant == true)
                        {
                            if (SelectedItem?.moredetails?.Variant != null)
                            {
                                variantName = SelectedItem.moredetails.Variant.VName;
                                variantCode = SelectedItem.moredetails.Variant.VCode;
                            }
                        }
                    }

                    // Trims, strips trailing colons, then trims again, so "Size: " and "Size ::"
                    // both become "Size". A value of only colons ends up blank and yields "".
                    variantName = (variantName ?? string.Empty).Trim().TrimEnd(':').Trim();
                    if (string.IsNullOrWhiteSpace(variantName)) return string.Empty;

                    // Returns "Size : XL" when there is a code and "Size" when there is none.
                    variantCode = (variantCode ?? string.Empty).Trim();

                    // Include variant code when available
                    return string.IsNullOrEmpty(variantCode)
                        ? $"{variantName}"
                        : $"{variantName} : {variantCode}";
                }
            }

            public void OnItemSelected()
            {
                if (SelectedItem == null) return;

                // Takes snapshots before the assignments below and ReloadUoM overwrite
                // moredetails. When the line is being edited, its saved location, prices, tax and
                // sync id are put back afterwards. The unit is taken as a ShallowCopy because
                // ReloadUoM replaces moredetails.UoM with an entry from the rebuilt list.
                var wasEditing = isEditing;
                var prevLocId = moredetails.LocId;
                var prevLocName = moredetails.LocName;
                var prevUoM = moredetails.UoM?.ShallowCopy();
                var prevBp = moredetails.bp;
                var prevTx = moredetails.tx;
                var prevSp = moredetails.sp;
                var prevCentralSyncId = moredetails.CentralSyncId;

                uid = SelectedItem.uidx;
                // The search key is set in the same statement, so the search box shows the chosen
                // item's name.
                itemname = ItemNaneSearchKey = SelectedItem.Name;

                stock = SelectedItem.stockcalc;
                size = SelectedItem.size;
                // Both assignments go through setters that raise price notices. They are refreshed
                // from the item on every selection, including when editing.
                priceqty = SelectedItem.SellingPriceWtax;
                BPrice = SelectedItem.BuyingPriceWtax;


                // An edited line keeps its stored location, transfer price, tax, selling price and
                // sync id. The variant fields are not cleared in this branch.
                if (wasEditing)
                {
                    moredetails.LocId = prevLocId;
                    moredetails.LocName = prevLocName;
                    moredetails.bp = prevBp;
                    moredetails.tx = prevTx;
                    moredetails.sp = prevSp;
                    moredetails.CentralSyncId = prevCentralSyncId;
                }
                else
                {
                    // A new line starts at an empty LocId named "Main Stock", with every variant
                    // field blank or false and the item's CentralSyncId. If the item is a variant,
                    // the variant fields are filled again below.
                    moredetails.LocId = string.Empty;
                    moredetails.LocName = "Main Stock";

                    moredetails.VName = string.Empty;
                    moredetails.VCode = string.Empty;
                    moredetails.VIdx = 0;
                    moredetails.VType = string.Empty;
                    moredetails.VCentralSyncId = string.Empty;
                    moredetails.VSingleCode = false;
                    moredetails.VMultiCode = false;
                    moredetails.VariantStock = false;
                    moredetails.CentralSyncId = SelectedItem.moredetails.CentralSyncId;
                }
                // Rebuilds the unit list and picks the default unit before any pricing that reads
                // the unit's Conv or SPrice.
                ReloadUoM();
                if (wasEditing)
                {
                    // An edited line passes its pre-reload unit copy to SyncUoMReference and skips
                    // TransferRate, so the prices restored above are not recomputed.
                    SyncUoMReference(prevUoM);
                }
                else
                {
                    // For a new line, a positive selling price on the default unit overrides the
                    // item's price. TransferRate then sets the tax, transfer price and
                    // tax-inclusive selling price.
                    if (moredetails.UoM != null && moredetails.UoM.SPrice > 0d)
                    {
                        priceqty = moredetails.UoM.SPrice;
                    }
                    TransferRate();
                }

                // Runs in both modes, so a variant item always stamps its variant name, code,
                // index, flags, sync id and type onto the line.
                if (SelectedItem.moredetails.isVariant && SelectedItem.moredetails.Variant != null)
                {
                    moredetails.VName = SelectedItem.moredetails.Variant.VName ?? string.Empty;
                    moredetails.VCode = SelectedItem.moredetails.Variant.VCode ?? string.Empty;
                    moredetails.VIdx = SelectedItem.moredetails.Variant.VIdx;
                    moredetails.VSingleCode = SelectedItem.moredetails.Variant.SingleCode;
                    moredetails.VMultiCode = SelectedItem.moredetails.Variant.MultiCode;
                    moredetails.VCentralSyncId = SelectedItem.moredetails.Variant.CentralSyncId ?? "";
                    moredetails.VType = SelectedItem.moredetails.Variant.VType ?? "";
                }

                if (wasEditing)
                {
                    // For an edited line, the tax-inclusive selling price is computed only when
                    // none was stored.
                    EnsureSellingPriceTax();
                }

                // Announces all derived and display values at once, because the assignments above
                // change their inputs without announcing them.
                OnPriceChanged();
                OnPropertyChanged(nameof(SelectedUoM));
                OnPropertyChanged(nameof(SelectedQtyUnit));
                OnPropertyChanged(nameof(qtyUnits));
                OnPropertyChanged("stockcalc");
                OnPropertyChanged(nameof(ShowPart));
                OnPropertyChanged(nameof(ShowArticleNo));
                OnPropertyChanged(nameof(ShowColor));
                OnPropertyChanged(nameof(ItemNaneSearchKey));
                OnPropertyChanged(nameof(ShowBrand));
                OnPropertyChanged(nameof(VariantDisplayName));
                OnPropertyChanged(nameof(VariantNameWithCode));
                OnPropertyChanged(nameof(IsUomLine));
                OnPropertyChanged(nameof(UomDisplayName));
            }

            private void TransferRate()
            {
                if (SelectedItem == null) return;

                // Org rules decide tax: when the transfer price includes tax, tx is the item's
                // VAT, otherwise 0.
                moredetails.tx = PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceIncl ? SelectedItem.VAT : 0d;
                var priceBase = SelectedItem;
                if (SelectedItem.moredetails.isUOM)
                {
                    // For a unit-of-measure item, prices come from the entry in the shared item
                    // list with the same uidx. If there is none, the selected item itself is used.
                    priceBase = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == SelectedItem.uidx) ?? SelectedItem;
                }
                double val = 0;
                // The org rule string picks which price to use. Any value other than the five
                // listed leaves val at 0, so bp becomes 0.
                if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "cost") val = priceBase.cost;
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "bprice") val = priceBase.BuyingPrice;
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice") val = priceBase.SellingPrice;
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice1") val = priceBase.SellingPrice1;
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice2") val = priceBase.SellingPrice2;

                // Scales the per-base-unit price by the unit's conversion. For example, cost 4
                // with Conv 12 gives bp 48, and with no usable conversion the factor is 1.
                moredetails.bp = val * TransferUoMConv;
                UpdateSellingPriceTax(priceBase);
                OnPropertyChanged(nameof(GTotal));
                OnPropertyChanged(nameof(IsUomLine));
                OnPropertyChanged(nameof(UomDisplayName));
            }

            private void UpdateSellingPriceTax(ItemsMain priceSource = null)
            {
                if (SelectedItem == null) return;

                // When no source is passed in, it is chosen with the same lookup TransferRate
                // uses.
                priceSource ??= SelectedItem.moredetails.isUOM
                    ? (ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == SelectedItem.uidx) ?? SelectedItem)
                    : SelectedItem;

                // The selected item's VAT is preferred, and the price source's VAT is used only
                // when the item's VAT is not positive.
                double taxPercent = SelectedItem.VAT > 0 ? SelectedItem.VAT : priceSource.VAT;
                var conv = TransferUoMConv;
                // A real unit with its own positive price uses that price. Otherwise the source's
                // selling price is scaled by the conversion, for example 5 × 12 = 60.
                double priceExclTax = moredetails?.UoM?.IsUoM == true && moredetails.UoM.SPrice > 0
                    ? moredetails.UoM.SPrice
                    : priceSource.SellingPrice * conv;
                moredetails.TaxPer = taxPercent;
                // The result is rounded to the currency's decimal places, so SellingWTaxTotal
                // multiplies an already rounded unit value.
                moredetails.SPWTax = Math.Round(ZendeRixHelper.TaxCalc(priceExclTax, taxPercent, true), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                OnPropertyChanged(nameof(TaxPercent));
                OnPropertyChanged(nameof(SellingWTaxTotal));
            }

            public void EnsureSellingPriceTax()
            {
                if (SelectedItem == null) return;

                // Recomputes only when no positive tax-inclusive price is stored. If a price
                // exists but its tax rate is missing, only TaxPer is filled from the item's VAT
                // and the stored price is kept.
                if (moredetails.SPWTax <= 0)
                {
                    UpdateSellingPriceTax();
                }
                else if (moredetails.TaxPer <= 0 && SelectedItem.VAT > 0)
                {
                    moredetails.TaxPer = SelectedItem.VAT;
                }

                OnPropertyChanged(nameof(TaxPercent));
                OnPropertyChanged(nameof(SellingWTaxTotal));
            }

            [JsonIgnore]
            public double TaxPercent => moredetails.TaxPer > 0 ? moredetails.TaxPer : moredetails.tx;

            [JsonIgnore]
            public double SellingWTaxTotal => Math.Round(quantity * moredetails.SPWTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            [JsonIgnore]
            private double TransferUoMConv
            {
                get
                {
                    // Uses the unit's Conv when it is positive. Otherwise it uses the item's
                    // bundle for a unit-of-measure item with a positive bundle, and otherwise 1.
                    // The result is always positive; for example, no unit and bundle 6 give 6.
                    var conv = moredetails?.UoM?.Conv ?? 0;
                    if (conv <= 0 && SelectedItem?.moredetails?.isUOM == true && SelectedItem.bundle > 0)
                    {
                        conv = SelectedItem.bundle;
                    }
                    return conv > 0 ? conv : 1d;
                }
            }

            [JsonIgnore]
            public bool IsUomLine
            {
                get
                {
                    // True when the chosen unit is flagged as an extra unit, or when the item is a
                    // unit-of-measure item whose effective conversion is above 1.
                    return moredetails?.UoM?.IsUoM == true
                        || (SelectedItem?.moredetails?.isUOM == true && TransferUoMConv > 1d);
                }
            }

            [JsonIgnore]
            public string UomDisplayName
            {
                get
                {
                    // Empty for base-unit lines, so the suffix can be appended to a name
                    // unconditionally.
                    if (!IsUomLine) return string.Empty;
                    return " (UoM)";
                }
            }

            private void OnPriceChanged()
            {
                // The first four notices fire even without an item. The totals that need item
                // prices are raised only once an item is selected.
                OnPropertyChanged(nameof(quantity));
                OnPropertyChanged(nameof(stock));
                OnPropertyChanged(nameof(BPrice));
                OnPropertyChanged(nameof(SellingWTaxTotal));
                if (SelectedItem == null) return;
                OnPropertyChanged(nameof(totalprice));
                OnPropertyChanged(nameof(TotalBPrice));
                OnPropertyChanged(nameof(TotalSellingWTax));
                OnPropertyChanged(nameof(TotalBuyingWTax));
            }

            #endregion props

            #region items

            #region Qty&Units

            [JsonIgnore]
            private ObservableCollection<InvoiceDataQtyUnits> _qtyUnits;

            [JsonIgnore]
            public ObservableCollection<InvoiceDataQtyUnits> qtyUnits
            {
                get => _qtyUnits;
                set
                {
                    if (_qtyUnits == value) return;
                    // Assigning null stores a new empty collection instead of null.
                    _qtyUnits = value ?? new ObservableCollection<InvoiceDataQtyUnits>();
                    OnPropertyChanged(nameof(qtyUnits));
                }
            }

            [JsonIgnore]
            public double BaseQuantity
            {
                get
                {
                    // Unlike TransferUoMConv, this does not fall back to the item's bundle; a
                    // missing or non-positive Conv counts as 1. For example, 3 units with Conv 12
                    // give 36 base units.
                    var conv = moredetails?.UoM?.Conv ?? 1d;
                    if (conv <= 0) conv = 1d;
                    return quantity * conv;
                }
            }

            public void ReloadUoM()
            {
                // Clears the list before anything else, so even with no item the old units are
                // gone and moredetails.UoM is reset to null.
                qtyUnits.Clear();
                if (SelectedItem == null)
                {
                    moredetails.UoM = null;
                    OnPropertyChanged(nameof(SelectedUoM));
                    OnPropertyChanged(nameof(SelectedQtyUnit));
                    return;
                }

                // Looks up the shared item list entry whose name (ignoring case) and uidx both
                // match, and prefers it as the source of base data and units.
                var matchItem = ItemsModel._itemList.ItemList.FirstOrDefault(x =>
                    x.name.Equals(SelectedItem.Name, StringComparison.OrdinalIgnoreCase)
                    && x.uidx == SelectedItem.uidx);
                // The base unit name comes from the matched entry's Quantityin, then the selected
                // item's, and "NOS" when both are empty. The next check also replaces a
                // whitespace-only name.
                var masterBase = string.IsNullOrEmpty(matchItem?.Quantityin) ? (string.IsNullOrEmpty(SelectedItem.Quantityin) ? "NOS" : SelectedItem.Quantityin) : matchItem.Quantityin;
                if (string.IsNullOrWhiteSpace(masterBase))
                {
                    masterBase = "NOS";
                }

                // The base unit always comes first with Conv 1 and the master selling price, cost
                // and barcode, so the list is never empty after this point.
                qtyUnits.Add(new InvoiceDataQtyUnits
                {
                    UoM = masterBase,
                    Conv = 1,
                    SPrice = matchItem?.SellingPrice ?? SelectedItem.SellingPrice,
                    Cost = matchItem?.cost ?? SelectedItem.cost,
                    Barcode = matchItem?.code ?? SelectedItem.code
                });

                var uomSource = matchItem?.moredetails?.UoM ?? SelectedItem.moredetails.UoM;
                if (uomSource != null)
                {
                    // Adds each extra unit from the matched entry, or else from the selected item.
                    // It skips the base unit, blank names and duplicates (the first one wins,
                    // ignoring case). A non-positive Convert becomes 1, and cost scales by the
                    // conversion, so cost 2 with Convert 12 gives 24.
                    foreach (var item in uomSource.Where(u => !masterBase.Equals(u.ToUQC, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (string.IsNullOrWhiteSpace(item.ToUQC)) continue;
                        if (qtyUnits.Any(x => x.UoM.Equals(item.ToUQC, StringComparison.OrdinalIgnoreCase))) continue;
                        var conv = item.Convert <= 0 ? 1d : item.Convert;
                        qtyUnits.Add(new InvoiceDataQtyUnits
                        {
                            UoM = item.ToUQC,
                            Conv = conv,
                            SPrice = item.Price,
                            Cost = conv * (matchItem?.cost ?? SelectedItem.cost),
                            Barcode = item.BCode,
                            IsUoM = true
                        });
                    }
                }

                // For a unit-of-measure item, its own Quantityin is the unit to select. If that
                // unit is not yet listed, it is added with the item's bundle as conversion, or 1
                // when the bundle is not positive.
                var selectUom = SelectedItem.moredetails.isUOM && !string.IsNullOrEmpty(SelectedItem.Quantityin)
                    ? SelectedItem.Quantityin
                    : masterBase;
                if (SelectedItem.moredetails.isUOM && !string.IsNullOrEmpty(selectUom) && !qtyUnits.Any(x => x.UoM.Equals(selectUom, StringComparison.OrdinalIgnoreCase)))
                {
                    var conv = SelectedItem.bundle > 0 ? SelectedItem.bundle : 1d;
                    qtyUnits.Add(new InvoiceDataQtyUnits
                    {
                        UoM = selectUom,
                        Conv = conv,
                        SPrice = SelectedItem.SellingPrice,
                        Cost = conv * SelectedItem.cost,
                        Barcode = SelectedItem.code,
                        IsUoM = true
                    });
                }

                // Selects the matching unit, and otherwise the first entry, which is the base
                // unit.
                var defaultUnit = qtyUnits.FirstOrDefault(x => x.UoM.Equals(selectUom, StringComparison.OrdinalIgnoreCase))
                    ?? qtyUnits.FirstOrDefault();

                // For example, a unit-of-measure item with bundle 12 whose chosen unit is listed
                // with Conv 1 gets Conv 12. This changes the list entry itself, so later lookups
                // by name and Conv see 12.
                if (SelectedItem.moredetails.isUOM && SelectedItem.bundle > 1 && defaultUnit != null && defaultUnit.Conv <= 1)
                {
                    defaultUnit.Conv = SelectedItem.bundle;
                }

                moredetails.UoM = defaultUnit;
                OnPropertyChanged(nameof(SelectedUoM));
                OnPropertyChanged(nameof(SelectedQtyUnit));
                OnPropertyChanged(nameof(moredetails));
            }

            [JsonIgnore]
            public string SelectedUoM
            {
                get => moredetails?.UoM?.UoM ?? string.Empty;
                set
                {
                    // Blank or unknown names are ignored. Picking the unit already in use with the
                    // same Conv is a no-op, so the price is not recomputed.
                    if (string.IsNullOrWhiteSpace(value)) return;
                    var selected = qtyUnits.FirstOrDefault(x => string.Equals(x.UoM, value, StringComparison.OrdinalIgnoreCase));
                    if (selected == null) return;
                    if (moredetails.UoM != null && string.Equals(moredetails.UoM.UoM, selected.UoM, StringComparison.OrdinalIgnoreCase) && moredetails.UoM.Conv == selected.Conv) return;
                    moredetails.UoM = selected;

                    // A positive unit price replaces priceqty. TransferRate then reprices bp, tx
                    // and the tax-inclusive selling price for the new conversion.
                    if (selected.SPrice > 0)
                    {
                        priceqty = selected.SPrice;
                    }
                    TransferRate();
                    OnPriceChanged();
                    OnPropertyChanged(nameof(SelectedUoM));
                    OnPropertyChanged(nameof(SelectedQtyUnit));
                    OnPropertyChanged(nameof(moredetails));
                    OnPropertyChanged(nameof(IsUomLine));
                    OnPropertyChanged(nameof(UomDisplayName));
                }
            }

            [JsonIgnore]
            public InvoiceDataQtyUnits SelectedQtyUnit
            {
                get => moredetails?.UoM;
                set
                {
                    if (value == null) return;
                    // Matches on name and Conv first, then on name alone. This lets a unit object
                    // from outside the list, such as a copy, resolve to the list's own entry.
                    var selected = qtyUnits.FirstOrDefault(x => string.Equals(x.UoM, value.UoM, StringComparison.OrdinalIgnoreCase) && x.Conv == value.Conv)
                                   ?? qtyUnits.FirstOrDefault(x => string.Equals(x.UoM, value.UoM, StringComparison.OrdinalIgnoreCase));
                    if (selected == null) return;
                    // A reference check: reselecting the same list entry does nothing, and any
                    // other entry reprices the line just as SelectedUoM does.
                    if (moredetails.UoM == selected) return;
                    moredetails.UoM = selected;
                    if (selected.SPrice > 0)
                    {
                        priceqty = selected.SPrice;
                    }
                    TransferRate();

                    OnPriceChanged();
                    OnPropertyChanged(nameof(SelectedQtyUnit));
                    OnPropertyChanged(nameof(SelectedUoM));
                    OnPropertyChanged(nameof(moredetails));
                    OnPropertyChanged(nameof(IsUomLine));
                    OnPropertyChanged(nameof(UomDisplayName));
                }
            }

            #endregion Qty&Units

            #endregion items
        }
        #endregion Notify
    }
}
