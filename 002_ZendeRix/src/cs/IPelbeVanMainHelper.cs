/*
 * Declares the set of screen-opening, navigation, tab and menu operations that a main host window
 * exposes, so callers can depend on this contract instead of the concrete window class. Nearly
 * every member is a void command that takes at most a view model, an id or a date range.
 * Completion callbacks and async refresh delegates let the caller react once a window or dialog
 * finishes. The Task-returning members (file browsing and the menu and version loading) must be
 * awaited for their result or any exception to reach the caller.
 */
using System;
using System.Threading.Tasks;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.AgentModel;
using static ZendeRix.Models.HrmModel;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.PProduction;
using ZendeRix.Models.SalesModel;
using ZendeRix.VM;
using ZendeRix.VM.Crm;
using ZendeRix.VM.Finance;
using ZendeRix.VM.Purchase;
using ZendeRix.VM.Sales;
using ZendeRix.VM.Stock;

namespace ZendeRix.cs
{
    /// <summary>
    /// Implementers must supply every member except the central sync and delivery order members at
    /// the end, which have default bodies that do nothing. Those defaults can be called only
    /// through an IPelbeVanMainHelper reference, not through the implementing class type, unless the
    /// class declares its own version.
    /// </summary>
    public interface IPelbeVanMainHelper
    {
        #region ========== APP / GLOBAL ==========
        void OpenPelbeVan();
        void OpenTroubleshootPelbeVan();
        void OpenUserProfile();
        #endregion

        #region ========== CRM / CUSTOMER / CHAT ==========
        /// <summary>
        /// Optional defaults are compiled into each call site and taken from the reference's static
        /// type, so a call through this interface passes false even if the implementing method
        /// declares another default.
        /// </summary>
        void ComplaintsReportFun(bool reminderOnly = false);
        void EmployeeListFun(bool filterExp = false);

        void OpenJobcardReport(bool todayTasksOnly = false);
        /// <summary>
        /// When the caller omits it, mode arrives as "pay", because the default written here is the
        /// one used when calling through an IPelbeVanMainHelper reference.
        /// </summary>
        void OpenAgeingReport(string mode = "pay", bool overdueOnly = false);
        /// <summary>
        /// Unlike its neighbours this flag has no default, so every caller must pass it explicitly.
        /// </summary>
        void OpenExpiryTab(bool OutOfStock);
        void OpenReorderReport(bool loadReorderOnly = false);
        void OpenStockTab(bool ReloadOutofStock);
        void OpenLeadsReport(LeadsReportVM reportModel);
        #endregion

        #region ========== PRINT TEMPLATE ==========
        void OpenPrintTemplateDesign();
        void OpenPrnDesign();
        #endregion

        #region ========== FILE DIALOG ==========
        /// <summary>
        /// The caller receives the string only after awaiting the task, so synchronous callers must
        /// not block on Result from the UI thread they run on.
        /// </summary>
        Task<string> BrowseFile(string title, string filter);
        #endregion

        #region ========== INVOICE SELECT ==========
        void LoadInvoiceSelect(CreditInvModel CreditInvoice);
        #endregion

        #region ========== STOCK / LOCATION ==========
        void OpenStockTransfer(string id = "");
        /// <summary>
        /// Overloaded by OpenProduction(ProductionVM) further down: a call with no arguments binds
        /// here, and a call passing a view model binds there.
        /// </summary>
        void OpenProduction();
        #endregion

        #region ========== COMPLAINT ==========
        void AddNewComplaint(vmCustomerComplaintsMain complaint);
        #endregion

        #region ========== HR ==========
        void StaffRedeemShow(StaffDb staffDb);
        #endregion

        #region ========== BIOMETRIC / ESSL ==========
        void ShowSyncESSLUsers();
        #endregion

        #region ========== PAYROLL ==========
        void ShowManagePayRoll(OrgRules tempRules);
        #endregion

        #region ========== LEADS ==========
        /// <summary>
        /// _menu defaults to null, so implementations must handle a profile opened without a menu
        /// entry.
        /// </summary>
        void OpenLeadsProfile(LeadsModel leads, MenuDatas _menu = null);
        /// <summary>
        /// onClosed may be null; invoking a null Action throws, so implementations must check it
        /// (for example onClosed?.Invoke()) before calling it.
        /// </summary>
        void addLeadsFn(LeadsModel leads, Action onClosed = null);
        void addCusAgent(ReferenceModel reference, Action onClosed = null);
        #endregion

