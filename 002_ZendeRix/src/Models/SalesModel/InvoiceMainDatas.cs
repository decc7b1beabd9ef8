/*
 * Holds the state and click handlers of the sales invoice screen. Each ICommand property builds a
 * new RelayCommand on every read and wraps a handler for restaurant menus, tables, customers,
 * bookings, supply type, card terminals or bill printing. Saved bills are loaded through
 * LoadInvoiceData or openInvoice. Each one reads the header JSON from the moredetails table,
 * streams the line rows into InvoiceData lines, records their previous stock effect and then
 * restores the payment state. Both loaders share _loadGeneration and InvoiceLoading: a newer load
 * makes an older one stop after any await, and only the newest load clears the flag. BillMode
 * decides the table, the print template lists and the trading-stream chips.
 */
using ZendeRix.Constants;
using ZendeRix.Helper;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using EinvoiceAuth;
using ZendeRix.Helper.Geidea;
using ZendeRix.Helper.PineLabs;
using ZendeRix.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.Models.SettingsModel.MSet;
using ZendeRix.Helper.Paytm;
using System.Data;
using System.Data.Common;
using ClosedXML.Excel;
using MySqlConnector;
using static ZendeRix.Models.OffersModel;
using ZendeRix.Models.Sealed;
using System.Security.Cryptography;
using System.Text;
using static ZendeRix.Models.SalesModel.InvoiceMainDatas;
using DeviceId;
using DeviceId.Encoders;
using System.Runtime.ExceptionServices;
using CommunityToolkit.Mvvm.Messaging;
using Mysqlx.Notice;
using Org.BouncyCastle.Utilities;
using static ZendeRix.Models.SettingsModel;
using System.Data.SqlTypes;
using System.Drawing.Printing;
using System.Net.Http;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.Input;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using ZendeRix;
using ZendeRix.cs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Models.SalesModel;

