using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using Timer = System.Timers.Timer;

namespace ZendeRix.VM;

// Polls the open Staff_workflow rows every minute and surfaces task
// prompts to the logged-in staff member.
//
// Behaviour:
//   - Tasks whose target time has passed → arrival popup
//     (Start Now / Snooze), shown once per row to the assignee(s).
//   - Unassigned tasks → PromptUnassignedAsync: Accept / Snooze 5min.
//   - Tasks assigned to you → PromptAssignedAsync: Okay / Pass to
//     someone, within the 30 minutes before the target time.
//   - Push events from other clients trigger an immediate
//     TickSingleAsync(idx) so the popup appears without waiting for
//     the next minute.
public static class TaskAssignmentPollerVM
{
    /// <summary>
    /// Null means the poll is stopped. Start uses this as its only "already running" flag, and Stop
    /// sets it back to null.
    /// </summary>
    private static Timer? _timer;
    /// <summary>
    /// Filled only while null (??=). A later Start cannot replace a captured context, and Stop
    /// never clears it.
    /// </summary>
    private static SynchronizationContext? _uiContext;

    // Rows the user is currently being shown — don't re-prompt while the
    // prompt is open.
    private static readonly System.Collections.Generic.HashSet<string> _inFlight = new();
    /// <summary>
    /// Per-client quiet period, keyed by idx and compared against UtcNow. It is stamped 5 minutes
    /// after an unassigned prompt closes and 15 minutes after an assigned one. Expired entries stay
    /// in the map and simply compare false; only Stop removes them.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, DateTime> _selfSuppressUntil = new();

    // Rows whose TargetDateTime has already passed and that have been
    // surfaced once.
    private static readonly System.Collections.Generic.HashSet<string> _arrivedShownLocal = new();

    // Pending one-shot arrival timers, keyed on the row's idx.
    private static readonly System.Collections.Generic.Dictionary<string, Timer> _arrivalTimers = new();
    /// <summary>
    /// Guards _arrivalTimers only. Arrival timer callbacks run on pool threads.
    /// </summary>
    private static readonly object _arrivalTimersLock = new();
    /// <summary>
    /// Guards _inFlight, _selfSuppressUntil and _arrivedShownLocal.
    /// </summary>
    private static readonly object _stateLock = new();

    private static bool Locked(Func<bool> f)
    {
        lock (_stateLock) return f();
    }

    // Hooks: caller wires up before Start so this VM stays decoupled from
    // the UI. Each is invoked on the UI thread.
    public static Action? OnAlarmStart { get; set; }
    /// <summary>
    /// Every prompt calls OnAlarmStart before its dialog and OnAlarmStop in a finally, so the two
    /// always come in pairs. Exceptions from either hook are swallowed.
    /// </summary>
    public static Action? OnAlarmStop { get; set; }

    /// <summary>Called once after login. Calling again while the timer is
    /// running does nothing.</summary>
    public static void Start()
    {
        // Capture the UI SynchronizationContext so the prompts can be
        // marshalled back to the UI thread.
        _uiContext ??= SynchronizationContext.Current;

        // The context is captured before this check. A later Start from the UI thread can
        // therefore still fill it in when an earlier call had none.
        if (_timer != null) // already running
        {
            return;
        }

        // 60,000 ms between ticks.
        _timer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds)
        {
            AutoReset = true
        };
        // Elapsed runs on a pool thread and the task is discarded. TickAsync catches its own
        // exceptions, and _ticking skips a tick that overlaps a running one.
        _timer.Elapsed += (_, _) => { _ = TickAsync(); };
        _timer.Start();

