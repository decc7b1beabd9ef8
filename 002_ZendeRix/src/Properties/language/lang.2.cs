/*
 * Exposes localized text as static read-only properties of the partial class lang. Each getter
 * passes a fixed key string, identical to the property's own name, together with resourceCulture
 * to the class's ResourceManager and returns whatever string comes back. This code keeps no state
 * and caches nothing, so every read does a fresh lookup. Changing resourceCulture between two
 * reads can therefore change the text the second read returns. The only shared dependencies are
 * those two members, and no call order is required beyond their being usable when a getter runs.
 */
namespace ZendeRix.Properties.language {
    public partial class lang {
        
        /// <summary>
        /// Each getter's string literal is a separate copy of the key and is not derived from the
        /// property name. Renaming the property leaves the key unchanged, and renaming the literal
        /// without renaming the resource entry makes the getter return null.
        /// </summary>
        public static string TX_QuickFlags {
            get {
                // GetString looks for the key first in resources for resourceCulture, then in each
                // parent culture, and finally in the neutral resources. With a culture of fr-FR,
                // for example, it tries fr-FR, then fr, then neutral, and returns the first match.
                // If resourceCulture is null, the current UI culture is used instead.
                return ResourceManager.GetString("TX_QuickFlags", resourceCulture);
            }
        }

        /// <summary>
        /// Like every getter here, this one returns null instead of throwing when no resource set,
        /// at any level of the fallback chain, contains the key. Callers that concatenate or format
        /// the result should allow for null.
        /// </summary>
        public static string TX_QuickMemoReminders {
            get {
                return ResourceManager.GetString("TX_QuickMemoReminders", resourceCulture);
            }
        }
        
        public static string TX_Quickpay {
            get {
                return ResourceManager.GetString("TX_Quickpay", resourceCulture);
            }
        }
        
        public static string TX_QuickReferenceForAllHotkeys {
            // Key lookups match the whole name. Sharing a prefix with a neighbouring key, such as
            // TX_Quick here, has no effect on which entry is found.
            get {
                return ResourceManager.GetString("TX_QuickReferenceForAllHotkeys", resourceCulture);
            }
        }
        
        public static string TX_R1234 {
            // The key is passed exactly as written, digits included. The ResourceManager treats it
            // as an opaque name, so nothing is parsed out of it.
            get {
                return ResourceManager.GetString("TX_R1234", resourceCulture);
            }
        }
        
        public static string TX_Ready {
            // A MissingManifestResourceException, not null, is what GetString raises when no
            // usable resource set can be found for any culture in the chain. A single missing key
            // gives null, but missing resources altogether give an exception.
            get {
                return ResourceManager.GetString("TX_Ready", resourceCulture);
            }
        }
        
        public static string TX_Reason {
            get {
                return ResourceManager.GetString("TX_Reason", resourceCulture);
            }
        }
        
        public static string TX_Receipt {
            get {
                return ResourceManager.GetString("TX_Receipt", resourceCulture);
            }
        }
        
        public static string TX_ReceiptAgentDescription {
            get {
                return ResourceManager.GetString("TX_ReceiptAgentDescription", resourceCulture);
            }
        }
        
        public static string TX_Receipts {
            // TX_Receipt and TX_Receipts are unrelated keys. Each must have its own entry in every
            // resource file that should translate it.
            get {
                return ResourceManager.GetString("TX_Receipts", resourceCulture);
            }
        }
        
        public static string TX_ReceivedQty {
            get {
                return ResourceManager.GetString("TX_ReceivedQty", resourceCulture);
            }
        }
        
        public static string TX_RecentActivity {
            get {
                return ResourceManager.GetString("TX_RecentActivity", resourceCulture);
            }
        }
        
        public static string TX_RecentLeads {
            get {
                return ResourceManager.GetString("TX_RecentLeads", resourceCulture);
            }
        }
        
        public static string TX_RecentOpenTickets {
            get {
                return ResourceManager.GetString("TX_RecentOpenTickets", resourceCulture);
            }
        }
        
        public static string TX_RecentSalesPurchase {
            get {
                return ResourceManager.GetString("TX_RecentSalesPurchase", resourceCulture);
            }
        }
        
        public static string TX_Recurrence {
            get {
                return ResourceManager.GetString("TX_Recurrence", resourceCulture);
            }
        }
        
        public static string TX_Ref {
            // TX_Ref, TX_Ref_2 and TX_Reference are three distinct keys. The ResourceManager does
            // not fall back from one to another, even though one is a prefix of the others.
            get {
                return ResourceManager.GetString("TX_Ref", resourceCulture);
            }
        }
        
        public static string TX_Ref_2 {
            // The _2 suffix means nothing to GetString. It only makes the name differ from TX_Ref,
            // and a culture that translates TX_Ref but not TX_Ref_2 still falls back to the
            // neutral value for this key.
            get {
                return ResourceManager.GetString("TX_Ref_2", resourceCulture);
            }
        }
        
