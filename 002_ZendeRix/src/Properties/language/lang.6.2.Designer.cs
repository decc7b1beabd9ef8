namespace ZendeRix.Properties.language {
    public partial class lang {
        
        public static string TX_InvoiceDetails {
            get {
                return ResourceManager.GetString("TX_InvoiceDetails", resourceCulture);
            }
        }
        
        public static string TX_InvoiceDetailsEditIfNeeded {
            get {
                return ResourceManager.GetString("TX_InvoiceDetailsEditIfNeeded", resourceCulture);
            }
        }
        
        public static string TX_InvoiceItems {
            get {
                return ResourceManager.GetString("TX_InvoiceItems", resourceCulture);
            }
        }
        
        public static string TX_InvoiceItemsSummary {
            get {
                return ResourceManager.GetString("TX_InvoiceItemsSummary", resourceCulture);
            }
        }
        
        public static string TX_InvoiceNo {
            get {
                return ResourceManager.GetString("TX_InvoiceNo", resourceCulture);
            }
        }
        
        public static string TX_InvoicePage {
            get {
                return ResourceManager.GetString("TX_InvoicePage", resourceCulture);
            }
        }
        
        public static string TX_InvoiceReferences {
            get {
                return ResourceManager.GetString("TX_InvoiceReferences", resourceCulture);
            }
        }
        
        public static string TX_InvoiceReport {
            get {
                return ResourceManager.GetString("TX_InvoiceReport", resourceCulture);
            }
        }
        
        public static string TX_Invoices {
            get {
                return ResourceManager.GetString("TX_Invoices", resourceCulture);
            }
        }
        
        public static string TX_InvoiceSaved {
            get {
                return ResourceManager.GetString("TX_InvoiceSaved", resourceCulture);
            }
        }
        
        public static string TX_InvoiceStaffDescription {
            get {
                return ResourceManager.GetString("TX_InvoiceStaffDescription", resourceCulture);
            }
        }
        
        public static string TX_InvoiceSummary {
            get {
                return ResourceManager.GetString("TX_InvoiceSummary", resourceCulture);
            }
        }
        
        public static string TX_InvoiceTotal {
            get {
                return ResourceManager.GetString("TX_InvoiceTotal", resourceCulture);
            }
        }
        
        public static string TX_Involet {
            get {
                return ResourceManager.GetString("TX_Involet", resourceCulture);
            }
        }
        
        public static string TX_IPAddress {
            get {
                return ResourceManager.GetString("TX_IPAddress", resourceCulture);
            }
        }
        
        public static string TX_Italic {
            get {
                return ResourceManager.GetString("TX_Italic", resourceCulture);
            }
        }
        
        public static string TX_Item {
            get {
                return ResourceManager.GetString("TX_Item", resourceCulture);
            }
        }
        
        public static string TX_ItemCode {
            get {
                return ResourceManager.GetString("TX_ItemCode", resourceCulture);
            }
        }
        
        public static string TX_ItemDataMove {
            get {
                return ResourceManager.GetString("TX_ItemDataMove", resourceCulture);
            }
        }
        
        public static string TX_ItemDescription {
            get {
                return ResourceManager.GetString("TX_ItemDescription", resourceCulture);
            }
        }
        
        public static string TX_ItemDetails {
            get {
                return ResourceManager.GetString("TX_ItemDetails", resourceCulture);
            }
        }
        
        public static string TX_ItemId {
            get {
                return ResourceManager.GetString("TX_ItemId", resourceCulture);
            }
        }
        
        public static string TX_ItemId_2 {
            get {
                return ResourceManager.GetString("TX_ItemId_2", resourceCulture);
            }
        }
        
        public static string TX_ItemID_3 {
            get {
                return ResourceManager.GetString("TX_ItemID_3", resourceCulture);
            }
        }
        
        public static string TX_ItemListBulkEdit {
            get {
                return ResourceManager.GetString("TX_ItemListBulkEdit", resourceCulture);
            }
        }
        
        public static string TX_ItemListCardViewDescription {
            get {
                return ResourceManager.GetString("TX_ItemListCardViewDescription", resourceCulture);
            }
        }
        
        public static string TX_ItemName {
            get {
                return ResourceManager.GetString("TX_ItemName", resourceCulture);
            }
        }
        
        public static string TX_ItemName_2 {
            get {
                return ResourceManager.GetString("TX_ItemName_2", resourceCulture);
            }
        }
        
        public static string TX_Items {
            get {
                return ResourceManager.GetString("TX_Items", resourceCulture);
            }
        }
        
        public static string TX_Items_2 {
            get {
                return ResourceManager.GetString("TX_Items_2", resourceCulture);
            }
        }
        
        public static string TX_ItemsAdded {
            get {
                return ResourceManager.GetString("TX_ItemsAdded", resourceCulture);
            }
        }
        
        public static string TX_ItemsFromZomato {
            get {
                return ResourceManager.GetString("TX_ItemsFromZomato", resourceCulture);
            }
        }
        
        public static string TX_ItemsFromSwiggy {
            get {
                return ResourceManager.GetString("TX_ItemsFromSwiggy", resourceCulture);
            }
        }
        
        public static string TX_ItemsListAdvance {
            get {
                return ResourceManager.GetString("TX_ItemsListAdvance", resourceCulture);
            }
        }
        
        public static string TX_ItemsQty {
            get {
                return ResourceManager.GetString("TX_ItemsQty", resourceCulture);
            }
        }
        
        public static string TX_ItemsSittingInStockWithNoSalesInTheSelectedWind {
            get {
                return ResourceManager.GetString("TX_ItemsSittingInStockWithNoSalesInTheSelectedWind", resourceCulture);
            }
        }
        
        public static string TX_ItemSummary {
            get {
                return ResourceManager.GetString("TX_ItemSummary", resourceCulture);
            }
        }
        
        public static string TX_ItemType {
            get {
                return ResourceManager.GetString("TX_ItemType", resourceCulture);
            }
        }
        
        public static string TX_ItemVariants {
            get {
                return ResourceManager.GetString("TX_ItemVariants", resourceCulture);
            }
        }
        
        public static string TX_January {
            get {
                return ResourceManager.GetString("TX_January", resourceCulture);
            }
        }
        
        public static string TX_Valtero {
            get {
                return ResourceManager.GetString("TX_Valtero", resourceCulture);
            }
        }
        
        public static string TX_JobDetails {
            get {
                return ResourceManager.GetString("TX_JobDetails", resourceCulture);
            }
        }
        
        public static string TX_JobInformation {
            get {
                return ResourceManager.GetString("TX_JobInformation", resourceCulture);
            }
        }
        
        public static string TX_JobNoDate {
            get {
                return ResourceManager.GetString("TX_JobNoDate", resourceCulture);
            }
        }
        
        public static string TX_JoinDate {
            get {
                return ResourceManager.GetString("TX_JoinDate", resourceCulture);
            }
        }
        
        public static string TX_JournalReport {
            get {
                return ResourceManager.GetString("TX_JournalReport", resourceCulture);
            }
        }
        
        public static string TX_July {
            get {
                return ResourceManager.GetString("TX_July", resourceCulture);
            }
        }
        
        public static string TX_June {
            get {
                return ResourceManager.GetString("TX_June", resourceCulture);
            }
        }
        
        public static string TX_Jv {
            get {
                return ResourceManager.GetString("TX_Jv", resourceCulture);
            }
        }
        
        public static string TX_JvNo {
            get {
                return ResourceManager.GetString("TX_JvNo", resourceCulture);
            }
        }
        
        public static string TX_Key {
            get {
                return ResourceManager.GetString("TX_Key", resourceCulture);
            }
        }
        
        public static string TX_KeyboardShortcuts {
            get {
                return ResourceManager.GetString("TX_KeyboardShortcuts", resourceCulture);
            }
        }
        
        public static string TX_Kgs {
            get {
                return ResourceManager.GetString("TX_Kgs", resourceCulture);
            }
        }
        
        public static string TX_Label {
            get {
                return ResourceManager.GetString("TX_Label", resourceCulture);
            }
        }
        
        public static string TX_LabelHeight {
            get {
                return ResourceManager.GetString("TX_LabelHeight", resourceCulture);
            }
        }
        
        public static string TX_Labels {
            get {
                return ResourceManager.GetString("TX_Labels", resourceCulture);
            }
        }
        
        public static string TX_LabelWidth {
            get {
                return ResourceManager.GetString("TX_LabelWidth", resourceCulture);
            }
        }
        
        public static string TX_LanguageBidi {
            get {
                return ResourceManager.GetString("TX_LanguageBidi", resourceCulture);
            }
        }
        
        public static string TX_LanguagePlaceholder {
            get {
                return ResourceManager.GetString("TX_LanguagePlaceholder", resourceCulture);
            }
        }
        
        public static string TX_LastPage {
            get {
                return ResourceManager.GetString("TX_LastPage", resourceCulture);
            }
        }
        
        public static string TX_LastPageOnly {
            get {
                return ResourceManager.GetString("TX_LastPageOnly", resourceCulture);
            }
        }
        
        public static string TX_LastUpdated {
            get {
                return ResourceManager.GetString("TX_LastUpdated", resourceCulture);
            }
        }
        
        public static string TX_LateAction {
            get {
                return ResourceManager.GetString("TX_LateAction", resourceCulture);
            }
        }
        
        public static string TX_LateActionExtraWork {
            get {
                return ResourceManager.GetString("TX_LateActionExtraWork", resourceCulture);
            }
        }
        
        public static string TX_LateActionHalfDay {
            get {
                return ResourceManager.GetString("TX_LateActionHalfDay", resourceCulture);
            }
        }
        
        public static string TX_LateActionNone {
            get {
                return ResourceManager.GetString("TX_LateActionNone", resourceCulture);
            }
        }
        
        public static string TX_LateExtraMultiplier {
            get {
                return ResourceManager.GetString("TX_LateExtraMultiplier", resourceCulture);
            }
        }
        
        public static string TX_LateGraceMinutes {
            get {
                return ResourceManager.GetString("TX_LateGraceMinutes", resourceCulture);
            }
        }
        
        public static string TX_LateHalfDayThreshold {
            get {
                return ResourceManager.GetString("TX_LateHalfDayThreshold", resourceCulture);
            }
        }
        
        public static string TX_Latest5ClickToOpen {
            get {
                return ResourceManager.GetString("TX_Latest5ClickToOpen", resourceCulture);
            }
        }
        
        public static string TX_Layers {
            get {
                return ResourceManager.GetString("TX_Layers", resourceCulture);
            }
        }
        
        public static string TX_LayersDescription {
            get {
                return ResourceManager.GetString("TX_LayersDescription", resourceCulture);
            }
        }
        
        public static string TX_LeadingAgent {
            get {
                return ResourceManager.GetString("TX_LeadingAgent", resourceCulture);
            }
        }
        
        public static string TX_Leads {
            get {
                return ResourceManager.GetString("TX_Leads", resourceCulture);
            }
        }
        
        public static string TX_LeadsAtAGlance {
            get {
                return ResourceManager.GetString("TX_LeadsAtAGlance", resourceCulture);
            }
        }
        
        public static string TX_LeadSourceRoi {
            get {
                return ResourceManager.GetString("TX_LeadSourceRoi", resourceCulture);
            }
        }
        
        public static string TX_LeadsPipeline {
            get {
                return ResourceManager.GetString("TX_LeadsPipeline", resourceCulture);
            }
        }
        
        public static string TX_Leave {
            get {
                return ResourceManager.GetString("TX_Leave", resourceCulture);
            }
        }
        
        public static string TX_Leave_2 {
            get {
                return ResourceManager.GetString("TX_Leave_2", resourceCulture);
            }
        }
        
        public static string TX_LeaveAllUncheckedHint {
            get {
                return ResourceManager.GetString("TX_LeaveAllUncheckedHint", resourceCulture);
            }
        }
        
        public static string TX_LeaveDays {
            get {
                return ResourceManager.GetString("TX_LeaveDays", resourceCulture);
            }
        }
        
        public static string TX_LeaveType {
            get {
                return ResourceManager.GetString("TX_LeaveType", resourceCulture);
            }
        }
        
        public static string TX_LedgersIncludedChartAccountsWhoseSubGroupNameCo {
            get {
                return ResourceManager.GetString("TX_LedgersIncludedChartAccountsWhoseSubGroupNameCo", resourceCulture);
            }
        }
        
        public static string TX_Left {
            get {
                return ResourceManager.GetString("TX_Left", resourceCulture);
            }
        }
        
        public static string TX_LeftTable {
            get {
                return ResourceManager.GetString("TX_LeftTable", resourceCulture);
            }
        }
        
        public static string TX_Length {
            get {
                return ResourceManager.GetString("TX_Length", resourceCulture);
            }
        }
        
        public static string TX_LimitAmount {
            get {
                return ResourceManager.GetString("TX_LimitAmount", resourceCulture);
            }
        }
        
        public static string TX_OfferAmount {
            get {
                return ResourceManager.GetString("TX_OfferAmount", resourceCulture);
            }
        }
        
        public static string TX_OfferItemCount {
            get {
                return ResourceManager.GetString("TX_OfferItemCount", resourceCulture);
            }
        }
        
        public static string TX_PayHighestCount {
            get {
                return ResourceManager.GetString("TX_PayHighestCount", resourceCulture);
            }
        }
        
        public static string TX_BuyNPayHighestDescription {
            get {
                return ResourceManager.GetString("TX_BuyNPayHighestDescription", resourceCulture);
            }
        }
        
        public static string TX_CouponDurationFromPurchase {
            get {
                return ResourceManager.GetString("TX_CouponDurationFromPurchase", resourceCulture);
            }
        }
        
        public static string TX_Line {
            get {
                return ResourceManager.GetString("TX_Line", resourceCulture);
            }
        }
        
        public static string TX_LineGap {
            get {
                return ResourceManager.GetString("TX_LineGap", resourceCulture);
            }
        }
        
        public static string TX_LineGapY1 {
            get {
                return ResourceManager.GetString("TX_LineGapY1", resourceCulture);
            }
        }
        
        public static string TX_LineItemsValidateAndEdit {
            get {
                return ResourceManager.GetString("TX_LineItemsValidateAndEdit", resourceCulture);
            }
        }
        
        public static string TX_Lines {
            get {
                return ResourceManager.GetString("TX_Lines", resourceCulture);
            }
        }
        
        public static string TX_LinkContact {
            get {
                return ResourceManager.GetString("TX_LinkContact", resourceCulture);
            }
        }
        
        public static string TX_Linkedin {
            get {
                return ResourceManager.GetString("TX_Linkedin", resourceCulture);
            }
        }
        
        public static string TX_LiveOverviewAcrossAllConfiguredBranches {
            get {
                return ResourceManager.GetString("TX_LiveOverviewAcrossAllConfiguredBranches", resourceCulture);
            }
        }
        
        public static string TX_Load {
            get {
                return ResourceManager.GetString("TX_Load", resourceCulture);
            }
        }
        
        public static string TX_LoadAttandance {
            get {
                return ResourceManager.GetString("TX_LoadAttandance", resourceCulture);
            }
        }
        
        public static string TX_LoadData {
            get {
                return ResourceManager.GetString("TX_LoadData", resourceCulture);
            }
        }
        
        public static string TX_Loading {
            get {
                return ResourceManager.GetString("TX_Loading", resourceCulture);
            }
        }
        
        public static string TX_Loading_2 {
            get {
                return ResourceManager.GetString("TX_Loading_2", resourceCulture);
            }
        }
        
        public static string TX_LoadingDots {
            get {
                return ResourceManager.GetString("TX_LoadingDots", resourceCulture);
            }
        }
        
        public static string TX_LoadingLeads {
            get {
                return ResourceManager.GetString("TX_LoadingLeads", resourceCulture);
            }
        }
        
        public static string TX_LoadingPreview {
            get {
                return ResourceManager.GetString("TX_LoadingPreview", resourceCulture);
            }
        }
        
        public static string TX_LoadingTutorialVideo {
            get {
                return ResourceManager.GetString("TX_LoadingTutorialVideo", resourceCulture);
            }
        }
        
        public static string TX_LoadRequisition {
            get {
                return ResourceManager.GetString("TX_LoadRequisition", resourceCulture);
            }
        }
        
        public static string TX_LoadTemplate {
            get {
                return ResourceManager.GetString("TX_LoadTemplate", resourceCulture);
            }
        }
        
        public static string TX_Local {
            get {
                return ResourceManager.GetString("TX_Local", resourceCulture);
            }
        }

        public static string TX_Central {
            get {
                return ResourceManager.GetString("TX_Central", resourceCulture);
            }
        }

        public static string TX_LocationType {
            get {
                return ResourceManager.GetString("TX_LocationType", resourceCulture);
            }
        }

        public static string TX_LocalLocationTooltip {
            get {
                return ResourceManager.GetString("TX_LocalLocationTooltip", resourceCulture);
            }
        }

        public static string TX_CentralLocationTooltip {
            get {
                return ResourceManager.GetString("TX_CentralLocationTooltip", resourceCulture);
            }
        }

        public static string TX_SyncCentralBranchesTooltip {
            get {
                return ResourceManager.GetString("TX_SyncCentralBranchesTooltip", resourceCulture);
            }
        }
        
        public static string TX_LocalCacheFolderBlankLocalAppDataPelbeVanFileCache {
            get {
                return ResourceManager.GetString("TX_LocalCacheFolderBlankLocalAppDataPelbeVanFileCache", resourceCulture);
            }
        }
        
        public static string TX_LocalDatabase {
            get {
                return ResourceManager.GetString("TX_LocalDatabase", resourceCulture);
            }
        }
        
        public static string TX_LocalIPAddress {
            get {
                return ResourceManager.GetString("TX_LocalIPAddress", resourceCulture);
            }
        }
        
        public static string TX_Location {
            get {
                return ResourceManager.GetString("TX_Location", resourceCulture);
            }
        }
        
        public static string TX_LocationAddress {
            get {
                return ResourceManager.GetString("TX_LocationAddress", resourceCulture);
            }
        }
        
        public static string TX_LocationIdStockUpdates {
            get {
                return ResourceManager.GetString("TX_LocationIdStockUpdates", resourceCulture);
            }
        }
        
        public static string TX_LocationVisibilityOnProductionLine {
            get {
                return ResourceManager.GetString("TX_LocationVisibilityOnProductionLine", resourceCulture);
            }
        }
        
        public static string TX_LocationVisibilityOnSalesLine {
            get {
                return ResourceManager.GetString("TX_LocationVisibilityOnSalesLine", resourceCulture);
            }
        }
        
        public static string TX_Locref {
            get {
                return ResourceManager.GetString("TX_Locref", resourceCulture);
            }
        }
        
        public static string TX_LoggingFeatures {
            get {
                return ResourceManager.GetString("TX_LoggingFeatures", resourceCulture);
            }
        }
        
        public static string TX_Login {
            get {
                return ResourceManager.GetString("TX_Login", resourceCulture);
            }
        }
        
        public static string TX_Logistics {
            get {
                return ResourceManager.GetString("TX_Logistics", resourceCulture);
            }
        }
        
        public static string TX_Logo {
            get {
                return ResourceManager.GetString("TX_Logo", resourceCulture);
            }
        }
        
        public static string TX_Logs {
            get {
                return ResourceManager.GetString("TX_Logs", resourceCulture);
            }
        }
        
        public static string TX_Lop {
            get {
                return ResourceManager.GetString("TX_Lop", resourceCulture);
            }
        }
        
        public static string TX_Loyalty {
            get {
                return ResourceManager.GetString("TX_Loyalty", resourceCulture);
            }
        }
        
        public static string TX_LpoNo {
            get {
                return ResourceManager.GetString("TX_LpoNo", resourceCulture);
            }
        }
        
        public static string TX_LwaClientId {
            get {
                return ResourceManager.GetString("TX_LwaClientId", resourceCulture);
            }
        }
        
        public static string TX_LwaClientSecret {
            get {
                return ResourceManager.GetString("TX_LwaClientSecret", resourceCulture);
            }
        }
        
        public static string TX_LwaRefreshToken {
            get {
                return ResourceManager.GetString("TX_LwaRefreshToken", resourceCulture);
            }
        }
        
        public static string TX_MachineID {
            get {
                return ResourceManager.GetString("TX_MachineID", resourceCulture);
            }
        }
        
        public static string TX_MainAccountGroups {
            get {
                return ResourceManager.GetString("TX_MainAccountGroups", resourceCulture);
            }
        }
        
        public static string TX_MainCategory {
            get {
                return ResourceManager.GetString("TX_MainCategory", resourceCulture);
            }
        }
        
        public static string TX_MallOfQatar {
            get {
                return ResourceManager.GetString("TX_MallOfQatar", resourceCulture);
            }
        }
        
        public static string TX_ManagerDetails {
            get {
                return ResourceManager.GetString("TX_ManagerDetails", resourceCulture);
            }
        }
        
        public static string TX_ManageShifts {
            get {
                return ResourceManager.GetString("TX_ManageShifts", resourceCulture);
            }
        }
        
        public static string TX_ManageVariantTypes {
            get {
                return ResourceManager.GetString("TX_ManageVariantTypes", resourceCulture);
            }
        }
        
        public static string TX_Manufacturing {
            get {
                return ResourceManager.GetString("TX_Manufacturing", resourceCulture);
            }
        }
        
        public static string TX_March {
            get {
                return ResourceManager.GetString("TX_March", resourceCulture);
            }
        }
        
        public static string TX_Margin {
            get {
                return ResourceManager.GetString("TX_Margin", resourceCulture);
            }
        }
        
        public static string TX_MarketingLeadGeneration {
            get {
                return ResourceManager.GetString("TX_MarketingLeadGeneration", resourceCulture);
            }
        }
        
        public static string TX_Marketplace {
            get {
                return ResourceManager.GetString("TX_Marketplace", resourceCulture);
            }
        }
        
        public static string TX_MarketplaceId {
            get {
                return ResourceManager.GetString("TX_MarketplaceId", resourceCulture);
            }
        }
        
        public static string TX_MaterialsIngredients {
            get {
                return ResourceManager.GetString("TX_MaterialsIngredients", resourceCulture);
            }
        }
        
        public static string TX_Max0MeansUnboundedDefaultSlabIsTheFallbackWhenN {
            get {
                return ResourceManager.GetString("TX_Max0MeansUnboundedDefaultSlabIsTheFallbackWhenN", resourceCulture);
            }
        }
        
        public static string TX_May {
            get {
                return ResourceManager.GetString("TX_May", resourceCulture);
            }
        }
        
        public static string TX_MemberRfid {
            get {
                return ResourceManager.GetString("TX_MemberRfid", resourceCulture);
            }
        }
        
        public static string TX_Memo {
            get {
                return ResourceManager.GetString("TX_Memo", resourceCulture);
            }
        }
        
        public static string TX_Menu {
            get {
                return ResourceManager.GetString("TX_Menu", resourceCulture);
            }
        }
        
        public static string TX_MerchantPublicKey {
            get {
                return ResourceManager.GetString("TX_MerchantPublicKey", resourceCulture);
            }
        }
        
        public static string TX_Message {
            get {
                return ResourceManager.GetString("TX_Message", resourceCulture);
            }
        }
        
        public static string TX_Messaging {
            get {
                return ResourceManager.GetString("TX_Messaging", resourceCulture);
            }
        }
        
        public static string TX_MessagingCommunication {
            get {
                return ResourceManager.GetString("TX_MessagingCommunication", resourceCulture);
            }
        }
        
        public static string TX_MessagingNotifications {
            get {
                return ResourceManager.GetString("TX_MessagingNotifications", resourceCulture);
            }
        }
        
        public static string TX_MetaLeadAds {
            get {
                return ResourceManager.GetString("TX_MetaLeadAds", resourceCulture);
            }
        }
        
        public static string TX_Method {
            get {
                return ResourceManager.GetString("TX_Method", resourceCulture);
            }
        }
        
        public static string TX_MethodMode {
            get {
                return ResourceManager.GetString("TX_MethodMode", resourceCulture);
            }
        }
        
        public static string TX_MfgDate {
            get {
                return ResourceManager.GetString("TX_MfgDate", resourceCulture);
            }
        }
        
        public static string TX_MID {
            get {
                return ResourceManager.GetString("TX_MID", resourceCulture);
            }
        }
        
        public static string TX_MinimumPurchaseValue {
            get {
                return ResourceManager.GetString("TX_MinimumPurchaseValue", resourceCulture);
            }
        }
        
        public static string TX_MinimumRedeem {
            get {
                return ResourceManager.GetString("TX_MinimumRedeem", resourceCulture);
            }
        }
        
        public static string TX_MinimumSales {
            get {
                return ResourceManager.GetString("TX_MinimumSales", resourceCulture);
            }
        }
        
        public static string TX_Minute {
            get {
                return ResourceManager.GetString("TX_Minute", resourceCulture);
            }
        }
        
        public static string TX_Misc {
            get {
                return ResourceManager.GetString("TX_Misc", resourceCulture);
            }
        }
        
        public static string TX_Miscellaneous {
            get {
                return ResourceManager.GetString("TX_Miscellaneous", resourceCulture);
            }
        }
        
        public static string TX_MisDashboard {
            get {
                return ResourceManager.GetString("TX_MisDashboard", resourceCulture);
            }
        }
        
        public static string TX_Mm {
            get {
                return ResourceManager.GetString("TX_Mm", resourceCulture);
            }
        }
        
        public static string TX_Mobile {
            get {
                return ResourceManager.GetString("TX_Mobile", resourceCulture);
            }
        }
        
        public static string TX_MobileNo {
            get {
                return ResourceManager.GetString("TX_MobileNo", resourceCulture);
            }
        }
        
        public static string TX_MobileNumberPrefix {
            get {
                return ResourceManager.GetString("TX_MobileNumberPrefix", resourceCulture);
            }
        }
        
        public static string TX_Mode {
            get {
                return ResourceManager.GetString("TX_Mode", resourceCulture);
            }
        }
        
        public static string TX_Mode_2 {
            get {
                return ResourceManager.GetString("TX_Mode_2", resourceCulture);
            }
        }
        
        public static string TX_Mon {
            get {
                return ResourceManager.GetString("TX_Mon", resourceCulture);
            }
        }
        
        public static string TX_MondayColon {
            get {
                return ResourceManager.GetString("TX_MondayColon", resourceCulture);
            }
        }
        
        public static string TX_MoneyIn {
            get {
                return ResourceManager.GetString("TX_MoneyIn", resourceCulture);
            }
        }
        
        public static string TX_MoneyOut {
            get {
                return ResourceManager.GetString("TX_MoneyOut", resourceCulture);
            }
        }
        
        public static string TX_More {
            get {
                return ResourceManager.GetString("TX_More", resourceCulture);
            }
        }
        
        public static string TX_MoveDown {
            get {
                return ResourceManager.GetString("TX_MoveDown", resourceCulture);
            }
        }
        
        public static string TX_MoveLayerDown {
            get {
                return ResourceManager.GetString("TX_MoveLayerDown", resourceCulture);
            }
        }
        
        public static string TX_MoveLayerDownTooltip {
            get {
                return ResourceManager.GetString("TX_MoveLayerDownTooltip", resourceCulture);
            }
        }
        
        public static string TX_MoveLayerUp {
            get {
                return ResourceManager.GetString("TX_MoveLayerUp", resourceCulture);
            }
        }
        
        public static string TX_MoveLayerUpTooltip {
            get {
                return ResourceManager.GetString("TX_MoveLayerUpTooltip", resourceCulture);
            }
        }
        
        public static string TX_MoveLeft {
            get {
                return ResourceManager.GetString("TX_MoveLeft", resourceCulture);
            }
        }
        
        public static string TX_MoveRight {
            get {
                return ResourceManager.GetString("TX_MoveRight", resourceCulture);
            }
        }
        
        public static string TX_MoveSelectedLayerUp {
            get {
                return ResourceManager.GetString("TX_MoveSelectedLayerUp", resourceCulture);
            }
        }
        
        public static string TX_MoveToGroup {
            get {
                return ResourceManager.GetString("TX_MoveToGroup", resourceCulture);
            }
        }
        
        public static string TX_Mrp {
            get {
                return ResourceManager.GetString("TX_Mrp", resourceCulture);
            }
        }
        
        public static string TX_Mrp_2 {
            get {
                return ResourceManager.GetString("TX_Mrp_2", resourceCulture);
            }
        }
        
        public static string TX_MrpTotal {
            get {
                return ResourceManager.GetString("TX_MrpTotal", resourceCulture);
            }
        }
        
        public static string TX_MuhammedFasilPv {
            get {
                return ResourceManager.GetString("TX_SampleStaffName", resourceCulture);
            }
        }
        
        public static string TX_MultipleTables {
            get {
                return ResourceManager.GetString("TX_MultipleTables", resourceCulture);
            }
        }
        
        public static string TX_MultiQuote {
            get {
                return ResourceManager.GetString("TX_MultiQuote", resourceCulture);
            }
        }
        
        public static string TX_MultiPelbeVanDescription {
            get {
                return ResourceManager.GetString("TX_MultiPelbeVanDescription", resourceCulture);
            }
        }
        
        public static string TX_MyActivities {
            get {
                return ResourceManager.GetString("TX_MyActivities", resourceCulture);
            }
        }
        
        public static string TX_Name {
            get {
                return ResourceManager.GetString("TX_Name", resourceCulture);
            }
        }
        
        public static string TX_Name_2 {
            get {
                return ResourceManager.GetString("TX_Name_2", resourceCulture);
            }
        }
        
        public static string TX_Narration {
            get {
                return ResourceManager.GetString("TX_Narration", resourceCulture);
            }
        }
        
        public static string TX_Net {
            get {
                return ResourceManager.GetString("TX_Net", resourceCulture);
            }
        }
        
        public static string TX_NetBalance {
            get {
                return ResourceManager.GetString("TX_NetBalance", resourceCulture);
            }
        }
        
        public static string TX_NetPurchaseColon {
            get {
                return ResourceManager.GetString("TX_NetPurchaseColon", resourceCulture);
            }
        }
        
        public static string TX_NetPurchaseReturnColon {
            get {
                return ResourceManager.GetString("TX_NetPurchaseReturnColon", resourceCulture);
            }
        }
        
        public static string TX_NetSalary {
            get {
                return ResourceManager.GetString("TX_NetSalary", resourceCulture);
            }
        }
        
        public static string TX_NetSalesColon {
            get {
                return ResourceManager.GetString("TX_NetSalesColon", resourceCulture);
            }
        }
        
        public static string TX_NetSalesReturnColon {
            get {
                return ResourceManager.GetString("TX_NetSalesReturnColon", resourceCulture);
            }
        }
        
        public static string TX_NetTotal {
            get {
                return ResourceManager.GetString("TX_NetTotal", resourceCulture);
            }
        }
        
        public static string TX_New {
            get {
                return ResourceManager.GetString("TX_New", resourceCulture);
            }
        }
        
        public static string TX_NewActivity {
            get {
                return ResourceManager.GetString("TX_NewActivity", resourceCulture);
            }
        }
        
        public static string TX_NewDeal {
            get {
                return ResourceManager.GetString("TX_NewDeal", resourceCulture);
            }
        }
        
        public static string TX_NewGrn {
            get {
                return ResourceManager.GetString("TX_NewGrn", resourceCulture);
            }
        }
        
        public static string TX_NewGroup {
            get {
                return ResourceManager.GetString("TX_NewGroup", resourceCulture);
            }
        }
        
        public static string TX_NewLine {
            get {
                return ResourceManager.GetString("TX_NewLine", resourceCulture);
            }
        }
        
        public static string TX_NewShift {
            get {
                return ResourceManager.GetString("TX_NewShift", resourceCulture);
            }
        }
        
        public static string TX_NewUpdateIsAvailable {
            get {
                return ResourceManager.GetString("TX_NewUpdateIsAvailable", resourceCulture);
            }
        }
        
        public static string TX_NextGovernmentRulesCurrencyTaxTypeThenOrganizat {
            get {
                return ResourceManager.GetString("TX_NextGovernmentRulesCurrencyTaxTypeThenOrganizat", resourceCulture);
            }
        }
        
        public static string TX_NextOffer {
            get {
                return ResourceManager.GetString("TX_NextOffer", resourceCulture);
            }
        }
        
        public static string TX_NextOfferVisibility {
            get {
                return ResourceManager.GetString("TX_NextOfferVisibility", resourceCulture);
            }
        }
        
        public static string TX_NextPage {
            get {
                return ResourceManager.GetString("TX_NextPage", resourceCulture);
            }
        }
        
        public static string TX_NoActiveOffersAvailable {
            get {
                return ResourceManager.GetString("TX_NoActiveOffersAvailable", resourceCulture);
            }
        }
        
        public static string TX_NoActivitiesYet {
            get {
                return ResourceManager.GetString("TX_NoActivitiesYet", resourceCulture);
            }
        }
        
        public static string TX_NoAttendanceLoaded {
            get {
                return ResourceManager.GetString("TX_NoAttendanceLoaded", resourceCulture);
            }
        }
        
        public static string TX_NoBreakdownAvailable {
            get {
                return ResourceManager.GetString("TX_NoBreakdownAvailable", resourceCulture);
            }
        }
    }
}
