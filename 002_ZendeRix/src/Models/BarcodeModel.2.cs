/*
 * Builds label rows for barcode printing from item library entries and collects them in one shared
 * static list, expanding variants into one row per variant or one row per variant code. The UID
 * overload looks the item up in ItemsModel._itemList.ItemSearchList and hands the entry to the
 * main overload. That overload fills the caller's BarcodeSingle through
 * PelbeVanItemHelper.AddToBarcodeData, overrides variant fields, applies any weight multiplier and
 * appends a shallow copy. The caller's object is therefore reused and edited for every row it
 * produces.
 */
using ZendeRix.cs;
using System.Collections.ObjectModel;

namespace ZendeRix.Models;

public class BarcodeModel
{
    /// <summary>
    /// Every AddBarcodeItem call appends here, to this static list, and never to the Data of the
    /// instance it was called on.
    /// </summary>
    public static BarcodeList _barcodeList { get; set; } = new BarcodeList();

    public class BarcodeList : IDisposable
    {
        public ObservableCollection<BarcodeSingle> Data { get; set; } = new ObservableCollection<BarcodeSingle>();

        /// <summary>
        /// Read live from Data on each access.
        /// </summary>
        public int DataCount { get => Data.Count; }

        /// <summary>
        /// If no entry matches uid, FirstOrDefault gives null and the overload below returns
        /// without adding a row.
        /// </summary>
        public void AddBarcodeItem(BarcodeSingle data, string uid, int Qty = 0, InvetoryModel.ItemVariant variants = null, double weightMultiplier = 0)
        {
            var itemLibrary = ItemsModel._itemList.ItemSearchList.
                FirstOrDefault(x => x.UID == uid);

            AddBarcodeItem(data, itemLibrary, Qty, variants, weightMultiplier);
        }

        public void AddBarcodeItem(BarcodeSingle data, ItemsSearchLibrary itemLibrary, int Qty = 0, InvetoryModel.ItemVariant variants = null, double weightMultiplier = 0)
        {
            if (itemLibrary == null)
                return;

            // In the variant path the Qty argument is not used; each row takes variant.Qty, or 1
            // for multi-code variants.
            if (variants != null && variants.Variants.Any())
            {
                foreach (var variant in variants.Variants)
                {
                    // A multi-code variant with codes produces one row per code, each with
                    // quantity 1.
                    if (variant.MultiCode && variant.CodeList != null && variant.CodeList.Any())
                    {
                        foreach (var code in variant.CodeList)
                        {
                            // The same data object is refilled for each code, and the shallow copy
                            // at the end of the loop captures it before the next pass overwrites
                            // it.
                            PelbeVanItemHelper.AddToBarcodeData(data, itemLibrary, 1);
                            data.VariantType = variant.Type;
                            data.VariantName = variant.Name;
                            data.code = code.Code;
                            // An empty code leaves id as it was rather than blanking it.
                            if (!string.IsNullOrEmpty(code.Code))
                            {
                                data.id = code.Code;
                            }
                            // A variant price of 0 means the item's own SP is kept.
                            if (variant.Price != 0)
                            {
                                data.SP = variant.Price;
                            }

                            // Applied after the price override, so a variant price is scaled by
                            // weight too.
                            ApplyWeightMultiplier(data, weightMultiplier);
                            // MemberwiseClone copies reference fields such as items by reference,
                            // so all rows built from one data object share the same ItemsMain.
                            _barcodeList.Data.Add(data.ShallowCopy());
                        }
                    }
                    else
                    {
                        // Without multiple codes, one row is added for the variant, using the
                        // variant's own quantity.
                        PelbeVanItemHelper.AddToBarcodeData(data, itemLibrary, variant.Qty);
                        data.VariantType = variant.Type;
                        data.VariantName = variant.Name;
                        data.code = variant.Code;

                        if (!string.IsNullOrEmpty(variant.Code))
                        {
                            data.id = variant.Code;
                        }

                        if (variant.Price != 0)
                        {
                            data.SP = variant.Price;
                        }

                        ApplyWeightMultiplier(data, weightMultiplier);
                        _barcodeList.Data.Add(data.ShallowCopy());
                    }
                }
            }
            else
            {
                // With no variants, a single row is added using the Qty argument.
                PelbeVanItemHelper.AddToBarcodeData(data, itemLibrary, Qty);
                ApplyWeightMultiplier(data, weightMultiplier);
                _barcodeList.Data.Add(data.ShallowCopy());
            }
        }

        /// <summary>
        /// Does nothing unless weightMultiplier is positive. Otherwise it scales SP and MRP and
        /// appends the weight in thousandths to id. For example, 0.25 with SP 100 gives SP 25 and
        /// suffix "00250".
        /// </summary>
        private void ApplyWeightMultiplier(BarcodeSingle data, double weightMultiplier)
        {
            if (weightMultiplier > 0)
            {
                data.SP = Math.Round(data.SP * weightMultiplier, 2);
                data.MRP = Math.Round(data.MRP * weightMultiplier, 2);
                // Removing the dot joins any fraction onto the digits, so 255.5 becomes "2555".
                var weightLast = (weightMultiplier * 1000).ToString().Replace(".", "");
                // Pads the suffix to five characters with leading zeros, so "1500" becomes
                // "01500". Suffixes of five or more characters are left unchanged.
                if (weightLast.Length == 1)
                {
                    weightLast = "0000" + weightLast;
                }
                else if (weightLast.Length == 2)
                {
                    weightLast = "000" + weightLast;
                }
                else if (weightLast.Length == 3)
                {
                    weightLast = "00" + weightLast;
                }
                else if (weightLast.Length == 4)
                {
                    weightLast = "0" + weightLast;
                }
                // An id of "A1" with weight 0.25 becomes "$A100250".
                data.id = "$" + data.id + weightLast;
            }
        }

