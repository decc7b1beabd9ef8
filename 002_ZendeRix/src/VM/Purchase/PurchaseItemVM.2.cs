/*
 * Drives the purchase items list. On construction it starts loading items and initial data, sets
 * the supplier filter to "All" and reads the saved column visibility. Each of five column flags
 * notifies the view and, when it changes, writes all five flags back through the visibility
 * service. Loading assigns the fields directly and raises one all-properties notification, so
 * nothing is saved during the load. Commands open a bill view for a row, open a purchase window
 * and rerun the search.
 */
using ZendeRix.Models;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;

namespace ZendeRix.VM.Purchase
{
    public class PurchaseItemVM : InventoryListbyItems
    {
        /// <summary>
        /// Only opens and closes the settings panel. It is marked JsonIgnore and is not saved with
        /// the column flags.
        /// </summary>
        private bool _isColumnSettingsOpen;
        /// <summary>
        /// Each column defaults to visible until LoadColumnVisibility replaces it with the saved
        /// setting.
        /// </summary>
        private bool _isDetailsVisible = true;
        private bool _isItemVisible = true;
        private bool _isQtyVisible = true;
        private bool _isBuyingVisible = true;
        private bool _isSellingVisible = true;
        public PurchaseItemVM()
        {
            Initialize();
            LoadColumnVisibility();
        }

        [JsonIgnore]
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set
            {
                if (_isColumnSettingsOpen == value)
                    return;

                _isColumnSettingsOpen = value;
                OnPropertyChanged(nameof(IsColumnSettingsOpen));
            }
        }

        public bool IsDetailsVisible
        {
            get => _isDetailsVisible;
            set
            {
                // Assigning the current value returns early, so no notification or save happens.
                if (_isDetailsVisible == value)
                    return;

                _isDetailsVisible = value;
                OnPropertyChanged(nameof(IsDetailsVisible));
                SaveColumnVisibility();
            }
        }

        public bool IsItemVisible
        {
            get => _isItemVisible;
            set
            {
                if (_isItemVisible == value)
                    return;

                _isItemVisible = value;
                OnPropertyChanged(nameof(IsItemVisible));
                SaveColumnVisibility();
            }
        }

        public bool IsQtyVisible
        {
            get => _isQtyVisible;
            set
            {
                if (_isQtyVisible == value)
                    return;

                _isQtyVisible = value;
                OnPropertyChanged(nameof(IsQtyVisible));
                SaveColumnVisibility();
            }
        }

        public bool IsBuyingVisible
        {
            get => _isBuyingVisible;
            set
            {
                if (_isBuyingVisible == value)
                    return;

                _isBuyingVisible = value;
                OnPropertyChanged(nameof(IsBuyingVisible));
                SaveColumnVisibility();
            }
        }

        public bool IsSellingVisible
        {
            get => _isSellingVisible;
            set
            {
                if (_isSellingVisible == value)
                    return;

                _isSellingVisible = value;
                OnPropertyChanged(nameof(IsSellingVisible));
                SaveColumnVisibility();
            }
        }

        /// <summary>
        /// Writes the backing fields rather than the properties, so the setters do not save once
        /// per column during the load. The empty property name then tells bindings that every
        /// property changed.
        /// </summary>
        public void LoadColumnVisibility()
        {
            var settings = InventoryItemsColumnVisibilityService.Load();
            _isDetailsVisible = settings.IsDetailsVisible;
            _isItemVisible = settings.IsItemVisible;
            _isQtyVisible = settings.IsQtyVisible;
            _isBuyingVisible = settings.IsBuyingVisible;
            _isSellingVisible = settings.IsSellingVisible;

            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Saves all five flags together, so a change to one rewrites the whole settings record.
        /// </summary>
        private void SaveColumnVisibility()
        {
            InventoryItemsColumnVisibilityService.Save(new InventoryItemsColumnVisibility
            {
                IsDetailsVisible = IsDetailsVisible,
                IsItemVisible = IsItemVisible,
                IsQtyVisible = IsQtyVisible,
                IsBuyingVisible = IsBuyingVisible,
                IsSellingVisible = IsSellingVisible
            });
        }

        #region PROPERTIES of PurchaseItemVM

        /// <summary>
        /// Loads items before initialdata, then sets the supplier filter to "All".
        /// </summary>
        public async Task Initialize()
        {
            await PelbeVanItemHelper.LoadItems();
            await initialdata();
            Supplier = "All";

        }


        [JsonIgnore]
        public ICommand ViewBtn
        {
            get { return new RelayCommand<vmInventoryReports>(ViewClick); }
        }

        /// <summary>
        /// The row is copied with ShallowCopy and wrapped in a new InventoryListbyItems, and its ID
        /// is then passed as a string to open the bill view.
        /// </summary>
        private void ViewClick(vmInventoryReports obj)
        {
            vmInventoryReports reports = obj.ShallowCopy();
            InventoryListbyItems entry = new InventoryListbyItems() { vmInventoryReports = reports };
            string orderId = entry.vmInventoryReports.ID.ToString();
            PelbeVanInventoryHelper2.GetService().OpenInvBillView1(orderId);
        }

        #endregion

        #region COMMANDS and FUNCTIONS of PurchaseItemVM
        /// <summary>
        /// Each run opens the purchase window with a new InventoryVM.
        /// </summary>
        public ICommand AddNewPurchaseItemCommand
        {
            get => new RelayCommand((param) =>
            {
                InventoryVM vm = new InventoryVM();
                PelbeVanInventoryHelper2.GetService().ShowPurchase(vm);
            });
        }
        public IAsyncCommand SearchPurchaseItemCommand
        {
            get => new RelayCommandAsync(Searchclick);
        }

        /// <summary>
        /// Reloads inventory items into this view model, then calls inputchange.
        /// </summary>
        async Task Searchclick(object obj)
        {
            await PelbeVanInventoryHelper.LoadInventoryItem(this);
            inputchange();
        }
        #endregion
    }

}
