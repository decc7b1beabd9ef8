/*
 * View model for a purchase-return report screen. It holds a date range, a supplier search object
 * and the list of returned-purchase rows, and it exposes totals over that list rounded to the
 * currency's decimal places. Its buttons print a row, save it as PDF, open it, disable it, or
 * search; search hands this same instance to PelbeVanInventoryHelper.PurchaseReturnLoad. Rows
 * added through AddInvList are de-duplicated by invoice number and trigger Totalchange so bound
 * totals refresh. Five column-visibility flags are read from a persisted store at construction and
 * the full set is written back whenever one of them changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Models;
using static ZendeRix.Models.Sealed.PelbevanPref;
using ZendeRix.cs;
using ZendeRix.Constants;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVMList: ObservableObject
    {
        private PurchaseReportSearch _purchaseSear;
        private bool _printView;
        private bool _ExcelView;
        private PurchaseVMList _selectInvitem;
        private ObservableCollection<PurchaseVMList> _invList;
        /// <summary>
        /// The toolkit generates public Datef and Datet properties from these fields, with change
        /// notification; together they bound the report search.
        /// </summary>
        [ObservableProperty] private DateTime _datef;
        [ObservableProperty] private DateTime _datet;

        public InventoryVMList()
        {
            // Permissions are copied once here, so later changes to the access limits do not reach
            // this instance unless PrintView or ExcelView is set.
            _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
            _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
            _datef = ZendeRixHelper.GetReportStartDate(DateTime.Now);
            // Midnight tomorrow minus one tick is the last instant of today (23:59:59.9999999), so
            // records stamped at any time today fall inside the range.
            _datet = DateTime.Today.AddDays(+1).AddTicks(-1);
            // Fields are set directly rather than through the properties, so SaveColumnVisibility
            // does not run during construction; LoadColumnVisibility then replaces these values
            // with the stored ones.
            _isInvoiceDetailsVisible = true;
            _isSupplierVisible = true;
            _isNarrationVisible = true;
            _isItemsQtyVisible = true;
            _isAmountVisible = true;
            LoadColumnVisibility();
            PurchaseSear.SupplierListLoad(true);
        }
        /// <summary>
        /// The getter creates the search object on first read, so it never returns null; the
        /// constructor relies on this when it loads suppliers.
        /// </summary>
        public PurchaseReportSearch PurchaseSear { get { return _purchaseSear ?? (_purchaseSear = new PurchaseReportSearch()); } set { if (_purchaseSear == value) return; _purchaseSear = value; OnPropertyChanged(nameof(PurchaseSear)); } }
        [JsonIgnore]
        public bool PrintView
        {
            get { return _printView; }
            set
            {
                if (_printView == value)
                    return;
                _printView = value;
                OnPropertyChanged(nameof(PrintView));
            }
        }
        [JsonIgnore]
        public bool ExcelView
        {
            get { return _ExcelView; }
            set
            {
                if (_ExcelView == value)
                    return;
                _ExcelView = value;
                OnPropertyChanged(nameof(ExcelView));
            }
        }
        /// <summary>
        /// Reading with no selection creates and keeps an empty item, so callers never receive null
        /// here.
        /// </summary>
        public PurchaseVMList SelectInvitem { get { return _selectInvitem ?? (_selectInvitem = new PurchaseVMList()); } set { if (_selectInvitem == value) return; _selectInvitem = value; OnPropertyChanged(nameof(SelectInvitem)); } }
        /// <summary>
        /// The setter raises no notification; Totalchange raises it for invList along with the
        /// totals.
        /// </summary>
        public ObservableCollection<PurchaseVMList> invList { get { return _invList ?? (_invList = new ObservableCollection<PurchaseVMList>()); } set { _invList = value; } }
        /// <summary>
        /// Returns 0 for an empty list. Sums are rounded to the currency's decimals; for example,
        /// rows of 100.456 and 50.2 with 2 decimals sum to 150.656 and display as 150.66.
        /// </summary>
        public double TotalAmount { get { return invList?.Count > 0 ? Math.Round(invList.Sum(x => x.Total), _runtime._CurrencyList.CurrencyDecimal) : 0; } }
        public double TotalTaxAmt { get { return Math.Round(invList.Sum(x => x.Tax), _runtime._CurrencyList.CurrencyDecimal); } }
        /// <summary>
        /// The discount total adds two separate per-row fields, Discount and Disc, before rounding.
        /// </summary>
        public double TotalDisc { get { return Math.Round(invList.Sum(x => x.Discount) + invList.Sum(x => x.Disc), _runtime._CurrencyList.CurrencyDecimal); } }
        public double TotalAddOn { get { return Math.Round(invList.Sum(x => x.AddOn), _runtime._CurrencyList.CurrencyDecimal); } }
        public double TotalFreight { get { return Math.Round(invList.Sum(x => x.Freight), _runtime._CurrencyList.CurrencyDecimal); } }
        public double TotalRoundoff { get { return Math.Round(invList.Sum(x => x.Roundoff), _runtime._CurrencyList.CurrencyDecimal); } }
        public double GrandTotal { get { return invList?.Count > 0 ? Math.Round(invList.Sum(x => x.Totalamount), _runtime._CurrencyList.CurrencyDecimal) : 0; } }
        public double TotalCess { get { return Math.Round(invList.Sum(x => x.CessAmt), _runtime._CurrencyList.CurrencyDecimal); } }

        /// <summary>
        /// Each read builds a new command object, so bindings that read the property again get a
        /// different instance.
        /// </summary>
        [JsonIgnore] public IAsyncCommand SearchBtn { get { return new RelayCommandAsync(SearchClick); } }
        [JsonIgnore] public IAsyncCommand ViewReturnCmd { get { return new RelayCommandAsync(ViewReturnClick); } }
        [JsonIgnore] public ICommand ViewBtn { get { return new RelayCommand<PurchaseVMList>(ViewClick); } }
        [JsonIgnore] public ICommand DeleteBtn { get { return new RelayCommand<PurchaseVMList>(DeleteClick); } }
        [JsonIgnore] public ICommand printBtn { get { return new RelayCommand<PurchaseVMList>(PrintClick); } }
        [JsonIgnore] public ICommand pdfBtn { get { return new RelayCommand<PurchaseVMList>(PdfClick); } }
        private void PrintClick(PurchaseVMList obj)
        {
            if (obj == null) return;
            // The invoice number selects the bill; the first and third arguments are fixed for
            // purchase returns from the inventory screen.
            PrintBulid.PrintPurchaseBill("PurchaseReturn", SettingsModel._PelbevanSet.BillPrinter1, "inventory", obj.InvNo);
        }
        private void PdfClick(PurchaseVMList obj)
        {
            if (obj == null) return;
            // Same call as printing, but sends the bill to the printer name "Save as PDF".
            PrintBulid.PrintPurchaseBill("PurchaseReturn", "Save as PDF", "inventory", obj.InvNo);
        }
        private async void DeleteClick(PurchaseVMList obj)
        {
            if (obj == null) return;
            // async void: the view awaits nothing, and an exception thrown here is not returned to
            // the command.
            await PelbeVanInventoryHelper.DisablePurchase(obj.InvNo, "PurchaseReturn");
            // The reload targets a new, separate InventoryVMList, not this instance.
            await PelbeVanInventoryHelper.PurchaseReturnLoad(new InventoryVMList());
        }
        private async void ViewClick(PurchaseVMList obj)
        {
            if (obj != null)
            {
                PurchaseReturnVM newWindow = new PurchaseReturnVM();
                string _Errormsg = obj.InvNo.ToString();
                // The view is opened in Return mode and identified by the invoice number as text.
                await PelbeVanItemHelper2.GetService().OpenInventoryView(_Errormsg, PurchaseMode.Return);
            }
        }
        private async Task ViewReturnClick(object obj)
        {
            if (SelectInvitem != null)
            {
                PurchaseReturnVM newWindow = new PurchaseReturnVM();
                string _Errormsg = SelectInvitem.InvNo.ToString();
                await PelbeVanItemHelper2.GetService().OpenInventoryView(_Errormsg, PurchaseMode.Return);
            }
        }
        private async Task SearchClick(object obj)
        {
            await PelbeVanInventoryHelper.PurchaseReturnLoad(this);
        }
        /// <summary>
        /// Skips a row whose InvNo is already listed, so repeated loads of the same invoice add it
        /// only once; otherwise a copy is stored and totals are re-announced.
        /// </summary>
        public void AddInvList(PurchaseVMList vm)
        {
            if (invList != null && invList.Any(x => x.InvNo == vm.InvNo))
                return;
            invList.Add(vm.ShallowCopy());
            OnPropertyChanged(nameof(invList)); Totalchange();
        }
        /// <summary>
        /// Call this after changing invList or its rows in place; the totals are computed on read
        /// and do not update by themselves.
        /// </summary>
        public void Totalchange()
        {
            OnPropertyChanged(nameof(invList));
            OnPropertyChanged(nameof(TotalAmount));
            OnPropertyChanged(nameof(TotalTaxAmt));
            OnPropertyChanged(nameof(TotalDisc));
            OnPropertyChanged(nameof(TotalAddOn));
            OnPropertyChanged(nameof(TotalFreight));
            OnPropertyChanged(nameof(TotalRoundoff));
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(TotalCess));
        }

        /// <summary>
        /// Only controls whether the settings panel is open; it is not saved with the column flags.
        /// </summary>
        private bool _isColumnSettingsOpen;
        [JsonIgnore]
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set
            {
                if (_isColumnSettingsOpen == value)
                    return;
                _isColumnSettingsOpen = value;
                OnPropertyChanged(nameof(IsColumnSettingsOpen));
            }
        }

        /// <summary>
        /// Each visibility setter ignores unchanged values, then notifies the view and saves all
        /// five flags, not only the one that changed.
        /// </summary>
        private bool _isInvoiceDetailsVisible;
        public bool IsInvoiceDetailsVisible
        {
            get => _isInvoiceDetailsVisible;
            set
            {
                if (_isInvoiceDetailsVisible == value) return;
                _isInvoiceDetailsVisible = value;
                OnPropertyChanged(nameof(IsInvoiceDetailsVisible));
                SaveColumnVisibility();
            }
        }

        private bool _isSupplierVisible;
        public bool IsSupplierVisible
        {
            get => _isSupplierVisible;
            set
            {
                if (_isSupplierVisible == value) return;
                _isSupplierVisible = value;
                OnPropertyChanged(nameof(IsSupplierVisible));
                SaveColumnVisibility();
            }
        }

        private bool _isNarrationVisible;
        public bool IsNarrationVisible
        {
            get => _isNarrationVisible;
            set
            {
                if (_isNarrationVisible == value) return;
                _isNarrationVisible = value;
                OnPropertyChanged(nameof(IsNarrationVisible));
                SaveColumnVisibility();
            }
        }

        private bool _isItemsQtyVisible;
        public bool IsItemsQtyVisible
        {
            get => _isItemsQtyVisible;
            set
            {
                if (_isItemsQtyVisible == value) return;
                _isItemsQtyVisible = value;
                OnPropertyChanged(nameof(IsItemsQtyVisible));
                SaveColumnVisibility();
            }
        }

        private bool _isAmountVisible;
        public bool IsAmountVisible
        {
            get => _isAmountVisible;
            set
            {
                if (_isAmountVisible == value) return;
                _isAmountVisible = value;
                OnPropertyChanged(nameof(IsAmountVisible));
                SaveColumnVisibility();
            }
        }

        public void LoadColumnVisibility()
        {
            var visibility = PurchaseReturnReportColumnVisibilityService.Load();
            // Assigning fields directly avoids five separate saves while loading.
            _isInvoiceDetailsVisible = visibility.IsInvoiceDetailsVisible;
            _isSupplierVisible = visibility.IsSupplierVisible;
            _isNarrationVisible = visibility.IsNarrationVisible;
            _isItemsQtyVisible = visibility.IsItemsQtyVisible;
            _isAmountVisible = visibility.IsAmountVisible;
            // An empty property name tells bindings that every property changed, covering all five
            // flags in one notification.
            OnPropertyChanged(string.Empty);
        }

        private void SaveColumnVisibility()
        {
            // Builds a snapshot from the current property values, so the store always receives the
            // complete set of five flags.
            PurchaseReturnReportColumnVisibilityService.Save(new PurchaseReturnReportColumnVisibility {
                IsInvoiceDetailsVisible = IsInvoiceDetailsVisible,
                IsSupplierVisible = IsSupplierVisible,
                IsNarrationVisible = IsNarrationVisible,
                IsItemsQtyVisible = IsItemsQtyVisible,
                IsAmountVisible = IsAmountVisible
            });
        }
    }
}
