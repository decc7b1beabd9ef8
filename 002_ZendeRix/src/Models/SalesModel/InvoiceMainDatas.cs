using CommunityToolkit.Mvvm.Input;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models.FastReportModel;
using ZendeRix.Moddel;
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

namespace ZendeRix.Models.SalesModel;

public partial class InvoiceMainDatas : IDisposable, INotifyPropertyChanged
{
    private async void OnRestaurantSubCategoryClickAsync(ItemsModel.catDetails _selectedSub)
    {
        // A null subcategory returns before the cancel below, so a load that is already running
        // keeps going.
        if (_selectedSub == null)
            return;

        // Cancel the load started by an earlier click before replacing its source, so its pending
        // awaits throw OperationCanceledException and it stops adding items to the collections
        // this click is about to clear.
        _restCategoryLoadCts?.Cancel();
        _restCategoryLoadCts?.Dispose();
        _restCategoryLoadCts = new CancellationTokenSource();
        // The token is kept in a local so that this run keeps observing its own source after a
        // later click replaces _restCategoryLoadCts.
        var token = _restCategoryLoadCts.Token;

        // Find selected parent category
        var parentCat = ItemsModel._itemCategory.Data.FirstOrDefault(x => x.details.isSelected);

        // When no parent category is selected, this returns after the previous load was cancelled,
        // so nothing is left loading.
        if (parentCat == null)
            return;

        UI.ShowMenu = true;

        ItemsModel._itemCategory.ShowSearch = false;
        ItemsModel._itemCategory.ShowCatItems();

        // All stops at the first false, so the lambda returns true to make it visit every
        // category.
        ItemsModel._itemCategory.Data.All(x =>
        {
            x.details.isSelected = false;
            return true;
        });
        // parentCat comes from Data, so the loop above has just cleared it, and this toggle always
        // leaves it selected.
        parentCat.details.isSelected = !parentCat.details.isSelected;
        // Deselect all subcategories
        parentCat.SubCat.All(x =>
        {
            x.isSelected = false;
            return true;
        });

        if (parentCat.RestItemCollection.Count > 0)
            parentCat.RestItemCollection.Clear();

        // Other subcategories lose their items, but the selected one keeps its items until
        // AddRestCategoryBrowseItemsProgressiveAsync replaces them.
        parentCat.SubCat.All(x =>
        {
            if (!ReferenceEquals(x, _selectedSub) && x.RestItemCollection.Count > 0)
                x.RestItemCollection.Clear();
            return true;
        });

        _selectedSub.isSelected = true;

        ItemsModel._itemCategory.EnterRestCategory(parentCat, _selectedSub.catName);
        ItemsModel._itemCategory.SetRestCategoryBrowseBatchLoading(true);
        try
        {
            // These fields record the category being browsed, for the load-more command set below.
            _restMoreItemCategory = null;
            _restMoreCatDetails = _selectedSub;
            _restMoreCategory = parentCat.details.catName;
            _restMoreMain = _selectedSub.catName;

            var (firstPage, totalCount) = await GetRestCategoryBrowsePageAsync(
                _restMoreCategory, _restMoreMain, 0, token);

            _selectedSub.RestItemTotalCount = totalCount;
            // A new command is assigned on every click of this subcategory.
            _selectedSub.LoadMoreCommand = new RelayCommand<ItemsModel.catDetails>(OnSubCategoryLoadMoreAsync);

            // Progress is reset to zero of the new total before any items from the first page are
            // added.
            ItemsModel._itemCategory.UpdateRestCategoryBrowseProgress(0, totalCount);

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
            // A cancelled load was replaced by a newer click, so this skips the final UI.ShowMenu.
            // The finally block below still runs.
            return;
        }
        finally
        {
            // This runs on every exit, including cancellation, so the batch-loading state is
            // always switched off for this run.
            ItemsModel._itemCategory.SetRestCategoryBrowseBatchLoading(false);
        }

        UI.ShowMenu = true;
    }

    /// <summary>
    /// Gets the total count first and then one page of up to RestCategoryItemLimit items starting
    /// at skip. The token is checked before and between the two background queries.
    /// </summary>
    private async Task<(List<ItemsMain> page, int totalCount)> GetRestCategoryBrowsePageAsync(
        string category,
        string mainCategory,
        int skip,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // The token passed to Task.Run only stops a task that has not started yet. The query
        // receives the token as well so it can stop part way.
        var total = await Task.Run(
            () => ItemsModel._itemList.GetRestaurantPosCategoryTotalCount(category, mainCategory, token),
            token);
        token.ThrowIfCancellationRequested();

        var page = await Task.Run(
            () => ItemsModel._itemList.GetRestaurantPosCategoryItemsPage(
                category, mainCategory, skip, RestCategoryItemLimit, token),
            token);

        return (page, total);
    }

