namespace ZendeRix.Properties.language {
    
    
    public partial class lang {
        
        public static string TX_Byproducts {
            get {
                return ResourceManager.GetString("TX_Byproducts", resourceCulture);
            }
        }
        
        public static string TX_ByProducts_2 {
            get {
                return ResourceManager.GetString("TX_ByProducts_2", resourceCulture);
            }
        }
        
        public static string TX_C1234 {
            get {
                return ResourceManager.GetString("TX_C1234", resourceCulture);
            }
        }
        
        public static string TX_CacheLimitMb {
            get {
                return ResourceManager.GetString("TX_CacheLimitMb", resourceCulture);
            }
        }
        
        public static string TX_CafeRestaurantCoffeeShopFoodTrucksBuffetPubsBar {
            get {
                return ResourceManager.GetString("TX_CafeRestaurantCoffeeShopFoodTrucksBuffetPubsBar", resourceCulture);
            }
        }
        
        public static string TX_CallsMeetingsAndTasksAssignedToYou {
            get {
                return ResourceManager.GetString("TX_CallsMeetingsAndTasksAssignedToYou", resourceCulture);
            }
        }
        
        public static string TX_CallsMeetingsAndTasksScheduledForYouOverdueFirs {
            get {
                return ResourceManager.GetString("TX_CallsMeetingsAndTasksScheduledForYouOverdueFirs", resourceCulture);
            }
        }
        
        public static string TX_Cancel {
            get {
                return ResourceManager.GetString("TX_Cancel", resourceCulture);
            }
        }
        
        public static string TX_Cancelled {
            get {
                return ResourceManager.GetString("TX_Cancelled", resourceCulture);
            }
        }
        
        public static string TX_CancelledItems {
            get {
                return ResourceManager.GetString("TX_CancelledItems", resourceCulture);
            }
        }
        
        public static string TX_CaptureContactDetailsOwnershipAndPipelineStatus {
            get {
                return ResourceManager.GetString("TX_CaptureContactDetailsOwnershipAndPipelineStatus", resourceCulture);
            }
        }
        
        public static string TX_Card {
            get {
                return ResourceManager.GetString("TX_Card", resourceCulture);
            }
        }
        
        public static string TX_Card_2 {
            get {
                return ResourceManager.GetString("TX_Card_2", resourceCulture);
            }
        }
        
        public static string TX_CardNo {
            get {
                return ResourceManager.GetString("TX_CardNo", resourceCulture);
            }
        }
        
        public static string TX_CardPayment {
            get {
                return ResourceManager.GetString("TX_CardPayment", resourceCulture);
            }
        }
        
        public static string TX_CardsShowLiveOverviewFromEachBranchSDatabaseCli {
            get {
                return ResourceManager.GetString("TX_CardsShowLiveOverviewFromEachBranchSDatabaseCli", resourceCulture);
            }
        }
        
        public static string TX_Cart {
            get {
                return ResourceManager.GetString("TX_Cart", resourceCulture);
            }
        }
        
        public static string TX_Cash {
            get {
                return ResourceManager.GetString("TX_Cash", resourceCulture);
            }
        }
        
        public static string TX_Cash_2 {
            get {
                return ResourceManager.GetString("TX_Cash_2", resourceCulture);
            }
        }
        
        public static string TX_Cash_3 {
            get {
                return ResourceManager.GetString("TX_Cash_3", resourceCulture);
            }
        }
        
        public static string TX_CashPaid {
            get {
                return ResourceManager.GetString("TX_CashPaid", resourceCulture);
            }
        }
        
        public static string TX_Cat {
            get {
                return ResourceManager.GetString("TX_Cat", resourceCulture);
            }
        }
        
        public static string TX_CatalogSale {
            get {
                return ResourceManager.GetString("TX_CatalogSale", resourceCulture);
            }
        }
        
        public static string TX_Categories {
            get {
                return ResourceManager.GetString("TX_Categories", resourceCulture);
            }
        }
        
        public static string TX_Category {
            get {
                return ResourceManager.GetString("TX_Category", resourceCulture);
            }
        }
        
        public static string TX_CategoryLabelAlign {
            get {
                return ResourceManager.GetString("TX_CategoryLabelAlign", resourceCulture);
            }
        }
        
