/*
 * Runs a stock-audit screen. It lists audits, opens one into a count sheet, a remaining-items tab
 * and a report tab, takes scanned or typed counts, and posts or cancels the audit. Every server
 * call goes through CallAsync, which turns a status of 400 or more into AuditApiException carrying
 * the server's message; most callers hand that to ShowError. Selecting an audit sets Audit, and
 * LoadTabAsync then loads the tab that SelectedTab points at; generated change hooks reload the
 * list or a tab when ShowFinished, SelectedTab, the filters or the search text change. Scans queue
 * on a semaphore and go through ProceedAsync, either straight to SaveCountAsync or into the qty
 * box, and saved lines are merged into a local cache by UpsertLine.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Helper;
using ZendeRix.Models;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// Stock audit in the desktop — the `/v1/audit*` endpoints, called through
    /// `PwaStockAuditApi`. Counts are collected here or on the Stock Audit app, and posting
    /// an audit turns its counts into a stock adjustment.
    /// </summary>
    public partial class StockAuditVM : ObservableObject
    {
        /// <summary>
        /// Keeps the HTTP status next to the server's message, so LoadReportAsync can branch on 403
        /// and SaveCountAsync on 409, and ShowError can show the text without a prefix.
        /// </summary>
        private sealed class AuditApiException : Exception
        {
            public int Status { get; }

            public AuditApiException(int status, string message) : base(message)
            {
                Status = status;
            }
        }

        /// <summary>
        /// Starts loading without awaiting; InitAsync and LoadAuditsAsync catch their own
        /// exceptions, so the discarded task does not end faulted.
        /// </summary>
        public StockAuditVM()
        {
            _ = InitAsync();
        }

        #region envelope

        /// <summary>
        /// Sends one request and gets back the status and raw body. Any status of 400 or more
        /// throws AuditApiException: a JSON body's "message" field becomes the text, otherwise
        /// "Request failed (status)." is used. For example, a 500 with an HTML body throws "Request
        /// failed (500).", and a 409 whose JSON has a message throws with that message.
        /// </summary>
        private static async Task<T> CallAsync<T>(string method, string path, string query = "",
            object? body = null)
        {
            (int status, string text) = await PwaStockAuditApi.DesktopAsync(method, path, query, body);
            if (status >= 400)
            {
                string message = $"Request failed ({status}).";
                try
                {
                    // A missing field casts to null and keeps the generic text; a body that is not
                    // JSON throws inside the try and is swallowed.
                    message = (string?)JObject.Parse(text)["message"] ?? message;
                }
                catch
                {
                    // not JSON
                }
                throw new AuditApiException(status, message);
            }
            // Callers whose endpoint returns nothing (remove) say so by asking for `bool`;
            // the generic path would hand Newtonsoft non-JSON to deserialize.
            if (typeof(T) == typeof(bool) || string.IsNullOrWhiteSpace(text))
            {
                // Gives false for bool, and T's default for any other T whose body is empty or
                // whitespace.
                return default!;
            }
            return JsonConvert.DeserializeObject<T>(text)!;
        }

        /// <summary>
        /// Builds one URL-encoded query pair, with null encoded as empty; Q("q", "a b&amp;c") gives
        /// "q=a%20b%26c".
        /// </summary>
        private static string Q(string name, string value) =>
            $"{name}={Uri.EscapeDataString(value ?? "")}";

        /// <summary>
        /// Server-reported errors show as sent; anything else, such as a network or JSON failure,
        /// gets the "Stock audit: " prefix.
        /// </summary>
        private static void ShowError(Exception ex)
        {
            if (ex is AuditApiException)
            {
                MessageBox2.GetService().ShowE(ex.Message, "", 2);
            }
            else
            {
                MessageBox2.GetService().ShowE("Stock audit: " + ex.Message, "", 2);
            }
        }

        #endregion

        #region audits list

        /// <summary>
        /// Set while an audit is created or posted; CreateAuditAsync uses it to refuse re-entry,
        /// and PollOnceAsync skips while it is true.
        /// </summary>
        [ObservableProperty]
        private bool _isBusy;

        /// <summary>
        /// Only InitAsync sets this, when the server reports its item list as not yet loaded.
        /// </summary>
        [ObservableProperty]
        private string _infoMessage = "";

        /// <summary>
        /// Replaced by InitAsync and NewAuditAsync; supplies the departments, locations, item count
        /// and powers used below.
        /// </summary>
        [ObservableProperty]
        private StockAuditMeta _meta = new();

        /// <summary>
        /// What the signed-in user may do, as the server reports it.
        /// </summary>
        public bool CanPost => Meta.powers.canPost;
        public bool ShowCost => Meta.powers.showCost;

        /// <summary>
        /// CanPost and ShowCost read through Meta and have no notification of their own, so both
        /// are raised whenever Meta is replaced.
        /// </summary>
        partial void OnMetaChanged(StockAuditMeta value)
        {
            OnPropertyChanged(nameof(CanPost));
            OnPropertyChanged(nameof(ShowCost));
        }

        /// <summary>
        /// Rebuilt in full by LoadAuditsAsync on every load.
        /// </summary>
        public ObservableCollection<StockAuditInfo> Audits { get; } = new();

        [ObservableProperty]
        private bool _showFinished;

        /// <summary>
        /// Switching between open and finished audits reloads the list; CreateAuditAsync writes the
        /// backing field to switch back without this extra load.
        /// </summary>
        partial void OnShowFinishedChanged(bool value) => _ = LoadAuditsAsync();

        /// <summary>
        /// Collection changes do not raise this, so LoadAuditsAsync raises it after each rebuild.
        /// </summary>
        public bool HasNoAudits => Audits.Count == 0;

        private StockAuditInfo? _selectedAudit;

        /// <summary>
        /// A hand-written setter, so that picking an audit closes the new-audit panel and opens
        /// that audit. Code that must change the selection without reopening anything
        /// (LoadAuditsAsync, NewAuditAsync, CreateAuditAsync) writes _selectedAudit and raises the
        /// notification itself. Setting null only clears the selection and leaves Audit as it is.
        /// </summary>
        public StockAuditInfo? SelectedAudit
        {
            get => _selectedAudit;
            set
            {
                // Reference equality, so setting the same object again does not reopen or reload
                // it.
                if (_selectedAudit == value)
                {
                    return;
                }
                _selectedAudit = value;
                OnPropertyChanged(nameof(SelectedAudit));
                if (value != null)
                {
                    IsNewPanelOpen = false;
                    _ = OpenAuditAsync(value.id);
                }
            }
        }

        /// <summary>
        /// Meta is read first, but the audit list is loaded even when that read fails.
        /// </summary>
        private async Task InitAsync()
        {
            try
            {
                Meta = await CallAsync<StockAuditMeta>("GET", "/v1/audit/meta");
                if (!Meta.itemsLoaded)
                {
                    InfoMessage = "PelbeVan is still loading its item list — counting starts once it has finished.";
                }
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            await LoadAuditsAsync();
        }

        /// <summary>
        /// Fetches open audits, or closed ones when ShowFinished is on, rebuilds Audits and keeps
        /// the selection by id. If audit 12 was selected and the new list holds an object with id
        /// 12, the selection moves to that new object; if not, _selectedAudit still holds the old
        /// object.
        /// </summary>
        [RelayCommand]
        private async Task LoadAuditsAsync()
        {
            try
            {
                int keep = SelectedAudit?.id ?? 0;
                var audits = await CallAsync<List<StockAuditInfo>>("GET", "/v1/audits",
                    Q("status", ShowFinished ? "closed" : "open"));
                Audits.Clear();
                foreach (var a in audits)
                {
                    Audits.Add(a);
                }
                var kept = Audits.FirstOrDefault(a => a.id == keep);
                if (kept != null)
                {
                    // Writes the field so the setter does not open the audit again.
                    _selectedAudit = kept;
                }
                // Raised even when nothing was kept, so the list control re-binds its selection
                // after the Clear.
                OnPropertyChanged(nameof(SelectedAudit));
                OnPropertyChanged(nameof(HasNoAudits));
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        #endregion

        #region opening an audit and its tabs

        /// <summary>
        /// The audit on screen. It is null while the new-audit panel is open or before any
        /// selection, and it drives the visibility and counting flags below.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasAudit))]
        [NotifyPropertyChangedFor(nameof(CanCount))]
        [NotifyPropertyChangedFor(nameof(ShowSystem))]
        [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
        [NotifyPropertyChangedFor(nameof(ShowAuditPanel))]
        private StockAuditInfo? _audit;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
        [NotifyPropertyChangedFor(nameof(ShowAuditPanel))]
        private bool _isNewPanelOpen;

        /// <summary>
        /// LoadTabAsync maps 0 to the count sheet, 1 to the remaining items and 2 to the report.
        /// </summary>
        [ObservableProperty]
        private int _selectedTab;

        /// <summary>
        /// Every assignment of a new value loads that tab, including assignments made inside
        /// OpenAuditAsync and OpenItemAsync.
        /// </summary>
        partial void OnSelectedTabChanged(int value) => _ = LoadTabAsync();

        public bool HasAudit => Audit != null;
        public bool ShowEmptyState => Audit == null && !IsNewPanelOpen;
        public bool ShowAuditPanel => Audit != null && !IsNewPanelOpen;
        /// <summary>
        /// True only when an audit is loaded and IsOpen is true; a null IsOpen counts as false.
        /// </summary>
        public bool CanCount => Audit?.IsOpen == true;
        /// <summary>
        /// False when Audit is null as well as when hideSystem is true.
        /// </summary>
        public bool ShowSystem => Audit is { hideSystem: false };

        /// <summary>
        /// Clears the previous audit's picker, recent scans, qty box and report before fetching, so
        /// none of them remain even if the fetch fails.
        /// </summary>
        private async Task OpenAuditAsync(int id)
        {
            ClearCountTarget();
            Candidates.Clear();
            SearchHits.Clear();
            Recent.Clear();
            Report = null;
            try
            {
                Audit = await CallAsync<StockAuditInfo>("GET", $"/v1/audits/{id}");
                // Assigning 2 fires OnSelectedTabChanged, which loads the report, so the method
                // returns without LoadTabAsync. A closed audit opened on tab 1 or 2 falls through
                // and loads that tab.
                if (Audit.IsOpen == false && SelectedTab == 0)
                {
                    // Nothing to count on a closed audit — open straight at the report.
                    SelectedTab = 2;
                    return;
                }
                await LoadTabAsync();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Re-reads only the audit header; on failure the error is shown and Audit stays as it was.
        /// </summary>
        private async Task RefreshAuditAsync()
        {
            if (Audit == null)
            {
                return;
            }
            try
            {
                Audit = await CallAsync<StockAuditInfo>("GET", $"/v1/audits/{Audit.id}");
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            await RefreshAuditAsync();
            await LoadTabAsync();
        }

        /// <summary>
        /// Any other tab value loads nothing.
        /// </summary>
        private async Task LoadTabAsync()
        {
            if (Audit == null)
            {
                return;
            }
            switch (SelectedTab)
            {
                case 0:
                    await LoadLinesAsync();
                    break;
                case 1:
                    await LoadRemainingAsync();
                    break;
                case 2:
                    await LoadReportAsync();
                    break;
            }
        }

        /// <summary>
        /// Called periodically: re-reads the audit (one request) and, while on the counts
        /// tab, the count sheet too — so counts made elsewhere reach this desktop without
        /// anyone pressing refresh.
        /// </summary>
        public async Task PollOnceAsync()
        {
            // Skips while a create or post is running, the new-audit panel is open or the qty box
            // holds an item.
            if (Audit == null || IsBusy || IsNewPanelOpen || CountTarget != null)
            {
                return;
            }
            // A closed audit that is not posting has nothing left to change; a null IsPosting
            // counts as not posting.
            if (Audit.IsOpen == false && Audit.IsPosting != true)
            {
                return;
            }
            // Captured before the refresh so the change from posting to not posting is seen, and
            // AfterPostAsync runs on that transition.
            bool wasPosting = Audit.IsPosting == true;
            await RefreshAuditAsync();
            // Audit can become null during the await, for example when NewAuditAsync runs.
            if (Audit == null)
            {
                return;
            }
            if (SelectedTab == 0)
            {
                await LoadLinesAsync();
            }
            if (wasPosting && Audit.IsPosting != true)
            {
                await AfterPostAsync();
            }
        }

        #endregion

        #region starting an audit

        /// <summary>
        /// The new-audit form fields: NewAuditAsync resets them and CreateAuditAsync sends them.
        /// </summary>
        [ObservableProperty]
        private string _newName = "";

        [ObservableProperty]
        private StockAuditLocation? _newLocation;

        [ObservableProperty]
        private bool _newBlind;

        [ObservableProperty]
        private string _newNotes = "";

        [ObservableProperty]
        private string _departmentFilter = "";

        /// <summary>
        /// Holds the same objects as Meta.departments, so ticking a department here changes
        /// IsSelected on Meta itself.
        /// </summary>
        public ObservableCollection<StockAuditDepartment> VisibleDepartments { get; } = new();

        /// <summary>
        /// No ticks means all departments. With two ticked departments holding 40 and 15 items, the
        /// summary reads "2 departments · 55 items".
        /// </summary>
        public string DepartmentSummary
        {
            get
            {
                int selected = Meta.departments.Count(d => d.IsSelected);
                if (selected == 0)
                {
                    return $"All departments ({Meta.stockItems} items)";
                }
                int items = Meta.departments.Where(d => d.IsSelected).Sum(d => d.items);
                return $"{selected} department{(selected == 1 ? "" : "s")} · {items} items";
            }
        }

        /// <summary>
        /// The filter box narrows the department list.
        /// </summary>
        partial void OnDepartmentFilterChanged(string value) => FilterDepartments();

        /// <summary>
        /// Uses a trimmed, case-insensitive substring match on the name; an empty filter shows
        /// every department.
        /// </summary>
        private void FilterDepartments()
        {
            VisibleDepartments.Clear();
            string filter = (DepartmentFilter ?? "").Trim();
            foreach (var d in Meta.departments.Where(d =>
                filter.Length == 0 || d.name.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            {
                VisibleDepartments.Add(d);
            }
        }

        /// <summary>
        /// Re-reads Meta so departments and locations are current; if that fails, the panel does
        /// not open.
        /// </summary>
        [RelayCommand]
        private async Task NewAuditAsync()
        {
            try
            {
                Meta = await CallAsync<StockAuditMeta>("GET", "/v1/audit/meta");
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return;
            }
            foreach (var d in Meta.departments)
            {
                // The handlers go on the department objects of the Meta just fetched, so the
                // summary follows ticks on the objects that VisibleDepartments shows.
                d.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(StockAuditDepartment.IsSelected))
                    {
                        OnPropertyChanged(nameof(DepartmentSummary));
                    }
                };
            }
            NewName = "";
            NewNotes = "";
            NewBlind = false;
            DepartmentFilter = "";
            // Defaults to the first location, or null when there are none, which sends an empty
            // locationId.
            NewLocation = Meta.locations.FirstOrDefault();
            FilterDepartments();
            OnPropertyChanged(nameof(DepartmentSummary));
            // Clears the selection through the field so the setter does not reopen anything; Audit
            // = null hides the audit panel behind the form.
            _selectedAudit = null;
            OnPropertyChanged(nameof(SelectedAudit));
            Audit = null;
            IsNewPanelOpen = true;
        }

        [RelayCommand]
        private void CloseNewAudit()
        {
            IsNewPanelOpen = false;
        }

        /// <summary>
        /// IsBusy stops a second press from creating a second audit while the first request is in
        /// flight.
        /// </summary>
        [RelayCommand]
        private async Task CreateAuditAsync()
        {
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            try
            {
                var created = await CallAsync<StockAuditInfo>("POST", "/v1/audits",
                    body: new
                    {
                        name = NewName?.Trim() ?? "",
                        locationId = NewLocation?.id ?? "",
                        departments = Meta.departments.Where(d => d.IsSelected)
                            .Select(d => d.name).ToList(),
                        blind = NewBlind,
                        notes = NewNotes?.Trim() ?? ""
                    });
                IsNewPanelOpen = false;
                if (ShowFinished)
                {
                    // Writes the field to show open audits again without OnShowFinishedChanged
                    // starting its own load, because the list is reloaded and awaited just below.
                    _showFinished = false;
                }
                OnPropertyChanged(nameof(ShowFinished));
                await LoadAuditsAsync();
                // The field write keeps OnSelectedTabChanged from loading a tab for the previous
                // audit; OpenAuditAsync then loads tab 0 for the new one.
                _selectedTab = 0;
                OnPropertyChanged(nameof(SelectedTab));
                // Falls back to the created object if the reloaded list does not contain it.
                _selectedAudit = Audits.FirstOrDefault(a => a.id == created.id) ?? created;
                OnPropertyChanged(nameof(SelectedAudit));
                await OpenAuditAsync(created.id);
                MessageBox2.GetService().ShowS(
                    created.auditNo + " started — count here or on the Stock Audit app.", "", 2);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region counting

        /// <summary>
        /// The scan box and (once a variant is chosen) the qty box: the view focuses these
        /// after each scan or count.
        /// </summary>
        public event Action? FocusScanRequested;
        public event Action? FocusQtyRequested;

        [ObservableProperty]
        private string _scanText = "";

        /// <summary>
        /// On by default: a scan that resolves to one item is counted at once, without the qty box.
        /// </summary>
        [ObservableProperty]
        private bool _scanAddsOne = true;

        public ObservableCollection<StockAuditCandidate> Candidates { get; } = new();
        public ObservableCollection<StockAuditSearchHit> SearchHits { get; } = new();
        public ObservableCollection<StockAuditRecentScan> Recent { get; } = new();

        [ObservableProperty]
        private string _candidateNote = "";

        /// <summary>
        /// The code behind the current candidate picker, read by PickCandidateAsync. OpenItemAsync
        /// empties it, so a pick from its picker is not treated as a scan.
        /// </summary>
        private string _pendingCode = "";

        /// <summary>
        /// Lookups must run one at a time: two fast scans awaited concurrently finish in
        /// whatever order their (different length) replies come back, and the second
        /// lookup's Candidates.Clear() would wipe the first one's still-pending candidate
        /// picker. Serializing cannot reorder anything.
        /// </summary>
        private readonly SemaphoreSlim _scanQueue = new(1, 1);

        /// <summary>
        /// The audit a scan was made in, handed to SaveCountAsync for the scan being processed.
        /// </summary>
        private int? _scanAuditId;

        /// <summary>
        /// Concurrent execution lets the view accept a new scan while one is still running; the
        /// scans then wait their turn on _scanQueue. The audit id is captured before waiting, so a
        /// scan is saved to the audit it was made in even if the user switches audits meanwhile.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task ScanAsync()
        {
            string code = (ScanText ?? "").Trim();
            // Cleared at once so the box is ready for the next scan.
            ScanText = "";
            if (code.Length == 0 || Audit == null || CanCount == false)
            {
                return;
            }
            int auditId = Audit.id;
            await _scanQueue.WaitAsync();
            try
            {
                Candidates.Clear();
                SearchHits.Clear();
                var lookup = await CallAsync<StockAuditLookup>("GET",
                    $"/v1/audits/{auditId}/lookup", Q("code", code));
                // When no code matches, a name or code search runs, and its hits fill SearchHits
                // for the user to pick from.
                if (lookup.candidates.Count == 0)
                {
                    var hits = await CallAsync<List<StockAuditSearchHit>>("GET",
                        $"/v1/audits/{auditId}/search", Q("q", code));
                    if (hits.Count == 0)
                    {
                        AddRecent(new StockAuditRecentScan { Code = code, Error = "No item has this code or name" });
                        return;
                    }
                    foreach (var h in hits)
                    {
                        SearchHits.Add(h);
                    }
                    return;
                }
                // Counts directly only with exactly one candidate and none beyond it; anything
                // else shows the picker.
                if (lookup.candidates.Count == 1 && lookup.more == 0)
                {
                    // Passed through the field because ProceedAsync does not take an audit id;
                    // SaveCountAsync reads and clears it.
                    _scanAuditId = auditId;
                    await ProceedAsync(lookup.candidates[0], code, fromScan: true);
                    return;
                }
                _pendingCode = code;
                // With 20 candidates shown and 35 more, the note reads "55 matches — showing the
                // first 20…".
                CandidateNote = lookup.more > 0
                    ? $"{lookup.candidates.Count + lookup.more} matches — showing the first {lookup.candidates.Count}. Scan or search something more specific to narrow it."
                    : $"\"{code}\" matches {lookup.candidates.Count} batches/variants — pick the one you are holding.";
                foreach (var c in lookup.candidates)
                {
                    Candidates.Add(c);
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged in Recent; server errors appear only there, while other
                // failures also get a dialog.
                AddRecent(new StockAuditRecentScan { Code = code, Error = ex.Message });
                if (ex is not AuditApiException)
                {
                    ShowError(ex);
                }
            }
            finally
            {
                // Reset here as well, because ProceedAsync may open the qty box instead of saving,
                // and a later manual count must go to the current audit.
                _scanAuditId = null;
                _scanQueue.Release();
            }
        }

        /// <summary>
        /// Picks run outside the scan queue and without _scanAuditId, so the count goes to the
        /// audit open at the time; a non-empty pending code makes it count as a scan.
        /// </summary>
        [RelayCommand]
        private async Task PickCandidateAsync(StockAuditCandidate? c)
        {
            if (c == null)
            {
                return;
            }
            string code = _pendingCode;
            Candidates.Clear();
            await ProceedAsync(c, code, fromScan: code.Length > 0);
        }

        /// <summary>
        /// A search hit carries only a uid, so it is resolved again through OpenItemAsync.
        /// </summary>
        [RelayCommand]
        private async Task PickSearchHitAsync(StockAuditSearchHit? hit)
        {
            if (hit == null)
            {
                return;
            }
            SearchHits.Clear();
            await OpenItemAsync(hit.uid);
        }

        [RelayCommand]
        private void ClearPicker()
        {
            Candidates.Clear();
            SearchHits.Clear();
            FocusScanRequested?.Invoke();
        }

        /// <summary>
        /// With scan-adds-one on, a scan counts its pack factor straight away; otherwise the
        /// qty box opens, prefilled with the factor when a scanned pack holds other than one.
        /// </summary>
        private async Task ProceedAsync(StockAuditCandidate c, string code, bool fromScan)
        {
            // Items that are not stock items are logged and never counted.
            if (c.stockItem == false)
            {
                AddRecent(new StockAuditRecentScan
                {
                    Code = code, Name = c.name, Label = c.label,
                    Error = "Not a stock item — nothing to count"
                });
                return;
            }
            if (fromScan && ScanAddsOne)
            {
                // Adds the pack factor: a scanned pack of 12 adds 12, and a factor of 0 or less
                // adds 1.
                await SaveCountAsync(c, "add", c.factor > 0 ? c.factor : 1, code);
                return;
            }
            // The qty box is prefilled only for a scan whose factor is not 1; for example, a
            // factor of 6 prefills 6, while a factor of 1 or a pick from a list opens it empty.
            OpenCountTarget(c, code, fromScan && c.factor != 1 ? c.factor : null);
        }

        #endregion

        #region count box

        /// <summary>
        /// Non-null while the qty box is open; PollOnceAsync pauses while it is set.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCountTarget))]
        private StockAuditCandidate? _countTarget;

        [ObservableProperty]
        private string _countQty = "";

        public bool HasCountTarget => CountTarget != null;

        /// <summary>
        /// The code sent with the count; it is empty when the box was opened from a list row or a
        /// search hit.
        /// </summary>
        private string _targetCode = "";

        private void OpenCountTarget(StockAuditCandidate c, string code, double? initialQty)
        {
            _targetCode = code;
            CountTarget = c;
            CountQty = initialQty.HasValue ? StockAuditFormat.Qty(initialQty.Value) : "";
            FocusQtyRequested?.Invoke();
        }

        private void ClearCountTarget()
        {
            CountTarget = null;
            CountQty = "";
            _targetCode = "";
        }

        [RelayCommand]
        private void CancelCount()
        {
            ClearCountTarget();
            FocusScanRequested?.Invoke();
        }

        [RelayCommand]
        private Task CountAddAsync() => SubmitCountAsync("add");

        [RelayCommand]
        private Task CountSetAsync() => SubmitCountAsync("set");

        /// <summary>
        /// Tries the current culture first, then the invariant culture. In a culture with a comma
        /// decimal separator, "2,5" parses directly and "2.5" parses on the fallback, so both give
        /// 2.5. Empty text fails both parses and re-focuses the box.
        /// </summary>
        private async Task SubmitCountAsync(string mode)
        {
            if (CountTarget == null)
            {
                return;
            }
            string text = (CountQty ?? "").Trim();
            if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out double qty)
                && !double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out qty))
            {
                MessageBox2.GetService().ShowN("Enter the quantity counted.", "", 2);
                FocusQtyRequested?.Invoke();
                return;
            }
            // Read into a local before the await, because SaveCountAsync can clear CountTarget on
            // a 409.
            var target = CountTarget;
            // On failure the box stays open so the quantity can be corrected.
            if (await SaveCountAsync(target, mode, qty, _targetCode))
            {
                ClearCountTarget();
                FocusScanRequested?.Invoke();
            }
        }

        /// <summary>
        /// Posts one count in "add" or "set" mode and returns true on success. It logs the result
        /// in Recent, merges the returned line into the sheet only if the same audit is still open,
        /// and starts a header refresh without awaiting it so that the totals update.
        /// </summary>
        private async Task<bool> SaveCountAsync(StockAuditCandidate c, string mode, double qty, string code)
        {
            // The field is read and cleared together, so a scan's audit id applies to one save
            // only.
            int? auditId = _scanAuditId ?? Audit?.id;
            _scanAuditId = null;
            if (auditId == null)
            {
                return false;
            }
            try
            {
                var line = await CallAsync<StockAuditLine>("POST",
                    $"/v1/audits/{auditId}/count", body: new
                    {
                        uid = c.uid,
                        variantId = c.variantId,
                        batchNo = c.batchNo,
                        qty,
                        mode,
                        code
                    });
                AddRecent(new StockAuditRecentScan
                {
                    Code = code.Length > 0 ? code : line.code,
                    Name = line.name,
                    Label = line.label,
                    Delta = mode == "add" ? qty : 0,
                    Counted = line.countedQty
                });
                // A scan saved to an audit the user has since left is not merged into the sheet
                // shown now.
                if (auditId == Audit?.id)
                {
                    UpsertLine(line);
                }
                _ = RefreshAuditAsync();
                return true;
            }
            catch (Exception ex)
            {
                AddRecent(new StockAuditRecentScan
                {
                    Code = code, Name = c.name, Label = c.label, Error = ex.Message
                });
                ShowError(ex);
                // A 409 closes the qty box and re-reads the audit; the new state can turn CanCount
                // off.
                if (ex is AuditApiException { Status: 409 })
                {
                    ClearCountTarget();
                    await RefreshAuditAsync();
                }
                return false;
            }
        }

        /// <summary>
        /// Newest first, capped at MaxRecent; the 61st entry pushes out the oldest.
        /// </summary>
        private void AddRecent(StockAuditRecentScan scan)
        {
            Recent.Insert(0, scan);
            while (Recent.Count > MaxRecent)
            {
                Recent.RemoveAt(Recent.Count - 1);
            }
        }

        private const int MaxRecent = 60;

        #endregion

        #region count sheet tab

        public ObservableCollection<StockAuditLine> Lines { get; } = new();

        /// <summary>
        /// The full sheet from the last load. UpsertLine and RemoveLineAsync edit it in place, so
        /// the sheet changes without a reload.
        /// </summary>
        private List<StockAuditLine> _allLines = new();

        [ObservableProperty]
        private string _lineFilter = "";

        [ObservableProperty]
        private string _linesSummary = "";

        private async Task LoadLinesAsync()
        {
            if (Audit == null)
            {
                return;
            }
            try
            {
                var lines = await CallAsync<List<StockAuditLine>>("GET",
                    $"/v1/audits/{Audit.id}/lines");
                _allLines = lines;
                ApplyLineFilter();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Drops any line with the same id and puts the returned one on top, so a recounted line
        /// moves to the head of the sheet.
        /// </summary>
        private void UpsertLine(StockAuditLine line)
        {
            _allLines.RemoveAll(l => l.id == line.id);
            _allLines.Insert(0, line);
            ApplyLineFilter();
        }

        partial void OnLineFilterChanged(string value) => ApplyLineFilter();

        /// <summary>
        /// Matches the trimmed filter against name, label, code and uid without regard to case. The
        /// summary always covers every line, not just the filtered ones: lines counted at 2, 5 and
        /// 0.5 give 3 lines and 7.5 units.
        /// </summary>
        private void ApplyLineFilter()
        {
            string filter = (LineFilter ?? "").Trim();
            var shown = filter.Length == 0
                ? _allLines
                : _allLines.Where(l =>
                    l.name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    l.label.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    l.code.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                    l.uid.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            // The unfiltered case uses _allLines itself; it is copied into Lines here, not kept.
            Lines.Clear();
            foreach (var l in shown)
            {
                Lines.Add(l);
            }
            LinesSummary = $"{_allLines.Count} line{(_allLines.Count == 1 ? "" : "s")} · " +
                $"{StockAuditFormat.Qty(_allLines.Sum(l => l.countedQty))} units counted";
        }

        /// <summary>
        /// Reopens the qty box for the exact variant and batch of the row, after a fresh lookup.
        /// </summary>
        [RelayCommand]
        private async Task EditLineAsync(StockAuditLine? line)
        {
            if (line == null || CanCount == false)
            {
                return;
            }
            await OpenItemAsync(line.uid, line.variantId, line.batchNo);
        }

        [RelayCommand]
        private async Task RemoveLineAsync(StockAuditLine? line)
        {
            if (line == null || Audit == null || CanCount == false)
            {
                return;
            }
            // The label is added in brackets only when there is one.
            string item = line.label.Length > 0 ? line.name + " (" + line.label + ")" : line.name;
            var r = await MessageBox2.GetService().ShowQuestion(
                $"Remove the count for {item}? It was counted {line.CountedText}.",
                "Remove count", MessageBoxButton.YesNo);
            if (r != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                // Asking for bool makes CallAsync skip parsing the empty reply. The line is then
                // removed locally and the header is re-read for its totals.
                await CallAsync<bool>("DELETE", $"/v1/audits/{Audit.id}/lines/{line.id}");
                _allLines.RemoveAll(l => l.id == line.id);
                ApplyLineFilter();
                await RefreshAuditAsync();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        #endregion

        #region remaining tab

        public ObservableCollection<StockAuditRemainingItem> RemainingItems { get; } = new();

        [ObservableProperty]
        private string _remainingSearch = "";

        [ObservableProperty]
        private bool _remainingInStockOnly;

        [ObservableProperty]
        private string _remainingSummary = "";

        /// <summary>
        /// Typing in the search box is debounced, while the in-stock checkbox reloads at once.
        /// </summary>
        partial void OnRemainingSearchChanged(string value) => _ = DebouncedRemainingAsync();

        partial void OnRemainingInStockOnlyChanged(bool value) => _ = LoadRemainingAsync();

        private CancellationTokenSource? _remainingCts;

        /// <summary>
        /// Each call cancels the previous wait, so only the last call loads, 350 ms after the
        /// changes stop; three keystrokes 100 ms apart cause one load.
        /// </summary>
        private async Task DebouncedRemainingAsync()
        {
            _remainingCts?.Cancel();
            var cts = _remainingCts = new CancellationTokenSource();
            try
            {
                await Task.Delay(350, cts.Token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
            await LoadRemainingAsync();
        }

        /// <summary>
        /// Requests at most 500 items. If the total is 820 and 500 items come back, the summary
        /// ends with "showing the first 500 — search to narrow".
        /// </summary>
        private async Task LoadRemainingAsync()
        {
            if (Audit == null)
            {
                return;
            }
            try
            {
                string query = Q("q", RemainingSearch ?? "") + "&" +
                    Q("filter", RemainingInStockOnly ? "instock" : "all") + "&limit=500";
                var r = await CallAsync<StockAuditRemaining>("GET",
                    $"/v1/audits/{Audit.id}/remaining", query);
                RemainingItems.Clear();
                foreach (var item in r.items)
                {
                    RemainingItems.Add(item);
                }
                string text = $"{r.total} item{(r.total == 1 ? "" : "s")} not counted yet";
                // With no withStock value, the on-the-books part of the summary is left out.
                if (r.withStock is { } withStock)
                {
                    text += $" · {withStock} with stock on the books ({StockAuditFormat.Qty(r.stockQty)} units)";
                }
                if (r.total > r.items.Count)
                {
                    text += $" · showing the first {r.items.Count} — search to narrow";
                }
                if (string.IsNullOrEmpty(r.stockError) == false)
                {
                    text += " · " + r.stockError;
                }
                RemainingSummary = text;
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Counting a row goes through OpenItemAsync, so the item is looked up again before the qty
        /// box opens.
        /// </summary>
        [RelayCommand]
        private async Task CountRemainingAsync(StockAuditRemainingItem? item)
        {
            if (item == null || CanCount == false)
            {
                return;
            }
            await OpenItemAsync(item.uid);
        }

        #endregion

        #region shared item resolution

        /// <summary>
        /// Looks the item up again (fresh current factor) and opens the qty box — used
        /// when a search hit or a row in the count sheet or remaining lists gets counted.
        /// </summary>
        private async Task OpenItemAsync(string uid, string? variantId = null, string? batchNo = null)
        {
            if (Audit == null)
            {
                return;
            }
            try
            {
                string query = Q("uid", uid);
                if (variantId != null)
                {
                    query += "&" + Q("variantId", variantId) + "&" + Q("batchNo", batchNo ?? "");
                }
                var lookup = await CallAsync<StockAuditLookup>("GET",
                    $"/v1/audits/{Audit.id}/lookup", query);
                if (lookup.candidates.Count == 0)
                {
                    MessageBox2.GetService().ShowN(
                        "That item is no longer in PelbeVan's item list.", "", 2);
                    return;
                }
                // An exact match is sought only when a variant was asked for; a null batchNo
                // compares as empty.
                var exact = variantId == null
                    ? null
                    : lookup.candidates.FirstOrDefault(c => c.variantId == variantId && c.batchNo == (batchNo ?? ""));
                // With no exact match and several candidates, the picker opens with an empty
                // pending code. For 4 candidates plus more on the server, the note says "4+
                // batches/variants".
                if (exact == null && lookup.candidates.Count > 1)
                {
                    _pendingCode = "";
                    CandidateNote = $"{lookup.candidates[0].name} is kept in {lookup.candidates.Count}{(lookup.more > 0 ? "+" : "")} batches/variants — pick the one to count.";
                    Candidates.Clear();
                    foreach (var c in lookup.candidates)
                    {
                        Candidates.Add(c);
                    }
                    // Switching to tab 0 also reloads the count sheet through
                    // OnSelectedTabChanged, if the tab was different.
                    SelectedTab = 0;
                    return;
                }
                // Reached with a single candidate or an exact match; the qty box opens with no
                // code and no prefill.
                SelectedTab = 0;
                OpenCountTarget(exact ?? lookup.candidates[0], "", null);
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        #endregion

        #region report tab

        /// <summary>
        /// Replacing the report re-evaluates the line list and both warning properties.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ReportLines))]
        [NotifyPropertyChangedFor(nameof(HasReport))]
        [NotifyPropertyChangedFor(nameof(OtherAuditsWarning))]
        [NotifyPropertyChangedFor(nameof(HasOtherAuditsWarning))]
        private StockAuditReport? _report;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ReportLines))]
        private bool _showMatchedLines;

        /// <summary>
        /// Sent to the server as zeroUncounted when posting.
        /// </summary>
        [ObservableProperty]
        private bool _postZeroUncounted;

        [ObservableProperty]
        private string _reportMessage = "";

        /// <summary>
        /// A report that has no result still counts as no report.
        /// </summary>
        public bool HasReport => Report?.result != null;

        /// <summary>
        /// Why uncounted stock is not (all) set to zero because other audits counted it —
        /// shown without having to press Post.
        /// </summary>
        public string OtherAuditsWarning
        {
            get
            {
                var result = Report?.result;
                // The warning no longer shows once the audit is posted.
                if (result == null || Report?.posted == true)
                {
                    return "";
                }
                if (result.zeroBlockedBy.Length > 0)
                {
                    return result.zeroBlockedBy;
                }
                // Only audits whose IsOpen is false are named here; with two such audits, both
                // numbers are joined by commas, followed by the countedElsewhere count.
                var others = result.otherAudits.Where(o => o.IsOpen == false).ToList();
                if (others.Count == 0)
                {
                    return "";
                }
                return $"{string.Join(", ", others.Select(o => o.auditNo))} also counted this stock after this audit started; " +
                    $"the {result.uncounted?.countedElsewhere ?? 0} item(s) it counted are not set to zero.";
            }
        }

        public bool HasOtherAuditsWarning => OtherAuditsWarning.Length > 0;

        /// <summary>
        /// Differences first, ordered by variance; matched lines only when asked for and
        /// then placed at the end.
        /// </summary>
        public List<StockAuditResultLine> ReportLines
        {
            get
            {
                var result = Report?.result;
                if (result == null)
                {
                    return new List<StockAuditResultLine>();
                }
                // Zeroed lines are always added, whatever ShowMatchedLines says, and a variance
                // within 1e-9 counts as matched. Lines whose VarianceKind is "match" go last, and
                // each group is sorted by ascending variance, so a line at -5 comes before one at
                // 3.
                return result.lines
                    .Where(l => ShowMatchedLines || Math.Abs(l.variance) > 1e-9)
                    .Concat(result.zeroed)
                    .OrderBy(l => l.VarianceKind == "match" ? 1 : 0)
                    .ThenBy(l => l.variance)
                    .ToList();
            }
        }

        /// <summary>
        /// A 403 clears the report and shows the server's message inline instead of in a dialog.
        /// </summary>
        private async Task LoadReportAsync()
        {
            if (Audit == null)
            {
                return;
            }
            ReportMessage = "";
            try
            {
                var report = await CallAsync<StockAuditReport>("GET",
                    $"/v1/audits/{Audit.id}/report");
                Report = report;
            }
            catch (AuditApiException ex) when (ex.Status == 403)
            {
                Report = null;
                ReportMessage = ex.Message;
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Checks run in this order: the audit is open, the user may post, a narration is present
        /// when one is required, and no other audit blocks zeroing. A confirmation then shows a
        /// summary: 4 adjusted lines and 2 uncounted items with stock read "4 lines will be
        /// adjusted, and 2 uncounted items with stock will be set to zero".
        /// </summary>
        [RelayCommand]
        private async Task PostAsync()
        {
            if (Audit == null || Audit.IsOpen == false)
            {
                return;
            }
            if (CanPost == false)
            {
                MessageBox2.GetService().ShowN(
                    "Your PelbeVan privileges don't allow stock adjustment (User Privileges → Stock → Stock Adjustment).",
                    "", 2);
                return;
            }
            if (Meta.powers.narrationMandatory && string.IsNullOrWhiteSpace(PostNarration))
            {
                MessageBox2.GetService().ShowN("Enter a narration for the stock adjustment.", "", 2);
                return;
            }
            var result = Report?.result;
            if (PostZeroUncounted && result != null && result.zeroBlockedBy.Length > 0)
            {
                await MessageBox2.GetService().ShowMD(result.zeroBlockedBy,
                    "Another audit is counting this stock", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            string summary = result != null
                ? $"{result.adjustedLines} line{(result.adjustedLines == 1 ? "" : "s")} will be adjusted"
                : "";
            if (PostZeroUncounted && result?.uncounted is { withStock: > 0 } uncountedSummary)
            {
                summary += $", and {uncountedSummary.withStock} uncounted item{(uncountedSummary.withStock == 1 ? "" : "s")} with stock will be set to zero";
            }
            if (PostZeroUncounted && result?.uncounted is { countedElsewhere: > 0 } elsewhere)
            {
                summary += $" ({elsewhere.countedElsewhere} item{(elsewhere.countedElsewhere == 1 ? "" : "s")} counted by {string.Join(", ", result.otherAudits.Select(o => o.auditNo))} are left alone)";
            }
            var confirm = await MessageBox2.GetService().ShowQuestion(
                $"Post {Audit.auditNo} as a stock adjustment?\n{summary}.\n\nAfter posting, its counts can no longer change.",
                "Post stock audit", MessageBoxButton.YesNo);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
            // IsBusy also keeps PollOnceAsync out during the wait loop, so AfterPostAsync is not
            // started by both at once.
            IsBusy = true;
            try
            {
                // Audit becomes the post reply, then is re-read every 1.5 s while IsPosting is
                // true, for up to 15 minutes. If it is still posting after that, AfterPostAsync
                // finds neither a post nor an error and only reloads.
                Audit = await CallAsync<StockAuditInfo>("POST",
                    $"/v1/audits/{Audit.id}/post",
                    body: new { narration = PostNarration?.Trim() ?? "", zeroUncounted = PostZeroUncounted });
                // Posting runs on the server; poll until it settles.
                var started = DateTime.UtcNow;
                while (Audit != null && Audit.IsPosting == true &&
                    DateTime.UtcNow - started < TimeSpan.FromMinutes(15))
                {
                    await Task.Delay(1500);
                    Audit = await CallAsync<StockAuditInfo>("GET", $"/v1/audits/{Audit.id}");
                }
                await AfterPostAsync();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A posted audit with an empty adjustmentNo had nothing to adjust. Narration and the zero
        /// flag reset only after a successful post, and the list and report reload in every case.
        /// </summary>
        private async Task AfterPostAsync()
        {
            if (Audit == null)
            {
                return;
            }
            if (Audit.IsPosted == true)
            {
                MessageBox2.GetService().ShowS(Audit.adjustmentNo.Length > 0
                        ? Audit.auditNo + " posted as stock adjustment " + Audit.adjustmentNo + "."
                        : Audit.auditNo + " closed — every count matched, nothing to adjust.",
                    "", 2);
                PostNarration = "";
                PostZeroUncounted = false;
            }
            else if (Audit.postError.Length > 0)
            {
                await MessageBox2.GetService().ShowMD(Audit.postError, "Stock audit not posted",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            await LoadAuditsAsync();
            await LoadReportAsync();
        }

        /// <summary>
        /// The reason is cleared only after the server accepts the cancel.
        /// </summary>
        [RelayCommand]
        private async Task CancelAuditAsync()
        {
            if (Audit == null || Audit.IsOpen == false)
            {
                return;
            }
            var confirm = await MessageBox2.GetService().ShowMD(
                $"Cancel {Audit.auditNo}? Its counts are kept for reference, but nothing will be adjusted and no more counts can be added.",
                "Cancel stock audit", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                Audit = await CallAsync<StockAuditInfo>("POST", $"/v1/audits/{Audit.id}/cancel",
                    body: new { reason = CancelReason?.Trim() ?? "" });
                CancelReason = "";
                await LoadAuditsAsync();
                await LoadReportAsync();
            }
            catch (Exception ex)
            {
                ShowError(ex);
            }
        }

        /// <summary>
        /// Required by PostAsync when Meta.powers.narrationMandatory is set.
        /// </summary>
        [ObservableProperty]
        private string _postNarration = "";

        [ObservableProperty]
        private string _cancelReason = "";

        #endregion
    }
}
