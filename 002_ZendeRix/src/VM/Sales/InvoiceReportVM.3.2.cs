/*
 * Drives the paged invoice report screen. It fills the filter drop-downs (floors, referrers,
 * agents, billers, cost centres, suppliers), putting an "All" entry with an empty id or name at
 * the top of each. A search runs three things at once: a count query, a page load and a totals
 * query. It then builds one ActivityPages entry per page of PageSize invoices and a short window
 * of page buttons around CurrentPage. Many displayed values are computed, so each step that
 * changes data raises OnPropertyChanged for them, and the view refreshes only through these
 * notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.AgentModel;
using ZendeRix.Models.HrmModel;
using ZendeRix.Models.Sealed;
using ZendeRix.Models.SupplierModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using static ZendeRix.Models.PelbevanPref;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Each simple property here returns early when the value is unchanged, so bindings get a
        /// notification only on a real change.
        /// </summary>
        public int OrderMethodIntex
        {
            get { return _OrderMethodIntex; }
            set { if (_OrderMethodIntex == value) return; _OrderMethodIntex = value; OnPropertyChanged(nameof(OrderMethodIntex)); }
        }

        public bool ShowFloor
        {
            get { return _showFloor; }
            set { if (_showFloor == value) return; _showFloor = value; OnPropertyChanged(nameof(ShowFloor)); }
        }

        public bool ShowOrderTypes
        {
            get { return _showOrderTypes; }
            set { if (_showOrderTypes == value) return; _showOrderTypes = value; OnPropertyChanged(nameof(ShowOrderTypes)); }
        }

        public async Task LoadFloorList()
        {
            // Floors are loaded only when the PosM setting is on; otherwise ShowFloor and
            // FloorList are left untouched.
            if (!SettingsModel._PelbevanSet.PosM) return;
            ShowFloor = true;
            FloorList.Clear();
            FloorList.Add("All");
            // Reads the Orderx.Flr value from each moredetails JSON document. A missing value
            // becomes '' through COALESCE and is then filtered out, so only non-empty distinct
            // floors follow the "All" entry.
            var sql = "SELECT DISTINCT(COALESCE(`MoreDetails`->>'$.Orderx.Flr','')) AS 'Flrs' FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Orderx.Flr','') != ''";
            await foreach (var item in PelbeVanDb.MySQLStreamAsync(sql, r => new MoreDetailsModel { Floor = r.GetString("Flrs") }))
            {
                FloorList.Add(item.Floor);
            }
            // FloorList is filled in place, so the property is raised once at the end to make
            // bindings re-read it.
            OnPropertyChanged(nameof(FloorList));
        }

        public int cmbselectModeIndex
        {
            get { return _cmbselectModeIndex; }
            set { if (_cmbselectModeIndex == value) return; _cmbselectModeIndex = value; OnPropertyChanged(nameof(cmbselectModeIndex)); }
        }

        public string ModeType
        {
            get { return _modetype; }
            set { if (_modetype == value) return; _modetype = value; OnPropertyChanged(nameof(ModeType)); }
        }

        public async Task ReferrerNameLoad()
        {
            await _referrerList.LoadReferenceList();
            ReferenceList = new List<ReferenceModel> {
                new ReferenceModel { Name = "All", Idd = "" }
            }.Concat(_referrerList.ReferenceList).ToList();
            OnPropertyChanged(nameof(ReferenceList));
        }

        public async Task AgentNameLoad()
        {
            // Only employees whose moredetails.Agent flag is set are offered as agents.
            await _hrmModel.LoadEmployeeList();
            AgentList = new List<StaffDb> {
                new StaffDb { FirstName = "All", id_staff_reg = "" }
            }.Concat(_hrmModel.EmployeeList.Where(x => x.moredetails.Agent)).ToList();
            OnPropertyChanged(nameof(AgentList));
        }
        public async Task LoadBiller()
        {
            await HrmStatic._staffLoginList.LoadStaffLoginDetails();
            List<StaffLoginModel> logins;
            // The full login list is used when biller limiting is off, or when the current user
            // has no non-admin login in the list (an admin, or a user not found). Only when
            // limiting is on and the user is a non-admin is the list cut down to the user's own
            // login.
            if (!IsEnableBiller || !HrmStatic._staffLoginList.staffLogins.Any(staff => staff.StaffPower != "admin" && staff.Id == _runtime.LoginData.userId))
            {
                logins = HrmStatic._staffLoginList.staffLogins.ToList();
            }
            else
            {
                logins = HrmStatic._staffLoginList.staffLogins
                                .Where(staff => staff.Id == _runtime.LoginData.userId)
                                .ToList();
            }
            List<StaffLoginModel> staffLogins = logins;
            LoginList?.Clear();
            // With DefaultBiller access no "All" entry is added, so the user has to choose a
            // specific biller.
            if (_accessLimit.sales.DefaultBiller)
            {
                LoginList = new ObservableCollection<StaffLoginModel>(staffLogins);
            }
            else
            {
                staffLogins = new ObservableCollection<StaffLoginModel>
                { new StaffLoginModel { StaffName = "All", Id = "" } }
                            .Concat(staffLogins).ToList();
                LoginList = new ObservableCollection<StaffLoginModel>(staffLogins);
            }
            OnPropertyChanged(nameof(IsEnableBiller));
            OnPropertyChanged(nameof(LoginList));
        }

        public IList<Costcentre> CostCentresList { get; set; }

        public IList<Supplier_model> SupplierList { get; set; }

        public void LoadCostCentres()
        {
            // Skipped entirely when the costCenter rule is off, so CostCentresList keeps whatever
            // it held before. Unlike the other loaders this one is synchronous.
            if (!_orgRules.costCenter) return;
            _CostCentreList.LoadCostCentre(false);
            CostCentresList = new List<Costcentre> {
                new Costcentre { CostCent = "All", idx = "" }
            }.Concat(_CostCentreList.Data).ToList();
            OnPropertyChanged(nameof(CostCentresList));
        }

        public async Task LoadSupplier()
        {
            await _SupplierList.LoadSupplier();
            SupplierList = new List<Supplier_model> {
                new Supplier_model { Supplier = "All", SupplierId = "" }
            }.Concat(_SupplierList.Supplier).ToList();
            OnPropertyChanged(nameof(SupplierList));
        }


        public ObservableCollection<ActivityPages> ActivityPageList { get => _activityPageList ?? (_activityPageList = new ObservableCollection<ActivityPages>()); set => _activityPageList = value; }

        /// <summary>
        /// The collection is rebuilt on every read. Its page items are the same objects held in
        /// ActivityPageList, so setting isSelected through it changes those shared pages; only the
        /// ellipsis markers are new. Example with 12 pages and CurrentPage 6: start 4, end 8,
        /// giving 1 … 4 5 6 7 8 … 12. With CurrentPage 11: start 9 and end 12 make a window of only
        /// 4, so start moves back to 8, giving 1 … 8 9 10 11 12.
        /// </summary>
        public ObservableCollection<ActivityPages> VisibleActivityPages
        {
            get
            {
                var visiblePages = new ObservableCollection<ActivityPages>();

                if (ActivityPageList == null || ActivityPageList.Count == 0)
                    return visiblePages;

                int totalPages = ActivityPageList.Count;
                int maxVisible = 5;  // Maximum number of pages to display at a time

                // If there are fewer than or equal to maxVisible pages, display them all.
                if (totalPages <= maxVisible)
                {
                    foreach (var page in ActivityPageList)
                        visiblePages.Add(page);
                    return visiblePages;
                }

                // Calculate the range of pages to show around the current page.
                // We'll show up to two pages before and two pages after the current page.
                int start = Math.Max(CurrentPage - 2, 1);
                // start is 1-based, which is why the copy loop below indexes from start - 1.
                int end = Math.Min(start + maxVisible - 1, totalPages);

                // Adjust the start if the window is too short due to being at the beginning.
                if (end - start + 1 < maxVisible)
                    start = Math.Max(end - maxVisible + 1, 1);

                // Always show the first page.
                if (start > 1)
                {
                    visiblePages.Add(ActivityPageList.First());
                    // Optionally show ellipsis after the first page if needed.
                    if (start > 2)
                        visiblePages.Add(new ActivityPages { IsEllipsis = true });
                }

                // Add the pages in our computed window.
                for (int i = start - 1; i < end; i++)
                    visiblePages.Add(ActivityPageList[i]);


                // Always show the last page.
                if (end < totalPages)
                {
                    // Optionally show ellipsis before the last page if needed.
                    if (end < totalPages - 1)
                        visiblePages.Add(new ActivityPages { IsEllipsis = true });
                    visiblePages.Add(ActivityPageList.Last());
                }

                return visiblePages;
            }
        }

        /// <summary>
        /// ShowPagination depends on how many pages exist, so it is raised on each add as well.
        /// </summary>
        public void AddActivityPage(ActivityPages Activity)
        {
            ActivityPageList.Add(Activity);
            OnPropertyChanged(nameof(ActivityPageList));
            OnPropertyChanged(nameof(ShowPagination));
        }

        public int PageSize
        {
            get { return _pageSize; }
            // The new size is saved to the general settings before anything else. If a result set
            // is already loaded, the pages are rebuilt, the view jumps back to page 1 and that
            // page is reloaded. The reload is started without being awaited, so the setter returns
            // before the data arrives.
            set
            {
                if (_pageSize == value) return;
                _pageSize = value;
                OnPropertyChanged(nameof(PageSize));
                OnPropertyChanged(nameof(ResultsSummary));
                OnPropertyChanged(nameof(ShowPagination));
                // Save page size in settings
                SettingsModel._PelbevanSet.PageSize = value;
                PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
                if (TotalInvoices > 0)
                {
                    CreateActivityPages();
                    CurrentPage = 1;
                    LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
                }
            }
        }
        /// <summary>
        /// Example: PageSize 50 and TotalInvoices 120. On page 2, 100 &lt; 120, so Next is allowed;
        /// on page 3, 150 is not below 120, so it is not. A PageSize of 0 means one page holding
        /// everything, so Next is never allowed.
        /// </summary>
        public bool CanNext => PageSize > 0 && CurrentPage * PageSize < TotalInvoices;
        public bool CanPrevious => CurrentPage > 1;
        public bool ShowPagination => PageSize > 0 && TotalInvoices > 0 && (ActivityPageList?.Count ?? 0) > 0;
        public int ResultsStart
        {
            get
            {
                if (TotalInvoices == 0) return 0;
                if (PageSize == 0) return 1;
                // Example: page 3 with PageSize 50 starts at 101. ResultsEnd gives min(150, 120) =
                // 120 when there are 120 invoices.
                return (CurrentPage - 1) * PageSize + 1;
            }
        }
        public int ResultsEnd
        {
            get
            {
                if (PageSize == 0) return TotalInvoices;
                return Math.Min(CurrentPage * PageSize, TotalInvoices);
            }
        }

        public string ResultsSummary => TotalInvoices == 0? "Results: 0 - 0 of 0": $"Results: {ResultsStart} - {ResultsEnd} of {TotalInvoices}";

        private async Task LoadNextPages()
        {
            if (CanNext)
            {
                // The pre-increment moves CurrentPage forward before the load, so the next page is
                // fetched. Page 0 is passed when PageSize is 0, matching the single page that
                // covers every invoice.
                await LoadInvoiceReport(PageSize == 0 ? 0 : ++CurrentPage);
                // VisibleActivityPages is computed, so raising it makes the view rebuild the page
                // window around the new CurrentPage. The loop then marks only the current page as
                // selected among the visible ones.
                OnPropertyChanged(nameof(VisibleActivityPages));
                VisibleActivityPages.ToList().ForEach(page => { 
                    if(page.pageNo == CurrentPage) page.isSelected = true; 
                    else page.isSelected = false;
                });
            }
        }

        private async Task LoadPreviousPage()
        {
            if (CanPrevious)
            {
                // Unlike LoadNextPages, the decrement happens before the call, so the earlier page
                // number is the one passed in.
                CurrentPage--;
                await LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
                OnPropertyChanged(nameof(VisibleActivityPages));
                VisibleActivityPages.ToList().ForEach(page => { 
                    if(page.pageNo == CurrentPage) page.isSelected = true; 
                    else page.isSelected = false;
                });
            }
        }

        private async Task SearchInvoiceFun(object obj)
        {
            Stopwatch totalSw = Stopwatch.StartNew();
            // A new search always starts at page 1 and serial number 1, whatever page was shown
            // before.
            Slno = 1;
            CurrentPage = 1;

            // The count, page load and totals tasks are started together and awaited as a group.
            // The page structure is built only afterwards, because CreateActivityPages needs
            // TotalInvoices from the count.
            var countTask = GetTotalInvoiceCountFromDB();

            var reportTask = LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);

            // Skip heavy archived-only sum query; footer totals are recalculated from the loaded invoices.
            Task sumTask = UseArchivedInvoiceSources ? Task.CompletedTask : PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);
            await Task.WhenAll(countTask, reportTask, sumTask);
            totalSw.Stop();
            // Awaiting the finished task again only reads its stored result; the query does not
            // run twice.
            TotalInvoices = await countTask;
            CreateActivityPages();
            if (UseArchivedInvoiceSources)
                RecalculateFooterTotalsFromLoadedInvoiceList();

            inputChange();
            InputChangeCalculation();
            OnPropertyChanged(nameof(VisibleActivityPages));
            VisibleActivityPages.ToList().ForEach(page => {
                if (page.pageNo == CurrentPage) page.isSelected = true;
                else page.isSelected = false;
            });
        }

        private void CreateActivityPages()
        {
            // Pages are always rebuilt from scratch. Example: 120 invoices at PageSize 50 give
            // ceil(2.4) = 3 pages covering items 0–50, 50–100 and 100–120. With PageSize 0 there
            // is one page covering everything, and there is none when TotalInvoices is 0.
            ActivityPageList?.Clear();
            OnPropertyChanged(nameof(ShowPagination));
            if (PageSize == 0)
            {
                if (TotalInvoices > 0)
                    AddActivityPage(new ActivityPages { fromItem = 0, toItem = TotalInvoices, pageNo = 1 });
            }
            else
            {
                int totalPages = (int)Math.Ceiling((double)TotalInvoices / PageSize);
                for (int i = 0; i < totalPages; i++)
                {
                    int from = i * PageSize;
                    int to = Math.Min(from + PageSize, TotalInvoices);
                    AddActivityPage(new ActivityPages { fromItem = from, toItem = to, pageNo = i + 1 });
                }
            }
            OnPropertyChanged(nameof(ShowPagination));
        }
        private async Task<int> GetTotalInvoiceCountFromDB()
        {
            _ = Stopwatch.StartNew();
            try
            {
                return await GetTotalInvoiceCountFromDBImpl();
            }
            finally
            {
            }
        }

        private async Task<int> GetTotalInvoiceCountFromDBImpl()
        {
            // Archived sources are counted by a helper that merges them; every query built below
            // applies only to the live Table.
            if (UseArchivedInvoiceSources)
            {
                return await PelbeVanInvoiceReportHelper.GetMergedInvoiceReportRowCount(this);
            }

            (string fromDate, string fromTime, string toTime) = PelbeVanInvoiceReportHelper.GetReportDateTimeBounds(this.DateFrom, this.DateTo, this.TimeFrom, this.TimeTo, invoiceSource: this.Table, tableAlias: "");
            string predicate = PelbeVanInvoiceReportHelper.GetReportDateTimePredicate(this.DateFrom, this.DateTo, this.TimeFrom, this.TimeTo, invoiceSource: this.Table, tableAlias: "");
            string returnFilter = this.ReturnReport ? " AND invoicetype = 'Return' " : string.Empty;
            string disableInvoice = this.DisableInvoice ? " AND `BillStatus` = 'Disable' " : " AND `BillStatus` != 'Disable' ";
            string closingFilter = string.Empty;
            if (this.SkipDateFilterForClosing)
            {
                // When the "All" closing entry is selected, every other closing time goes into the
                // IN list whether or not it is selected itself. Each value is escaped with
                // MySqlHelper.EscapeString before it is wrapped in quotes.
                if (this.ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime == "All"))
                {
                    var refs = this.ClosingTimeList.Where(x => x.ClosingTime != "All").Select(x => $"'{MySqlConnector.MySqlHelper.EscapeString(x.ClosingTime)}'");
                    closingFilter = string.Join(", ", refs);
                }
                else if (this.ClosingTimeList.Any(x => x.IsSelect && x.ClosingTime != "ClosingTime"))
                {
                    var refs = this.ClosingTimeList.Where(x => x.IsSelect).Select(x => $"'{MySqlConnector.MySqlHelper.EscapeString(x.ClosingTime)}'");
                    closingFilter = string.Join(", ", refs);
                }
                // else if nothing is selected -> closingFilter stays empty, so the count is 0
                else if (!this.ClosingTimeList.Any(x => x.IsSelect))
                {
                    closingFilter = string.Empty;
                }
            }
            // In closing mode the date predicate and the ref filter are both left out, and the
            // selected closing refs alone limit the rows.
            string additionalFilter = this.SkipDateFilterForClosing ? string.Empty : GetRefSqlFilter(string.Empty);
            var billModeFilter = GetBillModeSqlFilter(string.Empty);
            if (!string.IsNullOrEmpty(billModeFilter))
                billModeFilter = billModeFilter.Replace("s.`invoicetype`", "`invoicetype`").Replace(".`invoicetype`", "`invoicetype`");
            // Date mode queries the invoice table without an alias. The other date methods alias
            // the invoices as s and the moredetails join as m, so the order-type and
            // edited-invoice filters receive matching aliases.
            var orderTypeFilter = GetOrderTypeSqlFilter(DateMethod == "Date" || string.IsNullOrEmpty(DateMethod) ? "" : "s", "m", DateMethod == "Date" || string.IsNullOrEmpty(DateMethod));
            var editedInvoiceFilter = GetEditedInvoiceSqlFilter(DateMethod == "Date" || string.IsNullOrEmpty(DateMethod) ? "" : "s");
            string whereFilter; string countSQL;
            // Builds one of three WHERE clauses: closing refs, invoice date, or the order date
            // read from the joined moredetails JSON between fromTime and toTime. If the JSON is
            // not valid, the CASE gives null, so that row fails the BETWEEN test.
            if (this.SkipDateFilterForClosing)
            {
                string refClause = string.IsNullOrWhiteSpace(closingFilter) ? " 1 = 0 " : " `Ref` IN (" + closingFilter + ") ";
                whereFilter = $" {refClause} {returnFilter} {disableInvoice} {billModeFilter} {orderTypeFilter} {editedInvoiceFilter} ";
            }
            else if (DateMethod == "Date" || string.IsNullOrEmpty(DateMethod))
                whereFilter = $" {predicate} {returnFilter} {disableInvoice} {billModeFilter} {additionalFilter} {orderTypeFilter} {editedInvoiceFilter} ";
            else
                whereFilter = $" ((CASE WHEN JSON_VALID(m.`MoreDetails`) THEN DATE_FORMAT(m.`MoreDetails`->>'$.Orderx.OrderDate', '%Y-%m-%d')\r\nELSE null END) BETWEEN '{fromTime}' AND '{toTime}') {returnFilter} {disableInvoice} {billModeFilter} {additionalFilter} {orderTypeFilter} {editedInvoiceFilter} ";
            // Grouping by InvoiceNo counts each invoice number once, however many rows it has. The
            // order-date form joins moredetails on the invoice number, table name and mode, so the
            // JSON date can be filtered.
            if ((DateMethod == "Date" || string.IsNullOrEmpty(DateMethod)))
                countSQL = $"SELECT COUNT(*) FROM (SELECT InvoiceNo FROM {Table} WHERE {whereFilter} GROUP BY InvoiceNo)x;";
            else
                countSQL = $"SELECT COUNT(*) FROM (SELECT s.InvoiceNo FROM {Table} s LEFT JOIN moredetails m ON s.InvoiceNo = m.RefNo AND m.`Table` = '{Table}' AND m.`mode` = s.`invoicetype` WHERE {whereFilter} GROUP BY s.InvoiceNo)x;";
            // The scalar result is converted with Convert.ToInt32, which throws if the value is
            // not numeric.
            return System.Convert.ToInt32(await PelbeVanDb.MySQLStringAsync(countSQL));
        }

        public async Task LoadInvoiceReport(int page = 0)
        {
            // Archived loading gives no separate totals query, so the footer totals are
            // recalculated from the rows just loaded. The main-view cache is invalidated before
            // the right-side list and the bindings are refreshed, so they read the new rows.
            if (UseArchivedInvoiceSources)
                await PelbeVanInvoiceReportHelper.LoadInvoiceReportWithArchivedSources(this, page);
            else
                await PelbeVanInvoiceReportHelper.LoadInvoiceReport(this, page);
            if (UseArchivedInvoiceSources)
                RecalculateFooterTotalsFromLoadedInvoiceList();
            InvalidateInvoiceReportMainCache();
            LoadRightSideList(string.Empty);
            inputChange();
            // IsLoading is cleared only here, after both the load and the notifications have run.
            IsLoading = false;
            OnPropertyChanged(nameof(TotalCashAmount));
        }

        public void AddInvoiceReport(InvoiceReportSingle reportSingle, bool _reloadUi = true)
        {
            // Add a shallow copy to prevent cross-invoice property contamination.
            InvoiceReportList.Add(reportSingle.ShallowCopy());
            // Passing false lets a caller add many rows and refresh the view once at the end
            // instead of after every row.
            if (_reloadUi)
                ReloadInvoiceReportUI();
        }

        public void BulkLoadInvoiceReport(List<InvoiceReportSingle> items)
        {
            // Replaces the whole collection rather than adding to it, so the view gets one change
            // notification instead of one per item.
            InvoiceReportList = new ObservableCollection<InvoiceReportSingle>(items);
            OnPropertyChanged(nameof(InvoiceReportList));
            ReloadInvoiceReportUI();
        }

        public void ReloadInvoiceReportUI()
        {
            OnPropertyChanged(nameof(InvoiceReportMain));
            OnPropertyChanged(nameof(InvoiceReportMainCount));
        }

        /// <summary>
        /// Raises the list, paging and grand-total values that bindings read after a page load;
        /// none of them notify by themselves.
        /// </summary>
        public void inputChange()
        {
            OnPropertyChanged(nameof(CanNext));
            OnPropertyChanged(nameof(CanPrevious));
            OnPropertyChanged(nameof(TotalInvoices));
            OnPropertyChanged(nameof(InvoiceReportList));
            OnPropertyChanged(nameof(InvoiceReportMain));
            OnPropertyChanged(nameof(InvoiceReportMainCount));
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(RightSideTable));
            OnPropertyChanged(nameof(CurrentPage));
        }
        /// <summary>
        /// Raises every footer total together, for use after the totals query or a footer
        /// recalculation.
        /// </summary>
        public void InputChangeCalculation()
        {
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(TotalSum));
            OnPropertyChanged(nameof(TotalTaxAmt));
            OnPropertyChanged(nameof(TotalWithTax));
            OnPropertyChanged(nameof(TotalAgentCommision));
            OnPropertyChanged(nameof(TotalCashAmount));
            OnPropertyChanged(nameof(TotalUPIAmount));
            OnPropertyChanged(nameof(TotalBankAmount));
            OnPropertyChanged(nameof(TotalDueAmount));
            OnPropertyChanged(nameof(TotalCardAmount));
            OnPropertyChanged(nameof(TotalWalletAmount));
            OnPropertyChanged(nameof(TotalAddedWalletAmount));
            OnPropertyChanged(nameof(SubTotalSum));
            OnPropertyChanged(nameof(TotalDiscount));
            OnPropertyChanged(nameof(TotalRoundOff));
            OnPropertyChanged(nameof(ReturnTotalSum));
            OnPropertyChanged(nameof(TotalAdvance));
            OnPropertyChanged(nameof(TotalShipping));
            OnPropertyChanged(nameof(TotalInoviceAmount));
        }

        /// <summary>
        /// Joins every digit in the invoice number into one number. Example: "INV-12/A3" gives
        /// "123", so 123. With no digits, or too many digits for an int, the parse fails and 0 is
        /// returned.
        /// </summary>
        private int ExtractNumber(string invoiceNo)
        {
            if (string.IsNullOrEmpty(invoiceNo)) return 0;
            var numberStr = new string(invoiceNo.Where(char.IsDigit).ToArray());
            return int.TryParse(numberStr, out var number) ? number : 0;
        }

        public InvoiceReportSingle InvoiceSelected
        {
            // Never returns null: an empty InvoiceReportSingle is created and kept on first read.
            get => _InvoiceSelected ?? (_InvoiceSelected = new InvoiceReportSingle());
            set
            {
                // The check compares references, so assigning a different object with equal
                // contents still notifies.
                if (ReferenceEquals(_InvoiceSelected, value)) return;
                _InvoiceSelected = value;
                OnPropertyChanged(nameof(InvoiceSelected));
            }
        }

        /// <summary>
        /// Enumerates InvoiceReportMain again on every read instead of keeping a stored count.
        /// </summary>
        public int InvoiceReportMainCount => InvoiceReportMain.Count();
    }
}
