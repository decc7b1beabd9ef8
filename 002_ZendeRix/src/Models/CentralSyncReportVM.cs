/*
 * Backs a report over the `centralsyncactivity` table. LoadAsync turns the status, table and date
 * filters into a WHERE clause, maps each result row to a CentralSyncReportRow, and keeps the list
 * in _allRows; ApplySearch then narrows that list in memory into Rows. Changing a filter reloads
 * from the database, while changing Search only refilters what is already loaded. Picking
 * SelectedRow fetches that row's `sync_data` JSON and the history of its central id for the detail
 * pane. Accept and reject act on the ticked visible rows, then reload and refresh the central sync
 * flyout once Changed is set. Two generation counters drop results from loads that a newer load
 * has overtaken.
 */
using CommunityToolkit.Mvvm.Messaging;
using LiveChartsCore.Kernel;
using MySqlConnector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Constants;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using WooCommerceNET;

namespace ZendeRix.Models
{
    /// <summary>
    /// Central Sync activity report: lists the rows of `centralsyncactivity`,
    /// filtered by status, type, date and search text, shows the details of the
    /// selected row and accepts or rejects the ticked rows through the shared
    /// CentralSync helpers.
    /// </summary>
    public class CentralSyncReportVM : INotifyPropertyChanged
    {
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Returns false when the value is unchanged, so the callers' follow-up work (reloads,
            // extra notifications) runs only on a real change.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
        #endregion

        #region Filter options
        /// <summary>
        /// Keys are raw `status` column values. The empty key means no filter, because LoadAsync
        /// adds a condition only for a non-empty value. The Value is the display text.
        /// </summary>
        public List<KeyValuePair<string, string>> StatusOptions { get; } = new()
        {
            new("", "All"), new("pending", "Pending"), new("accept", "Accepted"), new("reject", "Rejected"),
        };

        /// <summary>
        /// Keys are `central_table` values, and the empty key again means no filter.
        /// LoadDetailAsync has its own layouts for "items" and "stocktransfer"; any other table
        /// gets the inter-branch sale layout.
        /// </summary>
        public List<KeyValuePair<string, string>> TypeOptions { get; } = new()
        {
            new("", "All"), new("items", "Item"), new("stocktransfer", "Stock Transfer"), new("interbranchsale", "Inter-Branch Sale"),
        };
        #endregion

        #region Filters
        /// <summary>
        /// Seeded by the constructor through the field, not the property, so constructing the view
        /// model starts no load.
        /// </summary>
        private string _status;
        public string Status
        {
            get => _status;
            // Null is stored as "", so null and the "All" option both mean no status filter. The
            // reload is not awaited; LoadAsync catches its own errors and shows them.
            set { if (Set(ref _status, value ?? "")) LoadAsync(); }
        }

        private string _table = "";
        public string Table
        {
            get => _table;
            set { if (Set(ref _table, value ?? "")) LoadAsync(); }
        }

        private DateTime? _dateFrom;
        public DateTime? DateFrom
        {
            get => _dateFrom;
            // Any change, including clearing the date back to null, triggers a fresh database
            // load.
            set { if (Set(ref _dateFrom, value)) LoadAsync(); }
        }

        private DateTime? _dateTo;
        public DateTime? DateTo
        {
            get => _dateTo;
            set { if (Set(ref _dateTo, value)) LoadAsync(); }
        }

        private string _search = "";
        public string Search
        {
            get => _search;
            // Search only refilters rows already in memory and never queries the database.
            set { if (Set(ref _search, value ?? "")) ApplySearch(); }
        }

        /// <summary>
        /// _allRows holds the last database result; _rows holds the subset that passes the search
        /// and is shown.
        /// </summary>
        private List<CentralSyncReportRow> _allRows = new();
        private List<CentralSyncReportRow> _rows = new();

        public List<CentralSyncReportRow> Rows
        {
            get => _rows;
            // RowCountText depends on both lists, so it is raised together with Rows. _allRows is
            // always assigned before ApplySearch sets Rows, so the count is current.
            private set { _rows = value; OnPropertyChanged(); OnPropertyChanged(nameof(RowCountText)); }
        }

        /// <summary>
        /// With 120 rows loaded and 15 matching the search this reads "15 of 120 rows"; with no
        /// search both counts match and it reads "120 rows".
        /// </summary>
        public string RowCountText => _rows.Count == _allRows.Count
            ? $"{_rows.Count:N0} rows"
            : $"{_rows.Count:N0} of {_allRows.Count:N0} rows";

