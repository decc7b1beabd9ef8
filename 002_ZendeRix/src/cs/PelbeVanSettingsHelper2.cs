using System;

namespace ZendeRix.cs
{
    /// <summary>
    /// Holds the settings service (IPelbeVanSettingsHelper) the running app registered at startup,
    /// so shared code reads the settings files without knowing which app is running.
    /// </summary>
    public class PelbeVanSettingsHelper2
    {
        public static IPelbeVanSettingsHelper _currentService;

        public static void SetService(IPelbeVanSettingsHelper service)
        {
            _currentService = service;
        }

        /// <summary>Throws when no service has been registered.</summary>
        public static IPelbeVanSettingsHelper GetService()
        {
            if (_currentService == null) throw new InvalidOperationException("PelbeVanSettingsHelper service is not set.");
            return _currentService;
        }
    }
}
