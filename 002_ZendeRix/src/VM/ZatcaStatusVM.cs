/*
 * Loads sales invoices and purchase returns for a date range from the database, lets the user
 * filter them by text and ZATCA status, and submits selected rows to ZATCA one at a time.
 * ZatcaStatusVM fills ZatcaReportList from one UNION query and turns each row's MoreDetails JSON
 * into an InvMoreDetails that holds the row's ZATCA result. ZatcaStatusMainList recomputes the
 * filtered, numbered view on each read. Both the master IsSelected flag and SubmitSelected work
 * through that view. ZatcaStatusSingleModel is one report row, and its ShowIsSelected depends on
 * the ZATCA result, so the master selection skips rows whose result is already valid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ZendeRix.Models.SalesModel;
using MySqlX.XDevAPI.Relational;
using Newtonsoft.Json;
using RestSharp;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Formats.Asn1;

namespace ZendeRix.VM
{
    public class ZatcaStatusVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Unfiltered rows from the last load; the filters read from it and never remove items.
        /// </summary>
        public ObservableCollection<ZatcaStatusSingleModel> ZatcaReportList { get; set; } = new();

        private ObservableCollection<string> _zatcaStatusList;
        /// <summary>
        /// Both bounds start at the current moment, so the first load covers only today's date.
        /// </summary>
        private DateTime _dateFrom = DateTime.Now;
        private DateTime _dateTo = DateTime.Now;
        private string _status;
        private string _searchText;
        private bool _isEnabled = true;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fills only the status dropdown; rows are loaded later by LoadZatcaList. Calling it again
        /// appends the six statuses a second time.
        /// </summary>
        public async Task Initialize()
        {
            await LoadZatcaStatus();
        }

        public async Task LoadZatcaList()
        {
            // Both bounds are formatted as yyyy-MM-dd and BETWEEN includes both, so equal dates
            // select one day; the same filter goes into both halves of the union. UNION ALL takes
            // column names from the first SELECT, so inventory's InvNo, SupplierId and Mode come
            // back as InvoiceNo, Cosid and invoicetype, and its time is empty. SubTotalX subtracts
            // each line's percent discount: lines with Total 100 at Disc 10 and Total 50 at Disc 0
            // give 150 - 10 = 140. Only purchase returns are taken from inventory.
            string _dateFilter = $"(`Date` BETWEEN '{DateFrom:yyyy-MM-dd}' AND '{DateTo:yyyy-MM-dd}')";

            // Build the complete query for all tables
            var _qry =
                              $"SELECT s.InvoiceNo, s.Cosid, s.`time`, s.invoicetype, " +
                              $"DATE_FORMAT(s.`Date`, '%d/%m/%Y') AS InvoiceDate, " +
                              $"ROUND(SUM(s.Total) - (SUM(s.Total * (s.Disc/100))), 2) AS SubTotalX, " +
                              $"SUM(s.GTotal) AS GTotalX, " +
                              $"'sales_items' AS 'SourceTable', " +
                              $"`invoicetype` AS 'BillMode', " +
                              $"m.MoreDetails " +
                              $"FROM sales_items s " +
                              $"JOIN moredetails m ON s.InvoiceNo = m.RefNo AND m.Table = 'sales_items' " +  // Join with moredetails
                              $"WHERE {_dateFilter} " +
                              $"AND `Table` = 'sales_items' " +
                              $"GROUP BY s.InvoiceNo " +
                              $"UNION ALL " +
                              $"SELECT i.InvNo, i.SupplierId, '' AS 'time', i.`Mode` AS invoicetype, " +
                              $"DATE_FORMAT(i.`Date`, '%d/%m/%Y') AS InvoiceDate, " +
                              $"ROUND(SUM(i.ItemBuyingPrice * Qty) - (SUM((i.ItemBuyingPrice * Qty) * (i.itemDiscount/100))), 2) AS SubTotalX, " +
                              $"SUM(i.TotalPrice) AS GTotalX, " +
                              $"'inventory' AS SourceTable, " +
                              $"m.`Mode` AS 'BillMode', " +
                              $"m.MoreDetails " +
                              $"FROM inventory i " +
                              $"JOIN moredetails m ON i.InvNo = m.RefNo AND m.`Table` = 'inventory' " +  // Join with moredetails
                              $"WHERE {_dateFilter} " +
                              $"AND m.`mode` = 'PurchaseReturn' " +
                              $"GROUP BY i.InvId;";

            // Execute the query
            DataTable _dt = await PelbeVanDb.MySQLSelectAdaAsync(_qry, true, null);
            // The old rows and the current selection are dropped before new rows arrive, so
            // SelectedFatoora cannot point at a row from the previous load.
            ZatcaReportList.Clear();
            SelectedFatoora = null;
            // Resetting the master flag notifies only when it was true, and with the list already
            // cleared there are no rows for it to change.
            IsSelected = false;
            // Check if data is available
            if (_dt != null && _dt.Rows.Count > 0)
            {
                // Serial numbers follow query order here; ZatcaStatusMainList renumbers them
                // whenever the view is read.
                int slNo = 1;
                // Iterate through the query results
                foreach (DataRow row in _dt.Rows)
                {
                    var invNo = row["InvoiceNo"].ToString() ?? string.Empty;
                    // MoreDetails carries the row's JSON details, including the ZATCA result; text
                    // that IsValidJson rejects yields an empty InvMoreDetails instead of a parse
                    // exception.
                    var _MoreArr = row["MoreDetails"].ToString() ?? "{}";
                    InvMoreDetails _MoreOj;
                    if (!ZendeRixHelper.IsValidJson(_MoreArr))
                    {
                        _MoreOj = new InvMoreDetails();
                    }
                    else
                    {
                        // A null deserialization result also falls back to a fresh object. Table
                        // and BillMode below each trigger the SaleBillMode parse, which runs once
                        // both are set; an invoicetype that names no BillMode member makes
                        // Enum.Parse throw and stops the load.
                        _MoreOj = JsonConvert.DeserializeObject<InvMoreDetails>(_MoreArr) ?? new InvMoreDetails();
                    }
                    // Create the report model
                    var report = new ZatcaStatusSingleModel
                    {
                        InvoiceNo = invNo,
                        Table = row["SourceTable"].ToString() ?? "",
                        BillMode = row["BillMode"].ToString() ?? "",
                        Customer = GetCustomerName(row["Cosid"].ToString()),
                        Date = DateTime.ParseExact(row["InvoiceDate"].ToString() ?? "01/01/0001", "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), // Read in the form the query writes it
                        Time = row["time"].ToString() ?? string.Empty,
                        TotalInvoice = ZendeRixHelper.ToDouble(row["GTotalX"].ToString() ?? "0"), // Ensure proper amount conversion
                        SlNo = slNo++,
                        invMoreDetails = _MoreOj
                    };
                    // Add the report to the collection
                    AddZatcaReportList(report);
                }
            }
            // Adding to ZatcaReportList does not raise this property, so the view is told once
            // after the loop, including when no rows came back.
            OnPropertyChanged(nameof(ZatcaStatusMainList));
        }

        // Method to retrieve customer name using customer ID
        private static string GetCustomerName(string customerId)
        {
            // Purchase-return rows pass the supplier id that the union placed in Cosid, and it is
            // matched against the same active customer list; no match gives an empty name.
            var customer = AccountsModel._allAccList._ActiveCustomerList.FirstOrDefault(c => c.cosid == customerId);
            return customer?.cosname ?? string.Empty;
        }
        
        /// <summary>
        /// Adds without raising ZatcaStatusMainList; callers raise it after a batch, as
        /// LoadZatcaList does.
        /// </summary>
        public void AddZatcaReportList(ZatcaStatusSingleModel report)
        {
            ZatcaReportList.Add(report);
        }
        /// <summary>
        /// Applies the search text first, then the status choice, each narrowing the previous
        /// result; an empty search with an empty or ALL status returns every row in load order.
        /// </summary>
        public IEnumerable<ZatcaStatusSingleModel> GetFilteredZatcaReportList()
        {
            IEnumerable<ZatcaStatusSingleModel> _result = ZatcaReportList.AsEnumerable();
            if (!string.IsNullOrEmpty(SearchText))
            {
                // Matches invoice number or customer name ignoring case, and sorts newest first by
                // date, then by the time string; ToList fixes the result at call time.
                _result = _result.Where(x => x.InvoiceNo.ToLower().Contains(SearchText.ToLower(), StringComparison.OrdinalIgnoreCase) || x.Customer.ToLower().Contains(SearchText.ToLower()))
                 .OrderByDescending(x => x.Date).ThenByDescending(x => x.Time).ToList();

                
            }
            // PENDING means the stored ZATCA result is not valid, the same test that makes a row
            // selectable.
            if (Status == "PENDING")
            {
                _result = _result.Where(x => !x.invMoreDetails.Shipmentx.Zatca.IsValid);
            }
            else if (!string.IsNullOrEmpty(Status) && Status!= "ALL")
            {
                // Any other status matches when either the clearance or the reporting status
                // equals it, e.g. CLEARED picks a row whose ClearanceStatus is CLEARED even if its
                // ReportingStatus is empty.
                _result = _result.Where(x => x.invMoreDetails.Shipmentx.Zatca.ClearanceStatus == Status || x.invMoreDetails.Shipmentx.Zatca.ReportingStatus == Status).ToList();
            }
            return _result;
        }
        /// <summary>
        /// Recomputed on each read. The first pass numbers the filtered rows on the shared row
        /// objects, so three matches get SlNo 1, 2 and 3 in filter order; then the filter runs
        /// again and the result is sorted by date, newest first.
        /// </summary>
        public IEnumerable<ZatcaStatusSingleModel> ZatcaStatusMainList
        {
            get
            {
                int slNo = 1;
                foreach (var zatcastatus in GetFilteredZatcaReportList())
                {
                    zatcastatus.SlNo = slNo++;
                }
                return GetFilteredZatcaReportList().OrderByDescending(x => x.Date);
            }
        }
        public ObservableCollection<string>? ZatcaStatusList
        {
            // Created on first read, so AddStatusList can add to it before any list is assigned.
            get => _zatcaStatusList ??= new();
            set => _zatcaStatusList = value;
        }

        public void AddStatusList(string status)
        {
            ZatcaStatusList.Add(status);
            OnPropertyChanged(nameof(ZatcaStatusList));
        }

        /// <summary>
        /// Adds ALL, PENDING and the four strings that GetFilteredZatcaReportList compares with the
        /// ZATCA clearance and reporting status fields.
        /// </summary>
        public async Task LoadZatcaStatus()
        {
            #region ++++++++STATUS+++++++++

            AddStatusList("ALL");
            AddStatusList("PENDING");
            AddStatusList("CLEARED");
            AddStatusList("REPORTED");
            AddStatusList("NOT_CLEARED");
            AddStatusList("NOT_REPORTED");
            #endregion  ++++++++STATUS+++++++++
        }


        public DateTime DateFrom
        {
            get => _dateFrom;
            // Raises a change only when the value differs; nothing is reloaded here, so the new
            // range takes effect on the next LoadZatcaList.
            set
            {
                if (_dateFrom != value)
                {
                    _dateFrom = value;
                    OnPropertyChanged(nameof(DateFrom));
                }
            }
        }

        public DateTime DateTo
        {
            get => _dateTo;
            set
            {
                if (_dateTo != value)
                {
                    _dateTo = value;
                    OnPropertyChanged(nameof(DateTo));
                }
            }
        }
        public string Status
        {
            get => _status;
            // Changing the filter only notifies; the filtered rows are recomputed when
            // ZatcaStatusMainList is next read.
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }
        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    OnPropertyChanged(nameof(SearchText));
                }
            }
        }
        /// <summary>
        /// Shared by all properties of the view model; nothing happens when no listener is
        /// attached.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #region ++++++++IS SELECTED+++++++++

        private bool _isSelected;
        /// <summary>
        /// Master select flag; setting it pushes the value to rows through OnIsSelectedChanged.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnIsSelectedChanged();
            }
        }

        private void OnIsSelectedChanged()
        {
            OnPropertyChanged(nameof(IsSelected));
            // All serves as a loop here: the lambda sets each row and returns true, so every
            // visible selectable row is visited, while rows already valid keep their own flag.
            ZatcaStatusMainList.Where(x=>x.ShowIsSelected).All(x => { x.IsSelected = IsSelected; return true; });
        }

        #endregion  ++++++++IS SELECTED+++++++++

        #region ++++++++GIF+++++++++
        /// <summary>
        /// Turned off while SubmitSelected runs and back on at its end.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));

            }
        }
        #endregion  ++++++++GIF+++++++++

        #region ++++++++SelectedFatoora+++++++++

        private ZatcaStatusSingleModel _selectedFatoora;
        /// <summary>
        /// Points at the row being submitted so the screen can follow progress; LoadZatcaList
        /// clears it.
        /// </summary>
        public ZatcaStatusSingleModel SelectedFatoora
        {
            get => _selectedFatoora;
            set
            {
                if (_selectedFatoora == value) return;
                _selectedFatoora = value;
                OnPropertyChanged(nameof(SelectedFatoora));
            }
        }

        #endregion  ++++++++SelectedFatoora+++++++++


        /// <summary>
        /// Submits each selected row in turn and writes the returned ZATCA result back into that
        /// row; being async void, callers cannot await its completion.
        /// </summary>
        public async void SubmitSelected()
        {
            // With nothing selected, only an alert is shown and IsEnabled is left unchanged.
            if (!ZatcaStatusMainList.Any(x => x.IsSelected))
            {
                MessageBox2.GetService().Alert("Nothing to submit to Zatca.", "No data found", global::ZendeRix.Constants.MessageType.Notification);
                return;
            }
            IsEnabled = false;
            // Only selected rows in the filtered view are sent, so rows hidden by the current
            // search or status are skipped even if selected.
            foreach (var _single in ZatcaStatusMainList.Where(x => x.IsSelected))
            {
                _single.IsLoading = true;
                SelectedFatoora = _single;
                // Sales rows are rebuilt as InvoiceMainDatas; returns go through LoadReturnInvoice
                // and other bill modes through LoadInvoice, using the SaleBillMode parsed in
                // ZatcaStatusSingleModel.
                if (_single.Table == "sales_items")
                {
                    var _InvoiceDtx = new InvoiceMainDatas();
                    _InvoiceDtx.InvoiceNo = _single.InvoiceNo;
                    _InvoiceDtx.Table = _single.Table;
                    _InvoiceDtx.BillMode = _single.SaleBillMode;
                    if (_InvoiceDtx.BillMode == BillMode.Return)
                    {
                        await PelbeVanInvoiceHelper.LoadReturnInvoice(_InvoiceDtx, _InvoiceDtx.InvoiceNo, _InvoiceDtx.Table, _InvoiceDtx.BillMode, true);
                    }
                    else
                    {
                        await _InvoiceDtx.LoadInvoice("", false, false, false);
                    }

                    // Joins the date part of invDate and the clock part of invTime into one moment
                    // and compares it with 24 hours before now.
                    if (DateTime.Parse(_InvoiceDtx.invDate.ToString("yyyy-MM-dd") + " " + _InvoiceDtx.invTime.ToString("HH:mm:ss")) < DateTime.Now.AddDays(-1))
                    {
                        // In Debug mode the invoice is moved back from now by a random minute
                        // count; 1380 minutes is 23 hours, so the new time falls inside the 24
                        // hour window, and date and time get the same value.
                        if (SettingsModel._PelbevanSet.Debug)
                        {
                            int _r = ZendeRixHelper.RandomNumber(1, 1380) * -1;
                            _InvoiceDtx.invTime = DateTime.Now.AddMinutes(_r);
                            _InvoiceDtx.invDate = DateTime.Now.AddMinutes(_r);
                        }
                        else
                        {
                            // Outside Debug the row is skipped; continue also skips the reset
                            // steps at the loop end, so this row keeps IsLoading and IsSelected
                            // true.
                            MessageBox2.GetService().Alert("Invoice/Credit Note date is more than 24 hours old, cannot submit to Zatca.", "Old Invoice", global::ZendeRix.Constants.MessageType.Notification);
                            continue;
                        }
                    }
                    await PelbeVanInvoiceHelper.UpdateZatcaInfo(_InvoiceDtx);
                    // Copying the result into the row drives ShowIsSelected and the status filters
                    // without reloading the list.
                    _single.invMoreDetails.Shipmentx.Zatca = _InvoiceDtx.Shipmentx.Zatca;
                }
                else if (_single.Table == "inventory")
                {
                    // Purchase returns are loaded into a PurchaseReturnVM and checked by
                    // invMore.DDate alone.
                    var inv = new PurchaseReturnVM();
                    await PelbeVanInventoryHelper.LoadPurchaseReturn(inv, _single.InvoiceNo);

                    if (inv.invMore.DDate < DateTime.Now.AddDays(-1))
                    {
                        if (SettingsModel._PelbevanSet.Debug)
                        {
                            // Same Debug shift as for sales rows, applied only to DDate.
                            int _r = ZendeRixHelper.RandomNumber(1, 1380) * -1;
                            inv.invMore.DDate = DateTime.Now.AddMinutes(_r);
                        }
                        else
                        {
                            MessageBox2.GetService().Alert("Debit Note date is more than 24 hours old, cannot submit to Zatca.", "Old Invoice", global::ZendeRix.Constants.MessageType.Notification);
                            continue;
                        }
                    }

                    // Submission is keyed by invoice number with the PurchaseReturn mode, and the
                    // result is read back from inv.invMore.
                    await inv.UpdateZatcaInfo(_single.InvoiceNo, "PurchaseReturn");
                    _single.invMoreDetails.Shipmentx.Zatca = inv.invMore.ShipmentX.Zatca;

                }
                // ShowIsSelected is computed, so its change is raised by hand after the ZATCA
                // result is replaced.
                _single.RefreshShowIsSelectedUI();
                _single.invMoreDetails.Shipmentx.RefreshZatcaUI();
                _single.IsSelected = false;
                _single.IsLoading = false;
                // Waits half a second before the next row is submitted.
                await Task.Delay(500);
            }
            IsEnabled = true;
        }

    }
    /// <summary>
    /// One report row: Table and BillMode come from the query, SaleBillMode is derived from them
    /// for sales rows only, and ShowIsSelected reads the ZATCA result in invMoreDetails.
    /// </summary>
    public class ZatcaStatusSingleModel : INotifyPropertyChanged
    {
        public string InvoiceNo { get; set; } = string.Empty;
        /// <summary>
        /// MinValue until set; loaded rows take it from InvoiceDate, which the query formats as
        /// dd/MM/yyyy.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.MinValue;
        public string Customer { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = string.Empty;
        private string _table;
        private string _billMode;
        public int SlNo { get; set; }
        public string Table
        {
            get => _table;
            set
            {
                if (_table == value) return;
                _table = value;
                OnBillModeChanged();
            }
        }
        public string BillMode
        {
            get => _billMode;
            set
            {
                if (_billMode == value) return;
                _billMode = value;
                OnBillModeChanged();
            }
        }
        public string Time { get; set; } = string.Empty;
        public ZendeRix.Constants.BillMode SaleBillMode { get; set; }
        /// <summary>
        /// Runs from both setters and does nothing until both are set; for other tables
        /// SaleBillMode stays at its default.
        /// </summary>
        private void OnBillModeChanged()
        {
            if (string.IsNullOrEmpty(Table)) return;
            if (string.IsNullOrEmpty(BillMode)) return;
            if (Table == "sales_items")
            {
                SaleBillMode = Enum.Parse<ZendeRix.Constants.BillMode>(BillMode);
            }
        }
        public double TotalInvoice { get; set; }
        private bool _isSelected;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
        /// <summary>
        /// True while the ZATCA result is not valid; the master select and the PENDING filter use
        /// this same test.
        /// </summary>
        public bool ShowIsSelected
        {
            get
            {
                return !invMoreDetails.Shipmentx.Zatca.IsValid;
            }
        }
        public void RefreshShowIsSelectedUI()
        {
            OnPropertyChanged(nameof(ShowIsSelected));
        }
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                if (_isLoading == value) return;
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        /// <summary>
        /// Starts as a new object, and LoadZatcaList replaces it with the parsed details.
        /// </summary>
        public InvMoreDetails invMoreDetails { get; set; } = new InvMoreDetails();
    }
}
