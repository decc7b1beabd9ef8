using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Models.SalesModel;

/// <summary>
/// The handlers behind the billing screens' commands (trading, restaurant POS, booking, job card,
/// return and split screens). Each one works through the invoice helper and the screen services,
/// so a button does what the same key or menu entry does.
/// </summary>
public partial class InvoiceMainDatas
{
    private bool _showTradingInvoiceNumberSearch;
    private string _tradingInvoiceNumberSearch = "";

    /// <summary>The invoice-number box of the trading screen is open.</summary>
    [JsonIgnore]
    public bool ShowTradingInvoiceNumberSearch
    {
        get => _showTradingInvoiceNumberSearch;
        set { if (_showTradingInvoiceNumberSearch == value) return; _showTradingInvoiceNumberSearch = value; OnPropertyChanged(nameof(ShowTradingInvoiceNumberSearch)); }
    }

    /// <summary>The invoice number typed in that box.</summary>
    [JsonIgnore]
    public string TradingInvoiceNumberSearch
    {
        get => _tradingInvoiceNumberSearch;
        set { value ??= ""; if (_tradingInvoiceNumberSearch == value) return; _tradingInvoiceNumberSearch = value; OnPropertyChanged(nameof(TradingInvoiceNumberSearch)); }
    }

    /// <summary>The pay-later right is needed to change a held bill.</summary>
    private bool MayChangePayLater()
    {
        if (BillMode != BillMode.PayLater || PelbevanPref._accessLimit.sales.EditPayLater) return true;
        MessageBox2.GetService().Alert("Sorry, you have no permission to access this service. ", "Access Denied!", MessageType.Notification);
        return false;
    }

    /// <summary>Payment (saving) needs the invPay right.</summary>
    private bool MayPay()
    {
        if (PelbevanPref._accessLimit.sales.invPay) return true;
        MessageBox2.GetService().ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
        return false;
    }

    #region Cart lines

    private void OnQtyAddClick(InvoiceData _InvoiceDataTemp)
    {
        if (_InvoiceDataTemp == null) return;
        PelbeVanInvoiceHelper.UpdateQty(this, 1, _InvoiceDataTemp.uniqid);
        ScheduleInvoiceRecalcAfterMutation();
    }

    private void InvAddClick(InvoiceData obj)
    {
        if (obj == null) return;
        PelbeVanInvoiceHelper.UpdateQty(this, 1, obj.uniqid);
    }

    private void InvSubtractClick(InvoiceData obj)
    {
        if (obj == null) return;
        PelbeVanInvoiceHelper.UpdateQty(this, -1, obj.uniqid);
    }

    private async void PriceChangedClick(InvoiceData obj)
    {
        if (obj == null || !MayChangePayLater()) return;
        await PelbeVanInvoiceHelper.pricechenge(this, obj);
    }

    /// <summary>The delete button of a cart line asks, then removes (or cancels) the line.</summary>
    private async void UISingleItemDelete(InvoiceData obj)
    {
        if (obj == null) return;
        await PelbeVanInvoiceHelper.deleteitem(this, obj);
    }

    private void InputchengeClick(object obj)
    {
        inputchenge();
    }

    private async void ItemSearchLeftClick(ItemsMain obj)
    {
        if (obj == null) return;
        await PelbeVanInvoiceHelper.AddItemFromSearchWithInitialQtyAsync(obj, this);
        inputchenge();
    }

    #endregion

    #region Customer

    private async Task CustomerAddClick(object obj)
    {
        PelbeVanHelper2.GetService().OpenCustomerAdd("", GetNewCustomerPrefill(), true);
        await AfterNewCust();
    }