        public static string TX_CategoryLabelAlignPorc {
            get {
                return ResourceManager.GetString("TX_CategoryLabelAlignPorc", resourceCulture);
            }
        }
        
        public static string TX_CccPaid {
            get {
                return ResourceManager.GetString("TX_CccPaid", resourceCulture);
            }
        }
        
        public static string TX_Center {
            get {
                return ResourceManager.GetString("TX_Center", resourceCulture);
            }
        }
        
        public static string TX_CentralDashboard {
            get {
                return ResourceManager.GetString("TX_CentralDashboard", resourceCulture);
            }
        }
        
        public static string TX_CentralSyncId {
            get {
                return ResourceManager.GetString("TX_CentralSyncId", resourceCulture);
            }
        }
        
        public static string TX_Ceo {
            get {
                return ResourceManager.GetString("TX_Ceo", resourceCulture);
            }
        }
        
        public static string TX_CertficateTemplate {
            get {
                return ResourceManager.GetString("TX_CertficateTemplate", resourceCulture);
            }
        }
        
        public static string TX_Cess {
            get {
                return ResourceManager.GetString("TX_Cess", resourceCulture);
            }
        }
        
        public static string TX_Cess_2 {
            get {
                return ResourceManager.GetString("TX_Cess_2", resourceCulture);
            }
        }
        
        public static string TX_CESSDescription {
            get {
                return ResourceManager.GetString("TX_CESSDescription", resourceCulture);
            }
        }
        
        public static string TX_CessMore {
            get {
                return ResourceManager.GetString("TX_CessMore", resourceCulture);
            }
        }
        
        public static string TX_Cgst {
            get {
                return ResourceManager.GetString("TX_Cgst", resourceCulture);
            }
        }
        
        public static string TX_Change {
            get {
                return ResourceManager.GetString("TX_Change", resourceCulture);
            }
        }
        
        public static string TX_ChangedBy {
            get {
                return ResourceManager.GetString("TX_ChangedBy", resourceCulture);
            }
        }
        
        public static string TX_ChangeImage {
            get {
                return ResourceManager.GetString("TX_ChangeImage", resourceCulture);
            }
        }
        
        public static string TX_ChangePayment {
            get {
                return ResourceManager.GetString("TX_ChangePayment", resourceCulture);
            }
        }
        
        public static string TX_ChangePaymentMethod {
            get {
                return ResourceManager.GetString("TX_ChangePaymentMethod", resourceCulture);
            }
        }
        
        public static string TX_ChangeQuantity {
            get {
                return ResourceManager.GetString("TX_ChangeQuantity", resourceCulture);
            }
        }
        
        public static string TX_ChangesApplyImmediatelyPressSaveToPersist {
            get {
                return ResourceManager.GetString("TX_ChangesApplyImmediatelyPressSaveToPersist", resourceCulture);
            }
        }
        
        public static string TX_Character {
            get {
                return ResourceManager.GetString("TX_Character", resourceCulture);
            }
        }
        
        public static string TX_Checkbox {
            get {
                return ResourceManager.GetString("TX_Checkbox", resourceCulture);
            }
        }
        
        public static string TX_CheckInCol {
            get {
                return ResourceManager.GetString("TX_CheckInCol", resourceCulture);
            }
        }
        
        public static string TX_CheckInDevice {
            get {
                return ResourceManager.GetString("TX_CheckInDevice", resourceCulture);
            }
        }
        
        public static string TX_CheckinDevice_2 {
            get {
                return ResourceManager.GetString("TX_CheckinDevice_2", resourceCulture);
            }
        }
        
        public static string TX_CheckingInterval {
            get {
                return ResourceManager.GetString("TX_CheckingInterval", resourceCulture);
            }
        }
        
        public static string TX_CheckInUpper {
            get {
                return ResourceManager.GetString("TX_CheckInUpper", resourceCulture);
            }
        }
        
        public static string TX_CheckOutCol {
            get {
                return ResourceManager.GetString("TX_CheckOutCol", resourceCulture);
            }
        }
        
        public static string TX_CheckoutDevice {
            get {
                return ResourceManager.GetString("TX_CheckoutDevice", resourceCulture);
            }
        }
        
        public static string TX_CheckOutDeviceID {
            get {
                return ResourceManager.GetString("TX_CheckOutDeviceID", resourceCulture);
            }
        }
        