        // Run one tick immediately so the first prompt lands within ~1 second
        // of login, not 60s later.
        _ = TickAsync();
    }

    public static void Stop()
    {
        if (_timer != null)
        {
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }
        // With these sets cleared, a later Start treats every row as new: rows that already
        // arrived pop again.
        lock (_stateLock)
        {
            _inFlight.Clear();
            _selfSuppressUntil.Clear();
            _arrivedShownLocal.Clear();
        }
        lock (_arrivalTimersLock)
        {
            foreach (var kv in _arrivalTimers)
            {
                // Stopping each pending one-shot keeps its arrival popup from firing after Stop.
                // Prompts already on screen are not closed, and their finally blocks still update
                // _inFlight and _selfSuppressUntil after this clear.
                try { kv.Value.Stop(); kv.Value.Dispose(); } catch { }
            }
            _arrivalTimers.Clear();
        }
    }

    // ============================================================
    // Core tick.
    // ============================================================
    // Guards against overlapping ticks.
    private static bool _ticking;

    public static async Task TickAsync()
    {
        // The finally below always resets _ticking, so a failing load cannot block later ticks.
        if (_ticking) return;
        // While alerts are off, nothing is marked as arrived. Rows that pass their target
        // meanwhile are handled on the first tick after alerts are turned back on.
        if (!ZendeRix.Models.SettingsModel._PelbevanSet.TaskAlertsEnabled) return;

        _ticking = true;
        try
        {
            var runtime = PelbevanPref._runtime;
            // Empty when not logged in. Every matching helper requires a non-empty id or name, so
            // empty values never match a row.
            string meId = runtime?.LoginData?.userId ?? "";
            string meName = runtime?.loginUserName ?? "";

            var open = await StaffWorkflowHelper.LoadOpenAsync(500);
            // Both clocks are read once per tick. Local now is compared with TargetDateTime, and
            // UTC now with SnoozeUntilUtc and the suppression stamps.
            DateTime now = DateTime.Now;
            DateTime utcNow = DateTime.UtcNow;

            foreach (var t in open)
            {
                if (t == null) continue;
                if (string.IsNullOrEmpty(t.idx)) continue;
                if (t.IsCompleted) continue;
                // This check runs before the arrival check. A row whose prompt is open gets no
                // arrival popup until that prompt closes.
                if (Locked(() => _inFlight.Contains(t.idx))) continue; // already showing

                // ARRIVAL CHECK: if TargetDateTime has passed, mark the row
                // as arrived and surface the arrival popup once.
                if (t.TargetDateTime.HasValue && t.TargetDateTime.Value <= now
                    && !(t.SnoozeUntilUtc.HasValue && t.SnoozeUntilUtc.Value > utcNow))
                {
                    // Add returns false when the idx is already present, so each row is marked and
                    // popped at most once until Stop or a snooze removes it.
                    if (Locked(() => _arrivedShownLocal.Add(t.idx)))
                    {
                        // Not awaited, and a failure is not observed; the popup still shows.
                        _ = StaffWorkflowHelper.MarkArrivedAsync(t.idx);

                        // Only the assignee(s) get the arrival popup.
                        if (ShouldNotifyArrival(t, meId, meName))
                        {
                            MarshalRaiseArrivedDialog(t);
                        }
                    }
                    // An assigned, arrived row stops here. InPromptWindow would reject it anyway,
                    // because its target has passed.
                    if (!string.IsNullOrWhiteSpace(t.staff_name)) continue;
                    // Unassigned + arrived: fall through so the prompt
                    // gate below picks it up.
                }

                // Not arrived yet — schedule a one-shot arrival timer.
                if (t.TargetDateTime.HasValue && !Locked(() => _arrivedShownLocal.Contains(t.idx))) ScheduleArrival(t);

                // Only staff_name decides here. A row with AssignedToNames but a blank staff_name
                // counts as unassigned for the prompts below, while ShouldNotifyArrival treats it
                // as assigned.
                bool isUnassigned = string.IsNullOrWhiteSpace(t.staff_name);
                // The snooze is read from the row itself, so it applies to every client. A null
                // value means not snoozed.
                bool inSnooze = t.SnoozeUntilUtc.HasValue && t.SnoozeUntilUtc.Value > utcNow;
                // This quiet period is local to this client and is set when one of its prompts
                // closes.
                bool recentlySelfStamped = Locked(() => _selfSuppressUntil.TryGetValue(t.idx,out var suppUntil) && suppUntil > utcNow);
                bool iAlreadyAccepted = HasAcceptedByMe(t, meId, meName);
                // A creator is never asked to accept their own task.
                bool iCreated = IsCreator(t, meId, meName);

                // ---- Decision: unassigned → PromptUnassigned ----
                // Prompts unless the row is snoozed, was just handled on this
                // client, was already accepted by me or was created by me.
                if (isUnassigned && !inSnooze && !recentlySelfStamped && !iAlreadyAccepted && !iCreated)
                {
                    // Add is false while a prompt for this row is open. The idx is removed only in
                    // the prompt's finally block.
                    if (Locked(() => _inFlight.Add(t.idx)))
                    {
                        _ = PromptUnassignedAsync(t, meId, meName);
                    }
                    // Continues even when nothing was shown, so the assigned branch never runs for
                    // an unassigned row.
                    continue;
                }

                // ---- Decision: assigned to me AND inside pre-due window → PromptAssigned ----
                if (!isUnassigned
                    && !string.IsNullOrEmpty(meName)
                    && string.Equals(t.staff_name, meName, StringComparison.OrdinalIgnoreCase)
                    && !recentlySelfStamped
                    && InPromptWindow(t, now)
                    && Locked(() => _inFlight.Add(t.idx)))
                {
                    // This poll matches staff_name only, while TickSingleAsync uses
                    // IsAssignedToMe, which prefers AssignedToNames. _inFlight.Add is the last
                    // condition, so the idx is claimed only when every other test passed.
                    _ = PromptAssignedAsync(t, meId, meName);
                }
            }
        }
        catch
        {
            // Silent — the poll is best-effort. Next tick will retry.
        }
        finally
        {
            _ticking = false;
        }
    }

    /// <summary>
    /// Single-row immediate tick. Called when a TaskEventBusVM event arrives.
    /// Runs the same prompt-decision logic as the 1-minute poll, but only
    /// for the one row touched by the push event — so the user sees the
    /// relevant popup right after the remote action instead of
    /// up to 60s later. Bypasses the _ticking gate because each push event
    /// should trigger its own prompt independently.
    /// </summary>
    public static async Task TickSingleAsync(string idx)
    {
        if (string.IsNullOrEmpty(idx)) return;
        if (!ZendeRix.Models.SettingsModel._PelbevanSet.TaskAlertsEnabled) return;

        try
        {
            // The row is reloaded so the decision sees the state left by the remote action, not a
            // cached copy.
            var t = await StaffWorkflowHelper.LoadByIdAsync(idx);
            if (t == null) return;                  // soft-deleted or missing
            if (t.IsCompleted) return;              // nothing to prompt about
            if (Locked(() => _inFlight.Contains(t.idx))) return;  // already showing this prompt

            var runtime = PelbevanPref._runtime;
            string meId   = runtime?.LoginData?.userId ?? "";
            string meName = runtime?.loginUserName ?? "";
            DateTime now    = DateTime.Now;
            DateTime utcNow = DateTime.UtcNow;

            // Arrival: TargetDateTime has passed → show attention popup
            // (Start Now / Snooze 5 min). This is the same gate the 1-min
            // poll uses, just triggered immediately by the push event
            // instead of waiting up to 60 s for the next tick.
            if (t.TargetDateTime.HasValue && t.TargetDateTime.Value <= now)
            {
                if (Locked(() => _arrivedShownLocal.Add(t.idx)))
                {
                    _ = StaffWorkflowHelper.MarkArrivedAsync(t.idx);

                    // Only notify assigned arrivals — see the matching
                    // note in the poll branch.
                    if (ShouldNotifyArrival(t, meId, meName))
                    {
                        MarshalRaiseArrivedDialog(t);
                    }
                }
                if (!string.IsNullOrWhiteSpace(t.staff_name)) return;
                // Unassigned + arrived: fall through to PromptUnassigned.
            }

            // Arrival not yet detected → schedule the arrival timer, same
            // as the 1-min poll does.
            if (t.TargetDateTime.HasValue && !Locked(() => _arrivedShownLocal.Contains(t.idx))) ScheduleArrival(t);

            bool isUnassigned = string.IsNullOrWhiteSpace(t.staff_name);
            bool inSnooze = t.SnoozeUntilUtc.HasValue && t.SnoozeUntilUtc.Value > utcNow;
            bool recentlySelfStamped = Locked(() => _selfSuppressUntil.TryGetValue(t.idx, out var suppUntil)
                                       && suppUntil > utcNow);
            bool iAlreadyAccepted = HasAcceptedByMe(t, meId, meName);
            bool iCreated = IsCreator(t, meId, meName);

            // Unassigned → PromptUnassigned (same rules as TickAsync).
            if (isUnassigned && !inSnooze && !recentlySelfStamped && !iAlreadyAccepted && !iCreated)
            {
                if (Locked(() => _inFlight.Add(t.idx)))
                    _ = PromptUnassignedAsync(t, meId, meName);
                // Returns even when a prompt is already open, mirroring the continue in TickAsync.
                return;
            }

            // Assigned to me AND in pre-due window → PromptAssigned.
            if (IsAssignedToMe(t, meName)
                && !recentlySelfStamped
                && InPromptWindow(t, now)
                && Locked(() => _inFlight.Add(t.idx)))
            {
                _ = PromptAssignedAsync(t, meId, meName);
            }
        }
        catch
        {
            // Silent — push events may race with TickAsync; next poll
            // picks up the row at worst.
        }
    }

    // ============================================================
    // Prompts
    // ============================================================
    private static bool InPromptWindow(Staff_workflow t, DateTime now)
    {
        // Prompt during the 30 minutes before the target datetime.
        if (t.TargetDateTime is null) return true;       // no fixed time → prompt anytime
        // Rows with no target are prompted on every pass outside the quiet period. After Okay,
        // that means again roughly every 15 minutes.
        if (t.TargetDateTime.Value <= now) return false; // already passed
        // Example: target 10:00. At 09:35 the gap is 25 min, so the prompt shows; at 09:20 it is
        // 40 min, so it does not. With the 15-minute quiet period, an Okay at 09:30 allows one
        // more prompt around 09:45 and none from 10:00.
        return (t.TargetDateTime.Value - now).TotalMinutes <= 30;
    }

    // Unassigned-task prompt:
    //   Yes = "I Accept" → assign to me
    //   No  = "Snooze"   → parks it for 5 min
    private static async Task PromptUnassignedAsync(Staff_workflow t, string meId, string meName)
    {
        string whenStr = FormatWhen(t.TargetDateTime);
        var msg = $"You have \"{t.task}\" at {whenStr}, are you ready to do this task?";

        // Awaiting completes only after the dialog closes and the finally block below has run.
        await RunOnUi(async () =>
        {
            try { OnAlarmStart?.Invoke(); } catch { /* swallow */ }

            try
            {
                MessageBoxResult r = await ZendeRix.cs.MessageBox2.GetService().ShowMD(
                    msg,
                    "Ready?",
                    ZendeRix.Constants.MessageBoxButton.YesNo,
                    ZendeRix.Constants.MessageBoxImage.Question,false,
                    "I Accept", "Snooze", "");

                // Any other result, including a dismissed dialog, takes the snooze branch.
                if (r == MessageBoxResult.Yes || r == MessageBoxResult.Primary)
                {
                    // Assign to me now.
                    await StaffWorkflowHelper.AcceptAsync(t.idx, meId, meName);
                }
                else
                {
                    // The snooze is written to the row, so other clients also hold off for 5
                    // minutes.
                    await StaffWorkflowHelper.SnoozeAsync(t.idx, meId, meName, TASK_ARRIVED_SNOOZE_MINUTES);
                }
            }catch{
                // The fallback only repeats the message. For that failure, no accept or snooze is
                // recorded.
                try { ZendeRix.cs.MessageBox2.GetService().ShowN(msg, "Ready?",10); } catch { /* swallow */ }
            }
            finally
            {
                // Stop the alarm regardless of the choice.
                try { OnAlarmStop?.Invoke(); } catch { /* swallow */ }

                lock (_stateLock)
                {
                    _inFlight.Remove(t.idx);
                    // Stamped even when the accept or snooze call failed. Example: closed at 10:02
                    // UTC, so this client does not prompt the row again before 10:07.
                    _selfSuppressUntil[t.idx] = DateTime.UtcNow.AddMinutes(5);
                }
            }
        });
    }

    // Assigned-task prompt: Okay keeps the task, "Pass to someone" clears
    // the assignment.
    private static async Task PromptAssignedAsync(Staff_workflow t, string meId, string meName)
    {
        string whenStr = FormatWhen(t.TargetDateTime);
        var msg = $"You have \"{t.task}\" at {whenStr}";

        await RunOnUi(async () =>
        {
            try { OnAlarmStart?.Invoke(); } catch { /* swallow */ }

            try
            {
                MessageBoxResult r = await ZendeRix.cs.MessageBox2.GetService().ShowMD(
                    msg,
                    "Task Reminder",
                    ZendeRix.Constants.MessageBoxButton.YesNo,
                    ZendeRix.Constants.MessageBoxImage.Asterisk,false,
                    "Okay", "Pass to someone", "");

                // Only No or Secondary passes the task. Every other result keeps the assignment.
                if (r == MessageBoxResult.No || r == MessageBoxResult.Secondary)
                {
                    // Pass — clear the assignment and let next tick see it as unassigned.
                    await StaffWorkflowHelper.PassAsync(t.idx, meId, meName);
                }
                // Yes/Okay = nothing to do; the staff already sees it in their inbox.

            }catch{
                try { ZendeRix.cs.MessageBox2.GetService().ShowN(msg,"Task Reminder", 10); } catch { /* swallow */ }
            }
            finally
            {
                // Stop the alarm regardless of the choice.
                try { OnAlarmStop?.Invoke(); } catch { /* swallow */ }

                lock (_stateLock)
                {
                    _inFlight.Remove(t.idx);
                    // A longer quiet period than the unassigned prompt's 5 minutes, so an acknowledged
                    // reminder does not return on the next tick.
                    _selfSuppressUntil[t.idx] = DateTime.UtcNow.AddMinutes(15);
                }
            }
        });
    }

    // ============================================================
    // Helpers
    // ============================================================

    // Full attention popup at TargetDateTime. For unassigned rows the
    // staff is shown an urgent "task is due, still unassigned" prompt.
    //
    // Always routes the UI work through RunOnUi.
    // The arrival path is also fired from a System.Timers.Timer.Elapsed
    // callback (see ScheduleArrival) — that thread isn't the UI thread,
    // so the dialog has to be marshalled to the captured UI context.
    private static void MarshalRaiseArrivedDialog(Staff_workflow t)
    {
        string whenStr = FormatWhen(t.TargetDateTime);
        bool unassigned = string.IsNullOrWhiteSpace(t.staff_name);
        string title = unassigned ? "URGENT — Unassigned task is due" : "Task Started";
        string msg = unassigned
            ? $"\"{t.task}\" was due at {whenStr} and is still UNASSIGNED.\n" +
              $"Start it now or snooze for {TASK_ARRIVED_SNOOZE_MINUTES} min."
            : $"\"{t.task}\" is due now ({whenStr}).\nAssignee: {t.staff_name}";

        // Not awaited. The caller returns at once, and the dialog's outcome is handled entirely
        // inside this body.
        RunOnUi(async () =>
        {
            try
            {
                // Start the alarm indicator as the dialog pops.
                try { OnAlarmStart?.Invoke(); } catch { /* swallow */ }

                MessageBoxResult r = await ZendeRix.cs.MessageBox2.GetService().ShowMD(
                    msg,title,
                    ZendeRix.Constants.MessageBoxButton.YesNo,
                    unassigned
                        ? ZendeRix.Constants.MessageBoxImage.Warning
                        : ZendeRix.Constants.MessageBoxImage.Asterisk,false,
                    "Start Now", $"Snooze {TASK_ARRIVED_SNOOZE_MINUTES} min", "");

                // The login is read again at click time, after the dialog has closed.
                string meId = PelbevanPref._runtime?.LoginData?.userId ?? "";
                string meName = PelbevanPref._runtime?.loginUserName ?? "";

                if (r == MessageBoxResult.Primary || r == MessageBoxResult.Yes)
                {
                    await StaffWorkflowHelper.StartAsync(t.idx, meId, meName);

                    // Reload the row so the editor shows the new state and
                    // assignee. Fallback to the original t only if the load fails.
                    var fresh = await StaffWorkflowHelper.LoadByIdAsync(t.idx);
                    OpenTaskEditor(fresh ?? t);
                }
                else if (r == MessageBoxResult.Secondary || r == MessageBoxResult.No)
                {
                    // Only an explicit snooze re-arms the popup. Closing the dialog any other way
                    // leaves the row marked as shown.
                    await StaffWorkflowHelper.SnoozeAsync(t.idx, meId, meName, TASK_ARRIVED_SNOOZE_MINUTES);
                    // Allow the task to show itself again when ready.
                    lock (_stateLock) _arrivedShownLocal.Remove(t.idx);
                    // Re-arm the arrival timer for the end of the snooze.
                    ScheduleArrivalAfter(t.idx, TimeSpan.FromMinutes(TASK_ARRIVED_SNOOZE_MINUTES));
                }
            }
            catch
            {
                try { ZendeRix.cs.MessageBox2.GetService().ShowN(msg, title,10) ; }catch{}
            }
            finally
            {
                // Release the indicator regardless of which button was chosen.
                try { OnAlarmStop?.Invoke(); } catch { /* swallow */ }
            }
        });
    }

    // Snooze duration (minutes) applied when the operator snoozes a task.
    private const int TASK_ARRIVED_SNOOZE_MINUTES = 5;

    /// <summary>
    /// Open the workflow editor for the row in edit mode. The
    /// WorkFlowAddVM is built from the row through a Newtonsoft JSON
    /// round-trip.
    /// </summary>
    private static void OpenTaskEditor(Staff_workflow t)
    {
        try
        {
            // Only properties whose JSON names match WorkFlowAddVM are copied; the rest keep their
            // defaults.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(t);
            var add = Newtonsoft.Json.JsonConvert
                .DeserializeObject<ZendeRix.VM.Hrm.WorkFlowAddVM>(json);
            if (add == null) return;
            add.isEditing = true;
            ZendeRix.cs.PelbevanHRMHelper2.GetService().OpenWorkFlowAdd(add);
        }
        catch (Exception ex)
        {
            // Don't crash the UI thread — this is a courtesy fallback.
            try { ZendeRix.cs.MessageBox2.GetService().ShowE(ex.Message, "", 2); }catch { /* swallow */ }
        }
    }

    /// <summary>
    /// Schedule an arrival-trigger timer for the given idx
    /// at DateTime.Now + the supplied delay. Used for the snooze re-arming
    /// path so the popup re-fires after the operator snoozes.
    /// If a timer is already pending for this idx, nothing is scheduled.
    /// </summary>
    private static void ScheduleArrivalAfter(string idx, TimeSpan delay)
    {
        if (string.IsNullOrEmpty(idx)) return;
        var ms = delay.TotalMilliseconds;
        // Timer rejects an interval of zero or less, so a zero or negative delay is raised to 10
        // ms.
        if (ms < 10) ms = 10;

        lock (_arrivalTimersLock)
        {
            // An existing pending timer wins, and the new delay is dropped.
            if (_arrivalTimers.ContainsKey(idx)) return;
            var timer = new Timer(ms) { AutoReset = false };
            // This is an async void handler on a pool thread. Any exception must be caught inside,
            // or it would escape the timer.
            timer.Elapsed += async (_, _) =>
            {
                Timer? self;
                lock (_arrivalTimersLock)
                {
                    _arrivalTimers.TryGetValue(idx, out self);
                    // The idx is removed before any await, so a new timer for the same idx can be
                    // scheduled while this one is still loading.
                    _arrivalTimers.Remove(idx);
                }
                try
                {
                    // Whichever path adds the idx first shows the popup. If the row is missing or
                    // completed, the claim is released so later ticks can handle it.
                    if (!Locked(() => _arrivedShownLocal.Add(idx))) return;
                    var row = await StaffWorkflowHelper.LoadByIdAsync(idx);
                    if (row == null || row.IsCompleted)
                    {
                        lock (_stateLock) _arrivedShownLocal.Remove(idx);
                        return;
                    }
                    string me = PelbevanPref._runtime?.LoginData?.userId ?? "";
                    string meNm = PelbevanPref._runtime?.loginUserName ?? "";
                    // Unlike ScheduleArrival, this path does not call MarkArrivedAsync; it only
                    // re-raises the popup.
                    if (ShouldNotifyArrival(row, me, meNm)) MarshalRaiseArrivedDialog(row);
                }
                catch { /* swallow */ }
                finally
                {
                    // self is null when Stop already took this timer out of the map; Stop disposes
                    // it in that case.
                    try { self?.Dispose(); }catch { /* swallow */ }
                }
            };
            _arrivalTimers[idx] = timer;
            timer.Start();
        }
    }

    // One-shot timer that marks the row as arrived and raises the arrival
    // popup at its TargetDateTime.
    private static void ScheduleArrival(Staff_workflow t)
    {
        if (!t.TargetDateTime.HasValue) return;
        // Local time, matching the local comparison in the tick.
        var delayMs = (t.TargetDateTime.Value - DateTime.Now).TotalMilliseconds;
        if (delayMs <= 0) return; // already past; the tick handles it

        // Only rows due within the next 5 minutes; later ones get
        // scheduled by a later tick.
        if (delayMs > 300000) return; // 300 seconds

        // Rows more than 5 minutes out wait for a later tick. Example: target 10:07:30, tick at
        // 10:02:40 gives 4 min 50 s, so the timer is scheduled.
        lock (_arrivalTimersLock)
        {
            if (_arrivalTimers.ContainsKey(t.idx)) return;
            var idx = t.idx;
            // delayMs is always above 0 and at most 300,000 here, which is a valid Timer interval.
            var timer = new Timer(delayMs) { AutoReset = false };
            timer.Elapsed += async (_, _) =>
            {
                Timer? self;
                lock (_arrivalTimersLock)
                {
                    _arrivalTimers.TryGetValue(idx, out self);
                    _arrivalTimers.Remove(idx);
                }
                try
                {
                    // The tick may reach a past-due row first; only the first Add shows the popup.
                    if (!Locked(() => _arrivedShownLocal.Add(idx))) return;
                    var row = await StaffWorkflowHelper.LoadByIdAsync(idx);
                    if (row == null || row.IsCompleted)
                    {
                        lock (_stateLock) _arrivedShownLocal.Remove(idx);
                        return;
                    }
                    
                    _ = StaffWorkflowHelper.MarkArrivedAsync(idx);

                    string me = PelbevanPref._runtime?.LoginData?.userId ?? "";
                    string meNm = PelbevanPref._runtime?.loginUserName ?? "";
                    if (ShouldNotifyArrival(row,me,meNm)) MarshalRaiseArrivedDialog(row);
                
                }catch { /* swallow */ }
                finally
                {
                    try { self?.Dispose(); }catch { /* swallow */ }
                }
            };
            _arrivalTimers[idx] = timer;
            timer.Start();
        }
    }

    private static bool HasAcceptedByMe(Staff_workflow t, string meId, string meName)
    {
        if (t.StatusHistory == null || t.StatusHistory.Count == 0) return false;
        foreach (var l in t.StatusHistory)
        {
            // Any "Accepted" entry anywhere in the history counts, even one followed by later
            // actions on the row.
            if (!string.Equals(l.Action, "Accepted", StringComparison.OrdinalIgnoreCase)) continue;
            // The id is compared case-sensitively, the name case-insensitively. An empty id or
            // name is never compared.
            if (!string.IsNullOrEmpty(meId) && string.Equals(l.ByUserId, meId, StringComparison.Ordinal)) return true;
            if (!string.IsNullOrEmpty(meName) && string.Equals(l.ByName, meName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static bool IsCreator(Staff_workflow t, string meId, string meName)
    {
        // Either an id match or a name match is enough. Both sides must be non-empty, so two empty
        // values never match.
        if (!string.IsNullOrEmpty(meId) && !string.IsNullOrEmpty(t.CreatedByUserId)
            && string.Equals(t.CreatedByUserId, meId, StringComparison.Ordinal)) return true;
        if (!string.IsNullOrEmpty(meName) && !string.IsNullOrEmpty(t.CreatedByName)
            && string.Equals(t.CreatedByName, meName, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // True when this row is assigned to the current user — by name, covering
    // the primary assignee (staff_name) and multi-assignment lists.
    private static bool IsAssignedToMe(Staff_workflow t, string meName)
    {
        // With no login name, no assigned prompt or arrival alert is ever shown.
        if (string.IsNullOrEmpty(meName)) return false;
        // A non-empty AssignedToNames alone decides, and staff_name is then ignored.
        if (t.AssignedToNames != null && t.AssignedToNames.Count > 0)
            return t.AssignedToNames.Any(n => string.Equals(n, meName, StringComparison.OrdinalIgnoreCase));
        return !string.IsNullOrWhiteSpace(t.staff_name)
            && string.Equals(t.staff_name, meName, StringComparison.OrdinalIgnoreCase);
    }

    // True when this client should pop an arrival alert for the task: an
    // unassigned task gets none, an assigned one only alerts the assignee(s).
    private static bool ShouldNotifyArrival(Staff_workflow t, string meId, string meName)
    {
        // A row counts as unassigned only when staff_name is blank and AssignedToNames is null or
        // empty.
        bool unassigned = string.IsNullOrWhiteSpace(t.staff_name) &&
            (t.AssignedToNames == null || t.AssignedToNames.Count == 0);
        if (unassigned) return false;
        return IsAssignedToMe(t, meName);
    }

    // Run a prompt body on the captured UI SynchronizationContext. The
    // returned Task completes when the prompt's async body does.
    private static Task RunOnUi(Func<Task> action)
    {
        var tcs = new TaskCompletionSource<object?>();

        async Task Run()
        {
            // The returned Task faults with the body's exception instead of throwing on the UI
            // thread.
            try { await action(); tcs.TrySetResult(null); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }

        // Without a captured context, the body runs inline on the calling thread, which may be a
        // timer thread, until its first await.
        if (_uiContext != null)
        {
            // Post only queues the work. The caller gets the Task back before the body starts.
            _uiContext.Post(_ => _ = Run(), null);
        }
        else
        {
            // No captured UI context — fall back to running directly on
            // the current thread.
            _ = Run();
        }

        return tcs.Task;
    }

    // Fire-and-forget variant of RunOnUi. Exceptions thrown by the
    // action are swallowed.
    private static void RunOnUi(Action action)
    {
        if (_uiContext != null)
        {
            // Post returns before the action runs, so its exceptions cannot reach the caller and
            // are swallowed here.
            _uiContext.Post(_ =>
            {
                try { action(); }catch { /* swallow */ }
            }, null);
        }
        else
        {
            try { action(); }catch { /* swallow */ }
        }
    }

    private static string FormatWhen(DateTime? when)
    {
        if (when is null) return "any time";
        // "HH:mm" for today, otherwise "dd MMM HH:mm".
        if (when.Value.Date == DateTime.Today) return when.Value.ToString("HH:mm");
        // Uses the current culture's month abbreviation, e.g. "07 Mar 14:30". A time today shows
        // as "14:30" only.
        return when.Value.ToString("dd MMM HH:mm");
    }
}
