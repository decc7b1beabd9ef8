using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// The customer form (new customer, or an existing one by id): the customer being edited, the
    /// customer price groups it can join, and saving it.
    /// </summary>
    public partial class CreateCustomerVM : ObservableObject
    {
        /// <summary>The customer in the form.</summary>
        [ObservableProperty] private CustomerModel _customer = new CustomerModel();

        [ObservableProperty] private bool _isSaving;

        /// <summary>Opened from an invoice to add its customer quickly.</summary>
        public bool InvoiceQuickAdd { get; }

        public bool IsEdit => !string.IsNullOrEmpty(Customer?.id);

        // Set by the window: focus moves and closing, without the view model holding controls.
        public Action? MobileNumberFocus { get; set; }
        public Action? CustomerWindowClose { get; set; }
        public Action? TagperFocus { get; set; }
        public Action? VehicleNoFocus { get; set; }

        /// <summary>Customer price groups the customer can be put in.</summary>
        public IEnumerable<PriceGroupMain> CustomerGroupList => ItemsModel._priceGroupList.CustomerGroupList;

        private bool _moreDetailsReady;

        public CreateCustomerVM()
        {
            _ = LoadPriceGroupList();
        }

        public CreateCustomerVM(string custId, bool invoiceQuickAdd = false) : this(custId, "", invoiceQuickAdd) { }

        /// <summary>
        /// Opens the customer with this id, or a new one when the id is empty or unknown. For a
        /// new customer the prefill text (what was typed in the invoice) becomes the mobile number
        /// when it is all digits, else the name.
        /// </summary>
        public CreateCustomerVM(string custId, string prefill, bool invoiceQuickAdd = false)
        {
            InvoiceQuickAdd = invoiceQuickAdd;
            _ = InitializeAsync(custId, prefill);
        }

        private async Task InitializeAsync(string custId, string prefill)
        {
            await LoadPriceGroupList();
            if (!string.IsNullOrEmpty(custId))
            {
                var existing = await CrmStatic._customerList.TryGetCustomerByIdAsync(custId);
                if (existing != null)
                {
                    Customer = existing.ShallowCopy();
                    OnPropertyChanged(nameof(IsEdit));
                    return;
                }
            }
            var text = (prefill ?? "").Trim();
            if (text.Length > 0)
            {
                if (text.All(c => char.IsDigit(c) || c == '+')) Customer.MobNo = text;
                else Customer.Name = text;
                OnPropertyChanged(nameof(Customer));
            }
        }

        /// <summary>Reloads the price groups so a group made meanwhile can be chosen.</summary>
        public async Task LoadPriceGroupList()
        {
            await ItemsModel._priceGroupList.ReloadGroupList();
            OnPropertyChanged(nameof(CustomerGroupList));
        }

        /// <summary>The more-details part of the form is filled the first time it is opened.</summary>
        public async Task EnsureMoreDetailsInitializedAsync()
        {
            if (_moreDetailsReady) return;
            _moreDetailsReady = true;
            if (!CustomerGroupList.Any()) await LoadPriceGroupList();
        }

        /// <summary>
        /// The name and mobile boxes are bound straight to <see cref="Customer"/>; this re-raises
        /// them so the save reads what the boxes show.
        /// </summary>
        public void FlushPendingBasicFields() => OnPropertyChanged(nameof(Customer));

        public ICommand SaveCustomerCommand => new RelayCommandAsync(async _ => await SaveAsync());

        public ICommand CloseCommand => new RelayCommand(_ => CustomerWindowClose?.Invoke());

        /// <summary>Checks the name and mobile, saves the customer and closes the form.</summary>
        public async Task<bool> SaveAsync()
        {
            if (IsSaving) return false;
            if (string.IsNullOrWhiteSpace(Customer?.Name))
            {
                MessageBox2.GetService().Alert("Enter the customer name.", "Customer", MessageType.Notification);
                return false;
            }
            if (string.IsNullOrWhiteSpace(Customer.MobNo) && InvoiceQuickAdd)
            {
                MessageBox2.GetService().Alert("Enter the mobile number.", "Customer", MessageType.Notification);
                MobileNumberFocus?.Invoke();
                return false;
            }
            IsSaving = true;
            try
            {
                if (!await (IsEdit ? Customer.UpdateCustomer() : Customer.SaveCustomer()))
                {
                    MessageBox2.GetService().Alert(Customer.Name + " could not be saved.", "Customer", MessageType.Notification);
                    return false;
                }
                SettingsModel._PelbevanSet.lastcus = Customer.id;
                // An edit keeps the count, so the change stamp makes the list read the customer again.
                if (IsEdit) await CrmStatic._customerList.LastUpdated();
                await CrmStatic._customerList.LoadCustomer();
                MessageBox2.GetService().ShowS($"{Customer.Name} is saved", "", 2);
                CustomerWindowClose?.Invoke();
                return true;
            }
            finally
            {
                IsSaving = false;
            }
        }
    }
}