        public static string TX_CheckOutUpper {
            get {
                return ResourceManager.GetString("TX_CheckOutUpper", resourceCulture);
            }
        }
        
        public static string TX_CheckRequest {
            get {
                return ResourceManager.GetString("TX_CheckRequest", resourceCulture);
            }
        }
        
        public static string TX_ChemicalsFoodAutomobilesPharmaceuticalsClothing {
            get {
                return ResourceManager.GetString("TX_ChemicalsFoodAutomobilesPharmaceuticalsClothing", resourceCulture);
            }
        }
        
        public static string TX_ChequeDate {
            get {
                return ResourceManager.GetString("TX_ChequeDate", resourceCulture);
            }
        }
        
        public static string TX_Cheques {
            get {
                return ResourceManager.GetString("TX_Cheques", resourceCulture);
            }
        }
        
        public static string TX_Chicken {
            get {
                return ResourceManager.GetString("TX_Chicken", resourceCulture);
            }
        }
        
        public static string TX_Child {
            get {
                return ResourceManager.GetString("TX_Child", resourceCulture);
            }
        }
        
        public static string TX_ChildPopupDescription {
            get {
                return ResourceManager.GetString("TX_ChildPopupDescription", resourceCulture);
            }
        }
        
        public static string TX_ChoosePackage {
            get {
                return ResourceManager.GetString("TX_ChoosePackage", resourceCulture);
            }
        }
        
        public static string TX_ChooseVariant {
            get {
                return ResourceManager.GetString("TX_ChooseVariant", resourceCulture);
            }
        }
        
        public static string TX_ChooseWherePelbeVanFitsForYou {
            get {
                return ResourceManager.GetString("TX_ChooseWherePelbeVanFitsForYou", resourceCulture);
            }
        }
        
        public static string TX_ChooseWherePelbeVanShouldStoreYourDataYouCanSetUpA {
            get {
                return ResourceManager.GetString("TX_ChooseWherePelbeVanShouldStoreYourDataYouCanSetUpA", resourceCulture);
            }
        }
        
        public static string TX_City {
            get {
                return ResourceManager.GetString("TX_City", resourceCulture);
            }
        }
        
        public static string TX_ClassicView {
            get {
                return ResourceManager.GetString("TX_ClassicView", resourceCulture);
            }
        }
        
        public static string TX_ClearCancelCurrentSelection {
            get {
                return ResourceManager.GetString("TX_ClearCancelCurrentSelection", resourceCulture);
            }
        }
        
        public static string TX_ClearDeviceLogsAfterSync {
            get {
                return ResourceManager.GetString("TX_ClearDeviceLogsAfterSync", resourceCulture);
            }
        }
        
        public static string TX_ClearSelectionTooltip {
            get {
                return ResourceManager.GetString("TX_ClearSelectionTooltip", resourceCulture);
            }
        }
        
        public static string TX_ClearWageTypeTooltip {
            get {
                return ResourceManager.GetString("TX_ClearWageTypeTooltip", resourceCulture);
            }
        }
        
        public static string TX_ClickAddLeadToCreateYourFirstLead {
            get {
                return ResourceManager.GetString("TX_ClickAddLeadToCreateYourFirstLead", resourceCulture);
            }
        }
        
        public static string TX_ChannelID {
            get {
                return ResourceManager.GetString("TX_ChannelID", resourceCulture);
            }
        }
        
        public static string TX_ClientID {
            get {
                return ResourceManager.GetString("TX_ClientID", resourceCulture);
            }
        }
        
        public static string TX_ClientSecret {
            get {
                return ResourceManager.GetString("TX_ClientSecret", resourceCulture);
            }
        }
        
        public static string TX_Close {
            get {
                return ResourceManager.GetString("TX_Close", resourceCulture);
            }
        }
        
        public static string TX_ClosedCounters {
            get {
                return ResourceManager.GetString("TX_ClosedCounters", resourceCulture);
            }
        }
        
        public static string TX_CloseShift {
            get {
                return ResourceManager.GetString("TX_CloseShift", resourceCulture);
            }
        }
        
        public static string TX_Closing {
            get {
                return ResourceManager.GetString("TX_Closing", resourceCulture);
            }
        }
        
        public static string TX_CloudSync {
            get {
                return ResourceManager.GetString("TX_CloudSync", resourceCulture);
            }
        }
        
