/*
 * Defines the JSON shapes for the Geidea Create Session call. JsonProperty attributes fix the
 * camelCase wire names, and the request defaults to a Pay operation in English. The response
 * carries the code, the messages and the nested session id that CreateSessionAsync checks.
 */
using Newtonsoft.Json;

namespace ZendeRix.Helper.Geidea
{
    public sealed class GeideaCreateSessionRequest
    {
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; } = "SAR";

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; } = "";

        [JsonProperty("merchantReferenceId")]
        public string MerchantReferenceId { get; set; } = "";

        [JsonProperty("signature")]
        public string Signature { get; set; } = "";

        [JsonProperty("paymentOperation")]
        public string PaymentOperation { get; set; } = "Pay";

        [JsonProperty("language")]
        public string Language { get; set; } = "en";

        [JsonProperty("callbackUrl")]
        public string CallbackUrl { get; set; } = "https://www.geidea.net";
    }

    /// <summary>
    /// ResponseCode "000" with a non-null Session.Id is the only reply CreateSessionAsync returns;
    /// any other reply ends in an exception.
    /// </summary>
    public sealed class GeideaCreateSessionResponse
    {
        [JsonProperty("session")]
        public GeideaSessionDto Session { get; set; }

        [JsonProperty("responseCode")]
        public string ResponseCode { get; set; }

        [JsonProperty("responseMessage")]
        public string ResponseMessage { get; set; }

        [JsonProperty("detailedResponseMessage")]
        public string DetailedResponseMessage { get; set; }
    }

    public sealed class GeideaSessionDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// A plain result holder; unlike the other types, it has no JsonProperty names.
    /// </summary>
    public sealed class GeideaHppResult
    {
        public bool Success { get; set; }

        public string OrderId { get; set; }

        public string Reference { get; set; }

        public string ResponseCode { get; set; }

        public string ResponseMessage { get; set; }
    }
}
