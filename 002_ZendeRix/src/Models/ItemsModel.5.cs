/*
 * Holds nested parts of ItemsModel for locations and transfers. LocationMoreModel carries a
 * location's extra details as change-notifying properties, and keeps a combined mobile number in
 * step with its country-code and number parts in both directions. LocationListModel loads the
 * `location` table over MySQL into an observable collection. Whenever the location watermark or
 * the branch mode changes, it rebuilds that collection and then derives dropdown lists from it,
 * each built fresh on every read. It also scopes those lists to the current outlet and builds SQL
 * predicates that apply the same outlet scoping inside stock queries. TransferMore only holds a
 * shipment field and the change-notification helper.
 */
using Microsoft.VisualBasic;
using ZendeRix.Constants;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Helper;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class LocationMoreModel : INotifyPropertyChanged, IDisposable
        {
            private string _tabName = string.Empty;
            /// <summary>
            /// The setter raises a change notification only when the value actually differs. Email,
            /// GSTIN, Pincode, State and Opening below follow the same pattern.
            /// </summary>
            [DefaultValue("")]
            public string Address
            {
                get => _address;
                set
                {
                    if (_address != value)
                    {
                        _address = value;
                        OnPropertyChanged(nameof(Address));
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
                        OnPropertyChanged(nameof(Email));
                    }
                }
            }


            /// <summary>
            /// These are the split halves of MobileNo. SplitMobileNumber fills them when MobileNo
            /// is set, and their own setters fill them when edited directly.
            /// </summary>
            private string _mobileCountryCode = "";
            private string _mobileNumber = "";

            /// <summary>
            /// MobileNo is the value that gets serialized, because both of its parts are
            /// JsonIgnore. When deserialization sets it to a new value, the setter splits it again,
            /// so the parts never need storing.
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
                        OnPropertyChanged(nameof(MobileNo));

                        // Parse the mobile number into country code and number
                        if (!_isUpdatingFromMobileNo)
                        {
                            SplitMobileNumber(value);
                        }
                    }
                }
            }

            /// <summary>
            /// Splits a full number into a "+"-prefixed country code and the remaining digits. It
            /// writes the backing fields directly rather than going through the part setters, so it
            /// never calls UpdateMobileNo. Empty or null input clears both parts.
            /// </summary>
            private void SplitMobileNumber(string fullNumber)
            {
                if (string.IsNullOrEmpty(fullNumber))
                {
                    _mobileCountryCode = "";
                    _mobileNumber = "";
                    OnPropertyChanged(nameof(MobileCountryCode));
                    OnPropertyChanged(nameof(MobileNumber));
                    return;
                }

                string countryCode = "";
                string number = fullNumber;

                // Remove spaces and special chars for processing
                string cleaned = fullNumber.Replace(" ", "").Replace("-", "").Replace("(", "").Replace(")", "");

                // Try to match known country codes
                var sortedCodes = MobileCountryCodeList
                    .Select(cc => cc.Code.Replace("+", ""))
                    .OrderByDescending(cc => cc.Length)
                    .ToList();

                // Known codes have their "+" stripped and are tried longest first. That way a
                // short code that is also the prefix of a longer listed code cannot win over it.
                bool foundCode = false;

                // Check if starts with + followed by digits
                if (cleaned.StartsWith("+"))
                {
                    // For example, "+91 98765-43210" is cleaned to "+919876543210". If the list
                    // holds 91, the code becomes "+91" and the number "9876543210".
                    foreach (var code in sortedCodes)
                    {
                        string prefixCode = "+" + code;
                        if (cleaned.StartsWith(prefixCode))
                        {
                            countryCode = prefixCode;
                            number = cleaned.Substring(prefixCode.Length);
                            foundCode = true;
                            break;
                        }
                    }

                    // If + pattern found but code not in list, extract up to 4 digit code
                    if (!foundCode)
                    {
                        // No listed code matched. Up to four digits after "+" become the code:
                        // with no listed match, "+12345678" gives "+1234" and "5678". If "+" is
                        // followed by no digit, the code stays empty and the number keeps the
                        // whole cleaned string.
                        int i = 1;
                        while (i < cleaned.Length && i <= 4 && char.IsDigit(cleaned[i]))
                            i++;

                        if (i > 1)
                        {
                            countryCode = "+" + cleaned.Substring(1, i - 1);
                            number = cleaned.Substring(i);
                        }
                    }
                }
                else
                {
                    // No + prefix - only numbers longer than 10 digits are checked for a leading country code
                    if (cleaned.Length > 10)
                    {
                        // Without "+", a code is only taken off numbers longer than 10 characters,
                        // and only when 7 to 15 characters remain. For example, "919876543210"
                        // with 91 listed gives "+91" and "9876543210". A 10-digit local number is
                        // left whole.
                        foreach (var code in sortedCodes)
                        {
                            if (cleaned.StartsWith(code))
                            {
                                string remaining = cleaned.Substring(code.Length);
                                // Remaining should be a valid mobile number (7-15 digits)
                                if (remaining.Length >= 7 && remaining.Length <= 15)
                                {
                                    countryCode = "+" + code;
                                    number = remaining;
                                    foundCode = true;
                                    break;
                                }
                            }
                        }
                    }

                    // If no code found, it's just the number without country code
                    if (!foundCode)
                    {
                        // The stored number is the cleaned form, without spaces, dashes or
                        // brackets, even though MobileNo itself keeps the text as entered.
                        number = cleaned;
                    }
                }

                // Update without triggering recursive parsing
                _isUpdatingFromMobileNo = true;
                // The flag is raised while the two notifications fire. Any setter reached from
                // those notifications then skips UpdateMobileNo and the re-split, so the two
                // directions cannot loop.
                _mobileCountryCode = countryCode;
                _mobileNumber = number;
                OnPropertyChanged(nameof(MobileCountryCode));
                OnPropertyChanged(nameof(MobileNumber));
                _isUpdatingFromMobileNo = false;
            }

            /// <summary>
            /// Editing the code rebuilds MobileNo through UpdateMobileNo. Like the other
            /// properties, it notifies only when the value changed.
            /// </summary>
            [DefaultValue("")]
            [JsonIgnore]
            public string MobileCountryCode
            {
                get => _mobileCountryCode;
                set
                {
                    if (_mobileCountryCode != value)
                    {
                        _mobileCountryCode = value;
                        OnPropertyChanged(nameof(MobileCountryCode));
                        UpdateMobileNo();
                    }
                }
            }

            [DefaultValue("")]
            [JsonIgnore]
            public string MobileNumber
            {
                get => _mobileNumber;
                set
                {
                    // Only spaces are stripped here. The comparison and the stored value both use
                    // the stripped form, so typing "98765 43210" over "9876543210" changes
                    // nothing.
                    string cleanedVal = string.IsNullOrEmpty(value) ? value : value.Replace(" ", "");
                    if (_mobileNumber != cleanedVal)
                    {
                        _mobileNumber = cleanedVal;
                        OnPropertyChanged(nameof(MobileNumber));
                        UpdateMobileNo();
                    }
                }
            }

            /// <summary>
            /// Rebuilds MobileNo from the two parts. It returns at once while a split is in
            /// progress. Otherwise it concatenates the parts: "+91" and "98765" give "+9198765". If
            /// only one part is present, that part alone is used, and if neither is, the result is
            /// empty.
            /// </summary>
            private void UpdateMobileNo()
            {
                if (_isUpdatingFromMobileNo)
                    return;

                // Combine country code and number
                string combined = "";
                if (!string.IsNullOrEmpty(_mobileCountryCode) && !string.IsNullOrEmpty(_mobileNumber))
                {
                    combined = _mobileCountryCode + _mobileNumber;
                }
                else if (!string.IsNullOrEmpty(_mobileNumber))
                {
                    combined = _mobileNumber;
                }
                else if (!string.IsNullOrEmpty(_mobileCountryCode))
                {
                    combined = _mobileCountryCode;
                }

                // MobileNo is written under the flag, so its own setter path does not split the
                // value straight back into parts.
                if (_mobileNo != combined)
                {
                    _isUpdatingFromMobileNo = true;
                    _mobileNo = combined;
                    OnPropertyChanged(nameof(MobileNo));
                    _isUpdatingFromMobileNo = false;
                }
            }

            // Country code list for binding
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
                        OnPropertyChanged(nameof(GSTIN));
                    }
                }
            }

            /// <summary>
            /// Pincode keeps a string so that leading zeros and any non-digit formats survive
            /// unchanged.
            /// </summary>
            private string _pincode = string.Empty;

            [DefaultValue("")]
            public string Pincode
            {
                get => _pincode;
                set
                {
                    if (_pincode != value)
                    {
                        _pincode = value;
                        OnPropertyChanged(nameof(Pincode));
                    }
                }
            }

            /// <summary>
            /// The property is JsonIgnore, so it is not serialized and stays unset until
            /// ListCountry fills it.
            /// </summary>
            [JsonIgnore]
            public IList<CountrySingle> CountryList { get; set; }
            public void ListCountry()
            {
                // A blank entry is placed first, so the country dropdown always offers an empty
                // choice ahead of the configured countries.
                CountryList = (new List<CountrySingle> { new CountrySingle { country = "" } }).Concat(PelbevanPref._govRules.countryCode.countryList).ToList();
                OnPropertyChanged(nameof(CountryList));
            }

            /// <summary>
            /// Changing the country immediately refreshes StateList. This also happens when Dispose
            /// resets the country to empty.
            /// </summary>
            [DefaultValue("")]  
            public string Country
            {
                get => _country;
                set
                {
                    if (_country != value)
                    {
                        _country = value;
                        OnPropertyChanged(nameof(Country));
                        SelectState();
                    }
                }
            }

            public IEnumerable<StateCodes> StateList { get; set; }

            /// <summary>
            /// If an entry in the shared country list matches Country, its state list is copied
            /// into the shared temporary slot. If none matches, including an empty Country,
            /// StateList takes whatever that shared slot already held from an earlier selection,
            /// possibly by another instance.
            /// </summary>
            public void SelectState()
            {
                if (PelbevanPref._govRules.countryCode.countryList.Where(x => x.country == Country).Count() > 0)
                {
                    PelbevanPref._govRules.countryCode._tempSingle.list = PelbevanPref._govRules.countryCode.countryList.Where(x => x.country == Country).First().list;
                }

                // StateList is assigned, not filtered, so it refers to the same list object held
                // in the shared configuration.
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
                        OnPropertyChanged(nameof(State));
                    }
                }
            }

            [DefaultValue(0.00)]
            public double Opening
            {
                get => _opening;
                set
                {
                    if (_opening != value)
                    {
                        _opening = value;
                        OnPropertyChanged(nameof(Opening));
                    }
                }
            }

            [DefaultValue(0.00)]
            public DateTime? OpeningDate
            {
                get => _openingDate;
                set
                {
                    if (_openingDate != value)
                    {
                        _openingDate = value;
                        OnPropertyChanged(nameof(OpeningDate));
                    }
                }
            }

            /// <summary>
            /// MemberwiseClone copies the fields one by one. Lists and other referenced objects
            /// stay shared between the copy and the original.
            /// </summary>
            public LocationMoreModel ShallowCopy()
            {
                return (LocationMoreModel)this.MemberwiseClone();
            }
            /// <summary>
            /// Resets the details to empty values through the property setters, so each change
            /// raises its notification. Setting Country here also runs SelectState.
            /// </summary>
            public void Dispose()
            {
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
                Opening = 0.00;
                OpeningDate = null;
            }
        }

        /// <summary>
        /// Holds every row of the `location` table. It exposes derived lists whose getters rebuild
        /// new List objects on every read, so callers should not expect the same instances from one
        /// read to the next.
        /// </summary>
        public class LocationListModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing store for locations. It is created lazily and replaced with an empty
            /// collection when set to null, so locations never returns null.
            /// </summary>
            private ObservableCollection<LocationModel> _locationsBacking;
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public ObservableCollection<LocationModel> locations
            {
                get => _locationsBacking ?? (_locationsBacking = new ObservableCollection<LocationModel>());
                // The setter raises no notification. After replacing the collection, call
                // OnActiveLocationsChanged so that bound lists refresh.
                set => _locationsBacking = value ?? new ObservableCollection<LocationModel>();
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
                // A stock branch id of 1 also claims unstamped locations (BranchId 0). On outlet
                // 3, for example, BranchId 0 does not count as owned, while on outlet 1 it does.
                // Central-sync status is not considered here.
                int stockBranch = PelbeVanBranchScope.StockBranchId;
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
                if (!PelbeVanBranchScope.IsMultiBranch)
                    return "1=1";

                // On outlet 3, for example, the result is "... IN (SELECT `id` FROM `location`
                // WHERE `outlet_id` = 3)". On outlet 1 it is "... NOT IN (... `outlet_id` NOT IN
                // (0,1))".
                int bid = PelbeVanBranchScope.StockBranchId;
                // Turns a stock location id into a number: null becomes '' and the "LC_" prefix is
                // dropped. For example, "LC_12" becomes 12. In MySQL, non-numeric text such as ''
                // or "INHOUSE" casts to 0, which no location owned by another outlet uses, so the
                // outlet 1 form lets it through. The column text is inserted as given, so the
                // caller supplies a valid column expression.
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
                // A null view scope means the view covers every outlet, so no restriction is
                // applied.
                var viewIds = PelbeVanBranchScope.ViewStockBranchIds;
                if (viewIds == null)
                    return "1=1";

                string li = "CAST(REPLACE(COALESCE(" + locIdColumn + ",''),'LC_','') AS UNSIGNED)";
                // For example, view ids {1,4} give "outlet_id NOT IN (0,1,4)". That keeps the
                // locations of outlets 1 and 4, unstamped ones, and ids with no location row. Ids
                // {3,4} give "outlet_id IN (3,4)".
                string ids = string.Join(",", viewIds);
                return viewIds.Contains(1)
                    ? li + " NOT IN (SELECT `id` FROM `location` WHERE `outlet_id` NOT IN (0," + ids + "))"
                    : li + " IN (SELECT `id` FROM `location` WHERE `outlet_id` IN (" + ids + "))";
            }

            /// Does the current branch own this stock location id? Single-branch owns
            /// everything; empty, "main" and unknown ids belong to Main Stock.
            public bool OwnsStockLocId(string locId)
            {
                // Single-branch mode owns every location, so no lookup is needed.
                if (!global::ZendeRix.cs.PelbeVanBranchScope.IsMultiBranch) return true;

                // The normalized id is compared with each LocationModel.Id, which LocationList
                // fills from the table's numeric id.
                string id = PelbeVanItemHelper.NormalizeStockLocationId(locId);
                if (id.Length == 0 || id.Equals("main", StringComparison.OrdinalIgnoreCase)) return ShowsMainStock;

                var loc = locations.FirstOrDefault(x => x.Id == id);
                // An id with no matching loaded location is treated like Main Stock. It is
                // therefore visible only where Main Stock is shown, that is in single-branch mode
                // or on outlet 1.
                if (loc == null) return ShowsMainStock;

                // Central-sync locations are not shown in this ownership test, unlike
                // IsInCurrentBranch.
                return IsOwnedByCurrentBranch(loc);
            }

            /// Does the report's stock scope own this location id? Empty and "main"
            /// belong to outlet 1; an unknown location is not owned.
            public bool ReportOwnsStockLocId(string locId)
            {
                // With no report scope, or with a scope that sees all stock, every id is owned.
                var reportIds = global::ZendeRix.cs.PelbeVanBranchScope.ReportStockBranchIds;
                if (reportIds == null || global::ZendeRix.cs.PelbeVanBranchScope.ReportSeesAllStock) return true;

                string id = PelbeVanItemHelper.NormalizeStockLocationId(locId);
                if (id.Length == 0 || id.Equals("main", StringComparison.OrdinalIgnoreCase))
                    return reportIds.Contains(1);

                // An unknown id is not owned, which is the opposite of OwnsStockLocId. BranchId is
                // already 1 for unstamped rows, because LocationList maps outlet 0 to 1.
                var loc = locations.FirstOrDefault(x => x.Id == id);
                return loc != null && reportIds.Contains(loc.BranchId);
            }

            /// LocalLocations as a stock report sees them under multi-branch: main (when
            /// the report owns it), inhouse, then the report-owned non-central-sync
            /// locations, branch-labelled. Single-branch it is LocalLocations itself.
            public List<LocationModel> ReportLocalLocations
            {
                get
                {
                    // In single-branch mode this is exactly LocalLocations: Main Stock, Inhouse
                    // Stock and the local locations.
                    if (!PelbeVanBranchScope.IsMultiBranch) return LocalLocations;

                    var result = new List<LocationModel>();
                    // The empty id stands for Main Stock, so this adds the entry only when the
                    // report scope includes outlet 1.
                    if (ReportOwnsStockLocId(""))
                        result.Add(new LocationModel { Location = "Main Stock", Id = string.Empty });
                    result.Add(new LocationModel { Location = "Inhouse Stock", Id = "INHOUSE", IsInhouse = true, IsEditable = false });
                    // The branch labels still compare each location with the current stock branch,
                    // not with the report scope.
                    foreach (var x in AllActive.Where(x => !x.locationMore.CentralSync && ReportOwnsStockLocId(x.Id)))
                        result.Add(Labelled(x));
                    return result;
                }
            }

            /// <summary>
            /// Excludes disabled rows and rows hidden from local lists. This drops the "(Current
            /// Location)" entry that LocationList marks with ShowInLocal false.
            /// </summary>
            private IEnumerable<LocationModel> AllActive => locations
                .Where(x => x.status != "Disable" && x.ShowInLocal);

            // Branch-labelled form of a location: non-central-sync locations that belong to
            // another outlet carry their branch name ("<loc> — <branch>") so the shared
            // dropdown is unambiguous. Own locations, single-branch and central-sync → unchanged.
            private static LocationModel Labelled(LocationModel x)
            {
                // The location is returned as is in single-branch mode, for central-sync rows, and
                // when no branch name is known.
                if (!PelbeVanBranchScope.IsMultiBranch || x.locationMore.CentralSync || string.IsNullOrEmpty(x.BranchName))
                    return x;
                int stockBranch = PelbeVanBranchScope.StockBranchId;
                bool isOwn = stockBranch == 1 ? (x.BranchId == 0 || x.BranchId == stockBranch) : x.BranchId == stockBranch;
                if (isOwn) return x;
                // A copy is relabelled so the LocationModel held in locations keeps its plain
                // name.
                var dup = x.ShallowCopy();
                dup.Location = x.Location + " — " + x.BranchName;
                return dup;
            }

            // Scope-aware location lists. AllActiveLocations returns ALL active locations;
            // the others are scoped to the current branch in multi-branch mode.
            public List<LocationModel> AllActiveLocations => AllActive.ToList();

            /// <summary>
            /// Keeps a location when it belongs to the current branch, is unstamped, or sits at an
            /// outlet whose rights include the Transfer bit, tested with a bitwise AND on RightsAt.
            /// </summary>
            public List<LocationModel> StockTrasferLocations
            {
                get
                {
                    // Own-branch locations, unstamped ones, and those at outlets granting Transfer
                    // rights; another branch's location carries its branch name.
                    var grouped = AllActive.Where(x => IsInCurrentBranch(x) || x.BranchId == 0 || (global::ZendeRix.cs.PelbeVanBranchScope.RightsAt(x.BranchId) & global::ZendeRix.cs.OutletRight.Transfer) != 0)
                        .Select(x =>
                        {
                            // Locations outside the current branch are copied and suffixed with "
                            // — " and their branch name. For example, "Godown" at outlet 2, named
                            // "East", becomes "Godown — East".
                            if (IsInCurrentBranch(x) || string.IsNullOrEmpty(x.BranchName)) return x;
                            var d = x.ShallowCopy();
                            d.Location = x.Location + " — " + x.BranchName;
                            return d;
                        }).ToList();
                    // On an outlet, Main Stock is offered when the main outlet grants Transfer rights.
                    if (!ShowsMainStock && (global::ZendeRix.cs.PelbeVanBranchScope.RightsAt(1) & global::ZendeRix.cs.OutletRight.Transfer) != 0)
                        grouped.Insert(0, new LocationModel { Id = string.Empty, Location = string.IsNullOrEmpty(_mainOutletName) ? "Main Stock" : "Main Stock — " + _mainOutletName,
                                                              BranchId = 1, BranchName = _mainOutletName });
                    // When it is added, the Main Stock entry sits at index 0 with the empty id and
                    // BranchId 1, and is labelled with the main outlet's name when LocationList
                    // found one.
                    return grouped;
                }
            }
            /// <summary>
            /// Active locations in the current branch scope, after Labelled.
            /// </summary>
            public List<LocationModel> ActiveLocations => AllActive
                .Where(IsInCurrentBranch)
                .Select(Labelled).ToList();
            /// <summary>
            /// Central-sync locations that are not disabled. Unlike the other lists, it ignores
            /// ShowInLocal and branch scope.
            /// </summary>
            public List<LocationModel> BranchLocations => locations
                .Where(x => x.status != "Disable" && x.locationMore.CentralSync).ToList();

            /// <summary>
            /// The derived lists are plain computed properties, so bindings only refresh when this
            /// raises their names. Call it after locations changes.
            /// </summary>
            public void OnActiveLocationsChanged()
            {
                OnPropertyChanged(nameof(StockTrasferLocations));
                OnPropertyChanged(nameof(ActiveLocations));
                OnPropertyChanged(nameof(AllActiveLocations));
                OnPropertyChanged(nameof(LocalLocations));
                OnPropertyChanged(nameof(InhouseLocations));
            }

            // Main Stock dropdown entry; present only where the stock done there is the
            // main outlet's. Filtering and stock figures key on empty string for it.
            private IEnumerable<LocationModel> MainStockEntry => ShowsMainStock
                ? new[] { new LocationModel { Location = "Main Stock", Id = string.Empty } }
                : Array.Empty<LocationModel>();

            // Main Stock (where shown) plus the current branch's active locations that are
            // not central-sync and are shown locally.
            public List<LocationModel> InhouseLocations
                => MainStockEntry.Concat(ActiveLocations.Where(x => !x.locationMore.CentralSync && x.ShowInLocal)).ToList();
            /// <summary>
            /// The order is Main Stock (only in single-branch mode or on outlet 1), then the fixed
            /// Inhouse Stock entry with id "INHOUSE", then the scoped locations. It differs from
            /// InhouseLocations only by that Inhouse entry.
            /// </summary>
            public List<LocationModel> LocalLocations
            {
                get
                {
                    IEnumerable<LocationModel> mainStockAndInhouse = MainStockEntry
                        .Append(new LocationModel
                        {
                            Location = "Inhouse Stock",
                            Id = "INHOUSE",
                            IsInhouse = true,
                            IsEditable = false,
                        });

                    // Main Stock (where shown), Inhouse Stock, then the current branch's
                    // non-central-sync locations.
                    return mainStockAndInhouse
                        .Concat(ActiveLocations.Where(x => !x.locationMore.CentralSync && x.ShowInLocal))
                        .ToList();
                }
            }
            /// <summary>
            /// Created lazily on first read. The setter compares references and notifies only when
            /// a different object is assigned.
            /// </summary>
            public LocationModel _tempLocation
            {
                get => __tempLocation ?? (__tempLocation = new LocationModel());
                set
                {
                    if (__tempLocation == value) return;
                    __tempLocation = value;
                    OnPropertyChanged(nameof(_tempLocation));
                }
            }
            /// <summary>
            /// Read-only view of a static setting. It raises no change notification of its own.
            /// </summary>
            public bool IsCentralSync { get => CentralSyncStatic._centralSync.IsEnabled; }

            public DateTime? LastUpdatedTime { get; set; }
            /// <summary>
            /// These fields hold state that LocationList records at each completed load.
            /// ShallowCopy does not copy them, so a copied list starts with null LastUpdatedTime
            /// and reloads on its first LocationList call.
            /// </summary>
            private string _mainOutletName = "";
            private bool _loadedWithBranch;
            private bool isLocationListLoading;
            private LocationModel __tempLocation;
            /// <summary>
            /// Reloads locations from the database only when needed. It returns false when skipped,
            /// either because a load is already running or because nothing changed, and true after
            /// a reload. Every derived list depends on this having run.
            /// </summary>
            public async Task<bool> LocationList()
            {
                // A flag guards against overlapping calls. A second call made while one is
                // awaiting returns false instead of starting another load.
                if (isLocationListLoading) return false;
                isLocationListLoading = true;
                try
                {
                // Fetch the updated time of location
                var _lastUpdatedTimeEpoch = await ZendeRix.cs.PelbevanPrefWatermarks.GetAsync("LocationUpdated");
                DateTime? _LastUpdatedTimeDateTime = null;
                // An empty watermark leaves the time null. LastUpdatedTime then stays null after
                // the load, so every later call reloads again.
                if (_lastUpdatedTimeEpoch != "")
                {
                    _LastUpdatedTimeDateTime = ZendeRix.cs.PelbeVanHelper1.EpochToTime(ZendeRix.cs.ZendeRixHelper.ConvertToInt(_lastUpdatedTimeEpoch));
                }
                // Reload only when the store advanced its watermark or the branch mode changed.
                bool withBranch = PelbeVanBranchScope.IsMultiBranch;
                // The load is skipped only when a previous load recorded the same watermark time
                // under the same branch mode. Switching between single-branch and multi-branch
                // forces a reload even with an unchanged watermark.
                if (LastUpdatedTime != null && LastUpdatedTime == _LastUpdatedTimeDateTime
                    && _loadedWithBranch == withBranch) { isLocationListLoading = false; return false; }
                // The collection is cleared before the query runs, so bound views see an empty
                // list until the rows stream back in.
                locations.Clear();
                await LocationTreeStore.EnsureColumnsAsync("");
                // In single-branch mode `outlet_id` is replaced by a constant 0, so every row
                // later maps to outlet 1.
                string _sql = "SELECT `id`,`location`,`system_id`,`moredetails`,`status`,`parent_id`,`kind`"
                            + (withBranch ? ",`outlet_id`" : ",0 AS `outlet_id`") + " FROM `location`;";
                // Resolve outlet_id → branch name once so LocationModel can carry BranchName
                // for branch-labelled display.
                var branchNames = new Dictionary<int, string>();
                // Branch names are keyed by outlet id. If two branches share an id, the later one
                // overwrites the earlier.
                if (withBranch)
                    foreach (var b in await PelbeVanBranches.ListAsync(true, ""))
                        branchNames[b.Id] = b.Name;
                // This stays false when the table has no rows, which changes how the method
                // finishes below.
                var _hasData = false; //if data exists
                // Streaming load: rows are built inside the reader loop.
                await foreach (var (l, logicalBranch) in PelbeVanDb.MySQLStreamAsync(_sql, r =>
                {
                    // A null `moredetails` is read as "{}". Text that fails the JSON check gets a
                    // fresh LocationMoreModel, as does a deserialization that yields null.
                    // Deserializing runs the property setters, including the MobileNo split.
                    var moredetailsJson = r.IsDBNull("moredetails") ? "{}" : r.GetString("moredetails");
                    var loc = new ZendeRix.Models.Sealed.Location
                    {
                        Id = r.GetInt32("id"),
                        LocationName = r.GetString("location"),
                        SystemId = r.GetString("system_id"),
                        Moredetails = ZendeRix.cs.ZendeRixHelper.IsValidJson(moredetailsJson)
                            ? JsonConvert.DeserializeObject<LocationMoreModel>(moredetailsJson ?? "{}") ?? new LocationMoreModel()
                            : new LocationMoreModel(),
                        Status = r.GetString("status"),
                        ParentId = r.IsDBNull("parent_id") ? (int?)null : r.GetInt32("parent_id"),
                        Kind = r.IsDBNull("kind") ? "" : r.GetString("kind")
                    };
                    // The raw outlet id travels with the row so that the loop can map 0 to 1.
                    return (loc, Convert.ToInt32(r["outlet_id"]));
                }))
                {
                    _hasData = true;
                    // An unstamped location (outlet 0) belongs to Main, outlet 1.
                    int logicalBranchId = logicalBranch == 0 ? 1 : logicalBranch;
                    // The numeric id becomes the string Id that OwnsStockLocId and
                    // ReportOwnsStockLocId compare against. IsDelete mirrors a "Disable" status.
                    locations.Add(new LocationModel
                    {
                        Id = l.Id?.ToString() ?? "",
                        Location = l.LocationName,
                        SystemId = l.SystemId,
                        status = l.Status,
                        locationMore = l.Moredetails,
                        IsDelete = (l.Status == "Disable"),
                        ParentId = l.ParentId,
                        Kind = l.Kind,
                        BranchId = logicalBranchId,
                        BranchName = branchNames.TryGetValue(logicalBranchId, out var bn) ? bn : "",
                    });
                }
                // The branch mode and main outlet name are recorded even when no rows came back.
                _loadedWithBranch = withBranch;
                _mainOutletName = branchNames.TryGetValue(1, out var mainBn) ? mainBn : "";

                // With no rows, the method returns early. No "(Current Location)" entry is added,
                // LastUpdatedTime is not set, and no change notification fires, so the next call
                // loads again.
                if (!_hasData) { isLocationListLoading = false; return true; }
                // If a row's SystemId matches the configured central-sync id, that row becomes the
                // current location. It is renamed to the shop name, locked from editing and hidden
                // from local lists.
                if (!string.IsNullOrEmpty(PelbevanPref._orgRules.CentralSyncBranchId)
                    && locations.Any(x => x.SystemId == PelbevanPref._orgRules.CentralSyncBranchId))
                {
                    var _centralSyncLocationX = locations.First(x => x.SystemId == PelbevanPref._orgRules.CentralSyncBranchId);
                    _centralSyncLocationX.Location = SettingsModel._PelbevanSet.ShopName + " (Current Location)";
                    _centralSyncLocationX.IsCurrentBranch = true;
                    _centralSyncLocationX.IsEditable = false;
                    _centralSyncLocationX.ShowInLocal = false;
                }
                else locations.Add(new LocationModel
                {
                    SystemId = PelbevanPref._orgRules.CentralSyncBranchId,
                    Location = SettingsModel._PelbevanSet.ShopName + " (Current Location)",
                    IsCurrentBranch = true,
                    IsEditable = false,
                    ShowInLocal = false
                });

                // Recording the watermark only here lets the next call skip reloading until the
                // stored value changes.
                LastUpdatedTime = _LastUpdatedTimeDateTime;
                OnActiveLocationsChanged();

                isLocationListLoading = false;
                return true;
                }
                finally
                {
                    // The finally block clears the flag even if the query or deserialization
                    // throws, so later calls are not blocked.
                    isLocationListLoading = false;
                }
            }

            // Copies each location, so the copy can be changed without touching this list.
            public LocationListModel ShallowCopy()
            {
                // Each LocationModel is shallow-copied into a new collection, so items can be
                // edited without affecting this list. Objects referenced by those items stay
                // shared with the originals.
                var copy = new LocationListModel();
                foreach (var loc in locations)
                    copy.locations.Add(loc.ShallowCopy());
                return copy;
            }

            /// <summary>
            /// Stores the current time as an epoch value under the same "LocationUpdated" key that
            /// LocationList reads, then records that time locally.
            /// </summary>
            public async Task LastUpdated()
            {
                var nw = DateTime.Now;
                await PelbeVanDb.MySQLWorkAsync(PelbeVanDb.UpsertPelbevanPrefByMode("LocationUpdated", nw.TimeToEpoch().ToString()));
                LastUpdatedTime = nw;
            }
        }

        public partial class TransferMore : INotifyPropertyChanged, IDisposable
        {
            /// <summary>
            /// The shipment details backing field for this transfer; no other member here reads or
            /// writes it.
            /// </summary>
            private SalesModel.Shipment _Shipmentx;
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
