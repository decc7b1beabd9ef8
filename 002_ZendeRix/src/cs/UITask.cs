using System;
using System.Threading.Tasks;
using System.Windows;

namespace ZendeRix.cs
{
    /// <summary>
    /// Runs work on the UI thread from background code and lets the caller await it.
    /// </summary>
    public static class UITask
    {
        /// <summary>
        /// Runs the action on the application's UI thread (at once when already on it, or when
        /// there is no application, as in a test) and completes when it has run.
        /// </summary>
        public static Task Run(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action).Task;
        }
    }
}