        /// <summary>
        /// The report opens on pending rows unless the caller asks for another status.
        /// </summary>
        public CentralSyncReportVM(string status = "pending")
        {
            _status = status;
        }
        #endregion

        #region Counts (always shown for the org, regardless of the status filter)
        private int _pendingCount;
        /// <summary>
        /// The three counts are written only by LoadCountsAsync, which counts the whole table
        /// whatever filters are set.
        /// </summary>
        public int PendingCount { get => _pendingCount; private set => Set(ref _pendingCount, value); }

        private int _acceptCount;
        public int AcceptCount { get => _acceptCount; private set => Set(ref _acceptCount, value); }

        private int _rejectCount;
        public int RejectCount { get => _rejectCount; private set => Set(ref _rejectCount, value); }
        #endregion

        #region State
        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            // IsIdle and CanAct are computed from this flag, so their change notifications are
            // raised here as well.
            private set { if (Set(ref _isLoading, value)) { OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(CanAct)); } }
        }

        private bool _isWorking;
        public bool IsWorking
        {
            get => _isWorking;
            private set { if (Set(ref _isWorking, value)) { OnPropertyChanged(nameof(IsIdle)); OnPropertyChanged(nameof(CanAct)); } }
        }

        /// <summary>
        /// True only when neither a load nor an accept or reject is in progress.
        /// </summary>
        public bool IsIdle => !_isLoading && !_isWorking;

        private string _busyText = "";
        public string BusyText
        {
            get => _busyText;
            private set => Set(ref _busyText, value);
        }

        private double _busyProgress;
        public double BusyProgress
        {
            get => _busyProgress;
            private set => Set(ref _busyProgress, value);
        }

        private int _selectedCount;
        public int SelectedCount
        {
            get => _selectedCount;
            // A change in the count can flip HasSelection and CanAct, so both are raised.
            private set { if (Set(ref _selectedCount, value)) { OnPropertyChanged(nameof(HasSelection)); OnPropertyChanged(nameof(CanAct)); } }
        }

        public bool HasSelection => _selectedCount > 0;

        /// <summary>
        /// Accept and reject are offered only when something is ticked and no load or action is
        /// running.
        /// </summary>
        public bool CanAct => HasSelection && IsIdle;

        /// <summary>
        /// While this is set, any RecountSelection call returns at once. Ticking every row in a
        /// loop therefore ends in a single count instead of one per row.
        /// </summary>
        private bool _suppressSelectionCount;

        private bool? _allChecked = false;
        public bool? AllChecked
        {
            get => _allChecked;
            set
            {
                if (_allChecked == value) return;
                // A null (indeterminate) value is stored as false, so a three-state box cycling to
                // null unticks every row.
                _allChecked = value ?? false;
                OnPropertyChanged();
                _suppressSelectionCount = true;
                // Only the visible rows are ticked; rows hidden by the search stay as they were.
                foreach (var r in _rows) r.IsSelected = _allChecked == true;
                _suppressSelectionCount = false;
                // The single recount after the loop, now that suppression is off.
                RecountSelection();
            }
        }

        internal void RecountSelection()
        {
            if (_suppressSelectionCount) return;
            // Counts visible rows only, which matches what SelectedRows acts on.
            SelectedCount = _rows.Count(r => r.IsSelected);
        }
        #endregion

        #region Detail
        private CentralSyncReportRow _selectedRow;
        public CentralSyncReportRow SelectedRow
        {
            get => _selectedRow;
            // The detail load is started without awaiting it. LoadDetailAsync catches its own
            // errors and ignores results that a later selection has overtaken.
            set { if (Set(ref _selectedRow, value)) _ = LoadDetailAsync(value); }
        }

        private List<KeyValuePair<string, string>> _detailFields = new();
        public List<KeyValuePair<string, string>> DetailFields
        {
            get => _detailFields;
            private set => Set(ref _detailFields, value);
        }

        private List<CentralSyncReportLine> _detailLines = new();
        public List<CentralSyncReportLine> DetailLines
        {
            get => _detailLines;
            // HasDetailLines depends on the list, so it is raised with it.
            private set { Set(ref _detailLines, value); OnPropertyChanged(nameof(HasDetailLines)); }
        }
        public bool HasDetailLines => _detailLines.Count > 0;

        private List<CentralSyncReportHistory> _detailHistory = new();
        public List<CentralSyncReportHistory> DetailHistory
        {
            get => _detailHistory;
            private set => Set(ref _detailHistory, value);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each read of a command property builds a new command object around the same method.
        /// </summary>
        public ICommand ReloadCommand => new RelayCommandAsync(async _ => await LoadAsync());

        public ICommand AcceptSelectedCommand => new RelayCommandAsync(async _ => await AcceptSelectedAsync());

        public ICommand RejectSelectedCommand => new RelayCommandAsync(async _ => await RejectSelectedAsync());

        /// <summary>
        /// The filters are reset through their backing fields so that no setter fires its own
        /// reload; a single LoadAsync runs at the end. Status is left unchanged.
        /// </summary>
        public ICommand ClearFiltersCommand => new RelayCommand(_ =>
        {
            _search = ""; OnPropertyChanged(nameof(Search));
            _table = ""; OnPropertyChanged(nameof(Table));
            _dateFrom = null; OnPropertyChanged(nameof(DateFrom));
            _dateTo = null; OnPropertyChanged(nameof(DateTo));
            _ = LoadAsync();
        });
        #endregion

        #region Load
        /// <summary>
        /// Each LoadAsync takes the next number. Its result is applied only if no newer load has
        /// started: if load 1 is still running when load 2 begins, load 1 finds 1 != 2 and discards
        /// its rows.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Works the same way for detail loads, so a slow query for an earlier selection cannot
        /// overwrite the pane of the current one.
        /// </summary>
        private int _detailGeneration;

        /// <summary>True once an accept or reject changed data.</summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// Reloads the pending logs on the shared CentralSyncStatic._centralSync instance; a
        /// failure is only written as a debug message.
        /// </summary>
        private static async Task RefreshFlyoutAsync()
        {
            // Best effort - the report has already done its job if this fails.
            try { await CentralSyncStatic._centralSync.LoadPendingLogs(); }
            catch (Exception ex) { MessageBox2.GetService().Debug("Central Sync flyout refresh: " + ex.Message, ""); }
        }

        public async Task LoadAsync()
        {
            int gen = ++_loadGeneration;
            IsLoading = true;
            try
            {
                var where = new List<string>();
                // Status and table values go through PelbeVanDb.MEs before being placed inside the
                // quotes.
                if (!string.IsNullOrEmpty(_status)) where.Add("`status` = '" + PelbeVanDb.MEs(_status) + "'");
                if (!string.IsNullOrEmpty(_table)) where.Add("`central_table` = '" + PelbeVanDb.MEs(_table) + "'");
                // Only the date part of each picker is used, and both bounds are inclusive.
                // Picking the same day for From and To covers 00:00:00 to 23:59:59 of that day.
                if (_dateFrom.HasValue) where.Add($"`sync_time` >= '{_dateFrom.Value.Date:yyyy-MM-dd} 00:00:00'");
                if (_dateTo.HasValue) where.Add($"`sync_time` <= '{_dateTo.Value.Date:yyyy-MM-dd} 23:59:59'");
                // With no filters set there is no WHERE clause, and every row of the table is
                // read.
                string whereClause = where.Any() ? "WHERE " + string.Join(" AND ", where) : "";

                // COALESCE distinguishes "0 lines" (items) from "no list",
                // ref_name picks the right identifier per table, and item_size rides
                // along so the grid can show "Name (Size)".
                string query = $@"SELECT `id`, `sync_id`, `central_sync_id`, `central_table`, `sync_mode`, `sincamob_name`, `sincamob_branch_id`,
                    `sync_time`, `status`, `status_change`,
                    CASE `central_table`
                        WHEN 'items' THEN JSON_UNQUOTE(JSON_EXTRACT(`sync_data`, '$.Name'))
                        WHEN 'interbranchsale' THEN JSON_UNQUOTE(JSON_EXTRACT(`sync_data`, '$.invoiceno'))
                        ELSE JSON_UNQUOTE(JSON_EXTRACT(`sync_data`, '$.transMore.Shipmentx.ShipmentDetails'))
                    END AS `ref_name`,
                    JSON_UNQUOTE(JSON_EXTRACT(`sync_data`, '$.size')) AS `item_size`,
                    JSON_UNQUOTE(JSON_EXTRACT(`sync_data`, '$.BuyingPrice')) AS `bp`,
                    JSON_UNQUOTE(JSON_EXTRACT(`sync_data`, '$.SellingPriceWtax')) AS `sp`,
                    COALESCE(JSON_LENGTH(`sync_data`, '$.list'), JSON_LENGTH(`sync_data`, '$.sales_items')) AS `line_count`,
                    JSON_UNQUOTE(JSON_EXTRACT(`sync_data`, '$.inout')) AS `inout`
                    FROM `centralsyncactivity` {whereClause} ORDER BY `id` DESC;";
                // Read once per load and copied onto every row; "" when no org rules are loaded.
                string prefix = PelbevanPref._orgRules?.CentralBarcodePrefix ?? "";

                var rows = await PelbeVanDb.MySQLSelectTAsync(query, r =>
                {
                    // Prices are parsed with the invariant culture, so "12.50" reads as 12.5 on
                    // any machine. A missing or non-numeric value leaves 0.
                    double.TryParse(ReadText(r, "bp"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double bp);
                    double.TryParse(ReadText(r, "sp"), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double sp);
                    int.TryParse(ReadText(r, "line_count"), out int lines);
                    string table = ReadText(r, "central_table");
                    string refName = ReadText(r, "ref_name");
                    string itemSize = ReadText(r, "item_size");
                    // Only item rows get a size suffix: a name "Shirt" with size "M" shows as
                    // "Shirt (M)".
                    if (table == "items" && !string.IsNullOrEmpty(itemSize)) refName += " (" + itemSize + ")";
                    return new CentralSyncReportRow(this)
                    {
                        Id = r.GetInt32("id"),
                        SyncId = r.GetInt32("sync_id"),
                        CentralSyncId = ReadText(r, "central_sync_id"),
                        CentralSyncPrefix = prefix,
                        Table = table,
                        Mode = ReadText(r, "sync_mode"),
                        FromName = ReadText(r, "sincamob_name"),
                        FromBranchId = ReadText(r, "sincamob_branch_id"),
                        SyncTime = pux(r, "sync_time"),
                        StatusChange = pux(r, "status_change"),
                        RefName = refName,
                        BuyingPrice = bp,
                        SellingPrice = sp,
                        LineCount = lines,
                        InOut = ReadText(r, "inout"),
                        StatusRaw = ReadText(r, "status"),
                    };
                });

                // A newer load has started, so these rows are dropped. That newer load also owns
                // the IsLoading flag.
                if (gen != _loadGeneration) return;
                _allRows = rows;
                ApplySearch();
                // Counts are awaited after the rows are shown, and a failure here lands in the
                // same catch as the row query.
                await LoadCountsAsync();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Central Sync report");
            }
            finally
            {
                // Only the latest load clears IsLoading, so the busy state lasts until the newest
                // query ends.
                if (gen == _loadGeneration) IsLoading = false;
            }
        }

        private async Task LoadCountsAsync()
        {
            var counts = new Dictionary<string, int>();
            // A NULL status is grouped under "". COUNT(*) is converted with Convert.ToInt32
            // because MySQL returns it as a 64-bit value.
            var rows = await PelbeVanDb.MySQLSelectTAsync("SELECT `status`, COUNT(*) AS n FROM `centralsyncactivity` GROUP BY `status`;",
                r => Tuple.Create(r.IsDBNull(0) ? "" : r.GetString(0), Convert.ToInt32(r.GetValue(1))));
            foreach (var (status, n) in rows) counts[status] = n;
            // A status with no rows is missing from the dictionary and reads as 0.
            PendingCount = counts.GetValueOrDefault("pending");
            AcceptCount = counts.GetValueOrDefault("accept");
            RejectCount = counts.GetValueOrDefault("reject");
        }

        /// <summary>Search runs over what is already loaded, so a half-typed word
        /// never fires a database query. Selection is kept only for rows still shown,
        /// so an accept can never act on a row the operator can no longer see.</summary>
        private void ApplySearch()
        {
            // Whitespace-only input counts as no search.
            string q = _search.Trim();
            // With no search, filtered is the _allRows list itself, so both counts in RowCountText
            // are equal.
            var filtered = string.IsNullOrEmpty(q)
                ? _allRows
                : _allRows.Where(x => x.RefName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                   || x.CentralSyncId.Contains(q, StringComparison.OrdinalIgnoreCase)
                                   || x.CentralSyncCode.Contains(q, StringComparison.OrdinalIgnoreCase)
                                   || x.FromName.Contains(q, StringComparison.OrdinalIgnoreCase)
                                   || x.FromBranchId.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();

            // Ticked rows that drop out of the filter are unticked through SetSelectedSilently.
            // Rows that stay visible keep their ticks.
            foreach (var r in _allRows) if (r.IsSelected && !filtered.Contains(r)) r.SetSelectedSilently(false);
            Rows = filtered;
            // The header box is reset through the field so its setter does not untick the rows
            // that stayed selected.
            _allChecked = false;
            OnPropertyChanged(nameof(AllChecked));
            // Recount after the hidden rows were unticked and Rows was replaced.
            RecountSelection();
        }

        private async Task LoadDetailAsync(CentralSyncReportRow row)
        {
            // The counter is incremented even for a null row, so a load still running for the
            // previous selection is discarded.
            int gen = ++_detailGeneration;
            if (row == null)
            {
                DetailFields = new List<KeyValuePair<string, string>>();
                DetailLines = new List<CentralSyncReportLine>();
                DetailHistory = new List<CentralSyncReportHistory>();
                return;
            }
            try
            {
                // Reads only the JSON payload of the selected log, looked up by its `id`.
                string json = await PelbeVanDb.MySQLStringAsync($"SELECT `sync_data` FROM `centralsyncactivity` WHERE `id` = '{row.Id}';", "", false);

                // History lists every log with the same central id and table, oldest first by
                // `id`, with statuses turned into labels by StatusLabel.
                var history = await PelbeVanDb.MySQLSelectTAsync($"SELECT `sync_time`, `sync_mode`, `status`, `sincamob_name` FROM `centralsyncactivity` WHERE `central_sync_id` = '{PelbeVanDb.MEs(row.CentralSyncId)}' AND `central_table` = '{PelbeVanDb.MEs(row.Table)}' ORDER BY `id`;",
                    r => new CentralSyncReportHistory
                    {
                        SyncTime = r.IsDBNull(0) ? (DateTime?)null : r.GetDateTime(0),
                        Mode = r.IsDBNull(1) ? "" : r.GetString(1),
                        Status = CentralSyncReportRow.StatusLabel(r.IsDBNull(2) ? "" : r.GetString(2)),
                        From = r.IsDBNull(3) ? "" : r.GetString(3),
                    });
                // Checked after both queries and before any pane is filled, so a stale selection
                // changes nothing.
                if (gen != _detailGeneration) return;

                var fields = new List<KeyValuePair<string, string>>();
                var lines = new List<CentralSyncReportLine>();

                // If the payload is not valid JSON, the field and line panes are left empty but
                // the history is still shown.
                if (ZendeRix.cs.ZendeRixHelper.IsValidJson(json))
                {
                    JObject j = JObject.Parse(json);
                    // Item payloads give flat fields read from top-level keys; AddField skips
                    // blank values, so only present keys appear.
                    if (row.Table == "items")
                    {
                        AddField(fields, "Name", j["Name"]);
                        AddField(fields, "Size", j["size"]);
                        AddField(fields, "Category", j["Category"]);
                        AddField(fields, "Main category", j["main"]);
                        AddField(fields, "Sub category", j["sub"]);
                        AddField(fields, "Brand", j["Brand"]);
                        AddField(fields, "Supplier", j["Supplier"]);
                        AddField(fields, "Unit", j["Quantityin"]);
                        AddField(fields, "Barcode", j["code"]);
                        AddField(fields, "HSN", j["hsn"]);
                        AddField(fields, "Tax %", j["VAT"]);
                        AddField(fields, "MRP", j["MRP"]);
                        AddField(fields, "Buying price", j["BuyingPrice"]);
                        // ?? falls back only when the SellingPriceWtax key is absent. A key
                        // present with a JSON null is not C# null, so there is no fallback and Str
                        // makes it blank.
                        AddField(fields, "Selling price", j["SellingPriceWtax"] ?? j["SellingPrice"]);
                        AddField(fields, "Location", j["Location"]);
                        // Each StockDetails property becomes its own field, labelled with the
                        // property name.
                        if (j["moredetails"]?["StockDetails"] is JObject sd)
                            foreach (var p in sd.Properties()) AddField(fields, p.Name, p.Value);
                        // Each variant becomes a line named "Type Name", trimmed when one part is
                        // blank, priced from Price; Qty and Total keep their defaults.
                        if (j["moredetails"]?["CentralVariants"]?["Variants"] is JArray vr)
                            foreach (var vt in vr) lines.Add(new CentralSyncReportLine { Name = (Str(vt["Type"]) + " " + Str(vt["Name"])).Trim(), Rate = Num(vt["Price"]) });
                    }
                    else if (row.Table == "stocktransfer")
                    {
                        // Both spellings of the key are accepted; the first one present wins.
                        AddField(fields, "Transfer ID", j["TransferID"] ?? j["TransferId"]);
                        AddField(fields, "Transfer date", j["TransferDate"]);
                        AddField(fields, "Direction (sender)", j["inout"]);
                        AddField(fields, "Branch", j["transMore"]?["Shipmentx"]?["ShipmentDetails"]);
                        // `as JArray` yields null when the list is missing or not an array, and
                        // AddLines then adds nothing.
                        AddLines(lines, j["list"] as JArray);
                    }
                    else
                    {
                        // Used for interbranchsale and for any table other than items and
                        // stocktransfer.
                        AddField(fields, "Invoice no", j["invoiceno"]);
                        AddField(fields, "Date", j["date"]);
                        AddField(fields, "Branch", j["CentralBranchId"]);
                        AddField(fields, "Shipment charge", j["MoreDetails"]?["Shipmentx"]?["ShipmentCharge"]);
                        AddField(fields, "Round off", j["MoreDetails"]?["Shipmentx"]?["roundoff"]);
                        AddLines(lines, j["sales_items"] as JArray);
                    }
                }

                DetailFields = fields;
                DetailLines = lines;
                DetailHistory = history;
            }
            catch (Exception ex)
            {
                // An error from an overtaken load is ignored so it does not replace the newer
                // selection's detail.
                if (gen != _detailGeneration) return;
                // The message is shown as a single "Error" field, with empty lines and history.
                DetailFields = new List<KeyValuePair<string, string>> { new("Error", ex.Message) };
                DetailLines = new List<CentralSyncReportLine>();
                DetailHistory = new List<CentralSyncReportHistory>();
            }
        }

        /// <summary>
        /// Only scalar tokens produce text; missing tokens, JSON null, arrays and objects all give
        /// "".
        /// </summary>
        private static string Str(JToken t) => t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Array || t.Type == JTokenType.Object ? "" : t.ToString();

        /// <summary>
        /// Non-numeric or missing values give 0; parsing is invariant, so "1,5" does not read as
        /// 1.5.
        /// </summary>
        private static double Num(JToken t) => double.TryParse(Str(t), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0;

        private static void AddField(List<KeyValuePair<string, string>> f, string label, JToken t)
        {
            string v = Str(t);
            // Whitespace-only values are skipped so they never appear as empty rows in the pane.
            if (!string.IsNullOrWhiteSpace(v)) f.Add(new KeyValuePair<string, string>(label, v));
        }

        private static void AddLines(List<CentralSyncReportLine> lines, JArray arr)
        {
            if (arr == null) return;
            foreach (var l in arr)
            {
                // Key spellings are tried in order. For example,
                // {"itemname":"Soap","size":"100g","qty":"2","price":"30","total":"60"} gives
                // "Soap (100g)", quantity 2, rate 30 and total 60.
                string name = Str(l["itemname"] ?? l["Name"] ?? l["name"]);
                string size = Str(l["size"]);
                lines.Add(new CentralSyncReportLine
                {
                    Name = string.IsNullOrEmpty(size) ? name : name + " (" + size + ")",
                    Qty = Num(l["quantity"] ?? l["qty"]),
                    Rate = Num(l["priceqty"] ?? l["price"]),
                    Total = Num(l["totalprice"] ?? l["total"]),
                });
            }
        }
        #endregion

        #region Accept / Reject
        /// <summary>
        /// Only ticked visible rows whose raw status is one of those given; ticked rows with any
        /// other status are ignored.
        /// </summary>
        private List<CentralSyncReportRow> SelectedRows(params string[] statuses) =>
            _rows.Where(x => x.IsSelected && statuses.Contains(x.StatusRaw)).ToList();

        /// <summary>Reads the pending or rejected logs of the given central ids and
        /// keeps only the latest log per id.</summary>
        private static async Task<List<T>> LoadLogs<T>(string table, IEnumerable<string> centralIds) where T : CentralSyncActivityLogs, new()
        {
            var result = new List<T>();
            // Large batches go in chunks of 500 ids.
            foreach (var chunk in centralIds.Distinct().Chunk(500))
            {
                string inList = string.Join(",", chunk.Select(x => "'" + PelbeVanDb.MEs(x) + "'"));
                // ORDER BY `id` puts each central id's logs oldest first, so Last() below is the
                // newest pending or rejected log.
                var logs = await PelbeVanDb.MySQLSelectTAsync($"SELECT `id`, `sync_id`, `sincamob_id`, `sincamob_name`, `sincamob_branch_id`, `central_sync_id`, `central_table`, `sync_mode`, `sync_data`, `sync_time`, `status` FROM `centralsyncactivity` WHERE `central_table` = '{PelbeVanDb.MEs(table)}' AND `status` IN ('pending','reject') AND `central_sync_id` IN ({inList}) ORDER BY `id`;", r => new T
                {
                    id = r.GetInt32("id"),
                    sync_id = r.GetInt32("sync_id"),
                    sincamob_id = r.IsDBNull(r.GetOrdinal("sincamob_id")) ? "" : r.GetString("sincamob_id"),
                    sincamob_name = r.IsDBNull(r.GetOrdinal("sincamob_name")) ? "" : r.GetString("sincamob_name"),
                    sincamob_branch_id = r.IsDBNull(r.GetOrdinal("sincamob_branch_id")) ? "" : r.GetString("sincamob_branch_id"),
                    central_sync_id = r.GetString("central_sync_id"),
                    central_table = r.GetString("central_table"),
                    sync_mode = r.IsDBNull(r.GetOrdinal("sync_mode")) ? "" : r.GetString("sync_mode"),
                    sync_data = r.IsDBNull(r.GetOrdinal("sync_data")) ? "{}" : r.GetString("sync_data"),
                    sync_time = r.GetDateTime("sync_time"),
                    status = r.GetString("status"),
                });
                // Ids are distinct across chunks, so grouping within one chunk already yields
                // exactly one log per id.
                result.AddRange(logs.GroupBy(x => x.central_sync_id).Select(g => g.Last()));
            }
            return result;
        }

        private void ReportProgress(string verb, int done, int total)
        {
            BusyText = $"{verb} {done:N0} / {total:N0}...";
            // Done 30 of 120 gives 25.0; a total of 0 gives 0 rather than dividing by zero.
            BusyProgress = total <= 0 ? 0 : done * 100.0 / total;
        }

        private async Task AcceptSelectedAsync()
        {
            // Rejected rows can be accepted as well as pending ones.
            var sel = SelectedRows("pending", "reject");
            if (!sel.Any())
            {
                MessageBox2.GetService().ShowN("Tick pending or rejected rows to accept.", "Nothing to accept");
                return;
            }
            // Any answer other than Yes returns before any state is changed.
            if (await MessageBox2.GetService().ShowMD($"Accept {sel.Count:N0} selected row(s)?", "Accept selected", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            IsWorking = true;
            try
            {
                // Ticked rows are split by table, and the tables are processed in turn: items,
                // then stock transfers, then inter-branch sales.
                var itemIds = sel.Where(x => x.Table == "items").Select(x => x.CentralSyncId).ToList();
                if (itemIds.Any())
                {
                    BusyText = "Reading items...";
                    var logs = await LoadLogs<CentralSyncActivityLogsItems>("items", itemIds);
                    ReportProgress("Accepting", 0, logs.Count);
                    // The helper reports progress through the callback; on success the item list
                    // is reloaded so the new items are visible.
                    var ok = await ZendeRix.cs.PelbeVanCentralSyncHelper.AcceptItem(logs, (done, total) => ReportProgress("Accepting", done, total));
                    if (ok)
                    {
                        Changed = true;
                        BusyText = "Reloading items...";
                        await ZendeRix.cs.PelbeVanItemHelper.LoadItems();
                    }
                }
                var stIds = sel.Where(x => x.Table == "stocktransfer").Select(x => x.CentralSyncId).ToList();
                if (stIds.Any())
                {
                    BusyText = "Accepting stock transfers...";
                    var logs = await LoadLogs<CentralSyncActivityLogsStockTransfer>("stocktransfer", stIds);
                    if (await ZendeRix.cs.PelbeVanCentralSyncHelper.AcceptStockTransfer(logs)) Changed = true;
                }
                var ibsIds = sel.Where(x => x.Table == "interbranchsale").Select(x => x.CentralSyncId).ToList();
                if (ibsIds.Any())
                {
                    var logs = await LoadLogs<CentralSyncActivityLogsInterBranchSale>("interbranchsale", ibsIds);
                    int done = 0;
                    // Inter-branch sales are accepted one at a time, with the progress shown
                    // before each one.
                    foreach (var log in logs)
                    {
                        ReportProgress("Accepting inter-branch sales", ++done, logs.Count);
                        if (await ZendeRix.cs.PelbeVanCentralSyncHelper.AcceptInterBranchSale(log, false)) Changed = true;
                    }
                }
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "Accept failed"); }
            finally
            {
                IsWorking = false;
                BusyText = "";
            }
            // The reload runs after every attempt, successful or not, so the grid shows the
            // statuses now in the database. Changed is never cleared here, so later actions on
            // this instance also refresh the flyout.
            await LoadAsync();
            if (Changed) await RefreshFlyoutAsync();
        }

        private async Task RejectSelectedAsync()
        {
            // Only pending rows can be rejected; ticked accepted or rejected rows are skipped.
            var sel = SelectedRows("pending");
            if (!sel.Any())
            {
                MessageBox2.GetService().ShowN("Tick pending rows to reject.", "Nothing to reject");
                return;
            }
            if (await MessageBox2.GetService().ShowMD($"Reject {sel.Count:N0} selected row(s)?", "Reject selected", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            IsWorking = true;
            BusyText = "Rejecting...";
            try
            {
                // Rows are grouped by table because the UPDATE matches on `central_table` as well
                // as the central id.
                foreach (var byTable in sel.GroupBy(x => x.Table))
                {
                    // One UPDATE per 500 distinct central ids. Every pending log of those ids is
                    // updated, not only the ticked log rows.
                    foreach (var chunk in byTable.Select(x => x).DistinctBy(x => x.CentralSyncId).Chunk(500))
                    {
                        string inList = string.Join(",", chunk.Select(x => "'" + PelbeVanDb.MEs(x.CentralSyncId) + "'"));
                        // Only rows that are still pending are flipped to reject.
                        if (await PelbeVanDb.MySQLWorkAsync($"UPDATE `centralsyncactivity` SET `status` = 'reject' WHERE `status` = 'pending' AND `central_table` = '{PelbeVanDb.MEs(byTable.Key)}' AND `central_sync_id` IN ({inList});", "", ""))
                            Changed = true;
                    }
                }
                // The message counts the selected rows, not the number of database rows updated.
                if (Changed) MessageBox2.GetService().ShowN($"{sel.Count:N0} row(s) rejected.", "Rejected");
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "Reject failed"); }
            finally
            {
                IsWorking = false;
                BusyText = "";
            }
            await LoadAsync();
            if (Changed) await RefreshFlyoutAsync();
        }
        #endregion

        #region Helpers
        // NULL and the literal "null" both read back as empty.
        internal static string ReadText(MySqlDataReader r, string c)
        {
            // Any column type is returned as text through Convert.ToString. JSON_UNQUOTE turns a
            // JSON null into the text "null", which is why that string is also mapped to "".
            int o = r.GetOrdinal(c);
            if (r.IsDBNull(o)) return "";
            string s = Convert.ToString(r.GetValue(o)) ?? "";
            return s == "null" ? "" : s;
        }

        /// <summary>Reads a date column; NULL, unreadable values and dates before
        /// 1900 read back as null, which the template draws as blank.</summary>
        internal static DateTime? pux(MySqlDataReader r, string c)
        {
            // The try covers GetDateTime throwing on a value it cannot convert. The 1900 floor
            // means a stored date such as 0001-01-01 shows blank, just like NULL.
            int o = r.GetOrdinal(c);
            if (r.IsDBNull(o)) return null;
            try
            {
                var dt = r.GetDateTime(o);
                return dt.Year >= 1900 ? dt : null;
            }
            catch { return null; }
        }
        #endregion
    }
}