        #region ========== LEDGER ==========
        /// <summary>
        /// With no argument a call binds to this overload with an empty string, not to the
        /// GroupPriceType overload below.
        /// </summary>
        void GroupnameAdd(string custid = "");
        void GroupnameAdd(GroupPriceType type);
        /// <summary>
        /// Both dates default to null, so implementations must decide the range themselves when the
        /// caller omits them.
        /// </summary>
        void LedgerLoadCus(string custid = "", DateTime? DateFrom = null, DateTime? DateTo = null);
        void LedgerLoadSup(string id = "", DateTime? DateFrom = null, DateTime? DateTo = null);
        #endregion

        #region ========== STAFF ==========
        void staff_edit(string staffid = "");
        void staff_Registration();
        #endregion

        #region ========== WORKFLOW ==========
        void workflowStatusAdd(Action onClosed = null);
        #endregion

        #region ========== DAMAGE ==========
        void damagestatusadd();
        #endregion

        #region ========== PRICE CHANGE ==========
        void OpenPriceChange(InvoiceData obj, InvoiceMainDatas Currentinvoice);
        #endregion

        #region ========== REDEEM ==========
        /// <summary>
        /// The refresh delegate is optional and returns a Task; implementations should null-check
        /// it and await it so its failures are not lost.
        /// </summary>
        void CusRedeem(string cusid = "", Func<Task> refreshCustomerBalancesAsync = null);
        #endregion

        #region ========== LOCATION / SALES HISTORY ==========
        void StockTransferLocation(LocationModel location, LocationWindowType windowType);
        void SaleHistory(InvoiceMainDatas Currentinvoice);
        void ItemSaleHistory(InvoiceData invoice, string cusName);
        #endregion

        #region ========== DISPATCH ==========
        /// <summary>
        /// Paired with the overload below; the parameterless form leaves the choice of rules and of
        /// whether to save up to the implementation.
        /// </summary>
        void ManageDispatchDetails();
        void ManageDispatchDetails(OrgRules org, bool SaveToDB);

        #endregion

        #region ========== SALES SETTINGS ==========
        void SaleSettings(InvoiceMainDatas Currentinvoice);
        void NewItemShown(string mode = "");
        void SalesItemHistory(ZendeRix.Models.SalesModel.InvoiceMainDatas Currentinvoice);
        #endregion

        #region ========== FLOOR ==========
        void ManageFloor();
        #endregion

        #region ========== STOCK ADJUSTMENT ==========
        void AddQuantityIn();
        /// <summary>
        /// The string overload and the parameterless overload below are separate members, so each
        /// must be implemented.
        /// </summary>
        void addsuppiler(string SupplierId);
        void addsuppiler();
        void StockAdjustment(StockAdjustmentVM _vm);
        #endregion

        #region ========== EXPENSE / CREDIT NOTE ==========
        void ExpenceEntryFun();
        void CreditNoteEntryFun();
        void SchemaCreditNoteEntryFun();
        #endregion

        #region ========== CURRENCY ==========
        void OpenSetCurrency();
        #endregion

        #region ========== PURCHASE RETURN ==========
        void PrchsRetrnFn(PurchaseReturnVM Currentinvoice);
        #endregion

        #region ========== PAYMENT CARD ==========
        void OpenPaymentCard(InventoryVM _vm);
        #endregion

        #region ========== UNPAID ==========
        void UnpaidListx();
        #endregion

        #region ========== VARIANT ==========
        void OpenVariantTypeWindow();
        #endregion

        #region ========== ADDITIONAL EXPENCE ==========
        void OpenAdditionalExpence(AddExpProductionVM AdditionalExpVM);
        #endregion

        #region ========== SALES REPORT TAB ==========
        void OpenSalesReportTab();
        #endregion

        #region ========== LOGIN/LOGOUT/BLOCK ==========
        void ChangeStaffLogin();
        void CloseBlockedPelbeVan();
        #endregion

        #region ========== MENU ==========
        /// <summary>
        /// All three return Task; callers should await them to keep load order and to observe
        /// failures.
        /// </summary>
        Task MenuLoad();
        Task VersionReadAsync();
        Task VersionWrite();
        #endregion

        #region ========== PRODUCTION ==========
        void OpenProductionSettings(ZendeRix.Models.PProduction.ProductionVM VM);
        #endregion

