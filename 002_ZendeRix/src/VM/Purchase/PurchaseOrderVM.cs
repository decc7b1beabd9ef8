/*
 * Runs a purchase-order entry screen. Item lines are built in tempData, added to Data, and
 * regrouped by supplier display name into SupplierPurchaseOrder by LoadLocalPurchaseOrder after
 * most edits. Supplier changes on a row or in the entry panel go through
 * SyncLineSupplierFromSuppId, which derives the shown supplier from InventoryMore.suppId, under a
 * shared re-entry flag. SavePurchaseOrder checks the lines, saves new items first, then writes one
 * lpo batch and one moredetails row per supplier group, numbering groups differently for new
 * orders, single-supplier edits and multi-supplier edits. Pending purchase requisitions can be
 * listed and imported line by line, and ResetForNewOrderAsync clears state and re-runs
 * InitializeVM for the next order.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.VisualBasic;
using MySql.Data.MySqlClient;
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows.Input;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SupplierModel;

namespace ZendeRix.VM.Purchase
{
    public class PurchaseOrderVM : InventoryVM
    {
        #region Multi-Supplier panel
        /// <summary>
        /// Flipped by MultiSupplierQuoteBtn and set back to false by ApplyMultiSupplierToItems and
        /// ResetForNewOrderAsync; the setter skips notification when the value is unchanged.
        /// </summary>
        private bool _showMultiSupplierPanel;
        public bool ShowMultiSupplierPanel { get => _showMultiSupplierPanel; set { if (_showMultiSupplierPanel == value) return; _showMultiSupplierPanel = value; OnPropertyChanged(nameof(ShowMultiSupplierPanel)); } }

        /// <summary>
        /// Suppliers picked in the multi-supplier panel; ApplyMultiSupplierToItems makes one copy
        /// of every Data row per entry here, so an entry listed twice yields its rows twice.
        /// </summary>
        private ObservableCollection<ZendeRix.Models.SupplierModel.Supplier_model> _selectedQuoteSuppliers = new ObservableCollection<ZendeRix.Models.SupplierModel.Supplier_model>();
        public ObservableCollection<ZendeRix.Models.SupplierModel.Supplier_model> SelectedQuoteSuppliers { get => _selectedQuoteSuppliers; set { _selectedQuoteSuppliers = value; OnPropertyChanged(nameof(SelectedQuoteSuppliers)); } }

        /// <summary>
        /// The getter builds a new RelayCommand on each read, and the command ignores its
        /// parameter.
        /// </summary>
        [JsonIgnore]
        public ICommand MultiSupplierQuoteBtn => new RelayCommand(_ => ShowMultiSupplierPanel = !ShowMultiSupplierPanel);

        #endregion

        #region Supplier filter

        /// <summary>
        /// Holds "All", "No Supplier" or a supplier display name; a change also raises FilteredData
        /// so bound lists re-query it.
        /// </summary>
        private string _supplierFilter = "All";
        public string SupplierFilter { get => _supplierFilter; set { if (_supplierFilter == value) return; _supplierFilter = value; OnPropertyChanged(nameof(SupplierFilter)); OnPropertyChanged(nameof(FilteredData)); } }

        [JsonIgnore]
        public IEnumerable<InventoryData> FilteredData
        {
            get
            {
                // Null, empty or "All" return the Data collection itself rather than a filtered
                // sequence.
                if (string.IsNullOrEmpty(SupplierFilter) || SupplierFilter == "All")
                    return Data;
                // Matches rows whose supplier name is null or empty, the same rows
                // LoadLocalPurchaseOrder groups under its empty key.
                if (SupplierFilter == "No Supplier")
                    return Data.Where(x => string.IsNullOrEmpty(x.InvDataMore.Supplier));
                // Exact, case-sensitive comparison on the display name, not on the supplier id.
                return Data.Where(x => x.InvDataMore.Supplier == SupplierFilter);
            }
        }

        /// <summary>
        /// Enumerates FilteredData again on every read, so the count follows the current filter and
        /// Data.
        /// </summary>
        [JsonIgnore]
        public int TotalCount => FilteredData.Count();

        /// <summary>
        /// Holds only "All" until RefreshSupplierFilterOptions rebuilds it from Data.
        /// </summary>
        private List<string> _supplierFilterOptions = new List<string> { "All" };
        [JsonIgnore]
        public List<string> SupplierFilterOptions { get => _supplierFilterOptions; set { _supplierFilterOptions = value; OnPropertyChanged(nameof(SupplierFilterOptions)); } }

        /// <summary>
        /// Builds the options from the distinct supplier names in Data, with empty names shown as
        /// "No Supplier", sorted, and "All" put first; rows with suppliers "B", "", "A", "B" give
        /// All, A, B, No Supplier.
        /// </summary>
        public void RefreshSupplierFilterOptions()
        {
            // Read before the option list is replaced so the earlier choice can be restored if it
            // still exists.
            var currentFilter = SupplierFilter;
            var options = Data.Select(x => string.IsNullOrEmpty(x.InvDataMore.Supplier) ? "No Supplier" : x.InvDataMore.Supplier)
                              .Distinct()
                              .OrderBy(x => x)
                              .ToList();
            options.Insert(0, "All");
            SupplierFilterOptions = options;
            // Keep previous selection if still valid; otherwise reset to All.
            _supplierFilter = (currentFilter != null && options.Contains(currentFilter)) ? currentFilter : "All";
            // The backing field was written directly, so only SupplierFilter is raised here and
            // the FilteredData notification of the setter does not run.
            OnPropertyChanged(nameof(SupplierFilter));
        }

        #endregion

        public PurchaseOrderVM()
        {
        }

        /// <summary>
        /// Loads accounts, then fixes the order's id and number: a new, unnumbered order gets a
        /// temporary pair, while an edit or an already numbered order keeps its own InvId and
        /// InvNo.
        /// </summary>
        public async Task InitializeVM()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            string PurchaseNo = string.Empty;
            int purchaseId = 0;
            // The temporary number is fetched only when not editing and both InvId and InvNo are
            // empty; if either one is set, the else branch reuses the existing values.
            if (!IsEdit && string.IsNullOrEmpty(invMore.InvId) && string.IsNullOrEmpty(invMore.InvNo))
            {
                (purchaseId, PurchaseNo) = await PelbeVanInventoryHelper.GetTempPurchaseNo(Constants.PurchaseMode.PurchaseOrder);
            }
            else
            {
                // The id passes through ConvertToInt and is written back as text just below, so
                // the stored InvId is the converted form.
                purchaseId = ZendeRixHelper.ConvertToInt(invMore.InvId);
                PurchaseNo = invMore.InvNo;
            }

            invMore.InvId = purchaseId.ToString();
            invMore.InvNo = PurchaseNo;
            // Refreshes the employee list while keeping the booking agent that was set before the
            // refresh.
            OnChangeEmployeeList();
            OnPropertyChanged(nameof(SupplierList));
            if (IsEdit)
            {
                // Only edits regroup here, building supplier groups from whatever Data holds at
                // this point.
                LoadLocalPurchaseOrder();
            }
        }

        /// <summary>
        /// Clears lines, groups, filters and the requisition popup, then awaits InitializeVM;
        /// IsEdit is not touched, so a fresh temporary number is fetched only if IsEdit is false
        /// and invMore's InvId and InvNo are empty after Dispose.
        /// </summary>
        public async Task ResetForNewOrderAsync()
        {
            Dispose();
            SupplierPurchaseOrder.Clear();
            PurchaseOrderList.Clear();
            SelectedQuoteSuppliers.Clear();
            ShowMultiSupplierPanel = false;
            // Goes through the setter, so FilteredData is raised as well.
            SupplierFilter = "All";
            // Setting UIDSearch to empty runs SearchUID, which returns at once on an empty string.
            UIDSearch = string.Empty;
            PendingRequisitions.Clear();
            ShowRequisitionPopup = false;

            IsDefaultChecking = false;
            ShowCostCentreDetails = false;
            OnPropertyChanged(nameof(SupplierPurchaseOrder));
            OnPropertyChanged(nameof(PurchaseOrderList));

            OnPropertyChanged(nameof(SelectedQuoteSuppliers));

            OnDataChanged();
            await InitializeVM();
        }

        /// <summary>
        /// Created lazily by the getter; the setter raises no notification, so replacing the
        /// collection does not update bindings on its own.
        /// </summary>
        private ObservableCollection<InventoryVM> _purchaseOrderList;

        public ObservableCollection<InventoryVM> PurchaseOrderList
        {
            get { return _purchaseOrderList ?? (_purchaseOrderList = new ObservableCollection<InventoryVM>()); }
            set
            {
                _purchaseOrderList = value;
            }
        }

        public IEnumerable<HrmModel.StaffDb> EmployeeList => PelbevanPref._hrmModel.ActiveEmployeeList;
        /// <summary>
        /// The agent name is read before EmployeeList is raised and written back afterwards when it
        /// was non-empty, undoing any change made to BookingAgent while the list refreshes.
        /// </summary>
        private void OnChangeEmployeeList()
        {
            var employeeName = string.IsNullOrEmpty(invMore.Orderx.BookingAgent) ? string.Empty : invMore.Orderx.BookingAgent;
            OnPropertyChanged(nameof(EmployeeList));
            if (!string.IsNullOrEmpty(employeeName))
            {
                invMore.Orderx.BookingAgent = employeeName;
            }
        }

        #region Supplier UID Wise

        /// <summary>
        /// One InventoryVM per supplier group, rebuilt by LoadLocalPurchaseOrder and walked by
        /// SavePurchaseOrder; lazily created, and the setter raises no notification.
        /// </summary>
        private ObservableCollection<InventoryVM> _supplierPurchaseOrder;

        public ObservableCollection<InventoryVM> SupplierPurchaseOrder
        {
            get { return _supplierPurchaseOrder ?? (_supplierPurchaseOrder = new ObservableCollection<InventoryVM>()); }
            set
            {
                _supplierPurchaseOrder = value;
            }
        }

        #endregion;


        private string _UIDSearch = "";
        public string UIDSearch
        {
            get { return _UIDSearch; }
            // Each changed value runs SearchUID synchronously inside the setter.
            set { if (_UIDSearch == value) return; _UIDSearch = value; OnPropertyChanged(nameof(UIDSearch)); SearchUID(); }
        }
        /// <summary>
        /// Normalises the scanned or typed code, picks the first matching stock item and hands it
        /// to tempData, or switches tempData to new-item entry when nothing matches.
        /// </summary>
        public void SearchUID()
        {
            if (string.IsNullOrEmpty(UIDSearch))
                return;
            // The escaped form of the text is what the prefix checks and item lookups below
            // compare against.
            string SearKeyValue = PelbeVanDb.MEs(UIDSearch);

            // Replace removes every occurrence of the prefix in the value, not only the leading
            // one.
            if (SearKeyValue.StartsWith(PelbevanPref._orgRules.CentralBarcodePrefix))
            {
                SearKeyValue = SearKeyValue.Replace(PelbevanPref._orgRules.CentralBarcodePrefix, "");
            }
            else if ((SearKeyValue.StartsWith("$")) && SearKeyValue.Length == 11)
            {
                // Trace: "$0012345678" has length 11, so characters one to five give "00123"; it
                // starts with "0", so its tail "0123" passes through ConvertToInt and ToString,
                // and that result replaces the whole key.
                string idstr = SearKeyValue.Substring(1, 5);
                if (idstr.StartsWith("0"))
                {
                    idstr = ZendeRixHelper.ConvertToInt(idstr.Substring(1)).ToString();
                }
                SearKeyValue = idstr;
            }
            else if ((SearKeyValue.StartsWith("$")) && SearKeyValue.Length == 10)
            {
                // Same scheme for length 10 with four characters: "$045678901" gives "0456", whose
                // tail "456" is converted. Any other length starting with "$" is searched
                // unchanged.
                string idPart = SearKeyValue.Substring(1, 4);
                if (idPart.StartsWith("0"))
                {
                    idPart = ZendeRixHelper.ConvertToInt(idPart.Substring(1)).ToString();
                }
                SearKeyValue = idPart;
            }

            // Candidates are top-level items only, excluding service, rental, subscription and
            // package types; the query is lazy and is enumerated again by Any and by each
            // FirstOrDefault.
            var result = ItemsModel._itemList.ItemList.Where(x => x.moredetails.isChild == false && !Constants.ItemsTypeHelper.IsServiceType(x.porc) && x.porc != Constants.ItemsType.Rental
                        && x.porc != Constants.ItemsType.Subscription && x.porc != Constants.ItemsType.package);

            // Where never returns null, so Any decides; with no eligible item the method returns
            // and tempData is left as it was.
            if (result == null || !result.Any())
                return;

            // SelectFromList is set around the item assignment and cleared at the end, so it is
            // true only while tempData takes the new item.
            tempData.SelectFromList = true;
            // Lookup order is exact uidx, then code ignoring case, then CentralSyncId ignoring
            // case; the first tier with a match wins even if a later tier would pick a different
            // item.
            var PRODUCT = result.FirstOrDefault(x => x.uidx == SearKeyValue)
                        ?? result.FirstOrDefault(x => string.Equals(x.code, SearKeyValue, StringComparison.OrdinalIgnoreCase))
                        ?? result.FirstOrDefault(x => string.Equals(x.moredetails.CentralSyncId, SearKeyValue, StringComparison.OrdinalIgnoreCase))
                        ;

            if (PRODUCT != null)
            {
                tempData.TempSelectedItem = PRODUCT;
            }
            else
            {
                // No match clears tempData and switches it to new-item entry with an empty name,
                // while the scanned text stays in UIDSearch.
                tempData.DisposeEntries();
                tempData.IsNewItem = true;
                tempData.IsItemSelected = false;
                tempData.NameSearch = "";
            }

            tempData.SelectFromList = false;
        }

        /// <summary>
        /// Adds a ShallowCopy of the group and raises SupplierPurchaseOrder; LoadLocalPurchaseOrder
        /// already passes a copy, so each group is copied twice on its way in.
        /// </summary>
        public void AddSupplierPurchaseOrder(InventoryVM InvVM)
        {
            SupplierPurchaseOrder.Add(InvVM.ShallowCopy());
            OnPropertyChanged(nameof(SupplierPurchaseOrder));
        }

        /// <summary>Moves every line currently under <paramref name="oldSupplierName"/> to
        /// supplier <paramref name="newSupplierId"/>/<paramref name="newSupplierName"/>.
        /// Pass "No Supplier" as oldSupplierName to target lines with no supplier.
        /// Rebuilds the per-supplier cards when done so they reflect the new grouping.</summary>
        public void ChangeSupplierForGroup(string oldSupplierName, string newSupplierId, string newSupplierName)
        {
            // Names are compared exactly; only suppId and the Supplier name are rewritten, and
            // InvDataMore.SupId keeps its earlier value.
            bool matchesNoSupplier = oldSupplierName == "No Supplier";
            foreach (var line in Data)
            {
                bool match = matchesNoSupplier
                    ? string.IsNullOrEmpty(line.InvDataMore.Supplier)
                    : line.InvDataMore.Supplier == oldSupplierName;
                if (!match) continue;
                line.InventoryMore.suppId = newSupplierId;
                line.InvDataMore.Supplier = newSupplierName;
            }
            // The regroup moves the changed rows into the new supplier's card.
            LoadLocalPurchaseOrder();
        }

        /// <summary>Duplicates the current Data list once per selected supplier, so every selected supplier ends up covering every row.
        /// The resulting list is the cross-product: N selected suppliers x M original rows = N*M rows.
        /// The separate per-supplier LPOs are grouped together by LoadLocalPurchaseOrder (grouped by Supplier).</summary>
        public void ApplyMultiSupplierToItems()
        {
            // Both guards return before Data is touched, so an empty list or an empty selection
            // leaves the order unchanged.
            if (Data.Any() == false)
            {
                cs.MessageBox2.GetService().Alert("No items in the list", "Empty list", Constants.MessageType.Notification);
                return;
            }
            if (SelectedQuoteSuppliers.Count < 1)
            {
                cs.MessageBox2.GetService().Alert("Please select at least one supplier", "Select supplier", Constants.MessageType.Notification);
                return;
            }

            // Stamp the resulting LPOs with a shared group id.
            var groupId = $"GRP-{DateTime.Now:yyyyMMddHHmmss}-{new Random().Next(1000, 9999)}";
            // Set on the root invMore, which LoadLocalPurchaseOrder copies into every group and
            // SavePurchaseOrder serialises into each moredetails row.
            invMore.POGroupId = groupId;

            // Snapshot taken before Clear so the loop reads the original rows while Data is
            // refilled.
            var rows = Data.ToList();
            Data.Clear();

            foreach (var supplier in SelectedQuoteSuppliers)
            {
                foreach (var row in rows)
                {
                    // Each copy takes the supplier of the loop, replacing the row's earlier
                    // supplier. Example: two suppliers and three rows give six rows, the three
                    // rows for the first supplier followed by the three for the second.
                    var copy = row.ShallowCopy();
                    copy.InventoryMore.suppId = supplier.SupplierId;
                    copy.InvDataMore.Supplier = supplier.Supplier;
                    Data.Add(copy);
                }
            }

            OnPropertyChanged(nameof(Data));
            OnDataChanged();
            // Groups follow display names, so two selected suppliers sharing one name end up in a
            // single card.
            LoadLocalPurchaseOrder();
            ShowMultiSupplierPanel = false;
        }


        /// <summary>
        /// Built on each read; the handler ignores its parameter and only triggers OnDataChanged.
        /// </summary>
        public ICommand ShpmntChargeChangeBtn => new RelayCommand(Shipchange);

        private void Shipchange(object obj)
        {
            OnDataChanged();
        }

        private bool _isDefaultChecking;
        public bool IsDefaultChecking
        {
            get => _isDefaultChecking;
            set
            {
                if (_isDefaultChecking == value) return;
                _isDefaultChecking = value;
                OnPropertyChanged(nameof(IsDefaultChecking));
            }
        }

        /// <summary>
        /// Re-entry guard for LoadLocalPurchaseOrder: a call made while a rebuild is running
        /// returns without rebuilding.
        /// </summary>
        private bool _isLoadingPurchaseOrder;
        /// <summary>
        /// Shared by both supplier-change handlers, so a change raised while either one is writing
        /// supplier fields is ignored instead of running again.
        /// </summary>
        private bool _isApplyingSupplierChange;

        /// <summary>
        /// Rebuilds SupplierPurchaseOrder from Data, grouping by supplier name with null and empty
        /// merged; rows named "A", "", "A", null give a card "A" with two rows and a "No Supplier"
        /// card with two rows, in order of first appearance.
        /// </summary>
        public void LoadLocalPurchaseOrder()
        {
            if (_isLoadingPurchaseOrder) return;
            _isLoadingPurchaseOrder = true;
            try
            {
                SupplierPurchaseOrder.Clear();
                var PODataList = Data.GroupBy(x => string.IsNullOrEmpty(x.InvDataMore.Supplier) ? "" : x.InvDataMore.Supplier).ToList();

                foreach (var item in PODataList)
                {
                    var supplierKey = item.Key;
                    var InvVM = new InventoryVM();
                    InvVM.SearchSupplier = string.IsNullOrEmpty(supplierKey) ? "No Supplier" : supplierKey;
                    // Each group copies IsEdit and a ShallowCopy of the root invMore, so all
                    // groups start with the root's InvId and InvNo, which SavePurchaseOrder
                    // renumbers per group.
                    InvVM.IsEdit = IsEdit;

                    InvVM.invMore = invMore.ShallowCopy();
                    foreach (var data in item)
                    {
                        // Rows are copied before AddData, so the groups do not hold the Data row
                        // objects themselves.
                        var InvData = data.ShallowCopy();
                        InvVM.AddData(InvData);
                    }
                    AddSupplierPurchaseOrder(InvVM.ShallowCopy());
                }
                // Filter options are refreshed after the groups so they list the same supplier
                // names.
                RefreshSupplierFilterOptions();
            }
            catch (Exception ex)
            {
                // The error is shown and swallowed; SupplierPurchaseOrder then holds only the
                // groups built before the failure.
                cs.MessageBox2.GetService().ShowE(ex.Message);
            }
            finally
            {
                // The guard is released even after an exception, so the next call can rebuild.
                _isLoadingPurchaseOrder = false;
            }
        }


        /// <summary>Fires when a per-row supplier combobox commits a new supplier.
        /// Normalises the row's supplier fields from its <c>InventoryMore.suppId</c>
        /// and re-derives the supplier-wise LPO groupings so the moved row shows
        /// under its new supplier's group.</summary>
        [JsonIgnore]
        public ICommand SupplierChangedCommand => new RelayCommand<InventoryData>(OnSupplierChanged);

        /// <summary>Fires when the entry panel's supplier combobox commits a new supplier.
        /// Normalises the supplier into <see cref="InventoryVM.tempData"/> and mirrors it
        /// onto the matching <see cref="Data"/> row when an existing line is being edited.</summary>
        [JsonIgnore]
        public ICommand TempSupplierChangedCommand => new RelayCommand(_ => OnTempSupplierChanged());

        private void OnTempSupplierChanged()
        {
            // Nothing happens without tempData or while another supplier change is being applied.
            if (tempData == null || _isApplyingSupplierChange) return;
            _isApplyingSupplierChange = true;
            try
            {
                // Normalises tempData first, so the values copied below are the looked-up id and
                // name.
                SyncLineSupplierFromSuppId(tempData);
                if (tempData.IsPurchaseEdit)
                {
                    // Only when an existing line is being edited is its Data row, found by
                    // UniqueID, given the same three supplier fields; with no matching row only
                    // tempData changes.
                    var target = Data.FirstOrDefault(x => x.UniqueID == tempData.UniqueID);
                    if (target != null)
                    {
                        target.InventoryMore.suppId = tempData.InventoryMore.suppId;
                        target.InvDataMore.SupId = tempData.InvDataMore.SupId;
                        target.InvDataMore.Supplier = tempData.InvDataMore.Supplier;
                    }
                }
                // Totals are refreshed before the regroup so both reflect the new supplier.
                OnDataChanged();
                LoadLocalPurchaseOrder();
            }
            finally { _isApplyingSupplierChange = false; }
        }

        private void OnSupplierChanged(InventoryData item)
        {
            // Null items and calls arriving while a supplier change is running are ignored.
            if (item == null || _isApplyingSupplierChange) return;
            _isApplyingSupplierChange = true;
            try
            {
                // Work on the matching Data row so the grouping below catches the change.
                var target = Data.FirstOrDefault(x => x.UniqueID == item.UniqueID) ?? item;

                // Read the committed supplier from InventoryMore.suppId and look it up in the master list.
                SyncLineSupplierFromSuppId(target);

                // Apply the same values onto the item argument so callers
                // that captured the row reference still see the new supplier.
                if (!ReferenceEquals(target, item))
                {
                    item.InventoryMore.suppId = target.InventoryMore.suppId;
                    item.InvDataMore.SupId = target.InvDataMore.SupId;
                    item.InvDataMore.Supplier = target.InvDataMore.Supplier;
                }

                // Mirror to tempData too when the row being moved is the one
                // currently being edited in the entry panel.
                if (tempData != null && tempData.IsPurchaseEdit && tempData.UniqueID == target.UniqueID)
                {
                    tempData.InventoryMore.suppId = target.InventoryMore.suppId;
                    tempData.InvDataMore.SupId = target.InvDataMore.SupId;
                    tempData.InvDataMore.Supplier = target.InvDataMore.Supplier;
                }

                // Make sure the moved row stays visible after the grouping refresh.
                // If a supplier filter is active and the new supplier isn't passing it,
                // reset the filter to All so the row stays put.
                var newSupplierKey = string.IsNullOrEmpty(target.InvDataMore.Supplier) ? "No Supplier" : target.InvDataMore.Supplier;
                if (!string.IsNullOrEmpty(SupplierFilter) && SupplierFilter != "All" && SupplierFilter != newSupplierKey)
                {
                    SupplierFilter = "All";
                }

                // Totals are refreshed before the cards are rebuilt.
                OnDataChanged();
                LoadLocalPurchaseOrder();
            }
            finally { _isApplyingSupplierChange = false; }
        }

        /// <summary>Looks up the row's <c>InventoryMore.suppId</c> in
        /// <see cref="SupplierList"/> and writes the canonical id + display name
        /// back to <c>InvDataMore</c>.</summary>
        private void SyncLineSupplierFromSuppId(InventoryData line)
        {
            // Rows missing either detail object are left untouched.
            if (line?.InvDataMore == null || line.InventoryMore == null) return;
            // A null suppId is read as empty.
            var id = line.InventoryMore.suppId ?? string.Empty;
            // First supplier whose id equals the row's suppId exactly; a null SupplierList gives
            // no match and falls to the else branch.
            var match = SupplierList?.FirstOrDefault(s => s.SupplierId == id);
            if (match != null)
            {
                line.InvDataMore.SupId = match.SupplierId ?? string.Empty;
                line.InvDataMore.Supplier = match.Supplier ?? string.Empty;
            }
            else
            {
                // Unknown id: use the id itself as id and display name; an empty id
                // leaves the row in the "No Supplier" LPO group on the next regroup.
                line.InvDataMore.SupId = id;
                // Example: suppId "S9" absent from SupplierList sets both SupId and Supplier to
                // "S9", so the row groups under a card named "S9"; an empty id keeps both empty.
                line.InvDataMore.Supplier = string.IsNullOrEmpty(id) ? string.Empty : id;
            }
        }

        [JsonIgnore]
        public ICommand ClearPurchaseItem => new RelayCommand(ClearItem);
        /// <summary>
        /// Clears the entry panel, empties the search text (whose SearchUID call returns on empty)
        /// and hands focus back to the barcode field through the optional callback.
        /// </summary>
        public void ClearItem(object OBJ)
        {
            tempData.Dispose();
            UIDSearch = string.Empty;
            FocusBarcodeFocus?.Invoke();
        }

        [JsonIgnore]
        public ICommand EditPurchase_Btn => new RelayCommand<InventoryData>(EditPurchaseBill);
        /// <summary>
        /// Loads the row into the entry panel through EditData, re-enables name search, then
        /// regroups.
        /// </summary>
        private async void EditPurchaseBill(InventoryData SelectedData)
        {
            if (SelectedData == null)
                return;
            await EditData(SelectedData);
            tempData.AllowSearch = true;
            LoadLocalPurchaseOrder();
        }

        public ICommand DeletePurchase_Btn => new RelayCommand<InventoryData>(DeletePurchaseData);

        /// <summary>
        /// Removes by reference; a row not found in Data leaves it unchanged, and the notifications
        /// and regroup still run.
        /// </summary>
        public void DeletePurchaseData(InventoryData SelectedData)
        {
            if (SelectedData != null)
            {
                Data.Remove(SelectedData);
                OnPropertyChanged(nameof(Data));
                OnDataChanged();
                LoadLocalPurchaseOrder();
            }
        }

        public ItemsSearchLibrary SelectedPurchase { get; set; }

        [JsonIgnore]
        public ICommand ListItemKeyUpCommand => new RelayCommand<object>(ListItemKeyUpPurchase);

        public ICommand ListMouseDoubleClick => new RelayCommand<ItemsSearchLibrary>(MouseDoubleClickPurchase);

        /// <summary>
        /// Built on each read and wraps SavePurchaseOrder.
        /// </summary>
        public IAsyncCommand SavePurchaseOrderBtn => new RelayCommandAsync(SavePurchaseOrder);

        /// <summary>
        /// Acts like a double-click on any key release carrying an ItemsSearchLibrary, without
        /// checking which key it was; other parameter types are ignored.
        /// </summary>
        private void ListItemKeyUpPurchase(object parameter)
        {
            var temporarySelectedLib = parameter as ItemsSearchLibrary;
            if (temporarySelectedLib != null)
            {
                MouseDoubleClickPurchase(temporarySelectedLib);
            }
        }

        /// <summary>
        /// Steps run in a fixed order: commit the typed quantity, finish an open line edit, check
        /// for lines, sync and check suppliers, save new items, regroup, write each supplier group
        /// in its own batch, then update a source requisition and reset. A failure before the group
        /// loop writes no lpo rows, and a failed group does not undo groups already written.
        /// </summary>
        public async Task SavePurchaseOrder(object obj)
        {
            // Commits the quantity still being typed before anything reads PurchaseQty.
            CommitEntryPurchaseQty?.Invoke();
            if (tempData?.IsPurchaseEdit == true)
            {
                // An open line edit is saved into Data first so it is part of the order.
                await SaveEditedData();
            }
            // Stops with a notice when Data holds no rows.
            if (Data?.Any() == false)
            {
                cs.MessageBox2.GetService().Alert("No item found in Purchase list", "Purchase list was empty", Constants.MessageType.Notification);
                return;
            }

            // Ensure each row's InvDataMore.SupId/Supplier matches InventoryMore.suppId
            // before the empty check.
            foreach (var row in Data)
            {
                SyncLineSupplierFromSuppId(row);
            }

            // Validate every row has a supplier before anything is saved.
            var unassignedRows = Data.Where(x => string.IsNullOrEmpty(x.InventoryMore.suppId)
                                              || string.IsNullOrEmpty(x.InvDataMore.Supplier)).ToList();
            if (unassignedRows.Any())
            {
                // Lists at most five names; with seven rows lacking a supplier, the first five
                // appear joined by ", ", using the typed name when a row has no Item.
                var itemNames = string.Join(", ", unassignedRows.Select(x => x.Item?.Name ?? x.NameSearch).Take(5));
                cs.MessageBox2.GetService().Alert($"Please select a supplier for: {itemNames}", "Supplier not selected", Constants.MessageType.Notification);
                return;
            }

            bool Success = true;
            // New items must exist before lpo rows point at their uidx: each is synced, saved,
            // then marked not new with IsTempUID cleared. The first failure stops the loop,
            // leaving items saved earlier in the loop saved and marked.
            foreach (var _newItem in Data.Where(x => x.IsNewItem).ToList())
            {
                // Rows flagged new but carrying no Item are skipped here.
                if (_newItem.IsNewItem && _newItem.Item != null)
                {
                    var _item = InventoryDataToItems(_newItem);
                    if (_item == null)
                    {
                        Success = false;
                        break;
                    }
                    // Mirror this newly-composed item to Central before saving it locally.
                    await PelbeVanItemHelper.SyncItemToCentralAsync(_item);
                    var fx = await _item.SaveToDB(false, true);
                    // A blank result or "Failed" in any letter case counts as a failed save.
                    if (string.IsNullOrWhiteSpace(fx) || string.Equals(fx, "Failed", StringComparison.OrdinalIgnoreCase))
                    {
                        Success = false;
                        break;
                    }
                    _newItem.Item = _item;
                    _newItem.Item.IsTempUID = false;
                    _newItem.IsNewItem = false;
                }
            }

            if (!Success)
            {
                cs.MessageBox2.GetService().Alert("Failed to save one or more new items to the database. Please check your item details and try again.", "Save failed", Constants.MessageType.Notification);
                return;
            }
            // Regroups so the groups hold the rows just updated by the supplier sync and the item
            // saves.
            LoadLocalPurchaseOrder();

            bool SuccessfullyStored = false;
            bool anyGroupFailed = false;
            // Reused for each group and cleared at the start of each iteration, so each batch
            // counts only its own rows.
            List<StockAvailableModel> _currentStock = new List<StockAvailableModel>();
            // Capture the root LPO number BEFORE the loop so later iterations can't clobber
            // it — InvVM.invMore is shared, and iteration 2 may overwrite invMore.InvNo.
            var editRootInvNo = IsEdit ? (invMore?.InvNo ?? string.Empty) : string.Empty;
            // True only for edits that now span more than one supplier group.
            var multiSupplierEdit = IsEdit && SupplierPurchaseOrder.Count > 1;
            // For multi-supplier edits, only the first supplier group deletes the
            // original LPO/moredetails row; subsequent groups re-use the bill number.
            bool rootLpoDeletedForMultiEdit = false;
            // The shared bill number can only be claimed once per save.
            bool rootInvNoClaimedByGroup = false;
            foreach (var VM in SupplierPurchaseOrder)
            {
                _currentStock.Clear();
                var originalInvNo = VM.invMore?.InvNo ?? string.Empty;
                // True when the group has at least one row and none of its rows is marked as an
                // edited line; an empty group is never all new.
                bool allNew = VM.Data.Count > 0 && VM.Data.All(x => !x.InvDataMore.IsEdit);
                // New order: each group gets its own id and number from SetPurchaseNo, replacing
                // the temporary number copied from invMore; three supplier groups give three
                // numbers.
                if (!IsEdit)
                {
                    int key1 = ZendeRixHelper.ConvertToInt(VM.invMore.InvId);
                    (key1, VM.invMore.InvNo) = await PelbeVanInventoryHelper.SetPurchaseNo(Constants.PurchaseMode.PurchaseOrder);
                    VM.invMore.InvId = key1.ToString();
                }
                else if (ZendeRixHelper.ConvertToInt(VM.invMore.InvId) == 0)
                {
                    // A group with no inherited ID gets one assigned so it doesn't end up with InvId=0.
                    int assignedId = (await PelbeVanInventoryHelper.SetPurchaseNo(Constants.PurchaseMode.PurchaseOrder)).Item1;
                    // Only the id is replaced here; the group keeps the InvNo it inherited.
                    VM.invMore.InvId = assignedId.ToString();
                }
                else if (multiSupplierEdit)
                {
                    // Any new group on a multi-supplier edit, and every group after the
                    // one that claimed the original bill number, gets its own PO number.
                    if (allNew || rootInvNoClaimedByGroup)
                    {
                        int key1 = ZendeRixHelper.ConvertToInt(VM.invMore.InvId);
                        (key1, VM.invMore.InvNo) = await PelbeVanInventoryHelper.SetPurchaseNo(Constants.PurchaseMode.PurchaseOrder);
                        VM.invMore.InvId = key1.ToString();
                    }
                    else
                    {
                        // The first group that is not all new keeps the original number. Example:
                        // groups X (old lines), Y (new lines) and Z (old lines) in that order: X
                        // keeps the number, Y gets a new one as all new, Z gets a new one because
                        // X claimed it.
                        rootInvNoClaimedByGroup = true;
                    }
                }
                // The interstate flag comes from the root invMore's shipment and is written as "1"
                // or "0" for every row of every group.
                var Interstate = "0";
                if (invMore.ShipmentX.Interstate == true)
                {
                    Interstate = "1";
                }
                // Multi-supplier edit: wipe the original LPO/moredetails once and let each group write its own split.
                // Single-supplier edit: delete-then-insert keeps existing behaviour.
                var oldinvno = IsEdit && !string.IsNullOrEmpty(originalInvNo) ? originalInvNo : VM.invMore.InvNo;
                // Multi-supplier edit: only the first group's batch deletes the original lpo and
                // moredetails rows under editRootInvNo. Single-supplier edit: lpo rows under the
                // group's number before renumbering are deleted. New orders add no lpo delete.
                var deleteSegment = string.Empty;
                if (multiSupplierEdit && !string.IsNullOrEmpty(editRootInvNo))
                {
                    if (!rootLpoDeletedForMultiEdit)
                    {
                        var esc = PelbeVanDb.MEs(editRootInvNo);
                        deleteSegment = $"DELETE FROM `lpo` WHERE `InvNo` = '{esc}'; DELETE FROM `moredetails` WHERE `RefNo` = '{esc}' AND `Table` = 'lpo'; ";
                        rootLpoDeletedForMultiEdit = true;
                    }
                }
                else if (IsEdit)
                {
                    deleteSegment = " DELETE FROM `lpo` WHERE `InvNo` = '" + PelbeVanDb.MEs(oldinvno) + "'; ";
                }

                ////////////// Inserting MOREDeatils  //////////////////////


                VM.invMore.ShipmentX = invMore.ShipmentX.ShallowCopy();
                // Each group receives shallow copies of the root shipment and order details, so
                // its saved JSON carries the root's current values.
                VM.invMore.Orderx = invMore.Orderx.ShallowCopy();
                // The group's whole invMore, including POGroupId, is serialised for its
                // moredetails row.
                var JsonmoreDetailspurchaseorder = Newtonsoft.Json.JsonConvert.SerializeObject(VM.invMore, cs.ZendeRixHelper.JsonSettings);
                var InvNoRef = PelbeVanDb.MEs(VM.invMore.InvNo);
                // Multi-supplier edits only insert, since the first batch already deleted the old
                // row; other saves delete moredetails under the earlier number and insert under
                // the group's current one.
                var moreDetailsColumn = multiSupplierEdit
                    ? $"INSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(JsonmoreDetailspurchaseorder)}', 'lpo',\r\n'Purchase Order', '{InvNoRef}'); "
                    : $" DELETE FROM moredetails WHERE  RefNo = '{PelbeVanDb.MEs(oldinvno)}' AND `Table` = 'lpo'; \r\nINSERT INTO `moredetails` (`MoreDetails`, `Table`, `mode`, `RefNo`) VALUES ('{PelbeVanDb.MEs(JsonmoreDetailspurchaseorder)}', 'lpo',\r\n'Purchase Order', '{InvNoRef}'); ";

                var insertSegments = new List<string>();
                foreach (var Details in VM.Data)
                {
                    // Unit text is MainUoMString when not blank, else UnitOfMain's ToUQC, else the
                    // item's Quantityin.
                    Details.InventoryMore.UomString = string.IsNullOrWhiteSpace(Details.MainUoMString) ? Details.UnitOfMain?.ToUQC ?? Details.Item.Quantityin : Details.MainUoMString;
                    var JsonmorDetails = Newtonsoft.Json.JsonConvert.SerializeObject(Details.InventoryMore, cs.ZendeRixHelper.JsonSettings);
                    // One VALUES tuple per row; text values pass through MEs, numeric values use
                    // their default string form, and the date is written as yyyy-MM-dd.
                    insertSegments.Add($" ('{VM.invMore.PDate.ToString("yyyy-MM-dd")}','{InvNoRef}','{PelbeVanDb.MEs(VM.invMore.InvId)}','{Details.PurchaseWithoutTaxPerUnit}', \r\n                        '{Details.SalesWithoutTaxPerUnit}', '{Details.DiscountPercent}','{Details.MRP}', '{PelbeVanDb.MEs(Details.Item.Name)}','{Details.PurchaseQty}', \r\n                        '{PelbeVanDb.MEs(Details.InventoryMore.suppId)}', '{PelbeVanDb.MEs(Details.InvDataMore.Supplier)}', '{Details.PurchaseTax}', \r\n                        '{Details.PurchaseWithTaxPerUnit}','{PelbeVanDb.MEs(Details.Item.uidx)}','{PelbeVanDb.MEs(JsonmorDetails)}', '{Interstate}', '{PelbeVanDb.MEs(Details.Item.NameAli)}', '{Details.DiscountAmt}') ");
                    // Records each row's uidx with its PurchaseQty as held stock, applied by
                    // UpdateStockAvailable only after the batch succeeds; two rows with one uidx
                    // give two entries.
                    _currentStock.Add(new()
                    {
                        UID = Details.Item.uidx,
                        Stock_in_hold = Details.PurchaseQty,
                    });
                }
                // Batch order is delete segment, then lpo insert, then moredetails statements.
                string _LPO = deleteSegment;

                if (insertSegments.Any())
                {
                    _LPO = _LPO + " INSERT INTO `lpo` (`Date`,`InvNo`,`InvId`,`ItemBuyingPrice`,`ItemSellingPrice`, `Discount`,`mrp`,`Itemname`,`Qty`,\r\n`SupplierId`, `Supplier`,`Tax`,`TotalPrice`,`uid`,`moredetails`,`intersate`, `Alias`, `itemDiscount`) VALUES " + string.Join(", ", insertSegments) + "; ";
                }
                else
                {
                    // A group with no rows writes no lpo insert and sets the flag false, though a
                    // later successful group sets it true again.
                    SuccessfullyStored = false;
                }
                _LPO = _LPO + moreDetailsColumn;
                // When previous stock figures exist, ComparePrevStockAvailable gets them with this
                // group's list before the batch runs.
                if (PreviousStockAvailable.Any())
                {
                    PelbeVanItemHelper.ComparePrevStockAvailable(PreviousStockAvailable, _currentStock);
                }

                // The whole group batch runs as one MySQLWorkAsync call; on success the save is
                // logged, stock is updated and the bill may be printed.
                if (await PelbeVanDb.MySQLWorkAsync(_LPO, "", ""))
                {
                    // TotalPurchasePrice belongs to this view model, so each group's log entry
                    // carries the same whole-order figure.
                    await PelbeVanItemHelper.InsertUserLogs(VM.invMore.InvNo, TotalPurchasePrice, "Purchase Order", "lpo", "Active", IsEdit, "", "", "", "");
                    await PelbeVanItemHelper.UpdateStockAvailable(_currentStock);
                    // Printing uses the first non-empty suppId among the group's rows.
                    var SupId = VM.Data.Where(x => string.IsNullOrEmpty(x.InventoryMore.suppId) == false).FirstOrDefault()?.InventoryMore?.suppId ?? string.Empty;

                    if (SaveWithPrint)
                        await PrintBulid.PrintLpoBill("LPO", SettingsModel._PelbevanSet.BillPrinter1, "lpo", VM.invMore.InvNo, SupId, false, false);

                    SuccessfullyStored = true;
                }
                else
                {
                    // A failed batch is only flagged; the loop goes on with the next group.
                    anyGroupFailed = true;
                }
            }
            // Completion needs at least one stored group, a true flag after the last group, and no
            // failed group.
            if (SuccessfullyStored && !anyGroupFailed)
            {
                // For an order converted from a requisition, each requisition line's converted
                // quantity grows by the quantity saved for its uid and its status is recomputed.
                if (invMore != null && invMore.IsConvertBill && !string.IsNullOrEmpty(invMore.PrevInv))
                {
                    // Any error in this update is swallowed, so the order stays saved and the
                    // reset below still runs.
                    try
                    {
                        var prReqNo = invMore.PrevInv;
                        var convQuery = $"SELECT uid, Qty, moredetails FROM purchaserequesition WHERE PurchaseReqNo = '{PelbeVanDb.MEs(prReqNo)}'";
                        await foreach (var r in PelbeVanDb.MySQLStreamAsync<(string uid, double prevQty, more_details prevMore)>(convQuery, reader =>
                        {
                            var uid = reader.GetString("uid");
                            var prevQty = reader.IsDBNull(reader.GetOrdinal("Qty")) ? 0 : reader.GetDouble("Qty");
                            more_details prevMore = !reader.IsDBNull(reader.GetOrdinal("moredetails"))
                                ? cs.ZendeRixHelper.TryDeserialize<more_details>(reader.GetString("moredetails")) ?? new()
                                : new();
                            return (uid, prevQty, prevMore);
                        }))
                        {
                            var existingConverted = r.prevMore.UpdatedQty;
                            var actual = r.prevQty;

                            double newConvertedFromSave = 0d;
                            foreach (var clonedVM in SupplierPurchaseOrder)
                            {
                                foreach (var row in clonedVM.Data)
                                {
                                    // Rows match on their UIDSearch text or their item's uidx,
                                    // across all supplier groups.
                                    if (row.UIDSearch == r.uid || row.Item?.uidx == r.uid)
                                        newConvertedFromSave += row.PurchaseQty;
                                }
                            }

                            r.prevMore.ActualQty = actual;
                            r.prevMore.UpdatedQty = existingConverted + newConvertedFromSave;
                            // Example: requisition qty 10, already converted 4, saved rows of 3
                            // and 2 for that uid give 9 and PartiallyConverted; saved rows
                            // totalling 6 give 10 and Converted.
                            r.prevMore.Status = r.prevMore.UpdatedQty >= actual ? "Converted" : "PartiallyConverted";
                            var jMore = Newtonsoft.Json.JsonConvert.SerializeObject(r.prevMore, cs.ZendeRixHelper.JsonSettings);
                            await PelbeVanDb.MySQLWorkAsync($" UPDATE purchaserequesition SET moredetails = '{PelbeVanDb.MEs(jMore)}' WHERE PurchaseReqNo = '{PelbeVanDb.MEs(prReqNo)}' AND uid = '{PelbeVanDb.MEs(r.uid)}'", "", "");
                        }
                    }
                    catch { }
                }

                // Resets for the next order, then closes the window through the optional callback.
                await ResetForNewOrderAsync();
                CloseLpoWindow?.Invoke();
            }
            else
            {
                // Shown when no group stored or any group failed; batches already written stay in
                // the database.
                cs.MessageBox2.GetService().Alert("Unsuccessfully save in this Purchase Order, Please check in this bill", "", Constants.MessageType.Notification);
            }
        }

        public void MouseDoubleClickPurchase(ItemsSearchLibrary Purchase)
        {
            if (Purchase == null)
                return;
            // The item is set first; AllowSearch is set false before the name and code are written
            // into the search fields.
            tempData.TempSelectedItem = Purchase.Item;
            tempData.AllowSearch = false;
            tempData.NameSearch = tempData.TempSelectedItem.Name;
            tempData.AllowSearch = false;
            tempData.UIDSearch = tempData.TempSelectedItem.code;
            // Price option is taken from InvSet's wholesale-with-tax value.
            tempData.OWTaxInclPerUnit = InvSet.Wholesalepricewtax;

            // Moves focus to the quantity field through the optional callback.
            PurchaseQtyFocus?.Invoke();
        }

        public IEnumerable<Supplier_model> SupplierList => _SupplierList.Supplier;

        [JsonIgnore]
        public IAsyncCommand BtnInventoryAdd => new RelayCommandAsync(async param => await AddToList());

        public async Task AddToList()
        {
            // Commits the quantity still being typed before the checks read it.
            CommitEntryPurchaseQty?.Invoke();
            // A zero purchase amount blocks the add and returns focus to the barcode field.
            if (tempData.PurchaseAmt == 0)
            {
                cs.MessageBox2.GetService().Alert("Please change Purchase Price", "Purchase Price 0", Constants.MessageType.Notification);
                FocusBarcodeFocus?.Invoke();
                return;
            }
            // An item counts as chosen when either the selected item's name or the typed name is
            // non-empty.
            if (string.IsNullOrEmpty(tempData.Item.Name) && string.IsNullOrEmpty(tempData.NameSearch))
            {
                cs.MessageBox2.GetService().Alert("Please select an item", "Item not selected", Constants.MessageType.Notification);
                return;
            }

            // An open edit is saved and the panel cleared; otherwise the panel's line is added
            // through AddData.
            if (tempData.IsPurchaseEdit)
            {
                await SaveEditedData();
                tempData.Dispose();
                FocusBarcodeFocus?.Invoke();
            }
            else
            {
                await AddData();
                FocusBarcodeFocus?.Invoke();
            }
            // Clearing the search runs SearchUID, which returns on empty, then the groups are
            // rebuilt.
            UIDSearch = string.Empty;
            LoadLocalPurchaseOrder();
        }

        private ICommand _showCostCentreDetails_Btn;
        /// <summary>
        /// Cached on first read, unlike most other commands here, which are rebuilt on every read.
        /// </summary>
        public ICommand ShowCostCentreDetails_Btn => _showCostCentreDetails_Btn ?? (_showCostCentreDetails_Btn = new RelayCommand(ViewCostCentreDetails));

        public void ViewCostCentreDetails(object obj)
        {
            ShowCostCentreDetails = !ShowCostCentreDetails;
        }

        /// <summary>
        /// Starts from the settings shipment flag, read when the view model is constructed.
        /// </summary>
        private bool _costCentreButtonShown = SettingsModel._PelbevanSet.shipment;
        public bool CostCentreButtonShown
        {
            get => _costCentreButtonShown;
            set
            {
                if (_costCentreButtonShown != value)
                {
                    _costCentreButtonShown = value;
                    OnPropertyChanged(nameof(CostCentreButtonShown));
                }
            }
        }

        private bool _saveWithPrint;
        /// <summary>
        /// Read by SavePurchaseOrder for each stored group to decide whether to print that group's
        /// bill.
        /// </summary>
        public bool SaveWithPrint
        {
            get => _saveWithPrint;
            set
            {
                if (_saveWithPrint != value)
                {
                    _saveWithPrint = value;
                    OnPropertyChanged(nameof(SaveWithPrint));
                }
            }
        }

        private bool _showCostCentreDetails;
        public bool ShowCostCentreDetails
        {
            get => _showCostCentreDetails;
            set
            {
                if (_showCostCentreDetails != value)
                {
                    _showCostCentreDetails = value;
                    OnPropertyChanged(nameof(ShowCostCentreDetails));
                }
            }
        }


        /// <summary>
        /// Invoked after a successful save and reset; when unset nothing is closed.
        /// </summary>
        [JsonIgnore]
        public Action CloseLpoWindow { get; set; }

        #region Pending purchase-requisition import

        /// <summary>
        /// One row per requisition number, summarising its pending lines for the import popup.
        /// </summary>
        public class PendingRequisition
        {
            public string ReqNo { get; set; } = "";
            public DateTime Date { get; set; }
            public int ItemCount { get; set; }
            public double TotalQty { get; set; }
        }

        private ObservableCollection<PendingRequisition> _pendingRequisitions;
        [JsonIgnore]
        public ObservableCollection<PendingRequisition> PendingRequisitions
        {
            get => _pendingRequisitions ?? (_pendingRequisitions = new ObservableCollection<PendingRequisition>());
            set { _pendingRequisitions = value; OnPropertyChanged(nameof(PendingRequisitions)); }
        }

        private bool _showRequisitionPopup;
        [JsonIgnore]
        public bool ShowRequisitionPopup
        {
            get => _showRequisitionPopup;
            set { if (_showRequisitionPopup == value) return; _showRequisitionPopup = value; OnPropertyChanged(nameof(ShowRequisitionPopup)); }
        }

        private bool _isLoadingRequisitions;
        [JsonIgnore]
        public bool IsLoadingRequisitions
        {
            get => _isLoadingRequisitions;
            set { if (_isLoadingRequisitions == value) return; _isLoadingRequisitions = value; OnPropertyChanged(nameof(IsLoadingRequisitions)); }
        }

        [JsonIgnore]
        public IAsyncCommand LoadRequisitionsCmd => new RelayCommandAsync(LoadPendingRequisitions);

        [JsonIgnore]
        public ICommand ImportRequisitionCmd => new RelayCommand<PendingRequisition>(ImportRequisition);

        private async Task LoadPendingRequisitions(object obj)
        {
            try
            {
                // The popup opens and the list empties before the query, so the loading state
                // shows while rows stream in.
                IsLoadingRequisitions = true;
                ShowRequisitionPopup = true;
                PendingRequisitions.Clear();
                // Lines whose status is Converted or Disable are left out, and lines with no
                // status count as pending. Example: pending lines with qty 2, 5 and 1 under one
                // number give ItemCount 3 and TotalQty 8.
                var query = @"SELECT PurchaseReqNo, Date, COUNT(*) AS ItemCount, SUM(Qty) AS TotalQty
                    FROM purchaserequesition
                    WHERE COALESCE(JSON_UNQUOTE(JSON_EXTRACT(moredetails,'$.Status')),'') NOT IN ('Converted','Disable')
                    GROUP BY PurchaseReqNo
                    ORDER BY Date DESC, PurchaseReqNo DESC";
                await foreach (var r in PelbeVanDb.MySQLStreamAsync<PendingRequisition>(query, reader => new PendingRequisition
                {
                    ReqNo = reader.GetString("PurchaseReqNo"),
                    Date = reader.GetDateTime("Date"),
                    ItemCount = reader.GetInt32("ItemCount"),
                    TotalQty = reader.GetDouble("TotalQty"),
                }))
                {
                    PendingRequisitions.Add(r);
                }
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed; rows read before the failure stay in the list.
                cs.MessageBox2.GetService().ShowE(ex.Message);
            }
            finally
            {
                // Cleared in finally so the loading state ends even after an error.
                IsLoadingRequisitions = false;
            }
        }

        private async void ImportRequisition(PendingRequisition req)
        {
            // Null or unnumbered requisitions are ignored.
            if (req == null || string.IsNullOrEmpty(req.ReqNo)) return;
            try
            {
                // Reads every line of the requisition; each line whose uid matches a known item is
                // pushed through the entry panel as if picked by the user, and lines with unknown
                // uids are skipped.
                var query = $"SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '{cs.PelbeVanDb.MEs(req.ReqNo)}'";
                await foreach (var r in cs.PelbeVanDb.MySQLStreamAsync(query, reader => new Purchaserequesition
                {
                    Uid = reader.GetString("uid"),
                    Itemname = reader.GetString("Itemname"),
                    Qty = reader.GetDouble("Qty"),
                    Moredetails = cs.ZendeRixHelper.TryDeserialize<ItemsModel.more_details>(reader.IsDBNull(reader.GetOrdinal("moredetails")) ? null : reader.GetString("moredetails")) ?? new()
                }))
                {
                    var uid = r.Uid ?? "";
                    var itemMain = ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == uid);
                    if (itemMain != null)
                    {
                        tempData.SelectFromList = true;
                        tempData.TempSelectedItem = itemMain;
                        // The setter's item load is not awaited; the line's quantity and price are
                        // set once it has ended, or the load would overwrite them.
                        while (tempData.IsItemLoading) await Task.Delay(25);
                        tempData.AllowSearch = false;
                        tempData.PurchaseQty = cs.ZendeRixHelper.ToDouble(r.Qty?.ToString() ?? "0");
                        // Price is filled from the item only when the item load left the unit
                        // price at zero; tax-inclusive items use BuyingPriceWtax rounded to six
                        // places and set both tax-inclusive flags.
                        if (tempData.PurchaseAmtUnit == 0d)
                        {
                            if (itemMain.BPInclTax)
                            {
                                tempData.PurchaseTaxIncl = true;
                                tempData.InvDataMore.IncTax = true;
                                tempData.PurchaseAmtUnit = Math.Round(itemMain.BuyingPriceWtax, 6);
                            }
                            else
                            {
                                tempData.PurchaseAmtUnit = itemMain.BuyingPrice;
                            }
                        }
                        // Supplier comes from the requisition line's details, else from the item's
                        // default supplier.
                        var suppId = (string.IsNullOrEmpty(r.Moredetails?.suppId) ? itemMain.moredetails?.suppId : r.Moredetails.suppId) ?? "";
                        var suppName = "";
                        if (!string.IsNullOrEmpty(suppId))
                        {
                            // An id not found in SupplierList leaves the name empty, while the id
                            // is still written below.
                            suppName = SupplierList.FirstOrDefault(s => s.SupplierId == suppId)?.Supplier ?? "";
                        }
                        if (!string.IsNullOrEmpty(suppId))
                        {
                            tempData.InventoryMore.suppId = suppId;
                            tempData.InvDataMore.Supplier = suppName;
                        }
                        // A line is added only with a supplier id and a positive amount; otherwise
                        // it stays in tempData until the next line overwrites it.
                        if (!string.IsNullOrEmpty(tempData.InventoryMore.suppId) && tempData.PurchaseAmt > 0)
                        {
                            await AddData();
                        }
                    }
                }
                // Groups and totals are rebuilt once after all lines are processed.
                LoadLocalPurchaseOrder();
                ShowRequisitionPopup = false;
                OnDataChanged();
                // Mark the requisition converted so it leaves the pending list
                await cs.PelbeVanDb.MySQLWorkAsync($"UPDATE purchaserequesition SET moredetails = JSON_SET(COALESCE(moredetails, '{{}}'), '$.Status', 'Converted') WHERE PurchaseReqNo = '{cs.PelbeVanDb.MEs(req.ReqNo)}'", "", "");
                // The status update above covers every line of the requisition, including ones
                // skipped here, so it leaves the pending list before the order is saved.
                cs.MessageBox2.GetService().ShowN($"Loaded {req.ReqNo} into Purchase Order", "", 2);
            }
            catch (Exception ex)
            {
                // Errors are shown; lines already added remain in Data.
                cs.MessageBox2.GetService().ShowE(ex.Message);
            }
        }
        #endregion
    }
}
