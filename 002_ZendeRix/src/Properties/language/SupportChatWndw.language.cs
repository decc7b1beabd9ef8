using System.Resources;
using System.Runtime.CompilerServices;

namespace ZendeRix.Properties.language
{
    public partial class lang
    {
        /// <summary>
        /// This part of lang sits in a Helpers folder but declares ZendeRix.Properties.language, and
        /// it must keep that namespace and class name exactly. Partial parts merge only when both
        /// match. Otherwise these getters would compile as a separate class that has no
        /// ResourceManager or resourceCulture to call.
        /// </summary>
        public static string TX_SmtpHost
        {
            // If resourceCulture is null, ResourceManager uses the calling thread's
            // CurrentUICulture. A key missing from that culture falls back through its parent
            // cultures to the neutral resources. If no resource set holds the key, GetString
            // returns null, even though the property is declared as a plain string.
            get
            {
                // Every getter here follows this pattern. The string literal is the resource key,
                // and it is looked up again on each read with nothing cached. Text therefore
                // follows a culture change on the next read, but a value copied earlier keeps the
                // old language.
                return ResourceManager.GetString("TX_SmtpHost", resourceCulture);
            }
        }

        public static string TX_SmtpPassword
        {
            get
            {
                return ResourceManager.GetString("TX_SmtpPassword", resourceCulture);
            }
        }

        public static string TX_SmtpUsername
        {
            get
            {
                return ResourceManager.GetString("TX_SmtpUsername", resourceCulture);
            }
        }

        /// <summary>
        /// The key stops mid-word, and the literal must stay exactly as stored. Renaming the
        /// property does not rename the resource entry, and editing only the literal makes the
        /// lookup miss.
        /// </summary>
        public static string TX_SomeEmployeesHaveUnclassifiedAttendanceDaysPlea
        {
            get
            {
                return ResourceManager.GetString("TX_SomeEmployeesHaveUnclassifiedAttendanceDaysPlea", resourceCulture);
            }
        }

        public static string TX_SomeOfYourBillsAreStillUnpaid
        {
            get
            {
                return ResourceManager.GetString("TX_SomeOfYourBillsAreStillUnpaid", resourceCulture);
            }
        }

        public static string TX_SortByPorc
        {
            get
            {
                return ResourceManager.GetString("TX_SortByPorc", resourceCulture);
            }
        }

        public static string TX_SortSalesLinesByPorc
        {
            get
            {
                return ResourceManager.GetString("TX_SortSalesLinesByPorc", resourceCulture);
            }
        }

        public static string TX_Source
        {
            get
            {
                return ResourceManager.GetString("TX_Source", resourceCulture);
            }
        }

        public static string TX_SpecialAllowanceColon
        {
            get
            {
                return ResourceManager.GetString("TX_SpecialAllowanceColon", resourceCulture);
            }
        }

        public static string TX_Specifications
        {
            get
            {
                return ResourceManager.GetString("TX_Specifications", resourceCulture);
            }
        }

        public static string TX_SpeedBoostDescription
        {
            get
            {
                return ResourceManager.GetString("TX_SpeedBoostDescription", resourceCulture);
            }
        }

        public static string TX_SplitList
        {
            get
            {
                return ResourceManager.GetString("TX_SplitList", resourceCulture);
            }
        }

        public static string TX_SPriceWithtax
        {
            get
            {
                return ResourceManager.GetString("TX_SPriceWithtax", resourceCulture);
            }
        }

        public static string TX_Staff
        {
            get
            {
                return ResourceManager.GetString("TX_Staff", resourceCulture);
            }
        }

        /// <summary>
        /// A numbered suffix marks a separate resource entry, not an alias of TX_Staff. Each can
        /// carry its own wording, so pointing callers of one at the other can change what they
        /// display.
        /// </summary>
        public static string TX_Staff_2
        {
            get
            {
                return ResourceManager.GetString("TX_Staff_2", resourceCulture);
            }
        }

        public static string TX_StaffAndDailyTaskSummary
        {
            get
            {
                return ResourceManager.GetString("TX_StaffAndDailyTaskSummary", resourceCulture);
            }
        }

        public static string TX_StaffDetails
        {
            get
            {
                return ResourceManager.GetString("TX_StaffDetails", resourceCulture);
            }
        }

        /// <summary>
        /// The trailing colon belongs to the stored text. Callers show the value as it is rather
        /// than appending a colon themselves.
        /// </summary>
        public static string TX_StaffIDColon
        {
            get
            {
                return ResourceManager.GetString("TX_StaffIDColon", resourceCulture);
            }
        }

        public static string TX_StaffLogin
        {
            get
            {
                return ResourceManager.GetString("TX_StaffLogin", resourceCulture);
            }
        }

        public static string TX_StaffName
        {
            get
            {
                return ResourceManager.GetString("TX_StaffName", resourceCulture);
            }
        }

