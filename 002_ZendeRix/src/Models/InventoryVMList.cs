/*
 * Holds a list of purchase rows with footer totals, a date range and a supplier filter for a
 * report view. The constructor sets print and export access, defaults the range from a report
 * start date for the current month to the end of today, and starts loading suppliers. Rows enter
 * through AddInvList, which stores a copy and calls Totalchange to re-raise every total. The
 * totals sum one field across invList and round to the configured currency decimals.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    public partial class InventoryVMList : ObservableObject
    {
        /// <summary>
        /// Backing fields for the two hand-written properties below, which raise notifications only
        /// when the value actually changes.
        /// </summary>
        private bool _printView = false;
        private bool _ExcelView = false;

        public InventoryVMList()
        {
            // Set through the properties so that bound views receive change notifications.
            PrintView = PelbevanPref._accessLimit.Miscelle.PrintPower;
            ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
            // The first day of the current month is passed to the helper, which decides the actual
            // start date.
            Datef = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
            // Tomorrow at midnight minus one tick is the last instant of today, so all of today
            // falls inside the range.
            Datet = DateTime.Today.AddDays(1).AddTicks(-1);
            SupplierId = string.Empty;
            // LoadSupplier is async void and is not awaited; SupplierList is refreshed by
            // notification when it finishes.
            LoadSupplier();
        }
        [JsonIgnore]
        public bool PrintView
        {
            get { return _printView; }
            set
            {
                if (_printView != value)
                {
                    _printView = value;
                    OnPropertyChanged(nameof(PrintView));
                }
            }
        }
        [JsonIgnore]
        public bool ExcelView
        {
            get { return _ExcelView; }
            set
            {
                if (_ExcelView != value)
                {
                    _ExcelView = value;
                    OnPropertyChanged(nameof(ExcelView));
                }
            }
        }
        private ObservableCollection<PurchaseVMList> _invList;
        /// <summary>
        /// The getter creates the collection on first use, so it never returns null. The setter
        /// replaces it without raising a notification.
        /// </summary>
        public ObservableCollection<PurchaseVMList> invList
        {
            get
            {
                return _invList ??= new ObservableCollection<PurchaseVMList>();
            }
            set
            {
                _invList = value;
            }
        }
        public double TotalAmount
        {
            get
            {
                // An empty list gives 0 here; Sum over an empty list is also 0, so the other
                // totals give 0 too.
                bool cond = invList?.Count > 0;
                return cond ? Math.Round(invList.Sum(x => x.Total), PelbevanPref._runtime._CurrencyList.CurrencyDecimal) : 0;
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
                // Two separate discount fields are summed into one figure.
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
                bool cond = invList?.Count > 0;
                return cond ? Math.Round(invList.Sum(x => x.Totalamount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal) : 0;
            }
        }

        public IEnumerable<SupplierModel.Supplier_model> SupplierList
        {
            get
            {
                // ToList builds a new list, so inserting the "All" entry at index 0 leaves the
                // shared active supplier list unchanged. The list is rebuilt on every read.
                var modifiedList = SupplierModel._SupplierList.ActiveSupplierList.ToList();
                modifiedList.Insert(0, new SupplierModel.Supplier_model() { Supplier = "All" });
                return modifiedList;
            }
        }

        public async void LoadSupplier()
        {
            await SupplierModel._SupplierList.LoadSupplier();
            // Raised after the load completes so bindings read SupplierList again with the loaded
            // suppliers.
            OnPropertyChanged(nameof(SupplierList));
        }

        public double TotalCess
        {
            get
            {
                return Math.Round(invList.Sum(x => x.CessAmt), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public void AddInvList(PurchaseVMList vm)
        {
            // Stores the result of vm.ShallowCopy() rather than vm itself, then refreshes every
            // footer total.
            invList.Add(vm.ShallowCopy());
            OnPropertyChanged(nameof(invList));
            Totalchange();
        }

        /// <summary>
        /// Re-raises the list and all footer totals, since none of them notify on their own when
        /// rows change.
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
        /// Start and end of the report range; the constructor gives both their defaults.
        /// </summary>
        [ObservableProperty]
        private DateTime _datef;

        [ObservableProperty]
        private DateTime _datet;

        [ObservableProperty]
        private string _supplierId;
    }
}
