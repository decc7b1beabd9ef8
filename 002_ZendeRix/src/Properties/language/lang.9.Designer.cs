namespace ZendeRix.Properties.language {
    using System;
    
    
    public partial class lang {

        /// <summary>
        ///   Looks up a localized string similar to Upi 2.
        /// </summary>
        public static string TX_Upi_2 {
            get {
                return ResourceManager.GetString("TX_Upi_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPI / Card ID.
        /// </summary>
        public static string TX_Upi_3 {
            get {
                return ResourceManager.GetString("TX_Upi_3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPI Payment.
        /// </summary>
        public static string TX_UpiPayment {
            get {
                return ResourceManager.GetString("TX_UpiPayment", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to UPI QR.
        /// </summary>
        public static string TX_UPIQR {
            get {
                return ResourceManager.GetString("TX_UPIQR", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPI QRCode.
        /// </summary>
        public static string TX_UPIQRCode {
            get {
                return ResourceManager.GetString("TX_UPIQRCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upload.
        /// </summary>
        public static string TX_Upload {
            get {
                return ResourceManager.GetString("TX_Upload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upload Invoice (PDF, JPG or PNG).
        /// </summary>
        public static string TX_UploadInvoicePdfOrImage {
            get {
                return ResourceManager.GetString("TX_UploadInvoicePdfOrImage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Urgent.
        /// </summary>
        public static string TX_Urgent {
            get {
                return ResourceManager.GetString("TX_Urgent", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to URL.
        /// </summary>
        public static string TX_URL {
            get {
                return ResourceManager.GetString("TX_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Usage Limit.
        /// </summary>
        public static string TX_UsageLimit {
            get {
                return ResourceManager.GetString("TX_UsageLimit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Total number of times this coupon can be used across all customers.
        ///
        ///Example: 100 = Coupon works for first 100 users only.
        /// </summary>
        public static string TX_UsageLimitToolTip {
            get {
                return ResourceManager.GetString("TX_UsageLimitToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Used as the default VAT/GST percent for new items &amp;  Per-item VAT/GST percent input(higher priority).
        /// </summary>
        public static string TX_UsedAsTheDefaultVatGstPercentForNewItemsPerItem {
            get {
                return ResourceManager.GetString("TX_UsedAsTheDefaultVatGstPercentForNewItemsPerItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Used when an order type is set to &apos;Item&apos; in Org Rules.
        /// </summary>
        public static string TX_UsedWhenAnOrderTypeIsSetToItemInOrgRules {
            get {
                return ResourceManager.GetString("TX_UsedWhenAnOrderTypeIsSetToItemInOrgRules", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tracking of all user signins &amp; logouts.
        /// </summary>
        public static string TX_UserLogsDescription {
            get {
                return ResourceManager.GetString("TX_UserLogsDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Name.
        /// </summary>
        public static string TX_UserName {
            get {
                return ResourceManager.GetString("TX_UserName", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to V1.
        /// </summary>
        public static string TX_V1 {
            get {
                return ResourceManager.GetString("TX_V1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to V2.
        /// </summary>
        public static string TX_V2 {
            get {
                return ResourceManager.GetString("TX_V2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to (c)2021 ECRM Management Software v2.0. All Rights Reserved..
        /// </summary>
        public static string TX_V20 {
            get {
                return ResourceManager.GetString("TX_V20", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to V3.
        /// </summary>
        public static string TX_V3 {
            get {
                return ResourceManager.GetString("TX_V3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid From.
        /// </summary>
        public static string TX_ValidFrom {
            get {
                return ResourceManager.GetString("TX_ValidFrom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid till date.
        /// </summary>
        public static string TX_ValidTillDate {
            get {
                return ResourceManager.GetString("TX_ValidTillDate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid to.
        /// </summary>
        public static string TX_ValidTo {
            get {
                return ResourceManager.GetString("TX_ValidTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid Until (Hour).
        /// </summary>
        public static string TX_ValidUntilHour {
            get {
                return ResourceManager.GetString("TX_ValidUntilHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid Until (minute).
        /// </summary>
        public static string TX_ValidUntilMinute {
            get {
                return ResourceManager.GetString("TX_ValidUntilMinute", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Value.
        /// </summary>
        public static string TX_Value {
            get {
                return ResourceManager.GetString("TX_Value", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variant.
        /// </summary>
        public static string TX_Variant {
            get {
                return ResourceManager.GetString("TX_Variant", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variants.
        /// </summary>
        public static string TX_Variants {
            get {
                return ResourceManager.GetString("TX_Variants", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variation.
        /// </summary>
        public static string TX_Variation {
            get {
                return ResourceManager.GetString("TX_Variation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vat.
        /// </summary>
        public static string TX_Vat {
            get {
                return ResourceManager.GetString("TX_Vat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VAT Amount - Purchase (15%):.
        /// </summary>
        public static string TX_VatAmountPurchase15Colon {
            get {
                return ResourceManager.GetString("TX_VatAmountPurchase15Colon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VAT Amount - Purchase Return (15%):.
        /// </summary>
        public static string TX_VatAmountPurchaseReturn15Colon {
            get {
                return ResourceManager.GetString("TX_VatAmountPurchaseReturn15Colon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VAT Amount - Sales (15%):.
        /// </summary>
        public static string TX_VatAmountSales15Colon {
            get {
                return ResourceManager.GetString("TX_VatAmountSales15Colon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VAT Amount - Sales Return (15%):.
        /// </summary>
        public static string TX_VatAmountSalesReturn15Colon {
            get {
                return ResourceManager.GetString("TX_VatAmountSalesReturn15Colon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VAT No:.
        /// </summary>
        public static string TX_VATNoColon {
            get {
                return ResourceManager.GetString("TX_VATNoColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VAT Number / Org Id.
        /// </summary>
        public static string TX_VATNumberOrgId {
            get {
                return ResourceManager.GetString("TX_VATNumberOrgId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Veg.
        /// </summary>
        public static string TX_Veg {
            get {
                return ResourceManager.GetString("TX_Veg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicle Details.
        /// </summary>
        public static string TX_VehicleDetails {
            get {
                return ResourceManager.GetString("TX_VehicleDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicle Name.
        /// </summary>
        public static string TX_VehicleName {
            get {
                return ResourceManager.GetString("TX_VehicleName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicle Number.
        /// </summary>
        public static string TX_VehicleNumber {
            get {
                return ResourceManager.GetString("TX_VehicleNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vendor Id.
        /// </summary>
        public static string TX_VendorId {
            get {
                return ResourceManager.GetString("TX_VendorId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical.
        /// </summary>
        public static string TX_Vertical {
            get {
                return ResourceManager.GetString("TX_Vertical", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Offset.
        /// </summary>
        public static string TX_VerticalOffset {
            get {
                return ResourceManager.GetString("TX_VerticalOffset", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical Offset -2 mm.
        /// </summary>
        public static string TX_VerticalOffsetLast {
            get {
                return ResourceManager.GetString("TX_VerticalOffsetLast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View.
        /// </summary>
        public static string TX_View {
            get {
                return ResourceManager.GetString("TX_View", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to view all.
        /// </summary>
        public static string TX_ViewAll {
            get {
                return ResourceManager.GetString("TX_ViewAll", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View and manage employee records.
        /// </summary>
        public static string TX_ViewAndManageEmployeeRecords {
            get {
                return ResourceManager.GetString("TX_ViewAndManageEmployeeRecords", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View Details.
        /// </summary>
        public static string TX_ViewDetails {
            get {
                return ResourceManager.GetString("TX_ViewDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View Only.
        /// </summary>
        public static string TX_ViewOnly {
            get {
                return ResourceManager.GetString("TX_ViewOnly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View Powers.
        /// </summary>
        public static string TX_ViewPowers {
            get {
                return ResourceManager.GetString("TX_ViewPowers", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Virtual Account Edit.
        /// </summary>
        public static string TX_VirtualAccountEdit {
            get {
                return ResourceManager.GetString("TX_VirtualAccountEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voice Age.
        /// </summary>
        public static string TX_VoiceAge {
            get {
                return ResourceManager.GetString("TX_VoiceAge", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voice Assistance.
        /// </summary>
        public static string TX_VoiceAssistance {
            get {
                return ResourceManager.GetString("TX_VoiceAssistance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voice Gender.
        /// </summary>
        public static string TX_VoiceGender {
            get {
                return ResourceManager.GetString("TX_VoiceGender", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voucher.
        /// </summary>
        public static string TX_Voucher {
            get {
                return ResourceManager.GetString("TX_Voucher", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Voucher.
        /// </summary>
        public static string TX_Voucher_2 {
            get {
                return ResourceManager.GetString("TX_Voucher_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to vs Last month.
        /// </summary>
        public static string TX_VsLastMonth {
            get {
                return ResourceManager.GetString("TX_VsLastMonth", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Bi weekly.
        /// </summary>
        public static string TX_WageBiWeekly {
            get {
                return ResourceManager.GetString("TX_WageBiWeekly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Organization Wage Configuration.
        /// </summary>
        public static string TX_WageConfiguration {
            get {
                return ResourceManager.GetString("TX_WageConfiguration", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Contract.
        /// </summary>
        public static string TX_WageContract {
            get {
                return ResourceManager.GetString("TX_WageContract", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Daily.
        /// </summary>
        public static string TX_WageDaily {
            get {
                return ResourceManager.GetString("TX_WageDaily", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Free Service.
        /// </summary>
        public static string TX_WageFreeService {
            get {
                return ResourceManager.GetString("TX_WageFreeService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hourly.
        /// </summary>
        public static string TX_WageHourly {
            get {
                return ResourceManager.GetString("TX_WageHourly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Monthly.
        /// </summary>
        public static string TX_WageMonthly {
            get {
                return ResourceManager.GetString("TX_WageMonthly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Piece Rate.
        /// </summary>
        public static string TX_WagePieceRate {
            get {
                return ResourceManager.GetString("TX_WagePieceRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weekly.
        /// </summary>
        public static string TX_WageWeekly {
            get {
                return ResourceManager.GetString("TX_WageWeekly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wallet.
        /// </summary>
        public static string TX_Wallet {
            get {
                return ResourceManager.GetString("TX_Wallet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wallet.
        /// </summary>
        public static string TX_Wallet_2 {
            get {
                return ResourceManager.GetString("TX_Wallet_2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wallet Used.
        /// </summary>
        public static string TX_WalletUsed {
            get {
                return ResourceManager.GetString("TX_WalletUsed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Web Kada.
        /// </summary>
        public static string TX_GalnoRio {
            get {
                return ResourceManager.GetString("TX_GalnoRio", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wed.
        /// </summary>
        public static string TX_Wed {
            get {
                return ResourceManager.GetString("TX_Wed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wednesday:.
        /// </summary>
        public static string TX_WednesdayColon {
            get {
                return ResourceManager.GetString("TX_WednesdayColon", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weekly Off Days.
        /// </summary>
        public static string TX_WeeklyOffDays {
            get {
                return ResourceManager.GetString("TX_WeeklyOffDays", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weekly Overview.
        /// </summary>
        public static string TX_WeeklyOverview {
            get {
                return ResourceManager.GetString("TX_WeeklyOverview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weekly Rate.
        /// </summary>
        public static string TX_WeeklyRate {
            get {
                return ResourceManager.GetString("TX_WeeklyRate", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Receipt printer.
        /// </summary>
        public static string TX_WeighingMachine {
            get {
                return ResourceManager.GetString("TX_WeighingMachine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Receipt COM Port.
        /// </summary>
        public static string TX_WeighingMachineCOMPort {
            get {
                return ResourceManager.GetString("TX_WeighingMachineCOMPort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choose the scale used to weigh items (required for weighted transactions).
        /// </summary>
        public static string TX_WeighingMachineDescription {
            get {
                return ResourceManager.GetString("TX_WeighingMachineDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weight.
        /// </summary>
        public static string TX_Weight {
            get {
                return ResourceManager.GetString("TX_Weight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weighted.
        /// </summary>
        public static string TX_Weighted {
            get {
                return ResourceManager.GetString("TX_Weighted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to What needs to be done.
        /// </summary>
        public static string TX_WhatNeedsToBeDone {
            get {
                return ResourceManager.GetString("TX_WhatNeedsToBeDone", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WhatsApp.
        /// </summary>
        public static string TX_WhatsApp {
            get {
                return ResourceManager.GetString("TX_WhatsApp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WhatsApp Service.
        /// </summary>
        public static string TX_WhatsappService {
            get {
                return ResourceManager.GetString("TX_WhatsappService", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to What is it about?(optional).
        /// </summary>
        public static string TX_WhatSItAboutOptional {
            get {
                return ResourceManager.GetString("TX_WhatSItAboutOptional", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to What&apos;s New.
        /// </summary>
        public static string TX_WhatsNew {
            get {
                return ResourceManager.GetString("TX_WhatsNew", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to When Should this Happen.
        /// </summary>
        public static string TX_WhenShouldThisHappen {
            get {
                return ResourceManager.GetString("TX_WhenShouldThisHappen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wholesale.
        /// </summary>
        public static string TX_Wholesale {
            get {
                return ResourceManager.GetString("TX_Wholesale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wholesale Price.
        /// </summary>
        public static string TX_WholesalePrice {
            get {
                return ResourceManager.GetString("TX_WholesalePrice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Width.
        /// </summary>
        public static string TX_Width {
            get {
                return ResourceManager.GetString("TX_Width", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Width -2.
        /// </summary>
        public static string TX_WidthMinus {
            get {
                return ResourceManager.GetString("TX_WidthMinus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Width -1.
        /// </summary>
        public static string TX_WidthMinus1 {
            get {
                return ResourceManager.GetString("TX_WidthMinus1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Width +2.
        /// </summary>
        public static string TX_WidthPlus {
            get {
                return ResourceManager.GetString("TX_WidthPlus", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Width +1.
        /// </summary>
        public static string TX_WidthPlus1 {
            get {
                return ResourceManager.GetString("TX_WidthPlus1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Appearance On Screen - Disabled third-party printer.
        /// </summary>
        public static string TX_WinUIModuleStubNextAppearancePrinterThirdParty {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextAppearancePrinterThirdParty", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Customers - Leads - Reports customer management.
        /// </summary>
        public static string TX_WinUIModuleStubNextCustomersLeadsReports {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextCustomersLeadsReports", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inventory - Items - Grn - Supplier - Flow Chart (Next).
        /// </summary>
        public static string TX_WinUIModuleStubNextInventoryItemsGrnSupplierFlo {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextInventoryItemsGrnSupplierFlo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Items Master - Stock Adjustment - Reports needs update.
        /// </summary>
        public static string TX_WinUIModuleStubNextItemsMasterStockAdjustmentRe {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextItemsMasterStockAdjustmentRe", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Journal Entry - Profit &amp; Loss - Stock - Reports (Next).
        /// </summary>
        public static string TX_WinUIModuleStubNextJournalEntryProfitAndLossSta {
            get {
                return ResourceManager.GetString("TX_WinUIModuleStubNextJournalEntryProfitAndLossSta", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Won.
        /// </summary>
        public static string TX_Won {
            get {
                return ResourceManager.GetString("TX_Won", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WooCommerce.
        /// </summary>
        public static string TX_WooCommerce {
            get {
                return ResourceManager.GetString("TX_WooCommerce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo ItemParent.
        /// </summary>
        public static string TX_WooItemParent {
            get {
                return ResourceManager.GetString("TX_WooItemParent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo Items.
        /// </summary>
        public static string TX_WooItems {
            get {
                return ResourceManager.GetString("TX_WooItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo Order Items.
        /// </summary>
        public static string TX_WooOrderItems {
            get {
                return ResourceManager.GetString("TX_WooOrderItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Work Days.
        /// </summary>
        public static string TX_WorkDays {
            get {
                return ResourceManager.GetString("TX_WorkDays", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Work Hours.
        /// </summary>
        public static string TX_WorkHours {
            get {
                return ResourceManager.GetString("TX_WorkHours", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Working Hour.
        /// </summary>
        public static string TX_WorkingHour {
            get {
                return ResourceManager.GetString("TX_WorkingHour", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to W Price.
        /// </summary>
        public static string TX_WPrice {
            get {
                return ResourceManager.GetString("TX_WPrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to W Price with Tax.
        /// </summary>
        public static string TX_WPricewithTax {
            get {
                return ResourceManager.GetString("TX_WPricewithTax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to W P with Tax.
        /// </summary>
        public static string TX_WPwithTax {
            get {
                return ResourceManager.GetString("TX_WPwithTax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up the localized website address.
        /// </summary>
        public static string TX_WwwTorlenorCom {
            get {
                return ResourceManager.GetString("TX_WwwTorlenorCom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to X Axis.
        /// </summary>
        public static string TX_XAxis {
            get {
                return ResourceManager.GetString("TX_XAxis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Y Axis.
        /// </summary>
        public static string TX_YAxis {
            get {
                return ResourceManager.GetString("TX_YAxis", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Your Cart.
        /// </summary>
        public static string TX_YourCart {
            get {
                return ResourceManager.GetString("TX_YourCart", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Youtube.
        /// </summary>
        public static string TX_Youtube {
            get {
                return ResourceManager.GetString("TX_Youtube", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zatca Details.
        /// </summary>
        public static string TX_ZatcaDetails {
            get {
                return ResourceManager.GetString("TX_ZatcaDetails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zero.
        /// </summary>
        public static string TX_Zero {
            get {
                return ResourceManager.GetString("TX_Zero", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zomato.
        /// </summary>
        public static string TX_Zomato {
            get {
                return ResourceManager.GetString("TX_Zomato", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zoom In.
        /// </summary>
        public static string TX_ZoomIn {
            get {
                return ResourceManager.GetString("TX_ZoomIn", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zoom In (Ctrl +).
        /// </summary>
        public static string TX_ZoomInCtrl {
            get {
                return ResourceManager.GetString("TX_ZoomInCtrl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zoom Out.
        /// </summary>
        public static string TX_ZoomOut {
            get {
                return ResourceManager.GetString("TX_ZoomOut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zoom Out (Ctrl -).
        /// </summary>
        public static string TX_ZoomOutCtrl {
            get {
                return ResourceManager.GetString("TX_ZoomOutCtrl", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Zoom Scale.
        /// </summary>
        public static string TX_ZoomScale {
            get {
                return ResourceManager.GetString("TX_ZoomScale", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type.
        /// </summary>
        public static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UAE.
        /// </summary>
        public static string UAE {
            get {
                return ResourceManager.GetString("UAE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UID.
        /// </summary>
        public static string UID {
            get {
                return ResourceManager.GetString("UID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UID Code.
        /// </summary>
        public static string UIDCode {
            get {
                return ResourceManager.GetString("UIDCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UID Item Name.
        /// </summary>
        public static string UIDItemName {
            get {
                return ResourceManager.GetString("UIDItemName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UID Name.
        /// </summary>
        public static string UIDName {
            get {
                return ResourceManager.GetString("UIDName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UI Type.
        /// </summary>
        public static string UIType {
            get {
                return ResourceManager.GetString("UIType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unattended orders.
        /// </summary>
        public static string Unattendedorders {
            get {
                return ResourceManager.GetString("Unattendedorders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unclosed.
        /// </summary>
        public static string Unclosed {
            get {
                return ResourceManager.GetString("Unclosed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unclosed Bills.
        /// </summary>
        public static string UnclosedBills {
            get {
                return ResourceManager.GetString("UnclosedBills", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Understanding both helps in pricing and cost management decisions.
        /// </summary>
        public static string Understandingbothhelpsinpricingandcostmanagementdecisions {
            get {
                return ResourceManager.GetString("Understandingbothhelpsinpricingandcostmanagementdecisions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unfavourite.
        /// </summary>
        public static string Unfavourite {
            get {
                return ResourceManager.GetString("Unfavourite", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit.
        /// </summary>
        public static string Unit {
            get {
                return ResourceManager.GetString("Unit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit Name.
        /// </summary>
        public static string UnitName {
            get {
                return ResourceManager.GetString("UnitName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit of Measure.
        /// </summary>
        public static string UnitofMeasure {
            get {
                return ResourceManager.GetString("UnitofMeasure", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit of purchase.
        /// </summary>
        public static string Unitofpurchase {
            get {
                return ResourceManager.GetString("Unitofpurchase", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unit purchase price.
        /// </summary>
        public static string Unitpurchaseprice {
            get {
                return ResourceManager.GetString("Unitpurchaseprice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Units.
        /// </summary>
        public static string Units {
            get {
                return ResourceManager.GetString("Units", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unlock.
        /// </summary>
        public static string Unlock {
            get {
                return ResourceManager.GetString("Unlock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unpaid Invoice.
        /// </summary>
        public static string UnpaidInvoice {
            get {
                return ResourceManager.GetString("UnpaidInvoice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unpaid &amp; Unclosed bills.
        /// </summary>
        public static string UNPAIDUNCLOSEDBILLS {
            get {
                return ResourceManager.GetString("UNPAIDUNCLOSEDBILLS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Unselect.
        /// </summary>
        public static string Unselect {
            get {
                return ResourceManager.GetString("Unselect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UnSettled.
        /// </summary>
        public static string UnSettled {
            get {
                return ResourceManager.GetString("UnSettled", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UoM Quantity breaks.
        /// </summary>
        public static string UoMQuantityBreaks {
            get {
                return ResourceManager.GetString("UoMQuantityBreaks", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPC / EAN / ISBN / SKU.
        /// </summary>
        public static string UPCEANISBNSKU {
            get {
                return ResourceManager.GetString("UPCEANISBNSKU", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update.
        /// </summary>
        public static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update All Branches.
        /// </summary>
        public static string UpdateAllBranches {
            get {
                return ResourceManager.GetString("UpdateAllBranches", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update Fix.
        /// </summary>
        public static string UpdateFix {
            get {
                return ResourceManager.GetString("UpdateFix", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Updatefix(E).
        /// </summary>
        public static string UpdatefixE {
            get {
                return ResourceManager.GetString("UpdatefixE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Update OldItem.
        /// </summary>
        public static string UpdateOldItem {
            get {
                return ResourceManager.GetString("UpdateOldItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upgrade to WhatsApp Premium.
        /// </summary>
        public static string UpgradetoWhatsAppPremium {
            get {
                return ResourceManager.GetString("UpgradetoWhatsAppPremium", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upgrade To WhatsApp Prime.
        /// </summary>
        public static string UpgradeToWhatsAppPrime {
            get {
                return ResourceManager.GetString("UpgradeToWhatsAppPrime", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPI.
        /// </summary>
        public static string UPI {
            get {
                return ResourceManager.GetString("UPI", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPI Card ID Transactions.
        /// </summary>
        public static string UPICardTransactions {
            get {
                return ResourceManager.GetString("UPICardTransactions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPI / Card ID.
        /// </summary>
        public static string UPIID {
            get {
                return ResourceManager.GetString("UPIID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPI Paid.
        /// </summary>
        public static string UPIPaid {
            get {
                return ResourceManager.GetString("UPIPaid", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UPI Sales.
        /// </summary>
        public static string UPISales {
            get {
                return ResourceManager.GetString("UPISales", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Upload.
        /// </summary>
        public static string Upload {
            get {
                return ResourceManager.GetString("Upload", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to UQC.
        /// </summary>
        public static string UQC {
            get {
                return ResourceManager.GetString("UQC", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Url.
        /// </summary>
        public static string Url {
            get {
                return ResourceManager.GetString("Url", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to URType.
        /// </summary>
        public static string URType {
            get {
                return ResourceManager.GetString("URType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Used Wallet.
        /// </summary>
        public static string UsedWallet {
            get {
                return ResourceManager.GetString("UsedWallet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User.
        /// </summary>
        public static string User {
            get {
                return ResourceManager.GetString("User", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User logs.
        /// </summary>
        public static string UserLogs {
            get {
                return ResourceManager.GetString("UserLogs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User Name.
        /// </summary>
        public static string UserName {
            get {
                return ResourceManager.GetString("UserName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to User privileges.
        /// </summary>
        public static string UserPrivileges {
            get {
                return ResourceManager.GetString("UserPrivileges", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Validity Period.
        /// </summary>
        public static string ValidityPeriod {
            get {
                return ResourceManager.GetString("ValidityPeriod", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valliduntil.
        /// </summary>
        public static string Valliduntil {
            get {
                return ResourceManager.GetString("Valliduntil", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valuable customer.
        /// </summary>
        public static string ValuableCustomer {
            get {
                return ResourceManager.GetString("ValuableCustomer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Values.
        /// </summary>
        public static string Values {
            get {
                return ResourceManager.GetString("Values", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variant code.
        /// </summary>
        public static string VariantCode {
            get {
                return ResourceManager.GetString("VariantCode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variant Items.
        /// </summary>
        public static string VariantItems {
            get {
                return ResourceManager.GetString("VariantItems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variant name.
        /// </summary>
        public static string VariantName {
            get {
                return ResourceManager.GetString("VariantName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variant price.
        /// </summary>
        public static string VariantPrice {
            get {
                return ResourceManager.GetString("VariantPrice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variants.
        /// </summary>
        public static string Variants {
            get {
                return ResourceManager.GetString("Variants", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variant stock.
        /// </summary>
        public static string VariantStock {
            get {
                return ResourceManager.GetString("VariantStock", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Variant type.
        /// </summary>
        public static string VariantType {
            get {
                return ResourceManager.GetString("VariantType", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vat.
        /// </summary>
        public static string Vat {
            get {
                return ResourceManager.GetString("Vat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to VAT report.
        /// </summary>
        public static string VATreport {
            get {
                return ResourceManager.GetString("VATreport", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicle.
        /// </summary>
        public static string Vehicle {
            get {
                return ResourceManager.GetString("Vehicle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicle name.
        /// </summary>
        public static string VehicleName {
            get {
                return ResourceManager.GetString("VehicleName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicle No.
        /// </summary>
        public static string VehicleNo {
            get {
                return ResourceManager.GetString("VehicleNo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicle Number.
        /// </summary>
        public static string VehicleNumber {
            get {
                return ResourceManager.GetString("VehicleNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicles.
        /// </summary>
        public static string Vehicles {
            get {
                return ResourceManager.GetString("Vehicles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vehicle type.
        /// </summary>
        public static string Vehicletype {
            get {
                return ResourceManager.GetString("Vehicletype", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vendor ID.
        /// </summary>
        public static string VendorId {
            get {
                return ResourceManager.GetString("VendorId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Vertical.
        /// </summary>
        public static string Vertical {
            get {
                return ResourceManager.GetString("Vertical", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View.
        /// </summary>
        public static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View all orders.
        /// </summary>
        public static string Viewallorders {
            get {
                return ResourceManager.GetString("Viewallorders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View Booking.
        /// </summary>
        public static string ViewBooking {
            get {
                return ResourceManager.GetString("ViewBooking", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to View Order.
        /// </summary>
        public static string ViewOrder {
            get {
                return ResourceManager.GetString("ViewOrder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Visit.
        /// </summary>
        public static string Visit {
            get {
                return ResourceManager.GetString("Visit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Volume.
        /// </summary>
        public static string Volume {
            get {
                return ResourceManager.GetString("Volume", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wage Type.
        /// </summary>
        public static string Wagetype {
            get {
                return ResourceManager.GetString("Wagetype", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waiter.
        /// </summary>
        public static string Waiter {
            get {
                return ResourceManager.GetString("Waiter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waiter Name.
        /// </summary>
        public static string WaiterName {
            get {
                return ResourceManager.GetString("WaiterName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Waiter name important in pos order.
        /// </summary>
        public static string WaiternameImportentinposorder {
            get {
                return ResourceManager.GetString("WaiternameImportentinposorder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wallet.
        /// </summary>
        public static string Wallet {
            get {
                return ResourceManager.GetString("Wallet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wallet Balance.
        /// </summary>
        public static string WalletBalance {
            get {
                return ResourceManager.GetString("WalletBalance", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wallet UPI.
        /// </summary>
        public static string WalletUPI {
            get {
                return ResourceManager.GetString("WalletUPI", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wallet Used.
        /// </summary>
        public static string WalletUsed {
            get {
                return ResourceManager.GetString("WalletUsed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wallet with OTP.
        /// </summary>
        public static string WalletwithOTP {
            get {
                return ResourceManager.GetString("WalletwithOTP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Warnings.
        /// </summary>
        public static string Warnings {
            get {
                return ResourceManager.GetString("Warnings", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Galnorio Agent Orders.
        /// </summary>
        public static string GalnorioAgentOrders {
            get {
                return ResourceManager.GetString("GalnorioAgentOrders", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Galnorio Items.
        /// </summary>
        public static string galnorioitems {
            get {
                return ResourceManager.GetString("galnorioitems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Galnorio orders.
        /// </summary>
        public static string Galnorioorder {
            get {
                return ResourceManager.GetString("Galnorioorder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to we couldnot find any item we can add it save..
        /// </summary>
        public static string WeCouldNot {
            get {
                return ResourceManager.GetString("WeCouldNot", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Wed.
        /// </summary>
        public static string Wednesday {
            get {
                return ResourceManager.GetString("Wednesday", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Weekly Sales Overview.
        /// </summary>
        public static string Weeklysalesoverview {
            get {
                return ResourceManager.GetString("Weeklysalesoverview", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Receipt printer.
        /// </summary>
        public static string WeighingMachine {
            get {
                return ResourceManager.GetString("WeighingMachine", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Receipt COM Port.
        /// </summary>
        public static string WeighingMachineCOMPort {
            get {
                return ResourceManager.GetString("WeighingMachineCOMPort", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Choose the scale used to weigh items (required for weighted transactions).
        /// </summary>
        public static string WeighingMachineDescription {
            get {
                return ResourceManager.GetString("WeighingMachineDescription", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welcome.
        /// </summary>
        public static string welcome {
            get {
                return ResourceManager.GetString("welcome", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welcome.to Daldetec A POS Software .
        /// </summary>
        public static string WelcomeHeading {
            get {
                return ResourceManager.GetString("WelcomeHeading", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You’re One Step Away from Accessing a Powerful Business Software..
        /// </summary>
        public static string WelcomeMessage {
            get {
                return ResourceManager.GetString("WelcomeMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welcome.
        /// </summary>
        public static string WelcomeTitle {
            get {
                return ResourceManager.GetString("WelcomeTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welfare.
        /// </summary>
        public static string Welfare {
            get {
                return ResourceManager.GetString("Welfare", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Welfare Fund Contribution.
        /// </summary>
        public static string WelfarefundContribution {
            get {
                return ResourceManager.GetString("WelfarefundContribution", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WhatsApp.
        /// </summary>
        public static string WhatsApp {
            get {
                return ResourceManager.GetString("WhatsApp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WhatsApp bulk message.
        /// </summary>
        public static string WhatsAppBulkMessage {
            get {
                return ResourceManager.GetString("WhatsAppBulkMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WhatsApp Connect.
        /// </summary>
        public static string WhatsAppConnect {
            get {
                return ResourceManager.GetString("WhatsAppConnect", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WhatsApp Number.
        /// </summary>
        public static string WhatsAppNumber {
            get {
                return ResourceManager.GetString("WhatsAppNumber", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Whatsapp.
        /// </summary>
        public static string WhatsAppSend {
            get {
                return ResourceManager.GetString("WhatsAppSend", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Whole counter closing.
        /// </summary>
        public static string Wholecounterclosing {
            get {
                return ResourceManager.GetString("Wholecounterclosing", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to wholesale price.
        /// </summary>
        public static string wholesalePrice {
            get {
                return ResourceManager.GetString("wholesalePrice", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Width.
        /// </summary>
        public static string Widthinch {
            get {
                return ResourceManager.GetString("Widthinch", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Without&apos;Tax.
        /// </summary>
        public static string WithoutTax {
            get {
                return ResourceManager.GetString("WithoutTax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Withprint.
        /// </summary>
        public static string Withprint {
            get {
                return ResourceManager.GetString("Withprint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to With Tax.
        /// </summary>
        public static string WithTax {
            get {
                return ResourceManager.GetString("WithTax", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Withtaxonly.
        /// </summary>
        public static string Withtaxonly {
            get {
                return ResourceManager.GetString("Withtaxonly", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to With Weight.
        /// </summary>
        public static string WithWeight {
            get {
                return ResourceManager.GetString("WithWeight", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WLFARE.
        /// </summary>
        public static string WLFARE {
            get {
                return ResourceManager.GetString("WLFARE", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo Api Keys.
        /// </summary>
        public static string Wooapikeys {
            get {
                return ResourceManager.GetString("Wooapikeys", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to WooCommerce.
        /// </summary>
        public static string WooCommerce {
            get {
                return ResourceManager.GetString("WooCommerce", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo id.
        /// </summary>
        public static string WooId {
            get {
                return ResourceManager.GetString("WooId", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo items.
        /// </summary>
        public static string Wooitems {
            get {
                return ResourceManager.GetString("Wooitems", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo ItemsParent.
        /// </summary>
        public static string WooItemsParent {
            get {
                return ResourceManager.GetString("WooItemsParent", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo Name.
        /// </summary>
        public static string WooName {
            get {
                return ResourceManager.GetString("WooName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woo orders.
        /// </summary>
        public static string Wooorder {
            get {
                return ResourceManager.GetString("Wooorder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Woosecret.
        /// </summary>
        public static string Woosecret {
            get {
                return ResourceManager.GetString("Woosecret", resourceCulture);
            }
        }
    }
}
