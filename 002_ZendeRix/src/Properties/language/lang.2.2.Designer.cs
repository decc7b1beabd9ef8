namespace ZendeRix.Properties.language {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class lang {
        
        /// <summary>
        ///   Looks up a localized string similar to Tuesday.
        /// </summary>
        public static string Tuesday {
            get {
                return ResourceManager.GetString("Tuesday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2 Label in row.
        /// </summary>
        public static string TwoLabelInRow {
            get {
                return ResourceManager.GetString("TwoLabelInRow", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 2 Way Print.
        /// </summary>
        public static string TwoWayPrint {
            get {
                return ResourceManager.GetString("TwoWayPrint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 01:00 AM.
        /// </summary>
        public static string TX_0100Am {
            get {
                return ResourceManager.GetString("TX_0100Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 01:00 PM.
        /// </summary>
        public static string TX_0100Pm {
            get {
                return ResourceManager.GetString("TX_0100Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 02:00 AM.
        /// </summary>
        public static string TX_0200Am {
            get {
                return ResourceManager.GetString("TX_0200Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 02:00 PM.
        /// </summary>
        public static string TX_0200Pm {
            get {
                return ResourceManager.GetString("TX_0200Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 03:00 AM.
        /// </summary>
        public static string TX_0300Am {
            get {
                return ResourceManager.GetString("TX_0300Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 03:00 PM.
        /// </summary>
        public static string TX_0300Pm {
            get {
                return ResourceManager.GetString("TX_0300Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 04:00 AM.
        /// </summary>
        public static string TX_0400Am {
            get {
                return ResourceManager.GetString("TX_0400Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 04:00 PM.
        /// </summary>
        public static string TX_0400Pm {
            get {
                return ResourceManager.GetString("TX_0400Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 05:00 AM.
        /// </summary>
        public static string TX_0500Am {
            get {
                return ResourceManager.GetString("TX_0500Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 05:00 PM.
        /// </summary>
        public static string TX_0500Pm {
            get {
                return ResourceManager.GetString("TX_0500Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 06:00 AM.
        /// </summary>
        public static string TX_0600Am {
            get {
                return ResourceManager.GetString("TX_0600Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 06:00 PM.
        /// </summary>
        public static string TX_0600Pm {
            get {
                return ResourceManager.GetString("TX_0600Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 07:00 AM.
        /// </summary>
        public static string TX_0700Am {
            get {
                return ResourceManager.GetString("TX_0700Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 07:00 PM.
        /// </summary>
        public static string TX_0700Pm {
            get {
                return ResourceManager.GetString("TX_0700Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 08:00 AM.
        /// </summary>
        public static string TX_0800Am {
            get {
                return ResourceManager.GetString("TX_0800Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 08:00 PM.
        /// </summary>
        public static string TX_0800Pm {
            get {
                return ResourceManager.GetString("TX_0800Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 09:00 AM.
        /// </summary>
        public static string TX_0900Am {
            get {
                return ResourceManager.GetString("TX_0900Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 09:00 PM.
        /// </summary>
        public static string TX_0900Pm {
            get {
                return ResourceManager.GetString("TX_0900Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10:00 AM.
        /// </summary>
        public static string TX_1000Am {
            get {
                return ResourceManager.GetString("TX_1000Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 10:00 PM.
        /// </summary>
        public static string TX_1000Pm {
            get {
                return ResourceManager.GetString("TX_1000Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 11:00 AM.
        /// </summary>
        public static string TX_1100Am {
            get {
                return ResourceManager.GetString("TX_1100Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 11:00 PM.
        /// </summary>
        public static string TX_1100Pm {
            get {
                return ResourceManager.GetString("TX_1100Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 12:00 AM.
        /// </summary>
        public static string TX_1200Am {
            get {
                return ResourceManager.GetString("TX_1200Am", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 12:00 PM.
        /// </summary>
        public static string TX_1200Pm {
            get {
                return ResourceManager.GetString("TX_1200Pm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 Point Equals To.
        /// </summary>
        public static string TX_1PointEqualsTo {
            get {
                return ResourceManager.GetString("TX_1PointEqualsTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 1 Point For Every Sale Of.
        /// </summary>
        public static string TX_1PointForEverySaleOf {
            get {
                return ResourceManager.GetString("TX_1PointForEverySaleOf", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 24X7 Online Support.
        /// </summary>
        public static string TX_24X7OnlineSupport {
            get {
                return ResourceManager.GetString("TX_24X7OnlineSupport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to 24x7 Support.
        /// </summary>
        public static string TX_24x7Support {
            get {
                return ResourceManager.GetString("TX_24x7Support", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A1234.
        /// </summary>
        public static string TX_A1234 {
            get {
                return ResourceManager.GetString("TX_A1234", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Absent.
        /// </summary>
        public static string TX_Absent {
            get {
                return ResourceManager.GetString("TX_Absent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Acc.Bal.
        /// </summary>
        public static string TX_AccBal {
            get {
                return ResourceManager.GetString("TX_AccBal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Accepted.
        /// </summary>
        public static string TX_Accepted {
            get {
                return ResourceManager.GetString("TX_Accepted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Access is limited to cloud hosted branch databases (BRAN...).
        /// </summary>
        public static string TX_AccessIsLimitedToCloudHostedBranchDatabasesBran {
            get {
                return ResourceManager.GetString("TX_AccessIsLimitedToCloudHostedBranchDatabasesBran", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Account.
        /// </summary>
        public static string TX_Account {
            get {
                return ResourceManager.GetString("TX_Account", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Account name.
        /// </summary>
        public static string TX_AccountName {
            get {
                return ResourceManager.GetString("TX_AccountName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Account Narration.
        /// </summary>
        public static string TX_AccountNarration {
            get {
                return ResourceManager.GetString("TX_AccountNarration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Accounts.
        /// </summary>
        public static string TX_Accounts {
            get {
                return ResourceManager.GetString("TX_Accounts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Account Sub Groups.
        /// </summary>
        public static string TX_AccountSubGroups {
            get {
                return ResourceManager.GetString("TX_AccountSubGroups", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A counter opening is a process of starting a counter in the POS. After a counter is opened..
        /// </summary>
        public static string TX_ACounterOpeningIsAProcessOfStartingACounterInTh {
            get {
                return ResourceManager.GetString("TX_ACounterOpeningIsAProcessOfStartingACounterInTh", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Act.
        /// </summary>
        public static string TX_Act {
            get {
                return ResourceManager.GetString("TX_Act", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Action.
        /// </summary>
        public static string TX_Action {
            get {
                return ResourceManager.GetString("TX_Action", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Actions.
        /// </summary>
        public static string TX_Actions {
            get {
                return ResourceManager.GetString("TX_Actions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Active.
        /// </summary>
        public static string TX_Active {
            get {
                return ResourceManager.GetString("TX_Active", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Active lines.
        /// </summary>
        public static string TX_ActiveLines {
            get {
                return ResourceManager.GetString("TX_ActiveLines", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Activities.
        /// </summary>
        public static string TX_Activities {
            get {
                return ResourceManager.GetString("TX_Activities", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Actual Debited Amount.
        /// </summary>
        public static string TX_ActualDebitedAmount {
            get {
                return ResourceManager.GetString("TX_ActualDebitedAmount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Actual Qty.
        /// </summary>
        public static string TX_ActualQty {
            get {
                return ResourceManager.GetString("TX_ActualQty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Actual Supplier.
        /// </summary>
        public static string TX_ActualSupplier {
            get {
                return ResourceManager.GetString("TX_ActualSupplier", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A day opening is a process of starting a new business day in the POS. After a business day ..
        /// </summary>
        public static string TX_ADayOpeningIsAProcessOfStartingANewBusinessDayI {
            get {
                return ResourceManager.GetString("TX_ADayOpeningIsAProcessOfStartingANewBusinessDayI", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add.
        /// </summary>
        public static string TX_Add {
            get {
                return ResourceManager.GetString("TX_Add", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Activity.
        /// </summary>
        public static string TX_AddActivity {
            get {
                return ResourceManager.GetString("TX_AddActivity", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Category.
        /// </summary>
        public static string TX_AddCategory {
            get {
                return ResourceManager.GetString("TX_AddCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Department.
        /// </summary>
        public static string TX_AddDepartment {
            get {
                return ResourceManager.GetString("TX_AddDepartment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Employee Status.
        /// </summary>
        public static string TX_AddEmployeeStatus {
            get {
                return ResourceManager.GetString("TX_AddEmployeeStatus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional.
        /// </summary>
        public static string TX_Additional {
            get {
                return ResourceManager.GetString("TX_Additional", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional.
        /// </summary>
        public static string TX_Additional_2 {
            get {
                return ResourceManager.GetString("TX_Additional_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional Amount.
        /// </summary>
        public static string TX_AdditionalAmount {
            get {
                return ResourceManager.GetString("TX_AdditionalAmount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional Charges Type.
        /// </summary>
        public static string TX_AdditionalChargesType {
            get {
                return ResourceManager.GetString("TX_AdditionalChargesType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional Contacts.
        /// </summary>
        public static string TX_AdditionalContacts {
            get {
                return ResourceManager.GetString("TX_AdditionalContacts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional Expense.
        /// </summary>
        public static string TX_AdditionalExpense {
            get {
                return ResourceManager.GetString("TX_AdditionalExpense", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional Order Types.
        /// </summary>
        public static string TX_AdditionalOrderTypes {
            get {
                return ResourceManager.GetString("TX_AdditionalOrderTypes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Additional Time Period.
        /// </summary>
        public static string TX_AdditionalTimePeriod {
            get {
                return ResourceManager.GetString("TX_AdditionalTimePeriod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add Ons.
        /// </summary>
        public static string TX_AddOns {
            get {
                return ResourceManager.GetString("TX_AddOns", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Address.
        /// </summary>
        public static string TX_Address {
            get {
                return ResourceManager.GetString("TX_Address", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Address.
        /// </summary>
        public static string TX_Address_2 {
            get {
                return ResourceManager.GetString("TX_Address_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Address:.
        /// </summary>
        public static string TX_AddressColon {
            get {
                return ResourceManager.GetString("TX_AddressColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Address from Contact tab.
        /// </summary>
        public static string TX_AddressFromContactTab {
            get {
                return ResourceManager.GetString("TX_AddressFromContactTab", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add to List.
        /// </summary>
        public static string TX_AddToList {
            get {
                return ResourceManager.GetString("TX_AddToList", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Add To Sales.
        /// </summary>
        public static string TX_AddToSales {
            get {
                return ResourceManager.GetString("TX_AddToSales", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to ADJ1234.
        /// </summary>
        public static string TX_ADJ1234 {
            get {
                return ResourceManager.GetString("TX_ADJ1234", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Adjustments.
        /// </summary>
        public static string TX_Adjustments {
            get {
                return ResourceManager.GetString("TX_Adjustments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Adjustment Summary.
        /// </summary>
        public static string TX_AdjustmentSummary {
            get {
                return ResourceManager.GetString("TX_AdjustmentSummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Admin API Access Token.
        /// </summary>
        public static string TX_AdminApiAccessToken {
            get {
                return ResourceManager.GetString("TX_AdminApiAccessToken", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Admin API Access Token will be automatically fetched.
        /// </summary>
        public static string TX_AdminApiAccessTokenAutoFetched {
            get {
                return ResourceManager.GetString("TX_AdminApiAccessTokenAutoFetched", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Advance.
        /// </summary>
        public static string TX_Advance {
            get {
                return ResourceManager.GetString("TX_Advance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Advance.
        /// </summary>
        public static string TX_Advance_2 {
            get {
                return ResourceManager.GetString("TX_Advance_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Advance Amount.
        /// </summary>
        public static string TX_AdvanceAmount {
            get {
                return ResourceManager.GetString("TX_AdvanceAmount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Advance Received.
        /// </summary>
        public static string TX_AdvanceReceived {
            get {
                return ResourceManager.GetString("TX_AdvanceReceived", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A few defaults we&apos;ll apply to your install. You can change all of these at any time under Configure.
        /// </summary>
        public static string TX_AFewDefaultsWeLlApplyToYourInstallYouCanChangeA {
            get {
                return ResourceManager.GetString("TX_AFewDefaultsWeLlApplyToYourInstallYouCanChangeA", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Age:.
        /// </summary>
        public static string TX_AgeColon {
            get {
                return ResourceManager.GetString("TX_AgeColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent.
        /// </summary>
        public static string TX_Agent {
            get {
                return ResourceManager.GetString("TX_Agent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Agent.
        /// </summary>
        public static string TX_Agent_2 {
            get {
                return ResourceManager.GetString("TX_Agent_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Ai &amp; Credit.
        /// </summary>
        public static string TX_AiCredit {
            get {
                return ResourceManager.GetString("TX_AiCredit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alias.
        /// </summary>
        public static string TX_Alias {
            get {
                return ResourceManager.GetString("TX_Alias", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alignment.
        /// </summary>
        public static string TX_Alignment {
            get {
                return ResourceManager.GetString("TX_Alignment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All.
        /// </summary>
        public static string TX_All {
            get {
                return ResourceManager.GetString("TX_All", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Absent.
        /// </summary>
        public static string TX_AllAbsent {
            get {
                return ResourceManager.GetString("TX_AllAbsent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Half Day.
        /// </summary>
        public static string TX_AllHalfDay {
            get {
                return ResourceManager.GetString("TX_AllHalfDay", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Invoice.
        /// </summary>
        public static string TX_AllInvoice {
            get {
                return ResourceManager.GetString("TX_AllInvoice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Modules At A Glance.
        /// </summary>
        public static string TX_AllModulesAtAGlance {
            get {
                return ResourceManager.GetString("TX_AllModulesAtAGlance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow invoicing.
        /// </summary>
        public static string TX_AllowInvoicing {
            get {
                return ResourceManager.GetString("TX_AllowInvoicing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow Purchase.
        /// </summary>
        public static string TX_AllowPurchase {
            get {
                return ResourceManager.GetString("TX_AllowPurchase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow Round-off In.
        /// </summary>
        public static string TX_AllowRoundoffIn {
            get {
                return ResourceManager.GetString("TX_AllowRoundoffIn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Allow Round Off In.
        /// </summary>
        public static string TX_AllowRoundOffIn_2 {
            get {
                return ResourceManager.GetString("TX_AllowRoundOffIn_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Present.
        /// </summary>
        public static string TX_AllPresent {
            get {
                return ResourceManager.GetString("TX_AllPresent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Public Holiday.
        /// </summary>
        public static string TX_AllPublicHoliday {
            get {
                return ResourceManager.GetString("TX_AllPublicHoliday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Shortcuts.
        /// </summary>
        public static string TX_AllShortcuts {
            get {
                return ResourceManager.GetString("TX_AllShortcuts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All Types.
        /// </summary>
        public static string TX_AllTypes {
            get {
                return ResourceManager.GetString("TX_AllTypes", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Alternate.
        /// </summary>
        public static string TX_Alternate {
            get {
                return ResourceManager.GetString("TX_Alternate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amazon.
        /// </summary>
        public static string TX_Amazon {
            get {
                return ResourceManager.GetString("TX_Amazon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amazon Region.
        /// </summary>
        public static string TX_AmazonRegion {
            get {
                return ResourceManager.GetString("TX_AmazonRegion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amount.
        /// </summary>
        public static string TX_Amount {
            get {
                return ResourceManager.GetString("TX_Amount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amount.
        /// </summary>
        public static string TX_Amount_2 {
            get {
                return ResourceManager.GetString("TX_Amount_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amount Due.
        /// </summary>
        public static string TX_AmountDue {
            get {
                return ResourceManager.GetString("TX_AmountDue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amount &gt;=.
        /// </summary>
        public static string TX_AmountGreaterEqual {
            get {
                return ResourceManager.GetString("TX_AmountGreaterEqual", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amount Discount.
        /// </summary>
        public static string TX_AmountDiscount {
            get {
                return ResourceManager.GetString("TX_AmountDiscount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Quantity Discount.
        /// </summary>
        public static string TX_QuantityDiscount {
            get {
                return ResourceManager.GetString("TX_QuantityDiscount", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Qty From.
        /// </summary>
        public static string TX_QtyFrom {
            get {
                return ResourceManager.GetString("TX_QtyFrom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Qty To.
        /// </summary>
        public static string TX_QtyTo {
            get {
                return ResourceManager.GetString("TX_QtyTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amount In Words.
        /// </summary>
        public static string TX_AmountInWords {
            get {
                return ResourceManager.GetString("TX_AmountInWords", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amounts.
        /// </summary>
        public static string TX_Amounts {
            get {
                return ResourceManager.GetString("TX_Amounts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Amount Words.
        /// </summary>
        public static string TX_AmountWords {
            get {
                return ResourceManager.GetString("TX_AmountWords", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A new version is released, please update to get new features..
        /// </summary>
        public static string TX_ANewVersionIsReleasedPleaseUpdateToGetNewFeatur {
            get {
                return ResourceManager.GetString("TX_ANewVersionIsReleasedPleaseUpdateToGetNewFeatur", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Api.
        /// </summary>
        public static string TX_Api {
            get {
                return ResourceManager.GetString("TX_Api", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to API Endpoint Url.
        /// </summary>
        public static string TX_ApiEndpointUrl {
            get {
                return ResourceManager.GetString("TX_ApiEndpointUrl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to API Key.
        /// </summary>
        public static string TX_APIKey {
            get {
                return ResourceManager.GetString("TX_APIKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Api Password.
        /// </summary>
        public static string TX_ApiPassword {
            get {
                return ResourceManager.GetString("TX_ApiPassword", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to API Secret.
        /// </summary>
        public static string TX_APISecret {
            get {
                return ResourceManager.GetString("TX_APISecret", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to API Server.
        /// </summary>
        public static string TX_APIServer {
            get {
                return ResourceManager.GetString("TX_APIServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Api Version.
        /// </summary>
        public static string TX_ApiVersion {
            get {
                return ResourceManager.GetString("TX_ApiVersion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Api Version (Shopify).
        /// </summary>
        public static string TX_ApiVersionShopify {
            get {
                return ResourceManager.GetString("TX_ApiVersionShopify", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Applicable On.
        /// </summary>
        public static string TX_ApplicableOn {
            get {
                return ResourceManager.GetString("TX_ApplicableOn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Application Id.
        /// </summary>
        public static string TX_ApplicationId {
            get {
                return ResourceManager.GetString("TX_ApplicationId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Application Secret.
        /// </summary>
        public static string TX_ApplicationSecret {
            get {
                return ResourceManager.GetString("TX_ApplicationSecret", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Applies To.
        /// </summary>
        public static string TX_AppliesTo {
            get {
                return ResourceManager.GetString("TX_AppliesTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Apply.
        /// </summary>
        public static string TX_Apply {
            get {
                return ResourceManager.GetString("TX_Apply", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click Apply Shift to apply shift to selected user..
        /// </summary>
        public static string TX_ApplyShiftTooltip {
            get {
                return ResourceManager.GetString("TX_ApplyShiftTooltip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to App Permissions.
        /// </summary>
        public static string TX_AppPermissions {
            get {
                return ResourceManager.GetString("TX_AppPermissions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Approved By.
        /// </summary>
        public static string TX_ApprovedBy {
            get {
                return ResourceManager.GetString("TX_ApprovedBy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to April.
        /// </summary>
        public static string TX_April {
            get {
                return ResourceManager.GetString("TX_April", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Archive.
        /// </summary>
        public static string TX_Archive {
            get {
                return ResourceManager.GetString("TX_Archive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Article.
        /// </summary>
        public static string TX_Article {
            get {
                return ResourceManager.GetString("TX_Article", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Article.
        /// </summary>
        public static string TX_Article_2 {
            get {
                return ResourceManager.GetString("TX_Article_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Article No.
        /// </summary>
        public static string TX_ArticleNo {
            get {
                return ResourceManager.GetString("TX_ArticleNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A shift opening is a process of starting a new shift in the POS. After a shift is opened, you....
        /// </summary>
        public static string TX_AShiftOpeningIsAProcessOfStartingANewShiftInThe {
            get {
                return ResourceManager.GetString("TX_AShiftOpeningIsAProcessOfStartingANewShiftInThe", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assigned To.
        /// </summary>
        public static string TX_AssignedTo {
            get {
                return ResourceManager.GetString("TX_AssignedTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Assignment.
        /// </summary>
        public static string TX_Assignment {
            get {
                return ResourceManager.GetString("TX_Assignment", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attachments.
        /// </summary>
        public static string TX_Attachments {
            get {
                return ResourceManager.GetString("TX_Attachments", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attendance Register.
        /// </summary>
        public static string TX_AttendanceRegister {
            get {
                return ResourceManager.GetString("TX_AttendanceRegister", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attendance Report.
        /// </summary>
        public static string TX_AttendanceReport {
            get {
                return ResourceManager.GetString("TX_AttendanceReport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Audio Message.
        /// </summary>
        public static string TX_AudioMessage {
            get {
                return ResourceManager.GetString("TX_AudioMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to August.
        /// </summary>
        public static string TX_August {
            get {
                return ResourceManager.GetString("TX_August", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto.
        /// </summary>
        public static string TX_Auto {
            get {
                return ResourceManager.GetString("TX_Auto", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto Checkout.
        /// </summary>
        public static string TX_AutoCheckout {
            get {
                return ResourceManager.GetString("TX_AutoCheckout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto Checkout Description.
        /// </summary>
        public static string TX_AutoCheckoutDesc {
            get {
                return ResourceManager.GetString("TX_AutoCheckoutDesc", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto Checkout Hours.
        /// </summary>
        public static string TX_AutoCheckoutHours {
            get {
                return ResourceManager.GetString("TX_AutoCheckoutHours", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto Closing lets you take the daily stock of all the shops by scanning the items present in the shop..
        /// </summary>
        public static string TX_AutoClosingDescription {
            get {
                return ResourceManager.GetString("TX_AutoClosingDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto link by SKU.
        /// </summary>
        public static string TX_AutoLinkBySku {
            get {
                return ResourceManager.GetString("TX_AutoLinkBySku", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Automobile/Computer Shops/Mobile Shops/Transportation.
        /// </summary>
        public static string TX_AutomobileComputerShopsMobileShopsTransportatio {
            get {
                return ResourceManager.GetString("TX_AutomobileComputerShopsMobileShopsTransportatio", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Auto Translate.
        /// </summary>
        public static string TX_AutoTranslate {
            get {
                return ResourceManager.GetString("TX_AutoTranslate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Available.
        /// </summary>
        public static string TX_Available {
            get {
                return ResourceManager.GetString("TX_Available", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to A variant type is a product attribute like size, color, style, package types etc..
        /// </summary>
        public static string TX_AVariantTypeIsAProductAttributeLikeSizeColorSty {
            get {
                return ResourceManager.GetString("TX_AVariantTypeIsAProductAttributeLikeSizeColorSty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Average In-Time.
        /// </summary>
        public static string TX_AverageInTime {
            get {
                return ResourceManager.GetString("TX_AverageInTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Average Out-Time.
        /// </summary>
        public static string TX_AverageOutTime {
            get {
                return ResourceManager.GetString("TX_AverageOutTime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Average Working Hour.
        /// </summary>
        public static string TX_AverageWorkingHour {
            get {
                return ResourceManager.GetString("TX_AverageWorkingHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to B1234.
        /// </summary>
        public static string TX_B1234 {
            get {
                return ResourceManager.GetString("TX_B1234", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Backup your data at any time with one click..
        /// </summary>
        public static string TX_BackupDescription {
            get {
                return ResourceManager.GetString("TX_BackupDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bal.
        /// </summary>
        public static string TX_Bal {
            get {
                return ResourceManager.GetString("TX_Bal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Balance.
        /// </summary>
        public static string TX_Balance {
            get {
                return ResourceManager.GetString("TX_Balance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Balance.
        /// </summary>
        public static string TX_Balance_2 {
            get {
                return ResourceManager.GetString("TX_Balance_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Balance.
        /// </summary>
        public static string TX_Balance_3 {
            get {
                return ResourceManager.GetString("TX_Balance_3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Balance Staff Salary.
        /// </summary>
        public static string TX_BalanceStaffSalary {
            get {
                return ResourceManager.GetString("TX_BalanceStaffSalary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bank.
        /// </summary>
        public static string TX_Bank {
            get {
                return ResourceManager.GetString("TX_Bank", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bank Date.
        /// </summary>
        public static string TX_BankDate {
            get {
                return ResourceManager.GetString("TX_BankDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bank Details.
        /// </summary>
        public static string TX_BankDetails {
            get {
                return ResourceManager.GetString("TX_BankDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Barcode.
        /// </summary>
        public static string TX_Barcode {
            get {
                return ResourceManager.GetString("TX_Barcode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Barcode Is Unique.
        /// </summary>
        public static string TX_BarcodeIsUnique {
            get {
                return ResourceManager.GetString("TX_BarcodeIsUnique", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Barcode Prefix.
        /// </summary>
        public static string TX_BarcodePrefix {
            get {
                return ResourceManager.GetString("TX_BarcodePrefix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Raw Barcode (EAN 13).
        /// </summary>
        public static string TX_BarcodeRaw {
            get {
                return ResourceManager.GetString("TX_BarcodeRaw", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Barcode Raw Type.
        /// </summary>
        public static string TX_BarcodeRawType {
            get {
                return ResourceManager.GetString("TX_BarcodeRawType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Barcode UID.
        /// </summary>
        public static string TX_BarcodeUid {
            get {
                return ResourceManager.GetString("TX_BarcodeUid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Base Salary.
        /// </summary>
        public static string TX_BaseSalary {
            get {
                return ResourceManager.GetString("TX_BaseSalary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Base Unit.
        /// </summary>
        public static string TX_BaseUnit {
            get {
                return ResourceManager.GetString("TX_BaseUnit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Base URL.
        /// </summary>
        public static string TX_BaseURL {
            get {
                return ResourceManager.GetString("TX_BaseURL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Basic Details.
        /// </summary>
        public static string TX_BasicDetails {
            get {
                return ResourceManager.GetString("TX_BasicDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Basic Info.
        /// </summary>
        public static string TX_BasicInfo {
            get {
                return ResourceManager.GetString("TX_BasicInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Basic Salary:.
        /// </summary>
        public static string TX_BasicSalaryColon {
            get {
                return ResourceManager.GetString("TX_BasicSalaryColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Batch.
        /// </summary>
        public static string TX_Batch {
            get {
                return ResourceManager.GetString("TX_Batch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Batch No.
        /// </summary>
        public static string TX_BatchNo {
            get {
                return ResourceManager.GetString("TX_BatchNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BCD.
        /// </summary>
        public static string TX_BCD {
            get {
                return ResourceManager.GetString("TX_BCD", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BCD COM Port.
        /// </summary>
        public static string TX_BCDCOMPort {
            get {
                return ResourceManager.GetString("TX_BCDCOMPort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BCD Description.
        /// </summary>
        public static string TX_BCDDescription {
            get {
                return ResourceManager.GetString("TX_BCDDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to BCD Length.
        /// </summary>
        public static string TX_BCDLength {
            get {
                return ResourceManager.GetString("TX_BCDLength", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Benefits.
        /// </summary>
        public static string TX_Benefits {
            get {
                return ResourceManager.GetString("TX_Benefits", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bill.
        /// </summary>
        public static string TX_Bill {
            get {
                return ResourceManager.GetString("TX_Bill", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bill.
        /// </summary>
        public static string TX_Bill_2 {
            get {
                return ResourceManager.GetString("TX_Bill_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Biller.
        /// </summary>
        public static string TX_Biller {
            get {
                return ResourceManager.GetString("TX_Biller", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Biller Agent.
        /// </summary>
        public static string TX_BillerAgent {
            get {
                return ResourceManager.GetString("TX_BillerAgent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bill Mode.
        /// </summary>
        public static string TX_BillMode {
            get {
                return ResourceManager.GetString("TX_BillMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bill Summary.
        /// </summary>
        public static string TX_BillSummary {
            get {
                return ResourceManager.GetString("TX_BillSummary", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Biometric Access Control Module.
        /// </summary>
        public static string TX_BiometricAccessControl {
            get {
                return ResourceManager.GetString("TX_BiometricAccessControl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Biriyani.
        /// </summary>
        public static string TX_Biriyani {
            get {
                return ResourceManager.GetString("TX_Biriyani", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Blood:.
        /// </summary>
        public static string TX_BloodColon {
            get {
                return ResourceManager.GetString("TX_BloodColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Body (Please use merge tags like {FULLNAME}, {MOBILE}, {EMAIL}, {COMPANY_NAME}, {SOURCE}, {DATE} to construct messages).
        /// </summary>
        public static string TX_BodyMergeTagsFullNameMobileEmailCompanyNameSour {
            get {
                return ResourceManager.GetString("TX_BodyMergeTagsFullNameMobileEmailCompanyNameSour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bold.
        /// </summary>
        public static string TX_Bold {
            get {
                return ResourceManager.GetString("TX_Bold", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bonus:.
        /// </summary>
        public static string TX_BonusColon {
            get {
                return ResourceManager.GetString("TX_BonusColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Border Thickness.
        /// </summary>
        public static string TX_BorderThickness {
            get {
                return ResourceManager.GetString("TX_BorderThickness", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bottom.
        /// </summary>
        public static string TX_Bottom {
            get {
                return ResourceManager.GetString("TX_Bottom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bottom Left.
        /// </summary>
        public static string TX_BottomLeft {
            get {
                return ResourceManager.GetString("TX_BottomLeft", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bottom Right.
        /// </summary>
        public static string TX_BottomRight {
            get {
                return ResourceManager.GetString("TX_BottomRight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to B Price with Tax.
        /// </summary>
        public static string TX_BPricewithTax {
            get {
                return ResourceManager.GetString("TX_BPricewithTax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Branch ID:.
        /// </summary>
        public static string TX_BranchIDColon {
            get {
                return ResourceManager.GetString("TX_BranchIDColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Brand.
        /// </summary>
        public static string TX_Brand {
            get {
                return ResourceManager.GetString("TX_Brand", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Brand.
        /// </summary>
        public static string TX_Brand_2 {
            get {
                return ResourceManager.GetString("TX_Brand_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Building Number.
        /// </summary>
        public static string TX_BuildingNumber {
            get {
                return ResourceManager.GetString("TX_BuildingNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Buisness Category.
        /// </summary>
        public static string TX_BuisnessCategory {
            get {
                return ResourceManager.GetString("TX_BuisnessCategory", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bundle Description.
        /// </summary>
        public static string TX_BundleDescription {
            get {
                return ResourceManager.GetString("TX_BundleDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bundle Pieces.
        /// </summary>
        public static string TX_BundlePieces {
            get {
                return ResourceManager.GetString("TX_BundlePieces", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bundle Price.
        /// </summary>
        public static string TX_BundlePrice {
            get {
                return ResourceManager.GetString("TX_BundlePrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business day is already opened..
        /// </summary>
        public static string TX_BusinessDayIsAlreadyOpened {
            get {
                return ResourceManager.GetString("TX_BusinessDayIsAlreadyOpened", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business Details.
        /// </summary>
        public static string TX_BusinessDetails {
            get {
                return ResourceManager.GetString("TX_BusinessDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Business Info.
        /// </summary>
        public static string TX_BusinessInfo {
            get {
                return ResourceManager.GetString("TX_BusinessInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Buying.
        /// </summary>
        public static string TX_Buying {
            get {
                return ResourceManager.GetString("TX_Buying", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Buying Price.
        /// </summary>
        public static string TX_BuyingPrice {
            get {
                return ResourceManager.GetString("TX_BuyingPrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Buying Price.
        /// </summary>
        public static string TX_BuyingPrice_2 {
            get {
                return ResourceManager.GetString("TX_BuyingPrice_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Buying Unit Total.
        /// </summary>
        public static string TX_BuyingUnitTotal {
            get {
                return ResourceManager.GetString("TX_BuyingUnitTotal", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Buy Price.
        /// </summary>
        public static string TX_BuyPrice {
            get {
                return ResourceManager.GetString("TX_BuyPrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By-products.
        /// </summary>
        public static string TX_Byproducts {
            get {
                return ResourceManager.GetString("TX_Byproducts", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to By-Products.
        /// </summary>
        public static string TX_ByProducts_2 {
            get {
                return ResourceManager.GetString("TX_ByProducts_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to C1234.
        /// </summary>
        public static string TX_C1234 {
            get {
                return ResourceManager.GetString("TX_C1234", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cache Limit (MB).
        /// </summary>
        public static string TX_CacheLimitMb {
            get {
                return ResourceManager.GetString("TX_CacheLimitMb", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Cafe/Restaurant/Coffee Shop/Food Trucks/Buffet/Pubs/Bar..
        /// </summary>
        public static string TX_CafeRestaurantCoffeeShopFoodTrucksBuffetPubsBar {
            get {
                return ResourceManager.GetString("TX_CafeRestaurantCoffeeShopFoodTrucksBuffetPubsBar", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Calls, Meetings and Tasks Assigned to You.
        /// </summary>
        public static string TX_CallsMeetingsAndTasksAssignedToYou {
            get {
                return ResourceManager.GetString("TX_CallsMeetingsAndTasksAssignedToYou", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Calls, Meetings and Tasks Scheduled for You (Overdue First).
        /// </summary>
        public static string TX_CallsMeetingsAndTasksScheduledForYouOverdueFirs {
            get {
                return ResourceManager.GetString("TX_CallsMeetingsAndTasksScheduledForYouOverdueFirs", resourceCulture);
            }
        }
    }
}
