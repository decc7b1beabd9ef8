/*
 * Holds one shared ticket-close details service, which callers register with SetService and read
 * back with GetService.
 */
namespace ZendeRix.cs
{
    public static class TicketCloseDetails
    {
        private static ITicketCloseDetailsService _service;

        public static void SetService(ITicketCloseDetailsService service)
        {
            // A later call replaces any service set before.
            _service = service;
        }

        public static ITicketCloseDetailsService GetService()
        {
            // Returns null until SetService has stored a service; IsAvailable reports this.
            return _service;
        }

        public static bool IsAvailable => _service != null;
    }
}