        public static string TX_Code {
            get {
                return ResourceManager.GetString("TX_Code", resourceCulture);
            }
        }
        
        public static string TX_Code_2 {
            get {
                return ResourceManager.GetString("TX_Code_2", resourceCulture);
            }
        }
        
        public static string TX_CodeUid {
            get {
                return ResourceManager.GetString("TX_CodeUid", resourceCulture);
            }
        }
        
        public static string TX_Color {
            get {
                return ResourceManager.GetString("TX_Color", resourceCulture);
            }
        }
        
        public static string TX_Color_2 {
            get {
                return ResourceManager.GetString("TX_Color_2", resourceCulture);
            }
        }
        
        public static string TX_Colour {
            get {
                return ResourceManager.GetString("TX_Colour", resourceCulture);
            }
        }
        
        public static string TX_Columns {
            get {
                return ResourceManager.GetString("TX_Columns", resourceCulture);
            }
        }
        
        public static string TX_ColumnSettings {
            get {
                return ResourceManager.GetString("TX_ColumnSettings", resourceCulture);
            }
        }
        
        public static string TX_ColumnWidth {
            get {
                return ResourceManager.GetString("TX_ColumnWidth", resourceCulture);
            }
        }
        
        public static string TX_ComboPrice {
            get {
                return ResourceManager.GetString("TX_ComboPrice", resourceCulture);
            }
        }
        
        public static string TX_Commission {
            get {
                return ResourceManager.GetString("TX_Commission", resourceCulture);
            }
        }
        
        public static string TX_CommissionAccount {
            get {
                return ResourceManager.GetString("TX_CommissionAccount", resourceCulture);
            }
        }
        
        public static string TX_CommonName {
            get {
                return ResourceManager.GetString("TX_CommonName", resourceCulture);
            }
        }
        
        public static string TX_Company {
            get {
                return ResourceManager.GetString("TX_Company", resourceCulture);
            }
        }
        
        public static string TX_CompanyLeaves {
            get {
                return ResourceManager.GetString("TX_CompanyLeaves", resourceCulture);
            }
        }
        
        public static string TX_ComplaintDetails {
            get {
                return ResourceManager.GetString("TX_ComplaintDetails", resourceCulture);
            }
        }
        
        public static string TX_Complaints {
            get {
                return ResourceManager.GetString("TX_Complaints", resourceCulture);
            }
        }
        
        public static string TX_ComplaintStatusHistory {
            get {
                return ResourceManager.GetString("TX_ComplaintStatusHistory", resourceCulture);
            }
        }
        
        public static string TX_Completed {
            get {
                return ResourceManager.GetString("TX_Completed", resourceCulture);
            }
        }
        
        public static string TX_ComplianceCSID {
            get {
                return ResourceManager.GetString("TX_ComplianceCSID", resourceCulture);
            }
        }
        
        public static string TX_Components {
            get {
                return ResourceManager.GetString("TX_Components", resourceCulture);
            }
        }
        
        public static string TX_ComponentsOutline {
            get {
                return ResourceManager.GetString("TX_ComponentsOutline", resourceCulture);
            }
        }
        
        public static string TX_ComponentsVisibility {
            get {
                return ResourceManager.GetString("TX_ComponentsVisibility", resourceCulture);
            }
        }
        
        public static string TX_Confidence {
            get {
                return ResourceManager.GetString("TX_Confidence", resourceCulture);
            }
        }
        
        public static string TX_Confirm {
            get {
                return ResourceManager.GetString("TX_Confirm", resourceCulture);
            }
        }
        
        public static string TX_CongratulationsPelbeVanIsNowReadyToPowerYourBusine {
            get {
                return ResourceManager.GetString("TX_CongratulationsPelbeVanIsNowReadyToPowerYourBusine", resourceCulture);
            }
        }
        
        public static string TX_ConnectedToCloud {
            get {
                return ResourceManager.GetString("TX_ConnectedToCloud", resourceCulture);
            }
        }
        
        public static string TX_Connection {
            get {
                return ResourceManager.GetString("TX_Connection", resourceCulture);
            }
        }
        
        public static string TX_Contact {
            get {
                return ResourceManager.GetString("TX_Contact", resourceCulture);
            }
        }
        
