/*
 * Keeps one process-wide IPelbeVanHelper1 in a static field: SetService stores or replaces it, and
 * GetService returns it, so SetService must run before any GetService call.
 */
using DeviceId;
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using System.Xml.Serialization;

namespace ZendeRix.cs
{
    public class PelbeVanHelper2
    {
        /// <summary>
        /// Public, so it can also be assigned directly; null means no service is set.
        /// </summary>
        public static IPelbeVanHelper1 _currentService;

        public static void SetService(IPelbeVanHelper1 service)
        {
            _currentService = service;
        }
        public static IPelbeVanHelper1 GetService()
        {
            // Throws instead of returning null, so a caller never receives a null service.
            if (_currentService == null)
            {
                throw new InvalidOperationException("IPelbeVanHelper1 is not set.");
            }
            return _currentService;
        }
    }
}