        /// <summary>
        /// TX_StaffName and TX_StaffnameText are distinct entries. The lowercase n in this key is
        /// part of the name the lookup has to match.
        /// </summary>
        public static string TX_StaffnameText
        {
            get
            {
                return ResourceManager.GetString("TX_StaffnameText", resourceCulture);
            }
        }

        public static string TX_StandardSelection
        {
            get
            {
                return ResourceManager.GetString("TX_StandardSelection", resourceCulture);
            }
        }

        public static string TX_Start
        {
            get
            {
                return ResourceManager.GetString("TX_Start", resourceCulture);
            }
        }

        /// <summary>
        /// TX_Start and TX_Started are fetched separately. Neither is built from the other, so each
        /// needs its own entry per language.
        /// </summary>
        public static string TX_Started
        {
            get
            {
                return ResourceManager.GetString("TX_Started", resourceCulture);
            }
        }

        public static string TX_StartingDate
        {
            get
            {
                return ResourceManager.GetString("TX_StartingDate", resourceCulture);
            }
        }

        public static string TX_StartingTime
        {
            get
            {
                return ResourceManager.GetString("TX_StartingTime", resourceCulture);
            }
        }

        public static string TX_State
        {
            get
            {
                return ResourceManager.GetString("TX_State", resourceCulture);
            }
        }

        public static string TX_Static
        {
            get
            {
                return ResourceManager.GetString("TX_Static", resourceCulture);
            }
        }

        public static string TX_StaticImage
        {
            get
            {
                return ResourceManager.GetString("TX_StaticImage", resourceCulture);
            }
        }

        public static string TX_StaticImageField
        {
            get
            {
                return ResourceManager.GetString("TX_StaticImageField", resourceCulture);
            }
        }

        public static string TX_StaticImageHint
        {
            get
            {
                return ResourceManager.GetString("TX_StaticImageHint", resourceCulture);
            }
        }

        public static string TX_StaticText
        {
            get
            {
                return ResourceManager.GetString("TX_StaticText", resourceCulture);
            }
        }

        public static string TX_StaticType
        {
            get
            {
                return ResourceManager.GetString("TX_StaticType", resourceCulture);
            }
        }

        public static string TX_Status
        {
            get
            {
                return ResourceManager.GetString("TX_Status", resourceCulture);
            }
        }

        public static string TX_StatusHistory
        {
            get
            {
                return ResourceManager.GetString("TX_StatusHistory", resourceCulture);
            }
        }

        /// <summary>
        /// Any upper casing comes from the stored translation. This getter applies no case
        /// conversion.
        /// </summary>
        public static string TX_StatusUpper
        {
            get
            {
                return ResourceManager.GetString("TX_StatusUpper", resourceCulture);
            }
        }

        /// <summary>
        /// Each step has its own key instead of one template with a number filled in. A further
        /// step therefore needs a new property here and a new entry in the neutral resources;
        /// without that entry its getter returns null.
        /// </summary>
        public static string TX_Step1
        {
            get
            {
                return ResourceManager.GetString("TX_Step1", resourceCulture);
            }
        }

        public static string TX_Step2
        {
            get
            {
                return ResourceManager.GetString("TX_Step2", resourceCulture);
            }
        }

        public static string TX_Step3
        {
            get
            {
                return ResourceManager.GetString("TX_Step3", resourceCulture);
            }
        }

        public static string TX_Step4
        {
            get
            {
                return ResourceManager.GetString("TX_Step4", resourceCulture);
            }
        }

        public static string TX_Stock
        {
            get
            {
                return ResourceManager.GetString("TX_Stock", resourceCulture);
            }
        }

        public static string TX_StockAdjustment
        {
            get
            {
                return ResourceManager.GetString("TX_StockAdjustment", resourceCulture);
            }
        }

        public static string TX_StockonbillingDescription
        {
            get
            {
                return ResourceManager.GetString("TX_StockonbillingDescription", resourceCulture);
            }
        }

        public static string TX_StockRackCode
        {
            get
            {
                return ResourceManager.GetString("TX_StockRackCode", resourceCulture);
            }
        }

        public static string TX_StockTransferHistory
        {
            get
            {
                return ResourceManager.GetString("TX_StockTransferHistory", resourceCulture);
            }
        }

        public static string TX_StockTransferRate
        {
            get
            {
                return ResourceManager.GetString("TX_StockTransferRate", resourceCulture);
            }
        }

        public static string TX_Street
        {
            get
            {
                return ResourceManager.GetString("TX_Street", resourceCulture);
            }
        }

        public static string TX_Strikeout
        {
            get
            {
                return ResourceManager.GetString("TX_Strikeout", resourceCulture);
            }
        }

        public static string TX_Sub
        {
            get
            {
                return ResourceManager.GetString("TX_Sub", resourceCulture);
            }
        }

        public static string TX_SubCategory
        {
            get
            {
                return ResourceManager.GetString("TX_SubCategory", resourceCulture);
            }
        }