        public static string TX_Contact918001070000ForAssistance {
            get {
                return ResourceManager.GetString("TX_Contact918001070000ForAssistance", resourceCulture);
            }
        }
        
        public static string TX_ContactInfo {
            get {
                return ResourceManager.GetString("TX_ContactInfo", resourceCulture);
            }
        }
        
        public static string TX_ContactPerson {
            get {
                return ResourceManager.GetString("TX_ContactPerson", resourceCulture);
            }
        }
        
        public static string TX_ContentAlignment {
            get {
                return ResourceManager.GetString("TX_ContentAlignment", resourceCulture);
            }
        }
        
        public static string TX_ContentPadding {
            get {
                return ResourceManager.GetString("TX_ContentPadding", resourceCulture);
            }
        }
        
        public static string TX_Continues {
            get {
                return ResourceManager.GetString("TX_Continues", resourceCulture);
            }
        }
        
        public static string TX_ControlWhichFieldsReceiveFocusAsYouTabThroughTh {
            get {
                return ResourceManager.GetString("TX_ControlWhichFieldsReceiveFocusAsYouTabThroughTh", resourceCulture);
            }
        }
        
        public static string TX_Converted {
            get {
                return ResourceManager.GetString("TX_Converted", resourceCulture);
            }
        }
        
        public static string TX_ConveyanceColon {
            get {
                return ResourceManager.GetString("TX_ConveyanceColon", resourceCulture);
            }
        }
        
        public static string TX_Cost {
            get {
                return ResourceManager.GetString("TX_Cost", resourceCulture);
            }
        }
        
        public static string TX_CostCenter {
            get {
                return ResourceManager.GetString("TX_CostCenter", resourceCulture);
            }
        }
        
        public static string TX_CostCentreDetails {
            get {
                return ResourceManager.GetString("TX_CostCentreDetails", resourceCulture);
            }
        }
        
        public static string TX_CostOrBuyingPrice {
            get {
                return ResourceManager.GetString("TX_CostOrBuyingPrice", resourceCulture);
            }
        }
        
        public static string TX_CostWithtax {
            get {
                return ResourceManager.GetString("TX_CostWithtax", resourceCulture);
            }
        }
        
        public static string TX_CostWTax {
            get {
                return ResourceManager.GetString("TX_CostWTax", resourceCulture);
            }
        }
        
        public static string TX_Count {
            get {
                return ResourceManager.GetString("TX_Count", resourceCulture);
            }
        }
        
        public static string TX_Counter {
            get {
                return ResourceManager.GetString("TX_Counter", resourceCulture);
            }
        }
        
        public static string TX_CounterClosingDescription {
            get {
                return ResourceManager.GetString("TX_CounterClosingDescription", resourceCulture);
            }
        }
        
        public static string TX_CounterOpening {
            get {
                return ResourceManager.GetString("TX_CounterOpening", resourceCulture);
            }
        }
        
        public static string TX_Country {
            get {
                return ResourceManager.GetString("TX_Country", resourceCulture);
            }
        }
        
        public static string TX_CountryName {
            get {
                return ResourceManager.GetString("TX_CountryName", resourceCulture);
            }
        }
        
        public static string TX_CouponCodeDescription {
            get {
                return ResourceManager.GetString("TX_CouponCodeDescription", resourceCulture);
            }
        }
        
        public static string TX_Cr {
            get {
                return ResourceManager.GetString("TX_Cr", resourceCulture);
            }
        }
        
        public static string TX_Create {
            get {
                return ResourceManager.GetString("TX_Create", resourceCulture);
            }
        }
        
        public static string TX_CreatedBy {
            get {
                return ResourceManager.GetString("TX_CreatedBy", resourceCulture);
            }
        }
        
        public static string TX_CreateJobCardType {
            get {
                return ResourceManager.GetString("TX_CreateJobCardType", resourceCulture);
            }
        }
        
        public static string TX_CreateNewDatabase {
            get {
                return ResourceManager.GetString("TX_CreateNewDatabase", resourceCulture);
            }
        }
        
        public static string TX_CreatePower {
            get {
                return ResourceManager.GetString("TX_CreatePower", resourceCulture);
            }
        }
        
        public static string TX_Credit {
            get {
                return ResourceManager.GetString("TX_Credit", resourceCulture);
            }
        }
        
