/*
 * Holds the bindable state behind an item stock statement, an item merge form, item grid column
 * settings, the statement's search filter, single ledger rows and rental pricing slabs, all nested
 * inside ItemsModel. ItemStatementModel owns a SearchItemSatatement and a list of
 * StatementSingleItem rows. Its command first resolves the chosen location against the current
 * location list, then hands the whole model to PelbeVanItemHelper.LoadItemStatement.
 * RefreshSummary must follow any change to the rows before the derived totals reach the UI.
 * RentalSlab stores each amount as a net number with text caches for typed input, and works out
 * tax-inclusive views through ZendeRixHelper. Setters that notify do so only when the value really
 * changes.
 */
using BarcodeStandard;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Collections.ObjectModel;
// WindowsBase (UI-only) not needed here; Core may build for net10.0.
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using Newtonsoft.Json.Linq;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {

        
        /// <summary>
        /// Backs the stock statement view for one item. It combines the item being shown, a
        /// location choice, a date and variant filter, and the resulting ledger rows, and it
        /// derives summary figures from those rows.
        /// </summary>
        public class ItemStatementModel : IDisposable, INotifyPropertyChanged
        {
            private ItemsMain _itemsMain;
            private LocationModel _selectedLocation;
            private SearchItemSatatement _searchStatement;
            /// <summary>
            /// Null until first use. _ActiveLocationList fills it on first read, and
            /// LoadActiveLocation and a multi-branch SearchItemStatement replace it with a fresh
            /// read from _locationList.
            /// </summary>
            private List<LocationModel> _activeLocationCache;

            #region Binding DIs
            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName supplies the calling property's name when no argument is given.
            /// Derived properties such as IsRentalItem must be named explicitly.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>Section Item being edited in the Item Ledger.</summary>
            public ItemsMain NewItemMoldel
            {
                // Reads never yield null. The first read creates an empty ItemsMain and keeps it,
                // so bindings, IsRentalItem and Dispose can use it without null checks.
                get { return _itemsMain ??= new ItemsMain(); }
                set
                {
                    if (_itemsMain == value) { return; }
                    _itemsMain = value;
                    OnPropertyChanged();
                    // IsRentalItem depends on the item, so it is raised together with it. A later
                    // change to porc inside the same ItemsMain does not raise IsRentalItem from
                    // here.
                    OnPropertyChanged(nameof(IsRentalItem));
                }
            }
            /// <summary>
            /// True when the item's porc equals ItemsType.Rental. The null-conditional never
            /// short-circuits, because the NewItemMoldel getter always returns an instance.
            /// </summary>
            [JsonIgnore]
            public bool IsRentalItem => NewItemMoldel?.porc == ItemsType.Rental;
            /// <summary>Section Selected location.</summary>
            public LocationModel SelectedLocation
            {
                get => _selectedLocation;
                set
                {
                    if (_selectedLocation == value)
                    {
                        return;
                    }

                    _selectedLocation = value;
                    OnPropertyChanged(nameof(SelectedLocation));
                }
            }

            /// <summary>Section Search item statement.</summary>
            public SearchItemSatatement SearchStatement
            {
                // Created on first read like NewItemMoldel, so the date and variant filters always
                // have an object to bind to.
                get { return _searchStatement ??= new SearchItemSatatement(); }
                set
                {
                    if (_searchStatement == value) { return; }
                    _searchStatement = value;
                    OnPropertyChanged(nameof(SearchStatement));
                }
            }
            [JsonIgnore]
            public IList<LocationModel> _ActiveLocationList
            {
                // The first read copies ReportLocalLocations from the shared _locationList and
                // keeps it. Later reads return that same list until LoadActiveLocation or a
                // multi-branch search replaces it and raises the change.
                get { return _activeLocationCache ??= _locationList.ReportLocalLocations; }
            }


            /// <summary>Section Selected Location index.</summary>
            public int LocationIndex { get; set; } = 0;            /// <summary>Section Stock Ledger entries (ObservableCollection for UI binding).</summary>
            /// <summary>
            /// The summary and visibility properties below are recomputed from this collection on
            /// every read. Adding or removing rows raises CollectionChanged only, not their
            /// PropertyChanged, so RefreshSummary must follow any fill or clear.
            /// </summary>
            public ObservableCollection<StatementSingleItem> StatementList { get; set; } = new ObservableCollection<StatementSingleItem>();

            /// <summary>
            /// Calls LocationList only when _locationList holds no locations yet, so repeated calls
            /// do not reload. It then takes ReportLocalLocations into the cache, notifies the list
            /// binding, and preselects the entry whose Id is "INHOUSE". When no such entry exists,
            /// SelectedLocation keeps whatever it held before.
            /// </summary>
            public async Task LoadActiveLocation()
            {
                if (!_locationList.locations.Any())
                {
                    await _locationList.LocationList();
                }
                _activeLocationCache = _locationList.ReportLocalLocations;
                OnPropertyChanged(nameof(_ActiveLocationList));
                // This local shares the field's name but is a separate variable. The assignment
                // below goes through the property, so the equality check and change notification
                // still apply.
                var _selectedLocation = _activeLocationCache.FirstOrDefault(x => x.Id == "INHOUSE");
                if (_selectedLocation != null)
                {
                    this.SelectedLocation = _selectedLocation;
                }
            }
            #endregion

            #region Command Control
            [JsonIgnore]
            public IAsyncCommand ItemStatement_btn
            {
                get
                {
                    // Each read of the property builds a new RelayCommandAsync, so every binding
                    // holds its own instance. The command parameter is ignored, and invoking it
                    // only awaits SearchItemStatement.
                    return new RelayCommandAsync(async param =>
                    {
                        await SearchItemStatement();
                    });
                }
            }
            #endregion

            #region METHODS
            /// <summary>
            /// Loads the statement for the current filters. In multi-branch mode it first re-reads
            /// the location list and maps the selected location onto the refreshed entries, so the
            /// loader never receives a location object from an older list.
            /// </summary>
            public async Task SearchItemStatement()
            {
                // Outside multi-branch mode the cached list and SelectedLocation are passed on
                // untouched. With no location selected, the re-mapping below is skipped and
                // SelectedLocation stays null.
                if (PelbeVanBranchScope.IsMultiBranch)
                {
                    _activeLocationCache = _locationList.ReportLocalLocations;
                    OnPropertyChanged(nameof(_ActiveLocationList));
                    if (SelectedLocation != null)
                    {
                        //Reassign Location 
                        var _activeReturn = _activeLocationCache.FirstOrDefault(x => x.Id == SelectedLocation.Id);
                        //Assign to bin location if not available in active location store model
                        if (_activeReturn == null)
                        {
                            // Falls back to "INHOUSE" when the chosen Id is missing from the
                            // refreshed list. If "INHOUSE" is missing as well, SelectedLocation
                            // becomes null.
                            _activeReturn = _activeLocationCache.FirstOrDefault(x => x.Id == "INHOUSE");
                        }
                        // Assigning the entry from the refreshed list keeps the selection pointing
                        // at an object that belongs to _ActiveLocationList, even when its Id is
                        // unchanged.
                        SelectedLocation = _activeReturn;
                    }
                }

                // The whole model is passed, so the helper sees SelectedLocation as resolved above
                // together with the current SearchStatement and StatementList.
                await PelbeVanItemHelper.LoadItemStatement(this);

            }
            #endregion

            #region Statement summary helpers (derived from StatementList)
            // Not serialized — recomputed from StatementList on demand.
            [JsonIgnore] public double SummaryOpening => StatementList.FirstOrDefault(x => x.IsOpening)?.Balance ?? 0;
            /// <summary>
            /// Opening and total rows are excluded. For rows Opening, In 5, Out 3, In 2 and Total,
            /// SummaryIn is 5 + 2 = 7 and SummaryOut is 3.
            /// </summary>
            [JsonIgnore] public double SummaryIn => StatementList.Where(x => !x.IsOpening && !x.IsTotal).Sum(x => x.StockIn);
            [JsonIgnore] public double SummaryOut => StatementList.Where(x => !x.IsOpening && !x.IsTotal).Sum(x => x.StockOut);
            /// <summary>
            /// Takes the Balance of the last row, whatever its type, so a trailing Total row
            /// supplies the closing figure. An empty list gives 0. For balances 10, 15, 12 the
            /// closing value is 12.
            /// </summary>
            [JsonIgnore] public double SummaryClosing => StatementList.LastOrDefault()?.Balance ?? 0;
            /// <summary>
            /// Counts movement rows only. Opening, three movements and a Total give 3.
            /// </summary>
            [JsonIgnore] public int SummaryEntries => StatementList.Count(x => !x.IsOpening && !x.IsTotal);

            // UI VISIBILITY HELPERS — encapsulate empty/not-empty/negative decisions so
            // the XAML never depends on converters or trigger ordering for these.
            [JsonIgnore] public bool HasStatement => StatementList.Count > 0;
            /// <summary>
            /// Always the opposite of HasStatement. Both exist so that each visibility binding can
            /// use a plain boolean.
            /// </summary>
            [JsonIgnore] public bool IsStatementEmpty => StatementList.Count == 0;
            /// <summary>
            /// Follows SummaryClosing. A last-row Balance of -2.5 makes this true, and an empty
            /// list gives 0 and so false.
            /// </summary>
            [JsonIgnore] public bool IsClosingNegative => SummaryClosing < 0;
            #endregion

            #region Statement refresh helpers — raise a batch of property changes in one go.
            /// <summary>
            /// Raises change notifications for all eight derived properties in one pass. None of
            /// them is notified any other way, so skipping this call after the rows change leaves
            /// the summary bindings showing old values.
            /// </summary>
            public void RefreshSummary()
            {
                foreach (var p in new[]
                {
                    nameof(SummaryOpening), nameof(SummaryIn), nameof(SummaryOut),
                    nameof(SummaryClosing), nameof(SummaryEntries),
                    nameof(HasStatement), nameof(IsStatementEmpty), nameof(IsClosingNegative),
                })
                {
                    OnPropertyChanged(p);
                }
            }
            #endregion

#pragma warning disable CS1591
            /// <summary>
            /// MemberwiseClone copies field values only. The copy shares the ItemsMain,
            /// SearchItemSatatement and StatementList instances, and the current PropertyChanged
            /// subscribers, with the original.
            /// </summary>
            public ItemStatementModel ShallowCopy() => (ItemStatementModel)MemberwiseClone();
            public void Dispose()
            {
                // Reading through the getter creates an empty ItemsMain first if none exists, and
                // that one is disposed. Clearing StatementList also empties it for any shallow
                // copy that shares the collection.
                NewItemMoldel?.Dispose();
                StatementList.Clear();
            }
#pragma warning restore CS1591
        }
        /// <summary>
        /// Holds two items for a merge: the valid target and the item to be merged away. Each is
        /// paired with a UID string that follows the chosen item but can also be set on its own.
        /// </summary>
        public class ItemMergeModel : IDisposable, INotifyPropertyChanged
        {
            private ItemsMain _selectedItem;
            private string _selectUID = string.Empty;
            private ItemsMain _WrongItem;
            private string _WrongUID = string.Empty;

            #region Binding DIs
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>Valid product the wrong one will be merged into.</summary>
            public ItemsMain SelectedItem
            {
                // Reads never yield null. After SelectedItem is set to null, the next read stores
                // and returns a fresh empty ItemsMain.
                get { return _selectedItem ??= new ItemsMain(); }
                set
                {
                    if (_selectedItem == value) { return; }
                    _selectedItem = value;
                    OnPropertyChanged();
                    // The item's notification fires before SelectUID is updated, so a handler of
                    // that first event still sees the previous UID. A null item sets the UID to an
                    // empty string.
                    if (value != null)
                    {
                        this.SelectUID = value.uidx;
                    }
                    else
                    {
                        this.SelectUID = "";
                    }
                }
            }

            /// <summary>Section UID of the valid item (manual fallback).</summary>
            public string SelectUID
            {
                get => _selectUID;
                // Setting the UID directly leaves SelectedItem unchanged, which lets a UID be
                // entered without picking an item.
                set
                {
                    if (_selectUID == value) { return; }
                    _selectUID = value;
                    OnPropertyChanged(nameof(SelectUID));
                }
            }

            /// <summary>Item being merged away.</summary>
            public ItemsMain WrongItem
            {
                // Same lazy creation as SelectedItem. WrongUID is updated from uidx after the
                // item's notification, and a null item sets it to an empty string.
                get { return _WrongItem ??= new ItemsMain(); }
                set
                {
                    if (_WrongItem == value) { return; }
                    _WrongItem = value;
                    OnPropertyChanged();
                    if (value != null)
                    {
                        this.WrongUID = value.uidx;
                    }
                    else
                    {
                        this.WrongUID = "";
                    }
                }
            }

            /// <summary>Section UID of the wrong item.</summary>
            public string WrongUID
            {
                get => _WrongUID;
                set
                {
                    if (_WrongUID == value) { return; }
                    _WrongUID = value;
                    OnPropertyChanged(nameof(WrongUID));
                }
            }
            #endregion
#pragma warning disable CS1591
            /// <summary>
            /// Both items are read through their getters, so a missing one is created empty and
            /// then disposed.
            /// </summary>
            public void Dispose()
            {
                SelectedItem?.Dispose();
                WrongItem?.Dispose();
            }
#pragma warning restore CS1591
        }

        /// <summary>
        /// Holds one boolean per column of the item grid, plus the EnableBulkCascade switch. Every
        /// setter raises its notification only on a real change.
        /// </summary>
        public class ItemSettings : IDisposable, INotifyPropertyChanged
        {
            #region Binding DIs
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>Show or hide UID column in the Manage Items grid.</summary>
            private bool _ShowUID = true;
            /// <summary>
            /// UID, quantity, supplier, VAT and buying price start visible. The other columns start
            /// hidden, and Dispose sets its own fixed pattern.
            /// </summary>
            public bool ShowUID
            {
                get { return _ShowUID; }
                set
                {
                    if (_ShowUID == value) { return; }
                    _ShowUID = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide barcode column in the Manage Items grid.</summary>
            private bool _ShowBarcode = false;
            public bool ShowBarcode
            {
                get { return _ShowBarcode; }
                set
                {
                    if (_ShowBarcode == value) { return; }
                    _ShowBarcode = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide item name column in the Manage Items grid.</summary>
            private bool _ShowName = false;
            public bool ShowName
            {
                get { return _ShowName; }
                set
                {
                    if (_ShowName == value) { return; }
                    _ShowName = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide quantity column in the Manage Items grid.</summary>
            private bool _ShowQuantityin = true;
            public bool ShowQuantityin
            {
                get { return _ShowQuantityin; }
                set
                {
                    if (_ShowQuantityin == value) { return; }
                    _ShowQuantityin = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide item name alias column in the Manage Items grid.</summary>
            private bool _ShowNameAli = false;
            public bool ShowNameAli
            {
                get { return _ShowNameAli; }
                set
                {
                    if (_ShowNameAli == value) { return; }
                    _ShowNameAli = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide size column in the Manage Items grid.</summary>
            private bool _ShowSize = false;
            public bool ShowSize
            {
                get { return _ShowSize; }
                set
                {
                    if (_ShowSize == value) { return; }
                    _ShowSize = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide company column in the Manage Items grid.</summary>
            private bool _ShowCompany = false;
            public bool ShowCompany
            {
                get { return _ShowCompany; }
                set
                {
                    if (_ShowCompany == value) { return; }
                    _ShowCompany = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide brand column in the Manage Items grid.</summary>
            private bool _ShowBrand = false;
            public bool ShowBrand
            {
                get { return _ShowBrand; }
                set
                {
                    if (_ShowBrand == value) { return; }
                    _ShowBrand = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide supplier column in the Manage Items grid.</summary>
            private bool _ShowSupplier = true;
            public bool ShowSupplier
            {
                get { return _ShowSupplier; }
                set
                {
                    if (_ShowSupplier == value) { return; }
                    _ShowSupplier = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide description column in the Manage Items grid.</summary>
            private bool _ShowDescri = false;
            public bool ShowDescri
            {
                get { return _ShowDescri; }
                set
                {
                    if (_ShowDescri == value) { return; }
                    _ShowDescri = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide Category column in the Manage Items grid.</summary>
            private bool _ShowCategory = false;
            public bool ShowCategory
            {
                get { return _ShowCategory; }
                set
                {
                    if (_ShowCategory == value) { return; }
                    _ShowCategory = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide main category column in the Manage Items grid.</summary>
            private bool _ShowMain = false;
            public bool ShowMain
            {
                get { return _ShowMain; }
                set
                {
                    if (_ShowMain == value) { return; }
                    _ShowMain = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide sub category column in the Manage Items grid.</summary>
            private bool _ShowSub = false;
            public bool ShowSub
            {
                get { return _ShowSub; }
                set
                {
                    if (_ShowSub == value) { return; }
                    _ShowSub = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide VAT column in the Manage Items grid.</summary>
            private bool _ShowVAT = true;
            public bool ShowVAT
            {
                get { return _ShowVAT; }
                set
                {
                    if (_ShowVAT == value) { return; }
                    _ShowVAT = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide buying price column in the Manage Items grid.</summary>
            private bool _ShowBuyingPrice = true;
            public bool ShowBuyingPrice
            {
                get { return _ShowBuyingPrice; }
                set
                {
                    if (_ShowBuyingPrice == value) { return; }
                    _ShowBuyingPrice = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide buying price including cess column in the Manage Items grid.</summary>
            private bool _ShowBuyingPriceIncCess = false;
            public bool ShowBuyingPriceIncCess
            {
                get { return _ShowBuyingPriceIncCess; }
                set
                {
                    if (_ShowBuyingPriceIncCess == value) { return; }
                    _ShowBuyingPriceIncCess = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide selling price column in the Manage Items grid.</summary>
            private bool _ShowSellingPrice = false;
            public bool ShowSellingPrice
            {
                get { return _ShowSellingPrice; }
                set
                {
                    if (_ShowSellingPrice == value) { return; }
                    _ShowSellingPrice = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide selling price including cess column in the Manage Items grid.</summary>
            private bool _ShowSellingPriceIncCess = false;
            public bool ShowSellingPriceIncCess
            {
                get { return _ShowSellingPriceIncCess; }
                set
                {
                    if (_ShowSellingPriceIncCess == value) { return; }
                    _ShowSellingPriceIncCess = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide MRP column in the Manage Items grid.</summary>
            private bool _ShowMRP = false;
            public bool ShowMRP
            {
                get { return _ShowMRP; }
                set
                {
                    if (_ShowMRP == value) { return; }
                    _ShowMRP = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide article number column in the Manage Items grid.</summary>
            private bool _ShowArticleNo = false;
            public bool ShowArticleNo
            {
                get { return _ShowArticleNo; }
                set
                {
                    if (_ShowArticleNo == value) { return; }
                    _ShowArticleNo = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide part number column in the Manage Items grid.</summary>
            private bool _ShowPart = false;
            public bool ShowPart
            {
                get { return _ShowPart; }
                set
                {
                    if (_ShowPart == value) { return; }
                    _ShowPart = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide colour column in the Manage Items grid.</summary>
            private bool _ShowColour = false;
            public bool ShowColour
            {
                get { return _ShowColour; }
                set
                {
                    if (_ShowColour == value) { return; }
                    _ShowColour = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide short name column in the Manage Items grid.</summary>
            private bool _Shownickt = false;
            public bool Shownick
            {
                get { return _Shownickt; }
                set
                {
                    if (_Shownickt == value) { return; }
                    _Shownickt = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Show or hide cess column in the Manage Items grid.</summary>
            private bool _ShowCess = false;
            public bool ShowCess
            {
                get { return _ShowCess; }
                set
                {
                    if (_ShowCess == value) { return; }
                    _ShowCess = value;
                    OnPropertyChanged();
                }
            }
            /// <summary>Allow changing HSN/VAT on a section that is already used on bills.</summary>
            private bool _enableBulkCascade = false;
            /// <summary>
            /// Starts off, and Dispose sets it back to off.
            /// </summary>
            public bool EnableBulkCascade
            {
                get { return _enableBulkCascade; }
                set
                {
                    if (_enableBulkCascade == value) { return; }
                    _enableBulkCascade = value;
                    OnPropertyChanged();
                }
            }
            #endregion

#pragma warning disable CS1591
            /// <summary>
            /// Sets the flags back to a fixed pattern rather than the initial values. UID, name,
            /// quantity, size and VAT are set visible, and the other flags assigned here are set
            /// off. Notifications fire only for flags whose value actually changes.
            /// </summary>
            public void Dispose()
            {
                ShowUID = true;
                ShowBarcode = false;
                ShowName = true;
                ShowQuantityin = true;
                ShowNameAli = false;
                ShowSize = true;
                ShowCompany = false;
                ShowBrand = false;
                ShowSupplier = false;
                ShowDescri = false;
                ShowCategory = false;
                ShowMain = false;
                ShowSub = false;
                ShowVAT = true;
                ShowBuyingPrice = false;
                ShowBuyingPriceIncCess = false;
                ShowSellingPrice = false;
                ShowSellingPriceIncCess = false;
                ShowMRP = false;
                ShowArticleNo = false;
                ShowCess = false;
                ShowPart = false;
                ShowColour = false;
                EnableBulkCascade = false;
            }
#pragma warning restore CS1591
        }

        /// <summary>
        /// Holds the filter for a statement search: a date range and the product variant whose
        /// stock is searched.
        /// </summary>
        public class SearchItemSatatement : IDisposable, INotifyPropertyChanged
        {
            /// <summary>
            /// Starts from midnight on the 1st of the current month, passed through
            /// ZendeRixHelper.GetReportStartDate. Whatever that helper returns becomes the initial
            /// From date.
            /// </summary>
            private DateTime _dateFrom = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
            /// <summary>
            /// DateTime.Today carries no time of day, so the range ends at midnight at the start of
            /// the current day.
            /// </summary>
            private DateTime _dateTo = DateTime.Today;
            private PurchaseVariants _itemVariant;

            #region Binding DIs
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>Section Selected start date to filter invoice report.</summary>
            public DateTime DateFrom
            {
                get { return _dateFrom; }
                set
                {
                    if (_dateFrom == value) { return; }
                    _dateFrom = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Section Selected end date to filter invoice report.</summary>
            public DateTime DateTo
            {
                get { return _dateTo; }
                set
                {
                    if (_dateTo == value) { return; }
                    _dateTo = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>Section Selected product to search stock.</summary>
            public PurchaseVariants ItemVariant
            {
                // Created on first read, so bindings to the variant's members always have an
                // object.
                get { return _itemVariant ??= new PurchaseVariants(); }
                set
                {
                    if (_itemVariant == value) { return; }
                    _itemVariant = value;
                    OnPropertyChanged();
                }
            }
            #endregion

#pragma warning disable CS1591
            /// <summary>
            /// Puts both dates back to their initial values and notifies bindings where they
            /// differ. ItemVariant keeps its current value.
            /// </summary>
            public void Dispose()
            {
                DateFrom = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
                DateTo = DateTime.Today;
            }
#pragma warning restore CS1591
        }

        /// <summary>Section One Stock Ledger entry for display in ItemsModel.</summary>
        public class StatementSingleItem : INotifyPropertyChanged
        {
            #region Binding DIs
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            /// <summary>
            /// RefId, StatementDate, StatementType, StatementName, StockIn, StockOut and Balance
            /// notify on change. VName, Location, LocFrom, LocTo and Table are plain
            /// auto-properties, and changing them raises nothing.
            /// </summary>
            private string _refId = string.Empty;
            /// <summary>Section Reference ID (links to the source transaction).</summary>
            public string RefId
            {
                get => _refId;
                set { if (_refId == value) { return; } _refId = value; OnPropertyChanged(); }
            }

            private DateTime? _statementDate;
            /// <summary>Section Date of the transaction (nullable for opening balance).</summary>
            public DateTime? StatementDate
            {
                get => _statementDate;
                set { if (_statementDate == value) { return; } _statementDate = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// The computed flags below compare this text with "Opening" and "Total" using an
            /// ordinal, case-sensitive match, so "opening" counts as an ordinary movement row.
            /// Changing it does not notify the flags that depend on it.
            /// </summary>
            private string _statementType = string.Empty;
            /// <summary>Section Transaction type. "Opening" marks the opening-balance row.</summary>
            public string StatementType
            {
                get => _statementType;
                set { if (_statementType == value) { return; } _statementType = value; OnPropertyChanged(); }
            }

            private string _statementName = string.Empty;
            /// <summary>Section Display name shown in the Bill column.</summary>
            public string StatementName
            {
                get => _statementName;
                set { if (_statementName == value) { return; } _statementName = value; OnPropertyChanged(); }
            }

            /// <summary>Section Variant name (multi-variant items only).</summary>
            public string VName { get; set; } = string.Empty;

            /// <summary>Section Location description (the location this row pertains to).</summary>
            public string Location { get; set; } = string.Empty;

            private double _stockIn;
            /// <summary>Section Stock received at <see cref="Location"/>.</summary>
            public double StockIn
            {
                get => _stockIn;
                set { if (_stockIn == value) { return; } _stockIn = value; OnPropertyChanged(); }
            }

            private double _stockOut;
            /// <summary>Section Stock dispatched from <see cref="Location"/>.</summary>
            public double StockOut
            {
                get => _stockOut;
                set { if (_stockOut == value) { return; } _stockOut = value; OnPropertyChanged(); }
            }

            /// <summary>Section Source location descriptor (transfer rows only — populated for display).</summary>
            public string LocFrom { get; set; } = string.Empty;

            /// <summary>Section Destination location descriptor (transfer rows only — populated for display).</summary>
            public string LocTo { get; set; } = string.Empty;

            /// <summary>Section Source table name used for click navigation.</summary>
            public string Table { get; set; } = string.Empty;

            /// <summary>
            /// Unlike StockIn and StockOut, this value is read as given: nothing in this class adds
            /// or subtracts to produce it.
            /// </summary>
            private double _balance;
            /// <summary>Section Running balance at that row after applying this entry.</summary>
            public double Balance
            {
                get => _balance;
                set { if (_balance == value) { return; } _balance = value; OnPropertyChanged(); }
            }

            // ── Computed (not serialized) ────────────────────────────────────────
            [JsonIgnore] public bool IsOpening => StatementType == "Opening";
            [JsonIgnore] public bool IsTotal => StatementType == "Total";
            /// <summary>
            /// A movement row with any positive StockIn counts as stock-in. A row with StockIn 2
            /// and StockOut 1 is a stock-in row only.
            /// </summary>
            [JsonIgnore] public bool IsStockIn => !IsOpening && !IsTotal && StockIn > 0;
            /// <summary>
            /// Applies only when IsStockIn is false. A row with StockIn 0 and StockOut 4 is a
            /// stock-out row, and one with both at 0 is neither.
            /// </summary>
            [JsonIgnore] public bool IsStockOut => !IsOpening && !IsTotal && !IsStockIn && StockOut > 0;
            [JsonIgnore] public bool IsNegativeBalance => Balance < 0;
            [JsonIgnore] public bool HasVariantName => !string.IsNullOrEmpty(VName);
            /// <summary>
            /// With LocFrom "A" and LocTo "B" this gives "A  →  B". With an empty LocFrom it gives
            /// just "B", for example the location of a non-transfer row.
            /// </summary>
            [JsonIgnore] public string LocationText => !string.IsNullOrEmpty(LocFrom) ? $"{LocFrom}  →  {LocTo}" : LocTo;
            #endregion

#pragma warning disable CS1591
            /// <summary>
            /// Every field holds a value type or an immutable string, so the copy's data is
            /// independent. The PropertyChanged subscribers are copied along with it.
            /// </summary>
            public StatementSingleItem ShallowCopy() => (StatementSingleItem)MemberwiseClone();
#pragma warning restore CS1591
        }
        public partial class RentalSlab : INotifyPropertyChanged
        {
            /// <summary>
            /// One rental pricing tier. Each amount is stored as a net number with a tax-inclusive
            /// view computed from TaxPercent. Each has text caches that keep exactly what the user
            /// typed until a change on the other side clears them.
            /// </summary>
            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            /// <summary>
            /// Builds a .NET numeric format such as "N2" from the current CurrencyDecimal setting,
            /// read on every call. With 2 decimals, 1234.5 is shown with group separators and two
            /// decimals, for example "1,234.50" in a culture using comma grouping.
            /// </summary>
            private static string Fmt(double v) => v.ToString("N" + PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            // ── Editable scalars ──────────────────────────────────────────────
            [System.ComponentModel.DefaultValue(false)]
            public bool IsDefault { get => _isDefault; set { if (_isDefault == value) { return; } _isDefault = value; OnPropertyChanged(); } }
            /// <summary>
            /// Defaults to false. ShouldSerializeIsDefault writes it only when true, so a missing
            /// value reads back as false.
            /// </summary>
            bool _isDefault;

            /// <summary>
            /// The stored default comes from the _period initializer, which is "D".
            /// </summary>
            [System.ComponentModel.DefaultValue("D")]
            public string Period { get => _period; set { if (_period == value) { return; } _period = value; OnPropertyChanged(); } }

            /// <summary>
            /// The stored default comes from the _minUnits initializer, which is 1.
            /// </summary>
            [System.ComponentModel.DefaultValue(1)]
            public int MinUnits { get => _minUnits; set { if (_minUnits == value) { return; } _minUnits = value; OnPropertyChanged(); } }

            /// <summary>
            /// Backed by _maxUnits, which starts at 0.
            /// </summary>
            [System.ComponentModel.DefaultValue(0)]
            public int MaxUnits { get => _maxUnits; set { if (_maxUnits == value) { return; } _maxUnits = value; OnPropertyChanged(); } }
            int _maxUnits;

            [System.ComponentModel.DefaultValue(0.0)]
            public double TaxPercent
            {
                get => _taxPercent;
                // A tax change leaves every net amount as it is but changes all three gross views.
                // So each gross view is re-announced, and each gross text cache is cleared so that
                // its box shows the new formatted value. The net text caches are kept.
                set
                {
                    if (_taxPercent == value) { return; }
                    _taxPercent = value;
                    OnPropertyChanged();
                    // Tax % fans out to all three Wtax-variant properties.
                    OnPropertyChanged(nameof(RatePerUnitWtax));
                    OnPropertyChanged(nameof(MinimumAmountWtax));
                    OnPropertyChanged(nameof(ExceedPenaltyAmountWtax));
                    // Also dirty bound _WtaxInput caches so Wtax entries refresh.
                    _ratePerUnitWtaxInput = null;
                    OnPropertyChanged(nameof(RatePerUnitWtaxInput));
                    _minimumAmountWtaxInput = null;
                    OnPropertyChanged(nameof(MinimumAmountWtaxInput));
                    _exceedPenaltyAmountWtaxInput = null;
                    OnPropertyChanged(nameof(ExceedPenaltyAmountWtaxInput));
                }
            }
            double _taxPercent;
            string _taxPercentInput;
            [Newtonsoft.Json.JsonIgnore]
            public string TaxPercentInput
            {
                // Null cache means the box shows the stored number through Fmt. With 2 decimals, a
                // TaxPercent of 5 shows as "5.00".
                get => _taxPercentInput ?? Fmt(_taxPercent);
                set
                {
                    if (_taxPercentInput == value) { return; }
                    _taxPercentInput = value;
                    OnPropertyChanged();
                    // Parsing uses the current culture. Text that does not parse, such as "abc" or
                    // an empty string, stays in the box while TaxPercent keeps its previous value.
                    if (double.TryParse(value, out var p))
                    {
                        TaxPercent = p;
                    }
                }
            }

            [System.ComponentModel.DefaultValue(0.0)]
            public double RatePerUnit
            {
                get => _ratePerUnit;
                // Clears only the gross text cache. The net text cache is kept, so text just typed
                // into RatePerUnitInput is not reformatted while the user is editing.
                set
                {
                    if (_ratePerUnit == value) { return; }
                    _ratePerUnit = value;
                    OnPropertyChanged();
                    // Cascade: A-branch Wtax value changed.
                    OnPropertyChanged(nameof(RatePerUnitWtax));
                    _ratePerUnitWtaxInput = null;
                    OnPropertyChanged(nameof(RatePerUnitWtaxInput));
                }
            }
            double _ratePerUnit;
            string _ratePerUnitInput;
            [Newtonsoft.Json.JsonIgnore]
            public string RatePerUnitInput
            {
                get => _ratePerUnitInput ?? Fmt(_ratePerUnit);
                set
                {
                    if (_ratePerUnitInput == value) { return; }
                    _ratePerUnitInput = value;
                    OnPropertyChanged();
                    if (double.TryParse(value, out var n))
                    {
                        RatePerUnit = n;        // setter handles cascade to Wtax
                    }
                }
            }

            /// <summary>Rate inclusive of tax — editing back-calculates base. [JsonIgnore]
            /// because it's a computed view of ratePerUnit + taxPercent.</summary>
            [Newtonsoft.Json.JsonIgnore]
            public double RatePerUnitWtax
            {
                // Nothing is stored for the gross figure. Each read is worked out from the net
                // rate and TaxPercent through ZendeRixHelper.TaxCalc.
                get => ZendeRixHelper.TaxCalc(_ratePerUnit, _taxPercent, isIndividual: true);
                set
                {
                    // ReverseCalc turns the entered gross amount back into a net rate, and only
                    // that net rate is stored. The net text cache is cleared so the net box
                    // reformats, while the gross text cache is left holding what was typed.
                    var newBase = ZendeRixHelper.ReverseCalc(value, _taxPercent);
                    if (_ratePerUnit == newBase) { return; }
                    _ratePerUnit = newBase;
                    OnPropertyChanged(nameof(RatePerUnit));
                    OnPropertyChanged(nameof(RatePerUnitWtax));
                    _ratePerUnitInput = null;
                    OnPropertyChanged(nameof(RatePerUnitInput));
                }
            }
            string _ratePerUnitWtaxInput;
            [Newtonsoft.Json.JsonIgnore]
            public string RatePerUnitWtaxInput
            {
                // Null cache shows the computed gross figure formatted through Fmt. Once text is
                // typed, the box shows that text until a net or tax change clears it.
                get => _ratePerUnitWtaxInput ?? Fmt(RatePerUnitWtax);
                set
                {
                    if (_ratePerUnitWtaxInput == value) { return; }
                    _ratePerUnitWtaxInput = value;
                    OnPropertyChanged();
                    if (double.TryParse(value, out var n))
                    {
                        RatePerUnitWtax = n;    // setter back-calculates base
                    }
                }
            }

            /// <summary>
            /// Has no tax-inclusive view and no text cache. It is written only when non-zero,
            /// through ShouldSerializeSecurityDeposit.
            /// </summary>
            [System.ComponentModel.DefaultValue(0.0)]
            public double SecurityDeposit { get => _securityDeposit; set { if (_securityDeposit == value) { return; } _securityDeposit = value; OnPropertyChanged(); } }
            double _securityDeposit;

            [System.ComponentModel.DefaultValue(0.0)]
            public double MinimumAmount
            {
                get => _minimumAmount;
                set
                {
                    // Follows the same pattern as RatePerUnit. The gross view and its text cache
                    // are refreshed, and the net text cache is kept.
                    if (_minimumAmount == value) { return; }
                    _minimumAmount = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(MinimumAmountWtax));
                    _minimumAmountWtaxInput = null;
                    OnPropertyChanged(nameof(MinimumAmountWtaxInput));
                }
            }
            double _minimumAmount;
            string _minimumAmountInput;
            [Newtonsoft.Json.JsonIgnore]
            public string MinimumAmountInput
            {
                get => _minimumAmountInput ?? Fmt(_minimumAmount);
                set
                {
                    if (_minimumAmountInput == value) { return; }
                    _minimumAmountInput = value;
                    OnPropertyChanged();
                    if (double.TryParse(value, out var n))
                    {
                        MinimumAmount = n;
                    }
                }
            }
            /// <summary>
            /// Text caches for the gross minimum and both penalty boxes. Null means the matching
            /// getter shows the formatted number. Changes to the net amount or TaxPercent set them
            /// back to null.
            /// </summary>
            string _minimumAmountWtaxInput;

            double _exceedPenaltyAmount;
            string _exceedPenaltyAmountInput;

            string _exceedPenaltyAmountWtaxInput;

            private string _period = "D";
            private int _minUnits = 1;

            /// <summary>
            /// Defaults to "Fixed" from the _exceedPenaltyMode initializer. The inequality check
            /// gives the same skip-if-unchanged behaviour as the other setters.
            /// </summary>
            [DefaultValue("Fixed")]
            public string ExceedPenaltyMode { get => _exceedPenaltyMode; set { if (_exceedPenaltyMode != value) { _exceedPenaltyMode = value; OnPropertyChanged(); } } }
            private string _exceedPenaltyMode = "Fixed";
            [DefaultValue(0d)]
            public double ExceedPenaltyAmount { get => _exceedPenaltyAmount; set { if (_exceedPenaltyAmount != value) { _exceedPenaltyAmount = value;  OnPropertyChanged(); OnPropertyChanged(nameof(ExceedPenaltyAmountWtax)); _exceedPenaltyAmountWtaxInput = null; OnPropertyChanged(nameof(ExceedPenaltyAmountWtaxInput)); } } }
            [JsonIgnore] public string ExceedPenaltyAmountInput { get => _exceedPenaltyAmountInput ?? Fmt(_exceedPenaltyAmount); set { if (_exceedPenaltyAmountInput != value) { _exceedPenaltyAmountInput = value; OnPropertyChanged(); if (double.TryParse(value, out double parsed)) ExceedPenaltyAmount = parsed; } } }
            /// <summary>
            /// Same as RatePerUnitWtax. The gross input is turned back into a net value through
            /// ReverseCalc, and only a changed net value is stored and announced.
            /// </summary>
            [JsonIgnore] public double ExceedPenaltyAmountWtax { get => ZendeRixHelper.TaxCalc(_exceedPenaltyAmount, _taxPercent, true); set { double net = ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_exceedPenaltyAmount != net) { _exceedPenaltyAmount = net; OnPropertyChanged(nameof(ExceedPenaltyAmount)); OnPropertyChanged(); _exceedPenaltyAmountInput = null; OnPropertyChanged(nameof(ExceedPenaltyAmountInput)); } } }
            [JsonIgnore] public string ExceedPenaltyAmountWtaxInput { get => _exceedPenaltyAmountWtaxInput ?? Fmt(ExceedPenaltyAmountWtax); set { if (_exceedPenaltyAmountWtaxInput != value) { _exceedPenaltyAmountWtaxInput = value; OnPropertyChanged(); if (double.TryParse(value, out double parsed)) ExceedPenaltyAmountWtax = parsed; } } }

            /// <summary>
            /// Same back-calculation as RatePerUnitWtax for the minimum amount. The net text cache
            /// is cleared, and the gross text cache keeps what was typed.
            /// </summary>
            [JsonIgnore] public double MinimumAmountWtax { get => ZendeRixHelper.TaxCalc(_minimumAmount, _taxPercent, true); set { double net = ZendeRixHelper.ReverseCalc(value, _taxPercent); if (_minimumAmount != net) { _minimumAmount = net; OnPropertyChanged(nameof(MinimumAmount)); OnPropertyChanged(); _minimumAmountInput = null; OnPropertyChanged(nameof(MinimumAmountInput)); } } }
            [JsonIgnore] public string MinimumAmountWtaxInput { get => _minimumAmountWtaxInput ?? Fmt(MinimumAmountWtax); set { if (_minimumAmountWtaxInput != value) { _minimumAmountWtaxInput = value; OnPropertyChanged(); if (double.TryParse(value, out double parsed)) MinimumAmountWtax = parsed; } } }

            /// <summary>
            /// Newtonsoft.Json calls ShouldSerialize methods by property name to decide whether to
            /// write a property. A slab that is not the default therefore omits IsDefault.
            /// </summary>
            public bool ShouldSerializeIsDefault() => _isDefault;

            // Per-slab tax / deposit overrides: only persist when non-zero so the
            // rental-model defaults remain the fallback when a tier hasn't been tuned.
            public bool ShouldSerializeTaxPercent() => _taxPercent != 0;
            public bool ShouldSerializeSecurityDeposit() => _securityDeposit != 0;

            // Per-slab penalty / minimum amount: only persist when non-zero, mirroring the
            // ShouldSerializeTaxPercent / ShouldSerializeSecurityDeposit pattern above.
            public bool ShouldSerializeMinimumAmount() => _minimumAmount != 0;
            /// <summary>
            /// Null, an empty string and "Fixed" are all omitted. On reading, a missing value
            /// leaves the "Fixed" initializer in place, so an omitted mode comes back as "Fixed".
            /// </summary>
            public bool ShouldSerializeExceedPenaltyMode() => !string.IsNullOrEmpty(_exceedPenaltyMode) && _exceedPenaltyMode != "Fixed";
            /// <summary>
            /// A zero penalty amount is omitted and reads back as 0 from the field's default.
            /// </summary>
            public bool ShouldSerializeExceedPenaltyAmount() => _exceedPenaltyAmount != 0;

            /// <summary>
            /// Every field is a value type or a string, so the copy can be edited without affecting
            /// the original. Event subscribers are copied as well.
            /// </summary>
            public RentalSlab ShallowCopy() { return (RentalSlab)this.MemberwiseClone(); }
        }

        public class BarCodeDetailsMd
        {
            /// <summary>The price printed on the label.</summary>
            public double PrintPrice { get; set; }
        }

        /// <summary>
        /// Both strings start empty rather than null.
        /// </summary>
        public class WebDetailsMd
        {
            /// <summary>The robots meta value ("index", "noindex" ...); anything else is stored empty.</summary>
            public string MetaRobots { get; set; } = "";
            public string MetaDescription { get; set; } = "";
        }

        /// <summary>
        /// Starts at one copy when not set.
        /// </summary>
        public class PrintingTemplateCopies
        {
            /// <summary>Copies printed; must be above 0.</summary>
            public int NumberOfPrint { get; set; } = 1;
        }

        /// <summary>
        /// Starts with a new UoMValue, so reading Unit yields an instance unless null is assigned
        /// explicitly.
        /// </summary>
        public class ComposteUnit
        {
            /// <summary>The pack unit and its conversion from the item's unit.</summary>
            public UoMValue Unit { get; set; } = new();
        }
    }
}
