using Newtonsoft.Json.Linq;
using System;

namespace ZendeRix.Helper.PineLabs
{
    /// <summary>
    /// Newtonsoft fills this class from the response JSON. Property names must match the response
    /// fields.
    /// </summary>
    public sealed class PineLabsCloudResult
    {
        /// <summary>Plutus_TransactionDetailList[0].ResponseCode, or -1 on an HTTP error or unreadable response.</summary>
        public int ResponseCode { get; set; }
        public string ResponseMessage { get; set; } = "";
        public long PlutusTransactionReferenceID { get; set; }
        public JArray? TransactionData { get; set; }
        public JArray? AdditionalInfo { get; set; }

        /// <summary>
        /// Value of the first entry whose <c>Tag</c> matches <paramref name="tagName"/>
        /// (case-insensitive), looked up in <see cref="TransactionData"/>, or in
        /// <see cref="AdditionalInfo"/> when that is null. Null if the tag isn't present.
        /// </summary>
        public string? GetTag(string tagName)
        {
            // When TransactionData is present but empty, AdditionalInfo is not searched.
            var arr = TransactionData ?? AdditionalInfo;
            if (arr == null) return null;
            foreach (var tok in arr)
            {
                // The first match wins and later duplicates are ignored. A matching entry with no
                // Value returns null, the same as a missing tag.
                if (string.Equals(tok?["Tag"]?.ToString(), tagName, StringComparison.OrdinalIgnoreCase))
                    return tok?["Value"]?.ToString();
            }
            return null;
        }
    }
}
