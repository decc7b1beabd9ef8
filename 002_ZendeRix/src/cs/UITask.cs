using System;
using System.Runtime.CompilerServices;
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
            // With no WPF in the process there is no application, and WPF is not loaded to ask.
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "PresentationFramework"))
            {
                action();
                return Task.CompletedTask;
            }
            return RunOnDispatcher(action);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Task RunOnDispatcher(Action action)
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
