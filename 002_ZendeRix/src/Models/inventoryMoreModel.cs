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

            private string _cost_center = "";

            private string _retInvNo = "";

            private string _retBillNo = "";

            private string _lossType = "";

            private string _retBillDate = "";

            private string _fxCur = "";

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

            private string _location = "Main Stock";
            /// <summary>
            /// Keep equal to the initializer and to the value Dispose resets to.
            /// </summary>
            [DefaultValue("Main Stock")]
            public string Location
            {
                get { return _location; }
                set 
                {
                    if (_location == value) 
                        return; 
                    _location = value;OnPropertyChanged("Location");
                    // Raises Location again and turns AllowSales on for any non-empty location;
                    // this path never turns it off.
                    LocationCardVis(); 
                }
            }
  
            private string _locationid = "";

            [DefaultValue("")]
            public string LocationId
            {
                get { return _locationid; }
                set 
                { 
                    if (_locationid == value) 
                        return; _locationid = value;
                    OnPropertyChanged("LocationId");
                    // Changing the warehouse drops any batch location or rack that belongs to
                    // another one.
                    ForgetForeignSubLocation();
                }
            }
            // Clears Batch location/rack fields whose ID no longer matches
            // the active warehouse.
            private void ForgetForeignSubLocation()
            {
                // Reads the field rather than Batch, so no empty batch is created. Without a batch
                // location there is nothing to clear.
                if (_Batch?.LocationId == null) return;

                var iLoc = PelbeVanItemHelper.ExtractLocationNumericId(_Batch.LocationId);
                var iHd = PelbeVanItemHelper.ExtractLocationNumericId(_locationid);
                // Only the numeric IDs extracted from both strings are compared. When they agree,
                // the batch location and rack are kept.
                if (iLoc == iHd) return;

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

            public BatchDetails Batch
            {
                get { return _Batch ??= new(); }
                set { if (_Batch == value) return; _Batch = value; OnPropertyChanged();}
            }


            /// <summary>
            /// Batch is written only when it serializes to something other than an empty object.
            /// Reading Batch here creates an empty one if none is set.
            /// </summary>
            public bool ShouldSerializeBatch() => JsonConvert.SerializeObject(Batch, ZendeRixHelper.JsonSettings) != "{}";


            [JsonIgnore]
            public ObservableCollection<BatchDetails> BatchList{get { return _batchList ??= new(); }set { _batchList = value; }} 



            [DefaultValue("")]
            public string BatchGroup { get; set; } = "";

            [DefaultValue("")]
            public string VariantGroup { get; set; } = "";

            public ObservableCollection<BatchDetails> BatchSplits
            {
                get { return _batchSplits ??= new(); }
                set
                {
                    _batchSplits = value;
                    OnPropertyChanged();
                    // Always notifies, even for the same list, and refreshes the derived split
                    // properties.
                    NotifyBatchSplits();
                }
            }

            /// <summary>
            /// Written whenever there is at least one split, but HasBatchSplits needs two or more.
            /// With a single split, the summaries show Batch.
            /// </summary>
            public bool ShouldSerializeBatchSplits() => _batchSplits != null && _batchSplits.Count > 0;


            [JsonIgnore]
            public bool HasBatchSplits => _batchSplits != null && _batchSplits.Count > 1;

            [JsonIgnore]
            public double BatchSplitsQty => _batchSplits == null ? 0 : _batchSplits.Sum(x => x.Qty);

            [JsonIgnore]
            public string BatchSummary
            {
                get
                {
                    if (!HasBatchSplits)
                        return Batch?.BatchNo ?? "";

                    // Uses the rack where a split has no batch number, and drops blanks and
                    // duplicates. For example, splits (B1,R1), (blank,R2), (B1,R3) give "B1, R2".
                    return string.Join(", ", _batchSplits.Select(x =>
                        !string.IsNullOrWhiteSpace(x.BatchNo) ? x.BatchNo : x.Rack)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct());
                }
            }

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
            /// The derived split properties do not observe the collection, so call this after
            /// adding, removing or editing splits.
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
            /// Taken from the access limits once, when the model is created.
            /// </summary>
            private bool _shownProfit = PelbevanPref._accessLimit.Inv.inventoryProf;
            [JsonIgnore]
            public bool ShownProfit
            {
                get { return _shownProfit; }
                set { if (_shownProfit == value) return; _shownProfit = value; OnPropertyChanged(); }
            }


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

            
            public void StickerCount()
            {
                OnPropertyChanged(nameof(Sticker)); 
                // A positive count turns printing on; zero leaves chkPrintBarcode as it was.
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

            public UoMValue UnitOfMain { get; set; }
            /// <summary>
            /// Same rule as Batch: omitted when it serializes to an empty object. UnitOfMain raises
            /// no change notice.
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
            /// Read from the inventory setting at construction; Dispose reads it again.
            /// </summary>
            private bool _IsSale = _inventorySetting.IsSale;
            [DefaultValue(false)]
            public bool IsSale
            {
                get { return _IsSale; }
                set { if (_IsSale == value)   return; _IsSale = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// Starting base for the discount chain until a value is set.
            /// </summary>
            private double _Taxable= 1000f;
            [JsonIgnore]
            public double Taxable
            {
                get { return _Taxable; }
                set { if (_Taxable == value) return; _Taxable = value; OnPropertyChanged(); }
            }

            public bool ShouldSerializeExtraDisc() => ExtraDisc.Any();
            public ObservableCollection<AdditionalDiscountSingle>  ExtraDisc { get; set; } = new ();
            public void AddExtraDisc(AdditionalDiscountSingle data)
            { 
                // Order numbers run 1..n in insertion order. The first entry is discounted from
                // Taxable, and each later one from what the previous entry left. For example,
                // Taxable 1000 with a first discount of 10% takes 100 off, so the second starts
                // from 900.
                data.OdrNo = ExtraDisc.Count + 1;
                if (ExtraDisc.Count == 0)
                {
                    data.Taxable = Taxable;
                }
                else if (data.OdrNo > 1 && ExtraDisc.Where(x => x.OdrNo == data.OdrNo - 1).Any())
                {
                    data.Taxable = ExtraDisc.Where(x => x.OdrNo == data.OdrNo - 1).First().Taxable - ExtraDisc.Where(x => x.OdrNo == data.OdrNo - 1).First().Amt;
                }
                data.Name = "In Bill Disc. "+ data.OdrNo;
                // A memberwise copy is stored and the passed object is then reset, so the caller's
                // instance no longer holds the entered values. Handlers attached to it are carried
                // onto the stored copy.
                ExtraDisc.Add(data.ShallowCopy());
                data.Dispose();
                RefreshExtraDisc();
            }

            [JsonIgnore]
            public System.Windows.Input.ICommand DeleteExtraDiscCommand => new RelayCommand<AdditionalDiscountSingle>(DeleteExtraDisc);

            public void DeleteExtraDisc(AdditionalDiscountSingle entry)
            {
                if (entry == null) return;
                ExtraDisc.Remove(entry);
                int n = 1;
                // Renumbers the remaining entries 1..n in their old order. The refresh then
                // recomputes the chain, so later bases absorb the removed discount. Names keep
                // their old number.
                foreach (var x in ExtraDisc.OrderBy(x=>x.OdrNo))
                {
                    x.OdrNo = n;
                    n++;
                }
                RefreshExtraDisc();
            }
            [JsonIgnore]
            public bool BlockEditMainDisc { get { return ExtraDisc.Count < 2; }}

            public void RefreshExtraDisc()
            {
                // Walks in order-number order, so each base is recomputed after its predecessor's
                // Amt is current. A missing predecessor yields 0, which the Taxable setter
                // ignores.
                foreach (var x in ExtraDisc.OrderBy(x=>x.OdrNo))
                {
                    double newtaxable = x.OdrNo == 1 ? Taxable : (ExtraDisc.Where(prev => prev.OdrNo == x.OdrNo - 1).Any() ? ExtraDisc.Where(prev => prev.OdrNo == x.OdrNo - 1).First().Taxable : 0) - (ExtraDisc.Where(prev => prev.OdrNo == x.OdrNo - 1).Any() ? ExtraDisc.Where(prev => prev.OdrNo == x.OdrNo - 1).First().Amt : 0);
                    if (x.Taxable != newtaxable)
                    {
                        x.Taxable = newtaxable;
                        x.OnValueChanged(); // recalculate amt/per Row 
                    }
                }
                // The totals below raise no change events of their own, so every path that edits
                // discounts must end here.
                OnPropertyChanged("ExtraDisc");
                OnPropertyChanged("InitTaxable");
                OnPropertyChanged("TotalDiscAmt");
                OnPropertyChanged("TotalDiscPer");
                OnPropertyChanged("FinalTaxable");
                OnPropertyChanged("BlockEditMainDisc");
            }

            [JsonIgnore]
            public double InitTaxable {
                get
                {
                    // Base of the lowest-ordered entry, which equals Taxable after a refresh.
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
                    // Percentage of the first base. For example, a base of 1000 with 100 and 90
                    // taken off gives 19%.
                    return ExtraDisc.Any()? TotalDiscAmt / InitTaxable * 100 : 0;
                }
            }

            [JsonIgnore]
            public double FinalTaxable
            {
                get
                {
                    // With no discounts this is 0, not Taxable.
                    return ExtraDisc.Any() ? InitTaxable - TotalDiscAmt : 0;
                }
            }
            
            
            public class AdditionalDiscountSingle : INotifyPropertyChanged,IDisposable
            {
                public event PropertyChangedEventHandler? PropertyChanged;

                protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

                /// <summary>
                /// Newtonsoft calls these around population. While the flag is set, OnValueChanged
                /// skips recalculation, so stored Amt and Per load as saved whatever the property
                /// order.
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
                    // Zero is ignored, so the base keeps its last non-zero value.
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
                    // Writing an amount switches the entry to amount mode; Per is then derived
                    // from it.
                    set { if (_Amount == value) return; IsPercent = false;_Amount = value; OnValueChanged(); }
                }
                
                private double _Percent=0;
                [DefaultValue(0d)]
                public double Per
                {
                    get { return _Percent; }
                    // Writing a percent switches to percent mode. Values outside 0–100 are dropped
                    // without effect.
                    set { if (_Percent == value) return; if (value > 100) return; if (value < 0) return;IsPercent = true; _Percent = value; OnValueChanged();}
                }
                [DefaultValue(true)]
                public bool IsPercent { get; set; }= true;

                /// <summary>
                /// In percent mode, Amt = base × Per / 100. Otherwise Per = Amt × 100 / base; for
                /// example, a base of 900 and Amt 45 gives 5%. Backing fields are written directly
                /// so the setters neither flip the mode nor recurse.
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
                public void Dispose()
                {
                    Taxable=0;
                    Name="";
                    Amt = 0;
                    Per = 0;
                    OdrNo = 0;
                    IsPercent = true;
                }

                public AdditionalDiscountSingle ShallowCopy()
                {
                    // Memberwise copy, including any subscribed change handlers.
                    return (AdditionalDiscountSingle)MemberwiseClone();
                }
            }

            #endregion



            public void Dispose()
            {
                CentralSyncId = "";
                CostCenter = "";
                Bundle = 1;
                Remarks = "";
                Dimen?.Dispose();
                // Resetting Location can switch AllowSales on through LocationCardVis, so
                // AllowSales is cleared after it.
                Location= "Main Stock";
                SupId = "";
                AllowSales = false;
                // Runs the sub-location check before Batch is reset.
                LocationId = "";
                VName = "";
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
                // Notifies the now-empty discount totals.
                RefreshExtraDisc();
                ReminderDate = null;
                Batch?.Dispose();
                _batchSplits?.Clear();
                BatchGroup = "";
                VariantGroup = "";
                // Clearing the splits raises nothing, so the derived properties are notified here.
                NotifyBatchSplits();
                Expiry = false;
                BillDiscountAlloc = 0;
                LastPurchaseUnitCost = 0;
                FxCur = "";
                FxRate = 0;
                FxUnit = 0;
                FxTotal = 0;
            }



            public inventoryMoreModel ShallowCopy()
            {
                // Nested objects and collections are replaced by copies, so editing the clone
                // leaves this model's batch, splits, units and discounts untouched. BatchList and
                // any subscribed change handlers stay shared.
                var clone = (inventoryMoreModel)this.MemberwiseClone();
                clone.Dimen = Dimen?.ShallowCopy();
                clone.Batch= Batch?.ShallowCopy();
                clone._batchSplits = _batchSplits == null ? null : new ObservableCollection<BatchDetails>(_batchSplits.Select(x => x.ShallowCopy()));
                clone.UnitOfMain = UnitOfMain == null ? null : UnitOfMain.ShallowCopy();
                clone.UnitOfFree = UnitOfFree == null ? null : UnitOfFree.ShallowCopy();
                clone.ExtraDisc = new();
                // Copied in order-number order, so the list order follows the chain.
                foreach (var x in ExtraDisc.OrderBy(x=>x.OdrNo))
                {
                    clone.ExtraDisc.Add(x.ShallowCopy());
                }
                return clone;
            }

        }

    }
}
