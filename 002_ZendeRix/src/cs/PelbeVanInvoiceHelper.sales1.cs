using Newtonsoft.Json;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.cs
{
    public partial class PelbeVanInvoiceHelper
    {
        /// <summary>
        /// Writes the edited order details of a saved document back to its `moredetails` row (the
        /// one whose `Table` and `RefNo` name the document): the order part (Orderx: staff, agent,
        /// delivery boy, status ...) and the shipment part (Shipmentx: ship to, contact, details,
        /// charges) are taken from <paramref name="invoiceDtx"/>; the payment part and anything else
        /// stored stays as it was. Returns false when the document has no such row.
        /// </summary>
        public static async Task<bool> SaveOrderDetails(InvoiceMainDatas invoiceDtx, string table, string invoiceNo)
        {
            if (invoiceDtx == null || string.IsNullOrEmpty(table) || string.IsNullOrEmpty(invoiceNo)) return false;
            var keys = new Dictionary<string, object?> { ["@refNo"] = invoiceNo, ["@table"] = table };
            string stored = await PelbeVanDb.MySQLStringAsync(
                "SELECT `MoreDetails` FROM `moredetails` WHERE `RefNo`=@refNo AND `Table`=@table LIMIT 1;", keys);
            if (string.IsNullOrEmpty(stored)) return false;

            var more = ZendeRixHelper.IsValidJson(stored)
                ? JsonConvert.DeserializeObject<InvMoreDetails>(stored) ?? new InvMoreDetails()
                : new InvMoreDetails();
            more.Orderx = invoiceDtx.Orderx;
            more.Shipmentx = invoiceDtx.Shipmentx;

            var values = new Dictionary<string, object?>(keys)
            {
                ["@more"] = JsonConvert.SerializeObject(more, ZendeRixHelper.JsonSettings)
            };
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `moredetails` SET `MoreDetails`=@more WHERE `RefNo`=@refNo AND `Table`=@table;", values);
        }
    }
}
