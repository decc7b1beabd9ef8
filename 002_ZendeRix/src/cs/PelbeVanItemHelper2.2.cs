using ZendeRix.Interfaces;
namespace ZendeRix.cs
{
    public class PelbeVanItemHelper2
    {
        public static IPelbeVanItemHelper? _currentService;
    
        // Method to set the service
        public static void SetService(IPelbeVanItemHelper service)
        {
            // A later call replaces the service for every caller.
            _currentService = service;
        }
    
        // Method to retrieve the current service safely
        public static IPelbeVanItemHelper? GetService()
        {
            // Throws until SetService stores a non-null service, so callers never get null.
            if (_currentService == null)
            {
                throw new InvalidOperationException("IPelbeVanHelper1 is not set.");
            }
    
            return _currentService;
        }
    }
}
