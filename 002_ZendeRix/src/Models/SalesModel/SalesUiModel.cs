/*
 * Holds the bindable UI state of a sales screen: visibility and enabled flags for buttons, panels
 * and search options, plus a few captions and colours, each raising change notifications through
 * the toolkit's ObservableObject. Many defaults are read from global settings and access-limit
 * objects when an instance is built, and several read-only properties read those globals again on
 * every access. Four view switches (menu, table, order list, unclosed) keep one another exclusive
 * in their setters, and a ViewHold scope from HoldView can freeze them, letting through only
 * assignments made inside PickView. Dispose frees nothing; it returns the flags to their starting
 * values so the same instance can serve the next bill.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using System.Collections.Generic;
using System.Linq;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.Models.SalesModel;

public partial class SalesUiModel : ObservableObject, IDisposable
{
    #region private variables

    /// <summary>
    /// The toolkit generates the public ViewJCOrderBtn property from this field, with change
    /// notification; Dispose sets it back to true.
    /// </summary>
    [ObservableProperty]
    private bool _viewJCOrderBtn = true;

    private bool _catSelected;
    /// <summary>
    /// Reads the global organisation rules on every access. Like the other expression-bodied flags
    /// here (ShowDiscount, MultiPrice, CostCenter, netProfit, EnableRCM), it raises no change
    /// notification of its own, so a binding sees a new value only when it reads again.
    /// </summary>
    public PosOrderTypes POSTypes => PelbevanPref._orgRules.POS;
    /// <summary>
    /// Like the other hand-written properties in this class, the setter returns early on an equal
    /// value, so a change notification is raised only on a real change.
    /// </summary>
    public bool catSelected
    {
        get => _catSelected;
        set
        {
            if (_catSelected == value)
                return;
            _catSelected = value;
            OnPropertyChanged(nameof(catSelected));
        }
    }
    public bool ShowDiscount => PelbevanPref._accessLimit.sales.salesDiscount;

    private bool _AllowHold = true;
    public bool AllowHold
    {
        get => _AllowHold;
        set
        {
            if (_AllowHold == value)
                return;
            _AllowHold = value;
            OnPropertyChanged(nameof(AllowHold));
        }
    }
    private bool _BillForamtVis;
    public bool BillForamtVis
    {
        get => _BillForamtVis;
        set
        {
            if (_BillForamtVis == value)
                return;
            _BillForamtVis = value;
            OnPropertyChanged(nameof(BillForamtVis));
        }
    }
    private bool _jobEstimatebtn = true;
    private bool _bookEstimatebtn = true;
    /// <summary>
    /// The estimate and save flags here (jobEstimatebtn, bookEstimatebtn, btnJCSave, btnBookSave)
    /// start true, and Dispose sets them back to true.
    /// </summary>
    public bool jobEstimatebtn
    {
        get => _jobEstimatebtn;
        set
        {
            if (_jobEstimatebtn == value)
                return;
            _jobEstimatebtn = value;
            OnPropertyChanged(nameof(jobEstimatebtn));
        }
    }
    public bool bookEstimatebtn
    {
        get => _bookEstimatebtn;
        set
        {
            if (_bookEstimatebtn == value)
                return;
            _bookEstimatebtn = value;
            OnPropertyChanged(nameof(bookEstimatebtn));
        }
    }

    private bool _btnJCSave = true;
    public bool btnJCSave
    {
        get => _btnJCSave;
        set
        {
            if (_btnJCSave == value)
                return;
            _btnJCSave = value;
            OnPropertyChanged(nameof(btnJCSave));
        }
    }
    private bool _btnBookSave = true;
    public bool btnBookSave
    {
        get => _btnBookSave;
        set
        {
            if (_btnBookSave == value)
                return;
            _btnBookSave = value;
            OnPropertyChanged(nameof(btnBookSave));
        }
    }
    public bool MultiPrice => PelbevanPref._accessLimit.sales.multiprice;
    private bool _dialogChi;
    public bool dialogChi
    {
        get => _dialogChi;
        set
        {
            if (_dialogChi == value)
                return;
            _dialogChi = value;
            OnPropertyChanged(nameof(dialogChi));
            // Also raises a change for ChiItem without touching its value, so bindings on ChiItem
            // read it again whenever dialogChi changes.
            OnPropertyChanged(nameof(ChiItem));
        }
    }

    /// <summary>
    /// Three price levels, each pairing a display text with a one-letter code; the list is created
    /// per instance, and its setter raises no notification.
    /// </summary>
    public List<StringContentStringValueModel> PriceLevels { get; set; } = new List<StringContentStringValueModel>() {
            new StringContentStringValueModel(){ Content ="Normal",Value = "N"},
            new StringContentStringValueModel(){ Content ="Online Price",Value = "O"},
            new StringContentStringValueModel(){ Content ="Wholesale Price",Value = "W"}};
    public bool CostCenter => PelbevanPref._orgRules.costCenter;
    /// <summary>
    /// Always returns false, so counterBlock starts false and Dispose resets it to false.
    /// </summary>
    public static bool checkCounterStatus()
    {
        return false;
    }
    private bool _counterBlock = checkCounterStatus();
    public bool counterBlock
    {
        get => _counterBlock;
        set
        {
            if (_counterBlock == value)
                return;
            _counterBlock = value;
            OnPropertyChanged(nameof(counterBlock));
        }
    }
    public bool netProfit => PelbevanPref._accessLimit.sales.TProfit;
    public bool EnableRCM => PelbevanPref._govRules.gstinInfo.AllowRCM;
    private bool _ChiItem;
    public bool ChiItem
    {
        get => _ChiItem;
        set
        {
            if (_ChiItem == value)
                return;
            _ChiItem = value;
            OnPropertyChanged(nameof(ChiItem));
        }
    }
    public int SidecatmenuW { get; set; }

    private string _bgcolor = "#FFFFFFFF";
    private string _ReceivablePayable = "Receivable";

    private string _TxtInvTile = "Invoice No";

    public string _invNo { get; set; } = "";

    /// <summary>
    /// Read from the saved settings once, when the instance is built; Dispose reads the setting
    /// again, so a changed setting takes effect at the next reset.
    /// </summary>
    private bool _printDesingPrev = SettingsModel._PelbevanSet.PrintDesignPrev;

    public string _table { get; set; } = "sales_items";

    /// <summary>
    /// The print-button flags start false and Dispose resets them to false.
    /// </summary>
    private bool _printbtn;
    private bool _printReturnbtn;
    private bool _printbtn_Copy1;
    private bool _printEstimatebtn;
    private bool _ShowPrintKOT;
    private bool _MasterKotAvailable;
    private bool _ShowTable;
    private bool _ShowOrderList;
    private bool _ShowMenu = true;
    /// <summary>
    /// Counts PickView calls and never goes down; each ViewHold compares it with the value it saw
    /// when opened to tell whether it has been Released.
    /// </summary>
    private int _viewHoldGen;
    /// <summary>
    /// Depth of PickView calls now running; while it is above zero, view switches pass even with a
    /// hold open.
    /// </summary>
    private int _viewPick;
    private bool _PanelCartOpen;

    /// <summary>
    /// Closed by ShowTable, ShowOrderList and ShowUnclosed when they turn on. ShowMenu does not
    /// close it, and Dispose does not reset it.
    /// </summary>
    public bool PanelCartOpen
    {
        get => _PanelCartOpen;
        set
        {
            if (_PanelCartOpen == value) return;
            _PanelCartOpen = value;
            OnPropertyChanged(nameof(PanelCartOpen));
        }
    }
    private string _OpenUnclosedKey = "";
    public string OpenUnclosedKey
    {
        get => _OpenUnclosedKey;
        set
        {
            // Null is stored as an empty string, so the getter never returns null, and assigning
            // null when the key is already empty raises nothing.
            value ??= "";
            if (_OpenUnclosedKey == value)
                return;
            _OpenUnclosedKey = value;
            OnPropertyChanged(nameof(OpenUnclosedKey));
        }
    }
    private string _OpenOrderListKey = "";
    public string OpenOrderListKey
    {
        get => _OpenOrderListKey;
        set
        {
            // Same null-to-empty rule as OpenUnclosedKey.
            value ??= "";
            if (_OpenOrderListKey == value)
                return;
            _OpenOrderListKey = value;
            OnPropertyChanged(nameof(OpenOrderListKey));
        }
    }
    private bool _ShowUnclosed;
    private bool _allowMultipleTableSelection;
    private bool _ShowChild;
    private bool _ShowSubscriDate;

    #endregion

    /// <summary>
    /// One of four exclusive view switches. Turning it on clears the other three and closes the
    /// cart panel; turning it off clears nothing, so all four can end up false. While a hold is
    /// open and no PickView is running, every assignment is dropped silently, including those
    /// cascaded from the other switches. Example with no hold and ShowMenu true: ShowTable = true
    /// stores true, ShowMenu = false then passes its guard and raises its change, and ShowTable's
    /// own change is raised last.
    /// </summary>
    public bool ShowTable
    {
        get => _ShowTable;
        set
        {
            if (_ShowTable == value || ViewHeld)
                return;
            _ShowTable = value;
            if (_ShowTable)
            {
                ShowOrderList = false;
                ShowUnclosed = false;
                ShowMenu = false;
                PanelCartOpen = false;
            }
            OnPropertyChanged(nameof(ShowTable));
        }
    }
    /// <summary>
    /// Same rules as ShowTable: on true it clears table, unclosed and menu and closes the cart
    /// panel. Setting the others false cannot cascade back, so there is no loop.
    /// </summary>
    public bool ShowOrderList
    {
        get => _ShowOrderList;
        set
        {
            if (_ShowOrderList == value || ViewHeld)
                return;
            _ShowOrderList = value;
            if (_ShowOrderList)
            {
                ShowTable = false;
                ShowUnclosed = false;
                ShowMenu = false;
                PanelCartOpen = false;
            }
            OnPropertyChanged(nameof(ShowOrderList));
        }
    }

    /// <summary>
    /// Opens a scope during which the view switches (ShowMenu, ShowTable, ShowOrderList,
    /// ShowUnclosed) are held back; dispose it to release.
    /// </summary>
    public ViewHold HoldView() => new(this);

    /// <summary>
    /// Applies an explicit view choice; switches made inside <paramref name="apply"/> pass
    /// even while a view hold is open.
    /// </summary>
    /// <param name="apply">The view assignments to apply.</param>
    public void PickView(Action apply)
    {
        // Bumping the generation marks every hold opened so far as Released, although those holds
        // keep counting until they are disposed.
        _viewHoldGen++;
        // Raising the pick depth before apply makes ViewHeld false for every switch assignment
        // inside it, including the cascaded ones.
        _viewPick++;
        try
        {
            // apply runs synchronously; switch assignments made after it returns are held again if
            // a hold is still open.
            apply();
        }
        finally
        {
            // Lowered in finally so that an exception from apply does not leave switches
            // unblocked; nested PickView calls each undo only their own step.
            _viewPick--;
        }
    }

    /// <summary>
    /// True while a view hold is open and no PickView apply is running.
    /// </summary>
    private bool ViewHeld => _viewHold > 0 && _viewPick == 0;

    /// <summary>
    /// Number of open ViewHold scopes. Holds stack, so the view stays held until every one is
    /// disposed; for example, with two holds open and one disposed the count is 1 and the switches
    /// are still blocked.
    /// </summary>
    private int _viewHold;
    /// <summary>
    /// Same rules as ShowTable: on true it clears order list, table and menu and closes the cart
    /// panel.
    /// </summary>
    public bool ShowUnclosed
    {
        get => _ShowUnclosed;
        set
        {
            if (_ShowUnclosed == value || ViewHeld)
                return;
            _ShowUnclosed = value;
            if (_ShowUnclosed)
            {
                ShowOrderList = false;
                ShowTable = false;
                ShowMenu = false;
                PanelCartOpen = false;
            }
            OnPropertyChanged(nameof(ShowUnclosed));
        }
    }
    public bool allowMultipleTableSelection
    {
        get => _allowMultipleTableSelection;
        set
        {
            if (_allowMultipleTableSelection == value)
                return;
            _allowMultipleTableSelection = value;
            OnPropertyChanged(nameof(allowMultipleTableSelection));
        }
    }
    public bool ShowChild
    {
        get => _ShowChild;
        set
        {
            if (_ShowChild == value)
                return;
            _ShowChild = value;
            OnPropertyChanged(nameof(ShowChild));
        }
    }
    public bool ShowSubscriDate
    {
        get => _ShowSubscriDate;
        set
        {
            if (_ShowSubscriDate == value)
                return;
            _ShowSubscriDate = value;
            OnPropertyChanged(nameof(ShowSubscriDate));
        }
    }
    private bool _ShowSpnlBillMode = true;
    public bool ShowSpnlBillMode
    {
        get => _ShowSpnlBillMode;
        set
        {
            if (_ShowSpnlBillMode == value)
                return;
            _ShowSpnlBillMode = value;
            OnPropertyChanged(nameof(ShowSpnlBillMode));
        }
    }
    private string _gridMainBackground = "Transparent";
    public string gridMainBackground
    {
        get => _gridMainBackground;
        set
        {
            if (_gridMainBackground == value)
                return;
            _gridMainBackground = value;
            OnPropertyChanged(nameof(gridMainBackground));
        }
    }
    public string bgcolor
    {
        get => _bgcolor;
        set
        {
            if (_bgcolor == value)
                return;
            _bgcolor = value;
            OnPropertyChanged(nameof(bgcolor));
        }
    }
    public string ReceivablePayable
    {
        get => _ReceivablePayable;
        set
        {
            if (_ReceivablePayable == value)
                return;
            _ReceivablePayable = value;
            OnPropertyChanged(nameof(ReceivablePayable));
        }
    }
    public string TxtInvTile
    {
        get => _TxtInvTile;
        set
        {
            if (_TxtInvTile == value)
                return;
            _TxtInvTile = value;
            OnPropertyChanged(nameof(TxtInvTile));
        }
    }
    public bool printbtn
    {
        get => _printbtn;
        set
        {
            if (_printbtn == value)
                return;
            _printbtn = value;
            OnPropertyChanged(nameof(printbtn));
        }
    }
    public bool printReturnbtn
    {
        get => _printReturnbtn;
        set
        {
            if (_printReturnbtn == value)
                return;
            _printReturnbtn = value;
            OnPropertyChanged(nameof(printReturnbtn));
        }
    }

    public bool printbtn_Copy1
    {
        get => _printbtn_Copy1;
        set
        {
            if (_printbtn_Copy1 == value)
                return;
            _printbtn_Copy1 = value;
            OnPropertyChanged(nameof(printbtn_Copy1));
        }
    }
    public bool printEstimatebtn
    {
        get => _printEstimatebtn;
        set
        {
            if (_printEstimatebtn == value)
                return;
            _printEstimatebtn = value;
            OnPropertyChanged(nameof(printEstimatebtn));
        }
    }
    public bool ShowPrintKOT
    {
        get => _ShowPrintKOT;
        set
        {
            if (_ShowPrintKOT == value)
                return;
            _ShowPrintKOT = value;
            OnPropertyChanged(nameof(ShowPrintKOT));
        }
    }
    public bool MasterKotAvailable
    {
        get => _MasterKotAvailable;
        set
        {
            if (_MasterKotAvailable == value)
                return;
            _MasterKotAvailable = value;
            OnPropertyChanged(nameof(MasterKotAvailable));
        }
    }
    public bool PrintDesignPrev
    {
        get => _printDesingPrev;
        set
        {
            if (_printDesingPrev == value)
                return;
            _printDesingPrev = value;
            OnPropertyChanged(nameof(PrintDesignPrev));
        }
    }

    /// <summary>
    /// The save and KOT enable flags start true; ActivatePayLater turns the KOT pair off, and
    /// Dispose turns all five back on.
    /// </summary>
    private bool _BtnPayLater = true;
    private bool _BtnSaveBill = true;
    private bool _BtnSavePrintBill = true;
    private bool _BtnSaveKot = true;
    private bool _BtnSavePrintKot = true;
    /// <summary>
    /// These five visibility flags start from the sales access limits, and Dispose reads the limits
    /// again to reset them.
    /// </summary>
    private bool _btnShownSaveOrder = PelbevanPref._accessLimit.sales.saveOrder;
    private bool _btnShownSaveOrderPrint = PelbevanPref._accessLimit.sales.savePrintOrder;
    private bool _btnShownSaveSalePrint = PelbevanPref._accessLimit.sales.savePrintInvoice;
    private bool _btnShownSaveSale = PelbevanPref._accessLimit.sales.saveInvoice;
    private bool _btnShownPayLater = PelbevanPref._accessLimit.sales.payLater;
    /// <summary>
    /// The default view, true at start and after Dispose. Unlike the other three switches, turning
    /// it on does not close the cart panel; it is held back by an open hold just the same.
    /// </summary>
    public bool ShowMenu
    {
        get => _ShowMenu;
        set
        {
            if (_ShowMenu == value || ViewHeld)
                return;
            _ShowMenu = value;
            if (_ShowMenu)
            {
                ShowOrderList = false;
                ShowUnclosed = false;
                ShowTable = false;
            }
            OnPropertyChanged(nameof(ShowMenu));
        }
    }
    public bool BtnPayLater
    {
        get => _BtnPayLater;
        set
        {
            if (_BtnPayLater == value)
                return;
            _BtnPayLater = value;
            OnPropertyChanged(nameof(BtnPayLater));
        }
    }
    public bool BtnSaveBill
    {
        get => _BtnSaveBill;
        set
        {
            if (_BtnSaveBill == value)
                return;
            _BtnSaveBill = value;
            OnPropertyChanged(nameof(BtnSaveBill));
        }
    }
    public bool BtnSavePrintBill
    {
        get => _BtnSavePrintBill;
        set
        {
            if (_BtnSavePrintBill == value)
                return;
            _BtnSavePrintBill = value;
            OnPropertyChanged(nameof(BtnSavePrintBill));
        }
    }
    public bool BtnSaveKot
    {
        get => _BtnSaveKot;
        set
        {
            if (_BtnSaveKot == value)
                return;
            _BtnSaveKot = value;
            OnPropertyChanged(nameof(BtnSaveKot));
        }
    }
    public bool BtnSavePrintKot
    {
        get => _BtnSavePrintKot;
        set
        {
            if (_BtnSavePrintKot == value)
                return;
            _BtnSavePrintKot = value;
            OnPropertyChanged(nameof(BtnSavePrintKot));
        }
    }
    public bool BtnShownSaveOrder
    {
        get => _btnShownSaveOrder;
        set
        {
            if (_btnShownSaveOrder == value)
                return;
            _btnShownSaveOrder = value;
            OnPropertyChanged(nameof(BtnShownSaveOrder));
        }
    }
    public bool BtnShownSaveOrderPrint
    {
        get => _btnShownSaveOrderPrint;
        set
        {
            if (_btnShownSaveOrderPrint == value)
                return;
            _btnShownSaveOrderPrint = value;
            OnPropertyChanged(nameof(BtnShownSaveOrderPrint));
        }
    }
    public bool BtnShownSaveSalePrint
    {
        get => _btnShownSaveSalePrint;
        set
        {
            if (_btnShownSaveSalePrint == value)
                return;
            _btnShownSaveSalePrint = value;
            OnPropertyChanged(nameof(BtnShownSaveSalePrint));
        }
    }
    public bool BtnShownSaveSale
    {
        get => _btnShownSaveSale;
        set
        {
            if (_btnShownSaveSale == value)
                return;
            _btnShownSaveSale = value;
            OnPropertyChanged(nameof(BtnShownSaveSale));
        }
    }
    public bool BtnShownPayLater
    {
        get => _btnShownPayLater;
        set
        {
            if (_btnShownPayLater == value)
                return;
            _btnShownPayLater = value;
            OnPropertyChanged(nameof(BtnShownPayLater));
        }
    }
    /// <summary>
    /// Enables pay-later and both bill-save buttons and disables both KOT-save buttons; the
    /// BtnShown flags, which decide visibility, are left alone.
    /// </summary>
    public void ActivatePayLater()
    {
        BtnPayLater = true;
        BtnSaveBill = true;
        BtnSavePrintBill = true;

        BtnSaveKot = false;
        BtnSavePrintKot = false;
    }
    /// <summary>
    /// Counts which of the five BtnShown flags are true, so the result ranges from 0 to 5; for
    /// example, with only pay-later and save-invoice shown it gives 2. It is computed on each read,
    /// and no setter raises a change for it.
    /// </summary>
    public int ActivePosButtons
    {
        get
        {
            int count = 0;
            if (BtnShownPayLater) count++;
            if (BtnShownSaveSale) count++;
            if (BtnShownSaveSalePrint) count++;
            if (BtnShownSaveOrder) count++;
            if (BtnShownSaveOrderPrint) count++;
            return count;
        }
    }

    /// <summary>
    /// Starts as a new, empty InvoiceData, so the property is non-null until null is assigned.
    /// </summary>
    private InvoiceData _InvoiceData = new();
    /// <summary>
    /// JsonIgnore keeps this out of Newtonsoft serialization of the model, as with ItemSearchList
    /// and SearchByHint.
    /// </summary>
    [JsonIgnore]
    public InvoiceData InvoiceDataTemp
    {
        get => _InvoiceData;
        set
        {
            if (_InvoiceData == value)
                return;
            _InvoiceData = value;
            OnPropertyChanged(nameof(InvoiceDataTemp));
        }
    }
    private bool _ItemSearchShow;
    public bool ItemSearchShow
    {
        get => _ItemSearchShow;
        set
        {
            if (_ItemSearchShow == value)
                return;
            _ItemSearchShow = value;
            OnPropertyChanged(nameof(ItemSearchShow));
        }
    }
    private bool _CustomerSearchShow;
    public bool CustomerSearchShow
    {
        get => _CustomerSearchShow;
        set
        {
            if (_CustomerSearchShow == value)
                return;
            _CustomerSearchShow = value;
            OnPropertyChanged(nameof(CustomerSearchShow));
        }
    }
    /// <summary>
    /// Null until a search result is assigned.
    /// </summary>
    private IEnumerable<ItemsMain> _ItemSearchList;
    [JsonIgnore]
    public IEnumerable<ItemsMain> ItemSearchList
    {
        get => _ItemSearchList;
        set
        {
            if (_ItemSearchList == value)
                return;
            _ItemSearchList = value;
            OnPropertyChanged(nameof(ItemSearchList));
        }
    }
    private ItemsMain _selectedItem;
    public ItemsMain SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (_selectedItem == value)
                return;
            _selectedItem = value;
            OnPropertyChanged(nameof(SelectedItem));
        }
    }

    /// <summary>
    /// The initial search mode comes from the saved settings.
    /// </summary>
    private string _SearchType = SettingsModel._PelbevanSet.POSSearchType;
    public string SearchType
    {
        get => _SearchType;
        set
        {
            if (_SearchType == value) return;
            _SearchType = value;
            OnPropertyChanged(nameof(SearchType));
            // Raised along with SearchType because ShowItemSearch and ShowBarcodeSearch are
            // derived from it.
            OnPropertyChanged(nameof(ShowItemSearch));
            OnPropertyChanged(nameof(ShowBarcodeSearch));
        }
    }
    /// <summary>
    /// Exact, case-sensitive comparison; any value other than "Item" or "Barcode" shows neither
    /// search box.
    /// </summary>
    public bool ShowItemSearch => SearchType == "Item";
    public bool ShowBarcodeSearch => SearchType == "Barcode";

    private bool _enableBillMode = true;
    public bool EnableBillMode
    {
        get => _enableBillMode;
        set
        {
            if (_enableBillMode == value)
                return;
            _enableBillMode = value;
            OnPropertyChanged(nameof(EnableBillMode));
        }
    }
    /// <summary>
    /// True when bill-mode restriction is off; otherwise the access limits decide for this mode. It
    /// is evaluated on each read with no change notification, and EnableBill2 to EnableBill4 follow
    /// the same rule for their modes.
    /// </summary>
    public bool EnableBill1 => !PelbevanPref._accessLimit.sales.BillModePower || PelbevanPref._accessLimit.sales.IsBillModeAllowed(BillMode.Bill1);
    public bool EnableBill2 => !PelbevanPref._accessLimit.sales.BillModePower || PelbevanPref._accessLimit.sales.IsBillModeAllowed(BillMode.Bill2);
    public bool EnableBill3 => !PelbevanPref._accessLimit.sales.BillModePower || PelbevanPref._accessLimit.sales.IsBillModeAllowed(BillMode.Bill3);
    public bool EnableBill4 => !PelbevanPref._accessLimit.sales.BillModePower || PelbevanPref._accessLimit.sales.IsBillModeAllowed(BillMode.Bill4);

    private bool _ShowTradePaymentGrid;
    public bool ShowTradePaymentGrid
    {
        get => _ShowTradePaymentGrid;
        set
        {
            if (_ShowTradePaymentGrid == value)
                return;
            _ShowTradePaymentGrid = value;
            OnPropertyChanged(nameof(ShowTradePaymentGrid));
        }
    }

    /// <summary>
    /// Starts from the saved settings, and Dispose reads the setting again.
    /// </summary>
    private bool _PinPaymentGrid = SettingsModel._PelbevanSet.PinPaymentGrid;
    public bool PinPaymentGrid
    {
        get => _PinPaymentGrid;
        set
        {
            if (_PinPaymentGrid == value)
                return;
            _PinPaymentGrid = value;
            OnPropertyChanged(nameof(PinPaymentGrid));
        }
    }

    /// <summary>
    /// PinOrderType and the search-field flags below also start from saved settings, but unlike
    /// PinPaymentGrid they keep their values through Dispose.
    /// </summary>
    private bool _PinOrderType = SettingsModel._PelbevanSet.PinOrderType;
    public bool PinOrderType
    {
        get => _PinOrderType;
        set
        {
            if (_PinOrderType == value)
                return;
            _PinOrderType = value;
            OnPropertyChanged(nameof(PinOrderType));
        }
    }
    private bool _SearUID = SettingsModel._PelbevanSet.SearUID;
    public bool SearUID
    {
        get => _SearUID;
        set
        {
            if (_SearUID == value)
                return;
            _SearUID = value;
            OnPropertyChanged(nameof(SearUID));
            // Each search-field flag also raises SearchByHint, whose text lists the enabled
            // fields.
            OnPropertyChanged(nameof(SearchByHint));
        }
    }

    private bool _SearCode = SettingsModel._PelbevanSet.SearCode;
    public bool SearCode
    {
        get => _SearCode;
        set
        {
            if (_SearCode == value)
                return;
            _SearCode = value;
            OnPropertyChanged(nameof(SearCode));
            OnPropertyChanged(nameof(SearchByHint));
        }
    }

    private bool _SearName = SettingsModel._PelbevanSet.SearName;
    public bool SearName
    {
        get => _SearName;
        set
        {
            if (_SearName == value)
                return;
            _SearName = value;
            OnPropertyChanged(nameof(SearName));
            OnPropertyChanged(nameof(SearchByHint));
        }
    }

    /// <summary>
    /// A public backing field; writing it directly skips the setter, so no change is raised for
    /// SearDescri or SearchByHint. The same holds for _SearNameAli.
    /// </summary>
    public bool _SearDescri = SettingsModel._PelbevanSet.SearDescri;
    public bool SearDescri
    {
        get => _SearDescri;
        set
        {
            if (_SearDescri == value)
                return;
            _SearDescri = value;
            OnPropertyChanged(nameof(SearDescri));
            OnPropertyChanged(nameof(SearchByHint));
        }
    }

    public bool _SearNameAli = SettingsModel._PelbevanSet.SearNameAli;
    public bool SearNameAli
    {
        get => _SearNameAli;
        set
        {
            if (_SearNameAli == value)
                return;
            _SearNameAli = value;
            OnPropertyChanged(nameof(SearNameAli));
            OnPropertyChanged(nameof(SearchByHint));
        }
    }

    [JsonIgnore]
    public string SearchByHint
    {
        get
        {
            // Builds the hint in a fixed order: UID, Barcode, Name, Description, Alias. Example:
            // with SearUID and SearName on it gives "Search by UID/Name", and with all five off it
            // gives "Search item".
            var options = new List<string>();
            if (SearUID) options.Add("UID");
            if (SearCode) options.Add("Barcode");
            if (SearName) options.Add("Name");
            if (SearDescri) options.Add("Description");
            if (SearNameAli) options.Add("Alias");

            if (options.Any())
                return "Search by " + string.Join("/", options);
            else
                return "Search item";
        }
    }

    private string _error = "";
    public string error
    {
        get => _error;
        set
        {
            if (_error == value)
                return;
            _error = value;
            OnPropertyChanged(nameof(error));
        }
    }

    private bool _IsUidTxtFocused;
    public bool IsUidTxtFocused
    {
        get => _IsUidTxtFocused;
        set
        {
            if (_IsUidTxtFocused == value)
                return;
            _IsUidTxtFocused = value;
            OnPropertyChanged(nameof(IsUidTxtFocused));
        }
    }
    /// <summary>
    /// Shared booking state read from global preferences on each access; allowCustomSlots writes
    /// into it.
    /// </summary>
    public BookingSlotMain bkMain => PelbevanPref._bookingMain;
    private bool _qtyEnable = true;
    public bool qtyEnable
    {
        get => _qtyEnable;
        set
        {
            if (_qtyEnable == value)
                return;
            _qtyEnable = value;
            OnPropertyChanged(nameof(qtyEnable));
        }
    }

    /// <summary>
    /// showCart and showPayment switch each other off when turned on. Turning either one off leaves
    /// the other as it is, so both can be false.
    /// </summary>
    private bool _showCart = true;
    public bool showCart
    {
        get => _showCart;
        set
        {
            if (_showCart == value)
                return;
            _showCart = value;
            if (_showCart)
            {
                showPayment = false;
                OnPropertyChanged(nameof(showPayment));
            }
            OnPropertyChanged(nameof(showCart));
        }
    }
    private bool _showPayment;
    public bool showPayment
    {
        get => _showPayment;
        set
        {
            if (_showPayment == value)
                return;
            _showPayment = value;
            if (_showPayment)
            {
                showCart = false;
                OnPropertyChanged(nameof(showCart));
            }
            OnPropertyChanged(nameof(showPayment));
        }
    }

    private bool _allowCustomSlots;
    public bool allowCustomSlots
    {
        get => _allowCustomSlots;
        set
        {
            if (_allowCustomSlots == value)
                return;
            _allowCustomSlots = value;
            // Written through to the current temporary slot of the shared booking state, so the
            // chain from bkMain down to tempSlot must be non-null whenever the value actually
            // changes; an equal value returns before reaching this line.
            bkMain.tempUnits.tempDay.tempSlot.allowCustomSlot = _allowCustomSlots;
            OnPropertyChanged(nameof(allowCustomSlots));
        }
    }
    private string _BookingColor = "Teal";
    public string BookingColor
    {
        get => _BookingColor;
        set
        {
            if (_BookingColor == value)
                return;
            _BookingColor = value;
            OnPropertyChanged(nameof(BookingColor));
        }
    }
    private bool _showBillDisable;
    public bool ShowBillDisable
    {
        get => _showBillDisable;
        set
        {
            if (_showBillDisable == value)
                return;
            _showBillDisable = value;
            OnPropertyChanged(nameof(ShowBillDisable));
        }
    }

    /// <summary>
    /// Reads the runtime sales settings on every access, with no change notification.
    /// </summary>
    public SalesSettings salesSettings => PelbevanPref._runtime.salesSettings;
    private bool _LockSalesButtons = true;
    public bool LockSalesButtons
    {
        get => _LockSalesButtons;
        set
        {
            if (_LockSalesButtons == value)
                return;
            _LockSalesButtons = value;
            OnPropertyChanged(nameof(LockSalesButtons));
        }
    }

    public BillMode _billMode { get; set; }
    private bool _ShowCustomerCard = true;
    public bool ShowCustomerCard
    {
        get => _ShowCustomerCard;
        set
        {
            if (_ShowCustomerCard == value)
                return;
            _ShowCustomerCard = value;
            OnPropertyChanged(nameof(ShowCustomerCard));
        }
    }

    /// <summary>
    /// Frees no resources. It puts the screen flags back to their starting values, reading settings
    /// and access limits again where the fields were initialised from them, and the instance stays
    /// usable. Members not assigned here, such as PanelCartOpen, catSelected, dialogChi, the
    /// search-field flags and the partial panel flags at the end, keep their values.
    /// </summary>
    public void Dispose()
    {
        jobEstimatebtn = true;
        bookEstimatebtn = true;
        AllowHold = true;
        printbtn = false;
        printReturnbtn = false;
        btnBookSave = true;
        printbtn_Copy1 = false;
        printEstimatebtn = false;
        ReceivablePayable = "Receivable";
        TxtInvTile = "Invoice #";
        ShowCustomerCard = true;
        ShowLocation = false;
        BtnPayLater = true;
        BtnSaveBill = true;
        BtnSavePrintBill = true;
        BtnSaveKot = true;
        PrintDesignPrev = SettingsModel._PelbevanSet.PrintDesignPrev;
        BtnSavePrintKot = true;
        bgcolor = "White";
        ShowBillDisable = false;
        // The menu is turned on first, which clears the other three switches, so the false
        // assignments that follow find them already false. If a hold is open and no PickView is
        // running, all four assignments are dropped and the view stays as it was.
        ShowMenu = true;
        ShowTable = false;
        ShowOrderList = false;
        ShowUnclosed = false;
        BtnShownSaveOrder = PelbevanPref._accessLimit.sales.saveOrder;
        BtnShownSaveOrderPrint = PelbevanPref._accessLimit.sales.savePrintOrder;
        BtnShownSaveSalePrint = PelbevanPref._accessLimit.sales.savePrintInvoice;
        BtnShownSaveSale = PelbevanPref._accessLimit.sales.saveInvoice;
        BtnShownPayLater = PelbevanPref._accessLimit.sales.payLater;
        allowMultipleTableSelection = false;
        ShowChild = false;
        ShowSubscriDate = false;
        EnableBillMode = true;
        ShowSpnlBillMode = true;
        gridMainBackground = "Transparent";
        ShowTradePaymentGrid = false;
        PinPaymentGrid = SettingsModel._PelbevanSet.PinPaymentGrid;
        BillForamtVis = false;
        error = "";
        IsUidTxtFocused = false;
        ItemSearchShow = false;
        CustomerSearchShow = false;
        qtyEnable = true;
        // Runs checkCounterStatus again, which gives false.
        counterBlock = checkCounterStatus();
        showCart = true;
        showPayment = false;
        // Reaches the booking write-through only if allowCustomSlots was true; otherwise the
        // equality guard returns first.
        allowCustomSlots = false;
        BookingColor = "Teal";
        btnJCSave = true;
        ViewJCOrderBtn = true;
        LockSalesButtons = true;
        AllowInvoice = true;
    }

    private bool _ShowLocation = false;
    public bool ShowLocation
    {
        get => _ShowLocation;
        set
        {
            if (_ShowLocation == value)
                return;
            _ShowLocation = value;
            OnPropertyChanged(nameof(ShowLocation));
        }
    }
    private bool _AllowInvoice = true;
    public bool AllowInvoice
    {
        get => _AllowInvoice;
        set
        {
            if (_AllowInvoice == value)
                return;
            _AllowInvoice = value;
            OnPropertyChanged(nameof(AllowInvoice));
        }
    }

    /// <summary>
    /// MemberwiseClone copies every field one level deep. Flags and the view counters are copied by
    /// value, while reference fields such as the invoice data, the item search list and the
    /// PriceLevels list are shared with the original.
    /// </summary>
    public SalesUiModel ShallowCopy() => (SalesUiModel)MemberwiseClone();

    /// <summary>
    /// Disposable scope that blocks the four view switches while it is open; use it in a using
    /// block so the count is always released. Released only reports whether a PickView has run
    /// since the hold was opened; it does not end the hold.
    /// </summary>
    public sealed class ViewHold : IDisposable
    {
        private readonly SalesUiModel _owner;
        private readonly int _gen;
        private bool _disposed;

        internal ViewHold(SalesUiModel owner)
        {
            _owner = owner;
            // Captures the PickView generation at open so that Released can compare against it
            // later.
            _gen = owner._viewHoldGen;
            // Adds to the owner's open-hold count, which keeps ViewHeld true, outside PickView
            // calls, until this hold is disposed.
            owner._viewHold++;
        }

        /// <summary>
        /// True once a PickView has run since this hold was opened.
        /// </summary>
        public bool Released => _owner._viewHoldGen != _gen;

        public void Dispose()
        {
            // A second Dispose returns here, so one hold never lowers the owner's count twice.
            if (_disposed)
                return;
            _disposed = true;
            _owner._viewHold--;
        }
    }

    /// <summary>The add-customer-address dialog is open.</summary>
    [ObservableProperty] public partial bool ShowAddCustAddress { get; set; }

    // Panels of the sales screen that the 001 bill-line and payment controls open and close.
    /// <summary>The more-details panel of the current line is shown (the item search is hidden meanwhile).</summary>
    [ObservableProperty] public partial bool ShowItemMoreDetails { get; set; }

    /// <summary>The booking list of the package grid is shown.</summary>
    [ObservableProperty] public partial bool ShowBookingList { get; set; }

    /// <summary>The estimate save/payment panel is shown.</summary>
    [ObservableProperty] public partial bool ShowEstimatePayment { get; set; }

    /// <summary>The sales-order payment panel (advance, reminder date) is shown.</summary>
    [ObservableProperty] public partial bool ShowOrderPayment { get; set; }

    /// <summary>The held bills list of the trading screen is shown.</summary>
    [ObservableProperty] public partial bool ShowHoldInvoices { get; set; }
}
