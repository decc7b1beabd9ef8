namespace ZendeRix.Properties.language {
    public partial class lang {

        public static string TX_EnableCostCenterTracking {
            get {
                return ResourceManager.GetString("TX_EnableCostCenterTracking", resourceCulture);
            }
        }
        
        public static string TX_EnableCustomerCreditLimit {
            get {
                return ResourceManager.GetString("TX_EnableCustomerCreditLimit", resourceCulture);
            }
        }
        
        public static string TX_EnableEWayBillTooltip {
            get {
                return ResourceManager.GetString("TX_EnableEWayBillTooltip", resourceCulture);
            }
        }
        
        public static string TX_EnableItem {
            get {
                return ResourceManager.GetString("TX_EnableItem", resourceCulture);
            }
        }
        
        public static string TX_EnablePointBasedCommissionForAgents {
            get {
                return ResourceManager.GetString("TX_EnablePointBasedCommissionForAgents", resourceCulture);
            }
        }
        
        public static string TX_EnablePointBasedCommissionForStaff {
            get {
                return ResourceManager.GetString("TX_EnablePointBasedCommissionForStaff", resourceCulture);
            }
        }
        
        public static string TX_Encode {
            get {
                return ResourceManager.GetString("TX_Encode", resourceCulture);
            }
        }
        
        public static string TX_End {
            get {
                return ResourceManager.GetString("TX_End", resourceCulture);
            }
        }
        
        public static string TX_EndDate {
            get {
                return ResourceManager.GetString("TX_EndDate", resourceCulture);
            }
        }
        
        public static string TX_EndingDate {
            get {
                return ResourceManager.GetString("TX_EndingDate", resourceCulture);
            }
        }
        
        public static string TX_EndingTime {
            get {
                return ResourceManager.GetString("TX_EndingTime", resourceCulture);
            }
        }
        
        public static string TX_EnterATitleForTheNewJobCardCategory {
            get {
                return ResourceManager.GetString("TX_EnterATitleForTheNewJobCardCategory", resourceCulture);
            }
        }
        
        public static string TX_EnterPasswordToContinue {
            get {
                return ResourceManager.GetString("TX_EnterPasswordToContinue", resourceCulture);
            }
        }
        
        public static string TX_EnterTheStaffCredentialsForThisBranch {
            get {
                return ResourceManager.GetString("TX_EnterTheStaffCredentialsForThisBranch", resourceCulture);
            }
        }
        
        public static string TX_EntryDate {
            get {
                return ResourceManager.GetString("TX_EntryDate", resourceCulture);
            }
        }
        
        public static string TX_EntryId {
            get {
                return ResourceManager.GetString("TX_EntryId", resourceCulture);
            }
        }
        
        public static string TX_ErrorQueries {
            get {
                return ResourceManager.GetString("TX_ErrorQueries", resourceCulture);
            }
        }
        
        public static string TX_ESIContributionColon {
            get {
                return ResourceManager.GetString("TX_ESIContributionColon", resourceCulture);
            }
        }
        
        public static string TX_Essl {
            get {
                return ResourceManager.GetString("TX_Essl", resourceCulture);
            }
        }
        
        public static string TX_EstablishAProductionProcess {
            get {
                return ResourceManager.GetString("TX_EstablishAProductionProcess", resourceCulture);
            }
        }
        
        public static string TX_EstDate {
            get {
                return ResourceManager.GetString("TX_EstDate", resourceCulture);
            }
        }
        
        public static string TX_Estimate {
            get {
                return ResourceManager.GetString("TX_Estimate", resourceCulture);
            }
        }
        
        public static string TX_EstimateItems {
            get {
                return ResourceManager.GetString("TX_EstimateItems", resourceCulture);
            }
        }
        
        public static string TX_EstimateNo {
            get {
                return ResourceManager.GetString("TX_EstimateNo", resourceCulture);
            }
        }
        
        public static string TX_EstimateOrderSalesInventorySettings {
            get {
                return ResourceManager.GetString("TX_EstimateOrderSalesInventorySettings", resourceCulture);
            }
        }
        
        public static string TX_Evdavex {
            get {
                return ResourceManager.GetString("TX_Evdavex", resourceCulture);
            }
        }
        
        public static string TX_Every {
            get {
                return ResourceManager.GetString("TX_Every", resourceCulture);
            }
        }
        
        public static string TX_EWay {
            get {
                return ResourceManager.GetString("TX_EWay", resourceCulture);
            }
        }
        
        public static string TX_EWayBill {
            get {
                return ResourceManager.GetString("TX_EWayBill", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCredentials {
            get {
                return ResourceManager.GetString("TX_EWayBillCredentials", resourceCulture);
            }
        }
        
        public static string TX_EWBApiCredentials {
            get {
                return ResourceManager.GetString("TX_EWBApiCredentials", resourceCulture);
            }
        }
        
        public static string TX_EWBClientId {
            get {
                return ResourceManager.GetString("TX_EWBClientId", resourceCulture);
            }
        }
        
        public static string TX_EWBClientSecret {
            get {
                return ResourceManager.GetString("TX_EWBClientSecret", resourceCulture);
            }
        }
        
        public static string TX_EWBPublicKey {
            get {
                return ResourceManager.GetString("TX_EWBPublicKey", resourceCulture);
            }
        }
        
        public static string TX_EWBApiBaseUrl {
            get {
                return ResourceManager.GetString("TX_EWBApiBaseUrl", resourceCulture);
            }
        }
        
        public static string TX_EWayBillHelp {
            get {
                return ResourceManager.GetString("TX_EWayBillHelp", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaTitle {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaTitle", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaIntro {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaIntro", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaSettings {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaSettings", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaSeller {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaSeller", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaCustomer {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaCustomer", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaHsn {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaHsn", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaDistance {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaDistance", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaVehicle {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaVehicle", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaNote {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaNote", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaIntroTransfer {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaIntroTransfer", resourceCulture);
            }
        }
        
        public static string TX_EWayBillCriteriaLocation {
            get {
                return ResourceManager.GetString("TX_EWayBillCriteriaLocation", resourceCulture);
            }
        }
        
        public static string TX_EWBPasswordOptional {
            get {
                return ResourceManager.GetString("TX_EWBPasswordOptional", resourceCulture);
            }
        }
        
        public static string TX_EWBUsernameOptional {
            get {
                return ResourceManager.GetString("TX_EWBUsernameOptional", resourceCulture);
            }
        }
        
        public static string TX_ExcessOfExpenditureOverIncome {
            get {
                return ResourceManager.GetString("TX_ExcessOfExpenditureOverIncome", resourceCulture);
            }
        }
        
        public static string TX_ExcessOfIncomeOverExpenditure {
            get {
                return ResourceManager.GetString("TX_ExcessOfIncomeOverExpenditure", resourceCulture);
            }
        }
        
        public static string TX_ExcludeTax {
            get {
                return ResourceManager.GetString("TX_ExcludeTax", resourceCulture);
            }
        }
        
        public static string TX_ExistingDatabases {
            get {
                return ResourceManager.GetString("TX_ExistingDatabases", resourceCulture);
            }
        }
        
        public static string TX_Exp {
            get {
                return ResourceManager.GetString("TX_Exp", resourceCulture);
            }
        }
        
        public static string TX_Exp_2 {
            get {
                return ResourceManager.GetString("TX_Exp_2", resourceCulture);
            }
        }
        
        public static string TX_Expense {
            get {
                return ResourceManager.GetString("TX_Expense", resourceCulture);
            }
        }
        
        public static string TX_ExpenseEntry {
            get {
                return ResourceManager.GetString("TX_ExpenseEntry", resourceCulture);
            }
        }
        
        public static string TX_Expenses {
            get {
                return ResourceManager.GetString("TX_Expenses", resourceCulture);
            }
        }
        
        public static string TX_ExpireDate {
            get {
                return ResourceManager.GetString("TX_ExpireDate", resourceCulture);
            }
        }
        
        public static string TX_ExpiryDate {
            get {
                return ResourceManager.GetString("TX_ExpiryDate", resourceCulture);
            }
        }
        
        public static string TX_ExportExcel {
            get {
                return ResourceManager.GetString("TX_ExportExcel", resourceCulture);
            }
        }
        
        public static string TX_ExportOptions {
            get {
                return ResourceManager.GetString("TX_ExportOptions", resourceCulture);
            }
        }
        
        public static string TX_ExtendAdditionalTime {
            get {
                return ResourceManager.GetString("TX_ExtendAdditionalTime", resourceCulture);
            }
        }
        
        public static string TX_ExtraDetails {
            get {
                return ResourceManager.GetString("TX_ExtraDetails", resourceCulture);
            }
        }
        
        public static string TX_F2 {
            get {
                return ResourceManager.GetString("TX_F2", resourceCulture);
            }
        }
        
        public static string TX_F3 {
            get {
                return ResourceManager.GetString("TX_F3", resourceCulture);
            }
        }
        
        public static string TX_F7 {
            get {
                return ResourceManager.GetString("TX_F7", resourceCulture);
            }
        }
        
        public static string TX_F8 {
            get {
                return ResourceManager.GetString("TX_F8", resourceCulture);
            }
        }
        
        public static string TX_Facebook {
            get {
                return ResourceManager.GetString("TX_Facebook", resourceCulture);
            }
        }
        
        public static string TX_February {
            get {
                return ResourceManager.GetString("TX_February", resourceCulture);
            }
        }
        
        public static string TX_FileName {
            get {
                return ResourceManager.GetString("TX_FileName", resourceCulture);
            }
        }
        
        public static string TX_FillEmptySpaceVertically {
            get {
                return ResourceManager.GetString("TX_FillEmptySpaceVertically", resourceCulture);
            }
        }
        
        public static string TX_FillTheFormAndClickAdd {
            get {
                return ResourceManager.GetString("TX_FillTheFormAndClickAdd", resourceCulture);
            }
        }
        
        public static string TX_FillVertically {
            get {
                return ResourceManager.GetString("TX_FillVertically", resourceCulture);
            }
        }
        
        public static string TX_Filter {
            get {
                return ResourceManager.GetString("TX_Filter", resourceCulture);
            }
        }
        
        public static string TX_FilterByType {
            get {
                return ResourceManager.GetString("TX_FilterByType", resourceCulture);
            }
        }
        
        public static string TX_FinalBalance {
            get {
                return ResourceManager.GetString("TX_FinalBalance", resourceCulture);
            }
        }
        
        public static string TX_Finance {
            get {
                return ResourceManager.GetString("TX_Finance", resourceCulture);
            }
        }
        
        public static string TX_FinanceAmount {
            get {
                return ResourceManager.GetString("TX_FinanceAmount", resourceCulture);
            }
        }
        
        public static string TX_Financials {
            get {
                return ResourceManager.GetString("TX_Financials", resourceCulture);
            }
        }
        
        public static string TX_FindDuplicates {
            get {
                return ResourceManager.GetString("TX_FindDuplicates", resourceCulture);
            }
        }
        
        public static string TX_FindOrSelectAProduct {
            get {
                return ResourceManager.GetString("TX_FindOrSelectAProduct", resourceCulture);
            }
        }
        
        public static string TX_FindTheProduct {
            get {
                return ResourceManager.GetString("TX_FindTheProduct", resourceCulture);
            }
        }
        
        public static string TX_Finished {
            get {
                return ResourceManager.GetString("TX_Finished", resourceCulture);
            }
        }
        
        public static string TX_FirstHalf {
            get {
                return ResourceManager.GetString("TX_FirstHalf", resourceCulture);
            }
        }
        
        public static string TX_FirstPage {
            get {
                return ResourceManager.GetString("TX_FirstPage", resourceCulture);
            }
        }
        
        public static string TX_FirstPageOnly {
            get {
                return ResourceManager.GetString("TX_FirstPageOnly", resourceCulture);
            }
        }
        
        public static string TX_Fixed {
            get {
                return ResourceManager.GetString("TX_Fixed", resourceCulture);
            }
        }
        
        public static string TX_FixedRows {
            get {
                return ResourceManager.GetString("TX_FixedRows", resourceCulture);
            }
        }
        
        public static string TX_FixedText {
            get {
                return ResourceManager.GetString("TX_FixedText", resourceCulture);
            }
        }
        
        public static string TX_FixedType {
            get {
                return ResourceManager.GetString("TX_FixedType", resourceCulture);
            }
        }
        
        public static string TX_Flipkart {
            get {
                return ResourceManager.GetString("TX_Flipkart", resourceCulture);
            }
        }
        
        public static string TX_FollowUp {
            get {
                return ResourceManager.GetString("TX_FollowUp", resourceCulture);
            }
        }
        
        public static string TX_FollowUsOn {
            get {
                return ResourceManager.GetString("TX_FollowUsOn", resourceCulture);
            }
        }
        
        public static string TX_FontFamily {
            get {
                return ResourceManager.GetString("TX_FontFamily", resourceCulture);
            }
        }
        
        public static string TX_FontSize {
            get {
                return ResourceManager.GetString("TX_FontSize", resourceCulture);
            }
        }
        
        public static string TX_FontStyle {
            get {
                return ResourceManager.GetString("TX_FontStyle", resourceCulture);
            }
        }
        
        public static string TX_FooterTextPosition {
            get {
                return ResourceManager.GetString("TX_FooterTextPosition", resourceCulture);
            }
        }
        
        public static string TX_ForAFreshShopWeLlCreateAnEmptyDatabaseAndCloneT {
            get {
                return ResourceManager.GetString("TX_ForAFreshShopWeLlCreateAnEmptyDatabaseAndCloneT", resourceCulture);
            }
        }
        
        public static string TX_ForceAddItemDescription {
            get {
                return ResourceManager.GetString("TX_ForceAddItemDescription", resourceCulture);
            }
        }
        
        public static string TX_ForecastCredit {
            get {
                return ResourceManager.GetString("TX_ForecastCredit", resourceCulture);
            }
        }
        
        public static string TX_ForecastDebit {
            get {
                return ResourceManager.GetString("TX_ForecastDebit", resourceCulture);
            }
        }
        
        public static string TX_ForecastedBalance {
            get {
                return ResourceManager.GetString("TX_ForecastedBalance", resourceCulture);
            }
        }
        
        public static string TX_Formats {
            get {
                return ResourceManager.GetString("TX_Formats", resourceCulture);
            }
        }
        
        public static string TX_FoundExclaim {
            get {
                return ResourceManager.GetString("TX_FoundExclaim", resourceCulture);
            }
        }
        
        public static string TX_Free {
            get {
                return ResourceManager.GetString("TX_Free", resourceCulture);
            }
        }
        
        public static string TX_FreeZone {
            get {
                return ResourceManager.GetString("TX_FreeZone", resourceCulture);
            }
        }
        
        public static string TX_Freight {
            get {
                return ResourceManager.GetString("TX_Freight", resourceCulture);
            }
        }
        
        public static string TX_Freight_2 {
            get {
                return ResourceManager.GetString("TX_Freight_2", resourceCulture);
            }
        }
        
        public static string TX_Freight_3 {
            get {
                return ResourceManager.GetString("TX_Freight_3", resourceCulture);
            }
        }
        
        public static string TX_FrequentlyAccessedMenus {
            get {
                return ResourceManager.GetString("TX_FrequentlyAccessedMenus", resourceCulture);
            }
        }
        
        public static string TX_Fri {
            get {
                return ResourceManager.GetString("TX_Fri", resourceCulture);
            }
        }
        
        public static string TX_FridayColon {
            get {
                return ResourceManager.GetString("TX_FridayColon", resourceCulture);
            }
        }
        
        public static string TX_Fromd {
            get {
                return ResourceManager.GetString("TX_Fromd", resourceCulture);
            }
        }
        
        public static string TX_FromDB {
            get {
                return ResourceManager.GetString("TX_FromDB", resourceCulture);
            }
        }
        
        public static string TX_FullScreen {
            get {
                return ResourceManager.GetString("TX_FullScreen", resourceCulture);
            }
        }
        
        public static string TX_FyStartDay131 {
            get {
                return ResourceManager.GetString("TX_FyStartDay131", resourceCulture);
            }
        }
        
        public static string TX_FyStartMonth112 {
            get {
                return ResourceManager.GetString("TX_FyStartMonth112", resourceCulture);
            }
        }
        
        public static string TX_Nordatia {
            get {
                return ResourceManager.GetString("TX_Nordatia", resourceCulture);
            }
        }
        
        public static string TX_GeideaCallbackUrl {
            get {
                return ResourceManager.GetString("TX_GeideaCallbackUrl", resourceCulture);
            }
        }
        
        public static string TX_GeideaCardCheckout {
            get {
                return ResourceManager.GetString("TX_GeideaCardCheckout", resourceCulture);
            }
        }
        
        public static string TX_GeideaCurrency {
            get {
                return ResourceManager.GetString("TX_GeideaCurrency", resourceCulture);
            }
        }
        
        public static string TX_GeideaDescription {
            get {
                return ResourceManager.GetString("TX_GeideaDescription", resourceCulture);
            }
        }
        
        public static string TX_GeideaRegion {
            get {
                return ResourceManager.GetString("TX_GeideaRegion", resourceCulture);
            }
        }
        
        public static string TX_GenderColon {
            get {
                return ResourceManager.GetString("TX_GenderColon", resourceCulture);
            }
        }
        
        public static string TX_GiftCardMandatory {
            get {
                return ResourceManager.GetString("TX_GiftCardMandatory", resourceCulture);
            }
        }
        
        public static string TX_GmailAppPasswordIntro {
            get {
                return ResourceManager.GetString("TX_GmailAppPasswordIntro", resourceCulture);
            }
        }
        
        public static string TX_GmailAppPasswordTitle {
            get {
                return ResourceManager.GetString("TX_GmailAppPasswordTitle", resourceCulture);
            }
        }
        
        public static string TX_GmailFromAddressLine {
            get {
                return ResourceManager.GetString("TX_GmailFromAddressLine", resourceCulture);
            }
        }
        
        public static string TX_GmailHelpTooltip {
            get {
                return ResourceManager.GetString("TX_GmailHelpTooltip", resourceCulture);
            }
        }
        
        public static string TX_GmailHostLine {
            get {
                return ResourceManager.GetString("TX_GmailHostLine", resourceCulture);
            }
        }
        
        public static string TX_GmailPortLine {
            get {
                return ResourceManager.GetString("TX_GmailPortLine", resourceCulture);
            }
        }
        
        public static string TX_GmailStep1Text {
            get {
                return ResourceManager.GetString("TX_GmailStep1Text", resourceCulture);
            }
        }
        
        public static string TX_GmailStep2Text {
            get {
                return ResourceManager.GetString("TX_GmailStep2Text", resourceCulture);
            }
        }
        
        public static string TX_GmailStep3Text {
            get {
                return ResourceManager.GetString("TX_GmailStep3Text", resourceCulture);
            }
        }
        
        public static string TX_GmailStep4Text {
            get {
                return ResourceManager.GetString("TX_GmailStep4Text", resourceCulture);
            }
        }
        
        public static string TX_GmailTip {
            get {
                return ResourceManager.GetString("TX_GmailTip", resourceCulture);
            }
        }
        
        public static string TX_GmailTLSLine {
            get {
                return ResourceManager.GetString("TX_GmailTLSLine", resourceCulture);
            }
        }
        
        public static string TX_GmailUsernameLine {
            get {
                return ResourceManager.GetString("TX_GmailUsernameLine", resourceCulture);
            }
        }
        
        public static string TX_Go {
            get {
                return ResourceManager.GetString("TX_Go", resourceCulture);
            }
        }
        
        public static string TX_Goods {
            get {
                return ResourceManager.GetString("TX_Goods", resourceCulture);
            }
        }
        
        public static string TX_GoogleImages {
            get {
                return ResourceManager.GetString("TX_GoogleImages", resourceCulture);
            }
        }
        
        public static string TX_GovernmentRules {
            get {
                return ResourceManager.GetString("TX_GovernmentRules", resourceCulture);
            }
        }
        
        public static string TX_GrandSellingAmount {
            get {
                return ResourceManager.GetString("TX_GrandSellingAmount", resourceCulture);
            }
        }
        
        public static string TX_GrandTotal {
            get {
                return ResourceManager.GetString("TX_GrandTotal", resourceCulture);
            }
        }
        
        public static string TX_GrayScale {
            get {
                return ResourceManager.GetString("TX_GrayScale", resourceCulture);
            }
        }
        
        public static string TX_GreetingsText {
            get {
                return ResourceManager.GetString("TX_GreetingsText", resourceCulture);
            }
        }
        
        public static string TX_GrnDate {
            get {
                return ResourceManager.GetString("TX_GrnDate", resourceCulture);
            }
        }
        
        public static string TX_GrocerySupermarketHypermarketElectricalElectron {
            get {
                return ResourceManager.GetString("TX_GrocerySupermarketHypermarketElectricalElectron", resourceCulture);
            }
        }
        
        public static string TX_Group2 {
            get {
                return ResourceManager.GetString("TX_Group2", resourceCulture);
            }
        }
        
        public static string TX_Group3 {
            get {
                return ResourceManager.GetString("TX_Group3", resourceCulture);
            }
        }
        
        public static string TX_GroupByDepartment {
            get {
                return ResourceManager.GetString("TX_GroupByDepartment", resourceCulture);
            }
        }
        
        public static string TX_GroupByInvoice {
            get {
                return ResourceManager.GetString("TX_GroupByInvoice", resourceCulture);
            }
        }
        
        public static string TX_GroupCouponDescription {
            get {
                return ResourceManager.GetString("TX_GroupCouponDescription", resourceCulture);
            }
        }
        
        public static string TX_GroupedByMobileNumberPickASurvivorAndMerge {
            get {
                return ResourceManager.GetString("TX_GroupedByMobileNumberPickASurvivorAndMerge", resourceCulture);
            }
        }
        
        public static string TX_GroupTotal {
            get {
                return ResourceManager.GetString("TX_GroupTotal", resourceCulture);
            }
        }
        
        public static string TX_Gst {
            get {
                return ResourceManager.GetString("TX_Gst", resourceCulture);
            }
        }
        
        public static string TX_Gstin {
            get {
                return ResourceManager.GetString("TX_Gstin", resourceCulture);
            }
        }
        
        public static string TX_GstNo {
            get {
                return ResourceManager.GetString("TX_GstNo", resourceCulture);
            }
        }
        
        public static string TX_Gtotal {
            get {
                return ResourceManager.GetString("TX_Gtotal", resourceCulture);
            }
        }
        
        public static string TX_HalfDay {
            get {
                return ResourceManager.GetString("TX_HalfDay", resourceCulture);
            }
        }
        
        public static string TX_HalfDay_2 {
            get {
                return ResourceManager.GetString("TX_HalfDay_2", resourceCulture);
            }
        }
        
        public static string TX_HalfDayMinHours {
            get {
                return ResourceManager.GetString("TX_HalfDayMinHours", resourceCulture);
            }
        }
        
        public static string TX_HalfDayRules {
            get {
                return ResourceManager.GetString("TX_HalfDayRules", resourceCulture);
            }
        }
        
        public static string TX_HalfDayRulesDesc {
            get {
                return ResourceManager.GetString("TX_HalfDayRulesDesc", resourceCulture);
            }
        }
        
        public static string TX_HalfYearly {
            get {
                return ResourceManager.GetString("TX_HalfYearly", resourceCulture);
            }
        }
        
        public static string TX_HardwareDevices {
            get {
                return ResourceManager.GetString("TX_HardwareDevices", resourceCulture);
            }
        }
        
        public static string TX_HasBarcode {
            get {
                return ResourceManager.GetString("TX_HasBarcode", resourceCulture);
            }
        }
        
        public static string TX_Head {
            get {
                return ResourceManager.GetString("TX_Head", resourceCulture);
            }
        }
        
        public static string TX_Header {
            get {
                return ResourceManager.GetString("TX_Header", resourceCulture);
            }
        }
        
        public static string TX_Height {
            get {
                return ResourceManager.GetString("TX_Height", resourceCulture);
            }
        }
        
        public static string TX_HeightMinus {
            get {
                return ResourceManager.GetString("TX_HeightMinus", resourceCulture);
            }
        }
        
        public static string TX_HeightMinus1 {
            get {
                return ResourceManager.GetString("TX_HeightMinus1", resourceCulture);
            }
        }
        
        public static string TX_HeightPlus {
            get {
                return ResourceManager.GetString("TX_HeightPlus", resourceCulture);
            }
        }
        
        public static string TX_HeightPlus1 {
            get {
                return ResourceManager.GetString("TX_HeightPlus1", resourceCulture);
            }
        }
        
        public static string TX_HeldInvoices {
            get {
                return ResourceManager.GetString("TX_HeldInvoices", resourceCulture);
            }
        }
        
        public static string TX_HideDetails {
            get {
                return ResourceManager.GetString("TX_HideDetails", resourceCulture);
            }
        }
        
        public static string TX_Horizontal {
            get {
                return ResourceManager.GetString("TX_Horizontal", resourceCulture);
            }
        }
        
        public static string TX_HostServerIp {
            get {
                return ResourceManager.GetString("TX_HostServerIp", resourceCulture);
            }
        }
        
        public static string TX_Hot {
            get {
                return ResourceManager.GetString("TX_Hot", resourceCulture);
            }
        }
        
        public static string TX_Hour {
            get {
                return ResourceManager.GetString("TX_Hour", resourceCulture);
            }
        }
        
        public static string TX_HourlyRate {
            get {
                return ResourceManager.GetString("TX_HourlyRate", resourceCulture);
            }
        }
        
        public static string TX_HouseRentAllowanceColon {
            get {
                return ResourceManager.GetString("TX_HouseRentAllowanceColon", resourceCulture);
            }
        }
        
        public static string TX_HowUrgentIsThisTask {
            get {
                return ResourceManager.GetString("TX_HowUrgentIsThisTask", resourceCulture);
            }
        }
        
        public static string TX_Hsn {
            get {
                return ResourceManager.GetString("TX_Hsn", resourceCulture);
            }
        }
        
        public static string TX_HsnCode {
            get {
                return ResourceManager.GetString("TX_HsnCode", resourceCulture);
            }
        }
        
        public static string TX_IB1234 {
            get {
                return ResourceManager.GetString("TX_IB1234", resourceCulture);
            }
        }
        
        public static string TX_Id {
            get {
                return ResourceManager.GetString("TX_Id", resourceCulture);
            }
        }
        
        public static string TX_Id_2 {
            get {
                return ResourceManager.GetString("TX_Id_2", resourceCulture);
            }
        }
        
        public static string TX_Id_3 {
            get {
                return ResourceManager.GetString("TX_Id_3", resourceCulture);
            }
        }
        
        public static string TX_IdReference {
            get {
                return ResourceManager.GetString("TX_IdReference", resourceCulture);
            }
        }
        
        public static string TX_IfUncheckedSignatureBoxesWillAppearOnLastPageOn {
            get {
                return ResourceManager.GetString("TX_IfUncheckedSignatureBoxesWillAppearOnLastPageOn", resourceCulture);
            }
        }
        
        public static string TX_Igst {
            get {
                return ResourceManager.GetString("TX_Igst", resourceCulture);
            }
        }
        
        public static string TX_Igst_2 {
            get {
                return ResourceManager.GetString("TX_Igst_2", resourceCulture);
            }
        }
        
        public static string TX_Image {
            get {
                return ResourceManager.GetString("TX_Image", resourceCulture);
            }
        }
        
        public static string TX_ImageSource {
            get {
                return ResourceManager.GetString("TX_ImageSource", resourceCulture);
            }
        }
        
        public static string TX_Import {
            get {
                return ResourceManager.GetString("TX_Import", resourceCulture);
            }
        }
        
        public static string TX_ImportAllUnmatched {
            get {
                return ResourceManager.GetString("TX_ImportAllUnmatched", resourceCulture);
            }
        }
        
        public static string TX_ImportantPleaseOnlySendPromotionalMessagesToCon {
            get {
                return ResourceManager.GetString("TX_ImportantPleaseOnlySendPromotionalMessagesToCon", resourceCulture);
            }
        }
        
        public static string TX_In {
            get {
                return ResourceManager.GetString("TX_In", resourceCulture);
            }
        }
        
        public static string TX_IncludeTax {
            get {
                return ResourceManager.GetString("TX_IncludeTax", resourceCulture);
            }
        }
        
        public static string TX_Income {
            get {
                return ResourceManager.GetString("TX_Income", resourceCulture);
            }
        }
        
        public static string TX_IndiaTypicallyStarts1AprilSaudiUaeUsually1Janua {
            get {
                return ResourceManager.GetString("TX_IndiaTypicallyStarts1AprilSaudiUaeUsually1Janua", resourceCulture);
            }
        }
        
        public static string TX_IndirectExpense {
            get {
                return ResourceManager.GetString("TX_IndirectExpense", resourceCulture);
            }
        }
        
        public static string TX_IndirectIncome {
            get {
                return ResourceManager.GetString("TX_IndirectIncome", resourceCulture);
            }
        }
        
        public static string TX_InfiniteRows {
            get {
                return ResourceManager.GetString("TX_InfiniteRows", resourceCulture);
            }
        }
        
        public static string TX_InfinitRows {
            get {
                return ResourceManager.GetString("TX_InfinitRows", resourceCulture);
            }
        }
        
        public static string TX_InfoTorlenorCom {
            get {
                return ResourceManager.GetString("TX_InfoTorlenorCom", resourceCulture);
            }
        }
        
        public static string TX_Ingredients {
            get {
                return ResourceManager.GetString("TX_Ingredients", resourceCulture);
            }
        }
        
        public static string TX_InhouseStockColon {
            get {
                return ResourceManager.GetString("TX_InhouseStockColon", resourceCulture);
            }
        }
        
        public static string TX_InPlaceholder {
            get {
                return ResourceManager.GetString("TX_InPlaceholder", resourceCulture);
            }
        }
        
        public static string TX_InProg {
            get {
                return ResourceManager.GetString("TX_InProg", resourceCulture);
            }
        }
        
        public static string TX_Inprogress {
            get {
                return ResourceManager.GetString("TX_Inprogress", resourceCulture);
            }
        }
        
        public static string TX_Inside {
            get {
                return ResourceManager.GetString("TX_Inside", resourceCulture);
            }
        }
        
        public static string TX_Instagram {
            get {
                return ResourceManager.GetString("TX_Instagram", resourceCulture);
            }
        }
        
        public static string TX_Internal {
            get {
                return ResourceManager.GetString("TX_Internal", resourceCulture);
            }
        }
        
        public static string TX_InternationalOrIndianNumberFormatting {
            get {
                return ResourceManager.GetString("TX_InternationalOrIndianNumberFormatting", resourceCulture);
            }
        }
        
        public static string TX_Interstate {
            get {
                return ResourceManager.GetString("TX_Interstate", resourceCulture);
            }
        }
        
        public static string TX_Inv {
            get {
                return ResourceManager.GetString("TX_Inv", resourceCulture);
            }
        }
        
        public static string TX_Inventory {
            get {
                return ResourceManager.GetString("TX_Inventory", resourceCulture);
            }
        }
        
        public static string TX_Invoice {
            get {
                return ResourceManager.GetString("TX_Invoice", resourceCulture);
            }
        }
        
        public static string TX_Invoice_2 {
            get {
                return ResourceManager.GetString("TX_Invoice_2", resourceCulture);
            }
        }
        
        public static string TX_Invoice_3 {
            get {
                return ResourceManager.GetString("TX_Invoice_3", resourceCulture);
            }
        }
        
        public static string TX_InvoiceAsc {
            get {
                return ResourceManager.GetString("TX_InvoiceAsc", resourceCulture);
            }
        }
    }
}
