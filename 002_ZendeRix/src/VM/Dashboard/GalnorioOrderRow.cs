/*
 * Turns stored order-sync rows into observable grid rows for an orders dashboard, and gives each
 * row commands to change its status or open its details. FromDataRow fills the fixed columns from
 * the DataRow and lifts summary fields out of the JSON payload. It also keeps a reference to the
 * owning report view model, which the status command needs. Clicking a row opens an existing
 * invoice preview when invoice columns are present; otherwise it shows an order notification built
 * from the stored payload.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace ZendeRix.VM.Dashboard
{
    public partial class GalnorioOrderRow : ObservableObject
    {
        [ObservableProperty]
        private int _slNo;

        [ObservableProperty]
        private long _id;

        [ObservableProperty]
        private string _eventId = "";

        [ObservableProperty]
        private string _entityId = "";

        [ObservableProperty]
        private string _status = "";

        [ObservableProperty]
        private DateTime _receivedAt;

        [ObservableProperty]
        private string _orderNumber = "";

        [ObservableProperty]
        private string _customerName = "";

        [ObservableProperty]
        private string _customerPhone = "";

        [ObservableProperty]
        private string _source = "";

        [ObservableProperty]
        private string _paymentMethod = "";

        [ObservableProperty]
        private string _paymentStatus = "";

        /// <summary>
        /// Kept as the payload's text rather than a number, so the value shows as received; it is
        /// "0" when the payload has no total.
        /// </summary>
        [ObservableProperty]
        private string _total = "0";

        [ObservableProperty]
        private string _pelbeVanInvoiceNo = "";

        [ObservableProperty]
        private string _pelbeVanTable = "";

        [ObservableProperty]
        private string _pelbeVanMode = "";

        /// <summary>
        /// Raw payload text, parsed again on each row click rather than cached as an object.
        /// </summary>
        public string PayloadJson { get; set; } = "";

        /// <summary>
        /// A new command object is built on every get. It reads the menu choice from the
        /// parameter's text and does nothing when the row has no parent or the choice is blank.
        /// </summary>
        public System.Windows.Input.ICommand ChangeStatusCommand => new RelayCommandAsync(async param =>
        {
            var newStatus = param?.ToString();
            if (_parent == null || string.IsNullOrWhiteSpace(newStatus)) return;
            await _parent.ChangeStatusAsync(this, newStatus);
        });

        public System.Windows.Input.ICommand RowClickCommand => new RelayCommand(_ =>
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(PelbeVanInvoiceNo) && !string.IsNullOrWhiteSpace(PelbeVanTable))
                {
                    // An explicit mode wins; otherwise the table picks it, e.g. table "orders"
                    // gives "SalesOrder" and any other table gives "Bill1".
                    var invMode = !string.IsNullOrWhiteSpace(PelbeVanMode) ? PelbeVanMode 
                        : PelbeVanTable == "orders" ? "SalesOrder" : "Bill1";
                    PelbeVanHelper2.GetService().OpenInvPreview(PelbeVanInvoiceNo, invMode, PelbeVanTable, true, true, true, false, false, false, null);
                    return;
                }
                // Without an invoice link, the row falls back to the payload, and it only acts if
                // the payload is valid JSON.
                if (string.IsNullOrWhiteSpace(PayloadJson) || !ZendeRixHelper.IsValidJson(PayloadJson)) return;
                var order = JsonConvert.DeserializeObject<GalnorioOrderPayload>(PayloadJson);
                if (order == null) return;

                // Rebuilds a sync event with fixed ORDER and TO_PELBEVAN values, so the
                // notification matches the one for a live incoming order.
                var se = new GalnorioSyncEvent
                {
                    Id = EventId,
                    EntityId = EntityId,
                    EntityType = "ORDER",
                    Direction = "TO_PELBEVAN",
                    Status = Status,
                    Payload = Newtonsoft.Json.Linq.JObject.Parse(PayloadJson),
                };

                MessageBox2.GetService().GalnorioOrderNotify(se, order);
            }
            catch (Exception) { }
        });

        /// <summary>
        /// Every row returns the same static list from the report view model.
        /// </summary>
        public IReadOnlyList<string> StatusMenuOptions => GalnorioOrdersReportVM.StatusMenuOptions;

        /// <summary>
        /// Set only through FromDataRow, so a row made any other way cannot change status.
        /// </summary>
        private GalnorioOrdersReportVM _parent;

        public static GalnorioOrderRow FromDataRow(DataRow r, GalnorioOrdersReportVM parent)
        {
            var item = new GalnorioOrderRow
            {
                _parent = parent
            };
            var o = r["id"];
            // Accepts either a boxed long or any value whose text parses as a 64-bit integer.
            item.Id = o is long ? (long)o : Convert.ToInt64(r["id"]?.ToString() ?? "0");
            item.EventId = r["event_id"]?.ToString() ?? "";
            item.EntityId = r["entity_id"]?.ToString() ?? "";
            item.Status = r["status"]?.ToString() ?? "NEW";
            o = r["received_at"];
            // Any non-DateTime value, such as a database null, becomes DateTime.MinValue.
            item.ReceivedAt = o is DateTime ? (DateTime)o : DateTime.MinValue;
            // These columns are optional: result sets without them load with empty invoice fields,
            // and the click then uses the payload path.
            item.PelbeVanInvoiceNo = r.Table.Columns.Contains("pelbevan_invoice_no") ? (r["pelbevan_invoice_no"]?.ToString() ?? "") : "";
            item.PelbeVanTable = r.Table.Columns.Contains("pelbevan_table") ? (r["pelbevan_table"]?.ToString() ?? "") : "";
            item.PelbeVanMode = r.Table.Columns.Contains("pelbevan_mode") ? (r["pelbevan_mode"]?.ToString() ?? "") : "";

            var payload = r["payload"]?.ToString() ?? "";
            item.PayloadJson = payload;
            // Each missing key leaves its default ("" or "0"). A parse failure is swallowed, so
            // the row still loads with just its columns.
            if (!string.IsNullOrWhiteSpace(payload) && ZendeRixHelper.IsValidJson(payload))
            {
                try
                {
                    var j = JObject.Parse(payload);
                    item.OrderNumber = j.Value<string>("orderNumber") ?? "";
                    item.CustomerName = j.Value<string>("customerName") ?? "";
                    item.CustomerPhone = j.Value<string>("customerPhone") ?? "";
                    item.Source = j.Value<string>("source") ?? "";
                    item.PaymentMethod = j.Value<string>("paymentMethod") ?? "";
                    item.PaymentStatus = j.Value<string>("paymentStatus") ?? "";
                    item.Total = j.Value<string>("total") ?? "0";
                }
                catch { }
            }
            return item;
        }
    }
}
