/*
 * Shows the supplier list with live search and sorting, and routes the row and toolbar buttons to
 * the add, edit, ledger, credit report and disable actions. Every path ends in SearchSupplier,
 * which reloads the suppliers, filters them by the search key, sorts them and publishes the result
 * as vmSupplierList. Changing searchKey or SortByIdAsc starts that same search again. Disabling a
 * supplier first asks for confirmation, then updates the status in MySQL, writes a user log entry
 * and refreshes the list.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SupplierModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Purchase
{
    public class SupplierListVM : SupplierList_model
    {
        /// <summary>
        /// Chooses the ordering that ApplySort uses: false sorts by supplier name, true sorts by
        /// numeric ID and then by name.
        /// </summary>
        private bool _sortByIdAsc;
        /// <summary>
        /// Starts empty, so the first search shows every supplier without filtering.
        /// </summary>
        private string _searchKey = "";	
        public SupplierListVM()
        {
            // Starts the first load and search. The task is not awaited, so the list fills in
            // after the constructor returns.
            initalize();
        }

        private async Task initalize()
        {
            await SearchSupplier();
        }
        #region Button

        /// <summary>
        /// Each command getter builds a new command object every time it is read. JsonIgnore keeps
        /// these properties out of System.Text.Json output.
        /// </summary>
        [JsonIgnore]
		public IAsyncCommand AddBtn
        {
            get
            {
                return new RelayCommandAsync(async delegate (object obj)
                {
                    await AddClick();
                });
            }
        }

		[JsonIgnore]
		public ICommand CreditBtn
		{
			get
			{
				return new RelayCommand(delegate (object obj)
				{
                    PelbeVanMainHelper2.GetService().Navigate(MenuUri.SupplierCreditReport);
				});
			}
		}

        [JsonIgnore]
        public IAsyncCommand SearhBtn
        {
            get
            {
                return new RelayCommandAsync(async delegate (object obj)
                {
                    await SearchSupplier();
                });
            }
        }
        [JsonIgnore]
        public ICommand ViewBtn
        {
            get
            {
                return new RelayCommand<Supplier_model>(ViewClick);
            }
        }

        [JsonIgnore]
        public ICommand EditBtn
        {
            get
            {
                return new RelayCommand<Supplier_model>(EditClick);
            }
        }
        [JsonIgnore]
        public ICommand DisableBtn
        {
            get
            {
                return new RelayCommand<Supplier_model>(DisableClick);
            }
        }
        #endregion
        #region Action

        private async void DisableClick(Supplier_model obj)
        {
            // Nothing is changed unless the user answers Yes.
            if (await MessageBox2.GetService().ShowMD("Are you sure want disable this?", "Confirm Disable", MessageBoxButton.YesNo, MessageBoxImage.None, clickevent: false, "", "", "") == MessageBoxResult.Yes)
            {
                try
                {
                    var _id = obj.SupplierId;
                    var st = await PelbeVanDb.MySQLWorkAsync("update `supplier` set `status`='Disabled' where `SupplierId`='" + EscapeSql(_id) + "';", "Disabled");
                    // The log entry, LastUpdated and the list refresh run only when the update
                    // call reports success, and they run in that order.
                    if (st)
                    {
                        await PelbeVanItemHelper.InsertUserLogs(_id, obj.Opening, "Supplier", "supplier", "Disable", false);
                        await _SupplierList.LastUpdated();
                        await SearchSupplier();
                    }
                }
                catch (Exception e)
                {
                    MessageBox2.GetService().Debug(e.Message);
                }
            }
        }

        /// <summary>
        /// Opens the supplier editor for this ID and then reloads the list.
        /// </summary>
        private async void EditClick(Supplier_model obj)
        {
            try
            {
                PelbeVanMainHelper2.GetService().addsuppiler(obj.SupplierId);

                await SearchSupplier();
            }
            catch (Exception e)
            {
                MessageBox2.GetService().Debug(e.Message);
            }
        }

        private void ViewClick(Supplier_model obj)
        {
            try
            {
                // Opens the ledger for this supplier and passes its opening date along with the
                // ID.
                PelbeVanMainHelper2.GetService().LedgerLoadSup(obj.SupplierId, obj.OpeningDate);
            }
            catch (Exception e)
            {
                MessageBox2.GetService().Debug(e.Message);
            }
        }

        private async Task AddClick()
        {
            // Unlike EditClick, this call passes no ID. The list is reloaded afterwards.
            PelbeVanMainHelper2.GetService().addsuppiler();
            await SearchSupplier();
        }
        #endregion

        /// <summary>
        /// A blank or whitespace-only key skips filtering. Otherwise a supplier is kept when its
        /// name, ID, mobile or GST contains the normalized key.
        /// </summary>
        public async Task SearchSupplier()
        {
            isListLoading = false;
            await LoadSupplier();
            // Both sides are normalized before comparing. For example, the key "Ab 12" becomes
            // "ab12" and matches the name "Rab 12 Traders", which normalizes to "rab12traders".
            IEnumerable<Supplier_model> filtered = string.IsNullOrWhiteSpace(searchKey)
                ? Supplier
                : Supplier.Where(supplier =>
                    NormalizeSearchText(supplier.Supplier).Contains(NormalizedSearchKey) ||
                    NormalizeSearchText(supplier.SupplierId).Contains(NormalizedSearchKey) ||
                    NormalizeSearchText(supplier.SupplierMob).Contains(NormalizedSearchKey) ||
                    NormalizeSearchText(supplier.GST).Contains(NormalizedSearchKey));

            vmSupplierList = ApplySort(filtered).ToList();
            // Raised explicitly so that bindings pick up the newly assigned list.
            OnPropertyChanged(nameof(vmSupplierList));
        }

        public string searchKey
        {
            get
            {
                return _searchKey;
            }
            set
            {
                // Only a real change restarts the search, so assigning the same text again does
                // nothing.
                if (!(_searchKey == value))
                {
                    _searchKey = value;
                    OnPropertyChanged("searchKey");
                    // Each change starts a new reload and filter. The task is not awaited, so the
                    // setter returns before the list updates.
                    SearchSupplier();
                }
            }
        }

        public bool SortByIdAsc
        {
            get
            {
                return _sortByIdAsc;
            }
            set
            {
                if (!(_sortByIdAsc == value))
                {
                    _sortByIdAsc = value;
                    OnPropertyChanged(nameof(SortByIdAsc));
                    SearchSupplier();
                }
            }
        }

        private string NormalizedSearchKey => NormalizeSearchText(searchKey);

        private static string NormalizeSearchText(string value)
        {
            // Strips only space characters and lowercases the rest, so " Ab C " becomes "abc". A
            // null value becomes an empty string, so a missing field never throws.
            return (value ?? string.Empty).Replace(" ", "").ToLower();
        }

        private static string EscapeSql(string value)
        {
            // Null is turned into an empty string before escaping, so the escaping call always
            // receives a string.
            return MySqlConnector.MySqlHelper.EscapeString(value ?? string.Empty);
        }

        private static int ParseSupplierId(string supplierId)
        {
            // IDs that are not plain integers map to int.MaxValue, so they sort after the numeric
            // ones. For example, "7" and "12" come first, then "S-3", and ties are broken by name.
            return int.TryParse(supplierId, out int id)
                ? id
                : int.MaxValue;
        }

        private IEnumerable<Supplier_model> ApplySort(IEnumerable<Supplier_model> source)
        {
            // The default ordering uses the supplier name alone.
            if (!SortByIdAsc)
            {
                return source.OrderBy(x => x.Supplier);
            }

            return source.OrderBy(x => ParseSupplierId(x.SupplierId))
                .ThenBy(x => x.Supplier);
        }
    }

}