        public static string TX_SubCategory_2
        {
            get
            {
                return ResourceManager.GetString("TX_SubCategory_2", resourceCulture);
            }
        }

        public static string TX_SubCategory_3
        {
            get
            {
                return ResourceManager.GetString("TX_SubCategory_3", resourceCulture);
            }
        }

        public static string TX_SubMenus
        {
            get
            {
                return ResourceManager.GetString("TX_SubMenus", resourceCulture);
            }
        }

        public static string TX_SubscriptionDate
        {
            get
            {
                return ResourceManager.GetString("TX_SubscriptionDate", resourceCulture);
            }
        }

        /// <summary>
        /// TX_SubTotal through TX_SubTotal_4 are four independent entries. Changing the wording of
        /// one leaves the other three untouched.
        /// </summary>
        public static string TX_SubTotal
        {
            get
            {
                return ResourceManager.GetString("TX_SubTotal", resourceCulture);
            }
        }

        public static string TX_SubTotal_2
        {
            get
            {
                return ResourceManager.GetString("TX_SubTotal_2", resourceCulture);
            }
        }

        public static string TX_SubTotal_3
        {
            get
            {
                return ResourceManager.GetString("TX_SubTotal_3", resourceCulture);
            }
        }

        public static string TX_SubTotal_4
        {
            get
            {
                return ResourceManager.GetString("TX_SubTotal_4", resourceCulture);
            }
        }

        public static string TX_SuitableFor
        {
            get
            {
                return ResourceManager.GetString("TX_SuitableFor", resourceCulture);
            }
        }

        public static string TX_Summary
        {
            get
            {
                return ResourceManager.GetString("TX_Summary", resourceCulture);
            }
        }

        public static string TX_SummaryTotal
        {
            get
            {
                return ResourceManager.GetString("TX_SummaryTotal", resourceCulture);
            }
        }

        /// <summary>
        /// The short day name here and TX_SundayColon are looked up separately. Neither is derived
        /// from the other, and neither comes from the culture's own day names.
        /// </summary>
        public static string TX_Sun
        {
            get
            {
                return ResourceManager.GetString("TX_Sun", resourceCulture);
            }
        }

        public static string TX_SundayColon
        {
            get
            {
                return ResourceManager.GetString("TX_SundayColon", resourceCulture);
            }
        }

        public static string TX_Supplier
        {
            get
            {
                return ResourceManager.GetString("TX_Supplier", resourceCulture);
            }
        }

        public static string TX_Supplier_2
        {
            get
            {
                return ResourceManager.GetString("TX_Supplier_2", resourceCulture);
            }
        }

        public static string TX_SupplierEntity
        {
            get
            {
                return ResourceManager.GetString("TX_SupplierEntity", resourceCulture);
            }
        }

        public static string TX_SupportChat
        {
            get
            {
                return ResourceManager.GetString("TX_SupportChat", resourceCulture);
            }
        }

        public static string TX_SupportDesk
        {
            get
            {
                return ResourceManager.GetString("TX_SupportDesk", resourceCulture);
            }
        }

        public static string TX_Swiggy
        {
            get
            {
                return ResourceManager.GetString("TX_Swiggy", resourceCulture);
            }
        }

        public static string TX_Syc
        {
            get
            {
                return ResourceManager.GetString("TX_Syc", resourceCulture);
            }
        }

        public static string TX_SycDownDescription
        {
            get
            {
                return ResourceManager.GetString("TX_SycDownDescription", resourceCulture);
            }
        }

        public static string TX_SyncBiometric
        {
            get
            {
                return ResourceManager.GetString("TX_SyncBiometric", resourceCulture);
            }
        }

        public static string TX_SyncDescription
        {
            get
            {
                return ResourceManager.GetString("TX_SyncDescription", resourceCulture);
            }
        }

        public static string TX_SyncMeta
        {
            get
            {
                return ResourceManager.GetString("TX_SyncMeta", resourceCulture);
            }
        }

        public static string TX_System
        {
            get
            {
                return ResourceManager.GetString("TX_System", resourceCulture);
            }
        }

        public static string TX_SystemId
        {
            get
            {
                return ResourceManager.GetString("TX_SystemId", resourceCulture);
            }
        }

        public static string TX_SystemSchemasAreHiddenAutomatically
        {
            get
            {
                return ResourceManager.GetString("TX_SystemSchemasAreHiddenAutomatically", resourceCulture);
            }
        }

        public static string TX_Table
        {
            get
            {
                return ResourceManager.GetString("TX_Table", resourceCulture);
            }
        }

        public static string TX_TableBorder
        {
            get
            {
                return ResourceManager.GetString("TX_TableBorder", resourceCulture);
            }
        }

