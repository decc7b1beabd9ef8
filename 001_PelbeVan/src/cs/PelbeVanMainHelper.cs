using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Constants;
using ZendeRix.cs;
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
using PelbeVan.ViewModel;
using Win = System.Windows.Window;
using P = PelbeVan.Pages;
using VMs = PelbeVan.ViewModel;

namespace PelbeVan.cs
{
    /// <summary>
    /// The shell's navigation: the map from each menu entry (MenuUri) to the page or window the code
    /// names for it, the menu of the login, the tabs, and the Open... windows the shared core asks
    /// for through IPelbeVanMainHelper. The front end calls the static members; the core reaches the
    /// same code through the interface (PelbeVanMainHelper2.GetService()).
    /// </summary>
    public class PelbeVanMainHelper : IPelbeVanMainHelper
    {
        /// <summary>The shell window (its overlay panel is Beebu).</summary>
        public static Start.ShellWindow _main { get; set; }

        /// <summary>The sales window opened last (OpenMainWindow).</summary>
        public static MainWindow _mainWindow { get; set; }

        #region ========== NAVIGATION MAP ==========

        /// <summary>Menu entries shown as a page in the shell.</summary>
        public static readonly Dictionary<MenuUri, Type> PageMap = new()
        {
            [MenuUri.NotFound] = typeof(P.NotFound),
            // Sales
            [MenuUri.SalesPipeline] = typeof(VMs.SALES.SalesPipline),
            [MenuUri.InvoiceReport] = typeof(VMs.SALES.vmInvoiceReport),
            [MenuUri.WarrantyGuaranteeReport] = typeof(P.Sales.vmWarrantyGuaranteeReport),
            [MenuUri.UpiReceiptsReport] = typeof(P.Sales.UpiReceiptsReport),
            [MenuUri.DeliveryOrders] = typeof(P.Sales.DeliveryOrders),
            [MenuUri.CreditNoteReport] = typeof(VMs.SALES.SalesReturnReport),
            [MenuUri.SalesByItem] = typeof(P.Sales.ItemSales),
            [MenuUri.AgentReport] = typeof(P.Sales.AgentReport),
            [MenuUri.InvoiceTrash] = typeof(VMs.SALES.InvoiceTrash),
            [MenuUri.CancelledItemsReport] = typeof(VMs.SALES.CancelItemReport),
            [MenuUri.DailySalesStatement] = typeof(P.Sales.DailySalesStatement),
            [MenuUri.FastMovingItemsReport] = typeof(P.Sales.FastMovingItemsReport),
            [MenuUri.SalesMarginReport] = typeof(VMs.SALES.SalesProfitReport),
            [MenuUri.SalesTaxReport] = typeof(VMs.SALES.SalesTaxReport),
            [MenuUri.InvoiceCreditReport] = typeof(VMs.SALES.InvoiceCreditReport),
            [MenuUri.OrderItemsWiseReport] = typeof(VMs.SALES.SalesOrderItemReport),
            [MenuUri.CGPReport] = typeof(P.Sales.vmCGPReport),
            [MenuUri.SalesDiscountReport] = typeof(P.Sales.VmsalesDiscountReport),
            [MenuUri.DiscountSalesReport] = typeof(VMs.SALES.DiscountReportVm),
            [MenuUri.FatooraReport] = typeof(VMs.SALES.ZatcaStatusReport),
            // Counter, day and shift
            [MenuUri.Counter] = typeof(P.Sales.CounterCenter),
            [MenuUri.UnclosedBills] = typeof(P.Sales.WUnclosed),
            [MenuUri.CounterClosingReport] = typeof(P.Sales.CounterReport),
            [MenuUri.DayCounterClosingReport] = typeof(VMs.Billing.DayCounterReport),
            [MenuUri.ShiftClosing] = typeof(VMs.Billing.ShiftClosing),
            [MenuUri.DayClosing] = typeof(VMs.Billing.DayClosing),
            [MenuUri.DaySummaryReport] = typeof(VMs.Billing.DaySummaryReport),
            // Finance
            [MenuUri.ChartofAccounts] = typeof(VMs.FINANCE.AccountManagement),
            [MenuUri.Transaction] = typeof(VMs.FINANCE.AccountTransactionReport),
            [MenuUri.ExpenseReport] = typeof(P.Finance.ExpenceReport2),
            [MenuUri.Journalreport] = typeof(VMs.FINANCE.vmJournal),
            [MenuUri.AccountStatement] = typeof(P.Finance.vmAccStatement),
            [MenuUri.CustomerStatement] = typeof(P.Finance.vmAccStatement),
            [MenuUri.SupplierStatement] = typeof(P.Finance.vmAccStatement),
            [MenuUri.TrialBalance] = typeof(VMs.FINANCE.TrialBalance),
            [MenuUri.BalanceSheet] = typeof(P.Finance.vmBalenceSheet),
            [MenuUri.ProfitAndLoss] = typeof(VMs.FINANCE.ProfitandLoss),
            [MenuUri.CashFlowReport] = typeof(P.Finance.CashFlowReport),
            [MenuUri.GroupStatement] = typeof(VMs.FINANCE.AccountGroupStatement),
            [MenuUri.AgeingReport] = typeof(VMs.FINANCE.AgeingReport),
            [MenuUri.AccountBalanceReport] = typeof(P.Finance.AccountBalanceReport),
            [MenuUri.ChequeReport] = typeof(VMs.FINANCE.ChequeReport),
            [MenuUri.AccountsSettings] = typeof(VMs.FINANCE.AccountSettings),
            [MenuUri.GeneralSettings] = typeof(P.Settings.GeneralPage),
            [MenuUri.PrinterSettings] = typeof(P.Settings.PrinterPage),
            [MenuUri.ThirdPartySettings] = typeof(P.Settings.ThirdPartyPage),
            [MenuUri.About] = typeof(P.Settings.AboutPage),
            [MenuUri.DayReport] = typeof(P.Finance.DayBook),
            [MenuUri.PaymentAndReceiptReport] = typeof(VMs.FINANCE.PaymentReceiptReport),
            [MenuUri.MISReport] = typeof(P.Finance.MISReport),
            [MenuUri.BusinessStatus] = typeof(P.Finance.BusinessStatus),
            [MenuUri.SchemaCreditNoteReport] = typeof(P.Finance.SchemaCreditNoteReport),
            [MenuUri.IncomeAndExpenditure] = typeof(P.Finance.IncomeAndExpenditure),
            [MenuUri.UPICardTransactions] = typeof(VMs.FINANCE.WalletUpiCardTransaction),
            [MenuUri.BankReconciliation] = typeof(VMs.FINANCE.Reconciliation),
            [MenuUri.CostCenterStatement] = typeof(P.Finance.CostcenterStatement),
            [MenuUri.CostCenters] = typeof(P.Finance.CostCenterView),
            [MenuUri.FinanceYearClose] = typeof(P.Finance.FinanceYearClosing),
            [MenuUri.ChequeManagement] = typeof(VMs.FINANCE.ChequeManagement),
            [MenuUri.FinancierStatement] = typeof(P.Finance.financier),
            [MenuUri.SalaryPayment] = typeof(P.Hrm.vmPayrollExpence),
            [MenuUri.CreditNoteReportFinance] = typeof(P.Finance.CreditNoteReport2),
            [MenuUri.GstReturns] = typeof(P.Finance.GstReturns),
            [MenuUri.FixedAssets] = typeof(P.Finance.FixedAssets),
            [MenuUri.MultiCurrency] = typeof(P.Finance.MultiCurrency),
            [MenuUri.EditLog] = typeof(P.More.vmLog),
            // CRM
            [MenuUri.CustomersList] = typeof(VMs.CRM.vmCustomerList),
            [MenuUri.CustomerCreditReport] = typeof(VMs.SRM.SupplierCreditReport),
            [MenuUri.CustomerGroups] = typeof(VMs.CRM.vmCustomerGroup),
            [MenuUri.CustomerWiseSellingProducts] = typeof(P.Crm.CustWiseSellProd),
            [MenuUri.LeadsPipeline] = typeof(VMs.CRM.vmLeadsPipline),
            [MenuUri.LeadsReport] = typeof(P.Crm.LeadsReport),
            [MenuUri.LeadsProfile] = typeof(P.Crm.vmLeadsProfile2),
            [MenuUri.CustomerReport] = typeof(VMs.CRM.CustomerReport),
            [MenuUri.ComplaintsReport] = typeof(VMs.CRM.ComplaintReport),
            [MenuUri.CustomerPerformanceReport] = typeof(VMs.CRM.CustPerfomanceReport),
            [MenuUri.CustomerLoyaltyReport] = typeof(VMs.CRM.CusloyaltyReport),
            [MenuUri.LoyaltyProgramPoints] = typeof(VMs.CRM.SalesPointsSettings),
            [MenuUri.CustomerBalanceReport] = typeof(VMs.CRM.vmCusBalReport),
            [MenuUri.RouteList] = typeof(VMs.CRM.RouteList),
            [MenuUri.RouteSchedule] = typeof(P.Crm.RouteSchedule),
            [MenuUri.ReferrerList] = typeof(VMs.CRM.ReferrerList),
            [MenuUri.TicketDesk] = typeof(P.Crm.vmTicketDesk),
            [MenuUri.MessageTemplates] = typeof(P.Crm.MessageTemplatesPage),
            [MenuUri.DealsList] = typeof(P.Crm.DealsListPage),
            [MenuUri.CardManager] = typeof(P.CRM.CardManager),
            [MenuUri.LoyaltyCardGenerator] = typeof(P.CRM.LoyaltyCardGenerator),
            // Items and stock
            [MenuUri.ItemsList] = typeof(VMs.ITEMS.ItemList2),
            [MenuUri.ChildList] = typeof(P.Stock.ChildList2),
            [MenuUri.ItemSearch] = typeof(global::PelbeVan.UI.Items.UC_ItemSearch),
            [MenuUri.ItemMergeReport] = typeof(P.Stock.ItemMergeReport),
            [MenuUri.ItemsMerge] = typeof(P.Stock.ItemMerge),
            [MenuUri.RackMove] = typeof(P.Stock.RackMove),
            [MenuUri.StockAudit] = typeof(P.Stock.StockAudit),
            [MenuUri.DamageManagement] = typeof(VMs.INVENTORY.vmDamageManagement),
            [MenuUri.PreProduction] = typeof(P.Stock.PreProduction2),
            [MenuUri.Production] = typeof(P.Stock.PreProduction2),
            [MenuUri.PostProduction] = typeof(P.Stock.PostProduction2),
            [MenuUri.ProductionReport] = typeof(VMs.INVENTORY.vmProductionReport),
            [MenuUri.StockReport] = typeof(P.Stock.Stock),
            [MenuUri.ReorderReport] = typeof(VMs.INVENTORY.ReorderReport),
            [MenuUri.StockTransferReport] = typeof(P.Stock.StockTransferReport),
            [MenuUri.DamageReport] = typeof(P.Stock.DamageReport),
            [MenuUri.DisabledItemsReport] = typeof(P.Stock.DisabledItemsReport),
            [MenuUri.ExpiryReport] = typeof(VMs.INVENTORY.ExpireDetails),
            [MenuUri.StockAdjustmentReport] = typeof(VMs.INVENTORY.vmStockAdjReport),
            [MenuUri.StockAuditReport] = typeof(P.Stock.StockAuditReport),
            [MenuUri.DeadStockReport] = typeof(P.Stock.DeadStockReport),
            // Purchase
            [MenuUri.SuppliersList] = typeof(P.Purchase.Supplier),
            [MenuUri.SupplierCreditReport] = typeof(VMs.SRM.SupplierCreditReport),
            [MenuUri.GoodsReceiptNote] = typeof(P.Purchase.SupplierReceiptNote),
            [MenuUri.GoodsReceiptEntry] = typeof(P.Purchase.GoodsReceipt),
            [MenuUri.PurchaseTaxReport] = typeof(VMs.INVENTORY.PurchaseTaxReport),
            [MenuUri.PurchaseReport] = typeof(VMs.STOCK.PurchaseReport),
            [MenuUri.DebitNoteReport] = typeof(VMs.INVENTORY.PurchaseReturnReport),
            [MenuUri.PurchaseOrderReport] = typeof(P.Purchase.LpoReport),
            [MenuUri.PurchaseOrder] = typeof(P.Purchase.PurchaseOrder),
            [MenuUri.PurchaseRequisition] = typeof(P.Purchase.PurchaseReq),
            [MenuUri.PurchaseRequisitionReport] = typeof(VMs.INVENTORY.PurchaseReqReport),
            [MenuUri.PurchasePipeline] = typeof(P.Purchase.PurchasePipeline),
            // Online stores
            [MenuUri.OnlineItems] = typeof(VMs.ECOMMERS.vmWooItems),
            [MenuUri.WooItemsParent] = typeof(VMs.ECOMMERS.WooParentVM),
            [MenuUri.MarketPlace] = typeof(VMs.MORE.vmMarketPlace),
            [MenuUri.EvdavexReport] = typeof(P.More.EvdavexReports),
            [MenuUri.ShopifyReport] = typeof(P.More.ShopifyReports),
            [MenuUri.AmazonReport] = typeof(P.More.AmazonReports),
            [MenuUri.GalnorioOrders] = typeof(P.More.GalnorioOrdersReport),
            [MenuUri.GalnorioItemSync] = typeof(P.More.GalnorioItemSync),
            [MenuUri.EvdavexItemSync] = typeof(P.More.EvdavexItemSync),
            [MenuUri.PelneNexItemSync] = typeof(P.More.PelneNexItemSync),
            [MenuUri.PelneNexOrders] = typeof(P.More.PelneNexOrders),
            [MenuUri.UberEatsOrders] = typeof(P.More.UberEatsOrders),
            // Talabat and HungerStation are Delivery Hero platforms.
            [MenuUri.HungerStationOrders] = typeof(P.More.DeliveryHeroOrders),
            [MenuUri.TalabatOrders] = typeof(P.More.DeliveryHeroOrders),
            // HRM
            [MenuUri.EmployeeWorkflow] = typeof(P.Hrm.StaffWorkflowReport),
            [MenuUri.Task] = typeof(VMs.HRM.vmTask),
            [MenuUri.LoginManagement] = typeof(VMs.HRM.vmStaffLogin),
            [MenuUri.UserLogs] = typeof(VMs.HRM.StaffLoginDetails),
            [MenuUri.UserPrivileges] = typeof(VMs.HRM.vmUserPrivillage),
            [MenuUri.LeaveStatement] = typeof(P.Hrm.vmLeaveStatement),
            [MenuUri.WorkflowReport] = typeof(P.Hrm.StaffWorkflowReport),
            [MenuUri.EmployeeAttendanceReport] = typeof(P.Hrm.vmStaffAttendenceReport),
            [MenuUri.TaskReport] = typeof(VMs.HRM.TaskReport),
            [MenuUri.EmployeeList] = typeof(VMs.HRM.StaffRegisterReport),
            [MenuUri.PayRoll] = typeof(VMs.HRM.vmPayroll),
            [MenuUri.PayrollReport] = typeof(P.Hrm.vmPayrollReport),
            [MenuUri.StaffPerformanceReport] = typeof(P.Hrm.vmStaffPerformanceReport),
            [MenuUri.ShiftMaster] = typeof(P.Hrm.vmShiftMaster),
            [MenuUri.StaffPresents] = typeof(VMs.HRM.UCStaffPresents),
            // More
            [MenuUri.BarcodePrint] = typeof(P.More.vmBarcode1),
            [MenuUri.ExportToWeightMachine] = typeof(P.More.ExporttoWeightMechine),
            [MenuUri.FindLocation] = typeof(VMs.MORE.vmSearchLocation),
            [MenuUri.Whatsapp] = typeof(P.More.BulkWA),
            [MenuUri.PelbeVanMob] = typeof(global::PelbeVan.Utilities.AgentQR),
            [MenuUri.BranchManagement] = typeof(P.More.BranchManagement),
            [MenuUri.ManageOfferTemplates] = typeof(VMs.MORE.OffersTemplates),
            // Services, bookings, rentals
            [MenuUri.AddServices] = typeof(P.Services.vmServices),
            [MenuUri.ManageServices] = typeof(P.Stock.SurviceCatogery),
            [MenuUri.JobCardReport] = typeof(P.Services.JobCardReport),
            [MenuUri.ServiceHistoryReport] = typeof(P.Services.JobHistoryReport),
            [MenuUri.NextServiceReport] = typeof(P.Services.NextServiceReport),
            [MenuUri.SubscriptionReport] = typeof(P.Services.vmSubscriptionReport),
            [MenuUri.Bookings] = typeof(P.Services.BookingsWd),
            [MenuUri.BookingTimeline] = typeof(P.Services.BookingChart),
            [MenuUri.RFIDHistory] = typeof(P.Services.RFIDCheckinHistory),
            [MenuUri.PackagesList] = typeof(P.Services.vmPackageList),
            [MenuUri.TechnicianReport] = typeof(P.Services.vmTechnisionReport),
            [MenuUri.RentalOutList] = typeof(P.Services.RentalOutList),
            [MenuUri.RentalReturnedList] = typeof(P.Services.RentalReturnedList),
            [MenuUri.ServiceBooking] = typeof(P.Services.ServiceBookingPage),
            [MenuUri.BookingCalendar] = typeof(P.Services.BookingCalendarPage),
            // Transport
            [MenuUri.TransportVehicles] = typeof(P.Transport.TransportVehicles),
            [MenuUri.TransportNewVehicle] = typeof(P.Transport.TransportNewVehicle),
            [MenuUri.TransportWorkshop] = typeof(P.Transport.TransportWorkshop),
            [MenuUri.TransportTrips] = typeof(P.Transport.TransportTrips),
            [MenuUri.TransportNewTrip] = typeof(P.Transport.TransportNewTrip),
            [MenuUri.TransportOrders] = typeof(P.Transport.TransportOrders),
            [MenuUri.TransportPermits] = typeof(P.Transport.TransportPermits),
            [MenuUri.TransportRateCards] = typeof(P.Transport.TransportRateCards),
            [MenuUri.TransportHireContracts] = typeof(P.Transport.TransportHireContracts),
            [MenuUri.TransportBilling] = typeof(P.Transport.TransportBilling),
            [MenuUri.TransportSettlement] = typeof(P.Transport.TransportSettlement),
            [MenuUri.TransportExpenses] = typeof(P.Transport.TransportExpenses),
            [MenuUri.TransportDashboard] = typeof(P.Transport.TransportDashboard),
            [MenuUri.TransportSettings] = typeof(P.Transport.TransportSettingsPage),
        };

