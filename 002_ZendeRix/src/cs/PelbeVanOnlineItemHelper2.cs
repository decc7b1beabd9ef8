/*
 * Holds one shared IPelbeVanOnlineItemHelper in a static field: SetService stores it, replacing
 * any earlier one, and GetService returns it.
 */
using System;

namespace ZendeRix.cs
{
    public class PelbeVanOnlineItemHelper2
    {

        public static IPelbeVanOnlineItemHelper _currentService;

        public static void SetService(IPelbeVanOnlineItemHelper service)
        {
            _currentService = service;
        }

        public static IPelbeVanOnlineItemHelper GetService()
        {
            // SetService must run before any call here, and passing null to SetService also leads
            // to this exception.
            if (_currentService == null)
            {
                throw new InvalidOperationException("IPelbeVanHelper1 is not set.");
            }
            return _currentService;
        }
    }
}
