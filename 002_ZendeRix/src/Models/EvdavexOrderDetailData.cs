/*
 * Deserializes an order's detail reply into nested objects for the customer, delivery, lines,
 * amounts and status; each field is mapped by JsonProperty to the reply's snake_case key.
 */
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>GET v1/orders/{id}: an order with its customer, delivery, lines, amounts and status.</summary>
    public class EvdavexOrderDetailData
    {
        [JsonProperty("order_id")] public int OrderId { get; set; }
        [JsonProperty("invoice_id")] public string InvoiceId { get; set; } = "";
        /// <summary>
        /// Nullable, so a reply without a creation time leaves it null instead of
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("created_at")] public DateTime? CreatedAt { get; set; }
        /// <summary>
        /// The nested objects and the item list start as new instances, so when the reply omits one
        /// of these keys the order still has an empty object or list to read.
        /// </summary>
        [JsonProperty("customer")] public OrderCustomer Customer { get; set; } = new();
        [JsonProperty("delivery")] public OrderDelivery Delivery { get; set; } = new();
        [JsonProperty("items")] public List<OrderItem> Items { get; set; } = new();
        [JsonProperty("amounts")] public OrderAmounts Amounts { get; set; } = new();
        [JsonProperty("status")] public OrderStatusInfo Status { get; set; } = new();
        [JsonProperty("notes")] public string Notes { get; set; } = "";

        public class OrderCustomer
        {
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("phone")] public string Phone { get; set; } = "";
            [JsonProperty("email")] public string Email { get; set; } = "";
        }

        public class OrderDelivery
        {
            [JsonProperty("method")] public string Method { get; set; } = "";
            /// <summary>
            /// Unlike the other nested objects this one has no initializer, so it stays null when
            /// the reply carries no address; check it before reading its fields.
            /// </summary>
            [JsonProperty("address")] public OrderAddress Address { get; set; }
        }

        public class OrderAddress
        {
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("phone")] public string Phone { get; set; } = "";
            [JsonProperty("address")] public string Address { get; set; } = "";
            [JsonProperty("city")] public string City { get; set; } = "";
            [JsonProperty("state")] public string State { get; set; } = "";
            [JsonProperty("zip")] public string Zip { get; set; } = "";
            [JsonProperty("country")] public string Country { get; set; } = "";
        }

        public class OrderItem
        {
            [JsonProperty("product_id")] public int ProductId { get; set; }
            [JsonProperty("product_name")] public string ProductName { get; set; } = "";
            /// <summary>
            /// Null when the reply gives the line no variant id.
            /// </summary>
            [JsonProperty("variant_id")] public int? VariantId { get; set; }
            [JsonProperty("variant_name")] public string VariantName { get; set; } = "";
            /// <summary>
            /// Quantity is a double, so a fractional quantity such as 0.5 deserializes without
            /// losing the fraction.
            /// </summary>
            [JsonProperty("quantity")] public double Quantity { get; set; }
            [JsonProperty("unit_price")] public double UnitPrice { get; set; }
            /// <summary>
            /// The line total as the reply gives it; nothing here recomputes it from quantity and
            /// unit price.
            /// </summary>
            [JsonProperty("total")] public double Total { get; set; }
        }

        public class OrderAmounts
        {
            [JsonProperty("subtotal")] public double Subtotal { get; set; }
            [JsonProperty("discount")] public double Discount { get; set; }
            [JsonProperty("tax")] public double Tax { get; set; }
            [JsonProperty("shipping")] public double Shipping { get; set; }
            /// <summary>
            /// The order total and the currency come from the reply; the other amounts are not
            /// summed here.
            /// </summary>
            [JsonProperty("total")] public double Total { get; set; }
            [JsonProperty("currency")] public string Currency { get; set; } = "";
        }

        public class OrderStatusInfo
        {
            [JsonProperty("order_status")] public string OrderStatus { get; set; } = "";
            [JsonProperty("payment_method")] public string PaymentMethod { get; set; } = "";
            [JsonProperty("payment_status")] public string PaymentStatus { get; set; } = "";
            [JsonProperty("cancel_reason")] public string CancelReason { get; set; } = "";
        }
    }
}