        /// <summary>Menu entries that open a window (or the sales window) instead of a page.</summary>
        public static readonly Dictionary<MenuUri, Action<object>> WindowMap = new()
        {
            [MenuUri.NewEstimate] = _ => _ = OpenMainWindow(SalesWindowType.Estimate),
            [MenuUri.NewSaleOrder] = _ => _ = OpenMainWindow(SalesWindowType.SalesOrder),
            [MenuUri.NewInvoice] = _ => _ = OpenMainWindow(SalesWindowType.Trading),
            [MenuUri.NewInterBranch] = _ => _ = OpenMainWindow(SalesWindowType.InterBranch),
            [MenuUri.CreditNote] = _ => _ = OpenMainWindow(SalesWindowType.SalesReturnNoRef),
            [MenuUri.CreditNoteWithRef] = _ => _ = OpenMainWindow(SalesWindowType.SalesReturn),
            [MenuUri.NewRestaurantPos] = _ => _ = OpenMainWindow(SalesWindowType.RestaurantPOS),
            [MenuUri.NewJobcard] = _ => _ = OpenMainWindow(SalesWindowType.JobCard),
            [MenuUri.NewBooking] = _ => _ = OpenMainWindow(SalesWindowType.Booking),
            [MenuUri.BookingPipeline] = _ => _ = OpenMainWindow(SalesWindowType.BookingPipeline),
            [MenuUri.OpeningAmount] = _ => ShowWindow(new global::PelbeVan.Utilities.DayOpening(global::PelbeVan.Utilities.DayOpening.OpeningClosingType.counter, true)),
            [MenuUri.Receipt] = _ => ShowWindow(new global::PelbeVan.Finance.NewReceiptPage("", "", "Receipt")),
            [MenuUri.Payment] = _ => ShowWindow(new global::PelbeVan.Finance.NewReceiptPage("", "", "Payment")),
            [MenuUri.JournalEntry] = _ => ShowWindow(new global::PelbeVan.Accounts.JournalEntries("", "Journal")),
            [MenuUri.Contra] = _ => ShowWindow(new global::PelbeVan.Finance.NewReceiptPage("", "", "Contra")),
            [MenuUri.ReceiptReport] = _ => ShowPage(new P.Finance.ReceiptReport("Receipt"), MenuOf(MenuUri.ReceiptReport)),
            [MenuUri.PaymentReport] = _ => ShowPage(new P.Finance.ReceiptReport("Payment"), MenuOf(MenuUri.PaymentReport)),
            [MenuUri.ContraReport] = _ => ShowPage(new P.Finance.ReceiptReport("Contra"), MenuOf(MenuUri.ContraReport)),
            [MenuUri.EstimateReport] = _ => ShowPage(new VMs.SALES.vmInvoiceReport("Estimate Report"), MenuOf(MenuUri.EstimateReport)),
            [MenuUri.SalesOrderReport] = _ => ShowPage(new VMs.SALES.vmInvoiceReport("Sales Order Report"), MenuOf(MenuUri.SalesOrderReport)),
            [MenuUri.Expense] = _ => ExpenceEntryFun(),
            [MenuUri.CreditNoteFinance] = _ => CreditNoteEntryFun(),
            [MenuUri.SchemaCreditNote] = _ => SchemaCreditNoteEntryFun(),
            [MenuUri.NewLead] = _ => addLeadsFn(),
            [MenuUri.CustomerMerge] = _ => ShowWindow(new global::PelbeVan.CustemerMarge(_main)),
            [MenuUri.ComplaintsRegistration] = _ => ComplaintsFunX(new vmCustomerComplaints()),
            [MenuUri.FindDuplicateLeads] = _ => ShowWindow(new global::PelbeVan.CRM.FindDuplicatesDialog()),
            [MenuUri.StockTransfer] = vm => ShowWindow(new global::PelbeVan.Inventoryx.StockTransfer2(vm as StockTransferVM ?? new StockTransferVM())),
            [MenuUri.StockAdjustment] = vm => ShowWindow(new global::PelbeVan.Inventoryx.StockAdjustment2(vm as StockAdjustmentVM ?? new StockAdjustmentVM())),
            // The departments window of the staff (the fuller of its two copies; DepartmentAdd only adds).
            [MenuUri.Department] = _ => ShowWindow(new global::PelbeVan.HRM.departmentdetails()),
            [MenuUri.DebitNote] = vm => ShowWindow(new global::PelbeVan.Inventoryx.PurchaseReturn2(vm as PurchaseReturnVM ?? new PurchaseReturnVM())),
            [MenuUri.OnlineOrders] = _ => OpenWooOrdersTab(),
            [MenuUri.PrintDesign] = _ => ShowWindow(new global::PelbeVan.Utilities.PrintDesign()),
            [MenuUri.ImportExcel] = _ => ShowWindow(new global::PelbeVan.Service.ImportData()),
            [MenuUri.GovernmentRules] = _ => GovRulesRegulations(),
            [MenuUri.OrganizationRules] = _ => OrganizationRulesTabs(),
            [MenuUri.ManageSlots] = _ => ShowWindow(new global::PelbeVan.Sales.Booking.ManageSlots()),
            [MenuUri.RFIDRequest] = _ => ShowWindow(new global::PelbeVan.Sales.Booking.rfidReq()),
            [MenuUri.Subscription] = _ => ShowWindow(new global::PelbeVan.Service.WdSubscription(new ItemsMain())),
            [MenuUri.JobCardTemplates] = _ => ShowWindow(new global::PelbeVan.CRM.JobCard.jobhead()),
            [MenuUri.TemplateCard] = _ => ShowWindow(new global::PelbeVan.Service.CertficateTemplate()),
            [MenuUri.Calculator] = _ => OpenCalculator(),
            [MenuUri.KitechenDisplay] = _ => PelbeVanInvoiceHelper2.GetService().KDS(),
            [MenuUri.BillReprint] = _ => PelbeVanInvoiceHelper2.GetService().ShowReprint(),
            [MenuUri.TransportOperationsReport] = _ => ShowPage(CreatePage(typeof(P.Transport.TransportReports), new ZendeRix.VM.Transport.TransportOperationsReportVM()), MenuOf(MenuUri.TransportOperationsReport)),
            [MenuUri.TransportFinancialReport] = _ => ShowPage(CreatePage(typeof(P.Transport.TransportReports), new ZendeRix.VM.Transport.TransportFinancialReportVM()), MenuOf(MenuUri.TransportFinancialReport)),
            // The customer report control in its "Valuable" / "Reguler" mode (Customer_AdvanceFun).
            [MenuUri.ValuableCustomer] = _ => CustomerAdvanceReport(MenuUri.ValuableCustomer, "Valuable"),
            [MenuUri.RegularCustomer] = _ => CustomerAdvanceReport(MenuUri.RegularCustomer, "Reguler"),
            [MenuUri.EmployeeStatement] = _ => LoadStatement(MenuUri.EmployeeStatement, AccountTypes.Staff, "", null, null),
            // The staff registration and attendance screens take the staff id / the attendance sheet.
            [MenuUri.EmployeeRegistration] = _ => ShowPage(new VMs.HRM.staff_Registration(""), MenuOf(MenuUri.EmployeeRegistration)),
            [MenuUri.EmployeeAttendance] = vm => ShowPage(new VMs.HRM.vmStaff_Attendence2(vm as StaffAttList ?? new StaffAttList()), MenuOf(MenuUri.EmployeeAttendance)),
            // The purchase entry window with the fixed "Local Purchase" supplier.
            [MenuUri.LocalPurchase] = _ => ShowWindow(new global::PelbeVan.Inventoryx.Inventory2(new InventoryVM(true))),
            // The item master page over a view-model of its own, as the ItemsMaster window gives it one.
            [MenuUri.CreateNewItem] = vm => NewItemPage(vm as ItemsMasterVM ?? new ItemsMasterVM(null)),
            [MenuUri.ItemsHistory] = vm => ItemHistoryWindow(vm as ZendeRix.Models.SalesModel.InvoiceData),
            [MenuUri.ItemBulkEdit] = vm => PelbeVanItemHelper2.GetService().ShowBulkEditSettings(vm as BulkItemEditVM ?? new BulkItemEditVM()),
            // The purchase entry window, on the given purchase (edit, order converted) or a new one.
            [MenuUri.NewInventory] = vm => global::PelbeVan.Inventoryx.Inventory2.Open(vm as InventoryVM ?? new InventoryVM()),
            [MenuUri.PurchaseReportByItem] = _ => ShowPage(CreatePage(typeof(P.Purchase.InventoryItems), new PurchaseItemVM()), MenuOf(MenuUri.PurchaseReportByItem)),
            // The statement page on the account type of the menu entry (as LedgerLoadCus / LedgerLoadSup / viewAccStatement).
            [MenuUri.AccountStatement] = _ => LoadStatement(MenuUri.AccountStatement, AccountTypes.Account, "", null, null),
            [MenuUri.CustomerStatement] = _ => LoadStatement(MenuUri.CustomerStatement, AccountTypes.Customer, "", null, null),
            [MenuUri.SupplierStatement] = _ => LoadStatement(MenuUri.SupplierStatement, AccountTypes.Supplier, "", null, null),
            // The Delivery Hero orders page on the platform of the menu entry.
            [MenuUri.TalabatOrders] = _ => ShowPage(CreatePage(typeof(P.More.DeliveryHeroOrders), new ZendeRix.VM.Dashboard.DeliveryHeroOrdersVM(ZendeRix.Helper.DeliveryHeroPlatform.Talabat)), MenuOf(MenuUri.TalabatOrders)),
            [MenuUri.HungerStationOrders] = _ => ShowPage(CreatePage(typeof(P.More.DeliveryHeroOrders), new ZendeRix.VM.Dashboard.DeliveryHeroOrdersVM(ZendeRix.Helper.DeliveryHeroPlatform.HungerStation)), MenuOf(MenuUri.HungerStationOrders)),
        };

