/*
 * Backs a sales margin report: it holds raw sales profit rows, filters them by a three-level
 * category selection and by agent, groups them by invoice, item, day, customer or department, and
 * exposes the result as a DataTable plus rounded totals. The grouping mode in ProfitgpCombo drives
 * the rest. For Item Group it loads departments, and at load time the checked departments seed the
 * main categories, whose checked names in turn seed the sub-categories; each list is led by an
 * "All" entry that change handlers keep in step with the others. Every derived value is recomputed
 * from SalesProfitList on each read, so setters raise change notifications for the table and
 * totals rather than storing results. Column visibility toggles are written through
 * SalesProfitReportColumnVisibilityService on every change and read back by LoadColumnVisibility.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.VM.Sales;
using System.Linq;
using System.ComponentModel;

namespace ZendeRix.Models.SalesModel
{
    public partial class SalesMarginSearchModel : ObservableObject
    {
        #region properties
        /// <summary>
        /// The default start comes from ZendeRixHelper.GetReportStartDate applied to the time the
        /// model is created.
        /// </summary>
        private DateTime _FromDate = ZendeRixHelper.GetReportStartDate(DateTime.Now);
        public DateTime FromDate
        {
            get => _FromDate;
            set
            {
                if (_FromDate == value) return;
                _FromDate = value;
                OnPropertyChanged(nameof(FromDate));
            }
        }
        /// <summary>
        /// Defaults to the creation time, including its time of day, not midnight.
        /// </summary>
        private DateTime _ToDate = DateTime.Now;
        public DateTime ToDate
        {
            get => _ToDate;
            set
            {
                if (_ToDate == value) return;
                _ToDate = value;
                OnPropertyChanged(nameof(ToDate));
            }
        }
        /// <summary>
        /// Selected department names, including "All" when it is checked; FilterSalesProfitList
        /// reads them only through CombainedCheckedCategories.
        /// </summary>
        private List<string> _checkedCat = new List<string>();
        public List<string> CheckedCat
        {
            get { return _checkedCat; }
            set
            {
                // Equality here is by reference, so only assigning a different list instance
                // raises notifications; adding to or removing from the current list changes what
                // the filter reads without announcing it.
                if (_checkedCat == value) return;
                _checkedCat = value;

                OnPropertyChanged(nameof(CheckedCat));
                // The joined string and every filtered total depend on this list, so they are
                // announced together.
                OnPropertyChanged(nameof(CombainedCheckedCategories));
                NotifyFilteredTotalsChanged();
            }
        }
        /// <summary>
        /// Same reference-equality and notification rules as CheckedCat, applied to the
        /// main-category selection.
        /// </summary>
        private List<string> _checkedMainCat = new List<string>();
        public List<string> CheckedMainCat
        {
            get { return _checkedMainCat; }
            set
            {
                if (_checkedMainCat == value) return;
                _checkedMainCat = value;
                OnPropertyChanged(nameof(CheckedMainCat));
                OnPropertyChanged(nameof(CombainedCheckedMainCategories));
                NotifyFilteredTotalsChanged();
            }
        }
        /// <summary>
        /// Same reference-equality and notification rules as CheckedCat, applied to the
        /// sub-category selection.
        /// </summary>
        private List<string> _checkedSubCat = new List<string>();
        public List<string> CheckedSubCat
        {
            get { return _checkedSubCat; }
            set
            {
                if (_checkedSubCat == value) return;
                _checkedSubCat = value;
                OnPropertyChanged(nameof(CheckedSubCat));
                OnPropertyChanged(nameof(CombainedCheckedSubCategories));
                NotifyFilteredTotalsChanged();
            }
        }
        /// <summary>
        /// These three flags are skipped by Newtonsoft.Json when the model is serialized and raise
        /// no change notifications.
        /// </summary>
        [JsonIgnore]
        public bool AllCategory { get; set; }
        [JsonIgnore]
        public bool AllMainCategory { get; set; }
        [JsonIgnore]
        public bool AllSubCategory { get; set; }

        /// <summary>
        /// Comma-joined form of CheckedCat; for example ["All","Food"] gives "All,Food". A null or
        /// empty list yields an empty string, which FilterSalesProfitList treats as no department
        /// filter.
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
        /// Same joining rule as CombainedCheckedCategories, applied to CheckedMainCat.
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
        /// Same joining rule again, applied to CheckedSubCat; an empty result means no sub-category
        /// filter.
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

        /// <summary>
        /// Shows the department filter; GroupItemCheck sets it true only for Item Group and false
        /// for every other mode.
        /// </summary>
        private bool _DeptVis;
        public bool DeptVis
        {
            get => _DeptVis;
            set
            {
                if (_DeptVis == value) return;
                _DeptVis = value;
                OnPropertyChanged(nameof(DeptVis));
            }
        }

        /// <summary>
        /// Visibility flags for the main and sub-category pickers; every assignment in this class
        /// sets them to false.
        /// </summary>
        private bool _AllmainCatVis;
        public bool AllmainCatVis
        {
            get => _AllmainCatVis;
            set
            {
                if (_AllmainCatVis == value) return;
                _AllmainCatVis = value;
                OnPropertyChanged(nameof(AllmainCatVis));
            }
        }

        private bool _AllsubCatVis;
        public bool AllsubCatVis
        {
            get => _AllsubCatVis;
            set
            {
                if (_AllsubCatVis == value) return;
                _AllsubCatVis = value;
                OnPropertyChanged(nameof(AllsubCatVis));
            }
        }
        /// <summary>
        /// Reloads categories from the shared ItemsModel._itemCategory and rebuilds DeptCombo with
        /// a checked "All" entry first, followed by one checked entry per department. It then hooks
        /// each entry's DeptChanged to OnDeptChanged, seeds CheckedCat from the checked entries,
        /// and hands those names to LoadMainCat.
        /// </summary>
        public async Task LoadCat()
        {
            // Categories must be loaded before DepartmentList is read, so this await comes first.
            await ItemsModel._itemCategory.LoadCategories();
            DeptCombo?.Clear();
            // "All" goes in at index 0; the change handler relies on that when it skips the first
            // entry to judge whether every real department is checked.
            DeptCombo?.Add(new CategoryItem() { Name = "All", IsChecked = true });
            if (ItemsModel._itemCategory.DepartmentList.Count > 0)
            {
                foreach (ItemsModel.DepartmentModelSingle c in ItemsModel._itemCategory.DepartmentList)
                {
                    DeptCombo?.Add(new CategoryItem() { Name = c.Category.ToString(), IsChecked = true });
                }
            }
            // Handlers are attached after IsChecked was set in the initializers, so building the
            // list raises no DeptChanged calls.
            foreach (var item in DeptCombo)
            {
                item.DeptChanged += OnDeptChanged;
            }
            // Every entry starts checked, so CheckedCat holds "All" plus each department name, and
            // assigning the new list triggers the CheckedCat notifications.
            CheckedCat = DeptCombo?.Where(x => x.IsChecked).Select(x => x.Name).ToList();
            if (CheckedCat?.Count > 0)
            {
                // The checked names reach LoadMainCat as one comma-joined string, for example
                // "All,Food,Drinks"; LoadMainCat skips the "All" token.
                string categorychecklist = string.Join(",", CheckedCat);
                LoadMainCat(categorychecklist);
            }
            AllmainCatVis = false;
        }
        /// <summary>
        /// Re-entrancy flag for OnDeptChanged while it changes the IsChecked of other entries.
        /// </summary>
        private bool _isBulkUpdating = false;

        /// <summary>
        /// Keeps the "All" entry and the departments consistent. Toggling "All" copies its state to
        /// every entry, and toggling a department sets "All" to true only when every entry after
        /// index 0 is checked. For example, with three departments all checked, unchecking one
        /// makes "All" false, and checking it again makes "All" true.
        /// </summary>
        private void OnDeptChanged(CategoryItem changedItem)
        {
            if (_isBulkUpdating) return;
            _isBulkUpdating = true;

            if (changedItem.Name == "All")
            {
                bool value = changedItem.IsChecked;

                foreach (var item in DeptCombo)
                {
                    // Each handler is detached while the value is set, so the entry's DeptChanged
                    // does not call back in here, and then reattached so later user clicks are
                    // still handled.
                    item.DeptChanged -= OnDeptChanged;
                    item.IsChecked = value;
                    item.DeptChanged += OnDeptChanged;
                }
            }
            else
            {
                var allItem = DeptCombo.FirstOrDefault(x => x.Name == "All");
                if (allItem != null)
                {
                    allItem.DeptChanged -= OnDeptChanged;
                    // Skip(1) leaves out the "All" entry itself, which LoadCat places first.
                    allItem.IsChecked = DeptCombo.Skip(1).All(x => x.IsChecked);
                    allItem.DeptChanged += OnDeptChanged;
                }
            }

            // The flag is already clear when the DeptCombo notification goes out, so changes made
            // in response to it are processed rather than ignored.
            _isBulkUpdating = false;

            OnPropertyChanged(nameof(DeptCombo));
        }
        /// <summary>
        /// The toolkit's source generator turns each of these fields into a public property
        /// (AllSubCat, AllCat, AllmainCat) that raises change notifications, which is why the class
        /// is partial.
        /// </summary>
        [ObservableProperty]
        bool _allSubCat;
        [ObservableProperty]
        bool _allCat;
        [ObservableProperty]
        bool _allmainCat;
        int _ProfitdpIndex;
        /// <summary>
        /// Rebuilds MainCategories from ItemsModel._itemCategory.CategoryList. For each department
        /// name in catchecklist it takes the Main value of every matching category entry and keeps
        /// the first occurrence of each non-empty name, listing them after a leading "All", all
        /// checked. It then seeds CheckedMainCat and passes the checked names to LoadSubCat, the
        /// same way LoadCat feeds this method.
        /// </summary>
        public async Task LoadMainCat(string catchecklist)
        {
            MainCategories?.Clear();
            // Seeded with "All" so that a main category literally named "All" cannot add a second
            // "All" entry, and so that two departments sharing a main category yield a single
            // entry.
            var uniqueNames = new HashSet<string>();
            List<MainCategoryItem> mainCat = new List<MainCategoryItem>
            {
                new MainCategoryItem() { Name = "All", IsChecked = true }
            };
            uniqueNames.Add("All");
            foreach (var single in catchecklist.Split(','))
            {
                // The "All" token is not a department name, so it is skipped; only the real names
                // in the string select main categories.
                if (single == "All") continue;
                var filteredList = ItemsModel._itemCategory.CategoryList
                    .Where(x => x.Category == single).ToList();
                if (filteredList.Count > 0)
                {
                    foreach (var item in filteredList)
                    {
                        string? mainName = item.Main?.ToString();
                        // HashSet.Add returns false for a name already present, so this one test
                        // filters out empty names and drops duplicates while keeping first-seen
                        // order.
                        if (!string.IsNullOrEmpty(mainName) && uniqueNames.Add(mainName))
                        {
                            mainCat.Add(new MainCategoryItem()
                            {
                                Name = mainName,
                                IsChecked = true
                            });
                        }
                    }
                }
            }
            // Handlers are attached only after each item's IsChecked was set in its initializer,
            // so populating raises no MainCatChanged calls.
            foreach (var item in mainCat)
            {
                MainCategories?.Add(item);
                item.MainCatChanged += OnMAinCatChanged;
            }
            // All entries are checked at this point, so CheckedMainCat starts as "All" plus every
            // main name found.
            CheckedMainCat = MainCategories?.Where(x => x.IsChecked).Select(x => x.Name).ToList();

            if (CheckedMainCat?.Count > 0)
            {
                string mainCategorychecklist = string.Join(",", CheckedMainCat);
                LoadSubCat(mainCategorychecklist);
            }
            AllsubCatVis = false;
        }

        /// <summary>
        /// Re-entrancy flag for OnMAinCatChanged, with the same role as _isBulkUpdating.
        /// </summary>
        private bool _isMainBulkUpdating = false;

        /// <summary>
        /// Same "All" synchronisation as OnDeptChanged, applied to MainCategories; "All" sits at
        /// index 0 because LoadMainCat builds it first.
        /// </summary>
        private void OnMAinCatChanged(MainCategoryItem changedItem)
        {
            if (_isMainBulkUpdating) return;
            _isMainBulkUpdating = true;
            if (changedItem.Name == "All")
            {
                bool value = changedItem.IsChecked;

                foreach (var item in MainCategories)
                {
                    item.MainCatChanged -= OnMAinCatChanged;
                    item.IsChecked = value;
                    item.MainCatChanged += OnMAinCatChanged;
                }
            }
            else
            {
                var allItem = MainCategories.FirstOrDefault(x => x.Name == "All");
                if (allItem != null)
                {
                    allItem.MainCatChanged -= OnMAinCatChanged;
                    // Example: with main categories A and B checked, unchecking B makes All() over
                    // A and B false, so "All" is unchecked.
                    allItem.IsChecked = MainCategories.Skip(1).All(x => x.IsChecked);
                    allItem.MainCatChanged += OnMAinCatChanged;
                }
            }
            _isMainBulkUpdating = false;
            OnPropertyChanged(nameof(MainCategories));
        }

        /// <summary>
        /// Grouping mode. The exact strings "Invoice Group", "Item Group", "Day Group", "Customer
        /// Group" and "Department Group" are compared throughout, and any other value, including
        /// the empty default, leaves rows ungrouped.
        /// </summary>
        private string _ProfitgpCombo = string.Empty;
        public string ProfitgpCombo
        {
            get => _ProfitgpCombo;
            set
            {
                if (_ProfitgpCombo == value) return;
                _ProfitgpCombo = value;
                OnPropertyChanged(nameof(ProfitgpCombo));
                // GroupItemCheck runs first so that, in any mode but Item Group, the category
                // lists are already cleared when listeners re-read the table below.
                GroupItemCheck(value);
                // Every value derived from FilterSalesProfitList and every SettingVis flag depends
                // on the mode, so each one is announced here.
                OnPropertyChanged(nameof(QueryResultView));
                OnPropertyChanged(nameof(totalBuyWithTax));
                OnPropertyChanged(nameof(SumProfit));
                OnPropertyChanged(nameof(Tselprice));
                OnPropertyChanged(nameof(totGrossProfit));
                OnPropertyChanged(nameof(totProfit));
                OnPropertyChanged(nameof(SumBuyingCost));
                OnPropertyChanged(nameof(SumSellingTotal));
                OnPropertyChanged(nameof(SettingVisDate));
                OnPropertyChanged(nameof(SettingVisInvoiceNo));
                OnPropertyChanged(nameof(SettingVisQuantity));
                OnPropertyChanged(nameof(SettingVisItemId));
                OnPropertyChanged(nameof(SettingVisItemName));
                OnPropertyChanged(nameof(SettingVisCustomer));
                OnPropertyChanged(nameof(SettingVisAgent));
                OnPropertyChanged(nameof(SettingVisDepartment));
            }
        }
        /// <summary>
        /// Item Group shows the department picker and reloads the category chain through LoadCat;
        /// every other mode hides it and empties all three category lists and selections.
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
        /// Assigning fresh empty lists makes each Combained string empty, which
        /// FilterSalesProfitList treats as no filter, and the list setters raise the totals
        /// notifications.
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

        public int ProfitdpIndex
        {
            get => _ProfitdpIndex;
            set
            {
                if (_ProfitdpIndex == value) return;
                _ProfitdpIndex = value;
                OnPropertyChanged(nameof(ProfitdpIndex));
            }
        }

        /// <summary>
        /// Raw per-line rows. Grouping never alters them, because each read of
        /// FilterSalesProfitList builds new SalesProfitSingle objects for the grouped modes.
        /// </summary>
        public ObservableCollection<SalesProfitSingle> SalesProfitList { get; set; } = new ObservableCollection<SalesProfitSingle>();

        /// <summary>
        /// Builds a deferred query over SalesProfitList. Category filters apply only in Item Group,
        /// the agent filter applies in every mode, and the rows are then grouped by the current
        /// mode. Because the query is deferred, each enumeration re-runs filtering and grouping
        /// against the current list and selections.
        /// </summary>
        public IEnumerable<SalesProfitSingle> FilterSalesProfitList
        {
            get
            {
                IEnumerable<SalesProfitSingle> filtered = SalesProfitList.AsEnumerable();

                if (ProfitgpCombo == "Item Group")
                {
                    // An empty selection string gives an empty list, and a list containing "All"
                    // also skips the filter, so only a selection without "All" restricts rows. For
                    // example, "Food,Drinks" keeps rows whose Category is Food or Drinks, while
                    // "All,Food,Drinks" keeps every row.
                    var catList = string.IsNullOrEmpty(CombainedCheckedCategories) ? new List<string>() : CombainedCheckedCategories.Split(',').ToList();
                    if (catList.Count > 0 && !catList.Contains("All"))
                    {
                        filtered = filtered.Where(sp => catList.Contains(sp.Category));
                    }
                    // The three levels combine as AND: a row must pass every level that is
                    // restricted.
                    var mainCatList = string.IsNullOrEmpty(CombainedCheckedMainCategories) ? new List<string>() : CombainedCheckedMainCategories.Split(',').ToList();
                    if (mainCatList.Count > 0 && !mainCatList.Contains("All"))
                    {
                        filtered = filtered.Where(sp => mainCatList.Contains(sp.MainCategory));
                    }
                    var subCatList = string.IsNullOrEmpty(CombainedCheckedSubCategories) ? new List<string>() : CombainedCheckedSubCategories.Split(',').ToList();
                    if (subCatList.Count > 0 && !subCatList.Contains("All"))
                    {
                        filtered = filtered.Where(sp => subCatList.Contains(sp.SubCategory));
                    }
                }
                // An empty AgentId, the same value as the id of the "All" entry built by
                // AgentNameLoad, leaves rows unfiltered; otherwise only rows with exactly that
                // AgentId remain.
                filtered = !string.IsNullOrEmpty(AgentId)
                    ? filtered.Where(sp => sp.AgentId == AgentId)
                    : filtered;
                // Invoice Group gives one row per invoice number and type, so the same number
                // under two types stays as two rows. Date, customer and agent come from the first
                // line of each invoice, while amounts and quantity are summed.
                if (ProfitgpCombo == "Invoice Group")
                {
                    filtered = filtered
                        .GroupBy(sp => new { sp.InvoiceNo, sp.InvoiceType })
                        .Select(g =>
                        {
                            // NetProfit is profit over buying cost and GrossProfit is profit over
                            // selling total, both as percentages of the summed amounts rather than
                            // averages of line percentages. Example: cost 100, selling 125 and
                            // profit 25 give NetProfit 25 and GrossProfit 20; a zero or negative
                            // denominator yields 0.
                            var totalBuyingCost = g.Sum(x => x.BuyingCost);
                            var totalSellingTotal = g.Sum(x => x.SellingTotal);
                            var totalProfit = g.Sum(x => x.Profit);
                            return new SalesProfitSingle
                            {
                                SalesDate = g.First().SalesDate,
                                InvoiceNo = g.Key.InvoiceNo,
                                InvoiceType = g.Key.InvoiceType,
                                CustomerId = g.First().CustomerId,
                                Customer = g.First().Customer,
                                AgentId = g.First().AgentId,
                                AgentName = g.First().AgentName,
                                Quantity = g.Sum(x => x.Quantity),
                                BuyingCost = totalBuyingCost,
                                Measurement = g.First().Measurement,
                                TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                                SellingTotal = totalSellingTotal,
                                TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                                Profit = totalProfit,
                                NetProfit = totalBuyingCost > 0
                                    ? totalProfit / totalBuyingCost * 100
                                    : 0,
                                GrossProfit = totalSellingTotal > 0
                                    ? totalProfit / totalSellingTotal * 100
                                    : 0,
                            };
                        });
                }
                else if (ProfitgpCombo == "Item Group")
                {
                    // Item Group gives one row per item id, SalesMoreDetails VIdx and VName, and
                    // item name, so every row reaching this point needs a non-null
                    // SalesMoreDetails. The first line of each group supplies the category,
                    // customer and agent fields, which are not summed.
                    filtered = filtered
                        .GroupBy(sp => new
                        {
                            sp.ItemId,
                            Vidx = sp.SalesMoreDetails.VIdx,
                            VName = sp.SalesMoreDetails.VName,
                            sp.ItemName
                        })
                        .Select(g =>
                        {
                            // The sums and percentages follow the same rules as the invoice
                            // grouping.
                            var totalBuyingCost = g.Sum(x => x.BuyingCost);
                            var totalSellingTotal = g.Sum(x => x.SellingTotal);
                            var totalProfit = g.Sum(x => x.Profit);
                            return new SalesProfitSingle
                            {
                                ItemId = g.Key.ItemId,
                                ItemName = g.First().ItemName,
                                Measurement = g.First().Measurement,
                                Quantity = g.Sum(x => x.Quantity),
                                BuyingCost = totalBuyingCost,
                                TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                                SellingTotal = totalSellingTotal,
                                TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                                Profit = totalProfit,
                                NetProfit = totalBuyingCost > 0
                                    ? totalProfit / totalBuyingCost * 100
                                    : 0,
                                GrossProfit = totalSellingTotal > 0
                                    ? totalProfit / totalSellingTotal * 100
                                    : 0,
                                SalesMoreDetails = g.First().SalesMoreDetails,
                                Category = g.First().Category,
                                MainCategory = g.First().MainCategory,
                                SubCategory = g.First().SubCategory,
                                CustomerId = g.First().CustomerId,
                                Customer = g.First().Customer,
                                AgentId = g.First().AgentId,
                                AgentName = g.First().AgentName
                            };
                        });
                }
                else if (ProfitgpCombo == "Day Group")
                {
                    // Day Group groups rows by calendar day and drops the time of day. Because of
                    // the ! and .Value, every row reaching this point must have a SalesDate, or
                    // enumeration throws InvalidOperationException.
                    filtered = filtered
                        .GroupBy(sp => sp.SalesDate!.Value.Date)
                        .Select(g =>
                        {
                            var totalBuyingCost = g.Sum(x => x.BuyingCost);
                            var totalSellingTotal = g.Sum(x => x.SellingTotal);
                            var totalProfit = g.Sum(x => x.Profit);
                            return new SalesProfitSingle
                            {
                                SalesDate = g.Key,
                                BuyingCost = totalBuyingCost,
                                Measurement = g.First().Measurement,
                                TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                                SellingTotal = totalSellingTotal,
                                TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                                Profit = totalProfit,
                                NetProfit = totalBuyingCost > 0
                                    ? totalProfit / totalBuyingCost * 100
                                    : 0,
                                GrossProfit = totalSellingTotal > 0
                                    ? totalProfit / totalSellingTotal * 100
                                    : 0
                            };
                        });
                }
                else if (ProfitgpCombo == "Customer Group")
                {
                    // Customer Group excludes rows with a null or empty CustomerId before
                    // grouping, so their amounts do not reach the table or totals in this mode.
                    // The displayed name is taken from the first row of each customer.
                    filtered = filtered
                        .Where(sp => !string.IsNullOrEmpty(sp.CustomerId))
                        .GroupBy(sp => sp.CustomerId)
                        .Select(g =>
                        {
                            var totalBuyingCost = g.Sum(x => x.BuyingCost);
                            var totalSellingTotal = g.Sum(x => x.SellingTotal);
                            var totalProfit = g.Sum(x => x.Profit);
                            return new SalesProfitSingle
                            {
                                Customer = g.First().Customer,
                                BuyingCost = totalBuyingCost,
                                Measurement = g.First().Measurement,
                                TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                                SellingTotal = totalSellingTotal,
                                TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                                Profit = totalProfit,
                                NetProfit = totalBuyingCost > 0
                                    ? totalProfit / totalBuyingCost * 100
                                    : 0,
                                GrossProfit = totalSellingTotal > 0
                                    ? totalProfit / totalSellingTotal * 100
                                    : 0
                            };
                        });
                }
                else if (ProfitgpCombo == "Department Group")
                {
                    // Department Group works like the customer grouping but is keyed on Category,
                    // and rows with a blank category are dropped.
                    filtered = filtered
                        .Where(sp => !string.IsNullOrEmpty(sp.Category))
                        .GroupBy(sp => sp.Category)
                        .Select(g =>
                        {
                            var totalBuyingCost = g.Sum(x => x.BuyingCost);
                            var totalSellingTotal = g.Sum(x => x.SellingTotal);
                            var totalProfit = g.Sum(x => x.Profit);
                            return new SalesProfitSingle
                            {
                                Category = g.Key,
                                BuyingCost = totalBuyingCost,
                                Measurement = g.First().Measurement,
                                TotalBuyingWithTax = g.Sum(x => x.TotalBuyingWithTax),
                                SellingTotal = totalSellingTotal,
                                TotalSellingWithTax = g.Sum(x => x.TotalSellingWithTax),
                                Profit = totalProfit,
                                NetProfit = totalBuyingCost > 0
                                    ? totalProfit / totalBuyingCost * 100
                                    : 0,
                                GrossProfit = totalSellingTotal > 0
                                    ? totalProfit / totalSellingTotal * 100
                                    : 0
                            };
                        });
                }
                // Any unrecognised mode arrives here with only the agent filter applied.
                return filtered;
            }
        }
        /// <summary>
        /// Appends one raw row; this raises the collection's own change event but none of the
        /// notifications for QueryResultView or the totals.
        /// </summary>
        public void AddToSalesProfitList(SalesProfitSingle salesProfitSingle)
        {
            SalesProfitList.Add(salesProfitSingle);
        }

        private bool _isColumnSettingsOpen;
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set
            {
                if (_isColumnSettingsOpen == value) return;
                _isColumnSettingsOpen = value;
                OnPropertyChanged(nameof(IsColumnSettingsOpen));
            }
        }

        /// <summary>
        /// Each toggle setter refreshes QueryResultView and writes the full set of toggles through
        /// SaveColumnVisibility. Every toggle defaults to shown except IsBuyingPriceVisible.
        /// </summary>
        private bool _isDateVisible = true;
        public bool IsDateVisible
        {
            get => _isDateVisible;
            set
            {
                if (_isDateVisible == value) return;
                _isDateVisible = value;
                OnPropertyChanged(nameof(IsDateVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isInvoiceNoVisible = true;
        public bool IsInvoiceNoVisible
        {
            get => _isInvoiceNoVisible;
            set
            {
                if (_isInvoiceNoVisible == value) return;
                _isInvoiceNoVisible = value;
                OnPropertyChanged(nameof(IsInvoiceNoVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isQuantityVisible = true;
        public bool IsQuantityVisible
        {
            get => _isQuantityVisible;
            set
            {
                if (_isQuantityVisible == value) return;
                _isQuantityVisible = value;
                OnPropertyChanged(nameof(IsQuantityVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        /// <summary>
        /// The only column toggle that starts hidden.
        /// </summary>
        private bool _isBuyingPriceVisible;
        public bool IsBuyingPriceVisible
        {
            get => _isBuyingPriceVisible;
            set
            {
                if (_isBuyingPriceVisible == value) return;
                _isBuyingPriceVisible = value;
                OnPropertyChanged(nameof(IsBuyingPriceVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isBuyingCostVisible = true;
        public bool IsBuyingCostVisible
        {
            get => _isBuyingCostVisible;
            set
            {
                if (_isBuyingCostVisible == value) return;
                _isBuyingCostVisible = value;
                OnPropertyChanged(nameof(IsBuyingCostVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isMeasurementVisible = true;
        public bool IsMeasurementVisible
        {
            get => _isMeasurementVisible;
            set
            {
                if (_isMeasurementVisible == value) return;
                _isMeasurementVisible = value;
                OnPropertyChanged(nameof(IsMeasurementVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isTotalBuyingWithTaxVisible = true;
        public bool IsTotalBuyingWithTaxVisible
        {
            get => _isTotalBuyingWithTaxVisible;
            set
            {
                if (_isTotalBuyingWithTaxVisible == value) return;
                _isTotalBuyingWithTaxVisible = value;
                OnPropertyChanged(nameof(IsTotalBuyingWithTaxVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isSellingTotalVisible = true;
        public bool IsSellingTotalVisible
        {
            get => _isSellingTotalVisible;
            set
            {
                if (_isSellingTotalVisible == value) return;
                _isSellingTotalVisible = value;
                OnPropertyChanged(nameof(IsSellingTotalVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isTotalSellingWithTaxVisible = true;
        public bool IsTotalSellingWithTaxVisible
        {
            get => _isTotalSellingWithTaxVisible;
            set
            {
                if (_isTotalSellingWithTaxVisible == value) return;
                _isTotalSellingWithTaxVisible = value;
                OnPropertyChanged(nameof(IsTotalSellingWithTaxVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isProfitVisible = true;
        public bool IsProfitVisible
        {
            get => _isProfitVisible;
            set
            {
                if (_isProfitVisible == value) return;
                _isProfitVisible = value;
                OnPropertyChanged(nameof(IsProfitVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isNetProfitVisible = true;
        public bool IsNetProfitVisible
        {
            get => _isNetProfitVisible;
            set
            {
                if (_isNetProfitVisible == value) return;
                _isNetProfitVisible = value;
                OnPropertyChanged(nameof(IsNetProfitVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isGrossProfitVisible = true;
        public bool IsGrossProfitVisible
        {
            get => _isGrossProfitVisible;
            set
            {
                if (_isGrossProfitVisible == value) return;
                _isGrossProfitVisible = value;
                OnPropertyChanged(nameof(IsGrossProfitVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isItemIdVisible = true;
        public bool IsItemIdVisible
        {
            get => _isItemIdVisible;
            set
            {
                if (_isItemIdVisible == value) return;
                _isItemIdVisible = value;
                OnPropertyChanged(nameof(IsItemIdVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isItemNameVisible = true;
        public bool IsItemNameVisible
        {
            get => _isItemNameVisible;
            set
            {
                if (_isItemNameVisible == value) return;
                _isItemNameVisible = value;
                OnPropertyChanged(nameof(IsItemNameVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isCustomerVisible = true;
        public bool IsCustomerVisible
        {
            get => _isCustomerVisible;
            set
            {
                if (_isCustomerVisible == value) return;
                _isCustomerVisible = value;
                OnPropertyChanged(nameof(IsCustomerVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isAgentVisible = true;
        public bool IsAgentVisible
        {
            get => _isAgentVisible;
            set
            {
                if (_isAgentVisible == value) return;
                _isAgentVisible = value;
                OnPropertyChanged(nameof(IsAgentVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        private bool _isDepartmentVisible = true;
        public bool IsDepartmentVisible
        {
            get => _isDepartmentVisible;
            set
            {
                if (_isDepartmentVisible == value) return;
                _isDepartmentVisible = value;
                OnPropertyChanged(nameof(IsDepartmentVisible));
                OnPropertyChanged(nameof(QueryResultView));
                SaveColumnVisibility();
            }
        }

        /// <summary>
        /// Writes the saved values straight into the backing fields rather than through the
        /// setters, because each setter would call SaveColumnVisibility and store a half-loaded
        /// set, up to seventeen times. The notifications that follow let bindings and
        /// QueryResultView catch up in one pass.
        /// </summary>
        protected void LoadColumnVisibility()
        {
            var saved = SalesProfitReportColumnVisibilityService.Load();
            _isDateVisible = saved.IsDateVisible;
            _isInvoiceNoVisible = saved.IsInvoiceNoVisible;
            _isQuantityVisible = saved.IsQuantityVisible;
            _isBuyingPriceVisible = saved.IsBuyingPriceVisible;
            _isBuyingCostVisible = saved.IsBuyingCostVisible;
            _isMeasurementVisible = saved.IsMeasurementVisible;
            _isTotalBuyingWithTaxVisible = saved.IsTotalBuyingWithTaxVisible;
            _isSellingTotalVisible = saved.IsSellingTotalVisible;
            _isTotalSellingWithTaxVisible = saved.IsTotalSellingWithTaxVisible;
            _isProfitVisible = saved.IsProfitVisible;
            _isNetProfitVisible = saved.IsNetProfitVisible;
            _isGrossProfitVisible = saved.IsGrossProfitVisible;
            _isItemIdVisible = saved.IsItemIdVisible;
            _isItemNameVisible = saved.IsItemNameVisible;
            _isCustomerVisible = saved.IsCustomerVisible;
            _isAgentVisible = saved.IsAgentVisible;
            _isDepartmentVisible = saved.IsDepartmentVisible;
            OnPropertyChanged(nameof(IsDateVisible));
            OnPropertyChanged(nameof(IsInvoiceNoVisible));
            OnPropertyChanged(nameof(IsQuantityVisible));
            OnPropertyChanged(nameof(IsBuyingPriceVisible));
            OnPropertyChanged(nameof(IsBuyingCostVisible));
            OnPropertyChanged(nameof(IsMeasurementVisible));
            OnPropertyChanged(nameof(IsTotalBuyingWithTaxVisible));
            OnPropertyChanged(nameof(IsSellingTotalVisible));
            OnPropertyChanged(nameof(IsTotalSellingWithTaxVisible));
            OnPropertyChanged(nameof(IsProfitVisible));
            OnPropertyChanged(nameof(IsNetProfitVisible));
            OnPropertyChanged(nameof(IsGrossProfitVisible));
            OnPropertyChanged(nameof(IsItemIdVisible));
            OnPropertyChanged(nameof(IsItemNameVisible));
            OnPropertyChanged(nameof(IsCustomerVisible));
            OnPropertyChanged(nameof(IsAgentVisible));
            OnPropertyChanged(nameof(IsDepartmentVisible));
            OnPropertyChanged(nameof(QueryResultView));
        }

        /// <summary>
        /// Snapshots all seventeen toggles into one settings object, so a change to a single column
        /// still rewrites the whole set.
        /// </summary>
        private void SaveColumnVisibility()
        {
            var settings = new SalesProfitReportColumnVisibilitySettings
            {
                IsDateVisible = _isDateVisible,
                IsInvoiceNoVisible = _isInvoiceNoVisible,
                IsQuantityVisible = _isQuantityVisible,
                IsBuyingPriceVisible = _isBuyingPriceVisible,
                IsBuyingCostVisible = _isBuyingCostVisible,
                IsMeasurementVisible = _isMeasurementVisible,
                IsTotalBuyingWithTaxVisible = _isTotalBuyingWithTaxVisible,
                IsSellingTotalVisible = _isSellingTotalVisible,
                IsTotalSellingWithTaxVisible = _isTotalSellingWithTaxVisible,
                IsProfitVisible = _isProfitVisible,
                IsNetProfitVisible = _isNetProfitVisible,
                IsGrossProfitVisible = _isGrossProfitVisible,
                IsItemIdVisible = _isItemIdVisible,
                IsItemNameVisible = _isItemNameVisible,
                IsCustomerVisible = _isCustomerVisible,
                IsAgentVisible = _isAgentVisible,
                IsDepartmentVisible = _isDepartmentVisible
            };

            SalesProfitReportColumnVisibilityService.Save(settings);
        }

        /// <summary>
        /// The SettingVis flags state which columns apply to the current mode; a column appears
        /// only when its SettingVis flag and its user toggle are both true. The amount, measurement
        /// and percentage columns are not gated by any flag and appear in every mode.
        /// </summary>
        public bool SettingVisDate =>
            ProfitgpCombo == "Invoice Group"
            || ProfitgpCombo == "Day Group";

        public bool SettingVisInvoiceNo =>
            ProfitgpCombo == "Invoice Group";

        /// <summary>
        /// This flag also gates the Buying Price column in QueryResultView.
        /// </summary>
        public bool SettingVisQuantity =>
            ProfitgpCombo == "Invoice Group"
            || ProfitgpCombo == "Item Group";

        public bool SettingVisItemId =>
            ProfitgpCombo == "Item Group";

        public bool SettingVisItemName =>
            ProfitgpCombo == "Item Group";

        public bool SettingVisCustomer =>
            ProfitgpCombo == "Customer Group";

        public bool SettingVisAgent =>
            ProfitgpCombo == "Invoice Group";

        public bool SettingVisDepartment =>
            ProfitgpCombo == "Department Group";

        /// <summary>
        /// Rebuilds a DataTable on every read from FilterSalesProfitList. Columns are added in a
        /// fixed order, one per enabled column, and each row then adds its values under the very
        /// same conditions and in the same order, because Rows.Add maps the object array to columns
        /// by position. Changing a condition in one loop but not the other shifts values into the
        /// wrong columns or makes Rows.Add throw.
        /// </summary>
        public DataTable QueryResultView
        {
            get
            {
                var filteredList = FilterSalesProfitList.ToList();
                // CurrencyDecimal sets the rounding for every money value and percentage in the
                // table; with 2, for example, 12.3456 shows as 12.35.
                int round = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;

                // Formats a percentage with the sign directly after the value
                string FormatPercent(double value)
                {
                    // Example: 20.456 with two decimals becomes "20.46%"; ToString uses the
                    // current culture's decimal separator.
                    return Math.Round(value, round).ToString() + "%";
                }

                DataTable dt = new DataTable();
                // Create columns based on which visibility toggles are enabled.
                if (SettingVisDate && IsDateVisible) dt.Columns.Add("Sales Date", typeof(string));
                if (SettingVisInvoiceNo && IsInvoiceNoVisible) dt.Columns.Add("Invoice No", typeof(string));
                if (SettingVisAgent && IsAgentVisible) dt.Columns.Add("Agent", typeof(string));
                if (SettingVisItemId && IsItemIdVisible) dt.Columns.Add("Item ID", typeof(string));
                if (SettingVisItemName && IsItemNameVisible) dt.Columns.Add("Item Name", typeof(string));
                if (SettingVisCustomer && IsCustomerVisible) dt.Columns.Add("Customer", typeof(string));
                if (SettingVisDepartment && IsDepartmentVisible) dt.Columns.Add("Department", typeof(string));
                if (SettingVisQuantity && IsQuantityVisible) dt.Columns.Add("Quantity", typeof(double));
                if (SettingVisQuantity && IsBuyingPriceVisible) dt.Columns.Add("Buying Price", typeof(double));
                if (IsBuyingCostVisible) dt.Columns.Add("Buying Cost", typeof(double));
                if (IsMeasurementVisible) dt.Columns.Add("Measurement", typeof(string));
                if (IsTotalBuyingWithTaxVisible) dt.Columns.Add("Total Buying Cost With Tax", typeof(double));
                if (IsSellingTotalVisible) dt.Columns.Add("Selling Total", typeof(double));
                if (IsTotalSellingWithTaxVisible) dt.Columns.Add("Total Selling With Tax", typeof(double));
                if (IsProfitVisible) dt.Columns.Add("Profit", typeof(double));
                // The percentage columns are typed as string because each value carries its "%"
                // sign.
                if (IsNetProfitVisible) dt.Columns.Add("Net Profit %", typeof(string));
                if (IsGrossProfitVisible) dt.Columns.Add("Gross Profit %", typeof(string));


                foreach (var row in filteredList)
                {
                    List<object> rowData = new();
                    // Dates are written day-month-year with dashes, and a missing date becomes an
                    // empty string.
                    if (SettingVisDate && IsDateVisible) rowData.Add(row.SalesDate?.ToString("dd-MM-yyyy") ?? "");
                    if (SettingVisInvoiceNo && IsInvoiceNoVisible) rowData.Add(row.InvoiceNo ?? "");
                    // Grouped invoice rows keep the agent name of their first line; when that name
                    // is empty, the id is looked up through ResolveAgentName.
                    if (SettingVisAgent && IsAgentVisible) rowData.Add(!string.IsNullOrEmpty(row.AgentName) ? row.AgentName : ResolveAgentName(row.AgentId));
                    if (SettingVisItemId && IsItemIdVisible) rowData.Add(row.ItemId ?? "");
                    if (SettingVisItemName && IsItemNameVisible) rowData.Add(row.ItemName ?? "");
                    if (SettingVisCustomer && IsCustomerVisible) rowData.Add(row.Customer ?? "");
                    if (SettingVisDepartment && IsDepartmentVisible) rowData.Add(row.Category ?? "");
                    // Quantity is stored unrounded, while the money values are rounded to the
                    // currency decimals.
                    if (SettingVisQuantity && IsQuantityVisible) rowData.Add(row.Quantity);
                    if (SettingVisQuantity && IsBuyingPriceVisible) rowData.Add(Math.Round(row.BuyingPrice, round));
                    if (IsBuyingCostVisible) rowData.Add(Math.Round(row.BuyingCost, round));
                    if (IsMeasurementVisible) rowData.Add(row.Measurement ?? "");
                    if (IsTotalBuyingWithTaxVisible) rowData.Add(Math.Round(row.TotalBuyingWithTax, round));
                    if (IsSellingTotalVisible) rowData.Add(Math.Round(row.SellingTotal, round));
                    if (IsTotalSellingWithTaxVisible) rowData.Add(Math.Round(row.TotalSellingWithTax, round));
                    if (IsProfitVisible) rowData.Add(Math.Round(row.Profit, round));
                    // Append percentage sign for net and gross profit values.
                    if (IsNetProfitVisible) rowData.Add(FormatPercent(row.NetProfit));
                    if (IsGrossProfitVisible) rowData.Add(FormatPercent(row.GrossProfit));


                    dt.Rows.Add(rowData.ToArray());
                }
                return dt;
            }
        }

        /// <summary>
        /// Totals read FilterSalesProfitList, so they follow the same filter and grouping as the
        /// table. Grouping changes a sum only where Customer or Department Group drops rows with a
        /// blank key.
        /// </summary>
        public double SumProfit
        {
            get
            {
                double s = FilterSalesProfitList.Sum(row => row.Profit);
                return Math.Round(s, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double SumBuyingCost
        {
            get
            {
                double s = FilterSalesProfitList.Sum(row => row.BuyingCost);
                return Math.Round(s, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double SumSellingTotal
        {
            get
            {
                double s = FilterSalesProfitList.Sum(row => row.SellingTotal);
                return Math.Round(s, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        /// <summary>
        /// Overall markup percentage: summed SellingTotal minus BuyingCost, divided by summed
        /// BuyingCost. Example: selling 150 and cost 120 give 30 / 120 × 100 = 25, and a zero cost
        /// returns 0 instead of dividing. Profit is recomputed from the two amounts rather than
        /// summed from the Profit field, and the filtered query is enumerated twice.
        /// </summary>
        public double totProfit
        {
            get
            {
                double profit = FilterSalesProfitList.Sum(row => row.SellingTotal - row.BuyingCost);
                double cost = FilterSalesProfitList.Sum(row => row.BuyingCost);
                if (cost == 0) return 0;
                return Math.Round((profit / cost) * 100, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            }
        }
        /// <summary>
        /// Overall margin percentage: the same profit divided by summed SellingTotal. With the
        /// figures above, 30 / 150 × 100 = 20; a zero selling total returns 0.
        /// </summary>
        public double totGrossProfit
        {
            get
            {

                double profit = FilterSalesProfitList.Sum(row => row.SellingTotal - row.BuyingCost);
                double totalP = FilterSalesProfitList.Sum(row => row.SellingTotal);
                if (totalP == 0) return 0;
                return Math.Round((profit / totalP) * 100, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        /// <summary>
        /// Sum of TotalBuyingWithTax over the filtered rows, rounded like the other totals.
        /// </summary>
        public double totalBuyWithTax
        {
            get
            {
                double s = FilterSalesProfitList.Sum(row => row.TotalBuyingWithTax);
                return Math.Round(s, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        /// <summary>
        /// Sum of TotalSellingWithTax over the filtered rows, rounded to the currency decimals.
        /// </summary>
        public double Tselprice
        {
            get
            {
                double s = FilterSalesProfitList.Sum(row => row.TotalSellingWithTax);
                return Math.Round(s, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        /// <summary>
        /// Empty means no agent filter; a change refreshes the table and every total, since
        /// FilterSalesProfitList filters on it.
        /// </summary>
        private string _agentId = "";

        public string AgentId
        {
            get => _agentId;
            set
            {
                if (_agentId == value)
                    return;

                _agentId = value;
                OnPropertyChanged(nameof(AgentId));
                NotifyFilteredTotalsChanged();
            }
        }

        /// <summary>
        /// Lists the derived properties that depend on the filters; the setters of CheckedCat,
        /// CheckedMainCat, CheckedSubCat and AgentId call it. ProfitgpCombo raises these same names
        /// itself, plus the SettingVis flags.
        /// </summary>
        private void NotifyFilteredTotalsChanged()
        {
            OnPropertyChanged(nameof(QueryResultView));
            OnPropertyChanged(nameof(totalBuyWithTax));
            OnPropertyChanged(nameof(SumProfit));
            OnPropertyChanged(nameof(Tselprice));
            OnPropertyChanged(nameof(totGrossProfit));
            OnPropertyChanged(nameof(totProfit));
            OnPropertyChanged(nameof(SumBuyingCost));
            OnPropertyChanged(nameof(SumSellingTotal));
        }

        //Model List
        private List<HrmModel.StaffDb> _agentList;
        /// <summary>
        /// The getter creates an empty list on first read and the setter raises no notification, so
        /// AgentNameLoad announces the change itself.
        /// </summary>
        public List<HrmModel.StaffDb> AgentList
        {
            get { return _agentList ??= new List<HrmModel.StaffDb>(); }
            set
            {
                if (_agentList == value) return;
                _agentList = value;
            }
        }
        int checkCatindex = 0;
        public int CheckCatindex
        {
            get => checkCatindex;
            set
            {
                if (checkCatindex == value) return;
                checkCatindex = value;
                OnPropertyChanged(nameof(CheckCatindex));
            }
        }
        private ObservableCollection<CategoryItem> _DeptCombo;
        /// <summary>
        /// The getter creates the collection on first read, and recreates it if null was assigned,
        /// so it never returns null; the setter raises no notification.
        /// </summary>
        public ObservableCollection<CategoryItem> DeptCombo
        {
            get => _DeptCombo ??= new ObservableCollection<CategoryItem>();
            set => _DeptCombo = value;
        }

        /// <summary>
        /// Copies the "All" entry's state to every other department, treating a missing "All" as
        /// unchecked. Each change raises that entry's DeptChanged, so OnDeptChanged runs once for
        /// each changed entry.
        /// </summary>
        private void Deptchaned()
        {
            bool allSelected = DeptCombo.FirstOrDefault(x => x.Name == "All")?.IsChecked ?? false;
            foreach (var item in DeptCombo)
            {
                if (item.Name != "All")
                    item.IsChecked = allSelected;
            }

        }

        private ObservableCollection<MainCategoryItem> _MainCategories;
        public ObservableCollection<MainCategoryItem> MainCategories
        {
            // Same lazy creation as DeptCombo, so the getter never returns null.
            get { return _MainCategories ??= new ObservableCollection<MainCategoryItem>(); }
            set
            {
                if (_MainCategories == value) return;
                _MainCategories = value;
            }
        }
        /// <summary>
        /// Reloads staff through PelbevanPref._hrmModel, then builds AgentList with an "All" entry
        /// carrying an empty id_staff_reg first, followed by staffAgents in their own order.
        /// </summary>
        public async Task AgentNameLoad()
        {
            await PelbevanPref._hrmModel.LoadEmployeeList();
            AgentList = new List<HrmModel.StaffDb>
            {
                new HrmModel.StaffDb { FirstName = "All", id_staff_reg = "" }
            }.Concat(PelbevanPref._hrmModel.staffAgents).ToList();
            OnPropertyChanged(nameof(AgentList));

        }
        /// <summary>
        /// Looks up the first name of the agent with the matching id_staff_reg in the loaded
        /// staffAgents. An empty id, a missing model or list, or no match all give an empty string.
        /// </summary>
        protected static string ResolveAgentName(string agentId)
        {
            if (string.IsNullOrEmpty(agentId))
                return string.Empty;

            return PelbevanPref._hrmModel?.staffAgents?.FirstOrDefault(a => a.id_staff_reg == agentId)?.FirstName ?? string.Empty;
        }

        private ObservableCollection<SubCategoryItem> _SubCategories;
        public ObservableCollection<SubCategoryItem> SubCategories
        {
            // Same lazy creation as DeptCombo, so the getter never returns null.
            get { return _SubCategories ??= new ObservableCollection<SubCategoryItem>(); }
            set
            {
                if (_SubCategories == value) return;
                _SubCategories = value;
            }
        }
        /// <summary>
        /// Rebuilds SubCategories for the main categories named in catchecklist, following the
        /// pattern of LoadMainCat. A checked "All" comes first, then each distinct non-empty Sub of
        /// the SubCategoryList entries whose Main matches, all checked; CheckedSubCat is then
        /// seeded from them.
        /// </summary>
        public async Task LoadSubCat(string catchecklist)
        {
            List<SubCategoryItem> subCategories = new List<SubCategoryItem>
            {
                    new SubCategoryItem() {Name = "All",IsChecked = true}
            };

            var uniqueNames = new HashSet<string>();
            uniqueNames.Add("All");

            foreach (var main in catchecklist.Split(','))
            {
                if (main == "All") continue;

                // The query is deferred: uniqueNames.Add runs while AddRange enumerates it in this
                // same iteration, so a name already taken under an earlier main category is
                // dropped before the next main category is read.
                var filteredNames = ItemsModel._itemCategory.SubCategoryList
                    .Where(x => x.Main == main)
                    .Select(sub => sub.Sub)
                    .Where(name => !string.IsNullOrEmpty(name) && uniqueNames.Add(name))
                    .Select(name => new SubCategoryItem { Name = name, IsChecked = true });
                subCategories.AddRange(filteredNames);
            }
            // The new list is built first and the collection is cleared only afterwards, so
            // SubCategories keeps its old entries until the new ones are ready.
            SubCategories?.Clear();

            foreach (SubCategoryItem viewModel in subCategories)
            {
                SubCategories?.Add(viewModel);
                viewModel.SubCatChanged += OnSubCatChanged;
            }
            CheckedSubCat = SubCategories?.Where(x => x.IsChecked).Select(x => x.Name).ToList();
        }

        private bool _isSubBulkUpdating = false;

        /// <summary>
        /// Same "All" synchronisation as OnDeptChanged, applied to SubCategories, with "All" at
        /// index 0 as LoadSubCat builds it.
        /// </summary>
        private void OnSubCatChanged(SubCategoryItem changedItem)
        {
            if (_isSubBulkUpdating) return;
            _isSubBulkUpdating = true;

            if (changedItem.Name == "All")
            {
                bool value = changedItem.IsChecked;
                foreach (var item in SubCategories)
                {
                    item.SubCatChanged -= OnSubCatChanged;
                    item.IsChecked = value;
                    item.SubCatChanged += OnSubCatChanged;
                }
            }
            else
            {
                var allItem = SubCategories.FirstOrDefault(x => x.Name == "All");
                if (allItem != null)
                {
                    allItem.SubCatChanged -= OnSubCatChanged;
                    allItem.IsChecked = SubCategories.Skip(1).All(x => x.IsChecked);
                    allItem.SubCatChanged += OnSubCatChanged;
                }
            }

            _isSubBulkUpdating = false;

            OnPropertyChanged(nameof(SubCategories));
        }
        #endregion properties
        /// <summary>
        /// Checkable department entry. IsChecked raises PropertyChanged for bindings and then
        /// DeptChanged, and only when the value actually changes, so setting the same value twice
        /// fires nothing.
        /// </summary>
        public class CategoryItem : INotifyPropertyChanged
        {
            public string Name { get; set; }

            private bool _isChecked;
            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    if (_isChecked != value)
                    {
                        _isChecked = value;
                        OnPropertyChanged(nameof(IsChecked));
                        // The custom event fires after PropertyChanged, so its handlers already
                        // see the new value stored.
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
        /// Main-category counterpart of CategoryItem, with the same raise-only-on-change rule,
        /// reporting through MainCatChanged.
        /// </summary>
        public class MainCategoryItem : INotifyPropertyChanged
        {
            public string Name { get; set; }
            private bool _isChecked;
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
        /// Sub-category counterpart of CategoryItem, with the same raise-only-on-change rule,
        /// reporting through SubCatChanged.
        /// </summary>
        public class SubCategoryItem : INotifyPropertyChanged
        {
            public string Name { get; set; }
            private bool _isChecked;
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