        /// <summary>
        /// The Px ending exists only in the key. This returns text, not a number, so any pixel
        /// value shown beside it is formatted by the caller.
        /// </summary>
        public static string TX_TableBorderPx
        {
            get
            {
                return ResourceManager.GetString("TX_TableBorderPx", resourceCulture);
            }
        }

        public static string TX_TakeAway
        {
            get
            {
                return ResourceManager.GetString("TX_TakeAway", resourceCulture);
            }
        }

        public static string TX_Task
        {
            get
            {
                return ResourceManager.GetString("TX_Task", resourceCulture);
            }
        }

        public static string TX_TaskAdd
        {
            get
            {
                return ResourceManager.GetString("TX_TaskAdd", resourceCulture);
            }
        }

        public static string TX_TaskDescription
        {
            get
            {
                return ResourceManager.GetString("TX_TaskDescription", resourceCulture);
            }
        }

        public static string TX_Tax
        {
            get
            {
                return ResourceManager.GetString("TX_Tax", resourceCulture);
            }
        }

        public static string TX_Tax_2
        {
            get
            {
                return ResourceManager.GetString("TX_Tax_2", resourceCulture);
            }
        }

        public static string TX_Tax_3
        {
            get
            {
                return ResourceManager.GetString("TX_Tax_3", resourceCulture);
            }
        }

        public static string TX_Tax_4
        {
            get
            {
                return ResourceManager.GetString("TX_Tax_4", resourceCulture);
            }
        }

        public static string TX_Taxable
        {
            get
            {
                return ResourceManager.GetString("TX_Taxable", resourceCulture);
            }
        }

        public static string TX_Taxable_2
        {
            get
            {
                return ResourceManager.GetString("TX_Taxable_2", resourceCulture);
            }
        }

        public static string TX_TaxBreakdown
        {
            get
            {
                return ResourceManager.GetString("TX_TaxBreakdown", resourceCulture);
            }
        }

        public static string TX_TaxInclude
        {
            get
            {
                return ResourceManager.GetString("TX_TaxInclude", resourceCulture);
            }
        }

        public static string TX_TaxInfo
        {
            get
            {
                return ResourceManager.GetString("TX_TaxInfo", resourceCulture);
            }
        }

        public static string TX_TaxNo
        {
            get
            {
                return ResourceManager.GetString("TX_TaxNo", resourceCulture);
            }
        }

        /// <summary>
        /// TX_TaxNo and TX_Taxno_2 differ in letter case as well as suffix. The literal has to
        /// match the stored key's case unless the ResourceManager is set to ignore case.
        /// </summary>
        public static string TX_Taxno_2
        {
            get
            {
                return ResourceManager.GetString("TX_Taxno_2", resourceCulture);
            }
        }

        public static string TX_TaxNumber
        {
            get
            {
                return ResourceManager.GetString("TX_TaxNumber", resourceCulture);
            }
        }

        public static string TX_TaxPercent
        {
            get
            {
                return ResourceManager.GetString("TX_TaxPercent", resourceCulture);
            }
        }

        /// <summary>
        /// Like other long message keys here, this one is cut short. Only the literal decides which
        /// entry is read, not the full sentence it begins.
        /// </summary>
        public static string TX_TaxRegimeCurrencyAndTheFinancialYearStartDateTh
        {
            get
            {
                return ResourceManager.GetString("TX_TaxRegimeCurrencyAndTheFinancialYearStartDateTh", resourceCulture);
            }
        }

        public static string TX_TaxSlab
        {
            get
            {
                return ResourceManager.GetString("TX_TaxSlab", resourceCulture);
            }
        }

        public static string TX_TaxSum
        {
            get
            {
                return ResourceManager.GetString("TX_TaxSum", resourceCulture);
            }
        }

        public static string TX_TaxType
        {
            get
            {
                return ResourceManager.GetString("TX_TaxType", resourceCulture);
            }
        }

        public static string TX_TaxVatGstNumber
        {
            get
            {
                return ResourceManager.GetString("TX_TaxVatGstNumber", resourceCulture);
            }
        }

        public static string TX_TDSColon
        {
            get
            {
                return ResourceManager.GetString("TX_TDSColon", resourceCulture);
            }
        }

        public static string TX_Technician
        {
            get
            {
                return ResourceManager.GetString("TX_Technician", resourceCulture);
            }
        }

        public static string TX_TellUsAboutYourBusiness
        {
            get
            {
                return ResourceManager.GetString("TX_TellUsAboutYourBusiness", resourceCulture);
            }
        }

        public static string TX_Template
        {
            get
            {
                return ResourceManager.GetString("TX_Template", resourceCulture);
            }
        }

        public static string TX_Templates
        {
            get
            {
                return ResourceManager.GetString("TX_Templates", resourceCulture);
            }
        }

        public static string TX_TemporaryUid
        {
            get
            {
                return ResourceManager.GetString("TX_TemporaryUid", resourceCulture);
            }
        }

        public static string TX_Test
        {
            get
            {
                return ResourceManager.GetString("TX_Test", resourceCulture);
            }
        }