        public static string TX_CreditAccount {
            get {
                return ResourceManager.GetString("TX_CreditAccount", resourceCulture);
            }
        }
        
        public static string TX_CreditCr {
            get {
                return ResourceManager.GetString("TX_CreditCr", resourceCulture);
            }
        }
        
        public static string TX_CreditLimitAmount {
            get {
                return ResourceManager.GetString("TX_CreditLimitAmount", resourceCulture);
            }
        }
        
        public static string TX_CreditLimitExceeded {
            get {
                return ResourceManager.GetString("TX_CreditLimitExceeded", resourceCulture);
            }
        }
        
        public static string TX_Crm {
            get {
                return ResourceManager.GetString("TX_Crm", resourceCulture);
            }
        }
        
        public static string TX_Cst {
            get {
                return ResourceManager.GetString("TX_Cst", resourceCulture);
            }
        }
        
        public static string TX_CtrlB {
            get {
                return ResourceManager.GetString("TX_CtrlB", resourceCulture);
            }
        }
        
        public static string TX_CtrlN {
            get {
                return ResourceManager.GetString("TX_CtrlN", resourceCulture);
            }
        }
        
        public static string TX_Cubic {
            get {
                return ResourceManager.GetString("TX_Cubic", resourceCulture);
            }
        }
        
        public static string TX_CumulativeQty {
            get {
                return ResourceManager.GetString("TX_CumulativeQty", resourceCulture);
            }
        }
        
        public static string TX_CurrencyConverterToolProvidesForeignExchangeRat {
            get {
                return ResourceManager.GetString("TX_CurrencyConverterToolProvidesForeignExchangeRat", resourceCulture);
            }
        }
        
        public static string TX_CurrencyFinancialYear {
            get {
                return ResourceManager.GetString("TX_CurrencyFinancialYear", resourceCulture);
            }
        }
        
        public static string TX_CurrencyIso4217Code {
            get {
                return ResourceManager.GetString("TX_CurrencyIso4217Code", resourceCulture);
            }
        }
        
        public static string TX_Current {
            get {
                return ResourceManager.GetString("TX_Current", resourceCulture);
            }
        }
        
        public static string TX_CurrentOnGoingTask {
            get {
                return ResourceManager.GetString("TX_CurrentOnGoingTask", resourceCulture);
            }
        }
        
        public static string TX_CurrentStatusAndProgress {
            get {
                return ResourceManager.GetString("TX_CurrentStatusAndProgress", resourceCulture);
            }
        }
        
        public static string TX_Custom {
            get {
                return ResourceManager.GetString("TX_Custom", resourceCulture);
            }
        }
        
        public static string TX_Customer {
            get {
                return ResourceManager.GetString("TX_Customer", resourceCulture);
            }
        }
        
        public static string TX_CustomerCart {
            get {
                return ResourceManager.GetString("TX_CustomerCart", resourceCulture);
            }
        }
        
        public static string TX_CustomerGroups {
            get {
                return ResourceManager.GetString("TX_CustomerGroups", resourceCulture);
            }
        }
        
        public static string TX_CustomerName {
            get {
                return ResourceManager.GetString("TX_CustomerName", resourceCulture);
            }
        }
        
        public static string TX_CustomerName_2 {
            get {
                return ResourceManager.GetString("TX_CustomerName_2", resourceCulture);
            }
        }
        
        public static string TX_CustomerNotSelected {
            get {
                return ResourceManager.GetString("TX_CustomerNotSelected", resourceCulture);
            }
        }
        
        public static string TX_CustomerRoute {
            get {
                return ResourceManager.GetString("TX_CustomerRoute", resourceCulture);
            }
        }
        
        public static string TX_CustomText {
            get {
                return ResourceManager.GetString("TX_CustomText", resourceCulture);
            }
        }
        
        public static string TX_DailyClosing {
            get {
                return ResourceManager.GetString("TX_DailyClosing", resourceCulture);
            }
        }
        
        public static string TX_DailyRate {
            get {
                return ResourceManager.GetString("TX_DailyRate", resourceCulture);
            }
        }
        
        public static string TX_DailySalesDescription {
            get {
                return ResourceManager.GetString("TX_DailySalesDescription", resourceCulture);
            }
        }
        