        public static string TX_Reference {
            // Because matching is on the full name, removing the TX_Ref entry from a resource file
            // does not make this property fall back to it, and removing this one does not affect
            // TX_Ref.
            get {
                return ResourceManager.GetString("TX_Reference", resourceCulture);
            }
        }
        
        public static string TX_ReferenceDescription {
            get {
                return ResourceManager.GetString("TX_ReferenceDescription", resourceCulture);
            }
        }
        
        public static string TX_ReferencesProductInterest {
            get {
                return ResourceManager.GetString("TX_ReferencesProductInterest", resourceCulture);
            }
        }
        
        public static string TX_ReferenceTagsAndExtraMetadata {
            get {
                return ResourceManager.GetString("TX_ReferenceTagsAndExtraMetadata", resourceCulture);
            }
        }
        
        public static string TX_ReferenceVoucherTotalsAllAccounts {
            get {
                return ResourceManager.GetString("TX_ReferenceVoucherTotalsAllAccounts", resourceCulture);
            }
        }
        
        public static string TX_RefNoInvoice {
            get {
                return ResourceManager.GetString("TX_RefNoInvoice", resourceCulture);
            }
        }
        
        public static string TX_RegisteredCustomersOnly {
            get {
                return ResourceManager.GetString("TX_RegisteredCustomersOnly", resourceCulture);
            }
        }
        
        public static string TX_RegisteredMobileNumber {
            get {
                return ResourceManager.GetString("TX_RegisteredMobileNumber", resourceCulture);
            }
        }
        
        public static string TX_RemainingBalance {
            get {
                return ResourceManager.GetString("TX_RemainingBalance", resourceCulture);
            }
        }
        
        public static string TX_Remark {
            // TX_Remark and TX_Remarks differ only by the trailing s. Each is looked up
            // independently, and a typo that drops or adds that letter silently switches to the
            // other entry.
            get {
                return ResourceManager.GetString("TX_Remark", resourceCulture);
            }
        }
        
        public static string TX_Remarks {
            get {
                return ResourceManager.GetString("TX_Remarks", resourceCulture);
            }
        }
        
        public static string TX_RemDate {
            // TX_RemDate and TX_ReminderDate are separate keys. The shorter one is not an alias of
            // the longer, so both entries must exist.
            get {
                return ResourceManager.GetString("TX_RemDate", resourceCulture);
            }
        }
        
        public static string TX_ReminderDate {
            get {
                return ResourceManager.GetString("TX_ReminderDate", resourceCulture);
            }
        }
        
        public static string TX_Reminders {
            get {
                return ResourceManager.GetString("TX_Reminders", resourceCulture);
            }
        }
        
        public static string TX_RemoveLayer {
            get {
                return ResourceManager.GetString("TX_RemoveLayer", resourceCulture);
            }
        }
        
        public static string TX_RenderDynamicHint {
            get {
                return ResourceManager.GetString("TX_RenderDynamicHint", resourceCulture);
            }
        }
        
        public static string TX_RenewPCSID {
            get {
                return ResourceManager.GetString("TX_RenewPCSID", resourceCulture);
            }
        }
        
        public static string TX_RentalReturn {
            get {
                return ResourceManager.GetString("TX_RentalReturn", resourceCulture);
            }
        }
        
        public static string TX_RentalSale {
            get {
                return ResourceManager.GetString("TX_RentalSale", resourceCulture);
            }
        }
        
        public static string TX_RentalSlabs {
            get {
                return ResourceManager.GetString("TX_RentalSlabs", resourceCulture);
            }
        }
        
        public static string TX_Replay {
            get {
                return ResourceManager.GetString("TX_Replay", resourceCulture);
            }
        }
        
        public static string TX_ReportbyclosingDescription {
            get {
                return ResourceManager.GetString("TX_ReportbyclosingDescription", resourceCulture);
            }
        }
        
        public static string TX_ReportExportSettings {
            get {
                return ResourceManager.GetString("TX_ReportExportSettings", resourceCulture);
            }
        }
        
        public static string TX_ReportHeadings {
            get {
                return ResourceManager.GetString("TX_ReportHeadings", resourceCulture);
            }
        }
        
        public static string TX_ReportsFromFYStartDate {
            get {
                return ResourceManager.GetString("TX_ReportsFromFYStartDate", resourceCulture);
            }
        }
        
        public static string TX_ReportsFromMonthStartDate {
            get {
                return ResourceManager.GetString("TX_ReportsFromMonthStartDate", resourceCulture);
            }
        }
        
        public static string TX_ReportSummary {
            get {
                return ResourceManager.GetString("TX_ReportSummary", resourceCulture);
            }
        }
        
        public static string TX_ReportType {
            get {
                return ResourceManager.GetString("TX_ReportType", resourceCulture);
            }
        }
        
        public static string TX_ReprintKOT {
            get {
                return ResourceManager.GetString("TX_ReprintKOT", resourceCulture);
            }
        }
        
        public static string TX_RequestACallback {
            // TX_RequestACallback and TX_RequestCallback are two keys that differ by one letter. A
            // culture may translate one and not the other, and each falls back on its own.
            get {
                return ResourceManager.GetString("TX_RequestACallback", resourceCulture);
            }
        }
        
