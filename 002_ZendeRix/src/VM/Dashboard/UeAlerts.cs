using System;
using System.Collections.Generic;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>One-shot alert dedupe: each order is announced at most once.</summary>
    internal static class UeAlerts
    {
        /// <summary>
        /// Ids are compared case-insensitively and never removed, so the set lasts the whole
        /// process.
        /// </summary>
        private static readonly HashSet<string> _alerted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Returns true only the first time an order id is seen.</summary>
        public static bool IsNew(string orderId)
        {
            lock (_alerted) return _alerted.Add(orderId);
        }
    }
}
