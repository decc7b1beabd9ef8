/*
 * Loads returned rental sale lines from `sales_items`, filtered by search text and return-day
 * range, and shows them both as a flat list and as per-invoice groups. Changing any filter, the
 * refresh command or construction starts `LoadAsync`. `LoadAsync` runs `LoadOnceAsync` again if
 * another request came in during a pass. Each pass reads every row into a buffer first, then
 * rebuilds `Rows` and `Groups` and raises change notices for the totals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Sales
{
    /// <summary>
    /// Loads rental sale lines whose <c>moredetails.RentalReturned</c> is
    /// true, as a flat list and grouped by invoice. The rent period,
    /// expected start/end dates, return date and late-return penalty are
    /// read directly off <c>moredetails</c>.
    /// </summary>
    public class RentalReturnedListVM : ObservableObject
    {
        /// <summary>
        /// Both collections are created before the first load starts, because `LoadOnceAsync`
        /// clears and refills them. The load is not awaited, so the constructor returns while rows
        /// are still arriving.
        /// </summary>
        public RentalReturnedListVM()
        {
            Rows   = new System.Collections.ObjectModel.ObservableCollection<RentOutRow>();
            Groups = new System.Collections.ObjectModel.ObservableCollection<RentOutInvoiceGroup>();
            _ = LoadAsync();
        }

        private bool _isLoading;
        public bool IsLoading { get => _isLoading; private set { if (_isLoading == value) return; _isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }

        /// <summary>
        /// Set when a load is asked for while another is running. The running `LoadAsync` then
        /// makes one more pass, so the latest filter values always get applied.
        /// </summary>
        private bool _reloadPending;

        private string _searchKey = "";
        public string SearchKey
        {
            get => _searchKey;
            // Every distinct change reloads, and each keystroke counts as a change. Setting the
            // same value returns early and does not reload.
            set { if (_searchKey == value) return; _searchKey = value; OnPropertyChanged(nameof(SearchKey)); _ = LoadAsync(); }
        }

        // Default: report start for this month -> today.
        private DateTime? _fromDate = ZendeRixHelper.GetReportStartDate(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1));
        /// <summary>
        /// A null value drops the lower bound from the query altogether.
        /// </summary>
        public DateTime? FromDate
        {
            get => _fromDate;
            set { if (_fromDate == value) return; _fromDate = value; OnPropertyChanged(nameof(FromDate)); _ = LoadAsync(); }
        }

        private DateTime? _toDate = DateTime.Today;
        /// <summary>
        /// A null value drops the upper bound. Because the compare is by day, rows returned at any
        /// time on this date are still included.
        /// </summary>
        public DateTime? ToDate
        {
            get => _toDate;
            set { if (_toDate == value) return; _toDate = value; OnPropertyChanged(nameof(ToDate)); _ = LoadAsync(); }
        }

        public System.Collections.ObjectModel.ObservableCollection<RentOutRow>          Rows   { get; }
        public System.Collections.ObjectModel.ObservableCollection<RentOutInvoiceGroup> Groups { get; }

        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand OpenBtn => new RelayCommand<RentOutRow>(row => OpenInvoice(row?.InvoiceNo));
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand OpenGroupBtn => new RelayCommand<RentOutInvoiceGroup>(group => OpenInvoice(group?.InvoiceNo));
        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand RefreshBtn => new RelayCommandAsync(async _ => await LoadAsync());
        [System.Text.Json.Serialization.JsonIgnore]
        public ICommand ToggleExpandBtn => new RelayCommand<RentOutInvoiceGroup>(g => { if (g != null) g.IsExpanded = !g.IsExpanded; });

        /// <summary>
        /// A null row or group passes a null invoice number, and a null or empty number opens
        /// nothing.
        /// </summary>
        private static void OpenInvoice(string invoiceNo)
        {
            if (string.IsNullOrEmpty(invoiceNo)) return;
            PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(invoiceNo), "", "sales_items");
        }

        // ============================================================
        //  LOAD
        // ============================================================
        public async Task LoadAsync()
        {
            // A caller arriving mid-load returns at once and does not wait for the reload. For
            // example, if three search keystrokes come in quickly, the first starts a pass and the
            // other two only set the flag. One more pass then runs with the final `SearchKey`.
            if (IsLoading) { _reloadPending = true; return; }
            IsLoading = true;
            // The flag is cleared before each pass, so a request that arrives during that pass is
            // caught by the `while` check.
            try { do { _reloadPending = false; await LoadOnceAsync(); } while (_reloadPending); }
            finally { IsLoading = false; }
        }

        private async Task LoadOnceAsync()
        {
            try
            {
                // The first 10 characters of the stored return datetime give its "YYYY-MM-DD"
                // part. An empty value becomes NULL through `NULLIF` and falls back to the sale
                // date in the same format. Both sides are then fixed-width text, so text
                // comparison matches date order.
                const string returnDay = "COALESCE(NULLIF(LEFT(COALESCE(s.`moredetails`->>'$.RentalReturnDate',''), 10), ''), DATE_FORMAT(s.`Date`, '%Y-%m-%d'))";

                string key = PelbeVanDb.MEs((SearchKey ?? "").Trim());

                // Search by invoice number, customer name or item, branch-scoped.
                string nameSql = string.IsNullOrEmpty(key)
                    ? ""
                    : $" AND (s.`InvoiceNo` LIKE '%{key}%' OR s.`CosName` LIKE '%{key}%' OR s.`Item` LIKE '%{key}%') ";

                // Day-granular return-date filter: the stored RentalReturnDate is a
                // datetime ("YYYY-MM-DD HH:MM:SS"), so compare just its date part,
                // falling back to the sale date when it is missing.
                string returnDateSql = "";
                // Both bounds are inclusive and are formatted "yyyy-MM-dd" so they match the text
                // produced by `returnDay`.
                if (FromDate.HasValue) returnDateSql += $" AND {returnDay} >= '{FromDate.Value:yyyy-MM-dd}' ";
                if (ToDate.HasValue)   returnDateSql += $" AND {returnDay} <= '{ToDate.Value:yyyy-MM-dd}' ";

                // Rows must not have a `BillStatus` of Disable and must not be Return invoices.
                // `porc` must be Rental, and `RentalReturned` must read as the text 'true'; a
                // missing flag reads as 'false'. Results are ordered by newest return day, then
                // invoice number descending, then line id ascending.
                string sql = $@"
                    SELECT s.`id` AS `Id`,
                           s.`InvoiceNo` AS `InvoiceNo`,
                           s.`Date` AS `Date`,
                           s.`Cosid` AS `CustomerId`,
                           s.`CosName` AS `CustomerName`,
                           s.`ItemID` AS `ItemId`,
                           s.`Item` AS `ItemName`,
                           s.`Qty` AS `Qty`,
                           s.`Bundle` AS `Bundle`,
                           s.`GTotal` AS `LineTotal`,
                           s.`invoicetype` AS `InvoiceType`,
                           COALESCE(s.`moredetails`->>'$.RentPer','')    AS `RentPer`,
                           COALESCE(s.`moredetails`->>'$.RentUnits','0') AS `RentUnits`,
                           COALESCE(s.`moredetails`->>'$.rent_start','') AS `RentStart`,
                           COALESCE(s.`moredetails`->>'$.rent_end','')   AS `RentEnd`,
                           COALESCE(s.`moredetails`->>'$.RentalReturnDate','') AS `RentalReturnDate`,
                           COALESCE(s.`moredetails`->>'$.ExceedPenalty','0')   AS `ExceedPenalty`
                    FROM `sales_items` s
                    WHERE s.`BillStatus` != 'Disable'
                      AND s.`invoicetype` != 'Return'
                      AND COALESCE(s.`moredetails`->>'$.porc','') = 'Rental'
                      AND COALESCE(s.`moredetails`->>'$.RentalReturned','false') = 'true'
                      {nameSql}{returnDateSql}{PelbeVanBranchScope.And("s.`outlet_id`")}
                    ORDER BY {returnDay} DESC, s.`InvoiceNo` DESC, s.`id` ASC;";

                // All rows are buffered before the collections are touched. If the stream throws
                // partway through, the catch runs before `Clear`, and the rows from the previous
                // load stay on screen.
                var loaded = new List<RentOutRow>();
                // A NULL sale date becomes `DateTime.MinValue`. A non-numeric `Id`, `Qty`,
                // `Bundle` or `GTotal` makes `ColD` throw, which ends the whole load.
                await foreach (var line in PelbeVanDb.MySQLStreamAsync(sql, r => new RentOutRow
                {
                    Id              = Convert.ToInt32(ColD(r, "Id")),
                    InvoiceNo       = Col(r, "InvoiceNo"),
                    Date            = r.IsDBNull(r.GetOrdinal("Date")) ? DateTime.MinValue : r.GetDateTime("Date"),
                    CustomerId      = Col(r, "CustomerId"),
                    CustomerName    = Col(r, "CustomerName"),
                    ItemId          = Col(r, "ItemId"),
                    ItemName        = Col(r, "ItemName"),
                    Qty             = ColD(r, "Qty"),
                    Bundle          = ColD(r, "Bundle"),
                    Total           = ColD(r, "LineTotal"),
                    InvoiceType     = Col(r, "InvoiceType"),
                    // The moredetails rent fields aren't always valid, so parse
                    // defensively to keep one malformed row from sinking the
                    // whole load.
                    RentPer         = Col(r, "RentPer"),
                    RentUnits       = int.TryParse(Col(r, "RentUnits"), out var u) ? u : 0,
                    RentStart       = DateTime.TryParse(Col(r, "RentStart"), out var sd) ? sd : (DateTime?)null,
                    RentEnd         = DateTime.TryParse(Col(r, "RentEnd"),   out var ed) ? ed : (DateTime?)null,
                    IsReturned      = true,
                    ReturnDate      = DateTime.TryParse(Col(r, "RentalReturnDate"), out var rd) ? rd : (DateTime?)null,
                    ExceedPenalty   = double.TryParse(Col(r, "ExceedPenalty"), NumberStyles.Any, CultureInfo.InvariantCulture, out var p) ? p : 0D,
                }))
                {
                    // Serial numbers start at 1 and follow the query's sort order.
                    line.SlNo = loaded.Count + 1;
                    loaded.Add(line);
                }

                Rows.Clear();
                Groups.Clear();
                foreach (RentOutRow each in loaded) Rows.Add(each);

                int idx = 0;
                // `GroupBy` keeps the order in which each invoice first appears, so groups follow
                // the newest-return-first order. Invoice numbers differing only in case form
                // separate groups.
                foreach (var group in loaded.GroupBy(r => r.InvoiceNo, StringComparer.Ordinal))
                {
                    // A group is never empty, so `sorted[0]` exists. The lowest-id line supplies
                    // the invoice's header fields.
                    var sorted = group.OrderBy(l => l.Id).ToList();
                    var first  = sorted[0];
                    idx++;
                    Groups.Add(new RentOutInvoiceGroup
                    {
                        SlNo         = idx,
                        InvoiceNo    = first.InvoiceNo,
                        Date         = first.Date,
                        CustomerId   = first.CustomerId,
                        CustomerName = first.CustomerName,
                        InvoiceType  = first.InvoiceType,
                        Lines        = sorted,
                        Total        = Math.Round(sorted.Sum(l => l.Total), 2),
                        Penalty      = Math.Round(sorted.Sum(l => l.ExceedPenalty), 2),
                        ReturnDate   = sorted.Max(l => l.ReturnDate),
                        AllReturned  = true,
                    });
                }

                // The totals are computed properties with no link to collection changes, so their
                // notices are raised by hand after both collections are rebuilt.
                OnPropertyChanged(nameof(TotalRows));
                OnPropertyChanged(nameof(TotalInvoices));
                OnPropertyChanged(nameof(TotalAmount));
                OnPropertyChanged(nameof(TotalPenalty));
            }
            catch (Exception ex)
            {
                // The error is only shown to the user. `Rows` and `Groups` keep whatever they held
                // when the exception hit.
                MessageBox2.GetService().ShowE(ex.Message, "Returned Items");
            }
        }

        public int    TotalRows     => Rows.Count;
        public int    TotalInvoices => Groups.Count;
        /// <summary>
        /// The sum is rounded to two decimals only after adding up all lines. For example, lines of
        /// 12.344 and 7.5 sum to 19.844, which shows as 19.84.
        /// </summary>
        public double TotalAmount   => Math.Round(Rows.Sum(r => r.Total), 2);
        public double TotalPenalty  => Math.Round(Rows.Sum(r => r.ExceedPenalty), 2);

        /// <summary>
        /// A database NULL becomes an empty string, which is why the rent fields above fall back to
        /// their defaults.
        /// </summary>
        private static string Col(MySqlDataReader r, string col)
            => r.IsDBNull(r.GetOrdinal(col)) ? "" : r.GetValue(r.GetOrdinal(col))?.ToString() ?? "";
        /// <summary>
        /// A database NULL becomes 0. Any other value must convert to double, or the exception ends
        /// the load.
        /// </summary>
        private static double ColD(MySqlDataReader r, string col)
            => r.IsDBNull(r.GetOrdinal(col)) ? 0D : Convert.ToDouble(r.GetValue(r.GetOrdinal(col)));
    }
}
