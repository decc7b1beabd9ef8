/*
 * View model for a purchase return report: it holds a date range and a list of return invoices,
 * exposes rounded column totals, and offers commands to search, view, print, export to PDF and
 * disable entries. SearchClick passes this instance to PelbeVanInventoryHelper.PurchaseReturnLoad,
 * which fills the list. Code that changes the list must call Totalchange so that bound totals
 * refresh. Print and export flags come from the access limits at construction. The four report
 * column visibility flags are read from PurchaseReturnReportColumnVisibilityService and written
 * back on every change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using System.Windows.Input;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;

namespace ZendeRix.VM.Purchase
{
    public partial class InventoryVMList : ObservableObject
    {

        /// <summary>
        /// Set once from the print access limit in the constructor. JsonIgnore keeps it, like
        /// ExcelView, out of Newtonsoft serialization.
        /// </summary>
        bool _printView;
        [JsonIgnore]
        public bool PrintView
        {
            get => _printView;
            set
            {
                if(_printView == value) return;
                _printView = value;
                OnPropertyChanged(nameof(PrintView));
            }
        }
        bool _ExcelView;
        [JsonIgnore]
        public bool ExcelView
        {
            get => _ExcelView;
            set
            {
                if(_ExcelView == value) return;
                _ExcelView = value;
                OnPropertyChanged(nameof(ExcelView));
            }
        }
        /// <summary>
        /// Backing fields are written directly so that no change notifications or saves run during
        /// construction. The visibility defaults of true are then replaced by the stored values in
        /// LoadColumnVisibility.
        /// </summary>
        public InventoryVMList()
        {
            _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
            _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
            _datef = ZendeRixHelper.GetReportStartDate(DateTime.Now);
            // Ends the range on the last tick of today: tomorrow at 00:00 minus one tick is
            // 23:59:59.9999999 today, so entries from anywhere in today fall inside it.
            _datet = DateTime.Today.AddDays(1).AddTicks(-1);
            _isInvoiceDetailsVisible = true;
            _isSupplierVisible = true;
            _isItemsQtyVisible = true;
            _isAmountVisible = true;
            LoadColumnVisibility();
        }

        PurchaseVMList _selectInvitem;
        public PurchaseVMList SelectInvitem
        {
            // Reading this property with nothing selected creates and stores an empty
            // PurchaseVMList, so the getter never yields null.
            get => _selectInvitem ??= new();
            set
            {
                if (_selectInvitem == value) return;
                _selectInvitem = value;
                OnPropertyChanged(nameof(SelectInvitem));
            }
        }

        /// <summary>
        /// The toolkit generates the Datef and Datet properties, with change notification, from
        /// these fields.
        /// </summary>
        [ObservableProperty]
        private DateTime _datef;
        [ObservableProperty]
        private DateTime _datet;
        ObservableCollection<PurchaseVMList> _invList;


        public ObservableCollection<PurchaseVMList> invList
        {
            // Created on first read, so the sums below always have a collection to work on.
            get => _invList ??= new();
            set
            {
                // Assigning a new collection raises no notification, so bound views and totals
                // update only after Totalchange is called.
                _invList = value;
            }
        }
        /// <summary>
        /// The total is rounded to the currency's decimal places. For example, with CurrencyDecimal
        /// set to 2, line totals of 12.346 and 7.1 sum to 19.446, which is shown as 19.45.
        /// </summary>
        public double TotalAmount
        {
            get
            {
                // An empty list returns 0 at once. Sum would also give 0 for an empty list.
                if (invList?.Count <= 0) return 0;
                return Math.Round(invList.Sum(x => x.Total), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalTaxAmt
        {
            get
            {
                return Math.Round(invList.Sum(x => x.Tax), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalDisc
        {
            get
            {
                // Adds two separate discount fields per row, Discount and Disc, and rounds only
                // the combined sum.
                return Math.Round(invList.Sum(x => x.Discount) + invList.Sum(x => x.Disc), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalAddOn
        {
            get
            {
                return Math.Round(invList.Sum(x => x.AddOn), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalFreight
        {
            get
            {
                return Math.Round(invList.Sum(x => x.Freight), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalRoundoff
        {
            get
            {
                return Math.Round(invList.Sum(x => x.Roundoff), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double GrandTotal
        {
            get
            {
                if (invList?.Count <= 0) return 0;
                return Math.Round(invList.Sum(x => x.Totalamount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalCess
        {
            get
            {
                return Math.Round(invList.Sum(x => x.CessAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        /// <summary>
        /// Each read builds a new command object, because these are expression-bodied properties.
        /// </summary>
        [JsonIgnore]
        public IAsyncCommand SearchBtn => new RelayCommandAsync(SearchClick);
        [JsonIgnore]
        public IAsyncCommand ViewReturnCmd => new RelayCommandAsync(ViewReturnClick);
        [JsonIgnore]
        public ICommand ViewBtn => new RelayCommand<PurchaseVMList>(ViewClick);
        [JsonIgnore]
        public ICommand DeleteBtn => new RelayCommand<PurchaseVMList>(DeleteClick);
        [JsonIgnore]
        public ICommand printBtn => new RelayCommand<PurchaseVMList>(PrintClick);

        [JsonIgnore]
        public ICommand pdfBtn => new RelayCommand<PurchaseVMList>(PdfClick);

        void PrintClick(PurchaseVMList obj)
        {
            if (obj == null) return;
            // Prints the selected invoice as a purchase return bill on the printer set in
            // BillPrinter1.
            PrintBulid.PrintPurchaseBill("PurchaseReturn", SettingsModel._PelbevanSet.BillPrinter1, "inventory", obj.InvNo);
        }

        void PdfClick(PurchaseVMList obj)
        {
            if (obj == null) return;
            // Uses the same print path as PrintClick, but passes "Save as PDF" as the printer
            // name.
            PrintBulid.PrintPurchaseBill("PurchaseReturn", "Save as PDF", "inventory", obj.InvNo);
        }

        async void DeleteClick(PurchaseVMList obj)
        {
            if (obj == null) return;
            // Marks the invoice as disabled under the PurchaseReturn type, then runs a return
            // load.
            await PelbeVanInventoryHelper.DisablePurchase(obj.InvNo, "PurchaseReturn");
            await PelbeVanInventoryHelper.PurchaseReturnLoad(new InventoryVMList());
        }

        async void ViewClick(PurchaseVMList obj)
        {
            if (obj != null)
            {
                PurchaseReturnVM inventoryVM = new();
                string InvNo = obj.InvNo.ToString();
                // Opens the inventory view for this invoice number in return mode. The invoice
                // number is passed as a string.
                await PelbeVanItemHelper2.GetService().OpenInventoryView(InvNo, PurchaseMode.Return);
            }
        }

        async Task ViewReturnClick(object obj)
        {
            if (SelectInvitem != null)
            {
                PurchaseReturnVM inventoryVM = new();
                string InvNo = SelectInvitem.InvNo.ToString();
                await PelbeVanItemHelper2.GetService().OpenInventoryView(InvNo, PurchaseMode.Return);
            }
        }

        async Task SearchClick(object obj)
        {
            await PelbeVanInventoryHelper.PurchaseReturnLoad(this);
        }

        /// <summary>
        /// Rows are unique by InvNo, so a second row with an existing InvNo is ignored. The list
        /// stores a shallow copy rather than the caller's object. Each new row triggers a refresh
        /// of all totals.
        /// </summary>
        public void AddInvList(PurchaseVMList vm)
        {
            if (invList == null) return;
            if(invList.Any(x => x.InvNo == vm.InvNo)) return;
            invList.Add(vm.ShallowCopy());
            OnPropertyChanged(nameof(invList));
            Totalchange();
        }

        /// <summary>
        /// The totals are computed properties with no setters. This method is the only thing here
        /// that tells bindings to read them again after the list changes.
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

        bool _isColumnSettingsOpen;
        [JsonIgnore]
        public bool IsColumnSettingsOpen
        {
            get => _isColumnSettingsOpen;
            set
            {
                if(_isColumnSettingsOpen == value) return;
                _isColumnSettingsOpen = value;
                OnPropertyChanged(nameof(IsColumnSettingsOpen));
            }
        }

        /// <summary>
        /// Each visibility setter saves all four flags on every actual change. Setting a flag to
        /// the value it already has does nothing.
        /// </summary>
        bool _isInvoiceDetailsVisible;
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

        bool _isSupplierVisible;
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

        bool _isItemsQtyVisible;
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

        bool _isAmountVisible;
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

        /// <summary>
        /// The backing fields are assigned directly so that loading does not trigger one save per
        /// flag. OnPropertyChanged with an empty name then tells bindings that all properties
        /// changed.
        /// </summary>
        public void LoadColumnVisibility()
        {
            var saved = PurchaseReturnReportColumnVisibilityService.Load();
            _isInvoiceDetailsVisible = saved.IsInvoiceDetailsVisible;
            _isSupplierVisible = saved.IsSupplierVisible;
            _isItemsQtyVisible = saved.IsItemsQtyVisible;
            _isAmountVisible = saved.IsAmountVisible;
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Saves the current values of all four flags together.
        /// </summary>
        void SaveColumnVisibility()
        {
            PurchaseReturnReportColumnVisibilityService.Save(new PurchaseReturnReportColumnVisibility
            {
                IsInvoiceDetailsVisible = IsInvoiceDetailsVisible,
                IsSupplierVisible = IsSupplierVisible,
                IsItemsQtyVisible = IsItemsQtyVisible,
                IsAmountVisible = IsAmountVisible
            });
        }
    }
}
