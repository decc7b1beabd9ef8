/*
 * Holds compile-time constants and enums shared across the program: a build number, a PDF printer
 * name, numeric menu identifiers, report kinds, and mode and status sets for billing, purchasing,
 * discounts, payments, cheques, e-invoicing and connection settings. None of it runs code; callers
 * compare, cast or print these values. Every enum here is backed by int, so casting any int to one
 * of them succeeds even when no member has that value, and default(T) is 0 whether or not a member
 * is named 0.
 */
using ZendeRix.cs;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace ZendeRix.Constants
{
    /// <summary>
    /// Number is const, so each assembly that reads it gets 734 baked in when it compiles, and a
    /// change here reaches that assembly only after it is rebuilt.
    /// </summary>
    public static class BuildInfo
    {
        public const int Number =                                               734;
    }

    public class Variables
    {
        /// <summary>
        /// PdfPrinter is a const string and the only member of Variables, so reading it needs no
        /// instance.
        /// </summary>
        public const string PdfPrinter = "Save as PDF";

    }
        /// <summary>
        /// Menu identifiers with explicit values grouped in bands: 1000s sales, 2000s accounts,
        /// 3000s customers, 4000s items, stock and purchase, 6000s online, 7000s counter, 8000s
        /// staff, 10000s tools and services, 11000s marketplace. Values have gaps and no two
        /// members share one, so ToString on any listed number gives a single name. An unlisted
        /// number such as 1001 still casts without error but prints as digits.
        /// </summary>
        public enum MenuUri
        {
        /// <summary>
        /// NotFound sits at 404, outside every band; default(MenuUri) is 0, which has no name.
        /// </summary>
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
        /// <summary>
        /// Declared among the sales entries but valued 7110, so a value range of 1000 to 1999 does
        /// not include it.
        /// </summary>
        SalesDiscountReport = 7110,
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
        DayReport = 2400, //Renamed As Day Book
        PaymentAndReceiptReport = 2410,
        UPICardTransactions = 2420,
        BankReconciliation = 2500,
        CostCenterStatement = 2510,
        CostCenters = 2520,
        FinanceYearClose = 2530,
        ChequeManagement = 2540,
        FinancierStatement = 2550,
        MISReport = 2560,
        SalaryPayment = 2565,
        CreditNoteFinance = 2566,
        CreditNoteReportFinance = 2567,
        SchemaCreditNote = 2568,
        SchemaCreditNoteReport = 2569,

        /// <summary>
        /// BusinessStatus is valued 5690, the only member in the 5000 band.
        /// </summary>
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
        ReferrerList = 3350,
        TicketDesk = 3360,
        LeadsTodayActivities = 3370,
        LeadSourceRoiReport = 3380,
        FindDuplicateLeads = 3390,
        MessageTemplates = 3400,
        DealsList = 3410,

        CreateNewItem = 4005,
        ItemsList = 4010,
        ChildList = 4020,
        ItemSearch = 4015,
        ProductsCatalog = 4101,
        ItemsMerge = 4110,
        ItemMergeReport = 4111,
        StockTransfer = 4120,
        StockAdjustment = 4130,
        Department = 4140,

        TaxMove = 4170,
        DamageManagement = 4180,
        /// <summary>
        /// PreProduction = 4000 and Production = 4001 are declared after 4180, so value order and
        /// declaration order differ here, as with ItemSearch = 4015 after ChildList = 4020.
        /// </summary>
        PreProduction = 4000,
        Production = 4001,
        ProductionReport = 4905,
        StockReport = 4450,
        ReorderReport = 4460,
        StockTransferReport = 4470,
        DamageReport = 4480,
        DisabledItemsReport = 4485,
        ExpiryReport = 4490,
        StockAdjustmentReport = 4908,

        SuppliersList = 4200,
        SupplierStatement = 4299,
        SupplierCreditReport = 4300,
        GoodsReceiptNote = 4305,
        GoodsReceiptEntry = 4306,
        NewInventory = 4330, //PurchaseEntry
        DebitNote = 4335,
        LocalPurchase = 4336,
        PurchaseTaxReport = 4338,
        PurchaseReport = 4340,
        PurchaseReportByItem = 4343,
        DebitNoteReport = 4345,
        PurchaseOrderReport = 4360,
        PurchaseOrder = 4365,
        PurchaseRequisition = 4370, //PR
        PurchaseRequisitionReport = 4375,
        PurchasePipeline = 4376,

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

        EmployeeStatement = 8090,
        LeaveStatement = 8095,
        WorkflowReport = 8100,
        EmployeeAttendanceReport = 8150,
        TaskReport = 8200,
        EmployeeList = 8250,
        PayRoll = 8260,
        PayrollReport = 8265,
        StaffPerformanceReport = 8266,
        ShiftMaster = 8270,

        Calculator = 10000,
        BarcodePrint = 10010,
        PrintDesign = 10020,
        ExportToWeightMachine = 10040,
        FindLocation = 10070,
        Whatsapp = 10080,
        PelbeVanMob = 10250,
        GovernmentRules = 10270,
        OrganizationRules = 10290,
        ImportExcel = 10295,
        TemplateCard = 10720,


        ManageOfferTemplates = 10800,


        /// <summary>
        /// AddServices = 2275 and ManageServices = 2300 fall in the 2000 band although they are
        /// declared with the 10000-band service entries.
        /// </summary>
        AddServices = 2275,
        ManageServices = 2300,
        NewJobcard = 10300,
        JobCardTemplates = 10325,
        JobCardReport = 10350,
        ServiceHistoryReport = 10355,
        SubscriptionReport = 10380,
        NewBooking = 10500,
        ManageSlots = 10550,
        Bookings = 10600,
        BookingPipeline = 10640,
        BookingTimeline = 10650,
        RFIDRequest = 10670,
        RFIDHistory = 10680,
        PackagesList = 10620,
        Subscription = 10660,
        TechnicianReport = 10700,
        RentalOutList = 10750,

        ServiceBooking = 10760,
        BookingCalendar = 10770,

        RemoteSupport = 10790,
        
        MarketPlace = 11000,
        StaffPresents = 11001,

        ItemBulkEdit = 11003,
        DeadStockReport = 11004,
        ItemsHistory = 11005,
        DiscountSalesReport = 11006,
        EvdavexReport = 11007,
        CreditNoteWithRef = 11008,
        ShopifyReport = 11009,
        AmazonReport = 11010,
        FlipkartReport = 11011,

        // Item Sync -default supplier
        ShopifyItemSync = 11012,
        GalnorioOrders = 11013,
        GalnorioItemSync = 11014,
        EvdavexItemSync = 11015,
    }

    /// <summary>
    /// No explicit values: Unknown is 0 and therefore the default, then InvoiceReport is 1,
    /// EstimateReport 2 and so on in declaration order up to DeadStockReport = 89. Inserting a
    /// member anywhere renumbers every member after it. These numbers share nothing with MenuUri:
    /// PelbeVanReports.InvoiceReport is 1, while MenuUri.InvoiceReport is 1050.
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
    }

    /// <summary>
    /// Unknown comes last with value 6, while default(AccountTypes) is Customer at 0.
    /// </summary>
    public enum AccountTypes { Customer, Supplier, Account, Staff, VirtualAccount,Branches, Unknown }
    /// <summary>
    /// Values run 0 to 7 in declaration order, from initialize to Finish.
    /// </summary>
    public enum FinanceYearMode { initialize, CheckingInvoice, CheckingInventory, AccountTransaction, Stock, ClosingBalance, CopyData, Finish }
    /// <summary>
    /// Bill1 through Exchange take implicit values 0 to 26, and Unknown is pinned at 999. So
    /// default(BillMode) is Bill1, not Unknown, and adding members before Unknown leaves 999
    /// unchanged.
    /// </summary>
    public enum BillMode { Bill1, Bill2, Bill3, Bill4, TabBill, PayLater, Online, InterBranch, PosBill, BookSale, PosOrder, TabOrder, ValteroOrder, SalesOrder, BookOrder, RunningOrder, Estimate, BookEst, Return, JobCard, Booking, PackagePip, OrderList, Converted, Unpaid, DebitNote, Exchange, Unknown = 999 }
    public enum ItemType { Main, Child, Variant }
    /// <summary>
    /// Explicit values differ from PurchasePipelineMode for the same names: PurchaseOrder is 7 here
    /// and 1 there, GoodsReceipt 6 against 2, Purchase 4 against 3, and Damage 3 against 4. An
    /// integer cast between the two therefore changes meaning; for example,
    /// (PurchasePipelineMode)PurchaseMode.Damage is Purchase.
    /// </summary>
    public enum PurchaseMode { Return = 0, StockAdjustment = 1, InterBranchPurchase = 2, Damage = 3, Purchase = 4, OpeningStock = 5, GoodsReceipt = 6, PurchaseOrder = 7 }
    /// <summary>
    /// Pipeline values run from PurchaseRequisition 0 to Purchase 3, with Damage at 4.
    /// </summary>
    public enum PurchasePipelineMode { PurchaseRequisition = 0, PurchaseOrder = 1, GoodsReceipt = 2, Purchase = 3, Damage = 4 }
    public enum KotRoutingLevel { Printer, Department, Category, SubCategory, Item }
    /// <summary>
    /// There are 33 members with implicit values 0 to 32, from invoiceno to stocktransfer. Names
    /// are mostly lowercase, and ToString returns them exactly as written; VoucherRefMode.lpo gives
    /// lpo.
    /// </summary>
    public enum VoucherRefMode { invoiceno, invoicenoA, invoicenoA1, invoicenoB, invoicenoC, invoicenoD, invoicenoEstimate, ReturnNo, AccNo, Od, invoicenoOrder, interbranch, intrabranch, purchase, debitnote, stockadjust, damage, lpo, goodsreceipt, production, itemuid, receipt, payment, contra,journal, jobcard, exchange, expense, attendance, costcentre, booking, bookingtoken, stocktransfer }
    /// <summary>
    /// goods is 0, service 1 and Rental 2, then SpareParts jumps to 5 and later members continue
    /// from 6 to OutsideService = 11. Values 3 and 4 have no name, and Unknown is 999.
    /// </summary>
    public enum ItemsType { goods, service, Rental, SpareParts = 5, Packing, package, Subscription, production, OnDemandProduct, OutsideService, Unknown = 999 }

    public enum ProfitLossType { OpeningOnly, DebitCreditOnly }



    public enum TotalDiscountMode { AmountWithoutTax, AmountWithTax, Percentage }
    /// <summary>
    /// Starts at 1, so default(DiscountMode) is 0, which names no mode; TotalDiscountMode above
    /// starts at 0.
    /// </summary>
    public enum DiscountMode { AmountOnTaxable = 1, PercentageOnTaxable = 2, AmountAfterTax = 3, PercentageAfterTax = 4 }
    public enum PrintMode { ShrinkToMargin, CutMargin }
    /// <summary>
    /// Cash is 0 and the rest follow implicitly, ending with Part = 6.
    /// </summary>
    public enum PaymentType { Cash = 0, Due, Card, UPI, Bank, Wallet, Part }
    public enum DrawerPosition { Left, Right, Top, Bottom }
    public enum OperatingSystemPlatform { Windows, Mac, Linux, Android, IOS, Browser }
    public enum NavigationViewPaneDisplayMode { Left, LeftMinimal, LeftFluent, Top, Bottom }
    public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed, }
    public enum EcomWebLoads { Zomato, Swiggy, Galnorio, }

    public enum LocationWindowType { Location, Branch }
    public enum GroupPriceType { CustomerGroup, PriceGroup }
    /// <summary>
    /// Trading is 0 and RestaurantPOS 1, then SalesReturn = 3 skips 2, and later members run from 4
    /// to SalesReturnNoRef = 12.
    /// </summary>
    public enum SalesWindowType { Trading, RestaurantPOS, SalesReturn = 3, JobCard, Booking, BookingPipeline, EasyBooking, InterBranch, OrderList, SalesOrder, Estimate, SalesReturnNoRef }
    /// <summary>
    /// Value 2 is skipped: Deposited is 1 and Cleared is 3.
    /// </summary>
    public enum ChequeStatus { Issued = 0, Deposited = 1, Cleared = 3, Bounced = 4, Expired = 5, Cancelled = 6 }
    /// <summary>
    /// Values are fixed codes rather than positions, so the declared order (388, 381, 383) has no
    /// effect on them.
    /// </summary>
    public enum ZatcaInvoiceTypeCode
    {
        TaxInvoice = 388,
        CreditNote = 381,
        DebitNote = 383
    }
    public enum ZatcaEnvironmentType
    {
        Production,
        Simulation,
        NonProduction
    }
    public enum WASharedCalltype
    {
        Ping, OTP, Text, PDF, Image
    }

        /// <summary>
        /// Names are lowercase, so ToString yields host, port, user, password and database as
        /// written; values run 0 to 4.
        /// </summary>
        public enum MySqlConnStringNodes
        {
            host,
            port,
            user,
            password,
            database
        }
}
