/*
 * Holds one order row of an order search as an observable object, so a bound list updates when a
 * property changes; Newtonsoft fills the generated partial properties through their JsonProperty
 * keys.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>One order in an Evdavex order search: number, invoice, customer, status, amount and item count.</summary>
    public partial class EvdavexOrderSummary : ObservableObject
    {
        [JsonProperty("order_id")][ObservableProperty] public partial int OrderId { get; set; }
        [JsonProperty("invoice_id")][ObservableProperty] public partial string InvoiceId { get; set; } = "";
        [JsonProperty("customer_name")][ObservableProperty] public partial string CustomerName { get; set; } = "";
        [JsonProperty("phone")][ObservableProperty] public partial string Phone { get; set; } = "";
        [JsonProperty("email")][ObservableProperty] public partial string Email { get; set; } = "";
        [JsonProperty("status")][ObservableProperty] public partial string Status { get; set; } = "";
        [JsonProperty("payment_status")][ObservableProperty] public partial string PaymentStatus { get; set; } = "";
        [JsonProperty("amount")][ObservableProperty] public partial double Amount { get; set; }
        [JsonProperty("item_count")][ObservableProperty] public partial int ItemCount { get; set; }
        /// <summary>
        /// Nullable, so a row without a creation time stays null.
        /// </summary>
        [JsonProperty("created_at")][ObservableProperty] public partial DateTime? CreatedAt { get; set; }

        /// <summary>
        /// MemberwiseClone copies every field; because the properties are numbers, strings and a
        /// nullable date, setting a property on the copy leaves the original as it is.
        /// </summary>
        public EvdavexOrderSummary ShallowCopy() => (EvdavexOrderSummary)MemberwiseClone();
    }
}
