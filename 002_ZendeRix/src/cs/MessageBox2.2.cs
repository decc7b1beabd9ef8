/*
 * Holds one process-wide IMessageBoxService in a public static field; SetService must run before
 * GetService, which throws InvalidOperationException while the field is still null.
 */
using ZendeRix;
using System;

namespace ZendeRix.cs
{
    public class MessageBox2
    {
        public static IMessageBoxService _currentService;

        public static void SetService(IMessageBoxService service)
        {
            _currentService = service;
        }

        public static IMessageBoxService GetService()
        {
            if (_currentService == null)
            {
                throw new InvalidOperationException("MessageBoxService is not set.");
            }
            return _currentService;
        }
    }
}
