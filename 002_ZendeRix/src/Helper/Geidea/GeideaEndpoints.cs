namespace ZendeRix.Helper.Geidea
{
    /// <summary>
    /// Geidea merchant HTTP API base URLs by region.
    /// KSA <c>https://api.ksamerchant.geidea.net/payment-intent/api</c> and UAE ― see official Geidea HPP doc
    /// (KSA, UAE, Oman, Bahrain vs KWT/QAT bases differ) — wrong base = Network error.
    /// </summary>
    public static class GeideaEndpoints
    {
        /// <summary>
        /// Starts with "/". It is appended to a base whose trailing slashes have been trimmed.
        /// </summary>
        public const string CreateSessionPath = "/payment-intent/api/v2/direct/session";

        /// <summary>API base for Create Session from merchant region (SAR → SA, AED → AE).</summary>
        public static string GetPaymentIntentApiBase(string region)
        {
            // The region is trimmed and matched without regard to case, so " ksa " maps to the KSA
            // base. Null, blank or unknown regions get the default base.
            var r = region?.Trim().ToUpperInvariant();
            if (r is "SA" or "KSA") return "https://api.ksamerchant.geidea.net";
            if (r is "AE" or "UAE") return "https://api.geidea.ae";
            return "https://api.merchant.geidea.net";
        }

        /// <summary>Hosted Payment Page script URL per region (cookies/session are region-bound).</summary>
        public static string GetHppScriptUrl(string region)
        {
            // Uses the same region matching as the API base. Keep the two lists aligned so the
            // script and the session share a region.
            var r = region?.Trim().ToUpperInvariant();
            if (r is "SA" or "KSA") return "https://www.ksamerchant.geidea.net/hpp/geideaCheckout.min.js";
            if (r is "AE" or "UAE") return "https://payments.geidea.ae/hpp/geideaCheckout.min.js";
            return "https://www.merchant.geidea.net/hpp/geideaCheckout.min.js";
        }
    }
}
