using ZendeRix.cs;
using System;


namespace ZendeRix.cs
{
    public class PelbeVanHelper2
    {
        /// <summary>
        /// Public field, so direct reads skip GetService's null check.
        /// </summary>
        public static IPelbeVanHelper1? _currentService;

        /// <summary>
        /// Sets the desired IPelbeVanHelper1 service for use.
        /// </summary>
        /// <param name="service">The service to set.</param>
        public static void SetService(IPelbeVanHelper1 service)
        {
            _currentService = service;
        }

        /// <summary>
        /// Retrieves the desired IPelbeVanHelper1 service instance.
        /// </summary>
        /// <returns>The IPelbeVanHelper1 instance based on the configuration.</returns>
        public static IPelbeVanHelper1 GetService()
        {

            // GetService throws rather than returning null, so SetService must run before any
            // caller asks for the service.
            if (_currentService == null)
            {
                throw new InvalidOperationException("IPelbeVanHelper1 is not set.");
            }

            return _currentService;
        }
    }
}
