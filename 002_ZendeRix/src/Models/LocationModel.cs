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
        public class LocationModel : INotifyPropertyChanged , IDisposable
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
            /// failures return false. A duplicate name returns true without writing anything.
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
                    return true;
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
        }
        #endregion
    }
}
