/*
 * Collects purchase requisition lines in an editable grid and saves them as one database row per
 * line, all under a single requisition number. The constructors start loading without waiting for
 * it: suppliers are loaded into the shared cache first, then either a new REQ number is computed
 * or an existing requisition's rows are streamed in. Add, Edit, Delete and Cancel all work through
 * CurrentItem, with _editingItem marking which Data row an edit replaces. The sticky supplier
 * fields carry the last chosen supplier onto each new blank row. Saving deletes and reinserts
 * every row, writes a user log, optionally prints, then clears the form and loads the next number.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.SettingsModel;
using static ZendeRix.Models.SupplierModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace ZendeRix.VM.Purchase
{
    /// <summary>
    /// Purchase Requisition form — distinct from a Purchase order. Holds the
    /// line items (Add/Save/Save&Print/Cancel), keeps the chosen supplier
    /// sticky between rows, and writes one row per line to the
    /// <c>purchaserequesition</c> table.
    ///
    /// Suppliers are pulled from the shared supplier cache
    /// (<see cref="SupplierModel._SupplierList"/>).
    /// </summary>
    public partial class PurchaseReqVM : ObservableObject
    {
        /// <summary>
        /// Grid rows; Add puts a ShallowCopy of CurrentItem here and then replaces CurrentItem with
        /// a new instance.
        /// </summary>
        [ObservableProperty] private ObservableCollection<InvetoryItem> _data = new();
        /// <summary>
        /// Input row bound to the entry fields; Add copies it into Data, and Edit loads a copy of a
        /// grid row into it.
        /// </summary>
        [ObservableProperty] private InvetoryItem _currentItem = new InvetoryItem();
        /// <summary>
        /// Empty or "..." means no number is assigned yet; LoadPurReqId fills it in only in those
        /// two cases.
        /// </summary>
        [ObservableProperty] private string _purchaseReqNo = "";
        [ObservableProperty] private DateTime _date = DateTime.Now;

        /// <summary>
        /// Set when an existing requisition is loaded; it is passed to the user log on save and
        /// reset by ClearAll.
        /// </summary>
        [ObservableProperty] private bool _isEdit;
        [ObservableProperty] private bool _isSaving;
        /// <summary>
        /// True while CurrentItem holds a copy of a Data row, which makes Add replace that row
        /// instead of appending.
        /// </summary>
        [ObservableProperty] private bool _isRowEditing;

        /// <summary>
        /// The Data row under edit; Add finds it with IndexOf and Delete compares it by reference.
        /// It is null while adding new rows.
        /// </summary>
        private InvetoryItem? _editingItem;
        /// <summary>
        /// Last chosen supplier, reapplied to each new CurrentItem so that consecutive lines keep
        /// the same supplier; an empty id turns restoring off.
        /// </summary>
        private string _stickySupplierId = "";
        private string _stickySupplierName = "";

        public PurchaseReqVM()
        {
            // Discarded task, so the constructor returns before the suppliers and the number are
            // loaded.
            _ = InitializeNewAsync();
        }

        public PurchaseReqVM(string id)
        {
            // A null or empty id behaves like the parameterless constructor and computes a new
            // number.
            _ = InitialData(id);
        }

        private async Task InitializeNewAsync()
        {
            // Suppliers are loaded before the number so SupplierList is filled by the time the
            // form binds.
            await EnsureSuppliersLoadedAsync();
            await LoadPurReqId();
        }

        private async Task InitialData(string id)
        {
            await EnsureSuppliersLoadedAsync();
            if (!string.IsNullOrEmpty(id))
            {
                IsEdit = true;
                await LoadRequisition(id);
            }
            else
            {
                await LoadPurReqId();
            }
        }

        private async Task EnsureSuppliersLoadedAsync()
        {
            // Reloads only when the cached list is missing or empty; a non-empty cache is reused
            // as it is.
            if (SupplierModel._SupplierList?.Supplier == null ||
                !SupplierModel._SupplierList.Supplier.Any())
            {
                await SupplierModel._SupplierList.LoadSupplier();
            }
            // Raised every time so bindings re-read the filtered supplier list.
            OnPropertyChanged(nameof(SupplierList));
        }

        [JsonIgnore] public Action? CloseFn { get; set; }
        /// <summary>
        /// One past the highest SlNo rather than Count + 1, so rows left after a delete never share
        /// a number; for example, rows 1, 2, 5 give 6.
        /// </summary>
        [JsonIgnore] public int NextId => Data.Count > 0 ? Data.Max(x => x.SlNo) + 1 : 1;
        [JsonIgnore]
        public double TotalQty => Data.Count > 0
            ? Math.Round(Data.Sum(x => x.Qty), 3, MidpointRounding.AwayFromZero) : 0;
        [JsonIgnore] public int TotalItems => Data.Count;
        [JsonIgnore]
        public IEnumerable<Supplier_model> SupplierList
            => (SupplierModel._SupplierList?.Supplier ?? Enumerable.Empty<Supplier_model>()).Where(x => x.IsActive);

        /// <summary>
        /// Each read of these properties builds a new command instance.
        /// </summary>
        [JsonIgnore] public IAsyncCommand AddBtn => new RelayCommandAsync(async _ => await AddClick());
        [JsonIgnore] public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => await SaveReq(false));
        [JsonIgnore] public IAsyncCommand SavePrintBtn => new RelayCommandAsync(async _ => await SaveReq(true));
        [JsonIgnore] public IAsyncCommand CancelBtn => new RelayCommandAsync(async _ => await CancelClick());
        [JsonIgnore] public ICommand PurreqEdit => new RelayCommand<InvetoryItem>(EditClick);
        [JsonIgnore] public ICommand PurReqDelete => new RelayCommand<InvetoryItem>(DeleteClick);
        /// <summary>
        /// Runs when the supplier selection changes and re-reads CurrentItem.SupplierId to fill in
        /// the name and the sticky fields.
        /// </summary>
        [JsonIgnore] public ICommand TempSupplierChangedCommand => new RelayCommand(_ => SyncCurrentItemSupplierFromId());
        [JsonIgnore] public IAsyncCommand AddSupBtn => new RelayCommandAsync(AddSupplierClick);

        private async Task AddSupplierClick(object obj)
        {
            // Id taken before the add-supplier dialog; if it is the same afterwards, nothing is
            // applied to the current row.
            var beforeId = InvetoryModel._supplierModel?.SupplierId;
            PelbeVanMainHelper2.GetService().addsuppiler();
            // The cache is refreshed before SupplierList is re-raised, so a newly added supplier
            // can appear in the list.
            await SupplierModel._SupplierList.LastUpdated();
            await SupplierModel._SupplierList.LoadSupplier();
            OnPropertyChanged(nameof(SupplierList));

            var added = InvetoryModel._supplierModel;
            if (added == null || string.IsNullOrEmpty(added.SupplierId)) return;
            // An identical id (ignoring case) means no new supplier was added, so the current row
            // keeps its supplier.
            if (string.Equals(beforeId, added.SupplierId, StringComparison.OrdinalIgnoreCase)) return;

            ApplySupplierToCurrentItem(added.SupplierId, added.Supplier ?? string.Empty);
        }

        private void SyncCurrentItemSupplierFromId()
        {
            if (CurrentItem == null) return;
            var sid = CurrentItem.SupplierId ?? string.Empty;
            // Clearing the selection also clears the sticky supplier, so later new rows start
            // without one.
            if (string.IsNullOrEmpty(sid))
            {
                SetItemSupplierQuiet(CurrentItem, string.Empty, string.Empty);
                _stickySupplierId = _stickySupplierName = string.Empty;
                return;
            }

            // The name comes from the active list first and then from the item's own name, so an
            // inactive or unknown id keeps whatever name the item already had.
            var name = SupplierList.FirstOrDefault(s => s.SupplierId == sid)?.Supplier
                       ?? CurrentItem.Supplier ?? string.Empty;
            SetItemSupplierQuiet(CurrentItem, sid, name);
            _stickySupplierId = sid;
            _stickySupplierName = name;
        }

        private void ApplySupplierToCurrentItem(string supplierId, string supplierName)
        {
            if (CurrentItem == null) return;
            SetItemSupplierQuiet(CurrentItem, supplierId ?? string.Empty, supplierName ?? string.Empty);
            // Sticky values are read back from the item, so null arguments end up as empty
            // strings.
            _stickySupplierId = CurrentItem.SupplierId;
            _stickySupplierName = CurrentItem.Supplier;
        }

        private void RestoreStickySupplierOnCurrentItem()
        {
            // Does nothing when there is no sticky supplier, which leaves the new row blank.
            if (CurrentItem == null || string.IsNullOrEmpty(_stickySupplierId)) return;
            SetItemSupplierQuiet(CurrentItem, _stickySupplierId, _stickySupplierName);
        }

        private static void SetItemSupplierQuiet(InvetoryItem item, string supplierId, string supplierName)
        {
            if (item == null) return;
            // The previous SearchItems value is saved, forced to false during the three writes,
            // and put back afterwards.
            var wasSearching = item.SearchItems;
            item.SearchItems = false;
            item.SupplierId = supplierId ?? string.Empty;
            item.Supplier = supplierName ?? string.Empty;
            // Keeps moredetails.suppId in step with SupplierId, since moredetails is what
            // SavePurRequisition serializes.
            item.moredetails.suppId = item.SupplierId;
            item.SearchItems = wasSearching;
        }

        private static void ResolveItemSupplierFromMoreDetails(InvetoryItem item, string? fallbackName = null)
        {
            if (item == null) return;
            // moredetails.suppId takes priority over SupplierId; a null moredetails falls back to
            // the item's own id.
            var sid = item.moredetails?.suppId ?? item.SupplierId ?? string.Empty;

            if (string.IsNullOrEmpty(sid))
            {
                // Without an id, only a given fallback name is applied; with no fallback the item
                // is left untouched.
                if (!string.IsNullOrEmpty(fallbackName)) SetItemSupplierQuiet(item, string.Empty, fallbackName);
                return;
            }

            // Searches the whole cache, inactive suppliers included, unlike SupplierList; the name
            // falls back to fallbackName and then to the item's current name.
            var name = SupplierModel._SupplierList?.Supplier?
                .FirstOrDefault(s => s.SupplierId == sid)?.Supplier
                ?? fallbackName ?? item.Supplier ?? string.Empty;

            SetItemSupplierQuiet(item, sid, name);
        }

        private async Task LoadPurReqId()
        {
            if (string.IsNullOrEmpty(PurchaseReqNo) || PurchaseReqNo == "...")
            {
                // Takes the digits after the first three characters of every stored number and
                // adds one; for example, REQ0042 gives 43, and an empty table gives 1.
                var nextId = await PelbeVanDb.MySQLStringAsync("SELECT COALESCE(MAX(CAST(SUBSTRING(PurchaseReqNo, 4) AS UNSIGNED)), 0) + 1 FROM purchaserequesition", "", false);
                if (int.TryParse(nextId, out var parsed))
                {
                    // Padded to four digits, so 43 becomes REQ0043; values above 9999 simply get
                    // more digits.
                    PurchaseReqNo = $"REQ{parsed:D4}";
                }
                else
                {
                    // Used when the query result does not parse as an int.
                    PurchaseReqNo = "REQ0001";
                }
            }
        }

        private async Task AddClick()
        {
            // Only zero is rejected; a negative Qty passes this check.
            if (CurrentItem.Qty == 0)
            {
                MessageBox2.GetService().ShowN("Please Enter Qty", "", 2);
                return;
            }
            // Both an item uid and an item name are required.
            if (string.IsNullOrEmpty(CurrentItem.Itemuid) || string.IsNullOrEmpty(CurrentItem.NewItemname))
            {
                MessageBox2.GetService().ShowN("Please enter item", "", 2);
                return;
            }

            // Refreshes the supplier name and the sticky values from the selected id before the
            // row is copied.
            SyncCurrentItemSupplierFromId();

            // The unit falls back to MainUoMString, then to the item's Quantityin, then to an
            // empty string.
            if (string.IsNullOrWhiteSpace(CurrentItem.moredetails.UomString))
            {
                CurrentItem.moredetails.UomString = string.IsNullOrWhiteSpace(CurrentItem.MainUoMString)
                    ? (CurrentItem._item?.Quantityin ?? CurrentItem.Quantityin ?? "")
                    : CurrentItem.MainUoMString;
            }

            if (!IsRowEditing)
            {
                CurrentItem.SlNo = NextId;
                Data.Add(CurrentItem.ShallowCopy());
            }
            else
            {
                // If the edited row has since left Data, IndexOf returns -1 and the edit is
                // appended as a new row instead.
                var idx = _editingItem == null ? -1 : Data.IndexOf(_editingItem);
                if (idx >= 0)
                {
                    // A replaced row keeps its original serial number.
                    CurrentItem.SlNo = _editingItem!.SlNo;
                    Data[idx] = CurrentItem.ShallowCopy();
                }
                else
                {
                    CurrentItem.SlNo = NextId;
                    Data.Add(CurrentItem.ShallowCopy());
                }
            }

            // The input row is replaced with a new instance, and the sticky supplier is then put
            // back on it.
            CurrentItem = new InvetoryItem();
            _editingItem = null;
            IsRowEditing = false;

            RestoreStickySupplierOnCurrentItem();
            OnDataChanged();
            // There are no other awaits; this only keeps the async command signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Adds a fully-formed item to the current requisition without
        /// touching <see cref="CurrentItem"/>.
        /// </summary>
        public void AddItem(InvetoryItem item)
        {
            if (item == null) return;
            // The supplier is resolved on the caller's item itself before it is copied; SlNo is
            // kept as given, not taken from NextId.
            ResolveItemSupplierFromMoreDetails(item);
            Data.Add(item.ShallowCopy());
            OnDataChanged();
        }

        private void EditClick(InvetoryItem obj)
        {
            if (obj == null) return;
            _editingItem = obj;
            IsRowEditing = true;
            // Fields are edited on a ShallowCopy; Add later writes it back at the original row's
            // index.
            CurrentItem = obj.ShallowCopy();

            ResolveItemSupplierFromMoreDetails(CurrentItem);
            // The edited row's supplier becomes sticky for the new rows that follow.
            _stickySupplierId = CurrentItem.SupplierId ?? string.Empty;
            _stickySupplierName = CurrentItem.Supplier ?? string.Empty;
        }

        private void DeleteClick(InvetoryItem obj)
        {
            if (obj == null) return;
            // Deleting the row under edit also drops the edit and resets the input row.
            if (ReferenceEquals(obj, _editingItem))
            {
                _editingItem = null;
                CurrentItem = new InvetoryItem();
                IsRowEditing = false;
                RestoreStickySupplierOnCurrentItem();
            }
            Data.Remove(obj);
            OnDataChanged();
        }

        private async Task CancelClick()
        {
            // Only the input row is reset; Data and the sticky supplier stay as they are.
            CurrentItem = new InvetoryItem();
            _editingItem = null;
            IsRowEditing = false;
            RestoreStickySupplierOnCurrentItem();
            await Task.CompletedTask;
        }

        public async Task SaveReq(bool print)
        {
            try
            {
                // With an empty grid, the method warns and returns before any saving, so the form
                // stays open.
                if (!Data.Any())
                {
                    MessageBox2.GetService().ShowI("Please enter requisition", "", 2);
                    return;
                }

                IsSaving = true;
                await SavePurRequisition(print);
                // Reached only after a successful save; on any exception a message is shown and
                // the window stays open.
                CloseFn?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
            finally
            {
                // Reset on every exit, including errors and the early return.
                IsSaving = false;
            }
        }

        /// <summary>
        /// Replaces all rows of the current PurchaseReqNo in
        /// <c>purchaserequesition</c> with the current Data rows
        /// (DELETE then INSERT).
        /// </summary>
        private async Task SavePurRequisition(bool print)
        {
            // Staff id of the logged-in user, stored in each row's moredetails as BillerId.
            var uid = await PelbeVanDb.MySQLStringAsync($"SELECT staff_id FROM login where id = '{PelbeVanDb.MEs($"{PelbevanPref._runtime.LoginData.userId}")}'", "", false);
            var invoiceNo = PurchaseReqNo;

            // Deleting before inserting means that saving an existing number replaces its rows
            // instead of adding duplicates; both statements are sent in one batch.
            string sql = $"DELETE FROM purchaserequesition WHERE `PurchaseReqNo` = '{PelbeVanDb.MEs(invoiceNo)}'; " +
                         $" INSERT INTO `purchaserequesition` (`Date`, `PurchaseReqNo`, `uid`, `Itemname`, `Qty`, `moredetails`) Values ";

            var values = new List<string>();
            foreach (var item in Data)
            {
                // Changes the Data items in place before they are serialized.
                item.moredetails.BillerId = uid;

                // Reconciles the two supplier ids: a non-empty SupplierId overwrites
                // moredetails.suppId, and moredetails only fills SupplierId when SupplierId is
                // empty.
                if (!string.IsNullOrEmpty(item.SupplierId))
                    item.moredetails.suppId = item.SupplierId;
                else if (!string.IsNullOrEmpty(item.moredetails.suppId) && string.IsNullOrEmpty(item.SupplierId))
                    item.SupplierId = item.moredetails.suppId;

                if (string.IsNullOrWhiteSpace(item.moredetails.UomString))
                {
                    item.moredetails.UomString = string.IsNullOrWhiteSpace(item.MainUoMString)
                        ? (item._item?.Quantityin ?? item.Quantityin ?? "")
                        : item.MainUoMString;
                }

                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);
                // Uses the item's uid when present and falls back to Itemuid.
                string savedUid = !string.IsNullOrWhiteSpace(item.uid) ? item.uid : item.Itemuid;
                // The date is written as yyyy-MM-dd without the time; Qty uses the invariant
                // culture, so 2.5 is never written as 2,5.
                string v = $"('{this.Date:yyyy-MM-dd}', '{PelbeVanDb.MEs(invoiceNo)}', " +
                           $"'{PelbeVanDb.MEs(savedUid)}', " +
                           $"'{PelbeVanDb.MEs(item.NewItemname)}', " +
                           $"'{item.Qty.ToString(CultureInfo.InvariantCulture)}', " +
                           $"'{PelbeVanDb.MEs(jsonString)}')";
                values.Add(v);
            }

            // SaveReq has already rejected an empty Data, so the VALUES list is never empty here.
            sql += string.Join(", ", values) + "; ";

            await PelbeVanDb.MySQLWorkAsync(sql, "", "");

            // The logged total is the sum of each row's TotalPricewithTax.
            var total = Data.Sum(x => x.TotalPricewithTax);
            await PelbeVanItemHelper.InsertUserLogs(
                invoiceNo,
                total,
                "Purchase Requisition",
                "purchaserequesition",
                "Active",
                IsEdit, "", "", "", ""
            );

            if (print)
            {
                // Runs after the write and passes the requisition number together with the first
                // configured bill printer.
                await PrintBulid.PrintPurchaseReqBill("PurchaseReq", SettingsModel._PelbevanSet.BillPrinter1, invoiceNo);
            }

            // Resets the form and computes the next number; SaveReq then calls CloseFn.
            await ClearAll(true);
        }

        /// <summary>
        /// Loads the rows of one purchaserequesition into Data, restoring each
        /// row's supplier and unit from its more_details.
        /// </summary>
        public async Task LoadRequisition(string id)
        {
            try
            {
                // ClearAll(false) resets state without computing a new number, since the loaded
                // number will replace it.
                await ClearAll(false);
                IsEdit = true;
                var qry = $"SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '{PelbeVanDb.MEs(id)}'";

                // Rows are streamed one at a time; a missing or unparsable moredetails becomes an
                // empty more_details.
                await foreach (var val in PelbeVanDb.MySQLStreamAsync<Purchaserequesition>(qry, r => new Purchaserequesition
                {
                    Date = r.GetDateTime("Date"),
                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                    Uid = r.GetString("uid"),
                    Itemname = r.GetString("Itemname"),
                    Qty = r.GetDouble("Qty"),
                    Moredetails = ZendeRixHelper.TryDeserialize<more_details>(
                                      r.IsDBNull(r.GetOrdinal("moredetails")) ? null : r.GetString("moredetails"))
                                  ?? new more_details(),
                    Supplier = PelbeVanDb.SafeStr(r, "Supplier"),
                    SupplierId = PelbeVanDb.SafeStr(r, "SupplierId")
                }, "", null))
                {
                    // Each row overwrites Date and PurchaseReqNo, so the last streamed row's date
                    // is the one kept.
                    Date = DateTime.Parse(val.Date?.ToString() ?? "0001-01-01");
                    PurchaseReqNo = val.PurchaseReqNo?.ToString() ?? string.Empty;

                    // Data was just cleared, so NextId numbers the rows 1, 2, 3 in stream order.
                    InvetoryItem invItem = new InvetoryItem()
                    {
                        Itemuid = val.Uid?.ToString() ?? string.Empty,
                        NewItemname = val.Itemname?.ToString() ?? string.Empty,
                        Qty = ZendeRixHelper.ToDouble(val.Qty?.ToString() ?? "0"),
                        SlNo = NextId,
                        moredetails = val.Moredetails ?? new more_details()
                    };

                    // The saved unit becomes the row's displayed main unit.
                    if (!string.IsNullOrWhiteSpace(invItem.moredetails.UomString))
                        invItem.MainUoMString = invItem.moredetails.UomString;

                    // The SupplierId column only fills suppId when moredetails has none.
                    if (string.IsNullOrEmpty(invItem.moredetails.suppId) &&
                        !string.IsNullOrEmpty(val.SupplierId))
                        invItem.moredetails.suppId = val.SupplierId;

                    // The Supplier column serves as the fallback name when the id is not in the
                    // cache.
                    ResolveItemSupplierFromMoreDetails(invItem, val.Supplier);
                    Data.Add(invItem);
                }

                // The first row that has a supplier sets the sticky supplier and the blank input
                // row.
                var firstSup = Data.FirstOrDefault(x => !string.IsNullOrEmpty(x.SupplierId));
                if (firstSup != null)
                {
                    _stickySupplierId = firstSup.SupplierId;
                    _stickySupplierName = firstSup.Supplier ?? string.Empty;
                    RestoreStickySupplierOnCurrentItem();
                }

                OnDataChanged();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        private void OnDataChanged()
        {
            // NextId, TotalQty and TotalItems are computed, so their bindings need these explicit
            // notifications.
            OnPropertyChanged(nameof(Data));
            OnPropertyChanged(nameof(NextId));
            OnPropertyChanged(nameof(TotalQty));
            OnPropertyChanged(nameof(TotalItems));
        }

        /// <summary>
        /// loadNewId false is used before loading a requisition, which leaves the number blank.
        /// </summary>
        public async Task ClearAll(bool loadNewId = true)
        {
            Data.Clear();
            CurrentItem = new InvetoryItem();
            _editingItem = null;
            _stickySupplierId = _stickySupplierName = string.Empty;

            // A blank number lets LoadPurReqId compute a new one.
            PurchaseReqNo = "";
            Date = DateTime.Now;
            IsEdit = false;

            if (loadNewId)
                await LoadPurReqId();

            OnDataChanged();
        }
    }
}