    private void CustSelectClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowCustomerSearchDialog(this);
    }

    private void BookingRestCustClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowCustomerSearchDialog(this);
    }

    /// <summary>Typing in the customer name box shows the suggestions while there is text.</summary>
    private void cosname1_KeyDown(object obj)
    {
        UI.CustomerSearchShow = !string.IsNullOrWhiteSpace(CustomerSearch);
    }

    /// <summary>Shows or hides the customer's family list for the booking.</summary>
    private void ChkFamClick(object obj)
    {
        Customerx.ShowBookingForList = !Customerx.ShowBookingForList;
    }

    #endregion

    #region Payment and save (trading)

    private void OnPaymentMethodChangeClick(string obj)
    {
        if (string.IsNullOrEmpty(obj) || !invPay.CanChangePayMethod) return;
        if (!Enum.TryParse(obj, true, out PaymentType type)) return;
        invPay.MakeSureOnlyOneSelected(type);
    }

    private void PaymentCardClick(object obj)
    {
        if (!MayPay()) return;
        txtxtx = "";
        PelbeVanInvoiceHelper.ShowPaymentCard(this);
    }

    private void OrderPayCardClick(object obj)
    {
        txtxtx = "";
        PelbeVanInvoiceHelper2.GetService().ShowOrderPayment(this);
    }

    /// <summary>Shows or hides the payment grid of the trading screen.</summary>
    private void InvoiceToggleClick(object obj)
    {
        if (!UI.ShowTradePaymentGrid)
        {
            txtxtx = "";
            inputchenge();
        }
        UI.ShowTradePaymentGrid = !UI.ShowTradePaymentGrid;
        invPay.ShowTradeOnlyPay = UI.ShowTradePaymentGrid;
    }

    private async void TradeSaveClick(object obj)
    {
        if (IsSaving || !MayPay()) return;
        await PelbeVanInvoiceHelper.PaySaveInvoice(this, false, BillMode);
        SearchItemFocus?.Invoke();
    }

    private async void PrintTradeSaveClick(object obj)
    {
        if (IsSaving || !MayPay()) return;
        await PelbeVanInvoiceHelper.PaySaveInvoice(this, true, BillMode);
        SearchItemFocus?.Invoke();
    }

    private async void PaySaveInvoiceClick(object obj)
    {
        if (IsSaving || !MayPay()) return;
        await PelbeVanInvoiceHelper.PaySaveInvoice(this, true, BillMode);
    }

    /// <summary>F7: the payment card first (unless pinned), then save and print.</summary>
    private async void F7Click(object obj)
    {
        if (IsSaving || ShowBalanceWindow || !MayPay()) return;
        if (!SettingsModel._PelbevanSet.PinPaymentGrid && !UI.ShowTradePaymentGrid)
        {
            txtxtx = "";
            PelbeVanInvoiceHelper.ShowPaymentCard(this);
            return;
        }
        await PelbeVanInvoiceHelper.PaySaveInvoice(this, true, BillMode);
        SearchItemFocus?.Invoke();
    }

    /// <summary>F6: a credit sale, the balance booked as due against the chosen customer.</summary>
    private async void F6InvoicClick(object obj)
    {
        if (IsSaving || ShowBalanceWindow || !PelbevanPref._accessLimit.sales.invPay) return;
        if (string.IsNullOrEmpty(Customerx.cosid))
        {
            MessageBox2.GetService().ShowN("Please Select Customer ", "", 2);
            CustomerSearchFocus?.Invoke();
            return;
        }
        invPay.XDue = true;
        await PelbeVanInvoiceHelper.PaySaveInvoice(this, true, BillMode);
        SearchItemFocus?.Invoke();
    }

    /// <summary>F1: the advanced item search.</summary>
    private void F1Click(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowItemSearch(this);
    }

    /// <summary>F2: the more-options window.</summary>
    private void F2Click(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowInvoiceMoreOptions(this);
    }

    /// <summary>K: prints (or stops printing) the KOT with this bill.</summary>
    private void KClick(object obj)
    {
        printKOT = !printKOT;
        OnPropertyChanged(nameof(printKOT));
    }

    /// <summary>O: the running order list.</summary>
    private async void invoiceOClick(object obj)
    {
        UI.PickView(() => UI.ShowOrderList = !UI.ShowOrderList);
        if (UI.ShowOrderList)
            await SalesModelStatic._curOrders.LoadOrderList();
    }

    private void InvoiceHoldClick(object obj)
    {
        if (IsSaving) return;
        if (!Data.Any())
        {
            MessageBox2.GetService().ShowN("No items in the bill", "", 2);
            return;
        }
        _ = PelbeVanInvoiceHelper.HoldInvoice(this);
    }

    private async void orderSaveClick(object obj)
    {
        if (IsSaving) return;
        await PelbeVanInvoiceHelper.OrderSave(this, false, BillMode.SalesOrder);
    }

    private async void printEstimateClick(object obj)
    {
        if (IsSaving) return;
        await PelbeVanInvoiceHelper.printwhithsaveEstimate(this, true);
    }

    /// <summary>A trading chip changed: the bill format of the new stream is chosen.</summary>
    private void ChkBillClick(object obj)
    {
        SetDefaultJson();
        inputchenge();
    }

    private async void NewInvoiceClick(object obj)
    {
        await PelbeVanInvoiceHelper.newinvoice(this);
        SetDefaultJson();
    }

    private async void NewInvoicepageClick(object obj)
    {
        await PelbeVanInvoiceHelper.newinvoice(this);
        UI.ShowTradePaymentGrid = false;
        SetDefaultJson();
    }

    private void OpenInvoiceSearchClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().OpenInvoiceSearch();
    }

    private void ShowItemSearchClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowItemSearch(this);
    }

    private void BookingSearchItemClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowItemSearch(this);
    }

    private async void PreviewPrintClick(object obj)
    {
        await PelbeVanInvoiceHelper2.GetService().ShowPrevInvoicePrint(this, BillMode);
    }

    private async void InvReprintClick(object obj)
    {
        if (!editing || string.IsNullOrEmpty(InvoiceNo))
        {
            PelbeVanInvoiceHelper2.GetService().ShowReprint();
            return;
        }
        await PelbeVanInvoiceHelper.ReprintInvoice(this, BillFormat, PrinterName, Table, InvoiceNo);
    }

    #endregion

    #region Invoice navigation (trading)

    /// <summary>The bill saved before this one in the same table.</summary>
    private void InvoiceNavigatePreviousClick(object obj)
    {
        if (!CanNavigatePreviousInvoice) return;
        _ = NavigateInvoiceAsync(-1);
    }

    /// <summary>The bill saved after this one in the same table.</summary>
    private void InvoiceNavigateNextClick(object obj)
    {
        if (!CanNavigatePreviousInvoice) return;
        _ = NavigateInvoiceAsync(1);
    }

    /// <summary>
    /// Opens the neighbouring bill (by row id) of the same mode: from a new bill the previous step
    /// opens the last one saved.
    /// </summary>
    private async Task NavigateInvoiceAsync(int step)
    {
        if (IsSaving) return;
        string table = TradingDocumentPostedTable(BillMode);
        var p = new Dictionary<string, object?> { ["@no"] = (InvoiceNo ?? "").Trim(), ["@mode"] = BillMode.ToString() };
        string cur = editing
            ? await PelbeVanDb.MySQLStringAsync($"SELECT MIN(`id`) FROM `{table}` WHERE `InvoiceNo` = @no;", p)
            : "";
        string sql;
        if (string.IsNullOrEmpty(cur))
        {
            if (step > 0) return;
            sql = $"SELECT `InvoiceNo` FROM `{table}` WHERE `invoicetype` = @mode AND `refinvoice` NOT IN ('delete','delete1') ORDER BY `id` DESC LIMIT 1;";
        }
        else
        {
            p["@id"] = cur;
            sql = step < 0
                ? $"SELECT `InvoiceNo` FROM `{table}` WHERE `id` < @id AND `invoicetype` = @mode AND `InvoiceNo` <> @no AND `refinvoice` NOT IN ('delete','delete1') ORDER BY `id` DESC LIMIT 1;"
                : $"SELECT `InvoiceNo` FROM `{table}` WHERE `id` > @id AND `invoicetype` = @mode AND `InvoiceNo` <> @no AND `refinvoice` NOT IN ('delete','delete1') ORDER BY `id` ASC LIMIT 1;";
        }
        string next = (await PelbeVanDb.MySQLStringAsync(sql, p) ?? "").Trim();
        if (next.Length == 0)
        {
            MessageBox2.GetService().ShowN(step < 0 ? "No earlier bill" : "No later bill", "", 2);
            return;
        }
        Table = table;
        await LoadInvoiceData(next, "", false, BillMode);
    }

    private void ToggleTradingInvoiceNumberSearchClick(object obj)
    {
        ShowTradingInvoiceNumberSearch = !ShowTradingInvoiceNumberSearch;
        if (!ShowTradingInvoiceNumberSearch) TradingInvoiceNumberSearch = "";
    }

    /// <summary>Opens the bill whose number was typed in the trading screen's number box.</summary>
    private async void InvoiceSearchLoadClick(object obj)
    {
        string no = (TradingInvoiceNumberSearch ?? "").Trim();
        if (no.Length == 0 || IsSaving) return;
        if (!CanNavigatePreviousInvoice)
        {
            MessageBox2.GetService().ShowN("Sorry, you have no permission to access this service. ", "Access Denied!", 2);
            return;
        }
        Table = TradingDocumentPostedTable(BillMode);
        await LoadInvoiceData(no, "", false, BillMode);
        ShowTradingInvoiceNumberSearch = false;
        TradingInvoiceNumberSearch = "";
    }

    #endregion

    #region Item search options and screen settings

    /// <summary>Sets a search option on the screen and keeps it in the general settings.</summary>
    private void SaveSearchOptions()
    {
        SettingsModel._PelbevanSet.SearUID = UI.SearUID;
        SettingsModel._PelbevanSet.SearCode = UI.SearCode;
        SettingsModel._PelbevanSet.SearName = UI.SearName;
        SettingsModel._PelbevanSet.SearDescri = UI.SearDescri;
        SettingsModel._PelbevanSet.SearNameAli = UI.SearNameAli;
        _ = PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
    }

    private void UIDSearchClick(object obj) { UI.SearUID = !UI.SearUID; SaveSearchOptions(); }
    private void SearNameClick(object obj) { UI.SearName = !UI.SearName; SaveSearchOptions(); }
    private void SearCodeClick(object obj) { UI.SearCode = !UI.SearCode; SaveSearchOptions(); }
    private void SearDescriClick(object obj) { UI.SearDescri = !UI.SearDescri; SaveSearchOptions(); }
    private void SearNameAliClick(object obj) { UI.SearNameAli = !UI.SearNameAli; SaveSearchOptions(); }

    /// <summary>The program's base font size (the customer display body size) one step smaller, down to 8.</summary>
    private Task FontDeClick(object obj) => ChangeFontSizeAsync(-1);

    /// <summary>One step larger, up to 30.</summary>
    private Task FontInClick(object obj) => ChangeFontSizeAsync(1);

    private async Task ChangeFontSizeAsync(int step)
    {
        int size = SettingsModel._PelbevanSet.custDisplayBodyFontSize;
        if (size <= 0) size = 12;
        int next = Math.Clamp(size + step, 8, 30);
        if (next == size) return;
        SettingsModel._PelbevanSet.custDisplayBodyFontSize = next;
        PelbeVanSettingsHelper2.GetService().ApplyAppFontSize();
        await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
    }

    private async void SaveSettingsClick(object obj)
    {
        await UI.salesSettings.SaveSalesSettings();
        await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
        MessageBox2.GetService().ShowS("Settings saved", "", 2);
    }

    private void ShowSideMenuClick(object obj)
    {
        UI.ShowMenu = !UI.ShowMenu;
    }

    #endregion

    #region Restaurant POS

    /// <summary>The AC (air-conditioned section) charge on or off for the bill's lines.</summary>
    private void RestAcClick(object obj)
    {
        AC = !AC;
        Orderx.AC = AC;
        AddACPrice();
        inputchenge();
    }

    /// <summary>The special request (notes) of the selected line.</summary>
    private void RestSpecialClick(object obj)
    {
        if (SelectedData == null || string.IsNullOrEmpty(SelectedData.uid)) return;
        PelbeVanInvoiceHelper2.GetService().ShowItemMoreDetails(this, SelectedData);
    }

    /// <summary>Back to the item menu, with the category browser open.</summary>
    private void RestHotClick(object obj)
    {
        UI.PickView(() => UI.ShowMenu = true);
        ItemsModel._itemCategory.ShowSearch = false;
    }

    /// <summary>The item menu with its item search.</summary>
    private void RestFavClick(object obj)
    {
        UI.PickView(() => UI.ShowMenu = true);
        ItemsModel._itemCategory.ShowSearch = true;
    }

    private void RestCartClick(object obj)
    {
        UI.showCart = true;
        UI.PanelCartOpen = true;
    }

    private void RestPaymentClick(object obj)
    {
        if (!Data.Any())
        {
            MessageBox2.GetService().ShowN("No items in the bill", "", 2);
            return;
        }
        inputchenge();
        invPay.invTotal = totalSumRound;
        invPay.Payee = Customerx.cosid ?? "";
        invPay.CalcTotalBalance();
        UI.showPayment = true;
    }

    /// <summary>Running-order mode of the restaurant screen: a table order or a counter order.</summary>
    private void EnsureRestOrderMode()
    {
        if (BillMode == BillMode.PosOrder || BillMode == BillMode.TabOrder || BillMode == BillMode.RunningOrder || BillMode == BillMode.BookOrder)
            return;
        BillMode = Orderx.BookingTables.Count > 0 ? BillMode.TabOrder : BillMode.PosOrder;
    }

    /// <summary>Saves the running order and sends its KOT.</summary>
    private async Task RestSaveKotClick(object obj)
    {
        if (IsSaving) return;
        EnsureRestOrderMode();
        printKOT = true;
        await SaveKotOrder(false);
        await PelbeVanInvoiceHelper.RefreshRestOrderListPreservingFiltersAsync();
    }

    /// <summary>Saves the running order, sends its KOT and prints the order.</summary>
    private async Task RestSavePrintKotClick(object obj)
    {
        if (IsSaving) return;
        EnsureRestOrderMode();
        printKOT = true;
        await SaveKotOrder(true);
        await PelbeVanInvoiceHelper.RefreshRestOrderListPreservingFiltersAsync();
    }

    /// <summary>
    /// Saves the KOT's order; the order saved stays on screen as the order list's Open loads it
    /// (SingleOrderClick), so a Settle after it turns that order into the sale.
    /// </summary>
    private async Task SaveKotOrder(bool print)
    {
        InvoiceSaveSuccess = false;
        await PelbeVanInvoiceHelper.savePosBill(this, print);
        if (!InvoiceSaveSuccess || Table != "orders") return;
        await this.LoadInvoice("RunningOrder", reload: false, keepPending: true);
        convertedFromOrder = true;
        this.RefreshKotToggles();
    }

    /// <summary>Shows (or hides) the KOT reprint choice of the loaded order.</summary>
    private void RestReprintKOTClick(object obj)
    {
        if (string.IsNullOrEmpty(InvoiceNo) || !editing)
        {
            MessageBox2.GetService().ShowN("Open an order first", "", 2);
            return;
        }
        IsKOTReprintShown = !IsKOTReprintShown;
    }

    private void OrderSplitClick(object obj)
    {
        if (!Data.Any()) return;
        PelbeVanInvoiceHelper.ShowSplitWindow(this);
    }

    private void SplitBtnClick(object obj)
    {
        if (!Data.Any()) return;
        PelbeVanInvoiceHelper2.GetService().OpenSplitBill(this);
    }

    private async void RestPayLateClick(object obj)
    {
        if (IsSaving || !PelbevanPref._accessLimit.sales.payLater) return;
        await PelbeVanInvoiceHelper.PayLaterInvoice(this, false, PrinterName, true);
    }

    /// <summary>Settles the restaurant bill without printing.</summary>
    private async void RestSaveClick(object obj)
    {
        if (IsSaving || !MayPay()) return;
        await PelbeVanInvoiceHelper.PaySaveInvoice(this, false, BillMode.PosBill);
    }

    /// <summary>Settles and prints the restaurant bill.</summary>
    private async void RestSavePrintClick(object obj)
    {
        if (IsSaving || !MayPay()) return;
        await PelbeVanInvoiceHelper.PaySaveInvoice(this, true, BillMode.PosBill);
    }

    /// <summary>Dine-in, take-away, delivery ... chosen for the order.</summary>
    private void RestOrderTypeBtnClick(string obj)
    {
        if (string.IsNullOrEmpty(obj)) return;
        Orderx.orderType = obj;
        PelbeVanInvoiceHelper.RestOrderType(this, obj);
        AddOrderTypeSurcharge();
        inputchenge();
    }

    private void RestTablesClick(object obj)
    {
        UI.PickView(() => UI.ShowTable = true);
        _ = PelbeVanInvoiceHelper.MarkReservedTablesAsync();
    }

    private void RestUnclosedClick(object obj)
    {
        UI.PickView(() => UI.ShowUnclosed = true);
        PelbeVanInvoiceHelper.LoadUnpaidBills("");
    }

    private async void RestOrderListClick(object obj)
    {
        UI.PickView(() => UI.ShowOrderList = true);
        await PelbeVanInvoiceHelper.ReloadRestOrderListAsync(true);
    }

    /// <summary>The reserved tables go onto the order and the menu is shown.</summary>
    private void RestSelectedSeatsClick(object obj)
    {
        this.selectedSeats(PelbevanPref._FloorList);
        UI.PickView(() => UI.ShowMenu = true);
        inputchenge();
    }

    /// <summary>A table joins the open order from its flyout.</summary>
    private void OnRestAddTableToOrder(SingleTable table)
    {
        if (table == null) return;
        table.OpenFlyout = false;
        table.isReserved = true;
        this.selectedSeats(PelbevanPref._FloorList);
        inputchenge();
    }

    private void RestMoreDetailsClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowOrderDetails(this);
    }

    private async void RestDiscountClick(object obj)
    {
        if (!MayChangePayLater()) return;
        await PelbeVanInvoiceHelper2.GetService().ShowDiscount(this, true);
    }

    /// <summary>The order-details window was closed with Done.</summary>
    private void OrderDetailsDonClick(InvoiceMainDatas obj)
    {
        var inv = obj ?? this;
        inv.CloseFn?.Invoke();
        inv.inputchenge();
    }

    /// <summary>Cancels (disables) the running order after asking, and starts a new one.</summary>
    private async void BookRestCancelOrderClick(object obj)
    {
        if (string.IsNullOrEmpty(InvoiceNo) || !editing) return;
        if (await MessageBox2.GetService().ShowMD("Are you sure want to cancel this order?", "Cancel order", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await PelbeVanInvoiceHelper.DisableInvoice(InvoiceNo, "orders", BillMode);
        PelbeVanInvoiceHelper.ResetReservedTable();
        await PelbeVanInvoiceHelper.newinvoice(this);
        await PelbeVanInvoiceHelper.RefreshRestOrderListPreservingFiltersAsync();
    }

    /// <summary>Saves the booking order (no print).</summary>
    private async Task BookRestSave1Click(object obj)
    {
        if (IsSaving) return;
        await PelbeVanInvoiceHelper.OrderSave(this, false, BillMode.BookOrder);
    }

    /// <summary>Saves and prints the booking order.</summary>
    private async Task BookRestSavePrint1Click(object obj)
    {
        if (IsSaving) return;
        await PelbeVanInvoiceHelper.OrderSave(this, true, BillMode.BookOrder);
    }

    #endregion

    #region Booking

    /// <summary>The package (or slot item) being prepared goes onto the bill.</summary>
    private async void BookingPackageAddClick(object obj)
    {
        await AddData();
        UI.ShowChild = false;
    }

    /// <summary>Leaves the package's items and goes back to the list.</summary>
    private void PackageLeftClick(object obj)
    {
        UI.ShowChild = false;
        _InvoiceData.Dispose1();
    }

    private async void BookorederClick(object obj)
    {
        if (IsSaving) return;
        await PelbeVanInvoiceHelper.OrderSave(this, false, BillMode.BookOrder);
    }

    private void PaybookingClick(object obj)
    {
        if (!Data.Any())
        {
            MessageBox2.GetService().ShowN("No items in the bill", "", 2);
            return;
        }
        PelbeVanInvoiceHelper2.GetService().ShowBookingPayment(this);
    }

    private async void BookEstimateClick(object obj)
    {
        if (IsSaving) return;
        BillMode = BillMode.BookEst;
        await PelbeVanInvoiceHelper.printwhithsaveEstimate(this, false);
    }

    private void BookTogglClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowBookingList(this);
    }

    #endregion

    #region Job card

    private void JCStatusADDClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().JobCardStatus();
        LoadJobStatus();
    }

    /// <summary>Saves the job card as an estimate.</summary>
    private async void jobEstimateClick(object obj)
    {
        if (IsSaving) return;
        Table = "estimate";
        await PelbeVanInvoiceHelper.SaveJobCard(this, false);
    }

    private async void jobcardsaveClick(object obj)
    {
        if (IsSaving) return;
        await PelbeVanInvoiceHelper.SaveJobCard(this, false);
    }

    private async void SaveJobCardClick(object obj)
    {
        if (IsSaving) return;
        await PelbeVanInvoiceHelper.SaveJobCard(this, true);
    }

    private void PayjcClick(object obj)
    {
        PelbeVanInvoiceHelper2.GetService().ShowJobCardPayment(this);
    }

    /// <summary>The preview of the job card printed in the chosen format.</summary>
    private async void PreviewJobCardPrintClick(string obj)
    {
        if (!string.IsNullOrEmpty(obj)) BillFormat = obj;
        await PelbeVanInvoiceHelper2.GetService().ShowPrevInvoicePrint(this, BillMode.JobCard);
    }

    #endregion

    #region Sales return

    /// <summary>
    /// Reads the bill named in returnInvNo: its lines are listed (DataTemp) for picking into the
    /// return, and its customer is taken over.
    /// </summary>
    private async void SearchReturnBillClick(object obj)
    {
        string no = (returnInvNo ?? "").Trim();
        if (no.Length == 0)
        {
            MessageBox2.GetService().ShowN("Enter the bill number", "", 2);
            return;
        }
        var bill = new InvoiceMainDatas();
        await PelbeVanInvoiceHelper.LoadInvoiceSingle(bill, no, "", "sales_items");
        if (!bill.Data.Any())
        {
            MessageBox2.GetService().Alert($"Invoice #{no} not found.", "Not Found");
            return;
        }
        DataTemp = new ObservableCollection<InvoiceData>(bill.Data.Where(x => !x.isReturn && !x.CancelOrder && x.qty > 0));
        returnInvDate = bill.Date;
        Orderx.PrevInvno = no;
        // The customer is the bill's own, not that of a return of its number read first.
        string cosid = await PelbeVanDb.MySQLStringAsync("SELECT `Cosid` FROM `sales_items` WHERE `InvoiceNo` = @no AND `invoicetype` != 'Return' LIMIT 1;", new Dictionary<string, object?> { ["@no"] = no });
        if (!string.IsNullOrEmpty(cosid) && Customerx.cosid != cosid)
            await PelbeVanInvoiceHelper.SelectCustomer(this, cosid);
        inputchenge();
    }

    /// <summary>A line of the earlier bill goes into the return cart (as a returned line).</summary>
    private void OnItemAddToReturnCartClicked(InvoiceData obj)
    {
        if (obj == null) return;
        MoveToReturn(obj);
    }

    /// <summary>A returned line goes back to the earlier bill's list.</summary>
    private void OnItemReturnToCustomerCartClicked(InvoiceData obj)
    {
        if (obj == null || !obj.isReturn) return;
        RemoveData(obj);
        obj.isReturn = false;
        AddDataTemp(obj);
    }

    private void MoveToReturn(InvoiceData line)
    {
        RemoveDataTemp(line);
        var ret = line.ShallowCopy();
        ret.isReturn = true;
        ret.slNo = NextId;
        AddData(ret);
    }

    private void AddAllItemsClick(object obj)
    {
        foreach (var line in DataTemp.ToList())
            MoveToReturn(line);
    }

    private void ReturnitemRemoveClick(object obj)
    {
        var line = SelectedData;
        if (line == null || !line.isReturn || !Data.Contains(line)) return;
        OnItemReturnToCustomerCartClicked(line);
    }

    /// <summary>On to the refund of the return.</summary>
    private async void ReturnNextClick(object obj)
    {
        if (!Data.Any(x => x.isReturn))
        {
            MessageBox2.GetService().ShowN("No items to return", "", 2);
            return;
        }
        inputchenge();
        await PelbeVanInvoiceHelper2.GetService().ShowReturnPay(this);
    }

    private async void ReturnSaveClick(object obj)
    {
        await SaveReturnAsync(false);
    }

    private async void InvoiceReturnSaveClick(object obj)
    {
        await SaveReturnAsync(true);
    }

    /// <summary>Settles and saves the sales return (sales_items, mode Return), printed when asked.</summary>
    private async Task SaveReturnAsync(bool print)
    {
        if (IsSaving) return;
        if (!Data.Any(x => x.isReturn))
        {
            MessageBox2.GetService().ShowN("No items to return", "", 2);
            return;
        }
        BillMode = BillMode.Return;
        Table = "sales_items";
        inputchenge();
        // Settled as Next's return pay dialog settles it (wallet, refund cap), then saved.
        var pay = new ZendeRix.VM.Sales.UCReturnPayVM(this, new StringContentBoolValueModel());
        await pay.SaveAsync(print);
        pay.Detach();
    }

    #endregion

    #region Split order

    private void SplitAddNewClick(object obj)
    {
        VM.tempMainData.NewSplitOrders();
    }

    /// <summary>The selected line of a split order goes back to the main order (the left side).</summary>
    private void SplitAddToLeftClick(object obj)
    {
        var main = VM.tempMainData;
        var line = SelectedData;
        if (line == null) return;
        var split = main.SplitOrders.FirstOrDefault(x => x.Data.Contains(line));
        if (split == null) return;
        var same = main.Data.FirstOrDefault(x => x.uniqid == line.uniqid);
        if (same != null)
        {
            same.qty += line.qty;
            same.Reload_qtySplit();
        }
        else
        {
            var back = line.ShallowCopy();
            back.InvoiceNo = main.InvoiceNo;
            main.AddData(back);
            back.Reload_qtySplit();
        }
        split.RemoveData(line);
        split.inputchenge();
        main.inputchenge();
    }

    private async void SplitSaveClick(object obj)
    {
        await PelbeVanInvoiceHelper.SaveSplitOrders(this);
    }

    #endregion
}
