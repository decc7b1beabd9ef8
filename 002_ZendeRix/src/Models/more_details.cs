using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.cs;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using ZendeRix.Constants;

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
        }
        #endregion
    }
}
