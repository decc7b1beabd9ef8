/*
 * Holds the on-screen state of the sales screen: button visibility, panel toggles, print flags,
 * item-search options and bill-mode switches. Each hand-written property compares the new value,
 * stores it and raises PropertyChanged only on a real change. Some setters also raise events for
 * derived properties, or clear sibling flags so only one panel of a group stays on. Several fields
 * are seeded at construction from _accessLimit, _orgRules and SettingsModel._PelbevanSet. Dispose
 * puts most of these flags back to their starting values, re-reading the same sources, so the same
 * instance can be reused for the next sale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Models.BillingModel;
using ZendeRix.Constants;
using ZendeRix.Utilities;
using static ZendeRix.Utilities.PelbevanPref;
using static ZendeRix.Pelbevan_Events;
using ZendeRix.UtilityModel.Objects;

namespace ZendeRix.Models.SalesModel;

public partial class SalesUiModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Read straight from _orgRules on every access. This class raises no change event for it, so a
    /// binding learns of a new rule only if something else notifies.
    /// </summary>
    public PosOrderTypes POSTypes => _orgRules.POS;
    

    private bool _catSelected;

    /// <summary>
    /// Like every hand-written property here, the early return means assigning the current value
    /// raises no PropertyChanged. Dispose does not reset this one.
    /// </summary>
    public bool catSelected
    {
        get => _catSelected;
        set
        {
            if (_catSelected == value) return;
            _catSelected = value;
            OnPropertyChanged(nameof(catSelected));
        }
    }

    /// <summary>
    /// A computed, read-only value with no notification of its own. It reflects _accessLimit at the
    /// moment it is read.
    /// </summary>
    public bool ShowDiscount => _accessLimit.sales.salesDiscount;
    /// <summary>
    /// Starts true, and Dispose sets it back to true.
    /// </summary>
    private bool _AllowHold = true;

    public bool AllowHold
    {
        get => _AllowHold;
        set
        {
            if (_AllowHold == value) return;
            _AllowHold = value;
            OnPropertyChanged(nameof(AllowHold));
        }
    }

    /// <summary>
    /// Starts false, and Dispose sets it back to false.
    /// </summary>
    private bool _BillForamtVis;

    public bool BillForamtVis
    {
        get => _BillForamtVis;
        set
        {
            if (_BillForamtVis == value) return;
            _BillForamtVis = value;
            OnPropertyChanged(nameof(BillForamtVis));
        }
    }

    /// <summary>
    /// Starts true, and Dispose restores true, as it does for bookEstimatebtn.
    /// </summary>
    private bool _jobEstimatebtn = true;

    public bool jobEstimatebtn
    {
        get => _jobEstimatebtn;
        set
        {
            if (_jobEstimatebtn == value) return;
            _jobEstimatebtn = value;
            OnPropertyChanged(nameof(jobEstimatebtn));
        }
    }

    private bool _bookEstimatebtn = true;

    public bool bookEstimatebtn
    {
        get => _bookEstimatebtn;
        set
        {
            if (_bookEstimatebtn == value) return;
            _bookEstimatebtn = value;
            OnPropertyChanged(nameof(bookEstimatebtn));
        }
    }

    /// <summary>
    /// The CommunityToolkit source generator turns this field into the public ViewJCOrderBtn
    /// property with change notification. Dispose writes that generated property. The generator
    /// needs the class to be partial.
    /// </summary>
    [ObservableProperty]
    private bool _viewJCOrderBtn = true;

    private bool _btnJCSave = true;

    public bool btnJCSave
    {
        get => _btnJCSave;
        set
        {
            if (_btnJCSave == value) return;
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
            if (_btnBookSave == value) return;
            _btnBookSave = value;
            OnPropertyChanged(nameof(btnBookSave));
        }
    }

    public bool MultiPrice => _accessLimit.sales.multiprice;

    /// <summary>
    /// Offers three price levels, where Content is the label shown and Value is the short code
    /// ("N", "O" or "W") that goes with it. This is a plain auto-property, so replacing the list
    /// raises no notification.
    /// </summary>
    public List<StringContentStringValueModel> PriceLevels { get; set; } = new()
    {
        new StringContentStringValueModel() { Content = "Normal", Value = "N" },
        new StringContentStringValueModel() { Content = "Online Price", Value = "O" },
        new StringContentStringValueModel() { Content = "Wholesale Price", Value = "W" }
    };

    private bool _dialogChi;

    /// <summary>
    /// Besides its own event, the setter raises ChiItem's event so bindings re-read ChiItem,
    /// although ChiItem's value is not touched here.
    /// </summary>
    public bool dialogChi
    {
        get => _dialogChi;
        set
        {
            if (_dialogChi == value) return;
            _dialogChi = value;
            OnPropertyChanged(nameof(dialogChi));
            OnPropertyChanged(nameof(ChiItem));
        }
    }

    public bool CostCenter => _orgRules.costCenter;

    /// <summary>
    /// Always returns false. It is static because an instance field initializer, such as
    /// _counterBlock's, may only call static members.
    /// </summary>
    public static bool checkCounterStatus()
    {
        return false;
    }

    /// <summary>
    /// Starts false because checkCounterStatus returns false. Dispose assigns the same call again.
    /// </summary>
    private bool _counterBlock = checkCounterStatus();


    public bool counterBlock
    {
        get => _counterBlock;
        set
        {
            if (_counterBlock == value) return;
            _counterBlock = value;
            OnPropertyChanged(nameof(counterBlock));
        }
    }

    public bool netProfit => _accessLimit.sales.TProfit;
    /// <summary>
    /// Reads through _govRules.gstinInfo each time, so a null gstinInfo throws when this is read.
    /// </summary>
    public bool EnableRCM => _govRules.gstinInfo.AllowRCM;

    private bool _ChiItem;

    public bool ChiItem
    {
        get => _ChiItem;
        set
        {
            if (_ChiItem == value) return;
            _ChiItem = value;
            OnPropertyChanged(nameof(ChiItem));
        }
    }

    /// <summary>
    /// A plain auto-property with no change notification.
    /// </summary>
    public int SidecatmenuW { get; set; }

    /// <summary>
    /// The setter compares strings exactly. So the later reset to "White" counts as a change from
    /// this initial text and raises an event.
    /// </summary>
    private string _bgcolor = "#FFFFFFFF";

    public string bgcolor
    {
        get => _bgcolor;
        set
        {
            if (_bgcolor == value) return;
            _bgcolor = value;
            OnPropertyChanged(nameof(bgcolor));
        }
    }

    /// <summary>
    /// Dispose restores "Receivable".
    /// </summary>
    private string _ReceivablePayable = "Receivable";

    public string ReceivablePayable
    {
        get => _ReceivablePayable;
        set
        {
            if (_ReceivablePayable == value) return;
            _ReceivablePayable = value;
            OnPropertyChanged(nameof(ReceivablePayable));
        }
    }

    /// <summary>
    /// A public auto-property despite the underscore name. It raises no notification and is not
    /// reset by Dispose.
    /// </summary>
    public string _invNo { get; set; } = "";

    private string _TxtInvTile = "Invoice No";

    public string TxtInvTile
    {
        get => _TxtInvTile;
        set
        {
            if (_TxtInvTile == value) return;
            _TxtInvTile = value;
            OnPropertyChanged(nameof(TxtInvTile));
        }
    }

    /// <summary>
    /// Defaults to "sales_items". It has no notification and is not reset by Dispose.
    /// </summary>
    public string _table { get; set; } = "sales_items";

    private bool _printbtn;

    public bool printbtn
    {
        get => _printbtn;
        set
        {
            if (_printbtn == value) return;
            _printbtn = value;
            OnPropertyChanged(nameof(printbtn));
        }
    }

    private bool _printReturnbtn;

    public bool printReturnbtn
    {
        get => _printReturnbtn;
        set
        {
            if (_printReturnbtn == value) return;
            _printReturnbtn = value;
            OnPropertyChanged(nameof(printReturnbtn));
        }
    }

    private bool _printbtn_Copy1;

    public bool printbtn_Copy1
    {
        get => _printbtn_Copy1;
        set
        {
            if (_printbtn_Copy1 == value) return;
            _printbtn_Copy1 = value;
            OnPropertyChanged(nameof(printbtn_Copy1));
        }
    }

    private bool _printEstimatebtn;

    public bool printEstimatebtn
    {
        get => _printEstimatebtn;
        set
        {
            if (_printEstimatebtn == value) return;
            _printEstimatebtn = value;
            OnPropertyChanged(nameof(printEstimatebtn));
        }
    }

    private bool _ShowPrintKOT;

    public bool ShowPrintKOT
    {
        get => _ShowPrintKOT;
        set
        {
            if (_ShowPrintKOT == value) return;
            _ShowPrintKOT = value;
            OnPropertyChanged(nameof(ShowPrintKOT));
        }
    }

    /// <summary>
    /// Seeded once from the saved settings. Dispose re-reads the setting, so a change to it is
    /// picked up at the next reset.
    /// </summary>
    private bool _printDesingPrev = SettingsModel._PelbevanSet.PrintDesignPrev;

    public bool PrintDesignPrev
    {
        get => _printDesingPrev;
        set
        {
            if (_printDesingPrev == value) return;
            _printDesingPrev = value;
            OnPropertyChanged(nameof(PrintDesignPrev));
        }
    }

    private bool _ShowMenu = true;

    /// <summary>
    /// ShowMenu, ShowTable, ShowOrderList and ShowUnclosed act as one exclusive group: setting any
    /// of them true sets the other three false through their setters. Setting one false switches
    /// nothing else on, so all four may be false. Example: with ShowTable true, setting ShowMenu
    /// true stores it, and two siblings return early because they are already false. ShowTable goes
    /// false and raises its event, then ShowMenu's event follows. The cascade ends because
    /// assigning false never cascades.
    /// </summary>
    public bool ShowMenu
    {
        get => _ShowMenu;
        set
        {
            if (_ShowMenu == value) return;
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

    private bool _ShowTable;

    /// <summary>
    /// Same exclusivity as ShowMenu: turning this on clears the other three panels.
    /// </summary>
    public bool ShowTable
    {
        get => _ShowTable;
        set
        {
            if (_ShowTable == value) return;
            _ShowTable = value;
            if (_ShowTable)
            {
                ShowOrderList = false;
                ShowUnclosed = false;
                ShowMenu = false;
            }

            OnPropertyChanged(nameof(ShowTable));
        }
    }

    private bool _ShowOrderList;

    /// <summary>
    /// Same exclusivity as ShowMenu: turning this on clears the other three panels.
    /// </summary>
    public bool ShowOrderList
    {
        get => _ShowOrderList;
        set
        {
            if (_ShowOrderList == value) return;
            _ShowOrderList = value;
            if (_ShowOrderList)
            {
                ShowTable = false;
                ShowUnclosed = false;
                ShowMenu = false;
            }

            OnPropertyChanged(nameof(ShowOrderList));
        }
    }

    private bool _ShowUnclosed;

    /// <summary>
    /// Same exclusivity as ShowMenu: turning this on clears the other three panels.
    /// </summary>
    public bool ShowUnclosed
    {
        get => _ShowUnclosed;
        set
        {
            if (_ShowUnclosed == value) return;
            _ShowUnclosed = value;
            if (_ShowUnclosed)
            {
                ShowOrderList = false;
                ShowTable = false;
                ShowMenu = false;
            }

            OnPropertyChanged(nameof(ShowUnclosed));
        }
    }

    private bool _allowMultipleTableSelection;

    public bool allowMultipleTableSelection
    {
        get => _allowMultipleTableSelection;
        set
        {
            if (_allowMultipleTableSelection == value) return;
            _allowMultipleTableSelection = value;
            OnPropertyChanged(nameof(allowMultipleTableSelection));
        }
    }

    private bool _ShowChild;

    public bool ShowChild
    {
        get => _ShowChild;
        set
        {
            if (_ShowChild == value) return;
            _ShowChild = value;
            OnPropertyChanged(nameof(ShowChild));
        }
    }

    private bool _ShowSubscriDate;

    public bool ShowSubscriDate
    {
        get => _ShowSubscriDate;
        set
        {
            if (_ShowSubscriDate == value) return;
            _ShowSubscriDate = value;
            OnPropertyChanged(nameof(ShowSubscriDate));
        }
    }

    /// <summary>
    /// Starts true, and Dispose sets it back to true.
    /// </summary>
    private bool _ShowSpnlBillMode = true;

    public bool ShowSpnlBillMode
    {
        get => _ShowSpnlBillMode;
        set
        {
            if (_ShowSpnlBillMode == value) return;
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
            if (_gridMainBackground == value) return;
            _gridMainBackground = value;
            OnPropertyChanged(nameof(gridMainBackground));
        }
    }

    /// <summary>
    /// BtnPayLater, BtnSaveBill, BtnSavePrintBill, BtnSaveKot and BtnSavePrintKot all start true.
    /// ActivatePayLater and Dispose are the only code here that switches them as a set.
    /// </summary>
    private bool _BtnPayLater = true;

    public bool BtnPayLater
    {
        get => _BtnPayLater;
        set
        {
            if (_BtnPayLater == value) return;
            _BtnPayLater = value;
            OnPropertyChanged(nameof(BtnPayLater));
        }
    }

    private bool _BtnSaveBill = true;

    public bool BtnSaveBill
    {
        get => _BtnSaveBill;
        set
        {
            if (_BtnSaveBill == value) return;
            _BtnSaveBill = value;
            OnPropertyChanged(nameof(BtnSaveBill));
        }
    }

    private bool _BtnSavePrintBill = true;

    public bool BtnSavePrintBill
    {
        get => _BtnSavePrintBill;
        set
        {
            if (_BtnSavePrintBill == value) return;
            _BtnSavePrintBill = value;
            OnPropertyChanged(nameof(BtnSavePrintBill));
        }
    }

    private bool _BtnSaveKot = true;

    public bool BtnSaveKot
    {
        get => _BtnSaveKot;
        set
        {
            if (_BtnSaveKot == value) return;
            _BtnSaveKot = value;
            OnPropertyChanged(nameof(BtnSaveKot));
        }
    }

    private bool _BtnSavePrintKot = true;

    public bool BtnSavePrintKot
    {
        get => _BtnSavePrintKot;
        set
        {
            if (_BtnSavePrintKot == value) return;
            _BtnSavePrintKot = value;
            OnPropertyChanged(nameof(BtnSavePrintKot));
        }
    }

    /// <summary>
    /// An instance field initializer can only reach static members, so _accessLimit is static. The
    /// permission is read when the model is built and again in Dispose, and changes made in between
    /// are not seen until then.
    /// </summary>
    private bool _btnShownSaveOrder = _accessLimit.sales.saveOrder;

    public bool BtnShownSaveOrder
    {
        get => _btnShownSaveOrder;
        set
        {
            if (_btnShownSaveOrder == value) return;
            _btnShownSaveOrder = value;
            OnPropertyChanged(nameof(BtnShownSaveOrder));
        }
    }

    private bool _btnShownSaveOrderPrint = _accessLimit.sales.savePrintOrder;

    public bool BtnShownSaveOrderPrint
    {
        get => _btnShownSaveOrderPrint;
        set
        {
            if (_btnShownSaveOrderPrint == value) return;
            _btnShownSaveOrderPrint = value;
            OnPropertyChanged(nameof(BtnShownSaveOrderPrint));
        }
    }

    private bool _btnShownSaveSalePrint = _accessLimit.sales.savePrintInvoice;

    public bool BtnShownSaveSalePrint
    {
        get => _btnShownSaveSalePrint;
        set
        {
            if (_btnShownSaveSalePrint == value) return;
            _btnShownSaveSalePrint = value;
            OnPropertyChanged(nameof(BtnShownSaveSalePrint));
        }
    }

    private bool _btnShownSaveSale = _accessLimit.sales.saveInvoice;

    public bool BtnShownSaveSale
    {
        get => _btnShownSaveSale;
        set
        {
            if (_btnShownSaveSale == value) return;
            _btnShownSaveSale = value;
            OnPropertyChanged(nameof(BtnShownSaveSale));
        }
    }

    private bool _btnShownPayLater = _accessLimit.sales.payLater;

    public bool BtnShownPayLater
    {
        get => _btnShownPayLater;
        set
        {
            if (_btnShownPayLater == value) return;
            _btnShownPayLater = value;
            OnPropertyChanged(nameof(BtnShownPayLater));
        }
    }

    /// <summary>
    /// Turns on the pay-later, save-bill and save-print-bill buttons and turns off both KOT
    /// buttons. Dispose later turns all five back on. Each setter fires only for flags that
    /// actually change.
    /// </summary>
    public void ActivatePayLater()
    {
        BtnPayLater = true;
        BtnSaveBill = true;
        BtnSavePrintBill = true;
        BtnSaveKot = false;
        BtnSavePrintKot = false;
    }

    public ZendeRix.Constants.BillMode _billMode { get; set; }

    /// <summary>
    /// Counts how many of the five BtnShown flags are on, so the result runs from 0 to 5. Example:
    /// if only payLater and saveInvoice are allowed, the result is 2. No event is raised for it
    /// when those flags change.
    /// </summary>
    public int ActivePosButtons
    {
        get
        {
            var res = 0;

            if (BtnShownPayLater) res++;
            if (BtnShownSaveSale) res++;
            if (BtnShownSaveSalePrint) res++;
            if (BtnShownSaveOrder) res++;
            if (BtnShownSaveOrderPrint) res++;

            return res;
        }
    }

    /// <summary>
    /// Starts as an empty InvoiceData. Dispose does not replace it.
    /// </summary>
    private InvoiceData _InvoiceData = new();

    /// <summary>
    /// JsonIgnore keeps this property out of Newtonsoft.Json serialization of the model.
    /// </summary>
    [JsonIgnore]
    public InvoiceData InvoiceDataTemp
    {
        get => _InvoiceData;
        set
        {
            if (_InvoiceData == value) return;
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
            if (_ItemSearchShow == value) return;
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
            if (_CustomerSearchShow == value) return;
            _CustomerSearchShow = value;
            OnPropertyChanged(nameof(CustomerSearchShow));
        }
    }

    /// <summary>
    /// The backing field for ShowTradePaymentGrid, declared away from its property.
    /// </summary>
    private bool _ShowTradePaymentGrid;

    private IEnumerable<ItemsMain> _ItemSearchList;

    /// <summary>
    /// Excluded from JSON. It is not cleared by Dispose.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<ItemsMain> ItemSearchList
    {
        get => _ItemSearchList;
        set
        {
            if (_ItemSearchList == value) return;
            _ItemSearchList = value;
            OnPropertyChanged(nameof(ItemSearchList));
        }
    }

    private ItemsMain _selectedItem;

    /// <summary>
    /// Dispose does not clear the selected item.
    /// </summary>
    public ItemsMain SelectedItem
    {
        get => _selectedItem;
        set
        {
            if (_selectedItem == value) return;
            _selectedItem = value;
            OnPropertyChanged(nameof(SelectedItem));
        }
    }


    /// <summary>
    /// Also raises events for ShowItemSearch and ShowBarcodeSearch, because both are computed from
    /// this value.
    /// </summary>
    public string SearchType
    {
        get => _SearchType;
        set
        {
            if (_SearchType == value) return;
            _SearchType = value;
            OnPropertyChanged(nameof(SearchType));
            OnPropertyChanged(nameof(ShowItemSearch));
            OnPropertyChanged(nameof(ShowBarcodeSearch));
        }
    }

    /// <summary>
    /// Seeded from settings. Dispose does not reset it.
    /// </summary>
    private string _SearchType = SettingsModel._PelbevanSet.POSSearchType;


    /// <summary>
    /// The comparisons are exact and case-sensitive. Any other value, such as null or "item", makes
    /// both flags false.
    /// </summary>
    public bool ShowItemSearch => SearchType == "Item";
    public bool ShowBarcodeSearch => SearchType == "Barcode";

    /// <summary>
    /// Inverted: when BillModePower is true, EnableBillMode starts false. Dispose applies the same
    /// inversion again.
    /// </summary>
    private bool _enableBillMode = !_accessLimit.sales.BillModePower;

    public bool EnableBillMode
    {
        get => _enableBillMode;
        set
        {
            if (_enableBillMode == value) return;
            _enableBillMode = value;
            OnPropertyChanged(nameof(EnableBillMode));
        }
    }

    public bool ShowTradePaymentGrid
    {
        get => _ShowTradePaymentGrid;
        set
        {
            if (_ShowTradePaymentGrid == value) return;
            _ShowTradePaymentGrid = value;
            OnPropertyChanged(nameof(ShowTradePaymentGrid));
        }
    }

    /// <summary>
    /// Restored from settings by Dispose. PinOrderType below is seeded the same way but Dispose
    /// does not reset it.
    /// </summary>
    private bool _PinPaymentGrid = SettingsModel._PelbevanSet.PinPaymentGrid;

    public bool PinPaymentGrid
    {
        get => _PinPaymentGrid;
        set
        {
            if (_PinPaymentGrid == value) return;
            _PinPaymentGrid = value;
            OnPropertyChanged(nameof(PinPaymentGrid));
        }
    }

    private bool _PinOrderType = SettingsModel._PelbevanSet.PinOrderType;

    public bool PinOrderType
    {
        get => _PinOrderType;
        set
        {
            if (_PinOrderType == value) return;
            _PinOrderType = value;
            OnPropertyChanged(nameof(PinOrderType));
        }
    }


    /// <summary>
    /// Each of the five search-field flags also raises SearchByHint's event, so the hint text
    /// follows every toggle. Dispose does not reset these flags.
    /// </summary>
    private bool _SearUID = SettingsModel._PelbevanSet.SearUID;

    public bool SearUID
    {
        get => _SearUID;
        set
        {
            if (_SearUID == value) return;
            _SearUID = value;
            OnPropertyChanged(nameof(SearUID));
            OnPropertyChanged(nameof(SearchByHint));
        }
    }

    private bool _SearCode = SettingsModel._PelbevanSet.SearCode;

    public bool SearCode
    {
        get => _SearCode;
        set
        {
            if (_SearCode == value) return;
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
            if (_SearName == value) return;
            _SearName = value;
            OnPropertyChanged(nameof(SearName));
            OnPropertyChanged(nameof(SearchByHint));
        }
    }

    /// <summary>
    /// The field is public, so writing it directly skips both this setter's event and the
    /// SearchByHint refresh. The same holds for _SearNameAli.
    /// </summary>
    public bool _SearDescri = SettingsModel._PelbevanSet.SearDescri;

    public bool SearDescri
    {
        get => _SearDescri;
        set
        {
            if (_SearDescri == value) return;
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
            if (_SearNameAli == value) return;
            _SearNameAli = value;
            OnPropertyChanged(nameof(SearNameAli));
            OnPropertyChanged(nameof(SearchByHint));
        }
    }


    [JsonIgnore]
    public string SearchByHint
    {
        // The labels always come out in the fixed order UID, Barcode, Name, Description, Alias.
        // Example: with only SearCode and SearName on, the result is "Search by Barcode/Name".
        // With none on, the result is "Search item".
        get
        {
            var res = new List<string>();
            if (SearUID) res.Add("UID");
            if (SearCode) res.Add("Barcode");
            if (SearName) res.Add("Name");
            if (SearDescri) res.Add("Description");
            if (SearNameAli) res.Add("Alias");
            if (res.Any()) return "Search by " + string.Join("/", res);

            return "Search item";
        }
    }

    private string _error = "";

    public string error
    {
        get => _error;
        set
        {
            if (_error == value) return;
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
            if (_IsUidTxtFocused == value) return;
            _IsUidTxtFocused = value;
            OnPropertyChanged(nameof(IsUidTxtFocused));
        }
    }


    /// <summary>
    /// Reads PelbevanPref._bookingMain on every access, so it always points at whatever booking
    /// that member currently holds.
    /// </summary>
    public BookingSlotMain bkMain => PelbevanPref._bookingMain;

    private bool _qtyEnable = true;

    public bool qtyEnable
    {
        get => _qtyEnable;
        set
        {
            if (_qtyEnable == value) return;
            _qtyEnable = value;
            OnPropertyChanged(nameof(qtyEnable));
        }
    }

    private bool _showCart = true;

    /// <summary>
    /// showCart and showPayment exclude each other, though both may be false. After clearing
    /// showPayment, its event is raised again here, so it fires even when showPayment was already
    /// false.
    /// </summary>
    public bool showCart
    {
        get => _showCart;
        set
        {
            if (_showCart == value) return;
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

    /// <summary>
    /// The mirror of showCart: turning payment on clears the cart and re-raises showCart's event.
    /// </summary>
    public bool showPayment
    {
        get => _showPayment;
        set
        {
            if (_showPayment == value) return;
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
            if (_allowCustomSlots == value) return;
            _allowCustomSlots = value;
            // This writes through to the booking slot held in PelbevanPref._bookingMain, so the
            // slot changes for everything that reads it. It runs only when the value changes. A
            // null anywhere along tempUnits.tempDay.tempSlot throws here, including during
            // Dispose.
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
            if (_BookingColor == value) return;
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
            if (_showBillDisable == value) return;
            _showBillDisable = value;
            OnPropertyChanged(nameof(ShowBillDisable));
        }
    }

    /// <summary>
    /// Read-through to PelbevanPref._runtime on every access, with no notification.
    /// </summary>
    public SalesSettings salesSettings => PelbevanPref._runtime.salesSettings;
    /// <summary>
    /// All three start true. Dispose restores each to true.
    /// </summary>
    private bool _LockSalesButtons = true;
    private bool _ShowCustomerCard = true;
    private bool _AllowInvoice = true;

    public bool LockSalesButtons
    {
        get => _LockSalesButtons;
        set
        {
            if (_LockSalesButtons == value) return;
            _LockSalesButtons = value;
            OnPropertyChanged(nameof(LockSalesButtons));
        }
    }


    public bool ShowCustomerCard
    {
        get => _ShowCustomerCard;
        set
        {
            if (_ShowCustomerCard == value) return;
            _ShowCustomerCard = value;
            OnPropertyChanged(nameof(ShowCustomerCard));
        }
    }

    private bool _ShowLocation;

    public bool ShowLocation
    {
        get => _ShowLocation;
        set
        {
            if (_ShowLocation == value) return;
            _ShowLocation = value;
            OnPropertyChanged(nameof(ShowLocation));
        }
    }

    public bool AllowInvoice
    {
        get => _AllowInvoice;
        set
        {
            if (_AllowInvoice == value) return;
            _AllowInvoice = value;
            OnPropertyChanged(nameof(AllowInvoice));
        }
    }


    /// <summary>
    /// Releases no resources. It resets UI flags through their setters, so only values that differ
    /// from the default raise events. Permission and settings-based flags are re-read rather than
    /// restored to stored copies. The allowCustomSlots reset also writes false into the shared
    /// booking slot when it was on. It does not reset catSelected, dialogChi, ChiItem, SearchType,
    /// the search-field flags, PinOrderType, SelectedItem or InvoiceDataTemp.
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
        // This differs from the "Invoice No" that a new instance starts with, so the title changes
        // after the first reset.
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

        // Setting ShowMenu true already clears the other three panels, so the next three lines
        // normally return early.
        ShowMenu = true;
        ShowTable = false;
        ShowOrderList = false;
        ShowUnclosed = false;

        // Re-reads the current permissions, so changes made since construction take effect here.
        BtnShownSaveOrder = _accessLimit.sales.saveOrder;
        BtnShownSaveOrderPrint = _accessLimit.sales.savePrintOrder;
        BtnShownSaveSalePrint = _accessLimit.sales.savePrintInvoice;
        BtnShownSaveSale = _accessLimit.sales.saveInvoice;
        BtnShownPayLater = _accessLimit.sales.payLater;

        allowMultipleTableSelection = false;
        ShowChild = false;
        ShowSubscriDate = false;

        EnableBillMode = !_accessLimit.sales.BillModePower;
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

        counterBlock = checkCounterStatus();

        // showCart true already clears showPayment, so the next line returns early.
        showCart = true;
        showPayment = false;

        allowCustomSlots = false;
        BookingColor = "Teal";

        btnJCSave = true;
        ViewJCOrderBtn = true;

        LockSalesButtons = true;

        AllowInvoice = true;
    }

    /// <summary>
    /// MemberwiseClone copies every field as-is. Reference-typed state (InvoiceDataTemp,
    /// ItemSearchList, SelectedItem, the PriceLevels list) is shared between the original and the
    /// copy. Any event handler lists held in fields are copied along with the rest.
    /// </summary>
    public SalesUiModel ShallowCopy()
    {
        return (SalesUiModel)MemberwiseClone();
    }
}
