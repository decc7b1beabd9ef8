namespace ZendeRix.Helper.Paytm
{
    /// <summary>
    /// The outcome of a status enquiry to a Paytm terminal (PaytmPosApiClient.CheckStatusAsync):
    /// whether the payment went through, and what the bill records of it.
    /// </summary>
    public class PaytmPosResult
    {
        public bool Success { get; set; }
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>The terminal's reference for the payment, saved as the bill's TrxNo.</summary>
        public string Reference { get; set; } = "";
        public string CardScheme { get; set; } = "";
        public string PayMethod { get; set; } = "";
        public string MaskedCardNo { get; set; } = "";
    }
}
