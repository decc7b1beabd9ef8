/*
 * Builds a sales tax report for a date range. SalesTaxReportLoad sums sales lines per invoice,
 * item, date and rate, and turns each result row into a SalesTaxListModel whose customer, item and
 * supplier are looked up in shared in-memory lists. A second query then attaches each invoice's
 * shipment details. SalesTaxReportMainList filters and regroups those rows on every read according
 * to the SearchModal choices, and ResultListView and every footer total are computed from it, so
 * InputChange has to be raised after any load or filter change. OpenVatFileWindow fills the shared
 * SalesVat summary from the sales rows and a purchase report before opening a preview, and
 * VatViewInPDFCommand prints that same summary.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
namespace ZendeRix.VM
{
    public partial class SalesTaxReportVM : ObservableObject
    {

        /// <summary>
        /// Constructor
        /// </summary>
        public SalesTaxReportVM()
        {

            // loadTaxGroups is async void and is not awaited, so the constructor carries on while
            // items load. TaxList is filled later and announced through its own PropertyChanged.
            searchmodel.loadTaxGroups();

            // The configured tax type decides which file button shows. VAT mode checks VAT and
            // hides the GST button, GST mode checks GST and hides the VAT button, and any other
            // value hides both.
            if (PelbevanPref._govRules.TaxType == "VAT")
            {
                searchmodel.VatCheck = true;
                searchmodel.GstBtnVis = false;
            }
            else if (PelbevanPref._govRules.TaxType == "GST")
            {
                searchmodel.GstCheck = true;
                searchmodel.VatBtnVis = false;
            }
            else
            {
                searchmodel.GstBtnVis = false;
                searchmodel.VatBtnVis = false;
            }

            AccountsModel._allAccList.LoadAllAccounts();
        }
        #region SalesTaxReportSingle
        /// <summary>
        /// A single row model exposed for binding. The report rows themselves live in
        /// SalesTaxReportList.
        /// </summary>
        private SalesTaxListModel _salesTaxList = new SalesTaxListModel();

        public SalesTaxListModel SalesTaxList
        {
            get => _salesTaxList;
            set
            {
                if (_salesTaxList != value)
                {
                    _salesTaxList = value;
                    OnPropertyChanged("SalesTaxList");
                }
            }
        }
        public partial class SalesTaxListModel : ObservableObject
        {

            #region SalesTaxReport
            /// <summary>
            /// Each [ObservableProperty] field gets a generated public property named after the
            /// field without its underscore and with a capital first letter, so _hSNCode becomes
            /// HSNCode and _iGST becomes IGST. The rest of the code uses those names. In a loaded
            /// row, Tax holds the rate from the Vat column, while IGST, CGST, SGST, TotalGST and
            /// SubTotal hold summed amounts.
            /// </summary>
            [ObservableProperty]
            private string? _hSNCode = string.Empty;

            [ObservableProperty]
            private DateTime? _date = null;

            [ObservableProperty]
            private string? _item = string.Empty;

            [ObservableProperty]
            private string? _invoiceNo = string.Empty;

            [ObservableProperty]
            private double _cess = 0;

            [ObservableProperty]
            private double _qty = 0;

            [ObservableProperty]
            private string? _unit = string.Empty;

            [ObservableProperty]
            private string? _gstNo = string.Empty;

            [ObservableProperty]
            private double _gst = 0;

            [ObservableProperty]
            private double _tax = 0.0;

            [ObservableProperty]
            private double _price = 0;

            [ObservableProperty]
            private double _iGST = 0.0;

            [ObservableProperty]
            private double _cGST = 0.0;

            [ObservableProperty]
            private double _sGST = 0.0;

            [ObservableProperty]
            private double _totalGST = 0.0;

            [ObservableProperty]
            private double _subTotal = 0.0;

            [ObservableProperty]
            private double _freightcharge = 0;

            [ObservableProperty]
            private double _discount = 0;

            /// <summary>
            /// The linked customer, item, supplier and shipment objects sit in plain fields. Their
            /// properties create them on first read, so reading them through a property never
            /// yields null.
            /// </summary>
            private CustomerModel? _invoiceCustomer;

            private ItemsModel.ItemsMain? _invoiceItem;

            private Models.SupplierModel.Supplier_model? _invoiceSupplier;

            [ObservableProperty]
            private string? _customerId = string.Empty;

            [ObservableProperty]
            private double _unitRate = 0;

            [ObservableProperty]
            private string? _placeofSupply = string.Empty;

            [ObservableProperty]
            private string? _invoicetype = string.Empty;

            private Models.SalesModel.InvMoreDetails? _salesMoredetails;

            /// <summary>
            /// A row counts as a tax bill when its rate is non-zero. OpenVatFileWindow leaves
            /// zero-rate rows out of every VAT sum.
            /// </summary>
            public bool IsTaxBill => _tax != 0;

            /// <summary>
            /// The taxable amount is rebuilt as SubTotal minus TotalGST, rounded to the currency's
            /// decimals, rather than read from the query's TaxableValue column. With SubTotal 118
            /// and TotalGST 18 it gives 100.
            /// </summary>
            public double TaxableValue => Math.Round(SubTotal - TotalGST,PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            /// <summary>
            /// Adds the shipment round-off and charge to SubTotal. Only invoice-grouped rows, and
            /// loaded rows that LoadMoredetails matched, carry an invoice's shipment details. Other
            /// grouped rows get a freshly created InvMoreDetails on first read, so their GrandTotal
            /// uses that object's defaults.
            /// </summary>
            public double GrandTotal => SubTotal + (SalesMoredetails.Shipmentx.roundoff) + (SalesMoredetails.Shipmentx.ShipmentCharge);
            #endregion

            #region Company Sales
            public CustomerModel? InvoiceCustomer
            {
                // Reading creates a blank CustomerModel when none is set, so the filters can read
                // GSTIN and Name without null checks. The setter raises PropertyChanged only when
                // a different instance arrives.
                get =>  _invoiceCustomer ??= new CustomerModel();
                set
                {
                    if (_invoiceCustomer == value)
                        return;

                    _invoiceCustomer = value;
                    OnPropertyChanged("InvoiceCustomer");
                }
            }

            public Models.ItemsModel.ItemsMain? InvoiceItem
            {
                get => _invoiceItem ??= new Models.ItemsModel.ItemsMain();
                set
                {
                    if (_invoiceItem == value)
                        return;

                    _invoiceItem = value;
                    OnPropertyChanged("InvoiceItem");
                }
            }

            public Models.SupplierModel.Supplier_model? InvoiceSupplier
            {
                get => _invoiceSupplier ??= new Models.SupplierModel.Supplier_model();
                set
                {
                    if (_invoiceSupplier == value)
                        return;

                    _invoiceSupplier = value;
                    OnPropertyChanged("InvoiceSupplier");
                }
            }
            public Models.SalesModel.InvMoreDetails? SalesMoredetails
            {
                // Replaced per row by LoadMoredetails. Until then the getter returns a blank
                // InvMoreDetails, which GrandTotal and the freight values read.
                get => _salesMoredetails ??= new Models.SalesModel.InvMoreDetails();
                set
                {
                    if (_salesMoredetails == value)
                        return;

                    _salesMoredetails = value;
                    OnPropertyChanged("SalesMoredetails");
                }
            }

            /// <summary>
            /// MemberwiseClone copies every field, the value fields and the four linked-object
            /// references alike. Each of those four is then replaced by what its own ShallowCopy
            /// returns, so the copy holds those results instead of this row's objects. Going
            /// through the properties creates any missing object first, so none of the ShallowCopy
            /// calls runs on null. The item's copy is made with true.
            /// </summary>
            public SalesTaxReportVM.SalesTaxListModel ShallowCopy()
            {
                SalesTaxReportVM.SalesTaxListModel copy = (SalesTaxReportVM.SalesTaxListModel)this.MemberwiseClone();
                copy.SalesMoredetails = this.SalesMoredetails.ShallowCopy();
                copy.InvoiceCustomer = this.InvoiceCustomer.ShallowCopy();
                copy.InvoiceItem = this.InvoiceItem.ShallowCopy(true);
                copy.InvoiceSupplier = this.InvoiceSupplier.ShallowCopy();
                return copy;
            }
            #endregion
        }
        #endregion

        private ObservableCollection<SalesTaxReportVM.SalesTaxListModel> _SalesTaxReportList = null;

        /// <summary>
        /// Holds the loaded, unfiltered rows. The getter creates an empty collection on first use.
        /// The setter raises no change notification, so views learn of new rows through
        /// AddSalesData and InputChange.
        /// </summary>
        public ObservableCollection<SalesTaxReportVM.SalesTaxListModel> SalesTaxReportList
        {
            get => _SalesTaxReportList ??= new ObservableCollection<SalesTaxReportVM.SalesTaxListModel>();
            set
            {
                if (_SalesTaxReportList == value)
                    return;
                _SalesTaxReportList = value;
            }
        }
        /// <summary>
        /// Stores a ShallowCopy rather than the caller's object, so later edits to that object's
        /// fields do not reach the stored row. PropertyChanged for the list is raised after each
        /// single add.
        /// </summary>
        private void AddSalesData(SalesTaxReportVM.SalesTaxListModel TaxData)
        {
            SalesTaxReportList.Add(TaxData.ShallowCopy());
            OnPropertyChanged("SalesTaxReportList");
        }

        /// <summary>
        /// A new RelayCommand is built on every read of the property. The preview prints SalesVat
        /// as it stands, so its sums are current only after OpenVatFileWindow has run for the same
        /// filters; this command refreshes just the two date strings.
        /// </summary>
        public ICommand VatViewInPDFCommand
        {
            get
            {
                return new RelayCommand(async (_) =>
                {

                    ObservableCollection<salesVatTotal> salesVatTotals = new ObservableCollection<salesVatTotal>();

                    // The dates go into SalesVat as yyyy-MM-dd text before the copy is taken, so
                    // the printed row carries the current search range.
                    SalesVat.DateFrom = searchmodel.DateFrom.ToString("yyyy-MM-dd");
                    SalesVat.DateTo = searchmodel.DateTo.ToString("yyyy-MM-dd");

                    salesVatTotals.Add(SalesVat.ShallowCopy());

                    // The one-row collection becomes the Income table. The expense, expense-total,
                    // cash and breakdown arguments are all empty, and PrintDayClose is called with
                    // the "VatPreview" name and false as its last argument.
                    var Income = ZendeRixHelper.ToDataTablex1(salesVatTotals);

                    var Expence = new DataTable();
                    var ExpenseTotal = new DataTable();

                    var _cash = new DataTable();

                    List<DataTable> UserTransactionBrkDown = new List<DataTable>();
                    await PrintBulid.PrintDayClose("VatPreview", SettingsModel._PelbevanSet.BillPrinter1, Income, Expence, ExpenseTotal, _cash, UserTransactionBrkDown, false);
                });
            }
        }

        /// <summary>
        /// Print and export visibility start from the user's access limits at construction time.
        /// JsonIgnore keeps these flags out of JSON serialisation of the view model.
        /// </summary>
        private bool _printView = PelbevanPref._accessLimit.Miscelle.PrintPower;
        [JsonIgnore]
        public bool PrintView
        {
            get => _printView;
            set
            {
                if (_printView == value)
                    return;

                _printView = value;
                OnPropertyChanged("PrintView");
            }
        }

        private bool _ExcelView = PelbevanPref._accessLimit.Miscelle.ExportPower;
        [JsonIgnore]
        public bool ExcelView
        {
            get => _ExcelView;
            set
            {
                if (_ExcelView == value)
                    return;

                _ExcelView = value;
                OnPropertyChanged("ExcelView");
            }
        }
        /// <summary>
        /// Recomputed on every read with nothing cached, so ResultListView and each total re-run
        /// the filters and grouping. Filters first narrow the raw rows, then exactly one grouping
        /// mode folds them into new SalesTaxListModel rows whose money sums are rounded to the
        /// currency's decimals.
        /// </summary>
        public IEnumerable<SalesTaxListModel> SalesTaxReportMainList
        {
            get
            {
                IEnumerable<SalesTaxListModel> filteredList = SalesTaxReportList.AsEnumerable();

                // The tax filter is skipped only for the exact text "All". Any other value,
                // including the initial empty string, keeps rows whose rate's ToString equals it;
                // a rate of 5 prints "5" and matches the combo entry "5".
                filteredList = searchmodel.TaxCombo != "All" ? filteredList.Where(filter => filter.Tax.ToString() == searchmodel.TaxCombo).AsEnumerable() : filteredList;
                // B2B keeps rows whose customer has a GSTIN. B2C keeps rows whose customer lacks a
                // GSTIN or lacks a name. Any other sales type keeps every row.
                filteredList = ((searchmodel.SalesTypeCombo == "B2B") ? (filteredList.Where((SalesTaxReportVM.SalesTaxListModel filter) => !string.IsNullOrEmpty(filter.InvoiceCustomer.GSTIN))).AsEnumerable() : ((searchmodel.SalesTypeCombo == "B2C") ? (filteredList.Where((SalesTaxReportVM.SalesTaxListModel filter) => string.IsNullOrEmpty(filter.InvoiceCustomer.GSTIN) || string.IsNullOrEmpty(filter.InvoiceCustomer.Name))).AsEnumerable() : filteredList));
                // The bill modes "All" and "Bill1" leave the rows as they are. Any other bill mode
                // keeps only rows whose Invoicetype equals it.
                filteredList = ((searchmodel.BillmodeCombo != "All" && searchmodel.BillmodeCombo != "Bill1") ? (filteredList.Where((SalesTaxReportVM.SalesTaxListModel invoice) => invoice.Invoicetype == searchmodel.BillmodeCombo)).AsEnumerable() : filteredList);
                // The invoice type "Invoice" keeps every row whose Invoicetype is not "Return",
                // and "Return" keeps only returns. The other choices leave the list unchanged.
                filteredList = ((searchmodel.InvoiceTypeCombo == "All" && searchmodel.InvoiceTypeCombo == "Bill1") ? (filteredList.Where((SalesTaxReportVM.SalesTaxListModel invoice) => invoice.Invoicetype == "Bill1" || invoice.Invoicetype == "Return")).AsEnumerable() : ((searchmodel.InvoiceTypeCombo == "Invoice") ? (filteredList.Where((SalesTaxReportVM.SalesTaxListModel invoice) => invoice.Invoicetype != "Return")).AsEnumerable() : ((searchmodel.InvoiceTypeCombo == "Return") ? (filteredList.Where((SalesTaxReportVM.SalesTaxListModel invoice) => invoice.Invoicetype == "Return")).AsEnumerable() : filteredList)));
                // Item mode gives one row per item uidx, rate and IGST amount. Because the summed
                // IGST amount is part of the key, two rows of one item at rate 18 with IGST 0 and
                // IGST 36 stay in separate groups. Text fields and a copy of the customer come
                // from the group's first row, and UnitRate is summed rather than averaged.
                if (searchmodel.ItemBool)
                {
                    filteredList = (from s in filteredList
                                    group s by new
                                    {
                                        s.InvoiceItem?.uidx,
                                        s.IGST,
                                        Tax = s.Tax
                                    }  into g
                                    select new SalesTaxReportVM.SalesTaxListModel
                                    {
                                        Item = g.First().Item,
                                        HSNCode = g.First().HSNCode,
                                        Unit = g.First().Unit,
                                        Qty = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Qty),
                                        Cess = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Cess), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Discount = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        InvoiceCustomer = g.First().InvoiceCustomer.ShallowCopy(),
                                        Invoicetype = g.First().Invoicetype,
                                        UnitRate = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.UnitRate),
                                        Tax = g.First().Tax,
                                        IGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.IGST),
                                        SGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SGST),
                                        CGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.CGST),
                                        TotalGST = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.TotalGST), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        SubTotal = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SubTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal)
                                    }).AsEnumerable();
                }
                else if (searchmodel.InvoiceBool)
                {
                    // One row per date and invoice number. Freight and the shipment details come
                    // from the group's first row, since every row of an invoice carries the same ones.
                    filteredList = (from s in filteredList
                                    group s by new
                                    {
                                        s.Date,
                                        s.InvoiceNo
                                    } into g
                                    select new SalesTaxReportVM.SalesTaxListModel
                                    {
                                        // Date and InvoiceNo come from the key. GstNo is the first
                                        // row's customer GSTIN, or empty when that is null.
                                        // UnitRate is the sum of the group's already summed
                                        // prices.
                                        Date = g.Key.Date,
                                        InvoiceNo = g.Key.InvoiceNo,
                                        HSNCode = g.First().HSNCode,
                                        Unit = g.First().Unit,
                                        Qty = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Qty),
                                        UnitRate = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.UnitRate),
                                        Cess = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Cess), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Discount = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        InvoiceCustomer = g.First().InvoiceCustomer.ShallowCopy(),
                                        Invoicetype = g.First().Invoicetype,
                                        GstNo = g.FirstOrDefault()?.InvoiceCustomer.GSTIN ?? string.Empty,
                                        Tax = g.First().Tax,
                                        IGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.IGST),
                                        SGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SGST),
                                        CGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.CGST),
                                        TotalGST = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.TotalGST), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        SubTotal = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SubTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Freightcharge = Math.Round(g.First().SalesMoredetails?.Shipmentx.ShipmentCharge ?? 0.0, PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        SalesMoredetails = g.First().SalesMoredetails.ShallowCopy()
                                    }).AsEnumerable();
                }
                else if (searchmodel.HsnBool)
                {
                    // HSN mode gives one row per HSN code, rate and IGST amount. Place of supply
                    // is the first row's customer state. The customer is that first row's own
                    // instance rather than a copy, so the grouped row shares it with the loaded
                    // row. Quantity is rounded here like the money columns.
                    filteredList = (from s in filteredList
                                    group s by new
                                    {
                                        s.HSNCode,
                                        s.IGST,
                                        Tax = s.Tax
                                    }  into g
                                    select new SalesTaxReportVM.SalesTaxListModel
                                    {
                                        HSNCode = g.Key.HSNCode,
                                        Unit = g.FirstOrDefault()?.Unit ?? string.Empty,
                                        Qty = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Qty), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Cess = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Cess), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Discount = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        PlaceofSupply = (g.FirstOrDefault()?.InvoiceCustomer.moredetails?.cusmores?.State ?? string.Empty),
                                        InvoiceCustomer = (g.FirstOrDefault()?.InvoiceCustomer ?? new CustomerModel()),
                                        Tax = g.Key.Tax,
                                        UnitRate = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.UnitRate),
                                        Invoicetype = g.First().Invoicetype,
                                        IGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.IGST),
                                        SGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SGST),
                                        CGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.CGST),
                                        TotalGST = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.TotalGST), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        SubTotal = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SubTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal)
                                    }).AsEnumerable();
                }
                else if (searchmodel.DateBool)
                {
                    // Date mode gives one row per day, rate and IGST amount. No invoice, item, HSN
                    // or freight fields are filled, which matches the date table's columns and the
                    // zero freight and grand totals in this mode.
                    filteredList = (from s in filteredList
                                    group s by new
                                    {
                                        Tax = s.Tax,
                                        s.Date,
                                        s.IGST
                                    } into g
                                    select new SalesTaxReportVM.SalesTaxListModel
                                    {
                                        Date = g.Key.Date,
                                        Qty = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Qty), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Cess = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Cess), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Discount = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        InvoiceCustomer = g.First().InvoiceCustomer.ShallowCopy(),
                                        Invoicetype = g.First().Invoicetype,
                                        Tax = g.First().Tax,
                                        UnitRate = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.UnitRate),
                                        IGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.IGST),
                                        SGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SGST),
                                        CGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.CGST),
                                        TotalGST = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.TotalGST), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        SubTotal = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SubTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal)
                                    }).AsEnumerable();
                }
                else
                {
                    // The default grouping is used when no mode flag is set, including when only
                    // AllBool is set. It gives one row per invoice, item uidx, date and rate. When
                    // a group holds several rows, freight sums each row's shipment charge, so two
                    // rows each carrying 50 give 100, while UnitRate takes the first row's value.
                    filteredList = (from s in filteredList
                                    group s by new
                                    {
                                        s.InvoiceNo,
                                        s.InvoiceItem?.uidx,
                                        s.Date,
                                        Tax = s.Tax
                                    } into g
                                    select new SalesTaxReportVM.SalesTaxListModel
                                    {
                                        Date = g.FirstOrDefault()?.Date,
                                        InvoiceNo = g.Key.InvoiceNo,
                                        Item = g.First().Item,
                                        HSNCode = g.First().HSNCode,
                                        Unit = g.First().Unit,
                                        Qty = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Qty),
                                        UnitRate = g.First().UnitRate,
                                        Invoicetype = g.First().Invoicetype,
                                        Cess = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Cess), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Discount = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        InvoiceCustomer = g.First().InvoiceCustomer.ShallowCopy(),
                                        GstNo = g.FirstOrDefault()?.InvoiceCustomer.GSTIN ?? string.Empty,
                                        Tax = g.First().Tax,
                                        IGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.IGST),
                                        SGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SGST),
                                        CGST = g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.CGST),
                                        TotalGST = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.TotalGST), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        SubTotal = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SubTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal),
                                        Freightcharge = Math.Round(g.Sum((SalesTaxReportVM.SalesTaxListModel x) => x.SalesMoredetails?.Shipmentx.ShipmentCharge ?? 0.0), PelbevanPref._runtime._CurrencyList.CurrencyDecimal)
                                    }).AsEnumerable();
                }

                return filteredList;
            }
        }

        /// <summary>
        /// Builds a fresh DataTable with untyped columns from the current main list on every read.
        /// It checks AllBool, InvoiceBool, ItemBool, HsnBool and DateBool in that order, and with
        /// none set returns a table without columns. Values are positional, so each Rows.Add list
        /// has to keep the order and count of the columns added above it, in both the GST and
        /// non-GST forms.
        /// </summary>
        public DataTable ResultListView
        {
            get
            {
                IEnumerable<SalesTaxListModel> OrderList =
                    this.SalesTaxReportMainList.AsEnumerable();

                DataTable dt = new DataTable();
                // All mode has 21 columns under GST and 18 otherwise. There a single TotalVAT
                // column stands in for IGST, CGST, SGST and TotalGST and receives the TotalGST
                // value.
                if (searchmodel.AllBool)
                {
                    dt.Columns.Add("Date");
                    dt.Columns.Add("InvoiceNo");
                    dt.Columns.Add("Item");
                    dt.Columns.Add("Hsn Code");
                    dt.Columns.Add("Unit of Measurement");
                    dt.Columns.Add("Quantity");
                    dt.Columns.Add("Unit Rate");
                    dt.Columns.Add("Cess");
                    dt.Columns.Add("Discount");
                    // In every mode the PlaceofSupply column is filled from the customer's state,
                    // not from the row's PlaceofSupply property.
                    dt.Columns.Add("PlaceofSupply");
                    dt.Columns.Add("Customer");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("GST No");
                        dt.Columns.Add("GST");
                    }
                    else
                    {
                        // Outside GST mode the tax number column is headed VAT No but still
                        // receives the row's GstNo, and the VAT column receives the rate held in
                        // Tax.
                        dt.Columns.Add("VAT No");
                        dt.Columns.Add("VAT");
                    }
                    dt.Columns.Add("TaxableValue");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("IGST");
                        dt.Columns.Add("CGST");
                        dt.Columns.Add("SGST");
                        dt.Columns.Add("TotalGST");
                    }
                    else
                    {
                        dt.Columns.Add("TotalVAT");
                    }
                    dt.Columns.Add("SubTotal");
                    dt.Columns.Add("FreightCharge");
                    dt.Columns.Add("GrandTotal");
                    foreach (SalesTaxListModel item in OrderList)
                    {
                        if (PelbevanPref._govRules.TaxType == "GST")
                        {
                            // Date is read through .Value, so this mode relies on the grouping
                            // having set Date on every row. The default grouping copies it from
                            // the group's first row.
                            dt.Rows.Add(item.Date.Value.ToString("yyyy-MM-dd"), item.InvoiceNo, item.Item, item.HSNCode, item.Unit, item.Qty, item.UnitRate, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.InvoiceCustomer.Name, item.GstNo, item.Tax, item.TaxableValue, item.IGST, item.CGST, item.SGST, item.TotalGST, item.SubTotal, item.Freightcharge, item.GrandTotal);
                        }
                        else
                        {
                            dt.Rows.Add(item.Date.Value.ToString("yyyy-MM-dd"), item.InvoiceNo, item.Item, item.HSNCode, item.Unit, item.Qty, item.UnitRate, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.InvoiceCustomer.Name, item.GstNo, item.Tax, item.TaxableValue, item.TotalGST, item.SubTotal, item.Freightcharge, item.GrandTotal);
                        }
                    }
                }
                else if (searchmodel.InvoiceBool)
                {
                    // Invoice mode drops Item and Unit Rate from the All layout, leaving 19
                    // columns under GST and 16 otherwise.
                    dt.Columns.Add("Date");
                    dt.Columns.Add("InvoiceNo");
                    dt.Columns.Add("Hsn Code");
                    dt.Columns.Add("Unit of Measurement");
                    dt.Columns.Add("Quantity");
                    dt.Columns.Add("Cess");
                    dt.Columns.Add("Discount");
                    dt.Columns.Add("PlaceofSupply");
                    dt.Columns.Add("Customer");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("GST No");
                        dt.Columns.Add("GST");
                    }
                    else
                    {
                        dt.Columns.Add("VAT No");
                        dt.Columns.Add("VAT");
                    }
                    dt.Columns.Add("TaxableValue");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("IGST");
                        dt.Columns.Add("CGST");
                        dt.Columns.Add("SGST");
                        dt.Columns.Add("TotalGST");
                    }
                    else
                    {
                        dt.Columns.Add("TotalVAT");
                    }
                    dt.Columns.Add("SubTotal");
                    dt.Columns.Add("FreightCharge");
                    dt.Columns.Add("GrandTotal");
                    foreach (SalesTaxListModel item in OrderList)
                    {
                        if (PelbevanPref._govRules.TaxType == "GST")
                        {
                            dt.Rows.Add(item.Date.Value.ToString("yyyy-MM-dd"), item.InvoiceNo, item.HSNCode, item.Unit, item.Qty, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.InvoiceCustomer.Name, item.GstNo, item.Tax, item.TaxableValue, item.IGST, item.CGST, item.SGST, item.TotalGST, item.SubTotal, item.Freightcharge, item.GrandTotal);
                        }
                        else
                        {
                            dt.Rows.Add(item.Date.Value.ToString("yyyy-MM-dd"), item.InvoiceNo, item.HSNCode, item.Unit, item.Qty, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.InvoiceCustomer.Name, item.GstNo, item.Tax, item.TaxableValue, item.TotalGST, item.SubTotal, item.Freightcharge, item.GrandTotal);
                        }
                    }
                }
                else if (searchmodel.ItemBool)
                {
                    // Item mode has no date, invoice, tax number or freight columns, so its rows
                    // need no Date. It has 16 columns under GST and 13 otherwise.
                    dt.Columns.Add("Item");
                    dt.Columns.Add("Hsn Code");
                    dt.Columns.Add("Unit of Measurement");
                    dt.Columns.Add("Quantity");
                    dt.Columns.Add("Cess");
                    dt.Columns.Add("Discount");
                    dt.Columns.Add("PlaceofSupply");
                    dt.Columns.Add("Customer");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("GST");
                    }
                    else
                    {
                        dt.Columns.Add("VAT");
                    }
                    dt.Columns.Add("TaxableValue");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("IGST");
                        dt.Columns.Add("CGST");
                        dt.Columns.Add("SGST");
                        dt.Columns.Add("TotalGST");
                    }
                    else
                    {
                        dt.Columns.Add("TotalVAT");
                    }
                    dt.Columns.Add("SubTotal");
                    dt.Columns.Add("GrandTotal");
                    foreach (SalesTaxListModel item in OrderList)
                    {
                        if (PelbevanPref._govRules.TaxType == "GST")
                        {
                            dt.Rows.Add(item.Item, item.HSNCode, item.Unit, item.Qty, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.InvoiceCustomer.Name, item.Tax, item.TaxableValue, item.IGST, item.CGST, item.SGST, item.TotalGST, item.SubTotal, item.GrandTotal);
                        }
                        else
                        {
                            dt.Rows.Add(item.Item, item.HSNCode, item.Unit, item.Qty, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.InvoiceCustomer.Name, item.Tax, item.TaxableValue, item.TotalGST, item.SubTotal, item.GrandTotal);
                        }
                    }
                }
                else if (searchmodel.HsnBool)
                {
                    // HSN mode has 15 columns under GST and 12 otherwise, with the HSN code first
                    // and no date or invoice number.
                    dt.Columns.Add("Hsn Code");
                    dt.Columns.Add("Unit of Measurement");
                    dt.Columns.Add("Quantity");
                    dt.Columns.Add("Cess");
                    dt.Columns.Add("Discount");
                    dt.Columns.Add("PlaceofSupply");
                    dt.Columns.Add("Customer");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("GST");
                    }
                    else
                    {
                        dt.Columns.Add("VAT");
                    }
                    dt.Columns.Add("TaxableValue");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("IGST");
                        dt.Columns.Add("CGST");
                        dt.Columns.Add("SGST");
                        dt.Columns.Add("TotalGST");
                    }
                    else
                    {
                        dt.Columns.Add("TotalVAT");
                    }
                    dt.Columns.Add("SubTotal");
                    dt.Columns.Add("GrandTotal");
                    foreach (SalesTaxListModel item in OrderList)
                    {
                        if (PelbevanPref._govRules.TaxType == "GST")
                        {
                            dt.Rows.Add(item.HSNCode, item.Unit, item.Qty, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.InvoiceCustomer.Name, item.Tax, item.TaxableValue, item.IGST, item.CGST, item.SGST, item.TotalGST, item.SubTotal, item.GrandTotal);
                        }
                        else
                        {
                            dt.Rows.Add(item.HSNCode, item.Unit, item.Qty, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.InvoiceCustomer.Name, item.Tax, item.TaxableValue, item.TotalGST, item.SubTotal, item.GrandTotal);
                        }
                    }
                }
                else if (searchmodel.DateBool)
                {
                    // Date mode heads the rate column Tax under GST and VAT otherwise. It has no
                    // customer, freight or grand total columns, giving 12 columns under GST and 9
                    // otherwise.
                    dt.Columns.Add("Date");
                    dt.Columns.Add("Quantity");
                    dt.Columns.Add("Cess");
                    dt.Columns.Add("Discount");
                    dt.Columns.Add("PlaceofSupply");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("Tax");
                    }
                    else
                    {
                        dt.Columns.Add("VAT");
                    }
                    dt.Columns.Add("TaxableValue");
                    if (PelbevanPref._govRules.TaxType == "GST")
                    {
                        dt.Columns.Add("IGST");
                        dt.Columns.Add("CGST");
                        dt.Columns.Add("SGST");
                        dt.Columns.Add("TotalGST");
                    }
                    else
                    {
                        dt.Columns.Add("TotalVAT");
                    }
                    dt.Columns.Add("SubTotal");
                    foreach (SalesTaxListModel item in OrderList)
                    {
                        if (PelbevanPref._govRules.TaxType == "GST")
                        {
                            dt.Rows.Add(item.Date.Value.ToString("yyyy-MM-dd"), item.Qty, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.Tax, item.TaxableValue, item.IGST, item.CGST, item.SGST, item.TotalGST, item.SubTotal);
                        }
                        else
                        {
                            dt.Rows.Add(item.Date.Value.ToString("yyyy-MM-dd"), item.Qty, item.Cess, item.Discount, item.InvoiceCustomer.moredetails.cusmores.State, item.Tax, item.TaxableValue, item.TotalGST, item.SubTotal);
                        }
                    }
                }

                return dt;
            }
        }

        private SearchModal _searchmodel = new SearchModal();

        /// <summary>
        /// The setter raises PropertyChanged even when the same instance is assigned again, so
        /// reassigning it makes bound views re-read the search settings.
        /// </summary>
        public SearchModal searchmodel
        {
            get => _searchmodel;
            set
            {
                if (_searchmodel != value)
                {
                    _searchmodel = value;
                }
                OnPropertyChanged("searchmodel");
            }
        }

        public partial class SearchModal : ObservableObject
        {
            #region SearchModal
            /// <summary>
            /// The mode flags pick the grouping in SalesTaxReportMainList and the layout in
            /// ResultListView. InvoiceBool starts true and the others false, so a fresh report
            /// groups per invoice.
            /// </summary>
            [ObservableProperty]
            private bool _itemBool = false;
            [ObservableProperty]
            private bool _dateBool = false;
            [ObservableProperty]
            private bool _hsnBool = false;
            [ObservableProperty]
            private bool _allBool = false;
            [ObservableProperty]
            private bool _vatCheck;
            /// <summary>
            /// The default range runs from the first day of the current month to today.
            /// </summary>
            [ObservableProperty]
            private DateTime _dateFrom = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            [ObservableProperty]
            private DateTime _dateTo = DateTime.Today;
            [ObservableProperty]
            private string _taxCombo = string.Empty;
            [ObservableProperty]
            private string _salesTypeCombo = string.Empty;
            [ObservableProperty]
            private string _invoiceTypeCombo = string.Empty;
            [ObservableProperty]
            private string _billmodeCombo = string.Empty;
            /// <summary>
            /// TaxList is the source of the tax combo. Its setter raises no notification, so
            /// loadTaxGroups raises one itself after replacing the list.
            /// </summary>
            private IList<string> _taxList;
            [ObservableProperty]
            private bool _invoiceBool = true;
            [ObservableProperty]
            private bool _gstCheck = true;
            [ObservableProperty]
            private bool _gstBtnVis = true;
            [ObservableProperty]
            private bool _vatBtnVis = true;
            [ObservableProperty]
            private int _taxcomboIndex;
            [ObservableProperty]
            private int _salesTypeIndex;
            [ObservableProperty]
            private int _invoiceTypeIndex;
            [ObservableProperty]
            private int _billmodeIndex;

            public IList<string> TaxList
            {
                get => _taxList;
                set => _taxList = value;
            }
            #endregion
            /// <summary>
            /// Waits for the item list to load, then takes each item's VAT as text, removes
            /// duplicates, sorts the strings and puts "All" first. The sort is by text, so "5",
            /// "12" and "18" come out as "12", "18", "5". Being async void, callers cannot await it
            /// or catch what it throws after the await.
            /// </summary>
            public async void loadTaxGroups()
            {
                await PelbeVanItemHelper.LoadItems();

                var allGroups = ItemsModel._itemList.ItemList.Select(x => x.VAT.ToString()).Distinct().OrderBy(x => x).ToList();

                TaxList = new List<string> { "All" }.Concat(allGroups).ToList();
                OnPropertyChanged("TaxList");
            }
        }

        /// <summary>
        /// Raises PropertyChanged for the grouped list, the table and the footer totals, so bound
        /// views re-read them after a load or a filter change. Each re-read runs the whole query in
        /// SalesTaxReportMainList again. Names such as TaxableValue here refer to this view model's
        /// totals, not to the row properties of the same name.
        /// </summary>
        public void InputChange()
        {
            OnPropertyChanged("SalesTaxReportMainList");
            OnPropertyChanged("ResultListView");
            OnPropertyChanged("TaxableValue");
            OnPropertyChanged("TotalIGST");
            OnPropertyChanged("TotalSGST");
            OnPropertyChanged("TotalCGST");
            OnPropertyChanged("TotalGST");
            OnPropertyChanged("SubTotal");
            OnPropertyChanged("TotalDiscount");
            OnPropertyChanged("SumFreightCharge");
            OnPropertyChanged("GrandTotal");

            OnPropertyChanged("VatTaxableValue");
            OnPropertyChanged("ReturnTaxableValue");
            OnPropertyChanged("VatTotalGST");
            OnPropertyChanged("TotalReturnGST");
            OnPropertyChanged("VatSubTotal");
            OnPropertyChanged("ReturnSubTotal");
            OnPropertyChanged("VatTotalDiscount");
            OnPropertyChanged("TotalReturnDiscount");
            OnPropertyChanged("VatGrandTotal");
            OnPropertyChanged("SalesReturnGrandTotal");
        }

        /// <summary>
        /// Each total below sums one column over the current grouped list and rounds the sum to the
        /// currency's decimals; rows of 10.25 and 20.30 give 30.55. The Vat-prefixed sums keep rows
        /// whose Invoicetype is not "Return", and the Return sums keep only returns.
        /// </summary>
        public double TaxableValue
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.TaxableValue)),PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        /// <summary>
        /// The sales side of the VAT split takes every row whose Invoicetype is anything but
        /// "Return", empty included.
        /// </summary>
        public double VatTaxableValue
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype != "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.TaxableValue)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        /// <summary>
        /// The return side takes only rows whose Invoicetype is exactly "Return". Together with
        /// VatTaxableValue it adds back up to TaxableValue before rounding.
        /// </summary>
        public double ReturnTaxableValue
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype == "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.TaxableValue)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        /// <summary>
        /// The IGST, SGST and CGST totals follow the same pattern. On loaded rows, CGST and SGST
        /// are each half the tax when the group's summed IGST is zero, and 0 otherwise, as the load
        /// query sets them.
        /// </summary>
        public double TotalIGST
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.IGST)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalSGST
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.SGST)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalCGST
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.CGST)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalGST
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.TotalGST)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalCess
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.Cess)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        /// <summary>The tax with the cess (the VAT-mode "Total Tax" footer).</summary>
        public double TotalSumTax => Math.Round(TotalGST + TotalCess, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

        /// <summary>The customer's tax number column heading: "VAT No" in VAT mode, else "GSTIN".</summary>
        public string TaxRegistrationNumberLabel => searchmodel != null && searchmodel.VatCheck ? "VAT No" : "GSTIN";

        /// <summary>
        /// The tax split follows the same partition: non-returns here and returns in
        /// TotalReturnGST.
        /// </summary>
        public double VatTotalGST
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype != "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.TotalGST)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalReturnGST
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype == "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.TotalGST)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double SubTotal
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.SubTotal)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double VatSubTotal
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype != "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.SubTotal)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double ReturnSubTotal
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype == "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.SubTotal)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double TotalDiscount
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.Discount)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double VatTotalDiscount
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype != "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.Discount)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        public double TotalReturnDiscount
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype == "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.Discount)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        /// <summary>
        /// Freight is filled only by the invoice and default groupings, so the HSN, item and date
        /// modes return 0.
        /// </summary>
        public double SumFreightCharge
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                if (searchmodel.HsnBool || searchmodel.ItemBool || searchmodel.DateBool)
                {
                    return 0.0;
                }
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.Freightcharge)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        /// <summary>
        /// In date mode this is 0, matching the date table, which has no grand total column. The
        /// other modes sum each row's GrandTotal, which adds shipment round-off and charge to
        /// SubTotal.
        /// </summary>
        public double GrandTotal
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                if (searchmodel.DateBool)
                {
                    return 0.0;
                }
                return Math.Round(this.SalesTaxReportMainList.Sum((SalesTaxListModel row) => Convert.ToDouble(row.GrandTotal)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }
        public double VatGrandTotal
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                if (searchmodel.DateBool)
                {
                    return 0.0;
                }
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype != "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.GrandTotal)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        /// <summary>
        /// The return grand total is 0 in date mode, like the other grand totals.
        /// </summary>
        public double SalesReturnGrandTotal
        {
            get
            {
                if (SalesTaxReportMainList == null)
                    return 0.0;
                if (searchmodel.DateBool)
                {
                    return 0.0;
                }
                return Math.Round(this.SalesTaxReportMainList.Where((SalesTaxListModel x) => x.Invoicetype == "Return").Sum((SalesTaxListModel row) => Convert.ToDouble(row.GrandTotal)), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            }
        }

        /// <summary>
        /// The shop name and TIN are read straight from the shared settings on each access.
        /// </summary>
        public string ShopName => SettingsModel._PelbevanSet.ShopName;

        public string VatNo => SettingsModel._PelbevanSet.TIN;

        #region VatFileGenerator
        /// <summary>
        /// SalesVat is the summary shared by the VAT file window, the PDF preview and the purchase
        /// loader. It is created on first read and filled by OpenVatFileWindow and
        /// PurchaseTaxReportValueLoad.
        /// </summary>
        private salesVatTotal? _salesVat;
        public salesVatTotal SalesVat { get => _salesVat ?? (_salesVat = new salesVatTotal()); set { if (_salesVat != value) { _salesVat = value; OnPropertyChanged("SalesVat"); } } }
        /// <summary>
        /// Fills the sales side of SalesVat from the current filtered and grouped list, over
        /// tax-bill rows only, split into non-returns and returns. Subtotal here means taxable
        /// value plus discount: a row with SubTotal 118, TotalGST 18 and Discount 5 adds 100 to the
        /// taxable sum and 105 to the subtotal sum. The purchase side is awaited before the preview
        /// opens, so the window sees both halves.
        /// </summary>
        private async Task OpenVatFileWindow()
        {
            SalesVat.Sum_taxable_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype != "Return" && s.IsTaxBill).Sum(x => x.TaxableValue), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.Sum_Subtotal_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype != "Return" && s.IsTaxBill).Sum(x => x.TaxableValue + x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.Sum_Gst_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype != "Return" && s.IsTaxBill).Sum(x => x.TotalGST), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.Sum_Discount_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype != "Return" && s.IsTaxBill).Sum(x => x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            // GrandTotal includes each row's shipment round-off and charge, so this figure depends
            // on which grouping mode is in force.
            SalesVat.Sum_Gtotal_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype != "Return" && s.IsTaxBill).Sum(x => x.GrandTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            // Returns use the same rules with Invoicetype equal to "Return".
            SalesVat.ReturnSum_Subtotal_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype == "Return" && s.IsTaxBill).Sum(x => x.TaxableValue + x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.RetunSum_Gtotal_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype == "Return" && s.IsTaxBill).Sum(x => x.GrandTotal), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.RetunSum_Gst_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype == "Return" && s.IsTaxBill).Sum(x => x.TotalGST), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.ReturnSum_Discount_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype == "Return" && s.IsTaxBill).Sum(x => x.Discount), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.RetunSum_taxable_sales = Math.Round(SalesTaxReportMainList.Where(s => s.Invoicetype == "Return" && s.IsTaxBill).Sum(x => x.TaxableValue), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            await PurchaseTaxReportValueLoad();
            PelbeVanInvoiceHelper2.GetService().OpenSalesVatPreview(this);
        }
        #endregion
        /// <summary>
        /// Starts SalesTaxReportLoad without waiting for it. The command returns while the query
        /// runs, and the list refreshes when the load completes.
        /// </summary>
        [JsonIgnore]
        public ICommand SearchBtn
        {
            get
            {
                return new RelayCommand((_) =>
                {
                    SalesTaxReportLoad();
                });
            }
        }

        #region FileGeneraor
        [JsonIgnore]
        public ICommand GstBtn
        {
            get
            {
                return new RelayCommand(GstClick);
            }
        }

        /// <summary>
        /// Opens the GST file generator for the current search range. The report rows are not
        /// passed to it.
        /// </summary>
        private void GstClick(object obj)
        {
            PelbeVanMainHelper2.GetService().OpenGstFileGenerator(searchmodel.DateFrom, searchmodel.DateTo);
        }

        [JsonIgnore]
        public ICommand VatBtn
        {
            get
            {
                // Each press recomputes SalesVat and reloads the purchase report before opening
                // the preview.
                return new RelayCommand(async (_) =>
                {
                    await OpenVatFileWindow();
                });
            }
        }
        #endregion

        #region PDF
        [JsonIgnore]
        public ICommand VatPriviewPDFCommand
        {
            get
            {
                return new RelayCommand((_) =>
                {
                    return;
                });
            }
        }

        /// <summary>
        /// Loads a purchase tax report for the same range in a new PurchaseTaxReportVM with
        /// IsReturn set, then writes the purchase and expense sums into SalesVat. Most sums keep
        /// only rows that have both an InvId and an InvNo. They compare Type with "return"
        /// case-insensitively, and the tax sums also require IsTaxPurchase.
        /// </summary>
        public async Task PurchaseTaxReportValueLoad()
        {
            PurchaseTaxReportVM VM = new PurchaseTaxReportVM();
            VM.DateFrom = searchmodel.DateFrom;
            // The end date is pushed to the last tick of its day: a DateTo at midnight becomes
            // 23:59:59.9999999 of the same day, so purchases made during that day fall inside the
            // range.
            VM.DateTo = searchmodel.DateTo.AddDays(1.0).AddTicks(-1L);
            VM.IsReturn = true;
            await VM.LoadPurchaseTaxReport();
            // A missing DiscountAmount counts as 0.
            SalesVat.Sum_Discount_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() != "return" && (bool)x.IsTaxPurchase).Sum(delegate (PurchaseTaxReportSingle x)
            {
                if (!x.DiscountAmount.HasValue)
                {
                    return 0.0;
                }
                return x.DiscountAmount.Value;
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.ReturnSum_Discount_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() == "return").Sum((PurchaseTaxReportSingle x) => x.DiscountAmount ?? 0.0), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            // The taxable purchase amount adds the discount back when one is present. Taxable 200
            // with DiscountAmount 10 contributes 210, and 200 with no discount.
            SalesVat.Taxable_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() != "return" && (bool)x.IsTaxPurchase).Sum(delegate (PurchaseTaxReportSingle x)
            {
                return ((!x.DiscountAmount.HasValue || !(bool)x.IsTaxPurchase) ? x.Taxable : (x.Taxable + x.DiscountAmount.Value));
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.ReturnTaxable_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() == "return" && (bool)x.IsTaxPurchase).Sum(delegate (PurchaseTaxReportSingle x)
            {
                return x.Taxable;
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.Sum_Gst_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() != "return" && (bool)x.IsTaxPurchase).Sum(delegate (PurchaseTaxReportSingle x)
            {
                return x.TotalGST;
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.ReturnSum_Gst_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() == "return" && (bool)x.IsTaxPurchase).Sum(delegate (PurchaseTaxReportSingle x)
            {
                return x.TotalGST;
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            // The purchase subtotal is the plain Taxable sum, without the discount that
            // Taxable_purchase adds.
            SalesVat.Sum_Subtotal_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() != "return" && (bool)x.IsTaxPurchase).Sum(delegate (PurchaseTaxReportSingle x)
            {
                return x.Taxable;
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            // This return sum filters on Type alone, so it counts every purchase return row,
            // whether or not it has an InvId, an InvNo or IsTaxPurchase.
            SalesVat.ReturnSum_Subtotal_purchase = Math.Round(VM.PurchaseReportList.Where(x => x.Type.ToLower() == "return").Sum(delegate (PurchaseTaxReportSingle x)
            {
                return x.Taxable;
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);

            // Purchase grand totals use TotalWithFreight, so freight is part of them.
            SalesVat.Sum_Gtotal_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() != "return" && (bool)x.IsTaxPurchase).Sum(delegate (PurchaseTaxReportSingle x)
            {
                return x.TotalWithFreight;
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.ReturnSum_Gtotal_purchase = Math.Round(VM.PurchaseReportList.Where(x => !string.IsNullOrEmpty(x.InvId) && !string.IsNullOrEmpty(x.InvNo) && x.Type.ToLower() == "return" && (bool)x.IsTaxPurchase).Sum(delegate (PurchaseTaxReportSingle x)
            {
                return x.TotalWithFreight;
            }), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            // Expenses are read straight from the expence table, with both dates formatted as
            // yyyy-MM-dd, so the range covers whole days from DateFrom to DateTo. TotalExpenceVat
            // keeps only rows whose payee name contains "input vat" in any letter case;
            // TotalExpence takes every row in the range.
            SalesVat.TotalExpenceVat = Math.Round(PelbeVanDb.MySQLString($"SELECT SUM(Amount) FROM expence WHERE (`Date` BETWEEN '{VM.DateFrom.ToString("yyyy-MM-dd")}' AND '{VM.DateTo.ToString("yyyy-MM-dd")}') AND LOWER(PayeeName) LIKE '%input vat%'").ToDouble(), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
            SalesVat.TotalExpence = Math.Round(PelbeVanDb.MySQLString($"SELECT SUM(Amount) FROM expence WHERE (`Date` BETWEEN '{VM.DateFrom.ToString("yyyy-MM-dd")}' AND '{VM.DateTo.ToString("yyyy-MM-dd")}')").ToDouble(), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
        }
        #endregion
        /// <summary>
        /// Reloads the report for the search range. It is async void, so callers such as SearchBtn
        /// cannot await it. The query skips lines whose BillStatus is Disable and orders the result
        /// by year, month and the numeric value of InvoiceNo1.
        /// </summary>
        public async void SalesTaxReportLoad()
        {
            // Collects the quoted, escaped invoice numbers for the IN list that LoadMoredetails
            // sends.
            List<string> InvoiceNoList = new List<string>();

            // Money columns are rounded in SQL to the currency's decimals. Discount is price times
            // the Disc percent, so a price of 200 with Disc 5 gives 10. IGST is the taxable amount
            // times the IGST percent. CGST and SGST are each half the summed tax when the group's
            // summed IGST is 0, so TaxAmd 18 with no IGST gives 9 and 9. ItemID and invoicetype
            // come unaliased through SELECT *.
            DataTable Customers = await PelbeVanDb.MySQLSelectAdaAsync("SELECT *, DATE_FORMAT(`date`, '%d/%m/%Y') AS Date, Alias AS 'HSNCODE', InvoiceNo, Item AS 'Item', \r\n" +
                 $"SUM(Cess) AS 'Cess', SUM(Qty) AS 'Quantity', ROUND(SUM(Price), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'UnitRate', \r\n" +
                 $"ROUND(SUM((price * Disc) / 100), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'Discount',\r\n" +
                 "Cosid AS 'CustomerId', Vat AS 'GST', Qtyin AS 'Unit',\r\n" +
                 $"ROUND(SUM(GTotal - TaxAmd), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'TaxableValue',\r\n" +
                 $"ROUND(SUM((GTotal - TaxAmd) * (IGST/100)), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'TotalIGST',\r\n" +
                 $"IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}), 0) AS 'TotalCGST',\r\n" +
                 $"IF(SUM(IGST)=0, ROUND(SUM(TaxAmd) / 2, {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}), 0) AS 'TotalSGST',\r\n" +
                 $"ROUND(SUM(TaxAmd), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'TotalGST',\r\n" +
                 $"ROUND(SUM(GTotal), {PelbevanPref._runtime._CurrencyList.CurrencyDecimal}) AS 'SubTotal' \r\n" +
                 $"FROM `sales_items` WHERE (`date` BETWEEN '{searchmodel.DateFrom.ToString("yyyy-MM-dd")}'\r\n" +
                 $"AND '{searchmodel.DateTo.ToString("yyyy-MM-dd")}') AND `BillStatus` != 'Disable' \r\n" +
                 "GROUP BY InvoiceNo, Item, date, Vat ORDER BY  YEAR(`date`) ASC, MONTH(`date`) ASC, Cast(InvoiceNo1 as UNSIGNED) ");
            // The list is cleared before the result is read. The notifications at the end are
            // raised whether or not any row came back.
            SalesTaxReportList.Clear();
            // Rows are built and shipment details loaded only when the query returned at least one
            // row.
            if (Customers != null && Customers.Rows.Count > 0)
            {
                foreach (DataRow row in Customers.Rows)
                {

                    SalesTaxListModel B = new SalesTaxListModel()
                    {
                        Date = DateTime.Parse(row["Date"].ToString() ?? "0001-01-01").Date,
                        Cess = row["Cess"].ToString().ToDouble(),
                        Tax = row["GST"].ToString().ToDouble(),
                        SubTotal = row["SubTotal"].ToString().ToDouble(),
                        TotalGST = row["TotalGST"].ToString().ToDouble(),
                        CGST = row["TotalCGST"].ToString().ToDouble(),
                        CustomerId = row["CustomerId"].ToString() ?? string.Empty,
                        InvoiceItem = LoadInvoiceItemDetails(row["ItemID"].ToString() ?? ""),
                        HSNCode = row["HSNCODE"].ToString() ?? string.Empty,
                        IGST = row["TotalIGST"].ToString().ToDouble(),
                        SGST = row["TotalSGST"].ToString().ToDouble(),
                        InvoiceNo = row["InvoiceNo"].ToString() ?? string.Empty,
                        Invoicetype = row["invoicetype"].ToString() ?? string.Empty,
                        Item = row["Item"].ToString() ?? string.Empty,
                        Unit = row["Unit"].ToString() ?? string.Empty,
                        UnitRate = row["UnitRate"].ToString().ToDouble(),
                        Qty = row["Quantity"].ToString().ToDouble(),
                        Discount = row["Discount"].ToString().ToDouble()
                    };
                    // The customer and supplier lookups both use the row's Cosid value. A missing
                    // match yields a blank object, not null.
                    B.InvoiceCustomer = LoadCustomerDetails(B.CustomerId);
                    B.InvoiceSupplier = LoadInvoiceSupplierDetails(B.CustomerId);

                    // MySqlHelper.EscapeString escapes quote and backslash characters in the
                    // invoice number, which is then wrapped in single quotes for the IN list.
                    if (!InvoiceNoList.Contains(B.InvoiceNo))
                        InvoiceNoList.Add("'" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(B.InvoiceNo) + "'");

                    // AddSalesData stores its own copy of this copy.
                    AddSalesData(B.ShallowCopy());
                }

                // Shipment details are attached only after every row is in the list, because
                // LoadMoredetails walks SalesTaxReportList to find rows by invoice number.
                await LoadMoredetails(InvoiceNoList);
            }

            // Raised after the awaited steps, so views re-read the list once the shipment details
            // are attached. InputChange then refreshes the table and the totals.
            OnPropertyChanged("SalesTaxReportMainList");
            InputChange();
        }
        /// <summary>
        /// Looks up the customer by idd in the shared customer list, scanning once with Any and
        /// again with FirstOrDefault. The first match wins, and no match gives a new blank
        /// CustomerModel.
        /// </summary>
        public CustomerModel LoadCustomerDetails(string CustomerId)
        {
            if (CrmStatic._customerList.AllCustomers.Any(customer => customer.idd == CustomerId))
            {
                return CrmStatic._customerList.AllCustomers.FirstOrDefault(customer => customer.idd == CustomerId) ?? new CustomerModel();
            }
            else
            {
                return new CustomerModel();
            }
        }
        /// <summary>
        /// The same lookup on the shared item list by uidx. An empty or unknown ItemID gives a
        /// blank item.
        /// </summary>
        public Models.ItemsModel.ItemsMain LoadInvoiceItemDetails(string ItemId)
        {
            if (ItemsModel._itemList.ItemList.Any(item => item.uidx == ItemId))
            {
                return ItemsModel._itemList.ItemList.FirstOrDefault(item => item.uidx == ItemId) ?? new Models.ItemsModel.ItemsMain();
            }
            else
            {
                return new Models.ItemsModel.ItemsMain();
            }
        }
        /// <summary>
        /// Finds a supplier whose SupplierId equals the sales row's customer id. With no match it
        /// returns a blank Supplier_model.
        /// </summary>
        public Models.SupplierModel.Supplier_model LoadInvoiceSupplierDetails(string CustomerId)
        {
            if (SupplierModel._SupplierList.Supplier.Any(supplier => supplier.SupplierId == CustomerId))
            {
                return SupplierModel._SupplierList.Supplier.FirstOrDefault(supplier => supplier.SupplierId == CustomerId) ?? new Models.SupplierModel.Supplier_model();
            }
            else
            {
                return new Models.SupplierModel.Supplier_model();
            }
        }
        /// <summary>
        /// Joins the quoted invoice numbers into a comma list such as 'A1', 'A2', then loads the
        /// moredetails rows for sales_items whose RefNo is in that list.
        /// </summary>
        public async Task LoadMoredetails(List<string> InvoiceNoList)
        {
            string InvoiceNoIds = string.Join(", ", InvoiceNoList);
            DataTable Customers = await PelbeVanDb.MySQLSelectAdaAsync("SELECT * FROM moredetails WHERE `Table` = 'sales_items' AND RefNo IN (" + InvoiceNoIds + ") AND `Table` = 'sales_items' ");
            if (Customers != null && Customers.Rows.Count > 0)
            {
                // Maps each RefNo to a holder row whose SalesMoredetails is parsed from the
                // MoreDetails JSON. Invalid JSON, or JSON that deserialises to null, gives a blank
                // InvMoreDetails. When several rows share a RefNo, the last one read replaces the
                // others.
                Dictionary<string, SalesTaxListModel> salesTaxListDictionary = new Dictionary<string, SalesTaxListModel>();
                foreach (DataRow customer in Customers.Rows)
                {
                    string refNo = customer["RefNo"].ToString() ?? string.Empty;

                    if (!salesTaxListDictionary.ContainsKey(refNo))
                    {
                        salesTaxListDictionary[refNo] = new SalesTaxListModel();
                    }

                    SalesTaxListModel B = new SalesTaxListModel()
                    {
                        SalesMoredetails = (ZendeRixHelper.IsValidJson(customer["MoreDetails"].ToString() ?? "{}") ? (JsonConvert.DeserializeObject<InvMoreDetails>(customer["MoreDetails"].ToString() ?? "{}")?.ShallowCopy() ?? new InvMoreDetails()) : new InvMoreDetails())
                    };
                    salesTaxListDictionary[refNo] = B.ShallowCopy();
                }
                // Each report row of a matched invoice gets the result of its own ShallowCopy call
                // on that invoice's details. Rows whose invoice has no moredetails entry keep the
                // blank details their getter creates.
                foreach (var customer in SalesTaxReportList)
                {
                    SalesTaxListModel salesTaxList;

                    if (salesTaxListDictionary.TryGetValue(customer.InvoiceNo, out salesTaxList))
                    {
                        customer.SalesMoredetails = salesTaxList.SalesMoredetails.ShallowCopy();
                    }
                }
            }
        }

    }
}
