namespace ZendeRix.Models
{
    /// <summary>
    /// The complaint editor: the complaint being added or edited (ComplaintsModel) with its
    /// customer and shop pickers, over the complaint list and its filter lists.
    /// </summary>
    public class vmCustomerComplaintsMain : ComplaintsList
    {
        private vmCustomerComplaints _complaintsModel = new();
        private bool _showShopPopup;
        private CustomerModel? _selectedCustomer;
        private ShopDetailsModel? _selectedShop;

        public vmCustomerComplaints ComplaintsModel
        {
            get => _complaintsModel;
            set { _complaintsModel = value ?? new vmCustomerComplaints(); OnPropertyChanged(); OnPropertyChanged(nameof(ShopId)); }
        }

        /// <summary>The complaint's shop id.</summary>
        public string ShopId
        {
            get => ComplaintsModel.ShopId;
            set { if (ComplaintsModel.ShopId == value) return; ComplaintsModel.ShopId = value ?? ""; OnPropertyChanged(); }
        }

        public bool ShowShopPopup
        {
            get => _showShopPopup;
            set { if (_showShopPopup == value) return; _showShopPopup = value; OnPropertyChanged(); }
        }

        public CustomerModel? SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                _selectedCustomer = value;
                if (value != null)
                {
                    ComplaintsModel.cusid = value.id ?? "";
                    ComplaintsModel.Customer_names = value.Name ?? "";
                }
                OnPropertyChanged();
            }
        }

        public ShopDetailsModel? SelectedShop
        {
            get => _selectedShop;
            set
            {
                _selectedShop = value;
                if (value != null) ShopId = value.idx;
                OnPropertyChanged();
            }
        }

        /// <summary>Loads the pickers, then the complaint list.</summary>
        public async Task initialdata()
        {
            await Initialize();
            await ComplaintListView();
        }

        /// <summary>Picks the complaint's customer by id (loading the customers when needed).</summary>
        public async Task LoadCustomerById(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (!CrmStatic._customerList.AllCustomers.Any(x => x.id == id))
                await CrmStatic._customerList.LoadCustomer();
            var cus = CrmStatic._customerList.AllCustomers.FirstOrDefault(x => x.id == id);
            if (cus != null) SelectedCustomer = cus;
        }

        /// <summary>Picks the complaint's shop by id (loading the shops when needed).</summary>
        public async Task LoadShopById(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            if (!PelbevanPref._ShopDetailsList.ShopList.Any(x => x.idx == id))
                await PelbevanPref._ShopDetailsList.LoadShopDetails();
            var shop = PelbevanPref._ShopDetailsList.ShopList.FirstOrDefault(x => x.idx == id);
            if (shop != null) SelectedShop = shop;
        }

        /// <summary>A copy with its own copy of the complaint, so edits do not reach the caller's complaint.</summary>
        public vmCustomerComplaintsMain ShallowCopy()
        {
            var copy = (vmCustomerComplaintsMain)MemberwiseClone();
            copy._complaintsModel = ComplaintsModel.ShallowCopy();
            return copy;
        }
    }
}
