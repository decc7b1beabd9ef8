/*
 * Runs a share path through a chain of checks and records each result in a Report: the path's
 * shape, whether this PC has a network, name resolution, a TCP probe of the file-sharing port, a
 * session connection through the Windows networking API, and finally a read/write test in
 * LanFileServer. Most failing steps return the report at once, so later checks run only after
 * earlier ones pass. When the connection fails, Explain turns the Windows error code into advice
 * plus Fix flags, which the caller shows as repair buttons. SignInAsync reuses the parsing,
 * Connect and Explain with explicit credentials and can store them through CredWrite.
 * FixSharingOnThisPcAsync runs an elevated PowerShell script and decodes its bit-flag exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CS0618

namespace ZendeRix.cs;

/// <summary>
/// Diagnoses why a PC cannot reach the shared data folder on the file-server PC:
/// whether the path is a valid share path, whether the server PC is found on the network,
/// whether it accepts file-sharing connections, whether the shared folder opens, and whether
/// files really can be read and written there. Each failure comes with advice and the repair
/// buttons that fit it. Signing in can save the login in Windows Credential Manager.
/// </summary>
public static class LanFileServerDoctor
{
    // ── win32 error reasons (mapped to advice) ──
    const int SmbPort = 445;
    /// <summary>
    /// Explain compares these against the code from Connect, which has already been expanded
    /// through WNetGetLastError. Changing a value changes which advice and repair button that code
    /// gets.
    /// </summary>
    const int ErrorAccessDenied = 5;
    const int ErrorBadNetPath = 53;
    const int ErrorNetNameDeleted = 64;
    const int ErrorBadNetName = 67;
    const int ErrorInvalidPassword = 86;
    const int ErrorNoNetOrBadPath = 1203;
    const int ErrorSessionCredentialConflict = 1219;
    const int ErrorNoNetwork = 1222;
    const int ErrorNetworkUnreachable = 1231;
    const int ErrorNotAuthenticated = 1244;
    const int ErrorInsecureGuestBlocked = 1272; // Windows 11 24H2: guest access blocked
    const int ErrorLogonFailure = 1326;
    const int ErrorAccountRestriction = 1327;
    const int ErrorAccountDisabled = 1331;
    const int ErrorLogonTypeNotGranted = 1385;
    const int ErrorAccountLockedOut = 1909;
    const int ErrorBadUsername = 2202;
    /// <summary>
    /// The unchecked cast is needed because the value is above int.MaxValue. It is kept as a
    /// negative int so it compares equal to the int that Connect returns. Explain also matches the
    /// rest of this high-word group.
    /// </summary>
    const int ErrorSmbSigningGuest = unchecked((int)0xC05D0003); // raw status: guest session cannot be signed
    const int ResourceTypeDisk = 1;
    const int ConnectTemporary = 4; // never persisted — not remembered by mapped drives
    const int ErrorExtendedError = 1208; // fetch the real error via WNetGetLastError

    /// <summary>
    /// CredWrite in SaveCredential receives these values. The domain-password type makes Windows
    /// use the stored login for network connections to that host, and local-machine persistence
    /// keeps it across sign-outs and restarts.
    /// </summary>
    const int CredTypeDomainPassword = 2;
    const int CredPersistLocalMachine = 2;

    /// <summary>
    /// The field order must match the native structure, because it is marshalled by reference.
    /// Connect sets only dwType and lpRemoteName and leaves the other fields zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct NETRESOURCE
    {
        public int dwScope, dwType, dwDisplayType, dwUsage;
        public string? lpLocalName, lpRemoteName, lpComment, lpProvider;
    }

    /// <summary>
    /// Mirrors one level-1 entry returned by NetShareEnum. ListShares walks an array of these by
    /// pointer arithmetic with Marshal.SizeOf, so the field order and size must match the native
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHARE_INFO_1
    {
        public string shi1_netname;
        public uint shi1_type;
        public string? shi1_remark;
    }

    /// <summary>
    /// Mirrors the native credential structure read by CredWrite. SaveCredential fills only type,
    /// target, user, blob and persistence, and leaves the other fields zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CREDENTIAL
    {
        public int Flags, Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist, AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// Connect passes no local name, so this opens a connection to the share without assigning a
    /// drive letter.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetAddConnection2(ref NETRESOURCE netResource, string? password, string? username, int flags);

    /// <summary>
    /// SignInAsync uses this to drop existing sessions. With force set to true the connection is
    /// closed even if files on it are open.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetCancelConnection2(string name, int flags, [MarshalAs(UnmanagedType.Bool)] bool force);

    /// <summary>
    /// This reads the network provider's own error after WNetAddConnection2 returns
    /// ErrorExtendedError.
    /// </summary>
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    static extern int WNetGetLastError(out int error, StringBuilder errorBuf, int errorBufSize, StringBuilder nameBuf, int nameBufSize);

    /// <summary>
    /// The function allocates the result buffer itself, and the caller must release it with
    /// NetApiBufferFree.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    static extern int NetShareEnum(string serverName, int level, out nint bufPtr, int prefMaxLen,
                                   out int entriesRead, out int totalEntries, ref int resumeHandle);

    [DllImport("netapi32.dll")]
    static extern int NetApiBufferFree(nint buffer);

    /// <summary>
    /// Returns false on failure; SaveCredential passes that result straight back to its caller.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    /// <summary>How a check came out.</summary>
    public enum State { Ok, Warn, Fail }

    // Which repair buttons the result offers (the doctor never acts by itself).
    [Flags]
    public enum Fix
    {
        /// <summary>
        /// The values are bit flags, so several can be combined. Explain returns one of them, and
        /// DiagnoseCore ORs it together with OpenInExplorer into Report.Fixes.
        /// </summary>
        None         = 0,
        SignIn       = 1 << 0, // sign in with an account of the file-server PC
        UseIp        = 1 << 1, // pick one of the file-server PC's IP addresses
        FixServerPc  = 1 << 2, // repair the file-server PC (this PC is the file server)
        OpenInExplorer = 1 << 3,
    }

    /// <summary>
    /// One row of the diagnosis: its title, its outcome and the text shown to the user.
    /// </summary>
    public sealed record Check(string Title, State State, string Detail);

    /// <summary>
    /// DiagnoseCore fills this report step by step. Ok is set only by AddAccessCheck, so a run that
    /// returns before the read/write test leaves Ok false. Host and Share stay empty when the path
    /// is not a UNC path.
    /// </summary>
    public sealed class Report
    {
        public List<Check> Checks { get; } = new();
        public bool Ok { get; set; }
        public string Host { get; set; } = "";
        public string Share { get; set; } = "";
        public Fix Fixes { get; set; }
        public bool IsThisPc { get; set; }

        /// <summary>
        /// Returns the same report so a failing step can add its check and return in a single
        /// statement.
        /// </summary>
        internal Report Add(string title, State state, string detail)
        {
            Checks.Add(new Check(title, state, detail));
            return this;
        }
    }

    // ── full diagnosis ────────────────────────────────────────────

    /// <summary>Runs every check, in order — each one fixes nothing, it only reports.</summary>
    public static Task<Report> DiagnoseAsync(string path) => Task.Run(() => DiagnoseCore((path ?? "").Trim()));

    /// <summary>
    /// This runs on a pool thread because Connect and ListShares block. DiagnoseAsync has already
    /// turned a null path into an empty string and trimmed it.
    /// </summary>
    static async Task<Report> DiagnoseCore(string path)
    {
        var rep = new Report();
        if (path.Length == 0)
            return rep.Add("Share path", State.Fail, "Type the share path in step 1, like \\\\SERVER-PC\\PelbeVanFiles.");

        // A path that does not parse as UNC falls into one of three cases: leading slashes without
        // a share, a drive-letter path, or anything else.
        if (!TryParseUnc(path, out var host, out var share))
        {
            // Reached for input such as "\\SERVER-PC", which has only one segment after the
            // slashes.
            if (path.StartsWith(@"\\") || path.StartsWith("//"))
                return rep.Add("Share path", State.Fail, $"'{path}' is missing the shared folder name. It should look like \\\\SERVER-PC\\PelbeVanFiles.");
            // Drive-letter input such as "Z:\Data". An exception from DriveInfo is treated as the
            // drive not being mapped, which gives the local-folder warning.
            if (path.Length >= 2 && path[1] == ':')
            {
                var mapped = false;
                try { mapped = new DriveInfo(path[..1]).DriveType == DriveType.Network; } catch { /* not mapped */ }
                rep.Add("Share path", State.Warn, mapped
                    ? $"{path[..2]} is a mapped network drive. Drive letters exist only for one Windows user — type the full \\\\SERVER-PC\\PelbeVanFiles path instead, the same on every PC."
                    : $"{path} is a folder on this PC, which the other PCs cannot use. If this PC is the file server, choose 'This PC is the file server' in step 1 and create the share, then use its \\\\{Environment.MachineName}\\… path on every PC, this one included.");
            }
            else
            {
                return rep.Add("Share path", State.Fail, $"'{path}' is not a valid path. It should look like \\\\SERVER-PC\\PelbeVanFiles.");
            }
            // A drive-letter path is only a warning, so the network checks are skipped and the
            // read/write test runs on the path exactly as typed.
            await AddAccessCheck(rep, path);
            return rep;
        }

        rep.Host = host;
        rep.Share = share;
        // This first value comes from the name alone; the resolved addresses can still set it
        // later.
        rep.IsThisPc = IsThisPcName(host);
        rep.Add("Share path", State.Ok, $"Server PC '{host}', shared folder '{share}'.");

        // If no interface is up, the run stops here before any lookup.
        if (!NetworkInterface.GetIsNetworkAvailable())
            return rep.Add("This PC's network", State.Fail, "This PC is not connected to any network. Connect it to the same network or Wi-Fi as the server PC.");

        // find where the server PC is, unless an IP was given
        IPAddress[] addrs;
        // A literal IPv4 or IPv6 host skips DNS and becomes the only address tried.
        if (IPAddress.TryParse(host, out var asIp))
        {
            addrs = [asIp];
            rep.Add("Find the server PC", State.Ok, $"Using the IP address {host} directly.");
        }
        else
        {
            // The lookup is capped at 8 seconds. WaitAsync throws on expiry without cancelling the
            // lookup underneath, and any exception leaves an empty list, which is reported as "not
            // found".
            try { addrs = await Dns.GetHostAddressesAsync(host).WaitAsync(TimeSpan.FromSeconds(8)); }
            catch { addrs = []; }
            addrs = addrs.Where(a => a.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                         .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();
            if (addrs.Length == 0)
            {
                rep.Fixes |= Fix.UseIp | Fix.OpenInExplorer;
                return rep.Add("Find the server PC", State.Fail,
                    $"No PC named '{host}' was found on the network." +
                    "\n• Check the name is spelled exactly like the server PC's name (on that PC: Settings ▸ System ▸ About ▸ Device name)." +
                    "\n• Make sure the server PC is switched on and on the same network." +
                    "\n• Or use its IP address instead — open this page on the server PC and choose 'This PC is the file server' to see it.");
            }
            var best = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addrs[0];
            rep.Add("Find the server PC", State.Ok, $"Found '{host}' at {best}.");
        }
        // A name that resolves to one of this PC's own addresses also marks it as this PC, even
        // when the name itself did not match.
        rep.IsThisPc |= addrs.Any(IsThisPcAddress);

        // does it answer on the network at all?
        var reachable = false;
        // Tries at most four addresses, each with a 3-second TCP connect to the SMB port, so this
        // takes about 12 seconds at worst. It stops at the first address that accepts.
        foreach (var a in addrs.Take(4))
        {
            reachable = await PortOpenAsync(a, SmbPort, TimeSpan.FromSeconds(3));
            if (reachable) break;
        }
        if (!reachable)
        {
            // Fixing the server PC is offered in both the local and the remote case; only the
            // advice text differs.
            rep.Fixes |= Fix.FixServerPc;
            if (rep.IsThisPc)
                return rep.Add("File sharing on the server PC", State.Fail,
                    "File sharing is switched off or blocked on this PC (it is the server PC)." +
                    "\nChoose 'This PC is the file server' in step 1 and click 'Fix sharing on this PC'.");
            // Only the first address is pinged. The result just chooses between two messages:
            // "switched on but blocking" or "not answering".
            var pings = await PingAsync(addrs[0]);
            return rep.Add("File sharing on the server PC", State.Fail,
                pings
                ? $"'{host}' is switched on but does not let this PC in for file sharing — usually its firewall, or its network is set to Public." +
                  "\nOn the server PC: open PelbeVan ▸ Settings ▸ General ▸ File Server, choose 'This PC is the file server' and click 'Fix sharing on this PC'."
                : $"'{host}' does not answer." +
                  "\n• Make sure it is switched on and not asleep, and on the same network or Wi-Fi as this PC." +
                  "\n• If it is, its firewall may be blocking everything: on the server PC open PelbeVan ▸ Settings ▸ General ▸ File Server, choose 'This PC is the file server' and click 'Fix sharing on this PC'.");
        }
        rep.Add("File sharing on the server PC", State.Ok, $"'{host}' accepts file-sharing connections.");

        // The UNC path is rebuilt from the parsed host and share, which drops any subfolder. For
        // example, \\SRV\Data\Sub becomes \\SRV\Data.
        var unc = @"\\" + host + @"\" + share;
        int rc;
        // A null user and password make Connect use this user's current credentials. On timeout
        // the blocking call keeps running on its pool thread, and only the wait is abandoned.
        try { rc = await Task.Run(() => Connect(unc, null, null)).WaitAsync(TimeSpan.FromSeconds(25)); }
        catch (TimeoutException)
        {
            rep.Fixes |= Fix.OpenInExplorer;
            return rep.Add("Open the shared folder", State.Fail, $"'{host}' took too long to answer. Try again, or open it in File Explorer.");
        }
        if (rc != 0)
        {
            var (advice, fix) = Explain(rc, host, share);
            // When the share name is wrong, the server's visible disk shares are added to the
            // advice so the right name can be picked.
            if (rc == ErrorBadNetName)
            {
                var shares = ListShares(host);
                if (shares.Count > 0) advice += $"\nShared folders on '{host}': {string.Join(", ", shares)}.";
            }
            // OpenInExplorer is always offered along with whatever fix matches the code.
            rep.Fixes |= fix | Fix.OpenInExplorer;
            return rep.Add("Open the shared folder", State.Fail, advice);
        }
        rep.Add("Open the shared folder", State.Ok, $"Opened '{share}' on '{host}'.");

        // the path is right — can it really read and write files there?
        await AddAccessCheck(rep, path);
        return rep;
    }

    /// <summary>
    /// This is the only place that sets Report.Ok, so Ok is exactly the outcome of the read/write
    /// test. The test's message becomes the check detail.
    /// </summary>
    static async Task AddAccessCheck(Report rep, string path)
    {
        var access = await LanFileServer.TestAsync(path);
        rep.Ok = access.Ok;
        rep.Add("Read and write files", access.Ok ? State.Ok : State.Fail, access.Message);
        if (!access.Ok) rep.Fixes |= Fix.OpenInExplorer;
    }

    // ── sign-in ────────────────────────────────────────────────────

    /// <summary>
    /// Connects to the file server with a user name and password of the server PC. A bare user name
    /// is taken as a user of the server PC; "DOMAIN\user" and "user@domain" are used as typed.
    /// With <paramref name="remember"/>, the login is saved in Windows Credential Manager for the
    /// server PC, so it still works after a restart.
    /// </summary>
    public static Task<LanFileServer.Outcome> SignInAsync(string path, string user, string password, bool remember) => Task.Run(() =>
    {
        // A path that does not parse ends the sign-in before any network call.
        if (!TryParseUnc((path ?? "").Trim(), out var host, out var share))
            return new LanFileServer.Outcome(false, "Step 1 first: the share path must look like \\\\SERVER-PC\\PelbeVanFiles.");
        user = (user ?? "").Trim();
        if (user.Length == 0)
            return new LanFileServer.Outcome(false, "Type a user name of the server PC.");
        var who = user.Contains('\\') || user.Contains('@') ? user : host + @"\" + user;
        var unc = @"\\" + host + @"\" + share;

        // A null password is turned into an empty string, so WNetAddConnection2 receives a blank
        // password rather than null, which would mean the default password.
        var rc = Connect(unc, who, password ?? "");
        // Windows allows one set of credentials per server in a logon session, so the share and
        // IPC$ connections are cancelled and the connect is retried once. If it fails again, the
        // code goes to Explain.
        if (rc == ErrorSessionCredentialConflict)
        {
            // a session to this server already exists under other credentials — drop it, then retry
            WNetCancelConnection2(unc, 0, true);
            WNetCancelConnection2(@"\\" + host + @"\IPC$", 0, true);
            rc = Connect(unc, who, password ?? "");
        }
        if (rc != 0)
            return new LanFileServer.Outcome(false, Explain(rc, host, share).Advice);

        // The credential is saved only after a successful connect. If saving fails, the result
        // still reports success, with a warning about restarts.
        if (remember && !SaveCredential(host, who, password ?? ""))
            return new LanFileServer.Outcome(true,
                $"Signed in to '{host}' as {who}, but Windows could not remember it — you may need to sign in again after a restart.");
        return new LanFileServer.Outcome(true, remember
            ? $"Signed in to '{host}' as {who}. Windows will remember it on this PC."
            : $"Signed in to '{host}' as {who} until this PC restarts.");
    });

    // ── fix the server PC ──────────────────────────────────────────

    /// <summary>
    /// Repairs sharing on THIS PC when it is the file server: starts the Server service,
    /// makes the network Private, and opens the firewall for File and Printer Sharing
    /// and network discovery. Gets administrator approval first (UAC).
    /// </summary>
    public static async Task<LanFileServer.Outcome> FixSharingOnThisPcAsync()
    {
        // Each section sets its own bit on failure: 1 for the Server service, 2 for the network
        // profile, 4 for the firewall. The sections run independently, so an exit code of 6 means
        // the profile and firewall steps failed while the service step succeeded. A firewall group
        // that is missing returns no rules and sets no bit.
        const string script = """

            $code = 0
            try {
              Set-Service -Name LanmanServer -StartupType Automatic -ErrorAction Stop
              Start-Service -Name LanmanServer -ErrorAction Stop
            } catch { $code = $code -bor 1 }
            try {
              Get-NetConnectionProfile -ErrorAction Stop |
                Where-Object { $_.NetworkCategory -eq 'Public' } |
                Set-NetConnectionProfile -NetworkCategory Private -ErrorAction Stop
            } catch { $code = $code -bor 2 }
            try {
              # Locale-independent group names: File and Printer Sharing, Network Discovery
              foreach ($g in '@FirewallAPI.dll,-28502', '@FirewallAPI.dll,-32752') {
                Get-NetFirewallRule -Group $g -ErrorAction SilentlyContinue |
                  Where-Object { $_.Profile.ToString() -match 'Private|Domain|Any' } |
                  Enable-NetFirewallRule -ErrorAction Stop
              }
            } catch { $code = $code -bor 4 }
            exit $code
            """;
        int code;
        // Native error 1223 is the cancelled-operation code that is raised when the administrator
        // approval prompt is declined.
        try { code = await LanFileServer.RunElevatedPowerShellAsync(script); }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new LanFileServer.Outcome(false, "Cancelled — Windows needs administrator approval to change sharing settings.");
        }
        catch (Exception ex)
        {
            return new LanFileServer.Outcome(false, "Could not start the fix: " + ex.Message);
        }
        // A negative result from the runner is reported as the script not finishing in time.
        if (code < 0) return new LanFileServer.Outcome(false, "The fix did not finish in time. Try again.");
        if (code == 0) return new LanFileServer.Outcome(true, "File sharing is on, this PC's network is Private, and the firewall lets the other PCs in. Now click 'Troubleshoot' on the other PCs again.");
        // Builds one clause per set bit. For example, code 5 lists the service and the firewall
        // clauses, joined by "; ".
        var what = new List<string>();
        if ((code & 1) != 0) what.Add("start the Windows file-sharing service (Server)");
        if ((code & 2) != 0) what.Add("set this PC's network to Private (Settings ▸ Network & internet ▸ your network ▸ Private network)");
        if ((code & 4) != 0) what.Add("open the firewall for File and Printer Sharing (Control Panel ▸ Windows Defender Firewall ▸ Allow an app)");
        return new LanFileServer.Outcome(false, "Partly done. Windows could not " + string.Join("; ", what) + ". Do that by hand, then try again.");
    }

    /// <summary>This PC's own IP addresses on a network with a gateway — the address the other PCs connect to.</summary>
    public static IReadOnlyList<string> ThisPcAddresses()
    {
        // Keeps only adapters that are up, are not loopback or tunnel, and have at least one
        // gateway. From those it takes non-loopback IPv4 addresses and removes duplicates. If
        // enumeration throws, the list is empty.
        var list = new List<string>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up) continue;
                if (n.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var ip = n.GetIPProperties();
                if (ip.GatewayAddresses.Count == 0) continue; // ignore virtual/VM switches
                foreach (var u in ip.UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address))
                        list.Add(u.Address.ToString());
            }
        }
        catch { /* no adapters */ }
        return list.Distinct().ToList();
    }

    /// <summary>\\&lt;ip of this PC&gt;\&lt;shared folder&gt;, or null if the ip is not an IP address.</summary>
    public static string? WithHost(string path, string ip)
    {
        ip = (ip ?? "").Trim().Trim('\\', '/');
        if (!IPAddress.TryParse(ip, out _)) return null;
        var share = TryParseUnc((path ?? "").Trim(), out _, out var s) ? s : "PelbeVanFiles";
        return @"\\" + ip + @"\" + share;
    }

    // ── helpers ────────────────────────────────────────────────────

    public static bool TryParseUnc(string path, out string host, out string share)
    {
        // Forward slashes are normalised first. The device and long-path prefixes "\\?\" and
        // "\\.\" are rejected. Empty segments are dropped and anything after the share is ignored,
        // so "//srv//data/sub" gives host "srv" and share "data".
        host = share = "";
        var p = path.Replace('/', '\\');
        if (!p.StartsWith(@"\\") || p.StartsWith(@"\\?\") || p.StartsWith(@"\\.\")) return false;
        var parts = p[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return false;
        host = parts[0];
        share = parts[1];
        return true;
    }

    static bool IsThisPcName(string host)
        => host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
           host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host is "." or "127.0.0.1";

    /// <summary>
    /// Any loopback address counts, as does any unicast address of any local adapter. If the
    /// adapter enumeration fails, the address is treated as not local.
    /// </summary>
    static bool IsThisPcAddress(IPAddress a)
    {
        if (IPAddress.IsLoopback(a)) return true;
        try { return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(u => u.Address.Equals(a)); }
        catch { return false; }
    }

    /// <summary>
    /// The client is created with the address's own family so IPv6 targets work. The token cancels
    /// ConnectAsync at the timeout, and refusal, timeout and cancellation all return false.
    /// </summary>
    static async Task<bool> PortOpenAsync(IPAddress ip, int port, TimeSpan timeout)
    {
        using var client = new TcpClient(ip.AddressFamily);
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            await client.ConnectAsync(ip, port, cts.Token);
            return client.Connected;
        }
        catch { return false; }
    }

    /// <summary>
    /// Sends up to two pings of 1500 ms each and returns true on the first success. An exception
    /// returns false, the same as no reply.
    /// </summary>
    static async Task<bool> PingAsync(IPAddress ip)
    {
        try
        {
            using var ping = new Ping();
            for (var i = 0; i < 2; i++)
            {
                var r = await ping.SendPingAsync(ip, 1500);
                if (r.Status == IPStatus.Success) return true;
            }
        }
        catch { /* blocked — not conclusive */ }
        return false;
    }

    // error number → (advice, which repair buttons to offer)
    static (string Advice, Fix Fix) Explain(int rc, string host, string share)
    {
        // The known codes are matched first, then the rest of the signing-status group, and
        // anything else gets the system message. For example, 1326 gives sign-in advice with
        // Fix.SignIn.
        switch (rc)
        {
            case ErrorBadNetName:
                return ($"'{host}' has no shared folder named '{share}'. Check the spelling — on the server PC, step 1 ('Create & share this folder') shows the exact path to type.", Fix.None);
            case ErrorAccessDenied:
                return ($"'{host}' refused this PC. Sign in below with a user name and password of '{host}'.", Fix.SignIn);
            case ErrorInvalidPassword:
            case ErrorNotAuthenticated:
            case ErrorLogonFailure:
            case ErrorBadUsername:
                return ($"'{host}' needs a user name and password of that PC, or the ones given were wrong. Sign in below.", Fix.SignIn);
            case ErrorSmbSigningGuest:
                return ($"This PC requires signed file sharing (the Windows 11 24H2 default), and '{host}' only offers password-less guest access, which cannot be signed. Sign in below with a user name and password of '{host}'.", Fix.SignIn);
            case ErrorInsecureGuestBlocked:
                return ($"Windows on this PC blocks opening shared folders without a password (the Windows 11 default). Sign in below with a user name and password of '{host}'.", Fix.SignIn);
            case ErrorAccountRestriction:
                return ($"That user on '{host}' has no password, and Windows does not allow signing in over the network without one. On '{host}', set a password for that user (or make a separate user with a password for PelbeVan), then sign in with it below.", Fix.SignIn);
            case ErrorAccountDisabled:
                return ($"That user is disabled on '{host}'. Use another user of '{host}'.", Fix.SignIn);
            case ErrorAccountLockedOut:
                return ($"That user is locked out on '{host}' after too many wrong passwords. Wait a while or use another user.", Fix.SignIn);
            case ErrorLogonTypeNotGranted:
                return ($"That user of '{host}' is not allowed to sign in over the network. Use another user, such as the one you log in to '{host}' with.", Fix.SignIn);
            case ErrorSessionCredentialConflict:
                return ($"This PC is already connected to '{host}' as a different user. Sign in again below — the old connection is replaced.", Fix.SignIn);
            case ErrorNoNetOrBadPath:
            case ErrorNetNameDeleted:
            case ErrorNetworkUnreachable:
            case ErrorNoNetwork:
            case ErrorBadNetPath:
                return ($"Lost the connection to '{host}'. Check it is switched on and on the same network, then try again.", Fix.FixServerPc);
        }
        // other raw status codes of the 0xC05D group
        if (((uint)rc & 0xFFFF0000u) == 0xC05D0000u)
            return ($"'{host}' refused the connection (code 0x{rc:X8}). Sign in below with a user name and password of '{host}'.", Fix.SignIn);
        // Negative codes are printed as eight hex digits and positive ones in decimal.
        // Win32Exception supplies Windows' own text for the code.
        return ($"Windows could not open \\\\{host}\\{share}: {new Win32Exception(rc).Message} (code {(rc < 0 ? $"0x{rc:X8}" : rc.ToString())}).",
                Fix.SignIn);
    }

    // connects to the share for this session only; 0 on success, otherwise the Windows error
    static int Connect(string unc, string? user, string? password)
    {
        var nr = new NETRESOURCE { dwType = ResourceTypeDisk, lpRemoteName = unc };
        try
        {
            // Returns 0 on success, otherwise a Windows error code.
            var rc = WNetAddConnection2(ref nr, password, user, ConnectTemporary);
            // The generic extended-error code is replaced by the provider's code only when
            // WNetGetLastError succeeds and reports a nonzero error. Otherwise 1208 is returned.
            if (rc == ErrorExtendedError)
            {
                var errBuf = new StringBuilder(512);
                var nameBuf = new StringBuilder(128);
                if (WNetGetLastError(out var lastError, errBuf, errBuf.Capacity, nameBuf, nameBuf.Capacity) == 0 && lastError != 0)
                    rc = lastError;
            }
            return rc;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // mpr.dll missing — fall back to plain access
            return Directory.Exists(unc) ? 0 : ErrorBadNetPath;
        }
    }

    // disk share names of the server PC, hidden ones (ending with $) left out
    static List<string> ListShares(string host)
    {
        var names = new List<string>();
        var buf = nint.Zero;
        try
        {
            var resume = 0;
            // Level 1 with a preferred length of -1 asks for all entries in one buffer. A nonzero
            // status or a null buffer gives an empty list.
            if (NetShareEnum(host, 1, out buf, -1, out var read, out var _, ref resume) != 0 || buf == nint.Zero)
                return names;
            var size = Marshal.SizeOf<SHARE_INFO_1>();
            for (var i = 0; i < read; i++)
            {
                var info = Marshal.PtrToStructure<SHARE_INFO_1>(buf + i * size);
                // The low byte of 0 marks a disk share, and masking ignores the flag bits above
                // it. Names ending in "$" are skipped.
                if ((info.shi1_type & 0xFF) == 0 && !info.shi1_netname.EndsWith('$'))
                    names.Add(info.shi1_netname);
            }
        }
        catch { /* listing is informational */ }
        finally { if (buf != nint.Zero) try { NetApiBufferFree(buf); } catch { } }
        return names;
    }

    // saves the login for the server PC in Windows Credential Manager
    static bool SaveCredential(string host, string user, string password)
    {
        // The password is stored as UTF-16 bytes. The allocation is at least one byte, so an empty
        // password still gets a valid pointer, with a blob size of 0.
        var bytes = Encoding.Unicode.GetBytes(password);
        var blob = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var cred = new CREDENTIAL
            {
                Type = CredTypeDomainPassword,
                TargetName = host,
                UserName = user,
                CredentialBlob = blob,
                CredentialBlobSize = bytes.Length,
                Persist = CredPersistLocalMachine
            };
            return CredWrite(ref cred, 0);
        }
        catch { return false; }
        finally
        {
            // The unmanaged copy and the managed array are zeroed before the memory is freed, so
            // the password bytes do not stay behind after the call.
            for (var i = 0; i < bytes.Length; i++) Marshal.WriteByte(blob, i, 0);
            Array.Clear(bytes);
            Marshal.FreeHGlobal(blob);
        }
    }
}
