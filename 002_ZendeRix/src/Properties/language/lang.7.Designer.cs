namespace ZendeRix.Properties.language {
    using System;
    
    
    public partial class lang {
        
        public static string TX_UnClosedCounters {
            get {
                return ResourceManager.GetString("TX_UnClosedCounters", resourceCulture);
            }
        }
        
        public static string TX_Underline {
            get {
                return ResourceManager.GetString("TX_Underline", resourceCulture);
            }
        }
        
        public static string TX_Unit {
            get {
                return ResourceManager.GetString("TX_Unit", resourceCulture);
            }
        }
        
        public static string TX_UnitOfMeasureBreaks {
            get {
                return ResourceManager.GetString("TX_UnitOfMeasureBreaks", resourceCulture);
            }
        }
        
        public static string TX_UnitPrice {
            get {
                return ResourceManager.GetString("TX_UnitPrice", resourceCulture);
            }
        }
        
        public static string TX_Unlink {
            get {
                return ResourceManager.GetString("TX_Unlink", resourceCulture);
            }
        }
        
        
        public static string TX_UnpaidBills {
            get {
                return ResourceManager.GetString("TX_UnpaidBills", resourceCulture);
            }
        }
        
        
        public static string TX_UnselectTable {
            get {
                return ResourceManager.GetString("TX_UnselectTable", resourceCulture);
            }
        }
        
        public static string TX_UoM {
            get {
                return ResourceManager.GetString("TX_UoM", resourceCulture);
            }
        }
        
        public static string TX_Upcoming {
            get {
                return ResourceManager.GetString("TX_Upcoming", resourceCulture);
            }
        }
        
        public static string TX_UpcomingNext7Days {
            get {
                return ResourceManager.GetString("TX_UpcomingNext7Days", resourceCulture);
            }
        }
        
        public static string TX_UpdateItem {
            get {
                return ResourceManager.GetString("TX_UpdateItem", resourceCulture);
            }
        }
        
        public static string TX_Upi {
            get {
                return ResourceManager.GetString("TX_Upi", resourceCulture);
            }
        }
        public static string TX_Upi_2 {
            get {
                return ResourceManager.GetString("TX_Upi_2", resourceCulture);
            }
        }

        public static string TX_Upi_3 {
            get {
                return ResourceManager.GetString("TX_Upi_3", resourceCulture);
            }
        }
        
        public static string TX_UpiPayment {
            get {
                return ResourceManager.GetString("TX_UpiPayment", resourceCulture);
            }
        }
        
        public static string TX_UPIQR {
            get {
                return ResourceManager.GetString("TX_UPIQR", resourceCulture);
            }
        }
        
        public static string TX_UPIQRCode {
            get {
                return ResourceManager.GetString("TX_UPIQRCode", resourceCulture);
            }
        }
        
        public static string TX_Upload {
            get {
                return ResourceManager.GetString("TX_Upload", resourceCulture);
            }
        }
        
        public static string TX_UploadInvoicePdfOrImage {
            get {
                return ResourceManager.GetString("TX_UploadInvoicePdfOrImage", resourceCulture);
            }
        }
        
        public static string TX_Urgent {
            get {
                return ResourceManager.GetString("TX_Urgent", resourceCulture);
            }
        }
        
        public static string TX_URL {
            get {
                return ResourceManager.GetString("TX_URL", resourceCulture);
            }
        }
        
        public static string TX_UsageLimit {
            get {
                return ResourceManager.GetString("TX_UsageLimit", resourceCulture);
            }
        }
        
        public static string TX_UsageLimitToolTip {
            get {
                return ResourceManager.GetString("TX_UsageLimitToolTip", resourceCulture);
            }
        }
        
        public static string TX_UsedAsTheDefaultVatGstPercentForNewItemsPerItem {
            get {
                return ResourceManager.GetString("TX_UsedAsTheDefaultVatGstPercentForNewItemsPerItem", resourceCulture);
            }
        }
        
        public static string TX_UsedWhenAnOrderTypeIsSetToItemInOrgRules {
            get {
                return ResourceManager.GetString("TX_UsedWhenAnOrderTypeIsSetToItemInOrgRules", resourceCulture);
            }
        }
        
        public static string TX_UserLogsDescription {
            get {
                return ResourceManager.GetString("TX_UserLogsDescription", resourceCulture);
            }
        }
        
        public static string TX_UserName {
            get {
                return ResourceManager.GetString("TX_UserName", resourceCulture);
            }
        }
        
        public static string TX_V1 {
            get {
                return ResourceManager.GetString("TX_V1", resourceCulture);
            }
        }
        
        public static string TX_V2 {
            get {
                return ResourceManager.GetString("TX_V2", resourceCulture);
            }
        }
        
        public static string TX_V20 {
            get {
                return ResourceManager.GetString("TX_V20", resourceCulture);
            }
        }
        
        public static string TX_V3 {
            get {
                return ResourceManager.GetString("TX_V3", resourceCulture);
            }
        }
        
        public static string TX_ValidFrom {
            get {
                return ResourceManager.GetString("TX_ValidFrom", resourceCulture);
            }
        }
        
        public static string TX_ValidTillDate {
            get {
                return ResourceManager.GetString("TX_ValidTillDate", resourceCulture);
            }
        }
        
        public static string TX_ValidTo {
            get {
                return ResourceManager.GetString("TX_ValidTo", resourceCulture);
            }
        }
        
        public static string TX_ValidUntilHour {
            get {
                return ResourceManager.GetString("TX_ValidUntilHour", resourceCulture);
            }
        }
        
        public static string TX_ValidUntilMinute {
            get {
                return ResourceManager.GetString("TX_ValidUntilMinute", resourceCulture);
            }
        }
        
        public static string TX_Value {
            get {
                return ResourceManager.GetString("TX_Value", resourceCulture);
            }
        }
        
        public static string TX_Variant {
            get {
                return ResourceManager.GetString("TX_Variant", resourceCulture);
            }
        }
        
        public static string TX_Variants {
            get {
                return ResourceManager.GetString("TX_Variants", resourceCulture);
            }
        }
        
        public static string TX_Variation {
            get {
                return ResourceManager.GetString("TX_Variation", resourceCulture);
            }
        }
        
        public static string TX_Vat {
            get {
                return ResourceManager.GetString("TX_Vat", resourceCulture);
            }
        }
        
        public static string TX_VatAmountPurchase15Colon {
            get {
                return ResourceManager.GetString("TX_VatAmountPurchase15Colon", resourceCulture);
            }
        }
        
        public static string TX_VatAmountPurchaseReturn15Colon {
            get {
                return ResourceManager.GetString("TX_VatAmountPurchaseReturn15Colon", resourceCulture);
            }
        }
        
        public static string TX_VatAmountSales15Colon {
            get {
                return ResourceManager.GetString("TX_VatAmountSales15Colon", resourceCulture);
            }
        }
        
        public static string TX_VatAmountSalesReturn15Colon {
            get {
                return ResourceManager.GetString("TX_VatAmountSalesReturn15Colon", resourceCulture);
            }
        }
        
        public static string TX_VATNoColon {
            get {
                return ResourceManager.GetString("TX_VATNoColon", resourceCulture);
            }
        }
        
        public static string TX_VATNumberOrgId {
            get {
                return ResourceManager.GetString("TX_VATNumberOrgId", resourceCulture);
            }
        }
        
        public static string TX_Veg {
            get {
                return ResourceManager.GetString("TX_Veg", resourceCulture);
            }
        }
        
        public static string TX_VehicleDetails {
            get {
                return ResourceManager.GetString("TX_VehicleDetails", resourceCulture);
            }
        }
        
        public static string TX_VehicleName {
            get {
                return ResourceManager.GetString("TX_VehicleName", resourceCulture);
            }
        }
        
        public static string TX_VehicleNumber {
            get {
                return ResourceManager.GetString("TX_VehicleNumber", resourceCulture);
            }
        }
        
        public static string TX_VendorId {
            get {
                return ResourceManager.GetString("TX_VendorId", resourceCulture);
            }
        }
        
        public static string TX_Vertical {
            get {
                return ResourceManager.GetString("TX_Vertical", resourceCulture);
            }
        }
        
        public static string TX_VerticalOffset {
            get {
                return ResourceManager.GetString("TX_VerticalOffset", resourceCulture);
            }
        }
        
        public static string TX_VerticalOffsetLast {
            get {
                return ResourceManager.GetString("TX_VerticalOffsetLast", resourceCulture);
            }
        }
        
        public static string TX_View {
            get {
                return ResourceManager.GetString("TX_View", resourceCulture);
            }
        }
        
        public static string TX_ViewAll {
            get {
                return ResourceManager.GetString("TX_ViewAll", resourceCulture);
            }
        }
        
        public static string TX_ViewMore {
            get {
                return ResourceManager.GetString("TX_ViewMore", resourceCulture);
            }
        }
        
        public static string TX_ViewLess {
            get {
                return ResourceManager.GetString("TX_ViewLess", resourceCulture);
            }
        }
        
        public static string TX_ViewAndManageEmployeeRecords {
            get {
                return ResourceManager.GetString("TX_ViewAndManageEmployeeRecords", resourceCulture);
            }
        }
        
        public static string TX_ViewDetails {
            get {
                return ResourceManager.GetString("TX_ViewDetails", resourceCulture);
            }
        }
        
        public static string TX_ViewOnly {
            get {
                return ResourceManager.GetString("TX_ViewOnly", resourceCulture);
            }
        }
        
        public static string TX_ViewPowers {
            get {
                return ResourceManager.GetString("TX_ViewPowers", resourceCulture);
            }
        }
        
        public static string TX_VirtualAccountEdit {
            get {
                return ResourceManager.GetString("TX_VirtualAccountEdit", resourceCulture);
            }
        }
        
        public static string TX_VoiceAge {
            get {
                return ResourceManager.GetString("TX_VoiceAge", resourceCulture);
            }
        }
        
        public static string TX_VoiceAssistance {
            get {
                return ResourceManager.GetString("TX_VoiceAssistance", resourceCulture);
            }
        }
        
        public static string TX_VoiceGender {
            get {
                return ResourceManager.GetString("TX_VoiceGender", resourceCulture);
            }
        }
        
        public static string TX_Voucher {
            get {
                return ResourceManager.GetString("TX_Voucher", resourceCulture);
            }
        }
        public static string TX_Voucher_2 {
            get {
                return ResourceManager.GetString("TX_Voucher_2", resourceCulture);
            }
        }

        public static string TX_VsLastMonth {
            get {
                return ResourceManager.GetString("TX_VsLastMonth", resourceCulture);
            }
        }
        
        public static string TX_WageBiWeekly {
            get {
                return ResourceManager.GetString("TX_WageBiWeekly", resourceCulture);
            }
        }
        
        public static string TX_WageConfiguration {
            get {
                return ResourceManager.GetString("TX_WageConfiguration", resourceCulture);
            }
        }
        
        public static string TX_WageContract {
            get {
                return ResourceManager.GetString("TX_WageContract", resourceCulture);
            }
        }
        
        public static string TX_WageDaily {
            get {
                return ResourceManager.GetString("TX_WageDaily", resourceCulture);
            }
        }
        
        public static string TX_WageFreeService {
            get {
                return ResourceManager.GetString("TX_WageFreeService", resourceCulture);
            }
        }
        
        public static string TX_WageHourly {
            get {
                return ResourceManager.GetString("TX_WageHourly", resourceCulture);
            }
        }
        
        public static string TX_WageMonthly {
            get {
                return ResourceManager.GetString("TX_WageMonthly", resourceCulture);
            }
        }
        
        public static string TX_WagePieceRate {
            get {
                return ResourceManager.GetString("TX_WagePieceRate", resourceCulture);
            }
        }
        
        public static string TX_WageWeekly {
            get {
                return ResourceManager.GetString("TX_WageWeekly", resourceCulture);
            }
        }
        
        public static string TX_Wallet {
            get {
                return ResourceManager.GetString("TX_Wallet", resourceCulture);
            }
        }
        public static string TX_Wallet_2 {
            get {
                return ResourceManager.GetString("TX_Wallet_2", resourceCulture);
            }
        }

        
        public static string TX_WalletUsed {
            get {
                return ResourceManager.GetString("TX_WalletUsed", resourceCulture);
            }
        }
        
        public static string TX_GalnoRio {
            get {
                return ResourceManager.GetString("TX_GalnoRio", resourceCulture);
            }
        }
        
        public static string TX_Wed {
            get {
                return ResourceManager.GetString("TX_Wed", resourceCulture);
            }
        }
        
        public static string TX_WednesdayColon {
            get {
                return ResourceManager.GetString("TX_WednesdayColon", resourceCulture);
            }
        }
        
        public static string TX_WeeklyOffDays {
            get {
                return ResourceManager.GetString("TX_WeeklyOffDays", resourceCulture);
            }
        }
        
        public static string TX_WeeklyOverview {
            get {
                return ResourceManager.GetString("TX_WeeklyOverview", resourceCulture);
            }
        }
        
        public static string TX_WeeklyRate {
            get {
                return ResourceManager.GetString("TX_WeeklyRate", resourceCulture);
            }
        }
        
        public static string TX_WeighingMachine {
            get {
                return ResourceManager.GetString("TX_WeighingMachine", resourceCulture);
            }
        }
        
        public static string TX_WeighingMachineCOMPort {
            get {
                return ResourceManager.GetString("TX_WeighingMachineCOMPort", resourceCulture);
            }
        }
        
        public static string TX_WeighingMachineDescription {
            get {
                return ResourceManager.GetString("TX_WeighingMachineDescription", resourceCulture);
            }
        }
        
        public static string TX_Weight {
            get {
                return ResourceManager.GetString("TX_Weight", resourceCulture);
            }
        }
        
        public static string TX_Weighted {
            get {
                return ResourceManager.GetString("TX_Weighted", resourceCulture);
            }
        }
        
        public static string TX_WhatNeedsToBeDone {
            get {
                return ResourceManager.GetString("TX_WhatNeedsToBeDone", resourceCulture);
            }
        }
        
        public static string TX_WhatsApp {
            get {
                return ResourceManager.GetString("TX_WhatsApp", resourceCulture);
            }
        }
        
        public static string TX_WhatsappService {
            get {
                return ResourceManager.GetString("TX_WhatsappService", resourceCulture);
            }
        }
        
        public static string TX_WhatSItAboutOptional {
            get {
                return ResourceManager.GetString("TX_WhatSItAboutOptional", resourceCulture);
            }
        }
        
        public static string TX_WhatsNew {
            get {
                return ResourceManager.GetString("TX_WhatsNew", resourceCulture);
            }
        }
        
        public static string TX_WhenShouldThisHappen {
            get {
                return ResourceManager.GetString("TX_WhenShouldThisHappen", resourceCulture);
            }
        }
        
        public static string TX_Wholesale {
            get {
                return ResourceManager.GetString("TX_Wholesale", resourceCulture);
            }
        }
        
        public static string TX_WholesalePrice {
            get {
                return ResourceManager.GetString("TX_WholesalePrice", resourceCulture);
            }
        }
        
        public static string TX_Width {
            get {
                return ResourceManager.GetString("TX_Width", resourceCulture);
            }
        }
        
        public static string TX_WidthMinus {
            get {
                return ResourceManager.GetString("TX_WidthMinus", resourceCulture);
            }
        }
        
        public static string TX_WidthMinus1 {
            get {
                return ResourceManager.GetString("TX_WidthMinus1", resourceCulture);
            }
        }
        
        public static string TX_WidthPlus {
            get {
                return ResourceManager.GetString("TX_WidthPlus", resourceCulture);
            }
        }
        
        public static string TX_WidthPlus1 {
            get {
                return ResourceManager.GetString("TX_WidthPlus1", resourceCulture);
            }
        }
        
        
        public static string TX_WinUIModuleStubNextAppearancePrinterThirdParty {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextAppearancePrinterThirdParty", resourceCulture);
            }
        }
        
        
        public static string TX_WinUIModuleStubNextCustomersLeadsReports {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextCustomersLeadsReports", resourceCulture);
            }
        }
        
        
        public static string TX_WinUIModuleStubNextInventoryItemsGrnSupplierFlo {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextInventoryItemsGrnSupplierFlo", resourceCulture);
            }
        }
        
        
        public static string TX_WinUIModuleStubNextItemsMasterStockAdjustmentRe {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextItemsMasterStockAdjustmentRe", resourceCulture);
            }
        }
        
        
        public static string TX_WinUIModuleStubNextJournalEntryProfitAndLossSta {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextJournalEntryProfitAndLossSta", resourceCulture);
            }
        }
        
        public static string TX_Won {
            get {
                return ResourceManager.GetString("TX_Won", resourceCulture);
            }
        }
        
        public static string TX_WooCommerce {
            get {
                return ResourceManager.GetString("TX_WooCommerce", resourceCulture);
            }
        }
        
        public static string TX_WooItemParent {
            get {
                return ResourceManager.GetString("TX_WooItemParent", resourceCulture);
            }
        }
        
        public static string TX_WooItems {
            get {
                return ResourceManager.GetString("TX_WooItems", resourceCulture);
            }
        }
        
        public static string TX_WooOrderItems {
            get {
                return ResourceManager.GetString("TX_WooOrderItems", resourceCulture);
            }
        }
        
        public static string TX_WorkDays {
            get {
                return ResourceManager.GetString("TX_WorkDays", resourceCulture);
            }
        }
        
        public static string TX_WorkHours {
            get {
                return ResourceManager.GetString("TX_WorkHours", resourceCulture);
            }
        }
        
        public static string TX_WorkingHour {
            get {
                return ResourceManager.GetString("TX_WorkingHour", resourceCulture);
            }
        }
        
        public static string TX_WPrice {
            get {
                return ResourceManager.GetString("TX_WPrice", resourceCulture);
            }
        }
        
        public static string TX_WPricewithTax {
            get {
                return ResourceManager.GetString("TX_WPricewithTax", resourceCulture);
            }
        }
        
        public static string TX_WPwithTax {
            get {
                return ResourceManager.GetString("TX_WPwithTax", resourceCulture);
            }
        }
        
        public static string TX_WwwTorlenorCom {
            get {
                return ResourceManager.GetString("TX_WwwTorlenorCom", resourceCulture);
            }
        }
        
        public static string TX_XAxis {
            get {
                return ResourceManager.GetString("TX_XAxis", resourceCulture);
            }
        }
        
        public static string TX_YAxis {
            get {
                return ResourceManager.GetString("TX_YAxis", resourceCulture);
            }
        }
        
        public static string TX_YourCart {
            get {
                return ResourceManager.GetString("TX_YourCart", resourceCulture);
            }
        }
        
        public static string TX_Youtube {
            get {
                return ResourceManager.GetString("TX_Youtube", resourceCulture);
            }
        }
        
        public static string TX_ZatcaDetails {
            get {
                return ResourceManager.GetString("TX_ZatcaDetails", resourceCulture);
            }
        }
        
        public static string TX_Zero {
            get {
                return ResourceManager.GetString("TX_Zero", resourceCulture);
            }
        }
        
        public static string TX_Zomato {
            get {
                return ResourceManager.GetString("TX_Zomato", resourceCulture);
            }
        }
        
        public static string TX_ZoomIn {
            get {
                return ResourceManager.GetString("TX_ZoomIn", resourceCulture);
            }
        }
        
        public static string TX_ZoomInCtrl {
            get {
                return ResourceManager.GetString("TX_ZoomInCtrl", resourceCulture);
            }
        }
        
        public static string TX_ZoomOut {
            get {
                return ResourceManager.GetString("TX_ZoomOut", resourceCulture);
            }
        }
        
        public static string TX_ZoomOutCtrl {
            get {
                return ResourceManager.GetString("TX_ZoomOutCtrl", resourceCulture);
            }
        }
        
        public static string TX_ZoomScale {
            get {
                return ResourceManager.GetString("TX_ZoomScale", resourceCulture);
            }
        }
        
        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        public static string UAE {
            get {
                return ResourceManager.GetString("UAE", resourceCulture);
            }
        }
        
        public static string UID {
            get {
                return ResourceManager.GetString("UID", resourceCulture);
            }
        }
        
        public static string UIDCode {
            get {
                return ResourceManager.GetString("UIDCode", resourceCulture);
            }
        }
        
        public static string UIDItemName {
            get {
                return ResourceManager.GetString("UIDItemName", resourceCulture);
            }
        }
        
        public static string UIDName {
            get {
                return ResourceManager.GetString("UIDName", resourceCulture);
            }
        }
        
        public static string UIType {
            get {
                return ResourceManager.GetString("UIType", resourceCulture);
            }
        }
        
        public static string Unattendedorders {
            get {
                return ResourceManager.GetString("Unattendedorders", resourceCulture);
            }
        }
        
        public static string Unclosed {
            get {
                return ResourceManager.GetString("Unclosed", resourceCulture);
            }
        }
        
        public static string UnclosedBills {
            get {
                return ResourceManager.GetString("UnclosedBills", resourceCulture);
            }
        }
        
        public static string Understandingbothhelpsinpricingandcostmanagementdecisions {
            get {
                return ResourceManager.GetString("Understandingbothhelpsinpricingandcostmanagementdecisions", resourceCulture);
            }
        }
        
        public static string Unfavourite {
            get {
                return ResourceManager.GetString("Unfavourite", resourceCulture);
            }
        }
        
        public static string Unit {
            get {
                return ResourceManager.GetString("Unit", resourceCulture);
            }
        }
        
        public static string UnitName {
            get {
                return ResourceManager.GetString("UnitName", resourceCulture);
            }
        }
        public static string UnitofMeasure {
            get {
                return ResourceManager.GetString("UnitofMeasure", resourceCulture);
            }
        }
        
        public static string Unitofpurchase {
            get {
                return ResourceManager.GetString("Unitofpurchase", resourceCulture);
            }
        }
        
        public static string Unitpurchaseprice {
            get {
                return ResourceManager.GetString("Unitpurchaseprice", resourceCulture);
            }
        }
        
        public static string Units {
            get {
                return ResourceManager.GetString("Units", resourceCulture);
            }
        }
        
        public static string Unlock {
            get {
                return ResourceManager.GetString("Unlock", resourceCulture);
            }
        }
        
        public static string UnpaidInvoice {
            get {
                return ResourceManager.GetString("UnpaidInvoice", resourceCulture);
            }
        }
        
        public static string UNPAIDUNCLOSEDBILLS {
            get {
                return ResourceManager.GetString("UNPAIDUNCLOSEDBILLS", resourceCulture);
            }
        }
        
        public static string Unselect {
            get {
                return ResourceManager.GetString("Unselect", resourceCulture);
            }
        }
        
        public static string UnSettled {
            get {
                return ResourceManager.GetString("UnSettled", resourceCulture);
            }
        }
        
        public static string UoMQuantityBreaks {
            get {
                return ResourceManager.GetString("UoMQuantityBreaks", resourceCulture);
            }
        }
        
        public static string UPCEANISBNSKU {
            get {
                return ResourceManager.GetString("UPCEANISBNSKU", resourceCulture);
            }
        }
        
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        public static string UpdateAllBranches {
            get {
                return ResourceManager.GetString("UpdateAllBranches", resourceCulture);
            }
        }
        
        public static string UpdateFix {
            get {
                return ResourceManager.GetString("UpdateFix", resourceCulture);
            }
        }
        
        public static string UpdatefixE {
            get {
                return ResourceManager.GetString("UpdatefixE", resourceCulture);
            }
        }
        
        public static string UpdateOldItem {
            get {
                return ResourceManager.GetString("UpdateOldItem", resourceCulture);
            }
        }
        
        public static string UpgradetoWhatsAppPremium {
            get {
                return ResourceManager.GetString("UpgradetoWhatsAppPremium", resourceCulture);
            }
        }
        
        public static string UpgradeToWhatsAppPrime {
            get {
                return ResourceManager.GetString("UpgradeToWhatsAppPrime", resourceCulture);
            }
        }
        
        public static string UPI {
            get {
                return ResourceManager.GetString("UPI", resourceCulture);
            }
        }
        
        public static string UPICardTransactions {
            get {
                return ResourceManager.GetString("UPICardTransactions", resourceCulture);
            }
        }
        
        public static string UPIID {
            get {
                return ResourceManager.GetString("UPIID", resourceCulture);
            }
        }
        
        public static string UPIPaid {
            get {
                return ResourceManager.GetString("UPIPaid", resourceCulture);
            }
        }
        
        public static string UPISales {
            get {
                return ResourceManager.GetString("UPISales", resourceCulture);
            }
        }
        
        public static string Upload {
            get {
                return ResourceManager.GetString("Upload", resourceCulture);
            }
        }
        
        public static string UQC {
            get {
                return ResourceManager.GetString("UQC", resourceCulture);
            }
        }
        
        public static string Url {
            get {
                return ResourceManager.GetString("Url", resourceCulture);
            }
        }
        
        public static string URType {
            get {
                return ResourceManager.GetString("URType", resourceCulture);
            }
        }
        
        public static string UsedWallet {
            get {
                return ResourceManager.GetString("UsedWallet", resourceCulture);
            }
        }
        
        public static string User {
            get {
                return ResourceManager.GetString("User", resourceCulture);
            }
        }
        
        public static string UserLogs {
            get {
                return ResourceManager.GetString("UserLogs", resourceCulture);
            }
        }
        
        public static string UserName {
            get {
                return ResourceManager.GetString("UserName", resourceCulture);
            }
        }
        
        public static string UserPrivileges {
            get {
                return ResourceManager.GetString("UserPrivileges", resourceCulture);
            }
        }
        
        public static string ValidityPeriod {
            get {
                return ResourceManager.GetString("ValidityPeriod", resourceCulture);
            }
        }
        
        public static string Valliduntil {
            get {
                return ResourceManager.GetString("Valliduntil", resourceCulture);
            }
        }
        
        public static string ValuableCustomer {
            get {
                return ResourceManager.GetString("ValuableCustomer", resourceCulture);
            }
        }
        
        public static string Values {
            get {
                return ResourceManager.GetString("Values", resourceCulture);
            }
        }
        
        public static string VariantCode {
            get {
                return ResourceManager.GetString("VariantCode", resourceCulture);
            }
        }
        
        public static string VariantItems {
            get {
                return ResourceManager.GetString("VariantItems", resourceCulture);
            }
        }
        
        public static string VariantName {
            get {
                return ResourceManager.GetString("VariantName", resourceCulture);
            }
        }
        
        public static string VariantPrice {
            get {
                return ResourceManager.GetString("VariantPrice", resourceCulture);
            }
        }
        
        public static string CentralSyncShareVariants {
            get {
                return ResourceManager.GetString("CentralSyncShareVariants", resourceCulture);
            }
        }
        
        public static string CentralSyncAcceptVariants {
            get {
                return ResourceManager.GetString("CentralSyncAcceptVariants", resourceCulture);
            }
        }
        
        public static string Variants {
            get {
                return ResourceManager.GetString("Variants", resourceCulture);
            }
        }
        
        public static string VariantStock {
            get {
                return ResourceManager.GetString("VariantStock", resourceCulture);
            }
        }
        
        public static string VariantType {
            get {
                return ResourceManager.GetString("VariantType", resourceCulture);
            }
        }
        
        public static string Vat {
            get {
                return ResourceManager.GetString("Vat", resourceCulture);
            }
        }
        
        public static string VATreport {
            get {
                return ResourceManager.GetString("VATreport", resourceCulture);
            }
        }
        
        public static string Vehicle {
            get {
                return ResourceManager.GetString("Vehicle", resourceCulture);
            }
        }
        
        public static string VehicleName {
            get {
                return ResourceManager.GetString("VehicleName", resourceCulture);
            }
        }
        
        public static string VehicleNo {
            get {
                return ResourceManager.GetString("VehicleNo", resourceCulture);
            }
        }
        
        public static string VehicleNumber {
            get {
                return ResourceManager.GetString("VehicleNumber", resourceCulture);
            }
        }
        
        public static string Vehicles {
            get {
                return ResourceManager.GetString("Vehicles", resourceCulture);
            }
        }
        
        public static string Vehicletype {
            get {
                return ResourceManager.GetString("Vehicletype", resourceCulture);
            }
        }
        
        public static string VendorId {
            get {
                return ResourceManager.GetString("VendorId", resourceCulture);
            }
        }
        
        public static string Vertical {
            get {
                return ResourceManager.GetString("Vertical", resourceCulture);
            }
        }
        
        public static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }
        
        public static string Viewallorders {
            get {
                return ResourceManager.GetString("Viewallorders", resourceCulture);
            }
        }
        
        public static string ViewBooking {
            get {
                return ResourceManager.GetString("ViewBooking", resourceCulture);
            }
        }
        
        public static string ViewOrder {
            get {
                return ResourceManager.GetString("ViewOrder", resourceCulture);
            }
        }
        
        public static string Visit {
            get {
                return ResourceManager.GetString("Visit", resourceCulture);
            }
        }
        
        public static string Volume {
            get {
                return ResourceManager.GetString("Volume", resourceCulture);
            }
        }
        
        public static string Wagetype {
            get {
                return ResourceManager.GetString("Wagetype", resourceCulture);
            }
        }
        
        public static string Waiter {
            get {
                return ResourceManager.GetString("Waiter", resourceCulture);
            }
        }
        
        public static string WaiterName {
            get {
                return ResourceManager.GetString("WaiterName", resourceCulture);
            }
        }
        
        public static string WaiternameImportentinposorder {
            get {
                return ResourceManager.GetString("WaiternameImportentinposorder", resourceCulture);
            }
        }
        
        public static string Wallet {
            get {
                return ResourceManager.GetString("Wallet", resourceCulture);
            }
        }
        
        public static string WalletBalance {
            get {
                return ResourceManager.GetString("WalletBalance", resourceCulture);
            }
        }
        
        public static string WalletUPI {
            get {
                return ResourceManager.GetString("WalletUPI", resourceCulture);
            }
        }
        
        public static string WalletUsed {
            get {
                return ResourceManager.GetString("WalletUsed", resourceCulture);
            }
        }
        
        public static string WalletwithOTP {
            get {
                return ResourceManager.GetString("WalletwithOTP", resourceCulture);
            }
        }
        
        public static string Warnings {
            get {
                return ResourceManager.GetString("Warnings", resourceCulture);
            }
        }
        
        public static string GalnorioAgentOrders {
            get {
                return ResourceManager.GetString("GalnorioAgentOrders", resourceCulture);
            }
        }
        
        public static string galnorioitems {
            get {
                return ResourceManager.GetString("galnorioitems", resourceCulture);
            }
        }
        
        public static string Galnorioorder {
            get {
                return ResourceManager.GetString("Galnorioorder", resourceCulture);
            }
        }
        
        public static string WeCouldNot {
            get {
                return ResourceManager.GetString("WeCouldNot", resourceCulture);
            }
        }
        
        public static string Wednesday {
            get {
                return ResourceManager.GetString("Wednesday", resourceCulture);
            }
        }
        
        public static string Weeklysalesoverview {
            get {
                return ResourceManager.GetString("Weeklysalesoverview", resourceCulture);
            }
        }
        
        public static string WeighingMachine {
            get {
                return ResourceManager.GetString("WeighingMachine", resourceCulture);
            }
        }
        
        public static string WeighingMachineCOMPort {
            get {
                return ResourceManager.GetString("WeighingMachineCOMPort", resourceCulture);
            }
        }
        
        public static string WeighingMachineDescription {
            get {
                return ResourceManager.GetString("WeighingMachineDescription", resourceCulture);
            }
        }
        
        public static string welcome {
            get {
                return ResourceManager.GetString("welcome", resourceCulture);
            }
        }
        
        public static string WelcomeHeading {
            get {
                return ResourceManager.GetString("WelcomeHeading", resourceCulture);
            }
        }
        
        public static string WelcomeMessage {
            get {
                return ResourceManager.GetString("WelcomeMessage", resourceCulture);
            }
        }
        
        public static string WelcomeTitle {
            get {
                return ResourceManager.GetString("WelcomeTitle", resourceCulture);
            }
        }
        
        public static string Welfare {
            get {
                return ResourceManager.GetString("Welfare", resourceCulture);
            }
        }
        
        public static string WelfarefundContribution {
            get {
                return ResourceManager.GetString("WelfarefundContribution", resourceCulture);
            }
        }
        
        public static string WhatsApp {
            get {
                return ResourceManager.GetString("WhatsApp", resourceCulture);
            }
        }
        
        public static string WhatsAppBulkMessage {
            get {
                return ResourceManager.GetString("WhatsAppBulkMessage", resourceCulture);
            }
        }
        
        public static string WhatsAppConnect {
            get {
                return ResourceManager.GetString("WhatsAppConnect", resourceCulture);
            }
        }
    }
}
