/*
 * Loads rental (non-return) sales lines from MySQL into a flat list of rows and a per-invoice
 * grouped list for a WPF-style page, and lets the user open an invoice in the preview to pay it,
 * view it or record a return. Changing any filter property, the constructor and the refresh
 * command all go through LoadAsync, which reads the database, prorates each invoice's settled
 * amount across its lines, applies the Paid/Unpaid filter and then rebuilds the groups from the
 * kept rows. Rows and Groups are cleared and refilled on every load, and the summary properties
 * are re-raised at the end. Overlapping load requests are collapsed through the IsLoading and
 * _reloadPending pair.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    /// Standalone Rental OUT management page. Backed by sales_items where:
    ///   invoicetype != 'Return' (Return lines stay in Sales Returns In-Page)
    ///   moredetails->>'$.porc' = 'Rental' (rent lines only)
    ///   BillStatus != 'Disable'
    ///
    /// Pay and Open clicks open the invoice in the invoice preview.
    /// </summary>
    public class RentalOutListVM : ObservableObject
    {
        /// <summary>
        /// Backing field for IsLoading; while true, LoadAsync does not start a second query and
        /// only records that another run is wanted.
        /// </summary>
        bool _isLoading;
        /// <summary>
        /// Set when LoadAsync is called during a load. However many such calls arrive, they produce
        /// a single extra load once the current one finishes.
        /// </summary>
        bool _reloadPending;
        string _searchKey = "";
        /// <summary>Paid/Unpaid filter dropdown. Values: "All" / "Paid" / "Unpaid".</summary>
        string _paidFilter = "All";
        /// <summary>
        /// Options for the Paid/Unpaid dropdown; LoadAsync compares PaidFilter against "Paid" and
        /// "Unpaid" exactly, so any other value, "All" included, keeps every row.
        /// </summary>
        public System.Collections.Generic.List<string> PaidFilterOptions { get; } = new()
        {
            "All", "Paid", "Unpaid"
        };
        // Default range = current month
        DateTime? _fromDate = ZendeRixHelper.GetReportStartDate(new DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, 1));
        /// <summary>
        /// Default end of the range is today's date with no time part, paired with a start derived
        /// from the first day of the current month.
        /// </summary>
        DateTime? _toDate   = System.DateTime.Today;

        /// <summary>
        /// The initial load is started here without being awaited, so the page shows empty
        /// collections until the first query streams its rows in.
        /// </summary>
        public RentalOutListVM()
        {
            Rows         = new ObservableCollection<RentOutRow>();
            Groups       = new ObservableCollection<RentOutInvoiceGroup>();
            LoadAsync();
        }

        // ---------- bindable filters ----------
        public string SearchKey
        {
            get => _searchKey;
            // Each filter setter ignores an unchanged value and otherwise triggers a fresh load;
            // the returned task is not awaited, and a change made during a running load is picked
            // up by the pending-reload rerun.
            set { if (_searchKey == value) return; _searchKey = value; OnPropertyChanged(nameof(SearchKey)); LoadAsync(); }
        }
        /// <summary>"All" / "Paid" / "Unpaid" — applied to the rows while loading.</summary>
        public string PaidFilter
        {
            get => _paidFilter;
            set { if (_paidFilter == value) return; _paidFilter = value; OnPropertyChanged(nameof(PaidFilter)); LoadAsync(); }
        }
        public DateTime? FromDate
        {
            get => _fromDate;
            set { if (_fromDate == value) return; _fromDate = value; OnPropertyChanged(nameof(FromDate)); LoadAsync(); }
        }
        public DateTime? ToDate
        {
            get => _toDate;
            set { if (_toDate == value) return; _toDate = value; OnPropertyChanged(nameof(ToDate)); LoadAsync(); }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set { if (_isLoading == value) return; _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
        }

        /// <summary>Flat list of every rent line — kept for aggregate totals.</summary>
        public ObservableCollection<RentOutRow>        Rows   { get; }
        /// <summary>Invoice-grouped view. Each row = one invoice's lines.</summary>
        public ObservableCollection<RentOutInvoiceGroup> Groups { get; }

        /// <summary>
        /// Each getter builds a new command object on every read; the row commands act on one line
        /// and the group commands on one invoice, and all end up opening the same invoice preview.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public ICommand PayBtn           => new RelayCommand<RentOutRow>(PayClick);
        [System.Text.Json.Serialization.JsonIgnore] public ICommand OpenBtn          => new RelayCommand<RentOutRow>(OpenClick);
        [System.Text.Json.Serialization.JsonIgnore] public ICommand PayGroupBtn      => new RelayCommand<RentOutInvoiceGroup>(PayGroupClick);
        [System.Text.Json.Serialization.JsonIgnore] public ICommand OpenGroupBtn     => new RelayCommand<RentOutInvoiceGroup>(OpenGroupClick);
        [System.Text.Json.Serialization.JsonIgnore] public IAsyncCommand RefreshBtn  => new RelayCommandAsync(async _ => await LoadAsync());
        /// <summary>
        /// Only flips the group's IsExpanded flag; the lines are already held in the group, so no
        /// reload happens.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public ICommand ToggleExpandBtn  => new RelayCommand<RentOutInvoiceGroup>(g => { if (g != null) g.IsExpanded = !g.IsExpanded; });
        [System.Text.Json.Serialization.JsonIgnore] public ICommand MarkReturnedBtn  => new RelayCommand<RentOutInvoiceGroup>(MarkReturnedClick);

        /// <summary>
        /// Starts the return workflow for one invoice by arming static flags on the preview view
        /// model and then opening that invoice.
        /// </summary>
        void MarkReturnedClick(RentOutInvoiceGroup group)
        {
            if (group == null || string.IsNullOrEmpty(group.InvoiceNo)) return;
            // LoadAsync excludes lines whose RentalReturned flag reads 'true', so this guard only
            // matters for a group whose lines all still report returned.
            if (group.AllReturned) return;     // already done — ignore
            try
            {
                // Arm the one-shot flag BEFORE opening the invoice so the preview can pick it up.
                VM.InvoicePreviewVM.PendingRentalReturnMode = true;
                // The preview is not modal: the Rental list is refreshed once the return is saved.
                VM.InvoicePreviewVM.PendingRentalReturnedFn = () => _ = LoadAsync();
                // The callback set above reloads this list once the return is saved; the load just
                // below also refreshes right away, since the preview is not modal and this call
                // returns before the user finishes.
                cs.PelbeVanHelper2.GetService().OpenInvPreview(cs.PelbeVanDb.MEs(group.InvoiceNo), "", "sales_items", true, true, true, false, false, false, null);
                // Refresh the Rental list.
                _ = LoadAsync();
            }
            catch (Exception ex)
            {
                // Any failure from opening the preview is reported to the user; the pending flags
                // set earlier are not cleared here.
                cs.MessageBox2.GetService().ShowE(ex.Message, "Mark Returned", 2);
            }
        }

        // ---------- load ----------
        public async Task LoadAsync()
        {
            // Re-entrancy guard: a call made while a load runs only marks a rerun and returns at
            // once.
            if (IsLoading) { _reloadPending = true; return; }
            // Cleared before the query so only requests that arrive during this run trigger the
            // rerun at the end.
            _reloadPending = false;
            IsLoading = true;
            try
            {
                // Both collections are emptied up front, so a failed query leaves the page empty
                // rather than showing stale rows.
                Rows.Clear();
                Groups.Clear();

                // Backslashes are doubled first and single quotes doubled next so the text can sit
                // inside a quoted LIKE pattern; for example O'Brien becomes O''Brien.
                var key = (SearchKey ?? "").Replace("\\", "\\\\").Replace("'", "''").Trim();
                string searchClause = "";
                if (!string.IsNullOrEmpty(key))
                {
                    // The same key is matched as a substring of the invoice number, customer name
                    // or item name; an empty or whitespace-only key adds no condition.
                    searchClause = $" AND (s.`InvoiceNo` LIKE '%{key}%' OR s.`CosName` LIKE '%{key}%' OR s.`Item` LIKE '%{key}%') ";
                }

                // Date range clause — inclusive on both ends. Either or both may be null.
                string dateClause = "";
                // Dates are written as yyyy-MM-dd literals; a null FromDate or ToDate leaves that
                // side of the range open.
                if (FromDate.HasValue) dateClause += $" AND s.`Date` >= '{FromDate.Value:yyyy-MM-dd}' ";
                if (ToDate.HasValue)   dateClause += $" AND s.`Date` <= '{ToDate.Value:yyyy-MM-dd}' ";

                // InvoiceTotal = sum of GTotal across the whole invoice (full rent charge),
                // InvoicePaid = settled amount for the invoice. Per-line Total is kept too as the
                // line's contribution to the invoice.
                var sql = $@"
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
                           s.`Ref` AS `Ref`,
                           COALESCE(s.`moredetails`->>'$.RentPer','')   AS `RentPer`,
                           COALESCE(s.`moredetails`->>'$.RentUnits','0') AS `RentUnits`,
                           COALESCE(s.`moredetails`->>'$.rent_start','') AS `RentStart`,
                           COALESCE(s.`moredetails`->>'$.rent_end','')   AS `RentEnd`,
                           COALESCE(s.`moredetails`->>'$.RentalReturned','false') AS `RentalReturned`,
                           COALESCE(s.`moredetails`->>'$.RentalReturnDate','')    AS `RentalReturnDate`,
                           COALESCE(s.`moredetails`->>'$.ExceedPenalty','0')      AS `ExceedPenalty`,
                           COALESCE(inv.`InvoiceTotal`, 0) AS `InvoiceTotal`,
                           COALESCE(pay.`Paid`, 0) AS `InvoicePaid`
                    FROM `sales_items` s
                    LEFT JOIN (
                        SELECT `InvoiceNo`, ROUND(SUM(`GTotal`), 2) AS `InvoiceTotal`
                        FROM `sales_items`
                        WHERE `BillStatus` != 'Disable'
                        GROUP BY `InvoiceNo`
                    ) inv ON inv.`InvoiceNo` = s.`InvoiceNo`
                    LEFT JOIN (
                        SELECT a.`Reference`,
                               ROUND(SUM(IF(a.`AccountCr` = 0 OR a.`AccountCr` = '-4' OR a.`AccountCr` = '-2' OR a.`AccountDr` = c.`Cosid`, a.`Amount`,
                                        IF(a.`AccountDr` = 0 OR a.`AccountDr` = '-4' OR a.`AccountDr` = '-2' OR a.`AccountCr` = c.`Cosid`, -a.`Amount`, 0))), 2) AS `Paid`
                        FROM `acctransaction` a
                        LEFT JOIN (SELECT `InvoiceNo`, MAX(`Cosid`) AS `Cosid` FROM `sales_items` GROUP BY `InvoiceNo`) c ON c.`InvoiceNo` = a.`Reference`
                        WHERE a.`Type` = 'Invoice' AND a.`PelbevanRef` != 'Disable'
                        GROUP BY a.`Reference`
                    ) pay ON pay.`Reference` = s.`InvoiceNo`
                    WHERE s.`BillStatus` != 'Disable'
                      AND s.`invoicetype` != 'Return'
                      AND COALESCE(s.`moredetails`->>'$.porc','') = 'Rental'
                      -- Hide lines the user already clicked Mark Returned on.
                      -- moredetails.RentalReturned is written as a JSON bool ('true'/'false')
                      -- by RentalReturnVM.DoneAsync; a missing key comes back as NULL so we
                      -- coalesce to the 'false' sentinel to keep legacy rows visible.
                      AND COALESCE(s.`moredetails`->>'$.RentalReturned','false') != 'true'
                      {searchClause}{dateClause}
                    ORDER BY s.`Date` DESC, s.`InvoiceNo` DESC, s.`id` ASC;";

                // Rows are streamed from the reader and each is mapped by this lambda; the inv
                // subquery totals every non-disabled line of the invoice, not just rental lines,
                // which is why a line's paid share is proportional.
                await foreach (var r in PelbeVanDb.MySQLStreamAsync<RentOutRow>(sql, rd =>
                {
                    // Numeric columns are read through GetValue and Convert so any numeric column
                    // type works, and a NULL reads as 0.
                    var lineTotal = rd.IsDBNull(rd.GetOrdinal("LineTotal"))    ? 0 : Convert.ToDouble(rd.GetValue(rd.GetOrdinal("LineTotal")));
                    var invTotal  = rd.IsDBNull(rd.GetOrdinal("InvoiceTotal")) ? 0 : Convert.ToDouble(rd.GetValue(rd.GetOrdinal("InvoiceTotal")));
                    var invPaid   = rd.IsDBNull(rd.GetOrdinal("InvoicePaid"))  ? 0 : Convert.ToDouble(rd.GetValue(rd.GetOrdinal("InvoicePaid")));
                    // Prorate the invoice-level paid amount onto this line so the grid SUM
                    // tallies up to the same number the cashier saw at pay time.
                    double lineShare = 0;
                    // Prorating needs both totals above a small epsilon; example: invoice total
                    // 300, line total 100, invoice paid 150 gives a share of 150 × 100/300 = 50.
                    if (invTotal > 0.0001 && lineTotal > 0.0001)
                    {
                        // Rounded to cents, so the shares of an invoice's lines can differ from
                        // the invoice paid amount by a few cents in total.
                        lineShare = Math.Round(invPaid * (lineTotal / invTotal), 2);
                    }
                    else if (invTotal > 0.0001)
                    {
                        // Invoice total present but line total zero — this line gets no share.
                        lineShare = 0;
                    }
                    // Continuing the example, the balance is 100 − 50 = 50; an overpaid invoice
                    // can make this negative.
                    var lineBal = Math.Round(lineTotal - lineShare, 2);
                    var refStr   = rd.IsDBNull(rd.GetOrdinal("Ref"))         ? "" : rd.GetString("Ref");
                    var invType  = rd.IsDBNull(rd.GetOrdinal("InvoiceType")) ? "" : rd.GetString("InvoiceType");
                    // A line with a non-empty Ref counts as paid unless its invoice type is
                    // PayLater, regardless of the prorated amount.
                    bool isPaid  = !string.IsNullOrEmpty(refStr) && invType != "PayLater";
                    // For such lines the whole line total is shown as paid, overriding the
                    // prorated share.
                    if (isPaid) { lineShare = lineTotal; lineBal = 0; }

                    DateTime? rentStart = null, rentEnd = null;
                    var rsRaw = rd.IsDBNull(rd.GetOrdinal("RentStart")) ? "" : rd.GetString("RentStart");
                    var reRaw = rd.IsDBNull(rd.GetOrdinal("RentEnd"))   ? "" : rd.GetString("RentEnd");
                    // Rent start and end are stored as JSON strings; anything TryParse rejects,
                    // including the empty default, leaves the date null.
                    if (DateTime.TryParse(rsRaw, out var rs)) rentStart = rs;
                    if (DateTime.TryParse(reRaw, out var re)) rentEnd   = re;

                    int rentUnits = 0;
                    // A non-integer RentUnits value leaves rentUnits at 0 rather than failing the
                    // load.
                    int.TryParse(rd.IsDBNull(rd.GetOrdinal("RentUnits")) ? "0" : rd.GetString("RentUnits"), out rentUnits);

                    // Returned flag — written as a JSON bool by RentalReturnVM.DoneAsync,
                    // so a missing key shows up as NULL and we coalesce to "false"
                    // before the string comparison.
                    bool isReturned = string.Equals(
                        rd.IsDBNull(rd.GetOrdinal("RentalReturned")) ? "false" : rd.GetString("RentalReturned"),
                        "true", StringComparison.OrdinalIgnoreCase);
                    DateTime? returnDate = null;
                    var rdRaw = rd.IsDBNull(rd.GetOrdinal("RentalReturnDate")) ? "" : rd.GetString("RentalReturnDate");
                    if (DateTime.TryParse(rdRaw, out var rdt)) returnDate = rdt;

                    double penalty = 0;
                    // Parsed with the invariant culture so a stored value like 12.5 reads the same
                    // on any machine locale; unparsable text gives 0.
                    double.TryParse(rd.IsDBNull(rd.GetOrdinal("ExceedPenalty")) ? "0" : rd.GetString("ExceedPenalty"),
                                    System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out penalty);

                    // IsPaid also becomes true when the prorated balance has dropped to a tenth of
                    // a cent or less, so fully settled PayLater lines count as paid.
                    return new RentOutRow
                    {
                        Id            = rd.IsDBNull(rd.GetOrdinal("Id"))     ? 0 : Convert.ToInt32(rd.GetValue(rd.GetOrdinal("Id"))),
                        InvoiceNo     = rd.IsDBNull(rd.GetOrdinal("InvoiceNo"))    ? "" : rd.GetString("InvoiceNo"),
                        Date          = rd.IsDBNull(rd.GetOrdinal("Date"))         ? DateTime.MinValue : rd.GetDateTime("Date"),
                        CustomerId    = rd.IsDBNull(rd.GetOrdinal("CustomerId"))   ? "" : rd.GetString("CustomerId"),
                        CustomerName  = rd.IsDBNull(rd.GetOrdinal("CustomerName")) ? "" : rd.GetString("CustomerName"),
                        ItemId        = rd.IsDBNull(rd.GetOrdinal("ItemId"))       ? "" : rd.GetString("ItemId"),
                        ItemName      = rd.IsDBNull(rd.GetOrdinal("ItemName"))     ? "" : rd.GetString("ItemName"),
                        Qty           = rd.IsDBNull(rd.GetOrdinal("Qty"))          ? 0 : Convert.ToDouble(rd.GetValue(rd.GetOrdinal("Qty"))),
                        Bundle        = rd.IsDBNull(rd.GetOrdinal("Bundle"))       ? 0 : Convert.ToDouble(rd.GetValue(rd.GetOrdinal("Bundle"))),
                        Total         = lineTotal,
                        PaidAmount    = lineShare,
                        Balance       = lineBal,
                        IsPaid        = isPaid || lineBal <= 0.001,
                        InvoiceType   = invType,
                        RentPer       = rd.IsDBNull(rd.GetOrdinal("RentPer")) ? "" : rd.GetString("RentPer"),
                        RentUnits     = rentUnits,
                        RentStart     = rentStart,
                        RentEnd       = rentEnd,
                        IsReturned    = isReturned,
                        ReturnDate    = returnDate,
                        ExceedPenalty = penalty,
                    };
                }))
                {
                    // Paid/Unpaid filter is applied AFTER prorate so it operates on the same balance number the grid shows.
                    if (PaidFilter == "Unpaid" && r.IsPaid) continue;
                    // The filter runs on the final IsPaid value, after the Ref override and the
                    // balance check above.
                    if (PaidFilter == "Paid"   && !r.IsPaid) continue;
                    // Serial numbers are given only to kept rows, so they stay continuous after
                    // filtering.
                    r.SlNo = Rows.Count + 1;
                    Rows.Add(r);
                }

                // ---------- 2) Group by invoice (one display row per invoice) ----------
                int groupSl = 0;
                // Groups are built from the filtered rows only, so an invoice whose lines were all
                // filtered out gets no group; groups keep the order in which each invoice first
                // appears, which follows the query's date and invoice ordering.
                foreach (var bucket in Rows.GroupBy(r => r.InvoiceNo, StringComparer.Ordinal))
                {
                    // Lines are re-sorted by id so the head is the invoice's lowest-id line; every
                    // bucket has at least one line, so index 0 exists.
                    var lines = bucket.OrderBy(r => r.Id).ToList();
                    var head  = lines[0];
                    groupSl++;
                    // Sum the line totals to get the invoice charge, and sum the prorated
                    // shares for the paid amount.
                    double lineSum      = Math.Round(lines.Sum(l => l.Total), 2);
                    double lineSharSum  = Math.Round(lines.Sum(l => l.PaidAmount), 2);
                    // Group figures sum only the kept rental lines, so they can be lower than the
                    // invoice-wide total used for prorating.
                    double lineBalSum   = Math.Round(lineSum - lineSharSum, 2);
                    bool   allPaid      = lines.All(l => l.IsPaid);
                    bool   allReturned  = lines.All(l => l.IsReturned);
                    // A group is paid when every line is paid or the summed balance is at most a
                    // tenth of a cent; AllReturned is true only when every line reports returned.
                    Groups.Add(new RentOutInvoiceGroup
                    {
                        SlNo         = groupSl,
                        InvoiceNo    = head.InvoiceNo,
                        Date         = head.Date,
                        CustomerId   = head.CustomerId,
                        CustomerName = head.CustomerName,
                        InvoiceType  = head.InvoiceType,
                        Lines        = lines,
                        Total        = lineSum,
                        PaidAmount   = lineSharSum,
                        Balance      = lineBalSum,
                        IsPaid       = allPaid || lineBalSum <= 0.001,
                        AllReturned  = allReturned,
                    });
                }
                // These are computed properties with no change events of their own, so they are
                // raised once after both collections are refilled.
                OnPropertyChanged(nameof(TotalRows));
                OnPropertyChanged(nameof(TotalInvoices));
                OnPropertyChanged(nameof(TotalBalance));
            }
            catch (Exception ex)
            {
                // Errors are shown to the user instead of thrown; the finally block still clears
                // IsLoading so later loads are not blocked.
                MessageBox2.GetService().ShowE(ex.Message, "Rental Out list", 2);
            }
            finally { IsLoading = false; }
            // Runs after IsLoading is cleared so the rerun passes the guard; it picks up the
            // latest filter values set during the previous run.
            if (_reloadPending) { _reloadPending = false; await LoadAsync(); }
        }

        public int TotalRows     => Rows.Count;
        public int TotalInvoices => Groups.Count;
        /// <summary>
        /// Sums the balances of the filtered rows, so it changes with the Paid/Unpaid and date
        /// filters.
        /// </summary>
        public double TotalBalance => Math.Round(Rows.Sum(r => r.Balance), 2);

        // ---------- commands ----------
        void PayClick(RentOutRow row)
        {
            if (row == null || string.IsNullOrEmpty(row.InvoiceNo)) return;
            // Pay and Open currently make the identical preview call; any payment happens inside
            // the preview, and this list is not reloaded afterwards.
            PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(row.InvoiceNo), "", "sales_items", true, true, true, false, false, false, null);
        }

        void OpenClick(RentOutRow row)
        {
            if (row == null || string.IsNullOrEmpty(row.InvoiceNo)) return;
            // The invoice number is passed through MEs before being handed to the preview, as in
            // every other open call here.
            PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(row.InvoiceNo), "", "sales_items", true, true, true, false, false, false, null);
        }

        void PayGroupClick(RentOutInvoiceGroup group)
        {
            if (group == null || string.IsNullOrEmpty(group.InvoiceNo)) return;
            // Group version of Pay: opens the whole invoice the group represents, the same way as
            // for a single line.
            PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(group.InvoiceNo), "", "sales_items", true, true, true, false, false, false, null);
        }

        void OpenGroupClick(RentOutInvoiceGroup group)
        {
            if (group == null || string.IsNullOrEmpty(group.InvoiceNo)) return;
            // Same preview call as OpenClick, using the group's invoice number.
            PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanDb.MEs(group.InvoiceNo), "", "sales_items", true, true, true, false, false, false, null);
        }
    }
}
