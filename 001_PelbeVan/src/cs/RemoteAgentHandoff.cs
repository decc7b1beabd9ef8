using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using Wpf.Ui.Tray.Controls;

namespace PelbeVan.cs;

/// <summary>
/// Handoff between PelbeVan and its background remote-support agent.
///
/// When PelbeVan closes while a remote session is in use and the
/// keep-alive setting is on, the exiting process writes and starts a
/// small CMD script. The script waits until the exiting process and any
/// running PelbeVan_UpdaterV2.exe are gone, then starts PelbeVan again with
/// <see cref="Switch"/>, which runs a hidden agent with a tray icon
/// (<c>ShutdownMode.OnExplicitShutdown</c>).
///
/// The agent is one per install: a named mutex marks the running
/// instance and named events ask it to step aside or stop right away.
/// It exits once no remote session has been in use for a grace window,
/// when asked to stop, or from the tray menu.
/// </summary>
public static class RemoteAgentHandoff
{
    public const string Switch = "--remote-agent";
    const string MutexName = "Local\\PelbeVan.RemoteAgent";
    const string StopEventName = "Local\\PelbeVan.RemoteAgent.Stop";
    const string StopNowEventName = "Local\\PelbeVan.RemoteAgent.StopNow";
    /// <summary>Grace after the last session before the agent exits.</summary>
    static readonly TimeSpan ReconnectWindow = TimeSpan.FromMinutes(5);

    static int _launched;
    static Mutex? _mutex;
    static System.Windows.Window? _trayHost;
    static Wpf.Ui.Tray.Controls.NotifyIcon? _tray;

    static string Folder => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelbeVan");
    static string PidFile => System.IO.Path.Combine(Folder, "remote-agent.pid");

    /// <summary>This process is the background agent.</summary>
    public static bool IsAgentProcess { get; private set; }

    /// <summary>PID of the running background agent, 0 when none.</summary>
    public static int BackgroundAgentPid
    {
        get
        {
            try
            {
                // TryOpenExisting never creates the mutex and never holds it.
                if (!Mutex.TryOpenExisting(MutexName, out var probe)) return 0;
                probe.Dispose();
                // A missing or unreadable PID file throws here and ends up as 0.
                return int.TryParse(System.IO.File.ReadAllText(PidFile).Trim(), out var pid) ? pid : 0;
            }
            catch { return 0; }
        }
    }

    /// <summary>A background agent instance is running right now.</summary>
    public static bool BackgroundAgentRunning
    {
        get
        {
            try
            {
                if (!Mutex.TryOpenExisting(MutexName, out var probe)) return false;
                probe.Dispose();
                return true;
            }
            catch { return false; }
        }
    }

    // ----- relaunch decision (runs in the EXITING process) -----

    /// <summary>Called from the exit sequence. Idempotent; only starts the
    /// agent when keep-alive is on, the service is not explicitly
    /// disabled, no update restart is pending and a remote session is
    /// in use.</summary>
    public static void LaunchAfterExit()
    {
        // The agent never relaunches itself. The exchange lets only the first call go on if the
        // exit sequence runs more than once.
        if (IsAgentProcess || Interlocked.Exchange(ref _launched, 1) == 1) return;
        try
        {
            var settings = RemoteSupportHelper.Settings;
            if (!settings.KeepAliveAfterExit) return;
            // Only a disable the user chose explicitly stops the handoff; Enabled == false alone
            // does not.
            if (!settings.Enabled && settings.ExplicitlyDisabled) return;
            // An update restart already brings PelbeVan back.
            if (AppUpdateVM.Instance.RestartRequested) return;
            if (!IsInUse(RemoteSupportHost.Current)) return;

            // Leaves the path in the script without a trailing separator.
            var dir = AppContext.BaseDirectory.TrimEnd(
                System.IO.Path.DirectorySeparatorChar);
            // ProcessPath can be null or empty; the fallback assumes PelbeVan.exe sits in the base
            // directory.
            var exe = Environment.ProcessPath is { Length: > 0 } p
                ? p
                : System.IO.Path.Combine(dir, "PelbeVan.exe");
            System.IO.Directory.CreateDirectory(Folder);
            var cmd = System.IO.Path.Combine(Folder, "remote-agent-start.cmd");
            // Overwrites any earlier script; the script deletes itself once it has run.
            System.IO.File.WriteAllText(cmd, BuildStartScript(
                pid: Environment.ProcessId,
                installDir: dir,
                exePath: exe,
                logPath: System.IO.Path.Combine(Folder, "remote-agent.log")));
            using var g = new System.Diagnostics.Process();
            g.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = cmd,
                WorkingDirectory = Folder,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            g.Start();
        }
        catch
        {
            // The handoff is best-effort; a failed relaunch must never
            // block PelbeVan's own exit.
        }
    }