        public static string TX_TestTextToSpeech
        {
            get
            {
                return ResourceManager.GetString("TX_TestTextToSpeech", resourceCulture);
            }
        }

        public static string TX_Text
        {
            get
            {
                return ResourceManager.GetString("TX_Text", resourceCulture);
            }
        }

        public static string TX_TextAndLabels
        {
            get
            {
                return ResourceManager.GetString("TX_TextAndLabels", resourceCulture);
            }
        }

        public static string TX_TextBoxBorder
        {
            get
            {
                return ResourceManager.GetString("TX_TextBoxBorder", resourceCulture);
            }
        }

        public static string TX_TextBoxBorderPx
        {
            get
            {
                return ResourceManager.GetString("TX_TextBoxBorderPx", resourceCulture);
            }
        }

        public static string TX_TextValue
        {
            get
            {
                return ResourceManager.GetString("TX_TextValue", resourceCulture);
            }
        }

        public static string TX_TheseAreThePrintModulesPelbeVanUsesAGreenCheckMean
        {
            get
            {
                return ResourceManager.GetString("TX_TheseAreThePrintModulesPelbeVanUsesAGreenCheckMean", resourceCulture);
            }
        }

        public static string TX_TheseSettingsOnlyAffectPrintingNotPdfExport
        {
            get
            {
                return ResourceManager.GetString("TX_TheseSettingsOnlyAffectPrintingNotPdfExport", resourceCulture);
            }
        }

        public static string TX_Thickness
        {
            get
            {
                return ResourceManager.GetString("TX_Thickness", resourceCulture);
            }
        }

        public static string TX_ThirdPartyCommission
        {
            get
            {
                return ResourceManager.GetString("TX_ThirdPartyCommission", resourceCulture);
            }
        }

        public static string TX_ThisBuildIsNotCompatibleWithYourDatabase
        {
            get
            {
                return ResourceManager.GetString("TX_ThisBuildIsNotCompatibleWithYourDatabase", resourceCulture);
            }
        }

        public static string TX_ThisIsAWinUIPlaceholderPageUsedWhilePortingModu
        {
            get
            {
                return ResourceManager.GetString("TX_ThisIsAWinUIPlaceholderPageUsedWhilePortingModu", resourceCulture);
            }
        }

        public static string TX_ThisIsNotAGenuineActivePelbeVanContact918001070000
        {
            get
            {
                return ResourceManager.GetString("TX_ThisIsNotAGenuineActivePelbeVanContact918001070000", resourceCulture);
            }
        }

        public static string TX_ThisProcessIsIrreversibleAllTransactionsWillBeM
        {
            get
            {
                return ResourceManager.GetString("TX_ThisProcessIsIrreversibleAllTransactionsWillBeM", resourceCulture);
            }
        }

        public static string TX_Thu
        {
            get
            {
                return ResourceManager.GetString("TX_Thu", resourceCulture);
            }
        }

        public static string TX_ThursdayColon
        {
            get
            {
                return ResourceManager.GetString("TX_ThursdayColon", resourceCulture);
            }
        }

        public static string TX_TiedUpCapital
        {
            get
            {
                return ResourceManager.GetString("TX_TiedUpCapital", resourceCulture);
            }
        }

        public static string TX_Time
        {
            get
            {
                return ResourceManager.GetString("TX_Time", resourceCulture);
            }
        }

        public static string TX_TipRedCardsMeanEitherNoTemplateFileIsConfigured
        {
            get
            {
                return ResourceManager.GetString("TX_TipRedCardsMeanEitherNoTemplateFileIsConfigured", resourceCulture);
            }
        }

        public static string TX_TLS
        {
            get
            {
                return ResourceManager.GetString("TX_TLS", resourceCulture);
            }
        }

        public static string TX_To
        {
            get
            {
                return ResourceManager.GetString("TX_To", resourceCulture);
            }
        }

        public static string TX_To_2
        {
            get
            {
                return ResourceManager.GetString("TX_To_2", resourceCulture);
            }
        }

        /// <summary>
        /// Only the label is returned. No date is read or formatted here.
        /// </summary>
        public static string TX_Today
        {
            get
            {
                return ResourceManager.GetString("TX_Today", resourceCulture);
            }
        }

        public static string TX_Todo
        {
            get
            {
                return ResourceManager.GetString("TX_Todo", resourceCulture);
            }
        }

        public static string TX_Token
        {
            get
            {
                return ResourceManager.GetString("TX_Token", resourceCulture);
            }
        }

        public static string TX_Top
        {
            get
            {
                return ResourceManager.GetString("TX_Top", resourceCulture);
            }
        }

        public static string TX_TopLeft
        {
            get
            {
                return ResourceManager.GetString("TX_TopLeft", resourceCulture);
            }
        }

        public static string TX_TopRight
        {
            get
            {
                return ResourceManager.GetString("TX_TopRight", resourceCulture);
            }
        }

