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
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace ZendeRix.cs
{
    public static class PelbeVanFinanceHelper
    {
        /// <summary>
        /// Arguments pass unchanged to PelbeVanFinanceHelper2, including the empty cost centre and
        /// null dates used when callers omit them.
        /// </summary>
        public static Task<double> GetAccountBalance(string AccId, string Costcentre = "", DateTime? fromDate = null, DateTime? toDate = null)
        {
            return PelbeVanFinanceHelper2.GetAccountBalance(AccId, Costcentre, fromDate, toDate);
        }
    }
}
