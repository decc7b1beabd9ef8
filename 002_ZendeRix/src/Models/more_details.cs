using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ZendeRix.Models;
using System.Data;
using System.Diagnostics;
using System.IO.Compression;
using Newtonsoft.Json.Serialization;
using System.Collections.Specialized;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using static System.Net.WebRequestMethods;
using ZendeRix.Helper;
using System.Threading.Tasks;
using static ZendeRix.Models.SettingsModel;
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.PProduction;
using ZendeRix.Models.Sealed;
using static ZendeRix.cs.ZendeRixHelper;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.JavaScript;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using RestSharp;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using static System.Net.Mime.MediaTypeNames;
using static ZendeRix.Models.SupplierModel;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.cs;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;
using static ZendeRix.Models.PProduction;

namespace ZendeRix.Models
{
    partial class ItemsModel
    {
        public partial class more_details : IDisposable, INotifyPropertyChanged
        {
            #region Minimal Variants

            private List<int> _sim_items = new();
            [DefaultValue("")]
            public string ChildID { get; set; } = string.Empty;

            #region InheritUI

            /// <summary>
            /// True only when the item is flagged for central sync and CentralSyncId is still the
            /// empty string; a null id does not count here.
            /// </summary>
            public bool IsCentralSyncFailed => CentralSyncId == "" && AddToCentralSync;
            [JsonIgnore]
            public ObservableCollection<InvetoryModel.ItemVariant> itemVariantList { get; set; } = new();
            private string _suppId = string.Empty;
            private double _purchaseTax = PelbevanPref._govRules.DefaultTaxPercent;
            private string _prevSuppId = string.Empty;
            private string _Desc = string.Empty;
            private string _status = string.Empty;
            private string _val = "No.of Days";
            private string _uomString = string.Empty;
            private string _BillerId = string.Empty;
            private string _saleLocation = "Inherit";
            private string _locationId = string.Empty;
            private List<ItemMoreVariant> _variantList = new List<ItemMoreVariant>();
            [JsonIgnore]
            public string JobCardID { get; set; } = string.Empty;
            [JsonIgnore]
            public string JobFormName { get; set; } = string.Empty;
            [JsonIgnore]
            public string JobOptionName { get; set; } = string.Empty;
            private string _CentralSyncId = string.Empty;

            [JsonIgnore]
            public bool ShowChild
            {
                get => _showChild;
                set
                {
                    if (_showChild == value)
                        return;
                    _showChild = value;
                    OnShowChildChanged();
                }
            }
            /// <summary>
            /// The change is raised before HasChild is checked. Without a child the value is put
            /// back to false through the setter, so listeners see true and then false.
            /// </summary>
            private void OnShowChildChanged()
            {
                OnPropertyChanged(nameof(ShowChild));
                if (ShowChild && !HasChild)
                    ShowChild = false;
            }

            /// <summary>
            /// Resets the instance to its defaults for reuse instead of releasing resources.
            /// PurchaseTax goes back to the default tax percent as read at the time of the call.
            /// </summary>
            public void Dispose()
            {
                Variant?.Dispose();
                isChild = false;
                isBatch = false;
                isUOM = false;
                moreDetials?.Dispose();
                CodeAdvList?.Clear();
                Mfg?.Dispose();
                ClearSCat();
                UomString = string.Empty;
                BatchList = null;
                Batch = null;
                multiPrice?.Clear();
                prdmore?.Clear();
                ChildID = string.Empty;
                itemVariant?.Dispose();
                itemVariantList?.Clear();
                sim_items?.Clear();
                SubTotal = 0;
                IsCheckingVariant = false;
                Dimen?.Dispose();
                StockDetails?.Dispose();
                img?.Dispose();
                imgs?.Clear();
                PurchaseTaxDiff = false;
                PurchaseTax = PelbevanPref._govRules.DefaultTaxPercent;
                ItemLocations?.Clear();
                Description = string.Empty;
                production?.Dispose();
                full_booking = false;
                Status = string.Empty;
                DepartmentSingle?.Dispose();
                isVariant = false;
                HasUOM = false;
                HasBatch = false;
                isService = false;
                suppId = string.Empty;
                JobCardID = string.Empty;
                JobFormName = string.Empty;
                JobOptionName = string.Empty;
                LocationIdList.Clear();
                SaleLocation = "Inherit";
                CentralSyncId = string.Empty;
                AddToCentralSync = false;
                ShowChild = false;
                WarrantyGuarantee?.Dispose();
            }

            /// <summary>
            /// MemberwiseClone shares every reference member, so the ones below are replaced to cut
            /// that sharing. Dimen, StockDetails, moreDetials, Mfg, Variant, img and production are
            /// dereferenced without a null check and must be set. _WarrantyGuarantee, _EcomDetails
            /// and Batch may be null. List items are copied one level deep through ShallowCopy.
            /// itemVariantList is not replaced, so it stays shared with the source.
            /// </summary>
            public more_details DeepCopy(bool CopyVariants = true)
            {
                var copy = (more_details)MemberwiseClone();
                copy._WarrantyGuarantee = _WarrantyGuarantee?.DeepCopy();
                copy.Dimen = Dimen.ShallowCopy();
                copy._EcomDetails = _EcomDetails?.ShallowCopy();
                copy.StockDetails = StockDetails.ShallowCopy();
                copy.moreDetials = moreDetials.ShallowCopy();
                copy.Mfg = Mfg.ShallowCopy();
                // Deep copy SCat
                copy.SCat = [];
                // These lists are replaced before the loops below because the clone still holds
                // the source's lists. Adding to those while enumerating them would throw.
                copy.UoM = [];
                copy.BatchList = [];
                copy.ItemLocations = [];
                copy.LocationIdList = [];
                copy.Batch = Batch?.ShallowCopy();
                copy.Variant = Variant.ShallowCopy();
                copy.img = img.ShallowCopy();
                copy.CodeAdvList = [];
                copy.production = production.ShallowCopy();
                copy.sim_items = [];
                foreach (var cat in SCat)
                {
                    copy.AddSCat(cat.ShallowCopy());
                }
                foreach (var uom in UoM)
                {
                    copy.UoM.Add(uom.ShallowCopy());
                }
                foreach (var id in sim_items)
                {
                    copy.sim_items.Add(id);
                }
                foreach (var batch in BatchList)
                {
                    copy.BatchList.Add(batch.ShallowCopy());
                }
                foreach (var loc in ItemLocations)
                {
                    copy.ItemLocations.Add(loc.ShallowCopy());
                }
                foreach (var locid in LocationIdList)
                {
                    copy.LocationIdList.Add(locid);
                }
                // Deep copy CodeAdvList if needed (you pass true by default)
                if (CopyVariants)
                {
                    // When CopyVariants is false, the copy keeps an empty CodeAdvList and never
                    // the source's list.
                    foreach (var code in CodeAdvList)
                    {
                        copy.CodeAdvList.Add(code.ShallowCopy());
                    }
                }

                return copy;
            }
            #endregion
        
            /// <summary>
            /// Created on first read, so this is never null. The setter replaces the collection
            /// without raising PropertyChanged.
            /// </summary>
            public ObservableCollection<LocationModel> ItemLocations
            {
                get => _ItemLocationss ?? (_ItemLocationss = new ObservableCollection<LocationModel>());
                set => _ItemLocationss = value;
            }

            /// <summary>
            /// An empty list is left out of the JSON. After loading, the getter still supplies an
            /// empty collection.
            /// </summary>
            public bool ShouldSerializeItemLocations()
            {
                return ItemLocations.Any();
            }

            /// <summary>
            /// Blank ids are ignored. Other ids are added without a duplicate check, so the same id
            /// can appear more than once.
            /// </summary>
            public void AddItemLocation(string _loc)
            {
                if(string.IsNullOrWhiteSpace(_loc))return ;
                LocationIdList.Add(_loc);
                OnPropertyChanged(nameof(LocationIdList));
            }


            public ObservableCollection<string> LocationIdList{ get => _locationIdList ?? (_locationIdList = new ObservableCollection<string>()); set => _locationIdList = value; }

            public bool ShouldSerializeLocationIdList()
            {
                return LocationIdList.Any();
            }