        public static string TX_RequestCallback {
            get {
                return ResourceManager.GetString("TX_RequestCallback", resourceCulture);
            }
        }
        
        public static string TX_Requisition {
            get {
                return ResourceManager.GetString("TX_Requisition", resourceCulture);
            }
        }
        
        public static string TX_Reset {
            get {
                return ResourceManager.GetString("TX_Reset", resourceCulture);
            }
        }
        
        public static string TX_ResetZoom {
            // TX_ResetZoom and TX_ResetZoomToDefault are looked up separately. The longer name is
            // never tried when the shorter one is missing, or the other way round.
            get {
                return ResourceManager.GetString("TX_ResetZoom", resourceCulture);
            }
        }
        
        public static string TX_ResetZoomToDefault {
            get {
                return ResourceManager.GetString("TX_ResetZoomToDefault", resourceCulture);
            }
        }
        
        public static string TX_Resolution {
            get {
                return ResourceManager.GetString("TX_Resolution", resourceCulture);
            }
        }
        
        public static string TX_Restaurant {
            get {
                return ResourceManager.GetString("TX_Restaurant", resourceCulture);
            }
        }
        
        public static string TX_RestaurantID {
            get {
                return ResourceManager.GetString("TX_RestaurantID", resourceCulture);
            }
        }
        
        public static string TX_RestaurantPosDevelopment {
            get {
                return ResourceManager.GetString("TX_RestaurantPosDevelopment", resourceCulture);
            }
        }
        
        public static string TX_RestrictSensitiveOperationsWithAPassword {
            get {
                return ResourceManager.GetString("TX_RestrictSensitiveOperationsWithAPassword", resourceCulture);
            }
        }
        
        public static string TX_Return {
            get {
                return ResourceManager.GetString("TX_Return", resourceCulture);
            }
        }
        
        public static string TX_ReturnAmount {
            get {
                return ResourceManager.GetString("TX_ReturnAmount", resourceCulture);
            }
        }
        
        public static string TX_ReturnCart {
            get {
                return ResourceManager.GetString("TX_ReturnCart", resourceCulture);
            }
        }
        
        public static string TX_Returned {
            get {
                return ResourceManager.GetString("TX_Returned", resourceCulture);
            }
        }
        
        public static string TX_ReturnQty {
            get {
                return ResourceManager.GetString("TX_ReturnQty", resourceCulture);
            }
        }
        
        public static string TX_Returns {
            get {
                return ResourceManager.GetString("TX_Returns", resourceCulture);
            }
        }
        
        public static string TX_RfidGate {
            get {
                return ResourceManager.GetString("TX_RfidGate", resourceCulture);
            }
        }
        
        public static string TX_Rice {
            get {
                return ResourceManager.GetString("TX_Rice", resourceCulture);
            }
        }
        
        public static string TX_Right {
            get {
                return ResourceManager.GetString("TX_Right", resourceCulture);
            }
        }
        
        public static string TX_RightTable {
            get {
                return ResourceManager.GetString("TX_RightTable", resourceCulture);
            }
        }
        
        public static string TX_RotateAngle {
            get {
                return ResourceManager.GetString("TX_RotateAngle", resourceCulture);
            }
        }
        
        public static string TX_RoundBillingTotals {
            get {
                return ResourceManager.GetString("TX_RoundBillingTotals", resourceCulture);
            }
        }
        
        public static string TX_Roundoff {
            // TX_Roundoff, TX_Roundoff_2 and TX_RoundOff_3 differ in suffix and, for the third, in
            // the casing of O. GetString compares names case-sensitively unless the manager's
            // IgnoreCase is set, so each literal must match its entry exactly.
            get {
                return ResourceManager.GetString("TX_Roundoff", resourceCulture);
            }
        }
        
        public static string TX_Roundoff_2 {
            // The suffix makes this a key of its own. Deleting TX_Roundoff from a culture's
            // resources does not change what this property returns.
            get {
                return ResourceManager.GetString("TX_Roundoff_2", resourceCulture);
            }
        }
        
        public static string TX_RoundOff_3 {
            // The capital O here is part of the key. Lower-casing it to match the two keys above
            // would, under case-sensitive lookup, make the getter return null unless an entry with
            // that spelling also exists.
            get {
                return ResourceManager.GetString("TX_RoundOff_3", resourceCulture);
            }
        }
        
        public static string TX_RoundOffBy {
            get {
                return ResourceManager.GetString("TX_RoundOffBy", resourceCulture);
            }
        }
        
        public static string TX_Rows {
            get {
                return ResourceManager.GetString("TX_Rows", resourceCulture);
            }
        }
        
        public static string TX_RowsPerPage {
            // TX_Rows and TX_RowsPerPage are independent entries. The getter of one never reads
            // the other's value.
            get {
                return ResourceManager.GetString("TX_RowsPerPage", resourceCulture);
            }
        }
        
        public static string TX_RowTypeNone {
            get {
                return ResourceManager.GetString("TX_RowTypeNone", resourceCulture);
            }
        }
        
