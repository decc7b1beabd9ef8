using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace ZendeRix.cs;

/// <summary>
/// Uploaded files (item pictures, job card photos, attachments) live in a local working folder on each PC and are
/// mirrored through one shared folder that every PC reaches the way it reaches any plain network folder. A background
/// patrol copies any file found on only one side across to the other, and never overwrites. A file saved on one PC
/// therefore reaches everyone within a couple of minutes, with no transfer step.
///
///   shareRoot\staff\   staff, customer &amp; job card documents
///   shareRoot\pics\    ItemImageSync.PicsFolder
///
/// There is one share root only (one folder for everything). The host is simply another machine with the folder
/// shared, and every user must be able to read AND write it.
/// </summary>
public static class LanFileServer
{
    public enum Kind { ItemPictures, JobcardPhotos }

    /// <summary>Names inside the share root — fixed, so every registered PC looks in the same place.</summary>
    public const string DefaultShareName = "PelbeVanFiles";

    /// <summary>The folder shared when the user does not pick one.</summary>
    public const string DefaultHostFolder = @"C:\PelbeVanFiles";

    /// <summary>Largest file the sync copies (50 MB).</summary>
    private const long MaxBytes = 52428800L;

    /// <summary>
    /// 0 or 1, switched with Interlocked.Exchange so the background loop starts once.
    /// </summary>
    private static int _started;
    private static int _expenseMigrated;

    /// <summary>True when the file server is switched on in settings and a share root is set.</summary>
    public static bool Enabled => ZendeRix.Models.SettingsModel._PelbevanSet.FileServerEnabled && ShareRoot.Length > 0;

    /// <summary>The configured share root, trimmed.</summary>
    public static string ShareRoot => (ZendeRix.Models.SettingsModel._PelbevanSet.FileServerShareRoot ?? "").Trim();

    /// <summary>The UNC path this PC's share would have.</summary>
    public static string SuggestedUnc => @"\\" + Environment.MachineName + @"\PelbeVanFiles";

    /// <summary>
    /// Share is relative to the share root and may contain a backslash, as "Files\Inventory" does.
    /// </summary>
    public sealed record Root(string Label, string Share, string Local, bool Recursive);

