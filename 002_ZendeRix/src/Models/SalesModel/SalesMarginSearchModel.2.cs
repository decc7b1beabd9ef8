/*
 * View-model state for a sales margin report: a date range, a grouping choice, an agent filter and
 * a three-level category filter (department, main, sub) over the raw rows in SalesProfitList.
 * FilterSalesProfitList narrows and groups those rows lazily, and QueryResultView turns the result
 * into a DataTable whose columns depend on the grouping. Choosing "Item Group" in ProfitgpCombo
 * calls LoadCat, which fills DeptCombo and then calls LoadMainCat, which calls LoadSubCat; each
 * list puts a checked "All" entry at index 0. Per-list handlers keep "All" in step with the other
 * entries. The summary totals are rounded to the currency's decimal places.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using HrmModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.VM.Sales;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;

namespace ZendeRix.Models.SalesModel
{
    public partial class SalesMarginSearchModel : ObservableObject
    {
        #region Properties........................>

        /// <summary>
        /// Starts at whatever ZendeRixHelper.GetReportStartDate returns for the current moment;
        /// ToDate below starts at the current moment. Both setters skip the notification when the
        /// value is unchanged.
        /// </summary>
        private DateTime _FromDate = ZendeRixHelper.GetReportStartDate(DateTime.Now);
        public DateTime FromDate
        {
            get => _FromDate;
            set { if (_FromDate == value) return; _FromDate = value; OnPropertyChanged(); }
        }

        private DateTime _ToDate = DateTime.Now;
        public DateTime ToDate
        {
            get => _ToDate;
            set { if (_ToDate == value) return; _ToDate = value; OnPropertyChanged(); }
        }
        //......................................

        private List<string> _checkedCat = [];
        /// <summary>
        /// The setter compares references, so assigning a new list always notifies, while changing
        /// the existing list in place notifies nothing. Besides itself it raises the joined-string
        /// property and QueryResultView, so a bound grid rebuilds its table from the new selection.
        /// </summary>
        public List<string> CheckedCat
        {
            get => _checkedCat;
            set
            {
                if (_checkedCat == value) return;
                _checkedCat = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CombainedCheckedCategories));
                OnPropertyChanged(nameof(QueryResultView));
            }
        }

        //......................................

        private List<string> _checkedMainCat = [];
        /// <summary>
        /// Works like CheckedCat but for the main-category level; LoadMainCat assigns it and
        /// ResetCategoryFilters replaces it with an empty list.
        /// </summary>
        public List<string> CheckedMainCat
        {
            get => _checkedMainCat;
            set
            {
                if (_checkedMainCat == value) return;
                _checkedMainCat = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CombainedCheckedMainCategories));
                OnPropertyChanged(nameof(QueryResultView));
            }
        }

        //......................................

        private List<string> _checkedSubCat = [];
        /// <summary>
        /// Works like CheckedCat for the sub-category level; LoadSubCat assigns it from the checked
        /// sub-category entries.
        /// </summary>
        public List<string> CheckedSubCat
        {
            get => _checkedSubCat; set
            {
                if (_checkedSubCat == value) return;
                _checkedSubCat = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CombainedCheckedSubCategories));
                OnPropertyChanged(nameof(QueryResultView));
            }
        }
        //......................................

        [JsonIgnore] public bool AllCategory { get; set; }
        /// <summary>
        /// These flags and AllCategory above are marked JsonIgnore, so Newtonsoft.Json leaves them
        /// out when serializing this model.
        /// </summary>
        [JsonIgnore] public bool AllMainCategory { get; set; }
        [JsonIgnore] public bool AllSubCategory { get; set; }

        /// <summary>
        /// The toolkit source generator turns this field into a public AllSubCat property that
        /// raises change notification; the two fields below become AllCat and AllmainCat in the
        /// same way.
        /// </summary>
        [ObservableProperty]
        private bool _allSubCat;

        [ObservableProperty]
        private bool _allCat;

        [ObservableProperty]
        private bool _allmainCat;

        /// <summary>
        /// Joins the checked department names with commas, for example ["All","Bakery"] gives
        /// "All,Bakery"; a null or empty list gives an empty string. FilterSalesProfitList splits
        /// this string on commas, so a name that itself contains a comma comes back as separate
        /// pieces.
        /// </summary>
        public string CombainedCheckedCategories
        {
            get
            {
                if (CheckedCat == null || CheckedCat.Count == 0)
                    return string.Empty;
                return string.Join(",", CheckedCat);
            }
        }

        /// <summary>
        /// Same join for main categories; the result is split again in FilterSalesProfitList.
        /// </summary>
        public string CombainedCheckedMainCategories
        {
            get
            {
                if (CheckedMainCat == null || CheckedMainCat.Count == 0)
                    return string.Empty;
                return string.Join(",", CheckedMainCat);
            }
        }

        /// <summary>
        /// Same join for sub categories; the result is split again in FilterSalesProfitList.
        /// </summary>
        public string CombainedCheckedSubCategories
        {
            get
            {
                if (CheckedSubCat == null || CheckedSubCat.Count == 0)
                    return string.Empty;
                return string.Join(",", CheckedSubCat);
            }
        }

        //......................................

        private bool _DeptVis;
        /// <summary>
        /// True only while "Item Group" is selected; GroupItemCheck sets it, which lets the view
        /// show the department picker.
        /// </summary>
        public bool DeptVis
        {
            get => _DeptVis;
            set { if (_DeptVis == value) return; _DeptVis = value; OnPropertyChanged(); }
        }

        //......................................

        private bool _AllmainCatVis;
        /// <summary>
        /// LoadCat and GroupItemCheck both reset this to false.
        /// </summary>
        public bool AllmainCatVis
        {
            get => _AllmainCatVis;
            set { if (_AllmainCatVis == value) return; _AllmainCatVis = value; OnPropertyChanged(); }
        }

        //......................................

        private bool _AllsubCatVis;
        /// <summary>
        /// LoadMainCat and GroupItemCheck both reset this to false.
        /// </summary>
        public bool AllsubCatVis
        {
            get => _AllsubCatVis;
            set { if (_AllsubCatVis == value) return; _AllsubCatVis = value; OnPropertyChanged(); }
        }
        //......................................

        public async Task LoadCat()
        {
            // The category source must finish loading first, because DepartmentList and, later,
            // CategoryList and SubCategoryList are read straight from it.
            await ItemsModel._itemCategory.LoadCategories();
            // Clearing first and then adding "All" keeps "All" at index 0. OnDeptChanged relies on
            // this position when it skips the first entry to check the rest.
            DeptCombo?.Clear();

            DeptCombo?.Add(new CategoryItem { Name = "All", IsChecked = true });

            if (ItemsModel._itemCategory.DepartmentList.Count > 0)
            {
                foreach (var item in ItemsModel._itemCategory.DepartmentList)
                {
                    // Every department starts checked, so the first load selects everything.
                    DeptCombo?.Add(new CategoryItem { Name = item.Category.ToString(), IsChecked = true });
                }
            }

            // The handler is attached after each item was created with IsChecked already true, so
            // the initial values fire no DeptChanged events. The "All" entry is wired as well.
            foreach (var cat in DeptCombo)
            {
                cat.DeptChanged += OnDeptChanged; // register
            }


            // This is a snapshot of the checked names taken at load time, and it includes "All".
            // For example, with departments Bakery and Dairy it becomes ["All","Bakery","Dairy"].
            CheckedCat = DeptCombo?.Where(x => x.IsChecked).Select(x => x.Name).ToList();

            // "All" is always checked at this point, so the count is at least one and LoadMainCat
            // always runs. LoadMainCat contains no await, so it runs to completion, including its
            // call to LoadSubCat, before this call returns.
            if (CheckedCat?.Count > 0)
            {
                var catChecklist = string.Join(",", CheckedCat);
                LoadMainCat(catChecklist);
            }

            AllmainCatVis = false;
        }

        /// <summary>
        /// Re-entrancy guard. Setting IsChecked inside the handler raises DeptChanged again, and
        /// this flag makes any nested call return at once.
        /// </summary>
        private bool _isBulkUpdating = false;
        /// <summary>
        /// Keeps the "All" entry and the departments consistent. If "All" is toggled, every entry
        /// is set to its new state. If any other entry changes, "All" becomes checked only when
        /// every other entry is checked. For example, with Bakery and Dairy both checked,
        /// unchecking Dairy turns "All" off; checking it again turns "All" back on. Only IsChecked
        /// flags change here, and the DeptCombo notification lets bound views re-read the
        /// collection.
        /// </summary>
        private void OnDeptChanged(CategoryItem changedItem)
        {
            if (_isBulkUpdating) return;

            _isBulkUpdating = true;

            if (changedItem.Name == "All")
            {
                bool isAllChecked = changedItem.IsChecked;

                foreach (var cat in DeptCombo)
                {
                    // Detaching before the assignment stops this item from calling back into the
                    // handler. The "All" item itself is also visited, but it already holds the
                    // value, so its setter does nothing.
                    cat.DeptChanged -= OnDeptChanged; // unregister
                    cat.IsChecked = isAllChecked;
                    cat.DeptChanged += OnDeptChanged; // re-register
                }
            }
            else
            {
                var allItem = DeptCombo.FirstOrDefault(x => x.Name == "All");
                if (allItem != null)
                {
                    allItem.DeptChanged -= OnDeptChanged; // unregister

                    // Skip(1) relies on "All" being first, as LoadCat arranges. If "All" is the
                    // only entry, All() over the empty rest returns true, so "All" ends up
                    // checked.
                    allItem.IsChecked = DeptCombo.Skip(1).All(x => x.IsChecked);

                    allItem.DeptChanged += OnDeptChanged; // re-register
                }
            }

            _isBulkUpdating = false;
            OnPropertyChanged(nameof(DeptCombo));
        }

        /// <summary>
        /// Rebuilds the main-category list from a comma-joined list of department names, such as
        /// "All,Bakery". Each name except "All" is matched exactly against CategoryList.Category,
        /// and the non-empty Main values of the matches are collected once each, in first-seen
        /// order. The checked names are then stored in CheckedMainCat, LoadSubCat cascades to the
        /// next level, and the sub-category flag is hidden.
        /// </summary>
        public async Task LoadMainCat(string catchecklist)
        {
            MainCategories?.Clear();

            // Seeding the set with "All" both prevents duplicate names across departments and
            // drops any real main category that is itself named "All", so the "All" entry stays
            // unique.
            var uniqueNames = new HashSet<string> { "All" };
            var tempList = new List<MainCategoryItem>
             {
                 new MainCategoryItem { Name = "All", IsChecked = true }
             };

            // The argument must not be null, since Split is called on it. LoadCat only calls this
            // with at least one name.
            var selectedCats = catchecklist.Split(',');

            foreach (var single in selectedCats)
            {
                if (single == "All") continue; // Skip "All"

                var filterCat = ItemsModel._itemCategory.CategoryList
                    .Where(x => x.Category == single)
                    .ToList();

                if (filterCat.Count > 0)
                {
                    foreach (var item in filterCat)
                    {
                        // A null Main becomes an empty string, and the check below then skips it.
                        var name = item.Main?.ToString() ?? string.Empty;
                        if (!string.IsNullOrEmpty(name) && uniqueNames.Add(name)) // avoid duplicates
                        {
                            tempList.Add(new MainCategoryItem { Name = name, IsChecked = true });

                        }
                    }
                }
            }

            // Entries are built in a temporary list with IsChecked already true and only then
            // added and wired. This way no change handler fires during the build.
            foreach (var item in tempList)
            {
                MainCategories?.Add(item);
                item.MainCatChanged += OnMAinCatChanged;
            }

            // Contains "All" plus every collected main category, because all entries start
            // checked.
            CheckedMainCat = MainCategories?.Where(x => x.IsChecked).Select(x => x.Name).ToList();


            if (CheckedMainCat?.Count > 0)
            {
                var catChecklist = string.Join(",", CheckedMainCat);
                // LoadSubCat has no await inside, so the sub-category list is complete before this
                // method continues.
                LoadSubCat(catChecklist);
            }

            AllsubCatVis = false;
        }

        /// <summary>
        /// Re-entrancy guard for the main-category handler, working like _isBulkUpdating.
        /// </summary>
        private bool _isMainBulkUpdating = false;
        /// <summary>
        /// Same "All"-synchronisation rule as OnDeptChanged, applied to MainCategories. Toggling
        /// "All" sets every entry, and toggling any other entry sets "All" to whether every entry
        /// after index 0 is checked.
        /// </summary>
        private void OnMAinCatChanged(MainCategoryItem changedItem)
        {
            if (_isMainBulkUpdating) return;

            _isMainBulkUpdating = true;

            if (changedItem.Name == "All")
            {
                bool isAllChecked = changedItem.IsChecked;

                foreach (var cat in MainCategories)
                {
                    cat.MainCatChanged -= OnMAinCatChanged; // unregister
                    cat.IsChecked = isAllChecked;
                    cat.MainCatChanged += OnMAinCatChanged; // re-register
                }
            }
            else
            {
                var allItem = MainCategories.FirstOrDefault(x => x.Name == "All");
                if (allItem != null)
                {
                    allItem.MainCatChanged -= OnMAinCatChanged; // unregister

                    // Relies on LoadMainCat having put "All" at index 0.
                    allItem.IsChecked = MainCategories.Skip(1).All(x => x.IsChecked);

                    allItem.MainCatChanged += OnMAinCatChanged; // re-register
                }
            }

            _isMainBulkUpdating = false;
            OnPropertyChanged(nameof(MainCategories));
        }

        //......................................

        private string _ProfitgpCombo = string.Empty;
        /// <summary>
        /// GroupItemCheck runs before the notifications below, so an "Item Group" choice starts
        /// loading categories and any other choice clears them. LoadCat is started without being
        /// awaited, so these notifications may fire while categories are still loading. When
        /// LoadCat later assigns CheckedCat, QueryResultView is raised again.
        /// </summary>
        public string ProfitgpCombo
        {
            get => _ProfitgpCombo;
            set
            {
                if (_ProfitgpCombo == value) return;
                _ProfitgpCombo = value;
                OnPropertyChanged();
                GroupItemCheck(value);
                OnPropertyChanged(nameof(QueryResultView));
                OnPropertyChanged(nameof(totalBuyWithTax));
                OnPropertyChanged(nameof(SumProfit));
                OnPropertyChanged(nameof(Tselprice));
                OnPropertyChanged(nameof(totGrossProfit));
                OnPropertyChanged(nameof(totProfit));
                OnPropertyChanged(nameof(SumBuyingCost));
                OnPropertyChanged(nameof(SumSellingTotal));
            }
        }

        /// <summary>
        /// Matches the exact text "Item Group". Any other value, including the other grouping names
        /// used by FilterSalesProfitList, hides the picker and clears all category filters.
        /// </summary>
        public void GroupItemCheck(string val)
        {
            if (val == "Item Group")
            {
                DeptVis = true;
                AllmainCatVis = false;
                AllsubCatVis = false;
                LoadCat();
            }
            else
            {
                DeptVis = false;
                AllmainCatVis = false;
                AllsubCatVis = false;
                ResetCategoryFilters();
            }
        }

        /// <summary>
        /// Assigning new lists, rather than clearing the old ones, changes the references, so each
        /// Checked setter raises its notifications and the table is rebuilt with no category
        /// filter.
        /// </summary>
        public void ResetCategoryFilters()
        {
            DeptCombo?.Clear();
            MainCategories?.Clear();
            SubCategories?.Clear();

            CheckedCat = new List<string>();
            CheckedMainCat = new List<string>();
            CheckedSubCat = new List<string>();
        }

        //......................................
        private int _ProfitdpIndex = 0;
        public int ProfitdpIndex
        {
            get => _ProfitdpIndex;
            set { if (_ProfitdpIndex == value) return; _ProfitdpIndex = value; OnPropertyChanged(); }
        }

        //......................................

        public ObservableCollection<SalesProfitSingle> SalesProfitList { get; set; } = [];

        /// <summary>
        /// Builds a deferred LINQ query over SalesProfitList, so filters and grouping are
        /// re-evaluated each time the result is enumerated. Category filters apply only under "Item
        /// Group". At each level, an empty selection or one that contains "All" means no filter.
        /// The agent filter applies under every grouping. A ProfitgpCombo value that matches none
        /// of the five group names returns the filtered rows ungrouped.
        /// </summary>
        public IEnumerable<SalesProfitSingle> FilterSalesProfitList
        {
            get
            {
                IEnumerable<SalesProfitSingle> filteredLIst = SalesProfitList.AsEnumerable();

                if (ProfitgpCombo == "Item Group")
                {
                    // The joined strings are split back into lists, so the comparisons below use
                    // exact, case-sensitive matches on each row's Category, MainCategory and
                    // SubCategory.
                    var catList = string.IsNullOrEmpty(CombainedCheckedCategories)
                    ? []
                    : CombainedCheckedCategories.Split(',').ToList();

                    var mainCatList = string.IsNullOrEmpty(CombainedCheckedMainCategories)
                        ? []
                        : CombainedCheckedMainCategories.Split(',').ToList();

                    var subCatList = string.IsNullOrEmpty(CombainedCheckedSubCategories)
                        ? []
                        : CombainedCheckedSubCategories.Split(',').ToList();

                    // Because "All" stays in the list while it is checked, this filter only
                    // narrows rows once "All" has been dropped from CheckedCat.
                    if (catList.Count > 0 && !catList.Contains("All"))
                    {
                        filteredLIst = filteredLIst.Where(sp => catList.Contains(sp.Category));
                    }
                    if (mainCatList.Count > 0 && !mainCatList.Contains("All"))
                    {
                        filteredLIst = filteredLIst.Where(sp => mainCatList.Contains(sp.MainCategory));
                    }
                    if (subCatList.Count > 0 && !subCatList.Contains("All"))
                    {
                        filteredLIst = filteredLIst.Where(sp => subCatList.Contains(sp.SubCategory));
                    }
                }
                // An empty AgentId means no agent filter. AgentNameLoad gives the "All" agent
                // entry an empty id, so choosing it removes the filter.
                filteredLIst = !string.IsNullOrEmpty(AgentId) ? filteredLIst.Where(sp => sp.AgentId == AgentId) : filteredLIst;

                if (ProfitgpCombo == "Invoice Group")
                {
                    // Rows are keyed by invoice number together with invoice type, so the same
                    // number under two types stays as two rows. Date and measurement come from the
                    // first row. NetProfit is summed rather than recomputed, so rows with 10 and
                    // 20 show 30.
                    filteredLIst = filteredLIst.GroupBy(sp => new { sp.InvoiceNo, sp.InvoiceType })
                            .Select(g => new SalesProfitSingle
                            {
                                SalesDate = g.First().SalesDate,
                                InvoiceNo = g.Key.InvoiceNo,
                                Quantity = g.Sum(x => x.Quantity),
                                BuyingCost = g.Sum(x => x.BuyingCost),
                                Measurement = g.First().Measurement,
                                TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                                SellingTotal = g.Sum(x => x.SellingTotal),
                                TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                                Profit = g.Sum(x => x.Profit),
                                NetProfit = g.Sum(x => x.NetProfit),
                                GrossProfit = g.Sum(x => x.GrossProfit)
                            });

                }
                else if (ProfitgpCombo == "Item Group")
                {
                    // The key includes SalesMoreDetails.VIdx, so each row needs a non-null
                    // SalesMoreDetails. One item with two VIdx values yields two rows that share
                    // an ItemId.
                    filteredLIst = filteredLIst.GroupBy(sp => new { sp.ItemId, sp.SalesMoreDetails.VIdx })
                            .Select(g => new SalesProfitSingle
                            {
                                ItemId = g.Key.ItemId,                          // unique per VIdx
                                ItemName = g.First().ItemName,                  // take first name
                                Measurement = g.First().Measurement,            // take first measurement

                                Quantity = g.Sum(x => x.Quantity),
                                BuyingCost = g.Sum(x => x.BuyingCost),
                                TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                                SellingTotal = g.Sum(x => x.SellingTotal),
                                TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                                Profit = g.Sum(x => x.Profit),
                                NetProfit = g.Sum(x => x.NetProfit),
                                GrossProfit = g.Sum(x => x.GrossProfit)
                            });


                }
                else if (ProfitgpCombo == "Day Group")
                {
                    // Groups by the calendar date of SalesDate, so every row must have a
                    // SalesDate; .Value throws InvalidOperationException on a null. Quantity is
                    // not carried into the grouped row.
                    filteredLIst = filteredLIst.GroupBy(sp => sp.SalesDate.Value.Date)
                            .Select(g => new SalesProfitSingle
                            {
                                SalesDate = g.Key,
                                BuyingCost = g.Sum(x => x.BuyingCost),
                                Measurement = g.First().Measurement,
                                TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                                SellingTotal = g.Sum(x => x.SellingTotal),
                                TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                                Profit = g.Sum(x => x.Profit),
                                NetProfit = g.Sum(x => x.NetProfit),
                                GrossProfit = g.Sum(x => x.GrossProfit)
                            });

                }
                else if (ProfitgpCombo == "Customer Group")
                {
                    // Rows with a null or empty CustomerId are dropped before grouping. The
                    // displayed Customer is taken from the first row of each group.
                    filteredLIst = filteredLIst.Where(sp => !string.IsNullOrEmpty(sp.CustomerId))
                        .GroupBy(sp => sp.CustomerId)
                        .Select(g => new SalesProfitSingle
                        {
                            Customer = g.First().Customer,
                            BuyingCost = g.Sum(x => x.BuyingCost),
                            Measurement = g.First().Measurement,
                            TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                            SellingTotal = g.Sum(x => x.SellingTotal),
                            TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                            Profit = g.Sum(x => x.Profit),
                            NetProfit = g.Sum(x => x.NetProfit),
                            GrossProfit = g.Sum(x => x.GrossProfit)
                        });

                }
                else if (ProfitgpCombo == "Department Group")
                {
                    // Rows with no Category are dropped. Each remaining category becomes one row
                    // with summed money columns.
                    filteredLIst = filteredLIst.Where(sp => !string.IsNullOrEmpty(sp.Category))
                        .GroupBy(sp => sp.Category)

                        .Select(g => new SalesProfitSingle
                        {
                            Category = g.Key,
                            BuyingCost = g.Sum(x => x.BuyingCost),
                            Measurement = g.First().Measurement,
                            TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                            SellingTotal = g.Sum(x => x.SellingTotal),
                            TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                            Profit = g.Sum(x => x.Profit),
                            NetProfit = g.Sum(x => x.NetProfit),
                            GrossProfit = g.Sum(x => x.GrossProfit)
                        });


                }
                return filteredLIst;
            }
        }

        /// <summary>
        /// Appends one raw row. Nothing is raised here, so bound totals and QueryResultView refresh
        /// only when something else notifies them, such as a ProfitgpCombo change.
        /// </summary>
        public void AddToSalesProfitList(SalesProfitSingle salesProfitSingle)
        {
            SalesProfitList.Add(salesProfitSingle);
        }


        //  ........................................
        public DataTable QueryResultView
        {
            // Builds a new DataTable on every read from FilterSalesProfitList, with a column set
            // chosen by ProfitgpCombo. If no group name matches, the table has no columns and no
            // rows. Money columns are rounded to the currency's decimal places, while Quantity is
            // left unrounded.
            get
            {

                var filteredList = FilterSalesProfitList.ToList();
                // The number of decimals comes from the runtime currency settings; with 2, for
                // example, 12.3456 becomes 12.35.
                int round = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

                // Rounds, then appends a percent sign through the current culture's number
                // formatting. For example, 18.456 with 2 decimals becomes "18.46%". The column is
                // text, so it sorts as text.
                string FormatNetProfit(double value) => Math.Round(value, round) + "%";

                var view = new DataTable();

                if (ProfitgpCombo == "Invoice Group")
                {
                    view.Columns.Add("Sales Date", typeof(string));
                    view.Columns.Add("Invoice No", typeof(string));
                    view.Columns.Add("Quantity", typeof(double));
                    view.Columns.Add("Buying Cost", typeof(double));
                    view.Columns.Add("Measurement", typeof(string));
                    view.Columns.Add("Total Buying With Tax", typeof(double));
                    view.Columns.Add("Selling Total", typeof(double));
                    view.Columns.Add("Total Selling With Tax", typeof(double));
                    view.Columns.Add("Profit", typeof(double));
                    view.Columns.Add("Net Profit %", typeof(string));

                    foreach (var item in filteredList)
                    {
                        // Dates are written as dd-MM-yyyy text, so the column sorts as text rather
                        // than by date, and a row with no SalesDate throws here.
                        view.Rows.Add(
                            item.SalesDate.Value.ToString("dd-MM-yyyy"),
                            item.InvoiceNo,
                            item.Quantity,
                            Math.Round(item.BuyingCost, round),
                            item.Measurement,
                            Math.Round(item.TotalBuyingWithTax, round),
                            Math.Round(item.SellingTotal, round),
                            Math.Round(item.TotalSellingWithTax, round),
                            Math.Round(item.Profit, round),
                            FormatNetProfit(item.NetProfit)
                        );
                    }
                }
                else if (ProfitgpCombo == "Item Group")
                {
                    view.Columns.Add("Item ID", typeof(string));
                    view.Columns.Add("Item Name", typeof(string));
                    view.Columns.Add("Measurement", typeof(string));
                    view.Columns.Add("Quantity", typeof(double));
                    view.Columns.Add("Buying Cost", typeof(double));
                    view.Columns.Add("Total Buying With Tax", typeof(double));
                    view.Columns.Add("Selling Total", typeof(double));
                    view.Columns.Add("Total Selling With Tax", typeof(double));
                    view.Columns.Add("Profit", typeof(double));
                    view.Columns.Add("Net Profit %", typeof(string));

                    foreach (var item in filteredList)
                    {
                        view.Rows.Add(
                            item.ItemId,
                            item.ItemName,
                            item.Measurement,
                            item.Quantity,
                            Math.Round(item.BuyingCost, round),
                            Math.Round(item.TotalBuyingWithTax, round),
                            Math.Round(item.SellingTotal, round),
                            Math.Round(item.TotalSellingWithTax, round),
                            Math.Round(item.Profit, round),
                            FormatNetProfit(item.NetProfit)
                        );
                    }
                }
                else if (ProfitgpCombo == "Day Group")
                {
                    view.Columns.Add("Sales Date", typeof(string));
                    view.Columns.Add("Buying Cost", typeof(double));
                    view.Columns.Add("Measurement", typeof(string));
                    view.Columns.Add("Total Buying With Tax", typeof(double));
                    view.Columns.Add("Selling Total", typeof(double));
                    view.Columns.Add("Total Selling With Tax", typeof(double));
                    view.Columns.Add("Profit", typeof(double));
                    view.Columns.Add("Net Profit %", typeof(string));

                    foreach (var item in filteredList)
                    {
                        view.Rows.Add(
                            item.SalesDate.Value.ToString("dd-MM-yyyy"),
                            Math.Round(item.BuyingCost, round),
                            item.Measurement,
                            Math.Round(item.TotalBuyingWithTax, round),
                            Math.Round(item.SellingTotal, round),
                            Math.Round(item.TotalSellingWithTax, round),
                            Math.Round(item.Profit, round),
                            FormatNetProfit(item.NetProfit)
                        );
                    }
                }
                else if (ProfitgpCombo == "Customer Group")
                {
                    view.Columns.Add("Customer", typeof(string));
                    view.Columns.Add("Buying Cost", typeof(double));
                    view.Columns.Add("Measurement", typeof(string));
                    view.Columns.Add("Total Buying With Tax", typeof(double));
                    view.Columns.Add("Selling Total", typeof(double));
                    view.Columns.Add("Total Selling With Tax", typeof(double));
                    view.Columns.Add("Profit", typeof(double));
                    view.Columns.Add("Net Profit %", typeof(string));

                    foreach (var item in filteredList)
                    {
                        view.Rows.Add(
                            item.Customer,
                            Math.Round(item.BuyingCost, round),
                            item.Measurement,
                            Math.Round(item.TotalBuyingWithTax, round),
                            Math.Round(item.SellingTotal, round),
                            Math.Round(item.TotalSellingWithTax, round),
                            Math.Round(item.Profit, round),
                            FormatNetProfit(item.NetProfit)
                        );
                    }
                }
                else if (ProfitgpCombo == "Department Group")
                {
                    view.Columns.Add("Department", typeof(string));
                    view.Columns.Add("Buying Cost", typeof(double));
                    view.Columns.Add("Measurement", typeof(string));
                    view.Columns.Add("Total Buying With Tax", typeof(double));
                    view.Columns.Add("Selling Total", typeof(double));
                    view.Columns.Add("Total Selling With Tax", typeof(double));
                    view.Columns.Add("Profit", typeof(double));
                    view.Columns.Add("Net Profit %", typeof(string));

                    foreach (var item in filteredList)
                    {
                        view.Rows.Add(
                            item.Category,
                            Math.Round(item.BuyingCost, round),
                            item.Measurement,
                            Math.Round(item.TotalBuyingWithTax, round),
                            Math.Round(item.SellingTotal, round),
                            Math.Round(item.TotalSellingWithTax, round),
                            Math.Round(item.Profit, round),
                            FormatNetProfit(item.NetProfit)
                        );
                    }
                }

                return view;
            }
        }

        /// <summary>
        /// This total and the ones below sum every row of SalesProfitList. They ignore the category
        /// and agent filters and the grouping used for the table.
        /// </summary>
        public double SumProfit => Math.Round(SalesProfitList.Sum(row => row.Profit), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        public double SumBuyingCost
        {
            get
            {
                var value = SalesProfitList.Sum(row => row.BuyingCost);
                return Math.Round(value, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double SumSellingTotal => Math.Round(SalesProfitList.Sum(row => row.SellingTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        /// <summary>
        /// Markup on cost, built from SellingTotal minus BuyingCost rather than the Profit field.
        /// For example, selling 150 and buying 100 gives 50 / 100 × 100 = 50. It returns 0 when
        /// total buying is zero, to avoid dividing by zero.
        /// </summary>
        public double totProfit
        {
            get
            {
                var totalprofit = SalesProfitList.Sum(row => row.SellingTotal - row.BuyingCost);
                var totalBuying = SalesProfitList.Sum(row => row.BuyingCost);

                if (totalBuying == 0) return 0;

                int round = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                return Math.Round((totalprofit / totalBuying) * 100, round);
            }
        }

       
        /// <summary>
        /// Margin on sales: selling 150 and buying 100 gives 50 / 150 × 100 = 33.33 with 2
        /// decimals. It returns 0 when total selling is zero.
        /// </summary>
        public double totGrossProfit
        {
            get
            {
                var grossProfit = SalesProfitList.Sum(row => row.SellingTotal - row.BuyingCost);
                var totalSelling = SalesProfitList.Sum(row => row.SellingTotal);

                if (totalSelling == 0) return 0;

                int round = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
                return Math.Round((grossProfit / totalSelling) * 100, round);
            }
        }
        /// <summary>
        /// Rounded total of buying cost with tax, taken over all rows.
        /// </summary>
        public double totalBuyWithTax => Math.Round(SalesProfitList.Sum(row => row.TotalBuyingWithTax), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        /// <summary>
        /// Rounded total of selling value with tax, taken over all rows.
        /// </summary>
        public double Tselprice => Math.Round(SalesProfitList.Sum(row => row.TotalSellingWithTax), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);


        //........................................

        private string _agentId = "";
        /// <summary>
        /// An empty string disables the agent filter in FilterSalesProfitList. The setter raises
        /// only AgentId's own notification.
        /// </summary>
        public string AgentId
        {
            get => _agentId;
            set
            {
                if (_agentId == value) return;
                _agentId = value;
                OnPropertyChanged();

            }
        }

        //........................................
        private List<StaffDb> _agentList;

        /// <summary>
        /// Created on first read, so callers always get a list. The setter raises no notification,
        /// which is why AgentNameLoad raises AgentList itself.
        /// </summary>
        public List<StaffDb> AgentList
        {
            get => _agentList ?? (_agentList = new List<StaffDb>());
            set
            {
                if (_agentList == value) return;
                _agentList = value;
            }
        }

        //........................................

        private int checkCatindex;
        public int CheckCatindex
        {
            get => checkCatindex;
            set { if (checkCatindex == value) return; checkCatindex = value; OnPropertyChanged(); }
        }

        //........................................

        private ObservableCollection<CategoryItem> _DeptCombo;
        /// <summary>
        /// Created on first read. Assigning a new collection raises nothing and wires no
        /// DeptChanged handlers, because only LoadCat does that.
        /// </summary>
        public ObservableCollection<CategoryItem> DeptCombo
        {
            get => _DeptCombo ?? (_DeptCombo = new ObservableCollection<CategoryItem>());
            set => _DeptCombo = value;
        }

        //........................................

        private ObservableCollection<MainCategoryItem> _MainCategories;
        /// <summary>
        /// Created on first read, and replaced only through the reference-checked setter.
        /// LoadMainCat fills it in place.
        /// </summary>
        public ObservableCollection<MainCategoryItem> MainCategories
        {
            get => _MainCategories ?? (_MainCategories = new ObservableCollection<MainCategoryItem>());
            set
            {
                if (_MainCategories == value) return;
                _MainCategories = value;
            }
        }

        /// <summary>
        /// Waits for the employee list, then builds a list that starts with an "All" entry with an
        /// empty id, followed only by employees whose HRMmore.Agent flag is true. Selecting that
        /// first entry sets AgentId to empty, which turns off the agent filter.
        /// </summary>
        public async Task AgentNameLoad()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            AgentList = new List<StaffDb>()
            {
                   new StaffDb() {FirstName = "All",id_staff_reg = ""}
            }.Concat(PelbevanPref._hrmModel.EmployeeList.Where(x => x.HRMmore.Agent)).ToList();
            OnPropertyChanged(nameof(AgentList));
        }

        //........................................

        private ObservableCollection<SubCategoryItem> _SubCategories;
        /// <summary>
        /// Created on first read. LoadSubCat refills it in place.
        /// </summary>
        public ObservableCollection<SubCategoryItem> SubCategories
        {
            get => _SubCategories ?? (_SubCategories = new ObservableCollection<SubCategoryItem>());
            set
            {
                if (_SubCategories == value) return;
                _SubCategories = value;
            }
        }

        /// <summary>
        /// Builds sub-category entries for each comma-joined main name except "All", matching
        /// SubCategoryList.Main exactly. The query is deferred, but AddRange enumerates it inside
        /// each loop pass, so the shared set removes duplicates across mains. For example, "Sliced"
        /// under both Bread and Cakes appears once. Empty names and names equal to "All" are
        /// skipped.
        /// </summary>
        public async Task LoadSubCat(string catchecklist)
        {
            var tempList = new List<SubCategoryItem>
             {
                 new SubCategoryItem { Name = "All", IsChecked = true }
             };
            var uniqueNames = new HashSet<string> { "All" };

            var selectedMains = catchecklist.Split(',');

            foreach (var main in selectedMains)
            {
                if (main == "All") continue; // Skip "All"

                var subItems = ItemsModel._itemCategory.SubCategoryList
                    .Where(x => x.Main == main)
                    .Select(sub => sub.Sub)
                    .Where(name => !string.IsNullOrEmpty(name) && uniqueNames.Add(name)) // avoid duplicates
                    .Select(name => new SubCategoryItem { Name = name, IsChecked = true });

                tempList.AddRange(subItems);
            }

            // The collection is cleared only after the new entries are built. Entries are wired
            // after they are added, so their initial IsChecked fires no handler.
            SubCategories?.Clear();
            foreach (var item in tempList)
            {
                SubCategories?.Add(item);
                item.SubCatChanged += OnSubCatChanged;
            }

            // Contains "All" plus every sub-category, because each entry starts checked.
            CheckedSubCat = SubCategories?.Where(x => x.IsChecked).Select(x => x.Name).ToList();
        }

        /// <summary>
        /// Re-entrancy guard for the sub-category handler, working like _isBulkUpdating.
        /// </summary>
        private bool _isSubBulkUpdating = false;
        /// <summary>
        /// Same "All"-synchronisation rule as OnDeptChanged, for SubCategories. It relies on "All"
        /// being at index 0, as LoadSubCat arranges.
        /// </summary>
        private void OnSubCatChanged(SubCategoryItem changedItem)
        {
            if (_isSubBulkUpdating) return;

            _isSubBulkUpdating = true;

            if (changedItem.Name == "All")
            {
                bool isAllChecked = changedItem.IsChecked;

                foreach (var cat in SubCategories)
                {
                    cat.SubCatChanged -= OnSubCatChanged; // unregister
                    cat.IsChecked = isAllChecked;
                    cat.SubCatChanged += OnSubCatChanged; // re-register
                }
            }
            else
            {
                var allItem = SubCategories.FirstOrDefault(x => x.Name == "All");
                if (allItem != null)
                {
                    allItem.SubCatChanged -= OnSubCatChanged; // unregister

                    allItem.IsChecked = SubCategories.Skip(1).All(x => x.IsChecked);

                    allItem.SubCatChanged += OnSubCatChanged; // re-register
                }
            }

            _isSubBulkUpdating = false;
            OnPropertyChanged(nameof(SubCategories));
        }

        #endregion      ..........................>

        /// <summary>
        /// A checkbox entry for the department list. IsChecked raises PropertyChanged and then
        /// DeptChanged only when the value actually changes, so setting the same value fires
        /// nothing. Name raises no notification.
        /// </summary>
        public class CategoryItem : INotifyPropertyChanged
        {
            private bool _isChecked;
            public string Name { get; set; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        OnPropertyChanged(nameof(IsChecked));
                        DeptChanged?.Invoke(this);
                    }
                }
            }

            public event Action<CategoryItem> DeptChanged;
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// A checkbox entry for main categories, working like CategoryItem but raising
        /// MainCatChanged, which OnMAinCatChanged handles.
        /// </summary>
        public class MainCategoryItem : INotifyPropertyChanged
        {
            private bool _isChecked;
            public string Name { get; set; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        OnPropertyChanged(nameof(IsChecked));
                        MainCatChanged?.Invoke(this);
                    }
                }
            }

            public event Action<MainCategoryItem> MainCatChanged;
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// A checkbox entry for sub categories, working like CategoryItem but raising
        /// SubCatChanged, which OnSubCatChanged handles.
        /// </summary>
        public class SubCategoryItem : INotifyPropertyChanged
        {
            private bool _isChecked;
            public string Name { get; set; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        OnPropertyChanged(nameof(IsChecked));
                        SubCatChanged?.Invoke(this);
                    }
                }
            }

            public event Action<SubCategoryItem> SubCatChanged;
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