        public static string TX_ToRoundOfTotalBillingAmount
        {
            get
            {
                return ResourceManager.GetString("TX_ToRoundOfTotalBillingAmount", resourceCulture);
            }
        }

        /// <summary>
        /// TX_Total, TX_Total_2, TX_Total_3 and TX_TotalColon are four separate entries. Swapping
        /// one for another at a call site can change both the wording and the presence of a colon.
        /// </summary>
        public static string TX_Total
        {
            get
            {
                return ResourceManager.GetString("TX_Total", resourceCulture);
            }
        }

        public static string TX_Total_2
        {
            get
            {
                return ResourceManager.GetString("TX_Total_2", resourceCulture);
            }
        }

        public static string TX_Total_3
        {
            get
            {
                return ResourceManager.GetString("TX_Total_3", resourceCulture);
            }
        }

        public static string TX_TotalAccounts
        {
            get
            {
                return ResourceManager.GetString("TX_TotalAccounts", resourceCulture);
            }
        }

        public static string TX_TotalAmount
        {
            get
            {
                return ResourceManager.GetString("TX_TotalAmount", resourceCulture);
            }
        }

        public static string TX_TotalAvgCost
        {
            get
            {
                return ResourceManager.GetString("TX_TotalAvgCost", resourceCulture);
            }
        }

        public static string TX_TotalBalanceDue
        {
            get
            {
                return ResourceManager.GetString("TX_TotalBalanceDue", resourceCulture);
            }
        }

        public static string TX_TotalBillAmount
        {
            get
            {
                return ResourceManager.GetString("TX_TotalBillAmount", resourceCulture);
            }
        }

        public static string TX_TotalCess
        {
            get
            {
                return ResourceManager.GetString("TX_TotalCess", resourceCulture);
            }
        }

        public static string TX_TotalColon
        {
            get
            {
                return ResourceManager.GetString("TX_TotalColon", resourceCulture);
            }
        }

        public static string TX_TotalCostValue
        {
            get
            {
                return ResourceManager.GetString("TX_TotalCostValue", resourceCulture);
            }
        }

        public static string TX_TotalCredit
        {
            get
            {
                return ResourceManager.GetString("TX_TotalCredit", resourceCulture);
            }
        }

        public static string TX_TotalCustomers
        {
            get
            {
                return ResourceManager.GetString("TX_TotalCustomers", resourceCulture);
            }
        }

        public static string TX_TotalDebit
        {
            get
            {
                return ResourceManager.GetString("TX_TotalDebit", resourceCulture);
            }
        }

        public static string TX_TotalDiscount
        {
            get
            {
                return ResourceManager.GetString("TX_TotalDiscount", resourceCulture);
            }
        }

        public static string TX_TotalDiscount_2
        {
            get
            {
                return ResourceManager.GetString("TX_TotalDiscount_2", resourceCulture);
            }
        }

        public static string TX_TotalDiscountBeforeTax
        {
            get
            {
                return ResourceManager.GetString("TX_TotalDiscountBeforeTax", resourceCulture);
            }
        }

        public static string TX_TotalDue
        {
            get
            {
                return ResourceManager.GetString("TX_TotalDue", resourceCulture);
            }
        }

        public static string TX_TotalExpenseAmount
        {
            get
            {
                return ResourceManager.GetString("TX_TotalExpenseAmount", resourceCulture);
            }
        }

        /// <summary>
        /// The digits form part of the key name. The returned text is fixed per culture, and no
        /// amount or rate is computed here.
        /// </summary>
        public static string TX_TotalExpenseVAT15
        {
            get
            {
                return ResourceManager.GetString("TX_TotalExpenseVAT15", resourceCulture);
            }
        }

        public static string TX_TotalFinanceAmount
        {
            get
            {
                return ResourceManager.GetString("TX_TotalFinanceAmount", resourceCulture);
            }
        }

        public static string TX_TotalGst
        {
            get
            {
                return ResourceManager.GetString("TX_TotalGst", resourceCulture);
            }
        }

        public static string TX_TotalIdleStockQty
        {
            get
            {
                return ResourceManager.GetString("TX_TotalIdleStockQty", resourceCulture);
            }
        }

        public static string TX_TotalImportVAT15
        {
            get
            {
                return ResourceManager.GetString("TX_TotalImportVAT15", resourceCulture);
            }
        }

        public static string TX_TotalInvoiceValue
        {
            get
            {
                return ResourceManager.GetString("TX_TotalInvoiceValue", resourceCulture);
            }
        }

        public static string TX_TotalItems
        {
            get
            {
                return ResourceManager.GetString("TX_TotalItems", resourceCulture);
            }
        }

        public static string TX_TotalJournals
        {
            get
            {
                return ResourceManager.GetString("TX_TotalJournals", resourceCulture);
            }
        }

