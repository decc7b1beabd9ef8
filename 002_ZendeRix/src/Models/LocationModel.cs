using ZendeRix.Models.Sealed;
using System.Text.Json;
using Microsoft.VisualBasic;
using ZendeRix.Helper;
using ZendeRix.Models.SalesModel;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace ZendeRix.Models
{
    partial class ItemsModel
    {
        /// <summary>
        /// Stock location or branch row of the `location` table. Equality and the hash use Id only.
        /// </summary>
        public partial class LocationModel : INotifyPropertyChanged , IDisposable
        {
            private string _id = string.Empty;
            private string _location = string.Empty;
            private string _systemId = string.Empty;
            private double _qty = 0;
            private LocationMoreModel? _lctMore = null;
            private string _status = string.Empty;
            public bool IsEditable { get; set; } = true;
            public bool ShowInLocal { get; set; } = true;
            public bool IsCurrentBranch { get; set; } = false;

            public new event PropertyChangedEventHandler? PropertyChanged;
            protected new void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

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
            /// Returns Id with the "LC_" prefix added when it is missing. "7" gives "LC_7", and
            /// "LC_7" stays as is. An empty or null Id gives an empty string.
            /// </summary>
            public string LocId
            {
                get
                {
                    if (!string.IsNullOrEmpty(Id))
                    {
                        if (!Id.StartsWith("LC_"))
                        {
                            return "LC_" + Id;
                        }
                        return Id;
                    }
                    return "";
                }
            }
            [DefaultValue("")]
            public string Location
            {
                get => _location;
                set
                {
                    if (_location == value)
                        return;

                    _location = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue("")]
            public string SystemId
            {
                get => _systemId;
                set
                {
                    if (_systemId == value)
                        return;

                    _systemId = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue(0d)]
            public double Qty
            {
                get => _qty;
                set
                {
                    if (_qty == value)
                        return;

                    _qty = value;
                    OnPropertyChanged();
                }
            }
            public LocationMoreModel locationMore
            {
                // Created on first read, so it never returns null; even the serialization check
                // below creates an instance.
                get => _lctMore ??= new LocationMoreModel();
                set
                {
                    if (_lctMore == value)
                        return;

                    _lctMore = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>
            /// locationMore is left out when it serializes to an empty object, which depends on
            /// what ZendeRixHelper.JsonSettings omits. The object is serialized once for this check
            /// and again when it is written.
            /// </summary>
            public bool ShouldSerializelocationMore() => JsonConvert.SerializeObject(locationMore, ZendeRixHelper.JsonSettings) != "{}";

            private bool _IsDelete = false;
            [DefaultValue(false)]
            public bool IsDelete
            {
                get => _IsDelete;
                set
                {
                    if (_IsDelete == value)
                        return;

                    _IsDelete = value;
                    OnPropertyChanged();
                    // IsAcive is derived from IsDelete.
                    OnPropertyChanged(nameof(IsAcive));
                }
            }
            public bool IsAcive => !IsDelete;
            private bool _IsNew = false;
            [DefaultValue(false)]
            public bool IsNew
            {
                get => _IsNew;
                set
                {
                    if (_IsNew == value)
                        return;

                    _IsNew = value;
                    OnPropertyChanged();
                }
            }
            private bool _IsEdit = false;
            [DefaultValue(false)]
            public bool IsEdit
            {
                get => _IsEdit;
                set
                {
                    if (_IsEdit == value)
                        return;

                    _IsEdit = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue("")]
            // = No status in Item locations, = Disable for DB disable, 
            public string status
            {
                get => _status;
                set
                {
                    if (_status == value)
                        return;
                    _status = value;
                    OnPropertyChanged();
                }
            }
            public bool IsInhouse { get; set; } = false;
            /// <summary>
            /// Checks run in this order: the name is present, a central-sync branch has a SystemId,
            /// and no other row has the same name; then the row is updated or inserted. Validation
            /// failures and a duplicate name return false without writing anything.
            /// Otherwise the result of the write is returned.
            /// </summary>
            public async Task<bool> SaveLocation()
            {
                if (string.IsNullOrEmpty(Location))
                {
                    MessageBox2.GetService().Alert("Add location", "", MessageType.Notification);
                    return false;
                }
                // A branch that syncs centrally cannot be saved without a SystemId.
                if (locationMore.CentralSync && SystemId == string.Empty)
                {
                    MessageBox2.GetService().Alert("Invalid Branch ID", "", MessageType.Notification);
                    return false;
                }
                // The JSON is escaped once here and then placed as is into either query. The other
                // values are escaped inline.
                var _locMore = PelbeVanDb.MEs(JsonConvert.SerializeObject(locationMore, ZendeRixHelper.JsonSettings)!);

                var query = string.Empty;
                // This local shadows the status property. The stored status comes from IsDelete
                // alone: "Disable" for a deleted row, empty otherwise.
                string status = IsDelete ? "Disable" : "";
                // Counts other rows with this name. When Id is set, that row is excluded, so
                // saving an existing location under its own name passes. With Id "5", the row with
                // id 5 is ignored.
                if (ZendeRixHelper.ConvertToInt(await PelbeVanDb.MySQLStringAsync("SELECT COUNT(*) FROM `location` WHERE `location` = '" + PelbeVanDb.MEs(Location) + "'" + (string.IsNullOrEmpty(Id) ? "" : " AND `id` <> '" + PelbeVanDb.MEs(Id) + "'") + "; ")) > 0)
                {
                    // The message shows the name in its escaped form.
                    MessageBox2.GetService().Alert("Locationname " + PelbeVanDb.MEs(Location) + " Already Exist", "", MessageType.Notification);
                    return false;
                }
                // A non-empty Id means an existing row. Id is not filled in after the insert.
                if (!string.IsNullOrEmpty(Id))
                {
                    query = $"UPDATE `location` SET `location` = '{PelbeVanDb.MEs(Location)}',`system_id`='{PelbeVanDb.MEs(SystemId)}',`moredetails`='{_locMore}',`status` = '{status}' WHERE id = '{PelbeVanDb.MEs(Id)}'; ";
                }
                else
                {
                    query = $"INSERT INTO `location` ( `location`, `system_id`,`moredetails`,`status`) VALUES ('{PelbeVanDb.MEs(Location)}', '{PelbeVanDb.MEs(SystemId)}', '{_locMore}','{status}');";
                }
                var result = await PelbeVanDb.MySQLWorkAsync(query);
                if (result)
                {
                    // Runs only after a successful write.
                    _locationList.LastUpdated();
                }
                return result;
            }
            /// <summary>
            /// locationMore is copied so edits to the copy's details do not reach the source. The
            /// other fields are memberwise, and the copy keeps the source's PropertyChanged
            /// subscribers.
            /// </summary>
            public LocationModel ShallowCopy()
            {
                var shallowCopy = (LocationModel)this.MemberwiseClone();
                shallowCopy.locationMore = locationMore.ShallowCopy();
                return shallowCopy;
            }
            /// <summary>
            /// Resets to defaults for reuse, but Qty and status are left as they are. locationMore
            /// is reset in place, so a ShallowCopy's separate details are not affected.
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
            /// Two locations with an empty Id, such as unsaved ones, are equal. Changing Id while
            /// the object sits in a hash-based collection breaks lookups.
            /// </summary>
            public override bool Equals(object? obj)
            {
                return obj is LocationModel model &&
                       Id == model.Id;
            }

            public override int GetHashCode()
            {
                // A null Id is hashed as empty, so this never throws.
                return (Id ?? string.Empty).GetHashCode();
            }
        
            [DefaultValue("")]
            public string Kind { get; set; } = "";

            public int? ParentId { get; set; }

            /// <summary>
            /// BranchId and BranchName are never written to JSON.
            /// </summary>
            [JsonIgnore]
            public int BranchId {get;set; }

            [JsonIgnore]
            public string BranchName {get;set; } = "";

            /// <summary>
            /// The location this PC takes stock from by default (ItemLocationId in the settings),
            /// e.g. for a new stock line whose item has no stock anywhere.
            /// </summary>
            [JsonIgnore]
            public bool isDefault
            {
                get
                {
                    var configured = SettingsModel._PelbevanSet.ItemLocationId;
                    return !string.IsNullOrWhiteSpace(configured)
                        && string.Equals(PelbeVanItemHelper.NormalizeStockLocationId(Id), PelbeVanItemHelper.NormalizeStockLocationId(configured), StringComparison.OrdinalIgnoreCase);
                }
            }
}

        /// <summary>
        /// Extra location details, stored as JSON in the `moredetails` column. Of the phone fields
        /// only MobileNo is persisted; the code and number parts are rebuilt by the MobileNo setter
        /// when it is read back.
        /// </summary>
        public class LocationMoreModel : INotifyPropertyChanged , IDisposable
        {
            public new event PropertyChangedEventHandler? PropertyChanged;
            protected new void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            
            private bool _allowSales = false;
            private bool _CentralSync = false;
            private bool _showBranchDetails = false;
            private string _branchName;
            private string _address;
            private string _email;
            private string _mobileNo;
            private string _mobileCountryCode = "";
            private string _mobileNumber = "";
            private bool _isUpdatingFromMobileNo = false;
            private string _gstin;
            private string _country;
            private string _state;
            private string _pincode = string.Empty;
            private string _tabName = string.Empty; 
           
            private double _opening = 0;
            private DateTime? _openingDate = null;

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
                    // ShowBranchFields depends on CentralSync.
                    OnPropertyChanged(nameof(ShowBranchFields));
                }
            }
            [JsonIgnore]
            public string TabName
            {
                get => _tabName;
                set
                {
                    if (_tabName == value)
                        return;
                    _tabName = value;
                    OnPropertyChanged();
                }
            }
            public LocationWindowType TabX { get; set; }
            
            /// <summary>
            /// Picks the tab and branch visibility from TabX and reloads the country list. It then
            /// raises ShowGstin and ShowPincode, which read global preferences and raise nothing on
            /// their own.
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
                    ShowBranchDetails = false;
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
            [JsonIgnore]
            public bool ShowBranchFields
            {
                // Branch fields show on the branch tab, or whenever central sync is on.
                get => ShowBranchDetails || CentralSync;
            }
            [JsonIgnore]
            public bool ShowGstin
            {
                get => PelbevanPref._govRules.TaxTypeGSTIN;
            }
            [JsonIgnore]
            public bool ShowPincode
            {
                get => PelbevanPref._govRules.TaxCountryIndia;
            }
            [DefaultValue("")]
            public string BranchName
            {
                get => _branchName;
                set
                {
                    if (_branchName != value)
                    {
                        _branchName = value;
                        OnPropertyChanged();
                    }
                }
            }
            [DefaultValue("")]
            public string Address
            {
                get => _address;
                set
                {
                    if (_address != value)
                    {
                        _address = value;
                        OnPropertyChanged();
                    }
                }
            }
            [DefaultValue("")]
            public string Email
            {
                get => _email;
                set
                {
                    if (_email != value)
                    {
                        _email = value;
                        OnPropertyChanged();
                    }
                }
            }
            /// <summary>
            /// The persisted phone number. A direct set splits it into MobileCountryCode and
            /// MobileNumber; the flag skips the split while the parts are writing it back.
            /// </summary>
            [DefaultValue("")]
            public string MobileNo
            {
                get => _mobileNo;
                set
                {
                    if (_mobileNo != value)
                    {
                        _mobileNo = value;
                        OnPropertyChanged();

                        // Only split into parts if the update didn't come from individual properties
                        if (!_isUpdatingFromMobileNo)
                        {
                            SplitMobileNumber(value);
                        }
                    }
                }
            }

            // Helper method to split mobile number
            private void SplitMobileNumber(string fullNumber)
            {
                // Null or empty input clears both parts.
                if (string.IsNullOrEmpty(fullNumber))
                {
                    _mobileCountryCode = "";
                    _mobileNumber = "";
                    OnPropertyChanged(nameof(MobileCountryCode));
                    OnPropertyChanged(nameof(MobileNumber));
                    return;
                }

                // Examples, assuming "+1" and "+91" are in the list: "+1 (555) 123-4567" gives
                // "+1" and "5551234567"; "919876543210" gives "+91" and "9876543210". Codes are
                // tried longest first, so a longer code is not cut short by a shorter one sharing
                // its prefix.
                string countryCode = "";
                string number = fullNumber;

                // First, clean up the input - remove spaces, dashes, parentheses for analysis
                string cleanedNumber = fullNumber.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");

                // Get all country codes from your list and sort by length (longest first)
                var sortedCodes = MobileCountryCodeList
                    .Select(cc => cc.Code.Replace("+", ""))
                    .OrderByDescending(cc => cc.Length)
                    .ToList();

                bool foundCodeMatch = false;

                // First, try to match actual country codes from your list
                if (cleanedNumber.StartsWith("+"))
                {
                    // Try to match against known country codes
                    foreach (var code in sortedCodes)
                    {
                        string testCode = "+" + code;
                        if (cleanedNumber.StartsWith(testCode))
                        {
                            countryCode = testCode;
                            number = cleanedNumber.Substring(testCode.Length);
                            foundCodeMatch = true;
                            break;
                        }
                    }

                    // If no match from list, try generic extraction (fallback)
                    if (!foundCodeMatch)
                    {
                        // Takes up to four digits after '+'. With no listed match, "+99991234"
                        // gives "+9999" and "1234". If no digit follows '+', the code stays empty
                        // and the number keeps the uncleaned input.
                        int codeLength = 1; // Start with '+' char
                        while (codeLength < cleanedNumber.Length &&
                              codeLength <= 4 &&
                              char.IsDigit(cleanedNumber[codeLength]))
                        {
                            codeLength++;
                        }

                        if (codeLength > 1)
                        {
                            countryCode = "+" + cleanedNumber.Substring(1, codeLength - 1);
                            number = cleanedNumber.Substring(codeLength);
                        }
                    }
                }
                else
                {
                    // For numbers without + prefix, check if they might contain a country code
                    // Only if the number is longer than standard length (10 digits for India)
                    if (cleanedNumber.Length > 10)
                    {
                        // Reached only for more than ten characters; shorter input without '+'
                        // never gets a code.
                        foreach (var code in sortedCodes)
                        {
                            if (cleanedNumber.StartsWith(code))
                            {
                                string remainingNumber = cleanedNumber.Substring(code.Length);
                                // Only treat as country code if remaining number has valid phone length (7-15 digits)
                                if (remainingNumber.Length >= 7 && remainingNumber.Length <= 15)
                                {
                                    countryCode = "+" + code;
                                    number = remainingNumber;
                                    foundCodeMatch = true;
                                    break;
                                }
                            }
                        }
                    }

                    // If still no match, treat entire string as number
                    if (!foundCodeMatch)
                    {
                        // The number keeps the cleaned text, so spaces, dashes and parentheses are
                        // dropped even when no code is found.
                        number = cleanedNumber;
                    }
                }

                // Update fields without triggering MobileNo update
                _isUpdatingFromMobileNo = true;
                _mobileCountryCode = countryCode;
                _mobileNumber = number;
                // The flag stays set while these events are raised, so a handler that writes
                // MobileCountryCode or MobileNumber back does not rebuild MobileNo mid-split.
                OnPropertyChanged(nameof(MobileCountryCode));
                OnPropertyChanged(nameof(MobileNumber));
                _isUpdatingFromMobileNo = false;
            }
            // Country Code & Mobile Number Fields
            [DefaultValue("")]
            [JsonIgnore]
            public string MobileCountryCode
            {
                get => _mobileCountryCode;
                set
                {
                    if (_mobileCountryCode == value)
                        return;

                    _mobileCountryCode = value;
                    OnPropertyChanged();
                    UpdateMobileNo();
                }
            }
            [DefaultValue("")]
            [JsonIgnore]
            public string MobileNumber
            {
                get => _mobileNumber;
                set
                {
                    // Spaces are stripped from the number. A null or empty value is stored
                    // unchanged.
                    string cleanedValue = string.IsNullOrEmpty(value) ? value : value.Replace(" ", "");

                    if (_mobileNumber == cleanedValue)
                        return;

                    _mobileNumber = cleanedValue;
                    OnPropertyChanged();
                    UpdateMobileNo();
                }
            }
            // Helper method to update the unified MobileNo property
            private void UpdateMobileNo()
            {
                // Skipped while a split is writing the parts.
                if (_isUpdatingFromMobileNo) return;

                // Joins the parts with no separator: "+44" and "2071234567" give "+442071234567".
                // Either part alone is used as is, and both empty give an empty string.
                string fullNumber = "";
                if (!string.IsNullOrEmpty(_mobileCountryCode) && !string.IsNullOrEmpty(_mobileNumber))
                {
                    fullNumber = _mobileCountryCode + _mobileNumber;
                }
                else if (!string.IsNullOrEmpty(_mobileNumber))
                {
                    fullNumber = _mobileNumber;
                }
                else if (!string.IsNullOrEmpty(_mobileCountryCode))
                {
                    fullNumber = _mobileCountryCode;
                }

                if (_mobileNo != fullNumber)
                {
                    _isUpdatingFromMobileNo = true;
                    // Writes the backing field, so the setter does not split the joined value
                    // again.
                    _mobileNo = fullNumber;
                    OnPropertyChanged(nameof(MobileNo));
                    _isUpdatingFromMobileNo = false;
                }
            }
            [JsonIgnore]
            public List<CountryCodeInfo> MobileCountryCodeList => CountryCodes.CountryCodeList;
            [DefaultValue("")]
            public string GSTIN
            {
                get => _gstin;
                set
                {
                    if (_gstin != value)
                    {
                        _gstin = value;
                        OnPropertyChanged();
                    }
                }
            }
            [DefaultValue("")]
            public string Pincode
            {
                get => _pincode;
                set
                {
                    if (_pincode != value)
                    {
                        _pincode = value;
                        OnPropertyChanged();
                    }
                }
            }
            [JsonIgnore]
            public IList<CountrySingle> CountryList { get; set; }
            public void ListCountry()
            {
                // A blank entry comes first so that no country can be chosen. Each call builds a
                // new list.
                CountryList = new List<CountrySingle> { new CountrySingle { country = ""} }.Concat(PelbevanPref._govRules.countryCode.countryList).ToList();
                OnPropertyChanged(nameof(CountryList));
            }
            [DefaultValue("")]
            public string Country
            {
                get => _country;
                set
                {
                    if (_country != value)
                    {
                        _country = value;
                        OnPropertyChanged();
                        // Changing the country reloads the state list.
                        SelectState();
                    }
                }
            }
            public IEnumerable<StateCodes> StateList { get; set; }
            /// <summary>
            /// A matching country's state list is copied into the shared _tempSingle.list on global
            /// preferences and exposed from there. For an unmatched country, including an empty
            /// one, StateList gets whatever list _tempSingle last held, which any other instance
            /// may have set.
            /// </summary>
            public void SelectState()
            {
                if (PelbevanPref._govRules.countryCode.countryList.Where(x => x.country == Country).Count() > 0)
                {
                    PelbevanPref._govRules.countryCode._tempSingle.list = PelbevanPref._govRules.countryCode.countryList.Where(x => x.country == Country).First().list;
                }
                StateList = PelbevanPref._govRules.countryCode._tempSingle.list;
                OnPropertyChanged(nameof(StateList));
            }
            [DefaultValue("")]
            public string State
            {
                get => _state;
                set
                {
                    if (_state != value)
                    {
                        _state = value;
                        OnPropertyChanged();
                    }
                }
            }
            [DefaultValue(0)]
            public double Opening
            {
                get => _opening;
                set
                {
                    if (_opening == value)
                        return;

                    _opening = value;
                    OnPropertyChanged();
                }
            }
            [DefaultValue(0)]
            public DateTime? OpeningDate
            {
                get => _openingDate;
                set
                {
                    if (_openingDate == value)
                        return;

                    _openingDate = value;
                    OnPropertyChanged();
                }
            }

            public LocationMoreModel ShallowCopy()
            {
                // MemberwiseClone alone. Value and string fields become independent, but
                // CountryList, StateList and the PropertyChanged subscribers are shared.
                return (LocationMoreModel)this.MemberwiseClone();
            }
            public void Dispose()
            {
                // Resets the stored details. Setting Country reloads the states, and clearing
                // MobileNo clears both phone parts. TabName, TabX and ShowBranchDetails are kept,
                // and OpeningDate becomes null.
                AllowSales = false;
                CentralSync = false;
                State = string.Empty;
                Country = string.Empty;
                GSTIN = string.Empty;
                Pincode = string.Empty;
                MobileNo = string.Empty;
                Email = string.Empty;
                Address = string.Empty;
                BranchName = string.Empty;
                Opening = 0;
                OpeningDate = default;
            }
        }

        #region single location model
        public partial class LocationListModel : INotifyPropertyChanged
        {
            public new event PropertyChangedEventHandler? PropertyChanged;
            protected new void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            private ObservableCollection<LocationModel>? _locationsBacking;

            public ObservableCollection<LocationModel> locations
            {
                // Never null: a null assignment stores an empty collection. Replacing the
                // collection raises no change.
                get => _locationsBacking ??= new ObservableCollection<LocationModel>();
                set => _locationsBacking = value ?? new ObservableCollection<LocationModel>();
            }

            private LocationModel __tempLocation;
            public List<LocationModel> StockTrasferLocations
            {
                // Each of these lists is built anew on every read. "Disable" is the status
                // SaveLocation stores for deleted rows.
                get => locations.Where(x=>x.ShowInLocal).ToList();
            }
            public List<LocationModel> ActiveLocations
            {
                get => locations.Where(x => x.status != "Disable" && x.ShowInLocal).ToList();
            }

            public List<LocationModel> BranchLocations
            {
                get => locations.Where(x => x.status != "Disable" && x.locationMore.CentralSync).ToList();
            }
            /// <summary>
            /// The lists above do not follow changes to locations, so call this after editing it.
            /// BranchLocations is not raised here.
            /// </summary>
            public void OnActiveLocationsChanged()
            {
                OnPropertyChanged(nameof(StockTrasferLocations));
                OnPropertyChanged(nameof(ActiveLocations));
                OnPropertyChanged(nameof(LocalLocations));
                OnPropertyChanged(nameof(InhouseLocations));
            }

            public List<LocationModel> InhouseLocations
            {
                // Starts with a new "Main Stock" entry with an empty Id on every read, followed by
                // the active, locally shown locations without central sync. By Equals, that entry
                // matches any other location with an empty Id.
                get => new List<LocationModel> { new LocationModel { Location = "Main Stock", Id = string.Empty } }.Concat(ActiveLocations.Where(x => !x.locationMore.CentralSync && x.ShowInLocal).ToList()).ToList();
            }

            private bool isLocationListLoading;
        
            public List<LocationModel> LocalLocations
            {
                get
                {
                    // A new list is built on every read. The two fixed entries come first: Main
                    // Stock with an empty Id, and Inhouse with the INHOUSE Id. After them come
                    // active locations that are not centrally synced and are shown locally.
                    return new[]
                    {
                        new LocationModel
                        {
                            Location = "Main Stock", Id = string.Empty,
                        },
                        new LocationModel
                        {
                            Location = "Inhouse Stock", Id = "INHOUSE", IsInhouse = true, IsEditable = false,
                        }
                     }
                    .Concat(ActiveLocations.Where(x => x.locationMore.CentralSync == false && x.ShowInLocal == true).ToList()).ToList();
                }
            }


            public LocationModel _tempLocation
            {
                // Created on first read, so this never returns null.
                get => __tempLocation ?? (__tempLocation = new LocationModel());
                set
                {
                    if (__tempLocation == value) return;
                    __tempLocation = value;
                    OnPropertyChanged();
                }
            }


            public bool IsCentralSync => CentralSyncStatic._centralSync.IsEnabled;


            public DateTime? LastUpdatedTime { get; set; }

            public async Task<bool> LocationList()
            {
                if (isLocationListLoading)
                {
                    // A caller arriving during a load waits for it, so it reads the whole list.
                    while (isLocationListLoading) await Task.Delay(20);
                    return false;
                }
                // Guards against overlapping loads. Every return path below must reset this flag,
                // or later calls will keep waiting.
                isLocationListLoading = true;
                try
                {

                var LastUpdatedValue = await PelbeVanDb.MySQLStringAsync($"SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'LocationUpdated'");
                DateTime? _LastUpdatedTimeDateTime = null;
                if (LastUpdatedValue != "")
                {
                    var _LastUpdatedTime = ZendeRixHelper.ConvertToInt(LastUpdatedValue);
                    _LastUpdatedTimeDateTime = PelbeVanHelper1.EpochToTime(_LastUpdatedTime);
                }

                if (LastUpdatedTime != null)
                {
                    // Skips the reload only when a list has been loaded before and the stored
                    // stamp equals the one it was loaded with. An empty pref gives a null stamp,
                    // which matches only a null LastUpdatedTime, so the first call always reloads.
                    if (LastUpdatedTime == _LastUpdatedTimeDateTime)
                    {
                        isLocationListLoading = false;
                        return false;
                    }
                }

                // The list is rebuilt from scratch. If the stream yields nothing, the list is left
                // empty.
                locations.Clear();

                var _sql = "SELECT `id`,`location`,`system_id`,`moredetails`,`status` FROM `location`;";

                var _hasData = false;

                await foreach (var data in PelbeVanDb.MySQLStreamAsync(_sql, reader => new Location
                {
                    Id = reader.GetInt32("id"),
                    LocationName = reader.GetString("location"),
                    SystemId = reader.GetString("system_id"),
                    Moredetails = JsonConvert.DeserializeObject<LocationMoreModel>(reader.IsDBNull(reader.GetOrdinal("moredetails")) ? "{}" : reader.GetString("moredetails") ?? "{}") ?? new LocationMoreModel(),
                    Status = reader.GetString("status")
                }))
                {
                    if (!_hasData) _hasData = true;

                    locations.Add(new LocationModel()
                    {
                        Id = data.Id.ToString() ?? "",
                        Location = data.LocationName,
                        SystemId = data.SystemId,
                        status = data.Status,
                        locationMore = data.Moredetails,
                        IsDelete = data.Status == "Disable"
                    });
                }

                // An empty location table returns true without recording the stamp, adding the
                // current branch or raising the change notice, so the next call queries again.
                if (_hasData == false)
                {
                    isLocationListLoading = false;
                    return true;
                }

                // If a streamed row carries the branch's SystemId, that row is relabelled and
                // locked as the current location. Otherwise a synthetic entry with no Id is
                // appended, and this also happens when the branch id is empty.
                if (!string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId) && locations.Any(x => x.SystemId == PelbevanPref._orgRules.CentralSyncBranchId))
                {
                    var _first = locations.First(x => x.SystemId == PelbevanPref._orgRules.CentralSyncBranchId);
                    _first.Location = SettingsModel._PelbevanSet.ShopName + " (Current Location)";
                    _first.IsCurrentBranch = true;
                    _first.IsEditable = false;
                    _first.ShowInLocal = false;
                }
                else
                {
                    locations.Add(new LocationModel()
                    {
                        SystemId = PelbevanPref._orgRules.CentralSyncBranchId,
                        Location = SettingsModel._PelbevanSet.ShopName + " (Current Location)",
                        IsCurrentBranch = true,
                        IsEditable = false,
                        ShowInLocal = false,
                    });
                }

                // The stamp is recorded only after a full rebuild, so a later unchanged stamp
                // really does describe the list now held.
                LastUpdatedTime = _LastUpdatedTimeDateTime;
                OnActiveLocationsChanged();
                isLocationListLoading = false;
                return true;
                }
                finally
                {
                    isLocationListLoading = false;
                }
            }


            public LocationListModel ShallowCopy()
            {
                // Each location is copied into a new list, so adding or removing entries on the
                // copy leaves this list alone. The copy starts with no LastUpdatedTime, so its
                // first LocationList call reloads.
                LocationListModel locationList = new LocationListModel();

                foreach (var location in locations)
                {
                    locationList.locations.Add(location.ShallowCopy());
                }

                return locationList;
            }


            public async Task LastUpdated()
            {
                var _now = DateTime.Now;
                // Writes the current time as an epoch to the LocationUpdated pref that
                // LocationList compares against, then records the same moment locally.
                await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("LocationUpdated", PelbeVanHelper1.TimeToEpoch(_now).ToString()), "", "");
                LastUpdatedTime = _now;
            }


            // Multi-branch location scoping (PelbeVanBranchScope). Locations are GLOBAL: a
            // location's branch is its outlet_id, and a stock location id LC_<n> maps to
            // location.id n. INHOUSE / blank / main belong to the Main (Outlet 1) branch.
            // CentralSync locations bypass the scope. Single-branch: no scoping at all.

            /// In the current branch: single-branch, central-sync, or owned by the current branch.
            public static bool IsInCurrentBranch(LocationModel x)
                => !PelbeVanBranchScope.IsMultiBranch || x.locationMore.CentralSync || IsOwnedByCurrentBranch(x);


            /// Owned by the current branch by outlet ownership alone (central-sync excluded).
            private static bool IsOwnedByCurrentBranch(LocationModel x)
            {
                int stockBranch = PelbeVanBranchScope.StockBranchId;
                // On Main, BranchId 0 also counts as owned. Labelled repeats this test inline, so
                // change both together.
                return stockBranch == 1
                    ? (x.BranchId == 0 || x.BranchId == stockBranch)    // Outlet 1 incl. unstamped
                    : x.BranchId == stockBranch;
            }


            /// Main Stock is shown in single-branch mode and on the main outlet only.
            public static bool ShowsMainStock
                => !PelbeVanBranchScope.IsMultiBranch || PelbeVanBranchScope.StockBranchId == 1;


            /// SQL predicate on a stock table's location-id column restricting to the
            /// current branch's locations via the GLOBAL location table (the location id
            /// is resolved to its outlet_id). On a branch only locations of that outlet
            /// match; on Main (outlet 1) every location not owned by another outlet matches,
            /// including empty / "main" / "INHOUSE" ids.
            /// Single-branch: always 1=1. Usage:  AND {guard}.
            public static string BranchStockLocCond(string locIdColumn)
            {
                // locIdColumn is pasted into the SQL text exactly as given, so callers pass a
                // column reference such as a table-qualified location-id column. Only the integer
                // branch id is added alongside it.
                if (!PelbeVanBranchScope.IsMultiBranch)
                    return "1=1";

                int bid = PelbeVanBranchScope.StockBranchId;
                // Turns the stock table's location id into the numeric `location.id`. For example,
                // "LC_12" becomes 12. NULL, empty, "main" and "INHOUSE" all cast to 0 in MySQL, so
                // they land on the Main side of the test below.
                string li = "CAST(REPLACE(COALESCE(" + locIdColumn + ",''),'LC_','') AS UNSIGNED)";
                // Main (outlet 1) = every location NOT owned by another branch.
                return bid == 1
                    ? li + " NOT IN (SELECT `id` FROM `location` WHERE `outlet_id` NOT IN (0," + bid + "))"
                    : li + " IN (SELECT `id` FROM `location` WHERE `outlet_id` = " + bid + ")";
            }


            /// View-Stocks scope: restricts to the outlets the current view covers. When the
            /// view includes Main (outlet 1), every location not owned by another outlet matches
            /// too. No view scope: 1=1.
            public static string ViewStockLocCond(string locIdColumn)
            {
                var viewIds = PelbeVanBranchScope.ViewStockBranchIds;
                if (viewIds == null)
                    return "1=1";

                string li = "CAST(REPLACE(COALESCE(" + locIdColumn + ",''),'LC_','') AS UNSIGNED)";
                string ids = string.Join(",", viewIds);
                // Example: a view of {1,3} builds `outlet_id NOT IN (0,1,3)`, so Main-style ids
                // and locations of outlets 1 and 3 match. A view of {2,3} builds `outlet_id IN
                // (2,3)`, which excludes the ids that cast to 0.
                return viewIds.Contains(1)
                    ? li + " NOT IN (SELECT `id` FROM `location` WHERE `outlet_id` NOT IN (0," + ids + "))"
                    : li + " IN (SELECT `id` FROM `location` WHERE `outlet_id` IN (" + ids + "))";
            }


            /// Does the current branch own this stock location id? Single-branch owns
            /// everything; empty, "main" and unknown ids belong to Main Stock.
            public bool OwnsStockLocId(string locId)
            {
                if (!global::ZendeRix.cs.PelbeVanBranchScope.IsMultiBranch) return true;

                string id = PelbeVanItemHelper.NormalizeStockLocationId(locId);
                if (id.Length == 0 || id.Equals("main", StringComparison.OrdinalIgnoreCase)) return ShowsMainStock;

                var loc = locations.FirstOrDefault(x => x.Id == id);
                // An unknown id falls back to Main Stock ownership here. ReportOwnsStockLocId
                // instead treats an unknown id as not owned.
                if (loc == null) return ShowsMainStock;

                return IsOwnedByCurrentBranch(loc);
            }


            /// Does the report's stock scope own this location id? Empty and "main"
            /// belong to outlet 1; an unknown location is not owned.
            public bool ReportOwnsStockLocId(string locId)
            {
                var reportIds = global::ZendeRix.cs.PelbeVanBranchScope.ReportStockBranchIds;
                // A null report scope, or a report that sees all stock, owns every id.
                if (reportIds == null || global::ZendeRix.cs.PelbeVanBranchScope.ReportSeesAllStock) return true;

                string id = PelbeVanItemHelper.NormalizeStockLocationId(locId);
                if (id.Length == 0 || id.Equals("main", StringComparison.OrdinalIgnoreCase))
                    return reportIds.Contains(1);

                var loc = locations.FirstOrDefault(x => x.Id == id);
                // Loaded BranchIds are already mapped from 0 to 1, so unstamped locations count as
                // outlet 1 here.
                return loc != null && reportIds.Contains(loc.BranchId);
            }


            /// LocalLocations as a stock report sees them under multi-branch: main (when
            /// the report owns it), inhouse, then the report-owned non-central-sync
            /// locations, branch-labelled. Single-branch it is LocalLocations itself.
            public List<LocationModel> ReportLocalLocations
            {
                get
                {
                    if (!PelbeVanBranchScope.IsMultiBranch) return LocalLocations;

                    var result = new List<LocationModel>();
                    // Main Stock is listed only when the report scope includes outlet 1. Inhouse
                    // Stock is always listed.
                    if (ReportOwnsStockLocId(""))
                        result.Add(new LocationModel { Location = "Main Stock", Id = string.Empty });
                    result.Add(new LocationModel { Location = "Inhouse Stock", Id = "INHOUSE", IsInhouse = true, IsEditable = false });
                    foreach (var x in AllActive.Where(x => !x.locationMore.CentralSync && ReportOwnsStockLocId(x.Id)))
                        result.Add(Labelled(x));
                    return result;
                }
            }


            private IEnumerable<LocationModel> AllActive => locations
                .Where(x => x.status != "Disable" && x.ShowInLocal);


            // Branch-labelled form of a location: non-central-sync locations that belong to
            // another outlet carry their branch name ("<loc> — <branch>") so the shared
            // dropdown is unambiguous. Own locations, single-branch and central-sync → unchanged.
            private static LocationModel Labelled(LocationModel x)
            {
                if (!PelbeVanBranchScope.IsMultiBranch || x.locationMore.CentralSync || string.IsNullOrEmpty(x.BranchName))
                    return x;
                int stockBranch = PelbeVanBranchScope.StockBranchId;
                bool isOwn = stockBranch == 1 ? (x.BranchId == 0 || x.BranchId == stockBranch) : x.BranchId == stockBranch;
                if (isOwn) return x;
                // The suffix is set on the ShallowCopy result, not on x, because x is the entry
                // held in `locations`. Mutating x would rename it in every other list.
                var dup = x.ShallowCopy();
                dup.Location = x.Location + " — " + x.BranchName;
                return dup;
            }


            // Scope-aware location lists. AllActiveLocations returns ALL active locations;
            // the others are scoped to the current branch in multi-branch mode.
            public List<LocationModel> AllActiveLocations => AllActive.ToList();


            // Main Stock dropdown entry; present only where the stock done there is the
            // main outlet's. Filtering and stock figures key on empty string for it.
            private IEnumerable<LocationModel> MainStockEntry => ShowsMainStock
                ? new[] { new LocationModel { Location = "Main Stock", Id = string.Empty } }
                : Array.Empty<LocationModel>();

            private string _mainOutletName = "";

            private bool _loadedWithBranch;
}
        #endregion
    }
}