    /// <summary>CMD script body: waits for the exiting PelbeVan process and
    /// then for any running updater (at most 600 one-second tries) to be
    /// gone before starting the agent, and deletes itself afterwards.</summary>
    public static string BuildStartScript(int pid, string installDir, string exePath, string logPath)
    {
        // "if not errorlevel 1" means find matched, so the process is still listed. The PID wait
        // has no limit; the updater wait gives up after about 600 seconds and starts anyway. In
        // start, the empty "" is the window title, so the quoted exe path is taken as the program.
        return $"""
            @echo off
            chcp 65001 >nul
            setlocal
            echo [%date% %time%] PelbeVan closing (pid {pid}); remote support will continue >> "{logPath}"

            :waitsinca
            tasklist /FI "PID eq {pid}" 2>nul | find "{pid}" >nul
            if not errorlevel 1 (
                timeout /t 1 /nobreak >nul
                goto waitsinca
            )

            set /a tries=0
            :waitupdater
            tasklist /FI "IMAGENAME eq PelbeVan_UpdaterV2.exe" 2>nul | find /I "PelbeVan_UpdaterV2.exe" >nul
            if not errorlevel 1 (
                set /a tries+=1
                if %tries% GEQ 600 goto go
                timeout /t 1 /nobreak >nul
                goto waitupdater
            )

            :go
            if exist "{exePath}" (
                echo [%date% %time%] starting the background remote-support agent >> "{logPath}"
                start "" /D "{installDir}" "{exePath}" {Switch}
            )
            del "%~f0"
            """;
    }

    /// <summary>Ask the background agent to step aside and wait until it
    /// has released its mutex.</summary>
    public static async Task WaitForBackgroundAgentToYieldAsync()
    {
        if (IsAgentProcess || !BackgroundAgentRunning) return;
        // Signal does nothing if the event does not exist. The loop then polls every 2 s with no
        // limit until no process has the mutex open.
        Signal(StopEventName);
        while (BackgroundAgentRunning)
        {
            await Task.Delay(2000).ConfigureAwait(false);
        }
    }

