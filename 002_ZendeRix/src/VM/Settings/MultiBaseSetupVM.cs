/*
 * Drives the multi-base sync settings card. LoadAsync reads this database's lane status, local
 * outlets and `sync_state` rows. When sync is available and the user is signed in, it also lists
 * the company's locations from the cloud and merges the cloud's outlets into the choices.
 * SaveAsync refreshes the cloud state, validates the form against the loaded `Bases` and
 * `Outlets`, asks the user to confirm, claims a slot from the cloud, configures the lanes locally
 * and then reloads. The download, reload and permission commands hand their work to `CloudSyncV2`
 * and show the outcome in their own result strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.cs;
using ZendeRix.cs.SyncV2;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanBaseLanes;

namespace ZendeRix.VM.Settings
{
    /// <summary>
    /// Database ▸ Multi-base Sync. Every location (server) of one company syncs through the cloud; this card sets which
    /// sync slot and code this database's records carry, and shows the company's locations, each one's progress and its
    /// outlets.
    /// </summary>
    public partial class MultiBaseSetupVM : ObservableObject
    {
        /// <summary>
        /// Set from `PelbeVanBaseLanes.CheckAsync` in LoadAsync. Its change handler also raises
        /// `CanReload`.
        /// </summary>
        [ObservableProperty] bool isMultiBase;
        /// <summary>
        /// True when the licence is on V2, or when this database is already a base.
        /// CheckPermissionAsync also sets it after a successful check.
        /// </summary>
        [ObservableProperty] bool isAvailable;
        [ObservableProperty] string databaseText = "";

        /// <summary>
        /// False when Settings was opened with <c>setsinca</c> without signing in: sync doesn't run there and the database
        /// above may not be the signed-in one. A banner explains what to do instead.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanReload))] bool canSetUp = true;

        /// <summary>True when Reload is allowed: the database is a multi-base one AND the user can set sync up.</summary>
        public bool CanReload => CanSetUp && IsMultiBase;
        /// <summary>
        /// Progress and outcome of DownloadCompanyAsync. The download callback overwrites it while
        /// the download runs.
        /// </summary>
        [ObservableProperty] string downloadResult = "";
        /// <summary>
        /// Outcome of ReloadFromCloudAsync. It is empty when the cloud returns no message.
        /// </summary>
        [ObservableProperty] string reloadResult = "";
        [ObservableProperty] string permissionResult = "";
        /// <summary>
        /// Separate from `IsBusy` so that CheckPermissionAsync can call LoadAsync without being
        /// turned away by LoadAsync's own `IsBusy` check.
        /// </summary>
        [ObservableProperty] bool isChecking;
        [ObservableProperty] string statusTitle = "";
        [ObservableProperty] string statusDetail = "";
        /// <summary>
        /// Filled from the cloud by LoadBasesAsync. Validate and SaveAsync read it to find code
        /// clashes, taken outlets, and the restoring or joining cases.
        /// </summary>
        public ObservableCollection<BaseRow> Bases { get; } = new();
        [ObservableProperty] string basesNote = "";
        /// <summary>
        /// 0 means this database isn't a base yet. The cloud then hands out the slot on Save, as
        /// `SlotText` shows.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(SlotText))] int slot;
        [ObservableProperty] string code = "";
        [ObservableProperty] string label = "";
        /// <summary>
        /// Set when the loaded slot equals `HubSlot`. Turning it on clears `ServerWide` (see
        /// `OnIsCloudCopyChanged`).
        /// </summary>
        [ObservableProperty] bool isCloudCopy;
        [ObservableProperty] bool serverWide;
        public ObservableCollection<OutletChoice> Outlets { get; } = new();
        /// <summary>
        /// Locked once the database is a base, because slot and code can't change after setup.
        /// </summary>
        [ObservableProperty] bool slotLocked;
        /// <summary>
        /// Shared guard for Load, Download, Reload and Save. Each of them returns at once while it
        /// is set.
        /// </summary>
        [ObservableProperty] bool isBusy;
        [ObservableProperty] string message = "";

        public sealed partial class OutletChoice : ObservableObject
        {
            /// <summary>
            /// `Id` is the outlet id that gets saved. `Name` is display text only, e.g. "Shop
            /// (S1)", sometimes with a cloud marker added.
            /// </summary>
            public int Id { get; init; }
            public string Name { get; init; } = "";
            [ObservableProperty] bool isSelected;
        }

        /// <summary>
        /// One location as listed by the cloud, built once per load and never changed afterwards.
        /// </summary>
        public sealed class BaseRow
        {
            public int Slot { get; init; }
            public string Code { get; init; } = "";
            public string Label { get; init; } = "";
            /// <summary>
            /// Outlet ids as comma-space text, e.g. "1, 3". AddCompanyOutlets and Validate split it
            /// on ", ".
            /// </summary>
            public string Outlets { get; init; } = "";
            public string LastPush { get; init; } = "";
            public string LastPull { get; init; } = "";
            public bool IsThis { get; init; }
            public bool Retired { get; init; }
            /// <summary>
            /// For slot 2, code BR2, label Town on this location this gives "2  ·  BR2  ·  Town
            /// (this location)".
            /// </summary>
            public string Title => $"{Slot}  ·  {Code}  ·  {Label}" + (IsThis ? "   (this location)" : "") + (Retired ? "   (retired)" : "");
            /// <summary>
            /// An empty push or pull time shows as a dash instead of a blank.
            /// </summary>
            public string Detail => $"Outlets {Outlets}" +
                $"   ·   last upload {(LastPush.Length > 0 ? LastPush : "—")}   ·   last download {(LastPull.Length > 0 ? LastPull : "—")}";
        }

        /// <summary>The slot as shown; a location not set up yet gets its slot from the cloud on Save.</summary>
        public string SlotText => Slot > 0 ? Slot.ToString() : "given on Save";

        /// <summary>
        /// Rebuilds every field of the card. Other commands call it once they have cleared
        /// `IsBusy`, since otherwise it would return at once.
        /// </summary>
        [RelayCommand]
        public async Task LoadAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            Message = "";
            try
            {
                string databaseName;
                try
                {
                    // The database description is best effort: any failure in this block leaves
                    // `DatabaseText` empty and the load carries on.
                    databaseName = (await PelbeVanDb.MySQLStringAsync(
                        "SELECT CONCAT(DATABASE(), ' on MySQL server ', @@hostname, ':', @@port)", "")).Trim();
                    var tables = await PelbeVanDb.MySQLStringAsync(
                        "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()", "");
                    // A count that doesn't parse shows as 0 tables.
                    var tableCount = int.TryParse(tables, out var n) ? n : 0;
                    DatabaseText = databaseName.Length > 0 ? $"This database: {databaseName} ({tableCount:N0} tables)" : "";
                }
                catch { DatabaseText = ""; }

                // V2 counts as on when either the runtime flag is set or the stored `sync_state`
                // mode is "v2".
                var onV2 = CloudSyncV2.OnV2 || await State("mode") == "v2";
                IsAvailable = onV2;

                var st = await PelbeVanBaseLanes.CheckAsync();
                // A database that is already a base stays available even if the V2 flags are off.
                if (st.IsMultiBase) IsAvailable = true;
                IsMultiBase = st.IsMultiBase;
                SlotLocked = st.IsMultiBase;

                var outletRows = await PelbeVanBranches.ListAsync(false);
                var chosen = new HashSet<int>();
                // The local base row (id 1) holds this location's outlets as a comma list, e.g.
                // "1,3". Items that don't parse are skipped.
                var thisBase = st.IsMultiBase ? await PelbeVanDb.MySQLStringAsync("SELECT `outlets` FROM `_pelbevan_base` WHERE `id` = 1", "") : "";
                foreach (var s in (thisBase ?? "").Split(','))
                    if (int.TryParse(s, out var x)) chosen.Add(x);
                Outlets.Clear();
                foreach (var b in outletRows)
                    Outlets.Add(new OutletChoice { Id = b.Id, Name = $"{b.Name} ({b.Code})", IsSelected = chosen.Contains(b.Id) });
                // With no local outlets, the main outlet is offered instead. It is ticked when
                // nothing was chosen or when the chosen set holds it.
                if (Outlets.Count == 0)
                    Outlets.Add(new OutletChoice { Id = PelbeVanBranches.MainBranchId, Name = "Main outlet", IsSelected = chosen.Count == 0 || chosen.Contains(PelbeVanBranches.MainBranchId) });

                if (st.IsMultiBase)
                {
                    Slot = st.Slot;
                    // Only the hub slot marks this server as the cloud copy.
                    IsCloudCopy = st.Slot == HubSlot;
                    Code = st.Code;
                    Label = st.Label;
                    ServerWide = st.ServerWide;
                    StatusTitle = $"Base {st.Slot}  ·  {st.Code}  ·  {st.Label}";
                    var lines = await DetailLinesAsync(st);
                    StatusDetail = string.Join("\n", lines);
                }
                else
                {
                    Slot = 0;
                    StatusTitle = "Not set up: this database is a single location";
                    StatusDetail = "Set this up only when several locations each run their own local server and must all hold the whole company's data. " +
                        "Every location needs a different code; the cloud gives each its slot. Set all of them up the same day.";
                }

                // When sync isn't available, loading ends here and the cloud is not asked for
                // locations.
                if (!IsAvailable) return;
                // A database opened without signing in (Settings from the Windows shortcut) has no session: the sync worker isn't running
                // and its data may not be the one just picked, so the company's locations are not listed here.
                var runtime = PelbevanPref._runtime;
                // Only the no-sign-in `setsinca` mode without a login blocks setup. Every other
                // runtime mode allows it.
                CanSetUp = !runtime.IsSetPelbeVanMode || runtime.IsLoggedIn;
                if (!CanSetUp)
                {
                    StatusTitle = "Sign in to set up or reload multi-base sync";
                    StatusDetail = "Settings opened with setsinca aren't signed in: sync doesn't run here, and the database above may not be the one " +
                        "you just picked until you sign in. Give a new database its tables (Add DB Structure), sign in to it normally, then come " +
                        "back to Settings ▸ Database.";
                    return;
                }
                // Must run before AddCompanyOutlets, which works out the held outlets from
                // `Bases`.
                await LoadBasesAsync(st);

                // Only a database not yet set up gets the cloud's outlets merged in. A base keeps
                // the outlets read locally.
                if (!st.IsMultiBase)
                    AddCompanyOutlets(chosen);
                // The hint is appended to any note LoadBasesAsync left, rather than replacing it.
                if (!st.IsMultiBase && Outlets.Count == 0)
                    BasesNote = (BasesNote.Length > 0 ? BasesNote + "\n" : "") +
                        "No outlet is free for this location yet: create its outlet at an existing location " +
                        "(More ▸ Outlet Management), let it sync up, then press Refresh.";

                // On V2, a local problem replaces whatever note was set above.
                var gate = CloudSyncV2.OnV2 ? CloudSyncV2.LocalProblem() : null;
                if (gate != null) BasesNote = gate;

                // A non-base database shows the other locations' codes, e.g. "BR1, BR2", in place
                // of the setup text written earlier.
                if (!st.IsMultiBase && Bases.Count > 0)
                {
                    StatusTitle = "Not a base: this database doesn't take part in the company's multi-base sync";
                    StatusDetail = "The company syncs between " + string.Join(", ", Bases.Select(b => b.Code)) +
                        ". Nothing in this database is sent or received. Sign in to this location's company database to sync, or " +
                        "set this one up below only if it is to become another location with its own server.";
                }
            }
            catch (Exception ex) { Message = "Could not read the multi-base status: " + ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Fills this database with the company's data from the cloud, replacing every company table here. Needs the
        /// temporary access password from support for this PC.
        /// </summary>
        [RelayCommand]
        public async Task DownloadCompanyAsync()
        {
            // `IsBusy` is set only after both dialogs, so a cancelled prompt leaves nothing to
            // reset.
            if (IsBusy) return;
            if (await MessageBox2.GetService().ShowMD(
                "Fill this database with the company's data from the cloud?\n\n" +
                "• Every company table here is replaced with the cloud copy (an empty database first gets PelbeVan's tables).\n" +
                "• Anything already in this database is overwritten. Take a backup first if it matters.\n" +
                "• Then sign in with the company's users and set this location up below.\n\n" +
                $"Needs the temporary access password from PelbeVan support. Continue?",
                "Multi-base Sync", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Exclamation)
                != ZendeRix.Constants.MessageBoxResult.Yes) return;
            var password = await MessageBox2.GetService().ShowOptions(
                    new List<string>(), false, true,
                    $"Temporary access password from PelbeVan support for this PC " +
                    $"(PelbeVan ID {SupportCode.MachineIdDisplay()}):",
                    "Support authorisation");
            // A wrong or empty password ends here. SupportCode supplies the message, with the
            // given text as its fallback.
            if (!SupportCode.IsValid(password))
            {
                DownloadResult = SupportCode.FailureMessage(password, "The temporary access password is not right for this PC.");
                return;
            }
            IsBusy = true;
            try
            {
                // The callback streams progress into `DownloadResult`. On success, the last
                // progress text is kept and the next line adds "✓" and the next steps to it.
                var err = await CloudSyncV2.DownloadCompanyAsync(s => DownloadResult = s);
                DownloadResult = err == null ? $"✓ {DownloadResult}. Sign in with the company's users, then set this location up below." : $"Not done: {err}";
            }
            catch (Exception ex) { DownloadResult = "Not done: " + ex.Message; }
            finally { IsBusy = false; }
            // Runs after `finally` has cleared `IsBusy`. Called earlier, LoadAsync would return
            // without doing anything.
            await LoadAsync();
        }

        /// <summary>
        /// Asks the cloud to reload this database with the company copy, once the sync password is confirmed.
        /// </summary>
        [RelayCommand]
        public async Task ReloadFromCloudAsync()
        {
            if (IsBusy) return;
            if (await MessageBox2.GetService().ShowMD(
                "Load the company data from the cloud into this database?\n\n" +
                "• Every synced table here is replaced with the cloud copy, the whole company's data.\n" +
                "• This PC's own changes not yet uploaded go up first; the reload waits for them.\n" +
                "• Counters (voucher and item numbers) and this PC's local tables are kept.\n" +
                "• Large companies can take several minutes. The shop can keep working meanwhile.\n\n" +
                "Take a backup of this database first. Continue?",
                "Multi-base Sync", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Exclamation)
                != ZendeRix.Constants.MessageBoxResult.Yes) return;
            // The user must confirm before the request is sent, and the result line says so when
            // they don't.
            if (!await SyncDB.ConfirmSyncPasswordIfRequiredAsync()) { ReloadResult = "Not started: the sync password was not confirmed."; return; }
            IsBusy = true;
            try
            {
                var err = await CloudSyncV2.RequestReloadAsync();
                // A null reply clears the result. A reply starting "__ok__" is a success: the
                // prefix's 6 characters are cut, so "__ok__X" shows as "✓ X". Anything else counts
                // as an error.
                ReloadResult = err == null ? "" : err.StartsWith("__ok__") ? "✓ " + err[6..] : "Not started: " + err;
            }
            catch (Exception ex) { ReloadResult = "Not started: " + ex.Message; }
            finally { IsBusy = false; }
        }

        /// <summary>Checks whether this company's licence allows multi-base sync, and explains what to do if not.</summary>
        [RelayCommand]
        public async Task CheckPermissionAsync()
        {
            if (IsChecking) return;
            IsChecking = true;
            PermissionResult = "Checking…";
            try
            {
                var err = await CloudSyncV2.CheckPermissionAsync();
                // An error is final only when V2 is off. On V2 the licence counts as allowed, and
                // an error or local problem is shown under the success line.
                if (err != null && !CloudSyncV2.OnV2) PermissionResult = err;
                else
                {
                    var local = err ?? CloudSyncV2.LocalProblem();
                    PermissionResult = "✓ Multi-base sync is allowed for this licence. The Multi-base Sync card is below." + (local != null ? "\n" + local : "");
                    IsAvailable = true;
                    // Reloads the card so the newly available setup appears. This works because
                    // `IsChecking`, not `IsBusy`, is set here.
                    await LoadAsync();
                }
            }
            catch (Exception ex) { PermissionResult = "Couldn't check: " + ex.Message; }
            finally { IsChecking = false; }
        }

        /// <summary>
        /// Offers the company's outlets known to the cloud: outlets held by an active location are removed, the others
        /// are added (or replaced with the cloud's name), then the list is put in id order.
        /// </summary>
        private void AddCompanyOutlets(HashSet<int> chosen)
        {
            // Outlets held by locations that are not retired. Ids that don't parse become 0.
            var held = new HashSet<int>(Bases
                .Where(b => !b.Retired)
                .SelectMany(b => b.Outlets.Split(", ", StringSplitOptions.RemoveEmptyEntries))
                .Select(x => int.TryParse(x, out var v) ? v : 0));
            var company = CloudSyncV2.CompanyOutlets;
            // With no cloud outlets known, the local list is left exactly as it is.
            if (company.Count == 0) return;

            // Copied with ToList first, because removing items while enumerating the same
            // collection would throw.
            foreach (var x in Outlets.Where(x => held.Contains(x.Id)).ToList()) Outlets.Remove(x);
            foreach (var (id, code, name) in company)
            {
                if (held.Contains(id)) continue;
                // An outlet already listed is replaced so that the cloud's name wins. Only outlets
                // new to the list get the "from the cloud" tag.
                var old = Outlets.FirstOrDefault(x => x.Id == id);
                if (old != null) Outlets.Remove(old);
                Outlets.Add(new OutletChoice { Id = id, Name = $"{name} ({code})" + (old == null ? "  · from the cloud" : ""), IsSelected = chosen.Contains(id) });
            }
            // The collection has no in-place sort, so it is cleared and refilled in id order.
            var ordered = Outlets.OrderBy(x => x.Id).ToList();
            Outlets.Clear();
            foreach (var x in ordered) Outlets.Add(x);
        }

        /// <summary>
        /// Builds three status lines (ID lane, master-code counters, licence and device), then adds
        /// the download position and any pending rebuild from `sync_state`.
        /// </summary>
        private static async Task<List<string>> DetailLinesAsync(LaneStatus st)
        {
            var lines = new List<string>
            {
                st.ServerWide
                    ? $"✓ Server ID lane {st.ServerIncrement}/{st.ServerOffset}: every program writing to this server numbers in this base's lane"
                    : $"✓ PelbeVan numbers new rows in lane {Lanes}/{st.Slot} (the server-wide lane is off: other programs writing here don't)",
                st.CountersOk
                    ? "✓ Item codes, account numbers and other master codes carry this location's code (" + st.Code + "-…)"
                    : "! " + string.Join("; ", st.CountersBelowRange),
                CloudSyncV2.OnV2 ? (CloudSyncV2.HasDevice ? "✓ Multi-base sync is allowed for this licence and this PC is registered"
                                                          : "! Multi-base sync is allowed, this PC isn't registered yet")
                                 : "! Multi-base sync is not switched on for this licence: nothing is exchanged until it is"
            };
            // Missing keys read as empty strings, so the line falls back to a dash and leaves out
            // the reload part.
            var pullSeq = await State("pull_seq");
            var snap = await State("down_snapshot_at");
            var stock = await State("derived_stock");
            var acc = await State("derived_accounts");
            lines.Add("Downloaded up to change " + (pullSeq.Length > 0 ? pullSeq : "—") + (snap.Length > 0 ? "   ·   last full reload " + snap : ""));
            // Shown when the stock flag is exactly "1" or the accounts entry holds any text.
            if (stock == "1" || acc.Length > 0) lines.Add("Balances / stock are being brought up to date");
            return lines;
        }

        /// <summary>
        /// Reads one `sync_state` value. Any error, including a missing table, gives an empty
        /// string.
        /// </summary>
        private static async Task<string> State(string key)
        {
            // Backslashes are doubled first, then single quotes, so a key like a'b becomes a''b
            // inside the literal.
            var safeKey = (key ?? "").Replace("\\", "\\\\").Replace("'", "''");
            try { return (await PelbeVanDb.MySQLStringAsync("SELECT `v` FROM `sync_state` WHERE `k` = '" + safeKey + "'", "")).Trim(); }
            catch { return ""; }
        }

        /// <summary>
        /// Replaces `Bases` with the cloud's list and sets `BasesNote` for the unreachable and
        /// empty cases.
        /// </summary>
        private async Task LoadBasesAsync(LaneStatus st)
        {
            Bases.Clear();
            BasesNote = "";
            JsonElement? result;
            // An exception is handled like a reply that isn't an array.
            try { result = await CloudSyncV2.ListBasesAsync(); } catch { result = null; }
            if (result is not JsonElement el || el.ValueKind != JsonValueKind.Array)
            {
                BasesNote = CloudSyncV2.OnV2 ? "The cloud couldn't be reached to list the other locations." : "The other locations are listed here once multi-base sync is switched on for this licence.";
                return;
            }
            foreach (var b in el.EnumerateArray())
            {
                // `GetProperty` throws if slot, code, label or outlets is missing. LoadAsync's
                // catch then shows it in `Message`.
                var slot = b.GetProperty("slot").GetInt32();
                Bases.Add(new BaseRow
                {
                    Slot = slot,
                    Code = b.GetProperty("code").GetString() ?? "",
                    Label = b.GetProperty("label").GetString() ?? "",
                    Outlets = string.Join(", ", b.GetProperty("outlets").EnumerateArray().Select(o => o.GetRawText())),
                    LastPush = b.TryGetProperty("last_push", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString()! : "",
                    LastPull = b.TryGetProperty("last_pull", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString()! : "",
                    IsThis = st.IsMultiBase && slot == st.Slot,
                    Retired = b.TryGetProperty("retired", out var r) && r.ValueKind == JsonValueKind.True,
                });
            }
            // Shown for an empty array. `HubSaysMultiBase` picks between the restarted-company
            // note and the nobody-synced-yet note.
            if (Bases.Count == 0)
                BasesNote = CloudSyncV2.HubSaysMultiBase
                    ? "The company was restarted from one location's database. Each location sets itself up again here (Save); a new PC downloads the company first."
                    : "No location has synced as a base yet.";
        }

        /// <summary>Whether the settings are complete enough to save; safe to check without any network.</summary>
        internal string? Validate(IReadOnlyCollection<LaneStatus>? _ = null)
        {
            if (!CloudSyncV2.OnV2) return "Multi-base sync is not switched on for this licence. Use Check Multi-base Sync Permission in the Sync card.";
            if (!CloudSyncV2.HasDevice) return "This PC isn't registered with the cloud yet. Check the internet and try again.";
            var code = (Code ?? "").Trim().ToUpperInvariant();
            // The code is trimmed and upper-cased first, so "br2" passes as BR2 while "BR-2" or an
            // 11-character code fails.
            if (code.Length < 1 || code.Length > 10 || !code.All(char.IsAsciiLetterOrDigit))
                return "The code must be 1–10 letters or digits, e.g. BR2.";
            if (Outlets.Count == 0)
                return "No outlet is free for this location: every outlet of the company already belongs to another location. " +
                       "Create this location's outlet at an existing location (More ▸ Outlet Management), wait a minute for it to " +
                       "sync up, then press Refresh here.";
            if (!Outlets.Any(o => o.IsSelected)) return "Tick the outlet(s) this location works as.";
            // A clash is checked, ignoring case, against every other listed location, retired ones
            // included.
            var taken = Bases.FirstOrDefault(b => !b.IsThis && string.Equals(b.Code, code, StringComparison.OrdinalIgnoreCase));
            if (taken != null) return $"Code {code} is already used by {taken.Label} (slot {taken.Slot}).";
            if (IsCloudCopy)
            {
                // Only one server may hold the hub slot.
                if (Bases.Any(b => !b.IsThis && b.Slot == HubSlot)) return "Another server is already the cloud copy.";
            }
            // Finds the first ticked outlet already held by another active location.
            // FirstOrDefault gives 0 when there is none, and 0 means no clash.
            var mine = Outlets.Where(o => o.IsSelected).Select(o => o.Id).FirstOrDefault(id =>
                Bases.Any(b => !b.IsThis && !b.Retired && b.Outlets.Split(", ", StringSplitOptions.None).Contains(id.ToString())));
            if (mine != 0) return $"Outlet {mine} already belongs to another location.";
            return null;
        }

        /// <summary>
        /// Refreshes the cloud state, validates, confirms with the user, claims the slot,
        /// configures the lanes, and always reloads at the end unless it returns early.
        /// </summary>
        [RelayCommand]
        public async Task SaveAsync()
        {
            if (IsBusy) return;
            Message = "";
            IsBusy = true;
            string? problem;
            // The refresh runs before Validate so that the OnV2 and HasDevice flags are current.
            // `IsBusy` is cleared before the dialogs below.
            try { problem = await CloudSyncV2.RefreshNowAsync(); }
            catch (Exception ex) { problem = "Couldn't check multi-base sync: " + ex.Message; }
            finally { IsBusy = false; }
            // A refresh problem takes precedence; Validate runs only when the refresh returned
            // null.
            problem ??= Validate();
            if (problem != null) { Message = problem; return; }

            var c = Code.Trim().ToUpperInvariant();
            var outletIds = Outlets.Where(o => o.IsSelected).Select(o => o.Id).ToList();
            // Restoring means this database is a base, not the hub, and the cloud lists locations
            // but none of them is this one, e.g. after the company restarted elsewhere.
            var restoring = IsMultiBase && !IsCloudCopy && Bases.Count > 0 && !Bases.Any(b => b.IsThis);
            // Joining means a new or restoring non-hub database while another active location
            // exists. Such a location drops its pending changes after the claim.
            var joining = (!IsMultiBase || restoring) && !IsCloudCopy && Bases.Any(b => !b.IsThis && !b.Retired);
            if (restoring)
            {
                var continued = await MessageBox2.GetService().ShowMD(
                    $"The cloud no longer lists this location ({c}): the company was restarted from another database.\n\n" +
                    $"Set it up again? Changes made here since are NOT uploaded, and on its next sync this database is REPLACED by the " +
                    $"company copy on the cloud. Keep a backup of it first.",
                    "Multi-base sync", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Exclamation);
                if (continued != ZendeRix.Constants.MessageBoxResult.Yes) return;
            }
            // A restoring database is already a base, so it sees only the restore prompt and not
            // this first-setup prompt.
            if (!IsMultiBase)
            {
                var ok = await MessageBox2.GetService().ShowMD(
                    $"Make this database location {c} of a multi-base company?\n\n" +
                    $"• The cloud gives this location its own slot (ID lane) now; no other location can get the same one.\n" +
                    $"• New records here will be numbered in that lane, every {Lanes}th number.\n" +
                    $"• Receipts, journals and other vouchers made on PCs without their own series will be numbered {c}-….\n" +
                    $"• Item codes, account numbers and other master codes made here carry {c}-….\n" +
                    (joining ? $"• Changes made in this database before now are NOT uploaded: the company copy replaces them.\n" : "") +
                    $"• Slot and code can't be changed later.\n" +
                    $"• On its first sync this database is REPLACED by the company copy on the cloud. Keep a backup / archive of it first.\n\n" +
                    $"Every location of the company needs its own code. Continue?",
                    "Multi-base sync", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Exclamation);
                if (ok != ZendeRix.Constants.MessageBoxResult.Yes) return;
            }
            if (!await SyncDB.ConfirmSyncPasswordIfRequiredAsync()) { Message = "Not saved: the sync password was not confirmed."; return; }
            IsBusy = true;
            try
            {
                var (claimed, msg) = await CloudSyncV2.ClaimSlotAsync(
                    c, Label ?? "", outletIds, IsCloudCopy, IsMultiBase ? Slot : 0);
                // A claimed slot of 0 means the cloud refused, and `msg` says why.
                if (claimed == 0) { Message = "Not saved: " + msg; return; }
                // A base that comes back with a different slot stops before any local
                // configuration is written.
                if (IsMultiBase && claimed != Slot)
                { Message = $"Not saved: this database is slot {Slot}, but the cloud has this server as slot {claimed}. Call PelbeVan support."; return; }

                // A location joining the company drops its changes from before setup instead of uploading them.
                var dropped = joining ? await CloudSyncV2.DiscardPendingForNewLocationAsync() : 0L;
                // The server-wide lane is passed on only when the user asked for it and the
                // claimed slot isn't the hub slot.
                var r = await PelbeVanBaseLanes.ConfigureAsync(claimed, c, Label ?? "", ServerWide && claimed != HubSlot, outletIds);
                Message = r.Message + (dropped > 0 ? $" {dropped:N0} unsent change(s) from before setup were dropped." : "");
            }
            catch (Exception ex) { Message = "Not saved: " + ex.Message; }
            finally { IsBusy = false; }
            // Runs after `finally`, so `IsBusy` is already false and the reload actually happens.
            await LoadAsync();
        }

        /// <summary>
        /// `CanReload` depends on `IsMultiBase` too, but only `CanSetUp` carries the notify
        /// attribute, so the change is raised here.
        /// </summary>
        partial void OnIsMultiBaseChanged(bool value) => OnPropertyChanged(nameof(CanReload));

        /// <summary>
        /// Turning on the cloud copy switches the server-wide lane off. Turning it off leaves
        /// `ServerWide` as it is.
        /// </summary>
        partial void OnIsCloudCopyChanged(bool value) { if (value) ServerWide = false; }
    }
}