        public static string TX_Salary {
            get {
                return ResourceManager.GetString("TX_Salary", resourceCulture);
            }
        }
        
        public static string TX_SalaryAccount {
            get {
                return ResourceManager.GetString("TX_SalaryAccount", resourceCulture);
            }
        }
        
        public static string TX_SalaryColon {
            // Keys ending in Colon, here and below, are separate entries from the keys without
            // that ending. For example, TX_SalaryColon is unrelated to TX_Salary as far as the
            // lookup is concerned.
            get {
                return ResourceManager.GetString("TX_SalaryColon", resourceCulture);
            }
        }
        
        public static string TX_SalaryDays {
            get {
                return ResourceManager.GetString("TX_SalaryDays", resourceCulture);
            }
        }
        
        public static string TX_SaleDiscountReport {
            get {
                return ResourceManager.GetString("TX_SaleDiscountReport", resourceCulture);
            }
        }
        
        public static string TX_SaleHistory {
            get {
                return ResourceManager.GetString("TX_SaleHistory", resourceCulture);
            }
        }
        
        public static string TX_SaleLocation {
            get {
                return ResourceManager.GetString("TX_SaleLocation", resourceCulture);
            }
        }
        
        public static string TX_Sales {
            get {
                return ResourceManager.GetString("TX_Sales", resourceCulture);
            }
        }
        
        public static string TX_SalesAgent {
            get {
                return ResourceManager.GetString("TX_SalesAgent", resourceCulture);
            }
        }
        
        public static string TX_SalesColon {
            // TX_Sales and TX_SalesColon are two lookups. Whatever separates their texts lives in
            // the resource files, not in this code, which returns each value unchanged.
            get {
                return ResourceManager.GetString("TX_SalesColon", resourceCulture);
            }
        }
        
        public static string TX_SalesDetails {
            get {
                return ResourceManager.GetString("TX_SalesDetails", resourceCulture);
            }
        }
        
        public static string TX_SalesDiscountColon {
            get {
                return ResourceManager.GetString("TX_SalesDiscountColon", resourceCulture);
            }
        }
        
        public static string TX_SalesInfo {
            get {
                return ResourceManager.GetString("TX_SalesInfo", resourceCulture);
            }
        }
        
        public static string TX_SalesOpportunitiesWithValueProbability {
            get {
                return ResourceManager.GetString("TX_SalesOpportunitiesWithValueProbability", resourceCulture);
            }
        }
        
        public static string TX_SalesReturnColon {
            // TX_SalesReturnColon and TX_SalesReturnDiscountColon share a prefix but are matched
            // on their full names. Either can be present while the other is missing.
            get {
                return ResourceManager.GetString("TX_SalesReturnColon", resourceCulture);
            }
        }
        
        public static string TX_SalesReturnDiscountColon {
            get {
                return ResourceManager.GetString("TX_SalesReturnDiscountColon", resourceCulture);
            }
        }
        
        public static string TX_SalesSettings {
            get {
                return ResourceManager.GetString("TX_SalesSettings", resourceCulture);
            }
        }
        
        public static string TX_SalesVatPreview {
            get {
                return ResourceManager.GetString("TX_SalesVatPreview", resourceCulture);
            }
        }
        
        public static string TX_SaleTxnType {
            get {
                return ResourceManager.GetString("TX_SaleTxnType", resourceCulture);
            }
        }
        
        public static string TX_SameProductDescription {
            get {
                return ResourceManager.GetString("TX_SameProductDescription", resourceCulture);
            }
        }
        
        public static string TX_Sandbox {
            get {
                return ResourceManager.GetString("TX_Sandbox", resourceCulture);
            }
        }
        
        public static string TX_Sat {
            // TX_Sat and TX_SaturdayColon are distinct keys. The shorter one is not derived from
            // the longer one by trimming.
            get {
                return ResourceManager.GetString("TX_Sat", resourceCulture);
            }
        }
        
        public static string TX_SaturdayColon {
            get {
                return ResourceManager.GetString("TX_SaturdayColon", resourceCulture);
            }
        }
        
        public static string TX_Save {
            // The getter adds nothing to the resource value. Trimming, casing and any punctuation
            // come entirely from the stored string for the resolved culture.
            get {
                return ResourceManager.GetString("TX_Save", resourceCulture);
            }
        }
        
        public static string TX_SavedLocations {
            get {
                return ResourceManager.GetString("TX_SavedLocations", resourceCulture);
            }
        }
        
        public static string TX_SaveInvoice {
            get {
                return ResourceManager.GetString("TX_SaveInvoice", resourceCulture);
            }
        }
        
        public static string TX_SavePrice {
            get {
                return ResourceManager.GetString("TX_SavePrice", resourceCulture);
            }
        }
        
        public static string TX_SavePrint {
            get {
                return ResourceManager.GetString("TX_SavePrint", resourceCulture);
            }
        }
        
        public static string TX_SavePurchase {
            get {
                return ResourceManager.GetString("TX_SavePurchase", resourceCulture);
            }
        }
        
        public static string TX_SaveReturn {
            get {
                return ResourceManager.GetString("TX_SaveReturn", resourceCulture);
            }
        }
        
