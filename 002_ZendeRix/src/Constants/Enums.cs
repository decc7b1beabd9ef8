/*
 * Declares the shared enumerations for accounts, bills, cheques, discounts, menu screens, reports,
 * payments, purchases, vouchers and e-invoicing, plus a build number constant. There are no
 * methods or shared state; each type is a plain set of named numbers. Some enums give every member
 * an explicit number, so a member keeps its value wherever its line sits. Others number members by
 * position from 0, so inserting a member in the middle shifts every later one. Several add markers
 * outside the normal run, such as None at -1 and Unknown at 999.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace ZendeRix.Constants;

/// <summary>
/// Customer, Supplier and Account have fixed numbers; Staff to Unknown count on from there (Staff
/// 3, VirtualAccount 4, Branches 5, Unknown 6), so a member inserted above Unknown renumbers it.
/// </summary>
public enum AccountTypes
{
    Customer = 0,
    Supplier = 1,
    Account = 2,
    Staff,
    VirtualAccount,
    Branches,
    Unknown,
    /// <summary>No type chosen: a filter with None takes every type.</summary>
    None = -1
}
/// <summary>
/// Every member has an explicit number, so moving a line keeps its value; the regular modes run 0
/// to 28 without gaps, with None at -1 and Unknown at 999 outside that run, and the next free
/// number in the run is 29.
/// </summary>
public enum BillMode
{
    Bill1 = 0,
    Bill2 = 1,
    Bill3 = 2,
    Bill4 = 3,
    TabBill = 4,
    PayLater = 5,
    Online = 6,
    InterBranch = 7,
    PosBill = 8,
    BookSale = 9,
    PosOrder = 10,
    TabOrder = 11,
    ValteroOrder = 12,
    SalesOrder=13,
    BookOrder = 14,
    RunningOrder = 15,
    Estimate = 16,
    BookEst = 17,
    Return = 18,
    JobCard=19,
    Booking=20,
    PackagePip=21,
    OrderList=22,
    Converted=23,
    Unpaid=24,
    DebitNote=25,
    Exchange=26,
    /// <summary>A cash bill (Woo order verify default), and a sales return opened for editing.</summary>
    Cash = 27,
    SalesReturnEdit = 28,
    /// <summary>No mode given: the bill keeps its own (PaySaveInvoice, a cleared PrevMode).</summary>
    None = -1,
    Unknown = 999,
}
/// <summary>
/// No member has the value 2, so (ChequeStatus)2 prints as "2" and Enum.IsDefined returns false for
/// it; default(ChequeStatus) is Issued.
/// </summary>
public enum ChequeStatus
{
    Issued = 0,
    Deposited = 1,
    Cleared = 3,
    Bounced = 4,
    Expired = 5,
    Cancelled = 6,
}
/// <summary>
/// Numbering starts at 1, so default(DiscountMode) is 0, a value with no name; an unset field reads
/// as that unnamed 0 rather than as any mode.
/// </summary>
public enum DiscountMode
{
    AmountOnTaxable = 1,
    PercentageOnTaxable = 2,
    AmountAfterTax = 3,
    PercentageAfterTax = 4,
}
public enum DrawerPosition
{
    Left,
    Right,
    Top,
    Bottom
}
public enum EcomWebLoads
{
    Zomato,
    Swiggy,
    Galnorio
}
/// <summary>
/// Members take 0 to 7 in declaration order, initialize first and Finish last, so reordering the
/// lines changes their numbers.
/// </summary>
public enum FinanceYearMode
{
    initialize,
    CheckingInvoice,
    CheckingInventory,
    AccountTransaction,
    Stock,
    ClosingBalance,
    CopyData,
    Finish,
}

public enum GroupPriceType
{
    CustomerGroup=0,
    PriceGroup=1,
}
public enum ItemType
{
    Main = 0,
    Child = 1,
    Variant = 2
}
/// <summary>
/// goods to Rental take 0 to 2, then SpareParts restarts the count at 5, so Packing is 6, package
/// 7, Subscription 8, production 9, OnDemandProduct 10 and OutsideService 11; 3 and 4 have no name,
/// and Unknown sits apart at 999.
/// </summary>
public enum ItemsType
{
    goods,
    service,
    Rental,//Got hired and returned
    SpareParts = 5,
    Packing,
    package,
    Subscription,
    production,
    OnDemandProduct,//not in item register
    OutsideService,
    Unknown = 999,
}
/// <summary>
/// Numbered 0 to 4 from Printer to Item in declaration order.
/// </summary>
public enum KotRoutingLevel
{
    Printer,
    Department,
    Category,
    SubCategory,
    Item
}
public enum LocationWindowType
{
    Location,//From location index to compare location index in business idx
    Branch,//From branch_idx/location_idx to branch_id/location_id
}
/// <summary>
/// Values are explicit and not in numeric order: PreProduction 4000 comes after DamageManagement
/// 4180, SalesDiscountReport 7110 sits among the 1000s, and AddServices 2275 sits near the end.
/// Search the whole list for a number before using it, since the compiler accepts two members with
/// the same value.
/// </summary>
public enum MenuUri
{
    NotFound = 404,
    NewEstimate = 1000,
    NewSaleOrder = 1010,
    NewInvoice = 1030,
    NewInterBranch = 1033,
    CreditNote = 1035,
    SalesPipeline = 1036,
    NewRestaurantPos = 1042,
    EstimateReport = 1047,
    SalesOrderReport = 1049,
    InvoiceReport = 1050,
    WarrantyGuaranteeReport = 1052,
    UpiReceiptsReport = 1053,
    DeliveryOrders = 1056,
    CreditNoteReport = 1055,
    SalesByItem = 1060,
    AgentReport = 1090,
    InvoiceTrash = 1100,
    CancelledItemsReport = 1150,
    KitechenDisplay = 1125,
    SalesMarginReport = 1130,
    SalesTaxReport = 1160,
    FastMovingItemsReport = 1180,
    InvoiceCreditReport = 1190,
    OrderItemsWiseReport = 1200,
    DailySalesStatement = 1215,
    CGPReport = 1220,
    SalesDiscountReport = 7110,//Moved from sales report, opened only from attendance screen
    SalesCommissionReport = 1225,
    FatooraReport = 1230,
    ChartofAccounts = 2010,
    Receipt = 2020,
    Payment = 2030,
    Expense = 2040,
    JournalEntry = 2050,
    Contra = 2080,
    Transaction = 2120,
    ReceiptReport = 2130,
    PaymentReport = 2131,
    ExpenseReport = 2133,
    Journalreport = 2140,
    ContraReport = 2148,
    AccountStatement = 2150,
    TrialBalance = 2160,
    BalanceSheet = 2170,
    IncomeAndExpenditure = 2175,
    ProfitAndLoss = 2180,
    CashFlowReport = 2185,
    GroupStatement = 2190,
    AgeingReport = 2210,
    AccountBalanceReport = 2212,
    ChequeReport = 2215,
    AccountsSettings = 2220,
    DayReport = 2400,
    PaymentAndReceiptReport = 2410,
    UPICardTransactions = 2420,
    BankReconciliation = 2500,
    CostCenterStatement = 2510,
    CostCenters = 2520,
    FinanceYearClose = 2530,
    ChequeManagement = 2540,
    FinancierStatement = 2550,
    MISReport = 2560,
    SalaryPayment=2565,
    CreditNoteFinance=2566,
    CreditNoteReportFinance =2567,
    SchemaCreditNote = 2568,
    SchemaCreditNoteReport =2569,
    GstReturns = 2570,
    FixedAssets = 2575,
    MultiCurrency = 2580,
    EditLog = 2590,
    BusinessStatus = 5690,
    CustomerStatement = 3001,
    CustomersList = 3010,
    CustomerCreditReport = 3020,
    CustomerMerge = 3030,
    CustomerGroups = 3040,
    ValuableCustomer = 3050,
    RegularCustomer = 3060,
    CustomerWiseSellingProducts = 3070,
    NewLead = 3110,
    LeadsPipeline = 3120,
    LeadsReport = 3130,
    LeadsProfile = 3140,
    CustomerReport = 3150,
    ComplaintsRegistration = 3200,
    ComplaintsReport = 3250,
    CustomerPerformanceReport = 3253,
    CustomerLoyaltyReport = 3260,
    LoyaltyProgramPoints = 3300,
    CustomerBalanceReport = 3310,
    RouteList = 3320,
    RouteSchedule = 3330,
    ReferrerList = 3350,
    TicketDesk = 3360,
    LeadsTodayActivities = 3370,
    LeadSourceRoiReport = 3380,
    FindDuplicateLeads=3390,
    MessageTemplates=3400,
    DealsList=3410,
    CardManager = 3430,
    CreateNewItem = 4005,
    ItemsList = 4010,
    ChildList = 4020,
    ItemSearch = 4015,
    ProductsCatalog = 4101,
    ItemsMerge = 4110,
    ItemMergeReport = 4111,
    StockTransfer = 4120,
    RackMove = 4125,
    StockAdjustment = 4130,
    StockAudit = 4135,//Auditing Physical Stock and rectifying balance quantity in system
    Department = 4140,
    TaxMove = 4170,
    DamageManagement = 4180,
    /// <summary>
    /// These three take 4000 to 4002, below the 4000-range members declared above them.
    /// </summary>
    PreProduction = 4000,
    Production = 4001,
    PostProduction = 4002,
    //during production/post production, reduce the stock of raw materials alone
    //In sales, invoiceing main item reduces its child items.
    //need separate purchase and production stock 
    ProductionReport = 4905,
    StockReport = 4450,
    ReorderReport = 4460,
    StockTransferReport = 4470,
    DamageReport = 4480,
    DisabledItemsReport = 4485,
    ExpiryReport = 4490,
    StockAdjustmentReport = 4908,
    StockAuditReport = 4909,
    SuppliersList = 4200,
    SupplierStatement = 4299,
    SupplierCreditReport = 4300,
    GoodsReceiptNote = 4305,
    GoodsReceiptEntry = 4306,
    NewInventory=4330,
    DebitNote=4335,
    LocalPurchase=4336,
    PurchaseTaxReport = 4338,
    PurchaseReport = 4340,
    PurchaseReportByItem = 4343,
    DebitNoteReport = 4345,
    PurchaseOrderReport=4360,
    PurchaseOrder=4365,
    PurchaseRequisition=4370,
    PurchaseRequisitionReport=4375,
    PurchasePipeline=4376,
    OnlineOrders = 6010,
    OnlineItems = 6020,
    WooItemsParent = 6030,
    OpeningAmount = 7010,
    Counter = 7020,
    BillReprint = 7050,
    UnclosedBills = 7100,
    CounterClosingReport = 7200,
    DayCounterClosingReport = 7210,
    ShiftClosing = 7220,
    DayClosing = 7230,
    DaySummaryReport = 7232,
    EmployeeRegistration = 8010,
    EmployeeWorkflow = 8020,
    EmployeeAttendance = 8030,
    Task = 8035,
    LoginManagement = 8040,
    UserLogs = 8050,
    UserPrivileges = 8070,
    EmployeeStatement =8090,
    LeaveStatement=8095,
    WorkflowReport=8100,
    EmployeeAttendanceReport=8150,
    TaskReport = 8200,
    EmployeeList = 8250,
    PayRoll = 8260,
    PayrollReport = 8265,
    StaffPerformanceReport=8266,
    ShiftMaster = 8270,
    GeneralSettings = 9010,
    PrinterSettings = 9020,
    ThirdPartySettings = 9030,
    About = 9040,
    Calculator = 10000,
    BarcodePrint = 10010,
    PrintDesign = 10020,
    ExportToWeightMachine = 10040,
    FindLocation = 10070,
    Whatsapp = 10080,
    PelbeVanMob = 10250,
    GovernmentRules = 10270,
    OrganizationRules = 10290,
    BranchManagement=10292,
    ImportExcel = 10295,
    TemplateCard=10720,
    ManageOfferTemplates=10800,
    AddServices = 2275,
    ManageServices = 2300,
    NewJobcard = 10300,
    JobCardTemplates = 10325,
    JobCardReport = 10350,
    ServiceHistoryReport = 10355,
    NextServiceReport = 10356,
    SubscriptionReport = 10380,
    NewBooking = 10500,
    ManageSlots = 10550,
    Bookings = 10600,
    BookingPipeline = 10640,
    BookingTimeline=10650,
    RFIDRequest=10670,
    RFIDHistory=10680,
    PackagesList = 10620,
    Subscription= 10660,
    TechnicianReport = 10700,
    RentalOutList = 10750,
    RentalReturnedList = 10755,
    ServiceBooking = 10760,
    BookingCalendar = 10770,
    RemoteSupport = 10790,
    TransportVehicles = 10810,
    TransportNewVehicle = 10811,
    TransportWorkshop = 10812,
    TransportTrips = 10815,
    TransportNewTrip = 10816,
    TransportOrders = 10817,
    TransportPermits = 10818,
    TransportBilling = 10820,
    TransportRateCards = 10821,
    TransportHireContracts = 10822,
    TransportSettlement = 10825,
    TransportExpenses = 10830,
    TransportDashboard = 10835,
    TransportOperationsReport = 10840,
    TransportFinancialReport = 10845,
    TransportSettings = 10850,
    TransportRptDailyTrips = 10860,
    TransportRptMonthlyTrips = 10861,
    TransportRptVehiclePerformance = 10862,
    TransportRptDriverPerformance = 10863,
    TransportRptItemLoad = 10864,
    TransportRptRunningDistance = 10865,
    TransportRptWorkingHours = 10866,
    TransportRptPermitRegister = 10867,
    TransportRptFleetUtilisation = 10868,
    TransportRptOrdersReport = 10869,
    TransportRptCustomerSites = 10870,
    TransportRptExtraCharges = 10871,
    TransportRptVehicleExpenses = 10872,
    TransportRptOwnerSettlement = 10873,
    TransportRptOwnerTds = 10874,
    TransportRptVehiclePnL = 10875,
    TransportRptCostPerDistance = 10876,
    TransportRptFuelEfficiency = 10877,
    TransportRptMaintenance = 10878,
    TransportRptTyreCost = 10879,
    TransportRptInternationalUse = 10880,
    TransportRptDriverPay = 10881,
    MarketPlace = 11000,
    StaffPresents = 11001,
    ItemBulkEdit = 11003,
    DeadStockReport=11004,
    ItemsHistory=11005,
    DiscountSalesReport=11006,
    EvdavexReport=11007,
    CreditNoteWithRef=11008,
    ShopifyReport=11009,
    AmazonReport=11010,
    FlipkartReport=11011,
    ShopifyItemSync=11012,
    GalnorioOrders=11013,
    GalnorioItemSync=11014,
    EvdavexItemSync=11015,
    LoyaltyCardGenerator=11016,
    PelneNexItemSync=11017,
    PelneNexOrders=11018,
    HungerStationOrders=11019,
    TalabatOrders=11020,
    UberEatsOrders=11021,
}

/// <summary>
/// Numbered 0 to 3 in order, so OK is the default.
/// </summary>
public enum MessageBoxButton
{
    OK,
    YesNo,
    YesNoCancel,
    OKCancel
}
/// <summary>
/// Several names share one value (Error, Hand and Stop are 16; Exclamation and Warning are 48;
/// Asterisk and Information are 64), so they compare equal, and ToString on such a value may return
/// any one of its names.
/// </summary>
public enum MessageBoxImage
{
    None = 0,
    Error = 16,
    Hand = 16,
    Stop = 16,
    Question = 32,
    Exclamation = 48,
    Warning = 48,
    Asterisk = 64,
    Information = 64
}
/// <summary>
/// Info, error and NO reuse the values 3, 0 and 4, so they equal Information, Error and None in
/// comparisons, and one switch cannot list both names of a pair as case labels. Warning then takes
/// 5.
/// </summary>
public enum MessageType
{
    Error = 0,
    Notification = 1,
    Success = 2,
    Information = 3,
    None = 4,
    /// <summary>Other names callers use: Info is Information, error is Error, NO is None.</summary>
    Info = Information,
    error = Error,
    NO = None,
    /// <summary>A warning toast.</summary>
    Warning = 5
}
/// <summary>
/// ToString on a member gives its lowercase name, host through database, numbered 0 to 4.
/// </summary>
public enum MySqlConnStringNodes
{
    host,port,user,password,database
}

public enum NavigationViewPaneDisplayMode
{
    Left,
    LeftMinimal,
    LeftFluent,
    Top,
    Bottom,
    LeftFluentCompact
}
/// <summary>
/// Explicit values 0 to 5, with Windows as the default.
/// </summary>
public enum OperatingSystemPlatform
{
    Windows = 0,
    Mac = 1,
    Linux = 2,
    Android = 3,
    IOS = 4,
    Browser = 5,
}

/// <summary>
/// Explicit values 0 to 6; default(PaymentType) is Cash, so an unset field reads as a cash payment.
/// </summary>
public enum PaymentType
{
    Cash = 0,
    Due = 1,
    Card = 2,
    UPI = 3,
    Bank = 4,
    Wallet = 5,
    Part = 6
}
public enum PrintMode
{
    ShrinkToMargin = 0,
    CutMargin = 1
}
public enum ProfitLossType
{
    OpeningOnly = 0,
    DebitCreditOnly = 1,
    /// <summary>The tax-card layout: the opening of the tax accounts (groups 16, 17) is listed as direct expense.</summary>
    WithTaxCard = 2,
}


/// <summary>
/// Numbered by position from Return 0 to PurchaseOrder 7. PurchasePipelineMode shares some names
/// but not their numbers (Purchase is 4 here and 3 there), so convert between the two by name, not
/// by casting the int.
/// </summary>
public enum PurchaseMode
{
    Return,
    StockAdjustment,
    InterBranchPurchase,
    Damage,
    Purchase,
    OpeningStock,
    GoodsReceipt,
    PurchaseOrder
}
/// <summary>
/// Numbered 0 to 4 in order; PurchaseOrder is 1 here but 7 in PurchaseMode.
/// </summary>
public enum PurchasePipelineMode
{
    PurchaseRequisition,
    PurchaseOrder,
    GoodsReceipt,
    Purchase,
    Damage,
}

/// <summary>
/// Trading is 0 and RestaurantPOS is 1, then SalesReturn jumps to 3, leaving 2 unnamed; JobCard to
/// SalesReturnNoRef follow on as 4 to 12.
/// </summary>
public enum SalesWindowType
{
    Trading,
    RestaurantPOS,
    SalesReturn = 3,//Can Be Used in Showing Item in pipeline
    JobCard,
    Booking,
    BookingPipeline,//Common Usage Of JobCard and Bookiing in Pipeline screens
    EasyBooking,//Intead of opening JobCard for complete fromalaties.Open a an new interface for easy booking every day in hour open.
    InterBranch,
    OrderList,
    SalesOrder,
    Estimate,
    SalesReturnNoRef
}
/// <summary>
/// All numbers come from position, with Unknown as 0 and the default; inserting a report anywhere
/// but after CreditNoteReport2 shifts the number of every later report.
/// </summary>
public enum PelbeVanReports
{
    Unknown,
    InvoiceReport,
    EstimateReport,
    SalesOrderReport,
    AgentReport,
    InvoiceItemsSummaryReport,
    CounterExpenseReport,
    CounterSalesReport,
    UnclosedcCounterReport,
    DailySalesStatement,
    FastMoveItemReport,
    InvoiceCreditReport,
    InvoiceTrashReport,
    SalesByItemReport,
    SalesOrderItemsReport,
    CustomerGroupPriceReport,
    ProductionReport,
    SalesDiscountReport,
    SalesReturnReport,
    SalesProfitReport,
    SalesTaxReport,
    JobcardReport,
    TechnicianReport,
    BookingReport,
    SubscriptionReport,
    ComplaintReport,
    LeadsReport,
    ValuableCustomerReport,
    CustomerPerformanceReport,
    CustomerWiseSalesReport,
    ReferrerReport,
    CustomerBalanceReport,
    CustomerGroups,
    CustomersList,
    LeadsProfile,
    CreditsReport,
    CustomerLoyaltyReport,
    CustomerReport,
    EmployeeList,
    Payroll,
    Workflow,
    StaffAttendenceReport,
    AgeingReport,
    ChequeManagement,
    PaymentReceipt,
    BalanceSheet,
    IncomeExpenditure,
    ReceiptReport,
    PaymentReport,
    BankReconcilliation,
    AccountStatement,
    MISReport,
    JournalReport,
    TrialBalance,
    ExpenseReport,
    CostCenterStatement,
    ChequeReport,
    AccountGroupStatement,
    AccountTransactionReport,
    DayBook,
    financierReport,
    BusinessStatus,
    ProfitAndLoss,
    ItemsList,
    ItemSatement,
    StockReport,
    ItemHistoryReport,
    StockAdjustmentReport,
    ExpiryReport,
    DamageReport,
    DisabledItemsReport,
    PreProductionReport,
    PreProductionDetails,
    ReorderReport,
    PurchaseReport,
    PurchaseDetailedReport,
    PurchaseByItemReport,
    StockTransferReport,
    PurchaseReturnReport,
    GoodsReceiptNote,
    PurchaseTaxReport,
    SupplierList,
    PurchaseOrderReport,
    ExportToWeighMachine,
    AccountBalanceReport,
    TicketDeskReport,
    ChildList,
    CancelItemReport,
    LeaveStatement,
    DeadStockReport,
    NextServiceReport,
    StockAuditReport,
    CashFlowReport,
    TransportReport,
    CreditNoteReport2
}



public enum WASharedCalltype
{
    Ping,
    OTP,
    Text,
    PDF,
    Image
}
/// <summary>
/// None is 0 and so is the default backdrop.
/// </summary>
public enum WindowBackdropType
{
    None,
    Auto,
    Mica,
    Acrylic,
    Tabbed
}
public enum TotalDiscountMode
{
    AmountWithoutTax,//for discount
    AmountWithTax,//used for rounding off amount only
    Percentage
}

/// <summary>
/// Members are numbered by position from invoiceno 0 to deliveryorder 33; ToString returns their
/// names as written, so renaming one changes that text.
/// </summary>
public enum VoucherRefMode
{
    invoiceno,
    invoicenoA,
    invoicenoA1,
    invoicenoB,
    invoicenoC,
    invoicenoD,
    invoicenoEstimate,
    ReturnNo,
    AccNo,
    Od,//Online Order
    invoicenoOrder,
    interbranch,
    intrabranch,
    purchase,
    debitnote,
    stockadjust,
    damage,
    lpo,
    goodsreceipt,
    production,
    itemuid,
    receipt,
    payment,
    contra,
    journal,
    jobcard,
    exchange,
    expense,
    attendance,
    costcentre,
    booking,
    bookingtoken,
    stocktransfer,
    deliveryorder
}
/// <summary>
/// Production is 0 and therefore the default environment.
/// </summary>
public enum ZatcaEnvironmentType
{
    Production,
    Simulation,
    NonProduction
}
/// <summary>
/// The numbers are the UN/CEFACT document type codes that a UBL InvoiceTypeCode element carries, so
/// casting a member to int gives the code itself.
/// </summary>
public enum ZatcaInvoiceTypeCode
{
    TaxInvoice = 388,
    CreditNote = 381,
    DebitNote = 383,
}
/// <summary>
/// Number is a const, so each assembly that reads it bakes in 1118 at compile time and sees a new
/// number only after it is rebuilt.
/// </summary>
public static class BuildInfo
{
    public const int Number = 1118;
}
