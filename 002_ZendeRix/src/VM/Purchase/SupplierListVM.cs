/*
 * Keeps a searchable, sortable supplier list and runs the list-screen actions on it. Every path
 * that can change the data, whether a search, sort, add, edit, enable or disable, ends in
 * SearchSupplier, which reloads suppliers through the base class, filters them by the normalized
 * search key and publishes the sorted result as vmSupplierList. Disable and enable write the
 * status straight to the supplier table, log the action and refresh the last-updated markers
 * before reloading. View, credit report, add and edit hand off to the navigation helper.
 */
using Microsoft.VisualBasic;
using Org.BouncyCastle.Utilities;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.SupplierModel;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace ZendeRix.VM.Purchase
{
    public class SupplierListVM : SupplierList_model
    {
        /// <summary>
        /// Starts the first load and search; the constructor does not await it, so it returns
        /// before the list is filled.
        /// </summary>
        public SupplierListVM()
        {
            initalize();
        }

        bool _sortByIdAsc;
        string _searchKey = "";
        /// <summary>
        /// Exists so the constructor can start the asynchronous first search.
        /// </summary>
        private async Task initalize()
        {
            await SearchSupplier();
        }

        #region Button
        /// <summary>
        /// Each read of these command properties builds a new command object around the matching
        /// handler.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand AddBtn => new RelayCommandAsync(async _ =>
                    {
                        await AddClick();
                    }, null);
        [JsonIgnore]
        public ICommand CreditBtn => new RelayCommand(_ =>
        {
            PelbeVanMainHelper2.GetService().Navigate(Constants.MenuUri.SupplierCreditReport);
        }, null);
        [JsonIgnore]
        public IAsyncCommand SearhBtn => new RelayCommandAsync(async _ =>
        {
            await SearchSupplier();
        }, null);
        [JsonIgnore]
        public ICommand ViewBtn => new RelayCommand<Supplier_model>(ViewClick);
        [JsonIgnore]
        public ICommand EditBtn => new RelayCommand<Supplier_model>(EditClick);
        [JsonIgnore]
        public ICommand DisableBtn => new RelayCommand<Supplier_model>(DisableClick);
        [JsonIgnore]
        public ICommand EnableBtn => new RelayCommand<Supplier_model>(EnableClick);

        /// <summary>
        /// Stops, in order, on a null row, a missing privilege, the default supplier (id "-5") or a
        /// row with CanEdit false, and then on a declined confirmation.
        /// </summary>
        private async void DisableClick(Supplier_model obj)
        {
            if (obj == null) { return; }
            if (!ZendeRixHelper.HasDisableEnablePrivilege())
            {
                MessageBox2.GetService().Alert("You do not have privilege to disable/enable supplier.", "", Constants.MessageType.Notification);
                return;
            }
            if (obj.SupplierId == "-5" || !obj.CanEdit)
            { MessageBox2.GetService().ShowMD("Cannot disable default supplier", "Operation Blocked", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.None); return; }
            if (await MessageBox2.GetService().ShowMD("Are you sure want disable this?", "Confirm Disable", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == MessageBoxResult.Yes)
            {
                try
                {
                    // The id is escaped before it is placed in the quoted SQL literal.
                    string ID = obj.SupplierId;
                    string query = $"update `supplier` set `status`='Disabled' where `SupplierId`='" + EscapeSql(ID) + "';";
                    // Logging and both last-updated refreshes run only when the update reports
                    // success, so a failed update leaves the list as it was.
                    if (await PelbeVanDb.MySQLWorkAsync(query, "Disabled", ""))
                    {
                        await PelbeVanItemHelper.InsertUserLogs(ID, obj.Opening, "Supplier", "supplier", "Disable");
                        await _SupplierList.LastUpdated();
                        await LastUpdated();
                        await SearchSupplier();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message);
                }
            }
        }

        /// <summary>
        /// Works like DisableClick but does not check for the default supplier or CanEdit, so any
        /// row can be re-enabled by a user who holds the privilege.
        /// </summary>
        private async void EnableClick(Supplier_model obj)
        {
            if (obj == null) { return; }
            if (!ZendeRixHelper.HasDisableEnablePrivilege())
            {
                MessageBox2.GetService().Alert("You do not have privilege to disable/enable supplier.", "", Constants.MessageType.Notification);
                return;
            }
            if (await MessageBox2.GetService().ShowMD("Are you sure want enable this?", "Confirm Enable", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == MessageBoxResult.Yes)
            {
                try
                {
                    string ID = obj.SupplierId;
                    string query = $"update `supplier` set `status`='Active' where `SupplierId`='" + EscapeSql(ID) + "';";
                    if (await PelbeVanDb.MySQLWorkAsync(query, "Enabled", ""))
                    {
                        await PelbeVanItemHelper.InsertUserLogs(ID, obj.Opening, "Supplier", "supplier", "Enable");
                        await _SupplierList.LastUpdated();
                        await LastUpdated();
                        await SearchSupplier();
                    }

                }
                catch (Exception ex)
                {
                    MessageBox2.GetService().Debug(ex.Message);
                }
            }
        }

        /// <summary>
        /// A null row throws inside the try, and the message is shown through Debug. The list
        /// reloads once the edit helper returns.
        /// </summary>
        private async void EditClick(Supplier_model obj)
        {
            try
            {
                string ID = obj.SupplierId;
                PelbeVanMainHelper2.GetService().addsuppiler(ID);
                await LastUpdated();
                await SearchSupplier();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }
        }
        private void ViewClick(Supplier_model obj)
        {
            try
            {
                string id = obj.SupplierId;
                PelbeVanMainHelper2.GetService().LedgerLoadSup(id, obj.OpeningDate);
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message);
            }
        }
        /// <summary>
        /// Opens the add-supplier flow with no id, then refreshes the marker and the list.
        /// </summary>
        private async Task AddClick()
        {
            PelbeVanMainHelper2.GetService().addsuppiler();
            await LastUpdated();
            await SearchSupplier();
        }
        #endregion

        /// <summary>
        /// The filter runs only after LoadSupplier, so it always works on freshly loaded data. A
        /// supplier matches when its name, id, mobile or GST contains the key, after spaces are
        /// stripped and the text is lowercased. A blank key keeps every row.
        /// </summary>
        public async Task SearchSupplier()
        {
            isListLoading = false;
            await LoadSupplier();
            var filtered = string.IsNullOrWhiteSpace(searchKey)
                ? Supplier
                : Supplier.Where(supplier =>
                    NormalizeSearchText(supplier.Supplier).Contains(NormalizedSearchKey) ||
                    NormalizeSearchText(supplier.SupplierId).Contains(NormalizedSearchKey) ||
                    NormalizeSearchText(supplier.SupplierMob).Contains(NormalizedSearchKey) ||
                    NormalizeSearchText(supplier.GST).Contains(NormalizedSearchKey));

            vmSupplierList = ApplySort(filtered).ToList();
            OnPropertyChanged("vmSupplierList");
        }

        /// <summary>
        /// Each real change reruns the search, and the equality check skips reloads when the same
        /// text is set again.
        /// </summary>
        public string searchKey
        {
            get => _searchKey;
            set
            {
                if (_searchKey == value) { return; }
                _searchKey = value;
                OnPropertyChanged(nameof(searchKey));
                SearchSupplier();
            }
        }

        /// <summary>
        /// True sorts by numeric id and breaks ties by name. False sorts by name only.
        /// </summary>
        public bool SortByIdAsc
        {
            get => _sortByIdAsc;
            set
            {
                if (_sortByIdAsc == value) { return; }
                _sortByIdAsc = value;
                OnPropertyChanged(nameof(SortByIdAsc));
                SearchSupplier();
            }
        }

        private string NormalizedSearchKey => NormalizeSearchText(searchKey);

        /// <summary>
        /// A null value becomes an empty string. For example, "Ab 12" becomes "ab12", so the key
        /// "B1" matches it.
        /// </summary>
        private static string NormalizeSearchText(string? value)
        {
            return (value ?? string.Empty).Replace(" ", "").ToLower();
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value stays inside a quoted MySQL literal.
        /// For example, O'Neil becomes O''Neil.
        /// </summary>
        private static string EscapeSql(string? value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Ids that are not numeric map to int.MaxValue, so they sort after all numeric ids. For
        /// example, "-5" sorts as -5 and comes first.
        /// </summary>
        private static int ParseSupplierId(string? supplierId)
        {
            return int.TryParse(supplierId, out var id) ? id : int.MaxValue;
        }

        private IEnumerable<Supplier_model> ApplySort(IEnumerable<Supplier_model> source)
        {
            if (!SortByIdAsc)
            {
                return source.OrderBy(x => x.Supplier);
            }

            return source
                .OrderBy(x => ParseSupplierId(x.SupplierId))
                .ThenBy(x => x.Supplier);
        }
    }
}
