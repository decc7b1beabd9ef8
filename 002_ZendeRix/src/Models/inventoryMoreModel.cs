/*
 * Models for the purchase side: an extra-details record (inventoryMoreModel) with location, batch,
 * variant, unit, foreign-currency and chained discount fields; a purchase document (InvetoryList)
 * holding InvetoryItem lines; bill-level charges, TCS/TDS, foreign charges and payment
 * (InvetoryMore); report and print rows; a list-screen model (InventoryListModel) whose commands
 * load, convert, disable or reprint orders and goods receipts through PelbeVanInventoryHelper and
 * PelbeVanDb; dimensions (InvCubicFeet); and variant generation (ItemVariant, PurchaseVariants).
 * Setters raise PropertyChanged and derived totals are recomputed on read. Most classes pair
 * ShallowCopy, which copies nested collections, with Dispose, which resets fields through setters
 * for reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using ZendeRix.Constants;
using System.Windows.Input;
using System.Data;
using ZendeRix.Constants;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.StockAvailableModel;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using ZendeRix.cs;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;


namespace ZendeRix.Models
{
    public partial class InvetoryModel
    {
        public partial class inventoryMoreModel: INotifyPropertyChanged,IDisposable
        {
            [DefaultValue("")]
            public string CentralSyncId { get; set; } = "";

            [DefaultValue("")]
            public string GrnRef { get; set; } = "";

            /// <summary>
            /// Backing fields for CostCenter, RetInvNo, RetBillNo, LossType, RetBillDate and FxCur.
            /// They start as empty strings, matching the DefaultValue("") on each property.
            /// </summary>
            private string _cost_center = "";

            private string _retInvNo = "";

            private string _retBillNo = "";

            private string _lossType = "";

            private string _retBillDate = "";

            private string _fxCur = "";

            /// <summary>
            /// Starts at 1, the same as Bundle's DefaultValue and the value Dispose restores.
            /// </summary>
            private double _bundle=1;
            
            [DefaultValue(null)]
            public DateTime? ReminderDate
            {
                get { return _ReminderDate; }
                set { if (_ReminderDate == value) return; _ReminderDate = value;OnPropertyChanged(); }
            }


            private string _Remarks="";
            [DefaultValue("")]
            public string Remarks
            {
                get { return _Remarks; }
                set { if (_Remarks == value) return; _Remarks = value;OnPropertyChanged("Remarks"); }
            }

            /// <summary>
            /// Starts as "Main Stock", the same text as its DefaultValue and the value Dispose
            /// restores. Every change also runs LocationCardVis.
            /// </summary>
            private string _location = "Main Stock";
            [DefaultValue("Main Stock")]
            public string Location
            {
                get { return _location; }
                set 
                {
                    if (_location == value) 
                        return; 
                    _location = value;OnPropertyChanged("Location");
                    LocationCardVis(); 
                }
            }
  
            private string _locationid = "";

            [DefaultValue("")]
            public string LocationId
            {
                get { return _locationid; }
                // After the new warehouse id is stored, any batch location left from another
                // warehouse is cleared, so the batch never keeps a location from outside the
                // selected one.
                set 
                { 
                    if (_locationid == value) 
                        return; _locationid = value;
                    OnPropertyChanged("LocationId");
                    ForgetForeignSubLocation();
                }
            }
            // Clears Batch location/rack fields whose ID no longer matches
            // the active warehouse.
            private void ForgetForeignSubLocation()
            {
                // Reads the _Batch field rather than the Batch property, so no BatchDetails is
                // created here. With no batch, or a batch without a location, there is nothing to
                // clear.
                if (_Batch?.LocationId == null) return;

                var iLoc = PelbeVanItemHelper.ExtractLocationNumericId(_Batch.LocationId);
                var iHd = PelbeVanItemHelper.ExtractLocationNumericId(_locationid);
                // Both ids go through PelbeVanItemHelper.ExtractLocationNumericId, so they are
                // compared by the value that helper extracts rather than as raw strings.
                if (iLoc == iHd) return;

                // Only the batch's location id, location name and rack are cleared; the batch
                // number and other batch data stay.
                _Batch.LocationId = null;
                _Batch.Location = "";
                _Batch.Rack = "";
            }



            [DefaultValue(false)]
            public bool AllowSales
            {
                get { return _allowSales; }
                set { if (_allowSales == value) return; _allowSales = value;OnPropertyChanged(); }
            }

            /// <summary>
            /// Turns AllowSales on whenever a non-empty location is set but never turns it off;
            /// only Dispose or a direct assignment clears it. The Location and AllowSales notices
            /// are raised again here even when nothing changed.
            /// </summary>
            public void LocationCardVis()
            {
                OnPropertyChanged("Location");

                if (!string.IsNullOrEmpty(_location))
                {
                    AllowSales = true;
                }
                OnPropertyChanged("AllowSales");

            }
            [JsonIgnore]
            public bool IsBatch
            {
                get { return _IsBatch; }
                set { if (_IsBatch == value) return; _IsBatch = value;OnPropertyChanged(); }
            }

            /// <summary>
            /// Created on first read, so ShouldSerializeBatch, ShallowCopy and Dispose always have
            /// an object to work on.
            /// </summary>
            public BatchDetails Batch
            {
                get { return _Batch ??= new(); }
                set { if (_Batch == value) return; _Batch = value; OnPropertyChanged();}
            }


            /// <summary>
            /// Newtonsoft calls this before writing Batch. It serializes Batch with the shared
            /// settings and writes it only when the result is more than an empty object. Reading
            /// Batch here creates it if it is missing.
            /// </summary>
            public bool ShouldSerializeBatch() => JsonConvert.SerializeObject(Batch, ZendeRixHelper.JsonSettings) != "{}";


            /// <summary>
            /// Not saved to JSON and not replaced in ShallowCopy, so a copy shares this list with
            /// the original.
            /// </summary>
            [JsonIgnore]
            public ObservableCollection<BatchDetails> BatchList{get { return _batchList ??= new(); }set { _batchList = value; }} 



            [DefaultValue("")]
            public string BatchGroup { get; set; } = "";

            [DefaultValue("")]
            public string VariantGroup { get; set; } = "";

            /// <summary>
            /// Replacing the collection announces the four split-derived properties, but adding or
            /// removing items in the existing collection does not. Code that edits it in place must
            /// call NotifyBatchSplits.
            /// </summary>
            public ObservableCollection<BatchDetails> BatchSplits
            {
                get { return _batchSplits ??= new(); }
                set
                {
                    _batchSplits = value;
                    OnPropertyChanged();
                    NotifyBatchSplits();
                }
            }

            /// <summary>
            /// A single split is still saved, even though HasBatchSplits only reports true from two
            /// splits upward.
            /// </summary>
            public bool ShouldSerializeBatchSplits() => _batchSplits != null && _batchSplits.Count > 0;


            /// <summary>
            /// True only with two or more splits. With one split, the summaries below fall back to
            /// Batch.
            /// </summary>
            [JsonIgnore]
            public bool HasBatchSplits => _batchSplits != null && _batchSplits.Count > 1;

            /// <summary>
            /// Sums Qty over all splits. Gives 0 when no split list has been created.
            /// </summary>
            [JsonIgnore]
            public double BatchSplitsQty => _batchSplits == null ? 0 : _batchSplits.Sum(x => x.Qty);

            /// <summary>
            /// With several splits, each split contributes its BatchNo, or its Rack when the batch
            /// number is blank, and blanks and repeats are dropped. Splits (B1,R1), (blank,R2) and
            /// (B1,R3) give "B1, R2".
            /// </summary>
            [JsonIgnore]
            public string BatchSummary
            {
                get
                {
                    if (!HasBatchSplits)
                        return Batch?.BatchNo ?? "";

                    return string.Join(", ", _batchSplits.Select(x =>
                        !string.IsNullOrWhiteSpace(x.BatchNo) ? x.BatchNo : x.Rack)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct());
                }
            }

            /// <summary>
            /// Lists the distinct non-blank racks of all splits. The splits in the BatchSummary
            /// example give "R1, R2, R3".
            /// </summary>
            [JsonIgnore]
            public string RackSummary
            {
                get
                {
                    if (!HasBatchSplits)
                        return Batch?.Rack ?? "";

                    return string.Join(", ", _batchSplits.Select(x => x.Rack)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct());
                }
            }

            /// <summary>
            /// Announces the four properties computed from _batchSplits. Call it after any in-place
            /// edit of the split list.
            /// </summary>
            public void NotifyBatchSplits()
            {
                OnPropertyChanged(nameof(HasBatchSplits));
                OnPropertyChanged(nameof(BatchSplitsQty));
                OnPropertyChanged(nameof(BatchSummary));
                OnPropertyChanged(nameof(RackSummary));
            }

            public bool Expiry
            {
                get { return _Expiry; }
                set { if (_Expiry == value) return; _Expiry = value; OnPropertyChanged(); }
            }


            private string _supplier = "";
            [JsonIgnore]
            public string Supplier
            {
                get { return _supplier; }
                set { if (_supplier == value) return; _supplier = value; OnPropertyChanged();}
            }
            [JsonIgnore]
            public bool IsEdit
            {
                get { return _isEdit; }
                set { if (_isEdit == value) return; _isEdit = value; OnPropertyChanged(); }
            }

            private string _supid = "";
            [JsonIgnore]
            public string SupId
            {
                get { return _supid; }
                set { if (_supid == value) return; _supid = value; OnPropertyChanged();}
            }


            /// <summary>
            /// Read from the access-limit settings once, when the object is constructed. Later
            /// changes to those settings do not reach an existing object.
            /// </summary>
            private bool _shownProfit = PelbevanPref._accessLimit.Inv.inventoryProf;
            [JsonIgnore]
            public bool ShownProfit
            {
                get { return _shownProfit; }
                set { if (_shownProfit == value) return; _shownProfit = value; OnPropertyChanged(); }
            }


            /// <summary>
            /// Every change also runs StickerCount, which may switch chkPrintBarcode on.
            /// </summary>
            [DefaultValue(0)]
            public int Sticker
            {
                get { return _Sticker; }
                set { if (_Sticker == value) return; _Sticker = value; OnPropertyChanged(); StickerCount();}
            }
            [JsonIgnore]
            public bool chkPrintBarcode
            {
                get { return _chkPrintBarcode; }
                set { if (_chkPrintBarcode == value) return; _chkPrintBarcode = value;OnPropertyChanged(); }
            }

            
            /// <summary>
            /// A positive sticker count switches barcode printing on. Setting the count back to 0
            /// leaves chkPrintBarcode as it was.
            /// </summary>
            public void StickerCount()
            {
                OnPropertyChanged(nameof(Sticker)); 
                if(_Sticker > 0)
                {
                    chkPrintBarcode = true;
                    OnPropertyChanged(nameof(chkPrintBarcode)); 
                }
            }

            private string _VType = "";
            [DefaultValue("")]
            public string VType
            {
                get { return _VType; }
                set { if (_VType == value) return; _VType = value; OnPropertyChanged(); }
            }
            

            [DefaultValue(false)]
            public bool HasVariant
            {
                get { return _hasvaiant; }
                set { if (_hasvaiant == value) return; _hasvaiant = value; OnPropertyChanged(); }
            }
            

            private string _VName = "";
            [DefaultValue("")]
            public string VName
            {
                get { return _VName; }
                set { if (_VName == value) return; _VName = value; OnPropertyChanged(); }
            }

            [DefaultValue(0)]
            public int VIdx
            {
                get { return _Vidx; }
                set { if (_Vidx == value) return; _Vidx = value; OnPropertyChanged(); }
            }


            private string _Vcode = "";
            [DefaultValue("")]
            public string VCode
            {
                get { return _Vcode; }
                set { if (_Vcode == value) return; _Vcode = value; OnPropertyChanged(); }
            }


            [DefaultValue(0d)]
            public double VQty
            {
                get { return _vQty; }
                set { if (_vQty == value) return; _vQty = value; OnPropertyChanged(); }
            }


            [JsonIgnore]
            public bool SingleCode {get;set;}= false; 
            [JsonIgnore]
            public bool MultiCode { get; set; } = false;

            /// <summary>
            /// A plain auto-property, so assigning it raises no notice, unlike UnitOfFree.
            /// </summary>
            public UoMValue UnitOfMain { get; set; }
            /// <summary>
            /// Written only when it serializes to something other than an empty object. Serializing
            /// null gives "null", not "{}", so a null unit still passes this test.
            /// </summary>
            public bool ShouldSerializeUnitOfMain() => JsonConvert.SerializeObject(UnitOfMain, ZendeRixHelper.JsonSettings) != "{}";

            public UoMValue UnitOfFree
            {
                get { return _UnitOfFree; }
                set { if (_UnitOfFree == value) return; _UnitOfFree = value; OnPropertyChanged(); }
            }

            public bool ShouldSerializeUnitOfFree() => JsonConvert.SerializeObject(UnitOfFree, ZendeRixHelper.JsonSettings) != "{}";




            #region Discount

            /// <summary>
            /// Initialised from the outer class's _inventorySetting.IsSale at construction. Dispose
            /// reads that setting again.
            /// </summary>
            private bool _IsSale = _inventorySetting.IsSale;
            [DefaultValue(false)]
            public bool IsSale
            {
                get { return _IsSale; }
                set { if (_IsSale == value)   return; _IsSale = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// Base amount for the first extra discount step. It starts at 1000 until the owner
            /// assigns the real taxable value, and it is not saved to JSON.
            /// </summary>
            private double _Taxable= 1000f;
            [JsonIgnore]
            public double Taxable
            {
                get { return _Taxable; }
                set { if (_Taxable == value) return; _Taxable = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// An empty discount list is left out of the JSON.
            /// </summary>
            public bool ShouldSerializeExtraDisc() => ExtraDisc.Any();
            public ObservableCollection<AdditionalDiscountSingle>  ExtraDisc { get; set; } = new ();
            /// <summary>
            /// Appends a discount step to the chain, numbered one past the current count. The first
            /// step's base is Taxable; each later step's base is the previous step's base minus its
            /// amount. With Taxable 1000 and a first step of 10% (amount 100), the second step
            /// starts from 900.
            /// </summary>
            public void AddExtraDisc(AdditionalDiscountSingle data)
            { 
                data.OdrNo = ExtraDisc.Count + 1;
                if (ExtraDisc.Count == 0)
                {
                    data.Taxable = Taxable;
                }
                else if (data.OdrNo > 1 && ExtraDisc.Where(x => x.OdrNo == data.OdrNo - 1).Any())
                {
                    // The predecessor is found by order number. This works because DeleteExtraDisc
                    // renumbers the steps from 1 without gaps.
                    data.Taxable = ExtraDisc.Where(x => x.OdrNo == data.OdrNo - 1).First().Taxable - ExtraDisc.Where(x => x.OdrNo == data.OdrNo - 1).First().Amt;
                }
                data.Name = "In Bill Disc. "+ data.OdrNo;
                // A copy is stored and the caller's object is then reset by Dispose, so the same
                // entry object can be used for the next step. RefreshExtraDisc then recomputes the
                // bases and announces the totals.
                ExtraDisc.Add(data.ShallowCopy());
                data.Dispose();
                RefreshExtraDisc();
            }

            /// <summary>
            /// Builds a new RelayCommand bound to DeleteExtraDisc on every read.
            /// </summary>
            [JsonIgnore]
            public System.Windows.Input.ICommand DeleteExtraDiscCommand => new RelayCommand<AdditionalDiscountSingle>(DeleteExtraDisc);

            /// <summary>
            /// Null is ignored. After removal the remaining steps are renumbered 1, 2, 3 in their
            /// old order, and RefreshExtraDisc rebuilds each base. Removing step 2 of 3 turns old
            /// step 3 into step 2, with its base taken from step 1.
            /// </summary>
            public void DeleteExtraDisc(AdditionalDiscountSingle entry)
            {
                if (entry == null) return;
                ExtraDisc.Remove(entry);
                int n = 1;
                foreach (var x in ExtraDisc.OrderBy(x=>x.OdrNo))
                {
                    x.OdrNo = n;
                    n++;
                }
                RefreshExtraDisc();
            }
            [JsonIgnore]
            public bool BlockEditMainDisc { get { return ExtraDisc.Count < 2; }}

            /// <summary>
            /// Walks the steps in order, so each step's predecessor is already updated when its own
            /// base is computed. A step whose base changes recalculates its amount or percentage,
            /// and then every derived total is announced.
            /// </summary>
            public void RefreshExtraDisc()
            {
                foreach (var x in ExtraDisc.OrderBy(x=>x.OdrNo))
                {
                    // The conditional binds more loosely than the subtraction. Step 1 takes
                    // Taxable; any other step takes its predecessor's base minus its predecessor's
                    // amount, or 0 when no predecessor exists. A computed 0 is then dropped by the
                    // Taxable setter.
                    double newtaxable = x.OdrNo == 1 ? Taxable : (ExtraDisc.Where(prev => prev.OdrNo == x.OdrNo - 1).Any() ? ExtraDisc.Where(prev => prev.OdrNo == x.OdrNo - 1).First().Taxable : 0) - (ExtraDisc.Where(prev => prev.OdrNo == x.OdrNo - 1).Any() ? ExtraDisc.Where(prev => prev.OdrNo == x.OdrNo - 1).First().Amt : 0);
                    if (x.Taxable != newtaxable)
                    {
                        x.Taxable = newtaxable;
                        x.OnValueChanged(); // recalculate amt/per Row 
                    }
                }
                OnPropertyChanged("ExtraDisc");
                OnPropertyChanged("InitTaxable");
                OnPropertyChanged("TotalDiscAmt");
                OnPropertyChanged("TotalDiscPer");
                OnPropertyChanged("FinalTaxable");
                OnPropertyChanged("BlockEditMainDisc");
            }

            /// <summary>
            /// The base of the lowest-numbered step, which RefreshExtraDisc keeps equal to Taxable.
            /// With no steps it is Taxable itself.
            /// </summary>
            [JsonIgnore]
            public double InitTaxable {
                get
                {
                    return ExtraDisc.Any() ? ExtraDisc.MinBy(x => x.OdrNo).Taxable : Taxable;
                }
            }
            [JsonIgnore]
            public double TotalDiscAmt
            {
                get
                {
                    return ExtraDisc.Any() ? ExtraDisc.Sum(x => x.Amt) : 0;
                }
            }

            [JsonIgnore]
            public double TotalDiscPer
            {
                get
                {
                    return ExtraDisc.Any()? TotalDiscAmt / InitTaxable * 100 : 0;
                }
            }

            [JsonIgnore]
            public double FinalTaxable
            {
                get
                {
                    return ExtraDisc.Any() ? InitTaxable - TotalDiscAmt : 0;
                }
            }
            
            
            /// <summary>
            /// One step of the in-bill discount chain. OnValueChanged keeps amount and percentage
            /// consistent against Taxable. IsPercent records which of the two the user entered
            /// last, so recalculation keeps that one fixed.
            /// </summary>
            public class AdditionalDiscountSingle : INotifyPropertyChanged,IDisposable
            {
                public event PropertyChangedEventHandler? PropertyChanged;

                protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

                /// <summary>
                /// Newtonsoft honours these serialization callbacks. While the flag is set,
                /// OnValueChanged does nothing, so the stored Amt and Per are kept exactly as
                /// loaded instead of being recomputed from each other as properties arrive.
                /// </summary>
                [OnDeserializing]
                internal void OnDeserializing(StreamingContext context)=> IsDeserializing = true;

                [OnDeserialized]
                internal void OnDeserialized(StreamingContext context)=>IsDeserializing = false;
               
                bool IsDeserializing;
                double _AmountToBeDiscounted;
                [DefaultValue(0d)]
                public double Taxable
                {
                    get { return _AmountToBeDiscounted; }
                    set { if (value==0) return; _AmountToBeDiscounted = value; OnValueChanged(); }
                }
              
                private string _Name="";
                [DefaultValue("")]
                public string Name
                {
                    get { return _Name; }
                    set { if (_Name == value) return; _Name = value;OnPropertyChanged();}
                }
                
                private double _Amount=0;
                [DefaultValue(0d)]
                public double Amt
                {
                    get { return _Amount; }
                    set { if (_Amount == value) return; IsPercent = false;_Amount = value; OnValueChanged(); }
                }
                
                private double _Percent=0;
                [DefaultValue(0d)]
                public double Per
                {
                    get { return _Percent; }
                    set { if (_Percent == value) return; if (value > 100) return; if (value < 0) return;IsPercent = true; _Percent = value; OnValueChanged();}
                }
                [DefaultValue(true)]
                public bool IsPercent { get; set; }= true;

                /// <summary>
                /// In percentage mode, amount = base x percent / 100 (900 x 5 / 100 = 45). In
                /// amount mode, percent = amount x 100 / base (45 x 100 / 900 = 5). The backing
                /// fields are written directly so the setters do not flip IsPercent.
                /// </summary>
                internal void OnValueChanged()
                {
                    bool isper = IsPercent; // Preserve user selection type regardless of Property Change recalc
                    if (!IsDeserializing)
                    {
                        if (IsPercent)
                        {
                            _Amount = _AmountToBeDiscounted * _Percent / 100;
                        }
                        else
                        {
                            _Percent = (_Amount * 100)/ _AmountToBeDiscounted;
                        }
                        OnPropertyChanged("Amt");
                        OnPropertyChanged("Per");
                        OnPropertyChanged("Taxable");
                        IsPercent = isper;
                        OnPropertyChanged("IsPercent");
                    }
                }
                


                private int _OdrNo = 0;
                [DefaultValue(0)]
                public int OdrNo
                {
                    get { return _OdrNo; }
                    set { if (_OdrNo == value) return; _OdrNo = value;OnPropertyChanged(); }
                }
                /// <summary>
                /// Resets through the setters. Because the Taxable setter drops 0, the last base
                /// remains.
                /// </summary>
                public void Dispose()
                {
                    Taxable=0;
                    Name="";
                    Amt = 0;
                    Per = 0;
                    OdrNo = 0;
                    IsPercent = true;
                }

                /// <summary>
                /// MemberwiseClone also copies the PropertyChanged subscribers and the
                /// IsDeserializing flag.
                /// </summary>
                public AdditionalDiscountSingle ShallowCopy()
                {
                    return (AdditionalDiscountSingle)MemberwiseClone();
                }
            }

            #endregion



            /// <summary>
            /// Returns the record to its starting values through the setters so views refresh.
            /// ExtraDisc is cleared in place and RefreshExtraDisc then announces the discount
            /// totals; the split list is cleared and its derived values announced. Dimen and Batch
            /// are disposed in place rather than replaced. Members it does not touch, such as
            /// RetInvNo, LossType, the tax-inclusive prices and LandedUnitCost, keep their values.
            /// </summary>
            public void Dispose()
            {
                CentralSyncId = "";
                CostCenter = "";
                Bundle = 1;
                Remarks = "";
                Dimen?.Dispose();
                Location= "Main Stock";
                SupId = "";
                AllowSales = false;
                LocationId = "";
                VName = "";
                VType = "";
                VQty = 0;
                MultiCode = false;
                GrnRef = "";
                StockByGrn = false;
                VIdx = 0;
                VCode = "";
                HasVariant = false;
                SingleCode = false;
                Remarks = "";
                Supplier = string.Empty;
                ExtraDisc.Clear();
                Sticker = 0;
                UnitOfMain = null;
                UnitOfFree = null;
                chkPrintBarcode = false;
                IsSale = InvetoryModel._inventorySetting.IsSale;
                RefreshExtraDisc();
                ReminderDate = null;
                Batch?.Dispose();
                _batchSplits?.Clear();
                BatchGroup = "";
                VariantGroup = "";
                NotifyBatchSplits();
                Expiry = false;
                BillDiscountAlloc = 0;
                LastPurchaseUnitCost = 0;
                FxCur = "";
                FxRate = 0;
                FxUnit = 0;
                FxTotal = 0;
            }



            /// <summary>
            /// MemberwiseClone copies references, so Dimen, Batch, the split list, both units and
            /// ExtraDisc are each replaced with copies, while BatchList and the PropertyChanged
            /// subscribers stay shared. Discount steps are copied in order-number order. Reading
            /// Dimen and Batch here creates them on this record if they were missing.
            /// </summary>
            public inventoryMoreModel ShallowCopy()
            {
                var clone = (inventoryMoreModel)this.MemberwiseClone();
                clone.Dimen = Dimen?.ShallowCopy();
                clone.Batch= Batch?.ShallowCopy();
                clone._batchSplits = _batchSplits == null ? null : new ObservableCollection<BatchDetails>(_batchSplits.Select(x => x.ShallowCopy()));
                clone.UnitOfMain = UnitOfMain == null ? null : UnitOfMain.ShallowCopy();
                clone.UnitOfFree = UnitOfFree == null ? null : UnitOfFree.ShallowCopy();
                clone.ExtraDisc = new();
                foreach (var x in ExtraDisc.OrderBy(x=>x.OdrNo))
                {
                    clone.ExtraDisc.Add(x.ShallowCopy());
                }
                return clone;
            }

        
            private InvCubicFeet _Dimen;


            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }


            public event NotifyCollectionChangedEventHandler CollectionChanged;


            protected void OnCollectionChanged(NotifyCollectionChangedAction action, object item)
            {
                CollectionChanged?.Invoke(
                    this,
                    new NotifyCollectionChangedEventArgs(action, item)
                );
            }


            /// <summary>
            /// Created on first read, so the getter never returns null.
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



            [DefaultValue("")]
            public string LossType
            {
                get => _lossType;
                set
                {
                    if (_lossType == value) return;
                    // A null value is stored as an empty string.
                    _lossType = value ?? "";
                    OnPropertyChanged();
                }
            }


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


            [DefaultValue(false)]
            public bool StockByGrn { get; set; } = false;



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



            [DefaultValue("")]
            public string FxCur
            {
                get => _fxCur;
                set
                {
                    if (_fxCur == value) return;
                    // As with LossType, a null value is stored as an empty string.
                    _fxCur = value ?? "";
                    OnPropertyChanged();
                }
            }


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
            /// Newtonsoft writes BillDiscountAlloc only when it is non-zero. LastPurchaseUnitCost
            /// and LandedUnitCost below follow the same rule.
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


            
            private UoMValue _UnitOfFree;


            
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

    

        /// <summary>
        /// Report row whose values are all nullable and can be set only in an object initializer.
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
            /// <summary>
            /// Created empty on first read. Assigning a new collection raises no notice, so call
            /// ChengeData afterwards.
            /// </summary>
            ObservableCollection<InvetoryModel.InvetoryItem> _Data;
            public ObservableCollection< InvetoryModel.InvetoryItem> Data { get=>_Data ?? (_Data = new ObservableCollection<InvetoryModel.InvetoryItem>()); set=> _Data = value; }
            InvetoryModel.InvetoryMore _invetorymores;
            /// <summary>
            /// Header-level details for this document, created on first read. ShallowCopy does not
            /// copy it, so a copied list shares this object with the original.
            /// </summary>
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
            /// <summary>
            /// Edit buffer for the line being entered or edited. AddData and Dispose reset it
            /// through its Dispose rather than replacing it.
            /// </summary>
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
            /// Stores a copy, so later changes to the caller's stock record do not alter the saved
            /// one.
            /// </summary>
            public  void AddPreviousStockAvailable(StockAvailableModel data)
            {
                PreviousStockAvailable.Add(data.ShallowCopy());
            }
            /// <summary>
            /// True only when the document has lines and every line's moredetails.Status is exactly
            /// "Converted". A line with no moredetails counts as not converted, and an empty
            /// document gives false.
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
            /// Checked only when the document is not fully converted. Any line marked Converted or
            /// PartiallyConverted, or with UpdatedQty above 0, makes it partial. Three lines with
            /// one Converted give ConvertedLpo false and this true.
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
            /// Quantity sums over the lines, rounded to three places with halves away from zero.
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
            /// <summary>
            /// Raises no notice of its own directly. ChengeData announces BillNo along with the
            /// rest of the header and the totals.
            /// </summary>
            public string BillNo
            {
                get => _BillNo;
                set
                {
                    if (_BillNo == value) return;
                    _BillNo = value;
                    ChengeData();
                }
            }

            /// <summary>
            /// With lines, the rounded sum of their Qty. With no lines, the stored value, which
            /// starts at 1, so the setter only matters for an empty document.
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
            /// Sum of tax-inclusive selling price times Qty, rounded to currency decimals. With no
            /// lines it returns 1.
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
            /// Line totals with tax, plus shipment charge, additional charge and round-off, minus
            /// discount, rounded to four places. Lines of 500 and 300 with shipment 20, additional
            /// 10, round-off 0.5 and discount 30 give 800.5.
            /// </summary>
            public double totalSum => Math.Round(Data.Sum(x => x.TotalPricewithTax) + _invetorymore.ShipmentX.ShipmentCharge + _invetorymore.Additional + _invetorymore.Roundoff - _invetorymore.Discound, 4, MidpointRounding.AwayFromZero);

            private int _invId = 0;
            public string InvNo
            {
                get => _invNo;
                set
                {
                    if (_invNo == value) return;
                    _invNo = value;
                    OnPropertyChanged(nameof(InvNo));
                    // LpoDisplayNo depends on both InvNo and InvId, so either setter announces it.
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
            /// PrevInv is returned only when it starts with REQ in any letter case, so "req12"
            /// passes and "PO12" gives an empty string.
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
            /// InvNo when it is set; otherwise InvId when positive; otherwise empty. InvNo "" with
            /// InvId 42 shows "42".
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
            /// Reading an empty number starts LoadPurReqId without waiting for it and returns the
            /// current empty value. The fetched number arrives later through the setter and its
            /// change notice.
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
            private async Task LoadPurReqId()
            {
                if (_PurchaseReqNo == "")
                {
                    // Takes the largest stored number from its fourth character onward, adds one
                    // and prefixes "REQ00". With REQ007 stored, the query yields 8 and the new
                    // number is REQ008.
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
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion
        
            /// <summary>
            /// Stock records captured for this document. DisablePurchaseOrderAsync negates their
            /// held stock and sends them to UpdateStockAvailable.
            /// </summary>
            public List<StockAvailableModel> PreviousStockAvailable { get; set; } = new List<StockAvailableModel>();

            public List<string> _barnd = new List<string>();

            public List<string> _Company = new List<string>();

            public List<string> _IsSale = new List<string>();


            private string _BillNo = "";

            public DateTime Date { get; set; } = DateTime.Now;

            public DateTime DDate { get; set; } = DateTime.Now;

            public DateTime SDate { get; set; } = DateTime.Now;

            private double _Tqty = 1;

            private double _Tpqty = 1;


            private string _invNo = "";

            private bool _purchkNo = true;

            private string _PurchaseReqNo = "";

            public string Table { get; set; } = "Inventory";

            public string SupplierId { get; set; } = "";

            private string _Supplier = "";

            /// <summary>
            /// Starts from the shipment setting in SettingsModel, and Dispose reads that setting
            /// again.
            /// </summary>
            private bool _ShipmentDet = SettingsModel._PelbevanSet.shipment;

            private bool _ButtonEnable = true;

            public string cost_center { get; set; } = "";

            /// <summary>
            /// Same rounding rules as NewInventoryMdlist.totalSumRound, applied to totalSum and
            /// chosen by _invetorymore.ccc. The result is plain rounding to currency decimals
            /// unless RoundOff and every applicable flag are on. In that case totalSum is floored
            /// to a multiple of RoundOffBy.
            /// </summary>
            public double totalSumRound
            { get => PelbevanPref._orgRules.RoundOff
                        ? (!PelbevanPref._orgRules.RountOffCash && _invetorymore.ccc.ToLower() == "cash"
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero)
                        : (!PelbevanPref._orgRules.RountOffCredit && _invetorymore.ccc.ToLower() == "credit"
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero)
                        : (!PelbevanPref._orgRules.RountOffCard && _invetorymore.ccc.ToLower() == "card"
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal,MidpointRounding.AwayFromZero)
                        : (!PelbevanPref._orgRules.RountOffUPI && _invetorymore.ccc.ToLower() == "upi"
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero)
                        : (!PelbevanPref._orgRules.RountOffReturn
                        ? Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero)
                        : Math.Floor(totalSum / PelbevanPref._orgRules.RoundOffBy) * PelbevanPref._orgRules.RoundOffBy)))))
                        : Math.Round(totalSum, PelbevanPref._runtime._CurrencyList.CurrencyDecimal,MidpointRounding.AwayFromZero);
            }

            /// <summary>
            /// Same terms as totalSum, but rounded to currency decimals with Math.Round's default
            /// mode, which takes halves to the even digit rather than away from zero.
            /// </summary>
            public double TotalPriceWithAll => Math.Round(Data.Sum(x => x.TotalPricewithTax) + _invetorymore.Additional - _invetorymore.Discound + _invetorymore.ShipmentX.ShipmentCharge+ _invetorymore.Roundoff, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            /// <summary>
            /// Adds each line's MRP as stored, without multiplying by Qty, rounded to three places.
            /// </summary>
            public double TotalMRP => Math.Round(Data.Sum(x => x.MRP), 3);


            public bool PrintPurchase
            {
                get => _printPurchase;
                set
                {
                    if (_printPurchase == value)
                        return;
                    _printPurchase = value;
                    OnPropertyChanged(nameof(PrintPurchase));
                }
            }

            public string Supplier
            {
                get => _Supplier;
                set
                {
                    if (_Supplier == value)
                        return;

                    _Supplier = value;
                    ChengeData();
                }
            }

            public bool UISaveCard
            {
                get => _UISaveCard;
                set
                {
                    if (_UISaveCard == value)
                        return;
                    _UISaveCard = value;
                    OnPropertyChanged(nameof(UISaveCard));
                }
            }

            public bool ShipmentDet
            {
                get => _ShipmentDet;
                set
                {
                    if (_ShipmentDet == value)
                        return;

                    _ShipmentDet = value;
                    OnPropertyChanged(nameof(ShipmentDet));
                }
            }

            public bool RequiDisable
            {
                get => _RequiDisable;
                set
                {
                    if (_RequiDisable == value)
                        return;
                    _RequiDisable = value;
                    OnPropertyChanged(nameof(RequiDisable));
                }
            }

            public bool StockListIsopen
            {
                get => _StockListIsopen;
                set
                {
                    if (_StockListIsopen == value)
                        return;
                    _StockListIsopen = value;
                    OnPropertyChanged(nameof(StockListIsopen));
                }
            }

            public bool ShowMergeButtons
            {
                get => _showMergeButtons;
                set
                {
                    if (_showMergeButtons == value)
                        return;
                    _showMergeButtons = value;
                    OnPropertyChanged(nameof(ShowMergeButtons));
                }
            }

            /// <summary>
            /// Unrounded sums of quantity, carton quantity and line total, for callers that do
            /// their own rounding.
            /// </summary>
            public double ttlQty()
            {
                return Data.Sum(x => x.Qty);
            }

            public double ttlCtnQty()
            {
                return Data.Sum(x => x.CtnQty);
            }

            public double ttlSum()
            {
                return Data.Sum(x => x.TotalPrice);
            }


            /// <summary>
            /// Chooses a sum by property name and returns it unrounded; an unknown key gives 0. The
            /// TotalPriceWithAll key uses _invetorymore.Shipment and leaves out Roundoff, so it can
            /// differ from the TotalPriceWithAll property.
            /// </summary>
            public double Sumx(string key)
            {
                if (key == "TotalPrice")
                {
                    return Data.Sum(x => x.TotalPrice);
                }
                if (key == "Taxamd")
                {
                    return Data.Sum(x => x.Taxamd);
                }
                if (key == "TotalPricewithTax")
                {
                    return Data.Sum(x => x.TotalPricewithTax);
                }
                if (key == "TotalPriceWithAll")
                {
                    return Data.Sum(x => x.TotalPricewithTax) + _invetorymore.Additional - _invetorymore.Discound + _invetorymore.Shipment;
                }
                if (key == "Profit")
                {
                    return Data.Sum(x => x.Profit);
                }
                if (key == "Discount")
                {
                    return Data.Sum(x => x.itemDiscount);
                }
                return 0;
            }


            /// <summary>
            /// Puts a copy of the line in the edit buffer and leaves the line in Data, so editing
            /// the buffer does not touch the list.
            /// </summary>
            public void EditPurReq(InvetoryItem item)
            {
                _invetoryitem = item.ShallowCopy();

                OnPropertyChanged(nameof(Data));
            }

            /// <summary>
            /// Removes the line by reference; Remove ignores a line that is not in Data.
            /// </summary>
            public void DeletePurReq(InvetoryItem data)
            {
                Data?.Remove(data);
                OnPropertyChanged(nameof(Data));
            }

            /// <summary>
            /// Moves the line into the edit buffer: a copy becomes the buffer and the original
            /// leaves Data, so saving through AddData puts it back as a new entry.
            /// </summary>
            public void EditPurchaseOrder(InvetoryItem item)
            {
                _invetoryitem = item.ShallowCopy();
                _invetoryitem.Supplier = item.Supplier;
                _invetoryitem.Description = item.Description;
                Data?.Remove(item);
                OnPropertyChanged(nameof(Data));
            }


            /// <summary>
            /// Replaces the stored requisition. One SQL batch deletes every row with this
            /// requisition number and inserts one row per line, so re-saving an edited requisition
            /// leaves no old lines behind. Each line's moredetails gets the biller's staff id
            /// before it is serialized. After the log entry, the document is reset with Dispose.
            /// </summary>
            public async Task SavePurRequistion(bool print)
            {
                string BillerId = await PelbeVanDb.MySQLStringAsync("SELECT staff_id FROM login where id = '" + PelbeVanDb.MEs($"{PelbevanPref._runtime.LoginData.userId}") + "'", "");
                string InvoiceNo = PurchaseReqNo;
                string safeInvoiceNo = PelbeVanDb.MEs(InvoiceNo ?? "");
                string sql = " DELETE FROM purchaserequesition WHERE `PurchaseReqNo` = '" + safeInvoiceNo + "'; " +
                " INSERT INTO `purchaserequesition` (`Date`, `PurchaseReqNo`, `uid`, `Itemname`, `Qty`, `moredetails`) Values ";
                List<string> x = new List<string>();
                foreach (var item in Data)
                {
                    item.moredetails.BillerId = BillerId;
                    var moredetails = JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
                    // The date is written as yyyy-MM-dd, and the moredetails JSON is stored in its
                    // own column.
                    string sub = $"('{Date.ToString("yyyy-MM-dd")}', '{safeInvoiceNo}', '{PelbeVanDb.MEs(item.Itemuid)}', '{PelbeVanDb.MEs(item.NewItemname)}', '{item.Qty}', '{PelbeVanDb.MEs(moredetails)}')";
                    x.Add(sub);
                }
                sql += string.Join(", ", x) + "; ";
                await PelbeVanDb.MySQLWorkAsync(sql);
                // Grand total for the user log: line totals with tax, plus additional, shipment
                // and round-off, minus discount, left unrounded.
                var grandTotal = Data.Sum(x => x.TotalPricewithTax) + _invetorymore.Additional - _invetorymore.Discound + _invetorymore.Shipment + _invetorymore.Roundoff;

                // Insert into User_Logs
                await PelbeVanItemHelper.InsertUserLogs(InvoiceNo, (double)grandTotal, "Purchase Requisition", "purchaserequesition", "Active", Edit);

                Dispose();
            }


            /// <summary>
            /// Null is ignored. A copy of the line is added, so the edit buffer can be reset by
            /// Dispose straight after. Every total computed from Data is then announced.
            /// </summary>
            public void AddData(InvetoryItem invlist)
            {
                if (invlist == null)
                    return;


                Data?.Add(invlist.ShallowCopy());
                ChengeData();
                _invetoryitem?.Dispose();
                OnPropertyChanged(nameof(TQty));
                OnPropertyChanged(nameof(totalSumRound));
                OnPropertyChanged(nameof(TSP));
                OnPropertyChanged(nameof(TotalPrice));
                OnPropertyChanged(nameof(TotalTaxAmd));
                OnPropertyChanged(nameof(Data));
                OnPropertyChanged(nameof(TotalMRP));
                OnPropertyChanged(nameof(TotalPriceWithAll));
                OnPropertyChanged(nameof(ConvertedLpo));
                OnPropertyChanged(nameof(PartiallyConvertedLpo));
                OnPropertyChanged(nameof(TotalConvertedQty));
                OnPropertyChanged(nameof(TotalRemainingQty));
            }

            /// <summary>
            /// Resets the document for the next entry. Clearing PurchaseReqNo means the next read
            /// fetches a fresh number. Data and PreviousStockAvailable are cleared in place, and
            /// the buffer and header objects are reset through their own Dispose.
            /// </summary>
            public void Dispose()
            {
                Date = DateTime.Now;
                DDate = DateTime.Now;
                SDate = DateTime.Now;
                BillNo = "";
                InvNo = "";
                InvId = 0;
                Paymentaccount = 0;
                SupplierId = "";
                SerialNo = 0;
                Supplier = "";
                PurchaseReqNo = "";
                ButtonEnable = true;
                Data?.Clear();
                PreviousStockAvailable.Clear();
                _invetoryitem?.Dispose();
                _invetorymore?.Dispose();
                GoodsId = 0;
                Edit = false;
                Isedit = false;
                UISaveCard = false;
                cost_center = "";
                ShipmentDet = SettingsModel._PelbevanSet.shipment;
            }


            /// <summary>
            /// Copies the edit buffer, every line and every stock record. Through MemberwiseClone,
            /// _invetorymore and the PropertyChanged subscribers stay shared with the original.
            /// </summary>
            public InvetoryList ShallowCopy()
            {
                var copy = (InvetoryList)this.MemberwiseClone();

                copy._invetoryitem = this._invetoryitem?.ShallowCopy();
                copy.Data = new ObservableCollection<InvetoryItem>();
                foreach (var item in this.Data)
                {
                    copy.Data.Add(item.ShallowCopy());
                }
                copy.PreviousStockAvailable = new List<StockAvailableModel>();
                foreach (var item in this.PreviousStockAvailable)
                {
                    copy.PreviousStockAvailable.Add(item.ShallowCopy());
                }
                return copy;
            }


            /// <summary>
            /// Announces the header fields and every total that depends on Data, then has
            /// _invetorymore announce its own fields. BillNo and Supplier rely on this for their
            /// notices.
            /// </summary>
            public void ChengeData()
            {
                OnPropertyChanged(nameof(Data));
                OnPropertyChanged(nameof(TQty));
                OnPropertyChanged(nameof(TPQty));
                OnPropertyChanged(nameof(Supplier));
                OnPropertyChanged(nameof(SupplierId));
                OnPropertyChanged(nameof(Paymentaccount));
                OnPropertyChanged(nameof(InvId));
                OnPropertyChanged(nameof(RequisitionReferenceNo));
                OnPropertyChanged(nameof(LpoDisplayNo));
                OnPropertyChanged(nameof(TotalMRP));
                OnPropertyChanged(nameof(TotalPriceWithAll));
                OnPropertyChanged(nameof(BillNo));
                OnPropertyChanged(nameof(DDate));
                OnPropertyChanged(nameof(SDate));
                OnPropertyChanged(nameof(Date));
                _invetorymore?.ChengeData();
            }
}

        public partial class InvetoryMore : IDisposable, INotifyPropertyChanged
        {
            #region Events

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            #endregion
            #region Fields

            private ObservableCollection<InvetoryItem> _Data;
            private double _shipment;
            private double _additional;
            private double _discound;
            private double _InvTotal;
            private bool _showRefAcc;
            private bool _xRefund;

            /// <summary>
            /// Set by the serialization callbacks below. While true, the charge setters neither
            /// recompute the total nor convert foreign charges.
            /// </summary>
            [JsonIgnore]
            private bool _isJsonDeserializing;
            private bool _TCS;
            private double _TCSPer;
            private double _TCSAmt;
            private bool _TDS;
            private double _TDSPer;
            private double _TDSAmt;
            private double _maxRefundAmount;
            private double _total;
            private double _fxRate;
            private double _fxTotal;
            private double _fxShipment;
            private double _fxAdditional;
            private double _fxDiscount;
            private double _fxRoundoff;
            private double _roundoff;
            private bool _igst;
            private bool _stockOnGrn;
            private bool _WTax;
            private DateTime? _convertDate;
            private bool _isConvertBill;
            private Shipment _shipmentx;
            /// <summary>
            /// Cache for the ShipmentX listener. A lambda that uses this creates a new delegate
            /// each time it is evaluated, and -= only removes a delegate equal to the one added, so
            /// the same instance must be kept for unhooking.
            /// </summary>
            private PropertyChangedEventHandler _shipmentxHandler;
            private SalesModel.OrderT _Orderx;


            #endregion
            #region Properties
            /// <summary>
            /// Created empty on first read.
            /// </summary>
            public ObservableCollection<InvetoryItem> Data
            {
                get => _Data ?? (_Data = new ObservableCollection<InvetoryItem>());
                set => _Data = value;
            }
            #endregion
            /// <summary>
            /// An empty Data is left out of the JSON.
            /// </summary>
            public bool ShouldSerializeData() => this.Data?.Count > 0;

            [DefaultValue("")]
            public string BillNo
            {
                get => this._BillNo;
                set
                {
                    if (this._BillNo == value)
                        return;
                    this._BillNo = value;
                    OnPropertyChanged("BillNo");
                }
            }
            [DefaultValue("")]
            public string InvId
            {
                get => this._invvid;
                set
                {
                    if (this._invvid == value)
                        return;
                    this._invvid = value;
                    OnPropertyChanged("InvId");
                }
            }
            public DateTime PDate
            {
                get => this._PDate;
                set
                {
                    if (this._PDate == value)
                        return;
                    this._PDate = value;
                    OnPropertyChanged("PDate");
                }
            }
            public DateTime DDate
            {
                get => this._DDate;
                set
                {
                    if (this._DDate == value)
                        return;
                    this._DDate = value;
                    OnPropertyChanged("DDate");
                }
            }
            public DateTime SDate
            {
                get => this._SDate;
                set
                {
                    if (this._SDate == value)
                        return;
                    this._SDate = value;
                    OnPropertyChanged("SDate");
                }
            }
            [DefaultValue("")]
            public string More
            {
                get => this._more;
                set
                {
                    if (this._more == value)
                        return;
                    this._more = value;
                    OnPropertyChanged("More");
                }
            }
            /// <summary>
            /// No backing field: the value lives in ShipmentX.ShipmentCharge. Setting it recomputes
            /// the total directly, and if ShipmentX raises a ShipmentCharge notice, the listener
            /// asks for a recompute as well.
            /// </summary>
            public double Shipment
            {
                get => ShipmentX.ShipmentCharge;
                set
                {
                    if (ShipmentX.ShipmentCharge == value)
                        return;

                    ShipmentX.ShipmentCharge = value;
                    OnPropertyChanged("Shipment");
                    TryOnTotalChanged();
                }
            }
            /// <summary>
            /// Raises no notice of its own; OnTotalChanged announces Additional when it recomputes
            /// the total. During JSON load nothing is announced.
            /// </summary>
            [DefaultValue(0d)]
            public double Additional
            {
                get => this._additional;
                set
                {
                    if (this._additional == value)
                        return;
                    this._additional = value;
                    TryOnTotalChanged();
                }
            }
            /// <summary>
            /// Works like Additional: the notice comes from OnTotalChanged.
            /// </summary>
            [DefaultValue(0d)]
            public double Discound
            {
                get => this._discound;
                set
                {
                    if (this._discound == value)
                        return;
                    this._discound = value;
                    TryOnTotalChanged();
                }
            }
            [DefaultValue("")]
            public string DueDateInv
            {
                get => this._DueDateInv;
                set
                {
                    if (this._DueDateInv == value)
                        return;
                    this._DueDateInv = value;
                    OnPropertyChanged("DueDateInv");
                }
            }
            [DefaultValue("")]
            public string pcr
            {
                get => this._pcr;
                set
                {
                    if (this._pcr == value)
                        return;
                    this._pcr = value;
                    OnPropertyChanged("pcr");
                }
            }
            [DefaultValue("")]
            public string Template
            {
                get => this._template;
                set
                {
                    if (this._template == value)
                        return;
                    this._template = value;
                    OnPropertyChanged("Template");
                }
            }
            /// <summary>
            /// Sum of the lines before bill-level charges; not saved to JSON. A change recomputes
            /// the grand total but does not recompute TCS or TDS amounts already set.
            /// </summary>
            [JsonIgnore]
            public double InvTotal
            {
                get => _InvTotal;
                set
                {
                    if (_InvTotal == value)
                        return;
                    _InvTotal = value;

                    TryOnTotalChanged();
                }
            }

            /// <summary>
            /// Net bill-level adjustment as a percentage of InvTotal: discount minus shipment and
            /// additional charges. Discount 50, shipment 20 and additional 10 on 400 give (50 - 30)
            /// / 400 x 100 = 5.
            /// </summary>
            [JsonIgnore]
            public double CostConvertPercent => ((Discound - (Shipment + Additional)) / InvTotal) * 100;
            [JsonIgnore]
            public bool ShowRefAcc
            {
                get => _showRefAcc;
                set
                {
                    if (_showRefAcc == value)
                        return;
                    _showRefAcc = value;
                    OnPropertyChanged(nameof(ShowRefAcc));
                }
            }
            /// <summary>
            /// Wallet and refund exclude each other: switching this on switches refund off and
            /// hides the refund account. Switching it off changes nothing else, so both can be off
            /// at once.
            /// </summary>
            public bool XWallet
            {
                get => _xWallet;
                set
                {
                    if (_xWallet == value)
                        return;
                    _xWallet = value;
                    if (_xWallet)
                    {
                        if (_xRefund)
                        {
                            _xRefund = false;
                            OnPropertyChanged(nameof(XRefund));
                        }
                        ShowRefAcc = false;
                    }

                    OnPropertyChanged(nameof(XWallet));
                }
            }
            /// <summary>
            /// Switching refund on switches wallet off and shows the refund account. The wallet
            /// backing field is written directly so its setter logic does not run back into this
            /// one.
            /// </summary>
            public bool XRefund
            {
                get => _xRefund;
                set
                {
                    if (_xRefund == value)
                        return;
                    _xRefund = value;
                    if (_xRefund)
                    {
                        if (_xWallet)
                        {
                            _xWallet = false;
                            OnPropertyChanged(nameof(XWallet));
                        }
                        ShowRefAcc = true;
                    }
                    OnPropertyChanged(nameof(XRefund));
                }
            }

            [DefaultValue("")]
            public string BarcodeJson { get => _BarcodeJson; set { if (_BarcodeJson == value) return; _BarcodeJson = value; OnPropertyChanged("BarcodeJson"); } }
            [DefaultValue(false)]
            public bool TCS
            {
                get => _TCS;
                set
                {
                    if (_TCS == value)
                        return;
                    _TCS = value;
                    TryOnTotalChanged();
                }
            }
            /// <summary>
            /// Not saved to JSON. Only TCSAmt is stored, and RestoreTdsTcsPercentages rebuilds the
            /// percentage from it after loading.
            /// </summary>
            [JsonIgnore]
            public double TCSPer
            {
                get => _TCSPer;
                set
                {
                    if (_TCSPer == value)
                        return;
                    _TCSPer = value;
                    OnTCSPercentageChanged();
                }
            }
            /// <summary>
            /// A 0 percentage clears the amount and a negative one leaves it untouched. A positive
            /// one sets it to InvTotal x rate / 100 when TCS is on, or 0 when off, rounded to
            /// currency decimals with Math.Round's default mode. InvTotal 2000 at 1% gives 20, and
            /// setting TCSAmt then recomputes the grand total.
            /// </summary>
            private void OnTCSPercentageChanged()
            {
                OnPropertyChanged(nameof(TCSPer));
                if (TCSPer == 0)
                    TCSAmt = 0;
                else if (TCSPer < 0)
                    return;
                else TCSAmt = TCS ? Math.Round(InvTotal * TCSPer / 100, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) : 0;
            }
            /// <summary>
            /// Stored amount; outside JSON load, setting it recomputes the grand total.
            /// </summary>
            [DefaultValue(0d)]
            public double TCSAmt
            {
                get => _TCSAmt;
                set
                {
                    if (_TCSAmt == value)
                        return;
                    _TCSAmt = value;
                    TryOnTotalChanged();
                }
            }
            [DefaultValue(false)]
            public bool TDS
            {
                get => _TDS;
                set
                {
                    if (_TDS == value)
                        return;
                    _TDS = value;
                    TryOnTotalChanged();
                }
            }
            [JsonIgnore]
            public double TDSPer
            {
                get => _TDSPer;
                set
                {
                    if (_TDSPer == value)
                        return;
                    _TDSPer = value;
                    OnTDSPercentageChanged();
                }
            }
            /// <summary>
            /// Mirrors OnTCSPercentageChanged for TDS. The resulting amount is subtracted in the
            /// grand total instead of added.
            /// </summary>
            private void OnTDSPercentageChanged()
            {
                OnPropertyChanged(nameof(TDSPer));
                if (TDSPer == 0)
                    TDSAmt = 0;
                else if (TDSPer < 0)
                    return;
                else TDSAmt = TDS ? Math.Round(InvTotal * TDSPer / 100, PelbevanPref._runtime._CurrencyList.CurrencyDecimal) : 0;
            }
            [DefaultValue(0d)]
            public double TDSAmt
            {
                get => _TDSAmt;
                set
                {
                    if (_TDSAmt == value)
                        return;
                    _TDSAmt = value;
                    TryOnTotalChanged();
                }
            }
            [DefaultValue("")]
            public string BankId
            {
                get => _bankId;
                set
                {
                    if (_bankId == value)
                        return;

                    _bankId = value;
                    OnPropertyChanged(nameof(BankId));
                }
            }
            [JsonIgnore]
            [DefaultValue(0d)]
            public double MaxRefundAmount { get => _maxRefundAmount; set { if (_maxRefundAmount == value) return; _maxRefundAmount = value; OnPropertyChanged(nameof(MaxRefundAmount)); } }

            /// <summary>
            /// After loading, rebuilds a missing percentage from the stored amount: TCSAmt 20 on
            /// InvTotal 2000 gives 1. The backing field is written directly so the saved amount is
            /// not recalculated from the rounded percentage. Skipped while InvTotal is 0 or
            /// negative.
            /// </summary>
            public void RestoreTdsTcsPercentages()
            {
                if (InvTotal <= 0) return;
                if (TCS && _TCSPer == 0 && TCSAmt > 0)
                {
                    _TCSPer = Math.Round(TCSAmt / InvTotal * 100, 4);
                    OnPropertyChanged(nameof(TCSPer));
                }
                if (TDS && _TDSPer == 0 && TDSAmt > 0)
                {
                    _TDSPer = Math.Round(TDSAmt / InvTotal * 100, 4);
                    OnPropertyChanged(nameof(TDSPer));
                }
            }
            /// <summary>
            /// Optional hook run at the end of each OnTotalChanged, after PayX has been updated.
            /// </summary>
            [JsonIgnore]
            public Action TotalsChangedCallback { get; set; }
            /// <summary>
            /// Recomputes the grand total and pushes it into the payment model. The charge setters
            /// reach it through TryOnTotalChanged, so it stays silent during JSON load.
            /// </summary>
            public void OnTotalChanged()
            {
                OnPropertyChanged(nameof(XRefund));
                OnPropertyChanged(nameof(XWallet));
                OnPropertyChanged(nameof(TCS));
                OnPropertyChanged(nameof(TCSPer));
                OnPropertyChanged(nameof(TCSAmt));
                OnPropertyChanged(nameof(TDS));
                OnPropertyChanged(nameof(TDSPer));
                OnPropertyChanged(nameof(TDSAmt));
                OnPropertyChanged(nameof(InvTotal));
                OnPropertyChanged(nameof(Discound));
                OnPropertyChanged(nameof(Additional));
                OnPropertyChanged(nameof(Roundoff));
                OnPropertyChanged(nameof(Shipment));

                // InvTotal 1000, additional 50, shipment 20, round-off 0.4 and discount 30, with
                // TCS on at 10 and TDS off, give 1050.4 before rounding to currency decimals.
                Total = InvTotal + Additional + ShipmentX.ShipmentCharge + Roundoff - Discound  + (TCS ? TCSAmt : 0) - (TDS ? TDSAmt : 0);
                Total = Math.Round(Total, PelbevanPref._runtime._CurrencyList.CurrencyDecimal, MidpointRounding.AwayFromZero);

                // ccc is taken from PayX, and PayX receives the new total. When PayX.XCash is set,
                // cash follows the total; when PayX.XPart is set, cash keeps its value; otherwise
                // cash becomes 0. PayX.CalcTotalBalance runs last.
                ccc = PayX.ccc;
                PayX.invTotal = Total;
                PayX.cash = PayX.XCash ? Total : PayX.XPart ? PayX.cash : 0;
                PayX.CalcTotalBalance();

                OnPropertyChanged(nameof(PayX));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(InvTotal));
                OnPropertyChanged(nameof(Discound));
                OnPropertyChanged(nameof(Additional));
                OnPropertyChanged(nameof(Shipment));
                OnPropertyChanged(nameof(ccc));
                OnPropertyChanged(nameof(Roundoff));
                OnPropertyChanged(nameof(BankId));

                ccc = PayX.ccc;
                TotalsChangedCallback?.Invoke();
            }
            /// <summary>
            /// Assigning it directly raises its notice but does not update PayX; OnTotalChanged
            /// does both.
            /// </summary>
            [DefaultValue(0d)]
            public double Total
            {
                get => _total;
                set
                {
                    if (_total == value)
                        return;
                    _total = value;
                    OnPropertyChanged(nameof(Total));
                }
            }


            [DefaultValue("")]
            public string FxCurrency
            {
                get => _fxCurrency;
                set
                {
                    if (_fxCurrency == value)
                        return;
                    _fxCurrency = value ?? "";
                    OnPropertyChanged(nameof(FxCurrency));
                }
            }

            [DefaultValue(0d)]
            public double FxRate
            {
                get => _fxRate;
                set
                {
                    if (_fxRate == value)
                        return;
                    _fxRate = value;
                    OnPropertyChanged(nameof(FxRate));
                }
            }

            [DefaultValue(0d)]
            public double FxTotal
            {
                get => _fxTotal;
                set
                {
                    if (_fxTotal == value)
                        return;
                    _fxTotal = value;
                    OnPropertyChanged(nameof(FxTotal));
                }
            }

            /// <summary>
            /// Stores the foreign amount. When FxChargesLive holds, Shipment is set to the
            /// converted value, which in turn recomputes the grand total. FxShipment 10 at rate 3.5
            /// sets Shipment to 35.
            /// </summary>
            [DefaultValue(0d)]
            public double FxShipment
            {
                get => _fxShipment;
                set
                {
                    if (_fxShipment == value) return;
                    _fxShipment = value;
                    OnPropertyChanged(nameof(FxShipment));
                    if (FxChargesLive) Shipment = FxToHome(value);
                }
            }

            [DefaultValue(0d)]
            public double FxAdditional
            {
                get => _fxAdditional;
                set
                {
                    if (_fxAdditional == value) return;
                    _fxAdditional = value;
                    OnPropertyChanged(nameof(FxAdditional));
                    // Additional raises no notice of its own, so it is announced here after the
                    // conversion.
                    if (FxChargesLive) { Additional = FxToHome(value); OnPropertyChanged(nameof(Additional)); }
                }
            }

            [DefaultValue(0d)]
            public double FxDiscount
            {
                get => _fxDiscount;
                set
                {
                    if (_fxDiscount == value) return;
                    _fxDiscount = value;
                    OnPropertyChanged(nameof(FxDiscount));
                    if (FxChargesLive) { Discound = FxToHome(value); OnPropertyChanged(nameof(Discound)); }
                }
            }

            [DefaultValue(0d)]
            public double FxRoundoff
            {
                get => _fxRoundoff;
                set
                {
                    if (_fxRoundoff == value) return;
                    _fxRoundoff = value;
                    OnPropertyChanged(nameof(FxRoundoff));
                    if (FxChargesLive) Roundoff = FxToHome(value);
                }
            }

            /// <summary>
            /// Conversion runs only outside JSON load, with a currency chosen and a positive rate.
            /// Otherwise foreign and home amounts are left independent.
            /// </summary>
            private bool FxChargesLive => !_isJsonDeserializing
                                          && !string.IsNullOrEmpty(_fxCurrency) && _fxRate > 0;

            /// <summary>
            /// Rounds with halves away from zero to the currency's decimals, taking 2 when the
            /// currency list is unavailable and never fewer than 0.
            /// </summary>
            private double FxToHome(double foreign)
                => Math.Round(foreign * _fxRate,
                              Math.Max(0, PelbevanPref._runtime?._CurrencyList?.CurrencyDecimal ?? 2),
                              MidpointRounding.AwayFromZero);

            // Silent during JSON load.
            private void TryOnTotalChanged()
            {
                if (_isJsonDeserializing) return;
                OnTotalChanged();
            }

            [OnDeserializing]
            internal void OnDeserializingMethod(StreamingContext context)
            {
                _isJsonDeserializing = true;
            }


            /// <summary>
            /// No total was recomputed during load, so PayX receives the loaded Total once here.
            /// </summary>
            [OnDeserialized]
            internal void OnDeserializedMethod(StreamingContext context)
            {
                _isJsonDeserializing = false;
                if (PayX != null)
                    PayX.invTotal = Total;
            }
        
            [DefaultValue("")]
            public string cost_center { get; set; } = string.Empty;


            /// <summary>
            /// Realigns the foreign and home charge pairs after the currency or rate changes. With
            /// no currency, the foreign amounts are zeroed and the home amounts stay, since
            /// FxChargesLive is false; with a currency but no positive rate nothing changes.
            /// keepForeign true converts stored foreign amounts to home and fills missing foreign
            /// amounts from home. False derives every foreign amount from home.
            /// </summary>
            public void ReapplyFxCharges(bool keepForeign)
            {
                if (string.IsNullOrEmpty(_fxCurrency) || _fxRate <= 0)
                {
                    if (string.IsNullOrEmpty(_fxCurrency))
                    {
                        FxShipment = 0;
                        FxAdditional = 0;
                        FxDiscount = 0;
                        FxRoundoff = 0;
                    }
                    return;
                }
                if (keepForeign)
                {
                    // Recompute home amount from stored foreign values
                    if (_fxShipment != 0)
                    {
                        Shipment = FxToHome(_fxShipment);
                    }
                    if (_fxAdditional != 0)
                    {
                        Additional = FxToHome(_fxAdditional);
                        OnPropertyChanged(nameof(Additional));
                    }
                    if (_fxDiscount != 0)
                    {
                        Discound = FxToHome(_fxDiscount);
                        OnPropertyChanged(nameof(Discound));
                    }
                    if (_fxRoundoff != 0)
                    {
                        Roundoff = FxToHome(_fxRoundoff);
                    }
                    // If FxXxx wasn't stored but Xxx has a value, compute FxXxx from Xxx
                    if (_fxShipment == 0 && Shipment != 0)
                    {
                        // Going through the FxShipment setter converts back to home currency, so
                        // Shipment becomes the six-place foreign value times the rate, rounded
                        // again to currency decimals. The other three charges follow the same
                        // path.
                        FxShipment = Math.Round(Shipment / _fxRate, 6);
                    }
                    if (_fxAdditional == 0 && Additional != 0)
                    {
                        FxAdditional = Math.Round(Additional / _fxRate, 6);
                    }
                    if (_fxDiscount == 0 && Discound != 0)
                    {
                        FxDiscount = Math.Round(Discound / _fxRate, 6);
                    }
                    if (_fxRoundoff == 0 && Roundoff != 0)
                    {
                        FxRoundoff = Math.Round(Roundoff / _fxRate, 6);
                    }
                }
                else
                {
                    // Recompute foreign from home-currency values and the rate
                    _fxShipment = Math.Round(Shipment / _fxRate, 6);
                    // In this branch the foreign amounts are written to their backing fields
                    // rather than through their setters, so the home amounts are not converted
                    // back. Shipment 35 at rate 3.5 gives FxShipment 10.
                    OnPropertyChanged(nameof(FxShipment));
                    _fxAdditional = Math.Round(Additional / _fxRate, 6);
                    OnPropertyChanged(nameof(FxAdditional));
                    _fxDiscount = Math.Round(Discound / _fxRate, 6);
                    OnPropertyChanged(nameof(FxDiscount));
                    _fxRoundoff = Math.Round(Roundoff / _fxRate, 6);
                    OnPropertyChanged(nameof(FxRoundoff));
                }
            }


            /// <summary>
            /// Unlike Additional and Discound, announces itself before the total is recomputed.
            /// </summary>
            [DefaultValue(0.0)]
            public double Roundoff
            {
                get => _roundoff;
                set { if (_roundoff == value) return; _roundoff = value; OnPropertyChanged(); TryOnTotalChanged(); }
            }


            /// <summary>
            /// Payment mode string. OnTotalChanged overwrites it from PayX.ccc, and
            /// InvetoryList.totalSumRound lowercases it, so it must not be null there.
            /// </summary>
            [DefaultValue("")]
            public string ccc
            {
                get => _ccc; set
                {
                    if (_ccc == value) return;
                    _ccc = value;
                    OnPropertyChanged(nameof(ccc));
                }
            }


            [DefaultValue(false)]
            public bool Igst
            {
                get => _igst;
                set
                {
                    if (_igst == value) return;
                    _igst = value;
                    OnPropertyChanged(nameof(Igst));
                }
            }


            [DefaultValue("")]
            public string PrevInv
            {
                get => _prevInv;
                set
                {
                    if (_prevInv == value) return;
                    _prevInv = value;
                    OnPropertyChanged(nameof(PrevInv));
                }
            }


            [DefaultValue("")]
            public string PrevMode
            {
                get => _prevmode;
                set
                {
                    if (_prevmode == value) return;
                    _prevmode = value;
                    OnPropertyChanged(nameof(PrevMode));
                }
            }

            [DefaultValue(false)]
            public bool StockOnGrn
            {
                get => _stockOnGrn;
                set
                {
                    if (_stockOnGrn == value) return;
                    _stockOnGrn = value;
                    OnPropertyChanged(nameof(StockOnGrn));
                }
            }

            [DefaultValue("")]
            public string PurchaseRef
            {
                get => _purchaseRef;
                set
                {
                    if (_purchaseRef == value) return;
                    _purchaseRef = value;
                    OnPropertyChanged(nameof(PurchaseRef));
                }
            }

            [DefaultValue(false)]
            public bool WTax
            {
                get => _WTax;
                set
                {
                    if (_WTax == value) return;
                    _WTax = value;
                    OnPropertyChanged(nameof(WTax));
                }
            }


            [DefaultValue("")]
            public string Biller
            {
                get => _Biller;
                set
                {
                    if (_Biller == value) return;
                    _Biller = value;
                    OnPropertyChanged(nameof(Biller));
                }
            }

            [DefaultValue((string)null)]
            public DateTime? ConvertDate
            {
                get => _convertDate;
                set { if (_convertDate == value) return; _convertDate = value; OnPropertyChanged(); }
            }


            [DefaultValue("")]
            public string ConvertTo
            {
                get => _convertTo;
                set
                {
                    if (_convertTo == value) return;
                    _convertTo = value;
                    OnPropertyChanged(nameof(ConvertTo));
                }
            }

            [DefaultValue(false)]
            public bool IsConvertBill
            {
                get => _isConvertBill;
                set
                {
                    if (_isConvertBill == value) return;
                    _isConvertBill = value;
                    OnPropertyChanged(nameof(IsConvertBill));
                }
            }


            [DefaultValue("")]
            public string POGroupId
            {
                get => _poGroupId;
                set
                {
                    if (_poGroupId == value) return;
                    _poGroupId = value;
                    OnPropertyChanged(nameof(POGroupId));
                }
            }


            /// <summary>
            /// Created once and cached so ShipmentX can later remove the very delegate it added.
            /// Only ShipmentCharge changes lead to a total recompute.
            /// </summary>
            private PropertyChangedEventHandler ShipmentxHandler => _shipmentxHandler ??= (s, e) =>
            {
                if (e.PropertyName == nameof(SalesModel.Shipment.ShipmentCharge))
                {
                    TryOnTotalChanged();
                }
            };


            /// <summary>
            /// Created and hooked on first read. Assigning a new object unhooks the old one and
            /// hooks the new one, so a replaced shipment no longer moves this bill's total.
            /// </summary>
            public Shipment ShipmentX
            {
                get
                {
                    if (_shipmentx == null)
                    {
                        _shipmentx = new Shipment();
                        _shipmentx.PropertyChanged += ShipmentxHandler;
                    }
                    return _shipmentx;
                }
                set
                {
                    if (ReferenceEquals(_shipmentx, value)) return;
                    if (_shipmentx != null)
                    {
                        _shipmentx.PropertyChanged -= ShipmentxHandler;
                    }
                    _shipmentx = value;
                    if (_shipmentx != null)
                    {
                        _shipmentx.PropertyChanged += ShipmentxHandler;
                    }
                    OnPropertyChanged();
                }
            }


            /// <summary>
            /// Writes ShipmentX only when it serializes to something other than an empty object;
            /// reading it here creates it if missing.
            /// </summary>
            public bool ShouldSerializeShipmentX()
            {
                return JsonConvert.SerializeObject(ShipmentX, ZendeRixHelper.JsonSettings) != "{}";
            }


            /// <summary>
            /// Created on first read; replaced only when a different instance is assigned.
            /// </summary>
            public OrderT Orderx { get => _Orderx ??= new(); set { if (ReferenceEquals(_Orderx, value)) return; _Orderx = value; OnPropertyChanged(); } }

            public bool ShouldSerializeOrderx()
            {
                return JsonConvert.SerializeObject(Orderx, ZendeRixHelper.JsonSettings) != "{}";
            }


            /// <summary>
            /// Any new payment model is marked as a purchase payment; null is accepted.
            /// </summary>
            public InvPaymentModel PayX
            {
                get => _PayX;
                set
                {
                    if (ReferenceEquals(_PayX, value)) return;
                    _PayX = value;
                    if (value != null)
                        value.IsPurchase = true;
                    OnPropertyChanged();
                }
            }


            [JsonIgnore]
            public IEnumerable<AllAccounts> allAccounts { get; set; } = null;


            [DefaultValue("")]
            public string InvNo { get => _InvNo; set { if (_InvNo == value) return; _InvNo = value; OnPropertyChanged(); } }


            /// <summary>
            /// Reloads all accounts, keeps those in group "3" or with id "-2" that are not
            /// disabled, sorts them by name and announces the new list.
            /// </summary>
            public async Task RefAccounts()
            {
                await AccountsModel._allAccList.LoadAllAccounts();
                List<string> groups = new()
                {
                    "3"
                };
                allAccounts = AccountsModel._allAccList._usersList.Where(x => (groups.Contains(x.GroupID) || x.id == "-2") && x.Status != nameof(MasterAccountsStatus.Disabled)).OrderBy(x => x.Name).ToList();
                OnPropertyChanged(nameof(allAccounts));
            }


            public bool ShouldSerializePayX()
            {
                return JsonConvert.SerializeObject(PayX, ZendeRixHelper.JsonSettings) != "{}";
            }

            /// <summary>
            /// Announces the header fields and nested objects without recomputing anything.
            /// InvetoryList.ChengeData calls it.
            /// </summary>
            public void ChengeData()
            {
                OnPropertyChanged(nameof(More));
                OnPropertyChanged(nameof(Shipment));
                OnPropertyChanged(nameof(Additional));
                OnPropertyChanged(nameof(Discound));
                OnPropertyChanged(nameof(pcr));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(ccc));
                OnPropertyChanged(nameof(Roundoff));
                OnPropertyChanged(nameof(DueDateInv));
                OnPropertyChanged(nameof(ShipmentX));
                OnPropertyChanged(nameof(Orderx));
                OnPropertyChanged(nameof(BankId));
                OnPropertyChanged(nameof(Template));
            }

            /// <summary>
            /// MemberwiseClone shares every reference, so the nested shipment, order and payment
            /// objects are replaced by their own copies. Edits to those in the copy then leave this
            /// instance alone. The cached shipment handler is cleared first, so the copy hooks its
            /// own shipment to its own total and leaves this instance's shipment hooked.
            /// </summary>
            public InvetoryMore ShallowCopy()
            {
                var x = (InvetoryMore)MemberwiseClone();
                x._shipmentxHandler = null;
                x.ShipmentX = ShipmentX.ShallowCopy();
                x.Orderx = Orderx.ShallowCopy();
                x.PayX = PayX.ShallowCopy();
                x.Data = new ObservableCollection<InvetoryItem>();
                foreach (var c in Data)
                {
                    x.Data?.Add(c.ShallowCopy());
                }
                return x;
            }

            private string _BillNo = string.Empty;

            private string _more = string.Empty;

            private string _invvid = "";

            private DateTime _PDate = DateTime.Now;

            private DateTime _DDate = DateTime.Now;

            private DateTime _SDate = DateTime.Now;

            private string _DueDateInv = "";

            private string _pcr = "";

            private string _template = string.Empty;

            private bool _xWallet = true;

            private string _BarcodeJson = "";

            private string _bankId = "";

            private string _fxCurrency = "";

            private string _ccc = "";

            private string _prevInv = "";

            private string _prevmode = "";

            private string _purchaseRef = "";

            private string _Biller = "";

            private string _convertTo = "";

            private string _poGroupId = "";

            /// <summary>
            /// Starts as a purchase payment model, so PayX is non-null until something assigns
            /// null.
            /// </summary>
            private InvPaymentModel _PayX = new() { IsPurchase = true };

            private string _InvNo = "";



            /// <summary>
            /// Clears the currency first: once FxCurrency is empty, FxChargesLive is false, so
            /// zeroing the foreign amounts pushes nothing into the home charges, which are then
            /// reset on their own. Each charge reset goes through TryOnTotalChanged, so the total
            /// and PayX are recomputed several times along the way.
            /// </summary>
            public void Dispose()
            {
                FxCurrency = "";
                FxRate = 0;
                FxTotal = 0;
                FxShipment = 0;
                FxAdditional = 0;
                FxDiscount = 0;
                FxRoundoff = 0;
                BillNo = "";
                PDate = DateTime.Now;
                DDate = DateTime.Now;
                SDate = DateTime.Now;
                InvId = "";
                InvNo = "";
                More = "";
                InvTotal = 0;
                Shipment = 0;
                Additional = 0;
                Discound = 0;
                POGroupId = "";
                BarcodeJson = "";
                ccc = "";
                pcr = "";
                DueDateInv = "";
                // Refund goes off before wallet goes on, so the end state has wallet on, refund
                // off and the refund account hidden.
                XRefund = false;
                XWallet = true;
                Template = "";
                Biller = "";
                Total = 0;
                BankId = "";
                TCS = false;
                TCSPer = 0;
                TCSAmt = 0;
                TDS = false;
                TDSPer = 0;
                TDSAmt = 0;
                Roundoff = 0;
                PrevInv = "";
                PrevMode = "";
                StockOnGrn = false;
                PurchaseRef = "";
                Igst = false;
                WTax = false;
                cost_center = "";
                // Nested objects are disposed in place rather than replaced, so the same instances
                // remain in use.
                ShipmentX?.Dispose();
                IsConvertBill = false;
                Orderx?.Dispose();

                PayX.Dispose();
            }
}


        /// <summary>
        /// Flat print row for a goods receipt. Its properties are auto-properties and raise no
        /// change notice.
        /// </summary>
        public class GoodsReceiptprintModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public string Slno { get; set; } = "";
            public DateTime Date { get; set; } = DateTime.Now;
            public string Itemname { get; set; } = "";
            public string Supplier { get; set; } = "";
            public string uid { get; set; } = "";
            public double ItemBuyingPrice { get; set; }
            public double Qty { get; set; }
            public double Tax { get; set; }
            public double mrp { get; set; }
            public string InvId { get; set; } = ""; 
        }

        /// <summary>
        /// Print row for purchases by item. Each setter except Date raises a notice through this
        /// class's PropertyChanged event. ShallowCopy is a plain MemberwiseClone, which also copies
        /// the event's subscribers.
        /// </summary>
        public class PurchaseByItemPrintModel
        {
            private int _Slno;
            private string _ID;
            private string _UID;
            private string _Date;
            private string _ItemName;
            private string _Code;
            private double _Bprice;
            private double _SellingPrice;
            private double _Mrp;
            private string _Supplier;
            private double _Qty;

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public int Slno
            {
                get => _Slno;
                set { if (_Slno == value) return; _Slno = value; OnPropertyChanged(nameof(Slno)); }
            }

            public string ID
            {
                get => _ID;
                set { if (_ID == value) return; _ID = value; OnPropertyChanged(nameof(ID)); }
            }

            public string UID
            {
                get => _UID;
                set { if (_UID == value) return; _UID = value; OnPropertyChanged(nameof(UID)); }
            }

            public string Date
            {
                get => _Date;
                set { if (_Date == value) return; _Date = value; }
            }
            public string ItemName
            {
                get => _ItemName;
                set { if (_ItemName == value) return; _ItemName = value; OnPropertyChanged(nameof(ItemName)); }
            }

            public string Code
            {
                get => _Code;
                set { if (_Code == value) return; _Code = value; OnPropertyChanged(nameof(Code)); }
            }

            public double Bprice
            {
                get => _Bprice;
                set { if (_Bprice == value) return; _Bprice = value; OnPropertyChanged(nameof(Bprice)); }
            }

            public double SellingPrice
            {
                get => _SellingPrice;
                set { if (_SellingPrice == value) return; _SellingPrice = value; OnPropertyChanged(nameof(SellingPrice)); }
            }

            public double Mrp
            {
                get => _Mrp;
                set { if (_Mrp == value) return; _Mrp = value; OnPropertyChanged(nameof(Mrp)); }
            }

            public string Supplier
            {
                get => _Supplier;
                set { if (_Supplier == value) return; _Supplier = value; OnPropertyChanged(nameof(Supplier)); }
            }

            public double Qty
            {
                get => _Qty;
                set { if (_Qty == value) return; _Qty = value; OnPropertyChanged(nameof(Qty)); }
            }
            public PurchaseByItemPrintModel ShallowCopy()
            {
                return (PurchaseByItemPrintModel)this.MemberwiseClone();
            }
        }


        public partial class InventoryListModel : ObservableObject, IDisposable
        {
            private bool _isColumnSettingsOpen;
            private ObservableCollection<InvetoryList> _invetorylists = new();
            private InvetoryList _InventoryDtx;
            private bool _isLoading;
            private PurchaseReportSearch _purchaseSear;
            /// <summary>
            /// Column flags start visible; the constructor overwrites them from the saved settings.
            /// </summary>
            private bool _isGrnDateVisible = true;
            private bool _isGrnSupplierVisible = true;
            private bool _isGrnQtyVisible = true;
            private bool _isGrnTotalPriceVisible = true;
            private bool _isGrnStatusVisible = true;
            private bool _isOrderIdVisible = true;
            private bool _isSupplierVisible = true;
            private bool _isQtyVisible = true;
            private bool _isTspVisible = true;
            private bool _isTaxVisible = true;
            private bool _isAmountVisible = true;
            /// <summary>
            /// Starts loading the supplier list (PurchaseSear is created on first read) and loads
            /// both sets of column flags. The flags go into backing fields rather than setters, so
            /// loading does not save them back.
            /// </summary>
            public InventoryListModel()
            {
                PurchaseSear?.SupplierListLoad(true);
                LoadLpoColumnVisibility();
                LoadGrnColumnVisibility();
            }

            private void LoadGrnColumnVisibility()
            {
                var settings = GrnColumnVisibilityService.Load();
                _isGrnDateVisible = settings.IsGrnDateVisible;
                _isGrnSupplierVisible = settings.IsGrnSupplierVisible;
                _isGrnQtyVisible = settings.IsGrnQtyVisible;
                _isGrnTotalPriceVisible = settings.IsGrnTotalPriceVisible;
                _isGrnStatusVisible = settings.IsGrnStatusVisible;
            }

            /// <summary>
            /// Saves all five GRN flags together, so changing any one writes the whole set.
            /// </summary>
            private void SaveGrnColumnVisibility()
            {
                GrnColumnVisibilityService.Save(new GrnColumnVisibilitySettings
                {
                    IsGrnDateVisible = IsGrnDateVisible,
                    IsGrnSupplierVisible = IsGrnSupplierVisible,
                    IsGrnQtyVisible = IsGrnQtyVisible,
                    IsGrnTotalPriceVisible = IsGrnTotalPriceVisible,
                    IsGrnStatusVisible = IsGrnStatusVisible
                });
            }

            /// <summary>
            /// Every GRN and LPO column flag follows this pattern: store the value, announce it,
            /// then save the whole set at once.
            /// </summary>
            public bool IsGrnDateVisible
            {
                get => _isGrnDateVisible;
                set
                {
                    if (_isGrnDateVisible == value) return;
                    _isGrnDateVisible = value;
                    OnPropertyChanged(nameof(IsGrnDateVisible));
                    SaveGrnColumnVisibility();
                }
            }

            public bool IsGrnSupplierVisible
            {
                get => _isGrnSupplierVisible;
                set
                {
                    if (_isGrnSupplierVisible == value) return;
                    _isGrnSupplierVisible = value;
                    OnPropertyChanged(nameof(IsGrnSupplierVisible));
                    SaveGrnColumnVisibility();
                }
            }

            public bool IsGrnQtyVisible
            {
                get => _isGrnQtyVisible;
                set
                {
                    if (_isGrnQtyVisible == value) return;
                    _isGrnQtyVisible = value;
                    OnPropertyChanged(nameof(IsGrnQtyVisible));
                    SaveGrnColumnVisibility();
                }
            }

            public bool IsGrnTotalPriceVisible
            {
                get => _isGrnTotalPriceVisible;
                set
                {
                    if (_isGrnTotalPriceVisible == value) return;
                    _isGrnTotalPriceVisible = value;
                    OnPropertyChanged(nameof(IsGrnTotalPriceVisible));
                    SaveGrnColumnVisibility();
                }
            }

            public bool IsGrnStatusVisible
            {
                get => _isGrnStatusVisible;
                set
                {
                    if (_isGrnStatusVisible == value) return;
                    _isGrnStatusVisible = value;
                    OnPropertyChanged(nameof(IsGrnStatusVisible));
                    SaveGrnColumnVisibility();
                }
            }

            private void LoadLpoColumnVisibility()
            {
                var settings = LpoColumnVisibilityService.Load();
                _isOrderIdVisible = settings.IsOrderIdVisible;
                _isSupplierVisible = settings.IsSupplierVisible;
                _isQtyVisible = settings.IsQtyVisible;
                _isTspVisible = settings.IsTspVisible;
                _isTaxVisible = settings.IsTaxVisible;
                _isAmountVisible = settings.IsAmountVisible;
            }

            private void SaveLpoColumnVisibility()
            {
                LpoColumnVisibilityService.Save(new LpoColumnVisibilitySettings
                {
                    IsOrderIdVisible = IsOrderIdVisible,
                    IsSupplierVisible = IsSupplierVisible,
                    IsQtyVisible = IsQtyVisible,
                    IsTspVisible = IsTspVisible,
                    IsTaxVisible = IsTaxVisible,
                    IsAmountVisible = IsAmountVisible
                });
            }

            public bool IsColumnSettingsOpen
            {
                get => _isColumnSettingsOpen;
                set
                {
                    if (_isColumnSettingsOpen == value) return;
                    _isColumnSettingsOpen = value;
                    OnPropertyChanged(nameof(IsColumnSettingsOpen));
                }
            }

            public bool IsOrderIdVisible
            {
                get => _isOrderIdVisible;
                set
                {
                    if (_isOrderIdVisible == value) return;
                    _isOrderIdVisible = value;
                    OnPropertyChanged(nameof(IsOrderIdVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsSupplierVisible
            {
                get => _isSupplierVisible;
                set
                {
                    if (_isSupplierVisible == value) return;
                    _isSupplierVisible = value;
                    OnPropertyChanged(nameof(IsSupplierVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsQtyVisible
            {
                get => _isQtyVisible;
                set
                {
                    if (_isQtyVisible == value) return;
                    _isQtyVisible = value;
                    OnPropertyChanged(nameof(IsQtyVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsTspVisible
            {
                get => _isTspVisible;
                set
                {
                    if (_isTspVisible == value) return;
                    _isTspVisible = value;
                    OnPropertyChanged(nameof(IsTspVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsTaxVisible
            {
                get => _isTaxVisible;
                set
                {
                    if (_isTaxVisible == value) return;
                    _isTaxVisible = value;
                    OnPropertyChanged(nameof(IsTaxVisible));
                    SaveLpoColumnVisibility();
                }
            }

            public bool IsAmountVisible
            {
                get => _isAmountVisible;
                set
                {
                    if (_isAmountVisible == value) return;
                    _isAmountVisible = value;
                    OnPropertyChanged(nameof(IsAmountVisible));
                    SaveLpoColumnVisibility();
                }
            }

            /// <summary>
            /// Created empty on first read; assigning a new collection raises no notice.
            /// </summary>
            public ObservableCollection<InvetoryList> invetorylists { get => _invetorylists ?? (_invetorylists = new()); set { _invetorylists = value; } }
            public InvetoryList InventoryDtx { get => _InventoryDtx ?? (_InventoryDtx = new()); set { if (_InventoryDtx == value) return; _InventoryDtx = value; OnPropertyChanged(nameof(InventoryDtx)); } }

            /// <summary>
            /// Created on first read, so the constructor's PurchaseSear?. call always has an
            /// object.
            /// </summary>
            public PurchaseReportSearch PurchaseSear { get => _purchaseSear ?? (_purchaseSear = new()); set { if (_purchaseSear == value) return; _purchaseSear = value; OnPropertyChanged(nameof(PurchaseSear)); } }

            /// <summary>
            /// Each command property builds a new RelayCommand on every read.
            /// </summary>
            public ICommand EditPurchaseOrder_Btn => new RelayCommand<InvetoryList>(EditPurchaseOrder);
            public ICommand ToPurchaseBtn => new RelayCommand<InvetoryList>(ToPurchaseClick);
            public ICommand ViewGrnDetailsCommand => new RelayCommand<InvetoryList>(ViewGrnDetailsclick);
            public ICommand RemoveConvertedGrn_Btn => new RelayCommand<InvetoryList>(RemoveConvertedGrn);
            public ICommand RemoveConvertedLpo_Btn => new RelayCommand<InvetoryList>(RemoveConvertedLpo);
            /// <summary>
            /// Loads the receipt's lines, stops with a message if there are none, then opens the
            /// receipt in edit mode. Every line gets UpdatedQty equal to Qty and QtyBool set; All
            /// with an always-true predicate visits every line.
            /// </summary>
            private async void ViewGrnDetailsclick(InvetoryList list)
            {
                if (list == null) return;
                await PelbeVanInventoryHelper.PurchaseItemSelect(list, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);
                if (list.Data == null || list.Data.Count == 0)
                {
                    MessageBox2.GetService().ShowN("No items found for this goods receipt note.");
                    return;
                }
                list._invetorymore.IsConvertBill = false;
                list.Edit = true;
                list.SavePurBool = true;
                list.Data.All(x => { x.UpdatedQty = x.Qty; x.QtyBool = true; return true; });
                await PelbeVanInventoryHelper2.GetService().ViewGoodsReceiptWindow(list);
            }

            /// <summary>
            /// async void wrapper that lets the command call the Task-returning method;
            /// RemoveConvertedGrnAsync catches its own exceptions.
            /// </summary>
            private async void RemoveConvertedGrn(InvetoryList sender)
            {
                await RemoveConvertedGrnAsync(sender);
            }

            /// <summary>
            /// _isLoading blocks a second run while one is in progress, and the finally clears it
            /// on every path, including early returns inside try. Only a fully converted receipt
            /// passes. Each line's Status, UpdatedQty and ActualQty are reset and written back in
            /// one SQL batch; on success the change is logged, a message shown and the receipt
            /// report reloaded.
            /// </summary>
            public async Task RemoveConvertedGrnAsync(InvetoryList sender)
            {
                if (_isLoading || sender == null) return;
                if (!sender.ConvertedLpo)
                {
                    MessageBox2.GetService().ShowN("This goods receipt is not converted.");
                    return;
                }
                if (string.IsNullOrWhiteSpace(sender.InvNo))
                {
                    MessageBox2.GetService().ShowN("Invalid goods receipt number.");
                    return;
                }

                _isLoading = true;
                try
                {
                    await Task.Delay(50);
                    var result = await MessageBox2.GetService().ShowMD(
                        "Are you sure you want to remove the converted status from this goods receipt?",
                        "Remove Converted",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.None);
                    if (result != MessageBoxResult.Yes) return;

                    // Lines are loaded from the database only when the list row carries none. A
                    // receipt that still has none is reported and left unchanged.
                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        await PelbeVanInventoryHelper.PurchaseItemSelect(sender, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);
                    }
                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        MessageBox2.GetService().ShowN("No items found for this goods receipt.", "Remove Converted");
                        return;
                    }

                    var sql = "";
                    foreach (var item in sender.Data)
                    {
                        item.moredetails ??= new();
                        item.moredetails.Status = "";
                        item.moredetails.UpdatedQty = 0;
                        item.moredetails.ActualQty = 0;
                        var moreJson = JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
                        // One UPDATE per line, matched on InvNo and uid, all sent together as one
                        // batch. The JSON and both key values go through PelbeVanDb.MEs before
                        // being placed in quotes.
                        sql += $" UPDATE goodsreceipt SET moredetails = '{PelbeVanDb.MEs(moreJson)}' " +
                               $"WHERE InvNo = '{PelbeVanDb.MEs(sender.InvNo)}' AND uid = '{PelbeVanDb.MEs(item.uid)}'; ";
                    }

                    if (string.IsNullOrWhiteSpace(sql))
                    {
                        MessageBox2.GetService().ShowN("Nothing to update.", "Remove Converted");
                        return;
                    }

                    var ok = await PelbeVanDb.MySQLWorkAsync(sql);
                    if (!ok)
                    {
                        MessageBox2.GetService().ShowE("Failed to remove converted status.", "Remove Converted");
                        return;
                    }

                    await PelbeVanItemHelper.InsertUserLogs(sender.InvNo, sender.TotalPriceWithAll, "Goods Receipt Note", "goodsreceipt", "RemoveConverted", false);
                    MessageBox2.GetService().ShowS("Converted status removed.");
                    await PelbeVanInventoryHelper.GoodsReceiptReport(this);
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowE(ex.Message);
                }
                finally
                {
                    _isLoading = false;
                }
            }

            private async void RemoveConvertedLpo(InvetoryList sender)
            {
                await RemoveConvertedLpoAsync(sender);
            }
        
            /// <summary>
            /// Same flow as RemoveConvertedGrnAsync, but against the lpo table. Lines are loaded
            /// with PurchaseItemSelect's default mode, and the LPO report is reloaded afterwards.
            /// </summary>
            public async Task RemoveConvertedLpoAsync(InvetoryList sender)
            {
                if (_isLoading || sender == null)
                {
                    return;
                }

                if (!sender.ConvertedLpo)
                {
                    cs.MessageBox2.GetService().ShowN("This purchase order is not converted.", "");
                    return;
                }

                if (string.IsNullOrWhiteSpace(sender.InvNo))
                {
                    cs.MessageBox2.GetService().ShowN("Invalid purchase order number.", "");
                    return;
                }

                _isLoading = true;

                try
                {
                    await Task.Delay(50);

                    MessageBoxResult confirmResult = await cs.MessageBox2.GetService().ShowMD("Are you sure you want to remove the converted status from this purchase order?", "Remove Converted", ZendeRix.Constants.MessageBoxButton.YesNo);

                    if (confirmResult != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(sender, false);
                    }

                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        cs.MessageBox2.GetService().ShowN("No items found for this purchase order.", "Remove Converted");
                        return;
                    }

                    string tbls = "";

                    foreach (var item in sender.Data)
                    {
                        item.moredetails ??= new ItemsModel.more_details();

                        item.moredetails.Status = "";

                        item.moredetails.UpdatedQty = 0;
                        item.moredetails.ActualQty = 0;

                        string mor = JsonConvert.SerializeObject(item.moredetails, cs.ZendeRixHelper.JsonSettings);

                        tbls += $" UPDATE lpo SET moredetails = '{cs.PelbeVanDb.MEs(mor)}' WHERE InvNo = '{cs.PelbeVanDb.MEs(sender.InvNo)}' AND uid = '{cs.PelbeVanDb.MEs(item.uid)}'; ";
                    }

                    if (string.IsNullOrWhiteSpace(tbls))
                    {
                        cs.MessageBox2.GetService().ShowN("Nothing to update.", "Remove Converted");
                        return;
                    }

                    bool isSaved = await cs.PelbeVanDb.MySQLWorkAsync(tbls);

                    if (!isSaved)
                    {
                        cs.MessageBox2.GetService().ShowE("Failed to remove converted status.", "Remove Converted");
                        return;
                    }

                    await cs.PelbeVanItemHelper.InsertUserLogs(sender.InvNo, sender.TotalPriceWithAll, "LPO", "lpo", "RemoveConverted");

                    cs.MessageBox2.GetService().ShowS("Converted status removed.", "");

                    await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowE(ex.Message, "");
                }
                finally
                {
                    _isLoading = false;
                }
            }

            /// <summary>
            /// Null is ignored; otherwise the order is loaded from the lpo table through
            /// PurchaseItemSelect.
            /// </summary>
            public async void EditPurchaseOrder(InvetoryList inventory)
            {
                if (inventory == null)
                {
                    return;
                }

                await cs.PelbeVanInventoryHelper.PurchaseItemSelect(inventory, true, "lpo");
            }

            /// <summary>
            /// Stores a copy of the document, so edits to the caller's object do not reach the
            /// list.
            /// </summary>
            public void AddInventoryList(InvetoryList invlist)
            {
                invetorylists?.Add(invlist.ShallowCopy());

                OnPropertyChanged(nameof(invetorylists));
                OnPropertyChanged("Data");
            }

            /// <summary>
            /// Creates a new async command on every read; running it reloads the LPO report into
            /// this model.
            /// </summary>
            public IAsyncCommand SearchPurchaseOrderCommand => new RelayCommandAsync(async _ =>
            {
                await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
            });

            public ICommand DisablePurchaseOrder_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(DisablePurchaseOrder); }
            }

            public IAsyncCommand SearchGoodsReceiptCommand => new RelayCommandAsync(async _ =>
            {
                await cs.PelbeVanInventoryHelper.GoodsReceiptReport(this);
            });

            /// <summary>
            /// For a receipt not yet converted, loads its lines and fills gaps in each line from
            /// the item master. It then resolves the supplier id, converts into a new purchase view
            /// model and shows it. Finally it reloads the receipt report into a fresh
            /// InventoryListModel rather than this one. Errors are shown in a dialog.
            /// </summary>
            private async void ToPurchaseClick(InvetoryList obj)
            {
                try
                {
                    if (obj == null)
                    {
                        return;
                    }

                    if (!obj.ConvertedLpo)
                    {
                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(obj, false, "goodsreceipt", PurchasePipelineMode.GoodsReceipt);

                        if (obj.Data == null || obj.Data.Count == 0)
                        {
                            cs.MessageBox2.GetService().ShowN("No items found for this goods receipt note.", "");
                        }
                        else
                        {
                            VM.Purchase.InventoryVM vm = new VM.Purchase.InventoryVM();

                            obj.Data.All(requesition =>
                            {
                                // Lines are matched to the item master where uidx equals the
                                // line's uid; a line with no match keeps its values. Only a blank
                                // supplier, non-positive tax and buying price, and a blank unit
                                // are filled in.
                                var itemData = ItemsModel._itemList.ItemList.FirstOrDefault(item => item.uidx == requesition.uid);

                                if (itemData != null)
                                {
                                    requesition.Supplier = string.IsNullOrEmpty(requesition.Supplier) ? itemData.Supplier : requesition.Supplier;

                                    requesition.Tax = (requesition.Tax > 0) ?
                                                      requesition.Tax :
                                                      itemData.VAT;

                                    requesition.BuyingPriceDummy = requesition.BuyingPriceDummy > 0 ?
                                                                   requesition.BuyingPriceDummy :
                                                                   itemData.BuyingPrice;

                                    requesition.moredetails.UomString = !string.IsNullOrWhiteSpace(requesition.moredetails.UomString) ?
                                                      requesition.moredetails.UomString :
                                                      itemData.Quantityin;
                                }
                                return true;
                            });

                            var context = obj;

                            if (context != null)
                            {
                                if (!string.IsNullOrEmpty(context.Supplier))
                                {
                                    var sup = SupplierModel._SupplierList.Supplier.FirstOrDefault(item => item.Supplier == context.Supplier);
                                    // The supplier id is looked up by exact supplier name. When no
                                    // supplier matches, the name itself is used as the id, and
                                    // with no supplier name the id is null.
                                    context.SupplierId = sup != null ? sup.SupplierId : context.Supplier;
                                }
                                else
                                {
                                    context.SupplierId = null;
                                }
                            }

                            await cs.PelbeVanInventoryHelper.convertToInventory(context, vm, PurchasePipelineMode.GoodsReceipt);

                            cs.PelbeVanInventoryHelper2.GetService().ShowPurchase(vm);

                            await cs.PelbeVanInventoryHelper.GoodsReceiptReport(new InventoryListModel());
                        }

                    }
                    else
                    {
                        cs.MessageBox2.GetService().ShowMD("Already Converted");
                    }
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowMD(ex.Message);
                }
            }

            private async void DisablePurchaseOrder(InvetoryList sender)
            {
                await DisablePurchaseOrderAsync(sender);
            }

            /// <summary>
            /// Guarded by _isLoading like the remove methods. Marks every line Disabled, writes
            /// them in one SQL batch and logs it. It then returns held stock, removes the row from
            /// this list and reloads the LPO report. Unlike the other actions it does not check the
            /// conversion state.
            /// </summary>
            public async Task DisablePurchaseOrderAsync(InvetoryList sender)
            {
                if (_isLoading || sender == null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(sender.InvNo))
                {
                    cs.MessageBox2.GetService().ShowN("Invalid purchase order number.", "");
                    return;
                }

                _isLoading = true;

                try
                {
                    await Task.Delay(50);

                    MessageBoxResult IsConfirm = await cs.MessageBox2.GetService().ShowMD("Are you sure this data was disabled?", "Disabled", MessageBoxButton.YesNo);

                    if (IsConfirm != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(sender, false, "", PurchasePipelineMode.PurchaseOrder);
                    }

                    if (sender.Data == null || sender.Data.Count == 0)
                    {
                        await cs.MessageBox2.GetService().ShowMD("No items found for this purchase order.", "Disable", MessageBoxButton.OK);
                        return;
                    }

                    string tbls = "";

                    foreach (var item in sender.Data)
                    {
                        item.moredetails ??= new ItemsModel.more_details();

                        item.moredetails.Status = "Disabled";
                        string mor = JsonConvert.SerializeObject(item.moredetails, cs.ZendeRixHelper.JsonSettings);

                        tbls += " UPDATE lpo set moredetails = '" + cs.PelbeVanDb.MEs(mor) + "' where InvNo = '" + cs.PelbeVanDb.MEs(sender.InvNo) + "' AND uid = '" + cs.PelbeVanDb.MEs(item.uid) + "'; ";
                    }
                    if (string.IsNullOrWhiteSpace(tbls))
                    {
                        await cs.MessageBox2.GetService().ShowMD("Nothing to disable.", "Disable", MessageBoxButton.OK);
                        return;
                    }
                    bool isSaved = await cs.PelbeVanDb.MySQLWorkAsync(tbls);

                    if (!isSaved)
                    {
                        cs.MessageBox2.GetService().ShowE("Failed to disable purchase order.", "Disable", 2);
                        return;
                    }
                    await cs.PelbeVanItemHelper.InsertUserLogs(sender.InvNo, sender.TotalPriceWithAll, "LPO", "lpo", "Disable");

                    if (sender.PreviousStockAvailable != null && sender.PreviousStockAvailable.Any())
                    {
                        foreach (var stock in sender.PreviousStockAvailable)
                        {
                            // Each held quantity is negated before UpdateStockAvailable, so a hold
                            // of 5 is sent as -5; 0 stays 0.
                            stock.Stock_in_hold = stock.Stock_in_hold != 0 ? stock.Stock_in_hold * -1 : 0;
                        }

                        await cs.PelbeVanItemHelper.UpdateStockAvailable(sender.PreviousStockAvailable);
                    }

                    // The row is removed locally before the report reload, so it leaves the list
                    // even if the reload throws.
                    invetorylists?.Remove(sender);
                    OnPropertyChanged(nameof(invetorylists));

                    await cs.MessageBox2.GetService().ShowMD("Disabled", "", MessageBoxButton.OK);

                    await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowE(ex.Message, "", 2);
                }
                finally
                {
                    _isLoading = false;
                }
            }

            public ICommand ConvertGoodsReceipt_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(ConvertGoodsReceipt); }
            }

            /// <summary>
            /// Only an order that is not fully converted can go to a goods receipt. After
            /// confirmation its lines are loaded in purchase mode. If KeepOrderRemainingQty returns
            /// false, the user is told everything was received and the report reloads. Otherwise
            /// the order is prepared, the receipt window opens, and the LPO report reloads once
            /// that await finishes.
            /// </summary>
            private async void ConvertGoodsReceipt(InvetoryList sender)
            {
                if (sender == null)
                {
                    return;
                }

                if (!sender.ConvertedLpo)
                {
                    MessageBoxResult rslt = await cs.MessageBox2.GetService().ShowMD("Are you sure Want to change LPO to Goods?", "Changed", MessageBoxButton.YesNo);

                    if (rslt == MessageBoxResult.Yes)
                    {
                        // Toggles ShowConvertBtns, so each confirmed conversion flips it rather
                        // than setting it.
                        sender.ShowConvertBtns = !sender.ShowConvertBtns;

                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(sender, false, "", PurchasePipelineMode.Purchase);

                        if (!cs.PelbeVanInventoryHelper.KeepOrderRemainingQty(sender))
                        {
                            cs.MessageBox2.GetService().ShowN("Everything on this purchase order has already been received.", "");

                            await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                            return;
                        }

                        await cs.PelbeVanInventoryHelper.PrepareOrderForGrnAsync(sender);

                        await cs.PelbeVanInventoryHelper2.GetService().ViewGoodsReceiptWindow(sender);

                        await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                    }
                }
                else
                {
                    await cs.MessageBox2.GetService().ShowMD("Already Converted", "");
                }
            }


            public ICommand RePrintPurchaseOrder_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(RePrintPurchaseOrder); }
            }

            /// <summary>
            /// Reprints with the first bill printer from settings, passing the order number and
            /// supplier id. A null InvNo does nothing.
            /// </summary>
            private void RePrintPurchaseOrder(InvetoryModel.InvetoryList sender)
            {
                try
                {
                    if (sender == null)
                    {
                        return;
                    }
                    if (sender.InvNo == null)
                    {
                        return;
                    }

                    string ord = sender.InvNo;
                    string sup = sender.SupplierId;

                    cs.PrintBulid.PrintLpoBill("LPO", SettingsModel._PelbevanSet.BillPrinter1, "lpo", ord, sup, false);
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowE(ex.Message, "");
                }
            }


            public ICommand RePDFPurchaseOrder_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(RePDFPurchaseOrder); }
            }

            /// <summary>
            /// Same call as RePrintPurchaseOrder, with "Save as PDF" given as the printer name.
            /// </summary>
            private void RePDFPurchaseOrder(InvetoryModel.InvetoryList sender)
            {
                try
                {
                    if (sender == null)
                    {
                        return;
                    }
                    if (sender.InvNo == null)
                    {
                        return;
                    }

                    string ord = sender.InvNo;
                    string sup = sender.SupplierId;

                    cs.PrintBulid.PrintLpoBill("LPO", "Save as PDF", "lpo", ord, sup, false);
                }
                catch (Exception ex)
                {
                    cs.MessageBox2.GetService().ShowE(ex.Message, "");
                }
            }

            public ICommand ConvertToPurchase_Btn
            {
                get { return new RelayCommand<InvetoryModel.InvetoryList>(ConvertPurchase); }
            }

            /// <summary>
            /// Clears the list in place and resets the current document through its Dispose.
            /// </summary>
            public void Dispose()
            {
                invetorylists?.Clear();
                InventoryDtx?.Dispose();
            }

            /// <summary>
            /// For an order not fully converted, after confirmation, loads its lines in purchase
            /// mode and converts them into a new purchase view model. It then shows that model and
            /// reloads the LPO report.
            /// </summary>
            private async void ConvertPurchase(InvetoryList sender)
            {
                if (sender == null)
                {
                    return;
                }
                if (!sender.ConvertedLpo)
                {
                    MessageBoxResult rslt = await cs.MessageBox2.GetService().ShowMD("Are you sure Want to change LPO to Purchase?", "Changed", MessageBoxButton.YesNo);

                    if (rslt == MessageBoxResult.Yes)
                    {
                        var _inv = new VM.Purchase.InventoryVM();

                        await cs.PelbeVanInventoryHelper.PurchaseItemSelect(sender, false, mode: PurchasePipelineMode.Purchase);

                        await cs.PelbeVanInventoryHelper.convertToInventory(sender, _inv, PurchasePipelineMode.Purchase);

                        cs.PelbeVanInventoryHelper2.GetService().ShowPurchase(_inv);

                        await cs.PelbeVanInventoryHelper.LoadLpoReport(this);
                    }
                }
                else
                {
                    cs.MessageBox2.GetService().ShowMD("Already Converted");
                }
            }

            /// <summary>
            /// Lets outside code announce invetorylists after editing it in place.
            /// </summary>
            public void OnPropertyChange()
            {
                OnPropertyChanged(nameof(invetorylists));
            }
}


        /// <summary>
        /// L, W and T start at 1, and each change runs Calc, which derives the per-piece and total
        /// volume figures, two converted lengths and an area. conv, price and the derived values
        /// are stored numbers, and changing conv or price does not rerun Calc.
        /// </summary>
        public class InvCubicFeet : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private double _LF = 1;
            [DefaultValue(1d)]
            public double L
            {
                get { return _LF; }
                set
                {
                    if (_LF != value)
                    {
                        _LF = value;
                        OnPropertyChanged(nameof(L)); Calc();
                    }
                }
            }

            private double _WI = 1;
            [DefaultValue(1d)]
            public double W
            {
                get { return _WI; }
                set
                {
                    if (_WI != value)
                    {
                        _WI = value;
                        OnPropertyChanged(nameof(W)); Calc();
                    }
                }
            }
            private double _TI = 1;
            [DefaultValue(1d)]
            public double T
            {
                get { return _TI; }
                set
                {
                    if (_TI != value)
                    {
                        _TI = value;
                        OnPropertyChanged(nameof(T)); Calc();
                    }
                }
            }
            private double _conv = 1;
            [JsonIgnore]
            public double conv
            {
                get { return _conv; }
                set
                {
                    if (_conv != value)
                    {
                        _conv = value;
                        OnPropertyChanged(nameof(conv));
                    }
                }
            }
            /// <summary>
            /// A quantity change reruns Calc, so Cft follows it.
            /// </summary>
            private double _qty = 1;
            [JsonIgnore]
            public double qty
            {
                get { return _qty; }
                set
                {
                    if (_qty != value)
                    {
                        _qty = value;
                        OnPropertyChanged(nameof(qty));
                        Calc();
                    }
                }
            }
            private double _price = 1;
            [JsonIgnore]
            public double price
            {
                get { return _price; }
                set
                {
                    if (_price != value)
                    {
                        _price = value;
                        OnPropertyChanged(nameof(price));
                    }
                }
            }
            private double _CftCalc = 1;
            [DefaultValue(1d)]
            public double CftCalc
            {
                get { return _CftCalc; }
                set
                {
                    if (_CftCalc != value)
                    {
                        _CftCalc = value;
                        OnPropertyChanged(nameof(CftCalc));
                    }
                }
            }


            private double _Cft = 1;
            [JsonIgnore]
            public double Cft
            {
                get { return _Cft; }
                set
                {
                    if (_Cft != value)
                    {
                        _Cft = value;
                        OnPropertyChanged(nameof(Cft));
                    }
                }
            }


            private double _sqf = 1;
            [DefaultValue(1d)]
            public double Sqf
            {
                get
                {
                    return _sqf;
                }
                set
                {
                    if (_sqf != value)
                    {
                        _sqf = value;
                        OnPropertyChanged(nameof(Sqf));
                    }
                }
            }


            private double _LM = 1;
            [DefaultValue(1d)]
            public double LM
            {
                get { return _LM; }
                set
                {
                    if (_LM != value)
                    {
                        _LM = value;
                        OnPropertyChanged(nameof(LM));
                    }
                }
            }
            private double _WM = 1;
            [DefaultValue(1d)]
            public double WM
            {
                get { return _WM; }
                set
                {
                    if (_WM != value)
                    {
                        _WM = value;
                        OnPropertyChanged(nameof(WM));
                    }
                }
            }

            /// <summary>
            /// Runs only when some dimension differs from 1. CftCalc = L x W x T / 144 x conv, and
            /// Cft also multiplies by qty, both to four places. L 12, W 6, T 2, conv 1 and qty 3
            /// give CftCalc 1, Cft 3, LM 3.6576, WM 1.8288 and Sqf 72. When all three are 1,
            /// CftCalc and Cft go back to 1 while LM, WM and Sqf keep their last values.
            /// </summary>
            public void Calc()
            {
                if (L != 1 || W != 1 || T != 1)
                {
                    CftCalc = Math.Round(L * W * T / 144 * conv, 4);
                    Cft = Math.Round(L * W * T * qty / 144 * conv, 4);
                    LM = Math.Round(L / 3.2808, 4);
                    WM = Math.Round(W / 3.2808, 4);
                    Sqf = Math.Round(L * W, 4);
                }
                else
                {
                    CftCalc = 1;
                    Cft = 1;
                }
            }
            /// <summary>
            /// Resets L, W and T through their setters, so Calc runs along the way and ends with
            /// CftCalc and Cft at 1. qty, price, LM and WM are left as they were.
            /// </summary>
            public void Dispose()
            {
                L = 1;
                W = 1;
                T = 1;
                Sqf = 1;
                conv = 1;
            }
            /// <summary>
            /// Only number fields exist, so the copy is independent apart from the shared
            /// PropertyChanged subscribers.
            /// </summary>
            public InvCubicFeet ShallowCopy()
            {
                return (InvCubicFeet)(this.MemberwiseClone());
            }
        }



        public partial class ItemVariant : INotifyPropertyChanged, IDisposable
        {
            private bool _isitemVar = false;
            private double _variantTax;

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Switching on with no variants yet builds them from TempVariantType and returns. In
            /// that path the notice comes from OnItemsVariantChanged, which raises nothing when no
            /// type is chosen. Switching off keeps the existing variants.
            /// </summary>
            [JsonIgnore]
            public bool IsItemVariant
            {
                get { return _isitemVar; }
                set
                {
                    if (_isitemVar != value)
                    {
                        _isitemVar = value;
                        if (value)
                        {
                            if (Variants == null || !Variants.Any())
                            {
                                OnItemsVariantChanged();
                                return;
                            }
                        }
                        OnPropertyChanged(nameof(IsItemVariant));
                    }
                }
            }

            /// <summary>
            /// Default price given to new variants. ApplyDefaultPrice also treats it as the
            /// previous default when comparing.
            /// </summary>
            [JsonIgnore]
            public double PriceDemo
            {
                get; set;
            }
            [JsonIgnore]
            public bool GalnorioAuthoritative { get; set; } = false;
            /// <summary>
            /// Read straight from PelbevanPref, so it reflects the current variant type settings on
            /// every read.
            /// </summary>
            [JsonIgnore]
            public IList<ItemsVariantsPref.ItemsVariantType> _AllVariantTypes
            {
                get => PelbevanPref._itemsVariants.TypeList;
            }

            private ItemsVariantsPref.ItemsVariantType _TempVariantType;
            /// <summary>
            /// While variants are on, choosing a different type rebuilds the whole list from that
            /// type and discards existing variants. The setter raises no notice of its own;
            /// OnItemsVariantChanged announces it.
            /// </summary>
            [JsonIgnore]
            public ItemsVariantsPref.ItemsVariantType TempVariantType
            {
                get
                {
                    return _TempVariantType;
                }
                set
                {
                    if (_TempVariantType != value)
                    {
                        _TempVariantType = value;
                        if (IsItemVariant) OnItemsVariantChanged();
                    }
                }
            }

            /// <summary>
            /// Clears Variants and adds one variant per leaf of the chosen type's value tree. It
            /// then sets the flag, announces the lists and pushes VariantTax into every variant.
            /// Does nothing without a list or a chosen type.
            /// </summary>
            public void OnItemsVariantChanged()
            {
                if (Variants == null) return;

                if (TempVariantType == null) return;

                Variants.Clear();

                foreach (var value in TempVariantType.ValueList)
                {
                    AddVariantPathsRecursive(value, TempVariantType.Type, "");
                }

                IsItemVariant = true;

                OnPropertyChanged(nameof(TempVariantType));
                OnPropertyChanged(nameof(Variants));
                OnPropertyChanged(nameof(IsItemVariant));
                OnPropertyChanged(nameof(VariantTypeGroups));
                VarTaxChanged();
            }
            /// <summary>
            /// Adds missing leaves for the chosen type and for every type already present, without
            /// removing or changing existing variants. Notices are raised only when the count grew.
            /// </summary>
            public void RefreshVariantsFromType()
            {
                if (Variants == null) return;

                int beforeCount = Variants.Count;

                foreach (var type in TypesToRefresh())
                {
                    if (type.ValueList == null) continue;
                    foreach (var value in type.ValueList)
                    {
                        AddVariantPathsRecursive(value, type.Type, "");
                    }
                }

                if (Variants.Count == beforeCount) return;

                OnPropertyChanged(nameof(Variants));
                OnPropertyChanged(nameof(VariantTypeGroups));
                OnPropertyChanged(nameof(VariantsQty));
                VarTaxChanged();
            }

            /// <summary>
            /// When no type is chosen, picks the type named by the first variant that has one,
            /// matched in the settings without regard to case. The backing field is set directly
            /// because the setter, with IsItemVariant on, would rebuild and so clear the existing
            /// variants.
            /// </summary>
            public void SyncTypeSelectionFromVariants()
            {
                if (TempVariantType != null || Variants == null) return;

                string typeName = Variants.Select(x => x.Type).FirstOrDefault(t => !string.IsNullOrEmpty(t));
                if (string.IsNullOrEmpty(typeName)) return;

                var match = PelbevanPref._itemsVariants?.TypeList?
                    .FirstOrDefault(t => string.Equals(t.Type, typeName, StringComparison.OrdinalIgnoreCase));

                if (match == null) return;

                _TempVariantType = match;
                OnPropertyChanged(nameof(TempVariantType));
            }

            // Apply the default (selling) price to variants that have no price or still carry
            // the previous default price. Variants with an explicit price are left intact.
            public void ApplyDefaultPrice(double sellingPrice)
            {
                // The old default is kept first. PriceDemo takes the new price even when the
                // method then returns early. With an old default of 50 and a new one of 60,
                // variants priced 0 or 50 move to 60 and one priced 55 stays.
                var inherited = PriceDemo;
                PriceDemo = sellingPrice;

                if (Variants == null || sellingPrice == 0) return;

                foreach (var variant in Variants.Where(x => x.Price == 0 || x.Price == inherited).ToList())
                {
                    variant.Price = sellingPrice;
                    variant.InputChange();
                }
            }

            // Drop the variant type selection without touching the variants themselves.
            public void ClearVariantTypeSelection()
            {
                if (_TempVariantType == null) return;

                _TempVariantType = null;
                OnPropertyChanged(nameof(TempVariantType));
            }

            /// <summary>
            /// Deduplicates by reference, keeping the chosen type first, then each type named in
            /// the variants, looked up by name without regard to case. Names with no matching type
            /// are skipped.
            /// </summary>
            private IEnumerable<ItemsVariantsPref.ItemsVariantType> TypesToRefresh()
            {
                var seen = new List<ItemsVariantsPref.ItemsVariantType>();

                void Add(ItemsVariantsPref.ItemsVariantType type)
                {
                    if (type == null || seen.Contains(type)) return;
                    seen.Add(type);
                }

                Add(TempVariantType);

                foreach (string typeName in Variants.Select(x => x.Type).Where(t => !string.IsNullOrEmpty(t)).Distinct())
                {
                    var type = PelbevanPref._itemsVariants?.TypeList?
                        .FirstOrDefault(t => string.Equals(t.Type, typeName, StringComparison.OrdinalIgnoreCase));
                    Add(type);
                }

                return seen;
            }

            /// <summary>
            /// Depth-first walk of a value tree in which each leaf becomes one variant named by its
            /// path joined with " / ". Under type Size, a value Shirt with children S and M yields
            /// "Shirt / S" and "Shirt / M". A leaf already present with the same type and name is
            /// skipped, which lets RefreshVariantsFromType add only the missing ones.
            /// </summary>
            private void AddVariantPathsRecursive(ItemsVariantsPref.ItemsVariantType.ItemsVariantValue node, string typeName, string currentPath)
            {
                string pathName = string.IsNullOrEmpty(currentPath) ? node.Name : currentPath + " / " + node.Name;

                if (node.SubValues == null || !node.SubValues.Any())
                {
                    if (!Variants.Any(x => x.Type == typeName && x.Name == pathName))
                    {
                        // HasCode without Unique gives a single-code variant, and HasCode with
                        // Unique a multi-code one. The new variant takes PriceDemo as its price,
                        // and idx is the absolute hash of type plus path.
                        AddVariants(new PurchaseVariants
                        {
                            Name = pathName,
                            Type = typeName,
                            SingleCode = node.HasCode && !node.Unique,
                            MultiCode = node.HasCode && node.Unique,
                            Price = PriceDemo,
                            Code = GenerateVariantBarcode(DefaultBarcode),
                            idx = Math.Abs((typeName + pathName).GetHashCode())
                        });
                    }
                }
                else
                {
                    foreach (var child in node.SubValues)
                    {
                        AddVariantPathsRecursive(child, typeName, pathName);
                    }
                }
            }
        
            [DefaultValue("")]
            public string invId { get; set; } = "";


            [DefaultValue(true)]
            public bool IsInventoryAdd { get; set; } = true;


            [JsonIgnore]
            public string DefaultBarcode { get; set; } = "";


            private string GenerateVariantBarcode(string fallbackCode)
            {
                // Prefix from AppSettings (can be empty for EAN-13 no-prefix)
                string prefix = _inventorySetting?.VariantBarcodePrefix ?? "";

                // Total barcode length from AppSettings (default 9)
                int totalLength = _inventorySetting?.VariantBarcodeTotalLength ?? 9;
                if (totalLength < 7) totalLength = 7; // Minimum safe length

                // The random part fills whatever length the prefix leaves: prefix "20" with length
                // 9 gives 7 random digits. A prefix as long as the total returns the fallback code
                // unchanged.
                int numDigits = totalLength - prefix.Length;
                if (numDigits <= 0) return fallbackCode; // Safety: prefix is longer than total

                const string chars = "0123456789";
                char[] barcodeChars = new char[numDigits];
                for (int i = 0; i < barcodeChars.Length; i++)
                {
                    barcodeChars[i] = chars[Random.Shared.Next(chars.Length)];
                }

                string newCode = prefix + new string(barcodeChars);
                int maxRetries = 100;
                int retryCount = 0;

                // Regenerates while the code clashes with an existing variant's code, at most 100
                // times; after that the last code is returned even if it still clashes. Codes
                // outside this item are not checked.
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


            [JsonIgnore]
            public IEnumerable<string> VariantTypeGroups =>
                Variants?.Select(x => x.Type).Distinct() ?? Enumerable.Empty<string>();


            public ObservableCollection<PurchaseVariants> Variants { get; set; } = new ObservableCollection<PurchaseVariants>();

            /// <summary>
            /// Removes every variant of that type and announces the list, total quantity and type
            /// groups. An empty name or a missing list is ignored.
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
            /// Not saved; each change is pushed into every variant.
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
            /// Pushes the current tax into every variant and has each recalculate its prices; All
            /// with an always-true predicate visits every variant.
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
            /// Has a side effect during serialization: when IsInventoryAdd is set, variants with
            /// zero quantity are removed from the live list before the count is checked. They
            /// disappear from this object too, not just from the JSON.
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
            /// New variants take the current VariantTax; only the quantity total is announced here.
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


            [JsonIgnore]
            public double VariantsQty => Variants.Sum(x => x.Qty);


            
            /// <summary>
            /// Copies every variant through AddVariants, so each copy carries the clone's
            /// VariantTax. TempVariantType and the PropertyChanged subscribers stay shared.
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
            /// Setting TempVariantType to null goes through its setter, which does not rebuild
            /// because OnItemsVariantChanged stops on a null type.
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
        /// One variant row with a price pair. With TaxIncValue on, setting Price fills PriceIncTax
        /// and setting PriceIncTax fills Price, each by writing the other's backing field so the
        /// two setters do not call each other. Codes for multi-code variants live in CodeList, and
        /// Qty follows the code count whenever codes are added or removed.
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
            /// Raises no notice of its own unless TaxIncValue is on; then OnTaxincCalculation
            /// announces it.
            /// </summary>
            [DefaultValue(0.0)]
            public double Price { get => _price;
                set {
                    if (_price == value) return;
                    _price = value;
                    if (TaxIncValue) OnTaxincCalculation();
                }
            }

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
            /// Derives the tax-inclusive price from Price with ZendeRixHelper.TaxCalc. With no tax,
            /// both prices are equal.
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
            /// Derives Price from the tax-inclusive price with ZendeRixHelper.ReverseCalc. With no
            /// tax, both prices are equal.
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
            /// Flags a view can use to mark a missing price; NotifyPriceFlags announces them after
            /// each recalculation.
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
                set { if (_jalrarixVariantId != value) { _jalrarixVariantId = value ?? ""; OnPropertyChanged(); } }
            }

            /// <summary>
            /// A tax change recalculates both prices only when TaxIncValue is on.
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
            /// With a non-zero Price, runs forward then back: the tax-inclusive price is rebuilt
            /// from Price, then Price is rebuilt from it. Price therefore ends as the round trip
            /// through TaxCalc and ReverseCalc. With Price 0, only notices are raised.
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
            /// Same recalculation as InputChange, called from the VariantTax setter.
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

            public ObservableCollection<VariantCode> CodeList
            {
                get => _CodeList ?? (_CodeList = new ObservableCollection<VariantCode>());
                set { _CodeList = value; }
            }
            private ObservableCollection<VariantCode> _CodeList;

                  
            [JsonIgnore]
            public ICommand DeleteChipValueCommand => new RelayCommand<VariantCode>(DeleteChipValue);

            /// <summary>
            /// Removes by reference, falling back to the first entry with the same code, then sets
            /// Qty to the remaining count.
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

            public bool ShouldSerializeCodeList() => CodeList?.Count > 0;
            /// <summary>
            /// Trims the typed code and rejects blanks and case-insensitive repeats with an alert:
            /// " ab1 " is refused when "AB1" exists. A copy is stored, the entry field is cleared
            /// and Qty becomes the code count.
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
            /// Adds the passed object itself, not a copy, after trimming its Code in place. The
            /// same blank and duplicate checks apply.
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
            /// Qty is set to the number of codes, or 0 without a list.
            /// </summary>
            private void SyncCodeCount()
            {
                Qty = CodeList?.Count ?? 0;
            }

            [DefaultValue(0)]
            public double Qty { get => _Qty; set { if (_Qty != value) { _Qty = value; OnPropertyChanged(); } } }
            private double _Qty;

            /// <summary>
            /// With TaxIncValue on, Price = 0 also zeroes the tax-inclusive price. PriceIncTax is
            /// then reset explicitly for when it is off.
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
            /// Copies go through AddCodeList, so the duplicate check runs again and Qty is reset to
            /// the copied code count. MultiCodeTemp is copied too, while the PropertyChanged
            /// subscribers stay shared.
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
            /// One code entry. Dispose only clears the code, so the same object can take the next
            /// entry.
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

                public VariantCode ShallowCopy() { return (VariantCode)MemberwiseClone(); }
                public void Dispose() { Code = ""; }
            }

           
        }
}
}