        public static string TX_Dashboard {
            get {
                return ResourceManager.GetString("TX_Dashboard", resourceCulture);
            }
        }
        
        public static string TX_Data {
            get {
                return ResourceManager.GetString("TX_Data", resourceCulture);
            }
        }
        
        public static string TX_Data1 {
            get {
                return ResourceManager.GetString("TX_Data1", resourceCulture);
            }
        }
        
        public static string TX_Data2 {
            get {
                return ResourceManager.GetString("TX_Data2", resourceCulture);
            }
        }
        
        public static string TX_Database {
            get {
                return ResourceManager.GetString("TX_Database", resourceCulture);
            }
        }
        
        public static string TX_DatabaseConfiguration {
            get {
                return ResourceManager.GetString("TX_DatabaseConfiguration", resourceCulture);
            }
        }
        
        public static string TX_DatabaseQuery {
            get {
                return ResourceManager.GetString("TX_DatabaseQuery", resourceCulture);
            }
        }
        
        public static string TX_DatabaseSyc {
            get {
                return ResourceManager.GetString("TX_DatabaseSyc", resourceCulture);
            }
        }
        
        public static string TX_DataTable1 {
            get {
                return ResourceManager.GetString("TX_DataTable1", resourceCulture);
            }
        }
        
        public static string TX_DataTable2 {
            get {
                return ResourceManager.GetString("TX_DataTable2", resourceCulture);
            }
        }
        
        public static string TX_DataTable3 {
            get {
                return ResourceManager.GetString("TX_DataTable3", resourceCulture);
            }
        }
        
        public static string TX_DataTable4 {
            get {
                return ResourceManager.GetString("TX_DataTable4", resourceCulture);
            }
        }
        
        public static string TX_Date {
            get {
                return ResourceManager.GetString("TX_Date", resourceCulture);
            }
        }
        
        public static string TX_Date_2 {
            get {
                return ResourceManager.GetString("TX_Date_2", resourceCulture);
            }
        }
        
        public static string TX_DateFrom {
            get {
                return ResourceManager.GetString("TX_DateFrom", resourceCulture);
            }
        }
        
        public static string TX_DateOfBirth {
            get {
                return ResourceManager.GetString("TX_DateOfBirth", resourceCulture);
            }
        }
        
        public static string TX_DateOfJoinColon {
            get {
                return ResourceManager.GetString("TX_DateOfJoinColon", resourceCulture);
            }
        }
        
        public static string TX_DateOfJoining {
            get {
                return ResourceManager.GetString("TX_DateOfJoining", resourceCulture);
            }
        }
        
        public static string TX_Dates {
            get {
                return ResourceManager.GetString("TX_Dates", resourceCulture);
            }
        }
        
        public static string TX_DateStatus {
            get {
                return ResourceManager.GetString("TX_DateStatus", resourceCulture);
            }
        }
        
        public static string TX_DateTo {
            get {
                return ResourceManager.GetString("TX_DateTo", resourceCulture);
            }
        }
        
        public static string TX_Day {
            get {
                return ResourceManager.GetString("TX_Day", resourceCulture);
            }
        }
        
        public static string TX_Day_2 {
            get {
                return ResourceManager.GetString("TX_Day_2", resourceCulture);
            }
        }
        
        public static string TX_Days {
            get {
                return ResourceManager.GetString("TX_Days", resourceCulture);
            }
        }
        
        public static string TX_DaysRemaining {
            get {
                return ResourceManager.GetString("TX_DaysRemaining", resourceCulture);
            }
        }
        
        public static string TX_DbAndOr {
            get {
                return ResourceManager.GetString("TX_DbAndOr", resourceCulture);
            }
        }
        
        public static string TX_Deadline {
            get {
                return ResourceManager.GetString("TX_Deadline", resourceCulture);
            }
        }
        
        public static string TX_DeadLine_2 {
            get {
                return ResourceManager.GetString("TX_DeadLine_2", resourceCulture);
            }
        }
        
        public static string TX_DeadSKUs {
            get {
                return ResourceManager.GetString("TX_DeadSKUs", resourceCulture);
            }
        }
        
        public static string TX_DeadStock {
            get {
                return ResourceManager.GetString("TX_DeadStock", resourceCulture);
            }
        }
        
        public static string TX_Deals {
            get {
                return ResourceManager.GetString("TX_Deals", resourceCulture);
            }
        }
        
