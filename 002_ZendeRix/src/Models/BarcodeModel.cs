/*
 * Builds barcode records, one per item, variant or variant code, and collects them in a shared
 * static list for display or printing. AddBarcodeItem resolves the catalogue item and has
 * PelbeVanItemHelper fill a caller-supplied BarcodeSingle. It then overlays variant code, id and
 * price and applies an optional weight multiplier. It appends a shallow copy to
 * BarcodeModel._barcodeList, so one working object serves every record. BarcodeSingle derives its
 * tax-inclusive, per-weight and per-gram prices and its display strings from its stored fields and
 * its attached ItemsMain.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Models
{
    public class BarcodeModel
    {
        
        /// <summary>
        /// Wraps an observable collection of barcode records; AddBarcodeItem appends to the static
        /// BarcodeModel._barcodeList rather than to the instance it is called on.
        /// </summary>
        public class BarcodeList : IDisposable
        {
            public ObservableCollection<BarcodeSingle> Data { get; set; } = new ObservableCollection<BarcodeSingle>();

            public int DataCount
            {
                get
                {
                    
                    return Data.Count;
                }
            }

            /// <summary>
            /// Looks up the item by UID in ItemsModel._itemList.ItemSearchList, taking the first
            /// match. When nothing matches, the other overload gets null and adds nothing.
            /// </summary>
            public void AddBarcodeItem(BarcodeSingle data, string uid, int Qty = 0, InvetoryModel.ItemVariant variants = null,double weightMultiplier=0)
            {
                AddBarcodeItem(data, ItemsModel._itemList.ItemSearchList.FirstOrDefault(x => x.UID == uid), Qty, variants,weightMultiplier);
            }
            /// <summary>
            /// Mutates the passed-in data object on every step and adds shallow copies, so the
            /// caller's object is left holding the values of the last record produced.
            /// </summary>
            public void AddBarcodeItem(BarcodeSingle data, ItemsSearchLibrary itemLibrary, int Qty = 0, InvetoryModel.ItemVariant variants = null,double weightMultiplier=0)
            {
                
                
                // With no catalogue item there is nothing to fill from, so the call adds no
                // record.
                if (itemLibrary == null)
                {
                    return;
                }
     

                // With variants, each one yields its own records and the Qty argument is not used;
                // without variants, a single record uses Qty.
                if (variants != null && variants.Variants.Any())
                {
                    foreach (var variant in variants.Variants)
                    {
                        // A multi-code variant yields one record per entry in its CodeList, each
                        // filled with quantity 1 and carrying that entry's code.
                        if (variant.MultiCode && variant.CodeList != null && variant.CodeList.Any())
                        {
                            foreach (var Code in variant.CodeList)
                            {
                                ZendeRix.cs.PelbeVanItemHelper.AddToBarcodeData(data, itemLibrary, 1);
                                data.VariantType = variant.Type;
                                data.VariantName = variant.Name;
                                data.code = Code.Code;
                                // An empty code leaves id as it stands after the fill step instead
                                // of blanking it.
                                if (string.IsNullOrEmpty(Code.Code)==false)
                                {
                                    data.id = Code.Code;
                                }
                                // A zero variant price means no override, so the selling price
                                // from the fill step is kept.
                                if (variant.Price != 0)
                                {
                                    data.SP = variant.Price;
                                }
                                
                                ApplyWeightMultiplier(data,weightMultiplier);
                                // The copy snapshots the current field values; without it every
                                // list entry would be the same object showing only the last
                                // variant.
                                BarcodeModel._barcodeList.Data.Add(data.ShallowCopy());
                            }
                            // Skips the single-record path below, so a multi-code variant never
                            // also adds a record for variant.Code.
                            continue;
                        }
                        // A variant without multiple codes yields one record using the variant's
                        // own quantity, code and price.
                        ZendeRix.cs.PelbeVanItemHelper.AddToBarcodeData(data, itemLibrary, variant.Qty);
                        data.VariantType = variant.Type;
                        data.VariantName = variant.Name;
                        data.code = variant.Code;
                        if (string.IsNullOrEmpty(variant.Code) == false)
                        {
                            data.id = variant.Code;
                        }
                        if (variant.Price!=0)
                        {
                            data.SP = variant.Price;
                        }
                        ApplyWeightMultiplier(data, weightMultiplier);
                        BarcodeModel._barcodeList.Data.Add(data.ShallowCopy());
                    }
                    // The non-variant path below must not run once variants have been handled.
                    return;
                }
                else
                {
                    ZendeRix.cs.PelbeVanItemHelper.AddToBarcodeData(data, itemLibrary, Qty);
                    
                    ApplyWeightMultiplier(data, weightMultiplier);
                    BarcodeModel._barcodeList.Data.Add(data.ShallowCopy());
                }
                
            }

            /// <summary>
            /// Marks a record as sold by weight: it stores the weighted price and quantity and
            /// encodes the weight into the id.
            /// </summary>
            private void ApplyWeightMultiplier(BarcodeSingle data, double weightMultiplier)
            {
                // Cleared first so a record built without a multiplier does not inherit the weight
                // quantity left on the shared data object by an earlier call.
                data.WeightQty = 0;
                if (weightMultiplier > 0)
                {
                    // For example, SP 400 and multiplier 0.25 give SPWithWeight 100.
                    data.SPWithWeight = Math.Round(data.SP * weightMultiplier, 2);
                    data.WeightQty = weightMultiplier;
                    // Scales the multiplier by 1000 and drops the decimal point using invariant
                    // formatting, so a comma decimal separator never appears. For example, 0.25
                    // gives "250", 1.5 gives "1500" and 0.0125 gives "12.5", which becomes "125".
                    string barcodeAppend = Math.Round(weightMultiplier * 1000, 6).ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(".", "");
                    // Left-pads to five digits, so "250" becomes "00250". Strings of five or more
                    // characters are left as they are.
                    if (barcodeAppend.Length == 1)
                    {
                        barcodeAppend = "0000" + barcodeAppend;
                    }
                    else if (barcodeAppend.Length == 2)
                    {
                        barcodeAppend = "000" + barcodeAppend;
                    }
                    else if (barcodeAppend.Length == 3)
                    {
                        barcodeAppend = "00" + barcodeAppend;
                    }
                    else if (barcodeAppend.Length == 4)
                    {
                        barcodeAppend = "0" + barcodeAppend;
                    }
                    // The "$" prefix and the appended digits mark a weighted barcode, for example
                    // id "A12" with multiplier 0.25 becomes "$A1200250".
                    data.id = "$" + data.id + barcodeAppend;
                }
            }

            public void Dispose()
            {
                // Only empties the collection; the list object itself stays usable.
                Data.Clear();
            }

            public BarcodeList ShallowCopy()
            {
                // The clone shares the same Data collection, so adding to or clearing either one
                // affects both.
                return (BarcodeList)this.MemberwiseClone();
            }
        }
        /// <summary>
        /// One printable barcode record: stored prices and descriptive text, plus computed
        /// tax-inclusive and weight-based prices.
        /// </summary>
        public class BarcodeSingle : IDisposable
        {
            public string UniqId { get; set; } = "";
            public string id { get; set; } = "";
            public bool editing { get; set; } = false;

            public string name { get; set; } = "";
            public string NameAli { get; set; } = "";
            public string ArticleNo { get; set; } = "";
            public double MRP { get; set; } = 0;
            public double SP { get; set; } = 0;
            public double Tax { get; set; } = 0;
            /// <summary>
            /// The tax-inclusive price comes from ZendeRixHelper.TaxCalc with SP and Tax and is
            /// rounded to two decimals. BPwTax, OPT and WPT below do the same for the buying, OP
            /// and WP prices.
            /// </summary>
            public double SPwTax { get { return Math.Round(ZendeRix.cs.ZendeRixHelper.TaxCalc(SP, Tax, true), 2); } }
            public double SPWithWeight { get; set; } = 0;
            public double SPwTaxWithWeight { get { return Math.Round(ZendeRix.cs.ZendeRixHelper.TaxCalc(SPWithWeight, Tax, true), 2); } }
            public string SPriceText { get; set; } = "";
            public double WeightQty { get; set; } = 0;
            /// <summary>
            /// For weighted items this is the tax-inclusive price times the weight, for example
            /// 120.00 × 0.25 = 30.00; otherwise it is the plain tax-inclusive price.
            /// </summary>
            public double SpwWithQty { get { 
                    if (WeightQty > 0)
                    {
                        return Math.Round(SPwTax* WeightQty,2);
                    }
                    return SPwTax;
                } }
            public string PerGramPriceText
            {
                get
                {
                    // The unit check trims and upper-cases qtyin, so " kg " matches; any unit
                    // other than the four kilogram spellings gives an empty string.
                    var unit = (qtyin ?? string.Empty).Trim().ToUpperInvariant();
                    if (unit != "KG" && unit != "KGS" && unit != "KILOGRAM" && unit != "KILOGRAMS")
                    {
                        return string.Empty;
                    }

                    // Treats SPwTax as a per-kilogram price, for example 450 becomes 0.45, shown
                    // as "RS/gram : 0.45" with trailing zeros dropped.
                    double perGramPrice = Math.Round(SPwTax / 1000, 4);
                    return $"RS/gram : {perGramPrice:0.####}";
                }
            }
            public double BPwTax { get { return Math.Round(ZendeRix.cs.ZendeRixHelper.TaxCalc(BuyingPrice, Tax, true), 2); } }
            public double OP { get; set; } = 0;
            public double OPT { get { return Math.Round(ZendeRix.cs.ZendeRixHelper.TaxCalc(OP, Tax, true), 2); } }
            public double WP { get; set; } = 0;
            public double WPT { get { return Math.Round(ZendeRix.cs.ZendeRixHelper.TaxCalc(WP, Tax, true), 2); } }
            public double SPCtn { get; set; } = 0;

            /// <summary>
            /// Negative when the tax-inclusive selling price exceeds MRP.
            /// </summary>
            public double MrpDiscount { get { return MRP - SPwTax; } }

            public string ItemID
            {
                get
                {
                    // Null or empty id falls back to UID, so weighted ids carrying the "$" prefix
                    // take precedence when present.
                    if (string.IsNullOrEmpty(id))
                    {
                        return UID;
                    }
                    return id;
                }
            }
            public string code { get; set; } = "";
            public string Supplier { get; set; } = "";
            public string cusId { get; set; } = "";
            public string size { get; set; } = "";
            public string qtyin { get; set; } = "";
            public string weight { get; set; } = "";
            public string Desc { get; set; } = "";
            public string Description { get; set; } = "";
            public string Note { get; set; } = "";
            public string Brnd { get; set; } = "";
            public string Deprt { get; set; } = "";
            public string packedDate { get; set; } = "";
            public string ManDate { get; set; } = "";
            public string ManExpDate { get; set; } = "";
            public string ExpDate { get; set; } = "";
            public string Color { get; set; } = "";
            public string Pattern { get; set; } = "";
            public string Nick { get; set; } = "";
            public string StockNo { get; set; } = "";
            public string VariantType { get; set; } = "";
            public string UID { get; set; } = "";
            public string CentralSyncId { get; set; } = "";
            public string VariantName { get; set; } = "";
            public double Qty { get; set; } = 1;
            public double BuyingPrice { get; set; } = 0;
            public string BatchNo { get; set; } = "";
            public string BatchMfg { get; set; } = "";
            public string BatchExp { get; set; } = "";
            public string Location { get; set; } = "";
            private ItemsMain _items;

            /// <summary>
            /// Created on first read, so the getter never returns null and the derived properties
            /// below can read through it.
            /// </summary>
            public ItemsMain items
            {
                get { 
                    if(_items == null)
                    {
                        _items = new ItemsMain();
                    }
                    return _items;
                }
                set { _items = value; }
            }


            public string Part {
                get
                {
                 
                    // Reads the part from the attached item's stock details with no null checks
                    // along the path.
                    return items.moredetails.StockDetails.Part;
                }
            }
            public string ManufactureDate { get; set; }
            public string ExpireDate { get; set; }

            public string BPriceCode
            {
                get
                {
                    // The price codes are built from the attached ItemsMain prices, not from this
                    // record's SP or BuyingPrice. BPriceCode uses the tax-inclusive buying price
                    // and BPriceWCode uses the plain one.
                    return ZendeRix.cs.PelbeVanItemHelper.GetPriceCode(items.BuyingPriceWtax);
                }
            }
            public string BPriceWCode
            {
                get
                {
                    return ZendeRix.cs.PelbeVanItemHelper.GetPriceCode(items.BuyingPrice);
                }
            }
            public string SPriceCode
            {
                get
                {
                    return ZendeRix.cs.PelbeVanItemHelper.GetPriceCode(items.SellingPriceWtax);
                }
            }

            /// <summary>
            /// Empty when there are no stock details or the net weight is zero; otherwise, for
            /// example, 250.5 with no unit shows "250.5 g".
            /// </summary>
            public string NetWeightDisplay
            {
                get
                {
                    var stock = items?.moredetails?.StockDetails;
                    if (stock == null || stock.NetWeight == 0)
                    {
                        return "";
                    }

                    string unit = string.IsNullOrWhiteSpace(stock.WeightUnit) ? "g" : stock.WeightUnit;
                    return $"{stock.NetWeight:0.###} {unit}";
                }
            }

            public BarcodeSingle ShallowCopy()
            {
                // Field-by-field copy: the copy shares the same ItemsMain instance, so changes
                // made through items on one copy show on the others.
                return (BarcodeSingle)this.MemberwiseClone();
            }

            public void Dispose()
            {
                // Resets identity, price, batch, date and variant fields to their initial
                // defaults, with Qty back to 1, then disposes the attached ItemsMain.
                UniqId = "";
                id = "";
                name = "";
                NameAli = "";
                OP = 0;
                WP = 0;
                BuyingPrice = 0;
                MRP = 0;
                SPCtn = 0;
                MRP = 0;
                code = "";
                size = "";
                Qty = 1;
                weight = "";
                WeightQty = 0;
                UID = "";
                Tax = 0;
                packedDate = "";
                BatchNo = "";
                BatchMfg = "";
                BatchExp = "";
                ExpDate = "";
                Location = "";
                ManDate = "";
                ArticleNo = "";
                VariantType = "";
                VariantName = "";
                if (items == null)
                {
                    items = new ItemsMain();
                }
                else
                {
                    items.Dispose();
                }
            }

            /// <summary>
            /// A lazily created collection of records; Data is never null when read, and Dispose
            /// empties it.
            /// </summary>
            public class BarcodeList1 : IDisposable
            {
                private ObservableCollection<BarcodeSingle> _Data;

                public ObservableCollection<BarcodeSingle> Data
                {
                    get
                    {
                        if (_Data == null)
                        {
                            _Data = new ObservableCollection<BarcodeSingle>();
                        }
                        return _Data;
                    }
                    set
                    {
                        _Data = value;
                    }
                }

                public void Dispose()
                {
                    if (Data == null)
                    {
                        Data = new ObservableCollection<BarcodeSingle>();
                    }
                    else
                    {
                        Data.Clear();
                    }
                }

                public BarcodeList ShallowCopy()
                {
                    // Wraps the same collection instance in a BarcodeList instead of copying its
                    // entries.
                    return new BarcodeList { Data = this.Data };
                }
            }
        }

        /// <summary>
        /// Shared list that every AddBarcodeItem call appends to, whichever BarcodeList instance it
        /// is called on.
        /// </summary>
        public static BarcodeList _barcodeList { get; set; } = new BarcodeList();
    }
}
