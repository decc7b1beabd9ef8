using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The GST buckets delivery orders are enabled and filtered by: an invoice is Export
    /// (export or deemed export), SEZ, B2B or, by default, B2C.
    /// </summary>
    public static class DeliveryOrderTypes
    {
        public const string B2C = "B2C";
        public const string B2B = "B2B";
        public const string SEZ = "SEZ";
        public const string Export = "Export";

        /// <summary>Every bucket, in the order they are offered.</summary>
        public static IEnumerable<string> Specific { get; } = new[] { B2C, B2B, SEZ, Export };

        /// <summary>
        /// The bucket of a bill from its shipment flags and e-invoice supply type: the export flag
        /// wins over SEZ, then the supply type (EXP*/DEXP, SEZ*, B2B) decides; anything else is B2C.
        /// </summary>
        public static string Classify(bool exportImport, bool sez, string supTyp)
        {
            if (exportImport) return Export;
            if (sez) return SEZ;
            var t = (supTyp ?? "").Trim().ToUpperInvariant();
            if (t.StartsWith("EXP") || t == "DEXP") return Export;
            if (t.StartsWith("SEZ")) return SEZ;
            if (t == "B2B") return B2B;
            return B2C;
        }

        /// <summary>The bucket of a bill's shipment details; none = B2C.</summary>
        public static string Classify(Shipment shipmentx)
        {
            if (shipmentx == null) return B2C;
            return Classify(shipmentx.ExportInv, shipmentx.SEZ, shipmentx.SupTyp);
        }
    }
}