            /// <summary>
            /// The DefaultValue must stay equal to the initial "Inherit", which Dispose also
            /// restores.
            /// </summary>
            [DefaultValue("Inherit")]
            public string SaleLocation
            {
                get => _saleLocation;
                set
                {
                    if (_saleLocation == value) return;
                    _saleLocation = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string LocationId
            {
                get => _locationId;
                set
                {
                    if (_locationId == value) return;
                    _locationId = value;
                    OnPropertyChanged();
                }
            }


            /// <summary>
            /// Runtime-only flag, never written to JSON.
            /// </summary>
            [JsonIgnore]
            public bool isChild
            {
                get => _isChild;
                set
                {
                    if (_isChild == value) return;
                    _isChild = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(false)]
            public bool isUOM
            {
                get => _isUOM;
                set
                {
                    if (_isUOM == value) return;
                    _isUOM = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(false)]
            public bool HasUOM
            {
                get => _hasUOM;
                set
                {
                    if (_hasUOM == value) return;
                    _hasUOM = value;
                    OnPropertyChanged();
                }
            }


            [JsonIgnore]
            public bool isVariant
            {
                get => _isvar;
                set
                {
                    if (_isvar == value) return;
                    _isvar = value;
                    OnPropertyChanged();
                }
            }

            [JsonIgnore]
            public bool isBatch
            {
                get => _isBatch;
                set
                {
                    if (_isBatch == value) return;
                    _isBatch = value;
                    OnPropertyChanged();
                }
            }

            [JsonIgnore]
            public bool isService
            {
                get => _isService;
                set
                {
                    if (_isService == value) return;
                    _isService = value;
                    OnPropertyChanged();
                }
            }


            [DefaultValue(0d)]
            public double SubTotal { get; set; }


            [DefaultValue("")]
            public string suppId
            {
                get => _suppId;
                set
                {
                    if (_suppId == value) return;
                    _suppId = value;
                    OnPropertyChanged();
                }
            }

            
            [JsonIgnore]
            public string prevSuppId
            {
                get => _prevSuppId;
                set
                {
                    if (_prevSuppId == value) return;
                    _prevSuppId = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string Description
            {
                get => _Desc;
                set
                {
                    if (_Desc == value) return;
                    _Desc = value;
                    OnPropertyChanged();
                }
            }

            public double ActualQty
            {
                get => _ActualQty;
                set
                {
                    if (_ActualQty == value) return;
                    _ActualQty = value;
                    OnPropertyChanged();
                }
            }

            public double UpdatedQty
            {
                get => _UpdatedQty;
                set
                {
                    if (_UpdatedQty == value) return;
                    _UpdatedQty = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(false)]
            public bool GrnStockIn { get; set; }


            [DefaultValue("")]
            public string Status
            {
                get => _status;
                set
                {
                    if (_status == value) return;
                    _status = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue("")]
            public string UomString { get => _uomString; set
                {
                    if(_uomString==value)return ;
                    _uomString = value;OnPropertyChanged();
                } }


            /// <summary>
            /// Created on first read. ShouldSerializeimg reads it, so serializing always leaves an
            /// instance behind.
            /// </summary>
            public ItemImg img
            {
                get => _img ?? (_img = new ItemImg());
                set
                {
                    if (_img == value) return;
                    _img = value;
                    OnPropertyChanged(nameof(img));
                }
            }

            /// <summary>
            /// Left out when it serializes to an empty object under the shared settings.
            /// </summary>
            public bool ShouldSerializeimg()
            {
                return JsonConvert.SerializeObject(img, ZendeRixHelper.JsonSettings) != "{}";
            }


            public ObservableCollection<ItemImg> imgs
            {
                get => _imgs ?? (_imgs = new ObservableCollection<ItemImg>());
                set => _imgs = value;
            }

            public bool ShouldSerializeimgs()
            {
                return imgs.Any();
            }


            public PProduction.productionMore production
            {
                get => _production ?? (_production = new PProduction.productionMore());
                set
                {
                    if (_production == value)
                        return;

                    _production = value;
                    OnPropertyChanged();
                }
            }

            public bool ShouldSerializeproduction()
            {
                return JsonConvert.SerializeObject(production,ZendeRixHelper.JsonSettings) != "{}";
            }


                        [JsonIgnore]
            public InvetoryModel.ItemVariant itemVariant
            {
                get => _itemvar ?? (_itemvar = new InvetoryModel.ItemVariant());
                set
                {
                    if (_itemvar == value) return;
                    _itemvar = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Computed from the current variant count. Nothing raises a change for it when
            /// Variants changes.
            /// </summary>
            [JsonIgnore]
            public double VariantsCount { get => itemVariant.Variants.Count; }

                        public CentralSyncVariantPayload? CentralVariants 
            {
                get=>_centralVariants;
                set
                {
                    if(_centralVariants==value)return;
                    _centralVariants = value;
                    OnPropertyChanged();
                }
            }

            public List<string>? CentralShared { get; set; }

            /// <summary>
            /// Only null is left out, so an empty list is still written. This keeps "not set"
            /// distinct from "set to nothing".
            /// </summary>
            public bool ShouldSerializeCentralShared() => CentralShared != null;

            [JsonIgnore]
            public List<ItemMoreVariant> VariantList
            {
                get => _variantList;
                set
                {
                    if (_variantList == value) return;
                    _variantList = value;
                    OnPropertyChanged();
                }
            }

            public ItemMoreVariant Variant
            {
                get => _variant ?? (_variant = new ItemMoreVariant());
                set
                {
                    if (_variant == value) return;
                    _variant = value; OnPropertyChanged();
                }
            }

            public bool ShouldSerializeVariant()
            {
                return JsonConvert.SerializeObject(Variant, ZendeRixHelper.JsonSettings) != "{}";
            }

            [DefaultValue(false)]
            public bool HasBatch { get; set; }

            [JsonIgnore]
            public SettingsModel.UISettings UI => SettingsModel._PelbevanSet.UI;


            [DefaultValue("")]
            public string GrnPurchaseRef { get; set; }=string.Empty;

            [DefaultValue("")]
            public string GrnBatchNo { get; set; }=string.Empty;


            [DefaultValue("")]
            public string CentralSyncId
            {
                get => _CentralSyncId;
                set {
                    if (_CentralSyncId == value) return;
                    _CentralSyncId = value;
                    OnPropertyChanged();
                    // Both sync flags are computed from CentralSyncId, so they are refreshed
                    // whenever it changes.
                    OnPropertyChanged(nameof(IsCentralSyncSuccess));
                    OnPropertyChanged(nameof(IsCentralSyncFailed));
                }
            }



            [JsonIgnore]
            public bool IsCentralSync => CentralSyncStatic._centralSync.IsEnabled;


            [DefaultValue(false)]
            public bool AddToCentralSync
            {
                get => _AddToCentralSync;
                set
                {
                    if (_AddToCentralSync == value) return;
                    _AddToCentralSync = value;
                    OnPropertyChanged();
                    // IsCentralSyncFailed also depends on this flag.
                    OnPropertyChanged(nameof(IsCentralSyncFailed));
                }
            }


            /// <summary>
            /// Success means a sync id was received. Failed means the item was marked for central
            /// sync and the id is still exactly "". For example, AddToCentralSync true with no id
            /// yet makes Failed true.
            /// </summary>
            public bool IsCentralSyncSuccess => !string.IsNullOrEmpty(CentralSyncId);

            /// <summary>
            /// Most parts below follow one pattern: the getter creates an empty instance on first
            /// read, so bindings never see null. A matching ShouldSerializeX method, which
            /// Newtonsoft.Json calls by name convention, keeps empty parts out of the saved JSON.
            /// Setters that raise no change notice will not refresh bound UI when the whole object
            /// is replaced.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the property name only when this is called from inside
            /// that property's setter. Calls made from methods must pass the name explicitly, as
            /// the SCat and CodeAdv helpers do.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));





            private EcomDetails _EcomDetails;

            /// <summary>
            /// The setter accepts null. The next read then builds a fresh empty EcomDetails, so
            /// this getter never returns null.
            /// </summary>
            public EcomDetails ecom
            {
                get => _EcomDetails ??= new EcomDetails();
                set
                {
                    if (_EcomDetails == value)
                        return;
                    _EcomDetails = value;
                }
            }


            /// <summary>
            /// This reads the backing field so that checking does not create an instance. Any read
            /// of ecom makes this true, even if nothing is filled in.
            /// </summary>
            public bool HasEcomDetails => _EcomDetails != null;


            /// <summary>
            /// Use this instead of ecom when an untouched item must not gain an empty EcomDetails
            /// as a side effect.
            /// </summary>
            public EcomDetails EcomOrNull => _EcomDetails;


            /// <summary>
            /// The instance is disposed before it is dropped. The next read of ecom creates a new
            /// one rather than returning the disposed object.
            /// </summary>
            public void ClearEcomDetails()
            {
                _EcomDetails?.Dispose();
                _EcomDetails = null;
            }


            /// <summary>
            /// The field is checked first so this test does not create an instance through the
            /// getter. Details with no values set serialize to "{}" and are left out.
            /// </summary>
            public bool ShouldSerializeecom()
            {
                // EcomDetails should NOT be null when we are intending to save
                return _EcomDetails != null && JsonConvert.SerializeObject(_EcomDetails, ZendeRixHelper.JsonSettings) != "{}";
            }



            private ObservableCollection<ItemOrderTypeAmount> _orderTypeAmounts;

            public ObservableCollection<ItemOrderTypeAmount> OrderTypeAmounts
            {
                get => _orderTypeAmounts ??= new ObservableCollection<ItemOrderTypeAmount>();
                set
                {
                    if (_orderTypeAmounts == value)
                        return;
                    // Null is replaced with an empty collection, so bindings and the getter always
                    // see a list.
                    _orderTypeAmounts = value ?? new ObservableCollection<ItemOrderTypeAmount>();
                    OnPropertyChanged(nameof(OrderTypeAmounts));
                }
            }


            /// <summary>
            /// The list is written only if at least one entry has a non-zero Amount. A list with
            /// only zero amounts is dropped entirely, not saved as zeros.
            /// </summary>
            public bool ShouldSerializeOrderTypeAmounts()
            {
                return _orderTypeAmounts != null && _orderTypeAmounts.Count > 0
                    && _orderTypeAmounts.Any(x => x.Amount != 0);
            }


            private StockdetailsMd _StockDetails;

            public StockdetailsMd StockDetails
            {
                get => _StockDetails ??= new StockdetailsMd();
                set
                {
                    if (_StockDetails == value)
                        return;
                    _StockDetails = value;
                }
            }


            /// <summary>
            /// This reads through the getter, so the check itself creates an empty StockdetailsMd
            /// if none existed. The part is written only when it serializes under
            /// ZendeRixHelper.JsonSettings to something other than "{}". Mfg, moreDetials, Sub,
            /// Rent, SelectedMultiPrice, Dimen, img, production, itemVariant and Variant use the
            /// same rule.
            /// </summary>
            public bool ShouldSerializeStockDetails()
            {
                return JsonConvert.SerializeObject(StockDetails, ZendeRixHelper.JsonSettings) != "{}";
            }


            private MFG _Mfg;

            public MFG Mfg
            {
                get => _Mfg ??= new MFG();
                set
                {
                    if (_Mfg == value)
                        return;
                    _Mfg = value;
                }
            }


            public bool ShouldSerializeMfg()
            {
                return JsonConvert.SerializeObject(Mfg, ZendeRixHelper.JsonSettings) != "{}";
            }


            private More _moreDetials;

            public More moreDetials
            {
                get => _moreDetials ??= new More();
                set
                {
                    if (_moreDetials == value)
                        return;
                    _moreDetials = value;
                }
            }


            public bool ShouldSerializemoreDetials()
            {
                return JsonConvert.SerializeObject(moreDetials, ZendeRixHelper.JsonSettings) != "{}";
            }


            private SubScriptionModel _Sub;

            public SubScriptionModel Sub
            {
                get => _Sub ??= new SubScriptionModel();
                set
                {
                    if (_Sub == value)
                        return;
                    _Sub = value;
                    this.OnPropertyChanged("Sub");
                }
            }


            public bool ShouldSerializeSub()
            {
                return JsonConvert.SerializeObject(Sub, ZendeRixHelper.JsonSettings) != "{}";
            }


            private RentalModel _Rent;

            public RentalModel Rent
            {
                get => _Rent ??= new RentalModel();
                set
                {
                    if (_Rent == value)
                        return;
                    _Rent = value;
                    this.OnPropertyChanged("Rent");
                }
            }


            public bool ShouldSerializeRent()
            {
                return JsonConvert.SerializeObject(Rent, ZendeRixHelper.JsonSettings) != "{}";
            }


            private WarrantyGuaranteeModel _WarrantyGuarantee;

            public WarrantyGuaranteeModel WarrantyGuarantee
            {
                get => _WarrantyGuarantee ??= new WarrantyGuaranteeModel();
                set
                {
                    if (_WarrantyGuarantee == value)
                        return;
                    _WarrantyGuarantee = value;
                    this.OnPropertyChanged("WarrantyGuarantee");
                }
            }


            public bool ShouldSerializeWarrantyGuarantee()
            {
                // The emptiness rule for this part is decided by WarrantyGuaranteeModel itself.
                // The field is checked first so no instance is created just to answer.
                return _WarrantyGuarantee != null && _WarrantyGuarantee.ShouldSerialize();
            }


            /// <summary>
            /// Unlike the other lists, this one is not created on read and can be null. Callers
            /// must check before iterating.
            /// </summary>
            public List<int> sim_items
            {
                get => _sim_items;
                set
                {
                    if (_sim_items == value)
                        return;
                    _sim_items = value;
                    this.OnPropertyChanged("sim_items");
                }
            }


            /// <summary>
            /// A null list and an empty list are both left out of the JSON.
            /// </summary>
            public bool ShouldSerializesim_items()
            {
                return this.sim_items != null && this.sim_items.Any();
            }


            private ObservableCollection<MultiPrice> _multiPrice;

            /// <summary>
            /// The setter raises no change notice and accepts null. A later read replaces null with
            /// a new empty collection, not with the one bound earlier. prdmore, PreProList, SCat,
            /// BatchList, CodeAdvList, UoM, ItemLocations, imgs and LocationIdList behave the same
            /// way.
            /// </summary>
            public ObservableCollection<MultiPrice> multiPrice
            {
                get
                {
                    return _multiPrice ??= new ObservableCollection<MultiPrice>();
                }
                set
                {
                    _multiPrice = value;
                }
            }


            public bool ShouldSerializemultiPrice()
            {
                return multiPrice.Any();
            }


            private MultiPrice _selectedMultiPrice;

            public MultiPrice SelectedMultiPrice
            {
                get => _selectedMultiPrice ??= new MultiPrice();
                set
                {
                    if (_selectedMultiPrice == value)
                        return;
                    _selectedMultiPrice = value;
                    this.OnPropertyChanged("SelectedMultiPrice");
                }
            }


            public bool ShouldSerializeSelectedMultiPrice()
            {
                return JsonConvert.SerializeObject(SelectedMultiPrice, ZendeRixHelper.JsonSettings) != "{}";
            }


            private ItemCubicFeet _Dimen;

            public ItemCubicFeet Dimen
            {
                get => _Dimen ??= new ItemCubicFeet();
                set
                {
                    if (_Dimen == value)
                        return;
                    _Dimen = value;
                    this.OnPropertyChanged("Dimen");
                }
            }


            public bool ShouldSerializeDimen()
            {
                return JsonConvert.SerializeObject(Dimen, ZendeRixHelper.JsonSettings) != "{}";
            }


            private ObservableCollection<PProduction.ProductionModel> _prdmore;

            public ObservableCollection<PProduction.ProductionModel> prdmore
            {
                get
                {
                    return _prdmore ??= new ObservableCollection<PProduction.ProductionModel>();
                }
                set
                {
                    _prdmore = value;
                }
            }


            public bool ShouldSerializeprdmore()
            {
                return prdmore.Any();
            }


            private ObservableCollection<PreProductionModel> _PreProList;

            public ObservableCollection<PreProductionModel> PreProList
            {
                get
                {
                    return _PreProList ??= new ObservableCollection<PreProductionModel>();
                }
                set
                {
                    _PreProList = value;
                }
            }

            public bool ShouldSerializePreProList()
            {
                return PreProList.Any();
            }

            private PreProductionModel _prepdctn;

            [JsonIgnore]
            public PreProductionModel prepdctn
            {
                get
                {
                    return _prepdctn ??= new PreProductionModel();
                }
                set
                {
                    if (_prepdctn == value)
                        return;
                    _prepdctn = value;
                    this.OnPropertyChanged("prepdctn");
                }
            }


            private ObservableCollection<ServiceCategory> _SCat;

            public ObservableCollection<ServiceCategory> SCat
            {
                get
                {
                    return _SCat ??= new ObservableCollection<ServiceCategory>();
                }
                set
                {
                    _SCat = value;
                }
            }


            /// <summary>
            /// A new list is built on every read, so the UI sees changes only when Addons is
            /// raised. Change SCat through AddSCat, RemoveSCat, ClearSCat or SetPackingPrice, not
            /// directly, or the add-on view goes stale. Packing entries are never included here.
            /// </summary>
            [JsonIgnore]
            public IList<ServiceCategory> Addons => SCat.Where(x => !IsPackingCategory(x)).ToList();


            public bool ShouldSerializeSCat()
            {
                return SCat.Any();
            }


            /// <summary>
            /// The type match ignores case, so "Packing" and "PACKING" both count. A null type is
            /// not a packing entry. A null entry in SCat would throw here.
            /// </summary>
            private static bool IsPackingCategory(ServiceCategory entry)
            {
                return string.Equals(entry.type, "packing", StringComparison.OrdinalIgnoreCase);
            }


            /// <summary>
            /// If several packing entries exist, the last one wins. With no packing entry the
            /// result is 0.
            /// </summary>
            public double GetPackingPrice(double salesTaxPercent, double cessPercent = 0)
            {
                var packingCost = SCat.LastOrDefault(IsPackingCategory);
                if (packingCost == null)
                    return 0;

                // The entry's own TotalTax takes priority. Otherwise the item rates are added
                // together. Example: TotalTax 0, salesTaxPercent 18, cessPercent 2 gives 20.
                var taxPercent = packingCost.TotalTax > 0 ? packingCost.TotalTax : salesTaxPercent + cessPercent;
                // A non-zero net price is passed through ZendeRixHelper.TaxCalc. Otherwise the
                // stored Price is returned as is, and that is the tax-inclusive figure
                // SetPackingPrice stores.
                if (packingCost.PriceWithoutTax != 0)
                    return ZendeRixHelper.TaxCalc(packingCost.PriceWithoutTax, taxPercent, true);

                return packingCost.Price;
            }


            /// <summary>
            /// This replaces every packing entry with at most one new one. Passing 0 removes
            /// packing and adds nothing.
            /// </summary>
            public void SetPackingPrice(double priceInclTax, double vat, double cess = 0)
            {
                // The loop walks backwards so RemoveAt does not shift entries that have not yet
                // been checked.
                for (var i = SCat.Count - 1; i >= 0; i--)
                {
                    if (IsPackingCategory(SCat[i]))
                        SCat.RemoveAt(i);
                }

                // Addons is raised on both paths because SCat has changed in either case.
                if (priceInclTax == 0)
                {
                    OnPropertyChanged(nameof(Addons));
                    return;
                }

                // Only the tax-inclusive price is stored, so GetPackingPrice reads this entry back
                // through Price unless PriceWithoutTax is set elsewhere.
                SCat.Add(new ServiceCategory
                {
                    Desc = "Packing",
                    type = "packing",
                    active = true,
                    Cess = cess,
                    Vat = vat,
                    Price = priceInclTax
                });
                OnPropertyChanged(nameof(Addons));
            }


            /// <summary>
            /// An entry is ignored only when Desc is exactly "" and Price is 0. A null Desc with
            /// zero price is still added.
            /// </summary>
            public void AddSCat(ServiceCategory _SCat)
            {
                if (_SCat.Desc == "" && _SCat.Price == 0)
                {
                    return;
                }
                // Duplicates are detected by exact, case-sensitive Desc. A second entry with the
                // same description is dropped silently, even if its price differs.
                if (SCat.Where(x => x.Desc == _SCat.Desc).Count() > 0)
                {
                    return;
                }
                SCat.Add(_SCat);
                OnPropertyChanged(nameof(Addons));
            }


            public void RemoveSCat(ServiceCategory _SCat)
            {
                SCat.Remove(_SCat);
                OnPropertyChanged(nameof(Addons));
            }

            public void ClearSCat()
            {
                SCat.Clear();
                OnPropertyChanged(nameof(Addons));
            }


            private BatchDetails _batch;

            [JsonIgnore]
            public BatchDetails Batch
            {
                get => _batch ??= new BatchDetails();
                set
                {
                    _batch = value;
                }
            }


            private ObservableCollection<BatchDetails> _batchList;

            [JsonIgnore]
            public ObservableCollection<BatchDetails> BatchList
            {
                get
                {
                    return _batchList ??= new ObservableCollection<BatchDetails>();
                }
                set
                {
                    _batchList = value;
                }
            }


            public bool ShouldSerializeBatchList()
            {
                return BatchList != null && BatchList.Any();
            }


            /// <summary>
            /// The list keeps what ShallowCopy returns, not the passed instance. Later edits to the
            /// passed object, such as the Batch form object, do not reach the stored entry.
            /// </summary>
            public void AddBatchList(BatchDetails BatchSingle)
            {
                if (BatchList == null)
                {
                    BatchList = new ObservableCollection<BatchDetails>();
                }
                BatchList.Add(BatchSingle.ShallowCopy());
                // The name is passed explicitly because CallerMemberName would give
                // "AddBatchList".
                OnPropertyChanged("BatchList");
            }


            private ObservableCollection<CodeAdv> _CodeAdvList;

            public ObservableCollection<CodeAdv> CodeAdvList
            {
                get
                {
                    return _CodeAdvList ??= new ObservableCollection<CodeAdv>();
                }
                set
                {
                    _CodeAdvList = value;
                }
            }


            public bool ShouldSerializeCodeAdvList()
            {
                return CodeAdvList.Any();
            }


            public void AddCodeAdvList(CodeAdv codeAdv)
            {
                CodeAdvList.Add(codeAdv);
                RefreshUICodeAdvList();
            }


            public void ClearCodeAdvList()
            {
                CodeAdvList.Clear();
                RefreshUICodeAdvList();
            }


            /// <summary>
            /// HasChild is computed from CodeAdvList and has no setter. It must be raised after
            /// every change to the list. Adding or clearing CodeAdvList directly skips this and
            /// leaves HasChild stale in the UI.
            /// </summary>
            public void RefreshUICodeAdvList()
            {
                OnPropertyChanged(nameof(HasChild));
            }


            /// <summary>
            /// Return true if the CodeAdvList is not empty.
            /// </summary>
            [JsonIgnore]
            public bool HasChild => CodeAdvList.Any();


            private bool _isChild;

            private bool _showChild;

            private DepartmentModelSingle _departmentSinge;

            [JsonIgnore]
            public DepartmentModelSingle DepartmentSingle
            {
                get => _departmentSinge ??= new DepartmentModelSingle();
                set
                {
                    if (_departmentSinge == value)
                        return;
                    _departmentSinge = value;
                    this.OnPropertyChanged("DepartmentSingle");
                }
            }


            private MainDepartmentModel _mainDepartment;

            [JsonIgnore]
            public MainDepartmentModel MainDepartment
            {
                get => _mainDepartment ??= new MainDepartmentModel();
                set
                {
                    if (_mainDepartment == value)
                        return;
                    _mainDepartment = value;
                    this.OnPropertyChanged("MainDepartment");
                }
            }


            private ObservableCollection<UoMValue> _UoM;

            public ObservableCollection<UoMValue> UoM
            {
                get
                {
                    return _UoM ??= new ObservableCollection<UoMValue>();
                }
                set
                {
                    _UoM = value;
                }
            }


            /// <summary>
            /// The whole UoM list is left out while any row is still in edit. One unsaved draft
            /// therefore drops already saved conversions from the JSON, until SaveUoM clears IsEdit
            /// on that row.
            /// </summary>
            public bool ShouldSerializeUoM()
            {
                if (UoM.Any())
                {
                    return UoM.All(uom => !uom.IsEdit);
                }
                else
                {
                    return false;
                }
            }


            /// <summary>
            /// This adds a draft row with a 1:1 conversion. It stays IsEdit, and so blocks UoM
            /// serialization, until SaveUoM accepts it.
            /// </summary>
            public void AddTempUoM(string FromUQC, string ToUQC)
            {
                UoM.Add(new UoMValue
                {
                    FromUQC = FromUQC,
                    ToUQC = ToUQC,
                    Convert = 1,
                    IsEdit = true
                });
            }


            /// <summary>
            /// This is the same draft as above, but it also carries the tax and cess rates for the
            /// converted unit.
            /// </summary>
            public void AddTempUoM(string FromUQC, string ToUQC, double tax, double cess)
            {
                UoM.Add(new UoMValue
                {
                    FromUQC = FromUQC,
                    ToUQC = ToUQC,
                    Convert = 1,
                    VAT = tax,
                    Cess = cess,
                    IsEdit = true
                });
            }


            [DefaultValue(false)]
            public bool OnlineImage
            {
                get
                {
                    return _onlineImage;
                }
                set
                {
                    _onlineImage = value;
                    OnPropertyChanged(nameof(OnlineImage));
                }
            }


            /// <summary>
            /// Checks run in order and stop at the first failure: conversion must be above 0, both
            /// units must be set, and they must differ (exact, case-sensitive). On any failure a
            /// message is shown and the row keeps IsEdit true.
            /// </summary>
            public async Task SaveUoM(UoMValue _uom)
            {
                if (_uom.Convert <= 0)
                {
                    MessageBox2.GetService().Show("Converter cannot be zero or less", "Convert value");
                    return;
                }
                if (String.IsNullOrEmpty(_uom.FromUQC))
                {
                    MessageBox2.GetService().Show("Unit of 'Convert from' cannot be empty", "Convert From");
                    return;
                }
                if (String.IsNullOrEmpty(_uom.ToUQC))
                {
                    MessageBox2.GetService().Show("Unit of 'Convert to' cannot be empty", "Convert To");
                    return;
                }
                // Example: FromUQC "BOX" and ToUQC "box" pass this check because the comparison is
                // exact.
                if (_uom.ToUQC == _uom.FromUQC)
                {
                    MessageBox2.GetService().Show("Unit of 'Convert to' and Unit of 'Convert from' cannot be same", "Same units");
                    return;
                }
                if (UoM.Where(x => x.FromUQC == _uom.FromUQC && x.ToUQC == _uom.ToUQC && !x.IsEdit).Count() > 0)
                {
                    // Answering No leaves the row unsaved. Answering Yes only marks it saved and
                    // does not remove the existing row.
                    if (MessageBoxResult.No == await MessageBox2.GetService().ShowMD("This combination of UoM already exists. Do you want to replace it?", "UoM", MessageBoxButton.YesNo))
                    {
                        return;
                    }
                }
                // HasUOM is set before IsEdit is cleared, and only on success. A failed save never
                // sets it, and nothing here sets it back to false.
                HasUOM = true;
                _uom.IsEdit = false;
            }


            private bool _onlineImage;

            private bool _isCheckingVariant;

            [DefaultValue(false)]
            public bool IsCheckingVariant
            {
                get
                {
                    return _isCheckingVariant;
                }
                set
                {
                    if (_isCheckingVariant != value)
                    {
                        _isCheckingVariant = value;
                        this.OnPropertyChanged(nameof(IsCheckingVariant));
                    }
                }
            }


            [DefaultValue(false)]
            public bool PurchaseTaxDiff { get; set; }



            [DefaultValue(0.0)]
            public double PurchaseTax
            {
                get
                {
                    return _purchaseTax;
                }
                set
                {
                    if (_purchaseTax == value)
                        return;
                    _purchaseTax = value;
                    this.OnPropertyChanged(nameof(PurchaseTax));
                }
            }



            [JsonIgnore]
            public string val
            {
                get => _val;
                set
                {
                    if (_val == value)
                        return;
                    _val = value;
                    this.OnPropertyChanged(nameof(val));
                }
            }


            private bool _fullBook;

            [DefaultValue(false)]
            public bool full_booking
            {
                get
                {
                    return _fullBook;
                }
                set
                {
                    if (_fullBook == value)
                        return;
                    _fullBook = value;
                    this.OnPropertyChanged(nameof(full_booking));
                }
            }


            [DefaultValue("")]
            public string BillerId
            {
                get
                {
                    return _BillerId;
                }
                set
                {
                    if (_BillerId == value)
                        return;
                    _BillerId = value;
                    this.OnPropertyChanged(nameof(BillerId));
                }
            }

            private ObservableCollection<LocationModel> _ItemLocationss;



            private ObservableCollection<string> _locationIdList;


            private bool _isUOM;


            private bool _hasUOM;


            private bool _isvar;


            private bool _isBatch;


            private bool _isService;


            private double _ActualQty;


            private double _UpdatedQty;


            private ItemImg _img;


            private ObservableCollection<ItemImg> _imgs;



            private PProduction.productionMore _production;


            private InvetoryModel.ItemVariant _itemvar;


            public bool ShouldSerializeitemVariant()
            {
                return JsonConvert.SerializeObject(itemVariant, ZendeRixHelper.JsonSettings) != "{}";
            }


            private ItemMoreVariant _variant;

            private bool _AddToCentralSync;


            private double _lastPurchaseCost;

            [DefaultValue(0d)]
            public double LastPurchaseCost
            {
                get => _lastPurchaseCost;
                set { if (_lastPurchaseCost == value) return; _lastPurchaseCost = value; OnPropertyChanged(nameof(LastPurchaseCost)); }
            }

            /// <summary>
            /// A zero cost is left out, so on load it stays at the field's default of 0.
            /// </summary>
            public bool ShouldSerializeLastPurchaseCost() => _lastPurchaseCost != 0;

            private CentralSyncVariantPayload _centralVariants;

            // The selling, barcode, web and print details the item master's SaveItems keeps in the
            // item's moredetails. Empty values are left out of the stored JSON.
            /// <summary>The system code of the item, matched by the stock-audit scan; empty unless stored.</summary>
            public string? SystemCode { get; set; }

            public bool ShouldSerializeSystemCode() => !string.IsNullOrEmpty(SystemCode);

            /// <summary>Wholesale selling price.</summary>
            public double WholeSellingPrice { get; set; }

            public bool ShouldSerializeWholeSellingPrice() => WholeSellingPrice != 0;

            /// <summary>Sales rate (the rate quoted for sales).</summary>
            public double SalesRate { get; set; }

            public bool ShouldSerializeSalesRate() => SalesRate != 0;

            /// <summary>What the item's barcode label prints.</summary>
            public BarCodeDetailsMd BarCodeDetails { get; set; } = new();

            public bool ShouldSerializeBarCodeDetails() => BarCodeDetails != null && BarCodeDetails.PrintPrice != 0;

            /// <summary>Free-form product details (name/value pairs).</summary>
            public JObject ProductDetails { get; set; } = new();

            public bool ShouldSerializeProductDetails() => ProductDetails != null && ProductDetails.HasValues;

            /// <summary>The item's web page details.</summary>
            public WebDetailsMd WebDetails { get; set; } = new();

            public bool ShouldSerializeWebDetails() => WebDetails != null && (!string.IsNullOrEmpty(WebDetails.MetaRobots) || !string.IsNullOrEmpty(WebDetails.MetaDescription));

            /// <summary>The print templates of the item with the copies each prints.</summary>
            public List<PrintingTemplateCopies> ListOfPrintingTemplates { get; set; } = new();

            public bool ShouldSerializeListOfPrintingTemplates() => ListOfPrintingTemplates != null && ListOfPrintingTemplates.Count > 0;

            /// <summary>The composite (pack) units the item is also sold in.</summary>
            public List<ComposteUnit> composte { get; set; } = new();

            public bool ShouldSerializecomposte() => composte != null && composte.Count > 0;
}
        #endregion
    

        /// <summary>
        /// Warranty / guarantee terms for an item, with end-date resolution and a one-line summary.
        /// </summary>
        public class WarrantyGuaranteeModel : INotifyPropertyChanged, IDisposable
        {
            private bool _enabled;
            private int _warrantyDuration;
            private int _guaranteeDuration;
            private DateTime? _warrantyExpiry;
            private DateTime? _guaranteeExpiry;
            private bool _includeWarranty = true;
            private bool _includeGuarantee = true;
            private string _warrantyPeriod = "M";
            private string _guaranteePeriod = "M";
            private string _provider = string.Empty;
            private string _contact = string.Empty;
            private string _terms = string.Empty;
            private string _coverageNotes = string.Empty;
            private string _reportRemark = string.Empty;

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            /// <summary>
            /// HasData and Summary derive from every field, so each setter raises both as well as
            /// its own name.
            /// </summary>
            private void NotifySummary() { OnPropertyChanged(nameof(HasData)); OnPropertyChanged(nameof(Summary)); }

            [DefaultValue(false)] public bool Enabled { get => _enabled; set { if (_enabled != value) { _enabled = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(true)] public bool IncludeWarranty { get => _includeWarranty; set { if (_includeWarranty != value) { _includeWarranty = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(true)] public bool IncludeGuarantee { get => _includeGuarantee; set { if (_includeGuarantee != value) { _includeGuarantee = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(0)] public int WarrantyDuration { get => _warrantyDuration; set { if (_warrantyDuration != value) { _warrantyDuration = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("M")] public string WarrantyPeriod { get => _warrantyPeriod; set { if (_warrantyPeriod != value) { _warrantyPeriod = value ?? "M"; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(0)] public int GuaranteeDuration { get => _guaranteeDuration; set { if (_guaranteeDuration != value) { _guaranteeDuration = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("M")] public string GuaranteePeriod { get => _guaranteePeriod; set { if (_guaranteePeriod != value) { _guaranteePeriod = value ?? "M"; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(null)] public DateTime? WarrantyExpiry { get => _warrantyExpiry; set { if (_warrantyExpiry != value) { _warrantyExpiry = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue(null)] public DateTime? GuaranteeExpiry { get => _guaranteeExpiry; set { if (_guaranteeExpiry != value) { _guaranteeExpiry = value; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string Provider { get => _provider; set { if (_provider != value) { _provider = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string Contact { get => _contact; set { if (_contact != value) { _contact = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string Terms { get => _terms; set { if (_terms != value) { _terms = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string CoverageNotes { get => _coverageNotes; set { if (_coverageNotes != value) { _coverageNotes = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            [DefaultValue("")] public string ReportRemark { get => _reportRemark; set { if (_reportRemark != value) { _reportRemark = value ?? string.Empty; NotifySummary(); OnPropertyChanged(); } } }
            public bool ShouldSerializeReportRemark() => !string.IsNullOrWhiteSpace(_reportRemark);

            [JsonIgnore] public bool HasData => Enabled && HasMeaningfulContent();
            [JsonIgnore] public string Summary => BuildSummary();

            public bool ShouldSerialize() => Enabled && HasMeaningfulContent();
            /// <summary>
            /// Unlike HasData and ShouldSerialize, this ignores Enabled. A disabled model with
            /// content is still valid for save.
            /// </summary>
            public bool IsValidForSave() => HasMeaningfulContent();

            public DateTime? ResolveWarrantyEndDate(DateTime anchor)
            {
                if (!Enabled || !IncludeWarranty) return null;
                // A positive duration takes precedence over a fixed expiry date. Both results drop
                // the time of day.
                if (WarrantyDuration > 0) return AddPeriod(anchor.Date, WarrantyDuration, WarrantyPeriod);
                return WarrantyExpiry?.Date;
            }
            public DateTime? ResolveGuaranteeEndDate(DateTime anchor)
            {
                if (!Enabled || !IncludeGuarantee) return null;
                if (GuaranteeDuration > 0) return AddPeriod(anchor.Date, GuaranteeDuration, GuaranteePeriod);
                return GuaranteeExpiry?.Date;
            }
            /// <summary>
            /// Example: anchor 31-Jan-2024, duration 1, "M" gives 29-Feb-2024, because AddMonths
            /// clamps to the month's last day. "W" adds duration × 7 days.
            /// </summary>
            private static DateTime AddPeriod(DateTime anchor, int duration, string periodCode)
            {
                switch (periodCode)
                {
                    case "D": return anchor.AddDays(duration);
                    case "W": return anchor.AddDays(duration * 7);
                    case "M": return anchor.AddMonths(duration);
                    case "Y": return anchor.AddYears(duration);
                    // Unknown or null codes are treated as months, matching the "months" label in
                    // FormatPeriod.
                    default: return anchor.AddMonths(duration);
                }
            }
            private bool HasMeaningfulContent()
            {
                // A duration or expiry counts only while its Include flag is on. Provider,
                // Contact, Terms and CoverageNotes count regardless.
                if (IncludeWarranty && (WarrantyDuration > 0 || WarrantyExpiry.HasValue)) return true;
                if (IncludeGuarantee && (GuaranteeDuration > 0 || GuaranteeExpiry.HasValue)) return true;
                return !string.IsNullOrWhiteSpace(Terms) || !string.IsNullOrWhiteSpace(Provider) || !string.IsNullOrWhiteSpace(Contact) || !string.IsNullOrWhiteSpace(CoverageNotes);
            }
            private static string FormatPeriod(int duration, string periodCode)
            {
                // A zero or negative duration yields an empty string.
                if (duration <= 0) return string.Empty;
                string unit;
                switch (periodCode)
                {
                    case "D": unit = duration == 1 ? "day" : "days"; break;
                    case "W": unit = duration == 1 ? "week" : "weeks"; break;
                    case "M": unit = duration == 1 ? "month" : "months"; break;
                    case "Y": unit = duration == 1 ? "year" : "years"; break;
                    // Unknown codes always use the plural label, even for a duration of 1.
                    default: unit = "months"; break;
                }
                return $"{duration} {unit}";
            }
            private string BuildSummary()
            {
                if (!Enabled || !HasMeaningfulContent()) return string.Empty;
                List<string> parts = new List<string>();
                if (IncludeWarranty)
                {
                    // Uses the same precedence as ResolveWarrantyEndDate: duration first, then the
                    // expiry date.
                    if (WarrantyDuration > 0) parts.Add("Warranty: " + FormatPeriod(WarrantyDuration, WarrantyPeriod));
                    else if (WarrantyExpiry.HasValue) parts.Add("Warranty until " + WarrantyExpiry.Value.ToString("dd-MMM-yyyy"));
                }
                if (IncludeGuarantee)
                {
                    if (GuaranteeDuration > 0) parts.Add("Guarantee: " + FormatPeriod(GuaranteeDuration, GuaranteePeriod));
                    else if (GuaranteeExpiry.HasValue) parts.Add("Guarantee until " + GuaranteeExpiry.Value.ToString("dd-MMM-yyyy"));
                }
                // Contact and CoverageNotes make the model non-empty but are not shown in the
                // summary.
                if (!string.IsNullOrWhiteSpace(Provider)) parts.Add("Provider: " + Provider.Trim());
                if (!string.IsNullOrWhiteSpace(Terms))
                {
                    string terms = Terms.Trim();
                    // Trimmed Terms longer than 80 characters are cut to 80 and an ellipsis is
                    // added.
                    if (terms.Length > 80) terms = terms.Substring(0, 80) + "…";
                    parts.Add(terms);
                }
                return string.Join(" · ", parts);
            }
            /// <summary>
            /// Fields are value types and strings, so the copy shares no mutable state. The
            /// PropertyChanged subscriber list is copied too, so existing listeners also receive
            /// events from the copy.
            /// </summary>
            public WarrantyGuaranteeModel DeepCopy() { return (WarrantyGuaranteeModel)this.MemberwiseClone(); }
            /// <summary>
            /// Assigns through the setters, so only values that differ raise notifications, and
            /// null strings from other are coerced to their defaults.
            /// </summary>
            public void CopyFrom(WarrantyGuaranteeModel other)
            {
                Enabled = other.Enabled; IncludeWarranty = other.IncludeWarranty; IncludeGuarantee = other.IncludeGuarantee;
                WarrantyDuration = other.WarrantyDuration; WarrantyPeriod = other.WarrantyPeriod;
                GuaranteeDuration = other.GuaranteeDuration; GuaranteePeriod = other.GuaranteePeriod;
                WarrantyExpiry = other.WarrantyExpiry; GuaranteeExpiry = other.GuaranteeExpiry;
                Provider = other.Provider; Contact = other.Contact; Terms = other.Terms; CoverageNotes = other.CoverageNotes; ReportRemark = other.ReportRemark;
            }
            public void Dispose()
            {
                // Resets through the setters rather than detaching handlers, so existing listeners
                // are notified of every value that changes.
                Enabled = false; IncludeWarranty = true; IncludeGuarantee = true;
                WarrantyDuration = 0; WarrantyPeriod = "M";
                GuaranteeDuration = 0; GuaranteePeriod = "M";
                WarrantyExpiry = null; GuaranteeExpiry = null;
                Provider = string.Empty; Contact = string.Empty; Terms = string.Empty; CoverageNotes = string.Empty; ReportRemark = string.Empty;
            }
        }


        /// <summary>
        /// Subscription model with booking slots.
        /// </summary>
        public partial class SubScriptionModel : INotifyPropertyChanged, IDisposable
        {
            private int _val;

            private ObservableCollection<BookingSlot> _slots;

            private ObservableCollection<string> _det;

            [System.ComponentModel.DefaultValue(0)]
            public int Val { get => _val; set { if (_val != value) { _val = value; OnPropertyChanged(); } } }

        
            /// <summary>
            /// The DefaultValue matches the field initializer. Keep them equal so that an unset
            /// value is treated as the default.
            /// </summary>
            [DefaultValue("")]
            public string Period
            {
                get => _period;
                set { if (_period != value) { _period = value; OnPropertyChanged(nameof(Period)); } }
            }


            [DefaultValue("")]
            public string Type
            {
                get => _type;
                set { if (_type != value) { _type = value; OnPropertyChanged(nameof(Type)); } }
            }


            private string _period = string.Empty;

            private string _type = string.Empty;

            private List<BookingItem> _items = new List<BookingItem>();

            public List<BookingItem> Items
            {
                get => _items;
                set
                {
                    if (_items != value)
                    {
                        _items = value;
                        OnPropertyChanged(nameof(Items));
                    }
                }
            }


            /// <summary>
            /// Items has no lazy creation and may be null, so null and empty are both left out.
            /// </summary>
            public bool ShouldSerializeItems() => Items is not null && Items.Any();


            /// <summary>
            /// Assigning null is allowed, and the next read creates a new empty collection. The
            /// setter raises no change notification.
            /// </summary>
            public ObservableCollection<BookingSlot> Slots
            {
                get => _slots ?? (_slots = new ObservableCollection<BookingSlot>());
                set => _slots = value;
            }

            public bool ShouldSerializeSlots() => Slots is not null && Slots.Any();


            /// <summary>
            /// Assigning null is allowed, and the next read creates a new empty collection. The
            /// setter raises no change notification.
            /// </summary>
            public ObservableCollection<string> Det
            {
                get => _det ?? (_det = new ObservableCollection<string>());
                set => _det = value;
            }

            public bool ShouldSerializeDet() => Det is not null && Det.Any();


            private BookingSlot _slote = new BookingSlot();

            /// <summary>
            /// This is a working slot for editing only. It is never saved, and it is recreated on
            /// read if it was set to null.
            /// </summary>
            [JsonIgnore]
            public BookingSlot Slote { get => _slote ?? (_slote = new BookingSlot()); set { if (_slote == value) return; _slote = value; OnPropertyChanged(nameof(Slote)); } }


            public event PropertyChangedEventHandler PropertyChanged;


            protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }


            /// <summary>
            /// Only Det is cleared. Items, Slots and Slote keep their contents.
            /// </summary>
            public void Dispose()
            {
                Det?.Clear();
            }
}

	public class DepartmentModelSingle : INotifyPropertyChanged, IDisposable
	{
		public string id { get; set; } = string.Empty;
		public string oldCategoryName { get; set; } = string.Empty;
		private string _category = string.Empty;
		private double _discount = 0;
		private string _printer = string.Empty;
		private string _printerId = string.Empty;
		private string _aliasCat = string.Empty;
		private CategoryMoreDetails _catMoredetails;
		/// <summary>
		/// Taken from the shop settings when the object is created; Dispose recomputes it the same
		/// way.
		/// </summary>
		private bool _OnlineIdGrid = (_PelbevanSet.ecom.woocom.Woo || _PelbevanSet.ecom.ecwid.Ecwid);
		private bool _isEdit;
		private bool isSaving;

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		public string Category
		{
			get => _category;
			set
			{
				if (_category == value)
					return;

				_category = value;
				OnPropertyChanged();
			}
		}
		public double Discount
		{
			get => _discount;
			set
			{
				if (_discount == value)
					return;

				_discount = value;
				OnPropertyChanged();
			}
		}
		public string Printer
		{
			get => _printer;
			set
			{
				if (_printer == value)
					return;

				_printer = value;
				OnPropertyChanged();
			}
		}
		public string PrinterId
		{
			get => _printerId;
			set
			{
				if (_printerId == value)
					return;

				_printerId = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(PrinterIdNames));
			}
		}

		[JsonIgnore]
		public string PrinterIdNames => ResolvePrinterConfigNames(PrinterId);

		public void RefreshPrinterIdNames()
		{
			OnPropertyChanged(nameof(PrinterIdNames));
		}

		public string AliasCat
		{
			get => _aliasCat;
			set
			{
				if (_aliasCat == value)
					return;

				_aliasCat = value;
				OnPropertyChanged();
			}
		}

		public bool OnlineIdGrid
		{
			get => _OnlineIdGrid;
			set
			{
				if (_OnlineIdGrid == value)
					return;

				_OnlineIdGrid = value;
				OnPropertyChanged();
			}
		}

		public CategoryMoreDetails CatMoredetails
		{
			get => _catMoredetails ??= new CategoryMoreDetails();
			set
			{
				if (_catMoredetails == value)
					return;

				_catMoredetails = value;
				OnPropertyChanged();
			}
		}

		public bool isEdit
		{
			get => _isEdit;
			set
			{
				if(_isEdit == value)
					return;

				_isEdit = value;
				OnPropertyChanged();
			}

		}

		/// <summary>
		/// Json.NET calls this by naming convention, so details that serialize to "{}" are left out
		/// of the JSON.
		/// </summary>
		public bool ShouldSerializeCatMoredetails()
		{
			return JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings) != "{}";
		}

		
		/// <summary>
		/// isSaving blocks a second save while one is running. Returns false when busy or when
		/// Category is empty.
		/// </summary>
		public async Task<bool> SaveCategory(bool reloadList = true)
		{
			if (isSaving)
				return false;

			isSaving = true;

			if (string.IsNullOrEmpty(Category))
			{
				MessageBox2.GetService().Alert("Department was null. Please enter department", "", Constants.MessageType.Notification);
				isSaving = false;
				return false;
			}

			var moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);

			var _deleteSql = string.Empty;
			var _updateChildCatSql = string.Empty;

			var isNewDepartment = string.IsNullOrEmpty(id);

			// An existing department is rewritten as delete plus insert with the same id, in one
			// batch.
			if (!isNewDepartment)
				_deleteSql = $" DELETE FROM `category` WHERE `id` = '{PelbeVanDb.MEs(id)}'; ";

			// A rename also rewrites the parent name in maincat.main and subcat.category.
			if (Category != oldCategoryName)
				_updateChildCatSql = $"UPDATE `maincat` SET `main`='{PelbeVanDb.MEs(Category)}' WHERE `main`='{PelbeVanDb.MEs(oldCategoryName)}'; UPDATE `subcat` SET `category`='{PelbeVanDb.MEs(Category)}' WHERE `category`='{PelbeVanDb.MEs(oldCategoryName)}'; ";

			// The push can set CatMoredetails.GalnorioId, so the details are serialized again
			// afterwards to store that id.
			await PushDepartmentToGalnorio();
			moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);
			// Both null and empty PrinterId are written as SQL NULL.
			var _printerIdValue = string.IsNullOrEmpty(PrinterId)
				? "NULL"
				: "'" + PelbeVanDb.MEs(PrinterId) + "'";

			var _id = isNewDepartment
				? await PelbeVanBaseLanes.NextIdAsync("category", "id")
				: id;

			await PelbeVanDb.MySQLWorkAsync($@"{_deleteSql}{_updateChildCatSql}INSERT INTO `category` (`id`, `Discount`, `Category`, `Aliascat`, `Printer`, `printer_id`, `moredetails`) VALUES ('{PelbeVanDb.MEs(_id)}', '{Discount.ToString(System.Globalization.CultureInfo.InvariantCulture)}', '{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(AliasCat)}', '{PelbeVanDb.MEs(Printer)}', {_printerIdValue}, '{PelbeVanDb.MEs(moredetails)}');");

			if (reloadList)
			{
				_itemCategory.LastUpdated();
				_itemCategory.LoadCategories();
			}


			// Items are renamed only when an old name exists. The flag is true when items still
			// use the old name, and then only if the user answers Yes.
			if (Category != oldCategoryName && !string.IsNullOrEmpty(oldCategoryName))
			{

				var rows = await PelbeVanDb.MySQLStringAsync("SELECT COUNT(`UID`) FROM `items` WHERE `Category` = '" + PelbeVanDb.MEs(oldCategoryName) + "'");
				var zeroRows = rows != "0";

				if (zeroRows)
				{
					zeroRows = await MessageBox2.GetService().ShowMD($"{rows} items found in items list with category name as `{oldCategoryName}`.\nDo you want to change this to {Category}?", "Change category name", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.Yes;
				}

				if (zeroRows)
				{
					// last_updated is stamped so the changed items are seen as modified.
					var date = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
					 await PelbeVanDb.MySQLWorkAsync($@" UPDATE  `items` SET `Category` = '{PelbeVanDb.MEs(Category)}', `last_updated`='{date}' WHERE (`Category` = '{PelbeVanDb.MEs(oldCategoryName)}'); ");
					// Keeps items already in memory in step with the database update.
					ApplyDepartmentRenameToLoadedItems(oldCategoryName, Category);
				}
			}

			isSaving = false;

			return true;
		}

		/// <summary>Gives the items already loaded in memory the department's new name, as the database update did.</summary>
		private static void ApplyDepartmentRenameToLoadedItems(string oldName, string newName)
		{
			if (string.IsNullOrEmpty(oldName) || ItemsModel._itemList?.ItemList == null) return;
			foreach (var item in ItemsModel._itemList.ItemList.Where(x => x.Category == oldName))
				item.Category = newName;
		}

		/// <summary>
		/// Does nothing when the integration is disabled or Category is blank. A missing GalnorioId
		/// is sent as null. A failed response or an exception leaves CatMoredetails unchanged and
		/// never stops the local save.
		/// </summary>
		private async Task PushDepartmentToGalnorio()
		{
			try
			{
				if (!_PelbevanSet.ecom.galnorio.Enable)
					return;

				if (string.IsNullOrWhiteSpace(Category))
					return;

				var request = new GalnorioCategoryPushRequest
				{
					GalnorioId = string.IsNullOrWhiteSpace(CatMoredetails?.GalnorioId)
					? null
					: CatMoredetails.GalnorioId,

					Name = Category,
					
					Level = "DEPARTMENT",
					Alias = AliasCat,
					ImageUrl = CatMoredetails?.ImageCategory?.url?.FirstOrDefault()
				};

				var response = await GalnorioHelper.UpsertCategoryAsync(request);

				if (!response.Ok || response.Data == null)
				{
					// Ignore Galnorio outage.
					return;
				}

				if (CatMoredetails != null && !string.IsNullOrWhiteSpace(response.Data.Id))
				{
					CatMoredetails.GalnorioId = response.Data.Id;
				}
			}
			catch (Exception)
			{
				// Local department save should continue.
			}
		}

		/// <summary>
		/// Requires both id and Category. Rows are deleted by Category name, not id, and items in
		/// that department are left with an empty Category.
		/// </summary>
		public async Task DeleteFromCategory(bool reloadList = true)
		{

			if (isSaving)
				return;

			isSaving = true;

			try
			{
				if (string.IsNullOrEmpty(id))
				{
					isSaving = false;
					return;
				}

				if (string.IsNullOrEmpty(Category))
				{
					isSaving = false;
					return;
				}

				if (await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question) == Constants.MessageBoxResult.Yes)
				{
					// Checked again because Category can change while the dialog is awaited.
					if (string.IsNullOrEmpty(Category))
					{
						isSaving = false;
						return;
					}
					
					await PelbeVanDb.MySQLWorkAsync("Delete From `category` where `Category`='" + PelbeVanDb.MEs(Category) + "'; " + " UPDATE  `items` SET `Category` = '' WHERE (`Category` = '" + PelbeVanDb.MEs(Category) + "'); ", "Deleted");

					MessageBox2.GetService().ShowS(Category + " is Deleted", "", 2);
					await _itemCategory.LastUpdated();

					if (reloadList)
					{
						await _itemCategory.LoadCategories();
					}
				}

				isSaving = false;

			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug(ex.Message, "");
				isSaving = false;
			}

		}

		/// <summary>
		/// CatMoredetails is copied so editing the copy's details leaves the source's unchanged.
		/// </summary>
		public DepartmentModelSingle ShallowCopy()
		{
			var copy = (DepartmentModelSingle)this.MemberwiseClone();
			copy.CatMoredetails = CatMoredetails.ShallowCopy();
			return copy;
		}

		public void Dispose()
		{
			isEdit = false;
			id = string.Empty;
			oldCategoryName = string.Empty;
			Category = string.Empty;
			Discount = 0;
			Printer = string.Empty;
			PrinterId = null;
			AliasCat = string.Empty;
			OnlineIdGrid = (_PelbevanSet.ecom.woocom.Woo || _PelbevanSet.ecom.ecwid.Ecwid);
			CatMoredetails?.Dispose();
		}
	}


	public partial class CategorySingleModel : INotifyPropertyChanged, IDisposable
	{
		private string _id;
		private CategoryMoreDetails _catMoredetails;

		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		public string Category
		{
			get => _category;
			set
			{
				if (_category == value)
					return;

				_category = value;
				OnPropertyChanged();
			}
		}
		public string Id
		{
			get => _id;
			set
			{
				if (_id == value)
					return;

				_id = value;
				OnPropertyChanged();
			}
		}
		public string Main
		{
			get => _main;
			set
			{
				if (_main == value)
					return;

				_main = value;
				OnPropertyChanged();
			}
		}

		public string Printer
		{
			get => _printer;
			set
			{
				if (_printer == value)
					return;

				_printer = value;
				OnPropertyChanged();
			}
		}
		public string PrinterId
		{
			get => _printerId;
			set
			{
				if (_printerId == value)
					return;

				_printerId = value;
				OnPropertyChanged();
				OnPropertyChanged(nameof(PrinterIdNames));
			}
		}

		[JsonIgnore]
		public string PrinterIdNames => ResolvePrinterConfigNames(PrinterId);

		public void RefreshPrinterIdNames()
		{
			OnPropertyChanged(nameof(PrinterIdNames));
		}

		public CategoryMoreDetails CatMoredetails
		{
			get => _catMoredetails ??= new CategoryMoreDetails();
			set
			{
				if (_catMoredetails == value)
					return;

				_catMoredetails = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Same rule as in DepartmentModelSingle: empty details are omitted from JSON.
		/// </summary>
		public bool ShouldSerializeCatMoredetails()
		{
			return JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings) != "{}";
		}



		bool isSaving { get; set; } = false;

	
            private string _category = string.Empty;


            private string _main = string.Empty;


            public string OldMainName { get; set; } = string.Empty;



            private string _printer = string.Empty;


            private string _printerId = string.Empty;

            /// <summary>
            /// Returns false when busy, or when Category or Main is empty. Without an Id no old row
            /// is deleted. A changed Main renames the matching subcat rows.
            /// </summary>
            public async Task<bool> SaveMainCategory(bool reloadList = true)
            {

                if (isSaving) return false;
                isSaving = true;

                if (string.IsNullOrEmpty(Category))
                {
                    MessageBox2.GetService().Alert("Please select any Category", "Category was null", MessageType.Notification);
                    isSaving = false;
                    return false;
                }
                if (string.IsNullOrEmpty(Main))
                {
                    MessageBox2.GetService().Alert("Please enter Main category", "Main Category was null", MessageType.Notification);
                    isSaving = false;
                    return false;
                }


                string _deleteSql = string.Empty;
                string _updateChildCatSql = string.Empty;
                
                if (!string.IsNullOrEmpty(Id))
                {
                    _deleteSql = " DELETE FROM maincat WHERE id = '" + PelbeVanDb.MEs(Id) + "'; ";
                }

                if (Main != OldMainName)
                {
                    _updateChildCatSql = $"UPDATE `subcat` SET `main`='{PelbeVanDb.MEs(Main)}' WHERE `main`='{PelbeVanDb.MEs(OldMainName)}' AND `category`='{PelbeVanDb.MEs(Category)}'; ";
                }

                // Pushed before moredetails is serialised, so a returned GalnorioId is saved with
                // the row.
                await PushMainCategoryToGalnorio();

                string moredetails = JsonConvert.SerializeObject(CatMoredetails, ZendeRixHelper.JsonSettings);

                // Main is stored in the `category` column and Category in the `main` column. This
                // count and both writes below use the same mapping.
                var CopyDCheck = await PelbeVanDb.MySQLStringAsync($"select COUNT(*) from `maincat` where `category` = '{PelbeVanDb.MEs(Main)}' and `main` = '{PelbeVanDb.MEs(Category)}'; ");

                string _printerIdValue = string.IsNullOrEmpty(PrinterId) ? "NULL" : "'" + PelbeVanDb.MEs(PrinterId) + "'";

                // With no row yet for this pair, the old row is deleted by Id, subcat is renamed
                // and a new row is inserted. If the pair already exists, only printer, printer_id
                // and moredetails are updated in place, and the delete and subcat rename are not
                // sent.
                if (ZendeRixHelper.ConvertToInt(CopyDCheck) == 0)
                {
                    await PelbeVanDb.MySQLWorkAsync($"{_deleteSql}{_updateChildCatSql}INSERT INTO maincat (`category`, `main`, `printer`, `printer_id`, `moredetails`) VALUES ('{PelbeVanDb.MEs(Main)}', '{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(Printer)}', {_printerIdValue}, '{PelbeVanDb.MEs(moredetails)}');");
                }
                else
                {
                    await PelbeVanDb.MySQLWorkAsync($"UPDATE `maincat` SET `printer`='{PelbeVanDb.MEs(Printer)}', `printer_id`={_printerIdValue}, `moredetails`='{PelbeVanDb.MEs(moredetails)}' WHERE `category`='{PelbeVanDb.MEs(Main)}' AND `main`='{PelbeVanDb.MEs(Category)}';");
                }

                if (reloadList)
                {
                    ItemsModel._itemCategory.LastUpdated();
                    ItemsModel._itemCategory.LoadSubCategories();
                }

                // Only items whose main equals Category and whose Category equals the old name are
                // counted and, after confirmation, renamed.
                if (Main != OldMainName && !string.IsNullOrEmpty(OldMainName))
                {
                    string ct = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`UID`) FROM `items` WHERE `main` = '{PelbeVanDb.MEs(Category)}' AND `Category` = '{PelbeVanDb.MEs(OldMainName)}'");
                    bool b = ct != "0";
                    if (b) b = await MessageBox2.GetService().ShowMD(ct + " items found in items list with category name as " + OldMainName + ".\nDo you want to change this to " + Main + "?", "Change main category", MessageBoxButton.YesNo, MessageBoxImage.None) == MessageBoxResult.Yes;
                    if (b)
                    {
                        var lastUpdate = PelbeVanHelper1.TimeToEpoch(DateTime.Now);

                        await PelbeVanDb.MySQLWorkAsync($" UPDATE  `items` SET `Category` = '{PelbeVanDb.MEs(Main)}', `last_updated`='{lastUpdate}' WHERE `main` = '{PelbeVanDb.MEs(Category)}' AND `Category` = '{PelbeVanDb.MEs(OldMainName)}'; ");
                    }
                }

                isSaving = false;
                return true;
            }


            private async Task PushMainCategoryToGalnorio()
            {
                try
                {
                    if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable || string.IsNullOrWhiteSpace(Category)) return;

                    var parent = ItemsModel._itemCategory?.Departments?.FirstOrDefault(d => d.Category == this.Category);
                    var result = await GalnorioHelper.UpsertCategoryAsync(new GalnorioCategoryPushRequest
                    {
                        GalnorioId = string.IsNullOrWhiteSpace(CatMoredetails?.GalnorioId) ? null : CatMoredetails.GalnorioId,
                        Name = Category,
                        Level = "CATEGORY",
                        ParentDepartmentSlug = SettingsModel._PelbevanSet.ecom.galnorio.Enable ? ItemsModel._itemCategory.GetGalnorioRouteFragmentForDepartmentCategoryName(Category) : null,
                        Alias = string.Empty,
                        ImageUrl = CatMoredetails?.ImageCategory?.url?.FirstOrDefault()
                    });

                    if (!result.Ok || result.Data == null) return;
                    if (CatMoredetails != null && !string.IsNullOrWhiteSpace(result.Data.Id))
                    {
                        CatMoredetails.GalnorioId = result.Data.Id;
                    }
                }
                catch
                {
                }
            }


            /// <summary>
            /// Removes the single maincat row with this Id. Items and subcat rows keep their
            /// values.
            /// </summary>
            public async Task DeleteMainCategory(bool reloadList = true)
            {
                if (isSaving) return;
                isSaving = true;
                try
                {

                    if (string.IsNullOrEmpty(Id))
                    {
                        isSaving = false;
                        return;
                    }
                    if (string.IsNullOrEmpty(Main))
                    {
                        isSaving = false;
                        return;
                    }

                    if (await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {

                        await PelbeVanDb.MySQLWorkAsync("Delete From `maincat` where `id` = '" + PelbeVanDb.MEs(Id) + "';", "Deleted");
                        MessageBox2.GetService().ShowS(Main + " is Deleted");


                        await ItemsModel._itemCategory.LastUpdated();
                        if (reloadList)
                        {
                            ItemsModel._itemCategory?.LoadCategories();
                        }
                    }
                    isSaving = false;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message);
                    isSaving = false;
                }


            }


            /// <summary>
            /// CatMoredetails stays shared with the original, so edits to it through the copy show
            /// on both.
            /// </summary>
            public CategorySingleModel ShallowCopy()
            {
                return (CategorySingleModel)this.MemberwiseClone();
            }

            /// <summary>
            /// Printer and PrinterId are not reset here.
            /// </summary>
            public void Dispose()
            {
                this.Category = string.Empty;
                OldMainName = string.Empty;
                Id = string.Empty;
                Main = string.Empty;
                CatMoredetails?.Dispose();

            }

            /// <summary>
            /// Pushes this category to Galnorio as a MAIN-level entry, parented under the department
            /// whose Category matches. It does nothing when Galnorio is disabled or when Main or
            /// Category is blank. Exceptions are caught here and not rethrown, so a failed push
            /// leaves GalnorioId as it was.
            /// </summary>
            private async Task GalnorioSyncCategoryAsync()
            {
                if (!SettingsModel._PelbevanSet.ecom.galnorio.Enable) return;
                if (string.IsNullOrWhiteSpace(Main) || string.IsNullOrWhiteSpace(Category)) return;
                try
                {
                    // This is null when any step of the lookup finds nothing; the parent is then
                    // sent as null.
                    var parentId = _itemCategory?.DepartmentList?.FirstOrDefault(d => d.Category == Category)?.CatMoredetails?.GalnorioId;
                    var result = await ZendeRix.Helper.GalnorioHelper.UpsertCategoryAsync(new GalnorioCategoryPushRequest
                    {
                        GalnorioId = string.IsNullOrWhiteSpace(CatMoredetails?.GalnorioId) ? null : CatMoredetails.GalnorioId,
                        Name = Main,
                        Level = "MAIN",
                        ParentGalnorioId = string.IsNullOrWhiteSpace(parentId) ? null : parentId
                    });
                    // Only a successful reply with a non-blank id overwrites the stored GalnorioId,
                    // so an existing id survives a reply without one. With no CatMoredetails, the
                    // returned id is not kept.
                    if (result.Ok && result.Data != null)
                    {
                        if (CatMoredetails != null && !string.IsNullOrWhiteSpace(result.Data.Id))
                            CatMoredetails.GalnorioId = result.Data.Id;
                    }
                }
                catch (Exception) { }
            }
};


        public class BookingSlot : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _id;
            [DefaultValue(0)]
            public int Id
            {
                get => _id;
                set
                {
                    if (_id == value) return;
                    _id = value;
                    OnPropertyChanged();
                }
            }

            private int _Units;
            public int Units
            {
                get => _Units;
                set
                {
                    if (_Units == value) return;
                    _Units = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Resetting through the setters raises PropertyChanged for each value that was not
            /// already 0.
            /// </summary>
            public void Dispose()
            {
                Id = 0;
                Units = 0;
            }

            /// <summary>
            /// MemberwiseClone also copies the PropertyChanged delegate, so handlers attached to
            /// the original are called for changes on the copy too.
            /// </summary>
            public BookingSlot ShallowCopy() => (BookingSlot)this.MemberwiseClone();
        }


        public class BookingItem : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _uid;
            public int Uid
            {
                get => _uid;
                set { if (_uid != value) { _uid = value; OnPropertyChanged(); } }
            }

            private int _qty;
            public int Qty
            {
                get => _qty;
                set { if (_qty != value) { _qty = value; OnPropertyChanged(); } }
            }

            /// <summary>
            /// Resetting through the setters raises PropertyChanged for each value that was not
            /// already 0.
            /// </summary>
            public void Dispose()
            {
                Uid = 0;
                Qty = 0;
            }
        }


        /// <summary>
        /// Every value starts at 1, and the DefaultValue attributes and Dispose use the same 1.
        /// Keep all three in step when changing a default.
        /// </summary>
        public class ItemCubicFeet : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            private int _id = 1;
            [DefaultValue(1)]
            public int id { get => _id; set { if (_id == value) return; _id = value; OnPropertyChanged(); } }

            private double _LF = 1;
            [DefaultValue(1D)]
            public double L { get => _LF; set { if (_LF == value) return; _LF = value; OnPropertyChanged(); } }

            private double _WI = 1;
            [DefaultValue(1D)]
            public double W { get => _WI; set { if (_WI == value) return; _WI = value; OnPropertyChanged(); } }

            private double _TI = 1;
            [DefaultValue(1D)]
            public double T { get => _TI; set { if (_TI == value) return; _TI = value; OnPropertyChanged(); } }

            private double _conv = 1;
            [DefaultValue(1D)]
            public double conv { get => _conv; set { if (_conv == value) return; _conv = value; OnPropertyChanged(); } }

            private double _qty = 1;
            /// <summary>
            /// qty is never saved, so after loading it holds 1 until it is set.
            /// </summary>
            [JsonIgnore]
            public double qty
            {
                get => _qty;
                set
                {
                    if (_qty == value) return;
                    _qty = value;
                    OnPropertyChanged();
                }
            }

            private double _val = 1;
            [DefaultValue(1D)]
            public double val { get => _val; set { if (_val == value) return; _val = value; OnPropertyChanged(); } }

            private double _CftCalc = 1;
            [DefaultValue(1D)]
            public double CftCalc { get => _CftCalc; set { if (_CftCalc == value) return; _CftCalc = value; OnPropertyChanged(); } }

            private double _Sqf = 1;
            [DefaultValue(1D)]
            public double Sqf { get => _Sqf; set { if (_Sqf == value) return; _Sqf = value; OnPropertyChanged(); } }

            private double _LM = 1;
            [DefaultValue(1D)]
            public double LM { get => _LM; set { if (_LM == value) return; _LM = value; OnPropertyChanged(); } }

            private double _WM = 1;
            [DefaultValue(1D)]
            public double WM { get => _WM; set { if (_WM == value) return; _WM = value; OnPropertyChanged(); } }

            /// <summary>
            /// Dispose resets to 1, not 0. It goes through the setters, so a change is raised for
            /// each value that differs.
            /// </summary>
            public void Dispose()
            {
                id = 1;
                L = 1;
                W = 1;
                T = 1;
                LM = 1;
                WM = 1;
                conv = 1;
                Sqf = 1;
                qty = 1;
                val = 1;
                CftCalc = 1;
            }

            /// <summary>
            /// This is a field-by-field copy that carries the original's PropertyChanged handlers,
            /// as in BookingSlot.
            /// </summary>
            public ItemCubicFeet ShallowCopy() => (ItemCubicFeet)MemberwiseClone();
        }


        public class TransferMore : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            SalesModel.Shipment? _Shipmentx;
            public SalesModel.Shipment Shipmentx
            {
                get => _Shipmentx ?? (_Shipmentx = new SalesModel.Shipment());
                set
                {
                    if (_Shipmentx == value) return;
                    _Shipmentx = value;
                    OnPropertyChanged();
                }
            }
            public void Dispose()
            {
                _Shipmentx?.Dispose();
            }
            public TransferMore ShallowCopy()
            {
                TransferMore _tm = (TransferMore)MemberwiseClone();
                // The copy gets its own shipment, so disposing the copy does not dispose this
                // instance's shipment. Reading Shipmentx first creates one if none exists.
                _tm.Shipmentx = Shipmentx.ShallowCopy();
                return _tm;
            }
        }


        public partial class StockTransSingle : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue("")]
            public string id { get { return _id; } set { if (_id != value) { _id = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string uid { get { return _uid; } set { if (_uid != value) { _uid = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string itemname { get { return _itemname; } set { if (_itemname != value) { _itemname = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string size { get { return _size; } set { if (_size != value) { _size = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string Brand { get { return _Brand; } set { if (_Brand != value) { _Brand = value; OnPropertyChanged(); } } }

            [DefaultValue(0.0)]
            public double quantity { get { return _quantity; } set { if (_quantity != value) { _quantity = value; OnPriceChanged(); } } }

            [DefaultValue(0.0)]
            public double stock { get { return _stock; } set { if (_stock != value) { _stock = value; OnPropertyChanged(); } } } double _stock;

            /// <summary>
            /// Cartons drive quantity only when an item is selected. For example, 3 cartons with a
            /// bundle of 12 set quantity to 36.
            /// </summary>
            [DefaultValue(0.0)]
            public double Ctn { get { return _Ctn; } set { if (_Ctn != value) { _Ctn = value; OnPropertyChanged(); if (SelectedItem != null) { quantity = Ctn * SelectedItem.bundle; } } } }

            [DefaultValue("")]
            public string location { get { return _location; } set { if (_location != value) { _location = value; OnPropertyChanged(); } } }
            public List<LocationModel> InhouseLocations => ItemsModel._locationList.InhouseLocations;
            /// <summary>
            /// LocId is saved and written back around the notice, in case a bound selector clears
            /// it while its list is being replaced.
            /// </summary>
            public void RefreshInhouseLocations()
            {
                var _locId = moredetails.LocId;
                OnPropertyChanged(nameof(InhouseLocations));
                moredetails.LocId = _locId;
            }

            [JsonIgnore]
            public LocationModel? SelectedLocation
            {
                get { return _SelectedLocation; }
                set
                {
                    if (_SelectedLocation == value) return;
                    _SelectedLocation = value;
                    OnLocationChanged();
                }
            }
            LocationModel? _SelectedLocation;
            void OnLocationChanged()
            {
                OnPropertyChanged(nameof(SelectedLocation));
                // Clearing the selection leaves the location text unchanged.
                if (SelectedLocation == null) return;
                location = SelectedLocation.Location;
            }

            public DateTime transferdate { get { return _transferdate; } set { if (_transferdate != value) { _transferdate = value; OnPropertyChanged(); } } }

            [DefaultValue(0.0)]
            public double priceqty { get { return _priceqty; } set { if (_priceqty != value) { _priceqty = value; OnPropertyChanged(); OnPropertyChanged(nameof(totalprice)); } } } double _priceqty;
            /// <summary>
            /// Quantity times unit price, so 4 × 25.5 gives 102.
            /// </summary>
            [DefaultValue(0.0)]
            public double totalprice => quantity * priceqty;

            [DefaultValue("")]
            public string inout { get { return _inout; } set { if (_inout != value) { _inout = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string reff { get { return _reff; } set { if (_reff != value) { _reff = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string note { get { return _note; } set { if (_note != value) { _note = value; OnPropertyChanged(); } } }

            [DefaultValue(0.0)]
            public double discount { get { return _discount; } set { if (value != _discount) { _discount = value; OnPropertyChanged(); OnPropertyChanged(nameof(totalprice)); } } } double _discount;

            [DefaultValue("")]
            public string locref { get { return _locref; } set { if (value != _locref) { _locref = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string fromd { get { return _fromd; } set { if (value != _fromd) { _fromd = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string status { get { return _status; } set { if (value != _status) { _status = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string transferid { get { return _transferid; } set { if (value != _transferid) { _transferid = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string settlement { get { return _settlement; } set { if (value != _settlement) { _settlement = value; OnPropertyChanged(); } } }

            [DefaultValue(0.0)]
            public double BPrice { get { return _BPrice; } set { if (value != _BPrice) { _BPrice = value; OnPriceChanged(); } } } double _BPrice;
            public double TotalBPrice => quantity * BPrice;

            public stockTransferMore moredetails { get { return _moredetails ?? (_moredetails = new stockTransferMore()); } set { if (value != _moredetails) { _moredetails = value; OnPropertyChanged(); } } } stockTransferMore? _moredetails;
            /// <summary>
            /// Follows the Newtonsoft ShouldSerialize convention. Details that serialise to an
            /// empty object are left out of the JSON.
            /// </summary>
            public bool ShouldSerializemoredetails()
            {
                // Return true to serialize moredetails, false to exclude it
                return JsonConvert.SerializeObject(moredetails, ZendeRixHelper.JsonSettings) != "{}";
            }
            [DefaultValue(false)]
            public bool isEditing { get { return _isEditing; } set { if (value != _isEditing) { _isEditing = value; OnPropertyChanged(); } } } bool _isEditing = false;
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
            public ItemsMain? SelectedItem { get { return _selectedItem; } set { if (_selectedItem == value) return; _selectedItem = value; OnPropertyChanged(nameof(SelectedItem)); OnItemSelected(); } } ItemsMain? _selectedItem;

            [DefaultValue("")]
            public string ArticleNo { get { return _ArticleNo; } set { if (value != _ArticleNo) { _ArticleNo = value; OnPropertyChanged(); } } }
            [JsonIgnore]
            public bool ArticleNoX => !string.IsNullOrEmpty(ArticleNo);

            [DefaultValue("")]
            public string color { get { return _color; } set { if (value != _color) { _color = value; OnPropertyChanged(); } } }
            [JsonIgnore]
            public bool ShowPart => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.Part);
            [JsonIgnore]
            public bool ShowArticleNo => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.ArticleNo);
            [JsonIgnore]
            public bool ShowColor => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.moredetails.StockDetails.Colour);
            [JsonIgnore]
            public bool ShowBrand => SelectedItem != null && !string.IsNullOrEmpty(SelectedItem.Brand);
            /// <summary>
            /// Tax is applied to quantity times the transfer rate, not to the selling price.
            /// </summary>
            [JsonIgnore]
            public double GTotal => ZendeRixHelper.TaxCalc(quantity * moredetails.bp, moredetails.tx);
            [JsonIgnore]
            public string VariantDisplayName
            {
                get
                {
                    // The line's own variant name wins. The selected item's variant is used only
                    // when the line has none and the item is marked as a variant.
                    var variantName = moredetails?.VName ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(variantName))
                    {
                        if ((SelectedItem?.moredetails?.isVariant ?? false))
                        {
                            if (SelectedItem?.moredetails?.Variant != null)
                            {
                                variantName = SelectedItem.moredetails.Variant.VName;
                            }
                        }
                    }

                    if (string.IsNullOrWhiteSpace(variantName))
                        return string.Empty;

                    // Surrounding spaces and all trailing colons are removed, so " Size:: "
                    // becomes " (Size)".
                    variantName = variantName.Trim().TrimEnd(':').Trim();
                    if (string.IsNullOrWhiteSpace(variantName))
                        return string.Empty;

                    return " (" + variantName + ")";
                }
            }

            /// <summary>
            /// In edit mode, the saved location, prices, tax, sync id and unit are captured before
            /// ReloadUoM and the price setters run, then written back afterwards, because ReloadUoM
            /// resets moredetails.UoM to the base unit.
            /// </summary>
            public void OnItemSelected()
            {
                if (SelectedItem == null) return;
                var _isEditing = isEditing;
                var _locId = moredetails.LocId;
                var _locName = moredetails.LocName;
                // A copy is kept rather than the instance, because ReloadUoM clears the list that
                // the instance belongs to.
                var priorUoM = moredetails.UoM?.ShallowCopy();
                var priorBP = moredetails.bp;
                var priorTx = moredetails.tx;
                var priorSp = moredetails.sp;
                var priorCentralSyncId = moredetails.CentralSyncId;

                // Must run before the unit is chosen below, since both branches pick from the
                // rebuilt qtyUnits.
                ReloadUoM();
                uid = SelectedItem.uidx;
                itemname = ItemNaneSearchKey = SelectedItem.Name;
                stock = SelectedItem.stockcalc;
                size = SelectedItem.size;
                priceqty = SelectedItem.SellingPriceWtax;
                BPrice = SelectedItem.BuyingPriceWtax;
                if (_isEditing)
                {
                    moredetails.LocId = _locId;
                    moredetails.LocName = _locName;
                    moredetails.bp = priorBP;
                    moredetails.tx = priorTx;
                    moredetails.sp = priorSp;
                    moredetails.CentralSyncId = priorCentralSyncId;
                    SyncUoMReference(priorUoM);
                }
                else
                {
                    // A new line takes the item's sync id and the configured transfer rate. Its
                    // unit is the item's own unit, compared case-insensitively, falling back to
                    // the first listed unit.
                    moredetails.Dispose();
                    moredetails.CentralSyncId = SelectedItem.moredetails.CentralSyncId;
                    TransferRate();
                    moredetails.UoM = qtyUnits.FirstOrDefault(x => x.UoM.ToUpper() == SelectedItem.Quantityin.ToUpper()) ?? qtyUnits.FirstOrDefault();
                }

                // Variant fields are copied in both modes, so editing a line and picking a variant
                // item overwrites the saved variant.
                if (SelectedItem.moredetails.isVariant && SelectedItem.moredetails.Variant != null)
                {
                    moredetails.VName = SelectedItem.moredetails.Variant.VName ?? string.Empty;
                    moredetails.VCode = SelectedItem.moredetails.Variant.VCode ?? string.Empty;
                    moredetails.VIdx = SelectedItem.moredetails.Variant.VIdx;
                }

                OnPriceChanged();
                OnPropertyChanged(nameof(SelectedUoM));
                OnPropertyChanged("stockcalc");
                OnPropertyChanged(nameof(ShowPart));
                OnPropertyChanged(nameof(ShowArticleNo));
                OnPropertyChanged(nameof(ShowColor));
                OnPropertyChanged(nameof(ItemNaneSearchKey));
                OnPropertyChanged(nameof(ShowBrand));
                OnPropertyChanged(nameof(VariantDisplayName));
            }

            /// <summary>
            /// Tax is the item's VAT only when transfer prices include tax, and 0 otherwise. An
            /// unrecognised price type leaves bp as it was.
            /// </summary>
            void TransferRate()
            {
                if (SelectedItem == null) return;
                moredetails.tx = PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceIncl ? SelectedItem.VAT : 0;
                if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "cost")
                {
                    moredetails.bp = SelectedItem.cost;
                }
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "bprice")
                {
                    moredetails.bp = SelectedItem.BuyingPrice;
                }
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice")
                {
                    moredetails.bp = SelectedItem.SellingPrice;
                }
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice1")
                {
                    moredetails.bp = SelectedItem.SellingPrice1;
                }
                else if (PelbevanPref._orgRules.CentralSyncStockTrnsfrPriceType == "sprice2")
                {
                    moredetails.bp = SelectedItem.SellingPrice2;
                }
            }

            /// <summary>
            /// The totals are announced only once an item is chosen. Quantity, stock and BPrice are
            /// always announced.
            /// </summary>
            void OnPriceChanged()
            {
                OnPropertyChanged(nameof(quantity));
                OnPropertyChanged(nameof(stock));
                OnPropertyChanged(nameof(BPrice));

                if (SelectedItem == null) return;
                OnPropertyChanged(nameof(totalprice));
                OnPropertyChanged(nameof(TotalBPrice));
                OnPropertyChanged(nameof(TotalSellingWTax));
                OnPropertyChanged(nameof(TotalBuyingWTax));
            }

            /// <summary>
            /// The list is emptied even when no item is selected. In that case moredetails.UoM
            /// keeps its old value.
            /// </summary>
            public void ReloadUoM()
            {
                qtyUnits.Clear();
                if (SelectedItem == null) return;
                // The base unit always comes first with Conv 1, and is named NOS when the item has
                // no unit.
                qtyUnits.Add(new SalesModel.InvoiceDataQtyUnits() { UoM = SelectedItem.Quantityin == "" ? "NOS" : SelectedItem.Quantityin, Conv = 1, SPrice = SelectedItem.SellingPrice, Cost = SelectedItem.cost, Barcode = SelectedItem.code });
                if (SelectedItem.moredetails.UoM.Any())
                {
                    // Only conversions that start from the item's base unit are offered. Cost
                    // scales with the factor, so Convert 12 at cost 2.5 gives 30.
                    foreach (UoMValue _add in SelectedItem.moredetails.UoM.Where(x => x.FromUQC == SelectedItem.Quantityin))
                    {
                        qtyUnits.Add(new SalesModel.InvoiceDataQtyUnits() { UoM = _add.ToUQC, Conv = _add.Convert, SPrice = _add.Price, Cost = _add.Convert * SelectedItem.cost, Barcode = _add.BCode });
                    }
                }
                moredetails.UoM = qtyUnits.First();
                OnPropertyChanged(nameof(qtyUnits));
            }

            [JsonIgnore]
            public string SelectedUoM
            {
                get => moredetails?.UoM?.UoM ?? string.Empty;
                set
                {
                    // Units are matched by name alone, and the first match wins. An unknown name
                    // is ignored.
                    var _selected = qtyUnits.FirstOrDefault(x => x.UoM == value);
                    if (_selected == null || moredetails.UoM == _selected) return;
                    moredetails.UoM = _selected;
                    OnPropertyChanged(nameof(SelectedUoM));
                    OnPropertyChanged(nameof(moredetails));
                }
            }

            /// <summary>
            /// The unit is matched on both name and Conv, so the selection ends up pointing at one
            /// of the listed instances rather than a detached copy. If nothing matches it falls
            /// back to the first unit, or keeps the saved unit when the list is empty.
            /// </summary>
            private void SyncUoMReference(SalesModel.InvoiceDataQtyUnits? savedUoM)
            {
                if (savedUoM == null)
                {
                    moredetails.UoM = qtyUnits.FirstOrDefault();
                    return;
                }

                moredetails.UoM = qtyUnits.FirstOrDefault(x => x.UoM == savedUoM.UoM && x.Conv == savedUoM.Conv)
                    ?? qtyUnits.FirstOrDefault() ?? savedUoM;
            }

            /// <summary>
            /// If units are already listed, or no item is chosen, this only re-links the current
            /// unit. Otherwise it builds the same list as ReloadUoM but keeps the saved unit
            /// instead of resetting it to the base unit.
            /// </summary>
            public void EnsureQtyUnitsForEdit()
            {
                if (qtyUnits.Any() || SelectedItem == null)
                {
                    SyncUoMReference(moredetails?.UoM);
                    OnPropertyChanged(nameof(SelectedUoM));
                    return;
                }
                var savedUoM = moredetails?.UoM?.ShallowCopy();

                qtyUnits.Clear();
                qtyUnits.Add(new SalesModel.InvoiceDataQtyUnits()
                {
                    UoM = SelectedItem.Quantityin == "" ? "NOS" : SelectedItem.Quantityin,
                    Conv = 1,
                    SPrice = SelectedItem.SellingPrice,
                    Cost = SelectedItem.cost,
                    Barcode = SelectedItem.code
                });

                if (SelectedItem.moredetails.UoM.Any())
                {
                    foreach (var _add in SelectedItem.moredetails.UoM.Where(x => x.FromUQC == SelectedItem.Quantityin))
                    {
                        qtyUnits.Add(new SalesModel.InvoiceDataQtyUnits()
                        {
                            UoM = _add.ToUQC,
                            Conv = _add.Convert,
                            SPrice = _add.Price,
                            Cost = _add.Convert * SelectedItem.cost,
                            Barcode = _add.BCode
                        });
                    }
                }

                SyncUoMReference(savedUoM);
                OnPropertyChanged(nameof(qtyUnits));
                OnPropertyChanged(nameof(SelectedUoM));
            }

            public void NotifyEditBindings()
            {
                // Force the items include/search ComboBoxes to refresh their ItemsSource
                OnPropertyChanged(nameof(qtyUnits));
                // Force the UoM ComboBox SelectedValue binding to refresh
                OnPropertyChanged(nameof(SelectedUoM));
                // Refresh moredetails so any moredetails-bound control re-reads
                OnPropertyChanged(nameof(moredetails));
                // Refresh stock
                OnPropertyChanged(nameof(stock));
            }
            [JsonIgnore]
            public double TotalSellingWTax => quantity * (priceqty);
            [JsonIgnore]
            public double TotalBuyingWTax => quantity * (BPrice);
            /// <summary>
            /// Clears only the item identity, buying price and descriptive fields. Quantity,
            /// location and details are left as they are.
            /// </summary>
            public void Disp()
            {
                uid = string.Empty;
                BPrice = 0;
                Brand = string.Empty;
                color = string.Empty;
                size = string.Empty;
                ArticleNo = string.Empty;
            }
        
            private string _id = string.Empty;

            private string _uid = string.Empty;

            private string _itemname = string.Empty;

            private string _size = string.Empty;

            private string _Brand = string.Empty;

            private double _quantity = 1;

            private double _Ctn = 1;

            private string _location = string.Empty;

            private DateTime _transferdate = DateTime.Today;

            private string _inout = "Out";

            private string _reff = string.Empty;

            private string _note = string.Empty;

            private string _locref = string.Empty;

            private string _fromd = string.Empty;

            private string _status = string.Empty;

            private string _transferid = string.Empty;

            private string _settlement = string.Empty;

            private string _ArticleNo = string.Empty;

            private string _color = string.Empty;


            private string _itemSearchKey = string.Empty;


            /// <summary>
            /// Not part of the JSON, so saved lines carry no unit list.
            /// </summary>
            [Newtonsoft.Json.JsonIgnore]
            public ObservableCollection<InvoiceDataQtyUnits> qtyUnits { get; set; } = new ObservableCollection<InvoiceDataQtyUnits>();


            /// <summary>
            /// Resets the line to the same defaults as the field initialisers: quantity and Ctn 1,
            /// inout "Out", today's date. This lets the instance be reused for a new line.
            /// moredetails is disposed, not replaced.
            /// </summary>
            public void Dispose()
            {
                id = string.Empty;
                uid = string.Empty;
                itemname = string.Empty;
                size = string.Empty;
                Brand = string.Empty;
                Ctn = 1;
                quantity = 1;
                stock = 0;
                location = string.Empty;
                transferdate = DateTime.Today;
                priceqty = 0;
                inout = "Out";
                reff = string.Empty;
                note = string.Empty;
                ArticleNo = string.Empty;
                discount = 0;
                locref = string.Empty;
                fromd = string.Empty;
                color = string.Empty;
                status = string.Empty;
                transferid = string.Empty;
                settlement = string.Empty;
                BPrice = 0;
                moredetails?.Dispose();
                isEditing = false;
                SelectedItem = null;
            }


            /// <summary>
            /// Assigns the selection without going through the SelectedItem setter, copying only
            /// uid, name, size and brand. Passing the current item does nothing. Passing null
            /// clears the selection but keeps the copied fields. Only the SelectedItem change is
            /// raised.
            /// </summary>
            public void SetSelectedItemSilent(ItemsMain? item)
            {
                if (ReferenceEquals(_selectedItem, item)) return;
                _selectedItem = item;

                if (item != null)
                {
                    uid = item.uidx;
                    itemname = item.Name;
                    ItemNaneSearchKey = item.Name;
                    size = item.size;
                    Brand = item.Brand;
                }
                OnPropertyChanged(nameof(SelectedItem));
            }


            public void RestoreInhouseLocationDetails()
            {
                if (moredetails == null) return;

                // Stored IDs may carry an "LC_" prefix or spaces. They are normalised before
                // comparing with InhouseLocations ids.
                moredetails.LocId = NormalizeStoredLocationId(moredetails.LocId);

                // Resolve name from stored ID first
                if (!string.IsNullOrEmpty(moredetails.LocId))
                {
                    // A stored ID wins over a stored name. If the ID matches no location, LocName
                    // is left as stored.
                    var found = InhouseLocations.FirstOrDefault(x => x.Id == moredetails.LocId);
                    if (found != null)
                        moredetails.LocName = found.Location;
                }
                // Resolve ID from stored name — only for non-main-stock locations
                else if (!string.IsNullOrEmpty(moredetails.LocName)
                      && !moredetails.LocName.Equals("Main Stock", StringComparison.OrdinalIgnoreCase))
                {
                    // The name is looked up only when there is no ID. "Main Stock" is never mapped
                    // to an in-house location ID.
                    var found = InhouseLocations.FirstOrDefault(x =>
                        x.Location.Equals(moredetails.LocName, StringComparison.OrdinalIgnoreCase));
                    if (found != null)
                    {
                        moredetails.LocId = found.Id;
                        moredetails.LocName = found.Location;
                    }
                }
            }


            /// <summary>
            /// Examples: null or blank gives "", " lc_12 " gives "12", and "LC_LC_5" gives "LC_5",
            /// because only one leading prefix is removed.
            /// </summary>
            private static string NormalizeStoredLocationId(string? locId)
            {
                if (string.IsNullOrWhiteSpace(locId))
                {
                    return string.Empty;
                }

                locId = locId.Trim();
                if (locId.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
                {
                    locId = locId[3..];
                }

                return locId;
            }


            public StockTransSingle ShallowCopy()
            {
                var o_moredetails = moredetails?.ShallowCopy();
                var o_qtyUnits = qtyUnits?.Select(x => x.ShallowCopy()).ToList();
                var o_uom = o_moredetails?.UoM?.ShallowCopy();
                var s_selectedItem = SelectedItem?.ShallowCopy(true);

                var o_stock = stock;
                var o_quantity = quantity;
                var o_bprice = BPrice;
                var o_priceqty = priceqty;

                // Nested objects and the numeric values are captured before MemberwiseClone,
                // because the clone starts out sharing every reference with this line.
                var result = (StockTransSingle)this.MemberwiseClone();

                // Assign a fresh independent collection — do NOT share the parent's reference
                result.qtyUnits = new ObservableCollection<InvoiceDataQtyUnits>();
                if (o_qtyUnits != null)
                    foreach (var unit in o_qtyUnits)
                        result.qtyUnits.Add(unit);

                // Writes the backing field, so no SelectedItem setter logic runs on the copy and
                // its line fields stay as cloned.
                result._selectedItem = s_selectedItem;
                // A line without moredetails gets an empty stockTransferMore in the copy, so the
                // copy's moredetails is never null.
                result.moredetails = o_moredetails ?? new stockTransferMore();
                result.SyncUoMReference(o_uom);

                // These four values are written back last, so the copy ends up with this line's
                // numbers whatever the moredetails and UoM assignments above do to them.
                result.stock = o_stock;
                result.quantity = o_quantity;
                result.BPrice = o_bprice;
                result.priceqty = o_priceqty;

                return result;
            }


            [JsonIgnore]
            public string VariantNameWithCode
            {
                get
                {
                    // The line's own variant name and code win. The selected item's variant is
                    // used only when the line has no name.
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

                    // Surrounding spaces and trailing colons are dropped, so "Size: " becomes
                    // "Size". A name that ends up empty gives an empty result even when a code
                    // exists.
                    variantName = (variantName ?? string.Empty).Trim().TrimEnd(':').Trim();
                    if (string.IsNullOrWhiteSpace(variantName)) return string.Empty;

                    variantCode = (variantCode ?? string.Empty).Trim();

                    // Include variant code when available
                    return string.IsNullOrEmpty(variantCode)
                        ? $"{variantName}"
                        : $"{variantName} : {variantCode}";
                }
            }


            private void UpdateSellingPriceTax(ItemsMain priceSource = null)
            {
                if (SelectedItem == null) return;

                priceSource ??= SelectedItem.moredetails.isUOM
                    ? (ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == SelectedItem.uidx) ?? SelectedItem)
                    : SelectedItem;

                // The selected item's VAT wins when it is positive. Otherwise the price source's
                // VAT is used.
                double taxPercent = SelectedItem.VAT > 0 ? SelectedItem.VAT : priceSource.VAT;
                var conv = TransferUoMConv;
                // A unit's own selling price is already per unit and is used as it stands.
                // Otherwise the base selling price is scaled, so 4 with a conversion of 6 gives 24
                // before tax.
                double priceExclTax = moredetails?.UoM?.IsUoM == true && moredetails.UoM.SPrice > 0
                    ? moredetails.UoM.SPrice
                    : priceSource.SellingPrice * conv;
                moredetails.TaxPer = taxPercent;
                // The result is rounded to the currency's decimal places, so totals built from it
                // stay at that precision.
                moredetails.SPWTax = Math.Round(ZendeRixHelper.TaxCalc(priceExclTax, taxPercent, true), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
                OnPropertyChanged(nameof(TaxPercent));
                OnPropertyChanged(nameof(SellingWTaxTotal));
            }


            public void EnsureSellingPriceTax()
            {
                if (SelectedItem == null) return;

                // A stored price with tax is kept as it is. Only a missing tax percent is filled
                // from the item's VAT, and only when that VAT is positive.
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
                    // Conversion priority is the chosen unit's Conv, then the item's bundle for
                    // unit-of-measure items, then 1. The result is never zero or negative, so
                    // prices scaled by it never collapse to 0 through the conversion.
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
                    // A line counts as a unit line when its chosen unit is flagged as one, or when
                    // a unit-of-measure item converts by more than 1.
                    return moredetails?.UoM?.IsUoM == true
                        || (SelectedItem?.moredetails?.isUOM == true && TransferUoMConv > 1d);
                }
            }


            [JsonIgnore]
            public string UomDisplayName
            {
                get
                {
                    if (!IsUomLine) return string.Empty;
                    return " (UoM)";
                }
            }


            
            
            
            [JsonIgnore]
            private ObservableCollection<InvoiceDataQtyUnits> _qtyUnits;


            [JsonIgnore]
            public double BaseQuantity
            {
                get
                {
                    // Unlike TransferUoMConv, there is no fallback to the bundle here. A missing
                    // or non-positive Conv counts as 1, so 3 units at a Conv of 12 give 36, and 3
                    // with no unit give 3.
                    var conv = moredetails?.UoM?.Conv ?? 1d;
                    if (conv <= 0) conv = 1d;
                    return quantity * conv;
                }
            }


            [JsonIgnore]
            public InvoiceDataQtyUnits SelectedQtyUnit
            {
                get => moredetails?.UoM;
                set
                {
                    if (value == null) return;
                    // A match on both name and conversion is preferred, then a match on name
                    // alone. The line always holds the entry from qtyUnits, not the object passed
                    // in.
                    var selected = qtyUnits.FirstOrDefault(x => string.Equals(x.UoM, value.UoM, StringComparison.OrdinalIgnoreCase) && x.Conv == value.Conv)
                                   ?? qtyUnits.FirstOrDefault(x => string.Equals(x.UoM, value.UoM, StringComparison.OrdinalIgnoreCase));
                    if (selected == null) return;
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


}


        public class SubCategorySingleModel : INotifyPropertyChanged, IDisposable
        {
            private string _category = string.Empty;
            /// <summary>
            /// After a save, this is compared with Sub to offer renaming items that use the old
            /// name. Leave it empty to skip that step.
            /// </summary>
            public string OldSubcatName { get; set; } = string.Empty;
            private string _main = string.Empty;
            private string _sub = string.Empty;
            private string _id;
            private string _printer = string.Empty;
            private string _printerId = string.Empty;
            private bool isSaving = false;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public string Category
            {
                get { return _category; }
                set
                {
                    if (_category == value) return;
                    _category = value;
                    OnPropertyChanged(nameof(Category));
                }
            }

            public string Id
            {
                get { return _id; }
                set
                {
                    if (_id == value) return;
                    _id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }

            public string Main
            {
                get { return _main; }
                set
                {
                    if (_main == value) return;
                    _main = value;
                    OnPropertyChanged(nameof(Main));
                }
            }
            public string Sub
            {
                get { return _sub; }
                set
                {
                    if (_sub == value) return;
                    _sub = value;
                    OnPropertyChanged(nameof(Sub));
                }
            }

            public string Printer
            {
                get { return _printer; }
                set
                {
                    if (_printer == value) return;
                    _printer = value;
                    OnPropertyChanged(nameof(Printer));
                }
            }

            public string PrinterId
            {
                get { return _printerId; }
                set
                {
                    if (_printerId == value) return;
                    _printerId = value;
                    // PrinterIdNames is derived from PrinterId, so both changes are raised;
                    // otherwise a bound display of the names would go stale.
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(PrinterIdNames));
                }
            }

            [JsonIgnore]
            public string PrinterIdNames => ResolvePrinterConfigNames(PrinterId);

            /// <summary>
            /// Raises the change without PrinterId changing, for when the names it resolves to may
            /// differ.
            /// </summary>
            public void RefreshPrinterIdNames()
            {
                OnPropertyChanged(nameof(PrinterIdNames));
            }
            public async Task<bool> SaveSubCategory(bool reloadList = true)
            {
                // isSaving is shared with DeleteSubCategory, so a save and a delete on the same
                // instance cannot run at once. Every validation exit below clears it before
                // returning.
                if (isSaving) return false;
                isSaving = true;
                if (string.IsNullOrEmpty(Category))
                {
                    MessageBox2.GetService().Alert("Please select any Category", "Category was null", ZendeRix.Constants.MessageType.Notification);
                    isSaving = false;
                    return false;
                }
                if (string.IsNullOrEmpty(Main))
                {
                    MessageBox2.GetService().Alert("Please enter Main category", "Main Category was null", ZendeRix.Constants.MessageType.Notification);
                    isSaving = false;
                    return false;
                }
                if (string.IsNullOrEmpty(Sub))
                {
                    MessageBox2.GetService().Alert("Please enter Sub category", "Sub Category was null", ZendeRix.Constants.MessageType.Notification);
                    isSaving = false;
                    return false;
                }
                // An edit does not update the row in place. It sends a delete by Id and a fresh
                // insert in one command string. With no Id, only the insert runs.
                string deleteItem = string.Empty;
                if (!string.IsNullOrEmpty(Id))
                {
                    deleteItem = " DELETE FROM `subcat` WHERE id = '" + PelbeVanDb.MEs(Id) + "'; ";
                }
                // An empty PrinterId is stored as SQL NULL. Printer is always quoted, so an empty
                // printer name is stored as ''.
                string printerIdSql = string.IsNullOrEmpty(PrinterId) ? "NULL" : "'" + PelbeVanDb.MEs(PrinterId) + "'";
                await PelbeVanDb.MySQLWorkAsync($"{deleteItem}" +
                      $"INSERT INTO `subcat` (`category`, `main`, `sub`, `printer`, `printer_id`) " +
                      $"VALUES ('{PelbeVanDb.MEs(Category)}', '{PelbeVanDb.MEs(Main)}', '{PelbeVanDb.MEs(Sub)}', '{PelbeVanDb.MEs(Printer)}', {printerIdSql});");
                _itemCategory.LastUpdated();

                // The rename offer runs only when a previous name is known and differs from Sub.
                // Items are matched on Category, Main and the old sub name together.
                if (OldSubcatName != Sub && !string.IsNullOrEmpty(OldSubcatName))
                {
                    var count = await PelbeVanDb.MySQLStringAsync($"SELECT COUNT(`UID`) FROM `items` WHERE `Category` = '{PelbeVanDb.MEs(Category)}' AND `main` = '{PelbeVanDb.MEs(Main)}' AND `sub` = '{PelbeVanDb.MEs(OldSubcatName)}' ");
                    // The prompt appears only when the count is not the string "0". Declining
                    // leaves items under the old sub name while the subcat row already carries the
                    // new one.
                    bool changeItemSub = count != "0"
                        ? (await MessageBox2.GetService().ShowMD($"{count} items found in items list with category name as {OldSubcatName}.\nDo you want to change this to {Sub}?", "Change sub category", Constants.MessageBoxButton.YesNo)) == Constants.MessageBoxResult.Yes
                        : false;
                    if (changeItemSub)
                    {
                        // Every renamed item gets the same last_updated epoch, taken from local
                        // DateTime.Now.
                        int epoch = PelbeVanHelper1.TimeToEpoch(DateTime.Now);
                        await PelbeVanDb.MySQLWorkAsync($" UPDATE  `items` SET `sub` = '{PelbeVanDb.MEs(Sub)}', `last_updated` = '{epoch}' WHERE `Category` = '{PelbeVanDb.MEs(Category)}' AND `main` = '{PelbeVanDb.MEs(Main)}' AND `sub` = '{PelbeVanDb.MEs(OldSubcatName)}'; ");
                    }
                }
                // Pass false when saving several rows, and reload once afterwards.
                if (reloadList)
                {
                    _itemCategory.LoadCategories();
                }
                isSaving = false;
                return true;
            }
            /// <summary>
            /// Returns silently when a save or delete is running, or when Id, Category, Main or Sub
            /// is empty. Exceptions are shown through Debug and clear isSaving, so the instance can
            /// be used again.
            /// </summary>
            public async Task DeleteSubCategory(bool reloadList = true)
            {
                if (isSaving) return;
                isSaving = true;
                try
                {
                    if (string.IsNullOrEmpty(Id))
                    {
                        isSaving = false;
                        return;
                    }
                    if (string.IsNullOrEmpty(Category))
                    {
                        isSaving = false;
                        return;
                    }
                    if (string.IsNullOrEmpty(Main))
                    {
                        isSaving = false;
                        return;
                    }
                    if (string.IsNullOrEmpty(Sub))
                    {
                        isSaving = false;
                        return;
                    }
                    // Declining leaves the database and the list untouched.
                    if ((await MessageBox2.GetService().ShowMD("Are you sure delete this item", "Delete sub cat", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.Question)) == Constants.MessageBoxResult.Yes)
                    {
                        // This deletes by Id only; items that still use this sub name are not
                        // changed.
                        await PelbeVanDb.MySQLWorkAsync(" DELETE FROM subcat WHERE id = '" + PelbeVanDb.MEs(Id) + "' ");
                        MessageBox2.GetService().ShowS(Sub + " is DELETED");

                        await _itemCategory.LastUpdated();
                        if (reloadList)
                        {
                            _itemCategory.LoadCategories();
                        }
                    }
                    isSaving = false;
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message);
                    isSaving = false;
                }
            }
            /// <summary>
            /// MemberwiseClone also copies isSaving and the PropertyChanged delegate field. The
            /// copy therefore notifies the same subscribers as the original, with the copy as
            /// sender.
            /// </summary>
            public SubCategorySingleModel ShallowCopy()
            {
                return (SubCategorySingleModel)this.MemberwiseClone();
            }
            /// <summary>
            /// Only these four are cleared; Printer, PrinterId and OldSubcatName keep their values.
            /// Each assignment raises PropertyChanged when the value actually changes.
            /// </summary>
            public void Dispose()
            {
                Category = string.Empty;
                Id = string.Empty;
                Main = string.Empty;
                Sub = string.Empty;
            }
        }

        public class CategoryMoreDetails : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private ItemImg _image;
            public ItemImg ImageCategory
            {
                // The getter never returns null: reading it, including from
                // ShouldSerializeImageCategory, creates an empty ItemImg when none is set.
                get { return _image ?? (_image = new ItemImg()); }
                set
                {
                    if (_image == value) return;
                    _image = value;
                    OnPropertyChanged(nameof(ImageCategory));
                }
            }
            /// <summary>
            /// Newtonsoft calls ShouldSerialize&lt;Name&gt; by convention. The image is left out
            /// when it serializes to "{}" under the shared settings.
            /// </summary>
            public bool ShouldSerializeImageCategory()
            {
                return JsonConvert.SerializeObject(ImageCategory, ZendeRixHelper.JsonSettings) != "{}";
            }
            private bool _isOnline;
            [DefaultValue(false)]
            public bool OnlineImage
            {
                get { return _isOnline; }
                set
                {
                    if (_isOnline == value) return;
                    _isOnline = value;
                    OnPropertyChanged(nameof(OnlineImage));
                }
            }
            private bool _trending;
            [DefaultValue(false)]
            public bool Trending
            {
                get { return _trending; }
                set { if (_trending == value) return; _trending = value; OnPropertyChanged(nameof(Trending)); }
            }

            /// <summary>
            /// An auto-property serves as the backing store; it behaves the same as a field here.
            /// </summary>
            private string _onlineCatId { get; set; } = string.Empty;
            [DefaultValue("")]
            public string onlineCatId
            {
                get { return _onlineCatId; }
                set
                {
                    if (_onlineCatId == value) return;
                    _onlineCatId = value;
                    OnPropertyChanged(nameof(onlineCatId));
                }
            }
            [DefaultValue("")]
            public string GalnorioId { get; set; } = string.Empty;
            [DefaultValue(0)]
            public int EvdavexId { get; set; }
            /// <summary>
            /// A plain MemberwiseClone would share the ImageCategory instance. It is swapped for
            /// the image's own ShallowCopy. Assigning it goes through the setter, which raises
            /// PropertyChanged to the handlers copied from the original.
            /// </summary>
            public CategoryMoreDetails ShallowCopy()
            {
                CategoryMoreDetails tempShallowCopy = (CategoryMoreDetails)this.MemberwiseClone();
                tempShallowCopy.ImageCategory = ImageCategory.ShallowCopy();
                return tempShallowCopy;
            }
            /// <summary>
            /// Each value goes back to the one named in its DefaultValue attribute. The image is
            /// disposed, but the same instance stays attached.
            /// </summary>
            public void Dispose()
            {
                ImageCategory?.Dispose();
                Trending = false;
                OnlineImage = false;
                onlineCatId = string.Empty;
                EvdavexId = 0;
                GalnorioId = string.Empty;
            }
        

            private bool _posOff;


            [DefaultValue(false)]
            public bool PosOff
            {
                get => _posOff;
                set
                {
                    if (_posOff == value) return;
                    _posOff = value;
                    OnPropertyChanged();
                }
            }
}

        public class StockTransList : IDisposable, INotifyPropertyChanged
        {
            private bool _isEditing;
            private StockTransSingle _stockTr;
            private bool _autoadd;
            private TransferMore _transMore;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public bool IsEditing
            {
                get { return _isEditing; }
                set
                {
                    if (_isEditing == value) return;
                    _isEditing = value;
                    OnPropertyChanged(nameof(IsEditing));
                }
            }
            /// <summary>
            /// The entry being edited is not serialized; only committed entries in list are.
            /// </summary>
            [JsonIgnore]
            public StockTransSingle stocktr
            {
                get { return _stockTr ?? (_stockTr = new StockTransSingle()); }
                set
                {
                    if (_stockTr == value) return;
                    _stockTr = value;
                    OnPropertyChanged(nameof(stocktr));
                }
            }
            /// <summary>
            /// The copy must be taken before Dispose, because Dispose resets the same stocktr
            /// instance that is reused for the next entry. totalQty has no notification of its own,
            /// so it is raised by hand after each change made here.
            /// </summary>
            public void AddList()
            {
                list.Add(stocktr.ShallowCopy());
                stocktr.Dispose();
                OnPropertyChanged(nameof(totalQty));
            }
            /// <summary>
            /// The caller's entry is disposed after being copied, so the caller must not rely on
            /// its values afterwards.
            /// </summary>
            public void AddList(StockTransSingle entry)
            {
                list.Add(entry.ShallowCopy());
                entry.Dispose();
                OnPropertyChanged(nameof(totalQty));
            }

            public void ClearList()
            {
                list.Clear();
                OnPropertyChanged(nameof(totalQty));
            }
            /// <summary>
            /// This is recomputed on every read and is 0 for an empty list. Items added straight to
            /// list, or a whole new list assigned, do not raise a totalQty change.
            /// </summary>
            public double totalQty => list.Sum(x => x.quantity);

            public bool autoadd
            {
                get { return _autoadd; }
                set
                {
                    if (_autoadd == value) return;
                    _autoadd = value;
                    OnPropertyChanged(nameof(autoadd));
                }
            }
            public TransferMore transMore
            {
                get { return _transMore ?? (_transMore = new TransferMore()); }
                set
                {
                    if (_transMore == value) return;
                    _transMore = value;
                    OnPropertyChanged(nameof(transMore));
                }
            }
            public void Dispose()
            {
                list.Clear();
                transMore?.Dispose();
                IsEditing = false;
                autoadd = false;
            }
            public ObservableCollection<StockTransSingle> list { get; set; } = new ObservableCollection<StockTransSingle>();
        }

        public class stockTransferMore : IDisposable, INotifyPropertyChanged
        {
            private SalesModel.InvoiceDataQtyUnits _uom;
            private string _centralSyncId = string.Empty;
            private double _bp;
            private double _sp;
            private double _tx;
            private string _tm = string.Empty;
            private string _idx = string.Empty;
            private bool _UpdatePrice;
            private string _locName = "Main Stock";
            private string _locId = "";
            private string _vName = string.Empty;
            private string _vCode = string.Empty;
            private int _vIdx;
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [DefaultValue(null)]
            public SalesModel.InvoiceDataQtyUnits UoM
            {
                get { return _uom; }
                set
                {
                    if (_uom != value)
                    {
                        _uom = value;
                        OnPropertyChanged(nameof(UoM));
                    }
                }
            }
            [DefaultValue("")]
            public string CentralSyncId
            {
                get { return _centralSyncId; }
                set
                {
                    if (_centralSyncId == value) return;
                    _centralSyncId = value;
                    OnPropertyChanged(nameof(CentralSyncId));
                }
            }
            [DefaultValue(0d)]
            public double bp
            {
                get { return _bp; }
                set
                {
                    if (_bp != value)
                    {
                        _bp = value;
                        OnPropertyChanged(nameof(bp));
                    }
                }
            }
            [DefaultValue(0d)]
            public double sp
            {
                get { return _sp; }
                set
                {
                    if (_sp != value)
                    {
                        _sp = value;
                        OnPropertyChanged(nameof(sp));
                    }
                }
            }
            [DefaultValue(0d)]
            public double tx
            {
                // The getter rounds to CurrencyDecimal places, but the field keeps full precision,
                // and the setter compares the unrounded value. With 2 decimals, 12.3456 reads back
                // as 12.35. Math.Round defaults to round-half-to-even, so 0.125 reads as 0.12, not
                // 0.13.
                get { return Math.Round(_tx, PelbevanPref._runtime._CurrencyList.CurrencyDecimal); }
                set
                {
                    if (_tx != value)
                    {
                        _tx = value;
                        OnPropertyChanged(nameof(tx));
                    }
                }
            }
            [DefaultValue("")]
            public string tm
            {
                get { return _tm; }
                set
                {
                    if (_tm != value)
                    {
                        _tm = value;
                        OnPropertyChanged(nameof(tm));
                    }
                }
            }
            [DefaultValue("")]
            public string idx
            {
                get { return _idx; }
                set
                {
                    if (_idx != value)
                    {
                        _idx = value;
                        OnPropertyChanged(nameof(idx));
                    }
                }
            }
            [DefaultValue(false)]
            public bool UpdatePrice
            {
                get { return _UpdatePrice; }
                set
                {
                    if (_UpdatePrice == value) return;
                    _UpdatePrice = value;
                    OnPropertyChanged(nameof(UpdatePrice));
                }
            }
            /// <summary>
            /// DefaultValueHandling.Include makes Newtonsoft write LocName and LocId even when they
            /// equal their defaults. "Main Stock" and "" therefore still appear in the JSON.
            /// </summary>
            [DefaultValue("Main Stock")]
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
            public string LocName
            {
                get { return _locName; }
                set
                {
                    if (_locName != value)
                    {
                        _locName = value;
                        OnPropertyChanged(nameof(LocName));
                    }
                }
            }
            [DefaultValue("")]
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
            public string LocId
            {
                get { return _locId; }
                set
                {
                    if (_locId != value)
                    {
                        _locId = value;
                        OnPropertyChanged(nameof(LocId));
                    }
                }
            }
            [DefaultValue("")]
            public string VName
            {
                get { return _vName; }
                set
                {
                    if (_vName != value)
                    {
                        _vName = value;
                        OnPropertyChanged(nameof(VName));
                    }
                }
            }
            [DefaultValue("")]
            public string VCode
            {
                get { return _vCode; }
                set
                {
                    if (_vCode != value)
                    {
                        _vCode = value;
                        OnPropertyChanged(nameof(VCode));
                    }
                }
            }
            [DefaultValue(0)]
            public int VIdx
            {
                get { return _vIdx; }
                set
                {
                    if (_vIdx != value)
                    {
                        _vIdx = value;
                        OnPropertyChanged(nameof(VIdx));
                    }
                }
            }
            /// <summary>
            /// LocName returns to "Main Stock", not to an empty string, matching its DefaultValue.
            /// </summary>
            public void Dispose()
            {
                UoM = null;
                CentralSyncId = string.Empty;
                bp = 0;
                sp = 0;
                tx = 0;
                tm = string.Empty;
                idx = string.Empty;
                UpdatePrice = false;
                LocId = string.Empty;
                LocName = "Main Stock";
                VName = string.Empty;
                VCode = string.Empty;
                VIdx = 0;
            }
            /// <summary>
            /// UoM is replaced with its own ShallowCopy so the clone does not share it; a null UoM
            /// stays null. As with any MemberwiseClone here, the clone keeps the original's event
            /// subscribers.
            /// </summary>
            public stockTransferMore ShallowCopy()
            {
                stockTransferMore temp = (stockTransferMore)this.MemberwiseClone();
                temp.UoM = UoM?.ShallowCopy();
                return temp;
            }
        

            private double _taxPer;

            [DefaultValue(0.0)]
            public double TaxPer
            {
                get => _taxPer;
                set
                {
                    if (_taxPer != value) { _taxPer = value; OnPropertyChanged(); }
                }
            }


            private double _spWTax;

            [DefaultValue(0.0)]
            public double SPWTax { get => _spWTax; set { if (_spWTax != value) { _spWTax = value; OnPropertyChanged(); } } }


            private double _spWTaxTotal;

            [DefaultValue(0.0)]
            public double SPWTaxTotal { get => _spWTaxTotal; set { if (_spWTaxTotal != value) { _spWTaxTotal = value; OnPropertyChanged(); } } }

            [DefaultValue("")]
            public string VType
            {
                get => _vType;
                set
                {
                    if (_vType == value) return;
                    _vType = value;
                    OnPropertyChanged();
                }
            }


            [DefaultValue("")]
            public string VCentralSyncId
            {
                get => _vCentralSyncId;
                set
                {
                    if (_vCentralSyncId == value) return;
                    _vCentralSyncId = value;
                    OnPropertyChanged();
                }
            }



            private bool _vSingleCode;

            [DefaultValue(false)]
            public bool VSingleCode
            {
                get => _vSingleCode;
                set
                {
                    if (_vSingleCode == value) return;
                    _vSingleCode = value;
                    OnPropertyChanged();
                }
            }


            private bool _vMultiCode;

            [DefaultValue(false)]
            public bool VMultiCode
            {
                get => _vMultiCode;
                set
                {
                    if (_vMultiCode == value) return;
                    _vMultiCode = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(StockVariantId));
                }
            }


            private bool _variantStock;

            [DefaultValue(false)]
            public bool VariantStock
            {
                get => _variantStock;
                set
                {
                    if (_variantStock == value) return;
                    _variantStock = value;
                    OnPropertyChanged();
                }
            }

            [JsonIgnore]
            public string StockVariantId { get => VIdx == 0 ? string.Empty : VMultiCode && !string.IsNullOrEmpty(VCode) ? $"{VIdx}✰{VCode}" : VIdx.ToString(); }

            private string _vType = string.Empty;

            private string _vCentralSyncId = string.Empty;
}


        /// <summary>
        /// c holds the values of b not in a, and d holds the values of a not in b. Both are null
        /// when either array is null. Except returns distinct values, so a = {1,2,2,3}, b = {2,4,4}
        /// gives c = {4} and d = {1,3}. Both are rebuilt on every read.
        /// </summary>
        public class ItemsUidComp : IDisposable
        {
            public int[] a { get; set; } = new int[0];
            public int[] b { get; set; } = new int[0];
            public int[] c
            {
                get
                {
                    if (a != null && b != null)
                    {
                        return b.Except(a).ToArray();
                    }
                    return null;
                }
            }
            public int[] d
            {
                get
                {
                    if (a != null && b != null)
                    {
                        return a.Except(b).ToArray();
                    }
                    return null;
                }
            }
            public void Dispose() { }
        }

        /// <summary>
        /// Only some properties raise PropertyChanged. StockNo, MiniStock, MaxStock, RacLocation,
        /// ArticleNo, FoodType, the duration and reminder fields, and AC are plain auto-properties.
        /// </summary>
        public partial class StockdetailsMd : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            [DefaultValue("")]
            public string StockNo { get; set; } = string.Empty;
            [DefaultValue("")]
            public string MiniStock { get; set; } = string.Empty;
            [DefaultValue("")]
            public string MaxStock { get; set; } = string.Empty;
            [DefaultValue("")]
            public string RacLocation { get; set; } = string.Empty;
            /// <summary>The item's stock at hand, filled in at run time (not saved).</summary>
            [JsonIgnore]
            public double Stock { get; set; }
            String _Pattern = string.Empty;
            [DefaultValue("")]
            public string Pattern
            {
                get { return _Pattern; }
                set
                {
                    if (_Pattern == value) return;
                    _Pattern = value;
                    OnPropertyChanged(nameof(Pattern));
                }
            }
            string _Part = string.Empty;
            [DefaultValue("")]
            public string Part
            {
                get { return _Part; }
                set
                {
                    if (_Part == value) return;
                    _Part = value;
                    OnPropertyChanged(nameof(Part));
                }
            }
            string _Colour = string.Empty;
            [DefaultValue("")]
            public string Colour
            {
                get { return _Colour; }
                set
                {
                    if (_Colour == value) return;
                    _Colour = value;
                    OnPropertyChanged(nameof(Colour));
                }
            }

            [DefaultValue("")]
            public string ArticleNo { get; set; } = string.Empty;
            [DefaultValue("None")]
            public string FoodType { get; set; } = "None";
            [DefaultValue("mm")]
            public string DurationUnit { get; set; } = "mm";
            [DefaultValue(0)]
            public int TimeSpan { get; set; }
            [DefaultValue("dd")]
            public string ReminderUnit { get; set; } = "dd";
            [DefaultValue(0)]
            public int ReminderDays { get; set; }
            private string _nick = string.Empty;
            [DefaultValue("")]
            public string nick
            {
                get { return _nick; }
                set
                {
                    if (_nick == value) return;
                    _nick = value;
                    OnPropertyChanged(nameof(nick));
                }
            }
            private bool _fav;
            [DefaultValue(false)]
            public bool fav
            {
                get { return _fav; }
                set
                {
                    if (_fav == value) return;
                    _fav = value;
                    OnPropertyChanged(nameof(fav));
                }
            }
            private bool _hot;
            [DefaultValue(false)]
            public bool hot
            {
                get { return _hot; }
                set
                {
                    if (_hot == value) return;
                    _hot = value;
                    OnPropertyChanged(nameof(hot));
                }
            }
            private bool _sp;
            [DefaultValue(false)]
            public bool sp
            {
                get { return _sp; }
                set
                {
                    if (_sp == value) return;
                    _sp = value;
                    OnPropertyChanged(nameof(sp));
                }
            }
            [DefaultValue(0d)]
            public double AC { get; set; }
            private string _DimenUnit = "mm";
            [DefaultValue("mm")]
            public string DimenUnit
            {
                get { return _DimenUnit; }
                set
                {
                    if (_DimenUnit == value) return;
                    _DimenUnit = value;
                    OnPropertyChanged(nameof(DimenUnit));
                }
            }
            private double _Length;
            [DefaultValue(0d)]
            public double Length
            {
                get { return _Length; }
                set
                {
                    if (_Length == value) return;
                    _Length = value;
                    OnPropertyChanged(nameof(Length));
                }
            }
            private double _Width;
            [DefaultValue(0d)]
            public double Width
            {
                get { return _Width; }
                set
                {
                    if (_Width == value) return;
                    _Width = value;
                    OnPropertyChanged(nameof(Width));
                }
            }
            private double _Height;
            [DefaultValue(0d)]
            public double Height
            {
                get { return _Height; }
                set
                {
                    if (_Height == value) return;
                    _Height = value;
                    OnPropertyChanged(nameof(Height));
                }
            }
            private string _WeightUnit = "g";
            [DefaultValue("g")]
            public string WeightUnit
            {
                get { return _WeightUnit; }
                set
                {
                    if (_WeightUnit == value) return;
                    _WeightUnit = value;
                    OnPropertyChanged(nameof(WeightUnit));
                }
            }
            private double _NetWeight;
            [DefaultValue(0d)]
            public double NetWeight
            {
                get { return _NetWeight; }
                set
                {
                    if (_NetWeight == value) return;
                    _NetWeight = value;
                    OnPropertyChanged(nameof(NetWeight));
                }
            }
            private double _GrossWeight;
            [DefaultValue(0d)]
            public double GrossWeight
            {
                get { return _GrossWeight; }
                set
                {
                    if (_GrossWeight == value) return;
                    _GrossWeight = value;
                    OnPropertyChanged(nameof(GrossWeight));
                }
            }
            /// <summary>
            /// Strings and numbers here are immutable or copied by value. The clone still shares
            /// the original's PropertyChanged subscribers.
            /// </summary>
            public StockdetailsMd ShallowCopy()
            {
                return (StockdetailsMd)this.MemberwiseClone();
            }
            /// <summary>
            /// Each property returns to the value in its DefaultValue attribute.
            /// </summary>
            public void Dispose()
            {
                StockNo = string.Empty;
                MiniStock = string.Empty;
                MaxStock = string.Empty;
                RacLocation = string.Empty;
                Pattern = string.Empty;
                Part = string.Empty;
                Colour = string.Empty;
                ArticleNo = string.Empty;
                FoodType = "None";
                DurationUnit = "mm";
                TimeSpan = 0;
                ReminderDays = 0;
                ReminderUnit = "dd";
                nick = string.Empty;
                fav = false;
                hot = false;
                sp = false;
                AC = 0;
                DimenUnit = "mm";
                Length = 0;
                Width = 0;
                Height = 0;
                WeightUnit = "g";
                NetWeight = 0;
                GrossWeight = 0;
            }

            /// <summary>The item's total stock in (purchases, transfers in ...), filled in at run time (not saved).</summary>
            [JsonIgnore]
            public double iQty { get; set; }

            /// <summary>The item's total stock out (sales, transfers out ...), filled in at run time (not saved).</summary>
            [JsonIgnore]
            public double sQty { get; set; }
        }

        public partial class EcomDetails : IDisposable, INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private EcomItem _wa;
            /// <summary>
            /// Like each channel here, the getter creates an empty EcomItem when unset, so it never
            /// returns null. Its ShouldSerialize method leaves the channel out of JSON when it
            /// serializes to "{}".
            /// </summary>
            public EcomItem WA
            {
                get { return _wa ?? (_wa = new EcomItem()); }
                set
                {
                    if (_wa == value) return;
                    _wa = value;
                    OnPropertyChanged(nameof(WA));
                }
            }
            public bool ShouldSerializeWA()
            {
                return JsonConvert.SerializeObject(WA, ZendeRixHelper.JsonSettings) != "{}";
            }
            private EcomItem _ecwid;
            public EcomItem Ecwid
            {
                get { return _ecwid ?? (_ecwid = new EcomItem()); }
                set
                {
                    if (_ecwid == value) return;
                    _ecwid = value;
                    OnPropertyChanged(nameof(Ecwid));
                }
            }
            public bool ShouldSerializeEcwid()
            {
                return JsonConvert.SerializeObject(Ecwid, ZendeRixHelper.JsonSettings) != "{}";
            }
            private EcomItem _valtero;
            public EcomItem Valtero
            {
                get { return _valtero ?? (_valtero = new EcomItem()); }
                set
                {
                    if (_valtero == value) return;
                    _valtero = value;
                    OnPropertyChanged(nameof(Valtero));
                }
            }
            public bool ShouldSerializeValtero()
            {
                return JsonConvert.SerializeObject(Valtero, ZendeRixHelper.JsonSettings) != "{}";
            }
            private EcomItem _woo;
            private EcomItem _zomato;
            private EcomItem _Swiggy;
            private EcomItem _Nordatia;
            private EcomItem _evdavex;
            private EcomItem _shopify;
            private EcomItem _galnorio;
        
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

            private EcomItem _pelneNex;

            public EcomItem PelneNex { get => _pelneNex ?? (_pelneNex = new EcomItem()); set { if (_pelneNex == value) return; _pelneNex = value; OnPropertyChanged(); } }

            public bool ShouldSerializePelneNex() { return JsonConvert.SerializeObject(PelneNex, ZendeRixHelper.JsonSettings) != "{}"; }

            private EcomItem _hungerStation;

            public EcomItem HungerStation { get => _hungerStation ?? (_hungerStation = new EcomItem()); set { if (_hungerStation == value) return; _hungerStation = value; OnPropertyChanged(); } }

            public bool ShouldSerializeHungerStation() { return JsonConvert.SerializeObject(HungerStation, ZendeRixHelper.JsonSettings) != "{}"; }

            private EcomItem _talabat;

            public EcomItem Talabat { get => _talabat ?? (_talabat = new EcomItem()); set { if (_talabat == value) return; _talabat = value; OnPropertyChanged(); } }

            public bool ShouldSerializeTalabat() { return JsonConvert.SerializeObject(Talabat, ZendeRixHelper.JsonSettings) != "{}"; }

            private EcomItem _uberEats;

            public EcomItem UberEats { get => _uberEats ?? (_uberEats = new EcomItem()); set { if (_uberEats == value) return; _uberEats = value; OnPropertyChanged(); } }

            public bool ShouldSerializeUberEats() { return JsonConvert.SerializeObject(UberEats, ZendeRixHelper.JsonSettings) != "{}"; }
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
                    // Price is left as stored rather than derived at zero tax.
                    if (!IsDeserializing)
                        _Price = TaxCalc(value, TotalTax, true);
                    PriceChange();
                }
            }

            /// <summary>
            /// Newtonsoft calls these around population, so the stored Price survives the
            /// PriceWithoutTax that follows it in the JSON.
            /// </summary>
            [System.Runtime.Serialization.OnDeserializing]
            internal void OnDeserializing(System.Runtime.Serialization.StreamingContext context) => IsDeserializing = true;

            [System.Runtime.Serialization.OnDeserialized]
            internal void OnDeserialized(System.Runtime.Serialization.StreamingContext context) => IsDeserializing = false;

            bool IsDeserializing;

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
        
        private string _uid = "";

        /// <summary>
        /// Null is stored as an empty string, so UID never returns null.
        /// </summary>
        public string UID { get => _uid; set { if (_uid != value) { _uid = value ?? ""; OnPropertyChanged("UID"); } } }

        public string Code { get => _code; set { if (_code != value) { _code = value; OnPropertyChanged("Code"); } } }

        public string SecretCode { get => _secretCode; set { if (_secretCode != value) { _secretCode = value; OnPropertyChanged("SecretCode"); } } }

        public string Name { get => _name; set { if (_name != value) { _name = value; OnPropertyChanged("Name"); } } }

        private string _description = string.Empty;

        public string Description { get => _description; set { if (_description != value) { _description = value; OnPropertyChanged("Description"); } } }

        public string HSNCode { get => _hsnCode; set { if (_hsnCode != value) { _hsnCode = value; OnPropertyChanged("HSNCode"); } } }

        public string PartNo { get => _partNo; set { if (_partNo != value) { _partNo = value; OnPropertyChanged("PartNo"); } } }

        public double BuyingPrice { get => _buyingPrice; set { if (_buyingPrice != value) { _buyingPrice = value; OnPropertyChanged("BuyingPrice"); } } }

        public string UnitOfMeasure { get => _unitOfMeasure; set { if (_unitOfMeasure != value) { _unitOfMeasure = value; OnPropertyChanged("UnitOfMeasure"); } } }

        public string Company { get => _company; set { if (_company != value) { _company = value; OnPropertyChanged("Company"); } } }

        public string Size { get => _size; set { if (_size != value) { _size = value; OnPropertyChanged("Size"); } } }

        public string Supplier { get => _supplier; set { if (_supplier != value) { _supplier = value; OnPropertyChanged("Supplier"); } } }

        public string Brand { get => _brand; set { if (_brand != value) { _brand = value; OnPropertyChanged("Brand"); } } }

        public string Category { get => _category; set { if (_category != value) { _category = value; OnPropertyChanged("Category"); } } }

        public string RacLocation { get => _racLocation; set { if (_racLocation != value) { _racLocation = value; OnPropertyChanged("RacLocation"); } } }

        public double Tax { get => _tax; set { if (_tax != value) { _tax = value; OnPropertyChanged("Tax"); } } }

        public double Cost { get => _cost; set { if (_cost != value) { _cost = value; OnPropertyChanged("Cost"); } } }

        public double SPrice { get => _sPrice; set { if (_sPrice != value) { _sPrice = value; OnPropertyChanged("SPrice"); } } }

        public double OPrice { get => _oPrice; set { if (_oPrice != value) { _oPrice = value; OnPropertyChanged("OPrice"); } } }

        public double WPrice { get => _wPrice; set { if (_wPrice != value) { _wPrice = value; OnPropertyChanged("WPrice"); } } }

        public double MRP { get => _mrp; set { if (_mrp != value) { _mrp = value; OnPropertyChanged("MRP"); } } }

        public double IQty { get => _iQty; set { if (_iQty != value) { _iQty = value; OnPropertyChanged("IQty"); } } }

        public double SQty { get => _sQty; set { if (_sQty != value) { _sQty = value; OnPropertyChanged("SQty"); } } }

        public double Stock { get => _stock; set { if (_stock != value) { _stock = value; OnPropertyChanged("Stock"); } } }

        private string _locationName = string.Empty;

        public string Location_Name { get => _locationName; set { if (_locationName != value) { _locationName = value; OnPropertyChanged("Location_Name"); } } }

        private string _vname = string.Empty;

        public string Variant_Name { get => _vname; set { if (_vname != value) { _vname = value; OnPropertyChanged("Variant_Name"); } } }

        private string _batch_id = string.Empty;

        public string Batch_Id { get => _batch_id; set { if (_batch_id != value) { _batch_id = value; OnPropertyChanged("Batch_Id"); } } }

        public double Actual_Stock { get => _actualStock; set { if (_actualStock != value) { _actualStock = value; OnPropertyChanged("Actual_Stock"); } } }


        public double TotalCost { get => _totalcost; set { if (_totalcost != value) { _totalcost = value; OnPropertyChanged("TotalCost"); } } }

        /// <summary>
        /// MemberwiseClone copies every field as it stands, including the PropertyChanged
        /// subscribers.
        /// </summary>
        public ItemStockPrintModel ShallowCopy()
        {
            return (ItemStockPrintModel)this.MemberwiseClone();
        }
}



    /// <summary>
    /// Print row for the item list. Every member is a string or a double, so ShallowCopy yields a
    /// fully independent copy apart from shared event subscribers.
    /// </summary>
    public class ItemListPrintModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // uid
        private string _uid = "";
        /// <summary>
        /// Null is stored as an empty string, so UID never returns null.
        /// </summary>
        public string UID { get => _uid; set { if (_uid != value) { _uid = value ?? ""; OnPropertyChanged("UID"); } } }

        // code
        private string _code;
        public string Code { get => _code; set { if (_code != value) { _code = value; OnPropertyChanged("Code"); } } }

        private string _secretCode;
        public string SecretCode { get => _secretCode; set { if (_secretCode != value) { _secretCode = value; OnPropertyChanged("SecretCode"); } } }

        // name
        private string _name;
        public string Name { get => _name; set { if (_name != value) { _name = value; OnPropertyChanged("Name"); } } }

        private string _description = string.Empty;
        public string Description { get => _description; set { if (_description != value) { _description = value; OnPropertyChanged("Description"); } } }

        // hsn code
        private string _hsnCode;
        public string HSNCode { get => _hsnCode; set { if (_hsnCode != value) { _hsnCode = value; OnPropertyChanged("HSNCode"); } } }

        // part no
        private string _partNo;
        public string PartNo { get => _partNo; set { if (_partNo != value) { _partNo = value; OnPropertyChanged("PartNo"); } } }

        // buying price
        private double _buyingPrice;
        public double BuyingPrice { get => _buyingPrice; set { if (_buyingPrice != value) { _buyingPrice = value; OnPropertyChanged("BuyingPrice"); } } }

        // unit of measure
        private string _unitOfMeasure;
        public string UnitOfMeasure { get => _unitOfMeasure; set { if (_unitOfMeasure != value) { _unitOfMeasure = value; OnPropertyChanged("UnitOfMeasure"); } } }

        // company
        private string _company;
        public string Company { get => _company; set { if (_company != value) { _company = value; OnPropertyChanged("Company"); } } }

        // size
        private string _size;
        public string Size { get => _size; set { if (_size != value) { _size = value; OnPropertyChanged("Size"); } } }

        // supplier
        private string _supplier;
        public string Supplier { get => _supplier; set { if (_supplier != value) { _supplier = value; OnPropertyChanged("Supplier"); } } }

        // brand
        private string _brand;
        public string Brand { get => _brand; set { if (_brand != value) { _brand = value; OnPropertyChanged("Brand"); } } }

        // category
        private string _category;
        public string Category { get => _category; set { if (_category != value) { _category = value; OnPropertyChanged("Category"); } } }

        // rac location
        private string _racLocation;
        public string RacLocation { get => _racLocation; set { if (_racLocation != value) { _racLocation = value; OnPropertyChanged("RacLocation"); } } }

        // tax
        private double _tax;
        public double Tax { get => _tax; set { if (_tax != value) { _tax = value; OnPropertyChanged("Tax"); } } }

        // cost
        private double _cost;
        public double Cost { get => _cost; set { if (_cost != value) { _cost = value; OnPropertyChanged("Cost"); } } }

        // sprice
        private double _sPrice;
        public double SPrice { get => _sPrice; set { if (_sPrice != value) { _sPrice = value; OnPropertyChanged("SPrice"); } } }

        // oprice
        private double _oPrice;
        public double OPrice { get => _oPrice; set { if (_oPrice != value) { _oPrice = value; OnPropertyChanged("OPrice"); } } }

        // wprice
        private double _wPrice;
        public double WPrice { get => _wPrice; set { if (_wPrice != value) { _wPrice = value; OnPropertyChanged("WPrice"); } } }

        // mrp
        private double _mrp;
        public double MRP { get => _mrp; set { if (_mrp != value) { _mrp = value; OnPropertyChanged("MRP"); } } }


        /// <summary>
        /// MemberwiseClone also copies the PropertyChanged delegate, so the copy notifies the same
        /// subscribers as the source.
        /// </summary>
        public ItemListPrintModel ShallowCopy()
        {
            return (ItemListPrintModel)this.MemberwiseClone();
        }


    }



    /// <summary>
    /// One stock-report row: an item's prices, quantities and tax, with taxed prices derived from
    /// them. It also holds the variant and per-location lists, plus visibility flags that follow
    /// the user's stock-report access rights.
    /// </summary>
    public class ItemStockModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // uid
        private string _uid = "";
        /// <summary>
        /// Null is stored as an empty string, so UID never returns null.
        /// </summary>
        public string UID { get => _uid; set { if (_uid != value) { _uid = value ?? ""; OnPropertyChanged("UID"); } } }

        // code
        private string _code;
        public string Code { get => _code; set { if (_code != value) { _code = value; OnPropertyChanged("Code"); } } }

        // name
        private string _name;
        public string Name { get => _name; set { if (_name != value) { _name = value; OnPropertyChanged("Name"); } } }

        private string _description = string.Empty;
        public string Description { get => _description; set { if (_description != value) { _description = value; OnPropertyChanged("Description"); } } }

        // hsn code
        private string _hsnCode;
        public string HSNCode { get => _hsnCode; set { if (_hsnCode != value) { _hsnCode = value; OnPropertyChanged("HSNCode"); } } }

        // part no
        private string _partNo;
        public string PartNo { get => _partNo; set { if (_partNo != value) { _partNo = value; OnPropertyChanged("PartNo"); } } }

        // buying price
        private double _buyingPrice;
        public double BuyingPrice { get => _buyingPrice; set { if (_buyingPrice != value) { _buyingPrice = value; OnPropertyChanged("BuyingPrice"); } } }

        // unit of measure
        private string _unitOfMeasure;
        public string UnitOfMeasure { get => _unitOfMeasure; set { if (_unitOfMeasure != value) { _unitOfMeasure = value; OnPropertyChanged("UnitOfMeasure"); } } }

        // company
        private string _company;
        public string Company { get => _company; set { if (_company != value) { _company = value; OnPropertyChanged("Company"); } } }

        // size
        private string _size;
        public string Size { get => _size; set { if (_size != value) { _size = value; OnPropertyChanged("Size"); } } }

        // supplier
        private string _supplier;
        public string Supplier { get => _supplier; set { if (_supplier != value) { _supplier = value; OnPropertyChanged("Supplier"); } } }

        // brand
        private string _brand;
        public string Brand { get => _brand; set { if (_brand != value) { _brand = value; OnPropertyChanged("Brand"); } } }

        // category
        private string _category;
        public string Category { get => _category; set { if (_category != value) { _category = value; OnPropertyChanged("Category"); } } }

        // rac location
        private string _racLocation;
        public string RacLocation { get => _racLocation; set { if (_racLocation != value) { _racLocation = value; OnPropertyChanged("RacLocation"); } } }

        // tax
        private double _tax;
        public double Tax { get => _tax; set { if (_tax != value) { _tax = value; OnPropertyChanged("Tax"); } } }


        // sprice
        private double _sPrice;
        public double SPrice { get => _sPrice; set { if (_sPrice != value) { _sPrice = value; OnPropertyChanged("SPrice"); } } }

        // oprice
        private double _oPrice;
        public double OPrice { get => _oPrice; set { if (_oPrice != value) { _oPrice = value; OnPropertyChanged("OPrice"); } } }

        // wprice
        private double _wPrice;
        public double WPrice { get => _wPrice; set { if (_wPrice != value) { _wPrice = value; OnPropertyChanged("WPrice"); } } }

        // mrp
        private double _mrp;
        public double MRP { get => _mrp; set { if (_mrp != value) { _mrp = value; OnPropertyChanged("MRP"); } } }

        private double _avgBp;
        public double AvgBp { get => _avgBp; set { if (_avgBp != value) { _avgBp = value; OnPropertyChanged("AvgBp"); } } }

        // iq
        private double _iQty;
        public double IQty { get => _iQty; set { if (_iQty != value) { _iQty = value; OnPropertyChanged("IQty"); } } }

        // sq
        private double _sQty;
        public double SQty { get => _sQty; set { if (_sQty != value) { _sQty = value; OnPropertyChanged("SQty"); } } }

        // stock
        private double _stock;
        public double Stock { get => _stock; set { if (_stock != value) { _stock = value; OnPropertyChanged("Stock"); } } }


        // cost
        private double _cost;
        public double Cost { get => _cost; set { if (_cost != value) { _cost = value; OnPropertyChanged("Cost"); } } }

        public ObservableCollection<LocationStockViewModel> locations { get; set; } = new ObservableCollection<LocationStockViewModel>();

        bool _viewButton;
        public bool ViewButtonIcons { get => _viewButton; set { if (_viewButton != value) { _viewButton = value; OnPropertyChanged("ViewButtonIcons"); } } }

        /// <summary>
        /// Tax is a percentage on top of the net price. BuyingPrice 200 with Tax 18 gives 200 + 200
        /// * 18 / 100 = 236. With Tax 0 the value equals the net price.
        /// </summary>
        public double BuyingWTax
        {
            get { return (this.BuyingPrice + (this.BuyingPrice * this.Tax / 100)); }

        }
        /// <summary>
        /// Same formula as BuyingWTax, applied to SPrice. SPrice 150 with Tax 5 gives 157.5.
        /// </summary>
        public double SPriceWTax
        {
            get { return (this.SPrice + (this.SPrice * this.Tax / 100)); }

        }
        /// <summary>
        /// Same formula, applied to OPrice.
        /// </summary>
        public double OPriceWTax
        {
            get { return (this.OPrice + (this.OPrice * this.Tax / 100)); }

        }
        /// <summary>
        /// Same formula, applied to WPrice.
        /// </summary>
        public double WPriceWTax
        {
            get { return (this.WPrice + (this.WPrice * this.Tax / 100)); }

        }
        /// <summary>
        /// The net price and the taxed price on two lines, for a two-row cell. BuyingPrice 200 with
        /// Tax 18 gives "200\n236". ToString is neither rounded nor fixed in culture, so 99.99 at
        /// 5% shows as 104.9895 with the current culture's decimal mark.
        /// </summary>
        public string BuyingPrices { get { return this.BuyingPrice.ToString() + "\n" + this.BuyingWTax.ToString(); } }
        public string SPrices { get { return this.SPrice.ToString() + "\n" + this.SPriceWTax.ToString(); } }
        public string OPrices { get { return this.OPrice.ToString() + "\n" + this.OPriceWTax.ToString(); } }
        public string WPrices { get { return this.WPrice.ToString() + "\n" + this.WPriceWTax.ToString(); } }

        /// <summary>
        /// Each column-visibility flag starts from the access limits as they stand when the
        /// instance is created. Later changes to those limits reach an existing instance only
        /// through its setter or Dispose.
        /// </summary>
        private bool _TaxVisible = PelbevanPref._accessLimit.StkRptPrv.Tax;
        public bool TaxVisible
        {
            get => _TaxVisible;
            set
            {
                if (_TaxVisible == value)
                    return;

                _TaxVisible = value;
                OnPropertyChanged("TaxVisible");
            }

        }

        private bool _CostVisible = PelbevanPref._accessLimit.StkRptPrv.Cost;
        public bool CostVisible
        {
            get => _CostVisible;
            set
            {
                if (_CostVisible == value)
                    return;

                _CostVisible = value;
                OnPropertyChanged("CostVisible");
            }
        }
        private bool _SupVisible = PelbevanPref._accessLimit.StkRptPrv.Supplier;
        public bool SupVisible
        {
            get => _SupVisible;
            set
            {
                if (_SupVisible == value)
                    return;

                _SupVisible = value;
                OnPropertyChanged("SupVisible");
            }

        }

        private bool _BuyPriceVisible = PelbevanPref._accessLimit.StkRptPrv.BuyingPrice;
        public bool BuyPriceVisible
        {
            get => _BuyPriceVisible;
            set
            {
                if (_BuyPriceVisible == value)
                    return;

                _BuyPriceVisible = value;
                OnPropertyChanged("BuyPriceVisible");
            }
        }
        private bool _varListVisible;
        public bool VariantListVisible
        {
            get => _varListVisible;
            set
            {
                if (_varListVisible == value)
                    return;

                _varListVisible = value;
                OnPropertyChanged("VariantListVisible");
            }
        }
        private ObservableCollection<MultiItemModel> _multiItems;
        public ObservableCollection<MultiItemModel> multiItems
        {
            // Created on first read, so this getter never returns null. Assigning null makes the
            // next read start a new empty collection, and the setter raises no change notice.
            get => _multiItems ?? (_multiItems = new ObservableCollection<MultiItemModel>());
            set
            {
                _multiItems = value;
            }
        }
        /// <summary>
        /// Excluded from Newtonsoft.Json serialization because it is derived from multiItems, which
        /// is serialized.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<MultiItemModel> VaariantList { get; set; }
        /// <summary>
        /// The list stores a shallow copy, so later top-level changes to the caller's object don't
        /// reach the stored item. VaariantList is rebuilt as a separate List of the variants with a
        /// non-empty VCode. It doesn't follow later changes to multiItems until this method runs
        /// again.
        /// </summary>
        public void AddVariantList(MultiItemModel multi)
        {
            multiItems?.Add(multi.ShallowCopy());
            if (this.multiItems.Count > 0)
            {
                VariantListVisible = true;
            }
            else
            {
                VariantListVisible = false;
            }
            // Rebuilt with ToList rather than left as a lazy Where, so bindings see a fixed
            // snapshot and the filter isn't re-run on every enumeration.
            VaariantList = multiItems.Where(x => !string.IsNullOrEmpty(x.VCode)).ToList();
            // VaariantList is an auto-property and the multiItems setter raises nothing, so both
            // are announced here by hand. VariantListVisible is raised again so views refresh even
            // when the flag kept its value.
            OnPropertyChanged("VaariantList");
            OnPropertyChanged("multiItems");
            OnPropertyChanged("VariantListVisible");
        }
        /// <summary>
        /// Stores a shallow copy of the location row. Adding to the ObservableCollection already
        /// raises CollectionChanged; the extra notice is for bindings to the locations property
        /// itself.
        /// </summary>
        public void AddLocationList(LocationStockViewModel viewModel)
        {
            locations.Add(viewModel.ShallowCopy());
            OnPropertyChanged("locations");
        }
        private MultiItemListModel _multiList;
        public MultiItemListModel MultiItemList
        {
            get => _multiList ?? (_multiList = new MultiItemListModel());
            set
            {
                // The casts to object force a reference comparison, so a user-defined == on
                // MultiItemListModel cannot decide whether a new instance is treated as a change.
                if ((object)_multiList == (object)value)
                    return;

                _multiList = value;
                OnPropertyChanged("MultiItemList");
            }
        }

        /// <summary>
        /// The WTax and Prices properties are computed and have no setter, so nothing announces
        /// them when a price or Tax changes. Call this after changing prices or tax so bound cells
        /// recompute. It also re-announces the stored fields and MultiItemList so a whole row
        /// refreshes at once.
        /// </summary>
        public void inputchange()
        {
            OnPropertyChanged("BuyingWTax");

            OnPropertyChanged("SPriceWTax");
            OnPropertyChanged("OPriceWTax");
            OnPropertyChanged("WPriceWTax");

            OnPropertyChanged("BuyingPrices");
            OnPropertyChanged("SPrices");
            OnPropertyChanged("OPrices");
            OnPropertyChanged("WPrices");
            OnPropertyChanged("Code");
            OnPropertyChanged("Name");
            OnPropertyChanged("HSNCode");
            OnPropertyChanged("PartNo");
            OnPropertyChanged("BuyingPrice");
            OnPropertyChanged("UnitOfMeasure");
            OnPropertyChanged("Company");
            OnPropertyChanged("Size");
            OnPropertyChanged("Supplier");
            OnPropertyChanged("Brand");
            OnPropertyChanged("Category");
            OnPropertyChanged("RacLocation");
            OnPropertyChanged("Tax");
            OnPropertyChanged("SPrice");
            OnPropertyChanged("OPrice");
            OnPropertyChanged("WPrice");
            OnPropertyChanged("MRP");
            OnPropertyChanged("IQty");
            OnPropertyChanged("SQty");
            OnPropertyChanged("Stock");
            OnPropertyChanged("AvgBp");
            OnPropertyChanged("Description");
            OnPropertyChanged("MultiItemList");

        }
        /// <summary>
        /// MemberwiseClone shares the multiItems and locations collections with the source, and
        /// also the PropertyChanged subscribers, since the event's delegate field is copied.
        /// Reading this.MultiItemList first creates one on the source if it was null. Assigning the
        /// copy through the setter raises MultiItemList on the clone, which reaches the shared
        /// subscribers with the clone as sender.
        /// </summary>
        public ItemStockModel ShallowCopy()
        {
            var obj = (ItemStockModel)this.MemberwiseClone();
            obj.MultiItemList = this.MultiItemList.ShallowCopy();
            return obj;
        }

        /// <summary>
        /// Resets the values for reuse rather than releasing anything. Strings go back to empty,
        /// not null, and numbers go back to 0. Each assignment that changes a value raises its own
        /// change notice. Only the members assigned here are reset.
        /// </summary>
        public void Dispose()
        {
            multiItems?.Clear();
            Code = string.Empty;
            Name = string.Empty;
            HSNCode = string.Empty;
            PartNo = string.Empty;
            BuyingPrice = 0;
            UnitOfMeasure = string.Empty;
            Company = string.Empty;
            Size = string.Empty;
            Supplier = string.Empty;
            Brand = string.Empty;
            Category = string.Empty;
            RacLocation = string.Empty;
            Tax = 0;
            SPrice = 0;
            Cost = 0;
            OPrice = 0;
            WPrice = 0;
            MRP = 0;
            IQty = 0;
            SQty = 0;
            Stock = 0;
            AvgBp = 0;
            Description = string.Empty;
            // Re-reads the access limits so a reused instance follows the rights in force now
            // rather than those at construction.
            CostVisible = PelbevanPref._accessLimit.StkRptPrv.Cost;
            TaxVisible = PelbevanPref._accessLimit.StkRptPrv.Tax;

        }
    }

    /// <summary>
    /// One variant's stock line. Setters raise a notice only when the value actually changes.
    /// </summary>
    public class VariantStockModel : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _uid = string.Empty;
        public string Uid
        {
            get { return _uid; }
            set
            {
                if (_uid == value)
                    return;

                _uid = value;
                OnPropertyChanged("Uid");
            }
        }

        private string _code = string.Empty;
        public string Code
        {
            get { return _code; }
            set
            {
                if (_code == value)
                    return;

                _code = value;
                OnPropertyChanged("Code");
            }
        }

        private string _vname = string.Empty;
        public string VName
        {
            get { return _vname; }
            set
            {
                if (_vname == value)
                    return;

                _vname = value;
                OnPropertyChanged("VName");
            }
        }
        private double _qty;
        public double Qty
        {
            get { return _qty; }
            set
            {
                if (_qty == value)
                    return;

                _qty = value;
                OnPropertyChanged("Qty");
            }
        }
        private int _vidx;
        public int VIdx
        {
            get { return _vidx; }
            set
            {
                if (_vidx == value)
                    return;

                _vidx = value;
                OnPropertyChanged("VIdx");
            }
        }
        /// <summary>
        /// All fields are strings, numbers or the event delegate, so the copy shares only its
        /// subscribers with the source.
        /// </summary>
        public VariantStockModel ShallowCopy()
        {
            return (VariantStockModel)this.MemberwiseClone();
        }

    }

    public partial class StockReportSearchModel : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string _stockSearch = String.Empty;
        public ItemsMain _item { get; set; } = new ItemsMain();
        /// <summary>
        /// Field initializers run before this body whatever their textual position, so LocationList
        /// and _item already exist when LoadLocation runs.
        /// </summary>
        public StockReportSearchModel()
        {
            LoadLocation();
        }
        /// <summary>
        /// Defaults to true, so typing into StockSearch triggers searchitem from the start.
        /// </summary>
        private bool _isSelect = true;
        public ObservableCollection<LocationModel> LocationList { get; set; } = new ObservableCollection<LocationModel>();
        /// <summary>
        /// Range and filter bounds are kept as text exactly as entered. Nothing here parses them or
        /// checks that a From bound is not above its To bound.
        /// </summary>
        private string _department = string.Empty;
        private string _supplier = string.Empty;
        private string _pricefrm = string.Empty;
        private string _priceto = string.Empty;
        private string _stockFrm = string.Empty;
        private string _stockto = string.Empty;
        private string _tax = string.Empty;
        private string _brand = string.Empty;
        private string _Company = string.Empty;
        private string _size = string.Empty;
        private string _LocationId = string.Empty;
        private List<string> _selectSupplierList = new List<string>();


        private bool _isCheckBoxSelect;
        private bool _stockCtn;
        private bool _withTaxOnly;
        private bool _groupStock;
        private bool _allCat;
        private bool _allmainCat;
        private bool _allmainCatVis;
        private bool _allSubCat;
        private bool _allSupplier;
        private bool _allsubCatVis;
        private bool _ItemSearchpopup;
        private ItemsMain _TempSelectedItem;
        private bool _HideZeroStock = true;
        private bool _allItem = true;
        private List<string> _checkedCat = new List<string>();
        private List<string> _checkedMainCat = new List<string>();
        private List<string> _checkedSubCat = new List<string>();
        private DateTime? _datefrm;
        /// <summary>
        /// Null means no date has been chosen. Lifted == on DateTime? treats null and a date as
        /// different, so clearing a set date raises a notice.
        /// </summary>
        public DateTime? Datefrm { get => _datefrm; set { if (_datefrm != value) { _datefrm = value; OnPropertyChanged("Datefrm"); } } }
        private DateTime? _dateto;
        public DateTime? Dateto { get => _dateto; set { if (_dateto != value) { _dateto = value; OnPropertyChanged("Dateto"); } } }
        /// <summary>
        /// The search runs after the change notice, so handlers of StockSearch see the new text
        /// before results are produced. Setting the same text again triggers nothing.
        /// </summary>
        public string StockSearch
        {
            get
            {
                return _stockSearch;
            }
            set
            {
                if (_stockSearch == value)
                    return;

                _stockSearch = value;
                OnPropertyChanged("StockSearch");
                // With IsSelected false the text is stored and announced, but no search runs.
                if (IsSelected)
                {
                    searchitem();
                }

            }
        }
        public bool IsSelected
        {
            get => _isSelect;
            set
            {
                if (_isSelect == value)
                    return;

                _isSelect = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string Department
        {
            get
            {
                return _department;
            }

            set
            {
                if (_department == value)
                    return;

                _department = value;
                OnPropertyChanged("Department");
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
                if (_supplier == value)
                    return;

                _supplier = value;
                OnPropertyChanged("Supplier");
            }
        }
        public string PriceFrm
        {
            get
            {
                return _pricefrm;
            }

            set
            {
                if (_pricefrm == value)
                    return;

                _pricefrm = value;
                OnPropertyChanged("PriceFrm");
            }
        }
        public string PriceTo
        {
            get
            {
                return _priceto;
            }

            set
            {
                if (_priceto == value)
                    return;

                _priceto = value;
                OnPropertyChanged("PriceTo");
            }
        }
        public string StockFrm
        {
            get
            {
                return _stockFrm;
            }

            set
            {
                if (_stockFrm == value)
                    return;

                _stockFrm = value;
                OnPropertyChanged("StockFrm");
            }
        }
        public string StockTo
        {
            get
            {
                return _stockto;
            }

            set
            {
                if (_stockto == value)
                    return;

                _stockto = value;
                OnPropertyChanged("StockTo");
            }
        }
        public string Tax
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
                OnPropertyChanged("Tax");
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
                if (_brand == value)
                    return;

                _brand = value;
                OnPropertyChanged("Brand");
            }
        }
        public string Company
        {
            get
            {
                return _Company;
            }
            set
            {
                if (_Company == value)
                    return;

                _Company = value;
                OnPropertyChanged("Company");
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
                if (_size == value)
                    return;

                _size = value;
                OnPropertyChanged("Size");
            }
        }

    
            public string LocationId
            {
                get => _LocationId;
                set
                {
                    if (_LocationId == value) return;
                    _LocationId = value;
                    OnPropertyChanged(nameof(LocationId));
                }
            }

            /// <summary>
            /// Unlike the other setters, this one raises on every assignment, even when the same
            /// list is set again.
            /// </summary>
            public List<string> SelectSupplierList
            {
                get { return _selectSupplierList; }
                set
                {
                    _selectSupplierList = value;

                    OnPropertyChanged(nameof(SelectSupplierList));
                }

            }


            public IList<Supplier_model> SupplierList { get; set; }

            [JsonIgnore]
            public bool IsCheckBoxSelect
            {
                get => _isCheckBoxSelect;
                set
                {
                    if (_isCheckBoxSelect == value) return;
                    _isCheckBoxSelect = value;
                    OnPropertyChanged(nameof(IsCheckBoxSelect));
                }
            }

            /// <summary>
            /// Only active suppliers are offered. SupplierList is replaced, not edited, and is an
            /// auto property, so the change is raised by hand.
            /// </summary>
            public async Task LoadSupplier()
            {
                await _SupplierList.LoadSupplier();
                SupplierList = _SupplierList.Supplier.Where(x => x.IsActive == true).ToList();
                OnPropertyChanged(nameof(SupplierList));
            }



            /// <summary>
            /// Newtonsoft.Json calls ShouldSerialize&lt;Name&gt; by convention, so LocationList is
            /// left out of the JSON when it is empty.
            /// </summary>
            public bool ShouldSerializeLocationList()
            {
                return LocationList.Any();
            }

            public void AddLocationList(LocationModel viewModel)
            {
                // Each added entry raises LocationListVisible, because that property is computed
                // from the list and has no setter to notify.
                LocationList?.Add(viewModel.ShallowCopy());
                OnPropertyChanged(nameof(LocationListVisible));
            }

            public async Task LoadLocation()
            {
                // LocationId is read before the list is cleared and rebuilt, and written back only
                // after the new entries exist.
                string _locId = LocationId;
                await _locationList.LocationList();
                LocationList?.Clear();
                OnPropertyChanged(nameof(LocationListVisible));
                // With no active locations the list stays empty, which hides the picker, and
                // LocationId is left untouched.
                if (!_locationList.ActiveLocations.Any()) { return; }
                // The "All" entry carries an empty Id, matching an unset LocationId.
                AddLocationList(new LocationModel() { Id = "", Location = "All" });
                if (LocationListModel.ShowsMainStock)
                {
                    AddLocationList(new LocationModel() { Id = "main", Location = "Main Stock" });
                }

                foreach (var item in _locationList.ActiveLocations)
                {
                    AddLocationList(item.ShallowCopy());
                }
                // The branch's forced location is used only when nothing was chosen. An existing
                // choice is kept.
                if (string.IsNullOrEmpty(_locId) && PelbeVanBranchScope.ForcesItemLocation)
                {
                    _locId = PelbeVanBranchScope.ItemLocationId;
                }
                LocationId = _locId;

            }

            public bool LocationListVisible => LocationList.Any();

            public bool HideZeroStock
            {
                get => _HideZeroStock;
                set
                {
                    if (_HideZeroStock == value) return;
                    _HideZeroStock = value;
                    OnPropertyChanged(nameof(HideZeroStock));
                }
            }

            public bool StockCtn
            {
                get => _stockCtn;
                set
                {
                    if (_stockCtn == value) return;
                    _stockCtn = value;
                    OnPropertyChanged(nameof(StockCtn));
                }
            }

            public IEnumerable<ItemsMain> listItems { get; set; }

            public bool WithTaxOnly
            {
                get => _withTaxOnly;
                set
                {
                    if (_withTaxOnly == value) return;
                    _withTaxOnly = value;
                    OnPropertyChanged(nameof(WithTaxOnly));
                }
            }

            public bool GroupStock
            {
                get => _groupStock;
                set
                {
                    if (_groupStock == value) return;
                    _groupStock = value;
                    OnPropertyChanged(nameof(GroupStock));
                }
            }

            public bool AllItem
            {
                get => _allItem;
                set
                {
                    if (_allItem == value) return;
                    _allItem = value;
                    OnPropertyChanged(nameof(AllItem));
                }
            }


            /// <summary>
            /// The check compares references, so adding to or removing from the existing list
            /// raises nothing. Assign a new list to notify.
            /// </summary>
            public List<string> CheckedCat
            {
                get { return _checkedCat; }
                set
                {
                    if (_checkedCat != value)
                    {
                        _checkedCat = value;
                        OnPropertyChanged(nameof(CheckedCat));

                    }
                }
            }

            public bool AllCat
            {
                get => _allCat;
                set
                {
                    if (_allCat == value) return;
                    _allCat = value;
                    OnPropertyChanged(nameof(AllCat));
                }
            }

            public List<string> CheckedMainCat
            {
                get { return _checkedMainCat; }
                set
                {
                    if (_checkedMainCat != value)
                    {
                        _checkedMainCat = value;
                        OnPropertyChanged(nameof(CheckedMainCat));

                    }
                }
            }

            public bool AllmainCat
            {
                get => _allmainCat;
                set
                {
                    if (_allmainCat == value) return;
                    _allmainCat = value;
                    OnPropertyChanged(nameof(AllmainCat));
                }
            }

            public bool AllmainCatVis
            {
                get => _allmainCatVis;
                set
                {
                    if (_allmainCatVis == value) return;
                    _allmainCatVis = value;
                    OnPropertyChanged(nameof(AllmainCatVis));
                }
            }

            public List<string> CheckedSubCat
            {
                get { return _checkedSubCat; }
                set
                {
                    if (_checkedSubCat != value)
                    {
                        _checkedSubCat = value;
                        OnPropertyChanged(nameof(CheckedSubCat));

                    }
                }
            }

            public bool AllSubCat
            {
                get => _allSubCat;
                set
                {
                    if (_allSubCat == value) return;
                    _allSubCat = value;
                    OnPropertyChanged(nameof(AllSubCat));
                }
            }

            public bool AllSupplier
            {
                get => _allSupplier;
                set
                {
                    if (_allSupplier == value) return;
                    _allSupplier = value;
                    OnPropertyChanged(nameof(AllSupplier));
                }
            }

            public bool AllsubCatVis
            {
                get => _allsubCatVis;
                set
                {
                    if (_allsubCatVis == value) return;
                    _allsubCatVis = value;
                    OnPropertyChanged(nameof(AllsubCatVis));
                }
            }

            public bool ItemSearchpopup
            {
                get => _ItemSearchpopup;
                set
                {
                    if (_ItemSearchpopup == value) return;
                    _ItemSearchpopup = value;
                    OnPropertyChanged(nameof(ItemSearchpopup));
                }
            }


            /// <summary>
            /// Order matters in the non-null branch. StockSearch is cleared first, which makes
            /// searchitem return at once. OnItemSelected then turns IsSelected off before it writes
            /// the item name, so neither write starts a search.
            /// </summary>
            public ItemsMain TempSelectedItem
            {
                get => _TempSelectedItem;
                set
                {
                    if (_TempSelectedItem == value) return;
                    _TempSelectedItem = value;
                    // Clearing the selection also closes the popup and turns searching off before
                    // the text is emptied, so the empty text never reaches searchitem.
                    if (_TempSelectedItem == null)
                    {
                        ItemSearchpopup = false;
                        IsSelected = false;
                        StockSearch = string.Empty;
                    }
                    else
                    {
                        StockSearch = string.Empty;
                        _item = _TempSelectedItem.ShallowCopy(true);
                        OnItemSelected();
                    }
                    OnPropertyChanged(nameof(TempSelectedItem));
                }
            }



            /// <summary>
            /// Ranks matches in two groups, both leaving out child items: names that start with the
            /// text come first, sorted by name, then items that match anywhere else, also sorted by
            /// name. For "ca", "Cable" lands in the first group and "Blue cap" in the second.
            /// </summary>
            private void searchitem()
            {

                if (string.IsNullOrEmpty(StockSearch)) return;
                var startsWithList = _itemList.ItemList
                                    .Where(x => x.Name.ToLower().StartsWith(StockSearch.ToLower()) && !x.moredetails.isChild)
                                    .OrderBy(y => y.Name).ToList();

                var containsList = _itemList.ItemList
                    .Where(x => !x.moredetails.isChild &&
                                !x.Name.ToLower().StartsWith(StockSearch.ToLower()) &&
                                (x.Name.ToLower().Contains(StockSearch.ToLower())
                                || x.NameAli.ToLower().Contains(StockSearch.ToLower())
                                || x.uidx.StartsWith(StockSearch.ToLower())
                                || x.moredetails.StockDetails.ArticleNo.ToLower().Contains(StockSearch.ToLower())
                                || x.moredetails.StockDetails.nick.ToLower().Contains(StockSearch.ToLower())
                                || x.moredetails.StockDetails.Part.ToLower().Contains(StockSearch.ToLower())
                                || x.Description.ToLower().Contains(StockSearch.ToLower()))

                                                       ).OrderBy(X => X.Name);
                // listItems is a lazy query, not a list: Concat and the contains part are never
                // materialized, so every enumeration (the Count() below, and each time a bound
                // view reads it) re-runs both filters against the current _itemList.ItemList and
                // the current StockSearch.
                listItems = startsWithList.Concat(containsList);



                // The popup opens only when at least one item matches.
                ItemSearchpopup = !(listItems == null || listItems.Count() == 0);


                OnPropertyChanged(nameof(listItems));
            }

            /// <summary>
            /// The setters below return early when the value is unchanged, so these explicit raises
            /// make the view refresh even when, for example, the popup was already closed. _item is
            /// a plain auto property that raises nothing itself, so it needs its own raise.
            /// </summary>
            private void OnItemSelected()
            {
                IsSelected = false;
                StockSearch = _item.Name;
                ItemSearchpopup = false;
                OnPropertyChanged(nameof(IsSelected));
                OnPropertyChanged(nameof(StockSearch));
                OnPropertyChanged(nameof(ItemSearchpopup));
                OnPropertyChanged(nameof(_item));
            }

            /// <summary>
            /// Copies the PropertyChanged delegate along with the fields, and the copy shares
            /// LocationList, _item and the checked lists with the source.
            /// </summary>
            public StockReportSearchModel ShallowCopy() => (StockReportSearchModel)MemberwiseClone();


            /// <summary>
            /// Reset happens through the TempSelectedItem setter. If it is already null, that
            /// setter returns early, and the popup, IsSelected and StockSearch are left as they
            /// are. An empty LocationId matches the "All" entry that LoadLocation adds.
            /// </summary>
            public void Dispose()
            {
                TempSelectedItem = null;
                LocationId = string.Empty;
            }
}

        public class ItemListModel : INotifyPropertyChanged, IDisposable
        {

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            private ObservableCollection<ItemsMain> _ListItems;
            public ObservableCollection<ItemsMain> ListItems
            {
                // Created on first read, and again after being set to null.
                get => _ListItems ?? (_ListItems = new ObservableCollection<ItemsMain>());
                set => _ListItems = value;
            }

            private ItemListSearchModel _itemsearchModel;
            public ItemListSearchModel itemsearchModel
            {
                get => _itemsearchModel ?? (_itemsearchModel = new ItemListSearchModel());
                set
                {
                    if (_itemsearchModel == value) return;
                    _itemsearchModel = value;
                    OnPropertyChanged(nameof(itemsearchModel));
                }
            }
            /// <summary>
            /// Each item is added as a ShallowCopy, so the list does not hold the caller's
            /// instance.
            /// </summary>
            public void AdditemList(ItemsMain items)
            {

                ListItems?.Add(items.ShallowCopy(true));
                OnPropertyChanged(nameof(ListItems));
            }
            public void Dispose() => ListItems?.Clear();
        }

        public class ItemListSearchModel : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            private string _Department = string.Empty;
            public string Department
            {
                get => _Department;
                set
                {
                    if (_Department == value) return;
                    _Department = value;
                    OnPropertyChanged(nameof(Department));
                }
            }

            private string _Category = string.Empty;
            public string Category
            {
                get => _Category;
                set
                {
                    if (_Category == value) return;
                    _Category = value;
                    OnPropertyChanged(nameof(Category));
                }
            }

            private string _SubCat = string.Empty;
            public string SubCat
            {
                get => _SubCat;
                set
                {
                    if (_SubCat == value) return;
                    _SubCat = value;
                    OnPropertyChanged(nameof(SubCat));
                }
            }

            private string _color = string.Empty;
            public string color
            {
                get => _color;
                set
                {
                    if (_color == value) return;
                    _color = value;
                    OnPropertyChanged(nameof(color));
                }
            }

            private string _pattern = string.Empty;
            public string pattern
            {
                get => _pattern;
                set
                {
                    if (_pattern == value) return;
                    _pattern = value;
                    OnPropertyChanged(nameof(pattern));
                }
            }
            private bool _salesall = true;
            public bool salesall
            {
                get => _salesall;
                set
                {
                    if (_salesall == value) return;
                    _salesall = value;
                    OnPropertyChanged(nameof(salesall));
                }
            }
            private bool _salesitem = false;
            public bool salesitem
            {
                get => _salesitem;
                set
                {
                    if (_salesitem == value) return;
                    _salesitem = value;
                    OnPropertyChanged(nameof(salesitem));
                }
            }
            private bool _chkNotSales = false;
            public bool chkNotSales
            {
                get => _chkNotSales;
                set
                {
                    if (_chkNotSales == value) return;
                    _chkNotSales = value;
                    OnPropertyChanged(nameof(chkNotSales));
                }
            }
            private bool _chkServices = false;
            public bool chkServices
            {
                get => _chkServices;
                set
                {
                    if (_chkServices == value) return;
                    _chkServices = value;
                    OnPropertyChanged(nameof(chkServices));
                }
            }
            private bool _chkProduction = false;
            public bool chkProduction
            {
                get => _chkProduction;
                set
                {
                    if (_chkProduction == value) return;
                    _chkProduction = value;
                    OnPropertyChanged(nameof(chkProduction));
                }
            }

            private string _stserach = string.Empty;
            public string stserach
            {
                get => _stserach;
                set
                {
                    if (_stserach == value) return;
                    _stserach = value;
                    OnPropertyChanged(nameof(stserach));
                }
            }

            /// <summary>
            /// Restores the same defaults as the field initializers. salesall returns to true and
            /// the other flags to false.
            /// </summary>
            public void Dispose()
            {
                Department = string.Empty;
                Category = string.Empty;
                SubCat = string.Empty;
                color = string.Empty;
                pattern = string.Empty;
                salesall = true;
                salesitem = false;
                chkNotSales = false;
                chkServices = false;
                chkProduction = false;
                stserach = string.Empty;
            }


        }

        public class ItemStatementList : IDisposable
        {
            public ObservableCollection<ItemStatement> Data = new ObservableCollection<ItemStatement>();
            public void Dispose() => Data.Clear();
        }


        /// <summary>
        /// Quantity of one item at one location. The location's name and id travel with the
        /// quantity.
        /// </summary>
        public class StockLocationModel
        {
            public double Qty { get; set; }
            public string Location { get; set; } = string.Empty;
            public string LocationId { get; set; } = string.Empty;
            public string uid { get; set; } = string.Empty;

            public StockLocationModel ShallowCopy() => (StockLocationModel)MemberwiseClone();
        }


        /// <summary>
        /// Property names are kept in this lowercase form because Newtonsoft.Json writes them to
        /// JSON exactly as declared.
        /// </summary>
        public class fileUploadApi
        {
            public string api_key { get; set; }
            public string api_secret { get; set; }
            public string item_id { get; set; }
            public string image { get; set; }
            public string type { get; set; }
            public string url { get; set; }
        }


        public class centralstock
        {
            public string db { get; set; }
            public string uid { get; set; }
        }


        /// <summary>
        /// Stock is kept as text, as exchanged with the central shop database, not as a number.
        /// </summary>
        public class Central_Sync_Datares : INotifyPropertyChanged, IDisposable
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            public string uid { get; set; } = string.Empty;
            public string Stock { get; set; } = string.Empty;
            public string shopname { get; set; } = string.Empty;
            public string sytem_id { get; set; } = string.Empty;
            /// <summary>
            /// MemberwiseClone also copies the PropertyChanged delegate, so the copy notifies the
            /// same subscribers.
            /// </summary>
            public Central_Sync_Datares ShallowCopy() => (Central_Sync_Datares)MemberwiseClone();

            public void Dispose()
            {
                uid = string.Empty;
                Stock = string.Empty;
                shopname = string.Empty;
                sytem_id = string.Empty;
            }

        }

        public partial class Central_Sync_DataresList
        {
            private ObservableCollection<Central_Sync_Datares> _lists;
        }
}
}
