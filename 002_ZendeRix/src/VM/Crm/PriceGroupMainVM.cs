/*
 * Adds create and edit behaviour to a PriceGroupMain group. The edit constructor loads the group
 * list through CreateCustomerVM and copies the chosen group's values into the inherited fields;
 * AddBtn saves through the inherited SaveToDb and closes on success.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Windows.Input;

namespace ZendeRix.VM.Crm
{
    public class PriceGroupMainVM : PriceGroupMain
    {
        private CreateCustomerVM CCV = new CreateCustomerVM();

        /// <summary>
        /// True only when the organisation's credit-limit rule is on and GroupType is empty, so a
        /// group typed "Price" never offers a credit limit.
        /// </summary>
        [JsonIgnore]
        public bool CustomerCreditLimitEnabled => PelbevanPref._orgRules?.customerCreditLimit == true && string.IsNullOrEmpty(moredetails?.GroupType);

        public PriceGroupMainVM(GroupPriceType type)
        {
            if (type == GroupPriceType.PriceGroup)
            {
                moredetails.GroupType = "Price";
            }
        }
        public PriceGroupMainVM(string editGroupID)
        {
            // Initialize is not awaited, so the fields fill in after construction once the group
            // list has loaded.
            _ = Initialize(editGroupID);
        }

        public async Task Initialize(string editGroupID)
        {
            await CCV.LoadPriceGroupList();
            LoadAGroup(editGroupID);
        }
        [JsonIgnore]
        public Action CloseAction { get; set; }
        [JsonIgnore]
        public IAsyncCommand AddBtn => new RelayCommandAsync(AddClick);
        [JsonIgnore]
        public ICommand CancelBtn => new RelayCommand(_ => CloseAction?.Invoke());
        private async Task AddClick(object? obj)
        {
            if (await SaveToDb())
                CloseAction?.Invoke();

        }
        /// <summary>
        /// An empty id does nothing. An unknown id still sets IsEdit but leaves the fields
        /// unchanged. moredetails is assigned by reference, so the form and the list entry share
        /// one object.
        /// </summary>
        public void LoadAGroup(string _editGroupID)
        {
            if (!string.IsNullOrEmpty(_editGroupID))
            {
                IsEdit = true;
                var PriceGroupModel = CCV.CustomerGroupList?.FirstOrDefault(x => x.id == _editGroupID);
                if (PriceGroupModel == null) return;
                CustomerGroupName = PriceGroupModel.CustomerGroupName;
                this.id = PriceGroupModel.id;
                this.moredetails = PriceGroupModel.moredetails;
                // A null moredetails gives 0, "" and 0 for the discount, short name and credit
                // limit.
                Disc = moredetails?.disc ?? 0;
                ShortName = moredetails?.ShortName ?? "";
                CreditLimit = moredetails?.creditLimit ?? 0;
                OnPropertyChanged(nameof(CustomerGroupName));
                OnPropertyChanged(nameof(id));
                OnPropertyChanged(nameof(Disc));
                OnPropertyChanged(nameof(ShortName));
                OnPropertyChanged(nameof(CreditLimit));
            }
        }
    }
}