        public static string TX_DearnessAllowanceColon {
            get {
                return ResourceManager.GetString("TX_DearnessAllowanceColon", resourceCulture);
            }
        }
        
        public static string TX_Debit {
            get {
                return ResourceManager.GetString("TX_Debit", resourceCulture);
            }
        }
        
        public static string TX_DebitCredit {
            get {
                return ResourceManager.GetString("TX_DebitCredit", resourceCulture);
            }
        }
        
        public static string TX_DebitDr {
            get {
                return ResourceManager.GetString("TX_DebitDr", resourceCulture);
            }
        }
        
        public static string TX_DebugTools {
            get {
                return ResourceManager.GetString("TX_DebugTools", resourceCulture);
            }
        }
        
        public static string TX_December {
            get {
                return ResourceManager.GetString("TX_December", resourceCulture);
            }
        }
        
        public static string TX_Deductions {
            get {
                return ResourceManager.GetString("TX_Deductions", resourceCulture);
            }
        }
        
        public static string TX_Default {
            get {
                return ResourceManager.GetString("TX_Default", resourceCulture);
            }
        }
        
        public static string TX_DefaultCountryCode {
            get {
                return ResourceManager.GetString("TX_DefaultCountryCode", resourceCulture);
            }
        }
        
        public static string TX_DefaultLeft {
            get {
                return ResourceManager.GetString("TX_DefaultLeft", resourceCulture);
            }
        }
        
        public static string TX_DefaultTaxPercentage {
            get {
                return ResourceManager.GetString("TX_DefaultTaxPercentage", resourceCulture);
            }
        }
        
        public static string TX_DefaultTaxRate {
            get {
                return ResourceManager.GetString("TX_DefaultTaxRate", resourceCulture);
            }
        }
        
        public static string TX_Delivery {
            get {
                return ResourceManager.GetString("TX_Delivery", resourceCulture);
            }
        }
        
        public static string TX_DeliveryFee {
            get {
                return ResourceManager.GetString("TX_DeliveryFee", resourceCulture);
            }
        }
        
        public static string TX_DeliveryNoteDescription {
            get {
                return ResourceManager.GetString("TX_DeliveryNoteDescription", resourceCulture);
            }
        }
        
        public static string TX_Department {
            get {
                return ResourceManager.GetString("TX_Department", resourceCulture);
            }
        }
        
        public static string TX_Dept {
            get {
                return ResourceManager.GetString("TX_Dept", resourceCulture);
            }
        }
        
        public static string TX_Dept_2 {
            get {
                return ResourceManager.GetString("TX_Dept_2", resourceCulture);
            }
        }
        
        public static string TX_Desc_1000 {
            get {
                return ResourceManager.GetString("TX_Desc_1000", resourceCulture);
            }
        }
        
        public static string TX_Desc_10000 {
            get {
                return ResourceManager.GetString("TX_Desc_10000", resourceCulture);
            }
        }
        
        public static string TX_Desc_10010 {
            get {
                return ResourceManager.GetString("TX_Desc_10010", resourceCulture);
            }
        }
        
        public static string TX_Desc_10020 {
            get {
                return ResourceManager.GetString("TX_Desc_10020", resourceCulture);
            }
        }
        
        public static string TX_Desc_10040 {
            get {
                return ResourceManager.GetString("TX_Desc_10040", resourceCulture);
            }
        }
        
        public static string TX_Desc_10070 {
            get {
                return ResourceManager.GetString("TX_Desc_10070", resourceCulture);
            }
        }
        
        public static string TX_Desc_10080 {
            get {
                return ResourceManager.GetString("TX_Desc_10080", resourceCulture);
            }
        }
        
        public static string TX_Desc_1010 {
            get {
                return ResourceManager.GetString("TX_Desc_1010", resourceCulture);
            }
        }
        
        public static string TX_Desc_10250 {
            get {
                return ResourceManager.GetString("TX_Desc_10250", resourceCulture);
            }
        }
        
        public static string TX_Desc_10270 {
            get {
                return ResourceManager.GetString("TX_Desc_10270", resourceCulture);
            }
        }
        
        public static string TX_Desc_10290 {
            get {
                return ResourceManager.GetString("TX_Desc_10290", resourceCulture);
            }
        }
    }
}