    /// <summary>Stop the background agent right away: signal the stop-now
    /// event, wait up to six seconds, then kill the process if it is
    /// still running.</summary>
    public static void StopBackgroundAgentNow()
    {
        if (IsAgentProcess) return;
        try
        {
            var pid = BackgroundAgentPid;
            if (pid == 0) return;
            Signal(StopNowEventName);
            // 30 × 200 ms gives the agent up to 6 s to exit on its own.
            for (int i = 0; i < 30 && BackgroundAgentRunning; i++) Thread.Sleep(200);
            if (BackgroundAgentRunning)
            {
                // Throws if the process has already gone; the catch below absorbs it.
                using var p = System.Diagnostics.Process.GetProcessById(pid);
                // Guard against a recycled PID belonging to another program.
                if (string.Equals(p.ProcessName,
                    System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    p.Kill();
                    p.WaitForExit(3000);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// TryOpenExisting never creates the event, so a signal sent before the agent has created it is
    /// lost.
    /// </summary>
    static void Signal(string name)
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(name, out var handle))
            {
                using (handle) handle.Set();
            }
        }
        catch { }
    }

    // ----- the agent process itself -----

    /// <summary>Run the background agent: start hosting, watch for
    /// sessions, exit when nobody needs the app for a while.</summary>
    public static async void RunAgent(System.Windows.Application app)
    {
        IsAgentProcess = true;
        // The 1×1 tray host window gets hidden and closed, so only Exit may end the application.
        app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
        try
        {
            // Single instance per install: whoever holds the named mutex
            // is the agent.
            _mutex = new Mutex(initiallyOwned: true, MutexName, out bool firstOwner);
            // Another agent already holds the mutex, so this process quits and the running agent
            // keeps the sessions. A named mutex is owned by the thread that created it, so it must
            // be released on this same UI thread.
            if (!firstOwner) { app.Shutdown(); return; }

            System.IO.Directory.CreateDirectory(Folder);
            // Written only after the mutex is owned, so BackgroundAgentPid reads the owner's PID.
            System.IO.File.WriteAllText(PidFile, Environment.ProcessId.ToString());

            // If an interactive PelbeVan window is already up, this agent has
            // nothing to add.
            var self = System.Diagnostics.Process.GetCurrentProcess();
            // A nonzero MainWindowHandle marks an interactive PelbeVan instance.
            if (System.Diagnostics.Process.GetProcessesByName(self.ProcessName)
                .Any(p => p.Id != Environment.ProcessId
                          && p.MainWindowHandle != IntPtr.Zero))
            { Exit(app); return; }

            // Load the version data so this process reports its version.
            try
            {
                // ConfigureAwait(true) keeps RunAgent on the UI thread that owns the mutex and
                // later creates the tray objects.
                var response = await PelbeVanHelper2.GetService().LoginResponseFileX("", "pelbevan").ConfigureAwait(true);
                if (ZendeRixHelper.IsValidJson(response))
                    PelbevanPref._runtime._pelbevanVersionFileData =
                        Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Generic.List<PelbeVanVersionFileData>>(response)![0];
            }
            catch { }

            var settings = await RemoteSupportHelper.LoadSettingsAsync(true);
            // The settings are read again from storage because they may have changed since the
            // handoff was decided.
            if (!settings.KeepAliveAfterExit || (!settings.Enabled && settings.ExplicitlyDisabled))
            { Exit(app); return; }

            var hostError = await RemoteSupportHost.StartAsync();
            if (hostError != null) { Log("agent did not start: " + hostError); Exit(app); return; }

            Log("agent online as PelbeVan ID " + RemoteSupportHost.HostIdDisplay);
            ShowTray(app);
            WatchForStop(app, StopEventName, false);
            WatchForStop(app, StopNowEventName, true);
            ExitWhenIdle(app);
        }
        catch (Exception ex)
        {
            Log("agent failed: " + ex.Message);
            Exit(app);
        }
    }

    /// <summary>"In use": a remote session is active or the agent is in
    /// one of the connecting/connected states.</summary>
    static bool IsInUse(RemoteHostAgent? agent)
        => agent is not null && (agent.IsSessionActive
            || agent.State is RemoteSessionState.WaitingForInvite
               or RemoteSessionState.LeadershipGranted
               or RemoteSessionState.Active);

    /// <summary>Exit about 5 minutes after the last in-use observation.</summary>
    static void ExitWhenIdle(System.Windows.Application app)
    {
        // Starts at launch, so a new agent gets the full five minutes even before any session.
        // With 10 s ticks, exit comes 5:00–5:10 after the last in-use tick.
        var lastInUse = DateTime.UtcNow;
        // DispatcherTimer: its callbacks run on the agent's Dispatcher, so
        // lastInUse and Exit stay on the UI thread.
        new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromSeconds(10),
            System.Windows.Threading.DispatcherPriority.Background,
            (s, _) =>
            {
                if (IsInUse(RemoteSupportHost.Current)) { lastInUse = DateTime.UtcNow; return; }
                if (DateTime.UtcNow - lastInUse < ReconnectWindow) return;
                ((System.Windows.Threading.DispatcherTimer)s!).Stop();
                Log("no remote session for 5 minutes; agent stopping");
                Exit(app);
            },
            app.Dispatcher).Start();
    }

    /// <summary>Wait on one of the install's named events (stop
    /// vs stop-now) and step aside when signalled.</summary>
    static void WatchForStop(System.Windows.Application app, string name, bool now)
    {
        // Creates the event or opens an existing one. AutoReset wakes exactly one waiter per Set.
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        var t = new Thread(() =>
        {
            handle.WaitOne();
            // StepAside touches the tray and calls Exit, so it runs on the Dispatcher.
            app.Dispatcher.BeginInvoke(new Action(() => StepAside(app, now)));
        })
        { IsBackground = true, Name = "remote-agent-" + (now ? "stopnow" : "stop") };
        t.Start();
    }

    /// <summary>Honor a stop request. A plain stop with a session in
    /// progress waits for that session to end before exiting; a stop-now
    /// ends the running session and exits at once.</summary>
    static void StepAside(System.Windows.Application app, bool now)
    {
        var agent = RemoteSupportHost.Current;
        if (agent is not null && agent.IsSessionActive && !now)
        {
            Log("PelbeVan opened; staying until the current session ends");
            // Exit is guarded, so this handler firing after some other exit path is harmless.
            agent.SessionEnded += _ => app.Dispatcher.BeginInvoke(new Action(() => Exit(app)));
            if (_tray is not null) _tray.TooltipText = "PelbeVan remote support — finishing the current session";
            return;
        }
        if (agent is not null && agent.IsSessionActive)
            agent.EndSession("PelbeVan is being updated on this computer.");
        Exit(app);
    }

    // ----- tray icon (hidden background process) -----

    static void ShowTray(System.Windows.Application app)
    {
        try
        {
            var menu = new System.Windows.Controls.ContextMenu();
            var status = new System.Windows.Controls.MenuItem
            {
                Header = "PelbeVan remote support is on · ID " + RemoteSupportHost.HostIdDisplay,
                IsEnabled = false
            };
            var open = new System.Windows.Controls.MenuItem { Header = "Open PelbeVan" };
            open.Click += (_, _) => OpenPelbeVan();
            var stop = new System.Windows.Controls.MenuItem { Header = "Stop remote support" };
            stop.Click += (_, _) =>
            {
                var a = RemoteSupportHost.Current;
                if (a is not null && a.IsSessionActive)
                    a.EndSession("The customer stopped remote support.");
                Exit(app);
            };
            menu.Items.Add(status);
            menu.Items.Add(new System.Windows.Controls.Separator());
            menu.Items.Add(open);
            menu.Items.Add(stop);

            _tray = new Wpf.Ui.Tray.Controls.NotifyIcon
            {
                TooltipText = "PelbeVan remote support is on (PelbeVan is closed) · ID " + RemoteSupportHost.HostIdDisplay,
                Icon = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Files/business_avatar_pelbevan.png")),
                Menu = menu,
                MenuOnRightClick = true
            };
            _tray.LeftDoubleClick += (_, _) => OpenPelbeVan();

            // The notify icon needs a message window host to live in.
            _trayHost = new System.Windows.Window
            {
                Width = 1,
                Height = 1,
                Left = -32000,
                Top = -32000,
                WindowStyle = System.Windows.WindowStyle.None,
                ShowInTaskbar = false,
                ShowActivated = false,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Content = _tray
            };
            // Show creates the window handle the notify icon needs. Hide follows at once, and the
            // off-screen position keeps the brief show out of sight.
            _trayHost.Show();
            _trayHost.Hide();
            // Register explicitly in case showing the host did not.
            if (!_tray.IsRegistered) _tray.Register();
        }
        catch (Exception ex)
        {
            // Tray is nice-to-have; the agent still hosts without it.
            Log("tray icon failed: " + ex.Message);
        }
    }

    static void OpenPelbeVan()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Environment.ProcessPath ?? System.IO.Path.Combine(AppContext.BaseDirectory, "PelbeVan.exe"))
            {
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true
            });
        }
        catch { }
    }

    // ----- exit -----

    static int _exiting;

    static void Exit(System.Windows.Application app)
    {
        // The idle timer, both stop events, the tray menu and SessionEnded can all call this; only
        // the first call does anything.
        if (Interlocked.Exchange(ref _exiting, 1) == 1) return;
        Log("agent exiting");
        try { _tray?.Unregister(); } catch { }
        try { _trayHost?.Close(); } catch { }
        // StopAsync runs off the Dispatcher so the UI thread is not blocked. Hosting stops and the
        // PID file is removed before the mutex goes, so a waiting PelbeVan resumes only after this
        // agent has stopped hosting.
        _ = Task.Run(async () =>
        {
            try { await RemoteSupportHost.StopAsync().ConfigureAwait(false); } catch { }
            try { if (System.IO.File.Exists(PidFile)) System.IO.File.Delete(PidFile); } catch { }
            await app.Dispatcher.InvokeAsync(() =>
            {
                // ReleaseMutex runs on the Dispatcher because the mutex belongs to the UI thread
                // that created it; called from a pool thread it would throw.
                try { _mutex?.ReleaseMutex(); } catch { }
                // Closing the last handle makes TryOpenExisting fail in other processes, which is
                // what ends WaitForBackgroundAgentToYieldAsync.
                _mutex?.Dispose();
                app.Shutdown();
            });
        });
    }

    static void Log(string line)
    {
        try
        {
            System.IO.Directory.CreateDirectory(Folder);
            var logPath = System.IO.Path.Combine(Folder, "remote-agent.log");
            System.IO.File.AppendAllText(logPath,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}");
        }
        catch { }
    }
}
