/*
 * Holds one invoice's line items and shipment details, with derived totals recomputed from
 * sales_items on every read and excluded from JSON serialization.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using ZendeRix.Models.SalesModel;
using ZendeRix.Constants;

namespace ZendeRix.Models
{
    public class InvCentralSyncSummary
    {
        public DateTime date { get; set; }
        public bool IsUpdate { get; set; } = false;

        [JsonIgnore]
        public int TotalItems => sales_items.Count();

        /// <summary>
        /// Each line counts as qty times Bundle, so qty 3 with Bundle 12 adds 36.
        /// </summary>
        [JsonIgnore]
        public double TotalQty => sales_items.Sum(x => x.qty * x.Bundle);

        [JsonIgnore]
        public double TotalTaxAmt => sales_items.Sum(x => x.TaxAmt);

        /// <summary>
        /// Line totals are summed, then roundoff and the shipment charge are added once; this
        /// throws if MoreDetails is set to null.
        /// </summary>
        [JsonIgnore]
        public double GrandTotal => sales_items.Sum(x => x.total) + MoreDetails.Shipmentx.roundoff + MoreDetails.Shipmentx.ShipmentCharge;

        public InvMoreDetails MoreDetails { get; set; } = new();
        public ObservableCollection<InvoiceData> sales_items { get; set; } = new();
        public string invoiceno { get; set; } = "";
        public string table { get; set; } = "";
        public string CentralBranchId { get; set; } = "";
        public BillMode mode { get; set; } = BillMode.Unknown;
    }
}
