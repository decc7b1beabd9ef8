using ZendeRix.Models;
using ZendeRix.VM;
using System;

namespace ZendeRix.VM
{
    internal class BatchKey
    {
        public string UID { get; set; }
        public string VName { get; set; } = "";
        public string BatchNo { get; set; }
        public DateTime? Exp { get; set; }
        public DateTime? Mfg { get; set; }
        public int VIdx { get; set; }

        public PurchaseDetails purchaseDetails { get; set; } = new PurchaseDetails();

        public override bool Equals(object obj)
        {
            if (!(obj is BatchKey other)) return false;

            // VName and purchaseDetails take no part in equality.
            return UID == other.UID &&
                   BatchNo == other.BatchNo &&
                   Exp?.Date == other.Exp?.Date &&
                   Mfg?.Date == other.Mfg?.Date && VIdx == other.VIdx;
        }

        /// <summary>
        /// Uses the same day-only fields as Equals, because keys that compare equal must hash
        /// equally.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(UID, BatchNo, Exp?.Date, Mfg?.Date,VIdx);
    }
}
