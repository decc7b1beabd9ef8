using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// How library code reaches the UI thread without knowing the UI: the app sets both hooks at
    /// start (its dispatcher). Unset, work runs on the calling thread and every thread counts as
    /// the UI thread, which is what a host without a UI (tests, the agent) needs.
    /// </summary>
    public static class UiThreadBridge
    {
        /// <summary>Queues the action on the UI thread. Async lambdas run as fire-and-forget.</summary>
        public static Action<Action> InvokeOnUiThread { get; set; } = action => action();

        /// <summary>Set by the app: whether the calling thread is its UI thread.</summary>
        public static Func<bool>? UiThreadCheck { get; set; }

        public static bool IsOnUiThread() => UiThreadCheck?.Invoke() ?? true;
    }
}