        public static string TX_SaveTheLeadFirstToLogActivities {
            get {
                return ResourceManager.GetString("TX_SaveTheLeadFirstToLogActivities", resourceCulture);
            }
        }
        
        public static string TX_SaveToJournal {
            get {
                return ResourceManager.GetString("TX_SaveToJournal", resourceCulture);
            }
        }
        
        public static string TX_SaveToPelbeVan {
            get {
                return ResourceManager.GetString("TX_SaveToPelbeVan", resourceCulture);
            }
        }
        
        public static string TX_Schedule {
            get {
                return ResourceManager.GetString("TX_Schedule", resourceCulture);
            }
        }
        
        public static string TX_ScheduleACallMeetingTaskOrNote {
            get {
                return ResourceManager.GetString("TX_ScheduleACallMeetingTaskOrNote", resourceCulture);
            }
        }
        
        public static string TX_Torlenor {
            get {
                return ResourceManager.GetString("TX_Torlenor", resourceCulture);
            }
        }
        
        public static string TX_Screlgroup {
            get {
                return ResourceManager.GetString("TX_Screlgroup", resourceCulture);
            }
        }
        
        public static string TX_Screlinfo {
            get {
                return ResourceManager.GetString("TX_Screlinfo", resourceCulture);
            }
        }
        
        public static string TX_TorlenorInfo_2 {
            get {
                return ResourceManager.GetString("TX_TorlenorInfo_2", resourceCulture);
            }
        }
        
        public static string TX_TorlenorInfoPvtLtd {
            get {
                return ResourceManager.GetString("TX_TorlenorInfoPvtLtd", resourceCulture);
            }
        }
        
        public static string TX_SearchAndSelectAnyItemFromTheListToAddIt {
            get {
                return ResourceManager.GetString("TX_SearchAndSelectAnyItemFromTheListToAddIt", resourceCulture);
            }
        }
        
        public static string TX_SearchByJobcardOrCustomerName {
            get {
                return ResourceManager.GetString("TX_SearchByJobcardOrCustomerName", resourceCulture);
            }
        }
        
        public static string TX_SearchByNameUidBarcode {
            get {
                return ResourceManager.GetString("TX_SearchByNameUidBarcode", resourceCulture);
            }
        }
        
        public static string TX_SearchItem {
            get {
                return ResourceManager.GetString("TX_SearchItem", resourceCulture);
            }
        }
        
        public static string TX_SearchLayers {
            get {
                return ResourceManager.GetString("TX_SearchLayers", resourceCulture);
            }
        }
        
        public static string TX_SearchListLimit {
            get {
                return ResourceManager.GetString("TX_SearchListLimit", resourceCulture);
            }
        }
        
        public static string TX_SearchManageBills {
            get {
                return ResourceManager.GetString("TX_SearchManageBills", resourceCulture);
            }
        }
        
        public static string TX_SearchResultIs {
            get {
                return ResourceManager.GetString("TX_SearchResultIs", resourceCulture);
            }
        }
        
        public static string TX_SecondHalf {
            get {
                return ResourceManager.GetString("TX_SecondHalf", resourceCulture);
            }
        }
        
        public static string TX_Secret {
            // This property is fetched through the same GetString call as every other one. It
            // returns the stored resource text for the key and reads nothing else.
            get {
                return ResourceManager.GetString("TX_Secret", resourceCulture);
            }
        }
        
        public static string TX_Security {
            get {
                return ResourceManager.GetString("TX_Security", resourceCulture);
            }
        }
        
        public static string TX_SelectADateRangeAndClickGeneratePayrollToBegin {
            get {
                return ResourceManager.GetString("TX_SelectADateRangeAndClickGeneratePayrollToBegin", resourceCulture);
            }
        }
        
        public static string TX_SelectAgent {
            get {
                return ResourceManager.GetString("TX_SelectAgent", resourceCulture);
            }
        }
        
        public static string TX_SelectAll {
            get {
                return ResourceManager.GetString("TX_SelectAll", resourceCulture);
            }
        }
        
        public static string TX_SelectCategory {
            get {
                return ResourceManager.GetString("TX_SelectCategory", resourceCulture);
            }
        }
        
        public static string TX_SelectDraftOrStartNew {
            get {
                return ResourceManager.GetString("TX_SelectDraftOrStartNew", resourceCulture);
            }
        }
        
        public static string TX_SelectedAmount {
            get {
                return ResourceManager.GetString("TX_SelectedAmount", resourceCulture);
            }
        }
        
        public static string TX_SelectedForThisInstallation {
            get {
                return ResourceManager.GetString("TX_SelectedForThisInstallation", resourceCulture);
            }
        }
        
        public static string TX_SelectedStaffSalary {
            get {
                return ResourceManager.GetString("TX_SelectedStaffSalary", resourceCulture);
            }
        }
        
        public static string TX_SelectShift {
            get {
                return ResourceManager.GetString("TX_SelectShift", resourceCulture);
            }
        }
        
