/*
 * Merges a duplicate supplier into an actual supplier. The user picks both from one combined list
 * of suppliers and invoice-enabled customers. Choosing an entry copies its ID, name and address
 * into observable fields, and MergeClick reads only those fields. Once the IDs are checked,
 * MergeClick records the merge target in the duplicate's stored details. In one batch it then
 * moves the duplicate's transactions, journal entries, expenses and inventory over to the actual
 * supplier and disables the duplicate. The form is reset afterwards.
 */
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SupplierModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.VM.Purchase
{
    public partial class SupplierMergeVM : ObservableObject
    {
        #region Variables
        /// <summary>
        /// Each [ObservableProperty] field gets a generated property that raises change
        /// notification, such as ActualSupId for _actualSupId. MergeClick and Displose use those
        /// generated properties.
        /// </summary>
        [ObservableProperty]
		private string _actualSearch = string.Empty;
		[ObservableProperty]
		private string _actualSupId = string.Empty;
		[ObservableProperty]
		private string _actualSupName = string.Empty;
		[ObservableProperty]
		private string _actualSupAddr = string.Empty;
        private Supplier_model _SelectedActualSupplier;
        [ObservableProperty]
		private string _duplicateSearch = string.Empty;
		[ObservableProperty]
		private string _duplicateSupId = string.Empty;
		[ObservableProperty]
		private string _duplicateSupName = string.Empty;
		[ObservableProperty]
		private string _duplicateSupAddr = string.Empty;
        private Supplier_model _SelectedDuplicateSupplier;
        #endregion
        public SupplierMergeVM()
        {
            // Starts loading the pick list. The task is not awaited, so SupplierList fills in
            // after construction.
            LoadSupplier();
        }

        public Supplier_model SelectedActualSupplier
        {
			// The getter never returns null, because a missing selection is replaced by an empty
			// model that is then stored.
			get => _SelectedActualSupplier ??= new Supplier_model();
            set
            {
                if (_SelectedActualSupplier != value)
                {
                    _SelectedActualSupplier = value;
                    OnPropertyChanged("SelectedActualSupplier");
                    // A null selection leaves the copied fields unchanged. A non-null selection
                    // makes them mirror the chosen entry, and the merge uses those copies.
                    if (value != null)
                    {
						ActualSupId = value.SupplierId;
						ActualSupName = value.Supplier;
						ActualSupAddr = value.ShopAddress;
					}
                }
            }
        }

        public Supplier_model SelectedDuplicateSupplier
        {
            get => _SelectedDuplicateSupplier ??= new Supplier_model();
            set
            {
                if (_SelectedDuplicateSupplier != value)
                {
                    _SelectedDuplicateSupplier = value;
                    OnPropertyChanged("SelectedDuplicateSupplier");
					if (value != null)
					{
						DuplicateSupId = value.SupplierId;
						DuplicateSupName = value.Supplier;
						DuplicateSupAddr = value.ShopAddress;
					}
				}
            }
        }

        public IList<Supplier_model> SupplierList { get; set; }
        public async Task LoadSupplier()
        {
            await _SupplierList.LoadSupplier();
            // The list starts with an "All" entry whose ID is empty, so choosing it fails the ID
            // checks in MergeClick. Customers whose allowInvd flag is set are appended as
            // supplier-shaped entries so they can be picked too.
            SupplierList = new List<Supplier_model>() { new Supplier_model() { Supplier = "All",SupplierId = "" } }.Concat(_SupplierList.Supplier)
           .Concat(CrmStatic._customerList.customer
           .Where(x=>x.moredetails.cusmores.allowInvd)
           .Select(x => new Supplier_model() { 
               Supplier = x.Name, 
               SupplierId = x.id,
               ShopAddress = x.address, 
               SupplierMob = x.MobNo, 
               GST = x.GSTIN })).ToList();
            OnPropertyChanged("SupplierList");
        }

        #region Button

        [JsonIgnore]
        public IAsyncCommand MergeBtn
        {
            get
            {
                return new RelayCommandAsync(MergeClick);
            }
        }
        #endregion
        #region Action
        private async Task MergeClick(object obj)
        {
            // Both IDs must be set and must differ. Each failing check shows a message and writes
            // nothing.
            if (string.IsNullOrEmpty(ActualSupId))
            {
                MessageBox2.GetService().ShowI("Add Actual Supplier Name");
                return;
            }
            if (string.IsNullOrEmpty(DuplicateSupId))
            {
                MessageBox2.GetService().ShowI("Add Supplier Name");
                return;
            }
            if (ActualSupId != DuplicateSupId)
            {
                var actualId = EscapeSql(ActualSupId);
                var actualName = EscapeSql(ActualSupName);
                var duplicateId = EscapeSql(DuplicateSupId);

                var md = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM `supplier` WHERE `id` = '" + duplicateId + "'");
                Supplier_model _supmd = new Supplier_model();
                // When the query returns null, the new empty model is the one that gets serialized
                // and written back.
                if (md != null)
                {
                    _supmd = JsonConvert.DeserializeObject<Supplier_model>(md, ZendeRixHelper.JsonSettings);
                    _supmd.moredetails.MergedtoSupId = ActualSupId;
                    _supmd.moredetails.MergedtoSupName = ActualSupName;
                }

                var morede = EscapeSql(JsonConvert.SerializeObject(_supmd, ZendeRixHelper.JsonSettings));

				// This batch repoints credit and debit accounts, journal particulars, expense
				// payees and inventory from the duplicate ID to the actual ID and name. It then
				// stores the updated details on the duplicate and marks it Disabled. The duplicate
				// row itself is not removed.
				await PelbeVanDb.MySQLWorkAsync("UPDATE `acctransaction` SET `AccountCr`='" + actualId + "' WHERE `AccountCr`='" + duplicateId + "'; UPDATE `acctransaction` SET `AccountDr`='" + actualId + "' WHERE `AccountDr`='" + duplicateId + "'; UPDATE `journal` SET `ParticulerId`='" + actualId + "',`Particuler` ='" + actualName +"' WHERE `ParticulerId`='" + duplicateId + "'; UPDATE `expence` SET `Payee`='" + actualId + "',`PayeeName`='" + actualName + "' WHERE `Payee`='" + duplicateId + "'; UPDATE `inventory` SET `SupplierId`='" + actualId + "',`Supplier`='" + actualName + "' WHERE `SupplierId`='" + duplicateId + "'; UPDATE `supplier` SET `moredetails`='" + morede + "',`status`='Disabled' WHERE `SupplierId`='" + duplicateId + "'; ", " Supplier Merged");
				// The form is cleared once the batch call completes, whatever that call returns.
				Displose();
            }
            else
            {
                MessageBox2.GetService().ShowMD("Same Supplier", "", MessageBoxButton.OK);
			}
        }
    
		/// <summary>
		/// The fields are cleared first, and then both selections are replaced with new empty
		/// models. Replacing a selection runs its setter, which copies the new model's values into
		/// those same fields.
		/// </summary>
		private void Displose()
		{
			ActualSupId = string.Empty;
			ActualSupName = string.Empty;
			ActualSupAddr = string.Empty;
			DuplicateSupId = string.Empty;
			DuplicateSupName = string.Empty;
			DuplicateSupAddr = string.Empty;
			SelectedActualSupplier = new Supplier_model();
			SelectedDuplicateSupplier = new Supplier_model();

		}

        /// <summary>
        /// Null is turned into an empty string before escaping, so every concatenated value is a
        /// string.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return MySqlConnector.MySqlHelper.EscapeString(value ?? string.Empty);
        }
		#endregion
	}
}