    /// <summary>
    /// The folders that get shared. Order matters only for display. A recursive root also carries its
    /// subfolders; the other roots sync only the files directly inside them.
    /// </summary>
    public static IReadOnlyList<Root> Roots() => new[]
    {
        new Root("Staff, customer & job card documents", "staff",
                 System.IO.Path.Combine(Directory.GetCurrentDirectory(), "pics", "staff"), false),
        new Root("Expense attachments", "expence", ExpenseAttachmentsFolder, false),
        new Root("Purchase & order attachments", @"Files\Inventory",
                 System.IO.Path.Combine(Directory.GetCurrentDirectory(), "Files", "Inventory"), true),
        new Root("Transport proofs of delivery", "TransportPOD",
                 System.IO.Path.Combine(Directory.GetCurrentDirectory(), "TransportPOD"), false),
        new Root("Trip & vehicle documents", "transport",
                 System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                 "PelbeVan", "transport"), true),
        new Root("Item pictures", "pics", ItemImageSync.PicsFolder, false),
    };

    /// <summary>
    /// The user's expense-attachments folder (%LOCALAPPDATA%\PelbeVan\expence). It is a physical folder, not an alias or
    /// junction, and needs no admin rights.
    /// </summary>
    public static string ExpenseAttachmentsFolder =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "expence");

    /// <summary>The folder to write an expense attachment into. It is created first, and once per process the files
    /// from the older locations are brought over.</summary>
    public static string EnsureExpenseAttachmentsFolder()
    {
        var dir = ExpenseAttachmentsFolder;
        Directory.CreateDirectory(dir);
        // Migration runs at most once per process, even when several threads call this at the same
        // time.
        if (Interlocked.Exchange(ref _expenseMigrated, 1) == 0)
        {
            // The older per-user location is moved and then removed. The working-directory
            // location below is only copied and stays as it is.
            BringExpenseFiles(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan", "pics", "expence"),
                dir, true);
            BringExpenseFiles(System.IO.Path.Combine(Directory.GetCurrentDirectory(), "pics", "expence"), dir, false);
        }
        return dir;
    }

    /// <summary>
    /// Copies (or moves) expense-attachment files from an old pics\expence location into the expense-attachments
    /// folder. Merges and never replaces files already there. After a move, the source folder is removed once it
    /// is empty. Safe to run on every path.
    /// </summary>
    private static void BringExpenseFiles(string from, string dest, bool move)
    {
        try
        {
            // A source that resolves to the destination is skipped. Otherwise a move could delete
            // the destination folder once it was found empty.
            if (!Directory.Exists(from)
                || string.Equals(System.IO.Path.GetFullPath(from).TrimEnd('\\'),
                    System.IO.Path.GetFullPath(dest).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return;
            foreach (var file in Directory.EnumerateFiles(from))
            {
                var fileName = System.IO.Path.GetFileName(file);
                var to = System.IO.Path.Combine(dest, fileName);
                // Existing destination files are never replaced, so a skipped file stays only in
                // the old location.
                if (!Syncable(fileName) || File.Exists(to)) continue;
                try
                {
                    if (move) File.Move(file, to);
                    else File.Copy(file, to);
                }
                catch { /* skip a locked/odd file */ }
            }
            // The source folder is removed only when nothing is left in it. Files skipped because
            // the name already exists at the destination keep it in place.
            if (move && !Directory.EnumerateFileSystemEntries(from).Any())
                Directory.Delete(from);
        }
        catch (Exception ex) { MessageBox2.GetService().Debug("Expense attachments move: " + ex.Message); }
    }

    /// <summary>
    /// ItemPictures maps to the "pics" root, and every other kind maps to "staff".
    /// </summary>
    private static Root RootOf(Kind k) => Roots().First(r => r.Share == (k == Kind.ItemPictures ? "pics" : "staff"));

    private static string Norm(string p) => p.Replace('/', '\\');

    /// <summary>
    /// Maps an absolute path under any syncable folder onto (root, relative name). A match on the share NAME alone
    /// counts only if no root's local folder matched — e.g. a user's own C:\Users\x\...\staffimages must not be
    /// treated as ours just because the folder is also named staffimages.
    /// </summary>
    private static (Root root, string rel)? FindRoot(string stored)
    {
        var p = Norm(stored.Trim());
        var roots = Roots();
        foreach (var r in roots)
        {
            // The trailing backslash stops "C:\app\pics2\a.jpg" from matching a root at
            // "C:\app\pics". The length check rejects the root folder itself.
            var pre = r.Local.TrimEnd('\\') + "\\";
            if (p.StartsWith(pre, StringComparison.OrdinalIgnoreCase) && p.Length > pre.Length)
            {
                var rel = p[pre.Length..];
                // A non-recursive root accepts only direct children. A deeper path falls through
                // and is tried against the remaining roots.
                if (r.Recursive || !rel.Contains('\\')) return (r, rel);
            }
        }
        // Fallback match on the share folder name. With the leading backslash added,
        // "\\PC\PelbeVanFiles\staff\x.pdf" becomes "\PC\PelbeVanFiles\staff\x.pdf", "\staff\" is found
        // and rel is "x.pdf". LastIndexOf picks the deepest occurrence when the name appears more
        // than once.
        var s = "\\" + p.TrimStart('\\');
        foreach (var r in roots)
        {
            // Trimming and re-wrapping turns a nested share such as "Files\Inventory" into
            // "\Files\Inventory\", so only whole folder names match.
            var share = "\\" + r.Share.Trim('\\') + "\\";
            var i = s.LastIndexOf(share, StringComparison.OrdinalIgnoreCase);
            if (i < 0) continue;
            var rel = s[(i + share.Length)..];
            if (rel.Length > 0 && (r.Recursive || !rel.Contains('\\'))) return (r, rel);
        }
        return null;
    }

    /// <summary>True for the files we sync. Everything else (probe files, Explorer's Thumbs.db and desktop.ini,
    /// in-flight copies) is left where it is and never shipped.</summary>
    private static bool Syncable(string name)
    {
        var len = name.Length;
        if (len == 0 || len > 200) return false;
        if (name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return false;
        // Never ship the folder-write probe that a PC drops while it verifies the share (it writes and then deletes
        // `.pelbevan_probe…tmp`).
        if (name.StartsWith(".pelbevan_probe", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return false;
        if (name.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) return false;  // an in-flight copy (ours or theirs)
        if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) return false;   // a connectivity probe from Test
        return true;
    }

    /// <summary>True for a relative, non-rooted name whose every segment is a real, syncable name (no empty, "." or ".." parts).</summary>
    private static bool SafeRel(string rel)
    {
        // A rooted name is refused because Path.Combine would drop the root and return the rooted
        // name on its own.
        if (rel.Length == 0 || Path.IsPathRooted(rel)) return false;
        rel = Norm(rel);
        // A name that passes has no empty, "." or ".." segments, so combining it with a root
        // cannot climb out of that root. The probe, Thumbs.db and .part names are rejected in
        // every segment.
        return rel.Split('\\').All(seg => seg.Length > 0 && seg != "." && seg != ".." && Syncable(seg));
    }

    // ---- Connectivity -------------------------------------------------------

    /// <summary>
    /// Checks that the file server folder can be reached, then writes, reads back and removes a file in it. These are
    /// the same two things a sync does first. Nothing is changed; <see cref="CreateShareOnThisPcAsync"/> does the sharing.
    /// </summary>
    public static async Task<Outcome> TestAsync(string path)
    {
        path = (path ?? "").Trim();
        if (path.Length == 0) return new Outcome(false, "Step 1 first: choose or create the shared folder.");
        // Off the UI thread: the caller is synchronous, and a stalled share must not freeze the app.
        var work = Task.Run(() => Test(path));
        // After 20 seconds the caller gets an answer. The test keeps running in the background and
        // its result is dropped.
        if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(20))) != work)
            return new Outcome(false, $"No answer from {path} after 20 seconds. Is the file server PC switched on and on this network?");
        return await work;
    }

    private static Outcome Test(string path)
    {
        try
        {
            if (!Directory.Exists(path))
                return new Outcome(false,
                    $"Cannot reach {path}.\nCheck the PC hosting it is on, the path is spelled right, and this PC may open it (try it in File Explorer).");
            // The ".pelbevan_probe" prefix and ".tmp" suffix are both filtered by Syncable, so a
            // patrol running meanwhile on any PC never copies the probe.
            var probe = Path.Combine(path, $".pelbevan_probe_{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(probe, "pelbevan");
                var ok = File.ReadAllText(probe) == "pelbevan";
                File.Delete(probe);
                return ok
                    ? new Outcome(true, "Connected — " + path + " can be read and written from this PC.")
                    : new Outcome(false, $"{path} opened but a test file could not be read back.");
            }
            catch (Exception ex)
            {
                // The folder exists, so any failure here is reported as missing write permission,
                // not as an unreachable share.
                return new Outcome(false, $"{path} is reachable but this PC cannot write to it ({ex.Message}).\nGive Windows users 'Change' permission on the share and on the folder.");
            }
        }
        catch (Exception ex)
        {
            return new Outcome(false, "Cannot reach " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Shares a folder on THIS PC as the file server. It creates the folder, an SMB share granting Everyone full
    /// access, and an NTFS rule letting Everyone modify it (a share alone can still be read-only in Explorer).
    /// All of this runs in one elevated PowerShell, so UAC is approved once and not per step. The result is then
    /// checked the same way every other PC would check it. Returns the UNC path on success.
    /// </summary>
    public static async Task<Outcome> CreateShareOnThisPcAsync(string folder)
    {
        folder = (folder ?? "").Trim().TrimEnd('\\');
        if (folder.Length == 0) folder = DefaultHostFolder;
        // A UNC path is refused because only a folder on this PC can be shared from here.
        if (!Path.IsPathRooted(folder) || folder.StartsWith(@"\\"))
            return new Outcome(false, "Choose a folder on this PC, like C:\\PelbeVanFiles.");

        // The share name is fixed in code, and the folder reaches the script only as a quoted PowerShell literal.
        // The SID-to-account translation keeps this working on non-English Windows, where "Everyone" is spelled
        // differently.
        var ps = $@"
$ErrorActionPreference = 'Stop'
try {{
  $p = '{EscapePowerShellQuotes(folder)}'; $n = '{DefaultShareName}'
  New-Item -ItemType Directory -Force -Path $p | Out-Null
  & icacls.exe $p /grant '*S-1-1-0:(OI)(CI)M' | Out-Null
  $everyone = ([Security.Principal.SecurityIdentifier]'S-1-1-0').Translate([Security.Principal.NTAccount]).Value
  $s = Get-SmbShare -Name $n -ErrorAction SilentlyContinue
  if ($s -and ($s.Path.TrimEnd('\') -ine $p.TrimEnd('\'))) {{ exit 2 }}
  if (-not $s) {{ New-SmbShare -Name $n -Path $p -FullAccess $everyone | Out-Null }}
  exit 0
}} catch {{ exit 1 }}";

        try
        {
            var code = await RunElevatedPowerShellAsync(ps);
            // Exit codes come from the script: 2 means a share with this name already points to
            // another folder, and 1 means any step threw.
            if (code == 2)
                return new Outcome(false,
                    $"A shared folder named '{DefaultShareName}' already exists on this PC but points somewhere else. Remove it in Windows (Computer Management ▸ Shared Folders) or use the folder it points to.");
            if (code != 0)
                return new Outcome(false, "Windows could not create the shared folder. Share the folder yourself in File Explorer (right-click ▸ Properties ▸ Sharing), then use 'Connect to another PC' with its path.");
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            return new Outcome(false, "Cancelled — Windows needs administrator approval to share a folder.");
        }
        catch (Exception ex)
        {
            return new Outcome(false, "Could not start the sharing step: " + ex.Message);
        }

        // Checked through the UNC path, the same way other PCs reach it, not through the local
        // folder.
        var unc = SuggestedUnc;
        var check = await TestAsync(unc);
        return check.Ok
            ? new Outcome(true, unc)
            : new Outcome(false, $"The folder was shared, but this PC cannot open {unc} yet.\n{check.Message}");
    }

    /// <summary>Runs a PowerShell script elevated (UAC). Returns the exit code, -1 if the launch fails, or -2 on timeout.</summary>
    internal static Task<int> RunElevatedPowerShellAsync(string script)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
        // produces, so the script needs no command-line quoting.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        return Task.Run(() =>
        {
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + encoded)
            { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi);
            if (p == null) return -1;
            // Waits up to 90 seconds, which includes the time the user spends on the UAC prompt.
            return p.WaitForExit(90_000) ? p.ExitCode : -2;
        });
    }

    /// <summary>Doubles single quotes, typographic ones included, for embedding a value in a PowerShell string literal.</summary>
    internal static string EscapePowerShellQuotes(string s) => s.Replace("'", "''")
        .Replace("\u2018", "\u2018\u2018").Replace("\u2019", "\u2019\u2019")
        .Replace("\u201A", "\u201A\u201A").Replace("\u201B", "\u201B\u201B");

    // ---- Sync ---------------------------------------------------------------

    public sealed record Outcome(bool Ok, string Message);
    /// <summary>
    /// A sync skipped because another is running reports Ok with zero counts.
    /// </summary>
    public sealed record SyncResult(bool Ok, int Uploaded, int Downloaded, string Message);

    /// <summary>How often the safety-net pass runs. The watcher catches changes within seconds; this pass only covers events that were missed.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);
    public static string LastStatus { get; private set; } = "";

    /// <summary>
    /// One sync at a time within this process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly object WatchLock = new();
    private static FileSystemWatcher? _watcher;
    private static string _watchedRoot = "";
    private static int _syncQueued;
    private const string BusyMessage = "A sync is already running.";

    /// <summary>
    /// If the configured file server is online, copies any file present on only one side across to the other
    /// (never overwriting). Returns at once when the feature is off or the server cannot be reached. If a sync is
    /// already running, it reports that and does not treat it as an error.
    /// </summary>
    public static async Task<SyncResult> SyncAsync(CancellationToken ct = default)
    {
        if (!Enabled)
        {
            // Switching the feature off also drops the watcher.
            StopShareWatcher();
            return new SyncResult(false, 0, 0, "File server is off.");
        }
        // Called on every sync, so the watcher follows a changed share root and is rebuilt after a
        // watcher error.
        EnsureShareWatcher();
        // Does not wait. A busy gate returns Ok with BusyMessage, which QueueSync matches to retry
        // later.
        if (!await Gate.WaitAsync(0, ct)) return new SyncResult(true, 0, 0, BusyMessage);
        try
        {
            var r = await Task.Run(() => SyncCore(ct), ct);
            LastStatus = r.Ok ? $"Last sync {DateTime.Now:HH:mm} — {r.Uploaded} sent, {r.Downloaded} received" : $"{DateTime.Now:HH:mm} — {r.Message}";
            return r;
        }
        catch (OperationCanceledException) { throw; }  // caller is leaving — report nothing
        catch (Exception ex) { LastStatus = $"{DateTime.Now:HH:mm} — sync failed: {ex.Message}"; return new SyncResult(false, 0, 0, ex.Message); }
        finally { Gate.Release(); }
    }

    private static SyncResult SyncCore(CancellationToken ct)
    {
        var shareRoot = ShareRoot;
        // An unreachable share makes the whole pass a failed result, and no root is touched.
        if (!Directory.Exists(shareRoot)) return new SyncResult(false, 0, 0, "Cannot reach " + shareRoot + ".");
        int up = 0, down = 0;
        foreach (var r in Roots())
        {
            ct.ThrowIfCancellationRequested();
            // One failing root is logged and the others still sync. Cancellation is rethrown and
            // stops the whole pass.
            try { MirrorRoot(r, shareRoot, ref up, ref down, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { MessageBox2.GetService().Debug("LanFileServer " + r.Label + ": " + ex.Message); }
        }
        return new SyncResult(true, up, down, "OK");
    }

    /// <summary>Unified patrol: copies only files that exist on ONE side. Never overwrites. Deletes via explicit delete operations.</summary>
    private static void MirrorRoot(Root r, string shareRoot, ref int up, ref int down, CancellationToken ct)
    {
        // Case-insensitive sets, so "A.JPG" and "a.jpg" count as the same file, as they do in
        // Windows folders.
        HashSet<string> List(string dir, SearchOption opt)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(dir)) return set;
            foreach (var f in Directory.EnumerateFiles(dir, "*", opt))
            {
                // For a recursive root this gives names such as "sub\x.pdf", and the same name is
                // used on both sides.
                var rel = Path.GetRelativePath(dir, f);
                if (SafeRel(rel)) set.Add(rel);
            }
            return set;
        }

        var local = r.Local;
        var share = Path.Combine(shareRoot, r.Share);
        var opt = r.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        var localFiles = List(local, opt);
        var remoteFiles = List(share, opt);

        if (localFiles.Count == 0 && remoteFiles.Count == 0) return;

        foreach (var rel in localFiles)
        {
            ct.ThrowIfCancellationRequested();
            // A file present on both sides is never compared, so an edit to an existing file does
            // not travel. A file deleted on only one side comes back on the next pass, which is
            // why DeleteFileAsync removes the share copy as well.
            if (!remoteFiles.Contains(rel))  // Not stored on server → Upload.
            {
                if (CopyAtomic(Path.Combine(local, rel), Path.Combine(share, rel))) up++;
            }
        }

        foreach (var rel in remoteFiles)
        {
            ct.ThrowIfCancellationRequested();
            if (!localFiles.Contains(rel))  // Only on server → Download.
            {
                if (CopyAtomic(Path.Combine(share, rel), Path.Combine(local, rel))) down++;
            }
        }
    }

    /// <summary>Watches the share tree and queues a patrol run on any create/rename (never delete or modify).</summary>
    private static void EnsureShareWatcher()
    {
        var root = Enabled ? ShareRoot : "";
        lock (WatchLock)
        {
            // The same root is already watched, so nothing changes.
            if (_watcher != null && string.Equals(_watchedRoot, root, StringComparison.OrdinalIgnoreCase)) return;
            StopShareWatcherLocked();
            if (root.Length == 0) return;
            try
            {
                // With the share offline there is no watcher. The two-minute pass keeps running
                // and the next sync tries again.
                if (!Directory.Exists(root)) return;
                // Only file-name changes are watched. Creates and renames are handled, and deletes
                // and content changes are ignored.
                var w = new FileSystemWatcher(root)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName,
                    InternalBufferSize = 64 * 1024,
                };
                w.Created += OnShareChanged;
                w.Renamed += OnShareChanged;
                // On a watcher error, such as a buffer overflow or a lost connection, the watcher
                // is dropped and a sync is queued. That sync builds a new watcher.
                w.Error += (_, _) => { StopShareWatcher(); QueueSync(); };
                w.EnableRaisingEvents = true;
                // Stored only after EnableRaisingEvents succeeded, so a failed start leaves no
                // half-set watcher.
                _watcher = w; _watchedRoot = root;
            }
            catch { StopShareWatcherLocked(); /* share offline — the safety-net timer covers it */ }
        }
    }

    /// <summary>Stops the watcher.</summary>
    private static void StopShareWatcher()
    {
        lock (WatchLock) StopShareWatcherLocked();
    }

    /// <summary>Stops the watcher. Caller holds <see cref="WatchLock"/>.</summary>
    private static void StopShareWatcherLocked()
    {
        try { _watcher?.Dispose(); } catch { }
        _watcher = null;
        _watchedRoot = "";
    }

    /// <summary>Queues a patrol run when a syncable file appears on the share.</summary>
    private static void OnShareChanged(object sender, FileSystemEventArgs e)
    {
        // A .part create is ignored, but the final rename into place carries the real name, so
        // this PC's own copies also queue a run.
        if (Syncable(Path.GetFileName(e.FullPath))) QueueSync();
    }

    /// <summary>One combined patrol run a few seconds after the change, so a batch of uploads becomes one run.</summary>
    public static void QueueSync()
    {
        // Only one queued run at a time, because the exchange returns 1 when a run is already
        // pending.
        if (!Enabled || Interlocked.Exchange(ref _syncQueued, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                // The flag is cleared before the run starts, so changes arriving during the run
                // queue another one.
                Interlocked.Exchange(ref _syncQueued, 0);
                // While another run holds the gate, retry every 5 seconds (up to 20 times). New changes re-queue via the watcher.
                for (var patrol = 0; patrol < 20; patrol++)
                {
                    var r = await SyncAsync().ConfigureAwait(false);
                    // Only a busy gate retries, so the longest wait is 20 × 5 seconds = 100
                    // seconds. Any other result, failures included, ends the loop.
                    if (r.Message != BusyMessage) break;
                    await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                }
            }
            catch { Interlocked.Exchange(ref _syncQueued, 0); /* best-effort */ }
        });
    }

    /// <summary>
    /// Starts the background patrol, once per process. It waits 20 seconds, then syncs every <see cref="Interval"/>.
    /// While the file server is off, it keeps the share watcher stopped.
    /// </summary>
    public static void StartBackground()
    {
        // The background loop starts once per process, however often this is called.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // Wait before the FIRST patrol too.
            await Task.Delay(TimeSpan.FromSeconds(20)).ConfigureAwait(false);
            while (true)
            {
                try
                {
                    // Checked on every round, so switching the feature on or off takes effect
                    // without a restart.
                    if (Enabled)
                        await SyncAsync().ConfigureAwait(false);
                    else
                        StopShareWatcher();
                }
                catch { /* best-effort — keep patrolling */ }
                await Task.Delay(Interval).ConfigureAwait(false);
            }
        });
    }

    /// <summary>Copies a just-saved local file to the file server so other computers see it straight away. Does nothing when the file server isn't enabled.</summary>
    public static Task<bool> PushFileAsync(string localPath)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(localPath)) return Task.FromResult(false);
        return Task.Run(() =>
        {
            try
            {
                if (!File.Exists(localPath)) return false;
                // Only paths under a known root, with a safe relative name, are pushed.
                if (FindRoot(localPath) is not { } hit || !SafeRel(hit.rel)) return false;

                var shareRoot = ShareRoot;
                if (!Directory.Exists(shareRoot)) return false;
                var dst = Path.Combine(shareRoot, hit.root.Share, hit.rel);
                // A file already on the share counts as pushed and is never overwritten.
                return File.Exists(dst) || CopyAtomic(localPath, dst);
            }
            catch { return false; }
        });
    }

    /// <summary>Removes a file from the file server. It uses the same path <see cref="PushFileAsync"/> writes, so a deleted picture doesn't keep coming back from the share.</summary>
    public static Task DeleteFileAsync(string localPath)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(localPath)) return Task.CompletedTask;
        return Task.Run(() =>
        {
            try
            {
                // A path outside every root deletes nothing on the share.
                if (FindRoot(localPath) is not { } hit || !SafeRel(hit.rel)) return;
                var remote = Path.Combine(ShareRoot, hit.root.Share, hit.rel);
                if (File.Exists(remote)) File.Delete(remote);
            }
            catch { /* best-effort */ }
        });
    }

    /// <summary>
    /// Returns a local path for a syncable file. This is the local working copy when the file is already there.
    /// Otherwise the file is pulled over from the file server and kept locally for next time. Returns null when
    /// neither side has the file. A returned path is always safe to hand to <see cref="File.OpenRead(string)"/>.
    /// </summary>
    public static string? ResolveLocal(string stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return null;
        try
        {
            stored = stored.Trim();
            // Bare name: an expense attachment stored as just its file name.
            if (stored.IndexOfAny(new[] { '\\', '/' }) < 0)
            {
                // The share side for a bare name is always the "expence" folder, the same one
                // Roots() uses.
                return ResolveExpenseName(stored);
            }
            // An existing stored path is returned as given, even when it lies outside every root.
            if (File.Exists(stored)) return stored;                    // already a real local file
            if (FindRoot(stored) is not { } hit || !SafeRel(hit.rel)) return null;

            // Expense attachments: create the folder (and bring over older files) before resolving.
            if (hit.root.Share == "expence") EnsureExpenseAttachmentsFolder();

            var local = Path.Combine(hit.root.Local, hit.rel);         // the local working copy
            if (File.Exists(local)) return local;

            // A local copy is still returned while the feature is off. Only the pull from the
            // share needs it on.
            if (!Enabled) return null;                                 // no share → nothing to pull from
            var remote = Path.Combine(ShareRoot, hit.root.Share, hit.rel);
            // The pulled copy stays in the local folder, so the next lookup finds it without the
            // share.
            return File.Exists(remote) && CopyAtomic(remote, local) ? local : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// What to STORE in the database for a picture or document. For an expense attachment this is JUST the file
    /// name, because <see cref="ResolveLocal(string)"/> builds the local or share path again from that bare name.
    /// Any other path is stored as given.
    /// </summary>
    public static string StoredAttachmentName(string path)
    {
        // A null path is stored as an empty string.
        if (string.IsNullOrWhiteSpace(path)) return path ?? "";
        try
        {
            // Only direct children of the expense folder are stored as a bare name. Anything
            // deeper keeps its full path.
            if (FindRoot(path) is { } hit && hit.root.Share == "expence" && !hit.rel.Contains('\\'))
                return hit.rel;
        }
        catch { /* fall through — store what we were given */ }
        return path;
    }

    /// <summary>Finds a bare expense-attachment name in the local folder. If it is missing there, it is pulled from the share.</summary>
    private static string? ResolveExpenseName(string name)
    {
        if (!Syncable(name)) return null;
        var local = Path.Combine(EnsureExpenseAttachmentsFolder(), name);
        if (File.Exists(local)) return local;
        if (!Enabled) return null;
        var remote = Path.Combine(ShareRoot, "expence", name);
        if (!File.Exists(remote) || !CopyAtomic(remote, local)) return null;
        return local;
    }

    /// <summary><see cref="ResolveLocal(string)"/> off the calling thread. An existing local file is returned at once.</summary>
    public static Task<string?> ResolveLocalAsync(string stored)
    {
        // An existing file is returned on the calling thread without starting a task.
        if (!File.Exists(stored ?? ""))
            return Task.Run(() => ResolveLocal(stored));
        return Task.FromResult<string?>(stored);
    }

    // ---- Per-file API (for callers that already know kind + name) -----------

    /// <summary>
    /// Pushes one file to the file server NOW (fire-and-forget caller decides). Copies only that file;
    /// PelbeVan.exe's background loop still handles the rest. No-op when un-synced.
    /// Reports whether the file is on the share afterwards (never throws).
    /// </summary>
    public static Task<bool> PushAsync(Kind kind, string localPath) => PushFileAsync(localPath);

    /// <summary>
    /// If the local copy is missing, pulls just that file over the LAN.
    /// Returns the local path after a successful pull, else null. No-op when un-synced.
    /// </summary>
    public static Task<string?> PullAsync(Kind kind, string name)
    {
        // Syncable rejects path separators, so name must be a bare file name.
        if (!Enabled || !Syncable(name)) return Task.FromResult<string?>(null);
        return Task.Run(() => ResolveLocal(Path.Combine(RootOf(kind).Local, name)));
    }

    /// <summary>Finds any copy of a file by its name stem (any extension) and makes sure it is local. No-op when un-synced.</summary>
    public static Task<string?> PullByStemAsync(Kind kind, string stem)
    {
        if (!Enabled || string.IsNullOrEmpty(stem)) return Task.FromResult<string?>(null);
        return Task.Run(() =>
        {
            try
            {
                var r = RootOf(kind);
                // The share, not the local mirror: the mirror can be MISSING the file even when it's on the share,
                // exactly the condition this pull exists to repair — listing the mirror then finds nothing.
                var share = Path.Combine(ShareRoot, r.Share);
                if (!Directory.Exists(share)) return null;
                // With several extensions for the same stem, the first one the enumeration returns
                // is used.
                var hit = Directory.EnumerateFiles(share)
                                   .FirstOrDefault(f => Syncable(Path.GetFileName(f))
                                         && string.Equals(Path.GetFileNameWithoutExtension(f), stem, StringComparison.OrdinalIgnoreCase));
                // ResolveLocal returns the local copy when it is already there, so nothing is
                // copied twice.
                return hit == null ? null : ResolveLocal(Path.Combine(r.Local, Path.GetFileName(hit)));
            }
            catch { return null; }
        });
    }

    /// <summary>
    /// Copies the file to a temporary name beside the destination, then renames it into place. Peers reading the
    /// folder never see a partial file. An existing destination is never overwritten.
    /// </summary>
    private static bool CopyAtomic(string src, string dst)
    {
        try
        {
            var fi = new FileInfo(src);
            // Empty files and files over 52,428,800 bytes (50 × 1024 × 1024) are never copied, and
            // the caller gets false.
            if (!fi.Exists || fi.Length > MaxBytes || fi.Length == 0) return false;
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            // The temporary name ends in ".part" so Syncable rejects it, and no patrol on any PC
            // ever ships a half-copied file. The six random hex characters keep two PCs copying
            // the same file from sharing one temporary name.
            var part = dst + "." + Guid.NewGuid().ToString("N")[..6] + ".part";
            File.Copy(src, part, overwrite: true);
            // If another PC renamed its copy into place first, this move throws, the leftover
            // temporary file is removed, and the call still reports success when the destination
            // now exists.
            try { File.Move(part, dst, overwrite: false); }
            catch (IOException) { try { File.Delete(part); } catch { } return File.Exists(dst); }
            return true;
        }
        catch { return false; }
    }
}