        /// <summary>
        /// Runs after all static field initialisers, so WindowMap is already filled. Each
        /// TransportRpt entry gets its own uri, because a foreach variable is new on every pass. An
        /// entry set here replaces any WindowMap entry with the same key.
        /// </summary>
        static PelbeVanMainHelper()
        {
            // Each single transport report (TransportRpt...) opens the reports page on its own report.
            foreach (MenuUri uri in Enum.GetValues(typeof(MenuUri)))
                if (uri.ToString().StartsWith("TransportRpt", StringComparison.Ordinal))
                    WindowMap[uri] = _ => TransportReport(uri);
        }

        /// <summary>The item master page (UC_ItemsMaster) over <paramref name="vm"/>, its form filled once shown (as the ItemsMaster window does).</summary>
        private static async void NewItemPage(ItemsMasterVM vm)
        {
            // The page shows before LoadData finishes; the form fills in when loading completes.
            ShowPage(CreatePage(typeof(global::PelbeVan.UI.Items.UC_ItemsMaster), vm), MenuOf(MenuUri.CreateNewItem));
            await vm.LoadData();
        }

        /// <summary>The item history window (earlier sales of the item of <paramref name="line"/>, for every customer).</summary>
        private static void ItemHistoryWindow(ZendeRix.Models.SalesModel.InvoiceData line)
        {
            var window = new global::PelbeVan.Sales.ItemHistory(line);
            ShowWindow(window);
            // With no line, the window opens without loading any sales.
            if (line != null) window.LoadSales(line.uid, "");
        }

        /// <summary>The seven organisation-rules pages as tabs over one OrganizationRulesVM (the saved rules).</summary>
        private static void OrganizationRulesTabs()
        {
            // One view-model for all seven tabs, so a change on one tab is seen on the others.
            var vm = new ZendeRix.VM.More.OrganizationRulesVM();
            var tabs = new TabControl();
            foreach (var (title, page) in new (string, Page)[]
            {
                ("General", new P.More.OrgRules.OrgRulesGeneral()), ("Sales", new P.More.OrgRules.OrgRulesSales()),
                ("POS", new P.More.OrgRules.OrgRulesPOS()), ("Operations", new P.More.OrgRules.OrgRulesOperations()),
                ("Staff", new P.More.OrgRules.OrgRulesStaff()), ("Online", new P.More.OrgRules.OrgRulesOnline()),
                ("System", new P.More.OrgRules.OrgRulesSystem()),
            })
            {
                page.DataContext = vm;
                // A Page can only sit inside a Window or a Frame, so each tab hosts its page in a
                // Frame with the navigation bar hidden.
                tabs.Items.Add(new TabItem { Header = title, Content = new Frame { Content = page, NavigationUIVisibility = System.Windows.Navigation.NavigationUIVisibility.Hidden } });
            }
            // Closing the rules goes back to the home page.
            vm.CloseFn = ShowHome;
            ShowPage(tabs, MenuOf(MenuUri.OrganizationRules));
            // Loading starts after the tabs show and is not awaited.
            _ = vm.LoadAsync();
        }

        /// <summary>The transport reports page on the report the catalogue names for the menu entry.</summary>
        private static void TransportReport(MenuUri uri)
        {
            // Matched by name string. An entry the catalogue does not know opens the reports page
            // on its default report.
            var entry = PelbeVanTransportReports.MenuReports.FirstOrDefault(m => m.Uri.ToString() == uri.ToString());
            var vm = entry == null ? new ZendeRix.VM.Transport.TransportReportsVM() : new ZendeRix.VM.Transport.TransportReportsVM(entry.Report);
            ShowPage(CreatePage(typeof(P.Transport.TransportReports), vm), MenuOf(uri));
        }

        /// <summary>
        /// The customer report control set to a mode of Customer_AdvanceFun. That call also opens
        /// the customer report entry, so the control is shown after it, in its place.
        /// </summary>
        private static void CustomerAdvanceReport(MenuUri uri, string mode)
        {
            var report = new VMs.CRM.CustomerReport();
            report.Customer_AdvanceFun(mode);
            ShowPage(report, MenuOf(uri));
        }

