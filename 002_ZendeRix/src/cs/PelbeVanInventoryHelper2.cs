/*
 * Keeps one process-wide IPelbeVanInventoryHelper in a static field, which SetService stores and
 * GetService returns, throwing InvalidOperationException until a non-null service is set.
 */
using System;

namespace ZendeRix.cs
{
    #region PelbeVanHelperInventory2

    public class PelbeVanInventoryHelper2
    {
        public static IPelbeVanInventoryHelper _currentService;

        public static void SetService(IPelbeVanInventoryHelper service)
        {
            // Passing null clears the service, so later GetService calls throw again.
            _currentService = service;
        }

        public static IPelbeVanInventoryHelper GetService()
        {
            if (_currentService == null)
            {
                throw new InvalidOperationException("IPelbeVanInventoryHelper is not set.");
            }

            return _currentService;
        }
    }
    #endregion
}