public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// Bill mode under which the loaded bill was posted. Both loaders set it, first from the
    /// snapshot taken before loading and then from the first row's invoicetype.
    /// ApplyPayLaterChipSelection and the chkBill4 setter read it, so an edited bill keeps acting
    /// as its posted kind even after BillMode is switched for display. It stays null until a loader
    /// runs.
    /// </summary>
    private BillMode? _editingPostedBillMode;
    /// <summary>
    /// Backing value of PrevReturnAmount. It starts as an empty string, so bindings see "" rather
    /// than null until a caller assigns a value.
    /// </summary>
    private string _PrevReturnAmount = "";
    /// <summary>
    /// Backing value of ReturnExchangeCredit. It is kept apart from the txt* amounts, so a change
    /// to it does not raise txtReturnBalance.
    /// </summary>
    private double _returnExchangeCredit;
    /// <summary>
    /// Backing value of ReturnPrevPaidResolved. It is false until the prior-bill figures of a
    /// return have been loaded.
    /// </summary>
    private bool _returnPrevPaidResolved;
    /// <summary>
    /// This field and the three after it, together with _txtTotalPaid, back the return-screen
    /// amounts. The txtReturnBalance getter reads these fields directly instead of their
    /// properties, so every one of their setters also raises txtReturnBalance.
    /// </summary>
    private double _txtAlreadyRefundedAmt;
    private double _txtAlreadyReturnAmt;
    private double _txtPrevInvValue;
    /// <summary>
    /// Balance of the return itself, before txtReturnBalance subtracts the part of the previous
    /// bill that is still uncovered.
    /// </summary>
    private double _txtReturnBal;
    private double _txtTotalPaid;
    /// <summary>
    /// Opens a restaurant sub-category. The parent and the chosen sub-category become the only
    /// selected entries, the item collections of the others are emptied, and the first page of
    /// items is loaded in batches. Each click replaces _restCategoryLoadCts, so a page load still
    /// running for an earlier click is cancelled at its next token check and leaves through the
    /// OperationCanceledException branch. The fields set in the try block tell
    /// OnSubCategoryLoadMoreAsync which category to page through.
    /// </summary>
    private async void OnRestaurantSubCategoryClickAsync(ItemsModel.catDetails _selectedSub)
    {
        // A null sub-category is ignored before the previous load is cancelled, so an empty click
        // does not stop a load that is still running.
        if (_selectedSub == null)
            return;

        // The earlier source is cancelled and then disposed. The earlier load already holds its
        // token, so cancelling first makes it throw at its next ThrowIfCancellationRequested
        // instead of filling a collection this click is about to clear.
        _restCategoryLoadCts?.Cancel();
        _restCategoryLoadCts?.Dispose();
        _restCategoryLoadCts = new CancellationTokenSource();
        var token = _restCategoryLoadCts.Token;

        // Find selected parent category
        var parentCat = ItemsModel._itemCategory.Data.FirstOrDefault(x => x.details.isSelected);

        // The parent is the category currently flagged as selected. When there is none, the method
        // stops here, but the token source has already been replaced, so any earlier load is still
        // cancelled.
        if (parentCat == null)
            return;

        // ShowMenu is set both before and after the load. The second assignment is skipped when
        // the load is cancelled.
        UI.ShowMenu = true;

        // Search is hidden and the category items are shown before the selection flags are
        // rewritten below.
        ItemsModel._itemCategory.ShowSearch = false;
        ItemsModel._itemCategory.ShowCatItems();

        // All with a lambda that always returns true works here as a foreach: it visits every
        // category and clears its isSelected flag.
        ItemsModel._itemCategory.Data.All(x =>
        {
            x.details.isSelected = false;
            return true;
        });
        // The parent was found because its flag was true. The loop above set it to false, and this
        // toggle sets it back to true, so it is the only selected category.
        parentCat.details.isSelected = !parentCat.details.isSelected;
        // Deselect all subcategories
        parentCat.SubCat.All(x =>
        {
            x.isSelected = false;
            return true;
        });

        // The parent's own item list is emptied because the items now on screen belong to the
        // sub-category.
        if (parentCat.RestItemCollection.Count > 0)
            parentCat.RestItemCollection.Clear();

        // Every other sub-category loses its loaded items. The chosen one is skipped because its
        // collection is replaced later with replaceExisting set.
        parentCat.SubCat.All(x =>
        {
            if (!ReferenceEquals(x, _selectedSub) && x.RestItemCollection.Count > 0)
                x.RestItemCollection.Clear();
            return true;
        });

        // The flag is set after the loop above cleared every sub-category, so exactly this one
        // ends up selected.
        _selectedSub.isSelected = true;

        // EnterRestCategory receives the parent and the sub-category name. The batch-loading flag
        // switched on next is switched off again in the finally block, whether the load succeeds,
        // is cancelled or throws.
        ItemsModel._itemCategory.EnterRestCategory(parentCat, _selectedSub.catName);
        ItemsModel._itemCategory.SetRestCategoryBrowseBatchLoading(true);
        try
        {
            // These four fields record which category and sub-category are being browsed; the
            // load-more handler reads them to request the next page. _restMoreItemCategory is
            // cleared because this browse starts from a sub-category.
            _restMoreItemCategory = null;
            _restMoreCatDetails = _selectedSub;
            _restMoreCategory = parentCat.details.catName;
            _restMoreMain = _selectedSub.catName;

            // Skip 0 asks for the first page. The total count comes back from the same call; it is
            // stored on the sub-category and used for the progress figures.
            var (firstPage, totalCount) = await GetRestCategoryBrowsePageAsync(
                _restMoreCategory, _restMoreMain, 0, token);

            _selectedSub.RestItemTotalCount = totalCount;
            // A new load-more command is created on each click. It receives the sub-category as
            // its parameter when pressed.
            _selectedSub.LoadMoreCommand = new RelayCommand<ItemsModel.catDetails>(OnSubCategoryLoadMoreAsync);

            // Progress is reset to 0 of the total before any item is added, so the indicator
            // resets even when the page turns out empty.
            ItemsModel._itemCategory.UpdateRestCategoryBrowseProgress(0, totalCount);

            // The first page replaces whatever the chosen sub-category held. Its ItemList is set
            // to null through the callback first, then the collection is cleared and refilled in
            // batches.
            await AddRestCategoryBrowseItemsProgressiveAsync(
                _selectedSub.RestItemCollection,
                firstPage,
                totalCount,
                token,
                replaceExisting: true,
                clearItemListBeforeReplace: () => _selectedSub.ItemList = null);
        }
        catch (OperationCanceledException)
        {
            // A cancellation means a newer click has taken over. Returning here skips the final
            // ShowMenu assignment, while the finally block still switches the batch-loading flag
            // off.
            return;
        }
        finally
        {
            ItemsModel._itemCategory.SetRestCategoryBrowseBatchLoading(false);
        }

        // Reached only after the whole first page has been added.
        UI.ShowMenu = true;
    }

    /// <summary>
    /// Returns one page of restaurant items for a category and main category, together with their
    /// total count. Both reads run on the thread pool through Task.Run, the count first and then
    /// the page. The page holds at most RestCategoryItemLimit items starting at skip. The token is
    /// checked before each read and passed into both, so a cancelled browse throws
    /// OperationCanceledException instead of returning a stale page.
    /// </summary>
    private async Task<(List<ItemsMain> page, int totalCount)> GetRestCategoryBrowsePageAsync(
        string category,
        string mainCategory,
        int skip,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var total = await Task.Run(
            () => ItemsModel._itemList.GetRestaurantPosCategoryTotalCount(category, mainCategory, token),
            token);
        // The token is checked again between the two reads, so a click that arrives while the
        // count is running stops the page read from starting.
        token.ThrowIfCancellationRequested();

        var page = await Task.Run(
            () => ItemsModel._itemList.GetRestaurantPosCategoryItemsPage(
                category, mainCategory, skip, RestCategoryItemLimit, token),
            token);

        return (page, total);
    }

    /// <summary>
    /// Adds a page of items to a bound collection one at a time. Progress is reported after every
    /// RestCategoryItemBatchSize items and after the last item, with a 1 ms delay between batches
    /// so the UI thread can render. Example: with a batch size of 10 and 25 items, progress is
    /// reported at 10, 20 and 25 of totalCount, and the delay runs twice. An empty page adds
    /// nothing and reports nothing, although with replaceExisting the collection is still cleared.
    /// </summary>
    private async Task AddRestCategoryBrowseItemsProgressiveAsync(
        ObservableCollection<ItemsMain> restCollection,
        List<ItemsMain> page,
        int totalCount,
        CancellationToken token,
        bool replaceExisting,
        Action clearItemListBeforeReplace = null)
    {
        token.ThrowIfCancellationRequested();

        if (replaceExisting)
        {
            // The callback runs before the collection is cleared. The restaurant click uses it to
            // drop the sub-category's ItemList.
            clearItemListBeforeReplace?.Invoke();
            if (restCollection.Count > 0)
                restCollection.Clear();
        }

        for (var i = 0; i < page.Count; i++)
        {
            // The token is checked for every item, so a newer click stops the fill within one item
            // rather than one page.
            token.ThrowIfCancellationRequested();
            restCollection.Add(page[i]);

            // (i + 1) is the number of items added so far; the modulo is zero at the end of each
            // full batch.
            var hitBatch = (i + 1) % RestCategoryItemBatchSize == 0;
            var isLast = i == page.Count - 1;
            if (hitBatch || isLast)
            {
                ItemsModel._itemCategory.UpdateRestCategoryBrowseProgress(restCollection.Count, totalCount);
                // No delay follows the last item, so the method returns right after the final
                // progress report.
                if (!isLast)
                    await Task.Delay(1, token);
            }
        }
    }
    /// <summary>
    /// Focus callbacks assigned from outside this class. OnSelectCust calls SearchItemFocus through
    /// ?.Invoke, so leaving it null is allowed. JsonIgnore keeps the delegates out of the
    /// serialized bill.
    /// </summary>
    [JsonIgnore]
    public Action SearchItemFocus { get; set; }
    [JsonIgnore]
    public Action CustomerSearchFocus { get; set; }
    /// <summary>
    /// Every command property here builds a new RelayCommand on each read, so a binding keeps
    /// whichever instance it read first. The commands hold no state of their own beyond the handler
    /// they point to.
    /// </summary>
    public ICommand ShowHoldInvoices => new RelayCommand(OnShowHoldInvoicesClick);

    private void OnShowHoldInvoicesClick(object obj)
    {
        // The hold-invoice list receives this bill, so a held bill chosen there can be loaded into
        // it.
        PelbeVanInvoiceHelper2.GetService().ShowHoldInvoices(this);

    }

    public ICommand ShowInvoiceMoreOptions => new RelayCommand(OnShowInvoiceMoreOptionsClick);
    private void OnShowInvoiceMoreOptionsClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowInvoiceMoreOptions(this);

    }
    public ICommand SaveSalesSettings => new RelayCommand(OnSaveSalesSettingsClick);

    private void OnSaveSalesSettingsClick(object obj)
    {
        // The settings are saved without await, so the handler returns before the save completes.
        UI.salesSettings.SaveSalesSettings();
    }
    /// <summary>
    /// The generic commands cast the bound CommandParameter to the given type and pass it straight
    /// to their handler. QtyMinus and QtyAdd receive the grid line they were pressed on.
    /// </summary>
    public ICommand QtyMinus => new RelayCommand<InvoiceData>(OnQtyMinusClick);
    public ICommand QtyAdd => new RelayCommand<InvoiceData>(OnQtyAddClick);
    public ICommand OrderDetailsDonBtn => new RelayCommand<InvoiceMainDatas>(OrderDetailsDonClick);
    /// <summary>
    /// IAsyncCommand entries wrap handlers that return a Task rather than async void methods.
    /// </summary>
    public IAsyncCommand CustomerAddBtn => new RelayCommandAsync(CustomerAddClick);
    public ICommand RestSeatSelected => new RelayCommand<SingleTable>(OnRestSeatSelected);
    /// <summary>
    /// Two-parameter commands pass a table and a string. For RestActiveSeatSelected the string is
    /// the running order number that OnRestActiveSeatSelected loads.
    /// </summary>
    public ICommand RestActiveSeatSelected => new RelayCommand<SingleTable, string>((t, s) => OnRestActiveSeatSelected(t, s));
    public ICommand RestActiveSeatFlyout => new RelayCommand<SingleTable>(OnRestActiveSeatFlyout);
    public ICommand RestAddTableToOrder => new RelayCommand<SingleTable>(OnRestAddTableToOrder);
    public ICommand TableServiceAction => new RelayCommand<SingleTable, string>((t, a) => OnTableServiceAction(t, a));
    public ICommand RestFloorSelected => new RelayCommand<SingleFloor>(OnRestFloorSelected);

    public ICommand ChangeOrderStatus => new RelayCommand<string>(OnOrderStatusChange);

    /// <summary>
    /// The cost popup flag is flipped inline; no handler method exists for it.
    /// </summary>
    public ICommand btnInvoiceCostPopup => new RelayCommand((x) => { ShowInvoiceCostPopup = !ShowInvoiceCostPopup; });

    public ICommand ShowItemMoreDetails => new RelayCommand<InvoiceData>(OnShowItemMoreDetailsClick);
    public ICommand EditRentalCommand => new RelayCommand<InvoiceData>(OnEditRentalClick);

    /// <summary>
    /// Both job card commands save through PelbeVanInvoiceHelper.SaveJobCard with this bill; the
    /// print variant passes true as the second argument.
    /// </summary>
    public IAsyncCommand JCPaySaveBtn => new RelayCommandAsync(async u => await PelbeVanInvoiceHelper.SaveJobCard(this));
    public IAsyncCommand JCPaySavePrintBtn => new RelayCommandAsync(async u => await PelbeVanInvoiceHelper.SaveJobCard(this, true));
    public ICommand SingleItemDelete => new RelayCommand<InvoiceData>(UISingleItemDelete);
    public ICommand MainBtn => new RelayCommand<ShipingDetails>(MainClick);
    public ICommand BookingBtn => new RelayCommand<InvoiceMainDatas>(BookingClick);
    public ICommand ChkfamBtn => new RelayCommand<MembersCustomer>(Chkfamclick);
    public ICommand BookPakageCheckBtn => new RelayCommand<InvoiceData>(BookPakageCheckClick);
    public IAsyncCommand BookDiscBtn => new RelayCommandAsync(BookDiscountClick);
    public ICommand BookPriceChangeBtn => new RelayCommand<InvoiceData>(OnPriceChangeClick);
    public ICommand BookDelt_itemBtn => new RelayCommand<InvoiceData>(BookDeleteBtnClick);
    public ICommand PackGridBtn => new RelayCommand<InvoiceData>(PackGridClick);
    public ICommand BookCheckBoxBtn => new RelayCommand<BookingSlotSingle>(BookCheckBoxClick);
    public ICommand BookToggleBtn => new RelayCommand<BookingSlotSingle>(BookToggleClick);
    public ICommand CustomerClearBtn => new RelayCommand(CustomerClearClick);
    public ICommand CusLoyltyBtn => new RelayCommand(CusLoyltyClick);
    public ICommand CusEditBtn => new RelayCommand(CusEditClick);
    public ICommand CusAddNewBtn => new RelayCommand(CusAddNewClick);
    /// <summary>
    /// The customer history command passes this bill to SaleHistory inline.
    /// </summary>
    public ICommand CusHistoryBtn => new RelayCommand(_ => PelbeVanMainHelper2.GetService().SaleHistory(this));
    public ICommand CuslistleftBtn => new RelayCommand(CuslistleftClick);
    public ICommand DescriptionBtn => new RelayCommand<InvoiceData>(DescriptionClick);
    public ICommand BookOrderBtn => new RelayCommand<BookOrders>(BookOrderClick);
    public ICommand QtyLostFocusBtn => new RelayCommand<InvoiceData>(QtyLostFocusClick);
    public ICommand ToggleBtn => new RelayCommand<string>(ToggleClick);

    public ICommand SingleOrderBtn => new RelayCommand<CurOrders>(SingleOrderClick);
    //Restaurant UI Methods
    public ICommand RestItemBtn => new RelayCommand<CodeAdv>(RestItemClick);
    public IAsyncCommand SingleParentItemBtn => new RelayCommandAsync(SingleParentItemClick);
    public ICommand RestItemSingleBtn => new RelayCommand<ItemsMain>(RestItemSingleClick);
    public ICommand AddCustAddrBtn => new RelayCommand(AddCustAddrClick);
    public ICommand DispatchBtn => new RelayCommand(DispatchClick);
    public ICommand SalesSettingsBtn => new RelayCommand(SalesSettingsClick);
    public ICommand NewItemAddBtn => new RelayCommand(NewItemAddClick);
    public ICommand ItemHistoryBtn => new RelayCommand<InvoiceData>(ItemHistoryClick);    
    public ICommand StocktoQtyBtn => new RelayCommand(StocktoQtyClick);
    public IAsyncCommand GSTINDetailsBtn=> new RelayCommandAsync(GSTINDetailsClick);
    public ICommand UnclosedOpenBtn => new RelayCommand<UnpaidBills>(UnclosedOpenClick);
    public ICommand RestShowMenuBtn => new RelayCommand(RestShowMenuClick);
    public ICommand UnselectTablesBtn => new RelayCommand(UnselectTablesClick);
    public ICommand SetFloorsBtn => new RelayCommand(SetFloorsClick);
    public ICommand PaymentMethodChange => new RelayCommand<string>(OnPaymentMethodChangeClick);
    public ICommand BookingPackageAddBtn => new RelayCommand(BookingPackageAddClick);
    public ICommand PackageLeftBtn => new RelayCommand(PackageLeftClick);
    public ICommand BookingSearchItemBtn => new RelayCommand(BookingSearchItemClick);
    public ICommand BookorederBtn => new RelayCommand(BookorederClick);
    public ICommand PaybookingBtn => new RelayCommand(PaybookingClick);
    public ICommand PreviewPrintBtn => new RelayCommand(PreviewPrintClick);
    public ICommand PreviewJobCardPrintBtn => new RelayCommand<string>(PreviewJobCardPrintClick);
    public ICommand BookRestSelectedSeatsBtn => new RelayCommand(RestSelectedSeatsClick);
    /// <summary>
    /// BookRestReprintKOTBtn and RestReprintKOTBtn further down run the same handler.
    /// </summary>
    public ICommand BookRestReprintKOTBtn => new RelayCommand(RestReprintKOTClick);
    public ICommand BookingRestMoreDetailsBtn => new RelayCommand(RestMoreDetailsClick);
    public ICommand BookingRestDiscountBtn => new RelayCommand(RestDiscountClick);
    public ICommand BookingRestCustBtn => new RelayCommand(BookingRestCustClick);
    public ICommand BookRestCancelOrder => new RelayCommand(BookRestCancelOrderClick);
    public IAsyncCommand BookRestSave1Btn => new RelayCommandAsync(BookRestSave1Click);
    public IAsyncCommand BookRestSavePrint1Btn => new RelayCommandAsync(BookRestSavePrint1Click);
    public ICommand PaySaveInvoiceBtn => new RelayCommand(PaySaveInvoiceClick);
    public ICommand NewInvoices => new RelayCommand(NewInvoicepageClick);
    //Invoice UI 
    public ICommand CustSelectBtn => new RelayCommand(CustSelectClick);
    public ICommand ChkFamBtn => new RelayCommand(ChkFamClick);
    public ICommand orderSaveBtn => new RelayCommand(orderSaveClick);
    public ICommand BookEstimateBtn => new RelayCommand(BookEstimateClick);
    public ICommand BookTogglBtn=> new RelayCommand(BookTogglClick);
    public ICommand ItemSearchLeftBtn => new RelayCommand<ItemsMain>(ItemSearchLeftClick);
    public ICommand JCStatusADDBtn => new RelayCommand(JCStatusADDClick);
    public ICommand jobEstimateBtn => new RelayCommand(jobEstimateClick);
    public ICommand jobcardsaveBtn => new RelayCommand(jobcardsaveClick);
    public ICommand ShowSideMenuBtn => new RelayCommand(ShowSideMenuClick);
    public ICommand Payjcbtn => new RelayCommand(PayjcClick);
    public ICommand InvoiceHoldBtn => new RelayCommand(InvoiceHoldClick);
    public ICommand OpenInvoiceSearch => new RelayCommand(OpenInvoiceSearchClick);
    public ICommand SaveJobCardBtn => new RelayCommand(SaveJobCardClick);
    public ICommand ShowItemSearchBtn => new RelayCommand(ShowItemSearchClick);
    /// <summary>
    /// InvoiceDeleteBtn runs the same handler as BookDelt_itemBtn, so both remove the line through
    /// DeleteFromInvoiceData.
    /// </summary>
    public ICommand InvoiceDeleteBtn => new RelayCommand<InvoiceData>(BookDeleteBtnClick);
    public ICommand InvSubtractBtn => new RelayCommand<InvoiceData>(InvSubtractClick);
    public ICommand InvAddBtn=>new RelayCommand<InvoiceData>(InvAddClick);
    public ICommand PriceChangedBtn => new RelayCommand<InvoiceData>(PriceChangedClick);
    public ICommand invoiceF7Btn => new RelayCommand(F7Click);
    public ICommand invoiceF1Btn=> new RelayCommand(F1Click);
    public ICommand invoiceF2Btn=> new RelayCommand(F2Click);
    public ICommand invoiceKBtn=> new RelayCommand(KClick);
    public ICommand invoiceOBtn=> new RelayCommand(invoiceOClick);
    public ICommand UIDSearchBtn=> new RelayCommand(UIDSearchClick);
    public ICommand SearNameBtn=> new RelayCommand(SearNameClick);
    public ICommand SearCodeBtn=> new RelayCommand(SearCodeClick);
    public ICommand SearDescriBtn=> new RelayCommand(SearDescriClick);
    public ICommand SearNameAliBtn=> new RelayCommand(SearNameAliClick);
    public IAsyncCommand FontDeBtn => new RelayCommandAsync(FontDeClick);
    public IAsyncCommand FontInBtn => new RelayCommandAsync(FontInClick);
    public ICommand RestAcBtn => new RelayCommand(RestAcClick);
    public ICommand RestSpecialBtn => new RelayCommand(RestSpecialClick);
    public ICommand RestHotBtn => new RelayCommand(RestHotClick);
    public ICommand RestCartBtn => new RelayCommand(RestCartClick);
    public ICommand RestPaymentBtn => new RelayCommand(RestPaymentClick);
    public IAsyncCommand RestSaveKotBtn => new RelayCommandAsync(RestSaveKotClick);
    public IAsyncCommand RestSavePrintKotBtn => new RelayCommandAsync(RestSavePrintKotClick);
    public ICommand RestReprintKOTBtn => new RelayCommand(RestReprintKOTClick);
    public ICommand OrderSplitBtn => new RelayCommand(OrderSplitClick);
    public ICommand RestPayLaterBtn => new RelayCommand(RestPayLateClick);
    public ICommand RestSaveBtn => new RelayCommand(RestSaveClick);
    public ICommand RestSavePrintBtn => new RelayCommand(RestSavePrintClick);
    public ICommand RestOrderTypeBtn => new RelayCommand<string>(RestOrderTypeBtnClick);
    public ICommand RestFavBtn => new RelayCommand(RestFavClick);
    public ICommand SplitBtn => new RelayCommand(SplitBtnClick);
    public ICommand SaveSettingsBtn=>new RelayCommand(SaveSettingsClick);
    public ICommand InvReprintBtn=>new RelayCommand(InvReprintClick);
    public ICommand RestTablesBtn => new RelayCommand(RestTablesClick);
    public ICommand RestUnclosedBtn => new RelayCommand(RestUnclosedClick);
    public ICommand RestOrderListBtn => new RelayCommand(RestOrderListClick);
    //EVENTS ON INVOICE SCREEN
    public ICommand NewInvoiceBtn => new RelayCommand(NewInvoiceClick);
    public ICommand SearchReturnBillBtn => new RelayCommand(SearchReturnBillClick);
    public ICommand ItemAddToReturnCart => new RelayCommand<InvoiceData>(OnItemAddToReturnCartClicked);
    public ICommand ItemReturnToCustomerCart => new RelayCommand<InvoiceData>(OnItemReturnToCustomerCartClicked);


        private async void RestItemClick(CodeAdv obj)
        {
            if (obj == null) return;

            // The parent id falls back in this order: parentUID, then maincode, then the uid of
            // the line being edited. Example: an empty parentUID with maincode "M1" gives "M1".
            string parentUid =
            !string.IsNullOrEmpty(obj.parentUID) ? obj.parentUID :
            !string.IsNullOrEmpty(obj.maincode) ? obj.maincode :
            _InvoiceData.uid; // fallback if main code is missing


            // Step 1: Try to find variant
            ItemsSearchLibrary barcodeVariant = null;

            // 1st try: by UniqueId (if available)
            if (!string.IsNullOrEmpty(obj.UniqueId))
            {
                // UniqueId is matched across every search entry with no parent restriction,
                // because it names one child directly.
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x => x.Child != null && x.Child.UniqueId == obj.UniqueId);
            }

            // 2nd try: by Code
            if (barcodeVariant == null && !string.IsNullOrEmpty(obj.Code))
            {
                // When parentUid is empty the parent test passes for every entry, so this try
                // searches all children for the code in either Barcode or the child's Code.
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x =>
                        x.Child != null &&
                        (string.IsNullOrEmpty(parentUid) || x.UID == parentUid) &&
                        (x.Barcode == obj.Code || x.Child.Code == obj.Code));
            }

            // 3rd try: by idx (if available)
            if (barcodeVariant == null && !string.IsNullOrEmpty(obj.idx) && !string.IsNullOrEmpty(parentUid))
            {
                // The idx try and the first name try both need a parent id, because idx and names
                // are only compared within one parent.
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x => x.Child != null && x.UID == parentUid && x.Child.idx == obj.idx);
            }

            // 4th try: by Name (if still not found)
            if (barcodeVariant == null && !string.IsNullOrEmpty(obj.Name) && !string.IsNullOrEmpty(parentUid))
            {
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x => x.Child != null && x.UID == parentUid &&
                                         (x.Child.Name == obj.Name || x.Name == obj.Name));
            }

            // Last try: the name is matched against any parent, and the first child entry in list
            // order wins.
            if (barcodeVariant == null && !string.IsNullOrEmpty(obj.Name))
            {
                barcodeVariant = ItemsModel._itemList.ItemSearchList
                    .FirstOrDefault(x => x.Child != null &&
                                         (x.Child.Name == obj.Name || x.Name == obj.Name));
            }
            ItemsMain item = null;

            if (barcodeVariant != null)
            {
                // BarcodeLibToItem returns a tuple. Only its first element, the item, is used, and
                // that element can still be null.
                item = PelbeVanItemHelper.BarcodeLibToItem(barcodeVariant).Item1;
            }
            if (item == null)
            {

                // Step 2: Build fallback and override with CodeAdv values
                var parentMain =
                    (!string.IsNullOrEmpty(parentUid) ? ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == parentUid) ??
                    ItemsModel._itemList.ItemListActive.FirstOrDefault(x => x.uidx == parentUid) : null)
                    ??
                    ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == _InvoiceData.uid) ??
                    ItemsModel._itemList.ItemListActive.FirstOrDefault(x => x.uidx == _InvoiceData.uid);

                // The fallback parent is looked up by parentUid in ItemList and then in
                // ItemListActive. When neither has it, or parentUid is empty, the current line's
                // uid is looked up in the same two lists.
                if (parentMain != null)
                {
                    item = parentMain.ShallowCopy();
                    // Name and code keep the parent's values when CodeAdv leaves them empty. Size,
                    // all three selling prices and MRP are taken from CodeAdv as given, even when
                    // they are zero.
                    item.Name = string.IsNullOrEmpty(obj.Name) ? parentMain.Name : obj.Name;
                    item.moredetails.StockDetails.nick = obj.Alias;
                    item.code = !string.IsNullOrEmpty(obj.Code) ? obj.Code : parentMain.code;
                    item.Quantityin = !string.IsNullOrEmpty(obj.qtyin) ? obj.qtyin : parentMain.Quantityin;
                    item.size = obj.size;
                    item.SellingPrice = obj.price;
                    item.SellingPrice1 = obj.price1;
                    item.SellingPrice2 = obj.price2;
                    // A zero quantity becomes a bundle of 1, and a zero tax keeps the parent's
                    // VAT, so a CodeAdv without these values does not produce a zero-bundle or
                    // zero-tax line.
                    item.bundle = obj.qty != 0 ? obj.qty : 1;
                    item.MRP = obj.mrp;
                    item.VAT = obj.tax != 0 ? obj.tax : parentMain.VAT;
                    // The built item is always marked as a child; it is marked as a variant only
                    // when CodeAdv says so.
                    item.moredetails.isChild = true;
                    item.moredetails.isVariant = obj.isVariant;
                }
            }

            if (item == null) return;

            // Dispose1 resets the current line before the item is loaded into it.
            // ItemsMainToInvoiceData fills the line, InvoiceDataToList moves it onto the bill, and
            // then the child picker is hidden.
            _InvoiceData.Dispose1();
            await this.ItemsMainToInvoiceData(false, item);
            await this.InvoiceDataToList();
            UI.ShowChild = false;
        }




        /// <summary>
        /// Opens a running order from the order dropdown into this bill, or closes it when the same
        /// order is clicked while its panel is already open. To open it, the method sets the
        /// number, table and mode, loads with pending items kept, marks the bill as converted from
        /// an order, refreshes the KOT toggles and selects the POS order print format.
        /// </summary>
        private async void SingleOrderClick(CurOrders obj)
        {
            if (obj == null) return;

            // Clicking the order again while its dropdown is open (and the order is
            // already loaded) closes it and goes back to the new-invoice panel.
            if (UI.PanelCartOpen && UI.ShowOrderList && UI.OpenOrderListKey == obj.InvoiceNo)
            {
                // The closing path clears the open-order key, so the next click on this order
                // opens it again.
                UI.PanelCartOpen = false;
                UI.OpenOrderListKey = "";
                // HoldView is held through using for the whole reload. Its Released flag, read
                // after disposal, decides whether the order list is shown again.
                var closeHold = UI.HoldView();
                using (closeHold)
                    await this.NewInvoiceKeepingPanelListAsync();
                if (!closeHold.Released) UI.ShowOrderList = true;   // new-invoice panel is displayed again
                return;
            }

            // The order's button is disabled for this click; the method does not enable it again.
            obj.ButtonEnable = false;

            // InvoiceNo, Table and BillMode are set before LoadInvoice, and the load is called
            // with "RunningOrder".
            InvoiceNo = obj.InvoiceNo;
            Table = "orders";
            BillMode = obj.BillMode;

            var hold = UI.HoldView();
            using (hold)
                await this.LoadInvoice("RunningOrder", reload: false, keepPending: true);
            // Set after the load returns; the KOT toggles are refreshed next.
            convertedFromOrder = true;
            this.RefreshKotToggles();

            // Only when HoldView was not released is the order marked open. The list is shown, the
            // key is set to this order so a second click closes it, and the cart panel opens.
            if (!hold.Released)
            {
                UI.ShowOrderList = true;
                UI.OpenOrderListKey = obj.InvoiceNo;
                UI.PanelCartOpen = true;
            }

            // The loaded bill is recalculated and the bill format choice shown; then the trade
            // buttons and the POS order printer and format are set, in that order.
            inputchenge();
            UI.BillForamtVis = true;
            await this.SetTradeWindowButtons();
            LoadBillFormatPosOrder();

        }


        /// <summary>
        /// Runs once per export or SEZ toggle gesture. It zero-rates or restores line taxes for the
        /// export flag, copies the supply type code from the checkboxes when the automatic supply
        /// type setting is off, and then recomputes the supply type. _inToggleClick blocks re-entry
        /// while the pass runs and is cleared in finally, so an exception cannot leave it set.
        /// </summary>
        private void ToggleClick(string obj)
        {
            // A single control change can raise PropertyChanged more than once;
            // run the pass only once per gesture.
            if (_inToggleClick) return;
            _inToggleClick = true;
            try
            {
                // On a return bill allowRestore is false, so line taxes can be zero-rated but are
                // never put back.
                ApplyExportZeroRating(BillMode != BillMode.Return);

                // The radio Supply-type control maintains SupTyp; only when it is
                // switched off (plain toggles) is SupTyp synced from the checkboxes.
                if (!(UI?.salesSettings?.AutoSupTyp ?? true))
                    SyncSupplyTypeFromToggles();
                // SetSupplyType runs on every pass, after the flags and SupTyp are settled.
                this.SetSupplyType();
            }
            finally
            {
                _inToggleClick = false;
            }
        }


        /// <summary>
        /// Export codes are the ones starting with "EXP" plus the exact code "DEXP". Callers pass
        /// the code trimmed and upper-cased, so "EXPWP" and "DEXP" match and "B2B" does not.
        /// Callers replace null with "" before calling.
        /// </summary>
        private static bool IsExportSupTyp(string t) => t.StartsWith("EXP") || t == "DEXP";

        /// <summary>
        /// SEZ codes are any code starting with "SEZ", such as "SEZWP".
        /// </summary>
        private static bool IsSezSupTyp(string t) => t.StartsWith("SEZ");


        /// <summary>
        /// Derives the supply type code from the export and SEZ checkboxes, with export checked
        /// first. An existing code of the right family is kept, so "EXPWOP" survives while the
        /// export box stays on. A missing export code becomes "DEXP" for deemed export and "EXPWP"
        /// otherwise; a missing SEZ code becomes "SEZWP". With both boxes off, a leftover export or
        /// SEZ code becomes "B2C" when the customer has no GSTIN and "B2B" when it has one. Other
        /// codes are left alone.
        /// </summary>
        private void SyncSupplyTypeFromToggles()
        {
            var t = (Shipmentx.SupTyp ?? "").Trim().ToUpperInvariant();

            if (Shipmentx.ExportInv)
            {
                // Under the Saudi VAT rule the export box does not change SupTyp at all.
                if (PelbevanPref._govRules?.TaxTypeVATSaudi ?? false)
                    return;
                if (!IsExportSupTyp(t))
                    Shipmentx.SupTyp = Shipmentx.DeemedExp ? "DEXP" : "EXPWP";
            }
            else if (Shipmentx.SEZ)
            {
                if (!IsSezSupTyp(t))
                    Shipmentx.SupTyp = "SEZWP";
            }
            else if (IsExportSupTyp(t) || IsSezSupTyp(t))
                Shipmentx.SupTyp = string.IsNullOrEmpty(Customerx?.GSTIN) ? "B2C" : "B2B";
        }


        /// <summary>
        /// Export auto-check: only when the setting is on and this is a new bill.
        /// A foreign customer country forces the export flag on; clearing
        /// the customer clears only the flag the country itself set, never a flag
        /// the user turned on by hand.
        /// </summary>
        public void ApplyCustomerCountryExport()
        {
            // The automatic supply type setting counts as on when salesSettings is missing. A bill
            // being edited keeps its stored export flag.
            if (!(UI?.salesSettings?.AutoSupTyp ?? true) || editing)
                return;

            // IsForeign returns a nullable result; GetValueOrDefault treats an unknown country as
            // not foreign.
            var foreign = CustomerCountry.IsForeign(Customerx?.mores?.cusmores).GetValueOrDefault();
            bool isReturn = BillMode == BillMode.Return;

            // There are three outcomes. A foreign customer turns export on, only when it is off,
            // and records that the country set it. A domestic or cleared customer turns export off
            // only when this method was what turned it on. Otherwise the record is dropped, so a
            // later domestic customer cannot clear an export flag the user set by hand.
            if (foreign)
            {
                if (!Shipmentx.ExportInv)
                {
                    Shipmentx.ExportInv = true;
                    // Deemed export is cleared because a flag set from the country is a plain
                    // export.
                    Shipmentx.DeemedExp = false;
                    _exportFromCustomerCountry = true;
                    // Taxes are zero-rated for the new export flag. On a non-return bill they are
                    // restored when the flag is cleared.
                    ApplyExportZeroRating(!isReturn);
                }
            }
            else if (_exportFromCustomerCountry && Shipmentx.ExportInv)
            {
                Shipmentx.ExportInv = false;
                _exportFromCustomerCountry = false;
                ApplyExportZeroRating(!isReturn);
            }
            else
                _exportFromCustomerCountry = false;
        }


        /// <summary>
        /// Switches the automatic supply type setting and saves it. Turning it on reapplies the
        /// country-driven export flag and recomputes the supply type at once; turning it off leaves
        /// the current flags and code unchanged. The settings are saved in both cases. Nothing
        /// happens when salesSettings is missing.
        /// </summary>
        public async Task SetSupplyTypeAutoAsync(bool auto)
        {
            var s = UI?.salesSettings;
            if (s == null) return;

            // setting first: the calls below read the new value
            if (s.AutoSupTyp != auto)
                s.AutoSupTyp = auto;

            if (auto)
            {
                ApplyCustomerCountryExport();
                this.SetSupplyType();
            }

            await s.SaveSalesSettings();
        }


        /// <summary>
        /// Radio "Supply type" changed: set the export / SEZ flags from the chosen
        /// code, then recalculate the bill.
        /// </summary>
        public void ApplySupplyTypeChoice()
        {
            // The chosen code is trimmed and upper-cased before the family checks, so " dexp"
            // counts as deemed export.
            var t = (Shipmentx.SupTyp ?? "").Trim().ToUpperInvariant();
            bool wantExp = IsExportSupTyp(t);
            bool wantSez = IsSezSupTyp(t);
            // The Saudi VAT rule changes two steps below: a plain code does not clear the flags,
            // and an export choice is stored as "B2B".
            bool isVatSaudi = PelbevanPref._govRules?.TaxTypeVATSaudi ?? false;

            // The previous export flag is kept so taxes are re-evaluated only when the choice
            // actually turns export on or off.
            bool prevExp = Shipmentx.ExportInv;

            if (wantExp)
            {
                Shipmentx.ExportInv = true;
                Shipmentx.SEZ = false;
                // Only "DEXP" sets deemed export; every other export code clears it.
                Shipmentx.DeemedExp = t == "DEXP";
            }
            else if (wantSez)
            {
                Shipmentx.SEZ = true;
                Shipmentx.ExportInv = false;
                Shipmentx.DeemedExp = false;
            }
            else if (!isVatSaudi)
            {
                // plain B2B/B2C: clear flags the previous type carried.
                Shipmentx.ExportInv = false;
                Shipmentx.SEZ = false;
                Shipmentx.DeemedExp = false;
            }

            // Interstate is only ever set here, never cleared. An export or SEZ choice without a
            // customer GSTIN leaves it unchanged. The single | evaluates both sides, which gives
            // the same result as || for these bools.
            if ((wantExp | wantSez) && !string.IsNullOrEmpty(Customerx?.GSTIN))
                Shipmentx.Interstate = true;                     // export / SEZ-with-ID-tax are inter-state

            // Example: going from "B2B" to "EXPWP" turns ExportInv from false to true, so lines
            // are zero-rated when the company rule asks for it. Going from "EXPWP" to "DEXP" keeps
            // the flag on and skips this call.
            if (Shipmentx.ExportInv != prevExp)
                ApplyExportZeroRating(BillMode != BillMode.Return);

            // Saudi export is always a B2B supply
            if (wantExp & isVatSaudi)
                Shipmentx.SupTyp = "B2B";
            else if (!wantExp && !wantSez && !(isVatSaudi && Shipmentx.ExportInv))
                // canonical B2C/B2B by customer GSTIN
                Shipmentx.SupTyp = string.IsNullOrWhiteSpace(Customerx?.GSTIN) ? "B2C" : "B2B";

            // By this point SupTyp is settled. Under the Saudi VAT rule an export choice keeps
            // ExportInv on but is stored as "B2B". A plain choice is normalised from the customer
            // GSTIN, except under Saudi VAT while the export flag is still on. SEZ codes, and
            // export codes outside Saudi VAT, stay as chosen. inputchenge then recalculates the
            // bill with the new flags.
            inputchenge();
        }


        /// <summary>
        /// Applies the company's export-tax rule to every line: when it is on and
        /// the bill is EXPORT, taxes are zero-rated; otherwise, when restoring is
        /// allowed, the lines get their normal taxes back.
        /// </summary>
        public void ApplyExportZeroRating(bool allowRestore)
        {
            // Nothing is done for an empty bill or before the government rules are loaded.
            if (Data == null || Data.Count == 0 || PelbevanPref._govRules == null) return;
            // Lines are zero-rated only when the bill is an export and the company rule
            // ExportZeroRated is on.
            bool zero = Shipmentx.ExportInv && PelbevanPref._govRules.ExportZeroRated;
            // With zero-rating off and restore not allowed there is nothing to apply. In the other
            // three cases every line is told whether to zero-rate and whether it may restore.
            if (!zero && !allowRestore) return;

            // The list is copied with ToList so the loop does not enumerate Data while the lines
            // update; null lines are skipped.
            foreach (var idata in Data.ToList())
                idata?.ApplyExportZeroRating(zero, allowRestore);
        }


        /// <summary>
        /// Runs when a quantity cell loses focus. The line is rechecked with the typed quantity,
        /// then the whole bill is recalculated. Lines with MultiCode set are skipped, as they are
        /// in OnQtyMinusClick.
        /// </summary>
        private void QtyLostFocusClick(InvoiceData obj)
        {
            if (obj == null || obj.moreDetails.MultiCode)
                return;

            // QuantityAvailableChecking is switched on only around the two recalculation calls.
            obj.QuantityAvailableChecking = true;

            obj.inputchenge1(obj.qty);

            this.inputchenge();
            obj.QuantityAvailableChecking = false;
        }


        /// <summary>
        /// Loads a booking order into this bill. The number, mode and table come from the clicked
        /// entry, the bill is loaded, its payments are cleared and the default payment method is
        /// selected. The bill is then marked as converted from an order and recalculated. The
        /// entry's button is disabled and not enabled again here.
        /// </summary>
        private async void BookOrderClick(BookOrders obj)
        {
            if (obj == null) return;
            obj.ButtonEnable = false;
            InvoiceNo = obj.InvoiceNo;
            BillMode = obj.BillMode;
            Table = obj.Table;
            // LoadInvoice is called after the three properties above are set.
            await this.LoadInvoice();

            // Payments loaded with the order are cleared, so the sale starts with only the default
            // method.
            invPay.ClearaddPay();
            invPay.SetDefaultPaymentTMethod();

            convertedFromOrder = true;
            this.inputchenge();

        }


        /// <summary>
        /// Opens the description popup for a line after copying warranty and guarantee values from
        /// the item master, with invDate as the reference date. When warranty fields cannot be
        /// edited on a sales line, only empty fields are filled and values already on the line
        /// stay; otherwise copyToEmptyFieldsOnly is false. The bill is recalculated after the popup
        /// call.
        /// </summary>
        private void DescriptionClick(InvoiceData obj)
        {
            if (obj == null)
                return;

            if (!ItemWarrantyGuaranteeHelper.CanOpenItemDescriptionPopup)
                return;

            bool salesLineLocked = !ItemWarrantyGuaranteeHelper.CanEditWarrantyGuaranteeOnSalesLine;
            ItemWarrantyGuaranteeHelper.ApplyFromItemMaster(obj, invDate, copyToEmptyFieldsOnly: salesLineLocked);
            obj.RefreshItemDescriptionUi();
            PelbeVanInvoiceHelper2.GetService().ShowItemDescription(obj);
            this.inputchenge();
        }


        /// <summary>
        /// OnSelectCust is started without await, so this handler returns before the reward and
        /// offer data are loaded.
        /// </summary>
        private void CuslistleftClick(object obj)
        {
            this.OnSelectCust();
        }

        /// <summary>
        /// On an inter-branch bill the location window opens instead of the customer window. The
        /// customer window gets the name typed in the search box. AfterNewCust then adopts whatever
        /// id was left in lastcus. Neither async call is awaited.
        /// </summary>
        private void CusAddNewClick(object obj)
        {
            if (BillMode == BillMode.InterBranch)
                this.OpenLocationAdd();
            else
                PelbeVanHelper2.GetService().OpenCustomerAdd("", GetNewCustomerPrefill());
            this.AfterNewCust();
        }


        /// <summary>
        /// Name that was being typed into the "Search customer" box when the
        /// add window opened -- handed to the window so it starts on the Name
        /// field pre-filled instead of an empty page.
        /// </summary>
        public string GetNewCustomerPrefill()
        {
            // already have a customer: opening "add" is an edit gesture, not a new
            // customer whose name should be pre-filled from the stale search box
            if (Customerx?.IsCustomerSelected == true)
                return "";

            // Returns the trimmed search text, or "" when none was typed. Example: "  corner shop
            // " becomes "corner shop".
            return CustomerSearch?.Trim() ?? "";
        }


        /// <summary>
        /// Opens the branch location window with a new, empty LocationModel. The location list is
        /// then reloaded and rebound through ReloadLocationList, so a branch added in the window
        /// can be selected.
        /// </summary>
        public async Task OpenLocationAdd()
        {
            ItemsModel.LocationModel location = new ItemsModel.LocationModel();
            PelbeVanMainHelper2.GetService().StockTransferLocation(location, LocationWindowType.Branch);

            await ItemsModel._locationList.LocationList();
            this.ReloadLocationList();

        }


        /// <summary>
        /// Edits the selected contact in the window that matches its type, opened by cosid: staff,
        /// supplier, or customer for any other type. AfterNewCust then adopts the id left in
        /// lastcus, if there is one.
        /// </summary>
        private void CusEditClick(object obj)
        {
            if (Customerx.type == "Staff")
                PelbeVanHelper2.GetService().OpenStaffAdd(Customerx.cosid);
            else if (Customerx.type == "Supplier")
                PelbeVanMainHelper2.GetService().addsuppiler(Customerx.cosid);
            else
                PelbeVanHelper2.GetService().OpenCustomerAdd(Customerx.cosid, "");
            this.AfterNewCust();
        }

        /// <summary>
        /// Adopts the contact id left in SettingsModel._PelbevanSet.lastcus and refreshes the
        /// customer card for it. An empty lastcus means there is nothing to adopt, and the method
        /// returns without changes.
        /// </summary>
        public async Task AfterNewCust()
        {
            if (string.IsNullOrEmpty(SettingsModel._PelbevanSet.lastcus))
                return;

            Customerx.cosid = SettingsModel._PelbevanSet.lastcus;

            await this.RefreshCustomerCardAfterSave(SettingsModel._PelbevanSet.lastcus);
            // lastcus is cleared after use so a later call does not adopt the same contact again.
            // The customer search list is then hidden.
            SettingsModel._PelbevanSet.lastcus = "";
            UI.CustomerSearchShow = false;

        }


        /// <summary>
        /// Opens loyalty point redemption for the selected customer. It first makes sure an
        /// accounts row with id '-7' exists, inserting one with the fixed values shown when the
        /// count query returns "0". The callback passed to CusRedeem runs OnSelectCust, so rewards
        /// and offers reload after redemption.
        /// </summary>
        private async void CusLoyltyClick(object obj)
        {

            if (await 
                PelbeVanDb.MySQLStringAsync("SELECT count(*) AS 'count' FROM `accounts` WHERE id = '-7'"
                ) == "0")
                await 
                    PelbeVanDb.MySQLWorkAsync("INSERT INTO `accounts` (`id`, `AccountName`, `Alias`, `Group`, `subGroup`, `Address`, `Address1`, `BankDetails`, `taxble`, `TaxRegNo`, `OpDate`, `Opening`, `status`, `moredetails`) VALUES ('-7', 'Loyalty Point', '', '14', '121', '', '', 'null', '0', '', '0001-01-01', '0', '', 'null')");


            PelbeVanMainHelper2.GetService().CusRedeem(Customerx.cosid, () => this.OnSelectCust());


        }

        /// <summary>
        /// Focus moves to item search first. Then the customer's points and balances load, and
        /// after them the active offers, one after the other.
        /// </summary>
        public async Task OnSelectCust()
        {
            SearchItemFocus?.Invoke();

            await this.LoadRewardData();
            await this.LoadActiveOffersAsync();
        }


        /// <summary>
        /// Customer's money position for the payment window: loyalty points,
        /// account balance, outstanding due and wallet credit. The five queries
        /// are independent, so they run together and are awaited with Task.WhenAll.
        /// </summary>
        private async Task LoadRewardData()
        {
            // The reward settings are stored as JSON on the pelbevan_pref row whose mode is
            // 'RewardPoints'.
            var jsonTask = PelbeVanDb.MySQLStringAsync(
                "SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'RewardPoints'; ");
            // The points figure is the rounded sum of the customer's customerpoint amounts. A null
            // cosid is sent as an empty id.
            var pointsTask = PelbeVanDb.MySQLStringAsync(
                "SELECT round(sum(`amount`)) as 'point' FROM `customerpoint` where `cusid`= '" + MySqlConnector.MySqlHelper.EscapeString(Customerx.cosid ?? "") + "';");
            var balTask = PelbeVanFinanceHelper.GetAccountBalance(Customerx.cosid);
            var dueTask = PelbeVanInvoiceHelper.GetCustomerOutstandingDueAsync(Customerx.cosid);
            var rcpTask = PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync(Customerx.cosid);

            // All five queries are awaited together, so each await below returns a result that is
            // already finished.
            await Task.WhenAll(jsonTask, pointsTask, balTask, dueTask, rcpTask);

            string json = await jsonTask;
            // When the stored settings are not valid JSON, the previous _SalesPoint is kept and
            // only its Totalpoint is replaced.
            if (json.IsValidJson())
                PelbevanPref._SalesPoint = JsonConvert.DeserializeObject<SalesPoint>(json);

            PelbevanPref._SalesPoint.Totalpoint =
                ZendeRixHelper.ToDouble(await pointsTask);

            Customerx.IsRedeem = PelbevanPref._SalesPoint.isActive;
            Customerx.LoyaltyPoints = PelbevanPref._SalesPoint.Totalpoint;

            double _bal = await balTask;
            double _outstandingDue = await dueTask;
            Customerx.Balance = _bal;
            Customerx.DueAmount = _outstandingDue;
            // Example: a ledger balance of 500 with an order advance of 200 gives a credit balance
            // of 300, stored in ceditbb, and a Customerx.Credit of -300.
            double _creditBalance = _bal - this.Orderx.AdvanceAmount;   // order advance already settled: not reusable
            ceditbb = _creditBalance;
            Customerx.Credit = -_creditBalance;

            double _walletCap = await rcpTask;
            // ComputeSpendableWallet combines the balance, the outstanding due and the receipt
            // credit. The wallet badge uses WalletBadgeOppositeLedger on the balance alone.
            invPay.spendableWallet = PelbeVanInvoiceHelper.ComputeSpendableWallet(_bal, _outstandingDue, _walletCap);
            invPay.walletBalance = PelbeVanInvoiceHelper.WalletBadgeOppositeLedger(_bal);

            // AccBalance is the ledger balance with its sign reversed, so 500 shows as -500.
            invPay.AccBalance = _bal * -1d;
            // If the wallet method is selected but the badge is negative, the bill falls back to
            // the default payment method.
            if (invPay.XWallet && invPay.walletBalance < 0d)
                invPay.SetDefaultPaymentTMethod();
        }


        /// <summary>
        /// Removes the customer from the bill. lastcus and ceditbb are cleared, the search text is
        /// emptied and the bill is made intra-state. The current line's price groups are rebuilt
        /// only from multi-price entries with no price group name and a positive GPrice. The export
        /// flag from the customer's country is then re-evaluated, the supply type recomputed and
        /// the offers reloaded for a bill without a customer.
        /// </summary>
        private async void CustomerClearClick(object obj)
        {
            SettingsModel._PelbevanSet.lastcus = "";
            this.ClearCustomer();
            ceditbb = 0;
            this.CustomerSearch = "";
            this.Shipmentx.Interstate = false;

            if (_InvoiceData.item_More.multiPrice.Count > 0)
            {
                _InvoiceData.priceGroupList.Clear();

                foreach (var m in _InvoiceData.item_More.multiPrice)
                {
                    if (m.PriceGroup == "" && m.GPrice > 0)
                        _InvoiceData.AddPriceGroup(m);
                }


            }

            ApplyCustomerCountryExport();
            this.SetSupplyType();    // no customer GSTIN any more → B2C / REGULAR
            await this.LoadActiveOffersAsync();
        }


        private void BookToggleClick(BookingSlotSingle obj)
        {
        }


        /// <summary>
        /// Applies the slot checkbox to the booking, then shows the slot's start time, formatted as
        /// year-month-day hour:minute:second, in a message.
        /// </summary>
        private void BookCheckBoxClick(BookingSlotSingle obj)
        {
            ListSlotdate(obj);
            MessageBox2.GetService().ShowS(obj.from.ToString("yyyy-MM-dd HH:mm:ss"), "", 2);

        }

        /// <summary>
        /// Keeps the booking's slot list in step with one slot checkbox. Checking adds the slot
        /// only when no entry with the same start and end exists, so a repeated check cannot add it
        /// twice; it also shows the slot area and switches custom slots off. Unchecking removes the
        /// matching entry: the All loop assigns each match to rs, so the last match is the one
        /// removed. A null slot is ignored.
        /// </summary>
        private void ListSlotdate(BookingSlotSingle single)
        {
            if (single == null) return;
            if (single.isSelected)
            {
                if (_InvoiceData.moreDetails.bookingX.SlotStartDate
                    .Where(x => x.StartDate == single.from && x.EndDate == single.to).Count() == 0)
                    _InvoiceData.moreDetails.bookingX.SlotStartDate.Add(new()
                    {
                        EndDate = single.to,
                        StartDate = single.from
                    });

                _InvoiceData.moreDetails.bookingX.IsSlotVisible = true;
                UI.allowCustomSlots = false;
            }
            else
            {
                // rs starts as a new placeholder. It is replaced by a real match before Remove,
                // which runs only when a match exists.
                SlotDateTimeVisible rs = new();

                if (_InvoiceData.moreDetails.bookingX.SlotStartDate
                    .Where(x => x.StartDate == single.from && x.EndDate == single.to).Count() > 0)
                {
                    _InvoiceData.moreDetails.bookingX.SlotStartDate
                        .Where(x => x.StartDate == single.from && x.EndDate == single.to)
                        .All(z =>
                        {
                            rs = z;
                            return true;

                        });
                    _InvoiceData.moreDetails.bookingX.SlotStartDate.Remove(rs);
                }
            }

        }


        /// <summary>
        /// The grid line is stored in UI.InvoiceDataTemp, and then the booking list opens with this
        /// bill.
        /// </summary>
        private void PackGridClick(InvoiceData obj)
        {
            UI.InvoiceDataTemp = obj;
            PelbeVanInvoiceHelper2.GetService().ShowBookingList(this);
        }


        private void BookDeleteBtnClick(InvoiceData obj)
        {
            if (obj == null) return;
            this.DeleteFromInvoiceData(obj);
        }



        /// <summary>
        /// Opens the price change window for a line. On a PayLater bill the user also needs the
        /// EditPayLater right, and in every mode the priceChange right. A missing right shows an
        /// access-denied message and nothing opens. The two denials use different message calls,
        /// Alert and ShowN.
        /// </summary>
        public void OnPriceChangeClick(InvoiceData obj)
        {
            if (!PelbevanPref._accessLimit.sales.EditPayLater && this.BillMode == BillMode.PayLater)
            {
                MessageBox2.GetService().Alert("Sorry, you have no permission to access this service. ", "Access Denied!", MessageType.Notification);

                return;
            }

            if (PelbevanPref._accessLimit.sales.priceChange)
            {
                PelbeVanMainHelper2.GetService().OpenPriceChange(obj, this);

            }
            else
            {
                MessageBox2.GetService().ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
            }

        }

        /// <summary>
        /// Applies a discount to the selected line through updatedisc, after the same PayLater
        /// right check as the price change. Nothing happens when no line is selected.
        /// </summary>
        private async Task BookDiscountClick(object obj)
        {
            if (!PelbevanPref._accessLimit.sales.EditPayLater && this.BillMode == BillMode.PayLater)
            {
                MessageBox2.GetService().Alert("Sorry, you have no permission to access this service. ", "Access Denied!", MessageType.Notification);

                return;
            }

            if (SelectedData == null) return;
            await this.updatedisc(SelectedData, true);
        }


        private void BookPakageCheckClick(InvoiceData obj)
        {
            this.ToggleAddon(obj);
        }



        /// <summary>
        /// Saved delivery address selected for this bill.
        /// </summary>
        private void MainClick(ShipingDetails? obj)
        {
            if (obj == null) return;
            // The chosen address and phone are copied onto the order details. Every saved address
            // of the customer is then deselected and the clicked one selected, so only one stays
            // marked. This assumes the clicked entry is one of Customerx's addresses.
            Orderx.OrderDetails = obj.loc;
            Orderx.orderPhoneNo = obj.mob;
            Customerx.mores.cusmores.Addr.All(x =>
            { x.isSelected = false; return true; });
            obj.isSelected = true;
        }


        /// <summary>
        /// Shows the booking member list. The argument is only null-checked, and PropertyChanged is
        /// raised for "members".
        /// </summary>
        private void BookingClick(InvoiceMainDatas obj)
        {
            if (obj == null) return;
            Customerx.ShowBookingForList = true;
            OnPropertyChanged("members");

        }

        /// <summary>
        /// Adds or removes a family member's idx in the booking's member list to match the
        /// checkbox, then recalculates the member total. Members without an idx are ignored. Remove
        /// drops only the first equal entry.
        /// </summary>
        private void Chkfamclick(MembersCustomer member)
        {
            if (member == null) return;
            var memberIdx = member.idx;
            if (memberIdx == null) return;
            if (member.BookMemCheck)
            {

                _InvoiceData.moreDetails.bookingX.members.fam.Add((int)memberIdx);
            }
            else
            {
                _InvoiceData.moreDetails.bookingX.members.fam.Remove((int)memberIdx);

            }

            _InvoiceData.moreDetails.bookingX.members.CalcTotal();

        }

        private void OnShowItemMoreDetailsClick(InvoiceData obj)
        {
            PelbeVanInvoiceHelper2.GetService().ShowItemMoreDetails(this, obj);
        }


        /// <summary>Grid context menu 'Edit rental': lets the user adjust the rental
        /// period of a rental line.</summary>
        private async void OnEditRentalClick(InvoiceData obj)
        {
            // Rental editing is limited to lines whose Porc is Rental. It is not offered on
            // returns or estimates.
            if (obj == null) return;
            if (obj.Porc != ItemsType.Rental) return;
            if (BillMode == BillMode.Return || BillMode == BillMode.Estimate) return;
            await PelbeVanInvoiceHelper2.GetService().OpenRentalEditWindow(obj, this);
        }



        /// <summary>
        /// Writes the new order status through changeStatus for this InvoiceNo first, then to
        /// Orderx and to the dropdown's cached copy. The cached order is found with First, which
        /// expects an entry with this InvoiceNo in _curOrders.curData. The handler is async void,
        /// so the caller does not see a failed save.
        /// </summary>
        private async void OnOrderStatusChange(string _status)
        {
            await PelbeVanInvoiceHelper.changeStatus(_status, this.InvoiceNo);
            Orderx.status = _status;

            // keep the dropdown's own snapshot in step, so reopening it shows the
            // new status immediately instead of refreshing after the next edit/save
            SalesModelStatic._curOrders.curData.Where(x => x.InvoiceNo == InvoiceNo)
                .First().moredetails.Orderx.status = _status;
        }

        /// <summary>
        /// Makes the clicked floor the only selected one and stores it as SelectedFloor.
        /// floorSelectionChange is set before SelectedFloor is assigned and checked afterwards, so
        /// the seat selection is rebuilt only if the flag is still set once that assignment has
        /// run.
        /// </summary>
        private void OnRestFloorSelected(SingleFloor _floorSelected)
        {

            PelbevanPref._FloorList.Data.All(x =>
            {
                x.isSelected = false;
                return true;
            });
            PelbevanPref._FloorList.floorSelectionChange = true;
            _floorSelected.isSelected = true;
            PelbevanPref._FloorList.SelectedFloor = _floorSelected;
            if (PelbevanPref._FloorList.floorSelectionChange)
                this.selectedSeats(PelbevanPref._FloorList);
        }

        /// <summary>
        /// Handles a click on a table of the floor plan. A table already reserved is released, and
        /// the seat selection is rebuilt under HoldView. Otherwise, when the bill has lines or
        /// tables and multiple table selection is off, a free table opens a flyout offering to join
        /// it and a table with running orders toggles its flyout. A free table with nothing to
        /// offer is reserved. Whenever the flyout ends up closed, the seat selection is rebuilt.
        /// </summary>
        private void OnRestActiveSeatFlyout(SingleTable table)
        {

            if (table != null && table.isReserved)
            {

                table.OpenFlyout = false;
                table.isReserved = false;

                // Hold the view while the seat selection is rebuilt.
                using (UI.HoldView())
                    this.selectedSeats(PelbevanPref._FloorList);

                inputchenge();
                return;
            }


            // Example: a bill with two lines, a free table and multiple selection off gives
            // showOffer true; the same click on an empty bill with no booked tables gives false.
            // table.isReserved is always false here, because reserved tables returned above.
            bool showOffer = (Data.Count > 0 || this.Orderx.BookingTables.Count > 0)
                && !table.isReserved && !UI.allowMultipleTableSelection;
            // For a free table with an offer, the flyout toggles and OfferAddToOrder records
            // whether CanJoinBill allows joining. The method returns without rebuilding the seats.
            if (showOffer && !table.OrderNo.Any())
            {
                table.OfferAddToOrder = CanJoinBill(table);
                table.OpenFlyout = !table.OpenFlyout;
                return;
            }

            // A table with running orders toggles its flyout. The join offer is shown only when
            // showOffer holds and CanJoinBill agrees.
            if (table.OrderNo.Any())
            {
                table.OfferAddToOrder = showOffer && CanJoinBill(table);
                table.OpenFlyout = !table.OpenFlyout;
            }
            else
            {
                // Reached only by a free table with no offer. isReserved is false here, so the
                // table becomes reserved.
                if (table.isReserved)
                    table.isReserved = false;
                else
                    table.isReserved = true;

            }



            // With the flyout closed, selectedSeats runs on the table's new reserved state.
            // Example: a free table clicked on an empty bill is reserved and then added to the
            // selection here.
            if (!table.OpenFlyout)
            {
                this.selectedSeats(PelbevanPref._FloorList);
                table.OpenFlyout = false;
            }

        }


        /// <summary>
        /// Applies a service action to a table through TableServiceHelper. The table key is built
        /// from its floor id and table id, and the call passes every service power plus the
        /// logged-in user's id and name. The flyout is closed first. An error from the helper is
        /// shown and leaves the table's service fields unchanged. On success they take the returned
        /// status, time and name, with empty text when no state came back.
        /// </summary>
        private async Task OnTableServiceAction(SingleTable? table, string action)
        {
            if (table == null || string.IsNullOrEmpty(action)) return;
            table.OpenFlyout = false;
            var (ts, err) = await TableServiceHelper.ApplyAsync(
                TableServiceHelper.TableKey(table.FloorId.ToString(), table.TableId),
                action,
                TableServiceHelper.TableServicePowers.All,
                PelbevanPref._runtime?.LoginData?.userId ?? "",
                PelbevanPref._runtime?.loginUserName ?? "");
            if (err != null) { MessageBox2.GetService().Alert(err, "", MessageType.Notification); return; }
            table.ServiceStatus = ts?.Status ?? "";
            table.ServiceSince = ts?.Since;
            table.ServiceByName = ts?.ByName ?? "";
        }

        /// <summary>
        /// Runs a card payment on the card terminal's ECR client for the given amount and saves the
        /// bill when the payment is approved. The purchase call gets a three-minute time span and
        /// the token ct. Declined payments and errors switch the card method off, while an
        /// OperationCanceledException leaves it as it was. In every case finally clears IsSaving
        /// and _posPayActive. Status text is cleared 900 ms later by the local SAsync.
        /// </summary>
        private async void TryGeideaEcrCheckoutAsync (decimal amount, CancellationToken ct)
        {
            var inv = this;
            try {
                // An empty currency setting falls back to "SAR". A set value is trimmed and
                // upper-cased, so " sar" becomes "SAR".
                string curr = string.IsNullOrWhiteSpace (SettingsModel._PelbevanSet.GeideaCurrency) ? "SAR" : SettingsModel._PelbevanSet.GeideaCurrency.Trim ().ToUpperInvariant ();
                // "PELBEVAN-" plus a 32-character hex Guid is 38 characters; keeping the first 20
                // leaves the prefix and 14 hex characters, e.g. PELBEVAN-3f2a9c0d41b7e5.
                string reference = $"PELBEVAN-{Guid.NewGuid ():N}".Substring (0, 20);
                invPay.PosPayStatus = "Waiting for card on the terminal…";
                // ConfigureAwait(true) resumes on the captured context, so the invPay updates
                // below run where the call started.
                var r = await GeideaEcrClient.PurchaseAsync (SettingsModel._PelbevanSet.GeideaEcrIp, SettingsModel._PelbevanSet.GeideaEcrPort, amount, curr, reference, TimeSpan.FromMinutes (3), ct).ConfigureAwait (true);
                invPay.PosPayPolling = false;
                // A purchase that is not approved shows no status when ct was cancelled and the
                // terminal's message otherwise. The bill is not saved.
                if (!r.Approved) {
                    invPay.XCard = false;
                    invPay.PosPayStatus = ct.IsCancellationRequested ? "" : "Not successful: " + r.Message;
                    SAsync ();
                    return;
                }

                invPay.PosPayStatus = "Payment approved!";
                ///<delay to display status msg>
                SAsync ();
                // The approval code becomes the transaction number. Without one the generated
                // reference is used, so TrxNo is never left empty here.
                invPay.TrxNo = string.IsNullOrWhiteSpace (r.ApprovalCode) ? reference : r.ApprovalCode;
                if (!string.IsNullOrWhiteSpace (r.CardScheme))
                    invPay.CardName = r.CardScheme;
                if (!string.IsNullOrWhiteSpace (r.MaskedPan))
                    invPay.CardNo = r.MaskedPan;
                invPay.TrxDate = DateTime.Now;
                // Card is made the only selected payment method before the save runs.
                invPay.MakeSureOnlyOneSelected (Constants.PaymentType.Card);
                // PaySaveInvoice receives this bill, true and the bill's current mode. The save is
                // awaited before finally clears the saving flags.
                await PelbeVanInvoiceHelper.PaySaveInvoice (inv, true, inv.BillMode).ConfigureAwait (true);
            }
            catch (OperationCanceledException) {
                invPay.PosPayPolling = false;
                invPay.PosPayStatus = "";
                SAsync ();
            }
            catch (NotImplementedException nie) {
                // A NotImplementedException also switches the card method off and shows its
                // message in an alert.
                invPay.PosPayPolling = false;
                invPay.XCard = false;
                invPay.PosPayStatus = "";
                SAsync ();
                MessageBox2.GetService ().Alert (nie.Message, "Geidea ECR", Constants.MessageType.Notification);
            }
            catch (Exception ex) {
                invPay.PosPayPolling = false;
                invPay.XCard = false;
                invPay.PosPayStatus = "Error: " + ex.Message;
                SAsync ();
            }
            finally {
                IsSaving = false;
                _posPayActive = false;
            }

            // SAsync is async void and not awaited. It waits 900 ms and then clears whatever
            // status text is showing at that moment.
            async void SAsync () {
                await Task.Delay (900);
                inv.invPay.PosPayStatus = "";
            }
        }


        /// <summary>
        /// Cancels a running card-terminal payment, or closes the payment dialog when none is
        /// running. _posPayCts is read once into a local, so the checks and Cancel act on the same
        /// source. A source that is already cancelled counts as not running. Errors from closing
        /// the dialog are ignored.
        /// </summary>
        private void CancelPosPayClick ()
        {
            var cts = _posPayCts;
            if (_posPayActive && cts != null && !cts.IsCancellationRequested) {
                // Polling is shown while the terminal cancels, and the method returns without
                // closing the dialog.
                invPay.PosPayPolling = true;
                invPay.PosPayStatus = "Cancelling on terminal…";
                cts.Cancel ();
                return;
            }
            try {
                PelbeVanInvoiceHelper2.GetService ().ClosePosPayDialog ();
            }
            catch { }
        }


        private async void TryPineLabsCheckoutAsync (decimal amount, bool upi, CancellationToken ct)
        {
            // The whole checkout runs in PineLabsHelper.RunCheckoutAsync with this bill; upi
            // selects the UPI flow.
            await PineLabsHelper.RunCheckoutAsync (this, amount, upi, ct);
        }


        private void SetFloorsClick (object obj)
        {
            PelbeVanMainHelper2.GetService ().ManageFloor ();
        }


        private void UnselectTablesClick (object obj)
        {
            // Every table on every floor is unreserved, with All and a lambda that returns true
            // used as a foreach. The seat selection is then rebuilt from the cleared plan.
            PelbevanPref._FloorList.Data.SelectMany (x => x._listTable).All (y => {
                y.isReserved = false;
                return true;
            });
            PelbeVanInvoiceHelper.selectedSeats (this, PelbevanPref._FloorList);
        }


        private void RestShowMenuClick (object obj)
        {
            UI.ShowMenu = true;
        }


        private void UnclosedOpenClick (UnpaidBills obj)
        {
            // Opens a preview of the unpaid bill from sales_items. Entries without an invoice
            // number are ignored.
            if (!string.IsNullOrEmpty (obj.InvoiceNo)) {
                PelbeVanHelper2.GetService ().OpenInvPreview (PelbeVanDb.MEs (obj.InvoiceNo), "", "sales_items", true, true);
            }
        }


        /// <summary>
        /// Fetches company details for the shipping GSTIN and, after the user confirms, copies them
        /// into the shipping details. A null result ends silently, a result without valid data
        /// shows "No data found!", and answering No leaves the fields unchanged.
        /// </summary>
        private async Task GSTINDetailsClick (object obj)
        {
            GetGSTInfoData? data = await GSTINeInvoiceHelper.GetGstDetails (Shipmentx.ShippingDtls.Gstin);
            if (data == null) return;
            if (!data.HasValidData) {
                MessageBox2.GetService ().Alert ("No data found!", "", Constants.MessageType.Notification);
                return;
            }
            if (await MessageBox2.GetService ().ShowMD ("Do you want to update the details?", "GSTIN Details found!", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.Yes) {
                try {
                    Shipmentx.ShippingDtls.LglNm = data.legalName;
                    Shipmentx.ShippingDtls.TrdNm = data.tradeName;
                    Shipmentx.ShippingDtls.Gstin = data.gstin;
                    // The state code is the first two characters of the returned GSTIN; for
                    // "29ABCDE1234F1Z5" it is "29".
                    Shipmentx.ShippingDtls.Stcd = data.gstin.Substring (0, 2);
                    Shipmentx.ShippingDtls.Loc = data.addrLoc;
                    // Building name and number are joined with a space, and a blank name leaves
                    // only the number: "Tower A" and "12" give "Tower A 12", while "" and "12"
                    // give "12". Floor and street are joined the same way.
                    Shipmentx.ShippingDtls.Addr1 = (data.addrBnm == "" ? "" : data.addrBnm + " ") + data.addrBno;
                    Shipmentx.ShippingDtls.Addr2 = (data.addrFlno == "" ? "" : data.addrFlno + " ") + data.addrSt;
                    // An exception from any assignment here is swallowed, so fields copied before
                    // it keep their new values.
                    Shipmentx.ShippingDtls.Pin = ZendeRixHelper.ConvertToInt (data.addrPncd);
                }
                catch { }
            }
        }


        private void StocktoQtyClick (object obj)
        {
            // The typed quantity is replaced by the line's stock figure.
            _InvoiceData.qty = _InvoiceData.stock;
        }


        private void ItemHistoryClick (InvoiceData item)
        {
            if (item == null) return;
            // The item's sale history is shown for the line together with the current customer's
            // name.
            PelbeVanMainHelper2.GetService ().ItemSaleHistory (item, Customerx.cosname);
        }


        private void NewItemAddClick (object obj)
        {
            // New items created from a job card bill start in the "Service" category; other modes
            // pass no category.
            string cat = BillMode == Constants.BillMode.JobCard ? "Service" : "";
            PelbeVanMainHelper2.GetService ().NewItemShown (cat);
        }


        private void SalesSettingsClick (object obj)
        {
            PelbeVanMainHelper2.GetService ().SaleSettings (this);
        }


        private void AddCustAddrClick (object obj)
        {
            PelbeVanInvoiceHelper2.GetService ().ShowAddCustAddress (this);
        }


        private void DispatchClick (object obj)
        {
            PelbeVanMainHelper2.GetService ().ManageDispatchDetails ();
            // Dispatch details are edited first, then OnDispatchLocationsChanged is called on VM.
            VM.OnDispatchLocationsChanged ();
        }


        /// <summary>
        /// Disables an unpaid PayLater bill after the user confirms, then reloads the unpaid list
        /// and shows the unclosed panel. A null entry or an empty invoice number shows "No invoice
        /// selected". Errors are shown in a message box through ShowMD, which is not awaited in the
        /// catch.
        /// </summary>
        private async void UnclosedDisableClick (UnpaidBills obj)
        {
            if (await MessageBox2.GetService ().ShowMD ("Are you sure want Disable this?", "Confirm Disable", Constants.MessageBoxButton.YesNo, Constants.MessageBoxImage.None) == Constants.MessageBoxResult.Yes) {
                try {
                    var invNo = obj?.InvoiceNo.ToString () ?? "";
                    if (invNo == "") {
                        MessageBox2.GetService ().ShowN ("No invoice selected", "", 2);
                        return;
                    }
                    await PelbeVanInvoiceHelper.DisableInvoice (invNo, "sales_items", Constants.BillMode.PayLater);
                    PelbeVanInvoiceHelper.LoadUnpaidBills ("");
                    UI.ShowUnclosed = true;
                }
                catch (Exception ex) {
                    MessageBox2.GetService ().ShowMD (ex.Message, "", Constants.MessageBoxButton.OK, Constants.MessageBoxImage.None);
                }
            }
        }


        /// <summary>
        /// Loads an unpaid PayLater bill from sales_items for settlement. After the load, the
        /// payment is reset to the rounded total, with the customer as payee and the default
        /// method. The wallet figures are recomputed from the customer's ledger balance and receipt
        /// credit, which are read one after the other. The unclosed panel, PayLater mode and the
        /// default printer and format are then set up.
        /// </summary>
        private async void UnclosedViewlick (UnpaidBills obj)
        {
            InvoiceNo = obj.InvoiceNo;
            Table = "sales_items";
            BillMode = Constants.BillMode.PayLater;
            // LoadInvoice gets an empty order name and three false flags.
            await LoadInvoice ("", false, false, false);
            invPay.Dispose ();
            invPay.Payee = Customerx.cosid;
            invPay.invTotal = totalSumRound;
            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod (invPay);
            double _balUnclosed = await PelbeVanFinanceHelper.GetAccountBalance (Customerx.cosid);
            double rcpUnclosed = await PelbeVanInvoiceHelper.GetCustomerFinanceReceiptCreditSumAsync (Customerx.cosid);
            // Customerx.DueAmount is used as it stands after the load. Unlike LoadRewardData, this
            // method does not query the due again.
            invPay.spendableWallet = PelbeVanInvoiceHelper.ComputeSpendableWallet (_balUnclosed, Customerx.DueAmount, rcpUnclosed);
            invPay.walletBalance = PelbeVanInvoiceHelper.WalletBadgeOppositeLedger (_balUnclosed);
            if (invPay.XWallet && invPay.walletBalance < 0) {
                PelbeVanInvoiceHelper.SetDefaultPaymentTMethod (invPay);
            }
            UI.ShowUnclosed = true;
            UnclosedBillVis = true;
            UI.ActivatePayLater ();
            SetDefaultJson ();
        }


        /// <summary>
        /// Adds a restaurant menu item to the bill. The line's price is set from the item's selling
        /// price before ItemsMainToInvoiceData loads it. An item with children opens the child
        /// picker and stops there; any other item goes straight onto the bill. In both cases the
        /// bill is recalculated and the search text cleared.
        /// </summary>
        private async void RestItemSingleClick (ItemsMain obj)
        {
            if (obj == null) return;
            _InvoiceData.price = obj.SellingPrice;
            await PelbeVanInvoiceHelper.ItemsMainToInvoiceData (this, false, obj);
            if (obj.moredetails?.HasChild ?? false) {
                UI.ShowChild = true;
            }
            else {
                await PelbeVanInvoiceHelper.InvoiceDataToList (this);
            }
            inputchenge ();
            SearchTemp.SearchKey = "";
        }


        /// <summary>
        /// Adds the parent line prepared by RestItemSingleClick to the bill as it is, without
        /// choosing a child. The bill is then recalculated and the child picker hidden.
        /// </summary>
        private async Task SingleParentItemClick (object obj)
        {
            var itemid = _InvoiceData.uid;
            await PelbeVanInvoiceHelper.InvoiceDataToList (this);
            inputchenge ();
            UI.ShowChild = false;
        }


        /// <summary>
        /// Clicking a table first starts a new invoice through newinvoice with true. The table's
        /// reservation is then toggled and the seat selection rebuilt.
        /// </summary>
        private async void OnRestSeatSelected (SingleTable table)
        {
            PelbeVanInvoiceHelper.newinvoice (this, true);
            if (table.isReserved) {
                table.isReserved = false;
            }
            else {
                table.isReserved = true;
            }
            PelbeVanInvoiceHelper.selectedSeats (this, PelbevanPref._FloorList);
        }


        /// <summary>
        /// Opens a running order from a table. The order number, the orders table and Unknown mode
        /// are set for LoadInvoice, which loads with the RunningOrder name. The bill is then marked
        /// as converted from an order, the menu shown and the bill recalculated. The table argument
        /// is not read.
        /// </summary>
        private async Task OnRestActiveSeatSelected (SingleTable table, string orderNo)
        {
            InvoiceNo = orderNo;
            Table = "orders";
            BillMode = Constants.BillMode.Unknown;
            await LoadInvoice ("RunningOrder", false, true, false);
            convertedFromOrder = true;
            UI.ShowMenu = true;
            inputchenge ();
        }


        /// <summary>Variant code when present, otherwise the product code.</summary>
        private static string ResolveMultiCode(InvoiceData data)
        {
            // Example: VCode " V12 " gives "V12". A blank VCode with Code "P7 " gives "P7", and
            // when both are missing the result is "".
            var vcode = data.moreDetails.VCode?.Trim();
            if (!string.IsNullOrEmpty(vcode))
                return vcode;
            return data.Code?.Trim() ?? "";
        }


        /// <summary>
        /// Takes one unit off a grid line. MultiCode lines are left alone, and a quantity of 1 or
        /// less removes the line. On a saved line (NUE "edit" in any case) with EditItemNew set,
        /// the decrease goes through AddToDelete instead of changing qty; otherwise qty drops by
        /// one. ScheduleInvoiceRecalcAfterMutation is called afterwards.
        /// </summary>
        private async void OnQtyMinusClick (InvoiceData _InvoiceDataTemp)
        {
            if (_InvoiceDataTemp.moreDetails.MultiCode) {
                return;
            }
            if (_InvoiceDataTemp.qty <= 1) {
                PelbeVanInvoiceHelper.DeleteFromInvoiceData (this, _InvoiceDataTemp);
                return;
            }
            // qty >= 0 always holds here, because quantities of 1 or less returned above.
            if (SettingsModel._PelbevanSet.EditItemNew && _InvoiceDataTemp.NUE.ToLower () == "edit" && _InvoiceDataTemp.qty >= 0) {
                await AddToDelete (_InvoiceDataTemp);
            }
            else {
                _InvoiceDataTemp.qty--;
            }

            ScheduleInvoiceRecalcAfterMutation ();
        }

                /// <summary>
        /// Trading newspaper stream inferred from invoice prefix (A→2, B→3, D→4; else bill 1) when
        /// <see cref="cs.Orderfunction.SvDOrder"/> masters row has <c>BillMode=4</c> but <c>PrevMode</c> was not populated.
        /// </summary>
        public static Constants.BillMode InferTradingStreamFromInvoiceNo(string invoiceNo)
        {
            // A blank number gives Bill1.
            if (string.IsNullOrWhiteSpace(invoiceNo))
                return BillMode.Bill1;
            var t = invoiceNo.Trim();
            // The number must start with a letter followed by a digit. "A102" gives Bill2, "d45"
            // gives Bill4 after upper-casing and "C10" gives Bill1, while "AB12" and "7A" fail the
            // test and give Bill1.
            if (t.Length < 2 || !char.IsLetter(t[0]) || !char.IsDigit(t[1]))
                return BillMode.Bill1;
            return char.ToUpperInvariant(t[0]) switch
            {
                'A' => BillMode.Bill2,
                'B' => BillMode.Bill3,
                'D' => BillMode.Bill4,
                _ => BillMode.Bill1,
            };
        }


        /// <summary>
        /// Sync newspaper stream chips to <paramref name="stream"/> / <see cref="OrderT.PrevMode"/>.
        /// DB <c>BillMode</c> for these flows is <see cref="BillMode.PayLater"/> (4); that number is not Bill4.
        /// </summary>
        private bool ApplyPayLaterChipSelection(BillMode stream)
        {
            // Applies only to a PayLater bill, or to an edited bill whose posted mode was
            // PayLater. Otherwise the method returns false and nothing changes.
            if (BillMode != BillMode.PayLater && !(editing && _editingPostedBillMode == BillMode.PayLater))
                return false;
            if (Orderx != null)
                Orderx.PrevMode = stream;
            // The backing field is written directly, so the switch back to PayLater does not run
            // OnBillModeChange the way the BillMode setter would.
            if (BillMode != BillMode.PayLater)
                _Billmode = BillMode.PayLater;

            // Returns true after the chips and grid background are redrawn for the stream.
            ApplyPayLaterTradingStreamUi();
            return true;
        }


        /// <summary>
        /// Chips + grid backdrop strictly from stored trading stream (<see cref="OrderT.PrevMode"/>).
        /// Never uses shop <see cref="PelbevanSet.DefAcc"/> with guards — that was clobbering post-PayLater / JSON chrome.
        /// </summary>
        public void ApplyPayLaterTradingStreamUi()
        {
            // The stream comes from Orderx.PrevMode. When that is not a trading stream, it is
            // inferred from the invoice number prefix and written back to PrevMode when valid, so
            // the next call reads it directly. Any value that is still not a trading stream falls
            // back to Bill1.
            var stream = Orderx?.PrevMode ?? BillMode.Unknown;
            if (!IsTradingBillStreamMode(stream))
            {
                stream = InferTradingStreamFromInvoiceNo(InvoiceNo);
                if (Orderx != null && IsTradingBillStreamMode(stream) && stream != BillMode.Unknown)
                    Orderx.PrevMode = stream;
                else if (!IsTradingBillStreamMode(stream))
                    stream = BillMode.Bill1;
            }

            // The backing fields are set instead of the chkBill properties, because chkBill4's
            // setter changes BillMode. PropertyChanged for all four is raised after the switch.
            // Example: stream Bill3 gives a DodgerBlue background with only chkBill3 on.
            switch (stream)
            {
                case BillMode.Bill2:
                    UI.gridMainBackground = "Green";
                    _chkBill1 = false;
                    _chkBill2 = true;
                    _chkBill3 = false;
                    _chkBill4 = false;
                    break;
                case BillMode.Bill3:
                    UI.gridMainBackground = "DodgerBlue";
                    _chkBill1 = false;
                    _chkBill2 = false;
                    _chkBill3 = true;
                    _chkBill4 = false;
                    break;
                case BillMode.Bill4:
                    UI.gridMainBackground = "Purple";
                    _chkBill1 = false;
                    _chkBill2 = false;
                    _chkBill3 = false;
                    _chkBill4 = true;
                    break;
                default:
                    UI.gridMainBackground = "Transparent";
                    _chkBill1 = true;
                    _chkBill2 = false;
                    _chkBill3 = false;
                    _chkBill4 = false;
                    break;
            }
            OnPropertyChanged(nameof(chkBill1));
            OnPropertyChanged(nameof(chkBill2));
            OnPropertyChanged(nameof(chkBill3));
            OnPropertyChanged(nameof(chkBill4));
        }


        public bool PayLaterIsEdit
        {
            get
            {
                // Editing is allowed for every bill that is not PayLater, and for PayLater bills
                // only with the EditPayLater right.
                if (this.BillMode != BillMode.PayLater || PelbevanPref._accessLimit.sales.EditPayLater)
                    return true;
                else
                    return false;
            }
        }


        public Constants.BillMode BillMode
        {
            get { return _Billmode; }
            set
            {
                // Setting the same mode again does not rerun OnBillModeChange, but it still makes
                // the trading-stream chips match the mode.
                if (_Billmode == value)
                {
                    EnsureTradingBillRowChipsMatchBillMode();
                    return;
                }

                // A new mode is stored before OnBillModeChange runs, so that method reads the new
                // value.
                _Billmode = value;
                OnBillModeChange();
            }
        }


        public string PrevReturnAmount
        {
            get => _PrevReturnAmount; set
            {
                // Equal strings return early, so no PropertyChanged is raised for a repeated
                // value.
                if (_PrevReturnAmount == value) return;
                _PrevReturnAmount = value;
                OnPropertyChanged(nameof(PrevReturnAmount));
            }
        }


        public double txtTotalPaid
        {
            get => _txtTotalPaid; set
            {
                // Exact double equality skips a repeated value. Any change also raises
                // txtReturnBalance, which depends on this amount.
                if (_txtTotalPaid == value) return;
                _txtTotalPaid = value;
                OnPropertyChanged(nameof(txtTotalPaid));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }


        /// <summary>True after <see cref="Orderfunction.EnsurePrevInvoiceReferencesResolved"/> has loaded prior-bill data for return screens (avoids re-query loops).</summary>
        [JsonIgnore]
        public bool ReturnPrevPaidResolved
        {
            get => _returnPrevPaidResolved;
            set
            {
                if (_returnPrevPaidResolved == value) return;
                _returnPrevPaidResolved = value;
                OnPropertyChanged(nameof(ReturnPrevPaidResolved));
            }
        }


        /// <summary>
        /// Lines on this exchange-out bill still tagged <c>exchInBillNo</c> (not yet updated to this invoice). Older saves may keep 0 while the source sale is already linked — refunds still reduce prior-paid balance.
        /// Ignored in JSON (HTTP) so it is not stored on bills.
        /// </summary>
        [JsonIgnore]
        public double ReturnExchangeCredit
        {
            get => _returnExchangeCredit;
            set
            {
                if (_returnExchangeCredit == value) return;
                _returnExchangeCredit = value;
                OnPropertyChanged(nameof(ReturnExchangeCredit));
            }
        }


        public double txtPrevInvValue
        {
            get => _txtPrevInvValue; set
            {
                if (_txtPrevInvValue == value) return;
                _txtPrevInvValue = value;
                OnPropertyChanged(nameof(txtPrevInvValue));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }

        public double txtAlreadyReturnAmt
        {
            get => _txtAlreadyReturnAmt; set
            {
                if (_txtAlreadyReturnAmt == value) return;
                _txtAlreadyReturnAmt = value;
                OnPropertyChanged(nameof(txtAlreadyReturnAmt));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }

        public double txtAlreadyRefundedAmt
        {
            get => _txtAlreadyRefundedAmt; set
            {
                if (_txtAlreadyRefundedAmt == value) return;
                _txtAlreadyRefundedAmt = value;
                OnPropertyChanged(nameof(txtAlreadyRefundedAmt));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }

        public double txtReturnBal
        {
            get => _txtReturnBal; set
            {
                if (_txtReturnBal == value) return;
                _txtReturnBal = value;
                OnPropertyChanged(nameof(txtReturnBal));
                OnPropertyChanged(nameof(txtReturnBalance));
            }
        }


        /// <summary>
        /// Return balance after removing the part of the previous bill that neither cash nor
        /// earlier returns have covered. Example: previous bill 1000, paid 600, refunded 100,
        /// already returned 200, return balance 500. Cash from this bill is 500, the uncovered
        /// prior value is 1000 - 500 - 200 = 300, and the result is 500 - 300 = 200. Both
        /// intermediate values are floored at 0, and the result is rounded to four decimals.
        /// </summary>
        public double txtReturnBalance
        {
            get
            {
                // Cash recognised from this bill = receipts − refunds (not A/C inv-ret receipt).
                var cashFromThisBill = System.Math.Max(0, _txtTotalPaid - _txtAlreadyRefundedAmt);
                var unrecognizedPrior = System.Math.Max(0,
                    _txtPrevInvValue - cashFromThisBill - _txtAlreadyReturnAmt);
                return System.Math.Round(_txtReturnBal - unrecognizedPrior, 4);
            }
        }


        /// <summary>
        /// Template names offered for the current mode, taken from the settings lists. Bill1,
        /// Exchange and the POS, tab, pay-later and running-order modes all share BillList1. Bill2
        /// to Bill4 each have their own list, InterBranch offers only "InterBranch", job cards read
        /// their own card, and any other mode offers nothing.
        /// </summary>
        public IEnumerable<string> BillJsonList => BillMode switch
        {
            BillMode.Estimate => _PelbevanSet.EstimateList.Select(x => x.Name),
            BillMode.SalesOrder => _PelbevanSet.OrderFormList.Select(x => x.Name),
            BillMode.Bill1 or BillMode.Exchange => _PelbevanSet.BillList1.Select(x => x.Name),
            BillMode.PosBill or BillMode.PayLater or BillMode.TabBill => _PelbevanSet.BillList1.Select(x => x.Name),
            BillMode.PosOrder or BillMode.TabOrder or BillMode.RunningOrder => _PelbevanSet.BillList1.Select(x => x.Name),
            BillMode.Return => _PelbevanSet.ReturnFormList.Select(x => x.Name),
            BillMode.Bill2 => _PelbevanSet.BillList2.Select(x => x.Name),
            BillMode.Bill3 => _PelbevanSet.BillList3.Select(x => x.Name),
            BillMode.Bill4 => _PelbevanSet.BillList4.Select(x => x.Name),
            BillMode.InterBranch => ["InterBranch"],
            BillMode.JobCard => JobCardBillJsonList(),
            _ => Enumerable.Empty<string>()
        };


        /// <summary>
        /// The job card template kind follows the current Table through JobCardKindForTable.
        /// </summary>
        [JsonIgnore]
        public BillFormatHelper.JobCardFormatKind JobCardFormatKind => BillFormatHelper.JobCardKindForTable(Table);


        /// <summary>PrintFormat1/2/3 from JOB_CARD (never reuse Estimate 1st 1st for Sale).</summary>
        [JsonIgnore]
        public string JobCardPrintFormat => (JobCardFormatKind switch
        {
            BillFormatHelper.JobCardFormatKind.Estimate => _jobCard?.JobCardMd?.PrintFormatEst,
            BillFormatHelper.JobCardFormatKind.Order => _jobCard?.JobCardMd?.PrintFormatOrder,
            _ => _jobCard?.JobCardMd?.PrintFormatSale,
        })?.Trim() ?? "";


        /// <summary>First candidate that matches this order’s job card bill list (exact or stem-equivalent).</summary>
        public string MatchJobCardTemplate(params string[] candidates)
            => MatchJobCardTemplateFor(JobCardFormatKind, candidates);


        /// <summary>
        /// Picks a template name from the job card's list for a kind. Preferences are the non-blank
        /// candidates, trimmed and tried in order. For each one an exact case-insensitive match
        /// wins, then a TemplateStem match, before the next candidate is tried. With no match, the
        /// entry whose stem equals the kind's default template is used, else the first entry. With
        /// an empty list, the first preference, or else the default name, is returned unchecked.
        /// Example: list "Invoice", "Receipt" and candidates "", "receipt" give "Receipt".
        /// </summary>
        public string MatchJobCardTemplateFor(BillFormatHelper.JobCardFormatKind kind, params string[] candidates)
        {
            var available = JobCardBillJsonList(kind);
            var preferences = candidates
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList();

            var fallbackName = BillFormatHelper.JobCardDefaultTemplate(kind);
            if (available.Count == 0)
                return preferences.FirstOrDefault() ?? fallbackName;

            foreach (var pref in preferences)
            {
                var exact = available.FirstOrDefault(x => string.Equals(x, pref, StringComparison.OrdinalIgnoreCase));
                if (exact != null) return exact;

                var stem = BillFormatHelper.TemplateStem(pref);
                var byStem = available.FirstOrDefault(x =>
                    string.Equals(BillFormatHelper.TemplateStem(x), stem, StringComparison.OrdinalIgnoreCase));
                if (byStem != null) return byStem;
            }

            return available.FirstOrDefault(x =>
                    string.Equals(BillFormatHelper.TemplateStem(x), fallbackName, StringComparison.OrdinalIgnoreCase))
                ?? available.First();
        }


        /// <summary>Align <see cref="BillFormat"/> with this order’s job card template list (not Estimate).</summary>
        public void NormalizeJobCardBillFormat(string preferred = null)
        {
            // BillJsonList is raised first, so bindings refresh the template list before
            // BillFormat changes. The preference order is the given name, the order's saved
            // BillJson, the job card's print format for this kind and then the current format.
            OnPropertyChanged(nameof(BillJsonList));
            BillFormat = MatchJobCardTemplate(preferred, Orderx?.BillJson, JobCardPrintFormat, BillFormat);
        }


        /// <summary>
        /// Uses the kind derived from the current Table.
        /// </summary>
        private List<string> JobCardBillJsonList()
            => JobCardBillJsonList(JobCardFormatKind);


        /// <summary>
        /// Reads the job card's print formats for a kind, reloading them through LoadPrintFormats
        /// on every call. Blanks are dropped, the rest trimmed and case-insensitive duplicates
        /// removed, keeping the first spelling: " A4 ", "a4" and "" give the single entry "A4".
        /// When no job card is loaded or the list ends up empty, JobCardFormatsFor supplies the
        /// names.
        /// </summary>
        private List<string> JobCardBillJsonList(BillFormatHelper.JobCardFormatKind kind)
        {
            var jc = _jobCard?.JobCardMd;
            if (jc != null)
            {
                jc.LoadPrintFormats(jc);
                var list = kind switch
                {
                    BillFormatHelper.JobCardFormatKind.Estimate => jc.PrintFormatsEst,
                    BillFormatHelper.JobCardFormatKind.Order => jc.PrintFormatsOrder,
                    _ => jc.PrintFormatsSale,
                };
                var formats = list
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (formats.Count > 0)
                    return formats;
            }

            return JobCardFormatsFor(kind);
        }

        /// <summary>
        /// Sets the printer and bill format for a POS order. The printer is BillPrinter1. When that
        /// is empty, the first template name containing "PDF" in any case is used, else the first
        /// template; with no templates the printer stays empty.
        /// </summary>
        public void LoadBillFormatPosOrder()
        {
            PrinterName = _PelbevanSet.BillPrinter1;
            if (string.IsNullOrEmpty(PrinterName))
                if (BillJsonList?.Any() ?? false)
                    PrinterName = BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
            SetBillFormatPosOrder();
        }


        /// <summary>
        /// Chooses the format from BillList1: the entry marked IsDefault, else billform1, else the
        /// first entry; with none, BillFormat keeps its value. A mode that offers no templates is
        /// switched to PosBill. SetDefaultJson runs last and, on a bill that is not being edited,
        /// chooses the printer and format again for the resulting mode.
        /// </summary>
        public void SetBillFormatPosOrder()
        {

            if (_PelbevanSet.BillList1.Where(x => x.IsDefault).Any())
            {
                BillFormat = _PelbevanSet.BillList1.Where(x => x.IsDefault).First().Name;
            }
            else if (!string.IsNullOrEmpty(_PelbevanSet.billform1))
            {
                BillFormat = _PelbevanSet.billform1;
            }
            else if (_PelbevanSet.BillList1.Any())
            {
                BillFormat = _PelbevanSet.BillList1.First().Name;
            }
            if ((BillJsonList?.Count() ?? 0) == 0)
            {
                BillMode = BillMode.PosBill;
            }

            SetDefaultJson();
        }

        /// <summary>
        /// Checkbox for the fourth trading stream. Checking it switches BillMode to Bill4. Checking
        /// it again while the mode has moved elsewhere also switches back, except on an edited bill
        /// posted in a non-trading mode. Unchecking leaves BillMode alone, and when all four boxes
        /// end up off chkBill1 is turned back on, so one stream is always checked.
        /// </summary>
        public bool chkBill4
        {
            get
            {
                return _chkBill4;
            }
            set
            {
                if (_chkBill4 == value)
                {
                    if (value && BillMode != BillMode.Bill4)
                    {
                        if (editing && _editingPostedBillMode.HasValue
                            && !IsTradingBillStreamMode(_editingPostedBillMode.Value))
                        {
                            return;
                        }
                        BillMode = BillMode.Bill4;
                    }
                    return;
                }
                _chkBill4 = value;
                if (_chkBill4)
                {
                    BillMode = BillMode.Bill4;
                    OnBillModeChange();
                }
                if (!_chkBill1 && !_chkBill2 && !_chkBill3 && !_chkBill4)
                {
                    chkBill1 = true;
                }
            }
        }


        /// <summary>
        /// Chooses the printer and print format for the current mode on a bill that is not being
        /// edited; an edited bill keeps the ones it loaded. For most modes the printer is the
        /// mode's printer setting, falling back to the first template containing "PDF" and then to
        /// the first template. The format is the list entry marked IsDefault, else the saved format
        /// name, else the first entry. Modes not handled below change nothing.
        /// </summary>
        public void SetDefaultJson()
        {
            // Printers are loaded only when the list is still empty.
            if (!AvailablePrinters.Any())
                LoadPrinters();

            // Raised before the editing check, so the template list also refreshes for edited
            // bills.
            OnPropertyChanged("BillJsonList");

            if (editing) // nag load ang recent json sa posted invoice
                return;

            // Estimates use EstimatePrinter and the estimate template list, and fall back to
            // "Estimate" when nothing else is set.
            if (BillMode == BillMode.Estimate)
            {
                PrinterName = _PelbevanSet.EstimatePrinter;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
                if (_PelbevanSet.EstimateList.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.EstimateList.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.Estform))
                {
                    this.BillFormat = _PelbevanSet.Estform;
                }
                else if (_PelbevanSet.EstimateList.Any())
                {
                    this.BillFormat = _PelbevanSet.EstimateList.First().Name;
                }
                else
                {
                    this.BillFormat = "Estimate";
                }
            }
            else if (BillMode == BillMode.SalesOrder)
            {
                // Sales orders print on BillPrinter1 but choose from the order form list, falling
                // back to "Order".
                PrinterName = _PelbevanSet.BillPrinter1;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }

                if (_PelbevanSet.OrderFormList.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.OrderFormList.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.Orderform))
                {
                    this.BillFormat = _PelbevanSet.Orderform;
                }
                else if (_PelbevanSet.OrderFormList.Any())
                {
                    this.BillFormat = _PelbevanSet.OrderFormList.First().Name;
                }
                else
                {
                    this.BillFormat = "Order";
                }
            }
            else if (BillMode == BillMode.PosOrder 
                || BillMode == BillMode.TabOrder
                || BillMode == BillMode.RunningOrder)
            {
                // POS, tab and running orders always use the fixed "Order" format and leave the
                // printer as it is.
                this.BillFormat = "Order";
            }
            else if (BillMode == BillMode.Bill1
                || BillMode == BillMode.PosBill
                || BillMode == BillMode.PayLater
                || BillMode == BillMode.TabBill
                || BillMode == BillMode.Exchange)
            {
                // An unset BillPrinter1 falls back to the PDF entry, else the first, of the
                // mode's template list (BillList1); with no templates it stays empty.
                PrinterName = _PelbevanSet.BillPrinter1;
                if (string.IsNullOrEmpty(PrinterName))
                {
                    if (BillJsonList?.Any() ?? false)
                    {
                        PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                    }
                }
                // When BillList1 has no default, no billform1 and no entries, BillFormat keeps its
                // previous value for these modes.
                if (_PelbevanSet.BillList1.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.BillList1.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.billform1))
                {
                    this.BillFormat = _PelbevanSet.billform1;
                }
                else if (_PelbevanSet.BillList1.Any())
                {
                    this.BillFormat = _PelbevanSet.BillList1.First().Name;
                }
            }
            else if (BillMode == BillMode.Bill2)
            {
                // Bill2, Bill3 and Bill4 follow the same steps with their own printer setting,
                // template list and saved format name.
                PrinterName = _PelbevanSet.BillPrinter2;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
                if (_PelbevanSet.BillList2.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.BillList2.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.billform2))
                {
                    this.BillFormat = _PelbevanSet.billform2;
                }
                else if (_PelbevanSet.BillList2.Any())
                {
                    this.BillFormat = _PelbevanSet.BillList2.First().Name;
                }
            }
            else if (BillMode == BillMode.Bill3)
            {
                PrinterName = _PelbevanSet.BillPrinter3;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
                if (_PelbevanSet.BillList3.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.BillList3.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.billform3))
                {
                    this.BillFormat = _PelbevanSet.billform3;
                }
                else if (_PelbevanSet.BillList3.Any())
                {
                    this.BillFormat = _PelbevanSet.BillList3.First().Name;
                }
            }
            else if (BillMode == BillMode.Bill4)
            {
                PrinterName = _PelbevanSet.BillPrinter4;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }
                if (_PelbevanSet.BillList4.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.BillList4.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.billform4))
                {
                    this.BillFormat = _PelbevanSet.billform4;
                }
                else if (_PelbevanSet.BillList4.Any())
                {
                    this.BillFormat = _PelbevanSet.BillList4.First().Name;
                }
            }
            else if (BillMode == BillMode.Return)
            {
                // Returns print on BillPrinter1 with the return form list. Without any return
                // template the format stays as it was.
                PrinterName = _PelbevanSet.BillPrinter1;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }

                if (_PelbevanSet.ReturnFormList.Where(x => x.IsDefault).Any())
                {
                    this.BillFormat = _PelbevanSet.ReturnFormList.Where(x => x.IsDefault).First().Name;
                }
                else if (!string.IsNullOrEmpty(_PelbevanSet.Returnform))
                {
                    this.BillFormat = _PelbevanSet.Returnform;
                }
                else if (_PelbevanSet.ReturnFormList.Any())
                {
                    this.BillFormat = _PelbevanSet.ReturnFormList.First().Name;
                }
            }
            else if (BillMode == BillMode.InterBranch)
            {
                // Inter-branch bills always use the "InterBranch" format.
                PrinterName = _PelbevanSet.BillPrinter1;
                if (string.IsNullOrEmpty(PrinterName) && BillJsonList.Any())
                {
                    PrinterName = this.BillJsonList.Any(x => x.ToUpper().Contains("PDF")) ? BillJsonList.First(x => x.ToUpper().Contains("PDF")) : BillJsonList.First();
                }

                BillFormat = "InterBranch";
            }
        }

      /// <summary>
      /// Runs while a card-terminal payment is being cancelled. One last status check decides
      /// between saving the bill and undoing the payment state. txnDateTime and merchantTxnId
      /// identify the transaction in that check, and merchantTxnId is also shown to the user after
      /// a cancel.
      /// </summary>
      private async Task CancelPosPayAsync(InvoiceMainDatas inv, string txnDateTime, string merchantTxnId)
          {
            invPay.PosPayStatus = "Checking the terminal one last time…";

            // Final terminal check: if the payment went through while cancelling,
            // the bill is saved so the customer is not charged twice.
            PaytmPosResult final = null;
            try
            {
              // The final check has its own ten-second timeout, independent of the cancelled
              // payment token. Any failure, including a timeout, leaves final null and counts as
              // not approved.
              using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
              final = await PaytmPosApiClient.CheckStatusAsync(
                SettingsModel._PelbevanSet.PaytmMID,
                 SettingsModel._PelbevanSet.PaytmPosId,
                txnDateTime,
                merchantTxnId,
                SettingsModel._PelbevanSet.PaytmKey,
                SettingsModel._PelbevanSet.PaytmURL,
                SettingsModel._PelbevanSet.PaytmClientId,
                cts.Token).ConfigureAwait(true);
            }
            catch { }

              // Only an explicit Success result saves the bill through OnPosPayApproved. A null
              // result goes to the cancel branch.
              if (final?.Success == true)
              {
                await OnPosPayApproved(inv, final).ConfigureAwait(true);

                MessageBox2.GetService().ShowN(
                  "The payment had already gone through on the Paytm terminal, " +
                  "so the bill was saved.", "Paytm POS", 5);
          } else {
            // Cancel branch: polling, status and card selection are cleared, the payment is marked
            // inactive and the dialog closed, with errors from closing it ignored.
            invPay.PosPayPolling = false;
            invPay.PosPayStatus = "";
            invPay.XCard = false;
            _posPayActive = false;
            try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); } catch { }

            MessageBox2.GetService().ShowN(
              "Cancelled in PelbeVan. If a payment prompt is still showing on the Paytm " +
              "terminal, cancel it on the device. (Paytm ref: " +
              $"{merchantTxnId})", "Paytm POS", 5);
          }
      }


      /// <summary>
      /// Records an approved terminal payment on the bill and saves it. The dialog is closed before
      /// the save, and errors from closing it are ignored. The card name is the card scheme, or the
      /// payment method when no scheme came back. The masked card number is copied only when
      /// present. Card is then made the only payment method, and the bill is saved through
      /// PaySaveInvoice.
      /// </summary>
      private async Task OnPosPayApproved(InvoiceMainDatas inv, PaytmPosResult r)
  {
    invPay.PosPayStatus = "Payment approved!";
    invPay.PosPayPolling = false;
    _posPayActive = false;
    try { PelbeVanInvoiceHelper2.GetService().ClosePosPayDialog(); } catch { }

    // The terminal's reference becomes the transaction number.
    invPay.TrxNo = r.Reference;

    string cardType = !string.IsNullOrWhiteSpace(r.CardScheme) ? r.CardScheme : r.PayMethod;
    if (!string.IsNullOrWhiteSpace(cardType))
      invPay.CardName = cardType;

    if (!string.IsNullOrWhiteSpace(r.MaskedCardNo))
      invPay.CardNo = r.MaskedCardNo;

    invPay.TrxDate = DateTime.Now;
    invPay.MakeSureOnlyOneSelected(PaymentType.Card);

    await PelbeVanInvoiceHelper.PaySaveInvoice(inv, true, inv.BillMode).ConfigureAwait(true);
  }

      /// <summary>
      /// Cancels one unit of an order line. If the bill already holds a cancel line matching it,
      /// that line goes one further negative, the source line goes down by one, and the last cancel
      /// record for the item is updated. Otherwise a copy of the line is logged through
      /// AddToCanceledList and, when accepted, added as a new cancel line of qty -1 and price 0.
      /// Example: a line of 3 cancelled twice ends at 1, with one cancel line of -2 and a record of
      /// cancelled 2, current 1.
      /// </summary>
      public async Task CancelOrderItemQty(InvoiceData _InvoiceDataTemp)
      {
        var _InvoiceData = Data.FirstOrDefault(i => MatchesCartLineForCancelMerge(i, _InvoiceDataTemp));
        if (_InvoiceData != null)
        {
          _InvoiceData.qty -= 1;
          _InvoiceDataTemp.qty -= 1;

          // Only the most recent cancel record for the item uid is updated. Its cancelledQty is
          // the absolute value of the cancel line's quantity.
          var _CancelOrderItem = Orderx?.CancelItems?.LastOrDefault(c => c.uid == _InvoiceDataTemp.uid);
          if (_CancelOrderItem != null)
          {
            _CancelOrderItem.cancelledQty = Math.Abs(_InvoiceData.qty);
            _CancelOrderItem.currentQty = _InvoiceDataTemp.qty;
          }
        }
        else
        {
          // The copy, not the source line, becomes the cancel line. When AddToCanceledList returns
          // false, nothing changes.
          var _InvoiceData1 = _InvoiceDataTemp.ShallowCopy(); 

          if (await PelbeVanInvoiceHelper.AddToCanceledList(this, _InvoiceData1))
          {
            var _CancelOrderItem = Orderx?.CancelItems?.LastOrDefault(c => c.uid == _InvoiceDataTemp.uid);
            if (_CancelOrderItem != null)
            {
              _CancelOrderItem.cancelledQty = 1;
              // currentQty is computed before the source line is decremented, so both end up at
              // the same value.
              _CancelOrderItem.currentQty = _InvoiceDataTemp.qty - 1;
            }

            // The cancel line gets a new uniqid and NUE "delete1", is marked cancelled, deletable
            // and not part of the running order, and carries qty -1 at price 0.
            _InvoiceData1.uniqid = Guid.NewGuid().ToString("N");
            _InvoiceData1.NUE = "delete1";
            _InvoiceData1.CancelOrder = true;
            _InvoiceData1.IsDeletableItem = true;
            _InvoiceData1.RunningOrder = false;
            _InvoiceData1.qty = -1;
            _InvoiceData1.price = 0; 
            _InvoiceDataTemp.qty -= 1;
            // AddData(true) adds the line held in _InvoiceData, so the cancel line is placed there
            // first.
            this._InvoiceData = _InvoiceData1;
            await this.AddData(true);
            _InvoiceData1 = null;
          }
        }
        
      }


        /// <summary>
        /// Reloads the shared item-location setting from disk. When it is on, the billing location
        /// list is built from every local location that is not in-house, the selected location is
        /// synced from settings, the three bound properties are raised and the selection is
        /// applied. The steps are the same as in ApplyBillingLocationCatalogFromSettingsAsync.
        /// </summary>
        public async Task InvDatasProcess()
    {
      SettingsModel.RefreshSameItemLocationFromDisk();

      if (SettingsModel._PelbevanSet.UseSameItemLocation)
      {
        await PelbeVanInvoiceHelper.EnsureBillingLocationCatalogLoadedAsync();
        // Missing location data gives an empty list rather than null.
        _billingLocationList = ItemsModel._locationList?.LocalLocations?
          .Where(x => !x.IsInhouse).ToList() ?? new List<ItemsModel.LocationModel>();
        SyncSelectedBillingLocationFromSettings();
        OnPropertyChanged(nameof(BillingLocationList));
        OnPropertyChanged(nameof(SelectedBillingLocationId));
        OnPropertyChanged(nameof(SameItemLocationEnabled));
        await ApplySelectedBillingLocationAsync();
      }
    }

        /// <summary>
        /// Settings-driven default for the <b>Bill to</b> cache: when <c>UseSameItemLocation</c> is on, every
        /// non-inhouse row in <see cref="ItemsModel.LocationListModel.LocalLocations"/> becomes a billing location.
        /// </summary>
        public async Task ApplyBillingLocationCatalogFromSettingsAsync()
        {
            // The setting is re-read from disk on each call, so a change made elsewhere is picked
            // up. With the setting off, the list is left as it was.
            SettingsModel.RefreshSameItemLocationFromDisk();
            if (!SettingsModel._PelbevanSet.UseSameItemLocation)
                return;

            await PelbeVanInvoiceHelper.EnsureBillingLocationCatalogLoadedAsync();

            _billingLocationList = ItemsModel._locationList?.LocalLocations?
                .Where(x => !x.IsInhouse)
                .ToList()
                ?? new List<ItemsModel.LocationModel>();

            SyncSelectedBillingLocationFromSettings();
            OnPropertyChanged(nameof(BillingLocationList));
            OnPropertyChanged(nameof(SelectedBillingLocationId));
            OnPropertyChanged(nameof(SameItemLocationEnabled));
            await ApplySelectedBillingLocationAsync();
        }


        /// <summary>
        /// Follows the same steps as CancelOrderItemQty. One unit of a line is cancelled, either by
        /// deepening the matching cancel line and updating the last cancel record, or by logging a
        /// copy and adding it as a new cancel line of qty -1 at price 0. The method returns early
        /// when AddToCanceledList refuses the copy, leaving every quantity unchanged.
        /// </summary>
        public async Task CancelSingleQuantityAsync(InvoiceData _InvoiceDataTemp)
        {
            var existing = Data.FirstOrDefault(x => MatchesCartLineForCancelMerge(x, _InvoiceDataTemp));
            if (existing != null)
            {
                existing.qty--;
                _InvoiceDataTemp.qty--;
                var cancelItem = Orderx?.CancelItems?.LastOrDefault(x => x.uid == _InvoiceDataTemp.uid);
                if (cancelItem != null)
                {
                    cancelItem.cancelledQty = Math.Abs(existing.qty);
                    cancelItem.currentQty = _InvoiceDataTemp.qty;
                }
                return;
            }

            var cancelled = _InvoiceDataTemp.ShallowCopy();
            if (!await PelbeVanInvoiceHelper.AddToCanceledList(this, cancelled))
                return;

            var lastCancelItem = Orderx?.CancelItems?.LastOrDefault(x => x.uid == _InvoiceDataTemp.uid);
            if (lastCancelItem != null)
            {
                lastCancelItem.cancelledQty = 1;
                lastCancelItem.currentQty = _InvoiceDataTemp.qty - 1;
            }

            cancelled.uniqid = Guid.NewGuid().ToString("N");
            cancelled.NUE = "delete1";
            cancelled.CancelOrder = true;
            cancelled.IsDeletableItem = true;
            cancelled.RunningOrder = false;
            cancelled.qty = -1;
            cancelled.price = 0;
            _InvoiceDataTemp.qty--;
            _InvoiceData = cancelled;
            await AddData(true);
        }

        /// <summary>
        /// Loads a saved bill into this one for editing, converting or merging. The method picks
        /// the table from the mode and order name, builds the mode and invoicetype filters and
        /// resolves the stored invoice number. It then restores the header JSON, streams the rows
        /// into lines while recording their previous stock effect, attaches any job card and
        /// restores the payment state. A merge load (mergeRowIds) only appends the listed rows. A
        /// generation check follows each await, so an older load stops once a newer one starts.
        /// </summary>
        public async Task LoadInvoiceData(string explicitInvoiceNo = "",string order="",bool newInvoice=false,
            Constants.BillMode billMode=Constants.BillMode.Unknown, string BillFormat = "", bool converting=false,
           List<int>? mergeRowIds = null,
            Dictionary<string, double>? convertLineQty = null,bool _deleteConvert=false,bool bookEdit=false)
        {
            bool mergeLoad = mergeRowIds != null && mergeRowIds.Count > 0;
            // A load already in progress makes this call return at once, so a second click does
            // not start a parallel load.
            if (InvoiceLoading) return;
            // Only apply quantity limits on a real line Convert; merge loads keep the stored quantities.
            Dictionary<string, double>? stockConvertLimits =
                converting && !mergeLoad ? ConvertLineQty : null;
            // lineOrdinal counts occurrences per item id, so NextLineKey can tell two lines of the
            // same item apart when their conversion caps are looked up.
            Dictionary<string, int> lineOrdinal = new(StringComparer.Ordinal);
            // ConvertLineQty was captured just above and is now cleared, so the caps apply to this
            // load only.
            ConvertLineQty = null;
            // Each load takes a new generation number. An await that returns after a newer load
            // has begun sees a different value and returns before changing anything.
            int loadGen = ++_loadGeneration;
            InvoiceLoading = true;
            // The number to load is the explicit one, trimmed, or else the current InvoiceNo,
            // trimmed.
            string loadIdForSql = string.IsNullOrWhiteSpace(explicitInvoiceNo)
                ? (InvoiceNo ?? "").Trim()
                : explicitInvoiceNo.Trim();
            string invoiceNoFallback = loadIdForSql;
            // Table, mode and format are saved before the bill is reset, because newinvoice or
            // Dispose clears them; they are put back right afterwards.
            string previousTable = Table;
            Constants.BillMode billModeSnapshot = BillMode;
            string? billFormatSnapshot = this.BillFormat;
            bool toWalletLoaded = false;
            try
            {
            if (!mergeLoad)
            {
                // A new-invoice load starts from a fresh bill; otherwise Dispose clears the
                // current one.
                if (newInvoice) await PelbeVanInvoiceHelper.newinvoice(this,false,false);
                else
                {
                    Dispose();
                }
                // The bill is marked as edited and the saved number, table, mode and format are
                // restored. The restored mode is also recorded as the posted mode until the first
                // row says otherwise.
                editing = true;
                InvoiceNo = invoiceNoFallback;
                Table = previousTable;
                BillMode = billModeSnapshot;
                _editingPostedBillMode = BillMode;
                this.BillFormat = billFormatSnapshot;
                UI.LockSalesButtons=false;
                convertedFromOrder = converting;
                deleteConvert = _deleteConvert;
            }
            var table = string.Empty;
            table = Table;

            // A running order is always read from orders and marks the bill as a running order.
            if (order == "RunningOrder")
            {
                table = "orders";
                RunningOrder = true;
            }
         

            // Later rules win. Estimates read from estimate and returns from sales_items, and then
            // the order name can still move the load to orders ("BookOrder", "SalesOrder") or to
            // sales_items ("BookSale").
            if (BillMode == Constants.BillMode.Estimate) table = "estimate";
            if (BillMode == Constants.BillMode.Return) table = "sales_items";

            if (order == "BookOrder" || order=="SalesOrder")
            {
                table = "orders";
            }
            else if(order == "BookSale")
            {
                table = "sales_items";
            }
            // The temp table is treated like an unset table; PIN loads never read from temp.
            if (string.Equals(table, "sales_items_temp", StringComparison.OrdinalIgnoreCase)
                || (PinExistingInvoiceNo && string.IsNullOrWhiteSpace(table)))
            {
                // A temp table, or no table on a pinned number, is replaced by the posted table
                // for the current mode.
                var postedFallback = TradingDocumentPostedTable(BillMode);
                table = postedFallback;
            }
            // If the posted-table lookup still gives the temp table on a pinned number,
            // sales_items is used instead.
            if (PinExistingInvoiceNo && string.Equals(table, "sales_items_temp", StringComparison.OrdinalIgnoreCase))
            {
                table = "sales_items";
            }

            // With no table nothing is read, but the payment and button steps after this block
            // still run.
            if (!string.IsNullOrEmpty(table))
            {
                string mode = "";
                string invoicetype = "";

               
                    // A pinned or explicit number is a direct lookup and bypasses the mode filters
                    // below.
                    bool doPinLoad =
                        PinExistingInvoiceNo
                        || !string.IsNullOrWhiteSpace(explicitInvoiceNo);
                    if (doPinLoad)
                    {
                        // PIN loads keep only to the return or bill side of the number (a bill and
                        // a return share numbers) and drop rows whose refinvoice marks them deleted.
                        string side = BillMode == Constants.BillMode.Return ? "= 'Return'" : "!= 'Return'";
                        mode = $" AND COALESCE(`mode`,'') {side} ";
                        invoicetype = $" AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(`invoicetype`,'') {side} ";
                    }
                    else if (converting)
                    {
                        // Convert from Order: source mode may be ConvertedSales, JobCard, etc. — do not filter orders by mode.
                        mode = "";
                        // Converting keeps every mode but still drops rows whose refinvoice marks
                        // them as deleted.
                        invoicetype = " AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ";
                    }
                    else if (table == "estimate")
                    {
                        // Estimate loads accept the listed estimate-family modes and TabBill.
                        mode = $" AND (`mode` IN ('Estimate', 'Converted', 'ConvertedSales', 'BookEst', 'JobCard') OR `mode` = 'TabBill') ";
                        invoicetype = $" AND (`invoicetype` IN ('Estimate', 'Converted', 'ConvertedSales', 'BookEst', 'JobCard') OR `invoicetype` = 'TabBill') " +
                            $"AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                    }
                    else if (BillMode != Constants.BillMode.Unknown)
                    {
                        // Bill1 also accepts PosBill and TabBill rows, and its invoicetype filter
                        // also allows Converted.
                        if (BillMode == Constants.BillMode.Bill1)
                        {
                            mode = $" AND (`mode` = 'Bill1' OR `mode` = 'PosBill' OR `mode` = 'TabBill') ";
                            invoicetype = $" AND (`invoicetype` = 'Bill1' OR `invoicetype` = 'PosBill' OR `invoicetype` = 'TabBill' OR `invoicetype` = 'Converted') " +
                                $"AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                        }
                        else
                        {
                            // Other modes filter on their own enum name plus TabBill. An Unknown
                            // mode applies no filter at all.
                            mode = $" AND (`mode` = '{BillMode}'  or `mode` = 'TabBill') ";
                            invoicetype = $" AND (`invoicetype` = '{BillMode}' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') " +
                                $"AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                        }
                    }
                    var invEsc = PelbeVanDb.MEs(loadIdForSql);

                    // The stored number can differ from the requested one, for example in spacing.
                    // The resolver looks it up with the same invoicetype filter.
                    var storedInvNo = await ResolveStoredInvoiceNoForLoadAsync(table, loadIdForSql, invoicetype, doPinLoad);
                    // Store the DB's original InvoiceNo (untrimmed when available); the trimmed form
                    // used for matching is kept in `invEsc`.
                    if (loadGen != _loadGeneration) return;
                    // Reached only when no newer load began during the lookup. The stored number
                    // is remembered as found, and when it differs from the requested one, later
                    // queries and InvoiceNo switch to its trimmed form.
                    OriginalUntrimmedInvoiceNo = storedInvNo;
                    if (!string.IsNullOrWhiteSpace(storedInvNo)
                        && !string.Equals(storedInvNo, loadIdForSql, StringComparison.Ordinal))
                    {
                        loadIdForSql = storedInvNo.Trim();
                        invoiceNoFallback = loadIdForSql;
                        InvoiceNo = loadIdForSql;
                        invEsc = PelbeVanDb.MEs(loadIdForSql);
                    }

                    // When resolution found the stored row, key data SQL on that exact string.
                    var resolvedTradingInvoiceKey =
                        !string.IsNullOrWhiteSpace(OriginalUntrimmedInvoiceNo)
                            ? OriginalUntrimmedInvoiceNo
                            : loadIdForSql;
                    // Row and header queries use the stored spelling when one was found, and the
                    // requested number otherwise.
                    var tradingInvEscForSql = PelbeVanDb.MEs(resolvedTradingInvoiceKey);
                    string query;
                    if (doPinLoad)
                    {
                        // A pinned load first probes for an exact match on the stored spelling.
                        // When there is none, rows are matched on the trimmed InvoiceNo column, so
                        // a number stored as "A12 " still loads as "A12".
                        var pinMatch = await PelbeVanDb.MySQLStringAsync(
                            $"SELECT 1 FROM `{table}` WHERE `InvoiceNo`='{tradingInvEscForSql}' {invoicetype} LIMIT 1;", "");
                        if (loadGen != _loadGeneration) return;
                        var q = !string.IsNullOrWhiteSpace(pinMatch)
                            ? $"SELECT * from `{table}` WHERE `InvoiceNo`='{tradingInvEscForSql}' {invoicetype}  "
                            : $"SELECT * from `{table}` WHERE TRIM(`InvoiceNo`)='{invEsc}' {invoicetype}  ";
                        query = q;
                    }
                    else
                    {
                        query = $"SELECT * from `{table}` WHERE `InvoiceNo`='{invEsc}' {invoicetype}  ";
                    }
                        // Merge loads add a row-id filter; ids 5 and 9 give "AND `id` IN (5,9)".
                        if (mergeLoad)
                        {
                            query += $" AND `id` IN ({string.Join(",", mergeRowIds!)}) ";
                        }

                        // Merge loads read no header JSON. A pinned load takes the first header
                        // for the exact number, and other loads apply the mode filter.
                        var moredetails = mergeLoad ? "" :
                            await PelbeVanDb.MySQLStringAsync(doPinLoad
                                ? $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{table}' and `RefNo`='{tradingInvEscForSql}' {mode} LIMIT 1;"
                                : $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{table}' and `RefNo`='{invEsc}' {mode} ;");
                        if (loadGen != _loadGeneration) return;
                        // When the filtered header lookup finds nothing, it is retried without the
                        // mode filter and takes the first header for the number.
                        if (!mergeLoad && string.IsNullOrWhiteSpace(moredetails))
                        {
                            moredetails = await PelbeVanDb.MySQLStringAsync(
                                doPinLoad
                                    ? $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{table}' and TRIM(`RefNo`)='{invEsc}' LIMIT 1;"
                                    : $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{table}' and `RefNo`='{invEsc}' LIMIT 1;");
                            if (loadGen != _loadGeneration) return;
                        }

                        // The resolved table is kept in both _tableTemp and Table.
                        _tableTemp = table;
                        Table = table;
                        //Set UI elements
                        InvMoreDetails invMoreDetails;
                        // Without valid header JSON, the shipment, order and payment data stay as
                        // the reset left them.
                        if (ZendeRixHelper.IsValidJson(moredetails))
                        {
                            invMoreDetails = JsonConvert.DeserializeObject<InvMoreDetails>(moredetails) ?? new InvMoreDetails();
                            Shipmentx = invMoreDetails.Shipmentx.ShallowCopy();
                            Orderx = invMoreDetails.Orderx.ShallowCopy();
                            cardType = Shipmentx.cardType;
                            // Recover the wallet toggle before the rows are added so later steps keep it.
                            toWalletLoaded = invMoreDetails.PayX.toWallet;
                            // Copy all saved payment fields.
                            invPay = invMoreDetails.PayX.ShallowCopy();
                            // toWallet, TBal and cash are written again after ShallowCopy, taking
                            // the saved values as they are.
                            invPay.toWallet = toWalletLoaded;
                            invPay.TBal = invMoreDetails.PayX.TBal;
                            invPay.cash = invMoreDetails.PayX.cash;
                            // Negative saved wallet and due amounts are read as 0.
                            invPay.LoadedWalletOnInvoice = Math.Max(0.0, invMoreDetails.PayX.TWallet);
                            LoadedDueOnInvoice = Math.Max(0.0, invMoreDetails.PayX.TDue);
                            // Saved group coupons are restored. When the order has no coupon text,
                            // it is rebuilt from their codes joined by ", ".
                            if (invMoreDetails.IssuedGroupCoupons != null && invMoreDetails.IssuedGroupCoupons.Count > 0)
                            {
                                IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>(invMoreDetails.IssuedGroupCoupons);
                                if (Orderx != null && string.IsNullOrWhiteSpace(Orderx.GroupCoupons))
                                    Orderx.GroupCoupons = string.Join(", ", invMoreDetails.IssuedGroupCoupons.Select(c => c.CouponCode));
                            }
                            else
                            {
                                IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>();
                            }
                            invMoreDetails.PayX.ShowPartPayment = false;

                            // On an order, the advance becomes the payment's TAdv.
                            if (table == "orders")
                            {
                                invPay.TAdv = Orderx.AdvanceAmount;
                            }
                            // Restore the PayLater read-only view from the saved JSON.
                            if (BillMode == Constants.BillMode.PayLater)
                                ApplyPayLaterTradingStreamUi();

                        }

                        var firstLine = true;
                        var Refstring = string.Empty;
                        double Vatval = 0;
                        double DiscVal = 0;
                        // Each row is read into a SalesItems through TryFrom, and the stream is
                        // handled one row at a time: each row becomes an InvoiceData line added to
                        // the bill.
                        await foreach (var row in PelbeVanDb.MySQLStreamAsync(query, r =>
                            SalesItems.TryFrom(
                        r.GetInt32("id"),
                        r.SafeGetString("ItemID") ?? "",
                        r.GetDouble("qty"),
                        r.SafeGetString("qtyin") ?? string.Empty,
                        r.SafeGetString("item") ?? "",
                        r.SafeGetString("alias") ?? "",
                        r.SafeGetString("Code") ?? "",
                        r.GetDouble("price"),
                        r.GetDouble("wholesale"),
                        r.GetDouble("mrp"),
                        r.GetDouble("bundle"),
                        r.SafeGetDateTime("date"),
                        r.SafeGetString("time") ?? "",
                        r.SafeGetString("AgentId") ?? "",
                        r.SafeGetString("orderagent") ?? "",
                        r.GetString("InvoiceNo"),
                        r.SafeGetString("cosid") ?? "",
                        r.SafeGetString("cosname") ?? "",
                        r.SafeGetString("tx") ?? "",
                        r.SafeGetString("cess") ?? "",
                        r.GetDouble("vat"),
                        r.SafeGetString("discount") ?? "",
                        ZendeRixHelper.ToDouble(r.SafeGetString("disc") ?? "0"),
                        r.GetDouble("TaxAmd"),
                        r.SafeGetInt32Nullable("invoiceNo1"),
                        r.SafeGetString("biller") ?? "",
                        r.SafeGetString("ccode") ?? "",
                        r.SafeGetDouble("cardpayment"),
                        r.SafeGetString("cc") ?? "",
                        r.SafeGetInt("invvid"),
                        r.SafeGetDouble("gTotal"),
                        r.SafeGetDouble("payment"),
                        r.SafeGetDouble("balance"),
                        r.SafeGetString("description") ?? "",
                        r.SafeGetString("accode") ?? "",
                        r.SafeGetString("Invoicetype") ?? "",
                        r.SafeGetDouble("totamount"),
                        r.SafeGetString("ref") ?? "",
                        r.SafeGetString("refaccode") ?? "",
                        r.SafeGetInt32Nullable("empid") ?? 0,
                        r.SafeGetString("ingredients_id") ?? "",
                        r.SafeGetString("name") ?? "",
                        r.SafeGetDouble("ingredients_qty"),
                        r.SafeGetString("kitchen") ?? "",
                        r.SafeGetString("PrinterName") ?? "",
                        r.SafeGetInt32Nullable("TableNumber") ?? 1,
                        r.SafeGetInt32Nullable("sediting") ?? 0,
                        r.SafeGetString("ordertype") ?? "",
                        r.SafeGetString("refinvoice") ?? "",
                        r.SafeGetString("invoicecategory") ?? "",
                        r.SafeGetString("deletedempid") ?? "",
                        r.SafeGetString("deletedempname") ?? "",
                        r.SafeGetString("eoddate") ?? "",
                        r.SafeGetString("IRN") ?? "",
                        r.SafeGetString("BillStatus") ?? "", r.SafeGetString("moredetails")), "", null))
                        {
                            // Header fields are taken from the first row only, and not at all on a
                            // merge load.
                            if (firstLine && !mergeLoad)
                            {
                                returnInvDate = DateTime.Today.ToString("yyyy-MM-dd");
                                firstLine = false;
                                // A running order or a conversion records the source number, mode
                                // and table. A plain edit instead takes the bill's date and time
                                // from the row, parsing the time together with the date.
                                if (RunningOrder)
                                {
                                    Orderx.ConvertFromRefNo = row.InvoiceNo;
                                    Orderx.ConvertFromMode = row.Invoicetype;
                                    Orderx.ConvertFromTable = table;
                                    NotifyConversionSourceRefs();
                                }
                                else if (!converting)
                                {
                                    invDate = row.Date ?? DateTime.Today;
                                    invTime = DateTime.Parse(invDate.ToString("yyyy-MM-dd") + " " + row.Time);
                                    Orderx.PrevDate = invDate.ToString("yyyy-MM-dd");
                                }
                                else
                                {
                                    Orderx.ConvertFromRefNo = row.InvoiceNo;
                                    Orderx.ConvertFromMode = row.Invoicetype;
                                    Orderx.ConvertFromTable = table;
                                    NotifyConversionSourceRefs();
                                }
                                // The saved card and cash amounts are read only from sales_items
                                // rows.
                                if (table == "sales_items")
                                {
                                    Ref = row.Ref;
                                    CCC = row.Ccc;
                                    cardamt = ZendeRixHelper.ToDouble(row.Cardpayment.ToString() ?? "0");
                                    CashpaidTxt = ZendeRixHelper.ToDouble(row.Payment.ToString() ?? "0");
                                }
                                // The agent id is stored as the booking agent, and the agent's
                                // full name is read from staff_register.
                                if (!string.IsNullOrEmpty(row.AgentId))
                                {
                                    Agent = Orderx.BookingAgent = row.AgentId;
                                    Orderx.Orderagent = await PelbeVanDb.MySQLStringAsync(
                                        "SELECT CONCAT(`fname_staff`,' ',`lname_staff`) FROM `staff_register` WHERE `idstaff_register` ='" + PelbeVanDb.MEs(row.AgentId) + "' ", "");
                                }
                                // The customer is selected from the row, and customer search is
                                // switched off.
                                if (!string.IsNullOrEmpty(row.Cosid))
                                {
                                    CustomerSearch = row.CosName ?? string.Empty;
                                    Customerx.cosid = row.Cosid ?? string.Empty;
                                    AllowCustomerSearch = false;
                                    PelbeVanInvoiceHelper.SelectCustomer(this, row.Cosid ?? string.Empty);
                                }
                                // The requested number takes precedence over the row's number when
                                // one was given.
                                InvoiceNo = InvoiceNoTemp = string.IsNullOrEmpty(loadIdForSql) ? row.InvoiceNo ?? "" : loadIdForSql;
                                InvoiceNo1 = row.InvoiceNo1.ToString() ?? "";
                                BillerId = row.Biller ?? "";
                                invvvtxt = row.Invvid.ToString() ?? "";
                                this.BillFormat = Orderx.BillJson;
                                // When the row's invoicetype names a BillMode, it becomes the
                                // mode; otherwise the mode set before loading stays.
                                if (Enum.TryParse<Constants.BillMode>(row.Invoicetype, out var parsedBillMode))
                                {
                                    BillMode = parsedBillMode;
                                    _editingPostedBillMode = parsedBillMode;
                                }
                                BillStatus = row.BillStatus ?? string.Empty;
                                editing = true;
                                // The highest row id under this number is kept, as a string, in
                                // _editLoadedMaxId.
                                _editLoadedMaxId = await PelbeVanDb.MySQLStringAsync($"SELECT MAX(id) FROM `{table}` WHERE InvoiceNo = '{invEsc}'", "");
                                // A sales row with a non-blank Ref counts as closed at the counter
                                // and sets counterOpen to false.
                                if (table == "sales_items")
                                {
                                    editing = true;
                                    counterCloseTime = row.Ref ?? string.Empty;
                                    if (!string.IsNullOrEmpty(counterCloseTime.Replace(" ", "")))
                                        counterOpen = false;
                                }
                                else if (table == "orders")
                                {
                                    // An order with an advance paid in parts clears cash and
                                    // payments, keeps the advance and reads the closing time from
                                    // its acctransaction entry. Any other order resets the payment
                                    // to the converted total. Either way, cash then equals
                                    // invTotal.
                                    editing = true;
                                    if (Orderx.AdvanceAmount > 0 && invPay.XPart)
                                    {
                                        invPay.cash = 0;
                                        invPay.ClearaddPay();
                                        invPay.TAdv = Orderx.AdvanceAmount;
                                        counterCloseTime = await PelbeVanDb.MySQLStringAsync(
                                            $"SELECT coalesce(`moredetails`->> '$.closing','') FROM acctransaction WHERE `Type`= 'Order' AND `PelbevanRef`= '{BillMode}' AND `Reference`= '{invEsc}'", "");
                                        if (!string.IsNullOrEmpty(counterCloseTime.Replace(" ", "")))
                                            counterOpen = false;
                                    }
                                    else
                                    {
                                        invPay.Dispose();
                                        invPay.Payee = Customerx.cosid;
                                        invPay.invTotal = invPay.ConvTotal;
                                        PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                                    }
                                    invPay.cash = invPay.invTotal;
                                }
                                else if (table.ToLower() == "estimate")
                                {
                                    editing = true;
                                }
                                if (BillMode == Constants.BillMode.BookSale || BillMode == Constants.BillMode.BookOrder)
                                {
                                    editing = true;
                                }
                            }

                            // When converting with quantity caps, return lines and lines of about
                            // zero are skipped, each remaining line is keyed through NextLineKey,
                            // and lines without a positive cap are skipped too. The loaded
                            // quantity is the smaller of the cap and the line: a line of 5 with a
                            // cap of 3 loads 3, and with a cap of 8 it loads 5.
                            double? capQty = null;
                            if (stockConvertLimits != null)
                            {
                                double lineQty = row.Qty ?? 0;
                                if (string.Equals(row.Invoicetype, "Return", StringComparison.OrdinalIgnoreCase) || lineQty <= 1e-5)
                                    continue;
                                string ok = PelbeVanDeliveryOrders.NextLineKey(lineOrdinal, row.ItemID ?? "");
                                if (!stockConvertLimits.TryGetValue(ok, out double cap) || cap <= 1e-5)
                                    continue;
                                capQty = Math.Min(cap, lineQty);
                            }
                            var tempData = new InvoiceData();
                            // isDataAdding is set on the current line while the loaded line is
                            // built and added.
                            _InvoiceData.isDataAdding = true;
                            tempData.RowId = row.Id ?? 0;
                            // Non-zero row ids are collected in _loadedRowIds.
                            if (tempData.RowId != 0)
                                _loadedRowIds.Add(tempData.RowId);
                            tempData.uid = row.ItemID ?? "";
                            // maxSale records the loaded quantity as the line's limit.
                            tempData.qty = tempData.maxSale = row.Qty ?? 0;
                            if (capQty is double sq)
                                tempData.qty = tempData.maxSale = sq;
                            tempData.uniqid = Guid.NewGuid().ToString("N");

                            // Return rows load as negative quantities and are flagged as returns;
                            // the return number and dates come from the row.
                            if (BillMode == Constants.BillMode.Return)
                            {
                                tempData.qty *= -1;
                                tempData.isReturn = true;
                                returnInvDate = (row.Date != null ? (DateTime)row.Date : DateTime.Today).ToString("yyyy-MM-dd");
                                returnInvNo = row.InvoiceNo ?? "";
                                invDate = row.Date != null ? (DateTime)row.Date : DateTime.Today;
                            }
                            else
                            {
                                // PrevInvno keeps the first row's number once it is set.
                                Orderx.PrevInvno = !string.IsNullOrEmpty(Orderx.PrevInvno)?Orderx.PrevInvno:row.InvoiceNo;
                            }
                            if (order == "RunningOrder")
                            {
                                tempData.RunningOrder = true;
                            }

                            tempData.slNo = NextId;

                            tempData.Bundle = row.Bundle ?? 1.0;
                            tempData.Name = row.Item ?? "";
                            tempData.Code = row.Code ?? "";
                            tempData.@alias = row.Alias ?? "";
                            // A line is inter-state when the bill is, or when its row has a
                            // non-zero IGST.
                            tempData.intersate = (Shipmentx.Interstate) ? true : (row.IGST ?? 0) != 0;
                            tempData.Tx = row.Tx ?? "";
                            tempData.Cess = ZendeRixHelper.ToDouble(row.Cess ?? "0");
                            tempData.Tax = row.Vat ?? 0.0;
                            tempData.MRP = row.Mrp ?? 0.0;
                            tempData.NUE = "Edit";
                            tempData.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? string.Empty, Conv = row.Bundle ?? 1.0 };
                            tempData.BuyingPrice = row.Wholesale ?? 0.0;
                            tempData.uniqid = Guid.NewGuid().ToString("N");
                            tempData.RefInvoice = row.Refinvoice ?? string.Empty;
                            // Cancelled lines are marked from Ref on sales_items rows.
                            if (table == "sales_items")
                            {
                                tempData.CancelOrder = (row.Ref == "delete" || row.Ref == "delete1");
                            }
                            else if (table == "orders")
                            {
                                // On orders the delete marker lives on `refinvoice`.
                                tempData.CancelOrder =
                                    string.Equals(row.Refinvoice, "delete", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(row.Refinvoice, "delete1", StringComparison.OrdinalIgnoreCase);
                            }

                            PelbeVanInvoiceHelper.LoadItemMore(tempData);
                            // A zero saved buying price is replaced by the item master's price, or
                            // by 0 when the item is not found.
                            if (tempData.BuyingPrice == 0)
                            {
                                tempData.BuyingPrice = ItemsModel._itemList.GetItemByUid(tempData.uid) != null ? ItemsModel._itemList.GetItemByUid(tempData.uid).BuyingPrice : 0;
                            }
                            // The line's extra details come from the row's own JSON.
                            tempData.moreDetails = row.Moredetails.ShallowCopy();
                            tempData.moreDetails.bookingX.members.CalcTotal();
                            // Sub-category options saved on the row are switched back on by
                            // matching their descriptions.
                            if (row.Moredetails.SCat.Any())
                            {
                                foreach (var _scat in row.Moredetails.SCat.Select(x=>x.Desc).ToList())
                                {
                                    if (tempData.item_More.SCat.Any(y => y.Desc == _scat))
                                    {
                                        tempData.item_More.SCat.Where(y => y.Desc == _scat).First().active = true;
                                    }
                                }
                            }
                            // Batch lines get the item's batches from the search list, keeping
                            // only those with a batch number.
                            if (tempData.moreDetails.HasBatch)
                            {
                                tempData.item_More.BatchList.Clear();
                                foreach (var it in ItemsModel._itemList.ItemSearchList.Where(x => x.UID == tempData.uid))
                                    if (it.Batch != null && !string.IsNullOrEmpty(it.Batch.BatchNo))
                                        tempData.item_More.BatchList.Add(it.Batch);
                            }
                            // The stored line price includes AC, addon and order-type surcharge; show the basic rate.
                            tempData.price = (row.Price ?? 0.0) - (tempData.moreDetails.AC + tempData.moreDetails.Addon + tempData.moreDetails.OrderTypeSurchargeAmt);

                            // Example for the price step above: a stored price of 120 with AC 10,
                            // addon 5 and no surcharge shows 105. The saved child and price are
                            // restored next, then the quantity units are filled.
                            PelbeVanInvoiceHelper.RestoreSavedLineChildAndPrice(tempData);

                            PelbeVanInvoiceHelper.PopulateQtyUnits(tempData);

                            // Except for estimates, each line's previous stock effect is recorded.
                            // Sales rows count as stock out, or out-hold for rentals, and returns
                            // count as stock in, each as qty times Bundle; order rows count as
                            // holds. Example: a sale of 2 with Bundle 6 gives qtyout 12.
                            if (table != "estimate")
                            {
                                //Update item stock
                                double qtyin = 0, qtyout = 0, qtyinhold = 0, qtyouthold = 0;
                                var RentalType = tempData.Porc == Constants.ItemsType.Rental || tempData.moreDetails.porc == Constants.ItemsType.Rental;
                                if (table == "sales_items" || table == "sales_items_temp")
                                {
                                    if (RentalType)
                                    {
                                        // On a return qty is already negative, so qtyinhold and
                                        // qtyin come out negative.
                                        qtyouthold = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? 0 : (tempData.qty * tempData.Bundle);
                                        qtyinhold = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? (tempData.qty * tempData.Bundle) : 0;
                                    }
                                    else
                                    {
                                        qtyout = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? 0 : (tempData.qty * tempData.Bundle);
                                        qtyin = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? (tempData.qty * tempData.Bundle) : 0;
                                    }
                                }
                                else if (table == "orders")
                                {
                                    qtyouthold = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? 0 : (tempData.qty * tempData.Bundle);
                                    qtyinhold = (tempData.isReturn || BillMode == Constants.BillMode.Return) ? (tempData.qty * tempData.Bundle) : 0;
                                }

                                // For a line with ingredients, each ingredient is recorded with
                                // the line's quantities multiplied by its ingredient_qty, then the
                                // product itself with in and out swapped. The product entries
                                // further below are added as well.
                                if (tempData.moreDetails.InStock.Any())
                                {
                                    foreach (var ingr in tempData.moreDetails.InStock)
                                    {
                                        AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            Stock_in = qtyin * ingr.ingredient_qty,
                                            Stock_out = qtyout * ingr.ingredient_qty,
                                            Stock_in_hold = qtyinhold * ingr.ingredient_qty,
                                            Stock_out_hold = qtyouthold * ingr.ingredient_qty,
                                            UID = ingr.ingredient_id,
                                            Variant_id = PelbeVanInvoiceHelper.IngrStockVariantId(ingr),
                                            Loc_id = PelbeVanInvoiceHelper.IngrStockLocIdForSale(ingr, tempData.moreDetails.LocationId)
                                        });
                                    }
                                    // The variant key is VIdx alone for SingleCode, and VIdx, "✰"
                                    // and VCode for MultiCode; a VIdx of 0 gives "". Example: VIdx
                                    // 3 with VCode "X9" gives "3✰X9".
                                    string varient = string.Empty;
                                    if (tempData.moreDetails.VIdx != 0)
                                    {
                                        if (tempData.moreDetails.SingleCode)
                                        {
                                            varient = $"{tempData.moreDetails.VIdx}";
                                        }
                                        else if (tempData.moreDetails.MultiCode)
                                        {
                                            varient = $"{tempData.moreDetails.VIdx}✰{tempData.moreDetails.VCode}";
                                        }
                                    }

                                    // The location key is "LC_" followed by LocationId, or empty
                                    // when there is none.
                                    AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = tempData.uid,
                                        Variant_id = varient,
                                        Batch_id = tempData.moreDetails.Batch.BatchNo,
                                        Loc_id=string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                        Stock_in = qtyout,
                                        Stock_out = qtyin,
                                        Stock_in_hold = qtyouthold,
                                        Stock_out_hold = qtyinhold
                                    });

                                }
                                // A MultiCode line with a code list records one entry per code,
                                // each of one Bundle in whichever direction was positive. Example:
                                // qtyout 12, Bundle 6 and codes "a" and "b" give two entries of
                                // Stock_out 6.
                                if (tempData.moreDetails.MultiCode && tempData.moreDetails.VCodeList?.Count > 0)
                                {
                                    double qtyout1 = qtyout > 0 ? (1 * tempData.Bundle) : 0;
                                    double qtyin1 = qtyin > 0 ? (1 * tempData.Bundle) : 0;
                                    double qtyinhold1 = qtyinhold > 0 ? (1 * tempData.Bundle) : 0;
                                    double qtyouthold1 = qtyouthold > 0 ? (1 * tempData.Bundle) : 0;
                                    foreach (var vcode in tempData.moreDetails.VCodeList)
                                    {
                                        AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            UID = tempData.uid,
                                            Variant_id = $"{tempData.moreDetails.VIdx}✰{vcode}",
                                            Batch_id = tempData.moreDetails.Batch.BatchNo,
                                            Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                            Stock_in = qtyin1,
                                            Stock_out = qtyout1,
                                            Stock_in_hold = qtyinhold1,
                                            Stock_out_hold = qtyouthold1
                                        });
                                    }
                                }
                                else
                                {
                                    // Other lines record a single entry with the full quantities.
                                    string varient = string.Empty;
                                    if (tempData.moreDetails.VIdx != 0)
                                    {
                                        if (tempData.moreDetails.SingleCode)
                                        {
                                            varient = $"{tempData.moreDetails.VIdx}";
                                        }
                                        else if (tempData.moreDetails.MultiCode)
                                        {
                                            varient = $"{tempData.moreDetails.VIdx}✰{tempData.moreDetails.VCode}";
                                        }
                                    }
                                    AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = tempData.uid,
                                        Variant_id = varient,
                                        Batch_id = tempData.moreDetails.Batch.BatchNo,
                                        Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                        Stock_in = qtyin,
                                        Stock_out = qtyout,
                                        Stock_in_hold = qtyinhold,
                                        Stock_out_hold = qtyouthold
                                    });
                                }
                            }

                            // Porc is taken from the line details, sums and taxes are loaded, the
                            // line is marked as edited and the discount limit is switched off.
                            tempData.Porc = tempData.moreDetails.porc;
                            tempData.AdditionalSum();
                            tempData.TxLoad();
                            tempData.editing = true;
                            tempData.ApplyDiscountLimit = false;

                            // The row's Disc becomes DiscountPerOnTaxable.
                            tempData.DiscountPerOnTaxable = row.Disc ?? 0;
                            // The line's stock locations are filled before it is added.
                            await PelbeVanInvoiceHelper.PopulateCartStockLocationsAsync(tempData);

                            // AddData with false, false adds the finished line to the bill.
                            AddData(tempData, false, false);
                            _InvoiceData.isDataAdding = false;
                        }
                        // After all rows, AC is copied from the order, then AddACPrice(true) and
                        // AddOrderTypeSurcharge run.
                        AC = Orderx.AC;
                        AddACPrice(true);
                        AddOrderTypeSurcharge();

                        // Merge loads only stitch the extra line rows onto the loaded header.
                        if (mergeLoad)
                        {
                            return;
                        }

                        // isnew is true when at least one row was read.
                        var isnew = !firstLine;
                        // On a job card bill without JC on the order, the load number, or else
                        // InvoiceNo, is used as the job number.
                        var jobNo = Orderx.JC;
                        if (string.IsNullOrEmpty(jobNo) && BillMode == Constants.BillMode.JobCard)
                        {
                            jobNo = !string.IsNullOrEmpty(loadIdForSql) ? loadIdForSql : InvoiceNo;
                        }

                        // Job card: match row to document by job/invoice number.
                        if (!string.IsNullOrEmpty(jobNo))
                        {
                            // The job card is looked up first in the load's table by job or
                            // invoice number. The one whose invNo equals this invoice comes first,
                            // then the newest id, and only the first row is taken. If none is
                            // found, every table is searched.
                            LoadJobStatus();
                            var Jcs = new List<Jobcard>();
                            var jobNoSearch = PelbeVanDb.MEs(jobNo);
                            var estLoad = PelbeVanDb.MEs(table);
                            var invNoForJobMatch = string.IsNullOrEmpty(loadIdForSql) ? InvoiceNo ?? "" : loadIdForSql;
                            var invEscForJob = PelbeVanDb.MEs(string.IsNullOrEmpty(invNoForJobMatch)
                                ? jobNo
                                : invNoForJobMatch);
                            var jcsql = $"SELECT `id`,`moredetails` FROM jobcard WHERE COALESCE(`moredetails`->>'$.table','') = '{estLoad}' " +
                                $"AND (COALESCE(`moredetails`->>'$.jobNo', '') = '{jobNoSearch}' OR COALESCE(`moredetails`->>'$.invNo', '') IN ('{jobNoSearch}', '{invEscForJob}')) " +
                                $"ORDER BY (COALESCE(`moredetails`->>'$.invNo', '') = '{invEscForJob}') DESC, `id` DESC ; ";
                            await foreach (var jobs in PelbeVanDb.MySQLStreamAsync(jcsql, (r) => new Jobcard
                            {
                                Id = r.GetInt32("id"),
                                Moredetails = ZendeRixHelper.TryDeserialize<JobCardMain>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new JobCardMain()
                            }, "", null))
                            {
                                Jcs.Add(jobs);
                                break;
                            }
                            if (Jcs.Count == 0)
                            {
                                var jcsql2 = $"SELECT `id`,`moredetails` FROM jobcard WHERE (COALESCE(`moredetails`->>'$.jobNo', '') = '{jobNoSearch}' OR COALESCE(`moredetails`->>'$.invNo', '') = '{jobNoSearch}') ; ";
                                await foreach (var jobs in PelbeVanDb.MySQLStreamAsync(jcsql2, (r) => new Jobcard
                                {
                                    Id = r.GetInt32("id"),
                                    Moredetails = ZendeRixHelper.TryDeserialize<JobCardMain>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new JobCardMain()
                                }, "", null))
                                {
                                    Jcs.Add(jobs);
                                    break;
                                }
                            }
                            if (Jcs != null && Jcs.Count() > 0)
                            {
                                // The found card becomes _jobCard. Its print formats are loaded,
                                // the saved template is restored and its id is kept in idx.
                                _jobCard = Jcs[0].Moredetails;
                                _jobCard.JobCardMd?.LoadPrintFormats(_jobCard.JobCardMd);
                                RestoreJobCardPrintTemplate(Orderx?.BillJson);
                                _jobCard.idx = Jcs[0].Id.ToString();
                                _jobCard.JobCardMd?.EnsureNextServiceDate(_jobCard.date);
                                // The card's time sets the bill time on invDate: "14:30" parsed as
                                // a time gives invDate at 14:30. Text that parses as neither a
                                // date-time nor a time span leaves invTime unchanged.
                                if (!string.IsNullOrWhiteSpace(_jobCard.time))
                                {
                                    if (DateTime.TryParse(_jobCard.time, out var jobTimeLoad))
                                        invTime = invDate.Date.Add(jobTimeLoad.TimeOfDay);
                                    else if (TimeSpan.TryParse(_jobCard.time, out var jobSpanLoad))
                                        invTime = invDate.Date.Add(jobSpanLoad);
                                }
                                if (!string.IsNullOrEmpty(_jobCard.jobNo))
                                {
                                    //Select jobNo
                                    Orderx.JC = _jobCard.jobNo;
                                }
                                // With no requested number and no rows, the card's invNo becomes
                                // the bill's number; a requested number always takes precedence.
                                if (!isnew && string.IsNullOrEmpty(loadIdForSql) && !string.IsNullOrEmpty(_jobCard.invNo))
                                {
                                    InvoiceNo = InvoiceNoTemp = _jobCard.invNo;
                                }
                                else if (!string.IsNullOrEmpty(loadIdForSql))
                                {
                                    InvoiceNo = InvoiceNoTemp = loadIdForSql;
                                }
                                // PIN loads keep the table they were opened from.
                                _tableTemp = PinExistingInvoiceNo ? table : _jobCard.table;

                                // Fields filled from the database get their option lists for
                                // Supplier, Customer or Staff.
                                foreach (var jc in _jobCard.JobCardMd.Data
                                    .Where(x => !string.IsNullOrEmpty(x.dbdatas)
                                                && string.Equals(x.datafrom, "Database", StringComparison.OrdinalIgnoreCase)))
                                {
                                    if (string.Equals(jc.dbdatas, "Supplier", StringComparison.OrdinalIgnoreCase))
                                        jc.ListitemsIgnore = PelbeVanInvoiceHelper.LoadToListJC("SupplierId", "Supplier", "supplier");
                                    else if (string.Equals(jc.dbdatas, "Customer", StringComparison.OrdinalIgnoreCase))
                                        jc.ListitemsIgnore = PelbeVanInvoiceHelper.LoadToListJC("id", "Name", "customer");
                                    else if (string.Equals(jc.dbdatas, "Staff", StringComparison.OrdinalIgnoreCase))
                                        jc.ListitemsIgnore = PelbeVanInvoiceHelper.LoadToListJC("idstaff_register", "fname_staff", "staff_register");
                                }

                                PelbeVanInvoiceHelper.RestoreStaffComboFromAgent(this);

                                foreach (var f in _jobCard.JobCardMd.Data)
                                {
                                    f.RestoreSelectedOptions();
                                }

                                // Card buttons follow the job row's own table.
                                var jcTableKey = (_jobCard.table ?? "").Trim();
                                // The buttons follow the card's table. Estimate shows the
                                // estimate, order view and save buttons; orders shows order view
                                // and save; sales_items shows only save; anything else shows none.
                                if (string.Equals(jcTableKey, "estimate", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = true;
                                    UI.ViewJCOrderBtn = true;
                                    UI.btnJCSave = true;
                                }
                                else if (string.Equals(jcTableKey, "orders", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = true;
                                    UI.btnJCSave = true;
                                }
                                else if (string.Equals(jcTableKey, "sales_items", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = false;
                                    UI.btnJCSave = true;
                                }
                                else
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = false;
                                    UI.btnJCSave = false;
                                }

                                // A delete-convert load marks the card as being edited.
                                if (deleteConvert)
                                {
                                    _jobCard.isEditting = true;
                                }

                                editing = true;

                                // The card's customer is selected when the bill has none.
                                if (!string.IsNullOrEmpty(_jobCard.cusid) && Customerx.cosid == "")
                                {

                                    AllowCustomerSearch = false;
                                    PelbeVanInvoiceHelper.SelectCustomer(this, _jobCard.cusid);
                                }
                            }
                            else if (!isnew && string.IsNullOrEmpty(loadIdForSql) && !PinExistingInvoiceNo)
                            {
                                // No card, no rows, no requested number and no pin: the load stops
                                // here and skips the payment and button set-up.
                                return;
                            }
                        }
                        // Cash and TBal are saved before inputchenge. If a non-wallet cash payment
                        // changed during the recalculation, the saved values are put back when
                        // either was positive. TBal keeps its recalculated value only when the
                        // bill loaded with toWallet and the saved TBal was negative.
                        var j = invPay.cash;
                        var k = invPay.TBal;
                        inputchenge();
                        if (!invPay.XWallet && invPay.XCash && invPay.cash != j)
                        {
                            if (j > 0 || k > 0)
                            {
                                invPay.cash = j;
                                if (!toWalletLoaded || k >= 0)
                                    invPay.TBal = k;
                                invPay.CalcTotalBalance();
                            }

                        }

                        // prevCustomer records the loaded customer.
                        prevCustomer = Customerx.cosid;

                        // For PayLater, the payment is reset to the full total with the default
                        // method, and the wallet figures are carried over. The shown cash is the
                        // rounded total when both rounding rules are on.
                        if (BillMode == Constants.BillMode.PayLater)
                        {
                            var walletBalance = invPay.walletBalance;
                            var spendableWallet = invPay.spendableWallet;
                            invPay.Dispose();
                            invPay.Payee = Customerx.cosid;
                            PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                            invPay.cash = invPay.invTotal;
                            if (PelbevanPref._orgRules.RoundOff && PelbevanPref._orgRules.RountOffCash)
                                CashpaidTxt = totalSumRound;
                            else
                                CashpaidTxt = totalSum;
                            invPay.spendableWallet = spendableWallet;
                            invPay.walletBalance = walletBalance;
                            if (invPay.XWallet && invPay.walletBalance < 0)
                                PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                            ApplyPayLaterTradingStreamUi();
                        }

                        // A bill converted from an order becomes a new sale dated today. The
                        // payment is reset to the converted total in cash with the advance kept,
                        // editing is switched off and the table becomes sales_items.
                        if (convertedFromOrder)
                        {
                            var adv = invPay.TAdv;
                            invDate = DateTime.Today;
                            invPay.Dispose();
                            invPay.Payee = Customerx.cosid;
                            invPay.invTotal = invPay.ConvTotal;
                            invPay.XCash = true;
                            invPay.TAdv = adv;
                            txtxtx = "";
                            editing = false;
                            Table = "sales_items";
                            // A job card conversion stays a job card. The card moves to
                            // sales_items, the customer is copied onto it, the template is
                            // aligned, a temporary number is issued and the job templates are
                            // loaded.
                            if (billModeSnapshot == Constants.BillMode.JobCard || _windowType == Constants.SalesWindowType.JobCard)
                            {
                                BillMode = Constants.BillMode.JobCard;
                                _jobCard.table = "sales_items";
                                _jobCard.mode = BillMode.ToString();
                                if (!string.IsNullOrWhiteSpace(Customerx?.cosid))
                                {
                                    _jobCard.cusid = Customerx.cosid;
                                    if (!string.IsNullOrWhiteSpace(Customerx.cosname))
                                        _jobCard.cusName = Customerx.cosname;
                                }
                                _jobCard.isEditting = true;
                                NormalizeJobCardBillFormat(JobCardPrintFormat);
                                inputchenge();
                                invPay.CalcTotalBalance();
                                await PelbeVanInvoiceHelper.SetTempInvoiceNumber(this);
                                await LoadJobTemplates();
                                UI.jobEstimatebtn = false;
                                UI.ViewJCOrderBtn = false;
                                UI.btnJCSave = true;
                            }
                            else
                            {
                                // Other conversions become Bill1 with a cleared format, a
                                // temporary number and the default printing choices.
                                BillMode = Constants.BillMode.Bill1;
                                this.BillFormat = "";
                                inputchenge();
                                invPay.CalcTotalBalance();
                                await PelbeVanInvoiceHelper.SetTempInvoiceNumber(this);
                                SetDefaultJson();
                            }
                        }

                        // Inter-state stays on when it was already on, or when any line is
                        // inter-state.
                        Shipmentx.Interstate = Shipmentx.Interstate || Data.Any(x => x.intersate == true);
                        // Booking bills copy the first line's booking details onto the current
                        // line and set the booking buttons by mode.
                        if (BillMode == Constants.BillMode.BookOrder || BillMode == Constants.BillMode.BookEst || BillMode == Constants.BillMode.BookSale)
                        {
                            _InvoiceData.moreDetails.bookingX = Data.First().moreDetails.bookingX.ShallowCopy();
                            _InvoiceData.moreDetails.bookingX.members.CalcTotal();
                            if (BillMode == Constants.BillMode.BookOrder)
                            {
                                UI.btnBookSave = true;
                                UI.bookEstimatebtn = false;
                            }
                            else if (BillMode == Constants.BillMode.BookEst)
                            {
                                UI.btnBookSave = true;
                                UI.bookEstimatebtn = true;
                            }
                            else
                            {
                                UI.btnBookSave = false;
                                UI.bookEstimatebtn = false;
                            }
                        }
                    }

                    // Orders paid in parts with an advance keep cash at 0.
                    if (Orderx?.AdvanceAmount > 0 && invPay?.XPart == true && table == "orders")
                    {
                        invPay.cash = 0;
                    }

                    if (invPay != null)
                    {
                        // TAdv follows the advance, and is 0 without an order. Returns cannot
                        // reset the wallet, and toWallet is set before CalcTotalBalance and, for
                        // returns, again after it.
                        invPay.TAdv = Orderx?.AdvanceAmount   ?? 0;
                        if (BillMode == Constants.BillMode.Return)
                        { invPay.CanResetWallet = false; }
                        invPay.toWallet = toWalletLoaded;
                        invPay.CalcTotalBalance();
                        if (BillMode == Constants.BillMode.Return)
                        {
                            invPay.toWallet = toWalletLoaded;
                        }
                    }
                    // POS and tab modes, or any mode while PosM is set, restore the order type.
                    if (BillMode == Constants.BillMode.PosBill || BillMode == Constants.BillMode.PosOrder || BillMode == Constants.BillMode.TabOrder || BillMode == Constants.BillMode.RunningOrder
                        || BillMode == Constants.BillMode.TabBill || SettingsModel._PelbevanSet.PosM)
                    {
                        PelbeVanInvoiceHelper.RestOrderType(this, Orderx.orderType);
                    }

                    // Item search is hidden and the sales buttons are locked.
                    UI.ItemSearchShow = false;
                    UI.LockSalesButtons = true;

                    invPay.ShallowCopy();
                    // The loaded payment method is restored from CCC, then the trade buttons are
                    // set and the cheque state is synced from the ledger.
                    invPay.RestoreLoadedPaymentMethod(CCC);
                    await PelbeVanInvoiceHelper.SetTradeWindowButtons(this);
                    await PelbeVanInvoiceHelper.SyncInvoiceChequeUiFromLedgerAsync(this);

                    // A plain load ends with the requested number shown; a conversion keeps the
                    // temporary number it was given.
                    if (!converting && !string.IsNullOrEmpty(loadIdForSql))
                    {
                        InvoiceNo = InvoiceNoTemp = loadIdForSql;
                    }
                    // Refresh the conversion source references.
                    NotifyConversionSourceRefs();
            }
            finally
            {
                // Only the newest load clears InvoiceLoading; an older load that finishes late
                // leaves the flag to the newer one.
                if (loadGen == _loadGeneration)
                    InvoiceLoading = false;
            }
        }

        // =========================
        // LOAD INVOICE
        // =========================
        public async Task openInvoice(
            bool newInvoice,
            string explicitInvoiceNo = null,
            bool converting = false,
            bool _deleteConvert = false,
            string order = "",
            List<int> mergeRowIds = null)
        {
            // openInvoice loads a saved bill like LoadInvoiceData, with these differences. A call
            // made while a load runs does nothing. There are no conversion caps. Pinned numbers
            // filter only deleted rows and match on the trimmed number. Rows map through a
            // SalesItems initializer, and ingredient entries carry no variant or location. Stock
            // locations are not populated. The job card lookup has no ordering and restores no
            // print template or time, and every conversion becomes Bill1. myGen stays 0 when the
            // call is skipped.
            int myGen = 0;   // stale-write guard
            bool isMerge = mergeRowIds != null && mergeRowIds.Count > 0;
            // When a load is already running, the whole body is skipped and the call returns at
            // once.
            if (!InvoiceLoading)
            {
                myGen = ++_loadGeneration;
                InvoiceLoading = true;

                string invoiceNo;
                if (string.IsNullOrWhiteSpace(explicitInvoiceNo))
                    invoiceNo = (InvoiceNo ?? "").Trim();
                else
                    invoiceNo = explicitInvoiceNo.Trim();

                string table = Table;

                BillMode currentBillMode = BillMode;
                var currentBillFormat = BillFormat;

                bool toWallet = false;
                try
                {

                    if (!isMerge)
                    {
                        // newinvoice is called with true and is not awaited here.
                        if (newInvoice) ZendeRix.cs.PelbeVanInvoiceHelper.newinvoice(this, true);
                        else this.Dispose();
                        editing = true;
                        InvoiceNo = invoiceNo;
                        Table = table;
                        BillMode = currentBillMode;
                        _editingPostedBillMode = currentBillMode;
                        BillFormat = currentBillFormat;
                        UI.LockSalesButtons = false;
                        convertedFromOrder = converting;
                        deleteConvert = _deleteConvert;
                    }

                    string tabler = Table;
                    if (order == "RunningOrder")
                    {
                        tabler = "orders";
                        RunningOrder = true;
                    }

                    if (BillMode == BillMode.Estimate)
                        tabler = "estimate";

                    if (BillMode == BillMode.Return)
                        tabler = "sales_items";

                    if (order == "BookOrder" || order == "SalesOrder")
                        tabler = "orders";
                    else if (order == "BookSale")
                        tabler = "sales_items";

                    // A _temp hint (or no hint on a pinned number) is resolved to the posted
                    // table of the current bill mode.
                    if (string.Equals(tabler, "sales_items_temp", StringComparison.OrdinalIgnoreCase)
                        || (PinExistingInvoiceNo && string.IsNullOrWhiteSpace(tabler)))
                    {
                        string postedTable = TradingDocumentPostedTable(BillMode);
                        tabler = postedTable;
                    }

                    if (PinExistingInvoiceNo && string.Equals(tabler, "sales_items_temp", StringComparison.OrdinalIgnoreCase))
                        tabler = "sales_items";

                    if (!string.IsNullOrEmpty(tabler))
                    {
                        string closing = "", histModeSql = "", text;
                        // A pinned or explicit number skips the mode filters and drops only rows
                        // marked as deleted.
                        bool invTrim = PinExistingInvoiceNo || !string.IsNullOrWhiteSpace(explicitInvoiceNo);

                        if (invTrim)
                        {
                            closing = "";
                            histModeSql = " AND COALESCE(`refinvoice`,'') NOT IN ('delete1','delete') ";
                        }
                        else if (tabler == "estimate")
                        {
                            closing = " AND (`mode` IN ('Estimate', 'Converted', 'ConvertedSales', 'BookEst', 'JobCard') OR `mode` = 'TabBill') ";
                            histModeSql = " AND (`invoicetype` IN ('Estimate', 'Converted', 'ConvertedSales', 'BookEst', 'JobCard') OR `invoicetype` = 'TabBill') AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                        }
                        else if (BillMode != BillMode.Unknown)
                        {
                            if (BillMode == BillMode.Bill1)
                            {
                                closing = " AND (`mode` = 'Bill1' OR `mode` = 'PosBill' OR `mode` = 'TabBill') ";
                                histModeSql = " AND (`invoicetype` = 'Bill1' OR `invoicetype` = 'PosBill' OR `invoicetype` = 'TabBill' OR `invoicetype` = 'Converted') AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                            }
                            else
                            {
                                closing = $" AND (`mode` = '{BillMode}'  or `mode` = 'TabBill') ";
                                histModeSql = $" AND (`invoicetype` = '{BillMode}' or `invoicetype` = 'TabBill' or `invoicetype` = 'Converted') AND COALESCE(refinvoice,'') NOT IN ('delete1','delete') ";
                            }
                        }

                        var insertNo = PelbeVanDb.MEs(invoiceNo);
                        // The stored spelling is resolved with the history filter. The generation
                        // check below stops an older call before it changes the bill.
                        string storedInvoiceNo = await ResolveStoredInvoiceNoForLoadAsync(tabler, invoiceNo, histModeSql, invTrim);

                        // A newer open superseded this one while awaiting I/O — bail before any mutation.
                        if (myGen != _loadGeneration) return;

                        OriginalUntrimmedInvoiceNo = storedInvoiceNo;
                        if (!string.IsNullOrWhiteSpace(storedInvoiceNo) && !string.Equals(storedInvoiceNo, invoiceNo, StringComparison.Ordinal))
                        {
                            invoiceNo = storedInvoiceNo.Trim();
                            InvoiceNo = invoiceNo;
                            insertNo = PelbeVanDb.MEs(invoiceNo);
                        }

                        // Pinned numbers match on the trimmed InvoiceNo column; other loads match
                        // exactly.
                        string invoiceSql = invTrim
                            ? $"SELECT * from `{tabler}` WHERE TRIM(`InvoiceNo`)='{insertNo}' {histModeSql}  "
                            : $"SELECT * from `{tabler}` WHERE `InvoiceNo`='{insertNo}' {histModeSql}  ";

                        string qry = invoiceSql;

                        // Merge load: restrict to the selected rows instead of every row sharing the invoice number.
                        if (isMerge)
                            qry += $" AND `id` IN ({string.Join(",", mergeRowIds)}) ";

                        // The header lookup matches the same way and, for pinned numbers, takes
                        // only the first header.
                        string moreDetailsSql = invTrim
                            ? $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tabler}' and TRIM(`RefNo`)='{insertNo}' {closing} LIMIT 1;"
                            : $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tabler}' and `RefNo`='{insertNo}' {closing} ;";

                        if (isMerge)
                            text = "";
                        else
                            text = await PelbeVanDb.MySQLStringAsync(moreDetailsSql);

                        if (myGen != _loadGeneration) return;

                        // Fallback without the mode filter when the filtered lookup found nothing.
                        if (!isMerge && string.IsNullOrWhiteSpace(text))
                        {
                            text = await PelbeVanDb.MySQLStringAsync(
                                invTrim
                                    ? $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tabler}' and TRIM(`RefNo`)='{insertNo}' LIMIT 1;"
                                    : $"SELECT `MoreDetails` FROM `moredetails` WHERE `Table`='{tabler}' and `RefNo`='{insertNo}' LIMIT 1;");

                            if (myGen != _loadGeneration) return;
                        }

                        _tableTemp = tabler;
                        Table = tabler;

                        InvMoreDetails tempmoredetails;

                        if (ZendeRixHelper.IsValidJson(text))
                        {
                            tempmoredetails = JsonConvert.DeserializeObject<InvMoreDetails>(text) ?? new InvMoreDetails();
                            Shipmentx = tempmoredetails.Shipmentx.ShallowCopy();
                            Orderx = tempmoredetails.Orderx.ShallowCopy();
                            cardType = Shipmentx.cardType;
                            toWallet = tempmoredetails.PayX.toWallet;

                            invPay = tempmoredetails.PayX.ShallowCopy();
                            invPay.toWallet = toWallet;
                            invPay.TBal = tempmoredetails.PayX.TBal;
                            invPay.cash = tempmoredetails.PayX.cash;
                            invPay.LoadedWalletOnInvoice = Math.Max(0, tempmoredetails.PayX.TWallet);
                            LoadedDueOnInvoice = Math.Max(0, tempmoredetails.PayX.TDue);
                            if (tempmoredetails.IssuedGroupCoupons != null && tempmoredetails.IssuedGroupCoupons.Count > 0)
                            {
                                IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>(tempmoredetails.IssuedGroupCoupons);
                                if (Orderx != null && string.IsNullOrWhiteSpace(Orderx.GroupCoupons))
                                    Orderx.GroupCoupons = string.Join(", ", tempmoredetails.IssuedGroupCoupons.Select(c => c.CouponCode));
                            }
                            else
                            {
                                IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>();
                            }
                            tempmoredetails.PayX.ShowPartPayment = false;

                            // detect order table
                            if (tabler == "orders")
                            {
                                invPay.TAdv = Orderx.AdvanceAmount;
                            }
                        }

                        bool first = true;

                        // Columns are read with their typed getters. The moredetails JSON goes
                        // through TryDeserialize, delivered and serviceitem go through Sql.ToBool,
                        // and the device label comes from ResolveDeviceLabel.
                        await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                            qry,
                            r => new SalesItems()
                            {
                                Id = r.GetInt32("id"),
                                ItemID = r.GetString("uid"),
                                Item = r.GetString("item"),
                                Code = r.GetString("code"),
                                Alias = r.GetString("alias"),
                                Qty = r.GetDouble("qty"),

                                Wholesale = r.GetDouble("wholesale"),
                                Mrp = r.GetDouble("mrp"),
                                Cost = r.GetDouble("cost"),
                                NetCost = r.GetDouble("netcost"),
                                Addcost = r.GetDouble("addcost"),
                                Price = r.GetDouble("price"),
                                Profit = r.GetDouble("profit"),
                                Porc = r.GetString("porc"),
                                Batch = r.GetString("batch"),
                                SInCust = r.GetInt32("sincincust"),
                                Size = r.GetString("size"),
                                Tax = r.GetString("vat"),
                                Cess = r.GetString("cess"),
                                IGST = r.GetDouble("igst"),
                                Discamt = r.GetDouble("disc"),
                                Disc = r.GetDouble("disc1"),
                                Tenderdamt = r.GetDouble("thold_price"),
                                Cardpayment = r.GetDouble("card_price"),
                                Ccc = r.GetString("ccc"),
                                Ref = r.GetString("ref"),

                                Agent = r.GetString("agent"),
                                Staff = r.GetString("staff"),
                                Admin = r.GetString("admin"),

                                InvoiceNo = r.GetString("InvoiceNo"),
                                InvoiceNo1 = r.GetInt32("InvoiceNo1"),
                                Date = r.GetDateTime("date"),
                                Time = r.SafeGetString("time") ?? "",
                                Qtyin = r.GetString("qty_in"),
                                Invvid = r.GetInt32("invvtype"),
                                Moredetails = ZendeRixHelper.TryDeserialize<SalesMoreDetails>(r.GetStringOrNull("moredetails")),
                                Bundle = r.GetDouble("bundle"),
                                AgentId = r.GetString("prev_id"),
                                Cosid = r.GetString("Cosid"),
                                CosName = r.GetString("CosName"),
                                Biller = r.GetInt32("invbiller").ToString(),
                                InvType = r.GetString("invtype"),
                                Invoicetype = r.GetString("invoicetype"),
                                Usr = r.GetString("user") ?? "",
                                Device = ResolveDeviceLabel(r),
                                BillStatus = r.GetString("billstatus"),
                                Delivered = Sql.ToBool(r.GetInt32("delivered")),
                                Refinvoice = r.GetString("refinvoice"),
                                ServiceItem = Sql.ToBool(r.GetInt32("serviceitem")),

                            }))
                        {
                            // Header data is taken from the first row only.
                            if (first && !isMerge)
                            {
                                returnInvDate = DateTime.Today.ToString("yyyy-MM-dd");
                                first = false;

                                // The source references are recorded as in LoadInvoiceData, but
                                // NotifyConversionSourceRefs is not raised.
                                if (RunningOrder)
                                {
                                    Orderx.ConvertFromRefNo = row.InvoiceNo;
                                    Orderx.ConvertFromMode = row.Invoicetype;
                                    Orderx.ConvertFromTable = tabler;
                                }
                                else if (!converting)
                                {
                                    invDate = row.Date ?? DateTime.Today;
                                    invTime = DateTime.Parse(invDate.ToString("yyyy-MM-dd") + " " + row.Time);
                                    Orderx.PrevDate = invDate.ToString("yyyy-MM-dd");
                                }
                                else
                                {
                                    Orderx.ConvertFromRefNo = row.InvoiceNo;
                                    Orderx.ConvertFromMode = row.Invoicetype;
                                    Orderx.ConvertFromTable = tabler;
                                }

                                if (tabler == "sales_items")
                                {
                                    Ref = row.Ref;
                                    CCC = row.Ccc;
                                    cardamt = ZendeRixHelper.ToDouble(row.Cardpayment.ToString() ?? "0");
                                    CashpaidTxt = ZendeRixHelper.ToDouble(row.Payment.ToString() ?? "0");
                                }

                                if (string.IsNullOrEmpty(row.AgentId) == false)
                                {
                                    Orderx.BookingAgent = Agent = row.AgentId;
                                    Orderx.Orderagent = await PelbeVanDb.MySQLStringAsync($"SELECT CONCAT(`fname_staff`,' ',`lname_staff`) FROM `staff_register` WHERE `idstaff_register` ='{PelbeVanDb.MEs(row.AgentId)}' ");
                                }

                                if (string.IsNullOrEmpty(row.Cosid) == false)
                                {
                                    CustomerSearch = row.CosName ?? string.Empty;
                                    Customerx.cosid = row.Cosid ?? string.Empty;
                                    AllowCustomerSearch = false;
                                    ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(this, row.Cosid ?? string.Empty);
                                }
                                // The requested number takes precedence over the row's number when
                                // one was given.
                                InvoiceNoTemp = InvoiceNo = string.IsNullOrEmpty(invoiceNo) ? (row.InvoiceNo ?? "") : invoiceNo;
                                InvoiceNo1 = row.InvoiceNo1.ToString() ?? "";
                                BillerId = row.Biller ?? "";
                                invvvtxt = row.Invvid.ToString() ?? "";
                                BillFormat = Orderx.BillJson;
                                // Loaded rows adopt their own bill mode.
                                if (Enum.TryParse(row.Invoicetype, out BillMode parsedBillMode))
                                {
                                    BillMode = parsedBillMode;
                                    _editingPostedBillMode = parsedBillMode;
                                }
                                BillStatus = row.BillStatus ?? string.Empty;
                                editing = true;
                                // The highest row id under this number is kept as a string.
                                string chk = await PelbeVanDb.MySQLStringAsync($"SELECT MAX(id) FROM `{tabler}` WHERE InvoiceNo = '{insertNo}'");
                                _editLoadedMaxId = chk;

                                if (tabler == "sales_items")
                                {
                                    editing = true;
                                    counterCloseTime = row.Ref ?? string.Empty;
                                    if (string.IsNullOrEmpty(counterCloseTime.Replace(" ", "")) == false)
                                    {
                                        counterOpen = false;
                                    }
                                }
                                else if (tabler == "orders")
                                {
                                    editing = true;
                                    if (Orderx.AdvanceAmount > 0 && invPay.XPart)
                                    {
                                        invPay.cash = 0;
                                        invPay.ClearaddPay();
                                        invPay.TAdv = Orderx.AdvanceAmount;
                                        counterCloseTime = await PelbeVanDb.MySQLStringAsync($"SELECT coalesce(`moredetails`->> '$.closing','') FROM acctransaction WHERE `Type`= 'Order' AND `PelbevanRef`= '{BillMode}' AND `Reference`= '{insertNo}'");

                                        if (string.IsNullOrEmpty(counterCloseTime.Replace(" ", "")) == false)
                                        {
                                            counterOpen = false;
                                        }
                                    }
                                    else
                                    {
                                        invPay.Dispose();
                                        invPay.Payee = Customerx.cosid;
                                        invPay.invTotal = invPay.ConvTotal;
                                        ZendeRix.cs.PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                                    }
                                    invPay.cash = invPay.invTotal;
                                }
                                else if (tabler.ToLower() == "estimate")
                                {
                                    editing = true;
                                }

                                if (BillMode == BillMode.BookSale || BillMode == BillMode.BookOrder)
                                {
                                    editing = true;
                                }
                            }

                            var tempData = new InvoiceData();
                            _InvoiceData.isDataAdding = true;

                            // Preserve the source row PK verbatim.
                            tempData.RowId = row.Id ?? 0;
                            if (tempData.RowId != 0) _loadedRowIds.Add(tempData.RowId);


                            tempData.uid = row.ItemID ?? "";
                            tempData.qty = tempData.maxSale = row.Qty ?? 0;
                            tempData.uniqid = Guid.NewGuid().ToString("N");

                            // Return rows are negated here but not flagged with isReturn; the
                            // stock step below also tests the mode.
                            if (BillMode == BillMode.Return)
                            {
                                tempData.qty = tempData.qty * -1;
                                returnInvDate = (row.Date ?? DateTime.Today).ToString("yyyy-MM-dd");
                                returnInvNo = row.InvoiceNo ?? "";
                                invDate = row.Date ?? DateTime.Today;
                            }
                            else
                            {
                                Orderx.PrevInvno = !string.IsNullOrEmpty(Orderx.PrevInvno) ? Orderx.PrevInvno : row.InvoiceNo;
                            }

                            if (order == "RunningOrder")
                            {
                                tempData.RunningOrder = true;
                            }

                            tempData.slNo = NextId;
                            tempData.Bundle = row.Bundle ?? 1;
                            tempData.Name = row.Item ?? "";
                            tempData.Code = row.Code ?? "";
                            tempData.alias = row.Alias ?? "";
                            // Here a line is inter-state only when its row has a non-zero IGST and
                            // the bill is inter-state.
                            tempData.intersate = !(row.IGST == 0 || !Shipmentx.Interstate);

                            tempData.Tx = row.Tx ?? "";
                            tempData.Cess = ZendeRixHelper.ToDouble(row.Cess ?? "0");
                            tempData.Tax = row.Vat ?? 0;
                            tempData.MRP = row.Mrp ?? 0;
                            tempData.NUE = "Edit";

                            tempData.qtyin = new InvoiceDataQtyUnits { UoM = row.Qtyin ?? string.Empty, Conv = row.Bundle ?? 1 };
                            tempData.BuyingPrice = row.Wholesale ?? 0;
                            tempData.uniqid = Guid.NewGuid().ToString("N");

                            // Carry refinvoice from DB row
                            tempData.RefInvoice = row.Refinvoice ?? string.Empty;
                            if (tabler == "sales_items")
                                tempData.CancelOrder = row.Ref == "delete" || row.Ref == "delete1" ? true : false;
                            else if (tabler == "orders")
                                tempData.CancelOrder = string.Equals(row.Refinvoice, "delete", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(row.Refinvoice, "delete1", StringComparison.OrdinalIgnoreCase);

                            ZendeRix.cs.PelbeVanInvoiceHelper.LoadItemMore(tempData);

                            // A zero buying price is looked up among service items, those with
                            // IsItemInService set and ItemServicesTxt "Services", whose
                            // ExtractedUID matches; otherwise it stays 0.
                            if (tempData.BuyingPrice == 0) tempData.BuyingPrice = ItemsModel._itemList.ItemList.Where(x => x is { IsItemInService: true } and { ItemServicesTxt: "Services" } && x.ExtractedUID == tempData.uid).Any() ? ItemsModel._itemList.ItemList.Where(x => x is { IsItemInService: true } and { ItemServicesTxt: "Services" } && x.ExtractedUID == tempData.uid).First().BuyingPrice : 0;

                            tempData.moreDetails = row.Moredetails.ShallowCopy();
                            tempData.moreDetails.bookingX.members.CalcTotal();

                            if (row.Moredetails.SCat.Any())
                            {
                                foreach (string _scat in row.Moredetails.SCat.Select(x => x.Desc).ToList())
                                {
                                    if (tempData.item_More.SCat.Any(y => y.Desc == _scat))
                                        tempData.item_More.SCat.Where(y => y.Desc == _scat).First().active = true;
                                }
                            }
                            if (tempData.moreDetails.HasBatch == true)
                            {
                                tempData.item_More.BatchList.Clear();
                                foreach (var dd in ItemsModel._itemList.ItemSearchList.Where(x => x.UID == tempData.uid).ToList())
                                {
                                    if (dd.Batch != null && !string.IsNullOrEmpty(dd.Batch.BatchNo))
                                    {
                                        tempData.item_More.BatchList.Add(dd.Batch);
                                    }
                                }
                            }

                            // The stored price minus AC, addon and order-type surcharge becomes
                            // the shown rate, as in LoadInvoiceData.
                            tempData.price = (row.Price ?? 0) - (tempData.moreDetails.AC + tempData.moreDetails.Addon + tempData.moreDetails.OrderTypeSurchargeAmt);
                            ZendeRix.cs.PelbeVanInvoiceHelper.RestoreSavedLineChildAndPrice(tempData);

                            ZendeRix.cs.PelbeVanInvoiceHelper.PopulateQtyUnits(tempData);
                            if (tabler != "estimate")
                            {
                                double stock_in = 0, stock_out = 0, stock_in_hold = 0, stock_out_hold = 0;
                                // ServiceType is true for rental lines, which count as holds
                                // rather than stock out or in.
                                bool ServiceType = tempData.Porc == ItemsType.Rental || tempData.moreDetails.porc == ItemsType.Rental;
                                if (tabler == "sales_items" || tabler == "sales_items_temp")
                                {
                                    if (ServiceType)
                                    {
                                        stock_out_hold = (tempData.isReturn == true || BillMode == BillMode.Return) == false ? (tempData.qty * tempData.Bundle) : 0;
                                        stock_in_hold = (tempData.isReturn == true || BillMode == BillMode.Return) == true ? (tempData.qty * tempData.Bundle) : 0;
                                    }
                                    else
                                    {
                                        stock_out = (tempData.isReturn == true || BillMode == BillMode.Return) == false ? (tempData.qty * tempData.Bundle) : 0;
                                        stock_in = (tempData.isReturn == true || BillMode == BillMode.Return) == true ? (tempData.qty * tempData.Bundle) : 0;
                                    }
                                }
                                else if (tabler == "orders")
                                {
                                    stock_out_hold = (tempData.isReturn == true || BillMode == BillMode.Return) == false ? (tempData.qty * tempData.Bundle) : 0;
                                    stock_in_hold = (tempData.isReturn == true || BillMode == BillMode.Return) == true ? (tempData.qty * tempData.Bundle) : 0;
                                }

                                // Ingredient entries here carry only the uid and the quantities.
                                if (tempData.moreDetails.InStock.Any())
                                {
                                    foreach (var ingr in tempData.moreDetails.InStock)
                                    {
                                        AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            Stock_in = stock_in * ingr.ingredient_qty,
                                            Stock_out = stock_out * ingr.ingredient_qty,
                                            Stock_in_hold = stock_in_hold * ingr.ingredient_qty,
                                            Stock_out_hold = stock_out_hold * ingr.ingredient_qty,
                                            UID = ingr.ingredient_id,
                                        });
                                    }
                                    string variant = string.Empty;
                                    if (tempData.moreDetails.VIdx != 0)
                                    {
                                        if (tempData.moreDetails.SingleCode == true)
                                        {
                                            variant = $"{tempData.moreDetails.VIdx}";
                                        }
                                        else if (tempData.moreDetails.MultiCode == true)
                                        {
                                            variant = $"{tempData.moreDetails.VIdx}✰{tempData.moreDetails.VCode}";
                                        }

                                    }
                                    AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = tempData.uid,
                                        Variant_id = variant,
                                        Batch_id = tempData.moreDetails.Batch.BatchNo,
                                        Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                        Stock_in = stock_out,
                                        Stock_out = stock_in,
                                        Stock_in_hold = stock_out_hold,
                                        Stock_out_hold = stock_in_hold,
                                    });
                                }


                                // One entry of one Bundle per code, in whichever direction was
                                // positive.
                                if (tempData.moreDetails.MultiCode && tempData.moreDetails.VCodeList?.Count > 0)
                                {
                                    double stock_in_m, stock_out_m, stock_in_hold_m, stock_out_hold_m;
                                    stock_in_m = stock_out > 0 ? 1 * tempData.Bundle : 0;
                                    stock_out_m = stock_in > 0 ? 1 * tempData.Bundle : 0;
                                    stock_in_hold_m = stock_out_hold > 0 ? 1 * tempData.Bundle : 0;
                                    stock_out_hold_m = stock_in_hold > 0 ? 1 * tempData.Bundle : 0;

                                    foreach (var singlecodeList_ in tempData.moreDetails.VCodeList)
                                    {
                                        AddPreviousStockAvailable(new StockAvailableModel
                                        {
                                            UID = tempData.uid,
                                            Variant_id = $"{tempData.moreDetails.VIdx}✰{singlecodeList_}",
                                            Batch_id = tempData.moreDetails.Batch.BatchNo,
                                            Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                            Stock_in = stock_out_m,
                                            Stock_out = stock_in_m,
                                            Stock_in_hold = stock_out_hold_m,
                                            Stock_out_hold = stock_in_hold_m,
                                        });
                                    }
                                }
                                else
                                {
                                    string variant = string.Empty;
                                    if (tempData.moreDetails.VIdx != 0)
                                    {
                                        if (tempData.moreDetails.SingleCode == true)
                                        {
                                            variant = $"{tempData.moreDetails.VIdx}";
                                        }
                                        else if (tempData.moreDetails.MultiCode == true)
                                        {
                                            variant = $"{tempData.moreDetails.VIdx}✰{tempData.moreDetails.VCode}";
                                        }

                                    }
                                    AddPreviousStockAvailable(new StockAvailableModel
                                    {
                                        UID = tempData.uid,
                                        Variant_id = variant,
                                        Batch_id = tempData.moreDetails.Batch.BatchNo,
                                        Loc_id = string.IsNullOrEmpty(tempData.moreDetails.LocationId) ? "" : $"LC_{tempData.moreDetails.LocationId}",
                                        Stock_in = stock_in,
                                        Stock_out = stock_out,
                                        Stock_in_hold = stock_in_hold,
                                        Stock_out_hold = stock_out_hold,
                                    });
                                }
                            }

                            tempData.Porc = tempData.moreDetails.porc;
                            tempData.AdditionalSum();
                            tempData.TxLoad();
                            tempData.editing = true;
                            tempData.ApplyDiscountLimit = false;
                            tempData.DiscountPerOnTaxable = row.Disc ?? 0;

                            AddData(tempData, false, false);
                            _InvoiceData.isDataAdding = false;
                        }

                        AC = Orderx.AC;
                        AddACPrice(true);
                        AddOrderTypeSurcharge();

                        // A merge load stops after the rows, leaving the header and payment
                        // untouched.
                        if (isMerge) return;

                        // hadRows is true when at least one row was read.
                        bool hadRows = !first;
                        string jobNo = Orderx.JC;
                        if (string.IsNullOrEmpty(jobNo) && BillMode == BillMode.JobCard)
                            jobNo = !string.IsNullOrEmpty(invoiceNo) ? invoiceNo : InvoiceNo;

                        if (!string.IsNullOrEmpty(jobNo))
                        {
                            LoadJobStatus();
                            var jobCards = new List<Jobcard>();
                            string jobNoSql = PelbeVanDb.MEs(jobNo);
                            string jobTableSql = PelbeVanDb.MEs(tabler);

                            // The same reader builds the results of both job card lookups.
                            Func<MySqlDataReader, Jobcard> readJobCard = r => new Jobcard()
                            {
                                Id = r.GetInt32("id"),
                                Moredetails = ZendeRixHelper.TryDeserialize<JobCardMain>(r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new JobCardMain()
                            };

                            // The first lookup filters by the load's table and by job or invoice
                            // number, with no ordering; only the first row is taken.
                            await foreach (var jc in PelbeVanDb.MySQLStreamAsync(
                                $"SELECT `id`,`moredetails` FROM jobcard WHERE COALESCE(`moredetails`->>'$.table','') = '{jobTableSql}' AND (COALESCE(`moredetails`->>'$.jobNo', '') = '{jobNoSql}' OR COALESCE(`moredetails`->>'$.invNo', '') = '{jobNoSql}') ; ",
                                readJobCard))
                            {
                                jobCards.Add(jc);
                                break;
                            }

                            // Fallback: job card stored under another table.
                            if (jobCards.Count == 0)
                            {
                                await foreach (var jc in PelbeVanDb.MySQLStreamAsync(
                                    $"SELECT `id`,`moredetails` FROM jobcard WHERE (COALESCE(`moredetails`->>'$.jobNo', '') = '{jobNoSql}' OR COALESCE(`moredetails`->>'$.invNo', '') = '{jobNoSql}') ; ",
                                    readJobCard))
                                {
                                    jobCards.Add(jc);
                                    break;
                                }
                            }

                            if (jobCards.Count == 0)
                            {
                                // No card, no rows, no number and no pin: the load stops here.
                                if (!hadRows && string.IsNullOrEmpty(invoiceNo) && !PinExistingInvoiceNo) return;
                            }
                            else
                            {
                                _jobCard = jobCards[0].Moredetails;
                                _jobCard.idx = jobCards[0].Id.ToString();
                                // JC is taken from the card only when the order has none.
                                if (string.IsNullOrEmpty(Orderx.JC))
                                    Orderx.JC = _jobCard.jobNo;

                                if (!hadRows && string.IsNullOrEmpty(invoiceNo) && !string.IsNullOrEmpty(_jobCard.invNo))
                                    InvoiceNoTemp = InvoiceNo = _jobCard.invNo;
                                else if (!string.IsNullOrEmpty(invoiceNo))
                                    InvoiceNoTemp = InvoiceNo = invoiceNo;

                                // Pinned loads keep the table they were opened from.
                                _tableTemp = PinExistingInvoiceNo ? tabler : _jobCard.table;

                                // The option lists are filled here with case-sensitive comparisons
                                // ("Database", "Supplier"), unlike the ignore-case checks in
                                // LoadInvoiceData.
                                _jobCard.JobCardMd.Data.Where(x => !string.IsNullOrEmpty(x.dbdatas) && x.datafrom == "Database").All(y =>
                                {
                                    if (y.dbdatas == "Supplier")
                                        y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("SupplierId", "Supplier", "supplier");
                                    else if (y.dbdatas == "Customer")
                                        y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("id", "Name", "customer");
                                    else if (y.dbdatas == "Staff")
                                        y.ListitemsIgnore = ZendeRix.cs.PelbeVanInvoiceHelper.LoadToListJC("idstaff_register", "fname_staff", "staff_register");
                                    return true;
                                });

                                foreach (var field in _jobCard.JobCardMd.Data)
                                    field.RestoreSelectedOptions();

                                string jobTable = (_jobCard.table ?? "").Trim();
                                if (string.Equals(jobTable, "estimate", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = true;
                                    UI.ViewJCOrderBtn = true;
                                    UI.btnJCSave = true;
                                }
                                else if (string.Equals(jobTable, "orders", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = true;
                                    UI.btnJCSave = true;
                                }
                                else if (string.Equals(jobTable, "sales_items", StringComparison.OrdinalIgnoreCase))
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = false;
                                    UI.btnJCSave = true;
                                }
                                else
                                {
                                    UI.jobEstimatebtn = false;
                                    UI.ViewJCOrderBtn = false;
                                    UI.btnJCSave = false;
                                }

                                if (deleteConvert)
                                    _jobCard.isEditting = true;

                                editing = true;
                                if (!string.IsNullOrEmpty(_jobCard.cusid) && Customerx.cosid == "")
                                {
                                    AllowCustomerSearch = false;
                                    ZendeRix.cs.PelbeVanInvoiceHelper.SelectCustomer(this, _jobCard.cusid);
                                }
                            }
                        }

                        // Cash and TBal are preserved around inputchenge under the same rules as
                        // in LoadInvoiceData.
                        double preserveCash = invPay.cash;
                        double preserveTBal = invPay.TBal;
                        inputchenge();
                        // Re-apply the stored cash and remainder after the refresh.
                        if (!invPay.XWallet && invPay.XCash && invPay.cash != preserveCash)
                        {
                            if (preserveCash > 0 || preserveTBal > 0)
                            {
                                invPay.cash = preserveCash;
                                if (!toWallet || preserveTBal >= 0)
                                    invPay.TBal = preserveTBal;
                                invPay.CalcTotalBalance();
                            }
                        }
                        prevCustomer = Customerx.cosid;
                        // PayLater resets the payment as in LoadInvoiceData, but the
                        // trading-stream chips are not redrawn.
                        if (BillMode == BillMode.PayLater)
                        {
                            double preserveWalletBalance = invPay.walletBalance;
                            double preserveSpendableWallet = invPay.spendableWallet;
                            invPay.Dispose();
                            invPay.Payee = Customerx.cosid;
                            ZendeRix.cs.PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                            invPay.cash = invPay.invTotal;
                            if (PelbevanPref._orgRules.RoundOff && PelbevanPref._orgRules.RountOffCash)
                            {
                                CashpaidTxt = totalSumRound;
                            }
                            else
                            {
                                CashpaidTxt = totalSum;
                            }
                            invPay.spendableWallet = preserveSpendableWallet;
                            invPay.walletBalance = preserveWalletBalance;
                            if (invPay.XWallet && invPay.walletBalance < 0)
                                ZendeRix.cs.PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
                        }
                        // Every conversion here becomes Bill1 dated today, paid in cash with the
                        // advance kept. Editing and the table are not changed.
                        if (convertedFromOrder)
                        {
                            double tadv = invPay.TAdv;
                            invDate = DateTime.Today;
                            invPay.Dispose();
                            invPay.Payee = Customerx.cosid;
                            invPay.invTotal = invPay.ConvTotal;
                            invPay.XCash = true;
                            BillMode = BillMode.Bill1;
                            invPay.TAdv = tadv;
                            txtxtx = "";
                            inputchenge();
                            invPay.CalcTotalBalance();
                        }
                        // Inter-state is set from the lines alone, replacing the header value.
                        Shipmentx.Interstate = Data.Any(x => x.intersate);
                        if (BillMode == BillMode.BookOrder || BillMode == BillMode.BookEst || BillMode == BillMode.BookSale)
                        {
                            _InvoiceData.moreDetails.bookingX = Data.First().moreDetails.bookingX.ShallowCopy();
                            _InvoiceData.moreDetails.bookingX.members.CalcTotal();
                            if (BillMode == BillMode.BookOrder)
                            {
                                UI.btnBookSave = true;
                                UI.bookEstimatebtn = false;
                            }
                            else if (BillMode == BillMode.BookEst)
                            {
                                UI.btnBookSave = true;
                                UI.bookEstimatebtn = true;
                            }
                            else
                            {
                                UI.btnBookSave = false;
                                UI.bookEstimatebtn = false;
                            }
                        }
                    }

                    // Orders paid in parts with an advance keep cash at 0.
                    if (Orderx != null && Orderx.AdvanceAmount > 0)
                    {
                        if (invPay?.XPart == true)
                        {
                            if (tabler == "orders")
                            {
                                invPay.cash = 0;
                            }
                        }
                    }

                    // TAdv, the wallet reset rule for returns and toWallet are applied as in
                    // LoadInvoiceData.
                    if (invPay != null)
                    {
                        invPay.TAdv = Orderx?.AdvanceAmount ?? 0;

                        if (BillMode == BillMode.Return)
                        {
                            invPay.CanResetWallet = false;
                        }
                        invPay.toWallet = toWallet;
                        invPay.CalcTotalBalance();
                        if (BillMode == BillMode.Return)
                            invPay.toWallet = toWallet;
                    }

                    // POS and tab modes, or any mode while PosM is set, restore the order type.
                    if (BillMode == BillMode.PosBill || BillMode == BillMode.PosOrder || BillMode == BillMode.TabOrder || BillMode == BillMode.RunningOrder || BillMode == BillMode.TabBill || SettingsModel._PelbevanSet.PosM)
                    {
                        ZendeRix.cs.PelbeVanInvoiceHelper.RestOrderType(this, Orderx.orderType);
                    }


                    UI.ItemSearchShow = false;
                    UI.LockSalesButtons = true;
                    invPay.ShallowCopy();
                    invPay.RestoreLoadedPaymentMethod(CCC);
                    await ZendeRix.cs.PelbeVanInvoiceHelper.SetTradeWindowButtons(this);
                    await ZendeRix.cs.PelbeVanInvoiceHelper.SyncInvoiceChequeUiFromLedgerAsync(this);

                    // The requested number is shown at the end, whether or not the load converted.
                    if (!string.IsNullOrEmpty(invoiceNo))
                    {
                        InvoiceNoTemp = InvoiceNo = invoiceNo;
                    }
                }
                finally
                {
                    // Only the current load may release the gate.
                    if (myGen == _loadGeneration) InvoiceLoading = false;
                }
            }
        }


        public ICommand ToggleVCodeCommand
        {
            // Each read builds a new command. A null or disabled code is ignored; any other code
            // has its IsChecked flipped.
            get => new RelayCommand<SelectableVCodeItem>(v => { if (v != null && !v.IsDisabled) { v.IsChecked = !v.IsChecked; } });
        }


        /// <summary>
        /// Each of these properties also builds a new RelayCommand on every read.
        /// </summary>
        public ICommand AddAllitemsBtn { get => new RelayCommand(AddAllItemsClick); }


        public ICommand ReturnNextBtn => new RelayCommand(ReturnNextClick);


        public ICommand ReturnitemRemoveBtn
        {
            get => new RelayCommand(ReturnitemRemoveClick);
        }


        public ICommand ReturnSaveBtn => new RelayCommand(ReturnSaveClick);


        public ICommand F6InvoiceBtn => new RelayCommand(F6InvoicClick);



        public ICommand OrderPayCardBtn => new RelayCommand(OrderPayCardClick);


        public ICommand PaymentCardBtn => new RelayCommand(PaymentCardClick);


        public ICommand inputchengeBtn => new RelayCommand(InputchengeClick);


        public ICommand TradeSaveBtn => new RelayCommand(TradeSaveClick);


        public ICommand InvoiceToggleBtn => new RelayCommand(InvoiceToggleClick);


        public ICommand InvoiceReturnSaveBtn => new RelayCommand(InvoiceReturnSaveClick);


        public ICommand printEstimateBtn => new RelayCommand(printEstimateClick);


        public ICommand ChkBillBtn => new RelayCommand(ChkBillClick);




        /// <summary>
        /// Previous-invoice navigation follows the prevInvoice sales right.
        /// </summary>
        [JsonIgnore] public bool CanNavigatePreviousInvoice => PelbevanPref._accessLimit.sales.prevInvoice;

        [JsonIgnore] public ICommand InvoiceNavigatePreviousCommand => new RelayCommand(InvoiceNavigatePreviousClick);

        [JsonIgnore] public ICommand InvoiceNavigateNextCommand => new RelayCommand(InvoiceNavigateNextClick);

        [JsonIgnore] public ICommand InvoiceSearchLoadCommand => new RelayCommand(InvoiceSearchLoadClick);

        [JsonIgnore] public ICommand ToggleTradingInvoiceNumberSearchCommand => new RelayCommand(ToggleTradingInvoiceNumberSearchClick);


        

                public ICommand PrintTradeSaveBtn => new RelayCommand(PrintTradeSaveClick);

        
                public ICommand UnclosedViewBtn => new RelayCommand<UnpaidBills>(UnclosedViewlick);


        public ICommand UnclosedDisableBtn => new RelayCommand<UnpaidBills>(UnclosedDisableClick);


        /// <summary>
        /// Close callback assigned from outside this class and kept out of JSON.
        /// </summary>
        [JsonIgnore] public Action CloseFn { get; set; }


        

                public ICommand SplitAddNewBtn => new RelayCommand(SplitAddNewClick);

        public ICommand SplitAddToLeftBtn => new RelayCommand(SplitAddToLeftClick);

        public ICommand SplitSaveBtn => new RelayCommand(SplitSaveClick);

        


        public ICommand CustomerNameKeyDown => new RelayCommand(cosname1_KeyDown);

    // The trade page's payment defaults and the sales-return page set-up (001 Pages/Sales).
    /// <summary>
    /// Raised when the trade payment controls are ready for this bill; the trade page (MW_Trading)
    /// then selects and focuses the default payment method.
    /// </summary>
    public event EventHandler? TradePaymentUiReady;

    /// <summary>
    /// A new bill on a trade page whose payment grid is pinned open shows the default payment
    /// method as soon as the page opens; a bill being edited keeps its loaded method.
    /// </summary>
    [JsonIgnore]
    public bool ShouldDefaultPaymentOnOpen => !editing && UI.PinPaymentGrid;

    /// <summary>The payment methods switched on in the organisation rules (Cash, Card, UPI ...).</summary>
    [JsonIgnore]
    public BillPaymentMethods PayMethods => PelbevanPref._orgRules.Pay;

    /// <summary>
    /// Selects the default payment method (cash) on the bill. With <paramref name="onlyIfChangeable"/>
    /// a bill whose method may not be changed any more (already paid through a channel) keeps it.
    /// </summary>
    public void SelectDefaultPaymentMethod(bool onlyIfChangeable)
    {
        // With onlyIfChangeable set, a bill whose method can no longer change keeps it and the
        // default is not applied.
        if (onlyIfChangeable && !invPay.CanChangePayMethod)
            return;
        invPay.SetDefaultPaymentTMethod();
    }

    /// <summary>
    /// Puts the bill in the sales-return window's form: the return window type, a return bill mode
    /// (an edited return stays SalesReturnEdit) and the window's save buttons. Safe to run again.
    /// </summary>
    public void PrepareSalesReturnWindow()
    {
        // The window type becomes SalesReturn unless it is already one of the two return kinds.
        if (_windowType != SalesWindowType.SalesReturn && _windowType != SalesWindowType.SalesReturnNoRef)
            _windowType = SalesWindowType.SalesReturn;
        // The mode comes from the window type unless the bill is already Return or
        // SalesReturnEdit.
        if (BillMode != BillMode.Return && BillMode != BillMode.SalesReturnEdit)
            BillMode = PelbeVanInvoiceHelper.FindBillModeFromWindowType(_windowType);
        // Loadmod then sets up the window for this bill.
        PelbeVanInvoiceHelper.Loadmod(this);
    }

    // Line reordering, dialog cancel commands and the template import switch of the 001 sales controls.
    /// <summary>
    /// Moves a dragged line to a position of the bill; the index is clamped to the list (with 4
    /// lines 9 becomes 3). A line not on the bill is ignored.
    /// </summary>
    public void MoveDataItemToIndex(InvoiceData draggedItem, int dropIndex)
    {
        // An empty bill gives IndexOf -1 and returns here, before Math.Clamp, which needs at least
        // one line.
        if (Data == null || draggedItem == null) return;
        int oldIndex = Data.IndexOf(draggedItem);
        if (oldIndex < 0) return;
        // Example: with 4 lines, a drop index of 9 becomes 3 and -2 becomes 0.
        int newIndex = Math.Clamp(dropIndex, 0, Data.Count - 1);
        if (oldIndex == newIndex) return;
        Data.Move(oldIndex, newIndex);
    }

    /// <summary>
    /// Moves a dragged line onto the place of another line; with no target (or one not on the
    /// bill) the line goes to the end.
    /// </summary>
    public void MoveDataItem(InvoiceData draggedItem, InvoiceData targetItem)
    {
        if (Data == null || draggedItem == null) return;
        int oldIndex = Data.IndexOf(draggedItem);
        if (oldIndex < 0) return;
        // A missing or unknown target gives the last index: dragging the first of 4 lines there
        // moves it to index 3.
        int newIndex = targetItem != null ? Data.IndexOf(targetItem) : Data.Count - 1;
        if (newIndex < 0) newIndex = Data.Count - 1;
        if (oldIndex == newIndex) return;
        Data.Move(oldIndex, newIndex);
    }

    /// <summary>
    /// An edited line of a saved booking/order is not removed but cancelled: it is logged in the
    /// order's cancel list and kept on the bill marked cancelled, so the kitchen/booking sees it.
    /// </summary>
    public async Task ConvertEditLineToCancelled(InvoiceData line)
    {
        // Lines that are not on the bill, or are already cancelled, are ignored.
        if (line == null || !Data.Contains(line) || line.CancelOrder) return;
        // A copy of the line is logged. When AddToCanceledList refuses it, the line stays
        // unchanged.
        if (!await PelbeVanInvoiceHelper.AddToCanceledList(this, line.ShallowCopy())) return;
        line.CancelOrder = true;
        // The line stays on the bill marked cancelled with NUE "delete1", and the bill is
        // recalculated.
        line.NUE = "delete1";
        inputchenge();
    }

    /// <summary>Cancels a card-terminal payment that is running, else closes its dialog.</summary>
    [JsonIgnore] public ICommand CancelPosPayBtn => new RelayCommand(CancelPosPayClick);

    /// <summary>Stops waiting for the UPI QR payment: the QR dialog closes.</summary>
    [JsonIgnore] public ICommand CancelUpiQrBtn => new RelayCommand(() =>
    {
        // Errors from closing the QR dialog are ignored.
        try { PelbeVanInvoiceHelper2.GetService().CloseUpiQr(); }
        catch { }
    });

    /// <summary>Item templates may be imported: the bill is a sale that can still take lines (not saving, not a return).</summary>
    [JsonIgnore] public bool CanViewImportTemplate => !IsSaving && BillMode != BillMode.Return && BillMode != BillMode.SalesReturnEdit;
}