        /// <summary>The page of each side-bar main menu (MenuDatas.MainMenu / SideMenuData.GoTo).</summary>
        public static readonly Dictionary<string, Type> MainMenuPages = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Home"] = typeof(P.Dashboard),
            ["Sales"] = typeof(P.SalesPage),
            ["Stock"] = typeof(P.StockPage),
            ["Supplier"] = typeof(P.PurchasePage),
            ["CRM"] = typeof(P.CrmPage),
            ["Finance"] = typeof(P.FinancePage),
            ["HRM"] = typeof(P.HrmPage),
            ["Service"] = typeof(P.ServicesPage),
            ["Transport"] = typeof(P.Transport.TransportDashboard),
            ["Reports"] = typeof(P.ReportPage),
            ["More"] = typeof(P.MorePage),
            ["Settings"] = typeof(P.SettingsPage),
        };

        /// <summary>The view-models of the menu pages, one per page type for the session.</summary>
        private static readonly Dictionary<Type, object> _pageVMs = new();

        /// <summary>The page's view-model, made on first use (null for a page that brings its own).</summary>
        public static object GetOrCreatePageVM(Type pageType)
        {
            // No type, no view-model.
            if (pageType == null) return null;
            // Once made, the view-model is kept for the session, so reopening a page type, or
            // duplicating its tab, gives the same instance and the same state.
            if (_pageVMs.TryGetValue(pageType, out var vm)) return vm;
            // Page types not listed give null and nothing is cached; those pages bring their own
            // view-model. PrinterPage shares the VM held by the settings page's view-model, which
            // is made first if needed.
            vm = pageType == typeof(P.CrmPage) ? new ZendeRix.VM.Menu.CrmPageViewModel()
                : pageType == typeof(P.FinancePage) ? new ZendeRix.VM.Menu.FinancePageViewModel()
                : pageType == typeof(P.HrmPage) ? new ZendeRix.VM.Menu.HrmPageViewModel()
                : pageType == typeof(P.MorePage) ? new ZendeRix.VM.Menu.MorePageViewModel()
                : pageType == typeof(P.PurchasePage) ? new ZendeRix.VM.Menu.PurchasePageViewModel()
                : pageType == typeof(P.ReportPage) ? new ZendeRix.VM.Menu.ReportPageViewModel()
                : pageType == typeof(P.ServicesPage) ? new ZendeRix.VM.Menu.ServicesPageViewModel()
                : pageType == typeof(P.SettingsPage) ? new PelbeVan.ViewModel.SettingsPageViewModel()
                : pageType == typeof(P.Settings.PrinterPage) ? ((PelbeVan.ViewModel.SettingsPageViewModel)GetOrCreatePageVM(typeof(P.SettingsPage))).VM
                : pageType == typeof(P.CRM.CardManager) ? new ZendeRix.VM.Crm.CardManagerVM()
                : pageType == typeof(P.CRM.LoyaltyCardGenerator) ? new ZendeRix.VM.Crm.LoyaltyCardGeneratorVM()
                : pageType == typeof(P.Crm.CustWiseSellProd) ? new ZendeRix.VM.Crm.CustWiseSellProdVM()
                : pageType == typeof(P.Crm.LeadsReport) ? new ZendeRix.VM.Crm.LeadsReportVM()
                : pageType == typeof(P.Crm.vmTicketDesk) ? new ZendeRix.VM.Crm.TicketDeskVM()
                : pageType == typeof(P.Crm.RouteSchedule) ? new ZendeRix.VM.Crm.RouteScheduleVM()
                : pageType == typeof(P.Finance.CashFlowReport) ? new ZendeRix.VM.Finance.CashFlowReportVM()
                : pageType == typeof(P.Finance.CostcenterStatement) ? new ZendeRix.VM.Finance.CostcenterStatementVM()
                : pageType == typeof(P.Finance.DayBook) ? new ZendeRix.VM.Finance.DayBookVM()
                : pageType == typeof(P.Finance.ExpenceReport2) ? new ZendeRix.VM.Finance.ExpenceReportVm()
                : pageType == typeof(P.Finance.FixedAssets) ? new ZendeRix.VM.Finance.FixedAssetsVM()
                : pageType == typeof(P.Finance.vmBalenceSheet) ? new ZendeRix.VM.Finance.BalanceSheetVM()
                : pageType == typeof(P.Finance.financier) ? new ZendeRix.VM.Finance.financierVM()
                : pageType == typeof(P.Finance.MISReport) ? new ZendeRix.VM.Finance.vmCmiReportVM()
                : pageType == typeof(P.Finance.BusinessStatus) ? new ZendeRix.VM.Finance.BusinessStatusVM()
                : pageType == typeof(P.Finance.SchemaCreditNoteReport) ? new ZendeRix.VM.Finance.SchemaCreditNoteReportVM()
                : pageType == typeof(P.Finance.IncomeAndExpenditure) ? new ZendeRix.VM.Finance.IncExpVM()
                : pageType == typeof(P.Hrm.StaffWorkflowReport) ? new ZendeRix.VM.Hrm.WorkflowReportVM()
                : pageType == typeof(P.Hrm.vmPayrollExpence) ? new ZendeRix.VM.Hrm.PayrollExpenceVM()
                : pageType == typeof(P.Hrm.vmPayrollReport) ? new ZendeRix.VM.Hrm.PayrollReportVM()
                : pageType == typeof(P.Hrm.vmStaffAttendenceReport) ? new ZendeRix.VM.Hrm.StaffAttendenceReportVM()
                : pageType == typeof(P.More.AmazonReports) ? new ZendeRix.VM.Dashboard.AmazonReportVM()
                : pageType == typeof(P.More.EvdavexReports) ? new ZendeRix.VM.Dashboard.EvdavexReportVM()
                : pageType == typeof(P.More.PelneNexOrders) ? new ZendeRix.VM.Dashboard.PelneNexOrdersVM()
                : pageType == typeof(P.More.ShopifyReports) ? new ZendeRix.VM.Dashboard.ShopifyReportVM()
                : pageType == typeof(P.More.UberEatsOrders) ? new ZendeRix.VM.Dashboard.UberEatsOrdersVM()
                : pageType == typeof(P.More.GalnorioOrdersReport) ? new ZendeRix.VM.Dashboard.GalnorioOrdersReportVM()
                : pageType == typeof(P.More.GalnorioItemSync) ? new ZendeRix.VM.Stock.GalnorioItemSyncVM()
                : pageType == typeof(P.More.PelneNexItemSync) ? new PelbeVan.ViewModel.PelneNex.PelneNexItemSyncVM()
                : pageType == typeof(P.More.ExporttoWeightMechine) ? new ZendeRix.VM.More.ExportWeightMechineVM()
                : pageType == typeof(P.Purchase.InventoryItems) ? new ZendeRix.VM.Purchase.PurchaseItemVM()
                : pageType == typeof(P.Purchase.PurchaseReq) ? new ZendeRix.VM.Purchase.PurchaseReqVM()
                : pageType == typeof(P.Purchase.PurchaseOrder) ? new ZendeRix.VM.Purchase.PurchaseOrderVM()
                : pageType == typeof(P.Purchase.LpoReport) ? new ZendeRix.Models.InvetoryModel.InventoryListModel()
                : pageType == typeof(P.Purchase.SupplierReceiptNote) ? new ZendeRix.Models.InvetoryModel.InventoryListModel()
                : pageType == typeof(P.Sales.DeliveryOrders) ? new ZendeRix.VM.Sales.DeliveryOrdersVM()
                : pageType == typeof(P.Sales.UpiReceiptsReport) ? new ZendeRix.VM.Sales.UpiReceiptsReportVM()
                : pageType == typeof(P.Sales.ItemSales) ? new ZendeRix.VM.Sales.SalesByItemVM()
                : pageType == typeof(P.Sales.vmCGPReport) ? new ZendeRix.VM.Sales.CGPReportVM()
                : pageType == typeof(P.Sales.DailySalesStatement) ? new ZendeRix.VM.Sales.DailysalesStamentVM()
                : pageType == typeof(P.Sales.FastMovingItemsReport) ? new ZendeRix.VM.Sales.FastMoveItemReportVm()
                : pageType == typeof(P.Services.JobCardReport) ? new ZendeRix.VM.Services.JobCardReportVM()
                : pageType == typeof(P.Services.BookingCalendarPage) ? new ZendeRix.VM.Services.BookingCalendarVM()
                : pageType == typeof(P.Services.NextServiceReport) ? new ZendeRix.VM.Services.NextServiceReportVM()
                : pageType == typeof(P.Services.RFIDCheckinHistory) ? new ZendeRix.VM.Services.RFIDCheckinHistoryVM()
                : pageType == typeof(P.Services.vmTechnisionReport) ? new ZendeRix.VM.Services.TechnisionReportVM("Technician")
                : pageType == typeof(P.Stock.DamageReport) ? new ZendeRix.VM.DamageVM.DamageReportVM()
                : pageType == typeof(P.Stock.DeadStockReport) ? new ZendeRix.VM.Stock.DeadStockVM()
                : pageType == typeof(P.Stock.DisabledItemsReport) ? new ZendeRix.VM.Stock.DisabledItemsReportVM()
                : pageType == typeof(P.Stock.ItemMergeReport) ? new ZendeRix.VM.Stock.ItemMergeReportVM()
                : pageType == typeof(P.Stock.RackMove) ? new ZendeRix.VM.Stock.RackMoveVM()
                : pageType == typeof(P.Stock.Stock) ? new ZendeRix.VM.Stock.StockReportVM()
                : pageType == typeof(P.Stock.StockAudit) ? new ZendeRix.VM.Stock.StockAuditVM()
                : pageType == typeof(P.Stock.StockAuditReport) ? new ZendeRix.VM.Stock.StockAuditReportVM()
                : pageType == typeof(P.Stock.StockTransferReport) ? new ZendeRix.VM.Stock.StockTransferReportVM()
                : pageType == typeof(P.Transport.TransportTrips) ? new ZendeRix.VM.Transport.TransportTripsVM()
                : pageType == typeof(P.Transport.TransportNewTrip) ? new ZendeRix.VM.Transport.TransportNewTripVM()
                : pageType == typeof(P.Services.RentalOutList) ? new ZendeRix.VM.Sales.RentalOutListVM()
                : pageType == typeof(P.Services.RentalReturnedList) ? new ZendeRix.VM.Sales.RentalReturnedListVM()
                : pageType == typeof(P.Services.vmPackageList) ? new ZendeRix.VM.Services.PackageListVM()
                : pageType == typeof(P.Services.vmServices) ? new ZendeRix.VM.Services.ServicesListVM()
                : pageType == typeof(P.More.BranchManagement) ? new ZendeRix.VM.More.BranchManagementVM()
                : pageType == typeof(P.Finance.GstReturns) ? new ZendeRix.VM.Finance.GstReturnsVM()
                : pageType == typeof(P.Finance.MultiCurrency) ? new ZendeRix.VM.Finance.MultiCurrencyVM()
                : pageType == typeof(P.Services.vmSubscriptionReport) ? new ZendeRix.VM.Services.SubscriptionReportVM()
                : pageType == typeof(P.Sales.vmWarrantyGuaranteeReport) ? new ZendeRix.VM.Sales.WarrantyGuaranteeReportVM()
                : pageType == typeof(P.Purchase.Supplier) ? new ZendeRix.VM.Purchase.SupplierListVM()
                : pageType == typeof(P.Stock.PostProduction2) ? new ZendeRix.VM.Stock.PostProductionListVM { GroupByProductionList = new(), DateFrom = ZendeRixHelper.GetReportStartDate(DateTime.Today), DateTo = DateTime.Today }
                : (object)null;
            // Null is not cached, so an unlisted type is asked about again each time, at no cost.
            if (vm != null) _pageVMs[pageType] = vm;
            return vm;
        }

