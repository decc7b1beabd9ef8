/*
 * Holds one sales invoice's header values plus its order, payment and shipment details, derives a
 * grand total from them, and copies itself with fresh detail objects.
 */
using ZendeRix.Models.SalesModel;
using System;

namespace ZendeRix.VM
{
    public class SalesPiplineInvoiceSingle
    {
        public string BillNo { get; set; } = string.Empty;
        public DateTime Date { get; set; } = DateTime.MinValue;
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerMobile { get; set; } = string.Empty;
        public double Total { get; set; } = 0;
        public string Converted { get; set; } = string.Empty;
        public string Updated { get; set; } = string.Empty;
        public string BillType { get; set; } = string.Empty;
        public string BillStatus { get; set; } = string.Empty;

        /// <summary>
        /// Recomputed on every read, never stored: for example, Total 100, ShipmentCharge 10 and
        /// Addistional 5 give 115.
        /// </summary>
        public double GrandTotal { get => Total + MoreDetails.Shipmentx.ShipmentCharge + MoreDetails.Shipmentx.Addistional; }
        public InvMoreDetails MoreDetails { get; set; } = new InvMoreDetails();

        public SalesPiplineInvoiceSingle ShallowCopy()
        {
            var item = (SalesPiplineInvoiceSingle)MemberwiseClone();
            // MemberwiseClone alone would leave both invoices sharing one MoreDetails, so it is
            // rebuilt from each part's ShallowCopy.
            item.MoreDetails = new InvMoreDetails
            {
                Orderx = MoreDetails.Orderx.ShallowCopy(),
                PayX = MoreDetails.PayX.ShallowCopy(),
                Shipmentx = MoreDetails.Shipmentx.ShallowCopy()
            };
            return item;
        }
    }
}
