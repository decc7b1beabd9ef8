/*
 * Streams one page of restaurant category items into an observable collection in batches, and
 * exposes the many UI commands of the invoice screen, each wired to a handler method. The loader
 * can clear the collection first. It reports progress to ItemsModel._itemCategory after each batch
 * and pauses briefly between batches so the bound list can render while it fills. The command
 * properties hold no state: every read of a getter builds a fresh RelayCommand or
 * RelayCommandAsync around the same handler. Most handlers act on this instance, either directly
 * or by passing it to a helper service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.VisualBasic.Devices;
using Mysqlx.Notice;
using Newtonsoft.Json;
using Org.BouncyCastle.Utilities;
using ZendeRix.cs;
using ZendeRix.Models.SettingsModel;
using ZendeRix.Models.SyncModel;
using ZendeRix.UI;
using ZendeRix.UI.cs;
using ZendeRix.UI.Sales;
using ZendeRix.UI.WhatsApp;
using System;
using System.ClientModel.Primitives;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlTypes;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.Models.SalesModel
{
    partial class InvoiceMainDatas
    {

        /// <summary>
        /// Appends page to restCollection one item at a time, after optionally clearing it.
        /// Progress is reported every RestCategoryItemBatchSize items and once more at the last
        /// item. For example, with a batch size of 20 and 45 items, progress is reported at 20, 40
        /// and 45, with a delay after 20 and 40 only. totalCount is passed through unchanged as the
        /// progress denominator, so it can differ from page.Count. An empty page adds nothing and
        /// reports no progress, even when the collection was cleared.
        /// </summary>
        private async Task AddRestCategoryBrowseItemsProgressiveAsync(ObservableCollection<ItemsMain> restCollection, List<ItemsMain> page, int totalCount, CancellationToken token, bool replaceExisting, Action clearItemListBeforeReplace = null)
        {
            // Checked before any clearing, so a load cancelled before it starts leaves the
            // existing items in place.
            token.ThrowIfCancellationRequested();
            if (replaceExisting)
            {
                // The optional callback runs before the collection is emptied; passing null skips
                // it.
                clearItemListBeforeReplace?.Invoke();
                // Clearing only a non-empty collection avoids raising a Reset change notification
                // for a list that is already empty.
                if (restCollection.Count > 0)
                    restCollection.Clear();
            }

            for (int i = 0; i < page.Count; i++)
            {
                // Checked before every add, so a cancellation mid-page leaves the items added so
                // far in the collection.
                token.ThrowIfCancellationRequested();
                restCollection.Add(page[i]);

                // Uses i + 1, the number of items added from this page, so the first batch ends
                // after exactly RestCategoryItemBatchSize items, not after one.
                bool batchDone = (i + 1) % RestCategoryItemBatchSize == 0;
                bool isLast = i == page.Count - 1;
                if (batchDone || isLast)
                {
                    // Reports the full collection count, which includes earlier items kept when
                    // replaceExisting is false.
                    ItemsModel._itemCategory.UpdateRestCategoryBrowseProgress(restCollection.Count, totalCount);
                    // No delay after the last item, so the method finishes as soon as the final
                    // progress report is sent. Task.Delay with the token throws if cancellation
                    // arrives during the pause.
                    if (!isLast)
                        await Task.Delay(1, token);
                }
            }
        }


        #region AddtoCart

        /// <summary>
        /// Excluded from JSON serialization because it holds a delegate. It is invoked to move
        /// focus back to the item search box.
        /// </summary>
        [JsonIgnore] public Action SearchItemFocus { get; set; }

        /// <summary>
        /// Each read of this getter creates a new RelayCommand; the command itself holds no state,
        /// only the handler it calls.
        /// </summary>
        public ICommand ShowHoldInvoices
        {
            get => new RelayCommand(OnShowHoldInvoicesClick);
        }
        void OnShowHoldInvoicesClick(object obj)
        {
            // Hands this invoice to the service instance returned by GetService, which shows the
            // held invoices.
            PelbeVanInvoiceHelper2.GetService().ShowHoldInvoices(this);
        }


        public ICommand ShowInvoiceMoreOptions
        {
            get => new RelayCommand(OnShowInvoiceMoreOptionsClick);
        }
        void OnShowInvoiceMoreOptionsClick(object obj)
        {
            PelbeVanInvoiceHelper2.GetService().ShowInvoiceMoreOptions(this);
        }



        public ICommand SaveSalesSettings
        {
            get => new RelayCommand(OnSaveSalesSettingsClick);
        }
        void OnSaveSalesSettingsClick(object obj)
        {
            // Persists the current salesSettings object; the command parameter is ignored.
            salesSettings.SaveSalesSettings();

        }


        /// <summary>
        /// The typed RelayCommand passes the bound command parameter as the InvoiceData row whose
        /// quantity is changed.
        /// </summary>
        public ICommand QtyMinus { get => new RelayCommand<InvoiceData>(OnQtyMinusClick); }

        public ICommand QtyAdd { get => new RelayCommand<InvoiceData>(OnQtyAddClick); }


        public ICommand OrderDetailsDonBtn { get => new RelayCommand<InvoiceMainDatas>(OrderDetailsDonClick); }



        /// <summary>
        /// An async command: the handler returns a Task, unlike the synchronous RelayCommand
        /// properties around it.
        /// </summary>
        public IAsyncCommand CustomerAddBtn { get => new RelayCommandAsync(CustomerAddClick); }

        public ICommand RestSeatSelected { get => new RelayCommand<SingleTable>(OnRestSeatSelected); }

        /// <summary>
        /// Takes two parameters, a table and a string, and forwards both to the handler through the
        /// lambda.
        /// </summary>
        public ICommand RestActiveSeatSelected { get => new RelayCommand<SingleTable, String>((t, s) => { OnRestActiveSeatSelected(t, s); }); }

        public ICommand RestActiveSeatFlyout { get => new RelayCommand<SingleTable>(OnRestActiveSeatFlyout); }


        public ICommand RestFloorSelected { get => new RelayCommand<SingleFloor>(OnRestFloorSelected); }


        public ICommand ChangeOrderStatus { get => new RelayCommand<string>(OnOrderStatusChange); }

        /// <summary>
        /// Flips ShowInvoiceCostPopup on each execution and ignores the parameter, so one button
        /// both opens and closes the popup.
        /// </summary>
        public ICommand btnInvoiceCostPopup { get => new RelayCommand((x) => ShowInvoiceCostPopup = !ShowInvoiceCostPopup); }

        public ICommand ShowItemMoreDetails { get => new RelayCommand<InvoiceData>(OnShowItemMoreDetailsClick); }

        public ICommand EditRentalCommand
        {
            get => new RelayCommand<InvoiceData>(OnEditRentalClick);
        }

        /// <summary>
        /// Both job card commands await the same SaveJobCard call; the boolean is false here and
        /// true in the print variant.
        /// </summary>
        public IAsyncCommand JCPaySaveBtn { get => new RelayCommandAsync(async (_) => await PelbeVanInvoiceHelper.SaveJobCard(this, false)); }

        public IAsyncCommand JCPaySavePrintBtn { get => new RelayCommandAsync(async (_) => await PelbeVanInvoiceHelper.SaveJobCard(this, true)); }

        public ICommand SingleItemDelete { get => new RelayCommand<InvoiceData>(UISingleItemDelete); }

        public ICommand MainBtn { get => new RelayCommand<ShipingDetails>(MainClick); }

        /// <summary>
        /// The expression-bodied form behaves like the get-accessor form above, returning a new
        /// command on each read.
        /// </summary>
        public ICommand BookingBtn => new RelayCommand<InvoiceMainDatas>(BookingClick);

        /// <summary>
        /// Receives the MembersCustomer row as its parameter; ChkFamBtn further down is a separate,
        /// parameterless command with its own handler.
        /// </summary>
        public ICommand ChkfamBtn => new RelayCommand<MembersCustomer>(Chkfamclick);

        public ICommand BookPakageCheckBtn { get => new RelayCommand<InvoiceData>(BookPakageCheckClick); }
        public IAsyncCommand BookDiscBtn { get => new RelayCommandAsync(BookDiscountClick); }

        public ICommand BookPriceChangeBtn { get => new RelayCommand<InvoiceData>(OnPriceChangeClick); }
        /// <summary>
        /// Routes to BookDeleteBtnClick, the same handler InvoiceDeleteBtn uses.
        /// </summary>
        public ICommand BookDelt_itemBtn { get => new RelayCommand<InvoiceData>(BookDeleteBtnClick); }

        public ICommand PackGridBtn { get => new RelayCommand<InvoiceData>(PackGridClick); }

        public ICommand BookCheckBoxBtn => new RelayCommand<BookingSlotSingle>(BookCheckBoxClick);

        public ICommand BookToggleBtn => new RelayCommand<BookingSlotSingle>(BookToggleClick);

        public ICommand CustomerClearBtn => new RelayCommand(CustomerClearClick);
        public ICommand CusLoyltyBtn => new RelayCommand(CusLoyltyClick);
        public ICommand CusEditBtn => new RelayCommand(CusEditClick);
        public ICommand CusAddNewBtn => new RelayCommand(CusAddNewClick);
        /// <summary>
        /// Passes this invoice to the sale history service directly, with no named handler method.
        /// </summary>
        public ICommand CusHistoryBtn => new RelayCommand(_ => PelbeVanMainHelper2.GetService().SaleHistory(this));

        public ICommand CuslistleftBtn => new RelayCommand(CuslistleftClick);

        public ICommand DescriptionBtn => new RelayCommand<InvoiceData>(DescriptionClick);

        public ICommand BookOrderBtn => new RelayCommand<BookOrders>(BookOrderClick);

        public ICommand QtyLostFocusBtn => new RelayCommand<InvoiceData>(QtyLostFocusClick);


        public ICommand ToggleBtn => new RelayCommand<string>(ToggleClick);

        public ICommand SingleOrderBtn => new RelayCommand<CurOrders>(SingleOrderClick);


        public ICommand RestItemBtn => new RelayCommand<CodeAdv>(RestItemClick);
        public IAsyncCommand SingleParentItemBtn => new RelayCommandAsync(SingleParentItemClick);
        public ICommand RestItemSingleBtn => new RelayCommand<ItemsMain>(RestItemSingleClick);

        public ICommand AddCustAddrBtn => new RelayCommand(AddCustAddrClick);

        public ICommand DispatchBtn => new RelayCommand(DispatchClick);

        public ICommand SalesSettingsBtn => new RelayCommand(SalesSettingsClick);

        public ICommand NewItemAddBtn => new RelayCommand(NewItemAddClick);

        public ICommand ItemHistoryBtn => new RelayCommand<InvoiceData>(ItemHistoryClick);
        public ICommand StocktoQtyBtn => new RelayCommand(StocktoQtyClick);

        public IAsyncCommand GSTINDetailsBtn => new RelayCommandAsync(GSTINDetailsClick);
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

        /// <summary>
        /// Booking restaurant commands; BookRestReprintKOTBtn shares RestReprintKOTClick with
        /// RestReprintKOTBtn in the quick sales region.
        /// </summary>
        public ICommand BookRestSelectedSeatsBtn => new RelayCommand(RestSelectedSeatsClick);

        public ICommand BookRestReprintKOTBtn => new RelayCommand(RestReprintKOTClick);

        public ICommand BookingRestMoreDetailsBtn => new RelayCommand(RestMoreDetailsClick);

        public ICommand BookingRestDiscountBtn => new RelayCommand(RestDiscountClick);

        public ICommand BookingRestCustBtn => new RelayCommand(BookingRestCustClick);

        public ICommand BookRestCancelOrder => new RelayCommand(BookRestCancelOrderClick);
        /// <summary>
        /// Async save commands for the booking restaurant flow; the save and save-with-print
        /// variants use separate handlers.
        /// </summary>
        public IAsyncCommand BookRestSave1Btn => new RelayCommandAsync(BookRestSave1Click);

        public IAsyncCommand BookRestSavePrint1Btn => new RelayCommandAsync(BookRestSavePrint1Click);

        public ICommand PaySaveInvoiceBtn => new RelayCommand(PaySaveInvoiceClick);

        public ICommand NewInvoices => new RelayCommand(NewInvoicepageClick);

        public ICommand CustSelectBtn => new RelayCommand(CustSelectClick);

        public ICommand ChkFamBtn => new RelayCommand(ChkFamClick);

        public ICommand orderSaveBtn => new RelayCommand(orderSaveClick);

        public ICommand BookEstimateBtn => new RelayCommand(BookEstimateClick);

        public ICommand BookTogglBtn => new RelayCommand(BookTogglClick);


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
        /// Shares BookDeleteBtnClick with BookDelt_itemBtn, so deleting a row behaves the same from
        /// either binding.
        /// </summary>
        public ICommand InvoiceDeleteBtn => new RelayCommand<InvoiceData>(BookDeleteBtnClick);

        public ICommand InvSubtractBtn => new RelayCommand<InvoiceData>(InvSubtractClick);

        public ICommand InvAddBtn => new RelayCommand<InvoiceData>(InvAddClick);

        public ICommand PriceChangedBtn => new RelayCommand<InvoiceData>(PriceChangedClick);



        #endregion


        #region Search
        /// <summary>
        /// Commands named after keyboard keys, for use as shortcut bindings on the invoice screen.
        /// </summary>
        public ICommand invoiceF7Btn => new RelayCommand(F7Click);

        public ICommand invoiceF1Btn => new RelayCommand(F1Click);

        public ICommand invoiceF2Btn => new RelayCommand(F2Click);

        public ICommand invoiceKBtn => new RelayCommand(KClick);
        public ICommand invoiceOBtn => new RelayCommand(invoiceOClick);

        public ICommand UIDSearchBtn => new RelayCommand(UIDSearchClick);

        public ICommand SearNameBtn => new RelayCommand(SearNameClick);

        public ICommand SearCodeBtn => new RelayCommand(SearCodeClick);

        public ICommand SearDescriBtn => new RelayCommand(SearDescriClick);

        public ICommand SearNameAliBtn => new RelayCommand(SearNameAliClick);

        /// <summary>
        /// Font size commands are async, so their handlers are awaited rather than run
        /// synchronously.
        /// </summary>
        public IAsyncCommand FontDeBtn => new RelayCommandAsync(FontDeClick);

        public IAsyncCommand FontInBtn => new RelayCommandAsync(FontInClick);
        #endregion

        #region -- Quick Sales

        /// <summary>
        /// Quick sales commands for restaurant order handling, covering order type, saving, KOT
        /// printing, payment and splitting.
        /// </summary>
        public ICommand RestAcBtn => new RelayCommand(RestAcClick);

        public ICommand RestSpecialBtn => new RelayCommand(RestSpecialClick);

        public ICommand RestCartBtn => new RelayCommand(RestCartClick);

        public ICommand RestPaymentBtn => new RelayCommand(RestPaymentClick);

        /// <summary>
        /// The KOT save commands are async, unlike RestSaveBtn and RestSavePrintBtn below, which
        /// are synchronous.
        /// </summary>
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

        public ICommand SaveSettingsBtn => new RelayCommand(SaveSettingsClick);

        public ICommand InvReprintBtn => new RelayCommand(InvReprintClick);

        public ICommand RestTablesBtn => new RelayCommand(RestTablesClick);

        public ICommand RestUnclosedBtn => new RelayCommand(RestUnclosedClick);

        public ICommand RestOrderListBtn => new RelayCommand(RestOrderListClick);

        public ICommand NewInvoiceBtn => new RelayCommand(NewInvoiceClick);

        public ICommand SearchReturnBillBtn => new RelayCommand(SearchReturnBillClick);

        /// <summary>
        /// Return flow commands; both take the InvoiceData row and move it either to the return
        /// cart or back to the customer cart.
        /// </summary>
        public ICommand ItemAddToReturnCart
        {
            get => new RelayCommand<InvoiceData>(OnItemAddToReturnCartClicked);
        }



        public ICommand ItemReturnToCustomerCart
        {
            get => new RelayCommand<InvoiceData>(OnItemReturnToCustomerCartClicked);
        }

        public ICommand ToggleVCodeCommand
        {
            // Toggles IsChecked only for a non-null item that is not disabled; a null parameter or
            // a disabled item does nothing.
            get => new RelayCommand<SelectableVCodeItem>(v => { if (v != null && !v.IsDisabled) { v.IsChecked = !v.IsChecked; } });
        }

        public ICommand AddAllitemsBtn { get => new RelayCommand(AddAllItemsClick); }

        public ICommand ReturnNextBtn => new RelayCommand(ReturnNextClick);

        public ICommand ReturnitemRemoveBtn
        {
            get => new RelayCommand(ReturnitemRemoveClick);
        }

        public ICommand ReturnSaveBtn => new RelayCommand(ReturnSaveClick);

        public ICommand F2InvoiceBtn => new RelayCommand(F2InvoiceClick);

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
        /// Read from the access limits each time it is accessed, so it reflects the current value
        /// of prevInvoice.
        /// </summary>
        [JsonIgnore] public bool CanNavigatePreviousInvoice => PelbevanPref._accessLimit.sales.prevInvoice;
        /// <summary>
        /// Invoice navigation and search commands, excluded from serialization like the other
        /// JsonIgnore members.
        /// </summary>
        [JsonIgnore] public ICommand InvoiceNavigatePreviousCommand => new RelayCommand(InvoiceNavigatePreviousClick);
        [JsonIgnore] public ICommand InvoiceNavigateNextCommand => new RelayCommand(InvoiceNavigateNextClick);
        [JsonIgnore] public ICommand InvoiceSearchLoadCommand => new RelayCommand(InvoiceSearchLoadClick);
        [JsonIgnore] public ICommand ToggleTradingInvoiceNumberSearchCommand => new RelayCommand(ToggleTradingInvoiceNumberSearchClick);

        #endregion


        #region Convert Excel and Print Trade
        /// <summary>
        /// Handler that saves the trade invoice and prints it.
        /// </summary>
        public ICommand PrintTradeSaveBtn => new RelayCommand(PrintTradeSaveClick);
        #endregion

        #region  Unclosed Bills
        /// <summary>
        /// Unclosed bill commands receive the UnpaidBills row they act on as their parameter.
        /// </summary>
        public ICommand UnclosedViewBtn => new RelayCommand<UnpaidBills>(UnclosedViewlick);

        public ICommand UnclosedDisableBtn => new RelayCommand<UnpaidBills>(UnclosedDisableClick);

        /// <summary>
        /// A settable delegate, excluded from serialization, that callers assign so the unclosed
        /// bills view can be closed.
        /// </summary>
        [JsonIgnore] public Action CloseFn { get; set; }

        #endregion


        #region Split
        /// <summary>
        /// Split commands: one adds a new split, one moves items to the left split, and one saves
        /// the result.
        /// </summary>
        public ICommand SplitAddNewBtn => new RelayCommand(SplitAddNewClick);
        public ICommand SplitAddToLeftBtn => new RelayCommand(SplitAddToLeftClick);
        public ICommand SplitSaveBtn => new RelayCommand(SplitSaveClick);
        #endregion



        /// <summary>
        /// Exposes the customer name key-down handler as a command so it can be bound from the
        /// view.
        /// </summary>
        public ICommand CustomerNameKeyDown => new RelayCommand(cosname1_KeyDown);

    }
}