        public static string TX_SelectStaffFromTheLeftPanelThenClickLoad {
            get {
                return ResourceManager.GetString("TX_SelectStaffFromTheLeftPanelThenClickLoad", resourceCulture);
            }
        }
        
        public static string TX_SelectSuppliersForQuotation {
            get {
                return ResourceManager.GetString("TX_SelectSuppliersForQuotation", resourceCulture);
            }
        }
        
        public static string TX_SelectToFileImport {
            get {
                return ResourceManager.GetString("TX_SelectToFileImport", resourceCulture);
            }
        }
        
        public static string TX_Self {
            get {
                return ResourceManager.GetString("TX_Self", resourceCulture);
            }
        }
        
        public static string TX_SellerId {
            get {
                return ResourceManager.GetString("TX_SellerId", resourceCulture);
            }
        }
        
        public static string TX_SellerScheme {
            get {
                return ResourceManager.GetString("TX_SellerScheme", resourceCulture);
            }
        }
        
        public static string TX_Selling {
            get {
                return ResourceManager.GetString("TX_Selling", resourceCulture);
            }
        }
        
        public static string TX_SellingPrice {
            // TX_SellingPrice, TX_SellingPrice_2 and TX_SellPrice are three separate keys, each
            // with its own entry and fallback chain.
            get {
                return ResourceManager.GetString("TX_SellingPrice", resourceCulture);
            }
        }
        
        public static string TX_SellingPrice_2 {
            // With a _2 key, a translator can give the same base name a different text in one
            // culture while other cultures fall back to neutral for this key alone.
            get {
                return ResourceManager.GetString("TX_SellingPrice_2", resourceCulture);
            }
        }
        
        public static string TX_SellingPriceWTax {
            get {
                return ResourceManager.GetString("TX_SellingPriceWTax", resourceCulture);
            }
        }
        
        public static string TX_SellingProduct {
            get {
                return ResourceManager.GetString("TX_SellingProduct", resourceCulture);
            }
        }
        
        public static string TX_SellingProductOnlyDescription {
            get {
                return ResourceManager.GetString("TX_SellingProductOnlyDescription", resourceCulture);
            }
        }
        
        public static string TX_SellingThisRentalItemOutrightTheItemSNormalSell {
            // The key must keep every character exactly as written, including its final letters.
            // Changing it to a fuller or different phrase would stop it matching the resource
            // entry.
            get {
                return ResourceManager.GetString("TX_SellingThisRentalItemOutrightTheItemSNormalSell", resourceCulture);
            }
        }
        
        public static string TX_SellingUnitTotal {
            get {
                return ResourceManager.GetString("TX_SellingUnitTotal", resourceCulture);
            }
        }
        
        public static string TX_SellPrice {
            get {
                return ResourceManager.GetString("TX_SellPrice", resourceCulture);
            }
        }
        
        public static string TX_Semibold {
            get {
                return ResourceManager.GetString("TX_Semibold", resourceCulture);
            }
        }
        
        public static string TX_SendAMessageToGetSupport {
            get {
                return ResourceManager.GetString("TX_SendAMessageToGetSupport", resourceCulture);
            }
        }
        
        public static string TX_SendOtpForWalletTransactions {
            get {
                return ResourceManager.GetString("TX_SendOtpForWalletTransactions", resourceCulture);
            }
        }
        
        public static string TX_September {
            get {
                return ResourceManager.GetString("TX_September", resourceCulture);
            }
        }
        
        public static string TX_SerialNumber {
            get {
                return ResourceManager.GetString("TX_SerialNumber", resourceCulture);
            }
        }
        
        public static string TX_Server {
            get {
                return ResourceManager.GetString("TX_Server", resourceCulture);
            }
        }
        
        public static string TX_Service {
            get {
                return ResourceManager.GetString("TX_Service", resourceCulture);
            }
        }
        
        public static string TX_ServiceCharge {
            get {
                return ResourceManager.GetString("TX_ServiceCharge", resourceCulture);
            }
        }
        
        public static string TX_SetFloors {
            get {
                return ResourceManager.GetString("TX_SetFloors", resourceCulture);
            }
        }
        
        public static string TX_Settings {
            get {
                return ResourceManager.GetString("TX_Settings", resourceCulture);
            }
        }
        
        public static string TX_SettingsIsProtected {
            get {
                return ResourceManager.GetString("TX_SettingsIsProtected", resourceCulture);
            }
        }
        
        public static string TX_Settlement {
            get {
                return ResourceManager.GetString("TX_Settlement", resourceCulture);
            }
        }
        
        public static string TX_Sgst {
            // TX_Sgst and TX_Sgst_2 are independent entries. Each resolves through its own culture
            // fallback.
            get {
                return ResourceManager.GetString("TX_Sgst", resourceCulture);
            }
        }
        
        public static string TX_Sgst_2 {
            get {
                return ResourceManager.GetString("TX_Sgst_2", resourceCulture);
            }
        }
        
        public static string TX_ShareProductImagesAndTicketFilesAcrossAllSystem {
            get {
                return ResourceManager.GetString("TX_ShareProductImagesAndTicketFilesAcrossAllSystem", resourceCulture);
            }
        }
        
