/*
 * Backs a customer-grouping page. It loads customers from `_customerList` and groups from
 * `ItemsModel._priceGroupList`, builds filter chips that show member counts, and fills a grid of
 * CustomerGroupModel rows for the chosen chip. A customer's group can be changed in four ways: a
 * work-panel move, a bulk move of ticked rows, per-row combobox edits saved by target group, or an
 * immediate single-row assign. Each writes concatenated UPDATE statements through
 * `PelbeVanDb.MySQLWorkAsync`. After a successful write, the matching master customer record is
 * updated and member counts are recomputed from it, because both the chips and the pending-changes
 * bar compare against that master. `LoadAllCustGroups` is the central refresh: it detaches row
 * handlers, clears pending changes and rebuilds the grid from scratch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.CustomerVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static ZendeRix.Models.CrmStatic;

namespace ZendeRix.VM.Crm
{
    public class CustomerGroupVM : ObservableObject
    {
        /// <summary>
        /// Sentinel ids for the two synthetic chips. They are compared against `SelectedGroupId`
        /// and chip ids, so a real group using either id would be treated as the synthetic chip.
        /// </summary>
        public const string FilterAllId = "__ALL__";
        public const string FilterUnassignedId = "__NONE__";

        /// <summary>
        /// Calls `initialize` without awaiting it, so construction returns before customers and
        /// groups are loaded; chips and grid fill in when the task finishes.
        /// </summary>
        public CustomerGroupVM()
        {
            initialize();
        }

        /// <summary>
        /// Loads every customer, then makes sure a chip is selected. `_selectedGroupId` starts as
        /// `FilterAllId`, so the assignment below runs only if the id has been set to null or
        /// empty. It goes through the setter, which starts one more load.
        /// </summary>
        public async Task initialize()
        {
            await LoadAllCustGroups(FilterAllId);
            if (string.IsNullOrEmpty(_selectedGroupId))
            {
                SelectedGroupId = FilterAllId;
            }
        }

        // Keeps the chip list in step with the real groups: an "All" chip first, then "Unassigned",
        // then one chip per group, each carrying its member count.
        private void RebuildFilterChips()
        {
            // Chips are found by id and reused rather than recreated, so chip instances the view
            // already binds to keep their identity across rebuilds.
            _grouplist ??= new ObservableCollection<PriceGroupMain>();
            var customers = _customerList?.AllCustomers;
            int total = customers?.Count ?? 0;
            // Example: with 10 cached customers of which 3 have a null or empty group, the chips
            // read All (10) and Unassigned (3).
            int unassigned = customers?.Count(c => string.IsNullOrEmpty(c.group)) ?? 0;

            var allChip = _grouplist.FirstOrDefault(g => g.id == FilterAllId);
            if (allChip == null)
            {
                allChip = new PriceGroupMain { id = FilterAllId, CustomerGroupName = "All" };
                // The All chip always sits at index 0 when it is first created.
                _grouplist.Insert(0, allChip);
            }
            allChip.CustomerGroupName = "All";
            allChip.moredetails.MemberCount = total;

            var unassignedChip = _grouplist.FirstOrDefault(g => g.id == FilterUnassignedId);
            if (unassignedChip == null)
            {
                unassignedChip = new PriceGroupMain { id = FilterUnassignedId, CustomerGroupName = "Unassigned" };
                // The All chip was ensured just above, so in practice Unassigned lands at index 1,
                // right after All.
                _grouplist.Insert(_grouplist.Any(g => g.id == FilterAllId) ? 1 : 0, unassignedChip);
            }
            unassignedChip.CustomerGroupName = "Unassigned";
            unassignedChip.moredetails.MemberCount = unassigned;

            // Ids of the real groups just loaded; any chip outside this set, except the two
            // sentinels, belongs to a group that no longer exists.
            var realIds = new HashSet<string>(Allgrouplist?.Select(g => g.id) ?? Enumerable.Empty<string>());
            // `ToList` takes a snapshot first, because removing items from an ObservableCollection
            // while enumerating it throws.
            foreach (var stale in _grouplist.Where(g => g.id != FilterAllId && g.id != FilterUnassignedId && !realIds.Contains(g.id)).ToList())
            {
                _grouplist.Remove(stale);
            }

            if (Allgrouplist != null)
            {
                // A group without a chip is appended at the end in `Allgrouplist` order; a group
                // that already has one keeps its place and only gets the fresh member count.
                foreach (var g in Allgrouplist)
                {
                    var existing = _grouplist.FirstOrDefault(x => x.id == g.id);
                    if (existing == null)
                    {
                        _grouplist.Add(g);
                    }
                    else
                    {
                        existing.moredetails.MemberCount = g.moredetails.MemberCount;
                    }
                }
            }
            OnPropertyChanged(nameof(Grouplist));
        }

        /// <summary>
        /// Lazy getter, so reads never return null; the setter raises no change notification, so
        /// callers raise `Allgrouplist` themselves after replacing it.
        /// </summary>
        private ObservableCollection<PriceGroupMain> _Allgrouplist;
        public ObservableCollection<PriceGroupMain> Allgrouplist
        {
            get => _Allgrouplist ?? (_Allgrouplist = new ObservableCollection<PriceGroupMain>());
            set => _Allgrouplist = value;
        }

        /// <summary>
        /// Items source of the filter chips, maintained by `RebuildFilterChips`; like
        /// `Allgrouplist`, its setter does not notify.
        /// </summary>
        private ObservableCollection<PriceGroupMain> _grouplist;
        public ObservableCollection<PriceGroupMain> Grouplist
        {
            get => _grouplist ?? (_grouplist = new ObservableCollection<PriceGroupMain>());
            set => _grouplist = value;
        }

        // Single-select chip filter; assigning it reloads the grid for the picked group.
        private string _selectedGroupId = FilterAllId;
        /// <summary>
        /// Assigning the same id returns at once and skips a reload. `LoadAllCustGroups` is not
        /// awaited here, so both notifications fire before the grid has been refilled.
        /// </summary>
        public string SelectedGroupId
        {
            get => _selectedGroupId;
            set
            {
                if (_selectedGroupId == value) return;
                _selectedGroupId = value;
                LoadAllCustGroups(value);
                OnPropertyChanged(nameof(SelectedGroupId));
                OnPropertyChanged(nameof(ShowGroupEditActions));
            }
        }

        // True when a real group chip is selected (not "All" or "Unassigned").
        public bool ShowGroupEditActions =>
            !string.IsNullOrEmpty(SelectedGroupId)
            && SelectedGroupId != FilterAllId
            && SelectedGroupId != FilterUnassignedId;

        #region Properties
        /// <summary>
        /// Free-text filter over customer name, mobile and place, applied in `CustomerMainList2`.
        /// </summary>
        private string _search = ""; //for the search textbox in the page
        public string Search
        {
            get => _search;
            set
            {
                if (_search == value) return;
                _search = value;
                OnPropertyChanged(nameof(Search));
                SearchData(); //for Searching
            }
        }

        /// <summary>
        /// Grid rows for the current chip, rebuilt by `LoadAllCustGroups` through `addexp`. The
        /// setter replaces the collection without notifying.
        /// </summary>
        private ObservableCollection<CustomerGroupModel> _customergrouplist;
        public ObservableCollection<CustomerGroupModel> customergrouplist
        {
            get => _customergrouplist ?? (_customergrouplist = new ObservableCollection<CustomerGroupModel>());
            set
            {
                _customergrouplist = value;
            }
        }

        /// <summary>
        /// Work panel of customers staged for `AddGpCustFn`; filled by `CustGroupAddToWPFn` and
        /// emptied one at a time by `WpCustGrpFn`.
        /// </summary>
        private ObservableCollection<CustomerGroupModel> wpCustGroup;
        public ObservableCollection<CustomerGroupModel> WpCustGroup
        {
            get => wpCustGroup ?? (wpCustGroup = new ObservableCollection<CustomerGroupModel>());
            set { wpCustGroup = value; OnPropertyChanged(nameof(WpCustGroup)); }
        }

        /// <summary>
        /// Never returns null: an unset value is replaced by a new empty model. `WpCustGrpFn` then
        /// finds nothing to remove because that model is not in the panel.
        /// </summary>
        private CustomerGroupModel _Chipselected;
        public CustomerGroupModel Chipselected
        {
            get => _Chipselected ?? (_Chipselected = new CustomerGroupModel());
            set
            {
                if (_Chipselected == value) return;
                _Chipselected = value;
                OnPropertyChanged(nameof(Chipselected));
            }
        }
        /// <summary>
        /// Row currently selected in the grid; read by `CustGroupAddToWPFn` and as the fallback id
        /// in `ViewBtnFn`.
        /// </summary>
        private CustomerGroupModel _CustomerGroupSingle;
        public CustomerGroupModel CustomerGroupSingle
        {
            get => _CustomerGroupSingle;
            set
            {
                if (_CustomerGroupSingle == value) return;
                _CustomerGroupSingle = value;
                OnPropertyChanged(nameof(CustomerGroupSingle));
            }
        }

        /// <summary>
        /// Target group for the work-panel move in `AddGpCustFn`; a null value makes that command
        /// show "Please select a group!".
        /// </summary>
        private PriceGroupMain _ChoosedGroup;
        public PriceGroupMain ChoosedGroup
        {
            get => _ChoosedGroup;
            set
            {
                if (_ChoosedGroup == value) return;
                _ChoosedGroup = value;
                OnPropertyChanged(nameof(ChoosedGroup));
            }
        }

        /// <summary>
        /// Group acted on by `EditGroupFn` and `DeleteBtnFn`; the chip-based commands set it before
        /// calling them.
        /// </summary>
        private PriceGroupMain _selectedGroup;
        public PriceGroupMain SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                if (_selectedGroup == value) return;
                _selectedGroup = value;
                OnPropertyChanged(nameof(SelectedGroup));
            }
        }

        /// <summary>
        /// Each command is an expression-bodied property, so every read builds a new command
        /// instance; JsonIgnore keeps these out of JSON serialization of the view model.
        /// </summary>
        [JsonIgnore]
        public ICommand GroupEditBtn => new RelayCommand(EditGroupFn);
        [JsonIgnore]
        public ICommand ViewBtn => new RelayCommand(ViewBtnFn);
        [JsonIgnore]
        public ICommand AddGroupBtn => new RelayCommand(AddGroupFn);
        [JsonIgnore]
        public IAsyncCommand DeleteBtn => new RelayCommandAsync(DeleteBtnFn);
        [JsonIgnore]
        public IAsyncCommand AddGpBtn => new RelayCommandAsync(AddGpCustFn);
        [JsonIgnore]
        public ICommand CustGroupAddToWPBtn => new RelayCommand(CustGroupAddToWPFn);
        [JsonIgnore]
        public ICommand WpCustGrpBtn => new RelayCommand(WpCustGrpFn);

        /// <summary>
        /// Group-name filter used by `CustomerMainList1`. The setter raises only `GroupSearch`, so
        /// the filtered lists pick up a new value on their next
        /// `CustomerMainList1`/`CustomerMainList2` notification, such as from `SearchData`.
        /// </summary>
        private string _groupserach = "";
        public string GroupSearch
        {
            get => _groupserach;
            set
            {
                if (_groupserach == value) return;
                _groupserach = value;
                OnPropertyChanged(nameof(GroupSearch));
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// The grid holds a copy made by `ShallowCopy`, not the passed instance, and
        /// `LoadAllCustGroups` already copies once before calling. Each call raises three
        /// notifications, so loading N customers raises 3N.
        /// </summary>
        public void addexp(CustomerGroupModel custgrouprepo)
        {
            // Hook a row-level handler so a change of a customer's group or selection is noticed
            // without polling. Detached again in LoadAllCustGroups before every refresh.
            var row = custgrouprepo.ShallowCopy();
            row.PropertyChanged += OnRowPropertyChanged;
            (customergrouplist ??= new ObservableCollection<CustomerGroupModel>()).Add(row);
            OnPropertyChanged(nameof(customergrouplist));
            OnPropertyChanged(nameof(CustomerMainList2));
            OnPropertyChanged(nameof(Allgrouplist));
        }

        /// <summary>
        /// A Group change, typically from the row's combobox, turns into pending entries through
        /// `RecomputePendingChanges`. Other property names are ignored.
        /// </summary>
        private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CustomerGroupModel.Group))
            {
                RecomputePendingChanges();
            }
            else if (e.PropertyName == nameof(CustomerGroupModel.IsSelected))
            {
                // Toggle of a row checkbox — bump the bulk-bar visibility flags and refresh the
                // "n selected" count. No DB write; selection is purely client-side.
                OnPropertyChanged(nameof(HasAnySelected));
                OnPropertyChanged(nameof(SelectedCount));
            }
        }

        /// <summary>
        /// Clears `Allgrouplist` so the next load fetches groups again, then reruns `initialize`
        /// without awaiting. That always loads with the All filter, whatever chip is selected.
        /// </summary>
        [JsonIgnore]
        public ICommand ReloadCommand => new RelayCommand((a) =>
        {
            Allgrouplist?.Clear();
            a = initialize();
        });

        /// <summary>
        /// One entry per target group for rows whose Group differs from the master customer record.
        /// It is rebuilt, never patched, by `RecomputePendingChanges`. It is get-only so bindings
        /// keep the same collection.
        /// </summary>
        public ObservableCollection<PendingGroupSave> PendingChanges { get; } = new();

        /// <summary>
        /// First filter stage: a case-insensitive match on Groupname via `ToUpper`. For example,
        /// GroupSearch "ret" matches "Retail". With no search it returns a list copy of all rows.
        /// </summary>
        public IEnumerable<CustomerGroupModel> CustomerMainList1
        {
            get
            {
                if (!string.IsNullOrEmpty(GroupSearch))
                {
                    return (customergrouplist ??= new()).Where(x => x.Groupname.ToUpper().Contains(GroupSearch.ToUpper()));
                }

                return (customergrouplist ??= new()).ToList();
            }
        }

        /// <summary>
        /// Second filter stage over `CustomerMainList1`: a case-insensitive match of Search against
        /// CustName, Mobile or Place. The setter does not change the list; it only sends Search to
        /// the debug output.
        /// </summary>
        public IEnumerable<CustomerGroupModel> CustomerMainList2
        {
            get
            {
                if (!String.IsNullOrEmpty(Search))
                {
                    return CustomerMainList1.Where(x => x.CustName.ToUpper().Contains(Search.ToUpper()) || x.Mobile.ToUpper().Contains(Search.ToUpper()) || x.Place.ToUpper().Contains(Search.ToUpper())).ToList();
                }
                else
                {
                    return CustomerMainList1.ToList();
                }
            }
            set
            {
                if (Search != null)
                {
                    MessageBox2.GetService().Debug(Search, "search");
                }
            }
        }

        /// <summary>
        /// Raises both filtered lists so the grid re-reads them with the current search text.
        /// </summary>
        public void SearchData()
        {
            OnPropertyChanged(nameof(CustomerMainList1));
            OnPropertyChanged(nameof(CustomerMainList2));
        }

        /// <summary>
        /// Reloads customers and groups, refreshes the member counts and filter chips, and fills the grid
        /// with the customers of <paramref name="groupid"/> (all customers for "All", empty or the all-chip id;
        /// customers without a group for the unassigned-chip id).
        /// </summary>
        public async Task LoadAllCustGroups(string groupid = "")
        {
            try
            {
                // Refresh customers first so the group counts below are accurate.
                await _customerList.LoadCustomer();

                // Make sure the named groups are loaded too.
                if (Allgrouplist == null || Allgrouplist.Count == 0)
                {
                    ItemsModel._priceGroupList.isLoading = false;
                    await ItemsModel._priceGroupList.CustomerGroupUpdated();
                    await ItemsModel._priceGroupList.ReloadGroupList();
                }
                // A new collection is built on every call, but its items are the same group
                // objects as in `CustomerGroupList`, so the MemberCount writes below change those
                // shared objects.
                Allgrouplist = new ObservableCollection<PriceGroupMain>(ItemsModel._priceGroupList.CustomerGroupList);

                // Refresh per-group member counts from the customer cache so each chip can show "Name (N)".
                foreach (var group in Allgrouplist)
                {
                    // Example: groups A and B, with customers in A, A, B and one with no group,
                    // give A=2 and B=1; the ungrouped customer is counted only by the Unassigned
                    // chip.
                    group.moredetails.MemberCount = _customerList.AllCustomers.Count(cust => cust.group == group.id);
                }

                // Rebuild the chip list AFTER counts above are populated, so chips render with
                // accurate (N) values on the first paint instead of (0) being patched later.
                RebuildFilterChips();
                OnPropertyChanged(nameof(Allgrouplist));
                OnPropertyChanged(nameof(GroupOptions));

                // Clear the grid model. Detach the row PropertyChanged handler first so the subsequent
                // wholesale Clear + repopulate doesn't fire spurious per-row recompute work.
                if (customergrouplist != null)
                {
                    foreach (var row in customergrouplist)
                    {
                        row.PropertyChanged -= OnRowPropertyChanged;
                    }
                }
                (customergrouplist ??= new()).Clear();
                // The grid is rebuilt straight from the master records, so no row differs from its
                // original and any earlier pending entries are meaningless.
                PendingChanges.Clear();
                OnPropertyChanged(nameof(HasPendingChanges));

                List<CustomerModel> CustList;
                // Besides the sentinel, an empty id and the literal "All" also mean every
                // customer. Callers that pass no argument therefore show all customers, whatever
                // chip is selected.
                if (string.IsNullOrEmpty(groupid) || groupid == "All" || groupid == FilterAllId)
                {
                    CustList = _customerList.AllCustomers.ToList();
                }
                else if (groupid == FilterUnassignedId)
                {
                    CustList = _customerList.AllCustomers.Where(cust => string.IsNullOrEmpty(cust.group)).ToList();
                }
                else
                {
                    CustList = _customerList.AllCustomers.Where(cust => cust.group == groupid).ToList();
                }

                foreach (var customer in CustList)
                {
                    // Groupname comes from `GroupList`, not `CustomerGroupList`; it is empty when
                    // the customer has no group or the id is not found.
                    CustomerGroupModel CustGrou = new CustomerGroupModel
                    {
                        Id = customer.id,
                        CustName = customer.Name,
                        Mobile = customer.MobNo,
                        Place = customer.place,
                        Group = customer.group,
                        Groupname = ItemsModel._priceGroupList.GroupList.FirstOrDefault(group => group.id == customer.group)?.CustomerGroupName ?? ""
                    };
                    addexp(CustGrou.ShallowCopy());
                }

                OnPropertyChanged(nameof(Allgrouplist));
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed, so awaiting callers see the task complete
                // normally.
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        private void WpCustGrpFn(object obj)
        {
            //remove the selected chip from the work panel
            wpCustGroup.Remove(Chipselected);
            OnPropertyChanged(nameof(WpCustGroup));
        }

        /// <summary>
        /// No duplicate check is made, so the same customer can be staged twice and then gets two
        /// identical UPDATE statements.
        /// </summary>
        private void CustGroupAddToWPFn(object obj)
        {
            try
            {
                // Adds the selected row's customer as a chip in the work panel, taking the display
                // name from the in-memory customer list.
                if (CustomerGroupSingle == null) return;
                var custid = CustomerGroupSingle.Id;
                // The name is read from `_customerList.customer`, not `AllCustomers`.
                var name = _customerList.customer
                    .FirstOrDefault(c => c.id == custid)?.Name ?? "";
                wpCustGroup.Add(!string.IsNullOrEmpty(name)
                    ? new CustomerGroupModel { Id = custid, CustName = name }
                    : new CustomerGroupModel { Id = custid, CustName = "Unknown Customer" });
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "", 2); }
        }
        /// <summary>
        /// Moves every staged customer into `ChoosedGroup`. An empty panel does nothing, with no
        /// message. On a false result from the write, the panel is kept and nothing is reloaded.
        /// </summary>
        private async Task AddGpCustFn(object obj)
        {
            if (ChoosedGroup != null)
            {
                if (WpCustGroup.Count > 0)
                {
                    if (ChoosedGroup == null)
                    {
                        return;
                    }
                    string selectedGoupId = ChoosedGroup.id;

                    string DataSendQuery = "";
                    foreach (var cust in wpCustGroup)
                    {
                        // Builds one UPDATE per staged customer, concatenated into a single string
                        // for one `MySQLWorkAsync` call. Each value is passed through
                        // `PelbeVanDb.MEs`.
                        DataSendQuery += $"UPDATE `customer` set `group`='{PelbeVanDb.MEs(selectedGoupId)}' where `id`='{PelbeVanDb.MEs(cust.Id)}'; ";
                    }
                    bool issuccsess = await PelbeVanDb.MySQLWorkAsync(DataSendQuery);
                    if (issuccsess)
                    {
                        // Apply the group's credit limit to each moved customer.
                        foreach (var cust in wpCustGroup)
                        {
                            // Runs for every moved customer, one after another, after the shared
                            // write has succeeded.
                            await PriceGroupMain.ApplyGroupCreditLimitToCustomerAsync(cust.Id, selectedGoupId);
                        }
                        MessageBox2.GetService().ShowS("Customer Details Updated");
                        // The panel and groups are cleared before reloading, so the next load
                        // fetches groups again; the reload is not awaited.
                        wpCustGroup.Clear();
                        Allgrouplist.Clear();
                        LoadAllCustGroups();
                    }
                }
            }
            else
            {
                MessageBox2.GetService().ShowN("Please select a group!");
            }
        }

        /// <summary>
        /// Deletes the group in `SelectedGroup` only after the user answers Yes. Only the
        /// customergroup row is deleted; no customer row is touched.
        /// </summary>
        private async Task DeleteBtnFn(object obj)
        {

            if (SelectedGroup == null)
                return;

            var DialogResult = await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");

            if (DialogResult == ZendeRix.Constants.MessageBoxResult.Yes)
            {
                try
                {
                    var IDs = SelectedGroup.id;
                    bool dtSuccess = await PelbeVanDb.MySQLWorkAsync("Delete From `customergroup` WHERE `id` = '" + PelbeVanDb.MEs(IDs) + "';", "Deleted");
                    // The group list is cleared and reloaded after the delete call, so the deleted
                    // group's chip is dropped by `RebuildFilterChips`.
                    Allgrouplist.Clear();
                    LoadAllCustGroups();
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false, "", "", "");
                }
            }
        }
        #region Group and bulk actions
        /// <summary>
        /// Once `GroupnameAdd` returns, `Allgrouplist` is cleared so `LoadAllCustGroups` fetches
        /// the groups again and a new group gets its chip.
        /// </summary>
        private void AddGroupFn(object obj)
        {
            PelbeVanMainHelper2.GetService().GroupnameAdd();
            Allgrouplist.Clear();
            LoadAllCustGroups();
        }

        private void ViewBtnFn(object obj) // Edit button for CustomerGroup
        {
            // The command parameter row wins; without one, the selected grid row is used. An empty
            // id opens nothing.
            var id = (obj as CustomerGroupModel)?.Id ?? CustomerGroupSingle?.Id;
            if (string.IsNullOrEmpty(id)) return;
            PelbeVanHelper2.GetService().OpenCustomerAdd(id, "", false);
        }

        /// <summary>Opens the customer editor for the given row's customer.</summary>
        [JsonIgnore]
        public ICommand ViewCustomerCommand => new RelayCommand<CustomerGroupModel>(row => ViewBtnFn(row));

        // ---- Bulk move: tick rows, pick a target group, move in one shot ----

        /// <summary>True when at least one row in the grid is ticked. Drives bulk-bar visibility.</summary>
        public bool HasAnySelected =>
            customergrouplist?.Any(c => c.IsSelected) == true;

        public int SelectedCount =>
            customergrouplist?.Count(c => c.IsSelected) ?? 0;

        /// <summary>
        /// The group chosen in the bulk bar. Picking the synthetic "(Unassigned)" option from
        /// `GroupOptions` gives id "", which clears the group of the moved customers.
        /// </summary>
        private PriceGroupMain _bulkTargetGroup;
        /// <summary>Target group picked in the bulk bar.</summary>
        public PriceGroupMain BulkTargetGroup
        {
            get => _bulkTargetGroup;
            set
            {
                if (_bulkTargetGroup == value) return;
                _bulkTargetGroup = value;
                OnPropertyChanged(nameof(BulkTargetGroup));
            }
        }

        [JsonIgnore]
        public ICommand RefreshSelectionCommand => new RelayCommand(_ =>
        {
            // Just refreshes the bulk bar from the current checkbox states.
            OnPropertyChanged(nameof(HasAnySelected));
            OnPropertyChanged(nameof(SelectedCount));
        });

        [JsonIgnore]
        public ICommand SelectAllCommand => new RelayCommand(_ =>
        {
            if (customergrouplist == null) return;
            var visible = CustomerMainList2.ToList();
            var allOn = visible.Count > 0 && visible.All(c => c.IsSelected);
            foreach (var c in visible)
            {
                c.IsSelected = !allOn;
            }
            OnPropertyChanged(nameof(HasAnySelected));
            OnPropertyChanged(nameof(SelectedCount));
        });

        /// <summary>
        /// Acts on every ticked row, including rows hidden by the current filters, not just the
        /// visible ones.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand BulkAssignCommand => new RelayCommandAsync(async _ =>
        {
            if (customergrouplist == null) return;
            var rows = customergrouplist.Where(c => c.IsSelected).ToList();
            if (rows.Count == 0)
            {
                MessageBox2.GetService().Alert("Tick at least one customer first.", "Bulk assign", Constants.MessageType.Notification);
                return;
            }
            if (BulkTargetGroup == null)
            {
                MessageBox2.GetService().Alert("Pick a target group from the dropdown.", "Bulk assign", Constants.MessageType.Notification);
                return;
            }
            // A null id is treated as "", so the target may be "no group".
            var newGroupId = BulkTargetGroup.id ?? "";
            // Single round-trip with N UPDATEs concatenated — same pattern the page already uses.
            var sql = string.Concat(rows.Select(r =>
                $"UPDATE `customer` SET `group`='{PelbeVanDb.MEs(newGroupId)}' WHERE `id`='{PelbeVanDb.MEs(r.Id)}'; "));
            // A false result leaves the rows, their ticks and the master records unchanged.
            if (await PelbeVanDb.MySQLWorkAsync(sql))
            {
                var newName = ItemsModel._priceGroupList.GroupList.FirstOrDefault(f => f.id == newGroupId)?.CustomerGroupName ?? "";
                foreach (var row in rows)
                {
                    row.Group = newGroupId;
                    row.Groupname = newName;
                    row.IsSelected = false; // consumed
                    // The master record is updated too, so later pending-change comparisons and
                    // member counts see the move as persisted.
                    var master = _customerList.AllCustomers.FirstOrDefault(x => x.id == row.Id);
                    if (master != null) master.group = newGroupId;
                    // The credit-limit step is skipped when customers are being cleared to no
                    // group, because there is no group limit to apply.
                    if (!string.IsNullOrEmpty(newGroupId))
                    {
                        await PriceGroupMain.ApplyGroupCreditLimitToCustomerAsync(row.Id, newGroupId);
                    }
                }
                // Refresh the member counts so the chips redraw with the new totals.
                if (Allgrouplist != null)
                {
                    // Counts are recomputed from the master list for every group, since each moved
                    // row lowers one count and raises another.
                    foreach (var g in Allgrouplist)
                    {
                        g.moredetails.MemberCount = _customerList.AllCustomers.Count(x => x.group == g.id);
                    }
                }
                OnPropertyChanged(nameof(Allgrouplist));
                OnPropertyChanged(nameof(GroupOptions));
                OnPropertyChanged(nameof(CustomerMainList2));
                OnPropertyChanged(nameof(HasAnySelected));
                OnPropertyChanged(nameof(SelectedCount));
                MessageBox2.GetService().ShowS($"{rows.Count} customer(s) moved.");
            }
        });

        [JsonIgnore]
        public ICommand ClearSelectionCommand => new RelayCommand(_ =>
        {
            if (customergrouplist == null) return;
            foreach (var c in customergrouplist) c.IsSelected = false;
            OnPropertyChanged(nameof(HasAnySelected));
            OnPropertyChanged(nameof(SelectedCount));
        });

        /// <summary>True whenever at least one row's <see cref="CustomerGroupModel.Group"/> differs from its original.</summary>
        public bool HasPendingChanges => PendingChanges.Any();

        /// <summary>
        /// Groups changed rows by target. Example: X moved A→B, Y moved none→B, and Z moved B→none
        /// give B with Count 2 and "(Unassigned)" with Count 1. A null Group counts as "". A target
        /// missing from `GroupList` shows its raw id as the name.
        /// </summary>
        private void RecomputePendingChanges()
        {
            PendingChanges.Clear();
            if (customergrouplist != null)
            {
                foreach (var p in customergrouplist
                    .Where(r =>
                    {
                        // A row with no matching master record is compared against "", so any
                        // non-empty Group on it counts as pending.
                        var orig = _customerList.AllCustomers.FirstOrDefault(c => c.id == r.Id)?.group ?? "";
                        return (r.Group ?? "") != orig;
                    })
                    .GroupBy(r => r.Group ?? "")
                    .Select(g =>
                    {
                        var name = string.IsNullOrEmpty(g.Key)
                            ? "(Unassigned)"
                            : ItemsModel._priceGroupList.GroupList.FirstOrDefault(x => x.id == g.Key)?.CustomerGroupName ?? g.Key;
                        return new PendingGroupSave { GroupId = g.Key, GroupName = name, Count = g.Count() };
                    }))
                {
                    PendingChanges.Add(p);
                }
            }
            OnPropertyChanged(nameof(HasPendingChanges));
        }
        /// <summary>
        /// Apply the assign for one pending entry: a single UPDATE for the rows whose current
        /// in-memory <see cref="CustomerGroupModel.Group"/> matches the pending entry's target.
        /// </summary>
        [JsonIgnore]
        public ICommand SavePendingGroupCommand => new RelayCommandAsync<string>(async groupId =>
        {
            if (customergrouplist == null) return;
            var target = groupId ?? "";
            var rows = customergrouplist
                .Where(r =>
                {
                    var orig = _customerList.AllCustomers.FirstOrDefault(c => c.id == r.Id)?.group ?? "";
                    // Picks rows already set to the target in memory but not yet in the master;
                    // rows of other pending targets are left for their own entries.
                    return (r.Group ?? "") == target && orig != target;
                })
                .ToList();
            if (rows.Count == 0)
            {
                // There is nothing to write, so the list is rebuilt to drop an entry that no
                // longer matches any row.
                RecomputePendingChanges();
                return;
            }
            // One round-trip with N UPDATEs concatenated rather than N sequential SQL calls.
            var sql = string.Concat(rows.Select(r =>
                $"UPDATE `customer` SET `group`='{PelbeVanDb.MEs(target)}' WHERE `id`='{PelbeVanDb.MEs(r.Id)}'; "));
            if (await PelbeVanDb.MySQLWorkAsync(sql))
            {
                var newName = ItemsModel._priceGroupList.GroupList.FirstOrDefault(g => g.id == target)?.CustomerGroupName ?? "";
                // Each row's Group already equals the target, so only its display name changes.
                foreach (var row in rows)
                {
                    row.Groupname = newName;
                    var master = _customerList.AllCustomers.FirstOrDefault(x => x.id == row.Id);
                    // Updating the master is what makes these rows stop counting as pending in the
                    // `RecomputePendingChanges` call below, which removes this entry and keeps the
                    // others.
                    if (master != null) master.group = target;
                    if (!string.IsNullOrEmpty(target))
                    {
                        await PriceGroupMain.ApplyGroupCreditLimitToCustomerAsync(row.Id, target);
                    }
                }
                if (Allgrouplist != null)
                {
                    foreach (var g in Allgrouplist)
                    {
                        g.moredetails.MemberCount = _customerList.AllCustomers.Count(x => x.group == g.id);
                    }
                }
                OnPropertyChanged(nameof(Allgrouplist));
                OnPropertyChanged(nameof(GroupOptions));
                OnPropertyChanged(nameof(CustomerMainList2));
                RecomputePendingChanges();
                MessageBox2.GetService().ShowS($"{rows.Count} customer(s) moved.");
            }
        });

        /// <summary>
        /// Revert in-memory edits back to whatever's persisted on the master <c>_customerList</c>.
        /// Each row is compared against the master and overwritten to discard, then the pending bar is cleared.
        /// </summary>
        [JsonIgnore]
        public ICommand DiscardPendingCommand => new RelayCommand(_ =>
        {
            if (customergrouplist == null) return;
            foreach (var row in customergrouplist)
            {
                var orig = _customerList.AllCustomers.FirstOrDefault(c => c.id == row.Id)?.group ?? "";
                if ((row.Group ?? "") != orig) row.Group = orig;
            }
            RecomputePendingChanges();
        });


        #endregion
        #endregion

        /// <summary>
        /// Opens the group editor for `SelectedGroup`, then reloads. `Allgrouplist` is not cleared
        /// here, so unless it is empty the reload copies from the cached `CustomerGroupList`
        /// without calling the group reload methods.
        /// </summary>
        private void EditGroupFn(object obj)
        {
            if (SelectedGroup == null)
            {
                MessageBox2.GetService().Alert("Select a group to edit.", "No group selected!", Constants.MessageType.Notification);
                return;
            }
            var id = SelectedGroup.id;
            if (id == "")
            {
                MessageBox2.GetService().Alert("Group ID is empty!", "No group selected!", Constants.MessageType.Notification);
                return;
            }
            PelbeVanMainHelper2.GetService().GroupnameAdd(id);
            LoadAllCustGroups();
        }

        /// <summary>
        /// Combobox items source: prepend a synthetic "(Unassigned)" entry (id == "") so the user
        /// can clear a customer back to no group, then the real customergroup rows.
        /// </summary>
        public IEnumerable<PriceGroupMain> GroupOptions
        {
            // Being an iterator, each enumeration yields a fresh synthetic entry and reads
            // `Allgrouplist` as it is at that moment. Raising `GroupOptions` makes the combobox
            // enumerate again.
            get
            {
                yield return new PriceGroupMain { id = "", CustomerGroupName = "(Unassigned)" };
                if (Allgrouplist != null)
                {
                    foreach (var g in Allgrouplist) yield return g;
                }
            }
        }

        [JsonIgnore]
        public ICommand AssignGroupCommand => new RelayCommandAsync<CustomerGroupModel>(
            async row =>
            {
                if (row == null) return;
                await AssignCustomerToGroupAsync(row.Id, row.Group ?? "");
            });

        /// <summary>
        /// Opens the editor for the group behind the selected filter chip.
        /// </summary>
        [JsonIgnore]
        public ICommand EditSelectedGroupCommand => new RelayCommand(_ =>
        {
            // Only real groups are searched, so with the All or Unassigned chip selected this
            // finds nothing and shows the alert.
            var g = Allgrouplist?.FirstOrDefault(x => x.id == SelectedGroupId);
            if (g == null) { MessageBox2.GetService().Alert("Pick a group chip first.", "No group selected", Constants.MessageType.Notification); return; }
            SelectedGroup = g;
            EditGroupFn(null);
        });

        /// <summary>
        /// Deletes the group behind the selected filter chip after confirmation.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand DeleteSelectedGroupCommand => new RelayCommandAsync(async _ =>
        {
            // As with editing, the sentinel chips never match, so deletion is offered only for a
            // real group.
            var g = Allgrouplist?.FirstOrDefault(x => x.id == SelectedGroupId);
            if (g == null) { MessageBox2.GetService().Alert("Pick a group chip first.", "No group selected", Constants.MessageType.Notification); return; }
            SelectedGroup = g;
            await DeleteBtnFn(null);
        });

        /// <summary>
        /// Flip one customer's group. Updates the in-memory customer record, persists to
        /// <c>customer.group</c>, then refreshes member counts (because moving someone changes two
        /// chips at once — their old one and their new one).
        /// </summary>
        public async Task AssignCustomerToGroupAsync(string customerId, string newGroupId)
        {
            // Returns without writing when the master record already has the target group (null
            // counts as ""). A customer missing from the master list is still written, but only
            // the database changes.
            if (string.IsNullOrEmpty(customerId)) return;
            newGroupId ??= "";

            var current = _customerList.AllCustomers.FirstOrDefault(c => c.id == customerId);
            if (current != null && (current.group ?? "") == newGroupId) return; // no-op

            try
            {
                var sql = $"UPDATE `customer` SET `group`='{PelbeVanDb.MEs(newGroupId)}' WHERE `id`='{PelbeVanDb.MEs(customerId)}';";
                bool ok = await PelbeVanDb.MySQLWorkAsync(sql);
                // A failed write returns before any in-memory change, so the grid row keeps
                // whatever the user picked.
                if (!ok) return;

                if (current != null) current.group = newGroupId;
                if (!string.IsNullOrEmpty(newGroupId))
                {
                    // Apply the new group's tagged credit limit to this customer's ledger row, if any.
                    // No-op when the target group has no tagged limit.
                    await PriceGroupMain.ApplyGroupCreditLimitToCustomerAsync(customerId, newGroupId);
                }

                // The grid row is updated after the master record. When setting Group triggers
                // `RecomputePendingChanges`, the row already matches the master and creates no
                // pending entry.
                var localRow = customergrouplist?.FirstOrDefault(x => x.Id == customerId);
                if (localRow != null)
                {
                    localRow.Group = newGroupId;
                    localRow.Groupname = ItemsModel._priceGroupList.GroupList
                                            .FirstOrDefault(g => g.id == newGroupId)?.CustomerGroupName ?? "";
                }

                // Recompute member counts — both the old chip and the new chip changed.
                if (Allgrouplist != null)
                {
                    foreach (var g in Allgrouplist)
                    {
                        g.moredetails.MemberCount = _customerList.AllCustomers.Count(cust => cust.group == g.id);
                    }
                }

                OnPropertyChanged(nameof(Allgrouplist));
                OnPropertyChanged(nameof(GroupOptions));
                OnPropertyChanged(nameof(CustomerMainList2));
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Assign group", 2);
            }
        }

    }
}
