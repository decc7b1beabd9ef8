namespace ZendeRix.Models
{
    namespace SalesModel
    {
        public partial class OrderT
        {
            /// <summary>
            /// The cancellation of the whole order (remark, user, time), kept in the order's
            /// moredetails; the cancelled-items report copies it onto each item of a disabled bill.
            /// Null (and left out of the JSON) while the order was not cancelled as a whole.
            /// </summary>
            [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
            public CancelOrderItem TotalCancel { get; set; }
        }
    }
}