        /// <summary>
        /// Clears the rows but keeps the same collection instance, so anything bound to it sees a
        /// reset.
        /// </summary>
        public void Dispose()
        {
            Data.Clear();
        }

        /// <summary>
        /// The copy shares this Data collection, so rows added through either object show up in
        /// both.
        /// </summary>
        public BarcodeList ShallowCopy()
        {
            return (BarcodeList)MemberwiseClone();
        }
    }

    /// <summary>
    /// One label row. Dispose resets it so the same object can be filled again.
    /// </summary>
    public class BarcodeSingle : IDisposable
    {
        #region Item Main
        public string UniqId { get; set; } = "";
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public string NameAli { get; set; } = "";
        public string ArticleNo { get; set; } = "";
        public string SPriceText { get; set; } = "";
        public bool editing { get; set; }
        public string code { get; set; } = "";
        public string Supplier { get; set; } = "";
        public string cusId { get; set; } = "";
        public string size { get; set; } = "";
        public string qtyin { get; set; } = "";
        public double MRP { get; set; }
        public double SP { get; set; }
        public double Tax { get; set; }
        /// <summary>
        /// Recomputed from SP and Tax through TaxCalc on every read and rounded to 2 decimals. The
        /// other *wTax and *T properties work the same way.
        /// </summary>
        public double SPwTax { get => Math.Round(ZendeRixHelper.TaxCalc(SP, Tax, true), 2); }
        public double BPwTax { get => Math.Round(ZendeRixHelper.TaxCalc(BuyingPrice, Tax, true), 2); }
        public double OP { get; set; }
        public double OPT { get => Math.Round(ZendeRixHelper.TaxCalc(OP, Tax, true), 2); }
        public double WP { get; set; }
        public double WPT { get => Math.Round(ZendeRixHelper.TaxCalc(WP, Tax, true), 2); }
        public double SPCtn { get; set; }
        /// <summary>
        /// For example, MRP 120 and SPwTax 100 give 20. The value is negative when the
        /// tax-inclusive price exceeds MRP.
        /// </summary>
        public double MrpDiscount { get => MRP - SPwTax; }   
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
        public string VariantName { get; set; } = "";
        /// <summary>
        /// Defaults to 1, and Dispose restores it to 1.
        /// </summary>
        public double Qty { get; set; } = 1;
        private ItemsMain _items;
#nullable enable
        /// <summary>
        /// Created on first read, so the getter never returns null.
        /// </summary>
        public ItemsMain items { 
            get { _items ??= new ItemsMain(); return _items; } 
            set => _items = value; 
        }

        /// <summary>
        /// Reading Part creates items if it is absent, then reads the Part value from its nested
        /// stock details.
        /// </summary>
        public string Part { get => items.moredetails.StockDetails.Part; }
        public double BuyingPrice { get; set; }
        public string BatchNo { get; set; } = "";
        public string BatchMfg { get; set; } = "";
        public string BatchExp { get; set; } = "";
        public string Location { get; set; } = "";
        public string ManufactureDate { get; set; }
        public string ExpireDate { get; set; }
        /// <summary>
        /// These codes come from the prices on items, not from this row's SP or BuyingPrice.
        /// </summary>
        public string BPriceCode { get => PelbeVanItemHelper.GetPriceCode (items.BuyingPriceWtax); }
        public string BPriceWCode { get => PelbeVanItemHelper.GetPriceCode(items.BuyingPrice); }
        public string SPriceCode { get => PelbeVanItemHelper.GetPriceCode(items.SellingPriceWtax); }
        #endregion

        public BarcodeSingle ShallowCopy()
        {
            return (BarcodeSingle)MemberwiseClone();
        }

        /// <summary>
        /// Only the fields assigned here are reset, and all others keep their values. The items
        /// object being disposed is the same one held by any earlier shallow copies.
        /// </summary>
        public void Dispose()
        {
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
            items ??= new ItemsMain();
            items.Dispose();
        }

        /// <summary>
        /// Its Data is created lazily whenever it is read while unset.
        /// </summary>
        public class BarcodeList1 : IDisposable
        {
            private ObservableCollection<BarcodeSingle>? _Data { get; set; }
            public ObservableCollection<BarcodeSingle> Data { get => _Data ?? (_Data = new ObservableCollection<BarcodeSingle>()); set => _Data = value; }

            /// <summary>
            /// Clears the collection, creating an empty one first if none exists.
            /// </summary>
            public void Dispose()
            {
                (Data ??= new ObservableCollection<BarcodeSingle>()).Clear();
            }

            /// <summary>
            /// Returns a BarcodeList that shares this collection instance rather than copying its
            /// rows.
            /// </summary>
            public new BarcodeList ShallowCopy()
            {
                return new BarcodeList { Data = Data };
            }
        }
    }
}