        public static string TX_TotalLoss
        {
            get
            {
                return ResourceManager.GetString("TX_TotalLoss", resourceCulture);
            }
        }

        public static string TX_TotalMrp
        {
            get
            {
                return ResourceManager.GetString("TX_TotalMrp", resourceCulture);
            }
        }

        public static string TX_TotalOpenWonAndConversionPerSource
        {
            get
            {
                return ResourceManager.GetString("TX_TotalOpenWonAndConversionPerSource", resourceCulture);
            }
        }

        public static string TX_TotalPaidSalary
        {
            get
            {
                return ResourceManager.GetString("TX_TotalPaidSalary", resourceCulture);
            }
        }

        public static string TX_TotalPayments
        {
            get
            {
                return ResourceManager.GetString("TX_TotalPayments", resourceCulture);
            }
        }

        public static string TX_TotalPrice
        {
            get
            {
                return ResourceManager.GetString("TX_TotalPrice", resourceCulture);
            }
        }

        public static string TX_TotalProductionCost
        {
            get
            {
                return ResourceManager.GetString("TX_TotalProductionCost", resourceCulture);
            }
        }

        public static string TX_TotalPurchaseAmountColon
        {
            get
            {
                return ResourceManager.GetString("TX_TotalPurchaseAmountColon", resourceCulture);
            }
        }

        public static string TX_TotalPurchaseReturnAmountColon
        {
            get
            {
                return ResourceManager.GetString("TX_TotalPurchaseReturnAmountColon", resourceCulture);
            }
        }

        public static string TX_TotalPurchaseVAT15
        {
            get
            {
                return ResourceManager.GetString("TX_TotalPurchaseVAT15", resourceCulture);
            }
        }

        /// <summary>
        /// This key and TX_TotalPurchaseVAT15 differ in case and in the colon suffix, and each
        /// reads its own entry.
        /// </summary>
        public static string TX_TotalPurchaseVat15Colon
        {
            get
            {
                return ResourceManager.GetString("TX_TotalPurchaseVat15Colon", resourceCulture);
            }
        }

        public static string TX_TotalQty
        {
            get
            {
                return ResourceManager.GetString("TX_TotalQty", resourceCulture);
            }
        }

        public static string TX_TotalQuantity
        {
            get
            {
                return ResourceManager.GetString("TX_TotalQuantity", resourceCulture);
            }
        }

        public static string TX_TotalReceipts
        {
            get
            {
                return ResourceManager.GetString("TX_TotalReceipts", resourceCulture);
            }
        }

        public static string TX_TotalRecords
        {
            get
            {
                return ResourceManager.GetString("TX_TotalRecords", resourceCulture);
            }
        }

        public static string TX_TotalResults
        {
            get
            {
                return ResourceManager.GetString("TX_TotalResults", resourceCulture);
            }
        }

        public static string TX_TotalSales
        {
            get
            {
                return ResourceManager.GetString("TX_TotalSales", resourceCulture);
            }
        }

        public static string TX_TotalSalesAmountColon
        {
            get
            {
                return ResourceManager.GetString("TX_TotalSalesAmountColon", resourceCulture);
            }
        }

        public static string TX_TotalSalesReturnAmountColon
        {
            get
            {
                return ResourceManager.GetString("TX_TotalSalesReturnAmountColon", resourceCulture);
            }
        }

        public static string TX_TotalSalesVAT15
        {
            get
            {
                return ResourceManager.GetString("TX_TotalSalesVAT15", resourceCulture);
            }
        }

        public static string TX_TotalSalesVat15Colon
        {
            get
            {
                return ResourceManager.GetString("TX_TotalSalesVat15Colon", resourceCulture);
            }
        }

        public static string TX_TotalsCashBankLedgers
        {
            get
            {
                return ResourceManager.GetString("TX_TotalsCashBankLedgers", resourceCulture);
            }
        }

        public static string TX_TotalSelectedCredit
        {
            get
            {
                return ResourceManager.GetString("TX_TotalSelectedCredit", resourceCulture);
            }
        }

        public static string TX_TotalSelectedDebit
        {
            get
            {
                return ResourceManager.GetString("TX_TotalSelectedDebit", resourceCulture);
            }
        }

        public static string TX_TotalStaff
        {
            get
            {
                return ResourceManager.GetString("TX_TotalStaff", resourceCulture);
            }
        }

        public static string TX_TotalStaffSalary
        {
            get
            {
                return ResourceManager.GetString("TX_TotalStaffSalary", resourceCulture);
            }
        }

        public static string TX_TotalStock
        {
            get
            {
                return ResourceManager.GetString("TX_TotalStock", resourceCulture);
            }
        }

        public static string TX_TotalStockValue
        {
            get
            {
                return ResourceManager.GetString("TX_TotalStockValue", resourceCulture);
            }
        }

        public static string TX_TotalTax
        {
            get
            {
                return ResourceManager.GetString("TX_TotalTax", resourceCulture);
            }
        }

