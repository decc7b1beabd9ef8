namespace ZendeRix.Properties.language {
    public partial class lang {
        
        public static string Translate {
            get {
                return ResourceManager.GetString("Translate", resourceCulture);
            }
        }
        
        public static string Translator {
            get {
                return ResourceManager.GetString("Translator", resourceCulture);
            }
        }
        
        public static string Transport {
            get {
                return ResourceManager.GetString("Transport", resourceCulture);
            }
        }
        
        public static string TransportationMode {
            get {
                return ResourceManager.GetString("TransportationMode", resourceCulture);
            }
        }
        
        public static string TransporterDetails {
            get {
                return ResourceManager.GetString("TransporterDetails", resourceCulture);
            }
        }
        
        public static string TransporterGST {
            get {
                return ResourceManager.GetString("TransporterGST", resourceCulture);
            }
        }
        
        public static string TransporterID {
            get {
                return ResourceManager.GetString("TransporterID", resourceCulture);
            }
        }
        
        public static string Transportername {
            get {
                return ResourceManager.GetString("Transportername", resourceCulture);
            }
        }
        
        public static string TravelAllowance {
            get {
                return ResourceManager.GetString("TravelAllowance", resourceCulture);
            }
        }
        
        public static string TrialBalance {
            get {
                return ResourceManager.GetString("TrialBalance", resourceCulture);
            }
        }
        
        public static string TRNNo {
            get {
                return ResourceManager.GetString("TRNNo", resourceCulture);
            }
        }
        
        public static string Tuesday {
            get {
                return ResourceManager.GetString("Tuesday", resourceCulture);
            }
        }
        
        public static string TwoLabelInRow {
            get {
                return ResourceManager.GetString("TwoLabelInRow", resourceCulture);
            }
        }
        
        public static string TwoWayPrint {
            get {
                return ResourceManager.GetString("TwoWayPrint", resourceCulture);
            }
        }
        
        public static string TX_0100Am {
            get {
                return ResourceManager.GetString("TX_0100Am", resourceCulture);
            }
        }
        
        public static string TX_0100Pm {
            get {
                return ResourceManager.GetString("TX_0100Pm", resourceCulture);
            }
        }
        
        public static string TX_0200Am {
            get {
                return ResourceManager.GetString("TX_0200Am", resourceCulture);
            }
        }
        
        public static string TX_0200Pm {
            get {
                return ResourceManager.GetString("TX_0200Pm", resourceCulture);
            }
        }
        
        public static string TX_0300Am {
            get {
                return ResourceManager.GetString("TX_0300Am", resourceCulture);
            }
        }
        
        public static string TX_0300Pm {
            get {
                return ResourceManager.GetString("TX_0300Pm", resourceCulture);
            }
        }
        
        public static string TX_0400Am {
            get {
                return ResourceManager.GetString("TX_0400Am", resourceCulture);
            }
        }
        
        public static string TX_0400Pm {
            get {
                return ResourceManager.GetString("TX_0400Pm", resourceCulture);
            }
        }
        
        public static string TX_0500Am {
            get {
                return ResourceManager.GetString("TX_0500Am", resourceCulture);
            }
        }
        
        public static string TX_0500Pm {
            get {
                return ResourceManager.GetString("TX_0500Pm", resourceCulture);
            }
        }
        
        public static string TX_0600Am {
            get {
                return ResourceManager.GetString("TX_0600Am", resourceCulture);
            }
        }
        
        public static string TX_0600Pm {
            get {
                return ResourceManager.GetString("TX_0600Pm", resourceCulture);
            }
        }
        
        public static string TX_0700Am {
            get {
                return ResourceManager.GetString("TX_0700Am", resourceCulture);
            }
        }
        
        public static string TX_0700Pm {
            get {
                return ResourceManager.GetString("TX_0700Pm", resourceCulture);
            }
        }
        
        public static string TX_0800Am {
            get {
                return ResourceManager.GetString("TX_0800Am", resourceCulture);
            }
        }
        
        public static string TX_0800Pm {
            get {
                return ResourceManager.GetString("TX_0800Pm", resourceCulture);
            }
        }
        
        public static string TX_0900Am {
            get {
                return ResourceManager.GetString("TX_0900Am", resourceCulture);
            }
        }
        
        public static string TX_0900Pm {
            get {
                return ResourceManager.GetString("TX_0900Pm", resourceCulture);
            }
        }
        
        public static string TX_1000Am {
            get {
                return ResourceManager.GetString("TX_1000Am", resourceCulture);
            }
        }
        
        public static string TX_1000Pm {
            get {
                return ResourceManager.GetString("TX_1000Pm", resourceCulture);
            }
        }
        
        public static string TX_1100Am {
            get {
                return ResourceManager.GetString("TX_1100Am", resourceCulture);
            }
        }
        
        public static string TX_1100Pm {
            get {
                return ResourceManager.GetString("TX_1100Pm", resourceCulture);
            }
        }
        
        public static string TX_1200Am {
            get {
                return ResourceManager.GetString("TX_1200Am", resourceCulture);
            }
        }
        
        public static string TX_1200Pm {
            get {
                return ResourceManager.GetString("TX_1200Pm", resourceCulture);
            }
        }
        
        public static string TX_1PointEqualsTo {
            get {
                return ResourceManager.GetString("TX_1PointEqualsTo", resourceCulture);
            }
        }
        
        public static string TX_1PointForEverySaleOf {
            get {
                return ResourceManager.GetString("TX_1PointForEverySaleOf", resourceCulture);
            }
        }
        
        public static string TX_24X7OnlineSupport {
            get {
                return ResourceManager.GetString("TX_24X7OnlineSupport", resourceCulture);
            }
        }
        
        public static string TX_24x7Support {
            get {
                return ResourceManager.GetString("TX_24x7Support", resourceCulture);
            }
        }
        
        public static string TX_A1234 {
            get {
                return ResourceManager.GetString("TX_A1234", resourceCulture);
            }
        }
        
        public static string TX_Absent {
            get {
                return ResourceManager.GetString("TX_Absent", resourceCulture);
            }
        }
        
        public static string TX_AccBal {
            get {
                return ResourceManager.GetString("TX_AccBal", resourceCulture);
            }
        }
        
        public static string TX_Accepted {
            get {
                return ResourceManager.GetString("TX_Accepted", resourceCulture);
            }
        }
        
        public static string TX_AccessIsLimitedToCloudHostedBranchDatabasesBran {
            get {
                return ResourceManager.GetString("TX_AccessIsLimitedToCloudHostedBranchDatabasesBran", resourceCulture);
            }
        }
        
        public static string TX_Account {
            get {
                return ResourceManager.GetString("TX_Account", resourceCulture);
            }
        }
        
        public static string TX_AccountName {
            get {
                return ResourceManager.GetString("TX_AccountName", resourceCulture);
            }
        }
        
        public static string TX_AccountNarration {
            get {
                return ResourceManager.GetString("TX_AccountNarration", resourceCulture);
            }
        }
        
        public static string TX_Accounts {
            get {
                return ResourceManager.GetString("TX_Accounts", resourceCulture);
            }
        }
        
        public static string TX_AccountSubGroups {
            get {
                return ResourceManager.GetString("TX_AccountSubGroups", resourceCulture);
            }
        }
        
        public static string TX_ACounterOpeningIsAProcessOfStartingACounterInTh {
            get {
                return ResourceManager.GetString("TX_ACounterOpeningIsAProcessOfStartingACounterInTh", resourceCulture);
            }
        }
        
        public static string TX_Act {
            get {
                return ResourceManager.GetString("TX_Act", resourceCulture);
            }
        }
        
        public static string TX_Action {
            get {
                return ResourceManager.GetString("TX_Action", resourceCulture);
            }
        }
        
        public static string TX_Actions {
            get {
                return ResourceManager.GetString("TX_Actions", resourceCulture);
            }
        }
        
        public static string TX_Active {
            get {
                return ResourceManager.GetString("TX_Active", resourceCulture);
            }
        }
        
        public static string TX_ActiveLines {
            get {
                return ResourceManager.GetString("TX_ActiveLines", resourceCulture);
            }
        }
        
        public static string TX_Activities {
            get {
                return ResourceManager.GetString("TX_Activities", resourceCulture);
            }
        }
        
        public static string TX_ActualDebitedAmount {
            get {
                return ResourceManager.GetString("TX_ActualDebitedAmount", resourceCulture);
            }
        }
        
        public static string TX_ActualQty {
            get {
                return ResourceManager.GetString("TX_ActualQty", resourceCulture);
            }
        }
        
        public static string TX_ActualSupplier {
            get {
                return ResourceManager.GetString("TX_ActualSupplier", resourceCulture);
            }
        }
        
        public static string TX_ADayOpeningIsAProcessOfStartingANewBusinessDayI {
            get {
                return ResourceManager.GetString("TX_ADayOpeningIsAProcessOfStartingANewBusinessDayI", resourceCulture);
            }
        }
        
        public static string TX_Add {
            get {
                return ResourceManager.GetString("TX_Add", resourceCulture);
            }
        }
        
        public static string TX_AddActivity {
            get {
                return ResourceManager.GetString("TX_AddActivity", resourceCulture);
            }
        }
        
        public static string TX_AddCategory {
            get {
                return ResourceManager.GetString("TX_AddCategory", resourceCulture);
            }
        }
        
        public static string TX_AddDepartment {
            get {
                return ResourceManager.GetString("TX_AddDepartment", resourceCulture);
            }
        }
        
        public static string TX_AddEmployeeStatus {
            get {
                return ResourceManager.GetString("TX_AddEmployeeStatus", resourceCulture);
            }
        }
        
        public static string TX_Additional {
            get {
                return ResourceManager.GetString("TX_Additional", resourceCulture);
            }
        }
        
        public static string TX_Additional_2 {
            get {
                return ResourceManager.GetString("TX_Additional_2", resourceCulture);
            }
        }
        
        public static string TX_AdditionalAmount {
            get {
                return ResourceManager.GetString("TX_AdditionalAmount", resourceCulture);
            }
        }
        
        public static string TX_AdditionalChargesType {
            get {
                return ResourceManager.GetString("TX_AdditionalChargesType", resourceCulture);
            }
        }
        
        public static string TX_AdditionalContacts {
            get {
                return ResourceManager.GetString("TX_AdditionalContacts", resourceCulture);
            }
        }
        
        public static string TX_AdditionalExpense {
            get {
                return ResourceManager.GetString("TX_AdditionalExpense", resourceCulture);
            }
        }
        
        public static string TX_AdditionalOrderTypes {
            get {
                return ResourceManager.GetString("TX_AdditionalOrderTypes", resourceCulture);
            }
        }
        
        public static string TX_AdditionalTimePeriod {
            get {
                return ResourceManager.GetString("TX_AdditionalTimePeriod", resourceCulture);
            }
        }
        
        public static string TX_AddOns {
            get {
                return ResourceManager.GetString("TX_AddOns", resourceCulture);
            }
        }
        
        public static string TX_Address {
            get {
                return ResourceManager.GetString("TX_Address", resourceCulture);
            }
        }
        
        public static string TX_Address_2 {
            get {
                return ResourceManager.GetString("TX_Address_2", resourceCulture);
            }
        }
        
        public static string TX_AddressColon {
            get {
                return ResourceManager.GetString("TX_AddressColon", resourceCulture);
            }
        }
        
        public static string TX_AddressFromContactTab {
            get {
                return ResourceManager.GetString("TX_AddressFromContactTab", resourceCulture);
            }
        }
        
        public static string TX_AddToList {
            get {
                return ResourceManager.GetString("TX_AddToList", resourceCulture);
            }
        }
        
        public static string TX_AddToSales {
            get {
                return ResourceManager.GetString("TX_AddToSales", resourceCulture);
            }
        }
        
        public static string TX_ADJ1234 {
            get {
                return ResourceManager.GetString("TX_ADJ1234", resourceCulture);
            }
        }
        
        public static string TX_Adjustments {
            get {
                return ResourceManager.GetString("TX_Adjustments", resourceCulture);
            }
        }
        
        public static string TX_AdjustmentSummary {
            get {
                return ResourceManager.GetString("TX_AdjustmentSummary", resourceCulture);
            }
        }
        
        public static string TX_AdminApiAccessToken {
            get {
                return ResourceManager.GetString("TX_AdminApiAccessToken", resourceCulture);
            }
        }
        
        public static string TX_AdminApiAccessTokenAutoFetched {
            get {
                return ResourceManager.GetString("TX_AdminApiAccessTokenAutoFetched", resourceCulture);
            }
        }
        
        public static string TX_Advance {
            get {
                return ResourceManager.GetString("TX_Advance", resourceCulture);
            }
        }
        
        public static string TX_Advance_2 {
            get {
                return ResourceManager.GetString("TX_Advance_2", resourceCulture);
            }
        }
        
        public static string TX_AdvanceAmount {
            get {
                return ResourceManager.GetString("TX_AdvanceAmount", resourceCulture);
            }
        }
        
        public static string TX_AdvanceReceived {
            get {
                return ResourceManager.GetString("TX_AdvanceReceived", resourceCulture);
            }
        }
        
        public static string TX_AFewDefaultsWeLlApplyToYourInstallYouCanChangeA {
            get {
                return ResourceManager.GetString("TX_AFewDefaultsWeLlApplyToYourInstallYouCanChangeA", resourceCulture);
            }
        }
        
        public static string TX_AgeColon {
            get {
                return ResourceManager.GetString("TX_AgeColon", resourceCulture);
            }
        }
        
        public static string TX_Agent {
            get {
                return ResourceManager.GetString("TX_Agent", resourceCulture);
            }
        }
        
        public static string TX_Agent_2 {
            get {
                return ResourceManager.GetString("TX_Agent_2", resourceCulture);
            }
        }
        
        public static string TX_AiCredit {
            get {
                return ResourceManager.GetString("TX_AiCredit", resourceCulture);
            }
        }
        
        public static string TX_Alias {
            get {
                return ResourceManager.GetString("TX_Alias", resourceCulture);
            }
        }
        
        public static string TX_Alignment {
            get {
                return ResourceManager.GetString("TX_Alignment", resourceCulture);
            }
        }
        
        public static string TX_All {
            get {
                return ResourceManager.GetString("TX_All", resourceCulture);
            }
        }
        
        public static string TX_AllAbsent {
            get {
                return ResourceManager.GetString("TX_AllAbsent", resourceCulture);
            }
        }
        
        public static string TX_AllHalfDay {
            get {
                return ResourceManager.GetString("TX_AllHalfDay", resourceCulture);
            }
        }
        
        public static string TX_AllInvoice {
            get {
                return ResourceManager.GetString("TX_AllInvoice", resourceCulture);
            }
        }
        
        public static string TX_AllModulesAtAGlance {
            get {
                return ResourceManager.GetString("TX_AllModulesAtAGlance", resourceCulture);
            }
        }
        
        public static string TX_AllowInvoicing {
            get {
                return ResourceManager.GetString("TX_AllowInvoicing", resourceCulture);
            }
        }
        
        public static string TX_AllowPurchase {
            get {
                return ResourceManager.GetString("TX_AllowPurchase", resourceCulture);
            }
        }
        
        public static string TX_AllowRoundoffIn {
            get {
                return ResourceManager.GetString("TX_AllowRoundoffIn", resourceCulture);
            }
        }
        
        public static string TX_AllowRoundOffIn_2 {
            get {
                return ResourceManager.GetString("TX_AllowRoundOffIn_2", resourceCulture);
            }
        }
        
        public static string TX_AllPresent {
            get {
                return ResourceManager.GetString("TX_AllPresent", resourceCulture);
            }
        }
        
        public static string TX_AllPublicHoliday {
            get {
                return ResourceManager.GetString("TX_AllPublicHoliday", resourceCulture);
            }
        }
        
        public static string TX_AllShortcuts {
            get {
                return ResourceManager.GetString("TX_AllShortcuts", resourceCulture);
            }
        }
        
        public static string TX_AllTypes {
            get {
                return ResourceManager.GetString("TX_AllTypes", resourceCulture);
            }
        }
        
        public static string TX_Alternate {
            get {
                return ResourceManager.GetString("TX_Alternate", resourceCulture);
            }
        }
        
        public static string TX_Amazon {
            get {
                return ResourceManager.GetString("TX_Amazon", resourceCulture);
            }
        }
        
        public static string TX_AmazonRegion {
            get {
                return ResourceManager.GetString("TX_AmazonRegion", resourceCulture);
            }
        }
        
        public static string TX_Amount {
            get {
                return ResourceManager.GetString("TX_Amount", resourceCulture);
            }
        }
        
        public static string TX_Amount_2 {
            get {
                return ResourceManager.GetString("TX_Amount_2", resourceCulture);
            }
        }
        
        public static string TX_AmountDue {
            get {
                return ResourceManager.GetString("TX_AmountDue", resourceCulture);
            }
        }
        
        public static string TX_AmountGreaterEqual {
            get {
                return ResourceManager.GetString("TX_AmountGreaterEqual", resourceCulture);
            }
        }

        public static string TX_AmountDiscount {
            get {
                return ResourceManager.GetString("TX_AmountDiscount", resourceCulture);
            }
        }

        public static string TX_QuantityDiscount {
            get {
                return ResourceManager.GetString("TX_QuantityDiscount", resourceCulture);
            }
        }

        public static string TX_QtyFrom {
            get {
                return ResourceManager.GetString("TX_QtyFrom", resourceCulture);
            }
        }

        public static string TX_QtyTo {
            get {
                return ResourceManager.GetString("TX_QtyTo", resourceCulture);
            }
        }

        public static string TX_AmountInWords {
            get {
                return ResourceManager.GetString("TX_AmountInWords", resourceCulture);
            }
        }
        
        public static string TX_Amounts {
            get {
                return ResourceManager.GetString("TX_Amounts", resourceCulture);
            }
        }
        
        public static string TX_AmountWords {
            get {
                return ResourceManager.GetString("TX_AmountWords", resourceCulture);
            }
        }
        
        public static string TX_ANewVersionIsReleasedPleaseUpdateToGetNewFeatur {
            get {
                return ResourceManager.GetString("TX_ANewVersionIsReleasedPleaseUpdateToGetNewFeatur", resourceCulture);
            }
        }
        
        public static string TX_Api {
            get {
                return ResourceManager.GetString("TX_Api", resourceCulture);
            }
        }
        
        public static string TX_ApiEndpointUrl {
            get {
                return ResourceManager.GetString("TX_ApiEndpointUrl", resourceCulture);
            }
        }
        
        public static string TX_APIKey {
            get {
                return ResourceManager.GetString("TX_APIKey", resourceCulture);
            }
        }
        
        public static string TX_ApiPassword {
            get {
                return ResourceManager.GetString("TX_ApiPassword", resourceCulture);
            }
        }
        
        public static string TX_APISecret {
            get {
                return ResourceManager.GetString("TX_APISecret", resourceCulture);
            }
        }
        
        public static string TX_APIServer {
            get {
                return ResourceManager.GetString("TX_APIServer", resourceCulture);
            }
        }
        
        public static string TX_ApiVersion {
            get {
                return ResourceManager.GetString("TX_ApiVersion", resourceCulture);
            }
        }
        
        public static string TX_ApiVersionShopify {
            get {
                return ResourceManager.GetString("TX_ApiVersionShopify", resourceCulture);
            }
        }
        
        public static string TX_ApplicableOn {
            get {
                return ResourceManager.GetString("TX_ApplicableOn", resourceCulture);
            }
        }
        
        public static string TX_ApplicationId {
            get {
                return ResourceManager.GetString("TX_ApplicationId", resourceCulture);
            }
        }
        
        public static string TX_ApplicationSecret {
            get {
                return ResourceManager.GetString("TX_ApplicationSecret", resourceCulture);
            }
        }
        
        public static string TX_AppliesTo {
            get {
                return ResourceManager.GetString("TX_AppliesTo", resourceCulture);
            }
        }
        
        public static string TX_Apply {
            get {
                return ResourceManager.GetString("TX_Apply", resourceCulture);
            }
        }
        
        public static string TX_ApplyShiftTooltip {
            get {
                return ResourceManager.GetString("TX_ApplyShiftTooltip", resourceCulture);
            }
        }
        
        public static string TX_AppPermissions {
            get {
                return ResourceManager.GetString("TX_AppPermissions", resourceCulture);
            }
        }
        
        public static string TX_ApprovedBy {
            get {
                return ResourceManager.GetString("TX_ApprovedBy", resourceCulture);
            }
        }
        
        public static string TX_April {
            get {
                return ResourceManager.GetString("TX_April", resourceCulture);
            }
        }
        
        public static string TX_Archive {
            get {
                return ResourceManager.GetString("TX_Archive", resourceCulture);
            }
        }
        
        public static string TX_Article {
            get {
                return ResourceManager.GetString("TX_Article", resourceCulture);
            }
        }
        
        public static string TX_Article_2 {
            get {
                return ResourceManager.GetString("TX_Article_2", resourceCulture);
            }
        }
        
        public static string TX_ArticleNo {
            get {
                return ResourceManager.GetString("TX_ArticleNo", resourceCulture);
            }
        }
        
        public static string TX_AShiftOpeningIsAProcessOfStartingANewShiftInThe {
            get {
                return ResourceManager.GetString("TX_AShiftOpeningIsAProcessOfStartingANewShiftInThe", resourceCulture);
            }
        }
        
        public static string TX_AssignedTo {
            get {
                return ResourceManager.GetString("TX_AssignedTo", resourceCulture);
            }
        }
        
        public static string TX_Assignment {
            get {
                return ResourceManager.GetString("TX_Assignment", resourceCulture);
            }
        }
        
        public static string TX_Attachments {
            get {
                return ResourceManager.GetString("TX_Attachments", resourceCulture);
            }
        }
        
        public static string TX_AttendanceRegister {
            get {
                return ResourceManager.GetString("TX_AttendanceRegister", resourceCulture);
            }
        }
        
        public static string TX_AttendanceReport {
            get {
                return ResourceManager.GetString("TX_AttendanceReport", resourceCulture);
            }
        }
        
        public static string TX_AudioMessage {
            get {
                return ResourceManager.GetString("TX_AudioMessage", resourceCulture);
            }
        }
        
        public static string TX_August {
            get {
                return ResourceManager.GetString("TX_August", resourceCulture);
            }
        }
        
        public static string TX_Auto {
            get {
                return ResourceManager.GetString("TX_Auto", resourceCulture);
            }
        }
        
        public static string TX_AutoCheckout {
            get {
                return ResourceManager.GetString("TX_AutoCheckout", resourceCulture);
            }
        }
        
        public static string TX_AutoCheckoutDesc {
            get {
                return ResourceManager.GetString("TX_AutoCheckoutDesc", resourceCulture);
            }
        }
        
        public static string TX_AutoCheckoutHours {
            get {
                return ResourceManager.GetString("TX_AutoCheckoutHours", resourceCulture);
            }
        }
        
        public static string TX_AutoClosingDescription {
            get {
                return ResourceManager.GetString("TX_AutoClosingDescription", resourceCulture);
            }
        }
        
        public static string TX_AutoLinkBySku {
            get {
                return ResourceManager.GetString("TX_AutoLinkBySku", resourceCulture);
            }
        }
        
        public static string TX_AutomobileComputerShopsMobileShopsTransportatio {
            get {
                return ResourceManager.GetString("TX_AutomobileComputerShopsMobileShopsTransportatio", resourceCulture);
            }
        }
        
        public static string TX_AutoTranslate {
            get {
                return ResourceManager.GetString("TX_AutoTranslate", resourceCulture);
            }
        }
        
        public static string TX_Available {
            get {
                return ResourceManager.GetString("TX_Available", resourceCulture);
            }
        }
        
        public static string TX_AVariantTypeIsAProductAttributeLikeSizeColorSty {
            get {
                return ResourceManager.GetString("TX_AVariantTypeIsAProductAttributeLikeSizeColorSty", resourceCulture);
            }
        }
        
        public static string TX_AverageInTime {
            get {
                return ResourceManager.GetString("TX_AverageInTime", resourceCulture);
            }
        }
        
        public static string TX_AverageOutTime {
            get {
                return ResourceManager.GetString("TX_AverageOutTime", resourceCulture);
            }
        }
        
        public static string TX_AverageWorkingHour {
            get {
                return ResourceManager.GetString("TX_AverageWorkingHour", resourceCulture);
            }
        }
        
        public static string TX_B1234 {
            get {
                return ResourceManager.GetString("TX_B1234", resourceCulture);
            }
        }
        
        public static string TX_BackupDescription {
            get {
                return ResourceManager.GetString("TX_BackupDescription", resourceCulture);
            }
        }
        
        public static string TX_Bal {
            get {
                return ResourceManager.GetString("TX_Bal", resourceCulture);
            }
        }
        
        public static string TX_Balance {
            get {
                return ResourceManager.GetString("TX_Balance", resourceCulture);
            }
        }
        
        public static string TX_Balance_2 {
            get {
                return ResourceManager.GetString("TX_Balance_2", resourceCulture);
            }
        }
        
        public static string TX_Balance_3 {
            get {
                return ResourceManager.GetString("TX_Balance_3", resourceCulture);
            }
        }
        
        public static string TX_BalanceStaffSalary {
            get {
                return ResourceManager.GetString("TX_BalanceStaffSalary", resourceCulture);
            }
        }
        
        public static string TX_Bank {
            get {
                return ResourceManager.GetString("TX_Bank", resourceCulture);
            }
        }
        
        public static string TX_BankDate {
            get {
                return ResourceManager.GetString("TX_BankDate", resourceCulture);
            }
        }
        
        public static string TX_BankDetails {
            get {
                return ResourceManager.GetString("TX_BankDetails", resourceCulture);
            }
        }
        
        public static string TX_Barcode {
            get {
                return ResourceManager.GetString("TX_Barcode", resourceCulture);
            }
        }
        
        public static string TX_BarcodeIsUnique {
            get {
                return ResourceManager.GetString("TX_BarcodeIsUnique", resourceCulture);
            }
        }
        
        public static string TX_BarcodePrefix {
            get {
                return ResourceManager.GetString("TX_BarcodePrefix", resourceCulture);
            }
        }
        
        public static string TX_BarcodeRaw {
            get {
                return ResourceManager.GetString("TX_BarcodeRaw", resourceCulture);
            }
        }
        
        public static string TX_BarcodeRawType {
            get {
                return ResourceManager.GetString("TX_BarcodeRawType", resourceCulture);
            }
        }
        
        public static string TX_BarcodeUid {
            get {
                return ResourceManager.GetString("TX_BarcodeUid", resourceCulture);
            }
        }
        
        public static string TX_BaseSalary {
            get {
                return ResourceManager.GetString("TX_BaseSalary", resourceCulture);
            }
        }
        
        public static string TX_BaseUnit {
            get {
                return ResourceManager.GetString("TX_BaseUnit", resourceCulture);
            }
        }
        
        public static string TX_BaseURL {
            get {
                return ResourceManager.GetString("TX_BaseURL", resourceCulture);
            }
        }
        
        public static string TX_BasicDetails {
            get {
                return ResourceManager.GetString("TX_BasicDetails", resourceCulture);
            }
        }
        
        public static string TX_BasicInfo {
            get {
                return ResourceManager.GetString("TX_BasicInfo", resourceCulture);
            }
        }
        
        public static string TX_BasicSalaryColon {
            get {
                return ResourceManager.GetString("TX_BasicSalaryColon", resourceCulture);
            }
        }
        
        public static string TX_Batch {
            get {
                return ResourceManager.GetString("TX_Batch", resourceCulture);
            }
        }
        
        public static string TX_BatchNo {
            get {
                return ResourceManager.GetString("TX_BatchNo", resourceCulture);
            }
        }
        
        public static string TX_BCD {
            get {
                return ResourceManager.GetString("TX_BCD", resourceCulture);
            }
        }
        
        public static string TX_BCDCOMPort {
            get {
                return ResourceManager.GetString("TX_BCDCOMPort", resourceCulture);
            }
        }
        
        public static string TX_BCDDescription {
            get {
                return ResourceManager.GetString("TX_BCDDescription", resourceCulture);
            }
        }
        
        public static string TX_BCDLength {
            get {
                return ResourceManager.GetString("TX_BCDLength", resourceCulture);
            }
        }
        
        public static string TX_Benefits {
            get {
                return ResourceManager.GetString("TX_Benefits", resourceCulture);
            }
        }
        
        public static string TX_Bill {
            get {
                return ResourceManager.GetString("TX_Bill", resourceCulture);
            }
        }
        
        public static string TX_Bill_2 {
            get {
                return ResourceManager.GetString("TX_Bill_2", resourceCulture);
            }
        }
        
        public static string TX_Biller {
            get {
                return ResourceManager.GetString("TX_Biller", resourceCulture);
            }
        }
        
        public static string TX_BillerAgent {
            get {
                return ResourceManager.GetString("TX_BillerAgent", resourceCulture);
            }
        }
        
        public static string TX_BillMode {
            get {
                return ResourceManager.GetString("TX_BillMode", resourceCulture);
            }
        }
        
        public static string TX_BillSummary {
            get {
                return ResourceManager.GetString("TX_BillSummary", resourceCulture);
            }
        }
        
        public static string TX_BiometricAccessControl {
            get {
                return ResourceManager.GetString("TX_BiometricAccessControl", resourceCulture);
            }
        }
        
        public static string TX_Biriyani {
            get {
                return ResourceManager.GetString("TX_Biriyani", resourceCulture);
            }
        }
        
        public static string TX_BloodColon {
            get {
                return ResourceManager.GetString("TX_BloodColon", resourceCulture);
            }
        }
        
        public static string TX_BodyMergeTagsFullNameMobileEmailCompanyNameSour {
            get {
                return ResourceManager.GetString("TX_BodyMergeTagsFullNameMobileEmailCompanyNameSour", resourceCulture);
            }
        }
        
        public static string TX_Bold {
            get {
                return ResourceManager.GetString("TX_Bold", resourceCulture);
            }
        }
        
        public static string TX_BonusColon {
            get {
                return ResourceManager.GetString("TX_BonusColon", resourceCulture);
            }
        }
        
        public static string TX_BorderThickness {
            get {
                return ResourceManager.GetString("TX_BorderThickness", resourceCulture);
            }
        }
        
        public static string TX_Bottom {
            get {
                return ResourceManager.GetString("TX_Bottom", resourceCulture);
            }
        }
        
        public static string TX_BottomLeft {
            get {
                return ResourceManager.GetString("TX_BottomLeft", resourceCulture);
            }
        }
        
        public static string TX_BottomRight {
            get {
                return ResourceManager.GetString("TX_BottomRight", resourceCulture);
            }
        }
        
        public static string TX_BPricewithTax {
            get {
                return ResourceManager.GetString("TX_BPricewithTax", resourceCulture);
            }
        }
        
        public static string TX_BranchIDColon {
            get {
                return ResourceManager.GetString("TX_BranchIDColon", resourceCulture);
            }
        }
        
        public static string TX_Brand {
            get {
                return ResourceManager.GetString("TX_Brand", resourceCulture);
            }
        }
        
        public static string TX_Brand_2 {
            get {
                return ResourceManager.GetString("TX_Brand_2", resourceCulture);
            }
        }
        
        public static string TX_BuildingNumber {
            get {
                return ResourceManager.GetString("TX_BuildingNumber", resourceCulture);
            }
        }
        
        public static string TX_BuisnessCategory {
            get {
                return ResourceManager.GetString("TX_BuisnessCategory", resourceCulture);
            }
        }
        
        public static string TX_BundleDescription {
            get {
                return ResourceManager.GetString("TX_BundleDescription", resourceCulture);
            }
        }
        
        public static string TX_BundlePieces {
            get {
                return ResourceManager.GetString("TX_BundlePieces", resourceCulture);
            }
        }
        
        public static string TX_BundlePrice {
            get {
                return ResourceManager.GetString("TX_BundlePrice", resourceCulture);
            }
        }
        
        public static string TX_BusinessDayIsAlreadyOpened {
            get {
                return ResourceManager.GetString("TX_BusinessDayIsAlreadyOpened", resourceCulture);
            }
        }
        
        public static string TX_BusinessDetails {
            get {
                return ResourceManager.GetString("TX_BusinessDetails", resourceCulture);
            }
        }
        
        public static string TX_BusinessInfo {
            get {
                return ResourceManager.GetString("TX_BusinessInfo", resourceCulture);
            }
        }
        
        public static string TX_Buying {
            get {
                return ResourceManager.GetString("TX_Buying", resourceCulture);
            }
        }
        
        public static string TX_BuyingPrice {
            get {
                return ResourceManager.GetString("TX_BuyingPrice", resourceCulture);
            }
        }

        public static string TX_BuyingPrice_2 {
            get {
                return ResourceManager.GetString("TX_BuyingPrice_2", resourceCulture);
            }
        }
        
        public static string TX_BuyingUnitTotal {
            get {
                return ResourceManager.GetString("TX_BuyingUnitTotal", resourceCulture);
            }
        }
        
        public static string TX_BuyPrice {
            get {
                return ResourceManager.GetString("TX_BuyPrice", resourceCulture);
            }
        }
    }
}
