/*
 * View model for a purchase requisition screen. It holds a list of inventory lines, an entry row
 * bound to the form, and the requisition number and date. Items are entered through CurrentItem,
 * and a copy is stored in Data, so later typing does not change stored rows; while editing, the
 * original row is tracked by reference. Saving deletes any stored rows for the number and inserts
 * one row per item, writes a user log, optionally prints, then resets and fetches a fresh number.
 * Opening with an id loads stored rows instead and marks the screen as editing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.Sealed;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace ZendeRix.VM.Purchase
{
    public partial class PurchaseReqVM : ObservableObject
    {
        #region Fields

        [ObservableProperty]
        private ObservableCollection<InvetoryItem> _data = new();

        [ObservableProperty]
        private InvetoryItem _currentItem = new();

        [ObservableProperty]
        private string _purchaseReqNo = "";

        [ObservableProperty]
        private DateTime _date = DateTime.Now;

        [ObservableProperty]
        private bool _isEdit;

        [ObservableProperty]
        private bool _isSaving;

        [ObservableProperty]
        private bool _isRowEditing;

        /// <summary>
        /// The row in Data being edited, kept by reference so AddClick can find its index and
        /// DeleteClick can tell whether the deleted row is the one in the form.
        /// </summary>
        private InvetoryItem? _editingItem;

        #endregion

        #region Constructor

        public PurchaseReqVM()
        {
            // A constructor cannot await, so the number is filled in asynchronously after
            // construction.
            _ = LoadPurReqId();
        }

        public PurchaseReqVM(string id)
        {
            _ = InitialData(id);
        }

        /// <summary>
        /// A null or empty id means a new requisition, so it falls back to fetching the next
        /// number.
        /// </summary>
        private async Task InitialData(string id)
        {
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

        #endregion

        #region Properties

        [JsonIgnore]
        public Action? CloseFn { get; set; }

        [JsonIgnore]
        public int NextId =>
            Data.Count > 0 ? Data.Max(x => x.SlNo) + 1 : 1;

        /// <summary>
        /// Rounding to three decimals hides floating error in the sum; for example, 1.1 + 2.2 gives
        /// 3.3000000000000003, which becomes 3.3.
        /// </summary>
        [JsonIgnore]
        public double TotalQty =>
            Data.Count > 0
                ? Math.Round(Data.Sum(x => x.Qty), 3, MidpointRounding.AwayFromZero)
                : 0;

        [JsonIgnore]
        public int TotalItems => Data.Count;

        #endregion

        #region Commands

        /// <summary>
        /// Each read of these properties builds a new command object.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand AddBtn =>
            new RelayCommandAsync(async _ => await AddClick());

        [JsonIgnore]
        public IAsyncCommand SaveBtn =>
            new RelayCommandAsync(async _ => await SaveReq(false));

        [JsonIgnore]
        public IAsyncCommand SavePrintBtn =>
            new RelayCommandAsync(async _ => await SaveReq(true));

        [JsonIgnore]
        public IAsyncCommand CancelBtn =>
            new RelayCommandAsync(async _ => await CancelClick());

        [JsonIgnore]
        public ICommand PurreqEdit =>
            new RelayCommand<InvetoryItem>(EditClick);

        [JsonIgnore]
        public ICommand PurReqDelete =>
            new RelayCommand<InvetoryItem>(DeleteClick);

        #endregion

        #region Load ID

        private async Task LoadPurReqId()
        {
            // Fetches only when no number is set or the placeholder "..." is shown, so a number
            // that is already set is kept.
            if (string.IsNullOrEmpty(PurchaseReqNo) || PurchaseReqNo == "...")
            {
                // MySQL SUBSTRING from position 4 is 1-based, so it skips a three-character
                // prefix. The query takes the highest numeric part, or 0 for an empty table, and
                // adds one; a highest value of REQ0007 gives 8.
                string result = await PelbeVanDb.MySQLStringAsync(
                        $"SELECT COALESCE(MAX(CAST(SUBSTRING(PurchaseReqNo, 4) AS UNSIGNED)), 0) + 1 " +
                        $"FROM purchaserequesition", "", false);

                // D4 pads to at least four digits: 8 becomes REQ0008 and 12345 stays REQ12345. A
                // result that is not a number falls back to REQ0001.
                if (int.TryParse(result, out int nextId))
                    PurchaseReqNo = $"REQ{nextId:D4}";
                else
                    PurchaseReqNo = "REQ0001";
            }
        }

        #endregion

        #region Item Operations

        private async Task AddClick()
        {
            if (CurrentItem.Qty == 0)
            {
                MessageBox2.GetService().ShowN("Please Enter Qty", "", 2);
                return;
            }

            if (string.IsNullOrEmpty(CurrentItem.Itemuid) ||
                string.IsNullOrEmpty(CurrentItem.NewItemname))
            {
                MessageBox2.GetService().ShowN("Please enter item", "", 2);
                return;
            }

            // Fills in missing unit text, preferring MainUoMString, then the linked item's
            // Quantityin, then the entry's own Quantityin, and otherwise an empty string.
            if (string.IsNullOrWhiteSpace(CurrentItem.moredetails.UomString))
                CurrentItem.moredetails.UomString =
                    string.IsNullOrWhiteSpace(CurrentItem.MainUoMString)
                        ? CurrentItem._item?.Quantityin ?? CurrentItem.Quantityin ?? ""
                        : CurrentItem.MainUoMString;

            if (!IsRowEditing)
            {
                CurrentItem.SlNo = NextId;
                // A copy is stored so that resetting CurrentItem below, or further form edits, do
                // not alter the row in Data.
                Data.Add(CurrentItem.ShallowCopy());
            }
            else
            {
                // If the edited row is no longer in Data, IndexOf gives -1 and the entry is
                // appended as a new row instead.
                int index = _editingItem == null
                    ? -1
                    : Data.IndexOf(_editingItem);

                if (index >= 0)
                {
                    // The replaced row keeps its original serial number.
                    CurrentItem.SlNo = _editingItem!.SlNo;
                    Data[index] = CurrentItem.ShallowCopy();
                }
                else
                {
                    CurrentItem.SlNo = NextId;
                    Data.Add(CurrentItem.ShallowCopy());
                }
            }

            CurrentItem = new InvetoryItem();
            _editingItem = null;
            IsRowEditing = false;

            OnDataChanged();
        }

        /// <summary>
        /// Appends a copy as given, with no quantity or item checks and no new SlNo.
        /// </summary>
        public void AddItem(InvetoryItem item)
        {
            if (item == null) return;

            Data.Add(item.ShallowCopy());
            OnDataChanged();
        }

        private void EditClick(InvetoryItem? obj)
        {
            if (obj == null) return;

            _editingItem = obj;
            IsRowEditing = true;
            // The form works on a copy, so the original row stays unchanged until AddClick
            // replaces it, and CancelClick simply discards the edits.
            CurrentItem = obj.ShallowCopy();
        }

        private void DeleteClick(InvetoryItem? obj)
        {
            if (obj == null) return;

            // Deleting the row being edited also clears the form; otherwise AddClick would no
            // longer find that row and would append the entry.
            if (ReferenceEquals(obj, _editingItem))
            {
                _editingItem = null;
                CurrentItem = new InvetoryItem();
                IsRowEditing = false;
            }

            Data.Remove(obj);
            OnDataChanged();
        }

        private async Task CancelClick()
        {
            CurrentItem = new InvetoryItem();
            _editingItem = null;
            IsRowEditing = false;

            await Task.CompletedTask;
        }

        #endregion

        #region Save

        public async Task SaveReq(bool print)
        {
            try
            {
                // An empty list only shows a message; IsSaving is never set in that case.
                if (!Data.Any())
                {
                    MessageBox2.GetService().ShowI("Please enter requisition", "", 2);
                    return;
                }

                IsSaving = true;

                await SavePurRequisition(print);

                // Runs only when the save finished without throwing; on error the message is shown
                // and the screen stays open.
                CloseFn?.Invoke();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
            finally
            {
                IsSaving = false;
            }
        }

        private async Task SavePurRequisition(bool print)
        {
            // The logged-in user's staff id is stamped into every item's moredetails as BillerId.
            string staffId = await PelbeVanDb.MySQLStringAsync(
                $"SELECT staff_id FROM login where id = '{PelbeVanDb.MEs(Convert.ToString(PelbevanPref._runtime.LoginData.userId))}'", "", false);

            string invoiceNo = PurchaseReqNo;

            // Deleting first under the same number means saving an edited requisition replaces all
            // its earlier rows. The delete and inserts are sent together in one call.
            var sb = $"DELETE FROM purchaserequesition WHERE `PurchaseReqNo` = '{PelbeVanDb.MEs(invoiceNo)}'; " +
                     $" INSERT INTO `purchaserequesition` (`Date`, `PurchaseReqNo`, `uid`, `Itemname`, `Qty`, `moredetails`) Values ";

            var values = new List<string>();

            foreach (var item in Data)
            {
                // This and the unit fill-in below change the items held in Data itself.
                item.moredetails.BillerId = staffId;

                if (string.IsNullOrWhiteSpace(item.moredetails.UomString))
                    item.moredetails.UomString =
                       string.IsNullOrWhiteSpace(item.MainUoMString)
                           ? item._item?.Quantityin ?? item.Quantityin ?? ""
                           : item.MainUoMString;

                string jsonmore =
                    JsonConvert.SerializeObject(item.moredetails, ZendeRixHelper.JsonSettings);

                // Uses uid when present, otherwise Itemuid.
                string finalUid = !string.IsNullOrWhiteSpace(item.uid) ? item.uid : item.Itemuid;

                // The quantity uses the invariant culture, so 2.5 is written with a dot whatever
                // the system locale.
                var valueString =
                    $"('{Date:yyyy-MM-dd}', '{PelbeVanDb.MEs(invoiceNo)}', '{PelbeVanDb.MEs(finalUid)}', " +
                    $"'{PelbeVanDb.MEs(item.NewItemname)}', '{item.Qty.ToString(CultureInfo.InvariantCulture)}', '{PelbeVanDb.MEs(jsonmore)}')";

                values.Add(valueString);
            }

            sb += string.Join(", ", values) + "; ";

            await PelbeVanDb.MySQLWorkAsync(sb, "", "");

            // The logged amount is the sum of TotalPricewithTax over all items.
            var amt = Data.Sum(x => x.TotalPricewithTax);

            await PelbeVanItemHelper.InsertUserLogs(
                invoiceNo, amt, "Purchase Requisition",
                "purchaserequesition", "Active",
                IsEdit, "", "", "", "");


            if (print == true)
                await PrintBulid.PrintPurchaseReqBill(
                    "PurchaseReq",
                    SettingsModel._PelbevanSet.BillPrinter1,
                    invoiceNo);

            // Resets the screen and loads the next number, ready for a new requisition.
            await ClearAll();
        }

        #endregion

        #region Load Requisition

        public async Task LoadRequisition(string id)
        {
            try
            {
                // Passing false skips fetching a new number, because the loaded number replaces
                // it; if no rows match, PurchaseReqNo stays empty.
                await ClearAll(false);
                IsEdit = true;

                string query =
                    $"SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '{PelbeVanDb.MEs(id)}'";

                // Rows are streamed one at a time. A null moredetails column, or a null result
                // from TryDeserialize, becomes a new empty more_details.
                await foreach (var item in PelbeVanDb.MySQLStreamAsync(query, r => new Purchaserequesition
                {
                    Date = r.GetDateTime("Date"),
                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                    Uid = r.GetString("uid"),
                    Itemname = r.GetString("Itemname"),
                    Qty = r.GetDouble("Qty"),
                    Moredetails = ZendeRixHelper.TryDeserialize<more_details>
                    (r.IsDBNull(r.GetOrdinal("moredetails"))
                        ? null
                        : r.GetString("moredetails")) ?? new()
                }))
                {
                    // Date and number are assigned from every row, so the values from the last row
                    // read are the ones kept.
                    Date = DateTime.Parse(item.Date.ToString() ?? "0001-01-01");
                    PurchaseReqNo = item.PurchaseReqNo?.ToString() ?? string.Empty;

                    // NextId is read after each earlier Add, so loaded rows are numbered 1, 2, 3
                    // in read order.
                    var newItem = new InvetoryItem
                    {
                        Itemuid = item.Uid?.ToString() ?? string.Empty,
                        NewItemname = item.Itemname?.ToString() ?? string.Empty,
                        Qty = ZendeRixHelper.ToDouble(item.Qty.ToString() ?? "0"),
                        SlNo = NextId,
                        moredetails = item.Moredetails ?? new()
                    };

                    // Restores MainUoMString from the saved unit text so the entry shows its unit
                    // again.
                    if (!string.IsNullOrWhiteSpace(newItem.moredetails.UomString))
                        newItem.MainUoMString = newItem.moredetails.UomString;

                    Data.Add(newItem);
                }
                OnDataChanged();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Adding or removing items does not change the Data reference, so the computed totals and
        /// NextId need explicit notifications to refresh bindings.
        /// </summary>
        private void OnDataChanged()
        {
            OnPropertyChanged(nameof(Data));
            OnPropertyChanged(nameof(NextId));
            OnPropertyChanged(nameof(TotalQty));
            OnPropertyChanged(nameof(TotalItems));
        }

        /// <summary>
        /// Called with false when loading a stored requisition, and with the default true after a
        /// save.
        /// </summary>
        public async Task ClearAll(bool loadNewId = true)
        {
            Data.Clear();

            CurrentItem = new();
            _editingItem = null;

            PurchaseReqNo = "";
            Date = DateTime.Now;
            IsEdit = false;

            if (loadNewId)
                await LoadPurReqId();

            OnDataChanged();
        }

        #endregion
    }
}
