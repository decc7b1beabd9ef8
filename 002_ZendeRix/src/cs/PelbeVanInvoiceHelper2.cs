/*
 * Keeps one shared IPelbeVanInvoiceHelper in a static field: SetService must run first, or
 * GetService throws InvalidOperationException.
 */
namespace ZendeRix.cs
{
    public class PelbeVanInvoiceHelper2
    {
        public static IPelbeVanInvoiceHelper? _currentService;


        public static void SetService(IPelbeVanInvoiceHelper service)
        {
            // Each call replaces any service set earlier.
            _currentService = service;
        }

        public static IPelbeVanInvoiceHelper GetService()
        {
            if (_currentService == null)
                throw new InvalidOperationException("IPelbeVanInvoiceHelper is not set.");
            return _currentService;
        }
    }
}
