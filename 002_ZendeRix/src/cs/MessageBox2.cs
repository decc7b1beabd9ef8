using System;

namespace ZendeRix.cs
{
    public class MessageBox2
    {
        // This holds the reference to whichever app's MessageBoxService
        // was registered at startup. It gets set once by SetService(),
        // and then any shared code can use it without
        // needing to know which app is running
        public static IMessageBoxService _currentService;

        public static void SetService(IMessageBoxService service)
        {
            _currentService = service;

        }

        /// <summary>
        /// Returns the registered MessageBoxService for shared code;
        /// throws when none has been set.
        /// </summary>
        public static IMessageBoxService GetService()
        {
            // Throws instead of returning null, so a missing startup registration surfaces at the
            // first use. Each SetService call replaces the previous service.
            if (_currentService == null) throw new InvalidOperationException("MessageBoxService is not set.");
            return _currentService;
        }

    }
}
