/*
 * Holds an inventory entry row edited through data binding. The nested InvetoryItem keeps
 * quantity, bundle, purchase price, tax, discount and selling-price values, and each setter raises
 * change notifications for the values derived from it. Choosing a catalogue item through
 * TempSelectedItem, or through the uid and name searches while SearchItems is true, copies that
 * item's name, supplier, unit, prices and variant details into the row. Totals are computed on
 * every read from BuyingPriceDummy, bundle, Qty, Tax and the discount, and the Chenge… helpers
 * group the notifications so bound views refresh together. The Dispose overloads reset the row's
 * fields for a fresh entry.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZendeRix.cs;
using System.Threading.Tasks;
using Newtonsoft.Json;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Models
{
    public partial class InvetoryModel
    {
        public InvetoryModel()
        {

        }
        /// <summary>
        /// Static, so a single instance is created when the type is first used and is shared by
        /// every InvetoryModel and every row.
        /// </summary>
        static public SupplierModel.Supplier_model _supplierModel = new SupplierModel.Supplier_model();
        /// <summary>
        /// Static shared settings object; like the supplier model, there is one instance per
        /// process.
        /// </summary>
        static public InventorySettings _inventorySetting = new InventorySettings();
        public partial class InvetoryItem : IDisposable, INotifyPropertyChanged
        {
            private bool _itemSearchpopup;
            private bool _totakPriceX;
            private double _cost;
            /// <summary>
            /// Backing field for invModel. The property getter creates it on first read, so code
            /// that dereferences invModel.Dimen or invModel.Bundle does not need its own null
            /// check.
            /// </summary>
            private InvetoryModel.inventoryMoreModel _invModel;
            /// <summary>
            /// Backing field for _CodeAdvModel, filled lazily by its getter in the same way.
            /// </summary>
            private CodeAdvModel _CodeAdvModels;
            /// <summary>
            /// Backing field for moredetails. SupplierId, Itemnames and OrderConvertedQty read
            /// through the lazy getter, so they never see this as null.
            /// </summary>
            private ItemsModel.more_details _moredetails;
            /// <summary>
            /// Backing field for _item, the working copy of the chosen catalogue item. The getter
            /// creates an empty ItemsMain when none has been set.
            /// </summary>
            private ItemsMain _items;

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills the name only when a setter calls this without an argument.
            /// Most callers here pass names explicitly because they announce properties other than
            /// the one being set.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Text mirror of UpdatedQty for an entry box. Text that does not parse, such as "abc",
            /// is still stored and announced, but UpdatedQty keeps its old value.
            /// </summary>
            [JsonIgnore]
            public string UpdatedQtyString
            {
                get => _updatedQtyString;
                set
                {
                    if (_updatedQtyString == value) return;
                    _updatedQtyString = value;
                    OnPropertyChanged(nameof(UpdatedQtyString));
                    if (double.TryParse(value, out double result))
                    {
                        UpdatedQty = result;
                    }
                }
            }
            /// <summary>
            /// Keeps UpdatedQty, its text mirror and, for positive values, Qty in step. It writes
            /// _Qty and _qtyString directly, so the Qty setter's work (invModel.Dimen.qty,
            /// ChengeQtys and BundleChecking) is not run from here. Only the Qty and QtyString
            /// notifications are raised.
            /// </summary>
            public double UpdatedQty
            {
                get => _updatedqty;
                set
                {
                    if (_updatedqty == value)
                        return;

                    _updatedqty = value;

                    // The text is rewritten only when it no longer parses to the new number within
                    // 1e-9. Text typed as "2.50" therefore stays as typed when the value becomes
                    // 2.5.
                    if (!double.TryParse(_updatedQtyString, out double parsedOld) || Math.Abs(parsedOld - value) > 0.000000001)
                    {
                        _updatedQtyString = value.ToString();
                        OnPropertyChanged(nameof(UpdatedQtyString));
                    }
                    OnPropertyChanged(nameof(UpdatedQty));

                    // Zero and negative values are stored in UpdatedQty but leave Qty untouched.
                    if (value > 0)
                    {
                        _Qty = value;
                        if (!double.TryParse(_qtyString, out double parsedOld1) || Math.Abs(parsedOld1 - value) > 0.000000001)
                        {
                            _qtyString = value.ToString();
                            OnPropertyChanged(nameof(QtyString));
                        }
                        OnPropertyChanged(nameof(Qty));

                        // TotalPrice depends on Qty, so a percentage discount must be turned back
                        // into an amount. For example, a TotalPrice of 200 at 5% gives an
                        // itemDiscount of 10.
                        if (_itemDiscountP > 0)
                        {
                            _itemDiscount = Math.Round((TotalPrice / 100) * _itemDiscountP, 4);
                            ChengeDataCalc();
                            ChengeDiscA();
                        }
                    }
                }
            }
            /// <summary>
            /// moredetails.UpdatedQty rounded to three places, with halves rounded away from zero.
            /// For example, 2.3455 becomes 2.346.
            /// </summary>
            [JsonIgnore]
            public double OrderConvertedQty => Math.Round(moredetails?.UpdatedQty ?? 0, 3, MidpointRounding.AwayFromZero);
            /// <summary>
            /// Quantity still to convert, clamped at zero. With Qty 10 and 3.3333 converted, the
            /// result is 6.667. With 12.5 converted, 10 − 12.5 = −2.5 becomes 0.
            /// </summary>
            [JsonIgnore]
            public double OrderRemainingQty => Math.Max(Math.Round(Qty - OrderConvertedQty, 3, MidpointRounding.AwayFromZero), 0);
            private double _updatedqty;



            #region item Entries
            #region TieupFieitems
            private bool _booleancheck;
            public bool Booleancheck
            {
                get => _booleancheck;
                set
                {
                    if (_booleancheck == value) return;
                    _booleancheck = value;
                    OnPropertyChanged("Booleancheck");
                }
            }
            /// <summary>
            /// Catalogue uid of the chosen item. OnItemSelected copies _item.uidx here, and barcode
            /// falls back to it.
            /// </summary>
            public string uid
            {
                get => _uid;
                set
                {
                    if (_uid == value) return;
                    _uid = value;
                    OnPropertyChanged("uid");
                }
            }
            /// <summary>
            /// Code typed or scanned by the user. While SearchItems is true, each change runs
            /// SearchUID. OnItemSelected turns SearchItems off before writing this, so loading an
            /// item does not search again.
            /// </summary>
            public string Itemuid
            {
                get { return _Itemuid; }
                set
                {
                    if (_Itemuid == value) return;
                    _Itemuid = value;
                    OnPropertyChanged("Itemuid");
                    if (SearchItems)
                    {
                        SearchUID();
                    }
                }
            }
            /// <summary>
            /// Empty text triggers the full parameterless Dispose. Otherwise an exact uidx match is
            /// tried first, then a case-insensitive code match, and the first hit is loaded by
            /// assigning TempSelectedItem. With no hit, only the entry values are reset and the
            /// selection flags are cleared, while the typed code remains in Itemuid.
            /// </summary>
            public void SearchUID()
            {
                if (string.IsNullOrEmpty(Itemuid))
                {
                    Dispose();
                    return;
                }
                var LoadItem = ItemsModel._itemList.ItemList;
                // A null or empty catalogue leaves the row untouched, with no reset.
                if (LoadItem == null) return;
                if (LoadItem.Count() == 0) return;
                if (LoadItem.Where(x => x.uidx == Itemuid).Count() > 0)
                {
                    TempSelectedItem = LoadItem.Where(x => x.uidx == Itemuid).First();
                    return;
                }
                else if (LoadItem.Where(x => x.code.ToUpper() == Itemuid.ToUpper()).Count() > 0)
                {
                    TempSelectedItem = LoadItem.Where(x => x.code.ToUpper() == Itemuid.ToUpper()).First();
                    return;
                }

                DisposeEntries();
                IsNewItem = false;
                IsItemSelected = false;
                NewItemname = "";
            }
            /// <summary>
            /// Only an exactly empty barcodeD falls back to uid. A null barcodeD is returned as
            /// null.
            /// </summary>
            public string barcode { get { return (_barcodeD == "") ? _uid : _barcodeD; } }
            /// <summary>
            /// Manually entered barcode. It also announces barcode, which is derived from it.
            /// </summary>
            public string barcodeD
            {
                get => _barcodeD;
                set
                {
                    if (_barcodeD == value) return;
                    _barcodeD = value;
                    OnPropertyChanged("barcodeD");
                    OnPropertyChanged("barcode");
                }
            }
            public bool barcodeDX { get { return (string.IsNullOrEmpty(barcodeD)) ? false : true; } }
            public bool uidX { get { return (string.IsNullOrEmpty(uid)) ? false : true; } }
            /// <summary>
            /// Display name of the chosen item. Unlike NewItemname, changing it never starts a
            /// search.
            /// </summary>
            public string Itemname
            {
                get { return _Itemname; }
                set
                {
                    if (_Itemname == value) return;
                    _Itemname = value;
                    OnPropertyChanged("Itemname");
                    ChengeMainDetails();
                }
            }
            /// <summary>
            /// Text typed into the name search box. While SearchItems is true, every change reruns
            /// SearchItem. Clearing it to empty therefore resets the whole row through Dispose.
            /// </summary>
            public string NewItemname
            {
                get => _NewItemname;
                set
                {
                    if (_NewItemname == value) return;
                    _NewItemname = value;
                    OnPropertyChanged("NewItemname");
                    ChengeMainDetails();
                    if (SearchItems)
                    {
                        SearchItem();
                    }
                }
            }
            /// <summary>
            /// Gate for the setters' search and recalculation side effects in Itemuid, NewItemname,
            /// Supplier, BuyingPriceDummy and Qty. It starts as true, and OnItemSelected holds it
            /// false while copying item data.
            /// </summary>
            public bool SearchItems
            {
                get => _searchitem;
                set
                {
                    if (_searchitem == value) return;
                    _searchitem = value;
                    OnPropertyChanged("SearchItems");
                }
            }
            public bool ItemnameX { get { return (string.IsNullOrEmpty(Itemname)) ? false : true; } }
            public string company
            {
                get => _company;
                set
                {
                    if (_company == value) return;
                    _company = value;
                    OnPropertyChanged("company");
                }
            }
            public string brand
            {
                get => _brand;
                set
                {
                    if (_brand == value) return;
                    _brand = value;
                    OnPropertyChanged("brand");
                }
            }
            private int _isSale;
            public int isSale
            {
                get => _isSale;
                set
                {
                    if (_isSale == value) return;
                    _isSale = value;
                    OnPropertyChanged("isSale");
                }
            }
            /// <summary>
            /// Has no equality check, so every assignment re-evaluates both dimension flags. Null
            /// is stored as "", which keeps TotalPrice's ToLower call safe. "CFT" turns on the
            /// cubic dimension inputs and "SQF" the square ones, ignoring case.
            /// </summary>
            public string Quantityin
            {
                get { return _Quantityin; }
                set
                {
                    _Quantityin = (value == null) ? "" : value;
                    // Both flags are written on every call, so at least one of them is set false.
                    // Its setter then calls invModel.Dimen.Dispose.
                    showDimensions = (_Quantityin.ToUpper() == "CFT") ? true : false;
                    showDimenSqr = (_Quantityin.ToUpper() == "SQF") ? true : false;
                    OnPropertyChanged("showDimensions");
                    OnPropertyChanged("showDimenSqr");
                    ChengeIe();
                }
            }
            private bool _QtyBool;
            public bool QtyBool
            {
                get { return _QtyBool; }
                set
                {
                    if (_QtyBool == value) return;
                    _QtyBool = value;
                    OnPropertyChanged("QtyBool");
                }
            }
            public string Location
            {
                get { return _Location; }
                set
                {
                    if (_Location == value) return;
                    _Location = value;
                    OnPropertyChanged("Location");
                }
            }
            public string Size
            {
                get { return _Size; }
                set
                {
                    if (_Size == value) return;
                    _Size = value;
                    OnPropertyChanged("Size");
                }
            }
            public string Ref
            {
                get { return _Ref; }
                set
                {
                    if (_Ref == value) return;
                    _Ref = value;
                    OnPropertyChanged("Ref");
                }
            }
            private DateTime? _exp;
            public DateTime? exp
            {
                get { return _exp; }
                set
                {
                    if (_exp == value) return;
                    _exp = value;
                    OnPropertyChanged("exp");
                }
            }
            private DateTime? _mfg;
            public DateTime? mfg
            {
                get { return _mfg; }
                set
                {
                    if (_mfg == value) return;
                    _mfg = value;
                    OnPropertyChanged("mfg");
                }
            }
            //value getterSetter
            public int SlNo { get; set; }
            public double ItemSellingPriceCtn { get; set; }
            /// <summary>
            /// ItemSellingPriceCtn passed through TaxCalc and rounded toward zero at four places.
            /// For example, 12.34567 becomes 12.3456.
            /// </summary>
            public double ItemSellingPriceCtnTax { get { return Math.Round(ZendeRixHelper.TaxCalc(ItemSellingPriceCtn, Tax, true), 4, MidpointRounding.ToZero); } }
           
            private bool _ie;
            /// <summary>
            /// Chooses how BuyingPriceDummy is read. When true, BuyingPrice and BuyingPriceExTxt
            /// pass it through ReverseCalc, and TotalPricewithDiscount applies TaxCalc. The setter
            /// raises no notification of its own; ChengeIe announces ie.
            /// </summary>
            public bool ie
            {
                get => _ie;
                set
                {
                    if (_ie == value) return;
                    _ie = value;
                    ChengeIe();
                }

            }
            private double _Tax;
            /// <summary>
            /// A new rate recomputes _ItemSellingPrice from ItemSellingPriceWithTax before the
            /// notifications. When iie is false, the stored with-tax price is kept and the plain
            /// price follows it. When iie is true, the getter first rebuilds the with-tax value
            /// from the current plain price at the new rate.
            /// </summary>
            public double Tax
            {
                get { return _Tax; }
                set
                {
                    if (_Tax == value) return;
                    _Tax = value;
                    _ItemSellingPrice = Math.Round(ZendeRixHelper.ReverseCalc(ItemSellingPriceWithTax, Tax), 4);
                    ChengeIe();
                    ChengeSp();
                }
            }
            public bool TaxX { get { return (Tax == 0) ? false : true; } }
            private double _BuyingPriceDummy;
            /// <summary>
            /// Purchase price as the user entered it, per bundle. Whether it is read through
            /// ReverseCalc depends on ie. While SearchItems is true, TotalPriceCheck updates
            /// TotalPriceX after each change.
            /// </summary>
            public double BuyingPriceDummy
            {
                get => _BuyingPriceDummy;
                set
                {
                    if (_BuyingPriceDummy == value) return;
                    _BuyingPriceDummy = value;
                    if (SearchItems)
                        TotalPriceCheck();
                    ChengeIe();
                }

            }
            public bool BuyingPriceDummyX => BuyingPriceDummy != 0;
            /// <summary>
            /// Counterpart of the entered price shown beside the input: ReverseCalc when ie is
            /// true, TaxCalc otherwise. Both are rounded toward zero at four places.
            /// </summary>
            public double BuyingPriceExTxt => ie ? Math.Round(ZendeRix.cs.ZendeRixHelper.ReverseCalc(BuyingPriceDummy, Tax),4,MidpointRounding.ToZero) : Math.Round(ZendeRix.cs.ZendeRixHelper.TaxCalc(BuyingPriceDummy, Tax,true), 4, MidpointRounding.ToZero);
            public string ietxt => ie ? "Exclude Price" : "Include Price";
            /// <summary>
            /// Unit purchase price: the entered price divided by bundle. With ie true the quotient
            /// goes through ReverseCalc unrounded; otherwise it is rounded to four places. For
            /// example, 120 entered with a bundle of 12 and ie false gives 10.
            /// </summary>
            public double BuyingPrice => ie ? ZendeRix.cs.ZendeRixHelper.ReverseCalc(BuyingPriceDummy / bundle, Tax) : Math.Round(BuyingPriceDummy / bundle,4);
            public double BuyingPriceEx => Math.Round(ZendeRix.cs.ZendeRixHelper.TaxCalc(BuyingPrice, Tax, true),4,MidpointRounding.ToZero);
            /// <summary>
            /// ReverseCalc of the entered price regardless of ie, rounded toward zero.
            /// </summary>
            public double BPriceDummy => Math.Round(ZendeRix.cs.ZendeRixHelper.ReverseCalc(BuyingPriceDummy, Tax), 4, MidpointRounding.ToZero);
            /// <summary>
            /// Two-line display: unit price, then its TaxCalc counterpart.
            /// </summary>
            public string BuyingPrices => BuyingPrice.ToString() + "\n" + BuyingPriceEx.ToString();
            public double BuyingPriceCtrP => Math.Round(BuyingPrice, 4);

            /// <summary>
            /// Same value as BuyingPrice rounded to four places, so it is a unit price. TotalPrice
            /// multiplies it back by bundle.
            /// </summary>
            public double BuyingPriceCtn => Math.Round(BuyingPrice, 4);
            public double BuyingPriceExCtn => Math.Round(ZendeRix.cs.ZendeRixHelper.TaxCalc(BuyingPriceCtn, Tax,true), 4, MidpointRounding.ToZero);
            public string BuyingPricesCtn => BuyingPriceCtn.ToString() + "\n" + BuyingPriceExCtn.ToString();

            /// <summary>
            /// Text mirror of Qty. It behaves like UpdatedQtyString: unparsable text is kept, and
            /// only parsed numbers reach Qty.
            /// </summary>
            [JsonIgnore]
            public string QtyString
            {
                get => _qtyString;
                set
                {
                    if (_qtyString == value) return;
                    _qtyString = value;
                    OnPropertyChanged(nameof(QtyString));
                    if (double.TryParse(value, out double result))
                    {
                        Qty = result;
                    }
                }
            }
            /// <summary>
            /// Ordered quantity. Each change is copied into invModel.Dimen.qty for the dimension
            /// calculations, re-syncs QtyString within 1e-9, announces every quantity-dependent
            /// total through ChengeQtys and, while SearchItems is true, updates IsBundle.
            /// </summary>
            public double Qty
            {
                get => _Qty;
                set
                {
                    if (_Qty == value) return;
                    _Qty = value;
                    invModel.Dimen.qty = value;

                    if (!double.TryParse(_qtyString, out double parsedOld) || Math.Abs(parsedOld - value) > 0.000000001)
                    {
                        _qtyString = value.ToString();
                        OnPropertyChanged(nameof(QtyString));
                    }

                    ChengeQtys();
                    if (SearchItems)
                        BundleChecking();
                }
            }
            private bool _isBundle;
            public bool IsBundle
            {
                get { return _isBundle; }
                set
                {
                    if (_isBundle == value) return;
                    _isBundle = value;
                    OnPropertyChanged("IsBundle");
                }
            }
            /// <summary>
            /// Any quantity other than exactly 1 counts as a bundle, including 0, fractions and
            /// negative values.
            /// </summary>
            public void BundleChecking()
            {
                if (Qty != 1)
                {
                    IsBundle = true;
                }
                else
                {
                    IsBundle = false;
                }
            }
            /// <summary>
            /// TotalPriceX follows whether TotalPrice is non-zero. The ChengeIe call then
            /// re-announces the price values that depend on BuyingPriceDummy.
            /// </summary>
            public void TotalPriceCheck()
            {
                if (TotalPrice != 0)
                {
                    TotalPriceX = true;
                }
                else
                {
                    TotalPriceX = false;
                }
                ChengeIe();
            }
            /// <summary>
            /// Units per pack. 0 is stored as 1 so the divisions by bundle stay defined, and in
            /// that case invModel.Bundle is not updated. Other values, including negatives, are
            /// stored and copied to invModel.Bundle.
            /// </summary>
            public double bundle
            {
                get { return _bundle; }
                set
                {
                    if (_bundle == value) return;
                    if (value == 0)
                    {
                        _bundle = 1;
                    }
                    else
                    {
                        _bundle = value;
                        invModel.Bundle = bundle;
                    }
                    ChengeQtys();
                }
            }
            /// <summary>
            /// Quantity expressed in packs, free units included. With Qty 3, bundle 12 and Free 4,
            /// AQty is 40 and this gives about 3.333.
            /// </summary>
            public double CtnQty => AQty / bundle;
            public double Free { get; set; }
            /// <summary>
            /// Supplier name text. While SearchItems is true, each change starts SearchSupplier.
            /// The returned Task is not awaited, so SupplierList and the popup flag update when the
            /// search finishes.
            /// </summary>
            public string Supplier
            {
                get { return _Supplier; }
                set
                {
                    if (_Supplier == value) return;
                    _Supplier = value;
                    OnPropertyChanged("Supplier");
                    ChengeMainDetails();
                    if (SearchItems)
                    {
                        SearchSupplier();
                    }
                }
            }
            /// <summary>
            /// Also copied into moredetails.suppId, so the extra-details object carries the same
            /// supplier id.
            /// </summary>
            public string SupplierId
            {
                get { return _SupplierId; }
                set
                {
                    if (_SupplierId == value) return;
                    _SupplierId = value;
                    moredetails.suppId = SupplierId;
                    OnPropertyChanged("SupplierId");
                }
            }
            /// <summary>
            /// Total units received: packs times pack size, plus free units. With Qty 2, bundle 6
            /// and Free 1, the result is 13.
            /// </summary>
            public double AQty { get { return Qty * bundle + Free; } }
            public bool AQtyX { get { return (AQty == 1) ? false : true; } }
            private bool _iie;
            /// <summary>
            /// When true, the ItemSellingPriceWithTax getter rebuilds the with-tax value from
            /// ItemSellingPrice on every read instead of returning the stored one.
            /// </summary>
            public bool iie
            {
                get { return _iie; }
                set
                {
                    if (_iie == value) return;
                    _iie = value;
                    ChengeSp();
                }
            }
            /// <summary>
            /// Multi-line quantity label. With Qty 2, bundle 6 and Free 1, the first line is 13,
            /// followed by "Ctn: " with 13/6 and "X 6", then the free quantity line.
            /// </summary>
            public string Qtys
            {
                get
                {
                    string _qty = AQty.ToString();
                    if (bundle > 1)
                    {
                        _qty += "\nCtn: " + CtnQty.ToString() + " X " + bundle.ToString();
                    }
                    if (Free > 0)
                    {
                        _qty += "\n FreeQty :" + Free.ToString();
                    }
                    return _qty;
                }
            }
            private double _ItemBuyingCtn;
            /// <summary>
            /// Pack price input. It sets _BuyingPriceDummy to value/bundle rounded to a whole
            /// number with Math.Round's default to-even rule: 250/12 gives 21, and 30/12 = 2.5
            /// gives 2. It bypasses the BuyingPriceDummy setter, so none of the price notifications
            /// are raised.
            /// </summary>
            public double ItemBuyingCtn
            {
                get { return _ItemBuyingCtn; }
                set
                {
                    if (_ItemBuyingCtn == value) return;
                    _ItemBuyingCtn = value;
                    _BuyingPriceDummy = Math.Round((value / bundle));
                    OnPropertyChanged(nameof(ItemBuyingCtn));
                }
            }
            private double _ItemSellingPriceWithTax;
            /// <summary>
            /// With-tax selling price. The setter derives ItemSellingPrice through ReverseCalc at
            /// four places. When iie is true, the getter overwrites the backing field from
            /// ItemSellingPrice on every read.
            /// </summary>
            public double ItemSellingPriceWithTax
            {
                get
                {
                    if (iie)
                    {
                        _ItemSellingPriceWithTax = ZendeRixHelper.TaxCalc(ItemSellingPrice, Tax,true);
                    }
                    return _ItemSellingPriceWithTax;
                }

                set
                {
                    if (_ItemSellingPriceWithTax == value) return;
                    _ItemSellingPriceWithTax = value;
                    _ItemSellingPrice = Math.Round(ZendeRixHelper.ReverseCalc(value, Tax), 4);
                    ChengeSp();
                }
            }
            private double _ItemSellingPrice;
            /// <summary>
            /// Selling price before TaxCalc. The setter writes the backing field of
            /// ItemSellingPriceWithTax directly, rounded to four places, so the two setters do not
            /// call each other.
            /// </summary>
            public double ItemSellingPrice
            {
                get { return _ItemSellingPrice; }
                set
                {
                    if (_ItemSellingPrice == value) return;
                    _ItemSellingPrice = value;
                    _ItemSellingPriceWithTax = Math.Round(ZendeRixHelper.TaxCalc(value, Tax,true), 4);
                    ChengeSp();
                }
            }
            public bool ItemSellingPriceX { get { return (ItemSellingPrice == 0) ? false : true; } }
            /// <summary>
            /// Second line is rounded to the currency's decimal count, taken from
            /// PelbevanPref._runtime._CurrencyList.
            /// </summary>
            public string ItemSellingPrices => Math.Round(ItemSellingPrice, 4).ToString() + "\n" + Math.Round(ItemSellingPriceWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal).ToString();
            private double _ItemSellingPrice1;
            /// <summary>
            /// Extra selling price stored as entered. It has no link to the tax fields, and its
            /// setter only calls ChengeSp.
            /// </summary>
            public double ItemSellingPrice1
            {
                get { return _ItemSellingPrice1; }
                set
                {
                    if (_ItemSellingPrice1 == value) return;
                    _ItemSellingPrice1 = value;
                    ChengeSp();
                }
            }
            private double _ItemSellingPrice2;
            public double ItemSellingPrice2
            {
                get { return _ItemSellingPrice2; }
                set
                {
                    if (_ItemSellingPrice2 == value) return;
                    _ItemSellingPrice2 = value;
                    ChengeSp();
                }
            }
            /// <summary>
            /// Markup percent over the unit cost after the per-quantity discount. With BuyingPrice
            /// 80, no discount and a selling price of 100, the result is 25. The setter works the
            /// other way: 25 gives 80 + 80×25/100 = 100. Zero is ignored, so the reset in
            /// DisposeEntries leaves ItemSellingPrice unchanged.
            /// </summary>
            public double ItemSPProfit
            {
                get { return Math.Round((ItemSellingPrice - (BuyingPrice - itemDisountOneQty)) / (BuyingPrice - itemDisountOneQty) * 100, 4); }
                set
                {
                    if (value != 0)
                    {
                        ItemSellingPrice = Math.Round((BuyingPrice - itemDisountOneQty) + (((BuyingPrice - itemDisountOneQty) * value) / 100), 4);
                        ChengeSp();
                    }
                }
            }
            /// <summary>
            /// Margin per unit in currency. With the 80/100 example above, it is 20.
            /// </summary>
            public double ItemSPProfitP
            {
                get { return Math.Round(ItemSellingPrice - (BuyingPrice - itemDisountOneQty), 4); }
            }
            public string ItemSPProfitString => Math.Round(ItemSPProfit, 4).ToString() + "%\n" + Math.Round(ItemSPProfitP, 4).ToString();
            //discount
            private double _itemDiscount;
            /// <summary>
            /// Discount as an amount. The setter derives the percentage from the current
            /// TotalPrice: 10 off 200 gives 5. Each discount setter writes the other's backing
            /// field directly, so they do not loop.
            /// </summary>
            public double itemDiscount
            {
                get { return _itemDiscount; }
                set
                {
                    if (_itemDiscount == value) return;
                    _itemDiscount = value;
                    if (value == 0)
                    {
                        _itemDiscountP = 0;
                    }
                    else
                    {
                        _itemDiscountP = (_itemDiscount / TotalPrice) * 100;
                    }
                    ChengeDataCalc();
                    ChengeDiscA();
                }
            }
            /// <summary>
            /// Discount spread over Qty, not AQty. A discount of 10 with Qty 4 gives 2.5 per unit,
            /// and ItemSPProfit and cost subtract this figure.
            /// </summary>
            public double itemDisountOneQty => itemDiscount / Qty;
            private double _itemDiscountP;
            /// <summary>
            /// Discount as a percentage. The setter derives the amount from TotalPrice, rounded to
            /// four places: 5% of 200 gives 10.
            /// </summary>
            public double itemDiscountP
            {
                get { return _itemDiscountP; }
                set
                {
                    if (_itemDiscountP == value) return;
                    _itemDiscountP = value;
                    _itemDiscount = Math.Round(((TotalPrice / 100) * _itemDiscountP), 4);
                    ChengeDataCalc();
                    ChengeDiscP();
                }
            }
            public string itemDiscountString => Math.Round(itemDiscountP, 4).ToString() + "%\n" + Math.Round(itemDiscount, 4).ToString();


            /// <summary>
            /// Public backing field for MRP. ChengeSp writes it directly to raise MRP when the
            /// with-tax selling price exceeds it.
            /// </summary>
            public double _MRP;
            /// <summary>
            /// The setter raises no notification. MRP is announced only through ChengeSp.
            /// </summary>
            public double MRP
            {
                get => _MRP;
                set
                {
                    if (_MRP == value) return;
                    _MRP = value;
                }
            }
            private bool _prvstk;
            public bool prvstk
            {
                get => _prvstk;
                set
                {
                    if (_prvstk == value) return;
                    _prvstk = value;
                    OnPropertyChanged("prvstk");
                }
            }
            private double _OldMRP;
            /// <summary>
            /// Previous MRP kept for comparison. Like OldSp, its setter raises no notification;
            /// ChengeOld announces it.
            /// </summary>
            public double OldMRP
            {
                get { return _OldMRP; }
                set
                {
                    if (_OldMRP == value) return;
                    _OldMRP = value;
                }
            }
            private double _OldSp;
            public double OldSp
            {
                get { return _OldSp; }
                set
                {
                    if (_OldSp == value) return;
                    _OldSp = value;
                }
            }
            //Stiker
            private int _Sticker;
            public int Sticker
            {
                get => _Sticker;
                set
                {
                    if (_Sticker == value) return;
                    _Sticker = value;
                    OnPropertyChanged("Sticker");
                }
            }
            //Template
            public string Template
            {
                get => _Template;
                set
                {
                    if (_Template == value) return;
                    _Template = value;
                    OnPropertyChanged("Template");
                }
            }
            //Stock
            public double Stock
            {
                get { return _Stock; }
                set
                {
                    if (_Stock == value) return;
                    _Stock = value;
                    ChengeQtys();
                }
            }

            private double _qtyC;
            public double qtyC
            {
                get { return _qtyC; }
                set
                {
                    if (_qtyC == value) return;
                    _qtyC = value;
                    OnPropertyChanged("qtyC");
                }
            }
            //Actual Qty
            public double ActQty
            {
                get { return _ActQty; }
                set
                {
                    if (_ActQty == value) return;
                    _ActQty = value;
                    ChengeQtys();
                }
            }
            private bool _IsItemSelected = false;    
            /// <summary>
            /// Decides which unit list OnMainUoMStringChanged searches. OnItemSelected sets it true
            /// only after MainUoMString has been written.
            /// </summary>
            public bool IsItemSelected
            {
                get { return _IsItemSelected; }
                set
                {
                    if (_IsItemSelected == value) return;
                    _IsItemSelected = value;
                    OnPropertyChanged("IsItemSelected");
                }
            }
            private bool _IsNewItem = false;
            public bool IsNewItem
            {
                get { return _IsNewItem; }
                set
                {
                    if (_IsNewItem == value) return;
                    _IsNewItem = value;
                    OnPropertyChanged("IsNewItem");
                }
            }
            bool _IsQtyx;
            public bool IsQtyx
            {
                get { return _IsQtyx; }
                set
                {
                    if (_IsQtyx == value) return;
                    _IsQtyx = value;
                    OnPropertyChanged("IsQtyx");
                }
            }
            private ItemsMain _TempSelectedItem;
            /// <summary>
            /// Selecting an item resets the entry values through DisposeEntries, then stores
            /// ShallowCopy(true) of the catalogue item in _item, so edits do not touch the list
            /// entry, and finally copies its fields in. Null clears the selection flags and the
            /// search text. If that clearing leads back into Dispose, the equality check here ends
            /// the nested call.
            /// </summary>
            public ItemsMain TempSelectedItem
            {
                get
                {
                    return _TempSelectedItem;
                }

                set
                {
                    if (_TempSelectedItem == value) return;
                    _TempSelectedItem = value;
                    if (_TempSelectedItem == null)
                    {
                        IsNewItem = false;
                        IsItemSelected = false;
                        TotalPriceX = false;
                        IsQtyx = false;
                        NewItemname = "";
                        Itemuid="";
                    }
                    else
                    {
                        DisposeEntries();
                        _item = _TempSelectedItem.ShallowCopy(true);
                        OnItemSelected();
                    }
                    OnPropertyChanged("TempSelectedItem");
                }
            }

            //isopenSupplierLlist
            bool _isopenSupplierLlist;
            /// <summary>
            /// Opens the supplier suggestion list. SearchSupplier sets it from whether any supplier
            /// matched.
            /// </summary>
            public bool isopenSupplierLlist
            {
                get { return _isopenSupplierLlist; }
                set
                {
                    if (_isopenSupplierLlist == value) return;
                    _isopenSupplierLlist = value;
                    OnPropertyChanged("isopenSupplierLlist");
                }
            }

            #region dimen
            bool _showDimensions;
            /// <summary>
            /// Has no equality check. Setting false calls invModel.Dimen.Dispose every time, even
            /// when the flag was already false.
            /// </summary>
            public bool showDimensions
            {

                get { return _showDimensions; }
                set
                {
                    _showDimensions = value;
                    if (!_showDimensions)
                    {
                        invModel.Dimen.Dispose();
                    }
                    OnPropertyChanged("showDimensions");
                }
            }
            bool _showDimenSqr;
            /// <summary>
            /// Square-unit counterpart of showDimensions, with the same dispose-on-false behaviour.
            /// </summary>
            public bool showDimenSqr
            {

                get { return _showDimenSqr; }
                set
                {
                    _showDimenSqr = value;
                    if (!_showDimenSqr)
                    {
                        invModel.Dimen.Dispose();
                    }
                    OnPropertyChanged("showDimenSqr");
                }
            }
            #endregion
            #endregion
            #endregion
            [System.ComponentModel.DefaultValue(0)]
            public double TSellingPrice => Math.Round((ItemSellingPrice * Qty), 2);
            [System.ComponentModel.DefaultValue(0)]
            public double Bpricetotal => Math.Round((BuyingPriceDummy * Qty), 2);
            
            /// <summary>
            /// Loads the supplier list on first use, then returns early if the text is empty,
            /// leaving the previous SupplierList in place. Active suppliers whose name starts with
            /// the text come first, then those that contain it elsewhere, each group sorted by
            /// name. A search for "ram" thus ranks a name beginning "Ram" above one that merely
            /// contains "ram"; the comparison ignores case.
            /// </summary>
            public async Task SearchSupplier()
            {
                if (!SupplierModel._SupplierList.Supplier.Any())
                {
                    await SupplierModel._SupplierList.LoadSupplier();
                }

                if (string.IsNullOrEmpty(Supplier)) return;

                // Starts-with (sorted)
                var startsWith = SupplierModel._SupplierList.Supplier
                    .Where(x => x.IsActive && x.Supplier.ToLower().StartsWith(Supplier.ToLower()))
                    .OrderBy(y => y.Supplier).ToList();

                // Contains but not starts-with (sorted)
                var contains = SupplierModel._SupplierList.Supplier
                    .Where(x => x.IsActive &&
                                x.Supplier.ToLower().Contains(Supplier.ToLower()) &&
                                !x.Supplier.ToLower().StartsWith(Supplier.ToLower()))
                    .OrderBy(z => z.Supplier).ToList();

                SupplierList = startsWith.Concat(contains).ToList();

                // The popup opens only when at least one supplier matched.
                isopenSupplierLlist = (SupplierList == null || SupplierList.Count() == 0) ? false : true;
                OnPropertyChanged("SupplierList");
            }
            //search
            public void SearchItem()
            {
                // Empty text triggers the full parameterless reset, which also closes the popup.
                if (string.IsNullOrEmpty(NewItemname))
                {
                    Dispose();
                    return;
                }

                // Names starting with the text come first. They are followed by items that match
                // name, alias, article number, nick, part or description anywhere but whose name
                // does not start with it, each group sorted by name. listItems keeps the Concat
                // unevaluated over the two finished lists.
                var ListItemStartsWith = ItemsModel._itemList.ItemList.Where(x => x.Name.ToLower().StartsWith(NewItemname.ToLower())).OrderBy(y => y.Name).ToList();

                // Filter containing in Name, NameAli, ArticleNo, nick, Part or Description but NOT starting with
                var ListItemContains = ItemsModel._itemList.ItemList.Where(x =>
                    (x.Name.ToLower().Contains(NewItemname.ToLower()) ||
                     x.NameAli.ToLower().Contains(NewItemname.ToLower()) ||
                     x.moredetails.StockDetails.ArticleNo.ToLower().Contains(NewItemname.ToLower()) ||
                     x.moredetails.StockDetails.nick.ToLower().Contains(NewItemname.ToLower()) ||
                     x.moredetails.StockDetails.Part.ToLower().Contains(NewItemname.ToLower()) ||
                     x.Description.ToLower().Contains(NewItemname.ToLower())) && !x.Name.ToLower().StartsWith(NewItemname.ToLower())
                ).OrderBy(y => y.Name).ToList();

                // Concatenate
                listItems = ListItemStartsWith.Concat(ListItemContains);

                // The popup opens only when some item matched. The Count call walks the combined
                // sequence once.
                ItemSearchpopup = (listItems == null || listItems.Count() == 0) ? false : true;
                OnPropertyChanged("listItems");
            }
            /// <summary>
            /// SearchItems is held false while the fields are copied, so the Itemuid, NewItemname,
            /// Supplier, BuyingPriceDummy and Qty setters start no searches. It is set back to true
            /// afterwards. Tax is set before ItemSellingPrice, so the with-tax selling price is
            /// derived at the item's VAT rate.
            /// </summary>
            private void OnItemSelected()
            {
                IsNewItem = false;
                IsQtyx = false;
                SearchItems = false;
                TotalPriceX = false;

                Itemname = NewItemname = _item.Name;
                // The item code is preferred as the visible code, with uidx used when the item has
                // no code.
                Itemuid = !string.IsNullOrEmpty(_item.code)?_item.code:_item.uidx;
                uid = _item.uidx;
                Supplier = _item.Supplier;
                // Setting MainUoMString picks the unit object at once. Since IsItemSelected is
                // made true only further down, the list searched depends on its value before this
                // selection.
                moredetails.UomString=MainUoMString = _item.Quantityin;
                BuyingPriceDummy = _item.BuyingPrice;

                Tax = _item.VAT;
                ItemSellingPrice = _item.SellingPrice;
                Alias = _item.NameAli;
           

                ItemSearchpopup = false;

                IsItemSelected = true;
                SearchItems = true;
                TotalPriceX = true;
                IsNewItem = true;
                IsQtyx = false;

                // Must run after the copy above, because it reads _item's variant details and may
                // overwrite MRP.
                ApplySelectedItemVariantDetails();

                OnPropertyChanged("_item");
                OnPropertyChanged("IsNewItem");
                OnPropertyChanged("IsItemSelected");
                OnPropertyChanged("IsQtyx");
                OnPropertyChanged("TotalPriceX");
                ChengeMainDetails();
            }
            //CheckSUPP Complet or not
            private bool _SingleSup;
            public bool SingleSup
            {
                get { return _SingleSup; }
                set
                {
                    if (_SingleSup == value) return;
                    _SingleSup = value;
                    OnPropertyChanged("SingleSup");
                }
            }
        
            
            /// <summary>
            /// A variant item copies its index, name, type, code flags and MRP into invModel. The
            /// name is trimmed and loses any trailing colons, so " Size:: " becomes "Size". A
            /// non-variant item clears the variant fields but leaves MRP as it was.
            /// </summary>
            private void ApplySelectedItemVariantDetails()
            {
                if (_item?.moredetails.isVariant == true &&
                    _item.moredetails.Variant != null)
                {
                    invModel.VIdx = _item.moredetails.Variant.VIdx;
                    invModel.HasVariant = true;
                    invModel.VName = _item.moredetails.Variant.VName?.Trim().TrimEnd(':').Trim() ?? "";
                    invModel.VType = _item.moredetails.Variant.VType;
                    invModel.SingleCode = _item.moredetails.Variant.SingleCode;
                    invModel.MultiCode = _item.moredetails.Variant.MultiCode;
                    invModel.VCode = _item.code;
                    MRP = _item.MRP;
                }
                else
                {
                    invModel.VIdx = 0;
                    invModel.HasVariant = false;
                    invModel.VName = "";
                    invModel.VType = "";
                    invModel.VCode = "";
                    invModel.SingleCode = false;
                    invModel.MultiCode = false;
                }

                OnPropertyChanged(nameof(VariantDisplayName));
            }

                        
            /// <summary>
            /// Unit code of the chosen item. Each change is resolved to a unit object through
            /// OnMainUoMStringChanged.
            /// </summary>
            public string MainUoMString
            {
                get => _MainUoMString;
                set
                {
                    if (_MainUoMString == value) return;
                    _MainUoMString = value;
                    OnMainUoMStringChanged();
                }
            }

            /// <summary>
            /// With an item selected, the first UoMList entry whose ToUQC equals the code is used.
            /// Otherwise the first AvailableUoMList entry whose UQCCode matches supplies its UoM.
            /// If there is no match, UnitOfMain becomes null; if the list is empty, it is left
            /// unchanged.
            /// </summary>
            public void OnMainUoMStringChanged()
            {
                OnPropertyChanged(nameof(MainUoMString));
                if (IsItemSelected && _item.UoMList.Any())
                    invModel.UnitOfMain = _item.UoMList.Where(x => x.ToUQC == MainUoMString).Any() == true ? _item.UoMList.Where(x => x.ToUQC == MainUoMString).First() : null;
                else if (!IsItemSelected && _item.AvailableUoMList.Any())
                    invModel.UnitOfMain = _item.AvailableUoMList.Where(x => x.UQCCode == MainUoMString).Any() == true ? _item.AvailableUoMList.Where(x => x.UQCCode == MainUoMString).First().UoM : null;
            }


                        private string _updatedQtyString = "";

            private string _uid = "";

            private string _barcodeD = "";

            private string _Itemuid = "";

            private string _Itemname = "";

            private string _NewItemname = "";


            /// <summary>
            /// Starts true, so typing into the name and code boxes searches immediately on a new
            /// row.
            /// </summary>
            private bool _searchitem = true;


            public bool ItemSearchpopup
            {
                get => _itemSearchpopup;
                set
                {
                    if (_itemSearchpopup == value) return;
                    _itemSearchpopup = value;
                    OnPropertyChanged(nameof(ItemSearchpopup));
                }
            }


            /// <summary>
            /// Result of SearchItem. The setter raises no notification; SearchItem announces
            /// listItems itself.
            /// </summary>
            public IEnumerable<ItemsMain> listItems { get; set; }

            public IEnumerable<SupplierModel.Supplier_model> SupplierList { get; set; }

            /// <summary>
            /// A single-unit bundle shows the unit prices, and any other bundle shows the
            /// pack-based pair.
            /// </summary>
            public string BuyingPricesX
            {
                get
                {
                    if (bundle == 1)
                    {
                        return BuyingPrices;
                    }
                    else
                    {
                        return BuyingPricesCtn;
                    }
                }
            }

            /// <summary>
            /// Line cost before discount. For CFT the unit price is multiplied by
            /// invModel.Dimen.CftCalc, for SQF by Dimen.Sqf, otherwise by nothing extra; then by
            /// Qty and bundle. Free units are not charged. With a unit price of 10, Qty 3 and
            /// bundle 12, the result is 360.
            /// </summary>
            public double TotalPrice
            {
                get
                {
                    if (Quantityin.ToLower() == "cft")
                    {

                        return BuyingPriceCtn * invModel.Dimen.CftCalc * Qty * bundle;
                    }
                    else if (Quantityin.ToLower() == "sqf")
                    {

                        return BuyingPriceCtn * invModel.Dimen.Sqf * Qty * bundle;
                    }
                    else
                    {

                        return BuyingPriceCtn * Qty * bundle;
                    }
                }
            }

            public bool TotalPriceX
            {
                get => _totakPriceX;
                set
                {
                    if (_totakPriceX == value) return;
                    _totakPriceX = value;
                    OnPropertyChanged(nameof(TotalPriceX));
                }
            }


            /// <summary>
            /// Discount amount recomputed from the percentage at read time. Both discount setters
            /// also keep itemDiscount at this value.
            /// </summary>
            public double TotalPDAmd => TotalPrice * itemDiscountP / 100;

            /// <summary>
            /// TotalPrice minus itemDiscount. With ie true, the difference is also passed through
            /// TaxCalc and rounded to the currency's decimal count; otherwise it is rounded to four
            /// places. For example, 360 − 18 = 342.
            /// </summary>
            public double TotalPricewithDiscount
            {
                get
                {
                    if (ie)
                    {
                        return Math.Round(ZendeRixHelper.TaxCalc((TotalPrice - itemDiscount), Tax, true), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                    }
                    else
                    {
                        return Math.Round((TotalPrice - itemDiscount), 4);
                    }
                }
            }

            /// <summary>
            /// Tax on the discounted line total: 342 at 5% gives 17.1.
            /// </summary>
            public double Taxamd => Math.Round(TotalPricewithDiscount * Tax / 100, 4);

            /// <summary>
            /// Discounted total plus tax, rounded to currency decimals. Continuing the example, 342
            /// + 17.1 = 359.1.
            /// </summary>
            public double TotalPricewithTax => Math.Round((TotalPricewithDiscount + Taxamd), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            /// <summary>
            /// Stored figure only. Nothing in this class computes it; DisposeEntries resets it to
            /// 0.
            /// </summary>
            public double TotalPriceWTax { get; set; } = 0;

            public string Taxs => Math.Round(Tax, 4) + "%\n" + Math.Round(Taxamd, 4);

            public string TotalPrices => Math.Round(TotalPricewithDiscount, 4) + "\n" + Math.Round(TotalPricewithTax, 4);

            /// <summary>
            /// Rebuilds _Itemnames on every read: the name on the first line, then the alias and
            /// any non-empty article number, colour, company, brand, category and size. Category is
            /// labelled "Dept".
            /// </summary>
            public string Itemnames
            {
                get
                {
                    _Itemnames = Itemname + "\n";
                    if (!string.IsNullOrEmpty(Alias))
                    {
                        _Itemnames += Alias;
                    }
                    if (!string.IsNullOrEmpty(moredetails.StockDetails.ArticleNo))
                    {
                        _Itemnames += " ArticleNo: " + moredetails.StockDetails.ArticleNo;
                    }
                    if (!string.IsNullOrEmpty(moredetails.StockDetails.Colour))
                    {
                        _Itemnames += " Colour: " + moredetails.StockDetails.Colour;
                    }
                    if (!string.IsNullOrEmpty(company))
                    {
                        _Itemnames += " Company: " + company;
                    }
                    if (!string.IsNullOrEmpty(brand))
                    {
                        _Itemnames += " Brand: " + brand;
                    }
                    if (!string.IsNullOrEmpty(Category))
                    {
                        _Itemnames += " Dept: " + Category;
                    }

                    

                    if (!string.IsNullOrEmpty(Size))
                    {
                        _Itemnames += " Size: " + Size;
                    }
                    return _Itemnames;
                }
            }

            public string Notes { get; set; } = "";

            /// <summary>
            /// Setting 0 replaces the cost with BuyingPriceDummy minus the per-Qty discount: 20 −
            /// 10/4 = 17.5. The equality check runs first, so this fill happens only when the cost
            /// changes from a non-zero value to zero.
            /// </summary>
            public double cost
            {
                get => _cost;
                set
                {
                    if (_cost == value) return;
                    _cost = value;
                    if (_cost == 0)
                    {
                        _cost = Math.Round(BuyingPriceDummy - itemDiscount / Qty, 4);
                        OnPropertyChanged(nameof(cost));
                    }
                }
            }

            public bool tempadded { get; set; }

            /// <summary>
            /// With-tax selling value of all received units, free ones included, minus what the
            /// line costs with tax.
            /// </summary>
            public double Profit => ItemSellingPriceWithTax * AQty - TotalPricewithTax;


            private bool _isActiveItem = true;


            public bool IsActiveItem
            {
                get => _isActiveItem;
                set
                {
                    if (_isActiveItem == value) return;
                    _isActiveItem = value;
                    OnPropertyChanged(nameof(IsActiveItem));
                }
            }


            /// <summary>
            /// The setter also announces VariantDisplayName, because that text is read from this
            /// object.
            /// </summary>
            public InvetoryModel.inventoryMoreModel invModel
            {
                get => _invModel ?? (_invModel = new InvetoryModel.inventoryMoreModel());
                set
                {
                    if (_invModel == value) return;
                    _invModel = value;
                    OnPropertyChanged(nameof(invModel));
                    OnPropertyChanged(nameof(VariantDisplayName));
                }
            }


            [JsonIgnore]
            public string VariantDisplayName
            {
                get
                {
                    if (invModel == null)
                        return string.Empty;

                    if (!string.IsNullOrWhiteSpace(invModel.VName))
                    {
                        if (!string.IsNullOrWhiteSpace(invModel.VType))
                            return $"{invModel.VType} : {invModel.VName}";

                        return invModel.VName;
                    }

                    if (invModel.HasVariant || invModel.VIdx != 0)
                        return $"#{invModel.VIdx}";

                    return string.Empty;
                }
            }


            /// <summary>
            /// Created on first read, so Dispose and ShallowCopy can call methods on it directly.
            /// </summary>
            public CodeAdvModel _CodeAdvModel
            {
                get => _CodeAdvModels ?? (_CodeAdvModels = new CodeAdvModel());
                set
                {
                    if (_CodeAdvModels == value) return;
                    _CodeAdvModels = value;
                    OnPropertyChanged(nameof(_CodeAdvModel));
                }
            }


            private string _Itemnames = "";

            public DateTime Date { get; set; } = DateTime.Now;

            public string invid { get; set; } = "";

            public string InvNo { get; set; } = "";


            /// <summary>
            /// Created on first read. SupplierId writes suppId into it, and Itemnames reads
            /// StockDetails from it.
            /// </summary>
            public ItemsModel.more_details moredetails
            {
                get => _moredetails ?? (_moredetails = new ItemsModel.more_details());
                set
                {
                    if (_moredetails == value) return;
                    _moredetails = value;
                    OnPropertyChanged(nameof(moredetails));
                }
            }


            /// <summary>
            /// Working copy of the selected catalogue item, created empty on first read.
            /// OnItemSelected and OnMainUoMStringChanged read it.
            /// </summary>
            public ItemsMain _item
            {
                get => _items ?? (_items = new ItemsMain());
                set
                {
                    if (_items == value) return;
                    _items = value;
                    OnPropertyChanged(nameof(_item));
                }
            }


            /// <summary>
            /// MemberwiseClone copies every field, including the PropertyChanged subscriber list
            /// and the _item and TempSelectedItem references. The three nested objects are then
            /// replaced with copies, so edits to their values in the copy do not change this row.
            /// </summary>
            public InvetoryItem ShallowCopy()
            {
                InvetoryItem shallowCopy = (InvetoryItem)MemberwiseClone();

                shallowCopy._CodeAdvModel = _CodeAdvModel.ShallowCopy();
                shallowCopy.moredetails = moredetails.DeepCopy(true);
                shallowCopy.invModel = invModel.ShallowCopy();

                return shallowCopy;
            }

            /// <summary>
            /// Resets the per-entry numbers while leaving the text fields alone. Both dates are set
            /// to today, Qty goes through its setter so Dimen and the bundle flag follow, and the
            /// percentage is zeroed before the amount so neither setter derives a value from the
            /// other's stale figure.
            /// </summary>
            private void DisposeEntries()
            {
                _item?.Dispose();
                invModel?.Dispose();
                mfg = DateTime.Today;
                exp = DateTime.Today;
                Qty = 1;
                Free = 0;
                BuyingPriceDummy = 0;
                itemDiscountP = 0;
                itemDiscount = 0;
                TotalPriceWTax = 0;
                ItemSellingPrice = 0;
                ie = false;
                iie = false;
                ItemSPProfit = 0;
                Notes = "";
                Ref = "";
                MRP = 0;
                ChengeQtys();
                ChengeIe();
                ChengeItem();
                ChengeSp();
                ChengeItem();
            }

            /// <summary>
            /// Announces only the supplier-related values and tempadded. Name, alias and text
            /// setters call this after their own notification.
            /// </summary>
            public void ChengeMainDetails()
            {
                OnPropertyChanged(nameof(tempadded));
                OnPropertyChanged(nameof(SupplierId));
                OnPropertyChanged(nameof(Supplier));
            }

            /// <summary>
            /// Qty becomes the counted minus the recorded quantity. With ActQty 15 and Stock 12,
            /// Qty becomes 3. A negative result is kept as it is.
            /// </summary>
            public void calcActualQty()
            {
                var actQty = ActQty;
                Qty = actQty - this.Stock;
                OnPropertyChanged(nameof(Qty));
            }

            /// <summary>
            /// Inverse of calcActualQty: Stock − Qty × −1 equals Stock + Qty. With Stock 12 and Qty
            /// 3, ActQty becomes 15.
            /// </summary>
            public void calcQty()
            {
                var qty = Qty;
                ActQty = this.Stock - qty * -1;
                OnPropertyChanged(nameof(ActQty));
            }

            //PropertyChanged
            //Inventory Checkboxes
            public void ChengeIe()
            {
                // Re-announces the tax- and purchase-price-dependent values, then the three line
                // totals through ChengeDataCalc.
                OnPropertyChanged(nameof(ie));
                OnPropertyChanged(nameof(Tax));
                OnPropertyChanged(nameof(Taxamd));
                OnPropertyChanged(nameof(Quantityin));
                OnPropertyChanged(nameof(BuyingPriceDummy));
                OnPropertyChanged(nameof(BuyingPriceExTxt));
                OnPropertyChanged(nameof(BuyingPrice));
                OnPropertyChanged(nameof(TotalPriceX));
                OnPropertyChanged(nameof(BuyingPriceEx));
                OnPropertyChanged(nameof(BuyingPriceCtn));
                OnPropertyChanged(nameof(BuyingPriceExCtn));
                OnPropertyChanged(nameof(ItemSellingPriceCtnTax));
                OnPropertyChanged(nameof(BPriceDummy));
                OnPropertyChanged(nameof(Bpricetotal));
                ChengeDataCalc();
            }

            //Quantitys
            public void ChengeQtys()
            {
                // Re-announces the quantity-dependent values. Stock and ActQty are included
                // because their setters call this method.
                OnPropertyChanged(nameof(Qty));
                OnPropertyChanged(nameof(AQty));
                OnPropertyChanged(nameof(AQtyX));
                OnPropertyChanged(nameof(IsBundle));
                OnPropertyChanged(nameof(bundle));
                OnPropertyChanged(nameof(CtnQty));
                OnPropertyChanged(nameof(ActQty));
                OnPropertyChanged(nameof(Stock));
                OnPropertyChanged(nameof(Bpricetotal));
                OnPropertyChanged(nameof(TSellingPrice));
                ChengeDataCalc();
            }

            //Selling PriceValue Changes
            public void ChengeSp()
            {

                // MRP is only ever raised here, never lowered. With MRP 100 and a with-tax selling
                // price of 105, MRP becomes 105.
                if (ItemSellingPriceWithTax > _MRP)
                {
                    _MRP = ItemSellingPriceWithTax;

                }
                OnPropertyChanged(nameof(iie));
                OnPropertyChanged(nameof(ie));
                OnPropertyChanged(nameof(Tax));
                OnPropertyChanged(nameof(ItemSellingPriceWithTax));
                OnPropertyChanged(nameof(ItemSellingPrice));
                OnPropertyChanged(nameof(ItemSellingPrice1));
                OnPropertyChanged(nameof(ItemSellingPrice2));
                OnPropertyChanged(nameof(MRP));
                OnPropertyChanged(nameof(ItemSPProfit));
                OnPropertyChanged(nameof(TSellingPrice));
            }


            /// <summary>
            /// Announces the previous-price fields, whose setters raise nothing themselves.
            /// </summary>
            public void ChengeOld()
            {
                OnPropertyChanged(nameof(OldSp));
                OnPropertyChanged(nameof(OldMRP));
                OnPropertyChanged(nameof(OldSize));
                OnPropertyChanged(nameof(OldSupply));
            }

            public void ChengeItem()
            {
                OnPropertyChanged(nameof(uid));
                OnPropertyChanged(nameof(uidX));
                OnPropertyChanged(nameof(barcode));
                OnPropertyChanged(nameof(_Itemname));
                OnPropertyChanged(nameof(Itemname));
                OnPropertyChanged(nameof(ItemnameX));
            }

            /// <summary>
            /// Only these three totals. Taxamd and the purchase prices are announced through
            /// ChengeIe.
            /// </summary>
            public void ChengeDataCalc()
            {
                OnPropertyChanged(nameof(TotalPrice));
                OnPropertyChanged(nameof(TotalPricewithDiscount));
                OnPropertyChanged(nameof(TotalPricewithTax));
            }

            public void ChengeDiscP()
            {
                OnPropertyChanged(nameof(itemDiscount));
            }

            public void ChengeDiscA()
            {
                OnPropertyChanged(nameof(itemDiscountP));
            }

            /// <summary>
            /// Announces every group of derived values, for use after many fields change at once.
            /// </summary>
            public void ChengeAll()
            {
                ChengeMainDetails();
                ChengeIe();
                ChengeQtys();
                ChengeSp();
                ChengeOld();
                ChengeItem();
                ChengeDataCalc();
            }

            /// <summary>
            /// Full reset for a new entry. Clearing the selection first sets the search flags back.
            /// Because NewItemname and Itemuid can call back into this method when cleared while
            /// SearchItems is true, it can run nested inside itself, and each setter's equality
            /// check ends the nesting. The closing DisposeEntries sets mfg and exp to today,
            /// overriding the nulls set above.
            /// </summary>
            public void Dispose()
            {
                TempSelectedItem = null;
                Itemname = "";
                ItemSearchpopup = false;
                uid = "";
                exp = null;
                Ref = "";
                NewItemname = "";
                IsActiveItem = true;
                Itemuid = "";
                IsBundle = false;
                mfg = null;
                tempadded = false;
                CodeAdv = "";
                barcodeD = "";
                HSN = "";
                Notes = "";
                NU = "";
                ActQty = 0;
                qtyC = 0;
                id = "";
                SlNo = 0;
                Quantityin = "";
                Category = "";
                Location = "";
                Description = "";
                SearchItems = true;
                prvstk = false;
                ReorderLevel = "";
                Supplier = "";
                Alias = "";
                main = "";
                sub = "";
                company = "";
                brand = "";
                Ref = "";
                ItemSellingPriceCtn = 0;
                ItemSellingPrice = 0;
                ItemSellingPriceWithTax = 0;
                ItemSellingPrice1 = 0;
                ItemSellingPrice1 = 0;
                ItemSellingPrice2 = 0;
                Tax = 0;
                Free = 0;
                // Stock and ActQty get different values here: Stock becomes 1, while ActQty above
                // became 0.
                Stock = 1;
                itemDiscountP = 0;
                Date = DateTime.Now;
                itemDiscount = 0;
                // Bundle is reset before Qty, so the Qty notifications already see a bundle of 1.
                bundle = 1;
                Qty = 1;
                iie = false;
                _isSale = 0;
                MRP = 0;
                Sticker = 0;
                BuyingPriceDummy = 0;
                OldSp = 0;
                OldMRP = 0;
                OldSize = "";
                SupplierId = "";
                Supplier = "";
                OldSupply = "";
                Size = "";
                Notes = "";
                ChengeAll();
                moredetails?.Dispose();
                invModel?.Dispose();
                _CodeAdvModel?.Dispose();
                DisposeEntries();

            }

            /// <summary>
            /// Lighter reset. Any non-empty skip keeps Itemname and barcodeD. Stock, ActQty, Notes,
            /// Ref, Supplier, SupplierId and invModel are left untouched, and DisposeEntries is not
            /// run. A call with no argument binds to the parameterless overload, so this one runs
            /// only when a string is passed.
            /// </summary>
            public void Dispose(string skip = "")
            {
                if (skip == "")
                {
                    Itemname = "";
                    barcodeD = "";
                }
                TempSelectedItem = null;
                uid = "";
                exp = null;
                NewItemname = "";
                Itemuid = "";
                mfg = null;
                tempadded = false;
                CodeAdv = "";
                HSN = "";
                SearchItems = true;
                NU = "";
                id = "";
                SlNo = 0;
                Quantityin = "";
                Category = "";
                Location = "";
                Description = "";
                ReorderLevel = "";
                Alias = "";
                main = "";
                sub = "";
                company = "";
                brand = "";
                ItemSellingPriceCtn = 0;
                ItemSellingPrice = 0;
                ItemSellingPriceWithTax = 0;
                ItemSellingPrice1 = 0;
                ItemSellingPrice1 = 0;
                ItemSellingPrice2 = 0;
                Tax = 0;
                Free = 0;
                itemDiscountP = 0;
                itemDiscount = 0;
                bundle = 1;
                Qty = 1;
                MRP = 0;
                Sticker = 0;
                BuyingPriceDummy = 0;
                OldSp = 0;
                OldMRP = 0;
                OldSize = "";
                OldSupply = "";
                Size = "";
                ChengeAll();
                moredetails?.Dispose();
                _CodeAdvModel?.Dispose();

            }


            public string id { get; set; } = "";

            /// <summary>
            /// Defaults to "NOS", so TotalPrice takes the plain-unit branch on a new row. Dispose
            /// sets it to "" instead.
            /// </summary>
            private string _Quantityin = "NOS";

            public string Category { get; set; } = "";

            private string _Location = "";

            public string Description { get; set; } = "";


            public string ReorderLevel { get; set; } = "";

            public string Alias { get; set; } = "";

            public string main { get; set; } = "";

            public string sub { get; set; } = "";

            public string CodeAdv { get; set; } = "";

            private string _company = "";

            private string _brand = "";

            private string _Size = "";

            private string _Ref = "";

            public string OldSize { get; set; } = "";

            public string OldSupply { get; set; } = "";

            public string HSN { get; set; } = "";

            private double _Qty = 1;

            private string _qtyString = "1";

            /// <summary>
            /// Public backing field of bundle. It starts at 1, so the divisions by bundle work
            /// before the setter has ever run.
            /// </summary>
            public double _bundle = 1;


            private string _SupplierId = "";

            private string _Supplier = "";

            private string _Template = "";

            /// <summary>
            /// Starts at 1, the same value Dispose restores.
            /// </summary>
            private double _Stock = 1;

            /// <summary>
            /// Starts at 1, whereas Dispose sets ActQty to 0.
            /// </summary>
            private double _ActQty = 1;


            /// <summary>
            /// Starts as "NOS", matching the default unit in _Quantityin.
            /// </summary>
            private string _MainUoMString = "NOS";

            /// <summary>
            /// Starts as "New". Both Dispose overloads clear it to "".
            /// </summary>
            public string NU { get; set; } = "New";

            public string Tior { get; set; } = "";

            public string Stocktxt { get; set; } = "";

            public string ttdis { get; set; } = "";
}
    }
}
