/*
 * Holds one sale's profit details as bindable view-model state. Two object properties are created
 * on first read. The flat fields become public properties through the toolkit's source generator,
 * which also adds change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Sales
{
    public partial class SalesProfitSingle : ObservableObject
    {
        private ItemsMain? _selectedItem;

        /// <summary>
        /// The getter never returns null: an empty backing field gets a new ItemsMain on first
        /// read, and later reads reuse that instance.
        /// </summary>
        public ItemsMain SelectedItem
        {
            get
            {
                return _selectedItem ?? (_selectedItem = new ItemsMain());
            }
            set
            {
                // Assigning the instance already held returns early with no notification;
                // assigning null raises one, and the next read then creates a new object.
                if (_selectedItem == value) return;
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }
        private SalesMoreDetails? _salesMoreDetails;
        /// <summary>
        /// Uses the same lazy pattern as SelectedItem, so bindings to its members never meet a null
        /// parent.
        /// </summary>
        public SalesMoreDetails SalesMoreDetails
        {
            get
            {
                return _salesMoreDetails ?? (_salesMoreDetails = new SalesMoreDetails());
            }
            set
            {
                if (_salesMoreDetails == value) return;
                _salesMoreDetails = value;
                OnPropertyChanged(nameof(SalesMoreDetails));
            }
        }
        //details for a sales
        [ObservableProperty]
        private DateTime? _salesDate;
        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        [ObservableProperty]
        private string _itemId = string.Empty;
        [ObservableProperty]
        private string _itemName = string.Empty;
        [ObservableProperty]
        private string _invoiceNo = string.Empty;
        [ObservableProperty]
        private string _invoiceType = string.Empty;
        [ObservableProperty]
        private string _category = string.Empty;
        [ObservableProperty]
        private string _mainCategory = string.Empty;
        [ObservableProperty]
        private string _subCategory = string.Empty;
        [ObservableProperty]
        private string _customerId = string.Empty;
        [ObservableProperty]
        private string _customer = string.Empty;
        [ObservableProperty]
        private string _agentId = string.Empty;
        /// <summary>
        /// Quantity and the money fields default to 0.
        /// </summary>
        [ObservableProperty]
        private double _quantity;
        [ObservableProperty]
        private double _buyingCost;
        [ObservableProperty]
        private string _measurement = string.Empty;
        [ObservableProperty]
        private double _totalBuyingWithTax;
        [ObservableProperty]
        private double _sellingTotal;
        [ObservableProperty]
        private double _totalSellingWithTax;
        /// <summary>
        /// This class never derives the three profit figures from cost or selling totals; they hold
        /// whatever callers assign.
        /// </summary>
        [ObservableProperty]
        private double _profit;
        [ObservableProperty]
        private double _netProfit;
        [ObservableProperty]
        private double _grossProfit;
    }
}