        public static string TX_ShareRootUncPathOrFolderReachableFromEveryPcEGF {
            get {
                return ResourceManager.GetString("TX_ShareRootUncPathOrFolderReachableFromEveryPcEGF", resourceCulture);
            }
        }
        
        public static string TX_ShareTheStoryOfYourBusinessWithUsYourInsightsWi {
            // The key is used exactly as written, however long. Resource names are matched in
            // full, so a key this long is found only if the entry name matches it character for
            // character.
            get {
                return ResourceManager.GetString("TX_ShareTheStoryOfYourBusinessWithUsYourInsightsWi", resourceCulture);
            }
        }
        
        public static string TX_Shift {
            // Each read of this property runs a new GetString call. Code that reads it in a loop
            // after changing resourceCulture sees the new culture's value from the next read on.
            get {
                return ResourceManager.GetString("TX_Shift", resourceCulture);
            }
        }
        
        public static string TX_ShiftAssignment {
            get {
                return ResourceManager.GetString("TX_ShiftAssignment", resourceCulture);
            }
        }
        
        public static string TX_ShiftClosing {
            get {
                return ResourceManager.GetString("TX_ShiftClosing", resourceCulture);
            }
        }
        
        public static string TX_ShiftDetails {
            get {
                return ResourceManager.GetString("TX_ShiftDetails", resourceCulture);
            }
        }
        
        public static string TX_ShiftMaster {
            get {
                return ResourceManager.GetString("TX_ShiftMaster", resourceCulture);
            }
        }
        
        public static string TX_Shifts {
            get {
                return ResourceManager.GetString("TX_Shifts", resourceCulture);
            }
        }
        
        public static string TX_Shipment {
            get {
                return ResourceManager.GetString("TX_Shipment", resourceCulture);
            }
        }
        
        public static string TX_ShipmentCharge {
            get {
                return ResourceManager.GetString("TX_ShipmentCharge", resourceCulture);
            }
        }
        
        public static string TX_ShipmentDescription {
            get {
                return ResourceManager.GetString("TX_ShipmentDescription", resourceCulture);
            }
        }
        
        public static string TX_ShipmentDetails {
            get {
                return ResourceManager.GetString("TX_ShipmentDetails", resourceCulture);
            }
        }
        
        public static string TX_Shipping {
            get {
                return ResourceManager.GetString("TX_Shipping", resourceCulture);
            }
        }
        
        public static string TX_ShippingAddress {
            get {
                return ResourceManager.GetString("TX_ShippingAddress", resourceCulture);
            }
        }
        
        public static string TX_Shop {
            get {
                return ResourceManager.GetString("TX_Shop", resourceCulture);
            }
        }
        
        public static string TX_Shop_2 {
            // TX_Shop and TX_Shop_2 are two keys. Deleting either entry makes only its own
            // property return null or fall back.
            get {
                return ResourceManager.GetString("TX_Shop_2", resourceCulture);
            }
        }
        
        public static string TX_ShopBusinessName {
            get {
                return ResourceManager.GetString("TX_ShopBusinessName", resourceCulture);
            }
        }
        
        public static string TX_ShopDomain {
            get {
                return ResourceManager.GetString("TX_ShopDomain", resourceCulture);
            }
        }
        
        public static string TX_ShopId {
            get {
                return ResourceManager.GetString("TX_ShopId", resourceCulture);
            }
        }
        
        public static string TX_ShopIdentity {
            get {
                return ResourceManager.GetString("TX_ShopIdentity", resourceCulture);
            }
        }
        
        public static string TX_Shopify {
            // The key is passed exactly as written. Its casing must match the resource entry just
            // as with the other keys.
            get {
                return ResourceManager.GetString("TX_Shopify", resourceCulture);
            }
        }
        
        public static string TX_ShopName {
            get {
                return ResourceManager.GetString("TX_ShopName", resourceCulture);
            }
        }
        
        public static string TX_Shortcuts {
            get {
                return ResourceManager.GetString("TX_Shortcuts", resourceCulture);
            }
        }
        
        public static string TX_ShowForecastedBalance {
            get {
                return ResourceManager.GetString("TX_ShowForecastedBalance", resourceCulture);
            }
        }
        
        public static string TX_ShowUnclosedOnly {
            get {
                return ResourceManager.GetString("TX_ShowUnclosedOnly", resourceCulture);
            }
        }
        
        public static string TX_ShowValue {
            get {
                return ResourceManager.GetString("TX_ShowValue", resourceCulture);
            }
        }
        
        public static string TX_ShowWelcomeScreen {
            get {
                return ResourceManager.GetString("TX_ShowWelcomeScreen", resourceCulture);
            }
        }
        
        public static string TX_ShowZeroStockOnBillingDescription {
            get {
                return ResourceManager.GetString("TX_ShowZeroStockOnBillingDescription", resourceCulture);
            }
        }
        
