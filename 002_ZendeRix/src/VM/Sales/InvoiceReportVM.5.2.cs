/*
 * Holds the filter state of an invoice report and builds its right-side item table and SQL filter
 * fragments. LoadRightSideList flattens the item lists of InvoiceReportMain, optionally for one
 * invoice only. It then regroups them by category, by invoice, or as one flat list, and raises the
 * change notice for RightSideTable itself. Most filter properties are change-notifying setters
 * with no side effects; DateFrom, DateTo, OrderType and the customer properties also call other
 * members or clear one another. GetRefSqlFilter and GetEditedInvoiceSqlFilter return fragments
 * starting with " AND " for appending to a WHERE clause, built from ReportByClosing, allshow, the
 * selected closing times, ShowEditedInvoices and Table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using static ZendeRix.Models.SalesModel.InvMoreDetails;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Source rows for the right-side table; LoadRightSideList only reads it and never changes
        /// it.
        /// </summary>
        public IEnumerable<InvoiceReportSingle> InvoiceReportMain { get; }
        /// <summary>
        /// The setter raises no change notice, so LoadRightSideList raises one itself after
        /// assigning a new list.
        /// </summary>
        public IEnumerable<InvoiceReportSingle.InvoiceItemSingleModel> RightSideTable { get; set; }

        /// <summary>
        /// allItemshowDept is checked before allItemshow in LoadRightSideList, so when both are
        /// true the category grouping wins. These flags raise no notice and trigger no reload when
        /// changed.
        /// </summary>
        public bool allItemshow { get; set; }
        public bool allItemshowDept { get; set; }
        public bool allshow { get; set; }
        public bool ShowEditedInvoices { get; set; }
        /// <summary>
        /// Read by the DateFrom and DateTo setters and by GetRefSqlFilter to switch between
        /// filtering on closing references and on rows with no reference.
        /// </summary>
        public bool ReportByClosing { get; set; }

        /// <summary>
        /// A null or empty InvoiceNo takes every invoice; otherwise only items of invoices with
        /// that number. Each mode merges rows that share item id, name and variant (VIdx, VCode,
        /// VName), sums ItemQty and GTotal, and takes Tax, Supplier, Category and moreDetails from
        /// the first row of the group.
        /// </summary>
        public void LoadRightSideList(string InvoiceNo = "")
        {
            // When no invoice matches, dt is empty and the table becomes an empty list with no
            // header rows.
            var dt = string.IsNullOrEmpty(InvoiceNo) ? InvoiceReportMain.SelectMany(invoice => invoice.InvoiceItemList).ToList()
                : InvoiceReportMain.Where(x => x.InvoiceNo == InvoiceNo).SelectMany(invoice => invoice.InvoiceItemList).ToList();
            if (allItemshowDept)
            {
                // Null, empty and whitespace-only categories all fall into one "Uncategorized"
                // group, and groups are ordered by that key.
                var groupedData = dt
                    .GroupBy(item =>
                        string.IsNullOrWhiteSpace(item.Category) ? "Uncategorized" : item.Category
                    )
                    .OrderBy(g => g.Key)
                    .ToList();

                List<InvoiceReportSingle.InvoiceItemSingleModel> result = new();
                // Each category adds one header row (IsGroupHeader true, zero totals) followed by
                // its merged item rows.
                foreach (var group in groupedData)
                {
                    // Add category header row
                    result.Add(new InvoiceReportSingle.InvoiceItemSingleModel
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

                    // The key uses the converted ItemId, and that converted value is written back
                    // as ItemId. Example: two rows of the same item and variant with qty 2 and 3
                    // and GTotal 20 and 30 become one row with qty 5 and GTotal 50.
                    var groupedItems = from x in @group
                                       group x by new
                                       {
                                           ItemId = ZendeRixHelper.ConvertToInt(x.ItemId),
                                           ItemName = x.ItemName ?? "",
                                           VIdx = x.moreDetails?.VIdx ?? 0,
                                           VCode = x.moreDetails?.VCode ?? "",
                                           VName = x.moreDetails?.VName ?? ""
                                       } into g
                                       select new InvoiceReportSingle.InvoiceItemSingleModel
                                       {
                                           // Tax is taken from the first row, not summed, so
                                           // merged rows show the first row's tax only.
                                           Tax = g.First().Tax,
                                           ItemId = g.Key.ItemId.ToString(),
                                           GTotal = g.Sum(x => x.GTotal),
                                           ItemName = g.First().ItemName,
                                           ItemQty = g.Sum(x => x.ItemQty),
                                           Supplier = g.First().Supplier,
                                           Category = g.First().Category,
                                           moreDetails = g.First().moreDetails,
                                           IsGroupHeader = false
                                       };


                    // Sort items within the group alphabetically
                    var sortedGroupedItems = groupedItems.OrderBy(item => item.ItemName).ThenBy(item => item.moreDetails?.VName ?? "");

                    // Within a category, items are ordered by name, then by variant name, with a
                    // missing variant sorting as an empty string.
                    result.AddRange(sortedGroupedItems);
                }



                RightSideTable = result;
            }
            else if (allItemshow)
            {

                // Invoice numbers are ordered as strings, so "10" comes before "9".
                var groupedData = dt
                    .GroupBy(item => item.InvoiceNo)
                    .OrderBy(g => g.Key)
                    .ToList();

                List<InvoiceReportSingle.InvoiceItemSingleModel> result = new();
                foreach (var group in groupedData)
                {
                    // Add InvoiceNo header row
                    result.Add(new InvoiceReportSingle.InvoiceItemSingleModel
                    {
                        ItemName = "Invoice: " + group.Key,
                        ItemId = "",
                        ItemQty = 0,
                        GTotal = 0,
                        Tax = 0,
                        Supplier = "",
                        InvoiceNo = group.Key,
                        IsGroupHeader = true
                    });

                    // Unlike the other two branches, this key uses the raw ItemId string, so ids
                    // that differ only in text form stay as separate rows.
                    var groupedItems = from item in @group
                                       group item by new
                                       {
                                           ItemId = item.ItemId,
                                           ItemName = item.ItemName ?? "",
                                           VIdx = item.moreDetails?.VIdx ?? 0,
                                           VCode = item.moreDetails?.VCode ?? "",
                                           VName = item.moreDetails?.VName ?? ""
                                       } into g
                                       select new InvoiceReportSingle.InvoiceItemSingleModel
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
                                       };

                    // Sort items within the group alphabetically
                    var sortedGroupedItems = groupedItems.OrderBy(item => item.ItemName).ThenBy(item => item.moreDetails?.VName ?? "");

                    result.AddRange(sortedGroupedItems);
                }

                RightSideTable = result;
            }
            else
            {
                // Flat mode adds no header rows and merges the same item across all selected
                // invoices before sorting by name and variant name.
                var data = (from item in dt
                            group item by new
                            {
                                ItemId = ZendeRixHelper.ConvertToInt(item.ItemId),
                                ItemName = item.ItemName ?? "",
                                VIdx = item.moreDetails?.VIdx ?? 0,
                                VCode = item.moreDetails?.VCode ?? "",
                                VName = item.moreDetails?.VName ?? ""
                            } into grouped
                            select new InvoiceReportSingle.InvoiceItemSingleModel()
                            {
                                Tax = grouped.First().Tax,
                                ItemId = grouped.Key.ItemId.ToString(),
                                GTotal = grouped.Sum(x => x.GTotal),
                                ItemName = grouped.First().ItemName,
                                ItemQty = grouped.Sum(x => x.ItemQty),
                                Supplier = grouped.First().Supplier,
                                Category = grouped.First().Category,
                                moreDetails = grouped.First().moreDetails,
                                IsGroupHeader = false
                            })
                            .OrderBy(item => item.ItemName)
                            .ThenBy(item => item.moreDetails?.VName ?? "")
                            .ToList();

                RightSideTable = data;
            }
            // Needed because the RightSideTable setter does not notify; without it the bound table
            // would keep showing the old list.
            OnPropertyChanged("RightSideTable");
        }


        string _dateMethod;
        public string DateMethod
        {
            get { return _dateMethod; }
            set
            {
                if (_dateMethod == value) return;
                _dateMethod = value;
                OnPropertyChanged(nameof(DateMethod));
            }
        }


        /// <summary>
        /// An unchanged date returns early, so LoadClosingTimes is not called again. The change
        /// notice is raised before the call.
        /// </summary>
        DateTime _dateFrom;
        public DateTime DateFrom
        {
            get { return _dateFrom; }
            set
            {
                if (_dateFrom == value) return;
                _dateFrom = value;
                OnPropertyChanged(nameof(DateFrom));
                if (ReportByClosing)
                    LoadClosingTimes();
            }
        }

        /// <summary>
        /// Same rule as DateFrom: only a real change, with ReportByClosing set, calls
        /// LoadClosingTimes.
        /// </summary>
        DateTime _dateTo;
        public DateTime DateTo
        {
            get { return _dateTo; }
            set
            {
                if (_dateTo == value) return;
                _dateTo = value;
                OnPropertyChanged(nameof(DateTo));
                if (ReportByClosing)
                    LoadClosingTimes();
            }
        }

        /// <summary>
        /// Nullable equality treats null and null as equal, so clearing an already empty time
        /// raises nothing.
        /// </summary>
        DateTime? _timeFrom = null;
        public DateTime? TimeFrom
        {
            get { return _timeFrom; }
            set
            {
                if (_timeFrom == value) return;
                _timeFrom = value;
                OnPropertyChanged(nameof(TimeFrom));
            }
        }

        DateTime? _timeTo;
        public DateTime? TimeTo
        {
            get { return _timeTo; }
            set
            {
                if (_timeTo == value) return;
                _timeTo = value;
                OnPropertyChanged(nameof(TimeTo));
            }
        }

        string _department;
        public string Department
        {
            get { return _department; }
            set
            {
                if (_department == value) return;
                _department = value;
                OnPropertyChanged(nameof(Department));
            }
        }

        string _category;
        public string Category
        {
            get { return _category; }
            set
            {
                if (_category == value) return;
                _category = value;
                OnPropertyChanged(nameof(Category));
            }
        }

        string _subCategory;
        public string SubCategory
        {
            get { return _subCategory; }
            set
            {
                if (_subCategory == value) return;
                _subCategory = value;
                OnPropertyChanged(nameof(SubCategory));
            }
        }

        string _supplier;
        public string Supplier
        {
            get { return _supplier; }
            set
            {
                if (_supplier == value) return;
                _supplier = value;
                OnPropertyChanged(nameof(Supplier));
            }
        }

        string _agentId;
        public string AgentId
        {
            get { return _agentId; }
            set
            {
                if (_agentId == value) return;
                _agentId = value;
                OnPropertyChanged(nameof(AgentId));
            }
        }

        string _referrer;
        public string Referrer
        {
            get { return _referrer; }
            set
            {
                if (_referrer == value) return;
                _referrer = value;
                OnPropertyChanged(nameof(Referrer));
            }
        }

        /// <summary>
        /// Clearing the search text (null or empty) also clears the selected customer and every
        /// customer field.
        /// </summary>
        private string _customerSearchKey;
        public string CustomerSearchKey
        {
            get { return _customerSearchKey; }
            set
            {
                if (_customerSearchKey == value) return;
                _customerSearchKey = value;
                OnPropertyChanged("CustomerSearchKey");

                // Trace: setting "" calls SelectCustomer = null. That setter sets
                // CustomerSearchKey back to string.Empty, which equals the stored "" and returns
                // at once, so there is no loop.
                if (string.IsNullOrEmpty(value))
                {
                    SelectCustomer = null;
                    Customer = "";
                    CustomerId = "";
                    CustomerName = "";
                }
            }
        }


        /// <summary>
        /// Starts as "" rather than null; GetEditedInvoiceSqlFilter escapes it and compares it with
        /// md.`Table`.
        /// </summary>
        string _table = "";
        public string Table
        {
            get { return _table; }
            set
            {
                if (_table == value) return;
                _table = value;
                OnPropertyChanged("Table");
            }
        }

        string _reportTitle;
        public string ReportTitle
        {
            get { return _reportTitle; }
            set
            {
                if (_reportTitle == value) return;
                _reportTitle = value;
                OnPropertyChanged("ReportTitle");
            }
        }

        string _taxTextField;
        public string TaxTextField
        {
            get { return _taxTextField; }
            set
            {
                if (_taxTextField == value) return;
                _taxTextField = value;
                OnPropertyChanged("TaxTextField");
            }
        }

        string _vat;
        public string VAT
        {
            get { return _vat; }
            set
            {
                if (_vat == value) return;
                _vat = value;
                OnPropertyChanged(nameof(VAT));
            }
        }

        bool _isEnableBiller;
        public bool IsEnableBiller
        {
            get { return _isEnableBiller; }
            set
            {
                if (_isEnableBiller == value) return;
                _isEnableBiller = value;
                OnPropertyChanged(nameof(IsEnableBiller));
            }
        }

        /// <summary>
        /// The DefaultValue attribute matches the "" field initializer.
        /// </summary>
        string _billerName = "";
        [System.ComponentModel.DefaultValue("")]
        public string BillerName
        {
            get { return _billerName; }
            set
            {
                if (_billerName == value) return;
                _billerName = value;
                OnPropertyChanged(nameof(BillerName));
            }
        }

        string _paymentMethod;
        public string PaymentMethod
        {
            get { return _paymentMethod; }
            set
            {
                if (_paymentMethod == value) return;
                _paymentMethod = value;
                OnPropertyChanged(nameof(PaymentMethod));
            }
        }

        string _floor;
        public string Floor
        {
            get { return _floor; }
            set
            {
                if (_floor == value) return;
                _floor = value;
                OnPropertyChanged(nameof(Floor));
            }
        }

        /// <summary>
        /// Setting null clears the customer fields and search text; setting a customer copies its
        /// Name and id into Customer, CustomerName and CustomerId.
        /// </summary>
        CustomerModel _selectCustomer;
        public CustomerModel SelectCustomer
        {
            get { return _selectCustomer; }
            set
            {
                // An already-null selection returns early, which stops repeated clears from
                // raising notices or re-entering CustomerSearchKey.
                if (value == null)
                {
                    if (_selectCustomer == null) return;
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
                // Stores the result of ShallowCopy rather than the passed instance.
                CustomerModel newItem = value.ShallowCopy();
                // Matching id and Name count as the same customer, so other differences in the
                // passed object are ignored and nothing is raised.
                if (_selectCustomer != null && _selectCustomer.id == newItem.id && _selectCustomer.Name == newItem.Name) return;
                _selectCustomer = newItem;
                OnPropertyChanged(nameof(SelectCustomer));
                // Customer and CustomerName both receive the name; CustomerId receives id.
                Customer = newItem.Name;
                CustomerName = newItem.Name;
                CustomerId = newItem.id;
                // These extra notices fire even when the Customer and CustomerId setters returned
                // early because their values were equal.
                OnPropertyChanged(nameof(Customer));
                OnPropertyChanged(nameof(CustomerId));
                OnPropertyChanged(nameof(CustomerName));
            }
        }

        string _customer;
        public string Customer
        {
            get { return _customer; }
            set
            {
                if (_customer == value) return;
                _customer = value;
                OnPropertyChanged(nameof(Customer));
            }
        }

        string _customerId;
        public string CustomerId
        {
            get { return _customerId; }
            set
            {
                if (_customerId == value) return;
                _customerId = value;
                OnPropertyChanged(nameof(CustomerId));
            }
        }

        /// <summary>
        /// Only a real change reaches ReloadInvoiceReportUI and then inputChange, in that order,
        /// after the change notice.
        /// </summary>
        string _orderType;
        public string OrderType
        {
            get { return _orderType; }
            set
            {
                if (_orderType == value) return;
                _orderType = value;
                OnPropertyChanged(nameof(OrderType));
                ReloadInvoiceReportUI();
                inputChange();
            }
        }

        /// <summary>
        /// Equality is by reference. Assigning null while a list is stored replaces it with a new
        /// empty list; assigning null while the field is already null returns early and leaves it
        /// null.
        /// </summary>
        List<StringContentStringValueModel> _orderTypesList;
        public List<StringContentStringValueModel> OrderTypesList
        {
            get { return _orderTypesList; }
            set
            {
                if (_orderTypesList == value) return;
                _orderTypesList = value ?? new List<StringContentStringValueModel>();
                OnPropertyChanged(nameof(OrderTypesList));
            }
        }

        /// <summary>
        /// Builds the order types list from POS.OrderTypeList, starting with an "All" entry.
        /// </summary>
        private void BuildOrderTypesListFromPos()
        {
            // "All" (value "all") always comes first. POS order types follow in their source
            // order, using DisplayName as Content and Key as Value.
            var opts = new List<StringContentStringValueModel>
            {
                new StringContentStringValueModel { Content = "All", Value = "all" }
            };
            // If the org rules, POS section or list is missing, the list holds only the "All"
            // entry.
            var posList = PelbevanPref._orgRules?.POS?.OrderTypeList;
            if (posList != null)
            {
                foreach (var item in posList)
                {
                    opts.Add(new StringContentStringValueModel
                    {
                        Content = item.DisplayName,
                        Value = item.Key
                    });
                }
            }
            // A new list instance always differs by reference, so the setter always raises its
            // notice here.
            OrderTypesList = opts;
        }

        string _searchKey;
        public string SearchKey
        {
            get { return _searchKey; }
            set
            {
                if (_searchKey == value) return;
                _searchKey = value;
                OnPropertyChanged(nameof(SearchKey));
            }
        }





        /// <summary>
        /// Each read builds a new command. Running it ignores its parameter and clears the selected
        /// customer, which also clears the customer fields and search text.
        /// </summary>
        public ICommand SearchKeyDownCommand
        {
            get
            {
                return new RelayCommand((e) =>
                {
                    SelectCustomer = null;
                }, null);
            }
        }

        /// <summary>
        /// Summary text for the closing-time choice, produced by BuildClosingTimeSerialized.
        /// </summary>
        string _closingTimeSerialized;
        public string ClosingTimeSerialized
        {
            get { return _closingTimeSerialized; }
            set
            {
                if (_closingTimeSerialized == value) return;
                _closingTimeSerialized = value;
                OnPropertyChanged("ClosingTimeSerialized");
            }
        }

        /// <summary>
        /// JsonIgnore keeps this command out of JSON serialization of the view model; each read
        /// creates a new command.
        /// </summary>
        [JsonIgnore]
        public ICommand ClosingTimeFilter => new RelayCommand<ClosingTimeModel>(OnClosingTimeFilterChanged, null);
        /// <summary>
        /// Contains no await, so it runs to completion synchronously on the calling thread.
        /// </summary>
        private async void OnClosingTimeFilterChanged(ClosingTimeModel obj)
        {
            if (obj == null) return;
            // Toggling the "All" entry copies its IsSelect to every entry, "All" included, so all
            // entries end up checked or all unchecked.
            if (obj.ClosingTime == "All")
            {
                // All is used only to visit each entry; the lambda returns true so no entry is
                // skipped.
                ClosingTimeList.All(x => { x.IsSelect = obj.IsSelect; return true; });
            }
            else
            {
                // Any change to a specific time unchecks "All", so "All" is never left checked
                // beside a partial choice.
                var allItem = ClosingTimeList.FirstOrDefault(x => x.ClosingTime == "All");
                if (allItem != null) allItem.IsSelect = false;
            }

            ClosingTimeSerialized = BuildClosingTimeSerialized();
            // Raised again even though the setter already notified when the text changed, so
            // listeners refresh even when the text is the same.
            OnPropertyChanged(nameof(ClosingTimeSerialized));
        }

        /// <summary>
        /// "All" wins when it is checked; otherwise the result depends on how many specific times
        /// are checked, in list order. Example: none gives "None", one "A" gives "A", and "A", "B",
        /// "C" give "A +2 more".
        /// </summary>
        private string BuildClosingTimeSerialized()
        {
            if (ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime == "All"))
                return "All";

            var selected = ClosingTimeList.Where(x => x.IsSelect && x.ClosingTime != "All").ToList();
            if (selected.Count == 0)
                return "None";
            if (selected.Count == 1)
                return selected[0].ClosingTime;

            return $"{selected[0].ClosingTime} +{selected.Count - 1} more";
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a value can sit inside a quoted SQL literal.
        /// Example: a'b\c becomes a''b\\c; null becomes an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''") ?? string.Empty;
        }

        /// <summary>
        /// The result always starts and ends with a space, so it can be appended directly to a
        /// WHERE clause.
        /// </summary>
        public string GetRefSqlFilter(string tableAlias = "s")
        {
            // An empty alias gives the bare `Ref` column; the default "s" gives s.`Ref`.
            var refColumn = string.IsNullOrEmpty(tableAlias) ? "`Ref`" : $"{tableAlias}.`Ref`";
            // By closing: rows whose Ref is one of the selected times, or any non-empty Ref when
            // none are selected.
            if (ReportByClosing && !allshow)
            {
                var selected = GetSelectedClosingTimes();
                if (selected.Count > 0)
                {
                    var vals = string.Join(", ", selected.Select(x => $"'{EscapeSqlLiteral(x)}'"));
                    return $" AND {refColumn} IN ({vals}) ";
                }
                return $" AND {refColumn} != '' ";
            }

            // Not by closing: only rows with an empty or NULL Ref.
            if (!ReportByClosing && !allshow)
            {
                return $" AND ({refColumn} = '' OR {refColumn} IS NULL) ";
            }

            // With allshow set, no Ref filter is applied at all.
            return string.Empty;
        }

        /// <summary>
        /// Edited means at least two history entries whose last two modes are equal under ordinal
        /// comparison. Example: modes A, B, B give true; A, B give false; null details or a single
        /// entry give false.
        /// </summary>
        public static bool IsEditedInvoiceByHistory(InvMoreDetails? details)
        {
            var history = details?.Orderx?.History;
            if (history == null || history.Count <= 1)
                return false;

            return string.Equals(history[^1].mode, history[^2].mode, StringComparison.Ordinal);
        }

        /// <summary>
        /// Read from the access limits on every get, so a permission change takes effect on the
        /// next filter build.
        /// </summary>
        [JsonIgnore]
        public bool CanViewEditedInvoices => PelbevanPref._accessLimit.sales.editedInvView;

        /// <summary>
        /// Returns an empty string unless ShowEditedInvoices is set and the user may view edited
        /// invoices. Otherwise it adds an EXISTS test on moredetails that repeats
        /// IsEditedInvoiceByHistory in SQL.
        /// </summary>
        public string GetEditedInvoiceSqlFilter(string tableAlias = "s")
        {
            if (!ShowEditedInvoices || !CanViewEditedInvoices)
                return string.Empty;

            // The invoice number column follows the same alias rule as GetRefSqlFilter.
            var invoiceNoColumn = string.IsNullOrEmpty(tableAlias) ? "`InvoiceNo`" : $"{tableAlias}.`InvoiceNo`";
            // Only with an alias is md.`mode` also matched to that table's invoicetype. In the
            // JSON test, JSON_VALID skips malformed rows, COALESCE turns a missing History into
            // length 0, and the last two entries are read at indexes length-1 and length-2.
            var historyTypeFilter = string.IsNullOrEmpty(tableAlias) ? "" : $" AND md.`mode` = {tableAlias}.`invoicetype` ";

            // Use the same semantics as IsEditedInvoiceByHistory:
            // edited when at least 2 history entries exist and last two modes are equal.
            return $" AND EXISTS (SELECT 1 FROM moredetails md WHERE md.`RefNo` = {invoiceNoColumn} AND md.`Table` = '{EscapeSqlLiteral(Table)}'{historyTypeFilter} " +
                   "AND JSON_VALID(md.`MoreDetails`) " +
                   "AND COALESCE(JSON_LENGTH(md.`MoreDetails`->'$.Orderx.History'), 0) > 1 " +
                   "AND JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, CONCAT('$.Orderx.History[', JSON_LENGTH(md.`MoreDetails`->'$.Orderx.History') - 1, '].mode'))) = " +
                   "JSON_UNQUOTE(JSON_EXTRACT(md.`MoreDetails`, CONCAT('$.Orderx.History[', JSON_LENGTH(md.`MoreDetails`->'$.Orderx.History') - 2, '].mode')))) ";
        }
    }
}
