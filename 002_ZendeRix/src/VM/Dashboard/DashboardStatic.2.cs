/*
 * Keeps one shared last-activities view model and a static reload event that any code can
 * subscribe to or trigger. RequestReloadAsync awaits the subscribers one at a time, in order, and
 * does nothing when none are registered.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Dashboard
{
    public static class DashboardStatic
    {
        private static UCLastActivitiesVM _lastActivitiesVMStatic;

        public static UCLastActivitiesVM LastActivitiesVMStatic
        {
            get => _lastActivitiesVMStatic;
            set => _lastActivitiesVMStatic = value;
        }

        /// <summary>
        /// Event yang akan dipanggil untuk meminta reload ulang
        /// </summary>
        public static event Func<Task>? OnReloadRequested;

        /// <summary>
        /// Trigger reload
        /// </summary>
        public static async Task RequestReloadAsync()
        {
            if (OnReloadRequested != null)
            {
                // Each handler is awaited separately, because awaiting the event itself would only
                // give back the Task from the last subscriber.
                foreach (var handler in OnReloadRequested.GetInvocationList().Cast<Func<Task>>())
                {
                    try
                    {
                        await handler();
                    }
                    catch (Exception)
                    {
                        // biar satu gagal tidak stop semua
                    }
                }
            }
        }
    }
}
