/*
 * Partial view model for the invoice report screen, covering estimates, sales orders and agent
 * sales. Row handlers print bills and delivery notes to a resolved printer or "Save as PDF", open
 * previews, disable invoices and rerun searches. Loader methods fill the filter lists, most of
 * them with a leading "All" entry. Paging shares CurrentPage, PageSize, TotalInvoices and
 * ActivityPageList: a search resets to page 1, loads the count, rows and sums together, then
 * rebuilds the page buttons and marks the current one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MySqlConnector;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using static ZendeRix.Models.AgentModel;
using static ZendeRix.Models.HrmModel;
using static ZendeRix.Models.SupplierModel;
using System.Collections.ObjectModel;

namespace ZendeRix.VM.Sales;

public partial class InvoiceReportVM : ObservableObject, IDisposable
{
  /// <summary>
  /// The collection is created on first read, and the setter raises no change notification, so code
  /// that replaces it (LoadBiller) must raise OnPropertyChanged itself.
  /// </summary>
  public ObservableCollection<StaffLoginModel> LoginList { get { return _loginList ?? (_loginList = new ObservableCollection<StaffLoginModel>()); } set { _loginList = value; } }
  /// <summary>
  /// Every branch prints to the "Save as PDF" target. Estimates prefer the order's own saved
  /// BillJson over the Estform setting, and sales orders let BillFormatHelper choose between the
  /// order's BillJson and Orderform.
  /// </summary>
  private async void EstpdfClick(InvoiceReportSingle obj)
  {
    if (obj == null)
      return;
    string printer = "Save as PDF";
    if (obj.Table == "estimate")
    {
      string form = SettingsModel._PelbevanSet.Estform;
      if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
        form = obj.InvMoreDetails.Orderx.BillJson;
      await PrintBulid.PrintCoreBill(form, printer, "estimate", obj.InvoiceNo);
    }
    else
    {
      string form = BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails.Orderx.BillJson, SettingsModel._PelbevanSet.Orderform);
      await PrintBulid.PrintCoreBill(form, printer, "orders", obj.InvoiceNo);
    }
  }
  /// <summary>
  /// Sends the delivery note to a real printer; EstDlyNotePdfClick is the same call with the PDF
  /// target.
  /// </summary>
  private async void EstDlyNoteClick(InvoiceReportSingle obj)
  {
    await PrintEstimateDeliveryNoteAsync(obj, usePdfPrinter: false);
  }

  private async void EstDlyNotePdfClick(InvoiceReportSingle obj)
  {
    await PrintEstimateDeliveryNoteAsync(obj, usePdfPrinter: true);
  }

  /// <summary>
  /// Prints DeliveryNote.json from the print folder (not the sales bill JSON) to estimate/sales_order printer or Save as PDF.
  /// </summary>
  private async Task PrintEstimateDeliveryNoteAsync(InvoiceReportSingle obj, bool usePdfPrinter)
  {
    try
    {
      if (obj == null)
        return;

      // The permission check comes before DeliveryOrderAllowed, so a user without the
      // delivery-note right gets the message even for rows that would not be allowed.
      if (!PelbevanPref._accessLimit.sales.deliveryNote)
      {
        MessageBox2.GetService().ShowN("You do not have permission to print delivery notes.");
        return;
      }

      if (!DeliveryOrderAllowed(obj))
        return;
      // The setting-based printer is only a fallback: ResolveSavedPrinter is also given the
      // printer name stored on the order. Estimates fall back to EstimatePrinter and every other
      // table to BillPrinter1.
      string printerName = obj.Table == "estimate" ? SettingsModel._PelbevanSet.EstimatePrinter : SettingsModel._PelbevanSet.BillPrinter1;
      string printerTarget = usePdfPrinter ? "Save as PDF" : PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, printerName);
      // The form name "DeliveryNote" is passed instead of the bill JSON, and the row's own table
      // decides which record is printed.
      bool ok = await PrintBulid.PrintCoreBill(
        "DeliveryNote",
        printerTarget,
        table: obj.Table,
        invNo: obj.InvoiceNo
      );
      // PrintCoreBill reports failure by returning false rather than throwing, so that case needs
      // its own message; thrown errors go to the catch below.
      if (!ok)
        MessageBox2.GetService().ShowE("Failed to print delivery note. Check that DeliveryNote.json exists in the print folder.", "Delivery Order");
    }
    catch (Exception ex)
    {
      MessageBox2.GetService().ShowE(ex.Message, "Delivery Order");
    }
  }

  /// <summary>
  /// Follows the same form choice as EstpdfClick but prints to the order's saved printer, falling
  /// back to EstimatePrinter for estimates and BillPrinter1 for sales orders.
  /// </summary>
  private async void EstReprintClick(InvoiceReportSingle obj)
  {
    try
    {
      if (obj == null)
        return;
      string form, printer, invNo;
      if (obj.Table == "estimate")
      {
        form = SettingsModel._PelbevanSet.Estform;
        if (!string.IsNullOrEmpty(obj.InvMoreDetails.Orderx.BillJson))
          form = obj.InvMoreDetails.Orderx.BillJson;
        printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.EstimatePrinter);
        invNo = obj.InvoiceNo;

        await PrintBulid.PrintCoreBill(form, printer, "estimate", invNo);
        return;
      }

      form = BillFormatHelper.EffectiveSalesOrderBillJson(obj.InvMoreDetails.Orderx.BillJson, SettingsModel._PelbevanSet.Orderform);
      printer = PrinterHelper.ResolveSavedPrinter(obj.InvMoreDetails?.Orderx?.Prntr, SettingsModel._PelbevanSet.BillPrinter1);
      await PrintBulid.PrintCoreBill(form, printer, "orders", obj.InvoiceNo);
    }
    catch (Exception ex)
    {
      MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
    }
  }
  private async void EstimateDoubleClick(InvoiceReportSingle obj)
  {
    try
    {
      if (obj == null)
        return;
      string invoiceType = "";
      string table = "orders";
      // The invoice number is escaped because it is placed inside a quoted SQL literal; a null
      // number becomes an empty string.
      string invoiceNo = MySqlHelper.EscapeString(obj.InvoiceNo ?? "");
      if (obj.Table == "estimate")
      {
        invoiceType = await PelbeVanDb.MySQLStringAsync($"SELECT `invoicetype` FROM estimate WHERE `InvoiceNo`='{invoiceNo}'; ");
        // An empty query result, meaning no row or an empty column, falls back to the default type
        // for the table, "Estimate" or "SalesOrder".
        if (invoiceType == "")
          invoiceType = "Estimate";
        table = "estimate";
      }
      else
      {
        invoiceType = await PelbeVanDb.MySQLStringAsync($"SELECT `invoicetype` FROM orders WHERE `InvoiceNo`='{invoiceNo}'; ");
        if (invoiceType == "")
          invoiceType = "SalesOrder";
        table = "orders";
      }
      // The comparison ignores case, so a Mode of "converted" or "CONVERTED" both match
      // BillMode.Converted.
      bool isConverted = obj.Mode.ToLower() == BillMode.Converted.ToString().ToLower() ? true : false;
      PelbeVanHelper2.GetService().OpenInvPreview(obj.InvoiceNo, invoiceType, table, true, true, true, isConverted);
    }
    catch (Exception ex)
    {
      MessageBox2.GetService().ShowE(ex.Message, "EstimateDoubleClick Error");
    }
  }

  private async void DisableInvClick(InvoiceReportSingle obj)
  {
    BillMode mode = BillMode.Unknown;
    // Enum.TryParse is case-sensitive here. After the invoice is disabled, the report reloads with
    // argument 0 so the changed row shows.
    Enum.TryParse(obj.Mode, out mode);
    await PelbeVanInvoiceHelper.DisableInvoice(obj.InvoiceNo, obj.Table, mode);
    await LoadInvoiceReport(0);
  }

  /// <summary>
  /// Agent rows always print from the "sales_items" table. The delivery note goes straight to
  /// BillPrinter1, with no saved-printer lookup.
  /// </summary>
  private async void AgentDeliveryClick(InvoiceReportSingle obj)
  {
    if (obj == null || !DeliveryOrderAllowed(obj))
      return;
    var invNo = obj.InvoiceNo;
    await PrintBulid.PrintCoreBill("DeliveryNote", SettingsModel._PelbevanSet.BillPrinter1, table: "sales_items", invNo: invNo);
  }

  private async void AgentPdfClick(InvoiceReportSingle obj)
  {
    if (obj == null)
      return;

    var invNo = obj.InvoiceNo;
    await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, "Save as PDF", table: "sales_items", invNo: invNo);
  }

  private async void AgentReprintClick(InvoiceReportSingle obj)
  {
    if (obj == null)
      return;
    var invNo = obj.InvoiceNo;
    await PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, table: "sales_items", invNo: invNo);
  }

  /// <summary>
  /// The argument is ignored; the right-hand list is loaded for whichever invoice is currently
  /// selected, and nothing happens when none is.
  /// </summary>
  private void AgentleftClick(object obj)
  {
    if (InvoiceSelected == null)
      return;
    LoadRightSideList(InvoiceSelected.InvoiceNo);
  }

  private void AgentSingleDoubleClick(InvoiceReportSingle obj)
  {
    if (obj == null) return;
    var invNo = obj.InvoiceNo;
    var type = obj.Mode;
    PelbeVanHelper2.GetService().OpenInvPreview(invNo, type, "");
  }

  /// <summary>
  /// The confirmation message includes the current short time so that repeated runs can be told
  /// apart.
  /// </summary>
  private async Task AutoCloseClick(object obj)
  {
    await PelbeVanInvoiceHelper.ClosingAutoMysql();
    MessageBox2.GetService().ShowS("Data sales_items Ok." + DateTime.Now.ToShortTimeString());
  }

  private async Task EstimateSearchClick(object obj)
  {
    await LoadInvoiceReport(0);
    // The database sum is skipped for archived sources, unlike AgentSearchClick, which always runs
    // it.
    if (!UseArchivedInvoiceSources)
      await PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);
    inputChange();
    InputChangeCalculation();
  }

  private async Task AgentSearchClick(object obj)
  {
    await LoadInvoiceReport(0);
    await PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);
    inputChange();
    InputChangeCalculation();
  }


  /// <summary>
  /// The list always starts with "All" and ends with Converted. Only "Estimate" or "SalesOrder"
  /// adds a middle entry; any other report type gets just those two.
  /// </summary>
  public void LoadModes(string reportType)
  {
    ModeList.Clear();
    ModeList.Add("All");
    if (reportType == "Estimate")
      ModeList.Add("Estimate");
    else if (reportType == "SalesOrder")
      ModeList.Add("SalesOrder");
    ModeList.Add(BillMode.Converted.ToString());
    BillModes = "All"; // Set default selected mode
  }

  /// <summary>
  /// Each of these properties returns early when the value is unchanged, so no change event fires
  /// for repeated assignments.
  /// </summary>
  public bool PrintView { get { return _printView; } set { if (_printView == value) return; _printView = value; OnPropertyChanged(nameof(PrintView)); } }
  public bool ExcelView { get { return _ExcelView; } set { if (_ExcelView == value) return; _ExcelView = value; OnPropertyChanged(nameof(ExcelView)); } }
  public IList<ReferenceModel> ReferenceList { get { return _referenceList; } set { if (_referenceList == value) return; _referenceList = value; OnPropertyChanged(nameof(ReferenceList)); } }
  public IList<StaffDb> AgentList { get { return _agentList; } set { if (_agentList == value) return; _agentList = value; OnPropertyChanged(nameof(AgentList)); } }

  public int OrderMethodIntex { get { return _OrderMethodIntex; } set { if (_OrderMethodIntex == value) return; _OrderMethodIntex = value; OnPropertyChanged(nameof(OrderMethodIntex)); } }

  public bool ShowFloor { get { return _showFloor; } set { if (_showFloor == value) return; _showFloor = value; OnPropertyChanged(nameof(ShowFloor)); } }

  public bool ShowOrderTypes { get { return _showOrderTypes; } set { if (_showOrderTypes == value) return; _showOrderTypes = value; OnPropertyChanged(nameof(ShowOrderTypes)); } }

  public int cmbselectModeIndex { get { return _cmbselectModeIndex; } set { if (_cmbselectModeIndex == value) return; _cmbselectModeIndex = value; OnPropertyChanged(nameof(cmbselectModeIndex)); } }

  public string ModeType { get { return _modetype; } set { if (_modetype == value) return; _modetype = value; OnPropertyChanged(nameof(ModeType)); } }

  public async Task LoadFloorList()
  {
    // Floors are only used when the PosM setting is on; otherwise ShowFloor and FloorList stay as
    // they were.
    if (!SettingsModel._PelbevanSet.PosM) return;
    ShowFloor = true;
    FloorList.Clear();
    FloorList.Add("All");
    // Reads the Orderx.Flr value from each row's MoreDetails JSON, turns missing values into ''
    // and drops them, so FloorList gets "All" plus each distinct non-empty floor.
    string search = "SELECT DISTINCT(COALESCE(`MoreDetails`->>'$.Orderx.Flr','')) AS 'Flrs' FROM `moredetails` WHERE COALESCE(`MoreDetails`->>'$.Orderx.Flr','') != ''";
    await foreach (var item in PelbeVanDb.MySQLStreamAsync(search, (r) => new MoreDetailsModel { Floor = r.GetString("Flrs") }))
    {
      FloorList.Add(item.Floor);
    }
    OnPropertyChanged(nameof(FloorList));
  }

  public async Task ReferrerNameLoad()
  {
    await AgentModel._referrerList.LoadReferenceList();
    // A new list is built rather than changing the shared referrer list, so the "All" entry with
    // an empty Idd exists only in this view model.
    ReferenceList = new List<ReferenceModel>
    {
        new ReferenceModel { Name = "All", Idd = "" }
    }.Concat(AgentModel._referrerList.ReferenceList).ToList();

    OnPropertyChanged(nameof(ReferenceList));
  }

  public async Task AgentNameLoad()
  {
    await PelbevanPref._hrmModel.LoadEmployeeList();
    AgentList = new List<StaffDb>
    {
        new StaffDb { FirstName = "All", id_staff_reg = "" }
    }.Concat(PelbevanPref._hrmModel.staffAgents).ToList();

    OnPropertyChanged(nameof(AgentList));
  }

  public async Task LoadBiller()
  {
    await HrmStatic._staffLoginList.LoadStaffLoginDetails();
    // When IsEnableBiller is on and the logged-in user appears as a non-admin, only that user's
    // entry is kept; admins and unmatched users get every login.
    List<StaffLoginModel> loginList = IsEnableBiller && HrmStatic._staffLoginList.staffLogins.Any(staff => staff.StaffPower != "admin" && staff.Id == PelbevanPref._runtime.LoginData.userId)
      ? HrmStatic._staffLoginList.staffLogins.Where(staff => staff.Id == PelbevanPref._runtime.LoginData.userId).ToList()
      : HrmStatic._staffLoginList.staffLogins.ToList();
    LoginList?.Clear(); // Clear the existing data
    // With DefaultBiller access there is no "All" entry and a biller is preselected. For example,
    // if the current user is missing from the list, the first login is chosen; if the list is
    // empty, BillerName is left unchanged.
    if (PelbevanPref._accessLimit.sales.DefaultBiller)
    {
      LoginList = new ObservableCollection<StaffLoginModel>(loginList);
      
      // Set BillerName explicitly: find the current user in the list, or fallback to first item
      var currentUser = loginList.FirstOrDefault(staff => staff.Id == PelbevanPref._runtime.LoginData.userId) 
                        ?? loginList.FirstOrDefault();
      if (currentUser != null)
      {
        BillerName = currentUser.Id;
      }
    }
    else
    {
      // Without DefaultBiller, "All" with an empty Id is put first and BillerName is not touched.
      loginList = new ObservableCollection<StaffLoginModel> { new StaffLoginModel() { StaffName = "All", Id = "" } }.Concat(loginList).ToList();
      LoginList = new ObservableCollection<StaffLoginModel>(loginList);
    }
    OnPropertyChanged(nameof(IsEnableBiller));
    OnPropertyChanged(nameof(LoginList));
    OnPropertyChanged(nameof(BillerName));
  }

  public IList<Costcentre> CostCentresList { get; set; }

  public IList<Supplier_model> SupplierList { get; set; }

  public void LoadCostCentres()
  {
    // Cost centres are loaded only when the costCenter org rule is on, and unlike the other
    // loaders this one runs synchronously.
    if (!PelbevanPref._orgRules.costCenter)
      return;

    PelbevanPref._CostCentreList.LoadCostCentre();
    CostCentresList = new List<Costcentre> { new Costcentre { CostCent = "All", idx = "" } }
    .Concat(PelbevanPref._CostCentreList.Data)
    .ToList();
    OnPropertyChanged(nameof(CostCentresList));
  }

  public async Task LoadSupplier()
  {
    await SupplierModel._SupplierList.LoadSupplier();
    // Only active suppliers are offered, after an "All" entry with an empty SupplierId.
    SupplierList = new List<Supplier_model>
    {
      new Supplier_model { Supplier = "All", SupplierId = "" }
    }.Concat(SupplierModel._SupplierList.Supplier.Where(x => x.IsActive)).ToList();
    OnPropertyChanged(nameof(SupplierList));
  }

  // Pagination
  public ObservableCollection<ActivityPages> ActivityPageList
  {
    get { return _activityPageList ?? (_activityPageList = new ObservableCollection<ActivityPages>()); }
    set { _activityPageList = value; }
  }

  /// <summary>
  /// A new collection is built on every read, but it holds the same page objects as
  /// ActivityPageList, so setting isSelected on its items changes the stored pages. It assumes page
  /// n sits at index n-1, which CreateActivityPages ensures.
  /// </summary>
  public ObservableCollection<ActivityPages> VisibleActivityPages
  {
    get
    {
      var pages = new ObservableCollection<ActivityPages>();

      if (ActivityPageList == null || ActivityPageList.Count == 0)
        return pages;

      int totalPages = ActivityPageList.Count;
      int maxVisibleButtons = 5;

      // If we have fewer pages than our max visible buttons, show all pages
      if (totalPages <= maxVisibleButtons)
      {
        foreach (var page in ActivityPageList)
          pages.Add(page);

        return pages;
      }

      // Calculate start and end page numbers around current page
      int startPage = Math.Max(CurrentPage - 2, 1); // Try to show 2 pages before current
      int endPage = Math.Min(startPage + maxVisibleButtons - 1, totalPages);

      // Adjust if we're near the end
      if (endPage - startPage + 1 < maxVisibleButtons)
        startPage = Math.Max(endPage - maxVisibleButtons + 1, 1);

      // Add first page and ellipsis if needed
      if (startPage > 1)
      {
        // The first page is shown whenever the window does not include it. The ellipsis is added
        // only when at least one page lies between the first page and the window.
        pages.Add(ActivityPageList.First());

        if (startPage > 2)
          pages.Add(new ActivityPages { IsEllipsis = true });
      }

      // Add visible pages
      for (int i = startPage - 1; i < endPage; i++)
      {
        if (i < ActivityPageList.Count)
          pages.Add(ActivityPageList[i]);
      }

      // Add last page and ellipsis if needed
      if (endPage < totalPages)
      {
        if (endPage < totalPages - 1)
          pages.Add(new ActivityPages { IsEllipsis = true });

        pages.Add(ActivityPageList.Last());
      }
      return pages;
    }
  }

  /// <summary>
  /// ShowPagination depends on the page count, so it is raised together with the list itself.
  /// </summary>
  public void AddActivityPage(ActivityPages Activity)
  {
    ActivityPageList.Add(Activity);
    OnPropertyChanged(nameof(ActivityPageList));
    OnPropertyChanged(nameof(ShowPagination));
  }

  /// <summary>
  /// A new size is saved to the general settings right away. When invoices are loaded, the pages
  /// are rebuilt and the report goes back to page 1.
  /// </summary>
  public int PageSize {
    get { return _pageSize; }
    set
    {
      if (_pageSize == value)
        return;
      _pageSize = value;
      OnPropertyChanged(nameof(PageSize));
      OnPropertyChanged(nameof(ResultsSummary));
      OnPropertyChanged(nameof(ShowPagination));

      SettingsModel._PelbevanSet.PageSize= value;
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
  /// Example: 23 invoices with PageSize 10 allow moving on from page 2 (20 &lt; 23) but not from
  /// page 3 (30 ≥ 23). A PageSize of 0 never allows a next page.
  /// </summary>
  public bool CanNext => PageSize > 0 && CurrentPage * PageSize < TotalInvoices;
  public bool CanPrevious => CurrentPage > 1;

  public bool ShowPagination => PageSize > 0 && TotalInvoices > 0 && (ActivityPageList?.Count ?? 0) > 0;
  /// <summary>
  /// Example: page 3 with PageSize 10 and 23 invoices gives "Results: 21 - 23 of 23". With PageSize
  /// 0 the range is 1 to the total.
  /// </summary>
  public int ResultsStart => TotalInvoices == 0 ? 0 : PageSize == 0 ? 1 : (CurrentPage - 1) * PageSize + 1;
  public int ResultsEnd => PageSize == 0 ? TotalInvoices : Math.Min(CurrentPage * PageSize, TotalInvoices);
  public string ResultsSummary => $"Results: {ResultsStart} - {ResultsEnd} of {TotalInvoices}";


  [RelayCommand]
  private async Task LoadNextPages()
  {
    if (!CanNext)
      return;
    CurrentPage++;
    // The page is incremented before loading, so the load fetches the new page. The selection
    // flags are set only after VisibleActivityPages has been raised.
    await LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
    OnPropertyChanged(nameof(VisibleActivityPages));
    VisibleActivityPages.ToList().ForEach(page =>
    {
      if (page.pageNo == CurrentPage)
        page.isSelected = true;
      else
        page.isSelected = false;
    });
  }

  [RelayCommand]
  private async Task LoadPreviousPage()
  {
    if (!CanPrevious)
      return;
    CurrentPage--;
    await LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
    OnPropertyChanged(nameof(VisibleActivityPages));
    VisibleActivityPages.ToList().ForEach(page =>
    {
      if (page.pageNo == CurrentPage)
        page.isSelected = true;
      else
        page.isSelected = false;
    });
  }

  // Search Invoice
  private async Task SearchInvoiceFun(object obj)
  {
    // The serial number and page are reset before the three tasks start, so the row load reads
    // page 1 from the start.
    Slno = 1;
    CurrentPage = 1;
    // The count, the row load and, for live sources, the database sum run at the same time.
    // TotalInvoices is set only after all three finish, so the page buttons are built from the new
    // count.
    var countTask = GetTotalInvoiceCountFromDB();
    var invoiceTask = LoadInvoiceReport(PageSize == 0 ? 0 : CurrentPage);
    var sumTask = UseArchivedInvoiceSources
        ? Task.CompletedTask
        : PelbeVanInvoiceReportHelper.InvoiceReportSumOfValues(this);

    await Task.WhenAll(countTask, invoiceTask, sumTask);

    // Apply result
    this.TotalInvoices = await countTask;
    CreateActivityPages();

    // Archived sources skip the database sum, so the footer totals are worked out from the rows
    // already loaded.
    if (UseArchivedInvoiceSources)
      RecalculateFooterTotalsFromLoadedInvoiceList();

    inputChange();
    InputChangeCalculation();

    OnPropertyChanged(nameof(VisibleActivityPages));
    VisibleActivityPages.ToList().ForEach(page =>
    {
      if (page.pageNo == CurrentPage)
        page.isSelected = true;
      else
        page.isSelected = false;
    });
  }

  /// <summary>
  /// Example: 23 invoices with PageSize 10 give pages covering 0–10, 10–20 and 20–23. A PageSize of
  /// 0 gives one page covering everything, or no pages when there are no invoices.
  /// </summary>
  private void CreateActivityPages()
  {
    ActivityPageList?.Clear();
    OnPropertyChanged(nameof(ShowPagination));
    if (PageSize == 0)
    {
      if (this.TotalInvoices > 0)
        this.AddActivityPage(new ActivityPages { fromItem = 0, toItem = this.TotalInvoices, pageNo = 1 });
    }
    else
    {
      int totalPages = (int)Math.Ceiling((double)this.TotalInvoices / this.PageSize);
      for (int i = 0; i < totalPages; i++)
      {
        int fromItem = i * this.PageSize;
        int toItem = Math.Min(fromItem + this.PageSize, this.TotalInvoices);
        this.AddActivityPage(new ActivityPages { fromItem = fromItem, toItem = toItem, pageNo = i + 1 });
      }
    }
    OnPropertyChanged(nameof(ShowPagination));
  }
  #region InvoiceTotalCountFromDB
  /// <summary>
  /// Just waits for GetTotalInvoiceCountFromDBImpl and returns its count.
  /// </summary>
  private async Task<int> GetTotalInvoiceCountFromDB()
  {
    return await GetTotalInvoiceCountFromDBImpl();
  }
  #endregion
}
