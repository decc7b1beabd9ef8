/*
 * Holds the variant side of an inventory entry. ItemVariant groups PurchaseVariants rows, and each
 * row has its own price, tax, quantity and a list of VariantCode barcodes. inventoryMoreModel
 * carries extra per-entry fields for returns, foreign currency, sale and wholesale tax prices, and
 * costs. The tax rate flows down from ItemVariant.VariantTax into every row, and each row keeps
 * its tax-exclusive Price and tax-inclusive PriceIncTax in step through ZendeRixHelper.
 * Newtonsoft.Json ShouldSerialize methods prune empty or zero data at write time, and the
 * ShallowCopy methods rebuild nested collections so that copies never share them with their
 * source.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Repositories.ItemsVariantsPref;
using Newtonsoft.Json;
using final_gen_tool_v2.SHOPIFY;
using ZendeRix.JALRARIX;
using ZendeRix.Models;
using ZendeRix.Repositories.BarcodePrinterHistory;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace ZendeRix.Models
{
    public partial class InvetoryModel
    {
        public partial class ItemVariant : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// DefaultValue attributes tell Newtonsoft.Json what counts as a default, which matters
            /// when the serializer settings ignore or populate defaults; the initializer gives the
            /// same value at construction.
            /// </summary>
            [DefaultValue("")]
            public string invId { get; set; } = "";

            [DefaultValue(true)]
            public bool IsInventoryAdd { get; set; } = true;

            /// <summary>
            /// Marked JsonIgnore, so it lives only in memory and is never written or read by
            /// Newtonsoft.Json.
            /// </summary>
            [JsonIgnore]
            public string DefaultBarcode { get; set; } = "";

            /// <summary>
            /// Builds a random all-digit barcode of the configured total length that starts with
            /// the configured prefix, and redraws it while it matches the Code of a row already in
            /// Variants. Uniqueness is checked only against this item's own rows. Example: prefix
            /// "20" and length 9 give "20" plus 7 random digits. The redraw loop stops after 100
            /// attempts and returns the last candidate it drew without checking it again.
            /// </summary>
            private string GenerateVariantBarcode(string fallbackCode)
            {
                // Prefix from AppSettings (can be empty for EAN-13 no-prefix)
                string prefix = _inventorySetting?.VariantBarcodePrefix ?? "";

                // Total barcode length from AppSettings (default 9)
                int totalLength = _inventorySetting?.VariantBarcodeTotalLength ?? 9;
                // A configured length below 7, such as 5, is raised to 7, so an empty prefix still
                // yields at least 7 digits.
                if (totalLength < 7) totalLength = 7; // Minimum safe length

                int numDigits = totalLength - prefix.Length;
                // With a 7-character prefix and a length of 7, numDigits is 0 and fallbackCode is
                // returned untouched.
                if (numDigits <= 0) return fallbackCode; // Safety: prefix is longer than total

                const string chars = "0123456789";
                char[] barcodeChars = new char[numDigits];
                for (int i = 0; i < barcodeChars.Length; i++)
                {
                    // Random.Shared is a thread-safe shared instance, but it is not a
                    // cryptographic random source.
                    barcodeChars[i] = chars[Random.Shared.Next(chars.Length)];
                }

                string newCode = prefix + new string(barcodeChars);
                int maxRetries = 100;
                int retryCount = 0;

                // Codes are compared exactly and case-sensitively. The first candidate counts as
                // one draw, and the loop allows up to 100 redraws after it.
                while (Variants != null && Variants.Any(x => x.Code == newCode))
                {
                    for (int i = 0; i < barcodeChars.Length; i++)
                    {
                        barcodeChars[i] = chars[Random.Shared.Next(chars.Length)];
                    }
                    newCode = prefix + new string(barcodeChars);
                    if (++retryCount >= maxRetries) break;
                }

                return newCode;
            }

            /// <summary>
            /// Recomputed on every read: it yields each distinct row Type once, or an empty
            /// sequence when Variants is null.
            /// </summary>
            [JsonIgnore]
            public IEnumerable<string> VariantTypeGroups =>
                Variants?.Select(x => x.Type).Distinct() ?? Enumerable.Empty<string>();

            public ObservableCollection<PurchaseVariants> Variants { get; set; } = new ObservableCollection<PurchaseVariants>();
            /// <summary>
            /// Removes every row whose Type equals typeName exactly, and does nothing for a null or
            /// empty name. The matches are copied to a list first because removing from an
            /// ObservableCollection while enumerating it throws. Afterward it raises notices for
            /// the collection and the two values derived from it, since the removal does not raise
            /// those by itself.
            /// </summary>
            public void RemoveVariantType(string typeName)
            {
                if (string.IsNullOrEmpty(typeName) || Variants == null) return;

                var toRemove = Variants
                    .Where(x => x.Type == typeName)
                    .ToList();

                foreach (var item in toRemove)
                    Variants.Remove(item);

                OnPropertyChanged(nameof(Variants));
                OnPropertyChanged(nameof(VariantsQty));
                OnPropertyChanged(nameof(VariantTypeGroups));
            }

            /// <summary>
            /// Tax rate shared by all rows. The setter acts only on a real change and then pushes
            /// the rate down through VarTaxChanged.
            /// </summary>
            [JsonIgnore]
            public double VariantTax
            {
                get => _variantTax;
                set
                {
                    if (_variantTax != value)
                    {
                        _variantTax = value;
                        VarTaxChanged();
                    }
                }
            }
            /// <summary>
            /// Raises the tax notice, copies the rate into every row, and calls InputChange on each
            /// row so its two prices are recomputed. All is used as a loop here: the lambda always
            /// returns true, so no row is skipped. Setting a row's VariantTax may already recompute
            /// that row when its TaxIncValue is true; InputChange then runs the recomputation
            /// again, because it does not depend on that flag.
            /// </summary>
            public void VarTaxChanged()
            {
                OnPropertyChanged(nameof(VariantTax));
                Variants.All(x =>
                {
                    x.VariantTax = VariantTax;
                    x.InputChange();
                    return true;
                });
                OnPropertyChanged(nameof(Variants));
        }

            /// <summary>
            /// Newtonsoft.Json calls this before writing Variants. For an inventory add, it first
            /// passes a zero-Qty predicate to Remove on the live collection, so serializing can
            /// change the object. Variants is written only when at least one row remains.
            /// </summary>
            public bool ShouldSerializeVariants()
            {
                if (IsInventoryAdd)
                {
                    Variants.Remove(x => x.Qty == 0);
                }
                return Variants.Count > 0;
            }

            /// <summary>
            /// Stamps the item's current tax rate onto the row before adding it, so a row added
            /// after a tax change starts with the same rate as the others. Only VariantsQty is
            /// notified here, because the collection reports the add itself.
            /// </summary>
            public void AddVariants(PurchaseVariants data)
            {
                data.VariantTax = VariantTax;
                 Variants?.Add(data);
                 OnPropertyChanged(nameof(VariantsQty));
            }

            public void ClearVariants()
            {
                Variants?.Clear();
                OnPropertyChanged(nameof(VariantsQty));
            }

            /// <summary>
            /// Sum of the row quantities; with no rows the sum is 0.
            /// </summary>
            [JsonIgnore]
            public double VariantsQty => Variants.Sum(x => x.Qty);

            
            /// <summary>
            /// MemberwiseClone copies the fields and would leave the clone sharing the same
            /// Variants collection, so the clone gets a new collection filled with copies of each
            /// row. AddVariants sets each copy's tax to the clone's VariantTax, which equals the
            /// source's.
            /// </summary>
            public ItemVariant ShallowCopy()
            {
                var clone = (ItemVariant)MemberwiseClone();
                clone.Variants = new ObservableCollection<PurchaseVariants>();  // Create a deep copy of Variants
                foreach (var variant in Variants)
                {
                    clone.AddVariants(variant.ShallowCopy());  // Add copied variants
                }
                return clone;
            }

            /// <summary>
            /// Resets the item to its starting values so it can be filled again. The rows are
            /// cleared from the collection but are not disposed.
            /// </summary>
            public void Dispose()
            {
                invId = "";
                IsInventoryAdd = true;
                ClearVariants();
                TempVariantType = null;
                BatchNo = "";
                SliceId = "";
            }

            [DefaultValue("")]
            public string BatchNo { get; set; } = "";

            [DefaultValue("")]
            public string SliceId { get; set; } = "";
        }

        /// <summary>
        /// One variant row, holding two prices that track each other through VariantTax: Price
        /// without tax and PriceIncTax with it. Only Price is serialized; PriceIncTax, TaxIncValue
        /// and VariantTax are JsonIgnore. A row can carry several barcodes in CodeList, and the
        /// CodeList methods set Qty to the size of that list.
        /// </summary>
        public class PurchaseVariants : INotifyPropertyChanged, IDisposable
        {
            private int _idx;
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

            [DefaultValue(0)]
            public int idx { get => _idx; set { if (_idx != value) { _idx = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string Type { get; set; } = "";

            [DefaultValue("")]
            public string Name { get; set; } = "";

            [DefaultValue("")]
            public string Unit { get; set; } = "";

            [DefaultValue("")]
            public string CentralSyncId { get; set; } = "";

            private string _Code = "";
            [DefaultValue("")]
            public string Code { get => _Code; set { if (_Code != value) { _Code = value; OnPropertyChanged(); } } }

            private double _price;
            private bool _taxincValue = true;

            private double _sQty;
            private double _iQty;
            private double _priceIncT;

            /// <summary>
            /// When TaxIncValue is true, a new price recomputes PriceIncTax from it and raises the
            /// notices. When TaxIncValue is false, the value is stored with no notice and
            /// PriceIncTax is left as it was.
            /// </summary>
            [DefaultValue(0.0)]
            public double Price { get => _price;
                set {
                    if (_price == value) return;
                    _price = value;
                    if (TaxIncValue) OnTaxincCalculation();
                }
            }

            /// <summary>
            /// Not serialized, so a row read back from JSON starts as true from the field
            /// initializer.
            /// </summary>
            [JsonIgnore]
            public bool TaxIncValue
            {
                get => _taxincValue;
                set
                {
                    if (_taxincValue == value) return;
                    _taxincValue = value;
                    OnPropertyChanged();
                }
            }

            [JsonIgnore]
            public double SQty { get => _sQty; set { if (_sQty != value) { _sQty = value; OnPropertyChanged(); } } }
            [JsonIgnore]
            public double IQty { get => _iQty; set { if (_iQty != value) { _iQty = value; OnPropertyChanged(); } } }

            /// <summary>
            /// Derives PriceIncTax from Price, through ZendeRixHelper.TaxCalc when there is a rate,
            /// or as an equal copy when the rate is 0. It writes the backing field rather than the
            /// PriceIncTax property, because that setter would call OnTaxExcludeCalc and the two
            /// methods would keep calling each other.
            /// </summary>
            public void OnTaxincCalculation()
            {
                OnPropertyChanged(nameof(TaxIncValue));
                OnPropertyChanged(nameof(VariantTax));
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(PriceIncTax));

                if (VariantTax != 0)
                {
                    _priceIncT = ZendeRixHelper.TaxCalc(_price, VariantTax, true);
                }
                else
                {
                    _priceIncT = _price;
                }

                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(PriceIncTax));
                OnPropertyChanged(nameof(idx));
                NotifyPriceFlags();
            }

            /// <summary>
            /// Inverse of OnTaxincCalculation: derives Price from PriceIncTax through
            /// ZendeRixHelper.ReverseCalc, or copies it when the rate is 0. It also writes the
            /// backing field, so the Price setter does not start OnTaxincCalculation.
            /// </summary>
            public void OnTaxExcludeCalc()
            {
                OnPropertyChanged(nameof(TaxIncValue));
                OnPropertyChanged(nameof(VariantTax));
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(PriceIncTax));

                if (VariantTax != 0)
                {
                    _price = ZendeRixHelper.ReverseCalc(_priceIncT, VariantTax);
                }
                else
                {
                    _price = _priceIncT;
                }
              


                OnPropertyChanged(nameof(PriceIncTax));
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(idx));
                NotifyPriceFlags();
            }

            /// <summary>
            /// When TaxIncValue is true, entering a tax-inclusive price recomputes Price from it.
            /// When TaxIncValue is false, the value is stored with no notice.
            /// </summary>
            [JsonIgnore]
            public double PriceIncTax { get => _priceIncT;
                set
                {
                    if (_priceIncT == value) return;
                    _priceIncT = value;
                    if (TaxIncValue) OnTaxExcludeCalc();
                }
            }

            /// <summary>
            /// Both flags compare against exactly 0, so any nonzero price counts as present;
            /// NotifyPriceFlags refreshes them whenever the prices are recomputed.
            /// </summary>
            [JsonIgnore]
            public bool PriceMissing => _price == 0;

            [JsonIgnore]
            public bool PriceIncTaxMissing => _priceIncT == 0;

            private void NotifyPriceFlags()
            {
                OnPropertyChanged(nameof(PriceMissing));
                OnPropertyChanged(nameof(PriceIncTaxMissing));
            }

           



       

            [DefaultValue(false)]
            public bool SingleCode { get; set; } = false;
            [DefaultValue(false)]
            public bool MultiCode { get; set; } = false;

            /// <summary>
            /// Identifiers that link this row to a Shopify variant; each setter raises a notice
            /// only on a real change.
            /// </summary>
            private string _shopifyVariantId = "";
            [DefaultValue("")]
            public string ShopifyVariantId
            {
                get => _shopifyVariantId;
                set { if (_shopifyVariantId != value) { _shopifyVariantId = value; OnPropertyChanged(); } }
            }
            private bool _shopifyPublished = false;
            [DefaultValue(false)]
            public bool ShopifyPublished
            {
                get => _shopifyPublished;
                set { if (_shopifyPublished != value) { _shopifyPublished = value; OnPropertyChanged(); } }
            }
            private long _shopifyInventoryItemId = 0;
            [DefaultValue(0)]
            public long ShopifyInventoryItemId
            {
                get => _shopifyInventoryItemId;
                set { if (_shopifyInventoryItemId != value) { _shopifyInventoryItemId = value; OnPropertyChanged(); } }
            }

            private string _jalrarixVariantId = "";
            [DefaultValue("")]
            public string JalrarixVariantId
            {
                get => _jalrarixVariantId;
                // A null value is stored as an empty string. Because null differs from the current
                // value, assigning null still runs the setter and raises a notice.
                set { if (_jalrarixVariantId != value) { _jalrarixVariantId = value ?? ""; OnPropertyChanged(); } }
            }

            /// <summary>
            /// Row tax rate, set from the owning ItemVariant by AddVariants and VarTaxChanged. When
            /// TaxIncValue is true, a change recomputes both prices through OnTaxPriceChanged. When
            /// it is false, the rate is stored silently and the prices stay as they were until
            /// InputChange runs.
            /// </summary>
            [JsonIgnore]
            public double VariantTax
            {
                get => _VariantTax;
                set
                {
                    if (_VariantTax == value) return;
                    _VariantTax = value;
                    if (TaxIncValue) OnTaxPriceChanged();
                }
            }
            private double _VariantTax;

            /// <summary>
            /// Recomputes both prices from Price regardless of TaxIncValue. PriceIncTax is derived
            /// first, then Price is derived back from it, so Price ends as whatever ReverseCalc
            /// returns for the new PriceIncTax. A Price of exactly 0 skips both steps and only
            /// raises notices, leaving PriceIncTax unchanged.
            /// </summary>
            public void InputChange()
            {
                OnPropertyChanged(nameof(TaxIncValue));
                OnPropertyChanged(nameof(VariantTax));
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(PriceIncTax));

                if (_price != 0)
                {
                    OnTaxincCalculation();
                    OnTaxExcludeCalc();

                }
                OnPropertyChanged(nameof(TaxIncValue));
                OnPropertyChanged(nameof(VariantTax));
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(idx));
                OnPropertyChanged(nameof(PriceIncTax));
                NotifyPriceFlags();
            }

            /// <summary>
            /// Performs the same recomputation as InputChange and is reached from the VariantTax
            /// setter; only the order of the trailing notices differs.
            /// </summary>
            public void OnTaxPriceChanged()
            {
                OnPropertyChanged(nameof(TaxIncValue));
                OnPropertyChanged(nameof(VariantTax));
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(PriceIncTax));

                if (_price != 0)
                {
                    OnTaxincCalculation();
                    OnTaxExcludeCalc();

                }
                OnPropertyChanged(nameof(Price));
                OnPropertyChanged(nameof(PriceIncTax));
                OnPropertyChanged(nameof(TaxIncValue));
                OnPropertyChanged(nameof(VariantTax));
                OnPropertyChanged(nameof(idx));
                NotifyPriceFlags();
            }

            /// <summary>
            /// Holds the barcode being typed before AddCodeList commits it. It is created on first
            /// read, so the getter never returns null.
            /// </summary>
            [JsonIgnore]
            public VariantCode MultiCodeTemp
            {
                get => _MultiCodeTemp ?? (_MultiCodeTemp = new VariantCode());
                set
                {
                    if (_MultiCodeTemp == value) return;
                    _MultiCodeTemp = value;
                    OnPropertyChanged();
                }
            }
            private VariantCode _MultiCodeTemp;

            /// <summary>
            /// Created on first read. The setter replaces the list without raising a notice and
            /// without updating Qty.
            /// </summary>
            public ObservableCollection<VariantCode> CodeList
            {
                get => _CodeList ?? (_CodeList = new ObservableCollection<VariantCode>());
                set { _CodeList = value; }
            }
            private ObservableCollection<VariantCode> _CodeList;

                  
            /// <summary>
            /// A new RelayCommand is built on each read, so a binding that reads the property again
            /// gets a different instance.
            /// </summary>
            [JsonIgnore]
            public ICommand DeleteChipValueCommand => new RelayCommand<VariantCode>(DeleteChipValue);

            /// <summary>
            /// Removes the given code by reference. If that instance is not in the list, it removes
            /// the first entry whose Code is exactly equal, case and spaces included, unlike the
            /// trimmed, case-insensitive duplicate check in AddCodeList. Qty then follows the list
            /// size, as in SyncCodeCount.
            /// </summary>
            public void DeleteChipValue(VariantCode SelectedCode)
            {
                if (CodeList == null || SelectedCode == null) return;

                bool removed = CodeList.Remove(SelectedCode);

                if (!removed)
                {
                    var match = CodeList.FirstOrDefault(x => x.Code == SelectedCode.Code);
                    if (match != null)
                        CodeList.Remove(match);
                }


                Qty = CodeList.Count;

            }

            /// <summary>
            /// The getter never yields null, so this is true only when at least one code is
            /// present, and an empty list is left out of the JSON.
            /// </summary>
            public bool ShouldSerializeCodeList() => CodeList?.Count > 0;
            /// <summary>
            /// Commits MultiCodeTemp. The code is trimmed and blank input is refused. A code that
            /// matches an existing one after trimming and ignoring case is refused with an alert;
            /// for example " ab1" is rejected when "AB1" exists. A copy is stored, so disposing the
            /// temp, which blanks its Code for the next entry, does not blank the stored entry.
            /// Returns true only when a code was added.
            /// </summary>
            public bool AddCodeList()
            {
                string inputCode = MultiCodeTemp?.Code?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(inputCode))
                    return false;

                if (CodeList?.Any(x => (x.Code ?? "").Trim().Equals(inputCode, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    MessageBox2.GetService().Alert("Code already exists add new code", "Duplicate code", MessageType.Notification);
                    return false;
                }

                MultiCodeTemp.Code = inputCode;
                CodeList?.Add(MultiCodeTemp.ShallowCopy());
                MultiCodeTemp.Dispose();
                SyncCodeCount();
                return true;
            }

            /// <summary>
            /// Runs the same checks as the parameterless overload but adds the given instance
            /// itself, trimming its Code in place. A null argument yields an empty code and returns
            /// false.
            /// </summary>
            public bool AddCodeList(VariantCode data)
            {
                string inputCode = data?.Code?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(inputCode))
                    return false;

                if (CodeList?.Any(x => (x.Code ?? "").Trim().Equals(inputCode, StringComparison.OrdinalIgnoreCase)) == true)
                {
                    MessageBox2.GetService().Alert("Code already exists add new code", "Duplicate code", MessageType.Notification);
                    return false;
                }

                data.Code = inputCode;
                CodeList?.Add(data);
                SyncCodeCount();
                return true;
            }

            /// <summary>
            /// Qty is resynced even when data was not in the list.
            /// </summary>
            public void RemoveCodeList(VariantCode data) 
            { 
                CodeList?.Remove(data);
                SyncCodeCount();
            }

            public void ClearCodeList() 
            { 
                CodeList?.Clear();
                SyncCodeCount();
            }

            /// <summary>
            /// Qty mirrors the number of codes; for example, three codes give a Qty of 3.
            /// </summary>
            private void SyncCodeCount()
            {
                Qty = CodeList?.Count ?? 0;
            }

            [DefaultValue(0)]
            public double Qty { get => _Qty; set { if (_Qty != value) { _Qty = value; OnPropertyChanged(); } } }
            private double _Qty;

            /// <summary>
            /// Blanks the row for reuse. Price is zeroed before PriceIncTax, and when TaxIncValue
            /// is true each of those assignments that changes a value recomputes the other price.
            /// TaxIncValue, VariantTax, CentralSyncId and the Shopify and Jalrarix identifiers keep
            /// their values. ClearCodeList already sets Qty to 0 before the explicit reset.
            /// </summary>
            public void Dispose()
            {
                Type = "";
                Name = "";
                Unit = "";
                Code = "";
                Price = 0;
                SingleCode = false;
                MultiCode = false;
                IQty = 0;
                SQty = 0;
                MultiCodeTemp.Dispose();
                ClearCodeList();
                Qty = 0;
                PriceIncTax = 0;
                idx = 0;
    }

            /// <summary>
            /// MemberwiseClone would leave the clone sharing CodeList and MultiCodeTemp with the
            /// source, so both are replaced with copies. Codes are re-added through AddCodeList, so
            /// each is trimmed and checked again: a source list holding two codes that differ only
            /// in case or spacing yields a clone with one of them, and an alert is shown. When at
            /// least one code is added, the clone's Qty is set to its code count; with no codes,
            /// Qty is copied unchanged.
            /// </summary>
            public PurchaseVariants ShallowCopy()
            {
                var clone = (PurchaseVariants)MemberwiseClone();
                clone.MultiCodeTemp = MultiCodeTemp.ShallowCopy();
                clone.CodeList = new ObservableCollection<VariantCode>();  // Create a deep copy of CodeList
                foreach (var code in CodeList)
                {
                    clone.AddCodeList(code.ShallowCopy());  // Add copied variant codes
                }
                return clone;  
            }

            /// <summary>
            /// A single barcode entry in a row's CodeList; the same type serves as the input holder
            /// MultiCodeTemp.
            /// </summary>
            public class VariantCode : IDisposable, INotifyPropertyChanged
            {
                private string _Code = "";

                public event PropertyChangedEventHandler PropertyChanged;
                protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

                [DefaultValue("")]
                public string Code { get => _Code; set { if (_Code != value) { _Code = value; OnPropertyChanged(); } } }

                /// <summary>
                /// Only Code needs copying, and a string needs no deeper copy.
                /// </summary>
                public VariantCode ShallowCopy() { return (VariantCode)MemberwiseClone(); }
                public void Dispose() { Code = ""; }
            }

           
        }


        public partial class inventoryMoreModel : INotifyPropertyChanged, INotifyCollectionChanged, IDisposable
        {
            /// <summary>
            /// Backing field for Dimen, created on the first read of the property.
            /// </summary>
            private InvCubicFeet _Dimen;

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public event NotifyCollectionChangedEventHandler CollectionChanged;

            /// <summary>
            /// Raises CollectionChanged for a single-item change. The
            /// NotifyCollectionChangedEventArgs constructor used here accepts only Add, Remove or
            /// Reset, and for Reset the item must be null; any other action throws.
            /// </summary>
            protected void OnCollectionChanged(NotifyCollectionChangedAction action, object item)
            {
                CollectionChanged?.Invoke(
                    this,
                    new NotifyCollectionChangedEventArgs(action, item)
                );
            }

            /// <summary>
            /// Never returns null, because the first read creates an empty InvCubicFeet. The setter
            /// accepts null, and the next read then creates a new instance.
            /// </summary>
            public InvCubicFeet Dimen
            {
                get => _Dimen ?? (_Dimen = new InvCubicFeet());
                set
                {
                    if (_Dimen == value) return;
                    _Dimen = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Reading Dimen here creates it if absent. It is written only when serializing it with
            /// ZendeRixHelper.JsonSettings yields something other than an empty object.
            /// </summary>
            public bool ShouldSerializeDimen() =>
                Newtonsoft.Json.JsonConvert.SerializeObject(Dimen, ZendeRixHelper.JsonSettings) != "{}";


            /// <summary>
            /// The properties below share one pattern: each setter returns early when the value is
            /// unchanged, so PropertyChanged fires only on a real change.
            /// </summary>
            [DefaultValue("")]
            public string CostCenter
            {
                get => _cost_center;
                set
                {
                    if (_cost_center == value) return;
                    _cost_center = value;
                    OnPropertyChanged();
                }
            }

            ///Return inv
            [DefaultValue("")]
            public string RetInvNo
            {
                get => _retInvNo;
                set
                {
                    if (_retInvNo == value) return;
                    _retInvNo = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string RetBillNo
            {
                get => _retBillNo;
                set
                {
                    if (_retBillNo == value) return;
                    _retBillNo = value;
                    OnPropertyChanged();
                }
            }


            /// <summary>
            /// A null assignment is stored as an empty string, so reads never see null once this
            /// setter has run.
            /// </summary>
            [DefaultValue("")]
            public string LossType
            {
                get => _lossType;
                set
                {
                    if (_lossType == value) return;
                    _lossType = value ?? "";
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Kept as text; the setter neither parses nor checks the date format.
            /// </summary>
            [DefaultValue("")]
            public string RetBillDate
            {
                get => _retBillDate;
                set
                {
                    if (_retBillDate == value) return;
                    _retBillDate = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Plain auto-property, so changes to it raise no PropertyChanged.
            /// </summary>
            [DefaultValue(false)]
            public bool StockByGrn { get; set; } = false;


            /// <summary>
            /// Pairs with IncPrice, but the two setters are independent and neither recomputes the
            /// other.
            /// </summary>
            [DefaultValue(false)]
            public bool IncTax
            {
                get => _incTax;
                set
                {
                    if (_incTax == value) return;
                    _incTax = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(0.0)]
            public double IncPrice
            {
                get => _incPrice;
                set
                {
                    if (_incPrice == value) return;
                    _incPrice = value;
                    OnPropertyChanged();
                }
            }

            private bool _incTax;
            private double _incPrice;


            /// <summary>
            /// A null assignment is stored as an empty string.
            /// </summary>
            [DefaultValue("")]
            public string FxCur
            {
                get => _fxCur;
                set
                {
                    if (_fxCur == value) return;
                    _fxCur = value ?? "";
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// FxRate, FxUnit and FxTotal are stored independently; none of their setters derives
            /// one value from another.
            /// </summary>
            [DefaultValue(0.0)]
            public double FxRate
            {
                get => _fxRate;
                set
                {
                    if (_fxRate == value) return;
                    _fxRate = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue(0.0)]
            public double FxUnit
            {
                get => _fxUnit;
                set
                {
                    if (_fxUnit == value) return;
                    _fxUnit = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue(0.0)]
            public double FxTotal
            {
                get => _fxTotal;
                set
                {
                    if (_fxTotal == value) return;
                    _fxTotal = value;
                    OnPropertyChanged();
                }
            }

            private double _fxRate;
            private double _fxUnit;
            private double _fxTotal;

            /// <summary>
            /// SalesTax, SaleIncTax and SaleIncPrice are also stored independently, with no price
            /// recomputation between them.
            /// </summary>
            [DefaultValue(0.0)]
            public double SalesTax
            {
                get => _salesTax;
                set
                {
                    if (_salesTax == value) return;
                    _salesTax = value;
                    OnPropertyChanged();
                }
            }
            private double _salesTax;

            [DefaultValue(false)]
            public bool SaleIncTax
            {
                get => _saleIncTax;
                set
                {
                    if (_saleIncTax == value) return;
                    _saleIncTax = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(0.0)]
            public double SaleIncPrice
            {
                get => _saleIncPrice;
                set
                {
                    if (_saleIncPrice == value) return;
                    _saleIncPrice = value;
                    OnPropertyChanged();
                }
            }

            private bool _saleIncTax;
            private double _saleIncPrice;

            [DefaultValue(false)]
            public bool WholesaleIncTax
            {
                get => _wholesaleIncTax;
                set
                {
                    if (_wholesaleIncTax == value) return;
                    _wholesaleIncTax = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(0.0)]
            public double WholesaleIncPrice
            {
                get => _wholesaleIncPrice;
                set
                {
                    if (_wholesaleIncPrice == value) return;
                    _wholesaleIncPrice = value;
                    OnPropertyChanged();
                }
            }

            private bool _wholesaleIncTax;
            private double _wholesaleIncPrice;

            [DefaultValue(false)]
            public bool SalesTaxSaved
            {
                get => _salesTaxSaved;
                set
                {
                    if (_salesTaxSaved == value) return;
                    _salesTaxSaved = value;
                    OnPropertyChanged();
                }
            }
            private bool _salesTaxSaved;

            [DefaultValue(0.0)]
            public double BillDiscountAlloc
            {
                get => _billDiscountAlloc;
                set
                {
                    if (_billDiscountAlloc == value) return;
                    _billDiscountAlloc = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Newtonsoft.Json calls this and leaves the field out when it is exactly 0, whatever
            /// the DefaultValueHandling setting.
            /// </summary>
            public bool ShouldSerializeBillDiscountAlloc() =>
                _billDiscountAlloc != 0;
            private double _billDiscountAlloc;

            [DefaultValue(0.0)]
            public double LastPurchaseUnitCost
            {
                get => _lastPurchaseUnitCost;
                set
                {
                    if (_lastPurchaseUnitCost == value) return;
                    _lastPurchaseUnitCost = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Omits a zero last purchase cost from the JSON in the same way.
            /// </summary>
            public bool ShouldSerializeLastPurchaseUnitCost() =>
                _lastPurchaseUnitCost != 0;
            private double _lastPurchaseUnitCost;

            [DefaultValue(0.0)]
            public double LandedUnitCost
            {
                get => _landedUnitCost;
                set
                {
                    if (_landedUnitCost == value) return;
                    _landedUnitCost = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Omits a zero landed cost from the JSON in the same way.
            /// </summary>
            public bool ShouldSerializeLandedUnitCost() =>
                _landedUnitCost != 0;
            private double _landedUnitCost;

            private DateTime? _ReminderDate;

            private bool _allowSales;

            private bool _IsBatch;

            private BatchDetails _Batch;

            private ObservableCollection<BatchDetails> _batchList;

            private ObservableCollection<BatchDetails> _batchSplits;

            private bool _Expiry;

            private bool _isEdit;

            private int _Sticker;
    
            private bool _chkPrintBarcode;

            private bool _hasvaiant;

            private int _Vidx;

            private double _vQty;

            #region Variant

            private UoMValue _UnitOfFree;

            #endregion

            /// <summary>
            /// The declared default is 1.0, not 0, so whether a value of 1.0 is omitted or filled
            /// in depends on the DefaultValueHandling in the serializer settings in use.
            /// </summary>
            [DefaultValue(1.0)]
            public double Bundle
            {
                get => _bundle;
                set
                {
                    if (_bundle == value) return;
                    _bundle = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
