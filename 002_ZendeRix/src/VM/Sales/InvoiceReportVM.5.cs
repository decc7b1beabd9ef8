using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Models;
using ZendeRix.VM.order;


namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Builds RightSideTable from InvoiceReportMain. An empty or null InvoiceNo takes items
        /// from every invoice; otherwise only items from the matching invoice are used.
        /// allItemshowDept is checked before allItemshow, so it wins when both are set.
        /// </summary>
        public void LoadRightSideList(string InvoiceNo = "")
        {
            List<InvoiceReportSingle.InvoiceItemSingleModel> rightSideTemp;
            if (string.IsNullOrEmpty(InvoiceNo))
            {
                rightSideTemp = InvoiceReportMain
              .SelectMany(invoice => invoice.InvoiceItemList).ToList();
            }
            else
            {
                rightSideTemp = InvoiceReportMain
            .Where(x => x.InvoiceNo == InvoiceNo)
            .SelectMany(invoice => invoice.InvoiceItemList)
            .ToList();
            }
            if (allItemshowDept)
            {
                // Blank or whitespace categories share one "Uncategorized" group. Groups are
                // sorted by name. Items keep their own Category value; only the header row carries
                // "Uncategorized".
                var groupedByCategory = rightSideTemp.GroupBy(item =>
                string.IsNullOrWhiteSpace(item.Category) ? "Uncategorized" : item.Category)
                .OrderBy(g => g.Key);

                List<InvoiceReportSingle.InvoiceItemSingleModel> RightSideTemp2 = new();
                foreach (var group in groupedByCategory)
                {
                    // The header row has zero totals and IsGroupHeader set, so the view can tell
                    // it apart from item rows.
                    RightSideTemp2.Add(new InvoiceReportSingle.InvoiceItemSingleModel
                    {
                        ItemName = group.Key,
                        ItemId = "",
                        ItemQty = 0,
                        GTotal = 0,
                        Tax = 0,
                        Supplier = "",
                        Category = group.Key,
                        IsGroupHeader = true
                    });

                    // Rows merge when they share the trimmed ItemId, the name and the variant
                    // fields, with nulls treated as "" or 0. Quantity and total are summed, but
                    // Tax, Supplier, Category and moreDetails come from the first row only. For
                    // example, qty 2 with total 100 plus qty 1 with total 50 gives qty 3 and total
                    // 150.
                    var woup2 = group
                       .GroupBy(g => new {
                           ItemId = (g.ItemId ?? "").Trim(),
                           ItemName = g.ItemName ?? "",
                           VIdx = g.moreDetails?.VIdx ?? 0,
                           VCode = g.moreDetails?.VCode ?? "",
                           VName = g.moreDetails?.VName ?? ""
                       })
                .Select(g => new InvoiceReportSingle.InvoiceItemSingleModel
                {
                    Tax = g.First().Tax,
                    ItemId = g.Key.ItemId.ToString(),
                    GTotal = g.Sum(x => x.GTotal),
                    ItemName = g.First().ItemName,
                    ItemQty = g.Sum(x => x.ItemQty),
                    Supplier = g.First().Supplier,
                    Category = g.First().Category,
                    moreDetails = g.First().moreDetails,
                    IsGroupHeader = false
                })
                .OrderBy(item => item.ItemName)
                .ThenBy(item => item.moreDetails?.VName ?? "");
                    RightSideTemp2.AddRange(woup2);
                }
                RightSideTable = RightSideTemp2;
            }
            else if (allItemshow)
            {
                // Invoices are sorted by number as text, so "10" comes before "9".
                var groupedByInvoice = rightSideTemp.GroupBy(item => item.InvoiceNo).OrderBy(g => g.Key);
                List<InvoiceReportSingle.InvoiceItemSingleModel> RightSideTemp2 = new();
                foreach (var invGroup in groupedByInvoice)
                {
                    RightSideTemp2.Add(new InvoiceReportSingle.InvoiceItemSingleModel
                    {
                        ItemName = $"Invoice: {invGroup.Key}",
                        ItemId = "",
                        ItemQty = 0,
                        GTotal = 0,
                        Tax = 0,
                        Supplier = "",
                        InvoiceNo = invGroup.Key,
                        IsGroupHeader = true
                    });

                    // Here ItemId is used as stored, not trimmed. Ids that differ only by
                    // surrounding spaces stay as separate rows. InvoiceNo is copied onto each
                    // merged row.
                    var inv = invGroup.GroupBy(item => new
                    {
                        item.ItemId,
                        ItemName = item.ItemName ?? "",
                        VIdx = item.moreDetails?.VIdx ?? 0,
                        VCode = item.moreDetails?.VCode ?? "",
                        VName = item.moreDetails?.VName ?? ""
                    })
                    .Select(g => new InvoiceReportSingle.InvoiceItemSingleModel
                    {
                        Tax = g.First().Tax,
                        ItemId = g.First().ItemId,
                        GTotal = g.Sum(x => x.GTotal),
                        ItemName = g.First().ItemName,
                        ItemQty = g.Sum(x => x.ItemQty),
                        Supplier = g.First().Supplier,
                        Category = g.First().Category,
                        InvoiceNo = g.First().InvoiceNo,
                        moreDetails = g.First().moreDetails,
                        IsGroupHeader = false
                    })
                    .OrderBy(item => item.ItemName)
                    .ThenBy(item => item.moreDetails?.VName ?? "");
                    RightSideTemp2.AddRange(inv);
                }

                RightSideTable = RightSideTemp2;
            }
            else
            {
                // With no grouping mode set, the same merge is applied across all selected items
                // and no header rows are added.
                RightSideTable = rightSideTemp.GroupBy(item => new
                {
                    ItemId = (item.ItemId ?? "").Trim(),
                    ItemName = item.ItemName ?? "",
                    VIdx = item.moreDetails?.VIdx ?? 0,
                    VCode = item.moreDetails?.VCode ?? "",
                    VName = item.moreDetails?.VName ?? ""
                })
                .Select(g => new InvoiceReportSingle.InvoiceItemSingleModel
                {
                    Tax = g.First().Tax,
                    ItemId = g.Key.ItemId.ToString(),
                    GTotal = g.Sum(x => x.GTotal),
                    ItemName = g.First().ItemName,
                    ItemQty = g.Sum(x => x.ItemQty),
                    Supplier = g.First().Supplier,
                    Category = g.First().Category,
                    moreDetails = g.First().moreDetails,
                    IsGroupHeader = false
                })
                .OrderBy(item => item.ItemName)
                .ThenBy(item => item.moreDetails?.VName ?? "")
                .ToList();
            }
            OnPropertyChanged(nameof(RightSideTable));
        }

        public string DateMethod
        {
            get => _dateMethod;
            set
            {
                if (_dateMethod == value) return;
                _dateMethod = value;
                OnPropertyChanged(nameof(DateMethod));
            }
        }

        public DateTime DateFrom
        {
            get => _dateFrom;
            set
            {
                if (_dateFrom == value) return;
                _dateFrom = value;
                OnPropertyChanged(nameof(DateFrom));
                // The closing times depend on the date range, so they are reloaded after each date
                // change while reporting by closing.
                if (ReportByClosing)
                    LoadClosingTimes();
            }
        }

        public DateTime DateTo
        {
            get => _dateTo;
            set
            {
                if (_dateTo == value) return;
                _dateTo = value;
                OnPropertyChanged(nameof(DateTo));
                if (ReportByClosing)
                    LoadClosingTimes();
            }
        }

        public DateTime? TimeFrom
        {
            get => _timeFrom;
            set
            {
                if (_timeFrom == value) return;
                _timeFrom = value;
                OnPropertyChanged(nameof(TimeFrom));
            }
        }

        public DateTime? TimeTo
        {
            get => _timeTo;
            set
            {
                if (_timeTo == value) return;
                _timeTo = value;
                OnPropertyChanged(nameof(TimeTo));
            }
        }

        public string Department
        {
            get => _department;
            set
            {
                if (_department == value) return;
                _department = value;
                OnPropertyChanged(nameof(Department));
            }
        }

        public string Category
        {
            get => _category;
            set
            {
                if (_category == value) return;
                _category = value;
                OnPropertyChanged(nameof(Category));
            }
        }

        public string SubCategory
        {
            get => _subCategory;
            set
            {
                if (_subCategory == value) return;
                _subCategory = value;
                OnPropertyChanged(nameof(SubCategory));
            }
        }

        public string Supplier
        {
            get => _supplier;
            set
            {
                if (_supplier == value) return;
                _supplier = value;
                OnPropertyChanged(nameof(Supplier));
            }
        }

        public string AgentId
        {
            get => _agentId;
            set
            {
                if (_agentId == value) return;
                _agentId = value;
                OnPropertyChanged(nameof(AgentId));
            }
        }

        public string Referrer
        {
            get => _referrer;
            set
            {
                if (_referrer == value) return;
                _referrer = value;
                OnPropertyChanged(nameof(Referrer));
            }
        }

        public string CustomerSearchKey
        {
            get => _customerSearchKey;
            set
            {
                if (_customerSearchKey == value) return;
                _customerSearchKey = value;
                OnPropertyChanged(nameof(CustomerSearchKey));
                // Clearing the search text also clears the selected customer and every customer
                // field.
                if (string.IsNullOrEmpty(value))
                {
                    SelectCustomer = null;
                    Customer = "";
                    CustomerId = "";
                    CustomerName = "";
                }
            }
        }

        public string Table
        {
            get => _table;
            set
            {
                if (_table == value) return;
                _table = value;
                OnPropertyChanged(nameof(Table));
            }
        }

        public string ReportTitle
        {
            get => _reportTitle;
            set
            {
                if (_reportTitle == value) return;
                _reportTitle = value;
                OnPropertyChanged(nameof(ReportTitle));
            }
        }

        public string TaxTextField
        {
            get => _taxTextField;
            set
            {
                if (_taxTextField == value) return;
                _taxTextField = value;
                OnPropertyChanged(nameof(TaxTextField));
            }
        }
        public string VAT
        {
            get => _vat;
            set
            {
                if (_vat == value) return;
                _vat = value;
                OnPropertyChanged(nameof(VAT));
            }
        }

        public bool IsEnableBiller
        {
            get => _isEnableBiller;
            set
            {
                if (_isEnableBiller == value) return;
                _isEnableBiller = value;
                OnPropertyChanged(nameof(IsEnableBiller));
            }
        }
        [DefaultValue("")]
        public string BillerName
        {
            get => _billerName;
            set
            {
                if (_billerName == value) return;
                _billerName = value;
                OnPropertyChanged(nameof(BillerName));
            }
        }

        public string PaymentMethod
        {
            get => _paymentMethod;
            set
            {
                if (_paymentMethod == value) return;
                _paymentMethod = value;
                OnPropertyChanged(nameof(PaymentMethod));
            }
        }

        public string PaymentMethodSerialized
        {
            get => _paymentMethodSerialized;
            set
            {
                if (_paymentMethodSerialized == value) return;
                _paymentMethodSerialized = value;
                OnPropertyChanged(nameof(PaymentMethodSerialized));
            }
        }

        [JsonIgnore]
        public ICommand PaymentMethodFilter => new RelayCommand<PaymentMethodFilterModel>(
            OnPaymentMethodFilterChanged, null);

        /// <summary>
        /// This runs when a payment-method checkbox is toggled. PaymentMethodList must hold exactly
        /// one entry with Value "all". First throws if there is none, and the Count - 1 check
        /// assumes there is only one.
        /// </summary>
        private void OnPaymentMethodFilterChanged(PaymentMethodFilterModel obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj.Value == "all")
            {
                // All() is used only to visit every entry. The lambda always returns true, so the
                // loop never stops early. The "all" entry is set as well.
                PaymentMethodList.All(x => 
                {
                    x.IsSelect = obj.IsSelect;
                    return true;
                });

            }
            var selectedPaymentMethods = PaymentMethodList.Where(x => x.Value != "all" && x.IsSelect).ToList();
            // The "all" flag is recomputed from the other entries. It is ticked only when every
            // other entry is ticked, so unticking one entry also unticks "all".
            var isAllSelected = selectedPaymentMethods.Count == PaymentMethodList.Count - 1;
            PaymentMethodList.First(x => x.Value == "all").IsSelect = isAllSelected;
            // This summary shows "All", "None", or the ticked entries' Content joined by ", ".
            PaymentMethodSerialized = isAllSelected
                ? "All"
                : (selectedPaymentMethods.Count == 0 ? "None" : string.Join(", ", selectedPaymentMethods.Select(x => x.Content)));
        }

        [JsonIgnore]
        public bool IsAllPaymentMethods => PaymentMethodList.First(x => x.Value == "all").IsSelect;

        /// <summary>
        /// This is the in-memory match for a payment code and follows the same rules as
        /// GetPaymentMethodSqlFilter. "All" matches everything, "Due" also accepts "Credit", and an
        /// empty selection matches nothing.
        /// </summary>
        public bool MatchesPaymentMethod(string ccc)
        {
            if (this.IsAllPaymentMethods)
                return true;
            return PaymentMethodList.Any(x =>
                x.IsSelect && x.Value != "all" &&
                (x.Value == "Due" ? (ccc == "Credit" || ccc == "Due") : ccc == x.Value));
        }

        /// <summary>
        /// Builds the SQL fragment that is appended to the query's WHERE clause. It returns an
        /// empty string when "all" is ticked, so no payment condition is added. Otherwise it lists
        /// the ticked values for an IN test on the PayX.ccc field of MoreDetails, with a missing
        /// field read as ''.
        /// </summary>
        public string GetPaymentMethodSqlFilter()
        {
            if (this.IsAllPaymentMethods)
                return string.Empty;
            var values = PaymentMethodList
                .Where(x => x.IsSelect && x.Value != "all")
                .SelectMany(x => x.Value == "Due" ? new[] { "Credit", "Due" } : new[] { x.Value })
                .Select(v => "'" + (v ?? "").Replace("\\", "\\\\").Replace("'", "''") + "'")
                .ToList();
            // With nothing ticked, the filter must still exclude every row rather than vanish. An
            // empty IN () list is a syntax error, so a single placeholder value is used instead.
            if (values.Count == 0)
                return " AND COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') IN ('__NONE__') ";
            return " AND COALESCE(m.`MoreDetails`->>'$.PayX.ccc','') IN (" + string.Join(", ", values) + ") ";
        }

        public string Floor
        {
            get => _floor;
            set
            {
                if (_floor == value) return;
                _floor = value;
                OnPropertyChanged(nameof(Floor));
            }
        }

        public CustomerModel? SelectCustomer
        {
            get => _selectCustomer;
            set
            {
                if (value == null)
                {
                    if (_selectCustomer == null) return;
                    // The field is cleared before CustomerSearchKey is reset. That setter then
                    // sets SelectCustomer to null again, which returns early here and does not
                    // loop.
                    _selectCustomer = null;
                    OnPropertyChanged(nameof(SelectCustomer));
                    Customer = "";
                    CustomerId = "";
                    CustomerName = "";
                    CustomerSearchKey = string.Empty;
                    OnPropertyChanged(nameof(Customer));
                    OnPropertyChanged(nameof(CustomerId));
                    OnPropertyChanged(nameof(CustomerName));
                    return;
                }

                var selectCustomerCopy = value.ShallowCopy();
                // A customer with the same id and Name as the current one does nothing and raises
                // no notifications.
                if (_selectCustomer != null && _selectCustomer.id == selectCustomerCopy.id && _selectCustomer.Name == selectCustomerCopy.Name) return;
                _selectCustomer = selectCustomerCopy;
                OnPropertyChanged(nameof(SelectCustomer));
                Customer = selectCustomerCopy.Name;
                CustomerName = selectCustomerCopy.Name;
                CustomerId = selectCustomerCopy.id;
                OnPropertyChanged(nameof(Customer));
                OnPropertyChanged(nameof(CustomerId));
                OnPropertyChanged(nameof(CustomerName));
            }
        }
        public ICommand SearchKeyDownCommand => new RelayCommand(onSearchKeyDown);

        private void onSearchKeyDown(object e)
        {
            // Any key press in the search box drops the selected customer, so a new search starts
            // from no selection.
            SelectCustomer = null;
        }

        public string Customer
        {
            get => _customer;
            set
            {
                if (_customer == value) return;
                _customer = value;
                OnPropertyChanged(nameof(Customer));
            }
        }

        public string CustomerId
        {
            get => _customerId;
            set
            {
                if (_customerId == value) return;
                _customerId = value;
                OnPropertyChanged(nameof(CustomerId));
            }
        }

        public string OrderType
        {
            get => _orderType;
            set
            {
                if (_orderType == value) return;
                _orderType = value;
                OnPropertyChanged(nameof(OrderType));
                // These run only when the value actually changes, after the notification has been
                // raised.
                this.ReloadInvoiceReportUI();
                inputChange();
            }
        }

        public List<StringContentStringValueModel> OrderTypesList
        {
            get => _orderTypesList;
            set
            {
                // Only a different list instance triggers a notification; changing the current
                // list in place does not. A null is stored as an empty list.
                if (ReferenceEquals(_orderTypesList, value)) return;
                _orderTypesList = value ?? new List<StringContentStringValueModel>();
                OnPropertyChanged(nameof(OrderTypesList));
            }
        }

        /// <summary>
        /// "All" (value "all") is always the first entry. POS order types use their Key as the
        /// value. Delivery-platform entries are added only when enabled in settings, with the
        /// display text and value the same.
        /// </summary>
        private void BuildOrderTypesListFromPos()
        {
            var list = new List<StringContentStringValueModel>();
            list.Add(new StringContentStringValueModel { Content = "All", Value = "all" });
            var posList = PelbevanPref._orgRules?.POS?.OrderTypeList;
            if (posList != null)
            {
                foreach (var item in posList)
                {
                    list.Add(new StringContentStringValueModel
                    {
                        Content = item.DisplayName,
                        Value = item.Key
                    });
                }
            }
            var ecom = SettingsModel._PelbevanSet.ecom;
            if (ecom?.Swiggy == true)
                list.Add(new StringContentStringValueModel { Content = "Swiggy", Value = "Swiggy" });
            if (ecom?.Zomato == true)
                list.Add(new StringContentStringValueModel { Content = "Zomato", Value = "Zomato" });
            OrderTypesList = list;
        }

        private static bool HasEcomOrderTypes()
        {
            var ecom = SettingsModel._PelbevanSet.ecom;
            return ecom?.Swiggy == true || ecom?.Zomato == true;
        }

        /// <summary>
        /// This comparison ignores case, while the values added in BuildOrderTypesListFromPos are
        /// written exactly as "Swiggy" and "Zomato".
        /// </summary>
        private static bool IsEcomOrderType(string orderType)
        {
            return string.Equals(orderType, "Swiggy", StringComparison.OrdinalIgnoreCase)
                || string.Equals(orderType, "Zomato", StringComparison.OrdinalIgnoreCase);
        }

        public string SearchKey
        {
            get => _searchKey;
            set
            {
                if (_searchKey == value) return;
                _searchKey = value;
                OnPropertyChanged(nameof(SearchKey));
            }
        }

    }
}