        /// <summary>Drops the menu pages' view-models (a new login or outlet builds them again).</summary>
        public static void ResetPageVMs()
        {
            // Disposable view-models are disposed before the cache is emptied.
            foreach (var vm in _pageVMs.Values.OfType<IDisposable>())
                vm.Dispose();
            _pageVMs.Clear();
        }

        /// <summary>The catalogue entry of a MenuUri (a bare entry when the login's menu lacks it).</summary>
        public static MenuDatas MenuOf(MenuUri uri)
            => MenuList.AllMenuCards.FirstOrDefault(m => m.Uri == uri)
               ?? new MenuDatas { id = (int)uri, Uri = uri, Submenu = Title(uri.ToString()) };

        /// <summary>
        /// Opens the target of a menu entry: its window, or its page in the active tab with
        /// <paramref name="dataContext"/> as the page's view-model (through the page's constructor when
        /// it takes one, else as its DataContext). Unmapped entries show the NotFound page.
        /// </summary>
        public static void NavigateTo(MenuDatas menuData, object dataContext = null, bool newTab = false)
        {
            // A null entry does nothing.
            if (menuData == null) return;
            try
            {
                // WindowMap is checked first, so an entry found in both maps, such as the
                // statements or the Delivery Hero orders, opens through WindowMap and its PageMap
                // type is not used here.
                if (WindowMap.TryGetValue(menuData.Uri, out var open))
                {
                    // With newTab, the page the entry shows (if any; a window opens no tab) goes to a new tab.
                    _pageInNewTab = newTab;
                    // The finally clears the flag even when the entry throws or opens only a
                    // window. Otherwise the next ShowPage from anywhere would open a new tab.
                    try { open(dataContext); } finally { _pageInNewTab = false; }
                    return;
                }
                // An entry in neither map shows the NotFound page.
                Type pageType = PageMap.TryGetValue(menuData.Uri, out var t) ? t : typeof(P.NotFound);
                // Only page entries reach the settings lock; window entries have returned already.
                if (SettingsLocked(menuData)) return;
                object page = CreatePage(pageType, dataContext);
                // With no shell view-model, nothing is shown.
                if (newTab) MainStatic.mainVM?.ShowInNewTab(page, menuData);
                else ShowPage(page, menuData);
            }
            catch (Exception ex)
            {
                // Errors are logged through Debug and not rethrown, so a page that fails to build
                // leaves the current page as it was.
                MessageBox2.GetService().Debug(ex.Message, "Navigate " + menuData.Uri);
            }
        }

        /// <summary>
        /// A settings sub-page opens (or shows again from a tab or the trail) from the unlocked settings
        /// page or another settings sub-page only; from anywhere else the settings page asks the settings
        /// password first. True when the settings page was shown instead of the sub-page.
        /// </summary>
        public static bool SettingsLocked(MenuDatas menuData)
        {
            // Only entries whose main menu is Settings (the 9000s) are checked.
            if (menuData == null || MainMenuOf(menuData.Uri) != "Settings") return false;
            // The cached settings view-model holds the lock state, so every settings page sees the
            // same lock.
            var settings = ((SettingsPageViewModel)GetOrCreatePageVM(typeof(P.SettingsPage))).VM;
            object current = MainStatic.mainVM?.CurrentPage;
            // Arriving from outside the settings pages runs OnSettingsWindowOpen first. Moving
            // from one settings page to another does not.
            if (!(current is P.SettingsPage || PageMap.Any(e => e.Value == current?.GetType() && MainMenuOf(e.Key) == "Settings")))
                settings.OnSettingsWindowOpen();
            // While locked, the settings page is shown instead of the sub-page.
            if (settings.IsLocked) { MenuLoad(null, "Settings", true); return true; }
            return false;
        }

        /// <summary>Builds a page, giving it the view-model the way it takes one.</summary>
        public static object CreatePage(Type pageType, object dataContext)
        {
            object page = null;
            bool viaCtor = false;
            if (dataContext != null)
            {
                // Takes the first constructor whose first parameter accepts the data context and
                // whose other parameters are all optional. GetConstructors does not promise an
                // order, so with two such constructors the winner is not fixed.
                ConstructorInfo ctor = pageType.GetConstructors()
                    .FirstOrDefault(c => c.GetParameters().Length >= 1
                        && c.GetParameters()[0].ParameterType.IsInstanceOfType(dataContext)
                        && c.GetParameters().Skip(1).All(p => p.IsOptional));
                if (ctor != null)
                {
                    var args = new object[ctor.GetParameters().Length];
                    args[0] = dataContext;
                    // Type.Missing together with OptionalParamBinding fills each optional
                    // parameter with its declared default.
                    for (int i = 1; i < args.Length; i++) args[i] = Type.Missing;
                    page = ctor.Invoke(BindingFlags.OptionalParamBinding, null, args, null);
                    viaCtor = true;
                }
            }
            // With no data context or no fitting constructor, the parameterless constructor is
            // used. A page without one throws, which NavigateTo logs.
            page ??= Activator.CreateInstance(pageType);
            if (page is FrameworkElement fe)
            {
                // A data context the constructor did not take becomes the DataContext, for example
                // the "reminder" string when no constructor takes a string. Otherwise the cached
                // view-model is set, but only when the page has set none itself.
                if (dataContext != null && !viaCtor) fe.DataContext = dataContext;
                else if (fe.DataContext == null && GetOrCreatePageVM(pageType) is { } vm) fe.DataContext = vm;
            }
            return page;
        }

        /// <summary>Set while a window-map entry runs for a new tab: its first page opens a tab of its own.</summary>
        private static bool _pageInNewTab;

        /// <summary>Shows a page in the shell's active tab (or a new one, see _pageInNewTab) and brings the shell forward.</summary>
        public static void ShowPage(object page, MenuDatas menu)
        {
            // With no shell view-model, nothing is shown and the new-tab flag is left as it is.
            if (MainStatic.mainVM == null) return;
            // The flag is cleared on the first page, so only that page goes to a new tab; later
            // pages in the same action go to the active tab.
            if (_pageInNewTab) { _pageInNewTab = false; MainStatic.mainVM.ShowInNewTab(page, menu); }
            else MainStatic.mainVM.ShowPage(page, menu);
            // The shell is brought forward only when it is visible and not already active.
            if (_main != null && !_main.IsActive && _main.IsVisible) _main.Activate();
        }

        /// <summary>The home page (dashboard) in the active tab.</summary>
        public static void ShowHome()
            => ShowPage(new P.Dashboard(), new MenuDatas { Submenu = "Home", MainMenu = "Home", Uri = MenuUri.NotFound });

        /// <summary>Shows a window owned by the shell (modeless).</summary>
        public static void ShowWindow(Win window)
        {
            if (window == null) return;
            // The owner is set only while the shell is visible, and never to the shell itself,
            // because a window cannot own itself. Owned windows stay above the shell and minimise
            // with it.
            if (_main != null && _main.IsVisible && !ReferenceEquals(window, _main)) window.Owner = _main;
            window.Show();
        }

        /// <summary>Shows a window owned by the shell and waits for it.</summary>
        public static bool? ShowDialog(Win window)
        {
            if (window == null) return null;
            if (_main != null && _main.IsVisible && !ReferenceEquals(window, _main)) window.Owner = _main;
            // Blocks until the window closes and returns its DialogResult. A null window returns
            // null.
            return window.ShowDialog();
        }

        /// <summary>A user control shown in the program's dialog window.</summary>
        public static void ShowInDialog(UserControl content)
            => ShowDialog(new global::PelbeVan.Dialogs.PelbeVanDialogHost(content));

        /// <summary>The page shown in the shell's active tab (null when it is no FrameworkElement).</summary>
        public static FrameworkElement GetVisibleNavigationPage(MainVM vm)
            => vm?.CurrentPage as FrameworkElement;

