/*
 * Purchase item list view model that extends InventoryListbyItems with five column visibility
 * switches saved through InventoryItemsColumnVisibilityService. It also has commands to view a
 * bill, open a new purchase and rerun the search. The constructor starts loading item data, then
 * loads the saved column state. Each visibility setter writes all five values back when one of
 * them changes.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Purchase
{
    public class PurchaseItemVM : InventoryListbyItems
    {
        // The column visibility properties are not [JsonIgnore], so their state round-trips when this VM is serialized.
        private bool _isColumnSettingsOpen;
        /// <summary>
        /// Defaults of true show every column until the saved settings are loaded.
        /// </summary>
        private bool _isDetailsVisible = true;
        private bool _isItemVisible = true;
        private bool _isQtyVisible = true;
        private bool _isBuyingVisible = true;
        private bool _isSellingVisible = true;

        public PurchaseItemVM()
        {
            // Initialize is started without being awaited, so LoadColumnVisibility may run before
            // the item data has finished loading.
            Initialize();
            LoadColumnVisibility();
        }

        [JsonIgnore]
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            // The settings popup state changes only the view and is never saved.
            set { if (_isColumnSettingsOpen == value) return; _isColumnSettingsOpen = value; OnPropertyChanged(nameof(IsColumnSettingsOpen)); }
        }

        public bool IsDetailsVisible
        {
            get => _isDetailsVisible;
            // Each visibility setter ignores an unchanged value, so a repeated assignment neither
            // notifies nor rewrites the saved settings.
            set { if (_isDetailsVisible == value) return; _isDetailsVisible = value; OnPropertyChanged(nameof(IsDetailsVisible)); SaveColumnVisibility(); }
        }

        public bool IsItemVisible
        {
            get => _isItemVisible;
            set { if (_isItemVisible == value) return; _isItemVisible = value; OnPropertyChanged(nameof(IsItemVisible)); SaveColumnVisibility(); }
        }

        public bool IsQtyVisible
        {
            get => _isQtyVisible;
            set { if (_isQtyVisible == value) return; _isQtyVisible = value; OnPropertyChanged(nameof(IsQtyVisible)); SaveColumnVisibility(); }
        }

        public bool IsBuyingVisible
        {
            get => _isBuyingVisible;
            set { if (_isBuyingVisible == value) return; _isBuyingVisible = value; OnPropertyChanged(nameof(IsBuyingVisible)); SaveColumnVisibility(); }
        }

        public bool IsSellingVisible
        {
            get => _isSellingVisible;
            set { if (_isSellingVisible == value) return; _isSellingVisible = value; OnPropertyChanged(nameof(IsSellingVisible)); SaveColumnVisibility(); }
        }

        public void LoadColumnVisibility()
        {
            // Writes the backing fields directly so loading doesn't save five times, then raises
            // one notification with an empty name, which tells bindings that every property
            // changed.
            var settings = InventoryItemsColumnVisibilityService.Load();

            _isDetailsVisible = settings.IsDetailsVisible;
            _isItemVisible = settings.IsItemVisible;
            _isQtyVisible = settings.IsQtyVisible;
            _isBuyingVisible = settings.IsBuyingVisible;
            _isSellingVisible = settings.IsSellingVisible;

            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Saves all five flags together, so the stored settings are always a full snapshot of the
        /// current columns.
        /// </summary>
        private void SaveColumnVisibility()
        {
            InventoryItemsColumnVisibilityService.Save(
                new InventoryItemsColumnVisibility
                {
                    IsDetailsVisible = IsDetailsVisible,
                    IsItemVisible = IsItemVisible,
                    IsQtyVisible = IsQtyVisible,
                    IsBuyingVisible = IsBuyingVisible,
                    IsSellingVisible = IsSellingVisible
                });
        }
        public async Task Initialize()
        {
            await PelbeVanItemHelper.LoadItems();
            await initialdata();
            // Supplier is set to "All" only after both loads have finished.
            Supplier = "All";
        }
        [JsonIgnore]
        public ICommand ViewBtn => new RelayCommand<vmInventoryReports>(ViewClick);
        private void ViewClick(vmInventoryReports obj)
        {
            // The selected row is copied into a fresh InventoryListbyItems, and its ID is passed
            // on as the invoice number to open the bill view.
            InventoryListbyItems InvModel = new InventoryListbyItems() { vmInventoryReports = obj.ShallowCopy() };
            string InvoiceNo = InvModel.vmInventoryReports.ID.ToString();
            PelbeVanInventoryHelper2.GetService().OpenInvBillView1(InvoiceNo);
        }

        public ICommand AddNewPurchaseItemCommand => new RelayCommand(param =>
        {
            // Each run creates a new InventoryVM for the purchase window.
            InventoryVM invVM = new InventoryVM();
            PelbeVanInventoryHelper2.GetService().ShowPurchase(invVM);
        });
        public IAsyncCommand SearchPurchaseItemCommand => new RelayCommandAsync(Searchclick);
        private async Task Searchclick(object obj)
        {
            // Reloads the inventory items into this view model first, so inputchange then runs on
            // the fresh data.
            await PelbeVanInventoryHelper.LoadInventoryItem(this);
            inputchange();
        }
    }
}
