/*
 * Keeps shared dashboard state: a settable last-activities viewmodel and a reload event that
 * callers raise through RequestReloadAsync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZendeRix.VM.Dashboard;

public static class DashboardStatic
{
    public static UCLastActivitiesVM? LastActivitiesVMStatic { get; set; }
    
    // Event for reload requests
    public static event Func<Task>? OnReloadRequested;
    public static async Task RequestReloadAsync()
    {
        if (OnReloadRequested != null)
            foreach (var handler in OnReloadRequested.GetInvocationList())
                try 
                {
                    // Handlers are awaited one at a time, and an exception from one is swallowed
                    // so later handlers still run.
                    await ((Func<Task>)handler)(); 
                }
                catch (Exception) {}
    }   

        private static UCLastActivitiesVM _lastActivitiesVMStatic;
}
