namespace ZendeRix.Properties.language;

public partial class lang
{
  /// <summary>
  /// Each property calls ResourceManager.GetString on every read and caches nothing here, so the
  /// text always follows resourceCulture at the moment of the read. When resourceCulture is null,
  /// ResourceManager uses the current thread's UI culture instead. The first read for a culture
  /// loads that culture's resource set, and later reads reuse it.
  /// </summary>
  public static string TX_Inside => ResourceManager.GetString("TX_Inside", resourceCulture);
  public static string TX_Instagram => ResourceManager.GetString("TX_Instagram", resourceCulture);
  public static string TX_Internal => ResourceManager.GetString("TX_Internal", resourceCulture);
  public static string TX_InternationalOrIndianNumberFormatting => ResourceManager.GetString("TX_InternationalOrIndianNumberFormatting", resourceCulture);
  public static string TX_Interstate => ResourceManager.GetString("TX_Interstate", resourceCulture);
  public static string TX_Inv => ResourceManager.GetString("TX_Inv", resourceCulture);
  public static string TX_Inventory => ResourceManager.GetString("TX_Inventory", resourceCulture);
  public static string TX_Invoice => ResourceManager.GetString("TX_Invoice", resourceCulture);
  /// <summary>
  /// TX_Invoice, TX_Invoice_2 and TX_Invoice_3 are separate keys with separate entries in each
  /// language file, so they may be translated differently. Pointing one property at another key
  /// changes the text on every screen that reads it, even where the neutral texts happen to match.
  /// </summary>
  public static string TX_Invoice_2 => ResourceManager.GetString("TX_Invoice_2", resourceCulture);
  public static string TX_Invoice_3 => ResourceManager.GetString("TX_Invoice_3", resourceCulture);
  public static string TX_InvoiceAsc => ResourceManager.GetString("TX_InvoiceAsc", resourceCulture);
  public static string TX_InvoiceDetails => ResourceManager.GetString("TX_InvoiceDetails", resourceCulture);
  public static string TX_InvoiceDetailsEditIfNeeded => ResourceManager.GetString("TX_InvoiceDetailsEditIfNeeded", resourceCulture);
  public static string TX_InvoiceItems => ResourceManager.GetString("TX_InvoiceItems", resourceCulture);
  public static string TX_InvoiceItemsSummary => ResourceManager.GetString("TX_InvoiceItemsSummary", resourceCulture);
  public static string TX_InvoiceNo => ResourceManager.GetString("TX_InvoiceNo", resourceCulture);
  public static string TX_InvoicePage => ResourceManager.GetString("TX_InvoicePage", resourceCulture);
  public static string TX_InvoiceReferences => ResourceManager.GetString("TX_InvoiceReferences", resourceCulture);
  public static string TX_InvoiceReport => ResourceManager.GetString("TX_InvoiceReport", resourceCulture);
  public static string TX_Invoices => ResourceManager.GetString("TX_Invoices", resourceCulture);
  public static string TX_InvoiceSaved => ResourceManager.GetString("TX_InvoiceSaved", resourceCulture);
  public static string TX_InvoiceStaffDescription => ResourceManager.GetString("TX_InvoiceStaffDescription", resourceCulture);
  public static string TX_InvoiceSummary => ResourceManager.GetString("TX_InvoiceSummary", resourceCulture);
  public static string TX_InvoiceTotal => ResourceManager.GetString("TX_InvoiceTotal", resourceCulture);
  public static string TX_Involet => ResourceManager.GetString("TX_Involet", resourceCulture);
  public static string TX_IPAddress => ResourceManager.GetString("TX_IPAddress", resourceCulture);
  public static string TX_Italic => ResourceManager.GetString("TX_Italic", resourceCulture);
  public static string TX_Item => ResourceManager.GetString("TX_Item", resourceCulture);
  public static string TX_ItemCode => ResourceManager.GetString("TX_ItemCode", resourceCulture);
  public static string TX_ItemDataMove => ResourceManager.GetString("TX_ItemDataMove", resourceCulture);
  public static string TX_ItemDescription => ResourceManager.GetString("TX_ItemDescription", resourceCulture);
  public static string TX_ItemDetails => ResourceManager.GetString("TX_ItemDetails", resourceCulture);
  public static string TX_ItemId => ResourceManager.GetString("TX_ItemId", resourceCulture);
  public static string TX_ItemId_2 => ResourceManager.GetString("TX_ItemId_2", resourceCulture);
  /// <summary>
  /// Lookup is case-sensitive unless IgnoreCase is set on the ResourceManager, so this key must
  /// keep the capital "ID" to match its entry. TX_ItemId_2 and TX_ItemID_3 differ in casing as well
  /// as in suffix, and "fixing" the case of the literal alone would make the lookup return null.
  /// </summary>
  public static string TX_ItemID_3 => ResourceManager.GetString("TX_ItemID_3", resourceCulture);
  public static string TX_ItemListBulkEdit => ResourceManager.GetString("TX_ItemListBulkEdit", resourceCulture);
  public static string TX_ItemListCardViewDescription => ResourceManager.GetString("TX_ItemListCardViewDescription", resourceCulture);
  public static string TX_ItemName => ResourceManager.GetString("TX_ItemName", resourceCulture);
  public static string TX_ItemName_2 => ResourceManager.GetString("TX_ItemName_2", resourceCulture);
  public static string TX_Items => ResourceManager.GetString("TX_Items", resourceCulture);
  public static string TX_Items_2 => ResourceManager.GetString("TX_Items_2", resourceCulture);
  public static string TX_ItemsAdded => ResourceManager.GetString("TX_ItemsAdded", resourceCulture);
  public static string TX_ItemsFromZomato => ResourceManager.GetString("TX_ItemsFromZomato", resourceCulture);
  public static string TX_ItemsFromSwiggy => ResourceManager.GetString("TX_ItemsFromSwiggy", resourceCulture);
  public static string TX_ItemsListAdvance => ResourceManager.GetString("TX_ItemsListAdvance", resourceCulture);
  public static string TX_ItemsQty => ResourceManager.GetString("TX_ItemsQty", resourceCulture);
  /// <summary>
  /// The string literal, not the property name, is what gets matched against every language file.
  /// Renaming this property leaves the lookup as it is. Changing the literal needs the same edit to
  /// the entry name in each resource file, or that language silently falls back to the neutral
  /// text.
  /// </summary>
  public static string TX_ItemsSittingInStockWithNoSalesInTheSelectedWind => ResourceManager.GetString("TX_ItemsSittingInStockWithNoSalesInTheSelectedWind", resourceCulture);
  public static string TX_ItemSummary => ResourceManager.GetString("TX_ItemSummary", resourceCulture);
  public static string TX_ItemType => ResourceManager.GetString("TX_ItemType", resourceCulture);
  public static string TX_ItemVariants => ResourceManager.GetString("TX_ItemVariants", resourceCulture);
  /// <summary>
  /// Month names come from the resource files, not from the culture's DateTimeFormat. A language
  /// file without these keys shows the neutral text, or null if that is missing too, rather than
  /// the culture's own month name.
  /// </summary>
  public static string TX_January => ResourceManager.GetString("TX_January", resourceCulture);
  public static string TX_Valtero => ResourceManager.GetString("TX_Valtero", resourceCulture);
  public static string TX_JobDetails => ResourceManager.GetString("TX_JobDetails", resourceCulture);
  public static string TX_JobInformation => ResourceManager.GetString("TX_JobInformation", resourceCulture);
  public static string TX_JobNoDate => ResourceManager.GetString("TX_JobNoDate", resourceCulture);
  public static string TX_JoinDate => ResourceManager.GetString("TX_JoinDate", resourceCulture);
  public static string TX_JournalReport => ResourceManager.GetString("TX_JournalReport", resourceCulture);
  public static string TX_July => ResourceManager.GetString("TX_July", resourceCulture);
  public static string TX_June => ResourceManager.GetString("TX_June", resourceCulture);
  public static string TX_Jv => ResourceManager.GetString("TX_Jv", resourceCulture);
  public static string TX_JvNo => ResourceManager.GetString("TX_JvNo", resourceCulture);
  public static string TX_Key => ResourceManager.GetString("TX_Key", resourceCulture);
  public static string TX_KeyboardShortcuts => ResourceManager.GetString("TX_KeyboardShortcuts", resourceCulture);
  public static string TX_Kgs => ResourceManager.GetString("TX_Kgs", resourceCulture);
  public static string TX_Label => ResourceManager.GetString("TX_Label", resourceCulture);
  public static string TX_LabelHeight => ResourceManager.GetString("TX_LabelHeight", resourceCulture);
  public static string TX_Labels => ResourceManager.GetString("TX_Labels", resourceCulture);
  public static string TX_LabelWidth => ResourceManager.GetString("TX_LabelWidth", resourceCulture);
  public static string TX_LanguageBidi => ResourceManager.GetString("TX_LanguageBidi", resourceCulture);
  public static string TX_LanguagePlaceholder => ResourceManager.GetString("TX_LanguagePlaceholder", resourceCulture);
  public static string TX_LastPage => ResourceManager.GetString("TX_LastPage", resourceCulture);
  public static string TX_LastPageOnly => ResourceManager.GetString("TX_LastPageOnly", resourceCulture);
  public static string TX_LastUpdated => ResourceManager.GetString("TX_LastUpdated", resourceCulture);
  public static string TX_LateAction => ResourceManager.GetString("TX_LateAction", resourceCulture);
  public static string TX_LateActionExtraWork => ResourceManager.GetString("TX_LateActionExtraWork", resourceCulture);
  public static string TX_LateActionHalfDay => ResourceManager.GetString("TX_LateActionHalfDay", resourceCulture);
  public static string TX_LateActionNone => ResourceManager.GetString("TX_LateActionNone", resourceCulture);
  public static string TX_LateExtraMultiplier => ResourceManager.GetString("TX_LateExtraMultiplier", resourceCulture);
  public static string TX_LateGraceMinutes => ResourceManager.GetString("TX_LateGraceMinutes", resourceCulture);
  public static string TX_LateHalfDayThreshold => ResourceManager.GetString("TX_LateHalfDayThreshold", resourceCulture);
  public static string TX_Latest5ClickToOpen => ResourceManager.GetString("TX_Latest5ClickToOpen", resourceCulture);
  public static string TX_Layers => ResourceManager.GetString("TX_Layers", resourceCulture);
  public static string TX_LayersDescription => ResourceManager.GetString("TX_LayersDescription", resourceCulture);
  public static string TX_LeadingAgent => ResourceManager.GetString("TX_LeadingAgent", resourceCulture);
  public static string TX_Leads => ResourceManager.GetString("TX_Leads", resourceCulture);
  public static string TX_LeadsAtAGlance => ResourceManager.GetString("TX_LeadsAtAGlance", resourceCulture);
  public static string TX_LeadSourceRoi => ResourceManager.GetString("TX_LeadSourceRoi", resourceCulture);
  public static string TX_LeadsPipeline => ResourceManager.GetString("TX_LeadsPipeline", resourceCulture);
  public static string TX_Leave => ResourceManager.GetString("TX_Leave", resourceCulture);
  public static string TX_Leave_2 => ResourceManager.GetString("TX_Leave_2", resourceCulture);
  public static string TX_LeaveAllUncheckedHint => ResourceManager.GetString("TX_LeaveAllUncheckedHint", resourceCulture);
  public static string TX_LeaveDays => ResourceManager.GetString("TX_LeaveDays", resourceCulture);
  public static string TX_LeaveType => ResourceManager.GetString("TX_LeaveType", resourceCulture);
  public static string TX_LedgersIncludedChartAccountsWhoseSubGroupNameCo => ResourceManager.GetString("TX_LedgersIncludedChartAccountsWhoseSubGroupNameCo", resourceCulture);
  public static string TX_Left => ResourceManager.GetString("TX_Left", resourceCulture);
  public static string TX_LeftTable => ResourceManager.GetString("TX_LeftTable", resourceCulture);
  public static string TX_Length => ResourceManager.GetString("TX_Length", resourceCulture);
  public static string TX_LimitAmount => ResourceManager.GetString("TX_LimitAmount", resourceCulture);
  /// <summary>
  /// These entries sit outside the alphabetical run around them. Position in this file has no
  /// effect on lookup, so they can be moved freely as long as each key literal stays unchanged.
  /// </summary>
  public static string TX_OfferAmount => ResourceManager.GetString("TX_OfferAmount", resourceCulture);
  public static string TX_OfferItemCount => ResourceManager.GetString("TX_OfferItemCount", resourceCulture);
  public static string TX_PayHighestCount => ResourceManager.GetString("TX_PayHighestCount", resourceCulture);
  public static string TX_BuyNPayHighestDescription => ResourceManager.GetString("TX_BuyNPayHighestDescription", resourceCulture);
  public static string TX_CouponDurationFromPurchase => ResourceManager.GetString("TX_CouponDurationFromPurchase", resourceCulture);
  public static string TX_Line => ResourceManager.GetString("TX_Line", resourceCulture);
  public static string TX_LineGap => ResourceManager.GetString("TX_LineGap", resourceCulture);
  public static string TX_LineGapY1 => ResourceManager.GetString("TX_LineGapY1", resourceCulture);
  public static string TX_LineItemsValidateAndEdit => ResourceManager.GetString("TX_LineItemsValidateAndEdit", resourceCulture);
  public static string TX_Lines => ResourceManager.GetString("TX_Lines", resourceCulture);
  public static string TX_LinkContact => ResourceManager.GetString("TX_LinkContact", resourceCulture);
  public static string TX_Linkedin => ResourceManager.GetString("TX_Linkedin", resourceCulture);
  public static string TX_LiveOverviewAcrossAllConfiguredBranches => ResourceManager.GetString("TX_LiveOverviewAcrossAllConfiguredBranches", resourceCulture);
  public static string TX_Load => ResourceManager.GetString("TX_Load", resourceCulture);
  public static string TX_LoadAttandance => ResourceManager.GetString("TX_LoadAttandance", resourceCulture);
  public static string TX_LoadData => ResourceManager.GetString("TX_LoadData", resourceCulture);
  /// <summary>
  /// TX_Loading, TX_Loading_2 and TX_LoadingDots are three independent keys. Each language file
  /// needs all three, because a missing one falls back on its own rather than borrowing from its
  /// neighbours.
  /// </summary>
  public static string TX_Loading => ResourceManager.GetString("TX_Loading", resourceCulture);
  public static string TX_Loading_2 => ResourceManager.GetString("TX_Loading_2", resourceCulture);
  public static string TX_LoadingDots => ResourceManager.GetString("TX_LoadingDots", resourceCulture);
  public static string TX_LoadingLeads => ResourceManager.GetString("TX_LoadingLeads", resourceCulture);
  public static string TX_LoadingPreview => ResourceManager.GetString("TX_LoadingPreview", resourceCulture);
  public static string TX_LoadingTutorialVideo => ResourceManager.GetString("TX_LoadingTutorialVideo", resourceCulture);
  public static string TX_LoadRequisition => ResourceManager.GetString("TX_LoadRequisition", resourceCulture);
  public static string TX_LoadTemplate => ResourceManager.GetString("TX_LoadTemplate", resourceCulture);
  public static string TX_Local => ResourceManager.GetString("TX_Local", resourceCulture);
  /// <summary>
  /// TX_Central is the counterpart of TX_Local and belongs with TX_LocationType and the two
  /// tooltips below. All five are looked up independently, so a language file that translates only
  /// some of them shows a mix of translated and neutral text on the same control.
  /// </summary>
  public static string TX_Central => ResourceManager.GetString("TX_Central", resourceCulture);
  public static string TX_LocationType => ResourceManager.GetString("TX_LocationType", resourceCulture);
  public static string TX_LocalLocationTooltip => ResourceManager.GetString("TX_LocalLocationTooltip", resourceCulture);
  public static string TX_CentralLocationTooltip => ResourceManager.GetString("TX_CentralLocationTooltip", resourceCulture);
  public static string TX_SyncCentralBranchesTooltip => ResourceManager.GetString("TX_SyncCentralBranchesTooltip", resourceCulture);
  public static string TX_LocalCacheFolderBlankLocalAppDataPelbeVanFileCache => ResourceManager.GetString("TX_LocalCacheFolderBlankLocalAppDataPelbeVanFileCache", resourceCulture);
  public static string TX_LocalDatabase => ResourceManager.GetString("TX_LocalDatabase", resourceCulture);
  public static string TX_LocalIPAddress => ResourceManager.GetString("TX_LocalIPAddress", resourceCulture);
  public static string TX_Location => ResourceManager.GetString("TX_Location", resourceCulture);
  public static string TX_LocationAddress => ResourceManager.GetString("TX_LocationAddress", resourceCulture);
  public static string TX_LocationIdStockUpdates => ResourceManager.GetString("TX_LocationIdStockUpdates", resourceCulture);
  public static string TX_LocationVisibilityOnProductionLine => ResourceManager.GetString("TX_LocationVisibilityOnProductionLine", resourceCulture);
  public static string TX_LocationVisibilityOnSalesLine => ResourceManager.GetString("TX_LocationVisibilityOnSalesLine", resourceCulture);
  public static string TX_Locref => ResourceManager.GetString("TX_Locref", resourceCulture);
  public static string TX_LoggingFeatures => ResourceManager.GetString("TX_LoggingFeatures", resourceCulture);
  public static string TX_Login => ResourceManager.GetString("TX_Login", resourceCulture);
  public static string TX_Logistics => ResourceManager.GetString("TX_Logistics", resourceCulture);
  public static string TX_Logo => ResourceManager.GetString("TX_Logo", resourceCulture);
  public static string TX_Logs => ResourceManager.GetString("TX_Logs", resourceCulture);
  public static string TX_Lop => ResourceManager.GetString("TX_Lop", resourceCulture);
  public static string TX_Loyalty => ResourceManager.GetString("TX_Loyalty", resourceCulture);
  public static string TX_LpoNo => ResourceManager.GetString("TX_LpoNo", resourceCulture);
  public static string TX_LwaClientId => ResourceManager.GetString("TX_LwaClientId", resourceCulture);
  public static string TX_LwaClientSecret => ResourceManager.GetString("TX_LwaClientSecret", resourceCulture);
  public static string TX_LwaRefreshToken => ResourceManager.GetString("TX_LwaRefreshToken", resourceCulture);
  public static string TX_MachineID => ResourceManager.GetString("TX_MachineID", resourceCulture);
  public static string TX_MainAccountGroups => ResourceManager.GetString("TX_MainAccountGroups", resourceCulture);
  public static string TX_MainCategory => ResourceManager.GetString("TX_MainCategory", resourceCulture);
  public static string TX_MallOfQatar => ResourceManager.GetString("TX_MallOfQatar", resourceCulture);
  public static string TX_ManagerDetails => ResourceManager.GetString("TX_ManagerDetails", resourceCulture);
  public static string TX_ManageShifts => ResourceManager.GetString("TX_ManageShifts", resourceCulture);
  public static string TX_ManageVariantTypes => ResourceManager.GetString("TX_ManageVariantTypes", resourceCulture);
  public static string TX_Manufacturing => ResourceManager.GetString("TX_Manufacturing", resourceCulture);
  public static string TX_March => ResourceManager.GetString("TX_March", resourceCulture);
  public static string TX_Margin => ResourceManager.GetString("TX_Margin", resourceCulture);
  public static string TX_MarketingLeadGeneration => ResourceManager.GetString("TX_MarketingLeadGeneration", resourceCulture);
  public static string TX_Marketplace => ResourceManager.GetString("TX_Marketplace", resourceCulture);
  public static string TX_MarketplaceId => ResourceManager.GetString("TX_MarketplaceId", resourceCulture);
  public static string TX_MaterialsIngredients => ResourceManager.GetString("TX_MaterialsIngredients", resourceCulture);
  public static string TX_Max0MeansUnboundedDefaultSlabIsTheFallbackWhenN => ResourceManager.GetString("TX_Max0MeansUnboundedDefaultSlabIsTheFallbackWhenN", resourceCulture);
  public static string TX_May => ResourceManager.GetString("TX_May", resourceCulture);
  public static string TX_MemberRfid => ResourceManager.GetString("TX_MemberRfid", resourceCulture);
  public static string TX_Memo => ResourceManager.GetString("TX_Memo", resourceCulture);
  public static string TX_Menu => ResourceManager.GetString("TX_Menu", resourceCulture);
  public static string TX_MerchantPublicKey => ResourceManager.GetString("TX_MerchantPublicKey", resourceCulture);
  public static string TX_Message => ResourceManager.GetString("TX_Message", resourceCulture);
  public static string TX_Messaging => ResourceManager.GetString("TX_Messaging", resourceCulture);
  public static string TX_MessagingCommunication => ResourceManager.GetString("TX_MessagingCommunication", resourceCulture);
  /// <summary>
  /// This key has no "TX_" prefix, so the resource entry itself is named "Notification". Adding the
  /// prefix to the property leaves the lookup unchanged. Adding it to the literal requires renaming
  /// the entry in every language file to match.
  /// </summary>
  public static string Notification => ResourceManager.GetString("Notification", resourceCulture);
  public static string TX_MessagingNotifications => ResourceManager.GetString("TX_MessagingNotifications", resourceCulture);
  public static string TX_MetaLeadAds => ResourceManager.GetString("TX_MetaLeadAds", resourceCulture);
  public static string TX_Method => ResourceManager.GetString("TX_Method", resourceCulture);
  public static string TX_MethodMode => ResourceManager.GetString("TX_MethodMode", resourceCulture);
  public static string TX_MfgDate => ResourceManager.GetString("TX_MfgDate", resourceCulture);
  public static string TX_MID => ResourceManager.GetString("TX_MID", resourceCulture);
  public static string TX_MinimumPurchaseValue => ResourceManager.GetString("TX_MinimumPurchaseValue", resourceCulture);
  public static string TX_MinimumRedeem => ResourceManager.GetString("TX_MinimumRedeem", resourceCulture);
  public static string TX_MinimumSales => ResourceManager.GetString("TX_MinimumSales", resourceCulture);
  public static string TX_Minute => ResourceManager.GetString("TX_Minute", resourceCulture);
  public static string TX_Misc => ResourceManager.GetString("TX_Misc", resourceCulture);
  public static string TX_Miscellaneous => ResourceManager.GetString("TX_Miscellaneous", resourceCulture);
  public static string TX_MisDashboard => ResourceManager.GetString("TX_MisDashboard", resourceCulture);
  public static string TX_Mm => ResourceManager.GetString("TX_Mm", resourceCulture);
  public static string TX_Mobile => ResourceManager.GetString("TX_Mobile", resourceCulture);
  public static string TX_MobileNo => ResourceManager.GetString("TX_MobileNo", resourceCulture);
  public static string TX_MobileNumberPrefix => ResourceManager.GetString("TX_MobileNumberPrefix", resourceCulture);
  public static string TX_Mode => ResourceManager.GetString("TX_Mode", resourceCulture);
  public static string TX_Mode_2 => ResourceManager.GetString("TX_Mode_2", resourceCulture);
  public static string TX_Mon => ResourceManager.GetString("TX_Mon", resourceCulture);
  public static string TX_MondayColon => ResourceManager.GetString("TX_MondayColon", resourceCulture);
  public static string TX_MoneyIn => ResourceManager.GetString("TX_MoneyIn", resourceCulture);
  public static string TX_MoneyOut => ResourceManager.GetString("TX_MoneyOut", resourceCulture);
  public static string TX_More => ResourceManager.GetString("TX_More", resourceCulture);
  public static string TX_MoveDown => ResourceManager.GetString("TX_MoveDown", resourceCulture);
  public static string TX_MoveLayerDown => ResourceManager.GetString("TX_MoveLayerDown", resourceCulture);
  public static string TX_MoveLayerDownTooltip => ResourceManager.GetString("TX_MoveLayerDownTooltip", resourceCulture);
  public static string TX_MoveLayerUp => ResourceManager.GetString("TX_MoveLayerUp", resourceCulture);
  public static string TX_MoveLayerUpTooltip => ResourceManager.GetString("TX_MoveLayerUpTooltip", resourceCulture);
  public static string TX_MoveLeft => ResourceManager.GetString("TX_MoveLeft", resourceCulture);
  public static string TX_MoveRight => ResourceManager.GetString("TX_MoveRight", resourceCulture);
  public static string TX_MoveSelectedLayerUp => ResourceManager.GetString("TX_MoveSelectedLayerUp", resourceCulture);
  public static string TX_MoveToGroup => ResourceManager.GetString("TX_MoveToGroup", resourceCulture);
  /// <summary>
  /// TX_Mrp and TX_Mrp_2 resolve to different entries, and TX_MrpTotal is a third. Merging any two
  /// would force every screen using them to show one shared translation.
  /// </summary>
  public static string TX_Mrp => ResourceManager.GetString("TX_Mrp", resourceCulture);
  public static string TX_Mrp_2 => ResourceManager.GetString("TX_Mrp_2", resourceCulture);
  public static string TX_MrpTotal => ResourceManager.GetString("TX_MrpTotal", resourceCulture);
  public static string TX_DradaZaPv => ResourceManager.GetString("TX_DradaZaPv", resourceCulture);
  public static string TX_MultipleTables => ResourceManager.GetString("TX_MultipleTables", resourceCulture);
  public static string TX_MultiQuote => ResourceManager.GetString("TX_MultiQuote", resourceCulture);
  public static string TX_MultiPelbeVanDescription => ResourceManager.GetString("TX_MultiPelbeVanDescription", resourceCulture);
  public static string TX_MyActivities => ResourceManager.GetString("TX_MyActivities", resourceCulture);
  public static string TX_Name => ResourceManager.GetString("TX_Name", resourceCulture);
  public static string TX_Name_2 => ResourceManager.GetString("TX_Name_2", resourceCulture);
  public static string TX_Narration => ResourceManager.GetString("TX_Narration", resourceCulture);
  public static string TX_Net => ResourceManager.GetString("TX_Net", resourceCulture);
  public static string TX_NetBalance => ResourceManager.GetString("TX_NetBalance", resourceCulture);
  public static string TX_NetPurchaseColon => ResourceManager.GetString("TX_NetPurchaseColon", resourceCulture);
  public static string TX_NetPurchaseReturnColon => ResourceManager.GetString("TX_NetPurchaseReturnColon", resourceCulture);
  public static string TX_NetSalary => ResourceManager.GetString("TX_NetSalary", resourceCulture);
  public static string TX_NetSalesColon => ResourceManager.GetString("TX_NetSalesColon", resourceCulture);
  public static string TX_NetSalesReturnColon => ResourceManager.GetString("TX_NetSalesReturnColon", resourceCulture);
  public static string TX_NetTotal => ResourceManager.GetString("TX_NetTotal", resourceCulture);
  public static string TX_New => ResourceManager.GetString("TX_New", resourceCulture);
  public static string TX_NewActivity => ResourceManager.GetString("TX_NewActivity", resourceCulture);
  public static string TX_NewDeal => ResourceManager.GetString("TX_NewDeal", resourceCulture);
  public static string TX_NewGrn => ResourceManager.GetString("TX_NewGrn", resourceCulture);
  public static string TX_NewGroup => ResourceManager.GetString("TX_NewGroup", resourceCulture);
  public static string TX_NewLine => ResourceManager.GetString("TX_NewLine", resourceCulture);
}
