/*
 * Holds one IAesGcmService in a static field, which SetService replaces and GetService returns
 * (null until set).
 */
namespace ZendeRix.Helper
{
    public static class AesGcmCrypto
    {
        private static IAesGcmService _currentService;

        public static void SetService(IAesGcmService service)
        {
            _currentService = service;
        }

        public static IAesGcmService GetService()
        {
            return _currentService;
        }
    }
}
