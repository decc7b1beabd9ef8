/*
 * Holds one shared IPelbeVanItemHelper in a static field, so SetService must run before
 * GetService, which throws InvalidOperationException while none is set.
 */
using System;

namespace ZendeRix.cs
{
    public class PelbeVanItemHelper2
    {
        
        public static IPelbeVanItemHelper _currentService;
        /// <summary>
        /// Passing null clears the stored service, so later GetService calls throw again.
        /// </summary>
        public static void SetService(IPelbeVanItemHelper service)=> _currentService = service;
        public static IPelbeVanItemHelper GetService()
        {
            if (_currentService == null)
            {
                throw new InvalidOperationException("IPelbeVanHelper1 is not set.");
            }
            return _currentService;
        }
    }
   
}
