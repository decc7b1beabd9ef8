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
        /// <summary>The variant's code (barcode) when the line is one coded unit of a variant.</summary>
        public string VCode { get; set; } = "";
        /// <summary>The purchase bill (inventory InvNo key) the line came from.</summary>
        public string PurchaseInvId { get; set; } = "";
        public string BatchId { get; set; } = "";

        public PurchaseDetails purchaseDetails { get; set; } = new PurchaseDetails();

        /// <summary>A copy of this bill line for one variant (its index, code and name) with that quantity.</summary>
        public BatchKey WithVariant(int vIdx, string vCode, string vName, double qty)
        {
            var copy = (BatchKey)MemberwiseClone();
            copy.VIdx = vIdx;
            copy.VCode = vCode ?? "";
            copy.VName = vName ?? "";
            copy.purchaseDetails = new PurchaseDetails
            {
                InvNo = purchaseDetails.InvNo,
                BillNo = purchaseDetails.BillNo,
                Date = purchaseDetails.Date,
                Qty = qty,
                ItemBuyingPrice = purchaseDetails.ItemBuyingPrice,
                free = purchaseDetails.free,
                Tax = purchaseDetails.Tax,
                Discount = purchaseDetails.Discount
            };
            return copy;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is BatchKey other)) return false;

            // VName and purchaseDetails take no part in equality; each coded unit (VCode) of a variant is its own key.
            return UID == other.UID &&
                   BatchNo == other.BatchNo &&
                   Exp?.Date == other.Exp?.Date &&
                   Mfg?.Date == other.Mfg?.Date && VIdx == other.VIdx &&
                   string.Equals(VCode, other.VCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same day-only fields as Equals, because keys that compare equal must hash
        /// equally.
        /// </summary>
        public override int GetHashCode() =>
            HashCode.Combine(UID, BatchNo, Exp?.Date, Mfg?.Date,VIdx, (VCode ?? "").ToUpperInvariant());
    }
}