        public static string TX_TotalTaxAmount
        {
            get
            {
                return ResourceManager.GetString("TX_TotalTaxAmount", resourceCulture);
            }
        }

        public static string TX_TotalVATPayable15
        {
            get
            {
                return ResourceManager.GetString("TX_TotalVATPayable15", resourceCulture);
            }
        }

        public static string TX_TrackAllUserActivity
        {
            get
            {
                return ResourceManager.GetString("TX_TrackAllUserActivity", resourceCulture);
            }
        }

        public static string TX_Tracking
        {
            get
            {
                return ResourceManager.GetString("TX_Tracking", resourceCulture);
            }
        }

        public static string TX_Trading
        {
            get
            {
                return ResourceManager.GetString("TX_Trading", resourceCulture);
            }
        }

        public static string TX_TransactionDetails
        {
            get
            {
                return ResourceManager.GetString("TX_TransactionDetails", resourceCulture);
            }
        }

        public static string TX_Transactions
        {
            get
            {
                return ResourceManager.GetString("TX_Transactions", resourceCulture);
            }
        }

        public static string TX_TransferId
        {
            get
            {
                return ResourceManager.GetString("TX_TransferId", resourceCulture);
            }
        }

        public static string TX_Translator
        {
            get
            {
                return ResourceManager.GetString("TX_Translator", resourceCulture);
            }
        }

        public static string TX_Transp
        {
            get
            {
                return ResourceManager.GetString("TX_Transp", resourceCulture);
            }
        }

        public static string TX_Transporter
        {
            get
            {
                return ResourceManager.GetString("TX_Transporter", resourceCulture);
            }
        }

        public static string TX_TravelAllowanceColon
        {
            get
            {
                return ResourceManager.GetString("TX_TravelAllowanceColon", resourceCulture);
            }
        }

        public static string TX_Trending
        {
            get
            {
                return ResourceManager.GetString("TX_Trending", resourceCulture);
            }
        }

        public static string TX_Tsp
        {
            get
            {
                return ResourceManager.GetString("TX_Tsp", resourceCulture);
            }
        }

        public static string TX_Tue
        {
            get
            {
                return ResourceManager.GetString("TX_Tue", resourceCulture);
            }
        }

        public static string TX_TuesdayColon
        {
            get
            {
                return ResourceManager.GetString("TX_TuesdayColon", resourceCulture);
            }
        }

        public static string TX_TuneHowTheTradingWindowBehavesFocusFlowBarcodeR
        {
            get
            {
                return ResourceManager.GetString("TX_TuneHowTheTradingWindowBehavesFocusFlowBarcodeR", resourceCulture);
            }
        }

        public static string TX_Tutorial
        {
            get
            {
                return ResourceManager.GetString("TX_Tutorial", resourceCulture);
            }
        }

        public static string TX_TutorialIsNotAvailableNowWillBeUpdatedLater
        {
            get
            {
                return ResourceManager.GetString("TX_TutorialIsNotAvailableNowWillBeUpdatedLater", resourceCulture);
            }
        }

        public static string TX_Twitter
        {
            get
            {
                return ResourceManager.GetString("TX_Twitter", resourceCulture);
            }
        }

        public static string TX_Type
        {
            get
            {
                return ResourceManager.GetString("TX_Type", resourceCulture);
            }
        }

        /// <summary>
        /// This getter only returns the message. It checks no input length, and the count the key
        /// names is fixed text, not a parameter.
        /// </summary>
        public static string TX_TypeAtLeast2CharactersToSearch
        {
            get
            {
                return ResourceManager.GetString("TX_TypeAtLeast2CharactersToSearch", resourceCulture);
            }
        }

        public static string TX_Ui
        {
            get
            {
                return ResourceManager.GetString("TX_Ui", resourceCulture);
            }
        }

        public static string TX_Uid
        {
            get
            {
                return ResourceManager.GetString("TX_Uid", resourceCulture);
            }
        }

        public static string TX_Uid_2
        {
            get
            {
                return ResourceManager.GetString("TX_Uid_2", resourceCulture);
            }
        }

        public static string TX_Uid_3
        {
            get
            {
                return ResourceManager.GetString("TX_Uid_3", resourceCulture);
            }
        }

        public static string TX_UiType
        {
            get
            {
                return ResourceManager.GetString("TX_UiType", resourceCulture);
            }
        }

        public static string TX_Unassigned
        {
            get
            {
                return ResourceManager.GetString("TX_Unassigned", resourceCulture);
            }
        }

        public static string TX_Unclassified
        {
            get
            {
                return ResourceManager.GetString("TX_Unclassified", resourceCulture);
            }
        }

        public static string TX_UnclearedChequesUpcomingVouchers
        {
            get
            {
                return ResourceManager.GetString("TX_UnclearedChequesUpcomingVouchers", resourceCulture);
            }
        }
    }
}
