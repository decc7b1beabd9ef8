/*
 * Holds the extra per-item settings of ItemsModel as change-notifying properties: locations, unit,
 * batch, variant and service flags, supplier, quantities, images, production data and central-sync
 * state. ItemImg, also here, holds image references. Most collections and sub-objects are created
 * on first read. ShouldSerialize methods let Newtonsoft.Json leave out empty ones, which keeps the
 * stored JSON small. Dispose puts the fields back to their defaults through the setters, so
 * subscribers see the reset. DeepCopy clones the object and gives the clone new collection
 * instances, so adding or removing entries on the clone leaves the source's collections as they
 * were.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Newtonsoft.Json;
using ZendeRix.cs;
using static System.Net.WebRequestMethods;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class more_details : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// The getter never returns null. If the setter stores null, the next read puts a new
            /// empty collection in its place.
            /// </summary>
            public ObservableCollection<LocationModel> ItemLocations
            {
                get => _ItemLocationss ?? (_ItemLocationss = new ObservableCollection<LocationModel>());
                set => _ItemLocationss = value;
            }
            /// <summary>
            /// Newtonsoft.Json finds ShouldSerialize&lt;Name&gt; methods by name and leaves the
            /// property out when they return false. Here an empty list is left out. Reading
            /// ItemLocations in this check creates the backing collection if it was null.
            /// </summary>
            public bool ShouldSerializeItemLocations()
            {
                return ItemLocations.Any();
            }
            /// <summary>
            /// Blank or whitespace-only ids are ignored. Duplicates are not checked, so adding "7"
            /// twice stores it twice. The PropertyChanged for LocationIdList is raised on top of
            /// the collection's own CollectionChanged.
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
            string _val = "No.of Days";
            string _BillerId="";
            string _saleLocation = "Inherit";

            /// <summary>
            /// With a default-ignoring DefaultValueHandling, Newtonsoft.Json uses this attribute to
            /// leave out a value still equal to "Inherit". Dispose sets the property back to
            /// "Inherit".
            /// </summary>
            [DefaultValue("Inherit")]
            public string SaleLocation
            {
                get => _saleLocation;
                set
                {
                    // Like every setter in this class, it returns early when the value is
                    // unchanged, so writing the same value raises no PropertyChanged.
                    if (_saleLocation == value) return;
                    _saleLocation = value;
                    OnPropertyChanged();
                }
            }

            string _locationId = string.Empty;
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
            /// isChild, isVariant, isBatch and isService carry JsonIgnore and live only in memory.
            /// isUOM and HasUOM are serialized.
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

            /// <summary>
            /// SubTotal raises no change notification. Dispose sets it back to 0.
            /// </summary>
            [DefaultValue(0d)]
            public double SubTotal { get; set; }

            string _suppId = string.Empty;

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
            string _prevSuppId = string.Empty;
            
            /// <summary>
            /// Kept only in memory next to suppId. Unlike suppId, it is not reset by Dispose.
            /// </summary>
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
            string _Desc = string.Empty;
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
            string _status = string.Empty;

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
            
             string _uomString = string.Empty;
            [DefaultValue("")]
            public string UomString { get => _uomString; set
                {
                    if(_uomString==value)return ;
                    _uomString = value;OnPropertyChanged();
                } } 

            /// <summary>
            /// Created on first read. The setter names the property explicitly rather than relying
            /// on CallerMemberName.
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
            /// The image counts as empty when its JSON under the shared settings is exactly "{}",
            /// meaning every member was skipped. An example is an ItemImg whose three lists are
            /// empty, when the settings also drop its empty Fname. Each check serializes the image
            /// once more.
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

            /// <summary>
            /// Created on first read. A setter given the same reference does nothing.
            /// </summary>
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
            /// <summary>
            /// Uses the same "{}" emptiness test as ShouldSerializeimg, applied to the production
            /// details.
            /// </summary>
            public bool ShouldSerializeproduction()
            {
                return JsonConvert.SerializeObject(production,ZendeRixHelper.JsonSettings) != "{}";
            }

            List<int> _sim_items = new List<int>();

            #region ItemVariant
            /// <summary>
            /// Kept only in memory. The getter creates an empty ItemVariant if none is set.
            /// </summary>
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
            /// Returns the count as a double. Reading it can create itemVariant. No setter raises
            /// this name, so a bound view refreshes it only when the whole object is rebound.
            /// </summary>
            [JsonIgnore]
            public double VariantsCount { get => itemVariant.Variants.Count; }

            [JsonIgnore]
            public ObservableCollection<InvetoryModel.ItemVariant> itemVariantList { get; set; } = new ObservableCollection<InvetoryModel.ItemVariant>();
            #endregion
            /// <summary>
            /// Nullable and not created on demand, unlike the sub-objects above. The setter
            /// compares references only.
            /// </summary>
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
            /// An empty list is still written, because this test checks only for null, not Any().
            /// </summary>
            public bool ShouldSerializeCentralShared() => CentralShared != null;

            /// <summary>
            /// Starts at the government rules' default tax percent when the object is constructed.
            /// Dispose sets PurchaseTax back to the same value.
            /// </summary>
            double _purchaseTax=PelbevanPref._govRules.DefaultTaxPercent;
            
           List<ItemMoreVariant> _variantList = new List<ItemMoreVariant>();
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
            /// <summary>
            /// Created on first read, so ShouldSerializeVariant and Dispose can use it without
            /// checking for null.
            /// </summary>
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

            /// <summary>
            /// Also raises IsCentralSyncSuccess and IsCentralSyncFailed, because both are computed
            /// from this id and have no setters of their own.
            /// </summary>
            string _CentralSyncId = string.Empty;

            [DefaultValue("")]
            public string CentralSyncId
            {
                get => _CentralSyncId;
                set {
                    if (_CentralSyncId == value) return;
                    _CentralSyncId = value;
                    OnPropertyChanged();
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
                    OnPropertyChanged(nameof(IsCentralSyncFailed));
                }
            }

            /// <summary>
            /// Success means a non-empty id. Failure means an empty id while AddToCentralSync is
            /// set. Example: flag true and id "" gives failed true and success false; storing id
            /// "X9" turns them into false and true. A null id makes both false, because the failed
            /// test compares to string.Empty exactly.
            /// </summary>
            public bool IsCentralSyncSuccess => !string.IsNullOrEmpty(CentralSyncId);
            public bool IsCentralSyncFailed => CentralSyncId == string.Empty && AddToCentralSync == true;

            /// <summary>
            /// The three Job* values are in-memory context only. Dispose clears them.
            /// </summary>
            [JsonIgnore]
            public string JobCardID { get; set; } = string.Empty;
            [JsonIgnore]
            public string JobFormName { get; set; } = string.Empty;
            [JsonIgnore]
            public string JobOptionName { get; set; } = string.Empty;

            [DefaultValue("")]
            public string ChildID { get; set; } = string.Empty;

            [JsonIgnore]
            public bool ShowChild
            {
                get => _showChild;
                set
                {
                    if (_showChild == value) return;
                    _showChild = value;
                    OnShowChildChanged();
                }
            }

            /// <summary>
            /// Raises ShowChild first. If it was switched on while HasChild is false, it sets it
            /// back to false. That re-enters the setter and runs this method again with false,
            /// which ends the recursion. Switching it on for an item with no children gives two
            /// notifications and a final value of false.
            /// </summary>
            void OnShowChildChanged()
            {
                OnPropertyChanged(nameof(ShowChild));

                if (ShowChild && !HasChild)
                {
                    ShowChild = false;
                }
            }
            /// <summary>
            /// Resets through the setters, so subscribers get a change notification for each value
            /// that actually changes. Variant, img, production and itemVariant are created on read,
            /// so the ?. checks on them always pass. If one of them was never used, an empty
            /// instance is created and then disposed.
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
                // BatchList and Batch are set to null here rather than cleared.
                BatchList = null;
                Batch = null;
                multiPrice?.Clear();prdmore?.Clear();ChildID=string.Empty;
                itemVariant?.Dispose();
                itemVariantList?.Clear();
                sim_items?.Clear();
                SubTotal = 0;IsCheckingVariant = false;
                Dimen?.Dispose();
                StockDetails?.Dispose();
                img?.Dispose();
                imgs?.Clear();
                // PurchaseTax goes back to the same government default the field starts with, so a
                // reset item matches a new one.
                PurchaseTaxDiff = false;PurchaseTax = PelbevanPref._govRules.DefaultTaxPercent; LastPurchaseCost = 0;
                ItemLocations?.Clear();Description = string.Empty;
                production?.Dispose();
                full_booking=false;
                Status = string.Empty;
                DepartmentSingle?.Dispose();
                isVariant=false;HasUOM=false;HasBatch=false;isService=false;
                suppId=string.Empty;JobCardID=string.Empty;JobFormName = string.Empty;JobOptionName = string.Empty;
                // LocationIdList can be cleared without ?. because its getter never returns null.
                LocationIdList.Clear();SaleLocation="Inherit";

                // Setting CentralSyncId and AddToCentralSync through their setters also refreshes
                // the two computed sync-status properties.
                CentralSyncId=string.Empty;AddToCentralSync=false;
                ShowChild=false;
                WarrantyGuarantee?.Dispose();
                
            }
            /// <summary>
            /// MemberwiseClone copies every field, including the PropertyChanged delegate, so at
            /// first the clone shares all reference members with the source. DetachEvents is called
            /// on the clone right away. The steps below then swap in copies member by member.
            /// Members not replaced here still point at the source's objects, for example
            /// CentralVariants, CentralShared and VariantList.
            /// </summary>
            public more_details DeepCopy(bool CopyVariants=true)
            {
                var _cpy=(more_details)MemberwiseClone();
                _cpy.DetachEvents();

                // Goes through the backing fields with ?., so a null warranty or e-commerce object
                // in the source stays null in the copy.
                _cpy._WarrantyGuarantee=_WarrantyGuarantee?.DeepCopy();
                _cpy.Dimen = Dimen.ShallowCopy();
                _cpy._EcomDetails=_EcomDetails?.ShallowCopy();
                _cpy.StockDetails = StockDetails.ShallowCopy();
                _cpy.moreDetials = moreDetials.ShallowCopy();
                _cpy.Mfg = Mfg.ShallowCopy();

                // Each copied category is added through AddSCat rather than straight into the
                // collection.
                _cpy.SCat=new ObservableCollection<ServiceCategory>();
                foreach (var _scat in SCat)
                    _cpy.AddSCat(_scat.ShallowCopy());
                _cpy.UoM = new ObservableCollection<UoMValue>();
                foreach (var _unit in UoM)
                    _cpy.UoM.Add(_unit.ShallowCopy());
                _cpy.BatchList = new ObservableCollection<BatchDetails>();
                foreach (var _bat in BatchList)
                    _cpy.BatchList.Add(_bat.ShallowCopy());
                // The entries are ints, so copying them one by one gives a fully separate list.
                _cpy.sim_items = new List<int>();
                foreach (var _sim in sim_items)
                    _cpy.sim_items.Add(_sim);
                _cpy.Batch = Batch?.ShallowCopy();

                _cpy.ItemLocations = new ObservableCollection<LocationModel>();
                foreach (var _loc in ItemLocations)
                {
                    _cpy.ItemLocations.Add(_loc.ShallowCopy());
                }

                // Location ids are immutable strings, so copying the references is enough.
                _cpy.LocationIdList = new ObservableCollection<string>();
                foreach (var _loc in LocationIdList)
                {
                    _cpy.LocationIdList.Add(_loc);
                }

                _cpy.Variant = Variant.ShallowCopy();
                _cpy.img = img.ShallowCopy();
                // The clone always gets a new CodeAdvList. When CopyVariants is false it stays
                // empty: DeepCopy(false) on an item with 3 entries yields a copy with 0.
                _cpy.CodeAdvList = new ObservableCollection<CodeAdv>();
                if (CopyVariants)
                {
                    foreach (var _var in CodeAdvList)
                    {
                        _cpy.CodeAdvList.Add(_var.ShallowCopy());
                    }
                }
                _cpy.production=production.ShallowCopy();
                // These three collections are new instances holding the same element objects.
                // Adding or removing on one side doesn't affect the other, but editing an element
                // shows on both. A null source field stays null. Note that the images in _imgs are
                // shared, while img above gets its own ShallowCopy.
                _cpy._multiPrice=_multiPrice==null?null:new ObservableCollection<MultiPrice>(_multiPrice);
                _cpy._prdmore=_prdmore==null?null:new ObservableCollection<PProduction.ProductionModel>(_prdmore);
                _cpy._imgs=_imgs==null?null:new ObservableCollection<ItemImg>(_imgs);
                // itemVariantList is copied the same way, but it is never null because the
                // property has an initializer.
                _cpy.itemVariantList = new ObservableCollection<InvetoryModel.ItemVariant>(itemVariantList);
                // The shallow copy goes through DetachEvents, whose return value is what gets
                // stored.
                _cpy._itemvar=_itemvar==null?null:_itemvar.ShallowCopy().DetachEvents();
                return _cpy;
            }
        }
        /// <summary>
        /// One image reference: a stored file name plus lists of URLs, location ids and variant
        /// ids. Each list is written to JSON only when non-empty.
        /// </summary>
        public class ItemImg : IDisposable, INotifyPropertyChanged
        {
            string _filename=string.Empty;
            [DefaultValue("")]
            public string Fname
            {
                get => _filename;
                set
                {
                    if (_filename == value)
                        return;
                    _filename = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ThumbPath));
                }
            }
            /// <summary>
            /// Null when there is no file name. Otherwise the path is under the local application
            /// data folder, for example "a.jpg" becomes &lt;LocalAppData&gt;\PelbeVan\pics\a.jpg.
            /// It is recomputed on every read, which is why the Fname setter raises it.
            /// </summary>
            [JsonIgnore]
            public string? ThumbPath => string.IsNullOrEmpty(Fname) ? null : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PelbeVan","pics",Fname);
            /// <summary>
            /// The setter fires only when the list reference is replaced. Adding to or removing
            /// from the current list raises nothing.
            /// </summary>
            List<string> _url = new List<string>();
            public List<string> url
            {
                get => _url;
                set
                {
                    if (_url == value) return;
                    _url = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Also checks for null, because the setter accepts null.
            /// </summary>
            public bool ShouldSerializeurl()
            {
                return url!=null&&url.Any();
            }

            List<string> _loc = new List<string>();
            public List<string> loc
            {
                get => _loc;
                set
                {
                    if (_loc == value) return;
                    _loc = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializeloc()
            {
                return loc!=null&& loc.Any();
            }
            List<string> _varid = new List<string>();
            public List<string> varid
            {
                get => _varid;
                set
                {
                    if (_varid == value) return;
                    _varid = value;
                    OnPropertyChanged();
                }
            }
            public bool ShouldSerializevarid()
            {
                return varid!=null && varid.Any();
            }

            /// <summary>
            /// Empties the lists in place rather than replacing them, so any other object holding
            /// the same list instance sees it emptied too. Setting Fname raises both Fname and
            /// ThumbPath.
            /// </summary>
            public void Dispose()
            {
                url.Clear(); loc.Clear(); varid.Clear();
                Fname = string.Empty;
            }
            /// <summary>
            /// Gives the copy three new lists holding the same strings, so list edits on the copy
            /// leave the source untouched. Fname is an immutable string and needs no copy.
            /// </summary>
            public ItemImg ShallowCopy()
            {
                var _cpy = (ItemImg)this.MemberwiseClone();
                _cpy.url = new List<string>();
                _cpy.loc = new List<string>();
                _cpy.varid = new List<string>();

                foreach (var _pic in url)
                    _cpy.url.Add(_pic);
                foreach (var _pic in loc)
                    _cpy.loc.Add(_pic);
                foreach (var _pic in varid)
                    _cpy.varid.Add(_pic);

                return _cpy;
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName lets each setter call this with no argument and still report its
            /// own property name.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

}
