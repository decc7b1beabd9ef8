/*
 * Holds the filter state for a purchase report screen as observable properties and trims dates so
 * a search spans whole days. The load methods fetch shared account, supplier and cost-centre
 * lists, put a leading placeholder entry first, and raise change notifications so bound views
 * refresh. Once SupplierListLoad has run, each supplier's SupplierChanged event goes to
 * OnSupplierSelectChanged, which keeps the "All" entry and the individual ticks in step. Dispose
 * resets the filters to their default values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.Models
{
    public partial class PurchaseReportSearch : ObservableObject, IDisposable
    {
        /// <summary>
        /// Only the date part is kept, so setting 14:30 on 5 March stores 5 March 00:00.
        /// </summary>
        private DateTime _dateFrom;

        public DateTime DateFrom
        {
            get => _dateFrom;
            set
            {
                var newValue = value.Date;
                if (_dateFrom != newValue)
                {
                    _dateFrom = newValue;
                    OnPropertyChanged(nameof(DateFrom));
                }
            }
        }
        private DateTime _dateTo;
        public DateTime DateTo
        {
            get => _dateTo;
            set
            {
                // A value at exactly midnight becomes the last tick of that day, so 5 March 00:00
                // is stored as 5 March 23:59:59.9999999 and the whole day is included. A value
                // that carries a time is kept unchanged.
                var newValue = value.Date == value ? value.Date.AddDays(1).AddTicks(-1) : value;

                if (_dateTo != newValue)
                {
                    _dateTo = newValue;
                    OnPropertyChanged(nameof(DateTo));
                }
            }
        }
        
        [ObservableProperty]
        private string _supplier;
        /// <summary>
        /// Adds a non-empty value only if it is not already in the list. The notification is raised
        /// even when nothing was added, because the list instance itself never changes.
        /// </summary>
        public void AddSupplierList(string SelectValue)
        {
            if (!string.IsNullOrEmpty(SelectValue) && !SelectSupplierList.Contains(SelectValue))
            {
                SelectSupplierList.Add(SelectValue);
            }
            OnPropertyChanged(nameof(SelectSupplierList));
        }

        [ObservableProperty]
        private string _paymentMethod = "All";

        /// <summary>
        /// A new array is built each time this getter is read.
        /// </summary>
        public string[] PaymentMethodList => new string[]
                                        {
                                            "All",
                                            "Cash",
                                            "Due",
                                            "Bank"
                                        };

        [ObservableProperty]
        private string _datePeriod;

        [ObservableProperty]
        private string _costCentre;

        [ObservableProperty]
        private bool _costCenterBool;

        [ObservableProperty]
        private bool _isCheckBoxSelect;

        [ObservableProperty]
        private bool _allSupplierSelect;

        public List<string> SelectSupplierList { get; set; } = new();
        public IList<SupplierModel.Supplier_model> SupplierList { get; set; }
        public IList<Costcentre> Costcentre { get; set; }
        public IList<AllAccounts> AccountList { get; set; }

        public async Task LoadAllAccounts()
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            // Accounts whose Group is "3" are left out, along with any account whose Status is
            // "Disabled".
            List<string> _group = new List<string>() { "3" };


            var FilteredCus = AccountsModel._allAccList._usersList.Where(acc => !_group.Contains(acc.Group) && acc.Status != "Disabled").ToList();
            // An entry with an empty name and id is placed ahead of the filtered accounts.
            IList<AllAccounts> AccListData = new List<AllAccounts>()
            {
                new AllAccounts(){ Name = "",id = ""}
            };
            AccountList = new List<AllAccounts>(AccListData.Concat(FilteredCus));
            OnPropertyChanged(nameof(AccountList));
        }

        /// <summary>
        /// With DefaultAll true, an "All" entry with an empty SupplierId comes first. Both branches
        /// then append customers whose allowInvd is true, mapped into the supplier model. Handlers
        /// are attached only after the final list is built and announced.
        /// </summary>
        public async Task SupplierListLoad(bool DefaultAll = true)
        {
            await SupplierModel._SupplierList.LoadSupplier();
            if (DefaultAll)
            {
                IEnumerable<SupplierModel.Supplier_model> mergedList = new List<SupplierModel.Supplier_model>()
                {
                    new SupplierModel.Supplier_model(){ Supplier = "All", SupplierId =""}
                }.Concat(SupplierModel._SupplierList.Supplier);

                IList<SupplierModel.Supplier_model> Cust = CrmStatic._customerList.customer.Where(x => x.moredetails.cusmores.allowInvd == true)
                                                                            .Select(x => new SupplierModel.Supplier_model { Supplier = x.Name, SupplierId = x.id
                                                                                ,ShopAddress = x.address, SupplierMob = x.MobNo,GST = x.GSTIN
                                                                            }).ToList();

                SupplierList = new List<SupplierModel.Supplier_model>(mergedList.Concat(Cust));
            }
            else
            {
                IList<SupplierModel.Supplier_model> Cust = CrmStatic._customerList.customer.Where(x => x.moredetails.cusmores.allowInvd == true)
                                                                            .Select(x => new SupplierModel.Supplier_model { Supplier = x.Name, SupplierId = x.id
                                                                                ,ShopAddress = x.address, SupplierMob = x.MobNo,GST = x.GSTIN
                                                                            }).ToList();


                SupplierList = new List<SupplierModel.Supplier_model>(SupplierModel._SupplierList.Supplier.Concat(Cust));
            }
            OnPropertyChanged(nameof(SupplierList));
            foreach (var sup in SupplierList)
            {
               sup.SupplierChanged += OnSupplierSelectChanged;
            }
        }
        private bool _isBulkUpdate = false;

        /// <summary>
        /// _isBulkUpdate stops reentry while this handler changes IsSelect on other entries. Each
        /// entry is also unsubscribed around its own change so that it raises no nested events.
        /// </summary>
        private void OnSupplierSelectChanged(SupplierModel.Supplier_model Supplier)
        {
            if (_isBulkUpdate)
                return;

            _isBulkUpdate = true;

            // Toggling "All" copies its new IsSelect value to every entry, including itself.
            if (Supplier.Supplier == "All")
            {
                var newValue = Supplier.IsSelect;
                foreach (var sup in SupplierList)
                {
                    sup.SupplierChanged -= OnSupplierSelectChanged;
                    sup.IsSelect = newValue;
                    sup.SupplierChanged += OnSupplierSelectChanged;
                }
            }
            else
            {
                var AllSupplier = SupplierList.FirstOrDefault(s => s.Supplier == "All");
                if (AllSupplier != null)
                {
                    AllSupplier.SupplierChanged -= OnSupplierSelectChanged;
                    // Skip(1) leaves out the first entry, which is "All" when the list was loaded
                    // with DefaultAll. For example, with three suppliers all ticked, "All" becomes
                    // ticked, and unticking any one of them unticks it. Without an "All" entry
                    // this branch changes nothing.
                    AllSupplier.IsSelect = SupplierList.Skip(1).All(x => x.IsSelect);
                    AllSupplier.SupplierChanged += OnSupplierSelectChanged;
                }
            }

            _isBulkUpdate = false;
            // The notification is raised after the guard is cleared, so a bound view sees the
            // whole batch of changes at once.
            OnPropertyChanged(nameof(SupplierList));
        }

        /// <summary>
        /// Loads synchronously and puts an "All" entry with an empty idx ahead of the shared
        /// cost-centre data.
        /// </summary>
        public void LoadCostCentres()
        {
            PelbevanPref._CostCentreList.LoadCostCentre(false);
            IList<Costcentre> CostList = new List<Costcentre>(){
                new Costcentre(){ CostCent = "All",idx = ""}
            }.Concat(PelbevanPref._CostCentreList.Data).ToList();
            Costcentre = CostList.ToList();
            OnPropertyChanged(nameof(Costcentre));
        }
        [ObservableProperty]
        private string _searchBill;
        [ObservableProperty]
        private bool _stockAdjustment = true;
        [ObservableProperty]
        private bool _returnItems = false;
        [ObservableProperty]
        private bool _purchaseReturnReport = false;
        [ObservableProperty]
        private string _billStatus;
        /// <summary>
        /// Restores the filter defaults for the next search. DateTo set to today's midnight is
        /// stretched by its setter to the end of today. DateFrom comes from the report start-date
        /// helper and is trimmed to its date part. CostCenterBool follows the organisation's
        /// costCenter rule.
        /// </summary>
        public void Dispose()
        {
            ReturnItems = false;
            StockAdjustment = true;
            SearchBill = "";
            CostCentre = "";
            DatePeriod = "";
            PaymentMethod = "";
            Supplier = "";
            DateTo = DateTime.Today;
            DateFrom = ZendeRix.cs.ZendeRixHelper.GetReportStartDate(DateTime.Today);
            BillStatus = "";
            CostCenterBool = PelbevanPref._orgRules.costCenter;
        }
    }
}
