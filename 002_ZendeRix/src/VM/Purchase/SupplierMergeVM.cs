/*
 * Merges a duplicate supplier into an actual one. Both are picked from a list that puts an "All"
 * entry first, then active suppliers, then customers that are not disabled and allow invoicing,
 * mapped into supplier models. Picking a supplier copies its id, name and address into observable
 * fields, and MergeClick works only from those fields. A valid merge sends one batch of SQL that
 * moves the duplicate's account, journal, expense and inventory references to the actual supplier.
 * The same batch records the merge target in the duplicate's moredetails JSON and disables the
 * duplicate. The form is then cleared.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.SupplierModel;

namespace ZendeRix.VM.Purchase
{
    public partial class SupplierMergeVM : ObservableObject
    {
        public SupplierMergeVM()
        {
            LoadSupplier();
        }

        #region Supplier
        Supplier_model? _SelectedActualSupplier;
        /// <summary>
        /// The getter creates an empty model when none is set, so bindings never read null. Setting
        /// null clears the selection but leaves the copied fields unchanged.
        /// </summary>
        public Supplier_model SelectedActualSupplier
        {
            get
            {
                return _SelectedActualSupplier ??= new Supplier_model();
            }
            set
            {
                if (_SelectedActualSupplier == value) { return; }
                _SelectedActualSupplier = value;
                OnPropertyChanged();
                if (value != null)
                {
                    ActualSupId = value.SupplierId;
                    ActualSupName = value.Supplier;
                    ActualSupAddr = value.ShopAddress;
                }
            }
        }
        Supplier_model? _SelectedDuplicateSupplier;
        public Supplier_model SelectedDuplicateSupplier
        {
            get
            {
                return _SelectedDuplicateSupplier ??= new Supplier_model();
            }
            set
            {
                if (_SelectedDuplicateSupplier == value) { return; }
                _SelectedDuplicateSupplier = value;
                OnPropertyChanged();
                if (value != null) {
                    DuplicateSupId = value.SupplierId;
                    DuplicateSupName = value.Supplier;
                    DuplicateSupAddr = value.ShopAddress;
                }
            }
        }
        /// <summary>
        /// The "All" placeholder has an empty id, so choosing it fails the empty-id checks in
        /// MergeClick.
        /// </summary>
        public async Task LoadSupplier()
        {
            await _SupplierList.LoadSupplier();
            SupplierList = new List<Supplier_model>()
            { new Supplier_model() { Supplier="All",SupplierId="" } }
            .Concat(_SupplierList.Supplier.Where(x => x.IsActive))
            .Concat(CrmStatic._customerList.customer.Where(x => !x.IsDisable && x.status != "Disabled" && x.moredetails?.cusmores?.allowInvd == true)
            .Select(x => new Supplier_model
            {
                Supplier = x.Name,
                SupplierId = x.id,
                ShopAddress = x.address,
                SupplierMob = x.MobNo,
                GST = x.GSTIN
            })).ToList();
            OnPropertyChanged("SupplierList");
        }
        public IList<Supplier_model> SupplierList { get; set; }

        #endregion


        #region Button
        [JsonIgnore]
        public IAsyncCommand MergeBtn => new RelayCommandAsync(MergeClick,null);
        #endregion

        /// <summary>
        /// Checks run in order: the actual id is required, then the duplicate id, and both ids must
        /// differ.
        /// </summary>
        private async Task MergeClick(object obj)
        {
            if (string.IsNullOrEmpty(ActualSupId))
                MessageBox2.GetService().ShowI("Add Actual Supplier Name", "");
            else if (string.IsNullOrEmpty(DuplicateSupId))
                MessageBox2.GetService().ShowI("Add Supplier Name", "");
            else if (ActualSupId != DuplicateSupId)
            {
                // When no moredetails string comes back, an empty Supplier_model is serialized in
                // its place.
                string _Supplier1 = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM `supplier` WHERE `id` = '" + EscapeSql(DuplicateSupId) + "'");
                Supplier_model DetailsSupplier1 = new Supplier_model();
                if (_Supplier1 != null)
                {
                    DetailsSupplier1 = JsonConvert.DeserializeObject<Supplier_model>(_Supplier1, ZendeRixHelper.JsonSettings);
                    DetailsSupplier1.moredetails.MergedtoSupId = ActualSupId;
                    DetailsSupplier1.moredetails.MergedtoSupName = ActualSupName;
                }
                var x = JsonConvert.SerializeObject(DetailsSupplier1, ZendeRixHelper.JsonSettings);
                string actualId = EscapeSql(ActualSupId);
                string actualName = EscapeSql(ActualSupName);
                string duplicateId = EscapeSql(DuplicateSupId);
                // All six statements go out as one string. Name columns take the actual supplier's
                // name, and every value is escaped.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `acctransaction` SET `AccountCr`='" + actualId + "' WHERE `AccountCr`='" + (duplicateId) + "';" +
                    " UPDATE `acctransaction` SET `AccountDr`='" + actualId + "' WHERE `AccountDr`='" + (duplicateId) + "';" +
                    " UPDATE `journal` SET `ParticulerId`='" + actualId + "',`Particuler` ='" + actualName + "' WHERE `ParticulerId`='" + (duplicateId) + "';" +
                    " UPDATE `expence` SET `Payee`='" + actualId + "',`PayeeName`='" + actualName + "' WHERE `Payee`='" + (duplicateId) + "';" +
                    " UPDATE `inventory` SET `SupplierId`='" + actualId + "',`Supplier`='" + actualName + "' WHERE `SupplierId`='" + (duplicateId) + "';" +
                    " UPDATE `supplier` SET `moredetails`='" + EscapeSql(x) + "',`status`='Disabled' WHERE `SupplierId`='" + (duplicateId) + "'; ", " Supplier Merged", "");
                // Clears the form once the batch call returns.
                Displose();
            }
            else
                MessageBox2.GetService().ShowMD("Same Supplier", "");
        }

        private static string EscapeSql(string? value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Resets both sides so the next merge starts from an empty form.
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

        #region Properties for Actual Supplier
        /// <summary>
        /// The ObservableProperty attribute generates public notifying properties from these
        /// fields, such as ActualSupId, and MergeClick reads and resets those properties.
        /// </summary>
        [ObservableProperty]
        private string actualSearch = string.Empty;
        [ObservableProperty]
        private string actualSupId = string.Empty;
        [ObservableProperty]
        private string actualSupName = string.Empty;
        [ObservableProperty]
        private string actualSupAddr = string.Empty;
        #endregion

        #region Properties for Duplicate Supplier
        [ObservableProperty]
        private string duplicateSearch = string.Empty;
        [ObservableProperty]
        private string duplicateSupId = string.Empty;
        [ObservableProperty]
        private string duplicateSupName = string.Empty;
        [ObservableProperty]
        private string duplicateSupAddr = string.Empty;
        #endregion
    }
}
