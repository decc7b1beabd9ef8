/*
 * Partial-class members of an inventory entry model: a line item (InvetoryItem), a read-only
 * report row and a list (InvetoryList) that adds up its rows. A line item holds quantities, buying
 * and selling prices, discount, tax, unit and variant details. Its totals are computed properties
 * chained from TotalPrice through discount and tax. Those computed values raise no change events
 * of their own, so callers invoke the grouped Chenge* methods, or ChengeAll, to notify bindings
 * after inputs change. The two Dispose overloads reset a row for reuse. The list derives quantity
 * and money totals, conversion status and display numbers from its rows, and can fetch the next
 * requisition number from MySQL.
 */
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.ComponentModel;

using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class InvetoryModel 
    {
        public partial class InvetoryItem : IDisposable, INotifyPropertyChanged
        {
            #region Variant helpers

            /// <summary>
            /// Copies the selected item's variant data into invModel, or clears the variant fields
            /// when the item has none. VName is trimmed and trailing colons are removed, so "
            /// Colour: " becomes "Colour". MRP is copied only in the variant branch; the else
            /// branch leaves it unchanged. VariantDisplayName is notified at the end because it is
            /// built from these fields.
            /// </summary>
            private void ApplySelectedItemVariantDetails()
            {
                // _item is created lazily by its getter, so the real test here is whether
                // moredetails marks it as a variant and holds Variant data.
                if (_item?.moredetails.isVariant == true &&
                    _item.moredetails.Variant != null)
                {
                    invModel.VIdx = _item.moredetails.Variant.VIdx;
                    invModel.HasVariant = true;
                    // A null VName is stored as an empty string, so VariantDisplayName can test
                    // the value without a null check.
                    invModel.VName = _item.moredetails.Variant.VName?.Trim().TrimEnd(':').Trim() ?? "";
                    invModel.VType = _item.moredetails.Variant.VType;
                    invModel.SingleCode = _item.moredetails.Variant.SingleCode;
                    invModel.MultiCode = _item.moredetails.Variant.MultiCode;
                    // The variant code is the selected item's own code, not a field of the Variant
                    // object.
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
            #endregion
            #region Unit Of Measure Selection

            public string MainUoMString
            {
                get => _MainUoMString;
                set
                {
                    // The early return skips the unit lookup when the same unit string is assigned
                    // again.
                    if (_MainUoMString == value) return;
                    _MainUoMString = value;
                    OnMainUoMStringChanged();
                }
            }
            /// <summary>
            /// Resolves UnitOfMain from MainUoMString. When an item is selected, it searches
            /// _item.UoMList by ToUQC and stores the matched entry. Otherwise it searches
            /// AvailableUoMList by UQCCode and stores that entry's UoM. A non-matching string sets
            /// UnitOfMain to null. An empty list leaves UnitOfMain unchanged.
            /// </summary>
            public void OnMainUoMStringChanged()
            {
                OnPropertyChanged(nameof(MainUoMString));
                if (IsItemSelected && _item.UoMList.Any())
                    invModel.UnitOfMain = _item.UoMList.Where(x => x.ToUQC == MainUoMString).Any() == true ? _item.UoMList.Where(x => x.ToUQC == MainUoMString).First() : null;
                else if (!IsItemSelected && _item.AvailableUoMList.Any())
                    invModel.UnitOfMain = _item.AvailableUoMList.Where(x => x.UQCCode == MainUoMString).Any() == true ? _item.AvailableUoMList.Where(x => x.UQCCode == MainUoMString).First().UoM : null;
            }

            #endregion
            private string _updatedQtyString = "";
            private string _uid = "";
            private string _barcodeD = "";
            private string _Itemuid = "";
            private string _Itemname = "";
            private string _NewItemname = "";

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

            public IEnumerable<ItemsMain> listItems { get; set; }
            public IEnumerable<SupplierModel.Supplier_model> SupplierList { get; set; }
            /// <summary>
            /// With bundle equal to 1 the single-unit price text is shown; any other bundle value
            /// shows the carton price text.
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
            /// Line value before discount and tax. Quantityin is compared case-insensitively. For
            /// "cft" the carton price is also multiplied by invModel.Dimen.CftCalc, and for "sqf"
            /// by invModel.Dimen.Sqf. Example: BuyingPriceCtn 5, Sqf 2, Qty 3, bundle 1 gives
            /// 5*2*3*1 = 30. Any other unit gives BuyingPriceCtn*Qty*bundle.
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
            /// Discount as a percentage of TotalPrice: 200 at 10 percent gives 20.
            /// TotalPricewithDiscount does not use this value; it subtracts the itemDiscount
            /// amount.
            /// </summary>
            public double TotalPDAmd => TotalPrice * itemDiscountP / 100;
            /// <summary>
            /// When ie is set, the discounted amount goes through ZendeRixHelper.TaxCalc with the
            /// tax rate and is rounded to the currency's decimals. Otherwise it is the plain
            /// TotalPrice minus itemDiscount, rounded to 4 places.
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
            /// Tax on the discounted amount: 100 at 5 percent gives 5.0000. TotalPricewithTax then
            /// gives 105, rounded to the currency's decimal places.
            /// </summary>
            public double Taxamd => Math.Round(TotalPricewithDiscount * Tax / 100, 4);
            public double TotalPricewithTax => Math.Round((TotalPricewithDiscount + Taxamd), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            public double TotalPriceWTax { get; set; } = 0;
            /// <summary>
            /// Two-line text for display: the rate with a percent sign on the first line, the tax
            /// amount on the second.
            /// </summary>
            public string Taxs => Math.Round(Tax, 4) + "%\n" + Math.Round(Taxamd, 4);
            public string TotalPrices => Math.Round(TotalPricewithDiscount, 4) + "\n" + Math.Round(TotalPricewithTax, 4);
            /// <summary>
            /// Rebuilt on every read into _Itemnames. The name comes first, then a line break, then
            /// the alias and labelled details that are present, each label starting with a space.
            /// Example: Itemname "Pen", no alias, brand "X" gives "Pen\n Brand: X".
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
            /// Assigning 0 makes the setter derive a unit cost as BuyingPriceDummy minus
            /// itemDiscount divided by Qty. Division binds first, so 10, 4 and 2 give 10 - 2 = 8. A
            /// change event is raised only in that zero case; other values are stored silently.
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
            /// Expected margin: selling price with tax times AQty, minus the line total with tax.
            /// Example: 12 * 10 - 105 = 15.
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
            /// Created on first read, so this getter never returns null. Replacing it also notifies
            /// VariantDisplayName, which reads from it.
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
            /// Like invModel, moredetails and _item below, this is created on first read, so
            /// null-conditional calls on it elsewhere always find an object.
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
            /// MemberwiseClone copies every field, so reference members are shared at first. The
            /// three nested models are then replaced with copies, so editing them on the clone does
            /// not touch the original. _item and any other reference members stay shared between
            /// both instances.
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
            /// Disposes the selected item and invModel and resets entry values: dates to today,
            /// quantity to 1, and prices, discounts and flags to zero or false. The Chenge* calls
            /// run afterwards so bindings read the reset values.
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
            public void ChengeMainDetails()
            {
                OnPropertyChanged(nameof(tempadded));
                OnPropertyChanged(nameof(SupplierId));
                OnPropertyChanged(nameof(Supplier));
            }
            /// <summary>
            /// Inverse of calcQty: quantity is the counted actual quantity minus stock. ActQty 13
            /// with Stock 10 gives Qty 3.
            /// </summary>
            public void calcActualQty()
            {
                var actQty = ActQty;
                Qty = actQty - this.Stock;
                OnPropertyChanged(nameof(Qty));
            }
            /// <summary>
            /// Subtracting qty * -1 adds the quantity to stock, so Stock 10 and Qty 3 give ActQty
            /// 13.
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
            /// Notifies the previous selling price, MRP, size and supplier values.
            /// </summary>
            public void ChengeOld()
            {
                OnPropertyChanged(nameof(OldSp));
                OnPropertyChanged(nameof(OldMRP));
                OnPropertyChanged(nameof(OldSize));
                OnPropertyChanged(nameof(OldSupply));
            }
            /// <summary>
            /// Notifies the identity and name properties, including the backing name _Itemname.
            /// </summary>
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
            /// Notifies the three chained totals. Taxamd and the text properties built from them
            /// are not included here.
            /// </summary>
            public void ChengeDataCalc()
            {
                OnPropertyChanged(nameof(TotalPrice));
                OnPropertyChanged(nameof(TotalPricewithDiscount));
                OnPropertyChanged(nameof(TotalPricewithTax));
            }
            /// <summary>
            /// Raises only the itemDiscount amount. ChengeDiscA below raises only the percentage.
            /// </summary>
            public void ChengeDiscP()
            {
                OnPropertyChanged(nameof(itemDiscount));
            }
            public void ChengeDiscA()
            {
                OnPropertyChanged(nameof(itemDiscountP));
            }
            /// <summary>
            /// Runs every notification group in turn. ChengeDataCalc runs several times because
            /// ChengeIe and ChengeQtys also call it.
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
            /// Full reset of the row. Unlike Dispose(skip), it also clears the supplier, stock,
            /// date, notes, reference and popup state, and it disposes the nested models.
            /// DisposeEntries runs last, so its values win: mfg and exp end at today rather than
            /// null. C# picks this parameterless overload for a plain Dispose() call.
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
                Stock = 1;
                itemDiscountP = 0;
                Date = DateTime.Now;
                itemDiscount = 0;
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
                // Notifications run before the nested models are disposed, so bindings see the
                // reset scalar values first.
                ChengeAll();
                moredetails?.Dispose();
                invModel?.Dispose();
                _CodeAdvModel?.Dispose();
                DisposeEntries();

            }
            /// <summary>
            /// Partial reset. It is reached only when a string argument is passed, because a plain
            /// Dispose() binds to the parameterless overload. An empty string also clears Itemname
            /// and barcodeD, while any other value keeps them. Supplier, stock, date, notes,
            /// reference, invModel and _item are left untouched.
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
            /// Default unit text; TotalPrice treats only "cft" and "sqf" specially.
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
            /// Public field read through bundle. It starts at 1, so BuyingPricesX shows single-unit
            /// prices and totals are not scaled by a carton count.
            /// </summary>
            public double _bundle = 1;

            private string _SupplierId = "";
            private string _Supplier = "";
            private string _Template = "";
            /// <summary>
            /// Stock and ActQty both start at 1, and the full Dispose sets Stock back to 1.
            /// </summary>
            private double _Stock = 1;
            private double _ActQty = 1;

            private string _MainUoMString = "NOS";
            public string NU { get; set; } = "New";
            public string Tior { get; set; } = "";
            public string Stocktxt { get; set; } = "";
            public string ttdis { get; set; } = "";
        }

        /// <summary>
        /// Row shape for a purchase report. Every value is nullable and set only by an initializer,
        /// so rows are fixed once built.
        /// </summary>
        public sealed class InventoryPurchaseReportModel
        {
            public DateTime? Date { get; init; }
            public string? Supplier { get; init; }
            public int? InvId { get; init; }
            public double? Qty { get; init; }
            public double? Tax { get; init; }
            public string? Uid { get; init; }
            public double? DisAmt { get; init; }
            public double? Cost { get; init; }
            public double? CostWithTax { get; init; }
            public double? NetAmount { get; init; }
            public double? BuyingPriceWithTax { get; init; }
        }
        public partial class InvetoryList : IDisposable, INotifyPropertyChanged
        {
            ObservableCollection<InvetoryModel.InvetoryItem> _Data;
            /// <summary>
            /// Created on first read. The setter replaces the collection without raising a change
            /// event.
            /// </summary>
            public ObservableCollection< InvetoryModel.InvetoryItem> Data { get=>_Data ?? (_Data = new ObservableCollection<InvetoryModel.InvetoryItem>()); set=> _Data = value; }
            InvetoryModel.InvetoryMore _invetorymores;
            public InvetoryModel.InvetoryMore _invetorymore
            {
                get => _invetorymores ?? (_invetorymores = new InvetoryModel.InvetoryMore());
                set
                {
                    if (_invetorymores == value) return;
                    _invetorymores = value;
                    OnPropertyChanged(nameof(_invetorymore));
                }
            }
            InvetoryModel.InvetoryItem _invitem;
            public InvetoryModel.InvetoryItem _invetoryitem
            {
                get => _invitem ?? (_invitem = new InvetoryModel.InvetoryItem());
                set
                {
                    if (_invitem == value) return;
                    _invitem = value;
                    OnPropertyChanged(nameof(_invetoryitem));
                }
            }
            private bool _SingleSup;
            [DefaultValue(false)]
            public bool SingleSup
            {
                get => _SingleSup;
                set
                {
                    if (_SingleSup == value) return;
                    _SingleSup = value;
                    OnPropertyChanged(nameof(SingleSup));
                }
            }

            /// <summary>
            /// Stores a copy, so later changes to the caller's object are not seen in the stored
            /// entry, at least at the copied top level.
            /// </summary>
            public  void AddPreviousStockAvailable(StockAvailableModel data)
            {
                PreviousStockAvailable.Add(data.ShallowCopy());
            }
            /// <summary>
            /// True only when the list has rows and every row's status is "Converted". An empty
            /// list is false.
            /// </summary>
            public bool ConvertedLpo
            {
                get
                {
                    if (Data.Any())
                        return Data.All(x => x.moredetails?.Status == "Converted");
                    else
                        return false;
                }
            }
            /// <summary>
            /// Applies only when not fully converted: true if any row is converted, partially
            /// converted or has an UpdatedQty above zero. A null moredetails counts as quantity 0.
            /// An empty list gives false.
            /// </summary>
            public bool PartiallyConvertedLpo
            {
                get
                {
                    if (!ConvertedLpo)
                        return Data.Any(x => x.moredetails?.Status == "Converted" ||
                                             x.moredetails?.Status == "PartiallyConverted" ||
                                             (x.moredetails?.UpdatedQty ?? 0) > 0);
                    else
                        return false;
                }
            }
            /// <summary>
            /// Row sums are rounded to 3 places, with midpoints rounded away from zero.
            /// </summary>
            public double TotalConvertedQty => Math.Round(Data.Sum(x => x.OrderConvertedQty), 3, MidpointRounding.AwayFromZero);
            public double TotalRemainingQty => Math.Round(Data.Sum(x => x.OrderRemainingQty), 3, MidpointRounding.AwayFromZero);

            private bool _Isedit;
            public bool Isedit
            {
                get => _Isedit;
                set
                {
                    if (_Isedit == value) return;
                    _Isedit = value;
                    OnPropertyChanged(nameof(Isedit) );
                }
            }
            public string BillNo
            {
                get => _BillNo;
                set
                {
                    if (_BillNo == value) return;
                    _BillNo = value;
                    // The change is announced through ChengeData rather than OnPropertyChanged.
                    ChengeData();
                }
            }

            /// <summary>
            /// With rows present, the total is the rounded sum of their Qty. The stored value is
            /// used only when the list is empty, so setting it has no visible effect while rows
            /// exist.
            /// </summary>
            public double TQty
            {
                get
                {
                    if (Data.Count > 0)
                    {
                        return Math.Round(Data.Sum(x => x.Qty), 3, MidpointRounding.AwayFromZero);
                    }
                    else return _Tqty;
                }
                set
                {
                    if (_Tqty == value) return;
                    _Tqty = value;
                    OnPropertyChanged(nameof(TQty));
                }
            }
            public double TPQty
            {
                get => _Tpqty;
                set
                {
                    if (_Tpqty == value) return;
                    _Tpqty = value;
                    OnPropertyChanged(nameof(TPQty));
                }
            }
            /// <summary>
            /// Sum of each row's tax-inclusive selling price times its quantity, rounded to the
            /// currency's decimal places. It returns 1, not 0, when there are no rows.
            /// </summary>
            public double TSP
            {
                get
                {
                    if (Data.Count > 0)
                    {
                        return Math.Round(Data.Sum(x => x.ItemSellingPriceWithTax * x.Qty), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
                    }
                    else return 1;
                }
            }
            public double TotalTaxAmd => Math.Round(Data.Sum(x => x.Taxamd), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
            public double TotalPrice => Math.Round(Data.Sum(x => x.TotalPrice), PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);
            public bool Edit { set; get; } = false;
            public double Paymentaccount { set; get; } = 0;

            /// <summary>
            /// Grand total: the row totals with tax, plus shipment charge, additional charges and
            /// round-off, minus discount, rounded to 4 places. Example: rows 100 and 50, shipment
            /// 10, additional 5, round-off -0.5, discount 4 give 160.5.
            /// </summary>
            public double totalSum => Math.Round(Data.Sum(x => x.TotalPricewithTax) + _invetorymore.ShipmentX.ShipmentCharge + _invetorymore.Additional + _invetorymore.Roundoff - _invetorymore.Discound, 4, MidpointRounding.AwayFromZero);

            private int _invId = 0;
            /// <summary>
            /// InvNo and InvId both notify LpoDisplayNo because that property is built from them.
            /// </summary>
            public string InvNo
            {
                get => _invNo;
                set
                {
                    if (_invNo == value) return;
                    _invNo = value;
                    OnPropertyChanged(nameof(InvNo));
                    OnPropertyChanged(nameof(LpoDisplayNo));
                }
            }

            public int InvId
            {
                get => _invId;
                set
                {
                    if (_invId == value) return;
                    _invId = value;
                    OnPropertyChanged(nameof(InvId));
                    OnPropertyChanged(nameof(LpoDisplayNo));
                }
            }

            /// <summary>
            /// Returns the previous invoice reference only when it starts with "REQ" in any letter
            /// case, so "req12" is returned unchanged. Otherwise it returns an empty string.
            /// </summary>
            public string RequisitionReferenceNo
            {
                get
                {
                    var prevInv = _invetorymore?.PrevInv ?? "";
                    return prevInv.StartsWith("REQ", StringComparison.OrdinalIgnoreCase)
                        ? prevInv
                        : "";

                }
            }

            /// <summary>
            /// Prefers the invoice number text. When that is empty, it uses InvId if positive, for
            /// example 42 gives "42", and otherwise returns an empty string.
            /// </summary>
            public string LpoDisplayNo
            {
                get
                {
                    if (string.IsNullOrEmpty(_invNo))
                    {
                        if (_invId <= 0)
                            return "";
                        return _invId.ToString();
                    }
                    return _invNo;
                }
            }
            private bool _SavePurBool;
            public bool SavePurBool
            {
                get => _SavePurBool;
                set
                {
                    if (_SavePurBool == value) return;
                    _SavePurBool = value;
                    OnPropertyChanged(nameof(SavePurBool));
                }
            }
            private int _GoodsId = 0;

            public int GoodsId
            {
                get => _GoodsId;
                set
                {
                    if (_GoodsId != value)
                    {
                        _GoodsId = value;
                        OnPropertyChanged(nameof(GoodsId));
                    }
                }
            }
            public bool PurchChkNo
            {
                get => _purchkNo;
                set
                {
                    if (_purchkNo == value) return;
                    _purchkNo = value;
                    OnPropertyChanged(nameof(PurchChkNo));
                }
            }
            /// <summary>
            /// Reading while empty starts LoadPurReqId without awaiting it, so that read still
            /// returns an empty string. The number arrives later through the setter, which raises
            /// PropertyChanged for bindings.
            /// </summary>
            public string PurchaseReqNo
            {
                get
                {
                    if (_PurchaseReqNo == "")
                    {
                        LoadPurReqId();
                    }
                    return _PurchaseReqNo;
                }
                set
                {
                    if (_PurchaseReqNo == value) return;
                    _PurchaseReqNo = value;
                    OnPropertyChanged(nameof(PurchaseReqNo));
                }
            }
            /// <summary>
            /// The second empty check skips the query once a number is already set. The query takes
            /// the largest text after the first three characters of existing numbers (COALESCE
            /// gives 0 when there are none) and adds one; "REQ00" is prefixed to the result. An
            /// empty table therefore gives "REQ001".
            /// </summary>
            private async Task LoadPurReqId()
            {
                if (_PurchaseReqNo == "")
                {
                    PurchaseReqNo = $"REQ00" + await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(Max(substring(PurchaseReqNo,4)), 0) + 1 FROM purchaserequesition");
                }
            }

            private int _serialNo = 0;

            public int SerialNo
            {
                get => _serialNo;
                set
                {
                    if (_serialNo == value) return;
                    _serialNo = value;
                    OnPropertyChanged(nameof(SerialNo));
                }
            }
            private bool _showConvertBtns = false;
            public bool ShowConvertBtns
            {
                get => _showConvertBtns;
                set
                {
                    if (_showConvertBtns == value) return;
                    _showConvertBtns = value;
                    OnPropertyChanged(nameof(ShowConvertBtns));
                }
            }
            private bool _printPurchase = false;
            private bool _UISaveCard = false;
            private bool _RequiDisable = false;
            private bool _StockListIsopen = false;
            private bool _showMergeButtons = false;
            public bool ButtonEnable
            {
                get => _ButtonEnable;
                set
                {
                    if (_ButtonEnable == value) return;
                    _ButtonEnable = value;
                    OnPropertyChanged(nameof(ButtonEnable));
                }
            }

            /// <summary>
            /// Each read also raises a change event for Data. It returns one more than the highest
            /// SlNo, so rows numbered 1, 2 and 5 give 6. An empty list gives 1.
            /// </summary>
            public int NextId
            {
                get
                {
                   
                    OnPropertyChanged(nameof(Data));
                    if (Data.Count>0)
                    {
                        return Data.Max(x => x.SlNo) + 1;
                    }
                    else return 1;
                }
            }
            #region PropertyChanged
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name when no name is passed, so
            /// setters can call this without arguments.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion
        }
       
    }
}
