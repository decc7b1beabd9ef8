namespace ZendeRix.Properties.language {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class lang {
        
        public static string TX_NoCustomerMatches {
            get {
                return ResourceManager.GetString("TX_NoCustomerMatches", resourceCulture);
            }
        }
        
        public static string TX_NoDirectExpenses {
            get {
                return ResourceManager.GetString("TX_NoDirectExpenses", resourceCulture);
            }
        }
        
        public static string TX_NoDirectIncome {
            get {
                return ResourceManager.GetString("TX_NoDirectIncome", resourceCulture);
            }
        }
        
        public static string TX_NoEmployees {
            get {
                return ResourceManager.GetString("TX_NoEmployees", resourceCulture);
            }
        }
        
        public static string TX_NoEntriesYet {
            get {
                return ResourceManager.GetString("TX_NoEntriesYet", resourceCulture);
            }
        }
        
        public static string TX_NoExpenditure {
            get {
                return ResourceManager.GetString("TX_NoExpenditure", resourceCulture);
            }
        }
        
        public static string TX_NoFilter {
            get {
                return ResourceManager.GetString("TX_NoFilter", resourceCulture);
            }
        }
        
        public static string TX_NoGroupStatementRecordsFound {
            get {
                return ResourceManager.GetString("TX_NoGroupStatementRecordsFound", resourceCulture);
            }
        }
        
        public static string TX_NoIncome {
            get {
                return ResourceManager.GetString("TX_NoIncome", resourceCulture);
            }
        }
        
        public static string TX_NoIndirectExpenses {
            get {
                return ResourceManager.GetString("TX_NoIndirectExpenses", resourceCulture);
            }
        }
        
        public static string TX_NoIndirectIncome {
            get {
                return ResourceManager.GetString("TX_NoIndirectIncome", resourceCulture);
            }
        }
        
        public static string TX_NoLeadsHere {
            get {
                return ResourceManager.GetString("TX_NoLeadsHere", resourceCulture);
            }
        }
        
        public static string TX_NoLeadsYet {
            get {
                return ResourceManager.GetString("TX_NoLeadsYet", resourceCulture);
            }
        }
        
        public static string TX_NoLeadsYet_2 {
            get {
                return ResourceManager.GetString("TX_NoLeadsYet_2", resourceCulture);
            }
        }
        
        public static string TX_NoMessagesYet {
            get {
                return ResourceManager.GetString("TX_NoMessagesYet", resourceCulture);
            }
        }
        
        public static string TX_None {
            get {
                return ResourceManager.GetString("TX_None", resourceCulture);
            }
        }
        
        public static string TX_NoNotesAvailable {
            get {
                return ResourceManager.GetString("TX_NoNotesAvailable", resourceCulture);
            }
        }
        
        public static string TX_NonVeg {
            get {
                return ResourceManager.GetString("TX_NonVeg", resourceCulture);
            }
        }
        
        public static string TX_NoOffersApplied {
            get {
                return ResourceManager.GetString("TX_NoOffersApplied", resourceCulture);
            }
        }
        
        public static string TX_NoOfInvoices {
            get {
                return ResourceManager.GetString("TX_NoOfInvoices", resourceCulture);
            }
        }
        
        public static string TX_NoOfRows {
            get {
                return ResourceManager.GetString("TX_NoOfRows", resourceCulture);
            }
        }
        
        public static string TX_NoOpenTickets {
            get {
                return ResourceManager.GetString("TX_NoOpenTickets", resourceCulture);
            }
        }
        
        public static string TX_NoPayrollGenerated {
            get {
                return ResourceManager.GetString("TX_NoPayrollGenerated", resourceCulture);
            }
        }
        
        public static string TX_NoPendingRequisitionsFound {
            get {
                return ResourceManager.GetString("TX_NoPendingRequisitionsFound", resourceCulture);
            }
        }
        
        public static string TX_NoPendingTasks {
            get {
                return ResourceManager.GetString("TX_NoPendingTasks", resourceCulture);
            }
        }
        
        public static string TX_NoRemarksAvailable {
            get {
                return ResourceManager.GetString("TX_NoRemarksAvailable", resourceCulture);
            }
        }
        
        public static string TX_Normal {
            get {
                return ResourceManager.GetString("TX_Normal", resourceCulture);
            }
        }
        
        public static string TX_NoShortcutsFound {
            get {
                return ResourceManager.GetString("TX_NoShortcutsFound", resourceCulture);
            }
        }
        
        public static string TX_Notes {
            get {
                return ResourceManager.GetString("TX_Notes", resourceCulture);
            }
        }
        
        public static string TX_NotesRemarks {
            get {
                return ResourceManager.GetString("TX_NotesRemarks", resourceCulture);
            }
        }
        
        public static string TX_NothingInTheNext7Days {
            get {
                return ResourceManager.GetString("TX_NothingInTheNext7Days", resourceCulture);
            }
        }
        
        public static string TX_NothingOverdueNice {
            get {
                return ResourceManager.GetString("TX_NothingOverdueNice", resourceCulture);
            }
        }
        
        public static string TX_NothingScheduledForToday {
            get {
                return ResourceManager.GetString("TX_NothingScheduledForToday", resourceCulture);
            }
        }
        
        public static string TX_NothingToExport {
            get {
                return ResourceManager.GetString("TX_NothingToExport", resourceCulture);
            }
        }
        
        public static string TX_NotOpened {
            get {
                return ResourceManager.GetString("TX_NotOpened", resourceCulture);
            }
        }
        
        public static string TX_NotPayment {
            get {
                return ResourceManager.GetString("TX_NotPayment", resourceCulture);
            }
        }
        
        public static string TX_NoTransactionsFoundForTheSelectedPeriod {
            get {
                return ResourceManager.GetString("TX_NoTransactionsFoundForTheSelectedPeriod", resourceCulture);
            }
        }
        
        public static string TX_NotSelected {
            get {
                return ResourceManager.GetString("TX_NotSelected", resourceCulture);
            }
        }
        
        public static string TX_NotSoldInLast {
            get {
                return ResourceManager.GetString("TX_NotSoldInLast", resourceCulture);
            }
        }
        
        public static string TX_November {
            get {
                return ResourceManager.GetString("TX_November", resourceCulture);
            }
        }
        
        public static string TX_NudgePosition {
            get {
                return ResourceManager.GetString("TX_NudgePosition", resourceCulture);
            }
        }
        
        public static string TX_NudgePositionPx {
            get {
                return ResourceManager.GetString("TX_NudgePositionPx", resourceCulture);
            }
        }
        
        public static string TX_NudgeSize {
            get {
                return ResourceManager.GetString("TX_NudgeSize", resourceCulture);
            }
        }
        
        public static string TX_NudgeSizePx {
            get {
                return ResourceManager.GetString("TX_NudgeSizePx", resourceCulture);
            }
        }
        
        public static string TX_NumberOfCoupons {
            get {
                return ResourceManager.GetString("TX_NumberOfCoupons", resourceCulture);
            }
        }
        
        public static string TX_NumRows {
            get {
                return ResourceManager.GetString("TX_NumRows", resourceCulture);
            }
        }
        
        public static string TX_October {
            get {
                return ResourceManager.GetString("TX_October", resourceCulture);
            }
        }
        
        public static string TX_Off {
            get {
                return ResourceManager.GetString("TX_Off", resourceCulture);
            }
        }
        
        public static string TX_OfferCreationDescription {
            get {
                return ResourceManager.GetString("TX_OfferCreationDescription", resourceCulture);
            }
        }
        
        public static string TX_OfferCreationManagement {
            get {
                return ResourceManager.GetString("TX_OfferCreationManagement", resourceCulture);
            }
        }
        
        public static string TX_OfferName {
            get {
                return ResourceManager.GetString("TX_OfferName", resourceCulture);
            }
        }
        
        public static string TX_OfferNameToolTip {
            get {
                return ResourceManager.GetString("TX_OfferNameToolTip", resourceCulture);
            }
        }
        
        public static string TX_OffHoliday {
            get {
                return ResourceManager.GetString("TX_OffHoliday", resourceCulture);
            }
        }
        
        public static string TX_OlderFilesAreAutoEvictedFromTheLocalCacheWhenTh {
            get {
                return ResourceManager.GetString("TX_OlderFilesAreAutoEvictedFromTheLocalCacheWhenTh", resourceCulture);
            }
        }
        
        public static string TX_On {
            get {
                return ResourceManager.GetString("TX_On", resourceCulture);
            }
        }
        
        public static string TX_Onion {
            get {
                return ResourceManager.GetString("TX_Onion", resourceCulture);
            }
        }
        
        public static string TX_Online {
            get {
                return ResourceManager.GetString("TX_Online", resourceCulture);
            }
        }
        
        public static string TX_OnlineDatabaseSetupPleaseContactPelbeVanSupportToG {
            get {
                return ResourceManager.GetString("TX_OnlineDatabaseSetupPleaseContactPelbeVanSupportToG", resourceCulture);
            }
        }
        
        public static string TX_OnlineOrders {
            get {
                return ResourceManager.GetString("TX_OnlineOrders", resourceCulture);
            }
        }
        
        public static string TX_OnlinePrice {
            get {
                return ResourceManager.GetString("TX_OnlinePrice", resourceCulture);
            }
        }
        
        public static string TX_OnlineStoreItems {
            get {
                return ResourceManager.GetString("TX_OnlineStoreItems", resourceCulture);
            }
        }
        
        public static string TX_OnlyTheTaskFieldIsRequiredStaffAndCustomerAreOp {
            get {
                return ResourceManager.GetString("TX_OnlyTheTaskFieldIsRequiredStaffAndCustomerAreOp", resourceCulture);
            }
        }
        
        public static string TX_Open {
            get {
                return ResourceManager.GetString("TX_Open", resourceCulture);
            }
        }

        public static string TX_OpenInBrowser {
            get {
                return ResourceManager.GetString("TX_OpenInBrowser", resourceCulture);
            }
        }
        
        public static string TX_Opening {
            get {
                return ResourceManager.GetString("TX_Opening", resourceCulture);
            }
        }
        
        public static string TX_OpeningAmount {
            get {
                return ResourceManager.GetString("TX_OpeningAmount", resourceCulture);
            }
        }
        
        public static string TX_OpeningDate {
            get {
                return ResourceManager.GetString("TX_OpeningDate", resourceCulture);
            }
        }
        
        public static string TX_OpenQueueClickToView {
            get {
                return ResourceManager.GetString("TX_OpenQueueClickToView", resourceCulture);
            }
        }
        
        public static string TX_OpenThisPcSOwnDatabaseWhereSincamobLivesForRegu {
            get {
                return ResourceManager.GetString("TX_OpenThisPcSOwnDatabaseWhereSincamobLivesForRegu", resourceCulture);
            }
        }
        
        public static string TX_OpenTicketsByState {
            get {
                return ResourceManager.GetString("TX_OpenTicketsByState", resourceCulture);
            }
        }
        
        public static string TX_OpenValue {
            get {
                return ResourceManager.GetString("TX_OpenValue", resourceCulture);
            }
        }
        
        public static string TX_Optional {
            get {
                return ResourceManager.GetString("TX_Optional", resourceCulture);
            }
        }
        
        public static string TX_OptionalLeaveAnyFieldBlankToKeepTheTaskOpenUnas {
            get {
                return ResourceManager.GetString("TX_OptionalLeaveAnyFieldBlankToKeepTheTaskOpenUnas", resourceCulture);
            }
        }
        
        public static string TX_Options {
            get {
                return ResourceManager.GetString("TX_Options", resourceCulture);
            }
        }
        
        public static string TX_OPwithTax {
            get {
                return ResourceManager.GetString("TX_OPwithTax", resourceCulture);
            }
        }
        
        public static string TX_Or {
            get {
                return ResourceManager.GetString("TX_Or", resourceCulture);
            }
        }
        
        public static string TX_Order {
            get {
                return ResourceManager.GetString("TX_Order", resourceCulture);
            }
        }
        
        public static string TX_OrderDate {
            get {
                return ResourceManager.GetString("TX_OrderDate", resourceCulture);
            }
        }
        
        public static string TX_OrderDetails {
            get {
                return ResourceManager.GetString("TX_OrderDetails", resourceCulture);
            }
        }
        
        public static string TX_Ordered {
            get {
                return ResourceManager.GetString("TX_Ordered", resourceCulture);
            }
        }
        
        public static string TX_OrderId {
            get {
                return ResourceManager.GetString("TX_OrderId", resourceCulture);
            }
        }
        
        public static string TX_OrderIdDate {
            get {
                return ResourceManager.GetString("TX_OrderIdDate", resourceCulture);
            }
        }
        
        public static string TX_OrderList {
            get {
                return ResourceManager.GetString("TX_OrderList", resourceCulture);
            }
        }
        
        public static string TX_OrderNo {
            get {
                return ResourceManager.GetString("TX_OrderNo", resourceCulture);
            }
        }
        
        public static string TX_OrderReceived {
            get {
                return ResourceManager.GetString("TX_OrderReceived", resourceCulture);
            }
        }
        
        public static string TX_Orders {
            get {
                return ResourceManager.GetString("TX_Orders", resourceCulture);
            }
        }
        
        public static string TX_OrderTypeAmountsPerUnit {
            get {
                return ResourceManager.GetString("TX_OrderTypeAmountsPerUnit", resourceCulture);
            }
        }
        
        public static string TX_OrganizationName {
            get {
                return ResourceManager.GetString("TX_OrganizationName", resourceCulture);
            }
        }
        
        public static string TX_OrganizationPreferences {
            get {
                return ResourceManager.GetString("TX_OrganizationPreferences", resourceCulture);
            }
        }
        
        public static string TX_OrganizationUnitName {
            get {
                return ResourceManager.GetString("TX_OrganizationUnitName", resourceCulture);
            }
        }
        
        public static string TX_Orientation {
            get {
                return ResourceManager.GetString("TX_Orientation", resourceCulture);
            }
        }
        
        public static string TX_OTRate {
            get {
                return ResourceManager.GetString("TX_OTRate", resourceCulture);
            }
        }
        
        public static string TX_OTRateTooltip {
            get {
                return ResourceManager.GetString("TX_OTRateTooltip", resourceCulture);
            }
        }
        
        public static string TX_Out {
            get {
                return ResourceManager.GetString("TX_Out", resourceCulture);
            }
        }
        
        public static string TX_OutofstockDescription {
            get {
                return ResourceManager.GetString("TX_OutofstockDescription", resourceCulture);
            }
        }
        
        public static string TX_OutPlaceholder {
            get {
                return ResourceManager.GetString("TX_OutPlaceholder", resourceCulture);
            }
        }
        
        public static string TX_Outside {
            get {
                return ResourceManager.GetString("TX_Outside", resourceCulture);
            }
        }
        
        public static string TX_OutstandingBalance {
            get {
                return ResourceManager.GetString("TX_OutstandingBalance", resourceCulture);
            }
        }
        
        public static string TX_Overdue {
            get {
                return ResourceManager.GetString("TX_Overdue", resourceCulture);
            }
        }
        
        public static string TX_Packages {
            get {
                return ResourceManager.GetString("TX_Packages", resourceCulture);
            }
        }
        
        public static string TX_Page {
            get {
                return ResourceManager.GetString("TX_Page", resourceCulture);
            }
        }
        
        public static string TX_PageHeight {
            get {
                return ResourceManager.GetString("TX_PageHeight", resourceCulture);
            }
        }
        
        public static string TX_PageNotFound {
            get {
                return ResourceManager.GetString("TX_PageNotFound", resourceCulture);
            }
        }
        
        public static string TX_PageType {
            get {
                return ResourceManager.GetString("TX_PageType", resourceCulture);
            }
        }
        
        public static string TX_PageWidth {
            get {
                return ResourceManager.GetString("TX_PageWidth", resourceCulture);
            }
        }
        
        public static string TX_Paid {
            get {
                return ResourceManager.GetString("TX_Paid", resourceCulture);
            }
        }
        
        public static string TX_Paid_2 {
            get {
                return ResourceManager.GetString("TX_Paid_2", resourceCulture);
            }
        }
        
        public static string TX_PaidAmount {
            get {
                return ResourceManager.GetString("TX_PaidAmount", resourceCulture);
            }
        }
        
        public static string TX_PaperSize {
            get {
                return ResourceManager.GetString("TX_PaperSize", resourceCulture);
            }
        }
        
        public static string TX_PaperStyle {
            get {
                return ResourceManager.GetString("TX_PaperStyle", resourceCulture);
            }
        }
        
        public static string TX_Parent {
            get {
                return ResourceManager.GetString("TX_Parent", resourceCulture);
            }
        }
        
        public static string TX_Part {
            get {
                return ResourceManager.GetString("TX_Part", resourceCulture);
            }
        }
        
        public static string TX_Part_2 {
            get {
                return ResourceManager.GetString("TX_Part_2", resourceCulture);
            }
        }
        
        public static string TX_ParticularId {
            get {
                return ResourceManager.GetString("TX_ParticularId", resourceCulture);
            }
        }
        
        public static string TX_ParticularsMemo {
            get {
                return ResourceManager.GetString("TX_ParticularsMemo", resourceCulture);
            }
        }
        
        public static string TX_PartNo {
            get {
                return ResourceManager.GetString("TX_PartNo", resourceCulture);
            }
        }
        
        public static string TX_PartNumber {
            get {
                return ResourceManager.GetString("TX_PartNumber", resourceCulture);
            }
        }
        
        public static string TX_Password {
            get {
                return ResourceManager.GetString("TX_Password", resourceCulture);
            }
        }
        
        public static string TX_Pattern {
            get {
                return ResourceManager.GetString("TX_Pattern", resourceCulture);
            }
        }
        
        public static string TX_Pattern_2 {
            get {
                return ResourceManager.GetString("TX_Pattern_2", resourceCulture);
            }
        }
        
        public static string TX_Payable {
            get {
                return ResourceManager.GetString("TX_Payable", resourceCulture);
            }
        }
        
        public static string TX_PaybackAccount {
            get {
                return ResourceManager.GetString("TX_PaybackAccount", resourceCulture);
            }
        }
        
        public static string TX_PayeeName {
            get {
                return ResourceManager.GetString("TX_PayeeName", resourceCulture);
            }
        }
        
        public static string TX_PayLater {
            get {
                return ResourceManager.GetString("TX_PayLater", resourceCulture);
            }
        }
        
        public static string TX_Payment {
            get {
                return ResourceManager.GetString("TX_Payment", resourceCulture);
            }
        }
        
        public static string TX_PaymentAccount {
            get {
                return ResourceManager.GetString("TX_PaymentAccount", resourceCulture);
            }
        }
        
        public static string TX_PaymentBreakdown {
            get {
                return ResourceManager.GetString("TX_PaymentBreakdown", resourceCulture);
            }
        }
        
        public static string TX_PaymentGateways {
            get {
                return ResourceManager.GetString("TX_PaymentGateways", resourceCulture);
            }
        }
        
        public static string TX_PaymentHistory {
            get {
                return ResourceManager.GetString("TX_PaymentHistory", resourceCulture);
            }
        }
        
        public static string TX_Payments {
            get {
                return ResourceManager.GetString("TX_Payments", resourceCulture);
            }
        }
        
        public static string TX_Payroll {
            get {
                return ResourceManager.GetString("TX_Payroll", resourceCulture);
            }
        }
        
        public static string TX_PayrollReport {
            get {
                return ResourceManager.GetString("TX_PayrollReport", resourceCulture);
            }
        }
        
        public static string TX_PayrollSalaryCalculation {
            get {
                return ResourceManager.GetString("TX_PayrollSalaryCalculation", resourceCulture);
            }
        }
        
        public static string TX_PaytmDescription {
            get {
                return ResourceManager.GetString("TX_PaytmDescription", resourceCulture);
            }
        }
        
        public static string TX_PaytmPOSCard {
            get {
                return ResourceManager.GetString("TX_PaytmPOSCard", resourceCulture);
            }
        }
        
        public static string TX_Pcs {
            get {
                return ResourceManager.GetString("TX_Pcs", resourceCulture);
            }
        }
        
        public static string TX_Penalty {
            get {
                return ResourceManager.GetString("TX_Penalty", resourceCulture);
            }
        }
        
        public static string TX_Pending {
            get {
                return ResourceManager.GetString("TX_Pending", resourceCulture);
            }
        }
        
        public static string TX_PendingChangesSaveByTargetGroup {
            get {
                return ResourceManager.GetString("TX_PendingChangesSaveByTargetGroup", resourceCulture);
            }
        }
        
        public static string TX_PendingPurchaseRequisitions {
            get {
                return ResourceManager.GetString("TX_PendingPurchaseRequisitions", resourceCulture);
            }
        }
        
        public static string TX_Percent {
            get {
                return ResourceManager.GetString("TX_Percent", resourceCulture);
            }
        }
        
        public static string TX_PerDayWorkingHours {
            get {
                return ResourceManager.GetString("TX_PerDayWorkingHours", resourceCulture);
            }
        }
        
        public static string TX_Period {
            get {
                return ResourceManager.GetString("TX_Period", resourceCulture);
            }
        }
        
        public static string TX_PeriodColon {
            get {
                return ResourceManager.GetString("TX_PeriodColon", resourceCulture);
            }
        }
        
        public static string TX_PFContributionColon {
            get {
                return ResourceManager.GetString("TX_PFContributionColon", resourceCulture);
            }
        }
        
        public static string TX_Phone {
            get {
                return ResourceManager.GetString("TX_Phone", resourceCulture);
            }
        }
        
        public static string TX_Phone_2 {
            get {
                return ResourceManager.GetString("TX_Phone_2", resourceCulture);
            }
        }
        
        public static string TX_PhoneColon {
            get {
                return ResourceManager.GetString("TX_PhoneColon", resourceCulture);
            }
        }
        
        public static string TX_PhoneNumber {
            get {
                return ResourceManager.GetString("TX_PhoneNumber", resourceCulture);
            }
        }
        
        public static string TX_PhoneNumbers {
            get {
                return ResourceManager.GetString("TX_PhoneNumbers", resourceCulture);
            }
        }
        
        public static string TX_PickADateRangeAndPressSearchToLoadEveryModule {
            get {
                return ResourceManager.GetString("TX_PickADateRangeAndPressSearchToLoadEveryModule", resourceCulture);
            }
        }
        
        public static string TX_PineLabsDescription {
            get {
                return ResourceManager.GetString("TX_PineLabsDescription", resourceCulture);
            }
        }
        
        public static string TX_PineLabsWiredCom {
            get {
                return ResourceManager.GetString("TX_PineLabsWiredCom", resourceCulture);
            }
        }
        
        public static string TX_Pipeline {
            get {
                return ResourceManager.GetString("TX_Pipeline", resourceCulture);
            }
        }
        
        public static string TX_Placed {
            get {
                return ResourceManager.GetString("TX_Placed", resourceCulture);
            }
        }
        
        public static string TX_PlaceOfSupply {
            get {
                return ResourceManager.GetString("TX_PlaceOfSupply", resourceCulture);
            }
        }
        
        public static string TX_PlanAssignAndTrackStaffTasks {
            get {
                return ResourceManager.GetString("TX_PlanAssignAndTrackStaffTasks", resourceCulture);
            }
        }
        
        public static string TX_PleaseWaitWhileTheVideoLoads {
            get {
                return ResourceManager.GetString("TX_PleaseWaitWhileTheVideoLoads", resourceCulture);
            }
        }
        
        public static string TX_PlutusProgID {
            get {
                return ResourceManager.GetString("TX_PlutusProgID", resourceCulture);
            }
        }
        
        public static string TX_Points {
            get {
                return ResourceManager.GetString("TX_Points", resourceCulture);
            }
        }
        
        public static string TX_Policies {
            get {
                return ResourceManager.GetString("TX_Policies", resourceCulture);
            }
        }
        
        public static string TX_Port {
            get {
                return ResourceManager.GetString("TX_Port", resourceCulture);
            }
        }
        
        public static string TX_PosID {
            get {
                return ResourceManager.GetString("TX_PosID", resourceCulture);
            }
        }
        
        public static string TX_PosOrderTypes {
            get {
                return ResourceManager.GetString("TX_PosOrderTypes", resourceCulture);
            }
        }
        
        public static string TX_PostalCode {
            get {
                return ResourceManager.GetString("TX_PostalCode", resourceCulture);
            }
        }
        
        public static string TX_PostToJournal {
            get {
                return ResourceManager.GetString("TX_PostToJournal", resourceCulture);
            }
        }
        
        public static string TX_PoweredBy {
            get {
                return ResourceManager.GetString("TX_PoweredBy", resourceCulture);
            }
        }
        
        public static string TX_Premium {
            get {
                return ResourceManager.GetString("TX_Premium", resourceCulture);
            }
        }
        
        public static string TX_Preparing {
            get {
                return ResourceManager.GetString("TX_Preparing", resourceCulture);
            }
        }
        
        public static string TX_Present {
            get {
                return ResourceManager.GetString("TX_Present", resourceCulture);
            }
        }
        
        public static string TX_Preview {
            get {
                return ResourceManager.GetString("TX_Preview", resourceCulture);
            }
        }
        
        public static string TX_PreviousCounterOpenings {
            get {
                return ResourceManager.GetString("TX_PreviousCounterOpenings", resourceCulture);
            }
        }
        
        public static string TX_PreviousInvoiceDetails {
            get {
                return ResourceManager.GetString("TX_PreviousInvoiceDetails", resourceCulture);
            }
        }
        
        public static string TX_PreviousPage {
            get {
                return ResourceManager.GetString("TX_PreviousPage", resourceCulture);
            }
        }
        
        public static string TX_PreviousPaid {
            get {
                return ResourceManager.GetString("TX_PreviousPaid", resourceCulture);
            }
        }
        
        public static string TX_PreviousPurchases {
            get {
                return ResourceManager.GetString("TX_PreviousPurchases", resourceCulture);
            }
        }
        
        public static string TX_Price {
            get {
                return ResourceManager.GetString("TX_Price", resourceCulture);
            }
        }
        
        public static string TX_Price_2 {
            get {
                return ResourceManager.GetString("TX_Price_2", resourceCulture);
            }
        }
        
        public static string TX_PriceIncl {
            get {
                return ResourceManager.GetString("TX_PriceIncl", resourceCulture);
            }
        }
        
        public static string TX_PrimaryLocationId {
            get {
                return ResourceManager.GetString("TX_PrimaryLocationId", resourceCulture);
            }
        }
        
        public static string TX_Printer {
            get {
                return ResourceManager.GetString("TX_Printer", resourceCulture);
            }
        }
        
        public static string TX_PrintKot {
            get {
                return ResourceManager.GetString("TX_PrintKot", resourceCulture);
            }
        }
        
        public static string TX_PrintMode {
            get {
                return ResourceManager.GetString("TX_PrintMode", resourceCulture);
            }
        }
        
        public static string TX_PrintPreview {
            get {
                return ResourceManager.GetString("TX_PrintPreview", resourceCulture);
            }
        }
        
        public static string TX_PrintReport {
            get {
                return ResourceManager.GetString("TX_PrintReport", resourceCulture);
            }
        }
        
        public static string TX_PrintSettings {
            get {
                return ResourceManager.GetString("TX_PrintSettings", resourceCulture);
            }
        }
        
        public static string TX_PrintTemplates {
            get {
                return ResourceManager.GetString("TX_PrintTemplates", resourceCulture);
            }
        }
        
        public static string TX_Priority {
            get {
                return ResourceManager.GetString("TX_Priority", resourceCulture);
            }
        }
        
        public static string TX_ProcessingFeePercentage {
            get {
                return ResourceManager.GetString("TX_ProcessingFeePercentage", resourceCulture);
            }
        }
        
        public static string TX_ProductDetails {
            get {
                return ResourceManager.GetString("TX_ProductDetails", resourceCulture);
            }
        }
        
        public static string TX_ProductionCSID {
            get {
                return ResourceManager.GetString("TX_ProductionCSID", resourceCulture);
            }
        }
        
        public static string TX_ProductionExpence {
            get {
                return ResourceManager.GetString("TX_ProductionExpence", resourceCulture);
            }
        }
        
        public static string TX_ProductionIdDate {
            get {
                return ResourceManager.GetString("TX_ProductionIdDate", resourceCulture);
            }
        }
        
        public static string TX_ProductionLocation {
            get {
                return ResourceManager.GetString("TX_ProductionLocation", resourceCulture);
            }
        }
        
        public static string TX_ProductName {
            get {
                return ResourceManager.GetString("TX_ProductName", resourceCulture);
            }
        }
        
        public static string TX_ProfessionalTaxColon {
            get {
                return ResourceManager.GetString("TX_ProfessionalTaxColon", resourceCulture);
            }
        }
        
        public static string TX_ProfessionalTaxState {
            get {
                return ResourceManager.GetString("TX_ProfessionalTaxState", resourceCulture);
            }
        }
        
        public static string TX_Profile {
            get {
                return ResourceManager.GetString("TX_Profile", resourceCulture);
            }
        }
        
        public static string TX_Profit {
            get {
                return ResourceManager.GetString("TX_Profit", resourceCulture);
            }
        }
        
        public static string TX_Progress {
            get {
                return ResourceManager.GetString("TX_Progress", resourceCulture);
            }
        }
        
        public static string TX_PromotionLimit {
            get {
                return ResourceManager.GetString("TX_PromotionLimit", resourceCulture);
            }
        }
        
        public static string TX_ProvidentFund {
            get {
                return ResourceManager.GetString("TX_ProvidentFund", resourceCulture);
            }
        }
        
        public static string TX_Providers {
            get {
                return ResourceManager.GetString("TX_Providers", resourceCulture);
            }
        }
        
        public static string TX_PublicHoliday {
            get {
                return ResourceManager.GetString("TX_PublicHoliday", resourceCulture);
            }
        }
        
        public static string TX_PublicHolidays {
            get {
                return ResourceManager.GetString("TX_PublicHolidays", resourceCulture);
            }
        }
        
        public static string TX_Published {
            get {
                return ResourceManager.GetString("TX_Published", resourceCulture);
            }
        }
        
        public static string TX_PublishedOnShopify {
            get {
                return ResourceManager.GetString("TX_PublishedOnShopify", resourceCulture);
            }
        }
        
        public static string TX_PullFromShopify {
            get {
                return ResourceManager.GetString("TX_PullFromShopify", resourceCulture);
            }
        }
        
        public static string TX_PullsFormSubmissionsFromFacebookInstagramLeadAd {
            get {
                return ResourceManager.GetString("TX_PullsFormSubmissionsFromFacebookInstagramLeadAd", resourceCulture);
            }
        }
        
        public static string TX_Purchase {
            get {
                return ResourceManager.GetString("TX_Purchase", resourceCulture);
            }
        }
        
        public static string TX_PurchaseDetails {
            get {
                return ResourceManager.GetString("TX_PurchaseDetails", resourceCulture);
            }
        }
        
        public static string TX_PurchaseDiscountColon {
            get {
                return ResourceManager.GetString("TX_PurchaseDiscountColon", resourceCulture);
            }
        }
        
        public static string TX_PurchaseHistory {
            get {
                return ResourceManager.GetString("TX_PurchaseHistory", resourceCulture);
            }
        }
        
        public static string TX_PurchasePrice {
            get {
                return ResourceManager.GetString("TX_PurchasePrice", resourceCulture);
            }
        }
        
        public static string TX_PurchasePrice_2 {
            get {
                return ResourceManager.GetString("TX_PurchasePrice_2", resourceCulture);
            }
        }
        
        public static string TX_PurchasePriceWTax {
            get {
                return ResourceManager.GetString("TX_PurchasePriceWTax", resourceCulture);
            }
        }
        
        public static string TX_PurchaseReturnDiscountColon {
            get {
                return ResourceManager.GetString("TX_PurchaseReturnDiscountColon", resourceCulture);
            }
        }
        
        public static string TX_Purchases {
            get {
                return ResourceManager.GetString("TX_Purchases", resourceCulture);
            }
        }
        
        public static string TX_Px {
            get {
                return ResourceManager.GetString("TX_Px", resourceCulture);
            }
        }
        
        public static string TX_QRCode {
            get {
                return ResourceManager.GetString("TX_QRCode", resourceCulture);
            }
        }
        
        public static string TX_QRCodeFromDB {
            get {
                return ResourceManager.GetString("TX_QRCodeFromDB", resourceCulture);
            }
        }
        
        public static string TX_QRCodeUPI {
            get {
                return ResourceManager.GetString("TX_QRCodeUPI", resourceCulture);
            }
        }
        
        public static string TX_QRDB {
            get {
                return ResourceManager.GetString("TX_QRDB", resourceCulture);
            }
        }
        
        public static string TX_Qty {
            get {
                return ResourceManager.GetString("TX_Qty", resourceCulture);
            }
        }
        
        public static string TX_Qty_2 {
            get {
                return ResourceManager.GetString("TX_Qty_2", resourceCulture);
            }
        }
        
        public static string TX_QualificationColon {
            get {
                return ResourceManager.GetString("TX_QualificationColon", resourceCulture);
            }
        }
        
        public static string TX_Quantity {
            get {
                return ResourceManager.GetString("TX_Quantity", resourceCulture);
            }
        }
    }
}
