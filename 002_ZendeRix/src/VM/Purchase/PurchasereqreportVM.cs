/*
 * Drives a purchase requisition report. The user picks a date range and the search command loads
 * requisitions into the shared inventoryList. Row commands then edit, disable or toggle merge
 * buttons on one requisition, or convert it to a purchase or purchase order. Before either
 * conversion, each line is refreshed from the item master list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using System.Text.Json.Serialization;
using System.Windows.Input;

namespace ZendeRix.VM.Purchase
{
    public partial class PurchasereqreportVM : InventoryListModel
    {
        private InventoryListModel _inventoryList;
        /// <summary>
        /// Created on first read, so bindings and the search always get an instance; the setter
        /// skips notification when the same reference is assigned again.
        /// </summary>
        public InventoryListModel inventoryList
        {
            get
            {
                _inventoryList ??= new InventoryListModel();
                return _inventoryList;
            }
            set
            {
                if (_inventoryList == value) return;
                _inventoryList = value;
                base.OnPropertyChanged("inventoryList");
            }
        }
        /// <summary>
        /// The toolkit generates public DateFrom and DateTo properties with change notification;
        /// the default start comes from the helper, applied to the current time.
        /// </summary>
        [ObservableProperty]
        private DateTime _dateFrom = ZendeRix.cs.ZendeRixHelper.GetReportStartDate(DateTime.Now);
        [ObservableProperty]
        private DateTime _dateTo = DateTime.Now;

        /// <summary>
        /// Each read builds a new command object, and JsonIgnore keeps the commands out of JSON
        /// serialization of this model.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(SearchClick);
        [JsonIgnore]
        public ICommand EditBtn => new RelayCommand<InvetoryList>(EditClick);
        [JsonIgnore]
        public ICommand DisableBtn => new RelayCommand<InvetoryList>(Disableclick);
        [JsonIgnore]
        public ICommand CvtReqtoOrderBtn => new RelayCommand<InvetoryList>(CvtReqtoOrderClick);
        [JsonIgnore]
        public ICommand ConvertOrderBtn => new RelayCommand<InvetoryList>(ConvertOrderClick);
        [JsonIgnore]
        public ICommand ConvertPurchaseBtn => new RelayCommand<InvetoryList>(ConvertPurchaseclick);

        /// <summary>
        /// Matches the master item whose uidx equals the line's uid; with no master list or no
        /// match, the line is left unchanged.
        /// </summary>
        private void FillRequisitionFromItemList(InvetoryItem requesition)
        {
            // Find the matching item in the item master list
            var item = ItemsModel._itemList?.ItemList?.FirstOrDefault(i => i.uidx == requesition.uid);
            if (item == null) return;

            // Fill Supplier if currently empty
            if (string.IsNullOrEmpty(requesition.Supplier))
                requesition.Supplier = item.Supplier;

            requesition.Tax = item.VAT;

            // Fill price and UOM from item master
            requesition.BuyingPriceDummy = item.BuyingPrice;
            requesition.moredetails.UomString = item.Quantityin;
        }

        private async void ConvertPurchaseclick(InvetoryList obj)
        {
            if (obj == null) return;
            InventoryVM _inv = new InventoryVM();
            if (obj.Data != null)
            {
                // Lines are filled first so the conversion below copies master prices, tax and
                // suppliers into the new purchase.
                foreach (var item in obj.Data)
                {
                    FillRequisitionFromItemList(item);
                }
            }
            // The conversion is awaited before the purchase screen opens, so the screen receives a
            // populated view model.
            await PelbeVanInventoryHelper.convertToInventory(obj, _inv, Constants.PurchasePipelineMode.PurchaseRequisition);
            cs.PelbeVanInventoryHelper2.GetService().ShowPurchase(_inv);
        }

        private async void ConvertOrderClick(InvetoryList obj)
        {
            if (obj == null) return;
            if (obj.Data != null)
            {
                foreach (var item in obj.Data)
                {
                    FillRequisitionFromItemList(item);
                }
            }
            // Same flow as the purchase conversion, but in purchase order mode and into a
            // PurchaseOrderVM shown on the order screen.
            PurchaseOrderVM VM = new();
            await PelbeVanInventoryHelper.convertToInventory(obj, VM, Constants.PurchasePipelineMode.PurchaseOrder);
            await cs.PelbeVanInventoryHelper2.GetService().ShowLPO(VM);
        }

        private void CvtReqtoOrderClick(InvetoryList obj)
        {
            obj.ShowMergeButtons = !obj.ShowMergeButtons;
        }
        private void Disableclick(InvetoryList obj)
        {
            PelbeVanInventoryHelper.PurchaseReqDisable(obj);
        }
        private void EditClick(InvetoryList obj)
        {
            if (obj != null)
            {
                // A null row is ignored; otherwise the requisition is reopened by its number.
                cs.PelbeVanInventoryHelper2.GetService().OpenPurchaseReq(obj.PurchaseReqNo);
            }
        }

        private async Task SearchClick(object obj)
        {
            try
            {
                // Dates are sent as year-month-day strings, and time of day is dropped.
                string dateFrom = this.DateFrom.ToString("yyyy-MM-dd");
                string dateTo = this.DateTo.ToString("yyyy-MM-dd");

                await PelbeVanInventoryHelper.LoadRequisitionList(inventoryList, dateFrom, dateTo);

                base.OnPropertyChanged("invetorylists");
            }
            catch (Exception ex)
            {
                // Any load failure is reported through the message box service and is not
                // rethrown.
                cs.MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
        }
    }
}
