using System;
using ZendeRix.VM.Restaurant;

namespace PelbeVan.cs
{
    /// <summary>
    /// Caller-ID pop-ups on this workstation: the notifier turns the paired phones' call events
    /// into toasts (shown by the shell's CallerIdToastHost) and chimes on a new one.
    /// </summary>
    public static class CallerIdHost
    {
        public static void Install(Action chime)
        {
            CallerIdNotifierVM.OnAlertSound = chime;
            CallerIdNotifierVM.Start();
        }

        public static void Uninstall()
        {
            CallerIdNotifierVM.Stop();
            CallerIdNotifierVM.OnAlertSound = null;
        }
    }
}