        /// <summary>The menu entry's title from its enum name ("CustomerCreditReport" -> "Customer Credit Report").</summary>
        public static string Title(string name)
            => System.Text.RegularExpressions.Regex.Replace(name ?? "", "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

        #endregion

        #region ========== MENU ==========

        /// <summary>
        /// The main menu an entry stands under, from the number ranges of MenuUri (1000s sales,
        /// 2000s finance, 3000s CRM, 4000-4199 and 4400-4999 stock, 4200-4399 purchase, 6000s online,
        /// 7000s counter, 8000s HRM, 9000s settings, 10000s more / services / transport).
        /// </summary>
        public static string MainMenuOf(MenuUri uri)
        {
            int n = (int)uri;
            // These entries have numbers in another main menu's range, so they are matched by name
            // before the ranges are checked.
            switch (uri)
            {
                case MenuUri.SalesDiscountReport:
                case MenuUri.DiscountSalesReport:
                case MenuUri.CreditNoteWithRef:
                    return "Sales";
                case MenuUri.AddServices:
                case MenuUri.ManageServices:
                    return "Service";
                case MenuUri.StaffPresents:
                case MenuUri.Department:
                    return "HRM";
                case MenuUri.ItemBulkEdit:
                case MenuUri.DeadStockReport:
                case MenuUri.ItemsHistory:
                    return "Stock";
                case MenuUri.LoyaltyCardGenerator:
                    return "CRM";
                case MenuUri.BusinessStatus:
                    return "Finance";
                case MenuUri.NotFound:
                    return "";
            }
            // Examples: 1500 is Sales, 4250 is Supplier, 4450 is Stock, 7100 is Sales.
            if (n >= 1000 && n < 2000) return "Sales";
            if (n >= 2000 && n < 3000) return "Finance";
            if (n >= 3000 && n < 4000) return "CRM";
            // Must come before the 4000-4999 check, or purchase entries would land under Stock.
            if (n >= 4200 && n < 4400) return "Supplier";
            if (n >= 4000 && n < 5000) return "Stock";
            // Counter, day and shift entries (7000s) sit under Sales.
            if (n >= 7000 && n < 8000) return "Sales";
            if (n >= 8000 && n < 9000) return "HRM";
            if (n >= 9000 && n < 10000) return "Settings";
            // Service covers 10300-10789 and Transport covers 10810-10899. Numbers in the gap
            // between them, below 1000, in the 5000s and 6000s, and everything else fall to More.
            if (n >= 10300 && n < 10790) return "Service";
            if (n >= 10810 && n < 10900) return "Transport";
            return "More";
        }

        /// <summary>
        /// A name that contains any of these words, in any case, is marked as a report.
        /// "TrialBalance" counts through "Balance", and "InvoiceTrash" through "Trash".
        /// </summary>
        private static readonly string[] ReportWords = { "Report", "Statement", "Balance", "Ageing", "History", "Summary", "Trash" };

        /// <summary>
        /// The menu catalogue: one entry per MenuUri (id = its number), titled from its name and
        /// placed under its main menu; the side-bar main menus.
        /// </summary>
        public static void BuildMenuCatalogue()
        {
            var cards = new List<MenuDatas>();
            // Enum values that share a number appear once per name in GetValues. Distinct keeps
            // one card per number, and ToString then gives one of the shared names, which one is
            // not defined.
            foreach (MenuUri uri in Enum.GetValues(typeof(MenuUri)).Cast<MenuUri>().Distinct())
            {
                // NotFound is left out of the catalogue; MenuOf still makes a bare entry for it.
                if (uri == MenuUri.NotFound) continue;
                string name = uri.ToString();
                cards.Add(new MenuDatas
                {
                    id = (int)uri,
                    odr = (int)uri,
                    Uri = uri,
                    Submenu = Title(name),
                    MainMenu = MainMenuOf(uri),
                    Head = MainMenuOf(uri),
                    IsReport = ReportWords.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase)),
                    Variable = WindowMap.ContainsKey(uri) ? "Window" : "Menu",
                });
            }
            // Replaces the whole catalogue. Menus built earlier keep the old list.
            MenuList.AllMenuCards = cards;
            int odr = 0;
            // The side bar follows this array's order, with odr numbered 0 to 10. Home is not in
            // it.
            MenuList.MainMenus = new[] { "Sales", "Stock", "Supplier", "CRM", "Finance", "HRM", "Service", "Transport", "Reports", "More", "Settings" }
                .Select(g => new SideMenuData { Title = g, GoTo = g, odr = odr++ })
                .ToList();
        }

        /// <summary>
        /// The menu of the logged-in user: the catalogue without the entries the user's power does
        /// not allow (an admin sees everything).
        /// </summary>
        public static async Task LoadMenuAsync()
        {
            // The catalogue is built once, on the first load.
            if (MenuList.AllMenuCards.Count == 0)
                BuildMenuCatalogue();
            var menu = PelbevanPref._runtime.Menu;
            List<int> permitted = await PelbeVanMainHelper2.LoadAvailableStaffMenus();
            // An empty permitted list means no limit. Otherwise every catalogue id not in the list
            // is blocked; for example, permitting only 1001 blocks every other id.
            menu.menuAccessLimitedTo = permitted.Count == 0
                ? new List<int>()
                : MenuList.AllMenuCards.Select(m => m.id).Where(id => !permitted.Contains(id)).ToList();
            // The limits take effect only when ReloadData runs.
            menu.ReloadData();
        }

        /// <summary>Selects a main menu in the side bar and, with <paramref name="show"/>, opens its page.</summary>
        public static void MenuLoad(MenuDatas p, string mainMenu, bool show)
        {
            var menu = PelbevanPref._runtime.Menu;
            // Matched in any case. An unknown main menu leaves the current selection as it is.
            var side = menu.sideMenuDatas.FirstOrDefault(s => string.Equals(s.GoTo, mainMenu, StringComparison.OrdinalIgnoreCase));
            if (side != null) menu.SelectedMenu = side;
            if (!show) return;
            // A null or unknown main menu selects nothing and shows no page.
            if (MainMenuPages.TryGetValue(mainMenu ?? "", out var pageType))
                ShowPage(CreatePage(pageType, null), new MenuDatas { Submenu = p?.Submenu ?? mainMenu, MainMenu = mainMenu, kind = p?.kind ?? "", color = p?.color ?? "" });
        }

        /// <summary>Counts a use of the entry for the most-used list.</summary>
        public static void memulistAiAdd(MenuDatas p) => PelbeVanMainHelper2.memulistAiAdd(p);

        /// <summary>
        /// A menu button's route: "Menu" (the default) opens the entry's page or window; a sales
        /// window type name opens the sales window in that mode.
        /// </summary>
        public static void tabhide(MenuDatas p, string variable, string fun, string pram)
        {
            if (p == null) return;
            // A variable naming a SalesWindowType, in any case, opens the sales window. The
            // catalogue's "Window" and "Menu" values reach NavigateTo only while neither is a
            // SalesWindowType name.
            if (!string.IsNullOrEmpty(variable) && Enum.TryParse(variable, true, out SalesWindowType type))
            {
                _ = OpenMainWindow(type);
                return;
            }
            // A non-empty pram string is handed to the page as its data context.
            NavigateTo(p, string.IsNullOrEmpty(pram) ? null : pram);
        }

        #endregion

        #region ========== SALES WINDOW ==========

        /// <summary>Opens the sales window in the given mode.</summary>
        public static Task OpenMainWindow(SalesWindowType windowType)
        {
            // Opens a new window every time, so several sales windows can be open at once.
            // _mainWindow is set before returning, and callers that await this read it straight
            // after.
            var w = new MainWindow(windowType);
            _mainWindow = w;
            w.Show();
            w.Activate();
            return Task.CompletedTask;
        }

        /// <summary>Shows the sales window when one is open, else opens a new invoice.</summary>
        public static void ShowSalesWindow()
        {
            // With no application or no open sales window, a new invoice opens.
            var open = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            if (open == null) { _ = OpenMainWindow(SalesWindowType.Trading); return; }
            _mainWindow = open;
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
        }

        /// <summary>Opens a saved invoice for editing in the sales window.</summary>
        public static async Task<bool> OpenInvoiceToEdit(InvoiceMainDatas invoice)
        {
            // Without an invoice number, nothing opens and false is returned.
            if (invoice == null || string.IsNullOrEmpty(invoice.InvoiceNo)) return false;
            try
            {
                var mode = invoice.BillMode;
                // Return bills open in sales-return mode; every other mode opens as a trading
                // invoice.
                await OpenMainWindow(mode == BillMode.Return ? SalesWindowType.SalesReturn : SalesWindowType.Trading);
                // _mainWindow is the window just opened, since OpenMainWindow sets it before
                // returning.
                _mainWindow._InvoiceDtx.InvoiceNo = invoice.InvoiceNo;
                _mainWindow._InvoiceDtx.BillMode = mode;
                await _mainWindow._InvoiceDtx.LoadInvoiceData(invoice.InvoiceNo);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().Debug(ex.Message, "OpenInvoiceToEdit");
                return false;
            }
        }

        /// <summary>The bills of the sales windows that are open now.</summary>
        public static IReadOnlyList<InvoiceMainDatas> OpenBills()
            => Application.Current?.Windows.OfType<MainWindow>().Select(w => w._InvoiceDtx).Where(i => i != null).ToList()
               ?? new List<InvoiceMainDatas>();

        /// <summary>Caller-ID "take order": a new invoice for the customer. Null, or why it failed.</summary>
        public static async Task<string> TakeOrderForCustomer(string customerId)
        {
            // Returns the reason text on failure and null on success.
            if (string.IsNullOrWhiteSpace(customerId)) return "No customer";
            await OpenMainWindow(SalesWindowType.Trading);
            // The same path the customer add window takes: the id goes through lastcus.
            SettingsModel._PelbevanSet.lastcus = customerId;
            await _mainWindow._InvoiceDtx.AfterNewCust();
            return null;
        }

        #endregion

        #region ========== OPEN ... (front end) ==========

        /// <summary>
        /// Anything but a string gives an empty store name.
        /// </summary>
        public static void OpenWooOrdersTab(object store = null)
            => ShowPage(new VMs.ECOMMERS.WooOrdersVM(store as string ?? ""), MenuOf(MenuUri.OnlineOrders));

        /// <summary>The Valtero store's orders (the online orders list of that store).</summary>
        public static void valteroCheckOrders()
            => ShowPage(new VMs.ECOMMERS.WooOrdersVM("valtero"), MenuOf(MenuUri.OnlineOrders));

        /// <summary>
        /// Only "loadSupplierCredit" opens the supplier report; the mode is also passed on as the
        /// page's data context.
        /// </summary>
        public static void OpenCreditReport(string mode)
            => NavigateTo(MenuOf(mode == "loadSupplierCredit" ? MenuUri.SupplierCreditReport : MenuUri.CustomerCreditReport), mode);

        public static void OpenCustomerReport() => NavigateTo(MenuOf(MenuUri.CustomerReport));

        public static void SalesOrderReportFun() => NavigateTo(MenuOf(MenuUri.SalesOrderReport));

        public static void newinvetory() => NavigateTo(MenuOf(MenuUri.NewInventory));

        public static void GovRulesRegulations() => ShowWindow(new global::PelbeVan.Utilities.OrganizationRules());

        /// <summary>Edits a complaint in the complaint register.</summary>
        public static void ComplaintsFunX(vmCustomerComplaints complaint)
            => ShowInDialog(new VMs.CRM.ComplaintsRegister(complaint));

        public static void addsuppiler(string SupplierId)
            => ShowDialog(string.IsNullOrEmpty(SupplierId) ? new global::PelbeVan.Inventoryx.vmNewSupplier() : new global::PelbeVan.Inventoryx.vmNewSupplier(SupplierId));

        public static void addsuppiler() => addsuppiler("");

        public static void addLeadsFn(LeadsModel leads = null, Action onClosed = null)
        {
            // ShowDialog blocks, so onClosed runs only after the leads window has closed.
            ShowDialog(leads == null ? new global::PelbeVan.CRM.LeadsWindow() : new global::PelbeVan.CRM.LeadsWindow(leads));
            onClosed?.Invoke();
        }

        public static void OpenLeadsProfile(LeadsModel leads, MenuDatas _menu = null)
            => ShowPage(new P.Crm.vmLeadsProfile2(leads), _menu ?? MenuOf(MenuUri.LeadsProfile));

        /// <summary>A statement of the account of the given type, loaded for the period.</summary>
        private static void LoadStatement(MenuUri uri, AccountTypes type, string id, DateTime? from, DateTime? to)
        {
            // The account type is set before the page is built, so the page starts on the right
            // kind of account.
            var vm = new AccStatementVM { accountType = type };
            if (from.HasValue) vm.DateFrom = from.Value;
            if (to.HasValue) vm.DateTo = to.Value;
            if (!string.IsNullOrEmpty(id)) vm.SelectedAccount = new AllAccounts { id = id };
            ShowPage(CreatePage(typeof(P.Finance.vmAccStatement), vm), MenuOf(uri));
            // The statement loads only when an account id is given; otherwise the page opens empty
            // for the user to pick one. Dates replace the page's defaults only when given.
            if (!string.IsNullOrEmpty(id)) _ = vm.LoadStatement();
        }

        public static void LedgerLoadCus(string custid = "", DateTime? DateFrom = null, DateTime? DateTo = null)
            => LoadStatement(MenuUri.CustomerStatement, AccountTypes.Customer, custid, DateFrom, DateTo);

        public static void LedgerLoadSup(string id = "", DateTime? DateFrom = null, DateTime? DateTo = null)
            => LoadStatement(MenuUri.SupplierStatement, AccountTypes.Supplier, id, DateFrom, DateTo);

        public static void loadonecustemer(string id, DateTime? DateFrom = null, DateTime? DateTo = null)
            => LedgerLoadCus(id, DateFrom, DateTo);

        public static void viewAccStatement(string ID, DateTime DateFrom, DateTime DateTo)
            => LoadStatement(MenuUri.AccountStatement, AccountTypes.Account, ID, DateFrom, DateTo);

        public static void staff_edit(string staffid = "")
            => ShowDialog(new global::PelbeVan.HRM.StaffProfile(staffid));

        public static void staff_Registration() => NavigateTo(MenuOf(MenuUri.EmployeeRegistration));

        public static void ExpenceEntryFun() => ShowWindow(new global::PelbeVan.Accounts.ExpenceEntry2(new ExpenceMainModel()));

        public static void CreditNoteEntryFun() => ShowWindow(new global::PelbeVan.Finance.CreditNoteEntry());

        public static void SchemaCreditNoteEntryFun() => ShowWindow(new global::PelbeVan.Finance.SchemaCreditNoteEntry());

        /// <summary>The item master for a new item of the type <paramref name="mode"/> names, in any case ("service", "package" ...; else goods).</summary>
        public static void NewItemShown(string mode = "")
            => NavigateTo(MenuOf(MenuUri.CreateNewItem), Enum.TryParse(mode, true, out ItemsType type) ? new ItemsMasterVM(null) { SelectedItemType = type } : null);

        private static void OpenCalculator()
        {
            // If the calculator fails to start, the error is logged and nothing else happens.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("calc.exe") { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox2.GetService().Debug(ex.Message, "Calculator"); }
        }

        #endregion

        #region ========== IPelbeVanMainHelper ==========

        /// <summary>
        /// With no shell, nothing happens.
        /// </summary>
        void IPelbeVanMainHelper.OpenPelbeVan() { _main?.Show(); _main?.Activate(); }
        void IPelbeVanMainHelper.OpenTroubleshootPelbeVan() => ShowWindow(new global::PelbeVan.Utilities.TroubleshootPelbeVan());
        void IPelbeVanMainHelper.OpenUserProfile() => ShowPage(new VMs.HRM.Profile(), new MenuDatas { Submenu = "Profile" });

        /// <summary>
        /// reminderOnly reaches the report as the string "reminder" used as its data context.
        /// </summary>
        void IPelbeVanMainHelper.ComplaintsReportFun(bool reminderOnly) => NavigateTo(MenuOf(MenuUri.ComplaintsReport), reminderOnly ? "reminder" : null);
        void IPelbeVanMainHelper.EmployeeListFun(bool filterExp) => NavigateTo(MenuOf(MenuUri.EmployeeList));
        void IPelbeVanMainHelper.OpenJobcardReport(bool todayTasksOnly) => NavigateTo(MenuOf(MenuUri.JobCardReport));
        void IPelbeVanMainHelper.OpenAgeingReport(string mode, bool overdueOnly) => NavigateTo(MenuOf(MenuUri.AgeingReport));
        void IPelbeVanMainHelper.OpenExpiryTab(bool OutOfStock) => NavigateTo(MenuOf(MenuUri.ExpiryReport));
        void IPelbeVanMainHelper.OpenReorderReport(bool loadReorderOnly) => NavigateTo(MenuOf(MenuUri.ReorderReport));
        void IPelbeVanMainHelper.OpenStockTab(bool ReloadOutofStock) => NavigateTo(MenuOf(MenuUri.StockReport));
        void IPelbeVanMainHelper.OpenLeadsReport(LeadsReportVM reportModel) => NavigateTo(MenuOf(MenuUri.LeadsReport), reportModel);

        void IPelbeVanMainHelper.OpenPrintTemplateDesign() => ShowWindow(new global::PelbeVan.Utilities.PrintDesign());
        void IPelbeVanMainHelper.OpenPrnDesign() => ShowWindow(new global::PelbeVan.Utilities.PrnDesign());

        Task<string> IPelbeVanMainHelper.BrowseFile(string title, string filter)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = title ?? "", Filter = string.IsNullOrEmpty(filter) ? "All files (*.*)|*.*" : filter };
            return Task.FromResult(dlg.ShowDialog() == true ? dlg.FileName : "");
        }

        void IPelbeVanMainHelper.LoadInvoiceSelect(CreditInvModel CreditInvoice)
            => ShowWindow(new global::PelbeVan.Accounts.JournalEntries("", "Journal") { creditInvModel = CreditInvoice });

        /// <summary>The stock transfer window, on the saved transfer <paramref name="id"/> when one is given.</summary>
        void IPelbeVanMainHelper.OpenStockTransfer(string id)
        {
            var vm = new StockTransferVM();
            // Loading is started but not awaited, so the window can show before the saved transfer
            // is in.
            if (!string.IsNullOrEmpty(id)) _ = vm.Initialize(id);
            NavigateTo(MenuOf(MenuUri.StockTransfer), vm);
        }
        void IPelbeVanMainHelper.OpenProduction() => NavigateTo(MenuOf(MenuUri.Production));

        void IPelbeVanMainHelper.AddNewComplaint(vmCustomerComplaintsMain complaint) => ShowInDialog(new global::PelbeVan.ViewModel.CRM.AddNewComplaints(complaint));

        void IPelbeVanMainHelper.StaffRedeemShow(StaffDb staffDb) => MessageBox2.GetService().Debug("No staff redeem window in this build", "StaffRedeemShow");
        void IPelbeVanMainHelper.ShowSyncESSLUsers() => MessageBox2.GetService().Debug("No ESSL user sync window in this build", "ShowSyncESSLUsers");
        void IPelbeVanMainHelper.ShowManagePayRoll(OrgRules tempRules) => ShowDialog(new global::PelbeVan.HRM.PayRoll());

        void IPelbeVanMainHelper.OpenLeadsProfile(LeadsModel leads, MenuDatas _menu) => OpenLeadsProfile(leads, _menu);
        void IPelbeVanMainHelper.addLeadsFn(LeadsModel leads, Action onClosed) => addLeadsFn(leads, onClosed);
        void IPelbeVanMainHelper.addCusAgent(ReferenceModel reference, Action onClosed) => NavigateTo(MenuOf(MenuUri.ReferrerList), reference);

        void IPelbeVanMainHelper.GroupnameAdd(string custid) => ShowDialog(new global::PelbeVan.UI.CRM.GroupnameAdd(custid ?? ""));
        void IPelbeVanMainHelper.GroupnameAdd(GroupPriceType type) => ShowDialog(new global::PelbeVan.UI.CRM.GroupnameAdd(type));
        void IPelbeVanMainHelper.LedgerLoadCus(string custid, DateTime? DateFrom, DateTime? DateTo) => LedgerLoadCus(custid, DateFrom, DateTo);
        void IPelbeVanMainHelper.LedgerLoadSup(string id, DateTime? DateFrom, DateTime? DateTo) => LedgerLoadSup(id, DateFrom, DateTo);

        void IPelbeVanMainHelper.staff_edit(string staffid) => staff_edit(staffid);
        void IPelbeVanMainHelper.staff_Registration() => staff_Registration();

        void IPelbeVanMainHelper.workflowStatusAdd(Action onClosed)
        {
            ShowDialog(new global::PelbeVan.HRM.workflowStatusAdd());
            onClosed?.Invoke();
        }

        void IPelbeVanMainHelper.damagestatusadd() => NavigateTo(MenuOf(MenuUri.DamageManagement));
        void IPelbeVanMainHelper.OpenPriceChange(InvoiceData obj, InvoiceMainDatas Currentinvoice)
            => ShowDialog(new global::PelbeVan.MultiItem(obj, false));

        void IPelbeVanMainHelper.CusRedeem(string cusid, Func<Task> refreshCustomerBalancesAsync)
            => ShowDialog(new global::PelbeVan.CRM.CusRedeem(cusid, refreshCustomerBalancesAsync));

        void IPelbeVanMainHelper.StockTransferLocation(LocationModel location, LocationWindowType windowType)
            => ShowDialog(new global::PelbeVan.Inventoryx.StockTransferLocation(location, windowType));
        void IPelbeVanMainHelper.SaleHistory(InvoiceMainDatas Currentinvoice) => ShowPage(new VMs.SALES.vmInvoiceReport { VM = { Customer = Currentinvoice.Customerx.cosname } }, MenuOf(MenuUri.InvoiceReport));
        void IPelbeVanMainHelper.ItemSaleHistory(InvoiceData invoice, string cusName) => NavigateTo(MenuOf(MenuUri.SalesByItem), new SalesByItemVM { ItemUID = invoice.uid });

        void IPelbeVanMainHelper.ManageDispatchDetails() => ShowDialog(new global::PelbeVan.Utilities.ManageDispatchDetails());
        void IPelbeVanMainHelper.ManageDispatchDetails(OrgRules org, bool SaveToDB) => ShowDialog(new global::PelbeVan.Utilities.ManageDispatchDetails(org, SaveToDB));

        void IPelbeVanMainHelper.SaleSettings(InvoiceMainDatas Currentinvoice) => ShowDialog(new global::PelbeVan.UI.SaleSettings(PelbevanPref._runtime.salesSettings));
        void IPelbeVanMainHelper.NewItemShown(string mode) => NewItemShown(mode);
        void IPelbeVanMainHelper.SalesItemHistory(InvoiceMainDatas Currentinvoice) => NavigateTo(MenuOf(MenuUri.SalesByItem), Currentinvoice);

        void IPelbeVanMainHelper.ManageFloor() => ShowInDialog(new global::PelbeVan.Restaurant.ManageFloor());

        void IPelbeVanMainHelper.AddQuantityIn() => ShowDialog(new global::PelbeVan.Items.AddQuantityIn());
        void IPelbeVanMainHelper.addsuppiler(string SupplierId) => addsuppiler(SupplierId);
        void IPelbeVanMainHelper.addsuppiler() => addsuppiler("");
        void IPelbeVanMainHelper.StockAdjustment(StockAdjustmentVM _vm) => ShowWindow(new global::PelbeVan.Inventoryx.StockAdjustment2(_vm));

        void IPelbeVanMainHelper.ExpenceEntryFun() => ExpenceEntryFun();
        void IPelbeVanMainHelper.CreditNoteEntryFun() => CreditNoteEntryFun();
        void IPelbeVanMainHelper.SchemaCreditNoteEntryFun() => SchemaCreditNoteEntryFun();

        void IPelbeVanMainHelper.OpenSetCurrency() => ShowDialog(new global::PelbeVan.Utilities.SetCurrency());
        void IPelbeVanMainHelper.PrchsRetrnFn(PurchaseReturnVM Currentinvoice) => ShowWindow(new global::PelbeVan.Inventoryx.PurchaseReturn2(Currentinvoice));
        void IPelbeVanMainHelper.OpenPaymentCard(InventoryVM _vm) => global::PelbeVan.Inventoryx.Inventory2.Open(_vm);
        void IPelbeVanMainHelper.UnpaidListx() => NavigateTo(MenuOf(MenuUri.InvoiceCreditReport));
        void IPelbeVanMainHelper.OpenVariantTypeWindow() => ShowInDialog(new global::PelbeVan.Inventoryx.UCItemVariantTypes());
        void IPelbeVanMainHelper.OpenAdditionalExpence(AddExpProductionVM AdditionalExpVM) => ShowInDialog(new global::PelbeVan.Items.AddExpProduction(AdditionalExpVM));
        void IPelbeVanMainHelper.OpenSalesReportTab() => NavigateTo(MenuOf(MenuUri.InvoiceReport));

        void IPelbeVanMainHelper.ChangeStaffLogin() => NavigateTo(MenuOf(MenuUri.LoginManagement));

        /// <summary>The licence check blocked this install: the program closes.</summary>
        void IPelbeVanMainHelper.CloseBlockedPelbeVan()
        {
            // The flag is set before Shutdown, so code that runs while shutting down sees the
            // install as blocked.
            PelbevanPref._runtime.blockPelbevan = true;
            Application.Current?.Shutdown();
        }

        Task IPelbeVanMainHelper.MenuLoad() => LoadMenuAsync();

        /// <summary>Reads the database's version and the app build it was last opened with.</summary>
        async Task IPelbeVanMainHelper.VersionReadAsync()
        {
            PelbevanPref._runtime.dbVersion = await PelbeVanDb.MySQLStringAsync("select `version` from `update`");
            PelbevanPref._runtime.AppBuildFromDb = await PelbeVanUpdates.FindAppBuildNo();
        }

        /// <summary>
        /// The licence request (settings/pelbevan.request): this build's version and this PC's ids,
        /// which the licence client sends; the answer comes back in the licence response file.
        /// </summary>
        async Task IPelbeVanMainHelper.VersionWrite()
        {
            var helper = PelbeVanHelper2.GetService();
            // The property names become the JSON keys of the request file, so renaming one changes
            // the file the licence client reads.
            var request = new
            {
                Version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "",
                pelbevan_system_id = helper.SystemID(1, OperatingSystemPlatform.Windows),
                pelbevan_system_idv2 = helper.SystemID(2, OperatingSystemPlatform.Windows),
                pelbevan_system_idv3 = helper.SystemID(3, OperatingSystemPlatform.Windows),
            };
            // Overwrites the request file on every call.
            await System.IO.File.WriteAllTextAsync(
                System.IO.Path.Combine(PelbeVanSettingsHelper2.GetService().SettingsBaseFolder(), "pelbevan.request"),
                Newtonsoft.Json.JsonConvert.SerializeObject(request));
        }

        void IPelbeVanMainHelper.OpenProductionSettings(ZendeRix.Models.PProduction.ProductionVM VM) => NavigateTo(MenuOf(MenuUri.Production), VM);

        void IPelbeVanMainHelper.Navigate(MenuDatas menuData) => NavigateTo(menuData);
        void IPelbeVanMainHelper.Navigate(MenuUri _menuUrl) => NavigateTo(MenuOf(_menuUrl));
        void IPelbeVanMainHelper.Navigate(MenuUri _menuUrl, object dataContext) => NavigateTo(MenuOf(_menuUrl), dataContext);
        void IPelbeVanMainHelper.Navigate(MenuDatas menuData, object dataContext) => NavigateTo(menuData, dataContext);
        void IPelbeVanMainHelper.Navigate(MenuDatas menuData, Type pageType, object dataContext)
        {
            // With no page type, the entry goes through the normal menu navigation.
            if (pageType == null) { NavigateTo(menuData, dataContext); return; }
            ShowPage(CreatePage(pageType, dataContext), menuData);
        }
        void IPelbeVanMainHelper.OpenProduction(ProductionVM productionVM) => NavigateTo(MenuOf(MenuUri.Production), productionVM);
        void IPelbeVanMainHelper.OpenPostProduction(ProductionGroupedMd group) => NavigateTo(MenuOf(MenuUri.PostProduction), group);
        /// <summary>
        /// A null page type shows the NotFound page.
        /// </summary>
        void IPelbeVanMainHelper.Navigate(string pageHeader, Type pageType, object dataContext)
            => ShowPage(CreatePage(pageType ?? typeof(P.NotFound), dataContext), new MenuDatas { Submenu = pageHeader ?? "" });
        void IPelbeVanMainHelper.OpenGstFileGenerator(DateTime From, DateTime To) => ShowDialog(new global::PelbeVan.Finance.GstFileGenerator(From, To));
        void IPelbeVanMainHelper.PosItemHistory(WUnclosedVM VM) => NavigateTo(MenuOf(MenuUri.UnclosedBills), VM);

        void IPelbeVanMainHelper.openAccSubGroup(AccSubGroupVM subgroup) => ShowDialog(new global::PelbeVan.Finance.AccSubGroup(subgroup));
        void IPelbeVanMainHelper.loadonecustemer(string id, DateTime? DateFrom, DateTime? DateTo) => loadonecustemer(id, DateFrom, DateTo);
        void IPelbeVanMainHelper.viewAccStatement(string ID, DateTime DateFrom, DateTime DateTo) => viewAccStatement(ID, DateFrom, DateTo);
        void IPelbeVanMainHelper.OpenCostCenter(Costcentre _cost) => ShowDialog(new global::PelbeVan.Finance.CostCentres(_cost));

        void IPelbeVanMainHelper.OpenCreateRegisterCard() => ShowDialog(new global::PelbeVan.CRM.CreateRegisterCard());
        void IPelbeVanMainHelper.OpenCreateCountryCode() => ShowDialog(new global::PelbeVan.CRM.LeadsCountryAdd("Country"));
        void IPelbeVanMainHelper.OpenNewRFID(CusMoreLis cusMore) => ShowDialog(new global::PelbeVan.Sales.Booking.rfidReq());

        void IPelbeVanMainHelper.OpenAttendaceTab(MenuDatas _menu, StaffAttList staffAttList) => NavigateTo(_menu ?? MenuOf(MenuUri.EmployeeAttendance), staffAttList);

        void IPelbeVanMainHelper.OpenQrGenarate(ZatcaStatusSingleModel zatcaSingle)
            => ShowInDialog(new global::PelbeVan.UI.UC_QrGenerate { DataContext = zatcaSingle });

        void IPelbeVanMainHelper.OpenPrintTemplatePreview(MarketPlaceVM VM, MarketPlaceVM.PrintTemplateMd obj)
            => ShowDialog(new global::PelbeVan.Utilities.PrintDesignPreview { DataContext = obj });

        void IPelbeVanMainHelper.OpenInNewTab(MenuDatas menuDatas) => NavigateTo(menuDatas, null, true);
        void IPelbeVanMainHelper.AddNewTab() => MainStatic.mainVM?.ShowInNewTab(new P.Dashboard(), new MenuDatas { Submenu = "Home", MainMenu = "Home" });
        void IPelbeVanMainHelper.CloseMenuTab(TabbedMenuClass tabbedMenuClass) => MainStatic.mainVM?.CloseTab(tabbedMenuClass);
        void IPelbeVanMainHelper.CloseOtherTabs(TabbedMenuClass keepTab)
        {
            var vm = MainStatic.mainVM;
            if (vm == null) return;
            // ToList takes a snapshot first, because removing tabs while enumerating Tabs would
            // throw.
            foreach (var t in vm.Tabs.Where(t => !ReferenceEquals(t, keepTab)).ToList())
                vm.Tabs.Remove(t);
            // The kept tab becomes the active one.
            vm.SwitchToTab(keepTab);
        }
        /// <summary>
        /// Any other tab is duplicated through NavigateTo on a new tab. A page that uses a cached
        /// view-model shares it with the original tab.
        /// </summary>
        void IPelbeVanMainHelper.DuplicateTab(TabbedMenuClass tab)
        {
            // Home and the side-bar main menus carry no Uri; they open their main menu's page.
            if (tab?.MenuData?.Uri == MenuUri.NotFound && MainMenuPages.TryGetValue(tab.MenuData.MainMenu ?? "", out var pageType))
                MainStatic.mainVM?.ShowInNewTab(CreatePage(pageType, null), tab.MenuData);
            else if (tab?.MenuData != null) NavigateTo(tab.MenuData, null, true);
        }
        void IPelbeVanMainHelper.SwitchToTab(TabbedMenuClass tab) => MainStatic.mainVM?.SwitchToTab(tab);
        void IPelbeVanMainHelper.SyncActiveTabFromBreadcrumbs()
        {
            var vm = MainStatic.mainVM;
            // The tab takes its header, menu entry and page from the last breadcrumb. With no
            // selected tab or no breadcrumb, nothing changes.
            var last = vm?.BreadcrumbItems.LastOrDefault();
            if (vm?.SelectedTab == null || last == null) return;
            vm.SelectedTab.Header = last.Title;
            vm.SelectedTab.MenuData = last.MenuData;
            vm.SelectedTab.Content = last.Page;
        }

        void IPelbeVanMainHelper.OpenPurchaseOrder() => NavigateTo(MenuOf(MenuUri.PurchaseOrder));
        void IPelbeVanMainHelper.OpenPurchaseRequistition() => NavigateTo(MenuOf(MenuUri.PurchaseRequisition));
        void IPelbeVanMainHelper.OpenNewSales() => NavigateTo(MenuOf(MenuUri.NewInvoice));
        void IPelbeVanMainHelper.OpenNewEstimate() => NavigateTo(MenuOf(MenuUri.NewEstimate));
        void IPelbeVanMainHelper.OpenNewSalesOrder() => NavigateTo(MenuOf(MenuUri.NewSaleOrder));
        void IPelbeVanMainHelper.OpenNewSalesReturn() => NavigateTo(MenuOf(MenuUri.CreditNote));
        void IPelbeVanMainHelper.OpenReceipt() => NavigateTo(MenuOf(MenuUri.Receipt));
        void IPelbeVanMainHelper.OpenPayment() => NavigateTo(MenuOf(MenuUri.Payment));
        void IPelbeVanMainHelper.OpenJournal() => NavigateTo(MenuOf(MenuUri.JournalEntry));

        void IPelbeVanMainHelper.OpenShortkeys() => MessageBox2.GetService().Debug("No shortcut keys window in this build", "OpenShortkeys");

        async Task IPelbeVanMainHelper.RefreshMenuAsync() => await LoadMenuAsync();

        #endregion
    }
}