        #region ========== NAVIGATION ==========
        /// <summary>
        /// Six Navigate overloads follow and are chosen by argument types. Navigate(menu, x) binds
        /// to the (MenuDatas, Type, object) overload when x is a Type or the null literal, because
        /// Type is a more specific match than object. Only other arguments go to the (MenuDatas,
        /// object) overload.
        /// </summary>
        void Navigate(MenuDatas menuData);
        void Navigate(MenuUri _menuUrl);
        void Navigate(MenuUri _menuUrl, object dataContext);
        void Navigate(MenuDatas menuData, object dataContext);
        void Navigate(MenuDatas menuData, Type pageType, object dataContext = null);
        void OpenProduction(ProductionVM productionVM);
        void OpenPostProduction(ProductionGroupedMd group);
        /// <summary>
        /// This takes a header string instead of a MenuDatas, so a page can be opened without a
        /// menu entry.
        /// </summary>
        void Navigate(string pageHeader, Type pageType, object dataContext = null);
        /// <summary>
        /// Both bounds are required; there is no default range.
        /// </summary>
        void OpenGstFileGenerator(DateTime From, DateTime To);
        void PosItemHistory(WUnclosedVM VM);
        #endregion

        #region ========== PAGE OPEN METHODS ==========
        void openAccSubGroup(AccSubGroupVM subgroup);
        void loadonecustemer(string id, DateTime? DateFrom = null, DateTime? DateTo = null);
        /// <summary>
        /// Unlike loadonecustemer, this takes non-nullable dates, so the caller must always supply
        /// the period.
        /// </summary>
        void viewAccStatement(string ID, DateTime DateFrom, DateTime DateTo);
        void OpenCostCenter(Costcentre _cost);
        #endregion

        #region ========== RFID / COUNTRY CODE ==========
        void OpenCreateRegisterCard();
        void OpenCreateCountryCode();
        void OpenNewRFID(CusMoreLis cusMore);
        #endregion

        #region ========== ATTENDANCE ATTACH ==========
        void OpenAttendaceTab(MenuDatas _menu, StaffAttList staffAttList);
        #endregion

        #region ========== QR & ZATCA ==========
        void OpenQrGenarate(ZatcaStatusSingleModel zatcaSingle);
        #endregion

        #region ========== PRINT PREVIEW ==========
        void OpenPrintTemplatePreview(MarketPlaceVM VM, MarketPlaceVM.PrintTemplateMd obj);
        #endregion

        #region ========== 🔹 TAB SYSTEM METHODS ==========

        /// <summary>
        /// The tab members below act on TabbedMenuClass instances, and the implementing class owns
        /// the tab list they refer to.
        /// </summary>
        void OpenInNewTab(MenuDatas menuDatas);
        void AddNewTab();
        void CloseMenuTab(TabbedMenuClass tabbedMenuClass);
        /// <summary>
        /// keepTab is the only tab that must survive this call.
        /// </summary>
        void CloseOtherTabs(TabbedMenuClass keepTab);
        void DuplicateTab(TabbedMenuClass tab);
        void SwitchToTab(TabbedMenuClass tab);
        /// <summary>
        /// Updates the active tab from the breadcrumb state, so it should run after navigation has
        /// changed the breadcrumbs.
        /// </summary>
        void SyncActiveTabFromBreadcrumbs();

        /// <summary>
        /// These parameterless openers take no context, so any state they need must come from the
        /// implementer.
        /// </summary>
        void OpenPurchaseOrder();
        void OpenPurchaseRequistition();
        void OpenNewSales();
        void OpenNewEstimate();
        void OpenNewSalesOrder();
        void OpenNewSalesReturn();
        void OpenReceipt();
        void OpenPayment();
        void OpenJournal();

        void OpenShortkeys();
        /// <summary>
        /// Returns a Task like MenuLoad, so callers must await it before relying on the refreshed
        /// menu.
        /// </summary>
        Task RefreshMenuAsync();

        // ==================== Central Sync – Rack Locations ====================

        public Task CentralSyncRackLocations(CentralSyncRackLocationVM vm) => Task.CompletedTask;

        // ==================== Central Sync – Share Settings ====================
        public void CentralSyncShareSettings() { }

        // ==================== Delivery Order ====================
        public void OpenDeliveryOrderDialog(string invoiceNo, string table) { }

        #endregion
    }
}