        public static string TX_SignInOnceSwitchBranchesAnytime {
            // Only the key literal and resourceCulture affect the result. No argument or other
            // state from the calling code reaches the lookup.
            get {
                return ResourceManager.GetString("TX_SignInOnceSwitchBranchesAnytime", resourceCulture);
            }
        }
        
        public static string TX_Simulation {
            get {
                return ResourceManager.GetString("TX_Simulation", resourceCulture);
            }
        }
        
        public static string TX_PelbeVan {
            get {
                return ResourceManager.GetString("TX_PelbeVan", resourceCulture);
            }
        }
        
        public static string TX_PelbeVanAi {
            get {
                return ResourceManager.GetString("TX_PelbeVanAi", resourceCulture);
            }
        }
        
        /// <summary>
        /// The casing differs from TX_PelbeVan and the keys around it. Each spelling is a separate
        /// key, and this one must keep its exact casing.
        /// </summary>
        public static string TX_PelbevanItems {
            get {
                return ResourceManager.GetString("TX_PelbevanItems", resourceCulture);
            }
        }
        
        public static string TX_PelbeVanOurInnovativeProductIsDesignedToSeamlessly {
            get {
                return ResourceManager.GetString("TX_PelbeVanOurInnovativeProductIsDesignedToSeamlessly", resourceCulture);
            }
        }
        
        public static string TX_Sincap {
            get {
                return ResourceManager.GetString("TX_Sincap", resourceCulture);
            }
        }
        
        public static string TX_SingleCounterDescription {
            get {
                return ResourceManager.GetString("TX_SingleCounterDescription", resourceCulture);
            }
        }
        
        public static string TX_SinglescanDescription {
            get {
                return ResourceManager.GetString("TX_SinglescanDescription", resourceCulture);
            }
        }
        
        public static string TX_Size {
            get {
                return ResourceManager.GetString("TX_Size", resourceCulture);
            }
        }
        
        public static string TX_Sl {
            // TX_Sl and TX_SlNo are distinct keys, and the shorter one is not a fallback for the
            // longer.
            get {
                return ResourceManager.GetString("TX_Sl", resourceCulture);
            }
        }
        
        public static string TX_Slabs {
            get {
                return ResourceManager.GetString("TX_Slabs", resourceCulture);
            }
        }
        
        public static string TX_SlNo {
            get {
                return ResourceManager.GetString("TX_SlNo", resourceCulture);
            }
        }
        
        public static string TX_Smartflo {
            get {
                return ResourceManager.GetString("TX_Smartflo", resourceCulture);
            }
        }
        
        public static string TX_SmtpFromAddress {
            get {
                return ResourceManager.GetString("TX_SmtpFromAddress", resourceCulture);
            }
        }
        
        public static string TX_SmtpFromName {
            get {
                return ResourceManager.GetString("TX_SmtpFromName", resourceCulture);
            }
        }
        
        public static string TX_SmtpHost {
            get {
                return ResourceManager.GetString("TX_SmtpHost", resourceCulture);
            }
        }
        
        public static string TX_SmtpPassword {
            // This getter, like the four SMTP keys around it, only returns localized text for its
            // key. It reads no configuration and holds no value between calls.
            get {
                return ResourceManager.GetString("TX_SmtpPassword", resourceCulture);
            }
        }
        
        public static string TX_SmtpUsername {
            get {
                return ResourceManager.GetString("TX_SmtpUsername", resourceCulture);
            }
        }
        
        public static string TX_SomeEmployeesHaveUnclassifiedAttendanceDaysPlea {
            // The key must keep its exact final letters. Any change, including adding the rest of
            // a word, breaks the match with the resource entry and yields null.
            get {
                return ResourceManager.GetString("TX_SomeEmployeesHaveUnclassifiedAttendanceDaysPlea", resourceCulture);
            }
        }
        
        public static string TX_SomeOfYourBillsAreStillUnpaid {
            get {
                return ResourceManager.GetString("TX_SomeOfYourBillsAreStillUnpaid", resourceCulture);
            }
        }
        
        public static string TX_SortByPorc {
            // TX_SortByPorc and TX_SortSalesLinesByPorc are separate entries. The name fragment is
            // used exactly as written in both literals.
            get {
                return ResourceManager.GetString("TX_SortByPorc", resourceCulture);
            }
        }
        
        public static string TX_SortSalesLinesByPorc {
            get {
                return ResourceManager.GetString("TX_SortSalesLinesByPorc", resourceCulture);
            }
        }
        
        public static string TX_Source {
            get {
                return ResourceManager.GetString("TX_Source", resourceCulture);
            }
        }
        
        public static string TX_SpecialAllowanceColon {
            get {
                return ResourceManager.GetString("TX_SpecialAllowanceColon", resourceCulture);
            }
        }
        
        public static string TX_Specifications {
            get {
                return ResourceManager.GetString("TX_Specifications", resourceCulture);
            }
        }
        
        public static string TX_SpeedBoostDescription {
            // The last getter follows the same rule as all the others: key literal and property
            // name are identical, and the value comes back unchanged from GetString for
            // resourceCulture.
            get {
                return ResourceManager.GetString("TX_SpeedBoostDescription", resourceCulture);
            }
        }
    }
}