    /// <summary>
    /// Adds a page to restCollection one item at a time and reports progress after every batch and
    /// after the last item. replaceExisting empties the collection first.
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

        // ItemList is cleared before the collection, so nothing derived from it remains once the
        // items are removed.
        if (replaceExisting)
        {
            clearItemListBeforeReplace?.Invoke();
            if (restCollection.Count > 0)
                restCollection.Clear();
        }

        // An empty page adds nothing and reports no progress, so the bar stays at the value set
        // before the call.
        for (var i = 0; i < page.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            restCollection.Add(page[i]);

            // RestCategoryItemBatchSize must be positive, because the modulo throws
            // DivideByZeroException at zero. With a batch size of 20 and 45 items, progress is
            // reported at 20, 40 and 45, and the delay runs only after 20 and 40.
            var hitBatch = (i + 1) % RestCategoryItemBatchSize == 0;
            var isLast = i == page.Count - 1;
            if (hitBatch || isLast)
            {
                // Progress counts the whole collection, so when replaceExisting is false the items
                // already there are included. Progress stays cumulative across load-more pages.
                ItemsModel._itemCategory.UpdateRestCategoryBrowseProgress(restCollection.Count, totalCount);
                if (!isLast)
                    await Task.Delay(1, token);
            }
        }
    }
    /// <summary>
    /// Newtonsoft.Json skips these delegates when serializing this object.
    /// </summary>
    [JsonIgnore]
    public Action SearchItemFocus { get; set; }
    [JsonIgnore]
    public Action CustomerSearchFocus { get; set; }
    /// <summary>
    /// Each of these expression-bodied properties creates a new command instance every time it is
    /// read.
    /// </summary>
    public ICommand ShowHoldInvoices => new RelayCommand(OnShowHoldInvoicesClick);

    private void OnShowHoldInvoicesClick(object obj)
    {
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
        UI.salesSettings.SaveSalesSettings();
    }
    public ICommand QtyMinus => new RelayCommand<InvoiceData>(OnQtyMinusClick);
    public ICommand QtyAdd => new RelayCommand<InvoiceData>(OnQtyAddClick);
    public ICommand OrderDetailsDonBtn => new RelayCommand<InvoiceMainDatas>(OrderDetailsDonClick);
    public IAsyncCommand CustomerAddBtn => new RelayCommandAsync(CustomerAddClick);
    public ICommand RestSeatSelected => new RelayCommand<SingleTable>(OnRestSeatSelected);
    public ICommand RestActiveSeatSelected => new RelayCommand<SingleTable, string>((t, s) => OnRestActiveSeatSelected(t, s));
    public ICommand RestActiveSeatFlyout => new RelayCommand<SingleTable>(OnRestActiveSeatFlyout);
    public ICommand RestAddTableToOrder => new RelayCommand<SingleTable>(OnRestAddTableToOrder);
    public ICommand TableServiceAction => new RelayCommand<SingleTable, string>((t, a) => OnTableServiceAction(t, a));
    public ICommand RestFloorSelected => new RelayCommand<SingleFloor>(OnRestFloorSelected);

    public ICommand ChangeOrderStatus => new RelayCommand<string>(OnOrderStatusChange);

    /// <summary>
    /// Each execution flips the cost popup between shown and hidden.
    /// </summary>
    public ICommand btnInvoiceCostPopup => new RelayCommand((x) => { ShowInvoiceCostPopup = !ShowInvoiceCostPopup; });

    public ICommand ShowItemMoreDetails => new RelayCommand<InvoiceData>(OnShowItemMoreDetailsClick);
    public ICommand EditRentalCommand => new RelayCommand<InvoiceData>(OnEditRentalClick);

    /// <summary>
    /// JCPaySaveBtn and JCPaySavePrintBtn differ only in the true passed to SaveJobCard by the
    /// second.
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
    /// This shares its handler with BookDelt_itemBtn.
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
    /// <summary>
    /// This shares its handler with BookRestReprintKOTBtn.
    /// </summary>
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

}
