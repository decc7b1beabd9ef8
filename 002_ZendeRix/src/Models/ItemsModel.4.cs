/*
 * Represents a stock location as a bindable record, with a lazily created LocationMoreModel for
 * extra settings. SaveLocation checks that the record has a name, and a branch id when central
 * sync is on. It then rejects a name already used under the same parent within the current stock
 * branch scope. Finally it runs an UPDATE for an existing id or an INSERT for a new one, and calls
 * LastUpdated on the shared location list when that succeeds. LocationMoreModel tracks which
 * fields a location or branch editing view shows. It raises the names of dependent computed
 * properties when its flags change. Two locations are equal when their Ids match.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Constants;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public class LocationModel : INotifyPropertyChanged, IDisposable
        {
            private string _id = string.Empty;
            [DefaultValue("")]
            public string Id
            {
                get => _id;
                set
                {
                    if (_id != value)
                    {
                        _id = value;
                        OnPropertyChanged();
                    }
                }
            }
            /// <summary>
            /// Adds the "LC_" prefix only when it is missing: "12" becomes "LC_12", "LC_12" stays
            /// as it is, and an empty or null Id gives "". Setting Id does not raise LocId.
            /// </summary>
            public string LocId
            {
                get
                {
                    if (!string.IsNullOrEmpty(Id))
                    {
                        if (!Id.StartsWith("LC_"))
                            return $"LC_{Id}";
                        else
                            return Id;
                    }
                    return "";
                }
            }
            [DefaultValue("")]
            public string Kind { get; set; } = "";
            private string _location = string.Empty;

            [DefaultValue("")]
            public string Location
            {
                get => _location;
                set
                {
                    if (_location == value) return;
                    _location = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Null for a location with no parent. SaveLocation uses it only to scope the
            /// duplicate-name check, treating null as -1.
            /// </summary>
            public int? ParentId { get; set; }
            private string _systemId = string.Empty;

            [DefaultValue("")]
            public string SystemId
            {
                get => _systemId;
                set
                {
                    if (_systemId == value) return;
                    _systemId = value;
                    OnPropertyChanged();
                }
            }
            private double _qty = 0;

            [DefaultValue(0d)]
            public double Qty
            {
                get => _qty;
                set
                {
                    if (_qty == value) return;
                    _qty = value;
                    OnPropertyChanged();
                }
            }
            private LocationMoreModel? _lctMore;
            /// <summary>
            /// Created on first read, so SaveLocation, ShallowCopy and Dispose can use it without
            /// checking for null.
            /// </summary>
            public LocationMoreModel locationMore
            {
                get => _lctMore ?? (_lctMore = new LocationMoreModel());
                set
                {
                    if (_lctMore == value) return;
                    _lctMore = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Left out of the JSON when serializing the extra settings gives exactly "{}".
            /// </summary>
            public bool ShouldSerializelocationMore()
            {
                return (JsonConvert.SerializeObject(locationMore, ZendeRixHelper.JsonSettings) != "{}");
            }
            private bool _IsDelete;

            /// <summary>
            /// Also raises IsAcive, which is simply the inverse of this flag.
            /// </summary>
            [DefaultValue(false)]
            public bool IsDelete
            {
                get => _IsDelete;
                set
                {
                    if (_IsDelete == value) return;
                    _IsDelete = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsAcive));
                }
            }
            public bool IsAcive => !IsDelete;
            private bool _IsNew;

            [DefaultValue(false)]
            public bool IsNew
            {
                get => _IsNew;
                set
                {
                    if (_IsNew == value) return;
                    _IsNew = value;
                    OnPropertyChanged();
                }
            }
            private bool _IsEdit;

            [DefaultValue(false)]
            public bool IsEdit
            {
                get => _IsEdit;
                set
                {
                    if (_IsEdit == value) return;
                    _IsEdit = value;
                    OnPropertyChanged();
                }
            }
            private string _status = string.Empty;

            [DefaultValue("")]
            public string status
            {
                get => _status;
                set
                {
                    if (_status == value) return;
                    _status = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// These are plain auto-properties with no change notification. BranchId and BranchName
            /// are not serialized.
            /// </summary>
            public bool IsInhouse { get; set; } 
            public bool IsEditable { get; set; } = true;
            public bool ShowInLocal { get; set; } = true;
            public bool IsCurrentBranch { get; set; } = false;
            [JsonIgnore]
            public int BranchId {get;set; }
            [JsonIgnore]
            public string BranchName {get;set; } = "";
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            /// <summary>
            /// Returns false, after showing an alert, for any of three cases: an empty name,
            /// central sync turned on with an empty SystemId, or a duplicate name. Otherwise it
            /// returns the result of the database write.
            /// </summary>
            public async Task<bool> SaveLocation()
            {
                if (string.IsNullOrEmpty(Location)) 
                {
                    MessageBox2.GetService().Alert("Add location", "", MessageType.Notification);
                    return false;
                }
                if (locationMore.CentralSync && SystemId == string.Empty)
                {
                    MessageBox2.GetService().Alert("Invalid Branch ID", "", MessageType.Notification);
                    return false;
                }

                // The extra settings are stored as JSON text in the moredetails column. Like every
                // other string value in these statements, they pass through PelbeVanDb.MEs first.
                var _locMore=PelbeVanDb.MEs( JsonConvert.SerializeObject(locationMore,ZendeRixHelper.JsonSettings));

                var sql = "";
                // The local status hides the status property for the rest of the method. A deleted
                // location is written as "Disable", and any other as "".
                var status = IsDelete ? "Disable" : "";

                await Helper.LocationTreeStore.EnsureColumnsAsync();

                // Node-level uniqueness: same (outlet, parent, name) can't be created twice.
                var dupSql =
                    "SELECT COUNT(*) FROM `location` WHERE `location` = '" + PelbeVanDb.MEs(Location) + "'" +
                    (string.IsNullOrEmpty(Id) ? "" : " AND `id` <> '" + PelbeVanDb.MEs(Id) + "'") +
                    $" AND COALESCE(`parent_id`, -1) = {(ParentId.HasValue ? ParentId.Value : -1)}" +
                    PelbeVanBranchScope.StockAnd("`outlet_id`") + "; ";

                // Counts other rows with the same name, the same parent and the same outlet scope.
                // When Id is set, the record itself is excluded, so saving an unchanged name
                // passes. Example: saving a new top-level "Store A" while one already exists with
                // parent_id NULL compares -1 with -1, counts 1, and is rejected.
                if (ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync(dupSql, "", false)) > 0)
                {
                    MessageBox2.GetService().Alert($"Locationname {PelbeVanDb.MEs(Location)} Already Exist", "", MessageType.Notification);
                    return false;
                }
                // An existing Id updates the name, system id, extra settings and status, but
                // leaves outlet_id as it is. A new record is inserted. outlet_id is given
                // explicitly only when the stock branch differs from the current branch; otherwise
                // the column is left to its database default.
                if (!string.IsNullOrEmpty(Id))
                {
                    sql = $"UPDATE `location` SET `location` = '{PelbeVanDb.MEs( Location)}',`system_id`='{PelbeVanDb.MEs( SystemId)}',`moredetails`='{_locMore}',`status` = '{status}' WHERE id = '{PelbeVanDb.MEs(Id)}'; ";
                }
                else
                {
                    //This is for adding child to central location from a branch DB
                    if(PelbeVanBranchScope.StockBranchId != PelbeVanBranchScope.CurrentBranchId)
                        sql =$"INSERT INTO `location` ( `location`, `system_id`,`moredetails`,`status`,`outlet_id`) " +
                            $"VALUES ('{PelbeVanDb.MEs( Location)}', '{PelbeVanDb.MEs( SystemId)}', '{_locMore}','{status}',{PelbeVanBranchScope.StockBranchId});";
                    else
                        sql =$"INSERT INTO `location` ( `location`, `system_id`,`moredetails`,`status`) " +
                            $"VALUES ('{PelbeVanDb.MEs( Location)}', '{PelbeVanDb.MEs( SystemId)}', '{_locMore}','{status}');";
                }
                // LastUpdated is called on the shared location list only when the write reports
                // success.
                var rslt = await PelbeVanDb.MySQLWorkAsync(sql);
                if (rslt)
                    _locationList.LastUpdated();
                return rslt;
            }

            /// <summary>
            /// The clone gets DetachEvents, and it receives locationMore.ShallowCopy() rather than
            /// sharing the source's settings object.
            /// </summary>
            public LocationModel ShallowCopy()
            {
                var _cpy = (LocationModel)this.MemberwiseClone();
                _cpy.DetachEvents();
                _cpy.locationMore = this.locationMore.ShallowCopy();
                return _cpy;
            }
            /// <summary>
            /// Resets through the setters, so bound views are notified. IsEditable and ShowInLocal
            /// go back to true, the same as their initializers.
            /// </summary>
            public void Dispose()
            {
                Id = string.Empty;
                Location = string.Empty;
                SystemId = string.Empty;
                locationMore.Dispose();
                IsDelete = false;
                IsNew = false;
                IsEdit = false;
                IsInhouse = false;
                IsEditable = true;
                ShowInLocal = true;
                IsCurrentBranch = false;
            }
            /// <summary>
            /// Equality uses Id alone, so two records with the same Id but different names are
            /// equal, and so are two unsaved records with empty Ids. GetHashCode treats a null Id
            /// as "", which keeps it in line with Equals.
            /// </summary>
            public override bool Equals(object? obj)
            {
                return obj is LocationModel other && Id == other.Id;
            }

            public override int GetHashCode()
            {
                return (Id ?? "").GetHashCode();
            }


        }
        public partial class LocationMoreModel : INotifyPropertyChanged, IDisposable
        {
            private bool _allowSales;

            [DefaultValue(false)]
            public bool AllowSales
            {
                get => _allowSales;
                set
                {
                    if (_allowSales == value)
                        return;

                    _allowSales = value;
                    OnPropertyChanged();
                }
            }
            private bool _CentralSync;

            /// <summary>
            /// Also raises ShowBranchFields, which is computed from this flag and
            /// ShowBranchDetails.
            /// </summary>
            [DefaultValue(false)]
            public bool CentralSync
            {
                get => _CentralSync;
                set
                {
                    if (_CentralSync == value)
                        return;

                    _CentralSync = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ShowBranchFields));
                }
            }
            private bool _showBranchDetails;

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            [JsonIgnore]
            public string TabName
            {
                get
                {
                    return _tabName;
                }
                set
                {
                    if (_tabName == value)
                        return;
                    _tabName = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// Starts as Location, so ShownFeildsTabControl shows the plain location layout unless
            /// the caller sets Branch first.
            /// </summary>
            public LocationWindowType TabX { get; set; }=LocationWindowType.Location;
            /// <summary>
            /// Branch mode sets TabName to "BranchName" and turns branch details on. Any other mode
            /// uses "Location" and turns them off. After ListCountry, it raises four names
            /// directly. This is the only place ShowGstin and ShowPincode are refreshed, since they
            /// read global tax rules and have no setters.
            /// </summary>
            public void ShownFeildsTabControl()
            {
                
                if (TabX == LocationWindowType.Branch)
                {
                    TabName = "BranchName";
                    ShowBranchDetails = true;
                }
                else
                {

                    TabName = "Location";
                    ShowBranchDetails=false;
                }
                ListCountry();
                OnPropertyChanged(nameof(ShowBranchDetails));
                OnPropertyChanged(nameof(ShowGstin));
                OnPropertyChanged(nameof(ShowPincode));
                OnPropertyChanged(nameof(TabName));
            }
            [JsonIgnore]
            public bool ShowBranchDetails
            {
                get => _showBranchDetails;
                set
                {
                    if (_showBranchDetails != value)
                    {
                        _showBranchDetails = value;
                        OnPropertyChanged(nameof(ShowBranchDetails));
                        OnPropertyChanged(nameof(ShowBranchFields));
                    }
                }
            }
            /// <summary>
            /// True when branch details are shown or central sync is on, so either flag can reveal
            /// the branch fields.
            /// </summary>
            [JsonIgnore]
            public bool ShowBranchFields =>ShowBranchDetails || CentralSync;
            /// <summary>
            /// ShowGstin and ShowPincode read the global tax rules on each get.
            /// </summary>
            [JsonIgnore]
            public bool ShowGstin => PelbevanPref._govRules.TaxTypeGSTIN;
            [JsonIgnore]
            public bool ShowPincode => PelbevanPref._govRules.TaxCountryIndia;
            private string? _branchName;

            [DefaultValue("")]
            public string? BranchName
            {
                get => _branchName;
                set
                {
                    // The value can be null. A change from null to "" still counts as a change and
                    // raises a notification.
                    if (_branchName != value)
                    {
                        _branchName = value;
                        OnPropertyChanged();
                    }
                }
            }
            private string? _address;
            private string? _email;
            private string? _mobileNo;
            private bool _isUpdatingFromMobileNo;
            private string? _gstin;
            private string? _country;
            private string? _state;
            private double _opening;
            private DateTime? _openingDate;
        }
    }
}
